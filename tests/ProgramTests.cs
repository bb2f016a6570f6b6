/*
 * Runs the built PrintAgentService executable as a child process and checks its two modes. With no
 * arguments it shows the console-mode banner, logs start-up and begins polling. With the argument
 * service it runs under the host without the banner and exits with code 0 after SIGTERM. Start
 * waits up to 30 s for an expected line in the captured standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace PrintAgentService.Tests
{
    public class ProgramTests
    {
        // Starts the agent as its users do, from its own folder, and waits until its output holds the line.
        private static Process Start(string args, string line, StringWriter output)
        {
            var process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "PrintAgentService"), args)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
            })!;
            // Output lines arrive on another thread while SpinUntil reads the writer, so both
            // sides lock it.
            process.OutputDataReceived += (s, e) => { lock (output) output.WriteLine(e.Data); };
            process.BeginOutputReadLine();
            // On timeout, the assertion message is the output gathered so far.
            Assert.True(SpinWait.SpinUntil(() => { lock (output) return output.ToString().Contains(line); }, 30000), output.ToString());
            return process;
        }

        [Fact]
        public void ConsoleModeShowsBannerAndPolls()
        {
            var output = new StringWriter();
            using var process = Start("", "Checking print queue...", output);
            process.Kill();
            Assert.StartsWith("=== PrintAgentService running in console mode ===", output.ToString());
            Assert.Contains("Service started.", output.ToString());
        }

        [Fact]
        public void ServiceModeRunsUnderTheHostAndStopsOnSignal()
        {
            var output = new StringWriter();
            using var process = Start("service", "Application started.", output);
            // SIGTERM is sent through the kill command. The host must then shut the agent down
            // with exit code 0 within 30 s.
            Process.Start("kill", "-TERM " + process.Id)!.WaitForExit();
            Assert.True(process.WaitForExit(30000));
            Assert.Equal(0, process.ExitCode);
            Assert.DoesNotContain("console mode", output.ToString());
            Assert.Contains("Service started.", output.ToString());
        }
    }
}

/*
 * Checks that Logger.Write adds a timestamped line to logs.txt beside the test binaries and writes
 * the same line, with its newline, to the console, which is captured by swapping Console.Out.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PrintAgentService.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WriteGoesToConsoleAndLogFileAfterTimestamp()
        {
            // The GUID makes the line unique, so the last line of the file can only match if this
            // call wrote it.
            var message = "logger test " + Guid.NewGuid();
            var console = new StringWriter();
            var original = Console.Out;
            Console.SetOut(console);
            try { Logger.Write(message); }
            finally { Console.SetOut(original); }

            var line = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "logs.txt")).Last();
            Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] " + message + "$", line);
            Assert.Equal(line + Environment.NewLine, console.ToString());
        }
    }
}

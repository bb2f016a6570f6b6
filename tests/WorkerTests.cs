/*
 * Drives Worker against a FakeBackend through in-memory configuration with a 100 ms poll interval,
 * and checks what the backend records. A pending job must be downloaded, printed to the CUPS PDF
 * printer and reported D. Failed downloads or prints must be reported E. Only jobs with a pending
 * status may be fetched. A failed queue fetch must be logged while polling goes on. Each test
 * starts the worker, waits on a condition over the backend's records, then stops it before
 * asserting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace PrintAgentService.Tests
{
    public class WorkerTests
    {
        /// <summary>
        /// Builds a queue body, and a null status becomes JSON null: ("7", "P") gives
        /// {"printq":[{"id":"7","filename":"7.pdf","status":"P"}]}.
        /// </summary>
        private static string Queue(params (string Id, string? Status)[] jobs) =>
            "{\"printq\":[" + string.Join(",", jobs.Select(j =>
                $"{{\"id\":\"{j.Id}\",\"filename\":\"{j.Id}.pdf\",\"status\":{(j.Status == null ? "null" : $"\"{j.Status}\"")}}}")) + "]}";

        // Runs the worker against the backend until done() holds, or 30 s have passed.
        private static async Task RunWorkerUntil(FakeBackend backend, Func<bool> done, string windowsAuth = "false")
        {
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Api:BaseUrl"] = backend.Url,
                ["Service:IntervalMs"] = "100",
                ["Auth:UseWindowsAuth"] = windowsAuth,
            }).Build();
            using var worker = new Worker(config);
            await worker.StartAsync(CancellationToken.None);
            // 600 waits of 50 ms cap the run at 30 s. The worker is stopped either way, and an
            // unmet condition then shows up as failed assertions.
            for (var i = 0; i < 600 && !done(); i++) await Task.Delay(50);
            await worker.StopAsync(CancellationToken.None);
        }

        [Theory]
        [InlineData("false")]
        [InlineData("true")]
        public async Task PendingJobIsPrintedAndReportedDone(string windowsAuth)
        {
            using var backend = new FakeBackend();
            backend.Queue = _ => (200, Queue(("7", "P")));
            backend.Pdfs["7"] = TestPdf.Bytes;
            var before = TestPdf.Printed();

            await RunWorkerUntil(backend, () => backend.Statuses.Count > 0, windowsAuth);

            Assert.Equal(("7", "D"), backend.Statuses.First());
            TestPdf.AssertPrintedSince(before);
        }

        [Fact]
        public async Task FailedDownloadOrPrintIsReportedError()
        {
            using var backend = new FakeBackend();
            backend.Queue = _ => (200, Queue(("missing", "P"), ("short", "P"), ("junk", "P")));
            // A job with no PDF gets a 404, while these two get 50 and 500 zero bytes. All three
            // must be reported E, in queue order.
            backend.Pdfs["short"] = new byte[50];
            backend.Pdfs["junk"] = new byte[500];

            await RunWorkerUntil(backend, () => backend.Statuses.Count >= 3);

            Assert.Equal(new (string?, string?)[] { ("missing", "E"), ("short", "E"), ("junk", "E") }, backend.Statuses.Take(3));
        }

        [Fact]
        public async Task OnlyPendingJobsAreDownloaded()
        {
            using var backend = new FakeBackend();
            backend.Queue = _ => (200, Queue(("null", null), ("P", "P"), ("d", "d"), ("error", " Error: x "),
                ("DONE", "DONE"), ("DELETED", "DELETED")));

            // None of these ids has a PDF, so each downloaded job fails and is reported E, and
            // three reports mark three downloads.
            await RunWorkerUntil(backend, () => backend.Statuses.Count >= 3);

            // Distinct is used because later polls may fetch the same jobs again. Null, P and
            // DELETED are downloaded, while d, " Error: x " and DONE are not.
            Assert.Equal(new[] { "null", "P", "DELETED" }, backend.Downloaded.Distinct());
        }

        [Fact]
        public async Task FailedQueueFetchIsLoggedAndPollingGoesOn()
        {
            var log = Path.Combine(AppContext.BaseDirectory, "logs.txt");
            // Counting the existing lines first means only lines logged during this test are
            // checked.
            var logged = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            using var backend = new FakeBackend();
            // Poll 1 gets a 500, poll 2 gets malformed JSON, and later polls get an empty queue,
            // so a third poll proves that polling survived both failures.
            backend.Queue = poll => poll switch { 1 => (500, ""), 2 => (200, "{not json"), _ => (200, Queue()) };

            await RunWorkerUntil(backend, () => backend.Polls >= 3);

            Assert.True(backend.Polls >= 3);
            var lines = File.ReadAllLines(log).Skip(logged).ToList();
            // The 500 must give a WARN line naming the status, and the malformed body must give an
            // ERROR line.
            Assert.Contains(lines, l => l.EndsWith("[WARN] Failed to fetch queue. Status: InternalServerError"));
            Assert.Contains(lines, l => l.Contains("[ERROR]"));
        }
    }
}

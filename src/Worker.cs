/*
 * Polls the backend on a fixed interval and prints each pending job. ExecuteAsync repeatedly calls
 * ProcessQueueAsync, which fetches the queue and passes each job that IsPending accepts to
 * HandleJobAsync. HandleJobAsync downloads the job's PDF to a temp file and prints it. It then
 * writes an outcome into job.status, which PostStatusAsync reports back. Every request goes
 * through the one HttpClient built in the constructor.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PdfiumViewer;

namespace PrintAgentService
{
    public class Worker : BackgroundService
    {
        private readonly IConfiguration _config;
        private readonly HttpClient _http;
        private readonly string _apiBase;
        private readonly string _printerName;
        private readonly string _tempPath;
        private readonly int _intervalMs;

        /// <summary>
        /// Settings are read once. bool.Parse and int.Parse throw when a key is present but
        /// malformed. Missing keys fall back to anonymous access and a 60000 ms interval.
        /// </summary>
        public Worker(IConfiguration config)
        {
            _config = config;

            // Configure HttpClient based on auth mode
            var useWindowsAuth = bool.Parse(_config["Auth:UseWindowsAuth"] ?? "false");

            if (useWindowsAuth)
            {
                var handler = new HttpClientHandler
                {
                    UseDefaultCredentials = true,
                    PreAuthenticate = true,
                    Credentials = CredentialCache.DefaultCredentials
                };
                _http = new HttpClient(handler);
            }
            else
            {
                _http = new HttpClient(); // Anonymous
            }


            _apiBase = _config["Api:BaseUrl"];
            _printerName = _config["Printer:Name"];
            _tempPath = Path.Combine(AppContext.BaseDirectory, "temp");
            _intervalMs = int.Parse(_config["Service:IntervalMs"] ?? "60000");
            // This folder is created at start-up, but HandleJobAsync writes its PDFs to a separate
            // folder under the system temp path.
            Directory.CreateDirectory(_tempPath);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Logger.Write("Service started.");
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await ProcessQueueAsync();
                }
                catch (Exception ex)
                {
                    Logger.Write("[ERROR] " + ex.Message);
                }
                // Cancelling the token makes this delay throw, which ends the loop. Errors from
                // ProcessQueueAsync are logged above and only wait for the next round.
                await Task.Delay(_intervalMs, stoppingToken);
            }
        }

        public async Task RunAsync()
        {
            await ExecuteAsync(CancellationToken.None);
        }

        private async Task ProcessQueueAsync()
        {
            Logger.Write("Checking print queue...");
            // Trimming the trailing slash leaves exactly one separator, so a base ending in
            // '/app/' gives '/app/getprintqueue.mp'.
            var baseUrl = (_apiBase ?? "").TrimEnd('/');
            var endpoint = baseUrl + "/getprintqueue.mp";

            using var response = await _http.GetAsync(endpoint);

            if (!response.IsSuccessStatusCode)
            {
                Logger.Write($"[WARN] Failed to fetch queue. Status: {response.StatusCode}");
                return;
            }

            var json = await response.Content.ReadAsStringAsync();
            // A JSON null, or a null printq, becomes an empty array on the next line, while
            // malformed JSON throws up to ExecuteAsync.
            var queueResponse = System.Text.Json.JsonSerializer.Deserialize<PrintQueueResponse>(json);
            var jobs = queueResponse?.printq ?? Array.Empty<PrintJob>();

            if (jobs.Length == 0)
            {
                Logger.Write("No jobs found.");
                return;
            }

            foreach (var job in jobs)
            {
                // Jobs that are not pending are skipped without a log line. Each job is awaited
                // before the next one starts, so prints go out in queue order.
                if (IsPending(job))
                {
                    Logger.Write("Processing job ID " + job.id + ": " + job.filename);
                    await HandleJobAsync(job);
                }
            }
        }

        /// <summary>
        /// Anything not clearly terminal counts as pending. For example, null or blank gives true,
        /// 'd' gives false, and ' Error: x ' gives false after trimming. 'DELETED' gives true,
        /// because only the single letters D and E and the prefixes DONE and ERROR are excluded.
        /// </summary>
        private static bool IsPending(PrintJob job)
        {
            // Treat anything other than the known terminal statuses as pending.
            // Backend allows: P = pending, D = printed/done, E = error.
            var s = (job.status ?? "").Trim();

            if (string.IsNullOrWhiteSpace(s)) return true;
            if (s.Length == 1)
            {
                var ch = char.ToUpperInvariant(s[0]);
                if (ch == 'E' || ch == 'D') return false; // ignore
            }
            if (s.StartsWith("DONE", StringComparison.OrdinalIgnoreCase)) return false;
            if (s.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)) return false; // ignore
            return true;
        }

        private async Task HandleJobAsync(PrintJob job)
        {
            var dir = Path.Combine(Path.GetTempPath(), "mpPrintQueue");
            Directory.CreateDirectory(dir);
            var tempFile = GetTempFilePath(dir, job);

            try
            {
                // 1) Fetch PDF from web tier and save locally
                Console.WriteLine($"[INFO] Job {job.id}: Fetching PDF document from webfiles...");
                var webfilesPath = _config["Api:WebFilesPath"] ?? "/webfiles";
                webfilesPath = webfilesPath.TrimEnd('/');

                var baseUrl = (_apiBase ?? "").TrimEnd('/');
                var endpoint = $"{baseUrl}{webfilesPath}/{job.id}.pdf";

                using var response = await _http.GetAsync(endpoint);
                if (!response.IsSuccessStatusCode)
                {
                    // The status is set before posting, and PostStatusAsync sends only its first
                    // character, which here is 'E'.
                    job.status = $"ERROR: Unable to download PDF from webfiles (HTTP {(int)response.StatusCode} {response.ReasonPhrase})";
                    await PostStatusAsync(job);
                    return;
                }
                var bytes = await response.Content.ReadAsByteArrayAsync();

                // Any body under 100 bytes is rejected without printing.
                if (bytes == null || bytes.Length < 100)
                {
                    job.status = "ERROR: Downloaded PDF is empty/suspicious";
                    await PostStatusAsync(job);
                    return;
                }

                await File.WriteAllBytesAsync(tempFile, bytes);
                Console.WriteLine($"[INFO] Job {job.id}: PDF saved to {tempFile}");

                // 2) Resolve target printer
                var targetPrinter = !string.IsNullOrWhiteSpace(job.printer)
                    ? job.printer!
                    : (!string.IsNullOrWhiteSpace(_printerName) ? _printerName! : new PrinterSettings().PrinterName);

                Console.WriteLine($"[INFO] Job {job.id}: Printing to printer '{targetPrinter}'...");

                // 3) Print via PdfiumViewer
                using (var document = PdfiumViewer.PdfDocument.Load(tempFile))
                using (var printDoc = document.CreatePrintDocument())
                {
                    // Failures while loading or printing throw into the catch below, which reports
                    // them as an ERROR status.
                    printDoc.PrinterSettings = new PrinterSettings { PrinterName = targetPrinter };
                    printDoc.Print();
                }

                job.status = "DONE";
                Console.WriteLine($"[SUCCESS] Job {job.id}: Printed successfully on '{targetPrinter}'");
                await PostStatusAsync(job);
            }
            catch (Exception ex)
            {
                job.status = "ERROR: " + ex.Message;
                // The job messages in this method go to the console only, not to logs.txt,
                // although the status post is logged.
                Console.WriteLine("[ERROR] Job " + job.id + ": " + ex.Message);
                await PostStatusAsync(job);
            }
            finally
            {
                // The temp file is deleted whether or not printing succeeded, and any failure to
                // delete it is ignored.
                try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
            }
        }

        private static string GetTempFilePath(string dir, PrintJob job)
        {
            // GetFileName drops directory parts, so 'a/b/report.pdf' gives 'report.pdf' and the
            // file stays inside dir. A blank name, '.' or '..' falls back to '<id>.pdf'.
            var name = Path.GetFileName(job.filename ?? "");
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..")
                name = Path.GetFileName($"{job.id}.pdf");
            return Path.Combine(dir, name);
        }

        private async Task PostStatusAsync(PrintJob job)
        {
            try
            {
                // Only the first character of the escaped status is sent, so 'DONE' gives 'D' and
                // 'ERROR: ...' gives 'E', matching the backend's single-letter codes.
                var url = $"{(_apiBase ?? "").TrimEnd('/')}/setPrintStatus.mp?id={job.id}&status={Uri.EscapeDataString(job.status)[0]}";
                using var res = await _http.GetAsync(url);
                if (!res.IsSuccessStatusCode)
                    Logger.Write($"[WARN] Failed to update print status for job {job.id} (HTTP {res.StatusCode})");
                else
                    Logger.Write("[INFO] Status updated for job " + job.id + ": " + job.status);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a lost status update never stops the
                // remaining jobs.
                Logger.Write("[WARN] Failed to update print status for job " + job.id + ": " + ex.Message);
            }
        }
    }
}

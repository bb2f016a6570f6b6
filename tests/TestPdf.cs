/*
 * Test helpers: a small one-page PDF, and how many jobs the CUPS PDF printer has written to $HOME/PDF.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintAgentService.Tests
{
    static class TestPdf
    {
        /// <summary>
        /// One page of 200 by 200 points whose content fills a square.
        /// </summary>
        public static readonly byte[] Bytes = Encoding.ASCII.GetBytes(
            "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n" +
            "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 200]/Contents 4 0 R>>endobj\n" +
            "4 0 obj<</Length 27>>stream\n0 0 1 rg 20 20 160 160 re f\nendstream endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");

        private static readonly string PrintedDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

        /// <summary>
        /// Gives 0 when the folder is missing. Tests compare counts before and after a print, so
        /// files left from earlier runs don't matter, but parallel tests could skew the counts,
        /// which is why the assembly disables parallelization.
        /// </summary>
        public static int Printed() => Directory.Exists(PrintedDir) ? Directory.GetFiles(PrintedDir).Length : 0;

        /// <summary>
        /// Printing finishes asynchronously, so the count is polled for up to 15 s.
        /// </summary>
        public static void AssertPrintedSince(int before) =>
            Assert.True(SpinWait.SpinUntil(() => Printed() > before, 15000), "no job reached " + PrintedDir);
    }
}

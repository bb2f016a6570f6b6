/*
 * Checks that PdfPrinter.Print returns true, and that a job reaches the CUPS PDF folder, for a
 * real PDF sent to the printer named PDF. It must return false for a missing file, an unknown
 * printer or a file that isn't a PDF.
 */
using System.IO;
using Xunit;

namespace PrintAgentService.Tests
{
    public class PdfPrinterTests
    {
        [Fact]
        public void PrintReturnsTrueOnlyForAPdfOnAValidPrinter()
        {
            var pdf = Path.GetTempFileName();
            var notPdf = Path.GetTempFileName();
            File.WriteAllBytes(pdf, TestPdf.Bytes);
            // 500 bytes of 'x' make a file of some size with no PDF header.
            File.WriteAllText(notPdf, new string('x', 500));
            var before = TestPdf.Printed();

            Assert.True(PdfPrinter.Print(pdf, "PDF"));
            TestPdf.AssertPrintedSince(before);
            Assert.False(PdfPrinter.Print(pdf + ".missing", "PDF"));
            Assert.False(PdfPrinter.Print(pdf, "NoSuchPrinter"));
            Assert.False(PdfPrinter.Print(notPdf, "PDF"));
        }
    }
}

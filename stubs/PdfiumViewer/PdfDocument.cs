/*
 * Stand-in for PdfiumViewer, which NuGet does not serve here. It holds only what the agent calls:
 * PdfDocument.Load, CreatePrintDocument and Dispose. The work is done by the native PDFium of the
 * bblanchon.PDFium.Linux package: each printed page is rendered into a bitmap and drawn onto the
 * printer's page at the PDF page's own size.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;

namespace PdfiumViewer
{
    public sealed class PdfDocument : IDisposable
    {
        private const int Dpi = 150;
        private IntPtr _doc;

        static PdfDocument() => FPDF_InitLibrary();

        private PdfDocument(IntPtr doc) => _doc = doc;

        // Throws when the file is missing or is not a PDF.
        public static PdfDocument Load(string path)
        {
            var doc = FPDF_LoadDocument(path, null);
            if (doc == IntPtr.Zero)
                throw new IOException($"Cannot load PDF '{path}' (PDFium error {FPDF_GetLastError()})");
            return new PdfDocument(doc);
        }

        public PrintDocument CreatePrintDocument()
        {
            var pageCount = FPDF_GetPageCount(_doc);
            var index = 0;
            var printDoc = new PrintDocument();
            printDoc.BeginPrint += (s, e) => index = 0;
            // Every page from the first to the last is printed, whatever page range the
            // PrinterSettings ask for. PdfiumViewer's own print document honours a chosen From/To
            // page range.
            printDoc.PrintPage += (s, e) =>
            {
                RenderPage(index++, e.Graphics!);
                e.HasMorePages = index < pageCount;
            };
            return printDoc;
        }

        private void RenderPage(int index, Graphics graphics)
        {
            var page = FPDF_LoadPage(_doc, index);
            if (page == IntPtr.Zero)
                throw new IOException($"Cannot load PDF page {index + 1} (PDFium error {FPDF_GetLastError()})");
            var bitmap = IntPtr.Zero;
            try
            {
                // Page sizes are in points (1/72 inch); the page Graphics counts hundredths of an inch.
                float width = FPDF_GetPageWidthF(page), height = FPDF_GetPageHeightF(page);
                int pixelWidth = (int)(width * Dpi / 72), pixelHeight = (int)(height * Dpi / 72);
                bitmap = FPDFBitmap_Create(pixelWidth, pixelHeight, 0);
                FPDFBitmap_FillRect(bitmap, 0, 0, pixelWidth, pixelHeight, 0xFFFFFFFF);
                FPDF_RenderPageBitmap(bitmap, page, 0, 0, pixelWidth, pixelHeight, 0, FPDF_ANNOT | FPDF_PRINTING);
                using var image = new Bitmap(pixelWidth, pixelHeight, FPDFBitmap_GetStride(bitmap),
                    PixelFormat.Format32bppRgb, FPDFBitmap_GetBuffer(bitmap));
                // Each page is rasterised at a fixed 150 dpi and drawn from the top-left corner at
                // the PDF page's own size, with no scaling to the paper or margins. PdfiumViewer's
                // own print document fits each page to the printer's page.
                graphics.DrawImage(image, 0, 0, width * 100 / 72, height * 100 / 72);
            }
            finally
            {
                if (bitmap != IntPtr.Zero) FPDFBitmap_Destroy(bitmap);
                FPDF_ClosePage(page);
            }
        }

        public void Dispose()
        {
            if (_doc == IntPtr.Zero) return;
            FPDF_CloseDocument(_doc);
            _doc = IntPtr.Zero;
        }

        private const int FPDF_ANNOT = 0x01, FPDF_PRINTING = 0x800;
        [DllImport("pdfium")] private static extern void FPDF_InitLibrary();
        [DllImport("pdfium")] private static extern IntPtr FPDF_LoadDocument([MarshalAs(UnmanagedType.LPUTF8Str)] string path, string? password);
        [DllImport("pdfium")] private static extern uint FPDF_GetLastError();
        [DllImport("pdfium")] private static extern void FPDF_CloseDocument(IntPtr document);
        [DllImport("pdfium")] private static extern int FPDF_GetPageCount(IntPtr document);
        [DllImport("pdfium")] private static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
        [DllImport("pdfium")] private static extern void FPDF_ClosePage(IntPtr page);
        [DllImport("pdfium")] private static extern float FPDF_GetPageWidthF(IntPtr page);
        [DllImport("pdfium")] private static extern float FPDF_GetPageHeightF(IntPtr page);
        [DllImport("pdfium")] private static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
        [DllImport("pdfium")] private static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport("pdfium")] private static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int x, int y, int width, int height, int rotate, int flags);
        [DllImport("pdfium")] private static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
        [DllImport("pdfium")] private static extern int FPDFBitmap_GetStride(IntPtr bitmap);
        [DllImport("pdfium")] private static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    }
}

/*
 * Loads a PDF with PdfiumViewer and prints it on a named printer. It returns true on success. It
 * returns false, after logging, when the file is missing, the printer name is not valid, or
 * loading or printing throws. Callers get a bool and never an exception.
 */
using System;
using System.Drawing.Printing;
using PdfiumViewer;

namespace PrintAgentService
{
    public static class PdfPrinter
    {
        public static bool Print(string filePath, string printerName)
        {
            if (!System.IO.File.Exists(filePath))
            {
                Logger.Write("[ERROR] File not found: " + filePath);
                return false;
            }

            try
            {
                using var document = PdfiumViewer.PdfDocument.Load(filePath);
                using var printDoc = document.CreatePrintDocument();
                // Only the printer name is set, so every other print setting keeps its default.
                printDoc.PrinterSettings = new PrinterSettings
                {
                    PrinterName = printerName
                };

                // If the configured printer is invalid, fail gracefully
                if (!printDoc.PrinterSettings.IsValid)
                {
                    Logger.Write("[ERROR] Printer not valid: " + printerName);
                    return false;
                }

                printDoc.Print();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Write("[ERROR] Printing failed: " + ex.Message);
                return false;
            }
        }
    }

}

/*
 * Holds one PDF as base64 text, bound from the pdfBase64 key.
 */
namespace PrintAgentService
{
    public class PdfResponse
    {
        public string? pdfBase64 { get; set; }
    }
}

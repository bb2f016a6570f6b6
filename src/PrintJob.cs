/*
 * Holds one queue entry as the backend sends it. The lowercase property names match the JSON keys,
 * because System.Text.Json matches names case-sensitively by default.
 */
namespace PrintAgentService
{
    public class PrintJob
    {
        public string? id { get; set; }
        public string? filename { get; set; }  // Name of the file to print
        public string? user { get; set; }      // User login
        public string? role { get; set; }      // Role
        public string? office { get; set; }    // Office
        public string? desc { get; set; }      // Description
        public string? printer { get; set; }   // from printq.printer
        public string? status { get; set; }     // e.g. "P", "E", "D", "DONE", "ERROR"
    }
}

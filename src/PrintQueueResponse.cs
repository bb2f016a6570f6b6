/*
 * Wraps the queue payload, and printq starts empty when the key is absent.
 */
namespace PrintAgentService
{
    public class PrintQueueResponse
    {
        public PrintJob[] printq { get; set; } = System.Array.Empty<PrintJob>();
    }
}

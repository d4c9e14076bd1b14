/*
 * Printer description for display; Port may be null, and the other text fields default to empty.
 */
namespace DraviLin.Bridge.Views
{
    public class PrinterInfo
    {
        public string Name { get; set; } = "";
        public string Status { get; set; } = "";
        public bool IsDefault { get; set; }
        public string? Port { get; set; }
    }
}

/*
 * String codes for a QR code's kind: table, takeaway, general or event.
 */
namespace DraviLin.Shared.Models
{
    public static class QrCodeType
    {
        public const string Table = "table";
        public const string Takeaway = "takeaway";
        public const string General = "general";
        public const string Event = "event";
    }
}

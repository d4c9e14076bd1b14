/*
 * String codes for guest payments: the provider, the purpose a payment serves, the kind of refund,
 * and the fiscal document choice. All are lowercase const strings, and C# copies const values into
 * the code that uses them, so changing a value here also requires recompiling every assembly that
 * references it.
 */
namespace DraviLin.Shared.Models
{
    public static class GuestPaymentProviders
    {
        public const string PayTr = "paytr";
    }

    public static class GuestPaymentPurposes
    {
        public const string OnlineOrder = "online-order";
        public const string TableOrder = "table-order";
        public const string TableBill = "table-bill";
        public const string SettingsTest = "settings-test";
        public const string Orphan = "orphan";
    }

    public static class GuestPaymentRefundKinds
    {
        /// <summary>
        /// Staff and ManualMark are the only refund kinds here without the "auto-" prefix that the
        /// other seven carry.
        /// </summary>
        public const string Staff = "staff";
        public const string AutoRejected = "auto-rejected";
        public const string AutoExpired = "auto-expired";
        public const string AutoExcess = "auto-excess";
        public const string AutoMismatch = "auto-mismatch";
        public const string AutoLate = "auto-late";
        public const string AutoOrphan = "auto-orphan";
        public const string AutoIntakeRefused = "auto-intake-refused";
        public const string ManualMark = "manual-mark";
    }

    public static class GuestPaymentFiscalDocumentChoices
    {
        public const string Okc = "okc";
        public const string EArsiv = "e-arsiv";
        public const string Undecided = "undecided";
    }
}

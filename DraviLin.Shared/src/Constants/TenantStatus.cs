/*
 * Pairs each tenant status code in Code with a display label of the same member name in
 * DisplayText. DisplayText also has Unknown and None, which have no matching code. The Code values
 * are the same strings as the constants in StatusHelpers.Tenant.
 */
namespace DraviLin.Shared.Constants;

/// <summary>
/// Tenant Status Constants
/// Defines tenant status codes and display text
/// </summary>
public static class TenantStatus
{
    public static class Code
    {
        public const string Active = "Active";
        public const string Trial = "Trial";
        public const string Suspended = "Suspended";
        public const string Inactive = "Inactive";
        public const string Cancelled = "Cancelled";
    }

    public static class DisplayText
    {
        public const string Active = "Aktif";
        public const string Trial = "Deneme";
        public const string Suspended = "Dondurulmuş";
        public const string Inactive = "Pasif";
        public const string Cancelled = "İptal Edilmiş";
        public const string Unknown = "Bilinmiyor";
        public const string None = "Yok";
    }
}

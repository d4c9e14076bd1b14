namespace DraviLin.Shared.Enums;

/// <summary>
/// Tenant status enum
/// </summary>
public enum TenantStatus
{
    /// <summary>Aktif - Active tenant with full access</summary>
    Active = 0,

    /// <summary>Deneme - Trial period tenant</summary>
    Trial = 1,

    /// <summary>Askıya Alınmış - Suspended tenant</summary>
    Suspended = 2,

    /// <summary>Pasif - Inactive tenant</summary>
    Inactive = 3,

    /// <summary>İptal Edilmiş - Cancelled tenant</summary>
    Cancelled = 4
}

/*
 * Data shapes for service packages sold to customers and for their session use. A catalog package
 * is created or updated with its session count, price and validity. A sold package records total,
 * used and remaining sessions along with its usage log entries. Many references appear twice, as a
 * local integer id and as an optional Guid sync id.
 */
namespace DraviLin.Shared.DTOs;

/// <summary>
/// Musteri paketi satis kaydi DTO'su
/// </summary>
public class CustomerPackageDto
{
    public int Id { get; set; }
    public Guid? SyncId { get; set; }
    public Guid? CustomerPackageSyncId { get; set; }
    public int BusinessId { get; set; }
    public int CustomerId { get; set; }
    public Guid? CustomerSyncId { get; set; }
    public string? CustomerName { get; set; }
    public int ServicePackageId { get; set; }
    public Guid? ServicePackageSyncId { get; set; }
    public string? ServicePackageName { get; set; }
    public int TotalSessions { get; set; }
    public int UsedSessions { get; set; }
    /// <summary>
    /// This value is stored on its own; nothing here keeps it equal to TotalSessions minus
    /// UsedSessions, so whoever fills the record must set it.
    /// </summary>
    public int RemainingSessions { get; set; }
    public decimal RemainingAmount { get; set; }
    public DateTime PurchaseDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// New instances start as "Active"; since this is a plain string, values outside the listed set
    /// are still accepted.
    /// </summary>
    public string Status { get; set; } = "Active"; // Active, Completed, Expired
    public int? OrderId { get; set; }
    public Guid? OrderSyncId { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can enumerate or add to it without a null check unless
    /// someone assigns null.
    /// </summary>
    public List<PackageUsageLogDto> UsageLogs { get; set; } = new();
}

/// <summary>
/// Paket seans kullanim logu DTO'su
/// </summary>
public class PackageUsageLogDto
{
    public int Id { get; set; }
    public int CustomerPackageId { get; set; }
    public Guid? CustomerPackageSyncId { get; set; }
    public DateTime UsageDate { get; set; }
    public int? AppointmentId { get; set; }
    public Guid? AppointmentSyncId { get; set; }
    public Guid? StaffUserId { get; set; }
    public string? Notes { get; set; }
    public string? SourceOperationId { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Yeni hizmet paketi olusturma DTO'su
/// </summary>
public class CreateServicePackageDto
{
    public Guid? SyncId { get; set; }
    public Guid? ServicePackageSyncId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int TotalSessions { get; set; }
    public decimal Price { get; set; }
    /// <summary>
    /// When a request leaves this out, the package is valid for 365 days.
    /// </summary>
    public int ValidityDays { get; set; } = 365;
    public int? ProductId { get; set; }
    public Guid? ProductSyncId { get; set; }
}

/// <summary>
/// Hizmet paketi guncelleme DTO'su
/// </summary>
public class UpdateServicePackageDto
{
    public Guid? SyncId { get; set; }
    public Guid? ServicePackageSyncId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int TotalSessions { get; set; }
    public decimal Price { get; set; }
    public int ValidityDays { get; set; } = 365;
    /// <summary>
    /// Defaults to true, so an update that omits this value leaves the package active instead of
    /// deactivating it.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public int? ProductId { get; set; }
    public Guid? ProductSyncId { get; set; }
}

/// <summary>
/// Musteriye paket satisi istegi DTO'su
/// </summary>
public class SellPackageDto
{
    public Guid? SyncId { get; set; }
    public Guid? CustomerPackageSyncId { get; set; }
    public int CustomerId { get; set; }
    public Guid? CustomerSyncId { get; set; }
    public int ServicePackageId { get; set; }
    public Guid? ServicePackageSyncId { get; set; }
    public int? OrderId { get; set; }
    public Guid? OrderSyncId { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Paket seans kullanim istegi DTO'su
/// </summary>
public class UseSessionDto
{
    /// <summary>
    /// The package is named only by its sync id here; the other requests also accept integer ids.
    /// </summary>
    public Guid? CustomerPackageSyncId { get; set; }
    public int? AppointmentId { get; set; }
    public Guid? AppointmentSyncId { get; set; }
    public Guid? StaffUserId { get; set; }
    public string? SourceOperationId { get; set; }
    public string? Notes { get; set; }
}

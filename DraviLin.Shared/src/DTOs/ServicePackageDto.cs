namespace DraviLin.Shared.DTOs;

/// <summary>
/// Hizmet paketi katalog DTO'su
/// </summary>
public class ServicePackageDto
{
    /// <summary>Yerel PK; senkronizasyon istekleri bunu ASLA PK olarak kullanmaz.</summary>
    public int Id { get; set; }
    /// <summary>
    /// Two optional sync ids. Sync requests match records by these, never by the local Id.
    /// </summary>
    public Guid? SyncId { get; set; }
    public Guid? ServicePackageSyncId { get; set; }
    public int BusinessId { get; set; }
    /// <summary>Paket adi — ActivityProduct.ProductName uzerinden gelir.</summary>
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// TotalSessions and ValidityDays are copied onto each customer package when it is sold. Later
    /// edits here do not show up in already-sold packages.
    /// </summary>
    public int TotalSessions { get; set; }
    public decimal Price { get; set; }
    public int ValidityDays { get; set; }
    public bool IsActive { get; set; }
    public int? ProductId { get; set; }
    public Guid? ProductSyncId { get; set; }
    /// <summary>
    /// Count filled by the producer, not stored on the package.
    /// </summary>
    public int ActiveCustomerPackagesCount { get; set; }
    public int TotalSoldCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

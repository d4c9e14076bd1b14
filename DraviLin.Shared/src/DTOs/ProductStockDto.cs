/*
 * Positional record of a product's stock, price and unit, extended by init-only sync, tracking,
 * recipe and variant properties that are set through an object initializer.
 */
namespace DraviLin.Shared.DTOs;

/// <summary>
/// Product stock information for POS
/// </summary>
public record ProductStockDto(
    int Id,
    string Name,
    decimal StockQuantity,
    decimal MinStockAlert,
    bool IsActive,
    decimal VirtualStockQuantity,
    decimal Price,
    decimal? CostPrice,
    string UnitOfMeasure)
{
    public Guid? SyncId { get; init; }
    public Guid? ProductSyncId { get; init; }
    public bool StockTrackingEnabled { get; init; }
    public bool HasRecipe { get; init; }
    public bool HasVariants { get; init; }
    /// <summary>
    /// Defaults to an empty list, so it is not null unless assigned.
    /// </summary>
    public IReadOnlyList<ProductStockVariantDto> Variants { get; init; } = [];
};

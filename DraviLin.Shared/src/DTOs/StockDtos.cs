namespace DraviLin.Shared.DTOs;

/// <summary>Bir urun varyantinin stok bilgisi.</summary>
public record ProductStockVariantDto(
    int Id,
    Guid?   SyncId,
    int     ProductId,
    Guid?   ProductSyncId,
    string  VariantName,
    decimal StockQuantity,
    bool?   UsesProductStock,
    bool    IsActive,
    string  UnitSymbol
)
{
    /// <summary>Varyantin birim maliyeti.</summary>
    public decimal? CostPrice { get; init; }

    /// <summary>Low stock alert esik degeri.</summary>
    public decimal MinStockAlert { get; init; }
}

/// <summary>Stok miktarini artis/azalis (delta) ile degistirir.</summary>
public record AdjustStockRequest(
    int     ProductId,
    decimal QuantityChange,
    string  Reason            = "Manual",
    string? Note              = null,
    string? SourceOperationId = null
);

/// <summary>Stok miktarini dogrudan set eder (sayim sonrasi).</summary>
public record SetStockRequest(
    int       ProductId,
    decimal?  NewQuantity       = null,
    string?   Note              = null,
    string?   SourceOperationId = null
)
{
    /// <summary>Legacy request field for older desktop stock count flow.</summary>
    public decimal? Quantity { get; init; }

    /// <summary>
    /// Returns false only if both NewQuantity and Quantity are null, e.g. {NewQuantity=null,
    /// Quantity=5} yields true with 5.
    /// </summary>
    public bool TryGetNewQuantity(out decimal newQuantity)
    {
        // NewQuantity takes precedence; the legacy Quantity is read only when NewQuantity is null,
        // so a request carrying both uses NewQuantity.
        var value = NewQuantity ?? Quantity;
        // When neither field is set the out value is 0, but callers must rely on the return value,
        // since a real count of 0 is indistinguishable here.
        newQuantity = value ?? 0m;
        return value.HasValue;
    }
}

/// <summary>Bir urunun tek bir stok hareketi.</summary>
public record ProductStockMovementDto(
    long     Id,
    int      ProductId,
    string   ProductName,
    decimal  QuantityChange,
    string   Reason,
    string?  Note,
    DateTime CreatedAt,
    decimal? StockBefore = null,
    decimal? StockAfter  = null,
    string?  UserName    = null
);

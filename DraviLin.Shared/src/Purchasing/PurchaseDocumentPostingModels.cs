namespace DraviLin.Shared.Purchasing;

/// <summary>Confirm sırasını değiştirmeden yeniden hesaplanan purchase-document etkisi.</summary>
public sealed record PurchaseDocumentIncomingEffect(
    Guid Id,
    Guid LineId,
    PurchaseStockKind StockKind,
    Guid StockSourceId,
    Guid BaseUnitId,
    decimal QuantityDelta,
    decimal CostDelta,
    decimal UnitCost,
    decimal StockBefore,
    decimal StockAfter);

/// <summary>Aggregate upsert ile preview delta'sı aynı sınıra indirilir.</summary>
public sealed record PurchaseDocumentIncomingSource(
    PurchaseStockKind StockKind,
    Guid StockSourceId,
    Guid BaseUnitId,
    decimal QuantityDelta,
    decimal CostDelta,
    decimal UnitCost,
    decimal StockBefore,
    decimal StockAfter);

/// <summary>Purchase document posting hesap sonucu; DB writer bu sonucu tüketir.</summary>
public sealed record PurchaseDocumentPostingCalculation(
    Guid PostingId,
    string PayloadSha256,
    string EffectsSha256,
    string Status,
    IReadOnlyList<PurchaseDocumentIncomingEffect> Lines,
    IReadOnlyList<PurchaseDocumentIncomingSource> Sources,
    IReadOnlyList<PurchaseDocumentIssue> Issues)
{
    /// <summary>
    /// Any issue makes the calculation invalid, even if lines and sources were computed.
    /// </summary>
    public bool IsValid => Issues.Count == 0;
}

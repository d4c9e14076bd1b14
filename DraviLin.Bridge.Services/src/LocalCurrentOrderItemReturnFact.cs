namespace DraviLin.Bridge.Services;

/// <summary>
/// Closed roster fact for a current return row.
/// </summary>
internal sealed record LocalCurrentOrderItemReturnFact(
    string ReturnStableSyncId,
    string RefundStableSyncId,
    string OrderItemStableSyncId,
    decimal ReturnedQuantity,
    DateTimeOffset OccurredAtUtc,
    string SourceKind = "local-operation",
    string? SourceOperationId = null,
    string? HistoricalIdentity = null,
    string? ResultSha256 = null);

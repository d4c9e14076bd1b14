namespace DraviLin.Bridge.Services;

/// <summary>
/// How far a customer's payments cover the account charge behind one order: fully settled, or
/// not yet, with the amount still open when the cloud ledger tells it.
/// </summary>
internal sealed record HybridEdgeCustomerCollectionSettlementV1(
    bool Settled,
    decimal? Remaining = null);

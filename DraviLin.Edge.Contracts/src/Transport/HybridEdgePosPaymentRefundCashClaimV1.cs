namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Cash-refund closure facts: the cash shift and register session
/// that a cash refund is claimed against.
/// </summary>
public sealed record HybridEdgePosPaymentRefundCashClaimV1(
    string CashShiftSyncId,
    long CashShiftVersion,
    decimal ExpectedClosingAmount,
    long RegisterEpoch,
    string RegisterSyncId);

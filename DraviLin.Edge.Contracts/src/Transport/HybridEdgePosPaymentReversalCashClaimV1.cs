namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Cash-shift and register state carried with a payment reversal claim.
/// </summary>
public sealed record HybridEdgePosPaymentReversalCashClaimV1(
    string CashShiftSyncId,
    long CashShiftVersion,
    decimal ExpectedClosingAmount,
    long RegisterEpoch,
    string RegisterSyncId);

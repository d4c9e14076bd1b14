namespace DraviLin.PosKernel;

/// <summary>
/// Takes back one captured payment of one order, at the order version the caller saw, under the
/// caller's refund permission lease and its fencing epoch.
/// </summary>
public sealed record PosPaymentReversalCommand(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string PaymentSourceOperationId,
    string PaymentTypeStableSyncId,
    decimal Amount,
    string CurrencyCode,
    string Reason,
    string PermissionLeaseId,
    long AuthorizationFencingEpoch);

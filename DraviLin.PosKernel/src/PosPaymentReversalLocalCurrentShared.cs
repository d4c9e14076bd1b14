/*
 * Defines two immutable records that hold payment reversal data: the payment's state and the
 * acting user's authorization.
 */
namespace DraviLin.PosKernel;

/// <summary>
/// Pairs original or expected payment values with current ones, and adds the remaining reversible
/// amount and a receipt-verified flag.
/// </summary>
public sealed record PosPaymentReversalLocalCurrentSourceEvidence(
    string PaymentStableSyncId,
    string PaymentSourceOperationId,
    long ExpectedPaymentRevision,
    long CurrentPaymentRevision,
    string OriginalPaymentReceiptId,
    string CurrentPaymentReceiptId,
    string OriginalPaymentResultSha256,
    string CurrentPaymentResultSha256,
    decimal RemainingReversibleAmount,
    bool IsReceiptVerified);

/// <summary>
/// Identifies the actor and lease, with fencing epoch, role version and authentication and
/// permission flags.
/// </summary>
public sealed record PosPaymentReversalLocalCurrentActor(
    int BusinessId,
    string NodeId,
    string DeviceId,
    string UserId,
    string PermissionLeaseId,
    long AuthorizationFencingEpoch,
    bool IsAuthenticated,
    bool IsReversalPermissionVerified,
    string UserScopeSha256,
    long RoleVersion);

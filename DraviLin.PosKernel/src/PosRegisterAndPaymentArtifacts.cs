/*
 * Immutable positional records that carry a register fence snapshot, a payment to persist and a
 * payment-created event, with value equality over all fields.
 */
namespace DraviLin.PosKernel;

/// <summary>
/// Binds one user, device and authorization lease to a register and cash shift, with both fencing
/// and register epochs, an open flag and a validity window.
/// </summary>
public sealed record PosOpenCashRegisterFenceSnapshot(
    string SnapshotSha256,
    int BusinessId,
    string BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string AuthorizationLeaseId,
    string AuthorizationCloudBridgeDeviceId,
    string AuthorizationBridgeTokenId,
    long AuthorizationFencingEpoch,
    string RegisterStableSyncId,
    string CashShiftStableSyncId,
    long RegisterEpoch,
    string CurrencyCode,
    bool IsOpen,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Carries an idempotency key and source operation id alongside the resulting order version.
/// </summary>
public sealed record PosPaymentPersistIntent(
    string PaymentStableSyncId,
    string OrderStableSyncId,
    string PaymentTypeStableSyncId,
    PosPaymentTenderCategory Category,
    decimal Amount,
    string CurrencyCode,
    long ResultingOrderVersion,
    string SourceOperationId,
    string IdempotencyKey,
    DateTimeOffset OccurredAtUtc);

/// <summary>
/// The event type is a free string.
/// </summary>
public sealed record PosPaymentCreatedEventIntent(
    string EventType,
    string PaymentStableSyncId,
    string OrderStableSyncId,
    string UserId,
    decimal Amount,
    string CurrencyCode,
    DateTimeOffset OccurredAtUtc);

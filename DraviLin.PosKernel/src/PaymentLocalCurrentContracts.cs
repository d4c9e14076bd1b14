/*
 * Immutable positional records that carry an actor, a cash shift state and a payment-to-item
 * allocation as data for local payments.
 */
namespace DraviLin.PosKernel;

/// <summary>
/// LocalDate sits outside the positional list, so it is set by an initializer and skipped by
/// deconstruction, yet it still counts in record equality.
/// </summary>
public sealed record PosPaymentLocalCurrentActor(
    int BusinessId,
    string NodeId,
    string DeviceId,
    string UserId,
    string PermissionLeaseId,
    long AuthorizationFencingEpoch,
    bool IsAuthenticated,
    bool IsPaymentPermissionVerified,
    string? UserScopeSha256 = null,
    long RoleVersion = 0)
{
    /// <summary>
    /// The actor's local business date, set by the host that knows it; null while unknown.
    /// </summary>
    public DateOnly? LocalDate { get; init; }
}

public sealed record PosPaymentLocalCurrentCashState(
    string RegisterStableSyncId,
    string CashShiftStableSyncId,
    long RegisterEpoch,
    long CashShiftVersion,
    decimal ExpectedClosingAmount,
    string CurrencyCode,
    bool IsOpen);

/// <summary>
/// SourceOperationId, HistoricalIdentity and SourceKind default to null, so callers may omit them.
/// </summary>
public sealed record PosPaymentLocalCurrentPaymentItemAllocation(
    string AllocationStableSyncId,
    string OrderItemStableSyncId,
    decimal AllocatedAmount,
    decimal? AllocatedQuantity,
    DateTimeOffset OccurredAtUtc,
    string? SourceOperationId = null,
    string? HistoricalIdentity = null,
    PosPaymentLocalCurrentSourceKind? SourceKind = null);

/*
 * Immutable value records for a delivery lifecycle request with per-line item versions, plus
 * snapshots of a user's delivery authority and of a courier.
 */
namespace DraviLin.PosKernel;

using System.Collections.Immutable;

/// <summary>
/// Items defaults to an uninitialized ImmutableArray, whose IsDefault is true and which throws if
/// enumerated, unlike an empty one.
/// </summary>
public sealed record PosDeliveryLifecycleCommand(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string ExpectedDeliverySnapshotSha256,
    PosDeliveryLifecycleAction Action,
    string? TargetDeliveryStatus = null,
    string? CourierStableSyncId = null,
    string? CourierUserStableSyncId = null,
    string? CourierName = null,
    long? ExpectedCourierRevision = null,
    ImmutableArray<PosDeliveryLifecycleLineCommand> Items = default);

/// <summary>
/// One entry per order item, pairing its stable sync id with an expected version.
/// </summary>
public sealed record PosDeliveryLifecycleLineCommand(
    string OrderItemStableSyncId,
    long ExpectedItemVersion);

public sealed record PosDeliveryAuthoritySnapshot(
    string AuthoritySha256,
    int BusinessId,
    string UserStableSyncId,
    string UserScopeSha256,
    long RoleVersion,
    bool CanManageDelivery);

public sealed record PosDeliveryCourierSnapshot(
    string CourierStableSyncId,
    string CourierUserStableSyncId,
    string DisplayName,
    int BusinessId,
    bool IsActive,
    bool IsAvailable,
    long Revision,
    int ActiveDeliveryCount);

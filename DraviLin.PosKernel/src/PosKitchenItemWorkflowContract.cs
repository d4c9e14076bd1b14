using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Complete kernel-facing snapshot of the authenticated Kitchen operator and
/// the order being acted upon. No field defaults to an allowing authority.
/// </summary>
public sealed record PosKitchenAuthoritySnapshot(
    string AuthoritySha256,
    int BusinessId,
    string UserStableSyncId,
    string UserScopeSha256,
    long RoleVersion,
    bool CanManageKitchen);

/// <summary>
/// Pairs the operator's authority with the order snapshot under one hash, so a kitchen action is
/// judged against a single consistent view.
/// </summary>
public sealed record PosKitchenItemWorkflowSnapshot(
    string SnapshotHash,
    PosKitchenAuthoritySnapshot Authority,
    PosKitchenOrderSnapshot Order);

/// <summary>
/// One order item to act on, with the item version the caller expects it to be at.
/// </summary>
public sealed record PosKitchenItemWorkflowLineCommand(
    string OrderItemStableSyncId,
    long ExpectedItemVersion);

/// <summary>
/// Expected order version and kitchen snapshot hash let a stale command be detected against the
/// current order.
/// </summary>
public sealed record PosKitchenItemWorkflowCommand(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string ExpectedKitchenSnapshotSha256,
    PosKitchenItemWorkflowAction Action,
    ImmutableArray<PosKitchenItemWorkflowLineCommand> Items);

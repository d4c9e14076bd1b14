/*
 * Maps each known inventory order-lifecycle action to the single user permission it needs, and
 * stores a digest of that permission list from HybridEdgeRequiredUserPermissionsV2.ComputeSha256
 * next to it. Unknown actions throw. The second record carries the fields of an authorized-waste
 * authority receipt: actor, permission, business, branch, order, item and source operation, with
 * issue and expiry times.
 */
using System;
using System.Collections.Immutable;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgePosInventoryOrderLifecycleLeaseBindingV2
{
    /// <summary>
    /// The constructor is private, so instances come only from Require, and the digest is computed
    /// once here from the same array that is stored.
    /// </summary>
    private HybridEdgePosInventoryOrderLifecycleLeaseBindingV2(string action, ImmutableArray<string> requiredUserPermissions)
    {
        Action = action;
        RequiredUserPermissions = requiredUserPermissions;
        RequiredUserPermissionsSha256 = HybridEdgeRequiredUserPermissionsV2.ComputeSha256(requiredUserPermissions);
    }

    public string Action { get; }

    public ImmutableArray<string> RequiredUserPermissions { get; }

    public string RequiredUserPermissionsSha256 { get; }

    /// <summary>
    /// Matching is exact, case-sensitive string equality, so "Consume" binds to
    /// ["CanCreateNewOrder"] but "consume" throws.
    /// </summary>
    public static HybridEdgePosInventoryOrderLifecycleLeaseBindingV2 Require(string action)
    {
        if (action == "RecordAuthorizedWaste")
        {
            return new HybridEdgePosInventoryOrderLifecycleLeaseBindingV2(
                action,
                new[] { "CanCancelOrder" }.ToImmutableArray());
        }

        if (action == "RestoreRefunded")
        {
            return new HybridEdgePosInventoryOrderLifecycleLeaseBindingV2(
                action,
                new[] { "CanIssueRefund" }.ToImmutableArray());
        }

        if (action == "ReconcileReservation" ||
            action == "Consume" ||
            action == "Release")
        {
            return new HybridEdgePosInventoryOrderLifecycleLeaseBindingV2(
                action,
                new[] { "CanCreateNewOrder" }.ToImmutableArray());
        }

        // Any other action, including null, fails here instead of producing a binding with no
        // permissions.
        throw new ArgumentOutOfRangeException(nameof(action));
    }
}

public sealed record HybridEdgePosInventoryAuthorizedWasteReferenceV2(
    string AuthorityReceiptStableSyncId,
    string AuthorityReceiptSha256,
    string ActorUserStableSyncId,
    string Permission,
    int BusinessId,
    string BranchId,
    string OrderStableSyncId,
    string OrderItemStableSyncId,
    string SourceOperationStableSyncId,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc);

/*
 * Declares immutable positional records that bundle the complete input for a POS order inventory
 * lifecycle command: the operator's authority, a catalog revision, component availability, and
 * optional reservation, existing-operation and waste-authority references.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.Inventory;

/// <summary>
/// Identifies the acting user by business, branch, user scope and role version, with
/// CanOperatePosInventory carried as a plain flag.
/// </summary>
public sealed record PosInventoryOperationalAuthoritySnapshotV2(
    string AuthoritySha256,
    int BusinessId,
    string BranchId,
    string UserStableSyncId,
    string UserScopeSha256,
    long RoleVersion,
    bool CanOperatePosInventory);

/// <summary>
/// Ties a waste authority receipt to one actor, permission, order item and source operation, with
/// an issue and expiry time; the record only holds these values and checks none of them.
/// </summary>
public sealed record PosInventoryAuthorizedWasteReferenceV2(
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

/// <summary>Complete immutable command input. This object never performs database or SQLite I/O.</summary>
public sealed record PosInventoryOrderLifecycleSnapshotV2(
    string SnapshotSha256,
    PosInventoryOperationalAuthoritySnapshotV2 Authority,
    PosInventoryCatalogRevisionSnapshotV2 Catalog,
    ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> Availability,
    PosInventoryReservationSnapshotV2? Reservation = null,
    PosInventoryExistingLifecycleOperationSnapshotV2? ExistingOperation = null,
    PosInventoryAuthorizedWasteReferenceV2? VerifiedWasteAuthority = null);

/*
 * Stores ledger rows for order-item lifecycle actions: each InventoryOrderItemLifecycleLedger row
 * records one action with the lifecycle version before and after it, canonical JSON snapshots of
 * the catalog and warnings, SHA-256 digests of command, result and authority receipt, and an
 * idempotency key. Its InventoryOrderItemLifecycleComponentLedger children, linked through
 * LifecycleLedgerId, hold per-component base-unit quantities and the deltas the action applied.
 */
using System;
using System.Collections.Generic;

namespace DraviLin.Shared.Models;

/// <summary>
/// Durable business-day ledger for the order-item lifecycle.
/// </summary>
public sealed class InventoryOrderItemLifecycleLedger
{
    public long Id { get; set; }
    public int BusinessId { get; set; }
    /// <summary>
    /// BranchId, both catalog JSON fields and AuthorityReceiptSha256 are declared non-nullable yet
    /// start as null, so the creator is expected to assign them; the other strings default to empty
    /// instead.
    /// </summary>
    public string BranchId { get; set; } = null!;
    public Guid DeviceStableSyncId { get; set; }
    public Guid ParentOperationStableSyncId { get; set; }
    public Guid SourceOperationStableSyncId { get; set; }
    public Guid OrderStableSyncId { get; set; }
    public Guid OrderItemStableSyncId { get; set; }
    public string NodeId { get; set; } = string.Empty;
    public string IdempotencyKey { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// The two versions bracket the action, e.g. an action moving an item from version 3 to 4
    /// stores 3 and 4; nothing here enforces that the result exceeds the previous value.
    /// </summary>
    public long PreviousLifecycleVersion { get; set; }
    public long ResultingLifecycleVersion { get; set; }
    public string CatalogSnapshotCanonicalJson { get; set; } = null!;
    public string CatalogAvailabilityCanonicalJson { get; set; } = null!;
    public string CatalogRevisionSha256 { get; set; } = string.Empty;
    public string ReservationState { get; set; } = string.Empty;
    public decimal DesiredOrderItemQuantity { get; set; }
    public string CommandSha256 { get; set; } = string.Empty;
    public string ResultSha256 { get; set; } = string.Empty;
    public string AuthorityReceiptSha256 { get; set; } = null!;
    public Guid ActorUserStableSyncId { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    public DateTime CommittedAtUtc { get; set; }
    /// <summary>
    /// Defaults to an empty JSON array rather than an empty string, so a row with no warnings still
    /// holds parseable JSON.
    /// </summary>
    public string WarningsCanonicalJson { get; set; } = "[]";

    public ICollection<InventoryOrderItemLifecycleComponentLedger> Components { get; set; }
        = new List<InventoryOrderItemLifecycleComponentLedger>();
}

public sealed class InventoryOrderItemLifecycleComponentLedger
{
    public long Id { get; set; }
    public long LifecycleLedgerId { get; set; }
    public int BusinessId { get; set; }
    public string SourceComponentOperationId { get; set; } = string.Empty;
    public Guid ComponentStableSyncId { get; set; }
    public string ComponentKeySha256 { get; set; } = string.Empty;
    public Guid ApplicableProductStableSyncId { get; set; }
    public string Source { get; set; } = string.Empty;
    public string InventoryItemKind { get; set; } = string.Empty;
    public Guid InventoryItemStableSyncId { get; set; }
    public Guid BaseUnitStableSyncId { get; set; }
    public decimal BaseQuantityPerOrderUnit { get; set; }
    public string SourceCanonicalDigestSha256 { get; set; } = string.Empty;
    public string UnitConversionCanonicalDigestSha256 { get; set; } = string.Empty;
    public decimal DesiredBaseQuantity { get; set; }
    public decimal ReservedBaseQuantity { get; set; }
    public decimal ConsumedBaseQuantity { get; set; }
    public decimal ReleasedBaseQuantity { get; set; }
    public decimal WasteBaseQuantity { get; set; }
    public long SourceRevision { get; set; }
    public long UnitConversionRevision { get; set; }
    /// <summary>
    /// Each delta sits beside the matching base-quantity field above, but the model does not link
    /// them; the writer must compute both consistently.
    /// </summary>
    public decimal DesiredDelta { get; set; }
    public decimal ReservedDelta { get; set; }
    public decimal ConsumedDelta { get; set; }
    public decimal ReleasedDelta { get; set; }
    public decimal WasteDelta { get; set; }
    public decimal OnHandDelta { get; set; }
    public string? ConsumptionCostJson { get; set; }

    public InventoryOrderItemLifecycleLedger? LifecycleLedger { get; set; }
}

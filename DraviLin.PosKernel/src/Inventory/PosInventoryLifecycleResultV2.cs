/*
 * Declares immutable record types describing the result of an inventory order lifecycle action:
 * the disposition, hashes, version transition, resulting reservation, and arrays of delta intents,
 * event intents and warnings. The records only hold data and do no validation.
 */
using System;
using System.Collections.Immutable;

namespace DraviLin.PosKernel.Inventory;

/// <summary>
/// Records the version transition together with the command and authority receipt hashes; record
/// equality compares all fields by value.
/// </summary>
public sealed record PosInventoryLifecycleEventIntentV2(
    string SourceOperationStableSyncId,
    int BusinessId,
    string BranchId,
    string OrderStableSyncId,
    string OrderItemStableSyncId,
    PosInventoryOrderLifecycleActionV2 Action,
    long PreviousLifecycleVersion,
    long ResultingLifecycleVersion,
    string CommandSha256,
    string AuthorityReceiptSha256,
    string ActorUserStableSyncId,
    DateTimeOffset OccurredAtUtc);

/// <summary>
/// Projected availability is a base-unit decimal, so it may be negative.
/// </summary>
public sealed record PosInventoryAvailabilityWarningV2(
    string Code,
    string ComponentKeySha256,
    string InventoryItemStableSyncId,
    decimal ProjectedAvailableBaseQuantity);

/// <summary>
/// Rejection fields and IsDuplicate sit beside the success data in one flat shape.
/// </summary>
public sealed record PosInventoryOrderLifecycleResultV2(
    PosInventoryOrderLifecycleDispositionV2 Disposition,
    string RejectionCode,
    string RejectionMessage,
    string CommandSha256,
    string PreStateSha256,
    string ResultSha256,
    bool IsDuplicate,
    long PreviousLifecycleVersion,
    long ResultingLifecycleVersion,
    PosInventoryReservationSnapshotV2 ResultingReservation,
    ImmutableArray<PosInventoryReservationComponentDeltaIntentV2> ComponentDeltaIntents,
    ImmutableArray<PosInventoryLifecycleEventIntentV2> LifecycleEventIntents,
    ImmutableArray<PosInventoryAvailabilityWarningV2> Warnings);

using System;
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Inventory;

namespace DraviLin.PosKernel.EdgeAdapter.Inventory;

/// <summary>
/// Closed PosKernel V2 inventory lifecycle execution request.
/// </summary>
public sealed record PosInventoryOrderLifecycleRuntimeRequestV2(
    string BootstrapSnapshotVersion,
    string CatalogSnapshotVersion,
    string OperationStableSyncId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    HybridEdgePosInventoryOrderLifecyclePayloadV2 Payload,
    PosInventoryReservationSnapshotV2 Reservation,
    PosInventoryExistingLifecycleOperationSnapshotV2 ExistingOperation,
    PosInventoryAuthorizedWasteReferenceV2 VerifiedWasteAuthority,
    ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2>? EffectiveAvailability = null,
    PosInventoryCatalogRevisionSnapshotV2? PersistedCatalog = null);

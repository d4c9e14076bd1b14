/*
 * Carries component availability snapshots together with the local sequence they were taken at.
 */
using System.Collections.Immutable;
using DraviLin.PosKernel.Inventory;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosInventoryAvailabilityMaterialization(
    ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> Components,
    long LocalSequence);

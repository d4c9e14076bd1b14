/*
 * Bundles kernel evidence, the delivery lifecycle result, and linked inventory overlays into one
 * immutable value, optionally with a bound command.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Record equality compares LinkedInventoryOverlays by underlying array reference, not element
/// contents; BoundCommand stays null when omitted.
/// </summary>
internal sealed record HybridEdgePosDeliveryLifecycleExactEvaluationV2(
    HybridEdgeCommandKernelEvidenceV2 Evidence,
    PosDeliveryLifecycleResult KernelResult,
    ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2> LinkedInventoryOverlays,
    HybridEdgeTypedPosCommandV2? BoundCommand = null);

/*
 * Holds one immutable result that groups command-kernel evidence, an order-item options result and
 * inventory overlays.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// InputOrder defaults to null, so callers can leave it out; record equality compares
/// InventoryOverlays by array reference, not by contents.
/// </summary>
internal sealed record HybridEdgePosOrderItemOptionsExactEvaluationV2(
    HybridEdgeCommandKernelEvidenceV2 Evidence,
    PosOrderItemOptionsResult Result,
    ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2> InventoryOverlays,
    PosOpenOrderSnapshot? InputOrder = null);

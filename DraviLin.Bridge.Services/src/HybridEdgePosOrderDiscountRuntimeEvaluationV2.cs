/*
 * Immutable records carry order-discount data: one bundles a command with its signed base,
 * reduction, ledger order and prior claims, one pairs a command with its evaluation, and the
 * evaluation wraps a kernel result.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Callers that omit HasCustomerAccountCharge get false.
/// </summary>
internal sealed record HybridEdgePosOrderDiscountPriorCompositionV2(
    HybridEdgeTypedPosCommandV2 Command,
    PosOrderDiscountSignedBaseRuntimeAuthority SignedBase,
    PosOrderDiscountPriorEvidenceReduction Reduction,
    PosDiscountLedgerOrderV1 CanonicalLedgerOrder,
    ImmutableArray<HybridEdgePosOrderDiscountPriorClaimV2> PriorClaims,
    bool HasCustomerAccountCharge = false);

internal sealed record HybridEdgePosOrderDiscountComposedRuntimeEvaluationV2(
    HybridEdgeTypedPosCommandV2 Command,
    HybridEdgePosOrderDiscountRuntimeEvaluationV2 RuntimeEvaluation);

internal sealed record HybridEdgePosOrderDiscountRuntimeEvaluationV2(
    PosOrderDiscountResult KernelResult)
{
    /// <summary>
    /// These properties read KernelResult on each access instead of storing copies, so they always
    /// match it.
    /// </summary>
    internal PosOrderDiscountDisposition Disposition => KernelResult.Disposition;

    internal string CommandSha256 => KernelResult.CommandSha256;

    internal string ResultSha256 => KernelResult.ResultSha256;
}

using System.Collections.Immutable;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>Exact stable PHP product/item allocation evidence supplied
/// by the dispatcher only for the source payment proven by quote v1.</summary>
internal sealed record HybridEdgePaymentReversalItemAllocationEvidenceV1(
    string OrderStableSyncId,
    string ReversalOperationId,
    string SourcePaymentOperationId,
    ImmutableArray<PosPaymentItemAllocation> PaidItems);

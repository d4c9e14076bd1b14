/*
 * Groups a purchase document's kernel evidence, its preview and its receipt balances into one
 * value.
 */
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared.Purchasing;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePurchaseDocumentEvaluation(
    HybridEdgeCommandKernelEvidenceV2 Evidence,
    PurchaseDocumentPreview Preview,
    IReadOnlyList<PurchaseDocumentReceiptBalance> Balances);

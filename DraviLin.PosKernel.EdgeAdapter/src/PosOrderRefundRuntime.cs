using System;
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>
/// Immutable capture of one dispatch pin with its canonical UTF-8 payload and capture time;
/// ImmutableArray gives value-typed storage, but record equality compares it by reference, not by
/// byte content.
/// </summary>
public sealed record PosOrderRefundRuntimeArtifact(
    HybridEdgeCommandDispatchBundlePinV2 Pin,
    ImmutableArray<byte> CanonicalPayloadUtf8,
    DateTimeOffset CapturedAtUtc);

/// <summary>Exact binding facets needed to reproduce one already-paid source tender.</summary>
public sealed record PosOrderRefundRuntimeTenderAuthority(
    string PaymentSourceOperationId,
    int RefundAllocationOrdinal,
    string OriginalPaymentReceiptId,
    string OriginalPaymentResultSha256);

/// <summary>Bounded edge-local item proof already derived from the selected payment dispatch pin.</summary>
public sealed record PosOrderRefundRuntimeLocalPaymentItemProof(
    string OrderItemStableSyncId,
    long Version,
    decimal Quantity,
    decimal QuantityPaid,
    string Status,
    string PreparationStatus,
    bool IsPreparationWorkflowBypassed);

/*
 * Immutable records carry an order refund: item and quantity selections, a command with expected
 * order and payment versions, and a per-item snapshot.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

public sealed record PosOrderRefundItemSelection(string OrderItemStableSyncId, decimal Quantity);

/// <summary>
/// ItemSelections is an ImmutableArray, so its default value holds no array at all, which is not
/// the same as an empty selection.
/// </summary>
public sealed record PosOrderRefundCommand(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string PaymentSourceOperationId,
    long ExpectedPaymentVersion,
    string PaymentTypeStableSyncId,
    ImmutableArray<PosOrderRefundItemSelection> ItemSelections,
    string Reason,
    string PermissionLeaseId,
    long AuthorizationFencingEpoch);

public sealed record PosOrderRefundItemSnapshot(
    string SnapshotSha256,
    string OrderItemStableSyncId,
    string ProductStableSyncId,
    decimal Quantity,
    decimal ReturnedQuantity,
    decimal TotalPrice,
    string Status,
    bool IsStockRestorationEvidenceVerified);

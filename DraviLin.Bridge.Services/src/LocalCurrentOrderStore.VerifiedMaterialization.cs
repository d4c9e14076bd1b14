/*
 * Turns a verified edge materialization of one order's current state into a
 * LocalCurrentOrderHistoryBatch, and checks the child rows of converted payment and refund ledger
 * facts. TryConvertVerifiedMaterialization first rejects any materialization that fails its header
 * checks. It then maps the edge fact flags to the local flag set and uses that set to choose which
 * sections to fill. Each Convert helper keeps a default array as default, so "not supplied" stays
 * distinct from "supplied but empty". Child rows get deterministic identities from
 * StableSubIdentity. The Validate methods share one pattern: a 4096 cap, ids unique within the
 * parent, a match to the parent's id and source kind, and the source-identity rules in
 * IsValidLedgerSourceIdentity.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore :
    ILocalCurrentOrderStore,
    ILocalCurrentOrderHistoryCursorStore,
    ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Sets converted to null first so every false return leaves it null. It returns true only
    /// after a whole batch has been built, and it never writes anything itself.
    /// </summary>
    private static bool TryConvertVerifiedMaterialization(
        HybridEdgeLocalCurrentStateMaterializationV1 materialization,
        out LocalCurrentOrderHistoryBatch? converted)
    {
        converted = null;
        var state = materialization?.State;
        var order = state?.Order;
        // The header must use the MergeVerifiedFactsPreserveNewerLocalTail apply mode. The
        // revision must be present and between 1 and long.MaxValue - 1; the pattern "is not > 0"
        // also rejects a null revision. The generation id must be non-empty and within 256, the
        // watermark non-empty and the source kind a complete-history kind. At least one fact must
        // be flagged, and opaque stock movements, when flagged, must come with a non-default
        // array.
        if (materialization is null ||
            materialization.ApplyMode != HybridEdgeLocalCurrentStateStoreApplyModeV1.MergeVerifiedFactsPreserveNewerLocalTail ||
            state is null ||
            order is null ||
            materialization.LogicalRevision is not > 0 ||
            materialization.LogicalRevision == long.MaxValue ||
            string.IsNullOrEmpty(materialization.SourceGenerationId) ||
            !IsBounded(materialization.SourceGenerationId, 256) ||
            string.IsNullOrEmpty(materialization.SourceWatermark) ||
            !IsCompleteHistorySourceKind(materialization.SourceKind) ||
            materialization.AvailableFacts == HybridEdgeLocalCurrentStateFactSetV1.None ||
            ((materialization.AvailableFacts & HybridEdgeLocalCurrentStateFactSetV1.OpaqueStockMovements) != 0 &&
             materialization.OpaqueStockMovements.IsDefault))
        {
            return false;
        }

        // ValidateKey reports a bad identity by throwing ArgumentException, and that becomes a
        // plain false here. Any other exception type still propagates to the caller.
        var key = new LocalCurrentOrderKey(
            materialization.BusinessId,
            materialization.NodeId,
            materialization.OrderStableSyncId);
        try
        {
            ValidateKey(key);
        }
        catch (ArgumentException)
        {
            return false;
        }

        // Returned quantities reach the snapshot only when the returns set is exact for this
        // order; otherwise FromOpenOrder gets null. The keys are order item ids compared
        // ordinally.
        var itemReturns = state.ItemReturns;
        Dictionary<string, decimal?>? orderReturns = itemReturns is not null && itemReturns.IsExactFor(order)
            ? itemReturns.Items.ToDictionary(
                item => item.OrderItemStableSyncId,
                item => (decimal?)item.ReturnedQuantity,
                StringComparer.Ordinal)
            : null;
        // The projected flags, not the raw arrays, decide whether the opaque stock, snapshot,
        // payment and refund sections are filled.
        var historyFacts = ToHistoryFactSet(materialization.AvailableFacts);
        var opaqueStockHistory = (historyFacts & LocalCurrentOrderHistoryFactSet.OpaqueStockMovements) == 0
            ? default(ImmutableArray<LocalCurrentOrderOpaqueStockMovementFact>)
            : ConvertOpaqueStockHistory(materialization.OpaqueStockMovements);
        // Payment and refund states are Replace when their flag is set and Absent otherwise. Stock
        // references become Replace only when their flag is set and there are no opaque movements.
        // For example, both stock flags set with three opaque movements gives Absent, so the
        // opaque list wins.
        var orderSnapshot = (historyFacts & LocalCurrentOrderHistoryFactSet.OrderSnapshot) == 0
            ? null
            : FromOpenOrder(
                key,
                order,
                orderReturns,
                materialization.IsMigrationPendingIdentity,
                (historyFacts & LocalCurrentOrderHistoryFactSet.PaymentHistory) == 0
                    ? LocalCurrentOrderFactState.Absent
                    : LocalCurrentOrderFactState.Replace,
                (historyFacts & LocalCurrentOrderHistoryFactSet.RefundHistory) == 0
                    ? LocalCurrentOrderFactState.Absent
                    : LocalCurrentOrderFactState.Replace,
                (historyFacts & LocalCurrentOrderHistoryFactSet.StockMovementReferences) != 0 &&
                opaqueStockHistory.IsDefaultOrEmpty
                    ? LocalCurrentOrderFactState.Replace
                    : LocalCurrentOrderFactState.Absent,
                null);
        // An unflagged history is passed on as a default array, not an empty one, so the batch can
        // tell a missing section from one that was cleared.
        var paymentHistory = (historyFacts & LocalCurrentOrderHistoryFactSet.PaymentHistory) == 0
            ? default(ImmutableArray<LocalCurrentOrderPaymentLedgerFact>)
            : ConvertPaymentHistory(materialization.PaymentHistory);
        var refundHistory = (historyFacts & LocalCurrentOrderHistoryFactSet.RefundHistory) == 0
            ? default(ImmutableArray<LocalCurrentOrderRefundLedgerFact>)
            : ConvertRefundHistory(materialization.RefundHistory);
        // Bindings come from the raw refund facts and do not depend on the RefundHistory flag.
        // They keep only facts that carry both operation ids. So they keep ids that
        // ConvertRefundHistory clears for the historical-api-domain-v1 kind.
        var refundBindings = materialization.RefundHistory.IsDefault
            ? default(ImmutableArray<LocalCurrentOrderHistoricalRefundBinding>)
            : materialization.RefundHistory
                .Where(fact => fact.SourceOperationId is not null && fact.PaymentSourceOperationId is not null)
                .Select(fact => new LocalCurrentOrderHistoricalRefundBinding(
                    fact.PersistentRefundId,
                    fact.SourceOperationId!,
                    fact.PaymentSourceOperationId!,
                    fact.IdempotencyKey,
                    fact.PersistentPaymentId))
                .ToImmutableArray();
        // Stock references are converted whenever the array is non-default, even if their flag is
        // not set. The flag only affects the snapshot's stock state above.
        var stockHistory = materialization.StockMovementReferences.IsDefault
            ? default(ImmutableArray<LocalCurrentOrderStockMovementReference>)
            : ConvertStockHistory(materialization.StockMovementReferences);
        // LogicalRevision.Value cannot fail here because the header check rejected null. Missing
        // facts are projected with the same mapping as available facts. The display identity is
        // kept only when its canonical order id equals the materialization's. Payment aliases are
        // taken only from historical-api-domain-v1 payments whose canonical operation id passes
        // IsPredecessorGuid, whatever the PaymentHistory flag says.
        converted = new LocalCurrentOrderHistoryBatch(
            key,
            materialization.LogicalRevision.Value,
            materialization.SourceKind,
            materialization.SourceGenerationId,
            materialization.SourceWatermark,
            materialization.SourcePayloadSha256,
            orderSnapshot,
            paymentHistory,
            refundHistory,
            stockHistory,
            historyFacts,
            ToHistoryFactSet(materialization.MissingFacts),
            opaqueStockHistory,
            refundBindings,
            materialization.DisplayIdentity is not null &&
            materialization.DisplayIdentity.CanonicalOrderId == materialization.CanonicalOrderId
                ? materialization.DisplayIdentity
                : null,
            materialization.PaymentHistory.IsDefault
                ? default(ImmutableArray<LocalCurrentCanonicalPaymentAlias>)
                : materialization.PaymentHistory
                    .Where(payment => payment.SourceKind == "historical-api-domain-v1" &&
                                      IsPredecessorGuid(payment.CanonicalSourceOperationId))
                    .Select(payment => new LocalCurrentCanonicalPaymentAlias(
                        payment.PersistentPaymentId,
                        payment.CanonicalSourceOperationId!,
                        payment.PaymentTypeStableSyncId,
                        payment.Amount,
                        payment.CurrencyCode,
                        payment.OccurredAtUtc))
                    .ToImmutableArray(),
            materialization.CloudSidecars);
        return true;
    }

    /// <summary>
    /// Copies each of the six known flags by name instead of casting. The two enums therefore need
    /// not share numeric values, and any other edge bit is dropped. For example,
    /// OrderSnapshot|PaymentHistory in gives the same two local flags out, and None in gives None.
    /// </summary>
    private static LocalCurrentOrderHistoryFactSet ToHistoryFactSet(
        HybridEdgeLocalCurrentStateFactSetV1 facts)
    {
        var projected = LocalCurrentOrderHistoryFactSet.None;
        if ((facts & HybridEdgeLocalCurrentStateFactSetV1.OrderSnapshot) != 0)
        {
            projected |= LocalCurrentOrderHistoryFactSet.OrderSnapshot;
        }

        if ((facts & HybridEdgeLocalCurrentStateFactSetV1.PaymentHistory) != 0)
        {
            projected |= LocalCurrentOrderHistoryFactSet.PaymentHistory;
        }

        if ((facts & HybridEdgeLocalCurrentStateFactSetV1.RefundHistory) != 0)
        {
            projected |= LocalCurrentOrderHistoryFactSet.RefundHistory;
        }

        if ((facts & HybridEdgeLocalCurrentStateFactSetV1.ItemReturns) != 0)
        {
            projected |= LocalCurrentOrderHistoryFactSet.ItemReturns;
        }

        if ((facts & HybridEdgeLocalCurrentStateFactSetV1.StockMovementReferences) != 0)
        {
            projected |= LocalCurrentOrderHistoryFactSet.StockMovementReferences;
        }

        if ((facts & HybridEdgeLocalCurrentStateFactSetV1.OpaqueStockMovements) != 0)
        {
            projected |= LocalCurrentOrderHistoryFactSet.OpaqueStockMovements;
        }

        return projected;
    }

    /// <summary>
    /// A default input gives a default result. The stable id falls back to PersistentPaymentId, the
    /// lifecycle is always Unknown, and Amount is passed to two constructor parameters.
    /// </summary>
    private static ImmutableArray<LocalCurrentOrderPaymentLedgerFact> ConvertPaymentHistory(
        ImmutableArray<HybridEdgeLocalCurrentStatePaymentHistoryFactV1> facts)
    {
        if (facts.IsDefault)
        {
            return default;
        }

        return facts.Select(fact => new LocalCurrentOrderPaymentLedgerFact(
                fact.PaymentStableSyncId ?? fact.PersistentPaymentId,
                fact.SourceOperationId,
                fact.PaymentTypeStableSyncId,
                fact.Amount,
                fact.CurrencyCode,
                fact.Status,
                fact.OccurredAtUtc,
                fact.TenderCategory,
                fact.CollectionMode,
                fact.IdempotencyKey,
                fact.ResultSha256,
                fact.SourceKind,
                fact.PersistentPaymentId,
                LocalCurrentOrderPaymentLifecycle.Unknown,
                ConvertPaymentAllocations(fact),
                fact.Amount,
                fact.CapturedAmount))
            .ToImmutableArray();
    }

    /// <summary>
    /// Each allocation gets two deterministic ids from the payment's persistent id and the item id,
    /// using different prefixes. The parent id uses the same fallback as ConvertPaymentHistory, so
    /// an allocation's payment id equals its payment's id, as ValidatePaymentItemAllocations
    /// requires.
    /// </summary>
    private static ImmutableArray<LocalCurrentOrderPaymentItemAllocationFact> ConvertPaymentAllocations(
        HybridEdgeLocalCurrentStatePaymentHistoryFactV1 payment)
    {
        if (payment.ItemAllocations.IsDefault)
        {
            return default;
        }

        return payment.ItemAllocations
            .Select(allocation => new LocalCurrentOrderPaymentItemAllocationFact(
                StableSubIdentity("payment-item", payment.PersistentPaymentId, allocation.OrderItemStableSyncId),
                payment.PaymentStableSyncId ?? payment.PersistentPaymentId,
                allocation.OrderItemStableSyncId,
                allocation.TotalAmount,
                allocation.Quantity,
                payment.OccurredAtUtc,
                payment.SourceKind,
                payment.SourceOperationId,
                StableSubIdentity("historical-payment-item", payment.PersistentPaymentId, allocation.OrderItemStableSyncId),
                payment.ResultSha256))
            .ToImmutableArray();
    }

    /// <summary>
    /// For the historical-api-domain-v1 source kind, both operation ids are set to null and only
    /// the persistent ids identify the refund. Every converted refund is marked Historical and
    /// carries no payment allocations (default array).
    /// </summary>
    private static ImmutableArray<LocalCurrentOrderRefundLedgerFact> ConvertRefundHistory(
        ImmutableArray<HybridEdgeLocalCurrentStateRefundHistoryFactV1> facts)
    {
        if (facts.IsDefault)
        {
            return default;
        }

        return facts.Select(fact => new LocalCurrentOrderRefundLedgerFact(
                fact.RefundStableSyncId ?? fact.PersistentRefundId,
                fact.SourceKind == "historical-api-domain-v1"
                    ? null
                    : fact.SourceOperationId,
                fact.SourceKind == "historical-api-domain-v1"
                    ? null
                    : fact.PaymentSourceOperationId,
                fact.Amount,
                fact.CurrencyCode,
                fact.Status,
                fact.OccurredAtUtc,
                fact.Reason,
                fact.IdempotencyKey,
                fact.ResultSha256,
                fact.SourceKind,
                fact.PersistentRefundId,
                fact.PersistentPaymentId,
                LocalCurrentOrderRefundKind.Historical,
                default(ImmutableArray<LocalCurrentOrderRefundPaymentAllocationFact>),
                ConvertItemReturns(fact)))
            .ToImmutableArray();
    }

    /// <summary>
    /// Return ids are derived the same way as payment allocation ids. The operation id is cleared
    /// under the same historical-api-domain-v1 rule as the parent refund, so the two stay
    /// consistent.
    /// </summary>
    private static ImmutableArray<LocalCurrentOrderItemReturnFact> ConvertItemReturns(
        HybridEdgeLocalCurrentStateRefundHistoryFactV1 refund)
    {
        if (refund.ItemAllocations.IsDefault)
        {
            return default;
        }

        return refund.ItemAllocations
            .Select(allocation => new LocalCurrentOrderItemReturnFact(
                StableSubIdentity("refund-item-return", refund.PersistentRefundId, allocation.OrderItemStableSyncId),
                refund.RefundStableSyncId ?? refund.PersistentRefundId,
                allocation.OrderItemStableSyncId,
                allocation.Quantity,
                refund.OccurredAtUtc,
                refund.SourceKind,
                refund.SourceKind == "historical-api-domain-v1"
                    ? null
                    : refund.SourceOperationId,
                StableSubIdentity("historical-refund-item", refund.PersistentRefundId, allocation.OrderItemStableSyncId),
                refund.ResultSha256))
            .ToImmutableArray();
    }

    /// <summary>
    /// The last argument prefers the operation id and falls back to the persistent reference id, so
    /// it is never null unless both are null.
    /// </summary>
    private static ImmutableArray<LocalCurrentOrderStockMovementReference> ConvertStockHistory(
        ImmutableArray<HybridEdgeLocalCurrentStateStockReferenceFactV1> facts)
    {
        if (facts.IsDefault)
        {
            return default;
        }

        return facts.Select(fact => new LocalCurrentOrderStockMovementReference(
                fact.PersistentReferenceId,
                fact.SourceOperationId,
                fact.OrderItemStableSyncId,
                fact.MovementStableSyncId,
                fact.QuantityDelta,
                fact.Reason,
                fact.OccurredAtUtc,
                fact.ResultSha256,
                fact.SourceKind,
                fact.SourceOperationId ?? fact.PersistentReferenceId))
            .ToImmutableArray();
    }

    /// <summary>
    /// A one-to-one copy of each opaque movement, with a default array kept as default.
    /// </summary>
    private static ImmutableArray<LocalCurrentOrderOpaqueStockMovementFact> ConvertOpaqueStockHistory(
        ImmutableArray<HybridEdgeLocalCurrentStateOpaqueStockMovementFactV1> facts)
    {
        if (facts.IsDefault)
        {
            return default;
        }

        return facts.Select(fact => new LocalCurrentOrderOpaqueStockMovementFact(
                fact.PersistentMovementId,
                fact.HistoricalIdentity,
                fact.SourceOperationId,
                fact.CanonicalStockMovementId,
                fact.IngredientId,
                fact.UnitId,
                fact.MovementType,
                fact.QuantityDelta,
                fact.RequestedQuantityChange,
                fact.CostAtTime,
                fact.TotalCost,
                fact.ReferenceType,
                fact.ReferenceId,
                fact.ReferenceNumber,
                fact.Notes,
                fact.Reason,
                fact.StockBefore,
                fact.StockAfter,
                fact.SupplierId,
                fact.CanonicalOrderId,
                fact.CreatedByUserId,
                fact.CreatedByUserName,
                fact.OccurredAtUtc,
                fact.SourceKind,
                fact.SourceFactSha256))
            .ToImmutableArray();
    }

    /// <summary>
    /// Hashes "prefix:parent:child" as UTF-8 with SHA-256 and returns the prefix, a colon and 64
    /// lowercase hex digits. For example, ("payment-item", "P1", "I1") hashes "payment-item:P1:I1".
    /// Because the prefix is inside the hashed text, the same parent and child under two prefixes
    /// give unrelated ids.
    /// </summary>
    private static string StableSubIdentity(string prefix, string parentIdentity, string childIdentity)
    {
        var material = Encoding.UTF8.GetBytes($"{prefix}:{parentIdentity}:{childIdentity}");
        var digest = SHA256.HashData(material);
        return prefix + ":" + Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// Accepts the two named complete-history kinds plus any kind that
    /// LocalCurrentOrderSourceKinds.IsHistorical accepts, all compared ordinally.
    /// </summary>
    private static bool IsCompleteHistorySourceKind(string? sourceKind) =>
        string.Equals(sourceKind, "verified-current-history-v1", StringComparison.Ordinal) ||
        string.Equals(sourceKind, "historical-api-domain-v1", StringComparison.Ordinal) ||
        LocalCurrentOrderSourceKinds.IsHistorical(sourceKind);

    /// <summary>
    /// A source kind longer than the 64 bound is rejected first. A "local-operation" row must have
    /// a bounded operation id and no historical identity.
    /// </summary>
    private static bool IsValidLedgerSourceIdentity(
        string? sourceKind,
        string? sourceOperationId,
        string? historicalIdentity)
    {
        if (!IsBounded(sourceKind, 64))
        {
            return false;
        }

        if (string.Equals(sourceKind, "local-operation", StringComparison.Ordinal))
        {
            return IsBounded(sourceOperationId, MaximumHistoryCursorLength) && historicalIdentity is null;
        }

        // Historical kinds and kinds starting with "verified-" need a null operation id and a
        // bounded historical identity; any other kind is rejected. For example,
        // "verified-current-history-v1" with operation id "x" returns false.
        return (LocalCurrentOrderSourceKinds.IsHistorical(sourceKind) ||
                sourceKind is not null && sourceKind.StartsWith("verified-", StringComparison.Ordinal)) &&
               sourceOperationId is null
            ? IsBounded(historicalIdentity, MaximumHistoryCursorLength)
            : false;
    }

    /// <summary>
    /// A default allocation list is valid, and more than 4096 entries is not. Because ids are added
    /// to the set during the scan, the second row with an id already seen fails.
    /// </summary>
    private static bool ValidatePaymentItemAllocations(LocalCurrentOrderPaymentLedgerFact payment)
    {
        if (payment.ItemAllocations.IsDefault)
        {
            return true;
        }

        if (payment.ItemAllocations.Length > 4096)
        {
            return false;
        }

        var identities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var allocation in payment.ItemAllocations)
        {
            // && binds tighter than ||, so the operation-id match is one clause that applies only
            // to local-operation payments. The amount may be zero, and the quantity may be null or
            // zero, but neither may be negative.
            if (allocation is null ||
                !IsBounded(allocation.AllocationStableSyncId, MaximumHistoryCursorLength) ||
                !identities.Add(allocation.AllocationStableSyncId) ||
                !string.Equals(allocation.PaymentStableSyncId, payment.PaymentStableSyncId, StringComparison.Ordinal) ||
                !IsBounded(allocation.OrderItemStableSyncId, MaximumHistoryCursorLength) ||
                !IsMoney(allocation.AllocatedAmount) ||
                allocation.AllocatedAmount < 0m ||
                allocation.AllocatedQuantity is < 0m ||
                !IsValidLedgerSourceIdentity(allocation.SourceKind,
                    allocation.SourceOperationId,
                    allocation.HistoricalIdentity) ||
                !string.Equals(allocation.SourceKind, payment.SourceKind, StringComparison.Ordinal) ||
                string.Equals(payment.SourceKind, "local-operation",
                    StringComparison.Ordinal) &&
                !string.Equals(allocation.SourceOperationId,
                    payment.SourceOperationId,
                    StringComparison.Ordinal) ||
                !IsOptionalSha256(allocation.ResultSha256) ||
                !IsUtc(allocation.OccurredAtUtc))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Same scheme as payment allocations, but tied to the refund's id and source kind. Each row
    /// must name a bounded payment id and has no quantity check.
    /// </summary>
    private static bool ValidateRefundPaymentAllocations(LocalCurrentOrderRefundLedgerFact refund)
    {
        if (refund.PaymentAllocations.IsDefault)
        {
            return true;
        }

        if (refund.PaymentAllocations.Length > 4096)
        {
            return false;
        }

        var identities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var allocation in refund.PaymentAllocations)
        {
            // As in the payment check, the local-operation clause is grouped by && precedence. An
            // allocation must copy the refund's operation id only when the refund is a local
            // operation.
            if (allocation is null ||
                !IsBounded(allocation.AllocationStableSyncId, MaximumHistoryCursorLength) ||
                !identities.Add(allocation.AllocationStableSyncId) ||
                !string.Equals(allocation.RefundStableSyncId, refund.RefundStableSyncId, StringComparison.Ordinal) ||
                !IsBounded(allocation.PaymentStableSyncId, MaximumHistoryCursorLength) ||
                !IsMoney(allocation.AllocatedAmount) ||
                allocation.AllocatedAmount < 0m ||
                !IsValidLedgerSourceIdentity(allocation.SourceKind,
                    allocation.SourceOperationId,
                    allocation.HistoricalIdentity) ||
                !string.Equals(allocation.SourceKind, refund.SourceKind, StringComparison.Ordinal) ||
                string.Equals(refund.SourceKind, "local-operation",
                    StringComparison.Ordinal) &&
                !string.Equals(allocation.SourceOperationId, refund.SourceOperationId, StringComparison.Ordinal) ||
                !IsOptionalSha256(allocation.ResultSha256) ||
                !IsUtc(allocation.OccurredAtUtc))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Item returns use the same uniqueness, parent-match and source rules. The returned quantity
    /// must pass IsMoney and be strictly positive, so a zero return is rejected even though a zero
    /// allocation is accepted.
    /// </summary>
    private static bool ValidateItemReturns(LocalCurrentOrderRefundLedgerFact refund)
    {
        if (refund.ItemReturns.IsDefault)
        {
            return true;
        }

        if (refund.ItemReturns.Length > 4096)
        {
            return false;
        }

        var identities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var itemReturn in refund.ItemReturns)
        {
            // The first return row whose id repeats, whose refund id differs from its parent's, or
            // whose timestamp fails IsUtc makes the whole refund invalid.
            if (itemReturn is null ||
                !IsBounded(itemReturn.ReturnStableSyncId, MaximumHistoryCursorLength) ||
                !identities.Add(itemReturn.ReturnStableSyncId) ||
                !string.Equals(itemReturn.RefundStableSyncId, refund.RefundStableSyncId, StringComparison.Ordinal) ||
                !IsBounded(itemReturn.OrderItemStableSyncId, MaximumHistoryCursorLength) ||
                !IsMoney(itemReturn.ReturnedQuantity) ||
                itemReturn.ReturnedQuantity <= 0m ||
                !IsValidLedgerSourceIdentity(itemReturn.SourceKind,
                    itemReturn.SourceOperationId,
                    itemReturn.HistoricalIdentity) ||
                !string.Equals(itemReturn.SourceKind, refund.SourceKind, StringComparison.Ordinal) ||
                string.Equals(refund.SourceKind, "local-operation",
                    StringComparison.Ordinal) &&
                !string.Equals(itemReturn.SourceOperationId, refund.SourceOperationId, StringComparison.Ordinal) ||
                !IsOptionalSha256(itemReturn.ResultSha256) ||
                !IsUtc(itemReturn.OccurredAtUtc))
            {
                return false;
            }
        }

        return true;
    }
}

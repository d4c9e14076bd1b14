/*
 * Reclassifies historical refunds that carry no item returns as payment refunds, using
 * acknowledged `payment.refunded` commands from the hybrid edge journal as evidence. Each
 * candidate operation's terminal acknowledgement is read through the configured verifier and
 * protector, and its canonical result JSON is cross-checked against the order key, the snapshot
 * revision, the matching historical refund and exactly one historical payment. A refund that
 * passes these checks gets a single payment allocation for its full amount. The resulting list,
 * changed or not, always ends in `BindHistoricalPaymentRefundKeys`.
 */
using System.Globalization;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Velopack;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore, ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore
{
    private async Task<ImmutableArray<LocalCurrentOrderRefundLedgerFact>> BackfillPaymentRefundKindsAsync(
        LocalCurrentOrderKey key,
        ImmutableArray<LocalCurrentOrderRefundLedgerFact> refunds,
        ImmutableArray<LocalCurrentOrderPaymentLedgerFact> payments,
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        // Runs before the candidate check below, so that check sees the refund kinds this call
        // assigns.
        refunds = BindHistoricalReversalKinds(key, refunds);
        var verifier = _database.TerminalAckResponseVerifierV2;
        // Without a verifier, or without any historical refund that lacks item returns, there is
        // nothing to reclassify, so only the payment key binding is applied.
        if (verifier is null ||
            !refunds.Any(refund => refund.RefundKind == LocalCurrentOrderRefundKind.Historical &&
                refund.ItemReturns.IsDefaultOrEmpty))
            return BindHistoricalPaymentRefundKeys(key.BusinessId, refunds, payments);
        var operationIds = new List<string>();
        await using (var candidate = connection.CreateCommand())
        {
            candidate.Transaction = transaction;
            // Reads acked refund commands for this order whose expected version is below the
            // snapshot revision, in local journal order.
            candidate.CommandText = """
SELECT operation_id FROM hybrid_edge_command_v2_journal
WHERE business_id = $businessId AND node_id = $nodeId
  AND branch_id IS NULL AND aggregate_type = 'order'
  AND aggregate_id = $orderStableSyncId
  AND command_type = 'payment.refunded'
  AND transport_state = 'acked' AND acked_at_utc IS NOT NULL
  AND expected_aggregate_version < $currentRevision
ORDER BY local_sequence LIMIT $limit;
""";
            AddKeyParameters(candidate, key);
            AddParameter(candidate, "$currentRevision", snapshot.Revision);
            // One more than the 8192 cap, so an oversized history shows up as 8193 rows and fails
            // the check below instead of being silently truncated.
            AddParameter(candidate, "$limit", 8193);
            await using var reader = await candidate.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken)
                .ConfigureAwait(false))
                operationIds.Add(reader.GetString(0));
        }
        if (operationIds.Count > 8192)
            throw InvalidCurrentRow(
                "The payment refund history exceeds its bounded scope.");
        // A builder lets matched refunds be replaced in place while later operations still search
        // the same list.
        var resultingRefunds = refunds.ToBuilder();
        // Records historical ids already converted, so a second acknowledgement for the same
        // refund is treated as ambiguous.
        var bound = new HashSet<string>(StringComparer.Ordinal);
        var protector = new HybridEdgeCommandJournalV2Protector();
        foreach (var operationId in operationIds)
        {
            var response =
                await HybridEdgeCommandJournalV2ProtectedTerminalAckReader.ReadExactAsync(
                    connection, transaction, operationId, verifier, protector,
                    cancellationToken).ConfigureAwait(false);
            // Responses that are missing, neither applied nor replayed, without canonical effect
            // or JSON, or newer than the snapshot are skipped rather than treated as errors.
            if (response is null ||
                response.Disposition is not (HybridEdgeCommandDispatchResponseDispositionV2.Applied or
                    HybridEdgeCommandDispatchResponseDispositionV2.Replayed) ||
                !HybridEdgeCommandResultStatusV1.HasCanonicalEffect(response) ||
                response.ResultingAggregateVersion is not { } resultingAggregateVersion ||
                resultingAggregateVersion > snapshot.Revision ||
                response.CanonicalResultJson is null)
                continue;
            using var result = JsonDocument.Parse(response.CanonicalResultJson);
            var root = result.RootElement;
            int refundRecordId;
            // Once a response is accepted, its JSON must name this order, the same resulting
            // version, a positive refund record id and a string source payment operation id, or
            // the row is rejected.
            if (!MatchesPaymentSourceText(root, "orderStableSyncId",
                    key.OrderStableSyncId) ||
                !MatchesPaymentNumber(root, "resultingOrderVersion",
                    resultingAggregateVersion) ||
                !root.TryGetProperty("refundRecordId", out var refundRecordIdElement) ||
                !refundRecordIdElement.TryGetInt32(out refundRecordId) ||
                refundRecordId <= 0 ||
                !root.TryGetProperty(
                    "sourcePaymentOperationId", out var paymentSource) ||
                paymentSource.ValueKind != JsonValueKind.String)
                throw InvalidCurrentRow(
                    "The acknowledged payment refund has inconsistent identities.");
            // For business 7 and record 42 this yields "refund:7:42", formatted with the invariant
            // culture.
            var historicalId = string.Create(CultureInfo.InvariantCulture,
                $"refund:{key.BusinessId}:{refundRecordId}");
            // Taking two indexes is enough to tell none, one and several apart.
            var historicalIndexes = Enumerable.Range(
                    0, resultingRefunds.Count)
                .Where(index =>
                    resultingRefunds[index].HistoricalIdentity == historicalId)
                .Take(2).ToArray();
            // An acknowledgement with no matching historical refund or source payment is ignored;
            // ambiguity is only checked once both lookups found something.
            if (historicalIndexes.Length == 0) continue;
            var sourcePayments = payments.Where(payment =>
                    payment.SourceKind == "historical-api-domain-v1" &&
                    payment.SourceOperationId == paymentSource.GetString())
                .Take(2).ToArray();
            if (sourcePayments.Length == 0) continue;
            if (historicalIndexes.Length != 1 ||
                !bound.Add(historicalId) || sourcePayments.Length != 1)
                throw InvalidCurrentRow(
                    "The acknowledged payment refund has ambiguous history.");
            var refundIndex = historicalIndexes[0];
            var refund = resultingRefunds[refundIndex];
            var payment = sourcePayments[0];
            // The refund must still be an unbound, completed historical refund with no item
            // returns. It must match the payment's currency and source operation and the snapshot
            // currency, with an amount greater than zero, not above the captured amount, and equal
            // to the JSON `refundAmount`.
            if (refund.RefundKind != LocalCurrentOrderRefundKind.Historical ||
                refund.SourceKind != "historical-api-domain-v1" ||
                refund.Status != "Completed" ||
                refund.CurrencyCode != payment.CurrencyCode ||
                refund.CurrencyCode != snapshot.CurrencyCode ||
                refund.Amount <= 0 || payment.Captured is not { } captured ||
                refund.Amount > captured ||
                refund.PaymentSourceOperationId != payment.SourceOperationId ||
                !refund.ItemReturns.IsDefaultOrEmpty ||
                refund.PaymentHistoricalIdentity is not null ||
                !MatchesPaymentNumber(root, "refundAmount", refund.Amount))
                throw InvalidCurrentRow(
                    "The acknowledged payment refund disagrees with its historical facts.");
            // Changes the kind to Payment, allocates the whole refund amount to the single source
            // payment under a stable sub-identity derived from the historical id, and clears item
            // returns.
            resultingRefunds[refundIndex] = refund with
            {
                RefundKind = LocalCurrentOrderRefundKind.Payment,
                PaymentAllocations = ImmutableCollectionsMarshal.AsImmutableArray(
                [
                    new LocalCurrentOrderRefundPaymentAllocationFact(
                        StableSubIdentity(
                            "refund-payment", historicalId,
                            payment.PaymentStableSyncId),
                        refund.RefundStableSyncId,
                        payment.PaymentStableSyncId, refund.Amount,
                        refund.OccurredAtUtc, refund.SourceKind, null,
                        historicalId, null)
                ]),
                ItemReturns = ImmutableArray<LocalCurrentOrderItemReturnFact>.Empty
            };
        }
        // Key binding runs on the updated list so the converted refunds are included.
        return BindHistoricalPaymentRefundKeys(
            key.BusinessId, resultingRefunds.ToImmutable(), payments);
    }
}

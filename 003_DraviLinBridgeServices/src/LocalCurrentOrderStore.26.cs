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
        refunds = BindHistoricalReversalKinds(key, refunds);
        var verifier = _database.TerminalAckResponseVerifierV2;
        // Without a verifier, or with no historical refund lacking item returns, nothing can be
        // backfilled, so only the historical key binding runs.
        if (verifier is null ||
            !refunds.Any(refund => refund.RefundKind == LocalCurrentOrderRefundKind.Historical &&
                refund.ItemReturns.IsDefaultOrEmpty))
            return BindHistoricalPaymentRefundKeys(key.BusinessId, refunds, payments);
        var operationIds = new List<string>();
        await using (var candidate = connection.CreateCommand())
        {
            candidate.Transaction = transaction;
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
            // One more than the 8192 cap is requested so an over-limit history is detected below
            // rather than silently truncated.
            AddParameter(candidate, "$limit", 8193);
            await using var reader = await candidate.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken)
                .ConfigureAwait(false))
                operationIds.Add(reader.GetString(0));
        }
        // More than 8192 rows means the history is larger than this backfill is allowed to scan,
        // so the whole read fails instead of binding a partial set.
        if (operationIds.Count > 8192)
            throw InvalidCurrentRow(
                "The payment refund history exceeds its bounded scope.");
        var resultingRefunds = refunds.ToBuilder();
        var bound = new HashSet<string>(StringComparer.Ordinal);
        var protector = new HybridEdgeCommandJournalV2Protector();
        foreach (var operationId in operationIds)
        {
            var response =
                await HybridEdgeCommandJournalV2ProtectedTerminalAckReader.ReadExactAsync(
                    connection, transaction, operationId, verifier, protector,
                    cancellationToken).ConfigureAwait(false);
            // Responses that cannot be verified, carry no canonical effect, or report a version
            // newer than the snapshot are skipped, not treated as errors, because they say nothing
            // about the history the snapshot already reflects.
            if (response is null ||
                response.Disposition is not (HybridEdgeCommandDispatchResponseDispositionV2.Acknowledged or
                    HybridEdgeCommandDispatchResponseDispositionV2.Duplicate) ||
                !HybridEdgeCommandResultStatusV1.HasCanonicalEffect(response) ||
                response.ResultingAggregateVersion is not { } resultingAggregateVersion ||
                resultingAggregateVersion > snapshot.Revision ||
                response.CanonicalResultJson is null)
                continue;
            using var result = JsonDocument.Parse(response.CanonicalResultJson);
            var root = result.RootElement;
            int refundRecordId;
            // Once a response is verified and within the snapshot, its result must name this
            // order, the same resulting version and a positive refund record with a string source
            // payment; any mismatch is a corrupt row, not a skip.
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
            // Must produce the same "refund:{business}:{record}" form as the stored historical
            // identity, e.g. business 7 and record 42 give "refund:7:42"; invariant culture keeps
            // the numbers from varying by locale.
            var historicalId = string.Create(CultureInfo.InvariantCulture,
                $"refund:{key.BusinessId}:{refundRecordId}");
            // Take(2) is enough to tell none, one or several matches apart without scanning every
            // refund.
            var historicalIndexes = Enumerable.Range(
                    0, resultingRefunds.Count)
                .Where(index =>
                    resultingRefunds[index].HistoricalIdentity == historicalId)
                .Take(2).ToArray();
            // A refund or source payment not present in the ledger is left alone, while duplicates
            // below are fatal.
            if (historicalIndexes.Length == 0) continue;
            var sourcePayments = payments.Where(payment =>
                    payment.Kind ==
                        LocalCurrentOrderPaymentLedgerFactKind.Historical &&
                    payment.PaymentOperationIdentity == paymentSource.GetString())
                .Take(2).ToArray();
            if (sourcePayments.Length == 0) continue;
            // The bound set rejects a second acknowledgement that points at a refund already
            // converted in this pass.
            if (historicalIndexes.Length != 1 ||
                !bound.Add(historicalId) || sourcePayments.Length != 1)
                throw InvalidCurrentRow(
                    "The acknowledged payment refund has ambiguous history.");
            var refundIndex = historicalIndexes[0];
            var refund = resultingRefunds[refundIndex];
            var payment = sourcePayments[0];
            // Conversion is only allowed for a completed historical refund with no item returns
            // and no payment binding yet, whose currency matches both the payment and the order,
            // whose amount is positive and within the captured amount, and whose amount equals the
            // acknowledged refund amount.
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
            // The refund becomes a payment refund with a single allocation covering its full
            // amount against the one source payment, and its item returns are cleared.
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
        // Refunds that were not converted still go through historical key binding, the same as on
        // the early return.
        return BindHistoricalPaymentRefundKeys(
            key.BusinessId, resultingRefunds.ToImmutable(), payments);
    }

    private async Task<bool> ReconcilePaymentSourceTransitionsAsync(
        LocalCurrentOrderKey key,
        LocalCurrentOrderReadResult facts,
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<LocalCurrentOrderStore.PaymentSourceTransition> localTransitions,
        CancellationToken cancellationToken)
    {
        var transitions =
            new Dictionary<long, HybridEdgePosOrderPaymentSourceTransitionV2>();
        // Later local transitions for the same bridge payment overwrite earlier ones, so at most
        // one transition remains per bridge payment.
        foreach (var transition in localTransitions) transitions[transition.BridgePaymentId] = new(
            transition.BridgePaymentId, transition.HubPaymentId,
            transition.SourceAttemptOperationId, transition.IdempotencyKey);
        foreach (var (local, hub) in transitions.Values.Select(static item =>
                     (item.BridgePaymentId, item.HubPaymentId))
                 .Intersect(transitions.Values.Select(static item =>
                     (item.BridgePaymentId, item.HubPaymentId))))
            if (local != hub)
                return false;

        if (_database.TerminalAckResponseVerifierV2 is { } verifier)
            AddAcknowledgedPaymentSourceTransitions(
                key, facts, transitions, verifier);
        // Only manual payments with a bridge id whose stable sync id appears exactly once are
        // required; payments sharing a sync id are left out.
        var required = facts.Payments.Where(payment =>
                payment.Kind == LocalCurrentOrderPaymentLedgerFactKind.Manual &&
                payment.BridgePaymentId > 0)
            .GroupBy(static payment => payment.PaymentStableSyncId,
                StringComparer.Ordinal)
            .Where(static group => group.Count() == 1)
            .Select(static group => group.Single())
            .ToArray();
        // Each required payment must have a transition whose source attempt matches its operation
        // identity, and transitions may not outnumber the required payments; otherwise the merge
        // is refused.
        if (required.Length < transitions.Count ||
            required.Any(payment =>
                payment.BridgePaymentId == 0 ||
                !transitions.TryGetValue(payment.BridgePaymentId, out var transition) ||
                payment.PaymentOperationIdentity !=
                    transition.SourceAttemptOperationId))
            return false;
        var revision = facts.Snapshot.Revision;
        // The limit is one more than the revision, matching the bounded read used for transition
        // data.
        var transitionData = await GetPaymentSourceTransitionDataAsync(false,
                key.OrderStableSyncId, (int)revision, limit: revision + 1,
                connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        var overlay = transitionData.Overlay;
        if (_database.TerminalAckResponseVerifierV2 is { } transitionVerifier)
        {
            // Acknowledged transitions are added again at this point, and then every source
            // attempt must have a journal entry with complete, well-formed expected history and
            // fully signed membership.
            AddAcknowledgedPaymentSourceTransitions(
                key, facts, transitions, transitionVerifier);
            if (transitions.Values.Any(transition =>
                    _database.TryGetHybridEdgeCommandV2JournalEntry(
                            transition.SourceAttemptOperationId,
                            out var attempt) != true ||
                        attempt is not { ExpectedAggregateHistoryComplete: true,
                            MalformedExpectedHistory: false } ||
                        attempt.CommandAuthenticityStatus !=
                            HybridEdgeCommandEnvelopeAuthenticityStatusV1
                                .CompleteSignedMembership))
                return false;
        }
        // Transitions already in the overlay take precedence; incoming ones are appended only for
        // bridge payments the overlay does not already hold.
        var currentSource = overlay.PaymentSourceTransitions
            .Select(static value => value.Command).ToArray();
        // Only the overlay's existing transitions are passed as encoded source versions; appended
        // transitions carry none.
        var encodedSource = overlay.PaymentSourceTransitions.Select(static value =>
            (value.AggregateVersion, value.SourceAttemptOperationId)).ToArray();
        var updated = new HybridEdgePosOrderCommandStateV2(Copy(overlay.Command),
            Copy(overlay.PaymentAttempt), Copy(overlay.PaymentVoid),
            Copy(overlay.PaymentCapture), Copy(overlay.PaymentRefund),
            Copy(overlay.Void), Copy(overlay.OrderEdit),
            overlay.ManualDiscounts.ToArray(),
            currentSource.Concat(transitions.Values.Where(transition =>
                    currentSource.All(value =>
                        value.BridgePaymentId !=
                            transition.BridgePaymentId)))
                .ToArray(),
            Copy(overlay.MultiTicket),
            overlay.LastTableTransfer is null ? null : new(
                overlay.LastTableTransfer.AggregateVersion,
                overlay.LastTableTransfer.SourceTableIdentity,
                overlay.LastTableTransfer.DestinationTableIdentity,
                overlay.LastTableTransfer.OperationId));
        var encoded = HybridEdgePosOrderCommandStateCodecV2.EncodeWithSourceTransitions(
            key.StoreInstallationId, key.VenueOrAccountId, key.OrderStableSyncId,
            updated, encodedSource);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE pos_order_command_state_v2
SET protection_payload_version = $protectionPayloadVersion,
    protection_key_identity = $protectionKeyIdentity,
    protected_payload = $protectedPayload
WHERE store_instance_id = $storeInstanceId
  AND venue_or_account_id = $venueOrAccountId
  AND order_stable_sync_id = $orderStableSyncId;
""";
        AddKeyParameters(command, key);
        AddParameter(command, "$protectionPayloadVersion", encoded.PayloadVersion);
        AddParameter(command, "$protectionKeyIdentity", encoded.ProtectionKeyIdentity);
        AddParameter(command, "$protectedPayload", encoded.ProtectedPayload);
        // Success requires that exactly one existing command-state row was updated; a missing row
        // returns false.
        return await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false) == 1;
    }
}

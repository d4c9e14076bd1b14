/*
 * Decides whether one locally recorded manual payment on an order can be trusted as the source for
 * a later refund, and keeps the refund mirror metadata that supports that check.
 * ReadLocalPaymentSourceAsync reads the order's payment history facts inside the caller's
 * transaction and rejects anything outside a narrow shape. It checks every payment and refund row,
 * the allocations that tie refunds to payments, and the journal rows behind reversals, and returns
 * null on the first mismatch. AdvanceRefundHistoryRepairAsync walks orders in batches through a
 * cursor stored in local_node_metadata and queues a repair entry for each one. The mirror helpers
 * store verified historical-to-local refund pairings under per-order hashed keys and read them
 * back to choose the effective refund rows.
 */
using System.Collections.Concurrent;
using DraviLin.Shared;
using Microsoft.Data.Sqlite;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore, ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Returns evidence only when the whole order passes; every failed check returns null and never
    /// throws. The connection and transaction come from the caller, so all reads see one consistent
    /// snapshot.
    /// </summary>
    internal async Task<HybridEdgePosLocalPaymentSourceEvidenceV1?> ReadLocalPaymentSourceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        string sourceOperationId,
        long expectedRevision,
        PosPaymentPolicyPayloadV1 policy,
        string? expectedPaymentType,
        CancellationToken cancellationToken)
    {
        var facts = await ReadPaymentHistoryFactsAsync(connection, transaction, key, cancellationToken)
            .ConfigureAwait(false);
        // The order must be fully known, current at exactly the revision the caller expected, in
        // TRY, not prepaid, with no negative discount, no returned item quantities and a status
        // that supports reversal.
        if (facts is not
            {
                IsAvailable: true,
                MigrationPending: false,
                Current: { } current,
                PaymentLedgerState: LocalCurrentOrderFactState.Known,
                RefundLedgerState: LocalCurrentOrderFactState.Known,
                PaymentLedger.IsDefaultOrEmpty: false,
                RefundLedger.IsDefault: false,
                RefundPaymentAllocations.IsDefault: false,
            }
            || current.Revision != expectedRevision
            || current.CurrencyCode != "TRY"
            || current.IsPrePaid
            || current.DiscountAmount < 0
            || current.Items.Any(item => item.ReturnedQuantity != 0m)
            || !PosPaymentReversalOrderStatusesV1.IsSupported(current.Status))
        {
            return null;
        }

        // Take(2) is enough to tell "exactly one" from "duplicate": two matching local-operation
        // rows for the same operation reject the source rather than picking one.
        var payments = facts.PaymentLedger.Where(d => d.SourceOperationId == sourceOperationId &&
            d.SourceKind == "local-operation").Take(2).ToArray();
        if (payments.Length != 1)
            return null;
        var payment = payments[0];
        if (expectedPaymentType is not null && expectedPaymentType != payment.PaymentTypeStableSyncId)
            return null;
        // Gift card sources are looked up for every payment row, not only the source row, because
        // the loop below needs them to accept other gift card rows and to choose how each row's
        // receipt is read.
        var giftSources = await HybridEdgePosPaymentValueLedgerStoreV1.ReadGiftCardSourceIdsAsync(
            connection, transaction, key.BusinessId,
            facts.PaymentLedger.Select(row => row.SourceOperationId), cancellationToken)
            .ConfigureAwait(false);
        var isGiftCard = giftSources.Contains(sourceOperationId);
        // Gift card payments are proven through the aggregate overlays when they are configured.
        // Otherwise, and for all other tenders, the payment history receipt is used.
        var proof = isGiftCard && _aggregateOverlays is not null
            ? await ReadGiftCardReceiptAsync(
                    _aggregateOverlays, connection, transaction, facts, payment, cancellationToken)
                .ConfigureAwait(false)
            : await ReadPaymentHistoryReceiptAsync(
                    connection, transaction, key, current, payment, cancellationToken)
                .ConfigureAwait(false);
        var original = proof?.OriginalResult;
        if (original is not { FinalAmount: { } })
            return null;
        // A receipt that claims a resulting order version newer than the current revision cannot
        // belong to this revision's history.
        if (original.ResultingOrderVersion > current.Revision)
            return null;

        decimal captured = 0;
        var requiresCash = false;
        var localTransitions = new List<PaymentSourceTransition>();
        // Every captured payment on the order must be a positive, same-currency, manual external
        // record. Provider, customer account and credit tenders reject the whole order, and a gift
        // card row is accepted only when it is a known gift card source.
        foreach (var row in facts.PaymentLedger)
        {
            if (row.Captured is not > 0m || row.CurrencyCode != current.CurrencyCode
                || row.Lifecycle != LocalCurrentOrderPaymentLifecycle.Captured
                || row.CollectionMode != "ManualExternalRecord"
                || row.TenderCategory is "Provider" or "CustomerAccount" or "CustomerCredit" or "Credit"
                || (row.TenderCategory == "GiftCard"
                    && !giftSources.Contains(row.SourceOperationId)))
                return null;
            var tenders = policy.PaymentTypes.Where(
                tender => tender.SyncId == row.PaymentTypeStableSyncId).Take(2).ToArray();
            // The policy may define a row's tender at most once. If it defines it, that tender
            // must also be manual-external-record; an unknown tender is still allowed when a
            // receipt proves the row.
            if (tenders.Length > 1 || (tenders.Length == 1
                && tenders[0].CollectionMode != "manual-external-record"))
                return null;
            // Only local-operation rows carry receipts. The source row reuses the proof already
            // read, and other rows are read the same way the source was.
            LocalCurrentPaymentHistoryRow? paymentProof = row.SourceKind == "local-operation"
                ? row.SourceOperationId == sourceOperationId
                    ? proof
                    : (giftSources.Contains(row.SourceOperationId)
                        && _aggregateOverlays is not null)
                    ? await ReadGiftCardReceiptAsync(
                            _aggregateOverlays, connection, transaction, facts, row,
                            cancellationToken).ConfigureAwait(false)
                    : await ReadPaymentHistoryReceiptAsync(
                            connection, transaction, key, current, row,
                            cancellationToken).ConfigureAwait(false)
                : null;
            // The cash drawer flag comes from the receipt when there is one, else from the single
            // policy tender. A row with neither rejects the order.
            if (paymentProof is not null)
                requiresCash |= paymentProof.AffectsCashDrawer;
            else if (tenders.Length == 1)
                requiresCash |= tenders[0].AffectsCashDrawer;
            else
                return null;
            captured += row.Captured.Value;
            var returns = ResolveExactPaymentReturns(facts, row);
            // A fully reversed payment must have exactly one return equal to its whole captured
            // amount. For example, 50 captured with one 50 reversal passes, while two returns of
            // 25 do not.
            if (returns is null || (returns.Reversed && (returns.Count != 1 || returns.Amount != row.Captured)))
                return null;
            // With a positive discount, each local payment's version step (OriginalOrderVersion −
            // 1 to OriginalOrderVersion) is collected for the manual-ledger check further down.
            if (current.DiscountAmount > 0 && row.SourceKind == "local-operation")
            {
                if (paymentProof is null)
                    return null;
                localTransitions.Add(new PaymentSourceTransition(
                    row.SourceOperationId, paymentProof.ReceiptId, paymentProof.LocalSequence,
                    paymentProof.OriginalOrderVersion - 1, paymentProof.OriginalOrderVersion, paymentProof.ResultSha256));
            }
        }
        // Repeats the duplicate-tender check for the source payment's own type, which the loop
        // only checked when it reached that row.
        if (policy.PaymentTypes.Count(tender => tender.SyncId == payment.PaymentTypeStableSyncId) > 1)
            return null;
        // proof cannot be null here, because original was taken from it and already checked.
        requiresCash |= proof.AffectsCashDrawer;
        var sourceRefundIds = ImmutableArray.CreateBuilder<string>();
        decimal returned = 0;
        // Completed payment refunds and accepted reversals are the only refund kinds allowed. Each
        // must be positive, in the order's currency, carry no item returns and have a source
        // operation id that passes IsPredecessorGuid.
        foreach (var refund in facts.RefundLedger)
        {
            var isReversal = refund.RefundKind == LocalCurrentOrderRefundKind.Reversal;
            if ((!isReversal && (refund.RefundKind != LocalCurrentOrderRefundKind.Payment || refund.Status != "Completed"))
                || (isReversal && refund.Status != "Accepted")
                || refund.CurrencyCode != current.CurrencyCode || refund.Amount <= 0
                || !IsPredecessorGuid(refund.SourceOperationId) || !refund.ItemReturns.IsDefaultOrEmpty) return null;
            var allocations = facts.RefundPaymentAllocations.Where(
                row => row.RefundStableSyncId == refund.RefundStableSyncId).ToArray();
            // Each refund needs exactly one allocation covering its full amount. That allocation
            // must point at a payment row with the same source operation the refund names.
            if (allocations.Length != 1 || allocations[0].AllocatedAmount != refund.Amount || !facts.PaymentLedger.Any(
                row => row.PaymentStableSyncId == allocations[0].PaymentStableSyncId &&
                       row.SourceOperationId == refund.PaymentSourceOperationId)) return null;
            // Reversals also need their own journal row. The version step it provides joins the
            // transitions used in the discount check.
            if (isReversal)
            {
                var transition = await ReadLocalPaymentSourceReversalAsync(
                    connection, transaction, key, refund, current.Revision, cancellationToken)
                    .ConfigureAwait(false);
                if (transition is null) return null;
                localTransitions.Add(transition);
            }
            // returned sums refunds across all payments, while sourceRefundIds keeps only those
            // allocated to the source payment.
            returned += refund.Amount;
            if (allocations[0].PaymentStableSyncId == payment.PaymentStableSyncId)
                sourceRefundIds.Add(refund.SourceOperationId);
        }
        var exactReturns = ResolveExactPaymentReturns(facts, payment);
        // The source payment must be only partly returned, with distinct refund ids matching its
        // exact return count. Open orders must balance: with 60 + 40 captured and 20 returned,
        // AmountPaid must be 80 and FinalAmount must equal AmountPaid + AmountDue.
        if (exactReturns is not { Reversed: false } ||
            exactReturns.Amount >= payment.Captured ||
            sourceRefundIds.Count != exactReturns.Count ||
            sourceRefundIds.Distinct(StringComparer.Ordinal).Count() != exactReturns.Count ||
            returned > captured || current.FinalAmount != current.AmountPaid + current.AmountDue ||
            (PaymentRefundOpenOrderTransitionV1.IsOpenStatus(current.Status) &&
             current.AmountPaid != captured - returned))
            return null;
        // Discounted orders also need their collected transitions to belong to a complete-quantity
        // manual ledger, which is checked last because it costs an extra read.
        if (current.DiscountAmount > 0 &&
            !await BelongsToCompleteQuantityManualLedgerAsync(
                connection, transaction, key, facts, localTransitions, cancellationToken)
                .ConfigureAwait(false))
            return null;

        // The count passed here is one more than the exact returns already recorded for the source
        // payment. The payment method is fixed to manual-external-record because every accepted
        // row was checked to be one.
        return new HybridEdgePosLocalPaymentSourceEvidenceV1(
            current.OrderStableSyncId, current.Revision, current.Status, current.FinalAmount, current.AmountPaid,
            current.AmountDue, original.ResultingOrderVersion, original.Status, original.FinalAmount.Value,
            original.AmountPaid, original.AmountDue, captured, returned, sourceOperationId,
            payment.PaymentTypeStableSyncId, payment.TenderCategory, "manual-external-record",
            proof.AffectsCashDrawer, proof.CashShiftStableSyncId, true, requiresCash, payment.Tendered,
            payment.Captured!.Value, exactReturns.Amount, exactReturns.Count + 1L,
            proof.ReceiptId, proof.ResultSha256, payment.OccurredAtUtc,
            sourceRefundIds.ToImmutable(), ImmutableArray<string>.Empty,
            false, null, null, null, null, isGiftCard, giftSources.Count > 0);
    }

    /// <summary>
    /// Allow-list of command types: true only for the names listed, and false for any other command
    /// type, including unknown ones.
    /// </summary>
    private static bool PreservesManualDiscountClassification(string commandType) => commandType is
        "order.item-added" or "payment.manual-created" or "payment.change-confirmed" or
        "payment.refunded" or "payment.reversed" or "order.items-fired" or
        "order.menu-amended" or "order.item-quantity-updated" or "order.item-options-replaced" or
        "order.item-complimentary" or "order.item-note-updated" or "order.item-status-changed" or
        "order.item-cancelled" or "order.guest-count-set" or
        "order.customer-bound" or "order.customer-rebound" or "order.table-move-requested" or
        "kitchen.item-workflow" or "order.note-updated" or "delivery.lifecycle" or
        "order.completed" or "order.operations-finalized" or "order.status-changed" or
        "payment.cash-created";

    private static async Task<PaymentSourceTransition?> ReadLocalPaymentSourceReversalAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        LocalCurrentOrderRefundLedgerFact refund,
        long currentRevision,
        CancellationToken cancellationToken)
    {
        // The reversal is the journal's own payment.reversed row for this order: one step from
        // its expected version, no later than the current revision, with its receipt and result.
        await using var command = connection.CreateCommand();
        // The query reads inside the caller's transaction, so the journal row is checked against
        // the same snapshot as the refund ledger.
        command.Transaction = transaction;
        command.CommandText = """
            SELECT receipt_id, local_sequence, expected_aggregate_version, deterministic_result_hash
            FROM hybrid_edge_command_v2_journal
            WHERE operation_id = $operationId AND business_id = $businessId AND node_id = $nodeId
              AND branch_id IS NULL AND aggregate_type = 'order'
              AND aggregate_id = $orderStableSyncId AND command_type = 'payment.reversed'
            LIMIT 2;
            """;
        // LIMIT 2 lets the final check reject an operation id that has more than one
        // payment.reversed row.
        AddKeyParameters(command, key);
        AddParameter(command, "$operationId", refund.SourceOperationId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // A missing row, or a null in any of the four selected columns, means no usable reversal.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ||
            Enumerable.Range(0, 4).Any(reader.IsDBNull))
            return null;
        var receiptId = reader.GetString(0);
        var sequence = reader.GetInt64(1);
        var from = reader.GetInt64(2);
        var after = reader.GetString(3);
        // The transition is accepted only if there is no second row, the expected version is
        // positive and one step from it does not pass the current revision, the sequence is
        // positive, the receipt id passes IsBounded with 128, and the hash passes IsSha256.
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ||
            from <= 0 || from + 1 > currentRevision || sequence <= 0 ||
            !IsBounded(receiptId, 128) || !IsSha256(after)
            ? null
            : new PaymentSourceTransition(refund.SourceOperationId, receiptId, sequence, from, from + 1, after);
    }

    /// <summary>
    /// Takes a command from the batch registered for this connection in ReadBatches, keyed by the
    /// calling member and call site. A connection with no batch gets a fresh command and a null
    /// second field.
    /// </summary>
    private static ReadCommandLease RentReadCommand(
        SqliteConnection connection,
        [CallerMemberName] string member = "",
        [CallerLineNumber] int line = 0) =>
        ReadBatches.TryGetValue(connection, out var batch)
            ? batch.Rent((member, line)) : new(connection.CreateCommand(), null);

    private async Task AdvanceRefundHistoryRepairAsync(
        int businessId,
        string nodeId,
        string localDeviceId,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // The marker value is the resume cursor: the last order id already queued, or "done" once
        // all orders have been handled.
        var repairPrefix = HistoryRepairPrefix(businessId, nodeId, localDeviceId);
        var markerKey = "refund_source_identity_repair_v1:" + repairPrefix;
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $marker";
        command.Parameters.AddWithValue("$marker", markerKey);
        var cursor = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        // The candidate scan below runs outside any transaction and only reads; the write phase
        // re-checks the marker before trusting it.
        if (cursor == "done")
            return;
        // Selects up to 32 orders, in id order after the cursor, that have both
        // historical-api-domain-v1 and local-operation refund rows. A null cursor becomes an empty
        // string, which sorts before every id.
        command.CommandText =
            "SELECT DISTINCT historical.order_stable_sync_id\n" +
            "FROM hybrid_edge_local_current_order_refund_ledger historical\n" +
            "WHERE historical.business_id = $business AND historical.node_id = $node\n" +
            "  AND historical.order_stable_sync_id > $cursor\n" +
            "  AND historical.source_kind = 'historical-api-domain-v1'\n" +
            "  AND EXISTS (\n" +
            "    SELECT 1 FROM hybrid_edge_local_current_order_refund_ledger local\n" +
            "    WHERE local.business_id = historical.business_id AND local.node_id = historical.node_id\n" +
            "      AND local.order_stable_sync_id = historical.order_stable_sync_id\n" +
            "      AND local.source_kind = 'local-operation')\n" +
            "ORDER BY historical.order_stable_sync_id LIMIT $limit;";
        command.Parameters.AddWithValue("$business", businessId);
        command.Parameters.AddWithValue("$node", nodeId);
        command.Parameters.AddWithValue("$cursor", cursor ?? string.Empty);
        command.Parameters.AddWithValue("$limit", 32);
        var ids = new List<string>();
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                ids.Add(reader.GetString(0));
        // Writes are serialized through the background writer queue. The transaction is not
        // deferred, so it takes SQLite's write lock at once.
        using var leaseInner = await _database.WriterQueue
            .AcquireBackgroundAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(false);
        command.Transaction = transaction;
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $marker";
        // If another run moved the marker after the scan, this batch is stale and is dropped
        // without writing.
        if ((await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) as string != cursor)
            return;

        foreach (var orderId in ids)
        {
            // INSERT OR IGNORE keeps any repair entry already stored for the order, so a re-run
            // never resets an existing entry with a new GUID.
            var repair = new LocalCurrentOrderHistoryRepair(
                businessId, nodeId, localDeviceId, orderId, Guid.NewGuid().ToString("D"), 0);
            command.CommandText =
                "INSERT OR IGNORE INTO local_node_metadata (key, value, updated_at_utc)\n" +
                "VALUES ($key, $value, $now);";
            command.Parameters.Clear();
            command.Parameters.AddWithValue("$key", repairPrefix + orderId);
            command.Parameters.AddWithValue("$value", JsonSerializer.Serialize(repair, HistoryCursorJsonOptions));
            command.Parameters.AddWithValue("$now", now.ToUniversalTime().ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        command.CommandText =
            "INSERT INTO local_node_metadata (key, value, updated_at_utc) VALUES ($key, $value, $now)\n" +
            "ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at_utc = excluded.updated_at_utc;";
        command.Parameters.Clear();
        command.Parameters.AddWithValue("$key", markerKey);
        // A full batch of 32 moves the cursor to its last id for the next call. A shorter batch,
        // even an empty one, marks the repair "done".
        command.Parameters.AddWithValue("$value", ids.Count >= 32 ? ids[^1] : "done");
        command.Parameters.AddWithValue("$now", now.ToUniversalTime().ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Hashes business, node and order into uppercase hex so every order's mirror keys share a
    /// fixed-length prefix ending in a colon, which the range scan in
    /// ReadEffectiveRefundMirrorsAsync relies on.
    /// </summary>
    private static string RefundMirrorPrefix(LocalCurrentOrderKey key) =>
        "local_current_refund_mirror_v1:" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes($"{key.BusinessId}:{key.NodeId}:{key.OrderStableSyncId}"))) + ":";

    private static async Task RememberVerifiedRefundMirrorAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        LocalCurrentOrderRefundLedgerFact historical,
        LocalCurrentOrderRefundLedgerFact local,
        CancellationToken cancellationToken)
    {
        // The mirror binds the historical refund id to the local operation, its result hash,
        // amount and currency.
        var value = JsonSerializer.Serialize(new VerifiedRefundMirror(
            historical.RefundStableSyncId, local.SourceOperationId, local.ResultSha256,
            local.Amount, local.CurrencyCode));
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The first mirror written for a historical refund is kept. Writing the same pairing again
        // is a no-op, and reading it back confirms that what is stored is the same.
        command.CommandText =
            "INSERT OR IGNORE INTO local_node_metadata (key, value, updated_at_utc)\n" +
            "VALUES ($key, $value, $now);";
        command.Parameters.AddWithValue("$key", RefundMirrorPrefix(key) + historical.RefundStableSyncId);
        command.Parameters.AddWithValue("$value", value);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key";
        // A different value already stored under the key means the historical refund was paired
        // with another local refund, so the caller's transaction gets an exception instead of
        // silently keeping the old pairing.
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not string stored ||
            stored != value)
            throw InvalidCurrentRow("The verified refund mirror changed identity.");
    }

    private static async Task<ImmutableArray<LocalCurrentOrderRefundLedgerFact>> ReadEffectiveRefundMirrorsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        ImmutableArray<LocalCurrentOrderRefundLedgerFact> facts,
        CancellationToken cancellationToken)
    {
        // Mirrors only matter when historical and local refunds sit on the same order. Otherwise
        // the facts come back unchanged and no metadata is read.
        if (!facts.Any(value => value.SourceKind == "historical-api-domain-v1") ||
            !facts.Any(value => value.SourceKind == "local-operation"))
            return facts;
        facts = ExcludeCloudTwinsOfLocalPaymentRefunds(facts);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        var prefix = RefundMirrorPrefix(key);
        // Range scan from prefix to prefix + "~" covers stored keys whose part after the prefix
        // starts with a character below '~'.
        command.CommandText =
            "SELECT value FROM local_node_metadata WHERE key >= $prefix AND key < $end";
        command.Parameters.AddWithValue("$prefix", prefix);
        command.Parameters.AddWithValue("$end", prefix + "~");
        var mirrors = new List<VerifiedRefundMirror>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            mirrors.Add(JsonSerializer.Deserialize<VerifiedRefundMirror>(reader.GetString(0))
                ?? throw InvalidCurrentRow("The verified refund mirror is empty."));
        // The reader is closed early so the same connection can run the reversal mirror query
        // below.
        await reader.DisposeAsync().ConfigureAwait(false);
        // Effective mirrors are chosen twice: first from stored mirrors, so reversal mirrors can
        // be checked against that set, then again with those reversal mirrors added.
        var effective = SelectEffectiveRefundMirrors(facts, mirrors);
        mirrors.AddRange(await ReadVerifiedLocalCurrentReversalMirrorsAsync(
            connection, transaction, key, effective, default, null, cancellationToken).ConfigureAwait(false));
        return SelectEffectiveRefundMirrors(facts, mirrors);
    }
}

namespace DraviLin.Bridge.Services;

using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore,
    ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore
{
    internal const int MaximumClosedOrderKeys = 800;
    const string LocalCompletionKeyPrefix = "hybrid_edge_order_completed_v1:";
    const int MaximumLocalWorkDeferrals = 1024;
    const string NotBillWorkCommandTypesSql =
        "('receipt.print-requested', 'kitchen.item-workflow', " +
        "'order.item-status-changed', 'order.items-fired', " +
        "'order.item-note-updated', 'order.note-updated', " +
        "'order.guest-count-set', 'order.customer-bound', " +
        "'delivery.lifecycle')";
    int _localWorkDeferralCount;
    const string CloudDeliveryFactsKeyPrefix =
        "hybrid_edge_order_delivery_facts_v1:";
    const string CloudDiscountLedgerKeyPrefix =
        "hybrid_edge_order_discount_ledger_v1:";
    internal const string CloudRebasedLocalOperationReason =
        "Cloud applied a local operation on this order on its own version.";
    const int CloudRebuildMarkersPerPass = 256;
    internal const string CloudRejectedLocalOperationReason =
        "A local operation on this order was rejected by Cloud.";
    const int CloudRejectedRowsPerPass = 256;
    const string CloudRejectedLocalOperationFilter = """
NOT EXISTS (
    SELECT 1 FROM hybrid_edge_command_v2_journal AS rejected
    WHERE rejected.operation_id = ledger.source_operation_id
      AND rejected.business_id = ledger.business_id
      AND rejected.node_id = ledger.node_id
      AND rejected.transport_state IN ('rejected', 'dependency_rejected'))
AND NOT EXISTS (
    SELECT 1 FROM local_node_metadata AS reconciled_money
    WHERE reconciled_money.key =
        'hybrid_edge_reconciled_money_v1:' ||
        ledger.source_operation_id)
""";
    internal const string CashPaymentNotAppliedOutcome = "cash_payment_not_applied";
    internal const string ComplimentaryMetadataPrefix =
        "hybrid_edge_order_item_complimentary_v1:";
    const int MaximumComplimentaryMetadataBytes = 524288;
    const int MaximumItems = 4096;
    const int MaximumLedgerEntries = 8192;
    const int MaximumStockReferences = 8192;
    const int MaximumOperationalOrderKeys = 1024;
    const int MaximumTextLength = 4096;
    private readonly LocalNodeDatabaseService _database;
    private readonly HybridEdgeAggregateOverlayStoreV2 _aggregateOverlays;
    private readonly HybridEdgePosOrderDiscountOverlayStoreV2 _discountOverlays;
    private readonly LocalNodeEventBroadcastService _events;
    private readonly HybridEdgeLocalOperationalClock _operationalClock;
    private readonly TimeProvider _timeProvider;
    const string DaySummarySyncedThroughKeyPrefix =
        "payment-history.cloud-synced-through:";
    const string OrderHistorySyncedThroughKeyPrefix =
        "order-history.cloud-synced-through:";
    const int MaximumDiscountCarrySteps = 64;
    internal const string HistoryCursorMetadataKey =
        "hybrid_edge_local_current_order_history_cursor_v1";
    const int MaximumHistoryCursorLength = 128;
    const int MaximumHistoryWatermarkLength = 256;
    internal const string HistorySetAsideKeyPrefix = "history.set-aside.v1:";
    const int MaximumHistorySetAsideRows = 512;
    int _historySetAsideLoaded;
    const string SupersedeRecordKeyPrefix =
        "hybrid_edge_history_superseded_v1:";
    const int MaximumSupersedeRecordPayments = 64;
    static long _nextHistoryFactFailureLogAt;
    internal const string ItemHoldMetadataPrefix =
        "hybrid_edge_order_item_hold_v1:";
    const int MaximumItemHoldMetadataBytes = 262144;
    internal const string HeldTransportState = "quarantined";
    bool _paymentPageSchemaReady;
    internal const string TaxRateMetadataPrefix =
        "hybrid_edge_order_item_tax_rate_v1:";
    const int MaximumTaxRateMetadataBytes = 262144;
    const string VerifiedUnpaidBaselineSource = "verified-command-baseline";

    /// <summary>
    /// Raises the three ledger states of the stored local-operation row to their completed values,
    /// but only for the exact revision being confirmed.
    /// </summary>
    static async Task EnrichConfirmedLocalHistoryAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderHistoryBatch entry,
        System.Threading.CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE hybrid_edge_local_current_orders
SET payment_ledger_state=MAX(payment_ledger_state,$payment),
    refund_ledger_state=MAX(refund_ledger_state,$refund),
    stock_movement_state=MAX(stock_movement_state,$stock)
WHERE business_id=$businessId AND node_id=$nodeId AND order_stable_sync_id=$orderStableSyncId
  AND revision=$revision AND source_kind=$source AND is_invalidated=0;
""";
        AddKeyParameters(command, entry.Key);
        AddParameter(command, "$revision", entry.Snapshot.Revision);
        AddParameter(command, "$source", "local-operation");
        AddParameter(command, "$payment", Complete(
            LocalCurrentOrderHistoryFactSet.PaymentHistory,
            entry.Snapshot.PaymentLedgerState));
        AddParameter(command, "$refund", Complete(
            LocalCurrentOrderHistoryFactSet.RefundHistory,
            entry.Snapshot.RefundLedgerState));
        AddParameter(command, "$stock", Complete(
            LocalCurrentOrderHistoryFactSet.StockMovementReferences,
            entry.Snapshot.StockMovementState));
        // Exactly one row must match. Zero means the revision, source or invalidation flag changed
        // under this transaction, and the caller's transaction is aborted by the throw.
        if (await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false) != 1)
            throw InvalidCurrentRow(
                "The confirmed local order history changed during its transaction.");
    }

    static string CanonicalPaymentAliasPrefix(LocalCurrentOrderKey key)
    {
        // The key parts are hashed so that node ids containing ':' or '~' cannot make one order's
        // alias range overlap another's. The result is 64 uppercase hex characters, for example
        // "local_current_canonical_payment_alias_v1:<64 hex>:".
        var owner = System.FormattableString.Invariant(
            $"{key.BusinessId}:{key.NodeId}:{key.OrderStableSyncId}");
        return "local_current_canonical_payment_alias_v1:" +
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner))) +
            ":";
    }

    static async Task RememberCanonicalPaymentAliasesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderHistoryBatch entry,
        System.Threading.CancellationToken cancellationToken)
    {
        if (entry.CanonicalPaymentAliases.IsDefaultOrEmpty) return;
        // Aliases are accepted only with authenticated history carrying a payment ledger. An empty
        // alias list is a no-op even for other sources.
        if (entry.SourceKind != "historical-api-domain-v1" ||
            entry.PaymentLedger.IsDefault)
            throw InvalidCurrentRow(
                "Canonical payment aliases require authenticated history.");
        HashSet<string> sources = new(StringComparer.Ordinal);
        foreach (LocalCurrentCanonicalPaymentAlias alias in
            entry.CanonicalPaymentAliases)
        {
            // Each alias must name a distinct source operation, parse as a historical payment id
            // of this business, and match exactly one ledger payment on every field.
            if (!IsPredecessorGuid(alias.SourceOperationId) ||
                !sources.Add(alias.SourceOperationId) ||
                ParseExactHistoricalPaymentId(
                    alias.HistoricalIdentity, entry.Key.BusinessId) is null ||
                entry.PaymentLedger.Count(payment =>
                    MatchesCanonicalPaymentAlias(payment, alias)) != 1)
                throw InvalidCurrentRow(
                    "Canonical payment alias does not bind to its historical payment.");
            var value = JsonSerializer.Serialize(alias);
            await using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT OR IGNORE INTO local_node_metadata (key, value, updated_at_utc)
VALUES ($key, $value, $now);
""";
            command.Parameters.AddWithValue(
                "$key",
                CanonicalPaymentAliasPrefix(entry.Key) +
                alias.HistoricalIdentity);
            command.Parameters.AddWithValue("$value", value);
            command.Parameters.AddWithValue(
                "$now", DateTimeOffset.UtcNow.ToString("O"));
            // INSERT OR IGNORE keeps any alias already stored under this key. Reading the value
            // back then turns a silent conflict with a different stored alias into an error
            // instead of an overwrite.
            await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
            command.CommandText = """
SELECT value FROM local_node_metadata WHERE key = $key
""";
            if ((string?)await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false) != value)
                throw InvalidCurrentRow(
                    "Canonical payment alias changed identity.");
        }
    }

    internal static async Task<
        IReadOnlyDictionary<string, string>> ReadCanonicalPaymentAliasesAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        LocalCurrentOrderReadResult facts,
        System.Threading.CancellationToken cancellationToken)
    {
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        if (!facts.IsAvailable || facts.PaymentLedger.IsDefaultOrEmpty ||
            facts.PaymentLedger.All(payment =>
                payment.SourceKind != "historical-api-domain-v1"))
            return result;
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        var prefix = CanonicalPaymentAliasPrefix(facts.Key);
        command.CommandText = """
SELECT value FROM local_node_metadata WHERE key >= $prefix AND key < $end LIMIT $limit
""";
        command.Parameters.AddWithValue("$prefix", prefix);
        // "~" sorts after the hex digits, colon and the characters of the identities stored here,
        // so the range reads every key with this prefix through an index without using LIKE.
        command.Parameters.AddWithValue("$end", prefix + "~");
        // Asking for one row past the cap lets the loop tell a full set from an overflowing one.
        command.Parameters.AddWithValue("$limit", MaximumLedgerEntries + 1);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);
        var count = 0;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            LocalCurrentCanonicalPaymentAlias? alias =
                JsonSerializer.Deserialize<LocalCurrentCanonicalPaymentAlias>(
                    reader.GetString(0));
            // The count is checked before the alias is used, so a prefix range holding more than
            // MaximumLedgerEntries rows fails the whole read rather than being silently cut short.
            if (++count > MaximumLedgerEntries || alias is null ||
                !IsPredecessorGuid(alias.SourceOperationId) ||
                ParseExactHistoricalPaymentId(alias.HistoricalIdentity,
                    facts.Key.BusinessId) is null)
                throw InvalidCurrentRow("Canonical payment alias is invalid.");
            LocalCurrentOrderPaymentLedgerFact[] matches = facts.PaymentLedger
                .Where(payment => MatchesCanonicalPaymentAlias(payment, alias))
                .Take(2).ToArray();
            // An alias whose payment is absent from this ledger is skipped rather than rejected.
            // An alias that matches two payments, or a source operation claimed twice, throws
            // instead.
            if (matches.Length == 0) continue;
            if (matches.Length != 1 ||
                !result.TryAdd(alias.SourceOperationId,
                    matches[0].PaymentStableSyncId))
                throw InvalidCurrentRow(
                    "Canonical payment aliases are ambiguous.");
        }
        return result;
    }

    internal static bool MatchesCanonicalPaymentAlias(
        LocalCurrentOrderPaymentLedgerFact payment,
        LocalCurrentCanonicalPaymentAlias alias) =>
        payment.SourceKind == "historical-api-domain-v1" &&
        payment.HistoricalIdentity == alias.HistoricalIdentity &&
        payment.Amount == alias.Amount &&
        payment.CurrencyCode == alias.CurrencyCode &&
        payment.PaymentTypeStableSyncId == alias.PaymentTypeStableSyncId &&
        payment.OccurredAtUtc == alias.OccurredAtUtc;

    internal async Task<IReadOnlyList<LocalCurrentOrderKey>>
        ReadConfirmedChangeStillDueAsync(CancellationToken cancellationToken)
    {
        await using SqliteConnection connection =
            await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
SELECT o.business_id, o.node_id, o.order_stable_sync_id
FROM hybrid_edge_local_current_orders AS o
WHERE o.is_invalidated = 0
  AND o.status IN ('Paid', 'Completed')
  AND CAST(o.change_amount AS REAL) > 0
  AND EXISTS (
      SELECT 1 FROM hybrid_edge_command_v2_journal AS j
      WHERE j.business_id = o.business_id AND j.node_id = o.node_id
        AND j.aggregate_type = 'order'
        AND j.aggregate_id = o.order_stable_sync_id
        AND j.command_type = 'payment.change-confirmed'
        AND j.transport_state = 'acked')
ORDER BY o.order_stable_sync_id
LIMIT 64;
""";
        List<LocalCurrentOrderKey> keys = [];
        await using SqliteDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            keys.Add(new LocalCurrentOrderKey(
                reader.GetInt32(0), reader.GetString(1), reader.GetString(2)));
        return keys;
    }

    /// <summary>
    /// Returns the closed orders of one business and node created in [from, before), newest first.
    /// Invalidated rows are only counted as unverified, not returned as keys.
    /// </summary>
    public async Task<LocalCurrentClosedOrderKeys> ReadClosedOrderKeysAsync(
        int businessId,
        string nodeId,
        DateTimeOffset createdFromUtc,
        DateTimeOffset createdBeforeUtc,
        CancellationToken cancellationToken = default)
    {
        // Both bounds must be UTC and the period must be non-empty. Equal bounds are rejected.
        if (businessId <= 0 ||
            !IsBounded(nodeId, MaximumHistoryCursorLength) ||
            !IsUtc(createdFromUtc) || !IsUtc(createdBeforeUtc) ||
            createdBeforeUtc <= createdFromUtc)
            throw new ArgumentException("The closed-order period is invalid.");
        await using SqliteConnection connection =
            await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
SELECT order_stable_sync_id, is_invalidated
FROM (
    SELECT o.order_stable_sync_id, o.is_invalidated,
        julianday(COALESCE(
            CASE WHEN json_valid(d.value)
                THEN json_extract(d.value, '$.createdAtUtc') END,
            (SELECT MIN(i.created_at_utc) FROM hybrid_edge_local_current_order_items AS i
             WHERE i.business_id = o.business_id AND i.node_id = o.node_id
  AND i.order_stable_sync_id = o.order_stable_sync_id))) AS created_day
    FROM hybrid_edge_local_current_orders AS o
    LEFT JOIN local_node_metadata AS d
        ON d.key = $displayPrefix || o.order_stable_sync_id
    WHERE o.business_id = $businessId
      AND o.node_id = $nodeId
      AND (o.is_invalidated = 1
        OR o.status COLLATE NOCASE IN (
            $completed, $cancelled, $refunded, $partiallyRefunded)
        OR (o.status COLLATE NOCASE <> $merged
            AND EXISTS (SELECT 1 FROM hybrid_edge_local_current_order_items AS i WHERE i.business_id = o.business_id AND i.node_id = o.node_id
  AND i.order_stable_sync_id = o.order_stable_sync_id)
            AND NOT EXISTS (
                SELECT 1 FROM hybrid_edge_local_current_order_items AS i
                WHERE i.business_id = o.business_id AND i.node_id = o.node_id
  AND i.order_stable_sync_id = o.order_stable_sync_id
                  AND i.status COLLATE NOCASE <> $cancelled))))
WHERE created_day >= julianday($from) AND created_day < julianday($before)
ORDER BY created_day DESC, order_stable_sync_id
LIMIT $limit;
""";
        // The node id is escaped the same way when the display keys are written, so the prefix
        // matches those keys exactly.
        AddParameter(command, "$displayPrefix",
            $"hybrid_edge_order_display_v1:{businessId.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{Uri.EscapeDataString(nodeId)}:");
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$nodeId", nodeId);
        AddParameter(command, "$completed", "Completed");
        AddParameter(command, "$cancelled", "Cancelled");
        AddParameter(command, "$refunded", "Refunded");
        AddParameter(command, "$partiallyRefunded", "PartiallyRefunded");
        AddParameter(command, "$merged", "Merged");
        AddParameter(command, "$from", FormatUtc(createdFromUtc));
        AddParameter(command, "$before", FormatUtc(createdBeforeUtc));
        // One extra row is fetched so that reaching the 801st row reports truncation (the last
        // argument true) instead of a short but seemingly complete list.
        AddParameter(command, "$limit", MaximumClosedOrderKeys + 1);
        var keys = new List<string>();
        var unverified = 0;
        var rows = 0;
        await using SqliteDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Rows counted past the cap are dropped, so the keys plus unverified together hold at
            // most 800 orders.
            if (++rows > MaximumClosedOrderKeys)
                return new LocalCurrentClosedOrderKeys(keys, unverified, true);
            string value = reader.GetString(0);
            if (reader.GetInt64(1) != 0) unverified++;
            else keys.Add(ValidateKey(new LocalCurrentOrderKey(
                businessId, nodeId, value)).OrderStableSyncId);
        }
        return new LocalCurrentClosedOrderKeys(keys, unverified, false);
    }

    private static string LocalCompletionKeyPrefixFor(
        int businessId, string nodeId) =>
        $"{LocalCompletionKeyPrefix}{
            businessId.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{
            Uri.EscapeDataString(nodeId)}:";

    /// <summary>
    /// Records the completion time and revision only on the first transition into Completed. A
    /// repeat save, or a move from a status already in DaySalesCompletedStatuses, writes nothing.
    /// </summary>
    private static async Task NoteLocalCompletionAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        LocalCurrentOrderKey key, string? previousStatus,
        LocalCurrentOrderSnapshot snapshot, DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken)
    {
        if (!string.Equals(snapshot.Status, "Completed", StringComparison.OrdinalIgnoreCase) ||
            previousStatus is not null && DaySalesCompletedStatuses.Contains(previousStatus))
            return;
        var occurred = occurredAtUtc.ToUniversalTime();
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // An upsert is used because an order can leave the completed statuses and complete again.
        // In that case the later completion replaces the earlier record.
        command.CommandText = """
INSERT INTO local_node_metadata (key, value, updated_at_utc)
VALUES ($key, $value, $now)
ON CONFLICT(key) DO UPDATE SET value = excluded.value,
    updated_at_utc = excluded.updated_at_utc;
""";
        command.Parameters.AddWithValue("$key", LocalCompletionKeyPrefixFor(
            key.BusinessId, key.NodeId) + key.OrderStableSyncId);
        command.Parameters.AddWithValue("$value",
            System.Text.Json.JsonSerializer.Serialize(new LocalCompletion(
                occurred, snapshot.Revision), HistoryCursorJsonOptions));
        // The stored timestamp is the completion time itself, not the wall clock, so replaying the
        // same event yields the same row.
        command.Parameters.AddWithValue("$now", occurred.ToString(
            "O", System.Globalization.CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}

/*
 * Keeps the node's current orders in SQLite and folds cloud history into them, using
 * local_node_metadata as a prefixed key-value side store for payment aliases, completion notes,
 * item holds, display identities, sync watermarks, set-aside records and a queue of history
 * repairs. History entries are applied in one writer turn and one immediate transaction, each
 * under its own savepoint, so an entry whose stored facts are unreadable is rolled back alone
 * while the others still commit. Append-only facts such as allocations, item returns and stock
 * movements are written with INSERT OR IGNORE and then read back, so a replay passes and a
 * different fact under the same id throws InvalidDataException. Repairs are queued with a
 * reservation id and a due time, read oldest-due first, and either removed or rescheduled with a
 * doubling backoff. Other methods page payment rows, list the closed orders of a period, and
 * retire Cloud-rejected rows inside a caller's transaction.
 */
namespace DraviLin.Bridge.Services;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore,
    ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// ReadClosedOrderKeysAsync asks SQLite for one row more than this bound, so an 801st row shows
    /// that the period holds more closed orders than fit. The call then returns the first 800 with
    /// its truncation flag set.
    /// </summary>
    internal const int MaximumClosedOrderKeys = 800;
    /// <summary>
    /// LocalCompletionKeyPrefixFor appends the invariant business id and the escaped node id to
    /// this prefix, and NoteLocalCompletionAsync appends the order sync id, giving one completion
    /// record per order.
    /// </summary>
    const string LocalCompletionKeyPrefix = "hybrid_edge_order_completed_v1:";
    const int MaximumLocalWorkDeferrals = 1024;
    /// <summary>
    /// The same nine command types that IsPostAdmissionOrderOverlayMutation accepts, written as a
    /// parenthesized SQL list so it can follow IN. If either list changes, the other has to change
    /// with it, or SQL filters and C# checks will disagree on which commands count as bill work.
    /// </summary>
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
    /// <summary>
    /// The LIMIT of one pass in ProcessOldestCloudRebuildMarkersInTransactionAsync. Markers beyond
    /// the first 256, oldest first, are left for a later pass.
    /// </summary>
    const int CloudRebuildMarkersPerPass = 256;
    internal const string CloudRejectedLocalOperationReason =
        "A local operation on this order was rejected by Cloud.";
    const int CloudRejectedRowsPerPass = 256;
    /// <summary>
    /// A WHERE fragment that expects the outer table to be aliased ledger with source_operation_id,
    /// business_id and node_id columns. A ledger row survives only when its source operation has no
    /// rejected or dependency_rejected journal row for the same business and node, and when no
    /// reconciled-money metadata key has been written for that operation id.
    /// </summary>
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
    /// <summary>
    /// Readers of ledger-sized sets ask for one row more than this bound. An extra row is then
    /// detected and rejected instead of a longer set being silently cut to 8192 entries.
    /// </summary>
    const int MaximumLedgerEntries = 8192;
    const int MaximumStockReferences = 8192;
    const int MaximumOperationalOrderKeys = 1024;
    const int MaximumTextLength = 4096;
    private readonly LocalNodeDatabaseService _database;
    /// <summary>
    /// BindExactAdmittedRefundOverlaysAsync checks this field for null. Without an overlay store, a
    /// history batch passes through with its refund bindings untouched.
    /// </summary>
    private readonly HybridEdgeAggregateOverlayStoreV2 _aggregateOverlays;
    private readonly HybridEdgePosOrderDiscountOverlayStoreV2 _discountOverlays;
    private readonly LocalNodeEventBroadcastService _events;
    private readonly HybridEdgeLocalOperationalClock _operationalClock;
    /// <summary>
    /// Supplies the time for snapshot writes and for repair due times. Several metadata writes
    /// below read DateTimeOffset.UtcNow directly instead.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// SyncedThroughKey appends the invariant business id and the escaped node id to this prefix or
    /// to the order-history one. The result names the cloud watermark that
    /// ReadCloudSyncedThroughAsync reads.
    /// </summary>
    const string DaySummarySyncedThroughKeyPrefix =
        "payment-history.cloud-synced-through:";
    const string OrderHistorySyncedThroughKeyPrefix =
        "order-history.cloud-synced-through:";
    const int MaximumDiscountCarrySteps = 64;
    internal const string HistoryCursorMetadataKey =
        "hybrid_edge_local_current_order_history_cursor_v1";
    /// <summary>
    /// Also bounds the node id that ReadClosedOrderKeysAsync accepts, so a node id longer than 128
    /// characters is rejected there as an invalid period request.
    /// </summary>
    const int MaximumHistoryCursorLength = 128;
    /// <summary>
    /// UpsertSourceWatermarkAsync rejects a batch whose source watermark is empty, longer than
    /// this, padded, not NFC, or holds control characters.
    /// </summary>
    const int MaximumHistoryWatermarkLength = 256;
    /// <summary>
    /// HistorySetAsideKey appends the business id and the raw order sync id to this prefix. Keys
    /// are removed both from storage and from the in-memory cache by ClearHistorySetAsideAsync.
    /// </summary>
    internal const string HistorySetAsideKeyPrefix = "history.set-aside.v1:";
    const int MaximumHistorySetAsideRows = 512;
    int _historySetAsideLoaded;
    const string SupersedeRecordKeyPrefix =
        "hybrid_edge_history_superseded_v1:";
    const int MaximumSupersedeRecordPayments = 64;
    static long _nextHistoryFactFailureLogAt;
    internal const string ItemHoldMetadataPrefix =
        "hybrid_edge_order_item_hold_v1:";
    /// <summary>
    /// AttachItemHoldsAsync compares this bound with the stored JSON string's character count, not
    /// with its UTF-8 byte count.
    /// </summary>
    const int MaximumItemHoldMetadataBytes = 262144;
    internal const string HeldTransportState = "quarantined";
    bool _paymentPageSchemaReady;
    internal const string TaxRateMetadataPrefix =
        "hybrid_edge_order_item_tax_rate_v1:";
    const int MaximumTaxRateMetadataBytes = 262144;
    const string VerifiedUnpaidBaselineSource = "verified-command-baseline";

    /// <summary>
    /// Raises the three ledger states of the row at the batch's revision, written by a local
    /// operation and still live. MAX keeps the larger stored number, so a state already stored
    /// above the confirmed one stays. Complete writes Known only for a fact the snapshot knows. An
    /// UPDATE in SQLite counts every matched row even when no value changes, so a count other than
    /// one means the revision moved, the source differs or the row was invalidated inside the
    /// transaction.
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
        if (await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false) != 1)
            throw InvalidCurrentRow(
                "The confirmed local order history changed during its transaction.");
    }

    /// <summary>
    /// Hashes "business:node:order" with SHA-256 into uppercase hex and ends with a colon, so the
    /// historical identity that follows starts after a fixed-length prefix. No colon inside a node
    /// or order id can shift the key layout. All aliases of one order then sit in one key range.
    /// </summary>
    static string CanonicalPaymentAliasPrefix(LocalCurrentOrderKey key)
    {
        var owner = System.FormattableString.Invariant(
            $"{key.BusinessId}:{key.NodeId}:{key.OrderStableSyncId}");
        return "local_current_canonical_payment_alias_v1:" +
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner))) +
            ":";
    }

    /// <summary>
    /// Stores each alias of an authenticated history batch under the order's alias prefix and its
    /// historical identity. An empty or default alias list writes nothing. Any other batch must
    /// come from historical-api-domain-v1 and carry a payment ledger. Each alias needs a
    /// predecessor GUID as its source operation, no repeat of that operation within the batch, a
    /// historical identity that parses as a payment id of the business, and exactly one ledger
    /// payment that matches all six compared fields.
    /// </summary>
    static async Task RememberCanonicalPaymentAliasesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderHistoryBatch entry,
        System.Threading.CancellationToken cancellationToken)
    {
        if (entry.CanonicalPaymentAliases.IsDefaultOrEmpty) return;
        if (entry.SourceKind != "historical-api-domain-v1" ||
            entry.PaymentLedger.IsDefault)
            throw InvalidCurrentRow(
                "Canonical payment aliases require authenticated history.");
        HashSet<string> sources = new(StringComparer.Ordinal);
        foreach (LocalCurrentCanonicalPaymentAlias alias in
            entry.CanonicalPaymentAliases)
        {
            if (!IsPredecessorGuid(alias.SourceOperationId) ||
                !sources.Add(alias.SourceOperationId) ||
                ParseExactHistoricalPaymentId(
                    alias.HistoricalIdentity, entry.Key.BusinessId) is null ||
                entry.PaymentLedger.Count(payment =>
                    MatchesCanonicalPaymentAlias(payment, alias)) != 1)
                throw InvalidCurrentRow(
                    "Canonical payment alias does not bind to its historical payment.");
            // Serialized with default options. The read-back below compares this exact text, so an
            // alias stored earlier passes only when it serializes to the same string.
            var value = JsonSerializer.Serialize(alias);
            await using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // INSERT OR IGNORE keeps the first value stored under a key. The following SELECT then
            // tells a harmless resend from a different alias that claims the same historical
            // identity.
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
            await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
            // The same command is reused with its $key parameter still bound, now to read back the
            // value that the key holds after the insert.
            command.CommandText = """
SELECT value FROM local_node_metadata WHERE key = $key
""";
            if ((string?)await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false) != value)
                throw InvalidCurrentRow(
                    "Canonical payment alias changed identity.");
        }
    }

    /// <summary>
    /// Maps each local source operation id to the stable sync id of the one historical payment its
    /// stored alias names. The map is empty when the facts are unavailable, the ledger is empty, or
    /// no payment is historical. An alias that matches no payment is skipped. More than 8192
    /// aliases, an alias whose identity or operation id is invalid, one that matches two payments,
    /// or two aliases for the same operation throw InvalidDataException.
    /// </summary>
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
        // '~' sorts after digits, letters and ':' in SQLite's binary text order. The range
        // [prefix, prefix + "~") therefore holds the keys that start with the prefix and continue
        // with such characters.
        command.Parameters.AddWithValue("$end", prefix + "~");
        command.Parameters.AddWithValue("$limit", MaximumLedgerEntries + 1);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);
        var count = 0;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            LocalCurrentCanonicalPaymentAlias? alias =
                JsonSerializer.Deserialize<LocalCurrentCanonicalPaymentAlias>(
                    reader.GetString(0));
            if (++count > MaximumLedgerEntries || alias is null ||
                !IsPredecessorGuid(alias.SourceOperationId) ||
                ParseExactHistoricalPaymentId(alias.HistoricalIdentity,
                    facts.Key.BusinessId) is null)
                throw InvalidCurrentRow("Canonical payment alias is invalid.");
            LocalCurrentOrderPaymentLedgerFact[] matches = facts.PaymentLedger
                .Where(payment => MatchesCanonicalPaymentAlias(payment, alias))
                .Take(2).ToArray();
            if (matches.Length == 0) continue;
            if (matches.Length != 1 ||
                !result.TryAdd(alias.SourceOperationId,
                    matches[0].PaymentStableSyncId))
                throw InvalidCurrentRow(
                    "Canonical payment aliases are ambiguous.");
        }
        return result;
    }

    /// <summary>
    /// All six fields must be equal. Strings compare ordinally, and the amounts compare as
    /// decimals, so 10.0 and 10.00 match. A payment from any other source kind never matches.
    /// </summary>
    internal static bool MatchesCanonicalPaymentAlias(
        LocalCurrentOrderPaymentLedgerFact payment,
        LocalCurrentCanonicalPaymentAlias alias) =>
        payment.SourceKind == "historical-api-domain-v1" &&
        payment.HistoricalIdentity == alias.HistoricalIdentity &&
        payment.Amount == alias.Amount &&
        payment.CurrencyCode == alias.CurrencyCode &&
        payment.PaymentTypeStableSyncId == alias.PaymentTypeStableSyncId &&
        payment.OccurredAtUtc == alias.OccurredAtUtc;

    /// <summary>
    /// Lists up to 64 live Paid or Completed orders that still show a positive change amount
    /// although an acked payment.change-confirmed journal row exists for them. The status test here
    /// is case-sensitive, and the change amount is stored text cast to REAL. Sorting by order id
    /// keeps the same first 64 from one call to the next.
    /// </summary>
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

    public async Task<LocalCurrentClosedOrderKeys> ReadClosedOrderKeysAsync(
        int businessId,
        string nodeId,
        DateTimeOffset createdFromUtc,
        DateTimeOffset createdBeforeUtc,
        CancellationToken cancellationToken = default)
    {
        // The window is half-open, [createdFromUtc, createdBeforeUtc). Both ends must carry a zero
        // offset, and an empty or reversed window is rejected before any connection opens.
        if (businessId <= 0 ||
            !IsBounded(nodeId, MaximumHistoryCursorLength) ||
            !IsUtc(createdFromUtc) || !IsUtc(createdBeforeUtc) ||
            createdBeforeUtc <= createdFromUtc)
            throw new ArgumentException("The closed-order period is invalid.");
        await using SqliteConnection connection =
            await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        // An order's creation time comes from createdAtUtc in its display-identity JSON when that
        // JSON is valid, and otherwise from its earliest item. An order with neither gets a NULL
        // day and falls out of the range test. An order counts as closed when it is invalidated,
        // has a Completed, Cancelled, Refunded or PartiallyRefunded status in any letter case, or
        // is not Merged and has items that are all cancelled.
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
        // Built in the same layout as DisplayIdentityKey: invariant business id, escaped node id,
        // then the order id that the SQL appends to this prefix.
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
        AddParameter(command, "$limit", MaximumClosedOrderKeys + 1);
        var keys = new List<string>();
        var unverified = 0;
        var rows = 0;
        await using SqliteDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // For example, with 801 rows the loop handles 800 of them, splits them between listed
            // keys and the unverified count, and returns on the 801st with truncation set.
            if (++rows > MaximumClosedOrderKeys)
                return new LocalCurrentClosedOrderKeys(keys, unverified, true);
            string value = reader.GetString(0);
            // Invalidated rows are only counted as unverified and are never listed. Every listed
            // id is checked by ValidateKey, which can throw on a stored id that breaks the key
            // rules.
            if (reader.GetInt64(1) != 0) unverified++;
            else keys.Add(ValidateKey(new LocalCurrentOrderKey(
                businessId, nodeId, value)).OrderStableSyncId);
        }
        return new LocalCurrentClosedOrderKeys(keys, unverified, false);
    }

    /// <summary>
    /// Business id is written invariantly and the node id is escaped, so a node id that holds a
    /// colon cannot collide with another business and node pair.
    /// </summary>
    private static string LocalCompletionKeyPrefixFor(
        int businessId, string nodeId) =>
        $"{LocalCompletionKeyPrefix}{
            businessId.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{
            Uri.EscapeDataString(nodeId)}:";

    /// <summary>
    /// Writes a completion note only when a snapshot turns the order Completed from a status
    /// outside DaySalesCompletedStatuses. A null previous status, meaning no live prior row, also
    /// counts as such a turn. The upsert lets a later completion after a non-completed status
    /// replace the stored time and revision.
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
        // The note and its updated_at_utc both use the occurrence time in UTC, not the wall clock
        // at write time.
        var occurred = occurredAtUtc.ToUniversalTime();
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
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
        command.Parameters.AddWithValue("$now", occurred.ToString(
            "O", System.Globalization.CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// A stored row or fact that breaks the store's rules; callers treat it as unreadable data.
    /// </summary>
    static InvalidDataException InvalidCurrentRow(string message, Exception? innerException = null) =>
        new(message, innerException);

    /// <summary>
    /// Non-empty, at most the given length, without surrounding whitespace or control characters,
    /// and NFC-normalized, so ordinal comparison is reliable.
    /// </summary>
    static bool IsBounded(string? value, int maximumLength) =>
        value is { Length: > 0 } &&
        value.Length <= maximumLength &&
        string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
        value.IsNormalized(NormalizationForm.FormC) &&
        !value.Any(char.IsControl);

    /// <summary>
    /// Null passes, but an empty or whitespace-padded string still fails through IsBounded.
    /// </summary>
    static bool IsOptionalBounded(string? value, int maximumLength) =>
        value is null || IsBounded(value, maximumLength);

    /// <summary>
    /// Exactly 64 lowercase hex characters, so hashes compare ordinally.
    /// </summary>
    static bool IsSha256(string? value) =>
        value?.Length == 64 &&
        value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    static bool IsOptionalSha256(string? value) => value is null || IsSha256(value);

    /// <summary>
    /// Only the offset is checked. The same instant given with +02:00 fails, while any value
    /// written with a zero offset passes.
    /// </summary>
    static bool IsUtc(DateTimeOffset value) => value.Offset == TimeSpan.Zero;

    static bool IsUtcOrNull(DateTimeOffset? value) => value is null || IsUtc(value.Value);

    /// <summary>
    /// Money is between 0 and MaximumMoney with at most two decimals; 1.005 fails.
    /// </summary>
    static bool IsMoney(decimal value) =>
        value >= 0m && value <= MaximumMoney &&
        decimal.Round(value, 2, MidpointRounding.AwayFromZero) == value;

    /// <summary>
    /// Enum.IsDefined rejects integers cast to the enum that name no declared member.
    /// </summary>
    static bool IsFactState(LocalCurrentOrderFactState value) => Enum.IsDefined(value);

    static LocalCurrentOrderFactState ParseFactState(int value, string field) =>
        ParseEnum<LocalCurrentOrderFactState>(value, field);

    /// <summary>
    /// The stored ledger state of a fact once a confirmed history carries it: a known fact stays
    /// known, anything else is left to the stored value (the caller keeps the larger one).
    /// </summary>
    static int Complete(LocalCurrentOrderHistoryFactSet fact, LocalCurrentOrderFactState state)
    {
        // The is pattern matches single values only, so a combined flag such as PaymentHistory
        // together with RefundHistory is also rejected.
        if (fact is not (LocalCurrentOrderHistoryFactSet.PaymentHistory or
            LocalCurrentOrderHistoryFactSet.RefundHistory or
            LocalCurrentOrderHistoryFactSet.StockMovementReferences))
            throw new ArgumentOutOfRangeException(nameof(fact));
        // For example, Known writes Known and any other state writes Unknown. The caller's MAX
        // then keeps whichever stored number is larger.
        return (int)(state == LocalCurrentOrderFactState.Known
            ? LocalCurrentOrderFactState.Known
            : LocalCurrentOrderFactState.Unknown);
    }

    /// <summary>
    /// Round-trip UTC text, the form every timestamp of these tables is stored in.
    /// </summary>
    static string FormatUtc(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only exact round-trip "O" text with a zero offset is accepted. Text that a looser parse
    /// would read, or a round-trip value with a local offset, throws InvalidDataException naming
    /// the field.
    /// </summary>
    static DateTimeOffset ParseTimestamp(string value, string field = "timestamp") =>
        DateTimeOffset.TryParseExact(value, "O", CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var result) && result.Offset == TimeSpan.Zero
            ? result
            : throw InvalidCurrentRow("The local " + field + " value is invalid.");

    /// <summary>
    /// Invariant decimal text; the stored form of every amount and quantity.
    /// </summary>
    static string DecimalText(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Only a leading sign and a decimal point are allowed. "1e3", "1,000" and " 5" all throw
    /// instead of being read.
    /// </summary>
    static decimal ParseDecimal(string value, string field) =>
        decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var result)
            ? result
            : throw InvalidCurrentRow("The local " + field + " value is invalid.");

    /// <summary>
    /// Compares numbers, not text, so a stored "5.00" equals 5m. Stored text that does not parse
    /// counts as unequal rather than throwing.
    /// </summary>
    static bool DecimalEquals(string stored, decimal value) =>
        decimal.TryParse(stored, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var parsed) && parsed == value;

    /// <summary>
    /// Two nulls are equal, while a null on one side only is unequal. A stored value goes through
    /// DecimalEquals.
    /// </summary>
    static bool NullableDecimalEquals(DbDataReader reader, int ordinal, decimal? value) =>
        reader.IsDBNull(ordinal)
            ? value is null
            : value is not null && DecimalEquals(reader.GetString(ordinal), value.Value);

    /// <summary>
    /// Ordinal comparison in which two nulls count as equal. Used for the optional text columns of
    /// the immutable fact read-backs.
    /// </summary>
    static bool NullableEquals(string? stored, string? value) =>
        string.Equals(stored, value, StringComparison.Ordinal);

    static string? ReadNullableString(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    static int? ReadNullableInt32(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);

    static decimal? ReadNullableDecimal(DbDataReader reader, int ordinal, string field) =>
        reader.IsDBNull(ordinal) ? null : ParseDecimal(reader.GetString(ordinal), field);

    static DateTimeOffset? ReadNullableTimestamp(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : ParseTimestamp(reader.GetString(ordinal));

    /// <summary>
    /// A stored 0/1 flag; null reads as false and any other value is invalid.
    /// </summary>
    static bool ReadNullableBoolean(int? value) => value switch
    {
        null or 0 => false,
        1 => true,
        _ => throw InvalidCurrentRow("The local current-order flag is invalid."),
    };

    /// <summary>
    /// One Serilog-backed logger shared by every instance, built when the type initializes rather
    /// than injected.
    /// </summary>
    static readonly Microsoft.Extensions.Logging.ILogger _logger =
        new Serilog.Extensions.Logging.SerilogLoggerFactory()
            .CreateLogger<LocalCurrentOrderStore>();

    /// <summary>
    /// One tax-rate record per order. The node id is escaped, so a colon inside it cannot make two
    /// orders share a key.
    /// </summary>
    static string TaxRateMetadataKey(LocalCurrentOrderKey key) =>
        TaxRateMetadataPrefix + key.BusinessId.ToString(CultureInfo.InvariantCulture) + ":" +
        Uri.EscapeDataString(key.NodeId) + ":" + key.OrderStableSyncId;

    /// <summary>
    /// Same layout as TaxRateMetadataKey under the item-hold prefix. WriteItemHoldsAsync,
    /// DeleteItemHoldsAsync and AttachItemHoldsAsync all address the record through this key.
    /// </summary>
    static string ItemHoldMetadataKey(LocalCurrentOrderKey key) =>
        ItemHoldMetadataPrefix + key.BusinessId.ToString(CultureInfo.InvariantCulture) + ":" +
        Uri.EscapeDataString(key.NodeId) + ":" + key.OrderStableSyncId;

    /// <summary>
    /// The same key the day-sales and closed-order reads join on.
    /// </summary>
    static string DisplayIdentityKey(LocalCurrentOrderKey key) =>
        "hybrid_edge_order_display_v1:" + key.BusinessId.ToString(CultureInfo.InvariantCulture) +
        ":" + Uri.EscapeDataString(key.NodeId) + ":" + key.OrderStableSyncId;

    /// <summary>
    /// Repairs of one cursor scope sit under one prefix; the order sync id follows it.
    /// </summary>
    static string HistoryRepairPrefix(int businessId, string nodeId, string localDeviceId) =>
        "history.repair.v1:" + businessId.ToString(CultureInfo.InvariantCulture) + ":" +
        Uri.EscapeDataString(nodeId) + ":" + Uri.EscapeDataString(localDeviceId) + ":";

    /// <summary>
    /// Unlike the other key builders there is no trailing colon, since nothing follows the node id.
    /// </summary>
    static string SyncedThroughKey(string prefix, int businessId, string nodeId) =>
        prefix + businessId.ToString(CultureInfo.InvariantCulture) + ":" + Uri.EscapeDataString(nodeId);

    /// <summary>
    /// The key has no node id and the order id is not escaped, so one record covers an order id for
    /// the whole business.
    /// </summary>
    static string HistorySetAsideKey(int businessId, string orderStableSyncId) =>
        HistorySetAsideKeyPrefix + businessId.ToString(CultureInfo.InvariantCulture) + ":" +
        orderStableSyncId;

    /// <summary>
    /// The cloud watermark up to which this node's history is known to be synchronized, or null
    /// when none was recorded.
    /// </summary>
    static async Task<DateTimeOffset?> ReadCloudSyncedThroughAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string key,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
        AddParameter(command, "$key", key);
        // A missing row yields null. A stored string that is not round-trip UTC throws instead of
        // being taken as no watermark.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)
            is string value ? ParseTimestamp(value, "cloud_synced_through") : null;
    }

    /// <summary>
    /// The UTC window of one business day: the cloud's own bounds for that date when the stored
    /// report day carries them, otherwise local midnight moved by the cutoff (0 when unknown).
    /// </summary>
    static (DateTimeOffset Start, DateTimeOffset End) DaySummaryBounds(
        DateOnly businessDate,
        BridgeReportDay? reportDay)
    {
        var date = FormatBusinessDate(businessDate);
        // The cloud's own bounds are used only when a report day has this exact formatted date and
        // a positive length. An inverted or empty pair falls back to local midnight.
        if (reportDay?.Days.FirstOrDefault(day => day.BusinessDate == date) is { } day &&
            day.EndUtc > day.StartUtc)
            return (day.StartUtc.ToUniversalTime(), day.EndUtc.ToUniversalTime());
        var cutoff = TimeSpan.FromMinutes(reportDay?.CutoffMinutes ?? 0);
        DateTimeOffset LocalStart(DateOnly value)
        {
            // For example, a cutoff of 240 minutes starts the window at 04:00 local time on the
            // date and ends it at 04:00 local time on the next day. Each end uses the local offset
            // in force at that moment, so a daylight-saving change gives a 23- or 25-hour window.
            var local = value.ToDateTime(TimeOnly.MinValue) + cutoff;
            return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local)).ToUniversalTime();
        }
        return (LocalStart(businessDate), LocalStart(businessDate.AddDays(1)));
    }

    /// <summary>
    /// Held and fired item states are kept beside the items, one record per order; an order with
    /// no held or fired item keeps none.
    /// </summary>
    static async Task WriteItemHoldsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        ImmutableArray<LocalCurrentOrderItemFact> items,
        CancellationToken cancellationToken)
    {
        // A held item is written without a fire time even if the item carries one, so reading it
        // back marks it held. A fired item that is not held keeps its fire time.
        var entries = items
            .Where(static item => item.IsHeld || item.FiredAtUtc is not null)
            .Select(static item => new ItemHoldEntry(
                item.OrderItemStableSyncId, item.IsHeld ? null : item.FiredAtUtc))
            .ToArray();
        // With no held or fired item the record is removed instead of stored empty, so readers
        // then find no record and leave items as they are.
        if (entries.Length == 0)
        {
            await DeleteItemHoldsAsync(connection, transaction, key, cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO local_node_metadata (key, value, updated_at_utc)
VALUES ($key, $value, $now)
ON CONFLICT(key) DO UPDATE SET value = excluded.value,
    updated_at_utc = excluded.updated_at_utc;
""";
        AddParameter(command, "$key", ItemHoldMetadataKey(key));
        // The record shares the JSON options of the complimentary metadata. AttachItemHoldsAsync
        // reads it back with the same options.
        AddParameter(command, "$value", JsonSerializer.Serialize(
            new ItemHoldRecord(entries), ComplimentaryJsonOptions));
        AddParameter(command, "$now", FormatUtc(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deleting a record that does not exist affects no row and is not an error.
    /// </summary>
    static async Task DeleteItemHoldsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM local_node_metadata WHERE key = $key;";
        AddParameter(command, "$key", ItemHoldMetadataKey(key));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// An entry without a fire time marks the item held; one with a fire time records when the
    /// hold was released.
    /// </summary>
    static async Task<ImmutableArray<LocalCurrentOrderItemFact>> AttachItemHoldsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        ImmutableArray<LocalCurrentOrderItemFact> items,
        CancellationToken cancellationToken)
    {
        string? json;
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
            AddParameter(command, "$key", ItemHoldMetadataKey(key));
            json = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        }
        // No record means no item overrides, and the items come back unchanged.
        if (json is null)
            return items;
        if (json.Length > MaximumItemHoldMetadataBytes)
            throw InvalidCurrentRow("The local item hold record exceeds its bound.");
        ItemHoldRecord? record;
        try
        {
            record = JsonSerializer.Deserialize<ItemHoldRecord>(json, ComplimentaryJsonOptions);
        }
        catch (JsonException exception)
        {
            throw InvalidCurrentRow("The local item hold record is invalid.", exception);
        }
        // Rejects a record with no item list, a null entry or item id, a fire time not in UTC, or
        // an item id listed twice. Any of these makes the whole record invalid.
        if (record?.Items is not { } entries ||
            entries.Any(static entry => entry?.OrderItemStableSyncId is null || !IsUtcOrNull(entry.FiredAtUtc)) ||
            entries.Select(static entry => entry.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() != entries.Length)
            throw InvalidCurrentRow("The local item hold record is invalid.");
        var byItem = entries.ToDictionary(static entry => entry.OrderItemStableSyncId, StringComparer.Ordinal);
        // An item with no entry keeps its own hold and fire values. An entry for an item that is
        // not in the list is ignored.
        return items.Select(item => byItem.TryGetValue(item.OrderItemStableSyncId, out var entry)
                ? item with { IsHeld = entry.FiredAtUtc is null, FiredAtUtc = entry.FiredAtUtc }
                : item)
            .ToImmutableArray();
    }

    /// <summary>
    /// Writes each allocation of one payment under the order key and the allocation id. A default
    /// or empty allocation list writes nothing. Every non-key column is checked after the write,
    /// with amount and quantity compared as numbers and the time parsed back to an instant. A
    /// stored "10.50" thus matches 10.5, while any text field that differs throws
    /// InvalidDataException.
    /// </summary>
    static async Task AppendPaymentItemAllocationsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        LocalCurrentOrderPaymentLedgerFact payment,
        CancellationToken cancellationToken)
    {
        if (payment.ItemAllocations.IsDefaultOrEmpty)
            return;
        foreach (var allocation in payment.ItemAllocations)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT OR IGNORE INTO hybrid_edge_local_current_order_payment_item_allocations (
    business_id, node_id, order_stable_sync_id, allocation_stable_sync_id,
    payment_stable_sync_id, order_item_stable_sync_id, allocated_amount,
    allocated_quantity, occurred_at_utc, source_kind, source_operation_id,
    historical_identity, result_sha256)
VALUES (
    $businessId, $nodeId, $orderStableSyncId, $allocationStableSyncId,
    $paymentStableSyncId, $orderItemStableSyncId, $allocatedAmount,
    $allocatedQuantity, $occurredAtUtc, $sourceKind, $sourceOperationId,
    $historicalIdentity, $resultSha256);
SELECT payment_stable_sync_id, order_item_stable_sync_id, allocated_amount,
    allocated_quantity, occurred_at_utc, source_kind, source_operation_id,
    historical_identity, result_sha256
FROM hybrid_edge_local_current_order_payment_item_allocations
WHERE business_id = $businessId AND node_id = $nodeId
  AND order_stable_sync_id = $orderStableSyncId
  AND allocation_stable_sync_id = $allocationStableSyncId;
""";
            AddKeyParameters(command, key);
            AddParameter(command, "$allocationStableSyncId", allocation.AllocationStableSyncId);
            AddParameter(command, "$paymentStableSyncId", allocation.PaymentStableSyncId);
            AddParameter(command, "$orderItemStableSyncId", allocation.OrderItemStableSyncId);
            AddParameter(command, "$allocatedAmount", DecimalText(allocation.AllocatedAmount));
            // A missing quantity is stored as NULL. NullableDecimalEquals below treats NULL as
            // equal only to a missing quantity.
            AddNullableParameter(command, "$allocatedQuantity",
                allocation.AllocatedQuantity is { } quantity ? DecimalText(quantity) : null);
            AddParameter(command, "$occurredAtUtc", FormatUtc(allocation.OccurredAtUtc));
            AddParameter(command, "$sourceKind", allocation.SourceKind);
            AddNullableParameter(command, "$sourceOperationId", allocation.SourceOperationId);
            AddNullableParameter(command, "$historicalIdentity", allocation.HistoricalIdentity);
            AddNullableParameter(command, "$resultSha256", allocation.ResultSha256);
            // The stored row is read back, so a replayed allocation passes and a conflicting one
            // under the same id fails.
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ||
                reader.GetString(0) != allocation.PaymentStableSyncId ||
                reader.GetString(1) != allocation.OrderItemStableSyncId ||
                !DecimalEquals(reader.GetString(2), allocation.AllocatedAmount) ||
                !NullableDecimalEquals(reader, 3, allocation.AllocatedQuantity) ||
                ParseTimestamp(reader.GetString(4), "allocation.occurred_at_utc") != allocation.OccurredAtUtc ||
                reader.GetString(5) != allocation.SourceKind ||
                !NullableEquals(ReadNullableString(reader, 6), allocation.SourceOperationId) ||
                !NullableEquals(ReadNullableString(reader, 7), allocation.HistoricalIdentity) ||
                !NullableEquals(ReadNullableString(reader, 8), allocation.ResultSha256))
                throw InvalidCurrentRow("The local payment item allocation is not immutable-equal.");
        }
    }

    /// <summary>
    /// Same insert-then-verify pattern as AppendPaymentItemAllocationsAsync, keyed by allocation id
    /// and without a quantity column. A default or empty list writes nothing.
    /// </summary>
    static async Task AppendRefundPaymentAllocationsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        LocalCurrentOrderRefundLedgerFact refund,
        CancellationToken cancellationToken)
    {
        if (refund.PaymentAllocations.IsDefaultOrEmpty)
            return;
        foreach (var allocation in refund.PaymentAllocations)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT OR IGNORE INTO hybrid_edge_local_current_order_refund_payment_allocations (
    business_id, node_id, order_stable_sync_id, allocation_stable_sync_id,
    refund_stable_sync_id, payment_stable_sync_id, allocated_amount,
    occurred_at_utc, source_kind, source_operation_id, historical_identity,
    result_sha256)
VALUES (
    $businessId, $nodeId, $orderStableSyncId, $allocationStableSyncId,
    $refundStableSyncId, $paymentStableSyncId, $allocatedAmount,
    $occurredAtUtc, $sourceKind, $sourceOperationId, $historicalIdentity,
    $resultSha256);
SELECT refund_stable_sync_id, payment_stable_sync_id, allocated_amount,
    occurred_at_utc, source_kind, source_operation_id, historical_identity,
    result_sha256
FROM hybrid_edge_local_current_order_refund_payment_allocations
WHERE business_id = $businessId AND node_id = $nodeId
  AND order_stable_sync_id = $orderStableSyncId
  AND allocation_stable_sync_id = $allocationStableSyncId;
""";
            AddKeyParameters(command, key);
            AddParameter(command, "$allocationStableSyncId", allocation.AllocationStableSyncId);
            AddParameter(command, "$refundStableSyncId", allocation.RefundStableSyncId);
            AddParameter(command, "$paymentStableSyncId", allocation.PaymentStableSyncId);
            AddParameter(command, "$allocatedAmount", DecimalText(allocation.AllocatedAmount));
            AddParameter(command, "$occurredAtUtc", FormatUtc(allocation.OccurredAtUtc));
            AddParameter(command, "$sourceKind", allocation.SourceKind);
            AddNullableParameter(command, "$sourceOperationId", allocation.SourceOperationId);
            AddNullableParameter(command, "$historicalIdentity", allocation.HistoricalIdentity);
            AddNullableParameter(command, "$resultSha256", allocation.ResultSha256);
            // The INSERT returns no columns, so the reader's first result is the SELECT. The
            // SELECT finds the row whether it was just inserted or was already there.
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ||
                reader.GetString(0) != allocation.RefundStableSyncId ||
                reader.GetString(1) != allocation.PaymentStableSyncId ||
                !DecimalEquals(reader.GetString(2), allocation.AllocatedAmount) ||
                ParseTimestamp(reader.GetString(3), "allocation.occurred_at_utc") != allocation.OccurredAtUtc ||
                reader.GetString(4) != allocation.SourceKind ||
                !NullableEquals(ReadNullableString(reader, 5), allocation.SourceOperationId) ||
                !NullableEquals(ReadNullableString(reader, 6), allocation.HistoricalIdentity) ||
                !NullableEquals(ReadNullableString(reader, 7), allocation.ResultSha256))
                throw InvalidCurrentRow("The local refund payment allocation is not immutable-equal.");
        }
    }

    /// <summary>
    /// Same insert-then-verify pattern keyed by return id. The returned quantity is compared as a
    /// number, so a stored "1.0" matches 1.
    /// </summary>
    static async Task AppendItemReturnsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        LocalCurrentOrderRefundLedgerFact refund,
        CancellationToken cancellationToken)
    {
        if (refund.ItemReturns.IsDefaultOrEmpty)
            return;
        foreach (var itemReturn in refund.ItemReturns)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT OR IGNORE INTO hybrid_edge_local_current_order_item_return_facts (
    business_id, node_id, order_stable_sync_id, return_stable_sync_id,
    refund_stable_sync_id, order_item_stable_sync_id, returned_quantity,
    occurred_at_utc, source_kind, source_operation_id, historical_identity,
    result_sha256)
VALUES (
    $businessId, $nodeId, $orderStableSyncId, $returnStableSyncId,
    $refundStableSyncId, $orderItemStableSyncId, $returnedQuantity,
    $occurredAtUtc, $sourceKind, $sourceOperationId, $historicalIdentity,
    $resultSha256);
SELECT refund_stable_sync_id, order_item_stable_sync_id, returned_quantity,
    occurred_at_utc, source_kind, source_operation_id, historical_identity,
    result_sha256
FROM hybrid_edge_local_current_order_item_return_facts
WHERE business_id = $businessId AND node_id = $nodeId
  AND order_stable_sync_id = $orderStableSyncId
  AND return_stable_sync_id = $returnStableSyncId;
""";
            AddKeyParameters(command, key);
            AddParameter(command, "$returnStableSyncId", itemReturn.ReturnStableSyncId);
            AddParameter(command, "$refundStableSyncId", itemReturn.RefundStableSyncId);
            AddParameter(command, "$orderItemStableSyncId", itemReturn.OrderItemStableSyncId);
            AddParameter(command, "$returnedQuantity", DecimalText(itemReturn.ReturnedQuantity));
            AddParameter(command, "$occurredAtUtc", FormatUtc(itemReturn.OccurredAtUtc));
            AddParameter(command, "$sourceKind", itemReturn.SourceKind);
            AddNullableParameter(command, "$sourceOperationId", itemReturn.SourceOperationId);
            AddNullableParameter(command, "$historicalIdentity", itemReturn.HistoricalIdentity);
            AddNullableParameter(command, "$resultSha256", itemReturn.ResultSha256);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ||
                reader.GetString(0) != itemReturn.RefundStableSyncId ||
                reader.GetString(1) != itemReturn.OrderItemStableSyncId ||
                !DecimalEquals(reader.GetString(2), itemReturn.ReturnedQuantity) ||
                ParseTimestamp(reader.GetString(3), "item_return.occurred_at_utc") != itemReturn.OccurredAtUtc ||
                reader.GetString(4) != itemReturn.SourceKind ||
                !NullableEquals(ReadNullableString(reader, 5), itemReturn.SourceOperationId) ||
                !NullableEquals(ReadNullableString(reader, 6), itemReturn.HistoricalIdentity) ||
                !NullableEquals(ReadNullableString(reader, 7), itemReturn.ResultSha256))
                throw InvalidCurrentRow("The local item return fact is not immutable-equal.");
        }
    }

    /// <summary>
    /// Groups every stored allocation of the order by payment id, in payment and then allocation id
    /// order. A payment without allocations has no entry. More than 8192 rows throw rather than
    /// return a partial map.
    /// </summary>
    static async Task<Dictionary<string, ImmutableArray<LocalCurrentOrderPaymentItemAllocationFact>>>
        ReadPaymentAllocationMapAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            LocalCurrentOrderKey key,
            CancellationToken cancellationToken)
    {
        var map = new Dictionary<string, ImmutableArray<LocalCurrentOrderPaymentItemAllocationFact>.Builder>(StringComparer.Ordinal);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT allocation_stable_sync_id, payment_stable_sync_id, order_item_stable_sync_id,
    allocated_amount, allocated_quantity, occurred_at_utc, source_kind,
    source_operation_id, historical_identity, result_sha256
FROM hybrid_edge_local_current_order_payment_item_allocations
WHERE business_id = $businessId AND node_id = $nodeId
  AND order_stable_sync_id = $orderStableSyncId
ORDER BY payment_stable_sync_id, allocation_stable_sync_id
LIMIT $limit;
""";
        AddKeyParameters(command, key);
        AddParameter(command, "$limit", MaximumLedgerEntries + 1);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var count = 0;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (++count > MaximumLedgerEntries)
                throw InvalidCurrentRow("The local payment item allocations exceed their bound.");
            var fact = new LocalCurrentOrderPaymentItemAllocationFact(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                ParseDecimal(reader.GetString(3), "allocation.allocated_amount"),
                ReadNullableDecimal(reader, 4, "allocation.allocated_quantity"),
                ParseTimestamp(reader.GetString(5), "allocation.occurred_at_utc"),
                reader.GetString(6),
                ReadNullableString(reader, 7),
                ReadNullableString(reader, 8),
                ReadNullableString(reader, 9));
            // The first row of a payment creates its builder. Rows arrive sorted by payment id, so
            // the allocations of each payment are added in allocation id order.
            if (!map.TryGetValue(fact.PaymentStableSyncId, out var builder))
                map[fact.PaymentStableSyncId] = builder = ImmutableArray.CreateBuilder<LocalCurrentOrderPaymentItemAllocationFact>();
            builder.Add(fact);
        }
        return map.ToDictionary(static pair => pair.Key, static pair => pair.Value.ToImmutable(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Same shape as ReadPaymentAllocationMapAsync, grouped by refund id and ordered by refund and
    /// then allocation id.
    /// </summary>
    static async Task<Dictionary<string, ImmutableArray<LocalCurrentOrderRefundPaymentAllocationFact>>>
        ReadRefundAllocationMapAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            LocalCurrentOrderKey key,
            CancellationToken cancellationToken)
    {
        var map = new Dictionary<string, ImmutableArray<LocalCurrentOrderRefundPaymentAllocationFact>.Builder>(StringComparer.Ordinal);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT allocation_stable_sync_id, refund_stable_sync_id, payment_stable_sync_id,
    allocated_amount, occurred_at_utc, source_kind, source_operation_id,
    historical_identity, result_sha256
FROM hybrid_edge_local_current_order_refund_payment_allocations
WHERE business_id = $businessId AND node_id = $nodeId
  AND order_stable_sync_id = $orderStableSyncId
ORDER BY refund_stable_sync_id, allocation_stable_sync_id
LIMIT $limit;
""";
        AddKeyParameters(command, key);
        AddParameter(command, "$limit", MaximumLedgerEntries + 1);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var count = 0;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (++count > MaximumLedgerEntries)
                throw InvalidCurrentRow("The local refund payment allocations exceed their bound.");
            var fact = new LocalCurrentOrderRefundPaymentAllocationFact(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                ParseDecimal(reader.GetString(3), "allocation.allocated_amount"),
                ParseTimestamp(reader.GetString(4), "allocation.occurred_at_utc"),
                reader.GetString(5),
                ReadNullableString(reader, 6),
                ReadNullableString(reader, 7),
                ReadNullableString(reader, 8));
            if (!map.TryGetValue(fact.RefundStableSyncId, out var builder))
                map[fact.RefundStableSyncId] = builder = ImmutableArray.CreateBuilder<LocalCurrentOrderRefundPaymentAllocationFact>();
            builder.Add(fact);
        }
        return map.ToDictionary(static pair => pair.Key, static pair => pair.Value.ToImmutable(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Same shape again for item returns, grouped by refund id and ordered by refund and then
    /// return id.
    /// </summary>
    static async Task<Dictionary<string, ImmutableArray<LocalCurrentOrderItemReturnFact>>>
        ReadItemReturnMapAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            LocalCurrentOrderKey key,
            CancellationToken cancellationToken)
    {
        var map = new Dictionary<string, ImmutableArray<LocalCurrentOrderItemReturnFact>.Builder>(StringComparer.Ordinal);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT return_stable_sync_id, refund_stable_sync_id, order_item_stable_sync_id,
    returned_quantity, occurred_at_utc, source_kind, source_operation_id,
    historical_identity, result_sha256
FROM hybrid_edge_local_current_order_item_return_facts
WHERE business_id = $businessId AND node_id = $nodeId
  AND order_stable_sync_id = $orderStableSyncId
ORDER BY refund_stable_sync_id, return_stable_sync_id
LIMIT $limit;
""";
        AddKeyParameters(command, key);
        AddParameter(command, "$limit", MaximumLedgerEntries + 1);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var count = 0;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (++count > MaximumLedgerEntries)
                throw InvalidCurrentRow("The local item return facts exceed their bound.");
            var fact = new LocalCurrentOrderItemReturnFact(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                ParseDecimal(reader.GetString(3), "item_return.returned_quantity"),
                ParseTimestamp(reader.GetString(4), "item_return.occurred_at_utc"),
                reader.GetString(5),
                ReadNullableString(reader, 6),
                ReadNullableString(reader, 7),
                ReadNullableString(reader, 8));
            if (!map.TryGetValue(fact.RefundStableSyncId, out var builder))
                map[fact.RefundStableSyncId] = builder = ImmutableArray.CreateBuilder<LocalCurrentOrderItemReturnFact>();
            builder.Add(fact);
        }
        return map.ToDictionary(static pair => pair.Key, static pair => pair.Value.ToImmutable(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Writes each opaque stock movement under the order key and its persistent movement id.
    /// Decimals go in as invariant text and absent optional fields as NULL. A default or empty list
    /// writes nothing. Unlike the allocation writers, only the stored hash is read back.
    /// </summary>
    static async Task AppendOpaqueStockMovementsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        ImmutableArray<LocalCurrentOrderOpaqueStockMovementFact> facts,
        CancellationToken cancellationToken)
    {
        if (facts.IsDefaultOrEmpty)
            return;
        foreach (var fact in facts)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT OR IGNORE INTO hybrid_edge_local_current_order_opaque_stock_movements (
    business_id, node_id, order_stable_sync_id, movement_id, historical_identity,
    source_operation_id, canonical_stock_movement_id, ingredient_id, unit_id,
    movement_type, quantity_delta, requested_quantity_change, cost_at_time,
    total_cost, reference_type, reference_id, reference_number, notes, reason,
    stock_before, stock_after, supplier_id, canonical_order_id,
    created_by_user_id, created_by_user_name, occurred_at_utc, source_kind,
    source_fact_sha256)
VALUES (
    $businessId, $nodeId, $orderStableSyncId, $movementId, $historicalIdentity,
    $sourceOperationId, $canonicalStockMovementId, $ingredientId, $unitId,
    $movementType, $quantityDelta, $requestedQuantityChange, $costAtTime,
    $totalCost, $referenceType, $referenceId, $referenceNumber, $notes, $reason,
    $stockBefore, $stockAfter, $supplierId, $canonicalOrderId,
    $createdByUserId, $createdByUserName, $occurredAtUtc, $sourceKind,
    $sourceFactSha256);
SELECT source_fact_sha256
FROM hybrid_edge_local_current_order_opaque_stock_movements
WHERE business_id = $businessId AND node_id = $nodeId
  AND order_stable_sync_id = $orderStableSyncId AND movement_id = $movementId;
""";
            AddKeyParameters(command, key);
            AddParameter(command, "$movementId", fact.PersistentMovementId);
            AddParameter(command, "$historicalIdentity", fact.HistoricalIdentity);
            AddNullableParameter(command, "$sourceOperationId", fact.SourceOperationId);
            AddParameter(command, "$canonicalStockMovementId", fact.CanonicalStockMovementId);
            AddParameter(command, "$ingredientId", fact.IngredientId);
            AddParameter(command, "$unitId", fact.UnitId);
            AddParameter(command, "$movementType", fact.MovementType);
            AddParameter(command, "$quantityDelta", DecimalText(fact.QuantityDelta));
            AddNullableParameter(command, "$requestedQuantityChange",
                fact.RequestedQuantityChange is { } requested ? DecimalText(requested) : null);
            AddNullableParameter(command, "$costAtTime", fact.CostAtTime is { } cost ? DecimalText(cost) : null);
            AddNullableParameter(command, "$totalCost", fact.TotalCost is { } total ? DecimalText(total) : null);
            AddNullableParameter(command, "$referenceType", fact.ReferenceType);
            AddNullableParameter(command, "$referenceId", fact.ReferenceId);
            AddNullableParameter(command, "$referenceNumber", fact.ReferenceNumber);
            AddNullableParameter(command, "$notes", fact.Notes);
            AddNullableParameter(command, "$reason", fact.Reason);
            AddNullableParameter(command, "$stockBefore", fact.StockBefore is { } before ? DecimalText(before) : null);
            AddNullableParameter(command, "$stockAfter", fact.StockAfter is { } after ? DecimalText(after) : null);
            AddNullableParameter(command, "$supplierId", fact.SupplierId);
            AddNullableParameter(command, "$canonicalOrderId", fact.CanonicalOrderId);
            AddNullableParameter(command, "$createdByUserId", fact.CreatedByUserId);
            AddNullableParameter(command, "$createdByUserName", fact.CreatedByUserName);
            AddParameter(command, "$occurredAtUtc", FormatUtc(fact.OccurredAtUtc));
            AddParameter(command, "$sourceKind", fact.SourceKind);
            AddParameter(command, "$sourceFactSha256", fact.SourceFactSha256);
            // The source fact hash covers every field, so an equal hash proves the stored
            // movement is the same fact.
            if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string
                != fact.SourceFactSha256)
                throw InvalidCurrentRow("The local opaque stock movement is not immutable-equal.");
        }
    }

    /// <summary>
    /// The source columns the last snapshot write left on the header row.
    /// </summary>
    static async Task<HistoryMetadata?> ReadHistoryMetadataAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT revision, is_invalidated, source_kind, source_generation_id, source_watermark,
    source_payload_sha256, logical_canonical_revision
FROM hybrid_edge_local_current_orders
WHERE business_id = $businessId AND node_id = $nodeId
  AND order_stable_sync_id = $orderStableSyncId
LIMIT 1;
""";
        AddKeyParameters(command, key);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // No header row returns null, which differs from a row that has empty source columns.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            return null;
        // is_invalidated reads as true only for 1. The ! operators only quiet nullability
        // warnings, so a NULL source column still arrives as null.
        return new HistoryMetadata(
            reader.GetInt64(0),
            reader.GetInt32(1) == 1,
            ReadNullableString(reader, 2)!,
            ReadNullableString(reader, 3)!,
            ReadNullableString(reader, 4)!,
            ReadNullableString(reader, 5)!,
            reader.IsDBNull(6) ? null : reader.GetInt64(6));
    }

    /// <summary>
    /// Writes a history snapshot as the order's current row: the header takes the snapshot and the
    /// batch's source, the items are replaced, and the row is live again.
    /// </summary>
    async Task ApplyHistorySnapshotAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        LocalCurrentOrderSnapshot snapshot,
        LocalCurrentOrderHistoryBatch entry,
        CancellationToken cancellationToken)
    {
        // Validation runs before any write, so a snapshot that breaks the rules leaves the row and
        // its items untouched.
        ValidateSnapshot(snapshot, key);
        // Read before the upsert so NoteLocalCompletionAsync can compare the earlier status with
        // the snapshot's.
        var previous = await ReadHeaderAsync(connection, transaction, key, cancellationToken)
            .ConfigureAwait(false);
        var now = _timeProvider.GetUtcNow();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The conflict branch clears invalidation and the last operation id and result hash.
            // Once the history snapshot owns the row, no local operation's trace stays on it.
            command.CommandText = """
INSERT INTO hybrid_edge_local_current_orders (
    business_id, node_id, order_stable_sync_id, revision, status,
    currency_code, total_amount, discount_amount, tax_amount,
    final_amount, amount_paid, amount_due, change_amount,
    table_stable_sync_id, order_type, delivery_status, is_pre_paid,
    is_actually_delivered, is_delivery_workflow_bypassed,
    payment_ledger_state, refund_ledger_state, stock_movement_state,
    migration_pending, is_invalidated, invalidation_reason,
    last_operation_id, last_result_sha256, updated_at_utc,
    source_kind, source_generation_id, source_watermark,
    source_payload_sha256, logical_canonical_revision)
VALUES (
    $businessId, $nodeId, $orderStableSyncId, $revision, $status,
    $currencyCode, $totalAmount, $discountAmount, $taxAmount,
    $finalAmount, $amountPaid, $amountDue, $changeAmount,
    $tableStableSyncId, $orderType, $deliveryStatus, $isPrePaid,
    $isActuallyDelivered, $isDeliveryWorkflowBypassed,
    $paymentLedgerState, $refundLedgerState, $stockMovementState,
    $migrationPending, 0, NULL, NULL, NULL, $updatedAtUtc,
    $sourceKind, $sourceGenerationId, $sourceWatermark,
    $sourcePayloadSha256, $logicalCanonicalRevision)
ON CONFLICT(business_id, node_id, order_stable_sync_id) DO UPDATE SET
    revision = excluded.revision, status = excluded.status,
    currency_code = excluded.currency_code, total_amount = excluded.total_amount,
    discount_amount = excluded.discount_amount, tax_amount = excluded.tax_amount,
    final_amount = excluded.final_amount, amount_paid = excluded.amount_paid,
    amount_due = excluded.amount_due, change_amount = excluded.change_amount,
    table_stable_sync_id = excluded.table_stable_sync_id,
    order_type = excluded.order_type, delivery_status = excluded.delivery_status,
    is_pre_paid = excluded.is_pre_paid,
    is_actually_delivered = excluded.is_actually_delivered,
    is_delivery_workflow_bypassed = excluded.is_delivery_workflow_bypassed,
    payment_ledger_state = excluded.payment_ledger_state,
    refund_ledger_state = excluded.refund_ledger_state,
    stock_movement_state = excluded.stock_movement_state,
    migration_pending = excluded.migration_pending,
    is_invalidated = 0, invalidation_reason = NULL,
    last_operation_id = NULL, last_result_sha256 = NULL,
    updated_at_utc = excluded.updated_at_utc,
    source_kind = excluded.source_kind,
    source_generation_id = excluded.source_generation_id,
    source_watermark = excluded.source_watermark,
    source_payload_sha256 = excluded.source_payload_sha256,
    logical_canonical_revision = excluded.logical_canonical_revision;
""";
            AddSnapshotParameters(command, key, snapshot);
            AddParameter(command, "$updatedAtUtc", FormatUtc(now));
            AddParameter(command, "$sourceKind", entry.SourceKind);
            AddParameter(command, "$sourceGenerationId", entry.SourceGenerationId);
            AddParameter(command, "$sourceWatermark", entry.SourceWatermark);
            AddNullableParameter(command, "$sourcePayloadSha256", entry.SourcePayloadSha256);
            AddParameter(command, "$logicalCanonicalRevision", entry.LogicalCanonicalRevision);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // Items are deleted and then inserted, so an item that the snapshot no longer lists leaves
        // the order.
        await DeleteCurrentItemsAsync(connection, transaction, key, cancellationToken)
            .ConfigureAwait(false);
        await InsertCurrentItemsAsync(connection, transaction, key, snapshot.Items, cancellationToken)
            .ConfigureAwait(false);
        // An invalidated or missing prior row passes no previous status. A Completed snapshot
        // written over such a row therefore always records a completion.
        await NoteLocalCompletionAsync(connection, transaction, key,
            previous is { IsInvalidated: false } ? previous.Status : null, snapshot, now,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The incoming snapshot wins for what the batch carries; item returns and ledger states it
    /// does not carry stay as the live order has them.
    /// </summary>
    static LocalCurrentOrderSnapshot MergeHistorySnapshot(
        LocalCurrentOrderSnapshot current,
        LocalCurrentOrderSnapshot incoming,
        LocalCurrentOrderHistoryFactSet availableFacts)
    {
        // Without an order snapshot in the batch, the current snapshot is kept whole, ledger
        // states included.
        if ((availableFacts & LocalCurrentOrderHistoryFactSet.OrderSnapshot) == 0)
            return current;
        var merged = incoming;
        if ((availableFacts & LocalCurrentOrderHistoryFactSet.ItemReturns) == 0)
        {
            // Takes the returned quantity from the live items by id. An incoming item that is not
            // live keeps its own value. Duplicate item ids in the current snapshot would make
            // ToDictionary throw.
            var returned = current.Items.ToDictionary(
                static item => item.OrderItemStableSyncId,
                static item => item.ReturnedQuantity,
                StringComparer.Ordinal);
            merged = merged with
            {
                Items = merged.Items.Select(item => returned.TryGetValue(item.OrderItemStableSyncId, out var value)
                        ? item with { ReturnedQuantity = value }
                        : item)
                    .ToImmutableArray()
            };
        }
        // For example, a batch carrying OrderSnapshot and PaymentHistory takes the incoming
        // payment state and keeps the current refund and stock states. Either stock fact set alone
        // is enough to take the incoming stock state.
        return merged with
        {
            PaymentLedgerState = (availableFacts & LocalCurrentOrderHistoryFactSet.PaymentHistory) != 0
                ? incoming.PaymentLedgerState : current.PaymentLedgerState,
            RefundLedgerState = (availableFacts & LocalCurrentOrderHistoryFactSet.RefundHistory) != 0
                ? incoming.RefundLedgerState : current.RefundLedgerState,
            StockMovementState = (availableFacts & (LocalCurrentOrderHistoryFactSet.StockMovementReferences |
                    LocalCurrentOrderHistoryFactSet.OpaqueStockMovements)) != 0
                ? incoming.StockMovementState : current.StockMovementState,
        };
    }

    /// <summary>
    /// Keeps the newest watermark each source delivered for the order, whether or not its snapshot
    /// was written.
    /// </summary>
    static async Task UpsertSourceWatermarkAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        LocalCurrentOrderHistoryBatch entry,
        CancellationToken cancellationToken)
    {
        // Checked before writing, so an invalid watermark throws InvalidDataException rather than
        // being stored.
        if (!IsBounded(entry.SourceWatermark, MaximumHistoryWatermarkLength))
            throw InvalidCurrentRow("The local history source watermark is invalid.");
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // There is one row per order and source kind. The conditional update keeps a row whose
        // stored logical revision is higher. For example, with 7 stored, an incoming 5 changes
        // nothing while an incoming 7 overwrites the row, refreshing it on a resend.
        command.CommandText = """
INSERT INTO hybrid_edge_local_current_order_source_watermarks (
    business_id, node_id, order_stable_sync_id, source_kind, source_generation_id,
    source_watermark, source_payload_sha256, logical_canonical_revision, updated_at_utc)
VALUES (
    $businessId, $nodeId, $orderStableSyncId, $sourceKind, $sourceGenerationId,
    $sourceWatermark, $sourcePayloadSha256, $logicalCanonicalRevision, $updatedAtUtc)
ON CONFLICT(business_id, node_id, order_stable_sync_id, source_kind) DO UPDATE SET
    source_generation_id = excluded.source_generation_id,
    source_watermark = excluded.source_watermark,
    source_payload_sha256 = excluded.source_payload_sha256,
    logical_canonical_revision = excluded.logical_canonical_revision,
    updated_at_utc = excluded.updated_at_utc
WHERE excluded.logical_canonical_revision >= logical_canonical_revision;
""";
        AddKeyParameters(command, key);
        AddParameter(command, "$sourceKind", entry.SourceKind);
        AddParameter(command, "$sourceGenerationId", entry.SourceGenerationId);
        AddParameter(command, "$sourceWatermark", entry.SourceWatermark);
        AddNullableParameter(command, "$sourcePayloadSha256", entry.SourcePayloadSha256);
        AddParameter(command, "$logicalCanonicalRevision", entry.LogicalCanonicalRevision);
        AddParameter(command, "$updatedAtUtc", FormatUtc(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Binds each historical refund the batch names to the local refund overlay admitted for the
    /// same operation: the cloud copy of an already recorded local refund is dropped, and a bare
    /// historical refund is enriched from the overlay.
    /// </summary>
    async Task<LocalCurrentOrderHistoryBatch> BindExactAdmittedRefundOverlaysAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderHistoryBatch entry,
        CancellationToken cancellationToken)
    {
        // With no overlay store, no bindings or no refunds, the batch is returned as it came, with
        // its bindings unmarked.
        if (_aggregateOverlays is null || entry.RefundOverlayBindings.IsDefaultOrEmpty ||
            entry.RefundLedger.IsDefaultOrEmpty)
            return entry;
        var overlays = await _aggregateOverlays.ReadActiveChainAsync(connection, transaction,
                entry.Key.BusinessId, entry.Key.NodeId, "order", entry.Key.OrderStableSyncId,
                cancellationToken, false, false, null)
            .ConfigureAwait(false);
        var localRefunds = await ReadRefundLedgerAsync(connection, transaction, entry.Key, cancellationToken)
            .ConfigureAwait(false);
        var bound = entry;
        var bindings = ImmutableArray.CreateBuilder<LocalCurrentOrderHistoricalRefundBinding>();
        foreach (var binding in entry.RefundOverlayBindings)
        {
            // Take(2) tells one overlay or local refund from several without reading more.
            var certified = overlays.Where(value => value.OperationId == binding.SourceOperationId).Take(2).ToArray();
            var local = localRefunds.Where(value => value.SourceKind == "local-operation" &&
                value.SourceOperationId == binding.SourceOperationId).Take(2).ToArray();
            var admitted = false;
            // A binding is tried only when exactly one overlay names the operation and at most one
            // local refund does. Anything else leaves it unadmitted.
            if (certified.Length == 1 && local.Length <= 1)
            {
                // A payment.refunded overlay can only reuse a local refund that is already
                // materialized. An order.refunded overlay can also enrich a bare historical refund
                // when no local one exists. Each binding works on the batch that the previous
                // bindings produced.
                if (certified[0].CommandType == "payment.refunded" && local.Length == 1)
                    admitted = HybridEdgeLocalCurrentRefundOverlayBinderV1.TryUseMaterialized(bound, binding,
                        HybridEdgePosPaymentRefundOverlayV1.Parse(certified[0].GetCanonicalPayloadJsonUtf8()),
                        local[0], out bound);
                else if (certified[0].CommandType == "order.refunded")
                {
                    var overlay = HybridEdgePosOrderRefundOverlayV2.Parse(certified[0].GetCanonicalPayloadJsonUtf8());
                    admitted = local.Length == 1
                        ? HybridEdgeLocalCurrentRefundOverlayBinderV1.TryUseMaterialized(bound, binding, overlay, local[0], out bound)
                        : HybridEdgeLocalCurrentRefundOverlayBinderV1.TryBind(bound, binding, overlay, out bound);
                }
            }
            // AdmittedByCurrentBounded is set only when a local refund existed. A successful
            // TryBind on a bare historical refund still leaves the flag false.
            bindings.Add(binding with { AdmittedByCurrentBounded = admitted && local.Length == 1 });
        }
        return bound with { RefundOverlayBindings = bindings.ToImmutable() };
    }

    /// <summary>
    /// The cloud twin of a local payment refund is the historical refund that names the same
    /// source operation for the same money; only the local fact is kept.
    /// </summary>
    static ImmutableArray<LocalCurrentOrderRefundLedgerFact> ExcludeCloudTwinsOfLocalPaymentRefunds(
        ImmutableArray<LocalCurrentOrderRefundLedgerFact> facts)
    {
        // Only local payment refunds that carry an operation id can hide a twin. Reversals and
        // other refund kinds are not looked up here.
        var local = facts
            .Where(static refund => refund.SourceKind == "local-operation" &&
                refund.RefundKind == LocalCurrentOrderRefundKind.Payment &&
                refund.SourceOperationId is not null)
            .ToLookup(static refund => refund.SourceOperationId, StringComparer.Ordinal);
        // For example, a local payment refund of 12.50 EUR under operation X drops a historical
        // 12.50 EUR refund naming X, but keeps a historical 10.00 EUR one. Facts of any other
        // source kind are never dropped.
        return facts.Where(refund => refund.SourceKind != "historical-api-domain-v1" ||
                refund.SourceOperationId is null ||
                !local[refund.SourceOperationId].Any(twin => twin.Amount == refund.Amount &&
                    twin.CurrencyCode == refund.CurrencyCode))
            .ToImmutableArray();
    }

    /// <summary>
    /// A mirrored historical refund is dropped while its local refund is present with the same
    /// result, amount and currency; a mirror whose local refund is gone leaves the historical copy.
    /// </summary>
    static ImmutableArray<LocalCurrentOrderRefundLedgerFact> SelectEffectiveRefundMirrors(
        ImmutableArray<LocalCurrentOrderRefundLedgerFact> facts,
        IReadOnlyList<VerifiedRefundMirror> mirrors)
    {
        var locals = facts.Where(static refund => refund.SourceKind == "local-operation" &&
                refund.SourceOperationId is not null)
            .ToLookup(static refund => refund.SourceOperationId, StringComparer.Ordinal);
        // A mirror counts only while a local refund with its operation id still has the recorded
        // result hash, amount and currency. A changed local result brings the historical copy
        // back.
        var mirrored = mirrors
            .Where(mirror => locals[mirror.LocalOperationId].Any(local =>
                local.ResultSha256 == mirror.LocalResultSha256 &&
                local.Amount == mirror.Amount && local.CurrencyCode == mirror.CurrencyCode))
            .Select(static mirror => mirror.HistoricalId)
            .ToHashSet(StringComparer.Ordinal);
        // With nothing mirrored, the input array is returned as it is rather than copied.
        return mirrored.Count == 0
            ? facts
            : facts.Where(refund => refund.SourceKind == "local-operation" ||
                    !mirrored.Contains(refund.RefundStableSyncId))
                .ToImmutableArray();
    }

    /// <summary>
    /// A local reversal whose journal row was acknowledged has one historical twin: the cloud
    /// refund of the same payment for the same money. Each such pair is remembered as a mirror.
    /// </summary>
    static async Task<IReadOnlyList<VerifiedRefundMirror>> ReadVerifiedLocalCurrentReversalMirrorsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        ImmutableArray<LocalCurrentOrderRefundLedgerFact> facts,
        ImmutableArray<LocalCurrentOrderPaymentLedgerFact> payments,
        string? onlyOperationId,
        CancellationToken cancellationToken)
    {
        var mirrors = new List<VerifiedRefundMirror>();
        // Only local reversals with both an operation id and a result hash qualify.
        // onlyOperationId narrows the scan to one operation.
        foreach (var reversal in facts.Where(refund => refund.SourceKind == "local-operation" &&
                     refund.RefundKind == LocalCurrentOrderRefundKind.Reversal &&
                     refund.SourceOperationId is not null && refund.ResultSha256 is not null &&
                     (onlyOperationId is null || refund.SourceOperationId == onlyOperationId)))
        {
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Proof is an acked payment.reversed journal row for the same order whose
                // deterministic result hash equals the reversal's. Without it the reversal gets no
                // mirror.
                command.CommandText = """
SELECT EXISTS (SELECT 1 FROM hybrid_edge_command_v2_journal
    WHERE operation_id = $operationId AND business_id = $businessId AND node_id = $nodeId
      AND aggregate_type = 'order' AND aggregate_id = $orderStableSyncId
      AND command_type = 'payment.reversed' AND transport_state = 'acked'
      AND deterministic_result_hash = $resultSha256);
""";
                AddKeyParameters(command, key);
                AddParameter(command, "$operationId", reversal.SourceOperationId);
                AddParameter(command, "$resultSha256", reversal.ResultSha256);
                if (Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                        CultureInfo.InvariantCulture) == 0)
                    continue;
            }
            // A twin is a historical refund with the same amount and currency whose payment is the
            // reversal's payment, either by payment operation id or through a payment whose
            // historical identity the refund names.
            var twins = facts.Where(refund => refund.SourceKind == "historical-api-domain-v1" &&
                    refund.Amount == reversal.Amount && refund.CurrencyCode == reversal.CurrencyCode &&
                    (refund.PaymentSourceOperationId == reversal.PaymentSourceOperationId ||
                     (!payments.IsDefaultOrEmpty && payments.Any(payment =>
                         payment.HistoricalIdentity == refund.PaymentHistoricalIdentity &&
                         payment.SourceOperationId == reversal.PaymentSourceOperationId))))
                .Take(2).ToArray();
            // With zero twins or an ambiguous two, no mirror is recorded, and both facts stay in
            // the ledger.
            if (twins.Length == 1)
                mirrors.Add(new VerifiedRefundMirror(twins[0].RefundStableSyncId,
                    reversal.SourceOperationId, reversal.ResultSha256, reversal.Amount, reversal.CurrencyCode));
        }
        return mirrors;
    }

    /// <summary>
    /// Aliases the authenticated history recorded between local payment operations and their
    /// historical payments. Null when a stored alias no longer binds to exactly one historical
    /// payment.
    /// </summary>
    static async Task<(string OperationId, string Alias)[]?> ReadSignedPaymentHistoryAliasesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        long currentRevision,
        IReadOnlyDictionary<string, LocalCurrentOrderPaymentLedgerFact> local,
        LocalCurrentOrderPaymentLedgerFact[] historical,
        CancellationToken cancellationToken)
    {
        // An empty array means no aliases apply. Null is kept for a stored alias that no longer
        // binds.
        if (historical.Length == 0 || currentRevision <= 0)
            return [];
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        var prefix = CanonicalPaymentAliasPrefix(key);
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key >= $prefix AND key < $end LIMIT $limit;";
        AddParameter(command, "$prefix", prefix);
        AddParameter(command, "$end", prefix + "~");
        AddParameter(command, "$limit", MaximumLedgerEntries + 1);
        var result = new List<(string OperationId, string Alias)>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var count = 0;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            LocalCurrentCanonicalPaymentAlias? alias;
            try
            {
                alias = JsonSerializer.Deserialize<LocalCurrentCanonicalPaymentAlias>(reader.GetString(0));
            }
            catch (JsonException)
            {
                // Unreadable alias JSON returns null, where ReadCanonicalPaymentAliasesAsync would
                // let the error escape.
                return null;
            }
            if (++count > MaximumLedgerEntries || alias is null)
                return null;
            // Aliases for operations that are not in the local payment map are skipped before
            // their binding is checked.
            if (!local.ContainsKey(alias.SourceOperationId))
                continue;
            if (historical.Count(payment => MatchesCanonicalPaymentAlias(payment, alias)) != 1)
                return null;
            result.Add((alias.SourceOperationId, alias.HistoricalIdentity));
        }
        return result.ToArray();
    }

    /// <summary>
    /// The stored command blob must prove the payment that produced the current revision: the same
    /// operation, command and payload digests, and a result equal to the current snapshot.
    /// </summary>
    static bool IsExactCurrentPaymentSource(
        byte[] commandBlob,
        string operationId,
        string commandType,
        string commandSha256,
        string payloadSha256,
        LocalCurrentOrderPaymentLedgerFact capture,
        LocalCurrentOrderSnapshot snapshot) =>
        string.Equals(capture.SourceOperationId, operationId, StringComparison.Ordinal) &&
        TryReadPaymentHistorySource(commandBlob,
            default(LocalCurrentOrderKey) with { OrderStableSyncId = snapshot.OrderStableSyncId },
            snapshot, capture, snapshot.Revision - 1, commandType, commandSha256, payloadSha256,
            out _, out var original, out _) &&
        IsExactCurrentPaymentResult(original, capture, snapshot);

    /// <summary>
    /// Commands whose money or refund effect the payment and refund paths apply themselves.
    /// </summary>
    static bool IsPaymentOrRefundMutation(string commandType) => commandType is
        "payment.manual-created" or "payment.cash-created" or "payment.change-confirmed" or
        "payment.reversed" or "payment.refunded" or "order.refunded";

    /// <summary>
    /// Commands that only add overlay facts after the order was admitted; they never change the
    /// order's priced state.
    /// </summary>
    static bool IsPostAdmissionOrderOverlayMutation(string commandType) => commandType is
        "receipt.print-requested" or "kitchen.item-workflow" or "order.item-status-changed" or
        "order.items-fired" or "order.item-note-updated" or "order.note-updated" or
        "order.guest-count-set" or "order.customer-bound" or "delivery.lifecycle";

    /// <summary>
    /// Drops the set-aside records of these orders, in storage and in the cache.
    /// </summary>
    async Task ClearHistorySetAsideAsync(
        int businessId,
        IEnumerable<string> orderStableSyncIds,
        CancellationToken cancellationToken)
    {
        // Ids are mapped to keys and deduplicated. An empty input opens no connection.
        var keys = orderStableSyncIds.Select(id => HistorySetAsideKey(businessId, id))
            .Distinct(StringComparer.Ordinal).ToArray();
        if (keys.Length == 0)
            return;
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // An immediate transaction takes the write lock at BEGIN, so the deletes cannot be refused
        // midway by another writer.
        await using var transaction = connection.BeginTransaction(deferred: false);
        foreach (var key in keys)
            await DeleteMetadataAsync(connection, transaction, key, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The cache is cleared only after the commit. If the commit throws, the cache still lists
        // records that remain stored.
        foreach (var key in keys)
            _historySetAside.TryRemove(key, out _);
    }

    /// <summary>
    /// True when the order's refunds returned every paid payment in full: the refund ledger is
    /// known and each captured payment is returned or reversed for its whole captured amount.
    /// </summary>
    internal static bool HasFullyReturnedOpenOrderPayments(LocalCurrentOrderReadResult facts)
    {
        // Both ledgers must be Known, and the payment ledger non-empty. An empty refund ledger is
        // allowed but then lets no payment pass.
        if (!facts.IsAvailable || facts.Current is null ||
            facts.PaymentLedgerState != LocalCurrentOrderFactState.Known ||
            facts.RefundLedgerState != LocalCurrentOrderFactState.Known ||
            facts.PaymentLedger.IsDefaultOrEmpty || facts.RefundLedger.IsDefault)
            return false;
        // For example, a payment captured at 20 passes with 20 returned or with a reversal, and
        // fails with 15 returned. A payment with no or zero capture fails the whole check.
        return facts.PaymentLedger.All(payment => payment.Captured is > 0m &&
            ResolveExactPaymentReturns(facts, payment) is { } returns &&
            (returns.Reversed || returns.Amount == payment.Captured));
    }

    /// <summary>
    /// Records the canonical order id Cloud assigned on the order's display identity; an identity
    /// is created from the local order number when the order has none yet.
    /// </summary>
    internal static async Task RecordAcknowledgedCanonicalIdentityAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        int canonicalOrderId,
        string now,
        CancellationToken cancellationToken)
    {
        // A non-positive canonical id records nothing.
        if (canonicalOrderId <= 0)
            return;
        var key = new LocalCurrentOrderKey(businessId, nodeId, orderStableSyncId);
        var identity = await ReadDisplayIdentityAsync(connection, transaction, key, cancellationToken)
            .ConfigureAwait(false);
        // Without a display identity one is built from the header and the local order number. A
        // missing header, a revision of zero or below, or no number records nothing.
        if (identity is null)
        {
            var header = await ReadHeaderAsync(connection, transaction, key, cancellationToken)
                .ConfigureAwait(false);
            var number = await HybridEdgeLocalOrderNumberService.ReadNumberAsync(
                connection, transaction, key, cancellationToken).ConfigureAwait(false);
            if (header is null || header.Revision <= 0 || number is null)
                return;
            // AssumeUniversal reads a now string without an offset as UTC, not as local time.
            var recordedAt = DateTimeOffset.Parse(now, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            identity = new LocalCurrentOrderDisplayIdentity(businessId, nodeId, orderStableSyncId,
                canonicalOrderId, number, recordedAt.ToUniversalTime(), header.Revision);
        }
        else if (identity.CanonicalOrderId == canonicalOrderId)
            return;
        else
            identity = identity with { CanonicalOrderId = canonicalOrderId };
        await WriteDisplayIdentityAsync(connection, transaction, key, identity, cancellationToken)
            .ConfigureAwait(false);
    }

    static async Task WriteDisplayIdentityAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        LocalCurrentOrderDisplayIdentity identity,
        CancellationToken cancellationToken)
    {
        // An identity that fails IsValidFor for this key throws before anything is written.
        if (!identity.IsValidFor(key))
            throw InvalidCurrentRow("The local order display identity is invalid.");
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO local_node_metadata (key, value, updated_at_utc)
VALUES ($key, $value, $now)
ON CONFLICT(key) DO UPDATE SET value = excluded.value,
    updated_at_utc = excluded.updated_at_utc;
""";
        AddParameter(command, "$key", DisplayIdentityKey(key));
        AddParameter(command, "$value", JsonSerializer.Serialize(identity, HistoryCursorJsonOptions));
        AddParameter(command, "$now", FormatUtc(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the counts in the order Applied, Replayed, SkippedOlder, Deferred, Conflict. The
    /// turn's deferred-order list is not passed on.
    /// </summary>
    public async Task<LocalCurrentOrderHistoryBatchApplyResult> ApplyHistoryBatchAsync(
        IReadOnlyList<LocalCurrentOrderHistoryBatch> batch,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(batch);
        var (counts, _) = await ApplyHistoryEntriesAsync(batch, cancellationToken).ConfigureAwait(false);
        return new LocalCurrentOrderHistoryBatchApplyResult(
            counts[LocalCurrentOrderHistoryApplyOutcome.Applied],
            counts[LocalCurrentOrderHistoryApplyOutcome.Replayed],
            counts[LocalCurrentOrderHistoryApplyOutcome.SkippedOlder],
            counts[LocalCurrentOrderHistoryApplyOutcome.Deferred],
            counts[LocalCurrentOrderHistoryApplyOutcome.Conflict]);
    }

    /// <summary>
    /// Verified materializations that convert into a complete history batch are applied like any
    /// history. One that carries only an identity has nothing to apply and counts as skipped; any
    /// other that cannot be converted counts as deferred.
    /// </summary>
    public async Task<HybridEdgeLocalCurrentStateApplyResultV1> ApplyVerifiedFactsBatchAsync(
        IReadOnlyList<HybridEdgeLocalCurrentStateMaterializationV1> batch,
        HybridEdgeLocalCurrentStateStoreApplyModeV1 applyMode,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(batch);
        var entries = new List<LocalCurrentOrderHistoryBatch>(batch.Count);
        var unusable = 0;
        var identityOnly = 0;
        foreach (var materialization in batch)
        {
            // A null materialization, or one in another apply mode or one that does not convert,
            // is counted as identity-only when flagged, and otherwise as unusable. A flagged one
            // that does convert in the right mode is applied.
            if (materialization?.ApplyMode == applyMode &&
                TryConvertVerifiedMaterialization(materialization, out var converted) &&
                converted is not null)
                entries.Add(converted);
            else if (materialization is { IsIdentityOnly: true })
                identityOnly++;
            else
                unusable++;
        }
        var (counts, turn) = await ApplyHistoryEntriesAsync(entries, cancellationToken).ConfigureAwait(false);
        // Identity-only materializations add to SkippedOlder and unusable ones to Deferred. The
        // deferred orders of the turn are deduplicated ordinally.
        return new HybridEdgeLocalCurrentStateApplyResultV1(
            counts[LocalCurrentOrderHistoryApplyOutcome.Applied],
            counts[LocalCurrentOrderHistoryApplyOutcome.Replayed],
            counts[LocalCurrentOrderHistoryApplyOutcome.SkippedOlder] + identityOnly,
            counts[LocalCurrentOrderHistoryApplyOutcome.Deferred] + unusable,
            counts[LocalCurrentOrderHistoryApplyOutcome.Conflict])
        {
            LocalWorkDeferredOrders = [.. turn.LocalWorkDeferredOrders.Distinct(StringComparer.Ordinal)],
        };
    }

    /// <summary>
    /// Applies the entries in one writer turn and one transaction. Each entry runs under its own
    /// savepoint, so an entry whose stored facts are unreadable is rolled back alone and counted as
    /// a conflict. Sidecars and the display identity follow an applied or replayed snapshot.
    /// </summary>
    async Task<(Dictionary<LocalCurrentOrderHistoryApplyOutcome, int> Counts, HistoryApplyTurn Turn)>
        ApplyHistoryEntriesAsync(
            IReadOnlyList<LocalCurrentOrderHistoryBatch> entries,
            CancellationToken cancellationToken)
    {
        // Every outcome starts at zero, so the wrappers can index any outcome without a
        // missing-key exception.
        var counts = Enum.GetValues<LocalCurrentOrderHistoryApplyOutcome>().ToDictionary(static value => value, static _ => 0);
        var turn = new HistoryApplyTurn();
        // An empty list takes no writer turn and opens no connection.
        if (entries.Count == 0)
            return (counts, turn);
        var written = new List<LocalCurrentOrderHistoryBatch>();
        // The writer turn keeps other history writers out until the transaction ends. The
        // immediate transaction holds the database write lock from its start.
        using (await AcquireHistoryWriterTurnAsync(cancellationToken).ConfigureAwait(false))
        {
            await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction(deferred: false);
            try
            {
                foreach (var entry in entries)
                {
                    // A null entry or an invalid key throws outside the savepoint handling. The
                    // outer catch then abandons the turn and the uncommitted transaction discards
                    // every entry.
                    ArgumentNullException.ThrowIfNull(entry);
                    ValidateKey(entry.Key);
                    // The savepoint marks the start of this entry, so a rollback to it keeps the
                    // entries applied before it.
                    transaction.Save("history_entry");
                    LocalCurrentOrderHistoryApplyOutcome outcome;
                    try
                    {
                        outcome = await ApplyHistoryFactsAsync(connection, transaction, entry, turn,
                            new HistoryEntryProgress(), cancellationToken).ConfigureAwait(false);
                        await StoreCloudDeliveryFactsAsync(connection, transaction, entry, outcome, cancellationToken)
                            .ConfigureAwait(false);
                        await StoreCloudDiscountLedgerAsync(connection, transaction, entry, outcome, cancellationToken)
                            .ConfigureAwait(false);
                        // The display identity is written only for an applied or replayed
                        // snapshot, and only when it fits the entry's key. Otherwise any stored
                        // identity stays.
                        if (outcome is LocalCurrentOrderHistoryApplyOutcome.Applied or LocalCurrentOrderHistoryApplyOutcome.Replayed &&
                            entry.DisplayIdentity is { } identity && identity.IsValidFor(entry.Key))
                            await WriteDisplayIdentityAsync(connection, transaction, entry.Key, identity, cancellationToken)
                                .ConfigureAwait(false);
                        transaction.Release("history_entry");
                    }
                    catch (InvalidDataException exception)
                    {
                        // Only InvalidDataException is handled per entry. Rolling back to the
                        // savepoint and then releasing it discards this entry's writes and leaves
                        // the transaction open for the next entry.
                        transaction.Rollback("history_entry");
                        transaction.Release("history_entry");
                        _logger.LogWarning(exception,
                            "Local current-order history for {Order} was not applied.", entry.Key.OrderStableSyncId);
                        outcome = LocalCurrentOrderHistoryApplyOutcome.Conflict;
                    }
                    counts[outcome]++;
                    // Only applied or replayed entries have their set-aside records cleared after
                    // the commit.
                    if (outcome is LocalCurrentOrderHistoryApplyOutcome.Applied or LocalCurrentOrderHistoryApplyOutcome.Replayed)
                        written.Add(entry);
                }
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Any other failure abandons the whole turn before rethrowing, so none of its
                // pending decisions outlive the rolled-back transaction.
                AbandonHistoryApplyTurn(turn);
                throw;
            }
        }
        // Clock decisions take effect only once the transaction committed.
        foreach (var (key, clear) in turn.ClockDecisions)
            if (clear)
                RemoveLocalWorkDeferral(key);
        // Listeners are told about the applied facts only after the commit succeeds.
        if (turn.Facts.Count > 0)
            HistoryApplied?.Invoke(turn.Facts);
        if (written.Count > 0)
            await TryClearHistorySetAsideAsync(written, cancellationToken).ConfigureAwait(false);
        return (counts, turn);
    }

    public async Task EnqueueHistoryRepairsAsync(
        LocalCurrentOrderHistoryCursorState scope,
        IReadOnlyList<string> orderStableSyncIds,
        CancellationToken cancellationToken,
        bool keepFailedBackoff = false,
        DateTimeOffset? dueAt = null)
    {
        // Every id is checked before a connection opens, so one invalid id queues no repair at
        // all.
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(orderStableSyncIds);
        var validScope = ValidateHistoryCursorScope(scope.BusinessId, scope.NodeId, scope.LocalDeviceId);
        foreach (var id in orderStableSyncIds)
            CreateKey(validScope.BusinessId, validScope.NodeId, id);
        var prefix = HistoryRepairPrefix(validScope.BusinessId, validScope.NodeId, validScope.LocalDeviceId);
        // Without a due time a repair is due now by the store's clock.
        var due = FormatUtc(dueAt ?? _timeProvider.GetUtcNow());
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: false);
        foreach (var id in orderStableSyncIds.Distinct(StringComparer.Ordinal))
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // A queued repair keeps its reservation; a new request only moves its due time, unless
            // the caller keeps a failed repair's backoff.
            command.CommandText = keepFailedBackoff
                ? "INSERT OR IGNORE INTO local_node_metadata (key, value, updated_at_utc) VALUES ($key, $value, $due);"
                : """
INSERT INTO local_node_metadata (key, value, updated_at_utc) VALUES ($key, $value, $due)
ON CONFLICT(key) DO UPDATE SET updated_at_utc = excluded.updated_at_utc;
""";
            AddParameter(command, "$key", prefix + id);
            // Each request builds a fresh reservation id with zero attempts. On a conflict only
            // updated_at_utc changes, so the stored reservation and attempt count stay and this
            // new value is discarded.
            AddParameter(command, "$value", JsonSerializer.Serialize(
                new LocalCurrentOrderHistoryRepair(validScope.BusinessId, validScope.NodeId,
                    validScope.LocalDeviceId, id, Guid.NewGuid().ToString("D"), 0),
                HistoryCursorJsonOptions));
            AddParameter(command, "$due", due);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The queued repair whose due time (kept as the row's update time) is earliest and not after
    /// now. Refund-identity repairs are queued first.
    /// </summary>
    public async Task<LocalCurrentOrderHistoryRepair?> ReadDueHistoryRepairAsync(
        int businessId,
        string nodeId,
        string localDeviceId,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var scope = ValidateHistoryCursorScope(businessId, nodeId, localDeviceId);
        // Runs before the queue is read, so what it advances is visible to the query below.
        await AdvanceRefundHistoryRepairAsync(scope.BusinessId, scope.NodeId, scope.LocalDeviceId, now,
            cancellationToken).ConfigureAwait(false);
        var prefix = HistoryRepairPrefix(scope.BusinessId, scope.NodeId, scope.LocalDeviceId);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // julianday compares due times as instants rather than as text. Ties are broken by key,
        // which under one prefix means by order sync id.
        command.CommandText = """
SELECT value FROM local_node_metadata
WHERE key >= $prefix AND key < $end AND julianday(updated_at_utc) <= julianday($now)
ORDER BY julianday(updated_at_utc), key
LIMIT 1;
""";
        AddParameter(command, "$prefix", prefix);
        AddParameter(command, "$end", prefix + "~");
        AddParameter(command, "$now", FormatUtc(now));
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not string value)
            return null;
        LocalCurrentOrderHistoryRepair? repair;
        try
        {
            repair = JsonSerializer.Deserialize<LocalCurrentOrderHistoryRepair>(value, HistoryCursorJsonOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("A queued local-current history repair is invalid.", exception);
        }
        // A null value or a repair from another scope throws InvalidDataException instead of being
        // handed out.
        return repair is not null && repair.BusinessId == scope.BusinessId && repair.NodeId == scope.NodeId &&
            repair.LocalDeviceId == scope.LocalDeviceId
            ? repair
            : throw new InvalidDataException("A queued local-current history repair is out of scope.");
    }

    /// <summary>
    /// A completed repair leaves the queue; a failed one stays with one more attempt, due at the
    /// caller's time or after a backoff that doubles per attempt up to one hour.
    /// </summary>
    public async Task FinishHistoryRepairAsync(
        LocalCurrentOrderHistoryRepair repair,
        bool complete,
        DateTimeOffset now,
        CancellationToken cancellationToken,
        DateTimeOffset? retryAt = null)
    {
        ArgumentNullException.ThrowIfNull(repair);
        var scope = ValidateHistoryCursorScope(repair.BusinessId, repair.NodeId, repair.LocalDeviceId);
        // The key is rebuilt from the repair's own scope and order id, and that scope is validated
        // first.
        var key = HistoryRepairPrefix(scope.BusinessId, scope.NodeId, scope.LocalDeviceId) + repair.OrderStableSyncId;
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Only the reservation that was read is finished, so a repair queued again meanwhile
        // stays.
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$reservation", repair.ReservationId);
        if (complete)
        {
            command.CommandText = """
DELETE FROM local_node_metadata
WHERE key = $key AND json_extract(value, '$.reservationId') = $reservation;
""";
        }
        else
        {
            // For example, attempt 1 waits 30 s, attempt 2 60 s, attempt 3 120 s and attempt 7
            // 1920 s. From attempt 8 the exponent is capped at 7, which gives 3840 s, and the
            // one-hour limit cuts that to 3600 s.
            var attempts = repair.Attempts + 1;
            var backoff = TimeSpan.FromSeconds(Math.Min(3600, 30 * Math.Pow(2, Math.Min(attempts - 1, 7))));
            command.CommandText = """
UPDATE local_node_metadata SET value = $value, updated_at_utc = $due
WHERE key = $key AND json_extract(value, '$.reservationId') = $reservation;
""";
            command.Parameters.AddWithValue("$value", JsonSerializer.Serialize(
                repair with { Attempts = attempts }, HistoryCursorJsonOptions));
            // A caller's retryAt replaces the computed backoff, though the attempt count still
            // grows.
            command.Parameters.AddWithValue("$due", FormatUtc(retryAt ?? now + backoff));
        }
        // When the reservation no longer matches, no row changes and no error is raised.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One page of payment rows dated in [from, to), newest order first. The cursor names the last
    /// order of the previous page by its newest row time and key.
    /// </summary>
    public async Task<LocalPaymentHistoryPage> ReadPaymentPageAsync(
        int businessId,
        string nodeId,
        DateTimeOffset from,
        DateTimeOffset to,
        string? cursor,
        int pageSize,
        CancellationToken ct)
    {
        // Guid.Empty stands in for the order id, so only the business and node ids are checked.
        _ = CreateKey(businessId, nodeId, Guid.Empty.ToString("D"));
        // Page size must be from 1 to 500, and the window must be non-empty.
        if (pageSize is < 1 or > 500 || to <= from)
            throw new ArgumentException("The payment page request is invalid.");
        PaymentPagePosition? after = null;
        if (cursor is not null)
        {
            // The cursor is "ticks:key". NumberStyles.None accepts digits only, so "12345:abc"
            // parses while "-5:abc", ":abc" or text without a colon throw ArgumentException.
            var separator = cursor.IndexOf(':');
            if (separator <= 0 ||
                !long.TryParse(cursor.AsSpan(0, separator), NumberStyles.None, CultureInfo.InvariantCulture, out var ticks))
                throw new ArgumentException("The payment page cursor is invalid.", nameof(cursor));
            after = new PaymentPagePosition(ticks, cursor[(separator + 1)..]);
        }
        var fromTicks = from.UtcTicks;
        var toTicks = to.UtcTicks;
        await using var connection = await _database.OpenConnectionAsync(ct).ConfigureAwait(false);
        await EnsurePaymentPageSchemaAsync(connection, ct).ConfigureAwait(false);
        // A deferred transaction gives the order list, the rows and the completeness flag one
        // consistent read view.
        await using var tx = connection.BeginTransaction(deferred: true);
        var newest = await ReadPaymentPageOrderTicksAsync(connection, tx, businessId, nodeId, from, to, ct)
            .ConfigureAwait(false);
        // Orders are sorted by newest row time, then by key. SkipWhile drops every position up to
        // and including the cursor. With cursor (100,"b"), the positions (120,"a"), (100,"a"),
        // (100,"b"), (100,"c") and (90,"a") resume at (100,"c").
        var ordered = newest
            .Select(static pair => new PaymentPagePosition(pair.Value, pair.Key))
            .OrderByDescending(static position => position.Ticks)
            .ThenBy(static position => position.Key, StringComparer.Ordinal)
            .SkipWhile(position => after is not null && !(position.Ticks < after.Ticks ||
                position.Ticks == after.Ticks && string.CompareOrdinal(position.Key, after.Key) > 0))
            .ToArray();
        // Paging counts orders, not rows, so one page can hold more than pageSize payment rows.
        var page = ordered.Take(pageSize).ToArray();
        var payments = new JsonArray();
        foreach (var position in page)
        {
            var orderRows = new JsonArray();
            foreach (var row in await ReadPaymentPageOrderAsync(connection, tx, businessId, nodeId, position.Key, ct)
                         .ConfigureAwait(false))
            {
                var ticks = PaymentPageRowTicks(row);
                // The rows of each order are filtered to the window again, because an order can
                // also have rows dated outside it.
                if (ticks >= fromTicks && ticks < toTicks)
                    orderRows.Add(row.DeepClone());
            }
            foreach (var row in PaymentPageDisplay(orderRows))
                payments.Add(row!.DeepClone());
        }
        var complete = await ReadPaymentHistoryCompleteAsync(connection, tx, businessId, nodeId, ct)
            .ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);
        // A cursor is issued only when more orders follow. Its ticks and key name the last order
        // on this page.
        var hasMore = ordered.Length > page.Length;
        var last = page.LastOrDefault();
        return new LocalPaymentHistoryPage(businessId, nodeId, payments,
            hasMore && last is not null
                ? last.Ticks.ToString(CultureInfo.InvariantCulture) + ":" + last.Key
                : null,
            hasMore, complete);
    }

    /// <summary>
    /// The orders with payment rows dated in [from, to), each with its newest row time there: the
    /// stored cloud rows and this node's local payments and refunds.
    /// </summary>
    static async Task<Dictionary<string, long>> ReadPaymentPageOrderTicksAsync(SqliteConnection connection,
        SqliteTransaction tx, int businessId, string nodeId, DateTimeOffset from, DateTimeOffset to,
        CancellationToken ct)
    {
        // Orders come from the stored cloud rows and from local payments and refunds in the window.
        var newest = new Dictionary<string, long>(StringComparer.Ordinal);
        // Cloud rows are filtered and grouped by their integer tick column, each order keeping its
        // newest time in the window.
        var rows = PaymentPageCommand(connection, tx, businessId, nodeId, """
SELECT order_key, MAX(occurred_ticks) FROM local_payment_history_rows
WHERE business_id=$b AND node_id=$n AND occurred_ticks >= $from AND occurred_ticks < $to
GROUP BY order_key;
""");
        await using (rows.ConfigureAwait(false))
        {
            rows.Parameters.AddWithValue("$from", from.UtcTicks);
            rows.Parameters.AddWithValue("$to", to.UtcTicks);
            await using var reader = await rows.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
                newest[reader.GetString(0)] = reader.GetInt64(1);
        }
        // Local payment and refund rows store round-trip text, so their window test uses
        // julianday, and each row's time is parsed to ticks below.
        var local = PaymentPageCommand(connection, tx, businessId, nodeId, """
SELECT order_stable_sync_id, occurred_at_utc FROM hybrid_edge_local_current_order_payment_ledger
WHERE business_id=$b AND node_id=$n AND source_kind='local-operation'
  AND julianday(occurred_at_utc) >= julianday($from) AND julianday(occurred_at_utc) < julianday($to)
UNION ALL
SELECT order_stable_sync_id, occurred_at_utc FROM hybrid_edge_local_current_order_refund_ledger
WHERE business_id=$b AND node_id=$n AND source_kind='local-operation'
  AND julianday(occurred_at_utc) >= julianday($from) AND julianday(occurred_at_utc) < julianday($to);
""");
        await using (local.ConfigureAwait(false))
        {
            local.Parameters.AddWithValue("$from", FormatUtc(from));
            local.Parameters.AddWithValue("$to", FormatUtc(to));
            await using var reader = await local.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var ticks = ParseTimestamp(reader.GetString(1), "payment.occurred_at_utc").UtcTicks;
                var orderKey = reader.GetString(0);
                // For example, an order whose newest cloud row is at 500 ticks and that has a
                // local row at 700 ends at 700.
                newest[orderKey] = newest.TryGetValue(orderKey, out var known) ? Math.Max(known, ticks) : ticks;
            }
        }
        return newest;
    }

    static async Task<bool> ReadPaymentHistoryCompleteAsync(SqliteConnection connection, SqliteTransaction tx,
        int businessId, string nodeId, CancellationToken ct)
    {
        // A missing cursor row reads as 0, so history counts as complete only when the stored flag
        // is exactly 1.
        var coverage = PaymentPageCommand(connection, tx, businessId, nodeId,
            "SELECT complete FROM local_payment_history_cursor WHERE business_id=$b AND node_id=$n;");
        await using (coverage.ConfigureAwait(false))
            return Convert.ToInt64(await coverage.ExecuteScalarAsync(ct).ConfigureAwait(false) ?? 0L,
                CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// Folds every Cloud-rejected current row (or only the given order's) back to its accepted
    /// revision and records the refused cash payments, inside the caller's transaction.
    /// </summary>
    static async Task<LocalCurrentOrderRebuildPassResult> RetireCloudRejectedLocalOperationsInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey? only,
        CancellationToken cancellationToken)
    {
        // Each candidate is retired before its refused cash payments are noted, and both steps run
        // in the caller's transaction.
        var candidates = await ReadCloudRejectedCandidatesAsync(connection, transaction, only, cancellationToken)
            .ConfigureAwait(false);
        var keys = new List<LocalCurrentOrderKey>(candidates.Count);
        foreach (var candidate in candidates)
        {
            await RetireCloudRejectedRowAsync(connection, transaction, candidate, cancellationToken)
                .ConfigureAwait(false);
            await RecordRefusedCashPaymentNoticesAsync(connection, transaction, candidate.Key, cancellationToken)
                .ConfigureAwait(false);
            keys.Add(candidate.Key);
        }
        // The result carries no other entries. Keys lists the retired orders, and
        // RetiredOrderCount is their count.
        return new LocalCurrentOrderRebuildPassResult([], [])
        {
            Keys = keys,
            RetiredOrderCount = keys.Count,
        };
    }

    /// <summary>
    /// Reads the oldest Cloud-rebuild markers of order aggregates. A marker whose order row is gone
    /// or already invalidated is only cleared; a live row whose triggering operation is neither
    /// reconciled nor in flight is due for retirement; the rest wait and are counted.
    /// </summary>
    static async Task<int> ProcessOldestCloudRebuildMarkersInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<(LocalCurrentOrderKey key, long revision)> due,
        List<LocalCurrentOrderKey> rebuilding,
        CancellationToken cancellationToken)
    {
        var markers = new List<HybridEdgeCommandJournalV2Store.CloudResultMarker>();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Markers are read oldest first by their updated time text, then by key. Markers
            // beyond the pass limit wait for the next call.
            command.CommandText = """
SELECT value FROM local_node_metadata
WHERE key >= $prefix AND key < $end
ORDER BY updated_at_utc, key
LIMIT $limit;
""";
            AddParameter(command, "$prefix", "hybrid_edge_cloud_rebuild_v1:");
            AddParameter(command, "$end", "hybrid_edge_cloud_rebuild_v1:~");
            AddParameter(command, "$limit", CloudRebuildMarkersPerPass);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    // Only markers for the order aggregate are taken. Markers of other aggregate
                    // types stay stored and are skipped here.
                    if (JsonSerializer.Deserialize<HybridEdgeCommandJournalV2Store.CloudResultMarker>(reader.GetString(0))
                        is { AggregateType: "order" } marker)
                        markers.Add(marker);
                }
                catch (JsonException)
                {
                    // A marker that cannot be read names no order and is left to its writer.
                }
            }
        }
        var waiting = 0;
        foreach (var marker in markers)
        {
            var key = new LocalCurrentOrderKey(marker.BusinessId, marker.NodeId, marker.AggregateId);
            var header = await ReadHeaderAsync(connection, transaction, key, cancellationToken)
                .ConfigureAwait(false);
            // A missing or invalidated header only adds the key to the rebuilding list. Nothing is
            // queued for retirement.
            if (header is null || header.IsInvalidated)
            {
                rebuilding.Add(key);
                continue;
            }
            // A reconciled or still in-flight operation leaves its marker in place, and the marker
            // is counted as waiting.
            if (await IsReconciledOrInFlightAsync(connection, transaction, key, marker.OperationId,
                    cancellationToken).ConfigureAwait(false))
            {
                waiting++;
                continue;
            }
            // The revision read here goes with the key, so the retirement step knows which
            // revision the decision was made against.
            due.Add((key, header.Revision));
            rebuilding.Add(key);
        }
        return waiting;
    }
}

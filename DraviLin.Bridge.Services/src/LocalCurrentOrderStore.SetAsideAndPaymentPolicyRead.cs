/*
 * Reads and maintains set-aside history records, which are JSON rows in local_node_metadata under
 * a shared key prefix, and keeps only those whose BridgeVersion matches the running bridge. A
 * one-time loader also fills an in-memory map and deletes rows that fail to parse or carry another
 * version. Static helpers run inside a caller's SQLite transaction: they check the command journal
 * for unsynced order commands, read cloud-sourced payment captures, and write supersede audits
 * that compare captured values before and after. The rest of the file validates accepted local
 * writes against their write context, and reads or applies payment policy facts. A policy read
 * returns a Missing, Stale or Available result.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore
    : ILocalCurrentOrderStore,
      ILocalCurrentOrderHistoryCursorStore,
      ILocalCurrentOrderHistoryRepairStore
{
    // Persisted set-aside records, version isolated by the stored BridgeVersion.
    internal async Task<IReadOnlyList<HistorySetAsideRecordV1>> ReadHistorySetAsideAsync(
        CancellationToken cancellationToken)
    {
        // Opens its own connection with no transaction, so this read sees only committed rows.
        await using var connection =
            await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The key range runs from the prefix up to the prefix plus "~", so under ordinal
        // comparison it matches keys that start with the prefix and continue with characters below
        // "~". There is no ORDER BY, so when more rows exist than the limit, SQLite decides which
        // rows come back.
        command.CommandText =
            "SELECT value FROM local_node_metadata WHERE key >= $prefix AND key < $end LIMIT $limit;";
        command.Parameters.AddWithValue("$prefix", HistorySetAsideKeyPrefix);
        command.Parameters.AddWithValue("$end", HistorySetAsideKeyPrefix + "~");
        command.Parameters.AddWithValue("$limit", MaximumHistorySetAsideRows);
        var result = new List<HistorySetAsideRecordV1>();
        await using var reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                // A JSON literal null deserializes to null and is dropped by the check below.
                // Malformed JSON throws JsonException, which the catch turns into a skip.
                var record = JsonSerializer.Deserialize<HistorySetAsideRecordV1>(reader.GetString(0));
                // Records from another bridge version are only left out of the result here.
                // Deleting them is done by EnsureHistorySetAsideLoadedAsync.
                if (record is not null &&
                    string.Equals(record.BridgeVersion, BridgeRuntimeVersion.Value, StringComparison.Ordinal))
                {
                    result.Add(record);
                }
            }
            catch (JsonException)
            {
                // corrupt record is skipped
            }
        }

        // The list is empty when no row matches or every row is corrupt or from another version.
        return result;
    }

    /// <summary>
    /// Loads the set-aside map at most once per instance. The flag is written only after all stale
    /// deletes have finished, so an exception or cancellation leaves it at 0 and the next call
    /// loads again.
    /// </summary>
    private async Task EnsureHistorySetAsideLoadedAsync(CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _historySetAsideLoaded) == 1)
        {
            return;
        }

        var version = BridgeRuntimeVersion.Value;
        var stale = new List<string>();
        await using var connection =
            await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using (var command = connection.CreateCommand())
        {
            command.CommandText =
                "SELECT key, value FROM local_node_metadata WHERE key >= $prefix AND key < $end LIMIT $limit;";
            command.Parameters.AddWithValue("$prefix", HistorySetAsideKeyPrefix);
            command.Parameters.AddWithValue("$end", HistorySetAsideKeyPrefix + "~");
            // Reads up to four times the cap that ReadHistorySetAsideAsync uses. This lets the
            // sweep see stale rows beyond that cap.
            command.Parameters.AddWithValue("$limit", MaximumHistorySetAsideRows * 4);
            await using var reader =
                await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var key = reader.GetString(0);
                HistorySetAsideRecordV1? record = null;
                // The empty catch below leaves record null, so malformed JSON is treated like a
                // version mismatch and the row is queued for deletion.
                try
                {
                    record = JsonSerializer.Deserialize<HistorySetAsideRecordV1>(reader.GetString(1));
                }
                catch (JsonException)
                {
                }

                // A row is stale when it is unparsable, JSON null, or its BridgeVersion differs
                // from the running version under ordinal comparison.
                if (record is null || !string.Equals(record.BridgeVersion, version, StringComparison.Ordinal))
                {
                    stale.Add(key);
                    continue;
                }

                // The cached value is the reason, a bar, then the invariant revision. For example,
                // reason "hold" with revision 7 gives "hold|7", and a null revision gives "hold|".
                // A key that is already present is overwritten.
                _historySetAside[key] = record.Reason + "|" + record.Revision?.ToString(CultureInfo.InvariantCulture);
            }
        }

        // Deletes run only after the reader's using block has closed. Each uses its own command
        // with no transaction, so a failure partway through keeps the deletes already done.
        foreach (var key in stale)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM local_node_metadata WHERE key = $key;";
            command.Parameters.AddWithValue("$key", key);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Set last, so later calls return early only after a complete load and sweep.
        Volatile.Write(ref _historySetAsideLoaded, 1);
    }

    /// <summary>
    /// Cuts by UTF-16 code units. For example, "abcdef" with maximum 4 gives "abcd", and a value at
    /// or under the maximum is returned unchanged.
    /// </summary>
    private static string TruncateSetAsideReason(string value, int maximum)
    {
        return value.Length <= maximum ? value : value[..maximum];
    }

    /// <summary>
    /// Returns true when the journal holds any order command for this key whose transport state is
    /// pending, dispatching or ack_uncertain. Because it runs on the caller's transaction, it also
    /// sees journal rows that transaction has not yet committed.
    /// </summary>
    private static async Task<bool> HasUnsyncedOrderCommandsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal
                WHERE business_id = $businessId
                  AND node_id = $nodeId
                  AND aggregate_type = 'order'
                  AND aggregate_id = $orderStableSyncId
                  AND transport_state IN ('pending', 'dispatching', 'ack_uncertain'));
            """;
        // The three key parameters named in the query are bound from the order key.
        AddKeyParameters(command, key);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SELECT EXISTS yields 0 or 1, and it is compared as a long.
        return Convert.ToInt64(value, CultureInfo.InvariantCulture) == 1L;
    }

    /// <summary>
    /// Maps payment stable sync id to the stored captured amount as text, or null when the column
    /// is NULL. Rows whose source_kind is local-operation are excluded. If an id appears twice, the
    /// later row read overwrites the earlier one.
    /// </summary>
    private static async Task<Dictionary<string, string?>> ReadCloudPaymentCapturesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // In the $$ raw string, double braces interpolate the row cap, and single-dollar names
        // such as $businessId stay literal as SQL parameters. The cap uses integer division of
        // MaximumHistorySetAsideRows by 8.
        command.CommandText = $$"""
            SELECT payment_stable_sync_id, captured_amount
            FROM hybrid_edge_local_current_order_payment_ledger
            WHERE business_id = $businessId AND node_id = $nodeId
              AND order_stable_sync_id = $orderStableSyncId
              AND source_kind <> 'local-operation'
            ORDER BY payment_stable_sync_id
            LIMIT {{MaximumHistorySetAsideRows / 8}};
            """;
        AddKeyParameters(command, key);
        var captures = new Dictionary<string, string?>(StringComparer.Ordinal);
        await using var reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            captures[reader.GetString(0)] = reader.IsDBNull(1) ? null : reader.GetString(1);
        }

        return captures;
    }

    private static async Task RecordSupersedeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderHistoryBatch entry,
        long fromRevision,
        IReadOnlyDictionary<string, string?> before,
        int replaced,
        CancellationToken cancellationToken)
    {
        // The supersede audit carries the deterministic before/after captured-value
        // facts per payment stable sync id (capped, id-sorted).
        var paymentFacts = new JsonArray();
        // A default (uninitialized) PaymentLedger counts as no payments. For duplicate ids, the
        // first fact in ledger order supplies the after value.
        var after = entry.PaymentLedger.IsDefault
            ? new Dictionary<string, decimal?>(StringComparer.Ordinal)
            : entry.PaymentLedger.GroupBy(fact => fact.PaymentStableSyncId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().Captured, StringComparer.Ordinal);
        // Ids from both sides are merged, sorted ordinally and capped at the same
        // MaximumHistorySetAsideRows / 8 limit as the capture read. This gives the audit a fixed
        // order for the same inputs.
        foreach (var id in before.Keys.Union(after.Keys, StringComparer.Ordinal)
                     .Order(StringComparer.Ordinal).Take(MaximumHistorySetAsideRows / 8))
        {
            string? previous;
            decimal? current;
            // For example, before {a: "5.00"} and after {b: 3} produce two entries. Entry a has
            // capturedBefore "5.00" and capturedAfter null, and entry b has capturedBefore null
            // and capturedAfter "3".
            paymentFacts.Add(new JsonObject
            {
                ["payment"] = id,
                ["capturedBefore"] = before.TryGetValue(id, out previous) ? previous : null,
                ["capturedAfter"] = after.TryGetValue(id, out current) && current.HasValue
                    ? current.Value.ToString(CultureInfo.InvariantCulture)
                    : null,
            });
        }

        // The audit records the revision jump, the source watermark and the count of replaced
        // facts passed in by the caller.
        var record = new JsonObject
        {
            ["atUtc"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            ["fromRevision"] = fromRevision,
            ["toRevision"] = entry.LogicalCanonicalRevision,
            ["sourceWatermark"] = entry.SourceWatermark,
            ["replacedFacts"] = replaced,
            ["payments"] = paymentFacts,
        };
        await using var audit = connection.CreateCommand();
        audit.Transaction = transaction;
        // This is an upsert, so a second supersede of the same order to the same target revision
        // replaces the earlier audit instead of failing.
        audit.CommandText = """
            INSERT INTO local_node_metadata (key, value, updated_at_utc)
            VALUES ($key, $value, $now)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at_utc = excluded.updated_at_utc;
            """;
        // The key is the supersede prefix followed by business, node, order and target revision
        // joined by colons, all formatted with the invariant culture.
        audit.Parameters.AddWithValue(
            "$key",
            SupersedeRecordKeyPrefix
            + entry.Key.BusinessId.ToString(CultureInfo.InvariantCulture) + ":"
            + entry.Key.NodeId + ":" + entry.Key.OrderStableSyncId + ":"
            + entry.LogicalCanonicalRevision.ToString(CultureInfo.InvariantCulture));
        audit.Parameters.AddWithValue("$value", record.ToJsonString());
        audit.Parameters.AddWithValue("$now", FormatUtc(DateTimeOffset.UtcNow));
        await audit.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs caller-supplied SQL on the caller's transaction and binds only $key (the grant key) and
    /// $now, so the SQL must not name any other parameter.
    /// </summary>
    private static async Task ExecuteSupersedeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        string grantKey,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$key", grantKey);
        command.Parameters.AddWithValue("$now", FormatUtc(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Validates the write up front, so an invalid write throws here before any side-effect object
    /// exists. The returned object holds this store and the write.
    /// </summary>
    public IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1 CreateApplyAcceptedLocalCurrentTransactionalSideEffectV1(
        LocalCurrentOrderAcceptedWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        ValidateAcceptedWrite(write);
        return new LocalAcceptedSideEffectV1(this, write);
    }

    /// <summary>
    /// Runs inside the caller's transaction. It checks the write again, checks that the context
    /// matches it, then passes the context's operation id, creation time and exact-duplicate flag
    /// to the core apply as a binding.
    /// </summary>
    private async ValueTask ApplyAcceptedLocalCurrentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeLocalCurrentOrderWriteContextV1 context,
        LocalCurrentOrderAcceptedWrite write,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(context);
        // Rejects a transaction opened on a different connection, because commands created here
        // would otherwise run against one connection while the transaction belongs to another.
        if (!ReferenceEquals(transaction.Connection, connection))
        {
            throw new ArgumentException("The local current-order transaction belongs to another connection.", nameof(transaction));
        }
        ValidateAcceptedWrite(write);
        ValidateLocalWriteContext(context, write);
        await ApplyAcceptedCoreAsync(
            connection,
            transaction,
            new LocalCurrentOrderOperationBinding(
                context.OperationId,
                context.CreatedAtUtc,
                context.IsExactDuplicate),
            write,
            cancellationToken).ConfigureAwait(false);
    }

    private static void ValidateLocalWriteContext(
        HybridEdgeLocalCurrentOrderWriteContextV1 context,
        LocalCurrentOrderAcceptedWrite write)
    {
        var key = new LocalCurrentOrderKey(context.BusinessId, context.NodeId, context.OrderStableSyncId);
        ValidateKey(key);
        // The context must name the same order key and expect the write's previous revision. Its
        // operation and receipt ids must be bounded, its local sequence must lie between 1 and
        // long.MaxValue minus 1, and its creation time must be UTC. Any mismatch throws.
        if (!Equals(key, write.Key) ||
            context.ExpectedRevision != write.PreviousRevision ||
            !IsBounded(context.OperationId, MaximumHistoryCursorLength) ||
            !IsBounded(context.ReceiptId, MaximumHistoryCursorLength) ||
            context.LocalSequence <= 0 ||
            context.LocalSequence == long.MaxValue ||
            !IsUtc(context.CreatedAtUtc))
        {
            throw InvalidCurrentRow("The source-agnostic local current-order context is not bound to the accepted write.", null);
        }
    }

    /// <summary>
    /// Opens its own connection and reads with no transaction, so the read sees only committed
    /// policy rows.
    /// </summary>
    public async Task<LocalCurrentOrderPaymentPolicyReadResult> ReadPaymentPolicyAsync(
        int businessId,
        string nodeId,
        string paymentTypeStableSyncId,
        long? requiredRevision = null,
        CancellationToken cancellationToken = default)
    {
        ValidatePolicyKey(businessId, nodeId, paymentTypeStableSyncId);
        await using var connection =
            await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await ReadPaymentPolicyCoreAsync(
            connection,
            null,
            businessId,
            nodeId,
            paymentTypeStableSyncId,
            requiredRevision,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// This overload is not async, so null, connection-mismatch and key-validation errors are
    /// thrown directly to the caller instead of being placed in the returned task.
    /// </summary>
    public Task<LocalCurrentOrderPaymentPolicyReadResult> ReadPaymentPolicyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string paymentTypeStableSyncId,
        long? requiredRevision = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        if (!ReferenceEquals(transaction.Connection, connection))
        {
            throw new ArgumentException("The local current-order transaction belongs to another connection.", nameof(transaction));
        }
        ValidatePolicyKey(businessId, nodeId, paymentTypeStableSyncId);
        return ReadPaymentPolicyCoreAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            paymentTypeStableSyncId,
            requiredRevision,
            cancellationToken);
    }

    private static async Task<LocalCurrentOrderPaymentPolicyReadResult>
        ReadPaymentPolicyCoreAsync(
            SqliteConnection connection,
            SqliteTransaction? transaction,
            int businessId,
            string nodeId,
            string paymentTypeStableSyncId,
            long? requiredRevision,
            CancellationToken cancellationToken)
    {
        // A null required revision skips the revision check. A negative value or long.MaxValue is
        // rejected.
        if (requiredRevision is < 0 or long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(requiredRevision));
        }

        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT logical_canonical_revision, source_kind,
                       source_generation_id, source_payload_sha256, fact_state,
                       pos_module_enabled, allow_dine_in, allow_take_away,
                       allow_delivery, kitchen_module_enabled,
                       delivery_module_enabled, business_currency_code,
                       default_tax_percentage, tax_included_in_prices,
                       stock_module_enabled, snapshot_sha256, payment_type_name,
                       payment_type_active, tender_category, collection_mode,
                       minimum_amount, maximum_amount, allows_partial_payment,
                       requires_approval, commission_rate,
                       fixed_commission_amount, print_receipt,
                       affects_cash_drawer, is_revenue_center_restricted,
                       allowed_revenue_center_ids_json, required_value_ledger_kind,
                       updated_at_utc, source_issued_at_utc
                FROM hybrid_edge_local_current_payment_policies
                WHERE business_id = $businessId
                  AND node_id = $nodeId
                  AND payment_type_stable_sync_id = $paymentTypeStableSyncId
                LIMIT 1;
                """;
            AddParameter(command, "$businessId", businessId);
            AddParameter(command, "$nodeId", nodeId);
            AddParameter(command, "$paymentTypeStableSyncId", paymentTypeStableSyncId);
            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                // No row for the business, node and payment type gives Missing, with no revision.
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    return LocalCurrentOrderPaymentPolicyReadResult.Missing(
                        businessId,
                        nodeId,
                        paymentTypeStableSyncId,
                        null);
                }

                var revision = reader.GetInt64(0);
                var sourceKind = reader.GetString(1);
                var sourceGeneration = ReadNullableString(reader, 2);
                var sourceDigest = ReadNullableString(reader, 3);
                // fact_state must equal 1. This is checked before the revision match, so an
                // unknown fact reports that reason even when the revisions agree.
                if (reader.GetInt32(4) != 1)
                {
                    return LocalCurrentOrderPaymentPolicyReadResult.Stale(
                        businessId,
                        nodeId,
                        paymentTypeStableSyncId,
                        revision,
                        "The local payment policy fact is explicitly unknown.");
                }
                // For example, requiredRevision 5 against a stored revision of 6 returns Stale
                // carrying revision 6.
                if (requiredRevision is { } expected && expected != revision)
                {
                    return LocalCurrentOrderPaymentPolicyReadResult.Stale(
                        businessId,
                        nodeId,
                        paymentTypeStableSyncId,
                        revision,
                        "The local payment policy revision does not match the requested revision.");
                }

                ImmutableArray<string> revenueCenterIds;
                try
                {
                    // Column 29 must hold a JSON string array. A JSON null deserializes to a
                    // default ImmutableArray and is rejected, and an empty array is accepted.
                    var values = JsonSerializer.Deserialize<ImmutableArray<string>>(reader.GetString(29));
                    if (values.IsDefault)
                    {
                        throw InvalidCurrentRow("The local payment policy revenue-center facts are invalid.", null);
                    }
                    revenueCenterIds = values;
                }
                catch (JsonException exception)
                {
                    throw InvalidCurrentRow(
                        "The local payment policy revenue-center facts are invalid.",
                        exception);
                }

                // Columns 5 through 14 map in order onto the business policy, with integer flags
                // read as true only when equal to 1. The last argument is always false.
                var businessPolicy = new PosKernelBusinessPolicy(
                    reader.GetInt32(5) == 1,
                    reader.GetInt32(6) == 1,
                    reader.GetInt32(7) == 1,
                    reader.GetInt32(8) == 1,
                    reader.GetInt32(9) == 1,
                    reader.GetInt32(10) == 1,
                    reader.GetString(11),
                    ParseDecimal(reader.GetString(12), "policy.default_tax_percentage"),
                    reader.GetInt32(13) == 1,
                    reader.GetInt32(14) == 1,
                    false);
                // The snapshot digest in column 15 comes first, and the payment type id is taken
                // from the argument, not the row. Columns 16 through 30 follow in order, with
                // decimals parsed from text and enums checked by ParseEnum.
                var paymentPolicy = new PosPaymentTypePolicySnapshot(
                    reader.GetString(15),
                    paymentTypeStableSyncId,
                    reader.GetString(16),
                    reader.GetInt32(17) == 1,
                    ParseEnum<PosPaymentTenderCategory>(reader.GetInt32(18), "policy.tender_category"),
                    ParseEnum<PosPaymentCollectionMode>(reader.GetInt32(19), "policy.collection_mode"),
                    ParseDecimal(reader.GetString(20), "policy.minimum_amount"),
                    ParseDecimal(reader.GetString(21), "policy.maximum_amount"),
                    reader.GetInt32(22) == 1,
                    reader.GetInt32(23) == 1,
                    ParseDecimal(reader.GetString(24), "policy.commission_rate"),
                    ParseDecimal(reader.GetString(25), "policy.fixed_commission_amount"),
                    reader.GetInt32(26) == 1,
                    reader.GetInt32(27) == 1,
                    reader.GetInt32(28) == 1,
                    revenueCenterIds,
                    ParseEnum<PosPaymentValueLedgerKind>(
                        reader.GetInt32(30),
                        "policy.required_value_ledger_kind"));
                // A NULL source issue time stays null, and otherwise the text is parsed as a
                // timestamp.
                DateTimeOffset? sourceIssuedAt = reader.IsDBNull(32)
                    ? null
                    : ParseTimestamp(reader.GetString(32), "policy.source_issued_at_utc");
                var fact = new LocalCurrentOrderPaymentPolicyFact(
                    businessId,
                    nodeId,
                    paymentTypeStableSyncId,
                    revision,
                    sourceKind,
                    sourceGeneration,
                    sourceDigest,
                    businessPolicy,
                    paymentPolicy,
                    sourceIssuedAt);
                // The assembled fact is validated before it is returned, so a row that reads
                // cleanly can still throw here.
                ValidatePaymentPolicyFact(fact);
                return LocalCurrentOrderPaymentPolicyReadResult.Available(fact);
            }
        }
    }

    /// <summary>
    /// Applies individual facts with a null snapshot source, so none of the source-consistency
    /// checks that ApplyPaymentPolicySnapshotAsync performs happen here.
    /// </summary>
    public Task ApplyPaymentPolicyFactsAsync(
        IReadOnlyList<LocalCurrentOrderPaymentPolicyFact> facts,
        CancellationToken cancellationToken = default) =>
        ApplyPaymentPolicyCoreAsync(facts, null, cancellationToken);

    public Task<int> ApplyPaymentPolicySnapshotAsync(
        LocalCurrentOrderPaymentPolicySnapshotSource source,
        IReadOnlyList<LocalCurrentOrderPaymentPolicyFact> facts,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(facts);
        // The source needs a positive business id, a bounded node id, a generation id of at most
        // 256 characters, a SHA-256 digest and an issue time no earlier than the Unix epoch. Every
        // fact must match the source on business, node, generation, digest and issue time. An
        // empty facts list passes these checks.
        if (source.BusinessId <= 0 ||
            !IsBounded(source.NodeId, MaximumHistoryCursorLength) ||
            !IsBounded(source.SourceGenerationId, 256) ||
            !IsSha256(source.SourcePayloadSha256) ||
            source.SourceIssuedAtUtc < DateTimeOffset.UnixEpoch ||
            facts.Any(fact => fact is null ||
                fact.BusinessId != source.BusinessId ||
                !string.Equals(fact.NodeId, source.NodeId, StringComparison.Ordinal) ||
                !string.Equals(fact.SourceGenerationId, source.SourceGenerationId, StringComparison.Ordinal) ||
                !string.Equals(fact.SourcePayloadSha256, source.SourcePayloadSha256, StringComparison.Ordinal) ||
                fact.SourceIssuedAtUtc != source.SourceIssuedAtUtc))
        {
            throw InvalidCurrentRow("The local payment-policy snapshot is inconsistent.", null);
        }

        return ApplyPaymentPolicyCoreAsync(facts, source, cancellationToken);
    }
}

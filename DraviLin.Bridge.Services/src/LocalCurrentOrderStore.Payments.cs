/*
 * Pages payment history and repairs refund projections for the local current-order store, all
 * against SQLite. ReadPaymentPageOrderCoreAsync reads one stored per-order payment document. For
 * keys that IsPredecessorGuid accepts, it checks the command journal for local payment commands at
 * or past that document's revision and, if any exist, merges exact local payment and refund facts
 * over the stored rows. Refund repair runs in two steps. ReadPendingPaymentRefundProjectionsAsync
 * lists acknowledged refunds that the order rows have not yet absorbed.
 * RepairPaymentRefundProjectionAsync then re-verifies each candidate inside a writer-queue
 * transaction, builds the write with CreatePaymentRefundWrite, applies it and appends a
 * reconciliation event before committing.
 */
using System.Data.Common;
#pragma warning disable CS8073, CS1702, CS1718, MA0038, MA0136
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.Shared;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore,
    ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Returns the rows to show for one order and the stored revision they came from; Baseline
    /// stays -1 when no stored row exists.
    /// </summary>
    async Task<(IReadOnlyList<JsonObject> Rows, long Baseline)> ReadPaymentPageOrderCoreAsync(
        SqliteConnection connection, SqliteTransaction tx, int businessId, string nodeId,
        string key, CancellationToken ct)
    {
        // With -1 as $revision, the journal check further down matches a listed command at any
        // expected version.
        long baseline = -1;
        JsonArray cloud = new();
        var read = PaymentPageCommand(connection, tx, businessId, nodeId,
            "SELECT revision,document FROM local_payment_history_orders WHERE business_id=$b AND node_id=$n AND order_key=$key;");
        await using (read.ConfigureAwait(false))
        {
            read.Parameters.AddWithValue("$key", key);
            await using var reader = await read.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                baseline = reader.GetInt64(0);
                cloud = JsonNode.Parse(reader.GetString(1))!.AsArray();
            }
        }
        // Keys that IsPredecessorGuid rejects get the stored rows unchanged, with no journal
        // check.
        if (!IsPredecessorGuid(key))
            return (cloud.OfType<JsonObject>().ToArray(), baseline);
        var newer = PaymentPageCommand(connection, tx, businessId, nodeId,
            """
SELECT EXISTS(SELECT 1 FROM hybrid_edge_command_v2_journal
    WHERE business_id=$b AND node_id=$n AND aggregate_type='order' AND aggregate_id=$key
      AND expected_aggregate_version >= $revision
      AND command_type IN ('payment.manual-created','payment.cash-created','payment.reversed',
                           'payment.refunded','order.refunded')
      AND transport_state IN ('pending','dispatching','ack_uncertain','acked'));
""");
        await using (newer.ConfigureAwait(false))
        {
            newer.Parameters.AddWithValue("$key", key);
            newer.Parameters.AddWithValue("$revision", baseline);
            // EXISTS yields 0 or 1. Zero means no pending, dispatching, uncertain or acked payment
            // or refund command sits at or after the baseline, so the stored document is taken as
            // current.
            if (Convert.ToInt32(await newer.ExecuteScalarAsync(ct).ConfigureAwait(false)) == 0)
                return (cloud.OfType<JsonObject>().ToArray(), baseline);
            // Missing exact facts throw here rather than fall back to the stored rows, which the
            // journal has just shown may be stale.
            var exact = await ReadExactPaymentHistoryCoreAsync(connection, tx,
                CreateKey(businessId, nodeId, key), true, ct, false).ConfigureAwait(false)
                ?? throw new InvalidDataException("Local payment history facts are unavailable.");
            if (exact.RefundPayments is null)
                throw new InvalidDataException("Local refund history facts are unavailable.");
            var output = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
            // Only stored rows with a negative amount are seeded into the result. Positive stored
            // rows survive only where an exact payment or refund row matches them below.
            foreach (var row in cloud.OfType<JsonObject>().Where(r => r["amount"]!.GetValue<decimal>() < 0))
                output[PaymentPageRowKey(row)] = row;
            foreach (var row in exact.Payments.Concat(exact.RefundPayments).OfType<JsonObject>())
            {
                // A stored row matches by identity key or by a positive cloud id. Its clone keeps
                // stored-only fields, and every field of the exact row then overwrites the clone.
                // With no match, the exact row's fields go into an empty object.
                var clone = cloud.OfType<JsonObject>().FirstOrDefault(c =>
                    PaymentPageRowKey(c) == PaymentPageRowKey(row) ||
                    row["id"]?.GetValue<int>() is > 0 and var id && c["id"]?.GetValue<int>() == id)
                    ?.DeepClone().AsObject() ?? new JsonObject();
                foreach (var kvp in row)
                    clone[kvp.Key] = kvp.Value?.DeepClone();
                // The entry is keyed by the merged row. A merged row that gains a
                // sourceOperationId is keyed "operation:…" even if its stored twin was keyed
                // "cloud:…".
                output[PaymentPageRowKey(clone)] = clone;
            }
            return (output.Values.ToArray(), baseline);
        }
    }

    /// <summary>
    /// Double-checked gate. The unlocked check skips the semaphore once setup has run, and the
    /// second check stops a caller that waited from running EnsureAsync again.
    /// </summary>
    async Task EnsurePaymentPageSchemaAsync(SqliteConnection connection, CancellationToken ct)
    {
        if (_paymentPageSchemaReady) return;
        await _paymentPageSchemaGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_paymentPageSchemaReady) return;
            await LocalPaymentHistorySchema.EnsureAsync(connection, ct).ConfigureAwait(false);
            // The flag is set only after EnsureAsync returns. If it throws, the flag stays false
            // and the next call retries.
            _paymentPageSchemaReady = true;
        }
        finally
        {
            _paymentPageSchemaGate.Release();
        }
    }

    internal async Task<string?> ReadPaymentPageCursorAsync(int businessId, string nodeId,
        CancellationToken ct)
    {
        _ = CreateKey(businessId, nodeId, Guid.Empty.ToString("D"));
        await using var connection = await _database.OpenConnectionAsync(ct).ConfigureAwait(false);
        await EnsurePaymentPageSchemaAsync(connection, ct).ConfigureAwait(false);
        // No transaction is passed, so this read runs on its own connection outside any write.
        var command = PaymentPageCommand(connection, null, businessId, nodeId,
            "SELECT cursor FROM local_payment_history_cursor WHERE business_id=$b AND node_id=$n;");
        await using (command.ConfigureAwait(false))
            return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
    }

    /// <summary>
    /// The caller owns and disposes the command. $b and $n are always bound, so the SQL must name
    /// them with those placeholders. A null tx leaves the command outside any transaction.
    /// </summary>
    static SqliteCommand PaymentPageCommand(SqliteConnection connection, SqliteTransaction? tx,
        int businessId, string nodeId, string sql)
    {
        var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$b", businessId);
        command.Parameters.AddWithValue("$n", nodeId);
        return command;
    }

    /// <summary>
    /// Works on a deep copy, so removing orderVersion leaves the caller's rows untouched.
    /// </summary>
    static JsonArray PaymentPageDisplay(JsonArray rows)
    {
        var display = rows.DeepClone().AsArray();
        foreach (var row in display.OfType<JsonObject>())
            row.Remove("orderVersion");
        return display;
    }

    /// <summary>
    /// A non-empty sourceOperationId takes precedence over id. A positive id is zero-padded to
    /// twelve digits, for example 42 becomes "cloud:000000000042". A row with neither throws.
    /// </summary>
    static string PaymentPageRowKey(JsonObject row)
    {
        var operationId = row["sourceOperationId"]?.GetValue<string>();
        if (operationId is { Length: > 0 })
            return "operation:" + operationId;
        if (row["id"]?.GetValue<int>() is int id && id > 0)
            return "cloud:" + id.ToString("D12", CultureInfo.InvariantCulture);
        throw new InvalidDataException("Payment row has no identity.");
    }

    static long PaymentPageRowTicks(JsonObject row)
    {
        // A missing or null paymentDate throws rather than yielding a default.
        var paymentDate = row["paymentDate"]?.GetValue<string>()
            ?? throw new InvalidDataException("Payment row has no date.");
        // A string without an offset is read as UTC, and one with an offset is converted, so the
        // ticks are always UTC.
        return DateTimeOffset.Parse(paymentDate, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal).UtcTicks;
    }

    /// <summary>
    /// Finds acknowledged payment.refunded commands whose expected version still equals the order's
    /// current revision, meaning the refund is acked but not yet applied to the row. Returns at
    /// most the 16 newest by local sequence, each with the revision it expects as Previous.
    /// </summary>
    internal async Task<IReadOnlyList<(LocalCurrentOrderKey Key, string OperationId, long Previous)>>
        ReadPendingPaymentRefundProjectionsAsync(CancellationToken cancellationToken)
    {
        // Without an overlay store no repair is possible, so nothing is listed.
        if (_aggregateOverlays is null) return Array.Empty<(LocalCurrentOrderKey, string, long)>();
        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT o.business_id, o.node_id, o.order_stable_sync_id, j.operation_id, o.revision
FROM hybrid_edge_local_current_orders o
JOIN hybrid_edge_command_v2_journal j
  ON j.business_id = o.business_id AND j.node_id = o.node_id
 AND j.aggregate_type = 'order' AND j.aggregate_id = o.order_stable_sync_id
 AND j.expected_aggregate_version = o.revision
WHERE o.is_invalidated = 0 AND j.command_type = 'payment.refunded'
  AND j.transport_state = 'acked'
ORDER BY j.local_sequence DESC LIMIT 16;
""";
        var candidates = new List<(LocalCurrentOrderKey, string, long)>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            candidates.Add((new(reader.GetInt32(0), reader.GetString(1), reader.GetString(2)),
                reader.GetString(3), reader.GetInt64(4)));
        return candidates;
    }

    /// <summary>
    /// Returns false when there is no overlay store, or when the order header is missing,
    /// invalidated or no longer at Previous. Returns true after committing the write. Throws when
    /// the stored overlay disagrees with its acked command.
    /// </summary>
    internal async Task<bool> RepairPaymentRefundProjectionAsync(
        LocalCurrentOrderKey key, string operationId, long previous, CancellationToken cancellationToken)
    {
        if (_aggregateOverlays is null) return false;
        LocalCurrentOrderStore.Header? predecessor = null;
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>? chain = null;
        IReadOnlyDictionary<string, string>? canonicalPaymentAliases = null;
        LocalCurrentOrderAcceptedWrite? write = null;
        LocalNodeRealtimeEvent payload = null!;
        // The background writer slot serializes this with other writers. A non-deferred
        // transaction takes the write lock at BEGIN, so the header read and the write see the same
        // state.
        using (await _database.WriterQueue.AcquireBackgroundAsync(cancellationToken).ConfigureAwait(false))
        {
            await using var connection = await _database.OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction(deferred: false);
            predecessor = await ReadHeaderAsync(connection, transaction, key,
                cancellationToken).ConfigureAwait(false);
            // The revision check keeps repair idempotent: once applied, the revision moves past
            // Previous and a repeat returns false.
            if (predecessor is null || predecessor.IsInvalidated || predecessor.Revision != previous)
                return false;
            chain = await _aggregateOverlays.ReadActiveChainAsync(connection, transaction, key.BusinessId,
                key.NodeId, "order", key.OrderStableSyncId, cancellationToken,
                includeCanonicalized: true, includeCorrectedStockHistory: false,
                exactOperationId: operationId).ConfigureAwait(false);
            // Single throws if the chain holds no entry, or more than one, for this operation.
            var entry = chain.Single(value => value.OperationId == operationId);
            var accepted = await _aggregateOverlays
                .ReadExactCurrentTerminalAckedProtectedCommandInTransactionAsync(
                    connection, transaction, entry, cancellationToken).ConfigureAwait(false);
            var overlay = HybridEdgePosPaymentRefundOverlayV1.Parse(
                entry.GetCanonicalPayloadJsonUtf8());
            // All four must hold: the entry is a refund, the overlay's command hash matches the
            // acked command, its kernel hash matches the entry's result, and it starts from
            // Previous.
            if (entry.CommandType != "payment.refunded" ||
                overlay.CommandSha256 !=
                    accepted.Command.ComputeCanonicalSha256() ||
                overlay.KernelResultSha256 != entry.ResultSha256 ||
                overlay.PreviousVersion != previous)
                throw InvalidCurrentRow("The refund projection repair differs from its acknowledged command.");
            // The order is read at Previous with operational context. CreatePaymentRefundWrite
            // re-checks that revision against the overlay.
            var current = await ReadCoreAsync(connection, transaction, key, previous,
                cancellationToken, includeOperationalContext: true).ConfigureAwait(false);
            canonicalPaymentAliases = await ReadCanonicalPaymentAliasesAsync(
                connection, transaction, current, cancellationToken).ConfigureAwait(false);
            write = CreatePaymentRefundWrite(
                current, overlay, accepted.Command.IdempotencyKey, canonicalPaymentAliases);
            await ApplyAcceptedCoreAsync(connection, transaction,
                new LocalCurrentOrderOperationBinding(operationId, accepted.Command.CreatedAtUtc, false),
                write, cancellationToken).ConfigureAwait(false);
            // The event id depends only on the operation, so a retried repair of the same refund
            // produces the same id.
            var eventId = "local:payment-refund-projection:" + operationId;
            payload = new LocalNodeRealtimeEvent("order", "order",
                key.OrderStableSyncId, eventId, key.BusinessId, null, key.NodeId,
                null, null, "order.updated", overlay.ResultingVersion.ToString(CultureInfo.InvariantCulture),
                0, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch, 0);
            var persisted = await LocalNodeDurableEventStore.AppendReconciliationAsync(
                connection, transaction, eventId, payload, overlay.KernelResultSha256,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Publishing happens only after commit and only when the durable store reports
            // ShouldPublish.
            if (persisted.ShouldPublish) _events?.Publish(persisted.Event);
            return true;
        }
    }

    /// <summary>
    /// Builds the accepted write for one refund. Every rule is checked before anything is built,
    /// and any mismatch throws.
    /// </summary>
    internal static LocalCurrentOrderAcceptedWrite CreatePaymentRefundWrite(
        LocalCurrentOrderReadResult current, HybridEdgePosPaymentRefundOverlayV1 overlay,
        string idempotencyKey,
        IReadOnlyDictionary<string, string>? canonicalPaymentAliases = null)
    {
        // The predecessor must be available, not migrating, at the overlay's previous version with
        // matching order and currency. Both ledgers must be known and loaded, and no refund may
        // already carry this operation id.
        if (!current.IsAvailable || current.MigrationPending || current.Current is not { } before ||
            before.Revision != overlay.PreviousVersion ||
            before.OrderStableSyncId != overlay.OrderStableSyncId ||
            before.CurrencyCode != overlay.CurrencyCode ||
            current.PaymentLedgerState != LocalCurrentOrderFactState.Known ||
            current.RefundLedgerState != LocalCurrentOrderFactState.Known ||
            current.PaymentLedger.IsDefault || current.RefundLedger.IsDefault ||
            current.RefundLedger.Any(value => value.SourceOperationId == overlay.OperationId))
            throw InvalidCurrentRow("The payment refund requires its exact local predecessor and ledger.");
        // An alias entry for the payment source id lets a payment recorded under its canonical
        // stable id still be found.
        var historicalEntry = canonicalPaymentAliases?.TryGetValue(
            overlay.PaymentSourceOperationId, out var delegated) == true
            ? delegated : null;
        // Single throws unless exactly one payment matches by source operation id, by stable id,
        // or by alias.
        var payment = current.PaymentLedger.Single(value =>
            value.SourceOperationId == overlay.PaymentSourceOperationId ||
            value.PaymentStableSyncId == overlay.PaymentSourceOperationId ||
            historicalEntry is not null && value.PaymentStableSyncId == historicalEntry);
        // Uncaptured payments count as 0. With captures of 30 and 20, OrderLedgerCaptured must be
        // 50, and prior refunds must sum to OrderLedgerReturnedBefore.
        if (payment.Captured != overlay.CapturedAmount ||
            payment.CurrencyCode != overlay.CurrencyCode ||
            current.PaymentLedger.Sum(value => value.Captured ?? 0) !=
                overlay.OrderLedgerCaptured ||
            current.RefundLedger.Sum(value => value.Amount) !=
                overlay.OrderLedgerReturnedBefore)
            throw InvalidCurrentRow("The payment refund differs from its accepted local ledger.");
        var operationId = overlay.OperationId;
        // The allocation id joins operation and payment, for example "op7:pay3". The whole refund
        // amount is allocated to that one payment.
        var allocation = new LocalCurrentOrderRefundPaymentAllocationFact(
            operationId + ":" + payment.PaymentStableSyncId, operationId,
            payment.PaymentStableSyncId, overlay.RefundAmount, overlay.OccurredAtUtc,
            "local-operation", operationId, null, overlay.KernelResultSha256);
        var refund = new LocalCurrentOrderRefundLedgerFact(operationId, operationId,
            overlay.PaymentSourceOperationId, overlay.RefundAmount,
            overlay.CurrencyCode, "Completed", overlay.OccurredAtUtc, overlay.Reason,
            idempotencyKey, overlay.KernelResultSha256, "local-operation", null, null,
            LocalCurrentOrderRefundKind.Payment, new[] { allocation }.ToImmutableArray(),
            ImmutableArray<LocalCurrentOrderItemReturnFact>.Empty);
        // Only revision and status change here; all other order fields carry over from the
        // predecessor.
        var document = before with
        {
            Revision = overlay.ResultingVersion,
            Status = overlay.ResultingOrderStatus,
        };
        // For an open-order refund, the predecessor's status, final amount and amount due must
        // equal the transition's before-values, and then paid and due amounts are replaced.
        if (overlay.OpenOrderTransition is { } transition)
        {
            if (before.Status != transition.PreviousStatus ||
                before.FinalAmount != transition.FinalAmount ||
                before.AmountDue != transition.PreviousAmountDue)
                throw InvalidCurrentRow("The open-order refund does not match its local predecessor.");
            document = document with
            {
                AmountPaid = transition.AmountPaid,
                AmountDue = transition.AmountDue,
            };
        }
        var result = new LocalCurrentOrderAcceptedWrite(current.Key,
            overlay.PreviousVersion, document, overlay.KernelResultSha256,
            RefundLedger: new[] { refund }.ToImmutableArray());
        // Checked once more after building, so ValidateAcceptedWrite's rules also gate a write
        // that passed the checks above.
        ValidateAcceptedWrite(result);
        return result;
    }

    internal async Task<HybridEdgePosLocalPaymentSourceEvidenceV1> ReadLocalPaymentSourceAsync(
        LocalCurrentOrderKey key, string sourceOperationId, long expectedRevision,
        PosPaymentPolicyPayloadV1 policy, string expectedPaymentType,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // A deferred transaction keeps the inner reads on one snapshot. It is committed because
        // nothing is written.
        await using var transaction = connection.BeginTransaction(deferred: true);
        var source = await ReadLocalPaymentSourceAsync(
            connection, transaction, key, sourceOperationId,
            expectedRevision, policy, expectedPaymentType, cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return source;
    }
}

/*
 * Reads per-order cloud-copy facts from SQLite, decides during history apply whether an incoming
 * cloud history entry should wait behind local bill work still in the command journal, and stores
 * or clears cloud delivery facts and discount-ledger slices as JSON rows in local_node_metadata.
 * The public fact readers open their own connection and one deferred transaction. The deferral and
 * sidecar helpers run on the connection and transaction their caller passes in, so their reads and
 * writes join that caller's transaction. Deferral start times live in the in-memory
 * _localWorkDeferrals map keyed by order, with a separate counter that every add and successful
 * removal keeps in step.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Serilog;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore, ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Returns Missing when no header row exists. Otherwise LogicalRevision uses the history
    /// metadata's logical canonical revision, falling back to the header revision when there is no
    /// metadata or it yields no value.
    /// </summary>
    internal async Task<LocalCurrentOrderCloudCopyFactV1> ReadCloudCopyFactAsync(
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        ValidateKey(key);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Header and history metadata are read inside one transaction so both come from the same
        // view of the database. The transaction is never committed; it only reads, so disposing it
        // loses nothing.
        await using var transaction = connection.BeginTransaction(deferred: true);
        var header = await ReadHeaderAsync(connection, transaction, key, cancellationToken).ConfigureAwait(false);
        if (header is null)
        {
            return LocalCurrentOrderCloudCopyFactV1.Missing;
        }

        var history = await ReadHistoryMetadataAsync(connection, transaction, key, cancellationToken)
            .ConfigureAwait(false);
        // Terminal needs a non-null status that is listed in TerminalOrderStatuses. CloudSourced
        // is computed even when history is null, passing a null source kind.
        return new LocalCurrentOrderCloudCopyFactV1(
            Exists: true,
            Invalidated: header.IsInvalidated,
            LogicalRevision: history?.LogicalCanonicalRevision ?? header.Revision,
            CloudSourced: IsCompleteHistorySourceKind(history?.SourceKind),
            Terminal: header.Status is not null && TerminalOrderStatuses.Contains(header.Status));
    }

    // Batch fact read: every key is read on the SAME connection and in ONE read
    // transaction, so a burst of n candidate keys costs one acquisition, not n.
    internal async Task<IReadOnlyList<LocalCurrentOrderCloudCopyFactV1>> ReadCloudCopyFactsAsync(
        IReadOnlyList<LocalCurrentOrderKey> keys,
        CancellationToken cancellationToken)
    {
        // The result array is positional: facts[i] always answers keys[i], and a duplicate key is
        // simply read twice.
        ArgumentNullException.ThrowIfNull(keys);
        var facts = new LocalCurrentOrderCloudCopyFactV1[keys.Count];
        // An empty key list returns an empty array without opening a connection.
        if (keys.Count == 0)
        {
            return facts;
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        for (var index = 0; index < keys.Count; index++)
        {
            // Each key is validated inside the loop, so an invalid key part-way through throws and
            // the caller gets no partial results.
            var key = ValidateKey(keys[index]);
            var header = await ReadHeaderAsync(connection, transaction, key, cancellationToken)
                .ConfigureAwait(false);
            if (header is null)
            {
                facts[index] = LocalCurrentOrderCloudCopyFactV1.Missing;
                continue;
            }

            var history = await ReadHistoryMetadataAsync(connection, transaction, key, cancellationToken)
                .ConfigureAwait(false);
            facts[index] = new LocalCurrentOrderCloudCopyFactV1(
                Exists: true,
                Invalidated: header.IsInvalidated,
                LogicalRevision: history?.LogicalCanonicalRevision ?? header.Revision,
                CloudSourced: IsCompleteHistorySourceKind(history?.SourceKind),
                Terminal: header.Status is not null && TerminalOrderStatuses.Contains(header.Status));
        }

        return facts;
    }

    /// <summary>
    /// Selects the writer queue from ForegroundHistoryApplyScope.Value: foreground when the flag is
    /// set, background otherwise. The caller member and file captured by the compiler attributes
    /// are forwarded to the queue.
    /// </summary>
    private ValueTask<LocalNodeSqliteWriterTurn> AcquireHistoryWriterTurnAsync(
        CancellationToken cancellationToken,
        [CallerMemberName] string callerMember = "",
        [CallerFilePath] string callerFile = "")
    {
        return ForegroundHistoryApplyScope.Value
            ? _database.WriterQueue.AcquireForegroundAsync(cancellationToken, callerMember, callerFile)
            : _database.WriterQueue.AcquireBackgroundAsync(cancellationToken, callerMember, callerFile);
    }

    /// <summary>
    /// The first call for a key records the current timestamp and returns true. Later calls return
    /// true only while the time since that first call is below LocalWorkDeferralBound. For example,
    /// a key first seen at T and asked again at T+d stays deferred only if d is under the bound. If
    /// the entry is removed between the failed TryAdd and the lookup, the result is false.
    /// </summary>
    private bool IsWithinLocalWorkDeferralBound(LocalCurrentOrderKey key)
    {
        var now = _timeProvider.GetTimestamp();
        if (_localWorkDeferrals.TryAdd(key, now))
        {
            // The count is kept beside the map so pruning can test the size without counting
            // entries.
            Interlocked.Increment(ref _localWorkDeferralCount);
            // Pruning runs only when a new key is added, never on repeat checks.
            PruneLocalWorkDeferrals(now);
            try
            {
                LocalWorkDeferralStarted?.Invoke(key);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException
                and not StackOverflowException
                and not AccessViolationException)
            {
                Log.Warning(ex, "A local-work deferral start handler failed. Order={Order}", key.OrderStableSyncId);
            }

            return true;
        }

        return _localWorkDeferrals.TryGetValue(key, out var startedAt)
            && _timeProvider.GetElapsedTime(startedAt, now) < LocalWorkDeferralBound;
    }

    private void RemoveLocalWorkDeferral(LocalCurrentOrderKey key)
    {
        // The count drops only when this call actually removed the entry, so two concurrent
        // removals of one key decrement it once.
        if (_localWorkDeferrals.TryRemove(key, out _))
        {
            Interlocked.Decrement(ref _localWorkDeferralCount);
        }
    }

    private void PruneLocalWorkDeferrals(long now)
    {
        // Nothing is pruned until the count exceeds MaximumLocalWorkDeferrals. Past that, only
        // entries older than LocalWorkDeferralStaleAfter are removed, so if none are stale the map
        // stays above the maximum.
        if (Volatile.Read(ref _localWorkDeferralCount) <= MaximumLocalWorkDeferrals)
        {
            return;
        }

        foreach (var (key, startedAt) in _localWorkDeferrals)
        {
            if (_timeProvider.GetElapsedTime(startedAt, now) >= LocalWorkDeferralStaleAfter)
            {
                RemoveLocalWorkDeferral(key);
            }
        }
    }

    private async Task<bool> ShouldDeferForLocalWorkAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderHistoryBatch entry,
        LocalCurrentOrderReadResult current,
        LocalCurrentOrderKey key,
        HistoryApplyTurn turn,
        HistoryEntryProgress progress,
        CancellationToken cancellationToken)
    {
        // Marks the bill-work check as done before any query. With no bill work in flight, the
        // turn's idle clock for the key is cleared and the entry is not deferred.
        progress.BillWorkChecked = true;
        if (!await HasBillWorkInFlightAsync(connection, transaction, key, cancellationToken).ConfigureAwait(false))
        {
            turn.ClearIdleClock(key);
            return false;
        }

        // When the cloud entry brings money the local ledgers lack, it is applied now rather than
        // deferred. Because of this order, the deferral clock is not started for such entries.
        if (await CarriesCloudMoneyTheBridgeLacksAsync(connection, transaction, entry, current, key, cancellationToken)
                .ConfigureAwait(false))
        {
            return false;
        }

        return IsWithinLocalWorkDeferralBound(key);
    }

    /// <summary>
    /// Returns true only when bill work is in flight, the deferral is not taken, and
    /// IsReconciledOrInFlightAsync returns false. If the cloud entry brings no missing money and
    /// the key is still within its deferral bound, the entry is deferred on the turn with both
    /// revisions and false is returned.
    /// </summary>
    private async Task<bool> AdoptsEqualRevisionOverLocalWorkAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderHistoryBatch entry,
        LocalCurrentOrderReadResult current,
        LocalCurrentOrderKey key,
        long localLogicalRevision,
        HistoryApplyTurn turn,
        HistoryEntryProgress progress,
        CancellationToken cancellationToken)
    {
        progress.BillWorkChecked = true;
        if (!await HasBillWorkInFlightAsync(connection, transaction, key, cancellationToken).ConfigureAwait(false))
        {
            turn.ClearIdleClock(key);
            return false;
        }

        // IsWithinLocalWorkDeferralBound is evaluated only when no missing cloud money was found,
        // so the clock never starts for an entry carrying such money.
        if (!await CarriesCloudMoneyTheBridgeLacksAsync(connection, transaction, entry, current, key, cancellationToken)
                .ConfigureAwait(false)
            && IsWithinLocalWorkDeferralBound(key))
        {
            turn.Defer(key, entry.LogicalCanonicalRevision, localLogicalRevision);
            progress.Deferred = true;
            return false;
        }

        return !await IsReconciledOrInFlightAsync(connection, transaction, key, string.Empty, cancellationToken, true, false)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Counts an order as having bill work when a journal row, reached either directly by aggregate
    /// or through an aggregate claim joined to the journal, is pending, dispatching or
    /// ack_uncertain and its command type is outside the excluded list. The excluded list appears
    /// in both branches and the two copies must match.
    /// </summary>
    private static async Task<bool> HasBillWorkInFlightAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT EXISTS (
                SELECT 1 FROM hybrid_edge_command_v2_journal
                WHERE business_id = $businessId
                  AND node_id = $nodeId
                  AND aggregate_type = 'order'
                  AND aggregate_id = $orderStableSyncId
                  AND transport_state IN ('pending', 'dispatching', 'ack_uncertain')
                  AND command_type NOT IN ('receipt.print-requested', 'kitchen.item-workflow', 'order.item-status-changed', 'order.items-fired', 'order.item-note-updated', 'order.note-updated', 'order.guest-count-set', 'order.customer-bound', 'delivery.lifecycle'))
            OR EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_aggregate_claims AS claim
                INNER JOIN hybrid_edge_command_v2_journal AS journal
                  ON journal.operation_id = claim.operation_id
                WHERE claim.business_id = $businessId
                  AND claim.node_id = $nodeId
                  AND claim.aggregate_type = 'order'
                  AND claim.aggregate_id = $orderStableSyncId
                  AND journal.transport_state IN ('pending', 'dispatching', 'ack_uncertain')
                  AND journal.command_type NOT IN ('receipt.print-requested', 'kitchen.item-workflow', 'order.item-status-changed', 'order.items-fired', 'order.item-note-updated', 'order.note-updated', 'order.guest-count-set', 'order.customer-bound', 'delivery.lifecycle'));
            """;
        AddKeyParameters(command, key);
        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Each EXISTS yields 0 or 1, and the OR of two yields the same; any nonzero value means
        // true.
        return Convert.ToInt64(result, CultureInfo.InvariantCulture) != 0L;
    }

    /// <summary>
    /// Returns true when the cloud entry may carry payment or refund state the local order lacks. A
    /// cloud payment or refund that matches a local one must agree on every compared field. An
    /// unmatched one is accepted only when it traces back to an operation in this node's journal.
    /// </summary>
    private static async Task<bool> CarriesCloudMoneyTheBridgeLacksAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderHistoryBatch entry,
        LocalCurrentOrderReadResult current,
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        const LocalCurrentOrderHistoryFactSet moneyHistory =
            LocalCurrentOrderHistoryFactSet.PaymentHistory | LocalCurrentOrderHistoryFactSet.RefundHistory;
        // Both history flags must be present. For example, AvailableFacts holding only
        // PaymentHistory masks to PaymentHistory, which differs from the combined set, so the
        // entry is treated as carrying unknown money.
        if ((entry.AvailableFacts & moneyHistory) != moneyHistory)
        {
            return true;
        }

        // A default local ledger is treated as empty. A default cloud ledger is skipped entirely.
        var localPayments = current.PaymentLedger.IsDefault
            ? ImmutableArray<LocalCurrentOrderPaymentLedgerFact>.Empty
            : current.PaymentLedger;
        if (!entry.PaymentLedger.IsDefault)
        {
            foreach (var payment in entry.PaymentLedger)
            {
                // Linear lookup per cloud payment; cost grows with the product of the two ledger
                // sizes.
                var localPayment = localPayments.FirstOrDefault(local => SamePaymentIdentity(local, payment));
                if (localPayment is not null)
                {
                    // A matched payment must agree on status (ordinal comparison), amount and
                    // captured flag. Any difference counts as missing money.
                    if (string.Equals(localPayment.Status, payment.Status, StringComparison.Ordinal)
                        && localPayment.Amount == payment.Amount
                        && localPayment.Captured == payment.Captured)
                    {
                        continue;
                    }

                    return true;
                }

                // A cloud payment whose own source operation is not in this node's journal still
                // gets a second chance through the canonical payment aliases below.
                if (payment.SourceOperationId is { } operationId
                    && await IsOwnJournalOperationAsync(connection, transaction, key, operationId, cancellationToken)
                        .ConfigureAwait(false))
                {
                    continue;
                }

                var own = false;
                if (!entry.CanonicalPaymentAliases.IsDefault)
                {
                    foreach (var alias in entry.CanonicalPaymentAliases)
                    {
                        // An alias counts only when it matches this payment and its source
                        // operation exists in this node's journal. The first such alias is enough.
                        if (MatchesCanonicalPaymentAlias(payment, alias)
                            && await IsOwnJournalOperationAsync(connection, transaction, key, alias.SourceOperationId, cancellationToken)
                                .ConfigureAwait(false))
                        {
                            own = true;
                            break;
                        }
                    }
                }

                if (!own)
                {
                    return true;
                }
            }
        }

        var localRefunds = current.RefundLedger.IsDefault
            ? ImmutableArray<LocalCurrentOrderRefundLedgerFact>.Empty
            : current.RefundLedger;
        if (!entry.RefundLedger.IsDefault)
        {
            foreach (var refund in entry.RefundLedger)
            {
                var localRefund = localRefunds.FirstOrDefault(local => SameRefundIdentity(local, refund));
                if (localRefund is not null)
                {
                    // Refunds compare only status and amount. There is no captured flag and no
                    // alias path, so an unmatched refund needs its own source operation in the
                    // journal.
                    if (!string.Equals(localRefund.Status, refund.Status, StringComparison.Ordinal)
                        || localRefund.Amount != refund.Amount)
                    {
                        return true;
                    }

                    continue;
                }

                if (refund.SourceOperationId is not { } operationId
                    || !await IsOwnJournalOperationAsync(connection, transaction, key, operationId, cancellationToken)
                        .ConfigureAwait(false))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Payments match on equal stable sync ids, on a shared source operation id, or on an equal
    /// historical identity within the same source kind. The last two clauses require the left value
    /// to be non-null, so the left argument matters. Callers pass the local payment on the left.
    /// </summary>
    private static bool SamePaymentIdentity(LocalCurrentOrderPaymentLedgerFact left, LocalCurrentOrderPaymentLedgerFact right)
    {
        return string.Equals(left.PaymentStableSyncId, right.PaymentStableSyncId, StringComparison.Ordinal)
            || (left.SourceOperationId is { } operationId
                && string.Equals(operationId, right.SourceOperationId, StringComparison.Ordinal))
            || (left.HistoricalIdentity is { } historicalIdentity
                && string.Equals(left.SourceKind, right.SourceKind, StringComparison.Ordinal)
                && string.Equals(historicalIdentity, right.HistoricalIdentity, StringComparison.Ordinal));
    }

    /// <summary>
    /// Same three-way identity rule as for payments, applied to refunds.
    /// </summary>
    private static bool SameRefundIdentity(LocalCurrentOrderRefundLedgerFact left, LocalCurrentOrderRefundLedgerFact right)
    {
        return string.Equals(left.RefundStableSyncId, right.RefundStableSyncId, StringComparison.Ordinal)
            || (left.SourceOperationId is { } operationId
                && string.Equals(operationId, right.SourceOperationId, StringComparison.Ordinal))
            || (left.HistoricalIdentity is { } historicalIdentity
                && string.Equals(left.SourceKind, right.SourceKind, StringComparison.Ordinal)
                && string.Equals(historicalIdentity, right.HistoricalIdentity, StringComparison.Ordinal));
    }

    /// <summary>
    /// Looks only for the operation id under this key's business and node, ignoring aggregate and
    /// transport state. Any journal row, even one already sent, counts as own.
    /// </summary>
    private static async Task<bool> IsOwnJournalOperationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        string operationId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT EXISTS (
                SELECT 1 FROM hybrid_edge_command_v2_journal
                WHERE operation_id = $operationId
                  AND business_id = $businessId
                  AND node_id = $nodeId);
            """;
        AddKeyParameters(command, key);
        AddParameter(command, "$operationId", operationId);
        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(result, CultureInfo.InvariantCulture) != 0L;
    }

    private void AbandonHistoryApplyTurn(HistoryApplyTurn turn)
    {
        // Drops the deferral entry for each key the turn recorded as idle-clock clears. The next
        // check for such a key then starts a fresh clock.
        foreach (var key in turn.IdleClockClears)
        {
            RemoveLocalWorkDeferral(key);
        }
    }

    internal static string CloudDeliveryFactsKey(LocalCurrentOrderKey key)
    {
        // Key format is prefix, business id, escaped node id and order id, joined by colons.
        // Escaping turns a colon inside the node id, such as "a:b", into "a%3Ab", so it cannot be
        // mistaken for a separator. The order id is not escaped.
        return $"{CloudDeliveryFactsKeyPrefix}{key.BusinessId}:{Uri.EscapeDataString(key.NodeId)}:{key.OrderStableSyncId}";
    }

    private static async Task StoreCloudDeliveryFactsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderHistoryBatch entry,
        LocalCurrentOrderHistoryApplyOutcome outcome,
        CancellationToken cancellationToken)
    {
        // Only Applied or Replayed outcomes touch the stored facts. Any other outcome leaves the
        // row as it is.
        if (outcome is not (LocalCurrentOrderHistoryApplyOutcome.Applied or LocalCurrentOrderHistoryApplyOutcome.Replayed))
        {
            return;
        }

        var candidate = entry.CloudSidecars?.DeliveryFacts;
        // Facts are accepted only if they are valid, carry exactly the entry's logical canonical
        // revision, and come from a complete-history source kind. Anything else is handled as no
        // facts.
        var facts = candidate is not null
            && candidate.IsValid()
            && candidate.Revision == entry.LogicalCanonicalRevision
            && IsCompleteHistorySourceKind(entry.SourceKind)
                ? candidate
                : null;
        var terminal = entry.Snapshot?.Status is { } status && TerminalOrderStatuses.Contains(status);
        var key = CloudDeliveryFactsKey(entry.Key);

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        if (terminal || facts is null)
        {
            // Terminal orders always lose their row. A non-terminal entry without acceptable facts
            // deletes the row only when Applied; a Replayed entry keeps whatever was stored.
            if (terminal || outcome == LocalCurrentOrderHistoryApplyOutcome.Applied)
            {
                command.CommandText = "DELETE FROM local_node_metadata WHERE key = $key;";
                command.Parameters.AddWithValue("$key", key);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            return;
        }

        // On replay, an already stored copy wins when its revision is higher, or equal with a
        // later capture time. An Applied outcome always overwrites.
        if (outcome == LocalCurrentOrderHistoryApplyOutcome.Replayed)
        {
            // Reads through the caller's transaction, so it sees rows written earlier in the same
            // apply.
            var stored = await ReadCloudDeliveryFactsAsync(connection, transaction, entry.Key, cancellationToken)
                .ConfigureAwait(false);
            if (stored is not null
                && (stored.Revision > facts.Revision
                    || (stored.Revision == facts.Revision && stored.CapturedAtUtc > facts.CapturedAtUtc)))
            {
                return;
            }
        }

        command.CommandText = """
            INSERT INTO local_node_metadata (key, value, updated_at_utc)
            VALUES ($key, $value, $now)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value,
                updated_at_utc = excluded.updated_at_utc;
            """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", JsonSerializer.Serialize(facts, HistoryCursorJsonOptions));
        // The update time is written in round-trip "O" format, in UTC.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens its own connection and reads without a transaction.
    /// </summary>
    internal async Task<LocalCurrentOrderCloudDeliveryFactsV1> ReadCloudDeliveryFactsAsync(
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await ReadCloudDeliveryFactsAsync(connection, null, key, cancellationToken).ConfigureAwait(false);
    }

    internal static string CloudDiscountLedgerKey(LocalCurrentOrderKey key)
    {
        return CloudDiscountLedgerPrefix(key.BusinessId, key.NodeId) + key.OrderStableSyncId;
    }

    /// <summary>
    /// Builds the per-business, per-node part of the key, escaping the node id as for delivery
    /// facts. The order id is appended by CloudDiscountLedgerKey.
    /// </summary>
    private static string CloudDiscountLedgerPrefix(int businessId, string nodeId)
    {
        return $"{CloudDiscountLedgerKeyPrefix}{businessId}:{Uri.EscapeDataString(nodeId)}:";
    }

    /// <summary>
    /// Mirrors StoreCloudDeliveryFactsAsync for the discount ledger: the same outcome filter,
    /// terminal and missing-slice deletion, and replay precedence. The only difference is that
    /// validity is checked against the entry's key.
    /// </summary>
    private static async Task StoreCloudDiscountLedgerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderHistoryBatch entry,
        LocalCurrentOrderHistoryApplyOutcome outcome,
        CancellationToken cancellationToken)
    {
        if (outcome is not (LocalCurrentOrderHistoryApplyOutcome.Applied or LocalCurrentOrderHistoryApplyOutcome.Replayed))
        {
            return;
        }

        var candidate = entry.CloudSidecars?.DiscountLedger;
        // The slice must be valid for this order's key, match the entry's logical canonical
        // revision exactly, and come from a complete-history source kind.
        var slice = candidate is not null
            && candidate.IsValidFor(entry.Key)
            && candidate.Revision == entry.LogicalCanonicalRevision
            && IsCompleteHistorySourceKind(entry.SourceKind)
                ? candidate
                : null;
        var terminal = entry.Snapshot?.Status is { } status && TerminalOrderStatuses.Contains(status);
        var key = CloudDiscountLedgerKey(entry.Key);

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        if (terminal || slice is null)
        {
            if (terminal || outcome == LocalCurrentOrderHistoryApplyOutcome.Applied)
            {
                command.CommandText = "DELETE FROM local_node_metadata WHERE key = $key;";
                command.Parameters.AddWithValue("$key", key);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            return;
        }

        // On replay, a stored slice with a higher revision, or the same revision and a later
        // capture time, is kept.
        if (outcome == LocalCurrentOrderHistoryApplyOutcome.Replayed)
        {
            var stored = await ReadCloudDiscountLedgerAsync(connection, transaction, entry.Key, cancellationToken)
                .ConfigureAwait(false);
            if (stored is not null
                && (stored.Revision > slice.Revision
                    || (stored.Revision == slice.Revision && stored.CapturedAtUtc > slice.CapturedAtUtc)))
            {
                return;
            }
        }

        command.CommandText = """
            INSERT INTO local_node_metadata (key, value, updated_at_utc)
            VALUES ($key, $value, $now)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value,
                updated_at_utc = excluded.updated_at_utc;
            """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", JsonSerializer.Serialize(slice, HistoryCursorJsonOptions));
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens its own connection and reads without a transaction, like ReadCloudDeliveryFactsAsync.
    /// </summary>
    internal async Task<LocalCurrentOrderCloudDiscountLedgerV1> ReadCloudDiscountLedgerAsync(
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await ReadCloudDiscountLedgerAsync(connection, null, key, cancellationToken).ConfigureAwait(false);
    }
}

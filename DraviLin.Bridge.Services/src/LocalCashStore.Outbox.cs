/*
 * Makes till cash activity durable while the cloud is away. A movement is written to
 * local_cash_movements and, in the same transaction, queued as a pending row in local_cash_outbox
 * and appended as a durable event. ClaimNextAsync picks the next row a dispatcher may send, and
 * CompleteAsync, RetryAsync or RejectAsync then record the cloud's answer under _gate in one
 * transaction, often writing a sync-outcome notice for the till. Rejected or abandoned rows with a
 * report time are read by ReadDueReportsAsync and settled by CompleteReportAsync. The close-hold
 * state passes from ClaimNextAsync to CompleteAsync through two in-memory dictionaries, so it
 * lasts only as long as this instance.
 */
namespace DraviLin.Bridge.Services;

using System.Globalization;
using System.Linq;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Customers;
using Microsoft.Data.Sqlite;

/// <summary>
/// Keeps till cash activity durable across cloud outages: a shift opened or money taken while
/// the cloud was away sits here and is sent to the cloud cash ledger once the edge comes back.
/// </summary>
internal sealed partial class LocalCashStore
{
    /// <summary>
    /// Wraps the inner side effect so a customer collection also produces a cash movement through
    /// this store. The collection's operation id and description are first mapped through
    /// PosCustomerCollection, so the movement gets its own derived id and text rather than the raw
    /// ones.
    /// </summary>
    internal IHybridEdgeCommandJournalV2TransactionalSideEffect CreateCustomerCollectionCashSideEffect(
        IHybridEdgeCommandJournalV2TransactionalSideEffect inner,
        int businessId,
        string nodeId,
        string userId,
        string collectionOperationId,
        decimal amount,
        string description) => new CustomerCollectionCashSideEffect(
            this,
            inner,
            businessId,
            nodeId,
            userId,
            PosCustomerCollection.CashMovementOperationId(collectionOperationId),
            amount,
            PosCustomerCollection.CashMovementDescription(description));

    /// <summary>
    /// Records one movement against the open shift inside the caller's transaction: the movement
    /// row, its outbox command and its event. The single operation string is used as the movement's
    /// operation id, the outbox operation and both event keys, and that shared id is what
    /// ClaimNextAsync's join relies on.
    /// </summary>
    private static async Task<LocalNodeDurableEventWriteResult> InsertMovementAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        LocalCashShiftRow open,
        string userId,
        string movementType,
        string method,
        decimal amount,
        string? note,
        string operation,
        DateTimeOffset now,
        int? transactionCategoryId,
        int? accountId,
        string? courierStableSyncId,
        CancellationToken ct,
        string? courierPayoutStableSyncId = null,
        HybridEdgePosCashMovementTipV1? tip = null,
        string? supplierPaymentStableSyncId = null,
        string? staffAdvanceUserStableSyncId = null,
        string? storeCreditTopUpCustomerStableSyncId = null)
    {
        // The view is read before the insert, so its movement count does not yet include the row
        // added here.
        LocalCashShiftView before = await ViewAsync(connection, transaction, businessId,
            nodeId, open, ct).ConfigureAwait(false);
        await using SqliteCommand insert = Command(connection, transaction, businessId, nodeId,
            """
INSERT INTO local_cash_movements(business_id,node_id,operation_id,shift_sync_id,movement_type,
    payment_method,amount,description,user_id,occurred_at_utc)
VALUES($b,$n,$op,$shift,$type,$method,$amount,$note,$user,$now)
""");
        insert.Parameters.AddWithValue("$op", operation);
        insert.Parameters.AddWithValue("$shift", open.ShiftSyncId);
        insert.Parameters.AddWithValue("$type", movementType);
        insert.Parameters.AddWithValue("$method", method);
        // Amounts and timestamps are stored as text through Format, and other methods read the
        // timestamps back with Parse.
        insert.Parameters.AddWithValue("$amount", Format(amount));
        // A null note is bound as DBNull.Value, so the description column is stored as SQL NULL.
        insert.Parameters.AddWithValue("$note", note ?? (object)DBNull.Value);
        insert.Parameters.AddWithValue("$user", userId);
        insert.Parameters.AddWithValue("$now", Format(now));
        await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        // The payload names the cloud shift id when one is known and the local one otherwise. Its
        // version is the pre-insert BalanceVersion plus the movement count, never below 1. For
        // example, version 3 with 2 movements gives 5, and a fresh shift with 0 and 0 gives 1.
        byte[] payload = new HybridEdgePosCashMovementPayloadV1(true, amount,
            open.CloudShiftSyncId ?? open.ShiftSyncId, CurrencyCode, note,
            Math.Max(1L, before.BalanceVersion + before.Movements.Count), movementType, method,
            open.RegisterEpoch, open.RegisterSyncId, operation, transactionCategoryId, accountId,
            courierStableSyncId, courierPayoutStableSyncId, tip,
            supplierPaymentStableSyncId, staffAdvanceUserStableSyncId,
            storeCreditTopUpCustomerStableSyncId).CreateCanonicalPayload();
        // The outbox command is queued on the same transaction as the movement row, so both are
        // committed or rolled back together.
        await EnqueueAsync(connection, transaction, businessId, nodeId, operation,
            "cash-movement.created", userId, now, payload, ct).ConfigureAwait(false);
        // The method returns the result of appending the cash-movement.created event.
        return await AppendEventAsync(connection, transaction, businessId, nodeId, "cash-movement",
            operation, operation, "cash-movement.created", now, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The next cash command the edge may send: the oldest one whose hold has passed. A
    /// shift's own history (open, then movements, then close) keeps its local order, and a
    /// close never passes that same shift's held-back movements.
    /// </summary>
    internal async Task<LocalCashOutboxItem?> ClaimNextAsync(int businessId, string nodeId,
        bool cloudReachable, CancellationToken ct)
    {
        // Reads without _gate and without a transaction, and no row's state changes here. A
        // returned row stays pending until CompleteAsync, RetryAsync or RejectAsync settles it.
        await using SqliteConnection connection = await OpenAsync(ct).ConfigureAwait(false);
        // Each entry holds the item, its hold time (next_attempt_at_utc) and the local shift from
        // the joined movement. The shift is null when no movement row shares the operation id.
        var rows = new List<(LocalCashOutboxItem Item, DateTimeOffset? Hold, string? Shift)>();
        // Only the oldest 500 pending rows by id are scanned, so rows beyond that are not
        // considered on this call.
        await using (SqliteCommand command = Command(connection, null, businessId, nodeId,
                         """
SELECT o.id,o.operation_id,o.idempotency_key,o.command_type,o.user_id,o.occurred_at_utc,o.payload_json,
    o.attempts,o.next_attempt_at_utc,m.shift_sync_id
FROM local_cash_outbox AS o
LEFT JOIN local_cash_movements AS m
  ON m.business_id = o.business_id AND m.node_id = o.node_id AND m.operation_id = o.operation_id
WHERE o.business_id=$b AND o.node_id=$n AND o.state='pending'
ORDER BY o.id LIMIT 500
"""))
        await using (SqliteDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                rows.Add((new LocalCashOutboxItem(reader.GetInt64(0), businessId, nodeId,
                        reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
                        Parse(reader.GetString(5)), reader.GetString(6), reader.GetInt32(7)),
                    reader.IsDBNull(8) ? null : Parse(reader.GetString(8)),
                    reader.IsDBNull(9) ? null : reader.GetString(9)));
            }
        }
        // No pending rows means nothing to send.
        if (rows.Count == 0)
        {
            return null;
        }

        // The shift a pending row names, when it names one. A cash line always knows its
        // own shift: after a checkout re-key the payload names the CLOUD shift while
        // shift_sync_id (the join key) still names the LOCAL one, so neither field alone
        // ties an order's close to its opening. A lifecycle command is still read from its
        // payload — the command list includes rows without a cash-movement sibling.
        IReadOnlyList<(string LocalShiftId, string CloudShiftId)> shifts =
            await ReadShiftIdentitiesAsync(connection, businessId, nodeId, ct).ConfigureAwait(false);
        // now is read once, so every hold in this pass is compared against the same instant.
        DateTimeOffset now = Now();
        // waitingShifts collects shifts with an earlier held row, waitingOpens collects shifts
        // whose open is held, and lifecycleWaiting turns true once any earlier lifecycle command
        // is held.
        var waitingShifts = new HashSet<string>(StringComparer.Ordinal);
        var waitingOpens = new HashSet<string>(StringComparer.Ordinal);
        var lifecycleWaiting = false;
        foreach ((LocalCashOutboxItem item, DateTimeOffset? hold, string? movementShift) in rows)
        {
            // lifecycle is null for commands that are not lifecycle commands. It is empty when the
            // operation cannot be read, which counts as a lifecycle command that is neither Open
            // nor Close.
            string? lifecycle = item.CommandType == "cash-shift.lifecycle"
                ? ReadShiftOperation(item) ?? string.Empty
                : null;
            bool isOpen = lifecycle == "Open";
            // An open is keyed by its own operation id. A movement therefore waits on its open
            // only when that id equals the local shift id the movement joins to. Other rows use
            // the joined shift, then the payload's shift mapped to a local one, and finally their
            // own id.
            string shift = isOpen
                ? item.OperationId
                : movementShift ?? LocalShiftOf(shifts, ReadPayloadShiftId(item)) ?? item.OperationId;
            // A movement waits only while its shift's open is held. An open waits while any
            // earlier lifecycle command is held. Other lifecycle rows wait while any lifecycle
            // command is held or while an earlier row of their shift is held. Every row also needs
            // its hold to have passed. For example, with an Open for A held, then a movement on A,
            // then a close on B: the movement is blocked by waitingOpens and the close by
            // lifecycleWaiting.
            bool mayGo = !(lifecycle is null ? waitingOpens.Contains(shift)
                    : isOpen ? lifecycleWaiting : lifecycleWaiting || waitingShifts.Contains(shift)) &&
                (!hold.HasValue || hold.Value <= now);

            // A close over money the cloud has not heard about waits until the cloud has heard
            // about it, for a bounded time only.
            if (mayGo && lifecycle == "Close")
            {
                // Only a close that passed the ordering and hold checks reaches the pending-cash
                // check, which may also start or clear its hold timer.
                mayGo = await CloseMayGoAsync(connection, item, shift, cloudReachable, ct).ConfigureAwait(false);
            }

            // The first sendable row in id order wins, so later rows wait for the next call.
            if (mayGo)
            {
                return item;
            }

            // A row that cannot go marks its shift as waiting, so later rows of that shift are
            // tested against it.
            waitingShifts.Add(shift);
            if (isOpen)
            {
                waitingOpens.Add(shift);
            }
            if (lifecycle is not null)
            {
                lifecycleWaiting = true;
            }
        }
        // Every scanned row is held back.
        return null;
    }

    /// <summary>
    /// Finds the soonest future next_attempt_at_utc among pending rows. Holds already past are
    /// skipped, since those rows are due now, and rows with a null hold are excluded by the query.
    /// </summary>
    internal async Task<HybridEdgeCommandDispatchNextDue?> ReadNextDueAsync(
        int businessId, string nodeId, CancellationToken ct)
    {
        await using SqliteConnection connection = await OpenAsync(ct).ConfigureAwait(false);
        await using SqliteCommand command = Command(connection, null, businessId, nodeId,
            """
SELECT next_attempt_at_utc
FROM local_cash_outbox
WHERE business_id=$b AND node_id=$n AND state='pending' AND next_attempt_at_utc IS NOT NULL
ORDER BY id LIMIT 500
""");
        DateTimeOffset now = Now();
        DateTimeOffset? earliest = null;
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            DateTimeOffset value = Parse(reader.GetString(0));
            // Only strictly future times count, so a hold equal to now is treated as already due.
            if (value > now && (!earliest.HasValue || value < earliest.Value))
            {
                earliest = value;
            }
        }

        // earliest stays null when none of the first 500 pending rows has a future hold.
        return HybridEdgeCommandDispatchNextDue.Measure(earliest, now);
    }

    /// <summary>
    /// Decides whether a close may go while its shift still has pending cash. The hold timer is
    /// keyed by the close's operation id and kept in _closeHoldStartedAt between calls.
    /// </summary>
    private async Task<bool> CloseMayGoAsync(
        SqliteConnection connection,
        LocalCashOutboxItem item,
        string shift,
        bool cloudReachable,
        CancellationToken ct)
    {
        // With no pending cash for the shift, the close goes at once, and any hold timer is
        // dropped.
        if (!await HasPendingShiftCashAsync(connection, item.BusinessId, item.NodeId, shift, ct).ConfigureAwait(false))
        {
            _closeHoldStartedAt.TryRemove(item.OperationId, out _);
            return true;
        }
        // Clearing the start time while the cloud is unreachable means the bound restarts when the
        // cloud returns. Only reachable time is counted toward it.
        if (!cloudReachable)
        {
            _closeHoldStartedAt.TryRemove(item.OperationId, out _);
            return false;
        }

        // Cloud is reachable, so the remaining wait is for the cloud to make the earlier
        // command's answer visible. Bounded all the same.
        DateTimeOffset started = _closeHoldStartedAt.GetOrAdd(item.OperationId, Now());
        // GetOrAdd keeps the first start time across calls, so the hold lasts CloseHoldBound from
        // the first reachable check, not from the latest one.
        if (Now() - started < CloseHoldBound)
        {
            return false;
        }

        // The timer is removed once the close goes. The flag set next is consumed by
        // CompleteAsync, which writes the close-before-cash notice.
        _closeHoldStartedAt.TryRemove(item.OperationId, out _);
        // The close goes ahead of this shift's money; its completion records that it did.
        _closesSentBeforeCash[item.OperationId] = true;
        return true;
    }

    /// <summary>Records a cash command's sync outcome for the staff till.</summary>
    private async Task WriteNoticeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCashOutboxItem item,
        string kind,
        bool requiresAction,
        CancellationToken ct)
    {
        (string? shiftId, decimal? amount) = ReadPayloadFacts(item);
        // The entity kind is cash-shift for lifecycle commands and cash-movement otherwise. The
        // entity id is the payload's shift id, falling back to the operation id when the payload
        // cannot be read.
        await HybridEdgeCommandJournalV2Store.RecordSyncOutcomeAsync(
            connection,
            transaction,
            item.OperationId,
            item.CommandType,
            item.CommandType == "cash-shift.lifecycle"
                ? "cash-shift"
                : "cash-movement",
            shiftId ?? item.OperationId,
            kind,
            null,
            HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(Now()),
            amount,
            requiresAction,
            ct).ConfigureAwait(false);
    }

    /// <summary>Amount and owning shift, read back from the command's own sealed payload.</summary>
    private static (string? ShiftId, decimal? Amount) ReadPayloadFacts(LocalCashOutboxItem item)
    {
        // For a lifecycle command, the amount is the actual closing amount on a Close and the
        // opening amount for any other operation.
        try
        {
            byte[] payload = System.Text.Encoding.UTF8.GetBytes(item.PayloadJson);
            if (item.CommandType == "cash-shift.lifecycle")
            {
                HybridEdgePosCashShiftLifecyclePayloadV1 value =
                    HybridEdgePosCashShiftLifecyclePayloadV1.ParseLocalCurrent(payload);
                return (value.CashShiftStableSyncId,
                    value.Operation == "Close" ? value.ActualClosingAmount : value.OpeningAmount);
            }

            HybridEdgePosCashMovementPayloadV1 movement =
                HybridEdgePosCashMovementPayloadV1.ParseLocalCurrent(payload);
            return (movement.CashShiftStableSyncId, movement.Amount);
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or FormatException or JsonException)
        {
            // An unreadable payload yields two nulls instead of an exception, so a notice can
            // still be written without shift or amount.
            return (null, null);
        }
    }

    /// <summary>Records the cloud's answer to one cash command.</summary>
    internal async Task CompleteAsync(LocalCashOutboxItem item,
        HybridEdgeLocalCurrentCashIngestResponseV1 response, CancellationToken ct)
    {
        // Every step below runs in one transaction under _gate: mark the row Done with the attempt
        // counted, adopt a lifecycle outcome, write any notices, prune, then commit.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using SqliteConnection connection = await OpenAsync(ct).ConfigureAwait(false);
            await using SqliteTransaction transaction = connection.BeginTransaction();
            await SetStateAsync(connection, transaction, item, Done, response.ReasonCode, null,
                countAttempt: true, ct).ConfigureAwait(false);
            LocalNodeDurableEventWriteResult? notification = null;
            string? lifecycle = item.CommandType == "cash-shift.lifecycle"
                ? ReadShiftOperation(item) : null;
            if (lifecycle is not null)
            {
                notification = await AdoptLifecycleOutcomeAsync(connection, transaction, item,
                    lifecycle, response, ct).ConfigureAwait(false);
            }
            // A close that went ahead of its shift's money says so.
            if (_closesSentBeforeCash.TryRemove(item.OperationId, out _))
            {
                // The flag was set by CloseMayGoAsync when the hold bound ran out. TryRemove makes
                // the notice appear once per close.
                await WriteNoticeAsync(connection, transaction, item,
                    CashCloseBeforeCashOutcome, requiresAction: false, ct).ConfigureAwait(false);
            }
            // Only these three reason codes produce an edge notice. A late-shift movement is
            // reported without requiring action, while unbooked and unknown-shift outcomes require
            // it.
            string? edgeOutcome = response.ReasonCode switch
            {
                "local_current_cash_movement_late_shift" => CashMovementLateShiftOutcome,
                "local_current_cash_movement_unbooked" => CashMovementUnbookedOutcome,
                "local_current_cash_shift_unknown" => CashShiftUnknownOutcome,
                _ => null,
            };
            if (edgeOutcome is not null)
            {
                await WriteNoticeAsync(connection, transaction, item, edgeOutcome,
                    requiresAction: edgeOutcome != CashMovementLateShiftOutcome,
                    ct).ConfigureAwait(false);
            }
            if (lifecycle == "Close" &&
                response.ReasonCode == "local_current_cash_shift_already_closed")
            {
                // A close whose amount differs from the cloud's closing amount is never a
                // silent close: the shift is closed, but the drawer total here does not
                // match what the cloud recorded, so the till must be told to count before
                // the next shift. A close that agrees needs no action.
                decimal? promised = response.CashShift?.ActualClosingAmount;
                // The comparison is on nullable values. For example, cloud 150.00 and local 150.00
                // need no action, and 150.00 against 140.00 do. A null on only one side also
                // counts as different.
                decimal? local = ReadPayloadFacts(item).Amount;
                await WriteNoticeAsync(connection, transaction, item,
                    CashShiftClosedOnCloudOutcome,
                    requiresAction: promised != local, ct).ConfigureAwait(false);
            }
            // Pruning inside each completion keeps old settled rows trimmed as part of ordinary
            // traffic.
            await PruneAsync(connection, transaction, item.BusinessId, item.NodeId, ct)
                .ConfigureAwait(false);
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            // Publish runs only after the commit succeeds, since a failed commit throws before
            // reaching it. The notification is null for commands that are not lifecycle commands.
            Publish(notification);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Holds a command back to its next delay; returns true when it is given up.</summary>
    internal async Task<bool> RetryAsync(LocalCashOutboxItem item, string reason,
        TimeSpan delay, bool cloudAnswered, CancellationToken ct)
    {
        // Gives up only when the cloud answered and this attempt reaches MaximumCloudAnswers. For
        // example, with a maximum of 5, a row with 4 attempts is abandoned. When the cloud did not
        // answer, countAttempt is false, so those retries never count toward giving up.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using SqliteConnection connection = await OpenAsync(ct).ConfigureAwait(false);
            await using SqliteTransaction transaction = connection.BeginTransaction();
            bool givenUp = cloudAnswered && item.Attempts + 1 >= MaximumCloudAnswers;
            if (givenUp)
            {
                // An abandoned row's next time is set to now, which makes its report due to
                // ReadDueReportsAsync at once.
                await SetStateAsync(connection, transaction, item, Abandoned, reason, Now(),
                    countAttempt: true, ct).ConfigureAwait(false);
                await WriteNoticeAsync(connection, transaction, item, CashNotSyncedOutcome,
                    requiresAction: true, ct).ConfigureAwait(false);
            }
            else
            {
                // The row stays pending, with its hold pushed to now plus the delay given by the
                // caller.
                await SetStateAsync(connection, transaction, item, Pending, reason, Now() + delay,
                    cloudAnswered, ct).ConfigureAwait(false);
            }
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            return givenUp;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Marks a command rejected; it is not sent again.</summary>
    internal async Task RejectAsync(LocalCashOutboxItem item, string reason, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using SqliteConnection connection = await OpenAsync(ct).ConfigureAwait(false);
            await using SqliteTransaction transaction = connection.BeginTransaction();
            // A rejected row also gets a next time of now, so its report is due immediately.
            await SetStateAsync(connection, transaction, item, Rejected, reason, Now(),
                countAttempt: true, ct).ConfigureAwait(false);
            await WriteNoticeAsync(connection, transaction, item, CashNotSyncedOutcome,
                requiresAction: true, ct).ConfigureAwait(false);
            await transaction.CommitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Given-up commands whose report to the cloud is due.</summary>
    internal async Task<IReadOnlyList<UnsyncedReport>> ReadDueReportsAsync(
        int businessId, string nodeId, int limit, CancellationToken ct)
    {
        // Only rejected or abandoned rows whose report time is set and already passed are
        // returned, oldest first.
        await using SqliteConnection connection = await OpenAsync(ct).ConfigureAwait(false);
        await using SqliteCommand command = Command(connection, null, businessId, nodeId,
            """
SELECT id,operation_id,idempotency_key,command_type,user_id,occurred_at_utc,payload_json,attempts,last_reason
FROM local_cash_outbox
WHERE business_id=$b AND node_id=$n AND state IN ('rejected','abandoned')
  AND next_attempt_at_utc IS NOT NULL AND next_attempt_at_utc <= $now
ORDER BY id LIMIT $limit
""");
        command.Parameters.AddWithValue("$now", Format(Now()));
        // The limit is clamped to between 1 and 50: for example, 0 becomes 1 and 100 becomes 50.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 50));
        var result = new List<UnsyncedReport>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            LocalCashOutboxItem item = new(reader.GetInt64(0), businessId, nodeId,
                reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
                Parse(reader.GetString(5)), reader.GetString(6), reader.GetInt32(7));
            (string? shiftId, decimal? amount) = ReadPayloadFacts(item);
            string? reason = reader.IsDBNull(8) ? null : reader.GetString(8);
            // A blank reason, or one holding control characters, is replaced with a fixed code.
            // Any other reason is trimmed and cut to 128 characters.
            if (string.IsNullOrWhiteSpace(reason) || reason.Any(char.IsControl))
            {
                reason = "local_cash_given_up";
            }
            else
            {
                reason = reason.Trim();
                if (reason.Length > 128)
                {
                    reason = reason[..128];
                }
            }
            // The amount is reported only when it has at most two decimals: 12.30 is kept and
            // 12.345 becomes null. The shift id is reported only when IsUuid accepts it.
            result.Add(new UnsyncedReport(item, reason,
                amount is { } value && decimal.Round(value, 2) == value ? value : null,
                IsUuid(shiftId) ? shiftId : null));
        }

        return result;
    }

    /// <summary>
    /// Settles a given-up command's report. Applied-on-cloud marks it done and clears its
    /// sync outcome marker; retry-later sets the next report time.
    /// </summary>
    internal async Task CompleteReportAsync(UnsyncedReport report,
        UnsyncedReportOutcome outcome, CancellationToken ct)
    {
        // The state filter in the update leaves rows untouched once they are already done.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            LocalCashOutboxItem item = report.Item;
            await using SqliteConnection connection = await OpenAsync(ct).ConfigureAwait(false);
            await using SqliteTransaction transaction = connection.BeginTransaction();
            await using (SqliteCommand command = Command(connection, transaction, item.BusinessId,
                             item.NodeId,
                             """
UPDATE local_cash_outbox
SET next_attempt_at_utc=$next,
    state=CASE WHEN $applied=1 THEN 'done' ELSE state END,
    last_reason=CASE WHEN $applied=1 THEN 'local_cash_applied_on_cloud' ELSE last_reason END
WHERE business_id=$b AND node_id=$n AND id=$id AND state IN ('rejected','abandoned')
"""))
            {
                // RetryLater moves the report time forward by ReportRetryDelay. Any other outcome
                // sets it to NULL, which stops ReadDueReportsAsync from returning the row. A row
                // not applied on the cloud then stays rejected or abandoned and is still counted
                // by CountNotSyncedAsync.
                command.Parameters.AddWithValue("$next",
                    outcome == UnsyncedReportOutcome.RetryLater
                        ? Format(Now() + ReportRetryDelay)
                        : DBNull.Value);
                command.Parameters.AddWithValue("$applied",
                    outcome == UnsyncedReportOutcome.AppliedOnCloud ? 1 : 0);
                command.Parameters.AddWithValue("$id", item.Id);
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            // Once applied on the cloud, the command's sync-outcome marker is deleted in the same
            // transaction.
            if (outcome == UnsyncedReportOutcome.AppliedOnCloud)
            {
                await using SqliteCommand command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM local_node_metadata WHERE key = $key";
                command.Parameters.AddWithValue("$key",
                    "hybrid_edge_sync_outcome_v1:" + item.OperationId);
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            await transaction.CommitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Commands given up within the last week, shown as "not synced yet".</summary>
    internal async Task<int> CountNotSyncedAsync(int businessId, string nodeId, CancellationToken ct)
    {
        await using SqliteConnection connection = await OpenAsync(ct).ConfigureAwait(false);
        await using SqliteCommand command = Command(connection, null, businessId, nodeId,
            """
SELECT count(*) FROM local_cash_outbox
WHERE business_id=$b AND node_id=$n AND state IN ('rejected','abandoned') AND updated_at_utc >= $since
""");
        // The seven-day window is measured on updated_at_utc, so a row drops out of the count a
        // week after it last changed.
        command.Parameters.AddWithValue("$since", Format(Now() - TimeSpan.FromDays(7)));
        object? value = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Deletes settled rows older than <see cref="OutboxRetention"/>; rows still awaiting a
    /// report are kept until <see cref="ReportRetention"/>.
    /// </summary>
    private async Task PruneAsync(SqliteConnection connection, SqliteTransaction transaction,
        int businessId, string nodeId, CancellationToken ct)
    {
        // Pending rows are never deleted. A settled row goes once it is older than
        // OutboxRetention, but a row that still has a report time must also be older than
        // ReportRetention.
        await using SqliteCommand command = Command(connection, transaction, businessId, nodeId,
            ("DELETE FROM local_cash_outbox\n"
                + "WHERE business_id=$b AND node_id=$n AND state<>'pending' AND updated_at_utc < $before\n"
                + "  AND (next_attempt_at_utc IS NULL OR updated_at_utc < $reportBefore)"));
        command.Parameters.AddWithValue("$before", Format(Now() - OutboxRetention));
        command.Parameters.AddWithValue("$reportBefore", Format(Now() - ReportRetention));
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}

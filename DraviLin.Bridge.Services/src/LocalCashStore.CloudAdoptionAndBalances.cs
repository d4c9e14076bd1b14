/*
 * Reconciles cloud-side cash-shift outcomes into the node's local SQLite tables, and keeps the
 * per-shift balance rows that drawer totals are built from. The two cloud adoption methods share
 * one flow: wait on _gate, open a connection and a transaction, check the existing rows, write the
 * shift change, append a journal event, commit, and only then publish that event.
 * AdoptLifecycleOutcomeAsync does the same kind of write but inside a transaction the caller
 * already holds, and returns the event to the caller. The remaining helpers check outbox, journal
 * and movement state, give each shift a register epoch for its balance row, and fold movements
 * into the expected closing amount a view shows.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using System.Threading;
using System.Threading.Channels;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Offline-authoritative cash register shifts and movements.  A register cannot
/// sell cash without a locally opened shift, and cloud confirmation only changes
/// the existing lifecycle state.  Every shift write and every idempotent
/// movement is appended to the local node journal and replicated like sales,
/// keeping a later audit able to reconstruct each drawer from offline onward.
/// </summary>
internal sealed partial class LocalCashStore
{
    /// <summary>
    /// Adopts an already authoritative cloud shift only when this node has no
    /// active or historical local shift identity.  One transaction/event publishes
    /// the exact cloud shift and bounded local balance without inventing a cloud row.
    /// </summary>
    internal async Task<bool> AdoptCloudOpenShiftAsync(
        int businessId, string nodeId, string registerSyncId, string cloudShiftSyncId,
        DateTimeOffset openedAtUtc, string openedByUserId, decimal openingAmount,
        decimal expectedClosingAmount, CancellationToken ct)
    {
        // Bad input returns false before the gate is taken, so nothing is read or written. The
        // expected amount is range-checked by magnitude, so a negative value passes here and is
        // clamped to zero further down.
        if (!IsUuid(cloudShiftSyncId) || !IsUuid(registerSyncId) ||
            !IsValidAmount(openingAmount, true) ||
            !IsValidAmount(Math.Abs(expectedClosingAmount), true))
        {
            return false;
        }

        // _gate is held for the rest of the method and released in finally, so this adoption
        // cannot interleave with other writers that use the same gate.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenAsync(ct).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();
            // Adoption is refused in three cases: the node already has an open shift, a local
            // shift already uses the cloud id as its own id, or a local shift already maps to that
            // cloud id. Any one of these makes a repeated call a no-op.
            if (await ReadOpenRowAsync(connection, transaction, businessId, nodeId, ct)
                    .ConfigureAwait(false) is not null ||
                await ReadShiftRowAsync(
                    connection, transaction, businessId, nodeId, cloudShiftSyncId, ct)
                    .ConfigureAwait(false) is not null ||
                await HasLocalShiftForCloudAsync(
                    connection, transaction, businessId, nodeId, cloudShiftSyncId, ct)
                    .ConfigureAwait(false))
            {
                // The transaction only read data on this path; it is committed so it is closed
                // before false is returned.
                await transaction.CommitAsync(ct).ConfigureAwait(false);
                return false;
            }

            var now = Now();
            // The balance row is created before the shift row so the shift can store the register
            // epoch it was given. A negative expected closing amount is stored as 0; for example,
            // -15.00 becomes 0.
            var epoch = await EnsureBalanceAsync(
                connection, transaction, businessId, nodeId, cloudShiftSyncId,
                registerSyncId, Math.Max(0m, expectedClosingAmount), now, ct)
                .ConfigureAwait(false);
            // The cloud id is stored both as the local shift_sync_id and as cloud_shift_sync_id,
            // so later lookups by either id find this row. $b and $n are not bound in this method;
            // Command receives businessId and nodeId for them.
            await using var insert = Command(connection, transaction, businessId, nodeId,
                """
                INSERT INTO local_cash_shifts(business_id,node_id,shift_sync_id,register_sync_id,register_epoch,
                    opened_at_utc,opened_by_user_id,opening_amount,source,cloud_shift_sync_id,cloud_reason,updated_at_utc)
                VALUES($b,$n,$shift,$register,$epoch,$opened,$user,$amount,'cloud',$shift,'cloud_open_shift',$now)
                """);
            insert.Parameters.AddWithValue("$shift", cloudShiftSyncId);
            insert.Parameters.AddWithValue("$register", registerSyncId);
            insert.Parameters.AddWithValue("$epoch", epoch);
            insert.Parameters.AddWithValue("$opened", Format(openedAtUtc.ToUniversalTime()));
            // When the opener id is not a UUID, the all-zero GUID string is stored in its place.
            insert.Parameters.AddWithValue("$user", IsUuid(openedByUserId) ? openedByUserId : Guid.Empty.ToString("D"));
            insert.Parameters.AddWithValue("$amount", Format(openingAmount));
            insert.Parameters.AddWithValue("$now", Format(now));
            await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // The idempotency key is derived from the cloud shift id, so the same adoption always
            // produces the same key.
            var notification = await AppendEventAsync(connection, transaction, businessId, nodeId, "cash-shift",
                cloudShiftSyncId, "cloud-open:" + cloudShiftSyncId, "cash-shift.adopted", now, ct)
                .ConfigureAwait(false);
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            // Publishing happens only after commit, so subscribers are never told about a shift
            // the database might still roll back.
            Publish(notification);
            return true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Adopts the exact cloud close result for this node's currently active
    /// shift.  A different/historical cloud shift is deliberately ignored so no
    /// edge can rewrite another shift or fabricate the active drawer.
    /// </summary>
    internal async Task<bool> AdoptCloudClosedShiftAsync(
        int businessId, string nodeId, string cloudShiftSyncId, DateTimeOffset closedAtUtc,
        string? closedByUserId, decimal? actualClosingAmount, CancellationToken ct)
    {
        // Only a UUID cloud id can ever match a local shift, so anything else is refused before
        // the gate is taken.
        if (!IsUuid(cloudShiftSyncId)) return false;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenAsync(ct).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();
            var open = await ReadOpenRowAsync(connection, transaction, businessId, nodeId, ct)
                .ConfigureAwait(false);
            // The cloud id may match either the open shift's local id or its recorded cloud id.
            // The close is also refused while that shift's own open lifecycle command is still
            // pending in the outbox, so a cloud close cannot overtake the local open that has not
            // yet been sent.
            if (open is null || (!string.Equals(open.ShiftSyncId, cloudShiftSyncId, StringComparison.Ordinal) &&
                    !string.Equals(open.CloudShiftSyncId, cloudShiftSyncId, StringComparison.Ordinal)) ||
                await HasPendingOpenAsync(connection, transaction, businessId, nodeId, open.ShiftSyncId, ct)
                    .ConfigureAwait(false))
            {
                // This commit writes nothing and only ends the read transaction before returning
                // false.
                await transaction.CommitAsync(ct).ConfigureAwait(false);
                return false;
            }
            var now = Now();
            // The close time is never stored earlier than the open time. For example, a shift
            // opened at 10:00 with a cloud close at 09:58 is stored as closed at 10:00.
            var at = closedAtUtc.ToUniversalTime() < open.OpenedAtUtc
                ? open.OpenedAtUtc
                : closedAtUtc.ToUniversalTime();
            await using var update = Command(connection, transaction, businessId, nodeId,
                """
                UPDATE local_cash_shifts SET closed_at_utc=$closed, closed_by_user_id=$user,
                    actual_closing_amount=$amount, cloud_reason='cloud_closed_shift', updated_at_utc=$now
                WHERE business_id=$b AND node_id=$n AND shift_sync_id=$shift AND closed_at_utc IS NULL
                """);
            update.Parameters.AddWithValue("$closed", Format(at));
            // A missing or non-UUID closer falls back to the user who opened the shift.
            update.Parameters.AddWithValue("$user", IsUuid(closedByUserId) ? closedByUserId : open.OpenedByUserId);
            // A null closing amount is stored as SQL NULL rather than as zero.
            update.Parameters.AddWithValue("$amount", actualClosingAmount.HasValue ? Format(actualClosingAmount.Value) : DBNull.Value);
            update.Parameters.AddWithValue("$now", Format(now));
            update.Parameters.AddWithValue("$shift", open.ShiftSyncId);
            // The closed_at_utc IS NULL guard means a shift that is already closed keeps its first
            // close values.
            await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // The event is filed under the local shift id, while its idempotency key uses the
            // cloud id that was received.
            var notification = await AppendEventAsync(connection, transaction, businessId, nodeId, "cash-shift",
                open.ShiftSyncId, "cloud-close:" + cloudShiftSyncId, "cash-shift.closed", now, ct)
                .ConfigureAwait(false);
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            Publish(notification);
            return true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Records a server-accepted lifecycle discriminator without altering
    /// the offline timestamp/user which every node must preserve after sync.</summary>
    private async Task<LocalNodeDurableEventWriteResult?> AdoptLifecycleOutcomeAsync(
        SqliteConnection connection, SqliteTransaction transaction, LocalCashOutboxItem item,
        string operation, HybridEdgeLocalCurrentCashIngestResponseV1 response, CancellationToken ct)
    {
        // For Open, the outbox operation id is the local shift id; other operations are resolved
        // through the close that the operation recorded. When no row is found, nothing is written
        // and null is returned.
        var shift = await ReadShiftForOperationAsync(connection, transaction, item, operation, ct)
            .ConfigureAwait(false);
        if (shift is null) return null;
        // The cloud id from the response is taken only when the server reports it joined an
        // existing cloud shift and sends that shift. Otherwise any cloud id already stored is
        // kept, and if there is none the local id is used.
        var cloudShiftId = response.ReasonCode == "local_current_cash_shift_joined" && response.CashShift is not null
            ? response.CashShift.CashShiftSyncId
            : shift.CloudShiftSyncId ?? shift.ShiftSyncId;
        // An Open that the server reports as already closed also closes the local shift when it is
        // still open. That close uses the current time and the opening user.
        var closeOnly = operation == "Open" &&
            shift.IsOpen && response.ReasonCode == "local_current_cash_shift_already_closed";
        var now = Now();
        // The CASE expressions make the close idempotent: a shift that is already closed keeps its
        // close time and user, and only the cloud id, reason and updated time change.
        await using var update = Command(connection, transaction, item.BusinessId, item.NodeId,
            """
            UPDATE local_cash_shifts SET cloud_shift_sync_id=$cloud, cloud_reason=$reason, updated_at_utc=$now,
                closed_at_utc=CASE WHEN $close=1 AND closed_at_utc IS NULL THEN $now ELSE closed_at_utc END,
                closed_by_user_id=CASE WHEN $close=1 AND closed_at_utc IS NULL THEN opened_by_user_id ELSE closed_by_user_id END
            WHERE business_id=$b AND node_id=$n AND shift_sync_id=$shift
            """);
        update.Parameters.AddWithValue("$cloud", cloudShiftId);
        update.Parameters.AddWithValue("$reason", response.ReasonCode);
        update.Parameters.AddWithValue("$now", Format(now));
        update.Parameters.AddWithValue("$close", closeOnly ? 1 : 0);
        update.Parameters.AddWithValue("$shift", shift.ShiftSyncId);
        await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        // The key "cloud:" plus the operation id ties the event to this outbox item. The write
        // result goes back to the caller, because this method never publishes.
        return await AppendEventAsync(connection, transaction, item.BusinessId, item.NodeId, "cash-shift",
            shift.ShiftSyncId, "cloud:" + item.OperationId, "cash-shift.synced", now, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Any operation string other than "Open" is looked up through ReadClosedByOperationAsync with
    /// the same operation id.
    /// </summary>
    private static async Task<LocalCashShiftRow?> ReadShiftForOperationAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        LocalCashOutboxItem item, string operation, CancellationToken ct)
    {
        return operation == "Open"
            ? await ReadShiftRowAsync(connection, transaction, item.BusinessId, item.NodeId,
                item.OperationId, ct).ConfigureAwait(false)
            : await ReadClosedByOperationAsync(connection, transaction, item.BusinessId, item.NodeId,
                item.OperationId, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// A payload that fails to parse gives null instead of an exception, so the caller can treat it
    /// as an unknown operation.
    /// </summary>
    private static string? ReadShiftOperation(LocalCashOutboxItem item)
    {
        try
        {
            return HybridEdgePosCashShiftLifecyclePayloadV1.ParseLocalCurrent(
                Encoding.UTF8.GetBytes(item.PayloadJson)).Operation;
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or FormatException) { return null; }
    }

    /// <summary>
    /// Lifecycle commands and all other command types use different payload parsers; each parser
    /// yields the stable shift id the payload names.
    /// </summary>
    private static string? ReadPayloadShiftId(LocalCashOutboxItem item)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(item.PayloadJson);
            // Any command type other than "cash-shift.lifecycle" is parsed as a movement payload.
            return item.CommandType == "cash-shift.lifecycle"
                ? HybridEdgePosCashShiftLifecyclePayloadV1.ParseLocalCurrent(bytes).CashShiftStableSyncId
                : HybridEdgePosCashMovementPayloadV1.ParseLocalCurrent(bytes).CashShiftStableSyncId;
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or FormatException or JsonException) { return null; }
    }

    /// <summary>If a named shift is really its cloud identity, movements are always
    /// bound through the local stable id. This repairs legacy/mixed queues safely.</summary>
    private static async Task<IReadOnlyList<(string Shift, string? Cloud)>> ReadShiftIdentitiesAsync(
        SqliteConnection connection, int businessId, string nodeId, CancellationToken ct)
    {
        var result = new List<(string, string?)>();
        // This runs without a transaction and returns only the 200 most recently opened shifts of
        // the node, newest first.
        await using var command = Command(connection, null, businessId, nodeId,
            "SELECT shift_sync_id, cloud_shift_sync_id FROM local_cash_shifts WHERE business_id=$b AND node_id=$n " +
            "ORDER BY opened_at_utc DESC LIMIT 200");
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            result.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1)));
        return result;
    }

    /// <summary>
    /// The mapping works like this: null gives null, an exact local id returns itself, a cloud
    /// alias returns its local id, and an unknown id is returned unchanged. For example, with [(A,
    /// C)], a name of C gives A, A gives A, and X gives X.
    /// </summary>
    private static string? LocalShiftOf(IReadOnlyList<(string Shift, string? Cloud)> shifts, string? named)
    {
        if (named is null) return null;
        // Local ids are checked in a full first pass, so a local id match always wins over a cloud
        // alias that happens to have the same text.
        foreach (var pair in shifts) if (pair.Shift == named) return pair.Shift;
        foreach (var pair in shifts) if (pair.Cloud == named) return pair.Shift;
        return named;
    }

    /// <summary>
    /// Answers whether any movement of the shift has a journal entry still in flight. In-flight
    /// means pending, being dispatched, or dispatched without a confirmed acknowledgement. Only
    /// movements that have a journal row can count.
    /// </summary>
    private static async Task<bool> HasPendingShiftCashAsync(
        SqliteConnection connection, int businessId, string nodeId, string shift, CancellationToken ct)
    {
        await using var command = Command(connection, null, businessId, nodeId,
            "SELECT EXISTS(SELECT 1 FROM hybrid_edge_local_current_cash_movements AS m\n" +
            "INNER JOIN hybrid_edge_command_v2_journal AS j\n" +
            "  ON j.operation_id = m.source_operation_id AND j.business_id = m.business_id AND j.node_id = m.node_id\n" +
            "WHERE m.business_id=$b AND m.node_id=$n AND m.cash_shift_stable_sync_id=$shift\n" +
            "  AND j.transport_state IN ('pending','dispatching','ack_uncertain'))");
        command.Parameters.AddWithValue("$shift", shift);
        var value = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
    }

    /// <summary>
    /// Only outbox rows still in the 'pending' state count; a lifecycle command that has moved to
    /// any other state no longer blocks.
    /// </summary>
    private static async Task<bool> HasPendingOpenAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        int businessId, string nodeId, string shift, CancellationToken ct)
    {
        await using var command = Command(connection, transaction, businessId, nodeId,
            "SELECT EXISTS(SELECT 1 FROM local_cash_outbox WHERE business_id=$b AND node_id=$n " +
            "AND state='pending' AND operation_id=$shift AND command_type='cash-shift.lifecycle')");
        command.Parameters.AddWithValue("$shift", shift);
        var value = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
    }


    /// <summary>
    /// Matches only on the cloud id column, so a shift that has no cloud id recorded yet never
    /// matches here.
    /// </summary>
    private static async Task<bool> HasLocalShiftForCloudAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        int businessId, string nodeId, string cloudShiftSyncId, CancellationToken ct)
    {
        await using var command = Command(connection, transaction, businessId, nodeId,
            "SELECT EXISTS(SELECT 1 FROM local_cash_shifts WHERE business_id=$b AND node_id=$n AND cloud_shift_sync_id=$cloud)");
        command.Parameters.AddWithValue("$cloud", cloudShiftSyncId);
        var value = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
    }

    private static async Task SetStateAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        LocalCashOutboxItem item, string state, string? reason,
        DateTimeOffset? nextAttemptAt, bool countAttempt, CancellationToken ct)
    {
        // The state='pending' guard makes this a one-way step: once an item has left pending,
        // later calls change nothing.
        await using var command = Command(connection, transaction, item.BusinessId, item.NodeId,
            """
            UPDATE local_cash_outbox SET state=$state, attempts=attempts+$count, last_reason=$reason,
                next_attempt_at_utc=$next, updated_at_utc=$now
            WHERE business_id=$b AND node_id=$n AND id=$id AND state='pending'
            """);
        // The attempt counter grows by one only when countAttempt is true, so a state change can
        // be recorded without costing a retry.
        command.Parameters.AddWithValue("$count", countAttempt ? 1 : 0);
        command.Parameters.AddWithValue("$state", state);
        // The reason is cut to 200 characters by Truncate; a null reason is stored as SQL NULL.
        command.Parameters.AddWithValue("$reason", (object?)Truncate(reason, 200) ?? DBNull.Value);
        command.Parameters.AddWithValue("$next", nextAttemptAt is { } at ? Format(at) : DBNull.Value);
        // updated_at_utc uses the real clock here, not the Now() helper used by the adoption
        // methods.
        command.Parameters.AddWithValue("$now", Format(DateTimeOffset.UtcNow));
        command.Parameters.AddWithValue("$id", item.Id);
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static async Task EnqueueAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        int businessId, string nodeId, string operationId, string commandType,
        string userId, DateTimeOffset occurredAt, byte[] payload, CancellationToken ct)
    {
        await using var command = Command(connection, transaction, businessId, nodeId,
            """
            INSERT INTO local_cash_outbox(business_id,node_id,operation_id,idempotency_key,command_type,user_id,
                occurred_at_utc,payload_json,state,created_at_utc,updated_at_utc)
            VALUES($b,$n,$op,$key,$type,$user,$at,$payload,'pending',$at,$at)
            """);
        command.Parameters.AddWithValue("$op", operationId);
        // The idempotency key is the operation id with a fixed prefix, so an operation id maps to
        // exactly one key.
        command.Parameters.AddWithValue("$key", "local-cash:" + operationId);
        command.Parameters.AddWithValue("$type", commandType);
        command.Parameters.AddWithValue("$user", userId);
        // created_at_utc and updated_at_utc both start at the occurrence time, not at the insert
        // time.
        command.Parameters.AddWithValue("$at", Format(occurredAt));
        command.Parameters.AddWithValue("$payload", Encoding.UTF8.GetString(payload));
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static async Task<long> EnsureBalanceAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        int businessId, string nodeId, string shiftSyncId, string registerSyncId,
        decimal expected, DateTimeOffset now, CancellationToken ct)
    {
        // When the shift already has a balance row, its epoch is returned and nothing is inserted,
        // so repeated calls are idempotent.
        var existing = await ReadBalanceEpochAsync(connection, transaction, businessId, nodeId, shiftSyncId, ct)
            .ConfigureAwait(false);
        if (existing.HasValue) return existing.Value;
        // The first try reuses the highest epoch already used by this register, or 1 when the
        // register has none.
        var registerEpoch = await ReadRegisterEpochAsync(
            connection, transaction, businessId, nodeId, registerSyncId, ct).ConfigureAwait(false);
        var epoch = registerEpoch;
        const int writeAttempts = 2;
        // INSERT OR IGNORE skips the row silently when a constraint conflicts. The re-read then
        // finds nothing, and the next attempt tries one epoch higher. For example, with a register
        // at epoch 3, the tries are 3 and then 4.
        for (var attempt = 0; attempt < writeAttempts; attempt += 1)
        {
            await using (var command = Command(connection, transaction, businessId, nodeId,
                """
                INSERT OR IGNORE INTO hybrid_edge_local_current_cash_balances (
                    business_id, node_id, cash_shift_stable_sync_id, register_stable_sync_id, register_epoch,
                    cash_shift_version, expected_closing_amount, currency_code, is_open, updated_at_utc)
                VALUES ($b, $n, $shift, $register, $epoch, 1, $expected, 'TRY', 1, $now)
                """))
            {
                command.Parameters.AddWithValue("$shift", shiftSyncId);
                command.Parameters.AddWithValue("$register", registerSyncId);
                command.Parameters.AddWithValue("$epoch", epoch);
                command.Parameters.AddWithValue("$expected", Format(expected));
                command.Parameters.AddWithValue("$now", Format(now));
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            var committed = await ReadBalanceEpochAsync(connection, transaction, businessId, nodeId, shiftSyncId, ct)
                .ConfigureAwait(false);
            // A row found on re-read means the insert succeeded, or another writer created the row
            // within the transaction; either way its epoch is used.
            if (committed.HasValue) return committed.Value;
            epoch += 1;
        }
        // Reaching this point means both attempts were ignored, so the shift cannot be given a
        // balance row.
        throw new InvalidDataException("The local cash balance of the new shift could not be started.");
    }

    private static async Task<long?> ReadBalanceEpochAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        int businessId, string nodeId, string shiftSyncId, CancellationToken ct)
    {
        await using var command = Command(connection, transaction, businessId, nodeId,
            """
            SELECT register_epoch FROM hybrid_edge_local_current_cash_balances
            WHERE business_id=$b AND node_id=$n AND cash_shift_stable_sync_id=$shift
            """);
        command.Parameters.AddWithValue("$shift", shiftSyncId);
        var value = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // A missing row and a non-integer value both come back as null.
        return value is long epoch ? epoch : null;
    }

    private static async Task<long> ReadRegisterEpochAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        int businessId, string nodeId, string registerSyncId, CancellationToken ct)
    {
        await using var command = Command(connection, transaction, businessId, nodeId,
            """
            SELECT COALESCE(MAX(register_epoch), 1) FROM hybrid_edge_local_current_cash_balances
            WHERE business_id=$b AND node_id=$n AND register_stable_sync_id=$register
            """);
        command.Parameters.AddWithValue("$register", registerSyncId);
        var value = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        var epoch = Convert.ToInt64(value, CultureInfo.InvariantCulture);
        // Any epoch at or below zero, or at or above the fixed upper bound, is replaced by 1. With
        // no rows at all, COALESCE already yields 1.
        return epoch is > 0 and < 9007199254740991L ? epoch : 1;
    }

    private static async Task<LocalCashShiftView> ViewAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        int businessId, string nodeId, LocalCashShiftRow shift, CancellationToken ct)
    {
        // Without a balance row, the view starts from the opening amount and version 1.
        var balanceExpected = shift.OpeningAmount;
        var balanceVersion = 1L;
        await using (var balance = Command(connection, transaction, businessId, nodeId,
            """
            SELECT expected_closing_amount, cash_shift_version
            FROM hybrid_edge_local_current_cash_balances
            WHERE business_id=$b AND node_id=$n AND cash_shift_stable_sync_id=$shift
            """))
        {
            balance.Parameters.AddWithValue("$shift", shift.ShiftSyncId);
            await using var reader = await balance.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                balanceExpected = decimal.Parse(reader.GetString(0), NumberStyles.Number, CultureInfo.InvariantCulture);
                balanceVersion = reader.GetInt64(1);
            }
        }
        // The folded value is compared with movement rowids. Movements at or below it are treated
        // as already included in the balance row's expected amount.
        var folded = await ReadFoldedMovementsAsync(connection, transaction, businessId, nodeId, shift.ShiftSyncId, ct)
            .ConfigureAwait(false);
        var movements = new List<LocalCashMovementRow>();
        var unfolded = 0m;
        await using (var command = Command(connection, transaction, businessId, nodeId,
            """
            SELECT operation_id,shift_sync_id,movement_type,payment_method,amount,description,user_id,occurred_at_utc,
                rowid
            FROM local_cash_movements WHERE business_id=$b AND node_id=$n AND shift_sync_id=$shift
            ORDER BY occurred_at_utc, operation_id
            """))
        {
            command.Parameters.AddWithValue("$shift", shift.ShiftSyncId);
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var row = new LocalCashMovementRow(
                    reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                    decimal.Parse(reader.GetString(4), NumberStyles.Number, CultureInfo.InvariantCulture),
                    reader.IsDBNull(5) ? null : reader.GetString(5), reader.GetString(6),
                    Parse(reader.GetString(7)));
                movements.Add(row);
                // Every movement is listed, but only those with a rowid above the folded watermark
                // are added on top of the balance. For example, a balance of 100.00 with folded 5
                // and movements at rowid 4 (+20) and rowid 6 (-30) gives 70.00.
                if (reader.GetInt64(8) > folded) unfolded += row.SignedAmount;
            }
        }
        // The result is rounded to two decimals, with midpoints rounded away from zero; for
        // example, 70.005 becomes 70.01.
        var expectedClosing = decimal.Round(balanceExpected + unfolded, 2, MidpointRounding.AwayFromZero);
        return new LocalCashShiftView(shift, expectedClosing, balanceVersion, movements);
    }
}

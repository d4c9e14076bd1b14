/*
 * Builds the cash part of a day's payment summary from this node's local SQLite store and performs
 * register shift handovers. A handover closes one shift and opens another in a single transaction,
 * queues lifecycle commands in the outbox and keeps a handover log. The day summary reads shifts,
 * courier handover movements, courier holdings and the tips and payouts kept as per-shift
 * metadata, all inside the caller's transaction. Handovers and per-shift extras live in
 * local_node_metadata under keys prefixed by business and node, and the handover log is pruned as
 * it is written. Handovers run under the store's _gate, and change notifications are published
 * only after the transaction commits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DraviLin.PosKernel;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Reporting;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCashStore
{
    internal static readonly TimeSpan CloseHoldBound = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan ReportRetryDelay = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan ReportRetention = TimeSpan.FromDays(90);
    private static readonly TimeSpan OutboxRetention = TimeSpan.FromDays(30);
    private static readonly TimeSpan ShiftExtrasRetention = TimeSpan.FromDays(60);

    private sealed record StoredCloudOpenShift(
        string CashShiftSyncId,
        DateTimeOffset OpenedAtUtc,
        string OpenedByUserId,
        decimal OpeningAmount,
        decimal ExpectedClosingAmount);

    internal sealed record CourierCashView(
        DateTimeOffset? ReadAtUtc,
        IReadOnlyList<HybridEdgeLocalCurrentCourierCashV1> Couriers);

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions ExtrasJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Sums one day's tips, tip payouts, courier payouts, supplier payments and staff advances from
    /// the per-shift extras metadata, with a parallel set of pending totals. Without since, every
    /// entry counts as pending. With since, an entry is pending only when its outbox row exists and
    /// either is not Done or was last updated after since.
    /// </summary>
    private static async Task<LocalCashDayExtras> ReadDayExtrasAsync(SqliteConnection connection, SqliteTransaction transaction,
        int businessId, string nodeId, DateTimeOffset startUtc, DateTimeOffset endUtc, DateTimeOffset? since, CancellationToken ct)
    {
        var entries = new List<LocalCashExtraEntry>();
        await using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            // The substr comparison is an exact prefix match; LIKE would read the '%' that
            // escaping puts into node ids, and any '_', as wildcards.
            read.CommandText = "SELECT value FROM local_node_metadata WHERE substr(key, 1, length($prefix)) = $prefix";
            read.Parameters.AddWithValue("$prefix", ShiftExtrasPrefix(businessId, nodeId));
            await using var reader = await read.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // Values that Deserialize returns as null are skipped, so one unreadable shift
                // record does not fail the whole day.
                var shift = Deserialize(reader.GetString(0));
                if (shift is not null)
                {
                    // Half-open window: an entry stamped exactly at startUtc counts, one stamped
                    // exactly at endUtc belongs to the next day.
                    entries.AddRange(shift.Entries.Where(entry => entry.AtUtc >= startUtc && entry.AtUtc < endUtc));
                }
            }
        }

        decimal tipsIn = 0, tipsOut = 0, payouts = 0, pendingIn = 0, pendingOut = 0, pendingPayouts = 0;
        decimal suppliers = 0, advances = 0, pendingSuppliers = 0, pendingAdvances = 0;
        foreach (var entry in entries)
        {
            // With no since cut every entry is pending. ReadDayCashSectionAsync passes null, so
            // its pending sums equal the full sums.
            var pending = true;
            if (since is { } cut)
            {
                // One outbox lookup per entry, keyed by the entry's operation id, all within the
                // same transaction as the metadata read.
                await using var read = Command(connection, transaction, businessId, nodeId,
                    "SELECT state, updated_at_utc FROM local_cash_outbox WHERE business_id=$b AND node_id=$n AND operation_id=$op");
                read.Parameters.AddWithValue("$op", entry.OperationId);
                await using var reader = await read.ExecuteReaderAsync(ct).ConfigureAwait(false);
                // Example with cut at 18:00: no outbox row gives not pending; Done updated at
                // 17:30 gives not pending; Done updated at 18:10 gives pending; any other state
                // gives pending.
                pending = await reader.ReadAsync(ct).ConfigureAwait(false)
                    && (reader.GetString(0) != Done || Parse(reader.GetString(1)) > cut);
            }

            // Entries of any other kind match no case and are left out of every total.
            switch (entry.Kind)
            {
                case TipKind:
                    tipsIn += entry.Amount;
                    if (pending) { pendingIn += entry.Amount; }

                    break;
                case TipPayoutKind:
                    tipsOut += entry.Amount;
                    if (pending) { pendingOut += entry.Amount; }

                    break;
                case CourierPayoutKind:
                    payouts += entry.Amount;
                    if (pending) { pendingPayouts += entry.Amount; }

                    break;
                case SupplierPaymentKind:
                    suppliers += entry.Amount;
                    if (pending) { pendingSuppliers += entry.Amount; }

                    break;
                case StaffAdvanceKind:
                    advances += entry.Amount;
                    if (pending) { pendingAdvances += entry.Amount; }

                    break;
            }
        }

        // Argument order must match the positional parameters of LocalCashDayExtras, because
        // several are decimals that the compiler cannot tell apart.
        return new LocalCashDayExtras(tipsIn, tipsOut, payouts, pendingIn, pendingOut, pendingPayouts, suppliers, advances, pendingSuppliers, pendingAdvances);
    }

    /// <summary>
    /// The cash half of a day payment summary, read in the caller's transaction: this node's shifts
    /// that operated in [startUtc, endUtc) (a shift still open operates until now), each cut to the
    /// day from its own movements, the day's courier handovers, tips and payouts, and the cash the
    /// couriers still hold. No cloud read informs these figures; the work the cloud has not
    /// acknowledged by now is counted as pending.
    /// </summary>
    internal static async Task<LocalDayCashSection> ReadDayCashSectionAsync(SqliteConnection connection,
        SqliteTransaction transaction, int businessId, string nodeId, DateTimeOffset startUtc, DateTimeOffset endUtc,
        DateTimeOffset nowUtc, CancellationToken ct)
    {
        var rows = new List<LocalCashShiftRow>();
        // Overlap test: a shift counts if it opened before the day's end and closed, or for an
        // open shift 'now', at or after its start. Example: opened yesterday 22:00 and still open,
        // with the day starting 00:00, gives coalesce = now >= start, so it is included.
        await using (var command = Command(connection, transaction, businessId, nodeId,
            """
            SELECT shift_sync_id,register_sync_id,register_epoch,opened_at_utc,opened_by_user_id,opening_amount,closed_at_utc,closed_by_user_id,actual_closing_amount,source,cloud_shift_sync_id,cloud_reason,updated_at_utc
            FROM local_cash_shifts
            WHERE business_id=$b AND node_id=$n AND opened_at_utc < $end AND coalesce(closed_at_utc, $now) >= $start
            ORDER BY opened_at_utc, shift_sync_id
            """))
        {
            // Times are bound as formatted text, so these comparisons are text comparisons and
            // order correctly only as far as Format's output sorts like time.
            command.Parameters.AddWithValue("$start", Format(startUtc));
            command.Parameters.AddWithValue("$end", Format(endUtc));
            command.Parameters.AddWithValue("$now", Format(nowUtc));
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false)) rows.Add(ReadShift(reader));
        }

        var shifts = new List<LocalDayCashShift>(rows.Count);
        var pendingCount = 0;
        foreach (var row in rows)
        {
            // The view supplies the expected closing amount used for the shift's difference.
            var view = await ViewAsync(connection, transaction, businessId, nodeId, row, ct).ConfigureAwait(false);
            // all feeds the per-day cut below. Only the count of pending movements is kept, both
            // as the day's pending total and as the shift's has-pending flag.
            var (all, pending) = await ReadLocalCashAsync(connection, transaction, businessId, nodeId, row.ShiftSyncId, nowUtc, ct)
                .ConfigureAwait(false);
            // CashShiftDayPart cuts the shift to [startUtc, endUtc) from its own movements, giving
            // the balance at the day's start and end and whether the open and close fall inside
            // the day. The difference uses ActualClosingAmount, which stays null for a shift that
            // is still open.
            var day = PosDayCloseRules.CashShiftDayPart(row.OpenedAtUtc, row.ClosedAtUtc, row.OpeningAmount, all, startUtc, endUtc);
            pendingCount += pending.Count;
            // The store keeps the opener's id only; the name reads as the cash records' unknown name.
            shifts.Add(new LocalDayCashShift(UserDisplayName(null), row.OpenedAtUtc, row.ClosedAtUtc, row.OpeningAmount,
                day.DayOpeningAmount, day.CashInTotal, day.CashOutTotal, day.DayClosingAmount, row.ActualClosingAmount,
                row.ActualClosingAmount - view.ExpectedClosingAmount, row.IsOpen, day.OpenedInDay, day.ClosedInDay,
                pending.Count > 0));
        }

        // A courier handover is a cash-in movement whose payload names the courier.
        var handedOver = 0m;
        // Ordinal set, so courier ids that differ only in case count as different couriers.
        var couriers = new HashSet<string>(StringComparer.Ordinal);
        // Joining to local_cash_movements dates a handover by when the movement occurred rather
        // than when it was queued.
        await using (var command = Command(connection, transaction, businessId, nodeId,
            """
            SELECT o.payload_json FROM local_cash_outbox AS o
            INNER JOIN local_cash_movements AS m
              ON m.business_id = o.business_id AND m.node_id = o.node_id AND m.operation_id = o.operation_id
            WHERE o.business_id=$b AND o.node_id=$n AND o.command_type=$type
              AND m.occurred_at_utc >= $start AND m.occurred_at_utc < $end
            """))
        {
            // Only movement-creation commands are considered; other outbox command types never
            // count as handovers.
            command.Parameters.AddWithValue("$type", "cash-movement.created");
            command.Parameters.AddWithValue("$start", Format(startUtc));
            command.Parameters.AddWithValue("$end", Format(endUtc));
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                HybridEdgePosCashMovementPayloadV1 payload;
                try
                {
                    // The payload text is re-encoded as UTF-8 bytes because the parser takes
                    // bytes.
                    payload = HybridEdgePosCashMovementPayloadV1.ParseLocalCurrent(Encoding.UTF8.GetBytes(reader.GetString(0)));
                }
                catch (InvalidDataException)
                {
                    // A payload the parser rejects is left out of both the handed-over sum and the
                    // courier count instead of failing the summary.
                    continue;
                }

                // Movements without a courier id are ordinary cash-ins and are skipped.
                if (payload.CourierStableSyncId is not { } courier) continue;
                handedOver += payload.Amount;
                couriers.Add(courier);
            }
        }

        // Only couriers with a positive balance count as holding cash. A zero or negative balance
        // adds nothing to the held total or the courier count.
        var holding = (await ReadCourierCashAsync(connection, transaction, businessId, nodeId, ct).ConfigureAwait(false))
            .Couriers.Where(courier => courier.Amount > 0m).ToArray();
        // The courier count is the union of couriers who handed over today and couriers still
        // holding cash, so a courier in both groups is counted once.
        couriers.UnionWith(holding.Select(courier => courier.CourierStableSyncId));
        // A null since makes every extras entry pending; only the full totals are used below.
        var extras = await ReadDayExtrasAsync(connection, transaction, businessId, nodeId, startUtc, endUtc, null, ct)
            .ConfigureAwait(false);
        // The total difference takes only shifts that closed within the day and reads a null
        // difference as zero, so shifts still open or closed on another day add nothing.
        return new LocalDayCashSection(shifts, shifts.Count, shifts.Sum(shift => shift.CashInTotal),
            shifts.Sum(shift => shift.CashOutTotal), shifts.Where(shift => shift.ClosedInDay).Sum(shift => shift.Difference ?? 0m),
            handedOver, holding.Sum(courier => courier.Amount), couriers.Count, CloudFiguresKnown: false, pendingCount,
            extras.TipsReceived, extras.TipsPaidOut, extras.CourierPayouts, extras.SupplierPayments, extras.StaffAdvances);
    }

    private static readonly decimal MaximumAmount = 9_999_999.99m;

    /// <summary>
    /// The node id is escaped, so a ':' in it becomes %3A. The prefix for node "a" therefore cannot
    /// match keys of node "a:b", and the trailing ':' stops node "a" matching node "ab".
    /// </summary>
    private static string ShiftExtrasPrefix(int businessId, string nodeId)
        => ShiftExtrasKeyPrefix + businessId.ToString(CultureInfo.InvariantCulture) + ":" + Uri.EscapeDataString(nodeId) + ":";

    // ---- Durable handover log (read-model evidence only; authoritative handover state lives in kernel projections) ----

    private static readonly TimeSpan HandoverRetention = TimeSpan.FromDays(60);

    /// <summary>
    /// Closes the open shift as handed over by the giver and opens a new shift for the receiver on
    /// registerSyncId. Both lifecycle commands, both events and the handover record are written in
    /// one transaction. Retrying with the same operation id returns the stored result instead of a
    /// second handover.
    /// </summary>
    internal async Task<LocalCashHandoverResult> HandoverShiftAsync(
        int businessId,
        string nodeId,
        string registerSyncId,
        string? shiftSyncId,
        string giverUserId,
        decimal handedOverAmount,
        string receiverUserId,
        decimal receivedAmount,
        string operationId,
        CancellationToken ct)
    {
        // All validation runs before taking the gate, so malformed requests never wait on or block
        // other writers.
        RequireIdentity(businessId, nodeId);
        var operation = RequireUuid(operationId, "İşlem kimliği geçersiz.");
        RequireUuid(giverUserId, "Kullanıcı kimliği geçersiz.");
        RequireUuid(receiverUserId, "Teslim alan kişi geçersiz; listeden yeniden seçin.");
        RequireUuid(registerSyncId, "Kasa kimliği geçersiz.");
        // Ordinal comparison: ids that differ only in letter case are treated as different users.
        if (string.Equals(giverUserId, receiverUserId, StringComparison.Ordinal))
        {
            throw new LocalCashRefusedException("Kasayı kendinize devredemezsiniz; teslim alacak kişiyi seçin.");
        }
        RequireAmount(handedOverAmount, true);
        RequireAmount(receivedAmount, true);
        // The replay check below relies on this id being computed from the operation id alone, so
        // a retry finds the shift it opened the first time.
        var newShiftId = HybridEdgePosCashShiftHandoverV1.OpenOperationId(operation);
        // The gate serializes writers in this store instance, so the open-shift read and the close
        // below cannot interleave with another handover.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenAsync(ct).ConfigureAwait(false);
            // Any exception before CommitAsync leaves the transaction uncommitted, and disposing
            // it discards every write made in this call.
            await using var transaction = connection.BeginTransaction();

            // Replay first, so a delivery retry after a lost response answers with the completed
            // handover instead of being refused because no open shift remains.
            var replayOpened = await ReadShiftRowAsync(connection, transaction, businessId, nodeId, newShiftId, ct).ConfigureAwait(false);
            if (replayOpened is not null)
            {
                // On replay the closed shift is found through the operation id that closed it.
                // Finding the new shift without its closed shift means the stored data is
                // inconsistent, so it throws instead of answering half a result.
                var replayClosed = await ReadClosedByOperationAsync(connection, transaction, businessId, nodeId, operation, ct).ConfigureAwait(false)
                    ?? throw new InvalidDataException("The handed-over shift is missing.");
                var replayClosedView = await ViewAsync(connection, transaction, businessId, nodeId, replayClosed, ct).ConfigureAwait(false);
                var replayOpenedView = await ViewAsync(connection, transaction, businessId, nodeId, replayOpened, ct).ConfigureAwait(false);
                var replay = new LocalCashHandoverResult(replayClosedView, replayOpenedView);
                await transaction.CommitAsync(ct).ConfigureAwait(false);
                return replay;
            }

            // Only the node's current open shift can be handed over; with none open the request is
            // refused.
            var open = await ReadOpenRowAsync(connection, transaction, businessId, nodeId, ct).ConfigureAwait(false)
                ?? throw new LocalCashRefusedException("Devredilecek açık bir kasa vardiyası yok.");
            // A null shiftSyncId skips this check. A given one may match either the local or the
            // cloud id of the open shift; any other value means the screen is showing an older
            // shift.
            if (shiftSyncId is not null &&
                !string.Equals(shiftSyncId, open.ShiftSyncId, StringComparison.Ordinal) &&
                !string.Equals(shiftSyncId, open.CloudShiftSyncId, StringComparison.Ordinal))
            {
                throw new LocalCashRefusedException("Vardiya değişmiş; ekranı yenileyip tekrar deneyin.");
            }

            var now = Now();
            // Read before the close so that BalanceVersion and Movements describe the shift as it
            // stood while open.
            var before = await ViewAsync(connection, transaction, businessId, nodeId, open, ct).ConfigureAwait(false);

            // Close half — the exact lifecycle contract the cloud close handler expects, carrying the
            // handover evidence. Local open shifts are keyed by the shift id itself.
            await using (var update = Command(connection, transaction, businessId, nodeId,
                """
                UPDATE local_cash_shifts SET closed_at_utc=$now, closed_by_user_id=$user,
                    actual_closing_amount=$amount, updated_at_utc=$now
                WHERE business_id=$b AND node_id=$n AND shift_sync_id=$shift AND closed_at_utc IS NULL
                """))
            {
                update.Parameters.AddWithValue("$now", Format(now));
                update.Parameters.AddWithValue("$user", giverUserId);
                update.Parameters.AddWithValue("$amount", Format(handedOverAmount));
                update.Parameters.AddWithValue("$shift", open.ShiftSyncId);
                // The closed_at_utc IS NULL guard makes this update change exactly one row; zero
                // rows means the shift was closed between the read and this update.
                if (await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
                {
                    throw new InvalidDataException("The local cash shift did not close exactly once.");
                }
            }

            // Prefers the cloud's id for the shift so the close command and the handover link name
            // the shift the cloud knows; the local id is used before the cloud has assigned one.
            var fromShiftId = open.CloudShiftSyncId ?? open.ShiftSyncId;
            // Version example: BalanceVersion 3 with 2 local movements publishes 5. A version of 0
            // with no movements is raised to 1 by Math.Max.
            var closePayload = HybridEdgePosCashShiftLifecyclePayloadV1.CreateCanonicalPayload(
                "Close",
                fromShiftId,
                // Handed-over shifts carry movements the kernel never saw: the published version must be strictly ahead
                // of the transition its event assigns (stored version + 1), or the kernel skips the version-bearing
                // event and rejects the close with a version conflict.
                Math.Max(1L, before.BalanceVersion + before.Movements.Count),
                open.RegisterSyncId,
                open.RegisterEpoch,
                open.OpeningAmount,
                handedOverAmount,
                CurrencyCode,
                null,
                operation,
                true,
                null,
                null);
            // The close command is queued under the caller's operation id, the same id the replay
            // path uses to find the closed shift.
            await EnqueueAsync(connection, transaction, businessId, nodeId, operation, "cash-shift.lifecycle", giverUserId, now, closePayload, ct).ConfigureAwait(false);
            // Events are only appended here; they are published after the commit, so listeners
            // never see a handover that was rolled back.
            var closedNotification = await AppendEventAsync(connection, transaction, businessId, nodeId, "cash-shift", open.ShiftSyncId, operation, "cash-shift.closed", now, ct).ConfigureAwait(false);

            // Open half — a new register-terminal shift for the receiver, epoch from its register.
            var epoch = await EnsureBalanceAsync(connection, transaction, businessId, nodeId, newShiftId, registerSyncId, receivedAmount, now, ct).ConfigureAwait(false);
            // The new shift is stored open (no closed_at_utc) with the received amount as its
            // opening balance and source 'bridge'.
            await using (var insert = Command(connection, transaction, businessId, nodeId,
                """
                INSERT INTO local_cash_shifts(business_id,node_id,shift_sync_id,register_sync_id,register_epoch,
                    opened_at_utc,opened_by_user_id,opening_amount,source,updated_at_utc)
                VALUES($b,$n,$shift,$register,$epoch,$now,$user,$amount,'bridge',$now)
                """))
            {
                insert.Parameters.AddWithValue("$shift", newShiftId);
                insert.Parameters.AddWithValue("$register", registerSyncId);
                insert.Parameters.AddWithValue("$epoch", epoch);
                insert.Parameters.AddWithValue("$now", Format(now));
                insert.Parameters.AddWithValue("$user", receiverUserId);
                insert.Parameters.AddWithValue("$amount", Format(receivedAmount));
                await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // The open command uses the new shift id as its operation id and carries the handover
            // link: the source shift id and the amount handed over.
            var openPayload = HybridEdgePosCashShiftLifecyclePayloadV1.CreateCanonicalPayload(
                "Open",
                newShiftId,
                0,
                registerSyncId,
                epoch,
                receivedAmount,
                null,
                CurrencyCode,
                null,
                newShiftId,
                true,
                null,
                new HybridEdgePosCashShiftHandoverV1(fromShiftId, handedOverAmount));
            // Queued after the close command in the same transaction, so the outbox holds the
            // close ahead of the open.
            await EnqueueAsync(connection, transaction, businessId, nodeId, newShiftId, "cash-shift.lifecycle", receiverUserId, now, openPayload, ct).ConfigureAwait(false);
            var openedNotification = await AppendEventAsync(connection, transaction, businessId, nodeId, "cash-shift", newShiftId, newShiftId, "cash-shift.opened", now, ct).ConfigureAwait(false);

            // Durable handover evidence (latest closing charge → this open shift).
            var responsible = IsUuid(open.OpenedByUserId) ? open.OpenedByUserId! : giverUserId;
            // The record names the previous shift's opener as responsible when that id is a valid
            // UUID and the giver otherwise. It is keyed by the new shift id, so writing it again
            // for the same shift replaces it.
            await WriteHandoverAsync(connection, transaction, businessId, nodeId,
                new LocalCashHandoverRecord(newShiftId, open.ShiftSyncId, open.CloudShiftSyncId, responsible,
                    receiverUserId, handedOverAmount, receivedAmount, now), ct).ConfigureAwait(false);

            // Both rows are read back after the writes so the returned views show the stored
            // state, including the close time and amounts just set.
            var closedRow = await ReadShiftRowAsync(connection, transaction, businessId, nodeId, open.ShiftSyncId, ct).ConfigureAwait(false)
                ?? throw new InvalidDataException("The local cash shift disappeared.");
            var openedRow = await ReadShiftRowAsync(connection, transaction, businessId, nodeId, newShiftId, ct).ConfigureAwait(false)
                ?? throw new InvalidDataException("The local cash shift was not stored.");
            var closedView = await ViewAsync(connection, transaction, businessId, nodeId, closedRow, ct).ConfigureAwait(false);
            var openedView = await ViewAsync(connection, transaction, businessId, nodeId, openedRow, ct).ConfigureAwait(false);
            var result = new LocalCashHandoverResult(closedView, openedView);
            // Commit happens before publishing; if the commit throws, no notification goes out.
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            // The closed notification goes out before the opened one, matching the order of the
            // writes.
            Publish(closedNotification);
            Publish(openedNotification);
            return result;
        }
        finally
        {
            // Released on every path, including replay returns and refusals, so one failed
            // handover does not block later ones.
            _gate.Release();
        }
    }

    /// <summary>
    /// Lists this node's handover log, newest first. It runs outside the gate and without a
    /// transaction, so it may run alongside a handover and not see that handover's uncommitted
    /// record.
    /// </summary>
    internal async Task<IReadOnlyList<LocalCashHandoverRecord>> ReadHandoversAsync(int businessId, string nodeId, int limit, CancellationToken ct)
    {
        RequireIdentity(businessId, nodeId);
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM local_node_metadata WHERE substr(key, 1, length($prefix)) = $prefix";
        command.Parameters.AddWithValue("$prefix", HandoverPrefix(businessId, nodeId));
        var records = new List<LocalCashHandoverRecord>();
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // Reads with default serializer options, the same ones WriteHandoverAsync writes with;
            // changing one side alone would stop records from parsing.
            try
            {
                var record = JsonSerializer.Deserialize<LocalCashHandoverRecord>(reader.GetString(0));
                if (record is not null) { records.Add(record); }
            }
            catch (JsonException)
            {
                // A record that no longer parses is skipped; the authoritative handover state lives elsewhere.
            }
        }
        // Sorting happens after every stored record is loaded. The limit is clamped, so 0 returns
        // 1 record and 500 returns 100.
        return records.OrderByDescending(record => record.AtUtc).Take(Math.Clamp(limit, 1, 100)).ToArray();
    }

    /// <summary>
    /// Upserts one handover record and then prunes this node's old records. It uses the caller's
    /// transaction, so both steps commit or roll back with the handover.
    /// </summary>
    private async Task WriteHandoverAsync(SqliteConnection connection, SqliteTransaction transaction, int businessId, string nodeId, LocalCashHandoverRecord record, CancellationToken ct)
    {
        var prefix = HandoverPrefix(businessId, nodeId);
        await using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            insert.CommandText = """
                INSERT INTO local_node_metadata (key, value, updated_at_utc) VALUES ($key, $value, $now)
                ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at_utc = excluded.updated_at_utc;
                """;
            // One key per receiving shift: prefix + new shift id.
            insert.Parameters.AddWithValue("$key", prefix + record.ToShiftSyncId);
            insert.Parameters.AddWithValue("$value", JsonSerializer.Serialize(record));
            // updated_at_utc is the handover's own time, which the retention prune below compares
            // against.
            insert.Parameters.AddWithValue("$now", Format(record.AtUtc));
            await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        // Pruning runs on each write, so the log shrinks only when handovers happen on this node.
        await using var prune = connection.CreateCommand();
        prune.Transaction = transaction;
        // The prefix limits the delete to this business and node. Example: with 60 days retention,
        // records whose time is older than Now() minus 60 days are removed, including ones still
        // readable.
        prune.CommandText = "DELETE FROM local_node_metadata WHERE substr(key, 1, length($prefix)) = $prefix AND updated_at_utc < $cutoff";
        prune.Parameters.AddWithValue("$prefix", prefix);
        prune.Parameters.AddWithValue("$cutoff", Format(Now() - HandoverRetention));
        await prune.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Same key shape as ShiftExtrasPrefix with a different leading prefix, so handover records and
    /// shift extras never share keys.
    /// </summary>
    private static string HandoverPrefix(int businessId, string nodeId)
        => HandoverKeyPrefix + businessId.ToString(CultureInfo.InvariantCulture) + ":" + Uri.EscapeDataString(nodeId) + ":";

    /// <summary>
    /// The sign picks the direction and the stored amount is always non-negative: -25 gives CashOut
    /// 25, 40 gives CashIn 40, and 0 gives CashIn 0.
    /// </summary>
    internal static PosCashShiftDayMovement ToDayMovement(decimal signed, DateTimeOffset at) => signed >= 0m
        ? new PosCashShiftDayMovement("CashIn", signed, at)
        : new PosCashShiftDayMovement("CashOut", -signed, at);
}

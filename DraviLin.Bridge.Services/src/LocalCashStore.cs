/*
 * Keeps a node's local cash state in SQLite. It stores a per-courier cash snapshot as one JSON
 * value in local_node_metadata, keyed by business and node. When the snapshot is read, it
 * subtracts courier payouts from local_cash_outbox and adds cash collections from the command
 * journal that the snapshot does not yet count. The last cloud state of each cash shift is kept in
 * memory with the time it was recorded. A changed state appends a cash-shift event and publishes
 * it after commit, and that state also anchors the expected closing amount of an open shift.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCashStore
{
    /// <summary>
    /// The full key is built by CourierCashKey from this prefix, the business id and the escaped
    /// node id.
    /// </summary>
    private const string CourierCashKeyPrefix = "local-cash.courier-cash:";
    private readonly LocalNodeDatabaseService _database;
    private readonly LocalNodeEventBroadcastService _events;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// A single permit. Within this code only RememberCollectingCourierAsync waits on it, so two
    /// such calls cannot both read the same list and each write back a list that lacks the other's
    /// courier.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile bool _initialized;
    /// <summary>
    /// Keyed with ordinal comparison, so ids that differ only in letter case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _closeHoldStartedAt = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, bool> _closesSentBeforeCash = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the last cloud state for each cash shift id, with the local time it was recorded.
    /// ReadCloudOpenShiftCoreAsync uses ConfirmedAt as the cut-off for journal commands acked after
    /// that state.
    /// </summary>
    private readonly ConcurrentDictionary<string, (HybridEdgeLocalCurrentCashShiftStateV1 State, DateTimeOffset ConfirmedAt)>
        _cloudShifts = new(StringComparer.Ordinal);

    internal const string BridgeSource = "bridge";
    internal const string CloudSource = "cloud";

    /// <summary>
    /// Pending, Done, Rejected and Abandoned are compared with local_cash_outbox.state. Done,
    /// Rejected and Abandoned end a local movement's effect on the expected cash.
    /// </summary>
    private const string Pending = "pending", Done = "done", Rejected = "rejected", Abandoned = "abandoned", CurrencyCode = "TRY";

    internal const int MaximumCloudAnswers = 48;

    /// <summary>
    /// The name shown for a user in cash records; a blank or unknown name reads as "Personel".
    /// </summary>
    internal static string UserDisplayName(string? name) =>
        string.IsNullOrWhiteSpace(name) ? "Personel" : name.Trim();

    // Courier cash: the stored list is a snapshot of what each courier holds. Payouts recorded
    // after it was stored are subtracted per courier when it is read, and cash collections the
    // list does not yet count are added.
    internal async Task RememberCourierCashAsync(
        int businessId,
        string nodeId,
        HybridEdgeLocalCurrentCourierCashResponseV1 list,
        CancellationToken ct,
        DateTimeOffset? storedAt = null)
    {
        // The upsert replaces the whole list and its updated_at_utc. That timestamp is the cut-off
        // the read side uses to decide what the snapshot already counts.
        using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO local_node_metadata (key, value, updated_at_utc) VALUES ($key, $value, $now)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at_utc = excluded.updated_at_utc;
            """;
        command.Parameters.AddWithValue("$key", CourierCashKey(businessId, nodeId));
        // The list is serialized to UTF-8 JSON bytes and decoded back to text for the value
        // column.
        command.Parameters.AddWithValue("$value", System.Text.Encoding.UTF8.GetString(list.ToJsonUtf8()));
        // A caller that passes storedAt keeps an older cut-off. The default "now" marks everything
        // up to this moment as counted.
        command.Parameters.AddWithValue("$now", Format(storedAt ?? Now()));
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A courier whose cash collection was accepted here joins the stored courier cash list when
    /// the list lacks it, holding nothing of its own: its collections are added when the list is
    /// read. The list keeps the time it was stored, the cut-off of what it already counts (a new
    /// list counts nothing yet), so no collection or payout is counted twice or dropped.
    /// </summary>
    internal async Task RememberCollectingCourierAsync(
        int businessId,
        string nodeId,
        HybridEdgeLocalCurrentCourierCashV1 courier,
        CancellationToken ct)
    {
        // The read and the write below must not interleave with another call, or an appended
        // courier could be lost.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            HybridEdgeLocalCurrentCourierCashResponseV1? list = null;
            // The epoch stays the cut-off when no row exists or the row fails to parse, so a
            // freshly built list counts nothing. Every done payout and acked collection after the
            // epoch is then applied on read.
            var storedAt = DateTimeOffset.UnixEpoch;
            using (var connection = await OpenAsync(ct).ConfigureAwait(false))
            {
                await using var read = connection.CreateCommand();
                read.CommandText = "SELECT value, updated_at_utc FROM local_node_metadata WHERE key = $key";
                read.Parameters.AddWithValue("$key", CourierCashKey(businessId, nodeId));
                await using var reader = await read.ExecuteReaderAsync(ct).ConfigureAwait(false);
                // The key is the conflict target of the upsert, so at most one row exists.
                if (await reader.ReadAsync(ct).ConfigureAwait(false))
                    try
                    {
                        list = HybridEdgeLocalCurrentCourierCashResponseV1.Parse(
                            System.Text.Encoding.UTF8.GetBytes(reader.GetString(0)));
                        storedAt = Parse(reader.GetString(1));
                    }
                    catch (Exception exception) when (exception is InvalidDataException or FormatException)
                    {
                        // A corrupt row is treated as absent. The list is rebuilt with only this
                        // courier, overwriting the stored value.
                        list = null;
                    }
            }

            // The id match is ordinal. A courier already listed leaves the row, and its timestamp,
            // untouched.
            if (list?.Couriers.Any(listed => string.Equals(
                    listed.CourierStableSyncId, courier.CourierStableSyncId, StringComparison.Ordinal)) == true)
                return;
            // The existing ReadAtUtc is kept, or "now" is used when there was no list. Passing the
            // old storedAt keeps the cut-off: with a list stored at 10:00, appending a courier at
            // 11:00 still stores 10:00, so payouts done at 10:30 stay subtracted.
            await RememberCourierCashAsync(businessId, nodeId, new HybridEdgeLocalCurrentCourierCashResponseV1(
                    list?.ReadAtUtc ?? Now(), [.. list?.Couriers ?? [], courier]), ct, storedAt)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    internal async Task<CourierCashView> ReadCourierCashAsync(
        int businessId,
        string nodeId,
        CancellationToken ct)
    {
        using var connection = await OpenAsync(ct).ConfigureAwait(false);
        // Opens its own connection and reads without a transaction.
        return await ReadCourierCashAsync(connection, null, businessId, nodeId, ct).ConfigureAwait(false);
    }

    private static async Task<CourierCashView> ReadCourierCashAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        int businessId,
        string nodeId,
        CancellationToken ct)
    {
        HybridEdgeLocalCurrentCourierCashResponseV1? list = null;
        // This value is never compared when parsing fails, because any failure leaves list null
        // and returns early.
        var storedAt = DateTimeOffset.MinValue;
        await using var read = connection.CreateCommand();
        // Microsoft.Data.Sqlite requires a command to carry the connection's pending transaction.
        // Setting it also lets the read see the caller's uncommitted writes.
        read.Transaction = transaction;
        read.CommandText = "SELECT value, updated_at_utc FROM local_node_metadata WHERE key = $key";
        read.Parameters.AddWithValue("$key", CourierCashKey(businessId, nodeId));
        await using (var reader = await read.ExecuteReaderAsync(ct).ConfigureAwait(false))
            if (await reader.ReadAsync(ct).ConfigureAwait(false))
                try
                {
                    list = HybridEdgeLocalCurrentCourierCashResponseV1.Parse(
                        System.Text.Encoding.UTF8.GetBytes(reader.GetString(0)));
                    storedAt = Parse(reader.GetString(1));
                }
                catch (Exception exception) when (exception is InvalidDataException or FormatException)
                {
                    list = null;
                }

        if (list is null)
            return new CourierCashView(null, []);
        var taken = new Dictionary<string, decimal>(StringComparer.Ordinal);
        await using (var command = Command(
                         connection, transaction, businessId, nodeId,
                         """
                         SELECT payload_json, state, updated_at_utc FROM local_cash_outbox
                         WHERE business_id=$b AND node_id=$n AND command_type=$type AND payload_json LIKE '%"courierStableSyncId"%'
                         """))
        {
            command.Parameters.AddWithValue("$type", "cash-movement.created");
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // A done payout updated at or before the list's store time is taken as counted by
                // the snapshot. Rows in any other state, or done later, are subtracted. For
                // example, with a list stored at 10:00, a payout done at 09:59 is skipped and one
                // done at 10:05 is subtracted.
                if (reader.GetString(1) == Done && Parse(reader.GetString(2)) <= storedAt)
                    continue;
                HybridEdgePosCashMovementPayloadV1 payout;
                try
                {
                    payout = HybridEdgePosCashMovementPayloadV1.ParseLocalCurrent(
                        System.Text.Encoding.UTF8.GetBytes(reader.GetString(0)));
                }
                catch (InvalidDataException)
                {
                    // An unparseable payload is skipped rather than failing the whole read.
                    continue;
                }

                // Payouts with no courier id are ignored. Amounts add up per id, so payouts of 20
                // and 30 give 50.
                if (payout.CourierStableSyncId is { } courierStableSyncId)
                    taken[courierStableSyncId] =
                        taken.GetValueOrDefault(courierStableSyncId) + payout.Amount;
            }
        }

        // Cash collections the stored list does not count yet raise the courier's amount and count.
        var collected = await ReadUncountedCourierCollectionsAsync(
            connection, transaction, businessId, nodeId, storedAt, ct).ConfigureAwait(false);
        return new CourierCashView(list.ReadAtUtc, [.. list.Couriers.Select(courier =>
        {
            var paidOut = taken.GetValueOrDefault(courier.CourierStableSyncId);
            // Collections are matched through the courier's user id. A courier without one gets
            // (0, 0).
            var extra = courier.UserStableSyncId is { } u && collected.TryGetValue(u, out var c) ? c : (0m, 0);
            // Unchanged couriers are returned as they are. For example, Amount 100 with two
            // collections totalling 40 and a payout of 50 gives Amount 90 and CollectionCount plus
            // 2.
            return paidOut == 0m && extra.Item2 == 0
                ? courier
                : courier with { Amount = courier.Amount + extra.Item1 - paidOut, CollectionCount = courier.CollectionCount + extra.Item2 };
        })]);
    }

    private static async Task<Dictionary<string, (decimal Amount, int Count)>> ReadUncountedCourierCollectionsAsync(
        SqliteConnection connection, SqliteTransaction? transaction, int businessId, string nodeId,
        DateTimeOffset listStoredAt, CancellationToken ct)
    {
        // User ids are compared ignoring case here, unlike the ordinal courier ids above.
        var collected = new Dictionary<string, (decimal Amount, int Count)>(StringComparer.OrdinalIgnoreCase);
        // Joins each manual payment command to its ledger row on all five identifying columns. The
        // payment counts as cash when its policy says it affects the cash drawer, or, with no
        // policy row, when its tender category is Cash. Only accepted payments under
        // courier-payment keys in a live or acked transport state qualify.
        await using var command = Command(connection, transaction, businessId, nodeId,
                         """
                         SELECT journal.user_id, journal.transport_state, journal.acked_at_utc,
                                coalesce(payment.captured_amount, payment.amount)
                         FROM hybrid_edge_command_v2_journal AS journal
                         JOIN hybrid_edge_local_current_order_payment_ledger AS payment
                           ON payment.business_id = journal.business_id
                          AND payment.node_id = journal.node_id
                          AND payment.order_stable_sync_id = journal.aggregate_id
                          AND payment.source_operation_id = journal.operation_id
                          AND payment.idempotency_key = journal.idempotency_key
                         LEFT JOIN hybrid_edge_local_current_payment_policies AS policy
                           ON policy.business_id = payment.business_id
                          AND policy.node_id = payment.node_id
                          AND policy.payment_type_stable_sync_id = payment.payment_type_stable_sync_id
                         WHERE journal.business_id = $b AND journal.node_id = $n
                           AND journal.command_type = $manual
                           AND journal.idempotency_key LIKE 'courier-payment:%'
                           AND journal.transport_state IN ('pending', 'dispatching', 'ack_uncertain', 'acked')
                           AND payment.status = 'Accepted'
                           AND coalesce(policy.affects_cash_drawer, payment.tender_category = 'Cash') = 1
                         """);
        command.Parameters.AddWithValue("$manual", "payment.manual-created");
        await using (var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false))
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // Rows with no user or no amount cannot be attributed, so they are skipped.
                if (reader.IsDBNull(0) || reader.IsDBNull(3))
                    continue;
                // An acked collection acked at or before the list's store time, or with no ack
                // time, is taken as counted. Pending, dispatching and ack_uncertain collections
                // are always added.
                if (reader.GetString(1) == "acked" &&
                    (reader.IsDBNull(2) || Parse(reader.GetString(2)) <= listStoredAt))
                    continue;
                // The amount is read in invariant culture, so "12.50" gives 12.50. Unparseable,
                // zero or negative amounts are skipped.
                if (!decimal.TryParse(reader.GetString(3), NumberStyles.Number,
                        CultureInfo.InvariantCulture, out var amount) || amount <= 0) continue;
                var user = reader.GetString(0);
                // A user seen for the first time starts from (0, 0).
                var prior = collected.GetValueOrDefault(user);
                collected[user] = (prior.Amount + amount, prior.Count + 1);
            }
        return collected;
    }

    // A stored per-courier list is a precondition of a handover: without it, or without the
    // courier in it, nothing is recorded, and the amount must still match the listed amount.
    private static async Task<string> RequireCourierHandoverAsync(
        SqliteConnection connection, SqliteTransaction? transaction, int businessId, string nodeId,
        string courierStableSyncId, decimal amount, CancellationToken ct)
    {
        // Reads through the caller's connection and transaction, so the check sees the same state
        // the handover is written into.
        var view = await ReadCourierCashAsync(connection, transaction, businessId, nodeId, ct).ConfigureAwait(false);
        // The match is ordinal, whereas CourierPayoutNoteAsync matches ignoring case.
        var courier = view.Couriers.FirstOrDefault(candidate => string.Equals(
            candidate.CourierStableSyncId, courierStableSyncId, StringComparison.Ordinal));
        // A null ReadAtUtc means no list was ever stored. Otherwise the list exists but lacks this
        // courier.
        if (courier is null)
            throw new LocalCashRefusedException(view.ReadAtUtc is null
                ? "Kuryelerin nakdi bu Bridge'e henüz gelmedi; teslim kaydedilmedi. İnternet bağlantısı gelince liste dolar, sonra tekrar deneyin."
                : "Bu kurye listede yok; teslim kaydedilmedi. Listeyi yenileyip tekrar deneyin.");
        // The amount must equal the adjusted amount exactly. If the list showed 120 and a 30
        // collection then arrived, the courier now holds 150, and a handover of 120 is refused.
        if (courier.Amount != amount)
            throw new LocalCashRefusedException(
                "Kuryedeki tutar bu arada değişti; teslim kaydedilmedi. Listeyi yenileyip yeniden teslim alın.");
        // The note is capped at 500 characters.
        return Truncate("Kuryeden teslim alındı: " + courier.Name, 500);
    }

    private static async Task<string> CourierPayoutNoteAsync(
        SqliteConnection connection, SqliteTransaction? transaction,
        int businessId, string nodeId, string courierStableSyncId, string? fallbackName, CancellationToken ct)
    {
        // Case-insensitive, so that an id in another letter case still finds the courier's name.
        var name = (await ReadCourierCashAsync(connection, transaction, businessId, nodeId, ct).ConfigureAwait(false))
            .Couriers.FirstOrDefault(candidate => string.Equals(
                candidate.CourierStableSyncId, courierStableSyncId, StringComparison.OrdinalIgnoreCase))?.Name;
        // The caller's name is only the fallback: a name from the stored list wins.
        name ??= string.IsNullOrWhiteSpace(fallbackName) ? null : fallbackName.Trim();
        // With no name from the list or the caller, the note is the bare label.
        return Truncate(name is null ? "Kurye ücreti" : "Kurye ücreti: " + name, 500);
    }

    private static string CourierCashKey(int businessId, string nodeId) =>
        CourierCashKeyPrefix + businessId.ToString(CultureInfo.InvariantCulture) + ":" + Uri.EscapeDataString(nodeId);

    public LocalCashStore(
        LocalNodeDatabaseService database,
        LocalNodeEventBroadcastService events,
        TimeProvider timeProvider)
    {
        _database = database;
        _events = events;
        _timeProvider = timeProvider;
    }

    internal async Task RememberCloudShiftAsync(
        HybridEdgeLocalCurrentCashShiftStateV1? state,
        int businessId,
        string nodeId,
        CancellationToken ct)
    {
        // Null states and states whose shift id fails IsUuid are dropped without being stored.
        if (state is null || !IsUuid(state.CashShiftSyncId))
            return;
        var now = Now();
        // Only IsOpen and the three amounts count as a change. Other fields of the state can
        // differ without raising an event.
        var changed = !_cloudShifts.TryGetValue(state.CashShiftSyncId, out var previous)
            || previous.State.IsOpen != state.IsOpen
            || previous.State.OpeningAmount != state.OpeningAmount
            || previous.State.ExpectedClosingAmount != state.ExpectedClosingAmount
            || previous.State.ActualClosingAmount != state.ActualClosingAmount;
        // The entry is replaced even when nothing changed, so ConfirmedAt moves forward with every
        // report. That moves the acked-after cut-off used for expected cash.
        _cloudShifts[state.CashShiftSyncId] = (state, now);
        // An unchanged state appends no event.
        if (!changed)
            return;

        using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(false);
        // The "cloud-state:" key carries the tick count of "now", making it distinct for each
        // recorded change.
        var notification = await AppendEventAsync(
            connection, transaction, businessId, nodeId, "cash-shift", state.CashShiftSyncId,
            "cloud-state:" + now.UtcTicks.ToString(CultureInfo.InvariantCulture), "cash-shift.cloud-state", now, ct)
            .ConfigureAwait(false);
        await transaction.CommitAsync(ct).ConfigureAwait(false);
        // Publishing happens after commit, so listeners only hear of an event that was stored.
        Publish(notification);
    }

    /// <summary>
    /// Answers from memory only. A null or unrecorded id gives null.
    /// </summary>
    internal HybridEdgeLocalCurrentCashShiftStateV1? CloudShift(string? cashShiftSyncId) =>
        cashShiftSyncId is not null && _cloudShifts.TryGetValue(cashShiftSyncId, out var known)
            ? known.State
            : null;

    private const string ShiftColumns =
        "shift_sync_id,register_sync_id,register_epoch,opened_at_utc,opened_by_user_id,opening_amount,closed_at_utc,closed_by_user_id,actual_closing_amount,source,cloud_shift_sync_id,cloud_reason,updated_at_utc";

    internal const string CashNotSyncedOutcome = "cash_not_synced";
    internal const string CashCloseBeforeCashOutcome = "cash_close_before_cash";
    internal const string CashMovementLateShiftOutcome = "cash_movement_late_shift";
    internal const string CashMovementUnbookedOutcome = "cash_movement_unbooked";
    internal const string CashShiftUnknownOutcome = "cash_shift_unknown";
    internal const string CashShiftClosedOnCloudOutcome = "cash_shift_closed_on_cloud";

    private const string FoldedMovementsKeyPrefix = "local-cash.folded-movements:";
    private const string CloudOpenShiftKeyPrefix = "local-cash.cloud-open-shift:";

    internal async Task<(decimal OpeningAmount, decimal ExpectedClosingAmount, DateTimeOffset OpenedAtUtc)?>
        ReadCloudOpenShiftAsync(
            int businessId,
            string nodeId,
            LocalCashShiftRow open,
            CancellationToken ct)
    {
        // Drops FoldedThrough, which only the core method returns.
        var core = await ReadCloudOpenShiftCoreAsync(businessId, nodeId, open, ct).ConfigureAwait(false);
        return core is { } value
            ? (value.OpeningAmount, value.ExpectedClosingAmount, value.OpenedAtUtc)
            : ((decimal, decimal, DateTimeOffset)?)null;
    }

    // Expected cash = the cloud's expected closing amount plus the effect of the cash movements
    // this node holds that the cloud had not applied when its shift state was confirmed, plus the
    // local drawer movements whose outbox entry is not done yet.
    private async Task<(decimal OpeningAmount, decimal ExpectedClosingAmount, DateTimeOffset OpenedAtUtc, long FoldedThrough)?>
        ReadCloudOpenShiftCoreAsync(
            int businessId,
            string nodeId,
            LocalCashShiftRow open,
            CancellationToken ct)
    {
        // Returns null when the local shift is closed, the cloud state for its cloud id (or its
        // own id when there is none) is unknown, or the cloud reports that shift closed.
        if (!open.IsOpen || !_cloudShifts.TryGetValue(
                open.CloudShiftSyncId ?? open.ShiftSyncId, out var known) || !known.State.IsOpen)
            return null;
        using var connection = await OpenAsync(ct).ConfigureAwait(false);
        decimal unapplied = 0m;
        // Selects movements of the cloud shift whose journal command is still in flight, or was
        // acked after ConfirmedAt. Rejected and dependency-rejected commands are left out.
        await using (var payments = Command(connection, null, businessId, nodeId,
                         """
                         SELECT m.previous_expected_closing_amount, m.resulting_expected_closing_amount
                         FROM hybrid_edge_local_current_cash_movements AS m
                         INNER JOIN hybrid_edge_command_v2_journal AS j
                           ON j.operation_id = m.source_operation_id
                          AND j.business_id = m.business_id AND j.node_id = m.node_id
                         WHERE m.business_id=$b AND m.node_id=$n AND m.cash_shift_stable_sync_id=$shift
                           AND (j.transport_state NOT IN ('acked', 'rejected', 'dependency_rejected')
                                OR j.transport_state = 'acked' AND j.acked_at_utc > $since)
                         """))
        {
            // The journal movements are filtered by the cloud shift id, falling back to the local
            // id.
            payments.Parameters.AddWithValue("$shift", open.CloudShiftSyncId ?? open.ShiftSyncId);
            // The bound time is fixed-width UTC text with seven fractional digits. The text
            // comparison with acked_at_utc is chronological only when that column uses the same
            // format.
            payments.Parameters.AddWithValue(
                "$since", known.ConfirmedAt.UtcDateTime.ToString(
                    "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture));
            await using var reader = await payments.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
                unapplied += decimal.Parse(
                    reader.GetString(1),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture)
                    - decimal.Parse(
                        reader.GetString(0),
                        NumberStyles.Number,
                        CultureInfo.InvariantCulture);
        }

        // Tracks the largest rowid among the shift's local movements, whatever their outbox state.
        long folded = 0;
        await using (var payments = Command(connection, null, businessId, nodeId,
                         """
                         SELECT m.rowid, m.movement_type, m.amount, o.state FROM local_cash_movements AS m
                         LEFT JOIN local_cash_outbox AS o
                           ON o.business_id = m.business_id AND o.node_id = m.node_id AND o.operation_id = m.operation_id
                         WHERE m.business_id=$b AND m.node_id=$n AND m.shift_sync_id=$shift
                         """))
        {
            // The local movements are filtered by the local shift id.
            payments.Parameters.AddWithValue("$shift", open.ShiftSyncId);
            await using var reader = await payments.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                folded = Math.Max(folded, reader.GetInt64(0));
                // Movements with no outbox row, or one in a terminal state, add nothing.
                if (!reader.IsDBNull(3) && reader.GetString(3) is not (Done or Rejected or Abandoned))
                {
                    var total = decimal.Parse(reader.GetString(2), NumberStyles.Number, CultureInfo.InvariantCulture);
                    // Increase types add their amount and all others subtract it. For example, a
                    // cloud expected amount of 500, +60 from the journal and a pending local
                    // withdrawal of 20 give 540.
                    unapplied += HybridEdgePosCashMovementTypesV1.IsIncrease(reader.GetString(1)) ? total : -total;
                }
            }
        }

        return (known.State.OpeningAmount, known.State.ExpectedClosingAmount + unapplied, known.State.OpenedAtUtc, folded);
    }

    internal static async Task WriteFoldedMovementsAsync(SqliteConnection connection, SqliteTransaction transaction,
        int businessId, string nodeId, string shiftSyncId, long foldedThrough, CancellationToken ct)
    {
        // Writes inside the caller's transaction, so the watermark commits or rolls back with the
        // caller's other writes.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO local_node_metadata (key, value, updated_at_utc) VALUES ($key, $value, $now)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at_utc = excluded.updated_at_utc;
        """;
        command.Parameters.AddWithValue("$key", FoldedMovementsKey(businessId, nodeId, shiftSyncId));
        // The rowid watermark is stored as invariant-culture text.
        command.Parameters.AddWithValue("$value", foldedThrough.ToString(CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$now", Format(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    internal const string TipKind = "tip";
    internal const string TipPayoutKind = "tip-payout";
    internal const string CourierPayoutKind = "courier-payout";

    internal const string SupplierPaymentKind = "supplier-payment";

    internal const string StaffAdvanceKind = "staff-advance";

    private const string ShiftExtrasKeyPrefix = "local-cash.shift-extras:";
    private const int MaximumShiftExtras = 1000;

    private const string HandoverKeyPrefix = "local-cash.handover:";
}

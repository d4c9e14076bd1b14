/*
 * Provides the shared plumbing for the local cash store, which keeps cash shifts and movements for
 * one business and node in SQLite. The shift readers all use the same thirteen-column SELECT so
 * that ReadShift can map any of their rows, and every query is built through Command so it is
 * scoped by business id and node id. Other helpers append journal events, validate identities and
 * amounts, and format values as invariant text. Per-shift extras such as tips are held as one JSON
 * document per shift in local_node_metadata, and ReadLocalCashAsync merges two movement tables
 * into totals and still-unacknowledged items.
 */
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Reporting;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCashStore
{
    /// <summary>
    /// Maps by column position, so the order must match the SELECT lists below. Amounts are stored
    /// as text and parsed with the invariant culture, and timestamps go through Parse so they come
    /// back in UTC.
    /// </summary>
    private static LocalCashShiftRow ReadShift(SqliteDataReader reader) =>
        new(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetInt64(2),
            Parse(reader.GetString(3)),
            reader.GetString(4),
            decimal.Parse(reader.GetString(5), NumberStyles.Number, CultureInfo.InvariantCulture),
            reader.IsDBNull(6) ? null : Parse(reader.GetString(6)),
            reader.IsDBNull(7) ? null : reader.GetString(7),
            reader.IsDBNull(8) ? null : decimal.Parse(reader.GetString(8), NumberStyles.Number, CultureInfo.InvariantCulture),
            reader.GetString(9),
            reader.IsDBNull(10) ? null : reader.GetString(10),
            reader.IsDBNull(11) ? null : reader.GetString(11),
            Parse(reader.GetString(12)));

    /// <summary>
    /// Returns the first row whose closed_at_utc is null, or null when the node has no open shift.
    /// </summary>
    private static async Task<LocalCashShiftRow?> ReadOpenRowAsync(SqliteConnection connection, SqliteTransaction? transaction, int businessId, string nodeId, CancellationToken ct)
    {
        await using var command = Command(connection, transaction, businessId, nodeId,
            """
            SELECT shift_sync_id,register_sync_id,register_epoch,opened_at_utc,opened_by_user_id,opening_amount,closed_at_utc,closed_by_user_id,actual_closing_amount,source,cloud_shift_sync_id,cloud_reason,updated_at_utc
            FROM local_cash_shifts
            WHERE business_id=$b AND node_id=$n AND closed_at_utc IS NULL
            """);
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await reader.ReadAsync(ct).ConfigureAwait(false) ? ReadShift(reader) : null;
    }

    private static async Task<LocalCashShiftRow?> ReadShiftRowAsync(SqliteConnection connection, SqliteTransaction? transaction, int businessId, string nodeId, string shiftSyncId, CancellationToken ct)
    {
        await using var command = Command(connection, transaction, businessId, nodeId,
            """
            SELECT shift_sync_id,register_sync_id,register_epoch,opened_at_utc,opened_by_user_id,opening_amount,closed_at_utc,closed_by_user_id,actual_closing_amount,source,cloud_shift_sync_id,cloud_reason,updated_at_utc
            FROM local_cash_shifts
            WHERE business_id=$b AND node_id=$n AND shift_sync_id=$shift
            """);
        command.Parameters.AddWithValue("$shift", shiftSyncId);
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await reader.ReadAsync(ct).ConfigureAwait(false) ? ReadShift(reader) : null;
    }

    /// <summary>
    /// Resolves an operation id to the shift it closed. It returns null if no lifecycle outbox row
    /// exists for the operation or if the payload's operation is not "Close". The shift is then
    /// matched on either its local or its cloud sync id, and the most recently closed match wins.
    /// </summary>
    private static async Task<LocalCashShiftRow?> ReadClosedByOperationAsync(SqliteConnection connection, SqliteTransaction transaction, int businessId, string nodeId, string operationId, CancellationToken ct)
    {
        await using var command = Command(connection, transaction, businessId, nodeId,
            "SELECT payload_json FROM local_cash_outbox WHERE business_id=$b AND node_id=$n AND operation_id=$op AND command_type='cash-shift.lifecycle'");
        command.Parameters.AddWithValue("$op", operationId);
        var payload = await command.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
        if (payload is null) return null;
        var lifecycle = HybridEdgePosCashShiftLifecyclePayloadV1.ParseLocalCurrent(Encoding.UTF8.GetBytes(payload));
        if (lifecycle.Operation != "Close") return null;

        await using var shift = Command(connection, transaction, businessId, nodeId,
            """
            SELECT shift_sync_id,register_sync_id,register_epoch,opened_at_utc,opened_by_user_id,opening_amount,closed_at_utc,closed_by_user_id,actual_closing_amount,source,cloud_shift_sync_id,cloud_reason,updated_at_utc
            FROM local_cash_shifts
            WHERE business_id=$b AND node_id=$n AND (shift_sync_id=$shift OR cloud_shift_sync_id=$shift) AND closed_at_utc IS NOT NULL
            ORDER BY closed_at_utc DESC
            LIMIT 1
            """);
        shift.Parameters.AddWithValue("$shift", lifecycle.CashShiftStableSyncId);
        await using var reader = await shift.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await reader.ReadAsync(ct).ConfigureAwait(false) ? ReadShift(reader) : null;
    }

    /// <summary>
    /// Returns null when no movement was recorded under this operation id.
    /// </summary>
    private static async Task<string?> ReadMovementShiftAsync(SqliteConnection connection, SqliteTransaction transaction, int businessId, string nodeId, string operationId, CancellationToken ct)
    {
        await using var command = Command(connection, transaction, businessId, nodeId,
            "SELECT shift_sync_id FROM local_cash_movements WHERE business_id=$b AND node_id=$n AND operation_id=$op");
        command.Parameters.AddWithValue("$op", operationId);
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
    }

    /// <summary>
    /// Uses the current maximum local_sequence of the command journal as the event's LocalSequence,
    /// or 0 when the journal for this business and node is empty.
    /// </summary>
    private static async Task<LocalNodeDurableEventWriteResult> AppendEventAsync(SqliteConnection connection, SqliteTransaction transaction, int businessId, string nodeId, string entityType, string entityId, string operationId, string operationType, DateTimeOffset now, CancellationToken ct)
    {
        await using var sequenceQuery = Command(connection, transaction, businessId, nodeId,
            "SELECT COALESCE(MAX(local_sequence),0) FROM hybrid_edge_command_v2_journal WHERE business_id=$b AND node_id=$n");
        var sequence = Convert.ToInt64(await sequenceQuery.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture);
        var evt = new LocalNodeRealtimeEvent(
            StreamName: "operation",
            EntityType: entityType,
            EntityId: entityId,
            OperationId: $"{operationId}:{operationType}",
            BusinessId: businessId,
            BranchId: null,
            NodeId: nodeId,
            DeviceId: null,
            UserId: null,
            OperationType: operationType,
            BaseVersion: null,
            LocalSequence: sequence,
            CreatedAtUtc: now,
            UpdatedAtUtc: now);

        // The digest is the lowercase hex SHA-256 of
        // "entityType|entityId|operationId|operationType", so the same four inputs always give the
        // same digest.
        var storageDigest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{entityType}|{entityId}|{operationId}|{operationType}"))).ToLowerInvariant();
        return await LocalNodeDurableEventStore.AppendLocalOperationAsync(connection, transaction, evt, publish: true, storageDigest, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Publishes only when the write result asks for it, and a null result publishes nothing.
    /// </summary>
    private void Publish(LocalNodeDurableEventWriteResult? notification)
    {
        if (notification?.ShouldPublish == true)
            _events.Publish(notification.Event);
    }

    /// <summary>
    /// The flag is set only after EnsureAsync returns, so if schema setup throws, the next open
    /// tries again.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var connection = await _database.OpenConnectionAsync(ct).ConfigureAwait(false);
        if (!_initialized)
        {
            await LocalCashSchema.EnsureAsync(connection, ct).ConfigureAwait(false);
            _initialized = true;
        }
        return connection;
    }

    /// <summary>
    /// Binds $b and $n on every command, so any SQL passed in must reference both or leave them
    /// unused.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, int businessId, string nodeId, string sql)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$b", businessId);
        command.Parameters.AddWithValue("$n", nodeId);
        return command;
    }

    private DateTimeOffset Now() => _timeProvider.GetUtcNow().ToUniversalTime();

    /// <summary>
    /// Business ids must be positive, and node ids must be non-blank and at most 128 characters.
    /// </summary>
    private static void RequireIdentity(int businessId, string nodeId)
    {
        if (businessId <= 0 || string.IsNullOrWhiteSpace(nodeId) || nodeId.Length > 128)
            throw new LocalCashRefusedException("Yerel oturum geçersiz.");
    }

    private static string RequireUuid(string value, string message)
    {
        if (!IsUuid(value))
            throw new LocalCashRefusedException(message);
        return value;
    }

    /// <summary>
    /// Accepts only the canonical lowercase hyphenated form of a non-empty GUID. An uppercase GUID
    /// parses, but it fails the ordinal comparison because ToString("D") emits lowercase.
    /// </summary>
    private static bool IsUuid(string value)
    {
        return Guid.TryParseExact(value, "D", out var guid) &&
               guid != Guid.Empty &&
               string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);
    }

    private static void RequireAmount(decimal amount, bool allowZero)
    {
        if (!IsValidAmount(amount, allowZero))
            throw new LocalCashRefusedException("Tutar geçersiz.");
    }

    /// <summary>
    /// Bits 16–23 of the fourth GetBits element hold the decimal scale. Because of that check,
    /// 1.20m (scale 2) passes, while 1.234m and 1.2000m (scale 4) fail even though 1.2000m equals
    /// 1.2. The upper limit is 9999999.99.
    /// </summary>
    private static bool IsValidAmount(decimal amount, bool allowZero)
    {
        return (allowZero ? amount >= 0m : amount > 0m)
            && amount <= 9999999.99m
            && ((decimal.GetBits(amount)[3] >> 16) & 0x7f) <= 2;
    }

    internal static string Format(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Output is UTC in round-trip form with a fixed width, so stored timestamps compare correctly
    /// as strings in SQL.
    /// </summary>
    internal static string Format(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    private static DateTimeOffset Parse(string value) => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
    /// <summary>
    /// Cuts to the first length characters, and null or shorter values pass through unchanged.
    /// </summary>
    private static string? Truncate(string? value, int length) => value is not null && value.Length > length ? value[..length] : value;

    /// <summary>
    /// All collects every non-rejected movement of the shift from both tables. Pending keeps only
    /// those that are not acknowledged at or before since. When since is null, every movement that
    /// qualifies for Pending is kept.
    /// </summary>
    private static async Task<(List<PosCashShiftDayMovement> All, List<PosCashShiftDayMovement> Pending)> ReadLocalCashAsync(
        SqliteConnection connection,
        SqliteTransaction? tx,
        int businessId,
        string nodeId,
        string shiftSyncId,
        DateTimeOffset? since,
        CancellationToken ct)
    {
        var all = new List<PosCashShiftDayMovement>();
        var pending = new List<PosCashShiftDayMovement>();

        await using (var payments = Command(connection, tx, businessId, nodeId,
            """
            SELECT m.previous_expected_closing_amount, m.resulting_expected_closing_amount,
                   j.created_at_utc, j.transport_state, j.acked_at_utc
            FROM hybrid_edge_local_current_cash_movements AS m
            INNER JOIN hybrid_edge_command_v2_journal AS j
              ON j.operation_id = m.source_operation_id
             AND j.business_id = m.business_id AND j.node_id = m.node_id
            WHERE m.business_id=$b AND m.node_id=$n AND m.cash_shift_stable_sync_id=$shift
              AND j.transport_state NOT IN ('rejected', 'dependency_rejected')
            """))
        {
            payments.Parameters.AddWithValue("$shift", shiftSyncId);
            await using var reader = await payments.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // A hybrid movement's signed amount is the change in expected closing amount. For
                // example, previous 100.00 and resulting 85.50 give -14.50. A zero change is
                // skipped entirely.
                var delta = decimal.Parse(reader.GetString(1), NumberStyles.Number, CultureInfo.InvariantCulture)
                            - decimal.Parse(reader.GetString(0), NumberStyles.Number, CultureInfo.InvariantCulture);
                if (delta == 0m) continue;
                var movement = ToDayMovement(delta, Parse(reader.GetString(2)));
                all.Add(movement);
                // A movement counts as acknowledged only when the journal state is "acked" and an
                // ack time is present.
                var acked = reader.GetString(3) == "acked" && !reader.IsDBNull(4) ? Parse(reader.GetString(4)) : (DateTimeOffset?)null;
                if (since is { } anchor && acked is { } ackedAt && ackedAt <= anchor) continue;
                pending.Add(movement);
            }
        }

        await using (var payments = Command(connection, tx, businessId, nodeId,
            """
            SELECT m.movement_type, m.amount, m.occurred_at_utc, o.state, o.updated_at_utc
            FROM local_cash_movements AS m
            LEFT JOIN local_cash_outbox AS o
              ON o.business_id = m.business_id AND o.node_id = m.node_id AND o.operation_id = m.operation_id
            WHERE m.business_id=$b AND m.node_id=$n AND m.shift_sync_id=$shift
            """))
        {
            payments.Parameters.AddWithValue("$shift", shiftSyncId);
            await using var reader = await payments.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var magnitude = decimal.Parse(reader.GetString(1), NumberStyles.Number, CultureInfo.InvariantCulture);
                // Stored amounts are magnitudes, and the movement type decides the sign.
                var delta = HybridEdgePosCashMovementTypesV1.IsIncrease(reader.GetString(0)) ? magnitude : -magnitude;
                var movement = ToDayMovement(delta, Parse(reader.GetString(2)));
                all.Add(movement);
                // A local movement with no matching outbox row is counted in All but never in
                // Pending.
                if (!reader.IsDBNull(3))
                {
                    var acked = reader.GetString(3) == Done;
                    // Only rows in the Done state whose outbox update time is at or before the
                    // anchor are left out of Pending.
                    if (since is { } anchor && acked && Parse(reader.GetString(4)) <= anchor) continue;
                    pending.Add(movement);
                }
            }
        }

        return (all, pending);
    }

    /// <summary>
    /// Adds one extra entry to the shift's JSON document in local_node_metadata. It ignores an
    /// entry whose OperationId is already stored, so retries are idempotent.
    /// </summary>
    private async Task WriteShiftExtraAsync(SqliteConnection connection, SqliteTransaction transaction, int businessId, string nodeId, string shiftSyncId, LocalCashExtraEntry entry, CancellationToken ct)
    {
        var key = ShiftExtrasPrefix(businessId, nodeId) + shiftSyncId;
        var data = await ReadShiftExtrasAsync(connection, transaction, key, shiftSyncId, ct).ConfigureAwait(false);
        if (data.Entries.Any(existing => string.Equals(existing.OperationId, entry.OperationId, StringComparison.Ordinal)))
            return;
        // Entries are kept in AtUtc order, and once the count exceeds MaximumShiftExtras the
        // oldest ones are dropped first.
        var entries = data.Entries.Append(entry).OrderBy(existing => existing.AtUtc).ToList();
        if (entries.Count > MaximumShiftExtras)
            entries.RemoveRange(0, entries.Count - MaximumShiftExtras);

        var payload = new LocalCashShiftExtras(shiftSyncId, entries);
        await using (var upsert = connection.CreateCommand())
        {
            upsert.Transaction = transaction;
            upsert.CommandText = """
                INSERT INTO local_node_metadata (key, value, updated_at_utc) VALUES ($key, $value, $now)
                ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at_utc = excluded.updated_at_utc;
                """;
            upsert.Parameters.AddWithValue("$key", key);
            upsert.Parameters.AddWithValue("$value", JsonSerializer.Serialize(payload, ExtrasJson));
            // The row's timestamp is the entry's own time rather than the current clock.
            upsert.Parameters.AddWithValue("$now", Format(entry.AtUtc));
            await upsert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await using var prune = connection.CreateCommand();
        prune.Transaction = transaction;
        // Deletes the extras documents of any shift of this business and node that have not been
        // updated within ShiftExtrasRetention of now. The current key was just written, so it
        // survives unless its entry time is already older than the cutoff.
        prune.CommandText = "DELETE FROM local_node_metadata WHERE substr(key, 1, length($prefix)) = $prefix AND updated_at_utc < $cutoff";
        prune.Parameters.AddWithValue("$prefix", ShiftExtrasPrefix(businessId, nodeId));
        prune.Parameters.AddWithValue("$cutoff", Format(Now() - ShiftExtrasRetention));
        await prune.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static async Task<LocalCashShiftExtras> ReadShiftExtrasAsync(SqliteConnection connection, SqliteTransaction? transaction, string key, string shiftSyncId, CancellationToken ct)
    {
        await using var read = connection.CreateCommand();
        read.Transaction = transaction;
        read.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key";
        read.Parameters.AddWithValue("$key", key);
        // A missing row or an unreadable document gives an empty extras set for the shift.
        return Deserialize(await read.ExecuteScalarAsync(ct).ConfigureAwait(false) as string) ?? new LocalCashShiftExtras(shiftSyncId, Array.Empty<LocalCashExtraEntry>());
    }

    /// <summary>
    /// Returns null for empty text, malformed JSON, or a document without an Entries list, and
    /// callers treat all of these as empty.
    /// </summary>
    private static LocalCashShiftExtras? Deserialize(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        try
        {
            var data = JsonSerializer.Deserialize<LocalCashShiftExtras>(value, ExtrasJson);
            return data is not null && data.Entries is not null ? data : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Totals tips and tip payouts per person for the open shift. For example, tips of 10 and 5
    /// with a payout of 8 for one person give (15, 8). With no open shift the result is an empty
    /// list.
    /// </summary>
    internal async Task<IReadOnlyList<LocalCashTipBalance>> ReadOpenShiftTipsAsync(int businessId, string nodeId, CancellationToken ct)
    {
        RequireIdentity(businessId, nodeId);
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        var open = await ReadOpenRowAsync(connection, null, businessId, nodeId, ct).ConfigureAwait(false);
        if (open is null) return [];
        var data = await ReadShiftExtrasAsync(connection, null, ShiftExtrasPrefix(businessId, nodeId) + open.ShiftSyncId, open.ShiftSyncId, ct).ConfigureAwait(false);
        return data.Entries
            .Where(entry => entry.Kind is TipKind or TipPayoutKind)
            .GroupBy(entry => entry.PersonId, StringComparer.Ordinal)
            .Select(group => new LocalCashTipBalance(
                group.Key,
                group.Where(entry => entry.Kind == TipKind).Sum(entry => entry.Amount),
                group.Where(entry => entry.Kind == TipPayoutKind).Sum(entry => entry.Amount)))
            .ToList();
    }
}

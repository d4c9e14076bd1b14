using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Read-only backlog summary. This aggregate read also sums the POS-side cash
/// outbox and carries the invariant that
/// <c>StuckOpenOrderOrPayment &lt;= Stuck</c>.
/// Total equals zero exactly when every queued operation is terminal.
/// </summary>
internal sealed record BridgeUpdateUnsentWork(
    int Total,
    int OpenOrderOrPayment,
    int Stuck = 0,
    int StuckOpenOrderOrPayment = 0)
{
    /// <summary>Blockers that can still clear by waiting (fresh or in flight).</summary>
    internal int Fresh => Math.Max(0, Total - Stuck);

    /// <summary>Open-order/payment blockers that can still clear by waiting.</summary>
    internal int FreshOpenOrderOrPayment => Math.Max(0, OpenOrderOrPayment - StuckOpenOrderOrPayment);
}

/// <summary>
/// Reads the Bridge-owned V2 journal's unsent set and the pending cash outbox.
/// Read-only.
/// </summary>
internal static class BridgeUpdateUnsentWorkReader
{
    /// <summary>
    /// stuck_head selects parked operation HEADS only:
    ///   - quarantined operations older than the trust-park window;
    ///   - pending mid-wire deferrals whose first deferred response is older
    ///     than the trust-park window;
    ///   - at or above the attempt ceiling (3) and older than the trust-park
    ///     window, with at least one classified attempt, unless still held by
    ///     a live transport session or dispatcher claim.
    /// Every queued operation at or after a stuck head of its aggregate counts
    /// as stuck.
    /// </summary>
    private const string UnsentJournalQuery = """
        WITH stuck_head AS (
            SELECT head.business_id, head.aggregate_type, head.aggregate_id,
                   MIN(head.local_sequence) AS first_sequence
            FROM hybrid_edge_command_v2_journal AS head
            WHERE (head.transport_state = 'quarantined' AND head.updated_at_utc <= $stuckBefore)
               OR (head.transport_state = 'pending'
                   AND head.last_error_code = 'hybrid_edge_v2_dispatch_deferred'
                   AND (SELECT MIN(attempt.response_verified_at_utc)
                        FROM hybrid_edge_command_v2_dispatch_attempts AS attempt
                        WHERE attempt.operation_id = head.operation_id
                          AND attempt.attempt_state = 'terminal'
                          AND attempt.response_disposition = 'deferred') <= $stuckBefore)
               OR (head.transport_state IN ('pending', 'dispatching', 'ack_uncertain')
                   AND head.retry_count >= 3
                   AND head.created_at_utc <= $stuckBefore
                   AND EXISTS (
                       SELECT 1 FROM hybrid_edge_command_v2_dispatch_attempts AS attempt
                       WHERE attempt.operation_id = head.operation_id
                         AND attempt.response_disposition IS NOT NULL)
                   AND NOT (head.transport_state = 'dispatching' AND (
                       COALESCE(head.source_dispatch_expires_at_utc, '') > $now OR
                       EXISTS (
                           SELECT 1 FROM hybrid_edge_command_v2_dispatch_claims AS claim
                           WHERE claim.operation_id = head.operation_id
                             AND claim.expires_at_utc > $now))))
            GROUP BY head.business_id, head.aggregate_type, head.aggregate_id
        )
        SELECT COUNT(*),
               COALESCE(SUM(open_order_or_payment), 0),
               COALESCE(SUM(stuck), 0),
               COALESCE(SUM(open_order_or_payment AND stuck), 0)
        FROM (
            SELECT (journal.aggregate_type = 'order' OR journal.command_type LIKE 'payment.%')
                       AS open_order_or_payment,
                   EXISTS (
                       SELECT 1 FROM stuck_head
                       WHERE stuck_head.business_id = journal.business_id
                         AND stuck_head.aggregate_type = journal.aggregate_type
                         AND stuck_head.aggregate_id = journal.aggregate_id
                         AND stuck_head.first_sequence <= journal.local_sequence) AS stuck
            FROM hybrid_edge_command_v2_journal AS journal
            WHERE journal.transport_state IN ('pending', 'dispatching', 'ack_uncertain'));
        """;

    internal static async Task<BridgeUpdateUnsentWork> ReadAsync(
        LocalNodeDatabaseService database,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(database);

        // The journal read and the cash read share this connection, and it is disposed only after
        // both have finished.
        await using var connection = await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        int total;
        int openOrderOrPayment;
        int stuck;
        int stuckOpenOrderOrPayment;

        // The journal command and its reader are disposed when this block ends, before the cash
        // queries run on the same connection.
        await using (var journal = connection.CreateCommand())
        {
            // A single instant feeds both $now and $stuckBefore, so the live-claim test and the
            // trust-park window judge every row against the same clock.
            var now = DateTimeOffset.UtcNow;
            // A row whose timestamp is at or before this cutoff has sat longer than the trust-park
            // window. For example, with a 10-minute window at 12:00, rows from 11:50 or earlier
            // qualify.
            var queueStuckBefore = now - HybridEdgeCommandJournalV2Store.SimpleTrustParkAfter;
            journal.CommandText = UnsentJournalQuery;
            // The query compares these parameters as text with the stored timestamp columns. Both
            // must use one format that sorts in time order, or the <= and > tests misjudge rows.
            journal.Parameters.AddWithValue(
                "$now",
                HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now));
            journal.Parameters.AddWithValue(
                "$stuckBefore",
                HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(queueStuckBefore));
            await using var reader = await journal.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // The aggregate query always returns exactly one row, even on an empty journal, and
            // the COALESCE calls turn empty sums into 0. So this read needs no result check.
            await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            total = reader.GetInt32(0);
            openOrderOrPayment = reader.GetInt32(1);
            stuck = reader.GetInt32(2);
            stuckOpenOrderOrPayment = reader.GetInt32(3);
        }

        // Pending cash rows raise Total and OpenOrderOrPayment but never Stuck, so they always
        // count as fresh. This keeps StuckOpenOrderOrPayment <= Stuck true. For example, 4 journal
        // rows with 1 stuck plus 2 cash rows gives Total 6 and Fresh 5.
        var pendingCash = await ReadPendingCashAsync(connection, cancellationToken).ConfigureAwait(false);
        return new BridgeUpdateUnsentWork(
            Total: total + pendingCash,
            OpenOrderOrPayment: openOrderOrPayment + pendingCash,
            Stuck: stuck,
            StuckOpenOrderOrPayment: stuckOpenOrderOrPayment);
    }

    /// <summary>Counts pending cash outbox rows; 0 when the table is absent.</summary>
    private static async Task<int> ReadPendingCashAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using (var probe = connection.CreateCommand())
        {
            // Probing sqlite_master first means a database without the cash outbox table reports 0
            // instead of failing the whole read with a missing-table error.
            probe.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'local_cash_outbox';";
            var tableCount = await probe.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // COUNT(*) arrives as a 64-bit integer, so it is converted before being compared with
            // zero.
            if (Convert.ToInt64(tableCount) == 0L)
            {
                return 0;
            }
        }

        await using var count = connection.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM local_cash_outbox WHERE state = 'pending';";
        var pending = await count.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // The conversion to int is checked, so a count above int.MaxValue throws OverflowException
        // instead of wrapping to a negative number.
        return checked((int)Convert.ToInt64(pending));
    }
}

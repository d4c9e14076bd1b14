/*
 * Records a print notice as a JSON sync-outcome entry in local_node_metadata, inside the caller's
 * SQLite transaction, keyed by the "print:" prefix plus the operation id. ApplyAsync is the
 * journal hook and takes its values from the command. WriteAsync can also be called directly with
 * explicit values. For order aggregates, the notice carries the daily display number and the local
 * order number when they can be read. Each write also deletes print notices older than seven days.
 */
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Persists a bounded, server-generated signal when an already-settled kitchen order receipt
/// could not be handed to the printing service (printer offline). The Edge outcome taxonomy is
/// closed and printer-agnostic; this signal is additive and only toggles the cashier's already
/// rendered print glyph, so it cannot influence acceptance, the receipt or any other consumer.
/// </summary>
internal sealed class HybridEdgePrintNotPreparedNoticeSideEffectV1(string kind)
    : IHybridEdgeCommandJournalV2TransactionalSideEffect
{
    /// <summary>
    /// Used as the notice kind values.
    /// </summary>
    internal const string KitchenTicketNotPrintedOutcome = "kitchen_ticket_not_printed";
    internal const string NoticeOperationPrefix = "print:";
    internal const string PrintNotSubmittedOutcome = "print_not_submitted";

    /// <summary>
    /// Shared instance for kitchen tickets. Its only state is the immutable kind string, so one
    /// instance can serve every write.
    /// </summary>
    internal static HybridEdgePrintNotPreparedNoticeSideEffectV1 KitchenTicket { get; } = new(
        KitchenTicketNotPrintedOutcome);

    private static readonly TimeSpan NoticeRetention = TimeSpan.FromDays(7);

    private readonly string kind = kind;

    /// <summary>
    /// A local number that is empty or longer than this is stored as null in the notice.
    /// </summary>
    private const int MaximumNoticeTextLength = 64;

    public async ValueTask ApplyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(context);
        // Skipped for exact duplicates, so a replayed command does not rewrite the notice or
        // refresh its timestamp.
        if (context.IsExactDuplicate)
            return;

        var command = context.Command;
        await WriteAsync(connection, transaction, command.BusinessId, command.NodeId,
            NoticeOperationPrefix + command.OperationId, kind, command.CommandType, command.AggregateType,
            command.AggregateId, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task WriteAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        int businessId, string nodeId, string noticeId, string kind,
        string commandType, string aggregateType, string aggregateId,
        CancellationToken cancellationToken)
    {
        string? localNumber = null;
        HybridEdgeLocalDailyOrderNumberV1.DisplayDaily? daily = null;
        // Numbers are looked up only when the aggregate type is exactly "order", compared
        // ordinally.
        if (string.Equals(aggregateType, "order", StringComparison.Ordinal))
        {
            daily = await HybridEdgeLocalDailyOrderNumberV1.ReadOrderDisplayAsync(
                connection, transaction, businessId, nodeId, aggregateId,
                cancellationToken).ConfigureAwait(false);
            // Only JSON errors from reading the local number are tolerated. Exceptions from the
            // daily number read above propagate.
            try
            {
                localNumber = await HybridEdgeLocalOrderNumberService.ReadNumberAsync(
                    connection, transaction, new LocalCurrentOrderKey(
                        businessId, nodeId, aggregateId), cancellationToken).ConfigureAwait(false);
            }
            catch (System.Text.Json.JsonException)
            {
                localNumber = null;
            }
        }

        // One timestamp serves as both the notice's observed time and the base for the pruning
        // cutoff.
        var now = DateTimeOffset.UtcNow;
        var observedAt = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now);
        var notice = System.Text.Json.JsonSerializer.Serialize(
            new HybridEdgeSyncOutcomeNoticeV1(
                noticeId, kind, commandType, aggregateType, aggregateId,
                localNumber is { Length: > 0 and <= MaximumNoticeTextLength } ? localNumber : null,
                null, null, null,
                true, observedAt,
                null, daily?.Number, daily?.BusinessDate,
                null,
                null),
            HybridEdgeCommandJournalV2Store.SyncOutcomeJsonOptions);

        await using var upsert = connection.CreateCommand();
        upsert.Transaction = transaction;
        // Both commands run on the caller's transaction, so the notice and the pruning commit or
        // roll back with the journal write. A repeated noticeId overwrites the earlier value.
        upsert.CommandText = """
INSERT INTO local_node_metadata (key, value, updated_at_utc)
VALUES ($key, $value, $now)
ON CONFLICT(key) DO UPDATE SET value = excluded.value,
    updated_at_utc = excluded.updated_at_utc;
""";
        upsert.Parameters.AddWithValue("$key", "hybrid_edge_sync_outcome_v1:" + noticeId);
        upsert.Parameters.AddWithValue("$value", notice);
        upsert.Parameters.AddWithValue("$now", observedAt);
        await upsert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        // The delete covers print notices from every business and node in this table, not only the
        // one just written.
        await using var prune = connection.CreateCommand();
        prune.Transaction = transaction;
        prune.CommandText = """
DELETE FROM local_node_metadata
WHERE key >= $prefix AND key < $prefixEnd AND updated_at_utc < $before;
""";
        var prefix = "hybrid_edge_sync_outcome_v1:" + NoticeOperationPrefix;
        prune.Parameters.AddWithValue("$prefix", prefix);
        // The range runs from the prefix up to the prefix plus '~'. It covers keys that start with
        // the prefix and whose next character sorts below '~'.
        prune.Parameters.AddWithValue("$prefixEnd", prefix + '~');
        // Compared as text produced by the same formatter as the upsert. With a 7-day retention, a
        // notice written at day 10 removes entries last updated before day 3.
        prune.Parameters.AddWithValue("$before", HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now - NoticeRetention));
        await prune.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}

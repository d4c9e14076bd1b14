/*
 * Decides whether leftover durable local work exists while the node is unpaired, and whether one
 * business id from finished print jobs can be carried into pairing. One connection and one
 * non-deferred transaction cover every probe. The checks run in order: the durable outbox, the
 * stored device session and node id, a fixed list of work tables, and then a single aggregate over
 * the print-job table. Every result after the first reports unresolved state, and only the final
 * path returns a business id. A SqliteException rolls back and gives the conservative result,
 * while any other exception rolls back and is rethrown.
 */
using System;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    internal async System.Threading.Tasks.Task<LocalNodeUnpairedPairingDurableState>
        GetUnpairedPairingDurableStateAsync(
            System.Threading.CancellationToken cancellationToken)
    {
        var configuration = _configurationService.GetConfiguration();
        configuration.LocalNode.EnsureDefaults();

        await using var connection =
            await OpenSessionTransitionProbeConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
        // Not deferred, so the transaction takes its lock when it begins rather than at the first
        // read, and every probe below works on the same database state.
        await using var transaction = connection.BeginTransaction(deferred: false);

        try
        {
            // With no unresolved durable outbox there is nothing to report, so this is the only
            // path that returns false.
            if (!await HasUnresolvedDurableOutboxAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return new LocalNodeUnpairedPairingDurableState(
                    HasUnresolvedDurableState: false,
                    CarryForwardBusinessId: null);
            }

            // A stored device session or a blank node id still counts as unresolved work, but
            // nothing is carried forward, because the node_id match below needs a real local id.
            if (_configurationService.HasStoredDeviceSession() ||
                string.IsNullOrWhiteSpace(configuration.LocalNode.NodeId))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return new LocalNodeUnpairedPairingDurableState(
                    HasUnresolvedDurableState: true,
                    CarryForwardBusinessId: null);
            }

            // Trimmed so the $nodeId parameter compares against stored node_id values without
            // surrounding whitespace.
            var currentLocalNodeId = configuration.LocalNode.NodeId.Trim();
            (string Table, string WorkPredicate)[] workTables =
            [
                ("sync_outbox", "status IN ('pending', 'in_progress', 'failed', 'conflict')"),
                (
                    "hybrid_edge_command_v2_journal",
                    "transport_state IN ('pending', 'dispatching', 'ack_uncertain', 'quarantined')"
                ),
                ("conflict_records", "status = 'open'"),
                (LegacyRuntimeCutoverQuarantineTableName, "1 = 1")
            ];
            // Each table is paired with the predicate that marks a row as open work. The legacy
            // quarantine table uses "1 = 1", so any row in it counts.
            foreach (var workTable in workTables)
            {
                // A table that does not exist holds no work, so it is skipped rather than failing
                // the query.
                if (!await TableExistsAsync(
                        connection,
                        transaction,
                        workTable.Table,
                        cancellationToken)
                    .ConfigureAwait(false))
                {
                    continue;
                }

                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The table name and predicate are interpolated from the fixed array above. The
                // query answers 0 or 1.
                command.CommandText =
                    $"SELECT EXISTS (SELECT 1 FROM {workTable.Table} WHERE {workTable.WorkPredicate});";
                // The first table with open work ends the scan, and no business id is carried
                // forward.
                if (Convert.ToInt64(
                        await command
                            .ExecuteScalarAsync(cancellationToken)
                            .ConfigureAwait(false)) == 1)
                {
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return new LocalNodeUnpairedPairingDurableState(
                        HasUnresolvedDurableState: true,
                        CarryForwardBusinessId: null);
                }
            }

            var durableJobTable = "hybrid_edge_local_operation_bound_print_jobs_v1";
            if (!await TableExistsAsync(
                    connection,
                    transaction,
                    durableJobTable,
                    cancellationToken)
                .ConfigureAwait(false))
            {
                // Unresolved state is reported without a table to take a business id from.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return new LocalNodeUnpairedPairingDurableState(
                    HasUnresolvedDurableState: true,
                    CarryForwardBusinessId: null);
            }

            await using var durableJobsCommand = connection.CreateCommand();
            durableJobsCommand.Transaction = transaction;
            // One row of six aggregates over the whole table: total rows, rows not yet in
            // 'printed_waiting_cloud', distinct business ids, the smallest and largest business
            // id, and rows belonging to the current node.
            durableJobsCommand.CommandText =
                """
                SELECT COUNT(*),
                       SUM(CASE WHEN state <> 'printed_waiting_cloud'
                                THEN 1 ELSE 0 END),
                       COUNT(DISTINCT business_id),
                       MIN(business_id),
                       MAX(business_id),
                       SUM(CASE WHEN node_id = $nodeId
                                THEN 1 ELSE 0 END)
                FROM
                """ + " " + durableJobTable + ";";
            durableJobsCommand.Parameters.AddWithValue(
                "$nodeId",
                currentLocalNodeId);

            long rowCount;
            long nonPrintedRowCount;
            long distinctBusinessCount;
            int? firstUnscopedBindingFingerprint;
            int? lastUnscopedBindingFingerprint;
            long currentNodeRowCount;
            await using (var reader = await durableJobsCommand
                .ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                // If no row comes back, the conservative result is used.
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return new LocalNodeUnpairedPairingDurableState(
                        HasUnresolvedDurableState: true,
                        CarryForwardBusinessId: null);
                }

                rowCount = reader.GetInt64(0);
                nonPrintedRowCount = reader.GetInt64(1);
                distinctBusinessCount = reader.GetInt64(2);
                firstUnscopedBindingFingerprint =
                    reader.IsDBNull(3) ? null : reader.GetInt32(3);
                lastUnscopedBindingFingerprint =
                    reader.IsDBNull(4) ? null : reader.GetInt32(4);
                currentNodeRowCount = reader.GetInt64(5);
            }

            // Carry-forward needs every row printed and waiting, one business id, and every row
            // owned by this node. For example, three rows with business_id 42, all in
            // 'printed_waiting_cloud' with a matching node_id, pass. If one of those rows had
            // business_id 7 instead, the distinct count would be 2 and MIN 7 would differ from MAX
            // 42, so the check fails.
            if (rowCount == 0 ||
                nonPrintedRowCount != 0 ||
                distinctBusinessCount != 1 ||
                firstUnscopedBindingFingerprint is null ||
                firstUnscopedBindingFingerprint !=
                lastUnscopedBindingFingerprint ||
                currentNodeRowCount != rowCount)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return new LocalNodeUnpairedPairingDurableState(
                    HasUnresolvedDurableState: true,
                    CarryForwardBusinessId: null);
            }

            var businessId = firstUnscopedBindingFingerprint.Value;
            // A business id of zero or below is not carried forward.
            if (businessId <= 0)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return new LocalNodeUnpairedPairingDurableState(
                    HasUnresolvedDurableState: true,
                    CarryForwardBusinessId: null);
            }

            // If the check for a foreign tenant binding on this business id and node reports one,
            // no id is carried forward.
            if (await HasForeignTenantBindingAsync(
                    connection,
                    transaction,
                    businessId,
                    currentLocalNodeId,
                    cancellationToken)
                .ConfigureAwait(false))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return new LocalNodeUnpairedPairingDurableState(
                    HasUnresolvedDurableState: true,
                    CarryForwardBusinessId: null);
            }

            // Only the path that passes every check returns a business id.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new LocalNodeUnpairedPairingDurableState(
                HasUnresolvedDurableState: true,
                CarryForwardBusinessId: businessId);
        }
        catch (SqliteException)
        {
            // Rolls back with CancellationToken.None, so a cancelled caller token cannot skip the
            // rollback. A SQLite failure then reads as unresolved state with no id.
            await transaction.RollbackAsync(System.Threading.CancellationToken.None)
                .ConfigureAwait(false);
            return new LocalNodeUnpairedPairingDurableState(
                HasUnresolvedDurableState: true,
                CarryForwardBusinessId: null);
        }
        catch (Exception)
        {
            // Any other exception, cancellation included, is rolled back and then rethrown to the
            // caller.
            await transaction.RollbackAsync(System.Threading.CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }
}

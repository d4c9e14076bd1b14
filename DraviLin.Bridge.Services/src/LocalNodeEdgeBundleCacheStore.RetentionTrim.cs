/*
 * Removes cache generations that fall outside retention, in small committed write turns. A scan
 * transaction first reads overflow candidates up to maximumRows and commits. The candidates are
 * then grouped by their own scope. For each group, the loop takes a background writer turn,
 * re-reads that scope's candidates inside a write transaction, deletes until one candidate removes
 * rows, commits and records timing. A group ends when its count is used up or a turn deletes
 * nothing.
 */
using DraviLin.PosKernel;
using DraviLin.Shared;
using System.Diagnostics;
using System.IO;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalNodeEdgeBundleCacheStore : IDisposable
{
    /// <summary>
    /// Returns the total rows deleted across all turns, and throws InvalidDataException if that
    /// total is negative or above maximumRows.
    /// </summary>
    private async Task<int> TrimRetainedGenerationsAsync(
        int maximumRows,
        CancellationToken cancellationToken)
    {
        // The scope is resolved once and passed to the scan and to every turn's re-read, so both
        // filter on the same storage scope.
        var scope = Protector.ResolveCurrentStorageScope();
        using var trimOperationTiming = new HybridEdgeLocalOperationTiming(
            "cache.trim-retained");
        int totalRows = 0;
        await using (var connection = await _databaseService.OpenConnectionAsync(cancellationToken)
                         .ConfigureAwait(false))
        {
            IReadOnlyList<CleanupCandidate> retainedRows;
            // The scan commits before any writer turn is taken, so retainedRows only decides how
            // many turns each scope gets; the rows actually deleted come from each turn's own
            // re-read.
            await using (var scanTransaction = connection.BeginTransaction(true))
            {
                var candidates = await ReadRetentionOverflowCandidatesAsync(
                        connection,
                        scanTransaction,
                        scope,
                        8,
                        maximumRows,
                        cancellationToken)
                    .ConfigureAwait(false);
                retainedRows = candidates;
                Protector.EnsureCurrentIdentityBinding();
                await scanTransaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            trimOperationTiming.Mark("candidates");
            // remaining starts at the group's candidate count, so a group of 3 candidates whose
            // turns each delete one row runs 3 turns.
            foreach (var storeScope in retainedRows.GroupBy(static candidate => candidate.Scope))
            {
                int remaining = storeScope.Count();
                while (remaining > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using var turnTiming = new HybridEdgeLocalOperationTiming(
                        "cache.trim-batch");
                    // The writer turn, like the turn timing, is disposed at the end of each loop
                    // iteration, after the commit.
                    using var writerTurn = await _databaseService.WriterQueue.AcquireBackgroundAsync(
                            cancellationToken,
                            nameof(TrimRetainedGenerationsAsync),
                            "C:\\Users\\devuser\\gc-design-k\\src\\DraviLin.Bridge\\Services\\LocalNodeEdgeBundleCacheGenerationStore.cs")
                        .ConfigureAwait(false);
                    long turnStartedTicks = Stopwatch.GetTimestamp();
                    turnTiming.Mark("writer-queue");
                    int turnRows = 0;
                    await using (var transaction = connection.BeginTransaction())
                    {
                        turnTiming.Mark("writer-acquire");
                        // Re-reading inside the write transaction, limited to storeScope.Key,
                        // works from rows as they are now rather than from the earlier scan; it
                        // passes 4 where the scan passed maximumRows.
                        var candidates = await ReadRetentionOverflowCandidatesAsync(
                                connection,
                                transaction,
                                scope,
                                8,
                                4,
                                cancellationToken,
                                storeScope.Key)
                            .ConfigureAwait(false);
                        turnTiming.Mark("candidates");
                        int turnDeleted = 0;
                        foreach (var candidate in candidates)
                        {
                            int deleted = await DeleteRetainedInactiveGenerationAsync(
                                    connection,
                                    transaction,
                                    candidate,
                                    cancellationToken)
                                .ConfigureAwait(false);
                            turnDeleted += deleted;
                            // Stops after the first candidate that deletes anything; one candidate
                            // may delete several rows, so remaining can drop by more than one.
                            if (turnDeleted >= 1)
                            {
                                break;
                            }
                        }
                        turnTiming.Mark("delete");
                        Protector.EnsureCurrentIdentityBinding();
                        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                        totalRows += turnDeleted;
                        writerTurn.Rows = turnDeleted;
                        HybridEdgeFieldTiming.Record(
                            "cache.trim.turn",
                            Stopwatch.GetElapsedTime(turnStartedTicks).TotalMilliseconds);
                        // A turn that deletes nothing sets turnRows to 1, ending this scope's loop
                        // instead of retrying the same empty turn.
                        if (turnDeleted == 0)
                        {
                            turnRows = 1;
                        }
                        else
                        {
                            remaining -= turnDeleted;
                        }
                    }

                    if (turnRows == 1)
                    {
                        break;
                    }
                }
            }
            // The check runs after every turn has committed, so rows already deleted stay deleted
            // even when it throws.
            if (totalRows < 0 || totalRows > maximumRows)
            {
                throw new InvalidDataException(
                    "Edge bundle retention exceeded its durable batch bound.");
            }
            return totalRows;
        }
    }
}

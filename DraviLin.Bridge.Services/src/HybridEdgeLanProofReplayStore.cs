/*
 * Records one-time request proofs in SQLite so a replayed proof id is reported instead of
 * accepted, and keeps a per-principal role-version fence that only moves upward. Read proofs go
 * into a bounded in-memory queue. One background drain task takes up to 16 at a time and commits
 * each group in a single transaction under the writer queue. Foreground proofs skip the queue and
 * commit alone. Each proof's result returns to its caller through the proof's own completion
 * source.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds no connection of its own; every operation opens one from the database service after taking
/// a writer-queue turn, so all writes are serialized through that queue.
/// </summary>
internal sealed class HybridEdgeLanProofReplayStore
{
    /// <summary>
    /// Upper bound for one transaction; CommitProofsAsync rejects larger lists, and the drain loop
    /// never dequeues more than this.
    /// </summary>
    internal const int MaximumProofBatchSize = 16;
    /// <summary>
    /// Once 256 read proofs are waiting, further read proofs get CapacityExceeded at once instead
    /// of queueing.
    /// </summary>
    private const int MaximumQueuedProofs = 256;
    /// <summary>
    /// Both live limits are checked with &gt;=, so a store holding 32767 live rows still accepts
    /// one more and then refuses.
    /// </summary>
    private const long MaximumLiveProofs = 32768L;
    private const long MaximumLiveProofsPerSession = 2048L;

    private readonly LocalNodeDatabaseService _databaseService;
    private readonly object _proofBatchGate = new();
    /// <summary>
    /// Guarded by _proofBatchGate together with _proofDrainRunning, so enqueueing and the drain's
    /// decision to stop never interleave.
    /// </summary>
    private readonly Queue<PendingProof> _pendingReadProofs = [];
    /// <summary>
    /// True while a drain task exists. It is set and cleared only under the gate, so at most one
    /// drain runs and no enqueued proof is left without one.
    /// </summary>
    private bool _proofDrainRunning;

    public HybridEdgeLanProofReplayStore(LocalNodeDatabaseService databaseService)
        => _databaseService = databaseService;

    internal async Task<int> AdvancePrincipalRoleFenceAsync(
        HybridEdgeLanSessionGrantPayloadV1 session,
        DateTimeOffset observedAtUtc,
        CancellationToken cancellationToken)
    {
        // The writer-queue turn is held until the method returns, so the upsert and the read-back
        // see no interleaved writer.
        using var turn = await _databaseService.WriterQueue
            .AcquireForegroundAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _databaseService.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await using (var update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            // The WHERE on the conflict branch skips the update when the incoming version is
            // lower. An equal version still refreshes observed_at_utc. For example, stored 5 and
            // incoming 3 leaves 5, while incoming 7 stores 7.
            update.CommandText = """
INSERT INTO hybrid_edge_lan_principal_fences (
    business_id,
    user_id,
    highest_role_version,
    observed_at_utc
) VALUES (
    $businessId,
    $userId,
    $roleVersion,
    $observedAtUtc
)
ON CONFLICT (business_id, user_id) DO UPDATE SET
    highest_role_version = excluded.highest_role_version,
    observed_at_utc = excluded.observed_at_utc
WHERE excluded.highest_role_version >=
    hybrid_edge_lan_principal_fences.highest_role_version;
""";
            update.Parameters.AddWithValue("$businessId", session.BusinessId);
            update.Parameters.AddWithValue("$userId", session.UserId.ToString("D"));
            update.Parameters.AddWithValue("$roleVersion", session.RoleVersion);
            update.Parameters.AddWithValue("$observedAtUtc", observedAtUtc.ToUniversalTime().ToString("O"));
            await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Reads back inside the same transaction, so the caller gets the stored highest version,
        // which can be above the session's own RoleVersion.
        await using var read = connection.CreateCommand();
        read.Transaction = transaction;
        read.CommandText = """
SELECT highest_role_version
FROM hybrid_edge_lan_principal_fences
WHERE business_id = $businessId
  AND user_id = $userId
LIMIT 1;
""";
        read.Parameters.AddWithValue("$businessId", session.BusinessId);
        read.Parameters.AddWithValue("$userId", session.UserId.ToString("D"));
        var scalar = await read.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(scalar, System.Globalization.CultureInfo.InvariantCulture);
    }

    internal async Task<HybridEdgeLanProofConsumptionResult> TryConsumeAsync(
        HybridEdgeLanSessionGrantPayloadV1 session,
        Guid proofId,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset consumedAtUtc,
        CancellationToken cancellationToken,
        bool foreground = false)
    {
        // An empty proof id is treated as a replay and never touches the database.
        if (proofId == Guid.Empty) return HybridEdgeLanProofConsumptionResult.Replayed;
        var proof = new PendingProof(session, proofId, issuedAtUtc, consumedAtUtc);
        if (!foreground)
        {
            return await QueueReadProofAsync(proof, cancellationToken).ConfigureAwait(false);
        }
        var foregroundResults = await WriteProofsAsync(
            [proof], foreground: true, cancellationToken).ConfigureAwait(false);
        // A single-element list always yields a single result, so index 0 belongs to this proof.
        return foregroundResults[0];
    }

    private Task<HybridEdgeLanProofConsumptionResult> QueueReadProofAsync(
        PendingProof proof,
        CancellationToken cancellationToken)
    {
        // A cancelled caller is refused before it can occupy a queue slot.
        cancellationToken.ThrowIfCancellationRequested();
        lock (_proofBatchGate)
        {
            if (_pendingReadProofs.Count >= MaximumQueuedProofs)
            {
                return Task.FromResult(HybridEdgeLanProofConsumptionResult.CapacityExceeded);
            }
            _pendingReadProofs.Enqueue(proof);
            if (!_proofDrainRunning)
            {
                _proofDrainRunning = true;
                // Runs the drain on the thread pool so the caller returns immediately with its
                // pending task.
                _ = Task.Run(DrainReadProofsAsync);
            }
        }
        // Cancellation only ends this caller's wait. The proof stays queued and may still be
        // committed by the drain.
        return proof.Completion.Task.WaitAsync(cancellationToken);
    }

    private async Task DrainReadProofsAsync()
    {
        while (true)
        {
            // Give concurrent proofs a short chance to join this batch without
            // burning CPU in a spin loop; the caller's cancellation still
            // bounds its wait.
            await Task.Delay(2).ConfigureAwait(false);
            PendingProof[] batch;
            lock (_proofBatchGate)
            {
                if (_pendingReadProofs.Count == 0)
                {
                    _proofDrainRunning = false;
                    break;
                }
                // Takes at most 16 queued proofs per pass. For example, 40 waiting proofs drain as
                // batches of 16, 16 and 8.
                batch = new PendingProof[Math.Min(MaximumProofBatchSize, _pendingReadProofs.Count)];
                for (var index = 0; index < batch.Length; index++)
                {
                    batch[index] = _pendingReadProofs.Dequeue();
                }
            }
            try
            {
                var results = await WriteProofsAsync(
                    batch, foreground: false, CancellationToken.None).ConfigureAwait(false);
                for (var index = 0; index < batch.Length; index++)
                {
                    // Results line up with the batch by index because CommitProofsAsync fills its
                    // array in input order.
                    batch[index].Completion.TrySetResult(results[index]);
                }
            }
            catch (Exception exception)
            {
                // A failure anywhere in the batch faults every proof in it, since the transaction
                // was not committed for any of them.
                foreach (var proof in batch) proof.Completion.TrySetException(exception);
            }
        }
    }

    private async Task<HybridEdgeLanProofConsumptionResult[]> WriteProofsAsync(
        IReadOnlyList<PendingProof> proofs,
        bool foreground,
        CancellationToken cancellationToken)
    {
        using var timing = new HybridEdgeLocalOperationTiming(foreground
            ? "lan.proof.foreground"
            : $"lan.proof.read-batch-{proofs.Count}");
        // Foreground and read-batch work take different writer-queue acquisition paths. The turn
        // is released only after the connection is disposed.
        using var turn = await (foreground
                ? _databaseService.WriterQueue.AcquireForegroundAsync(cancellationToken)
                : _databaseService.WriterQueue.AcquireReadProofAsync(cancellationToken))
            .ConfigureAwait(false);
        timing.Mark("writer-queue");
        await using var connection = await _databaseService.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        timing.Mark("connection");
        return await CommitProofsAsync(connection, proofs, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Commits 1 to 16 proofs in one transaction and returns their results in input order. If any
    /// step throws, the transaction is disposed without commit and none of the batch is kept.
    /// </summary>
    internal static async Task<HybridEdgeLanProofConsumptionResult[]> CommitProofsAsync(
        SqliteConnection connection,
        IReadOnlyList<PendingProof> proofs,
        CancellationToken cancellationToken)
    {
        if (proofs.Count is < 1 or > MaximumProofBatchSize)
        {
            throw new ArgumentOutOfRangeException(nameof(proofs));
        }
        using var timing = new HybridEdgeLocalOperationTiming("lan.proof.commit");
        await using var transaction = connection.BeginTransaction();
        timing.Mark("writer-lock");
        // A single proof always uses the per-proof SQL count. Larger batches try a one-query
        // snapshot and fall back to per-proof counts when it returns null.
        var capacity = proofs.Count == 1
            ? null
            : await ReadStableBatchCapacityAsync(
                connection, transaction, proofs, cancellationToken).ConfigureAwait(false);
        timing.Mark("capacity-snapshot");
        var results = new HybridEdgeLanProofConsumptionResult[proofs.Count];
        for (var index = 0; index < proofs.Count; index++)
        {
            results[index] = await ConsumeProofInTransactionAsync(
                connection,
                transaction,
                proofs[index],
                cancellationToken,
                capacity).ConfigureAwait(false);
        }
        timing.Mark("consume");
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        timing.Mark("commit");
        return results;
    }

    /// <summary>
    /// Prunes expired rows, checks live-row limits, then inserts the proof. Capacity comes from the
    /// shared batch snapshot when one is given, or else from a fresh count as of this proof's
    /// consumed time.
    /// </summary>
    private static async Task<HybridEdgeLanProofConsumptionResult> ConsumeProofInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        PendingProof proof,
        CancellationToken cancellationToken,
        BatchCapacity? batchCapacity = null)
    {
        var session = proof.Session;
        await using (var pruneCommand = connection.CreateCommand())
        {
            pruneCommand.Transaction = transaction;
            // Deletes at most 256 expired rows per call, oldest first, so pruning work per proof
            // stays bounded even after a long idle period.
            pruneCommand.CommandText = """
DELETE FROM hybrid_edge_lan_request_proofs
WHERE proof_id IN (
    SELECT proof_id
    FROM hybrid_edge_lan_request_proofs
    WHERE expires_at_utc < $now
    ORDER BY expires_at_utc
    LIMIT 256
);
""";
            pruneCommand.Parameters.AddWithValue("$now", proof.ConsumedAtUtc.ToUniversalTime().ToString("O"));
            await pruneCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Capacity is cleanup headroom, not an admission budget for consumed
        // proofs. It is checked after expired rows are removed.
        if (batchCapacity is not null)
        {
            // Checks the snapshot counts plus the inserts already made earlier in this batch,
            // which RecordConsumed adds.
            if (!batchCapacity.HasCapacity(session.SessionId))
            {
                return HybridEdgeLanProofConsumptionResult.CapacityExceeded;
            }
        }
        else
        {
            await using var capacityCommand = connection.CreateCommand();
            capacityCommand.Transaction = transaction;
            capacityCommand.CommandText = """
SELECT
    COUNT(*),
    COALESCE(
        SUM(CASE WHEN session_id = $sessionId THEN 1 ELSE 0 END),
        0)
FROM hybrid_edge_lan_request_proofs
WHERE expires_at_utc >= $now;
""";
            capacityCommand.Parameters.AddWithValue("$sessionId", session.SessionId.ToString("D"));
            capacityCommand.Parameters.AddWithValue("$now", proof.ConsumedAtUtc.ToUniversalTime().ToString("O"));
            await using var reader = await capacityCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // A missing row also counts as over capacity. With COUNT and COALESCE, the query
            // returns one row, zero-filled when the table is empty.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                || reader.GetInt64(0) >= MaximumLiveProofs
                || reader.GetInt64(1) >= MaximumLiveProofsPerSession)
            {
                return HybridEdgeLanProofConsumptionResult.CapacityExceeded;
            }
        }

        await using var insertCommand = connection.CreateCommand();
        insertCommand.Transaction = transaction;
        // INSERT OR IGNORE changes zero rows when a constraint conflict skips the row, which
        // becomes Replayed rather than an exception.
        insertCommand.CommandText = """
INSERT OR IGNORE INTO hybrid_edge_lan_request_proofs (
    proof_id,
    session_id,
    business_id,
    node_id,
    fencing_epoch,
    issued_at_utc,
    consumed_at_utc,
    expires_at_utc
) VALUES (
    $proofId,
    $sessionId,
    $businessId,
    $nodeId,
    $fencingEpoch,
    $issuedAtUtc,
    $consumedAtUtc,
    $expiresAtUtc
);
""";
        insertCommand.Parameters.AddWithValue("$proofId", proof.ProofId.ToString("D"));
        insertCommand.Parameters.AddWithValue("$sessionId", session.SessionId.ToString("D"));
        insertCommand.Parameters.AddWithValue("$businessId", session.BusinessId);
        insertCommand.Parameters.AddWithValue("$nodeId", session.NodeId);
        insertCommand.Parameters.AddWithValue("$fencingEpoch", session.FencingEpoch);
        insertCommand.Parameters.AddWithValue(
            "$issuedAtUtc", proof.IssuedAtUtc.ToUniversalTime().ToString("O"));
        insertCommand.Parameters.AddWithValue(
            "$consumedAtUtc", proof.ConsumedAtUtc.ToUniversalTime().ToString("O"));
        // Retention is measured from the remote client's issue time, so an
        // accepted proof cannot age out of replay memory while still inside
        // the client's own age window.
        var expiresAtUtc = proof.IssuedAtUtc.ToUniversalTime()
            + HybridEdgeLanAuthorityLimitsV1.MaximumRequestProofAge;
        insertCommand.Parameters.AddWithValue(
            "$expiresAtUtc", expiresAtUtc.ToUniversalTime().ToString("O"));
        var inserted = await insertCommand.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false) == 1;
        if (inserted)
        {
            // Keeps the batch snapshot current so later proofs in the same batch see this insert
            // against both limits.
            batchCapacity?.RecordConsumed(session.SessionId);
        }
        return inserted
            ? HybridEdgeLanProofConsumptionResult.Consumed
            : HybridEdgeLanProofConsumptionResult.Replayed;
    }

    /// <summary>
    /// In-transaction tally of live proofs, keyed by the same "D" text form of the session id that
    /// the table stores.
    /// </summary>
    private sealed class BatchCapacity
    {
        internal long Total;
        internal readonly Dictionary<string, long> BySession =
            new(StringComparer.Ordinal);

        internal bool HasCapacity(Guid sessionId)
            => Total < MaximumLiveProofs
                && BySession.GetValueOrDefault(sessionId.ToString("D")) <
                    MaximumLiveProofsPerSession;

        internal void RecordConsumed(Guid sessionId)
        {
            var key = sessionId.ToString("D");
            BySession[key] = BySession.GetValueOrDefault(key) + 1;
            Total++;
        }
    }

    private static async Task<BatchCapacity?> ReadStableBatchCapacityAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<PendingProof> proofs,
        CancellationToken cancellationToken)
    {
        var first = proofs.Min(proof => proof.ConsumedAtUtc).ToUniversalTime();
        var last = proofs.Max(proof => proof.ConsumedAtUtc).ToUniversalTime();
        // Each new proof's own expiry must reach the latest consumed time in the batch. Otherwise
        // a row inserted early in the batch could count as live for one proof and expired for a
        // later one.
        if (proofs.Any(proof => proof.IssuedAtUtc.ToUniversalTime()
            + HybridEdgeLanAuthorityLimitsV1.MaximumRequestProofAge < last))
        {
            return null;
        }
        await using var command = connection.CreateCommand();
        // A batch snapshot is used only when no live proof can expire within
        // the batch's time span; otherwise each proof is checked on its own.
        command.Transaction = transaction;
        // Counts rows still live at the earliest consumed time. MIN(expires_at_utc) per session
        // shows whether any counted row would expire before the batch's last consumed time.
        command.CommandText = """
SELECT session_id, COUNT(*), MIN(expires_at_utc)
FROM hybrid_edge_lan_request_proofs
WHERE expires_at_utc >= $first
GROUP BY session_id;
""";
        command.Parameters.AddWithValue("$first", first.ToString("O"));
        var lastText = last.ToString("O");
        var capacity = new BatchCapacity();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Ordinal text comparison matches time order because both sides are fixed-width UTC
            // round-trip strings. If a counted row expires before the last proof's time, later
            // prunes could remove it, so the snapshot would overcount and per-proof counting is
            // used.
            if (string.CompareOrdinal(reader.GetString(2), lastText) < 0)
            {
                return null;
            }
            var count = reader.GetInt64(1);
            // GROUP BY gives each session id once, so Add never meets a duplicate key.
            capacity.BySession.Add(reader.GetString(0), count);
            capacity.Total += count;
        }
        return capacity;
    }

    internal sealed record PendingProof(
        HybridEdgeLanSessionGrantPayloadV1 Session,
        Guid ProofId,
        DateTimeOffset IssuedAtUtc,
        DateTimeOffset ConsumedAtUtc)
    {
        /// <summary>
        /// Asynchronous continuations keep a waiting caller's code from running inline on the drain
        /// task when TrySetResult is called.
        /// </summary>
        internal TaskCompletionSource<HybridEdgeLanProofConsumptionResult> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}

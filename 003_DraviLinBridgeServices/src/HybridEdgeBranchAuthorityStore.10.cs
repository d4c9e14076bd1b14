using System.Buffers;
using System.Buffers.Binary;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Server;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeBranchAuthorityStore
{
    /// <summary>
    /// Reopens domain intake for ownerInstanceId only when the fenced local writer still holds
    /// pending journal, ack-uncertain or outbox entries for the current authority. Returns false
    /// without changing anything whenever any precondition fails, so callers can treat false as
    /// "stay fenced".
    /// </summary>
    public async Task<bool> TryFenceDomainIntakeAsync(Guid ownerInstanceId, CancellationToken cancellationToken)
    {
        if (ownerInstanceId == Guid.Empty)
        {
            return false;
        }
        await using var connection = await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Non-deferred begin takes the write lock up front, so the supervisor row cannot change
        // between the reads below and the guarded UPDATE.
        await using var transaction = connection.BeginTransaction(deferred: false);
        var trustedNow = await GetTrustedNowAsync(cancellationToken, false).ConfigureAwait(false);
        var current = await ReadCurrentWithTrustedNowAsync(connection, transaction, trustedNow, cancellationToken).ConfigureAwait(false);
        // An authority that can accept writes first gets a chance to release a supervisor fence
        // left from an earlier authority, and the supervisor is then read after that release.
        if (current?.CanBridgeAcceptDomainWrites(trustedNow) == true)
        {
            await TryReleaseSupervisorFenceForNewAuthorityAsync(connection, transaction, current, cancellationToken).ConfigureAwait(false);
        }
        var supervisor = await ReadSupervisorSnapshotAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        // Intake is already open, so the release above is committed and there is nothing to
        // reopen. A missing supervisor row falls through and fails the activeCurrentFenced check.
        if (supervisor is { DomainIntakeFenced: false })
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return false;
        }
        // All of these must hold together: a writable current authority, a fenced supervisor with
        // at least one non-zero pending count, and a fence that matches this authority.
        var activeCurrentFenced = current is not null
            && current.CanBridgeAcceptDomainWrites(trustedNow)
            && supervisor is not null
            && supervisor.DomainIntakeFenced
            && (supervisor.PendingJournalCount != 0 || supervisor.AckUncertainCount != 0 || supervisor.OutboxCount != 0)
            && MatchesDomainIntakeFence(supervisor, current);
        if (!activeCurrentFenced)
        {
            return false;
        }
        var nodeId = supervisor!.NodeId;
        var currentNodeId = await ReadCurrentNodeIdAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        if (nodeId != currentNodeId)
        {
            return false;
        }
        // A digest mismatch is tolerated only for a fenced renewal within the same epoch. Any
        // other drift means the fence belongs to a different authority state.
        if (supervisor.AuthorityStateDigestSha256 != current!.StateDigestSha256)
        {
            var renewable = await IsFencedSameEpochRenewalAsync(connection, transaction, supervisor, current, cancellationToken).ConfigureAwait(false);
            if (!renewable)
            {
                return false;
            }
        }
        // The live pending snapshot must still show work, and its journal high-water mark must
        // equal the one recorded at fence time. This keeps a writer that appended or drained
        // entries since the fence from reopening intake.
        var pending = await CapturePendingSnapshotAsync(connection, transaction, current, cancellationToken).ConfigureAwait(false);
        if (pending.PendingJournalCount == 0
            && pending.AckUncertainCount == 0
            && pending.OutboxCount == 0)
        {
            return false;
        }
        if (pending.JournalHighWater != supervisor.JournalHighWater)
        {
            return false;
        }

        await using (var closedReceipt = connection.CreateCommand())
        {
            closedReceipt.Transaction = transaction;
            // If this epoch already has a fence receipt recording zero pending journal,
            // ack-uncertain and outbox entries, the fence was closed cleanly and is not reopened
            // here.
            closedReceipt.CommandText = """
SELECT EXISTS (
    SELECT 1 FROM hybrid_edge_branch_authority_fence_receipts_v1
    WHERE business_id = $business AND authority_epoch = $epoch
      AND json_extract(CAST(canonical_receipt AS TEXT), '$.pendingJournalCount') = 0
      AND json_extract(CAST(canonical_receipt AS TEXT), '$.ackUncertainCount') = 0
      AND json_extract(CAST(canonical_receipt AS TEXT), '$.outboxCount') = 0);
""";
            closedReceipt.Parameters.AddWithValue("$business", current.BusinessId);
            closedReceipt.Parameters.AddWithValue("$epoch", current.AuthorityEpoch);
            if (Convert.ToInt64(await closedReceipt.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) != 0)
            {
                return false;
            }
        }
        // The lease is written inside the same transaction as the supervisor UPDATE, so both
        // commit together or neither does.
        await UpsertDomainIntakeLeaseAsync(connection, transaction, ownerInstanceId, current, trustedNow, cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Every WHERE term repeats a check made above: epoch, fenced digest, fence revision and
        // non-zero counts. Clearing the counts and adopting the current digest then happens only
        // against the exact snapshot that was validated.
        command.CommandText = """
UPDATE hybrid_edge_branch_authority_supervisor_v1
SET domain_intake_fenced = 0, pending_snapshot_sha256 = NULL,
    authority_state_digest_sha256 = $currentDigest,
    pending_journal_count = 0, ack_uncertain_count = 0, outbox_count = 0,
    journal_high_water = 0, updated_at_utc = $now
WHERE singleton_id = 1 AND domain_intake_fenced = 1
  AND authority_epoch = $epoch AND authority_state_digest_sha256 = $digest
  AND fence_revision = $revision
  AND (pending_journal_count > 0 OR ack_uncertain_count > 0 OR outbox_count > 0);
""";
        command.Parameters.AddWithValue("$now", FormatUtc(trustedNow));
        command.Parameters.AddWithValue("$epoch", current.AuthorityEpoch);
        command.Parameters.AddWithValue("$digest", supervisor.AuthorityStateDigestSha256);
        command.Parameters.AddWithValue("$currentDigest", current.StateDigestSha256);
        command.Parameters.AddWithValue("$revision", supervisor.FenceRevision);
        // Zero rows means the supervisor changed despite the held write lock. This is raised as
        // data corruption rather than returned as false.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException("The pending local writer changed during restart.");
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Records a successor-reconciliation claim only while the predecessor digest, its stored
    /// snapshot columns, and the local domain-intake fence all still match what the caller
    /// observed.
    /// </summary>
    public async Task<HybridEdgeBranchAuthorityWriteResult> TrySaveReconciledSuccessorCandidateAsync(
        HybridEdgeBranchAuthorityStateV1 candidate,
        string nodeId,
        string sourceKind,
        string sourceBindingSha256,
        string expectedCurrentStateDigestSha256,
        HybridEdgeBranchReconciliationSourcePin expectedReconciliationSource,
        HybridEdgeWriterIdentityV1 expectedReconciliationSuccessorLeader,
        bool allowBridgeWriter,
        byte[] sourceAuthorityEnvelope,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        // The leader's writer kind must agree with allowBridgeWriter, and nodeId must be both the
        // leader node and the successor-failover source node.
        if (candidate.Phase != HybridEdgeBranchAuthorityState.SuccessorReconciliationClaimPhaseV1
            || candidate.Leader.WriterKind != (allowBridgeWriter
                ? HybridEdgeBranchAuthorityState.BridgeWriterKindV1
                : HybridEdgeBranchAuthorityState.DesktopWriterKindV1)
            || nodeId != candidate.Leader.NodeId
            || candidate.ExactReconciliationSource?.ContributionKind !=
                HybridEdgeBranchAuthorityState.ReconciliationContributionSuccessorFailoverClaimV1
            || nodeId != candidate.ExactReconciliationSource.SourceNodeId)
        {
            return new HybridEdgeBranchAuthorityWriteResult(false, null,
                "A branch authority successor claim must retain the exact donor and leader writer.");
        }

        // An earlier attempt may already have committed this exact digest. A proven result is
        // returned as is, before any new write.
        var (result, committed) = await HybridEdgeBranchAuthorityStore.ReadProvenCommittedWriteResultAsync(
            database, candidate.StateDigestSha256, "The branch authority successor claim write is not proven committed.")
            .ConfigureAwait(false);
        if (result is not null)
        {
            return result;
        }

        await using var connection = await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(isolationLevel: IsolationLevel.ReadCommitted);
        try
        {
            var current = await ReadCurrentWithTrustedNowAsync(connection, transaction, trustedNowUtc, cancellationToken).ConfigureAwait(false);
            // The current authority must still have the candidate's business, epoch, scope,
            // binding and exact source. Otherwise the claim no longer describes the predecessor.
            if (current is null
                || current.BusinessId != candidate.BusinessId
                || current.AuthorityEpoch != candidate.AuthorityEpoch
                || current.AuthorityScopeSha256 != candidate.AuthorityScopeSha256
                || current.SourceBindingSha256 != sourceBindingSha256
                || current.SourceExactFactsSha256 != candidate.AuthorityExactFactsSha256
                || current.SourceAuthorityEnvelope is null
                || !current.ExactSourceMatches(candidate.SourceProjectionSerial,
                    candidate.SourceExactFactsDigestSha256, candidate.SourceSnapshotSha256))
            {
                return new HybridEdgeBranchAuthorityWriteResult(false, committed?.State ?? current?.State,
                    "The branch authority successor claim source changed before the exact successor commit.");
            }
            if (current.StateDigestSha256 != expectedCurrentStateDigestSha256)
            {
                return new HybridEdgeBranchAuthorityWriteResult(false, committed?.State ?? current.State,
                    "This reconciliation attempt no longer owns the current branch predecessor.");
            }
            var supervisor = await ReadSupervisorSnapshotAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // A successor claim is allowed only under an active fence that matches the predecessor
            // and still holds at least one pending count.
            if (supervisor is not { DomainIntakeFenced: true }
                || !MatchesDomainIntakeFence(supervisor, current)
                || (supervisor.PendingJournalCount == 0
                    && supervisor.AckUncertainCount == 0
                    && supervisor.OutboxCount == 0))
            {
                return new HybridEdgeBranchAuthorityWriteResult(false, committed?.State ?? current.State,
                    "The current branch predecessor has no exact local fence for this successor claim.");
            }

            await using var observed = connection.CreateCommand();
            observed.Transaction = transaction;
            observed.CommandText = """
SELECT state_json, canonical_state, state_sha256,
       exact_source_serial, reconciliation_source_state_sha256, exact_event_chain_last_sha256,
       exact_branch_prefix_count, exact_conditional_total_minor, quiescence_digest_sha256,
       branch_authority_envelope
FROM hybrid_edge_branch_authority_state_v1
WHERE business_id = $business AND state_sha256 = $digest;
""";
            observed.Parameters.AddWithValue("$business", candidate.BusinessId);
            observed.Parameters.AddWithValue("$digest", expectedCurrentStateDigestSha256);
            await using (var reader = await observed.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    return new HybridEdgeBranchAuthorityWriteResult(false, committed?.State ?? current.State,
                        "The predecessor snapshot for the exact successor claim is unavailable.");
                }
                // The stored row is checked column by column against its own canonical JSON and
                // against the live canonical state. The envelope must also name the candidate
                // leader: a big-endian 32-bit length at offset 42, then that many node-id bytes
                // from offset 46.
                var canonical = (byte[])reader[1];
                var stored = JsonSerializer.Deserialize(canonical, HybridEdgeBranchAuthorityJsonContext.Default.HybridEdgeBranchAuthorityStateV1);
                var authority = (byte[])reader[9];
                if (!canonical.AsSpan().SequenceEqual(Encoding.UTF8.GetBytes(current.CanonicalState))
                    || !string.Equals(Convert.ToHexString((byte[])reader[2]).ToLowerInvariant(), current.StateDigestSha256, StringComparison.Ordinal)
                    || stored is null
                    || reader.GetInt64(3) != stored.SourceProjectionSerial
                    || !SqliteBytes(reader, 4)
                        .SequenceEqual(DecodeSha256(stored.ExactReconciliationSource!.SourceStateSha256))
                    || !SqliteBytes(reader, 5)
                        .SequenceEqual(DecodeSha256(stored.ExactReconciliationSource.ExactEventChainLastSha256))
                    || reader.GetInt64(6) != stored.ExactReconciliationSource.ExactBranchPrefixCount
                    || reader.GetInt64(7) != stored.ExactReconciliationSource.ExactConditionalTotalMinor
                    || !SqliteBytes(reader, 8)
                        .SequenceEqual(DecodeSha256(stored.ExactReconciliationSource.QuiescenceDigestSha256))
                    || authority.Length != HybridEdgeBranchAuthorityEnvelope.Length
                    || BinaryPrimitives.ReadUInt32BigEndian(authority.AsSpan(42, 4)) != checked((uint)candidate.Leader.NodeId.Length)
                    || !SequenceIn(authority.AsSpan(46, candidate.Leader.NodeId.Length), candidate.Leader.NodeId))
                {
                    return new HybridEdgeBranchAuthorityWriteResult(false, committed?.State ?? current.State,
                        "The predecessor snapshot failed its exact successor-claim postimage.");
                }
            }

            // Uses the settings row whose key sorts last in descending order,
            // branchAuthorityMutationTimestampUtc ahead of revisionTimestampUtc. If neither row
            // exists, trustedNowUtc is used.
            var now = await connection.ExecuteScalarAsync(
                    "SELECT text_value FROM hybrid_edge_settings WHERE key IN ($state, $revision) ORDER BY key DESC LIMIT 1;",
                    parameters: new Dictionary<string, object?>
                    {
                        ["$state"] = "branchAuthorityMutationTimestampUtc",
                        ["$revision"] = "revisionTimestampUtc",
                    }, cancellationToken: cancellationToken).ConfigureAwait(false) switch
            {
                string text => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
                _ => trustedNowUtc,
            };
            // The trusted clock must not be behind the last recorded mutation time, or the new
            // record would be dated before its predecessor.
            if (trustedNowUtc < now)
            {
                throw new InvalidDataException("The local authority supervisor clock is older than a projection revision.");
            }
            var inserted = await HybridEdgeBranchAuthorityStore.InsertCommittedSuccessorAuthorityAsync(connection, transaction, candidate,
                    nodeId, sourceKind, sourceBindingSha256, sourceAuthorityEnvelope, expectedCurrentStateDigestSha256,
                    expectedReconciliationSource, expectedReconciliationSuccessorLeader, trustedNowUtc, now, cancellationToken)
                .ConfigureAwait(false);
            // A false insert means a predecessor guard inside the insert failed. The candidate is
            // returned so the caller can see what was not published.
            if (!inserted)
            {
                return new HybridEdgeBranchAuthorityWriteResult(false, candidate,
                    "The predecessor changed before the exact branch authority successor commit was published.");
            }
            // Moves the fence onto the successor digest and bumps fence_revision. Any fence
            // revision read earlier therefore no longer matches the guarded UPDATE in
            // TryFenceDomainIntakeAsync.
            await connection.ExecuteAsync(
                """
UPDATE hybrid_edge_branch_authority_supervisor_v1
SET authority_state_digest_sha256 = $currentDigest, fence_revision = $revision,
    updated_at_utc = $now
WHERE singleton_id = 1 AND domain_intake_fenced = 1
  AND authority_epoch = $epoch AND authority_state_digest_sha256 = $superseded;
""", parameters: new Dictionary<string, object?>
            {
                ["$currentDigest"] = candidate.StateDigestSha256,
                ["$epoch"] = candidate.AuthorityEpoch,
                ["$superseded"] = supervisor.AuthorityStateDigestSha256,
                ["$revision"] = supervisor.FenceRevision + 1,
                ["$now"] = FormatUtc(trustedNowUtc),
            }, transaction: transaction, cancellationToken: cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new HybridEdgeBranchAuthorityWriteResult(true, candidate, null);
        }
        catch (Microsoft.Data.Sqlite.SqliteException exception)
            when (exception.SqliteErrorCode == 5 || exception.SqliteExtendedErrorCode == 1555)
        {
            if (!await HybridEdgeBranchAuthorityStore.IsDifferentLocalWriterAdoptionBoundaryAsync(connection, transaction, database, cancellationToken)
                    .ConfigureAwait(false))
            {
                throw;
            }
            // The other writer may already have committed this same candidate digest. That proven
            // result wins over reporting a conflict.
            var (adoptedResult, adoptedCommitted) =
                await HybridEdgeBranchAuthorityStore.ReadProvenCommittedWriteResultAsync(database,
                    candidate.StateDigestSha256,
                    "The branch authority successor claim write is not proven committed.",
                    traceObservedBoundary: true).ConfigureAwait(false);
            if (adoptedResult is not null)
            {
                return adoptedResult;
            }
            // A fresh connection with no transaction reads the authority committed after the
            // conflict.
            await using var current = await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            var stillCurrent = await ReadCurrentWithTrustedNowAsync(
                    current,
                    null,
                    trustedNowUtc,
                    cancellationToken)
                .ConfigureAwait(false);
            if (HybridEdgeBranchAuthorityStore.IsRestoredOrAdoptedCurrent(stillCurrent, adoptedCommitted, candidate))
            {
                // Reported as success because this claim's state committed, even though a
                // different writer now owns the current authority.
                return new HybridEdgeBranchAuthorityWriteResult(true, stillCurrent?.State,
                    "This successor claim committed; a different local writer legitimately adopted the restored authority.");
            }
            return new HybridEdgeBranchAuthorityWriteResult(false, stillCurrent?.State ?? committed?.State,
                "A different local writer adopted the fence before this successor claim committed.");
        }
    }

}

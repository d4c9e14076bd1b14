/*
 * Commits a successor reconciliation claim as the new branch authority state, but only after a
 * chain of checks that each return a failed write result carrying a message. The candidate is
 * first checked on its own, then a digest already proven committed ends the call early, then the
 * current state, the supervisor fence and the stored predecessor row must all agree with what the
 * caller expected. The successor insert and the supervisor digest and revision bump run in one
 * ReadCommitted transaction, so they commit together. A busy or primary-key SQLite failure is
 * resolved by re-reading whether this claim, or another local writer's adoption, is what finally
 * stands.
 */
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
    /// Returns a write result holding a success flag, the state to report and a message. On failure
    /// the state is the earlier proven commit when there is one, otherwise the current state.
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
        // The claim must be in the successor reconciliation phase. The leader writer kind is
        // chosen by allowBridgeWriter, and nodeId must equal both the leader node and the source
        // node. A null ExactReconciliationSource makes the null-conditional compare unequal, so
        // the claim is rejected before the later dereference.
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

        // A non-null result means this digest's write is already settled and is returned as it
        // stands. The committed value is kept so later rejections can report it in preference to
        // the current state.
        var (result, committed) = await HybridEdgeBranchAuthorityStore.ReadProvenCommittedWriteResultAsync(
            _database, candidate.StateDigestSha256, "The branch authority successor claim write is not proven committed.")
            .ConfigureAwait(false);
        if (result is not null)
        {
            return result;
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(isolationLevel: IsolationLevel.ReadCommitted);
        try
        {
            var current = await ReadCurrentWithTrustedNowAsync(connection, transaction, trustedNowUtc, cancellationToken).ConfigureAwait(false);
            // Every identity field of the current state must still match the candidate and the
            // caller's binding, and a source authority envelope must exist; otherwise the source
            // has moved underneath this claim.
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
            // The source still matches but the predecessor digest differs, which means another
            // reconciliation attempt has already advanced the state.
            if (current.StateDigestSha256 != expectedCurrentStateDigestSha256)
            {
                return new HybridEdgeBranchAuthorityWriteResult(false, committed?.State ?? current.State,
                    "This reconciliation attempt no longer owns the current branch predecessor.");
            }
            var supervisor = await ReadSupervisorSnapshotAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // The supervisor must be fenced on exactly this current state and must still hold
            // local work. If the pending journal, ack-uncertain and outbox counts are all zero,
            // the claim is rejected.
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
            // Loads the stored predecessor row by business and expected digest so its persisted
            // columns can be compared with the deserialized state.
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
                // Column 1 holds the canonical JSON bytes, which are deserialized to give the
                // reference values for the column checks below.
                var canonical = (byte[])reader[1];
                var stored = JsonSerializer.Deserialize(canonical, HybridEdgeBranchAuthorityJsonContext.Default.HybridEdgeBranchAuthorityStateV1);
                var authority = (byte[])reader[9];
                // The canonical bytes must equal the UTF-8 of current.CanonicalState, and the
                // lowercase hex of the stored digest must equal the current digest. Columns 3 to 8
                // must match the stored reconciliation source field by field. The envelope must
                // have the fixed length, the big-endian 32-bit value at offset 42 must equal the
                // leader node id length, and the id bytes must follow from offset 46.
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

            // Uses the later of the branchAuthorityMutationTimestampUtc and revisionTimestampUtc
            // settings rows. If neither row exists, trustedNowUtc is used.
            var stamps = new List<DateTimeOffset>();
            foreach (var settingKey in new[] { "branchAuthorityMutationTimestampUtc", "revisionTimestampUtc" })
            {
                if (await connection.ExecuteScalarAsync(
                        "SELECT text_value FROM hybrid_edge_settings WHERE key = $key;",
                        parameters: new Dictionary<string, object?>
                        {
                            ["$key"] = settingKey,
                        }, cancellationToken: cancellationToken).ConfigureAwait(false) is string text)
                {
                    stamps.Add(DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal));
                }
            }
            // For example, stamps of 10:00 and 10:05 give now = 10:05. A trustedNowUtc of 10:04
            // then throws, while 10:06 goes on and passes both values to the insert.
            var now = stamps.Count == 0 ? trustedNowUtc : stamps.Max();
            if (trustedNowUtc < now)
            {
                throw new InvalidDataException("The local authority supervisor clock is older than a projection revision.");
            }
            // The insert receives the expected predecessor digest and reconciliation pins. A false
            // result means its own guard found the predecessor changed, and the candidate is
            // reported as the state.
            var inserted = await HybridEdgeBranchAuthorityStore.InsertCommittedSuccessorAuthorityAsync(connection, transaction, candidate,
                    nodeId, sourceKind, sourceBindingSha256, sourceAuthorityEnvelope, expectedCurrentStateDigestSha256,
                    expectedReconciliationSource, expectedReconciliationSuccessorLeader, trustedNowUtc, now, cancellationToken)
                .ConfigureAwait(false);
            if (!inserted)
            {
                return new HybridEdgeBranchAuthorityWriteResult(false, candidate,
                    "The predecessor changed before the exact branch authority successor commit was published.");
            }
            // The supervisor row moves to the candidate digest with the fence revision raised by
            // one. Its WHERE clause still requires the fence, the same epoch and the superseded
            // digest read earlier in this transaction.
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
            // Only reached after every guard has passed, so the insert and the supervisor update
            // become visible together.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new HybridEdgeBranchAuthorityWriteResult(true, candidate, null);
        }
        catch (Microsoft.Data.Sqlite.SqliteException exception)
            when (exception.SqliteErrorCode == 5 || exception.SqliteExtendedErrorCode == 1555)
        {
            // SQLite error code 5 is SQLITE_BUSY and extended code 1555 is
            // SQLITE_CONSTRAINT_PRIMARYKEY. Unless the failure is a different local writer's
            // adoption boundary, it is rethrown unchanged.
            if (!await HybridEdgeBranchAuthorityStore.IsDifferentLocalWriterAdoptionBoundaryAsync(connection, transaction, _database, cancellationToken)
                    .ConfigureAwait(false))
            {
                throw;
            }
            // Repeats the committed-write check with boundary tracing, because the conflicting
            // writer may have persisted this very digest.
            var (adoptedResult, adoptedCommitted) =
                await HybridEdgeBranchAuthorityStore.ReadProvenCommittedWriteResultAsync(_database,
                    candidate.StateDigestSha256,
                    "The branch authority successor claim write is not proven committed.",
                    traceObservedBoundary: true).ConfigureAwait(false);
            if (adoptedResult is not null)
            {
                return adoptedResult;
            }
            // A fresh connection with no transaction reads the state that now stands, apart from
            // the rolled-back attempt.
            await using var current = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            var stillCurrent = await ReadCurrentWithTrustedNowAsync(
                    current,
                    null,
                    trustedNowUtc,
                    cancellationToken)
                .ConfigureAwait(false);
            // If the standing state counts as restored or adopted for this candidate, the claim is
            // reported as committed with that state. Otherwise it is reported lost to the other
            // writer.
            if (HybridEdgeBranchAuthorityStore.IsRestoredOrAdoptedCurrent(stillCurrent, adoptedCommitted, candidate))
            {
                return new HybridEdgeBranchAuthorityWriteResult(true, stillCurrent?.State,
                    "This successor claim committed; a different local writer legitimately adopted the restored authority.");
            }
            return new HybridEdgeBranchAuthorityWriteResult(false, stillCurrent?.State ?? committed?.State,
                "A different local writer adopted the fence before this successor claim committed.");
        }
    }

}

/*
 * Stores a verified Bridge parent authority state as the branch's current authority, inside one
 * immediate SQLite transaction. It first checks the arguments, Bridge-writer and expiry rules, and
 * a canonical digest round-trip outside the database. It then re-checks everything against the
 * stored current state read in that transaction: fenced renewals, idempotent replays, pinned
 * reconciliation sources, legacy-projection recovery, drain state, compare-exchange, and epoch
 * ordering. Only after every gate passes does it write a receipt, replace the current row, rebind
 * the intake lease, and release the supervisor fence, all committed together. Sensitive buffers
 * are zeroed on every exit.
 */
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeBranchAuthorityStore
{
    /// <summary>
    /// Each rejection returns a reason code and either the candidate or the stored current state.
    /// Success returns Stored, and an exact replay returns AlreadyCurrent. Unexpected exceptions
    /// roll back the transaction and propagate to the caller.
    /// </summary>
    public async ValueTask<HybridEdgeBranchAuthorityWriteResult> StoreVerifiedBridgeParentAsync(
        HybridEdgeBranchAuthorityStateV1 candidate,
        string nodeId,
        string sourceKind,
        string? sourceBindingSha256,
        byte[]? sourceAuthorityEnvelope,
        string? expectedCurrentStateDigestSha256,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken,
        HybridEdgeBranchReconciliationSourcePin? expectedReconciliationSource = null,
        HybridEdgeWriterIdentityV1? expectedReconciliationSuccessorLeader = null,
        bool allowBridgeWriter = false)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // The node id, source kind and digests are normalized once, up front. Every later binding
        // comparison, receipt lookup and receipt insert uses these normalized values, not the raw
        // arguments.
        var normalizedNodeId = NormalizeNodeId(nodeId);
        var normalizedSourceKind = NormalizeSourceKind(sourceKind);
        var normalizedSourceBindingSha256 = NormalizeOptionalSha256(sourceBindingSha256, nameof(sourceBindingSha256));
        var normalizedExpectedDigest = NormalizeOptionalSha256(
            expectedCurrentStateDigestSha256,
            nameof(expectedCurrentStateDigestSha256));
        // The reconciliation source pin and the successor leader must be supplied together or not
        // at all. Supplying exactly one is rejected before any database work.
        if ((expectedReconciliationSource is null) !=
            (expectedReconciliationSuccessorLeader is null))
        {
            return HybridEdgeBranchAuthorityWriteResult.Rejected(
                "reconciliation_source_compare_exchange_failed",
                candidate);
        }

        // A Bridge-written state is only accepted when the caller opts in with allowBridgeWriter
        // and also supplies a non-empty authority envelope. A null or zero-length envelope counts
        // as missing.
        if (candidate.Writer == "Bridge" &&
            (!allowBridgeWriter ||
                sourceAuthorityEnvelope is not { Length: > 0 }))
        {
            return HybridEdgeBranchAuthorityWriteResult.Rejected(
                "raw_bridge_writer_state_rejected",
                candidate);
        }

        if (candidate.Writer == "Bridge" &&
            !candidate.CanBridgeAcceptDomainWrites(trustedNowUtc))
        {
            return HybridEdgeBranchAuthorityWriteResult.Rejected(
                "expired_bridge_authority_state_rejected",
                candidate);
        }

        // The envelope is copied so the finally block can zero this private copy without touching
        // the caller's array.
        var retainedAuthorityEnvelope = sourceAuthorityEnvelope?.ToArray();
        var canonicalStateJson = HybridEdgeBranchAuthorityStateCodecV1.GetCanonicalJsonUtf8(candidate);
        try
        {
            // The canonical JSON is parsed back, and its digest must equal the digest the
            // candidate carries. The comparison is fixed-time. A candidate whose fields do not
            // reproduce its own digest is rejected.
            if (!FixedTimeEqualsSha256(
                    HybridEdgeBranchAuthorityStateCodecV1.ParseAndValidate(canonicalStateJson).StateDigestSha256,
                    candidate.StateDigestSha256))
            {
                return HybridEdgeBranchAuthorityWriteResult.Rejected(
                    "canonical_state_digest_mismatch",
                    candidate);
            }

            await _trustedClock.CheckpointTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
            await using var connection = await _database.OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
            // In Microsoft.Data.Sqlite, deferred: false begins an immediate transaction, which
            // takes the write lock up front. This keeps the read-classify-write sequence below
            // atomic against concurrent writers.
            await using var transaction = connection.BeginTransaction(deferred: false);

            try
            {
                var writeTrustedNowUtc = await GetTrustedNowAsync(
                        cancellationToken,
                        refreshSharedClock: false)
                    .ConfigureAwait(false);
                if (candidate.Writer == "Bridge" &&
                    !candidate.CanBridgeAcceptDomainWrites(writeTrustedNowUtc))
                {
                    await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                    return HybridEdgeBranchAuthorityWriteResult.Rejected(
                        "expired_bridge_authority_state_rejected",
                        candidate);
                }

                // The current state and its source-binding disposition are read inside the
                // transaction, using the same write-time clock. All later gates therefore judge a
                // single consistent snapshot.
                var classified = await ReadClassifiedCurrentWithTrustedNowAsync(
                        connection,
                        transaction,
                        writeTrustedNowUtc,
                        cancellationToken)
                    .ConfigureAwait(false);
                var current = classified.State;
                // This is evaluated once at write time. It drives both the idempotent replay path
                // and the gate that rejects non-reconciled Bridge candidates without an exact
                // binding.
                var candidateHasExactOperationalBinding = CandidateHasExactOperationalBinding(
                    candidate,
                    normalizedNodeId,
                    normalizedSourceKind,
                    normalizedSourceBindingSha256,
                    retainedAuthorityEnvelope,
                    writeTrustedNowUtc);
                // This covers a Bridge renewal at the same epoch with a different digest. While
                // domain intake is fenced, such a renewal is deferred, and the stored current
                // state is returned so the caller can retry later.
                if (current is not null &&
                    current.BridgeWriterSelected &&
                    candidate.BridgeWriterSelected &&
                    candidate.AuthorityEpoch == current.AuthorityEpoch &&
                    !FixedTimeEqualsSha256(current.StateDigestSha256, candidate.StateDigestSha256) &&
                    await IsDomainIntakeFencedAsync(
                        connection,
                        transaction,
                        current,
                        cancellationToken).ConfigureAwait(false))
                {
                    await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                    return HybridEdgeBranchAuthorityWriteResult.Rejected(
                        "fenced_branch_authority_renewal_deferred",
                        current);
                }

                // This is the exact replay path: same digest and exact binding. It only ensures a
                // matching receipt exists, and it does not rewrite the current row. The
                // transaction is still committed so that a newly inserted receipt persists.
                if (current is not null &&
                    FixedTimeEqualsSha256(current.StateDigestSha256, candidate.StateDigestSha256) &&
                    candidateHasExactOperationalBinding)
                {
                    if (!await HasExactCurrentReceiptAsync(
                            connection,
                            transaction,
                            candidate,
                            normalizedNodeId,
                            normalizedSourceKind,
                            normalizedSourceBindingSha256,
                            retainedAuthorityEnvelope,
                            cancellationToken).ConfigureAwait(false))
                    {
                        await InsertReceiptAsync(
                                connection,
                                transaction,
                                candidate,
                                normalizedNodeId,
                                current.StateDigestSha256,
                                normalizedSourceKind,
                                normalizedSourceBindingSha256,
                                retainedAuthorityEnvelope,
                                canonicalStateJson,
                                writeTrustedNowUtc,
                                cancellationToken)
                            .ConfigureAwait(false);
                    }

                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return HybridEdgeBranchAuthorityWriteResult.AlreadyCurrent(current);
                }

                // With a pin, the stored reconciliation source must still match it, the successor
                // leader must be current, and the candidate must match that pinned leader. Without
                // a pin, a Bridge candidate instead needs an exact operational binding.
                if (expectedReconciliationSource is not null)
                {
                    if (expectedReconciliationSuccessorLeader is null)
                    {
                        await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                        return HybridEdgeBranchAuthorityWriteResult.Rejected(
                            "reconciliation_source_compare_exchange_failed",
                            current);
                    }

                    var supervisorSnapshot =
                        await ReadSupervisorSnapshotAsync(connection, transaction, cancellationToken)
                            .ConfigureAwait(false);
                    var currentReconciliationSource = await ValidateReconciliationSourceAsync(
                            connection,
                            transaction,
                            writeTrustedNowUtc,
                            classified,
                            supervisorSnapshot,
                            expectedReconciliationSource,
                            expectedReconciliationSuccessorLeader,
                            requireCurrentSuccessorLeader: true,
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (currentReconciliationSource is null)
                    {
                        await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                        return HybridEdgeBranchAuthorityWriteResult.Rejected(
                            "reconciliation_source_compare_exchange_failed",
                            current);
                    }

                    if (!CandidateMatchesPinnedSuccessorLeader(
                            candidate,
                            normalizedNodeId,
                            normalizedSourceKind,
                            normalizedSourceBindingSha256,
                            retainedAuthorityEnvelope,
                            expectedReconciliationSuccessorLeader,
                            writeTrustedNowUtc))
                    {
                        await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                        return HybridEdgeBranchAuthorityWriteResult.Rejected(
                            "verified_bridge_parent_not_current",
                            candidate);
                    }
                }
                else if (candidate.Writer == "Bridge" &&
                         !candidateHasExactOperationalBinding)
                {
                    await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                    return HybridEdgeBranchAuthorityWriteResult.Rejected(
                        "verified_bridge_parent_not_current",
                        candidate);
                }

                var derivedDisposition = classified.Disposition;
                // These three dispositions mark the stored authority as legacy or historical. Such
                // an authority may only be superseded, never renewed in place.
                var isLegacyProjectionRecovery =
                    derivedDisposition is
                        HybridEdgeBranchAuthoritySourceBindingDisposition.LegacyReceiptArchiveAndSupersedeOnly or
                        HybridEdgeBranchAuthoritySourceBindingDisposition.LegacyChildProjectionTransitionOnly or
                        HybridEdgeBranchAuthoritySourceBindingDisposition.HistoricalCorrectedParentTransitionOnly;

                // This is the only way out of legacy recovery. It needs a self-authorized Bridge
                // (AuthorityId equals BridgeDeviceId) with the same business, branch, device and
                // stored node, at a strictly higher epoch. For example, a stored epoch of 4 admits
                // a candidate at 5, but not one at 4.
                bool sameAuthoritySameWriterBridgeTransition =
                    allowBridgeWriter &&
                    current is not null &&
                    candidate.Writer == "Bridge" &&
                    candidate.AuthorityId == candidate.BridgeDeviceId &&
                    candidate.BusinessId == current.BusinessId &&
                    candidate.BranchId == current.BranchId &&
                    candidate.BridgeDeviceId == current.BridgeDeviceId &&
                    string.Equals(
                        classified.StoredNodeId,
                        normalizedNodeId,
                        StringComparison.Ordinal) &&
                    candidate.AuthorityEpoch > current.AuthorityEpoch;

                if (isLegacyProjectionRecovery &&
                    !sameAuthoritySameWriterBridgeTransition)
                {
                    // This rejection commits rather than rolls back, ending the immediate
                    // transaction normally. The method itself has written nothing at this point.
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return HybridEdgeBranchAuthorityWriteResult.Rejected(
                        "legacy_branch_authority_requires_new_verified_epoch",
                        current);
                }

                // There is one corrected-parent exception: unchanged child
                // bindings may retarget to a NEW Bridge epoch, but only after
                // every durable child source has been drained and archived.
                if (current is not null &&
                    candidate.Writer == "Bridge" &&
                    candidate.AuthorityEpoch > current.AuthorityEpoch &&
                    classified.Disposition ==
                        HybridEdgeBranchAuthoritySourceBindingDisposition.LegacyChildProjectionTransitionOnly)
                {
                    var pendingSnapshot = await CapturePendingSnapshotAsync(
                            connection,
                            transaction,
                            current,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // Both the counts stored on the current state and a freshly captured snapshot
                    // must be zero. The outbox count exists only on the snapshot. For example,
                    // stored counts of zero with a snapshot outbox count of 2 are still rejected
                    // as not drained.
                    if (current.PendingJournalCount != 0 ||
                        current.AckUncertainCount != 0 ||
                        pendingSnapshot.PendingJournalCount != 0 ||
                        pendingSnapshot.AckUncertainCount != 0 ||
                        pendingSnapshot.OutboxCount != 0)
                    {
                        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                        return HybridEdgeBranchAuthorityWriteResult.Rejected(
                            "legacy_branch_authority_not_drained",
                            current);
                    }
                }

                // This is the caller-supplied compare-exchange against the normalized expected
                // digest of the stored current state. A mismatch returns the current state so the
                // caller can re-read it.
                if (!CasMatches(current, normalizedExpectedDigest))
                {
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return HybridEdgeBranchAuthorityWriteResult.Rejected(
                        "cas_conflict",
                        current);
                }

                // Neither the epoch nor ChangedAtUtc may move backwards, but equal values pass
                // this gate. For example, stored epoch 5 accepts a candidate at 5 with a later
                // timestamp and rejects one at 4.
                if (current is not null &&
                    (candidate.AuthorityEpoch < current.AuthorityEpoch ||
                    candidate.ChangedAtUtc < current.ChangedAtUtc))
                {
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return HybridEdgeBranchAuthorityWriteResult.Rejected(
                        "authority_epoch_not_monotonic",
                        current);
                }

                // A Bridge candidate that keeps the stored epoch must additionally pass the
                // same-epoch renewal rule. Otherwise it is told that the epoch must advance.
                if (current is not null &&
                    candidate.AuthorityEpoch == current.AuthorityEpoch &&
                    candidate.Writer == "Bridge" &&
                    !IsSafeSameEpochBridgeRenewal(current, candidate))
                {
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return HybridEdgeBranchAuthorityWriteResult.Rejected(
                        "bridge_authority_epoch_not_advanced",
                        current);
                }

                // The receipt records the previous current digest, which is null when no current
                // state exists, before the current row is replaced. Both writes share this
                // transaction.
                await InsertReceiptAsync(
                        connection,
                        transaction,
                        candidate,
                        normalizedNodeId,
                        current?.StateDigestSha256,
                        normalizedSourceKind,
                        normalizedSourceBindingSha256,
                        retainedAuthorityEnvelope,
                        canonicalStateJson,
                        writeTrustedNowUtc,
                        cancellationToken)
                    .ConfigureAwait(false);
                await UpsertCurrentAsync(
                        connection,
                        transaction,
                        candidate,
                        normalizedNodeId,
                        canonicalStateJson,
                        writeTrustedNowUtc,
                        cancellationToken)
                    .ConfigureAwait(false);
                // During legacy recovery, the prior authority is hidden from lease rebinding by
                // passing null. The lease is then bound as if no previous authority existed.
                await TryRebindDomainIntakeLeaseForNewAuthorityAsync(
                        connection,
                        transaction,
                        isLegacyProjectionRecovery ? null : current,
                        candidate,
                        writeTrustedNowUtc,
                        cancellationToken)
                    .ConfigureAwait(false);

                // A Bridge with a new authority epoch has its own verified
                // fail-safe boundary. Release the local supervisor fence in
                // the same SQLite transaction as the current authority and
                // intake rebinding so the UI/truth-machine can never observe
                // a current epoch-N+1 authority while still believing only the
                // epoch-N enforcement fence exists.
                await TryReleaseSupervisorFenceForNewAuthorityAsync(
                        connection,
                        transaction,
                        candidate,
                        cancellationToken)
                    .ConfigureAwait(false);
                // This commit makes the receipt, the new current authority, the lease rebinding
                // and the fence release visible together. A failure in any of these steps before
                // this point rolls all of them back.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return HybridEdgeBranchAuthorityWriteResult.Stored(candidate);
            }
            catch (Exception)
            {
                // CancellationToken.None makes sure the rollback runs even when the original token
                // has already been cancelled. The exception is rethrown unchanged.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            // This zeroing runs on every exit, including the early rejections before the
            // transaction opens. It clears only the canonical JSON and the private envelope copy,
            // not the candidate or the caller's array.
            CryptographicOperations.ZeroMemory(canonicalStateJson);
            if (retainedAuthorityEnvelope is not null)
            {
                CryptographicOperations.ZeroMemory(retainedAuthorityEnvelope);
            }
        }
    }

}

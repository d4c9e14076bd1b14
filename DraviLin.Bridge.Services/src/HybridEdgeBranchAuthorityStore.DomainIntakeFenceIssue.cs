/*
 * Issues a signed domain-intake fence receipt for the supervisor inside one SQLite transaction. It
 * reads trusted time and the durably verified authority state, then runs a chain of checks: writer
 * currency, identity and node match, the domain-intake process lease, activation grace, the
 * existing supervisor snapshot and pending work. The first failing check hands the transaction and
 * a reason code to RollbackDeniedAsync. Only when every check passes does it derive a stop
 * boundary, revision and expiry, issue the receipt, store the fence row and receipt, and commit.
 * Exceptions roll back and rethrow, and the canonical receipt bytes are zeroed on every exit.
 */
using System.Data.Common;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeBranchAuthorityStore
{
    public async Task<HybridEdgeBranchAuthorityFenceResult> TryIssueDomainIntakeFenceAsync(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        HybridEdgeOperationAdmissionSigningKeyLeaseV3 signing,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(signing);
        // A non-positive key generation is denied before any connection is opened, so no database
        // work happens.
        if (signing.KeyGeneration <= 0)
            return HybridEdgeBranchAuthorityFenceResult.Denied("supervisor_trust_unavailable");

        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // With deferred false, Microsoft.Data.Sqlite starts the transaction immediately, taking
        // the write lock up front. The reads below and the later upsert therefore see one
        // consistent database state.
        await using var transaction = connection.BeginTransaction(deferred: false);
        // Every branch below either assigns result or throws. That makes the null-forgiving return
        // at the end hold.
        HybridEdgeBranchAuthorityFenceResult? result = null;
        // This starts as an empty array so the finally block can zero it even when no receipt is
        // built.
        byte[] canonical = [];
        try
        {
            try
            {
                // This single instant is used for every time check and as the receipt's issue
                // time.
                var now = await GetTrustedNowAsync(cancellationToken, false).ConfigureAwait(false);
                var state = await ReadDurablyVerifiedCurrentForSupervisorWithTrustedNowAsync(
                    connection,
                    transaction,
                    now,
                    cancellationToken).ConfigureAwait(false);
                // The null checks on the authority digest and expiry are what make the later
                // .Value and ! accesses on them valid.
                if (state == null
                    || !state.CanBridgeAcceptDomainWrites(now)
                    || state.AuthorityDigestSha256 == null
                    || state.AuthorityExpiresAtUtc == null
                    || state.BusinessId != identity.BusinessId
                    || state.BridgeDeviceId != identity.CloudBridgeDeviceId)
                {
                    result = await RollbackDeniedAsync(transaction, "bridge_writer_not_current").ConfigureAwait(false);
                }
                else
                {
                    var sqliteNodeId = await ReadCurrentNodeIdAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
                    // The comparison is ordinal, so node ids must match exactly, including case.
                    if (!string.Equals(sqliteNodeId, identity.NodeId, StringComparison.Ordinal))
                    {
                        result = await RollbackDeniedAsync(transaction, "supervisor_identity_mismatch")
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        var stopLease = await ReadDomainIntakeLeaseAsync(connection, transaction, cancellationToken)
                            .ConfigureAwait(false);
                        // A null lease makes the comparison false. Only a lease that still matches
                        // the current state at now blocks the fence.
                        if (stopLease?.Matches(state, now) == true)
                        {
                            result = await RollbackDeniedAsync(transaction, "domain_intake_process_lease_not_expired")
                                .ConfigureAwait(false);
                        }
                        else if (stopLease == null
                            && await IsWithinDomainIntakeActivationGraceAsync(connection, transaction, state, now, cancellationToken)
                                .ConfigureAwait(false))
                        {
                            // This branch is reached only when no lease row exists and the
                            // authority is still inside its activation grace window.
                            result = await RollbackDeniedAsync(transaction, "domain_intake_authority_activation_grace_period")
                                .ConfigureAwait(false);
                        }
                        else if (stopLease == null
                            || !stopLease.TryResolveEmergencyCloudUnavailableSinceUtc(
                                state,
                                now,
                                out var emergencyCloudUnavailableSinceUtc))
                        {
                            // This catches both a missing lease outside grace and a lease that
                            // cannot resolve when the cloud became unavailable. The out value is
                            // only usable in the final else.
                            result = await RollbackDeniedAsync(transaction, "domain_intake_process_lease_ambiguous")
                                .ConfigureAwait(false);
                        }
                        else
                        {
                        // Pending counts, journal high-water and snapshot digest are captured
                        // under the same transaction that will store them.
                        var pending = await CapturePendingSnapshotAsync(connection, transaction, state, cancellationToken)
                            .ConfigureAwait(false);
                        var existing = await ReadSupervisorSnapshotAsync(connection, transaction, cancellationToken)
                            .ConfigureAwait(false);
                        // Any existing snapshot for another business, branch or bridge device
                        // conflicts. So does one with a newer epoch. For example, a stored epoch
                        // of 7 against a current epoch of 6 is denied.
                        if (existing != null && (existing.BusinessId != state.BusinessId || existing.BranchId != state.BranchId
                            || existing.BridgeDeviceId != state.BridgeDeviceId
                            || existing.AuthorityEpoch > state.AuthorityEpoch))
                        {
                            result = await RollbackDeniedAsync(transaction, "supervisor_scope_conflict")
                                .ConfigureAwait(false);
                        }
                        else if (existing is { DomainIntakeFenced: true }
                            && existing.BusinessId == state.BusinessId
                            && existing.BranchId == state.BranchId
                            && existing.BridgeDeviceId == state.BridgeDeviceId
                            && existing.AuthorityEpoch == state.AuthorityEpoch
                            && existing.PendingSnapshotSha256 is { } boundSnapshot
                            && FixedTimeEqualsSha256(boundSnapshot, pending.PendingSnapshotSha256)
                            && (pending.PendingJournalCount != 0 || pending.AckUncertainCount != 0 || pending.OutboxCount != 0))
                        {
                            // A fence already bound to this exact scope and epoch, with an
                            // unchanged pending digest and work still pending, cannot be reissued
                            // until reconciliation. If all three counts are zero, the code falls
                            // through and may refence.
                            result = await RollbackDeniedAsync(transaction, "domain_intake_fenced_pending_reconciliation")
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            // The boolean argument is true only when journal, ack-uncertain and
                            // outbox counts are all zero. A null boundary means the timeline could
                            // not be resolved.
                            var domainIntakeStopBoundary = ResolveDomainIntakeStopBoundary(
                                existing,
                                state,
                                sqliteNodeId,
                                pending.PendingJournalCount == 0
                                    && pending.AckUncertainCount == 0
                                    && pending.OutboxCount == 0,
                                pending.JournalHighWater,
                                emergencyCloudUnavailableSinceUtc,
                                now);
                            if (domainIntakeStopBoundary == null)
                            {
                                result = await RollbackDeniedAsync(transaction, "domain_intake_fence_timeline_ambiguous")
                                    .ConfigureAwait(false);
                            }
                            else
                            {
                            // With no existing snapshot the revision is 1, and a stored revision
                            // of 4 gives 5. Overflow throws, which the catch block rolls back.
                            var revision = checked((existing?.FenceRevision ?? 0) + 1);
                            // Without durable writer ownership, the expiry is capped at the
                            // authority expiry. For example, if the authority ends two minutes
                            // after now and the maximum lifetime is longer, the receipt ends at
                            // that authority expiry.
                            var expiresAtUtc = now + HybridEdgeBranchAuthorityFenceReceiptV1.MaximumLifetime;
                            if (!state.HasDurableWriterOwnership
                                && expiresAtUtc > state.AuthorityExpiresAtUtc.Value)
                            {
                                expiresAtUtc = state.AuthorityExpiresAtUtc.Value;
                            }
                            // After the cap, an authority that has already expired leaves a
                            // non-positive lifetime, so the fence is refused.
                            if (expiresAtUtc <= now)
                            {
                                result = await RollbackDeniedAsync(transaction, "bridge_authority_expired").ConfigureAwait(false);
                            }
                            else
                            {
                                // Each receipt gets a fresh Guid and is signed with the leased key
                                // and its generation.
                                var receipt = HybridEdgeBranchAuthorityFenceReceiptV1.Issue(
                                    Guid.NewGuid(),
                                    state.BusinessId,
                                    state.BranchId,
                                    sqliteNodeId,
                                    state.BridgeDeviceId!.Value,
                                    identity.BridgeTokenId,
                                    state.AuthorityEpoch,
                                    state.StateDigestSha256,
                                    state.AuthorityDigestSha256!,
                                    state.AuthorityExpiresAtUtc.Value,
                                    revision,
                                    domainIntakeStopBoundary.Value,
                                    pending.PendingSnapshotSha256,
                                    pending.PendingJournalCount,
                                    pending.AckUncertainCount,
                                    pending.OutboxCount,
                                    pending.JournalHighWater,
                                    now,
                                    expiresAtUtc,
                                    signing.KeyGeneration,
                                    signing.SigningKey);
                                // The canonical bytes are held in the outer local so the finally
                                // block can wipe them after they are stored.
                                canonical = receipt.GetCanonicalJsonUtf8();
                                // The fence row and the receipt are written in the same
                                // transaction. If either write fails, the catch block rolls back
                                // both.
                                await UpsertSupervisorFenceAsync(
                                    connection,
                                    transaction,
                                    state,
                                    sqliteNodeId,
                                    revision,
                                    domainIntakeStopBoundary.Value,
                                    now,
                                    pending,
                                    cancellationToken).ConfigureAwait(false);
                                await InsertSupervisorFenceReceiptAsync(connection, transaction, receipt, canonical, cancellationToken)
                                    .ConfigureAwait(false);
                                // Committing here makes the fence row and receipt visible
                                // together. Only after that is a Fenced result returned.
                                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                                result = HybridEdgeBranchAuthorityFenceResult.Fenced(receipt);
                            }
                            }
                        }
                        }
                    }
                }
            }
            catch
            {
                // CancellationToken.None lets the rollback run even when the caller's token caused
                // the failure. The bare throw keeps the original exception and stack.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            // On denied paths this wipes the empty initial array. After issuance it wipes the
            // receipt's canonical JSON bytes.
            CryptographicOperations.ZeroMemory(canonical);
        }
        return result!;
    }
}

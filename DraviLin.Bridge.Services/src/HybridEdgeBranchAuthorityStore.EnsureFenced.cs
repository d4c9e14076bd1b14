/*
 * Returns the newest stored fence receipt for a branch authority state, but only when the state is
 * fenced and nothing has changed since; otherwise it returns null. A trusted time is read first,
 * and a default value ends the call. One SQLite transaction then reads the supervisor snapshot and
 * captures the pending work for the given state. It looks up a receipt only if both agree on
 * identity, epoch, state digest, counts, journal high-water mark and pending digest. The receipt's
 * stored hash is checked, then the receipt is parsed and compared field by field with the
 * supervisor row.
 */
using System.Data;

using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeBranchAuthorityStore
{
    /// <summary>
    /// Returns null rather than throwing when the fence cannot be shown. Exceptions come from a
    /// receipt row whose hash does not match or from failed database work; the transaction is
    /// rolled back before they are rethrown.
    /// </summary>
    public async Task<HybridEdgeBranchAuthorityFenceReceiptV1> EnsureFencedAsync(
        HybridEdgeBranchAuthorityStateV1 current,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(current);

        // The observed time is later passed to IsCurrentAt, so the receipt's validity is judged
        // against this trusted reading rather than the local clock.
        var observedAtUtc = await GetTrustedNowAsync(cancellationToken, false).ConfigureAwait(false);
        if (observedAtUtc == default)
        {
            return null;
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        HybridEdgeBranchAuthorityFenceReceiptV1 receipt;

        // A deferred transaction keeps the supervisor read, the pending capture and the receipt
        // lookup inside one transaction on one connection.
        await using (var transaction = connection.BeginTransaction(deferred: true))
        {
            try
            {
                var supervisor = await ReadSupervisorSnapshotAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
                var pending = await CapturePendingSnapshotAsync(connection, transaction, current, cancellationToken)
                    .ConfigureAwait(false);

                // Every condition must hold, including a non-null fence time and pending digest.
                // For example, a supervisor row with OutboxCount 2 fails against a capture that
                // now finds 3 outbox rows, so a fence taken before new work arrived is rejected.
                if (!(supervisor is not null
                    && supervisor.DomainIntakeFenced
                    && supervisor.FencedAtUtc is not null
                    && supervisor.PendingSnapshotSha256 is not null
                    && supervisor.BusinessId == current.BusinessId
                    && supervisor.BranchId == current.BranchId
                    && supervisor.BridgeDeviceId == current.BridgeDeviceId
                    && supervisor.AuthorityEpoch == current.AuthorityEpoch
                    && FixedTimeEqualsSha256(supervisor.AuthorityStateDigestSha256, current.StateDigestSha256)
                    && supervisor.PendingJournalCount == pending.PendingJournalCount
                    && supervisor.AckUncertainCount == pending.AckUncertainCount
                    && supervisor.OutboxCount == pending.OutboxCount
                    && supervisor.JournalHighWater == pending.JournalHighWater
                    && FixedTimeEqualsSha256(supervisor.PendingSnapshotSha256, pending.PendingSnapshotSha256)))
                {
                    // CancellationToken.None lets the rollback run even if the caller's token has
                    // already been cancelled.
                    await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                    return null;
                }

                await using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText =
                        """
                        SELECT canonical_receipt, canonical_receipt_sha256
                        FROM hybrid_edge_branch_authority_fence_receipts_v1
                        WHERE business_id = $businessId
                          AND branch_id IS $branchId
                          AND bridge_device_id = $bridgeDeviceId
                          AND authority_epoch = $authorityEpoch
                          AND authority_state_digest_sha256 = $stateDigest
                        ORDER BY fence_revision DESC, created_at_utc DESC
                        LIMIT 1;
                        """;
                    command.Parameters.AddWithValue("$businessId", current.BusinessId);
                    // A branch with no id is bound as DBNull so that it pairs with the IS
                    // comparison.
                    command.Parameters.AddWithValue("$branchId", current.BranchId is int branchId ? branchId : DBNull.Value);
                    // The "D" format gives the hyphenated 36-character form without braces, which
                    // the stored text must match.
                    command.Parameters.AddWithValue("$bridgeDeviceId", current.BridgeDeviceId.Value.ToString("D"));
                    command.Parameters.AddWithValue("$authorityEpoch", current.AuthorityEpoch);
                    command.Parameters.AddWithValue("$stateDigest", current.StateDigestSha256);

                    await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // With no receipt row for this identity, epoch and digest, there is
                        // nothing to return.
                        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            return null;
                        }

                        var canonicalReceipt = reader.GetFieldValue<byte[]>(0);
                        try
                        {
                            var canonicalReceiptSha256 = reader.GetString(1);
                            // The stored bytes are hashed again and compared with the stored hash.
                            // A mismatch throws, and the outer catch rolls back.
                            if (!FixedTimeEqualsSha256(
                                    HybridEdgeCommandTransportGuardV1.ComputeSha256(canonicalReceipt),
                                    canonicalReceiptSha256))
                            {
                                throw new InvalidDataException("The durable supervisor receipt hash is inconsistent.");
                            }

                            var parsed = HybridEdgeBranchAuthorityFenceReceiptV1.Parse(canonicalReceipt);
                            // The parsed receipt must still be current, have an empty pending
                            // fence and match the supervisor row on every field. If any check
                            // fails, receipt becomes null, and the transaction still commits
                            // before null is returned.
                            receipt = parsed.IsCurrentAt(observedAtUtc)
                                && parsed.HasEmptyPendingFence
                                && parsed.BusinessId == supervisor.BusinessId
                                && parsed.BranchId == supervisor.BranchId
                                && parsed.BridgeDeviceId == supervisor.BridgeDeviceId
                                && parsed.AuthorityEpoch == supervisor.AuthorityEpoch
                                && parsed.DomainIntakeFenceRevision == supervisor.FenceRevision
                                && parsed.DomainIntakeStoppedAtUtc == supervisor.FencedAtUtc
                                && parsed.PendingJournalCount == supervisor.PendingJournalCount
                                && parsed.AckUncertainCount == supervisor.AckUncertainCount
                                && parsed.OutboxCount == supervisor.OutboxCount
                                && parsed.JournalHighWater == supervisor.JournalHighWater
                                && string.Equals(parsed.NodeId, supervisor.NodeId, StringComparison.Ordinal)
                                && FixedTimeEqualsSha256(parsed.AuthorityStateDigestSha256, supervisor.AuthorityStateDigestSha256)
                                && FixedTimeEqualsSha256(parsed.PendingSnapshotSha256, supervisor.PendingSnapshotSha256)
                                ? parsed
                                : null;
                        }
                        finally
                        {
                            // Runs after a hash mismatch or a parse failure as well, so the raw
                            // receipt buffer is wiped on every path once it has been read.
                            System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonicalReceipt);
                        }
                    }
                }

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return receipt;
            }
            catch (Exception failure)
            {
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace after
                // the asynchronous rollback.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo
                    .Capture(failure)
                    .Throw();
                // Not reached at run time; it ends the catch block for the compiler, which does
                // not treat Throw as ending the method.
                throw;
            }
        }
    }
}

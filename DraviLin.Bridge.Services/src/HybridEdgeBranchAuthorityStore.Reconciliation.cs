/*
 * Applies a cloud reconciliation snapshot descriptor and stores Bridge-issued reconciliation
 * receipts in SQLite. The apply path parses the descriptor and checks its validity at trusted time
 * and its scope against the caller's pin before it opens a connection. Inside one transaction it
 * then rebuilds the pin from the live authority and supervisor rows, checks the cloud's journal
 * high water and inserts the applied-snapshot row, so that a replay of identical bytes succeeds
 * again. The receipt path is a single insert on its own connection with no transaction.
 */
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeBranchAuthorityStore
{
    /// <summary>
    /// Records a verified cloud reconciliation snapshot against the pinned fenced source: the
    /// local authority and its fence must still be exactly the pinned source, the snapshot must be
    /// built from that source's epoch and digest, and the cloud must have applied at least the
    /// journal the fence recorded. A replay of the same snapshot bytes applies again.
    /// </summary>
    internal async Task<HybridEdgeBranchReconciliationApplyResult> ApplyVerifiedReconciliationSnapshotAsync(
        ReadOnlyMemory<byte> canonicalDescriptor,
        HybridEdgeBranchReconciliationSourcePin expectedSource,
        CancellationToken cancellationToken)
    {
        // A null pin is a caller error and throws, while malformed descriptor bytes are turned
        // into a denial below.
        ArgumentNullException.ThrowIfNull(expectedSource);
        HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1 descriptor;
        try
        {
            // Only InvalidDataException from Parse becomes a denial; any other exception
            // propagates to the caller.
            descriptor = HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1.Parse(canonicalDescriptor.Span);
        }
        catch (InvalidDataException)
        {
            return HybridEdgeBranchReconciliationApplyResult.Denied("reconciliation_cloud_snapshot_invalid");
        }

        // One trusted time value is used for descriptor currency, for the authority read and for
        // applied_at_utc, so all of them judge time at the same instant.
        var now = await GetTrustedNowAsync(cancellationToken).ConfigureAwait(false);
        // These scope checks need no database access, so a descriptor for another business,
        // branch, device or node is denied before a connection is opened.
        if (!descriptor.IsCurrentAt(now)
            || descriptor.BusinessId != expectedSource.BusinessId
            || descriptor.BranchId != expectedSource.BranchId
            || descriptor.BridgeDeviceId != expectedSource.BridgeDeviceId
            || !string.Equals(descriptor.NodeId, expectedSource.NodeId, StringComparison.Ordinal))
        {
            return HybridEdgeBranchReconciliationApplyResult.Denied("reconciliation_cloud_snapshot_scope_mismatch");
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // With deferred set to false the transaction takes its lock at the start rather than at
        // the first write, so the reads below and the insert see one local state.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            var authority = await ReadDurablyVerifiedCurrentForSupervisorWithTrustedNowAsync(
                connection, transaction, now, cancellationToken).ConfigureAwait(false);
            var supervisor = await ReadSupervisorSnapshotAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // The pin rebuilt from the live authority and supervisor must equal the caller's pin,
            // so a change to any pinned field since pinning denies the apply. The descriptor must
            // also have been built from this exact epoch and digest.
            if (authority is null || supervisor is null
                || HybridEdgeBranchReconciliationSourcePin.Create(authority, supervisor) != expectedSource
                || authority.AuthorityEpoch != descriptor.SourceBridgeAuthorityEpoch
                || !string.Equals(authority.StateDigestSha256, descriptor.SourceBridgeStateDigestSha256, StringComparison.Ordinal))
            {
                // Denials roll back explicitly with CancellationToken.None, so a cancellation that
                // has already fired cannot stop the rollback.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                return HybridEdgeBranchReconciliationApplyResult.Denied("reconciliation_local_authority_mismatch");
            }

            // Local work the cloud has not applied yet is never overwritten.
            if (descriptor.CloudAppliedJournalHighWater < expectedSource.JournalHighWater)
            {
                // Example: if the pin records high water 120, a cloud value of 119 is denied here,
                // while 120 or 125 passes.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                return HybridEdgeBranchReconciliationApplyResult.Denied("reconciliation_local_state_not_drained");
            }

            // The hash covers the canonical bytes as received, as lowercase hex, so identical
            // replayed bytes always give the same value.
            var snapshotSha256 = Convert.ToHexStringLower(SHA256.HashData(canonicalDescriptor.Span));
            await using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                // ON CONFLICT DO NOTHING makes a conflicting row report zero affected rows instead
                // of throwing, which the replay check below relies on.
                insert.CommandText = """
INSERT INTO hybrid_edge_branch_reconciliation_applied_snapshots_v1 (
    snapshot_id, business_id, branch_id, node_id, bridge_device_id,
    source_authority_epoch, source_state_digest_sha256, cloud_authority_epoch,
    cloud_authority_state_digest_sha256, cloud_authority_changed_at_utc, proposed_authority_epoch,
    cloud_applied_journal_high_water, canonical_watermark, canonical_descriptor,
    canonical_descriptor_sha256, applied_at_utc)
VALUES ($snapshot, $business, $branch, $node, $device, $sourceEpoch, $sourceDigest, $cloudEpoch,
    $cloudDigest, $cloudChanged, $proposedEpoch, $highWater, $watermark, $descriptor, $sha, $now)
ON CONFLICT DO NOTHING;
""";
                // The id is written in the "D" format, the same format the replay lookup uses, so
                // both compare equal text.
                insert.Parameters.AddWithValue("$snapshot", descriptor.SnapshotId.ToString("D"));
                insert.Parameters.AddWithValue("$business", descriptor.BusinessId);
                // A branch id may be absent, and it is then stored as SQL NULL.
                insert.Parameters.AddWithValue("$branch", (object?)descriptor.BranchId ?? DBNull.Value);
                insert.Parameters.AddWithValue("$node", descriptor.NodeId);
                insert.Parameters.AddWithValue("$device", descriptor.BridgeDeviceId.ToString("D"));
                insert.Parameters.AddWithValue("$sourceEpoch", descriptor.SourceBridgeAuthorityEpoch);
                insert.Parameters.AddWithValue("$sourceDigest", descriptor.SourceBridgeStateDigestSha256);
                insert.Parameters.AddWithValue("$cloudEpoch", descriptor.CloudAuthorityEpoch);
                insert.Parameters.AddWithValue("$cloudDigest", descriptor.CloudAuthorityStateDigestSha256);
                insert.Parameters.AddWithValue("$cloudChanged", FormatUtc(descriptor.CloudAuthorityChangedAtUtc));
                insert.Parameters.AddWithValue("$proposedEpoch", descriptor.ProposedBridgeAuthorityEpoch);
                insert.Parameters.AddWithValue("$highWater", descriptor.CloudAppliedJournalHighWater);
                insert.Parameters.AddWithValue("$watermark", descriptor.CanonicalWatermark);
                insert.Parameters.AddWithValue("$descriptor", canonicalDescriptor.ToArray());
                insert.Parameters.AddWithValue("$sha", snapshotSha256);
                insert.Parameters.AddWithValue("$now", FormatUtc(now));
                // Zero rows means some constraint conflicted, so the stored row is checked before
                // the apply is treated as a replay.
                if (await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 0)
                {
                    // Already recorded: the same id must hold the same bytes.
                    await using var existing = connection.CreateCommand();
                    existing.Transaction = transaction;
                    existing.CommandText = """
SELECT COUNT(*) FROM hybrid_edge_branch_reconciliation_applied_snapshots_v1
WHERE snapshot_id = $snapshot AND canonical_descriptor_sha256 = $sha;
""";
                    existing.Parameters.AddWithValue("$snapshot", descriptor.SnapshotId.ToString("D"));
                    existing.Parameters.AddWithValue("$sha", snapshotSha256);
                    // The count must be exactly 1 for this id with this hash. A different body
                    // under the same id, or a conflict on another constraint with no row under
                    // this id, gives 0 and is reported as a conflict.
                    if (Convert.ToInt64(await existing.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) != 1)
                    {
                        await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                        return HybridEdgeBranchReconciliationApplyResult.Denied("reconciliation_applied_snapshot_conflict");
                    }
                }
            }

            // Nothing is published unless this commit succeeds, because every denial above returns
            // after a rollback.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Source fields come from the caller's pin, which was just shown to equal the live
            // pin, and cloud fields come from the parsed descriptor. The binding also carries the
            // snapshot hash for later checks.
            return HybridEdgeBranchReconciliationApplyResult.Applied(new HybridEdgeVerifiedReconciliationCloudBinding(
                descriptor.BusinessId, descriptor.BranchId, descriptor.BridgeDeviceId, expectedSource.NodeId,
                expectedSource.SourceAuthorityEpoch, expectedSource.SourceStateDigestSha256,
                expectedSource.MinimumFenceRevision, expectedSource.PendingSnapshotSha256, expectedSource.JournalHighWater,
                descriptor.CloudAuthorityEpoch, descriptor.CloudAuthorityStateDigestSha256, descriptor.CloudAuthorityChangedAtUtc,
                descriptor.ProposedBridgeAuthorityEpoch, descriptor.CloudAppliedJournalHighWater, descriptor.SnapshotId,
                descriptor.CanonicalWatermark, snapshotSha256));
        }
        catch (Exception)
        {
            // Any failure, including one thrown by the commit, rolls back without honouring the
            // caller's token and then rethrows the original exception.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Keeps the signed reconciliation receipt the Bridge issued (receipts are immutable).</summary>
    internal async Task RecordReconciliationReceiptAsync(
        HybridEdgeBranchReconciliationReceiptV1 receipt,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // The canonical UTF-8 bytes are stored together with the hash the receipt computes over
        // its canonical form.
        var canonical = receipt.GetCanonicalJsonUtf8();
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var insert = connection.CreateCommand();
        // Unlike the snapshot insert, this statement has no conflict clause, so a constraint
        // violation surfaces as a SqliteException to the caller instead of being ignored.
        insert.CommandText = """
INSERT INTO hybrid_edge_branch_reconciliation_receipts_v1 (
    receipt_id, business_id, branch_id, bridge_device_id, source_authority_epoch,
    cloud_authority_epoch, proposed_authority_epoch, cloud_snapshot_id, canonical_receipt,
    canonical_receipt_sha256, created_at_utc)
VALUES ($receipt, $business, $branch, $device, $sourceEpoch, $cloudEpoch, $proposedEpoch,
    $snapshot, $canonical, $sha, $created);
""";
        insert.Parameters.AddWithValue("$receipt", receipt.ReceiptId.ToString("D"));
        insert.Parameters.AddWithValue("$business", receipt.BusinessId);
        insert.Parameters.AddWithValue("$branch", (object?)receipt.BranchId ?? DBNull.Value);
        insert.Parameters.AddWithValue("$device", receipt.BridgeDeviceId.ToString("D"));
        insert.Parameters.AddWithValue("$sourceEpoch", receipt.SourceBridgeAuthorityEpoch);
        insert.Parameters.AddWithValue("$cloudEpoch", receipt.CloudAuthorityEpoch);
        insert.Parameters.AddWithValue("$proposedEpoch", receipt.ProposedBridgeAuthorityEpoch);
        insert.Parameters.AddWithValue("$snapshot", receipt.CloudSnapshotId.ToString("D"));
        insert.Parameters.AddWithValue("$canonical", canonical);
        insert.Parameters.AddWithValue("$sha", receipt.ComputeCanonicalSha256());
        // The creation time is the receipt's own issue time, not the trusted clock.
        insert.Parameters.AddWithValue("$created", FormatUtc(receipt.IssuedAtUtc));
        await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}

/*
 * Applies a cloud reconciliation snapshot to the local branch authority store. The canonical
 * descriptor bytes are parsed and checked against the acquisition request and a trusted clock,
 * then checked again, inside one SQLite transaction, against the pinned local source state. Each
 * bundle generation the descriptor lists is activated, and the descriptor is recorded as applied
 * under its SHA-256, or accepted if an identical record already exists. Denials after the
 * transaction opens roll back through RollbackApplyDeniedAsync, and exceptions roll back and
 * rethrow, so no activation is committed unless the whole apply succeeds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data.Common;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.Shared;
using Microsoft.Data.Sqlite;
using Serilog;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeBranchAuthorityStore
{
    /// <summary>
    /// Returns a denial code for expected mismatches instead of throwing; only an invalid argument,
    /// unexpected exceptions and cancellation escape to the caller.
    /// </summary>
    private async Task<HybridEdgeBranchReconciliationApplyResult> ApplyVerifiedReconciliationSnapshotCoreAsync(
        HybridEdgeBundleAcquisitionRequest acquisition,
        ReadOnlyMemory<byte> canonicalDescriptor,
        Guid bridgeDeviceId,
        HybridEdgeBranchReconciliationSourcePin expectedSource,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(acquisition);
        HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1 descriptor;
        try
        {
            // Only InvalidDataException from parsing becomes the invalid-snapshot denial; any
            // other exception type propagates unchanged.
            descriptor = HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1.Parse(
                canonicalDescriptor.Span);
        }
        catch (InvalidDataException)
        {
            return HybridEdgeBranchReconciliationApplyResult.Denied(
                "reconciliation_cloud_snapshot_invalid");
        }
        // The trusted time is read once and reused for the freshness check, the pinned source
        // read, bundle activation and the applied record, so all of them judge against the same
        // instant.
        DateTimeOffset now = await GetTrustedNowAsync(cancellationToken).ConfigureAwait(false);
        // Every identity field must match the request, and the user scope digest is compared in
        // fixed time. The snapshot is also refused while the cloud reports any pending dispatch,
        // or when any listed bundle names this local device as its producer.
        if (!descriptor.IsCurrentAt(now)
            || descriptor.BridgeDeviceId != bridgeDeviceId
            || descriptor.BusinessId != acquisition.BusinessId
            || descriptor.BranchId != acquisition.BranchId
            || descriptor.RoleVersion != acquisition.RoleVersion
            || !string.Equals(descriptor.LocalDeviceId, acquisition.LocalDeviceId, StringComparison.Ordinal)
            || !FixedTimeEqualsSha256(descriptor.UserScopeSha256, acquisition.UserScopeSha256)
            || !string.Equals(descriptor.NodeId, acquisition.NodeId, StringComparison.Ordinal)
            || descriptor.CloudPendingDispatchCount != 0
            || descriptor.Bundles.Any(bundle => string.Equals(
                bundle.ProducerDeviceId,
                acquisition.LocalDeviceId,
                StringComparison.Ordinal)))
        {
            return HybridEdgeBranchReconciliationApplyResult.Denied(
                "reconciliation_cloud_snapshot_scope_mismatch");
        }

        // Every denial before this point returns without opening the database.
        await using SqliteConnection connection = await _database
            .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction? transaction = connection.BeginTransaction();
        try
        {
            HybridEdgeBranchReconciliationSourceSnapshot? sourceSnapshot =
                await ReadPinnedReconciliationSourceAsync(
                        connection,
                        transaction,
                        now,
                        expectedSource,
                        cancellationToken)
                    .ConfigureAwait(false);
            HybridEdgeBranchAuthorityStateV1? authority = sourceSnapshot?.Authority;
            // A missing pin or authority is denied the same way as a mismatch. The local authority
            // must still be at the epoch and state digest the descriptor says it was built from.
            if (sourceSnapshot is null
                || authority is null
                || authority.BusinessId != descriptor.BusinessId
                || authority.BranchId != descriptor.BranchId
                || authority.BridgeDeviceId != descriptor.BridgeDeviceId
                || !string.Equals(
                    sourceSnapshot.Pin.NodeId,
                    descriptor.NodeId,
                    StringComparison.Ordinal)
                || authority.AuthorityEpoch != descriptor.SourceBridgeAuthorityEpoch
                || !FixedTimeEqualsSha256(
                    authority.StateDigestSha256,
                    descriptor.SourceBridgeStateDigestSha256))
            {
                return await RollbackApplyDeniedAsync(
                        transaction,
                        "reconciliation_local_authority_mismatch")
                    .ConfigureAwait(false);
            }
            // The cloud must have applied at least up to the local journal high water. For
            // example, a pinned high water of 120 with a cloud value of 118 is denied, while 120
            // or more passes.
            if (descriptor.CloudAppliedJournalHighWater
                < sourceSnapshot.Pin.JournalHighWater)
            {
                return await RollbackApplyDeniedAsync(
                        transaction,
                        "reconciliation_local_state_not_drained")
                    .ConfigureAwait(false);
            }

            // Bundles are activated in descriptor order. The first one that fails denies the whole
            // apply, and the rollback also undoes the activations already made in this
            // transaction.
            foreach (HybridEdgeBranchReconciliationBundleGenerationV1 bundle
                in descriptor.Bundles)
            {
                if (!await ActivateExactBundleAsync(
                        connection,
                        transaction,
                        descriptor,
                        acquisition,
                        bundle,
                        now,
                        cancellationToken)
                    .ConfigureAwait(false))
                {
                    return await RollbackApplyDeniedAsync(
                            transaction,
                            "reconciliation_bundle_generation_mismatch")
                        .ConfigureAwait(false);
                }
            }

            // The digest covers the exact canonical bytes as lowercase hex, and the same value is
            // stored and returned in the binding.
            string snapshotSha256 = Convert.ToHexStringLower(
                SHA256.HashData(canonicalDescriptor.Span));
            // If the insert reports false, the apply is still accepted when the stored record for
            // this SnapshotId matches both the digest and the bytes, so replaying an identical
            // snapshot succeeds.
            if (!await InsertAppliedSnapshotAsync(
                    connection,
                    transaction,
                    descriptor,
                    canonicalDescriptor,
                    snapshotSha256,
                    now,
                    cancellationToken)
                .ConfigureAwait(false)
                && !await ExistingAppliedSnapshotMatchesAsync(
                    connection,
                    transaction,
                    descriptor.SnapshotId,
                    snapshotSha256,
                    canonicalDescriptor,
                    cancellationToken)
                .ConfigureAwait(false))
            {
                return await RollbackApplyDeniedAsync(
                        transaction,
                        "reconciliation_applied_snapshot_conflict")
                    .ConfigureAwait(false);
            }

            // Commits only after every check and activation has passed.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return HybridEdgeBranchReconciliationApplyResult.Applied(
                new HybridEdgeVerifiedReconciliationCloudBinding(
                    descriptor.BusinessId,
                    descriptor.BranchId,
                    descriptor.BridgeDeviceId,
                    sourceSnapshot.Pin.NodeId,
                    sourceSnapshot.Pin.SourceAuthorityEpoch,
                    sourceSnapshot.Pin.SourceStateDigestSha256,
                    sourceSnapshot.Pin.MinimumFenceRevision,
                    sourceSnapshot.Pin.PendingSnapshotSha256,
                    sourceSnapshot.Pin.JournalHighWater,
                    descriptor.CloudAuthorityEpoch,
                    descriptor.CloudAuthorityStateDigestSha256,
                    descriptor.CloudAuthorityChangedAtUtc,
                    descriptor.ProposedBridgeAuthorityEpoch,
                    descriptor.CloudAppliedJournalHighWater,
                    descriptor.SnapshotId,
                    descriptor.CanonicalWatermark,
                    snapshotSha256));
        }
        catch (Exception)
        {
            // CancellationToken.None keeps a cancelled caller token from stopping the rollback
            // itself, and the original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}

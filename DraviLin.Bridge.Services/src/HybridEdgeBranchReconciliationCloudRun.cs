/*
 * Runs the cloud side of one branch reconciliation in a fixed order: fetch a cloud-prepared
 * snapshot for the pinned source, apply it through the branch authority store, sign a receipt with
 * the active operation admission key, record that receipt, then publish it. Each failing step ends
 * the cycle with a Stopped result carrying its disposition, so no later step runs after an earlier
 * one fails. The class keeps no per-run state; run data arrives as arguments.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The cloud half of one branch reconciliation, under a user's principal lease: the snapshot the
/// cloud prepares for the exact fenced source, applied against that source, then the receipt
/// signed with the operation admission key, recorded and published.
/// </summary>
internal sealed class HybridEdgeBranchReconciliationCloudRun
{
    private readonly HybridEdgeBranchReconciliationCloudSnapshotClient _snapshots;
    private readonly IHybridEdgeOperationAdmissionActivationRecoveryReaderV3 _activations;
    private readonly IHybridEdgeOperationAdmissionSigningKeyProviderV3 _keys;
    private readonly IHybridEdgeBranchReconciliationReceiptPublisher _publisher;
    private readonly TimeProvider _timeProvider;

    internal HybridEdgeBranchReconciliationCloudRun(
        HybridEdgeBranchReconciliationCloudSnapshotClient snapshots,
        IHybridEdgeOperationAdmissionActivationRecoveryReaderV3 activations,
        IHybridEdgeOperationAdmissionSigningKeyProviderV3 keys,
        IHybridEdgeBranchReconciliationReceiptPublisher publisher,
        TimeProvider timeProvider)
    {
        _snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
        _activations = activations ?? throw new ArgumentNullException(nameof(activations));
        _keys = keys ?? throw new ArgumentNullException(nameof(keys));
        _publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>
    /// Returns Succeeded only when the cloud reports the reconciliation completed. The caller must
    /// pass a source whose Authority is set, because it is dereferenced without a check.
    /// </summary>
    internal async Task<HybridEdgeBranchReconciliationWorkerCycleResult> RunAsync(
        Configuration configuration,
        HybridEdgeBranchAuthorityStore store,
        HybridEdgeBranchAuthorityDomainIntakeRuntimeSnapshot source,
        HybridEdgeBranchReconciliationSourcePin pin,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        var fetch = await _snapshots.PrepareAsync(
            source.Authority!, binding.AcquisitionRequest, pin.BridgeDeviceId, cancellationToken).ConfigureAwait(false);
        if (!fetch.Succeeded)
        {
            return HybridEdgeBranchReconciliationWorkerCycleResult.Stopped(fetch.Disposition);
        }

        // The store applies the fetched canonical descriptor against the pin. On success, its
        // Binding holds the cloud and source facts the receipt is built from.
        var applied = await store.ApplyVerifiedReconciliationSnapshotAsync(
            fetch.CanonicalDescriptor.AsMemory(), pin, cancellationToken).ConfigureAwait(false);
        if (!applied.Succeeded)
        {
            return HybridEdgeBranchReconciliationWorkerCycleResult.Stopped(applied.Disposition);
        }

        var activation = await _activations.ReadActiveAsync(configuration, cancellationToken).ConfigureAwait(false);
        // The supervisor's fence time becomes the receipt's stop time. If it is missing, the run
        // stops with the same disposition as a missing activation.
        if (activation is null || source.Supervisor?.FencedAtUtc is not { } stoppedAtUtc)
        {
            return HybridEdgeBranchReconciliationWorkerCycleResult.Stopped("reconciliation_receipt_signing_unavailable");
        }

        HybridEdgeOperationAdmissionSigningKeyLeaseV3 key;
        try
        {
            // The lease is bound to the activation's business, node, cloud bridge device and
            // token. An unavailable key is returned as a stopped cycle instead of being thrown.
            key = await _keys.AcquireAsync(
                new HybridEdgeOperationAdmissionSigningIdentityV3(
                    activation.BusinessId, activation.NodeId, activation.CloudBridgeDeviceId, activation.BridgeTokenId),
                cancellationToken).ConfigureAwait(false);
        }
        catch (HybridEdgeOperationAdmissionSigningKeyUnavailableException)
        {
            return HybridEdgeBranchReconciliationWorkerCycleResult.Stopped("reconciliation_receipt_signing_unavailable");
        }

        HybridEdgeBranchReconciliationReceiptV1 receipt;
        // The lease is disposed once the receipt is signed, before any storage or network call.
        using (key)
        {
            var cloud = applied.Binding!;
            // Truncating to whole Unix seconds drops the fraction, so 12:00:05.900 becomes
            // 12:00:05. This one value fills both receipt timestamps and is the base of the
            // expiry.
            var now = DateTimeOffset.FromUnixTimeSeconds(_timeProvider.GetUtcNow().ToUnixTimeSeconds());
            // A receipt is issued only once the cloud's authority has stood for the cooldown.
            if (now - cloud.CloudAuthorityChangedAtUtc < HybridEdgeBranchReconciliationReceiptV1.MinimumEmergencyCooldown)
            {
                // An age exactly equal to the cooldown passes; only a shorter age stops the run.
                return HybridEdgeBranchReconciliationWorkerCycleResult.Stopped("reconciliation_bridge_epoch_unavailable");
            }

            receipt = HybridEdgeBranchReconciliationReceiptV1.Issue(
                Guid.NewGuid(), cloud.BusinessId, cloud.BranchId, cloud.SourceNodeId, cloud.BridgeDeviceId,
                activation.BridgeTokenId, cloud.SourceBridgeAuthorityEpoch, cloud.SourceBridgeStateDigestSha256,
                cloud.CloudAuthorityEpoch, cloud.CloudAuthorityStateDigestSha256, cloud.CloudAuthorityChangedAtUtc,
                cloud.ProposedBridgeAuthorityEpoch, cloud.SourceDomainIntakeFenceRevision, stoppedAtUtc,
                cloud.SourcePendingSnapshotSha256, 0, 0, 0, cloud.SourceJournalHighWater,
                cloud.CloudAppliedJournalHighWater, cloud.CloudSnapshotId, cloud.CanonicalWatermark,
                cloud.CanonicalSnapshotSha256, now, now, now + HybridEdgeBranchReconciliationReceiptV1.MaximumLifetime,
                key.KeyGeneration, key.SigningKey);
        }

        // The receipt is recorded before it is sent, so if recording throws, nothing is published.
        await store.RecordReconciliationReceiptAsync(receipt, cancellationToken).ConfigureAwait(false);
        var published = await _publisher.PublishAsync(receipt, binding, cancellationToken).ConfigureAwait(false);
        // Any other publish state ends as Stopped with the publisher's disposition.
        return published.State == HybridEdgeBranchReconciliationPublishState.ReconciliationCompleted
            ? HybridEdgeBranchReconciliationWorkerCycleResult.Succeeded()
            : HybridEdgeBranchReconciliationWorkerCycleResult.Stopped(published.Disposition);
    }
}

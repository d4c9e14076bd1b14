/*
 * Runs the shared order-refund kernel for a typed refund command and turns its outcome into kernel
 * evidence, a pair of pre-state and result hashes. Each entry point first resolves the order's
 * current refund state, either standalone or through a caller's SQLite connection and transaction,
 * then hands off to EvaluateExactCoreAsync. That core checks the offline lease binding, rebuilds
 * the pinned bundle artifacts from the exact generations, runs the kernel and parses the inventory
 * catalog. The evidence-returning methods pass the result through RequireAcceptedEvidence, while
 * the EvaluateExactAsync overloads return the whole evaluation whatever its disposition.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>Exact shared-kernel evidence evaluator for typed pos.order.refunded commands.</summary>
internal sealed class HybridEdgePosOrderRefundKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    HybridEdgeCurrentOrderRefundStateResolverV2 _currentStateResolver;
    public HybridEdgePosOrderRefundKernelEvidenceEvaluatorV2(
        HybridEdgeCurrentOrderRefundStateResolverV2 currentStateResolver) =>
        _currentStateResolver = currentStateResolver;
    /// <summary>
    /// Interface entry point: resolves current state outside any caller transaction and yields
    /// evidence only for an accepted command.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken) =>
        RequireAcceptedEvidence(
            await EvaluateExactAsync(command, exactGenerations, offlineLeaseBinding, cancellationToken)
                .ConfigureAwait(false));

    /// <summary>
    /// Replays the kernel against evidence recorded earlier, through ExecuteExistingEvidence
    /// instead of Execute, and still demands acceptance. A null expectedEvidence throws before any
    /// state is resolved.
    /// </summary>
    internal async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateExistingAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 expectedEvidence,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(expectedEvidence);
        var currentState = await _currentStateResolver.ResolveAsync(command, exactGenerations, cancellationToken)
            .ConfigureAwait(false);
        var evaluation = await EvaluateExactCoreAsync(
            command, exactGenerations, offlineLeaseBinding, currentState,
            cancellationToken, expectedEvidence).ConfigureAwait(false);
        return RequireAcceptedEvidence(evaluation);
    }

    /// <summary>
    /// Same replay, but the current state is read through the caller's connection and transaction.
    /// </summary>
    internal async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateExistingAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command, HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 expectedEvidence, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(expectedEvidence);
        var currentState = await _currentStateResolver.ResolveAsync(connection, transaction, command, exactGenerations, cancellationToken)
            .ConfigureAwait(false);
        var evaluation = await EvaluateExactCoreAsync(
            command, exactGenerations, offlineLeaseBinding, currentState,
            cancellationToken, expectedEvidence).ConfigureAwait(false);
        return RequireAcceptedEvidence(evaluation);
    }

    /// <summary>
    /// RequiresOnline is tested first so it surfaces as its own exception type. Every other
    /// disposition that is not Accepted becomes a plain InvalidDataException.
    /// </summary>
    static HybridEdgeCommandKernelEvidenceV2 RequireAcceptedEvidence(
        HybridEdgePosOrderRefundExactEvaluationV2 evaluation)
    {
        if (evaluation.Runtime.KernelResult.Disposition == PosOrderRefundOperationalDisposition.RequiresOnline)
            throw new HybridEdgePosOrderRefundKernelRequiresOnlineExceptionV2(
                "The exact order-refund evidence requires Cloud authority.");
        if (evaluation.Runtime.KernelResult.Disposition != PosOrderRefundOperationalDisposition.Accepted)
            throw new InvalidDataException("The order-refund shared kernel rejected the command.");
        return evaluation.Evidence;
    }

    /// <summary>
    /// Returns the evaluation without the acceptance check, so callers can inspect rejected or
    /// requires-online outcomes.
    /// </summary>
    internal async ValueTask<HybridEdgePosOrderRefundExactEvaluationV2> EvaluateExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        var currentState = await _currentStateResolver.ResolveAsync(command, exactGenerations, cancellationToken)
            .ConfigureAwait(false);
        return await EvaluateExactCoreAsync(
            command, exactGenerations, offlineLeaseBinding, currentState, cancellationToken)
            .ConfigureAwait(false);
    }
    /// <summary>
    /// Transactional variant: the current state is resolved with the caller's connection and
    /// transaction.
    /// </summary>
    internal async ValueTask<HybridEdgePosOrderRefundExactEvaluationV2> EvaluateExactAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command, HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        var currentState = await _currentStateResolver.ResolveAsync(
            connection, transaction, command, exactGenerations, cancellationToken).ConfigureAwait(false);
        return await EvaluateExactCoreAsync(
            command, exactGenerations, offlineLeaseBinding, currentState, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A non-null expectedEvidence switches the kernel call to evidence replay. Both paths share
    /// the checks below.
    /// </summary>
    static ValueTask<HybridEdgePosOrderRefundExactEvaluationV2> EvaluateExactCoreAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        PosOrderRefundRuntimeCurrentState currentState,
        CancellationToken cancellationToken,
        HybridEdgeCommandKernelEvidenceV2? expectedEvidence = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        // Cancellation is honoured once here. After this, cancellation can only be observed
        // through the token passed to the kernel.
        cancellationToken.ThrowIfCancellationRequested();
        // OperationCanceledException and InvalidDataException leave unchanged. Argument,
        // invalid-operation, key-not-found and overflow failures are wrapped by Unavailable, and
        // any other exception type propagates as thrown.
        try
        {
            // The lease is checked before any bundle work, so a mismatched binding fails without
            // touching the payloads.
            RequireLeaseBinding(command, offlineLeaseBinding);
            // Each command pin must equal the pin of the exact generation for its bundle type and
            // carry a verified envelope signature, otherwise evaluation stops with Unavailable.
            // The canonical payload bytes are copied into an immutable array for the kernel
            // artifact.
            var pins = command.BundlePins
                .Select(pin =>
                {
                    var exact = exactGenerations.Require(pin.BundleType);
                    if (!Equals(exact.Pin, pin) || !exact.IsEnvelopeSignatureVerified)
                        throw Unavailable();
                    return new PosOrderRefundRuntimeArtifact(
                        pin, ImmutableArray.CreateRange(exact.CanonicalPayloadUtf8.ToArray()), exact.IssuedAtUtc);
                })
                .ToImmutableArray();
            var request = new PosOrderRefundRuntimeRequest(command, pins, true, currentState);
            var evaluation = expectedEvidence is null
                ? PosOrderRefundRuntimeAdapter.Execute(request, cancellationToken)
                : PosOrderRefundRuntimeAdapter.ExecuteExistingEvidence(
                    request, expectedEvidence, cancellationToken);
            // The inventory lifecycle catalog is read from its own exact generation and validated
            // against the command's business, node, normalized device, user, user scope hash and
            // role version.
            var inventoryCatalog = HybridEdgeInventoryCatalogCache.ParseAndValidate(
                exactGenerations.Require("pos-inventory-order-lifecycle-catalog-v2")
                    .CanonicalPayloadUtf8,
                command.BusinessId, null, command.NodeId,
                PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(command.NodeId, command.DeviceId),
                command.UserId, command.UserScopeSha256, command.RoleVersion);
            var operationalResult = evaluation.KernelResult;
            // An accepted result must carry both hashes as 64-character strings, the hex length of
            // a 32-byte SHA-256 digest (32 × 2 = 64). Anything shorter or missing makes the
            // evidence unavailable.
            if (operationalResult.Disposition == PosOrderRefundOperationalDisposition.Accepted &&
                operationalResult is not { PreStateSha256.Length: 64, ResultSha256.Length: 64 })
                throw Unavailable();
            // For results that are not accepted, either hash may be null. Each null hash falls
            // back to the snapshot hash, so a result with both null reports the snapshot hash
            // twice.
            return ValueTask.FromResult(new HybridEdgePosOrderRefundExactEvaluationV2(
                new HybridEdgeCommandKernelEvidenceV2(
                    operationalResult.PreStateSha256 ?? evaluation.Snapshot.SnapshotSha256,
                    operationalResult.ResultSha256 ?? evaluation.Snapshot.SnapshotSha256),
                evaluation, inventoryCatalog));
        }
        catch (OperationCanceledException) { throw; }
        catch (InvalidDataException) { throw; }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                                          or KeyNotFoundException or OverflowException)
        { throw Unavailable(exception); }
    }

    /// <summary>
    /// Ties the command to its offline capability lease: same descriptor instance, lease id,
    /// fencing epoch, permission list and permission hash.
    /// </summary>
    static void RequireLeaseBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding binding)
    {
        // The descriptor is fetched by refund command name, version 1 and kernel name. The
        // reference comparison below therefore requires the command to hold this exact registry
        // instance.
        var descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.refunded",
            1,
            "pos-order-refund-kernel-v1");
        ImmutableArray<string> leasePermissions;
        try
        {
            // Descriptor defaults are disallowed, so the permissions come from the binding's own
            // list. Validation failures are reported as Unavailable.
            leasePermissions = HybridEdgeRequiredUserPermissionsV2.RequireExact(
                descriptor, binding.RequiredUserPermissions, allowDescriptorDefault: false);
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidDataException or InvalidOperationException)
        { throw Unavailable(exception); }
        // The permission list is compared element by element, in order and ordinally, and its
        // computed SHA-256 must also equal the hash stored in the binding.
        if (!ReferenceEquals(command.Descriptor, descriptor) ||
            command.PermissionLeaseId != binding.LeaseId ||
            command.FencingEpoch != binding.FencingEpoch ||
            !leasePermissions.SequenceEqual(binding.RequiredUserPermissions, StringComparer.Ordinal) ||
            HybridEdgeRequiredUserPermissionsV2.ComputeSha256(leasePermissions) !=
                binding.RequiredUserPermissionsSha256)
            throw Unavailable();
    }

    /// <summary>
    /// All availability failures share one message. The triggering exception, when present, is kept
    /// as the inner exception.
    /// </summary>
    static InvalidDataException Unavailable(Exception? inner = null) =>
        new("The exact order-refund kernel evidence is unavailable.", inner);
}

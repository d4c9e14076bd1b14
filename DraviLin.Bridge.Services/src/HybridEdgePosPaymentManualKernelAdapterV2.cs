/*
 * Runs the shared manual-payment kernel over Bridge journal generations and persisted lease state,
 * and turns an accepted result into hash evidence. The evaluator looks up the exact persisted
 * lease named by the offline binding and rechecks every bound field. It then makes that lease the
 * only and active lease of a set and hands the set to MapAndEvaluate, which maps generations and
 * lease into a runtime request and executes it. Rejection, a missing or mismatched lease and
 * malformed identifiers surface as InvalidDataException, while cancellation passes through
 * unchanged.
 */
using System.Collections.Immutable;
using System.IO;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Result of one kernel run: the runtime's context, command, snapshot and result, plus evidence
/// that is null unless the result disposition is Accepted.
/// </summary>
internal sealed record HybridEdgePosPaymentManualKernelEvaluationV2(
    PosKernelExecutionContext Context,
    PosPaymentCreateCommand Command,
    PosPaymentCreateSnapshot Snapshot,
    PosPaymentCreateResult KernelResult,
    HybridEdgeCommandKernelEvidenceV2? KernelEvidence);

/// <summary>
/// Binds exact Bridge journal bytes and Cloud-scoped lease evidence into the
/// immutable shared-kernel runtime adapter. The returned evidence intentionally
/// reports only Shared.Kernel acceptance; the legacy Bridge domain path remains
/// the only durable writer. State mutation before Bridge commit would be a
/// split-brain error, not an optimization.
/// </summary>
internal sealed class HybridEdgePosPaymentManualKernelAdapterV2
{
    /// <summary>
    /// Builds the runtime request from three inputs: the mapped snapshot artifacts, the lease
    /// chosen by the command's PermissionLeaseId and FencingEpoch, and the set's active lease id
    /// and epoch. It then executes the request. Order and cash-shift state are optional and
    /// forwarded as given, null included.
    /// </summary>
    internal HybridEdgePosPaymentManualKernelEvaluationV2 MapAndEvaluate(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseStateSetV2 leaseState,
        CancellationToken cancellationToken,
        PosPaymentManualRuntimeOrderState? currentOrderState = null,
        PosPaymentManualRuntimeCashShiftState? currentCashShiftState = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(leaseState);
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // Both mappers run inside the try, so the catch clauses below classify their failures;
            // the lease mapper throws InvalidDataException itself when zero or several leases
            // match the command.
            PosPaymentManualRuntimeEvaluation evaluation =
                PosPaymentManualRuntimeAdapter.Execute(
                    new PosPaymentManualRuntimeRequest(
                        command,
                        HybridEdgePosPaymentManualSnapshotMapperV2.Map(exactGenerations),
                        HybridEdgePosPaymentManualLeaseMapperV2.Map(command, leaseState),
                        leaseState.ActiveLeaseId,
                        leaseState.ActiveFencingEpoch,
                        currentOrderState,
                        currentCashShiftState),
                    cancellationToken);

            return new HybridEdgePosPaymentManualKernelEvaluationV2(
                evaluation.Context,
                evaluation.Command,
                evaluation.Snapshot,
                evaluation.KernelResult,
                CreateEvidence(evaluation.KernelResult));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (InvalidDataException)
        {
            // Failures already classified as bad data keep their own message instead of being
            // wrapped again.
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException || exception is InvalidOperationException)
        {
            // Only argument and invalid-operation failures are translated, with the cause kept as
            // inner exception; any other exception type escapes unchanged.
            throw new InvalidDataException(
                "The manual payment kernel input could not be derived from exact verified Hybrid Edge evidence.",
                exception);
        }
    }

    /// <summary>
    /// Evidence carries the result's command and result hashes only for Accepted; every other
    /// disposition gives null, which callers treat as rejection.
    /// </summary>
    private static HybridEdgeCommandKernelEvidenceV2? CreateEvidence(
        PosPaymentCreateResult result) =>
        result.Disposition == PosPaymentCreateDisposition.Accepted
            ? new HybridEdgeCommandKernelEvidenceV2(
                result.CommandSha256,
                result.ResultSha256)
            : null;
}

/// <summary>
/// Evaluates the exact manual-payment kernel over durable, lease-bound state.
/// Missing or mismatched state fails closed and never repairs the runtime.
/// </summary>
internal sealed class HybridEdgePosPaymentManualKernelEvidenceEvaluatorV2 :
    IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    private readonly HybridEdgePosPaymentManualKernelAdapterV2 _adapter;
    private readonly HybridEdgeOfflineCapabilityLeaseStateStoreV2 _leaseStateStore;
    /// <summary>
    /// Optional; when null, kernel rejections are thrown without a warning log.
    /// </summary>
    private readonly ILogger<HybridEdgePosPaymentManualKernelEvidenceEvaluatorV2>? _logger;

    public HybridEdgePosPaymentManualKernelEvidenceEvaluatorV2(
        HybridEdgePosPaymentManualKernelAdapterV2 adapter,
        HybridEdgeOfflineCapabilityLeaseStateStoreV2 leaseStateStore,
        ILogger<HybridEdgePosPaymentManualKernelEvidenceEvaluatorV2>? logger = null)
    {
        _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        _leaseStateStore = leaseStateStore ??
            throw new ArgumentNullException(nameof(leaseStateStore));
        _logger = logger;
    }

    /// <summary>
    /// Reduces the exact evaluation to its evidence. EvaluateExactAsync already throws on a
    /// rejected command, so the null check below is a second guard with the same message.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        HybridEdgePosPaymentManualKernelEvaluationV2 evaluation =
            await EvaluateExactAsync(
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    cancellationToken)
                .ConfigureAwait(false);
        return evaluation.KernelEvidence ??
            throw new InvalidDataException(
                "The manual-payment shared kernel did not accept the command.");
    }

    /// <summary>
    /// Resolves and verifies the persisted lease before evaluating. Callers may pass current order
    /// state, but cash-shift state is never forwarded, so the adapter receives null for it.
    /// </summary>
    internal async ValueTask<HybridEdgePosPaymentManualKernelEvaluationV2>
        EvaluateExactAsync(
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            CancellationToken cancellationToken,
            PosPaymentManualRuntimeOrderState? currentOrderState = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // Building the identity first rejects a non-canonical user id or an out-of-range
            // branch before any store access.
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity =
                CreateIdentity(command, offlineLeaseBinding);
            Guid leaseId = ParseCanonicalLeaseId(offlineLeaseBinding.LeaseId);
            // The store is queried with every bound value; a null result means no lease matches
            // and is reported as unavailable.
            HybridEdgeOfflineCapabilityLeaseStateV2 persistedLease =
                await _leaseStateStore.FindExactAsync(
                        identity,
                        leaseId,
                        offlineLeaseBinding.FencingEpoch,
                        offlineLeaseBinding.CapabilityTokenSha256,
                        offlineLeaseBinding.ParentPrincipalLeaseId,
                        cancellationToken)
                    .ConfigureAwait(false) ??
                throw new InvalidDataException(
                    "The exact persisted manual-payment lease is unavailable.");
            // The returned lease is compared again, field by field, with the binding and the
            // command's identity, so a looser store match cannot reach the kernel.
            if (!LeaseMatchesBinding(persistedLease, command, offlineLeaseBinding))
            {
                throw new InvalidDataException(
                    "The exact persisted manual-payment lease is unavailable.");
            }

            // The lease mapper later finds this lease by the command's PermissionLeaseId and
            // FencingEpoch, so a command whose lease id or epoch differs from the binding fails
            // there.
            var stateSet =
                HybridEdgeOfflineCapabilityLeaseStateSetV2.Create(
                    persistedLease.LeaseId,
                    persistedLease.FencingEpoch,
                    [persistedLease]);
            HybridEdgePosPaymentManualKernelEvaluationV2 evaluation =
                _adapter.MapAndEvaluate(
                    command,
                    exactGenerations,
                    stateSet,
                    cancellationToken,
                    currentOrderState: currentOrderState);
            // A rejection is logged with its code, or "unknown" when the kernel gave none, before
            // failing.
            if (evaluation.KernelEvidence is null)
            {
                _logger?.LogWarning(
                    "Manual-payment shared kernel rejected exact Bridge evidence. RejectionCode={RejectionCode}",
                    evaluation.KernelResult.RejectionCode ?? "unknown");
                throw new InvalidDataException(
                    "The manual-payment shared kernel did not accept the command.");
            }

            return evaluation;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or InvalidOperationException
            or HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2)
        {
            // Argument, invalid-operation and lease-state-unavailable failures all collapse into
            // the same lease-unavailable message, with the cause kept as inner exception.
            throw new InvalidDataException(
                "The exact persisted manual-payment lease is unavailable.",
                exception);
        }
    }

    /// <summary>
    /// Accepts only a canonical, non-empty user id. TryParseExact with "D" needs the hyphenated
    /// 36-character form, and the round trip through ToString("D") emits lower case. So an
    /// upper-case id parses, differs from its round trip and is refused.
    /// </summary>
    private static HybridEdgeOfflineCapabilityLeaseStateIdentityV2 CreateIdentity(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding binding)
    {
        if (!Guid.TryParseExact(command.UserId, "D", out Guid userId) ||
            userId == Guid.Empty ||
            !string.Equals(command.UserId, userId.ToString("D"), StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The manual-payment user lease identity is invalid.");
        }

        // A branch id outside int range throws OverflowException, which the catch filters in
        // EvaluateExactAsync do not translate.
        int? storeId = command.BranchId is null
            ? null
            : checked((int)command.BranchId.Value);
        return HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
            command.Descriptor,
            command.BusinessId,
            storeId,
            command.NodeId,
            command.DeviceId,
            binding.CloudBridgeDeviceId,
            binding.BridgeTokenId,
            userId,
            command.UserScopeSha256,
            command.RoleVersion);
    }

    private static Guid ParseCanonicalLeaseId(string value)
    {
        if (!Guid.TryParseExact(value, "D", out Guid leaseId) ||
            leaseId == Guid.Empty ||
            !string.Equals(value, leaseId.ToString("D"), StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The manual-payment lease id is invalid.");
        }

        return leaseId;
    }

    /// <summary>
    /// Rebuilds the identity from command and binding, then requires it to equal the persisted
    /// lease, together with the canonical lease id, fencing epoch, token hash, Cloud Bridge device,
    /// Bridge token and parent principal lease. The token hash goes through the contract's
    /// FixedTimeEquals.
    /// </summary>
    private static bool LeaseMatchesBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding binding)
    {
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity =
            CreateIdentity(command, binding);
        return HybridEdgeOfflineCapabilityLeaseStateContractV2.MatchesIdentity(
                lease,
                identity) &&
            string.Equals(
                lease.LeaseId.ToString("D"),
                binding.LeaseId,
                StringComparison.Ordinal) &&
            lease.FencingEpoch == binding.FencingEpoch &&
            HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                lease.TokenSha256,
                binding.CapabilityTokenSha256) &&
            lease.CloudBridgeDeviceId == binding.CloudBridgeDeviceId &&
            lease.BridgeTokenId == binding.BridgeTokenId &&
            lease.ParentPrincipalLeaseId == binding.ParentPrincipalLeaseId;
    }
}

/*
 * Checks an order discount command against a stored offline capability lease and returns kernel
 * evidence only when the discount kernel accepts it. The transactional EvaluateAsync first
 * confirms that the locally stored order still matches the order snapshot carried by the command,
 * then hands off to the plain overload, which runs EvaluateResultAsync and turns the result into
 * evidence. Every path resolves the lease through ResolveLeaseAsync, which parses ids strictly and
 * re-checks the stored lease against the binding. Version 2 commands are evaluated against the
 * current order or by layering prior overlay artifacts on a signed base; other versions go
 * straight to the runtime mapper.
 */
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using System.Collections.Immutable;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Bridge-owned terminal discount authority. It resolves the exact persisted
/// lease and signed base before invoking the kernel-owned discount service.
/// </summary>
internal sealed class HybridEdgePosOrderDiscountKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator,
      IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator
{
    /// <summary>
    /// Optional store. When it is null, any command carrying a current-order snapshot fails the
    /// pre-state check in the transactional EvaluateAsync, because current stays null.
    /// </summary>
    private readonly ILocalCurrentOrderStore? _currentOrders;

    private readonly HybridEdgePosOrderDiscountRuntimeServiceV2 _runtime;
    private readonly HybridEdgeOfflineCapabilityLeaseStateStoreV2 _leaseStateStore;
    private readonly HybridEdgePosOrderDiscountPriorEvidenceComposerV2 _priorComposer;
    private readonly HybridEdgePosOrderDiscountOverlayStoreV2 _overlayStore;

    public HybridEdgePosOrderDiscountKernelEvidenceEvaluatorV2(
        HybridEdgePosOrderDiscountRuntimeServiceV2 runtime,
        HybridEdgeOfflineCapabilityLeaseStateStoreV2 leaseStateStore,
        HybridEdgePosOrderDiscountPriorEvidenceComposerV2 priorComposer,
        HybridEdgePosOrderDiscountOverlayStoreV2 overlayStore,
        ILocalCurrentOrderStore? currentOrders = null)
    {
        _currentOrders = currentOrders;
        // Every collaborator except the current-order store is required, and a null one throws at
        // construction.
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _leaseStateStore = leaseStateStore
                           ?? throw new ArgumentNullException(nameof(leaseStateStore));
        _priorComposer = priorComposer
                         ?? throw new ArgumentNullException(nameof(priorComposer));
        _overlayStore = overlayStore
                         ?? throw new ArgumentNullException(nameof(overlayStore));
    }

    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        // Only commands that parse exactly and carry a CurrentOrder snapshot are compared with the
        // stored order; all other commands skip straight to evaluation.
        if (HybridEdgePosOrderDiscountCommandParserV2.TryParseExact(
                command,
                out var parsed,
                out _)
            && parsed?.CurrentOrder is { } expected)
        {
            // The read runs on the caller's connection and transaction, so it sees the same
            // uncommitted state as the journal write under way. It also passes the command's
            // expected aggregate version.
            var current = _currentOrders is null
                ? null
                : await _currentOrders.ReadAsync(
                    connection,
                    transaction,
                    new LocalCurrentOrderKey(
                        command.BusinessId,
                        command.NodeId,
                        command.AggregateId),
                    command.ExpectedAggregateVersion,
                    cancellationToken)
                    .ConfigureAwait(false);
            // The stored order must be available, not pending migration, and match the snapshot
            // field by field. The stored discount is compared with the sum of both snapshot
            // discounts: manual 2.00 plus campaign 1.50 requires a stored DiscountAmount of 3.50.
            if (current?.IsAvailable != true
                || current.Current is not { MigrationPending: false } snapshot
                || snapshot.Revision != expected.Version
                || snapshot.OrderStableSyncId != expected.OrderStableSyncId
                || snapshot.Status != expected.Status
                || snapshot.CurrencyCode != expected.Currency
                || snapshot.TotalAmount != expected.TotalAmount
                || snapshot.DiscountAmount
                    != expected.ManualDiscountAmount + expected.CampaignDiscountAmount
                || snapshot.TaxAmount != expected.TaxAmount
                || snapshot.FinalAmount != expected.FinalAmount
                || snapshot.AmountPaid != expected.TenderPaidTotal
                || snapshot.AmountDue != expected.AmountDue
                || snapshot.ChangeAmount != expected.ChangeAmount)
            {
                throw new InvalidDataException(
                    "The protected discount pre-state is no longer the current local order.");
            }
        }

        // The connection and transaction serve only the pre-state check above; evaluation itself
        // does not use them.
        return await EvaluateAsync(
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        // Returns only accepted evaluations with full hashes, because EvaluateResultAsync throws
        // for any other outcome.
        var evaluation = await EvaluateResultAsync(
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken)
            .ConfigureAwait(false);

        return HybridEdgePosOrderDiscountCommandEvidenceBuilderV2
            .CreateEvidence(evaluation);
    }

    /// <summary>
    /// Shared evaluation path. It resolves the lease, picks the evaluator by contract version, and
    /// insists on an accepted result with both hashes present.
    /// </summary>
    internal async ValueTask<HybridEdgePosOrderDiscountRuntimeEvaluationV2> EvaluateResultAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        // Cancellation is checked before any lease or overlay I/O begins.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            var lease = await ResolveLeaseAsync(
                command,
                offlineLeaseBinding,
                cancellationToken).ConfigureAwait(false);
            HybridEdgePosOrderDiscountRuntimeEvaluationV2 evaluation;
            // Version 2 commands are evaluated against the active prior overlay evidence for this
            // business, node, aggregate and operation. Other versions are mapped without prior
            // artifacts.
            if (command.CommandContractVersion == 2)
            {
                var priorArtifacts = await _overlayStore
                    .ReadActivePriorEvidenceAsync(
                        command.BusinessId,
                        command.NodeId,
                        command.AggregateId,
                        command.OperationId,
                        cancellationToken)
                    .ConfigureAwait(false);
                evaluation = await EvaluateExistingCoreAsync(
                        command,
                        exactGenerations,
                        lease,
                        priorArtifacts,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                evaluation = _runtime.MapAndEvaluate(
                    command,
                    exactGenerations,
                    lease,
                    cancellationToken);
            }

            if (evaluation.Disposition != PosOrderDiscountDisposition.Accepted)
            {
                // The rejection code is passed as null here, whereas RequireAccepted forwards the
                // kernel's rejection code.
                throw new HybridEdgePosOrderDiscountKernelDecisionExceptionV2(
                    evaluation.Disposition,
                    null);
            }

            // Both hashes must be 64-character strings, the length of a hex-encoded SHA-256
            // digest. A missing or shorter value counts as incomplete evidence.
            if (evaluation.CommandSha256?.Length != 64
                || evaluation.ResultSha256?.Length != 64)
            {
                throw new InvalidDataException(
                    "The accepted discount kernel evidence is incomplete.");
            }

            return evaluation;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unchanged so callers see cancellation and not a data error.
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
            throw new InvalidDataException(
                "The exact persisted discount lease is unavailable.",
                exception);
        }
    }

    /// <summary>
    /// Retry path for an already journaled version 2 command. The caller supplies the prior
    /// artifacts instead of having them read from the overlay store.
    /// </summary>
    internal async ValueTask<HybridEdgePosOrderDiscountRuntimeEvaluationV2>
        EvaluateExistingResultAsync(
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            IReadOnlyList<HybridEdgePosOrderDiscountPriorArtifactV2> priorArtifacts,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        ArgumentNullException.ThrowIfNull(priorArtifacts);
        cancellationToken.ThrowIfCancellationRequested();
        // Only version 2 commands are accepted, and this is checked before any lease lookup.
        if (command.CommandContractVersion != 2)
        {
            throw new InvalidDataException(
                "A V2 discount command is required for exact retry.");
        }

        try
        {
            var lease = await ResolveLeaseAsync(
                    command,
                    offlineLeaseBinding,
                    cancellationToken)
                .ConfigureAwait(false);
            var evaluation = await EvaluateExistingCoreAsync(
                    command,
                    exactGenerations,
                    lease,
                    priorArtifacts,
                    cancellationToken)
                .ConfigureAwait(false);
            RequireAccepted(evaluation);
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
            throw new InvalidDataException(
                "The exact persisted discount lease is unavailable.",
                exception);
        }
    }

    /// <summary>
    /// Evaluates a new provisional version 2 command. It has no try block, so only
    /// ResolveLeaseAsync's own checks turn lease problems into InvalidDataException.
    /// </summary>
    internal async ValueTask<HybridEdgePosOrderDiscountComposedRuntimeEvaluationV2>
        EvaluateNewResultAsync(
            HybridEdgeTypedPosCommandV2 provisionalCommand,
            HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            IReadOnlyList<HybridEdgePosOrderDiscountPriorArtifactV2> priorArtifacts,
            CancellationToken cancellationToken,
            bool hasCustomerAccountCharge = false)
    {
        ArgumentNullException.ThrowIfNull(provisionalCommand);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        ArgumentNullException.ThrowIfNull(priorArtifacts);
        cancellationToken.ThrowIfCancellationRequested();
        if (provisionalCommand.CommandContractVersion != 2)
        {
            throw new InvalidDataException(
                "A V2 discount command is required for prior evidence.");
        }

        var lease = await ResolveLeaseAsync(
                provisionalCommand,
                offlineLeaseBinding,
                cancellationToken)
            .ConfigureAwait(false);

        // Commands carrying a current-order snapshot are evaluated directly, with the
        // customer-account-charge flag passed through. The provisional command is returned
        // unchanged.
        if (HybridEdgePosOrderDiscountCommandParserV2.TryParseExact(
                provisionalCommand,
                out var parsed,
                out _)
            && parsed?.CurrentOrder is not null)
        {
            var currentEvaluation = _runtime.EvaluateCurrentOrder(
                provisionalCommand,
                exactGenerations,
                lease,
                cancellationToken,
                hasCustomerAccountCharge);
            RequireAccepted(currentEvaluation);
            return new HybridEdgePosOrderDiscountComposedRuntimeEvaluationV2(
                provisionalCommand,
                currentEvaluation);
        }

        var signedBase = _runtime.ResolveSignedBase(
            provisionalCommand,
            exactGenerations,
            lease,
            cancellationToken);
        // Otherwise the signed base is resolved and the prior artifacts are composed onto it as a
        // new continuation. This is unlike EvaluateExistingCoreAsync, which verifies existing
        // artifacts instead.
        var composition = await _priorComposer.ComposeNewAsync(
                provisionalCommand,
                signedBase,
                priorArtifacts,
                cancellationToken)
            .ConfigureAwait(false);
        // The charge flag is set on a copy of the composition through a with-expression, leaving
        // the composer's result untouched.
        var evaluation = _runtime.MapAndEvaluateContinuation(
            composition with { HasCustomerAccountCharge = hasCustomerAccountCharge },
            cancellationToken);
        // Missing hashes here raise the kernel decision exception, not the InvalidDataException
        // that RequireAccepted uses.
        if (evaluation.Disposition != PosOrderDiscountDisposition.Accepted
            || evaluation.CommandSha256?.Length != 64
            || evaluation.ResultSha256?.Length != 64)
        {
            throw new HybridEdgePosOrderDiscountKernelDecisionExceptionV2(
                evaluation.Disposition,
                evaluation.KernelResult.RejectionCode);
        }

        // Returns the command produced by the composer rather than the provisional one.
        return new HybridEdgePosOrderDiscountComposedRuntimeEvaluationV2(
            composition.Command,
            evaluation);
    }

    /// <summary>
    /// Shared by EvaluateResultAsync and EvaluateExistingResultAsync. Current-order commands are
    /// always evaluated with the customer-account-charge flag set to false.
    /// </summary>
    private async Task<HybridEdgePosOrderDiscountRuntimeEvaluationV2>
        EvaluateExistingCoreAsync(
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
            HybridEdgeOfflineCapabilityLeaseStateV2 lease,
            IReadOnlyList<HybridEdgePosOrderDiscountPriorArtifactV2> priorArtifacts,
            CancellationToken cancellationToken)
    {
        if (HybridEdgePosOrderDiscountCommandParserV2.TryParseExact(
                command,
                out var parsed,
                out _)
            && parsed?.CurrentOrder is not null)
        {
            return _runtime.EvaluateCurrentOrder(
                command,
                exactGenerations,
                lease,
                cancellationToken,
                hasCustomerAccountCharge: false);
        }

        var signedBase = _runtime.ResolveSignedBase(
            command,
            exactGenerations,
            lease,
            cancellationToken);
        // Existing artifacts are verified against the signed base, not newly composed.
        var composition = await _priorComposer.VerifyExistingAsync(
                command,
                signedBase,
                priorArtifacts,
                cancellationToken)
            .ConfigureAwait(false);
        return _runtime.MapAndEvaluateContinuation(composition, cancellationToken);
    }

    /// <summary>
    /// Throws the kernel decision exception, with the kernel's rejection code, for any outcome
    /// other than Accepted. It then requires both 64-character hashes.
    /// </summary>
    private static void RequireAccepted(
        HybridEdgePosOrderDiscountRuntimeEvaluationV2 evaluation)
    {
        if (evaluation.Disposition != PosOrderDiscountDisposition.Accepted)
        {
            throw new HybridEdgePosOrderDiscountKernelDecisionExceptionV2(
                evaluation.Disposition,
                evaluation.KernelResult.RejectionCode);
        }

        if (evaluation.CommandSha256?.Length != 64
            || evaluation.ResultSha256?.Length != 64)
        {
            throw new InvalidDataException(
                "The accepted discount kernel evidence is incomplete.");
        }
    }

    /// <summary>
    /// Finds the lease by identity, lease id, fencing epoch, token hash and parent lease id. It
    /// then re-checks the returned record field by field, and treats a missing or mismatched lease
    /// alike as unavailable.
    /// </summary>
    private async ValueTask<HybridEdgeOfflineCapabilityLeaseStateV2> ResolveLeaseAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        var identity = CreateIdentity(command, offlineLeaseBinding);
        var leaseId = ParseCanonicalLeaseId(offlineLeaseBinding.LeaseId);
        var lease = await _leaseStateStore.FindExactAsync(
                identity,
                leaseId,
                offlineLeaseBinding.FencingEpoch,
                offlineLeaseBinding.CapabilityTokenSha256,
                offlineLeaseBinding.ParentPrincipalLeaseId,
                cancellationToken)
            .ConfigureAwait(false);
        if (lease is null || !LeaseMatchesBinding(
                lease,
                command,
                offlineLeaseBinding))
        {
            throw new InvalidDataException(
                "The exact persisted discount lease is unavailable.");
        }

        return lease;
    }

    /// <summary>
    /// Builds the lease identity from the command's scope and the binding's bridge fields. A
    /// BranchId outside the int range throws OverflowException from the checked conversion.
    /// </summary>
    private static
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 CreateIdentity(
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeOfflineCapabilityLeaseBinding binding)
    {
        // The user id must be a non-empty GUID in lowercase "D" form. An uppercase GUID parses,
        // but it fails the ordinal comparison with ToString("D"), which yields lowercase.
        if (!Guid.TryParseExact(command.UserId, "D", out var userId)
            || userId == Guid.Empty
            || !string.Equals(
                command.UserId,
                userId.ToString("D"),
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The discount user lease identity is invalid.");
        }

        return HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
            command.Descriptor,
            command.BusinessId,
            command.BranchId.HasValue
                ? checked((int)command.BranchId.Value)
                : null,
            command.NodeId,
            command.DeviceId,
            binding.CloudBridgeDeviceId,
            binding.BridgeTokenId,
            userId,
            command.UserScopeSha256,
            command.RoleVersion);
    }

    /// <summary>
    /// Uses the same canonical rule as the user id: a "D"-form, lowercase, non-empty GUID. Anything
    /// else throws InvalidDataException.
    /// </summary>
    private static Guid ParseCanonicalLeaseId(string value)
    {
        if (!Guid.TryParseExact(value, "D", out var leaseId)
            || leaseId == Guid.Empty
            || !string.Equals(value, leaseId.ToString("D"), StringComparison.Ordinal))
        {
            throw new InvalidDataException("The discount lease id is invalid.");
        }

        return leaseId;
    }

    /// <summary>
    /// All checks must hold: identity, canonical lease id string, fencing epoch, token hash
    /// (compared through the contract's FixedTimeEquals helper), bridge device, bridge token and
    /// parent lease id.
    /// </summary>
    private static bool LeaseMatchesBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding binding)
    {
        return HybridEdgeOfflineCapabilityLeaseStateContractV2.MatchesIdentity(
                   lease,
                   CreateIdentity(command, binding))
               && string.Equals(
                   lease.LeaseId.ToString("D"),
                   binding.LeaseId,
                   StringComparison.Ordinal)
               && lease.FencingEpoch == binding.FencingEpoch
               && HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                   lease.TokenSha256,
                   binding.CapabilityTokenSha256)
               && lease.CloudBridgeDeviceId == binding.CloudBridgeDeviceId
               && lease.BridgeTokenId == binding.BridgeTokenId
               && lease.ParentPrincipalLeaseId == binding.ParentPrincipalLeaseId;
    }
}

/*
 * Admits an offline order item cancellation from an authenticated device session and, when
 * everything holds, records it as a typed command in the local journal. Each attempt runs inside
 * the session transition coordinator. It first tries to answer a retry from an already accepted
 * journal entry. Otherwise it parses the request, evaluates it through the runtime and kernel,
 * acquires and verifies a capability lease while holding a shared retention reservation, and
 * appends. The caller gets a rejection reason, a requires-online answer, or an acceptance with
 * receipt id, local sequence and result hash. Only a fresh insert wakes the dispatcher.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderItemCancelCommandIntakeCoreServiceV2
    : IHybridEdgePosOrderItemCancelCommandIntakeCoreServiceV2
{
    /// <summary>
    /// Together with SchemaVersion, an operation must match these exactly in IsSupportedOperation,
    /// or it is refused as unsupported before any parsing.
    /// </summary>
    private const string EntityType = "order";
    private const int SchemaVersion = 1;

    private readonly ConfigurationService _configurationService;
    private readonly IHybridEdgeBundleClockHighWater _clock;
    private readonly HybridEdgePosOrderItemCancelRuntimeService _runtime;
    private readonly IHybridEdgePosOrderItemCancelCapabilityLeaseAcquisitionV2 _leaseAcquisition;
    private readonly HybridEdgeCommandJournalV2Store _journalStore;
    private readonly IHybridEdgeCommandDispatchWakeSignal _dispatchWakeSignal;
    private readonly HybridEdgeDeviceSessionTransitionCoordinator _sessionTransitionCoordinator;
    private readonly IHybridEdgeOfflineCapabilityLeaseRetentionGate _leaseRetentionGate;
    /// <summary>
    /// Null when no bundle acquisition was given to the constructor. In that case a fresh,
    /// non-duplicate append in AppendAsync throws InvalidOperationException instead of journaling.
    /// </summary>
    private readonly HybridEdgeOperationBoundPrintAuthorityAcquisitionV1? _printAuthorityAcquisition;
    private readonly IHybridEdgeLocalOperationBoundPrintAuthorityResolverV1? _fullOfflineShiftPrintAuthorityResolver;

    /// <summary>
    /// Every dependency except the two print-related ones is required and throws
    /// ArgumentNullException when null. The optional bundle acquisition is wrapped into its own
    /// print authority acquisition object.
    /// </summary>
    internal HybridEdgePosOrderItemCancelCommandIntakeCoreServiceV2(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater clock,
        HybridEdgePosOrderItemCancelRuntimeService runtime,
        IHybridEdgePosOrderItemCancelCapabilityLeaseAcquisitionV2 leaseAcquisition,
        HybridEdgeCommandJournalV2Store journalStore,
        IHybridEdgeCommandDispatchWakeSignal dispatchWakeSignal,
        HybridEdgeDeviceSessionTransitionCoordinator sessionTransitionCoordinator,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate leaseRetentionGate,
        ILocalNodeEdgeBundleAcquisition? printAuthorityBundleAcquisition = null,
        IHybridEdgeLocalOperationBoundPrintAuthorityResolverV1? fullOfflineShiftPrintAuthorityResolver = null)
    {
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _leaseAcquisition = leaseAcquisition
                            ?? throw new ArgumentNullException(nameof(leaseAcquisition));
        _journalStore = journalStore ?? throw new ArgumentNullException(nameof(journalStore));
        _dispatchWakeSignal = dispatchWakeSignal
                              ?? throw new ArgumentNullException(nameof(dispatchWakeSignal));
        _sessionTransitionCoordinator = sessionTransitionCoordinator
                                        ?? throw new ArgumentNullException(nameof(sessionTransitionCoordinator));
        _leaseRetentionGate = leaseRetentionGate
                              ?? throw new ArgumentNullException(nameof(leaseRetentionGate));
        _printAuthorityAcquisition = printAuthorityBundleAcquisition is null
            ? null
            : new HybridEdgeOperationBoundPrintAuthorityAcquisitionV1(printAuthorityBundleAcquisition);
        _fullOfflineShiftPrintAuthorityResolver = fullOfflineShiftPrintAuthorityResolver;
    }

    /// <summary>
    /// A null request throws here, before the coordinator is entered. The core then runs with the
    /// token the coordinator supplies, not directly with the caller's token.
    /// </summary>
    public async Task<HybridEdgePosOrderItemCancelCommandIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return await _sessionTransitionCoordinator.RunCommandAcceptanceAsync(
                token => TryAcceptCoreAsync(request, authenticatedLease, token),
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<HybridEdgePosOrderItemCancelCommandIntakeResultV2> TryAcceptCoreAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        // The replay check needs a configuration and an authority binding for the authenticated
        // lease. Without either, the request goes straight to fresh evaluation.
        var configuration = _configurationService.GetConfiguration();
        // This first clock reading drives the authority binding, the replay lease check and
        // nothing later. Fresh acceptance takes a second reading after lease acquisition.
        DateTimeOffset trustedNowUtc;
        try
        {
            trustedNowUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation still propagates to the caller. Any other clock failure becomes a plain
            // rejection, so no evaluation or journal work happens without a time.
            throw;
        }
        catch (Exception)
        {
            return Reject("edge_pos_order_item_cancel_runtime_unavailable");
        }

        // The binding is built once and shared. The replay path needs it created, and the fresh
        // path rejects later if it is not.
        var bindingResult = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService)
            .Create(authenticatedLease, null, trustedNowUtc);
        if (configuration is not null && bindingResult is { IsCreated: true, Binding: { } replayBinding })
        {
            var replay = await TryResolveStoredRetryAsync(
                    request,
                    authenticatedLease,
                    replayBinding,
                    configuration,
                    trustedNowUtc,
                    cancellationToken)
                .ConfigureAwait(false);
            // A null replay means "no stored answer" for any reason, including failures inside the
            // replay check. Fresh evaluation then proceeds as if no retry existed.
            if (replay is not null)
                return replay;
        }

        // The order of checks decides which reason the terminal sees. A malformed body is reported
        // before disabled offline writes, and those before a binding failure.
        if (!TryParseForAdmission(request, out var parsedCommand, out var rejectionReason))
            return Reject(rejectionReason!);
        if (configuration is null
            || !configuration.HybridEdge.IsOfflineWriteCommandTypeAllowed("order.item-cancelled"))
            return Reject("edge_pos_order_item_cancel_offline_writes_disabled");
        // The same binding used for replay must also exist for fresh evaluation. Without it, the
        // runtime request below could not be built.
        if (!bindingResult.IsCreated || bindingResult.Binding is not { } authorityBinding)
            return Reject("edge_pos_order_item_cancel_acquisition_binding_rejected");

        HybridEdgePosOrderItemCancelRuntimeResult result;
        try
        {
            // CreatedAtUtc is non-null here because TryParseForAdmission already required
            // IsSupportedOperation, which rejects a missing CreatedAtUtc.
            result = await _runtime
                .ExecuteAsync(
                    new HybridEdgePosOrderItemCancelRuntimeRequest(
                        authorityBinding.AcquisitionRequest,
                        authorityBinding.NodeId,
                        authorityBinding.UserId,
                        request.OperationId,
                        request.IdempotencyKey,
                        request.CreatedAtUtc!.Value,
                        parsedCommand),
                    cancellationToken)
                .ConfigureAwait(false);
            // Evaluation can return a result with a missing part (its inputs are not all held).
            // Such a partial result is refused as a missing runtime before anything reads its
            // binding, evidence or kernel result, so the host fetches the inputs.
            if (!HasCompleteRuntimeResult(result))
                return Reject(HybridEdgePosOrderItemCancelCommandIntakeResultV2.RuntimeUnavailableReason);
        }
        catch (Exception ex) when (IsStockUnbound(ex))
        {
            // A stock-unbound signal, even when wrapped in other exceptions, asks the terminal to
            // go online instead of rejecting. Any other runtime exception propagates.
            return HybridEdgePosOrderItemCancelCommandIntakeResultV2.RequiresOnline(
                HybridEdgePosOrderItemCancelCommandIntakeResultV2.StockUnboundReason);
        }

        // Only a cancel the kernel accepted is journaled; its refusal answers the terminal.
        if (result.KernelResult!.Disposition != PosOrderItemCancelDisposition.Accepted)
        {
            // The kernel's refusal code is recorded for every non-accepted disposition.
            // RequiresOnline carries no reason, a below-collected-payment refusal keeps its own
            // reason, and every other refusal becomes a generic kernel rejection.
            HybridEdgeOperationRefusalCode.Record(result.KernelResult.RejectionCode);
            return result.KernelResult.Disposition == PosOrderItemCancelDisposition.RequiresOnline
                ? HybridEdgePosOrderItemCancelCommandIntakeResultV2.RequiresOnline()
                : Reject(result.KernelResult.RejectionCode == PosOrderItemCancelKernel.BelowCollectedPaymentRejectionCode
                    ? HybridEdgePosOrderItemCancelCommandIntakeResultV2.BelowCollectedPaymentReason
                    : HybridEdgePosOrderItemCancelCommandIntakeResultV2.KernelRejectedReason);
        }

        // Fails without a local device id, API URL or canonical user id, and then nothing is
        // reserved or acquired.
        if (!TryCreateLeaseRequest(authorityBinding, configuration, out var leaseRequest))
            return Reject(HybridEdgePosOrderItemCancelCommandIntakeResultV2.CapabilityLeaseUnavailableReason);

        // The reservation is keyed by the evaluated binding's business, node and device. Because
        // of await using, it stays held through lease acquisition and the journal append, and is
        // released only after the result below is chosen.
        await using var retentionReservation = await _leaseRetentionGate.ReserveSharedAsync(
                HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(
                    result.Binding.BusinessId,
                    result.Binding.NodeId,
                    result.Binding.DeviceId),
                cancellationToken)
            .ConfigureAwait(false);
        // Activation is disposed before the reservation, since it was declared later. Both span
        // the acquisition and the append.
        using var activeRetention = retentionReservation.Activate();
        var acquisition = await _leaseAcquisition
            .TryAcquireActiveAsync(leaseRequest, cancellationToken)
            .ConfigureAwait(false);
        // This later reading is the acceptance time. It is used both to check that the lease is
        // active and as the time handed to AppendAsync.
        var acceptedAtUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        // Acquisition alone is not enough. The returned lease must be bound to exactly this
        // business, node, device, user, role version and user scope, and be active at the trusted
        // time. Otherwise a lease for another scope could admit the command.
        if (acquisition.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired
            || acquisition.State is not { } lease
            || !HasExactLeaseBinding(lease, result.Binding, acceptedAtUtc))
        {
            // An Acquired result that fails the binding check still reaches MapLeaseFailure with
            // kind Acquired, so it is answered as a rejected lease rather than an unavailable one.
            return Reject(MapLeaseFailure(acquisition.Kind));
        }

        // Only an append with a non-empty receipt id and a positive local sequence counts as
        // durable. A conflicting append is answered as a journal conflict; anything else, including
        // a null sequence, as the journal unavailable.
        return await AppendAsync(
                request,
                parsedCommand,
                result,
                lease,
                authorityBinding,
                configuration,
                authenticatedLease,
                acceptedAtUtc,
                cancellationToken)
            .ConfigureAwait(false) switch
            {
                { ReceiptId: { Length: > 0 } receiptId, LocalSequence: > 0 } durable => AcceptAndWake(
                    receiptId,
                    durable.LocalSequence.Value,
                    durable.Outcome,
                    durable.DeterministicResultHash),
                { Outcome: HybridEdgeCommandJournalV2AppendOutcome.Conflict } =>
                    Reject(HybridEdgePosOrderItemCancelCommandIntakeResultV2.JournalConflictReason),
                _ => Reject(HybridEdgePosOrderItemCancelCommandIntakeResultV2.JournalUnavailableReason),
            };
    }

    /// <summary>
    /// Walks the InnerException chain from the outermost exception. For example, an aggregate or
    /// invocation wrapper whose inner exception is the stock-unbound type still returns true. A
    /// null exception returns false.
    /// </summary>
    private static bool IsStockUnbound(Exception exception)
    {
        // The kernel's content-free "product stock identity is not bound" signal,
        // surfaced during the runtime's evaluation. It carries no product data.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is HybridEdgeOrderItemCancelStockUnboundException)
                return true;
        }

        return false;
    }

    /// <summary>
    /// First asks the journal whether an accepted entry already resolves this command. An exact
    /// duplicate is returned untouched, with no print authority lookup. Otherwise it appends, with
    /// the print authority when one is available. The canonical payload buffer is zeroed in finally
    /// on every path, including exceptions.
    /// </summary>
    private async Task<HybridEdgeCommandJournalV2AppendResult> AppendAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        PosOrderItemCancelCommand parsedCommand,
        HybridEdgePosOrderItemCancelRuntimeResult runtimeResult,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeBundleAcquisitionAuthorityBinding authorityBinding,
        Configuration configuration,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        // The same command type, version and kernel triple is required in HasExactLeaseBinding and
        // the replay path, so the descriptor used to journal matches the one the lease was checked
        // against.
        var descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.item-cancelled",
            1,
            "pos-kernel-v7");
        var canonicalPayload = HybridEdgePosOrderItemCancelCommandParserV2.CreateCanonicalPayload(
            parsedCommand);
        try
        {
            var binding = runtimeResult.Binding;
            // branchId is fixed to null, matching IsSupportedOperation's requirement that the
            // request has no branch and HasExactLeaseBinding's requirement that the lease has
            // none.
            var typedCommand = HybridEdgeTypedPosCommandV2.Create(
                descriptor,
                operationId: request.OperationId,
                idempotencyKey: request.IdempotencyKey,
                businessId: binding.BusinessId,
                branchId: null,
                nodeId: binding.NodeId,
                deviceId: binding.DeviceId,
                userId: binding.UserId,
                userScopeSha256: binding.UserScopeSha256,
                roleVersion: binding.RoleVersion,
                permissionLeaseId: lease.LeaseId.ToString("D"),
                fencingEpoch: lease.FencingEpoch,
                createdAtUtc: request.CreatedAtUtc!.Value,
                aggregateId: parsedCommand.OrderStableSyncId,
                expectedAggregateVersion: parsedCommand.ExpectedOrderVersion,
                canonicalPayloadJsonUtf8: canonicalPayload,
                bundlePins: CreatePins(runtimeResult));
            // Only the kernel's pre-state and result hashes are journaled as evidence, not the
            // kernel result itself.
            var kernelEvidence = new HybridEdgeCommandKernelEvidenceV2(
                runtimeResult.KernelResult.PreStateSha256,
                runtimeResult.KernelResult.ResultSha256);
            var appendRequest = new HybridEdgeCommandJournalV2AppendRequest(
                typedCommand,
                kernelEvidence,
                HybridEdgeOfflineCapabilityLeaseBinding.FromState(lease),
                request.OperationalEnvelope);
            var appendResult = await _journalStore
                .ResolveAcceptedAsync(appendRequest, cancellationToken)
                .ConfigureAwait(false);
            // An exact duplicate flows to the caller's switch. There, with a receipt and positive
            // sequence, it is accepted without a dispatcher wake because its outcome is not
            // Inserted.
            if (appendResult.Outcome == HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate)
                return appendResult;

            if (_printAuthorityAcquisition is null)
                throw new InvalidOperationException(
                    "Operation-bound print authority is unavailable.");
            // Print authority is looked up through the bundle binding plus the lease's cloud
            // bridge device id, and only after the duplicate check, so retries never reach this
            // lookup.
            var printAuthority = await _printAuthorityAcquisition.AcquireCachedAsync(
                    authorityBinding.AcquisitionRequest,
                    authorityBinding.NodeId,
                    authorityBinding.UserId,
                    lease.CloudBridgeDeviceId,
                    cancellationToken)
                .ConfigureAwait(false);
            // Both an unavailable result and an available one with no authority fall back to
            // journaling without a print authority. Only the reason, not any content, is logged.
            if (!printAuthority.IsAvailable || printAuthority.PrintAuthority is null)
            {
                // The cancellation is still journaled; only its local slip is skipped.
                Serilog.Log.Warning(
                    "Local item cancellation print authority unavailable; saved without its slip. Reason={Reason}",
                    printAuthority.Reason);
                return await _journalStore
                    .AppendAsync(appendRequest, cancellationToken)
                    .ConfigureAwait(false);
            }

            // The with-expression produces a copy of the append request that differs only in its
            // print authority. The request stored in appendRequest is not changed.
            return await _journalStore.AppendAsync(
                    appendRequest with { PrintAuthority = printAuthority.PrintAuthority },
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

    /// <summary>
    /// Pins the three bundles the evaluation used, always in this order, all sharing one binding
    /// and differing only in evidence. HasCompleteRuntimeResult has already guaranteed that every
    /// evidence value is non-null.
    /// </summary>
    private static ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> CreatePins(
        HybridEdgePosOrderItemCancelRuntimeResult result)
    {
        return ImmutableArray.Create(
            CreatePin(
                "pos-bootstrap-v1",
                result.Binding,
                result.BootstrapEvidence),
            CreatePin(
                "pos-floor-v2",
                result.Binding,
                result.FloorEvidence),
            CreatePin(
                "pos-inventory-order-lifecycle-catalog-v2",
                result.Binding,
                result.InventoryEvidence));
    }

    private static HybridEdgeCommandDispatchBundlePinV2 CreatePin(
        string bundleType,
        HybridEdgePosOrderItemCancelRuntimeBinding binding,
        HybridEdgePosOrderItemCancelBundleEvidence evidence)
    {
        return new HybridEdgeCommandDispatchBundlePinV2(
            bundleType,
            binding.BusinessId,
            binding.BranchId,
            binding.UserScopeSha256,
            binding.RoleVersion,
            binding.NodeId,
            binding.DeviceId,
            evidence.GenerationId,
            evidence.SnapshotVersion,
            evidence.PayloadSha256);
    }

    /// <summary>
    /// Returns false when the configured device id is missing or empty, the API URL is blank, or
    /// the user id is not a non-empty Guid in "D" form. If the request constructors throw
    /// ArgumentException, it also returns false with a null request, so callers only use the
    /// request after a true result.
    /// </summary>
    private static bool TryCreateLeaseRequest(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        Configuration configuration,
        out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request)
    {
        request = null!;
        if (configuration.DeviceId is not { } localDeviceId
            || localDeviceId == Guid.Empty
            || string.IsNullOrWhiteSpace(configuration.ApiUrl)
            || !Guid.TryParseExact(binding.UserId, "D", out var userId)
            || userId == Guid.Empty)
        {
            return false;
        }

        try
        {
            request = new HybridEdgeOfflineCapabilityLeaseAcquisitionRequest(
                new HybridEdgeOfflineCapabilityLeaseCloudAuthority(
                    configuration.ApiUrl,
                    binding.AcquisitionRequest.DeviceToken,
                    binding.DeviceId,
                    binding.AcquisitionRequest.PrincipalLease,
                    binding.AcquisitionRequest.ManagedLanSessionId),
                new HybridEdgePrincipalLeaseLocatorExpectation(
                    localDeviceId,
                    binding.BusinessId,
                    binding.NodeId,
                    binding.DeviceId,
                    userId,
                    binding.RoleVersion,
                    binding.PrincipalLeaseExpiresAtUtc),
                null,
                binding.ManagedLanExpectation);
            return true;
        }
        catch (ArgumentException)
        {
            // Resets the out value so a half-built request is never handed back on failure.
            request = null!;
            return false;
        }
    }

    /// <summary>
    /// A lease counts only when its state passes contract validation, it has no branch, and every
    /// identity matches ordinally: business, user, role version, node, local device and user scope
    /// hash. It must also grant this command's descriptor permissions and be active at the given
    /// time. An unparsable user id or invalid state gives false instead of throwing.
    /// </summary>
    private static bool HasExactLeaseBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgePosOrderItemCancelRuntimeBinding binding,
        DateTimeOffset trustedNowUtc)
    {
        if (lease is null || !Guid.TryParseExact(binding.UserId, "D", out var userId))
            return false;

        try
        {
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease);
        }
        catch (ArgumentException)
        {
            return false;
        }

        return lease.BusinessId == binding.BusinessId
               && lease.BranchId is null
               && lease.UserId == userId
               && lease.RoleVersion == binding.RoleVersion
               && string.Equals(lease.NodeId, binding.NodeId, StringComparison.Ordinal)
               && string.Equals(lease.LocalDeviceId, binding.DeviceId, StringComparison.Ordinal)
               && string.Equals(
                   lease.UserScopeSha256,
                   binding.UserScopeSha256,
                   StringComparison.Ordinal)
               && HybridEdgeOfflineCapabilityLeaseBindingGuardsV2.MatchesDescriptorAndUserPermissions(
                   lease,
                   HybridEdgePosCommandRegistryV2.Require(
                       "order.item-cancelled",
                       1,
                       "pos-kernel-v7"),
                   default)
               && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(
                   lease,
                   trustedNowUtc);
    }

    /// <summary>
    /// Answers a retry only from a journal entry that already accepted this operational envelope,
    /// re-checking a fresh lease against the stored command's identities rather than the current
    /// evaluation. Every miss returns null so the caller evaluates afresh. Failures other than
    /// cancellation and the listed exception types propagate.
    /// </summary>
    private async Task<HybridEdgePosOrderItemCancelCommandIntakeResultV2> TryResolveStoredRetryAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        Configuration configuration,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        var operationalEnvelope = request.OperationalEnvelope;
        // Without an operational envelope there is nothing to look up, so retries lacking one
        // always go through fresh evaluation.
        if (operationalEnvelope is null)
            return null!;
        try
        {
            var candidate = await _journalStore
                .TryReadAcceptedOperationalReplayCandidateAsync(operationalEnvelope, cancellationToken)
                .ConfigureAwait(false);
            var descriptor = HybridEdgePosCommandRegistryV2.Require(
                "order.item-cancelled",
                1,
                "pos-kernel-v7");
            // The stored command must match this request and binding exactly. A lease request must
            // also be buildable before any reservation is taken.
            if (candidate.Kind != HybridEdgeCommandJournalV2AcceptedReplayCandidateKind.Found
                || candidate.Command is not { } storedCommand
                || !HybridEdgePosCommandIntakeCoreV2.HasExactReplayRequestBinding(
                    request,
                    binding,
                    descriptor,
                    storedCommand)
                || !TryCreateLeaseRequest(binding, configuration, out var retryLeaseRequest))
            {
                return null!;
            }

            await using var leaseRetentionReservation = await _leaseRetentionGate.ReserveSharedAsync(
                    HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(
                        binding.BusinessId,
                        binding.NodeId,
                        binding.DeviceId),
                    cancellationToken)
                .ConfigureAwait(false);
            using var activeLeaseRetention = leaseRetentionReservation.Activate();
            var lease = await _leaseAcquisition
                .TryAcquireActiveAsync(retryLeaseRequest, cancellationToken)
                .ConfigureAwait(false);
            if (lease.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired
                || lease.State is not { } retryLease)
            {
                return null!;
            }

            // A state that fails validation throws ArgumentException here, which the second catch
            // below logs and turns into a fresh-evaluation fallback.
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(retryLease);
            // Identities are compared with the stored command, so a lease that only matches the
            // current session but not what was journaled does not answer the retry.
            if (retryLease.BusinessId != storedCommand.BusinessId
                || retryLease.BranchId != storedCommand.BranchId
                || !Guid.TryParseExact(storedCommand.UserId, "D", out var userId)
                || retryLease.UserId != userId
                || retryLease.RoleVersion != storedCommand.RoleVersion
                || !string.Equals(retryLease.NodeId, storedCommand.NodeId, StringComparison.Ordinal)
                || !string.Equals(retryLease.LocalDeviceId, storedCommand.DeviceId, StringComparison.Ordinal)
                || !string.Equals(retryLease.UserScopeSha256, storedCommand.UserScopeSha256, StringComparison.Ordinal)
                || !HybridEdgeOfflineCapabilityLeaseBindingGuardsV2.MatchesDescriptorAndUserPermissions(
                    retryLease,
                    descriptor,
                    default)
                || !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(
                    retryLease,
                    trustedNowUtc))
            {
                return null!;
            }

            // Only the journal's exact-duplicate verdict with a positive sequence, a non-empty
            // receipt and a lowercase SHA-256 result hash is trusted as the replay answer.
            // Anything else falls through to fresh evaluation.
            var appendResult = await _journalStore
                .ResolveAcceptedOperationalReplayAsync(
                    storedCommand,
                    operationalEnvelope,
                    cancellationToken)
                .ConfigureAwait(false);
            return appendResult is { Outcome: HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate }
                   && appendResult.ReceiptId is { Length: > 0 } receiptId
                   && appendResult.LocalSequence is > 0
                   && appendResult.DeterministicResultHash is { } resultSha256
                   && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(resultSha256)
                ? AcceptAndWake(
                    receiptId,
                    appendResult.LocalSequence.Value,
                    appendResult.Outcome,
                    resultSha256)
                : null!;
        }
        catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)
        {
            // Retention capacity/lifecycle pressure is not a proven idempotency miss. Fall
            // through to fresh execution, where backpressure remains explicit.
            return null!;
        }
        catch (Exception ex) when (
            ex is ArgumentException or InvalidDataException or InvalidOperationException
                or System.Security.Cryptography.CryptographicException
                or System.Text.Json.JsonException or OverflowException)
        {
            // Bounded, content-free log. No raw request/response, account, node, device,
            // operation, lease, envelope, principal, or database value.
            Serilog.Log.Warning(
                "Local item cancellation replay check failed. FailureType={FailureType}",
                ex.GetType().Name);
            // Logs only the exception type name, then falls back to fresh evaluation.
            return null!;
        }
    }

    /// <summary>
    /// Guards every later dereference of the runtime result. For example, an evaluated result whose
    /// floor evidence is null is refused as a missing runtime before pins or kernel evidence are
    /// built.
    /// </summary>
    private static bool HasCompleteRuntimeResult(
        HybridEdgePosOrderItemCancelRuntimeResult result)
    {
        return result is { IsEvaluated: true } &&
               result.Binding is not null &&
               result.BootstrapEvidence is not null &&
               result.FloorEvidence is not null &&
               result.InventoryEvidence is not null &&
               result.KernelResult is not null;
    }

    /// <summary>
    /// Internal so callers can pre-check admission without the runtime. The supported-operation
    /// check runs first, so a wrong type, version, branch or timestamp gives "unsupported", while a
    /// bad body or bad identities give "body invalid". On false, parsedCommand is always null.
    /// </summary>
    internal static bool TryParseForAdmission(
        HybridEdgeOperationIntakeRequestV2 request,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out PosOrderItemCancelCommand? parsedCommand,
        out string? rejectionReason)
    {
        ArgumentNullException.ThrowIfNull(request);
        parsedCommand = null;
        if (!IsSupportedOperation(request))
        {
            rejectionReason = "edge_pos_order_item_cancel_operation_unsupported";
            return false;
        }

        if (!HybridEdgePosOrderItemCancelCommandParserV2.TryParse(request, out parsedCommand)
            || parsedCommand is null
            || !HasCanonicalRequestIdentities(request))
        {
            parsedCommand = null;
            rejectionReason = "edge_pos_order_item_cancel_body_invalid";
            return false;
        }

        rejectionReason = null;
        return true;
    }

    /// <summary>
    /// CreatedAtUtc must be present, not default, and carry a zero offset. For example, 10:00 at
    /// +02:00 is refused even though it names a valid instant.
    /// </summary>
    private static bool IsSupportedOperation(HybridEdgeOperationIntakeRequestV2 request)
    {
        return request.EntityType.Equals(EntityType, StringComparison.Ordinal)
               && request.OperationType.Equals("order.item-cancelled", StringComparison.Ordinal)
               && request.SchemaVersion == SchemaVersion
               && request.BranchId is null
               && request.CreatedAtUtc is { } createdAtUtc
               && createdAtUtc != default
               && createdAtUtc.Offset == TimeSpan.Zero;
    }

    /// <summary>
    /// The operation id must round-trip through Guid "D" formatting. For example, an uppercase id
    /// parses but differs from its lowercase ToString("D") and is refused; an all-zero Guid is
    /// refused too. The idempotency key is limited to 128 characters.
    /// </summary>
    private static bool HasCanonicalRequestIdentities(HybridEdgeOperationIntakeRequestV2 request)
    {
        return Guid.TryParseExact(request.OperationId, "D", out var operationId)
               && operationId != Guid.Empty
               && string.Equals(
                   request.OperationId,
                   operationId.ToString("D"),
                   StringComparison.Ordinal)
               && HasCanonicalDurableIdentity(request.IdempotencyKey, 128);
    }

    /// <summary>
    /// Accepts only non-empty values up to maximumLength made of ASCII letters, digits and . _ : -
    /// ~. For example, "pos:1" passes, "pos 1" fails on the space, and a null value fails the first
    /// test.
    /// </summary>
    private static bool HasCanonicalDurableIdentity(string? value, int maximumLength)
    {
        return value is { Length: > 0 } &&
               value.Length <= maximumLength &&
               string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
               value.All(
                   character => character is (>= 'A' and <= 'Z') or
                                (>= 'a' and <= 'z') or
                                (>= '0' and <= '9') or
                                '.' or '_' or ':' or '-' or '~');
    }

    /// <summary>
    /// Rejected and Unavailable acquisition kinds both map to the unavailable reason. Any other
    /// kind, including Acquired after a failed binding check, maps to the rejected reason.
    /// </summary>
    private static string MapLeaseFailure(
        HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind kind)
    {
        return kind is HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Rejected
            or HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Unavailable
            ? "edge_pos_order_item_cancel_capability_lease_unavailable"
            : "edge_pos_order_item_cancel_capability_lease_rejected";
    }

    private static HybridEdgePosOrderItemCancelCommandIntakeResultV2 Reject(string reason)
    {
        return HybridEdgePosOrderItemCancelCommandIntakeResultV2.Rejected(reason);
    }

    /// <summary>
    /// Used by both the fresh and replay paths. The wake signal fires only for Inserted outcomes,
    /// so exact duplicates answered from the journal never wake the dispatcher.
    /// </summary>
    private HybridEdgePosOrderItemCancelCommandIntakeResultV2 AcceptAndWake(
        string receiptId,
        long localSequence,
        HybridEdgeCommandJournalV2AppendOutcome outcome,
        string resultSha256)
    {
        // A newly journaled acceptance can unblock a ready event whose dispatcher
        // already passed the empty poll instant.
        if (outcome == HybridEdgeCommandJournalV2AppendOutcome.Inserted)
        {
            _dispatchWakeSignal.Signal();
        }

        return HybridEdgePosOrderItemCancelCommandIntakeResultV2.Accepted(
            receiptId,
            localSequence,
            resultSha256);
    }
}

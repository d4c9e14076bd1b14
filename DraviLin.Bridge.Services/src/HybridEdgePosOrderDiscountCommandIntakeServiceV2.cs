/*
 * Decides whether an order discount command, applied or reversed, can be admitted on the edge node
 * without the cloud, and reports Accepted, Rejected or RequiresOnline. The public entry point
 * rejects disabled command types early, then runs the core inside the device-session coordinator.
 * The core runs these steps in order: shape check, parse, configuration allowlist, trusted clock,
 * authority binding, optional local order capture, and discount bundle acquisition. It then
 * reserves shared lease retention, acquires and checks a capability lease, runs the kernel with
 * earlier discount evidence, and appends the command and its overlay to the journal. All fields
 * are readonly dependencies, so the class keeps no mutable state between calls.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgePosOrderDiscountCommandIntakeServiceV2
{
    /// <summary>
    /// Each rejection branch of TryAcceptCoreAsync reports one of these codes in its result.
    /// Several branches can share a code; for example, any of the capability-lease failure paths
    /// report CapabilityLeaseUnavailableReason.
    /// </summary>
    private const string UnsupportedOperationReason = "edge_pos_order_discount_operation_unsupported";
    private const string BodyInvalidReason = "edge_pos_order_discount_body_invalid";
    private const string DisabledReason = "edge_pos_order_discount_offline_writes_disabled";
    private const string AcquisitionBindingRejectedReason = "edge_pos_order_discount_acquisition_binding_rejected";
    private const string ArtifactUnavailableReason = "edge_pos_order_discount_artifact_unavailable";
    private const string RuntimeUnavailableReason = "edge_pos_order_discount_runtime_unavailable";
    private const string KernelRejectedReason = "edge_pos_order_discount_kernel_rejected";
    private const string KernelRequiresOnlineReason = "edge_pos_order_discount_requires_online";
    private const string CapabilityLeaseUnavailableReason = "edge_pos_order_discount_capability_lease_unavailable";
    private const string CapabilityLeaseRejectedReason = "edge_pos_order_discount_capability_lease_rejected";
    private const string JournalConflictReason = "edge_pos_order_discount_journal_conflict";
    private const string JournalUnavailableReason = "edge_pos_order_discount_journal_unavailable";
    /// <summary>
    /// Unlike the prefixed codes above, this one is returned only when the order captured from the
    /// local reader is held at a newer version than the command expects.
    /// </summary>
    private const string OrderVersionConflictReason = "order-version-conflict";

    private readonly ConfigurationService _configurationService;
    private readonly IHybridEdgeBundleClockHighWater _clock;
    private readonly IHybridEdgePosDiscountArtifactAcquisitionServiceV2 _artifactAcquisition;
    private readonly IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 _leaseAcquisition;
    private readonly HybridEdgePosOrderDiscountCommandEvidenceBuilderV2 _evidenceBuilder;
    private readonly HybridEdgePosOrderDiscountOverlayStoreV2 _overlayStore;
    private readonly HybridEdgeCommandJournalV2Store _journalStore;
    private readonly IHybridEdgeCommandDispatchWakeSignal _dispatchWakeSignal;
    private readonly HybridEdgeDeviceSessionTransitionCoordinator _sessionTransitionCoordinator;
    private readonly IHybridEdgeOfflineCapabilityLeaseRetentionGate _leaseRetentionGate;
    private readonly LocalCurrentOrderStore? _localCurrentStore;
    private readonly Microsoft.Extensions.Logging.ILogger<HybridEdgePosOrderDiscountCommandIntakeServiceV2>? _logger;
    /// <summary>
    /// When null, the whole current-order capture step in TryAcceptCoreAsync is skipped, and the
    /// command keeps whatever CurrentOrder the parser produced.
    /// </summary>
    private readonly HybridEdgeLocalOperationalOrderReadService? _currentOrderReader;

    public HybridEdgePosOrderDiscountCommandIntakeServiceV2(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater clock,
        IHybridEdgePosDiscountArtifactAcquisitionServiceV2 artifactAcquisition,
        IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 leaseAcquisition,
        HybridEdgePosOrderDiscountCommandEvidenceBuilderV2 evidenceBuilder,
        HybridEdgePosOrderDiscountOverlayStoreV2 overlayStore,
        HybridEdgeCommandJournalV2Store journalStore,
        IHybridEdgeCommandDispatchWakeSignal dispatchWakeSignal,
        HybridEdgeDeviceSessionTransitionCoordinator sessionTransitionCoordinator,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate leaseRetentionGate,
        LocalCurrentOrderStore? localCurrentStore = null,
        Microsoft.Extensions.Logging.ILogger<HybridEdgePosOrderDiscountCommandIntakeServiceV2>? logger = null,
        HybridEdgeLocalOperationalOrderReadService? currentOrderReader = null)
    {
        // Logger and order reader are optional and taken as given, while each required dependency
        // below throws ArgumentNullException at construction if it is missing.
        _logger = logger;
        _currentOrderReader = currentOrderReader;
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _artifactAcquisition = artifactAcquisition ?? throw new ArgumentNullException(nameof(artifactAcquisition));
        _leaseAcquisition = leaseAcquisition ?? throw new ArgumentNullException(nameof(leaseAcquisition));
        _evidenceBuilder = evidenceBuilder ?? throw new ArgumentNullException(nameof(evidenceBuilder));
        _overlayStore = overlayStore ?? throw new ArgumentNullException(nameof(overlayStore));
        _journalStore = journalStore ?? throw new ArgumentNullException(nameof(journalStore));
        _dispatchWakeSignal = dispatchWakeSignal ?? throw new ArgumentNullException(nameof(dispatchWakeSignal));
        _sessionTransitionCoordinator = sessionTransitionCoordinator ?? throw new ArgumentNullException(nameof(sessionTransitionCoordinator));
        _leaseRetentionGate = leaseRetentionGate ?? throw new ArgumentNullException(nameof(leaseRetentionGate));
        _localCurrentStore = localCurrentStore;
    }

    internal Task<HybridEdgePosOrderDiscountCommandIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        // A null request throws at once, before the coordinator or any store is touched.
        ArgumentNullException.ThrowIfNull(request);

        // Only a request that parses and resolves to a descriptor with offline admission turned
        // off is rejected here, before entering the device session. Requests that fail to parse or
        // are unsupported fall through to the core path, which produces their own rejection
        // reasons.
        if (TryResolveSupportedDescriptor(request, out var supportedDescriptor)
            && supportedDescriptor is not null
            && !supportedDescriptor.OfflineAdmissionEnabled)
        {
            // The early rejection carries no after-response action, so no warmup is queued for a
            // command type that offline admission does not allow.
            return Task.FromResult(
                HybridEdgePosOrderDiscountCommandIntakeResultV2.Rejected(
                    DisabledReason,
                    afterResponse: null));
        }

        // Acceptance runs inside the session transition coordinator, so that device-session
        // changes are serialized with command intake and the cancellation token seen by the core
        // is the coordinator's token.
        return _sessionTransitionCoordinator.RunCommandAcceptanceAsync(
            token => TryAcceptCoreAsync(request, authenticatedLease, token),
            cancellationToken);
    }

    /// <summary>
    /// Parses the command, binds it to the authenticated lease, pins the discount bundles, holds a
    /// current capability lease, evaluates it with its prior discounts and journals it together
    /// with its protected overlay.
    /// </summary>
    private async Task<HybridEdgePosOrderDiscountCommandIntakeResultV2> TryAcceptCoreAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked again here because the coordinator may have waited before
        // calling in.
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsSupported(request))
        {
            return Reject(UnsupportedOperationReason);
        }
        // The body is parsed twice: once here for the draft, and again inside
        // TryResolveSupportedDescriptor to find the command type. Both must succeed, or the
        // request is reported as body-invalid.
        if (!HybridEdgePosOrderDiscountCommandParserV2.TryParse(request, out var draft)
            || draft is null
            || !TryResolveSupportedDescriptor(request, out var descriptor)
            || descriptor is null)
        {
            return Reject(BodyInvalidReason);
        }

        // One configuration snapshot is read here and reused later by TryCreateLeaseRequest, so
        // the allowlist check and the lease request see the same settings.
        var configuration = _configurationService.GetConfiguration();
        // Both gates must allow the command: the descriptor's own offline flag and the configured
        // allowlist for its command type. Passing only one of them still rejects as disabled.
        if (!descriptor.OfflineAdmissionEnabled
            || !configuration.HybridEdge.IsOfflineWriteCommandTypeAllowed(descriptor.CommandType))
        {
            return Reject(DisabledReason);
        }

        DateTimeOffset trustedNowUtc;
        try
        {
            // Any clock failure other than cancellation becomes a runtime-unavailable rejection.
            // Cancellation is rethrown so the caller sees it as cancellation.
            trustedNowUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return Reject(RuntimeUnavailableReason);
        }

        // The factory ties the command to the authenticated lease, the configuration and the
        // trusted time. A result that is not created, or that is created without a binding,
        // rejects.
        var bindingResult = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService)
            .Create(authenticatedLease!, null, trustedNowUtc);
        if (!bindingResult.IsCreated || bindingResult.Binding is not { } binding)
        {
            return Reject(AcquisitionBindingRejectedReason);
        }

        // A locally held order that has not reached the cloud ledger is captured as the command's
        // current order; a newer local version is a version conflict.
        if (_currentOrderReader is not null && authenticatedLease is not null)
        {
            var capture = await HybridEdgePosOrderDiscountCurrentStateV1.CaptureAsync(
                    _currentOrderReader,
                    authenticatedLease,
                    draft,
                    cancellationToken)
                .ConfigureAwait(false);
            // Any capture kind other than the three handled here leaves the draft unchanged, and
            // intake continues.
            switch (capture.Kind)
            {
                case HybridEdgePosOrderDiscountCaptureKindV1.Captured:
                    draft = draft with { CurrentOrder = capture.Order };
                    break;
                case HybridEdgePosOrderDiscountCaptureKindV1.HeldNewer:
                    return Reject(OrderVersionConflictReason);
                case HybridEdgePosOrderDiscountCaptureKindV1.HeldOtherwise:
                    return HybridEdgePosOrderDiscountCommandIntakeResultV2.RequiresOnline(KernelRequiresOnlineReason);
            }
        }

        // Bundle pins from this acquisition go into the typed command, so evaluation and
        // journaling use the same pinned discount artifacts.
        var artifacts = await _artifactAcquisition.AcquireAsync(
                binding.AcquisitionRequest,
                binding.NodeId,
                binding.UserId,
                descriptor,
                cancellationToken)
            .ConfigureAwait(false);
        // The warmup is only built here. It is handed to the result as its after-response action
        // on the paths that may succeed later: artifact or lease unavailable, lease mismatch, and
        // requires-online.
        Action warmup = () => _artifactAcquisition.QueueDetachedWarmup(
            binding.AcquisitionRequest,
            binding.NodeId,
            binding.UserId,
            descriptor);
        if (!artifacts.IsAvailable)
        {
            return Reject(ArtifactUnavailableReason, warmup);
        }
        // When acquisition rotated the principal lease, the binding takes the new token and
        // expiry. The lease request built below therefore presents the rotated principal lease,
        // not the stale one.
        if (artifacts.PrincipalLeaseRotation is { } rotation)
        {
            binding = binding with
            {
                AcquisitionRequest = binding.AcquisitionRequest.WithPrincipalLease(rotation.Token),
                PrincipalLeaseExpiresAtUtc = rotation.ExpiresAtUtc,
            };
        }

        HybridEdgeOfflineCapabilityLeaseRetentionGateKey retentionKey;
        try
        {
            retentionKey = HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(
                binding.BusinessId,
                binding.NodeId,
                binding.DeviceId);
        }
        catch (ArgumentException)
        {
            // If the business, node or device ids cannot form a retention key, the command is
            // reported as lease-unavailable instead of failing.
            return Reject(CapabilityLeaseUnavailableReason);
        }

        // Starts as an empty array so the finally block can always zero it, even when a failure
        // comes before the canonical payload is built.
        byte[] provisionalPayload = Array.Empty<byte>();
        try
        {
            // The shared reservation and its activation stay held until this try block ends. Lease
            // acquisition, evaluation and the journal append therefore all run under the retention
            // key; the activation is disposed before the reservation.
            await using var retentionReservation = await _leaseRetentionGate
                .ReserveSharedAsync(retentionKey, cancellationToken)
                .ConfigureAwait(false);
            using var retentionActivation = retentionReservation.Activate();
            if (!TryCreateLeaseRequest(binding, configuration, out var leaseRequest))
            {
                return Reject(CapabilityLeaseUnavailableReason);
            }

            // An already active lease is tried first. Only when that yields no lease does a full
            // acquisition run with the same request and descriptor.
            var leaseResult = await _leaseAcquisition.TryAcquireActiveAsync(
                    leaseRequest,
                    descriptor,
                    cancellationToken)
                .ConfigureAwait(false);
            if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
            {
                leaseResult = await _leaseAcquisition.AcquireAsync(leaseRequest, descriptor, cancellationToken)
                    .ConfigureAwait(false);
            }
            if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
            {
                // AuthorizationDenied and Rejected are final and queue nothing. Every other failed
                // kind is treated as transient, and its after-response action starts both the
                // bundle warmup and a warmup lease acquisition.
                return leaseResult.Kind is HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.AuthorizationDenied
                    or HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Rejected
                    ? Reject(CapabilityLeaseRejectedReason)
                    : Reject(CapabilityLeaseUnavailableReason, () =>
                    {
                        // The lease is kept only by a holder of the retention key to itself: it is
                        // asked for after the answer, beside the signed inputs.
                        warmup();
                        // The warmup acquisition is started with CancellationToken.None, so
                        // cancelling this request does not stop it, and its task is not awaited.
                        _ = _leaseAcquisition.AcquireForWarmupAsync(leaseRequest, descriptor, _leaseRetentionGate, CancellationToken.None);
                    });
            }

            // Time is read again after lease acquisition, so the lease must still be active when
            // the command is accepted. For example, a lease that expires between the first and
            // second reads fails the binding check below.
            var acceptedAtUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            if (!HasExactLeaseBinding(leaseResult.State, binding, descriptor, acceptedAtUtc))
            {
                return Reject(CapabilityLeaseUnavailableReason, warmup);
            }

            // HasExactLeaseBinding returned false for a null state, so State is non-null here.
            var lease = leaseResult.State!;
            var leaseBinding = HybridEdgeOfflineCapabilityLeaseBinding.FromState(lease);
            // A captured current order is the command's whole discount authority: no prior claims.
            provisionalPayload = draft.CurrentOrder is null
                ? HybridEdgePosOrderDiscountCommandParserV2.CreateCanonicalPayload(draft)
                : HybridEdgePosOrderDiscountCommandParserV2.CreateCanonicalPayload(draft, []);
            // The branch is passed as null, matching IsSupported's rule that a request may not
            // carry one. CreatedAtUtc is non-null because IsSupported required it, and the lease
            // id is written in "D" format.
            var provisional = HybridEdgeTypedPosCommandV2.Create(
                descriptor,
                request.OperationId,
                request.IdempotencyKey,
                binding.BusinessId,
                null,
                binding.NodeId,
                binding.DeviceId,
                binding.UserId,
                binding.UserScopeSha256,
                binding.RoleVersion,
                lease.LeaseId.ToString("D"),
                lease.FencingEpoch,
                request.CreatedAtUtc!.Value,
                draft.OrderStableSyncId,
                draft.ExpectedOrderVersion,
                provisionalPayload,
                artifacts.BundlePins);

            HybridEdgePosOrderDiscountComposedRuntimeEvaluationV2 composed;
            try
            {
                // Earlier active discount evidence for the same order is read and passed in, so
                // the kernel evaluates the new discount together with the discounts already
                // applied.
                var priorArtifacts = await _overlayStore.ReadActivePriorEvidenceAsync(
                        binding.BusinessId,
                        binding.NodeId,
                        draft.OrderStableSyncId,
                        request.OperationId,
                        cancellationToken)
                    .ConfigureAwait(false);
                composed = await _evidenceBuilder.EvaluateNewAsync(
                        provisional,
                        leaseBinding,
                        priorArtifacts,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (HybridEdgePosOrderDiscountKernelDecisionExceptionV2 decision)
            {
                // The kernel's refusal code is recorded before mapping. Only the
                // RequiresOnlineEvaluation disposition keeps the warmup; every other kernel
                // decision is a plain rejection.
                HybridEdgeOperationRefusalCode.Record(decision.RejectionCode);
                return decision.Disposition == PosOrderDiscountDisposition.RequiresOnlineEvaluation
                    ? HybridEdgePosOrderDiscountCommandIntakeResultV2.RequiresOnline(KernelRequiresOnlineReason, warmup)
                    : Reject(KernelRejectedReason);
            }

            // The same kernel result feeds both the overlay side effect and the result hash
            // returned on acceptance.
            var kernelResult = composed.RuntimeEvaluation.KernelResult;
            // The overlay write is passed to the append as its transactional side effect, so the
            // journal row and the discount overlay are stored together or not at all.
            var appendResult = await _journalStore.AppendAsync(
                    new HybridEdgeCommandJournalV2AppendRequest(
                        composed.Command,
                        HybridEdgePosOrderDiscountCommandEvidenceBuilderV2.CreateEvidence(composed.RuntimeEvaluation),
                        leaseBinding,
                        request.OperationalEnvelope!,
                        _overlayStore.CreateTransactionalSideEffect(kernelResult)),
                    cancellationToken)
                .ConfigureAwait(false);
            // Acceptance needs an Inserted or ExactDuplicate outcome, a non-empty receipt and a
            // positive sequence. For example, ExactDuplicate with receipt "r" and sequence 7 is
            // accepted without a wake. Inserted with sequence 0 falls through to
            // journal-unavailable, and only Conflict maps to journal-conflict.
            return appendResult.Outcome is HybridEdgeCommandJournalV2AppendOutcome.Inserted
                       or HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate
                   && !string.IsNullOrEmpty(appendResult.ReceiptId)
                   && appendResult.LocalSequence is > 0
                ? AcceptAndWake(
                    appendResult.ReceiptId!,
                    appendResult.LocalSequence!.Value,
                    kernelResult.ResultSha256,
                    appendResult.Outcome)
                : appendResult.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Conflict
                    ? Reject(JournalConflictReason)
                    : Reject(JournalUnavailableReason);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any awaited step inside the reservation propagates instead of
            // becoming a rejection.
            throw;
        }
        catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)
        {
            // Raised when the retention gate cannot provide the shared reservation. It is reported
            // the same way as any other unusable lease.
            return Reject(CapabilityLeaseUnavailableReason);
        }
        catch (Exception exception) when (
            exception is ArgumentException
                or InvalidDataException
                or InvalidOperationException
                or System.Security.Cryptography.CryptographicException
                or System.Text.Json.JsonException
                or OverflowException
                or Microsoft.Data.Sqlite.SqliteException)
        {
            // Only the listed data, crypto, JSON, overflow and SQLite failures are logged and
            // reported as journal-unavailable. Any other exception type propagates to the caller.
            _logger?.LogWarning(
                exception,
                "Hybrid Edge discount admission failed before commit. CommandType={CommandType}",
                descriptor.CommandType);
            return Reject(JournalUnavailableReason);
        }
        finally
        {
            // Clears the canonical payload bytes on every exit path. When no payload was built
            // yet, this zeroes the empty array and has no effect.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(provisionalPayload);
        }
    }

    /// <summary>
    /// The shape gate is stricter than the adapter's Matches. Schema version must be 1, no branch
    /// may be given, and CreatedAtUtc must be present, non-default and at offset zero. For example,
    /// a timestamp at +02:00 is unsupported even when it names the same instant.
    /// </summary>
    private static bool IsSupported(HybridEdgeOperationIntakeRequestV2 request) =>
        request.EntityType.Equals("order", StringComparison.Ordinal)
            && (request.OperationType == "order.discount-applied"
                || request.OperationType == "order.discount-reversed")
            && request.SchemaVersion == 1
            && !request.BranchId.HasValue
            && request.CreatedAtUtc is { } createdAt
            && createdAt != default
            && createdAt.Offset == TimeSpan.Zero;

    /// <summary>
    /// The receipt, sequence and result hash are passed through unchanged, and a null hash is
    /// allowed.
    /// </summary>
    private HybridEdgePosOrderDiscountCommandIntakeResultV2 AcceptAndWake(
        string receiptId,
        long localSequence,
        string? resultSha256,
        HybridEdgeCommandJournalV2AppendOutcome outcome)
    {
        // The dispatcher is woken only for a fresh journal append. Other outcomes still report
        // acceptance with the same receipt but do not signal.
        if (outcome == HybridEdgeCommandJournalV2AppendOutcome.Inserted)
        {
            _dispatchWakeSignal.Signal();
        }

        return HybridEdgePosOrderDiscountCommandIntakeResultV2.Accepted(
            receiptId,
            localSequence,
            resultSha256);
    }

    private static bool TryResolveSupportedDescriptor(
        HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosCommandDescriptorV2? descriptor)
    {
        // The descriptor stays null on every false return, so callers that also test for null see
        // a consistent pair.
        descriptor = null;
        if (!IsSupported(request)
            || !HybridEdgePosOrderDiscountCommandParserV2.TryParse(
                request,
                out var draft)
            || draft is null)
        {
            return false;
        }

        // The descriptor is pinned to contract version 2 and engine "pos-kernel-v11". Require is
        // called only after a successful parse, so the draft's command type is known here.
        descriptor = HybridEdgePosCommandRegistryV2.Require(
            draft.CommandType,
            2,
            "pos-kernel-v11");
        return true;
    }

    private static bool TryCreateLeaseRequest(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        Configuration configuration,
        out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request)
    {
        // On false the out value is null despite its non-nullable type, so callers must check the
        // return value first.
        request = null!;
        // A missing or empty configured device, a blank API URL, or a binding user id that is not
        // canonical "D" format or is the empty Guid all prevent a lease request.
        if (configuration.DeviceId is not { } configuredDeviceId
            || configuredDeviceId == Guid.Empty
            || string.IsNullOrWhiteSpace(configuration.ApiUrl)
            || !Guid.TryParseExact(binding.UserId, "D", out var userId)
            || userId == Guid.Empty)
        {
            return false;
        }

        // The cloud authority carries the API URL and the tokens from the rotated binding. The
        // locator expectation carries the configured device, the binding ids, the parsed user
        // Guid, the role version and the principal lease expiry; no command evidence is attached
        // at this stage.
        request = new HybridEdgeOfflineCapabilityLeaseAcquisitionRequest(
            new HybridEdgeOfflineCapabilityLeaseCloudAuthority(
                configuration.ApiUrl,
                binding.AcquisitionRequest.DeviceToken,
                binding.DeviceId,
                binding.AcquisitionRequest.PrincipalLease,
                binding.AcquisitionRequest.ManagedLanSessionId),
            new HybridEdgePrincipalLeaseLocatorExpectation(
                configuredDeviceId,
                binding.BusinessId,
                binding.NodeId,
                binding.DeviceId,
                userId,
                binding.RoleVersion,
                binding.PrincipalLeaseExpiresAtUtc),
            CommandEvidence: null,
            binding.ManagedLanExpectation);
        return true;
    }

    /// <summary>
    /// Every identity field of the lease must equal the binding or descriptor exactly, with
    /// ordinal, case-sensitive comparison. Any mismatch, or a lease that is not active at the
    /// trusted clock time, means the lease is not usable for this command.
    /// </summary>
    private static bool HasExactLeaseBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2? lease,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor,
        DateTimeOffset trustedNowUtc)
    {
        // A missing lease state, or a lease for another business, fails before any other field is
        // compared.
        if (lease is null || lease.BusinessId != binding.BusinessId)
        {
            return false;
        }

        // The lease stores the branch as an int and the binding as a long. The lease value is
        // widened so that null matches only null and equal numbers match.
        var leaseBranch = lease.BranchId is int l ? (long?)l : null;
        // For example, a lease branch of 5 matches a binding of 5L, and a null lease branch
        // matches only a null binding branch.
        if (leaseBranch != binding.BranchId)
        {
            return false;
        }

        // The user id is compared in "D" format text, so the binding must hold the lowercase
        // hyphenated form for a match.
        return string.Equals(lease.NodeId, binding.NodeId, StringComparison.Ordinal)
            && string.Equals(lease.LocalDeviceId, binding.DeviceId, StringComparison.Ordinal)
            && string.Equals(lease.UserId.ToString("D"), binding.UserId, StringComparison.Ordinal)
            && string.Equals(lease.UserScopeSha256, binding.UserScopeSha256, StringComparison.Ordinal)
            && lease.RoleVersion == binding.RoleVersion
            && lease.CommandContractVersion == descriptor.CommandContractVersion
            && string.Equals(lease.CommandType, descriptor.CommandType, StringComparison.Ordinal)
            && string.Equals(
                lease.EngineVersion,
                descriptor.EngineVersion,
                StringComparison.Ordinal)
            && string.Equals(
                lease.ScopeKey,
                descriptor.OfflineLeaseScopeKey,
                StringComparison.Ordinal)
            && string.Equals(
                lease.Capability,
                descriptor.RequiredCapability,
                StringComparison.Ordinal)
            && string.Equals(
                lease.Permission,
                descriptor.RequiredLeasePermission,
                StringComparison.Ordinal)
            && HybridEdgeOfflineCapabilityLeaseBindingGuardsV2.MatchesDescriptorAndUserPermissions(
                    lease,
                    descriptor,
                    default(ImmutableArray<string>))
            && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(lease, trustedNowUtc);
    }

    /// <summary>
    /// A shared helper so every rejection goes through one factory call, with no after-response
    /// action unless one is given.
    /// </summary>
    private static HybridEdgePosOrderDiscountCommandIntakeResultV2 Reject(
        string reason,
        Action? afterResponse = null) =>
        HybridEdgePosOrderDiscountCommandIntakeResultV2.Rejected(reason, afterResponse);
}

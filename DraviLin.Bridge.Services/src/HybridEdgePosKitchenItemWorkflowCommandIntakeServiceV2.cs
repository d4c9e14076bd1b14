/*
 * Decides whether a kitchen item workflow command from a device can be accepted locally while
 * offline, and if so appends it to the local command journal. TryAcceptAsync runs the core path
 * under the transition coordinator. That path validates and parses the request, checks
 * configuration, resolves the authority binding, fetches the workflow artifact, reserves lease
 * retention, acquires and verifies an offline capability lease, then appends a typed command.
 * TryWarmRuntimeAsync runs the same chain up to lease verification but writes nothing, and reports
 * whether the runtime is ready. The preAppend flag and the RequiresOnline helper turn failures
 * into either a rejection or a RequiresOnline result.
 */
using System.IO;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosKitchenItemWorkflowCommandIntakeServiceV2
{
    /// <summary>
    /// Every collaborator except the configuration service is optional. The public entry points
    /// check for nulls and return an unavailable result instead of throwing, so the later `!` uses
    /// depend on those checks.
    /// </summary>
    private readonly IHybridEdgeBundleClockHighWater? _clock;
    private readonly IHybridEdgePosKitchenItemWorkflowArtifactAcquisitionServiceV2? _artifactAcquisition;
    private readonly IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2? _leaseAcquisition;
    private readonly HybridEdgeCommandJournalV2Store? _journalStore;
    private readonly IHybridEdgeCommandDispatchWakeSignal? _dispatchWakeSignal;
    private readonly HybridEdgeDeviceSessionTransitionCoordinator? _transitionCoordinator;
    private readonly IHybridEdgeOfflineCapabilityLeaseRetentionGate? _leaseRetentionGate;
    private readonly ILogger<HybridEdgePosKitchenItemWorkflowCommandIntakeServiceV2>? _logger;
    private readonly ConfigurationService _configurationService;

    public HybridEdgePosKitchenItemWorkflowCommandIntakeServiceV2(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater? clock = null,
        IHybridEdgePosKitchenItemWorkflowArtifactAcquisitionServiceV2? artifactAcquisition = null,
        IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2? leaseAcquisition = null,
        HybridEdgeCommandJournalV2Store? journalStore = null,
        IHybridEdgeCommandDispatchWakeSignal? dispatchWakeSignal = null,
        HybridEdgeDeviceSessionTransitionCoordinator? transitionCoordinator = null,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate? leaseRetentionGate = null,
        ILogger<HybridEdgePosKitchenItemWorkflowCommandIntakeServiceV2>? logger = null)
    {
        _configurationService = configurationService
            ?? throw new ArgumentNullException(nameof(configurationService));
        _clock = clock;
        _artifactAcquisition = artifactAcquisition;
        _leaseAcquisition = leaseAcquisition;
        _journalStore = journalStore;
        _dispatchWakeSignal = dispatchWakeSignal;
        _transitionCoordinator = transitionCoordinator;
        _leaseRetentionGate = leaseRetentionGate;
        _logger = logger;
    }

    internal Task<HybridEdgePosKitchenItemWorkflowIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The descriptor's offline admission switch is checked before the dependencies. When it is
        // off, the caller gets the disabled reason even if every collaborator is wired.
        if (!Descriptor().OfflineAdmissionEnabled)
        {
            return Task.FromResult(
                HybridEdgePosKitchenItemWorkflowIntakeResultV2.Rejected(
                    "edge_pos_kitchen_item_workflow_offline_writes_disabled"));
        }

        // Intake needs all seven optional collaborators. If any is missing, the request is
        // rejected with pre_append_unavailable before anything can reach the journal.
        if (_clock is null
            || _artifactAcquisition is null
            || _leaseAcquisition is null
            || _journalStore is null
            || _dispatchWakeSignal is null
            || _transitionCoordinator is null
            || _leaseRetentionGate is null)
        {
            return Task.FromResult(
                HybridEdgePosKitchenItemWorkflowIntakeResultV2.Rejected(
                    "edge_pos_kitchen_item_workflow_pre_append_unavailable"));
        }

        // The core runs inside the coordinator and receives the token the coordinator hands it,
        // not the caller's token directly.
        return _transitionCoordinator.RunCommandAcceptanceAsync<
            HybridEdgePosKitchenItemWorkflowIntakeResultV2>(
            token => TryAcceptCoreAsync(request, authenticatedLease, token),
            cancellationToken);
    }

    /// <summary>
    /// Reports NotApplicable when offline admission or the command type is switched off, and
    /// AuthorizationDenied when the lease service denies. It reports Unavailable when any step
    /// cannot complete, and Ready only when a verified lease is active at trusted time. It parses
    /// no request and writes nothing.
    /// </summary>
    internal Task<HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2> TryWarmRuntimeAsync(
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        HybridEdgePosCommandDescriptorV2 descriptor = Descriptor();
        if (!descriptor.OfflineAdmissionEnabled)
        {
            return Task.FromResult(
                HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2.NotApplicable);
        }

        // The journal store and wake signal are not required here, because warmup never appends or
        // signals the dispatcher. Unlike intake, warmup does not run under the transition
        // coordinator.
        if (_clock is null
            || _artifactAcquisition is null
            || _leaseAcquisition is null
            || _transitionCoordinator is null
            || _leaseRetentionGate is null)
        {
            return Task.FromResult(
                HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2.Unavailable);
        }

        return TryWarmRuntimeCoreAsync(
            authenticatedLease,
            descriptor,
            cancellationToken);
    }

    private async Task<HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2> TryWarmRuntimeCoreAsync(
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
    {
        Configuration configuration = _configurationService.GetConfiguration();
        // The per-command-type allow list in the hybrid edge configuration is checked separately
        // from the descriptor switch; both must permit the command.
        if (!configuration.HybridEdge.IsOfflineWriteCommandTypeAllowed(
                "kitchen.item-workflow"))
        {
            return HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2.NotApplicable;
        }

        try
        {
            // The trusted clock, not the local system clock, stamps the acquisition request.
            DateTimeOffset now = await _clock!.GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
            HybridEdgeBundleAcquisitionRequestFactory acquisitionFactory = new(
                _configurationService);
            // A managed LAN session binding on the authenticated lease selects the managed LAN
            // request. Otherwise, including when there is no lease at all, the standard request is
            // built.
            HybridEdgeBundleAcquisitionRequestFactoryResult acquisition = authenticatedLease?.ManagedLanSessionBinding is not null
                ? acquisitionFactory.CreateManagedLan(authenticatedLease, null, now)
                : acquisitionFactory.Create(authenticatedLease, null, now);
            if (!acquisition.IsCreated || acquisition.Binding is null)
            {
                return HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2.Unavailable;
            }

            // Warmup has no payload, so it supplies no expected kitchen snapshot hash to pin the
            // artifact against.
            HybridEdgePosKitchenItemWorkflowArtifactAcquisitionResultV2 artifact =
                await _artifactAcquisition!.AcquireAsync(
                    acquisition.Binding.AcquisitionRequest,
                    acquisition.Binding.NodeId,
                    acquisition.Binding.UserId,
                    descriptor,
                    expectedKitchenSnapshotSha256: null!,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!artifact.IsAvailable)
            {
                return HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2.Unavailable;
            }

            try
            {
                // The key is built only to validate the business, node and device identifiers, and
                // the result is discarded. An ArgumentException here means intake would fail to
                // reserve retention, so warmup reports Unavailable.
                HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(
                    acquisition.Binding.BusinessId,
                    acquisition.Binding.NodeId,
                    acquisition.Binding.DeviceId);
            }
            catch (ArgumentException)
            {
                return HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2.Unavailable;
            }

            if (!TryCreateLeaseRequest(
                    acquisition.Binding,
                    configuration,
                    out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest? leaseRequest)
                || leaseRequest is null)
            {
                return HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2.Unavailable;
            }

            // Warmup hands the retention gate itself to the lease service instead of holding a
            // reservation as intake does.
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 leaseResult =
                await _leaseAcquisition!.AcquireForWarmupAsync(
                    leaseRequest,
                    descriptor,
                    _leaseRetentionGate!,
                    cancellationToken).ConfigureAwait(false);
            if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
            {
                return leaseResult.Kind == HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind
                    .AuthorizationDenied
                    ? HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2.AuthorizationDenied
                    : HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2.Unavailable;
            }

            // The clock is read again after the lease is obtained, so the activity check uses a
            // time no earlier than the acquisition.
            DateTimeOffset trustedNow = await _clock.GetTrustedUtcNowAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            return HasExactLeaseBinding(
                    leaseResult.State,
                    acquisition.Binding,
                    descriptor,
                    trustedNow)
                ? HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2.Ready
                : HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2.Unavailable;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)
        {
            return HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2.Unavailable;
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or System.Security.Cryptography.CryptographicException
            or JsonException
            or OverflowException)
        {
            return HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2.Unavailable;
        }
    }

    /// <summary>
    /// Runs under the transition coordinator. Any failure before the journal append is reported as
    /// a rejection with pre_append_unavailable, and failures after it as RequiresOnline. Callers
    /// can use that difference to tell whether a journal record may exist. The command is appended
    /// without caller evidence, so the journal evaluates it against current local state inside its
    /// writer transaction.
    /// </summary>
    private async Task<HybridEdgePosKitchenItemWorkflowIntakeResultV2> TryAcceptCoreAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        // Shape checks and parsing come first, so a malformed body is reported as body invalid
        // even when the command type is disabled in configuration.
        if (!IsSupported(request)
            || !HybridEdgePosKitchenItemWorkflowCommandParserV2.TryParse(
                request,
                out HybridEdgePosKitchenItemWorkflowPayloadV1? payload)
            || payload is null)
        {
            return HybridEdgePosKitchenItemWorkflowIntakeResultV2.Rejected(
                HybridEdgePosKitchenItemWorkflowIntakeResultV2.BodyInvalidReason);
        }
        if (!_configurationService.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed(
                "kitchen.item-workflow"))
        {
            return HybridEdgePosKitchenItemWorkflowIntakeResultV2.Rejected(
                HybridEdgePosKitchenItemWorkflowIntakeResultV2.DisabledReason);
        }

        HybridEdgePosCommandDescriptorV2 descriptor = Descriptor();
        // The canonical bytes are built before the try block so that the finally block can zero
        // them on every path, including early returns.
        byte[] payloadBytes = HybridEdgePosKitchenItemWorkflowCommandParserV2
            .CreateCanonicalPayload(payload);
        // This flag stays true until just before the journal append. The generic exception handler
        // uses it to choose between a pre-append rejection and a RequiresOnline result.
        bool preAppend = true;
        try
        {
            DateTimeOffset now = await _clock!.GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
            HybridEdgeBundleAcquisitionRequestFactory acquisitionFactory = new(
                _configurationService);
            // This is the same managed LAN versus standard selection as in warmup. The `!` only
            // silences the compiler: a null lease still reaches Create.
            HybridEdgeBundleAcquisitionRequestFactoryResult acquisition = authenticatedLease is not null
                && authenticatedLease.ManagedLanSessionBinding is not null
                ? acquisitionFactory.CreateManagedLan(authenticatedLease, null, now)
                : acquisitionFactory.Create(authenticatedLease!, null, now);
            // A missing binding returns RequiresOnline directly with MissingRuntime set. It does
            // not go through the helper, so it is neither logged nor turned into a pre-append
            // rejection.
            if (!acquisition.IsCreated || acquisition.Binding is not { } binding)
            {
                return HybridEdgePosKitchenItemWorkflowIntakeResultV2.RequiresOnline(
                    "edge_pos_kitchen_item_workflow_active_authority_unavailable") with
                {
                    MissingRuntime = true,
                };
            }

            // The artifact is pinned to the kitchen snapshot hash the client says it saw. A
            // mismatch or unavailability is a pre-append rejection with MissingRuntime set.
            HybridEdgePosKitchenItemWorkflowArtifactAcquisitionResultV2 artifact =
                await _artifactAcquisition!.AcquireAsync(
                    binding.AcquisitionRequest,
                    binding.NodeId,
                    binding.UserId,
                    descriptor,
                    payload.ExpectedKitchenSnapshotSha256,
                    cancellationToken).ConfigureAwait(false);
            if (!artifact.IsAvailable)
            {
                return RequiresOnline("artifact", preAppend: true, missingRuntime: true);
            }

            // The reservation is held for the rest of intake, through lease acquisition and the
            // journal append, and is released on every return path.
            IHybridEdgeOfflineCapabilityLeaseRetentionReservation leaseReservation;
            try
            {
                HybridEdgeOfflineCapabilityLeaseRetentionGateKey leaseRetentionKey =
                    HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(
                        binding.BusinessId,
                        binding.NodeId,
                        binding.DeviceId);
                // A shared reservation is taken on the business, node and device key. An invalid
                // key (ArgumentException) and an unavailable gate both map to the lease_retention
                // stage.
                leaseReservation = await _leaseRetentionGate!.ReserveSharedAsync(
                        leaseRetentionKey,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)
            {
                return RequiresOnline("lease_retention", preAppend: true);
            }
            catch (ArgumentException)
            {
                return RequiresOnline("lease_retention", preAppend: true);
            }

            // The reservation is disposed by await using after the Activate scope ends. The
            // activation is therefore released first, and both are released on every return inside
            // the block.
            await using (leaseReservation)
            using (leaseReservation.Activate())
            {
                // Configuration is read again here, so a change since the earlier allow-list check
                // can still stop intake at lease_config.
                if (!TryCreateLeaseRequest(
                        binding,
                        _configurationService.GetConfiguration(),
                        out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest? leaseRequest)
                    || leaseRequest is null)
                {
                    return RequiresOnline("lease_config", preAppend: true);
                }

                // An already active lease is tried first. Only when that is not Acquired does the
                // full acquisition run, and the second result replaces the first.
                HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 leaseResult =
                    await _leaseAcquisition!.TryAcquireActiveAsync(
                        leaseRequest,
                        descriptor,
                        cancellationToken).ConfigureAwait(false);
                if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
                {
                    leaseResult = await _leaseAcquisition.AcquireAsync(
                        leaseRequest,
                        descriptor,
                        cancellationToken).ConfigureAwait(false);
                }
                // An authorization denial is a definite rejection, not a retryable state. The
                // lease service's reason is passed through when it has one; otherwise the
                // authority_lost reason is used.
                if (leaseResult.Kind == HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.AuthorizationDenied)
                {
                    return HybridEdgePosKitchenItemWorkflowIntakeResultV2.Rejected(
                        string.IsNullOrWhiteSpace(leaseResult.Reason)
                            ? "edge_pos_kitchen_item_workflow_active_authority_lost"
                            : leaseResult.Reason);
                }

                // Any other non-acquired kind becomes the stage name through its enum name and
                // marks the runtime as missing.
                if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
                {
                    return RequiresOnline(
                        leaseResult.Kind.ToString(),
                        preAppend: true,
                        missingRuntime: true);
                }

                DateTimeOffset trustedNow = await _clock.GetTrustedUtcNowAsync(cancellationToken)
                    .ConfigureAwait(false);
                // The lease must match this binding and descriptor exactly and be active at a
                // fresh trusted time.
                if (!HasExactLeaseBinding(leaseResult.State, binding, descriptor, trustedNow))
                {
                    return RequiresOnline("lease_binding", preAppend: true);
                }

                // State is non-null here because HasExactLeaseBinding returned false for a null
                // lease.
                HybridEdgeOfflineCapabilityLeaseStateV2 lease = leaseResult.State!;
                // The branch is null, matching the branch-less leases that HasExactLeaseBinding
                // requires. The lease id uses the hyphenated "D" format. CreatedAtUtc is known to
                // be set because IsSupported required it.
                HybridEdgeTypedPosCommandV2 command = HybridEdgeTypedPosCommandV2.Create(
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
                    payload.OrderSyncId,
                    payload.ExpectedOrderVersion,
                    payloadBytes,
                    artifact.BundlePins);
                // The flag is cleared before AppendAsync is awaited. An exception thrown by the
                // append is then treated as post-append, since a record may already have been
                // written.
                preAppend = false;
                HybridEdgeCommandJournalV2AppendResult append = await _journalStore!.AppendAsync(
                        new HybridEdgeCommandJournalV2AppendRequest(
                            command,
                            null!,
                            HybridEdgeOfflineCapabilityLeaseBinding.FromState(lease),
                            request.OperationalEnvelope!),
                        cancellationToken)
                    .ConfigureAwait(false);
                // Success requires an Inserted or ExactDuplicate outcome together with a non-empty
                // receipt id and a local sequence above zero. Anything short of all three falls
                // through.
                if (append is
                    {
                        Outcome: HybridEdgeCommandJournalV2AppendOutcome.Inserted
                            or HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate,
                        ReceiptId: { Length: > 0 } receiptId,
                        LocalSequence: > 0 and var localSequence
                    })
                {
                    // The dispatcher is woken only after a new record is appended; a replayed
                    // duplicate was signalled when it was first appended.
                    if (append.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Inserted)
                    {
                        _dispatchWakeSignal!.Signal();
                    }
                    return HybridEdgePosKitchenItemWorkflowIntakeResultV2.Accepted(
                        receiptId,
                        localSequence,
                        append.DeterministicResultHash);
                }

                // A Conflict is rejected outright. Any other outcome is reported as RequiresOnline
                // after the append, including an Inserted record with an empty receipt or a zero
                // sequence.
                return append.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Conflict
                    ? HybridEdgePosKitchenItemWorkflowIntakeResultV2.Rejected(
                        HybridEdgePosKitchenItemWorkflowIntakeResultV2.JournalConflictReason)
                    : RequiresOnline("append_unavailable", preAppend: false);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeCurrentCommandRejectedException rejected)
        {
            // The current-state evaluation decides through the exception's own flag whether the
            // caller should go online or treat the command as rejected.
            return rejected.RequiresOnline
                ? RequiresOnline("current_state", rejected, preAppend: false)
                : HybridEdgePosKitchenItemWorkflowIntakeResultV2.Rejected(rejected.Reason);
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or System.Security.Cryptography.CryptographicException
            or JsonException
            or OverflowException
            or Microsoft.Data.Sqlite.SqliteException)
        {
            // SQLite failures are included here along with the parse and crypto failures. The
            // current value of preAppend decides whether the result is a rejection or
            // RequiresOnline.
            return RequiresOnline("runtime", exception, preAppend);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Accepts only entity "order", operation "kitchen.item-workflow", schema version 1, no branch,
    /// and a non-default creation time with a zero offset. For example, a timestamp carrying a
    /// +02:00 offset fails even though it names a valid instant.
    /// </summary>
    private static bool IsSupported(HybridEdgeOperationIntakeRequestV2 request) =>
        string.Equals(request.EntityType, "order", StringComparison.Ordinal)
        && string.Equals(
            request.OperationType,
            "kitchen.item-workflow",
            StringComparison.Ordinal)
        && request.SchemaVersion == 1
        && !request.BranchId.HasValue
        && request.CreatedAtUtc is { } createdAtUtc
        && createdAtUtc.Offset == TimeSpan.Zero
        && createdAtUtc != default;

    /// <summary>
    /// The descriptor is looked up from the registry on every call by command type, contract
    /// version 1 and the kernel engine version string.
    /// </summary>
    internal static HybridEdgePosCommandDescriptorV2 Descriptor() =>
        HybridEdgePosCommandRegistryV2.Require(
            "kitchen.item-workflow",
            1,
            "pos-kitchen-item-workflow-kernel-v1");

    /// <summary>
    /// Builds the lease request from the cloud authority on the binding and a locator expectation
    /// that the lease must satisfy. It returns false with a null request when the configured device
    /// id is missing or empty, when the API URL is blank, or when the binding's user id is not a
    /// non-empty GUID in "D" format. For example, a braced GUID string fails to parse.
    /// </summary>
    private static bool TryCreateLeaseRequest(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        Configuration configuration,
        out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest? request)
    {
        request = null;
        if (configuration.DeviceId is not { } deviceId
            || deviceId == Guid.Empty
            || string.IsNullOrWhiteSpace(configuration.ApiUrl)
            || !Guid.TryParseExact(binding.UserId, "D", out Guid userId)
            || userId == Guid.Empty)
        {
            return false;
        }

        // Two device ids are used here: the locator expectation starts with the configured device
        // GUID, while the cloud authority and the rest of the expectation use the binding's device
        // id.
        request = new HybridEdgeOfflineCapabilityLeaseAcquisitionRequest(
            new HybridEdgeOfflineCapabilityLeaseCloudAuthority(
                configuration.ApiUrl,
                binding.AcquisitionRequest.DeviceToken,
                binding.DeviceId,
                binding.AcquisitionRequest.PrincipalLease,
                binding.AcquisitionRequest.ManagedLanSessionId),
            new HybridEdgePrincipalLeaseLocatorExpectation(
                deviceId,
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

    /// <summary>
    /// Compares the lease to the binding and descriptor field by field and rejects a lease that
    /// carries any branch. The user id is compared by formatting the lease GUID in lowercase "D"
    /// form, so a binding holding the same GUID in uppercase does not match. User permissions are
    /// passed as a default array, and the lease must be active at the given trusted time.
    /// </summary>
    private static bool HasExactLeaseBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2? lease,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor,
        DateTimeOffset trustedNow) =>
        lease is not null
        && lease.BusinessId == binding.BusinessId
        && !lease.BranchId.HasValue
        && lease.NodeId == binding.NodeId
        && lease.LocalDeviceId == binding.DeviceId
        && string.Equals(lease.UserId.ToString("D"), binding.UserId, StringComparison.Ordinal)
        && lease.UserScopeSha256 == binding.UserScopeSha256
        && lease.RoleVersion == binding.RoleVersion
        && string.Equals(
            lease.CommandType,
            descriptor.CommandType,
            StringComparison.Ordinal)
        && lease.CommandContractVersion == descriptor.CommandContractVersion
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
        && HybridEdgeOfflineCapabilityLeaseBindingGuardsV2
            .MatchesDescriptorAndUserPermissions(
                lease,
                descriptor,
                default(System.Collections.Immutable.ImmutableArray<string>))
        && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(lease, trustedNow);

    /// <summary>
    /// Logs a warning for the failed stage, then maps preAppend to a pre_append_unavailable
    /// rejection or, after the append, to a runtime_unavailable RequiresOnline result.
    /// MissingRuntime is copied onto either result.
    /// </summary>
    private HybridEdgePosKitchenItemWorkflowIntakeResultV2 RequiresOnline(
        string stage,
        Exception? exception = null,
        bool preAppend = false,
        bool missingRuntime = false)
    {
        // An inventory reason is only considered for an InvalidDataException whose throwing method
        // is declared on the inventory availability materializer.
        string? inventoryReason = exception is InvalidDataException
            && exception.TargetSite?.DeclaringType
                == typeof(HybridEdgePosInventoryLocalAvailabilityMaterializerV2)
            ? exception.Message
            : null;
        const string inventoryReasonPrefix =
            "The local inventory availability lineage is invalid: ";
        // The fixed prefix and the trailing period are stripped. For example, "The local inventory
        // availability lineage is invalid: stale_lineage." yields "stale_lineage". The remainder
        // is kept only if it is 1 to 64 characters of lowercase ASCII letters and underscores;
        // otherwise it is dropped.
        if (inventoryReason?.StartsWith(
                inventoryReasonPrefix,
                StringComparison.Ordinal) == true
            && inventoryReason.EndsWith(".", StringComparison.Ordinal))
        {
            inventoryReason = inventoryReason[
                inventoryReasonPrefix.Length..^1];
            if (inventoryReason.Length == 0
                || inventoryReason.Length > 64
                || !inventoryReason.All(character =>
                    character == '_' || character is >= 'a' and <= 'z'))
            {
                inventoryReason = null;
            }
        }
        else
        {
            inventoryReason = null;
        }

        // Only InvalidDataException messages are logged as detail, cut to their first 240
        // characters; other exception types log no detail.
        string? exceptionDetail = exception is InvalidDataException ex
            ? ex.Message.Length <= 240
                ? ex.Message
                : ex.Message[..240]
            : null;

        _logger?.LogWarning(
            "Kitchen local intake unavailable. " +
            "Stage={Stage}, ExceptionType={ExceptionType}, Origin={Origin}, Member={Member}, InventoryReason={InventoryReason}, Detail={Detail}",
            stage,
            exception?.GetType().Name,
            exception?.TargetSite?.DeclaringType?.FullName,
            exception?.TargetSite?.Name,
            inventoryReason,
            exceptionDetail);

        HybridEdgePosKitchenItemWorkflowIntakeResultV2 result = preAppend
            ? HybridEdgePosKitchenItemWorkflowIntakeResultV2.Rejected(
                "edge_pos_kitchen_item_workflow_pre_append_unavailable")
            : HybridEdgePosKitchenItemWorkflowIntakeResultV2.RequiresOnline(
                "edge_pos_kitchen_item_workflow_runtime_unavailable");
        return result with { MissingRuntime = missingRuntime };
    }
}

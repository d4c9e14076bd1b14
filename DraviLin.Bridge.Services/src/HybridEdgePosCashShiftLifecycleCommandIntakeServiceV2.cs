/*
 * Admits a cash-shift lifecycle command offline. TryAcceptAsync screens the schema version and the
 * offline switch, then runs TryAcceptCoreAsync inside the device-session transition coordinator.
 * The core path parses the payload and derives an authority binding from the authenticated lease.
 * It may stamp a register-open permit onto the payload, then pins signed artifacts and obtains a
 * capability lease under a shared retention reservation. Finally it evaluates kernel evidence and
 * appends the command to the journal. Each refusal becomes a Rejected result with a reason string,
 * and the listed recoverable exceptions fall back to requires-online instead of escaping.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.PosKernel;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgePosCashShiftLifecycleCommandIntakeServiceV2
{
    private readonly ConfigurationService _configurationService;
    private readonly IHybridEdgeBundleClockHighWater _clock;
    private readonly IHybridEdgePosCashShiftArtifactAcquisitionServiceV2 _artifactAcquisition;
    private readonly IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 _leaseAcquisition;
    private readonly HybridEdgePosCashShiftLifecycleCommandEvidenceBuilderV2 _evidenceBuilder;
    private readonly HybridEdgeCommandJournalV2Store _journalStore;
    private readonly HybridEdgeBranchAuthorityStore _branchAuthorityStore;
    private readonly IHybridEdgeCommandDispatchWakeSignal _dispatchWakeSignal;
    private readonly HybridEdgeDeviceSessionTransitionCoordinator _transitionCoordinator;
    private readonly IHybridEdgeOfflineCapabilityLeaseRetentionGate _leaseRetentionGate;
    /// <summary>
    /// When null, a request that the classifier marks as a full-offline register Open is rejected
    /// as runtime-unavailable instead of being admitted without a permit.
    /// </summary>
    private readonly HybridEdgeFullOfflineRegisterOpenAuthorityAdmissionV1? _registerOpenAuthorityAdmission;
    private readonly HybridEdgeFullOfflineAuthorityLeaseResolver? _authorityLeaseResolver;
    private readonly ILogger<HybridEdgePosCashShiftLifecycleCommandIntakeServiceV2> _logger;
    /// <summary>
    /// When null, a newly inserted Open sends no shift-opened signal, and nothing else changes.
    /// </summary>
    private readonly HybridEdgeShiftAuthorityRefreshCadenceV1? _shiftAuthorityRefreshCadence;

    /// <summary>
    /// Ten dependencies are required and throw ArgumentNullException when missing. The
    /// register-open admission, the authority lease resolver and the refresh cadence may stay null,
    /// and a missing logger becomes the no-op NullLogger.
    /// </summary>
    public HybridEdgePosCashShiftLifecycleCommandIntakeServiceV2(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater clock,
        IHybridEdgePosCashShiftArtifactAcquisitionServiceV2 artifactAcquisition,
        IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 leaseAcquisition,
        HybridEdgePosCashShiftLifecycleCommandEvidenceBuilderV2 evidenceBuilder,
        HybridEdgeCommandJournalV2Store journalStore,
        HybridEdgeBranchAuthorityStore branchAuthorityStore,
        IHybridEdgeCommandDispatchWakeSignal dispatchWakeSignal,
        HybridEdgeDeviceSessionTransitionCoordinator transitionCoordinator,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate leaseRetentionGate,
        HybridEdgeFullOfflineRegisterOpenAuthorityAdmissionV1? registerOpenAuthorityAdmission = null,
        HybridEdgeFullOfflineAuthorityLeaseResolver? authorityLeaseResolver = null,
        ILogger<HybridEdgePosCashShiftLifecycleCommandIntakeServiceV2>? logger = null,
        HybridEdgeShiftAuthorityRefreshCadenceV1? shiftAuthorityRefreshCadence = null)
    {
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _artifactAcquisition = artifactAcquisition ?? throw new ArgumentNullException(nameof(artifactAcquisition));
        _leaseAcquisition = leaseAcquisition ?? throw new ArgumentNullException(nameof(leaseAcquisition));
        _evidenceBuilder = evidenceBuilder ?? throw new ArgumentNullException(nameof(evidenceBuilder));
        _journalStore = journalStore ?? throw new ArgumentNullException(nameof(journalStore));
        _branchAuthorityStore = branchAuthorityStore ?? throw new ArgumentNullException(nameof(branchAuthorityStore));
        _dispatchWakeSignal = dispatchWakeSignal ?? throw new ArgumentNullException(nameof(dispatchWakeSignal));
        _transitionCoordinator = transitionCoordinator ?? throw new ArgumentNullException(nameof(transitionCoordinator));
        _leaseRetentionGate = leaseRetentionGate ?? throw new ArgumentNullException(nameof(leaseRetentionGate));
        _registerOpenAuthorityAdmission = registerOpenAuthorityAdmission;
        _authorityLeaseResolver = authorityLeaseResolver;
        _logger = logger ?? NullLogger<HybridEdgePosCashShiftLifecycleCommandIntakeServiceV2>.Instance;
        _shiftAuthorityRefreshCadence = shiftAuthorityRefreshCadence;
    }

    internal Task<HybridEdgePosCashShiftLifecycleIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The cheap descriptor checks run before the coordinator is entered, so unsupported or
        // disabled commands never wait on a session transition.
        if (!TryDescriptor(request.SchemaVersion, out HybridEdgePosCommandDescriptorV2 descriptor))
        {
            return Task.FromResult(
                Reject("edge_pos_cash_shift_operation_unsupported"));
        }

        if (!descriptor.OfflineAdmissionEnabled)
        {
            return Task.FromResult(
                Reject("edge_pos_cash_shift_offline_writes_disabled"));
        }

        // The coordinator hands its own token to the core, so the core sees whatever cancellation
        // the coordinator applies as well as the caller's.
        return _transitionCoordinator.RunCommandAcceptanceAsync(
            token => TryAcceptCoreAsync(request, authenticatedLease, token),
            cancellationToken);
    }

    /// <summary>
    /// Binds the command to the authenticated lease, stamps a verified register-open permit onto a
    /// full-offline Open, pins the signed cash-shift artifacts, holds a current capability lease,
    /// evaluates the kernel evidence and journals the command. What cannot be proven locally goes
    /// online.
    /// </summary>
    private async Task<HybridEdgePosCashShiftLifecycleIntakeResultV2> TryAcceptCoreAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        // Checks for cancellation before any parsing, clock or store call.
        cancellationToken.ThrowIfCancellationRequested();
        // Re-validates the full request shape. Passing it also guarantees that CreatedAtUtc has a
        // value, which the later CreatedAtUtc! relies on.
        if (!IsSupported(request))
        {
            return Reject(HybridEdgePosCashShiftLifecycleIntakeResultV2.UnsupportedReason);
        }

        // The parser rejects a payload whose operation id, entity id or base version disagrees
        // with the request, so the rest of the method can trust those fields.
        if (!HybridEdgePosCashShiftLifecycleCommandParserV2.TryParse(request, out var parsed) ||
            parsed is not { } payload)
        {
            return Reject(HybridEdgePosCashShiftLifecycleIntakeResultV2.BodyInvalidReason);
        }

        // One configuration snapshot serves the allow-list, the full-offline classification and
        // the lease request, so all three see the same settings.
        var configuration = _configurationService.GetConfiguration();
        if (!configuration.HybridEdge.IsOfflineWriteCommandTypeAllowed("cash-shift.lifecycle"))
        {
            return Reject(HybridEdgePosCashShiftLifecycleIntakeResultV2.DisabledReason);
        }

        // IsSupported has already pinned schema version 2, which TryDescriptor resolved
        // successfully, so Require is not expected to throw here.
        var descriptor = Descriptor(request.SchemaVersion);
        // Starts as an empty array so the finally block can zero it on every exit, including
        // rejections that happen before the canonical payload exists.
        var commandPayload = Array.Empty<byte>();
        try
        {
            var trustedNow = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            var factory = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService);
            // The managed-LAN factory path is taken only when the lease carries a session binding;
            // otherwise the plain path is used.
            var created = authenticatedLease?.ManagedLanSessionBinding is null
                ? factory.Create(authenticatedLease!, null, trustedNow)
                : factory.CreateManagedLan(authenticatedLease, null, trustedNow);
            if (!created.IsCreated || created.Binding is not { } binding)
            {
                return Reject(HybridEdgePosCashShiftLifecycleIntakeResultV2.BindingRejectedReason);
            }

            // A full-offline register Open needs a verified register-open authority; its permit id
            // is stamped onto the payload by this writer, never by the caller.
            HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1? registerOpenAuthority = null;
            // Only requests classified as RegisterOpen go through permit admission; every other
            // request keeps its original payload and a null authority.
            if (HybridEdgeFullOfflineAuthorityClassifierV1.Classify(configuration, request) ==
                HybridEdgeFullOfflineAuthorityRequirementV1.RegisterOpen)
            {
                if (_registerOpenAuthorityAdmission is null)
                {
                    return Reject(HybridEdgePosCashShiftLifecycleIntakeResultV2.RuntimeUnavailableReason);
                }

                registerOpenAuthority = await _registerOpenAuthorityAdmission
                    .ResolveAsync(configuration, request, authenticatedLease!, cancellationToken)
                    .ConfigureAwait(false);
                // A null authority means no permit is ready yet, and the caller is told the permit
                // is still being prepared.
                if (registerOpenAuthority is null)
                {
                    return Reject(HybridEdgePosCashShiftLifecycleIntakeResultV2.RegisterOpenPermitPreparingReason);
                }

                (request, payload) = BindRegisterOpenPermit(request, payload, registerOpenAuthority);
            }

            var artifacts = await _artifactAcquisition
                .AcquireAsync(binding.AcquisitionRequest, binding.NodeId, binding.UserId, descriptor, cancellationToken)
                .ConfigureAwait(false);
            // The pins must list exactly the descriptor's required bundle types in the same order,
            // compared ordinally. A missing, extra or reordered pin rejects the request even when
            // the artifacts report they are available.
            if (!artifacts.IsAvailable ||
                !artifacts.BundlePins.Select(static pin => pin.BundleType)
                    .SequenceEqual(descriptor.RequiredBundleTypes, StringComparer.Ordinal))
            {
                return Reject(HybridEdgePosCashShiftLifecycleIntakeResultV2.ArtifactUnavailableReason);
            }

            // Built before the reservation is taken, so a configuration or user-id problem rejects
            // without touching the retention gate.
            if (!TryCreateLeaseRequest(binding, configuration, out var leaseRequest))
            {
                return Reject(HybridEdgePosCashShiftLifecycleIntakeResultV2.LeaseUnavailableReason);
            }

            // The shared retention reservation is held across lease acquisition, evaluation and
            // the journal write.
            await using var reservation = await _leaseRetentionGate
                .ReserveSharedAsync(
                    HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(
                        binding.BusinessId, binding.NodeId, binding.DeviceId),
                    cancellationToken)
                .ConfigureAwait(false);
            // With using declarations, the activation is disposed before the reservation when the
            // method leaves this scope, on any path.
            using var activation = reservation.Activate();
            // An already active lease is tried first. Only when that does not yield Acquired does
            // a full AcquireAsync run.
            var leaseResult = await _leaseAcquisition
                .TryAcquireActiveAsync(leaseRequest, descriptor, cancellationToken)
                .ConfigureAwait(false);
            if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
            {
                leaseResult = await _leaseAcquisition.AcquireAsync(leaseRequest, descriptor, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Time is read again after acquisition, so the activity check uses a moment after any
            // slow network acquisition and not the earlier binding time.
            var leaseCheckedAt = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired ||
                leaseResult.State is not { } lease ||
                !HasExactLeaseBinding(lease, binding, descriptor, leaseCheckedAt))
            {
                return Reject(HybridEdgePosCashShiftLifecycleIntakeResultV2.LeaseRejectedReason);
            }

            // Assigned to the outer variable so the finally block zeroes it. The canonical form
            // includes any permit id stamped earlier.
            commandPayload = HybridEdgePosCashShiftLifecycleCommandParserV2.CreateCanonicalPayload(payload);
            // BranchId is passed as null, matching the null-branch rule in IsSupported and
            // HasExactLeaseBinding. The lease id is written in the hyphenated "D" form.
            var command = HybridEdgeTypedPosCommandV2.Create(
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
                payload.CashShiftStableSyncId,
                payload.ExpectedCashShiftVersion,
                commandPayload,
                artifacts.BundlePins);
            // A caller without an envelope, or whose payload was just bound to a permit, gets the
            // paired local operational envelope built from the exact request.
            var envelope = registerOpenAuthority is null && request.OperationalEnvelope is { } supplied
                ? supplied
                : await TryCreateBranchAuthorityBootstrapEnvelopeAsync(request, command, cancellationToken)
                    .ConfigureAwait(false);
            // A null envelope comes from TryCreateBranchAuthorityBootstrapEnvelopeAsync, which
            // returns null when a branch id or version is out of range or envelope creation
            // throws.
            if (envelope is null)
            {
                return Reject(HybridEdgePosCashShiftLifecycleIntakeResultV2.BodyInvalidReason);
            }

            var leaseBinding = HybridEdgeOfflineCapabilityLeaseBinding.FromState(lease);
            HybridEdgePosCashShiftLifecycleExactEvaluationV2 evaluation;
            try
            {
                // An InvalidDataException here is reported as a kernel rejection. Without this
                // inner catch, the outer handler would turn it into requires-online.
                evaluation = await _evidenceBuilder.EvaluateAsync(command, leaseBinding, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (InvalidDataException exception)
            {
                _logger.LogWarning(exception, "Cash-shift lifecycle evidence was rejected.");
                return Reject(HybridEdgePosCashShiftLifecycleIntakeResultV2.KernelRejectedReason);
            }

            // A null mapping means Accepted; any other disposition rejects before anything is
            // journaled.
            if (MapKernelDisposition(evaluation.KernelResult.Disposition) is { } kernelReason)
            {
                return Reject(kernelReason);
            }

            var appended = await _journalStore.AppendAsync(
                    new HybridEdgeCommandJournalV2AppendRequest(
                        command,
                        evaluation.Evidence,
                        leaseBinding,
                        envelope,
                        RegisterOpenAuthority: registerOpenAuthority),
                    cancellationToken)
                .ConfigureAwait(false);
            // Success needs all three properties: an Inserted or ExactDuplicate outcome, a
            // non-empty receipt id and a positive local sequence. For example, an Inserted outcome
            // with LocalSequence 0 falls through to requires-online.
            if (appended is
                {
                    Outcome: HybridEdgeCommandJournalV2AppendOutcome.Inserted or HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate,
                    ReceiptId: { Length: > 0 } receiptId,
                    LocalSequence: > 0 and var localSequence
                })
            {
                // Only a new acceptance wakes the dispatcher; a duplicate already did. A new shift
                // asks for its full-offline shift authority now.
                if (appended.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Inserted)
                {
                    _dispatchWakeSignal.Signal();
                    // The operation name is compared case-sensitively, so only the exact value
                    // "Open" triggers the refresh signal.
                    if (payload.Operation == "Open")
                    {
                        _shiftAuthorityRefreshCadence?.SignalShiftOpened("cash_shift_opened");
                    }
                }

                return HybridEdgePosCashShiftLifecycleIntakeResultV2.Accepted(
                    receiptId, localSequence, appended.DeterministicResultHash);
            }

            // Only an explicit Conflict outcome is reported as a journal conflict. Every other
            // unmatched outcome asks for an online retry.
            return appended.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Conflict
                ? Reject(HybridEdgePosCashShiftLifecycleIntakeResultV2.JournalConflictReason)
                : Reject(HybridEdgePosCashShiftLifecycleIntakeResultV2.RequiresOnlineReason);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it as cancellation and not as a rejected
            // result.
            throw;
        }
        catch (HybridEdgeCurrentCommandRejectedException rejected)
        {
            // A rejection without its own reason falls back to the generic kernel-rejected reason.
            return Reject(rejected.Reason ?? HybridEdgePosCashShiftLifecycleIntakeResultV2.KernelRejectedReason);
        }
        catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)
        {
            return Reject(HybridEdgePosCashShiftLifecycleIntakeResultV2.RequiresOnlineReason);
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidDataException or InvalidOperationException or
            CryptographicException or JsonException or OverflowException or
            Microsoft.Data.Sqlite.SqliteException)
        {
            _logger.LogWarning(exception, "Cash-shift lifecycle intake could not be completed offline.");
            return Reject(HybridEdgePosCashShiftLifecycleIntakeResultV2.RequiresOnlineReason);
        }
        finally
        {
            // Runs on every exit, after the journal append or any rejection, so the canonical
            // payload bytes do not outlive the call.
            CryptographicOperations.ZeroMemory(commandPayload);
        }
    }

    private static bool IsSupported(HybridEdgeOperationIntakeRequestV2 request)
    {
        // Besides the type names and schema 2, the request must carry no branch and a non-default
        // timestamp with a zero offset. A time given with a +02:00 offset is rejected even though
        // it names a valid instant.
        return string.Equals(request.EntityType, "cash-shift", StringComparison.Ordinal) &&
               string.Equals(request.OperationType, "cash-shift.lifecycle", StringComparison.Ordinal) &&
               request.SchemaVersion == 2 &&
               request.BranchId is null &&
               request.CreatedAtUtc is { } createdAtUtc &&
               createdAtUtc != default &&
               createdAtUtc.Offset == TimeSpan.Zero;
    }

    /// <summary>
    /// Resolves the registry entry for this command type and version together with the lifecycle
    /// kernel engine version. An entry that is not found surfaces as the InvalidOperationException
    /// that TryDescriptor catches.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 Descriptor(int commandContractVersion) =>
        HybridEdgePosCommandRegistryV2.Require(
            "cash-shift.lifecycle",
            commandContractVersion,
            "pos-cash-shift-lifecycle-kernel-v1");

    /// <summary>
    /// Succeeds only for version 2. Even if the registry resolves another version, false is
    /// returned, and the descriptor output is then set but not used.
    /// </summary>
    private static bool TryDescriptor(int commandContractVersion, out HybridEdgePosCommandDescriptorV2 descriptor)
    {
        try
        {
            descriptor = Descriptor(commandContractVersion);
            return commandContractVersion == 2;
        }
        catch (InvalidOperationException)
        {
            descriptor = null!;
            return false;
        }
    }

    /// <summary>
    /// Checks a supplied envelope field by field against the request, payload, descriptor and
    /// binding, and then compares payload bytes. Only Open and Close payloads without a caller-set
    /// permit id qualify.
    /// </summary>
    private static bool HasExactAcceptedCashShiftLifecycleReplayEnvelopeBinding(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgePosCashShiftLifecyclePayloadV1 payload,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgeOperationalCommandEnvelope envelope)
    {
        if (payload.Operation is not ("Open" or "Close") ||
            payload.RegisterOpenPermitId is not null ||
            !request.CreatedAtUtc.HasValue ||
            envelope.ContractVersion != 1 ||
            !string.Equals(envelope.CommandType, descriptor.CommandType, StringComparison.Ordinal) ||
            envelope.CommandContractVersion != descriptor.CommandContractVersion ||
            envelope.PayloadSchemaVersion != descriptor.PayloadSchemaVersion ||
            !string.Equals(envelope.EngineVersion, descriptor.EngineVersion, StringComparison.Ordinal) ||
            !string.Equals(envelope.OperationId, request.OperationId, StringComparison.Ordinal) ||
            !string.Equals(envelope.IdempotencyKey, request.IdempotencyKey, StringComparison.Ordinal) ||
            !string.Equals(envelope.AggregateType, descriptor.AggregateType, StringComparison.Ordinal) ||
            !string.Equals(envelope.AggregateId, payload.CashShiftStableSyncId, StringComparison.Ordinal) ||
            envelope.ExpectedAggregateVersion != payload.ExpectedCashShiftVersion ||
            envelope.Actor.BusinessId != binding.BusinessId ||
            envelope.Actor.BranchId != binding.BranchId ||
            !string.Equals(envelope.Actor.NodeId, binding.NodeId, StringComparison.Ordinal) ||
            !string.Equals(envelope.Actor.DeviceId, binding.DeviceId, StringComparison.Ordinal) ||
            !string.Equals(envelope.Actor.UserId, binding.UserId, StringComparison.Ordinal) ||
            envelope.Actor.RoleVersion != binding.RoleVersion ||
            envelope.CreatedAtUtc != request.CreatedAtUtc.Value ||
            envelope.Authority.Mode != "BridgeOperational" ||
            envelope.Authority.Writer != "Bridge")
        {
            return false;
        }

        // Declared as empty arrays before the try so the finally block can zero whichever of them
        // got filled before an exception.
        byte[] expectedPayload = [];
        byte[] actualPayload = [];
        byte[] actualCanonical = [];
        try
        {
            expectedPayload = HybridEdgePosCashShiftLifecycleCommandParserV2.CreateCanonicalPayload(payload);
            actualPayload = JsonSerializer.SerializeToUtf8Bytes(envelope.Payload);
            actualCanonical = CanonicalJsonV1.CanonicalizeToUtf8(actualPayload);
            // The envelope payload is canonicalized and compared in fixed time with the expected
            // bytes. For an Open, a committed payload also matches when it differs only by a
            // non-empty, hyphenated, non-empty-GUID permit id, checked by record equality after
            // copying that id in.
            return CryptographicOperations.FixedTimeEquals(expectedPayload, actualCanonical) ||
                   payload.Operation == "Open" &&
                   HybridEdgePosCashShiftLifecyclePayloadV1.Parse(actualCanonical) is
                   {
                       Operation: "Open",
                       RegisterOpenPermitId: { Length: > 0 } permitId
                   } committedPayload &&
                   Guid.TryParseExact(permitId, "D", out Guid permitBinding) &&
                   permitBinding != Guid.Empty &&
                   payload with { RegisterOpenPermitId = permitId } == committedPayload;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or InvalidOperationException or JsonException or FormatException or OverflowException or NotSupportedException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expectedPayload);
            CryptographicOperations.ZeroMemory(actualPayload);
            CryptographicOperations.ZeroMemory(actualCanonical);
        }
    }

    /// <summary>
    /// Unknown dispositions are treated as rejections, so only an explicit Accepted yields null.
    /// </summary>
    internal static string? MapKernelDisposition(PosCashShiftLifecycleDisposition disposition) =>
        disposition switch
        {
            PosCashShiftLifecycleDisposition.Accepted => null,
            PosCashShiftLifecycleDisposition.Rejected => "edge_pos_cash_shift_kernel_rejected",
            PosCashShiftLifecycleDisposition.RequiresOnline => "edge_pos_cash_shift_requires_online",
            _ => "edge_pos_cash_shift_kernel_rejected"
        };

    private static bool TryCreateLeaseRequest(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        Configuration configuration,
        out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request)
    {
        request = null!;
        // The configured device id must be a non-empty GUID, the API URL must be non-blank, and
        // the binding's user id must parse in hyphenated "D" form as a non-empty GUID. A 32-digit
        // user id without hyphens fails here.
        if (configuration.DeviceId is not Guid deviceId ||
            deviceId == Guid.Empty ||
            string.IsNullOrWhiteSpace(configuration.ApiUrl) ||
            !Guid.TryParseExact(binding.UserId, "D", out Guid userId) ||
            userId == Guid.Empty)
        {
            return false;
        }

        // CommandEvidence is left null because no evidence has been evaluated yet at this stage.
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
            CommandEvidence: null,
            binding.ManagedLanExpectation);
        return true;
    }

    private static bool HasExactLeaseBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor,
        DateTimeOffset trustedNow)
    {
        // Matches the lease against the binding and descriptor, requires a null branch and checks
        // activity at trustedNow. The user id is formatted with "D", which yields lowercase hex,
        // and compared ordinally, so a binding user id written in uppercase does not match.
        return lease is not null &&
               lease.BusinessId == binding.BusinessId &&
               lease.BranchId is null &&
               string.Equals(lease.NodeId, binding.NodeId, StringComparison.Ordinal) &&
               lease.LocalDeviceId == binding.DeviceId &&
               string.Equals(lease.UserId.ToString("D"), binding.UserId, StringComparison.Ordinal) &&
               string.Equals(lease.UserScopeSha256, binding.UserScopeSha256, StringComparison.Ordinal) &&
               lease.RoleVersion == binding.RoleVersion &&
               string.Equals(lease.CommandType, descriptor.CommandType, StringComparison.Ordinal) &&
               lease.CommandContractVersion == descriptor.CommandContractVersion &&
               string.Equals(lease.EngineVersion, descriptor.EngineVersion, StringComparison.Ordinal) &&
               string.Equals(lease.ScopeKey, descriptor.OfflineLeaseScopeKey, StringComparison.Ordinal) &&
               string.Equals(lease.Capability, descriptor.RequiredCapability, StringComparison.Ordinal) &&
               string.Equals(lease.Permission, descriptor.RequiredLeasePermission, StringComparison.Ordinal) &&
               HybridEdgeOfflineCapabilityLeaseBindingGuardsV2.MatchesDescriptorAndUserPermissions(
                   lease,
                   descriptor,
                   default) &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(lease, trustedNow);
    }

    private static HybridEdgePosCashShiftLifecycleIntakeResultV2 Reject(string reason) =>
        HybridEdgePosCashShiftLifecycleIntakeResultV2.Rejected(reason);

    private static int? NormalizeOperationalBranchId(long? branchId)
    {
        if (branchId is null)
        {
            return null;
        }

        // The pattern reads as (not > 0) or (> int.MaxValue): 0 and negative values throw, and
        // 3,000,000,000 throws because it exceeds int range.
        if (branchId is not > 0 or > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(branchId));
        }

        return (int)branchId.Value;
    }
    private static long NormalizeOperationalExpectedAggregateVersion(long? expectedAggregateVersion)
    {
        // Null, negative and long.MaxValue all throw, while 0 is accepted as a version.
        if (expectedAggregateVersion is null or < 0 or >= long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedAggregateVersion));
        }

        return expectedAggregateVersion.Value;
    }

    /// <summary>
    /// Runs synchronously and wraps its result in a completed task. The envelope copies its
    /// identity fields from the command but takes its payload from the request, which carries the
    /// permit-bound JSON when a permit was stamped.
    /// </summary>
    internal static Task<HybridEdgeOperationalCommandEnvelope?>
        TryCreateBranchAuthorityBootstrapEnvelopeAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeTypedPosCommandV2 command,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            return Task.FromResult<HybridEdgeOperationalCommandEnvelope?>(
                HybridEdgeOperationalCommandEnvelope.Create(
                command.CommandType,
                command.CommandContractVersion,
                command.Descriptor.PayloadSchemaVersion,
                command.EngineVersion,
                command.OperationId,
                command.IdempotencyKey,
                command.AggregateType,
                command.AggregateId,
                NormalizeOperationalExpectedAggregateVersion(command.ExpectedAggregateVersion),
                new HybridEdgeOperationalActorBinding(
                    command.BusinessId,
                    NormalizeOperationalBranchId(command.BranchId),
                    command.NodeId,
                    command.DeviceId,
                    command.UserId,
                    command.RoleVersion),
                HybridEdgePairedLocalOperationalAuthorityCompatibilityV1
                    .CreateBinding(),
                dependencies: null!,
                command.CreatedAtUtc,
                request.Payload));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or InvalidOperationException or OverflowException)
        {
            return Task.FromResult<HybridEdgeOperationalCommandEnvelope?>(null);
        }
    }

    private static (HybridEdgeOperationIntakeRequestV2 Request,
        HybridEdgePosCashShiftLifecyclePayloadV1 Payload)
        BindRegisterOpenPermit(
            HybridEdgeOperationIntakeRequestV2 request,
            HybridEdgePosCashShiftLifecyclePayloadV1 payload,
            HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1 authority)
    {
        // The conditional permit's authority id, in hyphenated form, becomes the permit id. With
        // no conditional permit, it stays null.
        string? permitAuthorityId = authority.ConditionalPermit?.AuthorityId.ToString("D");
        // A permit id already present in the caller's payload throws InvalidDataException, which
        // the intake's outer handler turns into requires-online.
        if (payload.RegisterOpenPermitId is not null)
        {
            throw new InvalidDataException(
                "The cash-shift permit is assigned by the local writer.");
        }

        // With no conditional permit, the request and payload pass through unchanged, while the
        // caller still records the verified authority.
        if (permitAuthorityId is null)
        {
            return (request, payload);
        }

        HybridEdgePosCashShiftLifecyclePayloadV1 permitPayload = payload with
        {
            RegisterOpenPermitId = permitAuthorityId
        };
        // The request's JSON is rebuilt from the canonical serialization of the permit-bound
        // payload, so the request and the typed payload stay in step.
        byte[] canonicalPayload =
            HybridEdgePosCashShiftLifecycleCommandParserV2.CreateCanonicalPayload(permitPayload);
        try
        {
            using JsonDocument document = JsonDocument.Parse(canonicalPayload);
            return (
                request with { Payload = document.RootElement.Clone() },
                permitPayload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

}

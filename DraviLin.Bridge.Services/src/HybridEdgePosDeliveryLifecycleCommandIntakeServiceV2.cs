/*
 * Accepts offline delivery lifecycle commands from local POS devices and prepares the runtime they
 * depend on. TryAcceptAsync checks the descriptor and dependencies, then runs TryAcceptCoreAsync
 * through the transition coordinator. That path validates and parses the request, reads trusted
 * time, builds an acquisition binding from the authenticated lease, fetches signed artifacts,
 * reserves a shared retention slot, obtains and re-checks a capability lease, and appends the
 * command to the journal. TryWarmRuntimeAsync walks the same stages up to the lease check but
 * never journals. Failures are reported with the stage reached, and warmup warnings are throttled
 * by a static cooldown map.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgePosDeliveryLifecycleCommandIntakeServiceV2(
    ConfigurationService configurationService,
    IHybridEdgeBundleClockHighWater? clock = null,
    IHybridEdgePosDeliveryLifecycleArtifactAcquisitionServiceV2? artifactAcquisition = null,
    IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2? leaseAcquisition = null,
    HybridEdgeCommandJournalV2Store? journalStore = null,
    IHybridEdgeCommandDispatchWakeSignal? dispatchWakeSignal = null,
    HybridEdgeDeviceSessionTransitionCoordinator? transitionCoordinator = null,
    IHybridEdgeOfflineCapabilityLeaseRetentionGate? leaseRetentionGate = null,
    Microsoft.Extensions.Logging.ILogger<HybridEdgePosDeliveryLifecycleCommandIntakeServiceV2>? logger = null)
{
    /// <summary>
    /// Falls back to a no-op logger so every logging call below runs without a null check.
    /// </summary>
    private readonly Microsoft.Extensions.Logging.ILogger<HybridEdgePosDeliveryLifecycleCommandIntakeServiceV2> _logger =
        logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<HybridEdgePosDeliveryLifecycleCommandIntakeServiceV2>.Instance;
    /// <summary>
    /// Static, so the warning cooldown is shared by every instance in the process. Keys are
    /// stage|reason|courier strings built by WarmupUnavailable, and entries are only overwritten
    /// here.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long>
        LastWarmupWarningAt = new(StringComparer.Ordinal);
    /// <summary>
    /// A warning for the same key is logged at most once per 60000 ms of Environment.TickCount64,
    /// which is one minute.
    /// </summary>
    private const long WarmupWarningIntervalMs = 60000;

    /// <summary>
    /// Cheap checks run directly; only the core work goes through RunCommandAcceptanceAsync.
    /// </summary>
    internal Task<HybridEdgePosDeliveryLifecycleIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A descriptor with offline admission disabled is reported as a rejection with its own
        // reason, not as requires-online.
        if (!Descriptor().OfflineAdmissionEnabled)
        {
            return Task.FromResult(HybridEdgePosDeliveryLifecycleIntakeResultV2.Rejected(
                "edge_pos_delivery_lifecycle_offline_writes_disabled"));
        }

        // Every dependency is optional in the constructor. If any of these seven is missing, the
        // command is answered as requires-online at stage runtime_dependencies instead of
        // throwing.
        if (clock is null || artifactAcquisition is null || leaseAcquisition is null ||
            journalStore is null || dispatchWakeSignal is null ||
            transitionCoordinator is null || leaseRetentionGate is null)
        {
            return Task.FromResult(RequiresOnline(
                "runtime_dependencies"));
        }

        // The lambda forwards the token handed in by the coordinator, not the caller's token, to
        // the core work.
        return transitionCoordinator.RunCommandAcceptanceAsync(
            token => TryAcceptCoreAsync(
                request,
                authenticatedLease,
                token),
            cancellationToken);
    }

    /// <summary>
    /// Binds the command to the authenticated lease and its signed artifacts, holds a current
    /// delivery capability lease and journals the command without caller evidence, so the journal
    /// evaluates it against current local state in its writer transaction.
    /// </summary>
    private async Task<HybridEdgePosDeliveryLifecycleIntakeResultV2> TryAcceptCoreAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The envelope shape is checked before the payload, so an unsupported request never
        // reaches the parser.
        if (!IsSupported(request))
        {
            return HybridEdgePosDeliveryLifecycleIntakeResultV2.Rejected(
                HybridEdgePosDeliveryLifecycleIntakeResultV2.UnsupportedReason);
        }
        // TryParse also requires the envelope's entity id and base version to equal the payload's
        // order id and expected version; a mismatch is a body-invalid rejection.
        if (!HybridEdgePosDeliveryLifecycleCommandParserV2.TryParse(request, out var payload) || payload is null)
        {
            return HybridEdgePosDeliveryLifecycleIntakeResultV2.Rejected(
                HybridEdgePosDeliveryLifecycleIntakeResultV2.BodyInvalidReason);
        }

        var configuration = configurationService.GetConfiguration();
        // Configuration is read on each call after parsing, so a change to the allowed offline
        // command types applies to the next command.
        if (!configuration.HybridEdge.IsOfflineWriteCommandTypeAllowed("delivery.lifecycle"))
        {
            return HybridEdgePosDeliveryLifecycleIntakeResultV2.Rejected(
                HybridEdgePosDeliveryLifecycleIntakeResultV2.DisabledReason);
        }

        var descriptor = Descriptor();
        // Courier mode changes both the lease request and the user permissions the lease must
        // carry in HasExactLeaseBinding.
        var courier = HybridEdgePosOrderCreatePrefetchServiceV2.UsesDeliveryCourierLease(authenticatedLease);
        // stage names the last step entered; the catch blocks and RequiresOnline report it, so
        // each step sets it before doing work that can fail.
        var stage = "trusted_clock";
        // Starts empty so the finally block can zero it even when the journal step is never
        // reached.
        var canonicalPayload = Array.Empty<byte>();
        try
        {
            var now = await clock!.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            stage = "acquisition_binding";
            var factory = new HybridEdgeBundleAcquisitionRequestFactory(configurationService);
            // A session with a managed LAN binding uses the managed-LAN factory method; any other
            // session uses the plain one.
            var acquisition = authenticatedLease?.ManagedLanSessionBinding is null
                ? factory.Create(authenticatedLease!, null, now)
                : factory.CreateManagedLan(authenticatedLease, null, now);
            // A failed binding is a rejection that carries the factory's reason, not a
            // requires-online answer.
            if (!acquisition.IsCreated || acquisition.Binding is not { } binding)
            {
                return HybridEdgePosDeliveryLifecycleIntakeResultV2.Rejected(acquisition.Reason);
            }

            stage = "signed_artifacts";
            var artifacts = await artifactAcquisition!
                .AcquireAsync(binding.AcquisitionRequest, binding.NodeId, binding.UserId, descriptor, cancellationToken)
                .ConfigureAwait(false);
            // Without the signed artifacts there are no bundle pins for the command, so intake
            // falls back to online.
            if (!artifacts.IsAvailable)
            {
                return RequiresOnline(stage);
            }

            stage = "retention_scope";
            // If Create throws an ArgumentException, the filtered catch below turns it into
            // requires-online at stage retention_scope.
            var retentionKey = HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(
                binding.BusinessId,
                binding.NodeId,
                binding.DeviceId);
            // The reservation and its activation are disposed at the end of the try block. This
            // keeps the shared retention held through lease acquisition, the binding check and the
            // journal append.
            await using var reservation = await leaseRetentionGate!
                .ReserveSharedAsync(retentionKey, cancellationToken)
                .ConfigureAwait(false);
            using var activation = reservation.Activate();

            stage = "lease_request";
            // Fails when the configured device id is missing or empty, the API URL is blank, or
            // the binding's user id is not a non-empty D-format GUID.
            if (!TryCreateLeaseRequest(binding, configuration, courier, out var leaseRequest) || leaseRequest is null)
            {
                return RequiresOnline(stage);
            }

            stage = "lease_acquisition";
            var lease = await leaseAcquisition!
                .TryAcquireActiveAsync(leaseRequest, descriptor, cancellationToken)
                .ConfigureAwait(false);
            // The lease is kept only by a holder of the retention key to itself: a missing one is
            // asked for by the runtime preparation after this answer, and the command retried.
            if (lease.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
            {
                return RequiresOnline(stage, leaseKind: lease.Kind, missingRuntime: true);
            }

            stage = "lease_binding";
            // The clock is read again after the awaits above, so the lease is judged active at the
            // time of journaling rather than at the start of intake.
            var trustedNow = await clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            // Any field mismatch or an inactive lease sends the command online instead of
            // journaling it under a lease for another scope.
            if (!HasExactLeaseBinding(lease.State, binding, descriptor, trustedNow, courier))
            {
                return RequiresOnline(stage);
            }

            stage = "journal_append";
            // HasExactLeaseBinding has just returned true, which requires a non-null state.
            var state = lease.State!;
            // Canonical bytes rebuilt from the parsed payload are journaled, not the caller's raw
            // JSON. The array is zeroed in the finally block after the append.
            canonicalPayload = HybridEdgePosDeliveryLifecycleCommandParserV2.CreateCanonicalPayload(payload);
            // The lease id in D format and its fencing epoch tie the command to the lease that
            // admitted it. CreatedAtUtc is known to be set because IsSupported required it.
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
                state.LeaseId.ToString("D"),
                state.FencingEpoch,
                request.CreatedAtUtc!.Value,
                payload.OrderSyncId,
                payload.ExpectedOrderVersion,
                canonicalPayload,
                artifacts.BundlePins);
            // No caller evidence: the journal evaluates the command against current local state
            // inside its writer transaction.
            var appendResult = await journalStore!
                .AppendAsync(
                    new HybridEdgeCommandJournalV2AppendRequest(
                        command,
                        null!,
                        HybridEdgeOfflineCapabilityLeaseBinding.FromState(state),
                        request.OperationalEnvelope!),
                    cancellationToken)
                .ConfigureAwait(false);
            // A result counts as accepted only for an inserted or exact-duplicate outcome with a
            // non-empty receipt id, a positive local sequence and a 64-character result hash.
            if (appendResult is
                {
                    Outcome: HybridEdgeCommandJournalV2AppendOutcome.Inserted or HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate,
                    ReceiptId: { Length: > 0 } receiptId,
                    LocalSequence: > 0 and var localSequence,
                    DeterministicResultHash: { Length: 64 } resultSha256
                })
            {
                if (appendResult.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Inserted)
                {
                    // Only a new insert wakes the dispatcher; an exact duplicate is still answered
                    // as accepted.
                    dispatchWakeSignal!.Signal();
                }
                return HybridEdgePosDeliveryLifecycleIntakeResultV2.Accepted(receiptId, localSequence, resultSha256);
            }

            // A conflict is a rejection. Any other outcome, or an accepted outcome with incomplete
            // fields, falls back to online.
            return appendResult.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Conflict
                ? HybridEdgePosDeliveryLifecycleIntakeResultV2.Rejected(
                    HybridEdgePosDeliveryLifecycleIntakeResultV2.JournalConflictReason)
                : RequiresOnline(stage);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a result.
            throw;
        }
        catch (HybridEdgeCurrentCommandRejectedException rejected)
        {
            // The exception's RequiresOnline flag chooses between falling back online and
            // rejecting with its reason. On the online path the reason is logged only after
            // SafeKernelReason filters it.
            return rejected.RequiresOnline
                ? RequiresOnline(stage, rejected, kernelReason: rejected.Reason)
                : HybridEdgePosDeliveryLifecycleIntakeResultV2.Rejected(rejected.Reason);
        }
        catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException exception)
        {
            // Failure to hold the retention slot is a requires-online answer, not a rejection.
            return RequiresOnline(stage, exception);
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidDataException or InvalidOperationException or
            CryptographicException or JsonException or OverflowException or
            Microsoft.Data.Sqlite.SqliteException)
        {
            return RequiresOnline(stage, exception);
        }
        finally
        {
            // Runs on every exit, including early returns where the array is still empty.
            CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

    /// <summary>
    /// Runtime preparation follows intake up to the lease check but never journals, so it needs
    /// neither the journal store nor the wake signal.
    /// </summary>
    internal Task<HybridEdgePosDeliveryLifecycleRuntimeWarmupResultV2> TryWarmRuntimeAsync(
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        var descriptor = Descriptor();
        // Returns NotApplicable rather than Unavailable, so no warning is logged when offline
        // admission is off.
        if (!descriptor.OfflineAdmissionEnabled)
        {
            return Task.FromResult(
                HybridEdgePosDeliveryLifecycleRuntimeWarmupResultV2.NotApplicable);
        }

        if (clock is null || artifactAcquisition is null || leaseAcquisition is null ||
            transitionCoordinator is null || leaseRetentionGate is null)
        {
            // courier is computed here only for the throttle key and the log line.
            return Task.FromResult(WarmupUnavailable(
                "runtime_dependencies",
                courier: HybridEdgePosOrderCreatePrefetchServiceV2
                    .UsesDeliveryCourierLease(authenticatedLease)));
        }

        return TryWarmRuntimeCoreAsync(
            authenticatedLease,
            descriptor,
            cancellationToken);
    }

    private async Task<HybridEdgePosDeliveryLifecycleRuntimeWarmupResultV2>
        TryWarmRuntimeCoreAsync(
            LocalNodeDeviceLeaseValidationResult? authenticatedLease,
            HybridEdgePosCommandDescriptorV2 descriptor,
            CancellationToken cancellationToken)
    {
        // A disallowed command type also yields NotApplicable without logging.
        var configuration = configurationService.GetConfiguration();
        if (!configuration.HybridEdge.IsOfflineWriteCommandTypeAllowed(
                "delivery.lifecycle"))
        {
            return HybridEdgePosDeliveryLifecycleRuntimeWarmupResultV2
                .NotApplicable;
        }

        var courier = HybridEdgePosOrderCreatePrefetchServiceV2
            .UsesDeliveryCourierLease(authenticatedLease);
        var stage = "trusted_clock";
        try
        {
            var now = await clock!.GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
            stage = "acquisition_binding";
            var factory = new HybridEdgeBundleAcquisitionRequestFactory(
                configurationService);
            var acquisition = authenticatedLease?.ManagedLanSessionBinding is null
                ? factory.Create(authenticatedLease, null, now)
                : factory.CreateManagedLan(authenticatedLease, null, now);
            // Unlike intake, a failed binding is logged with the factory reason and reported as
            // unavailable rather than rejected.
            if (!acquisition.IsCreated || acquisition.Binding is null)
            {
                return WarmupUnavailable(
                    stage,
                    acquisition.Reason,
                    courier);
            }

            stage = "signed_artifacts";
            var bundle = await artifactAcquisition!
                .AcquireAsync(
                    acquisition.Binding.AcquisitionRequest,
                    acquisition.Binding.NodeId,
                    acquisition.Binding.UserId,
                    descriptor,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!bundle.IsAvailable)
            {
                return WarmupUnavailable(
                    stage,
                    bundle.FailureReason,
                    courier);
            }

            stage = "retention_scope";
            // The retention key is built only to validate the binding's scope. Warmup reserves
            // nothing itself; the gate is passed to AcquireForWarmupAsync instead.
            try
            {
                _ = HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(
                    acquisition.Binding.BusinessId,
                    acquisition.Binding.NodeId,
                    acquisition.Binding.DeviceId);
            }
            catch (ArgumentException)
            {
                return WarmupUnavailable(
                    stage,
                    courier: courier);
            }

            stage = "lease_request";
            if (!TryCreateLeaseRequest(
                    acquisition.Binding,
                    configuration,
                    courier,
                    out var leaseRequest))
            {
                return WarmupUnavailable(
                    stage,
                    courier: courier);
            }

            stage = "lease_acquisition";
            var leaseResult = await leaseAcquisition!
                .AcquireForWarmupAsync(
                    leaseRequest!,
                    descriptor,
                    leaseRetentionGate!,
                    cancellationToken)
                .ConfigureAwait(false);
            if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
            {
                // AuthorizationDenied is reported as NotApplicable without a warning. Other kinds
                // are logged as Kind:Reason, and that value survives SafeWarmupReason only if it
                // uses the allowed characters; a reason with a space turns the whole value into
                // none.
                return leaseResult.Kind == HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.AuthorizationDenied
                    ? HybridEdgePosDeliveryLifecycleRuntimeWarmupResultV2.NotApplicable
                    : WarmupUnavailable(
                        stage,
                        leaseResult.Kind + ":" + leaseResult.Reason,
                        courier);
            }

            stage = "lease_binding";
            var trustedNow = await clock.GetTrustedUtcNowAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            // Ready only when the acquired lease matches the binding and descriptor exactly and is
            // active at a fresh trusted time.
            return HasExactLeaseBinding(
                    leaseResult.State,
                    acquisition.Binding,
                    descriptor,
                    trustedNow,
                    courier)
                ? HybridEdgePosDeliveryLifecycleRuntimeWarmupResultV2.Ready
                : WarmupUnavailable(stage, courier: courier);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)
        {
            return WarmupUnavailable(
                stage,
                "lease_retention_unavailable",
                courier);
        }
        catch (Exception error) when (error is ArgumentException or
            InvalidDataException or InvalidOperationException or
            CryptographicException or JsonException or OverflowException)
        {
            return WarmupUnavailable(
                stage,
                "exception:" + error.GetType().Name,
                courier);
        }
    }

    /// <summary>
    /// Always returns Unavailable; only the logging is throttled.
    /// </summary>
    private HybridEdgePosDeliveryLifecycleRuntimeWarmupResultV2 WarmupUnavailable(
        string stage,
        string? reason = null,
        bool courier = false)
    {
        var safeReason = SafeWarmupReason(reason);
        // For example, stage lease_request with no reason and a courier lease gives the key
        // lease_request|none|True. A second call with that key within 60 seconds returns without
        // logging.
        var cooldownKey = stage + "|" + safeReason + "|" +
            courier.ToString();
        // TickCount64 counts milliseconds monotonically, so wall-clock changes do not shift the
        // cooldown.
        var now = Environment.TickCount64;
        // The check and the write are separate steps, so two concurrent callers may both log for
        // the same key.
        if (LastWarmupWarningAt.TryGetValue(cooldownKey, out var lastWarningAt) &&
            now - lastWarningAt < WarmupWarningIntervalMs)
        {
            return HybridEdgePosDeliveryLifecycleRuntimeWarmupResultV2.Unavailable;
        }

        LastWarmupWarningAt[cooldownKey] = now;
        _logger.LogWarning(
            "Delivery runtime preparation unavailable. Stage={Stage}, Reason={Reason}, Courier={Courier}",
            stage,
            safeReason,
            courier);
        return HybridEdgePosDeliveryLifecycleRuntimeWarmupResultV2.Unavailable;
    }

    private static string SafeWarmupReason(string? reason)
    {
        // A reason reaches the log only when it has 1 to 128 characters, all ASCII letters,
        // digits, underscore, hyphen, dot or colon. Null, empty or any other reason is logged as
        // none.
        return reason is { Length: > 0 and <= 128 } &&
                reason.All(character => character is
                        >= 'a' and <= 'z' or >= 'A' and <= 'Z'
                        or >= '0' and <= '9' or '_' or '-' or '.' or ':') ?
            reason! :
            "none";
    }

    /// <summary>
    /// Besides matching entity type, operation type and schema version 1, the request must have no
    /// branch id and a set, non-default creation time at offset zero, which lets intake dereference
    /// CreatedAtUtc.
    /// </summary>
    private static bool IsSupported(HybridEdgeOperationIntakeRequestV2 request)
    {
        return request.EntityType.Equals(
                "order",
                StringComparison.Ordinal) &&
            request.OperationType.Equals(
                "delivery.lifecycle",
                StringComparison.Ordinal) &&
            request.SchemaVersion == 1 &&
            request.BranchId is null &&
            request.CreatedAtUtc is { } created &&
            created != default &&
            created.Offset == TimeSpan.Zero;
    }

    /// <summary>
    /// Resolved from the registry on each call by command type, a number and an engine name, not
    /// cached.
    /// </summary>
    internal static HybridEdgePosCommandDescriptorV2 Descriptor()
    {
        return HybridEdgePosCommandRegistryV2.Require(
            "delivery.lifecycle",
            2,
            "pos-delivery-lifecycle-kernel-v1");
    }

    private static bool TryCreateLeaseRequest(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        Configuration configuration,
        bool deliveryCourier,
        out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest? request)
    {
        request = null;
        // The binding's user id must parse in D format, 32 hex digits in 8-4-4-4-12 groups with
        // hyphens. Braces or a string without hyphens fail.
        if (configuration.DeviceId is not { } deviceId || deviceId == Guid.Empty ||
            string.IsNullOrWhiteSpace(configuration.ApiUrl) ||
            !Guid.TryParseExact(binding.UserId, "D", out var userId) ||
            userId == Guid.Empty)
        {
            return false;
        }

        // The authority combines the configured API URL with the device token, principal lease and
        // managed LAN session id taken from the acquisition request.
        var authority =
            new HybridEdgeOfflineCapabilityLeaseCloudAuthority(
                configuration.ApiUrl,
                binding.AcquisitionRequest.DeviceToken,
                binding.DeviceId,
                binding.AcquisitionRequest.PrincipalLease,
                binding.AcquisitionRequest.ManagedLanSessionId);
        var locatorExpectation = new HybridEdgePrincipalLeaseLocatorExpectation(
            deviceId,
            binding.BusinessId,
            binding.NodeId,
            binding.DeviceId,
            userId,
            binding.RoleVersion,
            binding.PrincipalLeaseExpiresAtUtc);
        request = new(
            authority,
            locatorExpectation,
            null,
            binding.ManagedLanExpectation,
            null,
            deliveryCourier);
        return true;
    }

    private static bool HasExactLeaseBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2? lease,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor,
        DateTimeOffset trustedNow,
        bool deliveryCourier)
    {
        // User ids are compared as strings against the lowercase D format that Guid.ToString
        // produces, so the binding's user id must be in that exact form. For courier sessions the
        // lease must also carry the courier lease's required user permissions; otherwise default
        // is passed.
        return lease is { } &&
            lease.BusinessId == binding.BusinessId &&
            lease.BranchId is null &&
            lease.NodeId == binding.NodeId &&
            lease.LocalDeviceId == binding.DeviceId &&
            lease.UserId.ToString("D") == binding.UserId &&
            lease.UserScopeSha256 == binding.UserScopeSha256 &&
            lease.RoleVersion == binding.RoleVersion &&
            lease.CommandType == descriptor.CommandType &&
            lease.CommandContractVersion == descriptor.CommandContractVersion &&
            lease.EngineVersion == descriptor.EngineVersion &&
            lease.ScopeKey == descriptor.OfflineLeaseScopeKey &&
            lease.Capability == descriptor.RequiredCapability &&
            lease.Permission == descriptor.RequiredLeasePermission &&
            HybridEdgeOfflineCapabilityLeaseBindingGuardsV2
                .MatchesDescriptorAndUserPermissions(
                    lease,
                    descriptor,
                    deliveryCourier
                        ? HybridEdgePosDeliveryCourierLeaseV1
                            .RequiredUserPermissions
                        : default) &&
            HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(
                lease,
                trustedNow);
    }

    /// <summary>
    /// Each requires-online answer logs without throttling and returns one fixed reason. Stage,
    /// lease kind, kernel reason and exception details appear only in the log.
    /// </summary>
    private HybridEdgePosDeliveryLifecycleIntakeResultV2 RequiresOnline(
        string stage,
        Exception? exception = null,
        HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind? leaseKind = null,
        DraviLin.PosKernel.PosDeliveryLifecycleDisposition? kernelDisposition = null,
        string? kernelReason = null,
        bool missingRuntime = false)
    {
        _logger.LogWarning(
            "Delivery local intake unavailable. Stage={Stage}, LeaseResultKind={LeaseResultKind}, KernelDisposition={KernelDisposition}, KernelReason={KernelReason}, ExceptionType={ExceptionType}, BaseExceptionType={BaseExceptionType}, BaseExceptionSite={BaseExceptionSite}",
            stage,
            leaseKind,
            kernelDisposition,
            SafeKernelReason(kernelReason),
            exception?.GetType().Name,
            exception?.GetBaseException().GetType().Name,
            SafeBaseExceptionSite(exception));
        // with sets MissingRuntime on a copy of the result; in this class only the lease
        // acquisition failure passes true.
        return HybridEdgePosDeliveryLifecycleIntakeResultV2.RequiresOnline(
            RuntimeUnavailableReason()) with
        { MissingRuntime = missingRuntime };
    }

    private static string? SafeKernelReason(string? reason)
    {
        // Stricter than SafeWarmupReason: only lowercase letters, digits, underscore and hyphen,
        // up to 96 characters. Anything else is logged as null.
        return reason is { Length: > 0 and <= 96 } &&
                reason.All(character => character is
                    >= 'a' and <= 'z' or
                    >= '0' and <= '9' or
                    '_' or '-') ?
            reason :
            null;
    }

    private static string? SafeBaseExceptionSite(Exception? exception)
    {
        if (exception is null)
        {
            return null;
        }

        try
        {
            // Reports the first frame in a DraviLin namespace of the innermost exception, without
            // file info; any failure while reading the trace yields null.
            var frames = new System.Diagnostics.StackTrace(
                    exception.GetBaseException(),
                    false)
                .GetFrames();
            // Takes the first frame whose declaring type's namespace starts with DraviLin. and
            // formats it as TypeName.MethodName.
            var method = frames?.Select(frame => frame.GetMethod()).FirstOrDefault(
                static candidate => candidate?.DeclaringType?.Namespace?.StartsWith(
                    "DraviLin.",
                    StringComparison.Ordinal) == true);
            var value = method is null
                ? null
                : method.DeclaringType?.Name + "." + method.Name;
            // Values over 256 characters are dropped, not truncated.
            return value is { Length: > 0 and <= 256 } ? value : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every requires-online result from this class carries this single reason.
    /// </summary>
    private static string RuntimeUnavailableReason()
    {
        return "edge_pos_delivery_kernel_requires_online";
    }
}

/*
 * Admits offline cash-movement commands for a cash shift into the command journal, maps each
 * intake result to an HTTP status, and parses the request body. A request first passes cheap
 * checks: the command type must be enabled, the request shape must match, and the body must parse
 * and agree with the request identity. Only then does the core path run inside the transition
 * coordinator. That path re-parses the payload and checks the device lease at a trusted time. It
 * then builds an acquisition binding, acquires pinned artifacts and, under a retention
 * reservation, a capability lease before appending the typed command. Plaintext payload buffers
 * are zeroed on every exit.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Admits cash-shift cash movement commands into the command journal.
/// </summary>
internal sealed partial class HybridEdgePosCashMovementCommandIntakeServiceV2(
    ConfigurationService configurationService,
    IHybridEdgeBundleClockHighWater clock,
    IHybridEdgePosCashShiftArtifactAcquisitionServiceV2 artifactAcquisition,
    IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 leaseAcquisition,
    HybridEdgeCommandJournalV2Store journalStore,
    IHybridEdgeCommandDispatchWakeSignal dispatchWakeSignal,
    HybridEdgeDeviceSessionTransitionCoordinator transitionCoordinator,
    IHybridEdgeOfflineCapabilityLeaseRetentionGate leaseRetentionGate,
    Microsoft.Extensions.Logging.ILogger<HybridEdgePosCashMovementCommandIntakeServiceV2>? logger = null)
{
    /// <summary>
    /// Falls back to the null logger so the logging call in the core path never needs a null check.
    /// </summary>
    private readonly Microsoft.Extensions.Logging.ILogger<HybridEdgePosCashMovementCommandIntakeServiceV2> _logger =
        logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<HybridEdgePosCashMovementCommandIntakeServiceV2>.Instance;
    /// <summary>
    /// Returns rejections as completed tasks without entering the coordinator, and throws rather
    /// than rejects when the request is null.
    /// </summary>
    internal Task<HybridEdgePosCashMovementIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var descriptor = Descriptor();
        // Both switches must allow the command: the descriptor's own offline flag and the
        // configured allowlist for this command type.
        if (!descriptor.OfflineAdmissionEnabled ||
            !configurationService.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed(descriptor.CommandType))
        {
            return Task.FromResult(HybridEdgePosCashMovementIntakeResultV2.Rejected(
                "edge_pos_cash_movement_offline_writes_disabled"));
        }
        // Matches short-circuits the parse when the shape is wrong. The reason then re-tests
        // Matches: a matching shape with a bad body gives body_invalid, and anything else gives
        // operation_unsupported. The parsed payload is discarded here because the core path parses
        // again.
        if (!Matches(request) || !HybridEdgePosCashMovementCommandParserV1.TryParse(request, out var payload))
        {
            return Task.FromResult(HybridEdgePosCashMovementIntakeResultV2.Rejected(
                Matches(request) ? "edge_pos_cash_movement_body_invalid" : "edge_pos_cash_movement_operation_unsupported"));
        }
        // The core path runs under the coordinator and uses the token the coordinator passes in,
        // not the caller's token directly.
        return transitionCoordinator.RunCommandAcceptanceAsync<HybridEdgePosCashMovementIntakeResultV2>(
            token => TryAcceptCoreAsync(request, authenticatedLease, token),
            cancellationToken);
    }
    private async Task<HybridEdgePosCashMovementIntakeResultV2> TryAcceptCoreAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        // Buffers start as empty arrays so the finally block can zero all three even when an early
        // step throws.
        var payloadBytes = Array.Empty<byte>();
        var canonicalPayloadBytes = Array.Empty<byte>();
        var commandPayloadBytes = Array.Empty<byte>();
        try
        {
            // The payload is parsed from its canonical form, so the identity checks below and the
            // command bytes come from the canonical JSON and not from the raw text.
            payloadBytes = System.Text.Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            canonicalPayloadBytes = CanonicalJsonV1.CanonicalizeToUtf8(payloadBytes);
            var payload = HybridEdgePosCashMovementPayloadV1.Parse(canonicalPayloadBytes);
            // This is the same identity binding as in TryParse. With NumberStyles.None, a base
            // version of "7" parses to 7 and must equal the expected shift version, while "+7", "
            // 7" or "-1" fail and are rejected.
            if (request.OperationId != payload.SourceOperationId ||
                request.EntityId != payload.CashShiftStableSyncId ||
                !long.TryParse(request.BaseVersion, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var requestVersion) ||
                requestVersion != payload.ExpectedCashShiftVersion)
            {
                return Reject("edge_pos_cash_movement_body_invalid");
            }
            var configuration = configurationService.GetConfiguration();
            var descriptor = Descriptor();
            // One trusted time is read and used for the device-lease expiry check, the acquisition
            // binding and the capability-lease activity check, so all are judged at one instant.
            var trustedStart = await clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            // The device lease must be valid and unexpired at the trusted time (expiry equal to
            // now counts as expired).
            if (authenticatedLease is not { IsValid: true, LeaseExpiresAtUtc: { } leaseExpiresAtUtc } ||
                trustedStart >= leaseExpiresAtUtc)
            {
                return Reject("edge_pos_cash_movement_admission_unavailable");
            }
            // The acquisition request is built from the authenticated lease itself, so its binding
            // fields are the lease's.
            var factory = new HybridEdgeBundleAcquisitionRequestFactory(configurationService);
            // A lease that carries a managed-LAN session binding takes the managed-LAN factory
            // path; any other lease takes the plain path.
            var created = authenticatedLease.ManagedLanSessionBinding is null
                ? factory.Create(authenticatedLease, null, trustedStart)
                : factory.CreateManagedLan(authenticatedLease, null, trustedStart);
            // Creation must succeed and yield a binding; otherwise the binding-rejected reason is
            // returned.
            if (!created.IsCreated || created.Binding is not { } binding)
            {
                return Reject(HybridEdgePosCashMovementIntakeResultV2.BindingRejectedReason);
            }
            // The lease request can only be built from configuration with a device id and API URL
            // and from a binding whose user id is a non-empty GUID.
            if (!TryCreateLeaseRequest(binding, configuration, out var leaseRequest) || leaseRequest is null)
            {
                return Reject("edge_pos_cash_movement_admission_unavailable");
            }
            var artifactResult = await artifactAcquisition
                .AcquireAsync(binding.AcquisitionRequest, binding.NodeId, binding.UserId, descriptor, cancellationToken)
                .ConfigureAwait(false);
            // Pinned bundle types must equal the descriptor's required types in count and order
            // under ordinal comparison, so required [A, B] with pins [B, A] is refused.
            if (!artifactResult.IsAvailable ||
                !artifactResult.BundlePins.Select(static pin => pin.BundleType)
                    .SequenceEqual(descriptor.RequiredBundleTypes, StringComparer.Ordinal))
            {
                // A missing artifact is reported as unavailable; one that failed its integrity
                // or request checks counts as rejected.
                return artifactResult.Reason == HybridEdgePosCashShiftArtifactAcquisitionResultV2.ArtifactUnavailableReason
                    ? Reject(HybridEdgePosCashMovementIntakeResultV2.ArtifactUnavailableReason)
                    : Reject("edge_pos_cash_movement_artifact_rejected");
            }
            // Retention is held across lease acquisition, kernel evaluation and the journal write,
            // and released when this scope ends.
            IHybridEdgeOfflineCapabilityLeaseRetentionReservation retention;
            // Reserving retention can fail in two ways that are handled separately: cancellation
            // propagates, and an unavailable gate means the command needs the online path.
            try
            {
                retention = await leaseRetentionGate.ReserveSharedAsync(
                    HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(
                        binding.BusinessId, binding.NodeId, binding.DeviceId),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Rethrown instead of rejected. The outer filter lets it escape when this method's
                // token is cancelled.
                throw;
            }
            catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)
            {
                return Reject(HybridEdgePosCashMovementIntakeResultV2.RequiresOnlineReason);
            }
            // The await using disposes the reservation on every return inside the block, including
            // lease and journal rejections.
            await using (retention)
            {
                // The activation ends at the close of this block, before the reservation itself is
                // disposed.
                using var activation = retention.Activate();
                // An already active lease is tried first, and a full acquisition runs only when
                // that attempt does not report Acquired.
                var leaseResult = await leaseAcquisition
                    .TryAcquireActiveAsync(leaseRequest, descriptor, cancellationToken)
                    .ConfigureAwait(false);
                if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
                {
                    leaseResult = await leaseAcquisition.AcquireAsync(leaseRequest, descriptor, cancellationToken)
                        .ConfigureAwait(false);
                }
                // A lease must match the binding and descriptor exactly and be active at the
                // trusted time.
                var trustedNow = await clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
                // Beyond an Acquired kind, the state must be present and pass the exact binding
                // check at the second trusted read, taken after the acquisition awaits.
                if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired ||
                    leaseResult.State is not { } lease ||
                    !HasExactLeaseBinding(lease, binding, descriptor, trustedNow))
                {
                    return Reject(HybridEdgePosCashMovementIntakeResultV2.LeaseRejectedReason);
                }
                // Kept in the outer variable so the finally block zeroes these bytes too.
                commandPayloadBytes = HybridEdgePosCashMovementCommandParserV1.CreateCanonicalPayload(payload);
                // The branch is null, matching the lease's required null branch. CreatedAtUtc has
                // a value here because Matches required a non-default timestamp, and the lease id
                // is written in hyphenated "D" form.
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
                    commandPayloadBytes,
                    artifactResult.BundlePins);
                // A caller without an envelope gets the paired local operational envelope built
                // from the exact request, as a cash-shift command does.
                var envelope = request.OperationalEnvelope ?? await HybridEdgePosCashShiftLifecycleCommandIntakeServiceV2
                    .TryCreateBranchAuthorityBootstrapEnvelopeAsync(request, command, cancellationToken)
                    .ConfigureAwait(false);
                // When neither the request nor the bootstrap helper yields an envelope, the
                // command is refused as an invalid body.
                if (envelope is null)
                {
                    return Reject(HybridEdgePosCashMovementIntakeResultV2.BodyInvalidReason);
                }

                // No caller evidence: the journal evaluates the movement against the current cash
                // state inside its writer transaction; a kernel refusal arrives as
                // HybridEdgeCurrentCommandRejectedException.
                HybridEdgeCommandJournalV2AppendResult append;
                try
                {
                    append = await journalStore.AppendAsync(
                            new HybridEdgeCommandJournalV2AppendRequest(
                                command,
                                null!,
                                HybridEdgeOfflineCapabilityLeaseBinding.FromState(lease),
                                envelope),
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (HybridEdgeCurrentCommandRejectedException rejected)
                {
                    // The kernel's own reason is returned when the exception carries one;
                    // otherwise the generic kernel-rejected reason is used.
                    return Reject(rejected.Reason ?? HybridEdgePosCashMovementIntakeResultV2.KernelRejectedReason);
                }
                // The outcome is logged for every append that returns, before deciding whether it
                // counts as acceptance.
                _logger.LogInformation(
                    "HYBRID_EDGE_POS_COMMAND_ADMITTED surface=cash-movement command={Command} outcome={Outcome}",
                    descriptor.CommandType, append.Outcome);
                // Replay counts as success alongside an insert, so a resubmitted operation reads
                // back its stored receipt.
                if (append is
                    {
                        // Beyond the outcome, acceptance needs a non-empty receipt id and a
                        // positive local sequence. An Inserted result with sequence 0 falls
                        // through to journal_failed.
                        Outcome: HybridEdgeCommandJournalV2AppendOutcome.Inserted or HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate,
                        ReceiptId: { Length: > 0 } receiptId,
                        LocalSequence: > 0 and var localSequence
                    })
                {
                    // Only a fresh insert wakes the dispatcher; an exact duplicate returns its
                    // receipt without signalling.
                    if (append.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Inserted)
                    {
                        dispatchWakeSignal.Signal();
                    }
                    return HybridEdgePosCashMovementIntakeResultV2.Accepted(
                        receiptId, localSequence, append.DeterministicResultHash);
                }
                // A Conflict outcome has its own reason; every other non-accepted outcome is
                // reported as a journal failure.
                return append.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Conflict
                    ? Reject(HybridEdgePosCashMovementIntakeResultV2.JournalConflictReason)
                    : Reject("edge_pos_cash_movement_journal_failed");
            }
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Any other exception becomes admission_unavailable while the token is not cancelled;
            // once it is cancelled, the exception propagates.
            return Reject("edge_pos_cash_movement_admission_unavailable");
        }
        finally
        {
            // Runs on every exit, so plaintext payload bytes do not outlive the call, whether it
            // accepts, rejects or throws.
            CryptographicOperations.ZeroMemory(payloadBytes);
            CryptographicOperations.ZeroMemory(canonicalPayloadBytes);
            CryptographicOperations.ZeroMemory(commandPayloadBytes);
        }
    }
    /// <summary>
    /// Accepts only schema version 1 cash-movement creations on a cash shift with no branch and a
    /// non-default UTC timestamp. A timestamp with a +02:00 offset fails even when it names the
    /// same instant.
    /// </summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request) => request is
    {
        EntityType: "cash-shift",
        OperationType: "cash-movement.created",
        SchemaVersion: 1,
        BranchId: null,
        CreatedAtUtc:
        {
            Offset: var offset
        } createdAtUtc
    } && createdAtUtc != default && offset == TimeSpan.Zero;
    /// <summary>
    /// The descriptor is looked up by operation type, contract version 1 and engine name; it
    /// supplies the command type, lease scope and required bundle types used throughout.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 Descriptor() =>
        HybridEdgePosCommandRegistryV2.Require("cash-movement.created", 1, "pos-cash-movement-kernel-v1");
    /// <summary>
    /// Accepted maps to null, meaning no rejection reason. Any disposition other than Accepted or
    /// RequiresOnline maps to the generic kernel-rejected reason.
    /// </summary>
    internal static string? MapKernelDisposition(PosCashMovementDisposition disposition) => disposition switch
    {
        PosCashMovementDisposition.Accepted => null,
        PosCashMovementDisposition.RequiresOnline => "edge_pos_cash_movement_requires_online",
        _ => "edge_pos_cash_movement_kernel_rejected",
    };
    private static bool TryCreateLeaseRequest(HybridEdgeBundleAcquisitionAuthorityBinding binding,
        Configuration configuration, out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest? request)
    {
        request = null;
        // Fails without building anything when the configured device id is missing or empty, the
        // API URL is blank, or the binding's user id is not a non-empty GUID in "D" format.
        if (configuration.DeviceId is not { } configuredDevice || configuredDevice == Guid.Empty ||
            string.IsNullOrWhiteSpace(configuration.ApiUrl) || !Guid.TryParseExact(binding.UserId, "D", out var userId) ||
            userId == Guid.Empty) return false;
        // The cloud authority pairs the configured API URL with the binding's device token,
        // principal lease and managed-LAN session. The locator expectation pins the configured
        // device and the binding's identity, role version and principal-lease expiry.
        request = new HybridEdgeOfflineCapabilityLeaseAcquisitionRequest(new HybridEdgeOfflineCapabilityLeaseCloudAuthority(
            configuration.ApiUrl,
            binding.AcquisitionRequest.DeviceToken,
            binding.DeviceId,
            binding.AcquisitionRequest.PrincipalLease,
            binding.AcquisitionRequest.ManagedLanSessionId),
            new HybridEdgePrincipalLeaseLocatorExpectation(configuredDevice, binding.BusinessId, binding.NodeId,
                binding.DeviceId, userId, binding.RoleVersion, binding.PrincipalLeaseExpiresAtUtc), null,
            binding.ManagedLanExpectation);
        return true;
    }
    /// <summary>
    /// Every identity field of the lease must equal the binding, and every contract field must
    /// equal the descriptor. The user id is compared as a "D"-format string, the branch must be
    /// null, and the lease must also pass the permission guard and be active at the trusted time.
    /// </summary>
    private static bool HasExactLeaseBinding(HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeBundleAcquisitionAuthorityBinding binding, HybridEdgePosCommandDescriptorV2 descriptor,
        DateTimeOffset trustedNow) =>
        lease is not null &&
        lease.BusinessId == binding.BusinessId && lease.BranchId is null && lease.NodeId == binding.NodeId &&
        lease.LocalDeviceId == binding.DeviceId && lease.UserId.ToString("D") == binding.UserId &&
        lease.UserScopeSha256 == binding.UserScopeSha256 && lease.RoleVersion == binding.RoleVersion &&
        lease.CommandType == descriptor.CommandType && lease.CommandContractVersion == descriptor.CommandContractVersion &&
        lease.EngineVersion == descriptor.EngineVersion && lease.ScopeKey == descriptor.OfflineLeaseScopeKey &&
        lease.Capability == descriptor.RequiredCapability && lease.Permission == descriptor.RequiredLeasePermission &&
        HybridEdgeOfflineCapabilityLeaseBindingGuardsV2.MatchesDescriptorAndUserPermissions(
            lease, descriptor, default(ImmutableArray<string>)) &&
        HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(lease, trustedNow);
    /// <summary>
    /// Wraps the result factory so every rejection in the service goes through one call.
    /// </summary>
    private static HybridEdgePosCashMovementIntakeResultV2 Reject(string reason) => HybridEdgePosCashMovementIntakeResultV2.Rejected(reason);
}

/// <summary>
/// Maps a cash movement intake result to an HTTP status code and reason phrase.
/// </summary>
internal static class HybridEdgePosCashMovementHostAdapterV2
{
    /// <summary>
    /// Delegates to the service's shape test so the host and the service accept exactly the same
    /// requests.
    /// </summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request)
        => HybridEdgePosCashMovementCommandIntakeServiceV2.Matches(request);

    /// <summary>
    /// Arms are tried in order: acceptance first, then a RequiresOnline kind regardless of reason,
    /// then specific reasons. Any other reason, such as journal_failed or offline_writes_disabled,
    /// yields 503.
    /// </summary>
    internal static (int StatusCode, string ReasonPhrase) Resolve(HybridEdgePosCashMovementIntakeResultV2 result)
        => result switch
        {
            { IsAccepted: true } => (202, "Accepted"),
            { Kind: HybridEdgePosCashMovementIntakeResultKindV2.RequiresOnline } => (
                422, "Unprocessable Entity"),
            { Reason: "edge_pos_cash_movement_body_invalid" } => (
                400, "Bad Request"),
            { Reason: "edge_pos_cash_movement_acquisition_binding_rejected" or
                        "edge_pos_cash_movement_capability_lease_rejected" } => (
                403, "Forbidden"),
            { Reason: "edge_pos_cash_movement_kernel_rejected" or
                        "edge_pos_cash_movement_journal_conflict" } => (
                409, "Conflict"),
            _ => (503, "Service Unavailable"),
        };
}

/// <summary>Parses the cash movement body and binds it to the operation identity.</summary>
internal static class HybridEdgePosCashMovementCommandParserV1
{
    /// <summary>
    /// Canonicalizes and parses the body, then binds it to the request's operation id, entity id
    /// and base version. Only the listed exception types turn into false; any other exception
    /// propagates to the caller.
    /// </summary>
    internal static bool TryParse(HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosCashMovementPayloadV1? payload)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cleared first so every failing path leaves the out value null.
        payload = null;
        var payloadBytes = Array.Empty<byte>();
        var canonicalPayloadBytes = Array.Empty<byte>();
        try
        {
            payloadBytes = System.Text.Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            canonicalPayloadBytes = CanonicalJsonV1.CanonicalizeToUtf8(payloadBytes);
            var parsed = HybridEdgePosCashMovementPayloadV1.Parse(canonicalPayloadBytes);
            if (request.OperationId != parsed.SourceOperationId ||
                request.EntityId != parsed.CashShiftStableSyncId ||
                !long.TryParse(request.BaseVersion, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var requestVersion) ||
                requestVersion != parsed.ExpectedCashShiftVersion) return false;
            // Set only after every identity check has passed.
            payload = parsed;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException or
                                     FormatException or OverflowException or System.Text.Json.JsonException) { return false; }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
            CryptographicOperations.ZeroMemory(canonicalPayloadBytes);
        }
    }

    /// <summary>
    /// Throws on a null payload before delegating to the payload's own canonical serializer.
    /// </summary>
    internal static byte[] CreateCanonicalPayload(HybridEdgePosCashMovementPayloadV1 payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return payload.CreateCanonicalPayload();
    }
}

/// <summary>Kernel evidence together with the typed kernel output.</summary>
internal sealed record HybridEdgePosCashMovementExactEvaluationV2(
    HybridEdgeCommandKernelEvidenceV2 Evidence,
    PosCashMovementResult KernelResult);

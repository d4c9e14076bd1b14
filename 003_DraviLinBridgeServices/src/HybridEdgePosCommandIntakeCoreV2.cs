using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Bridge.Services;
using DraviLin.PosKernel.Printing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgePosCommandIntakeCoreV2 : IHybridEdgePosCommandIntakeCoreV2
{
    private IHybridEdgePosOrderCreatePrefetchServiceV2? _capabilityPrefetch;
    private const double AcceptedTimingLogThresholdMilliseconds = 500;
    private readonly ConfigurationService _configurationService; private readonly IHybridEdgeBundleClockHighWater _clock; private readonly IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 _leaseAcquisition;
    private readonly HybridEdgeCommandJournalV2Store _journalStore; private readonly IHybridEdgeCommandDispatchWakeSignal _dispatchWakeSignal; private readonly HybridEdgeDeviceSessionTransitionCoordinator _sessionTransitionCoordinator;
    private readonly IHybridEdgeOfflineCapabilityLeaseRetentionGate _leaseRetentionGate; internal const string PrintPreparationUnavailableMessage = "Hybrid Edge local print preparation unavailable.";
    private readonly ILogger<HybridEdgePosCommandIntakeCoreV2> _logger;
    private readonly HybridEdgeOperationBoundPrintAuthorityAcquisitionV1? _printAuthorityAcquisition;
    private readonly IHybridEdgeLocalOperationBoundPrintAuthorityResolverV1? _fullOfflineShiftPrintAuthorityResolver;

    /// <summary>
    /// The print authority acquisition is built only when a bundle acquisition is supplied. The
    /// capability prefetch and the shift print resolver may stay null.
    /// </summary>
    public HybridEdgePosCommandIntakeCoreV2(ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater clock, IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 leaseAcquisition,
        HybridEdgeCommandJournalV2Store journalStore, IHybridEdgeCommandDispatchWakeSignal dispatchWakeSignal,
        HybridEdgeDeviceSessionTransitionCoordinator sessionTransitionCoordinator,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate leaseRetentionGate,
        ILogger<HybridEdgePosCommandIntakeCoreV2>? logger = null,
        ILocalNodeEdgeBundleAcquisition? printAuthorityBundleAcquisition = null,
        IHybridEdgeLocalOperationBoundPrintAuthorityResolverV1? fullOfflineShiftPrintAuthorityResolver = null,
        IHybridEdgePosOrderCreatePrefetchServiceV2? capabilityPrefetch = null) { _capabilityPrefetch = capabilityPrefetch; _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService)); _clock = clock ?? throw new ArgumentNullException(nameof(clock)); _leaseAcquisition = leaseAcquisition ?? throw new ArgumentNullException(nameof(leaseAcquisition)); _journalStore = journalStore ?? throw new ArgumentNullException(nameof(journalStore)); _dispatchWakeSignal = dispatchWakeSignal ?? throw new ArgumentNullException(nameof(dispatchWakeSignal)); _sessionTransitionCoordinator = sessionTransitionCoordinator ?? throw new ArgumentNullException(nameof(sessionTransitionCoordinator)); _leaseRetentionGate = leaseRetentionGate ?? throw new ArgumentNullException(nameof(leaseRetentionGate)); _logger = logger ?? NullLogger<HybridEdgePosCommandIntakeCoreV2>.Instance; _printAuthorityAcquisition = printAuthorityBundleAcquisition is null ? null : new HybridEdgeOperationBoundPrintAuthorityAcquisitionV1(printAuthorityBundleAcquisition); _fullOfflineShiftPrintAuthorityResolver = fullOfflineShiftPrintAuthorityResolver; }

    public Task<HybridEdgePosCommandIntakeCoreResultV2> TryAcceptAsync(HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease, IHybridEdgePosCommandAdmissionStrategyV2 strategy,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request); ArgumentNullException.ThrowIfNull(strategy);
        // The timestamp is taken before the coordinator runs, so the logged total includes time
        // spent waiting for the session coordinator.
        long acceptanceStartedTimestamp = Stopwatch.GetTimestamp();
        return _sessionTransitionCoordinator.RunCommandAcceptanceAsync(
            token => TryAcceptCoreAsync(request, authenticatedLease, strategy, acceptanceStartedTimestamp, token),
            cancellationToken);
    }

    /// <summary>
    /// Print intents attach only when the plan has some. Optional intents attach only for command
    /// types listed in ProofCommandTypes.
    /// </summary>
    internal static bool AttachesPrintSideEffect(HybridEdgePosCommandRuntimePlanV2 plan, string commandType) =>
        !plan.PrintIntents.IsDefaultOrEmpty &&
        (!plan.PrintIntentsOptional || HybridEdgeOperationBoundPrintIntentSideEffectV1.ProofCommandTypes.Contains(commandType));

    private static bool TryCreateLeaseRequest(HybridEdgeBundleAcquisitionAuthorityBinding binding,
        Configuration configuration, string sourceOperationId,
        HybridEdgePosCommandDescriptorV2 descriptor, HybridEdgePosCommandRuntimePlanV2 plan,
        out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest? request)
    {
        request = null;
        // Preconditions: the device id must be set and non-empty, the API URL must be non-blank,
        // and the binding user id must be a non-empty GUID in "D" format. Otherwise the method
        // returns false with request left null.
        if (configuration.DeviceId is not { } deviceId || deviceId == Guid.Empty ||
            string.IsNullOrWhiteSpace(configuration.ApiUrl) ||
            !Guid.TryParseExact(binding.UserId, "D", out Guid userId) || userId == Guid.Empty)
            return false;
        try
        {
            HybridEdgeOfflineCapabilityLeaseCommandEvidenceV2? commandEvidence = null;
            // Only order-table descriptors need command evidence. If that evidence cannot be
            // built, no lease request is made. Other descriptors send null evidence.
            if (HybridEdgeOfflineCapabilityLeaseOrderTableEvidenceV2.IsOrderTableDescriptor(descriptor) &&
                !HybridEdgeOfflineCapabilityLeaseOrderTableEvidenceV2.TryCreateCommandEvidence(sourceOperationId,
                    descriptor, plan, binding, out commandEvidence))
                return false;
            request = new HybridEdgeOfflineCapabilityLeaseAcquisitionRequest(
                new HybridEdgeOfflineCapabilityLeaseCloudAuthority(configuration.ApiUrl, binding.AcquisitionRequest.DeviceToken,
                    binding.DeviceId, binding.AcquisitionRequest.PrincipalLease,
                    binding.AcquisitionRequest.ManagedLanSessionId),
                new HybridEdgePrincipalLeaseLocatorExpectation(deviceId, binding.BusinessId, binding.NodeId,
                    binding.DeviceId, userId, binding.RoleVersion, binding.PrincipalLeaseExpiresAtUtc), commandEvidence,
                binding.ManagedLanExpectation);
            return true;
        }
        catch (ArgumentException) { return false; }
    }

    private static HybridEdgePosCommandRuntimePlanV2 CreateAcceptedReplayPlan(
        HybridEdgeCommandJournalV2AcceptedReplayCandidate candidate)
    {
        HybridEdgeTypedPosCommandV2 command = candidate.Command;
        // The candidate must carry an expected aggregate version. If it is null, Value throws
        // InvalidOperationException.
        return new(command.BusinessId, command.NodeId, command.DeviceId, command.UserId, command.UserScopeSha256,
            command.RoleVersion, command.AggregateId, command.ExpectedAggregateVersion!.Value,
            command.GetCanonicalPayloadJsonUtf8(), candidate.KernelEvidence.KernelCanonicalInputHash,
            candidate.KernelEvidence.DeterministicResultHash, command.BundlePins);
    }

    private async ValueTask<DateTimeOffset?> TryGetStrictTrustedUtcNowAsync(CancellationToken cancellationToken)
    {
        try
        {
            DateTimeOffset now = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            // A clock value that is not strict UTC is treated like a clock failure and yields
            // null. Cancellation still propagates to the caller.
            return HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(now) ? now : null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return null; }
    }

    private Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> TryAcquireLocalLeaseAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request, HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgePosCommandRuntimePlanV2 plan, CancellationToken cancellationToken)
    {
        // Low-stock and inventory lifecycle leases are acquired per payload action. A payload that
        // cannot be parsed becomes a rejected result instead of an exception.
        if (descriptor.CommandType == "low-stock.acknowledgement")
        {
            try
            {
                HybridEdgePosLowStockAcknowledgementPayloadV1 payload =
                    HybridEdgePosLowStockAcknowledgementPayloadV1.Parse(plan.CanonicalPayload);
                return _leaseAcquisition.TryAcquireActiveLowStockAcknowledgementAsync(request, payload.Action, cancellationToken);
            }
            catch (InvalidDataException)
            {
                return Task.FromResult(HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Rejected(
                    "offline_capability_lease_v2_request_invalid"));
            }
        }
        if (descriptor.CommandType == "inventory.order-stock-lifecycle")
        {
            try
            {
                HybridEdgePosInventoryOrderLifecyclePayloadV2 payload =
                    HybridEdgePosInventoryOrderLifecyclePayloadV2.Parse(plan.CanonicalPayload);
                return _leaseAcquisition.TryAcquireActiveInventoryOrderLifecycleAsync(request, payload.Action, cancellationToken);
            }
            catch (InvalidDataException)
            {
                return Task.FromResult(HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Rejected(
                    "offline_capability_lease_v2_request_invalid"));
            }
        }
        // All other command types acquire a lease keyed by descriptor alone.
        return _leaseAcquisition.TryAcquireActiveAsync(request, descriptor, cancellationToken);
    }

    private static bool HasExactLeaseBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2? lease,
        HybridEdgePosCommandRuntimePlanV2 plan,
        HybridEdgePosCommandDescriptorV2 descriptor,
        out string mismatchReason)
    {
        mismatchReason = "none";
        // Reason precedence: a missing lease is reported before an unparsable plan user id. State
        // validation runs only after both checks pass.
        if (lease is null || !Guid.TryParseExact(plan.UserId, "D", out Guid userId))
        {
            mismatchReason = lease is null ? "lease_missing" : "user_id_invalid";
            return false;
        }

        try
        {
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease);
        }
        catch (ArgumentException)
        {
            mismatchReason = "lease_state_invalid";
            return false;
        }

        // A lease bound to a branch never matches. All string comparisons are ordinal, so casing
        // differences count as mismatches.
        bool matches = lease.BusinessId == plan.BusinessId
            && !lease.BranchId.HasValue
            && lease.UserId == userId
            && lease.RoleVersion == plan.RoleVersion
            && lease.CommandContractVersion == descriptor.CommandContractVersion
            && string.Equals(lease.CommandType, descriptor.CommandType, StringComparison.Ordinal)
            && string.Equals(lease.EngineVersion, descriptor.EngineVersion, StringComparison.Ordinal)
            && string.Equals(lease.NodeId, plan.NodeId, StringComparison.Ordinal)
            && string.Equals(lease.LocalDeviceId, plan.DeviceId, StringComparison.Ordinal)
            && string.Equals(lease.UserScopeSha256, plan.UserScopeSha256, StringComparison.Ordinal)
            && string.Equals(lease.ScopeKey, descriptor.OfflineLeaseScopeKey, StringComparison.Ordinal)
            && string.Equals(lease.Capability, descriptor.RequiredCapability, StringComparison.Ordinal)
            && string.Equals(lease.Permission, descriptor.RequiredLeasePermission, StringComparison.Ordinal)
            && HasExactRequiredUserPermissionBinding(lease, descriptor, plan);
        if (!matches) mismatchReason = "lease_scope_mismatch";
        return matches;
    }

    private static bool HasExactRequiredUserPermissionBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgePosCommandRuntimePlanV2 plan)
    {
        try
        {
            ImmutableArray<string> expectedPermissions;
            string expectedSha256;
            // Inventory lifecycle and low-stock commands derive their required permissions from
            // the payload action. Every other command takes them from the descriptor.
            if (string.Equals(descriptor.CommandType,
                "inventory.order-stock-lifecycle", StringComparison.Ordinal))
            {
                HybridEdgePosInventoryOrderLifecycleLeaseBindingV2 binding =
                    HybridEdgePosInventoryOrderLifecycleLeaseBindingV2.Require(
                        HybridEdgePosInventoryOrderLifecyclePayloadV2.Parse(plan.CanonicalPayload).Action);
                expectedPermissions = binding.RequiredUserPermissions;
                expectedSha256 = binding.RequiredUserPermissionsSha256;
            }
            else if (string.Equals(descriptor.CommandType, "low-stock.acknowledgement",
                StringComparison.Ordinal))
            {
                HybridEdgePosLowStockAcknowledgementLeaseBindingV1 binding =
                    HybridEdgePosLowStockAcknowledgementLeaseBindingV1.Require(
                        HybridEdgePosLowStockAcknowledgementPayloadV1.Parse(plan.CanonicalPayload).Action);
                expectedPermissions = binding.RequiredUserPermissions;
                expectedSha256 = binding.RequiredUserPermissionsSha256;
            }
            else
            {
                expectedPermissions = HybridEdgeRequiredUserPermissionsV2.RequireExact(descriptor, default, true);
                expectedSha256 = HybridEdgeRequiredUserPermissionsV2.ComputeSha256(expectedPermissions);
            }
            // The permission lists must match element by element in the same order. The stored
            // hash must also match, compared in fixed time.
            return lease.RequiredUserPermissions.SequenceEqual(expectedPermissions, StringComparer.Ordinal)
                && HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                    lease.RequiredUserPermissionsSha256, expectedSha256);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// A rejection carries only a reason and an optional post-response action. All other result
    /// parts are null.
    /// </summary>
    private static HybridEdgePosCommandIntakeCoreResultV2 Rejected(string reason,
        Action? afterResponse = null) => new(HybridEdgePosCommandAdmissionKindV2.Rejected, reason,
            null, null, null, afterResponse);

    internal static bool HasCurrentReplayPermissions(LocalNodeDeviceLeaseValidationResult authenticatedLease,
        ImmutableArray<string> requiredPermissions, string? commandType = null)
    {
        // An empty or default permission list is rejected, so a command that declares no
        // permissions is never allowed to replay.
        if (authenticatedLease is null || !authenticatedLease.IsValid ||
            authenticatedLease.PrincipalLeaseDenyReason is not null || requiredPermissions.IsDefaultOrEmpty)
            return false;
        bool roleSnapshotIsValid = LocalNodeRoleSnapshotIntegrity.TryValidate(
            authenticatedLease.RoleSnapshotJson, authenticatedLease.PermissionsHash,
            authenticatedLease.BusinessId, authenticatedLease.UserId, authenticatedLease.RoleVersion,
            out JsonObject? roleSnapshot);
        // The business-owner shortcut applies only when the role snapshot passed integrity
        // validation, and only when the flag is a JSON boolean true. A string "true" does not
        // count.
        if (roleSnapshotIsValid &&
            roleSnapshot?["isBusinessOwner"] is JsonValue ownerFlag &&
            ownerFlag.TryGetValue(out bool isBusinessOwner) &&
            isBusinessOwner)
            return true;

        HybridEdgeLanPrincipalSessionBindingV1? lanSession = authenticatedLease.ManagedLanSessionBinding;
        Func<string, bool> has;
        // When a managed LAN session is bound, only its permission list is consulted, even if the
        // role snapshot is valid. The snapshot permissions are the fallback only without a LAN
        // session.
        if (lanSession is not null)
            has = permission => lanSession.Permissions.Contains(permission, StringComparer.Ordinal);
        else if (roleSnapshotIsValid && roleSnapshot?["permissions"] is JsonArray permissions)
            has = required => permissions.Any(value => value is JsonValue jsonValue &&
                jsonValue.TryGetValue(out string? permission) &&
                string.Equals(required, permission, StringComparison.Ordinal));
        else
            return false;
        // Without a command type, each permission must be held literally. With one, AllowsRequired
        // decides per permission using the same lookup.
        return requiredPermissions.All(required => commandType is null
            ? has(required)
            : HybridEdgeCommandUserGrantsV1.AllowsRequired(commandType, required, has));
    }

    internal static bool HasExactReplayRequestBinding(HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding, HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeTypedPosCommandV2 stored)
    {
        // A stored command without an expected aggregate version can never be replayed.
        if (stored.ExpectedAggregateVersion is not { } expectedAggregateVersion) return false;
        HybridEdgeOperationalCommandEnvelope? envelope = request.OperationalEnvelope;
        // Every request field must equal its envelope counterpart. DeviceId and UserId are checked
        // only when the request supplies them. BaseVersion is parsed with NumberStyles.None, so
        // "-1", " 5" or "+5" fail the check instead of being trimmed.
        if (envelope is null ||
            request.OperationId != envelope.OperationId ||
            request.IdempotencyKey != envelope.IdempotencyKey ||
            request.OperationType != envelope.CommandType ||
            request.EntityType != envelope.AggregateType ||
            request.EntityId != envelope.AggregateId ||
            request.BranchId != envelope.Actor.BranchId ||
            request.CreatedAtUtc != envelope.CreatedAtUtc ||
            request.SchemaVersion != envelope.PayloadSchemaVersion ||
            (request.DeviceId is not null && request.DeviceId != envelope.Actor.DeviceId) ||
            (request.UserId is not null && request.UserId != envelope.Actor.UserId) ||
            !long.TryParse(request.BaseVersion, NumberStyles.None, CultureInfo.InvariantCulture, out long baseVersion) ||
            baseVersion != envelope.ExpectedAggregateVersion ||
            descriptor.CommandType != stored.CommandType ||
            descriptor.CommandContractVersion != stored.CommandContractVersion ||
            descriptor.EngineVersion != stored.EngineVersion ||
            binding.BusinessId != stored.BusinessId ||
            binding.BranchId != stored.BranchId ||
            binding.NodeId != stored.NodeId ||
            binding.DeviceId != stored.DeviceId ||
            binding.UserId != stored.UserId ||
            binding.UserScopeSha256 != stored.UserScopeSha256 ||
            binding.RoleVersion != stored.RoleVersion)
            return false;
        // The buffers start empty rather than null so the finally block can zero all four even
        // when serialization throws partway. Zero skips the empty ones.
        byte[] result = Array.Empty<byte>();
        byte[] storedCanonical = Array.Empty<byte>();
        byte[] envelopeCanonical = Array.Empty<byte>();
        byte[] storedEnvelopeCanonical = Array.Empty<byte>();
        try
        {
            result = JsonSerializer.SerializeToUtf8Bytes(request.Payload);
            storedCanonical = CanonicalJsonV1.CanonicalizeToUtf8(result);
            envelopeCanonical = JsonSerializer.SerializeToUtf8Bytes(envelope.Payload);
            storedEnvelopeCanonical = CanonicalJsonV1.CanonicalizeToUtf8(envelopeCanonical);
            // Both payloads are canonicalized before comparing, so differences in key order or
            // whitespace alone do not fail the replay check. The byte compare runs in fixed time.
            // The request payload must match the payload carried inside the operational envelope.
            return CryptographicOperations.FixedTimeEquals(storedCanonical, storedEnvelopeCanonical);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or InvalidOperationException or JsonException or FormatException or OverflowException or NotSupportedException)
        {
            return false;
        }
        finally
        {
            Zero(result);
            Zero(storedCanonical);
            Zero(envelopeCanonical);
            Zero(storedEnvelopeCanonical);
        }
    }

    private void LogAcceptedTiming(
        HybridEdgePosCommandDescriptorV2 descriptor,
        long localSequence,
        string? leaseReason,
        double sessionCoordinatorWaitMs,
        double preEvaluationPreparationMs,
        double strategyEvaluationMs,
        double retentionWaitMs,
        double leaseAcquisitionMs,
        double activationValidationMs,
        double printDuplicateAuthorityMs,
        double journalAppendMs,
        string journalOutcome,
        bool journalInserted,
        long acceptanceStartedTimestamp)
    {
        double totalMs = ElapsedMilliseconds(acceptanceStartedTimestamp);
        // Only slow acceptances are logged. For example, 499.9 ms is skipped and 500 ms is logged.
        if (totalMs < AcceptedTimingLogThresholdMilliseconds) return;
        _logger.LogInformation(
            "Hybrid Edge POS accepted command timing. " +
            "CommandType={CommandType}, LocalSequence={LocalSequence}, TotalMs={TotalMs}, " +
            "SessionCoordinatorWaitMs={SessionCoordinatorWaitMs}, " +
            "PreEvaluationPreparationMs={PreEvaluationPreparationMs}, " +
            "StrategyEvaluationMs={StrategyEvaluationMs}, " +
            "RetentionWaitMs={RetentionWaitMs}, LeaseAcquisitionMs={LeaseAcquisitionMs}, " +
            "LeaseReason={LeaseReason}, ActivationValidationMs={ActivationValidationMs}, " +
            "PrintDuplicateAuthorityMs={PrintDuplicateAuthorityMs}, " +
            "JournalAppendMs={JournalAppendMs}, JournalOutcome={JournalOutcome}, JournalInserted={JournalInserted}",
            descriptor.CommandType,
            localSequence,
            totalMs,
            sessionCoordinatorWaitMs,
            preEvaluationPreparationMs,
            strategyEvaluationMs,
            retentionWaitMs,
            leaseAcquisitionMs,
            leaseReason,
            activationValidationMs,
            printDuplicateAuthorityMs,
            journalAppendMs,
            journalOutcome,
            journalInserted);
    }

    private static double ElapsedMilliseconds(long startedTimestamp)
        => Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds;

    private static double ElapsedMilliseconds(long startedTimestamp, long completedTimestamp)
        => Stopwatch.GetElapsedTime(startedTimestamp, completedTimestamp).TotalMilliseconds;

    private static void Zero(byte[] value)
    {
        // Skipping empty arrays also covers the shared Array.Empty instance.
        if (value.Length != 0) CryptographicOperations.ZeroMemory(value);
    }
}

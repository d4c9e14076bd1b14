/*
 * Admits an order-refund command offline or sends it back online. TryAcceptAsync handles the cheap
 * refusals, then runs the core inside the transition coordinator's command-acceptance section. The
 * core parses and cross-checks the request, refuses a stale screen version, reads trusted time,
 * builds an authority binding, pins cached artifacts, takes an active lease that must match the
 * binding exactly, evaluates kernel evidence and appends the typed command to the journal. One
 * IntakeTiming instance collects per-stage durations and is logged on every exit when the whole
 * intake is slow. Whatever cannot be proven locally becomes RequiresOnline, while malformed input,
 * kernel rejection or a journal conflict becomes Rejected.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal sealed partial class
    HybridEdgePosOrderRefundCommandIntakeServiceV2(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater? clock = null,
        IHybridEdgePosOrderRefundArtifactAcquisitionServiceV2? artifactAcquisition = null,
        IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2? leaseAcquisition = null,
        HybridEdgePosOrderRefundCommandEvidenceBuilderV2? evidenceBuilder = null,
        HybridEdgeCommandJournalV2Store? journalStore = null,
        IHybridEdgeCommandDispatchWakeSignal? dispatchWakeSignal = null,
        HybridEdgeDeviceSessionTransitionCoordinator? transitionCoordinator = null,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate? leaseRetentionGate = null,
        ILogger<HybridEdgePosOrderRefundCommandIntakeServiceV2>? logger = null,
        LocalManualPrintService? localPrint = null,
        HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1? localCashFactory = null,
        ILocalCurrentOrderStore? heldOrders = null)
{
    /// <summary>
    /// Optional logger; every use goes through ?. so a missing logger only silences logging.
    /// </summary>
    private readonly ILogger<HybridEdgePosOrderRefundCommandIntakeServiceV2>? _logger = logger;

    /// <summary>
    /// Returns completed tasks for the disabled and missing-dependency cases, so those never enter
    /// the transition coordinator.
    /// </summary>
    internal Task<HybridEdgePosOrderRefundIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Created before the coordinator runs, so its start timestamp also covers time spent
        // waiting to enter it.
        var timing = new IntakeTiming();

        // Disabled offline admission is a Rejected result, not RequiresOnline.
        if (!Descriptor().OfflineAdmissionEnabled)
        {
            return Task.FromResult(
                HybridEdgePosOrderRefundIntakeResultV2.Rejected("edge_pos_order_refund_offline_writes_disabled"));
        }

        // Any missing collaborator sends the request online, and the core's ! uses of these fields
        // depend on this check. heldOrders is not required here: without it the screen-version
        // check is skipped.
        if (clock is null ||
            artifactAcquisition is null ||
            leaseAcquisition is null ||
            evidenceBuilder is null ||
            journalStore is null ||
            dispatchWakeSignal is null ||
            transitionCoordinator is null ||
            leaseRetentionGate is null)
        {
            return Task.FromResult(
                HybridEdgePosOrderRefundIntakeResultV2.RequiresOnline(
                    "edge_pos_order_refund_runtime_dependency_missing"));
        }

        // The coordinator passes its own token to the core, and the core does all of its work
        // under that token.
        return transitionCoordinator.RunCommandAcceptanceAsync(
            token => TryAcceptCoreAsync(request, authenticatedLease, timing, token),
            cancellationToken);
    }

    /// <summary>
    /// Accepts an order refund offline: parse, refuse an older screen version, bind the cashier,
    /// pin the exact cached refund artifacts, take the active lease, evaluate the kernel evidence
    /// and append the typed command. What cannot be proven locally goes online.
    /// </summary>
    private async Task<HybridEdgePosOrderRefundIntakeResultV2> TryAcceptCoreAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        IntakeTiming timing,
        CancellationToken cancellationToken)
    {
        // Time from construction of timing to this point is the wait for the coordinator section.
        timing.TransitionWaitMs = ElapsedMilliseconds(timing.StartedTimestamp);
        try
        {
            // The parser also cross-checks entity id, base version and the operational envelope,
            // so any mismatch lands here as a body-invalid rejection.
            if (!HybridEdgePosOrderRefundCommandParserV2.TryParse(request, out var payload) || payload is null)
            {
                return HybridEdgePosOrderRefundIntakeResultV2.Rejected(
                    HybridEdgePosOrderRefundIntakeResultV2.BodyInvalidReason);
            }

            var configuration = configurationService.GetConfiguration();
            // Throws a revision-conflict exception when the held order is newer than the one the
            // screen named; otherwise it returns and has no effect.
            await RefuseOlderScreenVersionAsync(configuration, request, payload, cancellationToken)
                .ConfigureAwait(false);
            var descriptor = Descriptor();
            var clockStarted = Stopwatch.GetTimestamp();
            // This one trusted instant is used both for building the binding and for checking that
            // the lease is active, so both checks see the same time.
            var trustedNow = await clock!.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            timing.TrustedClockMs = ElapsedMilliseconds(clockStarted);
            var factory = new HybridEdgeBundleAcquisitionRequestFactory(configurationService);
            // A managed LAN session binding selects the managed LAN factory path; otherwise the
            // plain device path is used.
            var created = authenticatedLease?.ManagedLanSessionBinding is null
                ? factory.Create(authenticatedLease!, null, trustedNow)
                : factory.CreateManagedLan(authenticatedLease, null, trustedNow);
            // Both a created binding and a complete lease request are needed before any artifact
            // or lease work is attempted.
            if (!created.IsCreated
                || created.Binding is not { } binding
                || !TryCreateLeaseRequest(binding, configuration, out var leaseRequest))
            {
                return RequiresOnline();
            }

            var artifactsStarted = Stopwatch.GetTimestamp();
            var artifacts = await artifactAcquisition!.AcquireCachedAsync(
                    binding.AcquisitionRequest, binding.NodeId, binding.UserId, descriptor, cancellationToken)
                .ConfigureAwait(false);
            timing.ArtifactAcquisitionMs = ElapsedMilliseconds(artifactsStarted);
            // The pinned bundle types must equal the descriptor's required list in the same order
            // under ordinal comparison. For example, required [A, B] with pins [B, A], or with
            // only [A], goes online.
            if (!artifacts.IsAvailable
                || !artifacts.BundlePins.Select(static pin => pin.BundleType)
                    .SequenceEqual(descriptor.RequiredBundleTypes, StringComparer.Ordinal))
            {
                return RequiresOnline();
            }

            var leaseStarted = Stopwatch.GetTimestamp();
            var leaseResult = await leaseAcquisition!.TryAcquireActiveAsync(leaseRequest, descriptor, cancellationToken)
                .ConfigureAwait(false);
            timing.ActiveLeaseMs = ElapsedMilliseconds(leaseStarted);
            // Acquisition alone is not enough: the lease must also match the binding and
            // descriptor field by field and be active at trustedNow.
            if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired
                || leaseResult.State is not { } lease
                || !HasExactLeaseBinding(lease, binding, descriptor, trustedNow))
            {
                return RequiresOnline();
            }

            // The null branch argument matches the lease check, which requires a lease with no
            // branch. The lease id in "D" format and the fencing epoch tie the command to this
            // lease.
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
                payload.OrderStableSyncId,
                payload.ExpectedOrderVersion,
                HybridEdgePosOrderRefundCommandParserV2.CreateCanonicalPayload(payload),
                artifacts.BundlePins);
            // A single lease binding is built here and shared by the evidence evaluation and the
            // journal append.
            var leaseBinding = HybridEdgeOfflineCapabilityLeaseBinding.FromState(lease);
            var evidenceStarted = Stopwatch.GetTimestamp();
            HybridEdgePosOrderRefundExactEvaluationV2 evaluation;
            try
            {
                // A kernel requires-online signal goes online, while InvalidDataException is
                // logged and becomes a kernel rejection. EvidenceMs is recorded in finally even
                // when either one is thrown.
                evaluation = await evidenceBuilder!.EvaluateAsync(command, leaseBinding, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (HybridEdgePosOrderRefundKernelRequiresOnlineExceptionV2)
            {
                return RequiresOnline();
            }
            catch (InvalidDataException exception)
            {
                _logger?.LogWarning(exception, "Order refund evidence was rejected.");
                return HybridEdgePosOrderRefundIntakeResultV2.Rejected("edge_pos_order_refund_kernel_rejected");
            }
            finally
            {
                timing.EvidenceMs = ElapsedMilliseconds(evidenceStarted);
            }

            var appendStarted = Stopwatch.GetTimestamp();
            // OperationalEnvelope is non-null here because the parser returns true only when the
            // envelope is present.
            var appended = await journalStore!.AppendAsync(
                    new HybridEdgeCommandJournalV2AppendRequest(
                        command,
                        evaluation.Evidence,
                        leaseBinding,
                        request.OperationalEnvelope!),
                    cancellationToken)
                .ConfigureAwait(false);
            timing.JournalAppendMs = ElapsedMilliseconds(appendStarted);
            // Acceptance needs an Inserted or ExactDuplicate outcome, a non-empty receipt id and a
            // positive local sequence. For example, ExactDuplicate with receipt "r1" and sequence
            // 7 is accepted without a wake signal.
            if (appended.Outcome is HybridEdgeCommandJournalV2AppendOutcome.Inserted
                    or HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate
                && appended.ReceiptId is [_, ..] receiptId
                && appended.LocalSequence is > 0)
            {
                // Only a new acceptance wakes the dispatcher; a duplicate already did.
                if (appended.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Inserted)
                {
                    dispatchWakeSignal!.Signal();
                }

                return HybridEdgePosOrderRefundIntakeResultV2.Accepted(
                    receiptId, appended.LocalSequence.Value, appended.DeterministicResultHash);
            }

            // Only Conflict is a rejection. Any other outcome, or an insert lacking a receipt id
            // or a positive sequence, goes online.
            return appended.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Conflict
                ? HybridEdgePosOrderRefundIntakeResultV2.Rejected(
                    HybridEdgePosOrderRefundIntakeResultV2.JournalConflictReason)
                : RequiresOnline();
        }
        catch (Exception exception) when (exception is HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2
            or InvalidOperationException)
        {
            // Lease state that cannot be read, and InvalidOperationException from any stage, both
            // go online rather than reaching the caller.
            return RequiresOnline();
        }
        finally
        {
            // Runs on every exit, including early returns and thrown exceptions.
            LogSlowTiming(timing);
        }
    }

    /// <summary>
    /// The check applies only when a held-order store, a positive business id and a non-empty node
    /// id are all present. Read failures of the listed types skip the check rather than blocking
    /// intake.
    /// </summary>
    private async Task RefuseOlderScreenVersionAsync(
        Configuration configuration,
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgePosOrderRefundPayloadV1 payload,
        CancellationToken cancellationToken)
    {
        if (heldOrders is null ||
            configuration.BusinessId is not > 0 ||
            configuration.LocalNode?.NodeId is not { Length: > 0 } nodeId)
        {
            return;
        }

        LocalCurrentOrderReadResult held;
        try
        {
            held = await heldOrders.ReadAsync(
                configuration.BusinessId.Value,
                nodeId,
                payload.OrderStableSyncId,
                requiredRevision: null,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (
            ex is InvalidDataException or ArgumentException or InvalidOperationException or
                SqliteException or OverflowException)
        {
            return;
        }

        // The refusal applies only when the held revision is strictly newer. For example, expected
        // 4 with held 5 refuses, while held 4 or 3 lets the intake proceed. An unavailable read,
        // or a read with a migration pending, also proceeds.
        if (!held.IsAvailable ||
            held.MigrationPending ||
            held.Current is not { } current ||
            current.Revision <= payload.ExpectedOrderVersion)
        {
            return;
        }

        // An operation the journal already knows by id and idempotency key is let through, so a
        // retry reaches the journal append instead of being refused.
        if (journalStore is not null &&
            await HybridEdgeKnownOperationV1.IsKnownAsync(
                journalStore,
                request.OperationId,
                request.IdempotencyKey,
                configuration.BusinessId.Value,
                nodeId,
                cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        _logger?.LogInformation(
            "Order refund refused: the screen named an older order version. Expected={Expected}, Held={Held}",
            payload.ExpectedOrderVersion,
            current.Revision);
        throw new HybridEdgeLocalOrderRevisionConflictException(
            payload.ExpectedOrderVersion,
            current.Revision);
    }

    /// <summary>
    /// Holds per-stage durations in milliseconds. The start timestamp is captured once, when the
    /// instance is built.
    /// </summary>
    private sealed class IntakeTiming
    {
        internal long StartedTimestamp { get; } = Stopwatch.GetTimestamp();

        internal double TransitionWaitMs { get; set; }

        internal double TrustedClockMs { get; set; }

        internal double ArtifactAcquisitionMs { get; set; }

        internal double RetentionWaitMs { get; set; }

        internal double ActiveLeaseMs { get; set; }

        internal double LeaseFallbackMs { get; set; }

        internal double EvidenceMs { get; set; }

        internal double JournalAppendMs { get; set; }
    }

    /// <summary>
    /// Routing predicate for this intake. CreatedAtUtc must be set, non-default and at zero offset,
    /// so a timestamp at +02:00 does not match, and a request with a branch does not match either.
    /// </summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request)
    {
        return request.EntityType == "order" &&
               request.OperationType == "order.refunded" &&
               request.SchemaVersion == 1 &&
               request.BranchId is null &&
               request.CreatedAtUtc is { } createdAt &&
               createdAt != default &&
               createdAt.Offset == TimeSpan.Zero;
    }

    /// <summary>
    /// Looks up the descriptor by command type, contract version and engine version. These are the
    /// same values the parser requires in the operational envelope.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 Descriptor() =>
        HybridEdgePosCommandRegistryV2.Require(
            "order.refunded",
            1,
            "pos-order-refund-kernel-v1");

    /// <summary>
    /// Fails when the configured device id is missing or empty, the API URL is blank, or
    /// binding.UserId is not a non-empty GUID in "D" format. The configured device id goes into the
    /// locator expectation, while the binding's device id goes into the cloud authority.
    /// </summary>
    private static bool TryCreateLeaseRequest(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        Configuration configuration,
        out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request)
    {
        request = null!;
        if (configuration.DeviceId is not { } deviceId ||
            deviceId == Guid.Empty ||
            string.IsNullOrWhiteSpace(configuration.ApiUrl) ||
            !Guid.TryParseExact(binding.UserId, "D", out var currentUserId) ||
            currentUserId == Guid.Empty)
        {
            return false;
        }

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
                currentUserId,
                binding.RoleVersion,
                binding.PrincipalLeaseExpiresAtUtc),
            CommandEvidence: null,
            binding.ManagedLanExpectation);
        return true;
    }

    /// <summary>
    /// Compares every identity and contract field between the lease, binding and descriptor, then
    /// applies the descriptor and permission guard with a default permission array, then checks the
    /// lease is active at trustedNow. The user id is compared as Guid.ToString("D"), which is
    /// lowercase, so an uppercase binding.UserId fails.
    /// </summary>
    private static bool HasExactLeaseBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor,
        DateTimeOffset trustedNow)
    {
        return lease is not null &&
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
               HybridEdgeOfflineCapabilityLeaseBindingGuardsV2.MatchesDescriptorAndUserPermissions(
                   lease,
                   descriptor,
                   default(System.Collections.Immutable.ImmutableArray<string>)) &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(lease, trustedNow);
    }

    /// <summary>
    /// Logs only when the total is at least 250 ms, so 249.9 ms logs nothing. Logging exceptions
    /// are swallowed, so the log call in the core's finally cannot replace the intake result.
    /// </summary>
    private void LogSlowTiming(IntakeTiming timing)
    {
        var totalMs = ElapsedMilliseconds(timing.StartedTimestamp);
        if (totalMs < 250)
        {
            return;
        }

        try
        {
            _logger?.LogInformation(
                "Hybrid Edge POS order-refund intake timing. TotalMs={TotalMs}, TransitionWaitMs={TransitionWaitMs}, TrustedClockMs={TrustedClockMs}, ArtifactAcquisitionMs={ArtifactAcquisitionMs}, RetentionWaitMs={RetentionWaitMs}, ActiveLeaseMs={ActiveLeaseMs}, LeaseFallbackMs={LeaseFallbackMs}, EvidenceMs={EvidenceMs}, JournalAppendMs={JournalAppendMs}",
                totalMs,
                timing.TransitionWaitMs,
                timing.TrustedClockMs,
                timing.ArtifactAcquisitionMs,
                timing.RetentionWaitMs,
                timing.ActiveLeaseMs,
                timing.LeaseFallbackMs,
                timing.EvidenceMs,
                timing.JournalAppendMs);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Uses Stopwatch timestamps, so the elapsed time is measured on the high-resolution monotonic
    /// counter.
    /// </summary>
    private static double ElapsedMilliseconds(long startedTimestamp)
    {
        return Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds;
    }

    /// <summary>
    /// Shared online result with a single reason code for every local step that cannot be proven.
    /// </summary>
    private static HybridEdgePosOrderRefundIntakeResultV2 RequiresOnline()
    {
        return HybridEdgePosOrderRefundIntakeResultV2.RequiresOnline(
            "edge_pos_order_refund_kernel_requires_online");
    }
}

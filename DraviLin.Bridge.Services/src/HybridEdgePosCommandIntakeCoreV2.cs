/*
 * Admits POS write commands while offline. TryAcceptAsync runs the work inside the session
 * transition coordinator. TryAcceptCoreAsync checks the configuration gates, the request timestamp
 * and a trusted clock, and builds an acquisition binding from the authenticated lease. It then
 * either replays an operation the journal already accepted or asks the admission strategy for a
 * plan. Next it holds a shared retention reservation for the plan's business, node and device,
 * acquires a capability lease (locally first, and remotely only for new commands) and checks that
 * lease against the plan field by field. New commands are built, given print side effects when
 * they apply, and appended to the journal. Complete then maps the journal outcome, wakes dispatch
 * only on insertion and logs slow acceptances.
 */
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
    /// <summary>
    /// Optional prefetch service. When it is null, TryAcceptCoreAsync builds no initial warmup
    /// action, and rejections carry only the strategy's post-response action until a table or
    /// inventory lifecycle command replaces the warmup.
    /// </summary>
    private IHybridEdgePosOrderCreatePrefetchServiceV2? _capabilityPrefetch;
    /// <summary>
    /// Compared with the total time since TryAcceptAsync took its first timestamp.
    /// LogAcceptedTiming stays silent below this value and logs at or above it.
    /// </summary>
    private const double AcceptedTimingLogThresholdMilliseconds = 500;
    /// <summary>
    /// The trusted clock is read twice per acceptance: once before the binding is built and once
    /// just before the lease is checked for activity. The lease acquisition service serves the
    /// local lookup, the remote fallback and the post-response warmups.
    /// </summary>
    private readonly ConfigurationService _configurationService; private readonly IHybridEdgeBundleClockHighWater _clock; private readonly IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 _leaseAcquisition;
    /// <summary>
    /// The journal store is read for replay candidates, probed for duplicates before print
    /// authority is attached, and then appended to or resolved against. The dispatch wake signal
    /// fires only after an Inserted outcome.
    /// </summary>
    private readonly HybridEdgeCommandJournalV2Store _journalStore; private readonly IHybridEdgeCommandDispatchWakeSignal _dispatchWakeSignal; private readonly HybridEdgeDeviceSessionTransitionCoordinator _sessionTransitionCoordinator;
    /// <summary>
    /// The retention gate is reserved shared under the plan's key for the whole lease-and-append
    /// stage, and is also handed to warmup acquisitions. The message constant is thrown as
    /// InvalidOperationException for required print intents; the outer catch then turns that into
    /// "journal_unavailable".
    /// </summary>
    private readonly IHybridEdgeOfflineCapabilityLeaseRetentionGate _leaseRetentionGate; internal const string PrintPreparationUnavailableMessage = "Hybrid Edge local print preparation unavailable.";
    /// <summary>
    /// Defaults to the null logger, so every logging call stays valid when no logger is injected.
    /// </summary>
    private readonly ILogger<HybridEdgePosCommandIntakeCoreV2> _logger;
    /// <summary>
    /// Null when no bundle acquisition was injected. AttachPrintAsync then treats print authority
    /// as unavailable: it throws for required intents and adds a "not prepared" notice for optional
    /// ones.
    /// </summary>
    private readonly HybridEdgeOperationBoundPrintAuthorityAcquisitionV1? _printAuthorityAcquisition;
    /// <summary>
    /// When null, AttachPrintAsync attaches no full-offline shift print authority and passes null
    /// in its place.
    /// </summary>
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

    /// <summary>
    /// Entry point for one command. Only request and strategy are null-checked here.
    /// authenticatedLease may be null; each later step that uses it tests it itself (warmup
    /// construction, shift print resolution, replay permissions).
    /// </summary>
    public Task<HybridEdgePosCommandIntakeCoreResultV2> TryAcceptAsync(HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease, IHybridEdgePosCommandAdmissionStrategyV2 strategy,
        CancellationToken cancellationToken)
    {
        // These throws happen synchronously, before any waiting on the session coordinator.
        ArgumentNullException.ThrowIfNull(request); ArgumentNullException.ThrowIfNull(strategy);
        // The timestamp is taken before the coordinator runs, so the logged total includes time
        // spent waiting for the session coordinator.
        long acceptanceStartedTimestamp = Stopwatch.GetTimestamp();
        // The coordinator invokes the core as a delegate and passes its own token. Whatever
        // ordering the coordinator imposes between command acceptance and session transitions
        // therefore covers the whole intake, including the journal append.
        return _sessionTransitionCoordinator.RunCommandAcceptanceAsync(
            token => TryAcceptCoreAsync(request, authenticatedLease, strategy, acceptanceStartedTimestamp, token),
            cancellationToken);
    }

    /// <summary>
    /// The shared intake path: binds the request to the authenticated lease, lets the strategy
    /// evaluate it (or takes the stored plan of an already accepted exact replay), holds a current
    /// capability lease under a shared retention reservation, and journals the command with its
    /// side effects and print intents. Dispatch is woken only for a newly inserted command.
    /// </summary>
    private async Task<HybridEdgePosCommandIntakeCoreResultV2> TryAcceptCoreAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        IHybridEdgePosCommandAdmissionStrategyV2 strategy,
        long acceptanceStartedTimestamp,
        CancellationToken cancellationToken)
    {
        // Uses the coordinator's token, so a cancellation raised while waiting for the coordinator
        // surfaces here as OperationCanceledException, before any check runs.
        cancellationToken.ThrowIfCancellationRequested();
        // The interval from the public entry to this point, i.e. the coordinator wait. It is
        // reported later as SessionCoordinatorWaitMs.
        double sessionCoordinatorWaitMs = ElapsedMilliseconds(acceptanceStartedTimestamp);
        long preparationStarted = Stopwatch.GetTimestamp();
        HybridEdgePosCommandDescriptorV2 descriptor = strategy.Descriptor;
        // Read once and reused for the allow list, the lease request and print shift resolution,
        // so all three see the same configuration snapshot.
        Configuration configuration = _configurationService.GetConfiguration();
        // Both gates must be open: the descriptor's own flag and the configured allow list for its
        // command type. Either one closed rejects the command before the clock is consulted.
        if (!descriptor.OfflineAdmissionEnabled ||
            !configuration.HybridEdge.IsOfflineWriteCommandTypeAllowed(descriptor.CommandType))
            return Rejected("offline_writes_disabled");
        // The timestamp must be present, non-default and carry a zero offset. For example, a
        // timestamp with a +02:00 offset is rejected as "body_invalid" even though it names a
        // valid instant.
        if (request.CreatedAtUtc is not { } createdAtUtc || createdAtUtc == default || createdAtUtc.Offset != TimeSpan.Zero)
            return Rejected("body_invalid");
        // A clock failure, or a value that is not strict UTC, stops admission here as
        // "runtime_unavailable". Cancellation propagates instead.
        if (await TryGetStrictTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false) is not { } trustedNowUtc)
            return Rejected("runtime_unavailable");
        // The binding is created against the trusted time, not the request's CreatedAtUtc, so the
        // lease and principal checks inside the factory use the bridge's own clock.
        HybridEdgeBundleAcquisitionRequestFactoryResult bindingResult =
            new HybridEdgeBundleAcquisitionRequestFactory(_configurationService)
                .Create(authenticatedLease, request.BranchId, trustedNowUtc);
        if (!bindingResult.IsCreated || bindingResult.Binding is not { } binding)
            return Rejected("acquisition_binding_rejected");
        // This warmup is captured now so that early rejections can hand it back. The caller
        // receives it inside the result's post-response action; this method never invokes it.
        // Table and inventory lifecycle commands replace it further down.
        Action? capabilityWarmup = _capabilityPrefetch is null || authenticatedLease is null
            ? null
            : () => _capabilityPrefetch.QueueCapabilityWarmupAfterResponse(authenticatedLease, descriptor);

        // Everything from replay lookup to journal append sits inside this try. Cancellation is
        // rethrown, retention unavailability and the listed data or storage exceptions become
        // rejections, and any other exception propagates.
        try
        {
            // An operation the journal already accepted is answered from its stored command, so a
            // retried request never evaluates or appends a second time.
            HybridEdgeCommandJournalV2AcceptedReplayCandidate? replay = null;
            // Only a request carrying an operational envelope can be a replay. Without one, the
            // journal lookup is skipped and the strategy always evaluates.
            if (request.OperationalEnvelope is { } envelope)
            {
                HybridEdgeCommandJournalV2AcceptedReplayCandidate candidate = await _journalStore
                    .TryReadAcceptedOperationalReplayCandidateAsync(envelope, cancellationToken)
                    .ConfigureAwait(false);
                // Absent means a first attempt. Any other kind that is not a clean Found with a
                // stored command whose binding matches exactly is a conflict. For example, a retry
                // that reuses the operation id with a changed payload fails
                // HasExactReplayRequestBinding and returns "journal_conflict".
                if (candidate.Kind != HybridEdgeCommandJournalV2AcceptedReplayCandidateKind.Absent)
                {
                    if (candidate.Kind != HybridEdgeCommandJournalV2AcceptedReplayCandidateKind.Found ||
                        candidate.Command is null ||
                        !HasExactReplayRequestBinding(request, binding, descriptor, candidate.Command))
                        return Rejected("journal_conflict");
                    replay = candidate;
                }
            }

            // Covers the configuration gates, the clock read, the binding and the replay lookup.
            // It is reported separately from the strategy evaluation time.
            double preEvaluationPreparationMs = ElapsedMilliseconds(preparationStarted);
            long evaluationStarted = Stopwatch.GetTimestamp();
            HybridEdgePosCommandRuntimePlanV2 plan;
            // Stays null on the replay path, because no evaluation produced a post-response
            // action.
            Action? afterResponse = null;
            if (replay is not null)
            {
                // The replay plan is rebuilt from the journaled command and its kernel evidence,
                // so the hashes and payload match what was stored rather than a fresh evaluation.
                plan = CreateAcceptedReplayPlan(replay);
            }
            else
            {
                HybridEdgePosCommandAdmissionEvaluationV2 evaluation = await strategy
                    .EvaluateAsync(request, binding, cancellationToken)
                    .ConfigureAwait(false);
                afterResponse = evaluation.AfterResponse;
                // RequiresOnline is passed through with the strategy's reason and post-response
                // action, and with no receipt, sequence or hash. It is neither a rejection nor an
                // acceptance.
                if (evaluation.Kind == HybridEdgePosCommandAdmissionKindV2.RequiresOnline)
                    return new(HybridEdgePosCommandAdmissionKindV2.RequiresOnline, evaluation.Reason, null, null, null, afterResponse);
                // A non-accepted kind, or an Accepted evaluation without a plan, is rejected with
                // the strategy's own reason.
                if (evaluation.Kind != HybridEdgePosCommandAdmissionKindV2.Accepted || evaluation.Plan is null)
                    return Rejected(evaluation.Reason, afterResponse);
                plan = evaluation.Plan;
            }
            double strategyEvaluationMs = ElapsedMilliseconds(evaluationStarted);

            HybridEdgeOfflineCapabilityLeaseRetentionGateKey retentionKey;
            try
            {
                // Key creation rejects unusable business, node or device values with
                // ArgumentException. That is reported as "capability_lease_unavailable" before any
                // reservation is taken.
                retentionKey = HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(plan.BusinessId, plan.NodeId, plan.DeviceId);
            }
            catch (ArgumentException)
            {
                return Rejected("capability_lease_unavailable", afterResponse);
            }

            long retentionStarted = Stopwatch.GetTimestamp();
            // Using declarations release in reverse order when the try exits: the activation is
            // disposed first, then the reservation. Both therefore stay held through lease
            // acquisition, binding checks and the journal append on every path.
            await using IHybridEdgeOfflineCapabilityLeaseRetentionReservation reservation = await _leaseRetentionGate
                .ReserveSharedAsync(retentionKey, cancellationToken)
                .ConfigureAwait(false);
            using IDisposable activation = reservation.Activate();
            // The time spent waiting for the shared reservation and its activation, logged as
            // RetentionWaitMs.
            double retentionWaitMs = ElapsedMilliseconds(retentionStarted);

            // Adding the two delegates chains them; if either one is null, the result is just the
            // other. For example, with no strategy action, only the warmup is returned.
            if (!TryCreateLeaseRequest(binding, configuration, request.OperationId, descriptor, plan,
                    out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest? leaseRequest) || leaseRequest is null)
                return Rejected("capability_lease_unavailable", afterResponse + capabilityWarmup);
            // A table command's lease is bound to the command's own evidence: after the answer it is
            // asked for with that evidence, holding the retention key to itself.
            if (HybridEdgeOfflineCapabilityLeaseOrderTableEvidenceV2.IsOrderTableDescriptor(descriptor))
                capabilityWarmup = () => _ = _leaseAcquisition.AcquireForWarmupAsync(
                    leaseRequest, descriptor, _leaseRetentionGate, CancellationToken.None);
            // An inventory lifecycle lease is bound to the payload's action: it is asked for with
            // that action after the answer, the same way.
            else if (descriptor.CommandType == "inventory.order-stock-lifecycle")
                capabilityWarmup = () => _ = _leaseAcquisition.AcquireInventoryOrderLifecycleAsync(leaseRequest,
                    HybridEdgePosInventoryOrderLifecyclePayloadV2.Parse(plan.CanonicalPayload).Action, CancellationToken.None,
                    _leaseRetentionGate);

            // A local active lease is tried first; the remote acquisition runs only when that
            // fails.
            long leaseStarted = Stopwatch.GetTimestamp();
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 lease = await TryAcquireLocalLeaseAsync(
                    leaseRequest, descriptor, plan, cancellationToken)
                .ConfigureAwait(false);
            // The cloud fallback is only for new commands. A replay must find an already active
            // local lease, or it ends as "capability_lease_unavailable" with the warmup.
            if (lease.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired && replay is null)
            {
                lease = await TryAcquireRemoteLeaseAsync(leaseRequest, descriptor, plan, cancellationToken)
                    .ConfigureAwait(false);
            }
            double leaseAcquisitionMs = ElapsedMilliseconds(leaseStarted);
            if (lease.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
            {
                // AuthorizationDenied and Rejected are answered as "capability_lease_rejected"
                // without the warmup. Every other non-acquired kind maps to
                // "capability_lease_unavailable" and also chains the warmup.
                return lease.Kind is HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.AuthorizationDenied
                    or HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Rejected
                    ? Rejected("capability_lease_rejected", afterResponse)
                    : Rejected("capability_lease_unavailable", afterResponse + capabilityWarmup);
            }

            long activationStarted = Stopwatch.GetTimestamp();
            // A second trusted reading, taken after the lease work. Lease activity is judged at
            // this instant, and the same value goes to print shift resolution.
            if (await TryGetStrictTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false) is not { } acceptedAtUtc)
                return Rejected("runtime_unavailable", afterResponse);
            // The conditions short-circuit, so lease.State! is dereferenced only after
            // HasExactLeaseBinding has ruled out null. A replay must also show that the caller
            // still holds the lease's required permissions, because its stored plan skipped
            // strategy evaluation. If the binding matched but a later condition failed, the logged
            // reason stays "none".
            if (!HasExactLeaseBinding(lease.State, plan, descriptor, out string mismatchReason) ||
                !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(lease.State!, acceptedAtUtc) ||
                (replay is not null && !HasCurrentReplayPermissions(
                    authenticatedLease!, lease.State!.RequiredUserPermissions, descriptor.CommandType)))
            {
                _logger.LogInformation(
                    "Hybrid Edge POS command lease did not bind. CommandType={CommandType}, Reason={Reason}",
                    descriptor.CommandType,
                    mismatchReason);
                return Rejected("capability_lease_unavailable", afterResponse + capabilityWarmup);
            }
            HybridEdgeOfflineCapabilityLeaseStateV2 acceptedLease = lease.State!;
            double activationValidationMs = ElapsedMilliseconds(activationStarted);

            // On the replay path this timer covers the journal resolve. On the new-command path it
            // covers the duplicate probe and print authority attachment.
            long printStarted = Stopwatch.GetTimestamp();
            HybridEdgeCommandJournalV2AppendResult? appendResult;
            if (replay is not null)
            {
                // A replay resolves against the stored command and the request envelope instead of
                // appending, so at most one journal entry exists per operation.
                appendResult = await _journalStore
                    .ResolveAcceptedOperationalReplayAsync(replay.Command!, request.OperationalEnvelope!, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                // The lease id is written in "D" GUID format and the lease's fencing epoch is
                // bound into the command. The request's CreatedAtUtc, already checked as
                // offset-zero UTC, becomes the command's creation time.
                HybridEdgeTypedPosCommandV2 command = HybridEdgeTypedPosCommandV2.Create(
                    descriptor,
                    request.OperationId,
                    request.IdempotencyKey,
                    plan.BusinessId,
                    null,
                    plan.NodeId,
                    plan.DeviceId,
                    plan.UserId,
                    plan.UserScopeSha256,
                    plan.RoleVersion,
                    acceptedLease.LeaseId.ToString("D"),
                    acceptedLease.FencingEpoch,
                    createdAtUtc,
                    plan.AggregateId,
                    plan.ExpectedAggregateVersion,
                    plan.CanonicalPayload,
                    plan.Pins);
                HybridEdgeOfflineCapabilityLeaseBinding leaseBinding =
                    HybridEdgeOfflineCapabilityLeaseBinding.FromState(acceptedLease);
                // The kernel evidence pairs the plan's canonical input hash with its deterministic
                // result hash. These are the values a replay later rebuilds its plan from.
                var appendRequest = new HybridEdgeCommandJournalV2AppendRequest(
                    command,
                    new HybridEdgeCommandKernelEvidenceV2(plan.KernelInputSha256, plan.DeterministicResultHash),
                    leaseBinding,
                    request.OperationalEnvelope!,
                    plan.TransactionalSideEffect);
                // Print side effects attach only when the plan has print intents. Optional intents
                // attach only for the proof command types.
                if (AttachesPrintSideEffect(plan, descriptor.CommandType))
                {
                    appendRequest = await AttachPrintAsync(
                            appendRequest, plan, binding, configuration, authenticatedLease,
                            acceptedLease, acceptedAtUtc, cancellationToken)
                        .ConfigureAwait(false);
                }
                // The print-stage time is measured before the append starts, so the append is
                // timed on its own.
                double printDuplicateAuthorityMsInner = ElapsedMilliseconds(printStarted);
                long appendStarted = Stopwatch.GetTimestamp();
                appendResult = await _journalStore.AppendAsync(appendRequest, cancellationToken).ConfigureAwait(false);
                // New commands return from inside this branch. The replay path falls through to
                // the Complete call below.
                return Complete(appendResult, plan, descriptor, afterResponse, lease.Reason,
                    sessionCoordinatorWaitMs, preEvaluationPreparationMs, strategyEvaluationMs, retentionWaitMs,
                    leaseAcquisitionMs, activationValidationMs, printDuplicateAuthorityMsInner,
                    ElapsedMilliseconds(appendStarted), acceptanceStartedTimestamp);
            }

            // For a replay, the resolve time fills the print slot and the journal append time is
            // reported as 0.
            return Complete(appendResult, plan, descriptor, afterResponse, lease.Reason,
                sessionCoordinatorWaitMs, preEvaluationPreparationMs, strategyEvaluationMs, retentionWaitMs,
                leaseAcquisitionMs, activationValidationMs, ElapsedMilliseconds(printStarted), 0,
                acceptanceStartedTimestamp);
        }
        catch (OperationCanceledException)
        {
            // Rethrown unchanged, so callers see the cancellation rather than a rejection reason.
            throw;
        }
        catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)
        {
            // Only the warmup action is returned here; the strategy's post-response action is not
            // included.
            return Rejected("capability_lease_unavailable", capabilityWarmup);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or InvalidOperationException or
                CryptographicException or JsonException or OverflowException or IOException or
                Microsoft.Data.Sqlite.SqliteException)
        {
            // Only the exception's type name is logged, not its message or data.
            _logger.LogWarning(
                "Hybrid Edge POS command admission failed before commit. CommandType={CommandType}, FailureType={FailureType}",
                descriptor.CommandType,
                exception.GetType().Name);
            // This also covers the InvalidOperationException thrown for required print intents
            // without authority. Nothing is appended in that case, and no post-response action is
            // returned.
            return Rejected("journal_unavailable");
        }
    }

    /// <summary>
    /// Maps the journal outcome: a new or exactly duplicated entry with a receipt and a positive
    /// sequence is accepted; a conflict is reported as such; anything else as unavailable.
    /// </summary>
    private HybridEdgePosCommandIntakeCoreResultV2 Complete(
        HybridEdgeCommandJournalV2AppendResult? appendResult,
        HybridEdgePosCommandRuntimePlanV2 plan,
        HybridEdgePosCommandDescriptorV2 descriptor,
        Action? afterResponse,
        string? leaseReason,
        double sessionCoordinatorWaitMs,
        double preEvaluationPreparationMs,
        double strategyEvaluationMs,
        double retentionWaitMs,
        double leaseAcquisitionMs,
        double activationValidationMs,
        double printDuplicateAuthorityMs,
        double journalAppendMs,
        long acceptanceStartedTimestamp)
    {
        // All three parts must hold: an Inserted or ExactDuplicate outcome, a non-empty receipt id
        // and a positive local sequence. For example, Inserted with LocalSequence 0 fails the
        // pattern and becomes "journal_unavailable".
        if (appendResult is not
            {
                Outcome: HybridEdgeCommandJournalV2AppendOutcome.Inserted or HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate,
                ReceiptId: { Length: > 0 } receiptId,
                LocalSequence: > 0 and var localSequence
            })
        {
            // A null result, or any outcome other than Conflict, reports "journal_unavailable".
            return appendResult?.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Conflict
                ? Rejected("journal_conflict", afterResponse)
                : Rejected("journal_unavailable", afterResponse);
        }

        bool inserted = appendResult.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Inserted;
        // An exact duplicate does not signal; only a newly inserted command wakes dispatch.
        if (inserted) _dispatchWakeSignal.Signal();
        // Timing is logged for both inserted and duplicate outcomes, subject to the threshold.
        LogAcceptedTiming(descriptor, localSequence, leaseReason, sessionCoordinatorWaitMs,
            preEvaluationPreparationMs, strategyEvaluationMs, retentionWaitMs, leaseAcquisitionMs,
            activationValidationMs, printDuplicateAuthorityMs, journalAppendMs,
            appendResult.Outcome.ToString(), inserted, acceptanceStartedTimestamp);
        // The journal's stored result hash is preferred, and the plan's hash is used only when the
        // journal returns none.
        return new(HybridEdgePosCommandAdmissionKindV2.Accepted, "accepted", receiptId, localSequence,
            appendResult.DeterministicResultHash ?? plan.DeterministicResultHash, afterResponse);
    }

    /// <summary>
    /// Binds the plan's print intents to print authority read from the cached bundles (and, for a
    /// full-offline shift, to the shift's print authority). Required intents without authority
    /// fail the append; optional ones commit with a "not prepared" notice instead. An exact
    /// duplicate keeps its stored side effects.
    /// </summary>
    private async Task<HybridEdgeCommandJournalV2AppendRequest> AttachPrintAsync(
        HybridEdgeCommandJournalV2AppendRequest appendRequest,
        HybridEdgePosCommandRuntimePlanV2 plan,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        Configuration configuration,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        // Probes the journal before any print authority work. An exact duplicate returns the
        // request unchanged, so the append that follows reports ExactDuplicate with the stored
        // side effects.
        HybridEdgeCommandJournalV2AppendResult probe = await _journalStore
            .ResolveAcceptedAsync(appendRequest, cancellationToken)
            .ConfigureAwait(false);
        if (probe.Outcome == HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate)
            return appendRequest;

        // Authority is read from cached bundles only, bound to the acquisition request, node, user
        // and the lease's cloud bridge device id.
        HybridEdgeOperationBoundPrintAuthorityAcquisitionResultV1? authority = _printAuthorityAcquisition is null
            ? null
            : await _printAuthorityAcquisition.AcquireCachedAsync(
                    binding.AcquisitionRequest, binding.NodeId, binding.UserId, lease.CloudBridgeDeviceId,
                    cancellationToken)
                .ConfigureAwait(false);
        // The authority counts only when it is marked available and actually carries a print
        // authority.
        if (authority is not { IsAvailable: true, PrintAuthority: { } printAuthority })
        {
            // For required intents, the exception escapes to TryAcceptCoreAsync, which maps it to
            // "journal_unavailable" without appending anything.
            if (!plan.PrintIntentsOptional)
                throw new InvalidOperationException(PrintPreparationUnavailableMessage);
            // Optional intents still commit. The kitchen-ticket "not prepared" notice is composed
            // onto the plan's existing transactional side effect.
            return appendRequest with
            {
                TransactionalSideEffect = HybridEdgePosOrderSnapshotOverlayV1.Compose(
                    appendRequest.TransactionalSideEffect,
                    HybridEdgePrintNotPreparedNoticeSideEffectV1.KitchenTicket)
            };
        }

        // Resolved only when both a resolver and an authenticated lease exist. It uses the
        // acceptance instant and the command and lease binding already in the append request.
        HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1? shiftAuthority =
            _fullOfflineShiftPrintAuthorityResolver is null || authenticatedLease is null
                ? null
                : await _fullOfflineShiftPrintAuthorityResolver.ResolveAsync(
                        configuration, authenticatedLease, appendRequest.Command,
                        appendRequest.OfflineLeaseBinding, trustedNowUtc, cancellationToken)
                    .ConfigureAwait(false);
        // The print intent side effect is composed onto the existing side effect. Empty or default
        // kitchen line ids are passed as null, and both authorities are also recorded on the
        // append request itself.
        return appendRequest with
        {
            TransactionalSideEffect = HybridEdgePosOrderSnapshotOverlayV1.Compose(
                appendRequest.TransactionalSideEffect,
                new HybridEdgeOperationBoundPrintIntentSideEffectV1(
                    plan.PrintIntents,
                    printAuthority,
                    shiftAuthority,
                    _logger,
                    plan.KitchenLineIds.IsDefaultOrEmpty ? null : plan.KitchenLineIds)),
            PrintAuthority = printAuthority,
            FullOfflineShiftPrintAuthority = shiftAuthority
        };
    }

    /// <summary>
    /// Acquires a lease from the cloud when no local one is active; like the local path,
    /// inventory-lifecycle and low-stock leases are acquired per payload action.
    /// </summary>
    private Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> TryAcquireRemoteLeaseAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request, HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgePosCommandRuntimePlanV2 plan, CancellationToken cancellationToken)
    {
        // The catch covers only synchronous throws, such as payload parsing inside the switch.
        // Failures carried by a returned task reach the caller's await instead.
        try
        {
            return descriptor.CommandType switch
            {
                "low-stock.acknowledgement" => _leaseAcquisition.AcquireLowStockAcknowledgementAsync(
                    request, HybridEdgePosLowStockAcknowledgementPayloadV1.Parse(plan.CanonicalPayload).Action,
                    cancellationToken),
                "inventory.order-stock-lifecycle" => _leaseAcquisition.AcquireInventoryOrderLifecycleAsync(
                    request, HybridEdgePosInventoryOrderLifecyclePayloadV2.Parse(plan.CanonicalPayload).Action,
                    cancellationToken),
                _ => _leaseAcquisition.AcquireAsync(request, descriptor, cancellationToken),
            };
        }
        catch (InvalidDataException)
        {
            // An unparsable low-stock or lifecycle payload becomes a Rejected result, which the
            // caller reports as "capability_lease_rejected".
            return Task.FromResult(HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Rejected(
                "offline_capability_lease_v2_request_invalid"));
        }
    }

    /// <summary>
    /// Print intents attach only when the plan has some. Optional intents attach only for command
    /// types listed in ProofCommandTypes.
    /// </summary>
    internal static bool AttachesPrintSideEffect(HybridEdgePosCommandRuntimePlanV2 plan, string commandType) =>
        !plan.PrintIntents.IsDefaultOrEmpty &&
        (!plan.PrintIntentsOptional || HybridEdgeOperationBoundPrintIntentSideEffectV1.ProofCommandTypes.Contains(commandType));

    /// <summary>
    /// Builds the lease acquisition request from the binding and the configuration. Every failure
    /// is reported as false with a null request rather than thrown, and the caller maps it to
    /// "capability_lease_unavailable".
    /// </summary>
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
        // ArgumentException from building the evidence or request objects also yields false. The
        // request then stays null, because it is assigned only after every constructor succeeds.
        try
        {
            HybridEdgeOfflineCapabilityLeaseCommandEvidenceV2? commandEvidence = null;
            // Only order-table descriptors need command evidence. If that evidence cannot be
            // built, no lease request is made. Other descriptors send null evidence.
            if (HybridEdgeOfflineCapabilityLeaseOrderTableEvidenceV2.IsOrderTableDescriptor(descriptor) &&
                !HybridEdgeOfflineCapabilityLeaseOrderTableEvidenceV2.TryCreateCommandEvidence(sourceOperationId,
                    descriptor, plan, binding, out commandEvidence))
                return false;
            // The cloud authority uses the configured API URL and the binding's device token,
            // principal lease and LAN session. The locator expectation pairs the configured device
            // id with the binding's ids and the parsed user GUID.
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

    /// <summary>
    /// No print intents or transactional side effect are passed in here. The replay path never
    /// reads them, because it resolves against the journal instead of appending.
    /// </summary>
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

    /// <summary>
    /// Used for both clock readings in TryAcceptCoreAsync. It returns null on any non-cancellation
    /// failure, so callers handle a single "no trusted time" case.
    /// </summary>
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

    /// <summary>
    /// Returns true only when the lease is present, its user id parses, its state validates and
    /// every scope field matches. mismatchReason names the first failing stage.
    /// </summary>
    private static bool HasExactLeaseBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2? lease,
        HybridEdgePosCommandRuntimePlanV2 plan,
        HybridEdgePosCommandDescriptorV2 descriptor,
        out string mismatchReason)
    {
        // Remains "none" when every check passes.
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
            // Contract validation throws ArgumentException for a malformed state, which is
            // reported as "lease_state_invalid" before any field comparison.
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
        // Any single differing field gives the same reason, so the log does not say which field
        // mismatched.
        if (!matches) mismatchReason = "lease_scope_mismatch";
        return matches;
    }

    /// <summary>
    /// Compares the lease's required user permissions and their hash with the expected set for this
    /// command. Any parse or binding failure counts as no match.
    /// </summary>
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
                // The expected hash is computed from this list, so the lease's stored hash must
                // describe exactly the same ordered permissions.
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
            // An unparsable payload, or an action with no lease binding, returns false, and
            // HasExactLeaseBinding reports it as "lease_scope_mismatch".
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

    /// <summary>
    /// Checks are ordered: lease validity, then the business-owner shortcut, then LAN session
    /// permissions, then role snapshot permissions. The first check that decides the outcome
    /// returns.
    /// </summary>
    internal static bool HasCurrentReplayPermissions(LocalNodeDeviceLeaseValidationResult authenticatedLease,
        ImmutableArray<string> requiredPermissions, string? commandType = null)
    {
        // An empty or default permission list is rejected, so a command that declares no
        // permissions is never allowed to replay.
        if (authenticatedLease is null || !authenticatedLease.IsValid ||
            authenticatedLease.PrincipalLeaseDenyReason is not null || requiredPermissions.IsDefaultOrEmpty)
            return false;
        // The snapshot is validated against the lease's permissions hash, business, user and role
        // version. An invalid snapshot blocks both the owner shortcut and the snapshot permission
        // fallback.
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

        // The LAN session comparison is ordinal, so a permission differing only in case is not
        // held.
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

    /// <summary>
    /// Returns true only when the request, its envelope, the descriptor and the binding all agree
    /// with the stored command, and the request payload canonically equals the envelope payload.
    /// </summary>
    internal static bool HasExactReplayRequestBinding(HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding, HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeTypedPosCommandV2 stored)
    {
        // A stored command without an expected aggregate version can never be replayed.
        if (stored.ExpectedAggregateVersion is not { } expectedAggregateVersion) return false;
        // A missing envelope fails the check at once. On the caller's replay path the envelope was
        // already present when the candidate was read.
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
            // The request payload is serialized to UTF-8 and then canonicalized. The envelope
            // payload goes through the same two steps below.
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
            // A payload that fails to serialize or canonicalize is treated as a mismatch, which
            // the caller reports as "journal_conflict".
            return false;
        }
        finally
        {
            // Each buffer is overwritten with zeros after the comparison, whether it returned
            // true, returned false or threw.
            Zero(result);
            Zero(storedCanonical);
            Zero(envelopeCanonical);
            Zero(storedEnvelopeCanonical);
        }
    }

    /// <summary>
    /// Emits one structured line per slow acceptance, with each stage time passed in by Complete
    /// and the total measured here.
    /// </summary>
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
        // The total runs from the public entry, so it includes the coordinator wait and Complete's
        // own work up to this point.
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

    /// <summary>
    /// Converts the Stopwatch timestamp difference to milliseconds using the high-resolution tick
    /// frequency.
    /// </summary>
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

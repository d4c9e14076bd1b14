/*
 * Accepts one offline "order.item-added" command on an edge node and either journals it or returns
 * a rejected result with a reason code. The request is parsed and checked, the command type must
 * be enabled in configuration, and a trusted clock and the authenticated device lease produce an
 * authority binding. A request whose operation was already accepted is answered from the journal.
 * Otherwise the POS kernel evaluates the item add against pinned bundles. An accepted result then
 * needs a shared lease-retention reservation and a current capability lease before it is appended
 * to the journal, together with any print intents or a not-printed notice. Cancellation is
 * rethrown, a ledger retained for a command that is not journaled is removed again, and only a new
 * insert wakes dispatch.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.Printing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgePosOrderItemAddCommandIntakePipelineV2
{
    /// <summary>
    /// IsSupportedOperation compares the request's entity type with this value, ordinally and
    /// case-sensitively.
    /// </summary>
    private const string EntityType = "order";
    /// <summary>
    /// The only schema version admitted. A request with any other version is refused as unsupported
    /// before its body is parsed.
    /// </summary>
    private const int SchemaVersion = 1;

    private readonly ConfigurationService _configurationService;
    /// <summary>
    /// This clock is read up to three times in one call: for the authority binding, for the replay
    /// lease check, and for the acceptance time that the new-command lease check and the journal
    /// entry use.
    /// </summary>
    private readonly IHybridEdgeBundleClockHighWater _clock;
    private readonly HybridEdgePosOrderItemAddRuntimeService _runtime;
    private readonly IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 _leaseAcquisition;
    private readonly HybridEdgeCommandJournalV2Store _journalStore;
    private readonly IHybridEdgeCommandDispatchWakeSignal _dispatchWakeSignal;
    private readonly IHybridEdgeOfflineCapabilityLeaseRetentionGate _leaseRetentionGate;
    /// <summary>
    /// This stays null when no bundle acquisition is supplied. In that case the kitchen-ticket path
    /// is skipped, and a kernel-planned print intent makes the append throw.
    /// </summary>
    private readonly HybridEdgeOperationBoundPrintAuthorityAcquisitionV1? _printAuthorityAcquisition;
    private readonly HybridEdgeAggregateOverlayStoreV2? _overlayStore;
    private readonly IHybridEdgeLocalOperationBoundPrintAuthorityResolverV1? _fullOfflineShiftPrintAuthorityResolver;
    private readonly Microsoft.Extensions.Logging.ILogger<HybridEdgePosOrderItemAddCommandIntakeServiceV2>? _logger;
    /// <summary>
    /// This is optional. When it is null, no campaign ledger is retained, so the cleanup in
    /// TryAcceptCoreAsync never runs.
    /// </summary>
    private readonly HybridEdgePosOrderItemAddCampaignLedgerStoreV1? _campaignLedgers;

    internal HybridEdgePosOrderItemAddCommandIntakePipelineV2(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater clock,
        HybridEdgePosOrderItemAddRuntimeService runtime,
        IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 leaseAcquisition,
        HybridEdgeCommandJournalV2Store journalStore,
        IHybridEdgeCommandDispatchWakeSignal dispatchWakeSignal,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate leaseRetentionGate,
        ILocalNodeEdgeBundleAcquisition? printAuthorityBundleAcquisition = null,
        HybridEdgeAggregateOverlayStoreV2? overlayStore = null,
        IHybridEdgeLocalOperationBoundPrintAuthorityResolverV1? fullOfflineShiftPrintAuthorityResolver = null,
        Microsoft.Extensions.Logging.ILogger<HybridEdgePosOrderItemAddCommandIntakeServiceV2>? logger = null,
        HybridEdgePosOrderItemAddCampaignLedgerStoreV1? campaignLedgers = null)
    {
        // The seven required dependencies throw on null at construction. The optional ones stay
        // null and turn their features off.
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _leaseAcquisition = leaseAcquisition ?? throw new ArgumentNullException(nameof(leaseAcquisition));
        _journalStore = journalStore ?? throw new ArgumentNullException(nameof(journalStore));
        _dispatchWakeSignal = dispatchWakeSignal ?? throw new ArgumentNullException(nameof(dispatchWakeSignal));
        _leaseRetentionGate = leaseRetentionGate ?? throw new ArgumentNullException(nameof(leaseRetentionGate));
        // Only the bundle acquisition source is injected, and the print-authority helper is built
        // around it here, so both are either present together or absent together.
        _printAuthorityAcquisition = printAuthorityBundleAcquisition == null
            ? null
            : new HybridEdgeOperationBoundPrintAuthorityAcquisitionV1(printAuthorityBundleAcquisition);
        _overlayStore = overlayStore;
        _fullOfflineShiftPrintAuthorityResolver = fullOfflineShiftPrintAuthorityResolver;
        _logger = logger;
        _campaignLedgers = campaignLedgers;
    }

    /// <summary>
    /// This forwards to the core pipeline. The authenticated lease passed here is the only source
    /// of the node, user and device identities that the binding and lease checks compare against.
    /// </summary>
    internal async Task<HybridEdgePosOrderItemAddCommandIntakeResultV2> TryAcceptPostAdmissionAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        return await TryAcceptCoreAsync(request, authenticatedLease, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses and binds the command, answers an accepted replay from the journal, evaluates the
    /// item add against the pinned bundles, retains its campaign ledger, holds a current item-add
    /// capability lease and journals the command. A retained ledger is forgotten again when the
    /// command is not journaled.
    /// </summary>
    private async Task<HybridEdgePosOrderItemAddCommandIntakeResultV2> TryAcceptCoreAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before any parsing, configuration read or clock call.
        cancellationToken.ThrowIfCancellationRequested();
        // Structural rejection comes first, so a malformed request never reaches configuration,
        // the clock, the journal or the kernel.
        if (!TryParseForAdmission(request, out PosOrderItemAddCommand? parsedCommand, out string? rejectionReason))
        {
            return Reject(rejectionReason!);
        }

        Configuration configuration = _configurationService.GetConfiguration();
        // Configuration is read once and the same snapshot is reused for the lease request and the
        // append, so a change in the middle of a request cannot mix two settings.
        if (!configuration.HybridEdge.IsOfflineWriteCommandTypeAllowed("order.item-added"))
        {
            return Reject(HybridEdgePosOrderItemAddCommandIntakeResultV2.DisabledReason);
        }

        // Failing to get trusted time is reported as runtime unavailable, which differs from the
        // journal codes used after evaluation.
        DateTimeOffset trustedNowUtc;
        try
        {
            trustedNowUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return Reject(HybridEdgePosOrderItemAddCommandIntakeResultV2.RuntimeUnavailableReason);
        }

        // The binding is built from the authenticated lease at the trusted time. The second
        // argument is null, so no branch is bound, which matches the rule that item-add requests
        // carry no branch.
        HybridEdgeBundleAcquisitionRequestFactoryResult bindingResult =
            new HybridEdgeBundleAcquisitionRequestFactory(_configurationService)
                .Create(authenticatedLease, null, trustedNowUtc);
        if (!bindingResult.IsCreated || bindingResult.Binding is not { } binding)
        {
            return Reject(HybridEdgePosOrderItemAddCommandIntakeResultV2.AcquisitionBindingRejectedReason);
        }

        // The replay check runs before kernel evaluation. A retry of an operation that was already
        // accepted returns its stored receipt and result hash and is not evaluated again against
        // possibly newer bundles.
        HybridEdgePosOrderItemAddCommandIntakeResultV2? replay = await TryResolveAcceptedReplayAsync(
                request,
                authenticatedLease,
                binding,
                configuration,
                cancellationToken)
            .ConfigureAwait(false);
        if (replay is not null)
        {
            return replay;
        }

        // CreatedAtUtc!.Value cannot fail here, because IsSupportedOperation already required a
        // non-null, non-default UTC timestamp.
        HybridEdgePosOrderItemAddRuntimeResult runtimeResult = await _runtime.ExecuteAsync(
                new HybridEdgePosOrderItemAddRuntimeRequest(
                    binding.AcquisitionRequest,
                    binding.NodeId,
                    binding.UserId,
                    request.OperationId,
                    request.IdempotencyKey,
                    request.CreatedAtUtc!.Value,
                    parsedCommand!),
                cancellationToken)
            .ConfigureAwait(false);
        // Every evidence pin and the kernel result must be present, since CreatePins and
        // AppendAsync dereference them without checking.
        if (!HasCompleteRuntimeResult(runtimeResult))
        {
            return Reject(HybridEdgePosOrderItemAddCommandIntakeResultV2.RuntimeUnavailableReason);
        }

        PosOrderItemAddResult kernelResult = runtimeResult.KernelResult!;
        // The kernel's own rejection code is recorded in bounded form before the generic
        // requires-online reason is returned. Unexpected characters in that code are recorded as
        // "unavailable".
        if (kernelResult.Disposition == PosOrderItemAddDisposition.RequiresOnlineEvaluation)
        {
            HybridEdgeOperationRefusalCode.Record(ToBoundedRejectionCode(kernelResult.RejectionCode));
            return Reject(HybridEdgePosOrderItemAddCommandIntakeResultV2.RequiresOnlineReason);
        }
        // An Accepted disposition alone is not enough. The resulting order and both kernel hashes
        // in lowercase SHA-256 form are needed, because the hashes become journal evidence and the
        // accepted result hash.
        if (kernelResult.Disposition != PosOrderItemAddDisposition.Accepted
            || kernelResult.ResultingOrder is null
            || !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(kernelResult.KernelInputSha256)
            || !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(kernelResult.KernelResultSha256))
        {
            HybridEdgeOperationRefusalCode.Record(ToBoundedRejectionCode(kernelResult.RejectionCode));
            return Reject(HybridEdgePosOrderItemAddCommandIntakeResultV2.KernelRejectedReason);
        }

        // Both flags are read by the finally block. The ledger is removed only when it was
        // retained and the journal did not take the command.
        var retainedLedger = false;
        var journaled = false;
        try
        {
            // The ledger is retained before the lease and journal steps. Any failure or rejection
            // after this point therefore relies on the finally block to remove it.
            if (_campaignLedgers is not null && runtimeResult.CampaignLedger is { } campaignLedger)
            {
                retainedLedger = await _campaignLedgers.RetainAsync(
                        runtimeResult.Binding!.BusinessId,
                        runtimeResult.Binding.NodeId,
                        request.OperationId,
                        campaignLedger,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // The retention key comes from the runtime result's binding, which is the same
            // business, node and device that HasExactLeaseBinding later checks the lease against.
            HybridEdgeOfflineCapabilityLeaseRetentionGateKey retentionKey = HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(
                runtimeResult.Binding!.BusinessId,
                runtimeResult.Binding.NodeId,
                runtimeResult.Binding.DeviceId);
            // The reservation and its activation are held until the try block exits, so they cover
            // lease acquisition, the second clock read and the append. The activation is disposed
            // first because of reverse declaration order.
            await using IHybridEdgeOfflineCapabilityLeaseRetentionReservation reservation = await _leaseRetentionGate
                .ReserveSharedAsync(retentionKey, cancellationToken)
                .ConfigureAwait(false);
            using IDisposable activation = reservation.Activate();
            // Lease request creation uses the authority binding and configuration, not the runtime
            // binding. Missing cloud identity or API settings end here as lease unavailable.
            if (!TryCreateLeaseRequest(binding, configuration, out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest leaseRequest))
            {
                return Reject(HybridEdgePosOrderItemAddCommandIntakeResultV2.CapabilityLeaseUnavailableReason);
            }

            // New commands use the item-add-specific acquisition. The replay path instead calls
            // TryAcquireActiveAsync with the descriptor.
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 lease = await _leaseAcquisition
                .AcquireOrderItemAddAsync(leaseRequest, cancellationToken)
                .ConfigureAwait(false);
            if (lease.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
            {
                return Reject(MapLeaseFailure(lease.Kind));
            }

            // This second clock read is not wrapped like the first. An exception type listed in
            // the handler below becomes journal unavailable, any other type propagates, and the
            // ledger cleanup still runs.
            DateTimeOffset acceptedAtUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            // The lease is checked at the acceptance time that is also journaled, not at the
            // earlier evaluation time.
            if (!HasExactLeaseBinding(lease.State, runtimeResult.Binding, acceptedAtUtc))
            {
                return Reject(HybridEdgePosOrderItemAddCommandIntakeResultV2.CapabilityLeaseUnavailableReason);
            }

            HybridEdgeCommandJournalV2AppendResult appendResult = await AppendAsync(
                    request,
                    parsedCommand!,
                    runtimeResult,
                    lease.State!,
                    binding,
                    configuration,
                    authenticatedLease,
                    acceptedAtUtc,
                    cancellationToken)
                .ConfigureAwait(false);
            // Both a fresh insert and an exact duplicate count as accepted, but only with a
            // non-empty receipt and a positive sequence. For example, an Inserted outcome with
            // sequence 0 falls through to the journal-unavailable rejection.
            if (appendResult.Outcome is HybridEdgeCommandJournalV2AppendOutcome.Inserted
                    or HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate
                && appendResult.ReceiptId is { Length: > 0 } receiptId
                && appendResult.LocalSequence is > 0 and var localSequence)
            {
                // The flag is set before AcceptAndWake runs, so the finally block keeps the
                // retained ledger even if waking dispatch throws.
                journaled = true;
                return AcceptAndWake(receiptId, localSequence, appendResult.Outcome, kernelResult.KernelResultSha256);
            }

            // Only an explicit Conflict outcome gets the conflict code. Every other outcome, or an
            // accepted outcome missing its receipt or sequence, is reported as journal
            // unavailable.
            return Reject(appendResult.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Conflict
                ? HybridEdgePosOrderItemAddCommandIntakeResultV2.JournalConflictReason
                : HybridEdgePosOrderItemAddCommandIntakeResultV2.JournalUnavailableReason);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates unchanged. The finally block still removes a retained
            // ledger, using a token that cannot be cancelled.
            throw;
        }
        catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)
        {
            // This exception comes from the retention gate when it cannot grant the shared
            // reservation, and is reported the same way as a missing lease.
            return Reject(HybridEdgePosOrderItemAddCommandIntakeResultV2.CapabilityLeaseUnavailableReason);
        }
        catch (Exception exception) when (exception is
            ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or CryptographicException
            or JsonException
            or OverflowException
            or SqliteException
            or IOException)
        {
            // Only the exception type name is logged. The message may carry command data, and the
            // exception object is not passed.
            _logger?.LogWarning(
                "Hybrid Edge item-add journal admission failed before commit. FailureType={FailureType}",
                exception.GetType().Name);
            return Reject(HybridEdgePosOrderItemAddCommandIntakeResultV2.JournalUnavailableReason);
        }
        finally
        {
            if (retainedLedger && !journaled)
            {
                await ForgetLedgerAsync(runtimeResult, request.OperationId).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Campaign-ledger removal failures are logged and swallowed so they do not change the intake
    /// result. This must only be called when _campaignLedgers is set.
    /// </summary>
    private async Task ForgetLedgerAsync(HybridEdgePosOrderItemAddRuntimeResult runtimeResult, string operationId)
    {
        try
        {
            // CancellationToken.None is passed so the cleanup still runs after the request has
            // been cancelled.
            await _campaignLedgers!.RemoveAsync(
                runtimeResult.Binding.BusinessId,
                runtimeResult.Binding.NodeId,
                operationId,
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (SqliteException exception)
        {
            // The exception is attached here, unlike in the intake handlers. The ledger row stays
            // behind, and the intake result has already been decided.
            _logger?.LogWarning(
                exception,
                "Hybrid Edge item-add campaign ledger was not removed. OperationId={OperationId}",
                operationId);
        }
    }

    /// <summary>
    /// Returns null when the request has no operational envelope or the journal holds no candidate.
    /// In that case the caller goes on with normal intake. Otherwise it returns a final accepted or
    /// rejected result.
    /// </summary>
    private async Task<HybridEdgePosOrderItemAddCommandIntakeResultV2> TryResolveAcceptedReplayAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        Configuration configuration,
        CancellationToken cancellationToken)
    {
        // Without an operational envelope there is no key to look up an accepted operation, so the
        // request goes through normal intake.
        if (request.OperationalEnvelope is null)
        {
            return null;
        }

        try
        {
            // The journal is searched by the envelope alone. Whether the stored command really
            // belongs to this request is checked separately below.
            HybridEdgeCommandJournalV2AcceptedReplayCandidate candidate = await _journalStore
                .TryReadAcceptedOperationalReplayCandidateAsync(request.OperationalEnvelope, cancellationToken)
                .ConfigureAwait(false);
            // Absent is the only kind that lets intake continue. Every other kind ends the request
            // here with an accepted or rejected result.
            if (candidate.Kind == HybridEdgeCommandJournalV2AcceptedReplayCandidateKind.Absent)
            {
                return null;
            }

            // This is the same descriptor that AppendAsync journals new commands under, so a
            // replayed command is compared against the identity it was stored with.
            HybridEdgePosCommandDescriptorV2 descriptor = HybridEdgePosCommandRegistryV2.Require(
                "order.item-added",
                1,
                "pos-kernel-v13");
            // A candidate that is present but not Found, or that is bound to a different request,
            // descriptor or authority, is a conflict and is never treated as absent.
            if (candidate.Kind != HybridEdgeCommandJournalV2AcceptedReplayCandidateKind.Found
                || !HybridEdgePosCommandIntakeCoreV2.HasExactReplayRequestBinding(
                    request,
                    binding,
                    descriptor,
                    candidate.Command))
            {
                return Reject("edge_pos_order_item_add_journal_conflict");
            }

            // Here the retention key comes from the authority binding, because no runtime
            // evaluation has run on the replay path.
            HybridEdgeOfflineCapabilityLeaseRetentionGateKey gateKey = HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(
                binding.BusinessId,
                binding.NodeId,
                binding.DeviceId);
            // The shared retention reservation is held until this method returns. A reservation
            // the gate cannot grant surfaces as the unavailable exception caught below, and
            // becomes a lease-unavailable rejection.
            await using IHybridEdgeOfflineCapabilityLeaseRetentionReservation reservation = await _leaseRetentionGate
                .ReserveSharedAsync(gateKey, cancellationToken)
                .ConfigureAwait(false);
            using var activation = reservation.Activate();

            // A replay cannot be answered without a lease request, so it is rejected as lease
            // unavailable rather than re-evaluated as a new command.
            if (!TryCreateLeaseRequest(binding, configuration, out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest leaseRequest))
            {
                return Reject("edge_pos_order_item_add_capability_lease_unavailable");
            }

            // The descriptor is passed so the acquired lease is tied to this command type. The
            // state it returns is checked against the journaled command below.
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 lease = await _leaseAcquisition
                .TryAcquireActiveAsync(leaseRequest, descriptor, cancellationToken)
                .ConfigureAwait(false);
            // Unavailable and rate-limited results give the retryable code. Any other failed kind
            // gives the rejected code.
            if (lease.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
            {
                return Reject(MapLeaseFailure(lease.Kind));
            }

            DateTimeOffset trustedNow;
            try
            {
                // Trusted time is read after the lease is acquired, so the activity check uses a
                // moment no earlier than acquisition.
                trustedNow = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return Reject("edge_pos_order_item_add_runtime_unavailable");
            }

            // The replay must be covered by a lease that is active now and matches the identities
            // stored in the journaled command, not only those in the incoming request. The
            // caller's current permissions must also still meet the lease's required permissions.
            if (!HasExactReplayLeaseBinding(lease.State, candidate.Command, trustedNow)
                || !HybridEdgePosCommandIntakeCoreV2.HasCurrentReplayPermissions(
                    authenticatedLease,
                    lease.State.RequiredUserPermissions,
                    null))
            {
                // The lease was acquired at this point, so MapLeaseFailure yields the rejected
                // code, not the unavailable one.
                return Reject(MapLeaseFailure(lease.Kind));
            }

            // The stored command and the envelope are passed together, so the journal resolves the
            // replay against the entry it found.
            HybridEdgeCommandJournalV2AppendResult result = await _journalStore
                .ResolveAcceptedOperationalReplayAsync(candidate.Command, request.OperationalEnvelope, cancellationToken)
                .ConfigureAwait(false);
            // A replay is accepted only as an exact duplicate with a non-empty receipt, a positive
            // sequence and a lowercase SHA-256 result hash. Anything else is reported as a journal
            // conflict.
            if (result is not
                {
                    // Only ExactDuplicate is accepted. An Inserted outcome here would mean the
                    // journal wrote a new row during a replay, and it is treated as a conflict.
                    Outcome: HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate,
                    ReceiptId: { Length: > 0 } receiptId,
                    LocalSequence: > 0 and var localSequence,
                    DeterministicResultHash: { } resultSha256
                }
                || !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(resultSha256))
            {
                // A missing or malformed stored result hash gives the same conflict code as a
                // binding mismatch.
                return Reject("edge_pos_order_item_add_journal_conflict");
            }

            // The outcome is ExactDuplicate here, so AcceptAndWake does not signal dispatch for a
            // replay.
            return AcceptAndWake(
                receiptId,
                localSequence,
                result.Outcome,
                resultSha256);
        }
        catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)
        {
            // This is the same mapping the new-command path uses when the gate cannot grant the
            // shared reservation.
            return Reject("edge_pos_order_item_add_capability_lease_unavailable");
        }
        catch (Exception exception) when (exception is
            ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or System.Security.Cryptography.CryptographicException
            or JsonException
            or OverflowException
            or SqliteException
            or IOException)
        {
            // Journal read failures and validation failures of the stored command share the
            // journal-unavailable code.
            _logger?.LogWarning(
                "Hybrid Edge item-add replay failed. FailureType={FailureType}",
                exception.GetType().Name);
            return Reject("edge_pos_order_item_add_journal_unavailable");
        }
    }

    /// <summary>
    /// This checks that a lease covers a replay of an already journaled command. Every identity
    /// comes from the stored command, and the lease must be active at trustedNow.
    /// </summary>
    private static bool HasExactReplayLeaseBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2? lease,
        HybridEdgeTypedPosCommandV2 command,
        DateTimeOffset trustedNow)
    {
        // The stored user ID must be in lowercase or uppercase "D" GUID form, because the lease
        // keeps a Guid and the two values are compared as Guids.
        if (lease is null || !Guid.TryParseExact(command.UserId, "D", out Guid userId))
        {
            return false;
        }

        // ValidateState is not wrapped in a try/catch here. An ArgumentException it raises reaches
        // the caller's handler as a journal-unavailable rejection, rather than a false result.
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease);
        // The branch is compared with the branch stored in the command. The new-command check,
        // HasExactLeaseBinding, requires the lease to have no branch at all.
        return lease.BusinessId == command.BusinessId
            && lease.BranchId == command.BranchId
            && lease.UserId == userId
            && lease.RoleVersion == command.RoleVersion
            && lease.NodeId == command.NodeId
            && lease.LocalDeviceId == command.DeviceId
            && lease.UserScopeSha256 == command.UserScopeSha256
            && HybridEdgeOfflineCapabilityLeaseBindingGuardsV2.MatchesDescriptorAndUserPermissions(
                lease,
                command.Descriptor,
                default)
            && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(lease, trustedNow);
    }

    /// <summary>
    /// Builds the typed journal command from the parsed body, the runtime evidence and the acquired
    /// lease. It decides whether print intents, a kitchen ticket or a not-printed notice go with
    /// it, and appends everything in one request.
    /// </summary>
    private async Task<HybridEdgeCommandJournalV2AppendResult> AppendAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        PosOrderItemAddCommand parsedCommand,
        HybridEdgePosOrderItemAddRuntimeResult runtimeResult,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeBundleAcquisitionAuthorityBinding authorityBinding,
        Configuration configuration,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        // The descriptor is looked up again here so the journaled command type, version and kernel
        // name match the replay lookup and the lease guard.
        HybridEdgePosCommandDescriptorV2 descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.item-added",
            1,
            "pos-kernel-v13");
        // The canonical payload is created outside the try block. If creating it fails there is no
        // buffer to zero.
        byte[] payload = HybridEdgePosOrderItemAddCommandParserV2.CreateCanonicalPayload(parsedCommand);
        try
        {
            var binding = runtimeResult.Binding;
            // The branch is always null, which matches the admission rule that forbids a branch.
            // The lease ID in "D" form and its fencing epoch tie the command to the lease that
            // covered it.
            HybridEdgeTypedPosCommandV2 command = HybridEdgeTypedPosCommandV2.Create(
                descriptor,
                request.OperationId,
                request.IdempotencyKey,
                binding.BusinessId,
                branchId: null,
                binding.NodeId,
                binding.DeviceId,
                binding.UserId,
                binding.UserScopeSha256,
                binding.RoleVersion,
                lease.LeaseId.ToString("D"),
                lease.FencingEpoch,
                request.CreatedAtUtc!.Value,
                parsedCommand.OrderStableSyncId,
                parsedCommand.ExpectedOrderVersion,
                payload,
                CreatePins(runtimeResult));
            // The kernel input and result hashes are stored as evidence. The result hash is also
            // the one returned to the caller on acceptance.
            HybridEdgeCommandKernelEvidenceV2 kernelEvidence = new(
                runtimeResult.KernelResult.KernelInputSha256,
                runtimeResult.KernelResult.KernelResultSha256);
            // The lease binding is derived from the same lease state that HasExactLeaseBinding
            // validated moments earlier.
            HybridEdgeOfflineCapabilityLeaseBinding leaseBinding = HybridEdgeOfflineCapabilityLeaseBinding.FromState(lease);
            // This first pass uses the kernel's own side-effect intents, without the
            // kitchen-ticket flag.
            ImmutableArray<PosOperationBoundPrintIntentV1> pendingPrintIntents = CreatePrintIntents(command, runtimeResult.KernelResult);
            // The envelope is stored with the command, which lets a later retry find it through
            // TryResolveAcceptedReplayAsync.
            HybridEdgeCommandJournalV2AppendRequest appendRequest = new(
                command,
                kernelEvidence,
                leaseBinding,
                request.OperationalEnvelope);
            // These two locals carry the result of the optional kitchen-ticket lookup into the
            // print branches below.
            HybridEdgeOperationBoundPrintAuthoritySnapshotV1? acquiredAuthority = null;
            bool printAuthorityUnavailable = false;
            // Kitchen-ticket authority is fetched here only when the kernel planned no print
            // intents and at least one added line is not held. If every line is held, nothing is
            // sent to the kitchen, so no authority or notice is attached.
            if (pendingPrintIntents.IsDefaultOrEmpty
                && _printAuthorityAcquisition is not null
                && runtimeResult.KernelResult.AddedLines.Any(line => !line.IsHeld))
            {
                // Authority is fetched from cache for the cloud bridge device named in the lease,
                // using the original authority binding's user and node.
                HybridEdgeOperationBoundPrintAuthorityAcquisitionResultV1 authority = await _printAuthorityAcquisition
                    .AcquireCachedAsync(
                        authorityBinding.AcquisitionRequest,
                        authorityBinding.NodeId,
                        authorityBinding.UserId,
                        lease.CloudBridgeDeviceId,
                        cancellationToken)
                    .ConfigureAwait(false);
                // All three policy flags must be on to turn this into a kitchen ticket. If any is
                // off, the intents stay empty and the command is journaled with no print side
                // effect and no not-printed notice.
                if (authority is { IsAvailable: true, PrintAuthority: { } policyAuthority }
                    && policyAuthority.Policy is { PrinterModuleEnabled: true, AutoPrintKitchenOrders: true, PrintOrderModifications: true })
                {
                    // Intents are rebuilt with kitchenTicket set. If the kernel produced no
                    // side-effect intents at all, CreatePrintIntents still returns empty, and no
                    // kitchen ticket is journaled.
                    pendingPrintIntents = CreatePrintIntents(command, runtimeResult.KernelResult, kitchenTicket: true);
                    acquiredAuthority = policyAuthority;
                }

                // This is set whenever authority could not be read, even when a policy was read
                // but disabled printing. Only an unavailable authority leads to the not-printed
                // notice further down.
                printAuthorityUnavailable = !authority.IsAvailable;
            }
            // From here the request gets either print intents with authority, a kitchen-ticket
            // notice, or nothing.
            if (!pendingPrintIntents.IsDefaultOrEmpty)
            {
                // An exact duplicate is returned before any print authority is attached. A
                // replayed command then reuses its stored result instead of recording a second set
                // of print intents.
                HybridEdgeCommandJournalV2AppendResult probe = await _journalStore
                    .ResolveAcceptedAsync(appendRequest, cancellationToken)
                    .ConfigureAwait(false);
                if (probe.Outcome == HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate)
                {
                    return probe;
                }

                // Intents can only be non-empty here when the kernel planned them itself. Without
                // an acquisition service, authority cannot be bound to them, so the append is
                // aborted.
                if (_printAuthorityAcquisition is null)
                {
                    // This throws an InvalidOperationException, which the caller's filter turns
                    // into a journal-unavailable rejection, and any retained ledger is then
                    // removed.
                    throw new InvalidOperationException("Operation-bound print authority is unavailable.");
                }

                // The snapshot fetched above is reused so the policy that enabled the kitchen
                // ticket is the one bound to the intents. The second fetch is only for intents the
                // kernel planned itself.
                HybridEdgeOperationBoundPrintAuthoritySnapshotV1? printAuthority = acquiredAuthority;
                if (printAuthority is null)
                {
                    // A second cached fetch is made only when no kitchen-ticket authority was kept
                    // earlier, that is, for intents the kernel planned itself.
                    HybridEdgeOperationBoundPrintAuthorityAcquisitionResultV1 authority = await _printAuthorityAcquisition
                        .AcquireCachedAsync(
                            authorityBinding.AcquisitionRequest,
                            authorityBinding.NodeId,
                            authorityBinding.UserId,
                            lease.CloudBridgeDeviceId,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // An unavailable authority leaves printAuthority null, and the intents are
                    // then replaced by a not-printed notice.
                    printAuthority = authority is { IsAvailable: true } ? authority.PrintAuthority : null;
                }

                if (printAuthority is not null)
                {
                    // The intents are composed onto any existing side effect, and the authority is
                    // stored on the request, so the journal binds the printer policy that was in
                    // force.
                    appendRequest = appendRequest with
                    {
                        TransactionalSideEffect = HybridEdgePosOrderSnapshotOverlayV1.Compose(
                            appendRequest.TransactionalSideEffect,
                            new HybridEdgeOperationBoundPrintIntentSideEffectV1(
                                pendingPrintIntents,
                                printAuthority,
                                shiftAuthority: null)),
                        PrintAuthority = printAuthority
                    };
                }
                else
                {
                    // Intents without authority are dropped. The command is still journaled, with
                    // a notice that the kitchen ticket was not prepared.
                    appendRequest = appendRequest with
                    {
                        TransactionalSideEffect = HybridEdgePosOrderSnapshotOverlayV1.Compose(
                            appendRequest.TransactionalSideEffect,
                            HybridEdgePrintNotPreparedNoticeSideEffectV1.KitchenTicket)
                    };
                }
            }
            else if (printAuthorityUnavailable)
            {
                // This covers a kitchen-ticket lookup that failed while no intents were planned,
                // so the order is saved with a visible not-printed notice.
                appendRequest = appendRequest with
                {
                    TransactionalSideEffect = HybridEdgePosOrderSnapshotOverlayV1.Compose(
                        appendRequest.TransactionalSideEffect,
                        HybridEdgePrintNotPreparedNoticeSideEffectV1.KitchenTicket)
                };
            }

            // The print side effect or notice travels inside the append request. It is therefore
            // written together with the command, or not written at all.
            return await _journalStore
                .AppendAsync(appendRequest, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // The canonical payload is zeroed on every exit, including exceptions and the early
            // duplicate return.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    private static ImmutableArray<PosOperationBoundPrintIntentV1> CreatePrintIntents(
        HybridEdgeTypedPosCommandV2 command,
        PosOrderItemAddResult result,
        bool kitchenTicket = false)
    {
        // Held lines are never printed. A default AddedLines array is treated as empty instead of
        // throwing.
        PosOrderItemAddLineResult[] lines = result.AddedLines.IsDefault
            ? Array.Empty<PosOrderItemAddLineResult>()
            : result.AddedLines.Where(line => !line.IsHeld).ToArray();
        PosOpenOrderSnapshot? order = result.ResultingOrder;
        // No order snapshot, no kernel side effects, or no unheld lines means no print intents.
        // With no intents, the kitchen-ticket path in AppendAsync may still run.
        if (order is null || result.SideEffectIntents.IsDefaultOrEmpty || lines.Length == 0)
        {
            return ImmutableArray<PosOperationBoundPrintIntentV1>.Empty;
        }

        // The ticket JSON carries a fixed branch name, the kitchen-ticket flag as 1 or 0, order
        // totals and the command time. The order number is the first eight characters of the sync
        // ID with dashes removed: "3f2a9c1e-…" gives "3f2a9c1e". If fewer than eight characters
        // remain, the range throws an ArgumentException, which the intake handler reports as
        // journal unavailable.
        string data = JsonSerializer.Serialize(new
        {
            branchName = "KITCHEN",
            kitchenTicket = kitchenTicket ? 1 : 0,
            orderUuid = order.OrderStableSyncId,
            orderNumber = order.OrderStableSyncId.Replace("-", string.Empty, StringComparison.Ordinal)[..8],
            orderType = order.OrderType,
            items = lines.Select(CreatePrintItem),
            totals = new
            {
                subtotal = order.TotalAmount,
                discount = order.DiscountAmount,
                tax = order.TaxAmount,
                total = order.FinalAmount
            },
            createdAt = command.CreatedAtUtc
        });
        // For a kitchen ticket, the planner adds a kitchen ticket for this order under
        // "kitchen.order-updated" to the kernel's intents. Otherwise the kernel's intents are used
        // as they are.
        var kernelSideEffects = kitchenTicket
            ? PosOperationBoundPrintIntentPlannerV1.WithKitchenTicket(
                result.SideEffectIntents,
                "kitchen.order-updated",
                order.OrderStableSyncId)
            : result.SideEffectIntents;
        // Each intent is tied to the operation ID and command type, so print output can be traced
        // to the journaled command.
        return PosOperationBoundPrintIntentPlannerV1.FromKernelSideEffects(
            command.OperationId,
            command.CommandType,
            kernelSideEffects,
            data);
    }

    /// <summary>
    /// Builds one kitchen-ticket line. Each selected option becomes a dictionary holding only its
    /// name, and a default options array becomes an empty one.
    /// </summary>
    private static object CreatePrintItem(PosOrderItemAddLineResult line)
    {
        // Lines with an extra charge add a leading price field. Otherwise both shapes are the
        // same.
        if (line.ExtraChargePerUnit != 0m)
        {
            return new
            {
                price = line.ExtraChargePerUnit,
                name = line.ProductName,
                quantity = line.Quantity,
                unitPrice = line.UnitPrice,
                totalPrice = line.TotalPrice,
                notes = line.Notes,
                productStableSyncId = line.ProductStableSyncId,
                options = line.SelectedOptions.IsDefault
                    ? Array.Empty<Dictionary<string, string>>()
                    : line.SelectedOptions.Select(option => new Dictionary<string, string>
                    {
                        ["name"] = option.OptionName
                    }).ToArray()
            };
        }

        return new
        {
            name = line.ProductName,
            quantity = line.Quantity,
            unitPrice = line.UnitPrice,
            totalPrice = line.TotalPrice,
            notes = line.Notes,
            productStableSyncId = line.ProductStableSyncId,
            options = line.SelectedOptions.IsDefault
                ? Array.Empty<Dictionary<string, string>>()
                : line.SelectedOptions.Select(option => new Dictionary<string, string>
                {
                    ["name"] = option.OptionName
                }).ToArray()
        };
    }

    /// <summary>
    /// The pin order is fixed: bootstrap, catalog, floor, inventory. Each pin records the exact
    /// bundle snapshot the kernel evaluated against.
    /// </summary>
    private static ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> CreatePins(
        HybridEdgePosOrderItemAddRuntimeResult result) => ImmutableCollectionsMarshal.AsImmutableArray(
        [
            CreatePin("pos-bootstrap-v1", result.Binding, result.BootstrapEvidence),
            CreatePin("pos-catalog-v1", result.Binding, result.CatalogEvidence),
            CreatePin("pos-floor-v1", result.Binding, result.FloorEvidence),
            CreatePin("pos-inventory-order-lifecycle-catalog-v2", result.Binding, result.InventoryEvidence)
        ]);

    /// <summary>
    /// Each pin combines the runtime binding's identity fields with one bundle's generation ID,
    /// snapshot version and payload hash. Dispatch can then tell exactly which bundle state the
    /// kernel used.
    /// </summary>
    private static HybridEdgeCommandDispatchBundlePinV2 CreatePin(
        string bundleType,
        HybridEdgePosOrderItemAddRuntimeBinding binding,
        HybridEdgePosOrderItemAddBundleEvidence evidence) => new(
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

    /// <summary>
    /// Builds the cloud lease-acquisition request from configuration and the authority binding. It
    /// returns false instead of throwing, so both callers can map the failure to lease unavailable.
    /// </summary>
    private static bool TryCreateLeaseRequest(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        Configuration configuration,
        out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request)
    {
        // The out value is null on every false return, so callers must not use it unless the
        // method returned true.
        request = null;
        // A null or empty cloud device ID, a blank API URL, or a user ID that is not a non-empty
        // GUID in "D" format means no lease request can be made. The caller reports this as lease
        // unavailable.
        if (configuration.DeviceId is not { } cloudBridgeDeviceId
            || cloudBridgeDeviceId == Guid.Empty
            || string.IsNullOrWhiteSpace(configuration.ApiUrl)
            || !Guid.TryParseExact(binding.UserId, "D", out Guid userId)
            || userId == Guid.Empty)
        {
            return false;
        }

        // Constructor validation failures, caught as ArgumentException, also yield false rather
        // than escaping into the caller's broader handlers.
        try
        {
            // No command evidence is attached. The principal-lease expectation pins the cloud
            // device, business, node, device, user, role version and principal-lease expiry.
            request = new HybridEdgeOfflineCapabilityLeaseAcquisitionRequest(
                new HybridEdgeOfflineCapabilityLeaseCloudAuthority(
                    configuration.ApiUrl,
                    binding.AcquisitionRequest.DeviceToken,
                    binding.DeviceId,
                    binding.AcquisitionRequest.PrincipalLease,
                    binding.AcquisitionRequest.ManagedLanSessionId),
                new HybridEdgePrincipalLeaseLocatorExpectation(
                    cloudBridgeDeviceId,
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
        catch (ArgumentException)
        {
            request = null;
            return false;
        }
    }

    /// <summary>
    /// Checks that a freshly acquired lease exactly matches the runtime binding that the kernel
    /// evaluated under, and is active at the acceptance time.
    /// </summary>
    private static bool HasExactLeaseBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2? lease,
        HybridEdgePosOrderItemAddRuntimeBinding binding,
        DateTimeOffset trustedNowUtc)
    {
        // A user ID that does not parse as a "D" GUID cannot be compared with the lease's Guid, so
        // the lease is treated as not matching.
        if (lease is null || !Guid.TryParseExact(binding.UserId, "D", out Guid userId))
        {
            return false;
        }

        // Unlike the replay check, an invalid lease state here gives false and therefore a
        // lease-unavailable rejection.
        try
        {
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease);
        }
        catch (ArgumentException)
        {
            return false;
        }

        // The lease must carry no branch, matching admission. Strings are compared ordinally, so a
        // difference only in letter case is a mismatch.
        return lease.BusinessId == binding.BusinessId
            && !lease.BranchId.HasValue
            && lease.UserId == userId
            && lease.RoleVersion == binding.RoleVersion
            && string.Equals(lease.NodeId, binding.NodeId, StringComparison.Ordinal)
            && string.Equals(lease.LocalDeviceId, binding.DeviceId, StringComparison.Ordinal)
            && string.Equals(lease.UserScopeSha256, binding.UserScopeSha256, StringComparison.Ordinal)
            && HybridEdgeOfflineCapabilityLeaseBindingGuardsV2.MatchesDescriptorAndUserPermissions(
                lease,
                HybridEdgePosCommandRegistryV2.Require("order.item-added", 1, "pos-kernel-v13"),
                default)
            && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(lease, trustedNowUtc);
    }

    /// <summary>
    /// Every field tested here is later dereferenced without a null check by CreatePins,
    /// AppendAsync or TryAcceptCoreAsync.
    /// </summary>
    private static bool HasCompleteRuntimeResult(HybridEdgePosOrderItemAddRuntimeResult result) => result is
    {
        IsEvaluated: true,
        Binding: not null,
        BootstrapEvidence: not null,
        CatalogEvidence: not null,
        FloorEvidence: not null,
        InventoryEvidence: not null,
        KernelResult: not null
    };

    /// <summary>
    /// This is internal and static, so admission can be checked without an instance. It returns
    /// true only with a non-null command and a null reason.
    /// </summary>
    internal static bool TryParseForAdmission(
        HybridEdgeOperationIntakeRequestV2 request,
        [NotNullWhen(true)] out PosOrderItemAddCommand? parsedCommand,
        out string? rejectionReason)
    {
        // A null request throws, unlike every other failure here, which returns a reason code.
        ArgumentNullException.ThrowIfNull(request);
        parsedCommand = null;
        // Envelope fields are checked before the body, so an unsupported operation is never
        // parsed.
        if (!IsSupportedOperation(request))
        {
            rejectionReason = "edge_pos_order_item_add_operation_unsupported";
            return false;
        }

        // The parser's own success flag is not trusted alone. A null command, or identities that
        // are not canonical, also make the body invalid.
        if (!HybridEdgePosOrderItemAddCommandParserV2.TryParse(request, out parsedCommand)
            || parsedCommand is null
            || !HasCanonicalRequestIdentities(request))
        {
            // The out command is reset so a half-parsed command is never visible to the caller on
            // failure.
            parsedCommand = null;
            rejectionReason = "edge_pos_order_item_add_body_invalid";
            return false;
        }

        rejectionReason = null;
        return true;
    }

    /// <summary>
    /// The timestamp must be present, non-default and at offset zero. A value at +02:00 is rejected
    /// even when it names the same instant as a UTC value.
    /// </summary>
    private static bool IsSupportedOperation(HybridEdgeOperationIntakeRequestV2 request) =>
        request.EntityType.Equals(EntityType, StringComparison.Ordinal)
        && request.OperationType.Equals("order.item-added", StringComparison.Ordinal)
        && request.SchemaVersion == SchemaVersion
        && !request.BranchId.HasValue
        && request.CreatedAtUtc is { } createdAt
        && createdAt != default
        && createdAt.Offset == TimeSpan.Zero;

    /// <summary>
    /// The operation ID must round-trip exactly through Guid "D" formatting, which is lowercase. An
    /// uppercase GUID parses but fails the ordinal comparison, and the empty GUID is refused.
    /// </summary>
    private static bool HasCanonicalRequestIdentities(HybridEdgeOperationIntakeRequestV2 request) =>
        Guid.TryParseExact(request.OperationId, "D", out Guid operationId)
        && operationId != Guid.Empty
        && string.Equals(request.OperationId, operationId.ToString("D"), StringComparison.Ordinal)
        && HasCanonicalDurableIdentity(request.IdempotencyKey, 128);

    /// <summary>
    /// The value must be 1 to maximumLength characters drawn only from ASCII letters, digits and -
    /// _ . : ~. A padded value fails the trim comparison, and so does the character check.
    /// </summary>
    private static bool HasCanonicalDurableIdentity(string? value, int maximumLength) =>
        value is { Length: > 0 }
        && value.Length <= maximumLength
        && string.Equals(value, value.Trim(), StringComparison.Ordinal)
        && value.All(static character => character is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z')
            or (>= '0' and <= '9') or '-' or '_' or '.' or ':' or '~');

    /// <summary>
    /// Codes longer than 128 characters, or containing anything other than lowercase letters,
    /// digits, _ and -, collapse to "unavailable".
    /// </summary>
    private static string ToBoundedRejectionCode(string? value) =>
        value is { Length: > 0 and <= 128 } && value.All(static character =>
            character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-')
            ? value
            : "unavailable";

    /// <summary>
    /// Cloud and local unavailability map to the retryable unavailable code. Every other kind,
    /// including Acquired, maps to rejected.
    /// </summary>
    private static string MapLeaseFailure(HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind kind) => kind is
        HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Unavailable or
        HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.RateLimited
        ? "edge_pos_order_item_add_capability_lease_unavailable"
        : "edge_pos_order_item_add_capability_lease_rejected";

    /// <summary>
    /// Every rejection goes through this helper, so all reason strings reach one result factory.
    /// </summary>
    private static HybridEdgePosOrderItemAddCommandIntakeResultV2 Reject(string reason) =>
        HybridEdgePosOrderItemAddCommandIntakeResultV2.Rejected(reason);

    /// <summary>
    /// Builds the accepted result. For a new command the hash comes from the kernel, and for a
    /// replay it is the one stored in the journal.
    /// </summary>
    private HybridEdgePosOrderItemAddCommandIntakeResultV2 AcceptAndWake(
        string receiptId,
        long localSequence,
        HybridEdgeCommandJournalV2AppendOutcome outcome,
        string resultSha256)
    {
        // Dispatch is only woken for a newly appended command. Duplicates were already signalled
        // when they were first appended.
        if (outcome == HybridEdgeCommandJournalV2AppendOutcome.Inserted)
        {
            // The signal carries no data. It only tells the dispatch loop that the journal has a
            // new entry to send.
            _dispatchWakeSignal.Signal();
        }

        // Duplicates and replays return the receipt and sequence of the original entry, so callers
        // see the same identifiers on every retry.
        return HybridEdgePosOrderItemAddCommandIntakeResultV2.Accepted(receiptId, localSequence, resultSha256);
    }
}

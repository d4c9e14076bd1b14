/*
 * Admits an order item-quantity update into the offline command journal. The admission runs inside
 * the session coordinator's acceptance scope. It checks the envelope and body and confirms that
 * configuration allows the command offline. It then reads trusted time, builds an acquisition
 * binding and runs the quantity runtime, which yields bundle evidence and a kernel result. The
 * kernel's updated lines decide the lease direction. Under a shared retention reservation, an
 * active capability lease for that direction is acquired and checked against the runtime binding
 * at a fresh trusted time. The typed command is appended with pins, kernel hashes and the lease
 * binding. Dispatch is woken only when a new journal row is inserted.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Serilog;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Validates an item-quantity command against captured bundles, leases one current capability
/// receipt for the direction of the change, appends the command to the journal and wakes dispatch.
/// </summary>
internal sealed class HybridEdgePosOrderItemQuantityCommandIntakeCoreServiceV2
    : IHybridEdgePosOrderItemQuantityCommandIntakeCoreServiceV2
{
    private const string EntityType = "order";
    private const int SchemaVersion = 1;

    private readonly ConfigurationService _configurationService;
    private readonly IHybridEdgeBundleClockHighWater _clock;
    private readonly HybridEdgePosOrderItemQuantityRuntimeService _runtime;
    private readonly IHybridEdgePosOrderItemQuantityCapabilityLeaseAcquisitionV2 _leaseAcquisition;
    private readonly HybridEdgeCommandJournalV2Store _journalStore;
    private readonly IHybridEdgeCommandDispatchWakeSignal _dispatchWakeSignal;
    private readonly HybridEdgeDeviceSessionTransitionCoordinator _sessionTransitionCoordinator;
    private readonly IHybridEdgeOfflineCapabilityLeaseRetentionGate _leaseRetentionGate;
    /// <summary>
    /// Null when no print bundle acquisition is supplied. It is passed as-is to the change-ticket
    /// append.
    /// </summary>
    private readonly HybridEdgeOperationBoundPrintAuthorityAcquisitionV1? _printAuthorityAcquisition;

    internal HybridEdgePosOrderItemQuantityCommandIntakeCoreServiceV2(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater clock,
        HybridEdgePosOrderItemQuantityRuntimeService runtime,
        IHybridEdgePosOrderItemQuantityCapabilityLeaseAcquisitionV2 leaseAcquisition,
        HybridEdgeCommandJournalV2Store journalStore,
        IHybridEdgeCommandDispatchWakeSignal dispatchWakeSignal,
        HybridEdgeDeviceSessionTransitionCoordinator sessionTransitionCoordinator,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate leaseRetentionGate,
        ILocalNodeEdgeBundleAcquisition? printAuthorityBundleAcquisition = null)
    {
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _leaseAcquisition = leaseAcquisition ?? throw new ArgumentNullException(nameof(leaseAcquisition));
        _journalStore = journalStore ?? throw new ArgumentNullException(nameof(journalStore));
        _dispatchWakeSignal = dispatchWakeSignal ?? throw new ArgumentNullException(nameof(dispatchWakeSignal));
        _sessionTransitionCoordinator = sessionTransitionCoordinator
            ?? throw new ArgumentNullException(nameof(sessionTransitionCoordinator));
        _leaseRetentionGate = leaseRetentionGate ?? throw new ArgumentNullException(nameof(leaseRetentionGate));
        _printAuthorityAcquisition = printAuthorityBundleAcquisition is null
            ? null
            : new HybridEdgeOperationBoundPrintAuthorityAcquisitionV1(printAuthorityBundleAcquisition);
    }

    /// <summary>
    /// The core runs with the token that RunCommandAcceptanceAsync hands it, not with the caller's
    /// token directly.
    /// </summary>
    public Task<HybridEdgePosOrderItemQuantityCommandIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return _sessionTransitionCoordinator.RunCommandAcceptanceAsync(
            token => TryAcceptCoreAsync(request, authenticatedLease, token),
            cancellationToken);
    }

    /// <summary>
    /// Only order.item-quantity-updated at schema 1 on an order, with no branch, a zero-offset
    /// creation time, canonical identities and a body that parses.
    /// </summary>
    internal static bool TryParseForAdmission(
        HybridEdgeOperationIntakeRequestV2 request,
        [NotNullWhen(true)] out PosOrderItemQuantityCommand? parsedCommand,
        out string rejectionReason)
    {
        ArgumentNullException.ThrowIfNull(request);
        parsedCommand = null;
        // Envelope failures report UnsupportedOperationReason, which is kept separate from the
        // body failures below. A default creation time is refused even though its offset is zero.
        if (!request.EntityType.Equals(EntityType, StringComparison.Ordinal)
            || !request.OperationType.Equals("order.item-quantity-updated", StringComparison.Ordinal)
            || request.SchemaVersion != SchemaVersion
            || request.BranchId is not null
            || request.CreatedAtUtc is not { } createdAtUtc
            || createdAtUtc == default
            || createdAtUtc.Offset != TimeSpan.Zero)
        {
            rejectionReason = HybridEdgePosOrderItemQuantityCommandIntakeResultV2.UnsupportedOperationReason;
            return false;
        }
        // The operation id must round-trip through the "D" format, which writes lowercase. An
        // uppercase GUID therefore parses but fails the ordinal comparison. The idempotency key
        // must be 1 to 128 characters of ASCII letters, digits, '-', '.', ':', '_' or '~', so
        // "pos:42_a" passes and "pos 42" fails.
        if (!HybridEdgePosOrderItemQuantityCommandParserV2.TryParse(request, out parsedCommand)
            || parsedCommand is null
            || !Guid.TryParseExact(request.OperationId, "D", out var operationId)
            || operationId == Guid.Empty
            || !string.Equals(request.OperationId, operationId.ToString("D"), StringComparison.Ordinal)
            || request.IdempotencyKey is not { Length: > 0 and <= 128 } key
            || !key.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or ':' or '_' or '~'))
        {
            // Reset so that a false return never hands out a command that parsed but was rejected.
            parsedCommand = null;
            rejectionReason = HybridEdgePosOrderItemQuantityCommandIntakeResultV2.BodyInvalidReason;
            return false;
        }

        rejectionReason = string.Empty;
        return true;
    }

    private async Task<HybridEdgePosOrderItemQuantityCommandIntakeResultV2> TryAcceptCoreAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!TryParseForAdmission(request, out var parsedCommand, out var rejectionReason))
        {
            return Reject(rejectionReason);
        }

        // The configuration is read once and reused later to build the lease request.
        var configuration = _configurationService.GetConfiguration();
        if (!configuration.HybridEdge.IsOfflineWriteCommandTypeAllowed("order.item-quantity-updated"))
        {
            return Reject(HybridEdgePosOrderItemQuantityCommandIntakeResultV2.DisabledReason);
        }

        DateTimeOffset trustedNowUtc;
        try
        {
            // Cancellation propagates. Any other clock failure is reported as runtime-unavailable,
            // with knownNotCommitted set because nothing has been journaled yet.
            trustedNowUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return Reject(HybridEdgePosOrderItemQuantityCommandIntakeResultV2.RuntimeUnavailableReason, true);
        }

        var bindingResult = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService)
            .Create(authenticatedLease, null, trustedNowUtc);
        if (!bindingResult.IsCreated || bindingResult.Binding is not { } binding)
        {
            return Reject(HybridEdgePosOrderItemQuantityCommandIntakeResultV2.AcquisitionBindingRejectedReason);
        }

        // CreatedAtUtc is non-null here because TryParseForAdmission required it.
        var runtimeResult = await _runtime.ExecuteAsync(
                new HybridEdgePosOrderItemQuantityRuntimeRequest(
                    binding.AcquisitionRequest,
                    binding.NodeId,
                    binding.UserId,
                    request.OperationId,
                    request.IdempotencyKey,
                    request.CreatedAtUtc!.Value,
                    parsedCommand),
                cancellationToken)
            .ConfigureAwait(false);
        // All three fixed evidence items, the binding and the kernel result must be present;
        // anything less counts as an unavailable runtime.
        if (runtimeResult is not
            {
                IsEvaluated: true, Binding: not null, BootstrapEvidence: not null, FloorEvidence: not null,
                InventoryEvidence: not null, KernelResult: not null
            })
        {
            return Reject(HybridEdgePosOrderItemQuantityCommandIntakeResultV2.RuntimeUnavailableReason, true);
        }

        var kernelResult = runtimeResult.KernelResult;
        // An online-only verdict records the kernel's refusal code and returns the RequiresOnline
        // result instead of a rejection.
        if (kernelResult.Disposition == PosOrderItemQuantityDisposition.RequiresOnlineEvaluation)
        {
            HybridEdgeOperationRefusalCode.Record(kernelResult.RejectionCode);
            return HybridEdgePosOrderItemQuantityCommandIntakeResultV2.RequiresOnline();
        }
        // Even an Accepted disposition is refused unless it carries a resulting order, at least
        // one updated line and lowercase SHA-256 pre-state and result hashes.
        if (kernelResult.Disposition != PosOrderItemQuantityDisposition.Accepted
            || kernelResult.ResultingOrder is null
            || kernelResult.UpdatedLines.IsDefaultOrEmpty
            || !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(kernelResult.PreStateSha256)
            || !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(kernelResult.ResultSha256))
        {
            HybridEdgeOperationRefusalCode.Record(kernelResult.RejectionCode);
            return Reject(HybridEdgePosOrderItemQuantityCommandIntakeResultV2.KernelRejectedReason);
        }

        // The lease covers the direction of the change: only increases, only decreases, or both.
        var increases = kernelResult.UpdatedLines.Any(line => line.QuantityDelta > 0m);
        // For deltas of +2 and -1 the direction is Mixed, for -1 alone Decrease, and for +2 alone
        // Increase. Lines whose deltas are all zero also fall through to Increase.
        var decreases = kernelResult.UpdatedLines.Any(line => line.QuantityDelta < 0m);
        var direction = increases && decreases
            ? HybridEdgeOrderItemQuantityLeaseDirectionV2.Mixed
            : decreases
                ? HybridEdgeOrderItemQuantityLeaseDirectionV2.Decrease
                : HybridEdgeOrderItemQuantityLeaseDirectionV2.Increase;
        // The rule's RequiredUserPermissions are what HasExactLeaseBinding demands of the acquired
        // lease.
        var leaseBindingRule = HybridEdgeOrderItemQuantityLeaseBindingV2.Require(direction);

        try
        {
            // The key is built from the runtime binding's business, node and device. The shared
            // reservation and its activation stay held through lease acquisition, validation and
            // append, and are released in reverse order on exit.
            var retentionKey = HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(
                runtimeResult.Binding.BusinessId,
                runtimeResult.Binding.NodeId,
                runtimeResult.Binding.DeviceId);
            await using var reservation = await _leaseRetentionGate
                .ReserveSharedAsync(retentionKey, cancellationToken)
                .ConfigureAwait(false);
            using var activation = reservation.Activate();
            if (!TryCreateLeaseRequest(binding, configuration, out var leaseRequest))
            {
                return Reject(HybridEdgePosOrderItemQuantityCommandIntakeResultV2.CapabilityLeaseUnavailableReason, true);
            }

            var leaseResult = await _leaseAcquisition
                .TryAcquireActiveAsync(leaseRequest!, direction, cancellationToken)
                .ConfigureAwait(false);
            // Unavailable is marked as not committed. Every other non-acquired kind becomes a
            // lease rejection.
            if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
            {
                return leaseResult.Kind == HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Unavailable
                    ? Reject(HybridEdgePosOrderItemQuantityCommandIntakeResultV2.CapabilityLeaseUnavailableReason, true)
                    : Reject(HybridEdgePosOrderItemQuantityCommandIntakeResultV2.CapabilityLeaseRejectedReason);
            }

            // Trusted time is read again here, so the activity check uses the moment of acceptance
            // rather than the time read before the runtime ran.
            var acceptedAtUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            if (!HasExactLeaseBinding(leaseResult.State, runtimeResult.Binding, leaseBindingRule, acceptedAtUtc))
            {
                return Reject(HybridEdgePosOrderItemQuantityCommandIntakeResultV2.CapabilityLeaseUnavailableReason, true);
            }

            var appendResult = await AppendAsync(
                    request,
                    parsedCommand,
                    runtimeResult,
                    leaseResult.State!,
                    binding,
                    cancellationToken)
                .ConfigureAwait(false);
            // An exact duplicate is answered as accepted with the receipt the append reports,
            // provided the receipt is non-empty and the sequence positive. Only a fresh insert
            // wakes dispatch.
            if (appendResult.Outcome is HybridEdgeCommandJournalV2AppendOutcome.Inserted
                    or HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate
                && appendResult.ReceiptId is { Length: > 0 } receiptId
                && appendResult.LocalSequence is > 0 and var localSequence)
            {
                if (appendResult.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Inserted)
                {
                    _dispatchWakeSignal.Signal();
                }
                return HybridEdgePosOrderItemQuantityCommandIntakeResultV2.Accepted(
                    receiptId,
                    localSequence,
                    kernelResult.ResultSha256);
            }

            // A journal conflict keeps its own reason. Any other outcome, or an insert without a
            // usable receipt, reports journal-unavailable without a knownNotCommitted flag.
            return Reject(appendResult.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Conflict
                ? HybridEdgePosOrderItemQuantityCommandIntakeResultV2.JournalConflictReason
                : HybridEdgePosOrderItemQuantityCommandIntakeResultV2.JournalUnavailableReason);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)
        {
            return Reject(HybridEdgePosOrderItemQuantityCommandIntakeResultV2.CapabilityLeaseUnavailableReason, true);
        }
        catch (InvalidDataException exception) when (exception.InnerException is HybridEdgeArtifactTemporalException)
        {
            return Reject(HybridEdgeArtifactTemporalException.Reason);
        }
        catch (Exception exception) when (
            exception is ArgumentException
                or InvalidDataException
                or InvalidOperationException
                or CryptographicException
                or System.Text.Json.JsonException
                or OverflowException)
        {
            // Only the listed types are mapped to journal-unavailable; all other exceptions
            // propagate.
            Log.Warning(exception, "Hybrid Edge item-quantity journal admission failed before commit.");
            return Reject(HybridEdgePosOrderItemQuantityCommandIntakeResultV2.JournalUnavailableReason);
        }
    }

    private async Task<HybridEdgeCommandJournalV2AppendResult> AppendAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        PosOrderItemQuantityCommand parsedCommand,
        HybridEdgePosOrderItemQuantityRuntimeResult runtimeResult,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeBundleAcquisitionAuthorityBinding authorityBinding,
        CancellationToken cancellationToken)
    {
        // The same registry key is used in HasExactLeaseBinding, so the lease check and the
        // journaled command refer to one descriptor.
        var descriptor = HybridEdgePosCommandRegistryV2.Require("order.item-quantity-updated", 1, "pos-kernel-v8");
        // The canonical payload bytes are zeroed in the finally, whether the append succeeds or
        // throws.
        var canonicalPayload = HybridEdgePosOrderItemQuantityCommandParserV2.CreateCanonicalPayload(parsedCommand);
        try
        {
            var binding = runtimeResult.Binding!;
            // The acquired lease's id, in "D" form, and its fencing epoch bind the journaled
            // command to that lease; the branch argument is null.
            var typedCommand = HybridEdgeTypedPosCommandV2.Create(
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
                parsedCommand.OrderStableSyncId,
                parsedCommand.ExpectedOrderVersion,
                canonicalPayload,
                CreatePins(runtimeResult));
            var kernelResult = runtimeResult.KernelResult!;
            // The print intents are passed as a factory rather than built up front.
            // OperationalEnvelope is asserted non-null.
            return await HybridEdgeOptionalChangeTicketV1.AppendAsync(
                    _journalStore,
                    _printAuthorityAcquisition,
                    new HybridEdgeCommandJournalV2AppendRequest(
                        typedCommand,
                        new HybridEdgeCommandKernelEvidenceV2(kernelResult.PreStateSha256, kernelResult.ResultSha256),
                        HybridEdgeOfflineCapabilityLeaseBinding.FromState(lease),
                        request.OperationalEnvelope!,
                        null),
                    () => PosOrderItemChangePrintIntents.CreateForQuantity(
                        request.OperationId,
                        kernelResult,
                        request.CreatedAtUtc!.Value),
                    authorityBinding,
                    lease.CloudBridgeDeviceId,
                    logger: null,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

    /// <summary>
    /// Bootstrap, floor and inventory are always pinned; the catalog and discount ledger follow
    /// only when the runtime repriced campaigns against them.
    /// </summary>
    private static ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> CreatePins(
        HybridEdgePosOrderItemQuantityRuntimeResult result)
    {
        // Capacity 5 covers the three fixed pins plus the optional catalog and ledger pair.
        var pins = ImmutableArray.CreateBuilder<HybridEdgeCommandDispatchBundlePinV2>(5);
        pins.Add(CreatePin("pos-bootstrap-v1", result.Binding!, result.BootstrapEvidence!));
        pins.Add(CreatePin("pos-floor-v2", result.Binding!, result.FloorEvidence!));
        pins.Add(CreatePin("pos-inventory-order-lifecycle-catalog-v2", result.Binding!, result.InventoryEvidence!));
        // Both evidence items must be present; either one alone adds neither pin.
        if (result.CatalogEvidence is { } catalog && result.LedgerEvidence is { } ledger)
        {
            pins.Add(CreatePin("pos-catalog-v1", result.Binding!, catalog));
            pins.Add(CreatePin("pos-discount-ledger-v1", result.Binding!, ledger));
        }
        return pins.ToImmutable();
    }

    /// <summary>
    /// Each pin pairs the runtime binding's identity, branch included, with one bundle's
    /// generation, snapshot version and payload hash.
    /// </summary>
    private static HybridEdgeCommandDispatchBundlePinV2 CreatePin(
        string bundleType,
        HybridEdgePosOrderItemQuantityRuntimeBinding binding,
        HybridEdgePosOrderItemQuantityBundleEvidence evidence) =>
        new(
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

    private static bool TryCreateLeaseRequest(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        Configuration configuration,
        out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest? request)
    {
        request = null;
        // The request needs a configured non-empty device id, a non-blank API URL and a binding
        // user id that is a non-empty "D"-form GUID. Otherwise no request is built.
        if (configuration.DeviceId is not { } deviceId || deviceId == Guid.Empty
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
        catch (ArgumentException)
        {
            request = null;
            return false;
        }
    }

    /// <summary>
    /// The lease must match the runtime binding exactly with no branch, carry exactly the
    /// permissions of the change's direction, and be active at the trusted time.
    /// </summary>
    private static bool HasExactLeaseBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2? lease,
        HybridEdgePosOrderItemQuantityRuntimeBinding binding,
        HybridEdgeOrderItemQuantityLeaseBindingV2 direction,
        DateTimeOffset trustedNowUtc)
    {
        // A null lease or a user id that is not in "D" form fails before any state is examined.
        if (lease is null || !Guid.TryParseExact(binding.UserId, "D", out var userId))
        {
            return false;
        }
        try
        {
            // The lease state is validated before any field is compared, and an ArgumentException
            // from that validation counts as a mismatch.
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
            && string.Equals(lease.UserScopeSha256, binding.UserScopeSha256, StringComparison.Ordinal)
            && HybridEdgeOfflineCapabilityLeaseBindingGuardsV2.MatchesDescriptorAndUserPermissions(
                lease,
                HybridEdgePosCommandRegistryV2.Require("order.item-quantity-updated", 1, "pos-kernel-v8"),
                direction.RequiredUserPermissions)
            && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(lease, trustedNowUtc);
    }

    /// <summary>
    /// knownNotCommitted stays null unless a caller passes true, which the callers above do for
    /// failures that occur before the journal append.
    /// </summary>
    private static HybridEdgePosOrderItemQuantityCommandIntakeResultV2 Reject(
        string reason,
        bool? knownNotCommitted = null) =>
        HybridEdgePosOrderItemQuantityCommandIntakeResultV2.Rejected(reason, knownNotCommitted);
}

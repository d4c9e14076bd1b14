/*
 * Admits an offline order item-note update. The request is parsed and shape-checked, offline
 * writes of this command type must be enabled, a trusted clock reading is taken, an authority
 * binding is derived, and the kernel runs through the item-note runtime. If the kernel accepts
 * with well-formed hashes, the code holds a shared retention reservation for the business, node
 * and device while it acquires an active capability lease. It rechecks that lease against the
 * runtime binding at a fresh trusted time, then appends a typed command with bundle pins and
 * kernel evidence to the journal. Each failure maps to a fixed rejection reason, some carrying the
 * command descriptor for lease warmup, and cancellation is always rethrown; only a fresh journal
 * insert wakes dispatch.
 */
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Serilog;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Validates an item-note command against captured bundles, leases one current capability receipt,
/// appends it to the command journal, and wakes dispatch.
/// </summary>
internal sealed class HybridEdgePosOrderItemNoteCommandIntakeCoreServiceV2
    : IHybridEdgePosOrderItemNoteCommandIntakeCoreServiceV2
{
    /// <summary>
    /// IsSupportedOperation matches these exactly, so a request with any other entity type or a
    /// schema version other than 1 is rejected as unsupported before its body is parsed.
    /// </summary>
    private const string EntityType = "order";
    private const int SchemaVersion = 1;

    private readonly ConfigurationService _configurationService;
    private readonly IHybridEdgeBundleClockHighWater _clock;
    private readonly HybridEdgePosOrderItemNoteRuntimeService _runtime;
    private readonly IHybridEdgePosOrderItemNoteCapabilityLeaseAcquisitionV2 _leaseAcquisition;
    private readonly HybridEdgeCommandJournalV2Store _journalStore;
    private readonly IHybridEdgeCommandDispatchWakeSignal _dispatchWakeSignal;
    private readonly HybridEdgeDeviceSessionTransitionCoordinator _sessionTransitionCoordinator;
    private readonly IHybridEdgeOfflineCapabilityLeaseRetentionGate _leaseRetentionGate;
    /// <summary>
    /// Null when no print-authority bundle acquisition is supplied; the journal append then
    /// receives null for it.
    /// </summary>
    private readonly HybridEdgeOperationBoundPrintAuthorityAcquisitionV1? _printAuthorityAcquisition;

    internal HybridEdgePosOrderItemNoteCommandIntakeCoreServiceV2(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater clock,
        HybridEdgePosOrderItemNoteRuntimeService runtime,
        IHybridEdgePosOrderItemNoteCapabilityLeaseAcquisitionV2 leaseAcquisition,
        HybridEdgeCommandJournalV2Store journalStore,
        IHybridEdgeCommandDispatchWakeSignal dispatchWakeSignal,
        HybridEdgeDeviceSessionTransitionCoordinator sessionTransitionCoordinator,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate leaseRetentionGate,
        ILocalNodeEdgeBundleAcquisition? printAuthorityBundleAcquisition = null)
    {
        // This is the only optional dependency; every other constructor argument throws
        // ArgumentNullException when null.
        _printAuthorityAcquisition = printAuthorityBundleAcquisition is null
            ? null
            : new HybridEdgeOperationBoundPrintAuthorityAcquisitionV1(printAuthorityBundleAcquisition);
        _configurationService = configurationService
            ?? throw new ArgumentNullException(nameof(configurationService));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _leaseAcquisition = leaseAcquisition
            ?? throw new ArgumentNullException(nameof(leaseAcquisition));
        _journalStore = journalStore
            ?? throw new ArgumentNullException(nameof(journalStore));
        _dispatchWakeSignal = dispatchWakeSignal
            ?? throw new ArgumentNullException(nameof(dispatchWakeSignal));
        _sessionTransitionCoordinator = sessionTransitionCoordinator
            ?? throw new ArgumentNullException(nameof(sessionTransitionCoordinator));
        _leaseRetentionGate = leaseRetentionGate
            ?? throw new ArgumentNullException(nameof(leaseRetentionGate));
    }

    /// <summary>
    /// The request null check runs outside the coordinator. The core admission then runs inside
    /// RunCommandAcceptanceAsync and uses the token the coordinator hands to the delegate.
    /// </summary>
    public async Task<HybridEdgePosOrderItemNoteCommandIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return await _sessionTransitionCoordinator.RunCommandAcceptanceAsync(
            token => TryAcceptCoreAsync(request, authenticatedLease, token),
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<HybridEdgePosOrderItemNoteCommandIntakeResultV2> TryAcceptCoreAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        // Bail out before any parsing, configuration read or I/O.
        cancellationToken.ThrowIfCancellationRequested();
        // TryParseForAdmission sets a reason on every false return and a non-null command on every
        // true return, which the null-forgiving operators here and below rely on.
        if (!TryParseForAdmission(
            request,
            out PosOrderItemNoteCommand? parsedCommand,
            out string? rejectionReason))
            return Reject(rejectionReason!);

        Configuration configuration = _configurationService.GetConfiguration();
        // The configuration snapshot read here is reused later to build the lease request, so both
        // checks see the same settings.
        if (!configuration.HybridEdge.IsOfflineWriteCommandTypeAllowed(
                "order.item-note-updated"))
        {
            return Reject("edge_pos_order_item_note_offline_writes_disabled");
        }

        DateTimeOffset trustedNowUtc;
        try
        {
            // Clock failures other than cancellation become a runtime-unavailable rejection
            // instead of propagating; cancellation is rethrown so the caller sees it.
            trustedNowUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return Reject("edge_pos_order_item_note_runtime_unavailable");
        }
        // The factory combines the authenticated lease, the request branch and the trusted time. A
        // failed create or a missing binding rejects before the runtime is touched.
        var binding = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService);
        HybridEdgeBundleAcquisitionRequestFactoryResult bindingResult = binding.Create(
            authenticatedLease,
            request.BranchId is { } branchId ? branchId : null,
            trustedNowUtc);
        if (!bindingResult.IsCreated || bindingResult.Binding is null)
            return Reject("edge_pos_order_item_note_acquisition_binding_rejected");

        // CreatedAtUtc is non-null here because IsSupportedOperation required a value before
        // parsing succeeded.
        HybridEdgePosOrderItemNoteRuntimeResult runtimeResult = await _runtime.ExecuteAsync(
            new HybridEdgePosOrderItemNoteRuntimeRequest(
                bindingResult.Binding.AcquisitionRequest,
                bindingResult.Binding.NodeId,
                bindingResult.Binding.UserId,
                request.OperationId,
                request.IdempotencyKey,
                request.CreatedAtUtc!.Value,
                parsedCommand!),
            cancellationToken).ConfigureAwait(false);
        // The result is incomplete when it is not evaluated or lacks its binding, either bundle
        // evidence or the kernel result; that rejection carries the warmup descriptor.
        if (!HasCompleteRuntimeResult(runtimeResult))
        {
            return Reject(
                "edge_pos_order_item_note_runtime_unavailable",
                CapabilityLeaseWarmupDescriptor());
        }

        PosOrderItemNoteResult kernelResult = runtimeResult.KernelResult;
        // Needing online evaluation is not a rejection: the refusal code is recorded and a
        // RequiresOnline result lets the caller route the operation elsewhere.
        if (kernelResult.Disposition == PosOrderItemNoteDisposition.RequiresOnlineEvaluation)
        {
            HybridEdgeOperationRefusalCode.Record(kernelResult.RejectionCode);
            return HybridEdgePosOrderItemNoteCommandIntakeResultV2.RequiresOnline();
        }
        // Acceptance also needs a resulting order and three lowercase SHA-256 hashes, because the
        // pre-state and result hashes become journal evidence and the result hash is returned to
        // the caller.
        if (kernelResult.Disposition != PosOrderItemNoteDisposition.Accepted
            || kernelResult.ResultingOrder is null
            || !HybridEdgeOfflineCapabilityLeaseStateContractV2
                .IsLowercaseSha256(kernelResult.CommandSha256)
            || !HybridEdgeOfflineCapabilityLeaseStateContractV2
                .IsLowercaseSha256(kernelResult.PreStateSha256)
            || !HybridEdgeOfflineCapabilityLeaseStateContractV2
                .IsLowercaseSha256(kernelResult.ResultSha256))
        {
            HybridEdgeOperationRefusalCode.Record(kernelResult.RejectionCode);
            return Reject("edge_pos_order_item_note_kernel_rejected");
        }
        HybridEdgeOfflineCapabilityLeaseRetentionGateKey retentionKey;
        try
        {
            // Key creation reports invalid identities with ArgumentException, which maps to lease
            // unavailable.
            retentionKey = HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(
                runtimeResult.Binding.BusinessId,
                runtimeResult.Binding.NodeId,
                runtimeResult.Binding.DeviceId);
        }
        catch (ArgumentException)
        {
            return Reject("edge_pos_order_item_note_capability_lease_unavailable");
        }

        // The try covers reservation, lease acquisition and journal append. Cancellation is
        // rethrown, a retention-unavailable exception maps to lease unavailable, and the listed
        // data or crypto exceptions are logged and mapped to journal unavailable.
        try
        {
            // The reservation and its activation stay held through lease acquisition and the
            // journal append. At scope exit the activation is disposed first, then the reservation
            // asynchronously, in reverse declaration order.
            await using IHybridEdgeOfflineCapabilityLeaseRetentionReservation retentionReservation =
                await _leaseRetentionGate.ReserveSharedAsync(retentionKey, cancellationToken)
                    .ConfigureAwait(false);
            using IDisposable retentionActivation = retentionReservation.Activate();
            // Building the request needs a configured device id and API URL plus a canonical user
            // id; any gap rejects as lease unavailable.
            if (!TryCreateLeaseRequest(
                bindingResult.Binding,
                configuration,
                out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest? leaseRequest))
            {
                return Reject("edge_pos_order_item_note_capability_lease_unavailable");
            }

            HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 leaseResult =
                await _leaseAcquisition.TryAcquireActiveAsync(
                    leaseRequest!,
                    cancellationToken).ConfigureAwait(false);
            // The first clock reading is replaced only after a successful acquisition, so the
            // active-at check in HasExactLeaseBinding uses a time taken after the lease was
            // obtained.
            DateTimeOffset acceptedAtUtc = trustedNowUtc;
            if (leaseResult.Kind == HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
            {
                try
                {
                    acceptedAtUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    return Reject("edge_pos_order_item_note_runtime_unavailable");
                }
            }
            // When Kind is not Acquired the binding check is skipped. An acquired but mismatched
            // lease maps to lease rejected with no warmup descriptor, while Unavailable or
            // RateLimited maps to lease unavailable with the descriptor.
            if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired
                || !HasExactLeaseBinding(leaseResult.State, runtimeResult.Binding, acceptedAtUtc))
            {
                string leaseReason = MapLeaseFailure(leaseResult.Kind);
                return Reject(
                    leaseReason,
                    leaseReason == "edge_pos_order_item_note_capability_lease_unavailable"
                        ? CapabilityLeaseWarmupDescriptor()
                        : null);
            }
            // State is non-null here because HasExactLeaseBinding returns false for a null lease.
            HybridEdgeOfflineCapabilityLeaseStateV2 acceptedLease = leaseResult.State!;

            HybridEdgeCommandJournalV2AppendResult appendResult = await AppendAsync(
                request,
                parsedCommand!,
                runtimeResult,
                acceptedLease,
                bindingResult.Binding,
                cancellationToken).ConfigureAwait(false);
            // Acceptance needs Inserted or ExactDuplicate, a non-empty receipt id and a positive
            // local sequence. For example, Inserted with LocalSequence 0 still becomes journal
            // unavailable; only Conflict gets its own reason.
            return appendResult.Outcome is
                    HybridEdgeCommandJournalV2AppendOutcome.Inserted
                        or HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate
                && !string.IsNullOrEmpty(appendResult.ReceiptId)
                && appendResult.LocalSequence is > 0
                    ? AcceptAndWake(
                        appendResult.ReceiptId!,
                        appendResult.LocalSequence!.Value,
                        appendResult.Outcome,
                        runtimeResult.KernelResult.ResultSha256)
                : appendResult.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Conflict
                    ? Reject("edge_pos_order_item_note_journal_conflict")
                    : Reject("edge_pos_order_item_note_journal_unavailable");
        }
        catch (OperationCanceledException)
        {
            // Rethrown explicitly so cancellation is never turned into a rejection.
            throw;
        }
        catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)
        {
            return Reject("edge_pos_order_item_note_capability_lease_unavailable");
        }
        catch (Exception exception) when (
            exception is ArgumentException
                or InvalidDataException
                or InvalidOperationException
                or CryptographicException
                or System.Text.Json.JsonException
                or OverflowException)
        {
            Log.Warning(
                exception,
                "Hybrid Edge item-note journal admission failed before commit.");
            return Reject("edge_pos_order_item_note_journal_unavailable");
        }
    }

    private async Task<HybridEdgeCommandJournalV2AppendResult> AppendAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        PosOrderItemNoteCommand parsedCommand,
        HybridEdgePosOrderItemNoteRuntimeResult runtimeResult,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeBundleAcquisitionAuthorityBinding authorityBinding,
        CancellationToken cancellationToken)
    {
        // This type, version and kernel triple is the same one used for the lease permission check
        // and the warmup descriptor, so all three refer to one command descriptor.
        HybridEdgePosCommandDescriptorV2 descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.item-note-updated",
            1,
            "pos-kernel-v9");
        // The canonical payload bytes are zeroed in the finally block whether the append succeeds
        // or throws.
        byte[] canonicalPayload = HybridEdgePosOrderItemNoteCommandParserV2
            .CreateCanonicalPayload(parsedCommand);
        try
        {
            HybridEdgePosOrderItemNoteRuntimeBinding runtimeBinding = runtimeResult.Binding;
            // The branch id is fixed to null, matching the admission rule that requests carry no
            // branch and the lease check that requires a null lease branch. The lease id is
            // written in "D" form together with its fencing epoch.
            var typedCommand = HybridEdgeTypedPosCommandV2.Create(
                descriptor,
                request.OperationId,
                request.IdempotencyKey,
                runtimeBinding.BusinessId,
                branchId: null,
                runtimeBinding.NodeId,
                runtimeBinding.DeviceId,
                runtimeBinding.UserId,
                runtimeBinding.UserScopeSha256,
                runtimeBinding.RoleVersion,
                lease.LeaseId.ToString("D"),
                lease.FencingEpoch,
                request.CreatedAtUtc!.Value,
                parsedCommand.OrderStableSyncId,
                parsedCommand.ExpectedOrderVersion,
                canonicalPayload,
                CreatePins(runtimeResult));
            var kernelEvidence = new HybridEdgeCommandKernelEvidenceV2(
                runtimeResult.KernelResult.PreStateSha256,
                runtimeResult.KernelResult.ResultSha256);
            var leaseBinding = HybridEdgeOfflineCapabilityLeaseBinding.FromState(lease);
            // The print intents are passed as a factory rather than a built value, so the helper
            // decides whether to create them; they reuse the operation id, kernel result and
            // request creation time.
            return await HybridEdgeOptionalChangeTicketV1.AppendAsync(
                _journalStore,
                _printAuthorityAcquisition,
                new HybridEdgeCommandJournalV2AppendRequest(
                    typedCommand,
                    kernelEvidence,
                    leaseBinding,
                    request.OperationalEnvelope,
                    null),
                () => PosOrderItemChangePrintIntents.CreateForItemNote(
                    request.OperationId,
                    runtimeResult.KernelResult,
                    request.CreatedAtUtc!.Value),
                authorityBinding,
                lease.CloudBridgeDeviceId,
                logger: null,
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs after the append task finishes, so the payload is not cleared while the append
            // may still be reading it.
            CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

    /// <summary>
    /// Exactly two pins are built, bootstrap first and floor second, from the same runtime binding.
    /// AsImmutableArray wraps the new array directly.
    /// </summary>
    private static ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> CreatePins(
        HybridEdgePosOrderItemNoteRuntimeResult result) =>
        ImmutableCollectionsMarshal.AsImmutableArray(new[]
        {
            CreatePin(
                "pos-bootstrap-v1",
                result.Binding,
                result.BootstrapEvidence),
            CreatePin("pos-floor-v2", result.Binding, result.FloorEvidence)
        });

    /// <summary>
    /// Each pin ties the runtime identity (business, branch, scope hash, role version, node,
    /// device) to one bundle's generation, snapshot version and payload hash.
    /// </summary>
    private static HybridEdgeCommandDispatchBundlePinV2 CreatePin(
        string bundleType,
        HybridEdgePosOrderItemNoteRuntimeBinding binding,
        HybridEdgePosOrderItemNoteBundleEvidence evidence) =>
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

    /// <summary>
    /// The preconditions are a configured non-empty device Guid, a non-blank API URL and a user id
    /// in canonical "D" form that is not empty. A user id written as 32 hex digits without hyphens
    /// fails ParseExact with "D".
    /// </summary>
    private static bool TryCreateLeaseRequest(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        Configuration configuration,
        out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest? request)
    {
        request = null;
        if (configuration.DeviceId is not { } deviceId || deviceId == Guid.Empty
            || string.IsNullOrWhiteSpace(configuration.ApiUrl)
            || !Guid.TryParseExact(binding.UserId, "D", out Guid userId)
            || userId == Guid.Empty)
        {
            return false;
        }
        try
        {
            // Constructor argument validation failures surface as ArgumentException and become
            // false rather than escaping.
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
    /// A lease matches only if it is non-null, passes contract validation and equals the runtime
    /// binding on business, user, role version, node, local device and scope hash (strings compared
    /// ordinally), with a null branch. It must also carry this descriptor's permissions and be
    /// active at the given time; a validation ArgumentException counts as no match.
    /// </summary>
    private static bool HasExactLeaseBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2? lease,
        HybridEdgePosOrderItemNoteRuntimeBinding binding,
        DateTimeOffset trustedNowUtc)
    {
        if (lease is null
            || !Guid.TryParseExact(binding.UserId, "D", out Guid userId))
            return false;
        try { HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease); }
        catch (ArgumentException) { return false; }
        return lease.BusinessId == binding.BusinessId
            && lease.BranchId is null
            && lease.UserId == userId
            && lease.RoleVersion == binding.RoleVersion
            && string.Equals(lease.NodeId, binding.NodeId, StringComparison.Ordinal)
            && string.Equals(lease.LocalDeviceId, binding.DeviceId, StringComparison.Ordinal)
            && string.Equals(lease.UserScopeSha256, binding.UserScopeSha256, StringComparison.Ordinal)
            && HybridEdgeOfflineCapabilityLeaseBindingGuardsV2.MatchesDescriptorAndUserPermissions(
                lease,
                HybridEdgePosCommandRegistryV2.Require(
                    "order.item-note-updated",
                    1,
                    "pos-kernel-v9"),
                default(ImmutableArray<string>))
            && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(lease, trustedNowUtc);
    }

    /// <summary>
    /// The pattern requires IsEvaluated to be true and all four referenced members to be non-null;
    /// a null result fails.
    /// </summary>
    private static bool HasCompleteRuntimeResult(
        HybridEdgePosOrderItemNoteRuntimeResult? result) =>
        result is { IsEvaluated: true, Binding: not null, BootstrapEvidence: not null,
            FloorEvidence: not null, KernelResult: not null };

    /// <summary>
    /// The operation envelope is checked first and gets its own reason. Body parse failures, a null
    /// command and non-canonical identities all share body_invalid, and parsedCommand is reset to
    /// null on every failure.
    /// </summary>
    internal static bool TryParseForAdmission(
        HybridEdgeOperationIntakeRequestV2 request,
        [NotNullWhen(true)] out PosOrderItemNoteCommand? parsedCommand,
        out string? rejectionReason)
    {
        ArgumentNullException.ThrowIfNull(request);
        parsedCommand = null;
        if (!IsSupportedOperation(request))
        {
            rejectionReason = "edge_pos_order_item_note_operation_unsupported";
            return false;
        }
        if (!HybridEdgePosOrderItemNoteCommandParserV2.TryParse(request, out parsedCommand)
            || parsedCommand is null
            || !HasCanonicalRequestIdentities(request))
        {
            parsedCommand = null;
            rejectionReason = "edge_pos_order_item_note_body_invalid";
            return false;
        }
        rejectionReason = null;
        return true;
    }

    /// <summary>
    /// CreatedAtUtc must be present, non-default and at zero offset. A timestamp at +02:00 is
    /// rejected even when it names the same instant as a UTC value.
    /// </summary>
    private static bool IsSupportedOperation(
        HybridEdgeOperationIntakeRequestV2 request) =>
        request.EntityType.Equals(EntityType, StringComparison.Ordinal)
        && request.OperationType.Equals("order.item-note-updated", StringComparison.Ordinal)
        && request.SchemaVersion == SchemaVersion
        && request.BranchId is null
        && request.CreatedAtUtc is { } createdAtUtc
        && createdAtUtc != default && createdAtUtc.Offset == TimeSpan.Zero;

    /// <summary>
    /// The operation id must round-trip through Guid "D" formatting, which produces lowercase
    /// digits, so an uppercase form parses but fails the ordinal comparison. The idempotency key is
    /// limited to 128 characters.
    /// </summary>
    private static bool HasCanonicalRequestIdentities(
        HybridEdgeOperationIntakeRequestV2 request) =>
        Guid.TryParseExact(request.OperationId, "D", out Guid operationId)
        && operationId != Guid.Empty
        && string.Equals(
            request.OperationId,
            operationId.ToString("D"),
            StringComparison.Ordinal)
        && HasCanonicalDurableIdentity(request.IdempotencyKey, 128);

    /// <summary>
    /// The value must be non-empty, within the length limit, untrimmed-equal and built only from
    /// ASCII letters, digits and - . : _ ~. For example, "a b" fails on the space.
    /// </summary>
    private static bool HasCanonicalDurableIdentity(
        string? value,
        int maximumLength) =>
        value is { Length: > 0 }
        && value.Length <= maximumLength
        && string.Equals(value, value.Trim(), StringComparison.Ordinal)
        && value.All(character => char.IsAsciiLetterOrDigit(character)
            || character is '-' or '.' or ':' or '_' or '~');

    /// <summary>
    /// Unavailable and RateLimited are treated as transient lease unavailability; every other kind,
    /// including Acquired with a mismatched binding, is reported as rejected.
    /// </summary>
    private static string MapLeaseFailure(
        HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind kind) =>
        kind is HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Unavailable
            or HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.RateLimited
                ? "edge_pos_order_item_note_capability_lease_unavailable"
                : "edge_pos_order_item_note_capability_lease_rejected";

    /// <summary>
    /// Attached to unavailable-style rejections so the caller can warm a capability lease for this
    /// command before retrying.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 CapabilityLeaseWarmupDescriptor() =>
        HybridEdgePosCommandRegistryV2.Require(
            "order.item-note-updated",
            1,
            "pos-kernel-v9");

    private static HybridEdgePosOrderItemNoteCommandIntakeResultV2 Reject(
        string reason,
        HybridEdgePosCommandDescriptorV2? capabilityLeaseWarmupDescriptor = null) =>
        HybridEdgePosOrderItemNoteCommandIntakeResultV2.Rejected(
            reason,
            capabilityLeaseWarmupDescriptor);

    /// <summary>
    /// Only a fresh insert wakes dispatch. An exact duplicate returns the existing receipt and
    /// sequence without signalling, because that command was already journaled.
    /// </summary>
    private HybridEdgePosOrderItemNoteCommandIntakeResultV2 AcceptAndWake(
        string receiptId,
        long localSequence,
        HybridEdgeCommandJournalV2AppendOutcome outcome,
        string resultSha256)
    {
        if (outcome == HybridEdgeCommandJournalV2AppendOutcome.Inserted)
            _dispatchWakeSignal.Signal();
        return HybridEdgePosOrderItemNoteCommandIntakeResultV2.Accepted(
            receiptId,
            localSequence,
            resultSha256);
    }
}

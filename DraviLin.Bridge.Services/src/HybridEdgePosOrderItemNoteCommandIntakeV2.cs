/*
 * Decides whether an offline "item note updated" order command may be admitted at the edge, and
 * reports the outcome as a result object. The intake service runs its checks in a fixed order: it
 * looks up the command descriptor in the compiled registry, checks the configuration allowlist and
 * the descriptor's offline flag, then pre-parses the request. Only after all three pass does it
 * hand the request to the core service. The adapter at the end forwards capability lease requests
 * to the shared acquisition service, using the same registry descriptor.
 */
using System.IO;
using DraviLin.PosKernel;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Instances can only come from the three factories, because the constructor is private. Each
/// factory checks its own inputs, and only Accepted carries a receipt, a sequence and a hash.
/// </summary>
internal sealed class HybridEdgePosOrderItemNoteCommandIntakeResultV2 {
    internal const string AcceptedReason = "edge_pos_order_item_note_command_accepted";
    internal const string DisabledReason = "edge_pos_order_item_note_offline_writes_disabled";
    internal const string UnsupportedOperationReason = "edge_pos_order_item_note_operation_unsupported";
    internal const string BodyInvalidReason = "edge_pos_order_item_note_body_invalid";
    internal const string AcquisitionBindingRejectedReason = "edge_pos_order_item_note_acquisition_binding_rejected";
    internal const string RuntimeUnavailableReason = "edge_pos_order_item_note_runtime_unavailable";
    internal const string KernelRejectedReason = "edge_pos_order_item_note_kernel_rejected";
    internal const string KernelRequiresOnlineReason = "edge_pos_order_item_note_requires_online";
    internal const string CapabilityLeaseUnavailableReason = "edge_pos_order_item_note_capability_lease_unavailable";
    internal const string CapabilityLeaseRejectedReason = "edge_pos_order_item_note_capability_lease_rejected";
    internal const string JournalConflictReason = "edge_pos_order_item_note_journal_conflict";
    internal const string JournalUnavailableReason = "edge_pos_order_item_note_journal_unavailable";
    /// <summary>
    /// Stores the values without checking them, because the factories that call it already did.
    /// </summary>
    private HybridEdgePosOrderItemNoteCommandIntakeResultV2(
        HybridEdgePosOrderItemNoteCommandIntakeResultKindV2 kind,
        string reason,
        string? receiptId,
        long? localSequence,
        string? resultSha256,
        HybridEdgePosCommandDescriptorV2? capabilityLeaseWarmupDescriptor) {
        Kind = kind;
        Reason = reason;
        ReceiptId = receiptId;
        LocalSequence = localSequence;
        ResultSha256 = resultSha256;
        CapabilityLeaseWarmupDescriptor = capabilityLeaseWarmupDescriptor;
    }

    internal HybridEdgePosOrderItemNoteCommandIntakeResultKindV2 Kind { get; }
    internal bool IsAccepted => Kind == HybridEdgePosOrderItemNoteCommandIntakeResultKindV2.Accepted;
    internal string Reason { get; }
    internal string? ReceiptId { get; }
    internal long? LocalSequence { get; }
    internal string? ResultSha256 { get; }
    internal HybridEdgePosCommandDescriptorV2? CapabilityLeaseWarmupDescriptor { get; }

    /// <summary>
    /// The receipt id is checked against a bound of 128 and the hash by the SHA-256 guard. A local
    /// sequence of 0 or below throws. For example, Accepted("r", 0, hash) fails before any object
    /// is built.
    /// </summary>
    internal static HybridEdgePosOrderItemNoteCommandIntakeResultV2 Accepted(
        string receiptId,
        long localSequence,
        string resultSha256) {
        HybridEdgeCommandDispatchGuard.ValidateBoundedIdentity(receiptId, 128, nameof(receiptId));
        if (localSequence <= 0) {
            throw new ArgumentOutOfRangeException(nameof(localSequence));
        }

        HybridEdgeCommandDispatchGuard.ValidateSha256(resultSha256, nameof(resultSha256));
        return new(
            HybridEdgePosOrderItemNoteCommandIntakeResultKindV2.Accepted,
            AcceptedReason,
            receiptId,
            localSequence,
            resultSha256,
            capabilityLeaseWarmupDescriptor: null);
    }

    internal static HybridEdgePosOrderItemNoteCommandIntakeResultV2 RequiresOnline() {
        return new(
            HybridEdgePosOrderItemNoteCommandIntakeResultKindV2.RequiresOnline,
            KernelRequiresOnlineReason,
            receiptId: null,
            localSequence: null,
            resultSha256: null,
            capabilityLeaseWarmupDescriptor: null);
    }

    /// <summary>
    /// The KernelRequiresOnlineReason reason is turned into the RequiresOnline kind rather than
    /// Rejected, and any warmup descriptor passed with it is dropped. Any other reason must be on
    /// the list below or the call throws. This includes AcceptedReason, so Rejected(AcceptedReason)
    /// raises ArgumentOutOfRangeException.
    /// </summary>
    internal static HybridEdgePosOrderItemNoteCommandIntakeResultV2 Rejected(
        string reason,
        HybridEdgePosCommandDescriptorV2? capabilityLeaseWarmupDescriptor = null) {
        if (reason == KernelRequiresOnlineReason) {
            return RequiresOnline();
        }

        if (reason is not (
            DisabledReason or
            UnsupportedOperationReason or
            BodyInvalidReason or
            AcquisitionBindingRejectedReason or
            CapabilityLeaseUnavailableReason or
            RuntimeUnavailableReason or
            JournalUnavailableReason or
            KernelRejectedReason or
            CapabilityLeaseRejectedReason or
            JournalConflictReason)) {
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                "The V2 item-note intake reason is not allowlisted.");
        }

        return new(
            HybridEdgePosOrderItemNoteCommandIntakeResultKindV2.Rejected,
            reason,
            receiptId: null,
            localSequence: null,
            resultSha256: null,
            capabilityLeaseWarmupDescriptor);
    }

    /// <summary>
    /// Prints only the kind and the reason. The receipt id, sequence and hash are replaced by a
    /// fixed placeholder, so log output never contains them.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgePosOrderItemNoteCommandIntakeResultV2)} {{ " +
        $"{nameof(Kind)} = {Kind}, {nameof(Reason)} = {Reason}, " +
        $"Receipt = [REDACTED] }}";
}

/// <summary>
/// Acts as a gate in front of the core intake. Each local check that fails returns a rejection
/// without calling the core.
/// </summary>
internal sealed class HybridEdgePosOrderItemNoteCommandIntakeServiceV2 {
    private readonly ConfigurationService _configurationService;
    private readonly IHybridEdgePosOrderItemNoteCommandIntakeCoreServiceV2 _core;

    public HybridEdgePosOrderItemNoteCommandIntakeServiceV2(
        ConfigurationService configurationService,
        IHybridEdgePosOrderItemNoteCommandIntakeCoreServiceV2 core) {
        _configurationService = configurationService ??
            throw new ArgumentNullException(nameof(configurationService));
        _core = core ?? throw new ArgumentNullException(nameof(core));
    }

    /// <summary>
    /// A null request throws. Cancellation is checked once here and is then passed only to the core
    /// call.
    /// </summary>
    internal async Task<HybridEdgePosOrderItemNoteCommandIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        HybridEdgePosCommandDescriptorV2 descriptor;
        // The lookup uses a fixed command type, version 1 and kernel "pos-kernel-v9". It must
        // succeed before the descriptor's CommandType can be checked against configuration.
        try {
            descriptor = HybridEdgePosCommandRegistryV2.Require(
                "order.item-note-updated",
                1,
                "pos-kernel-v9");
        }
        catch (Exception ex) when (
            ex is ArgumentException or InvalidDataException or InvalidOperationException) {
            // The compiled registry is the local policy floor. Any registry
            // inconsistency therefore fails closed without exposing detail.
            return Reject(
                HybridEdgePosOrderItemNoteCommandIntakeResultV2
                    .DisabledReason);
        }

        // Both switches must allow the command. The configuration is read again on every request,
        // and a false value from either source gives DisabledReason.
        if (!_configurationService.GetConfiguration().HybridEdge
                .IsOfflineWriteCommandTypeAllowed(
                    descriptor.CommandType) ||
            !descriptor.OfflineAdmissionEnabled) {
            return Reject(
                HybridEdgePosOrderItemNoteCommandIntakeResultV2
                    .DisabledReason);
        }

        // The parsed value is thrown away; only the reason is used. That reason goes through
        // Rejected, so a parse reason that is not on the allowlist throws instead of returning a
        // result.
        if (!HybridEdgePosOrderItemNoteCommandIntakeCoreServiceV2
                .TryParseForAdmission(
                    request,
                    out _,
                    out string parseReason)) {
            return Reject(parseReason);
        }

        // The core gets the original request and lease unchanged, and its result is returned as
        // is.
        return await _core.TryAcceptAsync(
                request,
                authenticatedLease,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Rejections from this service never carry a capability lease warmup descriptor.
    /// </summary>
    private static HybridEdgePosOrderItemNoteCommandIntakeResultV2 Reject(
        string reason) {
        return HybridEdgePosOrderItemNoteCommandIntakeResultV2.Rejected(
            reason,
            capabilityLeaseWarmupDescriptor: null);
    }
}

/// <summary>
/// Lets the item-note code acquire capability leases through the shared acquisition service, fixed
/// to this command's registry descriptor.
/// </summary>
internal sealed class
HybridEdgePosOrderItemNoteCapabilityLeaseAcquisitionV2
    : IHybridEdgePosOrderItemNoteCapabilityLeaseAcquisitionV2 {
    private readonly IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2
        _inner;

    internal HybridEdgePosOrderItemNoteCapabilityLeaseAcquisitionV2(
        IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 inner) {
        _inner = inner ??
            throw new ArgumentNullException(nameof(inner));
    }

    /// <summary>
    /// The registry lookup runs on every call and is not caught here. A registry failure therefore
    /// reaches the caller as an exception, whereas the intake service turns the same failure into
    /// DisabledReason.
    /// </summary>
    public Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2>
        TryAcquireActiveAsync(
            HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
            CancellationToken cancellationToken) {
        return _inner.TryAcquireActiveAsync(
            request,
            HybridEdgePosCommandRegistryV2.Require(
                "order.item-note-updated",
                1,
                "pos-kernel-v9"),
            cancellationToken);
    }
}

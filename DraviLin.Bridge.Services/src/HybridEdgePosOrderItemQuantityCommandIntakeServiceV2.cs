/*
 * Admits offline "order.item-quantity-updated" commands. The service resolves the registry
 * descriptor, requires both the configuration allowlist and the descriptor's offline flag, runs a
 * preliminary body parse, and only then hands the request to the core service. The result type can
 * only be built through its factories. They keep reasons to a fixed allowlist and keep receipt
 * data on accepted results alone. They also keep a no-commit claim on the two failures that can
 * make one.
 */
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderItemQuantityCommandIntakeResultV2
{
    internal const string AcceptedReason = "edge_pos_order_item_quantity_command_accepted";
    internal const string DisabledReason = "edge_pos_order_item_quantity_offline_writes_disabled";
    internal const string UnsupportedOperationReason = "edge_pos_order_item_quantity_operation_unsupported";
    internal const string BodyInvalidReason = "edge_pos_order_item_quantity_body_invalid";
    internal const string AcquisitionBindingRejectedReason = "edge_pos_order_item_quantity_acquisition_binding_rejected";
    internal const string RuntimeUnavailableReason = "edge_pos_order_item_quantity_runtime_unavailable";
    internal const string KernelRejectedReason = "edge_pos_order_item_quantity_kernel_rejected";
    internal const string KernelRequiresOnlineReason = "edge_pos_order_item_quantity_requires_online";
    internal const string DeliveryLockedReason = "edge_pos_order_item_quantity_delivery_locked";
    internal const string CapabilityLeaseUnavailableReason = "edge_pos_order_item_quantity_capability_lease_unavailable";
    internal const string CapabilityLeaseRejectedReason = "edge_pos_order_item_quantity_capability_lease_rejected";
    internal const string JournalConflictReason = "edge_pos_order_item_quantity_journal_conflict";
    internal const string JournalUnavailableReason = "edge_pos_order_item_quantity_journal_unavailable";

    private HybridEdgePosOrderItemQuantityCommandIntakeResultV2(
        HybridEdgePosOrderItemQuantityCommandIntakeResultKindV2 kind,
        string reason,
        string? receiptId,
        long? localSequence,
        string? resultSha256,
        bool? knownNotCommitted)
    {
        Kind = kind;
        Reason = reason;
        ReceiptId = receiptId;
        LocalSequence = localSequence;
        ResultSha256 = resultSha256;
        // KnownNotCommitted is true only for a non-accepted result whose caller passed true; false
        // and null both become null. For example, Rejected(RuntimeUnavailableReason, false) stores
        // null.
        KnownNotCommitted = IsAccepted || knownNotCommitted != true ? null : true;
    }

    internal HybridEdgePosOrderItemQuantityCommandIntakeResultKindV2 Kind { get; }
    internal bool IsAccepted => Kind == HybridEdgePosOrderItemQuantityCommandIntakeResultKindV2.Accepted;
    internal string Reason { get; }
    internal string? ReceiptId { get; }
    internal long? LocalSequence { get; }
    internal string? ResultSha256 { get; }
    internal bool? KnownNotCommitted { get; }

    internal static HybridEdgePosOrderItemQuantityCommandIntakeResultV2 Accepted(
        string receiptId,
        long localSequence,
        string resultSha256)
    {
        // An accepted result needs a receipt id bounded to 128, a positive local sequence (zero
        // throws), and a well-formed SHA-256 string.
        HybridEdgeCommandDispatchGuard.ValidateBoundedIdentity(receiptId, 128, nameof(receiptId));
        if (localSequence <= 0) { throw new ArgumentOutOfRangeException(nameof(localSequence)); }
        HybridEdgeCommandDispatchGuard.ValidateSha256(resultSha256, nameof(resultSha256));
        return new HybridEdgePosOrderItemQuantityCommandIntakeResultV2(
            HybridEdgePosOrderItemQuantityCommandIntakeResultKindV2.Accepted,
            AcceptedReason,
            receiptId,
            localSequence,
            resultSha256,
            null);
    }

    /// <summary>
    /// Carries no receipt, sequence, hash or no-commit claim.
    /// </summary>
    internal static HybridEdgePosOrderItemQuantityCommandIntakeResultV2 RequiresOnline()
        => new(
            HybridEdgePosOrderItemQuantityCommandIntakeResultKindV2.RequiresOnline,
            KernelRequiresOnlineReason,
            null,
            null,
            null,
            null);

    internal static HybridEdgePosOrderItemQuantityCommandIntakeResultV2 Rejected(
        string reason,
        bool? knownNotCommitted = null)
    {
        // Passing the requires-online reason yields a RequiresOnline result instead of a
        // rejection, so that kind cannot be built as Rejected.
        if (reason == KernelRequiresOnlineReason)
        {
            return RequiresOnline();
        }
        // Any reason outside this list throws, including whatever a caller passes through
        // unchanged. The raw literal is accepted alongside the named constants.
        if (reason is not (
            DisabledReason or
            UnsupportedOperationReason or
            BodyInvalidReason or
            AcquisitionBindingRejectedReason or
            CapabilityLeaseUnavailableReason or
            RuntimeUnavailableReason or
            JournalUnavailableReason or
            KernelRejectedReason or
            DeliveryLockedReason or
            CapabilityLeaseRejectedReason or
            JournalConflictReason or
            "exact_artifact_temporal_invalid"))
        {
            throw new ArgumentOutOfRangeException(nameof(reason), "The V2 item-quantity intake reason is not allowlisted.");
        }
        // The no-commit claim is allowed only for capability-lease-unavailable and
        // runtime-unavailable rejections; asking for it with any other reason throws.
        if (knownNotCommitted == true &&
            reason is not (CapabilityLeaseUnavailableReason or RuntimeUnavailableReason))
        {
            throw new ArgumentOutOfRangeException(
                nameof(knownNotCommitted),
                "The item-quantity no-commit proof is restricted to pre-append runtime or capability failures.");
        }
        return new HybridEdgePosOrderItemQuantityCommandIntakeResultV2(
            HybridEdgePosOrderItemQuantityCommandIntakeResultKindV2.Rejected,
            reason,
            null,
            null,
            null,
            knownNotCommitted);
    }

    /// <summary>
    /// Prints only the kind and reason; the receipt, sequence and hash are left out.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgePosOrderItemQuantityCommandIntakeResultV2)} {{ " +
           $"Kind = {Kind}, Reason = {Reason}, Receipt = [REDACTED] }}";
}

internal sealed class HybridEdgePosOrderItemQuantityCommandIntakeServiceV2
{
    private readonly ConfigurationService _configurationService;
    private readonly IHybridEdgePosOrderItemQuantityCommandIntakeCoreServiceV2 _core;

    public HybridEdgePosOrderItemQuantityCommandIntakeServiceV2(
        ConfigurationService configurationService,
        IHybridEdgePosOrderItemQuantityCommandIntakeCoreServiceV2 core)
    {
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
        _core = core ?? throw new ArgumentNullException(nameof(core));
    }

    internal async Task<HybridEdgePosOrderItemQuantityCommandIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        DraviLin.Edge.Contracts.Transport.HybridEdgePosCommandDescriptorV2 descriptor;
        try
        {
            // The descriptor is looked up at version 1 for the kernel id given. Only argument,
            // invalid-data and invalid-operation exceptions become a disabled rejection; any other
            // exception propagates.
            descriptor = DraviLin.Edge.Contracts.Transport.HybridEdgePosCommandRegistryV2.Require(
                "order.item-quantity-updated",
                1,
                "pos-kernel-v8");
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or InvalidOperationException)
        {
            return Reject(HybridEdgePosOrderItemQuantityCommandIntakeResultV2.DisabledReason);
        }
        // The command is disabled unless the configuration allows its type and the descriptor
        // enables offline admission.
        if (!_configurationService.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed(descriptor.CommandType) ||
            !descriptor.OfflineAdmissionEnabled)
        {
            return Reject(HybridEdgePosOrderItemQuantityCommandIntakeResultV2.DisabledReason);
        }

        // The parsed value is discarded and only the failure reason is used. That reason must be
        // allowlisted, or Rejected throws.
        if (!HybridEdgePosOrderItemQuantityCommandIntakeCoreServiceV2.TryParseForAdmission(
                request,
                out _,
                out var preliminaryFailureReason))
        {
            return Reject(preliminaryFailureReason);
        }

        // All later checks and the final outcome come from the core service.
        return await _core.TryAcceptAsync(request, authenticatedLease, cancellationToken).ConfigureAwait(false);
    }

    private static HybridEdgePosOrderItemQuantityCommandIntakeResultV2 Reject(
        string reason,
        bool? knownNotCommitted = null)
        => HybridEdgePosOrderItemQuantityCommandIntakeResultV2.Rejected(reason, knownNotCommitted);
}

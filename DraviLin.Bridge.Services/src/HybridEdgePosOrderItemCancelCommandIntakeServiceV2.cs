/*
 * Admits an order item cancellation command for offline execution. TryAcceptAsync resolves the
 * command descriptor, checks that offline writes for it are allowed by configuration and by the
 * descriptor, and parses the request body. Only then does it hand the request to the core intake
 * service. The result type carries a kind and an allowlisted reason; only accepted results also
 * carry a receipt id, local sequence and result hash. Its private constructor leaves the three
 * factory methods as the way to build it, and these throw on any reason outside their allowlists.
 */
namespace DraviLin.Bridge.Services;

using System.IO;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

internal sealed class HybridEdgePosOrderItemCancelCommandIntakeResultV2
{
    internal const string AcceptedReason =
        "edge_pos_order_item_cancel_command_accepted";
    internal const string DisabledReason =
        "edge_pos_order_item_cancel_offline_writes_disabled";
    internal const string UnsupportedOperationReason =
        "edge_pos_order_item_cancel_operation_unsupported";
    internal const string BodyInvalidReason =
        "edge_pos_order_item_cancel_body_invalid";
    internal const string AcquisitionBindingRejectedReason =
        "edge_pos_order_item_cancel_acquisition_binding_rejected";
    internal const string RuntimeUnavailableReason =
        "edge_pos_order_item_cancel_runtime_unavailable";
    internal const string KernelRejectedReason =
        "edge_pos_order_item_cancel_kernel_rejected";
    internal const string KernelRequiresOnlineReason =
        "edge_pos_order_item_cancel_requires_online";
    internal const string DeliveryLockedReason =
        "edge_pos_order_item_cancel_delivery_locked";
    internal const string BelowCollectedPaymentReason =
        "edge_pos_order_item_cancel_below_collected_payment";
    internal const string CapabilityLeaseUnavailableReason =
        "edge_pos_order_item_cancel_capability_lease_unavailable";
    internal const string CapabilityLeaseRejectedReason =
        "edge_pos_order_item_cancel_capability_lease_rejected";
    internal const string JournalConflictReason =
        "edge_pos_order_item_cancel_journal_conflict";
    internal const string JournalUnavailableReason =
        "edge_pos_order_item_cancel_journal_unavailable";
    internal const string CurrentStateUnboundReason =
        "edge_pos_order_item_cancel_current_state_unbound";
    internal const string OrderVersionConflictReason =
        "edge_pos_order_item_cancel_order_version_conflict";
    internal const string StockUnboundReason =
        "edge_pos_order_item_cancel_stock_unbound";

    /// <summary>
    /// Private, so instances come only from Accepted, RequiresOnline and Rejected, which decide
    /// which fields are set for each kind.
    /// </summary>
    private HybridEdgePosOrderItemCancelCommandIntakeResultV2(
        HybridEdgePosOrderItemCancelCommandIntakeResultKindV2 kind,
        string reason,
        string? receiptId,
        long? localSequence,
        string? resultSha256)
    {
        Kind = kind;
        Reason = reason;
        ReceiptId = receiptId;
        LocalSequence = localSequence;
        ResultSha256 = resultSha256;
    }

    internal HybridEdgePosOrderItemCancelCommandIntakeResultKindV2 Kind { get; }
    internal bool IsAccepted =>
        Kind == HybridEdgePosOrderItemCancelCommandIntakeResultKindV2.Accepted;
    internal string Reason { get; }
    internal string? ReceiptId { get; }
    internal long? LocalSequence { get; }
    internal string? ResultSha256 { get; }

    internal static HybridEdgePosOrderItemCancelCommandIntakeResultV2 Accepted(
        string receiptId,
        long localSequence,
        string resultSha256)
    {
        // The receipt id is checked by the dispatch guard against a bound of 128.
        HybridEdgeCommandDispatchGuard.ValidateBoundedIdentity(
            receiptId,
            128,
            nameof(receiptId));
        // Sequences must be at least 1, so zero or a negative value throws.
        if (localSequence <= 0)
            throw new ArgumentOutOfRangeException(nameof(localSequence));
        // The result hash must pass the guard's SHA-256 check before an accepted result can exist.
        HybridEdgeCommandDispatchGuard.ValidateSha256(
            resultSha256,
            nameof(resultSha256));
        return new HybridEdgePosOrderItemCancelCommandIntakeResultV2(
            HybridEdgePosOrderItemCancelCommandIntakeResultKindV2.Accepted,
            AcceptedReason,
            receiptId,
            localSequence,
            resultSha256);
    }

    /// <summary>
    /// Only three reasons map to RequiresOnline: kernel requires-online, unbound current state and
    /// unbound stock. The last two are accepted here but not by Rejected.
    /// </summary>
    internal static HybridEdgePosOrderItemCancelCommandIntakeResultV2 RequiresOnline(
        string reason = KernelRequiresOnlineReason)
    {
        if (reason is not (KernelRequiresOnlineReason
            or CurrentStateUnboundReason
            or StockUnboundReason))
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                "The V2 item-cancel requires-online reason is not allowlisted.");
        return new HybridEdgePosOrderItemCancelCommandIntakeResultV2(
            HybridEdgePosOrderItemCancelCommandIntakeResultKindV2.RequiresOnline,
            reason,
            receiptId: null,
            localSequence: null,
            resultSha256: null);
    }

    internal static HybridEdgePosOrderItemCancelCommandIntakeResultV2 Rejected(
        string reason)
    {
        // KernelRequiresOnlineReason is redirected, so passing it to Rejected still yields a
        // RequiresOnline result. Thirteen other constants become Rejected, and anything else
        // throws, including AcceptedReason, CurrentStateUnboundReason and StockUnboundReason.
        var accepted = reason is KernelRequiresOnlineReason
            ? (true, KernelRequiresOnlineReason)
            : reason switch
            {
                DisabledReason or BelowCollectedPaymentReason or
                UnsupportedOperationReason or BodyInvalidReason or
                AcquisitionBindingRejectedReason or CapabilityLeaseUnavailableReason or
                RuntimeUnavailableReason or JournalUnavailableReason or
                KernelRejectedReason or DeliveryLockedReason or
                CapabilityLeaseRejectedReason or JournalConflictReason or
                OrderVersionConflictReason => (true, reason),
                _ => (false, reason)
            };
        if (!accepted.Item1)
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                "The V2 item-cancel intake reason is not allowlisted.");
        if (accepted.Item2 == KernelRequiresOnlineReason)
            return RequiresOnline(KernelRequiresOnlineReason);
        return new HybridEdgePosOrderItemCancelCommandIntakeResultV2(
            HybridEdgePosOrderItemCancelCommandIntakeResultKindV2.Rejected,
            accepted.Item2,
            receiptId: null,
            localSequence: null,
            resultSha256: null);
    }

    /// <summary>
    /// Prints only kind and reason: the receipt is masked, and sequence and hash are left out.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgePosOrderItemCancelCommandIntakeResultV2)} {{ " +
        $"Kind = {Kind}, Reason = {Reason}, Receipt = [REDACTED] }}";
}

/// <summary>
/// Runs the cheap checks first, so disabled or malformed commands are rejected without calling the
/// core service.
/// </summary>
internal sealed class HybridEdgePosOrderItemCancelCommandIntakeServiceV2(
    ConfigurationService configurationService,
    IHybridEdgePosOrderItemCancelCommandIntakeCoreServiceV2 core)
{
    private readonly ConfigurationService _configurationService =
        configurationService ?? throw new ArgumentNullException(nameof(configurationService));
    private readonly IHybridEdgePosOrderItemCancelCommandIntakeCoreServiceV2 _core =
        core ?? throw new ArgumentNullException(nameof(core));

    internal async Task<HybridEdgePosOrderItemCancelCommandIntakeResultV2>
        TryAcceptAsync(
            HybridEdgeOperationIntakeRequestV2 request,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Checked before any lookup, so a cancelled call does no work and throws
        // OperationCanceledException.
        cancellationToken.ThrowIfCancellationRequested();
        HybridEdgePosCommandDescriptorV2 descriptor;
        try
        {
            // A registry failure of one of the three caught exception types is reported as
            // DisabledReason; any other exception propagates.
            descriptor = HybridEdgePosCommandRegistryV2.Require(
                "order.item-cancelled",
                1,
                "pos-kernel-v7");
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or InvalidOperationException)
        {
            return Reject(HybridEdgePosOrderItemCancelCommandIntakeResultV2
                .DisabledReason);
        }
        // Both the host configuration and the descriptor must allow offline admission. If either
        // one is off, the result is DisabledReason.
        if (!_configurationService.GetConfiguration().HybridEdge
                .IsOfflineWriteCommandTypeAllowed(descriptor.CommandType)
            || !descriptor.OfflineAdmissionEnabled)
            return Reject(HybridEdgePosOrderItemCancelCommandIntakeResultV2
                .DisabledReason);
        // The parsed command is discarded, so parsing here only screens the body. Its rejection
        // reason goes through Rejected, which throws unless the reason is one of the allowlisted
        // constants.
        if (!HybridEdgePosOrderItemCancelCommandIntakeCoreServiceV2
                .TryParseForAdmission(
                    request,
                    out PosOrderItemCancelCommand _,
                    out var rejectionReason))
            return Reject(rejectionReason);
        // Lease, journal and kernel outcomes come from the core service and are returned as they
        // are.
        return await _core.TryAcceptAsync(
                request,
                authenticatedLease,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Every rejection in the service goes through Rejected so the reason allowlist always applies.
    /// </summary>
    private static HybridEdgePosOrderItemCancelCommandIntakeResultV2 Reject(
        string reason) =>
        HybridEdgePosOrderItemCancelCommandIntakeResultV2.Rejected(reason);
}

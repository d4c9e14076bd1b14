/*
 * Decides whether an incoming item-add command may enter offline intake and describes the outcome.
 * The result type is either accepted, carrying a validated receipt id, local sequence and SHA-256,
 * or rejected with one reason from a fixed allowlist. TryAcceptAsync runs the whole check inside
 * the session transition coordinator's command-acceptance gate. Inside the gate it first parses
 * the request, then checks that configuration allows "order.item-added" offline writes, then
 * checks release admission. Only a command that passes all three reaches the pipeline's
 * post-admission path.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Instances come only from Accepted or Rejected because the constructor is private, so every
/// result has passed their validation.
/// </summary>
internal sealed class HybridEdgePosOrderItemAddCommandIntakeResultV2
{
    /// <summary>
    /// Reason codes are stable strings; each rejected result carries exactly one of them.
    /// </summary>
    internal const string AcceptedReason = "edge_pos_order_item_add_command_accepted";
    internal const string DisabledReason = "edge_pos_order_item_add_offline_writes_disabled";
    internal const string OfflineAdmissionDisabledReason =
        "edge_pos_order_item_add_offline_admission_disabled";
    internal const string UnsupportedOperationReason = "edge_pos_order_item_add_operation_unsupported";
    internal const string BodyInvalidReason = "edge_pos_order_item_add_body_invalid";
    internal const string AcquisitionBindingRejectedReason =
        "edge_pos_order_item_add_acquisition_binding_rejected";
    internal const string RuntimeUnavailableReason =
        "edge_pos_order_item_add_runtime_unavailable";
    internal const string KernelRejectedReason = "edge_pos_order_item_add_kernel_rejected";
    internal const string RequiresOnlineReason = "edge_pos_order_item_add_requires_online";
    internal const string DeliveryLockedReason = "edge_pos_order_item_add_delivery_locked";
    internal const string CapabilityLeaseUnavailableReason =
        "edge_pos_order_item_add_capability_lease_unavailable";
    internal const string CapabilityLeaseRejectedReason =
        "edge_pos_order_item_add_capability_lease_rejected";
    internal const string JournalConflictReason = "edge_pos_order_item_add_journal_conflict";
    internal const string JournalUnavailableReason = "edge_pos_order_item_add_journal_unavailable";
    internal const string InventoryCatalogPendingReason =
        "edge_pos_order_item_add_inventory_catalog_pending";

    private HybridEdgePosOrderItemAddCommandIntakeResultV2(
        bool isAccepted,
        string reason,
        string? receiptId,
        long? localSequence,
        string? resultSha256)
    {
        IsAccepted = isAccepted;
        Reason = reason;
        ReceiptId = receiptId;
        LocalSequence = localSequence;
        ResultSha256 = resultSha256;
    }

    internal bool IsAccepted { get; }
    internal string Reason { get; }
    internal string? ReceiptId { get; }
    internal long? LocalSequence { get; }
    internal string? ResultSha256 { get; }

    /// <summary>
    /// Throws instead of building a result when the receipt id fails the 128-bound identity check,
    /// the sequence is zero or negative, or the hash fails SHA-256 validation.
    /// </summary>
    internal static HybridEdgePosOrderItemAddCommandIntakeResultV2 Accepted(
        string receiptId,
        long localSequence,
        string resultSha256)
    {
        HybridEdgeCommandDispatchGuard.ValidateBoundedIdentity(receiptId, 128, nameof(receiptId));
        if (localSequence <= 0L)
        {
            throw new ArgumentOutOfRangeException(nameof(localSequence));
        }
        HybridEdgeCommandDispatchGuard.ValidateSha256(resultSha256, nameof(resultSha256));
        return new HybridEdgePosOrderItemAddCommandIntakeResultV2(
            true,
            AcceptedReason,
            receiptId,
            localSequence,
            resultSha256);
    }

    /// <summary>
    /// Only the listed constants are accepted; AcceptedReason is not listed, so a rejection can
    /// never claim acceptance. Example: Rejected("other") throws ArgumentOutOfRangeException. A new
    /// reason constant must also be added here or every use of it throws.
    /// </summary>
    internal static HybridEdgePosOrderItemAddCommandIntakeResultV2 Rejected(string reason)
    {
        switch (reason)
        {
            case DisabledReason:
            case OfflineAdmissionDisabledReason:
            case UnsupportedOperationReason:
            case BodyInvalidReason:
            case AcquisitionBindingRejectedReason:
            case CapabilityLeaseUnavailableReason:
            case RuntimeUnavailableReason:
            case JournalUnavailableReason:
            case KernelRejectedReason:
            case RequiresOnlineReason:
            case DeliveryLockedReason:
            case CapabilityLeaseRejectedReason:
            case InventoryCatalogPendingReason:
            case JournalConflictReason:
                return new HybridEdgePosOrderItemAddCommandIntakeResultV2(
                    false,
                    reason,
                    null,
                    null,
                    null);
            default:
                throw new ArgumentOutOfRangeException(
                    nameof(reason),
                    "The V2 item-add intake reason is not allowlisted.");
        }
    }

    /// <summary>
    /// Prints only the flag and reason; receipt id, sequence and hash never appear, and a fixed
    /// placeholder stands in their place.
    /// </summary>
    public override string ToString() =>
        "HybridEdgePosOrderItemAddCommandIntakeResultV2 { " +
        $"IsAccepted = {IsAccepted}, Reason = {Reason}, " +
        "Receipt = [REDACTED] }";
}

internal sealed class HybridEdgePosOrderItemAddCommandIntakeServiceV2
{
    private readonly ConfigurationService _configurationService;
    private readonly HybridEdgeDeviceSessionTransitionCoordinator _sessionTransitionCoordinator;
    private readonly HybridEdgePosOrderItemAddCommandIntakePipelineV2 _pipeline;

    /// <summary>
    /// Only configuration and the coordinator are null-checked here; the remaining dependencies,
    /// several of them optional with null defaults, go to the pipeline as given.
    /// </summary>
    internal HybridEdgePosOrderItemAddCommandIntakeServiceV2(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater clock,
        HybridEdgePosOrderItemAddRuntimeService runtime,
        IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 leaseAcquisition,
        HybridEdgeCommandJournalV2Store journalStore,
        IHybridEdgeCommandDispatchWakeSignal dispatchWakeSignal,
        HybridEdgeDeviceSessionTransitionCoordinator sessionTransitionCoordinator,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate leaseRetentionGate,
        ILocalNodeEdgeBundleAcquisition? printAuthorityBundleAcquisition = null,
        HybridEdgeAggregateOverlayStoreV2? overlayStore = null,
        IHybridEdgeLocalOperationBoundPrintAuthorityResolverV1? fullOfflineShiftPrintAuthorityResolver
            = null,
        ILogger<HybridEdgePosOrderItemAddCommandIntakeServiceV2>? logger = null,
        HybridEdgePosOrderItemAddCampaignLedgerStoreV1? campaignLedgers = null)
    {
        _configurationService = configurationService
                                ?? throw new ArgumentNullException(nameof(configurationService));
        _sessionTransitionCoordinator = sessionTransitionCoordinator
                                        ?? throw new ArgumentNullException(nameof(sessionTransitionCoordinator));
        // One pipeline is built per service and reused for every command.
        _pipeline = new HybridEdgePosOrderItemAddCommandIntakePipelineV2(
            configurationService,
            clock,
            runtime,
            leaseAcquisition,
            journalStore,
            dispatchWakeSignal,
            leaseRetentionGate,
            printAuthorityBundleAcquisition,
            overlayStore,
            fullOfflineShiftPrintAuthorityResolver,
            logger,
            campaignLedgers);
    }

    /// <summary>
    /// A null request throws before the gate is entered, and an already-cancelled token throws
    /// before any work is done.
    /// </summary>
    internal async Task<HybridEdgePosOrderItemAddCommandIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // The gated delegate receives the token the coordinator hands it, not the caller's token
        // directly.
        return await _sessionTransitionCoordinator.RunCommandAcceptanceAsync(
            token => TryAcceptGatedAsync(request, authenticatedLease, token),
            cancellationToken).ConfigureAwait(false);
    }

    private Task<HybridEdgePosOrderItemAddCommandIntakeResultV2> TryAcceptGatedAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        // Checked again with the coordinator's token before any validation runs.
        cancellationToken.ThrowIfCancellationRequested();
        // The parsed command is discarded; only validity and the reason are used. That reason goes
        // straight to Rejected, so it must be on the allowlist or Rejected throws.
        if (!HybridEdgePosOrderItemAddCommandIntakePipelineV2.TryParseForAdmission(
            request,
            out _,
            out string reason))
        {
            return Task.FromResult(
                HybridEdgePosOrderItemAddCommandIntakeResultV2.Rejected(reason));
        }
        // Configuration is read on every call, so turning the command type off takes effect for
        // the next command.
        if (!_configurationService.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed(
            "order.item-added"))
        {
            return Task.FromResult(
                HybridEdgePosOrderItemAddCommandIntakeResultV2.Rejected(
                    HybridEdgePosOrderItemAddCommandIntakeResultV2.DisabledReason));
        }
        // Runs only after the configuration check, so a command type that configuration disables
        // reports DisabledReason even when release admission is also off.
        if (!IsReleaseAdmissionEnabled())
        {
            return Task.FromResult(
                HybridEdgePosOrderItemAddCommandIntakeResultV2.Rejected(
                    HybridEdgePosOrderItemAddCommandIntakeResultV2.
                        OfflineAdmissionDisabledReason));
        }
        // The pipeline's task is returned without awaiting, so its result and exceptions pass
        // straight through the gate to the caller.
        return _pipeline.TryAcceptPostAdmissionAsync(
            request,
            authenticatedLease,
            cancellationToken);
    }

    /// <summary>
    /// Maps only ArgumentException, InvalidDataException and InvalidOperationException to false;
    /// any other exception propagates out of TryAcceptAsync.
    /// </summary>
    private static bool IsReleaseAdmissionEnabled()
    {
        try
        {
            // All three arguments are constants, so the outcome depends only on the admission
            // state held by HybridEdgePosCommandAdmissionV2.
            HybridEdgePosCommandAdmissionV2.RequireEnabledForNewIntake(
                "order.item-added",
                1,
                "pos-kernel-v13");
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or InvalidOperationException)
        {
            return false;
        }
    }
}

/*
 * Admits an order-item move command at the edge and maps the outcome to move-specific reason
 * strings. It first checks that configuration and the strategy descriptor allow offline writes for
 * this command type. It then checks the request body with the host adapter and the strategy parser
 * before handing it to the shared intake core with a lease-bound strategy. The core's result is
 * then mapped back, and an accepted result may carry an after-response action. When a print
 * service is present, that action is extended to resume local manual printing in the background.
 */
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Intake result for the order-item move command, including the optional
/// action to run after the response has been sent.
/// </summary>
internal sealed record HybridEdgePosOrderItemMoveIntakeResultV2(
    bool IsAccepted,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256 = null,
    Action? AfterResponse = null)
{
    /// <summary>
    /// Reason strings returned to callers; the rejection prefix is followed by a kernel rejection
    /// code.
    /// </summary>
    internal const string AcceptedReason = "edge_pos_order_item_move_command_accepted";
    internal const string DisabledReason = "edge_pos_order_item_move_offline_writes_disabled";
    internal const string BodyInvalidReason = "edge_pos_order_item_move_body_invalid";
    internal const string RuntimeUnavailableReason = "edge_pos_order_item_move_runtime_unavailable";
    internal const string RequiresOnlineReason = "edge_pos_order_item_move_requires_online";
    internal const string KernelRejectedReason = "edge_pos_order_item_move_kernel_rejected";
    internal const string JournalConflictReason = "edge_pos_order_item_move_journal_conflict";
    internal const string JournalUnavailableReason = "edge_pos_order_item_move_journal_unavailable";
    internal const string RejectedCodePrefix = "edge_pos_order_item_move_rejected:";

    /// <summary>
    /// Returns the text after the prefix, so "edge_pos_order_item_move_rejected:X" gives "X"; the
    /// bare prefix gives an empty string and any other reason gives null.
    /// </summary>
    internal static string? ReadKernelRejectionCode(string reason) =>
        reason.StartsWith(RejectedCodePrefix, StringComparison.Ordinal)
            ? reason[RejectedCodePrefix.Length..]
            : null;
}

internal sealed class HybridEdgePosOrderItemMoveCommandIntakeServiceV2
{
    private readonly ConfigurationService configuration;
    private readonly IHybridEdgePosCommandIntakeCoreV2 core;
    private readonly HybridEdgePosOrderItemMoveAdmissionStrategyV2 strategy;
    private readonly LocalManualPrintService? localPrint;

    public HybridEdgePosOrderItemMoveCommandIntakeServiceV2(
        ConfigurationService configuration,
        IHybridEdgePosCommandIntakeCoreV2 core,
        HybridEdgePosOrderItemMoveAdmissionStrategyV2 strategy,
        LocalManualPrintService? localPrint = null)
    {
        this.configuration = configuration;
        this.core = core;
        this.strategy = strategy;
        this.localPrint = localPrint;
    }

    internal async Task<HybridEdgePosOrderItemMoveIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Rejects as disabled if either the configuration disallows the command type or the
        // descriptor has offline admission turned off.
        if (!configuration.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed(
                strategy.Descriptor.CommandType) ||
            !strategy.Descriptor.OfflineAdmissionEnabled)
        {
            return Reject(HybridEdgePosOrderItemMoveIntakeResultV2.DisabledReason);
        }
        // Both body gates run before the intake core is reached.
        if (!HybridEdgePosOrderItemMoveHostAdapterV2.Matches(request) ||
            !HybridEdgePosOrderItemMoveAdmissionStrategyV2.TryParse(
                request,
                out var command))
        {
            return Reject(HybridEdgePosOrderItemMoveIntakeResultV2.BodyInvalidReason);
        }

        // ForLease supplies the core with a strategy bound to the authenticated lease.
        var result = await core.TryAcceptAsync(
            request,
            authenticatedLease,
            strategy.ForLease(authenticatedLease),
            cancellationToken).ConfigureAwait(false);
        // Counts as accepted only with a non-empty receipt id and a positive sequence. An Accepted
        // kind with a missing receipt or a sequence of 0 falls through to the reason mapping
        // below.
        if (result.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted &&
            !string.IsNullOrEmpty(result.ReceiptId) &&
            result.LocalSequence is > 0)
        {
            // Copied into a local so the wrapper runs the core's action first and then starts
            // ResumeAsync on the thread pool without awaiting it.
            var afterResponse = result.AfterResponse;
            return new HybridEdgePosOrderItemMoveIntakeResultV2(
                true,
                HybridEdgePosOrderItemMoveIntakeResultV2.AcceptedReason,
                result.ReceiptId,
                result.LocalSequence,
                result.ResultSha256,
                localPrint is null
                    ? afterResponse
                    : () =>
                    {
                        afterResponse?.Invoke();
                        _ = Task.Run(localPrint.ResumeAsync);
                    });
        }
        // Keeps the core's reason only if it already starts with the move-specific online prefix,
        // otherwise uses the generic one, and still passes on the core's after-response action.
        if (result.Kind == HybridEdgePosCommandAdmissionKindV2.RequiresOnline)
        {
            return new HybridEdgePosOrderItemMoveIntakeResultV2(
                false,
                result.Reason.StartsWith(
                    HybridEdgePosOrderItemMoveIntakeResultV2.RequiresOnlineReason,
                    StringComparison.Ordinal)
                    ? result.Reason
                    : HybridEdgePosOrderItemMoveIntakeResultV2.RequiresOnlineReason,
                ReceiptId: null,
                LocalSequence: null,
                ResultSha256: null,
                AfterResponse: result.AfterResponse);
        }
        // Maps the core's "journal_conflict" to the move conflict reason and passes through known
        // move reasons and prefixed kernel codes; any other reason becomes journal unavailable.
        var reason = result.Reason switch
        {
            "journal_conflict" => HybridEdgePosOrderItemMoveIntakeResultV2.JournalConflictReason,
            HybridEdgePosOrderItemMoveIntakeResultV2.BodyInvalidReason or
            HybridEdgePosOrderItemMoveIntakeResultV2.RuntimeUnavailableReason or
            HybridEdgePosOrderItemMoveIntakeResultV2.KernelRejectedReason => result.Reason,
            _ when HybridEdgePosOrderItemMoveIntakeResultV2.ReadKernelRejectionCode(result.Reason) is not null =>
                result.Reason,
            _ => HybridEdgePosOrderItemMoveIntakeResultV2.JournalUnavailableReason,
        };
        // Even a rejection keeps the core's after-response action.
        return Reject(reason) with { AfterResponse = result.AfterResponse };
    }

    /// <summary>
    /// Leaves ResultSha256 and AfterResponse at their null defaults.
    /// </summary>
    private static HybridEdgePosOrderItemMoveIntakeResultV2 Reject(string reason) =>
        new(false, reason, ReceiptId: null, LocalSequence: null);
}

/*
 * Turns a table-merge request into a merge-specific intake result. Cheap gates (configuration,
 * descriptor flag, route and body) run first, so a refused request never reaches the shared intake
 * core. Only then are the core and the admission strategy invoked. The core's outcome is then
 * narrowed onto the reason constants below. Accepted results keep receipt, sequence, result hash
 * and after-response callback; requires-online results keep none of these, and rejections keep
 * only the callback.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Outcome of table-merge intake. The host adapter maps Reason to an HTTP status.
/// </summary>
internal sealed record HybridEdgePosOrderTableMergeIntakeResultV2(
    HybridEdgePosOrderTableMergeIntakeKindV2 Kind,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256 = null,
    Action? AfterResponse = null)
{
    /// <summary>
    /// Returned only when the core accepted with a non-empty receipt and a positive local sequence.
    /// </summary>
    internal const string AcceptedReason = "edge_pos_table_merge_command_accepted";
    /// <summary>
    /// Returned before the core runs, when either the configured command-type allowance or the
    /// descriptor's offline flag forbids the merge.
    /// </summary>
    internal const string DisabledReason = "edge_pos_table_merge_offline_writes_disabled";
    internal const string UnsupportedReason = "edge_pos_table_merge_operation_unsupported";
    /// <summary>
    /// Also used when the host adapter does not match the request, not only for an unparseable
    /// body.
    /// </summary>
    internal const string BodyInvalidReason = "edge_pos_table_merge_body_invalid";
    internal const string RuntimeUnavailableReason = "edge_pos_table_merge_runtime_unavailable";
    internal const string KernelRejectedReason = "edge_pos_table_merge_kernel_rejected";
    internal const string RequiresOnlineReason = "edge_pos_table_merge_requires_online";
    /// <summary>
    /// The core reports this as the bare string "journal_conflict", which TryAcceptAsync translates
    /// into this constant.
    /// </summary>
    internal const string JournalConflictReason = "edge_pos_table_merge_journal_conflict";
    /// <summary>
    /// Fallback for any rejection reason TryAcceptAsync does not list, including
    /// RefundRequiresOnlineReason arriving on a rejection, so a new rejection reason must be added
    /// to that mapping or clients see this one.
    /// </summary>
    internal const string JournalUnavailableReason = "edge_pos_table_merge_journal_unavailable";
    internal const string MoneyUnsyncedReason = "edge_pos_table_merge_money_unsynced";
    /// <summary>
    /// This value is spelled "table_transfer", unlike the other reasons. The intake and host
    /// mappings compare against this constant, so changing it changes what clients receive.
    /// </summary>
    internal const string QrAccessBoundReason = "edge_pos_table_transfer_qr_bound";
    internal const string MoneyUnsyncedOfflineReason = "edge_pos_table_merge_money_unsynced_offline";
    internal const string RefundRequiresOnlineReason = "edge_pos_table_merge_refund_requires_online";
    internal const string CustomerMismatchReason = "edge_pos_table_merge_customer_mismatch";
    internal const string ManualDiscountsReason = "edge_pos_table_merge_manual_discounts";

    /// <summary>
    /// Derived from Kind, not Reason, so it stays false for any non-Accepted kind whatever the
    /// reason string is.
    /// </summary>
    internal bool IsAccepted => Kind == HybridEdgePosOrderTableMergeIntakeKindV2.Accepted;
}

internal sealed class HybridEdgePosOrderTableMergeCommandIntakeServiceV2
{
    private readonly ConfigurationService _configuration;
    private readonly IHybridEdgePosCommandIntakeCoreV2 _core;
    /// <summary>
    /// Used twice: its Descriptor gates the request here, and the same instance is handed to the
    /// core to evaluate admission.
    /// </summary>
    private readonly HybridEdgePosOrderTableMergeAdmissionStrategyV2 _strategy;

    public HybridEdgePosOrderTableMergeCommandIntakeServiceV2(
        ConfigurationService configuration,
        IHybridEdgePosCommandIntakeCoreV2 core,
        HybridEdgePosOrderTableMergeAdmissionStrategyV2 strategy)
    {
        _configuration = configuration;
        _core = core;
        _strategy = strategy;
    }

    /// <summary>
    /// Gates on configuration and the descriptor first, then checks the route and body, and only
    /// then reaches the core.
    /// </summary>
    internal async Task<HybridEdgePosOrderTableMergeIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        // Configuration is fetched on every call rather than held from the constructor, and both
        // the per-type allowance and the descriptor flag must permit offline writes.
        if (!_configuration.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed(_strategy.Descriptor.CommandType)
            || !_strategy.Descriptor.OfflineAdmissionEnabled)
        {
            return Reject(HybridEdgePosOrderTableMergeIntakeResultV2.DisabledReason);
        }
        // The parsed command is discarded; parsing here only keeps malformed bodies away from the
        // core, and the strategy parses the body again itself.
        if (!HybridEdgePosOrderTableMergeHostAdapterV2.Matches(request)
            || !HybridEdgePosOrderTableMergeCommandParserV2.TryParse(request, out _))
        {
            return Reject(HybridEdgePosOrderTableMergeIntakeResultV2.BodyInvalidReason);
        }
        // Example of the mapping below: if the core returns Accepted but LocalSequence is 0, the
        // first arm fails, and the result becomes a rejection whose reason comes from the core's
        // Reason, ending as JournalUnavailableReason unless it matches a listed constant.
        var result = await _core.TryAcceptAsync(
                request,
                authenticatedLease,
                _strategy,
                cancellationToken)
            .ConfigureAwait(false);
        // Accepted needs a non-empty receipt and a positive sequence; otherwise it falls to the
        // rejection branch. RequiresOnline keeps only the refund distinction.
        return result switch
        {
            { Kind: HybridEdgePosCommandAdmissionKindV2.Accepted, ReceiptId.Length: > 0, LocalSequence: > 0 } =>
                new HybridEdgePosOrderTableMergeIntakeResultV2(
                    HybridEdgePosOrderTableMergeIntakeKindV2.Accepted,
                    HybridEdgePosOrderTableMergeIntakeResultV2.AcceptedReason,
                    result.ReceiptId,
                    result.LocalSequence,
                    result.ResultSha256,
                    result.AfterResponse),
            { Kind: HybridEdgePosCommandAdmissionKindV2.RequiresOnline } =>
                new HybridEdgePosOrderTableMergeIntakeResultV2(
                    HybridEdgePosOrderTableMergeIntakeKindV2.RequiresOnline,
                    result.Reason == HybridEdgePosOrderTableMergeIntakeResultV2.RefundRequiresOnlineReason
                        ? HybridEdgePosOrderTableMergeIntakeResultV2.RefundRequiresOnlineReason
                        : HybridEdgePosOrderTableMergeIntakeResultV2.RequiresOnlineReason,
                    null,
                    null),
            _ => Reject(result.Reason switch
            {
                "journal_conflict" =>
                    HybridEdgePosOrderTableMergeIntakeResultV2.JournalConflictReason,
                HybridEdgePosOrderTableMergeIntakeResultV2.KernelRejectedReason =>
                    HybridEdgePosOrderTableMergeIntakeResultV2.KernelRejectedReason,
                HybridEdgePosOrderTableMergeIntakeResultV2.MoneyUnsyncedReason =>
                    HybridEdgePosOrderTableMergeIntakeResultV2.MoneyUnsyncedReason,
                HybridEdgePosOrderTableMergeIntakeResultV2.QrAccessBoundReason =>
                    HybridEdgePosOrderTableMergeIntakeResultV2.QrAccessBoundReason,
                HybridEdgePosOrderTableMergeIntakeResultV2.MoneyUnsyncedOfflineReason =>
                    HybridEdgePosOrderTableMergeIntakeResultV2.MoneyUnsyncedOfflineReason,
                HybridEdgePosOrderTableMergeIntakeResultV2.CustomerMismatchReason =>
                    HybridEdgePosOrderTableMergeIntakeResultV2.CustomerMismatchReason,
                HybridEdgePosOrderTableMergeIntakeResultV2.ManualDiscountsReason =>
                    HybridEdgePosOrderTableMergeIntakeResultV2.ManualDiscountsReason,
                HybridEdgePosOrderTableMergeIntakeResultV2.RuntimeUnavailableReason =>
                    HybridEdgePosOrderTableMergeIntakeResultV2.RuntimeUnavailableReason,
                _ => HybridEdgePosOrderTableMergeIntakeResultV2.JournalUnavailableReason,
            }) with { AfterResponse = result.AfterResponse },
        };
    }

    /// <summary>
    /// AfterResponse defaults to null here; the rejection arm in TryAcceptAsync copies the core's
    /// callback back in with a with-expression, while the early configuration and body rejections
    /// carry none.
    /// </summary>
    private static HybridEdgePosOrderTableMergeIntakeResultV2 Reject(string reason) =>
        new(HybridEdgePosOrderTableMergeIntakeKindV2.Rejected, reason, null, null);
}

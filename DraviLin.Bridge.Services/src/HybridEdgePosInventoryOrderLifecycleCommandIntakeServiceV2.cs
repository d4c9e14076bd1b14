/*
 * Screens inventory order-stock lifecycle requests by their envelope fields. Matching requests go
 * to the shared intake core together with the inventory admission strategy, and the core's outcome
 * is folded into a result record. The record carries a receipt id, local sequence and result hash
 * only when accepted. When rejected, it carries a reason and an optional after-response warmup
 * action.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosInventoryOrderLifecycleCommandIntakeResultV2(
    bool IsAccepted,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256 = null,
    Action? AfterResponseWarmup = null)
{
    internal const string AcceptedReason =
        "edge_pos_inventory_order_lifecycle_command_accepted";
    internal const string InvalidReason =
        "edge_pos_inventory_order_lifecycle_body_invalid";
    internal const string RequiresOnlineReason =
        "edge_pos_inventory_order_lifecycle_requires_online";
    /// <summary>
    /// This is the same string the admission strategy returns when cached artifacts cannot be
    /// loaded. It is kept apart from the generic RequiresOnlineReason.
    /// </summary>
    internal const string RuntimeUnavailableReason =
        "edge_pos_inventory_order_lifecycle_runtime_unavailable";

    internal static HybridEdgePosInventoryOrderLifecycleCommandIntakeResultV2 Accepted(
        string receiptId,
        long localSequence,
        string? resultSha256 = null)
    {
        return new HybridEdgePosInventoryOrderLifecycleCommandIntakeResultV2(
            true,
            AcceptedReason,
            receiptId,
            localSequence,
            resultSha256);
    }

    internal static HybridEdgePosInventoryOrderLifecycleCommandIntakeResultV2 Rejected(
        string reason,
        Action? afterResponseWarmup = null)
    {
        return new HybridEdgePosInventoryOrderLifecycleCommandIntakeResultV2(
            false,
            reason,
            null,
            null,
            null,
            afterResponseWarmup);
    }
}

internal sealed class HybridEdgePosInventoryOrderLifecycleCommandIntakeServiceV2
{
    private readonly IHybridEdgePosCommandIntakeCoreV2 _core;
    private readonly HybridEdgePosInventoryOrderLifecycleAdmissionStrategyV2 _strategy;

    public HybridEdgePosInventoryOrderLifecycleCommandIntakeServiceV2(
        IHybridEdgePosCommandIntakeCoreV2 core,
        HybridEdgePosInventoryOrderLifecycleAdmissionStrategyV2 strategy)
    {
        _core = core;
        _strategy = strategy;
    }

    internal async Task<HybridEdgePosInventoryOrderLifecycleCommandIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Requests failing the envelope screen are rejected as an invalid body without reaching
        // the core.
        if (!Matches(request))
        {
            return HybridEdgePosInventoryOrderLifecycleCommandIntakeResultV2.Rejected(
                HybridEdgePosInventoryOrderLifecycleCommandIntakeResultV2.InvalidReason);
        }

        var result = await _core.TryAcceptAsync(
            request,
            authenticatedLease,
            _strategy,
            cancellationToken).ConfigureAwait(false);
        // Acceptance needs an Accepted kind, a non-empty receipt id and a positive local sequence.
        // For example, Accepted with LocalSequence 0 falls to the rejected branch and passes the
        // core's reason through, since the kind is not RequiresOnline. A RequiresOnline outcome
        // keeps the runtime-unavailable reason and maps any other reason to RequiresOnlineReason.
        // The after-response action is forwarded only on rejection.
        return result.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted
            && !string.IsNullOrEmpty(result.ReceiptId)
            && result.LocalSequence is > 0
                ? HybridEdgePosInventoryOrderLifecycleCommandIntakeResultV2.Accepted(
                    result.ReceiptId,
                    result.LocalSequence.Value,
                    result.ResultSha256)
                : HybridEdgePosInventoryOrderLifecycleCommandIntakeResultV2.Rejected(
                    result.Kind == HybridEdgePosCommandAdmissionKindV2.RequiresOnline
                        ? result.Reason == HybridEdgePosInventoryOrderLifecycleCommandIntakeResultV2.RuntimeUnavailableReason
                            ? HybridEdgePosInventoryOrderLifecycleCommandIntakeResultV2.RuntimeUnavailableReason
                            : HybridEdgePosInventoryOrderLifecycleCommandIntakeResultV2.RequiresOnlineReason
                        : result.Reason,
                    result.AfterResponse);
    }

    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request)
    {
        // A null CreatedAtUtc makes the offset comparison false, so every request passing this
        // check has a creation time with zero UTC offset and no branch.
        return request.OperationType == "inventory.order-stock-lifecycle"
            && request.EntityType == "order-item-inventory"
            && request.BranchId is null
            && request.SchemaVersion == 2
            && request.CreatedAtUtc?.Offset == TimeSpan.Zero;
    }
}

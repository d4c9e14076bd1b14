/*
 * Admits an order item complimentary command. A shape check on the intake request comes first,
 * then the shared intake core runs with a complimentary admission strategy. The core outcome is
 * converted to a result record that is accepted only when a receipt id, a positive local sequence
 * and a lowercase SHA-256 result hash are all present. Otherwise it is rejected with a reason
 * code, and the core's after-response action is carried on either path.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

/// <summary>
/// AfterResponseWarmup carries the core's after-response action through both accepted and rejected
/// results.
/// </summary>
internal sealed record HybridEdgePosOrderItemComplimentaryCommandIntakeResultV2(bool IsAccepted, string Reason, string? ReceiptId, long? LocalSequence, string? ResultSha256, Action? AfterResponseWarmup = null)
{
    internal const string AcceptedReason = "edge_pos_order_item_complimentary_command_accepted";

    internal const string InvalidReason = "edge_pos_order_item_complimentary_body_invalid";

    internal const string RequiresOnlineReason = "edge_pos_order_item_complimentary_requires_online";

    internal const string RejectedReason = "edge_pos_order_item_complimentary_kernel_rejected";

    /// <summary>
    /// Reasons that start with this prefix carry a kernel rejection code after it.
    /// </summary>
    internal const string RejectedCodePrefix = "edge_pos_order_item_complimentary_rejected:";

    /// <summary>
    /// Throws rather than returning a rejection when its inputs break the guards. Those inputs are
    /// a receipt id bounded to 128, a local sequence that must be at least 1, and a result hash the
    /// guard must accept.
    /// </summary>
    internal static HybridEdgePosOrderItemComplimentaryCommandIntakeResultV2 Accepted(string receiptId, long localSequence, string resultSha256, Action? afterResponseWarmup = null)
    {
        HybridEdgeCommandDispatchGuard.ValidateBoundedIdentity(receiptId, 128, "receiptId");
        if (localSequence <= 0)
        {
            throw new ArgumentOutOfRangeException("localSequence");
        }
        HybridEdgeCommandDispatchGuard.ValidateSha256(resultSha256, "resultSha256");
        return new HybridEdgePosOrderItemComplimentaryCommandIntakeResultV2(IsAccepted: true, "edge_pos_order_item_complimentary_command_accepted", receiptId, localSequence, resultSha256, afterResponseWarmup);
    }

    /// <summary>
    /// Performs no validation, so any reason string is stored as given.
    /// </summary>
    internal static HybridEdgePosOrderItemComplimentaryCommandIntakeResultV2 Rejected(string reason, Action? afterResponseWarmup = null)
    {
        return new HybridEdgePosOrderItemComplimentaryCommandIntakeResultV2(IsAccepted: false, reason, null, null, null, afterResponseWarmup);
    }

    /// <summary>
    /// Returns the text after the prefix, or null when the prefix is absent. Example:
    /// "edge_pos_order_item_complimentary_rejected:x1" gives "x1", and the bare prefix gives "".
    /// </summary>
    internal static string? ReadKernelRejectionCode(string reason)
    {
        if (!reason.StartsWith("edge_pos_order_item_complimentary_rejected:", StringComparison.Ordinal))
        {
            return null;
        }
        return reason[RejectedCodePrefix.Length..];
    }
}
internal sealed class HybridEdgePosOrderItemComplimentaryCommandIntakeServiceV2
{
    private readonly IHybridEdgePosCommandIntakeCoreV2 _core;

    private readonly HybridEdgePosOrderItemComplimentaryAdmissionStrategyV2 _strategy;

    public HybridEdgePosOrderItemComplimentaryCommandIntakeServiceV2(IHybridEdgePosCommandIntakeCoreV2 core, HybridEdgePosOrderItemComplimentaryAdmissionStrategyV2 strategy)
    {
        _core = core;
        _strategy = strategy;
    }

    /// <summary>
    /// A request that fails Matches is rejected as body_invalid without calling the core.
    /// </summary>
    internal async Task<HybridEdgePosOrderItemComplimentaryCommandIntakeResultV2> TryAcceptAsync(HybridEdgeOperationIntakeRequestV2 request, LocalNodeDeviceLeaseValidationResult? authenticatedLease, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!Matches(request))
        {
            return HybridEdgePosOrderItemComplimentaryCommandIntakeResultV2.Rejected("edge_pos_order_item_complimentary_body_invalid");
        }
        HybridEdgePosCommandIntakeCoreResultV2 coreResult = await _core.TryAcceptAsync(request, authenticatedLease, _strategy, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // An Accepted kind alone is not enough; all three receipt fields must pass before Accepted
        // is built, so the Accepted factory does not throw here.
        if (coreResult.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted)
        {
            string receiptId = coreResult.ReceiptId;
            if (receiptId != null && receiptId.Length > 0)
            {
                long? localSequence = coreResult.LocalSequence;
                if (localSequence.HasValue && localSequence.GetValueOrDefault() > 0)
                {
                    string resultSha256 = coreResult.ResultSha256;
                    if (resultSha256 != null && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(resultSha256))
                    {
                        return HybridEdgePosOrderItemComplimentaryCommandIntakeResultV2.Accepted(receiptId, localSequence.Value, resultSha256, coreResult.AfterResponse);
                    }
                }
            }
        }
        // RequiresOnline maps to requires_online. Accepted with a missing or invalid receipt field
        // maps to journal_unavailable, and any other kind passes the core's own reason through.
        return HybridEdgePosOrderItemComplimentaryCommandIntakeResultV2.Rejected((coreResult.Kind == HybridEdgePosCommandAdmissionKindV2.RequiresOnline) ? "edge_pos_order_item_complimentary_requires_online" : ((coreResult.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted) ? "journal_unavailable" : coreResult.Reason), coreResult.AfterResponse);
    }

    /// <summary>
    /// Requires operation type order.item-complimentary, entity type order, no BranchId, schema
    /// version 1, and a CreatedAtUtc present with a zero offset.
    /// </summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request)
    {
        if (request.OperationType == "order.item-complimentary" && request.EntityType == "order" && !request.BranchId.HasValue && request.SchemaVersion == 1 && request.CreatedAtUtc.HasValue)
        {
            return request.CreatedAtUtc.GetValueOrDefault().Offset == TimeSpan.Zero;
        }
        return false;
    }
}

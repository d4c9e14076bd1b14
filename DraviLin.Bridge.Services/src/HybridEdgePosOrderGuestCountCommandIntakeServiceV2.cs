/*
 * Admits an order guest-count command for offline processing. The request shape is checked first,
 * then the configured offline allow-list and the strategy's own admission switch, and only after
 * both is the shared intake core called with the strategy. The core's answer is reduced to a
 * record that is either accepted, with a receipt id, a positive local sequence and a lowercase
 * SHA-256, or rejected with a reason string. An optional after-response warmup action is carried
 * in both cases.
 */
namespace DraviLin.Bridge.Services;

/// <summary>Result of exact admission: generic durable status or optional causal warmup.</summary>
internal sealed record HybridEdgePosOrderGuestCountCommandIntakeResultV2(
    bool IsAccepted,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256,
    Action? AfterResponseWarmup = null)
{
    internal const string AcceptedReason = "edge_pos_order_guest_count_command_accepted";
    internal const string InvalidReason = "edge_pos_order_guest_count_body_invalid";
    internal const string RequiresOnlineReason =
        "edge_pos_order_guest_count_requires_online";
    internal const string RejectedReason = "edge_pos_order_guest_count_kernel_rejected";
    internal const string OfflineWritesDisabledReason =
        "edge_pos_order_guest_count_offline_writes_disabled";
    /// <summary>
    /// ReadKernelRejectionCode strips this prefix; for example, the reason
    /// "edge_pos_order_guest_count_rejected:X" yields "X".
    /// </summary>
    internal const string RejectedCodePrefix =
        "edge_pos_order_guest_count_rejected:";

    /// <summary>
    /// Validates before constructing the record: the receipt id goes through the dispatch guard
    /// with a bound of 128, the local sequence must be at least 1, and the result hash goes through
    /// the guard's SHA-256 check. A sequence of 0 or below throws ArgumentOutOfRangeException.
    /// </summary>
    internal static HybridEdgePosOrderGuestCountCommandIntakeResultV2 Accepted(
        string receiptId,
        long localSequence,
        string resultSha256,
        Action? afterResponseWarmup = null)
    {
        HybridEdgeCommandDispatchGuard.ValidateBoundedIdentity(
            receiptId, 128, nameof(receiptId));
        if (localSequence <= 0)
            throw new ArgumentOutOfRangeException(nameof(localSequence));
        HybridEdgeCommandDispatchGuard.ValidateSha256(
            resultSha256, nameof(resultSha256));
        return new(
            true, AcceptedReason, receiptId, localSequence, resultSha256,
            afterResponseWarmup);
    }

    internal static HybridEdgePosOrderGuestCountCommandIntakeResultV2 Rejected(
        string reason,
        Action? afterResponseWarmup = null) =>
        new(false, reason, ReceiptId: null, LocalSequence: null,
            ResultSha256: null, AfterResponseWarmup: afterResponseWarmup);

    /// <summary>
    /// Returns the text after the prefix, or null when the reason lacks the prefix; a reason equal
    /// to the bare prefix yields an empty string.
    /// </summary>
    internal static string? ReadKernelRejectionCode(string reason) =>
        reason.StartsWith(RejectedCodePrefix, StringComparison.Ordinal)
            ? reason[RejectedCodePrefix.Length..] : null;
}

internal sealed class HybridEdgePosOrderGuestCountCommandIntakeServiceV2
{
    private readonly ConfigurationService configuration;
    private readonly IHybridEdgePosCommandIntakeCoreV2 core;
    private readonly HybridEdgePosOrderGuestCountAdmissionStrategyV2 strategy;

    public HybridEdgePosOrderGuestCountCommandIntakeServiceV2(
        ConfigurationService configuration,
        IHybridEdgePosCommandIntakeCoreV2 core,
        HybridEdgePosOrderGuestCountAdmissionStrategyV2 strategy)
    {
        this.configuration = configuration;
        this.core = core;
        this.strategy = strategy;
    }

    /// <summary>
    /// Shape and configuration failures return before the core is called, so no intake work happens
    /// for them. Configuration is queried on every call.
    /// </summary>
    internal async Task<HybridEdgePosOrderGuestCountCommandIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!Matches(request))
            return HybridEdgePosOrderGuestCountCommandIntakeResultV2.Rejected(
                HybridEdgePosOrderGuestCountCommandIntakeResultV2.InvalidReason);
        if (!configuration.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed(
                strategy.Descriptor.CommandType) ||
            !strategy.Descriptor.OfflineAdmissionEnabled)
            return HybridEdgePosOrderGuestCountCommandIntakeResultV2.Rejected(
                HybridEdgePosOrderGuestCountCommandIntakeResultV2.
                    OfflineWritesDisabledReason);
        var result = await core.TryAcceptAsync(
            request, authenticatedLease, strategy, cancellationToken)
            .ConfigureAwait(false);
        // An Accepted kind counts only when the receipt id, a positive sequence and a lowercase
        // SHA-256 are all present; otherwise the result is rejected as journal_unavailable.
        // RequiresOnline maps to its fixed reason, and any other kind passes the core's reason
        // through. The Accepted factory can still throw if the receipt id fails its
        // bounded-identity check.
        return result.Kind is HybridEdgePosCommandAdmissionKindV2.Accepted
            && result.ReceiptId is { Length: > 0 }
            && result.LocalSequence is > 0
            && result.ResultSha256 is { } resultSha256
            && HybridEdgeOfflineCapabilityLeaseStateContractV2
                .IsLowercaseSha256(resultSha256)
            ? HybridEdgePosOrderGuestCountCommandIntakeResultV2.Accepted(
                result.ReceiptId, result.LocalSequence.Value,
                resultSha256, result.AfterResponse)
            : HybridEdgePosOrderGuestCountCommandIntakeResultV2.Rejected(
                result.Kind == HybridEdgePosCommandAdmissionKindV2.RequiresOnline
                    ? HybridEdgePosOrderGuestCountCommandIntakeResultV2.RequiresOnlineReason
                    : result.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted
                        ? "journal_unavailable"
                        : result.Reason, result.AfterResponse);
    }

    /// <summary>
    /// Requires the exact operation and entity type, no branch id, schema version 1 and a creation
    /// time with a zero UTC offset. For example, a timestamp at +02:00 fails even though it denotes
    /// a valid instant.
    /// </summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request) =>
        request.OperationType == "order.guest-count-set" &&
        request.EntityType == "order" &&
        request.BranchId is null &&
        request.SchemaVersion == 1 &&
        request.CreatedAtUtc is { Offset: { Ticks: 0 } };
}

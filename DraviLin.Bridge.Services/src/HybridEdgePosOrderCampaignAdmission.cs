/*
 * Admits offline order-campaign apply and reverse commands through a single gate. TryAcceptAsync
 * picks a strategy by operation type and checks that configuration and the strategy's descriptor
 * both allow offline admission. It then validates the request shape, the optional operational
 * envelope and the payload before handing off to the shared intake core. The core's outcome
 * becomes an Accepted result only when it carries a non-empty receipt id, a positive local
 * sequence and a lowercase SHA-256. Every other outcome becomes a Rejected result with a reason
 * code and the core's after-response action.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Outcome of one intake attempt. Receipt id, sequence and result hash are set only by Accepted and
/// stay null on rejection. AfterResponse is an optional action carried back to the caller alongside
/// the reason.
/// </summary>
internal sealed record HybridEdgePosOrderCampaignCommandIntakeResultV2(
    bool IsAccepted,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256,
    Action? AfterResponse = null)
{
    internal const string AcceptedReason = "edge_pos_order_campaign_command_accepted";
    internal const string DisabledReason = "edge_pos_order_campaign_offline_writes_disabled";
    internal const string InvalidReason = "edge_pos_order_campaign_body_invalid";
    internal const string ArtifactUnavailableReason = "edge_pos_order_campaign_artifact_unavailable";
    internal const string RequiresOnlineReason = "edge_pos_order_campaign_requires_online";
    internal const string RejectedReason = "edge_pos_order_campaign_kernel_rejected";

    /// <summary>
    /// Throws instead of returning a rejection, so TryAcceptAsync checks the sequence and hash
    /// format before calling it. The receipt id is bounded to 128 characters and the sequence must
    /// be at least 1.
    /// </summary>
    internal static HybridEdgePosOrderCampaignCommandIntakeResultV2 Accepted(
        string receiptId,
        long localSequence,
        string resultSha256)
    {
        HybridEdgeCommandDispatchGuard.ValidateBoundedIdentity(receiptId, 128, nameof(receiptId));
        if (localSequence <= 0) throw new ArgumentOutOfRangeException(nameof(localSequence));
        HybridEdgeCommandDispatchGuard.ValidateSha256(resultSha256, nameof(resultSha256));
        return new(true, AcceptedReason, receiptId, localSequence, resultSha256);
    }

    /// <summary>
    /// A rejection never carries receipt fields, only the reason and any deferred action.
    /// </summary>
    internal static HybridEdgePosOrderCampaignCommandIntakeResultV2 Rejected(
        string reason,
        Action? afterResponse = null) => new(false, reason, null, null, null, afterResponse);
}

internal sealed class HybridEdgePosOrderCampaignCommandIntakeServiceV2
{
    private readonly ConfigurationService _configurationService;
    private readonly IHybridEdgePosCommandIntakeCoreV2 _core;
    private readonly HybridEdgePosOrderCampaignApplyAdmissionStrategyV2 _applyStrategy;
    private readonly HybridEdgePosOrderCampaignReverseAdmissionStrategyV2 _reverseStrategy;

    public HybridEdgePosOrderCampaignCommandIntakeServiceV2(
        ConfigurationService configurationService,
        IHybridEdgePosCommandIntakeCoreV2 core,
        HybridEdgePosOrderCampaignApplyAdmissionStrategyV2 applyStrategy,
        HybridEdgePosOrderCampaignReverseAdmissionStrategyV2 reverseStrategy)
    {
        _configurationService = configurationService;
        _core = core;
        _applyStrategy = applyStrategy;
        _reverseStrategy = reverseStrategy;
    }

    internal Task<HybridEdgeLocalOperationalAppliedCampaignsV1?> ReadCurrentCampaignsAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        PosOpenOrderSnapshot currentOrder,
        CancellationToken cancellationToken) =>
        _applyStrategy.ReadCurrentCampaignsAsync(binding, currentOrder, cancellationToken);

    internal async Task<HybridEdgePosOrderCampaignCommandIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only the two campaign operation types map to a strategy. Any other type is rejected as
        // invalid before configuration is consulted.
        IHybridEdgePosCommandAdmissionStrategyV2? strategy = request.OperationType switch
        {
            "order.campaign-applied" => _applyStrategy,
            "order.campaign-reversed" => _reverseStrategy,
            _ => null
        };
        if (strategy is null)
            return HybridEdgePosOrderCampaignCommandIntakeResultV2.Rejected(
                HybridEdgePosOrderCampaignCommandIntakeResultV2.InvalidReason);
        var descriptor = strategy.Descriptor;
        // Both switches must be on: configuration must allow the descriptor's command type, and
        // the descriptor must enable offline admission. This check runs before body validation, so
        // a disabled command reports DisabledReason even when its body is malformed.
        if (!_configurationService.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed(
                descriptor.CommandType) ||
            !descriptor.OfflineAdmissionEnabled)
            return HybridEdgePosOrderCampaignCommandIntakeResultV2.Rejected(
                HybridEdgePosOrderCampaignCommandIntakeResultV2.DisabledReason);
        // Any failure in request shape, envelope agreement or payload parsing yields the same
        // InvalidReason. The caller cannot tell which check failed.
        if (!Matches(request) ||
            !MatchesCurrentOperationalEnvelope(request, descriptor) ||
            !HybridEdgePosOrderCampaignCommandV1.TryParse(
                request.OperationType, request.Payload, out var parsed))
            return HybridEdgePosOrderCampaignCommandIntakeResultV2.Rejected(
                HybridEdgePosOrderCampaignCommandIntakeResultV2.InvalidReason);

        // The core receives the chosen strategy and the authenticated lease. Its Kind, receipt
        // fields and AfterResponse drive everything below.
        var core = await _core.TryAcceptAsync(
            request, authenticatedLease, strategy, cancellationToken)
            .ConfigureAwait(false);
        // Acceptance requires every receipt field to be present and well formed. A core Accepted
        // with, say, LocalSequence 0 or an uppercase hash falls through to the rejection below.
        if (core.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted &&
            core.ReceiptId is { Length: > 0 } receiptId &&
            core.LocalSequence is > 0 and var localSequence &&
            core.ResultSha256 is { } resultSha256 &&
            HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(resultSha256))
        {
            return HybridEdgePosOrderCampaignCommandIntakeResultV2.Accepted(
                receiptId, localSequence, resultSha256);
        }
        // The reason is chosen in this order. RequiresOnline maps to RequiresOnlineReason. An
        // Accepted kind with unusable receipt fields maps to "journal_unavailable". Any other kind
        // passes the core's own reason through. The core's AfterResponse is forwarded in every
        // case.
        return HybridEdgePosOrderCampaignCommandIntakeResultV2.Rejected(
            core.Kind == HybridEdgePosCommandAdmissionKindV2.RequiresOnline
                ? HybridEdgePosOrderCampaignCommandIntakeResultV2.RequiresOnlineReason
                : core.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted
                    ? "journal_unavailable"
                    : core.Reason,
            core.AfterResponse);
    }

    /// <summary>
    /// The request must be an order entity with no branch id, schema version 1, and a non-default
    /// creation time whose offset is exactly zero. For example, 10:00+02:00 fails even though
    /// 08:00Z is the same instant.
    /// </summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request) =>
        request.EntityType == "order" &&
        request.BranchId is null &&
        request.SchemaVersion == 1 &&
        request.CreatedAtUtc is { } createdUtc &&
        createdUtc != default &&
        createdUtc.Offset == TimeSpan.Zero &&
        request.OperationType is "order.campaign-applied" or "order.campaign-reversed";

    /// <summary>
    /// An absent envelope passes. A present one must agree with the descriptor on all five fields,
    /// with strings compared ordinally, so a difference in case is a mismatch.
    /// </summary>
    private static bool MatchesCurrentOperationalEnvelope(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(descriptor);
        var envelope = request.OperationalEnvelope;
        return envelope is null ||
            (string.Equals(
                    envelope.CommandType,
                    descriptor.CommandType,
                    StringComparison.Ordinal) &&
                envelope.CommandContractVersion == descriptor.CommandContractVersion &&
                envelope.PayloadSchemaVersion == descriptor.PayloadSchemaVersion &&
                string.Equals(
                    envelope.EngineVersion,
                    descriptor.EngineVersion,
                    StringComparison.Ordinal) &&
                string.Equals(
                    envelope.AggregateType,
                    descriptor.AggregateType,
                    StringComparison.Ordinal));
    }
}

/*
 * Admits an offline "product sold out" command from a POS device. It first checks that offline
 * writes for this command type are enabled in both configuration and the admission strategy's
 * descriptor, then validates the request body. It then delegates admission to a shared intake
 * core, supplying a sold-out strategy built once in the constructor. Finally it maps the core's
 * result to a sold-out specific accepted or rejected result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// AfterResponse is an optional callback carried alongside the result. Rejected results receive it
/// from the core result.
/// </summary>
internal sealed record HybridEdgePosProductSoldOutIntakeResultV2(
    bool IsAccepted,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256,
    Action? AfterResponse = null)
{
    internal const string AcceptedReason = "edge_product_sold_out_accepted";
    internal const string InvalidReason = "edge_product_sold_out_body_invalid";
    internal const string RequiresOnlineReason = "edge_product_sold_out_signed_snapshot_unavailable";
    internal const string PermissionDeniedReason = "edge_product_sold_out_permission_denied";

    internal static HybridEdgePosProductSoldOutIntakeResultV2 Accepted(
        string receiptId,
        long localSequence,
        string resultSha256)
    {
        return new HybridEdgePosProductSoldOutIntakeResultV2(
            true,
            AcceptedReason,
            receiptId,
            localSequence,
            resultSha256);
    }

    /// <summary>
    /// A rejection leaves ReceiptId, LocalSequence and ResultSha256 all null, so consumers should
    /// check IsAccepted before reading them.
    /// </summary>
    internal static HybridEdgePosProductSoldOutIntakeResultV2 Rejected(string reason)
    {
        return new HybridEdgePosProductSoldOutIntakeResultV2(
            false,
            reason,
            null,
            null,
            null);
    }
}

internal sealed class HybridEdgePosProductSoldOutCommandIntakeServiceV2
{
    private readonly ConfigurationService _configuration;
    private readonly IHybridEdgePosCommandIntakeCoreV2 _core;
    private readonly HybridEdgePosProductSoldOutAdmissionStrategyV2 _strategy;

    public HybridEdgePosProductSoldOutCommandIntakeServiceV2(
        ConfigurationService configuration,
        IHybridEdgePosCommandIntakeCoreV2 core,
        HybridEdgeCustomerOperationalArtifactAcquisitionV1 artifactAcquisition,
        LocalNodeDatabaseService database)
    {
        _configuration = configuration
            ?? throw new ArgumentNullException(nameof(configuration));
        _core = core ?? throw new ArgumentNullException(nameof(core));
        // The strategy is created once per service instance and reused for every request. Its
        // Descriptor also gates offline admission below.
        _strategy = new HybridEdgePosProductSoldOutAdmissionStrategyV2(
            artifactAcquisition,
            database);
    }

    internal async Task<HybridEdgePosProductSoldOutIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // Both gates must pass. If either the configured allowlist or the strategy descriptor
        // disables the command type, the request is rejected before any parsing.
        if (!_configuration.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed(
                "catalog.product-sold-out-set")
            || !_strategy.Descriptor.OfflineAdmissionEnabled)
        {
            return HybridEdgePosProductSoldOutIntakeResultV2.Rejected("offline_writes_disabled");
        }

        // The parsed value is discarded. This call only confirms the body is well formed, and the
        // core receives the original request.
        if (!HybridEdgePosProductSoldOutRequestParserV2.TryParse(request, out _))
        {
            return HybridEdgePosProductSoldOutIntakeResultV2.Rejected(
                HybridEdgePosProductSoldOutIntakeResultV2.InvalidReason);
        }

        var result = await _core.TryAcceptAsync(
                request,
                authenticatedLease,
                _strategy,
                cancellationToken)
            .ConfigureAwait(false);
        // Acceptance requires more than the Accepted kind: a non-empty receipt, a positive
        // sequence and a 64-character hash, which is the length of a hex SHA-256. For example, an
        // Accepted result with LocalSequence 0 falls through to a rejection carrying the core's
        // reason.
        if (result.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted
            && !string.IsNullOrEmpty(result.ReceiptId)
            && result.LocalSequence is > 0
            && result.ResultSha256?.Length == 64)
        {
            return HybridEdgePosProductSoldOutIntakeResultV2.Accepted(
                result.ReceiptId,
                result.LocalSequence.Value,
                result.ResultSha256);
        }

        // A RequiresOnline kind maps to the fixed signed-snapshot reason, and any other outcome
        // passes the core's reason through. The with expression copies the core's AfterResponse
        // onto the rejection.
        return HybridEdgePosProductSoldOutIntakeResultV2.Rejected(
            result.Kind == HybridEdgePosCommandAdmissionKindV2.RequiresOnline
                ? HybridEdgePosProductSoldOutIntakeResultV2.RequiresOnlineReason
                : result.Reason) with { AfterResponse = result.AfterResponse };
    }

}

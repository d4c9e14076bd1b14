/*
 * Admits a purchase-order lifecycle command while offline. The site configuration and the
 * strategy's descriptor must both allow it, and the parser must accept the body, before the shared
 * intake core runs the admission with the purchase-order strategy. The core's submission is then
 * narrowed: it becomes an accepted result only when it carries a receipt, a sequence and a hash;
 * every other outcome becomes a rejection carrying a reason string.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Purchase-order lifecycle intake: a thin facade that admits the command through the shared
/// intake core with the purchase-order admission strategy.
/// </summary>
internal sealed class HybridEdgePosPurchaseOrderLifecycleCommandIntakeServiceV2
{
    private const string CommandType = "purchase-order.lifecycle";
    private readonly ConfigurationService _configuration;
    private readonly IHybridEdgePosCommandIntakeCoreV2 _core;
    private readonly HybridEdgePosPurchaseOrderLifecycleAdmissionStrategyV2 _strategy;

    public HybridEdgePosPurchaseOrderLifecycleCommandIntakeServiceV2(
        ConfigurationService configuration,
        IHybridEdgePosCommandIntakeCoreV2 core,
        HybridEdgeCustomerOperationalArtifactAcquisitionV1 artifactAcquisition)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _core = core ?? throw new ArgumentNullException(nameof(core));
        // Each service instance builds and owns its own strategy from the artifact acquisition.
        // The strategy's Descriptor also takes part in the offline gate below.
        _strategy = new HybridEdgePosPurchaseOrderLifecycleAdmissionStrategyV2(artifactAcquisition);
    }

    internal async Task<HybridEdgePosPurchaseOrderLifecycleIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked before the configuration is read or the body is parsed, so a
        // cancelled call does no work.
        cancellationToken.ThrowIfCancellationRequested();
        // The site configuration and the registry descriptor must both allow offline writes.
        if (!_configuration.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed(CommandType) ||
            !_strategy.Descriptor.OfflineAdmissionEnabled)
        {
            return Rejected("offline_writes_disabled");
        }

        // A malformed body is refused before the core is asked.
        if (!HybridEdgePosPurchaseOrderLifecycleRequestParserV2.TryParse(request, out _))
        {
            return Rejected("purchase_order_lifecycle_body_invalid");
        }

        // A submission of kind Accepted can still fall to the rejected branch, with the core's own
        // Reason, if its receipt is empty, its sequence is null or zero, or its hash is not 64
        // characters. A RequiresOnline kind is reported with the signed-snapshot reason instead of
        // the core's reason.
        var submission = await _core
            .TryAcceptAsync(request, authenticatedLease, _strategy, cancellationToken)
            .ConfigureAwait(false);
        // Acceptance needs a receipt, a positive local sequence and a SHA-256 result hash.
        return submission.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted &&
            submission.ReceiptId is { Length: > 0 } receiptId &&
            submission.LocalSequence is > 0 &&
            submission.ResultSha256 is { Length: 64 } resultSha256
            ? new HybridEdgePosPurchaseOrderLifecycleIntakeResultV2(
                true,
                "purchase_order_lifecycle_accepted",
                receiptId,
                submission.LocalSequence.Value,
                resultSha256)
            : Rejected(submission.Kind == HybridEdgePosCommandAdmissionKindV2.RequiresOnline
                ? "purchase_order_lifecycle_signed_snapshot_unavailable"
                : submission.Reason);
    }

    /// <summary>
    /// A rejection carries no receipt, sequence or hash, so callers see only the reason.
    /// </summary>
    private static HybridEdgePosPurchaseOrderLifecycleIntakeResultV2 Rejected(string reason)
        => new(false, reason, null, null, null);
}

/*
 * Admits point-of-sale payment-creation commands at the edge. Each request runs inside the session
 * transition coordinator's command-acceptance call, where it is parsed, checked against the
 * current configuration and the offline admission gate, and only then handed to the intake
 * pipeline. Expected refusals come back as coded Rejected results instead of exceptions. The
 * longer constructor builds the default pipeline from its dependencies, while the shorter one
 * accepts any intake path. Warmup requests go straight to the pipeline without any of these
 * checks.
 */
using System.Threading;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosPaymentCommandIntakeServiceV2
{
    private readonly ConfigurationService _configurationService;
    private readonly HybridEdgeDeviceSessionTransitionCoordinator _sessionTransitionCoordinator;
    /// <summary>
    /// Does all intake work after admission, and also receives the warmup requests.
    /// </summary>
    private readonly IHybridEdgePosPaymentCommandIntakePath _pipeline;

    /// <summary>
    /// Builds the default pipeline from the given dependencies and chains to the three-argument
    /// constructor, which does the null checks.
    /// </summary>
    internal HybridEdgePosPaymentCommandIntakeServiceV2(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater clock,
        IHybridEdgePosPaymentArtifactAcquisitionServiceV2 artifactAcquisition,
        IHybridEdgePaymentCapabilityLeaseAcquisition leaseAcquisition,
        HybridEdgePosPaymentCommandEvidenceBuilderV2 evidenceBuilder,
        HybridEdgeCommandJournalV2Store journalStore,
        IHybridEdgeCommandDispatchWakeSignal dispatchWakeSignal,
        HybridEdgeDeviceSessionTransitionCoordinator sessionTransitionCoordinator,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate leaseRetentionGate,
        HybridEdgePosPaymentPreparedAuthorityStoreV2 preparedAuthorityStore,
        ILocalNodeEdgeBundleAcquisition? printAuthorityBundleAcquisition = null,
        IHybridEdgeLocalOperationBoundPrintAuthorityResolverV1? fullOfflineShiftPrintAuthorityResolver = null,
        ILogger<HybridEdgePosPaymentCommandIntakePipelineV2>? logger = null,
        HybridEdgeFullOfflineShiftAuthorityAdmissionV1? fullOfflineShiftAuthorityAdmission = null,
        HybridEdgePosPaymentValueLedgerStoreV1? valueLedgerStore = null,
        HybridEdgeAggregateOverlayStoreV2? aggregateOverlayStore = null)
        : this(
            configurationService,
            sessionTransitionCoordinator,
            new HybridEdgePosPaymentCommandIntakePipelineV2(
                configurationService,
                clock,
                artifactAcquisition,
                leaseAcquisition,
                evidenceBuilder,
                journalStore,
                dispatchWakeSignal,
                leaseRetentionGate,
                preparedAuthorityStore,
                printAuthorityBundleAcquisition,
                fullOfflineShiftPrintAuthorityResolver,
                logger,
                fullOfflineShiftAuthorityAdmission,
                valueLedgerStore,
                aggregateOverlayStore))
    {
    }

    /// <summary>
    /// Throws ArgumentNullException if any of the three arguments is null.
    /// </summary>
    internal HybridEdgePosPaymentCommandIntakeServiceV2(
        ConfigurationService configurationService,
        HybridEdgeDeviceSessionTransitionCoordinator sessionTransitionCoordinator,
        IHybridEdgePosPaymentCommandIntakePath pipeline)
    {
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
        _sessionTransitionCoordinator = sessionTransitionCoordinator
            ?? throw new ArgumentNullException(nameof(sessionTransitionCoordinator));
        _pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
    }

    internal async Task<HybridEdgePosPaymentCommandIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        string preparedAuthorityContextId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A token that is already cancelled fails here, before the coordinator is entered.
        cancellationToken.ThrowIfCancellationRequested();
        // The whole gated path, including the pipeline call, runs through the coordinator using
        // the token the coordinator passes in.
        return await _sessionTransitionCoordinator.RunCommandAcceptanceAsync(
            token => TryAcceptGatedAsync(
                request,
                authenticatedLease,
                preparedAuthorityContextId,
                token),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// This passes straight through; unlike TryAcceptAsync, it is not wrapped by the session
    /// coordinator.
    /// </summary>
    internal void QueueCustomerReadWarmupAfterResponse(
        HybridEdgePosPaymentCustomerValueLedgerWarmupIntentV1 warmupIntent)
    {
        _pipeline.QueueCustomerReadWarmupAfterResponse(warmupIntent);
    }

    internal void QueueGiftCardWarmupAfterResponse(
        HybridEdgePosPaymentGiftCardWarmupIntentV1 warmupIntent)
    {
        _pipeline.QueueGiftCardWarmupAfterResponse(warmupIntent);
    }

    private Task<HybridEdgePosPaymentCommandIntakeResultV2> TryAcceptGatedAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        string preparedAuthorityContextId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A parse failure and a draft that carries a courier collection are both rejected. The
        // reason code depends on the request's envelope: for example, "payment.cash-created" with
        // schema version 1 gives body_invalid, while schema version 2 gives operation_unsupported.
        if (!HybridEdgePosPaymentCommandParserV2.TryParse(request, out var draft)
            || draft?.CourierCollection is not null)
        {
            return Task.FromResult(HybridEdgePosPaymentCommandIntakeResultV2.Rejected(IsSupportedOperation(request)
                ? "edge_pos_payment_body_invalid"
                : "edge_pos_payment_operation_unsupported"));
        }

        // The configuration is read on every call, so a change to the allowed offline command
        // types applies from the next request.
        if (!_configurationService.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed(request.OperationType))
        {
            return Task.FromResult(HybridEdgePosPaymentCommandIntakeResultV2.Rejected(
                "edge_pos_payment_offline_writes_disabled"));
        }

        try
        {
            // Asks for admission at version 1, using the engine name mapped from the operation
            // type. Only the three caught exception types become an admission_disabled rejection;
            // any other exception propagates.
            HybridEdgePosCommandAdmissionV2.RequireEnabledForNewIntake(
                request.OperationType,
                1,
                RequiredEngineVersion(request.OperationType));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException)
        {
            return Task.FromResult(HybridEdgePosPaymentCommandIntakeResultV2.Rejected(
                "edge_pos_payment_offline_admission_disabled"));
        }

        // The pipeline's task is returned without being awaited, so its result and exceptions
        // reach the caller unchanged.
        return _pipeline.TryAcceptPostAdmissionAsync(
            request,
            authenticatedLease,
            preparedAuthorityContextId,
            cancellationToken);
    }

    /// <summary>
    /// Every condition must hold: the entity type is exactly "payment" or "order", the operation is
    /// one of the two create types, the schema version is 1, there is no branch, and the creation
    /// time is non-default with a zero UTC offset. A timestamp with a +02:00 offset fails.
    /// </summary>
    private static bool IsSupportedOperation(HybridEdgeOperationIntakeRequestV2 request)
    {
        return (request.EntityType.Equals("payment", StringComparison.Ordinal)
            || request.EntityType.Equals("order", StringComparison.Ordinal))
            && request.OperationType
                is "payment.manual-created"
                or "payment.cash-created"
            && request.SchemaVersion == 1
            && request.BranchId is null
            && request.CreatedAtUtc is { } createdAt
            && createdAt != default
            && createdAt.Offset == TimeSpan.Zero;
    }

    /// <summary>
    /// Both supported types map to the same engine name. Any other type throws
    /// ArgumentOutOfRangeException, which the admission catch above turns into a rejection.
    /// </summary>
    private static string RequiredEngineVersion(string commandType)
    {
        return commandType switch
        {
            "payment.manual-created"
                or "payment.cash-created"
                => "pos-payment-create-kernel-v2",
            _ => throw new ArgumentOutOfRangeException(nameof(commandType))
        };
    }
}

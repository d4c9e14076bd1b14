/*
 * Admits an order-create request through the shared intake core, using the prepared admission
 * wrapper around the order-create strategy. It first checks the request shape, then requires a
 * prepared generation context id and a configured store. It builds a fresh wrapper for that
 * context on each call. The core's result becomes an accepted intake result only when receipt,
 * sequence and hash are all well formed. Otherwise the core's reason is mapped to an allowlisted
 * intake reason, and any after-response action is passed along.
 */
namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderCreateCommandIntakeServiceV2 : IHybridEdgePosOrderCreateCommandIntakeService
{
    private readonly IHybridEdgePosCommandIntakeCoreV2 _core;
    private readonly HybridEdgePosOrderCreateAdmissionStrategyV2 _strategy;
    /// <summary>
    /// Optional. When it is absent, every supported request that carries a context id is refused as
    /// prepared generation unavailable.
    /// </summary>
    private readonly HybridEdgePosOrderPreparedGenerationStoreV2? _preparedGenerationStore;

    public HybridEdgePosOrderCreateCommandIntakeServiceV2(
        IHybridEdgePosCommandIntakeCoreV2 core,
        HybridEdgePosOrderCreateAdmissionStrategyV2 strategy,
        HybridEdgePosOrderPreparedGenerationStoreV2? preparedGenerationStore = null)
    {
        _core = core ?? throw new ArgumentNullException(nameof(core));
        _strategy = strategy ?? throw new ArgumentNullException(nameof(strategy));
        _preparedGenerationStore = preparedGenerationStore;
    }

    /// <summary>
    /// This overload always ends in a rejection: unsupported operation for an unsupported shape,
    /// otherwise prepared generation required.
    /// </summary>
    public Task<HybridEdgePosOrderCreateCommandIntakeResult> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        return TryAcceptAsync(request, authenticatedLease, preparedGenerationContextId: null, cancellationToken);
    }

    public async Task<HybridEdgePosOrderCreateCommandIntakeResult> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        string? preparedGenerationContextId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Shape is checked before the context id, so an unsupported request reports unsupported
        // even when no context id is given.
        if (!HybridEdgePosOrderCreateAdmissionStrategyV2.IsSupportedRequest(request))
        {
            return HybridEdgePosOrderCreateCommandIntakeResult.Rejected(
                HybridEdgePosOrderCreateCommandIntakeResult.UnsupportedOperationReason);
        }

        if (preparedGenerationContextId is null)
        {
            return HybridEdgePosOrderCreateCommandIntakeResult.Rejected(
                HybridEdgePosOrderCreateCommandIntakeResult.PreparedGenerationRequiredReason);
        }

        if (_preparedGenerationStore is null)
        {
            return HybridEdgePosOrderCreateCommandIntakeResult.Rejected(
                HybridEdgePosOrderCreateCommandIntakeResult.PreparedGenerationUnavailableReason);
        }

        // Built per call because the context id is fixed in the wrapper's constructor.
        var strategy = new HybridEdgePosOrderCreatePreparedAdmissionStrategyV2(
            _strategy,
            _preparedGenerationStore,
            preparedGenerationContextId);
        HybridEdgePosCommandIntakeCoreResultV2 result = await _core.TryAcceptAsync(
            request,
            authenticatedLease,
            strategy,
            cancellationToken).ConfigureAwait(false);
        // A core result of Accepted still becomes a rejection if it has an empty receipt, a
        // non-positive sequence or a hash that is not 64 characters. That rejection uses the
        // core's reason and after-response action.
        return result.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted &&
            result.ReceiptId is { Length: > 0 } receiptId &&
            result.LocalSequence is > 0 and var localSequence &&
            result.ResultSha256 is { Length: 64 } resultSha256
                ? HybridEdgePosOrderCreateCommandIntakeResult.Accepted(receiptId, localSequence, resultSha256)
                : HybridEdgePosOrderCreateCommandIntakeResult.Rejected(MapReason(result.Reason), result.AfterResponse);
    }

    /// <summary>
    /// Translates the reason strings from the core and the strategy. Any string not listed,
    /// including order_create_runtime_unavailable and order_create_print_authority_unavailable from
    /// the strategy, falls back to runtime unavailable. Every result is an allowlisted constant
    /// other than the accepted reason, so Rejected takes it without throwing.
    /// </summary>
    private static string MapReason(string reason)
    {
        return reason switch
        {
            "offline_writes_disabled" => HybridEdgePosOrderCreateCommandIntakeResult.DisabledReason,
            "order_create_body_invalid" => HybridEdgePosOrderCreateCommandIntakeResult.BodyInvalidReason,
            "order_create_unsupported" => HybridEdgePosOrderCreateCommandIntakeResult.UnsupportedOperationReason,
            "acquisition_binding_rejected" => HybridEdgePosOrderCreateCommandIntakeResult.AcquisitionBindingRejectedReason,
            "order_create_kernel_rejected" => HybridEdgePosOrderCreateCommandIntakeResult.KernelRejectedReason,
            "order_create_menu_variant_product" => HybridEdgePosOrderCreateCommandIntakeResult.MenuVariantProductReason,
            "capability_lease_rejected" => HybridEdgePosOrderCreateCommandIntakeResult.CapabilityLeaseRejectedReason,
            "journal_conflict" => HybridEdgePosOrderCreateCommandIntakeResult.JournalConflictReason,
            "journal_unavailable" => HybridEdgePosOrderCreateCommandIntakeResult.JournalUnavailableReason,
            "capability_lease_unavailable" => HybridEdgePosOrderCreateCommandIntakeResult.CapabilityLeaseUnavailableReason,
            "order_create_prepared_generation_missing" => HybridEdgePosOrderCreateCommandIntakeResult.PreparedGenerationMissingReason,
            "order_create_prepared_generation_rejected" => HybridEdgePosOrderCreateCommandIntakeResult.PreparedGenerationRejectedReason,
            "order_create_prepared_generation_unavailable" => HybridEdgePosOrderCreateCommandIntakeResult.PreparedGenerationUnavailableReason,
            "inventory_catalog_pending" => HybridEdgePosOrderCreateCommandIntakeResult.InventoryCatalogPendingReason,
            _ => HybridEdgePosOrderCreateCommandIntakeResult.RuntimeUnavailableReason
        };
    }
}

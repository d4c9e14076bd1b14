/*
 * Exposes one HybridEdgeBundleAcquisitionService through acquisition, refresh, pinned and drain
 * contracts by forwarding each call to it. Its own logic sits in the two AcquireAsync overloads
 * and in the observer-taking methods. The AcquireAsync overloads check the bundle type against a
 * fixed list and the operational-read-model test before calling the service. The observer-taking
 * methods reject a null producerFlightObserver before delegating. No state is kept here besides
 * the service reference, so results, failure records and back-off answers read through this type
 * all come from the service.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed class LocalNodeEdgeBundleAcquisition
    : ILocalNodeEdgeBundleAcquisition, IHybridEdgeBundleRefreshAcquisition,
        IHybridEdgeBundlePinnedAcquisition, IHybridEdgeBundleRuntimeDrain
{
    /// <summary>
    /// The only field, set once in the constructor; every member below reaches the service through
    /// it.
    /// </summary>
    private HybridEdgeBundleAcquisitionService service;

    public LocalNodeEdgeBundleAcquisition(HybridEdgeBundleAcquisitionService service)
    {
        this.service = service;
    }

    /// <summary>
    /// Plain forward with no bundle-type check; the request passes through unchanged.
    /// </summary>
    public Task<HybridEdgeBundleAcquisitionResult> ReadLocalPaymentPolicyAsync(
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        return service.ReadLocalPaymentPolicyAsync(request, cancellationToken);
    }

    // Composition-local forward; the narrow contract stays unchanged.
    public IReadOnlyList<HybridEdgeCloudBundleRefreshFailure> ReadCloudRefreshFailures(long businessId)
    {
        return service.ReadCloudRefreshFailures(businessId);
    }

    public void NoteReadBaseRefreshFailure(long businessId, string bundleType, string reason)
    {
        service.NoteReadBaseRefreshFailure(businessId, bundleType, reason);
    }

    /// <summary>
    /// The back-off, key-state and forced-failure queries take the bundle type together with the
    /// request and hand both through unchanged for the service to resolve.
    /// </summary>
    public bool IsCloudRefreshBackingOff(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request)
    {
        return service.IsCloudRefreshBackingOff(bundleType, request);
    }

    public HybridEdgeCloudRefreshKeyState ReadCloudRefreshKeyState(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request)
    {
        return service.ReadCloudRefreshKeyState(bundleType, request);
    }

    public string? ReadForcedRefreshFailureReason(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request)
    {
        return service.ReadForcedRefreshFailureReason(bundleType, request);
    }

    /// <summary>
    /// The dictionary comes back exactly as the service produces it; this adapter neither inspects
    /// nor filters its entries.
    /// </summary>
    public Task<IReadOnlyDictionary<string, HybridEdgeBundleAcquisitionResult>>
        AcquireCachedPaymentPairAsync(
            HybridEdgeBundleAcquisitionRequest request,
            CancellationToken cancellationToken)
    {
        return service.AcquireCachedPaymentPairAsync(request, cancellationToken);
    }

    /// <summary>
    /// The expected SHA-256 is forwarded as given; any comparison against cached payload bytes
    /// happens in the service.
    /// </summary>
    public Task<HybridEdgeBundleAcquisitionResult> AcquireCachedPayloadAsync(
        string bundleType,
        string expectedPayloadSha256,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        return service.AcquireCachedPayloadAsync(
            bundleType,
            expectedPayloadSha256,
            request,
            cancellationToken);
    }

    /// <summary>
    /// Both expectations are nullable here and are passed through as given, including null.
    /// </summary>
    public Task<HybridEdgeBundleAcquisitionResult> AcquireCatalogSnapshotAsync(
        string? expectedGenerationId,
        string? expectedPayloadSha256,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        return service.AcquireCatalogSnapshotAsync(
            expectedGenerationId,
            expectedPayloadSha256,
            request,
            cancellationToken);
    }

    /// <summary>
    /// Unlike its neighbours, this takes a LocalNodeDeviceLeaseValidationResult in place of an
    /// acquisition request.
    /// </summary>
    public Task<HybridEdgeBundleAcquisitionResult> ReadLocalCurrentCashSeedAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        return service.ReadLocalCurrentCashSeedAsync(authenticatedLease, cancellationToken);
    }

    public Task<HybridEdgeBundleAcquisitionResult> AcquirePosBootstrapAsync(
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        return service.AcquirePosBootstrapAsync(request, cancellationToken);
    }

    /// <summary>
    /// Dispatches by bundle type to the service's per-type acquire methods, with each listed type
    /// mapping to exactly one method.
    /// </summary>
    public Task<HybridEdgeBundleAcquisitionResult> AcquireAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        // Listed types are tried before the IsOperationalReadModel guard, so they never reach
        // AcquireOperationalReadAsync. A type failing both checks gets an already completed
        // Unavailable result with reason edge_bundle_type_unsupported instead of an exception.
        return bundleType switch
        {
            HybridEdgeBundleTypes.PosBootstrap =>
                service.AcquirePosBootstrapAsync(request, cancellationToken),
            HybridEdgeBundleTypes.PosCatalog =>
                service.AcquirePosCatalogAsync(request, cancellationToken),
            HybridEdgeBundleTypes.PosFloor =>
                service.AcquirePosFloorAsync(request, cancellationToken),
            HybridEdgeBundleTypes.PosFloorV2 =>
                service.AcquirePosFloorV2Async(request, cancellationToken),
            HybridEdgeBundleTypes.PosFloorV3 =>
                service.AcquirePosFloorV3Async(request, cancellationToken),
            HybridEdgeBundleTypes.PosPaymentPolicy =>
                service.AcquirePosPaymentPolicyAsync(request, cancellationToken),
            HybridEdgeBundleTypes.PosPaymentOpenOrders =>
                service.AcquirePosPaymentOpenOrdersAsync(request, cancellationToken),
            HybridEdgeBundleTypes.PosPaymentReversalTargetsV2 =>
                service.AcquirePosPaymentReversalTargetsV2Async(
                    request,
                    cancellationToken),
            HybridEdgeBundleTypes.PosDiscountLedger =>
                service.AcquirePosDiscountLedgerAsync(request, cancellationToken),
            HybridEdgeBundleTypes.PosInventoryAuthority =>
                service.AcquirePosInventoryAuthorityAsync(request, cancellationToken),
            HybridEdgeBundleTypes.PosInventoryOrderLifecycleCatalog =>
                service.AcquirePosInventoryOrderLifecycleCatalogAsync(request, cancellationToken),
            HybridEdgeBundleTypes.PosCashShiftLifecycleSnapshot =>
                service.AcquirePosCashShiftLifecycleSnapshotAsync(
                    request,
                    cancellationToken),
            _ when EdgeBundleTypes.IsOperationalReadModel(bundleType) =>
                service.AcquireOperationalReadAsync(bundleType, request, cancellationToken),
            _ => Task.FromResult(HybridEdgeBundleAcquisitionResult.Unavailable(
                "edge_bundle_type_unsupported")),
        };
    }

    /// <summary>
    /// Admits the same twelve explicit types as the overload above, plus operational read models.
    /// Every admitted type goes to the service's single generic AcquireAsync with the bundle type
    /// as an argument.
    /// </summary>
    public Task<HybridEdgeBundleAcquisitionResult> AcquireAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        Action<Task> producerFlightObserver,
        CancellationToken cancellationToken)
    {
        // Runs before the switch, so a null observer throws even for an unsupported type that
        // would otherwise get an Unavailable result.
        ArgumentNullException.ThrowIfNull(producerFlightObserver);

        // Both admitting arms make the same call. They are separate only because the
        // operational-read-model test needs a when guard. Each passes CancellationToken.None as
        // the second token and startRetirementHandled as false.
        return bundleType switch
        {
            HybridEdgeBundleTypes.PosBootstrap or
                HybridEdgeBundleTypes.PosCatalog or
                HybridEdgeBundleTypes.PosFloor or
                HybridEdgeBundleTypes.PosFloorV2 or
                HybridEdgeBundleTypes.PosFloorV3 or
                HybridEdgeBundleTypes.PosPaymentPolicy or
                HybridEdgeBundleTypes.PosPaymentOpenOrders or
                HybridEdgeBundleTypes.PosInventoryAuthority or
                HybridEdgeBundleTypes.PosPaymentReversalTargetsV2 or
                HybridEdgeBundleTypes.PosDiscountLedger or
                HybridEdgeBundleTypes.PosInventoryOrderLifecycleCatalog or
                HybridEdgeBundleTypes.PosCashShiftLifecycleSnapshot =>
                    service.AcquireAsync(
                        request,
                        bundleType,
                        cancellationToken,
                        producerFlightObserver,
                        CancellationToken.None,
                        startRetirementHandled: false),
            _ when EdgeBundleTypes.IsOperationalReadModel(bundleType) =>
                service.AcquireAsync(
                    request,
                    bundleType,
                    cancellationToken,
                    producerFlightObserver,
                    CancellationToken.None,
                    startRetirementHandled: false),
            _ => Task.FromResult(HybridEdgeBundleAcquisitionResult.Unavailable(
                "edge_bundle_type_unsupported")),
        };
    }

    // Production ownership path: the candidate bundle is bound to the UI owner's
    // ManagedMutationAdmission, but its shared refresh continues after UI cancellation.
    // The admission owner must retain the returned task until it completes or faults as an
    // existing service-boundary background obligation; AcquireAsync's caller-owned wait
    // contract intentionally does not provide cancellation-detached ownership.
    public Task<HybridEdgeBundleAcquisitionResult> AcquireDetachedAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        Action<Task> producerFlightObserver,
        CancellationToken cancellationToken)
    {
        // Unlike AcquireAsync, no bundle-type filter runs here. Any type, supported or not, goes
        // to the service, which decides the outcome.
        ArgumentNullException.ThrowIfNull(producerFlightObserver);

        return service.AcquireDetachedAsync(
            request,
            bundleType,
            cancellationToken,
            producerFlightObserver);
    }

    /// <summary>
    /// The cached variants call the service with the request before the bundle type, reversing this
    /// interface's parameter order.
    /// </summary>
    public Task<HybridEdgeBundleAcquisitionResult> AcquireCachedAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        return service.AcquireCachedAsync(request, bundleType, cancellationToken);
    }

    /// <summary>
    /// Same forwarding shape as AcquireCachedAsync; the print-settings, sibling-manifest and
    /// after-in-flight variants differ only in which service method runs.
    /// </summary>
    public Task<HybridEdgeBundleAcquisitionResult> AcquireCachedNodePrintSettingsAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        return service.AcquireCachedNodePrintSettingsAsync(request, bundleType, cancellationToken);
    }

    public Task<HybridEdgeBundleAcquisitionResult> AcquireCachedOrHydrateSiblingManifestAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        return service.AcquireCachedOrHydrateSiblingManifestAsync(request, bundleType, cancellationToken);
    }

    public Task<HybridEdgeBundleAcquisitionResult> AcquireCachedAfterInFlightAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        return service.AcquireCachedAfterInFlightAsync(request, bundleType, cancellationToken);
    }

    /// <summary>
    /// Refresh does no type check in this adapter, so the bundle type goes straight to the service.
    /// </summary>
    public Task<HybridEdgeBundleAcquisitionResult> RefreshAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        return service.RefreshAsync(bundleType, request, cancellationToken);
    }

    public Task<HybridEdgeBundleAcquisitionResult> RefreshAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        Action<Task> producerFlightObserver,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(producerFlightObserver);

        // Passes CancellationToken.None and false in the same trailing positions that the observer
        // AcquireAsync overload uses, keeping the two observer paths aligned.
        return service.RefreshAsync(
            bundleType,
            request,
            cancellationToken,
            producerFlightObserver,
            CancellationToken.None,
            false);
    }

    // Production ownership path for refresh; the same caller-cancellation bridge policy applies.
    public Task<HybridEdgeBundleAcquisitionResult> RefreshDetachedAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        Action<Task> producerFlightObserver,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(producerFlightObserver);

        // Forwards only the caller's token and observer and adds no extra token or flag, matching
        // AcquireDetachedAsync.
        return service.RefreshDetachedAsync(
            bundleType,
            request,
            cancellationToken,
            producerFlightObserver);
    }

    /// <summary>
    /// Scoped by business id and a set of bundle types only, with no branch or request as the
    /// acquisition calls carry.
    /// </summary>
    public Task<IReadOnlySet<string>> ReadHeldReadScopesAsync(
        long businessId,
        IReadOnlyCollection<string> bundleTypes,
        CancellationToken cancellationToken)
    {
        return service.ReadHeldReadScopesAsync(businessId, bundleTypes, cancellationToken);
    }

    /// <summary>
    /// Generation id and payload hash are both non-nullable here, unlike
    /// AcquireCatalogSnapshotAsync, where either may be null.
    /// </summary>
    public Task<HybridEdgeBundleAcquisitionResult> AcquirePinnedAsync(
        string bundleType,
        string expectedGenerationId,
        string expectedPayloadSha256,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        return service.AcquirePinnedAsync(
            bundleType,
            expectedGenerationId,
            expectedPayloadSha256,
            request,
            cancellationToken);
    }

    /// <summary>
    /// Hands a caller-supplied body to the service as is. A body built with TakeOwnership therefore
    /// still shares the caller's array.
    /// </summary>
    public Task<HybridEdgeBundleAcquisitionResult> ImportPinnedAsync(
        string bundleType,
        string expectedGenerationId,
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgeBundleResponseBody responseBody,
        CancellationToken cancellationToken)
    {
        return service.ImportPinnedAsync(
            bundleType,
            expectedGenerationId,
            request,
            responseBody,
            cancellationToken);
    }

    public void Retire()
    {
        service.Retire();
    }

    /// <summary>
    /// Returns the service's own drain task, so awaiting it waits on the service directly.
    /// </summary>
    public Task DrainAsync()
    {
        return service.DrainAsync();
    }

    /// <summary>
    /// Disposing this adapter disposes the service it was given, so whoever holds the adapter also
    /// ends that service's lifetime.
    /// </summary>
    public void Dispose()
    {
        service.Dispose();
    }
}

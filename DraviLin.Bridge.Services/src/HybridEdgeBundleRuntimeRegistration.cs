/*
 * Registers the Edge bundle runtime in a dependency-injection container. A gateway acquires
 * bundles, snapshot providers read out of those bundles, and POS runtime services combine the
 * providers for order and table operations. Every registration is a singleton, so each object is
 * built once per container and shared by all consumers. Most registrations use factory lambdas
 * that resolve their dependencies only when the service is first requested. Because of that,
 * registration order does not matter, but each required dependency must be in the container before
 * that first resolve.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Runtime registration for Edge bundle acquisition and the POS runtime services
/// that read from the acquired bundles.
/// </summary>
internal static class HybridEdgeBundleRuntimeRegistration
{
    /// <summary>
    /// Registers the bundle acquisition gateway, the bundle snapshot providers and
    /// the POS order and table runtime services as singletons.
    /// </summary>
    internal static IServiceCollection AddTo(IServiceCollection services)
    {
        // A null collection fails here before any registration is added, so nothing is left
        // half-registered.
        ArgumentNullException.ThrowIfNull(services);
        services.AddSingleton<HybridEdgeBundleAcquisitionRequestFactory>();
        services.AddSingleton<IHybridEdgeBundleRuntimeFeatureGate, HybridEdgeBundleConfigurationFeatureGate>();
        services.AddSingleton<HybridEdgeBundleCacheMaintenanceStatus>();
        // The roster service is resolved each time a principal is refused, not when the rejections
        // object is built. If the roster service is absent, GetService returns null and the
        // null-conditional call drops the refusal.
        services.AddSingleton(provider =>
        {
        return new HybridEdgeBundlePrincipalLeaseRejections(
            principalLeaseId =>
            {
                var roster = provider.GetService<HybridEdgeOfflineRosterLeaseService>();
                roster?.NotePrincipalRefused(principalLeaseId);
            });
        });
        services.AddSingleton(provider =>
        {
            // This uses GetService rather than GetRequiredService, so the fallback is constructed
            // with a null connectivity state when none is registered.
            var connectivity = provider.GetService<HybridEdgeCloudConnectivityState>();
            return new HybridEdgeRetainedCopyFallback(connectivity);
        });
        services.AddSingleton<IHybridEdgeBundleRuntimeFactory, HybridEdgeBundleRuntimeFactory>();
        // The gateway is registered once as its concrete type. The interface registration below
        // forwards to that same instance, so both lookups share one gateway and its state instead
        // of creating two.
        services.AddSingleton<HybridEdgeBundleRuntimeGateway>();
        services.AddSingleton<HybridEdgeCurrentTableAvailability>();
        services.AddSingleton<HybridEdgeCurrentTableTransferState>();
        services.AddSingleton<ILocalNodeEdgeBundleAcquisition>(provider =>
            provider.GetRequiredService<HybridEdgeBundleRuntimeGateway>());
        services.AddSingleton<HybridEdgeBootstrapModuleFlags>();
        // Each snapshot provider reads through the acquisition interface, which is the shared
        // gateway instance.
        services.AddSingleton(provider => new HybridEdgePosBootstrapKernelSnapshotProvider(
            provider.GetRequiredService<ILocalNodeEdgeBundleAcquisition>(),
            provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<HybridEdgePosBootstrapKernelSnapshotProvider>>(),
            provider.GetRequiredService<HybridEdgeBootstrapModuleFlags>()));
        services.AddSingleton(provider => new HybridEdgePosCatalogSnapshotProvider(
            provider.GetRequiredService<ILocalNodeEdgeBundleAcquisition>(),
            provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<HybridEdgePosCatalogSnapshotProvider>>()));
        services.AddSingleton(provider => new HybridEdgePosFloorOpenOrderSnapshotProvider(
            provider.GetRequiredService<ILocalNodeEdgeBundleAcquisition>()));
        services.AddSingleton(provider => new HybridEdgePosFloorOrderItemCancelSnapshotProvider(
            provider.GetRequiredService<ILocalNodeEdgeBundleAcquisition>()));
        services.AddSingleton(provider => new HybridEdgePosOrderNoteBundleSnapshotProvider(
            provider.GetRequiredService<ILocalNodeEdgeBundleAcquisition>()));
        // The customer snapshot provider is optional and passed as null when absent. Every other
        // dependency is required, and GetRequiredService throws InvalidOperationException on the
        // first resolve if any of them is missing.
        services.AddSingleton(provider => new HybridEdgePosOrderCreateRuntimeService(
            provider.GetRequiredService<HybridEdgePosBootstrapKernelSnapshotProvider>(),
            provider.GetRequiredService<HybridEdgePosCatalogSnapshotProvider>(),
            provider.GetRequiredService<ILocalNodeEdgeBundleAcquisition>(),
            provider.GetService<HybridEdgeCustomerBundleSnapshotProvider>(),
            provider.GetRequiredService<HybridEdgeCurrentTableAvailability>()));
        // The kitchen state resolver, discount ledger provider and campaign resolver are not
        // registered in this method. Resolving this service throws unless the container already
        // holds them.
        services.AddSingleton(provider => new HybridEdgePosOrderItemAddRuntimeService(
            provider.GetRequiredService<HybridEdgePosBootstrapKernelSnapshotProvider>(),
            provider.GetRequiredService<HybridEdgePosCatalogSnapshotProvider>(),
            provider.GetRequiredService<HybridEdgePosFloorOpenOrderSnapshotProvider>(),
            provider.GetRequiredService<ILocalNodeEdgeBundleAcquisition>(),
            provider.GetRequiredService<HybridEdgeCurrentKitchenOrderStateResolver>(),
            provider.GetRequiredService<HybridEdgePosDiscountLedgerArtifactProviderV2>(),
            provider.GetRequiredService<HybridEdgePosOrderCampaignCurrentStateResolverV2>()));
        // The cancel service and the quantity service below both read through the same floor item
        // cancel snapshot provider.
        services.AddSingleton(provider => new HybridEdgePosOrderItemCancelRuntimeService(
            provider.GetRequiredService<HybridEdgePosBootstrapKernelSnapshotProvider>(),
            provider.GetRequiredService<HybridEdgePosFloorOrderItemCancelSnapshotProvider>(),
            provider.GetRequiredService<ILocalNodeEdgeBundleAcquisition>(),
            provider.GetRequiredService<HybridEdgeCurrentKitchenOrderStateResolver>()));
        // Unlike the cancel service, quantity changes also need the catalog, discount ledger and
        // campaign resolver, plus a typed logger.
        services.AddSingleton(provider => new HybridEdgePosOrderItemQuantityRuntimeService(
            provider.GetRequiredService<HybridEdgePosBootstrapKernelSnapshotProvider>(),
            provider.GetRequiredService<HybridEdgePosFloorOrderItemCancelSnapshotProvider>(),
            provider.GetRequiredService<ILocalNodeEdgeBundleAcquisition>(),
            provider.GetRequiredService<HybridEdgeCurrentKitchenOrderStateResolver>(),
            provider.GetRequiredService<HybridEdgePosCatalogSnapshotProvider>(),
            provider.GetRequiredService<HybridEdgePosDiscountLedgerArtifactProviderV2>(),
            provider.GetRequiredService<HybridEdgePosOrderCampaignCurrentStateResolverV2>(),
            provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<HybridEdgePosOrderItemQuantityRuntimeService>>()));
        // Neither note service takes the acquisition interface; each reads only through its
        // snapshot provider and the kitchen state resolver.
        services.AddSingleton(provider => new HybridEdgePosOrderItemNoteRuntimeService(
            provider.GetRequiredService<HybridEdgePosBootstrapKernelSnapshotProvider>(),
            provider.GetRequiredService<HybridEdgePosFloorOrderItemCancelSnapshotProvider>(),
            provider.GetRequiredService<HybridEdgeCurrentKitchenOrderStateResolver>()));
        services.AddSingleton(provider => new HybridEdgePosOrderNoteRuntimeService(
            provider.GetRequiredService<HybridEdgePosBootstrapKernelSnapshotProvider>(),
            provider.GetRequiredService<HybridEdgePosOrderNoteBundleSnapshotProvider>(),
            provider.GetRequiredService<HybridEdgeCurrentKitchenOrderStateResolver>()));
        // Registered by type, so the container chooses and fills the constructor itself.
        services.AddSingleton<IHybridEdgePosOrderTableMoveFloorSourceV3, HybridEdgePosOrderTableMoveFloorSourceV3>();
        services.AddSingleton(provider => new HybridEdgePosOrderTableMoveRuntimeServiceV2(
            provider.GetRequiredService<HybridEdgePosBootstrapKernelSnapshotProvider>(),
            provider.GetRequiredService<IHybridEdgePosOrderTableMoveFloorSourceV3>()));
        // Table transfer state is optional here (GetService), whereas the item move and fire
        // registrations below require it. The lambda is a customer lookup that the merge source
        // can call per order and revision.
        services.AddSingleton<IHybridEdgePosOrderTableMergeFloorSourceV3>(provider =>
            new HybridEdgePosOrderTableMergeFloorSourceV3(
                provider.GetRequiredService<ILocalNodeEdgeBundleAcquisition>(),
                provider.GetService<HybridEdgeCurrentTableTransferState>(),
                async (businessId, nodeId, orderId, revision, cancellationToken) =>
                {
                    // The overlay reader is resolved on every call, so a missing reader gives a
                    // null customer rather than a failed registration.
                    var reader = provider.GetService<IHybridEdgeOperationalReadOverlayReader>();
                    if (reader is null)
                    {
                        return null;
                    }

                    // The revision is passed through unchanged and the fourth argument is left
                    // null. ConfigureAwait(false) keeps the continuation off any captured
                    // synchronization context.
                    var read = await reader.ReadCurrentOrderDisplaySidecarAsync(
                            businessId,
                            nodeId,
                            orderId,
                            null,
                            revision,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // Only the customer part of the sidecar is returned, and a null read also
                    // yields null.
                    return read?.Customer;
                }));
        services.AddSingleton(provider => new HybridEdgePosOrderTableMergeRuntimeServiceV2(
            provider.GetRequiredService<HybridEdgePosBootstrapKernelSnapshotProvider>(),
            provider.GetRequiredService<IHybridEdgePosOrderTableMergeFloorSourceV3>()));
        // Here the transfer state is required, so resolving the item move source throws if it is
        // not registered.
        services.AddSingleton<IHybridEdgePosOrderItemMoveFloorSourceV3>(provider =>
            new HybridEdgePosOrderItemMoveFloorSourceV3(
                provider.GetRequiredService<ILocalNodeEdgeBundleAcquisition>(),
                provider.GetRequiredService<HybridEdgeCurrentTableTransferState>()));
        services.AddSingleton(provider => new HybridEdgePosOrderItemMoveRuntimeServiceV2(
            provider.GetRequiredService<HybridEdgePosBootstrapKernelSnapshotProvider>(),
            provider.GetRequiredService<IHybridEdgePosOrderItemMoveFloorSourceV3>()));
        // The fire service reads bundles directly and also needs the shared table transfer state.
        services.AddSingleton(provider => new HybridEdgePosOrderItemFireRuntimeServiceV2(
            provider.GetRequiredService<HybridEdgePosBootstrapKernelSnapshotProvider>(),
            provider.GetRequiredService<ILocalNodeEdgeBundleAcquisition>(),
            provider.GetRequiredService<HybridEdgeCurrentTableTransferState>()));
        // Like the move source, this is registered by type so the container builds it from its
        // constructor.
        services.AddSingleton<IHybridEdgePosTableOperationalStateFloorSourceV3, HybridEdgePosTableOperationalStateFloorSourceV3>();
        services.AddSingleton(provider => new HybridEdgePosTableOperationalStateRuntimeServiceV2(
            provider.GetRequiredService<HybridEdgePosBootstrapKernelSnapshotProvider>(),
            provider.GetRequiredService<IHybridEdgePosTableOperationalStateFloorSourceV3>()));
        // The same collection is returned so callers can chain further registrations.
        return services;
    }
}

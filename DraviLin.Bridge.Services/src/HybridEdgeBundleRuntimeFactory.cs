/*
 * Builds the edge bundle runtime when the feature gate allows it and trust material loads. It
 * wires a cache store, verifier, cloud fetcher, acquisition service and background cache
 * maintenance, and returns them as a ready activation. A disabled gate or unprovisioned trust
 * yields an unavailable activation instead of an exception. Maintenance is started before the
 * activation is returned, and a failure during construction disposes what was built before
 * rethrowing. The owned lifetime class groups maintenance, cache store and trust provider so their
 * retirement, drain and disposal happen together.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Bridge-owned runtime creation only.
/// </summary>
internal sealed class HybridEdgeBundleRuntimeFactory : IHybridEdgeBundleRuntimeFactory
{
    private readonly IHybridEdgeBundleRuntimeFeatureGate _featureGate;
    /// <summary>
    /// The public constructor binds this to the runtime loader; the internal constructor overwrites
    /// it with a supplied delegate.
    /// </summary>
    private readonly System.Func<HybridEdgeBundleTrustProvider> _trustProviderFactory;
    private readonly LocalNodeDatabaseService _databaseService;
    private readonly ConfigurationService _configurationService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IHybridEdgeBundleClockHighWater _clockHighWater;
    private readonly TimeProvider _timeProvider;
    private readonly HybridEdgeBundleCacheMaintenanceStatus _cacheMaintenanceStatus;
    private readonly ILogger<HybridEdgeBundleCacheMaintenance> _cacheMaintenanceLogger;
    private readonly ILogger<HybridEdgeBundleAcquisitionService> _acquisitionLogger;
    /// <summary>
    /// One shared instance is handed to every fetcher that Create builds.
    /// </summary>
    private readonly HybridEdgeBundlePrincipalLeaseRejections _principalLeaseRejections;
    /// <summary>
    /// When null, cache maintenance receives no current staff snapshot reader.
    /// </summary>
    private readonly HybridEdgeOfflineUserVerifierStore? _offlineUserVerifierStore;
    private readonly LocalNodeDeviceLeaseService? _deviceLeaseService;
    private readonly HybridEdgeRetainedCopyFallback? _retainedCopyFallback;
    private readonly HybridEdgeCloudBehindFloorObserverV1? _cloudFloorObserver;

    public HybridEdgeBundleRuntimeFactory(
        IHybridEdgeBundleRuntimeFeatureGate featureGate,
        LocalNodeDatabaseService databaseService,
        ConfigurationService configurationService,
        IHttpClientFactory httpClientFactory,
        IHybridEdgeBundleClockHighWater clockHighWater,
        TimeProvider timeProvider,
        HybridEdgeBundleCacheMaintenanceStatus cacheMaintenanceStatus,
        ILogger<HybridEdgeBundleCacheMaintenance> cacheMaintenanceLogger,
        ILogger<HybridEdgeBundleAcquisitionService> acquisitionLogger,
        HybridEdgeBundlePrincipalLeaseRejections principalLeaseRejections,
        HybridEdgeOfflineUserVerifierStore? offlineUserVerifierStore = null,
        LocalNodeDeviceLeaseService? deviceLeaseService = null,
        HybridEdgeRetainedCopyFallback? retainedCopyFallback = null,
        HybridEdgeCloudBehindFloorObserverV1? cloudFloorObserver = null)
    {
        _featureGate = featureGate;
        _databaseService = databaseService;
        _configurationService = configurationService;
        _httpClientFactory = httpClientFactory;
        _clockHighWater = clockHighWater;
        _timeProvider = timeProvider;
        _cacheMaintenanceStatus = cacheMaintenanceStatus;
        _cacheMaintenanceLogger = cacheMaintenanceLogger;
        _acquisitionLogger = acquisitionLogger;
        _principalLeaseRejections = principalLeaseRejections;
        _offlineUserVerifierStore = offlineUserVerifierStore;
        _deviceLeaseService = deviceLeaseService;
        _retainedCopyFallback = retainedCopyFallback;
        _cloudFloorObserver = cloudFloorObserver;
        _trustProviderFactory = HybridEdgeBundleTrustProvider.LoadRuntime;
    }

    /// <summary>
    /// Fills a missing status with a new instance and missing loggers with null loggers, and always
    /// creates a fresh lease rejection tracker. It passes no verifier store, device lease service,
    /// retained copy fallback or floor observer.
    /// </summary>
    internal HybridEdgeBundleRuntimeFactory(
        IHybridEdgeBundleRuntimeFeatureGate featureGate,
        LocalNodeDatabaseService databaseService,
        ConfigurationService configurationService,
        IHttpClientFactory httpClientFactory,
        IHybridEdgeBundleClockHighWater clockHighWater,
        TimeProvider timeProvider,
        System.Func<HybridEdgeBundleTrustProvider> trustProviderFactory,
        HybridEdgeBundleCacheMaintenanceStatus? cacheMaintenanceStatus = null,
        ILogger<HybridEdgeBundleCacheMaintenance>? cacheMaintenanceLogger = null,
        ILogger<HybridEdgeBundleAcquisitionService>? acquisitionLogger = null)
        : this(
            featureGate,
            databaseService,
            configurationService,
            httpClientFactory,
            clockHighWater,
            timeProvider,
            cacheMaintenanceStatus ?? new HybridEdgeBundleCacheMaintenanceStatus(),
            cacheMaintenanceLogger ?? NullLogger<HybridEdgeBundleCacheMaintenance>.Instance,
            acquisitionLogger ?? NullLogger<HybridEdgeBundleAcquisitionService>.Instance,
            new HybridEdgeBundlePrincipalLeaseRejections(),
            null,
            null)
    {
        // Runs after the chained constructor has assigned the runtime loader, so the supplied
        // delegate replaces it; a null delegate throws.
        _trustProviderFactory = trustProviderFactory
            ?? throw new ArgumentNullException(nameof(trustProviderFactory));
    }

    public HybridEdgeBundleRuntimeActivation Create()
    {
        // The gate is checked before trust loading, so a disabled feature never touches trust
        // material.
        if (!_featureGate.IsEdgeCacheReadsEnabled())
        {
            return HybridEdgeBundleRuntimeActivation.Unavailable("edge_bundle_feature_disabled");
        }

        HybridEdgeBundleTrustProvider trustProvider;
        try
        {
            trustProvider = _trustProviderFactory();
        }
        catch (HybridEdgeBundleTrustNotProvisionedException)
        {
            return HybridEdgeBundleRuntimeActivation.Unavailable("edge_bundle_trust_unprovisioned");
        }

        // Declared outside the try so the catch can dispose whichever of the two were actually
        // created.
        LocalNodeEdgeBundleCacheStore? cacheStore = null;
        HybridEdgeBundleCacheMaintenance? cacheMaintenance = null;
        try
        {
            cacheStore = new LocalNodeEdgeBundleCacheStore(_databaseService, _configurationService)
            {
                RetainedCopyFallback = _retainedCopyFallback
            };
            var verifier = new HybridEdgeBundleVerificationGateway(
                trustProvider.CreateVerifier(_timeProvider));
            var fetcher = new HybridEdgeBundleCloudFetcher(
                _httpClientFactory,
                new HybridEdgeBundleConfigurationEndpointProvider(_configurationService),
                _clockHighWater,
                _principalLeaseRejections,
                _databaseService);
            // The same cache store instance backs cache access, maintenance and the owned
            // lifetime.
            var cacheAccess = new HybridEdgeBundleCacheAccess(cacheStore);
            var acquisitionService = new HybridEdgeBundleAcquisitionService(
                cacheAccess,
                verifier,
                fetcher,
                _clockHighWater,
                _acquisitionLogger,
                retainedCopyFallback: _retainedCopyFallback,
                cloudFloorObserver: _cloudFloorObserver);
            cacheMaintenance = new HybridEdgeBundleCacheMaintenance(
                cacheStore,
                _clockHighWater,
                _cacheMaintenanceStatus,
                _cacheMaintenanceLogger,
                _timeProvider,
                currentStaffSnapshotReader: _offlineUserVerifierStore is null
                    ? null
                    : cancellationToken => HybridEdgeCurrentStaffScopes.ReadSnapshotAsync(
                        _offlineUserVerifierStore,
                        _configurationService,
                        _deviceLeaseService is null
                            ? null
                            : leaseToken => _deviceLeaseService.ResolveCurrentAuthorityLeasesAsync(
                                leaseToken),
                        cancellationToken));
            // If anything after this throws, the catch disposes the already running maintenance.
            cacheMaintenance.Start();
            // The lifetime takes over disposal of maintenance, store and trust provider; the
            // acquisition service is not part of it.
            var lifetime = new HybridEdgeBundleRuntimeOwnedLifetime(
                cacheMaintenance,
                cacheStore,
                trustProvider);
            return HybridEdgeBundleRuntimeActivation.Ready(
                new LocalNodeEdgeBundleAcquisition(acquisitionService),
                lifetime);
        }
        catch
        {
            // Disposes in the same order as the lifetime: maintenance, store, then trust provider,
            // before rethrowing the original exception.
            cacheMaintenance?.Dispose();
            cacheStore?.Dispose();
            trustProvider.Dispose();
            throw;
        }
    }
}

/// <summary>
/// Owns every Bridge-created dependency as one disposable/drainable lifetime. Drain waits for
/// in-flight maintenance work but deliberately does not cancel it.
/// </summary>
internal sealed class HybridEdgeBundleRuntimeOwnedLifetime : IDisposable, IHybridEdgeBundleRuntimeDrain
{
    private readonly HybridEdgeBundleCacheMaintenance _cacheMaintenance;
    private readonly LocalNodeEdgeBundleCacheStore _cacheStore;
    private readonly HybridEdgeBundleTrustProvider _trustProvider;
    private int _disposed;
    /// <summary>
    /// Kept separate from the disposed flag, so Retire can run on its own and again from Dispose
    /// while forwarding at most once.
    /// </summary>
    private int _retired;

    public HybridEdgeBundleRuntimeOwnedLifetime(
        HybridEdgeBundleCacheMaintenance cacheMaintenance,
        LocalNodeEdgeBundleCacheStore cacheStore,
        HybridEdgeBundleTrustProvider trustProvider)
    {
        _cacheMaintenance = cacheMaintenance;
        _cacheStore = cacheStore;
        _trustProvider = trustProvider;
    }

    public void Retire()
    {
        // Only the first call forwards to maintenance, so retiring from both the activation and
        // Dispose is harmless.
        if (Interlocked.Exchange(ref _retired, 1) == 0)
        {
            _cacheMaintenance.Retire();
        }
    }

    /// <summary>
    /// Not guarded by either flag; each call returns the maintenance drain, which waits for
    /// in-flight work without cancelling it.
    /// </summary>
    public Task DrainAsync() => _cacheMaintenance.DrainAsync();

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            // Maintenance is retired before it is disposed; if Retire already ran, this does
            // nothing.
            Retire();
        }
        finally
        {
            // Nested finally blocks make sure the cache store and trust provider are disposed even
            // when an earlier disposal throws.
            try { _cacheMaintenance.Dispose(); }
            finally
            {
                try { _cacheStore.Dispose(); }
                finally { _trustProvider.Dispose(); }
            }
        }
    }
}

namespace DraviLin.Bridge.Services;

/// <summary>
/// Decides when a retained bundle copy past its stale end may still be served: only while the
/// cloud is in an observed outage, and only for the retained bundle types. Without a connectivity
/// state no outage is ever seen, so no past-stale copy is served.
/// </summary>
internal sealed class HybridEdgeRetainedCopyFallback
{
    private readonly HybridEdgeCloudConnectivityState? _connectivity;
    private readonly TimeProvider _timeProvider;

    internal HybridEdgeRetainedCopyFallback(
        HybridEdgeCloudConnectivityState? connectivity,
        TimeProvider? timeProvider = null)
    {
        _connectivity = connectivity;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// The instant stale ends are judged against.
    /// </summary>
    internal DateTimeOffset StaleCheckUtcNow() => _timeProvider.GetUtcNow();

    internal bool IsCloudOutage => _connectivity?.GetCloudOutageSinceUtc() is not null;

    /// <summary>
    /// Per business and type, as the print settings copies are kept.
    /// </summary>
    internal bool AllowsBundleType(long businessId, string bundleType) =>
        businessId > 0
        && !string.IsNullOrEmpty(bundleType)
        && HybridEdgeCurrentStaffScopes.IsRetainedBundleType(bundleType)
        && IsCloudOutage;

    internal bool AllowsKey(LocalNodeEdgeBundleCacheKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return AllowsBundleType(key.BusinessId, key.BundleType);
    }
}

/*
 * Reads the bundle-refresh request header either as a yes/no flag or as a refresh mode, and sorts
 * bundle type strings into cache-first sets. Header values are matched exactly and
 * case-sensitively. IsCacheFirstDisplayRefresh joins the two: only local-only or background modes
 * on a host cache-first bundle type count.
 */
namespace DraviLin.Bridge.Services;

internal static class HybridEdgeBundleRefreshProtocol
{
    internal const string HeaderName = "X-Hybrid-Edge-Bundle-Refresh";
    internal const string RequestedValue = "1";
    internal const string BackgroundRequestedValue = "background";
    internal const string LocalOnlyRequestedValue = "local-only";

    /// <summary>
    /// A missing header succeeds with no refresh. A present header succeeds only when its value is
    /// exactly "1", so "background" or "local-only" return false here, unlike TryReadRequestMode.
    /// </summary>
    internal static bool TryReadRequest(
        IReadOnlyDictionary<string, string> headers,
        out bool refreshRequested)
    {
        ArgumentNullException.ThrowIfNull(headers);

        refreshRequested = false;
        if (!headers.TryGetValue(HeaderName, out var value))
            return true;

        refreshRequested = string.Equals(
            value,
            RequestedValue,
            StringComparison.Ordinal);
        return refreshRequested;
    }

    /// <summary>
    /// A missing header gives None and returns true. Any value that is not recognized returns false
    /// and leaves the mode at None.
    /// </summary>
    internal static bool TryReadRequestMode(
        IReadOnlyDictionary<string, string> headers,
        out HybridEdgeBundleRefreshRequestMode refreshMode)
    {
        ArgumentNullException.ThrowIfNull(headers);

        refreshMode = HybridEdgeBundleRefreshRequestMode.None;
        if (!headers.TryGetValue(HeaderName, out var value))
            return true;

        if (string.Equals(value, RequestedValue, StringComparison.Ordinal))
        {
            refreshMode = HybridEdgeBundleRefreshRequestMode.Foreground;
            return true;
        }

        if (string.Equals(value, BackgroundRequestedValue, StringComparison.Ordinal))
        {
            refreshMode = HybridEdgeBundleRefreshRequestMode.Background;
            return true;
        }

        if (string.Equals(value, LocalOnlyRequestedValue, StringComparison.Ordinal))
        {
            refreshMode = HybridEdgeBundleRefreshRequestMode.LocalOnly;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only exact matches with the listed names return true; a null value, or a name whose case
    /// differs, falls to the discard and returns false.
    /// </summary>
    internal static bool IsBackgroundCacheFirstBundleType(string bundleType) => bundleType switch
    {
        "pos-bootstrap-v1" => true,
        "pos-cash-read-v1" => true,
        "pos-catalog-v1" => true,
        "pos-cash-shift-lifecycle-snapshot-v1" => true,
        "pos-customer-read-v1" => true,
        "pos-payments-read-v1" => true,
        "pos-floor-screen-read-v1" => true,
        "pos-stock-recipe-read-v1" => true,
        "pos-identity-settings-read-v1" => true,
        "pos-payment-state-read-v1" => true,
        "pos-printer-settings-read-v1" => true,
        _ => false
    };

    /// <summary>
    /// The host set is the background set plus the inventory authority bundle. That type is
    /// therefore cache-first for host reads but not for background refresh.
    /// </summary>
    internal static bool IsHostCacheFirstReadBundleType(string bundleType)
    {
        return IsBackgroundCacheFirstBundleType(bundleType)
            || bundleType == "pos-inventory-authority-v1";
    }

    internal static bool IsCacheFirstDisplayRefresh(
        string bundleType,
        HybridEdgeBundleRefreshRequestMode refreshMode)
    {
        // The pattern binds before &&. For example, Background with "pos-inventory-authority-v1"
        // gives true, while Foreground with "pos-catalog-v1" gives false.
        return refreshMode is HybridEdgeBundleRefreshRequestMode.LocalOnly
                or HybridEdgeBundleRefreshRequestMode.Background
            && IsHostCacheFirstReadBundleType(bundleType);
    }
}

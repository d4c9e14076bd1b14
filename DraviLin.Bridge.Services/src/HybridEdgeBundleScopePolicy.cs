/*
 * Decides per bundle type whether acquisition must match the exact device scope. Three fixed type
 * names are always device bound, and any other type is bound only when the request carries a shift
 * read authorization.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Per-type scope binding used to separate ordinary container payloads from scope-bound authority.
/// </summary>
internal static class HybridEdgeBundleScopePolicy
{
    internal static bool RequiresExactDeviceScope(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return IsDeviceBoundPayload(bundleType) || request.ShiftReadAuthorization is not null;
    }

    /// <summary>
    /// Comparison is ordinal, so a type that differs only in case, or a null type, returns false.
    /// </summary>
    internal static bool IsDeviceBoundPayload(string bundleType)
        => string.Equals(
               bundleType,
               "pos-inventory-authority-v1",
               StringComparison.Ordinal) ||
           string.Equals(
               bundleType,
               "pos-inventory-order-lifecycle-catalog-v2",
               StringComparison.Ordinal) ||
           string.Equals(
               bundleType,
               "pos-cash-shift-lifecycle-snapshot-v1",
               StringComparison.Ordinal);
}

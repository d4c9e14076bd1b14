namespace DraviLin.Bridge.Services;

/// <summary>
/// Full-offline shift authority: once offline writes are enabled, an operation needs a shift
/// authority before the edge admits it.
/// </summary>
internal sealed class HybridEdgeFullOfflineShiftAuthorityAdmissionV1
{
    internal static bool RequiresAuthority(Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        return configuration.HybridEdge?.OfflineWritesEnabled == true;
    }
}

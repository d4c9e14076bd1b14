namespace DraviLin.Bridge.Services;

/// <summary>
/// Full-offline shift authority: once offline writes are enabled, an operation needs a shift
/// authority before the edge admits it; the runtime keeps that authority current.
/// </summary>
internal sealed class HybridEdgeFullOfflineShiftAuthorityAdmissionV1
{
    private readonly IHybridEdgeFullOfflineShiftAuthorityRuntimeV1? _runtime;

    public HybridEdgeFullOfflineShiftAuthorityAdmissionV1(
        IHybridEdgeFullOfflineShiftAuthorityRuntimeV1? runtime = null)
    {
        _runtime = runtime;
    }

    internal static bool RequiresAuthority(Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        return configuration.HybridEdge?.OfflineWritesEnabled == true;
    }

    /// <summary>
    /// Whether the lease's shift authority is current after the call; the runtime asks the cloud
    /// when it is not and the refresh cadence allows it.
    /// </summary>
    internal Task<bool> EnsureCurrentAsync(
        Configuration configuration,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        return _runtime is null || !RequiresAuthority(configuration)
            ? Task.FromResult(false)
            : _runtime.EnsureCurrentAsync(configuration, authenticatedLease, cancellationToken);
    }
}

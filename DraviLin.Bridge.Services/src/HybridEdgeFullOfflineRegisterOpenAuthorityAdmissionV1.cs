namespace DraviLin.Bridge.Services;

/// <summary>
/// Full-offline register-open admission: an exact register Open, once offline writes are on, is
/// admitted only with a verified, unconsumed register-open authority from the runtime.
/// </summary>
internal sealed class HybridEdgeFullOfflineRegisterOpenAuthorityAdmissionV1
{
    private readonly IHybridEdgeFullOfflineRegisterOpenAuthorityRuntimeV1 _runtime;

    public HybridEdgeFullOfflineRegisterOpenAuthorityAdmissionV1(
        IHybridEdgeFullOfflineRegisterOpenAuthorityRuntimeV1 runtime)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
    }

    /// <summary>
    /// The verified authority for this Open, or null when none is usable yet (the runtime then
    /// prepares one in the background).
    /// </summary>
    internal Task<HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1?> ResolveAsync(
        Configuration configuration,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(authenticatedLease);
        return _runtime.ResolveCurrentAsync(configuration, request, authenticatedLease, cancellationToken);
    }
}

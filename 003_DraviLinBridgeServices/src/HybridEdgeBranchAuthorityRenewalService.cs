namespace DraviLin.Bridge.Services;

/// <summary>
/// Renews the branch authority of the stored configuration's session with the cloud; true when the
/// authority was renewed. The renewal call is handed in by the runtime's composition.
/// </summary>
internal sealed class HybridEdgeBranchAuthorityRenewalService
{
    private readonly Func<Configuration, CancellationToken, Task<bool>> _renewAsync;

    internal HybridEdgeBranchAuthorityRenewalService(Func<Configuration, CancellationToken, Task<bool>> renewAsync)
    {
        _renewAsync = renewAsync ?? throw new ArgumentNullException(nameof(renewAsync));
    }

    internal Task<bool> RenewAsync(Configuration configuration, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        return _renewAsync(configuration, cancellationToken);
    }
}

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reads the edge cache read flag from the Bridge configuration after normal configuration defaulting.
/// </summary>
internal sealed class HybridEdgeBundleConfigurationFeatureGate : IHybridEdgeBundleRuntimeFeatureGate
{
    private readonly ConfigurationService _configurationService;

    public HybridEdgeBundleConfigurationFeatureGate(ConfigurationService configurationService)
    {
        _configurationService = configurationService;
    }

    public bool IsEdgeCacheReadsEnabled()
    {
        var configuration = _configurationService.GetConfiguration();
        // Defaults are applied before the flag is read, so a configuration without the hybrid edge
        // section still yields a value for the flag.
        configuration.EnsureDefaults();
        return configuration.HybridEdge.EdgeCacheReadsEnabled;
    }
}

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reads the cloud API URL from the current configuration on every call, so a re-pairing to
/// another cloud address is seen by the next bundle request.
/// </summary>
internal sealed class HybridEdgeBundleConfigurationEndpointProvider : IHybridEdgeBundleCloudEndpointProvider
{
    private readonly ConfigurationService _configurationService;

    internal HybridEdgeBundleConfigurationEndpointProvider(ConfigurationService configurationService)
    {
        ArgumentNullException.ThrowIfNull(configurationService);
        _configurationService = configurationService;
    }

    public string GetApiUrl() => _configurationService.GetConfiguration().ApiUrl ?? string.Empty;
}

using System.Security.Cryptography;
using DraviLin.Bridge.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge;

/// <summary>
/// Tests that set the process-wide Bridge environment (variables, host mode) run one at a time,
/// after the parallel tests.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class BridgeProcessEnvironmentCollection
{
    public const string Name = "Bridge process environment";
}

/// <summary>
/// The Bridge service as its console start sets it up: a Development run with its own absolute
/// data folder, the service host mode, and the services of BridgeServiceProgram.ConfigureServices.
/// A Development host trusts a fresh P-256 key for edge bundles and offline capability leases, as
/// a Development run is given its keys; a Production host has only what the build provisions.
/// <see cref="RestartAsync"/> builds them again over the same folder, as a new process would.
/// </summary>
internal sealed class BridgeTestHost : IAsyncDisposable
{
    private static readonly string[] DevelopmentTrustVariableNames =
    [
        HybridEdgeBundleTrustProvider.DevelopmentPublicKeysPemVariableName,
        HybridEdgeOfflineCapabilityLeaseTrustProvider.DevelopmentPublicKeysPemVariableName,
    ];

    private readonly Dictionary<string, string?> _previousVariables = new();

    private BridgeTestHost(string environmentName)
    {
        DataDirectory = Path.Combine(Path.GetTempPath(), "dravilin-host-" + Guid.NewGuid().ToString("N"));
        Set(BridgeRuntimeEnvironment.EnvironmentVariableName, environmentName);
        Set(BridgeRuntimeEnvironment.DataDirectoryVariableName, DataDirectory);
        var trustPem = environmentName == "Development" ? TrustKey.ExportSubjectPublicKeyInfoPem() : null;
        foreach (var name in DevelopmentTrustVariableNames)
        {
            Set(name, trustPem);
        }

        BridgeRuntimeEnvironment.UseHostMode(BridgeHostMode.WindowsService);
    }

    internal string DataDirectory { get; }

    /// <summary>The private half of the trusted Development key: it signs what the cloud would.</summary>
    internal ECDsa TrustKey { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    internal ServiceProvider Services { get; private set; } = null!;

    internal ConfigurationService Configuration => Services.GetRequiredService<ConfigurationService>();

    internal static BridgeTestHost Start(string environmentName = "Development")
    {
        var host = new BridgeTestHost(environmentName);
        try
        {
            host.Build();
            return host;
        }
        catch
        {
            // The process environment is put back even when the start fails.
            host.DisposeAsync().AsTask().GetAwaiter().GetResult();
            throw;
        }
    }

    internal async Task RestartAsync()
    {
        await Services.DisposeAsync();
        Build();
    }

    /// <summary>Saves a device session against <paramref name="apiUrl"/>, as a pairing does.</summary>
    internal void Pair(string apiUrl, string deviceToken = "device-token-1", int businessId = 42) =>
        Configuration.SaveDeviceToken(deviceToken, apiUrl, businessId, "Test Kafe");

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (Services is not null)
            {
                await Services.DisposeAsync();
            }
        }
        finally
        {
            TrustKey.Dispose();
            BridgeRuntimeEnvironment.UseHostMode(BridgeHostMode.Desktop);
            foreach (var (name, value) in _previousVariables)
            {
                Environment.SetEnvironmentVariable(name, value);
            }

            try
            {
                Directory.Delete(DataDirectory, recursive: true);
            }
            catch (IOException)
            {
            }
        }
    }

    private void Set(string name, string? value)
    {
        _previousVariables[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    private void Build()
    {
        var services = new ServiceCollection();
        BridgeServiceProgram.ConfigureServices(services, console: false);
        Services = services.BuildServiceProvider();
        Configuration.Initialize();
    }
}

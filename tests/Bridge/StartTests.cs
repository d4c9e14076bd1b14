/*
 * One test boots the full service session the way the Windows service host does, using the
 * service's own ConfigureServices, and then probes its health route over real HTTP. Process-wide
 * state, meaning two environment variables and the host mode, is set before any configuration is
 * read. That state is restored in an outer finally, and the session is stopped in an inner
 * finally, so a failed assertion leaves neither a listener nor changed settings behind.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using DraviLin.Bridge.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Tests.Bridge;

public sealed class StartTests
{
    /// <summary>
    /// The service start as the console joins it: every registration of ConfigureServices is
    /// built and validated, and the unpaired Bridge answers the local node's health route on the
    /// loopback port its configuration names.
    /// </summary>
    [Fact]
    public async Task UnpairedStartAnswersLocalNodeHealthOnConfiguredLoopbackPort()
    {
        // A fresh temp directory per run keeps configuration and data left by other runs out of
        // this start.
        var dataDirectory = Path.Combine(Path.GetTempPath(), "dravilin-start-" + Guid.NewGuid().ToString("N"));
        var previousEnvironment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
        var previousDataDirectory = Environment.GetEnvironmentVariable(BridgeRuntimeEnvironment.DataDirectoryVariableName);
        Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "Development");
        Environment.SetEnvironmentVariable(BridgeRuntimeEnvironment.DataDirectoryVariableName, dataDirectory);
        // Host mode is set before ConfigurationService is created; the outer finally sets it back
        // to Desktop rather than to a saved value.
        BridgeRuntimeEnvironment.UseHostMode(BridgeHostMode.WindowsService);
        try
        {
            var port = FreeLoopbackPort();
            var configuration = new ConfigurationService();
            configuration.Initialize();
            // The free port is written into the configuration that the session's loopback listener
            // then binds.
            configuration.UpdateConfiguration(current => current.LocalNode.Port = port);

            var session = new BridgeServiceSession(
                [],
                NullLogger.Instance,
                null,
                null,
                services => BridgeServiceProgram.ConfigureServices(services, console: false));
            await session.StartAsync(CancellationToken.None);
            try
            {
                using var client = new HttpClient();
                using var response = await client.GetAsync($"http://127.0.0.1:{port}/local-node/health");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // No pairing has happened, so health reports PairingRequired and ready false while
                // still answering 200.
                Assert.Equal(BridgeControlServiceStates.PairingRequired, body.RootElement.GetProperty("status").GetString());
                Assert.False(body.RootElement.GetProperty("ready").GetBoolean());
            }
            finally
            {
                await session.StopAsync(BridgeServiceStopReason.ServiceStop, CancellationToken.None);
            }
        }
        finally
        {
            BridgeRuntimeEnvironment.UseHostMode(BridgeHostMode.Desktop);
            Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", previousEnvironment);
            Environment.SetEnvironmentVariable(BridgeRuntimeEnvironment.DataDirectoryVariableName, previousDataDirectory);
            try
            {
                // Removing the directory is best effort: an IOException from a file still in use
                // is swallowed so it cannot hide the test's own result.
                Directory.Delete(dataDirectory, recursive: true);
            }
            catch (IOException)
            {
            }
        }
    }

    private static int FreeLoopbackPort()
    {
        // Binding port 0 lets the OS pick an unused loopback port, which is read back and released
        // for the session to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Cloud.StandIn;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Start;

/// <summary>
/// Tests in the same xUnit collection never run in parallel with each other, which matters because
/// this test changes process-wide environment variables.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class PairedStartTests
{
    /// <summary>
    /// The one-time code the cloud state is built with; only the first run gets it, through the
    /// pairing variables.
    /// </summary>
    private const string PairingCode = "E2E-PAIR-TEST";

    /// <summary>
    /// The README's paired start, run as the program runs: the Bridge's own executable as an E2E
    /// console run pairs with the cloud stand-in's one-time code, registers and heartbeats, takes
    /// the runtime policy of its heartbeat, and answers local-node health paired; a second run over
    /// the same data folder comes up paired without a code.
    /// </summary>
    [Fact]
    public async Task E2EStartPairsWithTheCloudStandInAndRestartsPairedWithoutACode()
    {
        // A fresh folder for each run so data, configuration and print output never carry over; it
        // is deleted in the finally block.
        var root = Path.Combine(Path.GetTempPath(), "dravilin-paired-start-" + Guid.NewGuid().ToString("N"));
        var dataDirectory = Path.Combine(root, "data");
        var printSink = Directory.CreateDirectory(Path.Combine(root, "print-sink")).FullName;
        // The public half of this P-256 key is handed to both trust providers through their E2E
        // public-key variables.
        using var cloudKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Business id 42 is what the health answer must later report as businessId.
        var cloud = new CloudState(
            42, "Lokanta", [new CloudUser("owner-proof", Guid.NewGuid(), 3, true, [])], PairingCode, null, cloudKey);
        // Port 0 lets the OS choose a free port; the real address is only known after StartAsync,
        // which is why it is read from the server features at 70.
        await using var app = CloudStandInApp.Build(cloud, 0);
        await app.StartAsync();
        var apiUrl = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();
        var publicKey = cloudKey.ExportSubjectPublicKeyInfoPem();
        var variables = new Dictionary<string, string?>
        {
            [BridgeRuntimeEnvironment.EnvironmentVariableName] = "E2E",
            [BridgeRuntimeEnvironment.DataDirectoryVariableName] = dataDirectory,
            [BridgeRuntimeEnvironment.PrintSinkVariableName] = printSink,
            [HybridEdgeBundleTrustProvider.E2EPublicKeysPemVariableName] = publicKey,
            [HybridEdgeOfflineCapabilityLeaseTrustProvider.E2EPublicKeysPemVariableName] = publicKey,
        };
        // Unset variables are recorded as null, so the restore in the finally block clears them
        // again instead of leaving test values behind.
        var previous = variables.Keys.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        foreach (var (name, value) in variables)
        {
            // These are set in this process as well as passed to the child, so the
            // ConfigurationService instances created here run under the same variables as the
            // Bridge.
            Environment.SetEnvironmentVariable(name, value);
        }

        try
        {
            // The local-node port is kept in the data folder's configuration.
            var port = FreeLoopbackPort();
            var configuration = new ConfigurationService();
            configuration.Initialize();
            // The port is stored before the Bridge starts, so the Bridge and the health polling
            // both use the same port.
            configuration.UpdateConfiguration(current => current.LocalNode.Port = port);

            // A copy of the base variables plus the pairing code and API URL; the restart at 115
            // uses the base set alone.
            var pairing = new Dictionary<string, string?>(variables)
            {
                [BridgeRuntimeEnvironment.E2EPairingCodeVariableName] = PairingCode,
                [BridgeRuntimeEnvironment.E2EApiUrlVariableName] = apiUrl,
            };
            var health = await RunBridgeAsync(pairing, port);
            Assert.Equal("healthy", health.GetProperty("status").GetString());
            Assert.Equal(42, health.GetProperty("businessId").GetInt32());
            var device = Assert.Single(cloud.Devices.Values);
            Assert.NotEqual(Guid.Empty, device.DeviceId);
            Assert.NotNull(device.LastHeartbeatUtc);
            // A new ConfigurationService reads back what the Bridge process persisted, rather than
            // anything held in memory here.
            var stored = new ConfigurationService();
            stored.Initialize();
            var paired = stored.GetConfiguration();
            Assert.Equal(device.DeviceId, paired.DeviceId);
            Assert.Equal(device.NodeId, paired.LocalNode.NodeId);
            // The heartbeat's policy was bound to this device session and applied.
            Assert.Equal(device.PolicyRevision, paired.HybridEdge.RuntimePolicyRevision);
            Assert.True(paired.HybridEdge.EdgeCacheReadsEnabled);
            Assert.True(paired.HybridEdge.OfflineWritesEnabled);

            // This run has no pairing code. It must still come up healthy, and Assert.Same at 117
            // shows that it reused the stored device instead of registering a new one.
            var restarted = await RunBridgeAsync(variables, port);
            Assert.Equal("healthy", restarted.GetProperty("status").GetString());
            Assert.Same(device, Assert.Single(cloud.Devices.Values));
        }
        finally
        {
            foreach (var (name, value) in previous)
            {
                Environment.SetEnvironmentVariable(name, value);
            }

            await app.StopAsync();
            try
            {
                // IOException is swallowed so that a file still held open cannot fail a test whose
                // assertions already passed.
                Directory.Delete(root, recursive: true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Runs the Bridge's executable as the README's console start with these variables, waits for
    /// a paired health answer (or a minute), and stops it as Ctrl+C or the service stop does.
    /// </summary>
    private static async Task<JsonElement> RunBridgeAsync(IReadOnlyDictionary<string, string?> variables, int port)
    {
        // The program's own build output (tests/bin/<configuration>/<framework> beside
        // DraviLin.Bridge.Services/bin/<configuration>/<framework>), with its own dependencies.
        var build = Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "..", "..", ".."), AppContext.BaseDirectory);
        // Worked path: with a base directory of tests/bin/<configuration>/<framework>, three
        // levels up is tests, so build becomes bin/<configuration>/<framework>, and program
        // resolves to DraviLin.Bridge.Services/bin/<configuration>/<framework> beside tests.
        var program = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "DraviLin.Bridge.Services", build);
        var start = new ProcessStartInfo(
            Path.Combine(program, OperatingSystem.IsWindows() ? "DraviLin.Bridge.Services.exe" : "DraviLin.Bridge.Services"),
            "--service-console")
        {
            // Redirecting output and setting Environment both need UseShellExecute to be false.
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (name, value) in variables)
        {
            // The child inherits this process's environment; these entries override it key by key.
            start.Environment[name] = value;
        }

        // The output and error handlers run on other threads, so a concurrent queue collects
        // lines; its contents become the failure message at 172.
        var output = new System.Collections.Concurrent.ConcurrentQueue<string>();
        using var bridge = Process.Start(start)!;
        bridge.OutputDataReceived += (_, line) => output.Enqueue(line.Data ?? string.Empty);
        bridge.ErrorDataReceived += (_, line) => output.Enqueue(line.Data ?? string.Empty);
        bridge.BeginOutputReadLine();
        bridge.BeginErrorReadLine();
        try
        {
            using var client = new HttpClient();
            // The deadline also decides whether an HttpRequestException is retried or allowed to
            // escape.
            var deadline = DateTime.UtcNow.AddMinutes(1);
            while (true)
            {
                // If the Bridge has exited, the test fails at once and shows all the output
                // captured so far.
                Assert.False(bridge.HasExited, string.Join('\n', output));
                try
                {
                    using var document = JsonDocument.Parse(await client.GetStringAsync($"http://127.0.0.1:{port}/local-node/health"));
                    // On reaching the deadline, the last answer is returned even if it is not
                    // healthy, so the caller's status assertion fails with what was seen.
                    if (document.RootElement.GetProperty("status").GetString() == "healthy" || DateTime.UtcNow > deadline)
                    {
                        return document.RootElement.Clone();
                    }
                }
                catch (HttpRequestException) when (DateTime.UtcNow < deadline)
                {
                }

                // A refused connection before the deadline, or a non-healthy answer, waits 250 ms
                // and polls again.
                await Task.Delay(250);
            }
        }
        finally
        {
            // The authority supervisor the Bridge launched outlives it: it is stopped with it.
            var tasks = $"/proc/{bridge.Id}/task";
            // On Linux, each thread's /proc children file lists the process ids it started; they
            // are collected before the Bridge stops. Where /proc does not exist, as on Windows,
            // the list stays empty.
            var children = Directory.Exists(tasks)
                ? Directory.GetDirectories(tasks)
                    .Select(task => Path.Combine(task, "children"))
                    .SelectMany(file => File.Exists(file) ? File.ReadAllText(file).Split(' ', StringSplitOptions.RemoveEmptyEntries) : [])
                    .Select(int.Parse).ToArray()
                : [];
            // SIGTERM gives the Bridge the same stop as Ctrl+C; on Windows this step is skipped
            // and the wait below simply times out.
            if (!OperatingSystem.IsWindows())
            {
                using var stop = Process.Start("kill", ["-TERM", bridge.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
                await stop.WaitForExitAsync();
            }

            // Up to 15 seconds for a graceful exit; the timeout's OperationCanceledException is
            // swallowed, and the forced kill follows either way.
            using var stopped = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            try
            {
                await bridge.WaitForExitAsync(stopped.Token);
            }
            catch (OperationCanceledException)
            {
            }

            bridge.Kill(entireProcessTree: true);
            foreach (var child in children)
            {
                try
                {
                    // GetProcessById throws ArgumentException when that process is already gone,
                    // and that case is ignored.
                    using var running = Process.GetProcessById(child);
                    running.Kill(entireProcessTree: true);
                }
                catch (ArgumentException)
                {
                }
            }
        }
    }

    private static int FreeLoopbackPort()
    {
        // Binding to port 0 makes the OS assign a free loopback port, which is read from the
        // endpoint and then released for the Bridge to bind.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

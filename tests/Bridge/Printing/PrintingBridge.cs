/*
 * Starts a test Bridge that prints raw payloads into a file sink, then pairs it with the test
 * business and turns on printer dispatch. The order of setup steps matters. The sink variable is
 * process-wide and is set before the host starts. The cloud device id is bound before the runtime
 * policy names it. The policy is applied with session evidence taken after that binding. Disposal
 * stops the host first. Then it restores the variable and removes the sink even if stopping the
 * host throws.
 */
using System.Text;
using DraviLin.Bridge.Services;
using DraviLin.Shared.HybridEdge;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Printing;

/// <summary>
/// A paired Development Bridge (BridgeTestHost) whose raw print transport is the file sink that
/// RENBEVEX_BRIDGE_PRINT_SINK_DIR names, with the code pages the core runtime registers at start.
/// </summary>
internal sealed class PrintingBridge : IAsyncDisposable
{
    /// <summary>
    /// Also used by PrintTestCommands for its pins and commands, so they match this bridge's
    /// business.
    /// </summary>
    internal const int BusinessId = 42;
    internal static readonly Guid DeviceId = Guid.Parse("6f1c2d3e-4a5b-4c6d-8e7f-90a1b2c3d4e5");
    /// <summary>
    /// Read before the variable is overwritten so that DisposeAsync can put it back. A null puts it
    /// back by removing the variable.
    /// </summary>
    private readonly string? _previousSink;

    private PrintingBridge(string sinkPath, string apiUrl)
    {
        SinkPath = sinkPath;
        _previousSink = Environment.GetEnvironmentVariable(BridgeRuntimeEnvironment.PrintSinkVariableName);
        // Set before BridgeTestHost.Start so the starting host picks up this sink path.
        Environment.SetEnvironmentVariable(BridgeRuntimeEnvironment.PrintSinkVariableName, sinkPath);
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Host = BridgeTestHost.Start();
        Host.Pair(apiUrl, businessId: BusinessId);
        // The bind succeeds only while the captured session evidence matches the current
        // configuration; if it fails, the test fails here, before any policy is applied.
        Assert.True(Host.Configuration.TryBindCloudDeviceIdIfSessionMatches(
            BridgeDeviceSessionEvidence.Capture(Host.Configuration.GetConfiguration()), DeviceId));
        // Printer dispatch is switched on by the cloud's runtime policy, as a heartbeat applies it.
        var paired = Host.Configuration.GetConfiguration();
        // Revision 1 for this business, device, node and session revision. Printer dispatch is the
        // only flag turned on; cache reads, offline writes, sync push and managed LAN are off, and
        // no offline command types are listed.
        var policy = HybridEdgeRuntimePolicyV1.Create(1, DateTimeOffset.UtcNow, BusinessId, DeviceId, paired.LocalNode.NodeId,
            paired.DeviceSessionRevision, false, false, [], false, printerDispatchEnabled: true, false);
        Assert.True(Host.Configuration.TryApplyHybridEdgeRuntimePolicy(
            BridgeDeviceSessionEvidence.Capture(paired), new BridgeHeartbeatResponseV1("ok", policy), out _));
    }

    internal BridgeTestHost Host { get; }

    internal string SinkPath { get; }

    /// <summary>
    /// Read afresh from the configuration on each access; the null-forgiving operator relies on the
    /// pairing done in the constructor.
    /// </summary>
    internal string NodeId => Host.Configuration.GetConfiguration().LocalNode.NodeId!;

    internal T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>
    /// The default path is a new, not yet created folder under the temp directory, so parallel
    /// bridges don't share a sink.
    /// </summary>
    internal static PrintingBridge Start(string apiUrl, string? sinkPath = null)
        => new(sinkPath ?? Path.Combine(Path.GetTempPath(), "dravilin-sink-" + Guid.NewGuid().ToString("N")), apiUrl);

    /// <summary>The payloads the sink published, oldest first.</summary>
    internal string[] SinkPayloads()
        => Directory.Exists(SinkPath)
            ? Directory.GetFiles(SinkPath, "*.bin").Order(StringComparer.Ordinal).ToArray()
            : [];

    public async ValueTask DisposeAsync()
    {
        try
        {
            await Host.DisposeAsync();
        }
        finally
        {
            // Runs in finally so that a failed host disposal still leaves the process environment
            // as it was found.
            Environment.SetEnvironmentVariable(BridgeRuntimeEnvironment.PrintSinkVariableName, _previousSink);
            // The sink path may have become a folder or a single file; whichever exists is
            // deleted.
            if (Directory.Exists(SinkPath))
            {
                Directory.Delete(SinkPath, recursive: true);
            }
            else if (File.Exists(SinkPath))
            {
                File.Delete(SinkPath);
            }
        }
    }
}

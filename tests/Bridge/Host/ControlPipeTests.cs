using System.IO.Pipes;
using DraviLin.Bridge.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Tests.Bridge.Host;

/// <summary>
/// The control pipe between the trays and the service. Off Windows no caller account can be read
/// from a pipe, so these callers carry none; the rules tested here do not read it.
/// </summary>
public sealed class ControlPipeTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The service's pipe answers a tray's request over the wire, but serves nothing before the
    /// tray's hello, and refuses a hello of a protocol it does not speak.
    /// </summary>
    [Fact]
    public async Task ServicePipeServesOnlyAGreetedTrayOfItsProtocol()
    {
        var pipeName = "dravilin-test-" + Guid.NewGuid().ToString("N")[..12];
        await using var control = new BridgeServiceControl(
            new BridgeControlPipeServerOptions(pipeName, null!, "9.9.9", 1, _ => new BridgeControlCaller(null!, 1, IsAdministrator: true)),
            NullLogger.Instance,
            _ => { },
            "Development");
        control.Start();
        await using var tray = await ConnectAsync(pipeName);

        var early = await tray.SendRequestAsync(BridgeControlMessageTypes.StatusGet, null, Wait, CancellationToken.None);
        var newer = await tray.SendRequestAsync(
            BridgeControlMessageTypes.Hello,
            new BridgeControlHelloRequest(BridgeControlPipeServer.ProtocolVersion + 1, BridgeControlPipeServer.ProtocolVersion + 1, "9.9.9", "tray"),
            Wait,
            CancellationToken.None);

        Assert.Equal("response", early.Kind);
        Assert.Equal(BridgeControlErrorCodes.HelloRequired, early.Error?.Code);
        Assert.Equal(BridgeControlErrorCodes.UnsupportedProtocol, newer.Error?.Code);
    }

    /// <summary>A caller the service cannot identify is disconnected without an answer.</summary>
    [Fact]
    public async Task UnidentifiedCallerIsDisconnectedUnanswered()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var pipeName = "dravilin-test-" + Guid.NewGuid().ToString("N")[..12];
        await using var control = new BridgeServiceControl(
            new BridgeControlPipeServerOptions(pipeName, null!, "9.9.9", 1),
            NullLogger.Instance,
            _ => { },
            "Development");
        control.Start();
        await using var tray = await ConnectAsync(pipeName);

        await Assert.ThrowsAsync<IOException>(() => tray.SendRequestAsync(
            BridgeControlMessageTypes.Hello,
            new BridgeControlHelloRequest(BridgeControlPipeServer.ProtocolVersion, BridgeControlPipeServer.ProtocolVersion, "9.9.9", "tray"),
            Wait,
            CancellationToken.None));
    }

    [Fact]
    public void TraysOperateAdministratorsManageAndNeitherHandsOver()
    {
        var policy = new BridgeControlAuthorizationPolicy([]);
        var user = new BridgeControlCaller(null!, 1, IsAdministrator: false);
        var administrator = user with { IsAdministrator = true };

        Assert.True(policy.Allows(user, BridgeControlMessageTypes.StatusGet));
        Assert.True(policy.Allows(user, BridgeControlMessageTypes.PrintersTest));
        Assert.True(policy.Allows(user, BridgeControlMessageTypes.PairingPair));
        Assert.False(policy.Allows(user, BridgeControlMessageTypes.PairingUnpair));
        Assert.False(policy.Allows(user, BridgeControlMessageTypes.ServiceStop));
        Assert.True(policy.Allows(administrator, BridgeControlMessageTypes.UpdatesHandoff));
        Assert.False(policy.Allows(administrator, BridgeControlMessageTypes.HandoverCommit));
        Assert.False(policy.Allows(administrator, BridgeControlMessageTypes.SwitchRun));
        Assert.DoesNotContain(BridgeControlMessageTypes.UpdatesApply, policy.Capabilities(user));
        Assert.Contains(BridgeControlMessageTypes.UpdatesApply, policy.Capabilities(administrator));
        Assert.DoesNotContain(BridgeControlMessageTypes.HandoverPrepare, policy.Capabilities(administrator));
    }

    /// <summary>The tray's end of the pipe, as the control client opens it.</summary>
    private static async Task<BridgeControlChannel> ConnectAsync(string pipeName)
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync((int)Wait.TotalMilliseconds);
        var channel = new BridgeControlChannel(pipe, null, null, NullLogger.Instance);
        channel.Start();
        return channel;
    }
}

using System.Net;
using DraviLin.Bridge.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Tests.Bridge.Host;

[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class UpdateQuiescenceTests
{
    /// <summary>
    /// Quiescing for an update keeps the database writer lease for good: this process can no
    /// longer publish or commit, and only a new process serves again.
    /// </summary>
    [Fact]
    public async Task QuiescedBridgeHoldsTheWriterLeaseUntilANewProcess()
    {
        await using var host = BridgeTestHost.Start();
        var quiescence = host.Services.GetRequiredService<IBridgeUpdateQuiescenceService>();

        await quiescence.QuiesceAsync();
        await quiescence.QuiesceAsync();

        Assert.True(quiescence.RequiresProcessRestart);
        using var wait = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () =>
            await host.Services.GetRequiredService<LocalNodeRealtimePublicationFence>().AcquireAsync(wait.Token));
    }

    /// <summary>
    /// Without an installed release on disk the service start hands nothing to the update task,
    /// and a tray's hand-off request is answered with the reason it waits; the service keeps
    /// running.
    /// </summary>
    [Fact]
    public async Task WithoutAStagedReleaseNothingIsHandedOff()
    {
        await using var host = BridgeTestHost.Start();
        var updates = host.Services.GetRequiredService<UpdateService>();
        var bootUpdate = host.Services.GetRequiredService<BridgeServiceBootUpdate>();

        Assert.False(await updates.TryHandOffStagedUpdateAtServiceStartAsync(bootUpdate, host.DataDirectory, CancellationToken.None));
        Assert.False(bootUpdate.TryAcceptHandoff());

        var ended = false;
        await using var control = new BridgeServiceControl(null, NullLogger.Instance, _ => ended = true, "Development");
        control.AttachServices(host.Services);
        var answer = await control.HandleAsync(
            new BridgeControlCaller(null!, 1, IsAdministrator: true),
            BridgeControlEnvelope.Request("updates.handoff", null),
            CancellationToken.None);

        var result = answer.ReadPayload<BridgeControlActionResult>();
        Assert.False(result.Accepted);
        Assert.Contains("(no_release_waiting)", result.Message);
        Assert.False(host.Services.GetRequiredService<BridgeUpdateQuietTime>().IsDraining);
        Assert.False(ended);
    }

    /// <summary>
    /// A service start puts off a staged release only once per restart loop: not again within five
    /// minutes, and not the same release within thirty.
    /// </summary>
    [Fact]
    public void BootUpdateIsNotTakenAgainInARestartLoop()
    {
        var dataDirectory = Path.Combine(Path.GetTempPath(), "dravilin-boot-" + Guid.NewGuid().ToString("N"));
        var start = new DateTimeOffset(2025, 3, 1, 9, 0, 0, TimeSpan.Zero);
        try
        {
            Assert.Null(BridgeServiceBootUpdate.Decide(dataDirectory, "2.1.0", start));
            Assert.Equal("started_again_within_five_minutes", BridgeServiceBootUpdate.Decide(dataDirectory, "2.1.0", start.AddMinutes(3)));
            Assert.Equal("release_tried_at_a_recent_start", BridgeServiceBootUpdate.Decide(dataDirectory, "2.1.0", start.AddMinutes(20)));
            Assert.Null(BridgeServiceBootUpdate.Decide(dataDirectory, "2.2.0", start.AddMinutes(26)));
            Assert.Equal("no_staged_release", BridgeServiceBootUpdate.Decide(dataDirectory, null, start.AddHours(2)));
            Assert.Null(BridgeServiceBootUpdate.Decide(dataDirectory, "2.2.0", start.AddHours(3)));
        }
        finally
        {
            Directory.Delete(dataDirectory, recursive: true);
        }
    }

    [Fact]
    public async Task HandoffGateTakesOneHandoffWhileOpen()
    {
        var gate = new BridgeServiceBootUpdate();
        Assert.False(gate.TryAcceptHandoff());
        gate.Open();
        Assert.True(gate.TryAcceptHandoff());
        Assert.False(gate.TryAcceptHandoff());
        Assert.True(await gate.WaitForHandoffAsync(TimeSpan.Zero, CancellationToken.None));

        // A wait that ends unanswered closes the gate; a late hand-off finds it closed.
        var unanswered = new BridgeServiceBootUpdate();
        unanswered.Open();
        Assert.False(await unanswered.WaitForHandoffAsync(TimeSpan.Zero, CancellationToken.None));
        Assert.False(unanswered.TryAcceptHandoff());
    }
}

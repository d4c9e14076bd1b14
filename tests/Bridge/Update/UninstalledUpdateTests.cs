using System.Net;
using System.Net.Http;
using DraviLin.Bridge.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Update;

[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class UninstalledUpdateTests
{
    /// <summary>
    /// Main runs Velopack's app builder first, so a Bridge outside a Velopack install reads as
    /// having no update manager: its update checks start without throwing, and a terminal that
    /// confirms the waiting update hears that none waits.
    /// </summary>
    [Fact]
    public async Task UninstalledRunAnswersNoUpdateInsteadOfThrowing()
    {
        // Main runs the app builder before it routes, even a verb it refuses.
        Assert.Equal(2, BridgeServiceProgram.Main(["--tray"]));
        await using var node = await PairedLocalNode.StartAsync();

        await node.Services.GetRequiredService<UpdateService>().InitializeAsync();
        var terminal = await node.LeaseAsync();
        var (status, body) = await node.SendAsync(HttpMethod.Post, "/local-node/bridge-update/apply", terminal);

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("none", body.GetProperty("state").GetString());
    }
}

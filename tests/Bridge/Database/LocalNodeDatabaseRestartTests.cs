using DraviLin.Bridge.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Database;

[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class LocalNodeDatabaseRestartTests
{
    /// <summary>
    /// A second start over the data folder of a first one that ran: the stores' tables are part of
    /// the current schema, so the schema fingerprint holds and no upgrade step runs.
    /// </summary>
    [Fact]
    public async Task A_second_start_opens_the_database_a_running_first_start_left()
    {
        await using var host = BridgeTestHost.Start();
        host.Pair(LoopbackCloud.UnreachableUrl());
        await InitializeAsync(host.Services);
        await host.Services.GetRequiredService<HybridEdgeCloudBehindOrderMarksV1>().LoadAsync(CancellationToken.None);

        await host.RestartAsync();

        await InitializeAsync(host.Services);
    }

    private static async Task InitializeAsync(IServiceProvider services)
    {
        await services.GetRequiredService<LocalNodeIdentityDatabaseService>().InitializeAsync();
        await services.GetRequiredService<LocalNodeDatabaseService>().InitializeAsync();
    }
}

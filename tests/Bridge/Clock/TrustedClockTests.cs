/*
 * Checks that the bundle clock's durable high-water mark survives a restart of a paired test host.
 * A verified time ahead of the system clock must still bound the trusted time afterwards. A stored
 * mark corrupted in the node database must make the clock throw as unavailable. Both tests start
 * from PairedHost, which pairs the host and binds a cloud device id first.
 */
using DraviLin.Bridge.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Clock;

[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class TrustedClockTests
{
    /// <summary>
    /// A verified instant ahead of the system clock becomes the durable high-water mark: after a
    /// restart the trusted clock does not fall back to the system clock behind it.
    /// </summary>
    [Fact]
    public async Task VerifiedTimeAheadOfSystemClockHoldsAcrossRestart()
    {
        await using var host = PairedHost();
        // One hour ahead, so after the restart the trusted time can only reach this value if the
        // stored mark was kept; the system clock is behind it.
        var verified = DateTimeOffset.UtcNow.AddHours(1);
        var observed = await host.Services.GetRequiredService<IHybridEdgeBundleClockVerifiedTimeObserver>()
            .ObserveVerifiedUtcAsync(verified, CancellationToken.None);
        Assert.True(observed >= verified);

        // Services are resolved again after the restart, so the read goes through the restarted
        // host.
        await host.RestartAsync();
        var trusted = await host.Services.GetRequiredService<IHybridEdgeBundleClockHighWater>()
            .GetTrustedUtcNowAsync(CancellationToken.None);
        Assert.True(trusted >= verified);
    }

    /// <summary>A stored mark that cannot be read fails closed as an unavailable clock.</summary>
    [Fact]
    public async Task UnreadableHighWaterMarkMakesClockUnavailable()
    {
        await using var host = PairedHost();
        var clock = host.Services.GetRequiredService<IHybridEdgeBundleClockHighWater>();
        // The checkpoint writes a metadata row first. The update below asserts that exactly one
        // row changed, so it fails if no mark was stored.
        await clock.CheckpointTrustedUtcNowAsync(CancellationToken.None);
        await using (var connection = new SqliteConnection("Data Source=" + host.Configuration.GetLocalNodeDatabasePath()))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            // Overwrites the stored mark with text that does not parse as a time, going around the
            // clock's own writer.
            command.CommandText = "UPDATE local_node_metadata SET value = 'not-a-time' WHERE key = $key;";
            command.Parameters.AddWithValue("$key", HybridEdgeDurableBundleClockHighWater.MetadataKey);
            Assert.Equal(1, await command.ExecuteNonQueryAsync());
        }

        await host.RestartAsync();
        await Assert.ThrowsAsync<HybridEdgeBundleClockUnavailableException>(async () =>
            await host.Services.GetRequiredService<IHybridEdgeBundleClockHighWater>()
                .GetTrustedUtcNowAsync(CancellationToken.None));
    }

    private static BridgeTestHost PairedHost()
    {
        var host = BridgeTestHost.Start();
        // Pairs the host, captures the session evidence from its configuration, and binds a new
        // cloud device id to it. The bind must succeed or the test stops here.
        host.Pair("http://127.0.0.1:9/");
        var session = BridgeDeviceSessionEvidence.Capture(host.Configuration.GetConfiguration());
        Assert.True(host.Configuration.TryBindCloudDeviceIdIfSessionMatches(session, Guid.NewGuid()));
        return host;
    }
}

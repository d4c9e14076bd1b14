using DraviLin.Bridge.Services;
using DraviLin.Shared.HybridEdge;
using HybridEdgeDailyOrderNumberV1 = DraviLin.Edge.Contracts.Transport.HybridEdgeDailyOrderNumberV1;

namespace DraviLin.Tests.Bridge.Printing;

[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class LocalDailyOrderNumberTests
{
    /// <summary>
    /// Orders get local numbers in the journal transaction, once each; with the cloud's numbering
    /// on they show continued from the cloud's seed on its business date, restart at 1 on another
    /// date, and show nothing while numbering is off or before the cloud answered.
    /// </summary>
    [Fact]
    public async Task LocalNumbersContinueTheCloudSeedOnItsBusinessDateOnly()
    {
        await using var bridge = PrintingBridge.Start(LoopbackCloud.UnreachableUrl());
        // A fixed instant. Today is its date in the host's local zone, and that is the date given
        // to the seed below.
        var now = new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
        var today = DateOnly.FromDateTime(now.ToLocalTime().DateTime);
        var first = Guid.NewGuid().ToString("D");
        var second = Guid.NewGuid().ToString("D");
        await using var connection = await bridge.Get<LocalNodeDatabaseService>().OpenConnectionAsync();
        await using (var transaction = connection.BeginTransaction())
        {
            // The first order is allocated twice and keeps its number: the first order gets 1 and
            // the second gets 2.
            foreach (var order in new[] { first, second, first })
            {
                await HybridEdgeLocalOrderNumberService.AllocateAsync(
                    connection, transaction, PrintTestCommands.Context(bridge.NodeId, order), now, CancellationToken.None);
            }

            await transaction.CommitAsync();
        }

        Task<HybridEdgeLocalDailyOrderNumberV1.DisplayDaily?> ShowAsync(string order)
            => HybridEdgeLocalDailyOrderNumberV1.ReadOrderDisplayAsync(
                connection, null, PrintingBridge.BusinessId, bridge.NodeId, order, CancellationToken.None);
        Task<bool> StoreAsync(BridgeOrderNumberingReadV1 read)
            => HybridEdgeLocalDailyOrderNumberV1.StorePolicyAsync(
                connection, PrintingBridge.BusinessId, bridge.NodeId, read, now, CancellationToken.None);

        // Nothing shows before the cloud's numbering is stored.
        Assert.Null(await ShowAsync(first));
        Assert.True(await StoreAsync(new(BridgeOrderNumberingReadKindV1.On, BridgeOrderNumberingV1.On(today, 40, 0))));
        // Storing the same policy again reports false, and so does an absent read; the absent read
        // does not clear the stored policy.
        Assert.False(await StoreAsync(new(BridgeOrderNumberingReadKindV1.On, BridgeOrderNumberingV1.On(today, 40, 0))));
        Assert.False(await StoreAsync(BridgeOrderNumberingReadV1.Absent));
        // Seed 40 plus local number 1 shows as 41; the second order, 40 + 2, shows as 42.
        Assert.Equal(new("41", HybridEdgeDailyOrderNumberV1.FormatBusinessDate(today)), await ShowAsync(first));
        Assert.Equal("42", (await ShowAsync(second))?.Number);

        // A seed on another date is not continued, so local number 1 shows as it is.
        Assert.True(await StoreAsync(new(BridgeOrderNumberingReadKindV1.On, BridgeOrderNumberingV1.On(today.AddDays(-1), 40, 0))));
        Assert.Equal("1", (await ShowAsync(first))?.Number);

        // With numbering off, nothing shows.
        Assert.True(await StoreAsync(new(BridgeOrderNumberingReadKindV1.Off, BridgeOrderNumberingV1.Off(today, 0))));
        Assert.Null(await ShowAsync(first));
    }
}

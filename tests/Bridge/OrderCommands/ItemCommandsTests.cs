/*
 * Checks that a quantity change, a note and an options replacement, sent in turn on one freshly
 * created takeaway order, are each accepted; the order, floor and item helpers come from
 * OrderReadAndRepairTests through the static import.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using static DraviLin.Tests.Bridge.OrderCommands.OrderReadAndRepairTests;

namespace DraviLin.Tests.Bridge.OrderCommands;

/// <summary>
/// The item commands on an order this node created: quantity, note and options, each taken into
/// the journal once the Bridge holds the inputs and capability lease it fetched for the retry.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class ItemCommandsTests
{
    [Fact]
    public async Task AnItemsQuantityNoteAndOptionsAreChangedOnACreatedOrder()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var order = await CreateOrderAsync(node, terminal);
        // The floor copies are served before any command, since the first sends of
        // SendUntilLeaseHeldAsync have the Bridge fetch them.
        ServeEmptyFloors(node, terminal);
        var item = await FirstItemAsync(node, terminal, order);

        // The expected versions run 1, 2, 3 because each accepted command moves the order on by
        // one version.
        var quantity = await SendUntilLeaseHeldAsync(node, terminal, "order.item-quantity-updated", order,
            new { expectedOrderVersion = 1, items = new[] { new { orderItemSyncId = item, quantity = 3m } }, orderSyncId = order });
        var note = await SendUntilLeaseHeldAsync(node, terminal, "order.item-note-updated", order,
            new { expectedOrderVersion = 2, items = new[] { new { notes = "acılı", orderItemSyncId = item } }, orderSyncId = order });
        var options = await SendUntilLeaseHeldAsync(node, terminal, "order.item-options-replaced", order,
            new { expectedOrderVersion = 3, items = new[] { new { optionStableSyncIds = Array.Empty<string>(), orderItemSyncId = item } }, orderSyncId = order });

        // The body is the assertion message, so a refusal shows its reason and not only the
        // status.
        Assert.True(quantity.Status == HttpStatusCode.Accepted, quantity.Body.ToString());
        Assert.True(note.Status == HttpStatusCode.Accepted, note.Body.ToString());
        Assert.True(options.Status == HttpStatusCode.Accepted, options.Body.ToString());
    }
}

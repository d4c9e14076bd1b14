using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Shared.HybridEdge;
using DraviLin.Tests.Bridge.OrderCommands;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.PrintingJobs;

/// <summary>
/// The kitchen ticket of an item added to an order: written with the command, claimed by the print
/// worker and printed into the print sink, once the business prints kitchen orders automatically and
/// the cloud's policy has printer dispatch on.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class KitchenTicketTests
{
    [Fact]
    public async Task AnAddedItemsKitchenTicketIsPrintedIntoThePrintSinkByThePrintWorker()
    {
        var sink = Path.Combine(Path.GetTempPath(), "dravilin-sink-" + Guid.NewGuid().ToString("N"));
        var previousSink = Environment.GetEnvironmentVariable(BridgeRuntimeEnvironment.PrintSinkVariableName);
        Environment.SetEnvironmentVariable(BridgeRuntimeEnvironment.PrintSinkVariableName, sink);
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try
        {
            await using var node = await PairedLocalNode.StartAsync();
            var order = await OrderReadAndRepairTests.CreateOrderAsync(node, await node.LeaseAsync());
            // A second terminal, whose user's bundles the Bridge does not hold yet, adds to the order
            // in a business that prints kitchen orders automatically on its kitchen printer here.
            var terminal = await node.LeaseAsync("pos-terminal-2");
            Orders.OrderCreateTests.ServeOrderInputs(node, terminal);
            node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal, stockModule: true), terminal, null);
            OrderReadAndRepairTests.ServeEmptyFloors(node, terminal);
            node.Serve("pos-identity-settings-read-v1", PrintingSettings(terminal), terminal, null);
            node.Serve("pos-printer-settings-read-v1", PrinterSettings(terminal), terminal, null);
            EnablePrinterDispatch(node);

            // The first add may find the print settings not held: it is then taken without a ticket,
            // and the Bridge fetches them for the next one.
            var first = await AddItemAsync(node, terminal, order, expectedOrderVersion: 1);
            await Task.Delay(1000);
            var second = await AddItemAsync(node, terminal, order, expectedOrderVersion: 2);
            Assert.True(first.Status == HttpStatusCode.Accepted, first.Body.ToString());
            Assert.True(second.Status == HttpStatusCode.Accepted, second.Body.ToString());

            // The print worker, as the runtime starts it, claims the ticket and renders it: on Windows
            // the raster ticket reaches the print sink; where GDI+ is missing it renders no paper and
            // the job is set aside unsubmitted rather than printed blank.
            node.Services.GetRequiredService<HybridEdgeLocalOperationBoundPrintWorkerV1>().Start();
            var operation = second.Body.GetProperty("operationId").GetString();
            var job = default(JsonElement);
            string? state = null;
            for (var attempt = 0; attempt < 100 && state is null or "pending" or "executing"; attempt++)
            {
                await Task.Delay(100);
                var jobs = await node.SendAsync(HttpMethod.Get, "/local-node/printer-jobs?sourceOperationIds=" + operation, terminal);
                job = jobs.Body.GetProperty("jobs").EnumerateArray()
                    .SingleOrDefault(current => current.GetProperty("sourceOperationId").GetString() == operation);
                state = job.ValueKind == JsonValueKind.Object ? job.GetProperty("state").GetString() : null;
            }

            Assert.Equal(("KITCHEN", "Mutfak"), (job.GetProperty("jobType").GetString(), job.GetProperty("targetPrinterName").GetString()));
            var printed = Directory.Exists(sink) ? Directory.GetFiles(sink, "*.bin") : [];
            if (OperatingSystem.IsWindows())
            {
                var ticket = File.ReadAllBytes(Assert.Single(printed));
                Assert.Equal(new byte[] { 0x1B, 0x40 }, ticket[..2]);
                Assert.Equal("printed_waiting_cloud", state);
            }
            else
            {
                Assert.Empty(printed);
                Assert.Equal(("quarantined", "not_submitted"), (state, job.GetProperty("lastErrorCode").GetString()));
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable(BridgeRuntimeEnvironment.PrintSinkVariableName, previousSink);
            if (Directory.Exists(sink))
            {
                Directory.Delete(sink, recursive: true);
            }
        }
    }

    private static Task<(HttpStatusCode Status, JsonElement Body)> AddItemAsync(
        PairedLocalNode node, LocalNodeTerminal terminal, string order, long expectedOrderVersion)
        => OrderReadAndRepairTests.SendUntilLeaseHeldAsync(node, terminal, "order.item-added", order, new
        {
            expectedOrderVersion,
            items = new[]
            {
                new
                {
                    notes = (string?)null, optionStableSyncIds = Array.Empty<string>(), orderItemSyncId = Guid.NewGuid().ToString("D"),
                    productStableSyncId = PosBundlePayloads.ProductId, quantity = 1m, variantStableSyncId = (string?)null,
                },
            },
            orderSyncId = order,
        });

    /// <summary>Applies the cloud's next runtime policy, as a heartbeat does, with printer dispatch on.</summary>
    private static void EnablePrinterDispatch(PairedLocalNode node)
    {
        var current = node.Host.Configuration.GetConfiguration();
        var policy = HybridEdgeRuntimePolicyV1.Create(
            PairedLocalNode.PolicyRevision + 1, DateTimeOffset.UtcNow, PairedLocalNode.BusinessId, PairedLocalNode.CloudDeviceId,
            current.LocalNode.NodeId, current.DeviceSessionRevision, edgeCacheReadsEnabled: true, offlineWritesEnabled: true,
            DraviLin.Edge.Contracts.Transport.HybridEdgePosFullOfflineReleaseAdmissionV1.OfflineWriteCommandTypes,
            syncPushEnabled: false, printerDispatchEnabled: true, managedLanEnabled: false);
        Assert.True(node.Host.Configuration.TryApplyHybridEdgeRuntimePolicy(
            BridgeDeviceSessionEvidence.Capture(current), new BridgeHeartbeatResponseV1("ok", policy), out _));
    }

    /// <summary>The business settings of a restaurant that prints kitchen orders and their changes.</summary>
    private static object PrintingSettings(LocalNodeTerminal terminal)
    {
        var body = new
        {
            printerModuleEnabled = true, kitchenModuleEnabled = true, autoPrintKitchenOrders = true, printOrderModifications = true,
            printVoidedItems = true, autoPrintReceipts = false, receiptCopies = 1,
        };
        var responses = new[] { "", "/dto", "/wrapped" }
            .Select(suffix => new { requestKey = "GET /api/v1/business/settings" + suffix, status = 200, headers = new { }, body });
        return ReadModel(terminal, "pos-identity-settings-read-v1", new { name = "responses", data = (object)new { contractVersion = 1, responses } });
    }

    /// <summary>One kitchen printer on this Bridge, printing the menu's product.</summary>
    private static object PrinterSettings(LocalNodeTerminal terminal) => ReadModel(terminal, "pos-printer-settings-read-v1",
        new { name = "printerConfiguration", data = (object)new
        {
            routes = new[]
            {
                new
                {
                    routeKey = "kitchen-1", printerId = 1, targetPrinterName = "Mutfak", type = "KITCHEN", paperWidth = 80, isDefault = true,
                    isActive = true, deviceId = PairedLocalNode.CloudDeviceId, template = (object?)null,
                },
            },
            printerGroupAssignments = Array.Empty<object>(),
            productGroupMappings = Array.Empty<object>(),
            categoryGroupMappings = Array.Empty<object>(),
            productPrintPolicies = new[]
            {
                new
                {
                    productId = 1, productSyncId = PosBundlePayloads.ProductId, categoryId = 1, categorySyncId = PosBundlePayloads.CategoryId,
                    shouldPrint = true,
                },
            },
        } },
        new
        {
            name = "responses",
            data = (object)new
            {
                contractVersion = 1,
                responses = new[] { new { requestKey = "GET /api/v1/printers", status = 200, headers = new { }, body = new[] { new { name = "Mutfak" } } } },
            },
        });

    private static object ReadModel(LocalNodeTerminal terminal, string bundleType, params object[] resources) => new
    {
        contractVersion = 1,
        bundleType,
        scope = new
        {
            businessId = PairedLocalNode.BusinessId,
            branchId = (int?)null,
            userScopeSha256 = EdgeUserScopeV1.ComputeSha256(terminal.UserId),
            roleVersion = PairedLocalNode.RoleVersion,
        },
        capturedAtUtc = DateTime.UtcNow.AddSeconds(-5).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'"),
        resources,
    };
}

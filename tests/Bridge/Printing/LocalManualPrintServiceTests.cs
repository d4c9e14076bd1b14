using DraviLin.Bridge.EscPos;
using DraviLin.Bridge.Services;

namespace DraviLin.Tests.Bridge.Printing;

/// <summary>
/// Manual prints (a day report, an order's paper) choose among the printers Windows has installed
/// and draw with GDI+, so a new manual print runs on Windows only; what runs here is the recovery
/// of papers an earlier process stored, and the request checks in front of every print.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class LocalManualPrintServiceTests
{
    /// <summary>
    /// After a restart a paper still queued is sent to its printer and reported submitted, with its
    /// stored document blanked; one cut off while submitting is never resent but reported uncertain.
    /// </summary>
    [Fact]
    public async Task RestartSendsQueuedPapersAndSettlesInterruptedOnesUncertain()
    {
        await using var bridge = PrintingBridge.Start(LoopbackCloud.UnreachableUrl());
        var queued = Guid.NewGuid().ToString("D");
        var interrupted = Guid.NewGuid().ToString("D");
        var document = EscPosBuilder.BuildTestReceipt("Deniz Kafe", 80);
        await StoreAsync(bridge, queued, "queued", document);
        await StoreAsync(bridge, interrupted, "submitting", document);
        var service = bridge.Get<LocalManualPrintService>();
        var lease = Lease(bridge);

        await service.ResumeAsync();

        Assert.Equal(document, File.ReadAllBytes(Assert.Single(bridge.SinkPayloads())));
        Assert.Equal("submitted", (await service.ReadAsync(lease, queued)).State);
        Assert.Equal("uncertain", (await service.ReadAsync(lease, interrupted)).State);
        Assert.Equal("not_found", (await service.ReadAsync(lease, Guid.NewGuid().ToString("D"))).State);
        await using var connection = await bridge.Get<LocalNodeDatabaseService>().OpenConnectionAsync();
        await using var stored = connection.CreateCommand();
        stored.CommandText = "SELECT sum(length(document)) FROM local_manual_print_jobs";
        Assert.Equal(0L, await stored.ExecuteScalarAsync());
    }

    /// <summary>
    /// Malformed requests are refused before anything is read or printed, and a lease of another
    /// business cannot read this Bridge's prints.
    /// </summary>
    [Fact]
    public async Task MalformedRequestsAndForeignLeasesAreRefused()
    {
        await using var bridge = PrintingBridge.Start(LoopbackCloud.UnreachableUrl());
        var service = bridge.Get<LocalManualPrintService>();
        var lease = Lease(bridge);
        var order = Guid.NewGuid().ToString("D");
        var operation = Guid.NewGuid().ToString("D");
        var report = new LocalDayReportPrintRequest("2025-03-01", "GÜN SONU", [], [new("Satış", true, [new("Nakit", "100,00")], [])], []);

        foreach (var request in new LocalManualPrintRequest[]
        {
            new("not-a-guid", order, "RECEIPT"),
            new(operation, "not-a-guid", "KITCHEN"),
            new(operation, order, "DELIVERY"),
            new(operation, "day:2025-03-02", LocalManualPrintService.DayReportKind, DayReport: report),
        })
        {
            var refused = await Assert.ThrowsAsync<ArgumentException>(() => service.PrintAsync(lease, request, CancellationToken.None));
            Assert.Equal("manual_print_invalid", refused.Message);
        }

        var foreign = new LocalNodeDeviceLeaseValidationResult(true, "pos-device-1", null, null, null)
        {
            BusinessId = PrintingBridge.BusinessId + 1,
            NodeId = bridge.NodeId,
        };
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.ReadAsync(foreign, operation));
    }

    private static LocalNodeDeviceLeaseValidationResult Lease(PrintingBridge bridge)
        => new(true, "pos-device-1", null, null, null) { BusinessId = PrintingBridge.BusinessId, NodeId = bridge.NodeId };

    /// <summary>A request and its paper as an earlier process stored them.</summary>
    private static async Task StoreAsync(PrintingBridge bridge, string operation, string state, byte[] document)
    {
        await using var connection = await bridge.Get<LocalNodeDatabaseService>().OpenConnectionAsync();
        await using var insert = connection.CreateCommand();
        insert.CommandText = """
INSERT INTO local_manual_print_requests(business_id,node_id,operation_id,request_hash,order_sync_id,kind,created_at)
VALUES($b,$n,$o,'hash','day:2025-03-01','DAY_REPORT',$t);
INSERT INTO local_manual_print_jobs(business_id,node_id,operation_id,printer_name,document,state)
VALUES($b,$n,$o,'Kasa',$d,$s);
""";
        insert.Parameters.AddWithValue("$b", PrintingBridge.BusinessId);
        insert.Parameters.AddWithValue("$n", bridge.NodeId);
        insert.Parameters.AddWithValue("$o", operation);
        insert.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToString("O"));
        insert.Parameters.AddWithValue("$d", document);
        insert.Parameters.AddWithValue("$s", state);
        await insert.ExecuteNonQueryAsync();
    }
}

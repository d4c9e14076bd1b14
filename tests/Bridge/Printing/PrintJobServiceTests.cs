using System.Net;
using System.Text;
using DraviLin.Bridge.Services;

namespace DraviLin.Tests.Bridge.Printing;

[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class PrintJobServiceTests
{
    private const long JobId = 101;
    private static readonly Guid Lineage = Guid.Parse("0b9f6a52-7c1d-4e8a-9f3b-2d4c6e8a0b1c");

    /// <summary>
    /// A receipt the cloud hands out is printed once into the sink and reported printed; the
    /// journal keeps that, so after a restart the same job is only reported again, never reprinted.
    /// </summary>
    [Fact]
    public async Task PulledReceiptPrintsOnceAndARestartOnlyReportsItAgain()
    {
        object[] jobs = [];
        await using var cloud = LoopbackCloud.Start(request => request.Path == "/api/bridge/jobs/pull"
            ? (HttpStatusCode.OK, jobs)
            : (HttpStatusCode.OK, new { }));
        await using var bridge = PrintingBridge.Start(cloud.BaseUrl);
        jobs = [ReceiptJob(bridge.NodeId)];
        var service = bridge.Get<PrintJobService>();
        var completed = 0;
        service.JobCompleted += (_, _) => completed++;

        await service.PullJobsAsync();

        var printed = Encoding.GetEncoding(1254).GetString(File.ReadAllBytes(Assert.Single(bridge.SinkPayloads())));
        Assert.Contains("Adisyon No: 5001", printed);
        Assert.Contains("2x Çay", printed);
        Assert.EndsWith("\x1D\x56\x00", printed);
        Assert.Single(cloud.To($"/api/bridge/jobs/{JobId}/ack"));
        var result = Assert.Single(cloud.To($"/api/bridge/jobs/{JobId}/result")).Body;
        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Equal(Lineage, result.GetProperty("lineageReceiptId").GetGuid());
        Assert.Equal(1, completed);

        await bridge.Host.RestartAsync();
        await bridge.Get<PrintJobService>().PullJobsAsync();

        Assert.Single(bridge.SinkPayloads());
        Assert.Equal(2, cloud.To($"/api/bridge/jobs/{JobId}/result").Length);
    }

    /// <summary>
    /// A transport that fails without telling whether the paper came out leaves the job uncertain:
    /// no result goes to the cloud, the operator queue lists it, and after a restart with a working
    /// printer the same job is still not printed again.
    /// </summary>
    [Fact]
    public async Task FailedTransportIsRecordedUncertainAndNeverReprinted()
    {
        object[] jobs = [];
        await using var cloud = LoopbackCloud.Start(request => request.Path == "/api/bridge/jobs/pull"
            ? (HttpStatusCode.OK, jobs)
            : (HttpStatusCode.OK, new { }));
        var blocked = Path.Combine(Path.GetTempPath(), "dravilin-sink-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(blocked, "not a folder");
        await using var bridge = PrintingBridge.Start(cloud.BaseUrl, blocked);
        jobs = [ReceiptJob(bridge.NodeId)];
        var service = bridge.Get<PrintJobService>();
        string? failure = null;
        service.JobFailed += (_, e) => failure = e.ErrorMessage;

        await service.PullJobsAsync();

        Assert.Contains("uncertain", failure);
        Assert.Empty(cloud.To($"/api/bridge/jobs/{JobId}/result"));
        var queue = bridge.Get<HybridEdgeLocalOperationBoundPrintJobStoreV1>().CloudManualOperatorQueue!;
        var waiting = Assert.Single(queue.ListManualJobs(PrintingBridge.BusinessId, bridge.NodeId, 10));
        Assert.Equal(JobId, waiting.CloudJobId);
        Assert.Equal(Lineage, waiting.LineageReceiptId);

        File.Delete(blocked);
        await bridge.Host.RestartAsync();
        await bridge.Get<PrintJobService>().PullJobsAsync();

        Assert.Equal(2, cloud.To("/api/bridge/jobs/pull").Length);
        Assert.Empty(bridge.SinkPayloads());
        Assert.Empty(cloud.To($"/api/bridge/jobs/{JobId}/result"));
    }

    /// <summary>
    /// A rendered paper shows the order's daily number, with its record number under it, only on
    /// the daily number's own business day; another day's number is dropped for the order number.
    /// The audit facts kept for the document are the ones the shared ticket reader finds in it.
    /// </summary>
    [Fact]
    public async Task PaperShowsTheDailyNumberOnlyOnItsOwnBusinessDay()
    {
        await using var bridge = PrintingBridge.Start(LoopbackCloud.UnreachableUrl());
        var renderer = bridge.Get<PrintJobService>();
        var today = DateOnly.FromDateTime(renderer.TicketUtcNow().ToLocalTime()
            .AddMinutes(-HybridEdgeLocalDailyOrderNumberV1.KnownCutoffMinutes).DateTime);
        string Payload(DateOnly businessDate) => $$"""
            {"orderId":5001,"dailyOrderNumber":"17","dailyBusinessDate":"{{businessDate:yyyy-MM-dd}}","orderSyncId":"order-1",
             "items":[{"name":"Çay","qty":1,"unitPrice":20}],"totals":{"total":20,"discount":0,"final":20},
             "template":{"ForceRaster":false,"PaperWidth":80} }
            """;

        var current = renderer.RenderManualDocument("RECEIPT", Payload(today));
        var stale = renderer.RenderManualDocument("RECEIPT", Payload(today.AddDays(-1)));

        var currentText = Encoding.GetEncoding(1254).GetString(current);
        Assert.Contains("Adisyon No: 17\n", currentText);
        Assert.Contains("Kayıt No: 5001\n", currentText);
        var staleText = Encoding.GetEncoding(1254).GetString(stale);
        Assert.Contains("Adisyon No: 5001\n", staleText);
        Assert.DoesNotContain("Kayıt No", staleText);
        var facts = PrintJobService.RenderFactsOf(current);
        Assert.Equal(("legacy", 80, "17", "order-1"), (facts?.Layout, facts?.PaperWidthMm, facts?.OrderNumber, facts?.OrderSyncId));
        Assert.Equal("5001", PrintJobService.RenderFactsOf(stale)?.OrderNumber);
    }

    /// <summary>
    /// An item's extra charge is printed under it and counted in its line total also when its note
    /// is blank.
    /// </summary>
    [Fact]
    public async Task ExtraChargeOfAnItemWithABlankNoteIsPrintedAndCounted()
    {
        await using var bridge = PrintingBridge.Start(LoopbackCloud.UnreachableUrl());
        var receipt = bridge.Get<PrintJobService>().RenderManualDocument("RECEIPT", """
            {"orderId":5001,"items":[{"name":"Çay","qty":2,"unitPrice":20,"notes":" ","extraCharge":1.5}],
             "totals":{"total":43,"discount":0,"final":43},"template":{"ForceRaster":false,"PaperWidth":80} }
            """);

        var text = Encoding.GetEncoding(1254).GetString(receipt);
        var lineTotal = $"{43m:0.00}";
        Assert.Contains("2x Çay" + new string(' ', 42 - 6 - lineTotal.Length) + lineTotal + "\n", text);
        Assert.Contains($"\n   (+{1.5m:F2} ", text);
    }

    private static object ReceiptJob(string nodeId) => new
    {
        id = JobId,
        jobType = "RECEIPT",
        kind = "RECEIPT",
        targetPrinterId = 7,
        targetPrinterName = "Kasa",
        lineageReceiptId = Lineage,
        bridgeDeviceId = PrintingBridge.DeviceId,
        nodeId,
        sourceOperationId = $"print-job:{PrintingBridge.BusinessId}:{JobId}",
        businessId = PrintingBridge.BusinessId,
        payload = new
        {
            orderId = 5001,
            items = new[] { new { name = "Çay", qty = 2, unitPrice = 20m } },
            totals = new { total = 40m, discount = 0m, final = 40m },
            payments = new[] { new { amount = 40m, method = "Nakit" } },
            // The text receipt: the raster one draws with GDI+, which only Windows has.
            template = new { ForceRaster = false },
        },
    };
}

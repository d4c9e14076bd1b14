/*
 * Leases three terminals on one fresh node with different printer permissions. It sends list and
 * disposition requests to the printer-jobs route and then checks the status each one gets. No
 * print job exists, so the list is empty, and a well-formed disposition for job 7 meets a conflict
 * instead of success. The test also checks two refusals: a disposition from a terminal without the
 * right permission, and a list request from one with neither printer permission.
 */
using System.Net;
using System.Net.Http;

namespace DraviLin.Tests.Bridge.PrintingJobs;

/// <summary>
/// The operator's printer-jobs screen through /local-node/printer-jobs: the node's print jobs and
/// the dispositions an operator may give them.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class PrinterJobsRouteTests
{
    private const string PrinterJobsPath = "/local-node/printer-jobs";

    [Fact]
    public async Task OperatorListsTheNodesJobsAndASettlementOfPaperThatIsNotUncertainIsRefused()
    {
        await using var node = await PairedLocalNode.StartAsync();
        // TriggerReceipts is the permission under which dispositions are sent; ViewStatus only
        // reads; CanViewDelivery carries neither printer permission.
        var operatorTerminal = await node.LeaseAsync("pos-terminal-1", null, "Permissions.Printers.TriggerReceipts");
        var viewer = await node.LeaseAsync("pos-terminal-2", null, "Permissions.Printers.ViewStatus");
        var waiter = await node.LeaseAsync("pos-terminal-3", null, "CanViewDelivery");

        var list = await node.SendAsync(HttpMethod.Get, PrinterJobsPath + "?limit=10", viewer);
        var viewerDisposition = await node.SendAsync(
            HttpMethod.Post, PrinterJobsPath + "/7/disposition", viewer, new { disposition = "printed", queueSource = "local" });
        var waiterList = await node.SendAsync(HttpMethod.Get, PrinterJobsPath, waiter);
        // "burned" is not a disposition the route takes, so the request is answered 400.
        var malformed = await node.SendAsync(
            HttpMethod.Post, PrinterJobsPath + "/7/disposition", operatorTerminal, new { disposition = "burned", queueSource = "local" });
        // Well-formed and permitted, but job 7 doesn't exist on a fresh node, so it is answered
        // 409 with printer_job_not_eligible.
        var unknownJob = await node.SendAsync(
            HttpMethod.Post, PrinterJobsPath + "/7/disposition", operatorTerminal, new { disposition = "printed", queueSource = "local" });

        Assert.Equal(HttpStatusCode.OK, list.Status);
        Assert.Empty(list.Body.GetProperty("jobs").EnumerateArray());
        // Reading is allowed with ViewStatus; settling needs TriggerReceipts, and a waiter gets neither.
        Assert.Equal(HttpStatusCode.Forbidden, viewerDisposition.Status);
        Assert.Equal(HttpStatusCode.Forbidden, waiterList.Status);
        Assert.Equal(HttpStatusCode.BadRequest, malformed.Status);
        Assert.Equal(HttpStatusCode.Conflict, unknownJob.Status);
        Assert.Equal("printer_job_not_eligible", unknownJob.Body.GetProperty("message").GetString());
    }
}

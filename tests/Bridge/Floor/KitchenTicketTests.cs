/*
 * Tests how a terminal presses a kitchen ticket again through the manual-print route. The
 * constructor points the print-sink variable at a fresh temp folder. HoldAsync writes a request
 * row and a queued job row straight into the node's database, so the route finds a held ticket.
 * Each test then posts and reads through a leased terminal and checks the status, the body and the
 * files in the sink. Dispose restores the variable and deletes the folder.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using DraviLin.Bridge.EscPos;
using DraviLin.Bridge.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Floor;

/// <summary>
/// A terminal's kitchen ticket through /local-node/manual-print. A new ticket is drawn with GDI+
/// for the printers Windows has installed, so only tickets the node already holds print here: a
/// terminal pressing again sends the held paper to its printer (the file print sink).
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class KitchenTicketTests : IDisposable
{
    private const string ManualPrintPath = "/local-node/manual-print";
    /// <summary>
    /// A new folder per test instance, so one test's files never reach another test's Single check.
    /// </summary>
    private readonly string _sink = Path.Combine(Path.GetTempPath(), "dravilin-sink-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured when the field is initialised, before the constructor overwrites the variable, so
    /// Dispose can put it back.
    /// </summary>
    private readonly string? _previousSink = Environment.GetEnvironmentVariable(BridgeRuntimeEnvironment.PrintSinkVariableName);

    public KitchenTicketTests()
    {
        // Set before either test starts its node.
        Environment.SetEnvironmentVariable(BridgeRuntimeEnvironment.PrintSinkVariableName, _sink);
        // The code pages the core runtime registers at start, for the paper's Turkish text.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    [Fact]
    public async Task A_kitchen_ticket_pressed_again_goes_to_the_kitchen_printer_and_reads_back_submitted()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        // Fresh ids for operation and order; the kind must match the 'KITCHEN' literal HoldAsync
        // inserts.
        var ticket = new LocalManualPrintRequest(Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), "KITCHEN");
        var paper = EscPosBuilder.BuildTestReceipt("Mutfak", 80);
        // The ticket is held before the press, so the press finds a stored request and a queued
        // job.
        await HoldAsync(node, ticket, paper);

        // The body carries the same three values as the ticket whose hash HoldAsync stored, so the
        // press counts as the same request.
        var pressed = await node.SendAsync(HttpMethod.Post, ManualPrintPath, terminal,
            new { operationId = ticket.OperationId, orderSyncId = ticket.OrderSyncId, kind = "KITCHEN" });
        var read = await node.SendAsync(HttpMethod.Get, ManualPrintPath + "?operationId=" + ticket.OperationId, terminal);

        Assert.Equal(HttpStatusCode.OK, pressed.Status);
        Assert.Equal("submitted", pressed.Body.GetProperty("state").GetString());
        Assert.Equal(1, pressed.Body.GetProperty("jobCount").GetInt32());
        // Exactly one .bin file, byte for byte the held paper, so the stored document reaches the
        // sink unchanged.
        Assert.Equal(paper, File.ReadAllBytes(Assert.Single(Directory.GetFiles(_sink, "*.bin"))));
        Assert.Equal("submitted", read.Body.GetProperty("state").GetString());
    }

    [Fact]
    public async Task Manual_print_refuses_bad_bodies_another_paper_under_a_used_operation_and_orders_the_node_does_not_hold()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var ticket = new LocalManualPrintRequest(Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), "KITCHEN");
        await HoldAsync(node, ticket, EscPosBuilder.BuildTestReceipt("Mutfak", 80));

        // Truncated JSON that cannot be parsed.
        var malformed = await node.SendAsync(HttpMethod.Post, ManualPrintPath, terminal, "{\"operationId\":");
        // The used operation id paired with a new order id yields an identity conflict.
        var otherOrder = await node.SendAsync(HttpMethod.Post, ManualPrintPath, terminal,
            new { operationId = ticket.OperationId, orderSyncId = Guid.NewGuid().ToString("D"), kind = "KITCHEN" });
        // Both ids are new, so the node holds no such order.
        var unknownOrder = await node.SendAsync(HttpMethod.Post, ManualPrintPath, terminal,
            new { operationId = Guid.NewGuid().ToString("D"), orderSyncId = Guid.NewGuid().ToString("D"), kind = "KITCHEN" });
        // No terminal lease is sent, so the read is refused as unauthorised.
        var anonymous = await node.SendAsync(HttpMethod.Get, ManualPrintPath + "?operationId=" + ticket.OperationId, null);

        Assert.Equal(HttpStatusCode.BadRequest, malformed.Status);
        Assert.Equal("manual_print_invalid", malformed.Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.Conflict, otherOrder.Status);
        Assert.Equal("manual_print_identity_conflict", otherOrder.Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.Conflict, unknownOrder.Status);
        Assert.Equal("manual_print_order_unavailable", unknownOrder.Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.Status);
        // Passes when the folder was never made or is empty: none of these requests printed, and
        // the held ticket was never pressed.
        Assert.False(Directory.Exists(_sink) && Directory.GetFiles(_sink).Length > 0);
    }

    public void Dispose()
    {
        // A null previous value removes the variable again.
        Environment.SetEnvironmentVariable(BridgeRuntimeEnvironment.PrintSinkVariableName, _previousSink);
        if (Directory.Exists(_sink))
        {
            Directory.Delete(_sink, recursive: true);
        }
    }

    /// <summary>The ticket and its paper as the node stored them when the terminal first pressed it.</summary>
    private static async Task HoldAsync(PairedLocalNode node, LocalManualPrintRequest ticket, byte[] paper)
    {
        await using var connection = await node.Services.GetRequiredService<LocalNodeDatabaseService>().OpenConnectionAsync();
        await using var insert = connection.CreateCommand();
        // The request row and its job row share business, node and operation ids; the job waits as
        // 'queued' for the 'Mutfak' printer.
        insert.CommandText = """
INSERT INTO local_manual_print_requests(business_id,node_id,operation_id,request_hash,order_sync_id,kind,created_at)
VALUES($b,$n,$o,$h,$s,'KITCHEN',$t);
INSERT INTO local_manual_print_jobs(business_id,node_id,operation_id,printer_name,document,state)
VALUES($b,$n,$o,'Mutfak',$d,'queued');
""";
        insert.Parameters.AddWithValue("$b", PairedLocalNode.BusinessId);
        insert.Parameters.AddWithValue("$n", node.Host.Configuration.GetConfiguration().LocalNode.NodeId!);
        insert.Parameters.AddWithValue("$o", ticket.OperationId);
        // The service's own hash of the request, so a later press of the same ticket matches the
        // stored row.
        insert.Parameters.AddWithValue("$h", LocalManualPrintService.RequestHash(ticket));
        insert.Parameters.AddWithValue("$s", ticket.OrderSyncId);
        // Round-trip "O" format, in UTC.
        insert.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToString("O"));
        insert.Parameters.AddWithValue("$d", paper);
        await insert.ExecuteNonQueryAsync();
    }
}

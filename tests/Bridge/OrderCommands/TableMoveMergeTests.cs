/*
 * Runs table move, table merge and line move commands through the Bridge end to end. Each test
 * starts a node with TableCommandsTests.StartAsync and leases a terminal, serves a bootstrap
 * bundle and a signed pos-floor-v3 whose tables name their seated orders, takes writer authority,
 * then sends one command through TerminalCommands.SendUntilAnsweredAsync. The private ServeFloor
 * overloads build that floor and return its canonical SHA-256, which every command payload names
 * as expectedFloorSha256. Each outcome is read from the HTTP status (202 accepted, 409 refused)
 * and the body's reason string.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Tests.Bridge.OrderCommands;

/// <summary>
/// A dine-in order that sits on a table of the signed floor (pos-floor-v3 names it as the table's
/// occupant) is moved to a free table, or merged into the order on another table, through
/// POST /local-node/operations.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class TableMoveMergeTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test case, so every theory row gets its own
    /// source table, target table and order ids.
    /// </summary>
    private readonly string _source = Guid.NewGuid().ToString("D");
    private readonly string _target = Guid.NewGuid().ToString("D");
    private readonly string _order = Guid.NewGuid().ToString("D");

    /// <summary>
    /// Both rows use the same floor; only the bootstrap's allowDineIn differs, so the outcome
    /// depends on that policy alone.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AnOrderOnATableIsMovedToAFreeTable_OrRefusedByTheKernelWhereThePolicyHasNoDineIn(bool dineIn)
    {
        // This start adds the cloud route that issues capability leases under "/order-table".
        // PairedLocalNode answers any unmatched path with 404, so without this route the table
        // command's lease could not be fetched.
        await using var node = await TableCommandsTests.StartAsync();
        var terminal = await node.LeaseAsync();
        // The bootstrap is parsed into a mutable JsonNode so that only business.allowDineIn is
        // overwritten; every other field stays as PosBundlePayloads builds it.
        var bootstrap = JsonNode.Parse(PosBundlePayloads.Bootstrap(terminal).GetRawText())!;
        bootstrap["business"]!["allowDineIn"] = dineIn;
        // A null snapshot version makes Serve derive the version from the serialized payload, so
        // the two rows' bootstraps also get different versions.
        node.Serve("pos-bootstrap-v1", JsonSerializer.SerializeToElement(bootstrap), terminal, null);
        // The short overload seats each order at version 1 with one fresh line id. Here the source
        // table is Occupied by _order and the target is Free with no occupant, matching the
        // expected versions of 1 in the payload below.
        var floor = ServeFloor(node, terminal, [(_order, _source)], [],
            new PosFloorTableV3(_source, null, "Masa 1", 4, 1, true, false, "Occupied", 1, _order, 1),
            new PosFloorTableV3(_target, null, "Masa 2", 4, 2, true, false, "Free", 1, null, null));
        // The Bridge must hold writer authority before the send. Until a capability lease arrives,
        // answers are 503 or 422, and SendUntilAnsweredAsync keeps resending on those.
        await node.HoldWriterAuthorityAsync();

        // The envelope's aggregate is the order at expected version 1, the version the floor gives
        // it. The source and target occupancy versions are also 1, as served.
        var moved = await TerminalCommands.SendUntilAnsweredAsync(node, terminal, "order.table-move-requested", "order", _order, 1, new
        {
            expectedFloorSha256 = floor, expectedOrderVersion = 1, expectedSourceTableOccupancyVersion = 1,
            expectedTargetTableOccupancyVersion = 1, orderSyncId = _order, sourceTableSyncId = _source, targetTableSyncId = _target,
        });

        // With dine-in allowed the move is taken in (202). Returning here keeps the refusal
        // asserts for the other row only.
        if (dineIn)
        {
            Assert.True(moved.Status == HttpStatusCode.Accepted, moved.Body.ToString());
            return;
        }

        // A 409 ends the retry loop on its first answer, because SendUntilAnsweredAsync resends
        // only on 503 and 422.
        Assert.True(moved.Status == HttpStatusCode.Conflict, moved.Body.ToString());
        Assert.Equal("edge_pos_table_move_kernel_rejected", moved.Body.GetProperty("reason").GetString());
    }

    /// <summary>
    /// This mirrors the move theory, but both tables are occupied and the source order is merged
    /// into the target's order.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AnOrderIsMergedIntoTheOrderOnAnotherTable_OrRefusedByTheKernelWhereThePolicyHasNoDineIn(bool dineIn)
    {
        // The second order exists only in this test; it sits on the target table.
        var second = Guid.NewGuid().ToString("D");
        await using var node = await TableCommandsTests.StartAsync();
        var terminal = await node.LeaseAsync();
        var bootstrap = JsonNode.Parse(PosBundlePayloads.Bootstrap(terminal).GetRawText())!;
        bootstrap["business"]!["allowDineIn"] = dineIn;
        node.Serve("pos-bootstrap-v1", JsonSerializer.SerializeToElement(bootstrap), terminal, null);
        // Each table is Occupied by its own order at version 1. No customer contacts are served
        // here, unlike the customer test below.
        var floor = ServeFloor(node, terminal, [(_order, _source), (second, _target)], [],
            new PosFloorTableV3(_source, null, "Masa 1", 4, 1, true, false, "Occupied", 1, _order, 1),
            new PosFloorTableV3(_target, null, "Masa 2", 4, 2, true, false, "Occupied", 1, second, 1));
        await node.HoldWriterAuthorityAsync();

        // The command is addressed to the source order. Its payload names both orders and both
        // tables, each at the version 1 the floor holds.
        var merged = await TerminalCommands.SendUntilAnsweredAsync(node, terminal, "order.table-merge-requested", "order", _order, 1, new
        {
            expectedFloorSha256 = floor, expectedSourceOrderVersion = 1, expectedSourceTableOccupancyVersion = 1,
            expectedTargetOrderVersion = 1, expectedTargetTableOccupancyVersion = 1, sourceOrderSyncId = _order,
            sourceTableSyncId = _source, targetOrderSyncId = second, targetTableSyncId = _target,
        });

        // Merging is allowed when the bootstrap permits dine-in.
        if (dineIn)
        {
            Assert.True(merged.Status == HttpStatusCode.Accepted, merged.Body.ToString());
            return;
        }

        // A rule of the kernel refuses it (409): no journal outage to retry.
        Assert.True(merged.Status == HttpStatusCode.Conflict, merged.Body.ToString());
        // The merge has its own refusal reason, distinct from the move's.
        Assert.Equal("edge_pos_table_merge_kernel_rejected", merged.Body.GetProperty("reason").GetString());
    }

    /// <summary>
    /// Here the bootstrap is served unchanged; the only difference between the two orders is that
    /// one has a customer on the floor.
    /// </summary>
    [Fact]
    public async Task AnOrderTheSignedFloorGivesNoCustomerIsNotMergedIntoTheOrderOfACustomer()
    {
        // This is the target order, which gets the floor's single customer contact below.
        var second = Guid.NewGuid().ToString("D");
        await using var node = await TableCommandsTests.StartAsync();
        var terminal = await node.LeaseAsync();
        // The bootstrap is served as PosBundlePayloads builds it, with allowDineIn left untouched.
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal), terminal, null);
        // Only the target order has a customer contact on the floor: the source order is anonymous.
        var floor = ServeFloor(node, terminal, [(_order, _source), (second, _target)],
            [new PosFloorCustomerContactV1(second, Guid.NewGuid().ToString("D"), null, null, null, null, null, null, null, null, null, null)],
            new PosFloorTableV3(_source, null, "Masa 1", 4, 1, true, false, "Occupied", 1, _order, 1),
            new PosFloorTableV3(_target, null, "Masa 2", 4, 2, true, false, "Occupied", 1, second, 1));
        // Writer authority is acquired only after both floor bundles are served.
        await node.HoldWriterAuthorityAsync();

        // The payload is identical to the accepted merge in the theory above, so the refusal can
        // only come from the floor's contacts.
        var merged = await TerminalCommands.SendUntilAnsweredAsync(node, terminal, "order.table-merge-requested", "order", _order, 1, new
        {
            expectedFloorSha256 = floor, expectedSourceOrderVersion = 1, expectedSourceTableOccupancyVersion = 1,
            expectedTargetOrderVersion = 1, expectedTargetTableOccupancyVersion = 1, sourceOrderSyncId = _order,
            sourceTableSyncId = _source, targetOrderSyncId = second, targetTableSyncId = _target,
        });

        // This refusal is a 409 with a customer reason, not the kernel's dine-in reason.
        Assert.True(merged.Status == HttpStatusCode.Conflict, merged.Body.ToString());
        Assert.Equal("edge_pos_table_merge_customer_mismatch", merged.Body.GetProperty("reason").GetString());
    }

    /// <summary>
    /// The non-stale row runs first; both rows share one floor shape in which the source order is
    /// at version 2.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ALineIsMovedToTheOrderOnAnotherTable_OrRefusedWhereTheSourceOrderChangedSinceTheTerminalReadIt(bool stale)
    {
        // This is the target order, seated at version 1 with one line of its own.
        var second = Guid.NewGuid().ToString("D");
        // This is the line being moved; it is the second of the source order's two lines.
        var line = Guid.NewGuid().ToString("D");
        await using var node = await TableCommandsTests.StartAsync();
        var terminal = await node.LeaseAsync();
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal), terminal, null);
        // Another device already changed the source order: the signed floor holds it at version 2,
        // with two lines, one of which the terminal moves to the order on the other table.
        var floor = ServeFloor(node, terminal,
            [(_order, _source, 2, [Guid.NewGuid().ToString("D"), line]), (second, _target, 1, [Guid.NewGuid().ToString("D")])], [],
            new PosFloorTableV3(_source, null, "Masa 1", 4, 1, true, false, "Occupied", 1, _order, 2),
            new PosFloorTableV3(_target, null, "Masa 2", 4, 2, true, false, "Occupied", 1, second, 1));
        await node.HoldWriterAuthorityAsync();
        // For example, when stale the terminal claims version 1 while the floor holds 2; otherwise
        // it claims 2. The same value goes into the envelope's expected version and into
        // expectedSourceOrderVersion.
        var seen = stale ? 1 : 2;

        // Only one of the source order's two lines is named in items, so the source order is not
        // emptied by the move.
        var moved = await TerminalCommands.SendUntilAnsweredAsync(node, terminal, "order.items-moved", "order", _order, seen, new
        {
            expectedFloorSha256 = floor, expectedSourceOrderVersion = seen, expectedSourceTableOccupancyVersion = 1,
            expectedTargetOrderVersion = 1, expectedTargetTableOccupancyVersion = 1, items = new[] { new { orderItemSyncId = line } },
            sourceOrderSyncId = _order, sourceTableSyncId = _source, targetOrderSyncId = second, targetTableSyncId = _target,
        });

        // When the versions agree, the line move is accepted.
        if (!stale)
        {
            // Returning here keeps the stale asserts for the other row only.
            Assert.True(moved.Status == HttpStatusCode.Accepted, moved.Body.ToString());
            return;
        }

        // The terminal read the order at version 1: the move is refused (409), not made on version 2.
        Assert.True(moved.Status == HttpStatusCode.Conflict, moved.Body.ToString());
        // The reason is a prefix for the item move rejection followed by the specific cause after
        // a colon.
        Assert.Equal("edge_pos_order_item_move_rejected:item_move_order_changed", moved.Body.GetProperty("reason").GetString());
    }

    /// <summary>
    /// Serves the table floor (pos-floor-v3) with these tables and an open dine-in order of one
    /// test product on each seated table (its summary on the board and its details), new while the
    /// signed policy has no kitchen; the floor's SHA-256, which a table command names.
    /// </summary>
    private static string ServeFloor(
        PairedLocalNode node, LocalNodeTerminal terminal, (string Order, string Table)[] seated, PosFloorCustomerContactV1[] contacts,
        params PosFloorTableV3[] tables) =>
        ServeFloor(node, terminal, [.. seated.Select(seat => (seat.Order, seat.Table, 1, new[] { Guid.NewGuid().ToString("D") }))],
            contacts, tables);

    /// <summary>
    /// The same floor with each seated order at its version and with one line of the test product
    /// under each of the line ids given; the totals carry the signed policy's 10 % included tax.
    /// </summary>
    private static string ServeFloor(
        PairedLocalNode node, LocalNodeTerminal terminal, (string Order, string Table, int Version, string[] Lines)[] seated,
        PosFloorCustomerContactV1[] contacts, params PosFloorTableV3[] tables)
    {
        // Every line is one unit at this price, so an order with n lines totals price × n.
        const decimal price = PosBundlePayloads.ProductPrice;
        // Tax returns the tax included at 10 % in price × lines (the third argument marks the
        // price as tax-inclusive). For example, two lines take the tax out of 2 × price.
        decimal Tax(int lines) => DraviLin.PosKernel.PosOrderTaxCalculator.Calculate(price * lines, 10m, true).TaxAmount;
        // A single fixed opening time is shared by every summary, order detail and line.
        var opened = new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);
        // The floor's scope binds it to the business, the hash of the terminal's user and the role
        // version, as the signed bundle is bound.
        var scope = new PosFloorScopeV1(PairedLocalNode.BusinessId, null, EdgeUserScopeV1.ComputeSha256(terminal.UserId), PairedLocalNode.RoleVersion);
        // Each seated order gets a board summary as a New DineIn order. Its amounts are derived
        // from the number of lines, and it carries seat.Version, so the board, the details and the
        // table's occupant version can agree.
        var summaries = seated.Select(seat => new PosFloorOpenOrderSummaryV1(
            seat.Order, seat.Table, "1", "DineIn", "New", price * seat.Lines.Length, 0m, Tax(seat.Lines.Length), price * seat.Lines.Length, 0m,
            price * seat.Lines.Length, 0m, 0m, seat.Version, opened, null, false, false, false));
        // The detail copy carries the same amounts and version in TRY. Each given line id becomes
        // one Pending item of quantity 1 at the price.
        var details = seated.Select(seat => new PosFloorOpenOrderV2(
            seat.Order, seat.Table, "1", "DineIn", "New", "TRY", price * seat.Lines.Length, 0m, Tax(seat.Lines.Length), price * seat.Lines.Length, 0m,
            price * seat.Lines.Length, 0m, 0m, false, seat.Version, new string('d', 64), "", opened, null, false, false, 0m, 0m,
            [.. seat.Lines.Select(line => new PosFloorOrderItemV2(line, PosBundlePayloads.ProductId, null!, null!, "Adana kebap", price, 1m, 0m, 0m,
                price, 0m, "Pending", "Pending", false, 1, "", opened, [], new PosFloorStockReversalProofV1("none", [])))], [], [], [],
            new PosFloorDeliveryOperationalV1(null!, null!, null!, false, false, null!)));
        // The v3 payload holds the tables and summaries on the board, the order details, the given
        // contacts and an empty courier roster.
        var floor = JsonSerializer.SerializeToElement(new PosFloorPayloadV3(scope,
            PosBundleSectionV1<PosFloorBoardV3>.Available(new PosFloorBoardV3([], [.. tables], [.. summaries])),
            PosBundleSectionV1<PosFloorOrderDetailsV2>.Available(new PosFloorOrderDetailsV2([.. details])),
            PosBundleSectionV1<PosFloorCustomerContactsV1>.Available(new PosFloorCustomerContactsV1([.. contacts])),
            PosBundleSectionV1<PosFloorCourierRosterV1>.Available(new PosFloorCourierRosterV1([]))), JsonSerializerOptions.Web);
        // This is served with Serve's default snapshot version "1".
        node.Serve("pos-floor-v3", floor, terminal, null);
        // The element is re-serialized and canonicalized before hashing, so the hash depends on
        // the JSON content rather than on property order or whitespace.
        return CanonicalJsonV1.ComputeSha256Hex(CanonicalJsonV1.CanonicalizeToUtf8(JsonSerializer.SerializeToUtf8Bytes(floor)));
    }
}

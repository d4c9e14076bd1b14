/*
 * Drives the Bridge's local cash endpoints end to end through a PairedLocalNode. Most tests start
 * a node, turn on simple trust for its device session, lease a terminal, and then send open,
 * movement and close requests through the Open, Move and Close helpers. They then read the
 * register back from the state path, checking the open shift, closed shifts and pendingSyncCount.
 * Each helper makes a fresh operation id unless the test passes one, and passing one is how the
 * retry test replays an operation. AssertRefused checks a refusal by its HTTP status and its error
 * code together.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;

namespace DraviLin.Tests.Bridge.Cash;

/// <summary>
/// The register's cash shift through the local-node API of a simple-trust Bridge: a terminal opens
/// a shift, records cash movements and closes it, each read back through the cash state.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class CashShiftTests
{
    private const string StatePath = "/local-node/cash/state";
    private const string OpenPath = "/local-node/cash/shift/open";
    private const string MovementPath = "/local-node/cash/movements";
    private const string ClosePath = "/local-node/cash/shift/close";

    /// <summary>
    /// Checks that an opened shift belongs to this Bridge: the register id read back is the paired
    /// cloud device id, and the opener is the leased terminal's user.
    /// </summary>
    [Fact]
    public async Task Open_shift_is_read_back_as_the_open_shift_of_this_register()
    {
        await using var node = await StartSimpleTrustAsync();
        var terminal = await node.LeaseAsync();

        // With no movements yet, an opening amount of 100 is also the expected closing amount read
        // back below.
        var opened = await Open(node, terminal, 100m);
        var state = await node.SendAsync(HttpMethod.Get, StatePath, terminal);

        Assert.Equal(HttpStatusCode.OK, opened.Status);
        var open = state.Body.GetProperty("openShift");
        Assert.Equal(opened.Body.GetProperty("shift").GetProperty("shiftSyncId").GetString(), open.GetProperty("shiftSyncId").GetString());
        Assert.Equal(PairedLocalNode.CloudDeviceId.ToString("D"), open.GetProperty("registerSyncId").GetString());
        Assert.Equal(terminal.UserId.ToString("D"), open.GetProperty("openedByUserId").GetString());
        Assert.Equal(100m, open.GetProperty("expectedClosingAmount").GetDecimal());
        // The open waits in the outbox for the cloud.
        Assert.Equal(1, state.Body.GetProperty("pendingSyncCount").GetInt32());
    }

    /// <summary>
    /// Worked numbers: open 100, then CashIn 25, gives an expected closing amount of 125. There are
    /// two pending sync entries, one for the open and one for the movement.
    /// </summary>
    [Fact]
    public async Task Cash_movement_is_recorded_on_the_open_shift_and_moves_the_expected_amount()
    {
        await using var node = await StartSimpleTrustAsync();
        var terminal = await node.LeaseAsync();
        await Open(node, terminal, 100m);

        var moved = await Move(node, terminal, "CashIn", 25m);
        var state = await node.SendAsync(HttpMethod.Get, StatePath, terminal);

        Assert.Equal(HttpStatusCode.OK, moved.Status);
        var open = state.Body.GetProperty("openShift");
        Assert.Equal(125m, open.GetProperty("expectedClosingAmount").GetDecimal());
        var movement = Assert.Single(open.GetProperty("movements").EnumerateArray());
        // The description "Kasa" is the fixed text the Move helper always sends.
        Assert.Equal(("CashIn", 25m, "Kasa"), (movement.GetProperty("movementType").GetString(),
            movement.GetProperty("signedAmount").GetDecimal(), movement.GetProperty("description").GetString()));
        Assert.Equal(2, state.Body.GetProperty("pendingSyncCount").GetInt32());
    }

    /// <summary>
    /// Worked numbers: open 100, then CashOut 30, gives an expected closing amount of 70. Closing
    /// with a counted 65 keeps both values side by side, so the shortfall of 5 does not change the
    /// expected amount.
    /// </summary>
    [Fact]
    public async Task Closed_shift_leaves_the_register_without_an_open_shift_and_keeps_the_count()
    {
        await using var node = await StartSimpleTrustAsync();
        var terminal = await node.LeaseAsync();
        await Open(node, terminal, 100m);
        await Move(node, terminal, "CashOut", 30m);

        var closed = await Close(node, terminal, 65m);
        var state = await node.SendAsync(HttpMethod.Get, StatePath, terminal);

        Assert.Equal(HttpStatusCode.OK, closed.Status);
        Assert.Equal(JsonValueKind.Null, state.Body.GetProperty("openShift").ValueKind);
        var shift = Assert.Single(state.Body.GetProperty("shifts").EnumerateArray());
        Assert.False(shift.GetProperty("isOpen").GetBoolean());
        Assert.Equal((65m, 70m), (shift.GetProperty("actualClosingAmount").GetDecimal(), shift.GetProperty("expectedClosingAmount").GetDecimal()));
        Assert.Equal(terminal.UserId.ToString("D"), shift.GetProperty("closedByUserId").GetString());
    }

    /// <summary>
    /// Fixes three operation ids up front so that the open, the move and the close can each be sent
    /// twice with the same id.
    /// </summary>
    [Fact]
    public async Task A_second_open_is_refused_while_a_shift_is_open_and_retries_replay_once()
    {
        await using var node = await StartSimpleTrustAsync();
        var terminal = await node.LeaseAsync();
        var openId = Guid.NewGuid().ToString("D");
        var moveId = Guid.NewGuid().ToString("D");
        var closeId = Guid.NewGuid().ToString("D");

        var first = await Open(node, terminal, 100m, openId);
        // A second open under a new operation id while the first shift is open is a conflict, not
        // a second shift.
        var second = await Open(node, terminal, 50m);
        // Reusing the first open's id while that shift is open replays the original answer (OK,
        // same shift id) instead of the conflict the new id got.
        var retriedOpen = await Open(node, terminal, 100m, openId);
        await Move(node, terminal, "CashIn", 10m, moveId);
        // The replayed movement returns the shift with one movement, so the retry is not applied
        // twice.
        var retriedMove = await Move(node, terminal, "CashIn", 10m, moveId);
        await Close(node, terminal, 110m, closeId);
        var retriedClose = await Close(node, terminal, 110m, closeId);
        var state = await node.SendAsync(HttpMethod.Get, StatePath, terminal);

        Assert.Equal(HttpStatusCode.OK, first.Status);
        AssertRefused(second, HttpStatusCode.Conflict, "local_cash_refused");
        Assert.Equal(HttpStatusCode.OK, retriedOpen.Status);
        Assert.Equal(openId, retriedOpen.Body.GetProperty("shift").GetProperty("shiftSyncId").GetString());
        Assert.Single(retriedMove.Body.GetProperty("shift").GetProperty("movements").EnumerateArray());
        Assert.Equal(HttpStatusCode.OK, retriedClose.Status);
        var shift = Assert.Single(state.Body.GetProperty("shifts").EnumerateArray());
        // Worked numbers: 100 plus one CashIn of 10 gives 110. The three pending entries are the
        // open, the move and the close, so the refused open and the three replays queue nothing.
        Assert.Equal(110m, shift.GetProperty("expectedClosingAmount").GetDecimal());
        Assert.Equal(3, state.Body.GetProperty("pendingSyncCount").GetInt32());
    }

    /// <summary>
    /// Every bad request here gets the same Conflict code. The final state shows that none of them
    /// stored a movement or queued anything beyond the one open.
    /// </summary>
    [Fact]
    public async Task Movement_and_close_without_an_open_shift_or_with_a_bad_body_are_refused_and_store_nothing()
    {
        await using var node = await StartSimpleTrustAsync();
        var terminal = await node.LeaseAsync();

        // Sent before any open, so a close or a movement with no shift to act on is refused.
        var closeWithoutShift = await Close(node, terminal, 10m);
        var moveWithoutShift = await Move(node, terminal, "CashIn", 10m);
        await Open(node, terminal, 100m);
        // Names a shift sync id that is not the open shift's.
        var staleClose = await node.SendAsync(HttpMethod.Post, ClosePath, terminal,
            new { operationId = Guid.NewGuid().ToString("D"), actualClosingAmount = 100m, cashShiftSyncId = Guid.NewGuid().ToString("D") });
        var unapprovedClose = await node.SendAsync(HttpMethod.Post, ClosePath, terminal,
            new { operationId = Guid.NewGuid().ToString("D"), actualClosingAmount = 100m, secondApproverUserId = Guid.NewGuid().ToString("D") });
        // Differs from a valid CashIn only in letter case, so the movement type is matched
        // case-sensitively.
        var unknownType = await Move(node, terminal, "cashin", 10m);
        var categoryWithoutAccount = await node.SendAsync(HttpMethod.Post, MovementPath, terminal,
            new { operationId = Guid.NewGuid().ToString("D"), movementType = "Income", amount = 10m, transactionCategoryId = 7 });
        // A body that is not a JSON object is refused like any other bad input, not rejected with
        // a different status.
        var notAnObject = await node.SendAsync(HttpMethod.Post, MovementPath, terminal, "[]");
        // A courier handover with a description is still checked against the courier cash list, which is empty here.
        var unlistedCourierHandover = await node.SendAsync(HttpMethod.Post, MovementPath, terminal,
            new { operationId = Guid.NewGuid().ToString("D"), movementType = "CashIn", amount = 10m, description = "Kurye", courierStableSyncId = Guid.NewGuid().ToString("D") });
        var state = await node.SendAsync(HttpMethod.Get, StatePath, terminal);

        foreach (var refused in new[] { closeWithoutShift, moveWithoutShift, staleClose, unapprovedClose, unknownType, categoryWithoutAccount, notAnObject, unlistedCourierHandover })
        {
            AssertRefused(refused, HttpStatusCode.Conflict, "local_cash_refused");
        }

        var open = state.Body.GetProperty("openShift");
        Assert.True(open.GetProperty("isOpen").GetBoolean());
        Assert.Empty(open.GetProperty("movements").EnumerateArray());
        Assert.Equal(1, state.Body.GetProperty("pendingSyncCount").GetInt32());
    }

    /// <summary>
    /// Leases four terminals, each holding only one cash-related right, and checks which routes
    /// each right reaches. Forbidden answers carry local_cash_permission_required.
    /// </summary>
    [Fact]
    public async Task Each_cash_right_allows_only_its_own_operations()
    {
        await using var node = await StartSimpleTrustAsync();
        var shiftManager = await node.LeaseAsync("pos-terminal-1", null, "CanManageCashShift");
        var reporter = await node.LeaseAsync("pos-terminal-2", null, "CanViewFinancialReports");
        var waiter = await node.LeaseAsync("pos-terminal-3", null, "CanTakeOrders");
        var cashier = await node.LeaseAsync("pos-terminal-4", null, "CanTakePayments");

        var opened = await Open(node, shiftManager, 100m);
        var managerMove = await Move(node, shiftManager, "CashOut", 10m);
        // The shift right covers open, handover and close only, not a movement sent to another cash path.
        var managerMoveElsewhere = await node.SendAsync(HttpMethod.Post, "/local-node/cash", shiftManager,
            new { operationId = Guid.NewGuid().ToString("D"), movementType = "CashOut", amount = 10m, description = "Kasa" });
        var reporterRead = await node.SendAsync(HttpMethod.Get, StatePath, reporter);
        var reporterClose = await Close(node, reporter, 100m);
        var waiterRead = await node.SendAsync(HttpMethod.Get, StatePath, waiter);
        var cashierCashIn = await Move(node, cashier, "CashIn", 10m);
        // A tip taken in cash is the one movement the payment right alone may record.
        var cashierTip = await node.SendAsync(HttpMethod.Post, MovementPath, cashier, new
        {
            operationId = Guid.NewGuid().ToString("D"),
            movementType = "CashIn",
            amount = 15m,
            tip = new { recipientUserId = waiter.UserId.ToString("D") },
        });
        // Closed while the expected amount is 115 (opening 100 plus the 15 tip). The two refused
        // movements left no trace.
        var closed = await Close(node, shiftManager, 100m);

        Assert.Equal(HttpStatusCode.OK, opened.Status);
        AssertRefused(managerMove, HttpStatusCode.Forbidden, "local_cash_permission_required");
        AssertRefused(managerMoveElsewhere, HttpStatusCode.Forbidden, "local_cash_permission_required");
        Assert.Equal(HttpStatusCode.OK, reporterRead.Status);
        Assert.True(reporterRead.Body.GetProperty("openShift").GetProperty("isOpen").GetBoolean());
        AssertRefused(reporterClose, HttpStatusCode.Forbidden, "local_cash_permission_required");
        AssertRefused(waiterRead, HttpStatusCode.Forbidden, "local_cash_permission_required");
        AssertRefused(cashierCashIn, HttpStatusCode.Forbidden, "local_cash_permission_required");
        Assert.Equal(HttpStatusCode.OK, cashierTip.Status);
        Assert.Equal(HttpStatusCode.OK, closed.Status);
        // The tip is the only movement on the shift. It is recorded under the cashier who took it,
        // not the waiter named as recipient.
        var tip = Assert.Single(closed.Body.GetProperty("shift").GetProperty("movements").EnumerateArray());
        Assert.Equal((15m, cashier.UserId.ToString("D")), (tip.GetProperty("signedAmount").GetDecimal(), tip.GetProperty("userId").GetString()));
        Assert.Equal(115m, closed.Body.GetProperty("shift").GetProperty("expectedClosingAmount").GetDecimal());
    }

    /// <summary>
    /// Runs without simple trust first, then with it, so that each refusal is tied to its own
    /// missing condition.
    /// </summary>
    [Fact]
    public async Task Local_cash_needs_simple_trust_and_a_terminal_session()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();

        // Without simple trust, the cash routes answer NotFound with local_cash_unavailable, as if
        // they were absent.
        var withoutTrust = await Open(node, terminal, 100m);
        // Simple trust is applied to the running node's session, with no restart, so the next
        // request already sees it.
        ApplySimpleTrust(node);
        // A null terminal sends the request with no lease, so it is refused as Unauthorized before
        // any cash rule is checked.
        var withoutSession = await node.SendAsync(HttpMethod.Post, OpenPath, null,
            new { operationId = Guid.NewGuid().ToString("D"), openingAmount = 100m });
        var state = await node.SendAsync(HttpMethod.Get, StatePath, terminal);

        AssertRefused(withoutTrust, HttpStatusCode.NotFound, "local_cash_unavailable");
        AssertRefused(withoutSession, HttpStatusCode.Unauthorized, "local_device_lease_required");
        // The state read confirms that the refused open stored no shift.
        Assert.Equal(JsonValueKind.Null, state.Body.GetProperty("openShift").ValueKind);
        Assert.Empty(state.Body.GetProperty("shifts").EnumerateArray());
    }

    /// <summary>
    /// Without simple trust, an open sent as a signed lifecycle operation needs a cloud permit.
    /// This node's cloud answers nothing, so the open cannot be taken in.
    /// </summary>
    [Fact]
    public async Task Signed_register_open_waits_for_a_cloud_permit_while_the_cloud_gives_none()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var shiftId = Guid.NewGuid().ToString("D");

        // The same id serves as operation id, entity id, idempotency key, shift id and source
        // operation. The register id is the paired cloud device id.
        var open = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, new
        {
            operationId = shiftId,
            branchId = (int?)null,
            deviceId = terminal.DeviceId,
            userId = terminal.UserId.ToString("D"),
            entityType = "cash-shift",
            entityId = shiftId,
            operationType = "cash-shift.lifecycle",
            baseVersion = "0",
            payload = new
            {
                actualClosingAmount = (decimal?)null,
                cashShiftStableSyncId = shiftId,
                currencyCode = "TRY",
                expectedCashShiftVersion = 0,
                openingAmount = 100,
                operation = "Open",
                registerEpoch = 1,
                registerStableSyncId = PairedLocalNode.CloudDeviceId.ToString("D"),
                sourceOperationId = shiftId,
            },
            idempotencyKey = shiftId,
            schemaVersion = 2,
            createdAtUtc = DateTimeOffset.UtcNow,
        });

        // Offline, a register opens only on a permit the cloud issued; without one nothing is taken in.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, open.Status);
        Assert.False(open.Body.GetProperty("accepted").GetBoolean());
        Assert.Equal("edge_pos_cash_shift_register_open_permit_preparing", open.Body.GetProperty("reason").GetString());
        Assert.Equal(JsonValueKind.Null, open.Body.GetProperty("receiptId").ValueKind);
    }

    /// <summary>
    /// Returns the node with simple trust already on, so each test only has to lease terminals.
    /// </summary>
    private static async Task<PairedLocalNode> StartSimpleTrustAsync()
    {
        var node = await PairedLocalNode.StartAsync();
        ApplySimpleTrust(node);
        return node;
    }

    /// <summary>Simple trust as the cloud's answer turns it on for this device session.</summary>
    private static void ApplySimpleTrust(PairedLocalNode node)
    {
        // TryApplySimpleTrust takes session evidence captured from the current configuration. The
        // assertion fails the test whenever trust is not applied to that session.
        var configuration = node.Host.Configuration;
        Assert.True(configuration.TryApplySimpleTrust(
            BridgeDeviceSessionEvidence.Capture(configuration.GetConfiguration()), simpleTrust: true));
    }

    private static Task<(HttpStatusCode Status, JsonElement Body)> Open(
        PairedLocalNode node, LocalNodeTerminal terminal, decimal openingAmount, string? operationId = null)
        => node.SendAsync(HttpMethod.Post, OpenPath, terminal,
            new { operationId = operationId ?? Guid.NewGuid().ToString("D"), openingAmount });

    /// <summary>
    /// Always sends the description "Kasa". Tests that need other fields, such as a tip, a category
    /// or a courier, call SendAsync directly.
    /// </summary>
    private static Task<(HttpStatusCode Status, JsonElement Body)> Move(
        PairedLocalNode node, LocalNodeTerminal terminal, string movementType, decimal amount, string? operationId = null)
        => node.SendAsync(HttpMethod.Post, MovementPath, terminal,
            new { operationId = operationId ?? Guid.NewGuid().ToString("D"), movementType, amount, description = "Kasa" });

    private static Task<(HttpStatusCode Status, JsonElement Body)> Close(
        PairedLocalNode node, LocalNodeTerminal terminal, decimal actualClosingAmount, string? operationId = null)
        => node.SendAsync(HttpMethod.Post, ClosePath, terminal,
            new { operationId = operationId ?? Guid.NewGuid().ToString("D"), actualClosingAmount });

    /// <summary>
    /// The body must carry an "error" property; otherwise GetProperty throws KeyNotFoundException
    /// and the test fails there.
    /// </summary>
    private static void AssertRefused((HttpStatusCode Status, JsonElement Body) answer, HttpStatusCode status, string error)
    {
        Assert.Equal(status, answer.Status);
        Assert.Equal(error, answer.Body.GetProperty("error").GetString());
    }
}

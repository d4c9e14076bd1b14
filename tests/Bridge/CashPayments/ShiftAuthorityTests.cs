using System.Net;
using System.Net.Http;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Tests.Bridge.CashPayments;

/// <summary>
/// Full-offline shifts of a register: the cash-shift lifecycle lease the cloud issues carries the
/// signed snapshot of the register's parent, the shift the cloud holds open on it. A register Open
/// under a prepared permit is refused while that shift is open, and accepted once the terminal has
/// closed it through the same route.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class ShiftAuthorityTests
{
    private const string OperationsPath = "/local-node/operations";
    private const string PreparingReason = "edge_pos_cash_shift_register_open_permit_preparing";

    [Fact]
    public async Task A_signed_shift_open_is_accepted_once_the_clouds_open_shift_is_closed()
    {
        PairedLocalNode? node = null;
        PosCashShiftLifecycleStateV1? cloudShift = null;
        await using var started = node = await PairedLocalNode.StartAsync(
            request => RegisterOpenCloud.Answer(node!, request, cloudShift));
        var terminal = await node.LeaseAsync();
        await node.HoldWriterAuthorityAsync();
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal), terminal);
        cloudShift = new PosCashShiftLifecycleStateV1(
            Guid.NewGuid().ToString("D"), PairedLocalNode.CloudDeviceId.ToString("D"), 1, terminal.UserId.ToString("D"), "TRY",
            true, 100m, 100m, 0m, DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 3600), null);

        var open = RegisterOpenPermitTests.ShiftOpen(terminal, 100m);
        var whileOpen = await node.SendAsync(HttpMethod.Post, OperationsPath, terminal, open);
        for (var attempt = 0; attempt < 40 && whileOpen.Body.GetProperty("reason").GetString() == PreparingReason; attempt++)
        {
            await Task.Delay(250);
            whileOpen = await node.SendAsync(HttpMethod.Post, OperationsPath, terminal, open);
        }

        var close = await node.SendAsync(HttpMethod.Post, OperationsPath, terminal, ShiftClose(terminal, cloudShift, 100m));
        var reopened = await node.SendAsync(
            HttpMethod.Post, OperationsPath, terminal, RegisterOpenPermitTests.ShiftOpen(terminal, 150m));

        // The permit and the lease are held: the kernel sees the cloud's shift still open.
        Assert.True(whileOpen.Status == HttpStatusCode.UnprocessableEntity, whileOpen.Body.ToString());
        Assert.Equal("edge_pos_cash_shift_requires_online", whileOpen.Body.GetProperty("reason").GetString());
        Assert.True(close.Status == HttpStatusCode.Accepted, close.Body.ToString());
        Assert.True(reopened.Status == HttpStatusCode.Accepted, reopened.Body.ToString());
        Assert.True(reopened.Body.GetProperty("accepted").GetBoolean());
        Assert.Equal(2, reopened.Body.GetProperty("localSequence").GetInt64());
    }

    private static object ShiftClose(LocalNodeTerminal terminal, PosCashShiftLifecycleStateV1 shift, decimal closingAmount)
    {
        var operationId = Guid.NewGuid().ToString("D");
        return new
        {
            operationId,
            deviceId = terminal.DeviceId,
            userId = terminal.UserId.ToString("D"),
            entityType = "cash-shift",
            entityId = shift.CashShiftStableSyncId,
            operationType = "cash-shift.lifecycle",
            baseVersion = shift.Version.ToString(System.Globalization.CultureInfo.InvariantCulture),
            payload = new
            {
                actualClosingAmount = closingAmount,
                cashShiftStableSyncId = shift.CashShiftStableSyncId,
                currencyCode = "TRY",
                expectedCashShiftVersion = shift.Version,
                openingAmount = shift.OpeningAmount,
                operation = "Close",
                registerEpoch = PairedLocalNode.WriterFencingEpoch,
                registerStableSyncId = shift.RegisterStableSyncId,
                secondApproverUserId = (string?)null,
                sourceOperationId = operationId,
            },
            idempotencyKey = operationId,
            schemaVersion = 2,
            createdAtUtc = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
        };
    }
}

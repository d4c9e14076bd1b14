using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DraviLin.Cloud.StandIn;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Tests.Bridge.CashPayments;

/// <summary>
/// Full-offline shifts of a register. The cash-shift lifecycle lease the cloud issues carries the
/// signed snapshot of the register's parent, the shift the cloud holds open on it: a register Open
/// under a prepared permit is refused while that shift is open, and accepted once the terminal has
/// closed it through the same route. An operation that needs the full-offline shift authority has
/// the Bridge ask the cloud for it, keep it, and ask again as the refresh cadence says.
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
        cloudShift = CloudShift(terminal);

        // Each try is a new Open: a command may not predate the snapshot its lease brings.
        var whileOpen = await node.SendAsync(HttpMethod.Post, OperationsPath, terminal, RegisterOpenPermitTests.ShiftOpen(terminal, 100m));
        for (var attempt = 0; attempt < 40 && whileOpen.Body.GetProperty("reason").GetString() == PreparingReason; attempt++)
        {
            await Task.Delay(250);
            whileOpen = await node.SendAsync(HttpMethod.Post, OperationsPath, terminal, RegisterOpenPermitTests.ShiftOpen(terminal, 100m));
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

    [Fact]
    public async Task A_cash_operation_gets_the_shift_authority_from_the_cloud_once_and_the_bridge_keeps_it()
    {
        PairedLocalNode? node = null;
        await using var started = node = await PairedLocalNode.StartAsync(request => ShiftAuthorityAnswer(node!, request, shiftOpen: true));
        var terminal = await node.LeaseAsync();
        await node.HoldWriterAuthorityAsync();

        await node.SendAsync(HttpMethod.Post, OperationsPath, terminal, ShiftClose(terminal, CloudShift(terminal), 100m));
        var asked = await WaitForShiftAuthorityRequestsAsync(node, 1);
        await Task.Delay(500);
        await node.SendAsync(HttpMethod.Post, OperationsPath, terminal, ShiftClose(terminal, CloudShift(terminal), 100m));
        await Task.Delay(1000);

        var request = Assert.Single(asked);
        Assert.Equal(PairedLocalNode.CloudDeviceId, request.Body.GetProperty("cloudBridgeDeviceId").GetGuid());
        Assert.Equal(PairedLocalNode.WriterFencingEpoch, request.Body.GetProperty("expectedLeaderFencingEpoch").GetInt64());
        // The verified authority is held: the second operation does not ask the cloud again.
        Assert.Single(node.Cloud.To(ShiftAuthorityRoutes.ShiftAuthorityPath));
    }

    [Fact]
    public async Task While_the_cloud_has_no_open_shift_the_bridge_waits_for_the_recheck_before_asking_again()
    {
        PairedLocalNode? node = null;
        await using var started = node = await PairedLocalNode.StartAsync(request => ShiftAuthorityAnswer(node!, request, shiftOpen: false));
        var terminal = await node.LeaseAsync();
        await node.HoldWriterAuthorityAsync();

        await node.SendAsync(HttpMethod.Post, OperationsPath, terminal, ShiftClose(terminal, CloudShift(terminal), 100m));
        await WaitForShiftAuthorityRequestsAsync(node, 1);
        await Task.Delay(500);
        await node.SendAsync(HttpMethod.Post, OperationsPath, terminal, ShiftClose(terminal, CloudShift(terminal), 100m));
        await Task.Delay(1000);

        Assert.Single(node.Cloud.To(ShiftAuthorityRoutes.ShiftAuthorityPath));
    }

    /// <summary>
    /// The cloud's shift authority answer: signed, as the stand-in signs it, for the principal
    /// lease the request names and an open shift, or the refusal that no shift is open.
    /// </summary>
    internal static (HttpStatusCode Status, object? Body)? ShiftAuthorityAnswer(
        PairedLocalNode node, LoopbackCloudRequest request, bool shiftOpen)
    {
        if (request.Path != ShiftAuthorityRoutes.ShiftAuthorityPath)
        {
            return null;
        }

        if (!shiftOpen)
        {
            return (HttpStatusCode.Conflict, new { reasonCode = ShiftAuthorityRoutes.NoActiveShiftReason });
        }

        var token = request.Body.GetProperty("principalLeaseToken").GetString()!;
        var claims = JsonDocument.Parse(RegisterOpenCloud.Base64UrlDecode(token.Split('.')[1])).RootElement;
        return (HttpStatusCode.OK, Encoding.UTF8.GetBytes(ShiftAuthorityRoutes.Sign(
            node.Host.TrustKey, request.Body, PairedLocalNode.BusinessId, Guid.Parse(claims.GetProperty("sub").GetString()!),
            PairedLocalNode.RoleVersion, Guid.Parse(claims.GetProperty("bridge_token_id").GetString()!),
            Guid.Parse(claims.GetProperty("jti").GetString()!), 7, Guid.NewGuid(), 1, DateTimeOffset.UtcNow.AddHours(8))));
    }

    private static async Task<LoopbackCloudRequest[]> WaitForShiftAuthorityRequestsAsync(PairedLocalNode node, int count)
    {
        for (var attempt = 0; attempt < 40 && node.Cloud.To(ShiftAuthorityRoutes.ShiftAuthorityPath).Length < count; attempt++)
        {
            await Task.Delay(250);
        }

        return node.Cloud.To(ShiftAuthorityRoutes.ShiftAuthorityPath);
    }

    private static PosCashShiftLifecycleStateV1 CloudShift(LocalNodeTerminal terminal) => new(
        Guid.NewGuid().ToString("D"), PairedLocalNode.CloudDeviceId.ToString("D"), 1, terminal.UserId.ToString("D"), "TRY",
        true, 100m, 100m, 0m, DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 3600), null);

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

using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace DraviLin.Tests.Bridge.CashPayments;

/// <summary>
/// A full-offline shift open through the local-node operations route: the first open is refused
/// while its register-open permit is prepared, the warmup the answer queues fetches the signed
/// permits, and the terminal's retry is admitted under one of them.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class RegisterOpenPermitTests
{
    private const string PreparingReason = "edge_pos_cash_shift_register_open_permit_preparing";

    [Fact]
    public async Task A_signed_shift_open_is_refused_while_its_permit_is_prepared_and_the_warmup_asks_for_its_source_lease()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        await node.HoldWriterAuthorityAsync();

        var first = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, ShiftOpen(terminal, 100m));
        for (var attempt = 0; attempt < 50 && SourceLeaseRequests(node).Length == 0; attempt++)
        {
            await Task.Delay(100);
        }

        Assert.True(first.Status == HttpStatusCode.ServiceUnavailable, first.Body.ToString());
        Assert.Equal(PreparingReason, first.Body.GetProperty("reason").GetString());
        Assert.True(first.Body.GetProperty("registerOpenPermitWarmupQueued").GetBoolean());
        // The register-open authority is prepared from the cash-shift lifecycle lease of this user.
        Assert.NotEmpty(SourceLeaseRequests(node));
    }

    private static LoopbackCloudRequest[] SourceLeaseRequests(PairedLocalNode node) =>
        node.Cloud.To("/api/bridge/hybrid-edge/offline-capability-leases")
            .Where(request => request.Body.GetProperty("commandType").GetString() == "cash-shift.lifecycle")
            .ToArray();

    /// <summary>A register Open as a terminal sends it as a plain intake request.</summary>
    internal static object ShiftOpen(LocalNodeTerminal terminal, decimal openingAmount)
    {
        var shiftId = Guid.NewGuid().ToString("D");
        return new
        {
            operationId = shiftId,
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
                openingAmount,
                operation = "Open",
                registerEpoch = PairedLocalNode.WriterFencingEpoch,
                registerStableSyncId = PairedLocalNode.CloudDeviceId.ToString("D"),
                secondApproverUserId = (string?)null,
                sourceOperationId = shiftId,
            },
            idempotencyKey = shiftId,
            schemaVersion = 2,
            createdAtUtc = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
        };
    }
}

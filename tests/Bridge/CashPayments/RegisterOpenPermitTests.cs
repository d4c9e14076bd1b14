using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace DraviLin.Tests.Bridge.CashPayments;

/// <summary>
/// A full-offline shift open through the local-node operations route: the first open is refused
/// while its register-open permit is prepared, the warmup the answer queues fetches the source
/// lease and the signed permits, and the terminal's retry passes the permit check under one of
/// them.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class RegisterOpenPermitTests
{
    private const string PreparingReason = "edge_pos_cash_shift_register_open_permit_preparing";

    [Fact]
    public async Task A_signed_shift_open_waits_for_its_register_open_permit_and_the_retry_passes_it()
    {
        PairedLocalNode? node = null;
        await using var started = node = await PairedLocalNode.StartAsync(request => RegisterOpenCloud.Answer(node!, request));
        var terminal = await node.LeaseAsync();
        await node.HoldWriterAuthorityAsync();
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal), terminal);
        var open = ShiftOpen(terminal, 100m);

        var first = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, open);
        var retried = first;
        for (var attempt = 0; attempt < 40 && retried.Body.GetProperty("reason").GetString() == PreparingReason; attempt++)
        {
            await Task.Delay(250);
            retried = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, open);
        }

        Assert.True(first.Status == HttpStatusCode.ServiceUnavailable, first.Body.ToString());
        Assert.Equal(PreparingReason, first.Body.GetProperty("reason").GetString());
        Assert.True(first.Body.GetProperty("registerOpenPermitWarmupQueued").GetBoolean());
        // The warmup the refusal queued asked the cloud for this register's permits once ...
        var asked = Assert.Single(node.Cloud.To(RegisterOpenCloud.PermitsPath));
        Assert.Equal(PairedLocalNode.CloudDeviceId, asked.Body.GetProperty("sourceRequest").GetProperty("registerStableSyncId").GetGuid());
        // ... and the retry is admitted under one of them: it no longer waits for a permit.
        Assert.NotEqual(PreparingReason, retried.Body.GetProperty("reason").GetString());
    }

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

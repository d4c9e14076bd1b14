// Stand-in for the DraviLin cloud backend's sync routes: it keeps every command, batch, status
// inquiry, payment, cash command and verifier sync the Bridge's senders upload, and answers each
// in the shape its sender reads. It applies no POS rule, so commands and payments are answered
// deferred (kept, not applied), cash goes to stubs/Cloud/CashRoutes.cs, and the cloud's own lists (reservations, cards,
// customer history) are the ones it holds: empty; the order history and heads are the order states
// recorded through stubs/Cloud/PaymentHistoryRoutes.cs.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Cloud.StandIn;

internal static class UploadRoutes
{
    internal const string DeferredReason = "cloud_apply_deferred";
    private const string CommandsPath = "/api/hybrid-edge/commands";
    private const string FloorReservationsPath = "/api/v1/hybrid-edge/local-current/floor-reservations";
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>This run's order-head generation: a cursor of another run asks the Bridge to resync.</summary>
    private static readonly string OrderHeadGeneration = Guid.NewGuid().ToString("N");

    internal static void MapUploadRoutes(this WebApplication app, CloudState cloud)
    {
        var operations = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        app.MapPost(CommandsPath, async (HttpRequest http) =>
        {
            if (await ReadAsync(cloud, http) is not { } body)
            {
                return Results.Unauthorized();
            }

            var request = HybridEdgeCommandDispatchRequestV3.Parse(body);
            operations[request.Envelope.Command.OperationId] = request.Envelope.AttemptId;
            var response = DeferredCommand(request, Sha256(body));
            var (sha, keyId, signature) = SignCommandResponse(cloud, response);
            http.HttpContext.Response.Headers[HybridEdgeTransportHeaders.CommandResponseSha256] = sha;
            http.HttpContext.Response.Headers[HybridEdgeTransportHeaders.CommandResponseSigningKeyId] = keyId;
            http.HttpContext.Response.Headers[HybridEdgeTransportHeaders.CommandResponseSignature] = signature;
            return Results.Bytes(response, "application/json");
        });

        app.MapPost(CommandsPath + "/batches", async (HttpRequest http) =>
        {
            if (await ReadAsync(cloud, http) is not { } body)
            {
                return Results.Unauthorized();
            }

            var items = HybridEdgeCommandDispatchBatchRequestV1.Parse(body).Items.Select((request, index) =>
            {
                operations[request.Envelope.Command.OperationId] = request.Envelope.AttemptId;
                var response = DeferredCommand(request, Sha256(request.GetCanonicalJsonUtf8()));
                var (sha, keyId, signature) = SignCommandResponse(cloud, response);
                return HybridEdgeCommandDispatchBatchItemResponseV1.CreateFromBody(
                    index, request.Envelope.AttemptId, request.Envelope.Command.OperationId, StatusCodes.Status200OK,
                    "application/json", response, sha, keyId, signature);
            });
            return Results.Bytes(HybridEdgeCommandDispatchBatchResponseV1.Create(items).GetCanonicalJsonUtf8(), "application/json");
        });

        app.MapPost(CommandsPath + "/status-inquiries", async (HttpRequest http) =>
        {
            if (await ReadAsync(cloud, http) is not { } body)
            {
                return Results.Unauthorized();
            }

            // A kept command is still deferred; one this cloud never received was not observed.
            var inquiry = HybridEdgeCommandStatusInquiryRequestV2.Parse(body);
            var response = (operations.ContainsKey(inquiry.OperationId)
                ? HybridEdgeCommandStatusInquiryResponseV2.Deferred(inquiry, DeferredReason)
                : HybridEdgeCommandStatusInquiryResponseV2.NotObserved(inquiry)).GetCanonicalJsonUtf8();
            var headers = http.HttpContext.Response.Headers;
            headers[HybridEdgeTransportHeaders.CommandStatusInquiryResponseSha256] = Sha256(response);
            headers[HybridEdgeTransportHeaders.CommandStatusInquiryResponseSigningKeyId] = EdgeBundleSignatureProtocolV1.ComputeKeyId(cloud.SigningKey);
            headers[HybridEdgeTransportHeaders.CommandStatusInquiryResponseSignature] =
                HybridEdgeCommandStatusInquiryResponseSignatureProtocolV2.Sign(cloud.SigningKey, response);
            return Results.Bytes(response, "application/json");
        });

        app.MapPost("/api/hybrid-edge/local-current/payments", async (HttpRequest http) =>
        {
            if (await ReadAsync(cloud, http) is not { } body)
            {
                return Results.Unauthorized();
            }

            var payment = HybridEdgeLocalCurrentPaymentIngestRequestV1.Parse(body);
            return Results.Bytes(
                HybridEdgeLocalCurrentPaymentIngestResponseV1.Create(
                    payment.OperationId, payment.IdempotencyKey, payment.LocalReceiptId, payment.LocalSequence,
                    payment.ExpectedOrderRevision, payment.ResultSha256, "deferred", DeferredReason).GetCanonicalJsonUtf8(),
                "application/json");
        });

        var unsyncedReports = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
        app.MapPost(HybridEdgeLocalCurrentCashUnsyncedReportV1.Path, async (HttpRequest http) =>
        {
            if (await ReadAsync(cloud, http) is not { } body)
            {
                return Results.Unauthorized();
            }

            var report = HybridEdgeLocalCurrentCashUnsyncedReportV1.Parse(body);
            return Results.Json(new
            {
                status = unsyncedReports.TryAdd(report.OperationId, true)
                    ? HybridEdgeLocalCurrentCashUnsyncedReportV1.RecordedStatus
                    : HybridEdgeLocalCurrentCashUnsyncedReportV1.AlreadyRecordedStatus,
            });
        });

        app.MapGet(FloorReservationsPath, (HttpRequest http) =>
        {
            var now = Now();
            return Authorized(cloud, http, () => new HybridEdgeLocalCurrentFloorReservationsResponseV1(
                1, cloud.BusinessId, now, now.AddHours(2), 120, 30, []).ToJsonUtf8());
        });

        app.MapPost(FloorReservationsPath + "/{id:int}/seat", async (HttpRequest http, int id) =>
            await ReadAsync(cloud, http) is null
                ? Results.Unauthorized()
                : Results.Json(
                    new HybridEdgeLocalCurrentFloorReservationSeatResponseV1(id, null, "The reservation is not known.", "reservation_not_found"),
                    statusCode: StatusCodes.Status404NotFound));

        app.MapGet("/api/v1/hybrid-edge/local-current/customer-order-history", (HttpRequest http) =>
        {
            var now = Now();
            return Authorized(cloud, http, () => new HybridEdgeLocalCurrentCustomerOrderHistoryResponseV1(
                1, cloud.BusinessId, now, now.AddDays(-HybridEdgeLocalCurrentCustomerOrderHistoryResponseV1.WindowDays), true, []).ToJsonUtf8());
        });

        app.MapGet("/api/v1/hybrid-edge/local-current/customer-cards", (HttpRequest http) =>
        {
            var publicKey = cloud.SigningKey.ExportSubjectPublicKeyInfo();
            var sealKey = new HybridEdgeLocalCurrentCustomerCardSealKeyV1(
                Sha256(publicKey)[..16], Convert.ToBase64String(publicKey));
            return Authorized(cloud, http, () => new HybridEdgeLocalCurrentCustomerCardsResponseV1(
                1, cloud.BusinessId, Now(), true, sealKey, []).ToJsonUtf8());
        });

        // The recorded order states after the cursor (a position), or the latest of one order.
        app.MapGet("/api/bridge/order-history", (HttpRequest http, string? cursor, string? orderStableSyncId) =>
        {
            if (cloud.FindDevice(http.Headers[HybridEdgeTransportHeaders.BridgeDeviceToken]) is not { } device)
            {
                return Results.Unauthorized();
            }

            var all = cloud.OrderHistory.Select(order => order with { SourceGenerationId = OrderHeadGeneration }).ToArray();
            var orders = orderStableSyncId is null
                ? all.Skip(int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out var after) ? after : 0).ToArray()
                : all.Where(order => order.OrderStableSyncId == orderStableSyncId).TakeLast(1).ToArray();
            return Results.Json(new HybridEdgeLocalCurrentOrderHistoryBatchV1(
                "hybrid-edge-local-current-order-history-v1", 1, "historical-api-v1", cloud.BusinessId, device.NodeId!,
                OrderHeadGeneration, all.Length.ToString(CultureInfo.InvariantCulture), Now(),
                all.Length.ToString(CultureInfo.InvariantCulture), false, orders));
        });

        // A long poll: with no new head the answer comes when the wait the Bridge asked for ends.
        app.MapGet("/api/bridge/order-heads", async (HttpRequest http, string? after, int? waitMs) =>
        {
            if (cloud.FindDevice(http.Headers[HybridEdgeTransportHeaders.BridgeDeviceToken]) is null)
            {
                return Results.Unauthorized();
            }

            var seq = 0L;
            var resync = after is not null
                && (!HybridEdgeBridgeOrderHeadsContractV1.TryParseCursor(after, out var generation, out seq)
                    || !string.Equals(generation, OrderHeadGeneration, StringComparison.Ordinal));
            if (!resync && cloud.OrderHistory.Count <= seq)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Clamp(waitMs ?? 0, 0, HybridEdgeBridgeOrderHeadsContractV1.MaximumWaitMs)), http.HttpContext.RequestAborted);
                }
                catch (OperationCanceledException)
                {
                    return Results.Empty;
                }
            }

            // The heads of the order states recorded after the cursor's position.
            var recorded = cloud.OrderHistory.ToArray();
            return Results.Json(new HybridEdgeBridgeOrderHeadsResponseV1(
                1, OrderHeadGeneration, HybridEdgeBridgeOrderHeadsContractV1.FormatCursor(OrderHeadGeneration, recorded.Length), resync,
                [.. recorded.Skip(resync ? 0 : (int)Math.Min(seq, recorded.Length))
                    .Select(order => new HybridEdgeBridgeOrderHeadV1(order.OrderStableSyncId, order.CanonicalLogicalOrderRevision))]));
        });

        // The cloud holds no password verifiers for its users; a held verifier of a user it does
        // not know is revoked.
        app.MapPost("/api/bridge/hybrid-edge/offline-user-verifiers/sync", async (HttpRequest http) =>
        {
            if (await ReadAsync(cloud, http) is not { } body)
            {
                return Results.Unauthorized();
            }

            var request = JsonSerializer.Deserialize<HybridEdgeOfflineUserVerifierSyncRequestV1>(body, Web)!;
            var known = cloud.Users.Select(user => user.UserId.ToString("D")).ToHashSet(StringComparer.Ordinal);
            var roster = string.Join('\n', cloud.Users.Select(user => user.UserId.ToString("D") + ":" + user.RoleVersion.ToString(CultureInfo.InvariantCulture)));
            return Results.Json(new HybridEdgeOfflineUserVerifierSyncResponseV1(
                Sha256(Encoding.UTF8.GetBytes(roster)),
                [],
                [.. (request.Held ?? []).Where(held => !known.Contains(held.UserId))
                    .Select(held => new HybridEdgeOfflineUserVerifierRevocationV1(held.UserId, held.VerifierId, "user_unknown"))]), Web);
        });
    }

    private static byte[] DeferredCommand(HybridEdgeCommandDispatchRequestV3 request, string requestSha256) =>
        HybridEdgeCommandDispatchResponseV2.Deferred(
            request.Envelope.AttemptId, request.Envelope.Command.OperationId, requestSha256, DeferredReason).GetCanonicalJsonUtf8();

    private static (string Sha256, string KeyId, string Signature) SignCommandResponse(CloudState cloud, byte[] response) =>
        (Sha256(response), EdgeBundleSignatureProtocolV1.ComputeKeyId(cloud.SigningKey),
            HybridEdgeCommandDispatchResponseSignatureProtocolV2.Sign(cloud.SigningKey, response));

    /// <summary>The body of a request from a paired device, kept as an upload; null for any other caller.</summary>
    internal static async Task<byte[]?> ReadAsync(CloudState cloud, HttpRequest http)
    {
        var token = http.Headers[HybridEdgeTransportHeaders.BridgeDeviceToken].ToString();
        if (cloud.FindDevice(token) is null)
        {
            return null;
        }

        using var buffer = new MemoryStream();
        await http.Body.CopyToAsync(buffer, http.HttpContext.RequestAborted);
        var body = buffer.ToArray();
        cloud.Keep(http.Path, token, body.Length == 0 ? null : JsonNode.Parse(body));
        return body;
    }

    private static IResult Authorized(CloudState cloud, HttpRequest http, Func<byte[]> answer) =>
        cloud.FindDevice(http.Headers[HybridEdgeTransportHeaders.BridgeDeviceToken]) is null
            ? Results.Unauthorized()
            : Results.Bytes(answer(), "application/json");

    private static DateTimeOffset Now() => DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}

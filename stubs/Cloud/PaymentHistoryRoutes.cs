// Stand-in for the DraviLin cloud backend's payment history: the payments the cloud recorded for
// the business's orders (taken elsewhere, e.g. at another branch device), as pages after a cursor.
// A terminal user, known by the identity-proof token of the users file, records an order's
// payments; the cloud scopes every payment row to its business and the order's id, revision and
// sync id, and the Bridge follows the history page by page from the cursor it stored. The same
// user records an order's state in the cloud's order history (POST /api/bridge/order-history),
// which the order history and order heads of UploadRoutes.cs then serve.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Cloud.StandIn;

internal static class PaymentHistoryRoutes
{
    internal const string PaymentHistoryPath = "/api/bridge/payment-history";
    internal const string OrderHistoryPath = "/api/bridge/order-history";
    internal const int PageSize = 50;
    private const string CursorPrefix = "position:";

    internal static void MapPaymentHistoryRoutes(this WebApplication app, CloudState cloud)
    {
        // Every recorded order payment state, in the order it was recorded; a later one supersedes.
        var recorded = new ConcurrentQueue<HybridEdgePaymentHistoryOrderV1>();
        app.MapPost(OrderHistoryPath, (OrderRecordRequest request) =>
        {
            if (!IsKnownUser(cloud, request.ProofToken))
            {
                return Refused();
            }

            if (request.Order is not { CanonicalLogicalOrderRevision: > 0 } order || !Guid.TryParse(order.OrderStableSyncId, out _))
            {
                return Results.BadRequest(new { message = "An order with its sync id and revision is needed." });
            }

            cloud.OrderHistory.Enqueue(order);
            return Results.Json(new { recorded = cloud.OrderHistory.Count });
        });

        app.MapPost(PaymentHistoryPath, (PaymentRecordRequest request) =>
        {
            if (!IsKnownUser(cloud, request.ProofToken))
            {
                return Refused();
            }

            if (request.CanonicalOrderId <= 0 || request.OrderRevision < 0 || request.Payments is null)
            {
                return Results.BadRequest(new { message = "An order id, its revision and its payments are needed." });
            }

            var rows = new JsonArray();
            foreach (var payment in request.Payments)
            {
                var row = payment.DeepClone().AsObject();
                row["businessId"] = cloud.BusinessId;
                row["orderId"] = request.CanonicalOrderId;
                row["orderVersion"] = request.OrderRevision;
                row["orderSyncId"] = request.OrderStableSyncId;
                rows.Add(row);
            }

            recorded.Enqueue(new HybridEdgePaymentHistoryOrderV1(
                request.CanonicalOrderId, request.OrderStableSyncId!, request.OrderRevision,
                JsonSerializer.SerializeToElement(rows)));
            return Results.Json(new { recorded = recorded.Count });
        });

        // The page after the cursor the Bridge sends (the first page without one).
        app.MapGet(PaymentHistoryPath, (HttpRequest http, string? cursor) =>
        {
            if (cloud.FindDevice(http.Headers[HybridEdgeTransportHeaders.BridgeDeviceToken]) is not { } device)
            {
                return Results.Unauthorized();
            }

            var position = 0;
            if (cursor is not null &&
                (!cursor.StartsWith(CursorPrefix, StringComparison.Ordinal) ||
                 !int.TryParse(cursor.AsSpan(CursorPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out position)))
            {
                return Results.BadRequest(new { message = "The cursor is not one this cloud gave." });
            }

            var all = recorded.ToArray();
            var orders = all.Skip(position).Take(PageSize).ToArray();
            var next = Math.Min(all.Length, position + orders.Length);
            return Results.Json(new HybridEdgePaymentHistoryPageV1(
                1, cloud.BusinessId, device.NodeId!, CursorPrefix + next.ToString(CultureInfo.InvariantCulture),
                next < all.Length, orders));
        });
    }

    internal static bool IsKnownUser(CloudState cloud, string? proofToken) =>
        cloud.Users.Any(user => CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(user.ProofToken), Encoding.UTF8.GetBytes(proofToken ?? string.Empty)));

    internal static IResult Refused() =>
        Results.Json(new { message = "The identity proof is not valid." }, statusCode: StatusCodes.Status403Forbidden);

    private sealed record OrderRecordRequest(string? ProofToken, HybridEdgeLocalCurrentOrderHistoryOrderV1? Order);

    private sealed record PaymentRecordRequest(
        string? ProofToken,
        int CanonicalOrderId,
        string? OrderStableSyncId,
        long OrderRevision,
        List<JsonObject>? Payments);
}

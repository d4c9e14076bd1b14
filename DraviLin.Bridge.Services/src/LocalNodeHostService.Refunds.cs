/*
 * Handles refund traffic on the local node. The two intake handlers first check whether they own
 * an operation request. If they do, they pass it with the protected lease to a journaled intake
 * service and turn the result's kind and reason into a status code and JSON body through the
 * shared writer. The payment handler also queues the result's warmup after its reply. The
 * refund-intent route reads one of three request shapes and asks a local composer to build an
 * intent or preview, answering 200, 409 or 503. Errors in input, lease or configuration go through
 * one helper.
 */
using System.Text.Json;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService
{
    /// <summary>
    /// A payment refund or reversal that the local-current host left to the journaled intake:
    /// 202 when accepted, 422 when only the cloud can decide it, else 400 for a malformed command
    /// and 409 for a refusal.
    /// </summary>
    private async Task<bool> TryHandleHybridEdgePosPaymentRefundAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        // When no intake service is configured or the request is not a payment refund, nothing is
        // written and false is returned, so the caller can offer the request to other handlers.
        if (_hybridEdgePosPaymentRefundCommandIntakeService is null ||
            !HybridEdgePosPaymentRefundCommandIntakeService.Matches(request))
        {
            return false;
        }

        var result = await _hybridEdgePosPaymentRefundCommandIntakeService
            .TryAcceptAsync(request, protectedLease, cancellationToken)
            .ConfigureAwait(false);
        // Accepted maps to 202 and RequiresOnline to 422. Any other kind maps to 400 when the
        // reason is body-invalid or unsupported, and to 409 otherwise. The warmup the result
        // carries is handed over to run once this reply has been written.
        await WritePaymentResponseThenQueueWarmupAsync(
            token => WriteRefundIntakeResponseAsync(
                stream,
                result.Kind switch
                {
                    HybridEdgePosPaymentRefundIntakeResultKind.Accepted => 202,
                    HybridEdgePosPaymentRefundIntakeResultKind.RequiresOnline => 422,
                    _ => result.Reason is HybridEdgePosPaymentRefundIntakeResult.BodyInvalidReason or
                        HybridEdgePosPaymentRefundIntakeResult.UnsupportedReason ? 400 : 409,
                },
                result.IsAccepted,
                result.Reason,
                result.IsAccepted ? result.OperationId : null,
                result.ReceiptId,
                result.LocalSequence,
                result.ResultSha256,
                token),
            result.AfterResponseWarmup,
            cancellationToken).ConfigureAwait(false);
        // Once true is returned, this handler owns the request and has written its reply.
        return true;
    }

    /// <summary>An order refund through the journaled intake, answered as a payment refund is.</summary>
    private async Task<bool> TryHandleHybridEdgePosOrderRefundAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        // Works like the payment check: a missing service or a non-matching request returns false
        // without writing anything.
        if (_hybridEdgePosOrderRefundCommandIntakeServiceV2 is null ||
            !HybridEdgePosOrderRefundCommandIntakeServiceV2.Matches(request))
        {
            return false;
        }

        var result = await _hybridEdgePosOrderRefundCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken)
            .ConfigureAwait(false);
        // Uses the same status mapping as payment refunds, but no warmup runs afterwards. On
        // acceptance the operation id is echoed from the request, not taken from the result.
        await WriteRefundIntakeResponseAsync(
            stream,
            result.Kind switch
            {
                HybridEdgePosOrderRefundIntakeResultKindV2.Accepted => 202,
                HybridEdgePosOrderRefundIntakeResultKindV2.RequiresOnline => 422,
                _ => result.Reason is HybridEdgePosOrderRefundIntakeResultV2.BodyInvalidReason or
                    HybridEdgePosOrderRefundIntakeResultV2.UnsupportedReason ? 400 : 409,
            },
            result.IsAccepted,
            result.Reason,
            result.IsAccepted ? request.OperationId : null,
            result.ReceiptId,
            result.LocalSequence,
            result.ResultSha256,
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The reason phrase follows the status. Any status other than 202, 400 or 409 is labelled
    /// "Unprocessable Entity", which only 422 reaches from the callers here.
    /// </summary>
    private static Task WriteRefundIntakeResponseAsync(
        Stream stream,
        int statusCode,
        bool accepted,
        string reason,
        string? operationId,
        string? receiptId,
        long? localSequence,
        string? resultSha256,
        CancellationToken cancellationToken)
        => WriteResponseAsync(
            stream,
            statusCode,
            statusCode switch
            {
                202 => "Accepted",
                400 => "Bad Request",
                409 => "Conflict",
                _ => "Unprocessable Entity",
            },
            JsonSerializer.Serialize(new
            {
                accepted,
                reason,
                operationId,
                receiptId,
                localSequence,
                resultSha256,
            }, JsonOptions),
            cancellationToken,
            true);

    /// <summary>
    /// The refund-intent routes: a terminal asks the node to compose, from its verified local
    /// evidence, the canonical refund payload of one payment or of order lines (or the order's
    /// returnable lines for a preview). 200 with the intent; 400 for a body that does not parse;
    /// 401 without a lease; 409 when the node refuses it; 503 with the reason when only the cloud
    /// can decide.
    /// </summary>
    private async Task HandleHybridEdgePosRefundIntentAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        // Each branch either sets both the status and the body or writes an error and returns, so
        // the write at the end always has both values set.
        object? body;
        int status;
        try
        {
            // The route is picked by path. A request that is neither a payment refund intent nor
            // an order refund preview is treated as an order refund intent.
            if (IsHybridEdgePosPaymentRefundIntentRequest(request))
            {
                var input = JsonSerializer.Deserialize<HybridEdgePosPaymentRefundLocalIntentRequest>(request.Body, JsonOptions);
                // A body that deserializes to null, a missing lease or a missing composer all go
                // to the error helper, which picks the response in that order.
                if (input is null || lease is null || _hybridEdgePosPaymentRefundLocalIntentComposer is null)
                {
                    await WriteRefundIntentErrorAsync(stream, input is null, lease is null, cancellationToken).ConfigureAwait(false);
                    return;
                }

                var result = await _hybridEdgePosPaymentRefundLocalIntentComposer.ComposeAsync(input, lease, cancellationToken).ConfigureAwait(false);
                // Only the Rejected kind becomes 409. Any other kind that is not accepted becomes
                // 503.
                status = result.IsAccepted ? 200 : result.Kind == HybridEdgePosPaymentRefundLocalIntentResultKind.Rejected ? 409 : 503;
                // The canonical payload bytes are parsed back into a JsonElement, so the response
                // embeds them as a JSON object instead of the base64 string a byte array would
                // serialize to. The value is null when no intent was composed.
                body = new { ready = result.IsAccepted, reason = result.Reason, refundIntent = CanonicalElement(result.RefundIntent?.CreateCanonicalPayload()) };
            }
            else if (IsHybridEdgePosOrderRefundPreviewRequest(request))
            {
                var input = JsonSerializer.Deserialize<HybridEdgePosOrderRefundLocalPreviewRequestV1>(request.Body, JsonOptions);
                if (input is null || lease is null || _hybridEdgePosOrderRefundLocalIntentComposerV1 is null)
                {
                    await WriteRefundIntentErrorAsync(stream, input is null, lease is null, cancellationToken).ConfigureAwait(false);
                    return;
                }

                var result = await _hybridEdgePosOrderRefundLocalIntentComposerV1.PreviewAsync(input, lease, cancellationToken).ConfigureAwait(false);
                // A preview has no 409 case, so every preview that is not accepted becomes 503.
                status = result.IsAccepted ? 200 : 503;
                body = new { ready = result.IsAccepted, reason = result.Reason, items = result.Items };
            }
            else
            {
                var input = JsonSerializer.Deserialize<HybridEdgePosOrderRefundLocalIntentRequestV1>(request.Body, JsonOptions);
                if (input is null || lease is null || _hybridEdgePosOrderRefundLocalIntentComposerV1 is null)
                {
                    await WriteRefundIntentErrorAsync(stream, input is null, lease is null, cancellationToken).ConfigureAwait(false);
                    return;
                }

                var result = await _hybridEdgePosOrderRefundLocalIntentComposerV1.ComposeAsync(input, lease, cancellationToken).ConfigureAwait(false);
                status = result.IsAccepted ? 200 : result.Kind == HybridEdgePosOrderRefundLocalIntentResultKindV1.Rejected ? 409 : 503;
                body = new { ready = result.IsAccepted, reason = result.Reason, refundIntent = CanonicalElement(result.RefundIntent?.CreateCanonicalPayload()) };
            }
        }
        catch (JsonException)
        {
            // Any JsonException raised inside the try block is answered as an invalid request
            // (400). The lease flag passed here has no effect because the invalid flag is checked
            // first.
            await WriteRefundIntentErrorAsync(stream, true, false, cancellationToken).ConfigureAwait(false);
            return;
        }

        // 200 is labelled OK, 409 Conflict, and every other status, which here can only be 503,
        // Service Unavailable.
        await WriteResponseAsync(
            stream,
            status,
            status switch { 200 => "OK", 409 => "Conflict", _ => "Service Unavailable" },
            JsonSerializer.Serialize(body, JsonOptions),
            cancellationToken,
            true).ConfigureAwait(false);
    }

    /// <summary>
    /// Clone detaches the element from the parsed document, so it stays usable after this method
    /// returns and can still be serialized later.
    /// </summary>
    private static JsonElement? CanonicalElement(byte[]? canonical)
        => canonical is null ? null : JsonDocument.Parse(canonical).RootElement.Clone();

    /// <summary>
    /// Invalid input wins over a missing lease, and both win over a missing service. For example, a
    /// request with a null body and no lease is answered 400, not 401.
    /// </summary>
    private static Task WriteRefundIntentErrorAsync(
        Stream stream, bool invalid, bool leaseMissing, CancellationToken cancellationToken)
        => invalid
            ? WriteRouteErrorAsync(stream, 400, "Bad Request", "refund_intent_request_invalid", cancellationToken)
            : leaseMissing
                ? WriteLeaseRequiredAsync(stream, cancellationToken)
                : WriteRouteErrorAsync(stream, 503, "Service Unavailable", "refund_intent_unavailable", cancellationToken);
}

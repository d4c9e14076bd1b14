/*
 * Turns one journal payment claim into a single cloud ingest call and reduces every outcome to
 * either a verified answer or an Uncertain reason. Prepare checks the configured authority once
 * and builds the fixed ingest endpoint. SendAsync then posts the claim's canonical JSON with the
 * device headers. It accepts the reply only when it is a 200 JSON response from that same URI, and
 * passes the parsed body to Classify. Malformed data, transport faults and timeouts become
 * Uncertain results; only the caller's own cancellation escapes as an exception. Request and
 * response buffers are zeroed after each send.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Sends one locally accepted payment claim to the cloud as a canonical ingest request and
/// classifies the answer. An answer counts only when it is the canonical response to exactly this
/// claim; an applied or replayed one also needs its cloud receipt. Everything else is Uncertain,
/// and the dispatcher retries the claim later. The static members classify claims and check
/// receipt evidence for the journal.
/// </summary>
internal sealed class HybridEdgeLocalCurrentPaymentCloudSenderV1 : IHybridEdgeLocalCurrentPaymentCloudSenderV1
{
    /// <summary>
    /// Prepare appends this path to the base URI, and SendAsync checks it again, so a prepared
    /// authority that points anywhere else is not used.
    /// </summary>
    internal const string IngestPath = "/api/hybrid-edge/local-current/payments";
    /// <summary>
    /// Shared by HTTP, I/O and timeout failures, because in each of them the cloud may or may not
    /// have received the claim.
    /// </summary>
    private const string TransportInterruptedReason = "edge_local_current_cloud_transport_interrupted";
    /// <summary>
    /// Passed to the credential format check in Prepare; a longer token is rejected before any
    /// request is built.
    /// </summary>
    private const int MaximumDeviceTokenLength = 256;
    /// <summary>
    /// One budget per claim that covers the headers and the bounded body read, because both use the
    /// same linked token.
    /// </summary>
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private readonly IHttpClientFactory _httpClientFactory;

    internal HybridEdgeLocalCurrentPaymentCloudSenderV1(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
    }

    public HybridEdgeCommandCloudPreparation Prepare(HybridEdgeCommandCloudAuthority authority)
    {
        if (authority is null)
        {
            return HybridEdgeCommandCloudPreparation.Rejected("edge_local_current_cloud_authority_missing");
        }

        // Each check below returns Rejected with its own reason, so the caller learns which part
        // of the authority was unusable.
        if (!HybridEdgeCommandStatusInquiryCloudClientV2.TryResolveApiBaseUri(authority.ApiUrl, out Uri baseUri))
        {
            return HybridEdgeCommandCloudPreparation.Rejected("edge_local_current_cloud_endpoint_invalid");
        }

        if (!HybridEdgeBundleAcquisitionRequest.HasSafeCredentialFormat(authority.DeviceToken, MaximumDeviceTokenLength))
        {
            return HybridEdgeCommandCloudPreparation.Rejected("edge_local_current_cloud_credential_invalid");
        }

        // The id must already be in normalized form. An id that normalization would change is
        // rejected rather than rewritten, so the header carries the claim's device id as is.
        if (!HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(authority.LocalDeviceId, out string localDeviceId)
            || !string.Equals(localDeviceId, authority.LocalDeviceId, StringComparison.Ordinal))
        {
            return HybridEdgeCommandCloudPreparation.Rejected("edge_local_current_cloud_device_invalid");
        }

        return HybridEdgeCommandCloudPreparation.Prepared(new HybridEdgePreparedCommandCloudAuthority(
            new Uri(baseUri, IngestPath),
            authority.DeviceToken,
            localDeviceId,
            authority.DeviceSession));
    }

    public async Task<HybridEdgeLocalCurrentPaymentCloudSendResultV1> SendAsync(
        HybridEdgePreparedCommandCloudAuthority authority,
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentNullException.ThrowIfNull(claim);
        // The path comparison is ordinal, so a case or trailing-slash difference also counts as a
        // wrong endpoint.
        if (!string.Equals(authority.Endpoint.AbsolutePath, IngestPath, StringComparison.Ordinal))
        {
            return HybridEdgeLocalCurrentPaymentCloudSendResultV1.Uncertain("edge_local_current_cloud_endpoint_invalid");
        }

        byte[] requestBody;
        try
        {
            // Building the request re-parses the claim's stored JSON. A malformed claim becomes
            // Uncertain, so it stays retryable instead of throwing out of the dispatch cycle.
            requestBody = CreateRequest(claim).GetCanonicalJsonUtf8();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or JsonException)
        {
            return HybridEdgeLocalCurrentPaymentCloudSendResultV1.Uncertain("edge_local_current_payment_request_invalid");
        }

        // Starts null so the finally block zeroes it only when a body was actually read.
        byte[]? responseBody = null;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A timeout cancels only this linked source, so in the catch filters below it counts
            // as a transport interruption, not as caller cancellation.
            timeout.CancelAfter(RequestTimeout);
            // Not disposed here: the response keeps it as RequestMessage for the redirect check.
            var request = new HttpRequestMessage(HttpMethod.Post, authority.Endpoint);
            // The values are added without header validation; the token's format was already
            // checked in Prepare.
            request.Headers.TryAddWithoutValidation(HybridEdgeTransportHeaders.BridgeDeviceToken, authority.DeviceToken);
            request.Headers.TryAddWithoutValidation(HybridEdgeTransportHeaders.LocalDeviceId, authority.LocalDeviceId);
            request.Content = new ByteArrayContent(requestBody);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            HttpClient client = _httpClientFactory.CreateClient(HybridEdgeCommandStatusInquiryCloudClientV2.HttpClientName);
            using HttpResponseMessage response = await client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
            // A non-200 status, a response from another URI (such as after a redirect), or a
            // non-JSON content type yields Uncertain, keeping the status code for the caller.
            if (response.StatusCode != HttpStatusCode.OK
                || !HybridEdgeCommandStatusInquiryCloudClientV2.IsExpectedResponseUri(response, authority.Endpoint)
                || !HybridEdgeCommandStatusInquiryCloudClientV2.HasJsonContentType(response.Content.Headers.ContentType))
            {
                return HybridEdgeLocalCurrentPaymentCloudSendResultV1.Uncertain(
                    "edge_local_current_cloud_unavailable", response.StatusCode);
            }

            // The read is capped at the response type's canonical maximum; failures while reading
            // or parsing surface as the exceptions caught below.
            responseBody = await HybridEdgeCommandStatusInquiryCloudClientV2.ReadBoundedAsync(
                    response.Content, HybridEdgeLocalCurrentPaymentIngestResponseV1.MaximumCanonicalBytes, timeout.Token)
                .ConfigureAwait(false);
            // Parse can throw on a malformed body, which the next catch turns into
            // response_invalid.
            return Classify(claim, HybridEdgeLocalCurrentPaymentIngestResponseV1.Parse(responseBody), response.StatusCode);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's cancellation is rethrown. An OperationCanceledException from the
            // timeout fails this filter and reaches the transport catch.
            throw;
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or JsonException or FormatException)
        {
            // This catch precedes the transport catch, so argument, format and JSON errors are
            // reported as a bad response rather than an interruption.
            return HybridEdgeLocalCurrentPaymentCloudSendResultV1.Uncertain("edge_local_current_cloud_response_invalid");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or OperationCanceledException or InvalidOperationException)
        {
            return HybridEdgeLocalCurrentPaymentCloudSendResultV1.Uncertain(TransportInterruptedReason);
        }
        finally
        {
            // requestBody is always assigned by this point, because a failure in CreateRequest
            // returns before this try block.
            CryptographicOperations.ZeroMemory(requestBody);
            if (responseBody is not null)
            {
                CryptographicOperations.ZeroMemory(responseBody);
            }
        }
    }

    /// <summary>
    /// Sends the claims one by one; the batch is Verified only when every claim is.
    /// </summary>
    public async Task<HybridEdgeLocalCurrentPaymentCloudBatchSendResultV1> SendBatchAsync(
        HybridEdgePreparedCommandCloudAuthority authority,
        IReadOnlyList<HybridEdgeLocalCurrentPaymentDispatchClaimV1> claims,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(claims);
        // Claims are sent one after another on the same authority. An empty list yields a Verified
        // batch with no items.
        var items = new List<HybridEdgeLocalCurrentPaymentCloudBatchItemSendResultV1>(claims.Count);
        string? uncertainReason = null;
        foreach (HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim in claims)
        {
            // A failed claim does not stop the loop, but caller cancellation propagates out of
            // SendAsync and abandons the remaining claims.
            HybridEdgeLocalCurrentPaymentCloudSendResultV1 result = await SendAsync(authority, claim, cancellationToken)
                .ConfigureAwait(false);
            items.Add(new(claim.OperationId, result));
            if (result.Kind != HybridEdgeLocalCurrentPaymentCloudSendKindV1.Verified)
            {
                // Only the first failure's reason is kept. For results Verified, Uncertain(a),
                // Uncertain(b), the batch is Uncertain(a) with all three items.
                uncertainReason ??= result.Reason;
            }
        }

        return uncertainReason is null
            ? HybridEdgeLocalCurrentPaymentCloudBatchSendResultV1.Verified(items)
            : HybridEdgeLocalCurrentPaymentCloudBatchSendResultV1.Uncertain(uncertainReason, items);
    }

    /// <summary>
    /// Both documents are disposed when this method returns, so Create has to finish with their
    /// root elements inside the call; an absent or empty local result is passed as null.
    /// </summary>
    private static HybridEdgeLocalCurrentPaymentIngestRequestV1 CreateRequest(HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim)
    {
        using JsonDocument payment = JsonDocument.Parse(claim.CanonicalPaymentJsonUtf8);
        using JsonDocument? localResult = claim.CanonicalLocalResultJsonUtf8 is { Length: > 0 } result
            ? JsonDocument.Parse(result)
            : null;
        return HybridEdgeLocalCurrentPaymentIngestRequestV1.Create(
            claim.BusinessId,
            claim.NodeId,
            claim.DeviceId,
            claim.UserId,
            claim.RoleVersion,
            claim.OperationId,
            claim.IdempotencyKey,
            payment.RootElement,
            claim.ExpectedOrderRevision,
            claim.ReceiptId,
            claim.LocalSequence,
            claim.ResultSha256,
            localResult?.RootElement);
    }

    /// <summary>
    /// The response must echo the claim's identity; applied and replayed also need the receipt
    /// evidence the journal checks again when it acks.
    /// </summary>
    private static HybridEdgeLocalCurrentPaymentCloudSendResultV1 Classify(
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim,
        HybridEdgeLocalCurrentPaymentIngestResponseV1 response,
        HttpStatusCode statusCode)
    {
        // All six identity fields must match exactly. A mismatch is Uncertain even when the
        // disposition says applied.
        if (!string.Equals(response.OperationId, claim.OperationId, StringComparison.Ordinal)
            || !string.Equals(response.IdempotencyKey, claim.IdempotencyKey, StringComparison.Ordinal)
            || !string.Equals(response.LocalReceiptId, claim.ReceiptId, StringComparison.Ordinal)
            || response.LocalSequence != claim.LocalSequence
            || response.ExpectedOrderRevision != claim.ExpectedOrderRevision
            || !string.Equals(response.ResultSha256, claim.ResultSha256, StringComparison.Ordinal))
        {
            return HybridEdgeLocalCurrentPaymentCloudSendResultV1.Uncertain(
                "edge_local_current_cloud_response_claim_mismatch", statusCode);
        }

        // An applied or replayed answer without valid receipt evidence matches no arm and becomes
        // null, as does any unknown disposition.
        HybridEdgeLocalCurrentPaymentResponseClassV1? responseClass = response.Disposition switch
        {
            "applied" or "replayed" when HasVerifiedCloudAppliedOrReplayedEvidence(claim, response)
                => HybridEdgeLocalCurrentPaymentResponseClassV1.AppliedOrReplayed,
            "deferred" => HybridEdgeLocalCurrentPaymentResponseClassV1.Deferred,
            "conflict" => HybridEdgeLocalCurrentPaymentResponseClassV1.Conflict,
            "rejected" => HybridEdgeLocalCurrentPaymentResponseClassV1.Rejected,
            _ => null
        };
        // A null class means the answer is Uncertain with receipt_invalid, even though the HTTP
        // call itself succeeded.
        return responseClass is { } verifiedClass
            ? HybridEdgeLocalCurrentPaymentCloudSendResultV1.Verified(response, verifiedClass, statusCode)
            : HybridEdgeLocalCurrentPaymentCloudSendResultV1.Uncertain("edge_local_current_cloud_receipt_invalid", statusCode);
    }

    /// <summary>
    /// Both helpers compare the same command type string. An unreadable payment yields null, so
    /// they return false instead of throwing.
    /// </summary>
    internal static bool IsLocalCurrentReversalClaim(HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim) =>
        string.Equals(ReadCommandType(claim), "payment.reversed", StringComparison.Ordinal);

    internal static bool IsLocalCurrentRefundClaim(HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim) =>
        string.Equals(ReadCommandType(claim), "payment.refunded", StringComparison.Ordinal);

    /// <summary>
    /// Rebase codes of a created payment: the cloud applied it against a newer order revision.
    /// </summary>
    internal static bool IsRebasedPaymentReasonCode(string? reasonCode) =>
        reasonCode is HybridEdgeLocalCurrentPaymentIngestResponseV1.PaymentRebasedReasonCode
            or HybridEdgeLocalCurrentPaymentIngestResponseV1.PaymentOverpaidReasonCode
            or HybridEdgeLocalCurrentPaymentIngestResponseV1.PaymentCourierCollectedReasonCode;

    /// <summary>
    /// An applied or replayed response counts only with a cloud receipt for this exact operation,
    /// key and order that moves the order forward. Outside the rebase codes the receipt must start
    /// from the claim's own revision.
    /// </summary>
    internal static bool HasVerifiedCloudAppliedOrReplayedEvidence(
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim,
        HybridEdgeLocalCurrentPaymentIngestResponseV1 response)
    {
        ArgumentNullException.ThrowIfNull(claim);
        ArgumentNullException.ThrowIfNull(response);
        // The disposition is checked here too, because the journal calls this method directly and
        // not only through Classify.
        if (response.Disposition is not ("applied" or "replayed")
            || response.CloudReceipt is not { } receipt)
        {
            return false;
        }
        // A rebased reason code lets the cloud receipt start from a different order revision than
        // the claim expected.
        bool rebased = HybridEdgeLocalCurrentPaymentIngestResponseV1.IsRebasedReasonCode(
            response.ReasonCode);
        // Example: a claim expecting revision 7 passes with a receipt of 7→8. Under a rebase code,
        // 9→10 also passes. A receipt of 7→7 never does, and the receipt id must be a non-empty
        // hyphenated GUID.
        return string.Equals(receipt.OperationId, claim.OperationId, StringComparison.Ordinal)
            && string.Equals(receipt.IdempotencyKey, claim.IdempotencyKey, StringComparison.Ordinal)
            && string.Equals(receipt.OrderSyncId, claim.OrderStableSyncId, StringComparison.Ordinal)
            && Guid.TryParseExact(receipt.ReceiptId, "D", out Guid receiptId)
            && receiptId != Guid.Empty
            && (rebased || receipt.ExpectedOrderRevision == claim.ExpectedOrderRevision)
            && receipt.ResultingOrderRevision > receipt.ExpectedOrderRevision;
    }

    /// <summary>
    /// Created payments carry operationType at the root; returns carry the operational envelope's
    /// commandType.
    /// </summary>
    private static string? ReadCommandType(HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim)
    {
        ArgumentNullException.ThrowIfNull(claim);
        try
        {
            using JsonDocument document = JsonDocument.Parse(claim.CanonicalPaymentJsonUtf8);
            JsonElement root = document.RootElement;
            // A non-object root has no command type.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            // commandType is checked first and wins when both are strings. A non-string
            // commandType falls through to operationType.
            foreach (string name in (string[])["commandType", "operationType"])
            {
                if (root.TryGetProperty(name, out JsonElement value)
                    && value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString();
                }
            }
            return null;
        }
        catch (JsonException)
        {
            // Malformed JSON yields null, so the claim is treated as neither a reversal nor a
            // refund.
            return null;
        }
    }
}

/*
 * Sends a status inquiry for a command to the cloud and turns the reply into either a Verified
 * result carrying sealed evidence or an Uncertain result with a reason code. Callers first call
 * Prepare, which validates the cloud authority and pins the inquiry endpoint. They then pass that
 * prepared authority to InquireAsync, which refuses any other path, posts the inquiry's canonical
 * JSON and reads the signature headers and a size-bounded body. Verify then checks the reply in
 * order. Only Verify can build a VerificationSeal, because doing so needs the private
 * SealAuthority object, and the verified response type can be built only from a seal. Request and
 * response buffers are zeroed on every exit.
 */
using System.Collections.Immutable;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Response is non-null only for the Verified kind; Uncertain always carries null.
/// </summary>
internal sealed record HybridEdgeCommandStatusInquiryCloudResultV2(
    HybridEdgeCommandStatusInquiryCloudResultKindV2 Kind,
    string Reason,
    HybridEdgeVerifiedCommandStatusInquiryResponseV2? Response)
{
    /// <summary>
    /// Every verified result carries this one fixed reason code, so callers branch on Kind and not
    /// on Reason.
    /// </summary>
    internal static HybridEdgeCommandStatusInquiryCloudResultV2 Verified(
        HybridEdgeVerifiedCommandStatusInquiryResponseV2 response) => new(
            HybridEdgeCommandStatusInquiryCloudResultKindV2.Verified,
            "edge_v2_status_inquiry_response_verified",
            response);

    /// <summary>
    /// Uncertain results keep the specific reason string passed by the client, such as a hash
    /// mismatch or an untrusted key.
    /// </summary>
    internal static HybridEdgeCommandStatusInquiryCloudResultV2 Uncertain(
        string reason) => new(
            HybridEdgeCommandStatusInquiryCloudResultKindV2.Uncertain,
            reason,
            null);

    /// <summary>
    /// Evidence is kept out of the string form so that logging a result never writes the response
    /// or signature.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeCommandStatusInquiryCloudResultV2)} {{ " +
        $"Kind = {Kind}, Reason = {Reason}, Evidence = [PROTECTED] }}";
}

/// <summary>
/// Holds the evidence of one verified answer: the parsed response, the exact body bytes, their
/// hash, the signing key id and the signature, all copied from a seal.
/// </summary>
internal sealed class HybridEdgeVerifiedCommandStatusInquiryResponseV2
{
    /// <summary>
    /// The only way to build this type is from a VerificationSeal, so each instance comes from the
    /// client's verification path.
    /// </summary>
    private HybridEdgeVerifiedCommandStatusInquiryResponseV2(
        HybridEdgeCommandStatusInquiryCloudClientV2.VerificationSeal seal)
    {
        // A null seal throws at once, so no instance can exist without evidence.
        ArgumentNullException.ThrowIfNull(seal);
        Response = seal.Response;
        CanonicalResponseBody = seal.CanonicalResponseBody;
        ResponseSha256 = seal.ResponseSha256;
        SigningKeyId = seal.SigningKeyId;
        Signature = seal.Signature;
    }

    /// <summary>
    /// These properties are read-only and set only from the seal, so the evidence cannot change
    /// after verification.
    /// </summary>
    internal HybridEdgeCommandStatusInquiryResponseV2 Response { get; }
    internal ImmutableArray<byte> CanonicalResponseBody { get; }
    internal string ResponseSha256 { get; }
    internal string SigningKeyId { get; }
    internal string Signature { get; }
    /// <summary>
    /// Derived from the parsed response rather than stored separately, so it always agrees with the
    /// signed body.
    /// </summary>
    internal string InquiryRequestSha256 => Response.InquiryRequestSha256;

    /// <summary>
    /// Public entry point for the private constructor, which keeps the seal requirement in a single
    /// place.
    /// </summary>
    internal static HybridEdgeVerifiedCommandStatusInquiryResponseV2
        CreateFromVerificationSeal(
            HybridEdgeCommandStatusInquiryCloudClientV2.VerificationSeal seal) =>
        new(seal);

    /// <summary>
    /// Shows only the disposition, so the body, hash, key id and signature stay out of logs.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeVerifiedCommandStatusInquiryResponseV2)} {{ " +
        $"Disposition = {Response.Disposition}, Evidence = [PROTECTED] }}";
}

/// <summary>
/// Asks the cloud what became of a command whose dispatch has no verified answer. A reply counts
/// only when its body hashes to the signed header value, round-trips as canonical JSON, is signed
/// by a trusted key under the status-inquiry protocol and answers exactly the inquiry that was
/// sent. Every other outcome is Uncertain, so the row stays ack_uncertain.
/// </summary>
internal sealed class HybridEdgeCommandStatusInquiryCloudClientV2 : IHybridEdgeCommandStatusInquiryCloudClientV2
{
    /// <summary>
    /// Name of the factory client configuration used for every inquiry request.
    /// </summary>
    internal const string HttpClientName = "RenbeVexHybridEdgeCommands";
    /// <summary>
    /// Prepare appends this rooted path to the base URI, and InquireAsync refuses any endpoint
    /// whose path differs from it.
    /// </summary>
    internal const string InquiryPath = "/api/hybrid-edge/commands/status-inquiries";
    /// <summary>
    /// Upper bound on device token length, passed to the credential format check in Prepare.
    /// </summary>
    private const int MaximumDeviceTokenLength = 256;
    /// <summary>
    /// Applied through a linked token source, so it covers both sending the request and reading the
    /// body.
    /// </summary>
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Private token: only this client can build a VerificationSeal.
    /// </summary>
    private static readonly object SealAuthority = new();

    /// <summary>
    /// Supplies the named HttpClient for each inquiry. The factory must be non-null.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Resolves signing key ids to verification keys. A key id it does not know makes the result
    /// Uncertain.
    /// </summary>
    private readonly HybridEdgeBundleTrustKeyRing _trustedKeys;

    internal HybridEdgeCommandStatusInquiryCloudClientV2(
        IHttpClientFactory httpClientFactory,
        HybridEdgeBundleTrustKeyRing trustedKeys)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _trustedKeys = trustedKeys ?? throw new ArgumentNullException(nameof(trustedKeys));
    }

    /// <summary>
    /// The API URL must be absolute https (plain http only on loopback) without user info, the
    /// device token must have a safe format and the local device id must already be normalized.
    /// </summary>
    public HybridEdgeCommandCloudPreparation Prepare(HybridEdgeCommandCloudAuthority authority)
    {
        // A missing authority is returned as a rejection code rather than thrown.
        if (authority is null)
        {
            return HybridEdgeCommandCloudPreparation.Rejected("edge_v2_status_inquiry_authority_missing");
        }

        // The base URI keeps only scheme, host and port, so any path or query in ApiUrl is
        // dropped.
        if (!TryResolveApiBaseUri(authority.ApiUrl, out Uri baseUri))
        {
            return HybridEdgeCommandCloudPreparation.Rejected("edge_v2_status_inquiry_endpoint_invalid");
        }

        if (!HybridEdgeBundleAcquisitionRequest.HasSafeCredentialFormat(
                authority.DeviceToken,
                MaximumDeviceTokenLength))
        {
            return HybridEdgeCommandCloudPreparation.Rejected("edge_v2_status_inquiry_credential_invalid");
        }

        // The device id must already be in normalized form. An id that normalization would change
        // is refused rather than silently rewritten.
        if (!HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(authority.LocalDeviceId, out string localDeviceId)
            || !string.Equals(localDeviceId, authority.LocalDeviceId, StringComparison.Ordinal))
        {
            return HybridEdgeCommandCloudPreparation.Rejected("edge_v2_status_inquiry_device_invalid");
        }

        // Because InquiryPath starts with a slash, combining it with the base URI always yields
        // exactly that path.
        return HybridEdgeCommandCloudPreparation.Prepared(
            new HybridEdgePreparedCommandCloudAuthority(
                new Uri(baseUri, InquiryPath),
                authority.DeviceToken,
                localDeviceId,
                authority.DeviceSession));
    }

    public async Task<HybridEdgeCommandStatusInquiryCloudResultV2> InquireAsync(
        HybridEdgePreparedCommandCloudAuthority authority,
        HybridEdgeCommandStatusInquiryRequestV2 inquiry,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentNullException.ThrowIfNull(inquiry);
        // Only an authority prepared by this client is accepted, so an inquiry never goes to the
        // dispatch endpoint or anywhere else.
        if (!string.Equals(authority.Endpoint.AbsolutePath, InquiryPath, StringComparison.Ordinal))
        {
            return Uncertain("edge_v2_status_inquiry_endpoint_invalid");
        }

        // These same bytes are hashed and sent, so inquirySha256 matches what the cloud received.
        byte[] requestBody = inquiry.GetCanonicalJsonUtf8();
        byte[]? responseBody = null;
        HttpRequestMessage? request = null;
        CancellationTokenSource? timeout = null;
        try
        {
            // The hash is computed inside the try block, so a failure here maps to Uncertain
            // instead of escaping.
            string inquirySha256 = HybridEdgeCommandDispatchGuard.ComputeSha256(requestBody);
            request = new HttpRequestMessage(HttpMethod.Post, authority.Endpoint);
            // Headers are added without parser validation. Their formats were already checked in
            // Prepare.
            request.Headers.TryAddWithoutValidation("X-Bridge-Device-Token", authority.DeviceToken);
            request.Headers.TryAddWithoutValidation(HybridEdgeTransportHeaders.LocalDeviceId, authority.LocalDeviceId);
            request.Content = new ByteArrayContent(requestBody);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            // The linked source fires on either caller cancellation or the 30-second timeout. The
            // catch blocks below tell the two apart.
            timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(RequestTimeout);
            HttpClient client = _httpClientFactory.CreateClient(HttpClientName);
            using HttpResponseMessage response = await client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
            // Only status 200 is accepted, so any other 2xx code is Uncertain too. The request URI
            // must be unchanged and the content type must be JSON in UTF-8.
            if (response.StatusCode != HttpStatusCode.OK
                || !IsExpectedResponseUri(response, authority.Endpoint)
                || !HasJsonContentType(response.Content.Headers.ContentType))
            {
                return Uncertain("edge_v2_status_inquiry_cloud_unavailable");
            }

            // Each of the three signature headers must appear exactly once with a non-empty value.
            if (!TryReadSingleHeader(response, HybridEdgeTransportHeaders.CommandStatusInquiryResponseSha256,
                    out string responseSha256)
                || !TryReadSingleHeader(response, HybridEdgeTransportHeaders.CommandStatusInquiryResponseSigningKeyId,
                    out string signingKeyId)
                || !TryReadSingleHeader(response, HybridEdgeTransportHeaders.CommandStatusInquiryResponseSignature,
                    out string signature))
            {
                return Uncertain("edge_v2_status_inquiry_signature_missing");
            }

            // An oversized body makes ReadBoundedAsync throw InvalidDataException. The catch below
            // turns that into cloud_unavailable.
            responseBody = await ReadBoundedAsync(
                    response.Content,
                    HybridEdgeCommandStatusInquiryResponseV2.MaximumCanonicalResponseBytes,
                    timeout.Token)
                .ConfigureAwait(false);
            return Verify(inquiry, inquirySha256, responseBody, responseSha256, signingKeyId, signature);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Caller cancellation propagates. A cancellation caused only by the timeout falls
            // through to the next catch and becomes Uncertain.
            throw;
        }
        catch (Exception exception) when (
            exception is HttpRequestException
                or IOException
                or OperationCanceledException
                or InvalidOperationException
                or InvalidDataException
                or ArgumentException)
        {
            // A transport failure or timeout proves nothing about the command.
            return Uncertain("edge_v2_status_inquiry_cloud_unavailable");
        }
        finally
        {
            // This cleanup runs on every path, including Verified and thrown results.
            timeout?.Dispose();
            request?.Dispose();
            CryptographicOperations.ZeroMemory(requestBody);
            if (responseBody is not null)
            {
                CryptographicOperations.ZeroMemory(responseBody);
            }
        }
    }

    /// <summary>
    /// Checks run cheapest first: header shapes, body hash, canonical parse, trusted key,
    /// signature, then the claims that bind the answer to this inquiry.
    /// </summary>
    private HybridEdgeCommandStatusInquiryCloudResultV2 Verify(
        HybridEdgeCommandStatusInquiryRequestV2 inquiry,
        string inquirySha256,
        byte[] responseBody,
        string responseSha256,
        string signingKeyId,
        string signature)
    {
        try
        {
            // The signing key id goes through the same shape check as a SHA-256 value, so a
            // malformed id fails before any key lookup.
            HybridEdgeCommandDispatchGuard.ValidateSha256(responseSha256, nameof(responseSha256));
            HybridEdgeCommandDispatchGuard.ValidateSha256(signingKeyId, nameof(signingKeyId));
            HybridEdgeCommandDispatchGuard.ValidateBase64Url(signature, nameof(signature));
        }
        catch (ArgumentException)
        {
            return Uncertain("edge_v2_status_inquiry_response_invalid");
        }

        // Empty or oversized bodies are rejected before hashing. The computed hash is compared
        // with the header value in fixed time.
        if (responseBody.Length == 0
            || responseBody.Length > HybridEdgeCommandStatusInquiryResponseV2.MaximumCanonicalResponseBytes
            || !HybridEdgeCommandDispatchGuard.FixedTimeEqualsSha256(
                HybridEdgeCommandDispatchGuard.ComputeSha256(responseBody),
                responseSha256))
        {
            return Uncertain("edge_v2_status_inquiry_response_hash_mismatch");
        }

        // Starts as an empty array so the finally block can zero it even when Parse throws.
        byte[] canonical = [];
        try
        {
            HybridEdgeCommandStatusInquiryResponseV2 parsed =
                HybridEdgeCommandStatusInquiryResponseV2.Parse(responseBody);
            canonical = parsed.GetCanonicalJsonUtf8();
            // The body must equal its own re-serialized canonical form byte for byte. Any
            // difference in whitespace, key order or encoding fails, and so does a difference in
            // length.
            if (!CryptographicOperations.FixedTimeEquals(responseBody, canonical))
            {
                return Uncertain("edge_v2_status_inquiry_response_invalid");
            }

            // An unknown key id gets its own reason code, separate from a bad signature.
            if (!_trustedKeys.TryCreateVerificationKey(signingKeyId, out ECDsa? verificationKey)
                || verificationKey is null)
            {
                return Uncertain("edge_v2_status_inquiry_response_key_untrusted");
            }

            // The ECDsa key is disposed once the signature check finishes.
            using (verificationKey)
            {
                // The signature is checked over the raw received bytes. Those bytes are already
                // proven canonical and to match the signed hash.
                if (!HybridEdgeCommandStatusInquiryResponseSignatureProtocolV2.Verify(
                        verificationKey,
                        responseBody,
                        signature))
                {
                    return Uncertain("edge_v2_status_inquiry_response_signature_invalid");
                }
            }

            // Binds the answer to this inquiry. Its inquiry hash, original attempt id, operation
            // id and original request hash must all match what was sent.
            if (!HybridEdgeCommandDispatchGuard.FixedTimeEqualsSha256(parsed.InquiryRequestSha256, inquirySha256)
                || !string.Equals(parsed.OriginalAttemptId, inquiry.OriginalAttemptId, StringComparison.Ordinal)
                || !string.Equals(parsed.OperationId, inquiry.OperationId, StringComparison.Ordinal)
                || !HybridEdgeCommandDispatchGuard.FixedTimeEqualsSha256(
                    parsed.OriginalRequestSha256,
                    inquiry.OriginalRequestSha256))
            {
                return Uncertain("edge_v2_status_inquiry_response_claim_mismatch");
            }

            // The seal copies the body, so the result does not depend on the buffer zeroed later.
            return HybridEdgeCommandStatusInquiryCloudResultV2.Verified(
                HybridEdgeVerifiedCommandStatusInquiryResponseV2.CreateFromVerificationSeal(
                    new VerificationSeal(
                        parsed,
                        ImmutableArray.Create(responseBody),
                        responseSha256,
                        signingKeyId,
                        signature,
                        SealAuthority)));
        }
        catch (Exception exception) when (
            exception is ArgumentException
                or CryptographicException
                or FormatException
                or InvalidDataException
                or InvalidOperationException
                or OverflowException
                or System.Text.Json.JsonException)
        {
            // Parse, format and cryptographic errors become response_invalid, which keeps them
            // separate from transport failures.
            return Uncertain("edge_v2_status_inquiry_response_invalid");
        }
        finally
        {
            // The re-serialized copy is wiped whatever the outcome.
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static HybridEdgeCommandStatusInquiryCloudResultV2 Uncertain(string reason) =>
        HybridEdgeCommandStatusInquiryCloudResultV2.Uncertain(reason);

    /// <summary>
    /// Accepts only an absolute http or https URI without user info. Plain http is allowed only for
    /// a loopback host or localhost, so http on any other host returns false.
    /// </summary>
    internal static bool TryResolveApiBaseUri(string? value, out Uri baseUri)
    {
        // On failure the out value is null, so callers must check the return value before using
        // it.
        baseUri = null!;
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out Uri? parsed)
            || parsed.Scheme is not ("http" or "https")
            || !string.IsNullOrEmpty(parsed.UserInfo))
        {
            return false;
        }

        bool loopback = parsed.IsLoopback || parsed.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        if (!parsed.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && !loopback)
        {
            return false;
        }

        // Reduces the URI to scheme and authority. For example, an https URI with a path and query
        // keeps only its host and port.
        baseUri = new Uri(parsed.GetLeftPart(UriPartial.Authority));
        return true;
    }

    /// <summary>
    /// A response whose request URI differs from the one sent, such as after a redirect, is
    /// refused.
    /// </summary>
    internal static bool IsExpectedResponseUri(HttpResponseMessage response, Uri expected)
    {
        // A missing request message or request URI counts as unexpected.
        Uri? actual = response.RequestMessage?.RequestUri;
        return actual is not null
            && Uri.Compare(actual, expected, UriComponents.AbsoluteUri, UriFormat.SafeUnescaped,
                StringComparison.Ordinal) == 0;
    }

    /// <summary>
    /// The media type must be application/json in any case. The charset may be absent or utf-8,
    /// quoted or not. For example, charset="UTF-8" passes and charset=iso-8859-1 fails.
    /// </summary>
    internal static bool HasJsonContentType(MediaTypeHeaderValue? value) =>
        value is not null
        && string.Equals(value.MediaType, "application/json", StringComparison.OrdinalIgnoreCase)
        && (string.IsNullOrEmpty(value.CharSet)
            || string.Equals(value.CharSet.Trim('"'), "utf-8", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A header that repeats, or has a single empty value, is rejected. On failure the out value is
    /// the empty string.
    /// </summary>
    internal static bool TryReadSingleHeader(HttpResponseMessage response, string name, out string value)
    {
        value = string.Empty;
        if (!response.Headers.TryGetValues(name, out IEnumerable<string>? values))
        {
            return false;
        }

        string[] all = values.ToArray();
        if (all.Length != 1 || string.IsNullOrEmpty(all[0]))
        {
            return false;
        }

        value = all[0];
        return true;
    }

    /// <summary>
    /// Reads at most <paramref name="maximumBytes"/>; a declared or actual length above it throws.
    /// </summary>
    internal static async Task<byte[]> ReadBoundedAsync(
        HttpContent content,
        int maximumBytes,
        CancellationToken cancellationToken)
    {
        // A declared length that is negative or over the limit fails before any byte is read.
        if (content.Headers.ContentLength is long declared && (declared < 0 || declared > maximumBytes))
        {
            throw new InvalidDataException("The status inquiry response exceeds its size limit.");
        }

        await using Stream stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // The buffer is one byte larger than the limit so overflow can be detected. With a limit
        // of 1000, a 1001-byte stream fills the buffer, total reaches 1001 and the method throws.
        byte[] buffer = new byte[maximumBytes + 1];
        int total = 0;
        try
        {
            while (total < buffer.Length)
            {
                int read = await stream.ReadAsync(buffer.AsMemory(total), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                total += read;
            }

            if (total > maximumBytes)
            {
                throw new InvalidDataException("The status inquiry response exceeds its size limit.");
            }

            // Returns an exact-length copy. The working buffer is then zeroed in the finally
            // block.
            return buffer.AsSpan(0, total).ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>
    /// The verified parts of one status-inquiry answer. Only this client can create one.
    /// </summary>
    internal sealed class VerificationSeal
    {
        /// <summary>
        /// Takes its values as already verified by Verify. Only the authority token and a null
        /// response are checked here.
        /// </summary>
        internal VerificationSeal(
            HybridEdgeCommandStatusInquiryResponseV2 response,
            ImmutableArray<byte> canonicalResponseBody,
            string responseSha256,
            string signingKeyId,
            string signature,
            object authority)
        {
            // Any other authority object throws, so a seal cannot be forged outside this client.
            if (!ReferenceEquals(authority, SealAuthority))
            {
                throw new InvalidOperationException(
                    "Only the V2 status inquiry client may issue a response seal.");
            }

            // The other values are stored as given. A default ImmutableArray is not rejected here.
            Response = response ?? throw new ArgumentNullException(nameof(response));
            CanonicalResponseBody = canonicalResponseBody;
            ResponseSha256 = responseSha256;
            SigningKeyId = signingKeyId;
            Signature = signature;
        }

        internal HybridEdgeCommandStatusInquiryResponseV2 Response { get; }
        internal ImmutableArray<byte> CanonicalResponseBody { get; }
        internal string ResponseSha256 { get; }
        internal string SigningKeyId { get; }
        internal string Signature { get; }
    }
}

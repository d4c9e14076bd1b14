/*
 * Obtains a cloud-issued writer grant for a paired bridge device through a challenge request
 * followed by an acquire request, then verifies the returned envelope before handing it back.
 * AcquireAsync reads the active admission activation and leases its signing key. When the lease
 * matches the activation, it signs a possession proof over the challenge. When the lease is
 * missing or mismatched, or signing throws, and a simple-trust policy is active, it switches to a
 * keyless exchange bound only to the configured business, device and node. Both paths check the
 * challenge against local identity and a trusted clock, cap response sizes, and report transport,
 * parsing and status failures as a reason string.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Bridge;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Outcome of one attempt: a verified authority with its raw envelope bytes, or nulls plus a reason
/// code. DefinitiveRejection marks failures this client reports as rejections, such as binding or
/// verification mismatches, as opposed to transient ones like timeouts.
/// </summary>
internal sealed record HybridEdgeWriterAuthorityAcquisition(
    HybridEdgeVerifiedWriterAuthority? Authority,
    byte[]? CanonicalEnvelope,
    string Reason,
    bool DefinitiveRejection = false)
{
    internal static HybridEdgeWriterAuthorityAcquisition Failed(
        string reason,
        bool rejected = false)
        => new(null, null, reason, rejected);

    /// <summary>
    /// Set only by AcquireAsync's local Complete function, once the keyless fallback has been
    /// entered.
    /// </summary>
    internal bool KeyUnavailable { get; init; }

    /// <summary>
    /// True in three cases: the keyless fallback ran, the grant itself is keyless, or a bare
    /// failure carries "writer_device_key_preparing". For example, a bare "writer_cloud_timeout"
    /// outside the fallback yields false.
    /// </summary>
    internal bool AwaitsAdmissionKey =>
        KeyUnavailable || Authority?.Payload.IsKeyless == true ||
        (Authority is null && CanonicalEnvelope is null &&
         Reason == "writer_device_key_preparing");
}

/// <summary>
/// With simpleTrust left null, every `simpleTrust?.IsActive == true` test is false, so the keyless
/// fallback can never run.
/// </summary>
internal sealed class HybridEdgeWriterAuthorityCloudClient(
    IHttpClientFactory clients,
    IHybridEdgeOperationAdmissionActivationRecoveryReaderV3 activationReader,
    IHybridEdgeOperationAdmissionSigningKeyProviderV3 keys,
    HybridEdgeWriterAuthorityVerifier verifier,
    IHybridEdgeBundleClockHighWater clock,
    HybridEdgeSimpleTrustPolicy? simpleTrust = null) : IHybridEdgeWriterAuthorityCloudClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when challenges are
    /// deserialized.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    public async Task<HybridEdgeWriterAuthorityAcquisition> AcquireAsync(
        Configuration configuration,
        CancellationToken cancellationToken)
    {
        // `is not > 0` rejects both a null and a non-positive BusinessId. The later `api!` and
        // `DeviceToken!` uses rely on this guard having passed.
        if (!TryResolveEndpoint(configuration.ApiUrl, out var api) ||
            configuration.BusinessId is not > 0 ||
            configuration.DeviceId is null ||
            string.IsNullOrWhiteSpace(configuration.DeviceToken))
        {
            return HybridEdgeWriterAuthorityAcquisition.Failed(
                "writer_pairing_required");
        }
        // The linked source lets the outer catch tell this method's own timeout apart from
        // cancellation by the caller.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        // One 15-second budget covers everything: the activation read, the key lease, both POSTs,
        // the body reads and the clock reads.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        // Read by Complete, so every result produced after the fallback starts, including
        // exceptions caught below, is marked as keyless.
        bool keyless = false;
        try
        {
            var activation = await activationReader.ReadActiveAsync(
                    configuration, timeout.Token).ConfigureAwait(false);
            // The lease is disposed when the method returns. TryAcquireKeyAsync turns an
            // unavailable key into null.
            using var key = activation is null
                ? null
                : await TryAcquireKeyAsync(activation, timeout.Token)
                    .ConfigureAwait(false);
            // The leased key must carry the activation's key id and generation, and its activation
            // receipt must name the same bridge token.
            if (activation is null || key is null ||
                key.SigningKeyId != activation.SigningKeyId ||
                key.KeyGeneration != activation.KeyGeneration ||
                key.ActivationReceipt?.BridgeTokenId != activation.BridgeTokenId)
            {
                if (simpleTrust?.IsActive == true)
                {
                    keyless = true;
                    return Complete(await AcquireKeylessAsync(
                        configuration, api!, timeout.Token).ConfigureAwait(false));
                }
                // Without simple trust, a missing activation or key is transient (the key is still
                // preparing). A key that exists but does not match is reported as a definitive
                // binding failure.
                return activation is null || key is null
                    ? HybridEdgeWriterAuthorityAcquisition.Failed(
                        "writer_device_key_preparing")
                    : HybridEdgeWriterAuthorityAcquisition.Failed(
                        "writer_device_key_binding_invalid", true);
            }
            using var client = clients.CreateClient("RenbeVexApi");
            using var challengeResponse = await PostAsync(client,
                new Uri(api!, "/api/hybrid-edge/writer/challenge"),
                configuration.DeviceToken!,
                new HybridEdgeWriterChallengeRequestV1(
                    activation.NodeId, activation.SigningKeyId,
                    activation.KeyGeneration), timeout.Token)
                .ConfigureAwait(false);
            // Any non-200 status is mapped to a reason by RejectedResponseAsync instead of being
            // thrown.
            if (challengeResponse.StatusCode != HttpStatusCode.OK)
                return await RejectedResponseAsync(challengeResponse,
                    timeout.Token).ConfigureAwait(false);
            // Challenges are capped at 16 KiB, and the raw bytes are zeroed once deserialized.
            var challengeBytes = await ReadBoundedAsync(challengeResponse, 16 * 1024,
                timeout.Token).ConfigureAwait(false);
            HybridEdgeWriterChallengeV1? challenge;
            try
            {
                challenge = JsonSerializer.Deserialize<HybridEdgeWriterChallengeV1>(
                    challengeBytes, JsonOptions);
            }
            finally { CryptographicOperations.ZeroMemory(challengeBytes); }
            var requestTime = await clock.GetTrustedUtcNowAsync(timeout.Token)
                .ConfigureAwait(false);
            // The challenge must echo every activation identity field. It may be issued at most 30
            // s ahead of trusted time. For example, at 12:00:00 an IssuedAt of 12:00:25 passes,
            // 12:00:31 fails, and an ExpiresAt of 12:00:00 fails.
            if (challenge is null ||
                challenge.BusinessId != activation.BusinessId ||
                challenge.BridgeDeviceId != activation.CloudBridgeDeviceId ||
                challenge.BridgeTokenId != activation.BridgeTokenId ||
                challenge.NodeId != activation.NodeId ||
                challenge.SigningKeyId != activation.SigningKeyId ||
                challenge.KeyGeneration != activation.KeyGeneration ||
                challenge.IssuedAtUtc > requestTime.AddSeconds(30) ||
                challenge.ExpiresAtUtc <= requestTime)
            {
                return HybridEdgeWriterAuthorityAcquisition.Failed(
                    "writer_challenge_binding_invalid", true);
            }
            string proof;
            // The filter catches a signing CryptographicException only when simple trust is
            // active. Otherwise it reaches the outer catch and becomes a definitive
            // "writer_evidence_invalid".
            try
            {
                proof = HybridEdgeWriterAuthorityProtocolV1.SignPossession(
                    key.SigningKey, challenge);
            }
            catch (CryptographicException) when (simpleTrust?.IsActive == true)
            {
                keyless = true;
                return Complete(await AcquireKeylessAsync(
                    configuration, api!, timeout.Token).ConfigureAwait(false));
            }
            // The acquire request sends back only the challenge id and the signed proof.
            using var response = await PostAsync(client,
                new Uri(api!, "/api/hybrid-edge/writer/acquire"),
                configuration.DeviceToken!,
                new HybridEdgeWriterAcquireRequestV1(challenge.ChallengeId, proof),
                timeout.Token).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK)
                return await RejectedResponseAsync(response, timeout.Token)
                    .ConfigureAwait(false);
            // On success the envelope bytes are returned to the caller as CanonicalEnvelope, so
            // they are zeroed only on the failure path below.
            var envelope = await ReadBoundedAsync(response, 256 * 1024,
                timeout.Token).ConfigureAwait(false);
            // The clock is read again because time has passed during the second round trip.
            requestTime = await clock.GetTrustedUtcNowAsync(timeout.Token)
                .ConfigureAwait(false);
            // If verification at the current trusted time returns null, the envelope is checked
            // again as of 30 seconds later. A grant the verifier accepts only at that later
            // instant is still taken.
            var authority = verifier.VerifyAt(envelope, activation.BusinessId,
                    activation.NodeId, activation.CloudBridgeDeviceId, requestTime, false)
                ?? verifier.VerifyAt(envelope, activation.BusinessId,
                    activation.NodeId, activation.CloudBridgeDeviceId,
                    requestTime.AddSeconds(30), false);
            // The grant payload must name the same bridge token, signing key and generation as the
            // activation.
            if (authority is null ||
                authority.Payload.BridgeTokenId != activation.BridgeTokenId ||
                authority.Payload.SigningKeyId != activation.SigningKeyId ||
                authority.Payload.KeyGeneration != activation.KeyGeneration)
            {
                CryptographicOperations.ZeroMemory(envelope);
                return HybridEdgeWriterAuthorityAcquisition.Failed(
                    "writer_grant_verification_failed", true);
            }
            return new HybridEdgeWriterAuthorityAcquisition(
                authority, envelope, "writer_grant_verified");
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when this method's 15-second timer fired. The filter lets the caller's
            // own cancellation propagate.
            return Complete(HybridEdgeWriterAuthorityAcquisition.Failed(
                "writer_cloud_timeout"));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            // Transport and stream faults are treated as transient.
            return Complete(HybridEdgeWriterAuthorityAcquisition.Failed(
                "writer_cloud_unavailable"));
        }
        catch (HybridEdgeOperationAdmissionSigningKeyUnavailableException)
        {
            // Not routed through Complete, but the reason alone makes AwaitsAdmissionKey true.
            return HybridEdgeWriterAuthorityAcquisition.Failed(
                "writer_device_key_preparing");
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or
            ArgumentException or CryptographicException)
        {
            // Covers malformed JSON, responses over the size cap, bad arguments and crypto
            // failures. All are reported as definitive evidence failures.
            return Complete(HybridEdgeWriterAuthorityAcquisition.Failed(
                "writer_evidence_invalid", true));
        }

        // In keyless mode DefinitiveRejection is recomputed, so only pairing rejections and
        // ownership conflicts stay definitive. For example, a keyless
        // "writer_grant_verification_failed" is no longer definitive.
        HybridEdgeWriterAuthorityAcquisition Complete(
            HybridEdgeWriterAuthorityAcquisition result) => keyless
            ? result with { KeyUnavailable = true,
                DefinitiveRejection = result.Reason is
                    "writer_pairing_rejected" or "writer_ownership_conflict" }
            : result;
    }

    /// <summary>
    /// Turns the provider's key-unavailable exception into null, so AcquireAsync can decide between
    /// the "preparing" result and the keyless fallback.
    /// </summary>
    private async Task<HybridEdgeOperationAdmissionSigningKeyLeaseV3?>
        TryAcquireKeyAsync(HybridEdgeOperationAdmissionActivationStateV3 activation,
            CancellationToken cancellationToken)
    {
        try
        {
            return await keys.AcquireAsync(
                new HybridEdgeOperationAdmissionSigningIdentityV3(
                    activation.BusinessId, activation.NodeId,
                    activation.CloudBridgeDeviceId, activation.BridgeTokenId),
                cancellationToken).ConfigureAwait(false);
        }
        catch (HybridEdgeOperationAdmissionSigningKeyUnavailableException)
        {
            return null;
        }
    }

    /// <summary>
    /// Identity comes from configuration instead of an activation. The `!.Value` reads depend on
    /// AcquireAsync having already checked BusinessId and DeviceId.
    /// </summary>
    private async Task<HybridEdgeWriterAuthorityAcquisition> AcquireKeylessAsync(
        Configuration configuration, Uri api, CancellationToken cancellationToken)
    {
        var businessId = configuration.BusinessId!.Value;
        var deviceId = configuration.DeviceId!.Value;
        var nodeId = configuration.LocalNode.NodeId;
        if (string.IsNullOrWhiteSpace(nodeId))
            return HybridEdgeWriterAuthorityAcquisition.Failed(
                "writer_pairing_required");
        HybridEdgeWriterChallengeV1? challenge;
        using var client = clients.CreateClient("RenbeVexApi");
        // The challenge request carries no key id and generation 0. Its response is disposed
        // before the acquire request is sent.
        using (var challengeResponse = await PostAsync(client,
            new Uri(api, "/api/hybrid-edge/writer/challenge"),
            configuration.DeviceToken!,
            new HybridEdgeWriterChallengeRequestV1(nodeId, null, 0),
            cancellationToken).ConfigureAwait(false))
        {
            if (challengeResponse.StatusCode != HttpStatusCode.OK)
                return await RejectedResponseAsync(challengeResponse,
                    cancellationToken).ConfigureAwait(false);
            var challengeBytes = await ReadBoundedAsync(challengeResponse,
                16 * 1024, cancellationToken).ConfigureAwait(false);
            try
            {
                challenge = JsonSerializer.Deserialize<HybridEdgeWriterChallengeV1>(
                    challengeBytes, JsonOptions);
            }
            finally { CryptographicOperations.ZeroMemory(challengeBytes); }
        }
        var requestTime = await clock.GetTrustedUtcNowAsync(cancellationToken)
            .ConfigureAwait(false);
        // The bridge token is not known locally, so here it is only required to be non-empty. It
        // is pinned against the grant below.
        if (challenge is null || !challenge.IsKeyless ||
            challenge.ChallengeId == Guid.Empty ||
            challenge.BusinessId != businessId ||
            challenge.BridgeDeviceId != deviceId ||
            challenge.BridgeTokenId == Guid.Empty ||
            challenge.NodeId != nodeId ||
            challenge.IssuedAtUtc > requestTime.AddSeconds(30) ||
            challenge.ExpiresAtUtc <= requestTime)
        {
            return HybridEdgeWriterAuthorityAcquisition.Failed(
                "writer_challenge_binding_invalid", true);
        }
        // A keyless acquire sends a null proof.
        using var response = await PostAsync(client,
            new Uri(api, "/api/hybrid-edge/writer/acquire"),
            configuration.DeviceToken!,
            new HybridEdgeWriterAcquireRequestV1(challenge.ChallengeId, null), cancellationToken)
            .ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK)
            return await RejectedResponseAsync(response, cancellationToken)
                .ConfigureAwait(false);
        var envelope = await ReadBoundedAsync(response, 256 * 1024, cancellationToken)
            .ConfigureAwait(false);
        requestTime = await clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        var authority = verifier.VerifyAt(envelope, businessId, nodeId, deviceId, requestTime, false)
            ?? verifier.VerifyAt(envelope, businessId, nodeId, deviceId,
                requestTime.AddSeconds(30), false);
        // The grant must itself be keyless and carry the bridge token the challenge announced.
        if (authority is null || !authority.Payload.IsKeyless ||
            authority.Payload.BridgeTokenId != challenge.BridgeTokenId)
        {
            CryptographicOperations.ZeroMemory(envelope);
            return HybridEdgeWriterAuthorityAcquisition.Failed(
                "writer_grant_verification_failed", true);
        }
        return new HybridEdgeWriterAuthorityAcquisition(authority, envelope,
            "writer_grant_verified");
    }

    /// <summary>
    /// Translates a non-200 response into a failure reason. Only a 409 body is read.
    /// </summary>
    private static async Task<HybridEdgeWriterAuthorityAcquisition> RejectedResponseAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            var body = Array.Empty<byte>();
            try
            {
                // Conflict bodies are capped at 4 KiB. A missing or non-string "error" property
                // falls through to the retry reason.
                body = await ReadBoundedAsync(response, 4096, cancellationToken)
                    .ConfigureAwait(false);
                using var doc = JsonDocument.Parse(body);
                var error = doc.RootElement.TryGetProperty("error", out var value) &&
                    value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                // Only "writer_already_held" is definitive. The other conflict codes are surfaced
                // as transient reasons.
                return error switch
                {
                    "writer_already_held" => HybridEdgeWriterAuthorityAcquisition.Failed(
                        "writer_ownership_conflict", true),
                    "writer_simple_trust_disabled" =>
                        HybridEdgeWriterAuthorityAcquisition.Failed(
                            "writer_simple_trust_disabled"),
                    "writer_key_generation_rejected" =>
                        HybridEdgeWriterAuthorityAcquisition.Failed(
                            "writer_key_generation_rejected"),
                    _ => HybridEdgeWriterAuthorityAcquisition.Failed(
                        "writer_challenge_retry_required"),
                };
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException)
            {
                // An oversized or unparsable conflict body counts as cloud unavailability, not as
                // a rejection.
                return HybridEdgeWriterAuthorityAcquisition.Failed(
                    "writer_cloud_unavailable");
            }
            finally { CryptographicOperations.ZeroMemory(body); }
        }
        // 401/403 means the device pairing was refused (definitive). 404/405 suggests the server
        // lacks these endpoints. Anything else is transient.
        return response.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                HybridEdgeWriterAuthorityAcquisition.Failed("writer_pairing_rejected", true),
            HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed =>
                HybridEdgeWriterAuthorityAcquisition.Failed("writer_api_upgrade_required"),
            _ => HybridEdgeWriterAuthorityAcquisition.Failed("writer_cloud_unavailable"),
        };
    }

    /// <summary>
    /// ResponseHeadersRead leaves the body unbuffered so ReadBoundedAsync can enforce its cap. The
    /// caller owns and disposes the returned response.
    /// </summary>
    private static async Task<HttpResponseMessage> PostAsync<T>(
        HttpClient client, Uri uri, string token, T body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = JsonContent.Create(body),
        };
        // The device token travels only in this header, not in the JSON body.
        request.Headers.Add("X-Bridge-Device-Token", token);
        return await client.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the body into a new array and throws InvalidDataException as soon as the cap would be
    /// exceeded.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response, int maximumBytes, CancellationToken cancellationToken)
    {
        // The declared Content-Length rejects an oversized body before any read. It may be absent
        // or wrong, so the loop counts bytes as well.
        var declaredLength = response.Content.Headers.ContentLength;
        if (declaredLength > maximumBytes)
            throw new InvalidDataException("Writer response too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(
            cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        try
        {
            while (true)
            {
                var read = await stream.ReadAsync(chunk, cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0) break;
                // For example, with a 16384 cap, holding 16000 bytes and reading 500 more throws
                // before writing them.
                if (buffer.Length + read > maximumBytes)
                    throw new InvalidDataException("Writer response too large.");
                buffer.Write(chunk, 0, read);
            }
            // ToArray copies the data out, which is why only the chunk buffer is zeroed below.
            return buffer.ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(chunk); }
    }

    /// <summary>
    /// Accepts only absolute HTTPS URLs, or plain HTTP to a loopback host, with no user-info part.
    /// </summary>
    private static bool TryResolveEndpoint(string? apiUrl, out Uri? uri)
    {
        uri = null;
        if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out var parsed) ||
            !string.IsNullOrEmpty(parsed.UserInfo) ||
            (parsed.Scheme != Uri.UriSchemeHttps &&
             !(parsed.Scheme == Uri.UriSchemeHttp && parsed.IsLoopback)))
            return false;
        // Keeps only scheme, host and port, so the fixed "/api/..." paths are always resolved from
        // the server root.
        uri = new Uri(parsed.GetLeftPart(UriPartial.Authority));
        return true;
    }
}

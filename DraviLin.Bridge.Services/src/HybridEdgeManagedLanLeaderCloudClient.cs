/*
 * Acquires the managed LAN leader lease from the cloud API in two POSTs, each carrying the device
 * token header. The first asks for a challenge naming node, endpoint and certificate SPKI. The
 * second sends the challenge id with the environment's signature over the challenge, this
 * business, device, node, endpoint and SPKI hash. The returned envelope is verified as a leader
 * bundle for the business, and its payload must name this business, device and node. The payload
 * fields and the raw envelope are then upserted into the local continuity table, one row per
 * business. All of this is skipped while a kept lease of this device and node still has more than
 * RenewBefore left.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Takes the managed LAN leader lease from the cloud for this node's gateway: asks a certificate
/// challenge naming the node, its LAN endpoint and its certificate key, answers it with a
/// signature of that key, and keeps the cloud-signed leader envelope as the continuity record that
/// <see cref="HybridEdgeManagedLanLeaderWorker.PublishKeptLeaderAsync"/> publishes.
/// </summary>
internal sealed class HybridEdgeManagedLanLeaderCloudClient(
    IHttpClientFactory clients,
    ConfigurationService configurationService,
    HybridEdgeBranchAuthorityStore store,
    LocalNodeDatabaseService database,
    HybridEdgeBundleVerifier verifier,
    HybridEdgeManagedLanGatewayEnvironment environment,
    TimeProvider timeProvider,
    ILogger<HybridEdgeManagedLanLeaderCloudClient> logger)
{
    /// <summary>
    /// Both paths are resolved against the configured absolute ApiUrl.
    /// </summary>
    internal const string ChallengePath = "/api/hybrid-edge/lan/leader/challenge";
    internal const string AcquirePath = "/api/hybrid-edge/lan/leader/acquire";
    /// <summary>A kept leader is renewed once less than this is left of it.</summary>
    private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Web defaults read camelCase JSON case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Acquires a new leader lease while managed LAN is on, the Bridge is paired, a LAN address is
    /// set and no kept lease of this node has more than <see cref="RenewBefore"/> left. Failures are
    /// logged and leave the kept lease as it is.
    /// </summary>
    internal async Task AcquireWhenDueAsync(CancellationToken cancellationToken)
    {
        var configuration = configurationService.GetConfiguration();
        // Any unmet precondition returns silently, without logging, and is retried on the next
        // call.
        if (configuration.HybridEdge?.ManagedLanEnabled != true ||
            configuration.BusinessId is not > 0 || configuration.DeviceId is not { } deviceId ||
            string.IsNullOrWhiteSpace(configuration.DeviceToken) ||
            configuration.LocalNode?.NodeId is not { Length: > 0 } nodeId ||
            !Uri.TryCreate(configuration.ApiUrl, UriKind.Absolute, out var api) ||
            environment.TryParseBindAddress(environment.LanAddress ?? string.Empty) is not { } address)
        {
            return;
        }

        var businessId = configuration.BusinessId.Value;
        var kept = await store.ReadCurrentManagedLanLeaderAsync(businessId, cancellationToken).ConfigureAwait(false);
        // A kept lease of another device or node is never reused. Time left is compared strictly:
        // 25 minutes left skips, while exactly 10 minutes or 9 minutes renews.
        if (kept is not null && kept.BridgeDeviceId == deviceId && kept.NodeId == nodeId &&
            kept.ExpiresAtUtc - timeProvider.GetUtcNow() > RenewBefore)
        {
            return;
        }

        try
        {
            var endpoint = environment.EndpointBaseUrlFor(address, environment.LanPort);
            // The raw SPKI is sent base64-encoded in the challenge, while the proof below covers
            // its SHA-256 hash.
            var spki = environment.CertificateSpki;
            using var client = clients.CreateClient("RenbeVexApi");
            using var challengeResponse = await PostAsync(client, new Uri(api, ChallengePath), configuration.DeviceToken!,
                new { nodeId, endpointBaseUrl = endpoint, certificateSpkiBase64 = Convert.ToBase64String(spki) },
                cancellationToken).ConfigureAwait(false);
            // A non-200 status and a null JSON body both count as a refusal and are logged with
            // the status code.
            var challenge = challengeResponse.StatusCode == HttpStatusCode.OK
                ? await challengeResponse.Content.ReadFromJsonAsync<HybridEdgeLanCertificateChallengeV1>(
                    JsonOptions, cancellationToken).ConfigureAwait(false)
                : null;
            if (challenge is null)
            {
                logger.LogWarning("The cloud refused the managed LAN leader challenge ({Status}).", (int)challengeResponse.StatusCode);
                return;
            }

            var proof = environment.SignCertificateProof(HybridEdgeLanProofProtocolV1.CreateCertificateProofInput(
                challenge, businessId, deviceId, nodeId, endpoint, HybridEdgeLanProofProtocolV1.ComputeSpkiSha256(spki)));
            using var response = await PostAsync(client, new Uri(api, AcquirePath), configuration.DeviceToken!,
                new HybridEdgeLanLeaderAcquireRequestV1(challenge.ChallengeId, proof), cancellationToken).ConfigureAwait(false);
            // The body is read whatever the status; only a 200 body is verified.
            var envelope = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // The envelope must verify as a hybrid-edge-lan-leader-v1 bundle for this business,
            // with no branch, this business's leader scope hash and role version 1, checked at the
            // current time.
            var verification = response.StatusCode == HttpStatusCode.OK
                ? verifier.VerifyAt(envelope, new HybridEdgeBundleVerificationContext(
                    "hybrid-edge-lan-leader-v1",
                    businessId,
                    BranchId: null,
                    HybridEdgeLanAuthorityScopeV1.ComputeLeaderScopeSha256(businessId),
                    RoleVersion: 1,
                    HybridEdgeLanAuthorityLimitsV1.MaximumLeaderLifetime,
                    HybridEdgeLanAuthorityLimitsV1.MaximumLeaderLifetime), timeProvider.GetUtcNow())
                : null;
            // Only a valid verification's canonical payload is deserialized; every other outcome
            // leaves leader null.
            var leader = verification is { IsValid: true, Envelope: { } verified }
                ? JsonSerializer.Deserialize<HybridEdgeLanLeaderPayloadV1>(verified.DecodeCanonicalPayloadUtf8(), JsonOptions)
                : null;
            // Even a verified payload is refused when it names another business, bridge device or
            // node.
            if (leader is null || leader.BusinessId != businessId || leader.BridgeDeviceId != deviceId || leader.NodeId != nodeId)
            {
                logger.LogWarning("The cloud's managed LAN leader lease was refused or did not verify ({Status}).", (int)response.StatusCode);
                return;
            }

            // Stored before logging, so the success message appears only after the continuity row
            // is written.
            await KeepAsync(leader, envelope, cancellationToken).ConfigureAwait(false);
            logger.LogInformation(
                "Managed LAN leader lease taken for node {NodeId} at {Endpoint}, fencing epoch {Epoch}, until {ExpiresAtUtc:O}.",
                nodeId, leader.EndpointBaseUrl, leader.FencingEpoch, leader.ExpiresAtUtc);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException
            or ArgumentException or CryptographicException or OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // The filter holds only while the caller's token is not cancelled. After cancellation
            // none of these exceptions is caught and they propagate; before it, a timeout's
            // OperationCanceledException is logged here.
            logger.LogWarning(exception, "The managed LAN leader lease could not be taken.");
        }
    }

    /// <summary>
    /// Upsert keyed by business_id: a new lease replaces the business's previous row whichever node
    /// held it, keeping both the parsed fields and the exact envelope bytes.
    /// </summary>
    private async Task KeepAsync(HybridEdgeLanLeaderPayloadV1 leader, byte[] envelope, CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO hybrid_edge_managed_lan_leader_continuity
    (business_id, node_id, bridge_device_id, fencing_epoch, expires_at_utc, canonical_envelope, envelope_sha256)
VALUES ($businessId, $nodeId, $bridgeDeviceId, $fencingEpoch, $expiresAtUtc, $envelope, $sha256)
ON CONFLICT(business_id) DO UPDATE SET
    node_id = excluded.node_id, bridge_device_id = excluded.bridge_device_id, fencing_epoch = excluded.fencing_epoch,
    expires_at_utc = excluded.expires_at_utc, canonical_envelope = excluded.canonical_envelope,
    envelope_sha256 = excluded.envelope_sha256;
""";
        command.Parameters.AddWithValue("$businessId", leader.BusinessId);
        command.Parameters.AddWithValue("$nodeId", leader.NodeId);
        // "D" format gives the hyphenated GUID form, for example
        // 00000000-0000-0000-0000-000000000000 with lowercase hex.
        command.Parameters.AddWithValue("$bridgeDeviceId", leader.BridgeDeviceId.ToString("D"));
        command.Parameters.AddWithValue("$fencingEpoch", leader.FencingEpoch);
        // Stored as the round-trip "O" text of the UTC instant, so the offset is always +00:00.
        command.Parameters.AddWithValue("$expiresAtUtc", leader.ExpiresAtUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$envelope", envelope);
        // Lowercase hex SHA-256 of the exact envelope bytes stored alongside it.
        command.Parameters.AddWithValue("$sha256", Convert.ToHexStringLower(SHA256.HashData(envelope)));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The request and its JSON content are disposed once the send completes; the caller owns and
    /// disposes the returned response.
    /// </summary>
    private static async Task<HttpResponseMessage> PostAsync<T>(
        HttpClient client, Uri uri, string token, T body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = JsonContent.Create(body) };
        request.Headers.Add("X-Bridge-Device-Token", token);
        return await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }
}

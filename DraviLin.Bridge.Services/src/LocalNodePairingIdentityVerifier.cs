/*
 * Checks a pairing identity proof against the cloud API and turns the answer into a verified or
 * denied result. VerifyAsync first rejects empty or oversized proofs. It then needs a business id,
 * device token, node id and usable base address from configuration, and it skips the call while
 * the shared connectivity state reports a recent cloud failure. It posts the proof with the device
 * token header, then checks the returned business, role version, principal lease and permission
 * list before building a canonical role snapshot JSON. Failed checks, and the HTTP, cancellation
 * and JSON exceptions it catches, come back as Denied results with a reason code.
 */
using System.Collections.Immutable;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The constructor is private, so instances come only from Verified or Denied. The lease token,
/// lease expiry, permissions and snapshot are internal and JsonIgnore, which keeps them out of
/// serialized output.
/// </summary>
public sealed class LocalNodePairingIdentityVerificationResult
{
    private LocalNodePairingIdentityVerificationResult(
        bool isVerified,
        string? userId,
        int? businessId,
        int? roleVersion,
        ImmutableArray<string> grantedPermissions,
        string? roleSnapshotJson,
        string? principalLeaseToken,
        DateTimeOffset? principalLeaseExpiresAtUtc,
        string? denyReason)
    {
        IsVerified = isVerified;
        UserId = userId;
        BusinessId = businessId;
        RoleVersion = roleVersion;
        GrantedPermissions = grantedPermissions;
        RoleSnapshotJson = roleSnapshotJson;
        PrincipalLeaseToken = principalLeaseToken;
        PrincipalLeaseExpiresAtUtc = principalLeaseExpiresAtUtc;
        DenyReason = denyReason;
    }

    public bool IsVerified { get; }
    public string? UserId { get; }
    public int? BusinessId { get; }
    public int? RoleVersion { get; }

    [JsonIgnore]
    internal ImmutableArray<string> GrantedPermissions { get; }

    [JsonIgnore]
    internal string? RoleSnapshotJson { get; }

    [JsonIgnore]
    internal string? PrincipalLeaseToken { get; }

    [JsonIgnore]
    internal DateTimeOffset? PrincipalLeaseExpiresAtUtc { get; }

    public string? DenyReason { get; }

    /// <summary>
    /// Snapshots the permissions into an ImmutableArray and leaves DenyReason null, so a verified
    /// result never carries a deny reason.
    /// </summary>
    public static LocalNodePairingIdentityVerificationResult Verified(
        string userId,
        int businessId,
        int roleVersion,
        IEnumerable<string> grantedPermissions,
        string roleSnapshotJson,
        string principalLeaseToken,
        DateTimeOffset principalLeaseExpiresAtUtc)
        => new(
            true,
            userId,
            businessId,
            roleVersion,
            grantedPermissions.ToImmutableArray(),
            roleSnapshotJson,
            principalLeaseToken,
            principalLeaseExpiresAtUtc,
            null);

    /// <summary>
    /// All identity fields are null, and GrantedPermissions is the empty array rather than a
    /// default one, so callers can enumerate it without a default-array check.
    /// </summary>
    public static LocalNodePairingIdentityVerificationResult Denied(string reason) => new(
        false,
        null,
        null,
        null,
        ImmutableArray<string>.Empty,
        null,
        null,
        null,
        reason);

    /// <summary>
    /// Writes a literal [REDACTED] instead of the lease token, and omits permissions, the role
    /// snapshot and the lease expiry, so logging a result does not expose them.
    /// </summary>
    public override string ToString() => nameof(LocalNodePairingIdentityVerificationResult)
        + $" {{ IsVerified = {IsVerified}, UserId = {UserId}, BusinessId = {BusinessId}, RoleVersion = {RoleVersion}, "
        + "PrincipalLeaseToken = [REDACTED], DenyReason = "
        + $"{DenyReason} }}";
}

public sealed class CloudLocalNodePairingIdentityVerifier : ILocalNodePairingIdentityVerifier
{
    private const string BridgeDeviceTokenHeader = "X-Bridge-Device-Token";
    /// <summary>
    /// Bounds the incoming proof in characters and the returned lease token in UTF-8 bytes.
    /// </summary>
    private const int MaxProofLength = 8192;
    private const int MaxGrantedPermissionCount = 256;
    private const int MaxPermissionCodeLength = 256;
    private const string PairingIdentityValidationEndpoint = "/api/bridge/local-node/pairing-proof/validate";
    private const string CloudVerificationClientName = "RenbeVexApiInteractive";
    /// <summary>
    /// Together with the clock skew below, this caps an accepted lease expiry at now plus 24 hours
    /// and 1 minute.
    /// </summary>
    private static readonly TimeSpan MaxPrincipalLeaseLifetime = TimeSpan.FromHours(24);
    private static readonly TimeSpan PrincipalLeaseClockSkew = TimeSpan.FromMinutes(1);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Internal so IsCloudKnownDown and its callers share the same two-minute window.
    /// </summary>
    internal static readonly TimeSpan CloudKnownDownWindow = TimeSpan.FromMinutes(2);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ConfigurationService _configurationService;
    private readonly ILogger<CloudLocalNodePairingIdentityVerifier> _logger;
    private readonly HybridEdgeCloudConnectivityState? _cloudConnectivity;
    private readonly HybridEdgeLocalOperationalClock? _operationalClock;

    public CloudLocalNodePairingIdentityVerifier(
        IHttpClientFactory httpClientFactory,
        ConfigurationService configurationService,
        ILogger<CloudLocalNodePairingIdentityVerifier> logger,
        HybridEdgeCloudConnectivityState? cloudConnectivity = null)
        : this(httpClientFactory, configurationService, logger, cloudConnectivity, operationalClock: null)
    {
    }

    internal CloudLocalNodePairingIdentityVerifier(
        IHttpClientFactory httpClientFactory,
        ConfigurationService configurationService,
        ILogger<CloudLocalNodePairingIdentityVerifier> logger,
        HybridEdgeCloudConnectivityState? cloudConnectivity,
        HybridEdgeLocalOperationalClock? operationalClock)
    {
        _httpClientFactory = httpClientFactory;
        _configurationService = configurationService;
        _logger = logger;
        _cloudConnectivity = cloudConnectivity;
        _operationalClock = operationalClock;
    }

    /// <summary>
    /// Returns true only when a snapshot exists, reports the cloud unreachable, and has a last
    /// attempt no more than two minutes old. For example, a failed attempt 90 seconds ago returns
    /// true, while one 3 minutes ago returns false, so verification tries the cloud again. A null
    /// snapshot or a null LastAttemptUtc also returns false.
    /// </summary>
    internal static bool IsCloudKnownDown(
        HybridEdgeCloudConnectivitySnapshot? snapshot,
        DateTimeOffset nowUtc)
    {
        return snapshot is not null &&
               !snapshot.IsReachable &&
               snapshot.LastAttemptUtc is { } lastAttempt &&
               nowUtc - lastAttempt <= CloudKnownDownWindow;
    }

    public async Task<LocalNodePairingIdentityVerificationResult> VerifyAsync(
        string identityProofToken,
        string pairingId,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        // Length is measured before trimming, and a whitespace-only proof is rejected here as
        // well.
        if (string.IsNullOrWhiteSpace(identityProofToken) || identityProofToken.Length > MaxProofLength)
        {
            return LocalNodePairingIdentityVerificationResult.Denied("identity_proof_required");
        }

        var config = _configurationService.GetConfiguration();
        config.LocalNode.EnsureDefaults();
        // The "is not > 0" pattern rejects both a null and a non-positive BusinessId.
        // Configuration gaps report identity_verifier_unavailable, which keeps them apart from a
        // proof the cloud rejected.
        if (config.BusinessId is not > 0 ||
            string.IsNullOrWhiteSpace(config.DeviceToken) ||
            string.IsNullOrWhiteSpace(config.LocalNode.NodeId) ||
            !TryResolveSecureApiBaseUri(config.ApiUrl, out var apiBaseUri))
        {
            return LocalNodePairingIdentityVerificationResult.Denied("identity_verifier_unavailable");
        }

        // When no connectivity state was injected, the snapshot is null and the request always
        // goes out. This check uses system time rather than the operational clock.
        if (IsCloudKnownDown(_cloudConnectivity?.GetSnapshot(), DateTimeOffset.UtcNow))
        {
            _logger.LogInformation(
                "Local Node pairing identity proof validation skipped: Cloud is unreachable.");
            return LocalNodePairingIdentityVerificationResult.Denied("identity_verifier_unavailable");
        }

        // The base is already reduced to scheme, host and port, and the endpoint is an absolute
        // path, so the request always targets that path at the root.
        var endpoint = new Uri(apiBaseUri, PairingIdentityValidationEndpoint);
        // Only the proof is trimmed; pairingId and deviceId are sent exactly as passed, and the
        // node id comes from configuration.
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(
                new PairingProofValidationRequest(
                    identityProofToken.Trim(),
                    pairingId,
                    config.LocalNode.NodeId,
                    deviceId),
                options: JsonOptions)
        };
        // TryAddWithoutValidation skips header format checks, and its return value is ignored.
        request.Headers.TryAddWithoutValidation(BridgeDeviceTokenHeader, config.DeviceToken);

        try
        {
            using var client = _httpClientFactory.CreateClient(CloudVerificationClientName);
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed later
            // by ReadFromJsonAsync.
            using var response = await client.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);

            // Every non-success status, including server errors, is reported as a rejected proof
            // rather than as an unavailable verifier.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Local Node pairing identity proof validation was denied with status {StatusCode}.",
                    response.StatusCode);
                return LocalNodePairingIdentityVerificationResult.Denied("identity_proof_rejected");
            }

            var identity = await response.Content
                .ReadFromJsonAsync<PairingIdentityResponse>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // A JSON null body yields a null identity. A missing or empty userId deserializes to
            // Guid.Empty, and both cases share the business-mismatch reason.
            if (identity is null || identity.UserId == Guid.Empty || identity.BusinessId != config.BusinessId)
            {
                return LocalNodePairingIdentityVerificationResult.Denied("identity_business_mismatch");
            }

            if (identity.RoleVersion <= 0)
            {
                return LocalNodePairingIdentityVerificationResult.Denied("identity_role_version_invalid");
            }

            // The token is measured in UTF-8 bytes, so a token made of non-ASCII characters
            // reaches the limit with fewer characters.
            if (string.IsNullOrWhiteSpace(identity.PrincipalLeaseToken) ||
                Encoding.UTF8.GetByteCount(identity.PrincipalLeaseToken) > MaxProofLength ||
                identity.PrincipalLeaseExpiresAtUtc is null)
            {
                return LocalNodePairingIdentityVerificationResult.Denied("identity_principal_lease_invalid");
            }

            // Prefers the operational clock's anchored time. It falls back to system UTC when no
            // clock was injected or the clock returns no value.
            var nowUtc = _operationalClock?.TryReadAnchoredUtcNow() ?? DateTimeOffset.UtcNow;
            // An expiry exactly equal to now already counts as expired.
            if (identity.PrincipalLeaseExpiresAtUtc.Value <= nowUtc)
            {
                return LocalNodePairingIdentityVerificationResult.Denied("identity_principal_lease_expired");
            }

            // With now at 10:00, the latest accepted expiry is 10:01 the next day. An expiry of
            // 10:02 that day is denied as invalid, not as expired.
            var maxLeaseExpiry = nowUtc.Add(MaxPrincipalLeaseLifetime).Add(PrincipalLeaseClockSkew);
            if (identity.PrincipalLeaseExpiresAtUtc.Value > maxLeaseExpiry)
            {
                return LocalNodePairingIdentityVerificationResult.Denied("identity_principal_lease_invalid");
            }

            if (!TryCreateRoleSnapshotJson(identity, out var roleSnapshotJson))
            {
                return LocalNodePairingIdentityVerificationResult.Denied("identity_permission_snapshot_invalid");
            }

            // UserId is formatted as a hyphenated GUID, matching the format written into the role
            // snapshot. The length check above ran on the untrimmed token, and the trimmed token
            // is what gets stored.
            return LocalNodePairingIdentityVerificationResult.Verified(
                identity.UserId.ToString("D"),
                identity.BusinessId,
                identity.RoleVersion,
                identity.GrantedPermissions,
                roleSnapshotJson,
                identity.PrincipalLeaseToken.Trim(),
                identity.PrincipalLeaseExpiresAtUtc.Value);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            // A TaskCanceledException, whether from the caller's token or an HttpClient timeout,
            // is returned as identity_verifier_unavailable rather than rethrown.
            _logger.LogWarning(
                exception,
                "Local Node pairing identity proof validation could not reach the authoritative API.");
            return LocalNodePairingIdentityVerificationResult.Denied("identity_verifier_unavailable");
        }
    }

    /// <summary>
    /// Accepts an absolute http or https address without user info. Plain http is allowed only for
    /// a loopback host or "localhost". Uri.Scheme is lowercase, so the scheme pattern matches
    /// regardless of how the configuration spells it. Any path, query or fragment is dropped,
    /// leaving only scheme, host and port.
    /// </summary>
    private static bool TryResolveSecureApiBaseUri(string? value, out Uri baseUri)
    {
        // The null assignment only satisfies the out parameter on the false paths; callers use
        // baseUri only after a true return.
        baseUri = null!;
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var configured) ||
            configured.Scheme is not ("https" or "http") ||
            !string.IsNullOrEmpty(configured.UserInfo))
        {
            return false;
        }

        var isLoopback = configured.IsLoopback || configured.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        if (!configured.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && !isLoopback)
        {
            return false;
        }

        baseUri = new Uri(configured.GetLeftPart(UriPartial.Authority));
        return true;
    }

    /// <summary>
    /// The list must be non-null and hold at most 256 entries. Each entry must be non-blank, at
    /// most 256 characters, free of surrounding whitespace and control characters, and strictly
    /// greater in ordinal order than the one before. So ["orders.read","orders.write"] passes,
    /// while ["b","a"] or ["a","a"] fail. An empty list passes and produces an empty permissions
    /// array.
    /// </summary>
    private static bool TryCreateRoleSnapshotJson(
        PairingIdentityResponse identity,
        out string roleSnapshotJson)
    {
        roleSnapshotJson = string.Empty;
        if (identity.GrantedPermissions is null || identity.GrantedPermissions.Count > MaxGrantedPermissionCount)
        {
            return false;
        }

        var permissions = new List<string>(identity.GrantedPermissions.Count);
        string? previous = null;
        foreach (var permission in identity.GrantedPermissions)
        {
            // The && conditions bind tighter than ||, so the ordinal comparison runs only once a
            // previous entry exists. Strict ordering also rules out duplicates.
            if (string.IsNullOrWhiteSpace(permission) ||
                permission.Length > MaxPermissionCodeLength ||
                !string.Equals(permission, permission.Trim(), StringComparison.Ordinal) ||
                permission.Any(char.IsControl) ||
                previous is not null &&
                string.CompareOrdinal(previous, permission) >= 0)
            {
                return false;
            }

            permissions.Add(permission);
            previous = permission;
        }

        // Web defaults give camelCase property names. Because the input is already checked to be
        // sorted and free of duplicates, the same identity always serializes to the same string.
        roleSnapshotJson = JsonSerializer.Serialize(
            new
            {
                BusinessId = identity.BusinessId,
                UserId = identity.UserId.ToString("D"),
                RoleVersion = identity.RoleVersion,
                IsBusinessOwner = identity.IsBusinessOwner,
                Permissions = permissions
            },
            JsonOptions);
        return true;
    }

    /// <summary>
    /// Serialized with the Web options, so the body fields are proofToken, pairingId, nodeId and
    /// deviceId.
    /// </summary>
    private sealed record PairingProofValidationRequest(
        string ProofToken,
        string PairingId,
        string NodeId,
        string DeviceId);

    /// <summary>
    /// Web options match property names case-insensitively. The non-nullable reference members can
    /// still arrive as null from JSON, which is why VerifyAsync and TryCreateRoleSnapshotJson test
    /// them for null.
    /// </summary>
    private sealed record PairingIdentityResponse(
        Guid UserId,
        int BusinessId,
        int RoleVersion,
        bool IsBusinessOwner,
        IReadOnlyList<string> GrantedPermissions,
        string PrincipalLeaseToken,
        DateTimeOffset? PrincipalLeaseExpiresAtUtc);
}

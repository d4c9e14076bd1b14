/*
 * Validates and normalizes every field of a LAN session grant in the constructor, so any instance
 * holds trimmed, bounded identities, a lowercase SHA-256 thumbprint, canonical Base64 key text,
 * sorted distinct permissions and a UTC lifetime whose expiry follows its issue time. The
 * constructor checks fields in order and throws on the first bad one. IsCurrent tests a time
 * against the stored window. ToBinding passes most fields, leaving out the session id, public key
 * and leader device, to a binding record. The public helpers NormalizeSha256 and
 * NormalizeBoundedBase64 both build on NormalizeIdentity.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgeLanSessionGrantPayloadV1
{
    /// <summary>
    /// Matches lowercase only; NormalizeSha256 lowercases first, so uppercase hex input is still
    /// accepted.
    /// </summary>
    private static readonly Regex Sha256Hex = new(
        "^[0-9a-f]{64}$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    
    public HybridEdgeLanSessionGrantPayloadV1(
        Guid sessionId,
        Guid userId,
        int businessId,
        int roleVersion,
        string clientDeviceId,
        string clientPublicKeySpkiBase64,
        string clientKeyThumbprintSha256,
        Guid leaderBridgeDeviceId,
        string nodeId,
        long fencingEpoch,
        ImmutableArray<string> permissions,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc)
    {
        if (sessionId == Guid.Empty || userId == Guid.Empty || leaderBridgeDeviceId == Guid.Empty)
            throw new ArgumentException("Session, user, and leader device identities are required.");
        SessionId = sessionId;
        UserId = userId;
        if (businessId <= 0) throw new ArgumentOutOfRangeException(nameof(businessId));
        BusinessId = businessId;
        if (roleVersion <= 0) throw new ArgumentOutOfRangeException(nameof(roleVersion));
        RoleVersion = roleVersion;
        ClientDeviceId = NormalizeIdentity(clientDeviceId, 128, nameof(clientDeviceId));
        ClientPublicKeySpkiBase64 = NormalizeBoundedBase64(clientPublicKeySpkiBase64, 1024,
            nameof(clientPublicKeySpkiBase64));
        ClientKeyThumbprintSha256 = NormalizeSha256(clientKeyThumbprintSha256,
            nameof(clientKeyThumbprintSha256));
        LeaderBridgeDeviceId = leaderBridgeDeviceId;
        NodeId = NormalizeIdentity(nodeId, 128, nameof(nodeId));
        if (fencingEpoch <= 0) throw new ArgumentOutOfRangeException(nameof(fencingEpoch));
        FencingEpoch = fencingEpoch;
        Permissions = NormalizePermissions(permissions);
        ValidateLifetime(issuedAtUtc, expiresAtUtc, "LAN session");
        // The lifetime is validated on the converted instants, and the values are stored with a
        // zero offset.
        IssuedAtUtc = issuedAtUtc.ToUniversalTime();
        ExpiresAtUtc = expiresAtUtc.ToUniversalTime();
    }

    public int ContractVersion => 1;
    public Guid SessionId { get; }
    public Guid UserId { get; }
    public int BusinessId { get; }
    public int RoleVersion { get; }
    public string ClientDeviceId { get; }
    public string ClientPublicKeySpkiBase64 { get; }
    public string ClientKeyThumbprintSha256 { get; }
    public Guid LeaderBridgeDeviceId { get; }
    public string NodeId { get; }
    public long FencingEpoch { get; }
    public ImmutableArray<string> Permissions { get; }
    public DateTimeOffset IssuedAtUtc { get; }
    public DateTimeOffset ExpiresAtUtc { get; }

    /// <summary>
    /// The window is half-open: the grant is current at exactly IssuedAtUtc and no longer current
    /// at exactly ExpiresAtUtc.
    /// </summary>
    public bool IsCurrent(DateTimeOffset nowUtc) =>
        IssuedAtUtc <= nowUtc.ToUniversalTime() && ExpiresAtUtc > nowUtc.ToUniversalTime();

    public HybridEdgeLanPrincipalSessionBindingV1 ToBinding() => new(
        UserId, BusinessId, RoleVersion, ClientDeviceId, ClientKeyThumbprintSha256, NodeId,
        FencingEpoch, this.Permissions, IssuedAtUtc, ExpiresAtUtc);

    private static ImmutableArray<string> NormalizePermissions(IEnumerable<string> permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        // Duplicates collapse after trimming, so ["read", " read"] yields one entry. Take(257)
        // keeps one item past the cap so the check below can tell 256 from too many.
        var normalized = permissions.Select(permission =>
                NormalizeIdentity(permission, 256, nameof(permissions)))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(permission => permission, StringComparer.Ordinal)
            .Take(257).ToImmutableArray();
        // Fails on an empty input or on more than 256 distinct permissions.
        if (normalized.Length is <= 0 or > 256)
            throw new ArgumentException("The permission set is empty or exceeds its bounded format.",
                nameof(permissions));
        return normalized;
    }

    public static string NormalizeSha256(string? value, string name)
    {
        // The 64-character limit plus the anchored pattern demand exactly 64 hex digits, so a
        // 63-character value passes here but fails the regex.
        var normalized = NormalizeIdentity(value, 64, name).ToLowerInvariant();
        if (!Sha256Hex.IsMatch(normalized))
            throw new ArgumentException("A lowercase SHA-256 value is required.", name);
        return normalized;
    }

    public static string NormalizeIdentity(string? value, int maximumLength, string name)
    {
        // Trimming comes before the length and control-character checks, so outer padding is
        // dropped, while control characters inside the value still cause rejection.
        var normalized = value?.Trim();
        if (string.IsNullOrWhiteSpace(normalized) ||
            normalized.Length > maximumLength ||
            normalized.Any(char.IsControl))
        {
            throw new ArgumentException($"{name} is missing or exceeds its bounded format.", name);
        }
        return normalized;
    }

    public static string NormalizeBoundedBase64(string? value,
        int maximumDecodedBytes, string name)
    {
        // The text limit is twice the byte limit: 1024 bytes allows 2048 characters. Base64 needs
        // about four characters per three bytes, so this is only a loose pre-filter. checked
        // throws OverflowException for a very large limit.
        var normalized = NormalizeIdentity(value, checked(maximumDecodedBytes * 2), name);
        byte[] decoded;
        try { decoded = Convert.FromBase64String(normalized); }
        catch (FormatException exception) { throw new ArgumentException("A canonical Base64 value is required.", name, exception); }
        try
        {
            // Re-encoding and comparing ordinally rejects input that FromBase64String tolerates
            // but that does not round-trip, such as inner whitespace.
            if (decoded.Length == 0 || decoded.Length > maximumDecodedBytes ||
                !string.Equals(Convert.ToBase64String(decoded), normalized, StringComparison.Ordinal))
            { throw new ArgumentException("The Base64 value exceeds its bounded canonical format.", name); }
        }
        finally { CryptographicOperations.ZeroMemory(decoded); }
        return normalized;
    }

    internal static void ValidateLifetime(DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc, string subject)
    {
        var issued = issuedAtUtc.ToUniversalTime();
        var expires = expiresAtUtc.ToUniversalTime();
        // A default issue time counts as unset, and expiry must be strictly later, so a
        // zero-length lifetime is rejected.
        if (issued == default || expires <= issued)
        {
            throw new ArgumentException($"The {subject} lifetime is invalid.",
                nameof(expiresAtUtc));
        }
    }
}

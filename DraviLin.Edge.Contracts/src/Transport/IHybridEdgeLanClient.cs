/*
 * Defines the string vocabularies for Edge readiness and LAN gateway lifecycle states, plus the
 * validated leader descriptor record. Each IsKnown method matches its value against the class's
 * constants exactly and returns false for null. The descriptor constructor validates and
 * normalizes every argument in order and throws on the first failure, so any instance that exists
 * holds only checked values. IsCurrent tests its validity window, and ToString keeps the signature
 * out of logs.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Canonical Edge readiness states.
/// </summary>
public static class HybridEdgeLanReadinessStates
{
    public const string Online = "Online";
    public const string LanOperational = "LanOperational";
    public const string SyncPending = "SyncPending";
    public const string RestrictedOffline = "RestrictedOffline";
    public const string OperationRequiresInternet = "OperationRequiresInternet";
    public const string LanUnavailable = "LanUnavailable";
    public const string RepairRequired = "RepairRequired";

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "online" is not known.
    /// </summary>
    public static bool IsKnown(string? value) => value is Online or LanOperational
        or LanUnavailable or RepairRequired or SyncPending or RestrictedOffline
        or OperationRequiresInternet;
}

/// <summary>
/// Distinct operator-visible gateway lifecycle states. LoopbackFallback is
/// safe fallback, never an online/LAN operational success state.
/// </summary>
public static class HybridEdgeManagedLanGatewayStates
{
    public const string DisabledByServer = "DisabledByServer";
    public const string WaitingForPairing = "WaitingForPairing";
    public const string WaitingForLeaderLease = "WaitingForLeaderLease";
    public const string WaitingForPrivateNetwork = "WaitingForPrivateNetwork";
    public const string WaitingForCertificate = "WaitingForCertificate";
    public const string WaitingForDeviceBoundSession = "WaitingForDeviceBoundSession";
    public const string WaitingForRuntimeIntegrity = "WaitingForRuntimeIntegrity";
    public const string WaitingForFirewall = "WaitingForFirewall";
    public const string LoopbackFallback = "LoopbackFallback";
    public const string Operational = "Operational";

    /// <summary>
    /// Lists all ten gateway states; any other spelling or casing returns false.
    /// </summary>
    public static bool IsKnown(string? value) => value is DisabledByServer
        or LoopbackFallback or WaitingForPairing or WaitingForLeaderLease or
        WaitingForCertificate or WaitingForPrivateNetwork or
        WaitingForDeviceBoundSession or WaitingForRuntimeIntegrity or
        WaitingForFirewall or Operational;
}

/// <summary>
/// Signed description of the current LAN leader, its HTTPS endpoint and
/// the SPKI fingerprint of its certificate.
/// </summary>
public sealed record HybridEdgeLanLeaderDescriptorV1
{
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; callers lower-case the input before matching.
    /// </summary>
    private static readonly Regex Sha256Hex = new(
        "^[0-9a-f]{64}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Validation follows parameter order and throws on the first bad argument. Identifiers and the
    /// signature are trimmed and length-capped, and the endpoint is rebuilt in canonical form.
    /// </summary>
    public HybridEdgeLanLeaderDescriptorV1(
        int businessId,
        Guid bridgeDeviceId,
        string nodeId,
        long fencingEpoch,
        string endpointBaseUrl,
        string certificateSpkiSha256,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc,
        string signingKeyId,
        string signature)
    {
        if (businessId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(businessId));
        }

        if (bridgeDeviceId == Guid.Empty)
        {
            throw new ArgumentException(
                "Bridge device identity is required.", nameof(bridgeDeviceId));
        }

        BusinessId = businessId;
        BridgeDeviceId = bridgeDeviceId;
        NodeId = NormalizeIdentity(nodeId, 128, nameof(nodeId));

        if (fencingEpoch <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fencingEpoch));
        }

        FencingEpoch = fencingEpoch;
        EndpointBaseUrl = NormalizeHttpsEndpoint(endpointBaseUrl);
        CertificateSpkiSha256 = NormalizeSha256(
            certificateSpkiSha256, nameof(certificateSpkiSha256));
        ValidateLifetime(issuedAtUtc, expiresAtUtc);
        IssuedAtUtc = issuedAtUtc;
        ExpiresAtUtc = expiresAtUtc;
        SigningKeyId = NormalizeIdentity(signingKeyId, 128, nameof(signingKeyId));
        // The signature is stored as trimmed text up to 8192 characters and is not verified here.
        Signature = NormalizeIdentity(signature, 8192, nameof(signature));
    }

    public int ContractVersion => 1;

    public int BusinessId { get; }

    public Guid BridgeDeviceId { get; }

    public string NodeId { get; }

    public long FencingEpoch { get; }

    public string EndpointBaseUrl { get; }

    public string CertificateSpkiSha256 { get; }

    public DateTimeOffset IssuedAtUtc { get; }

    public DateTimeOffset ExpiresAtUtc { get; }

    public string SigningKeyId { get; }

    public string Signature { get; }

    /// <summary>
    /// The window is half-open: true at exactly IssuedAtUtc, false at exactly ExpiresAtUtc.
    /// </summary>
    public bool IsCurrent(DateTimeOffset nowUtc)
    {
        var now = nowUtc.ToUniversalTime();
        return IssuedAtUtc <= now && ExpiresAtUtc > now;
    }

    /// <summary>
    /// Signature is replaced by [REDACTED], and SigningKeyId and IssuedAtUtc are omitted from the
    /// text.
    /// </summary>
    public override string ToString()
    {
        return $"{nameof(HybridEdgeLanLeaderDescriptorV1)} {{ " +
            $"BusinessId = {BusinessId}, BridgeDeviceId = {BridgeDeviceId}, " +
            $"NodeId = {NodeId}, FencingEpoch = {FencingEpoch}, " +
            $"EndpointBaseUrl = {EndpointBaseUrl}, " +
            $"CertificateSpkiSha256 = {CertificateSpkiSha256}, " +
            $"ExpiresAtUtc = {ExpiresAtUtc:O}, Signature = [REDACTED] }}";
    }

    /// <summary>
    /// Length is measured after trimming, so "  abc  " passes a limit of 3 and returns "abc"; null,
    /// empty and all-whitespace values throw.
    /// </summary>
    internal static string NormalizeIdentity(
        string? value, int maximumLength, string name)
    {
        var normalized = value?.Trim();

        if (string.IsNullOrWhiteSpace(normalized) ||
            normalized.Length > maximumLength)
        {
            throw new ArgumentException(
                $"{name} is required and must not exceed {maximumLength} characters.",
                name);
        }

        return normalized;
    }

    /// <summary>
    /// Accepts only an absolute https URL with a host, no user info, query or fragment, and a bare
    /// "/" path.
    /// </summary>
    private static string NormalizeHttpsEndpoint(string? value)
    {
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            uri.AbsolutePath != "/")
        {
            throw new ArgumentException(
                "A canonical HTTPS LAN endpoint is required.", nameof(value));
        }

        // Refuses localhost, loopback addresses and the IPv4 and IPv6 any addresses, so the
        // endpoint names a reachable LAN host.
        if (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            (IPAddress.TryParse(uri.Host, out var address) &&
             (IPAddress.IsLoopback(address) ||
              address.Equals(IPAddress.Any) ||
              address.Equals(IPAddress.IPv6Any))))
        {
            throw new ArgumentException(
                "A non-loopback, non-wildcard HTTPS endpoint is required.",
                nameof(value));
        }

        var builder = new UriBuilder(Uri.UriSchemeHttps, uri.Host, uri.Port);
        return builder.Uri.AbsoluteUri.TrimEnd('/');
    }

    private static string NormalizeSha256(string? value, string name)
    {
        // Upper-case hex is lowered first, so it is accepted, and the 64-character cap runs before
        // the regex.
        var normalized = NormalizeIdentity(value, 64, name).ToLowerInvariant();

        if (!Sha256Hex.IsMatch(normalized))
        {
            throw new ArgumentException(
                "A lowercase SHA-256 fingerprint is required.", name);
        }

        return normalized;
    }

    private static void ValidateLifetime(
        DateTimeOffset issuedAtUtc, DateTimeOffset expiresAtUtc)
    {
        // An unset issue time or an expiry at or before issue throws, so every descriptor has a
        // positive lifetime.
        if (issuedAtUtc == default || expiresAtUtc <= issuedAtUtc)
        {
            throw new ArgumentException(
                "The leader descriptor lifetime must be positive.",
                nameof(expiresAtUtc));
        }
    }
}

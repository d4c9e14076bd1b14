/*
 * Holds the data types that move a principal lease for a local node through rotation, protected
 * storage and resolution. A rotation request pairs the five identity fields with the new token,
 * the token it expects to replace, the new expiry and a trusted current time. A prepared lease and
 * a stored lease carry the token only as bytes. A resolved lease is either a verified token with
 * its expiry or a deny reason. Every ToString prints "[REDACTED]" in place of token material, so
 * logging one of these objects does not expose a token.
 */
using System;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Immutable input for one rotation. Only the constructor sets its values.
/// </summary>
internal sealed class LocalNodePrincipalLeaseRotationRequest
{
    internal LocalNodePrincipalLeaseRotationRequest(
        string DeviceId,
        string NodeId,
        int BusinessId,
        string UserId,
        int RoleVersion,
        string ExpectedCurrentPrincipalLeaseToken,
        string PrincipalLeaseToken,
        DateTimeOffset PrincipalLeaseExpiresAtUtc,
        DateTimeOffset TrustedNowUtc)
    {
        this.DeviceId = DeviceId;
        this.NodeId = NodeId;
        this.BusinessId = BusinessId;
        this.UserId = UserId;
        this.RoleVersion = RoleVersion;
        this.ExpectedCurrentPrincipalLeaseToken = ExpectedCurrentPrincipalLeaseToken;
        this.PrincipalLeaseToken = PrincipalLeaseToken;
        this.PrincipalLeaseExpiresAtUtc = PrincipalLeaseExpiresAtUtc;
        this.TrustedNowUtc = TrustedNowUtc;
    }

    public string DeviceId { get; }

    public string NodeId { get; }

    public int BusinessId { get; }

    public string UserId { get; }

    public int RoleVersion { get; }

    /// <summary>
    /// This and the next three properties are excluded from JSON by JsonIgnore, so a serialized
    /// request carries only DeviceId, NodeId, BusinessId, UserId and RoleVersion.
    /// </summary>
    [JsonIgnore]
    internal string ExpectedCurrentPrincipalLeaseToken { get; }

    [JsonIgnore]
    internal string PrincipalLeaseToken { get; }

    [JsonIgnore]
    internal DateTimeOffset PrincipalLeaseExpiresAtUtc { get; }

    [JsonIgnore]
    internal DateTimeOffset TrustedNowUtc { get; }

    /// <summary>
    /// Leaves out both tokens, the expiry and the trusted time, and prints one fixed "[REDACTED]"
    /// marker in their place.
    /// </summary>
    public override string ToString() =>
        $"{nameof(LocalNodePrincipalLeaseRotationRequest)} {{ DeviceId = {DeviceId}, NodeId = {NodeId}, BusinessId = {BusinessId}, UserId = {UserId}, RoleVersion = {RoleVersion}, PrincipalLease = [REDACTED] }}";
}

/// <summary>
/// The constructor is private, so instances come only from Success or Denied. A success always has
/// an expiry and no reason, and a denial always has a reason and no expiry.
/// </summary>
internal sealed class LocalNodePrincipalLeaseRotationResult
{
    private LocalNodePrincipalLeaseRotationResult(
        bool isSuccess,
        string? denyReason,
        DateTimeOffset? expiresAtUtc)
    {
        IsSuccess = isSuccess;
        DenyReason = denyReason;
        ExpiresAtUtc = expiresAtUtc;
    }

    public bool IsSuccess { get; }

    public string? DenyReason { get; }

    public DateTimeOffset? ExpiresAtUtc { get; }

    internal static LocalNodePrincipalLeaseRotationResult Success(DateTimeOffset expiresAtUtc) =>
        new(true, denyReason: null, expiresAtUtc);

    internal static LocalNodePrincipalLeaseRotationResult Denied(string reason) =>
        new(false, reason, null);

    /// <summary>
    /// For a denial, ExpiresAtUtc is null and the "O" format renders it as an empty string. A
    /// success prints a round-trip timestamp such as 2030-01-01T00:00:00.0000000+00:00.
    /// </summary>
    public override string ToString() =>
        $"{nameof(LocalNodePrincipalLeaseRotationResult)} {{ IsSuccess = {IsSuccess}, DenyReason = {DenyReason}, ExpiresAtUtc = {ExpiresAtUtc:O} }}";
}

/// <summary>
/// Pairs token bytes with an expiry that may be null; nothing here enforces that the expiry is
/// present.
/// </summary>
internal sealed class HybridEdgePreparedPrincipalLease
{
    internal HybridEdgePreparedPrincipalLease(byte[] protectedToken, DateTimeOffset? expiresAtUtc)
    {
        ProtectedToken = protectedToken;
        ExpiresAtUtc = expiresAtUtc;
    }

    internal byte[] ProtectedToken { get; }

    internal DateTimeOffset? ExpiresAtUtc { get; }

    public override string ToString() =>
        $"{nameof(HybridEdgePreparedPrincipalLease)} {{ ProtectedToken = [REDACTED], ExpiresAtUtc = {ExpiresAtUtc:O} }}";
}

/// <summary>
/// RoleVersion and PermissionSnapshotSha256 may be null. The expiry is kept as a string rather than
/// a DateTimeOffset, so any reader has to parse it.
/// </summary>
internal sealed class HybridEdgeStoredPrincipalLease
{
    internal HybridEdgeStoredPrincipalLease(
        string nodeId,
        string deviceId,
        string userId,
        int? roleVersion,
        string? permissionSnapshotSha256,
        byte[] protectedToken,
        string serializedExpiry)
    {
        NodeId = nodeId;
        DeviceId = deviceId;
        UserId = userId;
        RoleVersion = roleVersion;
        PermissionSnapshotSha256 = permissionSnapshotSha256;
        ProtectedToken = protectedToken;
        SerializedExpiry = serializedExpiry;
    }

    internal string NodeId { get; }

    internal string DeviceId { get; }

    internal string UserId { get; }

    internal int? RoleVersion { get; }

    internal string? PermissionSnapshotSha256 { get; }

    internal byte[] ProtectedToken { get; }

    internal string SerializedExpiry { get; }

    public override string ToString() =>
        $"{nameof(HybridEdgeStoredPrincipalLease)} {{ NodeId = {NodeId}, DeviceId = {DeviceId}, UserId = {UserId}, RoleVersion = {RoleVersion}, ProtectedToken = [REDACTED] }}";
}

/// <summary>
/// The private constructor limits creation to Verified, which sets a token and expiry, and Denied,
/// which sets only a reason.
/// </summary>
internal sealed class HybridEdgeResolvedPrincipalLease
{
    private HybridEdgeResolvedPrincipalLease(
        string? token,
        DateTimeOffset? expiresAtUtc,
        string? denyReason)
    {
        Token = token;
        ExpiresAtUtc = expiresAtUtc;
        DenyReason = denyReason;
    }

    /// <summary>
    /// JsonIgnore keeps the plain token out of JSON, and ToString prints "[REDACTED]" in its place.
    /// </summary>
    [JsonIgnore]
    internal string? Token { get; }

    internal DateTimeOffset? ExpiresAtUtc { get; }

    internal string? DenyReason { get; }

    internal static HybridEdgeResolvedPrincipalLease Verified(string token, DateTimeOffset expiresAtUtc) =>
        new(token, expiresAtUtc, null);

    internal static HybridEdgeResolvedPrincipalLease Denied(string reason) =>
        new(null, null, reason);

    public override string ToString() =>
        $"{nameof(HybridEdgeResolvedPrincipalLease)} {{ Token = [REDACTED], ExpiresAtUtc = {ExpiresAtUtc:O}, DenyReason = {DenyReason} }}";
}

/*
 * Declares the JSON transport shapes for offline user login, the session and authentication result
 * returned for it, per-user principal roster leases, and user provisioning. The login request,
 * provisioning request and lease record override ToString so the password, identifier, proof and
 * lease token never appear in that text.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

public sealed class HybridEdgeOfflineUserLoginRequestV1
{
    /// <summary>
    /// Both properties are get-only, so the serializer must build the object through this
    /// constructor.
    /// </summary>
    [JsonConstructor]
    public HybridEdgeOfflineUserLoginRequestV1(string identifier, string password)
    {
        Identifier = identifier;
        Password = password;
    }

    public string Identifier { get; }

    public string Password { get; }

    public override string ToString() =>
        "HybridEdgeOfflineUserLoginRequestV1 { Identifier = [REDACTED], Password = [REDACTED] }";
}

public sealed record HybridEdgeOfflineUserSessionV1(
    string UserId,
    string Username,
    string FullName,
    string Position,
    int BusinessId,
    int RoleVersion,
    ImmutableArray<string> GrantedPermissions,
    DateTimeOffset ValidUntilUtc);

/// <summary>
/// The last three members default to null, so a result can be built from Success and Reason alone.
/// </summary>
public sealed record HybridEdgeOfflineUserAuthenticationResponseV1(
    bool Success,
    string Reason,
    HybridEdgeOfflineUserSessionV1? Session = null,
    DateTimeOffset? ValidUntilUtc = null,
    int? RetryAfterSeconds = null);

public sealed record HybridEdgeOfflineRosterPrincipalLeaseV1(
    string UserId,
    int RoleVersion,
    bool IsBusinessOwner,
    string Position,
    string[] GrantedPermissions,
    string LocalDeviceId,
    string PrincipalLeaseToken,
    DateTimeOffset PrincipalLeaseExpiresAtUtc)
{
    /// <summary>
    /// A record's generated ToString prints every member, PrincipalLeaseToken included; this one
    /// keeps only the user id, role version and device id.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeOfflineRosterPrincipalLeaseV1)} {{ UserId = {UserId}, " +
        $"RoleVersion = {RoleVersion}, LocalDeviceId = {LocalDeviceId}, " +
        "PrincipalLease = [REDACTED] }";
}

public sealed record HybridEdgeOfflineRosterLeaseResponseV1(
    HybridEdgeOfflineRosterPrincipalLeaseV1[] Leases);

public sealed class HybridEdgeOfflineUserProvisionRequestV1
{
    [JsonConstructor]
    public HybridEdgeOfflineUserProvisionRequestV1(
        HybridEdgeOfflineUserProvisionProofTransportV1 proof)
    {
        Proof = proof;
    }

    public HybridEdgeOfflineUserProvisionProofTransportV1 Proof { get; }

    /// <summary>
    /// Fixed text, so the proof's contents never reach a log through this call.
    /// </summary>
    public override string ToString() =>
        "HybridEdgeOfflineUserProvisionRequestV1 { Proof = [REDACTED] }";
}

using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Signals that the offline user store cannot be used; the inner-exception overload keeps the
/// underlying failure for diagnosis.
/// </summary>
internal sealed class HybridEdgeOfflineUserStoreUnavailableException : Exception
{
    internal HybridEdgeOfflineUserStoreUnavailableException(string message) : base(message) { }

    internal HybridEdgeOfflineUserStoreUnavailableException(string message, Exception innerException)
        : base(message, innerException) { }
}

/// <summary>
/// The NODE's own at-rest verifier set: identifiers + PBKDF2 parameters +
/// salt/hash only, never a PIN (closed by the verifier-schema sealing test).
/// Synced from the SAME revisioned publication feed fingerprint as
/// admission; identical inputs yield the identical set on every node.
/// </summary>
internal sealed record HybridEdgeOfflineUserNodeVerifierSyncStateV1(
    ImmutableArray<HybridEdgeOfflineUserHeldVerifierV1> Held,
    string Revision);

/// <summary>
/// Per-sync counts of verifiers accepted, revoked and rejected.
/// </summary>
internal sealed record HybridEdgeOfflineUserNodeVerifierSyncResultV1(
    int Accepted,
    int Revoked,
    int Rejected);

internal sealed record HybridEdgeOfflineRosterLeaseEntryV1(
    int BusinessId,
    string NodeId,
    string DeviceId,
    string UserId,
    int RoleVersion,
    bool IsBusinessOwner,
    string Position,
    ImmutableArray<string> GrantedPermissions,
    string PrincipalLeaseToken,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// Overrides the generated record ToString so logging an entry never prints the lease token;
    /// permissions, position and issue time are also left out.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgeOfflineRosterLeaseEntryV1)} {{ BusinessId = {BusinessId}, " +
           $"NodeId = {NodeId}, DeviceId = {DeviceId}, UserId = {UserId}, " +
           $"RoleVersion = {RoleVersion}, ExpiresAtUtc = {ExpiresAtUtc:O}, " +
           $"PrincipalLease = [REDACTED] }}";
}

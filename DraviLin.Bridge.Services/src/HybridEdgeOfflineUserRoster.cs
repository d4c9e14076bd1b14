/*
 * Immutable records hold an offline user roster's per-node credential verifier entries, plus
 * suspensions, consumed proof nonces and active sessions, each of those three keyed by a
 * principal-device key.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeOfflineUserNodeVerifierEntryV1(
    int BusinessId,
    string NodeId,
    string UserId,
    string VerifierId,
    int RoleVersion,
    ImmutableArray<string> IdentifierSha256s,
    string Username,
    string FullName,
    string Position,
    string SaltBase64,
    string VerifierBase64,
    int Pbkdf2Iterations,
    DateTimeOffset IssuedAtUtc)
{
    /// <summary>
    /// True only when the iteration count is zero and the salt string is empty; any salt or nonzero
    /// count makes it false.
    /// </summary>
    internal bool IsBcrypt => Pbkdf2Iterations == 0 && SaltBase64.Length == 0;
    /// <summary>
    /// Replaces the record's generated ToString, which would print every member, so salt, verifier,
    /// identifier hashes and personal fields stay out of the string.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeOfflineUserNodeVerifierEntryV1)} {{ " +
        $"BusinessId = {BusinessId}, NodeId = {NodeId}, UserId = {UserId}, " +
        $"VerifierId = {VerifierId}, RoleVersion = {RoleVersion}, " +
        "CredentialVerifier = [REDACTED] }";
}

internal sealed record HybridEdgeOfflineUserSuspensionV1(
    HybridEdgeOfflineUserPrincipalDeviceKeyV1 Key,
    int RoleVersion,
    DateTimeOffset SuspendedAtUtc,
    DateTimeOffset ValidUntilUtc);

internal sealed record HybridEdgeOfflineUserConsumedProofNonceV1(
    string Nonce,
    HybridEdgeOfflineUserPrincipalDeviceKeyV1 Key,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// VerifierId is a Guid here but a string in the verifier entry, so matching the two needs a parse
/// or format step.
/// </summary>
internal sealed record HybridEdgeOfflineUserActiveSessionV1(
    HybridEdgeOfflineUserPrincipalDeviceKeyV1 PrincipalKey,
    Guid VerifierId,
    int RoleVersion,
    DateTimeOffset ActivatedAtUtc,
    DateTimeOffset ValidUntilUtc,
    string RosterVersionSha256,
    string BundleSnapshotVersion);

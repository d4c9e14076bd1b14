/*
 * Defines immutable value records for an offline user verifier directory. There is a device key,
 * the same key plus a user, and an entry holding a user's profile, permissions, salt, verifier,
 * iteration count, validity window and an optional principal lease.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Adds UserId to the device fields, so two users on one device yield distinct keys under record
/// equality.
/// </summary>
internal sealed record HybridEdgeOfflineUserPrincipalDeviceKeyV1(
    int BusinessId,
    string NodeId,
    string DeviceId,
    string UserId);

/// <summary>
/// Equal whenever business, node and device all match.
/// </summary>
internal sealed record HybridEdgeOfflineUserDeviceKeyV1(
    int BusinessId,
    string NodeId,
    string DeviceId);

/// <summary>
/// Record equality compares the ImmutableArray fields by underlying array reference, so entries
/// with equal contents but separate arrays are unequal.
/// </summary>
internal sealed record HybridEdgeOfflineUserVerifierEntryV1(
    Guid VerifierId,
    HybridEdgeOfflineUserPrincipalDeviceKeyV1 Key,
    int RoleVersion,
    ImmutableArray<string> IdentifierSha256s,
    string Username,
    string FullName,
    string Position,
    ImmutableArray<string> GrantedPermissions,
    string SaltBase64,
    string VerifierBase64,
    int Pbkdf2Iterations,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ValidUntilUtc,
    string? PrincipalLeaseToken = null,
    DateTimeOffset? PrincipalLeaseIssuedAtUtc = null,
    DateTimeOffset? PrincipalLeaseValidUntilUtc = null,
    string? NodeVerifierId = null)
{
    /// <summary>
    /// Only null is checked, so an empty NodeVerifierId still counts as true.
    /// </summary>
    internal bool IsFromNodeVerifier => NodeVerifierId is not null;

    // Credential material and lease tokens never appear in text output.
    public override string ToString() =>
        $"{nameof(HybridEdgeOfflineUserVerifierEntryV1)} {{ " +
        $"VerifierId = {VerifierId}, Key = {Key}, " +
        $"RoleVersion = {RoleVersion}, ValidUntilUtc = {ValidUntilUtc:O}, " +
        "CredentialVerifier = [REDACTED], PrincipalLease = [REDACTED] }";
}

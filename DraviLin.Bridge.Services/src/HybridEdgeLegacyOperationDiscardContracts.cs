/*
 * Defines immutable records for discarding a legacy operation store: hashed identities, counts and
 * blocking reasons, plus the requesting actor with role version and lease window.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLegacyOperationDiscardEvidence(
    int BusinessId,
    string NodeId,
    string OperationStoreIdentitySha256,
    string LegacyDatabasePathSha256,
    string LegacyFileIdentitySha256,
    string LegacySchemaFingerprintSha256,
    string LegacyEvidenceSha256,
    int LegacySyncCount,
    int LegacyCommandCount,
    int CurrentCommandCount,
    int PrintCount,
    int ConflictCount,
    int QuarantineCount,
    IReadOnlyList<string> UnsafeReasons)
{
    /// <summary>
    /// Derived, so kept out of JSON; true only when UnsafeReasons is empty, so a single reason
    /// blocks discard.
    /// </summary>
    [JsonIgnore]
    internal bool SafeToDiscard => UnsafeReasons.Count == 0;
}

internal sealed record HybridEdgeLegacyOperationDiscardActor(
    int BusinessId,
    string NodeId,
    string DeviceId,
    string UserId,
    int RoleVersion,
    string PermissionsSha256,
    DateTimeOffset LeaseIssuedAtUtc,
    DateTimeOffset LeaseExpiresAtUtc);

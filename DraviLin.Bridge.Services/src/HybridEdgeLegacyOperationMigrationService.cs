/*
 * Declares the records exchanged for a discard challenge. The request carries identity hashes,
 * item counts and a disposition, and the result reports authorization, evidence and the
 * challenge's optional expiry.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// As a positional record, two requests compare equal by value when every field matches.
/// </summary>
internal sealed record HybridEdgeLegacyOperationDiscardRequest(
    int ContractVersion,
    string ChallengeReceiptId,
    string CutoverOperationId,
    string Challenge,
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
    string ExplicitDisposition);

/// <summary>
/// ExpiresAtUtc is nullable, so a result may carry no expiry.
/// </summary>
internal sealed record HybridEdgeLegacyOperationDiscardChallengeResult(
    bool IsAuthorized,
    bool SafeToDiscard,
    string Reason,
    HybridEdgeLegacyOperationDiscardEvidence Evidence,
    string ChallengeReceiptId,
    string CutoverOperationId,
    string Challenge,
    DateTimeOffset? ExpiresAtUtc);

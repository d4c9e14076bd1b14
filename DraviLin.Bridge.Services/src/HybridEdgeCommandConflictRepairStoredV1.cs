/*
 * Carries one stored conflict-repair entry as an immutable positional record of strings, counts
 * and a permission list.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Generated equality compares RequiredUserPermissions by its underlying array reference, so two
/// records whose lists have equal contents but different arrays are unequal.
/// </summary>
internal sealed record HybridEdgeCommandConflictRepairStoredV1(
    string OperationId,
    string ReceiptId,
    int BusinessId,
    string NodeId,
    string CommandType,
    string AggregateType,
    string AggregateId,
    long LocalSequence,
    string AttemptId,
    string ConflictReasonCode,
    string ConflictResponseSha256,
    string ConflictResponseSigningKeyId,
    string ConflictResponseSignature,
    string ProtectedConflictResponseSha256,
    string DeterministicResultHash,
    string OccurredAtUtc,
    int RetryCount,
    int DependentCommandCount,
    ImmutableArray<string> RequiredUserPermissions);

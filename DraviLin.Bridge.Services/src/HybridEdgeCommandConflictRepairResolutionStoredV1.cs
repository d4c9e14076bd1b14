/*
 * Holds one resolution entry as an immutable positional record of seven strings, with generated
 * equality that compares every field by value.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeCommandConflictRepairResolutionStoredV1(
    string ReceiptId,
    string CommandType,
    string ConflictReasonCode,
    string ConflictResponseSha256,
    string RequiredRepairPermission,
    string ResolutionSha256,
    string ResolvedAtUtc);

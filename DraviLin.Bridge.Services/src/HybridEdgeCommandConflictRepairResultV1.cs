/*
 * Holds the outcome of a conflict repair as a kind plus a receipt id, resolution hash and
 * resolution time, and offers one factory for each of the four kinds shown here.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// The three strings are nullable because only Resolved fills them. The other factories leave all
/// three null, so read Kind before using them.
/// </summary>
internal sealed record HybridEdgeCommandConflictRepairResultV1(
    HybridEdgeCommandConflictRepairResultKindV1 Kind,
    string? ReceiptId,
    string? ResolutionSha256,
    string? ResolvedAtUtc)
{
    /// <summary>
    /// Passes the arguments through unchanged. Nothing here checks them for null or format.
    /// </summary>
    internal static HybridEdgeCommandConflictRepairResultV1 Resolved(
        string receiptId,
        string resolutionSha256,
        string resolvedAtUtc)
    {
        return new HybridEdgeCommandConflictRepairResultV1(
            HybridEdgeCommandConflictRepairResultKindV1.Resolved,
            receiptId,
            resolutionSha256,
            resolvedAtUtc);
    }

    internal static HybridEdgeCommandConflictRepairResultV1 NotFound()
    {
        return new HybridEdgeCommandConflictRepairResultV1(
            HybridEdgeCommandConflictRepairResultKindV1.NotFound,
            null,
            null,
            null);
    }

    internal static HybridEdgeCommandConflictRepairResultV1
        PermissionDenied()
    {
        return new HybridEdgeCommandConflictRepairResultV1(
            HybridEdgeCommandConflictRepairResultKindV1.PermissionDenied,
            null,
            null,
            null);
    }

    internal static HybridEdgeCommandConflictRepairResultV1 StaleConflict()
    {
        return new HybridEdgeCommandConflictRepairResultV1(
            HybridEdgeCommandConflictRepairResultKindV1.StaleConflict,
            null,
            null,
            null);
    }
}

using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Rules shared by the canonical inclusion path: the lifetimes an inclusion acknowledgement may
/// claim, and whether Cloud's included operation is exactly the local candidate.
/// </summary>
internal static class HybridEdgeAggregateOverlayCanonicalInclusionProcessorV1
{
    /// <summary>Longest fresh window an inclusion acknowledgement may state.</summary>
    internal static readonly TimeSpan MaximumFreshLifetime = TimeSpan.FromMinutes(10);

    /// <summary>Longest stale window an inclusion acknowledgement may state.</summary>
    internal static readonly TimeSpan MaximumStaleLifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// True only when Cloud's included operation names the candidate's operation, attempt,
    /// request, receipt, command, kernel and terminal digests and primary aggregate, and carries
    /// exactly the candidate's claims (same type, id, versions, ordinal, bundle size and digests).
    /// </summary>
    internal static bool IsIncludedOperation(
        HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 candidate,
        PosAggregateOverlayCanonicalInclusionOperationV1 operation)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(operation);
        if (!Same(operation.Disposition, "included")
            || !Same(operation.OperationId, candidate.OperationId)
            || !Same(operation.OriginalAttemptId, candidate.OriginalAttemptId)
            || !Same(operation.OriginalRequestSha256, candidate.OriginalRequestSha256)
            || !Same(operation.TerminalReceiptId, candidate.TerminalReceiptId)
            || !Same(operation.IdempotencyKeySha256, candidate.IdempotencyKeySha256)
            || !Same(operation.CommandType, candidate.CommandType)
            || !Same(operation.CommandSha256, candidate.CommandSha256)
            || !Same(operation.CommandPayloadSha256, candidate.CommandPayloadSha256)
            || !Same(operation.KernelInputSha256, candidate.KernelInputSha256)
            || !Same(operation.KernelResultSha256, candidate.KernelResultSha256)
            || !Same(operation.PrimaryAggregateType, candidate.PrimaryAggregateType)
            || !Same(operation.PrimaryAggregateId, candidate.PrimaryAggregateId)
            || !Same(operation.TerminalResultSha256, candidate.TerminalResultSha256)
            || !Same(operation.ClaimVectorSha256, candidate.ClaimVectorSha256)
            || candidate.Claims.IsDefaultOrEmpty
            || operation.Claims.Length != candidate.Claims.Length)
        {
            return false;
        }

        var local = candidate.Claims
            .OrderBy(static claim => claim.AggregateType, StringComparer.Ordinal)
            .ThenBy(static claim => claim.AggregateId, StringComparer.Ordinal)
            .ToArray();
        var included = operation.Claims
            .OrderBy(static claim => claim.AggregateType, StringComparer.Ordinal)
            .ThenBy(static claim => claim.AggregateId, StringComparer.Ordinal)
            .ToArray();
        for (var index = 0; index < local.Length; index++)
        {
            var mine = local[index];
            var theirs = included[index];
            if (!Same(mine.AggregateType, theirs.AggregateType)
                || !Same(mine.AggregateId, theirs.AggregateId)
                || mine.PreviousAggregateVersion != theirs.PreviousAggregateVersion
                || mine.ResultingAggregateVersion != theirs.ResultingAggregateVersion
                || mine.ClaimOrdinal != theirs.ClaimOrdinal
                || mine.BundleSize != theirs.BundleSize
                || !Same(mine.KernelResultSha256, theirs.KernelResultSha256)
                || !Same(mine.CanonicalAckSha256, theirs.CanonicalAckSha256))
            {
                return false;
            }
        }
        var primary = included.Single(claim =>
            Same(claim.AggregateType, operation.PrimaryAggregateType)
            && Same(claim.AggregateId, operation.PrimaryAggregateId));
        return primary.ResultingAggregateVersion == operation.ResultingPrimaryAggregateVersion;
    }

    private static bool Same(string? left, string? right) =>
        left is not null && string.Equals(left, right, StringComparison.Ordinal);
}

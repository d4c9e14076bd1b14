/*
 * Holds exact-scope print jobs plus scope and cloud-claim flags; only the jobs and the
 * scope-conflict flag decide whether a local plan exists.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalOperationBoundPrintSourcePlanV1(
    ImmutableArray<HybridEdgeLocalOperationBoundPrintJobV1> ExactScopeJobs,
    bool HasConflictingScope,
    bool HasExactCloudClaim,
    bool HasConflictingCloudClaim)
{
    /// <summary>
    /// IsDefaultOrEmpty counts an uninitialized jobs array as empty instead of throwing.
    /// </summary>
    internal bool HasAnyLocalPlan =>
        this.HasConflictingScope || !this.ExactScopeJobs.IsDefaultOrEmpty;
}

/*
 * Reports whether a read base is covered, with a reason and the bundle types involved; Covered
 * always yields "ok" with an empty set.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeAggregateOverlayReadBaseCoverageResultV1(
    bool IsCovered,
    string Reason,
    IReadOnlySet<string> BundleTypes)
{
    internal static HybridEdgeAggregateOverlayReadBaseCoverageResultV1 Covered()
    {
        return new HybridEdgeAggregateOverlayReadBaseCoverageResultV1(
            true,
            "ok",
            new HashSet<string>());
    }

    internal static HybridEdgeAggregateOverlayReadBaseCoverageResultV1 Missing(
        string reason,
        IEnumerable<string> bundleTypes)
    {
        // The bundle types are copied into an ordinal set, so duplicates collapse and later
        // changes to the source sequence do not affect the result.
        return new HybridEdgeAggregateOverlayReadBaseCoverageResultV1(
            false,
            reason,
            new HashSet<string>(bundleTypes, StringComparer.Ordinal));
    }
}

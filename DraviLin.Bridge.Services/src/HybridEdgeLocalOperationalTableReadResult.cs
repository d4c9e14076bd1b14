/*
 * Wraps one table read in one of three kinds: Available and NotFound carry fixed reason codes,
 * Unavailable carries a reason chosen by the caller, and only Available holds a view.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// A table read: the view when available, otherwise why not.
/// </summary>
internal sealed record HybridEdgeLocalOperationalTableReadResult(
    HybridEdgeLocalOperationalTableReadKind Kind,
    string Reason,
    HybridEdgeLocalOperationalTableReadView? View)
{
    internal static HybridEdgeLocalOperationalTableReadResult Available(HybridEdgeLocalOperationalTableReadView view)
        => new(HybridEdgeLocalOperationalTableReadKind.Available, "edge_pos_local_operational_table_available", view);

    internal static HybridEdgeLocalOperationalTableReadResult NotFound()
        => new(HybridEdgeLocalOperationalTableReadKind.NotFound, "edge_pos_local_operational_table_not_found", null);

    /// <summary>
    /// The reason passes through unchanged, so the caller decides which failure code callers will
    /// see.
    /// </summary>
    internal static HybridEdgeLocalOperationalTableReadResult Unavailable(string reason)
        => new(HybridEdgeLocalOperationalTableReadKind.Unavailable, reason, null);
}

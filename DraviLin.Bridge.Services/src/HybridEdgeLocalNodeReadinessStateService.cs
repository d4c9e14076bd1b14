/*
 * Turns a LAN readiness snapshot and the runtime availability into an HTTP status, reason phrase
 * and body. A non-blank authority failure reason, or a snapshot already in the LanUnavailable
 * state, gives 503 with a rewritten snapshot. Any other input gives 200 with the snapshot
 * unchanged.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalNodeReadinessHttpState(
    int StatusCode,
    string ReasonPhrase,
    HybridEdgeLanReadinessV1 Readiness);

/// <summary>
/// Applies authority health to the generic node-readiness route without changing
/// its ownership. The caller retains one fenced runtime availability snapshot.
/// </summary>
internal static class HybridEdgeLocalNodeReadinessStateService
{
    internal const string AuthorityUnavailableFallbackReason =
        "branch_authority_read_model_unavailable";

    internal static HybridEdgeLocalNodeReadinessHttpState Resolve(
        HybridEdgeLanReadinessV1 readiness,
        HybridEdgeRuntimeAvailability availability)
    {
        ArgumentNullException.ThrowIfNull(readiness);
        ArgumentNullException.ThrowIfNull(availability);

        // Authority health wins over a healthy LAN readiness snapshot.
        if (!string.IsNullOrWhiteSpace(availability.OperationalAuthorityFailureReason))
        {
            return Unavailable(
                readiness,
                availability.OperationalAuthorityFailureReason.Trim());
        }

        if (readiness.State.Equals("LanUnavailable", StringComparison.Ordinal))
        {
            // A LanUnavailable snapshot with a blank reason gets the fallback constant. This way
            // every 503 body carries a trimmed, non-blank reason.
            return Unavailable(
                readiness,
                string.IsNullOrWhiteSpace(readiness.Reason)
                    ? AuthorityUnavailableFallbackReason
                    : readiness.Reason.Trim());
        }

        return new HybridEdgeLocalNodeReadinessHttpState(
            200,
            "OK",
            readiness);
    }

    /// <summary>
    /// The `with` expression builds a new record, so the caller's snapshot is not modified. The 503
    /// body always says LanUnavailable with LanReachable false, whatever the input held.
    /// </summary>
    private static HybridEdgeLocalNodeReadinessHttpState Unavailable(
        HybridEdgeLanReadinessV1 readiness,
        string reason) =>
        new(
            503,
            "Service Unavailable",
            readiness with
            {
                State = "LanUnavailable",
                Reason = reason,
                LanReachable = false
            });
}

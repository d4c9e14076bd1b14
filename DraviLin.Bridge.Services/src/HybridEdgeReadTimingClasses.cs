using DraviLin.Edge.Contracts.Bundles;
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The aggregate overlay's own gauges: how many scopes a read's overlay
/// covered, how many of its operations were still in flight, acknowledged
/// with or without a canonical effect, had their read base deferred, or were
/// excluded. Gauges only; nothing here changes what a read returns.
/// </summary>
internal static class HybridEdgeReadTimingClasses
{
    /// <summary>
    /// The operation IDs whose read base is currently deferred. Process-local.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> DeferredOperations =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Bounds the set; reaching the bound clears it whole.
    /// </summary>
    private const int MaximumDeferredOperations = 16384;

    /// <summary>
    /// Called from request paths, so any failure is swallowed; null or empty IDs are ignored.
    /// </summary>
    internal static void NoteReadBaseDeferred(string operationId)
    {
        try
        {
            if (!string.IsNullOrEmpty(operationId))
            {
                if (DeferredOperations.Count >= MaximumDeferredOperations)
                {
                    // Clearing drops every deferral, so stuck-readbase can read low until the
                    // deferrals are noted again.
                    DeferredOperations.Clear();
                }
                DeferredOperations.TryAdd(operationId, 0);
            }
        }
        catch (Exception)
        {
            // Diagnostics state must never fail a request.
        }
    }

    /// <summary>
    /// Removing an ID that is not present does nothing.
    /// </summary>
    internal static void NoteReadBaseRefreshed(string operationId)
    {
        try
        {
            if (!string.IsNullOrEmpty(operationId))
            {
                DeferredOperations.TryRemove(operationId, out _);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Only reads entries; every failure is swallowed so the read result is unaffected.
    /// </summary>
    internal static void Report(
        string bundleType,
        ImmutableArray<HybridEdgeAggregateOverlayEntryV2> entries,
        IReadOnlyCollection<string> acknowledgedWithoutCanonicalEffect,
        int excludedOperations)
    {
        try
        {
            // Scopes are counted distinct; the other counts are per operation,
            // and an operation counts as acknowledged only if all its entries
            // are.
            var scopes = new HashSet<(string AggregateType, string AggregateId)>();
            // An operation with several entries is acknowledged only if every entry is "acked":
            // acked then pending gives false, and it stays false.
            var stateByOperation = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var entry in entries)
            {
                scopes.Add((entry.AggregateType, entry.AggregateId));
                var acknowledged = string.Equals(
                    entry.TransportState, "acked", StringComparison.Ordinal);
                stateByOperation[entry.OperationId] =
                    stateByOperation.TryGetValue(entry.OperationId, out var seen)
                        ? seen && acknowledged
                        : acknowledged;
            }
            // Reuses the caller's set when it is already a HashSet, whatever comparer it holds;
            // otherwise copies it with ordinal comparison.
            var acknowledgedWithoutEffect = acknowledgedWithoutCanonicalEffect.Count == 0
                ? null
                : acknowledgedWithoutCanonicalEffect as HashSet<string>
                  ?? acknowledgedWithoutCanonicalEffect.ToHashSet(StringComparer.Ordinal);
            long inflight = 0, acknowledgedExact = 0, acknowledgedNoncanonical = 0,
                 stuckReadBase = 0;
            // Each operation lands in exactly one bucket, checked in this order: in flight,
            // acknowledged without canonical effect, deferred read base, exact. A deferred
            // operation that is not acknowledged counts as in flight.
            foreach (var (operationId, acknowledged) in stateByOperation)
            {
                if (!acknowledged)
                {
                    inflight++;
                }
                else if (acknowledgedWithoutEffect?.Contains(operationId) == true)
                {
                    acknowledgedNoncanonical++;
                }
                else if (DeferredOperations.ContainsKey(operationId))
                {
                    stuckReadBase++;
                }
                else
                {
                    acknowledgedExact++;
                }
            }
            // The counts go on the request's phases as well as the series.
            var phases = LocalNodeRequestPhases.Current;
            phases?.Add("n.overlay.scopes", scopes.Count);
            phases?.Add("n.overlay.inflight", inflight);
            phases?.Add("n.overlay.acked-exact", acknowledgedExact);
            phases?.Add(
                "n.overlay.acked-noncanonical", acknowledgedNoncanonical);
            phases?.Add("n.overlay.stuck-readbase", stuckReadBase);
            phases?.Add("n.overlay.excluded", excludedOperations);

            var id = "read." + ShortName(bundleType) + ".overlay.";
            HybridEdgeFieldTiming.Gauge(id + "scopes", scopes.Count);
            HybridEdgeFieldTiming.Gauge(id + "inflight", inflight);
            HybridEdgeFieldTiming.Gauge(id + "acked-exact", acknowledgedExact);
            HybridEdgeFieldTiming.Gauge(id + "acked-noncanonical", acknowledgedNoncanonical);
            HybridEdgeFieldTiming.Gauge(id + "stuck-readbase", stuckReadBase);
            HybridEdgeFieldTiming.Gauge(id + "excluded", excludedOperations);
        }
        catch (Exception)
        {
            // Diagnostics only: a failure here must never change what the read
            // returns.
        }
    }

    /// <summary>
    /// Unknown bundle types share the "other" series.
    /// </summary>
    internal static string ShortName(string bundleType)
    {
        return EdgeBundleRouteSegments.TryGetCurrentRouteSegment(
            bundleType, out var segment) ? segment : "other";
    }
}

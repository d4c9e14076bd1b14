/*
 * Chooses which stock overlay fold a write is evaluated on and logs what that fold leaves out. It
 * first runs the fold with the caller's simple-trust setting and returns it as is when simple
 * trust is off or nothing is left out. Otherwise it reports the quarantined and isolated entries.
 * When the write binds Cloud's pre-state and work is pending or Cloud owns acknowledged state, it
 * reruns the fold acknowledged-only without simple trust. It logs a summary on every call and a
 * detailed warning keyed by a signature, then returns the rerun's result or rethrows the rerun's
 * failure.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Evaluates a stock write on the stock read's view and reports the local operations that view leaves out. When the write binds Cloud's pre-state, it takes the acknowledged-only exact fold instead.
/// </summary>
internal static class HybridEdgeStockWriterBaseV1
{
    internal const string WriteMessage =
        "A stock write's base left out local operations the stock read leaves out";

    internal const string LeftOutMessage =
        "A stock write was evaluated on the stock read's view without the local operations that read leaves out";

    /// <summary>
    /// This caps how many quarantined operations the warning names; the LeftOut and Pending counts
    /// still cover all of them.
    /// </summary>
    private const int MaximumNamedOperations = 10;

    /// <summary>
    /// Process-wide warning signatures shared by every call and business; nothing here removes
    /// entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> ReportedLeftOut =
        new(StringComparer.Ordinal);

    internal static HybridEdgeOfflineReadProjectionResultV1 Apply(
        HybridEdgeOfflineReadProjectionV1 projection,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        string lane,
        int businessId,
        bool bindsCloudPreState,
        string? operationId,
        string? subject,
        HybridEdgeSimpleTrustPolicy? simpleTrust,
        HybridEdgeReadProjectionQuarantineRegistry? registry,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(projection);
        ArgumentException.ThrowIfNullOrWhiteSpace(lane);
        ArgumentNullException.ThrowIfNull(logger);
        var active = simpleTrust?.IsActive ?? false;
        var exact = projection.Apply(entries,
            Array.Empty<HybridEdgePosOrderDiscountStoredOverlayV2>(), cancellationToken,
            simpleTrust: active);
        // && binds tighter than ||, so the fold returns early when trust is off or when all three
        // clean-fold conditions hold.
        if (!active || exact.Quarantined.IsDefaultOrEmpty &&
            exact.Isolated.IsDefaultOrEmpty && !exact.CloudOwnsAcknowledged)
        {
            return exact;
        }

        // Default immutable arrays cannot be enumerated, so they become empty arrays before
        // counting and reporting.
        var exactQuarantined = exact.Quarantined.IsDefault
            ? ImmutableArray<HybridEdgeOfflineReadQuarantineV1>.Empty
            : exact.Quarantined;
        var exactIsolated = exact.Isolated.IsDefault
            ? ImmutableArray<HybridEdgeOfflineReadIsolationV1>.Empty
            : exact.Isolated;
        // Only quarantined entries whose transport state is not "acked" count as pending, and
        // isolated entries never count. For example, the states acked, pending and pending give 2.
        var leftOut = exactQuarantined.Count(value => value.TransportState != "acked");
        // Continuing the example with bindsCloudPreState true, 2 > 0 sets exactBase. If all three
        // entries were acked and CloudOwnsAcknowledged were false, exactBase would be false and
        // the first fold would be returned.
        var exactBase = bindsCloudPreState &&
            (leftOut > 0 || exact.CloudOwnsAcknowledged);
        HybridEdgeReadProjectionReporting.Report(logger, registry,
            "pos-stock-recipe-read-v1", businessId, false, exactQuarantined);
        HybridEdgeReadProjectionReporting.ReportIsolated(logger,
            "pos-stock-recipe-read-v1", businessId, exactIsolated);
        HybridEdgeOfflineReadProjectionResultV1? exactAcknowledged = null;
        ExceptionDispatchInfo? exactAcknowledgedFault = null;
        if (exactBase)
        {
            try
            {
                exactAcknowledged = projection.Apply(entries,
                    Array.Empty<HybridEdgePosOrderDiscountStoredOverlayV2>(),
                    cancellationToken, simpleTrust: false,
                    isolationMode: HybridEdgeReadFaultIsolationV1.AcknowledgedOnly);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                exactAcknowledgedFault = ExceptionDispatchInfo.Capture(exception);
            }
        }
        var exactAcknowledgedQuarantined = exactAcknowledged?.Quarantined.IsDefault == false
            ? exactAcknowledged.Quarantined
            : ImmutableArray<HybridEdgeOfflineReadQuarantineV1>.Empty;
        if (exactAcknowledgedQuarantined.Length > 0)
        {
            HybridEdgeReadProjectionReporting.Report(logger, registry,
                "pos-stock-recipe-read-v1", businessId, false,
                exactAcknowledgedQuarantined);
        }
        // ExactLeftOutAcked is -1 when the acknowledged-only fold failed and 0 when it was not
        // run.
        logger.LogInformation(WriteMessage +
            ". Lane={Lane}, BusinessId={BusinessId}, OperationId={OperationId}, Subject={Subject}, LeftOut={LeftOut}, Pending={Pending}, CloudOwnsAcknowledged={CloudOwnsAcknowledged}, ExactBase={ExactBase}, ExactLeftOutAcked={ExactLeftOutAcked}",
            lane, businessId, operationId ?? "-", subject ?? "-",
            exactQuarantined.Length + exactIsolated.Length, leftOut,
            exact.CloudOwnsAcknowledged, exactBase,
            exactAcknowledgedFault is null ? exactAcknowledgedQuarantined.Length : -1);
        // Operation ids and Kind:Subject pairs are sorted ordinally, so the same set produces the
        // same hash whatever order the fold returned.
        var operations = exactQuarantined.Select(value => value.OperationId)
            .Concat(exactIsolated.Select(value => value.Kind + ":" + value.Subject))
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
        // Example: business 7, lane pos, CloudOwnsAcknowledged false and exact base true give
        // "7|pos|False|True|" plus the uppercase hex SHA-256 of the newline-joined operations.
        var signature = businessId + "|" + lane + "|" +
            exact.CloudOwnsAcknowledged + "|" + exactBase + "|" +
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                string.Join("\n", operations))));
        if (HybridEdgeReadProjectionReporting.TryReportOnce(ReportedLeftOut, signature))
        {
            var reasons = exactQuarantined.Select(value => value.Reason)
                .Concat(exactIsolated.Select(value => value.Kind))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal);
            // The warning names quarantined operations in LocalSequence order, up to
            // MaximumNamedOperations; isolated entries appear only in the counts and reasons.
            logger.LogWarning(LeftOutMessage +
                "; the write is evaluated on the stock that screen shows and Cloud checks it against its own stock before applying it, unless ExactBase is true: then it takes the exact fold, which places this Bridge's unacknowledged work or refuses the write. Lane={Lane}, BundleType={BundleType}, BusinessId={BusinessId}, LeftOut={LeftOut}, Pending={Pending}, Reasons={Reasons}, CloudOwnsAcknowledged={CloudOwnsAcknowledged}, ExactBase={ExactBase}, Operations={Operations}",
                lane,
                "pos-stock-recipe-read-v1",
                businessId, exactQuarantined.Length + exactIsolated.Length, leftOut,
                string.Join(",", reasons),
                exact.CloudOwnsAcknowledged, exactBase,
                string.Join(",", exactQuarantined
                    .OrderBy(value => value.LocalSequence)
                    .Take(MaximumNamedOperations)
                    .Select(value => $"{value.LocalSequence}:{value.CommandType}:{value.TransportState}:{value.Reason}")));
        }
        // The failure is rethrown with its original stack only after logging, so a failed
        // acknowledged-only fold never falls back to the simple-trust result.
        exactAcknowledgedFault?.Throw();
        // When exactBase is false, exactAcknowledged stays null and the first fold is returned.
        return exactAcknowledged ?? exact;
    }
}

/*
 * Turns the read projection's quarantine and isolation results into log entries. Report walks the
 * entries the quarantine registry yields for one read and picks a log level and a message from
 * each entry's reason and blocking operation. It also caps how many warnings one call emits.
 * ReportIsolated logs each isolation of an operational read through TryReportOnce and a
 * process-wide key set, so a repeated isolation is logged once until that set is cleared.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reports the read quarantine registry's entries and the isolations of an
/// operational read to the log.
/// </summary>
internal static class HybridEdgeReadProjectionReporting
{
    /// <summary>
    /// How many quarantined operations that were not made on another left-out
    /// operation warn per call; the remainder log at Information and are
    /// summarised in one warning.
    /// </summary>
    private const int UnservedWarningsPerBundleRun = 5;

    /// <summary>
    /// Process-wide keys of isolations already logged, shared by every ReportIsolated call; ordinal
    /// comparison means keys that differ only by case count as separate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> ReportedIsolations =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Logs each entry returned by the registry's Observe for this read; Observe receives the
    /// bundle type, the completeness flag and the quarantined list, and bundleType and businessId
    /// also go into every message.
    /// </summary>
    internal static void Report(
        ILogger logger,
        HybridEdgeReadProjectionQuarantineRegistry? quarantine,
        string bundleType,
        int businessId,
        bool completeRead,
        ImmutableArray<HybridEdgeOfflineReadQuarantineV1> quarantined)
    {
        ArgumentNullException.ThrowIfNull(logger);
        // With no registry there is nothing to observe, so the call logs nothing, not even the
        // summary warning.
        if (quarantine is null)
        {
            return;
        }
        // Per-call counters of warnings emitted so far and of entries moved down to Information
        // once the cap is reached. Example: eight entries that are not blocked give five warnings,
        // three Information entries and one summary with NotListed=3.
        var unservedWarnings = 0;
        var unservedSuppressed = 0;
        foreach (var entry in quarantine.Observe(bundleType, completeRead, quarantined))
        {
            // An operation made on a left-out operation logs at Information;
            // of the others, the first UnservedWarningsPerBundleRun warn and
            // the remainder log at Information and are counted.
            var localBlocked = entry.Reason != "invalid-local-change"
                && entry.BlockedByOperationId is not null;
            var level = LogLevel.Information;
            if (!localBlocked)
            {
                if (unservedWarnings < UnservedWarningsPerBundleRun)
                {
                    level = LogLevel.Warning;
                    unservedWarnings++;
                }
                else
                {
                    unservedSuppressed++;
                }
            }
            // An invalid local change gets this message whatever its BlockedByOperationId, and it
            // always takes the warning path above, because localBlocked is false for it.
            if (entry.Reason == "invalid-local-change")
            {
                logger.Log(level,
                    "A local operation is left out of the operational read: its stored members do not have the shape its command writes. Every other operation is still shown; the operation and its sync are untouched. BundleType={BundleType}, BusinessId={BusinessId}, OperationId={OperationId}, CommandType={CommandType}, TransportState={TransportState}, LocalSequence={LocalSequence}, AggregateTypes={AggregateTypes}",
                    bundleType,
                    businessId,
                    entry.OperationId,
                    entry.CommandType,
                    entry.TransportState,
                    entry.LocalSequence,
                    string.Join(',', entry.AggregateTypes));
                continue;
            }
            // Entries without a blocking operation log their Reason field; entries with one fall
            // through to the last message, which logs the blocking operation ID instead.
            if (entry.BlockedByOperationId is null)
            {
                logger.Log(level,
                    "A local operation is left out of the operational read: Cloud's signed source no longer holds its base. The operation and its sync are untouched. BundleType={BundleType}, BusinessId={BusinessId}, OperationId={OperationId}, CommandType={CommandType}, TransportState={TransportState}, LocalSequence={LocalSequence}, Reason={Reason}, AggregateTypes={AggregateTypes}",
                    bundleType,
                    businessId,
                    entry.OperationId,
                    entry.CommandType,
                    entry.TransportState,
                    entry.LocalSequence,
                    entry.Reason,
                    string.Join(',', entry.AggregateTypes));
                continue;
            }
            logger.Log(level,
                "A local operation is left out of the operational read because it was made on a left-out operation. BundleType={BundleType}, BusinessId={BusinessId}, OperationId={OperationId}, CommandType={CommandType}, TransportState={TransportState}, LocalSequence={LocalSequence}, BlockedByOperationId={BlockedByOperationId}, AggregateTypes={AggregateTypes}",
                bundleType,
                businessId,
                entry.OperationId,
                entry.CommandType,
                entry.TransportState,
                entry.LocalSequence,
                entry.BlockedByOperationId,
                string.Join(',', entry.AggregateTypes));
        }
        if (unservedSuppressed > 0)
        {
            // One summary warning for the operations that were not listed as
            // warnings.
            logger.LogWarning(
                "More local operations are left out of one operational read than Hata Takibi lists one by one; the Bridge log lists each at information. BundleType={BundleType}, BusinessId={BusinessId}, NotListed={NotListed}",
                bundleType,
                businessId,
                unservedSuppressed);
        }
    }
    /// <summary>
    /// Unlike Report, nothing here caps warnings per call; repetition is held back by key across
    /// calls instead.
    /// </summary>
    internal static void ReportIsolated(
        ILogger logger,
        string bundleType,
        int businessId,
        ImmutableArray<HybridEdgeOfflineReadIsolationV1> isolated)
    {
        ArgumentNullException.ThrowIfNull(logger);
        foreach (var entry in isolated)
        {
            // The key holds businessId, Kind, Subject and Detail but not bundleType, so the same
            // isolation seen from two bundle types is logged only once.
            if (!TryReportOnce(
                ReportedIsolations,
                $"{businessId}|{entry.Kind}|{entry.Subject}|{entry.Detail}"))
            {
                continue;
            }
            // Only the shared-table kind logs at Information, with Subject as the table and Detail
            // as the orders; any other kind warns, with its Detail logged as the reason.
            if (entry.Kind == "shared-table")
            {
                logger.LogInformation(
                    "A table is held by more than one active order; the table card shows one and every order is in the orders list. BundleType={BundleType}, BusinessId={BusinessId}, TableId={TableId}, Orders={Orders}",
                    bundleType,
                    businessId,
                    entry.Subject,
                    entry.Detail);
                continue;
            }
            logger.LogWarning(
                "The operational read left out the local state of one order or stock source it could not merge and served everything else; Cloud's rows for it are shown. Local work and its sync are untouched. BundleType={BundleType}, BusinessId={BusinessId}, Kind={Kind}, Subject={Subject}, Reason={Reason}",
                bundleType,
                businessId,
                entry.Kind,
                entry.Subject,
                entry.Detail);
        }
    }

    /// <summary>
    /// Reports each key once; a full set is cleared so a condition that comes
    /// back is reported again.
    /// </summary>
    internal const int MaximumReported = 1024;

    /// <summary>
    /// Returns true only when the key was not yet present, which tells the caller to log. Example:
    /// with 1024 keys stored, the next call empties the set and then adds its key, leaving one
    /// entry and returning true even if that key had been there.
    /// </summary>
    internal static bool TryReportOnce(
        ConcurrentDictionary<string, byte> reported,
        string key)
    {
        if (reported.Count >= MaximumReported)
        {
            reported.Clear();
        }
        return reported.TryAdd(key, 0);
    }
}

/*
 * Lets an operator settle cloud print jobs whose printer acknowledgement is uncertain or whose
 * cloud record is missing, using the local print journal as the source of truth. The listing and
 * lookup methods first check that the requested business and node match this bridge's
 * configuration and that a non-empty device id is set, then read `_printJournal` under
 * `_journalLock`. Applying a disposition runs under `_manualDispositionLock` and reads a journal
 * entry. It answers repeats of an already applied disposition, then changes state only through
 * `TryReplaceJournalEntry`, a compare-and-swap that persists the journal and rolls back on
 * failure. A reprint claims "executing" before printing and ends in "printed-pending-result" or
 * back in "print_ack_uncertain".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DraviLin.Bridge.EscPos;
using Microsoft.AspNetCore.SignalR.Client;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Polly;
using Polly.Retry;

namespace DraviLin.Bridge.Services;

/// <summary>
/// 서버에서 인쇄 작업을 폴링하고 프린터로 전송하는 서비스 (개선된 버전)
/// </summary>
public partial class PrintJobService : IDisposable
{
    private const int MaximumDurablePrintPayloadUtf8Bytes = 65_536;
    private const int MaximumDurablePrinterTargetLength = 512;
    private const int MaximumManualDispositionReasonLength = 240;
    private const int MaxLocalTerminalHolds = 512;
    private DateTimeOffset _nextLocalPrintHistoryCheck = DateTimeOffset.MinValue;
    private readonly ConfigurationService _configService;
    private readonly AuthenticationService? _authService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<PrintJobService> _logger;
    private readonly BridgeCloudOutageLog _pullOutage;
    private readonly HybridEdgeLocalOperationBoundPrintJobStoreV1 _localOperationBoundPrintStore;
    private readonly HybridEdgeLocalOperationBoundPrintCloudReconcilerV1 _localOperationBoundCloudReconciler;
    internal HybridEdgeLocalOperationBoundPrintCloudReconcilerV1 LocalOperationBoundCloudReconciler => _localOperationBoundCloudReconciler;
    private readonly TimeProvider _timeProvider;
    private readonly HybridEdgeLocalPrintDisplayContextV1 _printDisplayContext;
    private readonly Func<PrintJob, Task<bool>> _printJobExecutorOverride;
    private readonly IRawPrintTransport _rawPrintTransport;
    private readonly ConcurrentQueue<PrintJob> _offlineQueue;
    private readonly string _legacyJournalPath;
    private readonly string _journalPath;
    private System.Timers.Timer? _pullTimer;
    private System.Timers.Timer? _retryTimer;
    private const int MaxProcessedJobsSize = 10000;
    private const int MaxOfflineQueueSize = 1000;
    /// <summary>
    /// Upper bound on copies shown to operators: `MapCloudOperatorItem` clamps `CopyCount` to 1..10
    /// and treats null as 1, so a stored 25 is reported as 10.
    /// </summary>
    private const int MaxCopyCount = 10;
    private const int MaxRetryCount = 3;
    private const string DefinitelyNotSubmittedRetryErrorPrefix = "print_not_submitted_retry_";
    private bool _disposed;
    private bool _journalLoaded;
    private bool _journalLoadFailed;
    private bool _journalPersistFailureOnly;
    private long _journalPersistRetryAtMs;
    private bool _journalLoadRegistrationPending;
    private string? _cachedDefaultPrinter;
    private Func<TimeProvider>? _ticketClockSource;
    private TimeProvider? _ticketClock;
    private BridgeTicketLogoCache? _ticketLogos;
    private int _ticketLogosCreated;
    internal const string TicketFallbackMessage = "Ticket layout fell back to the legacy renderer.";

    /// <summary>
    /// Lists unreported, in-scope entries that are either missing from the cloud or in
    /// "print_ack_uncertain", mapped for the operator. Missing-record entries are never offered for
    /// reprint. Uncertain entries appear only if their durable job can be restored. Otherwise they
    /// are dropped and logged.
    /// </summary>
    private IReadOnlyList<HybridEdgeCloudPrintManualOperatorItem> ListCloudManualJobs(int businessId, string nodeId, int limit)
    {
        // The node id must arrive already trimmed; " n1" is rejected rather than normalized, and
        // any mismatch yields an empty list instead of an error.
        if (businessId <= 0
            || string.IsNullOrWhiteSpace(nodeId)
            || !string.Equals(nodeId, nodeId.Trim(), StringComparison.Ordinal))
        {
            return Array.Empty<HybridEdgeCloudPrintManualOperatorItem>();
        }

        var config = _configService.GetConfiguration();
        // A request for another business, another node, or a bridge with no device id sees
        // nothing, because entries are also matched on `BridgeDeviceId` below.
        if (config.BusinessId != businessId
            || config.DeviceId is not Guid bridgeDeviceId
            || bridgeDeviceId == Guid.Empty
            || !string.Equals(config.LocalNode?.NodeId, nodeId, StringComparison.Ordinal))
        {
            return Array.Empty<HybridEdgeCloudPrintManualOperatorItem>();
        }

        LoadPrintJournal();
        lock (_journalLock)
        {
            ThrowIfPrintJournalUnavailable();
            // Ordering puts uncertain entries (no missing timestamp, false sorts first) ahead of
            // missing-record ones, then newest `UpdatedAtUtc`, then highest `JobId`. `Take` runs
            // after nulls are filtered, so withheld entries do not use up slots. The limit is
            // clamped to 1..50, so 0 gives 1 and 200 gives 50.
            return _printJournal.Values
                .Where(entry => !entry.ResultReported
                    && entry.BusinessId == businessId
                    && entry.BridgeDeviceId == bridgeDeviceId
                    && string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal)
                    && (entry.CloudRecordMissingAtUtc.HasValue
                        || string.Equals(entry.ExecutionState, "print_ack_uncertain", StringComparison.Ordinal)))
                .OrderBy(entry => entry.CloudRecordMissingAtUtc.HasValue)
                .ThenByDescending(entry => entry.UpdatedAtUtc)
                .ThenByDescending(entry => entry.JobId)
                .Select(entry =>
                {
                    if (entry.CloudRecordMissingAtUtc.HasValue)
                    {
                        return MapCloudOperatorItem(entry, false);
                    }

                    // Null here means the entry's durable payload could not be restored; the null
                    // is removed by the following `Where`.
                    return TryMapCloudManualOperatorItem(entry, out var item) ? item : null;
                })
                .Where(item => item is not null)
                .Take(Math.Clamp(limit, 1, 50))
                .Cast<HybridEdgeCloudPrintManualOperatorItem>()
                .ToArray();
        }
    }

    /// <summary>
    /// Returns proof of terminal outcome for the requested source operation ids: only entries with
    /// a lineage receipt, in "printed-pending-result" or "manual-cancelled", whose terminal
    /// disposition is printed, reprinted or cancelled. `ResultReported` is not filtered, so entries
    /// already reported are still proven. Newest first, at most 64.
    /// </summary>
    private IReadOnlyList<HybridEdgePrintTerminalDispositionProof> ListCloudTerminalDispositionProofs(
        int businessId,
        string nodeId,
        IReadOnlyCollection<string> sourceOperationIds)
    {
        // Between 1 and 64 ids are accepted; an empty set or 65 ids returns nothing rather than a
        // partial answer.
        if (businessId <= 0
            || string.IsNullOrWhiteSpace(nodeId)
            || sourceOperationIds.Count is <= 0 or > 64)
        {
            return Array.Empty<HybridEdgePrintTerminalDispositionProof>();
        }

        // Drops null, empty and over-240-character ids and collapses duplicates with ordinal
        // comparison, so ["a", "a", ""] becomes {"a"}.
        var requested = sourceOperationIds
            .Where(value => value is { Length: > 0 } && value.Length <= MaximumManualDispositionReasonLength)
            .ToHashSet(StringComparer.Ordinal);
        // Every supplied id was filtered out, so there is nothing to match.
        if (requested.Count == 0)
        {
            return Array.Empty<HybridEdgePrintTerminalDispositionProof>();
        }

        var config = _configService.GetConfiguration();
        if (config.BusinessId != businessId
            || config.DeviceId is not Guid bridgeDeviceId
            || bridgeDeviceId == Guid.Empty
            || !string.Equals(config.LocalNode?.NodeId, nodeId, StringComparison.Ordinal))
        {
            return Array.Empty<HybridEdgePrintTerminalDispositionProof>();
        }

        LoadPrintJournal();
        lock (_journalLock)
        {
            ThrowIfPrintJournalUnavailable();
            return _printJournal.Values
                .Where(entry => entry.BusinessId == businessId
                    && entry.BridgeDeviceId == bridgeDeviceId
                    && string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal)
                    && requested.Contains(entry.SourceOperationId)
                    && entry.LineageReceiptId != Guid.Empty
                    && (string.Equals(entry.ExecutionState, "printed-pending-result", StringComparison.Ordinal)
                        || string.Equals(entry.ExecutionState, "manual-cancelled", StringComparison.Ordinal))
                    && entry.TerminalDisposition is "printed" or "reprinted" or "cancelled")
                .OrderByDescending(entry => entry.UpdatedAtUtc)
                .Select(entry => new HybridEdgePrintTerminalDispositionProof(
                    entry.JobId,
                    entry.LineageReceiptId,
                    entry.SourceOperationId,
                    entry.TerminalDisposition,
                    true))
                .Take(64)
                .ToArray();
        }
    }

    /// <summary>
    /// Validates input without taking the lock, then serializes all manual dispositions. The
    /// idempotency check runs before the state check, so repeating a disposition that already
    /// succeeded returns "already_applied" instead of "not eligible". Even Printed and Cancelled
    /// require a restorable durable job. The lock is released in `finally`, including when a
    /// reprint step throws.
    /// </summary>
    private async Task<HybridEdgeCloudPrintManualDispositionResult> ApplyCloudManualDispositionAsync(
        long cloudJobId,
        int businessId,
        string nodeId,
        HybridEdgeCloudPrintManualDisposition disposition,
        HybridEdgePrintManualOperatorIdentityV1 operatorIdentity,
        string reason,
        CancellationToken cancellationToken)
    {
        // `TryNormalizeManualDispositionReason` must accept the reason; its normalized form is
        // what gets stored in the journal transitions.
        if (cloudJobId <= 0
            || businessId <= 0
            || string.IsNullOrWhiteSpace(nodeId)
            || !string.Equals(nodeId, nodeId.Trim(), StringComparison.Ordinal)
            || operatorIdentity is null
            || !TryNormalizeManualDispositionReason(reason, out var normalizedReason))
        {
            return NotEligibleCloudManualDisposition("invalid_printer_job_disposition");
        }

        // Two operators acting on the same uncertain job are processed one after the other; the
        // second then sees the first one's terminal state.
        await _manualDispositionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The wait can be long, so cancellation is checked again after the lock is acquired
            // and before any journal read.
            cancellationToken.ThrowIfCancellationRequested();
            // Null when the job is out of scope, unknown, or lacks lineage or source operation id.
            var current = ReadCloudJournalEntryInScope(cloudJobId, businessId, nodeId);
            if (current is null)
            {
                return NotEligibleCloudManualDisposition("printer_job_not_eligible");
            }

            // Matches only when the entry is already terminal with the same disposition; a
            // different terminal disposition falls through and is rejected by the state check
            // below.
            var idempotentResult = TryCreateIdempotentDispositionResult(current, disposition);
            if (idempotentResult is not null)
            {
                return idempotentResult;
            }

            // Any state other than "print_ack_uncertain" (for example "executing" or a terminal
            // state with another disposition) is reported as artifact unavailable, together with
            // the current operator view of the entry.
            if (!string.Equals(current.ExecutionState, "print_ack_uncertain", StringComparison.Ordinal)
                || !TryRestoreDurablePrintJob(current, out var durableJob))
            {
                return NotEligibleCloudManualDisposition("printer_job_artifact_unavailable", TryMapAnyCloudOperatorItem(current));
            }

            return disposition switch
            {
                HybridEdgeCloudPrintManualDisposition.Printed =>
                    await ConfirmCloudManualPrintedAsync(current, normalizedReason).ConfigureAwait(false),
                HybridEdgeCloudPrintManualDisposition.Cancelled =>
                    await CancelCloudManualPrintAsync(current, normalizedReason).ConfigureAwait(false),
                HybridEdgeCloudPrintManualDisposition.Reprint =>
                    await ReprintCloudManualPrintAsync(current, durableJob, operatorIdentity, normalizedReason).ConfigureAwait(false),
                _ => NotEligibleCloudManualDisposition("unsupported_printer_job_disposition")
            };
        }
        finally
        {
            _manualDispositionLock.Release();
        }
    }

    /// <summary>
    /// Records that the operator saw the paper print: "printed-pending-result" with the current
    /// time as printed time, disposition "printed", and the same attempt id. The journal is
    /// persisted before the cloud report is attempted.
    /// </summary>
    private async Task<HybridEdgeCloudPrintManualDispositionResult> ConfirmCloudManualPrintedAsync(PrintJobJournalEntry current, string reason)
    {
        var printed = CreateJournalTransition(
            current,
            "printed-pending-result",
            current.ExecutionAttemptId,
            current.ExecutionStartedAtUtc,
            GetPrintUtcNow(),
            null,
            reason,
            "printed",
            null);
        // The compare-and-swap requires the entry still to be in "print_ack_uncertain" with the
        // same attempt id; losing that race returns not eligible.
        if (!TryReplaceJournalEntry(current, printed, "print_ack_uncertain"))
        {
            return NotEligibleCloudManualDisposition("printer_job_not_eligible");
        }

        await ReportUnreportedPrintedSuccessAsync(current.JobId, false).ConfigureAwait(false);
        return TerminalCloudManualDisposition("printed_confirmed", printed, "printed");
    }

    /// <summary>
    /// Records an operator cancellation as "manual-cancelled" with error code "operator_cancelled",
    /// no printed time, and disposition "cancelled". It is persisted before the cancelled result is
    /// reported.
    /// </summary>
    private async Task<HybridEdgeCloudPrintManualDispositionResult> CancelCloudManualPrintAsync(PrintJobJournalEntry current, string reason)
    {
        var cancelled = CreateJournalTransition(
            current,
            "manual-cancelled",
            current.ExecutionAttemptId,
            current.ExecutionStartedAtUtc,
            null,
            "operator_cancelled",
            reason,
            "cancelled",
            null);
        if (!TryReplaceJournalEntry(current, cancelled, "print_ack_uncertain"))
        {
            return NotEligibleCloudManualDisposition("printer_job_not_eligible");
        }

        await ReportUnreportedCancelledResultAsync(current.JobId, false).ConfigureAwait(false);
        return TerminalCloudManualDisposition("cancelled", cancelled, "cancelled");
    }

    /// <summary>
    /// Reprints the durable payload under a new attempt id and an authorized operator receipt. The
    /// "executing" claim is persisted before the physical print, so a crash mid-print leaves an
    /// executing entry rather than an uncertain one that could be reprinted again. Every outcome
    /// other than Acknowledged returns the entry to "print_ack_uncertain". A failed terminal write
    /// after a successful print is recorded as uncertain too.
    /// </summary>
    private async Task<HybridEdgeCloudPrintManualDispositionResult> ReprintCloudManualPrintAsync(
        PrintJobJournalEntry current,
        PrintJob durableJob,
        HybridEdgePrintManualOperatorIdentityV1 operatorIdentity,
        string reason)
    {
        var executionAttemptId = Guid.NewGuid();
        var authorizedAt = _timeProvider.GetUtcNow();
        var authorizedReceipt = HybridEdgePrintManualOperatorReceiptFactoryV1.CreateAuthorized(
            "cloud",
            current.JobId,
            current.LineageReceiptId,
            current.SourceOperationId,
            executionAttemptId,
            operatorIdentity,
            authorizedAt,
            reason);
        // The reprint carries the new attempt id, so the later acknowledgement and journal
        // transitions refer to this attempt rather than the original one.
        var reprintJob = ClonePrintJob(durableJob, executionAttemptId, null, null);
        var executing = CreateJournalTransition(
            current,
            "executing",
            executionAttemptId,
            GetPrintUtcNow(),
            null,
            null,
            reason,
            null,
            authorizedReceipt);
        // After this swap the stored attempt id is the new one, so the later swaps pass
        // `executing`, not `current`, as the expected entry.
        if (!TryReplaceJournalEntry(current, executing, "print_ack_uncertain"))
        {
            return NotEligibleCloudManualDisposition("printer_job_not_eligible");
        }

        PrintPhysicalExecutionResult execution;
        try
        {
            // Exceptions from printing are not rethrown; they become an uncertain outcome, because
            // the paper may or may not have been printed.
            execution = await ExecutePrintJobAsync(reprintJob, true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Authorized manual reprint crashed for Cloud JobId={JobId}, LineageReceiptId={LineageReceiptId}.",
                current.JobId,
                current.LineageReceiptId);
            execution = PrintPhysicalExecutionResult.PrintAckUncertain("manual_reprint_unclassified_failure");
        }

        if (execution.Outcome != PrintPhysicalExecutionOutcome.Acknowledged)
        {
            var completedAt = _timeProvider.GetUtcNow();
            // Only a definite "not submitted" is distinguished. The receipt outcome becomes
            // "not_submitted" and the error code "manual_reprint_not_submitted". The entry still
            // returns to "print_ack_uncertain", so it stays available for another decision.
            var notSubmitted = execution.Outcome == PrintPhysicalExecutionOutcome.DefinitelyNotSubmitted;
            var uncertainReceipt = HybridEdgePrintManualOperatorReceiptFactoryV1.Complete(
                authorizedReceipt,
                notSubmitted ? "not_submitted" : "print_ack_uncertain",
                completedAt);
            var uncertain = CreateJournalTransition(
                executing,
                "print_ack_uncertain",
                executionAttemptId,
                executing.ExecutionStartedAtUtc,
                null,
                notSubmitted ? "manual_reprint_not_submitted" : "print_ack_uncertain",
                reason,
                null,
                uncertainReceipt);
            // This throw is outside any catch here, so it propagates to the caller; the semaphore
            // is still released by the caller's `finally`.
            if (!TryReplaceJournalEntry(executing, uncertain, "executing"))
            {
                throw new InvalidDataException("The Cloud manual reprint uncertainty changed concurrently.");
            }

            // Re-read because the returned operator item should show the persisted state; it is
            // null if the configuration no longer matches the scope.
            var latest = ReadCloudJournalEntryInScope(current.JobId, current.BusinessId, current.NodeId);
            return new HybridEdgeCloudPrintManualDispositionResult(
                true,
                "print_ack_uncertain",
                latest is null ? null : TryMapAnyCloudOperatorItem(latest),
                null,
                uncertainReceipt);
        }

        try
        {
            // Reached only when the printer acknowledged; the receipt is completed as "reprinted"
            // with the same time recorded as printed time.
            var completedAt = _timeProvider.GetUtcNow();
            var reprintedReceipt = HybridEdgePrintManualOperatorReceiptFactoryV1.Complete(authorizedReceipt, "reprinted", completedAt);
            var reprinted = CreateJournalTransition(
                executing,
                "printed-pending-result",
                executionAttemptId,
                executing.ExecutionStartedAtUtc,
                completedAt.UtcDateTime,
                null,
                reason,
                "reprinted",
                reprintedReceipt);
            if (!TryReplaceJournalEntry(executing, reprinted, "executing"))
            {
                throw new InvalidDataException("The Cloud manual reprint completion changed concurrently.");
            }
        }
        catch (Exception ex)
        {
            // Paper was printed but "printed-pending-result" was not persisted, so the method
            // falls back to recording uncertainty instead of leaving "executing" silently.
            _logger.LogCritical(
                ex,
                "Manual reprint completed physically but its terminal journal transition failed. JobId={JobId}, LineageReceiptId={LineageReceiptId}.",
                current.JobId,
                current.LineageReceiptId);

            var failedAt = _timeProvider.GetUtcNow();
            // Keeps completion from preceding authorization if the clock steps back: authorized at
            // 12:00:05 and a read of 12:00:03 gives 12:00:05.
            if (failedAt < authorizedReceipt.AuthorizedAtUtc)
            {
                failedAt = authorizedReceipt.AuthorizedAtUtc;
            }

            var failureReceipt = HybridEdgePrintManualOperatorReceiptFactoryV1.Complete(authorizedReceipt, "print_ack_uncertain", failedAt);
            var recovery = CreateJournalTransition(
                executing,
                "print_ack_uncertain",
                executionAttemptId,
                executing.ExecutionStartedAtUtc,
                null,
                "print_ack_uncertain",
                reason,
                null,
                failureReceipt);
            // If this recovery write also fails, the persisted entry stays "executing", which the
            // listing and disposition paths do not treat as eligible.
            try
            {
                if (!TryReplaceJournalEntry(executing, recovery, "executing"))
                {
                    throw new InvalidDataException("The Cloud manual reprint persistence-failure recovery changed concurrently.");
                }
            }
            catch (Exception recoveryEx)
            {
                _logger.LogCritical(
                    recoveryEx,
                    "Failed to durably terminalize a Cloud manual reprint after physical acknowledgement. The persisted executing claim remains fail-closed until restart recovery. JobId={JobId}, LineageReceiptId={LineageReceiptId}.",
                    current.JobId,
                    current.LineageReceiptId);
            }

            // The returned receipt matches what the journal holds: the failure receipt only if the
            // entry actually reached "print_ack_uncertain", otherwise the authorized one.
            var latest = ReadCloudJournalEntryInScope(current.JobId, current.BusinessId, current.NodeId);
            return new HybridEdgeCloudPrintManualDispositionResult(
                true,
                "print_ack_uncertain",
                TryMapAnyCloudOperatorItem(latest),
                null,
                latest is not null && string.Equals(latest.ExecutionState, "print_ack_uncertain", StringComparison.Ordinal)
                    ? failureReceipt
                    : authorizedReceipt);
        }

        // Runs only after "printed-pending-result" with disposition "reprinted" was persisted; it
        // acknowledges using the reprint job and its new attempt id.
        await AcknowledgeJobAsync(reprintJob).ConfigureAwait(false);
        await ReportUnreportedPrintedSuccessAsync(current.JobId, false).ConfigureAwait(false);
        // Falls back to the in-memory executing entry only if the job is no longer readable in
        // scope, so a proof is still returned.
        var final = ReadCloudJournalEntryInScope(current.JobId, current.BusinessId, current.NodeId) ?? executing;
        return TerminalCloudManualDisposition("reprint_dispatched", final, "reprinted");
    }

    /// <summary>
    /// Returns "already_applied" only when the entry is terminal and its disposition equals the
    /// requested one. A job confirmed as "printed" that then gets a Reprint request returns null
    /// here, and the caller rejects it.
    /// </summary>
    private HybridEdgeCloudPrintManualDispositionResult? TryCreateIdempotentDispositionResult(
        PrintJobJournalEntry current,
        HybridEdgeCloudPrintManualDisposition requestedDisposition)
    {
        var requestedTerminal = requestedDisposition switch
        {
            HybridEdgeCloudPrintManualDisposition.Printed => "printed",
            HybridEdgeCloudPrintManualDisposition.Reprint => "reprinted",
            HybridEdgeCloudPrintManualDisposition.Cancelled => "cancelled",
            _ => null
        };

        if ((string.Equals(current.ExecutionState, "printed-pending-result", StringComparison.Ordinal)
                || string.Equals(current.ExecutionState, "manual-cancelled", StringComparison.Ordinal))
            && requestedTerminal is not null
            && string.Equals(current.TerminalDisposition, requestedTerminal, StringComparison.Ordinal))
        {
            return TerminalCloudManualDisposition("already_applied", current, requestedTerminal);
        }

        return null;
    }

    /// <summary>
    /// Builds a successful result whose proof carries the given disposition label; the receipt is
    /// present only when the entry holds a complete, authentic reprint receipt.
    /// </summary>
    private HybridEdgeCloudPrintManualDispositionResult TerminalCloudManualDisposition(
        string result,
        PrintJobJournalEntry entry,
        string disposition)
    {
        return new HybridEdgeCloudPrintManualDispositionResult(
            true,
            result,
            TryMapAnyCloudOperatorItem(entry),
            new HybridEdgePrintTerminalDispositionProof(entry.JobId, entry.LineageReceiptId, entry.SourceOperationId, disposition, true),
            TryReadManualOperatorReceipt(entry));
    }

    /// <summary>
    /// Not-eligible results carry no proof and no receipt; the operator item is included only when
    /// the caller has one to show.
    /// </summary>
    private static HybridEdgeCloudPrintManualDispositionResult NotEligibleCloudManualDisposition(
        string result,
        HybridEdgeCloudPrintManualOperatorItem? item = null)
    {
        return new HybridEdgeCloudPrintManualDispositionResult(false, result, item, null, null);
    }

    /// <summary>
    /// Single-entry lookup with the same scope rules as the listing methods, plus a required
    /// lineage receipt and source operation id. Every failed condition returns null, so callers
    /// cannot tell "unknown job" from "out of scope".
    /// </summary>
    private PrintJobJournalEntry? ReadCloudJournalEntryInScope(long cloudJobId, int businessId, string nodeId)
    {
        var config = _configService.GetConfiguration();
        if (config.BusinessId != businessId
            || config.DeviceId is not Guid bridgeDeviceId
            || bridgeDeviceId == Guid.Empty
            || !string.Equals(config.LocalNode?.NodeId, nodeId, StringComparison.Ordinal))
        {
            return null;
        }

        LoadPrintJournal();
        lock (_journalLock)
        {
            ThrowIfPrintJournalUnavailable();
            return _printJournal.TryGetValue(cloudJobId, out var entry)
                && entry.BusinessId == businessId
                && entry.BridgeDeviceId == bridgeDeviceId
                && string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal)
                && entry.LineageReceiptId != Guid.Empty
                && !string.IsNullOrWhiteSpace(entry.SourceOperationId)
                    ? CloneJournalEntry(entry)
                    : null;
        }
    }

    /// <summary>
    /// Compare-and-swap on job id, lineage, attempt id, source operation id and state; business and
    /// node are not checked here, so callers pass entries they already scoped. On a mismatch it
    /// returns false and writes nothing.
    /// </summary>
    private bool TryReplaceJournalEntry(PrintJobJournalEntry expected, PrintJobJournalEntry replacement, string expectedState)
    {
        lock (_journalLock)
        {
            ThrowIfPrintJournalUnavailable();
            if (!_printJournal.TryGetValue(expected.JobId, out var existing)
                || existing.LineageReceiptId != expected.LineageReceiptId
                || existing.ExecutionAttemptId != expected.ExecutionAttemptId
                || !string.Equals(existing.SourceOperationId, expected.SourceOperationId, StringComparison.Ordinal)
                || !string.Equals(existing.ExecutionState, expectedState, StringComparison.Ordinal))
            {
                return false;
            }

            // The in-memory map is updated before persisting because persistence writes the map
            // under the same lock.
            _printJournal[expected.JobId] = replacement;
            try
            {
                PersistPrintJournalLocked();
                return true;
            }
            catch
            {
                // If persisting fails, the previous entry is restored in memory before rethrowing,
                // so memory never shows a state that failed to persist.
                _printJournal[expected.JobId] = existing;
                throw;
            }
        }
    }

    /// <summary>
    /// Offers an uncertain entry for reprint only when its durable job restores. An incomplete or
    /// invalid record is logged as critical and withheld rather than shown without a reprint
    /// option.
    /// </summary>
    private bool TryMapCloudManualOperatorItem(PrintJobJournalEntry entry, out HybridEdgeCloudPrintManualOperatorItem? item)
    {
        if (!TryRestoreDurablePrintJob(entry, out _))
        {
            _logger.LogCritical(
                "Cloud print manual-disposition evidence is incomplete or invalid; the entry is withheld from reprint. JobId={JobId}, LineageReceiptId={LineageReceiptId}.",
                entry.JobId,
                entry.LineageReceiptId);
            item = null;
            return false;
        }

        item = MapCloudOperatorItem(entry, true);
        return true;
    }

    private HybridEdgeCloudPrintManualOperatorItem? TryMapAnyCloudOperatorItem(PrintJobJournalEntry? entry)
    {
        if (entry is null)
        {
            return null;
        }

        // Reprint is offered only for "print_ack_uncertain" entries whose durable job can still be
        // restored.
        var canReprint = string.Equals(entry.ExecutionState, "print_ack_uncertain", StringComparison.Ordinal)
            && TryRestoreDurablePrintJob(entry, out _);
        return MapCloudOperatorItem(entry, canReprint);
    }

    /// <summary>
    /// Null printer name becomes empty and an empty `Kind` falls back to `JobType`. The printed
    /// time stays null until set, and missing hashes are reported as empty strings.
    /// </summary>
    private static HybridEdgeCloudPrintManualOperatorItem MapCloudOperatorItem(PrintJobJournalEntry entry, bool canReprint)
    {
        return new HybridEdgeCloudPrintManualOperatorItem(
            entry.JobId,
            entry.LineageReceiptId,
            entry.SourceOperationId,
            entry.BusinessId,
            entry.NodeId,
            entry.JobType,
            string.IsNullOrWhiteSpace(entry.Kind) ? entry.JobType : entry.Kind,
            entry.TargetPrinterId,
            entry.TargetPrinterName ?? string.Empty,
            Math.Clamp(entry.CopyCount ?? 1, 1, MaxCopyCount),
            MapCloudOperatorState(entry),
            HybridEdgeLocalOperationBoundPrintJobStatesV1.ToCurrentErrorCode(entry.LastErrorCode),
            ToUtcOffset(entry.ExecutionStartedAtUtc),
            entry.PrintedAtUtc is DateTime printedAt ? ToUtcOffset(printedAt) : default(DateTimeOffset?),
            ToUtcOffset(entry.ExecutionStartedAtUtc),
            ToUtcOffset(entry.UpdatedAtUtc),
            entry.PayloadHash ?? string.Empty,
            entry.PrinterTargetSha256 ?? string.Empty,
            canReprint);
    }

    /// <summary>
    /// A missing cloud record takes precedence over every execution state. Unreported
    /// "printed-pending-result" shows as "printed_waiting_cloud", reported shows as "reconciled",
    /// and "manual-cancelled" shows as "quarantined". Any other state has hyphens turned into
    /// underscores, so "a-b" becomes "a_b".
    /// </summary>
    private static string MapCloudOperatorState(PrintJobJournalEntry entry)
    {
        if (entry.CloudRecordMissingAtUtc.HasValue)
        {
            return entry.ExecutionState == "manual-cancelled"
                ? "cancelled_cloud_record_missing"
                : "printed_cloud_record_missing";
        }

        if (string.Equals(entry.ExecutionState, "print_ack_uncertain", StringComparison.Ordinal))
        {
            return "print_ack_uncertain";
        }

        if (string.Equals(entry.ExecutionState, "printed-pending-result", StringComparison.Ordinal))
        {
            return entry.ResultReported ? "reconciled" : "printed_waiting_cloud";
        }

        if (string.Equals(entry.ExecutionState, "manual-cancelled", StringComparison.Ordinal))
        {
            return "quarantined";
        }

        return entry.ExecutionState.Replace('-', '_');
    }

    /// <summary>
    /// Rebuilds a reprint receipt from the flattened journal fields: id and user must be non-empty,
    /// role version positive, and the hash exactly 64 characters. Source "cloud" and action
    /// "reprint" are fixed. The receipt is returned only if `IsAuthentic` accepts it, so altered
    /// fields yield null.
    /// </summary>
    private static HybridEdgePrintManualOperatorReceiptV1? TryReadManualOperatorReceipt(PrintJobJournalEntry entry)
    {
        if (entry.ManualOperatorReceiptId is not Guid receiptId
            || receiptId == Guid.Empty
            || entry.ManualOperatorUserId is not Guid operatorUserId
            || operatorUserId == Guid.Empty
            || entry.ManualOperatorDeviceId is not { Length: > 0 } operatorDeviceId
            || entry.ManualOperatorRoleVersion is not > 0
            || entry.ManualOperatorReceiptOutcome is not { Length: > 0 } receiptOutcome
            || entry.ManualOperatorAuthorizedAtUtc is not DateTime authorizedAtUtc
            || entry.ManualOperatorReceiptSha256 is not { Length: 64 } receiptSha256)
        {
            return null;
        }

        var receipt = new HybridEdgePrintManualOperatorReceiptV1(
            receiptId,
            "cloud",
            entry.JobId,
            entry.LineageReceiptId,
            entry.SourceOperationId,
            entry.ExecutionAttemptId,
            operatorUserId,
            operatorDeviceId,
            entry.ManualOperatorRoleVersion.Value,
            "reprint",
            receiptOutcome,
            ToUtcOffset(authorizedAtUtc),
            entry.ManualOperatorCompletedAtUtc is DateTime completedAtUtc ? ToUtcOffset(completedAtUtc) : default(DateTimeOffset?),
            ResolveManualOperatorReceiptReason(entry),
            receiptSha256);

        return HybridEdgePrintManualOperatorReceiptFactoryV1.IsAuthentic(receipt) ? receipt : null;
    }

    /// <summary>
    /// When the receipt captured its own reason, that is used; otherwise the entry's disposition
    /// reason stands in.
    /// </summary>
    private static string ResolveManualOperatorReceiptReason(PrintJobJournalEntry entry)
    {
        return entry.ManualOperatorReceiptReasonCaptured
            ? entry.ManualOperatorReceiptReason
            : entry.ManualDispositionReason;
    }

    /// <summary>
    /// The Cloud binding a pulled job stands for, or null unless every part of it is present and
    /// well formed; the payload hash is that of the job's canonical payload.
    /// </summary>
    private static HybridEdgeLocalOperationBoundPrintCloudBindingV1? TryCreateStrictCloudBinding(PrintJob job)
    {
        // A job without a positive printer id or with an empty payload has no binding.
        if (job.TargetPrinterId is not > 0 || string.IsNullOrEmpty(job.PayloadJson))
        {
            return null;
        }

        try
        {
            // The hash is taken over the canonical UTF-8 form, so differently formatted JSON with
            // the same content gives the same binding hash.
            var canonical = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(job.PayloadJson);
            var binding = new HybridEdgeLocalOperationBoundPrintCloudBindingV1(
                job.Id,
                job.ExecutionAttemptId,
                job.LineageReceiptId,
                job.BusinessId,
                job.NodeId,
                job.BridgeDeviceId,
                job.SourceOperationId,
                job.JobType,
                job.TargetPrinterId.Value,
                job.TargetPrinterName,
                DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.ComputeSha256Hex(canonical));
            HybridEdgeLocalOperationBoundPrintJobStoreV1.ValidateCloudBinding(binding);
            return binding;
        }
        catch (Exception exception) when (exception is ArgumentException or JsonException or InvalidDataException)
        {
            // Only argument, JSON and invalid-data failures become null; any other exception
            // propagates to the caller.
            return null;
        }
    }
}

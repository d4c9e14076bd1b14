/*
 * Holds the durable print-job state, the constructors, the polling timers and the helpers that
 * check cloud jobs, rebuild jobs from the persisted journal and pick the order numbers shown on
 * tickets. A job pulled from the cloud passes through PrepareDurableCloudPrintJob, which checks
 * identity fields, job type, payload JSON, printer target and copy count, then clones it into an
 * executable job. Journal entries go the other way through TryRestoreDurablePrintJob, which
 * repeats those limits and also recomputes the stored hashes. Each state change builds a fresh
 * entry with CreateJournalTransition, which carries the manual-operator receipt fields forward.
 * Initialize or StartPolling loads the journal before the pull and retry timers start. Shared job
 * state lives in concurrent collections, with semaphores and a journal lock alongside them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using DraviLin.Bridge.EscPos;
using DraviLin.Shared;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public partial class PrintJobService : IDisposable
{
    /// <summary>
    /// A ConcurrentDictionary with byte values is the usual way to get a thread-safe set; here it
    /// is keyed by job id.
    /// </summary>
    private readonly ConcurrentDictionary<long, byte> _offlineJobIds = new();
    private readonly ConcurrentDictionary<long, byte> _processedJobs = new(); // in-memory dedup, cleared on restart
    /// <summary>
    /// Paired with _processedJobs; ResetSessionState drains both together so the two stay in step.
    /// </summary>
    private readonly ConcurrentQueue<long> _processedJobsOrder = new();
    private readonly object _journalLock = new();
    private readonly PrintExecutionJournalProtector _journalProtector = new();
    /// <summary>
    /// Unlike the collections above, this is a plain Dictionary, so concurrent readers and writers
    /// need outside synchronization.
    /// </summary>
    private readonly Dictionary<long, PrintJobJournalEntry> _printJournal = new();

    /// <summary>
    /// A SemaphoreSlim with initial and maximum count 1 acts as an async mutex, so only one holder
    /// proceeds at a time.
    /// </summary>
    private readonly SemaphoreSlim _pullLock = new(1, 1);
    private readonly SemaphoreSlim _resultReportLock = new(1, 1);
    private readonly SemaphoreSlim _manualDispositionLock = new(1, 1);
    /// <summary>
    /// Volatile so that timer-pool threads see the latest connectivity flag without a lock;
    /// ResetSessionState sets it back to true.
    /// </summary>
    private volatile bool _isOnline = true;

    /// <summary>
    /// MinValue, together with a null cached name, makes the printer cache look expired, so the
    /// next GetDefaultPrinter call queries the system.
    /// </summary>
    private DateTime _printerCacheTime = DateTime.MinValue;

    private readonly ConcurrentDictionary<long, LocalTerminalHold> _localTerminalHolds = new();
    private readonly SemaphoreSlim _localPrintHistoryLock = new(1, 1);
    private readonly ConcurrentDictionary<string, byte> _ticketFallbackLogged = new(StringComparer.Ordinal);

    public event EventHandler<PrintJobEventArgs>? JobReceived;
    public event EventHandler<PrintJobEventArgs>? JobCompleted;
    public event EventHandler<PrintJobEventArgs>? JobFailed;
    public event EventHandler<bool>? ConnectivityChanged;
    public event EventHandler<QueueCapacityEventArgs>? QueueCapacityWarning;

    /// <summary>
    /// Passes no local store, no reporter and no time provider to the private constructor, so the
    /// system clock is used and no local cloud reconciler is built.
    /// </summary>
    public PrintJobService(
        ConfigurationService configService,
        IHttpClientFactory httpClientFactory,
        AuthenticationService authService,
        ILogger<PrintJobService> logger,
        Func<PrintJob, Task<bool>>? printJobExecutorOverride = null,
        IRawPrintTransport? rawPrintTransport = null,
        BridgeRuntimeDescriptor? runtimeDescriptor = null)
        : this(
            configService,
            httpClientFactory,
            authService,
            logger,
            printJobExecutorOverride,
            rawPrintTransport,
            runtimeDescriptor,
            localOperationBoundPrintStore: null,
            localOperationBoundCloudReporter: null,
            timeProvider: null)
    {
    }

    /// <summary>
    /// The this(...) initializer runs before the body, and the hooks?. accessors let a null hooks
    /// reach it without a NullReferenceException.
    /// </summary>
    internal PrintJobService(
        ConfigurationService configService,
        IHttpClientFactory httpClientFactory,
        AuthenticationService authService,
        ILogger<PrintJobService> logger,
        HybridEdgeLocalOperationBoundPrintBridgeHooksV1? hooks,
        Func<PrintJob, Task<bool>>? printJobExecutorOverride = null,
        IRawPrintTransport? rawPrintTransport = null,
        BridgeRuntimeDescriptor? runtimeDescriptor = null)
        : this(
            configService,
            httpClientFactory,
            authService,
            logger,
            printJobExecutorOverride,
            rawPrintTransport,
            runtimeDescriptor,
            hooks?.Store,
            hooks?.CloudReporter,
            hooks?.TimeProvider)
    {
        // Because of that order, a null hooks is rejected only after the private constructor has
        // already run with null store, reporter and clock.
        ArgumentNullException.ThrowIfNull(hooks);
    }

    /// <summary>
    /// Supplies a store but no reporter, so the private constructor falls back to a reporter that
    /// wraps this service.
    /// </summary>
    internal PrintJobService(
        ConfigurationService configService,
        IHttpClientFactory httpClientFactory,
        AuthenticationService authService,
        ILogger<PrintJobService> logger,
        HybridEdgeLocalOperationBoundPrintJobStoreV1 localOperationBoundPrintStore,
        TimeProvider timeProvider,
        Func<PrintJob, Task<bool>>? printJobExecutorOverride = null,
        IRawPrintTransport? rawPrintTransport = null,
        BridgeRuntimeDescriptor? runtimeDescriptor = null,
        HybridEdgeLocalPrintDisplayContextV1? printDisplayContext = null)
        : this(
            configService,
            httpClientFactory,
            authService,
            logger,
            printJobExecutorOverride,
            rawPrintTransport,
            runtimeDescriptor,
            localOperationBoundPrintStore,
            localOperationBoundCloudReporter: null,
            timeProvider)
    {
        // Both checks run after the chained constructor, which has already attached the store and
        // built the reconciler.
        ArgumentNullException.ThrowIfNull(localOperationBoundPrintStore);
        ArgumentNullException.ThrowIfNull(timeProvider);
        // Only this overload sets a print display context; the other paths leave it at its
        // default.
        _printDisplayContext = printDisplayContext;
    }

    /// <summary>
    /// Does all field setup for every public and internal overload.
    /// </summary>
    private PrintJobService(
        ConfigurationService configService,
        IHttpClientFactory httpClientFactory,
        AuthenticationService authService,
        ILogger<PrintJobService> logger,
        Func<PrintJob, Task<bool>>? printJobExecutorOverride,
        IRawPrintTransport? rawPrintTransport,
        BridgeRuntimeDescriptor? runtimeDescriptor,
        HybridEdgeLocalOperationBoundPrintJobStoreV1? localOperationBoundPrintStore,
        IHybridEdgeLocalOperationBoundPrintCloudResultReporterV1? localOperationBoundCloudReporter,
        TimeProvider? timeProvider)
    {
        _configService = configService;
        _httpClientFactory = httpClientFactory;
        _authService = authService;
        _logger = logger;
        // A null provider means the real system clock, so print timestamps and outage logging use
        // wall time.
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The pull outage log shares the same clock as the rest of the service.
        _pullOutage = new BridgeCloudOutageLog(logger, "print-jobs-pull", _timeProvider);
        _localOperationBoundPrintStore = localOperationBoundPrintStore;
        // The manual-operator queue and the cloud reconciler exist only when a local
        // operation-bound store was given.
        if (localOperationBoundPrintStore is not null)
        {
            // The store gets a manual-operator queue that wraps this instance.
            localOperationBoundPrintStore.AttachCloudManualOperatorQueue(
                new PrintJobServiceCloudManualOperatorQueue(this));
            // The reconciler uses the injected reporter if one exists, otherwise one backed by
            // this service.
            _localOperationBoundCloudReconciler = new(
                localOperationBoundPrintStore,
                localOperationBoundCloudReporter ?? new PrintJobServiceLocalCloudReporter(this),
                _timeProvider);
        }
        _printJobExecutorOverride = printJobExecutorOverride;
        // With no transport supplied, a default raw spooler transport is created.
        _rawPrintTransport = rawPrintTransport ?? new WinSpoolRawPrintTransport();
        _offlineQueue = new ConcurrentQueue<PrintJob>();
        // Both the legacy JSON journal and the current ledger live in the configured data folder.
        _legacyJournalPath = Path.Combine(_configService.GetDataPath(), "print-journal.json");
        _journalPath = Path.Combine(_configService.GetDataPath(), "print-execution-ledger.v1.dat");
    }

    /// <summary>
    /// Loads the journal from disk; StartPolling loads it again before starting its timers.
    /// </summary>
    public void Initialize()
    {
        LoadPrintJournal();
    }

    /// <summary>
    /// A new named client is created per call, and the device token comes from the configuration
    /// passed in, so the caller decides which configuration snapshot authenticates the request.
    /// </summary>
    private HttpClient CreateAuthenticatedClient(Configuration requestConfiguration)
    {
        var client = _httpClientFactory.CreateClient("RenbeVexApi");
        AuthenticationService.ApplyDeviceTokenHeader(client, requestConfiguration.DeviceToken);
        return client;
    }

    private string GetDefaultPrinter()
    {
        // The cached name is reused while it is non-null and younger than PrinterCacheDuration;
        // the age is measured with DateTime.UtcNow rather than _timeProvider.
        if (_cachedDefaultPrinter != null && DateTime.UtcNow - _printerCacheTime < PrinterCacheDuration)
        {
            return _cachedDefaultPrinter;
        }

        // A new PrinterSettings reports the system default printer name; any exception here
        // reaches the caller, and PrepareDurableCloudPrintJob catches it.
        _cachedDefaultPrinter = new System.Drawing.Printing.PrinterSettings().PrinterName;
        _printerCacheTime = DateTime.UtcNow;
        return _cachedDefaultPrinter;
    }

    /// <summary>
    /// An entry with no receipt fields at all counts as valid; once any field is set, the receipt
    /// must be readable and its outcome must fit the entry's execution state.
    /// </summary>
    private static bool IsValidStoredManualOperatorReceipt(PrintJobJournalEntry entry)
    {
        if (!HasAnyManualOperatorReceiptField(entry))
        {
            return true;
        }

        // A null result means the stored fields could not form a receipt, which is treated as
        // invalid.
        var receipt = TryReadManualOperatorReceipt(entry);
        if (receipt is null)
        {
            return false;
        }

        // For example, "authorized" with no completion time on an "executing" entry passes, and
        // the same entry with a completion time fails; any unlisted outcome fails.
        return receipt.Outcome switch
        {
            "authorized" => !receipt.CompletedAtUtc.HasValue &&
                            string.Equals(
                                entry.ExecutionState,
                                "executing",
                                StringComparison.Ordinal),
            "reprinted" => receipt.CompletedAtUtc.HasValue &&
                           string.Equals(
                               entry.ExecutionState,
                               "printed-pending-result",
                               StringComparison.Ordinal) &&
                           string.Equals(
                               entry.TerminalDisposition,
                               "reprinted",
                               StringComparison.Ordinal),
            "print_ack_uncertain" or "not_submitted" => receipt.CompletedAtUtc.HasValue &&
                (string.Equals(
                    entry.ExecutionState,
                    "print_ack_uncertain",
                    StringComparison.Ordinal) ||
                 (string.Equals(
                      entry.ExecutionState,
                      "printed-pending-result",
                      StringComparison.Ordinal) &&
                  string.Equals(
                      entry.TerminalDisposition,
                      "printed",
                      StringComparison.Ordinal)) ||
                 (string.Equals(
                      entry.ExecutionState,
                      "manual-cancelled",
                      StringComparison.Ordinal) &&
                  string.Equals(
                      entry.TerminalDisposition,
                      "cancelled",
                      StringComparison.Ordinal))),
            _ => false
        };
    }

    /// <summary>
    /// Any single set field counts, including the captured-reason flag alone, so a half-written
    /// receipt still goes through full validation.
    /// </summary>
    private static bool HasAnyManualOperatorReceiptField(PrintJobJournalEntry entry) =>
        entry.ManualOperatorReceiptId.HasValue ||
        entry.ManualOperatorUserId.HasValue ||
        entry.ManualOperatorDeviceId is not null ||
        entry.ManualOperatorRoleVersion.HasValue ||
        entry.ManualOperatorReceiptOutcome is not null ||
        entry.ManualOperatorAuthorizedAtUtc.HasValue ||
        entry.ManualOperatorCompletedAtUtc.HasValue ||
        entry.ManualOperatorReceiptReasonCaptured ||
        entry.ManualOperatorReceiptReason is not null ||
        entry.ManualOperatorReceiptSha256 is not null;

    /// <summary>
    /// Returns null with an error code on rejection, or an executable clone with an empty error
    /// code; the first code covers every structural failure before printer resolution.
    /// </summary>
    private PrintJob? PrepareDurableCloudPrintJob(PrintJob job, out string errorCode)
    {
        errorCode = "invalid_cloud_print_artifact";
        // The pattern "is <= 0" does not match null, so a missing TargetPrinterId passes and only
        // a non-null id of zero or less is rejected. The payload limit counts UTF-8 bytes, so "é"
        // counts as 2.
        if (job.Id <= 0
            || job.LineageReceiptId == Guid.Empty
            || job.BusinessId <= 0
            || job.BridgeDeviceId == Guid.Empty
            || job.ExecutionAttemptId == Guid.Empty
            || job.NodeId is not { Length: > 0 and <= 128 }
            || job.SourceOperationId is not { Length: > 0 and <= MaximumManualDispositionReasonLength }
            || job.JobType is not ("KITCHEN" or "RECEIPT" or "DELIVERY")
            || (job.TargetPrinterId is <= 0)
            || string.IsNullOrWhiteSpace(job.PayloadJson)
            || Encoding.UTF8.GetByteCount(job.PayloadJson) > MaximumDurablePrintPayloadUtf8Bytes)
        {
            return null;
        }
        try
        {
            // The payload is parsed only to confirm that its root is a JSON object; the document
            // is disposed straight away.
            using var preflight = JsonDocument.Parse(job.PayloadJson);
            if (preflight.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
        }
        catch (JsonException)
        {
            return null;
        }

        var printerName = job.TargetPrinterName;
        if (string.IsNullOrWhiteSpace(printerName))
        {
            // A RECEIPT job may always fall back to the default printer; other types may do so
            // only when the job allows it.
            if (!string.Equals(job.JobType, "RECEIPT", StringComparison.Ordinal)
                && !job.AllowDefaultPrinterFallback)
            {
                errorCode = "cloud_print_target_missing";
                return null;
            }
            try
            {
                printerName = GetDefaultPrinter();
            }
            catch
            {
                errorCode = "default_printer_unavailable";
                return null;
            }
        }
        // Rejects empty or over-length names, names with leading or trailing whitespace ("
        // Kitchen" differs from its Trim), and names with control characters, whether they came
        // from the job or from the default printer.
        if (printerName is not { Length: > 0 and <= MaximumDurablePrinterTargetLength }
            || !string.Equals(printerName, printerName.Trim(), StringComparison.Ordinal)
            || printerName.Any(char.IsControl))
        {
            errorCode = "cloud_print_target_invalid";
            return null;
        }
        // The clone keeps the same execution attempt id and the resolved printer name, and its
        // fallback flag is false, so the target is fixed from here on.
        var executable = ClonePrintJob(
            job,
            job.ExecutionAttemptId,
            targetPrinterName: printerName);
        // The copy count is checked on the clone, after printer resolution, against the range 1 to
        // MaxCopyCount.
        var cloudCopyCount = GetCopyCount(executable);
        if (cloudCopyCount is < 1 or > MaxCopyCount)
        {
            errorCode = "cloud_print_copy_count_invalid";
            return null;
        }
        // An empty error code marks success.
        errorCode = string.Empty;
        return executable;
    }

    /// <summary>
    /// Rebuilds a job from a journal entry. A missing printer name is never replaced by the default
    /// here; the entry must carry its own name.
    /// </summary>
    private static bool TryRestoreDurablePrintJob(
        PrintJobJournalEntry entry,
        out PrintJob? job)
    {
        job = null;
        // Recomputing both hashes means that an edited payload or printer target in the stored
        // entry makes restoration fail.
        if (entry.ArtifactVersion != 1
            || entry.JobId <= 0
            || entry.LineageReceiptId == Guid.Empty
            || entry.BusinessId <= 0
            || entry.BridgeDeviceId == Guid.Empty
            || entry.ExecutionAttemptId == Guid.Empty
            || entry.JobType is not ("KITCHEN" or "RECEIPT" or "DELIVERY")
            || entry.NodeId is not { Length: > 0 and <= 128 }
            || entry.SourceOperationId is not { Length: > 0 and <= MaximumManualDispositionReasonLength }
            || entry.TargetPrinterId is <= 0
            || entry.TargetPrinterName is not { Length: > 0 and <= MaximumDurablePrinterTargetLength }
            || entry.TargetPrinterName.Any(char.IsControl)
            || string.IsNullOrWhiteSpace(entry.PayloadJson)
            || Encoding.UTF8.GetByteCount(entry.PayloadJson) > MaximumDurablePrintPayloadUtf8Bytes
            || !string.Equals(
                ComputePayloadHash(entry.PayloadJson),
                entry.PayloadHash,
                StringComparison.Ordinal)
            || !string.Equals(
                ComputePrinterTargetSha256(entry.TargetPrinterId, entry.TargetPrinterName),
                entry.PrinterTargetSha256,
                StringComparison.Ordinal))
        {
            return false;
        }
        try
        {
            using var preflight = JsonDocument.Parse(entry.PayloadJson);
            if (preflight.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
        }
        catch (JsonException)
        {
            return false;
        }

        // A restored job starts with RetryCount 0 and default-printer fallback turned off.
        job = new PrintJob
        {
            Id = entry.JobId,
            LineageReceiptId = entry.LineageReceiptId,
            BusinessId = entry.BusinessId,
            BridgeDeviceId = entry.BridgeDeviceId,
            NodeId = entry.NodeId,
            SourceOperationId = entry.SourceOperationId,
            ExecutionAttemptId = entry.ExecutionAttemptId,
            JobType = entry.JobType,
            Kind = entry.Kind,
            TargetPrinterId = entry.TargetPrinterId,
            TargetPrinterName = entry.TargetPrinterName,
            OrderType = entry.OrderType,
            Template = ClonePrintTemplate(entry.Template),
            PayloadJson = entry.PayloadJson,
            CopyCount = entry.CopyCount,
            RetryCount = 0,
            AllowDefaultPrinterFallback = false
        };

        // On this last check the out job has already been built, so success is signalled by the
        // return value, not by whether job is null.
        var copyCount = ResolveStoredCopyCount(job);
        return copyCount is >= 1 and <= MaxCopyCount;
    }

    /// <summary>
    /// A RECEIPT job with an explicit CopyCount uses it. Any other job, or a receipt without one,
    /// takes the template count for its order type; for example "TakeAway" reads CopiesPickup. A
    /// missing template, missing order type or unknown order type gives 1.
    /// </summary>
    private static int ResolveStoredCopyCount(PrintJob job)
    {
        if (string.Equals(job.JobType, "RECEIPT", StringComparison.Ordinal) &&
            job.CopyCount.HasValue)
        {
            return job.CopyCount.Value;
        }

        if (job.Template is null || job.OrderType is null)
        {
            return 1;
        }

        return job.OrderType switch
        {
            "DineIn" => job.Template.CopiesDineIn,
            "TakeAway" => job.Template.CopiesPickup,
            "Delivery" => job.Template.CopiesDelivery,
            _ => 1
        };
    }

    /// <summary>
    /// A blank Kind falls back to JobType, and RetryCount is kept unless overridden. The template
    /// is copied so the clone and the source never share one, and fallback is always turned off.
    /// </summary>
    private static PrintJob ClonePrintJob(
        PrintJob source,
        Guid executionAttemptId,
        string? targetPrinterName = null,
        int? retryCount = null)
    {
        return new PrintJob
        {
            Id = source.Id,
            LineageReceiptId = source.LineageReceiptId,
            BusinessId = source.BusinessId,
            BridgeDeviceId = source.BridgeDeviceId,
            NodeId = source.NodeId,
            SourceOperationId = source.SourceOperationId,
            ExecutionAttemptId = executionAttemptId,
            JobType = source.JobType,
            Kind = string.IsNullOrWhiteSpace(source.Kind) ? source.JobType : source.Kind,
            TargetPrinterId = source.TargetPrinterId,
            TargetPrinterName = targetPrinterName ?? source.TargetPrinterName,
            OrderType = source.OrderType,
            Template = ClonePrintTemplate(source.Template),
            PayloadJson = source.PayloadJson,
            CopyCount = source.CopyCount,
            RetryCount = retryCount ?? source.RetryCount,
            AllowDefaultPrinterFallback = false
        };
    }

    /// <summary>
    /// Only the three per-order-type copy counts are copied; null stays null.
    /// </summary>
    private static PrintTemplate? ClonePrintTemplate(PrintTemplate? source)
    {
        return source switch
        {
            null => null,
            _ => new PrintTemplate
            {
                CopiesDineIn = source.CopiesDineIn,
                CopiesPickup = source.CopiesPickup,
                CopiesDelivery = source.CopiesDelivery
            }
        };
    }

    /// <summary>
    /// Builds a new entry rather than changing the source. ResultReported is reset to false, and
    /// UpdatedAtUtc becomes the print time or, failing that, the start time.
    /// </summary>
    private static PrintJobJournalEntry CreateJournalTransition(
        PrintJobJournalEntry source,
        string executionState,
        Guid executionAttemptId,
        DateTime executionStartedAtUtc,
        DateTime? printedAtUtc,
        string? lastErrorCode,
        string? manualDispositionReason,
        string? terminalDisposition,
        HybridEdgePrintManualOperatorReceiptV1? operatorReceipt = null)
    {
        // With no new receipt, every receipt field is carried over from the source. With one, most
        // fields use the receipt's value and fall back to the source only when that value is null;
        // CompletedAtUtc and Reason take the receipt's values even when they are null.
        var preserveExistingReceipt = operatorReceipt is null;
        // For example, an existing receipt-bearing source transitioned without a new receipt keeps
        // its captured flag and re-resolves its stored reason.
        var receiptReasonCaptured = preserveExistingReceipt &&
            (source.ManualOperatorReceiptReasonCaptured ||
             HasAnyManualOperatorReceiptField(source));
        return new PrintJobJournalEntry
        {
            JobId = source.JobId,
            LineageReceiptId = source.LineageReceiptId,
            BusinessId = source.BusinessId,
            BridgeDeviceId = source.BridgeDeviceId,
            NodeId = source.NodeId,
            SourceOperationId = source.SourceOperationId,
            ExecutionAttemptId = executionAttemptId,
            ExecutionState = executionState,
            ExecutionStartedAtUtc = executionStartedAtUtc,
            PrintedAtUtc = printedAtUtc,
            PayloadHash = source.PayloadHash,
            ResultReported = false,
            ArtifactVersion = source.ArtifactVersion,
            JobType = source.JobType,
            Kind = source.Kind,
            TargetPrinterId = source.TargetPrinterId,
            TargetPrinterName = source.TargetPrinterName,
            PrinterTargetSha256 = source.PrinterTargetSha256,
            OrderType = source.OrderType,
            Template = ClonePrintTemplate(source.Template),
            PayloadJson = source.PayloadJson,
            CopyCount = source.CopyCount,
            AllowDefaultPrinterFallback = false,
            LastErrorCode = lastErrorCode,
            ManualDispositionReason = manualDispositionReason,
            TerminalDisposition = terminalDisposition,
            ManualOperatorReceiptId = operatorReceipt?.ReceiptId ?? source.ManualOperatorReceiptId,
            ManualOperatorUserId = operatorReceipt?.OperatorUserId ?? source.ManualOperatorUserId,
            ManualOperatorDeviceId = operatorReceipt?.OperatorDeviceId ?? source.ManualOperatorDeviceId,
            ManualOperatorRoleVersion = operatorReceipt?.OperatorRoleVersion ?? source.ManualOperatorRoleVersion,
            ManualOperatorReceiptOutcome = operatorReceipt?.Outcome ?? source.ManualOperatorReceiptOutcome,
            ManualOperatorAuthorizedAtUtc = operatorReceipt?.AuthorizedAtUtc.UtcDateTime ?? source.ManualOperatorAuthorizedAtUtc,
            ManualOperatorCompletedAtUtc = preserveExistingReceipt
                ? source.ManualOperatorCompletedAtUtc
                : operatorReceipt?.CompletedAtUtc?.UtcDateTime,
            ManualOperatorReceiptReasonCaptured = operatorReceipt is not null || receiptReasonCaptured,
            ManualOperatorReceiptReason = operatorReceipt is not null
                ? operatorReceipt.Reason
                : (receiptReasonCaptured ? ResolveManualOperatorReceiptReason(source) : null),
            ManualOperatorReceiptSha256 = operatorReceipt?.ReceiptSha256 ?? source.ManualOperatorReceiptSha256,
            UpdatedAtUtc = printedAtUtc ?? executionStartedAtUtc
        };
    }

    /// <summary>
    /// Reuses the transition builder, then restores ResultReported, CloudRecordMissingAtUtc and
    /// UpdatedAtUtc, which the builder resets or leaves out.
    /// </summary>
    private static PrintJobJournalEntry CloneJournalEntry(PrintJobJournalEntry source)
    {
        var clone = CreateJournalTransition(
            source,
            source.ExecutionState,
            source.ExecutionAttemptId,
            source.ExecutionStartedAtUtc,
            source.PrintedAtUtc,
            source.LastErrorCode,
            source.ManualDispositionReason,
            source.TerminalDisposition);
        clone.ResultReported = source.ResultReported;
        clone.CloudRecordMissingAtUtc = source.CloudRecordMissingAtUtc;
        clone.UpdatedAtUtc = source.UpdatedAtUtc;
        return clone;
    }

    /// <summary>
    /// The hash input is the invariant id, or "-" when the id is null, then a newline, then the
    /// name; id 7 with name "Bar" hashes "7\nBar". The output is uppercase hex, and restore
    /// compares it ordinally.
    /// </summary>
    private static string ComputePrinterTargetSha256(long? printerId, string? targetPrinterName)
    {
        var target = printerId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-";
        target += "\n" + targetPrinterName;
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(target)));
    }

    private DateTime GetPrintUtcNow()
    {
        // Uses the injected clock, so tests can control print timestamps.
        return _timeProvider.GetUtcNow().UtcDateTime;
    }

    private static DateTimeOffset ToUtcOffset(DateTime value)
    {
        // SpecifyKind relabels the value as UTC without converting it, so a Local value keeps its
        // clock digits.
        return new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc));
    }

    /// <summary>
    /// Does nothing after dispose. It reloads the journal and stops any existing timers first, so
    /// repeated calls never stack timers.
    /// </summary>
    public void StartPolling(int intervalMs = 3000)
    {
        if (_disposed)
        {
            return;
        }

        LoadPrintJournal();
        StopPolling();

        // Each tick starts its own task and does not wait for the previous tick's work to finish.
        _pullTimer = new System.Timers.Timer(intervalMs);
        _pullTimer.Elapsed += OnPullTimerElapsed;
        _pullTimer.AutoReset = true;
        _pullTimer.Start();

        // The retry round runs every 10 seconds, whatever pull interval is chosen.
        _retryTimer = new System.Timers.Timer(10000);
        _retryTimer.Elapsed += OnRetryTimerElapsed;
        _retryTimer.AutoReset = true;
        _retryTimer.Start();
    }

    private void OnPullTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        // Use Task.Run to handle async operation with fire-and-forget
        // This avoids blocking the timer thread while preventing unhandled exceptions
        _ = Task.Run(async () =>
        {
            try
            {
                await PullJobsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in pull timer callback");
            }
        });
    }

    /// <summary>
    /// Skips the round while the journal is not ready for dispatch. It drains the offline queue
    /// before reconciling local print history, and it logs expected cloud outages through the
    /// outage helper instead of as errors.
    /// </summary>
    private void OnRetryTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                if (!EnsurePrintJournalReadyForDispatch())
                {
                    return;
                }

                await ProcessOfflineQueueAsync();
                await ReconcileLocalPrintHistoryAsync()
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (BridgeCloudOutageLog.IsExpectedCloudOutage(ex))
            {
                BridgeCloudOutageLog.LogExpectedOutage(_logger, "print retry round", ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in retry timer callback");
            }
        });
    }

    /// <summary>
    /// Detaches the handlers, then disposes and nulls the timers so StartPolling can create fresh
    /// ones; tasks already started by earlier ticks are not cancelled.
    /// </summary>
    public void StopPolling()
    {
        if (_pullTimer != null)
        {
            _pullTimer.Elapsed -= OnPullTimerElapsed;
            _pullTimer.Stop();
            _pullTimer.Dispose();
            _pullTimer = null;
        }
        if (_retryTimer != null)
        {
            _retryTimer.Elapsed -= OnRetryTimerElapsed;
            _retryTimer.Stop();
            _retryTimer.Dispose();
            _retryTimer = null;
        }
    }

    /// <summary>
    /// Stops polling and clears per-session state; _printJournal, _offlineJobIds and
    /// _ticketFallbackLogged are left as they are.
    /// </summary>
    public void ResetSessionState()
    {
        StopPolling();

        // The queue is emptied by dequeuing until nothing is left.
        while (_offlineQueue.TryDequeue(out _))
        {
        }

        _processedJobs.Clear();
        while (_processedJobsOrder.TryDequeue(out _))
        {
        }

        _localTerminalHolds.Clear();
        _isOnline = true;
        _cachedDefaultPrinter = null;
        _printerCacheTime = DateTime.MinValue;
    }

    /// <summary>
    /// Prefers the daily order number and falls back to the record number, which always yields some
    /// text.
    /// </summary>
    private static string GetDisplayOrderNumber(JsonElement payloadEl, int defaultOrderId)
    {
        return GetDailyOrderNumber(payloadEl) ??
            GetRecordOrderNumber(payloadEl, defaultOrderId);
    }

    private static string? GetDailyOrderNumber(JsonElement payloadEl)
    {
        // Only a JSON string counts, trimmed and neither empty nor "0"; "  12 " gives "12", and a
        // numeric 12 is ignored.
        if (payloadEl.ValueKind == JsonValueKind.Object &&
            payloadEl.TryGetProperty("dailyOrderNumber", out var dailyEl) &&
            dailyEl.ValueKind == JsonValueKind.String &&
            dailyEl.GetString()?.Trim() is { Length: > 0 } daily and not "0")
        {
            return daily;
        }
        return null;
    }

    /// <summary>
    /// Gives a secondary line only when a daily number exists and the record number differs from it
    /// and is not the placeholder; daily "12" with record "1043" gives "1043", and record "12"
    /// gives null.
    /// </summary>
    private static string? GetRecordNumberLine(JsonElement payloadEl, int defaultOrderId)
    {
        var daily = GetDailyOrderNumber(payloadEl);
        if (daily is null)
        {
            return null;
        }
        var record = GetRecordOrderNumber(payloadEl, defaultOrderId);
        return record == "—" || record == daily ? null : record;
    }

    private static string GetRecordOrderNumber(JsonElement payloadEl, int defaultOrderId)
    {
        // "orderNumber" is checked before "displayOrderNumber"; each may be a non-empty string
        // other than "0" or a positive integer.
        foreach (var propertyName in new[] { "orderNumber", "displayOrderNumber" })
        {
            if (!payloadEl.TryGetProperty(propertyName, out var number))
            {
                continue;
            }

            if (number.ValueKind == JsonValueKind.String)
            {
                var value = number.GetString()?.Trim();
                if (!string.IsNullOrWhiteSpace(value) && value != "0")
                {
                    return value;
                }
            }

            if (number.ValueKind == JsonValueKind.Number &&
                number.TryGetInt64(out var numericValue) &&
                numericValue > 0)
            {
                // The raw text keeps the number as written in the payload.
                return number.GetRawText();
            }
        }

        // With no usable payload number, a positive defaultOrderId comes next, then the sync id,
        // then the dash placeholder.
        if (defaultOrderId > 0)
        {
            return defaultOrderId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        if (payloadEl.TryGetProperty("orderSyncId", out var syncId) &&
            syncId.ValueKind == JsonValueKind.String &&
            Guid.TryParse(syncId.GetString(), out var orderSyncId) &&
            orderSyncId != Guid.Empty)
        {
            // The "N" format gives 32 hex digits without hyphens, and only the first 8 are shown.
            return orderSyncId.ToString("N")[..8];
        }

        return "—";
    }

    /// <summary>
    /// A blank reason normalizes to null and is accepted. Otherwise the trimmed text must fit
    /// MaximumManualDispositionReasonLength and hold no control characters, and normalized is set
    /// even when the check fails.
    /// </summary>
    private static bool TryNormalizeManualDispositionReason(string? reason, out string? normalized)
    {
        normalized = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        return normalized is null
            || (normalized.Length <= MaximumManualDispositionReasonLength
                && !normalized.Any(char.IsControl));
    }
}

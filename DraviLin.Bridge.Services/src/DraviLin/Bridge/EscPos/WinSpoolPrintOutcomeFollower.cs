using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.EscPos;

/// <summary>
/// Follows a spooled job in its queue for a short window after submission: a job that errors or
/// is deleted there makes the print uncertain; a job still queued when the window ends is kept and
/// checked again by SweepStale.
/// </summary>
internal sealed class WinSpoolPrintOutcomeFollower
{
    internal const string ReasonPrefix = "spooler_";
    internal const string PrinterOfflineReason = "spooler_printer_offline";
    internal const string JobErrorReason = "spooler_job_error";
    internal const string JobDeletedReason = "spooler_job_deleted";

    private const uint JobError = 0x2, JobDeleting = 0x4, JobPrinting = 0x10, JobOffline = 0x20,
        JobPaperOut = 0x40, JobPrinted = 0x80, JobDeleted = 0x100, JobBlocked = 0x200, JobUserIntervention = 0x400,
        JobComplete = 0x1000;
    private const uint PrinterPendingDeletion = 0x4, PrinterOffline = 0x80, PrinterPrinting = 0x400,
        PrinterNotAvailable = 0x1000, AttributeWorkOffline = 0x400;

    private static readonly TimeSpan FollowWindow = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(2);

    private readonly IWinSpoolQueueProbe _probe;
    private readonly ILogger? _logger;
    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<(string Printer, int JobId), FollowedJob> _followed = new();

    internal WinSpoolPrintOutcomeFollower(IWinSpoolQueueProbe probe, ILogger? logger, TimeProvider? time = null)
    {
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
        _logger = logger;
        _time = time ?? TimeProvider.System;
    }

    private sealed record FollowedJob(string PrinterName, int JobId, string DocumentName, DateTimeOffset SubmittedAtUtc);

    internal static bool IsSpoolerReason(string? reasonCode)
        => reasonCode is not null && reasonCode.StartsWith(ReasonPrefix, StringComparison.Ordinal);

    internal int FollowedCount => _followed.Count;

    /// <summary>A queue the spooler holds offline gets no new job.</summary>
    internal void BeforeSubmit(string printerName, string documentName)
    {
        WinSpoolPrinterSnapshot printer;
        try
        {
            printer = _probe.ReadPrinter(printerName);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger?.LogDebug(ex, "The spooler state of {Printer} could not be read before {Document}.", printerName, documentName);
            return;
        }

        if ((printer.Attributes & AttributeWorkOffline) != 0 ||
            (printer.Status & (PrinterOffline | PrinterNotAvailable | PrinterPendingDeletion)) != 0)
        {
            _logger?.LogInformation("The spooler holds {Printer} offline; {Document} was not sent.", printerName, documentName);
            throw new RawPrintNotSubmittedException(PrinterOfflineReason);
        }
    }

    /// <summary>True when the queue or one of its jobs is printing, or the spooler cannot tell.</summary>
    internal bool ShowsPrinting(string printerName)
    {
        try
        {
            if ((_probe.ReadPrinter(printerName).Status & PrinterPrinting) != 0) return true;
            return _probe.ReadJobs(printerName).Any(job => (job.Status & (JobPrinting | JobPrinted | JobComplete)) != 0);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return true;
        }
    }

    internal void Follow(string printerName, int jobId, string documentName)
    {
        var followed = new FollowedJob(printerName, jobId, documentName, _time.GetUtcNow());
        var deadline = followed.SubmittedAtUtc + FollowWindow;
        while (true)
        {
            if (Check(followed) is not null) return;
            if (_time.GetUtcNow() >= deadline) break;
            Thread.Sleep(PollInterval);
        }

        // Still queued: the spool receipt stands and the sweep looks at the job again.
        _followed[(printerName, jobId)] = followed;
    }

    internal void SweepStale()
    {
        var now = _time.GetUtcNow();
        foreach (var (key, followed) in _followed)
        {
            try
            {
                if (Check(followed) is not null)
                {
                    _followed.TryRemove(key, out _);
                }
                else if (now - followed.SubmittedAtUtc >= StaleAfter)
                {
                    _followed.TryRemove(key, out _);
                    _logger?.LogWarning("Spool job {JobId} of {Document} is still queued on {Printer} after {Minutes} minutes.",
                        followed.JobId, followed.DocumentName, followed.PrinterName, StaleAfter.TotalMinutes);
                }
            }
            catch (RawPrintTransportException failure)
            {
                _followed.TryRemove(key, out _);
                _logger?.LogWarning("Spool job {JobId} of {Document} failed on {Printer} after submission. ReasonCode={ReasonCode}",
                    followed.JobId, followed.DocumentName, followed.PrinterName, failure.ReasonCode);
            }
        }
    }

    /// <summary>
    /// True when the job left the queue or printed, null while it waits; an error or a deletion
    /// throws RawPrintAckUncertainException. A queue that cannot be read counts as left.
    /// </summary>
    private bool? Check(FollowedJob followed)
    {
        IReadOnlyList<WinSpoolJobSnapshot> jobs;
        try
        {
            jobs = _probe.ReadJobs(followed.PrinterName);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger?.LogDebug(ex, "Spool job {JobId} on {Printer} could not be followed.", followed.JobId, followed.PrinterName);
            return true;
        }

        var match = jobs.Where(job => job.JobId == followed.JobId).Select(job => (WinSpoolJobSnapshot?)job).FirstOrDefault();
        if (match is not { } job || (job.Status & (JobPrinted | JobComplete)) != 0) return true;
        if ((job.Status & (JobDeleting | JobDeleted)) != 0)
            throw new RawPrintAckUncertainException(JobDeletedReason);
        if ((job.Status & (JobError | JobOffline | JobPaperOut | JobBlocked | JobUserIntervention)) != 0)
            throw new RawPrintAckUncertainException(JobErrorReason);
        // Paused, spooling and printing jobs are still on their way.
        return null;
    }
}

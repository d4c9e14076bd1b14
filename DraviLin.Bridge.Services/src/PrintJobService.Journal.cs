/*
 * Keeps a durable, per-device journal of print job executions on disk. It is loaded lazily, once,
 * under _journalLock, and written back as a whole protected snapshot. LoadPrintJournal reads the
 * protected file or a plaintext legacy file, then renames old states and validates every entry. It
 * moves interrupted "executing" lineage entries to "print_ack_uncertain", prunes settled entries
 * and rewrites the file, deleting any legacy copy. Any load error quarantines the journal and sets
 * _journalLoadFailed, so EnsurePrintJournalReadyForDispatch reports not ready. A failure that only
 * affected writing is retried by that method at most once per JournalPersistRetryInterval.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;
public partial class PrintJobService : IDisposable
{
    /// <summary>
    /// Marks a job's result as reported and drops its payload, order type and template. Returns
    /// true when the job has no entry; this check runs before the availability check. If the write
    /// fails, the entry is replaced by a clone taken before the change, so memory keeps matching
    /// the last file on disk, and false is returned.
    /// </summary>
    private bool MarkJournalResultReported(long jobId)
    {
        // LoadPrintJournal takes _journalLock itself and returns at once once loaded; the lock is
        // reentrant, so calling it before locking here is fine either way.
        LoadPrintJournal();
        lock (_journalLock)
        {
            if (!_printJournal.TryGetValue(jobId, out var entry))
            {
                return true;
            }

            // Throws instead of returning false while the journal is marked unavailable.
            ThrowIfPrintJournalUnavailable();
            // The entry is mutated in place below, so a copy is needed to undo the change.
            var previous = CloneJournalEntry(entry);
            entry.ResultReported = true;
            entry.CloudRecordMissingAtUtc = null;
            entry.PayloadJson = null;
            entry.OrderType = null;
            entry.Template = null;
            entry.UpdatedAtUtc = DateTime.UtcNow;
            try
            {
                PersistPrintJournalLocked();
                return true;
            }
            catch
            {
                // PersistPrintJournalLocked has already set _journalLoadFailed by now; this only
                // restores the in-memory values.
                _printJournal[jobId] = previous;
                return false;
            }
        }
    }

    /// <summary>
    /// Runs the full load once; every path except the registration-pending deferral ends with
    /// _journalLoaded set, so a deferred load is attempted again on the next call.
    /// </summary>
    private void LoadPrintJournal()
    {
        lock (_journalLock)
        {
            if (_journalLoaded) return;

            try
            {
                // The quarantine marker outlives restarts, so a once-unreadable journal stays
                // blocked without its files being read again.
                if (File.Exists(GetPrintJournalQuarantineMarkerPath()))
                {
                    _journalLoadFailed = true;
                    _logger.LogCritical("The durable print execution ledger is quarantined. Physical printer dispatch is blocked until manual recovery.");
                    _journalLoaded = true;
                    return;
                }

                var protectedExists = File.Exists(_journalPath);
                var legacyExists = File.Exists(_legacyJournalPath);
                // No journal files at all is a valid empty start and also ends any earlier
                // deferral.
                if (!protectedExists && !legacyExists)
                {
                    _journalLoadRegistrationPending = false;
                    _journalLoaded = true;
                    return;
                }

                // A token and business id without a device id means pairing is unfinished, so
                // RequirePrintJournalIdentity would throw. Loading waits, and a legacy file gets
                // an on-disk marker so it cannot be migrated after the device id appears.
                if (HasPendingPrintJournalRegistration(_configService.GetConfiguration()))
                {
                    if (legacyExists)
                    {
                        PersistLegacyRegistrationPendingMarker();
                    }

                    _journalLoadRegistrationPending = true;
                    _logger.LogInformation(
                        "Durable print execution ledger loading deferred. State={State}",
                        "registration_pending");
                    return;
                }

                // The in-memory flag covers a deferral in this process; the marker file covers one
                // from before a restart.
                var registrationPendingMarker = _journalLoadRegistrationPending
                    || File.Exists(GetLegacyRegistrationPendingMarkerPath());
                _journalLoadRegistrationPending = false;
                // The legacy file is unauthenticated plaintext, so it is refused once a
                // registration boundary lies between it and the current identity. The throw lands
                // in the catch below and quarantines the journal.
                if (registrationPendingMarker && legacyExists)
                {
                    throw new InvalidDataException("An unauthenticated legacy print execution ledger cannot be migrated across a device registration boundary.");
                }

                // When both files exist, the protected one wins and the legacy one is deleted
                // after the rewrite below.
                var entries = protectedExists ? ReadProtectedPrintJournal() : ReadLegacyPrintJournal();
                // Renaming runs before validation, so validation only sees the current state
                // names.
                var upgradedAckStates = UpgradeLegacyPrintAckUncertainStates(entries);
                ValidatePrintJournalEntries(entries);
                var recoveredInterruptedExecutions = 0;

                foreach (var loadedEntry in entries)
                {
                    var entry = loadedEntry;
                    // An unreported lineage entry still in "executing" means the process stopped
                    // mid-print. Its outcome is unknown, so it is moved to "print_ack_uncertain"
                    // rather than being left eligible to run again.
                    if (entry.LineageReceiptId != Guid.Empty
                        && !entry.ResultReported
                        && string.Equals(entry.ExecutionState, "executing", StringComparison.Ordinal))
                    {
                        // An authorized manual receipt is completed at the current time, but never
                        // earlier than its authorization. If the clock reads 10:00 and
                        // AuthorizedAtUtc is 10:05, completedAt becomes 10:05.
                        var manualEvidence = TryReadManualOperatorReceipt(entry);
                        if (manualEvidence?.Outcome == "authorized")
                        {
                            var completedAt = _timeProvider.GetUtcNow();
                            if (completedAt < manualEvidence.AuthorizedAtUtc)
                            {
                                completedAt = manualEvidence.AuthorizedAtUtc;
                            }

                            manualEvidence = HybridEdgePrintManualOperatorReceiptFactoryV1.Complete(
                                manualEvidence,
                                "print_ack_uncertain",
                                completedAt);
                        }

                        // Builds the replacement entry, keeping the original attempt id, start
                        // time and manual disposition reason.
                        entry = CreateJournalTransition(
                            entry,
                            "print_ack_uncertain",
                            entry.ExecutionAttemptId,
                            entry.ExecutionStartedAtUtc,
                            null,
                            "print_ack_uncertain",
                            entry.ManualDispositionReason,
                            null,
                            manualEvidence);
                        recoveredInterruptedExecutions++;
                    }

                    // Add cannot hit a duplicate key here, because ValidatePrintJournalEntries
                    // already rejected duplicate job ids.
                    _printJournal.Add(entry.JobId, entry);
                }

                var pruned = PruneSettledPrintJournalEntriesLocked();
                // The file is rewritten when migrating from legacy (to create the protected file)
                // or when upgrading, recovering or pruning changed anything in memory.
                if (!protectedExists || recoveredInterruptedExecutions > 0 || upgradedAckStates > 0 || pruned > 0)
                {
                    PersistPrintJournalLocked();
                }

                if (pruned > 0)
                {
                    _logger.LogInformation("Removed {Count} settled Cloud print ledger entries past their retention", pruned);
                }

                // The plaintext copy is removed only after the protected file was written; a
                // failed delete throws into the catch and quarantines the journal.
                if (!protectedExists)
                {
                    DeleteLegacyPrintJournalOrFailClosed();
                }

                if (recoveredInterruptedExecutions > 0)
                {
                    _logger.LogCritical(
                        "Recovered {Count} interrupted Cloud print execution(s) into the manual-disposition queue. Automatic reprint remains blocked.",
                        recoveredInterruptedExecutions);
                }
                if (upgradedAckStates > 0)
                {
                    _logger.LogInformation(
                        "Upgraded {Count} durable Cloud print ACK state(s) to the current contract.",
                        upgradedAckStates);
                }

                _logger.LogInformation("Loaded {Count} durable print execution ledger entries", _printJournal.Count);
            }
            catch (Exception ex)
            {
                // Clearing the entries ensures no partly loaded data is used. Resetting
                // _journalPersistFailureOnly keeps EnsurePrintJournalReadyForDispatch from
                // retrying a failure that was not caused by writing.
                _journalLoadRegistrationPending = false;
                _journalPersistFailureOnly = false;
                _journalLoadFailed = true;
                _printJournal.Clear();
                QuarantinePrintJournal(ex);
                _logger.LogCritical(ex, "Failed to load the durable print execution ledger. Physical printer dispatch is blocked until manual recovery.");
            }

            _journalLoaded = true;
        }
    }

    /// <summary>
    /// Entries with a reported result use ReportedPrintEntryRetention, entries whose cloud record
    /// went missing use CloudMissingPrintEntryRetention, and all others are kept. The settle time
    /// is the latest of the entry's timestamps, with absent ones counted as MinValue. If
    /// UpdatedAtUtc is 3 days old and PrintedAtUtc 1 day old, settledAt is 1 day ago, and with a
    /// 2-day retention the entry stays. Returns the number removed.
    /// </summary>
    private int PruneSettledPrintJournalEntriesLocked()
    {
        var utcNow = GetPrintUtcNow();
        List<long>? staleJobIds = null;

        foreach (var (jobId, entry) in _printJournal)
        {
            TimeSpan? retention = entry.ResultReported
                ? ReportedPrintEntryRetention
                : (entry.CloudRecordMissingAtUtc is null ? null : CloudMissingPrintEntryRetention);

            if (retention is not { } settledRetention)
            {
                continue;
            }

            var settledAt = (new[] { entry.UpdatedAtUtc, entry.ExecutionStartedAtUtc, entry.PrintedAtUtc ?? DateTime.MinValue, entry.CloudRecordMissingAtUtc ?? DateTime.MinValue })
                .Max();
            // The check is strictly greater: an entry exactly at its retention is kept.
            if (utcNow - settledAt > settledRetention)
            {
                (staleJobIds ??= new List<long>()).Add(jobId);
            }
        }

        if (staleJobIds is null)
        {
            return 0;
        }

        // Ids are collected first because removing from the dictionary while enumerating it would
        // throw.
        foreach (var jobId in staleJobIds)
        {
            _printJournal.Remove(jobId);
        }

        return staleJobIds.Count;
    }

    /// <summary>
    /// Serializes all entries, protects them and replaces the journal file through a temporary
    /// file. Any failure sets _journalLoadFailed and rethrows. It also marks the failure as
    /// write-only when the journal was healthy before, which lets
    /// EnsurePrintJournalReadyForDispatch retry. The callers shown here hold _journalLock.
    /// </summary>
    private void PersistPrintJournalLocked()
    {
        ThrowIfPrintJournalUnavailable();
        Directory.CreateDirectory(Path.GetDirectoryName(_journalPath)!);
        // Pruning here means every write also drops expired entries, not only the load.
        PruneSettledPrintJournalEntriesLocked();
        // Sorting by JobId makes the serialized order independent of dictionary order.
        var entries = _printJournal.Values.OrderBy(entry => entry.JobId).ToList();
        var temporaryPath = _journalPath + ".tmp";
        byte[]? plaintext = null;
        byte[]? protectedBytes = null;
        try
        {
            plaintext = JsonSerializer.SerializeToUtf8Bytes(entries);
            // The identity and the journal path are passed into protection;
            // RequirePrintJournalIdentity throws on an incomplete pairing, which is treated as a
            // write failure.
            protectedBytes = _journalProtector.Protect(
                plaintext,
                RequirePrintJournalIdentity(),
                _journalPath);
            using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                // Flush(true) forces the bytes to disk before the rename, so the renamed file is
                // never an unflushed one.
                stream.Flush(true);
            }

            // Replacing by rename means the journal path holds either the previous or the new
            // complete file.
            File.Move(temporaryPath, _journalPath, overwrite: true);
        }
        catch
        {
            // A failure while already failed keeps the existing flags, so a load failure is never
            // reclassified as a write-only one.
            if (!_journalLoadFailed)
            {
                _journalPersistFailureOnly = true;
            }
            _journalLoadFailed = true;
            throw;
        }
        finally
        {
            // Plaintext and protected buffers are zeroed on every path once they exist.
            if (plaintext is not null)
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
            if (protectedBytes is not null)
            {
                CryptographicOperations.ZeroMemory(protectedBytes);
            }

            // After a successful Move the temporary file is gone, so this only cleans up after a
            // failure.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Rejects an empty file or one larger than 16 × 1024 × 1024 + 64 = 16,777,280 bytes before
    /// reading it. A file that fails authentication for the current identity throws, and a JSON
    /// null body yields an empty list.
    /// </summary>
    private List<PrintJobJournalEntry> ReadProtectedPrintJournal()
    {
        var fileInfo = new FileInfo(_journalPath);
        const long maximumProtectedSizeBytes = 16L * 1024L * 1024L + 64L;
        if (fileInfo.Length <= 0 || fileInfo.Length > maximumProtectedSizeBytes)
        {
            throw new InvalidDataException("The protected print execution ledger size is invalid.");
        }

        var protectedBytes = File.ReadAllBytes(_journalPath);
        byte[]? plaintext = null;
        try
        {
            if (!_journalProtector.TryUnprotect(
                    protectedBytes,
                    RequirePrintJournalIdentity(),
                    _journalPath,
                    out plaintext) || plaintext is null)
            {
                throw new InvalidDataException("The protected print execution ledger cannot be authenticated for this device.");
            }

            return JsonSerializer.Deserialize<List<PrintJobJournalEntry>>(plaintext) ?? new List<PrintJobJournalEntry>();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedBytes);
            if (plaintext is not null)
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
    }

    /// <summary>
    /// Reads the unprotected older format, allowing 1 to 8 × 1024 × 1024 = 8,388,608 bytes; the raw
    /// bytes are zeroed after parsing.
    /// </summary>
    private List<PrintJobJournalEntry> ReadLegacyPrintJournal()
    {
        var fileInfo = new FileInfo(_legacyJournalPath);
        const long maximumLegacySizeBytes = 8L * 1024L * 1024L;
        if (fileInfo.Length <= 0 || fileInfo.Length > maximumLegacySizeBytes)
        {
            throw new InvalidDataException("The legacy print execution ledger size is invalid.");
        }

        var plaintext = File.ReadAllBytes(_legacyJournalPath);
        try
        {
            return JsonSerializer.Deserialize<List<PrintJobJournalEntry>>(plaintext) ?? new List<PrintJobJournalEntry>();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// File.Delete does not throw for a missing file, so the existence check afterwards confirms
    /// the plaintext is really gone. The leftover temporary file is removed as well.
    /// </summary>
    private void DeleteLegacyPrintJournalOrFailClosed()
    {
        File.Delete(_legacyJournalPath);
        if (File.Exists(_legacyJournalPath))
        {
            throw new IOException("The plaintext legacy print execution ledger could not be removed.");
        }

        var temporary = _legacyJournalPath + ".tmp";
        if (File.Exists(temporary))
        {
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Requires a business id above zero, a non-empty device id and a non-blank node id; anything
    /// less throws InvalidOperationException.
    /// </summary>
    private PrintExecutionJournalIdentity RequirePrintJournalIdentity()
    {
        var configuration = _configService.GetConfiguration();
        if (configuration.BusinessId is null
            || configuration.BusinessId <= 0
            || configuration.DeviceId is not { } deviceId
            || deviceId == Guid.Empty
            || string.IsNullOrWhiteSpace(configuration.LocalNode.NodeId))
        {
            throw new InvalidOperationException("The durable print execution ledger requires an exact paired business, device and node binding.");
        }

        return new PrintExecutionJournalIdentity(
            configuration.BusinessId.Value,
            deviceId,
            configuration.LocalNode.NodeId);
    }

    /// <summary>
    /// Turns any error while reading the configuration into "not ready".
    /// </summary>
    private bool EnsurePrintJournalReadyForDispatch()
    {
        try
        {
            return EnsurePrintJournalReadyForDispatch(_configService.GetConfiguration());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read the print dispatch identity; failing closed.");
            return false;
        }
    }

    /// <summary>
    /// Dispatch is ready only when registration is complete, a node id exists, and the journal is
    /// loaded, not failed and not deferred. A write-only failure first gets a throttled persistence
    /// retry that may clear the failure.
    /// </summary>
    private bool EnsurePrintJournalReadyForDispatch(Configuration configuration)
    {
        if (!HasCompletedDeviceRegistration(configuration)
            || string.IsNullOrWhiteSpace(configuration.LocalNode.NodeId))
        {
            return false;
        }

        LoadPrintJournal();
        lock (_journalLock)
        {
            if (_journalLoaded
                && _journalLoadFailed
                && _journalPersistFailureOnly)
            {
                TryRecoverPrintJournalPersistenceLocked();
            }

            return _journalLoaded && !_journalLoadFailed && !_journalLoadRegistrationPending;
        }
    }

    /// <summary>
    /// True while pairing is half done: a token, a positive business id and a node id exist, but no
    /// device id yet.
    /// </summary>
    private static bool HasPendingPrintJournalRegistration(Configuration configuration)
    {
        return !string.IsNullOrWhiteSpace(configuration.DeviceToken)
            && configuration.BusinessId is > 0
            && configuration.DeviceId is null
            && !string.IsNullOrWhiteSpace(configuration.LocalNode.NodeId);
    }

    /// <summary>
    /// Variant for callers that must not throw: it logs a failed write and returns false. The
    /// journal stays unavailable until a later retry succeeds.
    /// </summary>
    private bool TryPersistPrintJournalLocked()
    {
        try
        {
            PersistPrintJournalLocked();
            return true;
        }
        catch (Exception ex)
        {
            _journalLoadFailed = true;
            _logger.LogCritical(ex, "Failed to persist the durable print execution ledger. Physical printer dispatch waits until the ledger can be written again (tried every 10 s).");
            return false;
        }
    }

    /// <summary>
    /// Environment.TickCount64 is monotonic milliseconds, so the throttle ignores wall-clock
    /// changes. The next retry time is set before trying, so a failed attempt waits a full
    /// JournalPersistRetryInterval.
    /// </summary>
    private void TryRecoverPrintJournalPersistenceLocked()
    {
        var now = Environment.TickCount64;
        if (now < _journalPersistRetryAtMs)
        {
            return;
        }
        _journalPersistRetryAtMs = now + (long)JournalPersistRetryInterval.TotalMilliseconds;

        // The flag is cleared first because PersistPrintJournalLocked refuses to run while it is
        // set. On another failure its catch sets the flag and the write-only mark again, so
        // retries continue.
        _journalLoadFailed = false;
        try
        {
            PersistPrintJournalLocked();
            _journalPersistFailureOnly = false;
            _logger.LogWarning("The durable print execution ledger could be written again; Cloud print dispatch resumes.");
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "The durable print execution ledger still cannot be written; trying again shortly.");
        }
    }

    private void ThrowIfPrintJournalUnavailable()
    {
        if (_journalLoadFailed)
        {
            throw new InvalidOperationException("The durable print execution ledger is unavailable.");
        }
    }

    /// <summary>
    /// Any rule broken by any entry throws InvalidDataException, which LoadPrintJournal turns into
    /// quarantine. Base rules come first: a non-zero job id, a known state, unique job ids, and
    /// manual receipt fields only on valid lineage entries.
    /// </summary>
    private static void ValidatePrintJournalEntries(IReadOnlyCollection<PrintJobJournalEntry> entries)
    {
        if (entries.Any(entry => entry.JobId == 0))
        {
            throw new InvalidDataException("The durable print execution ledger contains an invalid job id.");
        }

        if (entries.Any(entry => !PrintJobJournalEntry.IsKnownExecutionState(entry.ExecutionState)))
        {
            throw new InvalidDataException("The durable print execution ledger contains an invalid execution state.");
        }

        if (entries.GroupBy(entry => entry.JobId).Any(group => group.Count() != 1))
        {
            throw new InvalidDataException("The durable print execution ledger contains duplicate job ids.");
        }

        if (entries.Any(entry =>
                HasAnyManualOperatorReceiptField(entry)
                && (entry.LineageReceiptId == Guid.Empty || !IsValidStoredManualOperatorReceipt(entry))))
        {
            throw new InvalidDataException("The durable print execution ledger contains invalid manual operator receipt evidence.");
        }

        // Entries with a lineage receipt need a complete business, device, node, operation and
        // attempt binding.
        var lineageEntries = entries.Where(entry => entry.LineageReceiptId != Guid.Empty).ToArray();
        if (lineageEntries.Any(entry =>
            {
                // A cloud-missing timestamp is allowed only on unreported entries in
                // "printed-pending-result" or "manual-cancelled", and never as the default value.
                if (entry.BusinessId <= 0
                    || entry.BridgeDeviceId == Guid.Empty
                    || string.IsNullOrWhiteSpace(entry.NodeId)
                    || string.IsNullOrWhiteSpace(entry.SourceOperationId)
                    || entry.ExecutionAttemptId == Guid.Empty
                    || entry.CloudRecordMissingAtUtc is not null
                        && (entry.ResultReported
                            || entry.CloudRecordMissingAtUtc == default(DateTime)
                            || entry.ExecutionState is not ("printed-pending-result" or "manual-cancelled")))
                {
                    return true;
                }

                if (string.Equals(entry.ExecutionState, "printed-pending-result", StringComparison.Ordinal)
                    && entry.PrintedAtUtc is null)
                {
                    return true;
                }

                // A reported result is valid only for a printed or cancelled entry.
                if (entry.ResultReported && !string.Equals(entry.ExecutionState, "printed-pending-result", StringComparison.Ordinal)
                    && !string.Equals(entry.ExecutionState, "manual-cancelled", StringComparison.Ordinal))
                {
                    return true;
                }

                // A retry-pending entry must be unprinted, unreported and without a disposition,
                // and the ordinal read from its error code must be 1, 2 or 3.
                if (string.Equals(entry.ExecutionState, "not-submitted-retry-pending", StringComparison.Ordinal)
                    && (entry.ResultReported
                        || entry.PrintedAtUtc is not null
                        || entry.TerminalDisposition is not null
                        || ReadDefinitelyNotSubmittedRetryOrdinal(entry.LastErrorCode) is < 1 or > 3))
                {
                    return true;
                }

                // Only artifact versions 0 and 1 are accepted. Version 1 also needs an
                // UpdatedAtUtc, a disposition matching its terminal state and, if unreported, a
                // job that can be restored.
                if (entry.ArtifactVersion is < 0 or > 1
                    || entry.ArtifactVersion == 1
                        && entry.UpdatedAtUtc == default)
                {
                    return true;
                }

                if (entry.ArtifactVersion == 1
                    && string.Equals(entry.ExecutionState, "printed-pending-result", StringComparison.Ordinal)
                    && entry.TerminalDisposition is not ("printed" or "reprinted"))
                {
                    return true;
                }

                if (entry.ArtifactVersion == 1
                    && string.Equals(entry.ExecutionState, "manual-cancelled", StringComparison.Ordinal)
                    && entry.TerminalDisposition != "cancelled")
                {
                    return true;
                }

                return entry.ArtifactVersion == 1
                    && !entry.ResultReported
                    && !TryRestoreDurablePrintJob(entry, out _);
            }))
        {
            throw new InvalidDataException("The durable print execution ledger contains invalid lineage evidence.");
        }

        // Each lineage receipt id may appear on one entry only.
        if (lineageEntries.GroupBy(entry => entry.LineageReceiptId).Any(group => group.Count() != 1))
        {
            throw new InvalidDataException("The durable print execution ledger contains duplicate lineages.");
        }
    }

    /// <summary>
    /// Renames "manual-disposition-required" to "print_ack_uncertain" in place and returns the
    /// count. The error code is rewritten only when it is null or one of the two old spellings; any
    /// other code is kept.
    /// </summary>
    internal static int UpgradeLegacyPrintAckUncertainStates(IEnumerable<PrintJobJournalEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var upgraded = 0;
        foreach (var entry in entries)
        {
            if (!string.Equals(entry.ExecutionState, "manual-disposition-required", StringComparison.Ordinal))
            {
                continue;
            }

            entry.ExecutionState = "print_ack_uncertain";
            if (entry.LastErrorCode is null
                || string.Equals(entry.LastErrorCode, "manual-disposition-required", StringComparison.Ordinal)
                || string.Equals(entry.LastErrorCode, "manual_disposition_required", StringComparison.Ordinal))
            {
                entry.LastErrorCode = "print_ack_uncertain";
            }

            upgraded++;
        }

        return upgraded;
    }

    private string GetPrintJournalQuarantineMarkerPath()
    {
        return _journalPath + ".quarantine";
    }

    private string GetLegacyRegistrationPendingMarkerPath()
    {
        return _legacyJournalPath + ".registration-pending";
    }

    /// <summary>
    /// Creates the marker, or keeps an existing one, as an empty file. Write-through and
    /// Flush(true) make its presence durable before loading returns.
    /// </summary>
    private void PersistLegacyRegistrationPendingMarker()
    {
        using var stream = new FileStream(
            GetLegacyRegistrationPendingMarkerPath(),
            FileMode.OpenOrCreate,
            FileAccess.Write,
            FileShare.Read,
            1,
            FileOptions.WriteThrough);
        stream.Flush(true);
    }

    /// <summary>
    /// Records only the state, time and exception type. A failed marker write is only logged, so
    /// the block then holds for this process but not after a restart.
    /// </summary>
    private void QuarantinePrintJournal(Exception exception)
    {
        var marker = GetPrintJournalQuarantineMarkerPath();
        try
        {
            var record = JsonSerializer.Serialize(new
            {
                State = "durable_print_execution_ledger_unreadable",
                TimestampUtc = DateTime.UtcNow,
                ExceptionType = exception.GetType().FullName
            });
            File.WriteAllText(marker, record);
        }
        catch (Exception markerException)
        {
            _logger.LogError(markerException, "Failed to persist the print execution ledger quarantine marker.");
        }
    }

    /// <summary>
    /// Returns null for a null or blank payload. Otherwise it returns the uppercase hex SHA-256 of
    /// the UTF-8 bytes, which is always 64 characters.
    /// </summary>
    private static string? ComputePayloadHash(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return null;
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payloadJson)));
    }
}

/*
 * Pulls print jobs from the cloud feed and drives each one through a local journal that is written
 * to disk before and after the physical print. PullJobsAsync runs its readiness gates, posts one
 * pull request, tracks online/offline transitions and passes each job not yet seen to
 * ProcessJobAsync in turn. ProcessJobAsync first reconciles the job against cloud operation state.
 * It then claims a journal entry (by lineage receipt, or by job id when there is none), prints,
 * and records the result as printed, retry-pending or uncertain. Journal changes happen under
 * _journalLock and are persisted at once; if persisting throws, the previous entry is put back.
 * Work that cannot finish now goes to the bounded offline queue through EnqueueOfflineJob.
 */
using System.IO;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using DraviLin.Bridge.EscPos;
using DraviLin.PosKernel;
using DraviLin.Shared;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Service for polling and processing print jobs
/// </summary>
public partial class PrintJobService : IDisposable
{
    /// <summary>
    /// Polls the cloud job feed. This API is intentionally internal so BridgeApplication
    /// remains the single production owner of the background loop and its observable
    /// session-outage logging.
    /// </summary>
    internal async Task PullJobsAsync()
    {
        if (_disposed)
        {
            return;
        }

        // WaitAsync(0) tries to take the semaphore without waiting. If another pull still holds
        // it, this call returns at once instead of queuing a second pull behind it, so two pulls
        // never process the same batch at the same time.
        if (!await _pullLock.WaitAsync(0))
        {
            return;
        }

        try
        {
            // Both out values are discarded; only the pause decision matters here. Like the gates
            // below, it returns before any network call is made.
            if (_authService.ShouldPauseAuthenticatedWork(out var _, out var _))
            {
                return;
            }

            var config = _configService.GetConfiguration();
            if (!IsPrinterDispatchEnabled(config))
            {
                _logger.LogDebug("Skipping Bridge jobs/pull because hybrid-edge printer dispatch is disabled.");
                return;
            }
            if (!HasCompletedDeviceRegistration(config))
            {
                _logger.LogDebug("Skipping Bridge jobs/pull until device registration completes.");
                return;
            }
            if (!EnsurePrintJournalReadyForDispatch(config))
            {
                _logger.LogDebug("Skipping Bridge jobs/pull until the durable print execution ledger is ready.");
                return;
            }
            // A new authenticated client is built for each pull and disposed when the method
            // exits.
            using var httpClient = CreateAuthenticatedClient(config);

            // The same token is used for the POST and, through responseReadToken, for reading the
            // body. The 30 seconds therefore cover both steps, and running out ends up in the
            // OperationCanceledException handler as cloud_request_timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // Asks the cloud for at most five jobs per pull.
            var request = new
            {
                maxJobs = 5
            };

            var json = JsonSerializer.Serialize(request);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var responseReadToken = cts.Token;
            var response = await httpClient.PostAsync(
                $"{config.ApiUrl}/api/bridge/jobs/pull",
                content,
                cts.Token);

            // Any HTTP response, even a failing status, shows the server answered, so the outage
            // tracker is told the cloud is reachable before the status is checked.
            _pullOutage.Reachable();

            // A 401 does not change _isOnline. It hands the rejected session to the auth service
            // with CancellationToken.None, so the 30-second pull timeout cannot cut that handling
            // short.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _logger.LogWarning("Jobs/pull 401; Bridge pairing must be renewed.");
                await _authService.HandleDeviceSessionRejectedAsync(
                    BridgeDeviceSessionEvidence.Capture(config),
                    CancellationToken.None);
                return;
            }

            // A failing status raises ConnectivityChanged and logs only on the online-to-offline
            // edge; repeated failures while already offline stay silent.
            if (!response.IsSuccessStatusCode)
            {
                // Raise event only when transitioning from online to offline
                if (_isOnline)
                {
                    _isOnline = false;
                    ConnectivityChanged?.Invoke(this, false);
                    _logger.LogWarning("API connectivity lost - status code: {StatusCode}", response.StatusCode);
                }
                return;
            }

            // Raise event only when transitioning from offline to online
            if (!_isOnline)
            {
                _isOnline = true;
                ConnectivityChanged?.Invoke(this, true);
            }

            // The body is read only after a success status, and any JSON parse failure falls
            // through to the general catch and is logged as an error.
            var responseBody = await response.Content.ReadAsStringAsync(responseReadToken);
            using var doc = JsonDocument.Parse(responseBody);
            // A body that is valid JSON but not an array is ignored without logging.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            foreach (var element in doc.RootElement.EnumerateArray())
            {
                // ParsePrintJob can return null for an element it cannot turn into a job; such
                // elements are skipped and the rest of the batch continues.
                var job = ParsePrintJob(element, config);
                if (job is null)
                {
                    continue;
                }

                // _processedJobs acts as a dedup set keyed by job id. An id already present,
                // meaning it was seen earlier and never cleared, is skipped. ClearProcessedJob
                // removes ids once a job reaches an end state, which lets the cloud deliver that
                // id again.
                if (!_processedJobs.TryAdd(job.Id, 0))
                {
                    continue;
                }

                // _processedJobsOrder records insertion order so the dedup set stays bounded. For
                // example, with a limit of N and N+1 ids present, the oldest queued id is dequeued
                // and removed from the set.
                _processedJobsOrder.Enqueue(job.Id);
                while (_processedJobs.Count > MaxProcessedJobsSize && _processedJobsOrder.TryDequeue(out var oldJobId))
                {
                    _processedJobs.TryRemove(oldJobId, out _);
                }

                // JobReceived fires before processing. Jobs are then awaited one after another
                // while the pull lock is held, so any pull attempted meanwhile returns at once.
                JobReceived?.Invoke(this, new PrintJobEventArgs { Job = job });
                await ProcessJobAsync(job);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation here comes from the 30-second token, so it is recorded as a cloud
            // timeout and nothing else is logged.
            _pullOutage.UnreachableBecause("cloud_request_timeout");
            // Request timeout or cancellation - silent
        }
        catch (HttpRequestException httpEx)
        {
            // Raise event only when transitioning from online to offline
            if (_isOnline)
            {
                // On the online-to-offline edge the event fires once. An unreachable-cloud error
                // goes to the outage tracker, and any other HTTP failure is logged as a warning.
                // While already offline, only unreachable-cloud errors are recorded.
                _isOnline = false;
                ConnectivityChanged?.Invoke(this, false);
                if (BridgeCloudOutageLog.IsCloudUnreachable(httpEx))
                {
                    _pullOutage.Unreachable(httpEx);
                }
                else
                {
                    _logger.LogWarning(httpEx, "API connectivity lost - HTTP request failed");
                }
            }
            else if (BridgeCloudOutageLog.IsCloudUnreachable(httpEx))
            {
                _pullOutage.Unreachable(httpEx);
            }
        }
        catch (Exception ex)
        {
            // Every other exception, including JSON parsing and errors escaping ProcessJobAsync,
            // is logged here. The finally block still releases the pull lock.
            _logger.LogError(ex, "Error pulling jobs");
        }
        finally
        {
            _pullLock.Release();
        }
    }

    /// <summary>
    /// executionStarted becomes true only once the journal holds an "executing" entry for this
    /// attempt. The catch block uses it to choose between marking the job uncertain, which blocks
    /// reprint, and sending it back to the offline queue for another try.
    /// </summary>
    private async Task ProcessJobAsync(PrintJob job)
    {
        var executionStarted = false;
        try
        {
            // If the Cloud deleted the submitted print_log/receipt/order while
            // this job was locked or in flight, retiring it is safer than
            // reprinting it later with no Cloud record.
            if (HasMissingCloudPrintRecord(job))
            {
                // A job whose cloud record is gone is dropped from the dedup set and its local
                // hold is released. It is neither printed nor queued.
                ClearProcessedJob(job);
                ReleaseLocalTerminalHold(job, "cloud_record_missing");
                return;
            }

            // Call A must fence contradictory Cloud action before it admits any
            // kitchen, receipt, or non-revocable cash job. Applying it afterward
            // can strand work after Cloud has already reversed it.
            var cloudHookOutcome = await TryReconcileLocalOperationBoundAsync(
                job,
                CancellationToken.None).ConfigureAwait(false);

            // A suppressed job leaves the dedup set so the cloud can deliver it again, and it is
            // held until the local operation reaches a terminal state.
            if (cloudHookOutcome ==
                HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1
                    .SuppressedUntilLocalTerminal)
            {
                ClearProcessedJob(job);
                HoldUntilLocalTerminal(job);
                return;
            }

            // Every outcome other than SuppressedUntilLocalTerminal releases any earlier hold,
            // including NotLocal.
            ReleaseLocalTerminalHold(job, cloudHookOutcome.ToString());

            // Any reconciled outcome other than NotLocal ends processing here, even though the
            // hold was already released above.
            if (cloudHookOutcome !=
                HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.NotLocal)
            {
                // Every outcome but NotLocal ends here without printing. Only the two rejected
                // outcomes raise JobCompleted.
                ClearProcessedJob(job);

                // A stateful Cloud receipt credential is released only after local evidence.
                if (cloudHookOutcome is
                    HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1
                        .RejectedByCloudPhysical or
                    HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1
                        .RejectedRetained)
                {
                    JobCompleted?.Invoke(this, new PrintJobEventArgs { Job = job });
                }
                return;
            }

            // The dispatch switch is checked again after the awaited reconciliation, using the
            // current configuration rather than the one the pull started with.
            if (!IsPrinterDispatchEnabled())
            {
                _logger.LogDebug(
                    "Skipping print job {JobId} because hybrid-edge printer dispatch is disabled.",
                    job.Id);
                return;
            }

            // A job with a lineage receipt is swapped for a prepared copy. If preparation fails,
            // the job gets no journal entry and is not queued. It stays in the dedup set, so later
            // pulls skip the same id.
            if (job.LineageReceiptId != Guid.Empty)
            {
                var preparedCloudJob = PrepareDurableCloudPrintJob(job, out var errorCode);
                if (preparedCloudJob is null)
                {
                    _logger.LogCritical(
                        "Cloud print JobId={JobId}, LineageReceiptId={LineageReceiptId} did not contain a bounded replayable payload and exact printer target. Physical execution was blocked. ErrorCode={ErrorCode}",
                        job.Id,
                        job.LineageReceiptId,
                        errorCode);
                    JobFailed?.Invoke(
                        this,
                        new PrintJobEventArgs
                        {
                            Job = job,
                            ErrorMessage = errorCode
                        });
                    return;
                }

                job = preparedCloudJob;
            }

            // While offline, the job is queued before any journal claim is made, so no "executing"
            // entry exists for it. For lineage jobs the queued job is the prepared copy.
            if (!_isOnline)
            {
                EnqueueOfflineJob(job);
                _logger.LogInformation("Job {JobId} queued for offline processing", job.Id);
                return;
            }

            if (job.LineageReceiptId != Guid.Empty)
            {
                // ClaimLineageExecution can throw when persisting fails. executionStarted is still
                // false at that point, so the catch block sends the job back to the offline queue.
                var lineageClaim = ClaimLineageExecution(job);
                // An already-printed lineage is acknowledged and reported without printing again.
                // If reporting fails, the job is queued so the report can be replayed later.
                if (lineageClaim.Disposition == PrintLineageClaimDisposition.AlreadyPrinted)
                {
                    _logger.LogInformation(
                        "Print lineage {LineageReceiptId} was already printed locally; reporting cloud success without physical reprint.",
                        job.LineageReceiptId);
                    await AcknowledgeJobAsync(job);
                    if (await ReportPreviouslyPrintedLineageAsync(job, lineageClaim.Entry))
                    {
                        ClearProcessedJob(job);
                        JobCompleted?.Invoke(this, new PrintJobEventArgs { Job = job });
                    }
                    else
                    {
                        EnqueueOfflineJob(job);
                    }
                    return;
                }

                // Conflict, StoreUnavailable and PrintAckUncertain all stop here. The job raises
                // no event, is not queued, and stays in the dedup set.
                if (lineageClaim.Disposition != PrintLineageClaimDisposition.Started)
                {
                    _logger.LogCritical(
                        "Print lineage {LineageReceiptId} has an unresolved or conflicting physical execution. Automatic reprint is blocked; manual disposition is required.",
                        job.LineageReceiptId);
                    return;
                }

                // A positive count means the claim came from a retry-pending record and created a
                // new attempt id. Cloning the job with that id lets the later transition in
                // MarkJournalDefinitelyNotSubmittedRetryPending match ExecutionAttemptId against
                // the journal entry.
                if (lineageClaim.DefinitelyNotSubmittedRetryCount > 0)
                {
                    // A fresh claim identity prevents the old sealed terminal
                    // evidence from satisfying the next bounded Cloud execution.
                    job = ClonePrintJob(
                        job,
                        lineageClaim.Entry.ExecutionAttemptId,
                        retryCount: lineageClaim.DefinitelyNotSubmittedRetryCount);
                }

                executionStarted = true;
            }
            else
            {
                // Jobs without a lineage receipt are tracked in the journal by job id alone.
                if (HasUnreportedPrintedResult(job.Id))
                {
                    _logger.LogInformation(
                        "Job {JobId} was already printed locally; retrying API result without reprinting",
                        job.Id);

                    if (await ReportUnreportedPrintedSuccessAsync(job.Id))
                    {
                        ClearProcessedJob(job);
                        JobCompleted?.Invoke(this, new PrintJobEventArgs { Job = job });
                    }
                    else
                    {
                        EnqueueOfflineJob(job);
                    }
                    return;
                }

                // An unreported "executing" or "print_ack_uncertain" entry blocks the job. A crash
                // during printing leaves an "executing" entry behind, and this check stops the
                // next delivery of the same id from printing it again.
                if (HasUncertainExecution(job.Id))
                {
                    _logger.LogCritical(
                        "Print job {JobId} has an unresolved physical execution attempt. Automatic reprint is blocked; manual disposition is required. LineageReceiptId={LineageReceiptId}",
                        job.Id,
                        job.LineageReceiptId);
                    return;
                }

                // BeginJournalExecution may return a clone carrying a new attempt id when the
                // entry was retry-pending. Everything after this line must use that returned job.
                job = BeginJournalExecution(job);
                executionStarted = true;
            }

            // ExecutePrintJobAsync receives the job that the journal recorded, so the attempt id
            // it prints under matches the journal entry.
            var execution = await ExecutePrintJobAsync(job).ConfigureAwait(false);

            // Require the distinct physical receipt from the Kernel driver.
            // SpoolerAccepted, CommandWrittenUnacknowledged,
            // PhysicalDeliveryUnproven and every unknown value remain uncertain.
            if (execution.Outcome == PrintPhysicalExecutionOutcome.Acknowledged)
            {
                // If MarkJournalPrinted throws, control reaches the catch block with
                // executionStarted true, and the job is marked uncertain rather than queued for
                // another print.
                MarkJournalPrinted(job);
                // Durable terminal transition already records Printed.
                // Best-effort cloud acknowledgement only.
                await AcknowledgeJobAsync(job);
                // After the printed state is saved, a failed result report does not reprint the
                // job. The queued copy is later caught by HasUnreportedPrintedResult and only
                // reported.
                if (await ReportUnreportedPrintedSuccessAsync(job.Id))
                {
                    ClearProcessedJob(job);
                    JobCompleted?.Invoke(this, new PrintJobEventArgs { Job = job });
                }
                else
                {
                    _logger.LogWarning(
                        "Job {JobId} printed locally but result API write failed; queued for result replay",
                        job.Id);
                    EnqueueOfflineJob(job);
                }
            }
            else
            {
                // Worked example: RetryCount 0 gives nextRetryCount 1. If that is within
                // MaxRetryCount, the journal becomes retry-pending with ordinal 1, and
                // EnqueueOfflineJob raises RetryCount to 1 and queues the job. When RetryCount
                // already equals MaxRetryCount, the transition is skipped and EnqueueOfflineJob's
                // increment exceeds the limit, marking the job uncertain with the exhausted code.
                if (execution.Outcome == PrintPhysicalExecutionOutcome.DefinitelyNotSubmitted)
                {
                    var nextRetryCount = job.RetryCount + 1;
                    if (nextRetryCount <= MaxRetryCount &&
                        !MarkJournalDefinitelyNotSubmittedRetryPending(job, nextRetryCount))
                    {
                        // The transition returns false when the entry is missing, no longer
                        // "executing", or bound to a different lineage, attempt or source
                        // operation. The job is then marked uncertain and not queued.
                        MarkJournalUncertain(job, "print_ack_uncertain");
                        _logger.LogCritical(
                            "A definitely-not-submitted Cloud print could not release its durable execution claim into retry-pending. JobId={JobId}, LineageReceiptId={LineageReceiptId}. Automatic retry is blocked.",
                            job.Id,
                            job.LineageReceiptId);
                        return;
                    }

                    // Spooler-reported reasons are logged at Debug and all other evidence at
                    // Warning.
                    _logger.Log(
                        WinSpoolPrintOutcomeFollower.IsSpoolerReason(execution.EvidenceCode)
                            ? LogLevel.Debug
                            : LogLevel.Warning,
                        "Cloud print was definitely not submitted to the spooler and will use bounded retry. JobId={JobId}, Retry={Retry}/{MaxRetries}, EvidenceCode={EvidenceCode}, LineageReceiptId={LineageReceiptId}",
                        job.Id,
                        job.RetryCount + 1,
                        MaxRetryCount,
                        execution.EvidenceCode,
                        job.LineageReceiptId);
                    // The error code given here is used only if EnqueueOfflineJob finds the retry
                    // limit exceeded or the queue full.
                    EnqueueOfflineJob(job, "print_not_submitted_retry_exhausted");
                }
                else
                {
                    // IEEE-1284 and spooler/status/file-share reads cannot prove that a
                    // thermal printer has already physically emitted the bytes. Acknowledging
                    // here would tell the cloud to suppress its completion follower and could
                    // leave a receipt that never printed. Keep the whole execution
                    // blocked until a human resolves the physical state.
                    MarkJournalUncertain(
                        job,
                        WinSpoolPrintOutcomeFollower.IsSpoolerReason(execution.EvidenceCode)
                            ? execution.EvidenceCode
                            : "print_ack_uncertain");
                    // The same spooler check sets the log level, so spooler-reported uncertainty
                    // is logged at Debug rather than Critical.
                    _logger.Log(
                        WinSpoolPrintOutcomeFollower.IsSpoolerReason(execution.EvidenceCode)
                            ? LogLevel.Debug
                            : LogLevel.Critical,
                        "Print transport returned an uncertain outcome for JobId={JobId}. EvidenceCode={EvidenceCode}. Automatic retry and terminal result reporting are blocked pending manual disposition. LineageReceiptId={LineageReceiptId}",
                        job.Id,
                        execution.EvidenceCode,
                        job.LineageReceiptId);
                    JobFailed?.Invoke(
                        this,
                        new PrintJobEventArgs
                        {
                            Job = job,
                            ErrorMessage = "Physical print outcome is uncertain; manual disposition required."
                            });
                }
            }
        }
        catch (Exception ex)
        {
            // Expected cloud outages are logged quietly only when nothing was printed yet. After
            // execution began, every exception is logged as an error.
            if (!executionStarted && BridgeCloudOutageLog.IsExpectedCloudOutage(ex))
            {
                BridgeCloudOutageLog.LogExpectedOutage(
                    _logger,
                    $"print job {job.Id}",
                    ex);
            }
            else
            {
                _logger.LogError(ex, "Error processing job {JobId}", job.Id);
            }

            // Any hold is released whichever branch follows.
            ReleaseLocalTerminalHold(job, "processing_error");

            // After a durable attempt began, the physical result is unknown, so the entry is
            // marked uncertain and the job is not queued again.
            if (executionStarted)
            {
                MarkJournalUncertain(job, "print_ack_uncertain");
                _logger.LogCritical(
                    "Print execution crashed after the durable attempt began. JobId={JobId}, LineageReceiptId={LineageReceiptId}. Automatic reprint is blocked; manual disposition is required.",
                    job.Id,
                    job.LineageReceiptId);
            }
            else
            {
                // Before execution began, nothing was printed, so the job goes back to the offline
                // queue and uses up one retry.
                EnqueueOfflineJob(job);
            }
        }
    }

    /// <summary>
    /// _offlineJobIds prevents the same job id from being queued twice. RetryCount rises on every
    /// successful entry, including the first time a job goes offline. For example, with
    /// MaxRetryCount 3, a job's fourth enqueue makes RetryCount 4, which marks it uncertain instead
    /// of queuing it.
    /// </summary>
    private void EnqueueOfflineJob(PrintJob job, string? retryExhaustedErrorCode = null)
    {
        if (!_offlineJobIds.TryAdd(job.Id, 0))
        {
            _logger.LogDebug("Job {JobId} is already queued for offline retry", job.Id);
            return;
        }

        job.RetryCount++;
        if (job.RetryCount > MaxRetryCount)
        {
            // The id is removed from the set because the job is not queued; keeping it would make
            // later attempts for this id look already queued.
            _offlineJobIds.TryRemove(job.Id, out _);
            MarkJournalUncertain(
                job,
                retryExhaustedErrorCode ?? "print_ack_uncertain");
            _logger.LogCritical(
                "Print job {JobId} exceeded bounded retry count ({MaxRetries}). Automatic retry is paused; the job is preserved for manual disposition. LineageReceiptId={LineageReceiptId}",
                job.Id,
                MaxRetryCount,
                job.LineageReceiptId);
            JobFailed?.Invoke(this, new PrintJobEventArgs
            {
                Job = job,
                ErrorMessage = $"Max retries ({MaxRetryCount}) exceeded; manual disposition required."
            });
            return;
        }

        // Check queue size and warn before hitting limit (800 = 80% of 1000)
        var currentSize = _offlineQueue.Count;
        // The percentage uses integer division, so 850 jobs with a maximum of 1000 report 85 and
        // 805 jobs report 80.
        const int warningThreshold = 800;
        if (currentSize >= warningThreshold)
        {
            _logger.LogWarning(
                "Offline queue approaching capacity: {Count}/{Max} ({Percent}%). Automatic retry will pause without removing unresolved jobs if the queue fills.",
                currentSize, MaxOfflineQueueSize, (currentSize * 100 / MaxOfflineQueueSize));

            // Raise event to notify UI
            QueueCapacityWarning?.Invoke(this, new QueueCapacityEventArgs
            {
                CurrentCount = currentSize,
                MaxCount = MaxOfflineQueueSize,
                Message = $"Yazdırma kuyruğu doluyor ({currentSize}/{MaxOfflineQueueSize}). Kuyruk dolarsa işler silinmez; otomatik tekrar durur ve manuel işlem gerekir."
            });
        }

        // A retry queue has no safe overwrite policy for physically unresolved
        // work. Refuse new input while preserving every existing job.
        if (_offlineQueue.Count >= MaxOfflineQueueSize)
        {
            // A full queue is handled like exhausted retries: the id leaves the set, the journal
            // is marked uncertain, and JobFailed fires. Jobs already queued are never removed.
            _offlineJobIds.TryRemove(job.Id, out _);
            MarkJournalUncertain(
                job,
                retryExhaustedErrorCode ?? "print_ack_uncertain");
            _logger.LogCritical(
                "Offline print retry queue is full ({MaxSize}); refusing to drop an unresolved job. Automatic retry is paused for JobId={JobId}. LineageReceiptId={LineageReceiptId}",
                MaxOfflineQueueSize,
                job.Id,
                job.LineageReceiptId);
            JobFailed?.Invoke(this, new PrintJobEventArgs
            {
                Job = job,
                ErrorMessage = "Offline print retry queue is full; manual disposition required."
            });
            return;
        }

        // The job is added only after the retry-limit and capacity checks pass.
        _offlineQueue.Enqueue(job);
    }

    /// <summary>
    /// Only the pull dedup set changes. Journal entries and offline queue ids are left as they are.
    /// </summary>
    private void ClearProcessedJob(PrintJob job)
    {
        _processedJobs.TryRemove(job.Id, out _);
    }

    /// <summary>
    /// Decides the journal claim for a lineage receipt. The lookup is by lineage id, with a
    /// fallback to job id when no lineage row matches. Started is returned only when a new
    /// "executing" entry is saved to disk; the other dispositions leave the journal unchanged.
    /// </summary>
    private PrintLineageClaimResult ClaimLineageExecution(PrintJob job)
    {
        if (job.LineageReceiptId == Guid.Empty)
        {
            throw new InvalidOperationException("A durable print lineage is required.");
        }

        LoadPrintJournal();

        lock (_journalLock)
        {
            // A failed journal load returns StoreUnavailable instead of throwing, so the caller
            // blocks the job without marking it.
            if (_journalLoadFailed)
            {
                return new PrintLineageClaimResult(
                    PrintLineageClaimDisposition.StoreUnavailable,
                    null);
            }

            // This is a linear scan over every journal entry. Lineage ids are not the dictionary
            // key.
            var matches = _printJournal.Values
                .Where(entry => entry.LineageReceiptId == job.LineageReceiptId)
                .ToArray();
            // More than one row for a single lineage cannot be resolved automatically, so it is
            // reported as a conflict.
            if (matches.Length > 1)
            {
                return new PrintLineageClaimResult(
                    PrintLineageClaimDisposition.Conflict,
                    null);
            }

            if (matches.Length == 1)
            {
                var existing = matches[0];
                // The stored row must match the job's identity fields, and for versioned rows also
                // its payload and printer target; otherwise it is a conflict.
                if (!HasExactLineageBinding(existing, job))
                {
                    return new PrintLineageClaimResult(
                        PrintLineageClaimDisposition.Conflict,
                        existing);
                }

                if (string.Equals(
                    existing.ExecutionState,
                    "not-submitted-retry-pending",
                    StringComparison.Ordinal))
                {
                    // The ordinal comes from the stored error code. An unparsable or missing code
                    // gives 0, and 0 or anything above 3 is treated as uncertain.
                    var retryOrdinal = ReadDefinitelyNotSubmittedRetryOrdinal(
                        existing.LastErrorCode);
                    if (retryOrdinal is < 1 or > 3)
                    {
                        return new PrintLineageClaimResult(
                            PrintLineageClaimDisposition.PrintAckUncertain,
                            existing);
                    }

                    // A bounded retry is a new execution-attempt identity.
                    // Reusing the pending record's sealed attempt would let
                    // stale terminal evidence impersonate the retry.
                    var started = CreateJournalEntry(
                        ClonePrintJob(
                            job,
                            Guid.NewGuid(),
                            retryCount: retryOrdinal),
                        "executing");
                    // The new entry replaces the old one under job.Id. For versioned rows,
                    // HasExactLineageBinding has already required the stored JobId to equal
                    // job.Id.
                    _printJournal[job.Id] = started;
                    try
                    {
                        // If persisting fails, the retry-pending entry is put back so memory
                        // matches disk, and the exception goes to the caller.
                        PersistPrintJournalLocked();
                    }
                    catch
                    {
                        _printJournal[job.Id] = existing;
                        throw;
                    }

                    return new PrintLineageClaimResult(
                        PrintLineageClaimDisposition.Started,
                        started,
                        retryOrdinal);
                }

                // Only "printed-pending-result" counts as already printed; ResultReported is not
                // checked here. "executing", "print_ack_uncertain" and any other state give
                // PrintAckUncertain.
                return string.Equals(
                    existing.ExecutionState,
                    "printed-pending-result",
                    StringComparison.Ordinal)
                    ? new PrintLineageClaimResult(
                        PrintLineageClaimDisposition.AlreadyPrinted,
                        existing)
                    : new PrintLineageClaimResult(
                        PrintLineageClaimDisposition.PrintAckUncertain,
                        existing);
            }

            // The legacy claim index is infrastructure, not a second execution
            // authority. Do not claim full payload identity against it.
            if (_printJournal.TryGetValue(job.Id, out var existingByJobId))
            {
                // No row has this lineage but a row already holds this job id, so the id is bound
                // to something else and the claim is refused.
                return new PrintLineageClaimResult(
                    PrintLineageClaimDisposition.Conflict,
                    existingByJobId);
            }

            // The new entry gets ArtifactVersion 1 because the lineage id is known to be
            // non-empty.
            var entry = CreateJournalEntry(job, "executing");
            _printJournal.Add(job.Id, entry);
            try
            {
                PersistPrintJournalLocked();
            }
            catch
            {
                _printJournal.Remove(job.Id);
                throw;
            }

            return new PrintLineageClaimResult(
                PrintLineageClaimDisposition.Started,
                entry);
        }
    }

    /// <summary>
    /// Identity fields (lineage, business, device, node and source operation) must always match.
    /// For versioned rows, the job id, job type, printer id and name, payload hash and
    /// printer-target hash must match as well. All string comparisons are ordinal. A job with a
    /// blank printer name expects a null target hash.
    /// </summary>
    private static bool HasExactLineageBinding(
        PrintJobJournalEntry entry,
        PrintJob job)
    {
        if (entry.LineageReceiptId != job.LineageReceiptId ||
            entry.BusinessId != job.BusinessId ||
            entry.BridgeDeviceId != job.BridgeDeviceId ||
            !string.Equals(entry.NodeId, job.NodeId, StringComparison.Ordinal) ||
            !string.Equals(
                entry.SourceOperationId,
                job.SourceOperationId,
                StringComparison.Ordinal))
        {
            return false;
        }

        // Payload/printer/job-id binding applies only to versioned rows.
        if (entry.ArtifactVersion == 0)
        {
            // Rows with version 0 were created without a lineage and carry no payload binding, so
            // the identity fields alone are accepted.
            return true;
        }

        return entry.JobId == job.Id &&
            string.Equals(entry.JobType, job.JobType, StringComparison.Ordinal) &&
            entry.TargetPrinterId == job.TargetPrinterId &&
            string.Equals(
                entry.TargetPrinterName,
                job.TargetPrinterName,
                StringComparison.Ordinal) &&
            string.Equals(
                entry.PayloadHash,
                ComputePayloadHash(job.PayloadJson),
                StringComparison.Ordinal) &&
            string.Equals(
                entry.PrinterTargetSha256,
                string.IsNullOrWhiteSpace(job.TargetPrinterName)
                    ? null
                    : ComputePrinterTargetSha256(
                        job.TargetPrinterId,
                        job.TargetPrinterName),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// True only for an entry that was printed but whose result has not yet been reported to the
    /// cloud.
    /// </summary>
    private bool HasUnreportedPrintedResult(long jobId)
    {
        LoadPrintJournal();

        lock (_journalLock)
        {
            return _printJournal.TryGetValue(jobId, out var entry)
                && !entry.ResultReported
                && string.Equals(
                    entry.ExecutionState,
                    "printed-pending-result",
                    StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// An entry left "executing" by a crash, or marked uncertain, blocks automatic reprint until
    /// its result is reported.
    /// </summary>
    private bool HasUncertainExecution(long jobId)
    {
        LoadPrintJournal();

        lock (_journalLock)
        {
            return _printJournal.TryGetValue(jobId, out var entry)
                && !entry.ResultReported
                && (string.Equals(entry.ExecutionState, "executing", StringComparison.Ordinal)
                    || string.Equals(entry.ExecutionState, "print_ack_uncertain", StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Writes an "executing" entry for a job without a lineage receipt and returns the job the
    /// print must use. If persisting throws, the previous entry is restored (or the new one
    /// removed) and the exception reaches the caller while executionStarted is still false.
    /// </summary>
    private PrintJob BeginJournalExecution(PrintJob job)
    {
        LoadPrintJournal();

        lock (_journalLock)
        {
            // Throws when the journal failed to load, so the caller's catch block queues the job
            // instead of printing without a record.
            ThrowIfPrintJournalUnavailable();
            _printJournal.TryGetValue(job.Id, out var previous);
            var physicalJob = job;
            if (previous is not null &&
                string.Equals(
                    previous.ExecutionState,
                    "not-submitted-retry-pending",
                    StringComparison.Ordinal))
            {
                var retryOrdinal = ReadDefinitelyNotSubmittedRetryOrdinal(
                    previous.LastErrorCode);
                // An out-of-range ordinal or a binding mismatch throws InvalidDataException, and
                // the caller queues the job again without printing.
                if (retryOrdinal is < 1 or > 3 ||
                    !HasExactLineageBinding(previous, job))
                {
                    throw new InvalidDataException(
                        "The definitely-not-submitted print retry binding is invalid.");
                }

                physicalJob = ClonePrintJob(
                    job,
                    Guid.NewGuid(),
                    retryCount: retryOrdinal);
            }

            // Whatever entry was stored before is replaced; the caller has already refused
            // printed-unreported, executing and uncertain entries.
            _printJournal[job.Id] = CreateJournalEntry(physicalJob, "executing");
            try
            {
                PersistPrintJournalLocked();
            }
            catch
            {
                if (previous is null)
                {
                    _printJournal.Remove(job.Id);
                }
                else
                {
                    _printJournal[job.Id] = previous;
                }
                throw;
            }
            return physicalJob;
        }
    }

    /// <summary>
    /// Moves an "executing" entry to retry-pending and stores the retry ordinal in its error code.
    /// It returns false when the entry no longer matches this attempt and throws if persisting
    /// fails, after putting the old entry back.
    /// </summary>
    private bool MarkJournalDefinitelyNotSubmittedRetryPending(
        PrintJob job,
        int retryOrdinal)
    {
        // Only ordinals 1 to 3 can be stored, which matches the range
        // ReadDefinitelyNotSubmittedRetryOrdinal accepts.
        if (retryOrdinal is < 1 or > 3)
        {
            throw new ArgumentOutOfRangeException(nameof(retryOrdinal));
        }

        LoadPrintJournal();

        lock (_journalLock)
        {
            ThrowIfPrintJournalUnavailable();
            // The transition needs the same attempt id. This stops a stale attempt from moving a
            // newer "executing" entry to retry-pending.
            if (!_printJournal.TryGetValue(job.Id, out var entry) ||
                entry.LineageReceiptId != job.LineageReceiptId ||
                entry.ExecutionAttemptId != job.ExecutionAttemptId ||
                !string.Equals(
                    entry.SourceOperationId,
                    job.SourceOperationId,
                    StringComparison.Ordinal) ||
                !string.Equals(entry.ExecutionState, "executing", StringComparison.Ordinal))
            {
                return false;
            }

            // The update time here comes from _timeProvider, while CreateJournalEntry stamps times
            // with DateTime.UtcNow.
            var now = _timeProvider.GetUtcNow().UtcDateTime;
            // The transition keeps the attempt id and start time. The ordinal is appended to the
            // prefix, so ordinal 2 is stored as the prefix followed by "2".
            var retryPending = CreateJournalTransition(
                entry,
                "not-submitted-retry-pending",
                entry.ExecutionAttemptId,
                entry.ExecutionStartedAtUtc,
                printedAtUtc: null,
                lastErrorCode:
                    $"{DefinitelyNotSubmittedRetryErrorPrefix}{retryOrdinal.ToString(CultureInfo.InvariantCulture)}",
                manualDispositionReason: null,
                terminalDisposition: null);
            retryPending.UpdatedAtUtc = now;
            _printJournal[job.Id] = retryPending;
            try
            {
                PersistPrintJournalLocked();
                return true;
            }
            catch
            {
                _printJournal[job.Id] = entry;
                throw;
            }
        }
    }

    /// <summary>
    /// NumberStyles.None accepts digits only. The prefix followed by "2" gives 2, while a sign,
    /// whitespace, a null code or a number too large for int all give 0.
    /// </summary>
    private static int ReadDefinitelyNotSubmittedRetryOrdinal(string? errorCode)
    {
        return errorCode?.StartsWith(
            DefinitelyNotSubmittedRetryErrorPrefix,
            StringComparison.Ordinal) == true &&
            int.TryParse(
                errorCode.AsSpan(DefinitelyNotSubmittedRetryErrorPrefix.Length),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var value)
            ? value
            : 0;
    }

    /// <summary>
    /// Records a print as done but not yet reported to the cloud. It throws when the journal is
    /// unavailable or persisting fails, after restoring the previous entry.
    /// </summary>
    private void MarkJournalPrinted(
        PrintJob job,
        string terminalDisposition = "printed",
        string? manualDispositionReason = null)
    {
        LoadPrintJournal();

        lock (_journalLock)
        {
            ThrowIfPrintJournalUnavailable();
            _printJournal.TryGetValue(job.Id, out var previous);
            // A fresh entry replaces the old one, so ExecutionStartedAtUtc becomes the time of
            // this call rather than the original start, and ResultReported resets to false.
            _printJournal[job.Id] = CreateJournalEntry(
                job,
                "printed-pending-result",
                printedAtUtc: DateTime.UtcNow,
                manualDispositionReason: manualDispositionReason,
                terminalDisposition: terminalDisposition);
            try
            {
                PersistPrintJournalLocked();
            }
            catch
            {
                if (previous is null)
                {
                    _printJournal.Remove(job.Id);
                }
                else
                {
                    _printJournal[job.Id] = previous;
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Unlike the other writers, this method never throws for journal trouble. It returns when the
    /// load failed and uses TryPersistPrintJournalLocked, which is why catch blocks can call it. If
    /// persisting fails, the in-memory entry is reverted so memory and disk agree.
    /// </summary>
    private void MarkJournalUncertain(
        PrintJob job,
        string lastErrorCode = "print_ack_uncertain",
        string? manualDispositionReason = null)
    {
        LoadPrintJournal();

        lock (_journalLock)
        {
            if (_journalLoadFailed)
            {
                return;
            }

            _printJournal.TryGetValue(job.Id, out var previous);
            var entry = CreateJournalEntry(
                job,
                "print_ack_uncertain",
                lastErrorCode: lastErrorCode,
                manualDispositionReason: manualDispositionReason);
            _printJournal[job.Id] = entry;
            if (!TryPersistPrintJournalLocked())
            {
                if (previous is null)
                {
                    _printJournal.Remove(job.Id);
                }
                else
                {
                    _printJournal[job.Id] = previous;
                }
            }
        }
    }

    /// <summary>
    /// Builds a complete journal row from the job. ArtifactVersion is 1 only when a lineage receipt
    /// exists, and that value switches on the full payload and printer check in
    /// HasExactLineageBinding. Kind falls back to JobType when blank. Default-printer fallback is
    /// always recorded as false. UpdatedAtUtc equals printedAtUtc when one is given, otherwise the
    /// current time.
    /// </summary>
    private static PrintJobJournalEntry CreateJournalEntry(
        PrintJob job,
        string executionState,
        DateTime? printedAtUtc = null,
        string? lastErrorCode = null,
        string? manualDispositionReason = null,
        string? terminalDisposition = null)
    {
        // The payload hash and printer-target hash computed here are the values
        // HasExactLineageBinding later recomputes from the incoming job and compares against.
        var entry = new PrintJobJournalEntry
        {
            JobId = job.Id,
            LineageReceiptId = job.LineageReceiptId,
            BusinessId = job.BusinessId,
            BridgeDeviceId = job.BridgeDeviceId,
            NodeId = job.NodeId,
            SourceOperationId = job.SourceOperationId,
            ExecutionAttemptId = job.ExecutionAttemptId,
            ExecutionState = executionState,
            ExecutionStartedAtUtc = DateTime.UtcNow,
            PrintedAtUtc = printedAtUtc,
            PayloadHash = ComputePayloadHash(job.PayloadJson),
            ResultReported = false,
            ArtifactVersion = job.LineageReceiptId != Guid.Empty
                ? 1
                : 0,
            JobType = job.JobType,
            Kind = string.IsNullOrWhiteSpace(job.Kind)
                ? job.JobType
                : job.Kind,
            TargetPrinterId = job.TargetPrinterId,
            TargetPrinterName = job.TargetPrinterName,
            PrinterTargetSha256 = string.IsNullOrWhiteSpace(job.TargetPrinterName)
                ? null
                : ComputePrinterTargetSha256(
                    job.TargetPrinterId,
                    job.TargetPrinterName),
            OrderType = job.OrderType,
            Template = ClonePrintTemplate(job.Template),
            PayloadJson = job.PayloadJson,
            CopyCount = job.CopyCount,
            AllowDefaultPrinterFallback = false,
            LastErrorCode = lastErrorCode,
            ManualDispositionReason = manualDispositionReason,
            TerminalDisposition = terminalDisposition,
            UpdatedAtUtc = printedAtUtc ?? DateTime.UtcNow
        };

        return entry;
    }
}

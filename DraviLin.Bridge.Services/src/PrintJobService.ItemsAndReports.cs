/*
 * Turns JSON print payloads into receipt and delivery-slip lines and bytes, and reports print
 * outcomes back to the cloud over authenticated POSTs. ParseReceiptItems and ParseDeliveryItems
 * flatten each item's options, notes and extra charges into one multi-line name and one unit
 * price, which GenerateDeliveryPrintData passes to the ESC/POS builder. The offline pass first
 * retries holds, then replays journal entries whose result was never reported, then re-runs queued
 * jobs whose result was not just replayed. Result reports are serialized by _resultReportLock,
 * journal reads by _journalLock, and every network call goes through
 * SendProtectedPostWithRetryAsync, which returns false on any non-success instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DraviLin.Bridge.Utils;

namespace DraviLin.Bridge.Services;

public partial class PrintJobService : IDisposable
{
        /// <summary>
        /// Each item element must be a JSON object, since TryGetProperty throws on other kinds. A
        /// missing or non-array "items" yields an empty list. Example: name "Burger", unitPrice 10,
        /// options Cheese (extraPrice 1.5) and No onion, no notes or extraCharge gives the name
        /// "Burger", then "  Cheese (+1.50)", then "  No onion" on separate lines, and unit price
        /// 11.5.
        /// </summary>
        private List<(string name, int qty, decimal unitPrice)> ParseReceiptItems(JsonElement payloadEl)
        {
            var items = new List<(string name, int qty, decimal unitPrice)>();
            if (payloadEl.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var itemEl in itemsEl.EnumerateArray())
                {
                    // A missing name, or a JSON null name, becomes an empty string, so the option
                    // and note lines still have a base to append to.
                    string name = itemEl.TryGetProperty("name", out var nEl) ? (nEl.GetString() ?? "") : "";
                    int qty = itemEl.GetSafeInt("qty", 1);
                    decimal unitPrice = GetDecimalProperty(itemEl, "unitPrice");

                    // Parse line extras (seçenekler, ek fiyat, sipariş notu).
                    if (itemEl.TryGetProperty("options", out var optsEl) && optsEl.ValueKind == JsonValueKind.Array)
                    {
                        // The builder starts from the item name so options become indented lines
                        // under it.
                        var optLines = new System.Text.StringBuilder(name);
                        decimal optionExtraSum = 0;
                        foreach (var op in optsEl.EnumerateArray())
                        {
                            // Options without a string name are skipped entirely, so their
                            // extraPrice is not added to the unit price either.
                            if (!op.TryGetProperty("name", out var oNEl) || oNEl.ValueKind != JsonValueKind.String) continue;
                            string oName = oNEl.GetString();
                            if (string.IsNullOrWhiteSpace(oName)) continue;
                            decimal oExtra = GetDecimalProperty(op, "extraPrice");
                            if (oExtra > 0)
                                optLines.Append("\n  ").Append(oName).Append(" (+").Append(oExtra.ToString("F2")).Append(')');
                            else
                                optLines.Append("\n  ").Append(oName);
                            // Zero or negative extras are still summed, so a negative extraPrice
                            // lowers the unit price even though no "(+...)" text is shown for it.
                            optionExtraSum += oExtra;
                        }
                        name = optLines.ToString();
                        // The option surcharge is folded into the per-unit price, so the printed
                        // line total scales with qty.
                        unitPrice += optionExtraSum;
                    }

                    if (itemEl.TryGetProperty("notes", out var notesEl) && notesEl.ValueKind == JsonValueKind.String)
                    {
                        string notes = notesEl.GetString();
                        if (!string.IsNullOrWhiteSpace(notes))
                        {
                            // CloudOrderMapper kalemin extraCharge'ını notun içine gömüyor (ör. "(+1,50 ₺)").
                            // Aynı değeri extraCharge alanından gelirse iki kez yazma — sadece birinci seçil.
                            decimal itemExtra = GetDecimalProperty(itemEl, "extraCharge");
                            // If the note already contains a "+", the extra charge is assumed to
                            // be written inside it and is neither printed again nor added to the
                            // price. Example: notes "extra sauce" with extraCharge 2 adds "   Not:
                            // extra sauce (+2.00 ₺)" and raises the unit price by 2, while notes
                            // "sauce (+2,00 ₺)" adds only the note text.
                            if (itemExtra > 0 && !notes.Contains("+", StringComparison.Ordinal))
                            {
                                name += $"\n   Not: {notes} (+{itemExtra:F2} ₺)";
                                unitPrice += itemExtra;
                            }
                            else
                            {
                                name += $"\n   Not: {notes}";
                            }
                        }
                        else
                        {
                            // A notes field that is present but blank is treated like no note, and
                            // only the extra charge line is added.
                            decimal itemExtra = GetDecimalProperty(itemEl, "extraCharge");
                            if (itemExtra > 0)
                            {
                                name += $"\n   (+{itemExtra:F2} ₺)";
                                unitPrice += itemExtra;
                            }
                        }
                    }
                    else
                    {
                        // Not yoksa ama ek ücret varsa sessizce kaybolmasın; alt satıra "+1,50 ₺" olarak düşür.
                        decimal itemExtra = GetDecimalProperty(itemEl, "extraCharge");
                        if (itemExtra > 0)
                        {
                            name += $"\n   (+{itemExtra:F2} ₺)";
                            unitPrice += itemExtra;
                        }
                    }

                    // qty comes from GetSafeInt with a default of 1 when "qty" is absent.
                    items.Add((name, qty, unitPrice));
                }
            }
            return items;
        }

        /// <summary>
        /// Each array entry becomes one (amount, method) pair in input order. An absent amount
        /// becomes 0.
        /// </summary>
        private List<(decimal amount, string method)> ParsePayments(JsonElement payloadEl)
        {
            var payments = new List<(decimal amount, string method)>();
            if (payloadEl.TryGetProperty("payments", out var payEl) && payEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var pEl in payEl.EnumerateArray())
                {
                    decimal amount = GetDecimalProperty(pEl, "amount");
                    // method is null when the property is missing or JSON null. Any other kind is
                    // taken via ToString, so a numeric method 1 becomes "1" and a string comes
                    // back unquoted.
                    string method = pEl.TryGetProperty("method", out var mEl) ? mEl.ValueKind == JsonValueKind.Null ? null : mEl.ToString() : null;
                    payments.Add((amount, method));
                }
            }
            return payments;
        }

        /// <summary>
        /// Builds delivery-slip bytes from the payload. Template settings choose the font, copies
        /// and paper width, and ForceRaster (default true) picks the raster slip, which carries
        /// prices, the delivery fee and the grand total, over the text slip, which carries only
        /// names and quantities. standardLook overrides the font to plain Arial and fills in a
        /// print time when the payload has none.
        /// </summary>
        private byte[] GenerateDeliveryPrintData(JsonElement payloadEl, PrintJob job, bool standardLook = false)
        {
            // A missing orderId falls back to 0, and both the display number and record line are
            // derived from it.
            var orderId = payloadEl.GetSafeInt("orderId", 0);
            string displayNo = GetDisplayOrderNumber(payloadEl, orderId);
            string recordLine = GetRecordNumberLine(payloadEl, orderId);

            // Adisyon fiyatlarla + teslimat ücretli basılır (paket adisyonu/teslimat belgesi).
            var items = ParseDeliveryItems(payloadEl);

            // Customer fields stay null unless "customer" is an object, and each field is null
            // unless it is a JSON string.
            string cName = null, cPhone = null, cAddress = null;
            if (payloadEl.TryGetProperty("customer", out var custEl) && custEl.ValueKind == JsonValueKind.Object)
            {
                cName = GetStringProperty(custEl, "name");
                cPhone = GetStringProperty(custEl, "phone");
                cAddress = GetStringProperty(custEl, "address");
            }

            // Fee and total default to 0 when "totals" is missing or not an object.
            decimal totalDeliveryFee = 0;
            decimal grandTotal = 0;
            if (payloadEl.TryGetProperty("totals", out var totalsEl) && totalsEl.ValueKind == JsonValueKind.Object)
            {
                totalDeliveryFee = GetDecimalProperty(totalsEl, "deliveryFee");
                grandTotal = GetDecimalProperty(totalsEl, "total");
            }

            // Without a template the helpers receive default(JsonElement), whose ValueKind is
            // Undefined, so the default values apply (58 mm width, raster on).
            var templateEl = payloadEl.TryGetProperty("template", out var tpl) ? tpl : default;
            var (header, message, font) = ParseTemplateText(templateEl);
            var (copiesForType, fontName, fontBold) = ParseFontSettings(templateEl);
            int paperWidth = GetTemplateIntProperty(templateEl, "PaperWidth", 58);
            if (standardLook)
            {
                fontName = "Arial";
                fontBold = false;
            }
            DateTime? printDateTime = null;
            // The timestamp is parsed with DateTime.TryParse under the current culture, and an
            // unparsable value leaves it null rather than failing the slip.
            if (payloadEl.TryGetProperty("printDateTime", out var pdtEl) && pdtEl.ValueKind == JsonValueKind.String && DateTime.TryParse(pdtEl.GetString(), out var pdt))
                printDateTime = pdt;

            bool forceRaster = GetTemplateBoolProperty(templateEl, "ForceRaster", true);
            string logoUrl = GetTemplateProperty<string>(templateEl, "LogoUrl");

            // Only the standard look gets a generated time. Otherwise a missing printDateTime is
            // passed on as null.
            if (standardLook && printDateTime == null)
                printDateTime = TicketTurkeyTime(TicketUtcNow());

            if (forceRaster)
                return DraviLin.Bridge.EscPos.EscPosBuilder.BuildDeliverySlipRaster(displayNo, (cName, cPhone, cAddress), items, header, message, copiesForType, paperWidth, printDateTime, totalDeliveryFee, grandTotal, 0, fontName, fontBold, logoUrl, standardLook, recordLine);

            // Fallback (standard ESC/POS text mode)
            var simpleItems = items.Select(i => (i.name, i.qty)).ToList();
            // Prices are dropped for the text builder, so the fee and total appear only in raster
            // output.
            return DraviLin.Bridge.EscPos.EscPosBuilder.BuildDeliverySlip(displayNo, (cName, cPhone, cAddress), simpleItems, header, message, copiesForType, paperWidth, recordLine);
        }

        /// <summary>
        /// Mirrors ParseReceiptItems for options, but notes are appended as "   Not: ..." only, and
        /// extraCharge is not read. For example, notes "no ice" with extraCharge 2 prints the note
        /// and leaves the unit price unchanged.
        /// </summary>
        private List<(string name, int qty, decimal unitPrice)> ParseDeliveryItems(JsonElement payloadEl)
        {
            var items = new List<(string name, int qty, decimal unitPrice)>();
            if (payloadEl.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var itemEl in itemsEl.EnumerateArray())
                {
                    string name = itemEl.TryGetProperty("name", out var nEl) ? (nEl.GetString() ?? "") : "";
                    int qty = itemEl.GetSafeInt("qty", 1);
                    decimal unitPrice = GetDecimalProperty(itemEl, "unitPrice");

                    if (itemEl.TryGetProperty("options", out var optsEl) && optsEl.ValueKind == JsonValueKind.Array)
                    {
                        var optLines = new System.Text.StringBuilder(name);
                        decimal optionExtraSum = 0;
                        foreach (var op in optsEl.EnumerateArray())
                        {
                            if (!op.TryGetProperty("name", out var oNEl) || oNEl.ValueKind != JsonValueKind.String) continue;
                            string oName = oNEl.GetString();
                            if (string.IsNullOrWhiteSpace(oName)) continue;
                            decimal oExtra = GetDecimalProperty(op, "extraPrice");
                            if (oExtra > 0)
                                optLines.Append("\n  ").Append(oName).Append(" (+").Append(oExtra.ToString("F2")).Append(')');
                            else
                                optLines.Append("\n  ").Append(oName);
                            optionExtraSum += oExtra;
                        }
                        name = optLines.ToString();
                        unitPrice += optionExtraSum;
                    }

                    if (itemEl.TryGetProperty("notes", out var notesEl) && notesEl.ValueKind == JsonValueKind.String)
                    {
                        string notes = notesEl.GetString();
                        if (!string.IsNullOrWhiteSpace(notes))
                        {
                            name += $"\n   Not: {notes}";
                        }
                    }

                    items.Add((name, qty, unitPrice));
                }
            }
            return items;
        }

        /// <summary>
        /// Returns null for a missing property and for any non-string value, including numbers and
        /// JSON null.
        /// </summary>
        private static string GetStringProperty(JsonElement element, string propertyName)
        {
            if (element.TryGetProperty(propertyName, out var p) && p.ValueKind == JsonValueKind.String)
                return p.GetString();
            return null;
        }

        /// <summary>
        /// Number values use GetDecimal, which throws if the number does not fit a decimal. String
        /// values are parsed with the current culture. A missing property, an unparsable string or
        /// any other kind gives 0. Example: "12.50" parses to 12.50 under a dot-decimal culture.
        /// </summary>
        private static decimal GetDecimalProperty(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var p)) return 0;
            if (p.ValueKind == JsonValueKind.Number)
            {
                return p.GetDecimal();
            }
            if (p.ValueKind == JsonValueKind.String)
            {
                if (decimal.TryParse(p.GetString(), out var d)) return d;
            }
            return 0;
        }

        /// <summary>
        /// An explicit receipt copy count wins and is clamped to 1..5, so 8 prints 5 and 0 prints
        /// 1. Otherwise the template's per-order-type count is used, with "TakeAway" mapping to
        /// CopiesPickup. A missing template, a missing order type or an unknown order type prints
        /// once.
        /// </summary>
        private int GetCopyCount(PrintJob job)
        {
            if (string.Equals(job.JobType, "RECEIPT", StringComparison.OrdinalIgnoreCase) && job.CopyCount.HasValue)
                return Math.Clamp(job.CopyCount.Value, 1, 5);

            if (job.Template == null || job.OrderType == null) return 1;

            return job.OrderType switch
            {
                "DineIn" => job.Template.CopiesDineIn,
                "TakeAway" => job.Template.CopiesPickup,
                "Delivery" => job.Template.CopiesDelivery,
                _ => 1
            };
        }

        /// <summary>
        /// Runs only while online. Holds and operation-bound reconciliation are retried first, then
        /// persisted results are replayed so that jobs already reported are not printed again. If
        /// dispatch is disabled the queue is left untouched for a later pass.
        /// </summary>
        private async Task ProcessOfflineQueueAsync()
        {
            if (!_isOnline) return;

            await RetryLocalTerminalHoldsAsync().ConfigureAwait(false);
            await RetryLocalOperationBoundCloudReconciliationAsync().ConfigureAwait(false);
            var replayedJobIds = await ReplayUnreportedPrintResultsAsync();

            if (_offlineQueue.IsEmpty) return;
            if (!IsPrinterDispatchEnabled())
            {
                _logger.LogDebug("Skipping offline print retry because hybrid-edge printer dispatch is disabled.");
                return;
            }

            var jobs = new List<PrintJob>();
            // The whole queue is drained into a list before printing, so jobs enqueued during
            // processing wait for the next pass instead of extending this loop. Removing each id
            // from _offlineJobIds keeps that set in step with the queue.
            while (_offlineQueue.TryDequeue(out var job))
            {
                _offlineJobIds.TryRemove(job.Id, out _);
                if (replayedJobIds.Contains(job.Id))
                {
                    _logger.LogInformation(
                        "Skipping offline retry for JobId={JobId}; persisted result replay already succeeded",
                        job.Id);
                    // A job whose result replay succeeded is cleared rather than printed again.
                    ClearProcessedJob(job);
                    continue;
                }

                jobs.Add(job);
            }

            foreach (var job in jobs)
            {
                await ProcessJobAsync(job);
            }
        }

        /// <summary>
        /// Snapshots qualifying journal entries under _journalLock and reports them after the lock
        /// is released, since awaiting is not allowed inside a lock. Entries qualify when the id is
        /// positive, the result is unreported, the cloud record is not marked missing, and the
        /// state is printed-pending-result or manual-cancelled.
        /// </summary>
        private async Task<HashSet<long>> ReplayUnreportedPrintResultsAsync()
        {
            LoadPrintJournal();
            var replayedJobIds = new HashSet<long>();
            List<(long JobId, string State)> unreported;
            lock (_journalLock)
            {
                unreported = _printJournal
                    .Where(pair =>
                        pair.Key > 0 &&
                        !pair.Value.ResultReported &&
                        !pair.Value.CloudRecordMissingAtUtc.HasValue &&
                        (
                            string.Equals(pair.Value.ExecutionState, "printed-pending-result", StringComparison.Ordinal) ||
                            string.Equals(pair.Value.ExecutionState, "manual-cancelled", StringComparison.Ordinal)))
                    .Select(pair => (pair.Key, pair.Value.ExecutionState))
                    .ToList();
            }

            foreach (var item in unreported)
            {
                long jobId = item.JobId;
                bool replayed = string.Equals(
                        item.State,
                        "manual-cancelled",
                        StringComparison.Ordinal)
                    ? await ReportUnreportedCancelledResultAsync(
                            jobId,
                            isReplay: true)
                        .ConfigureAwait(false)
                    : await ReportUnreportedPrintedSuccessAsync(
                            jobId,
                            isReplay: true)
                        .ConfigureAwait(false);
                // The report methods also return true when an entry no longer qualifies, such as
                // one already reported by another path, so those ids count as replayed too.
                if (replayed)
                    replayedJobIds.Add(jobId);
            }
            return replayedJobIds;
        }

        /// <summary>
        /// Reports a printed job as successful at most once under _resultReportLock. It returns
        /// true when there is nothing left to report, false when the send fails (the entry stays
        /// unreported for a later replay), and otherwise the result of marking the journal entry.
        /// </summary>
        private async Task<bool> ReportUnreportedPrintedSuccessAsync(
            long jobId,
            bool isReplay = false)
        {
            await _resultReportLock.WaitAsync();
            try
            {
                // The journal is reloaded inside the semaphore, so the state check sees entries
                // written by earlier reports.
                LoadPrintJournal();
                PrintJobJournalEntry? entry;
                lock (_journalLock)
                {
                    if (!_printJournal.TryGetValue(jobId, out entry) ||
                        entry.ResultReported || entry.CloudRecordMissingAtUtc.HasValue ||
                        !string.Equals(
                            entry.ExecutionState,
                            "printed-pending-result",
                            StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
                if (isReplay)
                {
                    _logger.LogInformation(
                        "Replaying persisted print result for JobId={JobId}",
                        jobId);
                }
                if (!await ReportJobResultAsync(
                    entry,
                    success: true,
                    errorMessage: null))
                {
                    return false;
                }
                return MarkJournalResultReported(jobId);
            }
            finally
            {
                _resultReportLock.Release();
            }
        }

        /// <summary>
        /// Same flow as the printed-success report, but for operator-cancelled entries, which are
        /// reported as a failure with the message "operator_cancelled".
        /// </summary>
        private async Task<bool> ReportUnreportedCancelledResultAsync(
            long jobId,
            bool isReplay = false)
        {
            await _resultReportLock.WaitAsync().ConfigureAwait(false);
            try
            {
                LoadPrintJournal();
                PrintJobJournalEntry? entry;
                lock (_journalLock)
                {
                    if (!_printJournal.TryGetValue(jobId, out entry) ||
                        entry.ResultReported || entry.CloudRecordMissingAtUtc.HasValue ||
                        !string.Equals(
                            entry.ExecutionState,
                            "manual-cancelled",
                            StringComparison.Ordinal))
                    {
                        return true;
                    }
                    // A copy is taken while still holding _journalLock, so the report after the
                    // lock works from a stable entry.
                    entry = CloneJournalEntry(entry);
                }

                if (isReplay)
                {
                    _logger.LogInformation(
                        "Replaying persisted operator-cancelled print result for JobId={JobId}",
                        jobId);
                }
                if (!await ReportJobResultAsync(
                        entry,
                        success: false,
                        errorMessage: "operator_cancelled")
                    .ConfigureAwait(false))
                {
                    return false;
                }
                return MarkJournalResultReported(jobId);
            }
            finally
            {
                _resultReportLock.Release();
            }
        }

        /// <summary>
        /// Reports a locally printed entry's success against a different cloud job, using that
        /// job's id and execution attempt. It requires an exact lineage binding and the
        /// printed-pending-result state, and returns false without sending otherwise.
        /// </summary>
        private async Task<bool> ReportPreviouslyPrintedLineageAsync(
            PrintJob cloudJob,
            PrintJobJournalEntry printedEntry)
        {
            await _resultReportLock.WaitAsync();
            try
            {
                if (!HasExactLineageBinding(printedEntry, cloudJob) ||
                    !string.Equals(
                        printedEntry.ExecutionState,
                        "printed-pending-result",
                        StringComparison.Ordinal))
                    return false;
                bool reported = await ReportJobResultAsync(
                        printedEntry,
                        success: true,
                        errorMessage: null,
                        targetJobId: cloudJob.Id,
                        targetExecutionAttemptId: cloudJob.ExecutionAttemptId);
                if (!reported) return false;
                // The journal is marked under the printed entry's own id, not the cloud job's id.
                return MarkJournalResultReported(printedEntry.JobId);
            }
            finally
            {
                _resultReportLock.Release();
            }
        }

        /// <summary>
        /// Acknowledges a job with its lineage fields as the body. Expected cloud outages are
        /// logged through the outage helper, other exceptions are logged as errors, and both return
        /// false.
        /// </summary>
        private async Task<bool> AcknowledgeJobAsync(PrintJob job)
        {
            try
            {
                return await SendProtectedPostWithRetryAsync(
                    $"/api/bridge/jobs/{job.Id}/ack",
                    SerializeLineageRequest(job),
                    $"bridge/jobs/{job.Id}/ack");
            }
            catch (Exception ex) when (BridgeCloudOutageLog.IsExpectedCloudOutage(ex))
            {
                BridgeCloudOutageLog.LogExpectedOutage(
                    _logger,
                    $"bridge/jobs/{job.Id}/ack",
                    ex);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error acknowledging job {JobId}", job.Id);
                return false;
            }
        }

        /// <summary>
        /// Target ids override the entry's own job id and attempt id, while the lineage fields
        /// always come from the entry. A rejected response is passed to
        /// PersistMissingCloudPrintRecordAsync with the target id. Any exception, including the
        /// 10-second timeout, becomes false.
        /// </summary>
        private async Task<bool> ReportJobResultAsync(
            PrintJobJournalEntry entry,
            bool success,
            string errorMessage,
            long? targetJobId = null,
            Guid? targetExecutionAttemptId = null)
        {
            long jobId;
            Guid attemptId;
            string payload;
            try
            {
                jobId = targetJobId ?? entry.JobId;
                attemptId = targetExecutionAttemptId ??
                            entry.ExecutionAttemptId;
                payload = System.Text.Json.JsonSerializer.Serialize(new
                {
                    lineageReceiptId = entry.LineageReceiptId,
                    nodeId = entry.NodeId,
                    sourceOperationId = entry.SourceOperationId,
                    executionAttemptId = attemptId,
                    success,
                    errorMessage
                });
                return await SendProtectedPostWithRetryAsync(
                    $"/api/bridge/jobs/{jobId}/result",
                    payload,
                    $"bridge/jobs/{jobId}/result",
                    handleRejectedResponse: response =>
                        PersistMissingCloudPrintRecordAsync(entry, jobId, response));
            }
            catch (Exception ex) when (
                BridgeCloudOutageLog.IsExpectedCloudOutage(ex))
            {
                BridgeCloudOutageLog.LogExpectedOutage(
                    _logger,
                    $"bridge/jobs/{targetJobId ?? entry.JobId}/result",
                    ex);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Error reporting job {JobId} result",
                    targetJobId ?? entry.JobId);
                return false;
            }
        }

        private static string SerializeLineageRequest(PrintJob job) =>
            System.Text.Json.JsonSerializer.Serialize(new
            {
                lineageReceiptId = job.LineageReceiptId,
                nodeId = job.NodeId,
                sourceOperationId = job.SourceOperationId,
                executionAttemptId = job.ExecutionAttemptId
            });

        /// <summary>
        /// Returns true only on a 2xx response. It skips the call and returns false while
        /// authenticated work is paused or device registration is incomplete. It sends a single
        /// POST with a fresh client and a 10-second timeout, and a timeout throws to the caller.
        /// </summary>
        private async Task<bool> SendProtectedPostWithRetryAsync(
            string relativePath,
            string payloadJson,
            string endpointName,
            Func<HttpResponseMessage, Task<bool>>? handleRejectedResponse = null)
        {
            TimeSpan pauseDelay;
            string pauseReason;
            if (_authService.ShouldPauseAuthenticatedWork(
                out pauseDelay,
                out pauseReason))
                return false;

            var config = _configService.GetConfiguration();
            if (!HasCompletedDeviceRegistration(config))
            {
                _logger.LogDebug(
                    "Skipping {Endpoint} until device registration completes.",
                    endpointName);
                return false;
            }

            using var httpClient = CreateAuthenticatedClient(config);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var content = new StringContent(
                payloadJson,
                Encoding.UTF8,
                "application/json");
            using var response = await httpClient.PostAsync(
                config.ApiUrl + relativePath,
                content,
                cts.Token);

            // A 401 hands the session evidence to the auth service, using CancellationToken.None
            // so the handoff is not cut short by the request timeout.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _logger.LogWarning(
                    "{Endpoint} 401; Bridge pairing must be renewed.",
                    endpointName);
                await _authService.HandleDeviceSessionRejectedAsync(
                        BridgeDeviceSessionEvidence.Capture(config),
                        CancellationToken.None);
                return false;
            }

            if (!response.IsSuccessStatusCode)
            {
                // The rejection handler only decides whether the warning is logged. Either way the
                // caller gets false.
                bool rejectionHandled = handleRejectedResponse is not null &&
                                        await handleRejectedResponse(response)
                                            .ConfigureAwait(false);
                if (rejectionHandled)
                    return false;
                _logger.LogWarning(
                    "{Endpoint} failed: {StatusCode}",
                    endpointName,
                    response.StatusCode);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Every one of the API URL, device token, business id and a non-empty device id must be
        /// present.
        /// </summary>
        private static bool HasCompletedDeviceRegistration(
            Configuration config) =>
            !string.IsNullOrWhiteSpace(config.ApiUrl) &&
            !string.IsNullOrWhiteSpace(config.DeviceToken) &&
            config.BusinessId.HasValue &&
            config.DeviceId is { } deviceId &&
            deviceId != Guid.Empty;

        /// <summary>
        /// Any error while reading the configuration disables dispatch instead of propagating.
        /// </summary>
        private bool IsPrinterDispatchEnabled()
        {
            try
            {
                return IsPrinterDispatchEnabled(_configService.GetConfiguration());
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Failed to read hybrid-edge printer dispatch configuration; failing closed.");
                return false;
            }
        }

        private static bool IsPrinterDispatchEnabled(Configuration config) =>
            config.HybridEdge.PrinterDispatchEnabled;

        /// <summary>
        /// Reads each field under its camelCase name, then its PascalCase name, and gives every
        /// parsed job a new ExecutionAttemptId. When a binding is expected, a lineage mismatch
        /// returns null. A non-object jobElement, or any other exception, is logged and also
        /// returns null.
        /// </summary>
        private PrintJob? ParsePrintJob(
            JsonElement jobElement,
            Configuration? expectedCloudBinding = null)
        {
            try
            {
                var job = new PrintJob
                {
                    Id = GetJsonProperty<long>(jobElement, "id", "Id"),
                    JobType = GetJsonProperty<string>(jobElement, "jobType", "JobType") ?? "UNKNOWN",
                    Kind = GetJsonProperty<string>(jobElement, "kind", "Kind") ?? string.Empty,
                    TargetPrinterId = GetJsonProperty<long?>(jobElement, "targetPrinterId", "TargetPrinterId"),
                    TargetPrinterName = GetJsonProperty<string>(jobElement, "targetPrinterName", "TargetPrinterName"),
                    OrderType = GetJsonProperty<string>(jobElement, "orderType", "OrderType"),
                    ExecutionAttemptId = Guid.NewGuid()
                };
                if (expectedCloudBinding is not null &&
                    !TryApplyExactCloudLineage(
                        jobElement,
                        expectedCloudBinding,
                        job))
                {
                    _logger.LogError(
                        "Cloud print job {JobId} did not match the configured business/node/device lineage binding; execution was blocked.",
                        job.Id);
                    return null;
                }

                // A top-level template takes precedence, and the payload's template is consulted
                // only when none was set here.
                if (jobElement.TryGetProperty("template", out var tplEl) || jobElement.TryGetProperty("Template", out tplEl))
                {
                    if (tplEl.ValueKind == JsonValueKind.Object)
                    {
                        job.Template = ParsePrintTemplate(tplEl);
                    }
                }

                if (jobElement.TryGetProperty("payload", out var payloadEl) || jobElement.TryGetProperty("Payload", out payloadEl))
                {
                    // The raw payload text is kept whatever its kind, but order type, template and
                    // copies are read from it only when it is an object.
                    job.PayloadJson = payloadEl.GetRawText();
                    if (payloadEl.ValueKind == JsonValueKind.Object)
                    {
                        // A top-level orderType is not overwritten by the payload's value.
                        if (string.IsNullOrWhiteSpace(job.OrderType))
                        {
                            job.OrderType = GetJsonProperty<string>(payloadEl, "orderType", "OrderType");
                        }

                        if (job.Template == null)
                        {
                            if (payloadEl.TryGetProperty("template", out var pTplEl) || payloadEl.TryGetProperty("Template", out pTplEl))
                            {
                                if (pTplEl.ValueKind == JsonValueKind.Object)
                                {
                                    job.Template = ParsePrintTemplate(pTplEl);
                                }
                            }
                        }

                        if (string.Equals(job.JobType, "RECEIPT", StringComparison.OrdinalIgnoreCase))
                        {
                            var copies = GetJsonProperty<int?>(payloadEl, "copies", "Copies");
                            if (copies.HasValue)
                                job.CopyCount = Math.Clamp(copies.Value, 1, 5);
                        }
                    }
                }

                return job;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error parsing print job");
                return null;
            }
        }
    }

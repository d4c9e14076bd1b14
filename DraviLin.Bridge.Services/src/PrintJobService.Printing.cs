/*
 * Turns a queued print job into printer bytes and submits them to a raw print transport one copy
 * at a time, reporting each job as definitely not submitted, acknowledgement uncertain, or
 * acknowledged. ExecutePrintJobAsync is the entry point: it either runs a test override delegate
 * or calls PrintJobAsync. PrintJobAsync resolves the target printer, may ask _printDisplayContext
 * for a display payload, renders bytes through GeneratePrintData, then loops over copies and
 * checks each spool receipt. GeneratePrintData tags the payload for paper, tries the standard
 * ticket layout first, and otherwise parses the JSON and uses a builder chosen by job type,
 * remembering the render facts used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using DraviLin.Bridge.EscPos;
using DraviLin.Bridge.Utils;
using Microsoft.Extensions.Logging;
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel;
using DraviLin.Shared.Printing.Tickets;
using Microsoft.AspNetCore.SignalR.Client;
using static DraviLin.Shared.Printing.Tickets.TicketPayloadReaderV1;

namespace DraviLin.Bridge.Services
{
    public partial class PrintJobService : IDisposable
    {
        /// <summary>
        /// Works in two phases. The preflight inside the first try decides printer, payload, bytes
        /// and copy count, and nothing has reached the spooler yet. The copy loop then submits
        /// bytes, so from the first call to PrintRaw on, failures may only be reported as not
        /// submitted when no copy was acknowledged.
        /// </summary>
        private async Task<PrintPhysicalExecutionResult> PrintJobAsync(PrintJob job, bool reprint = false)
        {
            // Declared outside the try so the copy loop can use them; every successful exit from
            // the preflight assigns all three.
            byte[] printData;
            string targetPrinter;
            int copyCount;
            try
            {
                // Job type'a göre rota mantığı
                targetPrinter = job.TargetPrinterName ?? string.Empty;

                // With no printer named on the job, the job type and payload decide whether the
                // machine's default printer may stand in.
                if (string.IsNullOrWhiteSpace(targetPrinter))
                {
                    // A receipt that IsOrderReceipt recognises from the payload is refused instead
                    // of going to the default printer.
                    if (job.JobType == "RECEIPT"
                        && IsOrderReceipt(job.PayloadJson))
                    {
                        _logger.LogWarning(
                            "An order's receipt has no receipt printer; it is not printed on the default printer. JobId={JobId}",
                            job.Id);
                        return PrintPhysicalExecutionResult.DefinitelyNotSubmitted(
                            "target_printer_missing");
                    }

                    // Other receipts, and any job that sets AllowDefaultPrinterFallback, take the
                    // default printer; every other job type stops here.
                    if (job.JobType == "RECEIPT"
                        || job.AllowDefaultPrinterFallback)
                    {
                        targetPrinter = GetDefaultPrinter();
                    }
                    else
                    {
                        _logger.LogError("No target printer for job {JobId} of type {JobType}", job.Id, job.JobType);
                        return PrintPhysicalExecutionResult.DefinitelyNotSubmitted("target_printer_missing");
                    }
                }

                // The default printer lookup can itself yield nothing, which is reported with its
                // own reason code.
                if (string.IsNullOrWhiteSpace(targetPrinter))
                {
                    return PrintPhysicalExecutionResult.DefinitelyNotSubmitted(
                        "default_printer_missing");
                }

                // Both stay null unless a bound local operation is found; GeneratePrintData then
                // renders from job.PayloadJson with no layout mode.
                string? displayPayload = null;
                TicketLayoutModeV1? layoutMode = null;
                // The lineage path needs both services and a non-empty lineage receipt id;
                // otherwise the kitchen branch below may run.
                if (_printDisplayContext is not null
                    && _localOperationBoundPrintStore is not null
                    && job.LineageReceiptId != Guid.Empty)
                {
                    var bound = await _localOperationBoundPrintStore.ReadByLineageAsync(
                        job.LineageReceiptId);
                    // A stored record from another business or node is ignored, leaving
                    // displayPayload null so the cloud daily step below still runs.
                    if (bound is not null
                        && bound.BusinessId == job.BusinessId
                        && bound.NodeId == job.NodeId)
                    {
                        // The reprint flag is passed on so the prepared payload and its layout
                        // mode can differ for reprints.
                        var display = await _printDisplayContext.PrepareAsync(
                            bound, reprint, CancellationToken.None);
                        displayPayload = display.PayloadJson;
                        layoutMode = display.Mode;
                    }
                }
                else if (_printDisplayContext is not null
                         && job.JobType == "KITCHEN")
                {
                    try
                    {
                        // The node id falls back to the local node from configuration when the job
                        // has none, and can still be null if the configuration lacks it.
                        await _printDisplayContext.RetainCloudKitchenCreatorAsync(
                            job.BusinessId,
                            string.IsNullOrWhiteSpace(job.NodeId)
                                ? _configService.GetConfiguration()?.LocalNode?.NodeId
                                : job.NodeId,
                            job.PayloadJson,
                            CancellationToken.None);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.LogWarning(
                            ex,
                            "The opener of a Cloud kitchen ticket could not be kept. JobId={JobId}",
                            job.Id);
                    }
                }

                // Also runs after the lineage branch when no matching record was found, so every
                // job without a bound display payload goes through the cloud daily preparation.
                if (displayPayload is null && _printDisplayContext is not null)
                {
                    displayPayload = await _printDisplayContext.PrepareCloudDailyAsync(
                        job.BusinessId,
                        string.IsNullOrWhiteSpace(job.NodeId)
                            ? _configService.GetConfiguration()?.LocalNode?.NodeId
                            : job.NodeId,
                        job.PayloadJson,
                        CancellationToken.None);
                }

                // GeneratePrintData returns an empty array for a missing payload, an unknown job
                // type or a JSON failure, and each of those is reported here as
                // rendered_payload_empty.
                printData = GeneratePrintData(
                    job,
                    displayPayload,
                    layoutMode,
                    reprint);
                if (printData.Length == 0)
                {
                    _logger.LogError("Generated empty print data for job {JobId}", job.Id);
                    return PrintPhysicalExecutionResult.DefinitelyNotSubmitted(
                        "rendered_payload_empty");
                }

                // Math.Min only caps the count from above, so a job asking for 0 or −2 copies
                // keeps that value and is rejected by the check below.
                copyCount = Math.Min(GetCopyCount(job), MaxCopyCount);
                if (copyCount < 1)
                {
                    return PrintPhysicalExecutionResult.DefinitelyNotSubmitted(
                        "copy_count_invalid");
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(
                    exception,
                    "Print preflight failed before spool submission for JobId={JobId}",
                    job.Id);
                return PrintPhysicalExecutionResult.DefinitelyNotSubmitted(
                    "print_preflight_failed");
            }

            // Counts copies whose spool receipt passed the check below; it decides how a later
            // not-submitted failure is reported.
            var acknowledgedCopies = 0;
            for (var copyIndex = 0; copyIndex < copyCount; copyIndex++)
            {
                RawPrintSpoolReceipt receipt;
                try
                {
                    // Both scopes are disposed right after the transport call. The manual scope
                    // exists only for reprints, and using on a null resource is allowed in C# and
                    // disposes nothing.
                    using (RawPrintAttemptContext.BeginCloudJob())
                    using (reprint ? RawPrintAttemptContext.BeginManual() : null)
                    {
                        // The spool document name carries the job id and the 1-based copy number,
                        // for example "JOB 42 COPY 2".
                        receipt = _rawPrintTransport.PrintRaw(
                            targetPrinter,
                            printData,
                            $"JOB {job.Id} COPY {copyIndex + 1}");
                    }
                }
                catch (RawPrintNotSubmittedException exception)
                {
                    _logger.LogWarning(
                        exception,
                        "Print copy was definitely not submitted. JobId={JobId}, Copy={Copy}/{CopyCount}, AcknowledgedCopies={AcknowledgedCopies}, ReasonCode={ReasonCode}",
                        job.Id,
                        copyIndex + 1,
                        copyCount,
                        acknowledgedCopies,
                        exception.ReasonCode);
                    // If copy 1 of 3 fails this way, nothing was printed and the job is not
                    // submitted. If copy 2 fails after copy 1 was acknowledged, paper may already
                    // exist, so the job becomes uncertain.
                    return acknowledgedCopies == 0
                        ? PrintPhysicalExecutionResult.DefinitelyNotSubmitted(exception.ReasonCode)
                        : PrintPhysicalExecutionResult.PrintAckUncertain(
                            "multi_copy_submission_incomplete");
                }
                catch (RawPrintAckUncertainException exception)
                {
                    // Reason codes that WinSpoolPrintOutcomeFollower counts as spooler reasons are
                    // logged at Debug without the exception, and others at Error with it. Both
                    // cases still return uncertain.
                    _logger.Log(
                        WinSpoolPrintOutcomeFollower.IsSpoolerReason(exception.ReasonCode)
                            ? LogLevel.Debug
                            : LogLevel.Error,
                        WinSpoolPrintOutcomeFollower.IsSpoolerReason(exception.ReasonCode)
                            ? null :
                        exception,
                        "Print spool acknowledgement is uncertain. JobId={JobId}, Copy={Copy}/{CopyCount}, ReasonCode={ReasonCode}",
                        job.Id,
                        copyIndex + 1,
                        copyCount,
                        exception.ReasonCode);
                    return PrintPhysicalExecutionResult.PrintAckUncertain(
                        exception.ReasonCode);
                }
                catch (Exception exception)
                {
                    _logger.LogError(
                        exception,
                        "Unclassified print transport failure. JobId={JobId}, Copy={Copy}/{CopyCount}",
                        job.Id,
                        copyIndex + 1,
                        copyCount);
                    return PrintPhysicalExecutionResult.PrintAckUncertain(
                        "unclassified_transport_failure");
                }

                // A receipt counts only if the spooler accepted exactly the rendered length and
                // returned an acknowledgement code. For example, 1024 accepted bytes out of 1200
                // makes the job uncertain even when earlier copies succeeded.
                if (receipt.AcceptedByteCount != printData.Length
                    || string.IsNullOrWhiteSpace(receipt.AcknowledgementCode))
                {
                    return PrintPhysicalExecutionResult.PrintAckUncertain(
                        "spool_receipt_binding_invalid");
                }
                acknowledgedCopies++;
                // The log label prefers job.Kind and falls back to JobType; the render facts are
                // looked up from the same byte array that was submitted.
                LogSpoolSubmission(
                    _logger, "cloud", job.Id,
                    string.IsNullOrWhiteSpace(job.Kind) ? job.JobType : job.Kind,
                    null, null, targetPrinter, $"{copyIndex + 1}/{copyCount}",
                    RenderFactsOf(printData), null, null, receipt.SpoolJobId);

                // Waits 500 ms between copies but not after the last one.
                if (copyIndex < copyCount - 1)
                {
                    await Task.Delay(500).ConfigureAwait(false);
                }
            }

            // Reached only when every copy passed the receipt check.
            _logger.LogInformation(
                "Job {JobId} received trustworthy spool acknowledgement for {CopyCount} copies",
                job.Id,
                copyCount);
            return PrintPhysicalExecutionResult.Acknowledged("all_spool_copies_acknowledged");
        }

        /// <summary>
        /// Execution boundary. The default path is the real ESC/POS printer; an
        /// explicit override is mapped to the same physical result vocabulary.
        /// </summary>
        private async Task<PrintPhysicalExecutionResult> ExecutePrintJobAsync(
            PrintJob job,
            bool reprint = false)
        {
            // Without an override the real printing path runs, and its result is returned
            // unchanged.
            if (_printJobExecutorOverride == null)
            {
                return await PrintJobAsync(job, reprint).ConfigureAwait(false);
            }

            try
            {
                // The override only reports a bool: true maps to acknowledged and false to
                // uncertain, since false gives no proof that nothing was printed.
                return await _printJobExecutorOverride(job).ConfigureAwait(false)
                    ? PrintPhysicalExecutionResult.Acknowledged(
                        "executor_override_acknowledged")
                    : PrintPhysicalExecutionResult.PrintAckUncertain(
                        "executor_override_returned_false");
            }
            catch (RawPrintNotSubmittedException exception)
            {
                // The override's exceptions map the same way as transport exceptions in
                // PrintJobAsync.
                return PrintPhysicalExecutionResult.DefinitelyNotSubmitted(
                    exception.ReasonCode);
            }
            catch (RawPrintAckUncertainException exception)
            {
                return PrintPhysicalExecutionResult.PrintAckUncertain(
                    exception.ReasonCode);
            }
            catch (Exception exception)
            {
                // Any other exception is uncertain, matching the unclassified transport case in
                // PrintJobAsync.
                _logger.LogError(
                    exception,
                    "Print executor failed without trustworthy spool evidence for JobId={JobId}",
                    job.Id);
                return PrintPhysicalExecutionResult.PrintAckUncertain(
                    "executor_unclassified_failure");
            }
        }

        private byte[] GeneratePrintData(
            PrintJob job,
            string? displayPayloadJson = null,
            TicketLayoutModeV1? layoutMode = null,
            bool reprint = false)
        {
            // Render facts are recorded only when a payload was actually used; test receipts and
            // jobs with no payload leave usedPayloadJson null and skip this.
            var result = GeneratePrintDataCore(
                job,
                displayPayloadJson,
                layoutMode,
                reprint,
                out var standardUsed,
                out var usedPayloadJson);
            if (usedPayloadJson is not null)
            {
                RememberRenderFacts(result, job, usedPayloadJson, standardUsed, reprint);
            }
            return result;
        }

        private byte[] GeneratePrintDataCore(
            PrintJob job,
            string? displayPayloadJson,
            TicketLayoutModeV1? layoutMode,
            bool reprint,
            out bool standardUsed,
            out string? usedPayloadJson)
        {
            // Both out values are set first because several early returns follow.
            standardUsed = false;
            usedPayloadJson = null;
            // Test jobs ignore any payload and build a fixed 58-wide test receipt.
            if (job.JobType == "TEST")
            {
                return EscPosBuilder.BuildTestReceipt("DraviLin", 58);
            }

            // A null or empty payload renders nothing, and PrintJobAsync turns that into
            // rendered_payload_empty.
            if (string.IsNullOrEmpty(job.PayloadJson))
            {
                _logger.LogError("No payload for job {JobId}", job.Id);
                return Array.Empty<byte>();
            }

            // A prepared display payload replaces the job's own payload completely.
            var basePayload = displayPayloadJson ?? job.PayloadJson;
            // Tags the payload with the current ticket time. The tagged text is what the standard
            // and fallback renderers both use, and it is what GeneratePrintData remembers.
            var tagged = HybridEdgeLocalDailyOrderNumberV1.TagForPaper(
                basePayload,
                TicketUtcNow());
            usedPayloadJson = tagged;

            // 1) Standart TicketLayoutV1 yolu.
            var standardResult = TryGenerateStandardPrintData(
                job, tagged, layoutMode, reprint);
            // A null or zero-length standard result is treated as no render and falls through to
            // the builders below.
            if (standardResult is { Length: > 0 })
            {
                standardUsed = true;
                return standardResult;
            }

            // 2) Standart render yok ya da başarısız olduğunda hardcoded
            // builder'lara düş.
            try
            {
                // A parse error here is caught below, logged, and turned into an empty array.
                using var doc = JsonDocument.Parse(tagged);
                var root = doc.RootElement;

                // Job types without a builder, for example an unknown type, yield an empty array.
                switch (job.JobType)
                {
                    case "KITCHEN":
                        return GenerateKitchenPrintData(root, job, reprint);

                    case "RECEIPT":
                        return GenerateReceiptPrintData(root, job);

                    case "DELIVERY":
                        // Delivery and day report builders get a look flag from IsStandardLook,
                        // which uses the tagged payload and layout mode.
                        return GenerateDeliveryPrintData(
                            root, job, IsStandardLook(tagged, layoutMode));

                    case "DAY_REPORT":
                        return GenerateDayReportPrintData(
                            root, IsStandardLook(tagged, layoutMode));

                    default:
                        return Array.Empty<byte>();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating print data for job {JobId}", job.Id);
                return Array.Empty<byte>();
            }
        }

        private byte[] GenerateKitchenPrintData(
            JsonElement payloadEl, PrintJob job, bool reprint = false)
        {
            var orderId = payloadEl.GetSafeInt("orderId", 0);
            // The printed order number comes from the payload, with orderId (default 0) passed
            // along for fallback.
            var displayOrderNo = GetDisplayOrderNumber(payloadEl, orderId);
            // A ticket is a cancellation when either the isCancellation flag is set or kind equals
            // KITCHEN_CANCELLATION, ignoring case.
            var isCancellation = payloadEl.GetSafeBool("isCancellation", false)
                                 || string.Equals(
                                     GetStringProperty(payloadEl, "kind"),
                                     "KITCHEN_CANCELLATION",
                                     StringComparison.OrdinalIgnoreCase);
            var cancellationTitle = GetStringProperty(payloadEl, "cancellationTitle")
                                    ?? "IPTAL";
            var cancellationNote = GetStringProperty(payloadEl, "cancellationNote");
            var changeTitle = GetStringProperty(payloadEl, "changeTitle");
            var items = ParseKitchenItems(payloadEl, isCancellation, cancellationNote);

            // Without a template a default JsonElement is passed to the template readers, and the
            // fallbacks given here apply: width 58, margin 0, area info shown.
            var headerLines = payloadEl.TryGetProperty("template", out var template)
                ? template
                : default;
            var (headerLeft, headerRight, _) = ParseTemplateText(headerLines);
            // Reprints of non-cancellation tickets get a warning in the left header, either on its
            // own or on a new line after the existing text.
            if (reprint && !isCancellation)
            {
                headerLeft = string.IsNullOrWhiteSpace(headerLeft)
                    ? "TEKRAR · DAHA ÖNCE BASILMIŞ OLABİLİR, HAZIRLANDIYSA YENİDEN HAZIRLAMAYIN"
                    : headerLeft + "\nTEKRAR · DAHA ÖNCE BASILMIŞ OLABİLİR, HAZIRLANDIYSA YENİDEN HAZIRLAMAYIN";
            }
            var (fontSize, headerAlignment, boldHeader) =
                ParseFontSettings(headerLines);
            var paperWidth = GetTemplateIntProperty(headerLines, "PaperWidth", 58);
            var leftMargin = GetTemplateIntProperty(headerLines, "LeftMarginChars", 0);
            var showAreaInfo = GetTemplateBoolProperty(headerLines, "ShowAreaInfo", true);
            var tableNo = GetStringProperty(payloadEl, "tableNo");
            var salonNo = GetStringProperty(payloadEl, "salonNo");
            var orderType = GetStringProperty(payloadEl, "orderType");
            var waiterName = GetStringProperty(payloadEl, "waiterName");
            var orderNote = GetStringProperty(payloadEl, "orderNote");
            DateTime? printDateTime = null;
            // The print time is used only when it is a string that DateTime.TryParse accepts under
            // the current culture; otherwise it stays null.
            if (payloadEl.TryGetProperty("printDateTime", out var pdt) &&
                pdt.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(pdt.GetString(), out var dt))
                printDateTime = dt;

            var logoUrl = GetTemplateProperty<string>(headerLines, "LogoUrl");
            var tableText = tableNo;
            // When the template hides area info, the salon is never printed.
            var salonText = showAreaInfo ? salonNo : null;
            // With no table number, the table slot shows a label for the order type instead and
            // the salon is dropped; for example "TakeAway" prints "Gel Al" and an unknown type
            // prints as given.
            if (string.IsNullOrEmpty(tableNo) && !string.IsNullOrEmpty(orderType))
            {
                tableText = orderType switch
                {
                    "TakeAway" => "Gel Al",
                    "Delivery" => "Paket Servis",
                    "DineIn" => "Masa Servisi",
                    _ => orderType,
                };
                salonText = null;
            }

            return EscPosBuilder.BuildKitchenTicketRaster(
                displayOrderNo,
                items,
                headerLeft,
                headerRight,
                fontSize,
                paperWidth,
                salonText,
                tableText,
                printDateTime,
                waiterName,
                leftMargin,
                headerAlignment,
                boldHeader,
                logoUrl,
                isCancellation,
                cancellationTitle,
                cancellationNote,
                changeTitle,
                orderNote
            );
        }

        /// <summary>
        /// Builds one kitchen line per array entry. Its notes are the split free-text notes, then
        /// option names, then an optional per-item cancellation note.
        /// </summary>
        private List<EscPosBuilder.KitchenTicketItem> ParseKitchenItems(
            JsonElement payloadEl, bool isCancellation, string? commonCancellationNote)
        {
            var items = new List<EscPosBuilder.KitchenTicketItem>();
            // A missing or non-array items property yields an empty list and no error.
            if (!payloadEl.TryGetProperty("items", out var itemsEl) ||
                itemsEl.ValueKind != JsonValueKind.Array)
                return items;

            foreach (var item in itemsEl.EnumerateArray())
            {
                var name = item.TryGetProperty("name", out var nameEl) ? (nameEl.GetString() ?? "") : "";
                // Quantity defaults to 1 when absent.
                var qty = item.GetSafeDecimal("qty", 1m);
                // An explicit JSON null for notes is treated like a missing field.
                var notes = item.TryGetProperty("notes", out var notesEl)
                    ? (notesEl.ValueKind == JsonValueKind.Null ? (string?)null : notesEl.GetString())
                    : null;
                var mergeKeyFlags = new List<EscPosBuilder.KitchenTicketNote>();
                if (!string.IsNullOrWhiteSpace(notes))
                {
                    // Each split note is flagged with the ticket's cancellation state.
                    foreach (var noteText in SplitKitchenNoteText(notes))
                        mergeKeyFlags.Add(new EscPosBuilder.KitchenTicketNote(noteText, isCancellation));
                }

                if (item.TryGetProperty("options", out var optionsEl) &&
                    optionsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var opt in optionsEl.EnumerateArray())
                    {
                        // Only option names that are non-blank strings become notes; other entries
                        // are skipped.
                        if (opt.TryGetProperty("name", out var optNameEl) &&
                            optNameEl.ValueKind == JsonValueKind.String)
                        {
                            var optName = optNameEl.GetString();
                            if (!string.IsNullOrWhiteSpace(optName))
                                mergeKeyFlags.Add(new EscPosBuilder.KitchenTicketNote(
                                    optName, isCancellation));
                        }
                    }
                }

                var cancellationNote = GetStringProperty(item, "cancellationNote");
                // An item's own cancellation note is added only on cancellation tickets and only
                // when, after trimming and ignoring case, it differs from the ticket-wide note.
                // This keeps the same note from printing twice.
                if (isCancellation && !string.IsNullOrWhiteSpace(cancellationNote)
                    && !string.Equals(
                        cancellationNote.Trim(),
                        commonCancellationNote?.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    mergeKeyFlags.Add(new EscPosBuilder.KitchenTicketNote(
                        "\u0130ptal Notu: " + cancellationNote.Trim(), false));
                }
                // For object items, TicketPayloadReaderV1.ItemMark reads a mark from a JsonObject
                // copy of the item and, if one exists, puts it before the name with " · " between
                // them.
                if (item.ValueKind == JsonValueKind.Object)
                {
                    var standardItem = JsonObject.Create(item);
                    var mark = standardItem is null
                        ? null
                        : TicketPayloadReaderV1.ItemMark(standardItem);
                    if (mark is not null)
                    {
                        name = mark + " · " + name;
                    }
                }

                items.Add(new EscPosBuilder.KitchenTicketItem(name, qty, mergeKeyFlags));
            }
            return items;
        }
        /// <summary>
        /// Splits on commas and semicolons and drops blank pieces. For example, "az tuzlu, ;acısız"
        /// gives "az tuzlu", " " and "acısız"; trimming turns the middle piece into "", which the
        /// Where filters out.
        /// </summary>
        private static IEnumerable<string> SplitKitchenNoteText(string notes)
        {
            return notes
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(static note => note.Trim())
                .Where(static note => note.Length > 0);
        }

        private byte[] GenerateReceiptPrintData(JsonElement payloadEl, PrintJob job)
        {
            // Like the kitchen path, the displayed number and the record number line are both
            // derived from the payload with orderId (default 0) as fallback.
            var orderId = payloadEl.GetSafeInt("orderId", 0);
            var orderIdText = GetDisplayOrderNumber(payloadEl, orderId);
            var recordNumberLine = GetRecordNumberLine(payloadEl, orderId);

            var items = ParseReceiptItems(payloadEl);

            // All three totals stay 0 when totals is missing or not an object.
            decimal total = 0, discount = 0, final = 0;
            if (payloadEl.TryGetProperty("totals", out var totals) &&
                totals.ValueKind == JsonValueKind.Object)
            {
                total = GetDecimalProperty(totals, "total");
                discount = GetDecimalProperty(totals, "discount");
                final = GetDecimalProperty(totals, "final");
            }

            var payments = ParsePayments(payloadEl);
            EscPosBuilder.ReceiptSettlement? settlement = null;
            // A settlement block exists only when amountPaid and amountDue are both numeric. Cash
            // tendered and change are optional and passed as null when absent.
            if (payloadEl.TryGetProperty("amountPaid", out var amountPaid)
                && amountPaid.ValueKind == JsonValueKind.Number
                && amountPaid.TryGetDecimal(out var summaryPaid)
                && payloadEl.TryGetProperty("amountDue", out var amountDue)
                && amountDue.ValueKind == JsonValueKind.Number
                && amountDue.TryGetDecimal(out var summaryDue))
            {
                settlement = new EscPosBuilder.ReceiptSettlement(
                    summaryPaid,
                    summaryDue,
                    payloadEl.TryGetProperty("cashTendered", out var tendered)
                        && tendered.ValueKind == JsonValueKind.Number
                        && tendered.TryGetDecimal(out var tenderedValue)
                        ? tenderedValue
                        : null,
                    payloadEl.TryGetProperty("changeAmount", out var change)
                        && change.ValueKind == JsonValueKind.Number
                        && change.TryGetDecimal(out var changeValue)
                        ? changeValue
                        : null);
            }

            var headerLines = payloadEl.TryGetProperty("template", out var template)
                ? template
                : default;

            var (headerLeft, headerRight, footer) = ParseTemplateText(headerLines);
            var (fontSize, headerAlignment, boldHeader) = ParseFontSettings(headerLines);
            var paperWidth = GetTemplateIntProperty(headerLines, "PaperWidth", 58);
            var leftMargin = GetTemplateIntProperty(headerLines, "LeftMarginChars", 0);
            var showVat = GetTemplateBoolProperty(headerLines, "ShowVat", false);
            var showSequentialNo = GetTemplateBoolProperty(headerLines, "ShowSequentialNo", true);
            // ForceRaster defaults to true, so the plain BuildReceipt path runs only when the
            // template sets it to false.
            var forceRaster = GetTemplateBoolProperty(headerLines, "ForceRaster", true);
            var showAreaInfo = GetTemplateBoolProperty(headerLines, "ShowAreaInfo", true);

            var logoUrl = GetTemplateProperty<string>(headerLines, "LogoUrl");
            int? sequentialNo = null;
            if (payloadEl.TryGetProperty("sequentialNo", out var seqNo)
                && seqNo.ValueKind == JsonValueKind.Number
                && seqNo.TryGetInt32(out var seqInt))
                sequentialNo = seqInt;

            var vatAmount = 0m;
            // The VAT amount is read only when the template asks for VAT; otherwise it stays 0 and
            // no VAT lines are built.
            if (showVat && payloadEl.TryGetProperty("totals", out var vatTotals)
                && vatTotals.ValueKind == JsonValueKind.Object)
            {
                vatAmount = GetDecimalProperty(vatTotals, "vat");
            }

            IReadOnlyList<(decimal Rate, decimal Amount)>? vatLines =
                showVat ? ParseReceiptVatLines(payloadEl, total, discount, vatAmount, final) : null;

            DateTime? printDateTime = null;
            if (payloadEl.TryGetProperty("printDateTime", out var pdtEl) &&
                pdtEl.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(pdtEl.GetString(), out var pdt))
                printDateTime = pdt;

            var waiterName = GetStringProperty(payloadEl, "waiterName");
            var orderChannel = GetStringProperty(payloadEl, "orderChannel");
            var orderType = GetStringProperty(payloadEl, "orderType");
            var tableNo = GetStringProperty(payloadEl, "tableNo");
            // The salon is read only when area info is shown.
            var salonNo = showAreaInfo ? GetStringProperty(payloadEl, "salonNo") : null;
            var channelText = orderChannel;
            // Unlike the kitchen ticket, the order-type label replaces the channel text here, and
            // the table number stays empty.
            if (string.IsNullOrEmpty(tableNo) && !string.IsNullOrEmpty(orderType))
            {
                channelText = orderType switch
                {
                    "TakeAway" => "Gel Al",
                    "Delivery" => "Paket Servis",
                    "DineIn" => "Masa Servisi",
                    _ => orderType,
                };
            }

            // Only a literal JSON true marks a refund, which changes the final total's label.
            var isRefund = payloadEl.TryGetProperty("isRefund", out var refundEl)
                && refundEl.ValueKind == JsonValueKind.True;
            var finalLabel = isRefund ? "\u0130ade tutarı" : "Toplam";

            if (forceRaster)
            {
                // totals is a default element when the property is missing, so the flag passed
                // after settlement is true only for a totals object that has a final field.
                return EscPosBuilder.BuildReceiptRaster(
                    orderIdText,
                    items,
                    (total, discount, final),
                    payments,
                    headerLeft,
                    headerRight,
                    fontSize,
                    paperWidth,
                    footer,
                    showVat,
                    sequentialNo,
                    vatAmount,
                    printDateTime,
                    waiterName,
                    channelText,
                    tableNo,
                    leftMargin,
                    showSequentialNo,
                    headerAlignment,
                    boldHeader,
                    salonNo,
                    logoUrl,
                    settlement,
                    totals.ValueKind == JsonValueKind.Object && totals.TryGetProperty("final", out _),
                    finalLabel,
                    vatLines,
                    recordNumberLine);
            }

            // The non-raster builder takes no margin, alignment, bold header, logo or
            // final-presence arguments, so those template settings do not affect this path.
            return EscPosBuilder.BuildReceipt(
                orderIdText,
                items,
                (total, discount, final),
                payments,
                headerLeft,
                headerRight,
                fontSize,
                paperWidth,
                footer,
                showVat,
                sequentialNo,
                vatAmount,
                printDateTime,
                waiterName,
                channelText,
                tableNo,
                salonNo,
                settlement,
                finalLabel,
                vatLines,
                recordNumberLine);
        }

        /// <summary>
        /// Returns null, so no per-rate lines are printed, when VAT is zero or negative, when items
        /// is missing or not an array, or when any item is not an object.
        /// </summary>
        private static IReadOnlyList<(decimal Rate, decimal Amount)>? ParseReceiptVatLines(
            JsonElement payloadEl, decimal total, decimal discount, decimal vatAmount, decimal final)
        {
            if (vatAmount <= 0
                || !payloadEl.TryGetProperty("items", out var items)
                || items.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var taxLines = new List<PosOrderTaxLine>();
            foreach (var item in items.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }
                // An item's rate is null when taxPercentage is absent or not numeric; its line
                // total comes from the item's total field.
                decimal? taxRate = item.TryGetProperty("taxPercentage", out var taxEl)
                                   && taxEl.ValueKind == JsonValueKind.Number
                                   && taxEl.TryGetDecimal(out var rate)
                    ? rate
                    : null;
                taxLines.Add(new PosOrderTaxLine(GetDecimalProperty(item, "total"), taxRate));
            }

            // PosOrderTaxCalculator.ReceiptVatLines splits the receipt VAT across rates from the
            // totals and item lines. Its result may be null, and is otherwise copied into a (Rate,
            // Amount) array.
            var lines = PosOrderTaxCalculator.ReceiptVatLines(
                total, discount, vatAmount, final, taxLines);
            return lines?.Select(static line => (line.Rate, line.Amount)).ToArray();
        }
    }
}

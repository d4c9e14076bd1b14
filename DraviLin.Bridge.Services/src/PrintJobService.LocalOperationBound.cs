/*
 * Renders operation-bound local print jobs for the edge renderer interface and works out kitchen
 * copy counts from their canonical payload. It accepts a cloud job as the same job only when every
 * identity field and the payload hash match the local record. It reports print results to the
 * cloud and once a minute asks the cloud which recent local prints it has no record of, marking
 * those in the local store. It keeps audit facts per rendered document for spool logging and
 * answers journal queries about unsettled, missing or printed cloud jobs under `_journalLock`. It
 * also resolves ticket time, logo cache and layout lazily.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using DraviLin.Shared.Printing;
using DraviLin.Shared.Printing.Tickets;
using DraviLin.Edge.Contracts.Bundles;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services
{
    /// <summary>
    /// Bridge print agent.
    /// Prints ESC/POS receipts and kitchen tickets and keeps their print results.
    /// </summary>
    public partial class PrintJobService : IDisposable, IHybridEdgeLocalOperationBoundPrintDocumentRendererV1
    {
        /// <summary>
        /// The synchronous path renders with no prepared display payload and no reprint flag, so
        /// the display-context data used by `RenderAsync` is absent here.
        /// </summary>
        byte[] IHybridEdgeLocalOperationBoundPrintDocumentRendererV1.Render(HybridEdgeLocalOperationBoundPrintJobV1 job)
            => RenderLocalOperationBound(job);

        /// <summary>
        /// The operation-bound paper as the terminal sees it: the display payload the local print
        /// context prepares (daily order number, opener, layout) rendered over the exact job.
        /// </summary>
        async ValueTask<byte[]> IHybridEdgeLocalOperationBoundPrintDocumentRendererV1.RenderAsync(
            HybridEdgeLocalOperationBoundPrintJobV1 job, bool reprint, CancellationToken cancellationToken)
        {
            // Without a display context the job is rendered only with the reprint flag; otherwise
            // the payload JSON and layout mode from `PrepareAsync` are passed through with it.
            if (_printDisplayContext is null) return RenderLocalOperationBound(job, reprint: reprint);
            var display = await _printDisplayContext.PrepareAsync(job, reprint, cancellationToken).ConfigureAwait(false);
            return RenderLocalOperationBound(job, display.PayloadJson, display.Mode, reprint);
        }

        /// <summary>
        /// Delegates to the internal copy-count logic so callers through the interface and inside
        /// the service get the same number.
        /// </summary>
        int IHybridEdgeLocalOperationBoundPrintDocumentRendererV1.GetCopyCount(HybridEdgeLocalOperationBoundPrintJobV1 job)
            => GetLocalOperationBoundCopyCount(job);

        /// <summary>
        /// Only kitchen jobs can print more than one copy. The canonical payload is parsed, a
        /// transient `PrintJob` carrying the normalised order type and parsed template is built,
        /// and the shared `GetCopyCount` rule is run on it, clamped to 1..`MaxCopyCount`. A null
        /// job throws; a payload without an object root or an object `template`/`Template` gives 1.
        /// </summary>
        internal int GetLocalOperationBoundCopyCount(HybridEdgeLocalOperationBoundPrintJobV1 local)
        {
            ArgumentNullException.ThrowIfNull(local);
            // The comparison is ordinal, so a job type of "kitchen" in lower case also yields one
            // copy.
            if (!string.Equals(local.JobType, "KITCHEN", StringComparison.Ordinal)) return 1;

            try
            {
                using JsonDocument payload = JsonDocument.Parse(local.CanonicalPayloadJson);
                JsonElement root = payload.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || (!root.TryGetProperty("template", out JsonElement template)
                        && !root.TryGetProperty("Template", out template))
                    || template.ValueKind != JsonValueKind.Object)
                    return 1;

                // The order type is trimmed and matched case-insensitively onto the three known
                // spellings; for example " takeaway " becomes "TakeAway", while "Counter" or a
                // missing value becomes null.
                string? orderType = GetJsonProperty<string>(root, "orderType", "OrderType")?.Trim();
                PrintJob copyPayload = new()
                {
                    JobType = local.JobType,
                    OrderType = orderType switch
                    {
                        not null when orderType.Equals("DineIn", StringComparison.OrdinalIgnoreCase) => "DineIn",
                        not null when orderType.Equals("TakeAway", StringComparison.OrdinalIgnoreCase) => "TakeAway",
                        not null when orderType.Equals("Delivery", StringComparison.OrdinalIgnoreCase) => "Delivery",
                        _ => null
                    },
                    Template = ParsePrintTemplate(template)
                };

                // A rule result of 0 or less becomes 1, and anything above `MaxCopyCount` is
                // capped at it.
                return Math.Clamp(GetCopyCount(copyPayload), 1, MaxCopyCount);
            }
            catch (Exception ex) when (ex is JsonException
                or InvalidOperationException or FormatException)
            {
                // Only JSON, invalid-operation and format errors fall back to one copy; any other
                // exception from the template parser or `GetCopyCount` reaches the caller.
                return 1;
            }
        }

        /// <summary>
        /// The binding is first derived from the cloud job alone, then kept only if it names the
        /// same lineage, business, bridge device, node, source operation, job type, printer id,
        /// printer name and payload hash as the local job. The cloud job id and execution attempt
        /// id come from the cloud side and are not compared.
        /// </summary>
        private static HybridEdgeLocalOperationBoundPrintCloudBindingV1? TryCreateExactLocalCloudBinding(
            PrintJob cloud,
            HybridEdgeLocalOperationBoundPrintJobV1 local)
        {
            HybridEdgeLocalOperationBoundPrintCloudBindingV1? binding =
                TryCreateStrictCloudBinding(cloud);
            // String fields compare ordinally, so case or whitespace differences reject the
            // binding; the hash comparison goes through the guard's `FixedSha`.
            if (binding == null
                || binding.LineageReceiptId != local.LineageReceiptId
                || binding.BusinessId != local.BusinessId
                || binding.CloudBridgeDeviceId != local.CloudBridgeDeviceId
                || !string.Equals(binding.NodeId, local.NodeId, StringComparison.Ordinal)
                || !string.Equals(binding.SourceOperationId, local.SourceOperationId,
                    StringComparison.Ordinal)
                || !string.Equals(binding.JobType, local.JobType, StringComparison.Ordinal)
                || binding.PrinterId != local.PrinterId
                || !string.Equals(binding.TargetPrinterName, local.TargetPrinterName,
                    StringComparison.Ordinal)
                || !HybridEdgeLocalOperationBoundPrintGuardV1.FixedSha(
                    binding.CanonicalPayloadSha256, local.CanonicalPayloadSha256))
                return null;

            return binding;
        }

        /// <summary>
        /// Throws `InvalidDataException` unless re-canonicalising the stored JSON gives back
        /// exactly the same text and the SHA-256 of those canonical bytes matches the stored hash.
        /// Exceptions from canonicalisation itself propagate.
        /// </summary>
        private static void RequireExactLocalPayload(HybridEdgeLocalOperationBoundPrintJobV1 local)
        {
            // Starts as an empty array so the `finally` block has a buffer to clear even when
            // canonicalisation throws.
            byte[] canonical = Array.Empty<byte>();
            try
            {
                canonical = CanonicalJsonV1.CanonicalizeToUtf8(local.CanonicalPayloadJson);
                if (!string.Equals(Encoding.UTF8.GetString(canonical), local.CanonicalPayloadJson,
                        StringComparison.Ordinal)
                    || !HybridEdgeLocalOperationBoundPrintGuardV1.FixedSha(
                        CanonicalJsonV1.ComputeSha256Hex(canonical), local.CanonicalPayloadSha256))
                    throw new InvalidDataException("The local print payload is not canonical and exact.");
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonical); }
        }

        /// <summary>
        /// Every local-print timestamp goes through here, so a time provider that returns a non-UTC
        /// offset is caught by the guard's `RequireUtc` check instead of being stored.
        /// </summary>
        private DateTimeOffset GetLocalPrintUtcNow()
        {
            DateTimeOffset now = _timeProvider.GetUtcNow();
            HybridEdgeLocalOperationBoundPrintGuardV1.RequireUtc(now, nameof(_timeProvider));
            return now;
        }

        /// <summary>
        /// Shorthand for a successful result with no error message.
        /// </summary>
        private async ValueTask<bool> ReportLocalOperationBoundCloudPrintedAsync(
            HybridEdgeLocalOperationBoundPrintCloudBindingV1 binding,
            CancellationToken cancellationToken)
            => await ReportLocalOperationBoundCloudResultAsync(
                binding, true, null, cancellationToken).ConfigureAwait(false);

        /// <summary>
        /// The body carries the lineage, node, source operation and cloud execution attempt so the
        /// cloud can match the result to the exact attempt. It is posted to the job's result
        /// endpoint through the retrying protected post, and that call's boolean is returned.
        /// </summary>
        private async ValueTask<bool> ReportLocalOperationBoundCloudResultAsync(
            HybridEdgeLocalOperationBoundPrintCloudBindingV1 binding,
            bool success,
            string? errorMessage,
            CancellationToken cancellationToken)
        {
            // Cancellation is checked only before sending; the token is not passed on to the post.
            cancellationToken.ThrowIfCancellationRequested();
            var payload = new
            {
                lineageReceiptId = binding.LineageReceiptId,
                nodeId = binding.NodeId,
                sourceOperationId = binding.SourceOperationId,
                cloudExecutionAttemptId = binding.CloudExecutionAttemptId,
                success,
                errorMessage
            };
            return await SendProtectedPostWithRetryAsync(
                $"/api/bridge/jobs/{binding.CloudJobId}/result",
                JsonSerializer.Serialize(payload),
                $"bridge/jobs/{binding.CloudJobId}/result").ConfigureAwait(false);
        }

        /// <summary>
        /// Sends recent printed local jobs that have no cloud binding to the cloud's history check.
        /// It marks the ones the cloud reports missing in the store, and logs the count that
        /// changed. Any failure is logged as a warning and leaves the store as it was.
        /// </summary>
        private async Task ReconcileLocalPrintHistoryAsync()
        {
            // `WaitAsync(0)` does not wait, so a run already in progress makes this call return at
            // once. Because the lock is taken last in the condition and the return happens before
            // `try`, the `finally` only releases a lock that was actually acquired.
            if (!_isOnline || _localOperationBoundPrintStore is null
                || !await _localPrintHistoryLock.WaitAsync(0).ConfigureAwait(false)) return;
            try
            {
                DateTimeOffset utcNow = GetLocalPrintUtcNow();
                if (utcNow < _nextLocalPrintHistoryCheck) return;

                // The next check is scheduled before the auth and registration checks, so a paused
                // or unregistered bridge is also asked again no sooner than a minute later.
                _nextLocalPrintHistoryCheck = utcNow.AddMinutes(1);
                if (_authService.ShouldPauseAuthenticatedWork(out _, out _)) return;
                Configuration config = _configService.GetConfiguration();
                if (!HasCompletedDeviceRegistration(config)
                    || string.IsNullOrWhiteSpace(config.LocalNode.NodeId)) return;

                HybridEdgeLocalOperationBoundPrintJobStoreV1 store = _localOperationBoundPrintStore;
                IReadOnlyList<HybridEdgeLocalOperationBoundPrintJobV1> unbound =
                    await store.ReadUnboundPrintedHistoryAsync(
                        config.BusinessId!.Value, config.LocalNode.NodeId!, utcNow.AddMinutes(-5),
                    CancellationToken.None).ConfigureAwait(false);
                // Only jobs printed by this bridge device whose source operation id is a
                // hyphenated GUID ("D" format) are sent; if none remain, no request is made.
                HybridEdgeLocalOperationBoundPrintJobV1[] candidates = unbound.Where(job =>
                    job.CloudBridgeDeviceId == config.DeviceId
                    && Guid.TryParseExact(job.SourceOperationId, "D", out _))
                    .ToArray();
                if (candidates.Length == 0) return;

                using HttpClient client = CreateAuthenticatedClient(config);
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
                using StringContent content = new(JsonSerializer.Serialize(new
                {
                    jobs = candidates.Select(job => new
                    {
                        lineageReceiptId = job.LineageReceiptId,
                        sourceOperationId = job.SourceOperationId
                    })
                }), Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await client.PostAsync(
                    $"{config.ApiUrl}/api/bridge/jobs/check-local-history",
                    content, timeout.Token).ConfigureAwait(false);
                // A non-success status ends the run quietly; the one-minute schedule already set
                // decides the retry.
                if (!response.IsSuccessStatusCode) return;

                string responseJson = await response.Content.ReadAsStringAsync(timeout.Token);
                using JsonDocument body = JsonDocument.Parse(responseJson);
                JsonElement root = body.RootElement;
                // The response must echo this business and node and list no more missing ids than
                // were sent. A wrong JSON kind here (for example a string `businessId`) throws
                // from `GetInt32` and ends in the warning below.
                if (!root.TryGetProperty("businessId", out JsonElement responseBusiness)
                    || responseBusiness.GetInt32() != config.BusinessId
                    || !root.TryGetProperty("nodeId", out JsonElement responseNode)
                    || responseNode.GetString() != config.LocalNode.NodeId
                    || !root.TryGetProperty("missingLineageReceiptIds", out JsonElement missing)
                    || missing.ValueKind != JsonValueKind.Array
                    || missing.GetArrayLength() > candidates.Length) return;

                // A malformed GUID throws from `GetGuid`; repeated ids collapse into one entry.
                HashSet<Guid> identities = missing.EnumerateArray().Select(value => value.GetGuid())
                    .ToHashSet();
                // A single id that was not among the candidates rejects the whole response, so
                // nothing is marked from an answer about other jobs.
                if (identities.Any(id => !candidates.Any(job => job.LineageReceiptId == id))) return;

                int updated = 0;
                foreach (HybridEdgeLocalOperationBoundPrintJobV1 candidate in candidates
                    .Where(job => identities.Contains(job.LineageReceiptId)))
                {
                    // Each mark gets a fresh timestamp; only a non-null result from the store
                    // counts as updated.
                    if (await _localOperationBoundPrintStore.MarkCloudHistoryMissingAsync(
                            candidate, GetLocalPrintUtcNow(), CancellationToken.None).ConfigureAwait(false) is not null)
                        updated++;
                }
                // No log line is written when the store changed nothing.
                if (updated > 0) _logger.LogInformation(
                    "Confirmed {Count} historical local prints without a Cloud print record; local print evidence retained.",
                    updated);
            }
            catch (Exception ex)
            {
                // Timeouts, HTTP failures, bad JSON and store errors all end here, and the next
                // run after the scheduled minute tries again.
                _logger.LogWarning(ex, "Local print history lookup deferred; print evidence unchanged.");
            }
            finally
            {
                // Releases the lock taken by the `WaitAsync(0)` at the top.
                _localPrintHistoryLock.Release();
            }
        }

        /// <summary>
        /// Manuel çıktı akışı (yazıcı testi / mutfak test) yalnızca RENDER eder — kuyruğa
        /// ALINMAZ.
        /// </summary>
        internal byte[] RenderManualDocument(string kind, string payload)
            => GeneratePrintData(new PrintJob
            {
                JobType = kind,
                PayloadJson = payload,
                CopyCount = 1,
                AllowDefaultPrinterFallback = false
            });

        /// <summary>
        /// Bir belge için kaydedilmiş denetim gerçeği (bkz.
        /// <see cref="PrintRenderFactsV1"/>); kayıt yoksa null.
        /// </summary>
        internal static PrintRenderFactsV1? RenderFactsOf(byte[]? document)
            => document is not null && RenderedFacts.TryGetValue(document, out PrintRenderFactsV1? facts)
                ? facts
                : null;

        /// <summary>
        /// Az önce çıkan belgenin hangi tasarım/yazı boyutuyla basıldığını ve (mutfak/fiş ise)
        /// hangi sipariş ticket'ı olduğunu kayda alır. Başarısız olursa belgenin basımını
        /// etkilemez.
        /// </summary>
        private void RememberRenderFacts(
            byte[] document, PrintJob job, string payloadJson, bool standard, bool reprint)
        {
            // Empty documents are never recorded.
            if (document.Length == 0) return;
            try
            {
                // A root that is not a JSON object becomes null, so the template reader gets null
                // and the order fields keep their defaults.
                JsonObject? root = JsonNode.Parse(payloadJson) as JsonObject;
                TicketTemplateV1 template = TicketPayloadReaderV1.ReadTemplate(
                    root?["template"] as JsonObject);

                // "-" marks a document that is not a kitchen ticket or receipt, as opposed to
                // "none" for a ticket without a title.
                string order = "-";
                string? orderNumber = null;
                if (root is not null && (job.JobType is "KITCHEN" or "RECEIPT"))
                {
                    // The flag is set only on the parsed node, so the ticket reader sees it while
                    // the caller's payload string stays unchanged.
                    if (reprint) root["reprint"] = true;
                    TicketDocumentV1 ticket = TicketPayloadReaderV1.Read(
                        job.JobType == "KITCHEN"
                            ? TicketJobKindV1.Kitchen
                            : TicketJobKindV1.Receipt,
                        root, TicketUtcNow());
                    // A ticket with a null title is recorded as "none".
                    order = ticket.Title ?? "none";
                    orderNumber = ticket.Number;
                }

                // The layout is "standard" or "legacy" from the caller's flag. The order sync id
                // is kept only when `orderSyncId` is a JSON string; a number or object gives null.
                RenderedFacts.AddOrUpdate(document, new PrintRenderFactsV1(
                    standard ? "standard" : "legacy",
                    template.PaperWidthMm,
                    template.FontSize,
                    Title: order,
                    OrderNumber: orderNumber,
                    OrderSyncId: (root?["orderSyncId"] as JsonValue)?.TryGetValue<string>(out string? sync) == true
                        ? sync
                        : null));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Denetim gerçeği okunamazsa kaydedilmez; belge zaten üretildi.
                _logger?.LogDebug(ex, "The print audit facts of a document could not be read.");
            }
        }

        /// <summary>
        /// Spooler'a gönderilen her basımı sipariş numarası, tasarım ve spool iş
        /// kimliğiyle günlüğe yazar.
        /// </summary>
        internal static void LogSpoolSubmission(
            ILogger? logger, string path, long jobId, string? kind, string? orderNumber,
            string? orderSyncId, string? printer, string copies, PrintRenderFactsV1? facts,
            string? deviceId, string? userId, object? spoolJobId)
        {
            // Logging failures are swallowed so a spool submission is never reported as failed
            // because of its log line.
            try
            {
                // Explicit order number and sync id win over the recorded facts, which win over
                // "-"; the user id is cut to its first eight characters.
                logger?.LogInformation(
                    "Print submitted to spooler. Path={Path}, JobId={JobId}, Kind={Kind}, OrderNumber={OrderNumber}, OrderSyncId={OrderSyncId}, Printer={Printer}, Copies={Copies}, Layout={Layout}, PaperWidth={PaperWidth}, FontSize={FontSize}, Title={Title}, DeviceId={DeviceId}, UserId={UserId}, SpoolJobId={SpoolJobId}",
                    path, jobId, kind ?? "-", orderNumber ?? facts?.OrderNumber ?? "-",
                    orderSyncId ?? facts?.OrderSyncId ?? "-", printer ?? "-", copies,
                    facts?.Layout ?? "-", facts?.PaperWidthMm.ToString() ?? "-",
                    facts?.FontSize.ToString() ?? "-",
                    facts?.Title ?? "-", deviceId ?? "-", UserIdPrefix(userId), spoolJobId ?? "-");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Günlük satırı yazılamazsa basım etkilenmez.
            }
        }

        /// <summary>
        /// Payload bir siparişe bağlı mı (orderId &gt; 0 ya da geçerli orderSyncId)?
        /// Bozuk payload yalnız "öyle değil" der — istisna atılmaz.
        /// </summary>
        internal static bool IsOrderReceipt(string payloadJson)
        {
            // Null, empty or whitespace-only payloads are not order-bound.
            if (string.IsNullOrWhiteSpace(payloadJson)) return false;
            try
            {
                JsonObject? root = JsonNode.Parse(payloadJson) as JsonObject;
                // A numeric `orderId` readable as a positive long is enough; for example
                // `"orderId": 0` falls through to the sync-id test.
                if (root?["orderId"] is JsonValue numeric && numeric.TryGetValue<long>(out long id) && id > 0)
                    return true;
                // `orderSyncId` must be a string that parses as a non-empty GUID in any format
                // `Guid.TryParse` accepts.
                return root?["orderSyncId"] is JsonValue text
                    && text.TryGetValue<string>(out string? raw)
                    && Guid.TryParse(raw, out Guid guid)
                    && guid != Guid.Empty;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Malformed JSON and any other non-cancellation error count as "not an order
                // receipt".
                return false;
            }
        }

        /// <summary>
        /// Keeps at most eight characters; for example "abcdef123456" logs as "abcdef12", and a
        /// blank id logs as "-".
        /// </summary>
        internal static string UserIdPrefix(string? userId)
            => string.IsNullOrWhiteSpace(userId) ? "-"
                : userId.Length <= 8 ? userId
                : userId[..8];

        #region Private Methods

        /// <summary>
        /// Loads the journal before taking the lock, then requires both a missing-record stamp on
        /// the job's entry and an exact lineage binding between that entry and the job.
        /// </summary>
        private bool HasMissingCloudPrintRecord(PrintJob job)
        {
            LoadPrintJournal();
            lock (_journalLock)
                return _printJournal.TryGetValue(job.Id, out PrintJobJournalEntry? entry)
                    && entry.CloudRecordMissingAtUtc.HasValue
                    && HasExactLineageBinding(entry, job);
        }

        /// <summary>
        /// Records that the cloud no longer has a job only for a 410 Gone answer about the same job
        /// whose entry has a lineage id. The body must carry code "bridge_print_job_missing" with
        /// matching job and business ids. Returns true when the entry is or already was marked,
        /// false otherwise.
        /// </summary>
        private async Task<bool> PersistMissingCloudPrintRecordAsync(
            PrintJobJournalEntry reportedEntry,
            long targetJobId,
            HttpResponseMessage response)
        {
            // Any other status, a different target job or an entry with no lineage ends here
            // without reading the body.
            if (response.StatusCode != HttpStatusCode.Gone
                || targetJobId != reportedEntry.JobId
                || reportedEntry.LineageReceiptId == Guid.Empty)
                return false;

            using JsonDocument body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // A body that is not JSON throws from the parse above to the caller; wrong kinds or
            // mismatched values return false.
            JsonElement root = body.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("code", out JsonElement code)
                || code.ValueKind != JsonValueKind.String
                || code.GetString() != "bridge_print_job_missing"
                || !root.TryGetProperty("jobId", out JsonElement returned)
                || !returned.TryGetInt64(out long returnedJobId)
                || returnedJobId != targetJobId
                || !root.TryGetProperty("businessId", out JsonElement businessIdElement)
                || !businessIdElement.TryGetInt32(out int businessId)
                || businessId != reportedEntry.BusinessId) return false;

            // The reported entry is a snapshot, so the live entry is checked again under the lock:
            // still unreported, same lineage and attempt, and still printed-pending-result or
            // manual-cancelled.
            lock (_journalLock)
            {
                ThrowIfPrintJournalUnavailable();
                if (!_printJournal.TryGetValue(targetJobId, out PrintJobJournalEntry? current)
                    || current.ResultReported
                    || current.LineageReceiptId != reportedEntry.LineageReceiptId
                    || current.ExecutionAttemptId != reportedEntry.ExecutionAttemptId
                    || (current.ExecutionState
                        is not "printed-pending-result"
                        and not "manual-cancelled")) return false;
                // Repeated Gone answers leave the first stamp in place and still return true.
                if (current.CloudRecordMissingAtUtc.HasValue) return true;

                // If persisting fails, the clone restores the entry's earlier state in memory and
                // the exception is rethrown, so memory and disk do not disagree.
                PrintJobJournalEntry previous = CloneJournalEntry(current);
                current.CloudRecordMissingAtUtc = GetPrintUtcNow();
                current.UpdatedAtUtc = current.CloudRecordMissingAtUtc.Value;
                try { PersistPrintJournalLocked(); }
                catch { _printJournal[targetJobId] = previous; throw; }
            }
            // The warning is written after the lock is released.
            _logger.LogWarning(
                "Cloud print record is absent; automatic result replay stopped without acknowledging or reprinting. JobId={JobId}",
                targetJobId);
            return true;
        }

        /// <summary>
        /// Returns null while the journal is not loaded or failed to load. Otherwise the first
        /// count is unreported, unmarked entries for this pairing that are not ack-uncertain, plus
        /// offline-queue jobs with no journal entry yet; the second count is the ack-uncertain
        /// ones. For example, 5 reportable with 2 uncertain and 1 new offline job gives (4, 2).
        /// </summary>
        internal (int Needing, int Uncertain)? ReadUnsettledCloudPrints()
        {
            Configuration configuration = _configService.GetConfiguration();
            LoadPrintJournal();
            lock (_journalLock)
            {
                if (_journalLoadFailed || !_journalLoaded) return null;
                PrintJobJournalEntry[] reportable = _printJournal.Values
                    .Where(entry => !entry.ResultReported
                        && !entry.CloudRecordMissingAtUtc.HasValue
                        && !IsForAnotherPairing(entry, configuration))
                    .ToArray();
                int uncertain = reportable.Count(entry =>
                    string.Equals(entry.ExecutionState, "print_ack_uncertain",
                        StringComparison.Ordinal));
                int newOffline = _offlineQueue.Count(job => !_printJournal.ContainsKey(job.Id));
                return (reportable.Length - uncertain + newOffline, uncertain);
            }
        }

        /// <summary>
        /// Lists the distinct printer names, trimmed and compared case-insensitively, from printed
        /// entries of this pairing; an entry with no name adds an empty string. Gives an empty list
        /// while the journal is unavailable.
        /// </summary>
        internal IReadOnlyCollection<string> ReadPrintedTargets()
        {
            Configuration configuration = _configService.GetConfiguration();
            LoadPrintJournal();
            lock (_journalLock)
            {
                if (_journalLoadFailed || !_journalLoaded) return Array.Empty<string>();
                return _printJournal.Values
                    .Where(entry => entry.PrintedAtUtc.HasValue
                        && !IsForAnotherPairing(entry, configuration))
                    .Select(entry => entry.TargetPrinterName?.Trim() ?? string.Empty)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
        }

        /// <summary>
        /// An entry belongs to another pairing only when a field it actually set differs. A zero
        /// business id, an empty device GUID or an empty node id are treated as matching, so an
        /// entry with none of them set always counts as this pairing's.
        /// </summary>
        private static bool IsForAnotherPairing(
            PrintJobJournalEntry entry, Configuration configuration)
        {
            if (entry.BusinessId > 0 && entry.BusinessId != configuration.BusinessId) return true;
            if (entry.BridgeDeviceId != Guid.Empty && entry.BridgeDeviceId != configuration.DeviceId)
                return true;
            return !string.IsNullOrEmpty(entry.NodeId)
                && !string.Equals(entry.NodeId, configuration.LocalNode.NodeId, StringComparison.Ordinal);
        }

        /// <summary>Fiş/mutfak fişlerindeki tarih-saat: Cloud çapalı saat varsa o,
        /// yoksa yerel saat kaynağı kullanılır.</summary>
        internal DateTimeOffset TicketUtcNow()
        {
            // The cloud-anchored clock is created on first use; if the factory throws, the field
            // stays null and the next call tries again.
            if (_ticketClock == null && _ticketClockSource != null)
            {
                try { _ticketClock = _ticketClockSource(); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger?.LogWarning(ex, "The Cloud-anchored clock is not available for a ticket time.");
                }
            }
            // Fallback order is the cloud-anchored clock, then the injected time provider, then
            // the system clock.
            return (_ticketClock ?? _timeProvider ?? TimeProvider.System).GetUtcNow();
        }

        /// <summary>Ticket time projected to UTC+3.</summary>
        internal static DateTime TicketTurkeyTime(DateTimeOffset utc)
            => DateTime.SpecifyKind(utc.ToOffset(TimeSpan.FromHours(3)).DateTime,
                DateTimeKind.Unspecified);

        /// <summary>
        /// Replaces any callback attached earlier; only one is kept.
        /// </summary>
        internal void AttachCloudAnswersAgain(Action answersAgain)
            => _pullOutage.AnswersAgain = answersAgain;

        /// <summary>
        /// Fiş saatleri için Cloud çapalı saat kaynağını bağlar; ilk kullanımda okunur.
        /// </summary>
        internal void AttachTicketClock(Func<TimeProvider> ticketClock)
            => _ticketClockSource = ticketClock
               ?? throw new ArgumentNullException(nameof(ticketClock));

        /// <summary>
        /// Fiş logoları için yerel önbellek; kurulamazsa fişler logosuz basılır.
        /// </summary>
        private BridgeTicketLogoCache? TicketLogos
        {
            // Creates the logo cache under the data path at most once. Two threads may both build
            // one, but only the thread that wins the compare-exchange publishes it. A failure sets
            // the flag to 1 for good, so later reads return null without trying again.
            get
            {
                if (Volatile.Read(ref _ticketLogosCreated) == 0 && _configService != null)
                {
                    try
                    {
                        BridgeTicketLogoCache created = new(
                            Path.Combine(_configService.GetDataPath(), "ticket-logos"), _logger);
                        if (Interlocked.CompareExchange(ref _ticketLogosCreated, 1, 0) == 0)
                            _ticketLogos = created;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                        or InvalidOperationException)
                    {
                        _logger?.LogWarning(ex,
                            "The ticket logo cache is not available; tickets print without a logo.");
                        Interlocked.Exchange(ref _ticketLogosCreated, 1);
                    }
                }
                return _ticketLogos;
            }
        }

        /// <summary>
        /// Reads the layout from the payload's `template` object with Standard as the default; any
        /// error other than cancellation, including a null payload path inside the composer, also
        /// gives Standard.
        /// </summary>
        internal static TicketLayoutModeV1 ResolveTicketLayout(System.Text.Json.Nodes.JsonObject? payload)
        {
            try
            {
                return TicketComposerV1.ResolveLayout(
                    payload?["template"] as System.Text.Json.Nodes.JsonObject,
                    releaseDefault: TicketLayoutModeV1.Standard);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return TicketLayoutModeV1.Standard;
            }
        }

        /// <summary>
        /// An explicit layout mode decides on its own. Otherwise the payload is parsed and
        /// resolved, and a payload that cannot be parsed, or is null, counts as not standard; this
        /// differs from `ResolveTicketLayout`, whose own failures give Standard.
        /// </summary>
        private static bool IsStandardLook(string payloadJson, TicketLayoutModeV1? layoutMode)
        {
            if (layoutMode is not null)
                return layoutMode.GetValueOrDefault() == TicketLayoutModeV1.Standard;
            try
            {
                return ResolveTicketLayout(System.Text.Json.Nodes.JsonNode.Parse(payloadJson)
                    as System.Text.Json.Nodes.JsonObject) == TicketLayoutModeV1.Standard;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return false;
            }
        }

        #endregion
    }
}

/*
 * Runs operator-requested manual printing on a local node: receipt, kitchen and day-report papers
 * are rendered to raw documents, stored in SQLite under an operation id, and handed to the raw
 * print transport one job at a time. PrintAsync validates the request and dedupes it by operation
 * id and request hash. For a new operation it builds a plan of printer/document pairs, stores the
 * request and its jobs in one transaction, then submits them and returns an aggregate state.
 * PrintAsync and ResumeAsync both hold _gate, and each runs InitializeAsync first, so the schema
 * exists and interrupted submissions are marked uncertain before anything is sent.
 * DecideKitchenCopy matches order lines against kitchen ticket history to judge each line and
 * choose which stuck jobs a copy settles.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using DraviLin.Bridge.EscPos;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;
internal sealed partial class LocalManualPrintService(LocalNodeDatabaseService database, ILocalCurrentOrderStore orders, LocalNodeEdgeBundleCacheStore bundles,
    ConfigurationService configuration, PrintJobService renderer, IRawPrintTransport transport, ILogger<LocalManualPrintService> logger,
    HybridEdgeLocalOperationalOrderReadService? operationalOrders = null, IHybridEdgeOperationalReadOverlayReader? overlayReader = null,
    LocalNodeEventBroadcastService? events = null, HybridEdgeOfflineUserVerifierStore? users = null,
    HybridEdgeLocalOperationBoundPrintJobStoreV1? printJobs = null)
{
    /// <summary>
    /// Kitchen jobs that a pending kitchen copy covers, keyed by the exact operation id. PrintAsync
    /// fills an entry only when the decision settles at least one job, and a Close request removes
    /// it. The map is held in memory only, so it is lost on restart.
    /// </summary>
    private readonly ConcurrentDictionary<string, KitchenSettlement> _settlements = new(StringComparer.Ordinal);
    /// <summary>
    /// Audit facts captured while a paper is prepared, keyed by operation id and printer name.
    /// SubmitAsync removes the entry when it logs that paper's spool outcome, so each captured
    /// entry is logged at most once.
    /// </summary>
    private readonly ConcurrentDictionary<(string Operation, string Document), ManualSpoolAudit> _spoolAudit = new();
    /// <summary>
    /// Lets only one print, close or resume run at a time, so a job's state cannot be changed by
    /// two submissions at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards a double-checked initialization. _initialized becomes true only after the schema
    /// check and the sweep both succeed, so a failed attempt is retried on the next call.
    /// </summary>
    private readonly SemaphoreSlim _initializationGate = new(1, 1);
    private bool _initialized;
    internal const string DayReportKind = "DAY_REPORT";
    private const int MaximumDayReportSections = 16;
    private const int MaximumDayReportRows = 200;
    private const int MaximumDayReportCellLength = 64;
    private const int MaximumDayReportLineLength = 240;
    /// <summary>
    /// Moving a job to submitted, uncertain, render_failed or cancelled empties its stored
    /// document. Queued, render_pending, submitting and not_submitted keep their bytes, and
    /// SubmitAsync only picks up rows whose document is non-empty, so those are the only states
    /// that can be sent again.
    /// </summary>
    internal const string SetStateSql = "UPDATE local_manual_print_jobs SET state=$s,spool_job_id=$j,error=$e,document=CASE WHEN $s IN ('submitted','uncertain','render_failed','cancelled') THEN X'' ELSE document END WHERE id=$id";
    /// <summary>
    /// Empties documents of finished jobs, and also of not_submitted jobs whose request is older
    /// than $cutoff, which ends their chance of a retry. created_at is stored as round-trip ISO
    /// text and compared as text, so $cutoff must use the same UTC text form for the comparison to
    /// be chronological.
    /// </summary>
    internal const string BlankStoredDocumentsSql =
        "UPDATE local_manual_print_jobs SET document=X''\n" +
        "WHERE business_id=$b AND node_id=$n AND length(document) > 0\n" +
        "  AND (state IN ('submitted','uncertain','render_failed','cancelled')\n" +
        "       OR (state='not_submitted' AND EXISTS (\n" +
        "           SELECT 1 FROM local_manual_print_requests r\n" +
        "           WHERE r.business_id=local_manual_print_jobs.business_id\n" +
        "             AND r.node_id=local_manual_print_jobs.node_id\n" +
        "             AND r.operation_id=local_manual_print_jobs.operation_id\n" +
        "             AND r.created_at < $cutoff)));";
    internal const string KitchenCopyTitle = "KOPYA";
    internal const string KitchenCopyLegacyLine = "KOPYA · DAHA ÖNCE BASILDI, HAZIRLANDIYSA YENİDEN HAZIRLAMAYIN";
    internal const string KitchenReprintTitle = "TEKRAR";
    internal const string KitchenReprintLegacyLine = "TEKRAR · YALNIZ YENİ YAZANLARI HAZIRLAYIN";
    internal const string ManualKitchenPapersKeyPrefix = "hybrid_edge_manual_kitchen_papers_v1:";
    private int _noReceiptPrinterLogged;
    internal const string ReceiptNotPrintedOutcome = "receipt_not_printed";
    private const string ReceiptNoticeOperationPrefix = "receipt:";
    private const int MaximumReceiptNoticeTextLength = 64;
    private const string AutoReceiptMarkerPrefix = "local_manual_print_auto_receipt_v1:";
    private const string StagedCashierKey = "_cashierUserId";

    /// <summary>
    /// Lists the installed printers after the virtual-printer filter. A printer's default flag
    /// comes from the first route whose targetPrinterName equals its name exactly; with no such
    /// route, or no flag on it, the flag is whether it is the system default printer. The type is
    /// null when no route matches.
    /// </summary>
    internal async Task<IReadOnlyList<LocalManualPrintTarget>> TargetsAsync(LocalNodeDeviceLeaseValidationResult lease, CancellationToken ct)
    {
        var routing = await RoutingAsync(lease, ct);
        var installed = Installed();
        // A fresh PrinterSettings reports the system default printer's name.
        var systemDefault = new PrinterSettings().PrinterName;
        return installed.Select(name =>
        {
            var route = Routes(routing).FirstOrDefault(r => Text(r, "targetPrinterName") == name);
            return new LocalManualPrintTarget(name, route?["isDefault"]?.GetValue<bool>() ?? name == systemDefault, Text(route, "type"));
        }).ToArray();
    }

    internal async Task<LocalManualPrintResult> PrintAsync(LocalNodeDeviceLeaseValidationResult lease, LocalManualPrintRequest request, CancellationToken ct, string? route = null)
    {
        var dayReport = IsDayReportRequest(request);
        // The operation id must be a non-empty GUID in hyphenated "D" form. A day report must pass
        // IsValidDayReport. Any other request needs a non-empty "D" order sync id, a kind of
        // RECEIPT or KITCHEN, and no day-report payload. A printer name may be at most 512
        // characters.
        if (!Guid.TryParseExact(request.OperationId, "D", out var operationId) || operationId == Guid.Empty ||
            (dayReport
                ? !IsValidDayReport(request)
                : !Guid.TryParseExact(request.OrderSyncId, "D", out var orderId) || orderId == Guid.Empty ||
                    request.Kind is not ("RECEIPT" or "KITCHEN") ||
                    request.DayReport is not null) ||
            request.PrinterName?.Length > 512)
            throw new ArgumentException("manual_print_invalid");
        // The gate is taken before initialization, so the first request in a process runs the
        // submitting-to-uncertain sweep before it sends anything.
        await _gate.WaitAsync(ct);
        try
        {
            await InitializeAsync(ct);
            var scope = Scope(lease);
            // The same operation id with a different hash is refused as a conflict. With the same
            // hash, the request is a repeat: no new jobs are created and only the papers still
            // waiting are sent again.
            var hash = RequestHash(request);
            await using var connection = await database.OpenConnectionAsync(ct);
            await using (var existing = connection.CreateCommand())
            {
                existing.CommandText = "SELECT request_hash FROM local_manual_print_requests WHERE business_id=$b AND node_id=$n AND operation_id=$o";
                existing.Parameters.AddWithValue("$b", scope.Business);
                existing.Parameters.AddWithValue("$n", scope.Node);
                existing.Parameters.AddWithValue("$o", request.OperationId);
                var previous = await existing.ExecuteScalarAsync(ct) as string;
                if (previous is not null && previous != hash)
                    throw new ArgumentException("manual_print_identity_conflict");
                if (request.Close)
                {
                    // Only an operation that already exists can be closed, and it must have passed
                    // the hash check above.
                    if (previous is null) throw new ArgumentException("manual_print_invalid");
                    LogManualPrintRequest(ManualPrintKindLabel(request, null), lease, request, route, null, "close");
                    // A settlement belongs to the submission attempt being cancelled, identified by its exact operation id and never by the order alone.
                    _settlements.TryRemove(request.OperationId, out _);
                    await using var close = connection.CreateCommand();
                    // Every job not yet submitted is cancelled, including uncertain and
                    // not_submitted ones, and its document is emptied, so neither a repeat nor a
                    // resume can send it again. RETURNING lists the affected ids for the lifecycle
                    // events.
                    close.CommandText = "UPDATE local_manual_print_jobs SET state='cancelled',document=X'',error='closed_by_operator' WHERE business_id=$b AND node_id=$n AND operation_id=$o AND state <> 'submitted' RETURNING id";
                    close.Parameters.AddWithValue("$b", scope.Business);
                    close.Parameters.AddWithValue("$n", scope.Node);
                    close.Parameters.AddWithValue("$o", request.OperationId);
                    var cancelled = new List<long>();
                    // The ids are collected and the reader disposed before PublishLifecycleAsync
                    // uses the same connection.
                    await using (var rows = await close.ExecuteReaderAsync(ct))
                        while (await rows.ReadAsync(ct)) cancelled.Add(rows.GetInt64(0));
                    foreach (var job in cancelled)
                        await PublishLifecycleAsync(connection, job, "cancelled");
                    // Because at least one job is now cancelled, ResultAsync reports "cancelled"
                    // unless every job had already been submitted.
                    return await ResultAsync(scope.Business, scope.Node, request.OperationId);
                }
                if (previous is null)
                {
                    string? kitchenPapersJson = null;
                    List<(string Printer, byte[] Document)> plan;
                    if (dayReport)
                    {
                        LogManualPrintRequest(ManualPrintKindLabel(request, null), lease, request, route, null, "new");
                        plan = await PrepareDayReportAsync(lease, request, ct);
                    }
                    else
                    {
                        // An order that cannot be read fails the request before any row is stored,
                        // so the same operation id can be tried again as new.
                        var read = await orders.ReadAsync(scope.Business, scope.Node, request.OrderSyncId, cancellationToken: ct);
                        if (!read.IsAvailable || read.Current is null) throw new InvalidOperationException("manual_print_order_unavailable");
                        KitchenPaperTitle? kitchenTitle = null;
                        IReadOnlyList<long> settles = Array.Empty<long>();
                        string? kitchenPapers = null;
                        // Stays "failed" if routing or PrepareAsync throws, so the finally block
                        // still logs a failed attempt.
                        var outcome = "failed";
                        // The order number used in logs and audit is taken from the daily number
                        // first, then the local order number, then the display identity.
                        var orderNumber = read.Daily?.Number ?? read.LocalOrderNumber ?? read.DisplayIdentity?.OrderNumber;
                        try
                        {
                            var routing = await RoutingAsync(lease, ct);
                            // Only kitchen requests pass the callback. It records the copy title,
                            // the job ids the copy settles and the serialised per-printer paper
                            // decision that PrepareAsync reaches.
                            plan = await PrepareAsync(lease, request, read, routing, ct, kitchenDecided: request.Kind == "KITCHEN"
                                ? delegate(KitchenPaperTitle title, IReadOnlyList<long> jobs, string papers)
                                {
                                    kitchenTitle = title;
                                    settles = jobs;
                                    kitchenPapers = papers;
                                }
                                : null);
                            // A refused request is logged before it is refused.
                            if (RefusesUnconfirmedKitchenCopy(request, kitchenTitle is { } decided ? decided != KitchenPaperTitle.None : null))
                            {
                                outcome = "refused-unconfirmed";
                                throw new LocalManualPrintKitchenCopyNotConfirmedException(
                                    LocalManualPrintKitchenCopyNotConfirmedException.ReasonFor(kitchenTitle!.Value));
                            }
                            outcome = "new";
                        }
                        finally
                        {
                            LogManualPrintRequest(ManualPrintKindLabel(request, kitchenTitle), lease, request, route, orderNumber, outcome);
                        }
                        // Audit facts are stored per printer before the rows are written.
                        // SubmitAsync consumes them when each paper is spooled.
                        foreach (var item in plan)
                            _spoolAudit[(request.OperationId, item.Printer)] = new ManualSpoolAudit(ManualPrintKindLabel(request, kitchenTitle), orderNumber, request.OrderSyncId, PrintJobService.RenderFactsOf(item.Document), lease.DeviceId, lease.UserId);
                        if (settles.Count > 0)
                            _settlements[request.OperationId] = new KitchenSettlement(request.OrderSyncId, settles);
                        kitchenPapersJson = kitchenPapers;
                    }
                    // An empty plan throws before the transaction starts, so no request row exists
                    // and the operation id stays unused.
                    if (plan.Count == 0) throw new InvalidOperationException("manual_print_no_items");
                    // The request row, all job rows and the kitchen paper decision commit
                    // together. A failure leaves none of them, so a retry counts as new; after
                    // commit, all jobs are queued and ResumeAsync can find them.
                    await using var transaction = connection.BeginTransaction();
                    await using (var create = connection.CreateCommand())
                    {
                        create.Transaction = transaction;
                        create.CommandText = "INSERT INTO local_manual_print_requests(business_id,node_id,operation_id,request_hash,order_sync_id,kind,created_at) VALUES($b,$n,$o,$h,$s,$k,$t)";
                        create.Parameters.AddWithValue("$b", scope.Business);
                        create.Parameters.AddWithValue("$n", scope.Node);
                        create.Parameters.AddWithValue("$o", request.OperationId);
                        create.Parameters.AddWithValue("$h", hash);
                        create.Parameters.AddWithValue("$s", request.OrderSyncId);
                        create.Parameters.AddWithValue("$k", request.Kind);
                        // Round-trip UTC text, so stored times sort as text in time order;
                        // BlankStoredDocumentsSql compares against it.
                        create.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToString("O"));
                        await create.ExecuteNonQueryAsync(ct);
                        foreach (var item in plan)
                        {
                            await using var add = connection.CreateCommand();
                            add.Transaction = transaction;
                            // Every job starts queued with its rendered bytes. Ids follow plan
                            // order, and SubmitAsync sends jobs in id order.
                            add.CommandText = "INSERT INTO local_manual_print_jobs(business_id,node_id,operation_id,printer_name,document,state) VALUES($b,$n,$o,$p,$d,'queued')";
                            add.Parameters.AddWithValue("$b", scope.Business);
                            add.Parameters.AddWithValue("$n", scope.Node);
                            add.Parameters.AddWithValue("$o", request.OperationId);
                            add.Parameters.AddWithValue("$p", item.Printer);
                            add.Parameters.AddWithValue("$d", item.Document);
                            await add.ExecuteNonQueryAsync(ct);
                        }
                        // The per-kitchen-printer decision is durable before the first paper is submitted: a re-press must reproduce it.
                        if (kitchenPapersJson is not null)
                            await RecordManualKitchenPapersAsync(connection, transaction, scope.Business, scope.Node, request.OperationId, kitchenPapersJson, ct);
                        await transaction.CommitAsync(ct);
                    }
                }
                else
                    LogManualPrintRequest(ManualPrintKindLabel(request, null), lease, request, route, null, "repeat");
                // On a repeat this sends only jobs that are still queued, render_pending or
                // not_submitted with a document. A paper already submitted, or one that may have
                // printed, is never sent twice.
                await SubmitAsync(scope.Business, scope.Node, request.OperationId);
                await SettleCoveredKitchenJobsAsync(scope.Business, scope.Node, request.OperationId);
                return await ResultAsync(scope.Business, scope.Node, request.OperationId);
            }
        }
        finally { _gate.Release(); }
    }

    internal async Task ResumeAsync()
    {
        // Runs without a cancellation token, and any failure is logged instead of thrown, so a
        // recovery problem cannot stop the caller.
        await _gate.WaitAsync();
        try
        {
            await InitializeAsync(CancellationToken.None);
            var config = configuration.GetConfiguration();
            // A missing or non-positive business id means nothing is configured to resume; the
            // finally block still releases the gate.
            if (config.BusinessId is not { } business || business <= 0) return;
            await using var connection = await database.OpenConnectionAsync(CancellationToken.None);
            await using var read = connection.CreateCommand();
            // Only operations with a queued or render_pending job are picked here. SubmitAsync for
            // such an operation also retries its not_submitted papers.
            read.CommandText = "SELECT DISTINCT node_id,operation_id FROM local_manual_print_jobs WHERE business_id=$b AND node_id=$n AND state IN ('queued','render_pending')";
            read.Parameters.AddWithValue("$b", config.BusinessId.Value);
            read.Parameters.AddWithValue("$n", config.LocalNode.NodeId);
            var pending = new List<(string Node, string Operation)>();
            await using (var rows = await read.ExecuteReaderAsync())
                while (await rows.ReadAsync()) pending.Add((rows.GetString(0), rows.GetString(1)));
            // Operations are resumed one after another, and each is sent in job id order.
            foreach (var job in pending) await SubmitAsync(config.BusinessId.Value, job.Node, job.Operation);
            await BlankStoredDocumentsQuietlyAsync(config.BusinessId.Value, config.LocalNode.NodeId);
        }
        catch (Exception ex) { logger.LogError(ex, "Local manual print recovery failed"); }
        finally { _gate.Release(); }
    }

    private async Task InitializeAsync(CancellationToken ct)
    {
        // A lock-free fast path after the first success. The second check inside the gate stops
        // two racing callers from both running the sweep.
        if (_initialized) return;
        await _initializationGate.WaitAsync(ct);
        try
        {
            if (_initialized) return;
            await using var connection = await database.OpenConnectionAsync(ct);
            await LocalManualPrintSchema.EnsureAsync(connection, ct);
            await using var command = connection.CreateCommand();
            // A socket whose acknowledgement was lost may or may not have printed. It is never replayed automatically.
            command.CommandText = """
UPDATE local_manual_print_jobs SET state='uncertain',error='restart_during_submission',document=X''
    WHERE state='submitting';
""";
            await command.ExecuteNonQueryAsync(ct);
            _initialized = true;
        }
        finally { _initializationGate.Release(); }
    }

    private async Task SetStateAsync(long id, string state, int? spool, string? error)
    {
        // Each update opens its own connection and ignores cancellation, so a state change is not
        // abandoned partway through a submission.
        await using var connection = await database.OpenConnectionAsync(CancellationToken.None);
        await using var command = connection.CreateCommand();
        command.CommandText = SetStateSql;
        command.Parameters.AddWithValue("$s", state);
        // A null spool id or error is stored as SQL NULL. Otherwise the clear of the spool and
        // error columns on the submitting step would fail.
        command.Parameters.AddWithValue("$j", (object?)spool ?? DBNull.Value);
        command.Parameters.AddWithValue("$e", error ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
        await PublishLifecycleAsync(connection, id, state);
    }
    private async Task<LocalManualPrintResult> ResultAsync(int business, string node, string operation)
    {
        await using var connection = await database.OpenConnectionAsync(CancellationToken.None);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT state FROM local_manual_print_jobs WHERE business_id=$b AND node_id=$n AND operation_id=$o";
        command.Parameters.AddWithValue("$b", business);
        command.Parameters.AddWithValue("$n", node);
        command.Parameters.AddWithValue("$o", operation);
        var states = new List<string>();
        await using var rows = await command.ExecuteReaderAsync();
        while (await rows.ReadAsync()) states.Add(rows.GetString(0));
        // States are reported in this order of precedence: all submitted, then cancelled, then
        // uncertain, then render_failed, then any job still waiting. For example, [submitted,
        // uncertain] gives "uncertain", [submitted, not_submitted] gives "not_submitted", and no
        // rows gives "not_found". The count is the number of jobs.
        return new LocalManualPrintResult(operation, states.Count == 0 ? "not_found" :
            states.All(state => state == "submitted") ? "submitted" :
            states.Contains("cancelled") ? "cancelled" :
            states.Contains("uncertain") ? "uncertain" :
            states.Contains("render_failed") ? "render_failed" :
            states.Any(state => state is "render_pending" or "queued" or "submitting") ? "queued" : "not_submitted", states.Count);
    }

    internal Task<LocalManualPrintResult> ReadAsync(LocalNodeDeviceLeaseValidationResult lease, string operation)
    {
        // Only reads state: it takes neither the gate nor initialization, and uses the same
        // operation id rule as PrintAsync.
        if (!Guid.TryParseExact(operation, "D", out var operationId) || operationId == Guid.Empty)
            throw new ArgumentException("manual_print_invalid");
        var scope = Scope(lease);
        return ResultAsync(scope.Business, scope.Node, operation);
    }

    private async Task<HybridEdgeLocalDailyOrderNumberV1.DisplayDaily?> DailyForPaperAsync(int businessId, string nodeId, string orderSyncId,
        LocalCurrentOrderReadResult current, JsonObject? boardOrder, CancellationToken ct)
    {
        try
        {
            await using var connection = await database.OpenConnectionAsync(ct);
            // When no stored daily number applies, the callback falls back to the order's display
            // identity or else to the board order JSON.
            return await HybridEdgeLocalDailyOrderNumberV1.ResolveForPaperAsync(connection, businessId, nodeId, orderSyncId,
                () => current.DisplayIdentity?.Daily ?? HybridEdgeLocalDailyOrderNumberV1.FromJson(boardOrder), ct, false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "The daily order number of a manual ticket could not be read; it prints the Kayit No.");
            return null;
        }
    }

    /// <summary>
    /// Drops virtual printers: a name containing OneNote, PDF or XPS in any case, or one exactly
    /// equal to Fax. "Microsoft Print to PDF" is dropped, but "Fax Server" is kept.
    /// </summary>
    private static string[] Installed() => PrinterSettings.InstalledPrinters.Cast<string>()
        .Where(name => !name.Contains("OneNote", StringComparison.OrdinalIgnoreCase) &&
            !name.Contains("PDF", StringComparison.OrdinalIgnoreCase) &&
            !name.Contains("XPS", StringComparison.OrdinalIgnoreCase) &&
            !name.Equals("Fax", StringComparison.OrdinalIgnoreCase))
        .ToArray();

    private static IEnumerable<JsonObject> Objects(JsonObject? root, string key) =>
        (root?[key] as JsonArray)?.OfType<JsonObject>() ?? Array.Empty<JsonObject>();

    /// <summary>Refunded lines are gone from every paper; cancelled ones still show, marked.</summary>
    private static bool IsActive(string? status) => !string.Equals(status, "Refunded", StringComparison.Ordinal);

    /// <summary>A JSON integer id, or null when absent or not an integer.</summary>
    private static int? Nullable(JsonObject? root, string key)
        => root?[key] is JsonValue value && value.TryGetValue(out int number) ? number : null;

    /// <summary>
    /// Like Nullable, but accepts any integer that fits in 64 bits.
    /// </summary>
    private static long? NullableLong(JsonObject? root, string key)
        => root?[key] is JsonValue value && value.TryGetValue(out long number) ? number : null;

    /// <summary>
    /// A day report as one receipt paper: the named printer, else the default or only receipt
    /// route, else the only installed printer.
    /// </summary>
    private async Task<List<(string Printer, byte[] Document)>> PrepareDayReportAsync(
        LocalNodeDeviceLeaseValidationResult lease, LocalManualPrintRequest request, CancellationToken ct)
    {
        // Validation has already required a day-report payload, so this guards direct calls.
        var report = request.DayReport ?? throw new ArgumentException("manual_print_invalid");
        var routes = Routes(await RoutingAsync(lease, ct)).Where(r => Text(r, "type") == "RECEIPT").ToArray();
        var installed = Installed();
        // The route is the first receipt route flagged default, else the only receipt route. With
        // two receipt routes and neither flagged default, none is chosen.
        var route = routes.FirstOrDefault(r => r["isDefault"]?.GetValue<bool>() ?? false) ?? (routes.Length == 1 ? routes[0] : null);
        // Precedence is the named printer, then the route target, then the only installed printer.
        // With no name, no chosen route and two installed printers, the operator is asked to
        // select a printer.
        var printer = request.PrinterName ?? Text(route, "targetPrinterName") ?? (installed.Length == 1 ? installed[0] : null);
        if (printer == null) throw new InvalidOperationException("manual_print_select_printer");
        // The printer must be installed and survive the virtual-printer filter, compared
        // case-insensitively, so a route pointing at a removed printer fails here.
        if (!installed.Contains(printer, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("manual_print_printer_unavailable");
        // Uses the template of a receipt route whose printerName matches the chosen printer, else
        // the chosen route's template, else none.
        var template = routes.FirstOrDefault(r => Text(r, "printerName")?.Equals(printer, StringComparison.OrdinalIgnoreCase) == true)
                       ?? route;
        var payload = new JsonObject
        {
            ["report"] = new JsonObject
            {
                ["header"] = configuration.GetConfiguration().BusinessName,
                ["title"] = report.Title,
                ["subtitle"] = ToJsonLines(report.Subtitle),
                ["sections"] = new JsonArray(report.Sections.Select(section => (JsonNode)new JsonObject
                {
                    ["title"] = section.Title,
                    ["rows"] = new JsonArray(section.Rows.Select(row => (JsonNode)new JsonObject
                    {
                        ["label"] = row.Label, ["value"] = row.Value, ["strong"] = row.Strong
                    }).ToArray()),
                    ["notes"] = ToJsonLines(section.Notes)
                }).ToArray()),
                ["footer"] = ToJsonLines(report.Footer)
            },
            ["template"] = template?["template"]?.DeepClone()
        };
        var document = renderer.RenderManualDocument(DayReportKind, payload.ToJsonString());
        // A document that is empty or larger than 4 MiB (4,194,304 bytes) counts as a failed
        // render.
        if (document.Length is < 1 or > 1024 * 1024 * 4) throw new InvalidOperationException("manual_print_render_failed");
        return [(printer, document)];
    }

    /// <summary>
    /// Sends an operation's papers that still hold a document, in order: a render_pending paper is
    /// rendered first. A paper the spooler took is submitted, one it refused not_submitted and one
    /// it may have taken uncertain. The printers that took a paper get their waiting automatic
    /// receipts retried.
    /// </summary>
    private async Task SubmitAsync(int business, string node, string operation)
    {
        var jobs = new List<(long Id, string Printer, byte[] Document, string State, string Kind)>();
        // All pending jobs are read and the connection is closed before printing, so no database
        // connection stays open during slow transport calls.
        await using (var connection = await database.OpenConnectionAsync(CancellationToken.None))
        {
            await using var read = connection.CreateCommand();
            // The join supplies the request kind used to render staged papers and to label spool
            // jobs. Jobs whose document has been emptied are never selected.
            read.CommandText = """
SELECT j.id,j.printer_name,j.document,j.state,r.kind FROM local_manual_print_jobs j
JOIN local_manual_print_requests r ON r.business_id=j.business_id AND r.node_id=j.node_id AND r.operation_id=j.operation_id
WHERE j.business_id=$b AND j.node_id=$n AND j.operation_id=$o AND j.state IN ('queued','render_pending','not_submitted')
  AND length(j.document) > 0 ORDER BY j.id
""";
            read.Parameters.AddWithValue("$b", business);
            read.Parameters.AddWithValue("$n", node);
            read.Parameters.AddWithValue("$o", operation);
            await using var rows = await read.ExecuteReaderAsync();
            while (await rows.ReadAsync())
                jobs.Add((rows.GetInt64(0), rows.GetString(1), (byte[])rows.GetValue(2), rows.GetString(3), rows.GetString(4)));
        }

        var worked = new List<string>();
        foreach (var job in jobs)
        {
            var document = job.Document;
            if (job.State == "render_pending")
            {
                try
                {
                    // A render_pending job stores staged JSON rather than printer bytes. The JSON
                    // is completed and rendered only now, at send time.
                    var payload = await CompleteStagedReceiptAsync(business, node, Encoding.UTF8.GetString(job.Document));
                    // A refund stages both papers; its kitchen paper is the cancellation slip.
                    var kind = job.Kind == "REFUND"
                        ? JsonNode.Parse(payload)?["isCancellation"]?.GetValue<bool>() == true ? "KITCHEN" : "RECEIPT"
                        : job.Kind;
                    document = renderer.RenderManualDocument(kind, payload);
                    if (document.Length is < 1 or > 1024 * 1024 * 4) throw new InvalidOperationException("manual_print_render_failed");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning(ex, "A staged paper could not be rendered. OperationId={OperationId}, JobId={JobId}", operation, job.Id);
                    // A failed render marks the job render_failed, which empties its document, and
                    // moves on to the next job without sending anything for it.
                    await SetStateAsync(job.Id, "render_failed", null, "manual_print_render_failed");
                    continue;
                }
            }

            // Submitting is written before the transport call. If the process dies during the
            // call, the next start turns this job uncertain instead of sending it again.
            await SetStateAsync(job.Id, "submitting", null, null);
            string state;
            int? spool = null;
            string? error = null;
            try
            {
                // PrintRaw runs on the thread pool so the asynchronous flow is not blocked. The
                // job name is the kind followed by the operation id.
                var receipt = await Task.Run(() => transport.PrintRaw(job.Printer, document, $"{job.Kind} {operation}"));
                (state, spool) = ("submitted", receipt.SpoolJobId);
                worked.Add(job.Printer);
            }
            catch (RawPrintNotSubmittedException ex)
            {
                (state, error) = ("not_submitted", ex.ReasonCode);
            }
            catch (RawPrintAckUncertainException ex)
            {
                (state, error) = ("uncertain", ex.ReasonCode);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // An unclassified failure might still have reached the spooler, so it is treated
                // as uncertain and never resent automatically.
                logger.LogError(ex, "Unclassified local print transport failure. OperationId={OperationId}, JobId={JobId}", operation, job.Id);
                (state, error) = ("uncertain", "unclassified_transport_failure");
            }

            await SetStateAsync(job.Id, state, spool, error);
            // The audit entry is removed whether the paper printed or not. Without one, the log
            // falls back to the job's stored kind.
            var audit = _spoolAudit.TryRemove((operation, job.Printer), out var found) ? found : null;
            logger.LogInformation("Manual print spooled. Kind={Kind}, OrderNumber={OrderNumber}, OrderSyncId={OrderSyncId}, DeviceId={DeviceId}, UserId={UserId}, JobId={JobId}, State={State}, SpoolJobId={SpoolJobId}, Error={Error}",
                audit?.Kind ?? job.Kind, audit?.OrderNumber, audit?.OrderSyncId, audit?.DeviceId, audit?.UserId, job.Id, state, spool, error);
        }

        // Printers are passed once each, ignoring case, and only printers that accepted a paper in
        // this call are included.
        await RetryAutoReceiptsAfterSuccessAsync(business, node, operation, worked.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// Judges each paper line against the order's kitchen history. A line printed by its creating
    /// ticket is Printed; one whose ticket never reached a printer is NeverPrinted and names that
    /// job; a quantity raised after printing counts its printed raises; a line with no ticket is
    /// NeverPrinted only when its operation is known not printed, or this Bridge owns kitchen
    /// printing; anything else is Unknown. Earlier manual papers then speak, and the jobs this copy
    /// fully covers are settled.
    /// </summary>
    private static KitchenCopyDecision DecideKitchenCopy(
        IReadOnlyList<LocalCurrentOrderItemFact> lines, KitchenOrderHistory history, bool ownsKitchenPrinting,
        Func<LocalCurrentOrderItemFact, string> paperOf)
    {
        // Verdicts are keyed by line instance, so two lines with equal values still get separate
        // verdicts.
        var verdicts = new Dictionary<LocalCurrentOrderItemFact, KitchenLineVerdict>(ReferenceEqualityComparer.Instance);
        if (!history.Known)
        {
            // Without known history, every line is Unknown, the order is treated as having had a
            // ticket, and nothing is settled.
            foreach (var line in lines) verdicts[line] = new KitchenLineVerdict(KitchenLineHistory.Unknown, null, null);
            return new KitchenCopyDecision(verdicts, true, Array.Empty<long>());
        }

        var created = new List<TicketEntry>();
        var raises = new Dictionary<string, List<(KitchenTicketRow Row, decimal Quantity)>>(StringComparer.OrdinalIgnoreCase);
        var raiseRowLines = new Dictionary<long, List<string>>();
        var entriesPerJob = new Dictionary<long, int>();
        foreach (var row in history.Rows)
        {
            JsonArray? items;
            // A payload that cannot be parsed counts as a ticket with no items.
            try { items = JsonNode.Parse(row.PayloadJson)?["items"] as JsonArray; }
            catch (JsonException) { items = null; }
            foreach (var item in items?.OfType<JsonObject>() ?? [])
            {
                // A quantity that is missing or not a number counts as zero.
                var quantity = item["qty"] is JsonValue qty && qty.TryGetValue<decimal>(out var value) ? value : 0m;
                if (LineCreatingCommands.Contains(row.CommandType))
                {
                    // A created item without a key is skipped and is not counted toward its job's
                    // entry total, so it cannot block that job from being settled.
                    if (PrintedItemKey(item) is not { } key) continue;
                    created.Add(new TicketEntry(row, key, string.Empty, PrintedLooseKey(item), quantity));
                    entriesPerJob[row.LocalJobId] = entriesPerJob.GetValueOrDefault(row.LocalJobId) + 1;
                }
                else if (row.CommandType == "order.item-quantity-updated" && quantity > 0 &&
                         lines.FirstOrDefault(line => LineLooseKeys(line).Contains(PrintedLooseKey(item))) is { } raised)
                {
                    if (!raises.TryGetValue(raised.OrderItemStableSyncId, out var list))
                        raises[raised.OrderItemStableSyncId] = list = [];
                    list.Add((row, quantity));
                    if (!raiseRowLines.TryGetValue(row.LocalJobId, out var rowLines))
                        raiseRowLines[row.LocalJobId] = rowLines = [];
                    rowLines.Add(raised.OrderItemStableSyncId);
                }
            }
        }

        // Counts, per never-submitted job, how many of this copy's lines matched that job's
        // entries.
        var neverConsumed = new Dictionary<long, int>();
        foreach (var line in lines)
        {
            var verdict = LineVerdict(line);
            if (verdict.NeverSubmittedJobId is { } job) neverConsumed[job] = neverConsumed.GetValueOrDefault(job) + 1;
            verdicts[line] = ApplyEarlierManualPapers(line, verdict, history.Copies);
        }

        var settles = SettleStuckRaises(lines, verdicts, raises, raiseRowLines, paperOf, neverConsumed);
        // A never-submitted ticket is settled only when every one of its lines is on this copy.
        settles.AddRange(neverConsumed.Where(pair => pair.Value > 0 && pair.Value == entriesPerJob.GetValueOrDefault(pair.Key))
            .Select(pair => pair.Key));
        // The order counts as having had a ticket if any history row, retired print operation or
        // earlier copy with job states exists.
        var orderHadTicket = history.Rows.Count > 0 || history.RetiredPrintOperations.Count > 0 ||
                             history.Copies.Any(copy => copy.JobStates.Count > 0);
        return new KitchenCopyDecision(verdicts, orderHadTicket, settles.Distinct().ToList());

        KitchenLineVerdict LineVerdict(LocalCurrentOrderItemFact line)
        {
            var keys = LineKeys(line);
            // Each entry is consumed by at most one line, in the order the lines are listed, so
            // the second of two identical lines cannot reuse the first line's ticket.
            if (created.FirstOrDefault(entry => !entry.Consumed && keys.Contains(entry.Key)) is { } exact)
            {
                exact.Consumed = true;
                return PrintedKitchenStates.Contains(exact.Row.State)
                    ? new KitchenLineVerdict(KitchenLineHistory.Printed, null, null)
                    : NeverSubmitted(exact.Row)
                        ? new KitchenLineVerdict(KitchenLineHistory.NeverPrinted, exact.Row.LocalJobId, null)
                        : new KitchenLineVerdict(KitchenLineHistory.Unknown, null, null);
            }

            var looseKeys = LineLooseKeys(line);
            if (created.FirstOrDefault(entry => !entry.Consumed && entry.LooseKey is { } loose && looseKeys.Contains(loose)) is { } earlier)
            {
                earlier.Consumed = true;
                // Matching only by loose key means the line changed after its ticket printed. The
                // verdict then rests on the quantity that ticket printed and on the raises
                // recorded since.
                if (PrintedKitchenStates.Contains(earlier.Row.State))
                    return RaisedQuantityVerdict(line, earlier.Quantity, raises, ownsKitchenPrinting);
                return NeverSubmitted(earlier.Row)
                    ? new KitchenLineVerdict(KitchenLineHistory.NeverPrinted, earlier.Row.LocalJobId, null)
                    : new KitchenLineVerdict(KitchenLineHistory.Unknown, null, null);
            }

            // No ticket holds the line: its creating operation, found by its creation millisecond,
            // tells what became of it.
            var operation = line.CreatedAtUtc is { } createdAt
                ? history.Ops.FirstOrDefault(op => LineCreatingCommands.Contains(op.CommandType) &&
                                                    op.CreatedAtUtc is { } at && KitchenMillisecond(at) == KitchenMillisecond(createdAt))
                : null;
            if (operation is not null && history.RetiredPrintOperations.Contains(operation.OperationId))
                return new KitchenLineVerdict(KitchenLineHistory.Printed, null, null);
            // && binds tighter than ||, so ownsKitchenPrinting alone makes the line NeverPrinted
            // even when no creating operation was found.
            return operation is not null && history.NotPrintedOperations?.Contains(operation.OperationId) == true || ownsKitchenPrinting
                ? new KitchenLineVerdict(KitchenLineHistory.NeverPrinted, null, null)
                : new KitchenLineVerdict(KitchenLineHistory.Unknown, null, null);
        }
    }
}

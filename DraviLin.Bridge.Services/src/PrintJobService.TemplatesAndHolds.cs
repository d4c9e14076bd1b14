/*
 * Validates cloud lineage fields on incoming print-job JSON, reads template settings that may be
 * spelled in camelCase or PascalCase, and renders day-report payloads into raster bytes. It also
 * keeps a map of jobs held until their local print finishes: HoldUntilLocalTerminal adds or
 * refreshes entries, ReleaseLocalTerminalHold removes them, and RetryLocalTerminalHoldsAsync
 * re-runs or expires them while holding _pullLock. Reconciliation with the cloud follows one of
 * two paths. If the job's lineage receipt matches a stored local job, the exact-lineage path runs;
 * otherwise the source-operation plan path runs. Each path returns a hook outcome built from the
 * local store and the cloud reconciler. Dispose stops polling and then disposes the three locks
 * once.
 */
using System.Buffers.Binary;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.Json;
using System.Threading;
using DraviLin.Bridge.Utils;
using DraviLin.Bridge.EscPos;
using DraviLin.Shared.Printing.Tickets;

namespace DraviLin.Bridge.Services;

public partial class PrintJobService : IDisposable
{
    /// <summary>
    /// Reads five lineage fields, each under a camelCase or PascalCase name, and checks them all
    /// against the configuration before writing any of them to job, so a false return leaves job
    /// unchanged.
    /// </summary>
    private static bool TryApplyExactCloudLineage(
        JsonElement jobElement,
        Configuration configuration,
        PrintJob job)
    {
        var lineageReceiptId = GetRequiredJsonString(
            jobElement,
            "lineageReceiptId",
            "LineageReceiptId");
        var bridgeDeviceId = GetRequiredJsonString(
            jobElement,
            "bridgeDeviceId",
            "BridgeDeviceId");
        var nodeId = GetRequiredJsonString(jobElement, "nodeId", "NodeId");
        var sourceOperationId = GetRequiredJsonString(
            jobElement,
            "sourceOperationId",
            "SourceOperationId");
        var payloadBusinessId = GetRequiredJsonInt(
            jobElement,
            "businessId",
            "BusinessId");
        // Only the configured node id is trimmed; the payload node id is compared ordinally as
        // given, so a payload value of " n1" fails against a configured "n1 ".
        var expectedNodeId = configuration.LocalNode?.NodeId?.Trim();

        // Both GUIDs must use the hyphenated "D" form and be non-empty. The configured business id
        // must be positive, and the configured device id must be present, non-empty and equal to
        // the payload's. The source operation id must be 1 to MaximumManualDispositionReasonLength
        // characters with no leading or trailing whitespace. A missing payload business id is
        // null, and null compared with the configured value counts as unequal, so it fails here.
        if (!Guid.TryParseExact(lineageReceiptId, "D", out var receiptId) ||
            receiptId == Guid.Empty ||
            !Guid.TryParseExact(bridgeDeviceId, "D", out var deviceId) ||
            deviceId == Guid.Empty ||
            configuration.BusinessId is not > 0 ||
            configuration.DeviceId is not { } configuredDeviceId ||
            configuredDeviceId == Guid.Empty ||
            payloadBusinessId != configuration.BusinessId.Value ||
            deviceId != configuredDeviceId ||
            string.IsNullOrWhiteSpace(expectedNodeId) ||
            !string.Equals(nodeId, expectedNodeId, StringComparison.Ordinal) ||
            sourceOperationId is null ||
            sourceOperationId.Length is < 1 or > MaximumManualDispositionReasonLength ||
            !string.Equals(
                sourceOperationId,
                sourceOperationId.Trim(),
                StringComparison.Ordinal))
        {
            return false;
        }

        // Reaching this point means the null payload business id has already failed the comparison
        // above, so .Value holds a number.
        job.LineageReceiptId = receiptId;
        job.BusinessId = payloadBusinessId.Value;
        job.BridgeDeviceId = deviceId;
        job.NodeId = nodeId;
        job.SourceOperationId = sourceOperationId;
        return true;
    }

    /// <summary>
    /// Returns the value of the first listed name whose JSON value is a string. A name that is
    /// present with another kind, such as a number or null, is skipped and the next name is tried.
    /// Returns null when none match.
    /// </summary>
    private static string? GetRequiredJsonString(
        JsonElement element,
        params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (element.TryGetProperty(propertyName, out var value) &&
                value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first listed name whose value is a number that fits Int32. For example,
    /// 3000000000 or 1.5 is skipped and the next spelling is tried.
    /// </summary>
    private static int? GetRequiredJsonInt(
        JsonElement element,
        params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (element.TryGetProperty(propertyName, out var value) &&
                value.ValueKind == JsonValueKind.Number &&
                value.TryGetInt32(out var result))
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// A non-object template gives a default PrintTemplate. A missing or null count becomes 1, and
    /// any count is capped at MaxCopyCount. Values under the cap, including 0, are kept as given.
    /// </summary>
    private PrintTemplate ParsePrintTemplate(JsonElement templateEl)
    {
        if (templateEl.ValueKind != JsonValueKind.Object)
        { return new PrintTemplate(); }

        var dineIn = GetJsonProperty<int?>(templateEl, "copiesDineIn", "CopiesDineIn");
        var pickup = GetJsonProperty<int?>(templateEl, "copiesPickup", "CopiesPickup");
        var delivery = GetJsonProperty<int?>(templateEl, "copiesDelivery", "CopiesDelivery");

        return new PrintTemplate
        {
            CopiesDineIn = Math.Min(dineIn ?? 1, MaxCopyCount),
            CopiesPickup = Math.Min(pickup ?? 1, MaxCopyCount),
            CopiesDelivery = Math.Min(delivery ?? 1, MaxCopyCount)
        };
    }

    /// <summary>
    /// Only string, long, long?, int and int? are handled; any other T finds no branch and ends
    /// with default. The first name that exists decides the result, even when its conversion yields
    /// default. For example, "copiesDineIn": null gives null without looking at "CopiesDineIn".
    /// </summary>
    private T? GetJsonProperty<T>(JsonElement element, params string[] propertyNames)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return default;
        }

        foreach (var propertyName in propertyNames)
        {
            if (element.TryGetProperty(propertyName, out var property))
            {
                try
                {
                    if (typeof(T) == typeof(string))
                    { return (T)(object)(property.GetString() ?? string.Empty); }
                    if (typeof(T) == typeof(long))
                    { return (T)(object)property.GetInt64(); }
                    // A JSON null, or a number that does not fit Int64, returns null for long?.
                    if (typeof(T) == typeof(long?))
                    { return property.ValueKind != JsonValueKind.Null && property.TryGetInt64(out var value64) ? (T)(object)value64 : default; }
                    if (typeof(T) == typeof(int))
                    { return property.TryGetInt32(out var value32) ? (T)(object)value32 : default; }
                    if (typeof(T) == typeof(int?))
                    { return property.ValueKind != JsonValueKind.Null && property.TryGetInt32(out var valueNullableInt32) ? (T)(object)valueNullableInt32 : default; }
                }
                catch (Exception ex)
                {
                    // Calling a getter on the wrong value kind throws, for example GetInt64 on a
                    // string. The exception is logged and the loop moves on to the next name.
                    _logger?.LogWarning(ex, "Error getting JSON property {PropertyName}", propertyName);
                }
            }
        }

        return default;
    }


    /// <summary>
    /// Builds the two spellings by changing only the first character, so "HeaderText" is tried as
    /// "headerText" and then "HeaderText". A value that is present but not a string is ignored.
    /// </summary>
    private T? GetTemplateProperty<T>(JsonElement tpl, string propertyName) where T : class
    {
        if (tpl.ValueKind != JsonValueKind.Object || string.IsNullOrEmpty(propertyName))
        { return default; }

        // Try camelCase first
        var camelCaseProperty = char.ToLowerInvariant(propertyName[0]) + propertyName.Substring(1);
        // When the camelCase property exists but is not a string, the PascalCase spelling is still
        // tried.
        if (tpl.TryGetProperty(camelCaseProperty, out var camelCaseProp))
        {
            if (camelCaseProp.ValueKind == JsonValueKind.String)
            {
                return camelCaseProp.GetString() as T;
            }
        }

        // Try PascalCase as fallback
        var pascalCaseProperty = char.ToUpperInvariant(propertyName[0]) + propertyName.Substring(1);
        if (tpl.TryGetProperty(pascalCaseProperty, out var pascalCaseProp))
        {
            if (pascalCaseProp.ValueKind == JsonValueKind.String)
            {
                return pascalCaseProp.GetString() as T;
            }
        }

        return default;
    }

    /// <summary>
    /// Accepts a JSON integer or a string that int.TryParse reads, so "58" and 58 both give 58. A
    /// value such as 58.5 fails both checks and falls through to the other spelling, then to
    /// defaultValue.
    /// </summary>
    private int GetTemplateIntProperty(JsonElement tpl, string propertyName, int defaultValue = 0)
    {
        if (tpl.ValueKind != JsonValueKind.Object || string.IsNullOrEmpty(propertyName))
        { return defaultValue; }

        // Try camelCase first
        var camelCaseProperty = char.ToLowerInvariant(propertyName[0]) + propertyName.Substring(1);
        if (tpl.TryGetProperty(camelCaseProperty, out var camelCaseProp))
        {
            if (camelCaseProp.ValueKind == JsonValueKind.Number && camelCaseProp.TryGetInt32(out var intValue))
            {
                return intValue;
            }
            if (camelCaseProp.ValueKind == JsonValueKind.String && int.TryParse(camelCaseProp.GetString(), out var stringIntValue))
            {
                return stringIntValue;
            }
        }

        // Try PascalCase as fallback
        var pascalCaseProperty = char.ToUpperInvariant(propertyName[0]) + propertyName.Substring(1);
        if (tpl.TryGetProperty(pascalCaseProperty, out var pascalCaseProp))
        {
            if (pascalCaseProp.ValueKind == JsonValueKind.Number && pascalCaseProp.TryGetInt32(out var intValue))
            {
                return intValue;
            }
            if (pascalCaseProp.ValueKind == JsonValueKind.String && int.TryParse(pascalCaseProp.GetString(), out var stringIntValue))
            {
                return stringIntValue;
            }
        }

        return defaultValue;
    }

    /// <summary>
    /// Accepts JSON true or false, or a string that bool.TryParse reads without regard to case,
    /// such as "True". Values such as 1 or "yes" fall through to defaultValue.
    /// </summary>
    private bool GetTemplateBoolProperty(JsonElement tpl, string propertyName, bool defaultValue = false)
    {
        if (tpl.ValueKind != JsonValueKind.Object || string.IsNullOrEmpty(propertyName))
        { return defaultValue; }

        // Try camelCase first
        var camelCaseProperty = char.ToLowerInvariant(propertyName[0]) + propertyName.Substring(1);
        if (tpl.TryGetProperty(camelCaseProperty, out var camelCaseProp))
        {
            if (camelCaseProp.ValueKind == JsonValueKind.True) { return true; }
            if (camelCaseProp.ValueKind == JsonValueKind.False) { return false; }
            if (camelCaseProp.ValueKind == JsonValueKind.String && bool.TryParse(camelCaseProp.GetString(), out var stringBoolValue)) { return stringBoolValue; }
        }

        // Try PascalCase as fallback
        var pascalCaseProperty = char.ToUpperInvariant(propertyName[0]) + propertyName.Substring(1);
        if (tpl.TryGetProperty(pascalCaseProperty, out var pascalCaseProp))
        {
            if (pascalCaseProp.ValueKind == JsonValueKind.True) { return true; }
            if (pascalCaseProp.ValueKind == JsonValueKind.False) { return false; }
            if (pascalCaseProp.ValueKind == JsonValueKind.String && bool.TryParse(pascalCaseProp.GetString(), out var stringBoolValue)) { return stringBoolValue; }
        }

        return defaultValue;
    }

    /// <summary>
    /// Each text field is null when it is missing or not a JSON string.
    /// </summary>
    private (string? HeaderText, string? FooterText, string? FooterText2) ParseTemplateText(JsonElement tpl)
    {
        var headerText = GetTemplateProperty<string>(tpl, "HeaderText");
        var footerText = GetTemplateProperty<string>(tpl, "FooterText");
        var footerText2 = GetTemplateProperty<string>(tpl, "FooterText2");
        return (headerText, footerText, footerText2);
    }

    /// <summary>
    /// The font size defaults to 3. The PascalCase-only "FontScale" is consulted only when FontSize
    /// resolves to 3, so an explicit 3 and a missing size behave the same. For example,
    /// {"FontScale":2} gives 4, {"FontSize":3,"FontScale":2} gives 4, and
    /// {"fontSize":5,"FontScale":2} gives 5.
    /// </summary>
    private (int FontSize, string? FontFamily, bool AllTextBold) ParseFontSettings(JsonElement tpl)
    {
        int fontSize = 3;
        string? fontFamily = null;
        bool allTextBold = false;

        if (tpl.ValueKind == JsonValueKind.Object)
        {
            fontSize = GetTemplateIntProperty(tpl, "FontSize", 3);

            if (fontSize == 3
                && tpl.TryGetProperty("FontScale", out var fontScaleEl)
                && fontScaleEl.ValueKind == JsonValueKind.Number)
            {
                // Any numeric scale other than exactly 2, including 2.5 or a value beyond Int32,
                // maps back to 3.
                fontSize = fontScaleEl.TryGetInt32(out var fontScale) && fontScale == 2 ? 4 : 3;
            }

            fontFamily = GetTemplateProperty<string>(tpl, "FontFamily");
            allTextBold = GetTemplateBoolProperty(tpl, "AllTextBold", false);
        }

        return (fontSize, fontFamily, allTextBold);
    }

    public void Dispose()
    {
        // The _disposed flag makes later calls no-ops, so each lock is disposed only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        StopPolling();
        _pullLock.Dispose();
        _resultReportLock.Dispose();
        _manualDispositionLock.Dispose();
    }

    /// <summary>
    /// Generate raster data from day report payload.
    /// </summary>
    private byte[] GenerateDayReportPrintData(JsonElement payloadEl, bool standardLook = false)
    {
        // A missing or non-object "report" yields an empty byte array.
        if (!payloadEl.TryGetProperty("report", out var reportEl) || reportEl.ValueKind != JsonValueKind.Object)
        {
            return Array.Empty<byte>();
        }

        // Load template settings
        var templateEl = payloadEl.TryGetProperty("template", out var tplEl) ? tplEl : default;
        var (fontSize, fontFamily, allTextBold) = ParseFontSettings(templateEl);

        // The standard look overrides the font family and the bold setting but keeps the
        // template's font size.
        if (standardLook)
        {
            fontFamily = "Arial";
            allTextBold = false;
        }

        int paperWidth = GetTemplateIntProperty(templateEl, "PaperWidth", 58);

        var sections = new List<EscPosBuilder.DayReportSection>();
        // Each section keeps its array order. A missing row label or value becomes an empty
        // string, so a row is never dropped for missing text.
        if (reportEl.TryGetProperty("sections", out var sectionsEl) && sectionsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var s in sectionsEl.EnumerateArray())
            {
                var rows = new List<EscPosBuilder.DayReportRow>();
                if (s.TryGetProperty("rows", out var rowsEl) && rowsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var r in rowsEl.EnumerateArray())
                    {
                        rows.Add(new EscPosBuilder.DayReportRow(
                            GetStringProperty(r, "label") ?? string.Empty,
                            GetStringProperty(r, "value") ?? string.Empty,
                            r.GetSafeBool("strong", false)));
                    }
                }
                sections.Add(new EscPosBuilder.DayReportSection(GetStringProperty(s, "title") ?? string.Empty, rows, ReadDayReportLines(s, "notes")));
            }
        }

        // The header may stay null, while a missing title is replaced by the fixed default title
        // string.
        var document = new EscPosBuilder.DayReportDocument(GetStringProperty(reportEl, "header"), GetStringProperty(reportEl, "title") ?? "GÜN SONU", ReadDayReportLines(reportEl, "subtitle"), sections, ReadDayReportLines(reportEl, "footer"));
        return EscPosBuilder.BuildDayReportRaster(document, paperWidth, fontSize, fontFamily, allTextBold);
    }

    private static IReadOnlyList<string> ReadDayReportLines(JsonElement parent, string name)
    {
        // Keeps only non-empty string entries, in order. For example, ["A", 5, "", "B"] gives
        // ["A", "B"], and a missing or non-array property gives an empty list.
        if (!parent.TryGetProperty(name, out var lines) || lines.ValueKind != JsonValueKind.Array) { return Array.Empty<string>(); }
        return lines.EnumerateArray().Where(line => line.ValueKind == JsonValueKind.String).Select(line => line.GetString()!).Where(line => line.Length > 0).ToArray();
    }

    /// <summary>
    /// Holds are keyed by job id. A repeat hold with the same job instance changes nothing. A
    /// different instance replaces the stored job and restarts DeliveredAtUtc.
    /// </summary>
    private void HoldUntilLocalTerminal(PrintJob job)
    {
        var nowUtc = GetLocalPrintUtcNow();
        if (_localTerminalHolds.TryGetValue(job.Id, out var existing))
        {
            if (!ReferenceEquals(existing.Job, job))
            {
                // The with-copy keeps HeldSinceUtc, so the logged total wait counts from the first
                // hold, while the expiry clock restarts at each redelivery.
                _localTerminalHolds[job.Id] = existing with { Job = job, DeliveredAtUtc = nowUtc };
            }
            return;
        }

        // At capacity the job is logged and not held, so it relies on the cloud delivering it
        // again.
        if (_localTerminalHolds.Count >= MaxLocalTerminalHolds)
        {
            _logger?.LogWarning(
                "Print job {JobId} cannot wait for its local print: {Count} jobs are already waiting. Cloud will deliver it again. LineageReceiptId={LineageReceiptId}",
                job.Id,
                _localTerminalHolds.Count,
                job.LineageReceiptId);
            return;
        }

        _localTerminalHolds[job.Id] = new LocalTerminalHold(job, nowUtc, nowUtc);
        _logger?.LogInformation(
            "Print job {JobId} waits for its local print before reconciling with Cloud. LineageReceiptId={LineageReceiptId}",
            job.Id,
            job.LineageReceiptId);
    }

    private void ReleaseLocalTerminalHold(PrintJob job, string outcome)
    {
        // Only an existing hold is logged; releasing a job that was never held does nothing.
        if (_localTerminalHolds.TryRemove(job.Id, out var hold))
        {
            _logger?.LogInformation(
                "Print job {JobId} left the local print wait after {WaitSeconds:F1} s. Outcome={Outcome}, LineageReceiptId={LineageReceiptId}",
                job.Id,
                (GetLocalPrintUtcNow() - hold.HeldSinceUtc).TotalSeconds,
                outcome,
                job.LineageReceiptId);
        }
    }

    private async Task RetryLocalTerminalHoldsAsync()
    {
        // WaitAsync(0) takes _pullLock only if it is free at once, so this round is skipped rather
        // than waiting behind a pull that is running.
        if (_localTerminalHolds.IsEmpty || !await _pullLock.WaitAsync(0).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            var nowUtc = GetLocalPrintUtcNow();
            // Iterates over a snapshot, so removing expired entries during the loop does not
            // disturb the enumeration.
            foreach (var (jobId, hold) in _localTerminalHolds.ToArray())
            {
                // Expiry is measured from the last delivery. For example, with a 30-minute limit,
                // a job held at minute 0 and redelivered at minute 20 expires after minute 50, and
                // the log reports about 50 minutes.
                if (nowUtc - hold.DeliveredAtUtc > LocalTerminalHoldLimit)
                {
                    _localTerminalHolds.TryRemove(jobId, out _);
                    _logger?.LogWarning(
                        "Print job {JobId} stopped waiting for its local print after {WaitMinutes:F0} minutes; the local print has not finished. LineageReceiptId={LineageReceiptId}",
                        jobId,
                        (nowUtc - hold.HeldSinceUtc).TotalMinutes,
                        hold.Job.LineageReceiptId);
                    continue;
                }

                // Jobs that have not expired are processed again; the hold itself is not removed
                // here.
                await ProcessJobAsync(hold.Job).ConfigureAwait(false);
            }
        }
        finally
        {
            _pullLock.Release();
        }
    }

    internal async Task<HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1>
        TryReconcileLocalOperationBoundAsync(
            PrintJob job,
            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(job);
        cancellationToken.ThrowIfCancellationRequested();
        // Without both the store and the reconciler, every job counts as not local.
        if (_localOperationBoundPrintStore is null ||
            _localOperationBoundCloudReconciler is null)
        {
            return HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.NotLocal;
        }

        // An empty lineage receipt skips the store lookup and goes straight to the
        // source-operation plan path.
        var local = job.LineageReceiptId == Guid.Empty
            ? null
            : await _localOperationBoundPrintStore
                .ReadByLineageAsync(job.LineageReceiptId, cancellationToken)
                .ConfigureAwait(false);
        if (local is null)
        {
            return await TryReconcileLocalSourceOperationPlanAsync(
                    job,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return await TryReconcileExactLocalLineageAsync(job, local, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1>
        TryReconcileExactLocalLineageAsync(
            PrintJob job,
            HybridEdgeLocalOperationBoundPrintJobV1 local,
            CancellationToken cancellationToken)
    {
        // A null binding means the job does not match the stored local record.
        // CancellationToken.None keeps the caller's cancellation from skipping the quarantine
        // write.
        var binding = TryCreateExactLocalCloudBinding(job, local);
        if (binding is null)
        {
            await _localOperationBoundPrintStore!
                .TryQuarantineCloudBindingDriftAsync(
                    local.LocalJobId,
                    GetLocalPrintUtcNow(),
                    CancellationToken.None)
                .ConfigureAwait(false);
            return HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.Quarantined;
        }

        if (string.Equals(local.State, "quarantined", StringComparison.Ordinal))
        {
            // Only an operator cancellation whose failure report to the cloud succeeds becomes
            // SourceOperationCancelled. Because && short-circuits, no report is sent for any other
            // error code.
            return string.Equals(local.LastErrorCode, "operator_cancelled", StringComparison.Ordinal) &&
                await ReportLocalOperationBoundCloudResultAsync(
                        binding,
                        success: false,
                        errorMessage: "operator_cancelled",
                        cancellationToken)
                    .ConfigureAwait(false)
                    ? HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.SourceOperationCancelled
                    : HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.Quarantined;
        }

        // Any state other than the three after-print states means the local print is not finished,
        // so the cloud job is held back.
        if (!string.Equals(local.State, "printed_waiting_cloud", StringComparison.Ordinal) &&
            !string.Equals(local.State, "cloud_reconciliation_pending", StringComparison.Ordinal) &&
            !string.Equals(local.State, "reconciled", StringComparison.Ordinal))
        {
            return HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.SuppressedUntilLocalTerminal;
        }

        return MapCloudReconciliationOutcome(
            await _localOperationBoundCloudReconciler!
                .ReconcileAsync(binding, cancellationToken)
                .ConfigureAwait(false));
    }

    private async Task<HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1>
        TryReconcileLocalSourceOperationPlanAsync(
            PrintJob job,
            CancellationToken cancellationToken)
    {
        // A source operation id of the cloud's own form marks an ordinary cloud job. For example,
        // business 7 and job 42 give "print-job:7:42", which returns NotLocal. Invariant
        // formatting keeps the digits culture-independent.
        if (job.Id > 0 &&
            job.BusinessId > 0 &&
            string.Equals(
                job.SourceOperationId,
                FormattableString.Invariant($"print-job:{job.BusinessId}:{job.Id}"),
                StringComparison.Ordinal))
        {
            return HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.NotLocal;
        }
        try
        {
            // An id that RequireIdentity rejects, with a limit of 160, is not treated as a local
            // operation at all.
            HybridEdgeLocalOperationBoundPrintGuardV1.RequireIdentity(
                job.SourceOperationId,
                160,
                nameof(job.SourceOperationId));
        }
        catch (ArgumentException)
        {
            return HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.NotLocal;
        }

        var binding = TryCreateStrictCloudBinding(job);
        if (binding is null)
        {
            return HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.Quarantined;
        }
        var claim = await _localOperationBoundPrintStore!
            .TryClaimCloudSourceOperationAsync(
                binding,
                GetLocalPrintUtcNow(),
                cancellationToken)
            .ConfigureAwait(false);
        // A source operation the cloud claimed, now or by this same claim before, counts as not
        // local, so the cloud job prints normally; a conflict is quarantined.
        if (claim is HybridEdgeLocalOperationBoundPrintCloudClaimOutcomeV1.Claimed or
            HybridEdgeLocalOperationBoundPrintCloudClaimOutcomeV1.AlreadyClaimedExact)
        {
            return HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.NotLocal;
        }
        if (claim is HybridEdgeLocalOperationBoundPrintCloudClaimOutcomeV1.Conflict)
        {
            return HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.Quarantined;
        }
        // Claim outcomes other than the three handled above reach this point and are decided by
        // the stored plan for the exact business, node and device scope.
        var plan = await _localOperationBoundPrintStore
            .ReadSourceOperationPlanAsync(
                job.SourceOperationId,
                job.BusinessId,
                job.NodeId,
                job.BridgeDeviceId,
                cancellationToken)
            .ConfigureAwait(false);
        // No local plan at all, or a plan in a conflicting scope, is quarantined.
        if (!plan.HasAnyLocalPlan || plan.HasConflictingScope)
        {
            return HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.Quarantined;
        }
        // A null state means every job in the plan has printed, so the cloud is told the source
        // operation is satisfied.
        var planState = EvaluateSourceOperationPlanState(plan.ExactScopeJobs);
        if (planState is not null)
        {
            return planState.Value;
        }
        return MapCloudReconciliationOutcome(
            await _localOperationBoundCloudReconciler!
                .ReportSatisfiedSourceOperationAsync(
                    binding,
                    cancellationToken)
                .ConfigureAwait(false));
    }

    /// <summary>
    /// Returns Quarantined at the first quarantined, ack-uncertain or unknown state, whatever its
    /// position. For example, [pending, print_ack_uncertain] is Quarantined. An empty list is also
    /// Quarantined. Otherwise any pending or executing job gives SuppressedUntilLocalTerminal, and
    /// [reconciled, printed_waiting_cloud] gives null.
    /// </summary>
    private static HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1?
        EvaluateSourceOperationPlanState(
            IEnumerable<HybridEdgeLocalOperationBoundPrintJobV1> jobs)
    {
        var hasPlan = false;
        var hasPendingJob = false;
        foreach (var candidate in jobs)
        {
            hasPlan = true;
            switch (candidate.State)
            {
                case "quarantined":
                case "print_ack_uncertain":
                    return HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.Quarantined;
                case "pending":
                case "executing":
                    hasPendingJob = true;
                    break;
                case "printed_waiting_cloud":
                case "cloud_reconciliation_pending":
                case "reconciled":
                    // Both break and continue here go on to the next job; only the quarantining
                    // cases leave the loop early.
                    continue;
                default:
                    return HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.Quarantined;
            }
        }

        if (!hasPlan)
        {
            return HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.Quarantined;
        }
        return hasPendingJob
            ? HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.SuppressedUntilLocalTerminal
            : null;
    }

    private static HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1
        MapCloudReconciliationOutcome(
            HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1 outcome)
    {
        // Only Pending, Reconciled and AlreadyReconciled are valid answers for a hook. Any other
        // value, such as NoWork, throws InvalidDataException.
        return outcome switch
        {
            HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1.Pending
                => HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.CloudPending,
            HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1.Reconciled
                => HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.Reconciled,
            HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1.AlreadyReconciled
                => HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1.AlreadyReconciled,
            _ => throw new InvalidDataException("The local print Cloud reconciliation result is invalid.")
        };
    }

    internal Task<HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1>
        RetryLocalOperationBoundCloudReconciliationAsync(
            CancellationToken cancellationToken = default)
    {
        // With no reconciler configured this returns a completed NoWork result; otherwise it hands
        // the next pending retry to the reconciler.
        return _localOperationBoundCloudReconciler is null
            ? Task.FromResult(HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1.NoWork)
            : _localOperationBoundCloudReconciler
                .RetryNextPendingAsync(cancellationToken);
    }

    internal byte[] RenderLocalOperationBound(
        HybridEdgeLocalOperationBoundPrintJobV1 local,
        string? displayPayloadJson = null,
        TicketLayoutModeV1? layoutMode = null,
        bool reprint = false)
    {
        ArgumentNullException.ThrowIfNull(local);
        // The local payload is checked before any job is built or rendered.
        RequireExactLocalPayload(local);
        // Builds a PrintJob that is not stored anywhere. A display payload replaces the canonical
        // one, copies are forced to 1, no default-printer fallback is allowed, and a missing
        // execution attempt becomes Guid.Empty.
        var job = new PrintJob
        {
            Id = local.LocalJobId,
            LineageReceiptId = local.LineageReceiptId,
            BusinessId = local.BusinessId,
            BridgeDeviceId = local.CloudBridgeDeviceId,
            NodeId = local.NodeId,
            SourceOperationId = local.SourceOperationId,
            ExecutionAttemptId = local.ExecutionAttemptId ?? Guid.Empty,
            JobType = local.JobType,
            TargetPrinterId = local.PrinterId,
            TargetPrinterName = local.TargetPrinterName,
            PayloadJson = displayPayloadJson ?? local.CanonicalPayloadJson,
            CopyCount = 1,
            AllowDefaultPrinterFallback = false
        };
        // The display payload has already been placed in job.PayloadJson, so null is passed here
        // and it is not applied a second time.
        return GeneratePrintData(
            job,
            displayPayloadJson: null,
            layoutMode: layoutMode,
            reprint: reprint);
    }
}

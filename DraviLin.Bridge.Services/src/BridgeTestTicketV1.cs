/*
 * Builds the raw printer bytes for a test print. Build looks up this printer's route template in
 * the cached edge print settings, asks the composer which layout that template selects, and falls
 * back to the legacy test receipt for any non-standard layout or any failure. For the standard
 * layout, BuildStandard composes a sample order ticket with the real composer. AppendLastLine then
 * adds a centred footer note naming the printer below everything already drawn, and the result is
 * rasterised.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Bridge.EscPos;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using DraviLin.Shared.Printing.Tickets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Test print built through the same layout pipeline as real tickets. The
/// layout version selects the receipt: a non-standard layout still prints the
/// legacy test receipt, so a wrong setting can never change how current tickets
/// look before the standard layout is enabled explicitly.
/// </summary>
internal static class BridgeTestTicketV1
{
    internal static byte[] Build(IServiceProvider services, string printerName)
    {
        try
        {
            // A null template here means no settings, no matching route, or a read that ran past
            // the time limit.
            JsonObject? template = ReadRouteTemplate(services, printerName);
            if (TicketComposerV1.ResolveLayout(template, TicketLayoutModeV1.Standard)
                != TicketLayoutModeV1.Standard)
                return EscPosBuilder.BuildTestReceipt("DraviLin", 58);
            // Ticket time comes from PrintJobService when it is registered, so test and real
            // tickets share one clock source; otherwise the system clock is used.
            DateTimeOffset now = services?.GetService<PrintJobService>()?.TicketUtcNow()
                ?? TimeProvider.System.GetUtcNow();
            // An empty object stands in when no route template was found but the layout still
            // resolved to standard.
            return BuildStandard(template ?? [], printerName, now);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            services?.GetService<ILoggerFactory>()?.CreateLogger("BridgeTestTicketV1").LogWarning(
                exception,
                "Ticket layout fell back to the legacy renderer. JobType={JobType}, Reason={Reason}",
                "TEST",
                exception is TicketCompositionException composition ? composition.Reason : "exception:" + exception.GetType().Name);
            return EscPosBuilder.BuildTestReceipt("DraviLin", 58);
        }
    }

    // The footer names this as the bridge's own output. The note is appended
    // after composition, so the composed ticket is unaffected by this append.
    internal static byte[] BuildStandard(JsonObject template, string printerName, DateTimeOffset nowUtc)
    {
        // Sample tax figures come from the kernel calculator, not literals, so the printed totals
        // match what that calculator yields for these inputs.
        PosOrderTaxResult vat = PosOrderTaxCalculator.Calculate(560m, 10m, true);
        (TicketJobKindV1 kind, JsonObject payload) = TicketSampleOrdersV1.Create(
            TicketSamplePaperV1.Adisyon, (JsonObject)template.DeepClone(),
            new TicketSampleTaxV1(10m, vat.TaxAmount, vat.FinalAmount), nowUtc);
        TicketLayoutV1 layout = AppendLastLine(
            TicketComposerV1.Compose(kind, payload,
                new TicketComposeOptionsV1(false, nowUtc, PrintJobService.TicketVatSplit)),
            TicketPayloadReaderV1.ReadTemplate(template),
            "Bridge test baskısı · " + printerName.Trim());
        return EscPosBuilder.BuildTicketRaster(layout, null);
    }

    // Last utility line. Recomputes the footer top so the receipt end never
    // clips the note.
    private static TicketLayoutV1 AppendLastLine(TicketLayoutV1 layout, TicketTemplateV1 template, string text)
    {
        TicketMetricsV1 metrics = TicketMetricsV1.For(template.PaperWidthMm, template.SizeStep);
        // Finds the lowest drawn pixel. Text ops store Y as a baseline, so the baseline offset is
        // subtracted to reach the top before adding the height. Example: a text op at Y 200 with
        // offset 16 and height 24 ends at 208, and a rule at Y 180 with height 40 ends at 220, so
        // y is 220 plus RuleMargin. With no ops it starts at 10.
        int y = (layout.Ops.Length == 0 ? 10
            : layout.Ops.Max(op => op.Kind == TicketDrawOpKindV1.Text
                ? op.Y - TicketMetricsV1.BaselineOffset(op.FontPx) + op.Height
                : op.Y + op.Height)) + metrics.RuleMargin;
        System.Collections.Immutable.ImmutableArray<TicketDrawOpV1>.Builder ops = layout.Ops.ToBuilder();
        foreach (string line in TicketLayoutEngineV1.Wrap(text, metrics.T, false, metrics.TextWidth, false, false, false))
        {
            int w = TicketLayoutEngineV1.Measure(line, metrics.T, false);
            // Centres each wrapped line: with TextWidth 384 and a 200-dot line, x is 10 + 92 =
            // 102; a line wider than the text area starts at 10.
            int x = 10 + Math.Max(0, (metrics.TextWidth - w) / 2);
            ops.Add(new TicketDrawOpV1(TicketDrawOpKindV1.Text, TicketLineKindV1.Footer, x,
                y + TicketMetricsV1.BaselineOffset(metrics.T), Math.Min(w, metrics.TextWidth),
                TicketMetricsV1.LineBox(metrics.T), metrics.T, false, line));
            y += TicketMetricsV1.LineBox(metrics.T);
        }
        // Leaves 136 dots below the note and never returns fewer than 440 dots: a note ending at y
        // 600 gives 736.
        return layout with { HeightDots = Math.Max(y + 136, 440), Ops = ops.ToImmutable() };
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan SettingsReadLimit = TimeSpan.FromSeconds(3);

    // The station route for this Bridge's printer, read from the local edge
    // settings cache. Null when unavailable.
    private static JsonObject? ReadRouteTemplate(IServiceProvider services, string printerName)
    {
        LocalNodeEdgeBundleCacheStore? bundles = services?.GetService<LocalNodeEdgeBundleCacheStore>();
        Configuration? configuration = services?.GetService<ConfigurationService>()?.GetConfiguration();
        // The lookup needs a positive business id and a non-blank node id; without either there is
        // nothing to query.
        if (bundles is null || configuration?.BusinessId is not > 0 || string.IsNullOrWhiteSpace(configuration.LocalNode?.NodeId))
            return null;
        // The async cache read runs on the thread pool and is waited on synchronously with a time
        // bound.
        Task<JsonObject?> read = Task.Run(async () =>
        {
            LocalNodeEdgeBundleCacheArtifact? artifact = await bundles.TryGetNodePrintSettingsAsync(
                    "pos-printer-settings-read-v1",
                    configuration.BusinessId.Value,
                    configuration.LocalNode.NodeId,
                    CancellationToken.None)
                .ConfigureAwait(false);
            if (artifact is null)
                return null;
            var envelope = JsonSerializer.Deserialize<EdgeBundleEnvelopeV1>(artifact.ResponseBodyUtf8.Span, JsonOptions);
            if (envelope is null)
                return null;
            byte[] templateBytes = envelope.DecodeCanonicalPayloadUtf8();
            try
            {
                return JsonNode.Parse(templateBytes) as JsonObject;
            }
            finally
            {
                // The decoded settings bytes are wiped once parsed; the parsed JsonObject is
                // unaffected.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(templateBytes);
            }
        });
        // On timeout the read is abandoned and no template is used.
        if (!read.Wait(SettingsReadLimit))
            return null;
        JsonObject? settings = read.Result;
        if (settings is null)
            return null;
        string? device = configuration.DeviceId?.ToString("D");
        JsonArray? resources = settings["resources"] as JsonArray;
        var resource = resources?.OfType<JsonObject>().FirstOrDefault(resource => Text(resource, "name") == "printerConfiguration");
        JsonArray? routesValue = resource?["data"] is JsonObject data
            ? data["routes"] as JsonArray
            : null;
        // Only routes whose isActive is a JSON true and whose targetPrinterName equals the printer
        // name exactly, case included, are kept.
        List<JsonObject> routes = routesValue
                ?.OfType<JsonObject>()
                .Where(route => route["isActive"] is JsonValue isActive && isActive.TryGetValue<bool>(out bool active) && active
                    && string.Equals(Text(route, "targetPrinterName"), printerName, StringComparison.Ordinal))
                .ToList()
            ?? [];
        // A route bound to this device's id (case-insensitive "D" format) wins, otherwise the
        // first active route for the printer. When the device id is null, a route whose deviceId
        // is missing or not a string also counts as a match.
        JsonObject? match = routes.FirstOrDefault(route =>
                   string.Equals(Text(route, "deviceId"), device, StringComparison.OrdinalIgnoreCase))
               ?? routes.FirstOrDefault();
        // The template is cloned so the caller gets a node detached from the settings tree.
        return match?["template"]?.DeepClone() as JsonObject;
    }

    /// <summary>
    /// Returns the value only when the property is a JSON string; numbers, objects and missing
    /// properties give null.
    /// </summary>
    private static string? Text(JsonObject? value, string name)
        => value?[name] is JsonValue node && node.TryGetValue<string>(out string? text) ? text : null;
}

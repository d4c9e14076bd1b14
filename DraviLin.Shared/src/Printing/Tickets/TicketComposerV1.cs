/*
 * Turns a ticket payload into a drawn, paper-sized layout and checks the result before returning
 * it. The JsonObject overload reads the payload into a document, then hands off to the document
 * overload. That overload picks metrics from the template's paper width and size step, builds
 * lines, checks that each expected item has exactly one item line with the same quantity, lays the
 * lines out, and checks that the layout has a table band and stays within the size budget and the
 * paper bounds. ResolveLayout is a separate entry point that chooses the legacy or standard layout
 * from the template.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraviLin.Shared.Printing.Tickets;

/// <summary>Paper-independent composition: parsed payload → lines → drawn layout.</summary>
public static class TicketComposerV1
{
    public const string ComposerVersion = "ticket-standard-1";

    public static TicketLayoutV1 Compose(TicketJobKindV1 kind, JsonObject payload, TicketComposeOptionsV1 options)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(options);
        // VatSplit is checked here but not in the document overload.
        ArgumentNullException.ThrowIfNull(options.VatSplit);

        TicketDocumentV1 document;
        try { document = TicketPayloadReaderV1.Read(kind, payload, options.NowUtc); }
        catch (Exception exception) when (exception is not TicketCompositionException and not OperationCanceledException)
        {
            throw new TicketCompositionException("payload_unreadable", exception);
        }
        return Compose(document, options);
    }

    public static TicketLayoutV1 Compose(TicketDocumentV1 document, TicketComposeOptionsV1 options)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(options);

        var metrics = TicketMetricsV1.For(document.Template.PaperWidthMm, document.Template.SizeStep);
        var lines = TicketLinesV1.Build(document, options, metrics);
        CheckItemLines(document, lines);
        var layout = TicketLayoutEngineV1.Layout(lines, metrics);
        CheckLayout(layout);
        return layout;
    }

    /// <summary>Template escape hatch: a Drawing ticket may carry Template.TicketLayout = "legacy".</summary>
    public static TicketLayoutModeV1 ResolveLayout(JsonObject template, TicketLayoutModeV1 releaseDefault)
    {
        // The match is trimmed and case-insensitive, so " Legacy " selects Legacy; null or any
        // other value falls back to releaseDefault.
        var kind = TicketPayloadReaderV1.ReadTemplate(template).TicketLayout?.Trim();
        if (string.Equals(kind, "legacy", StringComparison.OrdinalIgnoreCase)) return TicketLayoutModeV1.Legacy;
        if (string.Equals(kind, "standard", StringComparison.OrdinalIgnoreCase)) return TicketLayoutModeV1.Standard;
        return releaseDefault;
    }

    private static bool IsItemLine(TicketLineKindV1 kind) => kind is
        TicketLineKindV1.Product or TicketLineKindV1.StruckProduct or
        TicketLineKindV1.MenuHeader or TicketLineKindV1.StruckMenuHeader or TicketLineKindV1.MenuPart;

    private static void CheckItemLines(TicketDocumentV1 document, IReadOnlyList<TicketLineV1> lines)
    {
        var itemLines = lines.Where(line => IsItemLine(line.Kind)).ToList();
        // Kitchen tickets need a line for every item; other tickets leave out items with
        // SkippedOnAdisyon set.
        var items = document.IsKitchenType
            ? (IReadOnlyList<TicketItemV1>)document.Items
            : document.Items.Where(item => !item.SkippedOnAdisyon).ToList();
        // The counts must match, every item line needs an index, and the indexes must be distinct,
        // so ToDictionary below cannot hit a duplicate key. For example, item lines indexed 0 and
        // 0 give one distinct value against two lines, which is a mismatch.
        if (itemLines.Count != items.Count || itemLines.Any(line => line.ItemIndex is null)
            || itemLines.Select(line => line.ItemIndex!.Value).Distinct().Count() != itemLines.Count)
            throw new TicketCompositionException("item_lines_mismatch");
        var byIndex = itemLines.ToDictionary(line => line.ItemIndex!.Value);
        foreach (var item in items)
        {
            if (!byIndex.TryGetValue(item.Index, out var line) || line.ItemQuantity != item.Quantity)
                throw new TicketCompositionException("item_lines_mismatch");
        }
        if (!lines.Any(line => line.Kind == TicketLineKindV1.TableBand && line.Body.Length > 0))
            throw new TicketCompositionException("table_band_missing");
    }

    private static void CheckLayout(TicketLayoutV1 layout)
    {
        // The band must also survive layout as a Text op, not just exist as a line.
        if (!layout.Ops.Any(op => op.Kind == TicketDrawOpKindV1.Text && op.Line == TicketLineKindV1.TableBand))
            throw new TicketCompositionException("table_band_missing");
        if (layout.Ops.Length > 20_000 || layout.HeightDots > 120_000)
            throw new TicketCompositionException("layout_budget_exceeded");
        foreach (var op in layout.Ops)
        {
            // A Text op's Y is its baseline, so its top is Y minus the baseline offset for its
            // font size; for other ops, Y is already the top.
            var top = op.Kind == TicketDrawOpKindV1.Text ? op.Y - TicketMetricsV1.BaselineOffset(op.FontPx) : op.Y;
            if (op.X < 0 || top < 0 || op.Width < 0 || op.Height < 0
                || op.X + op.Width > layout.WidthDots || top + op.Height > layout.HeightDots)
                throw new TicketCompositionException("op_outside_paper");
        }
    }
}

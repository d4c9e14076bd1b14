/*
 * Works out, for each order line, whether the kitchen already has it on paper (printed, never
 * printed with a count of new units, or unknown), then turns those verdicts into paper titles,
 * markings and a stored record. Line verdicts come from journal raises (RaisedQuantityVerdict,
 * then SettleStuckRaises on a shared verdict map and consumption counter) and from the line's own
 * earlier manual papers. ManualKitchenPapersJson writes a compact per-job record of lines that
 * ParseManualKitchenPapers reads back. The key builders at the end match printed JSON items to
 * order lines with or without quantity.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalManualPrintService
{
    // Raises over a printed line: an unprinted raise that is neither printed nor never-submitted is someone
    // else's in-flight job and leaves the line unknown. Printed = the already-printed history plus the
    // printed raises cover the line's quantity; otherwise the rest is new for the kitchen.
    private static KitchenLineVerdict RaisedQuantityVerdict(
        LocalCurrentOrderItemFact line,
        decimal printedBefore,
        IReadOnlyDictionary<string, List<(KitchenTicketRow Row, decimal Quantity)>> raises,
        bool ownsKitchenPrinting)
    {
        // A line with no raises gets an empty list, so it is judged by printedBefore alone.
        var shared = raises.GetValueOrDefault(line.OrderItemStableSyncId) ?? [];
        // Any raise that is neither printed nor never-submitted may still print, so the line's
        // count cannot be settled. This check comes before any sum.
        if (shared.Any(raise => !PrintedKitchenStates.Contains(raise.Row.State)
                                && !NeverSubmitted(raise.Row)))
        {
            return new KitchenLineVerdict(KitchenLineHistory.Unknown, null, null);
        }

        // Only raises in a printed state add to the count; never-submitted raises add nothing.
        var printedRaises = shared.Where(raise => PrintedKitchenStates.Contains(raise.Row.State))
            .Sum(raise => raise.Quantity);
        var printedQuantity = printedBefore + printedRaises;
        // Example: quantity 5, printedBefore 2 and printed raises of 3 give 5, so the line is
        // Printed.
        if (printedQuantity >= line.Quantity)
            return new KitchenLineVerdict(KitchenLineHistory.Printed, null, null);
        // Without kitchen-printing ownership, a line that is short of its quantity is left unknown
        // rather than reported as new.
        if (!ownsKitchenPrinting)
            return new KitchenLineVerdict(KitchenLineHistory.Unknown, null, null);

        // Example: quantity 5, printedBefore 2, a printed raise of 1 gives 3, so NewQuantity is 2.
        // With nothing printed, NewQuantity stays null and the whole line reads as new.
        return new KitchenLineVerdict(
            KitchenLineHistory.NeverPrinted,
            null,
            printedQuantity > 0 ? line.Quantity - printedQuantity : null);
    }

    // A never-printed line whose raise group contradicts it (more raised than new, or a member that is not
    // a free never-submitted raise) is settled as unknown; its group's jobs are blocked, which may in turn
    // settle the lines sharing them.
    private static List<long> SettleStuckRaises(
        IReadOnlyList<LocalCurrentOrderItemFact> lines,
        Dictionary<LocalCurrentOrderItemFact, KitchenLineVerdict> verdicts,
        IReadOnlyDictionary<string, List<(KitchenTicketRow Row, decimal Quantity)>> raises,
        IReadOnlyDictionary<long, List<string>> raiseRowLines,
        Func<LocalCurrentOrderItemFact, string> paperOf,
        Dictionary<long, int> neverConsumed)
    {
        // On duplicate ids, differing only in case or not, the first line wins.
        var lineById = new Dictionary<string, LocalCurrentOrderItemFact>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
            lineById.TryAdd(line.OrderItemStableSyncId, line);

        // Blocked jobs collect over all passes and are never removed, so each pass can only settle
        // more lines.
        var blocked = new HashSet<long>();
        bool settled;
        // The loop repeats until a pass settles nothing. Each settling pass turns at least one
        // never-printed line into unknown, and no line turns back, so there are at most as many
        // passes as lines.
        do
        {
            settled = false;
            foreach (var line in lines)
            {
                // Lines that are already printed or unknown, or that have no raises, are skipped.
                if (!StillNeverPrinted(line) || RaisedGroups(line) is not { Count: > 0 } groups)
                    continue;
                // A group is kept only when its raised total fits in the new units (the whole
                // quantity when NewQuantity is null) and every member is never-submitted and not
                // yet blocked. Example: NewQuantity 1 with raises of 2 fails, so the line is
                // settled.
                if (groups.Sum(raise => raise.Quantity) <= (verdicts[line].NewQuantity ?? line.Quantity)
                    && groups.All(raise => NeverSubmitted(raise.Row) && !blocked.Contains(raise.Row.LocalJobId)))
                {
                    continue;
                }

                // The line gives back its claim on its never-submitted job; a job missing from the
                // counter starts from zero.
                if (verdicts[line].NeverSubmittedJobId is { } refunded)
                    neverConsumed[refunded] = neverConsumed.GetValueOrDefault(refunded) - 1;
                verdicts[line] = new KitchenLineVerdict(KitchenLineHistory.Unknown, null, null);
                // Blocking the group's jobs can make other lines that share them fail the check on
                // the next pass.
                foreach (var member in groups)
                    blocked.Add(member.Row.LocalJobId);
                settled = true;
            }
        } while (settled);

        // The result is each distinct job raised for a still-never-printed line that passes
        // Reported; order follows the lines.
        return lines
            .Where(StillNeverPrinted)
            .SelectMany(RaisedJobs)
            .Where(Reported)
            .Distinct()
            .ToList();

        bool StillNeverPrinted(LocalCurrentOrderItemFact line)
            => verdicts[line].History == KitchenLineHistory.NeverPrinted;

        List<(KitchenTicketRow Row, decimal Quantity)> RaisedGroups(LocalCurrentOrderItemFact line)
            => raises.GetValueOrDefault(line.OrderItemStableSyncId) ?? [];

        IEnumerable<long> RaisedJobs(LocalCurrentOrderItemFact line)
            => RaisedGroups(line).Select(raise => raise.Row.LocalJobId);

        // A job is reported only when it is not blocked and every line the raise row carried is
        // still never-printed; a job that also feeds an unknown line stays out of the result.
        bool Reported(long job)
            => !blocked.Contains(job)
               && raiseRowLines.TryGetValue(job, out var rowLines)
               && rowLines.All(rowLine => lineById.TryGetValue(rowLine, out var owner) && StillNeverPrinted(owner));
    }

    // A line's own earlier manual papers speak before the journal does. A paper that printed is history,
    // and its bound JSON saw the line at its time; a copy whose papers were lost, or a paper that may
    // have printed, turns a never-printed line into unknown.
    private static LocalManualPrintService.KitchenLineVerdict ApplyEarlierManualPapers(
        LocalCurrentOrderItemFact line,
        LocalManualPrintService.KitchenLineVerdict verdict,
        IReadOnlyList<LocalManualPrintService.ManualKitchenCopy> copies)
    {
        // The key is the hashed loose key, which is the same value ManualKitchenPapersJson stores
        // as "k", so papers match only when product, name, notes and options are unchanged.
        var looseKey = ManualPaperLooseKey(line);
        // Stays null until a matching paper is found in the submitted state; the largest such
        // quantity wins.
        decimal? printedQuantity = null;
        var neverPrinted = false;
        // The neverPrinted flag is set whenever a copy or paper may have printed.
        foreach (var copy in copies)
        {
            // A copy with no papers cannot be matched line by line, so any submitted or
            // may-have-printed job state in it taints every line.
            if (copy.Papers is null)
            {
                neverPrinted |= copy.JobStates.Any(state =>
                    state == "submitted" || ManualCopyMayHavePrinted.Contains(state));
                continue;
            }

            foreach (var (job, lineIds) in copy.Papers)
            {
                // A line id matches in any letter case, but the loose key must match exactly.
                var paperLine = lineIds.FirstOrDefault(paperLine =>
                    string.Equals(paperLine.LineId, line.OrderItemStableSyncId, StringComparison.OrdinalIgnoreCase)
                    && paperLine.LooseKey == looseKey);
                if (paperLine is null)
                    continue;
                var state = copy.PrinterStates?.GetValueOrDefault(job);
                // A submitted paper counts as printed at the quantity the paper recorded for that
                // line.
                if (state == "submitted")
                    printedQuantity = Math.Max(printedQuantity ?? 0, paperLine.Quantity);
                else if (state is not null && ManualCopyMayHavePrinted.Contains(state))
                    neverPrinted = true;
            }
        }

        if (printedQuantity is { } printed)
        {
            // This also overrides an unknown verdict from the journal.
            if (printed >= line.Quantity)
                return verdict with { History = KitchenLineHistory.Printed, NewQuantity = null };
            if (verdict.History == KitchenLineHistory.NeverPrinted)
            {
                // Units the journal already counted as printed are the quantity less the new
                // units. Example: quantity 5 and NewQuantity 3 give 2 consumed, and a paper of 4
                // leaves NewQuantity 5 - 4 = 1.
                var consumed = line.Quantity - (verdict.NewQuantity ?? line.Quantity);
                verdict = verdict with { NewQuantity = line.Quantity - Math.Max(consumed, printed) };
            }
        }

        // A possible print only downgrades a never-printed verdict. A printed or unknown verdict
        // is left as it is.
        return neverPrinted && verdict.History == KitchenLineHistory.NeverPrinted
            ? verdict with { History = KitchenLineHistory.Unknown, NewQuantity = null }
            : verdict;
    }

    // The kitchen paper's own title answers; on a reprint the never-printed lines are marked as new.
    internal static Dictionary<string, KitchenPaperTitle> ApplyKitchenPaperTitles(
        IReadOnlyDictionary<string, JsonArray> papers,
        IReadOnlyDictionary<JsonNode, LocalCurrentOrderItemFact> lineFacts,
        KitchenCopyDecision decision)
    {
        // Keyed by job id, so each job gets exactly one title.
        var titles = new Dictionary<string, KitchenPaperTitle>(StringComparer.Ordinal);
        foreach (var (job, paper) in papers)
        {
            // Every non-null node must be a key in lineFacts; the indexer throws for a missing
            // one.
            var title = decision.TitleOf(paper.Where(node => node is not null)
                .Select(node => lineFacts[node!]));
            titles[job] = title;
            // Only reprints mark lines, and they write into the paper's own JSON objects, so
            // callers see the change.
            if (title != KitchenPaperTitle.Reprint) continue;
            foreach (var node in paper)
            {
                // Null or non-object entries are skipped.
                if (node is not JsonObject item) continue;
                var paperLine = lineFacts[item];
                if (decision.HistoryOf(paperLine) != KitchenLineHistory.NeverPrinted) continue;
                // A partly printed line shows only the raised units; a plain one reads as new.
                if (decision.NewQuantityOf(paperLine) is { } unsliced)
                    item["newQuantityForKitchen"] = unsliced;
                else
                    item["isNewForKitchen"] = true;
            }
        }

        return titles;
    }

    /// <summary>
    /// Gives each job a flag from decision.Certain over that paper's lines; KitchenLegacyLine uses
    /// the flag to choose between the firm heading and the warning text.
    /// </summary>
    internal static Dictionary<string, bool> KitchenPapersCertain(
        IReadOnlyDictionary<string, JsonArray> papers,
        IReadOnlyDictionary<JsonNode, LocalCurrentOrderItemFact> lineFacts,
        KitchenCopyDecision decision)
    {
        // Keyed ordinally by job id; the same lookup rule for nodes as in ApplyKitchenPaperTitles
        // applies.
        return papers.ToDictionary(
            paper => paper.Key,
            paper => decision.Certain(paper.Value.Where(node => node is not null)
                .Select(node => lineFacts[node!])),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// None, and any other title, has no heading line.
    /// </summary>
    internal static string? KitchenLegacyLine(KitchenPaperTitle title, bool certain) => title switch
    {
        KitchenPaperTitle.Copy => certain
            ? KitchenCopyLegacyLine
            : "KOPYA · DAHA ÖNCE BASILMIŞ OLABİLİR, HAZIRLANDIYSA YENİDEN HAZIRLAMAYIN",
        KitchenPaperTitle.Reprint => certain
            ? KitchenReprintLegacyLine
            : "TEKRAR · YENİ YAZANLARI HAZIRLAYIN, DİĞERLERİ HAZIRLANDIYSA YENİDEN HAZIRLAMAYIN",
        _ => null
    };

    /// <summary>
    /// The output looks like {"v":1,"papers":{"job":[{"id":…,"k":…,"q":…}]}}, which
    /// ParseManualKitchenPapers reads back.
    /// </summary>
    internal static string ManualKitchenPapersJson(
        IReadOnlyDictionary<string, JsonArray> papers,
        IReadOnlyDictionary<JsonNode, LocalCurrentOrderItemFact> lineFacts)
    {
        var document = new JsonObject { ["v"] = 1 };
        var map = new JsonObject();
        foreach (var (job, lines) in papers)
        {
            var entries = new JsonArray();
            foreach (var node in lines)
            {
                // Unlike the title methods, nodes without facts are skipped here instead of
                // throwing.
                if (node is null || !lineFacts.TryGetValue(node, out var line))
                    continue;
                entries.Add(new JsonObject
                {
                    ["id"] = line.OrderItemStableSyncId,
                    ["k"] = ManualPaperLooseKey(line),
                    ["q"] = line.Quantity
                });
            }

            // A job whose lines were all skipped is still written with an empty array.
            map[job] = entries;
        }

        document["papers"] = map;
        return document.ToJsonString();
    }

    /// <summary>
    /// Returns null for malformed JSON or when the root has no "papers" object. The "v" field is
    /// not checked.
    /// </summary>
    internal static IReadOnlyDictionary<string, IReadOnlyList<ManualKitchenPaperLine>>? ParseManualKitchenPapers(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root
                || root["papers"] is not JsonObject map)
            {
                return null;
            }

            var result = new Dictionary<string, IReadOnlyList<ManualKitchenPaperLine>>(StringComparer.Ordinal);
            foreach (var (job, node) in map)
            {
                var lines = new List<ManualKitchenPaperLine>();
                // A job value that is not an array yields an empty line list for that job.
                foreach (var entry in node as JsonArray ?? [])
                {
                    // Entries that lack an id or key, or whose "q" is not a number readable as
                    // decimal, are dropped one by one.
                    if (entry is not JsonObject item || Text(item, "id") is not { } id
                        || Text(item, "k") is not { } key
                        || item["q"] is not JsonValue quantity
                        || !quantity.TryGetValue<decimal>(out var parsedQuantity))
                    {
                        continue;
                    }

                    lines.Add(new ManualKitchenPaperLine(id, key, parsedQuantity));
                }

                result[job] = lines;
            }

            return result;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Example: business 7, node "a b" and operation "ABC" give the prefix followed by 7:a%20b:abc.
    /// Escaping keeps colons in the node from adding fields.
    /// </summary>
    internal static string ManualKitchenPapersKey(int business, string node, string operationId)
        => $"{ManualKitchenPapersKeyPrefix}{business}:{Uri.EscapeDataString(node)}:{operationId.ToLowerInvariant()}";

    /// <summary>
    /// Reprint outranks Copy, and Copy outranks None. An empty sequence gives None.
    /// </summary>
    internal static KitchenPaperTitle StrongestTitle(IEnumerable<KitchenPaperTitle> titles)
    {
        // Materialized so the input is enumerated only once.
        var all = titles.ToList();
        return all.Contains(KitchenPaperTitle.Reprint)
            ? KitchenPaperTitle.Reprint
            : all.Contains(KitchenPaperTitle.Copy)
                ? KitchenPaperTitle.Copy
                : KitchenPaperTitle.None;
    }

    private static bool NeverSubmitted(KitchenTicketRow row) =>
        HybridEdgeLocalOperationBoundPrintJobStatesV1.IsNeverSubmitted(row.State, row.LastErrorCode);

    /// <summary>
    /// Builds the full item key for an item as printed. It is null when "qty" is missing or not a
    /// decimal, so such items can never match a line.
    /// </summary>
    private static string? PrintedItemKey(JsonObject item)
    {
        if (item["qty"] is not JsonValue qty || !qty.TryGetValue<decimal>(out var quantity))
            return null;
        // An option without a name counts as an empty string, the same as in LineKeys.
        var options = item["options"] is JsonArray list
            ? list.OfType<JsonObject>().Select(option => Text(option, "name") ?? string.Empty)
            : Array.Empty<string>();
        return ItemKey(Text(item, "productStableSyncId"), Text(item, "name"), quantity,
            Text(item, "notes"), options);
    }

    // What the printer wrote for one order line: the plain name and, with a variant, the "name (variant)" spelling.
    private static string[] LineKeys(LocalCurrentOrderItemFact line)
    {
        // A default (uninitialized) option array counts as no options.
        var options = line.SelectedOptions.IsDefault
            ? Array.Empty<string>()
            : line.SelectedOptions.Select(option => option.OptionName ?? string.Empty).ToArray();
        var key = ItemKey(line.ProductStableSyncId, line.ProductName, line.Quantity, line.Notes, options);
        // Example: product "Tea" with variant "Large" yields keys for "Tea" and "Tea (Large)".
        return string.IsNullOrWhiteSpace(line.VariantName)
            ? [key]
            : [key, ItemKey(line.ProductStableSyncId, line.ProductName + " (" + line.VariantName + ")", line.Quantity, line.Notes, options)];
    }

    // Product id (trimmed, lowercased), name, quantity, trimmed notes and ordinally sorted options,
    // joined by U+001F; options are joined by U+001E.
    private static string ItemKey(
        string? product,
        string? name,
        decimal quantity,
        string? notes,
        IEnumerable<string> options)
        => string.Join('\u001F', product?.Trim().ToLowerInvariant() ?? "-", name ?? string.Empty,
            quantity.ToString("0.############", CultureInfo.InvariantCulture),
            string.IsNullOrWhiteSpace(notes) ? string.Empty : notes.Trim(),
            string.Join('\u001E', options.Order(StringComparer.Ordinal)));

    // The quantity-free shape of the item key, for papers read beside an order.
    private static string PrintedLooseKey(JsonObject item)
    {
        var options = item["options"] is JsonArray list
            ? list.OfType<JsonObject>().Select(option => Text(option, "name") ?? string.Empty)
            : Array.Empty<string>();
        return LooseItemKey(Text(item, "productStableSyncId"), Text(item, "name"),
            Text(item, "notes"), options);
    }

    /// <summary>
    /// Same two spellings as LineKeys, without the quantity.
    /// </summary>
    private static string[] LineLooseKeys(LocalCurrentOrderItemFact line)
    {
        var options = LineOptionNames(line);
        var key = LooseItemKey(line.ProductStableSyncId, line.ProductName, line.Notes, options);
        return string.IsNullOrWhiteSpace(line.VariantName)
            ? [key]
            : [key, LooseItemKey(line.ProductStableSyncId, line.ProductName + " (" + line.VariantName + ")", line.Notes, options)];
    }

    private static string[] LineOptionNames(LocalCurrentOrderItemFact line)
        => line.SelectedOptions.IsDefault
            ? Array.Empty<string>()
            : line.SelectedOptions.Select(option => option.OptionName ?? string.Empty).ToArray();

    private static string LooseItemKey(
        string? product,
        string? name,
        string? notes,
        IEnumerable<string> options)
        => string.Join('\u001F', product?.Trim().ToLowerInvariant() ?? "-", name ?? string.Empty,
            string.IsNullOrWhiteSpace(notes) ? string.Empty : notes.Trim(),
            string.Join('\u001E', options.Order(StringComparer.Ordinal)));

    /// <summary>
    /// The key is the first 16 uppercase hex characters (64 bits) of a SHA-256 over the UTF-8 loose
    /// key. It uses only the plain name, never the variant spelling.
    /// </summary>
    private static string ManualPaperLooseKey(LocalCurrentOrderItemFact line)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                LooseItemKey(line.ProductStableSyncId, line.ProductName, line.Notes, LineOptionNames(line)))))
            .Substring(0, 16);

    /// <summary>
    /// Whole milliseconds since 0001-01-01 UTC, with sub-millisecond ticks truncated.
    /// </summary>
    private static long KitchenMillisecond(DateTimeOffset value) => value.UtcTicks / TimeSpan.TicksPerMillisecond;

    /// <summary>
    /// A string without an offset is read as UTC, and any offset is shifted to UTC. It returns null
    /// when parsing fails.
    /// </summary>
    private static DateTimeOffset? ParseKitchenUtc(string value)
        => DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : null;
}

/*
 * Maps each JSON payload item to an order line and returns one entry per item: the facts that line
 * adds, which are its variant name and menu membership, or null where no line is matched or the
 * line has no facts. The passes share the matched and used arrays and run in order: match by the
 * carried sync id, limit some items to same-operation lines, check for ambiguity, assign by
 * position or greedily, then hide menus in per-item mode. Without per-item mode, any ambiguous or
 * unassignable item makes the whole call return null.
 */
namespace DraviLin.Shared.Printing.Tickets;

using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json.Nodes;

public static class TicketLineResolverV1
{
    /// <summary>
    /// Same as the full overload with no options, so per-item mode is off and no same-operation
    /// lines apply.
    /// </summary>
    public static ImmutableArray<JsonObject>? Resolve(
        JsonArray payloadItems,
        IReadOnlyList<TicketOrderLineV1> lines,
        TicketResolveDirectionV1 direction,
        bool receiptPaper) =>
        Resolve(payloadItems, lines, direction, receiptPaper, null);

    public static ImmutableArray<JsonObject>? Resolve(
        JsonArray payloadItems,
        IReadOnlyList<TicketOrderLineV1> lines,
        TicketResolveDirectionV1 direction,
        bool receiptPaper,
        TicketResolveOptionsV1? options)
    {
        ArgumentNullException.ThrowIfNull(payloadItems);
        ArgumentNullException.ThrowIfNull(lines);
        var perItem = options?.PerItem ?? false;
        var own = options?.SameOperationLineIds;
        var items = new List<JsonObject>(payloadItems.Count);
        // A single non-object element, including a JSON null, makes the whole result null.
        foreach (var node in payloadItems)
        {
            if (node is not JsonObject item)
                return null;
            items.Add(item);
        }

        var matched = new int[items.Count]; // payload index -> line index
        Array.Fill(matched, -1);
        // used[j] marks an order line as claimed, so no line serves two items.
        var used = new bool[lines.Count];

        // Match by the line id carried in the payload first.
        for (var i = 0; i < items.Count; i++)
        {
            var sync = TicketPayloadReaderV1.Clean(TicketPayloadReaderV1.String(items[i], "orderItemSyncId"));
            if (sync is null) continue;
            for (var j = 0; j < lines.Count; j++)
            {
                // Ids compare case-insensitively and only unused lines qualify, so two items
                // carrying the same id take two distinct lines with that id. If only one such line
                // exists, the second item stays unmatched here.
                if (used[j] || !string.Equals(lines[j].LineId, sync, StringComparison.OrdinalIgnoreCase))
                    continue;
                matched[i] = j;
                used[j] = true;
                break;
            }
        }

        // An unmatched item that has a candidate among the own lines may only be matched to own lines.
        var ownOnly = new bool[items.Count];
        if (own is not null && own.Count > 0)
        {
            for (var i = 0; i < items.Count; i++)
            {
                if (matched[i] >= 0)
                    continue;
                for (var j = 0; j < lines.Count && !ownOnly[i]; j++)
                {
                    var lineId = lines[j].LineId;
                    // ownOnly is set once any unused own line is a candidate, and the loop then
                    // stops; Assignable will reject lines outside own for this item.
                    ownOnly[i] = !used[j] &&
                                 lineId is not null &&
                                 own.Contains(lineId) &&
                                 IsCandidate(items[i], lines[j], receiptPaper);
                }
            }
        }

        // Candidates that would yield different facts make the match ambiguous.
        var perItemCandidates = new bool[items.Count];
        var signatures = new string?[lines.Count];
        for (var i = 0; i < items.Count; i++)
        {
            if (matched[i] >= 0)
                continue;
            string? signature = null;
            for (var j = 0; j < lines.Count; j++)
            {
                if (!Assignable(i, j))
                    continue;
                // Each line's signature is computed once and cached, and a line without facts
                // caches an empty signature that no serialized object equals. Candidates are
                // compared only by the facts they would yield.
                var value = signatures[j] ??= Facts(lines[j], lines)?.ToJsonString() ?? string.Empty;
                signature ??= value;
                if (!string.Equals(signature, value, StringComparison.Ordinal))
                {
                    // In per-item mode the item is flagged and left unmatched instead of failing
                    // the call.
                    if (!perItem) return null;
                    perItemCandidates[i] = true;
                    break;
                }
            }
        }

        if (receiptPaper &&
            direction == TicketResolveDirectionV1.Forward &&
            !perItem &&
            own is null &&
            items.Count > 0 &&
            items.Count == lines.Count &&
            Enumerable.Range(0, items.Count).All(i => matched[i] == i || (matched[i] < 0 && !used[i] && IsCandidate(items[i], lines[i], receiptPaper))))
        {
            for (var i = 0; i < items.Count; i++)
                matched[i] = i;
        }
        else
        {
            for (var i = 0; i < items.Count; i++)
            {
                if (matched[i] >= 0 || perItemCandidates[i]) continue;
                var pick = -1;
                for (var j = 0; j < lines.Count; j++)
                {
                    if (!Assignable(i, j))
                        continue;
                    pick = j;
                    if (direction == TicketResolveDirectionV1.Forward)
                        break;
                }

                if (pick < 0)
                {
                    if (!perItem)
                        return null;
                    continue;
                }
                matched[i] = pick;
                used[pick] = true;
            }
        }

        // Menus that an unmatched item could still belong to are not named on matched lines.
        HashSet<string>? menuKeys = null;
        // Only per-item mode can leave items unmatched at this point, so menuKeys stays null
        // otherwise.
        if (perItem)
        {
            for (var i = 0; i < items.Count; i++)
            {
                if (matched[i] >= 0) continue;
                for (var j = 0; j < lines.Count; j++)
                {
                    if (!Assignable(i, j))
                        continue;
                    var key = MenuKey(lines[j]);
                    if (key is null) continue;
                    (menuKeys ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Add(key);
                }
            }
        }

        var resolved = ImmutableArray.CreateBuilder<JsonObject>(items.Count);
        foreach (var matchIndex in matched)
        {
            // Facts builds a fresh object on each call, so removing the menu below touches no
            // cached signature and no other entry.
            JsonObject? facts = matchIndex >= 0 ? Facts(lines[matchIndex], lines) : null;
            if (facts is not null && menuKeys is not null)
            {
                var key = MenuKey(lines[matchIndex]);
                if (key is not null && menuKeys.Contains(key))
                {
                    facts.Remove("menu");
                    // A line whose only fact was its menu then yields a null entry.
                    if (facts.Count == 0) facts = null;
                }
            }

            resolved.Add(facts);
        }

        // MoveToImmutable needs the count to equal the capacity, and matched has exactly one slot
        // per item.
        return resolved.MoveToImmutable();

        // The ambiguity, greedy and menu passes all use this, and it reads used as it stands at
        // call time. own is non-null whenever ownOnly is set.
        bool Assignable(int i, int j)
        {
            if (used[j] || !IsCandidate(items[i], lines[j], receiptPaper))
                return false;
            if (!ownOnly[i])
                return true;
            var lineId = lines[j].LineId;
            return lineId is not null && own!.Contains(lineId);
        }
    }

    /// <summary>
    /// A missing instance reads as 0, so MenuId M1 with no instance gives M1:0. Facts builds its
    /// menu key the same way.
    /// </summary>
    private static string? MenuKey(TicketOrderLineV1 line) =>
        string.IsNullOrWhiteSpace(line.MenuId)
            ? null
            : line.MenuId + ":" + line.MenuInstance.GetValueOrDefault().ToString(CultureInfo.InvariantCulture);

    private static bool IsCandidate(JsonObject item, TicketOrderLineV1 line, bool receiptPaper)
    {
        // A present productStableSyncId, even a null one, must agree with the line. A null value
        // requires a line without a stable id; otherwise the ids compare case-insensitively. An
        // absent property skips this check.
        if (item.TryGetPropertyValue("productStableSyncId", out var stableNode))
        {
            var stable = TicketPayloadReaderV1.String(item, "productStableSyncId");
            if (stableNode is null || stable is null
                    ? line.ProductStableSyncId is not null
                    : !string.Equals(line.ProductStableSyncId, stable, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        if (!NameMatches(item, line)) return false;

        if (receiptPaper)
        {
            // Only receipt paper checks quantity and price. A missing qty counts as 1, and price
            // is compared only when both the item and the line have a value.
            if (!QuantityMatches(item, line)) return false;

            if (item["unitPrice"] is not null &&
                line.UnitPrice is { } unitPrice &&
                TicketPayloadReaderV1.Decimal(item, "unitPrice") is { } itemUnitPrice &&
                itemUnitPrice != unitPrice) return false;
        }

        return true;
    }

    private static bool NameMatches(JsonObject item, TicketOrderLineV1 line)
    {
        var name = TicketPayloadReaderV1.String(item, "name");
        // Names compare exactly; for product Latte with variant Large, both Latte and Latte
        // (Large) match.
        return name is not null &&
               (string.Equals(name, line.ProductName, StringComparison.Ordinal) ||
                (!string.IsNullOrWhiteSpace(line.VariantName) &&
                 string.Equals(name, line.ProductName + " (" + line.VariantName + ")", StringComparison.Ordinal)));
    }

    private static bool QuantityMatches(JsonObject item, TicketOrderLineV1 line) =>
        (TicketPayloadReaderV1.Decimal(item, "qty") ?? decimal.One) == line.Quantity;

    private static JsonObject? Facts(TicketOrderLineV1 line, IReadOnlyList<TicketOrderLineV1> lines)
    {
        var doc = new JsonObject();
        if (!string.IsNullOrWhiteSpace(line.VariantName))
            doc["variantName"] = line.VariantName;
        if (!string.IsNullOrWhiteSpace(line.MenuId))
        {
            // A line without a stable product id is its own menu header. A part uses the first
            // such line with the same menu id, ignoring case, and the same instance; when none
            // exists, the menu name is left out.
            var header = line.ProductStableSyncId is null
                ? line
                : lines.FirstOrDefault(other =>
                    other.ProductStableSyncId is null &&
                    string.Equals(other.MenuId, line.MenuId, StringComparison.OrdinalIgnoreCase) &&
                    other.MenuInstance == line.MenuInstance);
            var menu = new JsonObject
            {
                ["key"] = line.MenuId + ":" + line.MenuInstance.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
                ["role"] = line.ProductStableSyncId is null ? "header" : "part"
            };
            if (header is not null)
                menu["name"] = header.ProductName;
            doc["menu"] = menu;
        }

        // Null when the line has neither a variant nor a menu.
        return doc.Count == 0 ? null : doc;
    }
}

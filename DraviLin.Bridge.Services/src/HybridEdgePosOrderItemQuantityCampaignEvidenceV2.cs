/*
 * Checks and applies campaign repricing evidence for the "order.item-quantity-updated" and
 * "order.item-added" commands. MapSignedLedger picks the one ledger order that matches a signed
 * order snapshot and maps it to a runtime ledger with at most one live manual discount.
 * RequireSameOrder compares two order snapshots through normalized JSON and names the paths that
 * differ. ReadResult extracts a "campaignRepricing" object from a stored order-snapshot overlay
 * entry and runs it through ValidateResult. ApplyResult then writes the validated amounts onto the
 * previous ledger entries.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal static partial class HybridEdgePosOrderItemQuantityCampaignEvidenceV2
{
    /// <summary>
    /// ReadResult uses this to ignore overlay entries from every other command type.
    /// </summary>
    internal static bool IsRepricingCommandType(string commandType)
        => commandType is "order.item-quantity-updated" or "order.item-added";

    internal static PosOrderCampaignLedgerSnapshot MapSignedLedger(
        PosDiscountLedgerPayloadV1 payload,
        PosOpenOrderSnapshot signedOrder)
    {
        // Take(2) is enough to tell apart none, exactly one, and duplicate matches. For example,
        // two ledger orders sharing the id give a length of 2 and throw.
        var orders = payload.Orders.Where(order => string.Equals(order.OrderStableSyncId, signedOrder.OrderStableSyncId, StringComparison.Ordinal)).Take(2).ToArray();
        // A single match still throws when TryComposeAppliedCampaigns returns null for it against
        // the signed order.
        if (orders.Length != 1 ||
            HybridEdgeLocalOperationalOrderReadService.TryComposeAppliedCampaigns(orders[0], signedOrder) is null)
        {
            throw new InvalidDataException("The quantity campaign ledger does not match its signed floor.");
        }

        var mapped = HybridEdgePosOrderCampaignRuntimeMapperV2.MapLedger(orders[0]);
        // SingleOrDefault yields null when no unreversed manual discount exists and throws when
        // there is more than one. An unreversed entry without a source operation id throws the
        // invalid-result exception.
        return mapped with
        {
            ManualDiscount = orders[0].ManualDiscounts
                .Where(entry => !entry.IsReversed)
                .Select(entry => new PosOrderQuantityManualDiscount(
                    entry.SourceOperationId ?? throw Invalid(),
                    entry.Amount,
                    entry.DiscountType,
                    entry.PercentValue))
                .SingleOrDefault()
        };
    }

    /// <summary>
    /// Duplicate item ids in the expected order make ToDictionary throw. An actual item at version
    /// 1 takes the expected item's version before comparison: if expected item A is at version 4
    /// and actual A is at 1, A compares as version 4.
    /// </summary>
    internal static void RequireSameOrder(PosOpenOrderSnapshot expected, PosOpenOrderSnapshot actual)
    {
        var currentItems = expected.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        actual = actual with
        {
            Items = actual.Items.Select(item => item.Version == 1 && currentItems.TryGetValue(item.OrderItemStableSyncId, out var current) ? item with { Version = current.Version } : item).ToImmutableArray()
        };
        var left = JsonSerializer.SerializeToElement(PosOrderItemNoteRuntimeAdapter.NormalizeCurrentOrder(expected));
        var right = JsonSerializer.SerializeToElement(PosOrderItemNoteRuntimeAdapter.NormalizeCurrentOrder(actual));
        // Both sides pass through the same normalization first, so only differences that survive
        // normalization cause a throw.
        if (!JsonElement.DeepEquals(left, right))
        {
            // The message lists the paths of the differing fields, for example "Items[0].Price".
            throw new InvalidDataException("The quantity campaign current order is not exact. Fields=" + string.Join(',', DifferentFields(left, right, string.Empty)));
        }
    }

    /// <summary>
    /// Walks both JSON trees and yields dotted or indexed paths where they differ. Only the left
    /// side's properties are enumerated, so a property present only on the right is not reported by
    /// name. Arrays of different lengths are reported as the array path itself. A differing
    /// ".Version" leaf reports both numbers, as in "Items[0].Version(current=4,ledger=3)".
    /// </summary>
    private static IEnumerable<string> DifferentFields(JsonElement left, JsonElement right, string path)
    {
        if (JsonElement.DeepEquals(left, right))
        {
            yield break;
        }
        if (left.ValueKind == JsonValueKind.Object && right.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in left.EnumerateObject())
            {
                var name = path.Length == 0 ? property.Name : path + "." + property.Name;
                if (!right.TryGetProperty(property.Name, out var other))
                {
                    yield return name;
                    continue;
                }
                foreach (var difference in DifferentFields(property.Value, other, name))
                {
                    yield return difference;
                }
            }
            yield break;
        }
        if (left.ValueKind == JsonValueKind.Array && right.ValueKind == JsonValueKind.Array && left.GetArrayLength() == right.GetArrayLength())
        {
            for (var index = 0; index < left.GetArrayLength(); index++)
            {
                foreach (var difference in DifferentFields(left[index], right[index], $"{path}[{index}]"))
                {
                    yield return difference;
                }
            }
            yield break;
        }
        if (path.EndsWith(".Version", StringComparison.Ordinal) && left.TryGetInt64(out var leftVersion) && right.TryGetInt64(out var rightVersion))
        {
            yield return $"{path}(current={leftVersion},ledger={rightVersion})";
            yield break;
        }
        yield return path;
    }

    /// <summary>
    /// Returns null when the command type is not a repricing type, the payload kind is not an
    /// open-order snapshot, or the payload has no "campaignRepricing" property. Deserialization
    /// rejects unknown members, and the result is validated against the parsed order and the
    /// entry's previous aggregate version. The payload buffer is zeroed on every path.
    /// </summary>
    internal static PosOrderItemQuantityCampaignRepricingResult? ReadResult(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        if (!IsRepricingCommandType(entry.CommandType) || entry.PayloadKind != "pos-open-order-snapshot-v1")
        {
            return null;
        }
        var order = HybridEdgeLocalOperationalOrderReadService.ParseExactOrderSnapshotEntry(entry);
        var payload = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            using var document = JsonDocument.Parse(payload);
            if (!document.RootElement.TryGetProperty("campaignRepricing", out var value))
            {
                return null;
            }
            var result = JsonSerializer.Deserialize<PosOrderItemQuantityCampaignRepricingResult>(
                value,
                new JsonSerializerOptions { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow })
                ?? throw Invalid();
            ValidateResult(result, order, entry.PreviousAggregateVersion);
            return result;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
        }
    }

    internal static ImmutableArray<PosOrderCampaignLedgerEntry> ApplyResult(PosOrderItemQuantityCampaignRepricingResult result, IEnumerable<PosOrderCampaignLedgerEntry> previousEntries)
    {
        // Both sides are sorted by campaign id and then source operation id, so the sequence check
        // ignores input order but still requires the same entries.
        var current = previousEntries.OrderBy(entry => entry.CampaignStableSyncId, StringComparer.Ordinal).ThenBy(entry => entry.SourceOperationId, StringComparer.Ordinal).ToArray();
        var expected = result.PreviousLedger.Campaigns.OrderBy(entry => entry.CampaignStableSyncId, StringComparer.Ordinal).ThenBy(entry => entry.SourceOperationId, StringComparer.Ordinal).ToArray();
        if (!current.SequenceEqual(expected))
        {
            throw Invalid();
        }
        // ToDictionary throws on duplicate keys, and the indexer below throws for a live entry
        // that has no repriced counterpart. Only a result that has passed ValidateResult
        // guarantees neither happens.
        var repriced = result.Entries.ToDictionary(
            entry => (entry.CampaignStableSyncId, entry.SourceOperationId));
        // Reversed entries are kept as they are; each live entry keeps all its fields except the
        // discount amount, which comes from the result.
        return current.Select(entry => entry.IsReversed
            ? entry
            : entry with { DiscountAmount = repriced[(entry.CampaignStableSyncId, entry.SourceOperationId)].Materialization.DiscountAmount })
            .ToImmutableArray();
    }

    /// <summary>
    /// A repricing result belongs to the order at the version before the change: its previous
    /// ledger names that order and version, and it reprices each live campaign of that ledger
    /// exactly once, from the amount the ledger held, to a non-negative amount. Throws otherwise.
    /// </summary>
    internal static void ValidateResult(
        PosOrderItemQuantityCampaignRepricingResult result,
        PosOpenOrderSnapshot order,
        long expectedPreviousVersion)
    {
        ArgumentNullException.ThrowIfNull(order);
        // A null ManualDiscountAmount passes, because the pattern matches only a non-null negative
        // value.
        if (result?.PreviousLedger is not { } ledger
            || ledger.Campaigns.IsDefault
            || result.Entries.IsDefault
            || !string.Equals(ledger.OrderStableSyncId, order.OrderStableSyncId, StringComparison.Ordinal)
            || ledger.Version != expectedPreviousVersion
            || result.ManualDiscountAmount is < 0m)
        {
            throw Invalid();
        }

        // Two live campaigns with the same key make ToDictionary throw an ArgumentException rather
        // than the invalid-result exception.
        var live = ledger.Campaigns
            .Where(entry => !entry.IsReversed)
            .ToDictionary(entry => (entry.CampaignStableSyncId, entry.SourceOperationId));
        // The equal count, together with the uniqueness and membership checks below, means each
        // live campaign is repriced exactly once. For example, live {A,B} against entries {A,A}
        // passes the count but fails when A is seen the second time.
        if (result.Entries.Length != live.Count)
        {
            throw Invalid();
        }
        var seen = new HashSet<(string, string)>();
        foreach (var entry in result.Entries)
        {
            var key = (entry.CampaignStableSyncId, entry.SourceOperationId);
            if (entry.Materialization is null
                || !seen.Add(key)
                || !live.TryGetValue(key, out var previous)
                || previous.DiscountAmount != entry.PreviousDiscountAmount
                || entry.Materialization.DiscountAmount < 0m)
            {
                throw Invalid();
            }
        }
    }

    /// <summary>
    /// Every validation failure in this class shares this one message, so a caller cannot tell
    /// which check failed.
    /// </summary>
    private static InvalidDataException Invalid() => new("The protected quantity campaign repricing result is invalid.");
}

/*
 * Checks a persisted campaign ledger against an open order and catalog, and recomputes active
 * campaign discounts for changed items. HasValidEvidence returns false on any inconsistency.
 * Reprice rebuilds a create command from the ledger's active entries and runs it through
 * PosOrderCampaignMaterializer. CreateResult pairs each active ledger entry with its recomputed
 * materialization. CreateResult looks up every active campaign in the materializations, so it
 * needs an accepted result that covers them all.
 */
using System.Collections.Immutable;
using System.Linq;

namespace DraviLin.PosKernel;

/// <summary>
/// Revalidates campaign evidence only for a line whose money amount is changing. Every retained
/// campaign identity must have a positive ledger amount and exact signed snapshot evidence; any
/// orphan or mismatch, including scale-changing monetary equality, fails closed before mutation.
/// </summary>
internal static class PosOrderCampaignRepricing
{
    private const int MaximumIdentityLength = 256;

    internal static bool HasValidEvidence(
        PosOpenOrderSnapshot order,
        PosCatalogSnapshot catalog,
        PosOrderCampaignLedgerSnapshot ledger)
    {
        // Verifies in turn: a well-formed catalog hash, non-null catalog arrays, a ledger matching
        // the order's identity and version, manual-discount consistency, and matching paid totals.
        if (!IsLowercaseSha256(catalog.SnapshotHash) ||
            catalog.Products.IsDefault || catalog.Campaigns.IsDefault ||
            catalog.Products.Any(product => product is null) ||
            catalog.Campaigns.Any(campaign => campaign is null) ||
            ledger.Campaigns.IsDefault ||
            ledger.OrderStableSyncId != order.OrderStableSyncId ||
            ledger.Version != order.Version ||
            (ledger.ManualDiscount is { } manual
                ? !manual.IsValid || manual.Amount != ledger.ManualDiscountAmount
                : ledger.ManualDiscountAmount != 0) ||
            ledger.TenderPaidTotal != order.AmountPaid ||
            (order.HasCampaignHistory !=
                ledger.Campaigns.Any(entry => entry is not null && !entry.IsReversed) &&
            order.HasCampaignHistory != (ledger.Campaigns.Length > 0)))
        {
            return false;
        }

        // A (campaign, source) pair may appear only once. A campaign may have several reversed
        // entries but at most one active entry.
        var pairs = new HashSet<(string Campaign, string Source)>();
        var activeCampaigns = new HashSet<string>(StringComparer.Ordinal);
        // The manual amount plus all active entries must equal the order's discount. Decimal
        // equality ignores scale, so 10.0 equals 10.00.
        decimal suppliedDiscount = ledger.ManualDiscountAmount;
        foreach (var entry in ledger.Campaigns)
        {
            if (entry is null || !IsCanonicalStableId(entry.CampaignStableSyncId) ||
                !IsCampaignSourceIdentity(entry.SourceOperationId) ||
                !IsMoneyInRange(entry.DiscountAmount) || entry.DiscountAmount <= 0 ||
                RoundMoney(entry.DiscountAmount) != entry.DiscountAmount ||
                !pairs.Add((entry.CampaignStableSyncId, entry.SourceOperationId)))
            {
                return false;
            }
            if (!entry.IsReversed)
            {
                if (!activeCampaigns.Add(entry.CampaignStableSyncId)) return false;
                try { suppliedDiscount = checked(suppliedDiscount + entry.DiscountAmount); }
                catch (OverflowException) { return false; }
            }
        }

        return suppliedDiscount == order.DiscountAmount;
    }

    internal static PosOrderCampaignMaterializationResult Reprice(
        PosKernelExecutionContext context,
        PosOpenOrderSnapshot order,
        PosCatalogSnapshot catalog,
        PosOrderCampaignLedgerSnapshot ledger,
        ImmutableArray<PosOpenOrderItemSnapshot> items,
        decimal totalAmount)
    {
        // Sorting by campaign and then by source gives the same order that CreateResult uses,
        // keeping the running-discount caps reproducible.
        var orderedIdentities = ledger.Campaigns
            .Where(entry => !entry.IsReversed)
            .OrderBy(entry => entry.CampaignStableSyncId, StringComparer.Ordinal)
            .ThenBy(entry => entry.SourceOperationId, StringComparer.Ordinal)
            .Select(entry => entry.CampaignStableSyncId)
            .ToImmutableArray();
        var command = new PosOrderCreateCommand(
            order.OrderType,
            order.TableStableSyncId,
            ImmutableArray<PosOrderItemCreateCommand>.Empty,
            orderedIdentities);
        // Complimentary items are left out, so their products, categories and quantities count
        // toward no campaign rule.
        var lines = items.Where(item => item.Complimentary is null).Select(item => new PosOrderCreateLineResult(
            Guid.ParseExact(item.OrderItemStableSyncId, "D"),
            item.ProductStableSyncId,
            item.Quantity,
            item.UnitPrice,
            item.OptionsExtraPerUnit,
            item.ExtraChargePerUnit,
            item.TotalPrice,
            0,
            item.TotalPrice)).ToImmutableArray();
        try
        {
            // The context's creation time becomes the apply time, so it must carry a zero offset
            // or the materializer rejects it.
            return PosOrderCampaignMaterializer.Materialize(
                command, catalog, lines, order.OrderType, totalAmount, context.CreatedAtUtc);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or OverflowException)
        {
            return PosOrderCampaignMaterializationResult.Reject(
                "campaign-repricing-snapshot-invalid",
                "Campaign repricing evidence is invalid or exceeds persisted bounds.");
        }
    }

    internal static PosOrderItemQuantityCampaignRepricingResult CreateResult(
        PosOrderCampaignLedgerSnapshot ledger,
        PosOrderCampaignMaterializationResult materialized,
        decimal? manualDiscountAmount)
    {
        // ToDictionary throws if the materializations repeat an identity.
        var byCampaign = materialized.Materializations.ToDictionary(
            entry => entry.CampaignStableSyncId, StringComparer.Ordinal);
        var active = ledger.Campaigns
            .Where(entry => !entry.IsReversed)
            .OrderBy(entry => entry.CampaignStableSyncId, StringComparer.Ordinal)
            .ThenBy(entry => entry.SourceOperationId, StringComparer.Ordinal)
            .Select(entry => new PosOrderItemQuantityCampaignRepricingEntry(
                entry.CampaignStableSyncId,
                entry.SourceOperationId,
                entry.DiscountAmount,
                byCampaign[entry.CampaignStableSyncId]))
            .ToImmutableArray();
        return new PosOrderItemQuantityCampaignRepricingResult(
            ledger, active)
        { ManualDiscountAmount = manualDiscountAmount };
    }

    /// <summary>
    /// Accepts 1 to 256 characters drawn only from ASCII letters, digits and the characters - . : _
    /// ~.
    /// </summary>
    private static bool IsCampaignSourceIdentity(string value)
    {
        return value is not null && value.Length is > 0 and <= MaximumIdentityLength &&
            value.All(static character => char.IsAsciiLetterOrDigit(character) ||
                character is '-' or '.' or ':' or '_' or '~');
    }

    /// <summary>
    /// The value must round-trip exactly through the "D" format, which rejects uppercase hex,
    /// braces and the all-zero Guid.
    /// </summary>
    private static bool IsCanonicalStableId(string? value)
    {
        return value is not null && Guid.TryParseExact(value, "D", out var parsed) &&
            parsed != Guid.Empty &&
            string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);
    }

    /// <summary>
    /// Exactly 64 characters, each a digit or a lowercase a–f.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
    {
        return value is not null && value.Length == 64 && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    private static bool IsMoneyInRange(decimal value) =>
        value >= 0 && value <= MaximumPersistedMoney;

    private static decimal RoundMoney(decimal value) =>
        decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// This is the largest value with 15 integer digits and 2 fraction digits.
    /// </summary>
    private const decimal MaximumPersistedMoney = 999_999_999_999_999.99m;
}

/*
 * Turns a client's list of campaign identities into per-campaign discount amounts checked against
 * a signed catalog snapshot, or into a single rejection. Materialize checks its inputs, indexes
 * the snapshot's campaigns by identity, and derives the order's product, category and quantity
 * facts. It then walks the requested identities in order, running ValidateEligibility on each,
 * computing and capping its amount, and recording a canonical JSON snapshot with its hash. A
 * running discount makes each later campaign take only what earlier ones left of the order total.
 * The first failure returns a rejection, and any amounts already built are discarded.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>
/// Either Accepted is false with a code and message, or it is true with the summed discount and one
/// materialization per applied campaign.
/// </summary>
public sealed record PosOrderCampaignMaterializationResult(
    bool Accepted,
    string? RejectionCode,
    string? RejectionMessage,
    decimal TotalDiscountAmount,
    ImmutableArray<PosOrderCampaignMaterialization> Materializations)
{
    /// <summary>
    /// A rejection always carries a zero total and an empty list, so a caller cannot apply part of
    /// a failed set of discounts.
    /// </summary>
    public static PosOrderCampaignMaterializationResult Reject(string code, string message) =>
        new(false, code, message, 0, ImmutableArray<PosOrderCampaignMaterialization>.Empty);
}

/// <summary>
/// Campaigns are deliberately materialized before tender orchestration. This prevents a client
/// from presenting a lower tender snapshot and then discovering a higher valid campaign discount
/// while already executing an offline payment workflow.
/// </summary>
public static class PosOrderCampaignMaterializer
{
    public static PosOrderCampaignMaterializationResult Materialize(
        PosOrderCreateCommand command,
        PosCatalogSnapshot catalog,
        IReadOnlyList<PosOrderCreateLineResult> lines,
        string normalizedOrderType,
        decimal orderTotal,
        DateTimeOffset trustedApplyTimeUtc)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(lines);
        // A default (uninitialized) array is rejected, but an empty one is accepted with no
        // discount before the catalog is even examined.
        if (command.AppliedCampaignStableSyncIds.IsDefault)
        {
            return PosOrderCampaignMaterializationResult.Reject(
                "campaign-intent-invalid", "Campaign intent collection must be present.");
        }
        if (command.AppliedCampaignStableSyncIds.IsEmpty)
        {
            return new PosOrderCampaignMaterializationResult(
                true, null, null, 0, ImmutableArray<PosOrderCampaignMaterialization>.Empty);
        }
        if (catalog.Campaigns.IsDefault)
        {
            return PosOrderCampaignMaterializationResult.Reject(
                "campaign-snapshot-unavailable", "Campaign intent requires exact signed campaign definitions.");
        }
        // The same instant given with a nonzero offset, such as +02:00, is still rejected.
        if (trustedApplyTimeUtc.Offset != TimeSpan.Zero)
        {
            return PosOrderCampaignMaterializationResult.Reject(
                "campaign-apply-time-invalid", "Campaign apply time must be UTC.");
        }

        Dictionary<string, PosCatalogCampaignSnapshot> byId;
        try
        {
            // ToDictionary throws ArgumentException on a repeated key, which becomes the duplicate
            // rejection. Identities are compared ordinally, so case-differing ids are distinct.
            byId = catalog.Campaigns.ToDictionary(campaign => campaign.StableSyncId, StringComparer.Ordinal);
        }
        catch (ArgumentException)
        {
            return PosOrderCampaignMaterializationResult.Reject(
                "campaign-snapshot-duplicate", "Signed campaign identities must be unique.");
        }
        var productIds = lines
            .Select(line => line.ProductStableSyncId)
            .Where(productId => productId is not null)
            .Select(productId => productId!)
            .ToHashSet(StringComparer.Ordinal);
        // Categories come only from catalog products whose id appears on a line. Lines with no
        // product id, or with an id missing from the catalog, add no category.
        var categoryIds = catalog.Products
            .Where(product => productIds.Contains(product.StableSyncId))
            .Select(product => product.CategoryStableSyncId)
            .Where(category => category is not null)
            .Select(category => category!)
            .ToHashSet(StringComparer.Ordinal);
        // The quantity sums every line, including lines without a product id, and is used only by
        // MinimumQuantity rules.
        var totalQuantity = lines.Sum(line => line.Quantity);
        var builder = ImmutableArray.CreateBuilder<PosOrderCampaignMaterialization>();
        decimal runningDiscount = 0;

        foreach (var identity in command.AppliedCampaignStableSyncIds)
        {
            if (!byId.TryGetValue(identity, out var campaign))
            {
                return PosOrderCampaignMaterializationResult.Reject(
                    "campaign-snapshot-unavailable", "Every campaign intent must resolve in the exact signed snapshot.");
            }
            var eligibility = ValidateEligibility(
                campaign, normalizedOrderType, productIds, categoryIds, totalQuantity, orderTotal, trustedApplyTimeUtc);
            if (eligibility is not null) return eligibility;

            decimal amount;
            try
            {
                // Percentage is computed on the whole order total: for example, 10% of 84.55 is
                // 8.455, which rounds to 8.46. An unknown kind yields 0, although
                // ValidateEligibility has already rejected such kinds. A decimal overflow here
                // becomes the out-of-range rejection.
                amount = campaign.Kind switch
                {
                    "Percentage" => RoundMoney(orderTotal * campaign.DiscountValue / 100m),
                    "FixedAmount" => RoundMoney(campaign.DiscountValue),
                    _ => 0,
                };
            }
            catch (OverflowException)
            {
                return PosOrderCampaignMaterializationResult.Reject("campaign-discount-out-of-range", "Campaign discount exceeds the canonical money range.");
            }
            if (campaign.MaximumDiscountAmount is { } maximum)
            {
                amount = Math.Min(amount, RoundMoney(maximum));
            }
            // The amount is clamped to what is left of the order. With a total of 20, a fixed 15
            // followed by a fixed 10 gives 15 and then 5. A third campaign would get 0, and that
            // rejects the whole request.
            amount = RoundMoney(Math.Min(amount, Math.Max(0, orderTotal - runningDiscount)));
            // A zero or negative result, for example from a negative DiscountValue, rejects the
            // order rather than skipping the campaign.
            if (amount <= 0)
            {
                return PosOrderCampaignMaterializationResult.Reject(
                    "campaign-not-applicable", "Campaign produces no discount for this order snapshot.");
            }

            // Embedding the catalog hash in the snapshot ties the recorded campaign definition to
            // the exact signed catalog it came from.
            var snapshot = CreateCanonicalSnapshot(catalog.SnapshotHash, campaign);
            builder.Add(new PosOrderCampaignMaterialization(
                campaign.StableSyncId,
                campaign.Name,
                campaign.Kind,
                amount,
                snapshot.Sha256Hex,
                Encoding.UTF8.GetString(snapshot.CanonicalUtf8.AsSpan())));
            runningDiscount = RoundMoney(runningDiscount + amount);
        }

        return new PosOrderCampaignMaterializationResult(
            true, null, null, runningDiscount, builder.ToImmutable());
    }

    /// <summary>
    /// Returns null when the campaign may be applied, or otherwise the rejection to return. Static
    /// eligibility is checked first, then time and amount bounds, then each rule.
    /// </summary>
    private static PosOrderCampaignMaterializationResult? ValidateEligibility(
        PosCatalogCampaignSnapshot campaign,
        string orderType,
        System.Collections.Generic.IReadOnlySet<string> productIds,
        System.Collections.Generic.IReadOnlySet<string> categoryIds,
        decimal totalQuantity,
        decimal orderTotal,
        DateTimeOffset applyTimeUtc)
    {
        if (!campaign.IsActive || !campaign.IsCurrentlyEffective ||
            campaign.EvaluationMode != "LocalDeterministic" ||
            campaign.Kind is not ("Percentage" or "FixedAmount") || campaign.Rules.IsDefault)
        {
            return PosOrderCampaignMaterializationResult.Reject(
                "campaign-cloud-evaluation-required", "Campaign is not eligible for deterministic branch evaluation.");
        }
        // The start and end bounds are inclusive. The minimum order amount is compared with the
        // order total before any discount.
        if (applyTimeUtc < campaign.StartAtUtc || applyTimeUtc > campaign.EndAtUtc ||
            !MatchesSchedule(campaign, applyTimeUtc) ||
            campaign.MinimumOrderAmount is { } min && orderTotal < min)
        {
            return PosOrderCampaignMaterializationResult.Reject(
                "campaign-not-currently-effective", "Campaign is outside its signed amount or schedule bounds.");
        }
        foreach (var rule in campaign.Rules)
        {
            // A guarded case whose guard fails falls through to false. Examples are a Product rule
            // with a null entity or a MinimumQuantity rule with a non-positive value.
            var matches = rule.Kind switch
            {
                "Product" when rule.EntityStableSyncId is not null => productIds.Contains(rule.EntityStableSyncId),
                "Category" when rule.EntityStableSyncId is not null => categoryIds.Contains(rule.EntityStableSyncId),
                "MinimumQuantity" when rule.Value is { } value && value > 0 => totalQuantity >= value,
                "OrderType" => MatchesCanonicalList(rule.TextValue, orderType),
                _ => false,
            };
            // A rule with an unknown kind or operator rejects the campaign as needing cloud
            // evaluation, not as an unmet rule.
            if (rule.Kind is not ("Product" or "Category" or "MinimumQuantity" or "OrderType") ||
                rule.OperatorName is not ("Include" or "Exclude"))
            {
                return PosOrderCampaignMaterializationResult.Reject(
                    "campaign-cloud-evaluation-required", "Campaign contains a rule that has no branch-safe interpretation.");
            }
            // Every rule must pass. Include requires a match and Exclude requires its absence, so
            // an Exclude rule on a category present in the order rejects the campaign.
            if (rule.OperatorName == "Include" ? !matches : matches)
            {
                return PosOrderCampaignMaterializationResult.Reject(
                    "campaign-rule-not-satisfied", "Order snapshot does not satisfy the signed campaign rules.");
            }
        }
        return null;
    }

    private static bool MatchesSchedule(PosCatalogCampaignSnapshot campaign, DateTimeOffset applyTimeUtc)
    {
        // Weekday and time-of-day windows are judged in business local time, not in UTC.
        var local = PosBusinessLocalTime.FromUtc(applyTimeUtc);
        int isoDay = PosBusinessLocalTime.IsoDayOfWeek(local);
        // A default or empty weekday list allows any day.
        if (!campaign.ValidIsoWeekDays.IsDefaultOrEmpty && !campaign.ValidIsoWeekDays.Contains(isoDay)) return false;
        if (campaign.ValidFromTime is null && campaign.ValidToTime is null) return true;
        // Exactly one time bound set never matches.
        if (campaign.ValidFromTime is null || campaign.ValidToTime is null) return false;
        var value = local.TimeOfDay;
        // The bounds are inclusive. When From is later than To, the window wraps past midnight:
        // 22:00–02:00 matches 23:30 and 01:00 but not 12:00.
        return campaign.ValidFromTime <= campaign.ValidToTime
            ? value >= campaign.ValidFromTime && value <= campaign.ValidToTime
            : value >= campaign.ValidFromTime || value <= campaign.ValidToTime;
    }

    /// <summary>
    /// The text is a comma list whose entries are trimmed and compared ordinally, so "DineIn,
    /// TakeAway" matches "TakeAway".
    /// </summary>
    private static bool MatchesCanonicalList(string? value, string expected) =>
        value is not null && value.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Any(item => string.Equals(item.Trim(), expected, StringComparison.Ordinal));

    /// <summary>
    /// The serialized document carries a schema version and the catalog hash beside the whole
    /// campaign record. The caller reads the hash and canonical bytes from the created payload.
    /// </summary>
    private static DeterministicPayload CreateCanonicalSnapshot(
        string catalogSnapshotSha256,
        PosCatalogCampaignSnapshot campaign) =>
        DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            SchemaVersion = 1,
            CatalogSnapshotSha256 = catalogSnapshotSha256,
            Campaign = campaign,
        }));

    /// <summary>
    /// Rounds half away from zero to two places, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}

/*
 * Holds a catalog snapshot of products, campaigns and menus, with a per-product tax-rate map left
 * out of JSON; ForTaxPolicy copies it so products take their mapped rate when the policy enables
 * product tax rates.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraviLin.PosKernel;

public sealed record PosCatalogSnapshot(
    string SnapshotHash,
    ImmutableArray<PosCatalogProductSnapshot> Products,
    bool HasConfiguredCampaigns = false,
    ImmutableArray<PosCatalogCampaignSnapshot> Campaigns = default,
    ImmutableArray<PosCatalogMenuSnapshot> Menus = default)
{
    [JsonIgnore]
    public ImmutableDictionary<string, decimal>? ProductTaxRates { get; init; }

    public PosCatalogSnapshot ForTaxPolicy(PosKernelBusinessPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // Returns this unchanged when the policy has product tax rates off, no map was set, or
        // Products is a default array, which could not be enumerated.
        if (!policy.ProductTaxRates || ProductTaxRates is null || Products.IsDefault)
            return this;

        var rates = ProductTaxRates;
        var products = Products.Select(product =>
        {
            // An explicit TaxPercentage wins, and a mapped rate equal to the policy default is
            // skipped: with a default of 19, a mapped 7 is set, while a mapped 19 leaves
            // TaxPercentage as it was.
            if (product is null || product.TaxPercentage.HasValue || !rates.TryGetValue(product.StableSyncId, out var rate)
                || rate == policy.DefaultTaxPercentage)
            {
                return product!;
            }

            return product with { TaxPercentage = rate };
        }).ToImmutableArray();
        return this with { Products = products };
    }
}

/*
 * Validates a canonical UTF-8 POS catalog payload against a trusted digest and the active
 * principal, then maps its catalog section into an immutable, deterministically ordered
 * PosCatalogSnapshot. As in the bootstrap mapper, the digest is checked before a static
 * per-principal cache is consulted, and parsing happens only on a miss. Products, variants and
 * options are reduced to active entries, while campaigns and menus are kept whole with their
 * flags. Contradictions in variant flags, stock sources or option identities are rejected through
 * PosCatalogSnapshotMappingException codes. Each helper reads the parsed PosCatalogDataV1 and
 * builds one part of the snapshot.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.PosKernel.EdgeAdapter;

public static class PosCatalogSnapshotMapper
{
    /// <summary>
    /// This cache is separate from the bootstrap mapper's and is shared by every call in the
    /// process; its key includes the principal fields.
    /// </summary>
    private static readonly CanonicalSnapshotCache<PosCatalogSnapshot> Snapshots = new();

    public static PosCatalogSnapshot MapCanonicalPayloadWithTrustedDigest(
        ReadOnlyMemory<byte> canonicalPayloadUtf8,
        string expectedPayloadSha256,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion)
    {
        // The digest is checked before TryGet, so a cache hit cannot be reached with bytes that do
        // not hash to the expected value.
        EnsurePayloadHashMatches(canonicalPayloadUtf8.Span, expectedPayloadSha256);
        CanonicalSnapshotCache<PosCatalogSnapshot>.Key cacheKey = new(
            expectedPayloadSha256,
            expectedBusinessId,
            expectedUserScopeSha256,
            expectedRoleVersion);
        if (Snapshots.TryGet(cacheKey, out PosCatalogSnapshot cached))
        {
            return cached;
        }

        PosCatalogPayloadV1 payload;
        try
        {
            payload = PosCatalogPayloadV1Validator.ParseAndValidate(
                canonicalPayloadUtf8,
                expectedBusinessId,
                expectedUserScopeSha256,
                expectedRoleVersion);
        }
        catch (Exception exception) when (exception is ArgumentException or JsonException)
        {
            // Only ArgumentException and JsonException become catalog-payload-invalid, with the
            // inner exception kept; other exception types propagate.
            throw new PosCatalogSnapshotMappingException(
                "catalog-payload-invalid",
                "The canonical POS catalog payload is invalid for the active principal.",
                exception);
        }

        // A payload that parses can still carry a catalog section that is not Available or has
        // null Data; rejecting both here lets every helper below dereference Data directly.
        if (payload.Catalog.State != PosBundleSectionStateV1.Available || payload.Catalog.Data is null)
        {
            throw new PosCatalogSnapshotMappingException(
                "catalog-section-unavailable",
                "The signed POS catalog section is not available.");
        }

        // ProductTaxRates covers active products only, keyed by ordinal SyncId, so its keys match
        // the products that MapActiveProducts emits.
        PosCatalogSnapshot snapshot = new(
            expectedPayloadSha256,
            MapActiveProducts(payload.Catalog.Data),
            HasActiveConfiguredCampaigns(payload.Catalog.Data),
            MapCampaigns(payload.Catalog.Data),
            MapMenus(payload.Catalog.Data))
        {
            ProductTaxRates = payload.Catalog.Data.Products
                .Where(product => product.IsActive)
                .ToImmutableDictionary(
                    product => product.SyncId,
                    product => product.TaxRate,
                    StringComparer.Ordinal)
        };

        return Snapshots.Add(cacheKey, canonicalPayloadUtf8.Length, snapshot);
    }

    private static ImmutableArray<PosCatalogProductSnapshot> MapActiveProducts(PosCatalogDataV1 catalog)
    {
        // Inactive variants are dropped before grouping; the lookup's indexer returns an empty
        // sequence for a product with no entries, so missing keys need no special case.
        ILookup<string, PosCatalogVariantV1> variantsByProduct = catalog.Variants
            .Where(variant => variant.IsActive)
            .ToLookup(variant => variant.ProductSyncId, StringComparer.Ordinal);
        // Relations are grouped without an activity filter; inactive options inside each relation
        // are removed later in MapOptionGroups.
        ILookup<string, PosCatalogEffectiveOptionRelationV1> optionRelationsByProduct = catalog.EffectiveOptionRelations
            .ToLookup(relation => relation.ProductSyncId, StringComparer.Ordinal);

        ImmutableArray<PosCatalogProductSnapshot>.Builder products = ImmutableArray.CreateBuilder<PosCatalogProductSnapshot>();
        foreach (PosCatalogProductV1 product in catalog.Products
                     .Where(product => product.IsActive)
                     .OrderBy(product => product.SyncId, StringComparer.Ordinal))
        {
            // Variants are sorted ordinally by SyncId, so the output order does not depend on the
            // order in the payload.
            ImmutableArray<PosCatalogVariantV1> variants = variantsByProduct[product.SyncId]
                .OrderBy(variant => variant.SyncId, StringComparer.Ordinal)
                .ToImmutableArray();
            // The HasVariants flag must agree with whether any active variant exists: true with
            // every variant inactive, or false with one active variant, both throw
            // catalog-variant-shape-invalid.
            if (product.HasVariants != (variants.Length > 0))
            {
                throw new PosCatalogSnapshotMappingException(
                    "catalog-variant-shape-invalid",
                    "The signed product variant flag does not match its active variants.");
            }

            // MapOptionGroups runs once per product, so its duplicate-option check covers only
            // this product's groups.
            ImmutableArray<PosCatalogOptionGroupSnapshot> optionGroups = MapOptionGroups(optionRelationsByProduct[product.SyncId]);
            (bool tracksStock, decimal stockQuantity) = MapStockSnapshot(product);
            // Each variant's stock is copied straight from the variant, while the product-level
            // stock pair comes from MapStockSnapshot.
            products.Add(new PosCatalogProductSnapshot(
                product.SyncId,
                product.Name,
                product.BasePrice,
                product.TakeAwayPrice,
                product.DeliveryPrice,
                tracksStock,
                stockQuantity,
                variants.Select(variant => new PosCatalogVariantSnapshot(
                    variant.SyncId,
                    variant.VariantName,
                    variant.Price,
                    variant.StockQuantity)).ToImmutableArray(),
                optionGroups,
                product.CategorySyncId));
        }

        return products.ToImmutable();
    }

    /// <summary>
    /// Decides the product-level stock from three inputs. If StockTrackingEnabled and HasRecipe are
    /// both set, the method throws. With a recipe, a VirtualStockQuantity gives (true, quantity),
    /// otherwise (false, 0). With tracking alone, a virtual quantity is required. For example,
    /// VirtualStockQuantity 12.5 yields (true, 12.5m).
    /// </summary>
    private static (bool TracksStock, decimal StockQuantity) MapStockSnapshot(PosCatalogProductV1 product)
    {
        bool tracksStock = product.StockTrackingEnabled;
        bool hasRecipe = product.HasRecipe;
        bool hasVirtualQuantity = product.VirtualStockQuantity.HasValue;
        if (tracksStock && hasRecipe)
        {
            throw new PosCatalogSnapshotMappingException(
                "catalog-stock-shape-invalid",
                "The signed product has an ambiguous stock source.");
        }

        if (hasRecipe)
        {
            return hasVirtualQuantity
                ? (true, product.VirtualStockQuantity!.Value)
                : (false, 0m);
        }

        if (tracksStock)
        {
            return hasVirtualQuantity
                ? (true, product.VirtualStockQuantity!.Value)
                : throw new PosCatalogSnapshotMappingException(
                    "catalog-stock-shape-invalid",
                    "The signed product stock source has no effective stock.");
        }

        // With neither tracking nor a recipe, any virtual quantity is rejected, and its absence
        // yields (false, 0m).
        return hasVirtualQuantity
            ? throw new PosCatalogSnapshotMappingException(
                "catalog-stock-shape-invalid",
                "The signed product has an effective stock value without a stock source.")
            : (false, 0m);
    }

    /// <summary>
    /// True when at least one campaign is both active and currently effective; an empty campaign
    /// list yields false.
    /// </summary>
    private static bool HasActiveConfiguredCampaigns(PosCatalogDataV1 catalog)
    {
        return catalog.Campaigns.Any(campaign => campaign.IsActive && campaign.IsCurrentlyEffective);
    }

    /// <summary>
    /// Every campaign is mapped, including inactive ones, with IsActive and IsCurrentlyEffective
    /// carried along. Ordering is by ascending Priority with ties broken by ordinal SyncId, so
    /// priorities 5, 1, 1 come out as the two 1s in SyncId order, then 5. Rules keep their payload
    /// order.
    /// </summary>
    private static ImmutableArray<PosCatalogCampaignSnapshot> MapCampaigns(PosCatalogDataV1 catalog)
    {
        return catalog.Campaigns
            .OrderBy(campaign => campaign.Priority)
            .ThenBy(campaign => campaign.SyncId, StringComparer.Ordinal)
            .Select(campaign => new PosCatalogCampaignSnapshot(
                campaign.SyncId,
                campaign.Name,
                campaign.Kind,
                campaign.DiscountValue,
                campaign.MinimumOrderAmount,
                campaign.MaximumDiscountAmount,
                campaign.Priority,
                campaign.IsActive,
                campaign.IsCurrentlyEffective,
                campaign.EvaluationMode,
                campaign.StartAtUtc,
                campaign.EndAtUtc,
                campaign.ValidIsoWeekDays,
                campaign.ValidFromTime,
                campaign.ValidToTime,
                campaign.AutoApply,
                campaign.Rules.Select(rule => new PosCatalogCampaignRuleSnapshot(
                    rule.SyncId,
                    rule.StableDomainKey,
                    rule.Kind,
                    rule.OperatorName,
                    rule.EntitySyncId,
                    rule.Value,
                    rule.TextValue)).ToImmutableArray()))
            .ToImmutableArray();
    }

    /// <summary>
    /// Inactive menus are kept, with IsActive carried, and menus are sorted by ordinal SyncId;
    /// items keep their payload order, and SortOrder is passed through rather than applied.
    /// </summary>
    private static ImmutableArray<PosCatalogMenuSnapshot> MapMenus(PosCatalogDataV1 catalog)
    {
        return catalog.Menus
            .OrderBy(menu => menu.SyncId, StringComparer.Ordinal)
            .Select(menu => new PosCatalogMenuSnapshot(
                menu.SyncId,
                menu.Name,
                menu.Price,
                menu.IsActive,
                menu.Items.Select(item => new PosCatalogMenuItemSnapshot(
                    item.SyncId,
                    item.ProductSyncId,
                    item.Quantity,
                    item.OverridePrice,
                    item.SelectionType,
                    item.ChoiceGroupId,
                    item.ChoiceGroupName,
                    item.IsDefaultChoice,
                    item.ChoiceGroupMaxSelections,
                    item.SortOrder)).ToImmutableArray()))
            .ToImmutableArray();
    }

    /// <summary>
    /// Groups are ordered by OptionGroupSyncId and options by SyncId; a group whose options are all
    /// inactive is still emitted, with an empty option list.
    /// </summary>
    private static ImmutableArray<PosCatalogOptionGroupSnapshot> MapOptionGroups(
        IEnumerable<PosCatalogEffectiveOptionRelationV1> relations)
    {
        ImmutableArray<PosCatalogOptionGroupSnapshot>.Builder groups = ImmutableArray.CreateBuilder<PosCatalogOptionGroupSnapshot>();
        // Created per call, so the same option may appear under different products but only once
        // across one product's groups.
        HashSet<string> optionIdentities = new(StringComparer.Ordinal);
        foreach (PosCatalogEffectiveOptionRelationV1 relation in relations
                     .OrderBy(relation => relation.OptionGroupSyncId, StringComparer.Ordinal))
        {
            ImmutableArray<PosCatalogOptionV1> activeOptions = relation.Options
                .Where(option => option.IsActive)
                .OrderBy(option => option.SyncId, StringComparer.Ordinal)
                .ToImmutableArray();
            // MoveToImmutable requires the count to equal the capacity; every active option is
            // either added or causes a throw, so the two match when the group is built.
            ImmutableArray<PosCatalogOptionSnapshot>.Builder options = ImmutableArray.CreateBuilder<PosCatalogOptionSnapshot>(activeOptions.Length);
            foreach (PosCatalogOptionV1 option in activeOptions)
            {
                // An active option SyncId seen a second time, whether in another group or the same
                // one, throws; inactive duplicates never reach this point because they were
                // filtered out above.
                if (!optionIdentities.Add(option.SyncId))
                {
                    throw new PosCatalogSnapshotMappingException(
                        "catalog-option-shape-invalid",
                        "An active option identity appears in more than one product option group.");
                }

                options.Add(new PosCatalogOptionSnapshot(option.SyncId, option.Name, option.ExtraPrice));
            }

            groups.Add(new PosCatalogOptionGroupSnapshot(
                relation.OptionGroupSyncId,
                relation.Title,
                relation.MinimumSelections,
                relation.MaximumSelections,
                options.MoveToImmutable()));
        }

        return groups.ToImmutable();
    }

    private static void EnsurePayloadHashMatches(ReadOnlySpan<byte> canonicalPayloadUtf8, string expectedPayloadSha256)
    {
        TrustedCanonicalPayloadDigestStatus status = TrustedCanonicalPayloadDigest.Validate(
            canonicalPayloadUtf8,
            expectedPayloadSha256);
        if (status == TrustedCanonicalPayloadDigestStatus.Valid)
        {
            return;
        }

        // Unrecognised statuses fall to the default arm and share the payload-hash-invalid code
        // with a malformed expected digest.
        throw status switch
        {
            TrustedCanonicalPayloadDigestStatus.InvalidExpectedDigest => new PosCatalogSnapshotMappingException(
                "payload-hash-invalid",
                "The expected POS catalog payload hash is not canonical."),
            TrustedCanonicalPayloadDigestStatus.PayloadMismatch => new PosCatalogSnapshotMappingException(
                "payload-hash-mismatch",
                "The POS catalog payload does not match its verified digest."),
            _ => new PosCatalogSnapshotMappingException(
                "payload-hash-invalid",
                "The expected POS catalog payload hash is not canonical.")
        };
    }
}

/// <summary>
/// Both constructors set Code to a short hyphenated identifier such as catalog-stock-shape-invalid;
/// the message is descriptive text, and the three-argument form keeps the original parse failure as
/// the inner exception.
/// </summary>
public sealed class PosCatalogSnapshotMappingException : Exception
{
    public PosCatalogSnapshotMappingException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    public PosCatalogSnapshotMappingException(string code, string message, Exception innerException)
        : base(message, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}

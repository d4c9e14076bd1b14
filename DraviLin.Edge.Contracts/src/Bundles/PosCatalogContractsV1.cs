/*
 * Defines immutable, self-validating version 1 records for a POS catalog bundle: a business-level
 * scope, single options, one product's option-group relation, and a top-level payload that joins
 * the scope to a catalog section and a payment-types section. Each constructor checks its
 * arguments and throws an ArgumentException-family error instead of building an invalid instance.
 * Normalizing hashes, sync ids and read keys, and bounding text and collections, is delegated to
 * PosBundleContractGuardV1. Because of JsonUnmappedMemberHandling.Disallow, System.Text.Json
 * rejects JSON that carries properties these records do not map.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>Frozen institutional catalog scope (v1 smallest backend slice).</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCatalogScopeV1
{
    /// <summary>
    /// The numeric checks run before the hash is normalized, so a bad business id or role version
    /// throws before the hash is looked at.
    /// </summary>
    public PosCatalogScopeV1(
        int businessId,
        int? branchId,
        string userScopeSha256,
        int roleVersion)
    {
        if (businessId <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(businessId),
                "Business scope must be positive.");
        }

        // Any branch value is rejected, even a positive one, so BranchId on a built instance is
        // always null.
        if (branchId.HasValue)
        {
            throw new ArgumentException(
                "POS catalog v1 is business-level.",
                nameof(branchId));
        }

        if (roleVersion <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(roleVersion),
                "Role version must be positive.");
        }

        BusinessId = businessId;
        BranchId = branchId;
        // The stored hash is whatever the guard returns, which need not equal the raw argument.
        UserScopeSha256 = PosBundleContractGuardV1.NormalizeSha256(
            userScopeSha256,
            nameof(userScopeSha256));
        RoleVersion = roleVersion;
    }

    public int BusinessId { get; }

    public int? BranchId { get; }

    public string UserScopeSha256 { get; }

    public int RoleVersion { get; }
}

/// <summary>Frozen POS catalog payload types.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCatalogOptionV1
{
    private const int MaximumNameUtf8Bytes = 200;

    /// <summary>
    /// The bound is inclusive on both sides and allows negative adjustments: -99,999.99 and
    /// 99,999.99 pass, while 100,000.00 throws.
    /// </summary>
    private static readonly decimal MaximumExtraPrice = 99_999.99m;

    public PosCatalogOptionV1(
        string syncId,
        string name,
        decimal extraPrice,
        int displayOrder,
        bool isActive)
    {
        SyncId = PosBundleContractGuardV1.NormalizeSyncId(syncId, nameof(syncId));
        Name = PosBundleContractGuardV1.ValidateRequiredText(
            name,
            MaximumNameUtf8Bytes,
            nameof(name));
        if (extraPrice < -MaximumExtraPrice
            || extraPrice > MaximumExtraPrice)
        {
            throw new ArgumentOutOfRangeException(
                nameof(extraPrice),
                "Option price adjustment is outside the v1 bound.");
        }

        ExtraPrice = extraPrice;
        // DisplayOrder and IsActive are not checked here, so negative or repeated orders are
        // accepted; the relation's sort resolves ties.
        DisplayOrder = displayOrder;
        IsActive = isActive;
    }

    public string SyncId { get; }

    public string Name { get; }

    public decimal ExtraPrice { get; }

    public int DisplayOrder { get; }

    public bool IsActive { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCatalogEffectiveOptionRelationV1
{
    public const int MaximumOptionCount = 512;

    private const int MaximumTitleUtf8Bytes = 200;

    public PosCatalogEffectiveOptionRelationV1(
        string stableReadKey,
        string productSyncId,
        string optionGroupSyncId,
        string title,
        int minimumSelections,
        int maximumSelections,
        ImmutableArray<PosCatalogOptionV1> options)
    {
        // Selection bounds are checked before any other argument. Min 2 with max 1 throws, and so
        // does max 513, whatever the options. Min 0 with max 0 passes this check.
        if (minimumSelections < 0
            || maximumSelections < minimumSelections
            || maximumSelections > MaximumOptionCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumSelections),
                "Option selection bounds are inconsistent.");
        }

        StableReadKey = PosBundleContractGuardV1.NormalizeStableReadKey(
            stableReadKey,
            nameof(stableReadKey));
        ProductSyncId = PosBundleContractGuardV1.NormalizeSyncId(
            productSyncId,
            nameof(productSyncId));
        OptionGroupSyncId = PosBundleContractGuardV1.NormalizeSyncId(
            optionGroupSyncId,
            nameof(optionGroupSyncId));
        Title = PosBundleContractGuardV1.ValidateRequiredText(
            title,
            MaximumTitleUtf8Bytes,
            nameof(title));
        // From here on, only the guard's materialized list is used. It is limited to 512 entries,
        // the same limit as maximumSelections.
        var canonicalOptions = PosBundleContractGuardV1.MaterializeBounded(
            options,
            MaximumOptionCount,
            nameof(options));
        // Options that share a SyncId make the constructor throw, under whatever comparison the
        // guard applies.
        PosBundleContractGuardV1.EnsureUnique(
            canonicalOptions,
            static item => item.SyncId,
            nameof(options));
        // Only active options count toward the bounds. With three options, one of them inactive,
        // the selectable count is 2, so max 3 throws even though three options exist.
        var selectableOptionCount = canonicalOptions.Count(
            static item => item.IsActive);
        if (minimumSelections > selectableOptionCount
            || maximumSelections > selectableOptionCount)
        {
            throw new ArgumentException(
                "Option selection bounds exceed the selectable option count.",
                nameof(options));
        }

        MinimumSelections = minimumSelections;
        MaximumSelections = maximumSelections;
        // Sorting by DisplayOrder, then Name, then SyncId (both ordinal) gives the same sequence
        // for the same set of options in any input order. With unique sync ids, no ties remain.
        Options = canonicalOptions
            .OrderBy(static item => item.DisplayOrder)
            .ThenBy(static item => item.Name, StringComparer.Ordinal)
            .ThenBy(static item => item.SyncId, StringComparer.Ordinal)
            .ToImmutableArray();
    }

    public string StableReadKey { get; }

    public string ProductSyncId { get; }

    public string OptionGroupSyncId { get; }

    public string Title { get; }

    public int MinimumSelections { get; }

    public int MaximumSelections { get; }

    [JsonInclude]
    public ImmutableArray<PosCatalogOptionV1> Options { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCatalogPayloadV1
{
    /// <summary>
    /// 4 * 1024 * 1024 is 4,194,304 bytes. This record's constructors do not check it.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Fills in version 1 and the bundle type, then delegates to the JSON constructor, so both
    /// paths run the same checks.
    /// </summary>
    public PosCatalogPayloadV1(
        PosCatalogScopeV1 scope,
        PosBundleSectionV1<PosCatalogDataV1> catalog,
        PosBundleSectionV1<PosCatalogPaymentTypesDataV1> paymentTypes)
        : this(1, "pos-catalog-v1", scope, catalog, paymentTypes)
    {
    }

    [JsonConstructor]
    public PosCatalogPayloadV1(
        int contractVersion,
        string bundleType,
        PosCatalogScopeV1 scope,
        PosBundleSectionV1<PosCatalogDataV1> catalog,
        PosBundleSectionV1<PosCatalogPaymentTypesDataV1> paymentTypes)
    {
        // The version and bundle type are checked but not stored. The matching properties return
        // fixed constants, so valid input always serializes back with these same values.
        if (contractVersion != 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(contractVersion),
                "The POS catalog contract version is unsupported.");
        }

        if (!string.Equals(
            bundleType,
            "pos-catalog-v1",
            StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The POS catalog bundle type is invalid.",
                nameof(bundleType));
        }

        // The scope and sections are checked only for null. Their contents were already validated
        // by their own constructors.
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(paymentTypes);

        Scope = scope;
        Catalog = catalog;
        PaymentTypes = paymentTypes;
    }

    public int ContractVersion => 1;

    public string BundleType => "pos-catalog-v1";

    public PosCatalogScopeV1 Scope { get; }

    public PosBundleSectionV1<PosCatalogDataV1> Catalog { get; }

    public PosBundleSectionV1<PosCatalogPaymentTypesDataV1> PaymentTypes { get; }
}

/*
 * Builds one inventory item's authority snapshot and rejects it at construction if any field is
 * out of range or inconsistent; the only constructor runs every check. It validates kind and sync
 * ids, bounds the quantity and cost and their decimal scale, and sorts and de-duplicates the
 * negative-stock policies and replay evidence. It then recomputes the state digest through
 * ComputeStateSha256 from the normalized fields and compares it with the supplied one. Callers
 * must therefore hash the same field values with ComputeStateSha256 before constructing.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Unknown JSON properties make deserialization fail instead of being dropped, so a payload cannot
/// carry fields outside the checked and digested set.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosInventoryAuthorityItemV1
{
    /// <summary>
    /// Passed as the bound to MaterializeBounded when the constructor materializes replay evidence.
    /// </summary>
    public const int MaximumReplayEvidenceCount = 128;

    public PosInventoryAuthorityItemV1(
        string itemKind,
        string itemStableSyncId,
        string? parentProductStableSyncId,
        long itemVersion,
        string stateSha256,
        decimal currentQuantity,
        ImmutableArray<string> allowedNegativeStockPolicies,
        string? unitStableSyncId,
        string? unitCode,
        decimal unitCost,
        bool isActive,
        bool stockTrackingEnabled,
        bool hasRecipe,
        bool hasVariants,
        bool parentStockTrackingEnabled,
        bool parentHasRecipe,
        bool parentHasVariants,
        ImmutableArray<PosInventoryAuthorityReplayEvidenceV1> replayEvidence)
    {
        // The kind is checked first because the variant rule below compares itemKind with the
        // literal "ProductVariant".
        if (!PosInventoryAuthorityValuesV1.ItemKinds.Contains(itemKind))
        {
            throw new ArgumentException("Inventory item kind is invalid.", nameof(itemKind));
        }
        ItemKind = itemKind;
        ItemStableSyncId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
            itemStableSyncId,
            nameof(itemStableSyncId));
        ParentProductStableSyncId = parentProductStableSyncId is null
            ? null
            : PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
                parentProductStableSyncId,
                nameof(parentProductStableSyncId));
        // A parent id is required exactly when the kind is ProductVariant. A variant with a null
        // parent gives true != false and throws, and a non-variant with a parent throws as well.
        // The quantity must lie within ±999999999.999999 and the cost must not be negative. Scale
        // counts stored digits, so 1.5000000m is rejected as a quantity even though it equals 1.5.
        if ((itemKind == "ProductVariant")
            != (ParentProductStableSyncId is not null)
            || itemVersion <= 0
            || currentQuantity < -999999999.999999m
            || currentQuantity > 999999999.999999m
            || HasMoreThanScale(currentQuantity, 6)
            || unitCost < decimal.Zero
            || HasMoreThanScale(unitCost, 4))
        {
            throw new ArgumentException("Inventory item authority is inconsistent.");
        }
        ItemVersion = itemVersion;
        CurrentQuantity = currentQuantity;
        UnitStableSyncId = unitStableSyncId is null
            ? null
            : PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
                unitStableSyncId,
                nameof(unitStableSyncId));
        UnitCode = ValidateOptionalText(unitCode, 32, nameof(unitCode));
        UnitCost = unitCost;
        IsActive = isActive;
        StockTrackingEnabled = stockTrackingEnabled;
        HasRecipe = hasRecipe;
        HasVariants = hasVariants;
        ParentStockTrackingEnabled = parentStockTrackingEnabled;
        ParentHasRecipe = parentHasRecipe;
        ParentHasVariants = parentHasVariants;
        // Policies are capped at two and sorted ordinally, so the stored order is the same
        // whatever order the caller used. An empty set, a repeated value or an unknown value then
        // throws.
        var sortedPolicies = PosBundleContractGuardV1.MaterializeBounded(
                allowedNegativeStockPolicies,
                2,
                nameof(allowedNegativeStockPolicies))
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToImmutableArray();
        if (sortedPolicies.IsEmpty
            || sortedPolicies.Distinct(StringComparer.Ordinal).Count() != sortedPolicies.Length
            || sortedPolicies.Any(value =>
                !PosInventoryAuthorityValuesV1.NegativePolicies.Contains(value)))
        {
            throw new ArgumentException(
                "Inventory negative-stock policies are invalid.",
                nameof(allowedNegativeStockPolicies));
        }
        AllowedNegativeStockPolicies = sortedPolicies;
        // The format is checked first, and the digest is then compared ordinally with one
        // recomputed from the normalized fields. ItemVersion and ReplayEvidence are not inputs to
        // the hash, so they can differ between instances that share a digest.
        StateSha256 = PosSignedPaymentContractGuardV1.ValidateSha256(
            stateSha256,
            nameof(stateSha256));
        if (!string.Equals(
            StateSha256,
            ComputeStateSha256(
                ItemKind,
                ItemStableSyncId,
                ParentProductStableSyncId,
                CurrentQuantity,
                AllowedNegativeStockPolicies,
                UnitStableSyncId,
                UnitCode,
                UnitCost,
                IsActive,
                StockTrackingEnabled,
                HasRecipe,
                HasVariants,
                ParentStockTrackingEnabled,
                ParentHasRecipe,
                ParentHasVariants),
            StringComparison.Ordinal))
        {
            throw new ArgumentException("Inventory item state digest is invalid.");
        }
        // Evidence is sorted by operation id for a deterministic order. Each operation id and each
        // idempotency-key hash must occur once, so two entries with different operation ids but
        // the same key hash still throw.
        var sortedEvidence = PosBundleContractGuardV1.MaterializeBounded(
                replayEvidence,
                MaximumReplayEvidenceCount,
                nameof(replayEvidence))
            .OrderBy(value => value.OperationStableSyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        if (sortedEvidence.DistinctBy(value => value.OperationStableSyncId).Count()
                != sortedEvidence.Length
            || sortedEvidence.DistinctBy(value => value.IdempotencyKeySha256).Count()
                != sortedEvidence.Length)
        {
            throw new ArgumentException("Inventory replay evidence must be unique.");
        }
        ReplayEvidence = sortedEvidence;
    }

    public string ItemKind { get; }

    public string ItemStableSyncId { get; }

    public string? ParentProductStableSyncId { get; }

    public long ItemVersion { get; }

    public string StateSha256 { get; }

    public decimal CurrentQuantity { get; }

    [JsonInclude]
    public ImmutableArray<string> AllowedNegativeStockPolicies { get; }

    public string? UnitStableSyncId { get; }

    public string? UnitCode { get; }

    public decimal UnitCost { get; }

    public bool IsActive { get; }

    public bool StockTrackingEnabled { get; }

    public bool HasRecipe { get; }

    public bool HasVariants { get; }

    public bool ParentStockTrackingEnabled { get; }

    public bool ParentHasRecipe { get; }

    public bool ParentHasVariants { get; }

    [JsonInclude]
    public ImmutableArray<PosInventoryAuthorityReplayEvidenceV1> ReplayEvidence { get; }

    /// <summary>
    /// Keys go into an ordinal SortedDictionary so they serialize in a fixed order. Policies are
    /// sorted again here, so an unsorted caller array gives the same digest as the constructor's
    /// sorted copy. A null id or unit code stays in the dictionary and is serialized as a null
    /// value rather than omitted. The serializer output is canonicalized and hashed to hex.
    /// </summary>
    public static string ComputeStateSha256(
        string itemKind,
        string itemStableSyncId,
        string? parentProductStableSyncId,
        decimal currentQuantity,
        ImmutableArray<string> allowedNegativeStockPolicies,
        string? unitStableSyncId,
        string? unitCode,
        decimal unitCost,
        bool isActive,
        bool stockTrackingEnabled,
        bool hasRecipe,
        bool hasVariants,
        bool parentStockTrackingEnabled,
        bool parentHasRecipe,
        bool parentHasVariants)
    {
        var value = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["allowedNegativeStockPolicies"] = allowedNegativeStockPolicies
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray(),
            ["currentQuantity"] = currentQuantity,
            ["hasRecipe"] = hasRecipe,
            ["hasVariants"] = hasVariants,
            ["isActive"] = isActive,
            ["itemKind"] = itemKind,
            ["itemStableSyncId"] = itemStableSyncId,
            ["parentHasRecipe"] = parentHasRecipe,
            ["parentHasVariants"] = parentHasVariants,
            ["parentProductStableSyncId"] = parentProductStableSyncId,
            ["parentStockTrackingEnabled"] = parentStockTrackingEnabled,
            ["stockTrackingEnabled"] = stockTrackingEnabled,
            ["unitCode"] = unitCode,
            ["unitCost"] = unitCost,
            ["unitStableSyncId"] = unitStableSyncId
        };
        return CanonicalJsonV1.ComputeSha256Hex(CanonicalJsonV1.CanonicalizeToUtf8(
            JsonSerializer.SerializeToUtf8Bytes(value)));
    }

    /// <summary>
    /// Null means no unit code. Otherwise the value must be 1 to maximumLength characters long,
    /// with no leading or trailing whitespace and no control characters; for example " kg" throws,
    /// and "kg" is returned unchanged.
    /// </summary>
    private static string? ValidateOptionalText(
        string? value,
        int maximumLength,
        string parameterName)
    {
        if (value is null)
        {
            return null;
        }
        if (value.Length == 0
            || value.Length > maximumLength
            || !string.Equals(value, value.Trim(), StringComparison.Ordinal)
            || value.Any(char.IsControl))
        {
            throw new ArgumentException("Inventory unit code is invalid.", parameterName);
        }
        return value;
    }

    /// <summary>
    /// The scale sits in bits 16 and up of the fourth GetBits element, and the shift binds tighter
    /// than the mask. For example, 1.2345678m has scale 7, so with a maximum of 6 this returns
    /// true. Trailing zeros count toward the scale.
    /// </summary>
    private static bool HasMoreThanScale(decimal value, int maximumScale) =>
        (decimal.GetBits(value)[3] >> 16 & 0x7F) is var scale && scale > maximumScale;
}

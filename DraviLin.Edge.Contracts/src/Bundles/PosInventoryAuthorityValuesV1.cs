/*
 * Defines the fixed string values for inventory item kinds, negative-stock policies and receipt
 * dispositions as public constants, and groups each family into an internal set.
 */
using System;
using System.Collections.Immutable;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Versioned operational values for inventory item kinds, negative-stock
/// policies and receipt dispositions.
/// </summary>
public static class PosInventoryAuthorityValuesV1
{
    public const string Product = "Product";
    public const string ProductVariant = "ProductVariant";
    public const string Ingredient = "Ingredient";
    public const string Reject = "Reject";
    public const string ClampToZero = "ClampToZero";
    public const string Applied = "Applied";
    public const string PermanentlyRejected = "PermanentlyRejected";

    /// <summary>
    /// Each set compares ordinally, so membership is exact and case-sensitive: "Product" is a
    /// member of ItemKinds while "product" is not.
    /// </summary>
    internal static readonly ImmutableHashSet<string> ItemKinds = ImmutableHashSet.Create(
        StringComparer.Ordinal, Product, ProductVariant, Ingredient);
    internal static readonly ImmutableHashSet<string> NegativePolicies =
        ImmutableHashSet.Create(StringComparer.Ordinal, Reject, ClampToZero);
    internal static readonly ImmutableHashSet<string> ReceiptDispositions =
        ImmutableHashSet.Create(StringComparer.Ordinal, Applied, PermanentlyRejected);
}

using System;
using System.Collections.Immutable;
using System.Linq;

namespace DraviLin.PosKernel.Fiscal;

/// <summary>
/// One adisyon line that no department total currently carries. It remains visible with its reason instead of
/// disappearing from the fiscal form.
/// </summary>
public sealed record PosFiscalBasketExcludedLineV1(
    string LineId,
    string Name,
    long QuantityMilli,
    string Reason);

/// <summary>
/// One department-total arm with its gross, adjustment, net, tax, and tax base amounts.
/// </summary>
public sealed record PosFiscalBasketDepartmentTotalV1(
    int? DepartmentNo,
    string DepartmentName,
    int TaxRateBasisPoints,
    long GrossMinor,
    long AdjustmentMinor,
    long NetMinor,
    long TaxMinor,
    long TaxBaseMinor);

/// <summary>
/// One payment arm of the basket. <c>meal-card</c> rows carry a <see cref="Brand"/>.
/// </summary>
public sealed record PosFiscalBasketPaymentV1(
    string Kind,
    string Brand,
    string Label,
    long AmountMinor,
    ImmutableArray<string> SourcePaymentIds);

/// <summary>
/// Maps tender categories into payment arms, with meal-card brand detection. <c>CustomerAccount</c> shares the
/// open-account arm. A recognised meal-card brand takes precedence over the tender category; the brand is
/// derived deterministically from the tender's paymentTypeCode or paymentTypeName.
/// </summary>
public static class PosFiscalPaymentKindsV1
{
    public const string Cash = "cash";
    public const string Card = "card";
    public const string MealCard = "meal-card";
    public const string OpenAccount = "open-account";
    public const string Other = "other";

    /// <summary>
    /// This order is the canonical kind order; IsKnown accepts exactly these five strings.
    /// </summary>
    internal static readonly ImmutableArray<string> Ordered =
        ImmutableArray.Create(Cash, Card, MealCard, OpenAccount, Other);

    /// <returns><c>(PosFiscalPaymentKindsV1.Cash, null)</c>, <c>(Card, null)</c>, <c>(MealCard, brand)</c>,
    /// <c>(OpenAccount, null)</c>, or <c>(Other, null)</c>. The brand is non-null exactly when
    /// <paramref name="paymentTypeCode"/> matches a brand word or <paramref name="paymentTypeName"/> contains at
    /// least one brand alias after folding; resolution is deterministic and order-stable.
    /// </returns>
    public static (string Kind, string? Brand) Resolve(
        string? tenderCategory,
        string? paymentTypeCode,
        string? paymentTypeName)
    {
        // A null or blank category becomes an empty string, which falls through to the Other arm.
        var category = tenderCategory?.Trim() ?? string.Empty;
        // Brand detection runs before the category switch, so a meal-card name on a Card tender
        // still resolves to MealCard.
        var brand = FindMealCardBrand(paymentTypeCode, paymentTypeName);
        if (brand is not null) return (MealCard, brand);
        // Category matching is ordinal and case-sensitive; "cash" in lowercase resolves to Other.
        return category switch
        {
            "Cash" => (Cash, null),
            "Card" or "CreditCard" or "DebitCard" => (Card, null),
            "CustomerAccount" or "Credit" => (OpenAccount, null),
            _ => (Other, null),
        };
    }

    /// <returns>The adisyon payment label for a kind; <see cref="MealCard"/> labels include the brand label.</returns>
    public static string Label(string kind, string? brand) => kind switch
    {
        Cash => "Nakit",
        Card => "Kart",
        MealCard => brand is not null ? $"Yemek kartı · {BrandLabel(brand)}" : "Yemek kartı",
        OpenAccount => "Açık hesap",
        _ => "Diğer",
    };

    internal static bool IsKnown(string? kind)
        => kind is not null && Ordered.Contains(kind);

    /// <summary>
    /// Brand words compare ordinally, so only the upper-case catalog words such as PLUXEE count as
    /// known.
    /// </summary>
    internal static bool IsKnownBrand(string? brand)
        => brand is not null && MealCardBrands.Any(entry => entry.Brand == brand);

    /// <summary>Per-brand catalog: canonical brand word, display label, fold-and-contains-match aliases. Aliases are
    /// pre-folded per <see cref="Fold(string?)"/>. Deterministic ordinal matching: an exact paymentTypeCode match
    /// against a brand word wins first; otherwise the first catalog entry with an alias contained in the fold of the
    /// tender's paymentTypeName wins.
    /// <list type="bullet">
    /// <item><description>Pluxee: aliases pluxee / sodexo.</description></item>
    /// <item><description>Edenred: aliases edenred / ticket.</description></item>
    /// <item><description>Multinet: alias multinet.</description></item>
    /// <item><description>Setcard: aliases setcard and set card.</description></item>
    /// <item><description>Metropol: alias metropol.</description></item>
    /// </list>
    /// </summary>
    internal static readonly ImmutableArray<(string Brand, string Label, ImmutableArray<string> Aliases)> MealCardBrands =
    [
        ("PLUXEE", "Pluxee", ["pluxee", "sodexo"]),
        ("EDENRED", "Edenred", ["edenred", "ticket"]),
        ("MULTINET", "Multinet", ["multinet"]),
        ("SETCARD", "Setcard", ["setcard", "set card"]),
        ("METROPOL", "Metropol", ["metropol"]),
    ];

    /// <summary>
    /// For a brand outside the catalog, the default tuple has a null Label, so the raw brand word
    /// is shown instead.
    /// </summary>
    private static string BrandLabel(string brand)
        => MealCardBrands.FirstOrDefault(entry => entry.Brand == brand).Label ?? brand;

    /// <returns>Brand word (e.g. <c>PLUXEE</c>) or null when <paramref name="code"/> /
    /// <paramref name="name"/> are absent, blank, or match no brand.</returns>
    private static string? FindMealCardBrand(string? code, string? name)
    {
        // The code is upper-cased with invariant rules, so " pluxee " matches PLUXEE; a null code
        // matches no entry and falls through to the name.
        var trimmedCode = code?.Trim().ToUpperInvariant();
        foreach (var entry in MealCardBrands)
        {
            // The code pass finishes over every entry before any name is examined, so an exact
            // code match outranks any alias in the name.
            if (trimmedCode == entry.Brand) return entry.Brand;
        }

        var folded = Fold(name);
        // A blank or whitespace-only name cannot contain an alias, so the method returns early
        // here.
        if (folded.Length == 0) return null;

        // Catalog order decides ties: a name holding both "ticket" and "multinet" resolves to
        // EDENRED.
        foreach (var entry in MealCardBrands)
        {
            // Matching is a substring test, so "Sodexo Kart" folds to "sodexo kart" and resolves
            // to PLUXEE.
            if (entry.Aliases.Any(alias => folded.Contains(alias, StringComparison.Ordinal)))
            {
                return entry.Brand;
            }
        }

        return null;
    }

    // Turkish-aware fold: invariant lowercase plus mapping of the Turkish letters (İ/I/ı, Ş, Ç, Ğ, Ü, Ö) to their
    // plain ASCII lowercase forms so tender names match brand aliases regardless of Turkish capitalization.
    private static string Fold(string? value)
    {
        // Null, empty and whitespace input all fold to an empty string, which callers treat as no
        // match.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var chars = new System.Text.StringBuilder(value.Length);
        var source = value.Trim();
        for (var index = 0; index < source.Length; index++)
        {
            var c = source[index];
            // Turkish letters are mapped explicitly, so "SETCARD" and "SETCARDı" both fold through
            // 'i'; plain 'I' becomes 'i' rather than a dotless i.
            chars.Append(c switch
            {
                'İ' or 'I' or 'ı' => 'i',
                'Ş' or 'ş' => 's',
                'Ç' or 'ç' => 'c',
                'Ğ' or 'ğ' => 'g',
                'Ü' or 'ü' => 'u',
                'Ö' or 'ö' => 'o',
                _ => char.ToLowerInvariant(c),
            });
        }

        return chars.ToString();
    }
}

/*
 * Validates one payment-type row at construction. Texts, category and money fields go through the
 * shared guard helpers, the optional amount bounds are checked against each other, and the order
 * and flag values are stored as given. Unknown JSON members are rejected on deserialization, and
 * the cash-drawer flag is exposed under a second name.
 */
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// A payment-type row of the catalog bundle. The cash-drawer flag is serialized as
/// <c>isCashEquivalent</c>.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCatalogPaymentTypeV1
{
    /// <summary>
    /// Ceiling applied to the fixed commission and to both amount bounds.
    /// </summary>
    private static readonly decimal MaximumMoney = 999999999.99m;

    /// <summary>
    /// Ordinal, case-sensitive set of accepted category names.
    /// </summary>
    private static readonly IReadOnlySet<string> TenderCategories = new HashSet<string>(StringComparer.Ordinal)
    {
        "Cash", "Card", "Digital", "BankTransfer", "Check", "Credit", "Other",
        "CreditCard", "DebitCard", "DigitalWallet", "Voucher", "CustomerAccount"
    };

    public PosCatalogPaymentTypeV1(
        string syncId,
        string name,
        string code,
        string category,
        int displayOrder,
        bool isActive,
        bool isDefault,
        decimal commissionRate,
        decimal fixedCommissionAmount,
        decimal? minimumAmount,
        decimal? maximumAmount,
        bool allowPartialPayment,
        bool requiresApproval,
        bool printReceipt,
        bool affectsCashDrawer)
    {
        SyncId = PosBundleContractGuardV1.NormalizeSyncId(syncId, nameof(syncId));
        Name = PosBundleContractGuardV1.ValidateRequiredText(name, maximumUtf8Bytes: 100, parameterName: nameof(name));
        Code = PosBundleContractGuardV1.ValidateRequiredText(code, maximumUtf8Bytes: 10, parameterName: nameof(code));
        Category = PosBundleContractGuardV1.ValidateAllowlistedValue(
            category, TenderCategories, 32, nameof(category));
        // The display order and the boolean flags are stored without any check, so a negative
        // order is kept as given.
        DisplayOrder = displayOrder;
        IsActive = isActive;
        IsDefault = isDefault;
        // The commission rate is capped at 100 instead of MaximumMoney, which separates it from
        // the money fields.
        CommissionRate = PosBundleContractGuardV1.ValidateNonNegative(
            commissionRate, 100m, nameof(commissionRate));
        FixedCommissionAmount = PosBundleContractGuardV1.ValidateNonNegative(
            fixedCommissionAmount, MaximumMoney, nameof(fixedCommissionAmount));
        MinimumAmount = minimumAmount is null
            ? null
            : PosBundleContractGuardV1.ValidateNonNegative(
                minimumAmount.Value, MaximumMoney, nameof(minimumAmount));
        MaximumAmount = maximumAmount is null
            ? null
            : PosBundleContractGuardV1.ValidateNonNegative(
                maximumAmount.Value, MaximumMoney, nameof(maximumAmount));
        // Checked only when both bounds are present. Equal bounds pass, while a minimum of 50 with
        // a maximum of 20 throws. It runs after the assignments, so it compares the validated
        // values.
        if (MinimumAmount is not null && MaximumAmount is not null && MinimumAmount > MaximumAmount)
            throw new ArgumentException(
                "Payment type amount bounds are inconsistent.", nameof(maximumAmount));
        AllowPartialPayment = allowPartialPayment;
        RequiresApproval = requiresApproval;
        PrintReceipt = printReceipt;
        AffectsCashDrawer = affectsCashDrawer;
    }

    public string SyncId { get; }
    public string Name { get; }
    public string Code { get; }
    public string Category { get; }
    public int DisplayOrder { get; }
    public bool IsActive { get; }
    public bool IsDefault { get; }
    public decimal CommissionRate { get; }
    public decimal FixedCommissionAmount { get; }
    public decimal? MinimumAmount { get; }
    public decimal? MaximumAmount { get; }
    public bool AllowPartialPayment { get; }
    public bool RequiresApproval { get; }
    public bool PrintReceipt { get; }

    /// <summary>
    /// Written to JSON under isCashEquivalent rather than the property's own name.
    /// </summary>
    [JsonPropertyName("isCashEquivalent")]
    public bool AffectsCashDrawer { get; }

    /// <summary>
    /// Ignored by the serializer, so it does not emit a second isCashEquivalent member that would
    /// clash with the renamed property. It only reads the same flag.
    /// </summary>
    [JsonIgnore]
    public bool IsCashEquivalent => AffectsCashDrawer;
}

/*
 * Defines the immutable payment-policy payload for a POS edge: a versioned, scoped snapshot of
 * tenders, each with commission, amount limits, receipt and collection settings and revenue-center
 * eligibility. Every constructor validates its input and throws on the first failure, so any
 * instance that exists has passed every check. Unmapped JSON members are rejected. Tenders and
 * revenue centers are stored sorted by ordinal id, so the same content given in a different input
 * order yields identical arrays for canonical serialization and hashing. The validator bounds the
 * byte size first, then hands the JSON to the shared bundle parser with the expected business,
 * user scope and role version.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Eligibility is either "unrestricted" with an empty center list, or "restricted" with at least
/// one center.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosRevenueCenterEligibilityV1
{
    public const int MaximumRevenueCenterCount = 256;

    private readonly string _mode;
    private readonly ImmutableArray<PosPaymentRevenueCenterPolicyV1> _eligibleRevenueCenters;

    public PosRevenueCenterEligibilityV1(
        string mode,
        ImmutableArray<PosPaymentRevenueCenterPolicyV1> eligibleRevenueCenters)
    {
        // Only these two exact, case-sensitive strings are accepted.
        if (mode is not "unrestricted" and not "restricted")
        {
            throw new ArgumentException(
                "The revenue-center eligibility mode is unsupported.",
                nameof(mode));
        }

        // The bound is applied by the shared guard, and every later check works on the array it
        // returns.
        var centers = PosBundleContractGuardV1.MaterializeBounded(
            eligibleRevenueCenters,
            MaximumRevenueCenterCount,
            nameof(eligibleRevenueCenters));
        // Ids are compared ordinally, so "RC1" and "rc1" count as distinct, while two "RC1"
        // entries throw.
        if (centers.Select(static item => item.RevenueCenterStableSyncId)
                .Distinct(StringComparer.Ordinal)
                .Count() != centers.Length)
        {
            throw new ArgumentException(
                "Revenue-center ids must be unique.",
                nameof(eligibleRevenueCenters));
        }

        // Mode and list must agree, so an empty list can never be read as "no center is eligible".
        if ((mode == "unrestricted" && centers.Length != 0) ||
            (mode == "restricted" && centers.Length == 0))
        {
            throw new ArgumentException(
                "The revenue-center eligibility mode and id set are ambiguous.",
                nameof(eligibleRevenueCenters));
        }

        _mode = mode;
        // Sorting by ordinal id makes the stored order independent of the caller's order.
        _eligibleRevenueCenters = [.. centers.OrderBy(
            static item => item.RevenueCenterStableSyncId,
            StringComparer.Ordinal)];
    }

    public string Mode => _mode;

    [JsonInclude]
    public ImmutableArray<PosPaymentRevenueCenterPolicyV1> EligibleRevenueCenters
        => _eligibleRevenueCenters;
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosPaymentPolicyTenderV1
{
    private readonly string _syncId;
    private readonly string _name;
    private readonly string _code;
    private readonly string _category;
    private readonly int _displayOrder;
    private readonly bool _isActive;
    private readonly bool _isDefault;
    private readonly decimal _commissionRate;
    private readonly decimal _fixedCommissionAmount;
    private readonly decimal? _minimumAmount;
    private readonly decimal? _maximumAmount;
    private readonly bool _allowPartialPayment;
    private readonly bool _requiresApproval;
    private readonly bool _printReceipt;
    private readonly bool _affectsCashDrawer;
    private readonly bool _requiresReceiptSideEffect;
    private readonly string _collectionMode;
    private readonly PosRevenueCenterEligibilityV1 _revenueCenters;

    public PosPaymentPolicyTenderV1(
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
        bool affectsCashDrawer,
        bool requiresReceiptSideEffect,
        string collectionMode,
        PosRevenueCenterEligibilityV1 revenueCenters)
    {
        // The shared catalog payment type is built first, after the sync id passes the canonical
        // check, so its validation covers the common fields. The values stored below are read back
        // from that object.
        var tender = new PosCatalogPaymentTypeV1(
            PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(syncId, nameof(syncId)),
            name,
            code,
            category,
            displayOrder,
            isActive,
            isDefault,
            commissionRate,
            fixedCommissionAmount,
            minimumAmount,
            maximumAmount,
            allowPartialPayment,
            requiresApproval,
            printReceipt,
            affectsCashDrawer);
        // Example: 0.125 rounds toward zero to 0.12, which differs, so it throws. 1.50 is
        // unchanged and passes.
        EnsureScaleAtMostTwo(tender.CommissionRate, nameof(commissionRate));
        EnsureScaleAtMostTwo(tender.FixedCommissionAmount, nameof(fixedCommissionAmount));
        // A null limit means no limit and is not checked.
        if (tender.MinimumAmount is { } minimum)
        {
            EnsureScaleAtMostTwo(minimum, nameof(minimumAmount));
        }
        if (tender.MaximumAmount is { } maximum)
        {
            EnsureScaleAtMostTwo(maximum, nameof(maximumAmount));
        }
        // Printing requires the side-effect flag, but the flag may be set without printing.
        if (printReceipt && !requiresReceiptSideEffect)
        {
            throw new ArgumentException(
                "A tender that prints a receipt must require its effective side effect.",
                nameof(requiresReceiptSideEffect));
        }
        if (!PosPaymentCollectionModesV1.IsSupported(collectionMode))
        {
            throw new ArgumentException(
                "The payment collection mode is unsupported.",
                nameof(collectionMode));
        }

        _syncId = tender.SyncId;
        _name = tender.Name;
        _code = tender.Code;
        _category = tender.Category;
        _displayOrder = tender.DisplayOrder;
        _isActive = tender.IsActive;
        _isDefault = tender.IsDefault;
        _commissionRate = tender.CommissionRate;
        _fixedCommissionAmount = tender.FixedCommissionAmount;
        _minimumAmount = tender.MinimumAmount;
        _maximumAmount = tender.MaximumAmount;
        _allowPartialPayment = tender.AllowPartialPayment;
        _requiresApproval = tender.RequiresApproval;
        _printReceipt = tender.PrintReceipt;
        _affectsCashDrawer = tender.AffectsCashDrawer;
        // These two values bypass the catalog type and are assigned through their private init
        // accessors.
        RequiresReceiptSideEffect = requiresReceiptSideEffect;
        CollectionMode = collectionMode;
        // The null check must come before the loop, which reads RevenueCenters.
        _revenueCenters = revenueCenters ?? throw new ArgumentNullException(nameof(revenueCenters));
        // Each listed center is checked against the tender's validated values. Unrestricted
        // eligibility has no centers, so nothing runs.
        foreach (var revenueCenter in RevenueCenters.EligibleRevenueCenters)
            revenueCenter.ValidateEffectiveValues(tender);
    }

    public string SyncId => _syncId;
    public string Name => _name;
    public string Code => _code;
    public string Category => _category;
    public int DisplayOrder => _displayOrder;
    public bool IsActive => _isActive;
    public bool IsDefault => _isDefault;
    public decimal CommissionRate => _commissionRate;
    public decimal FixedCommissionAmount => _fixedCommissionAmount;
    public decimal? MinimumAmount => _minimumAmount;
    public decimal? MaximumAmount => _maximumAmount;
    public bool AllowPartialPayment => _allowPartialPayment;
    public bool RequiresApproval => _requiresApproval;
    public bool PrintReceipt => _printReceipt;

    /// <summary>
    /// The drawer flag is written as "isCashEquivalent". The IsCashEquivalent alias below is
    /// ignored so that the same value is not emitted twice.
    /// </summary>
    [JsonPropertyName("isCashEquivalent")]
    public bool AffectsCashDrawer => _affectsCashDrawer;

    [JsonIgnore]
    public bool IsCashEquivalent => AffectsCashDrawer;

    /// <summary>
    /// JsonRequired makes deserialization fail when the member is absent from the JSON.
    /// </summary>
    [JsonInclude]
    [JsonRequired]
    public bool RequiresReceiptSideEffect
    {
        get => _requiresReceiptSideEffect;
        private init => _requiresReceiptSideEffect = value;
    }

    [JsonInclude]
    [JsonRequired]
    public string CollectionMode
    {
        get => _collectionMode;
        private init => _collectionMode = value;
    }

    public PosRevenueCenterEligibilityV1 RevenueCenters => _revenueCenters;

    private static void EnsureScaleAtMostTwo(decimal value, string parameterName)
    {
        // Negative values are checked the same way: -0.005 rounds toward zero to 0.00, which
        // differs, so it throws.
        if (decimal.Round(value, 2, MidpointRounding.ToZero) != value)
        {
            throw new ArgumentException(
                "Payment policy decimals must have scale at most two.",
                parameterName);
        }
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosPaymentPolicyPayloadV1
{
    /// <summary>
    /// 512 × 1024 = 524288 bytes, enforced by EnsureCanonicalPayloadSize.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 512 * 1024;
    public const int MaximumPaymentTypeCount = 256;

    private readonly PosPaymentContractScopeV1 _scope;
    private readonly string _snapshotSyncId;
    private readonly long _snapshotVersion;
    private readonly ImmutableArray<PosPaymentPolicyTenderV1> _paymentTypes;

    /// <summary>
    /// A convenience constructor that supplies the only accepted header values.
    /// </summary>
    public PosPaymentPolicyPayloadV1(
        PosPaymentContractScopeV1 scope,
        string snapshotSyncId,
        long snapshotVersion,
        ImmutableArray<PosPaymentPolicyTenderV1> paymentTypes)
        : this(
            1,
            "pos-payment-policy-v1",
            scope,
            snapshotSyncId,
            snapshotVersion,
            paymentTypes)
    {
    }

    /// <summary>
    /// Used for deserialization, so the header read from JSON is validated rather than trusted.
    /// </summary>
    [JsonConstructor]
    public PosPaymentPolicyPayloadV1(
        int contractVersion,
        string bundleType,
        PosPaymentContractScopeV1 scope,
        string snapshotSyncId,
        long snapshotVersion,
        ImmutableArray<PosPaymentPolicyTenderV1> paymentTypes)
    {
        // The header is checked before any other argument.
        ValidateHeader(contractVersion, bundleType);
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        _snapshotSyncId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
            snapshotSyncId,
            nameof(snapshotSyncId));
        _snapshotVersion = PosSignedPaymentContractGuardV1.ValidatePositive(
            snapshotVersion,
            nameof(snapshotVersion));

        var values = PosBundleContractGuardV1.MaterializeBounded(
            paymentTypes,
            MaximumPaymentTypeCount,
            nameof(paymentTypes));
        // SyncId is the uniqueness key for tenders.
        PosBundleContractGuardV1.EnsureUnique(
            values,
            static item => item.SyncId,
            nameof(paymentTypes));
        // Ordinal sorting by SyncId, as with revenue centers.
        _paymentTypes = [.. values.OrderBy(static item => item.SyncId, StringComparer.Ordinal)];
    }

    /// <summary>
    /// The header is constant, because the constructor already rejected every other value.
    /// </summary>
    public int ContractVersion => 1;
    public string BundleType => "pos-payment-policy-v1";
    public PosPaymentContractScopeV1 Scope => _scope;
    public string SnapshotSyncId => _snapshotSyncId;
    public long SnapshotVersion => _snapshotVersion;

    [JsonInclude]
    public ImmutableArray<PosPaymentPolicyTenderV1> PaymentTypes => _paymentTypes;

    /// <summary>
    /// Both outputs are produced by the shared canonicalizer from this instance.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8()
        => PosSignedPaymentPayloadCanonicalizerV1.Serialize(this);

    public string ComputeCanonicalSha256()
        => PosSignedPaymentPayloadCanonicalizerV1.ComputeSha256(this);

    private static void ValidateHeader(int contractVersion, string bundleType)
    {
        if (contractVersion != 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(contractVersion),
                "The payment policy contract version is unsupported.");
        }
        if (!string.Equals(bundleType, "pos-payment-policy-v1", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The payment policy bundle type is invalid.",
                nameof(bundleType));
        }
    }
}

public static class PosPaymentPolicyPayloadV1Validator
{
    public static PosPaymentPolicyPayloadV1 ParseAndValidate(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion)
    {
        // The size check runs before parsing, so oversized input never reaches the parser.
        EnsureCanonicalPayloadSize(canonicalUtf8Json.Length);
        // The selectors read the scope fields that the parser compares with the expected values.
        // The final argument is passed as null.
        return PosBundlePayloadParserV1.ParseAndValidate<PosPaymentPolicyPayloadV1>(
            canonicalUtf8Json,
            expectedBusinessId,
            expectedUserScopeSha256,
            expectedRoleVersion,
            static payload => payload.Scope.BusinessId,
            static payload => payload.Scope.UserScopeSha256,
            static payload => payload.Scope.RoleVersion,
            null);
    }

    public static void EnsureCanonicalPayloadSize(int canonicalPayloadBytes)
    {
        // Exactly 524288 bytes passes, while 524289 or any negative count throws.
        if (canonicalPayloadBytes is < 0 or > PosPaymentPolicyPayloadV1.MaximumCanonicalPayloadBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(canonicalPayloadBytes),
                "The canonical payment policy payload exceeds its byte bound.");
        }
    }
}

/*
 * Defines immutable payment contract records whose constructors check every input and throw on
 * invalid data, so an existing instance always holds values that passed those checks. Scope,
 * open-order financial state, risk state and predecessor receipt records hand format checks for
 * hashes, sync ids, currency and positive numbers to the shared guard classes and store the values
 * those helpers return. Each record carries the Disallow attribute, so JSON with any member the
 * record does not declare is rejected when deserialized.
 */
namespace DraviLin.Edge.Contracts.Bundles;

using System.Collections.Immutable;
using System.Text.Json.Serialization;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosPaymentContractScopeV1
{
    /// <summary>Initializes immutable tenant, user, and role scope.</summary>
    /// <param name="businessId">Positive tenant identifier.</param>
    /// <param name="branchId">Must be null for the signed v1 contracts.</param>
    /// <param name="userScopeSha256">User or role-scope fingerprint.</param>
    /// <param name="roleVersion">Positive role catalog version.</param>
    public PosPaymentContractScopeV1(
        int businessId,
        int? branchId,
        string userScopeSha256,
        int roleVersion)
    {
        if (businessId <= 0)
            throw new ArgumentOutOfRangeException(nameof(businessId), "Business scope must be positive.");
        if (branchId is not null)
            throw new ArgumentException(
                "Signed payment v1 contracts reserve branch scope as null.", nameof(branchId));
        if (roleVersion <= 0)
            throw new ArgumentOutOfRangeException(nameof(roleVersion), "Role version must be positive.");
        BusinessId = businessId;
        BranchId = branchId;
        // The fingerprint is checked only after the numeric and branch checks pass, so a bad
        // business id is reported before a bad hash.
        UserScopeSha256 = PosSignedPaymentContractGuardV1.ValidateSha256(userScopeSha256, nameof(userScopeSha256));
        RoleVersion = roleVersion;
    }
    public int BusinessId { get; }
    public int? BranchId { get; }
    public string UserScopeSha256 { get; }
    public int RoleVersion { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosPaymentOpenOrderFinancialStateV1
{
    /// <summary>
    /// The strict closed total is FinalAmount = AmountPaid + AmountDue with
    /// AmountDue greater than zero and ChangeAmount exactly zero.
    /// </summary>
    public PosPaymentOpenOrderFinancialStateV1(
        string currency,
        decimal finalAmount,
        decimal amountPaid,
        decimal amountDue,
        decimal changeAmount,
        bool isPrePaid)
    {
        Currency = PosBundleContractGuardV1.ValidateCurrency(currency, nameof(currency));
        // Each amount goes through the same bounds and scale check before the ledger equation
        // below is evaluated.
        FinalAmount = ValidateMoney(finalAmount, nameof(finalAmount));
        AmountPaid = ValidateMoney(amountPaid, nameof(amountPaid));
        AmountDue = ValidateMoney(amountDue, nameof(amountDue));
        ChangeAmount = ValidateMoney(changeAmount, nameof(changeAmount));
        IsPrePaid = isPrePaid;
        // For example, 100.00 final with 40.00 paid, 60.00 due and 0 change passes. A fully paid
        // order with 0 due throws, as does 100.00 final with 40.00 paid and 50.00 due, because
        // 90.00 does not equal 100.00.
        if (FinalAmount != AmountPaid + AmountDue || AmountDue <= 0m || ChangeAmount != 0m)
            throw new ArgumentException("The open-order payment ledger is inconsistent.");
    }
    public string Currency { get; }
    public decimal FinalAmount { get; }
    public decimal AmountPaid { get; }
    public decimal AmountDue { get; }
    public decimal ChangeAmount { get; }
    [JsonInclude, JsonRequired]
    public bool IsPrePaid { get; private init; }
    /// <summary>
    /// This is the upper bound for every amount in this record. It has at most two decimal places,
    /// so the bound itself passes the scale test.
    /// </summary>
    private const decimal MaximumMoney = 999_999_999.99m;
    private static decimal ValidateMoney(decimal value, string parameterName)
    {
        // Rounding toward zero to two places leaves a value unchanged only when it has no third
        // decimal digit. For example, 12.345 becomes 12.34, which differs, so it throws. Both
        // 12.340 and 12.34 pass, because decimal equality ignores trailing zeros.
        if (value < 0m || value > MaximumMoney || decimal.Round(value, 2, MidpointRounding.ToZero) != value)
            throw new ArgumentOutOfRangeException(
                parameterName, "Money must be nonnegative, bounded and have scale at most two.");
        return value;
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosPaymentOpenOrderRiskStateV1
{
    /// <summary>
    /// Caps how many completed operation ids one risk state may carry. The constructor passes this
    /// cap to the bounded materializer.
    /// </summary>
    public const int MaximumCompletedPaymentOperationCount = 1024;
    public PosPaymentOpenOrderRiskStateV1(
        bool hasGiftCardPaymentHistory,
        bool hasProviderPaymentHistory,
        bool hasCustomerAccountPaymentHistory,
        bool hasCreditPaymentHistory,
        bool hasRefundHistory,
        bool hasReversalHistory,
        bool requiresOnlineCourierSettlement,
        bool hasCustomer,
        bool hasCustomerLedgerOrOpenAccountHistory,
        ImmutableArray<string> completedPaymentOperationIds)
    {
        HasGiftCardPaymentHistory = hasGiftCardPaymentHistory;
        HasProviderPaymentHistory = hasProviderPaymentHistory;
        HasCustomerAccountPaymentHistory = hasCustomerAccountPaymentHistory;
        HasCreditPaymentHistory = hasCreditPaymentHistory;
        HasRefundHistory = hasRefundHistory;
        HasReversalHistory = hasReversalHistory;
        RequiresOnlineCourierSettlement = requiresOnlineCourierSettlement;
        HasCustomer = hasCustomer;
        HasCustomerLedgerOrOpenAccountHistory = hasCustomerLedgerOrOpenAccountHistory;
        // Each id is validated as a canonical sync id and then sorted ordinally. Two instances
        // built from the same ids in different orders therefore store identical arrays.
        var identifiers = PosBundleContractGuardV1.MaterializeBounded(
                completedPaymentOperationIds, MaximumCompletedPaymentOperationCount,
                nameof(completedPaymentOperationIds))
            .Select(value => PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(value, nameof(completedPaymentOperationIds)))
            .OrderBy(value => value, StringComparer.Ordinal).ToImmutableArray();
        // Duplicates are found by comparing the distinct count with the sorted length. For
        // example, "b","a","b" sorts to "a","b","b", which has 2 distinct ids against a length of
        // 3, so the constructor throws rather than silently dropping the repeat.
        if (identifiers.Distinct(StringComparer.Ordinal).Count() != identifiers.Length)
            throw new ArgumentException("Completed payment operation ids must be unique.", nameof(completedPaymentOperationIds));
        CompletedPaymentOperationIds = identifiers;
    }

    /// <summary>
    /// The history flags and the id array are marked JsonInclude and JsonRequired, so JSON that
    /// omits any of them is rejected rather than deserialized with default values.
    /// </summary>
    [JsonInclude, JsonRequired]
    public bool HasGiftCardPaymentHistory { get; private init; }
    [JsonInclude, JsonRequired]
    public bool HasProviderPaymentHistory { get; private init; }
    [JsonInclude, JsonRequired]
    public bool HasCustomerAccountPaymentHistory { get; private init; }
    [JsonInclude, JsonRequired]
    public bool HasCreditPaymentHistory { get; private init; }
    [JsonInclude, JsonRequired]
    public bool HasRefundHistory { get; private init; }
    [JsonInclude, JsonRequired]
    public bool HasReversalHistory { get; private init; }
    [JsonInclude, JsonRequired]
    public bool RequiresOnlineCourierSettlement { get; private init; }
    [JsonInclude, JsonRequired]
    public bool HasCustomer { get; private init; }
    [JsonInclude, JsonRequired]
    public bool HasCustomerLedgerOrOpenAccountHistory { get; private init; }
    [JsonInclude, JsonRequired]
    public ImmutableArray<string> CompletedPaymentOperationIds { get; private init; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosPaymentOpenOrderPredecessorReceiptV1
{
    public PosPaymentOpenOrderPredecessorReceiptV1(
        string operationId, string receiptId, string resultSha256,
        string aggregateId, long resultingAggregateVersion)
    {
        // Identifies one earlier operation result. The operation, receipt and aggregate ids share
        // the canonical sync id check, and the result hash uses the same SHA-256 check as the user
        // scope fingerprint.
        OperationId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(operationId, nameof(operationId));
        ReceiptId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(receiptId, nameof(receiptId));
        ResultSha256 = PosSignedPaymentContractGuardV1.ValidateSha256(resultSha256, nameof(resultSha256));
        AggregateId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(aggregateId, nameof(aggregateId));
        // The aggregate version is the only 64-bit value here. It is stored as returned by the
        // positive-value guard.
        ResultingAggregateVersion = PosSignedPaymentContractGuardV1.ValidatePositive(
            resultingAggregateVersion, nameof(resultingAggregateVersion));
    }
    public string OperationId { get; }
    public string ReceiptId { get; }
    public string ResultSha256 { get; }
    public string AggregateId { get; }
    public long ResultingAggregateVersion { get; }
}

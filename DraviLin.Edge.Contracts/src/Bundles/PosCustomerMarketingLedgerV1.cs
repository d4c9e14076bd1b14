/*
 * Three immutable JSON contract records do all their validation in their constructors, so an
 * instance exists only in canonical form. The customer ledger checks its transaction page against
 * its own business and customer ids and a newest-first order. Each transaction canonicalizes its
 * operation id, optional text and timestamp, partly through shared helpers on
 * PosCustomerOperationalReadPayloadV1. The discount ledger scope pins branch to null and validates
 * its user id and hash through PosSignedPaymentContractGuardV1. Unmapped JSON members are
 * rejected.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>Canonical complete store-credit ledger for one customer, newest 20 transactions.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosStoreCreditCustomerLedgerV1
{
    /// <summary>
    /// Caps only the transactions carried here; TotalTransactionCount counts the whole history and
    /// may be larger.
    /// </summary>
    public const int MaximumTransactions = 20;
    [JsonConstructor]
    public PosStoreCreditCustomerLedgerV1(
        int businessId,
        int customerId,
        decimal currentBalance,
        int totalTransactionCount,
        IReadOnlyList<PosStoreCreditTransactionReadV1> transactions)
    {
        // The total must cover the page: a total of 35 with 20 items passes, but a total of 5 with
        // 6 items throws.
        if (businessId <= 0 || customerId <= 0 || totalTransactionCount < 0
            || transactions is null || transactions.Count > MaximumTransactions
            || totalTransactionCount < transactions.Count)
            throw new ArgumentException("The store-credit customer ledger is invalid.");
        PosCustomerOperationalReadPayloadV1.ValidateMoney(currentBalance, nameof(currentBalance));
        // The checks and the stored collection both use this copy, so later changes to the
        // caller's list cannot affect them.
        var ordered = transactions.ToArray();
        // A null entry makes Any true and short-circuits before the TransactionId projection can
        // dereference it. Order is newest first, with ties broken by the higher id first: two
        // entries at the same instant with ids 7 and 9 must appear as 9, then 7.
        if (ordered.Any(transaction => transaction is null
                || transaction.BusinessId != businessId
                || transaction.CustomerId != customerId)
            || ordered.Select(static transaction => transaction.TransactionId).Distinct().Count() != ordered.Length
            || !ordered.SequenceEqual(ordered.OrderByDescending(static transaction => transaction.CreatedAtUtc)
                .ThenByDescending(static transaction => transaction.TransactionId)))
            throw new ArgumentException("Store-credit transactions must be customer-bound and sorted.", nameof(transactions));
        BusinessId = businessId;
        CustomerId = customerId;
        CurrentBalance = currentBalance;
        TotalTransactionCount = totalTransactionCount;
        // Wrapping the private array keeps consumers from casting Transactions back to an array
        // and mutating it.
        Transactions = new System.Collections.ObjectModel.ReadOnlyCollection<
            PosStoreCreditTransactionReadV1>(ordered);
    }
    public int BusinessId { get; }
    public int CustomerId { get; }
    public decimal CurrentBalance { get; }
    public int TotalTransactionCount { get; }
    public IReadOnlyList<PosStoreCreditTransactionReadV1> Transactions { get; }
}
/// <summary>Immutable read projection of one local store-credit transaction.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosStoreCreditTransactionReadV1
{
    [JsonConstructor]
    public PosStoreCreditTransactionReadV1(
        int transactionId, int businessId, int customerId,
        int? orderId, int? paymentId, string transactionType,
        decimal amount, decimal balanceAfter, string sourceOperationId,
        string? fundingReference, string? description, DateTimeOffset createdAtUtc)
    {
        // The pattern `is <= 0` fails for null, so a missing order or payment is allowed and only
        // non-positive ids are rejected. The operation id must be in hyphenated "D" form, must not
        // be the empty Guid, and must equal its own re-rendering, so an uppercase id is rejected.
        if (transactionId <= 0 || businessId <= 0 || customerId <= 0
            || orderId is <= 0 || paymentId is <= 0
            || transactionType is not ("Grant" or "Redeem" or "Refund")
            || !Guid.TryParseExact(sourceOperationId, "D", out var sourceGuid)
            || sourceGuid == Guid.Empty
            || !string.Equals(sourceOperationId, sourceGuid.ToString("D"), StringComparison.Ordinal))
            throw new ArgumentException("The store-credit transaction is invalid.");
        // Both amounts pass only the shared money check; nothing here ties the amount's sign to
        // TransactionType.
        PosCustomerOperationalReadPayloadV1.ValidateMoney(amount, nameof(amount));
        PosCustomerOperationalReadPayloadV1.ValidateMoney(balanceAfter, nameof(balanceAfter));
        TransactionId = transactionId;
        BusinessId = businessId;
        CustomerId = customerId;
        OrderId = orderId;
        PaymentId = paymentId;
        TransactionType = transactionType;
        Amount = amount;
        BalanceAfter = balanceAfter;
        // Because of the ordinal comparison above, this re-rendered string is identical to the
        // accepted input.
        SourceOperationId = sourceGuid.ToString("D");
        FundingReference = NormalizeOptional(fundingReference, 200, nameof(fundingReference));
        Description = NormalizeOptional(description, 500, nameof(description));
        CreatedAtUtc = PosCustomerOperationalReadPayloadV1.RequireUtc(
            createdAtUtc, nameof(createdAtUtc));
    }
    public int TransactionId { get; }
    public int BusinessId { get; }
    public int CustomerId { get; }
    public int? OrderId { get; }
    public int? PaymentId { get; }
    public string TransactionType { get; }
    public decimal Amount { get; }
    public decimal BalanceAfter { get; }
    public string SourceOperationId { get; }
    public string? FundingReference { get; }
    public string? Description { get; }
    /// <summary>
    /// The ledger's newest-first ordering is judged on this value.
    /// </summary>
    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset CreatedAtUtc { get; }
    private static string? NormalizeOptional(
        string? value, int maximumLength, string name)
    {
        if (value is null) return null;
        // Length is checked after trimming and NFC composition, so the limit applies to the
        // composed form. Text that is whitespace only becomes null.
        var trimmed = value.Trim().Normalize(NormalizationForm.FormC);
        if (trimmed.Length == 0) return null;
        // Embedded control characters such as tabs or newlines cause a rejection; they are never
        // stripped.
        if (trimmed.Length > maximumLength || trimmed.Any(char.IsControl))
            throw new ArgumentException("The text value is invalid.", name);
        return trimmed;
    }
}
/// <summary>Canonical signed partition for the currently authorized branch-nullable discount ledger authority.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosDiscountLedgerScopeV1
{
    public PosDiscountLedgerScopeV1(int businessId, int? branchId, string userId, string userScopeSha256, int roleVersion)
    {
        if (businessId <= 0) throw new ArgumentOutOfRangeException(nameof(businessId));
        // The property exists on the contract, but construction only succeeds with null in this
        // version.
        if (branchId is not null) throw new ArgumentException("Discount ledger v1 reserves branch scope as null.", nameof(branchId));
        if (roleVersion <= 0) throw new ArgumentOutOfRangeException(nameof(roleVersion));
        BusinessId = businessId;
        BranchId = branchId;
        UserId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(userId, nameof(userId));
        UserScopeSha256 = PosSignedPaymentContractGuardV1.ValidateSha256(userScopeSha256, nameof(userScopeSha256));
        RoleVersion = roleVersion;
    }
    public int BusinessId { get; }
    public int? BranchId { get; }
    public string UserId { get; }
    public string UserScopeSha256 { get; }
    public int RoleVersion { get; }
}

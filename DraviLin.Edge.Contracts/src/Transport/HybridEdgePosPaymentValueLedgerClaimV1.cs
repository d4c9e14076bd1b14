/*
 * Describes the value-ledger side of a payment and classifies it through read-only properties,
 * each matching Kind against one of three constants and then requiring a set pattern of null and
 * filled fields. Gift cards match either by code alone or with a full card snapshot; store credit
 * and loyalty match by customer id alone or with a typed snapshot for that customer.
 */
namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Value-ledger half of a payment claim: a gift card, store credit or loyalty payment,
/// optionally with an exact source snapshot.
/// </summary>
public sealed record HybridEdgePosPaymentValueLedgerClaimV1(
    string Kind,
    string CardCode,
    int? CardId = null,
    long? SourceRevision = null,
    decimal? SourceBalance = null,
    string? SnapshotSha256 = null,
    int? CustomerId = null,
    HybridEdgePosPaymentStoreCreditSnapshotV1? StoreCreditSnapshot = null,
    HybridEdgePosPaymentLoyaltySnapshotV1? LoyaltySnapshot = null)
{
    /// <summary>
    /// Kind is compared ordinally, so a differently cased value such as "Gift-Card" matches none of
    /// the shapes.
    /// </summary>
    public const string GiftCardKind = "gift-card";
    public const string StoreCreditKind = "store-credit";
    public const string LoyaltyKind = "loyalty";
    /// <summary>
    /// Only the card-snapshot fields must be null here; CustomerId and the typed snapshots are not
    /// checked.
    /// </summary>
    public bool IsCodeOnlyGiftCard =>
        string.Equals(Kind, GiftCardKind, StringComparison.Ordinal)
        && CardId is null && SourceRevision is null && SourceBalance is null
        && SnapshotSha256 is null;
    /// <summary>
    /// CardId 7, SourceRevision 3 and SourceBalance 0m pass: the balance may be zero, but the id
    /// and revision must be positive.
    /// </summary>
    public bool HasExactGiftCardSnapshot =>
        string.Equals(Kind, GiftCardKind, StringComparison.Ordinal)
        && CardId is > 0 && SourceRevision is > 0
        && SourceBalance is >= 0m && CustomerId is null
        && StoreCreditSnapshot is null && LoyaltySnapshot is null
        && HybridEdgePosPaymentValueLedgerSnapshotV1.IsLowercaseSha256(
            SnapshotSha256);
    /// <summary>
    /// CustomerId &gt; 0 is false when CustomerId is null, and CardCode may be null or empty.
    /// </summary>
    public bool IsCustomerIdOnlyStoreCredit =>
        string.Equals(Kind, StoreCreditKind, StringComparison.Ordinal)
        && CustomerId > 0 && string.IsNullOrEmpty(CardCode)
        && CardId is null && SourceRevision is null
        && SourceBalance is null && SnapshotSha256 is null
        && StoreCreditSnapshot is null && LoyaltySnapshot is null;
    public bool IsCustomerIdOnlyLoyalty =>
        string.Equals(Kind, LoyaltyKind, StringComparison.Ordinal)
        && CustomerId > 0 && string.IsNullOrEmpty(CardCode)
        && CardId is null && SourceRevision is null
        && SourceBalance is null && SnapshotSha256 is null
        && StoreCreditSnapshot is null && LoyaltySnapshot is null;
    /// <summary>
    /// CustomerId!.Value cannot throw, because the earlier CustomerId &gt; 0 test stops evaluation
    /// when it is null.
    /// </summary>
    public bool HasExactStoreCreditSnapshot =>
        string.Equals(Kind, StoreCreditKind, StringComparison.Ordinal)
        && CustomerId > 0 && string.IsNullOrEmpty(CardCode)
        && CardId is null && SourceRevision is null
        && SourceBalance is null && SnapshotSha256 is null
        && LoyaltySnapshot is null
        && StoreCreditSnapshot is { } snapshot
        && snapshot.CustomerId == CustomerId!.Value
        && snapshot.IsValidShape;
    /// <summary>
    /// Same as the store-credit check, with the two snapshot roles swapped.
    /// </summary>
    public bool HasExactLoyaltySnapshot =>
        string.Equals(Kind, LoyaltyKind, StringComparison.Ordinal)
        && CustomerId > 0 && string.IsNullOrEmpty(CardCode)
        && CardId is null && SourceRevision is null
        && SourceBalance is null && SnapshotSha256 is null
        && StoreCreditSnapshot is null
        && LoyaltySnapshot is { } snapshot
        && snapshot.CustomerId == CustomerId!.Value
        && snapshot.IsValidShape;
}

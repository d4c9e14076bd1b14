/*
 * Holds one customer's read evidence: identity, revision, and summaries of the account and loyalty
 * ledgers with their newest entries. The JSON constructor rejects inconsistent combinations by
 * throwing ArgumentException, and JSON with unknown members is rejected by the attribute above.
 * The stable sync id and timestamps are checked by helpers on PosCustomerContactV1 and
 * PosCustomerOperationalReadPayloadV1. Values are set only there, since every property is
 * get-only.
 */
using System;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>Immutable customer detail evidence.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCustomerOperationalReadEvidenceV1
{
    [JsonConstructor]
    public PosCustomerOperationalReadEvidenceV1(int customerId, string customerStableSyncId,
        long customerRevision, int accountTransactionCount, long? latestAccountTransactionId,
        DateTimeOffset? latestAccountTransactionAtUtc, bool accountLedgerIncluded,
        int loyaltyTransactionCount, long? latestLoyaltyTransactionId,
        DateTimeOffset? latestLoyaltyTransactionAtUtc, bool loyaltyLedgerIncluded,
        bool storeCreditLedgerIncluded)
    {
        // Customer id and revision must be positive and counts non-negative. A latest id and its
        // timestamp must be both present or both absent. A zero count forbids any latest marker.
        // An included ledger with a positive count must name its latest id. For example,
        // accountTransactionCount 3 with accountLedgerIncluded true and no latest id throws. The
        // nullable `is <= 0` pattern only matches when a value is present.
        if (customerId <= 0 || customerRevision <= 0 || accountTransactionCount < 0 ||
            loyaltyTransactionCount < 0 ||
            latestAccountTransactionId is <= 0 ||
            latestLoyaltyTransactionId is <= 0 ||
            latestAccountTransactionId.HasValue != latestAccountTransactionAtUtc.HasValue ||
            latestLoyaltyTransactionId.HasValue != latestLoyaltyTransactionAtUtc.HasValue ||
            (accountTransactionCount == 0 &&
                (latestAccountTransactionId is not null ||
                 latestAccountTransactionAtUtc is not null)) ||
            (loyaltyTransactionCount == 0 &&
                (latestLoyaltyTransactionId is not null ||
                 latestLoyaltyTransactionAtUtc is not null)) ||
            (accountLedgerIncluded && accountTransactionCount > 0 &&
                latestAccountTransactionId is null) ||
            (loyaltyLedgerIncluded && loyaltyTransactionCount > 0 &&
                latestLoyaltyTransactionId is null))
        {
            throw new ArgumentException("The customer operational evidence is invalid.");
        }
        CustomerId = customerId;
        // Runs only after the range checks pass, so a bad stable id fails from the helper rather
        // than from the combined check above.
        CustomerStableSyncId = PosCustomerContactV1.NormalizeStableId(
            customerStableSyncId, nameof(customerStableSyncId));
        CustomerRevision = customerRevision; AccountTransactionCount = accountTransactionCount;
        LatestAccountTransactionId = latestAccountTransactionId;
        // The timestamp goes through the UTC check only when present, so an absent marker stays
        // null.
        LatestAccountTransactionAtUtc = latestAccountTransactionAtUtc is null ? null
            : PosCustomerOperationalReadPayloadV1.RequireUtc(
                latestAccountTransactionAtUtc.Value, nameof(latestAccountTransactionAtUtc));
        AccountLedgerIncluded = accountLedgerIncluded;
        LoyaltyTransactionCount = loyaltyTransactionCount;
        LatestLoyaltyTransactionId = latestLoyaltyTransactionId;
        LatestLoyaltyTransactionAtUtc = latestLoyaltyTransactionAtUtc is null ? null
            : PosCustomerOperationalReadPayloadV1.RequireUtc(
                latestLoyaltyTransactionAtUtc.Value, nameof(latestLoyaltyTransactionAtUtc));
        LoyaltyLedgerIncluded = loyaltyLedgerIncluded;
        // No count or latest-entry rule ties this flag to any other value, so either flag value is
        // accepted here.
        StoreCreditLedgerIncluded = storeCreditLedgerIncluded;
    }
    public int CustomerId { get; }
    public string CustomerStableSyncId { get; }
    public long CustomerRevision { get; }
    public int AccountTransactionCount { get; }
    public long? LatestAccountTransactionId { get; }
    public DateTimeOffset? LatestAccountTransactionAtUtc { get; }
    public bool AccountLedgerIncluded { get; }
    public int LoyaltyTransactionCount { get; }
    public long? LatestLoyaltyTransactionId { get; }
    public DateTimeOffset? LatestLoyaltyTransactionAtUtc { get; }
    public bool LoyaltyLedgerIncluded { get; }
    public bool StoreCreditLedgerIncluded { get; }
}

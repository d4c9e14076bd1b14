/*
 * Holds one gift card's read evidence: id, code, revision, and a summary of its transaction
 * ledger. The constructor throws ArgumentException on inconsistent values, and JSON with unknown
 * members is rejected. The code and timestamp are checked by helpers on
 * PosCustomerOperationalReadPayloadV1.
 */
using System;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>Immutable gift-card detail evidence; no PIN medium or tender code.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosGiftCardOperationalReadEvidenceV1
{
    [JsonConstructor]
    public PosGiftCardOperationalReadEvidenceV1(int giftCardId, string code,
        long revision, int transactionCount, long? latestTransactionId,
        DateTimeOffset? latestTransactionAtUtc, bool ledgerIncluded)
    {
        // These rules match the customer evidence ledger rules. For example, transactionCount 0
        // with a latest id of 7 throws, as does ledgerIncluded true with count 2 and no latest id.
        if (giftCardId <= 0 || revision <= 0 || transactionCount < 0 ||
            latestTransactionId is <= 0 ||
            latestTransactionId.HasValue != latestTransactionAtUtc.HasValue ||
            (transactionCount == 0 && (latestTransactionId is not null ||
                latestTransactionAtUtc is not null)) ||
            (ledgerIncluded && transactionCount > 0 && latestTransactionId is null))
        {
            throw new ArgumentException("The gift-card operational evidence is invalid.");
        }
        GiftCardId = giftCardId;
        // The code is normalized only after the numeric checks have passed.
        Code = PosCustomerOperationalReadPayloadV1.NormalizeCode(code); Revision = revision;
        TransactionCount = transactionCount; LatestTransactionId = latestTransactionId;
        LatestTransactionAtUtc = latestTransactionAtUtc is null ? null
            : PosCustomerOperationalReadPayloadV1.RequireUtc(
                latestTransactionAtUtc.Value, nameof(latestTransactionAtUtc));
        LedgerIncluded = ledgerIncluded;
    }
    public int GiftCardId { get; }
    public string Code { get; }
    public long Revision { get; }
    public int TransactionCount { get; }
    public long? LatestTransactionId { get; }
    public DateTimeOffset? LatestTransactionAtUtc { get; }
    public bool LedgerIncluded { get; }
}

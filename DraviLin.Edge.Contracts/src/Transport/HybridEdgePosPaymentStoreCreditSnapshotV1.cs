/*
 * Defines an immutable snapshot of a customer's store-credit balance, with a shape check and a
 * deterministic SHA-256 fingerprint. IsValidShape checks field ranges and canonical forms but does
 * not recompute the hash. ComputeSha256 also takes a business id that the record does not carry,
 * so callers must supply it when checking SnapshotSha256.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgePosPaymentStoreCreditSnapshotV1(
    int CustomerId,
    string CustomerStableSyncId,
    long CustomerRevision,
    long CapturedAtUtcTicks,
    decimal CurrentBalance,
    int TotalTransactionCount,
    long? LatestTransactionId,
    long? LatestTransactionAtUtcTicks,
    string SnapshotSha256)
{
    /// <summary>
    /// The two latest-transaction fields must be both null or both set, and CustomerRevision may
    /// not equal long.MaxValue.
    /// </summary>
    public bool IsValidShape =>
        CustomerId > 0 &&
        IsCanonicalStableId(CustomerStableSyncId) &&
        CustomerRevision is > 0 and < long.MaxValue &&
        CapturedAtUtcTicks > 0 &&
        IsMoney(CurrentBalance) &&
        TotalTransactionCount >= 0 &&
        LatestTransactionId is null or > 0 &&
        LatestTransactionAtUtcTicks is null or > 0 &&
        (LatestTransactionId is null) == (LatestTransactionAtUtcTicks is null) &&
        HybridEdgePosPaymentValueLedgerSnapshotV1.IsLowercaseSha256(SnapshotSha256);

    public static string ComputeSha256(
        int businessId,
        int customerId,
        string customerStableSyncId,
        long customerRevision,
        long capturedAtUtcTicks,
        decimal currentBalance,
        int totalTransactionCount,
        long? latestTransactionId,
        long? latestTransactionAtUtcTicks)
    {
        // A fixed prefix and the fields are joined with '|'. Null values become empty strings, and
        // the balance is formatted to two decimals, so 12.5m and 12.50m give the same hash.
        var parts = new[]
        {
            "hybrid-edge-payment-value-ledger-store-credit-v1",
            businessId.ToString(CultureInfo.InvariantCulture),
            customerId.ToString(CultureInfo.InvariantCulture),
            customerStableSyncId,
            customerRevision.ToString(CultureInfo.InvariantCulture),
            capturedAtUtcTicks.ToString(CultureInfo.InvariantCulture),
            currentBalance.ToString("0.00", CultureInfo.InvariantCulture),
            totalTransactionCount.ToString(CultureInfo.InvariantCulture),
            latestTransactionId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            latestTransactionAtUtcTicks?.ToString(CultureInfo.InvariantCulture) ?? string.Empty
        };
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|', parts))))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Uppercase text parses but fails the ordinal round-trip against the lowercase "D" output, and
    /// Guid.Empty is rejected.
    /// </summary>
    private static bool IsCanonicalStableId(string? value) =>
        value is not null &&
        Guid.TryParseExact(value, "D", out var parsed) &&
        parsed != Guid.Empty &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// The scale sits in bits 16–23 of the flags word, so 1.234m (scale 3) fails while 1.20m (scale
    /// 2) passes.
    /// </summary>
    private static bool IsMoney(decimal value) =>
        value >= 0m &&
        value <= 1_000_000m &&
        (decimal.GetBits(value)[3] >> 16 & 127) <= 2;
}

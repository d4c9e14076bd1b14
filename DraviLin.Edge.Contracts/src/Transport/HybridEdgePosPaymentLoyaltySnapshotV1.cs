/*
 * Describes a customer's loyalty program terms and point balance at one capture time. Callers
 * check field ranges with IsValidShape and build the matching lowercase SHA-256 digest with
 * ComputeSha256, which also takes a business id that the record does not hold.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Exact customer-specific loyalty program and balance snapshot.
/// </summary>
public sealed record HybridEdgePosPaymentLoyaltySnapshotV1(
    int CustomerId, string CustomerStableSyncId, long CustomerRevision, long CapturedAtUtcTicks,
    int ProgramId, long ProgramRevision, decimal CurrencyPerPoint, int MinimumPointsToRedeem,
    int? MaximumPointsPerOrder, int? PointExpirationDays, int CurrentPoints, int TotalTransactionCount,
    long? LatestTransactionId, long? LatestTransactionAtUtcTicks, string SnapshotSha256)
{
    /// <summary>
    /// Checks ranges only and does not recompute the digest. The latest transaction id and its
    /// ticks must be both null or both set. Shifting the decimal flags right by 16 yields the scale
    /// because a positive value has a clear sign bit, so at most three decimal places are allowed.
    /// </summary>
    public bool IsValidShape =>
        CustomerId > 0 && IsCanonicalStableId(CustomerStableSyncId) &&
        CustomerRevision > 0 && CustomerRevision < long.MaxValue && CapturedAtUtcTicks > 0 &&
        ProgramId > 0 && ProgramRevision > 0 && ProgramRevision < long.MaxValue &&
        CurrencyPerPoint > 0m && CurrencyPerPoint <= 1000m && decimal.GetBits(CurrencyPerPoint)[3] >> 16 is >= 0 and <= 3 &&
        MinimumPointsToRedeem is > 0 and <= 100000 &&
        MaximumPointsPerOrder is null or >= 0 and <= 1000000 &&
        PointExpirationDays is null or >= 0 and <= 36500 &&
        CurrentPoints >= 0 && TotalTransactionCount >= 0 &&
        LatestTransactionId is not 0 &&
        (LatestTransactionId is null) == (LatestTransactionAtUtcTicks is null) &&
        LatestTransactionId is null or > 0 &&
        LatestTransactionAtUtcTicks is null or > 0 &&
        HybridEdgePosPaymentValueLedgerSnapshotV1.IsLowercaseSha256(SnapshotSha256);

    public static string ComputeSha256(
        int businessId, int customerId, string customerStableSyncId, long customerRevision,
        long capturedAtUtcTicks, int programId, long programRevision, decimal currencyPerPoint,
        int minimumPointsToRedeem, int? maximumPointsPerOrder, int? pointExpirationDays, int currentPoints,
        int totalTransactionCount, long? latestTransactionId, long? latestTransactionAtUtcTicks)
    {
        // Fields are joined in a fixed order behind a version tag, so reordering or adding fields
        // changes every digest.
        const string Separator = "|";
        // Null optional values become empty fields. The "0.000" format pads 2 to "2.000" and keeps
        // 0.125 exact, because IsValidShape limits the scale to three places.
        var canonical = string.Join(Separator,
            "hybrid-edge-payment-value-ledger-loyalty-v1",
            businessId.ToString(CultureInfo.InvariantCulture), customerId.ToString(CultureInfo.InvariantCulture),
            customerStableSyncId, customerRevision.ToString(CultureInfo.InvariantCulture),
            capturedAtUtcTicks.ToString(CultureInfo.InvariantCulture), programId.ToString(CultureInfo.InvariantCulture),
            programRevision.ToString(CultureInfo.InvariantCulture), currencyPerPoint.ToString("0.000", CultureInfo.InvariantCulture),
            minimumPointsToRedeem.ToString(CultureInfo.InvariantCulture),
            maximumPointsPerOrder?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            pointExpirationDays?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            currentPoints.ToString(CultureInfo.InvariantCulture), totalTransactionCount.ToString(CultureInfo.InvariantCulture),
            latestTransactionId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            latestTransactionAtUtcTicks?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        // Convert.ToHexString emits uppercase, so the result is lowered to 64 lowercase hex
        // characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    /// <summary>
    /// Accepts only a non-empty GUID whose text equals its own lowercase hyphenated "D" form, so
    /// uppercase input is rejected.
    /// </summary>
    private static bool IsCanonicalStableId(string? value) =>
        value is not null && Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);
}

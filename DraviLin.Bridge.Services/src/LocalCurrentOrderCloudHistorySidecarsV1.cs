/*
 * Defines the source-kind tags and the immutable records that carry cloud history attachments for
 * a local current order: a discount ledger snapshot and courier delivery facts. It also defines a
 * payment policy fact record. Each attachment checks itself: the ledger is checked against an
 * order key, and delivery facts are built through From, which converts the capture time to UTC and
 * drops any candidate that fails IsValid.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal static class LocalCurrentOrderSourceKinds
{
    internal const string LocalOperation = "local-operation";
    internal const string HistoricalPayment = "historical-payment";
    internal const string HistoricalRefund = "historical-refund";
    internal const string HistoricalOrder = "historical-order";
    internal const string HistoricalImport = "historical-import";
    /// <summary>
    /// The prefix "historical-" is 11 characters, so the length test rejects the bare prefix. A
    /// null value compares as not greater and yields false.
    /// </summary>
    internal static bool IsHistorical(string value) =>
        value?.Length > 11 && value.StartsWith("historical-", StringComparison.Ordinal);
}

internal sealed record LocalCurrentOrderCloudDiscountLedgerV1(
    long Revision,
    DateTimeOffset CapturedAtUtc,
    PosDiscountLedgerOrderV1 Order)
{
    /// <summary>
    /// Binds the ledger to one order and revision: its revision must equal the order's Version, and
    /// the order's stable sync id must match the key ordinally.
    /// </summary>
    internal bool IsValidFor(LocalCurrentOrderKey key) =>
        Order is not null
        && Revision is > 0 and < long.MaxValue
        && Order.Version == Revision
        && CapturedAtUtc > DateTimeOffset.UnixEpoch
        && string.Equals(Order.OrderStableSyncId, key.OrderStableSyncId, StringComparison.Ordinal);
}

internal sealed record LocalCurrentOrderCloudDeliveryFactsV1(
    long Revision,
    DateTimeOffset CapturedAtUtc,
    string? CourierStableSyncId,
    string? CourierUserStableSyncId,
    string? CourierName,
    string? DeliverySnapshotSha256)
{
    internal const int MaximumCourierNameLength = 100;

    internal bool IsValid() =>
        Revision is > 0 and < long.MaxValue
        && CapturedAtUtc > DateTimeOffset.UnixEpoch
        && IsCanonicalOrAbsent(CourierStableSyncId)
        && IsCanonicalOrAbsent(CourierUserStableSyncId)
        && (CourierName is null || CourierName.Length <= MaximumCourierNameLength)
        && (DeliverySnapshotSha256 is null || HybridEdgeDeliveryCourierFactV1.IsSha256(DeliverySnapshotSha256));

    /// <summary>
    /// Returns null both when no facts are supplied and when the built candidate is invalid, so
    /// callers cannot tell the two cases apart.
    /// </summary>
    internal static LocalCurrentOrderCloudDeliveryFactsV1? From(
        HybridEdgeLocalCurrentOrderHistoryDeliveryFactsV1? facts,
        long revision,
        DateTimeOffset capturedAtUtc)
    {
        if (facts is null)
        {
            return null;
        }

        var candidate = new LocalCurrentOrderCloudDeliveryFactsV1(
            revision,
            capturedAtUtc.ToUniversalTime(),
            facts.CourierStableSyncId,
            facts.CourierUserStableSyncId,
            facts.CourierName,
            facts.DeliverySnapshotSha256);
        return candidate.IsValid() ? candidate : null;
    }

    /// <summary>
    /// Accepts only the lowercase hyphenated form. An uppercase GUID still parses, but "D"
    /// formatting gives lowercase text, so the ordinal comparison fails.
    /// </summary>
    private static bool IsCanonicalOrAbsent(string? value) =>
        value is null
        || (Guid.TryParseExact(value, "D", out var parsed)
            && StringComparer.Ordinal.Equals(value, parsed.ToString("D")));
}

/// <summary>
/// Both attachments default to null, so a sidecar set may carry neither.
/// </summary>
internal sealed record LocalCurrentOrderCloudHistorySidecarsV1(
    LocalCurrentOrderCloudDiscountLedgerV1? DiscountLedger = null,
    LocalCurrentOrderCloudDeliveryFactsV1? DeliveryFacts = null);

internal sealed record LocalCurrentOrderPaymentPolicyFact(
    int BusinessId,
    string NodeId,
    string PaymentTypeStableSyncId,
    long LogicalCanonicalRevision,
    string SourceKind,
    string? SourceGenerationId,
    string SourcePayloadSha256,
    PosKernelBusinessPolicy BusinessPolicy,
    PosPaymentTypePolicySnapshot PaymentTypePolicy,
    DateTimeOffset? SourceIssuedAtUtc = null);

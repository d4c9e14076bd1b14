/*
 * Holds an order-wide payment ledger snapshot whose every field is bound to a SHA-256 digest.
 * Construction, whether direct, through Create or through JSON deserialization, validates the
 * fields first, then recomputes the digest and rejects a mismatch. ComputeEvidenceSha256 builds a
 * private hash-material record from the same values, serializes it canonically, hashes the bytes
 * and clears the buffer. Create gets the digest from ComputeEvidenceSha256 and passes it to the
 * constructor, so both paths share one hashing routine.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Canonical order-wide ledger truth used by V2 reversal and refund releases.
/// Every SHA-256 is computed over the exact canonical JSON bytes; the digest
/// field itself is excluded. Null is never meaningful here: totals and all
/// booleans are required and reject missing or null JSON members.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosPaymentReversalLedgerEvidenceV2
{
    /// <summary>
    /// Inclusive upper bound for each money total; RequireMoney accepts 999999999.99 and rejects
    /// anything above it.
    /// </summary>
    private const decimal MaximumMoney = 999_999_999.99m;

    /// <summary>
    /// Deserialization also goes through this constructor, so JSON with any altered field fails the
    /// final digest comparison unless the digest is updated to match.
    /// </summary>
    [JsonConstructor]
    public PosPaymentReversalLedgerEvidenceV2(
        string evidenceSha256,
        DateTimeOffset capturedAtUtc,
        string orderStableSyncId,
        string paymentSourceOperationId,
        bool isLedgerTruthVerified,
        string paymentStatus,
        bool isCollectingTender,
        bool requiresGiftCardLedger,
        bool requiresCashLedger,
        bool hasCampaignDiscount,
        bool hasCustomerAccountLedger,
        bool hasProviderLedger,
        bool hasReversalHistory,
        bool hasRefundHistory,
        decimal totalCaptured,
        decimal totalReturned,
        decimal netCollected)
    {
        // DateTimeOffset is checked for UTC here and checked again inside ComputeEvidenceSha256.
        CapturedAtUtc = RequireUtc(capturedAtUtc);
        OrderStableSyncId = PosSignedPaymentContractGuardV1
            .ValidateCanonicalSyncId(orderStableSyncId, nameof(orderStableSyncId));
        PaymentSourceOperationId = PosSignedPaymentContractGuardV1
            .ValidateCanonicalSyncId(paymentSourceOperationId, nameof(paymentSourceOperationId));
        // ComputeEvidenceSha256 hashes the status as given, so this is where an unsupported status
        // is rejected, including on the Create path.
        if (!PosPaymentReversalTenderStatusesV1.IsSupported(paymentStatus))
            throw new ArgumentException("The ledger payment status is unsupported.", nameof(paymentStatus));
        PaymentStatus = paymentStatus;
        // Each total is range-checked before the consistency check below, so a negative or
        // over-precise value fails with ArgumentOutOfRangeException first.
        TotalCaptured = RequireMoney(totalCaptured, positive: false);
        TotalReturned = RequireMoney(totalReturned, positive: false);
        NetCollected = RequireMoney(netCollected, positive: false);
        // Example: captured 100.00 and returned 30.00 require net 70.00. Net 70.01 fails, and
        // returned 120.00 fails whatever the net is.
        if (TotalReturned > TotalCaptured ||
            NetCollected != TotalCaptured - TotalReturned)
            throw new ArgumentException("The order-wide payment ledger totals are inconsistent.");
        IsLedgerTruthVerified = isLedgerTruthVerified;
        IsCollectingTender = isCollectingTender;
        RequiresGiftCardLedger = requiresGiftCardLedger;
        RequiresCashLedger = requiresCashLedger;
        HasCampaignDiscount = hasCampaignDiscount;
        HasCustomerAccountLedger = hasCustomerAccountLedger;
        HasProviderLedger = hasProviderLedger;
        HasReversalHistory = hasReversalHistory;
        HasRefundHistory = hasRefundHistory;
        // The digest's format is checked only after every other field passes. The ordinal
        // comparison means its text, including letter case, must exactly match what
        // ComputeSha256Hex returns.
        EvidenceSha256 = PosSignedPaymentContractGuardV1
            .ValidateSha256(evidenceSha256, nameof(evidenceSha256));
        if (!string.Equals(EvidenceSha256, ComputeEvidenceSha256(
                CapturedAtUtc, OrderStableSyncId, PaymentSourceOperationId,
                IsLedgerTruthVerified, PaymentStatus, IsCollectingTender,
                RequiresGiftCardLedger, RequiresCashLedger,
                HasCampaignDiscount, HasCustomerAccountLedger,
                HasProviderLedger, HasReversalHistory, HasRefundHistory,
                TotalCaptured, TotalReturned, NetCollected),
                StringComparison.Ordinal))
            throw new ArgumentException(
                "The canonical order-wide ledger evidence digest is invalid.",
                nameof(evidenceSha256));
    }

    public string EvidenceSha256 { get; }
    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset CapturedAtUtc { get; }
    public string OrderStableSyncId { get; }
    public string PaymentSourceOperationId { get; }
    [JsonRequired] [JsonInclude] public bool IsLedgerTruthVerified { get; private init; }
    public string PaymentStatus { get; }
    [JsonRequired] [JsonInclude] public bool IsCollectingTender { get; private init; }
    [JsonRequired] [JsonInclude] public bool RequiresGiftCardLedger { get; private init; }
    [JsonRequired] [JsonInclude] public bool RequiresCashLedger { get; private init; }
    [JsonRequired] [JsonInclude] public bool HasCampaignDiscount { get; private init; }
    [JsonRequired] [JsonInclude] public bool HasCustomerAccountLedger { get; private init; }
    [JsonRequired] [JsonInclude] public bool HasProviderLedger { get; private init; }
    [JsonRequired] [JsonInclude] public bool HasReversalHistory { get; private init; }
    [JsonRequired] [JsonInclude] public bool HasRefundHistory { get; private init; }
    [JsonRequired] [JsonInclude] public decimal TotalCaptured { get; private init; }
    [JsonRequired] [JsonInclude] public decimal TotalReturned { get; private init; }
    [JsonRequired] [JsonInclude] public decimal NetCollected { get; private init; }

    /// <summary>
    /// The constructor recomputes the digest and repeats all validation, so bad status or money
    /// values still throw here. Bad timestamps or sync ids throw earlier, inside
    /// ComputeEvidenceSha256.
    /// </summary>
    public static PosPaymentReversalLedgerEvidenceV2 Create(
        DateTimeOffset capturedAtUtc,
        string orderStableSyncId,
        string paymentSourceOperationId,
        bool isLedgerTruthVerified,
        string paymentStatus,
        bool isCollectingTender,
        bool requiresGiftCardLedger,
        bool requiresCashLedger,
        bool hasCampaignDiscount,
        bool hasCustomerAccountLedger,
        bool hasProviderLedger,
        bool hasReversalHistory,
        bool hasRefundHistory,
        decimal totalCaptured,
        decimal totalReturned,
        decimal netCollected) => new(
            ComputeEvidenceSha256(capturedAtUtc, orderStableSyncId,
                paymentSourceOperationId, isLedgerTruthVerified, paymentStatus,
                isCollectingTender, requiresGiftCardLedger, requiresCashLedger,
                hasCampaignDiscount, hasCustomerAccountLedger,
                hasProviderLedger, hasReversalHistory, hasRefundHistory,
                totalCaptured, totalReturned, netCollected),
            capturedAtUtc, orderStableSyncId, paymentSourceOperationId,
            isLedgerTruthVerified, paymentStatus, isCollectingTender,
            requiresGiftCardLedger, requiresCashLedger, hasCampaignDiscount,
            hasCustomerAccountLedger, hasProviderLedger, hasReversalHistory,
            hasRefundHistory, totalCaptured, totalReturned, netCollected);

    /// <summary>
    /// Public so other code can recompute the digest from raw values. Only the UTC cut and both
    /// sync ids are validated here; status and totals go into the hash unchecked.
    /// </summary>
    public static string ComputeEvidenceSha256(
        DateTimeOffset capturedAtUtc,
        string orderStableSyncId,
        string paymentSourceOperationId,
        bool isLedgerTruthVerified,
        string paymentStatus,
        bool isCollectingTender,
        bool requiresGiftCardLedger,
        bool requiresCashLedger,
        bool hasCampaignDiscount,
        bool hasCustomerAccountLedger,
        bool hasProviderLedger,
        bool hasReversalHistory,
        bool hasRefundHistory,
        decimal totalCaptured,
        decimal totalReturned,
        decimal netCollected)
    {
        // Hashing a separate record keeps the digest out of its own input. Adding, removing or
        // renaming a member of EvidenceHashMaterial alters the hashed material, so previously
        // issued evidence would stop verifying.
        var hashArguments = new EvidenceHashMaterial(
            RequireUtc(capturedAtUtc),
            PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
                orderStableSyncId, nameof(orderStableSyncId)),
            PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
                paymentSourceOperationId, nameof(paymentSourceOperationId)),
            isLedgerTruthVerified, paymentStatus, isCollectingTender,
            requiresGiftCardLedger, requiresCashLedger,
            hasCampaignDiscount, hasCustomerAccountLedger,
            hasProviderLedger, hasReversalHistory, hasRefundHistory,
            totalCaptured, totalReturned, netCollected);
        var canonicalBytes = PosSignedPaymentPayloadCanonicalizerV1.Serialize(hashArguments);
        try
        {
            return CanonicalJsonV1.ComputeSha256Hex(canonicalBytes);
        }
        finally
        {
            // Runs in finally, so the canonical bytes are zeroed even when hashing throws and the
            // buffer does not keep them after the digest is taken.
            Array.Clear(canonicalBytes);
        }
    }

    private static DateTimeOffset RequireUtc(DateTimeOffset value)
    {
        // The default value has a zero offset and would pass the offset test alone, so it is
        // rejected explicitly. A non-zero offset is rejected even if the instant is the same.
        if (value == default || value.Offset != TimeSpan.Zero)
            throw new ArgumentException("A canonical UTC ledger evidence cut is required.");
        return value;
    }

    /// <summary>
    /// Zero passes when positive is false. Example: 12.50 passes because rounding to two places
    /// leaves it equal, while 10.005 fails because rounding changes its value.
    /// </summary>
    private static decimal RequireMoney(decimal value, bool positive)
    {
        if (value < 0m || (positive && value <= 0m) ||
            value > MaximumMoney || decimal.Round(value, 2) != value)
            throw new ArgumentOutOfRangeException(nameof(value),
                "Ledger money must be bounded and use at most two decimals.");
        return value;
    }

    /// <summary>
    /// Mirrors the record's fields except the digest and is used only as serialization input to
    /// ComputeEvidenceSha256.
    /// </summary>
    private sealed record EvidenceHashMaterial(
        DateTimeOffset CapturedAtUtc,
        string OrderStableSyncId,
        string PaymentSourceOperationId,
        bool IsLedgerTruthVerified,
        string PaymentStatus,
        bool IsCollectingTender,
        bool RequiresGiftCardLedger,
        bool RequiresCashLedger,
        bool HasCampaignDiscount,
        bool HasCustomerAccountLedger,
        bool HasProviderLedger,
        bool HasReversalHistory,
        bool HasRefundHistory,
        decimal TotalCaptured,
        decimal TotalReturned,
        decimal NetCollected);
}

/*
 * Describes one cash payment's inclusion in a POS aggregate overlay as an immutable record whose
 * only constructor validates every field before assigning it. The numeric ids, register epoch,
 * cash shift version step, amount and currency are checked together first. The string identifiers,
 * evidence hash and timestamps are then passed through Guard helpers, and the values those helpers
 * return are stored. Because the constructor is the JSON constructor and unknown JSON members are
 * disallowed, deserialized payloads go through the same checks.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Deserialization fails if the JSON carries a property that no member of this record maps to.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosAggregateOverlayCashLineageV1
{
    [JsonConstructor]
    public PosAggregateOverlayCashLineageV1(
        int paymentId,
        int orderId,
        int cashMovementId,
        int cashShiftId,
        string paymentSourceOperationId,
        string orderStableSyncId,
        string paymentTypeStableSyncId,
        string registerStableSyncId,
        string cashShiftStableSyncId,
        long registerEpoch,
        long previousCashShiftVersion,
        long resultingCashShiftVersion,
        decimal amount,
        string currencyCode,
        string provenanceEvidenceSha256,
        DateTimeOffset paymentOccurredAtUtc,
        DateTimeOffset cashMovementOccurredAtUtc)
    {
        // Any failed check throws the same ArgumentException, so the message does not say which
        // field was wrong. The version must advance by exactly one: previous 4 requires resulting
        // 5, and since previous must be at least 1, the smallest valid pair is 1 and 2. An amount
        // of 1000000 passes while 1000000.01 fails. The currency must match "TRY" exactly under
        // ordinal comparison, so "try" is rejected.
        if (paymentId <= 0 ||
            orderId <= 0 ||
            cashMovementId <= 0 ||
            cashShiftId <= 0 ||
            registerEpoch <= 0 ||
            previousCashShiftVersion <= 0 ||
            resultingCashShiftVersion !=
                previousCashShiftVersion + 1 ||
            amount <= 0m ||
            amount > 1000000m ||
            Guard.Scale(amount) > 2 ||
            !string.Equals(
                currencyCode,
                "TRY",
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The cash inclusion lineage is invalid.");
        }

        PaymentId = paymentId;
        OrderId = orderId;
        CashMovementId = cashMovementId;
        CashShiftId = cashShiftId;

        // Each stored value is what Guard returns rather than the raw argument, and the parameter
        // name is passed along with each value.
        PaymentSourceOperationId = Guard.Guid(
            paymentSourceOperationId,
            "paymentSourceOperationId");
        OrderStableSyncId = Guard.Guid(
            orderStableSyncId,
            "orderStableSyncId");
        PaymentTypeStableSyncId = Guard.Guid(
            paymentTypeStableSyncId,
            "paymentTypeStableSyncId");
        RegisterStableSyncId = Guard.Guid(
            registerStableSyncId,
            "registerStableSyncId");
        CashShiftStableSyncId = Guard.Guid(
            cashShiftStableSyncId,
            "cashShiftStableSyncId");

        RegisterEpoch = registerEpoch;
        PreviousCashShiftVersion = previousCashShiftVersion;
        ResultingCashShiftVersion = resultingCashShiftVersion;
        Amount = amount;
        CurrencyCode = currencyCode;

        ProvenanceEvidenceSha256 = Guard.Sha(
            provenanceEvidenceSha256,
            "provenanceEvidenceSha256");

        PaymentOccurredAtUtc = Guard.Utc(
            paymentOccurredAtUtc,
            "paymentOccurredAtUtc");
        CashMovementOccurredAtUtc = Guard.Utc(
            cashMovementOccurredAtUtc,
            "cashMovementOccurredAtUtc");
    }

    public int PaymentId { get; }

    public int OrderId { get; }

    public int CashMovementId { get; }

    public int CashShiftId { get; }

    public string PaymentSourceOperationId { get; }

    public string OrderStableSyncId { get; }

    public string PaymentTypeStableSyncId { get; }

    public string RegisterStableSyncId { get; }

    public string CashShiftStableSyncId { get; }

    public long RegisterEpoch { get; }

    public long PreviousCashShiftVersion { get; }

    public long ResultingCashShiftVersion { get; }

    public decimal Amount { get; }

    public string CurrencyCode { get; }

    public string ProvenanceEvidenceSha256 { get; }

    /// <summary>
    /// Both timestamps are written and read through the canonical UTC converter rather than the
    /// default DateTimeOffset format.
    /// </summary>
    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset PaymentOccurredAtUtc { get; }

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset CashMovementOccurredAtUtc { get; }
}

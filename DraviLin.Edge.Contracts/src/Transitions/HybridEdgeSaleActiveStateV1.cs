/*
 * Defines two immutable, value-compared records that carry the before-and-after figures of a
 * payment change at a point of sale. A cash movement delta ties an amount and direction to a
 * register, a cash shift, a register epoch, a version step and the change in expected closing
 * cash. Other code can build a cash movement delta only through its static Create method. A
 * payment transition delta has an internal constructor, so only code in the same assembly can
 * build one.
 */
using System;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transitions;

public sealed record HybridEdgePosPaymentCashMovementDeltaV1
{
    /// <summary>
    /// Being private, this constructor is reached only through Create, and it stores every argument
    /// exactly as given without any check.
    /// </summary>
    private HybridEdgePosPaymentCashMovementDeltaV1(
        string registerStableSyncId, string cashShiftStableSyncId,
        long registerEpoch, long previousVersion, long resultingVersion, long amountMinor,
        long previousExpectedClosingAmountMinor, long resultingExpectedClosingAmountMinor,
        string direction, DateTimeOffset occurredAtUtc)
    {
        RegisterStableSyncId = registerStableSyncId;
        CashShiftStableSyncId = cashShiftStableSyncId;
        RegisterEpoch = registerEpoch;
        PreviousVersion = previousVersion;
        ResultingVersion = resultingVersion;
        AmountMinor = amountMinor;
        PreviousExpectedClosingAmountMinor = previousExpectedClosingAmountMinor;
        ResultingExpectedClosingAmountMinor = resultingExpectedClosingAmountMinor;
        Direction = direction;
        OccurredAtUtc = occurredAtUtc;
    }
    public string RegisterStableSyncId { get; }
    public string CashShiftStableSyncId { get; }
    public long RegisterEpoch { get; }
    /// <summary>
    /// PreviousVersion and ResultingVersion form the version step this delta covers, and nothing
    /// here requires one to exceed the other.
    /// </summary>
    public long PreviousVersion { get; }
    public long ResultingVersion { get; }
    /// <summary>
    /// Amounts are whole minor units in long. Nothing checks that the previous expected closing
    /// amount, moved by AmountMinor in Direction, equals the resulting one.
    /// </summary>
    public long AmountMinor { get; }
    public long PreviousExpectedClosingAmountMinor { get; }
    public long ResultingExpectedClosingAmountMinor { get; }
    public string Direction { get; }
    public DateTimeOffset OccurredAtUtc { get; }
    /// <summary>
    /// Passes each argument straight through, in the same order, to the private constructor.
    /// </summary>
    public static HybridEdgePosPaymentCashMovementDeltaV1 Create(
        string registerStableSyncId, string cashShiftStableSyncId,
        long registerEpoch, long previousVersion, long resultingVersion, long amountMinor,
        long previousExpectedClosingAmountMinor, long resultingExpectedClosingAmountMinor,
        string direction, DateTimeOffset occurredAtUtc) =>
        new(registerStableSyncId, cashShiftStableSyncId, registerEpoch, previousVersion, resultingVersion, amountMinor,
            previousExpectedClosingAmountMinor, resultingExpectedClosingAmountMinor, direction, occurredAtUtc);
}

public sealed record HybridEdgePosPaymentTransitionDeltaV1
{
    /// <summary>
    /// Internal with no public factory, so code outside this assembly can read these records but
    /// cannot create them.
    /// </summary>
    internal HybridEdgePosPaymentTransitionDeltaV1(
        string sourceOperationId, string paymentSourceStableIdentity,
        string paymentTypeStableSyncId, string paymentTypeName,
        string tenderCategory, string collectionMode, long amountMinor,
        string status, DateTimeOffset? createdAtUtc, DateTimeOffset? reversedAtUtc)
    {
        SourceOperationId = sourceOperationId;
        PaymentSourceStableIdentity = paymentSourceStableIdentity;
        PaymentTypeStableSyncId = paymentTypeStableSyncId;
        PaymentTypeName = paymentTypeName;
        TenderCategory = tenderCategory;
        CollectionMode = collectionMode;
        AmountMinor = amountMinor;
        Status = status;
        CreatedAtUtc = createdAtUtc;
        ReversedAtUtc = reversedAtUtc;
    }
    public string SourceOperationId { get; }
    public string PaymentSourceStableIdentity { get; }
    public string PaymentTypeStableSyncId { get; }
    public string PaymentTypeName { get; }
    public string TenderCategory { get; }
    public string CollectionMode { get; }
    public long AmountMinor { get; }
    public string Status { get; }
    /// <summary>
    /// Both timestamps are nullable, and they are stored as passed, null included.
    /// </summary>
    public DateTimeOffset? CreatedAtUtc { get; }
    public DateTimeOffset? ReversedAtUtc { get; }
}

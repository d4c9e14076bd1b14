namespace DraviLin.PosKernel.Customers;

// An open account charge of a customer, and the plan that settles open charges for a
// customer collection: the fully settled charge ids plus at most one partially settled
// charge with its remaining amount.
public sealed record PosCustomerAccountOpenCharge(
    int ChargeId,
    int OrderId,
    DateTime CreatedAtUtc,
    decimal Remaining);

/// <summary>
/// A partial charge comes with its remaining amount; None has no settled ids and no partial charge.
/// </summary>
public sealed record PosCustomerCollectionSettlementPlan(
    System.Collections.Immutable.ImmutableArray<int> SettledChargeIds,
    int? PartialChargeId,
    decimal? PartialRemaining)
{
    public static PosCustomerCollectionSettlementPlan None { get; } = new(
        System.Collections.Immutable.ImmutableArray<int>.Empty, null, null);
}

/*
 * Keyed settlement result; PartialKey and PartialRemaining are null together when nothing is
 * partially paid.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel.Customers;

public sealed record PosCustomerCollectionSettlementKeyedPlan(
    ImmutableArray<string> SettledKeys,
    string? PartialKey,
    decimal? PartialRemaining)
{
    /// <summary>
    /// PlanByKey returns this when given no open charges.
    /// </summary>
    public static PosCustomerCollectionSettlementKeyedPlan None { get; } = new(ImmutableArray<string>.Empty, null, null);
}

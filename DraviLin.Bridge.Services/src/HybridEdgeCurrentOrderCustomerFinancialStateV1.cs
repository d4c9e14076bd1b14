using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The bridge-local current customer/account financial predecessor for one
/// exact order aggregate. The dispatcher owns the read model, but this adapter
/// type is the only contract it may inject.
/// </summary>
/// <param name="OrderStableSyncId">The exact order aggregate id.</param>
/// <param name="AggregateVersion">The exact order aggregate version.</param>
/// <param name="CustomerStableSyncId">The exact customer aggregate id (required for account charge/settlement mutations).</param>
/// <param name="HasActiveCustomerAccountCharge">
/// <c>true</c> when an exact authoritative account charge is still active for this order/customer;
/// <c>false</c> when the captured authoritative read model proves no active account charge;
/// <c>null</c> means the dependency is unavailable and the caller must fail closed.
/// </param>
/// <param name="CustomerAccountSettlementPaymentSourceOperationIds">
/// The immutable set of exact PHP payment-source operation ids over which a captive account
/// settlement command may be built, or over which that evidence is already established.
/// </param>
/// <param name="HasLocalChargeSettlementCandidate">
/// <c>true</c> only when the bridge's own exact-order dispatcher admitted this state as an
/// exact charged settlement-ready PHP-owned aggregate.
/// </param>
internal sealed record HybridEdgeCurrentOrderCustomerFinancialStateV1(
    string OrderStableSyncId,
    long AggregateVersion,
    string CustomerStableSyncId,
    bool? HasActiveCustomerAccountCharge,
    ImmutableHashSet<string> CustomerAccountSettlementPaymentSourceOperationIds,
    bool HasLocalChargeSettlementCandidate = false,
    string? CustomerDisplayName = null)
{
    /// <summary>
    /// Excluded from JSON so serialized output carries the version only once, under
    /// AggregateVersion; this alias always returns the same value for callers that compare
    /// versions. Without the attribute, the same number would be written a second time under a
    /// second name, and readers expecting one version field could see duplicate or conflicting
    /// keys.
    /// </summary>
    [JsonIgnore]
    internal long Version => AggregateVersion;
}

/*
 * Immutable records hold facts about a local operational order: the prior operation it follows,
 * its applied campaign discounts with a version number, and the customer's financial state, shaped
 * for System.Text.Json serialization.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalOperationalOrderPredecessorV1(
    string OperationId,
    string ReceiptId,
    string ResultSha256,
    string AggregateId,
    long ResultingAggregateVersion);

internal sealed record HybridEdgeLocalOperationalAppliedCampaignEntryV1(
    string CampaignStableSyncId,
    string SourceOperationId,
    decimal DiscountAmount,
    bool IsReversed);

internal sealed record HybridEdgeLocalOperationalAppliedCampaignsV1(
    long Version,
    ImmutableArray<HybridEdgeLocalOperationalAppliedCampaignEntryV1> Entries);

/// <summary>
/// Only CustomerDisplayName is left out of the JSON when null; the other nullable members are
/// written as explicit nulls.
/// </summary>
internal sealed record HybridEdgeLocalOperationalOrderCustomerFinancialV1(
    string CustomerStableSyncId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CustomerDisplayName,
    bool? HasActiveCustomerAccountCharge,
    ImmutableArray<string>? CustomerAccountSettlementPaymentSourceOperationIds);

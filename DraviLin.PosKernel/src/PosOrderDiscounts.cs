/*
 * Immutable records for a discount operation on a POS order: an idempotency intent naming the
 * operation and its command hash, and a snapshot of the order's amounts, authority and discounts.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.PosKernel;

public sealed record PosOrderDiscountIdempotencyIntent(
    string SourceOperationId,
    string OperationKind,
    string OrderStableSyncId,
    string DiscountSourceOperationId,
    string CommandSha256);

/// <summary>
/// System.Text.Json omits HasCustomerAccountCharge when it is false and TaxLines when it is null.
/// Generated record equality compares the ImmutableArray members by their wrapped array reference,
/// not element by element.
/// </summary>
public sealed record PosOrderDiscountSnapshot(
    string TrustedArtifactSha256,
    int BusinessId,
    string BranchId,
    string UserId,
    string UserScopeSha256,
    long RoleVersion,
    string OrderStableSyncId,
    long Version,
    string Status,
    string CurrencyCode,
    decimal TotalAmount,
    decimal ManualDiscountAmount,
    decimal CampaignDiscountAmount,
    decimal TaxAmount,
    decimal FinalAmount,
    decimal TenderPaidTotal,
    decimal AmountDue,
    decimal ChangeAmount,
    PosOrderDiscountAuthoritySnapshot Authority,
    ImmutableArray<PosOrderManualDiscountSnapshot> ManualDiscounts,
    ImmutableArray<PosOrderCampaignDiscountSnapshot> CampaignDiscounts,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool HasCustomerAccountCharge = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ImmutableArray<PosOrderTaxLine>? TaxLines = null);

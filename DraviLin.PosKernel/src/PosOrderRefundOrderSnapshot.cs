/*
 * Captures an order's totals, version, status, refund-relevant flags and item snapshots as one
 * immutable value.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Record equality compares Items by array reference, not element by element.
/// </summary>
public sealed record PosOrderRefundOrderSnapshot(string SnapshotSha256,string OrderStableSyncId,long Version,string Status,string CurrencyCode,decimal FinalAmount,decimal AmountPaid,decimal AmountDue,bool HasCampaignDiscount,bool HasManualDiscount,bool HasPriorRefundHistory,bool HasCustomerAccountLedger,bool RequiresTableRelease,bool RequiresDeliveryWorkflow,ImmutableArray<PosOrderRefundItemSnapshot> Items);

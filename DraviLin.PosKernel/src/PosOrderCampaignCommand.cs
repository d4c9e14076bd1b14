using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.PosKernel;

/// <summary>
/// Sipariş üzerinde kampanya işlemi komutu; beklenen
/// sipariş sürümüyle birlikte gönderilir.
/// </summary>
public sealed record PosOrderCampaignCommand(
    string Action, string OrderStableSyncId, long ExpectedOrderVersion,
    string CampaignStableSyncId, string CampaignSourceOperationId, string Reason);

/// <summary>
/// One campaign's discount on the order, keyed by its source operation; reversed entries stay in
/// the ledger as flags and are not removed.
/// </summary>
public sealed record PosOrderCampaignLedgerEntry(
    string CampaignStableSyncId, string SourceOperationId, decimal DiscountAmount,
    bool IsReversed);

/// <summary>
/// Snapshot of an order's discounts at a given Version; ManualDiscountAmount is kept separate from
/// the per-campaign entries.
/// </summary>
public sealed record PosOrderCampaignLedgerSnapshot(
    string OrderStableSyncId, long Version, decimal ManualDiscountAmount,
    // Ödeme kalemlerinin ödenmiş toplamı.
    decimal TenderPaidTotal,
    ImmutableArray<PosOrderCampaignLedgerEntry> Campaigns)
{
    // Miktar-ayrık satırlar için manuel indirim; yoksa JSON'a yazılmaz.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PosOrderQuantityManualDiscount? ManualDiscount { get; init; }
}

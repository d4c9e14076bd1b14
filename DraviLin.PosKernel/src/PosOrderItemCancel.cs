using System.Collections.Immutable;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>
/// Iptal operasyonunun anchor-pinned girdisi. Emitter ingress şeması bu kontrattan üretilir.
/// Client fiyat-hesaplayıcıya DÖNÜŞ YOK — total/subtotal/VAT istemciden gelmez, normatif PosOrderItemCancelSnapshot'tan hesaplanır.
/// </summary>
public sealed record PosOrderItemCancelCommand(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    ImmutableArray<PosOrderItemCancelLineCommand> Items,
    bool IsFullOrderCancellation = false);

/// <summary>
/// Tek satır parçalı iptal talebi. `CancelledQuantity` ondalık. Reason/Notes toplam formül kanonikasyonuna GİRMEZ (sadece zarf audit'inde).
/// </summary>
public sealed record PosOrderItemCancelLineCommand(
    string OrderItemStableSyncId,
    decimal CancelledQuantity,
    string Reason,
    string Notes);

/// <summary>
/// Anchor-pinned normatif cancel snapshot kontratı. Decider tüm stok dizisini, endpoint kimliğini ve numaratörü TÜKETİR; üretmez.
/// `HasVerifiedZeroNetPaymentLedger` reddin kanıt-terminalitesi için decider'a verilen kanıt-kapsama marker'ıdır (Ready sentezlemez).
/// `AcceptsCollectedPayments` REDDEDİCİDİR: aktif koleksiyonu olan order için false → reject.
/// </summary>
public sealed record PosOrderItemCancelSnapshot(
    string SnapshotHash,
    PosOpenOrderSnapshot Order,
    bool HasDiscountHistory,
    bool HasCommissionHistory,
    ImmutableArray<PosStockReversalProofSnapshot> StockReversalProofs,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool HasVerifiedZeroNetPaymentLedger = false)
{
    /// <summary>SABİT red rejimi (audit-şema): false default → troncated/eski snapshot'lar alan-yokluğuyla deserialize olsa bile AcceptsCollectedPayments=false (fail-closed); daman üretici normatif true'yi yazar.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AcceptsCollectedPayments { get; init; }

    /// <summary>
    /// Defaults to false and is left out of the JSON while false, so a snapshot that lacks this
    /// field reads back as false, exactly like one that says no. Only a snapshot that writes true
    /// opts a platform-prepaid line into cancellation.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AcceptsPlatformPrepaidCancel { get; init; }

    /// <summary>
    /// Same rule as above: a missing field and an explicit false are indistinguishable after
    /// deserialization. Keep the default at false, or older stored snapshots will silently start
    /// allowing unpaid units of a paid line to be cancelled.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AcceptsUnpaidUnitsOfPaidLine { get; init; }
}

/// <summary>
/// Üretici, stok tüketimini yazmadan ÖNCE her kalem için bütün etki hedeflerine karşı denetlenmiş kanıt üretmek zorunda; eksik kanıt = reject.
/// `Kind`: "product-recipe" veya "component-recipe" (istemci-serbest string değil — record bilinçli string; converter şeması Enum).
/// </summary>
public sealed record PosStockReversalProofSnapshot(
    string OrderItemStableSyncId,
    string Kind,
    ImmutableArray<PosStockReversalComponentSnapshot> Components);

/// <summary>
/// One stock target that a proof covers. QuantityPerSoldUnit is decimal, like CancelledQuantity, so
/// fractional units stay exact without binary rounding.
/// </summary>
public sealed record PosStockReversalComponentSnapshot(
    string TargetKind,
    string TargetStableSyncId,
    string StockUnitStableSyncId,
    decimal QuantityPerSoldUnit);

/*
 * Describes the outcome of moving lines from one open order to another, plus a closed set of
 * rejection codes that each map to a fixed Turkish sentence. The result record carries a
 * disposition, an optional rejection code and message, three hash strings, a retry body as UTF-8
 * bytes, the before and after versions of both the source and target orders, the moved lines, and
 * snapshots of the resulting orders.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Each order gets its own pair of versions, previous and resulting, beside its own nullable
/// snapshot. The rejection fields, hashes, sync ids and snapshots are nullable, so one shape can
/// hold either a completed or a rejected move.
/// </summary>
public sealed record PosOrderItemMoveResult(
    PosOrderItemMoveDisposition Disposition,
    string? RejectionCode,
    string? RejectionMessage,
    string? CommandSha256,
    string? PreStateSha256,
    string? ResultSha256,
    ImmutableArray<byte> CanonicalRetryBodyUtf8,
    string? SourceOrderStableSyncId,
    long PreviousSourceOrderVersion,
    long ResultingSourceOrderVersion,
    string? TargetOrderStableSyncId,
    long PreviousTargetOrderVersion,
    long ResultingTargetOrderVersion,
    ImmutableArray<PosOrderItemMoveLineResult> MovedLines,
    PosOpenOrderSnapshot? ResultingSourceOrder,
    PosOpenOrderSnapshot? ResultingTargetOrder);

/// <summary>
/// Closed vocabulary for an item move rejection. Every code has one fixed Turkish
/// sentence. An unknown code falls back to the generic line.
/// </summary>
public static class PosOrderItemMoveRejections
{
    /// <summary>
    /// Message matches on these constants, so an arm always follows its constant even if the string
    /// value is changed.
    /// </summary>
    public const string LinePaid = "item_move_line_paid";
    public const string LineNotMovable = "item_move_line_not_movable";
    public const string AllLines = "item_move_all_lines";
    public const string Discounted = "item_move_discounted";
    public const string BelowCollected = "item_move_below_collected";
    public const string TargetNotOpen = "item_move_target_not_open";
    public const string SameOrder = "item_move_same_order";
    public const string OrderChanged = "item_move_order_changed";
    public const string Prepaid = "item_move_prepaid";
    public const string RefundHistory = "item_move_refund_history";
    public const string ChangeOwed = "item_move_change_owed";
    public const string MenuSplit = "item_move_menu_split";
    public const string ItemLimit = "item_move_item_limit";
    public const string TotalsUnverified = "item_move_totals_unverified";

    /// <summary>
    /// Uses case-sensitive ordinal matching: "item_move_prepaid" returns the prepaid sentence, but
    /// "ITEM_MOVE_PREPAID" or null matches no constant and falls to the generic retry sentence
    /// rather than throwing.
    /// </summary>
    public static string Message(string code) => code switch
    {
        LinePaid => "Ödenmiş ürün taşınamaz.",
        LineNotMovable => "İptal ya da iade edilmiş ürün taşınamaz.",
        AllLines => "Bütün ürünler taşınacak; bunun için Masayı taşı'yı kullanın.",
        Discounted => "Kampanyalı ya da indirimli hesapta ürün taşınamaz; önce kampanyayı ya da indirimi kaldırın, taşıdıktan sonra yeniden uygulayın.",
        BelowCollected => "Bu taşımadan sonra hesap alınan ödemenin altına iner; önce ödemeyi geri alın ya da daha az ürün taşıyın.",
        TargetNotOpen => "Seçilen masada açık hesap yok; önce hedef masada sipariş açın ya da Masayı taşı'yı kullanın.",
        SameOrder => "Ürün aynı hesaba taşınamaz; başka bir masa seçin.",
        OrderChanged => "Hesap bu arada değişti; ekranı yenileyip yeniden deneyin.",
        Prepaid => "Önceden ödenmiş hesapta ürün taşınamaz.",
        RefundHistory => "İadesi olan hesapta ürün taşınamaz; ürünü bu hesapta bırakın.",
        ChangeOwed => "Hesapta verilecek para üstü var; önce para üstünü verin, sonra taşıyın.",
        MenuSplit => "Menünün ürünleri birlikte taşınır; menüdeki bütün ürünleri seçin.",
        ItemLimit => "Hedef hesapta çok fazla ürün var; daha az ürün taşıyın.",
        TotalsUnverified => "Hesabın tutarı bu cihazda yeniden hesaplanamadı; internet gelince yeniden deneyin.",
        _ => "Ürün taşınamadı; ekranı yenileyip yeniden deneyin."
    };
}

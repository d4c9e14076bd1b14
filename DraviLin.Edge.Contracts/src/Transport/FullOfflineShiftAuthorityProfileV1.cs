/*
 * Holds frozen, ordered command-contract lists for thirteen earlier releases of the offline
 * profile, each paired with a SHA-256 constant, and checks whether a caller's command list,
 * command digest and read-bundle list match one of them or the current set taken from
 * HybridEdgePosFullOfflineReleaseAdmissionV1. Newer historical lists are built from older ones by
 * Select rewrites, Concat appends or a splice, so the static initializers depend on their textual
 * order. A historical match is positional: same length, == on every element, no repeated command
 * type, and a check that the frozen list still digests to its constant through
 * HybridEdgePosReleaseProfileDigestV1.Compute with ProfileId. HasCompatibleHistoricalBinding
 * combines these steps with a profile-id check, a read-bundle check chosen by which tuple matched,
 * and fixed-time digest comparisons. Shift continuation looks up a read bundle's contract version
 * by its type.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;

namespace DraviLin.Edge.Contracts.Transport;

public static class FullOfflineShiftAuthorityProfileV1
{
    /// <summary>
    /// Frozen digest for UnifiedPaymentReversalPredecessorCommandContracts. Every constant in this
    /// group is compared both with a caller-supplied digest and with Compute(ProfileId, list) over
    /// its own frozen list, so editing a list, its order or ProfileId stops that tuple from
    /// matching anywhere in this class.
    /// </summary>
    private const string UnifiedPaymentReversalPredecessorTupleSha256
        = "bb8552cca896375eba7f3a190518b2b5343f30c11d17a38e706c6a6309f5d71a";
    /// <summary>
    /// Paired with OrderKernelEnginePredecessorCommandContracts, the earliest and shortest list
    /// here at 32 entries.
    /// </summary>
    private const string OrderKernelEnginePredecessorTupleSha256
        = "88399b9be985cf141e5dac947aac5cc65b66ea5d78a309935d0b9d623dbb5a5c";
    /// <summary>
    /// Paired with ReceiptPrintContractV2PredecessorCommandContracts.
    /// </summary>
    private const string ReceiptPrintContractV2PredecessorTupleSha256
        = "74e3a0e1f428d6ddc62a538a46b31d0b4de847aeac6d5555e3045732114adafe";
    /// <summary>
    /// Paired with CustomerBalancePurchaseOrderLowStockPredecessorCommandContracts.
    /// </summary>
    private const string CustomerBalancePurchaseOrderLowStockPredecessorTupleSha256
        = "22689eef24b95571de36750fd879f5a44182391a65d0475461bffeb552b16bd5";
    /// <summary>
    /// Paired with the spliced list that BuildCampaignStatusEnginePredecessorCommandContracts
    /// returns.
    /// </summary>
    private const string CampaignStatusEnginePredecessorTupleSha256
        = "b16a78225e6c387d0d892bdd9c990b94d8cff032f509c638dbfb031ab7e06b86";
    private const string PurchaseDocumentPredecessorTupleSha256
        = "9a5ac71c44214a5d40a27041f0bd2ff29be6205b376709c053caa5094552fc44";
    /// <summary>
    /// Paired with CampaignTaxEnginePredecessorCommandContracts. It is also one of the seven
    /// constants that make HasCompatibleHistoricalBinding expect the 20-entry read-bundle list.
    /// </summary>
    private const string CampaignTaxEnginePredecessorTupleSha256
        = "cc0c04bc38ca7ca7d5037963efb3266ef2141cda724fe58466ccfa5288d6d2b4";
    private const string DeliveryInventoryPredecessorTupleSha256
        = "6cf0c8b4c24734609c54f60af568eb746c780e43cb55601e18c3676a1f3521c1";
    /// <summary>
    /// Paired with MenuAmendPredecessorCommandContracts. Because these are const strings,
    /// HasCompatibleHistoricalBinding can test them with an is/or pattern.
    /// </summary>
    private const string MenuAmendPredecessorTupleSha256
        = "7dae6d31af50c004e17c590075fbf342ab48437aeea6c7f2d485a1a69c1a60cf";
    private const string ComplimentaryPredecessorTupleSha256
        = "cb83fd2cf764359e5365087656832005b38c715c9e04e0e121bd9aa90fd2d3de";
    private const string TransferReversalPredecessorTupleSha256
        = "4f17a4e1ee6231a622acaf3be8def72e22f0051745cb59f6703f720b4c261424";
    private const string ItemMoveGuestCountPredecessorTupleSha256
        = "e11a58005e423ad4c7f10f2aea5f5c7d586b4214c97de1f5e1ded8c1c79e6de4";
    private const string ItemFirePredecessorTupleSha256
        = "8eceb084b91451d26b6b8b4457ae22936614bef7d09a37b6602af265e3fd4390";
    /// <summary>
    /// Required verbatim, compared ordinally, as the profileId in HasCompatibleHistoricalBinding,
    /// and fed into every digest computed here. Changing it alters every computed digest, so none
    /// of the frozen constants above would match any more.
    /// </summary>
    public const string ProfileId = "HybridEdgePosBranchOperationsCurrent";

    /// <summary>
    /// Order is part of the contract: lists are matched position by position and the digest is
    /// computed over the sequence. The list has 40 entries. Compared with
    /// CampaignTaxEnginePredecessorCommandContracts it lacks only purchase-document.post. Compared
    /// with the customer-balance list below, it carries the two order.campaign-* commands on
    /// pos-order-campaign-kernel-v2 instead of v1.
    /// </summary>
    internal static ImmutableArray<HybridEdgePosReleaseCommandContractV1> PurchaseDocumentPredecessorCommandContracts { get; } = ImmutableArray.Create(
        HistoricalCommand("order.created", 2, "pos-kernel-v12"),
        HistoricalCommand("order.item-added", 1, "pos-kernel-v13"),
        HistoricalCommand("order.item-cancelled", 1, "pos-kernel-v7"),
        HistoricalCommand("order.item-quantity-updated", 1, "pos-kernel-v8"),
        HistoricalCommand("order.item-options-replaced", 1, "pos-order-item-options-kernel-v1"),
        HistoricalCommand("order.item-note-updated", 1, "pos-kernel-v9"),
        HistoricalCommand("order.note-updated", 1, "pos-kernel-v10"),
        HistoricalCommand("order.status-changed", 1, "pos-order-operational-state-kernel-v1"),
        HistoricalCommand("order.completed", 1, "pos-order-operational-state-kernel-v1"),
        HistoricalCommand("order.operations-finalized", 1, "pos-order-operational-state-kernel-v1"),
        HistoricalCommand("order.item-status-changed", 1, "pos-order-operational-state-kernel-v1"),
        HistoricalCommand("receipt.print-requested", 2, "pos-receipt-print-kernel-v1"),
        HistoricalCommand("order.table-move-requested", 1, "pos-order-table-move-kernel-v1"),
        HistoricalCommand("order.table-merge-requested", 1, "pos-order-merge-kernel-v1"),
        HistoricalCommand("table.operational-state-changed", 1, "pos-table-operational-state-kernel-v1"),
        HistoricalCommand("order.discount-applied", 2, "pos-kernel-v11"),
        HistoricalCommand("order.discount-reversed", 2, "pos-kernel-v11"),
        HistoricalCommand("order.campaign-applied", 1, "pos-order-campaign-kernel-v2"),
        HistoricalCommand("order.campaign-reversed", 1, "pos-order-campaign-kernel-v2"),
        HistoricalCommand("payment.manual-created", 1, "pos-payment-create-kernel-v2"),
        HistoricalCommand("payment.cash-created", 1, "pos-payment-create-kernel-v2"),
        HistoricalCommand("payment.change-confirmed", 1, "pos-order-operational-state-kernel-v1"),
        HistoricalCommand("payment.reversed", 1, "pos-payment-reversal-kernel-v2"),
        HistoricalCommand("payment.refunded", 1, "pos-payment-refund-kernel-v1"),
        HistoricalCommand("cash-shift.lifecycle", 2, "pos-cash-shift-lifecycle-kernel-v1"),
        HistoricalCommand("cash-movement.created", 1, "pos-cash-movement-kernel-v1"),
        HistoricalCommand("kitchen.item-workflow", 1, "pos-kitchen-item-workflow-kernel-v1"),
        HistoricalCommand("delivery.lifecycle", 1, "pos-delivery-lifecycle-kernel-v1"),
        HistoricalCommand("inventory.stock-mutation", 1, "pos-inventory-stock-mutation-kernel-v1"),
        HistoricalCommand("inventory.order-stock-lifecycle", 2, "pos-inventory-order-lifecycle-kernel-v2"),
        HistoricalCommand("customer.created", 1, "pos-customer-create-kernel-v1"),
        HistoricalCommand("order.refunded", 1, "pos-order-refund-kernel-v1"),
        HistoricalCommand("customer.updated", 1, "pos-customer-update-kernel-v1"),
        HistoricalCommand("customer.balance-adjusted", 1, "pos-customer-balance-adjustment-kernel-v1"),
        HistoricalCommand("customer.balance-transferred", 1, "pos-customer-balance-transfer-kernel-v1"),
        HistoricalCommand("purchase-order.lifecycle", 1, "purchase-order-lifecycle-kernel-v1"),
        HistoricalCommand("low-stock.acknowledgement", 1, "low-stock-acknowledgement-kernel-v1"),
        HistoricalCommand("order.customer-bound", 1, "pos-order-customer-binding-kernel-v1"),
        HistoricalCommand("order.customer-rebound", 1, "pos-order-customer-binding-kernel-v1"),
        HistoricalCommand("order.customer-account-transferred", 1, "pos-order-customer-account-transfer-kernel-v1"));

    /// <summary>
    /// This list has 41 entries: the purchase-document list with purchase-document.post inserted
    /// between purchase-order.lifecycle and low-stock.acknowledgement. It must stay declared above
    /// the two Select-derived lists that read it. Static initializers run in textual order, so a
    /// later position would hand those lists a default array during type initialization.
    /// </summary>
    internal static ImmutableArray<HybridEdgePosReleaseCommandContractV1> CampaignTaxEnginePredecessorCommandContracts { get; } = ImmutableArray.Create(
        HistoricalCommand("order.created", 2, "pos-kernel-v12"),
        HistoricalCommand("order.item-added", 1, "pos-kernel-v13"),
        HistoricalCommand("order.item-cancelled", 1, "pos-kernel-v7"),
        HistoricalCommand("order.item-quantity-updated", 1, "pos-kernel-v8"),
        HistoricalCommand("order.item-options-replaced", 1, "pos-order-item-options-kernel-v1"),
        HistoricalCommand("order.item-note-updated", 1, "pos-kernel-v9"),
        HistoricalCommand("order.note-updated", 1, "pos-kernel-v10"),
        HistoricalCommand("order.status-changed", 1, "pos-order-operational-state-kernel-v1"),
        HistoricalCommand("order.completed", 1, "pos-order-operational-state-kernel-v1"),
        HistoricalCommand("order.operations-finalized", 1, "pos-order-operational-state-kernel-v1"),
        HistoricalCommand("order.item-status-changed", 1, "pos-order-operational-state-kernel-v1"),
        HistoricalCommand("receipt.print-requested", 2, "pos-receipt-print-kernel-v1"),
        HistoricalCommand("order.table-move-requested", 1, "pos-order-table-move-kernel-v1"),
        HistoricalCommand("order.table-merge-requested", 1, "pos-order-merge-kernel-v1"),
        HistoricalCommand("table.operational-state-changed", 1, "pos-table-operational-state-kernel-v1"),
        HistoricalCommand("order.discount-applied", 2, "pos-kernel-v11"),
        HistoricalCommand("order.discount-reversed", 2, "pos-kernel-v11"),
        HistoricalCommand("order.campaign-applied", 1, "pos-order-campaign-kernel-v2"),
        HistoricalCommand("order.campaign-reversed", 1, "pos-order-campaign-kernel-v2"),
        HistoricalCommand("payment.manual-created", 1, "pos-payment-create-kernel-v2"),
        HistoricalCommand("payment.cash-created", 1, "pos-payment-create-kernel-v2"),
        HistoricalCommand("payment.change-confirmed", 1, "pos-order-operational-state-kernel-v1"),
        HistoricalCommand("payment.reversed", 1, "pos-payment-reversal-kernel-v2"),
        HistoricalCommand("payment.refunded", 1, "pos-payment-refund-kernel-v1"),
        HistoricalCommand("cash-shift.lifecycle", 2, "pos-cash-shift-lifecycle-kernel-v1"),
        HistoricalCommand("cash-movement.created", 1, "pos-cash-movement-kernel-v1"),
        HistoricalCommand("kitchen.item-workflow", 1, "pos-kitchen-item-workflow-kernel-v1"),
        HistoricalCommand("delivery.lifecycle", 1, "pos-delivery-lifecycle-kernel-v1"),
        HistoricalCommand("inventory.stock-mutation", 1, "pos-inventory-stock-mutation-kernel-v1"),
        HistoricalCommand("inventory.order-stock-lifecycle", 2, "pos-inventory-order-lifecycle-kernel-v2"),
        HistoricalCommand("customer.created", 1, "pos-customer-create-kernel-v1"),
        HistoricalCommand("order.refunded", 1, "pos-order-refund-kernel-v1"),
        HistoricalCommand("customer.updated", 1, "pos-customer-update-kernel-v1"),
        HistoricalCommand("customer.balance-adjusted", 1, "pos-customer-balance-adjustment-kernel-v1"),
        HistoricalCommand("customer.balance-transferred", 1, "pos-customer-balance-transfer-kernel-v1"),
        HistoricalCommand("purchase-order.lifecycle", 1, "purchase-order-lifecycle-kernel-v1"),
        HistoricalCommand("purchase-document.post", 1, "purchase-document-posting-v1"),
        HistoricalCommand("low-stock.acknowledgement", 1, "low-stock-acknowledgement-kernel-v1"),
        HistoricalCommand("order.customer-bound", 1, "pos-order-customer-binding-kernel-v1"),
        HistoricalCommand("order.customer-rebound", 1, "pos-order-customer-binding-kernel-v1"),
        HistoricalCommand("order.customer-account-transferred", 1, "pos-order-customer-account-transfer-kernel-v1"));

    /// <summary>
    /// Copies the campaign-tax list entry by entry and rebuilds only order.campaign-applied and
    /// order.campaign-reversed with version 1 on pos-order-campaign-kernel-v3. Positions and the
    /// count of 41 stay the same, so the two lists differ only in those two entries.
    /// </summary>
    internal static ImmutableArray<HybridEdgePosReleaseCommandContractV1> DeliveryInventoryPredecessorCommandContracts { get; } = 
        CampaignTaxEnginePredecessorCommandContracts
        .Select(command => command.CommandType is "order.campaign-applied" or "order.campaign-reversed"
            ? HistoricalCommand(command.CommandType, 1, "pos-order-campaign-kernel-v3")
            : command)
        .ToImmutableArray();

    /// <summary>
    /// Same 41 positions as the delivery-inventory list. The only change is that delivery.lifecycle
    /// moves to contract version 2 on the same pos-delivery-lifecycle-kernel-v1 engine.
    /// </summary>
    internal static ImmutableArray<HybridEdgePosReleaseCommandContractV1> MenuAmendPredecessorCommandContracts { get; } = 
        DeliveryInventoryPredecessorCommandContracts
        .Select(command => command.CommandType == "delivery.lifecycle"
            ? HistoricalCommand(command.CommandType, 2, "pos-delivery-lifecycle-kernel-v1")
            : command)
        .ToImmutableArray();

    /// <summary>
    /// Ordinal, case-sensitive comparison of a digest string. The same hex digest in upper case
    /// does not match, and a null argument returns false.
    /// </summary>
    public static bool IsMenuAmendPredecessor(string tupleSha256)
        => string.Equals(tupleSha256, MenuAmendPredecessorTupleSha256, StringComparison.Ordinal);

    /// <summary>
    /// Appends order.menu-amended at the end, giving 42 entries. Each Concat-derived list from here
    /// on extends the previous one only at its tail, so every earlier list is a prefix of the later
    /// ones.
    /// </summary>
    internal static ImmutableArray<HybridEdgePosReleaseCommandContractV1> ComplimentaryPredecessorCommandContracts { get; } = 
        MenuAmendPredecessorCommandContracts
        .Concat([
            HistoricalCommand("order.menu-amended", 1, "pos-order-menu-amend-kernel-v1")
        ])
        .ToImmutableArray();

    /// <summary>
    /// Ordinal equality with the complimentary constant. Unlike HasCompatibleHistoricalBinding, it
    /// does not recompute any digest.
    /// </summary>
    public static bool IsComplimentaryPredecessor(string tupleSha256)
        => string.Equals(tupleSha256, ComplimentaryPredecessorTupleSha256, StringComparison.Ordinal);

    /// <summary>
    /// Appends order.item-complimentary to the menu-amend-derived list, giving 43 entries.
    /// </summary>
    internal static ImmutableArray<HybridEdgePosReleaseCommandContractV1> TransferReversalPredecessorCommandContracts { get; } =
        ComplimentaryPredecessorCommandContracts
        .Concat([
            HistoricalCommand("order.item-complimentary", 1, "pos-order-item-complimentary-kernel-v1")
        ])
        .ToImmutableArray();

    /// <summary>
    /// Ordinal equality with the transfer-reversal constant. Null gives false.
    /// </summary>
    public static bool IsTransferReversalPredecessor(string tupleSha256)
        => string.Equals(tupleSha256, TransferReversalPredecessorTupleSha256, StringComparison.Ordinal);

    /// <summary>
    /// Appends two commands, the customer-account transfer reversal and
    /// catalog.product-sold-out-set, in that order, giving 45 entries.
    /// </summary>
    internal static ImmutableArray<HybridEdgePosReleaseCommandContractV1> ItemMoveGuestCountPredecessorCommandContracts { get; } =
        TransferReversalPredecessorCommandContracts
        .Concat([
            HistoricalCommand("order.customer-account-transfer-reversed", 1,
                "pos-order-customer-account-transfer-reversal-kernel-v1"),
            HistoricalCommand("catalog.product-sold-out-set", 1, "product-sold-out-kernel-v1")
        ])
        .ToImmutableArray();

    /// <summary>
    /// Ordinal equality with the item-move/guest-count constant.
    /// </summary>
    public static bool IsItemMoveGuestCountPredecessor(string tupleSha256)
        => string.Equals(tupleSha256, ItemMoveGuestCountPredecessorTupleSha256, StringComparison.Ordinal);

    /// <summary>
    /// Appends order.items-moved and order.guest-count-set, giving 47 entries. It is the newest
    /// historical list and the first one TryGetCompatibleHistoricalCommandTupleSha256 tries.
    /// </summary>
    internal static ImmutableArray<HybridEdgePosReleaseCommandContractV1> ItemFirePredecessorCommandContracts { get; } =
        ItemMoveGuestCountPredecessorCommandContracts
        .Concat([
            HistoricalCommand("order.items-moved", 1, "pos-order-item-move-kernel-v1"),
            HistoricalCommand("order.guest-count-set", 1, "pos-order-guest-count-kernel-v1")
        ])
        .ToImmutableArray();

    /// <summary>
    /// Ordinal equality with the item-fire constant.
    /// </summary>
    public static bool IsItemFirePredecessor(string tupleSha256)
        => string.Equals(tupleSha256, ItemFirePredecessorTupleSha256, StringComparison.Ordinal);

    /// <summary>
    /// True for the six newest tuples, from delivery-inventory through item-fire. CampaignTaxEngine
    /// and the older tuples return false here, although HasCompatibleHistoricalBinding and
    /// IsCompatibleHistoricalCommandTupleSha256 still accept them. For example, passing
    /// CampaignTaxEnginePredecessorTupleSha256 gives false.
    /// </summary>
    public static bool IsIssuablePredecessor(string tupleSha256)
        => IsDeliveryInventoryPredecessor(tupleSha256) ||
           IsMenuAmendPredecessor(tupleSha256) ||
           IsComplimentaryPredecessor(tupleSha256) ||
           IsTransferReversalPredecessor(tupleSha256) ||
           IsItemMoveGuestCountPredecessor(tupleSha256) ||
           IsItemFirePredecessor(tupleSha256);

    /// <summary>
    /// Declared after IsIssuablePredecessor uses it. That is fine for methods, unlike for the
    /// initialized properties above.
    /// </summary>
    public static bool IsDeliveryInventoryPredecessor(string tupleSha256)
        => string.Equals(tupleSha256, DeliveryInventoryPredecessorTupleSha256, StringComparison.Ordinal);

    /// <summary>
    /// Snapshot of the admission class's current write-command list, copied into a new immutable
    /// array once, when this type initializes.
    /// </summary>
    public static ImmutableArray<HybridEdgePosReleaseCommandContractV1> CommandContracts { get; }
        = [.. HybridEdgePosFullOfflineReleaseAdmissionV1.OfflineWriteCommandContracts];

    /// <summary>
    /// Current command digest, read once from the admission class at type initialization.
    /// </summary>
    public static string CommandTupleSha256 { get; }
        = HybridEdgePosFullOfflineReleaseAdmissionV1.CommandContractSetSha256;

    /// <summary>
    /// The earliest list, with 32 entries. order.created and order.item-added run on pos-kernel-v5
    /// and v6, receipt.print-requested is still version 1, and the campaign commands use
    /// pos-order-campaign-kernel-v1. It must stay above the payment-reversal list that filters it.
    /// </summary>
    internal static ImmutableArray<HybridEdgePosReleaseCommandContractV1>
        OrderKernelEnginePredecessorCommandContracts { get; } = ImmutableArray.Create(
            HistoricalCommand("order.created", 2, "pos-kernel-v5"),
            HistoricalCommand("order.item-added", 1, "pos-kernel-v6"),
            HistoricalCommand("order.item-cancelled", 1, "pos-kernel-v7"),
            HistoricalCommand("order.item-quantity-updated", 1, "pos-kernel-v8"),
            HistoricalCommand("order.item-options-replaced", 1, "pos-order-item-options-kernel-v1"),
            HistoricalCommand("order.item-note-updated", 1, "pos-kernel-v9"),
            HistoricalCommand("order.note-updated", 1, "pos-kernel-v10"),
            HistoricalCommand("order.status-changed", 1, "pos-order-operational-state-kernel-v1"),
            HistoricalCommand("order.completed", 1, "pos-order-operational-state-kernel-v1"),
            HistoricalCommand("order.operations-finalized", 1, "pos-order-operational-state-kernel-v1"),
            HistoricalCommand("order.item-status-changed", 1, "pos-order-operational-state-kernel-v1"),
            HistoricalCommand("receipt.print-requested", 1, "pos-receipt-print-kernel-v1"),
            HistoricalCommand("order.table-move-requested", 1, "pos-order-table-move-kernel-v1"),
            HistoricalCommand("order.table-merge-requested", 1, "pos-order-merge-kernel-v1"),
            HistoricalCommand("table.operational-state-changed", 1, "pos-table-operational-state-kernel-v1"),
            HistoricalCommand("order.discount-applied", 2, "pos-kernel-v11"),
            HistoricalCommand("order.discount-reversed", 2, "pos-kernel-v11"),
            HistoricalCommand("order.campaign-applied", 1, "pos-order-campaign-kernel-v1"),
            HistoricalCommand("order.campaign-reversed", 1, "pos-order-campaign-kernel-v1"),
            HistoricalCommand("payment.manual-created", 1, "pos-payment-create-kernel-v2"),
            HistoricalCommand("payment.cash-created", 1, "pos-payment-create-kernel-v2"),
            HistoricalCommand("payment.change-confirmed", 1, "pos-order-operational-state-kernel-v1"),
            HistoricalCommand("payment.reversed", 1, "pos-payment-reversal-kernel-v2"),
            HistoricalCommand("payment.refunded", 1, "pos-payment-refund-kernel-v1"),
            HistoricalCommand("cash-shift.lifecycle", 2, "pos-cash-shift-lifecycle-kernel-v1"),
            HistoricalCommand("cash-movement.created", 1, "pos-cash-movement-kernel-v1"),
            HistoricalCommand("kitchen.item-workflow", 1, "pos-kitchen-item-workflow-kernel-v1"),
            HistoricalCommand("delivery.lifecycle", 1, "pos-delivery-lifecycle-kernel-v1"),
            HistoricalCommand("inventory.stock-mutation", 1, "pos-inventory-stock-mutation-kernel-v1"),
            HistoricalCommand("inventory.order-stock-lifecycle", 2, "pos-inventory-order-lifecycle-kernel-v2"),
            HistoricalCommand("customer.created", 1, "pos-customer-create-kernel-v1"),
            HistoricalCommand("order.refunded", 1, "pos-order-refund-kernel-v1"));

    /// <summary>
    /// Keeps the order-kernel entries in their original order and drops only the payment.reversed
    /// entry (ordinal match), which leaves 31 entries.
    /// </summary>
    internal static ImmutableArray<HybridEdgePosReleaseCommandContractV1>
        UnifiedPaymentReversalPredecessorCommandContracts { get; }
        = ImmutableArray.ToImmutableArray(OrderKernelEnginePredecessorCommandContracts
            .Where(contract => !string.Equals(contract.CommandType, "payment.reversed", StringComparison.Ordinal)));

    /// <summary>
    /// The same 32 command types in the same order as the order-kernel list. The differences are
    /// that order.created and order.item-added run on pos-kernel-v12 and v13.
    /// receipt.print-requested stays at version 1 here.
    /// </summary>
    internal static ImmutableArray<HybridEdgePosReleaseCommandContractV1>
        ReceiptPrintContractV2PredecessorCommandContracts { get; } = ImmutableArray.Create(
            HistoricalCommand("order.created", 2, "pos-kernel-v12"),
            HistoricalCommand("order.item-added", 1, "pos-kernel-v13"),
            HistoricalCommand("order.item-cancelled", 1, "pos-kernel-v7"),
            HistoricalCommand("order.item-quantity-updated", 1, "pos-kernel-v8"),
            HistoricalCommand("order.item-options-replaced", 1, "pos-order-item-options-kernel-v1"),
            HistoricalCommand("order.item-note-updated", 1, "pos-kernel-v9"),
            HistoricalCommand("order.note-updated", 1, "pos-kernel-v10"),
            HistoricalCommand("order.status-changed", 1, "pos-order-operational-state-kernel-v1"),
            HistoricalCommand("order.completed", 1, "pos-order-operational-state-kernel-v1"),
            HistoricalCommand("order.operations-finalized", 1, "pos-order-operational-state-kernel-v1"),
            HistoricalCommand("order.item-status-changed", 1, "pos-order-operational-state-kernel-v1"),
            HistoricalCommand("receipt.print-requested", 1, "pos-receipt-print-kernel-v1"),
            HistoricalCommand("order.table-move-requested", 1, "pos-order-table-move-kernel-v1"),
            HistoricalCommand("order.table-merge-requested", 1, "pos-order-merge-kernel-v1"),
            HistoricalCommand("table.operational-state-changed", 1, "pos-table-operational-state-kernel-v1"),
            HistoricalCommand("order.discount-applied", 2, "pos-kernel-v11"),
            HistoricalCommand("order.discount-reversed", 2, "pos-kernel-v11"),
            HistoricalCommand("order.campaign-applied", 1, "pos-order-campaign-kernel-v1"),
            HistoricalCommand("order.campaign-reversed", 1, "pos-order-campaign-kernel-v1"),
            HistoricalCommand("payment.manual-created", 1, "pos-payment-create-kernel-v2"),
            HistoricalCommand("payment.cash-created", 1, "pos-payment-create-kernel-v2"),
            HistoricalCommand("payment.change-confirmed", 1, "pos-order-operational-state-kernel-v1"),
            HistoricalCommand("payment.reversed", 1, "pos-payment-reversal-kernel-v2"),
            HistoricalCommand("payment.refunded", 1, "pos-payment-refund-kernel-v1"),
            HistoricalCommand("cash-shift.lifecycle", 2, "pos-cash-shift-lifecycle-kernel-v1"),
            HistoricalCommand("cash-movement.created", 1, "pos-cash-movement-kernel-v1"),
            HistoricalCommand("kitchen.item-workflow", 1, "pos-kitchen-item-workflow-kernel-v1"),
            HistoricalCommand("delivery.lifecycle", 1, "pos-delivery-lifecycle-kernel-v1"),
            HistoricalCommand("inventory.stock-mutation", 1, "pos-inventory-stock-mutation-kernel-v1"),
            HistoricalCommand("inventory.order-stock-lifecycle", 2, "pos-inventory-order-lifecycle-kernel-v2"),
            HistoricalCommand("customer.created", 1, "pos-customer-create-kernel-v1"),
            HistoricalCommand("order.refunded", 1, "pos-order-refund-kernel-v1"));

    /// <summary>
    /// This list has 36 entries. It moves receipt.print-requested to version 2 and adds
    /// customer.updated plus the three order.customer-* commands after order.refunded. It must stay
    /// above the campaign-status initializer, which reads it.
    /// </summary>
    internal static ImmutableArray<HybridEdgePosReleaseCommandContractV1>
        CustomerBalancePurchaseOrderLowStockPredecessorCommandContracts { get; } = ImmutableArray.Create(
            HistoricalCommand("order.created", 2, "pos-kernel-v12"),
            HistoricalCommand("order.item-added", 1, "pos-kernel-v13"),
            HistoricalCommand("order.item-cancelled", 1, "pos-kernel-v7"),
            HistoricalCommand("order.item-quantity-updated", 1, "pos-kernel-v8"),
            HistoricalCommand("order.item-options-replaced", 1, "pos-order-item-options-kernel-v1"),
            HistoricalCommand("order.item-note-updated", 1, "pos-kernel-v9"),
            HistoricalCommand("order.note-updated", 1, "pos-kernel-v10"),
            HistoricalCommand("order.status-changed", 1, "pos-order-operational-state-kernel-v1"),
            HistoricalCommand("order.completed", 1, "pos-order-operational-state-kernel-v1"),
            HistoricalCommand("order.operations-finalized", 1, "pos-order-operational-state-kernel-v1"),
            HistoricalCommand("order.item-status-changed", 1, "pos-order-operational-state-kernel-v1"),
            HistoricalCommand("receipt.print-requested", 2, "pos-receipt-print-kernel-v1"),
            HistoricalCommand("order.table-move-requested", 1, "pos-order-table-move-kernel-v1"),
            HistoricalCommand("order.table-merge-requested", 1, "pos-order-merge-kernel-v1"),
            HistoricalCommand("table.operational-state-changed", 1, "pos-table-operational-state-kernel-v1"),
            HistoricalCommand("order.discount-applied", 2, "pos-kernel-v11"),
            HistoricalCommand("order.discount-reversed", 2, "pos-kernel-v11"),
            HistoricalCommand("order.campaign-applied", 1, "pos-order-campaign-kernel-v1"),
            HistoricalCommand("order.campaign-reversed", 1, "pos-order-campaign-kernel-v1"),
            HistoricalCommand("payment.manual-created", 1, "pos-payment-create-kernel-v2"),
            HistoricalCommand("payment.cash-created", 1, "pos-payment-create-kernel-v2"),
            HistoricalCommand("payment.change-confirmed", 1, "pos-order-operational-state-kernel-v1"),
            HistoricalCommand("payment.reversed", 1, "pos-payment-reversal-kernel-v2"),
            HistoricalCommand("payment.refunded", 1, "pos-payment-refund-kernel-v1"),
            HistoricalCommand("cash-shift.lifecycle", 2, "pos-cash-shift-lifecycle-kernel-v1"),
            HistoricalCommand("cash-movement.created", 1, "pos-cash-movement-kernel-v1"),
            HistoricalCommand("kitchen.item-workflow", 1, "pos-kitchen-item-workflow-kernel-v1"),
            HistoricalCommand("delivery.lifecycle", 1, "pos-delivery-lifecycle-kernel-v1"),
            HistoricalCommand("inventory.stock-mutation", 1, "pos-inventory-stock-mutation-kernel-v1"),
            HistoricalCommand("inventory.order-stock-lifecycle", 2, "pos-inventory-order-lifecycle-kernel-v2"),
            HistoricalCommand("customer.created", 1, "pos-customer-create-kernel-v1"),
            HistoricalCommand("order.refunded", 1, "pos-order-refund-kernel-v1"),
            HistoricalCommand("customer.updated", 1, "pos-customer-update-kernel-v1"),
            HistoricalCommand("order.customer-bound", 1, "pos-order-customer-binding-kernel-v1"),
            HistoricalCommand("order.customer-rebound", 1, "pos-order-customer-binding-kernel-v1"),
            HistoricalCommand("order.customer-account-transferred", 1, "pos-order-customer-account-transfer-kernel-v1"));

    /// <summary>
    /// Built by a method rather than an inline list because it splices four entries into the middle
    /// of the customer-balance list.
    /// </summary>
    internal static ImmutableArray<HybridEdgePosReleaseCommandContractV1>
        CampaignStatusEnginePredecessorCommandContracts { get; }
        = BuildCampaignStatusEnginePredecessorCommandContracts();

    /// <summary>
    /// Example: Take(33) copies order.created through customer.updated. The four customer-balance,
    /// purchase-order and low-stock commands follow, and then Skip(33) adds customer-bound,
    /// customer-rebound and customer-account-transferred, giving 40 entries. The split index is
    /// tied to the current order of the source list.
    /// </summary>
    private static ImmutableArray<HybridEdgePosReleaseCommandContractV1>
        BuildCampaignStatusEnginePredecessorCommandContracts()
    {
        var contracts = new List<HybridEdgePosReleaseCommandContractV1>();
        // The index 33 is the position just after customer.updated. Inserting anything into the
        // first 33 entries of the source list would shift the splice point and change this list
        // and its digest.
        contracts.AddRange(CustomerBalancePurchaseOrderLowStockPredecessorCommandContracts.Take(33));
        contracts.Add(HistoricalCommand("customer.balance-adjusted", 1, "pos-customer-balance-adjustment-kernel-v1"));
        contracts.Add(HistoricalCommand("customer.balance-transferred", 1, "pos-customer-balance-transfer-kernel-v1"));
        contracts.Add(HistoricalCommand("purchase-order.lifecycle", 1, "purchase-order-lifecycle-kernel-v1"));
        contracts.Add(HistoricalCommand("low-stock.acknowledgement", 1, "low-stock-acknowledgement-kernel-v1"));
        // Adds the remaining three entries of the source list, in their original order, after the
        // inserted block.
        contracts.AddRange(CustomerBalancePurchaseOrderLowStockPredecessorCommandContracts.Skip(33));
        // Copies the mutable list into an immutable array, so the property never exposes the List.
        return [.. contracts];
    }

    /// <summary>
    /// Thin constructor wrapper used by every historical list, so all entries are built the same
    /// way from a command type, a contract version and an engine version.
    /// </summary>
    private static HybridEdgePosReleaseCommandContractV1 HistoricalCommand(
        string commandType, int commandContractVersion,
        string engineVersion)
        => new(commandType, commandContractVersion, engineVersion);

    /// <summary>
    /// The current read-bundle set of 20 entries. The public HasExactReadBundleContracts requires
    /// this exact order, so reordering it rejects every previously valid caller list.
    /// </summary>
    public static ImmutableArray<FullOfflineReadBundleContractV1> AllowedReadBundleContracts { get; } = ImmutableArray.Create(
        Bundle("pos-bootstrap-v1", 1),
        Bundle("pos-catalog-v1", 1),
        Bundle("pos-identity-settings-read-v1", 1),
        Bundle("pos-floor-screen-read-v1", 1),
        Bundle("pos-floor-v2", 2),
        Bundle("pos-floor-v3", 3),
        Bundle("pos-payment-open-orders-v1", 1),
        Bundle("pos-payment-policy-v1", 1),
        Bundle("pos-payment-reversal-targets-v2", 2),
        Bundle("pos-discount-ledger-v1", 1),
        Bundle("pos-inventory-authority-v1", 1),
        Bundle("pos-cash-register-fence-v2", 2),
        Bundle("pos-cash-shift-lifecycle-snapshot-v1", 1),
        Bundle("pos-cash-read-v1", 1),
        Bundle("pos-customer-read-v1", 1),
        Bundle("pos-payments-read-v1", 1),
        Bundle("pos-payment-state-read-v1", 1),
        Bundle("pos-printer-settings-read-v1", 1),
        Bundle("pos-stock-recipe-read-v1", 1),
        Bundle("pos-inventory-order-lifecycle-catalog-v2", 2));

    /// <summary>
    /// The 19-entry read-bundle set that the six oldest historical tuples must present: the allowed
    /// set without pos-inventory-order-lifecycle-catalog-v2.
    /// </summary>
    internal static ImmutableArray<FullOfflineReadBundleContractV1> CompatibleHistoricalReadBundleContracts { get; } = ImmutableArray.Create(
        HistoricalBundle("pos-bootstrap-v1", 1),
        HistoricalBundle("pos-catalog-v1", 1),
        HistoricalBundle("pos-identity-settings-read-v1", 1),
        HistoricalBundle("pos-floor-screen-read-v1", 1),
        HistoricalBundle("pos-floor-v2", 2),
        HistoricalBundle("pos-floor-v3", 3),
        HistoricalBundle("pos-payment-open-orders-v1", 1),
        HistoricalBundle("pos-payment-policy-v1", 1),
        HistoricalBundle("pos-payment-reversal-targets-v2", 2),
        HistoricalBundle("pos-discount-ledger-v1", 1),
        HistoricalBundle("pos-inventory-authority-v1", 1),
        HistoricalBundle("pos-cash-register-fence-v2", 2),
        HistoricalBundle("pos-cash-shift-lifecycle-snapshot-v1", 1),
        HistoricalBundle("pos-cash-read-v1", 1),
        HistoricalBundle("pos-customer-read-v1", 1),
        HistoricalBundle("pos-payments-read-v1", 1),
        HistoricalBundle("pos-payment-state-read-v1", 1),
        HistoricalBundle("pos-printer-settings-read-v1", 1),
        HistoricalBundle("pos-stock-recipe-read-v1", 1));

    /// <summary>
    /// Adds the inventory-order-lifecycle catalog bundle back at the end, giving 20 entries. It is
    /// expected for the campaign-tax tuple and every newer one, and must stay declared after the
    /// 19-entry list it spreads.
    /// </summary>
    private static ImmutableArray<FullOfflineReadBundleContractV1>
        CampaignTaxEnginePredecessorReadBundleContracts { get; } = [
            .. CompatibleHistoricalReadBundleContracts,
            HistoricalBundle("pos-inventory-order-lifecycle-catalog-v2", 2)
        ];

    /// <summary>
    /// The allowed set without pos-bootstrap-v1, 19 entries. It is only searched by bundle type in
    /// TryGetShiftContinuationContractVersion, so its order is not checked against callers.
    /// </summary>
    public static ImmutableArray<FullOfflineReadBundleContractV1> ShiftContinuationReadBundleContracts { get; } = ImmutableArray.Create(
        Bundle("pos-catalog-v1", 1),
        Bundle("pos-identity-settings-read-v1", 1),
        Bundle("pos-floor-screen-read-v1", 1),
        Bundle("pos-floor-v2", 2),
        Bundle("pos-floor-v3", 3),
        Bundle("pos-payment-open-orders-v1", 1),
        Bundle("pos-payment-policy-v1", 1),
        Bundle("pos-payment-reversal-targets-v2", 2),
        Bundle("pos-discount-ledger-v1", 1),
        Bundle("pos-inventory-authority-v1", 1),
        Bundle("pos-cash-register-fence-v2", 2),
        Bundle("pos-cash-shift-lifecycle-snapshot-v1", 1),
        Bundle("pos-cash-read-v1", 1),
        Bundle("pos-customer-read-v1", 1),
        Bundle("pos-payments-read-v1", 1),
        Bundle("pos-payment-state-read-v1", 1),
        Bundle("pos-printer-settings-read-v1", 1),
        Bundle("pos-stock-recipe-read-v1", 1),
        Bundle("pos-inventory-order-lifecycle-catalog-v2", 2));

    /// <summary>
    /// Exact-match check against the current write-command set. The logic lives entirely in the
    /// admission class.
    /// </summary>
    public static bool HasExactCommandContracts(
        IReadOnlyList<HybridEdgePosReleaseCommandContractV1>? contracts)
        => HybridEdgePosFullOfflineReleaseAdmissionV1.HasExactOfflineWriteCommandContracts(contracts);

    /// <summary>
    /// Discards which tuple matched. True means the list equals one of the thirteen frozen lists.
    /// </summary>
    public static bool HasCompatibleHistoricalCommandContracts(
        IReadOnlyList<HybridEdgePosReleaseCommandContractV1>? contracts)
        => TryGetCompatibleHistoricalCommandTupleSha256(contracts, out _);

    /// <summary>
    /// Accepts a historical release only when the profile id matches, the command list equals a
    /// frozen list, the read bundles match the set for that tuple, and the supplied digest equals
    /// both the frozen constant and a digest recomputed from the caller's own list.
    /// </summary>
    public static bool HasCompatibleHistoricalBinding(
        string profileId,
        IReadOnlyList<HybridEdgePosReleaseCommandContractV1>? contracts,
        string commandTupleSha256,
        IReadOnlyList<FullOfflineReadBundleContractV1>? readBundleContracts)
    {
        // Rejects a wrong profile id and null inputs before any hashing. The out value is set only
        // when a frozen list matched.
        if (!string.Equals(profileId, ProfileId, StringComparison.Ordinal) ||
            contracts is null ||
            commandTupleSha256 is null ||
            !TryGetCompatibleHistoricalCommandTupleSha256(contracts, out var tupleSha256))
        {
            return false;
        }

        // The seven tuples from campaign-tax through item-fire expect the 20-entry read-bundle
        // list. The other six (purchase-document, unified payment reversal, order kernel, receipt
        // print, customer balance, campaign status) expect the 19-entry list.
        var expectedReadBundles = tupleSha256 is ItemFirePredecessorTupleSha256
            or ItemMoveGuestCountPredecessorTupleSha256 or TransferReversalPredecessorTupleSha256
            or ComplimentaryPredecessorTupleSha256 or MenuAmendPredecessorTupleSha256 or
            DeliveryInventoryPredecessorTupleSha256 or CampaignTaxEnginePredecessorTupleSha256
            ? CampaignTaxEnginePredecessorReadBundleContracts
            : CompatibleHistoricalReadBundleContracts;
        // Uses the private overload, so order, count and duplicate rules are checked against the
        // chosen list rather than AllowedReadBundleContracts.
        if (!HasExactReadBundleContracts(readBundleContracts, expectedReadBundles))
        {
            return false;
        }

        try
        {
            // Both comparisons must pass. The first ties the caller's digest to the frozen
            // constant, and the second recomputes Compute(ProfileId, contracts) over the caller's
            // list. Because of &&, the recomputation runs only when the first comparison succeeds.
            return HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                       tupleSha256,
                       commandTupleSha256) &&
                   HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                       HybridEdgePosReleaseProfileDigestV1.Compute(ProfileId, contracts),
                       commandTupleSha256);
        }
        catch (ArgumentException)
        {
            // Revocation input must fail closed instead of weakening a transport fallback.
            return false;
        }
    }

    /// <summary>
    /// Null gives false. The list must have exactly the 20 allowed entries, in the same order, with
    /// no repeated (BundleType, ContractVersion) pair. For example, the right 20 bundles with
    /// pos-floor-v2 and pos-floor-v3 swapped fail at the positional step.
    /// </summary>
    public static bool HasExactReadBundleContracts(
        IReadOnlyList<FullOfflineReadBundleContractV1>? contracts)
        => contracts is not null &&
           contracts.Count == AllowedReadBundleContracts.Length &&
           contracts.Select((contract, index) => contract == AllowedReadBundleContracts[index]).All(same => same) &&
           contracts.Select(contract => (contract.BundleType, contract.ContractVersion)).Distinct().Count() ==
           contracts.Count;

    /// <summary>
    /// Same positional rules, checked against the 19-entry historical read-bundle list.
    /// </summary>
    public static bool HasCompatibleHistoricalReadBundleContracts(
        IReadOnlyList<FullOfflineReadBundleContractV1>? contracts)
        => HasExactReadBundleContracts(contracts, CompatibleHistoricalReadBundleContracts);

    /// <summary>
    /// Digest-only check with no contract list. The supplied digest is tried against all thirteen
    /// frozen tuples. For the tuple it equals, the frozen list's digest is also recomputed, so the
    /// answer holds only while that list still hashes to its constant.
    /// </summary>
    public static bool IsCompatibleHistoricalCommandTupleSha256(string? commandTupleSha256)
    {
        // Null returns false without hashing.
        if (commandTupleSha256 is null)
        {
            return false;
        }

        try
        {
            return IsExactFrozenHistoricalTuple(
                       ItemFirePredecessorCommandContracts, ItemFirePredecessorTupleSha256,
                       commandTupleSha256) ||
                   IsExactFrozenHistoricalTuple(
                       ItemMoveGuestCountPredecessorCommandContracts,
                       ItemMoveGuestCountPredecessorTupleSha256, commandTupleSha256) ||
                   IsExactFrozenHistoricalTuple(
                       TransferReversalPredecessorCommandContracts,
                       TransferReversalPredecessorTupleSha256, commandTupleSha256) ||
                   IsExactFrozenHistoricalTuple(
                       ComplimentaryPredecessorCommandContracts,
                       ComplimentaryPredecessorTupleSha256, commandTupleSha256) ||
                   IsExactFrozenHistoricalTuple(
                       MenuAmendPredecessorCommandContracts,
                       MenuAmendPredecessorTupleSha256, commandTupleSha256) ||
                   IsExactFrozenHistoricalTuple(
                       DeliveryInventoryPredecessorCommandContracts,
                       DeliveryInventoryPredecessorTupleSha256, commandTupleSha256) ||
                   IsExactFrozenHistoricalTuple(
                       CampaignTaxEnginePredecessorCommandContracts,
                       CampaignTaxEnginePredecessorTupleSha256,
                       commandTupleSha256) ||
                   IsExactFrozenHistoricalTuple(
                       PurchaseDocumentPredecessorCommandContracts,
                       PurchaseDocumentPredecessorTupleSha256,
                       commandTupleSha256) ||
                   IsExactFrozenHistoricalTuple(
                       UnifiedPaymentReversalPredecessorCommandContracts,
                       UnifiedPaymentReversalPredecessorTupleSha256,
                       commandTupleSha256) ||
                   IsExactFrozenHistoricalTuple(
                       OrderKernelEnginePredecessorCommandContracts,
                       OrderKernelEnginePredecessorTupleSha256,
                       commandTupleSha256) ||
                   IsExactFrozenHistoricalTuple(
                       ReceiptPrintContractV2PredecessorCommandContracts,
                       ReceiptPrintContractV2PredecessorTupleSha256,
                       commandTupleSha256) ||
                   IsExactFrozenHistoricalTuple(
                       CustomerBalancePurchaseOrderLowStockPredecessorCommandContracts,
                       CustomerBalancePurchaseOrderLowStockPredecessorTupleSha256,
                       commandTupleSha256) ||
                   IsExactFrozenHistoricalTuple(
                       CampaignStatusEnginePredecessorCommandContracts,
                       CampaignStatusEnginePredecessorTupleSha256,
                       commandTupleSha256);
        }
        catch (ArgumentException)
        {
            // Any ArgumentException from the comparison or digest helpers becomes false, matching
            // the handling in HasCompatibleHistoricalBinding.
            return false;
        }
    }

    /// <summary>
    /// Looks up the expected contract version for a read-bundle type allowed during shift
    /// continuation. For example, pos-floor-v3 yields true with version 3, while pos-bootstrap-v1
    /// yields false with version 0.
    /// </summary>
    public static bool TryGetShiftContinuationContractVersion(
        string? bundleType,
        out int contractVersion)
    {
        // The out value is assigned before any return, so callers see 0 whenever the result is
        // false.
        contractVersion = 0;
        if (string.IsNullOrWhiteSpace(bundleType))
        {
            return false;
        }

        // V2/V3 floor and V2 payment reversal are exactly the ordinary offline-admission
        // bundles. Do not create a second admission policy for them; only kernel-private
        // snapshots without an ordinary POS admission role stay outside the authority profile.
        foreach (var expected in ShiftContinuationReadBundleContracts)
        {
            // Ordinal, case-sensitive match on the type only. The version comes from the list and
            // not from the caller, and the first matching entry wins.
            if (string.Equals(expected.BundleType, bundleType, StringComparison.Ordinal))
            {
                contractVersion = expected.ContractVersion;
                return true;
            }
        }

        // Types not in the continuation list, including any unknown type, end here.
        return false;
    }

    /// <summary>
    /// Builds a current read-bundle entry. Its construction is the same as HistoricalBundle.
    /// </summary>
    private static FullOfflineReadBundleContractV1 Bundle(
        string bundleType, int contractVersion)
        => new(bundleType, contractVersion);

    /// <summary>
    /// Builds a historical read-bundle entry, with the same arguments and constructor as Bundle.
    /// </summary>
    private static FullOfflineReadBundleContractV1 HistoricalBundle(
        string bundleType, int contractVersion)
        => new(bundleType, contractVersion);

    /// <summary>
    /// Tries the frozen lists from newest to oldest, ending with the purchase-document list, and
    /// the first list that matches wins. Each attempt also recomputes the frozen list's digest, so
    /// a longer chain of failed checks costs one hash per candidate list that passes the element
    /// checks.
    /// </summary>
    private static bool TryGetCompatibleHistoricalCommandTupleSha256(
        IReadOnlyList<HybridEdgePosReleaseCommandContractV1>? contracts,
        out string tupleSha256)
    {
        // The 47-entry item-fire list is tried first. A caller list of any other length fails here
        // on the count check before any element comparison.
        if (HasExactHistoricalCommandContracts(contracts, ItemFirePredecessorCommandContracts,
                ItemFirePredecessorTupleSha256))
        {
            tupleSha256 = ItemFirePredecessorTupleSha256;
            return true;
        }

        if (HasExactHistoricalCommandContracts(contracts, ItemMoveGuestCountPredecessorCommandContracts,
                ItemMoveGuestCountPredecessorTupleSha256))
        {
            tupleSha256 = ItemMoveGuestCountPredecessorTupleSha256;
            return true;
        }

        if (HasExactHistoricalCommandContracts(contracts, TransferReversalPredecessorCommandContracts,
                TransferReversalPredecessorTupleSha256))
        {
            tupleSha256 = TransferReversalPredecessorTupleSha256;
            return true;
        }

        if (HasExactHistoricalCommandContracts(contracts, ComplimentaryPredecessorCommandContracts,
                ComplimentaryPredecessorTupleSha256))
        {
            tupleSha256 = ComplimentaryPredecessorTupleSha256;
            return true;
        }

        if (HasExactHistoricalCommandContracts(contracts, MenuAmendPredecessorCommandContracts,
                MenuAmendPredecessorTupleSha256))
        {
            tupleSha256 = MenuAmendPredecessorTupleSha256;
            return true;
        }

        if (HasExactHistoricalCommandContracts(contracts, DeliveryInventoryPredecessorCommandContracts,
                DeliveryInventoryPredecessorTupleSha256))
        {
            tupleSha256 = DeliveryInventoryPredecessorTupleSha256;
            return true;
        }

        if (HasExactHistoricalCommandContracts(contracts, CampaignTaxEnginePredecessorCommandContracts,
                CampaignTaxEnginePredecessorTupleSha256))
        {
            tupleSha256 = CampaignTaxEnginePredecessorTupleSha256;
            return true;
        }

        if (HasExactHistoricalCommandContracts(contracts, UnifiedPaymentReversalPredecessorCommandContracts,
                UnifiedPaymentReversalPredecessorTupleSha256))
        {
            tupleSha256 = UnifiedPaymentReversalPredecessorTupleSha256;
            return true;
        }

        if (HasExactHistoricalCommandContracts(contracts, OrderKernelEnginePredecessorCommandContracts,
                OrderKernelEnginePredecessorTupleSha256))
        {
            tupleSha256 = OrderKernelEnginePredecessorTupleSha256;
            return true;
        }

        if (HasExactHistoricalCommandContracts(contracts, ReceiptPrintContractV2PredecessorCommandContracts,
                ReceiptPrintContractV2PredecessorTupleSha256))
        {
            tupleSha256 = ReceiptPrintContractV2PredecessorTupleSha256;
            return true;
        }

        if (HasExactHistoricalCommandContracts(contracts,
                CustomerBalancePurchaseOrderLowStockPredecessorCommandContracts,
                CustomerBalancePurchaseOrderLowStockPredecessorTupleSha256))
        {
            tupleSha256 = CustomerBalancePurchaseOrderLowStockPredecessorTupleSha256;
            return true;
        }

        if (HasExactHistoricalCommandContracts(contracts,
                CampaignStatusEnginePredecessorCommandContracts,
                CampaignStatusEnginePredecessorTupleSha256))
        {
            tupleSha256 = CampaignStatusEnginePredecessorTupleSha256;
            return true;
        }

        if (HasExactHistoricalCommandContracts(contracts,
                PurchaseDocumentPredecessorCommandContracts,
                PurchaseDocumentPredecessorTupleSha256))
        {
            tupleSha256 = PurchaseDocumentPredecessorTupleSha256;
            return true;
        }

        // On failure the out value is an empty string, so callers must rely on the returned bool
        // and not on tupleSha256.
        tupleSha256 = string.Empty;
        return false;
    }

    /// <summary>
    /// Null gives false. Otherwise the list must have the same count, == on each position, and no
    /// command type repeated (ordinal). The last step recomputes the expected list's digest and
    /// compares it with its own constant, so it does not look at the caller's digest at all.
    /// </summary>
    private static bool HasExactHistoricalCommandContracts(
        IReadOnlyList<HybridEdgePosReleaseCommandContractV1>? actual,
        IReadOnlyList<HybridEdgePosReleaseCommandContractV1> expected,
        string expectedTupleSha256)
        => actual is not null &&
           actual.Count == expected.Count &&
           actual.Select((contract, index) => contract == expected[index]).All(same => same) &&
           actual.Select(contract => contract.CommandType).Distinct(StringComparer.Ordinal).Count() ==
           actual.Count &&
           IsExactFrozenHistoricalTuple(expected, expectedTupleSha256, expectedTupleSha256);

    /// <summary>
    /// The first comparison checks the supplied digest against the constant. The second recomputes
    /// Compute(ProfileId, contracts) over the frozen list. Because of &amp;&amp;, the hash is
    /// computed only when the first comparison passes.
    /// </summary>
    private static bool IsExactFrozenHistoricalTuple(
        IReadOnlyList<HybridEdgePosReleaseCommandContractV1> contracts,
        string expectedTupleSha256,
        string actualTupleSha256)
        => HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
               expectedTupleSha256,
               actualTupleSha256) &&
           HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
               expectedTupleSha256,
               HybridEdgePosReleaseProfileDigestV1.Compute(ProfileId, contracts));

    /// <summary>
    /// Shared positional check for read bundles: null gives false, then equal count, == at each
    /// index, and distinct (BundleType, ContractVersion) pairs. The expected list decides which
    /// release's bundle set is required.
    /// </summary>
    private static bool HasExactReadBundleContracts(
        IReadOnlyList<FullOfflineReadBundleContractV1>? actual,
        IReadOnlyList<FullOfflineReadBundleContractV1> expected)
        => actual is not null &&
           actual.Count == expected.Count &&
           actual.Select((contract, index) => contract == expected[index]).All(same => same) &&
           actual.Select(contract => (contract.BundleType, contract.ContractVersion)).Distinct().Count() ==
           actual.Count;
}

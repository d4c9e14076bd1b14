/*
 * Publishes the fixed set of feature identifiers this edge build advertises, each a kebab-case
 * string with a version suffix, as compile-time constants. The constants are gathered into All,
 * and NotYetAnnounced is an empty list. IntroducedIn maps each identifier to the version string
 * that added it. The three collections are built once, when the type initializes, and cannot be
 * changed afterwards. Adding a capability takes three edits that nothing in the code checks
 * against each other: a constant, an entry in All and an entry in IntroducedIn.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// The class holds no mutable state, so readers on any thread see the same values. Because these
/// are const strings, C# copies each value into every calling assembly at compile time. Renaming a
/// value here therefore leaves already-built consumers comparing against the old text until they
/// are recompiled.
/// </summary>
public static class HybridEdgeBridgeCapabilitiesV1
{
    /// <summary>
    /// This is not a capability identifier itself: it appears in neither All nor IntroducedIn. It
    /// is only the key name under which the list is exposed.
    /// </summary>
    public const string HealthProperty = "capabilities";
    /// <summary>
    /// The string value, not the constant name, is what callers compare. IntroducedIn uses
    /// StringComparer.Ordinal, so a lookup of "Order-Item-Cancel-Menu-V1" finds nothing; casing and
    /// hyphens must match exactly.
    /// </summary>
    public const string OrderItemCancelMenuV1 = "order-item-cancel-menu-v1";
    public const string PaymentRefundLocalCurrentV1 = "payment-refund-local-current-v1";
    public const string CashLaneOwnShiftV1 = "cash-lane-own-shift-v1";
    public const string OrderItemComplimentaryV1 = "order-item-complimentary-v1";
    public const string CustomerAccountLedgerAllV1 = "customer-account-ledger-all-v1";
    public const string OrderCustomerAccountTransferReversalV1 = "order-customer-account-transfer-reversal-v1";
    public const string ProductTaxRateV1 = "product-tax-rate-v1";
    public const string ProductSoldOutV1 = "product-sold-out-v1";
    public const string CourierCashHandoverV1 = "courier-cash-handover-v1";
    public const string CourierCollectLocalV1 = "courier-collect-local-v1";
    /// <summary>
    /// The value reads paid-bill-yields-table-v1, so a peer testing for this capability must send
    /// that exact text.
    /// </summary>
    public const string PaidBillYieldsTableV1 = "paid-bill-yields-table-v1";
    public const string ReportDayCloseV1 = "report-day-close-v1";
    public const string OrderCampaignLocalBaseV1 = "order-campaign-local-base-v1";
    public const string OrderCancelDiscountedWholeV1 = "order-cancel-discounted-whole-v1";
    public const string FloorReservationsV1 = "floor-reservations-v1";
    public const string CustomerOrderHistoryV1 = "customer-order-history-v1";
    public const string KitchenOrderStaffV1 = "kitchen-order-staff-v1";
    /// <summary>
    /// The value is item-move-v1, without the order- prefix the constant name carries. Matching on
    /// "order-item-move-v1" would never succeed.
    /// </summary>
    public const string OrderItemMoveV1 = "item-move-v1";
    /// <summary>
    /// As with OrderItemMoveV1, the value drops the order- prefix and is just guest-count-v1.
    /// </summary>
    public const string OrderGuestCountV1 = "guest-count-v1";
    /// <summary>
    /// All lists this entry after CustomerCardV1, not here, matching its later version in
    /// IntroducedIn. All follows the order in which capabilities were introduced, not the order of
    /// these declarations.
    /// </summary>
    public const string OrderGuestCountBoardV1 = "guest-count-board-v1";
    public const string PosBusinessListsV1 = "pos-business-lists-v1";
    public const string CatalogProductExtrasV1 = "catalog-product-extras-v1";
    public const string DayReportPrintV1 = "day-report-print-v1";
    public const string CashShiftHandoverV1 = "cash-shift-handover-v1";
    public const string CustomerCardV1 = "customer-card-v1";
    public const string CustomerValueLedgersAllV1 = "customer-value-ledgers-all-v1";
    public const string RefundHistoryLocalV1 = "refund-history-local-v1";
    public const string CustomerLedgerReversalV1 = "customer-ledger-reversal-v1";
    public const string CustomerCollectionSettlesLocalV1 = "customer-collection-settles-local-v1";
    public const string CourierPayoutV1 = "courier-payout-v1";
    public const string CashTipV1 = "cash-tip-v1";
    public const string DeliveryFeeLineV1 = "delivery-fee-line-v1";
    public const string CustomerAddressesV1 = "customer-addresses-v1";
    public const string ItemHoldV1 = "item-hold-v1";
    public const string SupplierCashPaymentV1 = "supplier-cash-payment-v1";
    public const string StaffCashAdvanceV1 = "staff-cash-advance-v1";
    /// <summary>
    /// The value spells topup as one word, although the constant name splits it as TopUp.
    /// </summary>
    public const string StoreCreditTopUpV1 = "store-credit-topup-v1";
    public const string TicketStandardV1 = "ticket-standard-v1";
    public const string DailyOrderNumberV1 = "daily-order-number-v1";
    public const string PaymentReversalOwnDrawerV1 = "payment-reversal-own-drawer-v1";
    public const string ManagedLanAddressHostsV1 = "managed-lan-address-hosts-v1";
    public const string OrderCloudBehindV1 = "order-cloud-behind-v1";
    public const string OrderCloudHintV1 = "order-cloud-hint-v1";
    /// <summary>
    /// The value writes takeaway as one word, unlike the TakeAway in the constant name.
    /// </summary>
    public const string PlatformTakeAwayKitchenV1 = "platform-takeaway-kitchen-v1";
    /// <summary>
    /// This is the last of the 45 identifiers, and each one appears once in All and once in
    /// IntroducedIn. A new identifier left out of All is never advertised. A new identifier left
    /// out of IntroducedIn makes an indexer lookup on that dictionary throw KeyNotFoundException.
    /// </summary>
    public const string StockRecipeCompleteListsV1 = "stock-recipe-complete-lists-v1";

    /// <summary>
    /// The capabilities this build serves. Immutable, in declaration order, every element
    /// kebab-case.
    /// </summary>
    public static readonly ImmutableArray<string> All = ImmutableArray.Create(
        OrderItemCancelMenuV1,
        PaymentRefundLocalCurrentV1,
        CashLaneOwnShiftV1,
        OrderItemComplimentaryV1,
        CustomerAccountLedgerAllV1,
        OrderCustomerAccountTransferReversalV1,
        ProductTaxRateV1,
        ProductSoldOutV1,
        CourierCashHandoverV1,
        CourierCollectLocalV1,
        PaidBillYieldsTableV1,
        ReportDayCloseV1,
        OrderCampaignLocalBaseV1,
        OrderCancelDiscountedWholeV1,
        FloorReservationsV1,
        CustomerOrderHistoryV1,
        KitchenOrderStaffV1,
        OrderItemMoveV1,
        OrderGuestCountV1,
        PosBusinessListsV1,
        CatalogProductExtrasV1,
        DayReportPrintV1,
        CashShiftHandoverV1,
        CustomerCardV1,
        OrderGuestCountBoardV1,
        CustomerValueLedgersAllV1,
        RefundHistoryLocalV1,
        CustomerLedgerReversalV1,
        CustomerCollectionSettlesLocalV1,
        CourierPayoutV1,
        CashTipV1,
        DeliveryFeeLineV1,
        CustomerAddressesV1,
        ItemHoldV1,
        SupplierCashPaymentV1,
        StaffCashAdvanceV1,
        StoreCreditTopUpV1,
        TicketStandardV1,
        DailyOrderNumberV1,
        PaymentReversalOwnDrawerV1,
        ManagedLanAddressHostsV1,
        OrderCloudBehindV1,
        OrderCloudHintV1,
        PlatformTakeAwayKitchenV1,
        StockRecipeCompleteListsV1);

    /// <summary>
    /// Capabilities that are not yet announced; currently empty.
    /// </summary>
    public static readonly ImmutableArray<string> NotYetAnnounced = ImmutableArray<string>.Empty;

    /// <summary>
    /// The version that introduced each element, for release notes and debugging.
    /// </summary>
    public static readonly ImmutableDictionary<string, string> IntroducedIn = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [OrderItemCancelMenuV1] = "26.10.7",
        [PaymentRefundLocalCurrentV1] = "26.10.7",
        [CashLaneOwnShiftV1] = "26.10.8",
        [OrderItemComplimentaryV1] = "26.10.21",
        [CustomerAccountLedgerAllV1] = "26.10.24",
        [OrderCustomerAccountTransferReversalV1] = "26.10.24",
        [ProductTaxRateV1] = "26.10.24",
        [ProductSoldOutV1] = "26.10.24",
        [CourierCashHandoverV1] = "26.10.25",
        [CourierCollectLocalV1] = "26.10.25",
        [PaidBillYieldsTableV1] = "26.10.25",
        [ReportDayCloseV1] = "26.11.8",
        [OrderCampaignLocalBaseV1] = "26.11.8",
        [OrderCancelDiscountedWholeV1] = "26.11.8",
        [FloorReservationsV1] = "26.11.8",
        [CustomerOrderHistoryV1] = "26.11.8",
        [KitchenOrderStaffV1] = "26.11.8",
        [OrderItemMoveV1] = "26.11.10",
        [OrderGuestCountV1] = "26.11.10",
        [PosBusinessListsV1] = "26.11.10",
        [CatalogProductExtrasV1] = "26.11.10",
        [DayReportPrintV1] = "26.11.10",
        [CashShiftHandoverV1] = "26.11.10",
        [CustomerCardV1] = "26.11.10",
        [OrderGuestCountBoardV1] = "26.11.11",
        [CustomerValueLedgersAllV1] = "26.11.13",
        [RefundHistoryLocalV1] = "26.11.13",
        [CustomerLedgerReversalV1] = "26.11.13",
        [CustomerCollectionSettlesLocalV1] = "26.11.13",
        [CourierPayoutV1] = "26.11.13",
        [CashTipV1] = "26.11.13",
        [DeliveryFeeLineV1] = "26.11.13",
        [CustomerAddressesV1] = "26.11.13",
        [ItemHoldV1] = "26.11.14",
        [SupplierCashPaymentV1] = "26.11.14",
        [StaffCashAdvanceV1] = "26.11.14",
        [StoreCreditTopUpV1] = "26.11.14",
        [TicketStandardV1] = "26.11.18",
        [DailyOrderNumberV1] = "26.11.19",
        [PaymentReversalOwnDrawerV1] = "26.11.29",
        [ManagedLanAddressHostsV1] = "26.11.31",
        [OrderCloudBehindV1] = "26.11.34",
        [OrderCloudHintV1] = "26.11.35",
        [PlatformTakeAwayKitchenV1] = "26.11.38",
        [StockRecipeCompleteListsV1] = "26.11.38"
    }.ToImmutableDictionary(StringComparer.Ordinal);
}

/*
 * Holds a fixed table of POS command descriptors that Hybrid Edge transport resolves against,
 * split into a current set and a historical set of older campaign kernel contracts. Static fields
 * are built in declaration order: CurrentDescriptors and HistoricalDescriptors first, then
 * Descriptors as their concatenation. Require finds exactly one descriptor in the combined set by
 * command type, contract version and engine version, after ValidateLookup checks the inputs.
 * TryGetSourceOfflineAdmission reads only the current set and reports whether every registered
 * version of a type allows offline admission. SourceOfflineDescriptors and JournalFenceDescriptors
 * expose filtered views of the same arrays to the assembly.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// All members are static and hold no mutable state; the arrays are built once when the type is
/// initialized, and every lookup is a linear LINQ scan over them.
/// </summary>
public static class HybridEdgePosCommandRegistryV2
{
    /// <summary>
    /// Require needs the first three constructor arguments (command type, contract version, engine
    /// version) to be unique across this array and HistoricalDescriptors together, so adding a
    /// duplicate triple makes Require throw for it. A command type may appear more than once with
    /// different contract versions, as receipt.print-requested and delivery.lifecycle do with
    /// versions 1 and 2. The helper calls and the spread of CreateOrderOperationalStateDescriptors
    /// add their entries inline, in the listed order.
    /// </summary>
    private static readonly ImmutableArray<HybridEdgePosCommandDescriptorV2> CurrentDescriptors =
    [
        new("order.created",2,"pos-kernel-v12","order","order-offline",
            "CanCreateNewOrder","pos-order-create-v1","pos.order.create",
            ["pos-bootstrap-v1","pos-catalog-v1","pos-identity-settings-read-v1",
             "pos-inventory-order-lifecycle-catalog-v2"],MaximumOperationalLeaseLifetime,
            payloadSchemaVersion: 2),
        new("order.item-added",1,"pos-kernel-v13","order","order-offline",
            "CanCreateNewOrder","order-item-added-v1","order-offline.dispatch",
            ["pos-bootstrap-v1","pos-catalog-v1","pos-floor-v1",
             "pos-inventory-order-lifecycle-catalog-v2"],
            MaximumOperationalLeaseLifetime),
        new("order.item-cancelled",1,"pos-kernel-v7","order","order-offline",
            "CanCancelOrder","order-item-cancelled-v1","order-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v2",
             "pos-inventory-order-lifecycle-catalog-v2"],
            MaximumOperationalLeaseLifetime),
        new("order.item-quantity-updated",1,"pos-kernel-v8","order",
            "order-offline","CanCreateNewOrder",
            "order-item-quantity-updated-v1","order-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v2",
             "pos-inventory-order-lifecycle-catalog-v2"],
            MaximumOperationalLeaseLifetime,
            increaseRequiredPermission: "CanCreateNewOrder", decreaseRequiredPermission: "CanCancelOrder"),
        CreateOrderItemOptionsReplacedDescriptor(),
        new("order.item-note-updated",1,"pos-kernel-v9","order","order-offline",
            "CanCreateNewOrder","order-item-note-updated-v1","order-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v2"],MaximumOperationalLeaseLifetime),
        new("order.note-updated",1,"pos-kernel-v10","order","order-offline",
            "CanCreateNewOrder","order-note-updated-v1","order-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v2"],MaximumOperationalLeaseLifetime),
        .. CreateOrderOperationalStateDescriptors(),
        new("receipt.print-requested",1,"pos-receipt-print-kernel-v1","order",
            "receipt-print-offline","CanTriggerReceipts",
            "receipt-print-requested-v1","receipt-print-offline.dispatch",
            ["pos-catalog-v1","pos-floor-v1"],MaximumOperationalLeaseLifetime),
        new("receipt.print-requested",2,"pos-receipt-print-kernel-v1","order",
            "receipt-print-offline","CanTriggerReceipts",
            "receipt-print-requested-v1","receipt-print-offline.dispatch",
            ["pos-floor-v3","pos-payment-policy-v1"],MaximumOperationalLeaseLifetime),
        new("order.table-move-requested",1,"pos-order-table-move-kernel-v1",
            "order","order-table-move-offline","CanMoveTable",
            "order-table-move-requested-v1","order-table-move-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v3"],MaximumOperationalLeaseLifetime,
            true,true,1,null,null,
            [new("source-order","order",true),new("source-table","table",true),
             new("target-table","table",true)]),
        new("order.table-merge-requested",1,"pos-order-merge-kernel-v1","order",
            "order-table-merge-offline","CanMoveTable",
            "order-table-merge-requested-v1","order-table-merge-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v3"],MaximumOperationalLeaseLifetime,
            true,true,1,null,null,
            [new("source-order","order",true),new("target-order","order",true),
             new("source-table","table",true),new("target-table","table",true)]),
        new("table.operational-state-changed",1,
            "pos-table-operational-state-kernel-v1","table",
            "table-operational-state-offline","CanMoveTable",
            "table-operational-state-changed-v1",
            "table-operational-state-offline.dispatch",["pos-bootstrap-v1",
             "pos-floor-v3"],MaximumOperationalLeaseLifetime),
        new("order.discount-applied",2,"pos-kernel-v11","order",
            "order-discount-offline","CanTakePayments",
            "order-discount-applied-v2","order-discount-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v2","pos-discount-ledger-v1"],
            MaximumOperationalLeaseLifetime),
        new("order.discount-reversed",2,"pos-kernel-v11","order",
            "order-discount-offline","CanTakePayments",
            "order-discount-reversed-v2","order-discount-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v2","pos-discount-ledger-v1"],
            MaximumOperationalLeaseLifetime),
        new("order.campaign-applied",1,"pos-order-campaign-kernel-v3","order",
            "order-campaign-offline","CanTakePayments",
            "order-campaign-applied-v1","order-campaign-offline.dispatch",
            ["pos-bootstrap-v1","pos-catalog-v1","pos-floor-v1",
             "pos-discount-ledger-v1"],MaximumOperationalLeaseLifetime),
        new("order.campaign-reversed",1,"pos-order-campaign-kernel-v3","order",
            "order-campaign-offline","CanTakePayments",
            "order-campaign-reversed-v1","order-campaign-offline.dispatch",
            ["pos-bootstrap-v1","pos-catalog-v1","pos-floor-v1",
             "pos-discount-ledger-v1"],MaximumOperationalLeaseLifetime),
        new("payment.manual-created",1,"pos-payment-create-kernel-v2","order",
            "payment-manual-offline","CanTakePayments",
            "payment-manual-created-v1","payment-manual-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v3","pos-payment-policy-v1",
             "pos-payment-open-orders-v1"],MaximumOperationalLeaseLifetime),
        new("payment.cash-created",1,"pos-payment-create-kernel-v2","order",
            "payment-cash-offline","CanTakePayments",
            "payment-cash-created-v1","payment-cash-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v3","pos-payment-policy-v1",
             "pos-payment-open-orders-v1",
             "pos-cash-shift-lifecycle-snapshot-v1",
             "pos-cash-register-fence-v2"],MaximumOperationalLeaseLifetime),
        new("payment.reversed",1,"pos-payment-reversal-kernel-v2","order",
            "payment-reversal",OrderCustomerAccountTransferReversalPermission,
            "payment-reversed-v1","payment-reversal.dispatch",
            ["pos-bootstrap-v1","pos-payment-policy-v1",
             "pos-payment-reversal-targets-v2",
             "pos-cash-shift-lifecycle-snapshot-v1",
             "pos-cash-register-fence-v2"],
            MaximumOperationalLeaseLifetime),
        new("payment.refunded",1,"pos-payment-refund-kernel-v1","order",
            "payment-refund",OrderCustomerAccountTransferReversalPermission,
            "payment-refunded-v1","payment-refund.dispatch",
            ["pos-bootstrap-v1","pos-payment-policy-v1",
             "pos-payment-reversal-targets-v2",
             "pos-cash-shift-lifecycle-snapshot-v1",
             "pos-cash-register-fence-v2"],
            MaximumOperationalLeaseLifetime),
        new("order.refunded",1,"pos-order-refund-kernel-v1","order",
            "order-refund",OrderCustomerAccountTransferReversalPermission,
            "order-refunded-v1","order-refund.dispatch",
            ["pos-bootstrap-v1","pos-floor-v2","pos-payment-policy-v1",
             "pos-payment-reversal-targets-v2",
             "pos-inventory-order-lifecycle-catalog-v2"],
            MaximumOperationalLeaseLifetime),
        new("cash-shift.lifecycle",2,"pos-cash-shift-lifecycle-kernel-v1",
            "cash-shift","cash-shift-lifecycle","CanManageExpenses",
            "cash-shift-lifecycle-v2","cash-shift-lifecycle.dispatch",
            ["pos-bootstrap-v1","pos-cash-shift-lifecycle-snapshot-v1"],
            MaximumOperationalLeaseLifetime,
            payloadSchemaVersion: 2),
        CreateCashMovementCreatedDescriptor(),
        new("kitchen.item-workflow",1,
            "pos-kitchen-item-workflow-kernel-v1","order",
            "kitchen-item-workflow-offline","CanManageKitchen",
            "kitchen-item-workflow-v1",
            "kitchen-item-workflow-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v2",
             "pos-inventory-order-lifecycle-catalog-v2"],
            MaximumOperationalLeaseLifetime),
        new("delivery.lifecycle",1,"pos-delivery-lifecycle-kernel-v1","order",
            "delivery-lifecycle-offline","CanManageDelivery",
            "delivery-lifecycle-v1","delivery-lifecycle-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v2"],MaximumOperationalLeaseLifetime),
        new("delivery.lifecycle",2,"pos-delivery-lifecycle-kernel-v1","order",
            "delivery-lifecycle-offline","CanManageDelivery",
            "delivery-lifecycle-v1","delivery-lifecycle-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v2",
             "pos-inventory-order-lifecycle-catalog-v2"],
            MaximumOperationalLeaseLifetime),
        new("inventory.stock-mutation",1,
            "pos-inventory-stock-mutation-kernel-v1","inventory-item",
            "inventory-stock-mutation-offline","CanAdjustInventory",
            "inventory-stock-mutation-v1",
            "inventory-stock-mutation-offline.dispatch",
            ["pos-bootstrap-v1","pos-inventory-authority-v1"],
            MaximumOperationalLeaseLifetime),
        new("inventory.order-stock-lifecycle",2,
            "pos-inventory-order-lifecycle-kernel-v2","order-item-inventory",
            "inventory-order-lifecycle-offline","CanCreateNewOrder",
            "inventory-order-lifecycle-v2",
            "inventory-order-lifecycle-offline.dispatch",
            ["pos-bootstrap-v1",
             "pos-inventory-order-lifecycle-catalog-v2"],
            MaximumOperationalLeaseLifetime,
            payloadSchemaVersion: 2),
        new("purchase-order.lifecycle",1,
            "purchase-order-lifecycle-kernel-v1","purchase-order",
            "purchase-order-lifecycle-offline","CanManagePurchasing",
            "purchase-order-lifecycle-v1",
            "purchase-order-lifecycle-offline.dispatch",
            ["pos-bootstrap-v1","pos-stock-recipe-read-v1"],
            MaximumOperationalLeaseLifetime),
        new("purchase-document.post",1,
            "purchase-document-posting-v1","purchase-document",
            "purchase-document-post-offline","CanManagePurchasing",
            "purchase-document-post-v1",
            "purchase-document-post-offline.dispatch",
            ["pos-bootstrap-v1","pos-stock-recipe-read-v1",
             "pos-inventory-order-lifecycle-catalog-v2"],
            MaximumOperationalLeaseLifetime),
        new("low-stock.acknowledgement",1,
            "low-stock-acknowledgement-kernel-v1",
            "low-stock-acknowledgement",
            "low-stock-acknowledgement-offline","CanViewInventory",
            "low-stock-acknowledgement-v1",
            "low-stock-acknowledgement-offline.dispatch",
            ["pos-bootstrap-v1","pos-stock-recipe-read-v1"],
            MaximumOperationalLeaseLifetime,
            offlineAdmissionEnabled:false),
        new("customer.created",1,"pos-customer-create-kernel-v1","customer",
            "customer-create-offline","CanViewCustomerAccounts",
            "customer-created-v1","customer-create-offline.dispatch",
            ["pos-bootstrap-v1","pos-customer-read-v1"],
            MaximumOperationalLeaseLifetime),
        new("customer.updated",1,"pos-customer-update-kernel-v1","customer",
            "customer-update-offline","CanViewCustomerAccounts",
            "customer-updated-v1","customer-update-offline.dispatch",
            ["pos-bootstrap-v1","pos-customer-read-v1"],
            MaximumOperationalLeaseLifetime),
        new("customer.balance-adjusted",1,
            "pos-customer-balance-adjustment-kernel-v1","customer",
            "customer-balance-adjustment-offline","CanViewCustomerAccounts",
            "customer-balance-adjusted-v1",
            "customer-balance-adjustment-offline.dispatch",
            ["pos-bootstrap-v1","pos-customer-read-v1"],
            MaximumOperationalLeaseLifetime),
        new("customer.balance-transferred",1,
            "pos-customer-balance-transfer-kernel-v1","customer",
            "customer-balance-transfer-offline","CanViewCustomerAccounts",
            "customer-balance-transferred-v1",
            "customer-balance-transfer-offline.dispatch",
            ["pos-bootstrap-v1","pos-customer-read-v1"],
            MaximumOperationalLeaseLifetime),
        new("order.customer-bound",1,
            "pos-order-customer-binding-kernel-v1","order",
            "order-offline","CanCreateNewOrder",
            "order-customer-bound-v1","order-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v3","pos-customer-read-v1"],
            MaximumOperationalLeaseLifetime),
        new("order.customer-rebound",1,
            "pos-order-customer-binding-kernel-v1","order",
            "order-offline","CanCreateNewOrder",
            "order-customer-rebound-v1","order-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v3","pos-customer-read-v1"],
            MaximumOperationalLeaseLifetime),
        new("order.customer-account-transferred",1,
            "pos-order-customer-account-transfer-kernel-v1","order",
            "order-offline","CanTakePayments",
            "order-customer-account-transfer-v1","order-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v3","pos-customer-read-v1"],
            MaximumOperationalLeaseLifetime),
        CreateOrderMenuAmendedDescriptor(),
        CreateOrderItemComplimentaryDescriptor(),
        CreateOrderCustomerAccountTransferReversalDescriptor(),
        CreateProductSoldOutDescriptor(),
        CreateOrderItemsMovedDescriptor(),
        CreateOrderGuestCountSetDescriptor(),
        CreateOrderItemsFiredDescriptor()
    ];
    /// <summary>
    /// Older campaign kernels still registered through HistoricalDescriptors; the current campaign
    /// entries above use kernel v3 instead.
    /// </summary>
    private const string OrderCampaignKernelV1 = "pos-order-campaign-kernel-v1";
    private const string OrderCampaignKernelV2 = "pos-order-campaign-kernel-v2";
    /// <summary>
    /// Used by the order.item-complimentary descriptor, so changing this value changes that
    /// command's required permission.
    /// </summary>
    public const string OrderItemComplimentaryPermission =
        "CanGiveComplimentary";
    /// <summary>
    /// Shared by payment.reversed, payment.refunded, order.refunded and
    /// order.customer-account-transfer-reversed, so changing its value changes the permission of
    /// all four commands at once.
    /// </summary>
    public const string OrderCustomerAccountTransferReversalPermission =
        "CanIssueRefund";
    /// <summary>
    /// Keeps the older campaign kernel contracts resolvable by Require: both campaign command types
    /// at contract version 1 with kernels v1 and v2, alongside the v3 entries in the current set.
    /// They are built with journalAdmissionEnabled false and are never seen by
    /// TryGetSourceOfflineAdmission or SourceOfflineDescriptors, which read only
    /// CurrentDescriptors.
    /// </summary>
    private static readonly ImmutableArray<HybridEdgePosCommandDescriptorV2>
        HistoricalDescriptors = new HybridEdgePosCommandDescriptorV2[]
    {
        HistoricalCampaignDescriptor("order.campaign-applied",
            "order-campaign-applied-v1",OrderCampaignKernelV1),
        HistoricalCampaignDescriptor("order.campaign-reversed",
            "order-campaign-reversed-v1",OrderCampaignKernelV1),
        HistoricalCampaignDescriptor("order.campaign-applied",
            "order-campaign-applied-v1",OrderCampaignKernelV2),
        HistoricalCampaignDescriptor("order.campaign-reversed",
            "order-campaign-reversed-v1",OrderCampaignKernelV2)
    }.ToImmutableArray();
    /// <summary>
    /// Static field initializers run in textual order, so this must stay below CurrentDescriptors
    /// and HistoricalDescriptors; declared above them it would read their default, uninitialized
    /// arrays. Current entries come first and historical ones follow.
    /// </summary>
    private static readonly ImmutableArray<HybridEdgePosCommandDescriptorV2>
        Descriptors = CurrentDescriptors.AddRange(HistoricalDescriptors);
    /// <summary>
    /// Every descriptor's lease lifetime comes from the branch authority's maximum, so changing
    /// that value changes all entries. Being a property rather than a field, it is safe to read
    /// from the array initializers above regardless of field order.
    /// </summary>
    public static TimeSpan MaximumOperationalLeaseLifetime =>
        HybridEdgeBranchAuthorityStateV1.MaximumAuthorityLifetime;
    /// <summary>
    /// Recomputed on each read: keeps only current entries whose OfflineAdmissionEnabled is true,
    /// so for example low-stock.acknowledgement, built with offlineAdmissionEnabled false, is
    /// dropped. Historical entries are not included in this view.
    /// </summary>
    internal static ImmutableArray<HybridEdgePosCommandDescriptorV2>
        SourceOfflineDescriptors => CurrentDescriptors
            .Where(descriptor => descriptor.OfflineAdmissionEnabled)
            .ToArray()
            .ToImmutableArray();
    /// <summary>
    /// The offline-admissible current entries followed by all four historical entries, which are
    /// appended without filtering; also recomputed on each read.
    /// </summary>
    internal static ImmutableArray<HybridEdgePosCommandDescriptorV2>
        JournalFenceDescriptors => SourceOfflineDescriptors
            .AddRange(HistoricalDescriptors);
    /// <summary>
    /// Reports whether commandType is registered in the current set and, if it is, whether offline
    /// admission is enabled for it. Invalid or unknown input returns false with the out value
    /// false, and nothing is thrown, unlike Require.
    /// </summary>
    public static bool TryGetSourceOfflineAdmission(
        string commandType,out bool offlineAdmissionEnabled)
    {
        // Assigned first so every early return leaves a defined false in the out value.
        offlineAdmissionEnabled=false;
        // Rejects null, empty or longer than 128 characters, and any whitespace or control
        // character anywhere, e.g. " order.created" or "order.created\n". No normalization is
        // applied, so a case variant such as "Order.Created" passes here and then simply finds no
        // ordinal match below.
        if(commandType is not{Length:>0 and<=128}||
            !string.Equals(commandType,commandType.Trim(),
                StringComparison.Ordinal)||
            commandType.Any(character=>char.IsWhiteSpace(character)||
                char.IsControl(character)))
        {
            return false;
        }
        // Only CurrentDescriptors is searched, and every contract version of the type is
        // collected, e.g. both entries for receipt.print-requested.
        var descriptors=CurrentDescriptors
            .Where(descriptor=>string.Equals(descriptor.CommandType,
                commandType,StringComparison.Ordinal))
            .ToArray();
        // Unknown type returns false, which callers can tell apart from a known type whose
        // admission is off (true with the flag false).
        if(descriptors.Length==0)
        {
            return false;
        }
        // All collected versions must allow offline admission; a single disabled version makes the
        // flag false for the whole type. E.g. low-stock.acknowledgement returns true with the flag
        // false, while receipt.print-requested takes the flag from both its version 1 and version
        // 2 entries.
        offlineAdmissionEnabled=descriptors.All(descriptor=>
            descriptor.OfflineAdmissionEnabled);
        return true;
    }
    /// <summary>
    /// Resolves the descriptor for an exact command type, contract version and engine version,
    /// searching current and historical entries together. Bad input fails in ValidateLookup, and
    /// InvalidDataException is thrown when no entry or more than one entry matches.
    /// </summary>
    public static HybridEdgePosCommandDescriptorV2 Require(
        string commandType,int commandContractVersion,string engineVersion)
    {
        // Validation runs before the search so malformed input fails with an argument error rather
        // than the not-registered error.
        ValidateLookup(commandType,commandContractVersion,engineVersion);
        // All three parts must match exactly and ordinally; e.g. ("order.campaign-applied", 1,
        // "pos-order-campaign-kernel-v2") matches only the historical entry, while the same type
        // and version with kernel v3 matches only the current one.
        var descriptors=Descriptors
            .Where(item=>string.Equals(item.CommandType,commandType,
                    StringComparison.Ordinal)&&
                item.CommandContractVersion==commandContractVersion&&
                string.Equals(item.EngineVersion,engineVersion,
                    StringComparison.Ordinal))
            .ToArray();
        // The list pattern accepts exactly one element; zero matches and a duplicate registration
        // both throw the same InvalidDataException.
        return descriptors is [var descriptor]
            ? descriptor
            : throw new InvalidDataException(
                "The Hybrid Edge command contract is not registered.");
    }

    /// <summary>
    /// Builds one historical campaign entry with contract version 1; only command type, lease scope
    /// key and engine version vary. The fixed values match the current v3 campaign entries, so
    /// older and newer kernels share entity, offline scope, permission, dispatch scope and
    /// dependency list.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2
        HistoricalCampaignDescriptor(string commandType,
            string leaseScopeKey,
            string engineVersion=OrderCampaignKernelV1)=>
        new(commandType,1,engineVersion,"order",
            "order-campaign-offline","CanTakePayments",leaseScopeKey,
            "order-campaign-offline.dispatch",
            ["pos-bootstrap-v1","pos-catalog-v1","pos-floor-v1",
             "pos-discount-ledger-v1"],
            MaximumOperationalLeaseLifetime,
            offlineAdmissionEnabled:true,
            journalAdmissionEnabled:false);

    /// <summary>
    /// Input checks for Require: both strings go through the transport guard with a limit of 128,
    /// the same bound TryGetSourceOfflineAdmission applies itself, and the contract version must be
    /// at least 1, so 0 or a negative value throws ArgumentOutOfRangeException before any search.
    /// </summary>
    private static void ValidateLookup(string commandType,
        int commandContractVersion,string engineVersion)
    {
        HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(commandType,
            128,nameof(commandType));
        HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(engineVersion,
            128,nameof(engineVersion));
        if(commandContractVersion<=0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(commandContractVersion));
        }
    }

    /// <summary>
    /// Uses the shared refund permission constant rather than a literal, like the payment and order
    /// refund entries, and the same floor-v3 and customer-read dependencies as the customer binding
    /// entries.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2
        CreateOrderCustomerAccountTransferReversalDescriptor()=>new(
            "order.customer-account-transfer-reversed",1,
            "pos-order-customer-account-transfer-reversal-kernel-v1",
            "order","order-offline",
            OrderCustomerAccountTransferReversalPermission,
            "order-customer-account-transfer-reversal-v1",
            "order-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v3","pos-customer-read-v1"],
            MaximumOperationalLeaseLifetime);

    /// <summary>
    /// Plain order-offline entry whose dependencies are only bootstrap and floor-v2.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2
        CreateOrderGuestCountSetDescriptor()=>new("order.guest-count-set",1,
            "pos-order-guest-count-kernel-v1","order","order-offline",
            "CanCreateNewOrder",
            "order-guest-count-v1","order-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v2"],
            MaximumOperationalLeaseLifetime);

    /// <summary>
    /// The only entry that requires the complimentary permission; it depends on the catalog and the
    /// inventory lifecycle catalog as well as bootstrap and floor-v2.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2
        CreateOrderItemComplimentaryDescriptor()=>new(
            "order.item-complimentary",1,
            "pos-order-item-complimentary-kernel-v1","order","order-offline",
            OrderItemComplimentaryPermission,
            "order-item-complimentary-v1","order-offline.dispatch",
            ["pos-bootstrap-v1","pos-catalog-v1","pos-floor-v2",
             "pos-inventory-order-lifecycle-catalog-v2"],
            MaximumOperationalLeaseLifetime);

    /// <summary>
    /// Depends on floor-v3, like the customer binding entries, rather than floor-v2.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2
        CreateOrderItemsFiredDescriptor()=>new("order.items-fired",1,
            "pos-order-item-fire-kernel-v1","order","order-offline",
            "CanCreateNewOrder",
            "order-item-fire-v1","order-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v3"],
            MaximumOperationalLeaseLifetime);

    /// <summary>
    /// Has its own offline and dispatch scopes and the extended argument list; its trailing list
    /// names a source order and a target order, where the table move entry names one order and two
    /// tables.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2
        CreateOrderItemsMovedDescriptor()=>new("order.items-moved",1,
            "pos-order-item-move-kernel-v1","order",
            "order-item-move-offline",
            "CanMoveTable","order-item-move-v1",
            "order-item-move-offline.dispatch",
            ["pos-bootstrap-v1","pos-floor-v3"],
            MaximumOperationalLeaseLifetime,
            true,true,1,null,null,
            [new("source-order","order",true),
             new("target-order","order",true)]);
    /// <summary>
    /// Same dependency list as order.item-added except that floor-v2 replaces floor-v1; registered
    /// in CurrentDescriptors between the quantity and note update entries.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2
        CreateOrderItemOptionsReplacedDescriptor()=>new(
            "order.item-options-replaced",1,
            "pos-order-item-options-kernel-v1","order","order-offline",
            "CanCreateNewOrder","order-item-options-replaced-v1",
            "order-offline.dispatch",
            ["pos-bootstrap-v1","pos-catalog-v1","pos-floor-v2",
             "pos-inventory-order-lifecycle-catalog-v2"],
            MaximumOperationalLeaseLifetime);

    /// <summary>
    /// Dependency list is identical to order.item-options-replaced: bootstrap, catalog, floor-v2
    /// and the inventory lifecycle catalog.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2
        CreateOrderMenuAmendedDescriptor()=>new("order.menu-amended",1,
            "pos-order-menu-amend-kernel-v1",
            "order","order-offline","CanCreateNewOrder",
            "order-menu-amended-v1","order-offline.dispatch",
            ["pos-bootstrap-v1","pos-catalog-v1","pos-floor-v2",
             "pos-inventory-order-lifecycle-catalog-v2"],
            MaximumOperationalLeaseLifetime);

    /// <summary>
    /// Five entries spread into CurrentDescriptors by the .. operator: four built by
    /// CreateOperationalStateDescriptor plus payment.change-confirmed, which shares the
    /// operational-state kernel but has its own offline and dispatch scopes.
    /// </summary>
    private static ImmutableArray<HybridEdgePosCommandDescriptorV2>
        CreateOrderOperationalStateDescriptors()=>
        [
            CreateOperationalStateDescriptor("order.status-changed",
                "CanCreateNewOrder","order-status-changed-v1"),
            CreateOperationalStateDescriptor("order.completed",
                "CanTakePayments","order-completed-v1"),
            CreateOperationalStateDescriptor(
                "order.operations-finalized","CanCreateNewOrder",
                "order-operations-finalized-v1"),
            CreateOperationalStateDescriptor(
                "order.item-status-changed","CanManageKitchen",
                "order-item-status-changed-v1",
                includeInventoryCatalog:true),
            new("payment.change-confirmed",1,
                "pos-order-operational-state-kernel-v1","order",
                "payment-change-confirmation-offline","CanTakePayments",
                "payment-change-confirmed-v1",
                "payment-change-confirmation-offline.dispatch",
                ["pos-bootstrap-v1","pos-floor-v2"],
                MaximumOperationalLeaseLifetime)
        ];

    /// <summary>
    /// All four callers share the kernel, contract version 1, entity, offline scope and dispatch
    /// scope; only command type, permission and lease scope vary. includeInventoryCatalog appends
    /// the inventory lifecycle catalog dependency, so order.item-status-changed gets three
    /// dependencies and the other three entries get two.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2
        CreateOperationalStateDescriptor(string commandType,
            string permission,string scope,
            bool includeInventoryCatalog=false)=>
        new(commandType,1,"pos-order-operational-state-kernel-v1","order",
            "order-operational-state-offline",permission,scope,
            "order-operational-state-offline.dispatch",
            includeInventoryCatalog
                ? ["pos-bootstrap-v1","pos-floor-v2",
                    "pos-inventory-order-lifecycle-catalog-v2"]
                : ["pos-bootstrap-v1","pos-floor-v2"],
            MaximumOperationalLeaseLifetime);

    /// <summary>
    /// Keyed by product, with bootstrap as its only dependency, and gated by the payments
    /// permission.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2
        CreateProductSoldOutDescriptor()=>new(
            "catalog.product-sold-out-set",1,
            "product-sold-out-kernel-v1","product","product-sold-out-offline",
            "CanTakePayments","product-sold-out-v1",
            "product-sold-out-offline.dispatch",
            ["pos-bootstrap-v1"],MaximumOperationalLeaseLifetime);

    /// <summary>
    /// Shares the cash-shift entity, the expenses permission and the cash-shift lifecycle snapshot
    /// dependency with cash-shift.lifecycle, but has its own kernel, offline scope and dispatch
    /// scope.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2
        CreateCashMovementCreatedDescriptor()=>new("cash-movement.created",
            1,"pos-cash-movement-kernel-v1","cash-shift",
            "cash-movement-offline",
            "CanManageExpenses","cash-movement-created-v1",
            "cash-movement-offline.dispatch",
            ["pos-bootstrap-v1","pos-cash-shift-lifecycle-snapshot-v1"],
            MaximumOperationalLeaseLifetime);
}

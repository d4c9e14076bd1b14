/*
 * Routes each typed POS command to the evaluator that owns its command type string and returns the
 * shared-kernel evidence that evaluator produces. Two public EvaluateAsync overloads exist. One
 * works without a database handle. The other receives a SQLite connection and transaction, tests
 * the command types that need transaction-bound state in a fixed order, and otherwise falls back
 * to the first overload. Internal helpers evaluate current state for four command types, rebind
 * stock-mutation commands, and re-check stored commands; only cash-shift lifecycle commands are
 * recomputed there. Evaluators not supplied at construction usually turn dispatch into an
 * exception instead of evidence.
 */
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;
using System.IO;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The two public EvaluateAsync overloads are the type's public surface; the current-state, binding
/// and existing-evidence helpers are internal and are reached only from inside the assembly.
/// </summary>
internal sealed class HybridEdgePosCommandKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator,
        IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator
{
    /// <summary>
    /// Read only by the transactional EvaluateAsync for "purchase-document.post". The plain switch
    /// has no arm for that type, so there it falls to the default missing-evaluator fault.
    /// </summary>
    private readonly HybridEdgePurchaseDocumentEvaluator? _purchaseDocumentEvaluator;
    /// <summary>
    /// Used only by the transactional overload, for table move, table merge, item move and item
    /// fire. In the plain switch, item move and item fire return fixed faults, and the two table
    /// types hit the default arm.
    /// </summary>
    private readonly HybridEdgePosOrderTableTransferKernelEvidenceEvaluatorV2? _tableTransferEvaluator;
    /// <summary>
    /// Called only from the plain EvaluateAsync switch for "order.created". The transactional
    /// overload has no explicit check that calls it.
    /// </summary>
    private readonly HybridEdgePosOrderCreateKernelEvidenceEvaluatorV2 _orderCreateEvaluator;
    /// <summary>
    /// Shared by both overloads. The transactional one passes the connection and transaction
    /// through; the plain one calls the overload without them.
    /// </summary>
    private readonly HybridEdgePosOrderItemAddKernelEvidenceEvaluatorV2 _itemAddEvaluator;
    private readonly HybridEdgePosOrderItemCancelKernelEvidenceEvaluatorV2 _itemCancelEvaluator;
    private readonly HybridEdgePosOrderItemQuantityKernelEvidenceEvaluatorV2 _itemQuantityEvaluator;
    /// <summary>
    /// Required like the item add and cancel evaluators, and called with the connection and
    /// transaction in the transactional path for "order.item-note-updated".
    /// </summary>
    private readonly HybridEdgePosOrderItemNoteKernelEvidenceEvaluatorV2 _itemNoteEvaluator;
    /// <summary>
    /// Never null after construction, because the constructor substitutes a default instance when
    /// the argument is omitted. This means neither overload null-checks it before the call.
    /// </summary>
    private readonly HybridEdgePosOrderNoteKernelEvidenceEvaluatorV2 _orderNoteEvaluator;
    /// <summary>
    /// Nullable even though its constructor parameter has no default value. In the transactional
    /// overload, a null value lets discount commands skip the first check and continue to later
    /// ones.
    /// </summary>
    private readonly HybridEdgePosOrderDiscountKernelEvidenceEvaluatorV2? _discountEvaluator;
    /// <summary>
    /// Required. In the transactional path it is invoked through EvaluateExactAsync together with
    /// the order row from the payment-order resolver, without the connection. The cash evaluator
    /// below does receive the connection.
    /// </summary>
    private readonly HybridEdgePosPaymentManualKernelEvidenceEvaluatorV2 _paymentManualEvaluator;
    private readonly HybridEdgePosPaymentCashKernelEvidenceEvaluatorV2 _paymentCashEvaluator;
    /// <summary>
    /// Has four call sites: the plain switch, the transactional overload, and both
    /// EvaluateExistingAsync overloads. The last three use EvaluateEvidenceAsync, and the
    /// existing-evidence calls set isExisting to true.
    /// </summary>
    private readonly HybridEdgePosCashShiftLifecycleKernelEvidenceEvaluatorV2? _cashShiftLifecycleEvaluator;
    private readonly HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2? _deliveryLifecycleEvaluator;
    /// <summary>
    /// Used by EvaluateCurrentAsync, BindCurrentStockCommandAsync, the plain switch and the
    /// transactional EvaluateInTransactionAsync call. When it is null, stock binding becomes a
    /// pass-through and current evaluation throws.
    /// </summary>
    private readonly HybridEdgePosInventoryStockMutationKernelEvidenceEvaluatorV2? _inventoryStockMutationEvaluator;
    private readonly HybridEdgePosKitchenItemWorkflowKernelEvidenceEvaluatorV2? _kitchenItemWorkflowEvaluator;
    private readonly HybridEdgeCustomerCreateKernelEvidenceEvaluatorV2? _customerCreateEvaluator;
    private readonly HybridEdgePosOrderCampaignKernelEvidenceEvaluatorV2? _orderCampaignEvaluator;
    private readonly HybridEdgePosInventoryOrderLifecycleKernelEvidenceEvaluatorV2? _inventoryOrderLifecycleEvaluator;
    private readonly HybridEdgePosOrderRefundKernelEvidenceEvaluatorV2? _orderRefundEvaluator;
    private readonly HybridEdgePosOrderItemOptionsKernelEvidenceEvaluatorV2? _orderItemOptionsEvaluator;
    private readonly HybridEdgePosOrderMenuAmendKernelEvidenceEvaluatorV2? _orderMenuAmendEvaluator;
    private readonly HybridEdgePosOrderItemComplimentaryKernelEvidenceEvaluatorV2? _orderItemComplimentaryEvaluator;
    private readonly HybridEdgePosOrderGuestCountKernelEvidenceEvaluatorV2? _orderGuestCountEvaluator;
    /// <summary>
    /// Backs both EvaluateCurrentAsync and the plain switch for "cash-movement.created". The
    /// transactional path calls EvaluateEvidenceAsync on it with the connection and transaction.
    /// </summary>
    private readonly HybridEdgePosCashMovementKernelEvidenceEvaluatorV2? _cashMovementEvaluator;
    private readonly HybridEdgePosTableOperationalStateKernelEvidenceEvaluatorV2? _tableOperationalStateEvaluator;
    private readonly HybridEdgePosOrderOperationalStateKernelEvidenceEvaluatorV2? _orderOperationalStateEvaluator;
    /// <summary>
    /// Handles both "payment.refunded" and "payment.reversed". The reversal goes through
    /// EvaluateReversalExactAsync, and the plain path reaches it only through
    /// EvaluateReversalAsync.
    /// </summary>
    private readonly HybridEdgePosPaymentRefundKernelEvidenceEvaluator? _paymentRefundEvaluator;
    /// <summary>
    /// Needed only by the transactional overload, for manual and cash payment creation. If it is
    /// null, those commands throw there even though both payment evaluators are required.
    /// </summary>
    private readonly HybridEdgeCurrentPaymentOrderStateResolver? _currentPaymentOrderStateResolver;
    /// <summary>
    /// Serves the seven customer-balance, customer-update and order-customer binding type strings.
    /// The plain switch and the transactional overload list them in different orders but with the
    /// same members.
    /// </summary>
    private readonly HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2? _customerOperationalEvaluator;

    /// <summary>
    /// The first eight parameters have no default value. Six of them are checked below and throw
    /// when null; discount may be null, and order note is declared later but substituted when
    /// missing. Optional evaluators passed by position must follow this parameter order, which
    /// differs from the field order, so named arguments keep callers from binding an evaluator to
    /// the wrong slot.
    /// </summary>
    public HybridEdgePosCommandKernelEvidenceEvaluatorV2(
        HybridEdgePosOrderCreateKernelEvidenceEvaluatorV2 orderCreateEvaluator,
        HybridEdgePosOrderItemAddKernelEvidenceEvaluatorV2 itemAddEvaluator,
        HybridEdgePosOrderItemCancelKernelEvidenceEvaluatorV2 itemCancelEvaluator,
        HybridEdgePosOrderItemQuantityKernelEvidenceEvaluatorV2 itemQuantityEvaluator,
        HybridEdgePosOrderItemNoteKernelEvidenceEvaluatorV2 itemNoteEvaluator,
        HybridEdgePosOrderDiscountKernelEvidenceEvaluatorV2? discountEvaluator,
        HybridEdgePosPaymentManualKernelEvidenceEvaluatorV2 paymentManualEvaluator,
        HybridEdgePosPaymentCashKernelEvidenceEvaluatorV2 paymentCashEvaluator,
        HybridEdgePosCashShiftLifecycleKernelEvidenceEvaluatorV2? cashShiftLifecycleEvaluator = null,
        HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2? deliveryLifecycleEvaluator = null,
        HybridEdgePosInventoryStockMutationKernelEvidenceEvaluatorV2? inventoryStockMutationEvaluator = null,
        HybridEdgePosKitchenItemWorkflowKernelEvidenceEvaluatorV2? kitchenItemWorkflowEvaluator = null,
        HybridEdgeCustomerCreateKernelEvidenceEvaluatorV2? customerCreateEvaluator = null,
        HybridEdgePosOrderCampaignKernelEvidenceEvaluatorV2? orderCampaignEvaluator = null,
        HybridEdgePosInventoryOrderLifecycleKernelEvidenceEvaluatorV2? inventoryOrderLifecycleEvaluator = null,
        HybridEdgePosOrderRefundKernelEvidenceEvaluatorV2? orderRefundEvaluator = null,
        HybridEdgePosOrderItemOptionsKernelEvidenceEvaluatorV2? orderItemOptionsEvaluator = null,
        HybridEdgePosCashMovementKernelEvidenceEvaluatorV2? cashMovementEvaluator = null,
        HybridEdgePosTableOperationalStateKernelEvidenceEvaluatorV2?
            tableOperationalStateEvaluator = null,
        HybridEdgePosOrderOperationalStateKernelEvidenceEvaluatorV2?
            orderOperationalStateEvaluator = null,
        HybridEdgePosPaymentRefundKernelEvidenceEvaluator? paymentRefundEvaluator = null,
        HybridEdgeCurrentPaymentOrderStateResolver?
            currentPaymentOrderStateResolver = null,
        HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2?
            customerOperationalEvaluator = null,
        HybridEdgePurchaseDocumentEvaluator? purchaseDocumentEvaluator = null,
        HybridEdgePosOrderNoteKernelEvidenceEvaluatorV2? orderNoteEvaluator = null,
        HybridEdgePosOrderTableTransferKernelEvidenceEvaluatorV2? tableTransferEvaluator = null,
        HybridEdgePosOrderMenuAmendKernelEvidenceEvaluatorV2? orderMenuAmendEvaluator = null,
        HybridEdgePosOrderItemComplimentaryKernelEvidenceEvaluatorV2? orderItemComplimentaryEvaluator = null,
        HybridEdgePosOrderGuestCountKernelEvidenceEvaluatorV2? orderGuestCountEvaluator = null)
    {
        // Optional evaluators are stored as given, null included. Each dispatch point checks for
        // null and reports the missing evaluator at call time rather than at construction.
        _purchaseDocumentEvaluator = purchaseDocumentEvaluator;
        _tableTransferEvaluator = tableTransferEvaluator;
        // Required evaluators are rejected here with ArgumentNullException. Dispatch therefore
        // calls them without further null checks.
        _orderCreateEvaluator = orderCreateEvaluator
            ?? throw new ArgumentNullException(nameof(orderCreateEvaluator));
        _itemAddEvaluator = itemAddEvaluator
            ?? throw new ArgumentNullException(nameof(itemAddEvaluator));
        _itemCancelEvaluator = itemCancelEvaluator
            ?? throw new ArgumentNullException(nameof(itemCancelEvaluator));
        _itemQuantityEvaluator = itemQuantityEvaluator
            ?? throw new ArgumentNullException(nameof(itemQuantityEvaluator));
        _itemNoteEvaluator = itemNoteEvaluator
            ?? throw new ArgumentNullException(nameof(itemNoteEvaluator));
        // An omitted order-note evaluator is replaced by one built with a null-forgiven argument,
        // so the field keeps its non-nullable contract.
        _orderNoteEvaluator = orderNoteEvaluator ?? new(null!);
        // Accepted as null. The compatibility constructor passes default here, and every discount
        // arm checks for null before use.
        _discountEvaluator = discountEvaluator;
        _paymentManualEvaluator = paymentManualEvaluator
            ?? throw new ArgumentNullException(nameof(paymentManualEvaluator));
        _paymentCashEvaluator = paymentCashEvaluator
            ?? throw new ArgumentNullException(nameof(paymentCashEvaluator));
        // The remaining optional evaluators are copied straight through. Leaving one null disables
        // its command types, which then end in the matching "unavailable" or "not registered"
        // exception.
        _cashShiftLifecycleEvaluator = cashShiftLifecycleEvaluator;
        _deliveryLifecycleEvaluator = deliveryLifecycleEvaluator;
        _inventoryStockMutationEvaluator = inventoryStockMutationEvaluator;
        _kitchenItemWorkflowEvaluator = kitchenItemWorkflowEvaluator;
        _customerCreateEvaluator = customerCreateEvaluator;
        _orderCampaignEvaluator = orderCampaignEvaluator;
        _inventoryOrderLifecycleEvaluator = inventoryOrderLifecycleEvaluator;
        _orderRefundEvaluator = orderRefundEvaluator;
        _orderItemOptionsEvaluator = orderItemOptionsEvaluator;
        _orderMenuAmendEvaluator = orderMenuAmendEvaluator;
        _orderItemComplimentaryEvaluator = orderItemComplimentaryEvaluator;
        _orderGuestCountEvaluator = orderGuestCountEvaluator;
        _cashMovementEvaluator = cashMovementEvaluator;
        _tableOperationalStateEvaluator = tableOperationalStateEvaluator;
        _orderOperationalStateEvaluator = orderOperationalStateEvaluator;
        _paymentRefundEvaluator = paymentRefundEvaluator;
        _currentPaymentOrderStateResolver = currentPaymentOrderStateResolver;
        _customerOperationalEvaluator = customerOperationalEvaluator;
    }

    // Compatibility for focused tests from the first item-slice rollout.
    internal HybridEdgePosCommandKernelEvidenceEvaluatorV2(
        HybridEdgePosOrderItemAddKernelEvidenceEvaluatorV2 itemAddEvaluator,
        HybridEdgePosOrderItemCancelKernelEvidenceEvaluatorV2 itemCancelEvaluator,
        HybridEdgePosPaymentManualKernelEvidenceEvaluatorV2 paymentManualEvaluator,
        HybridEdgePosPaymentCashKernelEvidenceEvaluatorV2 paymentCashEvaluator)
        : this(
            new(null!), itemAddEvaluator, itemCancelEvaluator,
            new HybridEdgePosOrderItemQuantityKernelEvidenceEvaluatorV2(default!, null!, null!),
            new HybridEdgePosOrderItemNoteKernelEvidenceEvaluatorV2(default!),
            default, paymentManualEvaluator, paymentCashEvaluator)
    {
    }

    /// <summary>
    /// Returns a current-state evaluation for only four command types, and only when the matching
    /// evaluator exists. Because this is an expression-bodied, non-async method, an unmatched type
    /// or missing evaluator throws InvalidOperationException to the caller directly instead of
    /// returning a faulted ValueTask. No null or cancellation checks run here; all arguments go to
    /// the evaluator unchanged.
    /// </summary>
    internal ValueTask<HybridEdgeCurrentCommandEvaluation> EvaluateCurrentAsync(SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        CancellationToken cancellationToken)
        => command.CommandType switch
        {
            "cash-movement.created" when _cashMovementEvaluator is not null
                => _cashMovementEvaluator.EvaluateCurrentAsync(
                    connection, transaction, command, generations, lease, cancellationToken),
            "kitchen.item-workflow" when _kitchenItemWorkflowEvaluator is not null
                => _kitchenItemWorkflowEvaluator.EvaluateCurrentAsync(
                    connection, transaction, command, generations, lease, cancellationToken),
            "delivery.lifecycle" when _deliveryLifecycleEvaluator is not null
                => _deliveryLifecycleEvaluator.EvaluateCurrentAsync(
                    connection, transaction, command, generations, lease, cancellationToken),
            "inventory.stock-mutation" when _inventoryStockMutationEvaluator is not null
                => _inventoryStockMutationEvaluator.EvaluateCurrentAsync(
                    connection, transaction, command, generations, lease, cancellationToken),
            _ => throw new InvalidOperationException(
                "The current command evaluator is unavailable.")
        };

    /// <summary>
    /// Gives the stock-mutation evaluator a chance to rewrite the command against current state
    /// inside the given transaction, before the command is evaluated further.
    /// </summary>
    internal Task<HybridEdgeTypedPosCommandV2> BindCurrentStockCommandAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        CancellationToken cancellationToken)
    {
        // Any other type, or a stock mutation with no evaluator, comes back as the same instance
        // in a completed task. For example, an "order.item-added" command is returned untouched.
        return command.CommandType == "inventory.stock-mutation"
            && _inventoryStockMutationEvaluator is not null
            ? _inventoryStockMutationEvaluator.BindCurrentCommandAsync(
                connection, transaction, command, generations, cancellationToken)
            : Task.FromResult(command);
    }

    /// <summary>
    /// Evaluates without a connection. Null arguments and a cancelled token throw synchronously
    /// before any dispatch. A missing optional evaluator or an unknown type instead comes back as a
    /// ValueTask faulted with InvalidDataException, so a caller only sees it on await. The
    /// transactional overload ends here for every type it does not claim itself.
    /// </summary>
    public ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        // These checks run before the switch, so a null argument never reaches an evaluator or a
        // static strategy.
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        // Cancellation is checked once, at entry. After that the token is only passed to
        // evaluators; the three static strategies and the receipt-print evaluator's synchronous
        // work do not observe it here.
        cancellationToken.ThrowIfCancellationRequested();
        // Matches the exact type string; each string appears in one arm. Low-stock
        // acknowledgement, sold-out and purchase-order lifecycle evidence is recomputed by static
        // strategies, and the purchase-order one receives no lease. Receipt print builds a new
        // evaluator per call. Both "payment.reversed" and "payment.refunded" test the refund
        // evaluator, but reversal goes through EvaluateReversalAsync. Item move and item fire
        // always fault here, because they are evaluated only in the transactional overload.
        return command.CommandType switch
        {
            "low-stock.acknowledgement" => ValueTask.FromResult(
                HybridEdgePosLowStockAcknowledgementAdmissionStrategyV2
                    .RecomputeJournalEvidence(command, exactGenerations, offlineLeaseBinding)),
            "catalog.product-sold-out-set" => ValueTask.FromResult(
                HybridEdgePosProductSoldOutAdmissionStrategyV2.RecomputeJournalEvidence(
                    command, exactGenerations, offlineLeaseBinding)),
            "purchase-order.lifecycle" => ValueTask.FromResult(
                HybridEdgePosPurchaseOrderLifecycleAdmissionStrategyV2
                    .RecomputeJournalEvidence(command, exactGenerations)),
            "order.created" => _orderCreateEvaluator.EvaluateAsync(
                command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "customer.created" => _customerCreateEvaluator is null
                ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                    new InvalidDataException("No shared-kernel evaluator is registered for the V2 customer-create command."))
                : _customerCreateEvaluator.EvaluateAsync(
                    command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "customer.balance-adjusted" or
            "customer.balance-transferred" or
            "customer.updated" or
            "order.customer-bound" or
            "order.customer-rebound" or
            "order.customer-account-transferred" or
            "order.customer-account-transfer-reversed" =>
                _customerOperationalEvaluator is null
                    ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                        new InvalidDataException("No customer operational evaluator is registered for the V2 command."))
                    : _customerOperationalEvaluator.EvaluateAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        cancellationToken),
            "order.item-added" => _itemAddEvaluator.EvaluateAsync(
                command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "order.item-cancelled" => _itemCancelEvaluator.EvaluateAsync(
                command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "order.item-quantity-updated" => _itemQuantityEvaluator.EvaluateAsync(
                command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "order.item-options-replaced" => _orderItemOptionsEvaluator is null
                ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                    new InvalidDataException(
                        "No shared-kernel evaluator is registered for the V2 order item-options command."))
                : _orderItemOptionsEvaluator.EvaluateAsync(
                    command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "order.menu-amended" => _orderMenuAmendEvaluator is null
                ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                    new InvalidDataException(
                        "No shared-kernel evaluator is registered for the V2 menu change command."))
                : _orderMenuAmendEvaluator.EvaluateAsync(
                    command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "order.item-complimentary" => _orderItemComplimentaryEvaluator is null
                ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                    new InvalidDataException(
                        "No shared-kernel evaluator is registered for the V2 ikram command."))
                : _orderItemComplimentaryEvaluator.EvaluateAsync(
                    command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "order.item-note-updated" => _itemNoteEvaluator.EvaluateAsync(
                command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "order.note-updated" => _orderNoteEvaluator.EvaluateAsync(
                command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "receipt.print-requested" => new HybridEdgePosReceiptPrintKernelEvidenceEvaluatorV2()
                .EvaluateAsync(
                    command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "order.discount-applied" or "order.discount-reversed" =>
                _discountEvaluator is null
                    ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                        new InvalidDataException("No shared-kernel evaluator is registered for the V2 discount command."))
                    : _discountEvaluator.EvaluateAsync(
                        command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "order.campaign-applied" or "order.campaign-reversed" =>
                _orderCampaignEvaluator is null
                    ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                        new InvalidDataException("No shared-kernel evaluator is registered for the V2 campaign command."))
                    : _orderCampaignEvaluator.EvaluateAsync(
                        command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "payment.manual-created" => _paymentManualEvaluator.EvaluateAsync(
                command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "payment.cash-created" => _paymentCashEvaluator.EvaluateAsync(
                command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "cash-shift.lifecycle" => _cashShiftLifecycleEvaluator is null
                ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                    new InvalidDataException("No shared-kernel evaluator is registered for the V2 cash-shift lifecycle command."))
                : _cashShiftLifecycleEvaluator.EvaluateAsync(
                    command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "cash-movement.created" => _cashMovementEvaluator is null
                ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                    new InvalidDataException("No shared-kernel evaluator is registered for the V2 cash-movement command."))
                : _cashMovementEvaluator.EvaluateAsync(
                    command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "delivery.lifecycle" => _deliveryLifecycleEvaluator is null
                ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                    new InvalidDataException("No shared-kernel evaluator is registered for the V2 delivery lifecycle command."))
                : _deliveryLifecycleEvaluator.EvaluateAsync(
                    command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "kitchen.item-workflow" => _kitchenItemWorkflowEvaluator is null
                ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                    new InvalidDataException("No shared-kernel evaluator is registered for the V2 kitchen item-workflow command."))
                : _kitchenItemWorkflowEvaluator.EvaluateAsync(
                    command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "inventory.stock-mutation" => _inventoryStockMutationEvaluator is null
                ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                    new InvalidDataException("No shared-kernel evaluator is registered for the V2 inventory stock-mutation command."))
                : _inventoryStockMutationEvaluator.EvaluateAsync(
                    command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "inventory.order-stock-lifecycle" => _inventoryOrderLifecycleEvaluator is null
                ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                    new InvalidDataException("No shared-kernel evaluator is registered for the V2 inventory order-lifecycle command."))
                : _inventoryOrderLifecycleEvaluator.EvaluateAsync(
                    command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "order.refunded" => _orderRefundEvaluator is null
                ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                    new InvalidDataException("No shared-kernel evaluator is registered for the V2 order-refund command."))
                : _orderRefundEvaluator.EvaluateAsync(
                    command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "payment.refunded" => _paymentRefundEvaluator is null
                ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                    new InvalidDataException("No shared-kernel evaluator is registered for the payment-refund command."))
                : _paymentRefundEvaluator.EvaluateAsync(
                    command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "payment.reversed" => _paymentRefundEvaluator is null
                ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                    new InvalidDataException("No shared-kernel evaluator is registered for the payment-reversal command."))
                : EvaluateReversalAsync(
                    command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "table.operational-state-changed" => _tableOperationalStateEvaluator is null
                ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                    new InvalidDataException("No shared-kernel evaluator is registered for the V2 table-state command."))
                : _tableOperationalStateEvaluator.EvaluateAsync(
                    command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "order.item-status-changed" or "payment.change-confirmed" or
            "order.status-changed" or "order.completed" or
            "order.operations-finalized" =>
                _orderOperationalStateEvaluator is null
                    ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                        new InvalidDataException("No shared-kernel evaluator is registered for the order operational-state command."))
                    : _orderOperationalStateEvaluator.EvaluateAsync(
                        command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "order.guest-count-set" => _orderGuestCountEvaluator is null
                ? ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                    new InvalidDataException("No shared-kernel evaluator is registered for the V2 guest count command."))
                : _orderGuestCountEvaluator.EvaluateAsync(
                    command, exactGenerations, offlineLeaseBinding, cancellationToken),
            "order.items-moved" => ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                new InvalidDataException(
                    "The item move is evaluated in its journal transaction only.")),
            "order.items-fired" => ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                new InvalidDataException(
                    "The item fire is evaluated in its journal transaction only.")),
            _ => ValueTask.FromException<HybridEdgeCommandKernelEvidenceV2>(
                new InvalidDataException("No shared-kernel evaluator is registered for the V2 command.")),
        };
    }

    /// <summary>
    /// Re-validates a command already in the journal. The stored descriptor must be the registry's
    /// own instance for the command's type, contract version and engine version. After that, only
    /// cash-shift lifecycle commands are recomputed; every other type returns the caller's expected
    /// evidence as the result.
    /// </summary>
    internal ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateExistingAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 expectedEvidence,
        CancellationToken cancellationToken)
    {
        // Expected evidence is null-checked too, because it is the returned value for every type
        // other than cash-shift lifecycle.
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        ArgumentNullException.ThrowIfNull(expectedEvidence);
        cancellationToken.ThrowIfCancellationRequested();
        // ReferenceEquals makes this an identity check, not a value comparison. A descriptor that
        // was deserialized or copied, even with equal contents, fails and throws
        // InvalidDataException.
        if (!ReferenceEquals(command.Descriptor, HybridEdgePosCommandRegistryV2.Require(command.CommandType,
                command.CommandContractVersion, command.EngineVersion)))
            throw new InvalidDataException("The stored command descriptor is invalid.");
        // Cash-shift lifecycle commands are evaluated afresh with isExisting set to true. For
        // example, a stored "order.refunded" command with a valid descriptor returns
        // expectedEvidence unchanged, and no evaluator runs.
        return command.CommandType == "cash-shift.lifecycle"
            && _cashShiftLifecycleEvaluator is not null
            ? _cashShiftLifecycleEvaluator.EvaluateEvidenceAsync(
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken,
                isExisting: true)
            : ValueTask.FromResult(expectedEvidence);
    }

    /// <summary>
    /// Transaction-bound variant of the existing-evidence check. It recomputes cash-shift lifecycle
    /// commands using the connection, and delegates every other type to the overload above, which
    /// performs the descriptor check.
    /// </summary>
    internal ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateExistingAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 expectedEvidence,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // Requires the transaction to belong to this exact connection object. A transaction opened
        // on another connection is rejected before any evaluator sees the pair.
        if (!ReferenceEquals(transaction.Connection, connection))
            throw new InvalidDataException("The stored command transaction is invalid.");
        // The cash-shift call passes the connection and transaction after the token, with
        // isExisting true. Otherwise the connection is dropped and the plain existing-evidence
        // overload decides.
        return command.CommandType == "cash-shift.lifecycle"
            && _cashShiftLifecycleEvaluator is not null
            ? _cashShiftLifecycleEvaluator.EvaluateEvidenceAsync(
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken,
                connection,
                transaction,
                isExisting: true)
            : EvaluateExistingAsync(command, exactGenerations, offlineLeaseBinding,
                expectedEvidence, cancellationToken);
    }

    /// <summary>
    /// Transaction-bound evaluation. Because the method is async, every exception here, the
    /// argument checks included, surfaces through the returned ValueTask. Checks run top to bottom
    /// and the first match wins. A type whose optional evaluator is null skips its check and
    /// continues to later ones. Any type not claimed by a check goes to the plain overload, except
    /// payment refund and reversal, which are handled at the end with the connection.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        // Like the plain overload, this checks cancellation once, at entry; later steps only
        // forward the token.
        cancellationToken.ThrowIfCancellationRequested();
        // Discount commands use the transactional discount evaluation when available. With no
        // discount evaluator they continue down the chain, and if nothing later claims them they
        // reach the plain switch's missing-evaluator fault.
        if (command.CommandType is "order.discount-applied" or "order.discount-reversed"
            && _discountEvaluator is not null)
        {
            return await _discountEvaluator.EvaluateAsync(
                connection, transaction, command, exactGenerations,
                offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        }
        if (command.CommandType == "table.operational-state-changed"
            && _tableOperationalStateEvaluator is not null)
        {
            return await _tableOperationalStateEvaluator.EvaluateAsync(
                    connection, transaction, command, exactGenerations,
                    offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        }
        // The cash-shift evaluator's EvaluateEvidenceAsync takes the connection and transaction
        // after the token, unlike most evaluators here, which take them first.
        if (command.CommandType == "cash-shift.lifecycle"
            && _cashShiftLifecycleEvaluator is not null)
        {
            return await _cashShiftLifecycleEvaluator.EvaluateEvidenceAsync(
                    command, exactGenerations, offlineLeaseBinding,
                    cancellationToken, connection, transaction).ConfigureAwait(false);
        }
        // Stock mutations use EvaluateInTransactionAsync, a different entry point from the one the
        // plain switch calls for the same type.
        if (command.CommandType == "inventory.stock-mutation"
            && _inventoryStockMutationEvaluator is not null)
        {
            return await _inventoryStockMutationEvaluator.EvaluateInTransactionAsync(
                    connection, transaction, command, exactGenerations,
                    offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        }
        if (command.CommandType == "cash-movement.created"
            && _cashMovementEvaluator is not null)
        {
            return await _cashMovementEvaluator.EvaluateEvidenceAsync(
                    command, exactGenerations, offlineLeaseBinding,
                    cancellationToken, connection, transaction).ConfigureAwait(false);
        }
        // These four types have no path without a connection. A null table-transfer evaluator
        // throws here rather than falling through. The lease binding is not passed to this
        // evaluator.
        if (command.CommandType is "order.table-move-requested"
            or "order.table-merge-requested"
            or "order.items-moved"
            or "order.items-fired")
        {
            return _tableTransferEvaluator is null
                ? throw new InvalidDataException("The table transfer evaluator is unavailable.")
                : await _tableTransferEvaluator.EvaluateAsync(
                    connection, transaction, command, exactGenerations, cancellationToken)
                    .ConfigureAwait(false);
        }
        // The purchase-document evaluator returns a wider result; only its Evidence is returned. A
        // null evaluator throws instead of falling through to the plain switch, which has no arm
        // for this type.
        if (command.CommandType == "purchase-document.post")
        {
            if (_purchaseDocumentEvaluator is null)
                throw new InvalidDataException(
                    "Purchase document evaluator is missing.");
            return (await _purchaseDocumentEvaluator.EvaluateAsync(
                connection, transaction, command, exactGenerations,
                offlineLeaseBinding, cancellationToken)).Evidence;
        }
        // Payment creation is evaluated against the order state read inside this transaction. The
        // resolver is therefore mandatory here even though the payment evaluators themselves were
        // required at construction.
        if (command.CommandType is "payment.manual-created" or "payment.cash-created")
        {
            if (_currentPaymentOrderStateResolver is null)
                throw new InvalidDataException(
                    "The transaction-bound current payment-order resolver is unavailable.");
            // The resolved row is read with the caller's connection and transaction and then
            // passed to the exact evaluation. This makes the evidence reflect the same state the
            // journal transaction sees.
            var row = await _currentPaymentOrderStateResolver.ResolveAsync(
                    connection, transaction, command, exactGenerations, cancellationToken)
                .ConfigureAwait(false);
            // Cash payments receive the connection and transaction in addition to the row; manual
            // payments receive only the row. The type test decides which of the two evaluators
            // runs.
            var evaluation = command.CommandType == "payment.cash-created"
                ? await _paymentCashEvaluator.EvaluateExactAsync(
                    connection, transaction, command, exactGenerations, offlineLeaseBinding,
                    cancellationToken, row).ConfigureAwait(false)
                : await _paymentManualEvaluator.EvaluateExactAsync(
                    command, exactGenerations, offlineLeaseBinding, cancellationToken, row)
                    .ConfigureAwait(false);
            // A null KernelEvidence means the shared kernel did not accept the payment. This is
            // turned into InvalidDataException instead of returning null.
            return evaluation.KernelEvidence ?? throw new InvalidDataException(
                "The current payment-order shared kernel rejected the command.");
        }
        // Refunds are evaluated exactly inside the transaction, and the disposition is inspected
        // before the evidence is released.
        if (command.CommandType == "order.refunded")
        {
            if (_orderRefundEvaluator is null)
                throw new InvalidDataException(
                    "No shared-kernel evaluator is registered for the V2 order-refund command.");
            var evaluation = await _orderRefundEvaluator.EvaluateExactAsync(
                connection, transaction, command, exactGenerations,
                offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
            // Any disposition other than Accepted throws, so rejected refunds never produce
            // evidence.
            if (evaluation.Runtime.KernelResult.Disposition != PosOrderRefundOperationalDisposition.Accepted)
                throw new InvalidDataException(
                    "The current order-refund shared kernel rejected the command.");
            return evaluation.Evidence;
        }
        // Item note, item add and order note are required evaluators, so these branches call the
        // transactional overloads without null checks.
        if (command.CommandType == "order.item-note-updated")
            return await _itemNoteEvaluator.EvaluateAsync(
                    connection, transaction, command, exactGenerations,
                    offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        if (command.CommandType == "order.item-added")
            return await _itemAddEvaluator.EvaluateAsync(
                    connection, transaction, command, exactGenerations,
                    offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        if (command.CommandType == "order.note-updated")
            return await _orderNoteEvaluator.EvaluateAsync(
                    connection, transaction, command, exactGenerations,
                    offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        // The optional single-order evaluators below throw as soon as their type matches and the
        // evaluator is missing. Unlike the early checks, they do not fall through to the plain
        // overload.
        if (command.CommandType == "order.item-options-replaced")
            return _orderItemOptionsEvaluator is null
                ? throw new InvalidDataException(
                    "The item-options evaluator is unavailable.")
                : await _orderItemOptionsEvaluator.EvaluateAsync(
                        connection, transaction, command, exactGenerations,
                        offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        if (command.CommandType == "order.guest-count-set")
            return _orderGuestCountEvaluator is null
                ? throw new InvalidDataException(
                    "The guest count evaluator is unavailable.")
                : await _orderGuestCountEvaluator.EvaluateAsync(
                        connection, transaction, command, exactGenerations,
                        offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        if (command.CommandType == "order.item-complimentary")
            return _orderItemComplimentaryEvaluator is null
                ? throw new InvalidDataException(
                    "The ikram evaluator is unavailable.")
                : await _orderItemComplimentaryEvaluator.EvaluateAsync(
                        connection, transaction, command, exactGenerations,
                        offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        if (command.CommandType == "order.menu-amended")
            return _orderMenuAmendEvaluator is null
                ? throw new InvalidDataException(
                    "The menu change evaluator is unavailable.")
                : await _orderMenuAmendEvaluator.EvaluateAsync(
                        connection, transaction, command, exactGenerations,
                        offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        // Whatever this type test accepts, and the checks above did not already claim, goes to the
        // operational-state evaluator with the connection, or throws when that evaluator is
        // absent.
        if (HybridEdgePosOrderOperationalStateCommandV1.IsCommandType(command.CommandType))
            return _orderOperationalStateEvaluator is null
                ? throw new InvalidDataException(
                    "The order-state evaluator is unavailable.")
                : await _orderOperationalStateEvaluator.EvaluateAsync(
                        connection, transaction, command, exactGenerations,
                        offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        // Item cancel and item quantity are required evaluators, so they always get the
        // transactional call once reached.
        if (command.CommandType == "order.item-cancelled")
            return await _itemCancelEvaluator.EvaluateAsync(
                connection, transaction, command, exactGenerations,
                offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        if (command.CommandType == "order.item-quantity-updated")
            return await _itemQuantityEvaluator.EvaluateAsync(
                connection, transaction, command, exactGenerations,
                offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        // Campaign apply and reverse share one evaluator, mirroring the paired arm in the plain
        // switch. A missing evaluator throws here instead of falling through.
        if (command.CommandType is "order.campaign-applied" or "order.campaign-reversed")
        {
            if (_orderCampaignEvaluator is null)
                throw new InvalidDataException(
                    "No shared-kernel evaluator is registered for the V2 campaign command.");
            return await _orderCampaignEvaluator.EvaluateAsync(
                connection, transaction, command, exactGenerations,
                offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        }
        // Kitchen item workflow uses the transactional EvaluateAsync. EvaluateCurrentAsync handles
        // the same type through a separate entry point.
        if (command.CommandType == "kitchen.item-workflow")
        {
            if (_kitchenItemWorkflowEvaluator is null)
                throw new InvalidDataException(
                    "No shared-kernel evaluator is registered for the V2 kitchen item-workflow command.");
            return await _kitchenItemWorkflowEvaluator.EvaluateAsync(
                connection, transaction, command, exactGenerations,
                offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        }
        // The same seven customer-related types as the plain switch, in a different order. Only
        // membership matters.
        if (command.CommandType is "customer.updated" or "customer.balance-adjusted" or
            "customer.balance-transferred" or "order.customer-bound" or
            "order.customer-rebound" or "order.customer-account-transferred" or
            "order.customer-account-transfer-reversed")
        {
            if (_customerOperationalEvaluator is null)
                throw new InvalidDataException(
                    "No customer operational evaluator is registered for the V2 command.");
            return await _customerOperationalEvaluator.EvaluateAsync(
                    connection, transaction, command, exactGenerations,
                    offlineLeaseBinding, cancellationToken)
                .ConfigureAwait(false);
        }
        // Delivery lifecycle commands throw here if the evaluator is absent, so they never reach
        // the plain switch's delivery arm from this overload.
        if (command.CommandType == "delivery.lifecycle")
        {
            if (_deliveryLifecycleEvaluator is null)
                throw new InvalidDataException(
                    "No shared-kernel evaluator is registered for the V2 delivery lifecycle command.");
            return await _deliveryLifecycleEvaluator.EvaluateAsync(
                connection, transaction, command, exactGenerations,
                offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        }
        // Every type not claimed above, other than payment refund and reversal, is evaluated
        // without the connection by the plain overload. For example, a low-stock acknowledgement
        // reaches its static strategy this way, unless an earlier type test already claimed it.
        if (command.CommandType is not ("payment.refunded" or "payment.reversed"))
            return await EvaluateAsync(
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    cancellationToken)
                .ConfigureAwait(false);
        // Both remaining types need the refund evaluator. Its absence throws here instead of
        // deferring to the plain switch.
        if (_paymentRefundEvaluator is null)
            throw new InvalidDataException(
                "No shared-kernel evaluator is registered for the payment-refund command.");
        // Reversals use EvaluateReversalExactAsync with the connection and transaction. Only the
        // Evidence of the returned result is kept.
        if (command.CommandType == "payment.reversed")
        {
            return (await _paymentRefundEvaluator.EvaluateReversalExactAsync(
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false)).Evidence;
        }
        // Only "payment.refunded" can reach this point. It is evaluated exactly inside the
        // transaction, and the Evidence of the result is returned.
        return (await _paymentRefundEvaluator.EvaluateExactAsync(
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false)).Evidence;
    }

    /// <summary>
    /// Plain-path reversal evaluation without a connection. The null-forgiving operator relies on
    /// the plain switch's "payment.reversed" arm, its only caller, having checked the refund
    /// evaluator for null first.
    /// </summary>
    private async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateReversalAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
        => (await _paymentRefundEvaluator!.EvaluateReversalExactAsync(
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken)
            .ConfigureAwait(false)).Evidence;
}

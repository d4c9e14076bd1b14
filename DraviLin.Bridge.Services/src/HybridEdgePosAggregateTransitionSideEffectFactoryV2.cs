/*
 * Chooses the side effect for a verified POS command by asking a fixed chain of per-domain
 * factories in turn and returning the first non-null result, so at most one factory's result is
 * used for a command. The unpacked CreateAsync overload builds a context and calls the context
 * overload. That overload runs without a database transaction, while the connection overload
 * passes a caller's SQLite connection and transaction to the factories that have a transactional
 * form. Only the item-cancel and payment factories are required, and any other factory left out is
 * skipped. When several factories could handle a command, its position in the chain decides which
 * one wins.
 */
namespace DraviLin.Bridge.Services;

using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

/// <summary>
/// Optional factories default to null so a host can compose only the domains it supplies. A null
/// factory makes its step yield null, and the chain moves on to the next step.
/// </summary>
internal sealed class HybridEdgePosAggregateTransitionSideEffectFactoryV2(
    HybridEdgePosOrderItemCancelAggregateTransitionVerifiedSideEffectFactoryV2 itemCancelFactory,
    HybridEdgePosPaymentAggregateTransitionVerifiedSideEffectFactoryV2 paymentFactory,
    HybridEdgePosCashShiftLifecycleVerifiedSideEffectFactoryV2? cashShiftFactory = null,
    HybridEdgePosDeliveryLifecycleVerifiedSideEffectFactoryV2? deliveryFactory = null,
    HybridEdgePosKitchenItemWorkflowVerifiedSideEffectFactoryV2? kitchenItemWorkflowFactory = null,
    HybridEdgePosInventoryStockMutationVerifiedSideEffectFactoryV2? inventoryFactory = null,
    HybridEdgePosOrderCampaignVerifiedSideEffectFactoryV2? orderCampaignFactory = null,
    HybridEdgePosInventoryOrderLifecycleVerifiedSideEffectFactoryV2? inventoryOrderLifecycleFactory = null,
    HybridEdgePosOrderRefundVerifiedSideEffectFactoryV2? orderRefundFactory = null,
    HybridEdgePosOrderItemOptionsVerifiedSideEffectFactoryV2? orderItemOptionsFactory = null,
    HybridEdgePosCashMovementVerifiedSideEffectFactoryV2? cashMovementFactory = null,
    HybridEdgePosOrderItemInventoryLifecycleVerifiedSideEffectFactoryV2?
        orderItemInventoryFactory = null,
    HybridEdgePosOrderItemNoteVerifiedSideEffectFactoryV2? orderItemNoteFactory = null,
    HybridEdgePosOrderOperationalStateVerifiedSideEffectFactoryV2?
        orderOperationalStateFactory = null,
    HybridEdgePosPaymentRefundVerifiedSideEffectFactory? paymentRefundFactory = null,
    HybridEdgePosOrderMenuAmendVerifiedSideEffectFactoryV2? orderMenuAmendFactory = null,
    HybridEdgePosOrderItemComplimentaryVerifiedSideEffectFactoryV2?
        orderItemComplimentaryFactory = null,
    HybridEdgePosOrderGuestCountVerifiedSideEffectFactoryV2?
        orderGuestCountFactory = null)
    : IHybridEdgeCommandJournalV2VerifiedSideEffectFactory,
        IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
{
    // Required: a null value throws ArgumentNullException at construction. CreateCoreAsync calls
    // this factory for every command that passes the connection/transaction check.
    private readonly HybridEdgePosOrderItemCancelAggregateTransitionVerifiedSideEffectFactoryV2 _itemCancelFactory =
        itemCancelFactory ?? throw new ArgumentNullException(nameof(itemCancelFactory));
    // Required as well, and not null-checked again in CreateCoreAsync: it is called whenever the
    // four steps before it all yield null.
    private readonly HybridEdgePosPaymentAggregateTransitionVerifiedSideEffectFactoryV2 _paymentFactory =
        paymentFactory ?? throw new ArgumentNullException(nameof(paymentFactory));
    // The optional fields keep whatever was passed, including null. Each step checks its field
    // before calling, so a missing factory never throws and only produces null.
    private readonly HybridEdgePosCashShiftLifecycleVerifiedSideEffectFactoryV2? _cashShiftFactory =
        cashShiftFactory;
    private readonly HybridEdgePosDeliveryLifecycleVerifiedSideEffectFactoryV2? _deliveryFactory =
        deliveryFactory;
    private readonly HybridEdgePosKitchenItemWorkflowVerifiedSideEffectFactoryV2?
        _kitchenItemWorkflowFactory = kitchenItemWorkflowFactory;
    private readonly HybridEdgePosInventoryStockMutationVerifiedSideEffectFactoryV2?
        _inventoryFactory = inventoryFactory;
    private readonly HybridEdgePosOrderCampaignVerifiedSideEffectFactoryV2?
        _orderCampaignFactory = orderCampaignFactory;
    private readonly HybridEdgePosInventoryOrderLifecycleVerifiedSideEffectFactoryV2?
        _inventoryOrderLifecycleFactory = inventoryOrderLifecycleFactory;
    private readonly HybridEdgePosOrderRefundVerifiedSideEffectFactoryV2? _orderRefundFactory =
        orderRefundFactory;
    private readonly HybridEdgePosOrderItemOptionsVerifiedSideEffectFactoryV2?
        _orderItemOptionsFactory = orderItemOptionsFactory;
    private readonly HybridEdgePosCashMovementVerifiedSideEffectFactoryV2?
        _cashMovementFactory = cashMovementFactory;
    private readonly HybridEdgePosOrderItemInventoryLifecycleVerifiedSideEffectFactoryV2?
        _orderItemInventoryFactory = orderItemInventoryFactory;
    private readonly HybridEdgePosOrderItemNoteVerifiedSideEffectFactoryV2?
        _orderItemNoteFactory = orderItemNoteFactory;
    private readonly HybridEdgePosOrderOperationalStateVerifiedSideEffectFactoryV2?
        _orderOperationalStateFactory = orderOperationalStateFactory;
    private readonly HybridEdgePosPaymentRefundVerifiedSideEffectFactory? _paymentRefundFactory =
        paymentRefundFactory;
    private readonly HybridEdgePosOrderMenuAmendVerifiedSideEffectFactoryV2?
        _orderMenuAmendFactory = orderMenuAmendFactory;
    private readonly HybridEdgePosOrderItemComplimentaryVerifiedSideEffectFactoryV2?
        _orderItemComplimentaryFactory = orderItemComplimentaryFactory;
    private readonly HybridEdgePosOrderGuestCountVerifiedSideEffectFactoryV2?
        _orderGuestCountFactory = orderGuestCountFactory;

    // Unpacked entry point. It wraps the four values in a context with no print,
    // full-offline-shift print or register-open authority and with IsExisting set to true. It then
    // takes the non-transactional path through the context overload.
    public async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect>
        CreateAsync(
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
            CancellationToken cancellationToken)
    {
        return await CreateAsync(
            new HybridEdgeCommandJournalV2VerifiedSideEffectContext(
                command,
                exactGenerations,
                offlineLeaseBinding,
                kernelEvidence,
                PrintAuthority: null,
                FullOfflineShiftPrintAuthority: null,
                RegisterOpenAuthority: null,
                IsExisting: true),
            cancellationToken).ConfigureAwait(false);
    }

    // Runs the whole chain with no connection or transaction, so each factory is called through
    // its non-transactional form.
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateAsync(
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken) =>
        CreateCoreAsync(
            context,
            connection: null,
            transaction: null,
            cancellationToken);

    // Runs the chain inside the caller's transaction, and both arguments must be non-null or
    // CreateCoreAsync throws. Factories with a connection overload receive them; the inventory
    // order lifecycle and item options steps are called without them.
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken) =>
        CreateCoreAsync(context, connection, transaction, cancellationToken);

    // Walks the factory chain in a fixed order. A null result means that factory produced no
    // effect for this command, and the next one is tried. If no step produces a result, the
    // outcome is whatever the stock factory returns, or null when no stock factory was supplied.
    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect>
        CreateCoreAsync(
            HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
            SqliteConnection? connection,
            SqliteTransaction? transaction,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A connection without a transaction, or a transaction without a connection, is rejected
        // with InvalidDataException before any factory runs.
        if ((connection is null) != (transaction is null))
            throw new InvalidDataException(
                "The aggregate side-effect transaction is invalid.");
        // Unpacked once because several factories only have an overload taking these four values
        // instead of the context.
        var command = context.Command;
        var exactGenerations = context.ExactGenerations;
        var offlineLeaseBinding = context.OfflineLeaseBinding;
        var kernelEvidence = context.KernelEvidence;

        // First step: the item-cancel factory is always called. It uses the connection overload
        // when a transaction is present and the context overload otherwise.
        var itemCancel = connection is not null && transaction is not null
            ? await _itemCancelFactory.CreateAsync(
                    connection,
                    transaction,
                    context,
                    cancellationToken)
                .ConfigureAwait(false)
        : await _itemCancelFactory.CreateAsync(context, cancellationToken)
            .ConfigureAwait(false);
        // Each step in this first group runs only if every earlier step in the group returned null
        // and its own factory exists. For example, when item-cancel returns null and no order-item
        // inventory factory was supplied, orderItemInventory is null and the note factory is tried
        // next.
        var orderItemInventory = itemCancel is null
            && _orderItemInventoryFactory is not null
                ? connection is not null && transaction is not null
                    ? await _orderItemInventoryFactory.CreateAsync(
                            connection,
                            transaction,
                            context,
                            cancellationToken)
                        .ConfigureAwait(false)
                    : await _orderItemInventoryFactory.CreateAsync(
                            context,
                            cancellationToken)
                        .ConfigureAwait(false)
                : null;
        var orderItemNote = itemCancel is null
            && orderItemInventory is null
            && _orderItemNoteFactory is not null
                ? connection is not null && transaction is not null
                    ? await _orderItemNoteFactory.CreateAsync(
                            connection,
                            transaction,
                            context,
                            cancellationToken)
                        .ConfigureAwait(false)
                    : await _orderItemNoteFactory.CreateAsync(
                            context,
                            cancellationToken)
                        .ConfigureAwait(false)
                : null;
        // The campaign factory is asked only after item-cancel, order-item inventory and note have
        // all yielded null.
        var campaign = itemCancel is null
            && orderItemInventory is null
            && orderItemNote is null
            && _orderCampaignFactory is not null
                ? connection is not null && transaction is not null
                    ? await _orderCampaignFactory.CreateAsync(
                            connection,
                            transaction,
                            context,
                            cancellationToken)
                        .ConfigureAwait(false)
                    : await _orderCampaignFactory.CreateAsync(
                            context,
                            cancellationToken)
                        .ConfigureAwait(false)
                : null;
        // There is no factory null check here because the payment factory is required. It is
        // always called once the four results before it are null.
        var payment = itemCancel is null
            && orderItemInventory is null
            && orderItemNote is null
            && campaign is null
                ? connection is not null && transaction is not null
                    ? await _paymentFactory.CreateAsync(
                            connection,
                            transaction,
                            context,
                            cancellationToken)
                        .ConfigureAwait(false)
                    : await _paymentFactory.CreateAsync(
                            context,
                            cancellationToken)
                        .ConfigureAwait(false)
                : null;
        // Payment refund is tried only when payment also yields null. Without a transaction it
        // gets the unpacked values instead of the context, so IsExisting and the authorities are
        // not passed to it.
        var paymentRefund = itemCancel is null
            && orderItemInventory is null
            && orderItemNote is null
            && campaign is null
            && payment is null
            && _paymentRefundFactory is not null
                ? connection is not null && transaction is not null
                    ? await _paymentRefundFactory.CreateAsync(
                            connection,
                            transaction,
                            context,
                            cancellationToken)
                        .ConfigureAwait(false)
                    : await _paymentRefundFactory.CreateAsync(
                            command,
                            exactGenerations,
                            offlineLeaseBinding,
                            kernelEvidence,
                            cancellationToken)
                        .ConfigureAwait(false)
                : null;
        // Returns the first non-null result of the group in the order the results were computed.
        // The null-forgiving operator on paymentRefund holds because the condition guarantees at
        // least one of the six is non-null; if only paymentRefund is set, the coalesce chain
        // reaches it.
        if (itemCancel is not null
            || orderItemInventory is not null
            || orderItemNote is not null
            || campaign is not null
            || payment is not null
            || paymentRefund is not null)
            return itemCancel
                ?? orderItemInventory
                ?? orderItemNote
                ?? campaign
                ?? payment
                ?? paymentRefund!;
        // From here each step returns at once when it yields a result, so later factories are not
        // called at all. Cash shift uses CreateExactAsync, which receives the connection and
        // transaction directly even when both are null.
        var cashShift = _cashShiftFactory is null
            ? null
            : await _cashShiftFactory.CreateExactAsync(
                    context,
                    cancellationToken,
                    connection,
                    transaction)
                .ConfigureAwait(false);
        if (cashShift is not null)
            return cashShift;
        // Cash movement receives the unpacked values, the connection and transaction (possibly
        // null), and context.IsExisting. IsExisting is the only context field it gets beyond the
        // four values.
        var cashMovement = _cashMovementFactory is null
            ? null
            : await _cashMovementFactory.CreateExactAsync(
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    kernelEvidence,
                    cancellationToken,
                    connection,
                    transaction,
                    context.IsExisting)
                .ConfigureAwait(false);
        if (cashMovement is not null)
            return cashMovement;
        // Delivery follows the shape shared by the kitchen workflow, order refund, menu amend,
        // complimentary, guest count and operational state steps. It uses the context overload
        // inside a transaction and the unpacked overload otherwise.
        var delivery = _deliveryFactory is null
            ? null
            : connection is not null && transaction is not null
                ? await _deliveryFactory.CreateAsync(
                        connection,
                        transaction,
                        context,
                        cancellationToken)
                    .ConfigureAwait(false)
                : await _deliveryFactory.CreateAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        kernelEvidence,
                        cancellationToken)
                    .ConfigureAwait(false);
        if (delivery is not null)
            return delivery;
        var kitchenItemWorkflow = _kitchenItemWorkflowFactory is null
            ? null
            : connection is not null && transaction is not null
                ? await _kitchenItemWorkflowFactory.CreateAsync(
                        connection,
                        transaction,
                        context,
                        cancellationToken)
                    .ConfigureAwait(false)
                : await _kitchenItemWorkflowFactory.CreateAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        kernelEvidence,
                        cancellationToken)
                    .ConfigureAwait(false);
        if (kitchenItemWorkflow is not null)
            return kitchenItemWorkflow;
        // Inventory order lifecycle is called with the unpacked values in both cases, so it never
        // sees the caller's connection or transaction.
        var inventoryOrderLifecycle = _inventoryOrderLifecycleFactory is null
            ? null
            : await _inventoryOrderLifecycleFactory.CreateAsync(
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    kernelEvidence,
                    cancellationToken)
                .ConfigureAwait(false);
        if (inventoryOrderLifecycle is not null)
            return inventoryOrderLifecycle;

        var orderRefund = _orderRefundFactory is null
            ? null
            : connection is not null
                && transaction is not null
                ? await _orderRefundFactory.CreateAsync(
                        connection,
                        transaction,
                        context,
                        cancellationToken)
                    .ConfigureAwait(false)
                : await _orderRefundFactory.CreateAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        kernelEvidence,
                        cancellationToken)
                    .ConfigureAwait(false);
        if (orderRefund is not null)
            return orderRefund;

        // Item options is likewise always called through the unpacked overload, with or without a
        // transaction.
        var orderItemOptions = _orderItemOptionsFactory is null
            ? null
            : await _orderItemOptionsFactory.CreateAsync(
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    kernelEvidence,
                    cancellationToken)
                .ConfigureAwait(false);
        if (orderItemOptions is not null)
            return orderItemOptions;

        var orderMenuAmend = _orderMenuAmendFactory is null
            ? null
            : connection is not null
                && transaction is not null
                ? await _orderMenuAmendFactory.CreateAsync(
                        connection,
                        transaction,
                        context,
                        cancellationToken)
                    .ConfigureAwait(false)
                : await _orderMenuAmendFactory.CreateAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        kernelEvidence,
                        cancellationToken)
                    .ConfigureAwait(false);
        if (orderMenuAmend is not null)
            return orderMenuAmend;

        var orderItemComplimentary = _orderItemComplimentaryFactory is null
            ? null
            : connection is not null
                && transaction is not null
                ? await _orderItemComplimentaryFactory.CreateAsync(
                        connection,
                        transaction,
                        context,
                        cancellationToken)
                    .ConfigureAwait(false)
                : await _orderItemComplimentaryFactory.CreateAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        kernelEvidence,
                        cancellationToken)
                    .ConfigureAwait(false);
        if (orderItemComplimentary is not null)
            return orderItemComplimentary;

        var orderGuestCount = _orderGuestCountFactory is null
            ? null
            : connection is not null
                && transaction is not null
                ? await _orderGuestCountFactory.CreateAsync(
                        connection,
                        transaction,
                        context,
                        cancellationToken)
                    .ConfigureAwait(false)
                : await _orderGuestCountFactory.CreateAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        kernelEvidence,
                        cancellationToken)
                    .ConfigureAwait(false);
        if (orderGuestCount is not null)
            return orderGuestCount;

        // Operational state is the last step before the stock factory, so a command it claims
        // never reaches inventory stock mutation.
        var orderOperationalState = _orderOperationalStateFactory is null
            ? null
            : connection is not null
                && transaction is not null
                ? await _orderOperationalStateFactory.CreateAsync(
                        connection,
                        transaction,
                        context,
                        cancellationToken)
                    .ConfigureAwait(false)
                : await _orderOperationalStateFactory.CreateAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        kernelEvidence,
                        cancellationToken)
                    .ConfigureAwait(false);
        if (orderOperationalState is not null)
            return orderOperationalState;

        // When an outer transaction is supplied, the stock factory runs inside it.
        return _inventoryFactory is null
            ? null
            : connection is not null && transaction is not null
                ? await _inventoryFactory.CreateAsync(
                        connection,
                        transaction,
                        context,
                        cancellationToken)
                    .ConfigureAwait(false)
            : await _inventoryFactory.CreateAsync(
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    kernelEvidence,
                    cancellationToken)
                .ConfigureAwait(false);
    }
}

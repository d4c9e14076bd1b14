using System.Collections.Immutable;
using System.Data;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2 : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    internal const string ActiveCustomerAccountChargeMessage =
        "The exact order state has an active customer-account charge.";
    internal const string DeliveryCourierStageMessage =
        "The Paket order is with its courier; its customer cannot change.";
    internal const string DebtLimitExceededMessage =
        "The customer-account transfer exceeds the customer's debt limit.";
    internal const string AccountLedgerNotCoveredMessage =
        "The signed customer bundle does not carry this customer's account ledger.";
    internal const string LedgerReversalAlreadyReversedMessage =
        "The customer ledger movement is already reversed.";
    internal const string LedgerReversalNotReversibleMessage =
        "The customer ledger movement cannot be reversed.";
    internal const string LedgerReversalNotCoveredMessage =
        "The customer ledger movement is outside the signed copy and this Bridge's own movements.";

    private readonly LocalNodeDatabaseService _database;
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
    private readonly HybridEdgePosOrderDiscountOverlayStoreV2 _discountStore;
    private readonly HybridEdgeCustomerContactStore _localContacts;
    private readonly LocalNodeEdgeBundleCacheStore _cacheStore;
    private readonly HybridEdgeBundleVerifier _bundleVerifier;
    /// <summary>
    /// This store is optional. Without it, a composition failure is never retried from the durable
    /// current-order row.
    /// </summary>
    private readonly ILocalCurrentOrderStore? _localCurrentOrders;

    public HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2(
        LocalNodeDatabaseService database,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        HybridEdgePosOrderDiscountOverlayStoreV2 discountStore,
        HybridEdgeCustomerContactStore localContacts,
        LocalNodeEdgeBundleCacheStore cacheStore,
        HybridEdgeBundleVerifier bundleVerifier,
        ILocalCurrentOrderStore? localCurrentOrders = null)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(overlayStore);
        ArgumentNullException.ThrowIfNull(discountStore);
        ArgumentNullException.ThrowIfNull(localContacts);
        ArgumentNullException.ThrowIfNull(cacheStore);
        ArgumentNullException.ThrowIfNull(bundleVerifier);
        _database = database;
        _overlayStore = overlayStore;
        _discountStore = discountStore;
        _localContacts = localContacts;
        _cacheStore = cacheStore;
        _bundleVerifier = bundleVerifier;
        _localCurrentOrders = localCurrentOrders;
    }

    /// <summary>
    /// The public entry evaluates a new command. Existing journal entries go through
    /// EvaluateExistingAsync, which keeps a missing historical active-charge fact as unknown.
    /// </summary>
    public ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken) =>
        EvaluateCoreAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken,
            preserveHistoricalMissingActiveChargeFact: false);

    internal ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateExistingAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken) =>
        EvaluateCoreAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken,
            preserveHistoricalMissingActiveChargeFact: true);

    private async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateCoreAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken,
        bool preserveHistoricalMissingActiveChargeFact)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // Order-customer commands are routed to their own path. They need an order state
            // composed inside a transaction, not a customer overlay chain.
            if (IsOrderCustomerCommand(command.CommandType))
            {
                return await EvaluateOrderCustomerCommandAsync(
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    cancellationToken,
                    preserveHistoricalMissingActiveChargeFact).ConfigureAwait(false);
            }

            var localCustomerBases =
                await ResolveLocalCustomerBasesAsync(command, cancellationToken)
                    .ConfigureAwait(false);
            // A null plan means the command has no exact customer prefix, so the aggregate's
            // active chain is read instead.
            var customerPrefix = CreateCurrentCustomerPrefixPlan(
                command,
                exactGenerations,
                localCustomerBases);
            var entries = customerPrefix is null
                ? await _overlayStore
                    .ReadActiveChainAsync(
                        command.BusinessId,
                        command.NodeId,
                        command.AggregateType,
                        command.AggregateId,
                        cancellationToken)
                    .ConfigureAwait(false)
                : await _overlayStore
                    .ReadExactCurrentCustomerLocalPrefixAsync(
                        command.BusinessId,
                        command.NodeId,
                        customerPrefix.Primary.CustomerStableSyncId,
                        customerPrefix.Primary.ExpectedCustomerRevision,
                        customerPrefix.Primary.SignedCustomerRevision,
                        cancellationToken)
                    .ConfigureAwait(false);
            // A balance transfer needs two prefixes: the primary customer's and the plan's target
            // customer's. Without a target plan the command fails instead of checking only one
            // side.
            if (command.CommandType == "customer.balance-transferred")
            {
                var source = customerPrefix?.Target ??
                    throw new InvalidDataException(
                        "The customer transfer prefix is unavailable.");
                var targetEntries = await _overlayStore
                    .ReadExactCurrentCustomerLocalPrefixAsync(
                        command.BusinessId,
                        command.NodeId,
                        source.CustomerStableSyncId,
                        source.ExpectedCustomerRevision,
                        source.SignedCustomerRevision,
                        cancellationToken)
                    .ConfigureAwait(false);
                return EvaluateCustomerBalanceTransfer(
                    command,
                    exactGenerations,
                    entries,
                    targetEntries,
                    cancellationToken,
                    localCustomerBases);
            }
            return Evaluate(
                command,
                exactGenerations,
                entries,
                cancellationToken,
                localCustomerBases);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeCustomerOperationalNoOpException)
        {
            throw;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (IsFailClosed(exception))
        {
            throw new InvalidDataException(
                "The customer operational evidence could not be recomputed.",
                exception);
        }
    }

    /// <summary>
    /// These overloads run inside the caller's connection and transaction, so the evidence matches
    /// what that transaction will record.
    /// </summary>
    internal ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken) =>
        EvaluateCoreAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken,
            preserveHistoricalMissingActiveChargeFact: false);

    internal ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateExistingAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken) =>
        EvaluateCoreAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken,
            preserveHistoricalMissingActiveChargeFact: true);

    /// <summary>
    /// This mirrors the self-contained path step for step, with reads bound to the supplied
    /// transaction. A change to one path needs the same change in the other.
    /// </summary>
    private async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateCoreAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken,
        bool preserveHistoricalMissingActiveChargeFact)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            if (IsOrderCustomerCommand(command.CommandType))
            {
                return await EvaluateOrderCustomerCommandAsync(
                    connection,
                    transaction,
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    cancellationToken,
                    preserveHistoricalMissingActiveChargeFact).ConfigureAwait(false);
            }

            var localCustomerBases =
                await ResolveLocalCustomerBasesAsync(
                    connection,
                    transaction,
                    command,
                    cancellationToken).ConfigureAwait(false);
            var customerPrefix = CreateCurrentCustomerPrefixPlan(
                command,
                exactGenerations,
                localCustomerBases);
            var entries = customerPrefix is null
                ? await _overlayStore.ReadActiveChainAsync(
                        connection,
                        transaction,
                        command.BusinessId,
                        command.NodeId,
                        command.AggregateType,
                        command.AggregateId,
                        cancellationToken)
                    .ConfigureAwait(false)
                : await _overlayStore
                    .ReadExactCurrentCustomerLocalPrefixInTransactionAsync(
                        connection,
                        transaction,
                        command.BusinessId,
                        command.NodeId,
                        customerPrefix.Primary.CustomerStableSyncId,
                        customerPrefix.Primary.ExpectedCustomerRevision,
                        customerPrefix.Primary.SignedCustomerRevision,
                        cancellationToken)
                    .ConfigureAwait(false);
            if (command.CommandType == "customer.balance-transferred")
            {
                var source = customerPrefix?.Target ??
                    throw new InvalidDataException(
                        "The customer transfer prefix is unavailable.");
                var targetEntries = await _overlayStore
                    .ReadExactCurrentCustomerLocalPrefixInTransactionAsync(
                        connection,
                        transaction,
                        command.BusinessId,
                        command.NodeId,
                        source.CustomerStableSyncId,
                        source.ExpectedCustomerRevision,
                        source.SignedCustomerRevision,
                        cancellationToken)
                    .ConfigureAwait(false);
                return EvaluateCustomerBalanceTransfer(
                    command,
                    exactGenerations,
                    entries,
                    targetEntries,
                    cancellationToken,
                    localCustomerBases);
            }
            return Evaluate(
                command,
                exactGenerations,
                entries,
                cancellationToken,
                localCustomerBases);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeCustomerOperationalNoOpException)
        {
            throw;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (IsFailClosed(exception))
        {
            throw new InvalidDataException(
                "The transaction-bound customer operational evidence is invalid.",
                exception);
        }
    }

    private async Task<HybridEdgeCommandKernelEvidenceV2> EvaluateOrderCustomerCommandAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken,
        bool preserveHistoricalMissingActiveChargeFact)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        await using var connection = await _database
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // A deferred transaction gives the order reads a single consistent view. It is committed
        // even though the evaluation only reads, and it is rolled back on any failure.
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            var evidence = await EvaluateOrderCustomerCommandAsync(
                    connection,
                    transaction,
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    cancellationToken,
                    preserveHistoricalMissingActiveChargeFact)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
            return evidence;
        }
        catch
        {
            // The rollback uses CancellationToken.None so that a cancelled request still releases
            // the transaction.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    private async Task<HybridEdgeCommandKernelEvidenceV2> EvaluateOrderCustomerCommandAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken,
        bool preserveHistoricalMissingActiveChargeFact)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        // The caller's transaction must belong to this connection and the connection must be open.
        // Otherwise the reads would not share one snapshot.
        if (!ReferenceEquals(transaction.Connection, connection) ||
            connection.State != ConnectionState.Open)
        {
            throw new InvalidDataException(
                "The customer order-command transaction is unavailable.");
        }

        // The descriptor is checked before any database reads, so a malformed command fails
        // without touching storage.
        RequireOrderCustomerDescriptor(command);
        var localCustomerTarget = await ResolveLocalCustomerTargetAsync(
                connection,
                transaction,
                command,
                cancellationToken)
            .ConfigureAwait(false);
        var current = await ResolveExactCurrentOrderStateAsync(
                connection,
                transaction,
                command,
                exactGenerations,
                cancellationToken,
                preserveHistoricalMissingActiveChargeFact)
            .ConfigureAwait(false);
        // Reversals are matched first and use no local customer target. Transfers use that target,
        // and every other order-customer command is a plain binding.
        if (command.CommandType ==
            "order.customer-account-transfer-reversed")
        {
            return await EvaluateOrderCustomerAccountTransferReversalAsync(
                    connection,
                    transaction,
                    command,
                    exactGenerations,
                    current,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        if (command.CommandType ==
            "order.customer-account-transferred")
        {
            return await EvaluateOrderCustomerAccountTransferAsync(
                    connection,
                    transaction,
                    command,
                    exactGenerations,
                    current,
                    cancellationToken,
                    localCustomerTarget)
                .ConfigureAwait(false);
        }
        return EvaluateOrderBinding(
            command,
            exactGenerations,
            current,
            cancellationToken,
            localCustomerTarget);
    }

    private async Task<OrderCustomerCurrentStateV2> ResolveExactCurrentOrderStateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        CancellationToken cancellationToken,
        bool preserveHistoricalMissingActiveChargeFact)
    {
        // The command's expected order version is the upper bound for every prefix read below.
        var targetVersion = RequireOrderCustomerExpectedVersion(command);
        var signedBaseResolution = CreateOrderCustomerSignedBase(
                command,
                exactGenerations,
                preserveHistoricalMissingActiveChargeFact);
        var signedBase = signedBaseResolution.Base;
        var entries = await _overlayStore
            .ReadExactCurrentItemMutationLocalOrderPrefixInTransactionAsync(
                connection,
                transaction,
                command.BusinessId,
                command.NodeId,
                command.AggregateId,
                targetVersion,
                signedBase?.OrderState.Order.Version,
                cancellationToken)
            .ConfigureAwait(false);
        var aggregateEntries = entries ?? Array.Empty<HybridEdgeAggregateOverlayEntryV2>();
        if (signedBase is null)
        {
            var created = await HybridEdgeOperationalReadOverlayStoreReader
                .ReadVerifiedCurrentOrderCustomerFloorBaseAsync(
                    _overlayStore,
                    _cacheStore,
                    _bundleVerifier,
                    connection,
                    transaction,
                    command.BusinessId,
                    command.NodeId,
                    command.AggregateId,
                    aggregateEntries,
                    cancellationToken)
                .ConfigureAwait(false);
            if (created is not null)
            {
                var floor = created.CustomerFinancialBase;
                // A retained floor base must come from a signed copy, have a positive version no
                // newer than the target, and carry customer financial data. Otherwise the order's
                // customer history cannot be trusted, and the command fails.
                if (created.IsLocallyCreated ||
                    created.Order.Version <= 0 ||
                    created.Order.Version > targetVersion ||
                    floor is null)
                {
                    throw new InvalidDataException(
                        "The retained customer-order base is invalid.");
                }
                signedBase = new OrderCustomerBaseV2(
                    created,
                    floor.CustomerStableSyncId,
                    floor.HasActiveCustomerAccountCharge,
                    floor.CustomerAccountSettlementPaymentSourceOperationIds);
                // The prefix is read again from the floor base's version, because the first read
                // had no base version to start from.
                entries = await _overlayStore
                    .ReadExactCurrentItemMutationLocalOrderPrefixInTransactionAsync(
                        connection,
                        transaction,
                        command.BusinessId,
                        command.NodeId,
                        command.AggregateId,
                        targetVersion,
                        signedBase.OrderState.Order.Version,
                        cancellationToken)
                    .ConfigureAwait(false);
                aggregateEntries = entries ?? Array.Empty<HybridEdgeAggregateOverlayEntryV2>();
            }
        }
        var discountEntries = await _discountStore
            .ReadExactReceiptPrintProjectionEntriesInTransactionAsync(
                connection,
                transaction,
                command.BusinessId,
                command.NodeId,
                command.AggregateId,
                targetVersion,
                cancellationToken)
            .ConfigureAwait(false);
        var discounts = discountEntries ?? Array.Empty<HybridEdgePosOrderDiscountStoredOverlayV2>();
        // Canonicalized discounts at or below the base version are already inside the base.
        // Pending or newer ones are still applied.
        if (signedBase is not null)
        {
            // Discounts already embedded in the base are not again
            // projected as deltas.
            discounts = discounts.Where(
                    entry => entry.State !=
                        HybridEdgePosOrderDiscountOverlayStateV2.Canonicalized ||
                        entry.Payload.ResultingOrderVersion >
                            signedBase.OrderState.Order.Version)
                .ToArray();
        }
        else
        {
            var base1 = await CreateProtectedLocalOrderBaseAsync(
                    connection,
                    transaction,
                    command.BusinessId,
                    command.NodeId,
                    command.AggregateId,
                    aggregateEntries,
                    cancellationToken)
                .ConfigureAwait(false);
            // An order with no signed base is rebuilt from protected local history. When replaying
            // an existing journal entry that lacked an exact targeted read, the active-charge fact
            // and the settlement set stay unknown (null) instead of being forced to false and
            // empty. This keeps the original decision reproducible.
            signedBase = new OrderCustomerBaseV2(
                base1.Base,
                base1.CustomerStableSyncId,
                preserveHistoricalMissingActiveChargeFact &&
                    !signedBaseResolution.HasExactTargetedRead
                    ? null
                    : false,
                preserveHistoricalMissingActiveChargeFact &&
                    !signedBaseResolution.HasExactTargetedRead
                    ? null
                    : ImmutableHashSet<string>.Empty);
            // Entries already folded into the protected local base are replaced by its tail, so
            // nothing is applied twice.
            aggregateEntries = base1.Tail;
        }
        var signedCustomer = new HybridEdgeCurrentOrderCustomerFinancialStateV1(
            command.AggregateId,
            signedBase.OrderState.Order.Version,
            signedBase.CustomerStableSyncId,
            signedBase.HasActiveCustomerAccountCharge,
            signedBase.CustomerAccountSettlementPaymentSourceOperationIds);
        HybridEdgeCurrentOrderStateV1 currentOrder;
        HybridEdgeCurrentOrderCustomerFinancialStateV1 customer;
        try
        {
            currentOrder = HybridEdgeCurrentOrderComposerV1.Compose(
                signedBase.OrderState,
                aggregateEntries,
                discounts,
                command.BusinessId,
                command.NodeId,
                command.AggregateId,
                targetVersion);
            // Composition must land exactly on the command's expected version and order id. A
            // shorter or foreign prefix cannot serve as the current state.
            if (currentOrder.Order.Version != targetVersion ||
                !string.Equals(
                    currentOrder.Order.OrderStableSyncId,
                    command.AggregateId,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The exact customer-order prefix has no current target state.");
            }
            customer = FoldCurrentOrderCustomerFinancialState(
                signedCustomer,
                aggregateEntries,
                discounts,
                targetVersion);
        }
        catch (InvalidDataException)
            when (_localCurrentOrders is not null)
        {
            var durable = await ReadDurableCurrentOrderAsync(
                    connection,
                    transaction,
                    command,
                    targetVersion,
                    signedBase.OrderState.Order.Version,
                    cancellationToken)
                .ConfigureAwait(false);
            if (durable is null)
            {
                throw;
            }
            var durableVersion = durable.Version;
            // The durable snapshot replaces only the order part of the signed base, so the rest of
            // the base state still comes from the signed copy. Entries and discounts at or below
            // the durable version are dropped because the snapshot already holds their effect. For
            // example, with a durable version of 7 and a target of 9, only entries that produce
            // versions 8 and 9 are applied.
            currentOrder = HybridEdgeCurrentOrderComposerV1.Compose(
                signedBase.OrderState with { Order = durable },
                aggregateEntries.Where(entry => entry.ResultingAggregateVersion > durableVersion)
                    .ToArray(),
                discounts.Where(
                        entry =>
                            entry.Payload.ResultingOrderVersion > durableVersion)
                    .ToArray(),
                command.BusinessId,
                command.NodeId,
                command.AggregateId,
                targetVersion);
            if (currentOrder.Order.Version != targetVersion)
            {
                throw;
            }
            // The fold still starts from the signed customer state and reads the full entry list,
            // but it is passed the durable version as an extra bound.
            customer = FoldCurrentOrderCustomerFinancialState(
                signedCustomer,
                aggregateEntries,
                discounts,
                targetVersion,
                durableVersion);
        }
        // Local settlement is resolved against the composed order before the version check. The
        // check requires the customer fold and the order state to describe the same version.
        customer = ResolveLocalChargeSettlement(customer, currentOrder.Order);
        if (customer.Version != currentOrder.Order.Version)
        {
            throw new InvalidDataException(
                "The customer-order fold diverges from its current state.");
        }
        return new OrderCustomerCurrentStateV2(
            currentOrder,
            customer.CustomerStableSyncId,
            customer.HasActiveCustomerAccountCharge,
            customer.CustomerAccountSettlementPaymentSourceOperationIds);
    }

    private async Task<PosOpenOrderSnapshot?> ReadDurableCurrentOrderAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        long targetVersion,
        long baseVersion,
        CancellationToken cancellationToken)
    {
        var key = new LocalCurrentOrderKey(
            command.BusinessId,
            command.NodeId,
            command.AggregateId);
        var read = await _localCurrentOrders!
            .ReadAsync(
                connection,
                transaction,
                key,
                requiredRevision: null,
                cancellationToken)
            .ConfigureAwait(false);
        // A durable row counts only if it is the same key, projects to an order of this aggregate,
        // and its version lies strictly above the base and at or below the target. For example,
        // with a base of 5 and a target of 9, versions 6 through 9 are accepted, and 5 or 10
        // return null so the caller rethrows.
        return read.Key == key &&
                LocalCurrentOrderStore.TryCreateOperationalProjection(
                    read,
                    out var order) &&
                order is not null &&
                order.Version <= targetVersion &&
                order.Version > baseVersion &&
                string.Equals(
                    order.OrderStableSyncId,
                    command.AggregateId,
                    StringComparison.Ordinal)
            ? order
            : null;
    }
}

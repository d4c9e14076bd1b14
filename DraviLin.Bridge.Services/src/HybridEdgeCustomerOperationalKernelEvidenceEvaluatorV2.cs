/*
 * Builds kernel evidence for customer-related POS commands on an edge node by rebuilding the
 * current customer or order state from a signed base plus this node's local overlay rows, then
 * passing that state to a command-specific evaluator. Each entry point comes in two forms: one
 * that works on its own and one bound to a caller's SQLite connection and transaction;
 * order-customer commands in the standalone form open their own deferred transaction. Order
 * commands go through ResolveExactCurrentOrderStateAsync, which composes the order at the
 * command's expected version and folds the customer-account charge, falling back to a durable
 * current-order row when the overlay chain alone does not reach that version. Customer commands
 * read an overlay chain and go to Evaluate or EvaluateCustomerBalanceTransfer. The static helpers
 * fold balances, validate ledger reversals and track account charges and settlements; failures
 * surface as InvalidDataException.
 */
using System.Collections.Immutable;
using System.Data;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.Customers;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2 : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    /// <summary>
    /// Fixed rejection texts. The three ledger-reversal messages are thrown as InvalidDataException
    /// messages by ValidateLedgerReversalTarget below.
    /// </summary>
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

    /// <summary>
    /// Used only to open a connection for the standalone order-customer path; the transaction-bound
    /// overloads never touch it.
    /// </summary>
    private readonly LocalNodeDatabaseService _database;
    /// <summary>
    /// Supplies every overlay read here: the full active chain of an aggregate, or an exact prefix
    /// of a customer or order bounded by revisions.
    /// </summary>
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
    /// <summary>
    /// Discount overlays are read separately from the aggregate chain and merged into order
    /// composition and the customer fold.
    /// </summary>
    private readonly HybridEdgePosOrderDiscountOverlayStoreV2 _discountStore;
    private readonly HybridEdgeCustomerContactStore _localContacts;
    /// <summary>
    /// The cache store and bundle verifier are only passed on to
    /// ReadVerifiedCurrentOrderCustomerFloorBaseAsync, when an order has no signed base from the
    /// command's generations.
    /// </summary>
    private readonly LocalNodeEdgeBundleCacheStore _cacheStore;
    private readonly HybridEdgeBundleVerifier _bundleVerifier;
    /// <summary>
    /// Optional. When it is null, the durable fallback in ResolveExactCurrentOrderStateAsync is
    /// switched off, because its catch filter requires this field to be set.
    /// </summary>
    private readonly ILocalCurrentOrderStore? _localCurrentOrders;

    /// <summary>
    /// Every dependency is required except the current-order store, which defaults to null and then
    /// disables the durable-row fallback.
    /// </summary>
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
    /// Interface entry point for new commands. It passes false for the historical flag, so a
    /// local-only order base records a known false charge and an empty settlement set.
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

    /// <summary>
    /// Used when re-evaluating a command that already exists. With the flag true, a local-only
    /// order base that had no exact targeted read carries null charge facts instead of asserting
    /// false or empty.
    /// </summary>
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

    /// <summary>
    /// Routes the command to the order path or the customer path, and turns unexpected failures
    /// into InvalidDataException so that callers see one failure type.
    /// </summary>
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
        // Cancellation is checked before any database read starts.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // Order-customer commands branch off before any customer base is resolved, because
            // they rebuild order state instead of a customer chain.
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
            // A null plan means there is no current-customer prefix, so the whole active chain of
            // the command's aggregate is read. Otherwise only the primary customer's exact local
            // prefix is read, bounded by its expected and signed revisions.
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
            // A balance transfer needs two chains. The plan's Target side (held in the variable
            // named source) is read as a second exact prefix, and a plan without a Target fails
            // before any evaluation.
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
            // The original exception stays attached as InnerException, so the cause is still
            // available after wrapping.
            throw new InvalidDataException(
                "The customer operational evidence could not be recomputed.",
                exception);
        }
    }

    /// <summary>
    /// Transaction-bound form for new commands. The caller owns the connection and transaction;
    /// nothing here commits or rolls back.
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

    /// <summary>
    /// Transaction-bound form for re-evaluation, with the same null-charge-fact behaviour as the
    /// standalone EvaluateExistingAsync.
    /// </summary>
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
    /// Mirrors the standalone core, but every read runs on the caller's connection and transaction,
    /// so it sees that transaction's own uncommitted writes.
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
            // Same choice as the standalone path: a null prefix plan reads the aggregate's active
            // chain, otherwise the primary customer's exact prefix is read inside the transaction.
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
            // The transfer target's prefix is read inside the same transaction, so both chains
            // come from one consistent view.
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
            // The wrapping message differs from the standalone path's, so the two callers can be
            // told apart in logs.
            throw new InvalidDataException(
                "The transaction-bound customer operational evidence is invalid.",
                exception);
        }
    }

    /// <summary>
    /// Standalone wrapper: opens its own connection and transaction, evaluates through the
    /// transaction-bound overload, and commits only after evaluation succeeds.
    /// </summary>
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
        // A deferred SQLite transaction takes locks only on first access, so a purely read-based
        // evaluation does not claim the write lock up front.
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
            // Committing ends the read transaction cleanly; evidence is returned only after the
            // commit completes.
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
            return evidence;
        }
        catch
        {
            // Rollback uses CancellationToken.None, so it still runs when the caller's token has
            // already fired. The original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Validates the transaction binding, resolves the local customer target and the exact current
    /// order state, then dispatches on the command type to the reversal, transfer or binding
    /// evaluator.
    /// </summary>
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
        // Rejects a transaction that belongs to another connection, or a closed connection, before
        // any read uses them.
        if (!ReferenceEquals(transaction.Connection, connection) ||
            connection.State != ConnectionState.Open)
        {
            throw new InvalidDataException(
                "The customer order-command transaction is unavailable.");
        }

        // The descriptor check runs before any read, so a malformed order-customer command fails
        // without touching the database.
        RequireOrderCustomerDescriptor(command);
        var localCustomerTarget = await ResolveLocalCustomerTargetAsync(
                connection,
                transaction,
                command,
                cancellationToken)
            .ConfigureAwait(false);
        // Current order state is resolved once and shared by all three evaluators below.
        var current = await ResolveExactCurrentOrderStateAsync(
                connection,
                transaction,
                command,
                exactGenerations,
                cancellationToken,
                preserveHistoricalMissingActiveChargeFact)
            .ConfigureAwait(false);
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
        // Every other order-customer command type falls through to the binding evaluator.
        return EvaluateOrderBinding(
            command,
            exactGenerations,
            current,
            cancellationToken,
            localCustomerTarget);
    }

    /// <summary>
    /// Rebuilds the order at the command's expected version together with its customer binding and
    /// account-charge facts. It tries a signed base from the generations, then a verified cached
    /// floor, then a protected local base, and composes overlay rows above whichever base it found.
    /// </summary>
    private async Task<OrderCustomerCurrentStateV2> ResolveExactCurrentOrderStateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        CancellationToken cancellationToken,
        bool preserveHistoricalMissingActiveChargeFact)
    {
        // Every later read and check is bounded by this target version.
        var targetVersion = RequireOrderCustomerExpectedVersion(command);
        var signedBaseResolution = CreateOrderCustomerSignedBase(
                command,
                exactGenerations,
                preserveHistoricalMissingActiveChargeFact);
        var signedBase = signedBaseResolution.Base;
        // Reads local order rows from the signed base's version up to the target; with no signed
        // base the lower bound is null.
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
        // No signed base was found in the command's generations, so a verified cached floor is
        // tried next.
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
                // A floor is rejected when it was created locally, has a non-positive version,
                // lies above the target (for example version 10 against target 8), or carries no
                // customer financial base.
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
                // The prefix is read again from the floor's version, because the first read had no
                // lower bound.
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
        // Canonicalized discounts at or below the base version are dropped. Example: with base
        // version 7, a canonicalized discount resulting in version 6 is removed, while a
        // non-canonicalized one at 6 is kept.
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
            // Neither a signed nor a cached base exists, so the base is built from the local
            // entries themselves. Its Tail replaces the entry list, and only those rows are folded
            // above it.
            var protectedLocalBase = await CreateProtectedLocalOrderBaseAsync(
                    connection,
                    transaction,
                    command.BusinessId,
                    command.NodeId,
                    command.AggregateId,
                    aggregateEntries,
                    cancellationToken)
                .ConfigureAwait(false);
            // For re-evaluation without an exact targeted read, the charge flag and settlement set
            // are null (unknown). Otherwise a local base starts with no active charge and an empty
            // settlement set.
            signedBase = new OrderCustomerBaseV2(
                protectedLocalBase.Base,
                protectedLocalBase.CustomerStableSyncId,
                preserveHistoricalMissingActiveChargeFact &&
                    !signedBaseResolution.HasExactTargetedRead
                    ? null
                    : false,
                preserveHistoricalMissingActiveChargeFact &&
                    !signedBaseResolution.HasExactTargetedRead
                    ? null
                    : ImmutableHashSet<string>.Empty);
            aggregateEntries = protectedLocalBase.Tail;
        }
        // The customer fold starts from the base's order version and customer facts, so it is
        // aligned with the composed order's starting point.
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
            // Composition must land exactly on the target version and on the command's order id.
            // Anything else is treated like a broken chain, which lets the durable fallback below
            // run.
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
            // Composes from the durable order instead of the base, applying only aggregate rows
            // and discounts above the durable version. Example: durable version 7 and target 9
            // apply rows resulting in 8 and 9.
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
            // The fold still receives every entry and discount, but the durable version lets it
            // cross a gap in the chain at or below that version.
            customer = FoldCurrentOrderCustomerFinancialState(
                signedCustomer,
                aggregateEntries,
                discounts,
                targetVersion,
                durableVersion);
        }
        // Local charge settlement is resolved against the composed order before the version
        // cross-check.
        customer = ResolveLocalChargeSettlement(customer, currentOrder.Order);
        // The folded customer state must sit on the same version as the composed order; otherwise
        // the two folds disagree and the result is rejected.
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

    /// <summary>
    /// Returns the durable current-order projection only when it matches the command's key and
    /// order id and its version lies above the base and at or below the target. Any other read
    /// gives null.
    /// </summary>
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
        // The null-forgiving operator relies on the only caller's catch filter, which runs this
        // only when the store is set.
        var read = await _localCurrentOrders!
            .ReadAsync(
                connection,
                transaction,
                key,
                requiredRevision: null,
                cancellationToken)
            .ConfigureAwait(false);
        // Example with base 5 and target 9: a durable version of 7 is returned, while 5 (not above
        // the base) or 10 (past the target) give null.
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

    /// <summary>
    /// Folds the customer overlays of one customer above its signed balance snapshot, stopping at
    /// this command's own operation. Contact rows move only the revision; balance rows move the
    /// revision and the balance. Every row must take exactly one revision step.
    /// </summary>
    private static PosCustomerBalanceAdjustmentSnapshot FoldCustomerBalance(
        PosCustomerBalanceAdjustmentSnapshot signed,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        string operationId)
    {
        ArgumentNullException.ThrowIfNull(signed);
        ArgumentNullException.ThrowIfNull(entries);
        // With no entries, or when the first entry is this command's own operation, the signed
        // snapshot is returned unchanged.
        var current = signed;
        foreach (var entry in entries)
        {
            // The fold stops at this command's own row, so neither it nor any later row affects
            // the pre-state being evaluated.
            if (string.Equals(entry.OperationId, operationId, StringComparison.Ordinal)) break;
            // Each row must advance the revision by exactly one from the current state. Example:
            // at revision 4 a row must go from 4 to 5; a row from 4 to 6 or from 3 to 4 throws.
            if (!string.Equals(entry.AggregateType, "customer", StringComparison.Ordinal) ||
                !string.Equals(entry.AggregateId, signed.CustomerStableSyncId, StringComparison.Ordinal) ||
                entry.PreviousAggregateVersion != current.CustomerRevision ||
                entry.ResultingAggregateVersion != current.CustomerRevision + 1)
                throw new InvalidDataException("The customer balance overlay chain contains an unsupported entry.");
            // Contact rows keep the balance as it is; only balance rows replace it below.
            var balance = current.CurrentBalance;
            if (entry.PayloadKind == "pos-customer-contact-overlay-v1")
            {
                var payload = HybridEdgeCustomerUpdateOverlayPayloadV1.Parse(
                    entry.GetCanonicalPayloadJsonUtf8().AsSpan());
                // The parsed contact payload must repeat the entry's operation, customer,
                // revisions and both hashes, so that the row and its payload cannot disagree.
                if (!string.Equals(payload.OperationId, entry.OperationId, StringComparison.Ordinal) ||
                    !string.Equals(payload.CustomerStableSyncId, current.CustomerStableSyncId, StringComparison.Ordinal) ||
                    payload.PreviousCustomerRevision != current.CustomerRevision ||
                    payload.ResultingCustomerRevision != entry.ResultingAggregateVersion ||
                    !FixedSha(payload.ResultSha256, entry.ResultSha256) ||
                    !FixedSha(payload.CommandSha256, entry.CommandSha256))
                    throw new InvalidDataException("The customer balance overlay chain is not revision-contiguous.");
            }
            else if (entry.PayloadKind == "pos-customer-balance-overlay-v1")
            {
                var payload = HybridEdgeCustomerBalanceOverlayPayloadV1.Parse(
                    entry.GetCanonicalPayloadJsonUtf8().AsSpan());
                if (!IsValidCustomerBalanceOverlay(payload, entry, current.CustomerStableSyncId, current.CustomerRevision))
                    throw new InvalidDataException("The customer balance overlay chain is invalid.");
                // Example: a balance of 10 with a delta of -15 gives -5, which is accepted only
                // when the current state is an open account and IsCustomerMoney accepts the value.
                balance = current.CurrentBalance + payload.BalanceDelta;
                // Only an open account may go below zero, as the balance kernel decides.
                if (!IsCustomerMoney(balance) || balance < 0m && !current.IsOpenAccount)
                    throw new InvalidDataException("The customer balance overlay chain leaves an invalid balance.");
            }
            else throw new InvalidDataException("The customer balance overlay chain contains an unsupported entry.");

            // The snapshot hash follows every folded row, so a folded pre-state never hashes like
            // the signed one it started from.
            current = current with
            {
                CustomerRevision = entry.ResultingAggregateVersion,
                CurrentBalance = balance,
                SnapshotHash = HashCanonical(new
                {
                    PreviousSnapshotHash = current.SnapshotHash,
                    entry.OperationId,
                    entry.PayloadSha256,
                    entry.ResultingAggregateVersion,
                }),
            };
        }

        return current;
    }

    /// <summary>
    /// A balance row is valid above a state when it repeats its entry's operation, customer,
    /// revisions and hashes, and starts at that state's revision.
    /// </summary>
    private static bool IsValidCustomerBalanceOverlay(
        HybridEdgeCustomerBalanceOverlayPayloadV1 payload,
        HybridEdgeAggregateOverlayEntryV2 entry,
        string customerStableSyncId,
        long currentRevision) =>
        string.Equals(entry.AggregateType, "customer", StringComparison.Ordinal) &&
        string.Equals(payload.OperationId, entry.OperationId, StringComparison.Ordinal) &&
        string.Equals(payload.CustomerStableSyncId, customerStableSyncId, StringComparison.Ordinal) &&
        string.Equals(entry.AggregateId, customerStableSyncId, StringComparison.Ordinal) &&
        payload.PreviousCustomerRevision == currentRevision &&
        entry.PreviousAggregateVersion == currentRevision &&
        payload.ResultingCustomerRevision == entry.ResultingAggregateVersion &&
        FixedSha(payload.ResultSha256, entry.ResultSha256) &&
        FixedSha(payload.CommandSha256, entry.CommandSha256);

    /// <summary>
    /// A reversal must name a movement of the signed ledger page or one of this Bridge's own
    /// balance rows, that movement must be a plain credit of the same amount, and nothing may have
    /// reversed it yet.
    /// </summary>
    private static void ValidateLedgerReversalTarget(
        PosCustomerContactPayloadV1 contacts,
        PosCustomerBalanceAdjustmentSnapshot preState,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        string operationId,
        decimal amount,
        DraviLin.Edge.Contracts.Commands.HybridEdgePosCustomerBalanceReversalV1 target)
    {
        ArgumentNullException.ThrowIfNull(contacts);
        ArgumentNullException.ThrowIfNull(preState);
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(target);
        // Holds this node's own balance row whose operation id equals the target's source
        // operation; the last such row before this command wins.
        HybridEdgeCustomerBalanceOverlayPayloadV1? localTarget = null;
        foreach (var entry in entries)
        {
            // Only rows before this command's own operation are checked, so the reversal row being
            // evaluated cannot count as having already reversed its target.
            if (string.Equals(entry.OperationId, operationId, StringComparison.Ordinal)) break;
            // Only balance rows can carry or be reversals; contact rows are skipped.
            if (entry.PayloadKind != "pos-customer-balance-overlay-v1") continue;
            var payload = HybridEdgeCustomerBalanceOverlayPayloadV1.Parse(
                entry.GetCanonicalPayloadJsonUtf8().AsSpan());
            // Any earlier local row that already reverses the same ledger transaction or source
            // operation rejects this reversal.
            if (payload.Reverses(target.LedgerTransactionId, target.SourceOperationId))
                throw new InvalidDataException(LedgerReversalAlreadyReversedMessage);
            if (target.SourceOperationId is { } sourceOperationId &&
                string.Equals(payload.OperationId, sourceOperationId, StringComparison.Ordinal))
                localTarget = payload;
        }

        // A local match takes precedence, and the signed ledger is not consulted for it.
        if (localTarget is not null)
        {
            // The local target must not itself be a reversal, must be a Credit, and must have
            // exactly the reversal amount.
            if (localTarget.Reversal is not null ||
                localTarget.AdjustmentType != "Credit" ||
                localTarget.Amount != amount)
                throw new InvalidDataException(LedgerReversalNotReversibleMessage);
            return;
        }

        // A pre-state with no CustomerId has no signed ledger page, so the reversal falls through
        // to the not-covered rejection.
        var signed = preState.CustomerId is { } customerId
            ? ReadSignedLedgerPage(contacts, customerId)
            : [];
        // A signed row matches on its ledger transaction id or on its source operation id; the
        // first match in page order is used.
        var row = signed.FirstOrDefault(candidate =>
            target.LedgerTransactionId is { } transactionId && candidate.Id == transactionId ||
            target.SourceOperationId is { } source &&
            string.Equals(candidate.SourceOperationId, source, StringComparison.Ordinal));
        if (row is null)
            throw new InvalidDataException(LedgerReversalNotCoveredMessage);
        if (row.IsReversed)
            throw new InvalidDataException(LedgerReversalAlreadyReversedMessage);
        // A signed target must be of type ManualAdjustment with exactly the reversal amount.
        if (!string.Equals(row.Type, "ManualAdjustment", StringComparison.Ordinal) || row.Amount != amount)
            throw new InvalidDataException(LedgerReversalNotReversibleMessage);
    }

    /// <summary>
    /// The newest ledger rows the signed customer read carries for one customer; none when the
    /// read holds no ledger response for it.
    /// </summary>
    private static Shared.DTOs.CustomerTransactionDto[] ReadSignedLedgerPage(
        PosCustomerContactPayloadV1 contacts,
        int customerId)
    {
        // The ledger response is located by the per-customer request key that the operational read
        // uses.
        var key = PosCustomerOperationalReadPayloadV1.CustomerTransactionsRequestKey(customerId);
        // A missing operational read gives null here. SingleOrDefault throws
        // InvalidOperationException when two responses share the key.
        var response = contacts.OperationalRead?.Responses.Responses
            .SingleOrDefault(candidate => string.Equals(candidate.RequestKey, key, StringComparison.Ordinal));
        // A missing response, or a body that is not a JSON array, gives an empty page. The caller
        // then reports the movement as not covered, not as invalid.
        if (response is null || response.Body.ValueKind != System.Text.Json.JsonValueKind.Array)
            return [];
        try
        {
            // A JSON null body gives an empty page, while malformed JSON is rethrown as
            // InvalidDataException below.
            return System.Text.Json.JsonSerializer.Deserialize<Shared.DTOs.CustomerTransactionDto[]>(response.Body, Json)
                ?? [];
        }
        catch (System.Text.Json.JsonException error)
        {
            throw new InvalidDataException("The signed customer ledger page is invalid.", error);
        }
    }

    /// <summary>
    /// An emptied settlement set keeps the set's ordinal comparer.
    /// </summary>
    private static ImmutableHashSet<string> ResetSettlementPaymentSourceOperationIds(
        ImmutableHashSet<string>? current) =>
        (current ?? ImmutableHashSet<string>.Empty).Clear().WithComparer(StringComparer.Ordinal);

    /// <summary>
    /// A transfer onto the account opens a fresh charge: no settlement is counted against it yet.
    /// </summary>
    internal static CustomerAccountChargeStateV2 ApplyCustomerAccountTransfer(
        CustomerAccountChargeStateV2 current)
    {
        // The local settlement candidate is cleared as well, so a settlement seen before the
        // transfer is not carried onto the new charge.
        ArgumentNullException.ThrowIfNull(current);
        return current with
        {
            HasActiveCustomerAccountCharge = true,
            CustomerAccountSettlementPaymentSourceOperationIds =
                ResetSettlementPaymentSourceOperationIds(current.CustomerAccountSettlementPaymentSourceOperationIds),
            HasLocalChargeSettlementCandidate = false,
        };
    }

    /// <summary>
    /// A created settlement joins the set and, when it pays the order off, ends the charge; a
    /// reversed one leaves the set and reopens the charge. A payment already applied by this
    /// node's own settlement clears the local candidate.
    /// </summary>
    internal static CustomerAccountChargeStateV2 ApplyCustomerAccountSettlementTransition(
        CustomerAccountChargeStateV2 current,
        CustomerAccountSettlementPaymentTransitionV2 transition,
        bool paymentApplied)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(transition);
        // The set is normalised to ordinal comparison, so the operation ids added or removed below
        // are matched by exact text.
        var ids = (current.CustomerAccountSettlementPaymentSourceOperationIds ?? ImmutableHashSet<string>.Empty)
            .WithComparer(StringComparer.Ordinal);
        // Example: with an active charge and a created settlement that does not settle it, the
        // charge stays active and the id joins the set. With paymentApplied true, the local
        // candidate is cleared.
        if (transition.IsCreated)
        {
            return current with
            {
                HasActiveCustomerAccountCharge = transition.SettlesCharge ? false : current.HasActiveCustomerAccountCharge,
                CustomerAccountSettlementPaymentSourceOperationIds = ids.Add(transition.PaymentSourceOperationId),
                HasLocalChargeSettlementCandidate = !paymentApplied && current.HasLocalChargeSettlementCandidate,
            };
        }

        // A non-creating transition that does not reopen the charge returns the state unchanged,
        // and its id stays in the set.
        return transition.ReopensCharge
            ? current with
            {
                HasActiveCustomerAccountCharge = true,
                CustomerAccountSettlementPaymentSourceOperationIds = ids.Remove(transition.PaymentSourceOperationId),
            }
            : current;
    }

    /// <summary>
    /// Reads whether a payment row of this order creates or reverses a customer-account
    /// settlement. Rows without a customer financial effect, or of another order, give false.
    /// </summary>
    internal static bool TryReadCustomerAccountSettlementPaymentTransition(
        HybridEdgeAggregateOverlayEntryV2 entry,
        string orderStableSyncId,
        out CustomerAccountSettlementPaymentTransitionV2 transition)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The out value is null whenever false is returned, so callers must read it only on true.
        transition = null!;
        // Rows of another aggregate type or another order give false before any payload is parsed.
        if (!string.Equals(entry.AggregateType, "order", StringComparison.Ordinal) ||
            !string.Equals(entry.AggregateId, orderStableSyncId, StringComparison.Ordinal))
            return false;
        var payload = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            if (entry.PayloadKind == DraviLin.Edge.Contracts.Transitions.HybridEdgePosPaymentAggregateTransitionV1.CurrentProjectionKind)
            {
                var payment = DraviLin.Edge.Contracts.Transitions.HybridEdgePosPaymentAggregateTransitionV1.Parse(payload);
                if (payment.CustomerFinancialMutation is not { } mutation || payment.Payment is null)
                    return false;
                // Payment and OrderPayment mutations produce one transition shape and
                // PaymentReversal another, both keyed by the payment's SourceOperationId. The last
                // flag is set only when OrderDueAmountMinor is zero.
                if (mutation.TransactionType is "Payment" or "OrderPayment")
                {
                    transition = new CustomerAccountSettlementPaymentTransitionV2(
                        payment.Payment.SourceOperationId, true, false, payment.OrderDueAmountMinor == 0);
                    return true;
                }

                if (mutation.TransactionType == "PaymentReversal")
                {
                    transition = new CustomerAccountSettlementPaymentTransitionV2(
                        payment.Payment.SourceOperationId, false, true, false);
                    return true;
                }

                return false;
            }

            // A refund row is read with the same shape as a payment reversal, keyed by the
            // refunded payment's source operation id.
            if (entry.PayloadKind == HybridEdgePosPaymentRefundOverlayV1.ProjectionKind)
            {
                var refund = HybridEdgePosPaymentRefundOverlayV1.Parse(payload);
                transition = new CustomerAccountSettlementPaymentTransitionV2(
                    refund.PaymentSourceOperationId, false, true, false);
                return true;
            }

            return false;
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException
            or System.Text.Json.JsonException or FormatException)
        {
            return false;
        }
        finally
        {
            // The payload buffer is zeroed on every exit path, including early returns and the
            // caught failures.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Folds the order's customer binding, account transfers, their reversals and settlement
    /// payments above its signed customer base, up to the target order version. Every order row
    /// must take one version step; with a durable current row, a gap at or below its version is
    /// bridged by that row.
    /// </summary>
    internal static HybridEdgeCurrentOrderCustomerFinancialStateV1 FoldCurrentOrderCustomerFinancialState(
        HybridEdgeCurrentOrderCustomerFinancialStateV1 signedCustomer,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discounts,
        long targetVersion,
        long? durableVersion = null)
    {
        ArgumentNullException.ThrowIfNull(signedCustomer);
        ArgumentNullException.ThrowIfNull(aggregateEntries);
        ArgumentNullException.ThrowIfNull(discounts);
        var orderId = signedCustomer.OrderStableSyncId;
        // Aggregate rows and discount rows of this order are merged into one sequence, ordered by
        // resulting version and then by local sequence, so that ties are broken by the order of
        // local writes.
        var events = aggregateEntries
            .Where(entry => string.Equals(entry.AggregateType, "order", StringComparison.Ordinal) &&
                string.Equals(entry.AggregateId, orderId, StringComparison.Ordinal))
            .Select(OrderCustomerFoldEventV2.ForAggregate)
            .Concat(discounts
                .Where(entry => string.Equals(entry.Payload.OrderStableSyncId, orderId, StringComparison.Ordinal))
                .Select(OrderCustomerFoldEventV2.ForDiscount))
            .OrderBy(static value => value.ResultingVersion)
            .ThenBy(static value => value.LocalSequence)
            .ToArray();
        // Folding starts at the base's aggregate version; events at or below it are already
        // reflected in that base.
        var current = signedCustomer;
        foreach (var value in events)
        {
            if (value.ResultingVersion <= current.AggregateVersion) continue;
            // Events past the target are ignored, so later local rows do not leak into an earlier
            // version.
            if (value.ResultingVersion > targetVersion) break;
            // Each event must step one version from the current one. A gap is tolerated only when
            // a durable version bridges it. Example: with the current version 5 and durable 7, an
            // event from 7 to 8 is accepted; without a durable version it throws.
            if (value.ResultingVersion != value.PreviousVersion + 1 ||
                value.PreviousVersion != current.AggregateVersion &&
                !(durableVersion is { } durable && value.PreviousVersion <= durable &&
                    value.PreviousVersion > current.AggregateVersion))
                throw new InvalidDataException("The customer-order fold is not version-contiguous.");
            // The version always advances to the event's version, even when the event changes no
            // customer fact.
            current = ApplyOrderCustomerFoldEvent(current, value) with { AggregateVersion = value.ResultingVersion };
        }

        return current;
    }

    private static HybridEdgeCurrentOrderCustomerFinancialStateV1 ApplyOrderCustomerFoldEvent(
        HybridEdgeCurrentOrderCustomerFinancialStateV1 current,
        OrderCustomerFoldEventV2 value)
    {
        // Discount events carry no aggregate row; they only advance the version in the fold loop.
        if (value.AggregateEntry is not { } entry) return current;
        var charge = new CustomerAccountChargeStateV2(
            current.HasActiveCustomerAccountCharge,
            current.CustomerAccountSettlementPaymentSourceOperationIds,
            current.HasLocalChargeSettlementCandidate);
        switch (entry.PayloadKind)
        {
            // A binding to the same customer leaves the state as it is. A different customer
            // replaces the id and clears the display name, which no longer matches.
            case HybridEdgeOrderCustomerBindingOverlayPayloadV1.PayloadKind:
            {
                var binding = HybridEdgeOrderCustomerBindingOverlayPayloadV1.Parse(entry.GetCanonicalPayloadJsonUtf8());
                return string.Equals(binding.CustomerStableSyncId, current.CustomerStableSyncId, StringComparison.Ordinal)
                    ? current
                    : current with { CustomerStableSyncId = binding.CustomerStableSyncId!, CustomerDisplayName = null };
            }
            // A transfer first moves the binding if it names another customer, then opens a fresh
            // charge with an empty settlement set.
            case HybridEdgeOrderCustomerAccountTransferOverlayPayloadV1.PayloadKind:
            {
                var transfer = HybridEdgeOrderCustomerAccountTransferOverlayPayloadV1.Parse(entry.GetCanonicalPayloadJsonUtf8());
                var moved = string.Equals(transfer.CustomerStableSyncId, current.CustomerStableSyncId, StringComparison.Ordinal)
                    ? current
                    : current with { CustomerStableSyncId = transfer.CustomerStableSyncId, CustomerDisplayName = null };
                return WithCharge(moved, ApplyCustomerAccountTransfer(charge));
            }
            case HybridEdgeOrderCustomerAccountTransferReversalOverlayPayloadV1.PayloadKind:
                // The reversal payload is parsed only so that a malformed row throws; its content
                // is not used, and the charge change comes from
                // ApplyCustomerAccountTransferReversal.
                HybridEdgeOrderCustomerAccountTransferReversalOverlayPayloadV1.Parse(entry.GetCanonicalPayloadJsonUtf8());
                return WithCharge(current, ApplyCustomerAccountTransferReversal(charge));
            default:
                // Every other row kind is checked for a settlement payment or refund.
                // paymentApplied is false here, so a creating settlement keeps any existing local
                // candidate.
                return TryReadCustomerAccountSettlementPaymentTransition(entry, current.OrderStableSyncId, out var settlement)
                    ? WithCharge(current, ApplyCustomerAccountSettlementTransition(charge, settlement, false))
                    : current;
        }
    }

    /// <summary>
    /// Copies the three charge fields back onto the order customer state and leaves the binding and
    /// version untouched.
    /// </summary>
    private static HybridEdgeCurrentOrderCustomerFinancialStateV1 WithCharge(
        HybridEdgeCurrentOrderCustomerFinancialStateV1 current,
        CustomerAccountChargeStateV2 charge) =>
        current with
        {
            HasActiveCustomerAccountCharge = charge.HasActiveCustomerAccountCharge,
            CustomerAccountSettlementPaymentSourceOperationIds = charge.CustomerAccountSettlementPaymentSourceOperationIds,
            HasLocalChargeSettlementCandidate = charge.HasLocalChargeSettlementCandidate,
        };
}

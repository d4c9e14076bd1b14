/*
 * Defines the contract for a SQLite-backed store of each order's local current state. It covers
 * reading order snapshots, payment pages, payment policy and payment histories; applying history
 * batches and verified fact batches; and building side effects that run inside a command journal's
 * transaction. The overloads that take a SqliteConnection and SqliteTransaction let a caller read
 * within a transaction it already holds. Many members have default bodies that return null, false,
 * 0 or an empty list, so an implementation that does not override them reports no data or no
 * proof. ReadManyAsync and ApplyPaymentPolicySnapshotAsync are built on ReadAsync and
 * ApplyPaymentPolicyFactsAsync.
 */
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Groups an order's key, current snapshot and payment rows with a returns flag; the canonical
/// order id and order number default to null when they are not supplied.
/// </summary>
internal sealed record LocalCurrentPaymentHistoryOrder(
    LocalCurrentOrderKey Key,
    LocalCurrentOrderSnapshot Current,
    ImmutableArray<LocalCurrentPaymentHistoryRow> Payments,
    bool HasKnownUnchangedReturns,
    int? CanonicalOrderId = null,
    string? OrderNumber = null);

internal interface ILocalCurrentOrderStore
{
    /// <summary>
    /// Builds a side effect from a verified journal context, bound to the caller's open connection
    /// and transaction.
    /// </summary>
    ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken);

    Task<LocalCurrentOrderReadResult> ReadAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long? requiredRevision = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns one page of payments between from and to, continuing from the given cursor, with at
    /// most pageSize as the page limit.
    /// </summary>
    Task<LocalPaymentHistoryPage> ReadPaymentPageAsync(
        int businessId, string nodeId, DateTimeOffset from, DateTimeOffset to, string? cursor,
        int pageSize, CancellationToken ct);

    Task<LocalCurrentOrderHistoryBatchApplyResult> ApplyHistoryBatchAsync(
        IReadOnlyList<LocalCurrentOrderHistoryBatch> batch,
        CancellationToken cancellationToken = default);

    Task<HybridEdgeLocalCurrentStateApplyResultV1> ApplyVerifiedFactsBatchAsync(
        IReadOnlyList<HybridEdgeLocalCurrentStateMaterializationV1> batch,
        HybridEdgeLocalCurrentStateStoreApplyModeV1 applyMode,
        CancellationToken cancellationToken = default);

    Task<LocalCurrentOrderPaymentPolicyReadResult> ReadPaymentPolicyAsync(
        int businessId,
        string nodeId,
        string paymentTypeStableSyncId,
        long? requiredRevision = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Same policy read as the overload above, but it runs on the caller's connection and
    /// transaction.
    /// </summary>
    Task<LocalCurrentOrderPaymentPolicyReadResult> ReadPaymentPolicyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string paymentTypeStableSyncId,
        long? requiredRevision = null,
        CancellationToken cancellationToken = default);

    /// <summary>Stores facts that current payment code cannot update by itself.</summary>
    Task ApplyPaymentPolicyFactsAsync(
        IReadOnlyList<LocalCurrentOrderPaymentPolicyFact> facts,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Transactional order read keyed by a full LocalCurrentOrderKey instead of separate business,
    /// node and stable id values.
    /// </summary>
    Task<LocalCurrentOrderReadResult> ReadAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        long? requiredRevision = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Wraps an accepted write as a journal V2 side effect; the next member wraps the same kind of
    /// write behind the local-current V1 side-effect interface.
    /// </summary>
    IHybridEdgeCommandJournalV2TransactionalSideEffect CreateApplyAcceptedTransactionalSideEffect(
        LocalCurrentOrderAcceptedWrite write);

    IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1 CreateApplyAcceptedLocalCurrentTransactionalSideEffectV1(
        LocalCurrentOrderAcceptedWrite write);

    /// <summary>
    /// Builds an invalidation of one order; it carries the revision the caller expects the order to
    /// be at and a reason, and migrationPending defaults to false.
    /// </summary>
    IHybridEdgeCommandJournalV2TransactionalSideEffect CreateInvalidateTransactionalSideEffect(
        LocalCurrentOrderKey key,
        long expectedRevision,
        string reason,
        bool migrationPending = false);

    /// <summary>
    /// Invalidation aimed at a table-merge binding instead of a single order key and revision.
    /// </summary>
    IHybridEdgeCommandJournalV2TransactionalSideEffect CreateInvalidateTableMergeTargetTransactionalSideEffect(
        LocalCurrentOrderTableMergeBindingV1 binding,
        string reason,
        bool migrationPending = false);

    /// <summary>
    /// By default no mapping is known, so null comes back for every canonical id.
    /// </summary>
    Task<string?> ReadStableIdByCanonicalIdAsync(
        int businessId,
        string nodeId,
        int canonicalOrderId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);

    /// <summary>
    /// By default nothing is seeded and false is returned.
    /// </summary>
    Task<bool> SeedVerifiedUnpaidOperationalOrderAsync(
        int businessId,
        string nodeId,
        HybridEdgeLocalOperationalOrderView order,
        CancellationToken cancellationToken)
        => Task.FromResult(false);

    /// <summary>
    /// By default the suffix is never proven, so a caller sees false for every head and revision.
    /// </summary>
    Task<bool> ProvesDiscountPreservingLocalPaymentSuffixAsync(
        LocalCurrentOrderReadResult head,
        long fromRevision,
        CancellationToken cancellationToken)
        => Task.FromResult(false);

    /// <summary>
    /// The default returns an empty list whatever ids or signed base versions are passed.
    /// </summary>
    Task<IReadOnlyList<LocalCurrentPaymentHistoryOrder>> ReadOperationalPaymentHistoryAsync(
        int businessId,
        string nodeId,
        IReadOnlyList<string> scopedOrderIds,
        CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, long>? signedBaseVersions = null)
        => Task.FromResult<IReadOnlyList<LocalCurrentPaymentHistoryOrder>>([]);

    Task<LocalCurrentExactPaymentHistory?> ReadExactPaymentHistoryAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<LocalCurrentExactPaymentHistory?>(null);

    /// <summary>
    /// Unless overridden, the screen read is exactly the plain exact-history read with the same
    /// arguments.
    /// </summary>
    Task<LocalCurrentExactPaymentHistory?> ReadExactPaymentHistoryForScreenAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        CancellationToken cancellationToken = default)
        => ReadExactPaymentHistoryAsync(businessId, nodeId, orderStableSyncId, cancellationToken);

    /// <summary>
    /// The default has no summary for any date and returns null.
    /// </summary>
    Task<LocalDayPaymentSummary?> ReadDayPaymentSummaryAsync(
        int businessId, string nodeId, DateOnly businessDate, CancellationToken ct)
        => Task.FromResult<LocalDayPaymentSummary?>(null);

    /// <summary>
    /// Default batch read: calls the single-order ReadAsync once per id. Results match the input
    /// order, and a duplicate id is read again. For example, ["a","b"] gives two reads, with a's
    /// result first; an empty list gives an empty result.
    /// </summary>
    async Task<IReadOnlyList<LocalCurrentOrderReadResult>> ReadManyAsync(
        int businessId,
        string nodeId,
        IReadOnlyList<string> orderStableSyncIds,
        CancellationToken cancellationToken = default)
    {
        // The list is presized to the id count, since exactly one result is added per id.
        List<LocalCurrentOrderReadResult> results = new(orderStableSyncIds.Count);
        foreach (string orderStableSyncId in orderStableSyncIds)
        {
            // Each read is awaited before the next starts, so reads run one at a time, never in
            // parallel.
            results.Add(await ReadAsync(
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false));
        }

        return results;
    }

    /// <summary>
    /// Reads only local-current keys that are candidates for Fiş i Aç projection. Implementations must not
    /// claim exhaustive coverage for older operational orders unless their read model is actually complete.
    /// </summary>
    Task<IReadOnlyList<LocalCurrentOrderKey>> ReadOperationalOrderKeysAsync(
        int businessId,
        string nodeId,
        int limit,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<LocalCurrentOrderKey>>([]);

    /// <summary>
    /// Reads local-current order identities for one verified restaurant table. This must include closed
    /// orders too, because merge history uses the exact source order id. These keys are not operational
    /// machine targets unless the caller combines them with a current active-order read.
    /// </summary>
    Task<IReadOnlyList<LocalCurrentOrderKey>?> ReadOperationalTableOrderKeysAsync(
        int businessId,
        string nodeId,
        string tableStableSyncId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<LocalCurrentOrderKey>?>(null);

    /// <summary>
    /// The default cannot list closed orders for the window and returns null.
    /// </summary>
    Task<LocalCurrentClosedOrderKeys?> ReadClosedOrderKeysAsync(
        int businessId,
        string nodeId,
        DateTimeOffset createdFromUtc,
        DateTimeOffset createdBeforeUtc,
        CancellationToken cancellationToken = default)
        => Task.FromResult<LocalCurrentClosedOrderKeys?>(null);

    /// <summary>
    /// The default returns null for every business date.
    /// </summary>
    Task<LocalDaySales?> ReadDaySalesAsync(
        int businessId, string nodeId, DateOnly businessDate, CancellationToken ct)
        => Task.FromResult<LocalDaySales?>(null);

    /// <summary>
    /// Returns null when the current store cannot prove whether an order has money facts that are not
    /// represented by its accepted cloud base. The caller must then choose the conservative refresh route.
    /// </summary>
    Task<bool?> ReadHasUnsyncedMoneyWorkAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<bool?>(null);

    /// <summary>
    /// Default snapshot apply: source is ignored, facts go through ApplyPaymentPolicyFactsAsync,
    /// and 0 is returned whatever was stored.
    /// </summary>
    async Task<int> ApplyPaymentPolicySnapshotAsync(
        LocalCurrentOrderPaymentPolicySnapshotSource source,
        IReadOnlyList<LocalCurrentOrderPaymentPolicyFact> facts,
        CancellationToken cancellationToken = default)
    {
        await ApplyPaymentPolicyFactsAsync(facts, cancellationToken).ConfigureAwait(false);
        return 0;
    }
}

/// <summary>
/// Ties a historical payment identity to its source operation, payment type, amount, currency code
/// and UTC occurrence time.
/// </summary>
internal sealed record LocalCurrentCanonicalPaymentAlias(
    string HistoricalIdentity,
    string SourceOperationId,
    string PaymentTypeStableSyncId,
    decimal Amount,
    string CurrencyCode,
    DateTimeOffset OccurredAtUtc);

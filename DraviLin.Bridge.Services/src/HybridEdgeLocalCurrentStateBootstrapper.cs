/*
 * Turns one batch of complete-history inputs for current orders into verified local current state
 * and never sends anything remote. RunOnceAsync allows one run at a time per instance. The core
 * run reads a batch, checks each input's identity and state, merges inputs that share a business,
 * node and order key into one materialization, and applies the batch to the local current-order
 * store. It may then persist inputs that need repair, and it commits the history cursor only after
 * that. Every recognised background failure returns a Deferred result and leaves the cursor where
 * it was, so the same inputs are read again on a later run. State-check refusals go to a shared
 * static logger, at most once per order version.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Extensions.Logging;
using Serilog;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Local-only bootstrap materialization for observed current orders. It maps
/// the retained active drain page into the verified-domain current-state
/// boundary and intentionally never sends or takes ownership of remote
/// payment, refund, stock, ordinal, or empty-complete-history proofs.
/// </summary>
internal sealed class HybridEdgeLocalCurrentStateBootstrapper
{
    /// <summary>
    /// Larger batches are rejected whole before any input is checked. The constant is internal so
    /// callers can size their reads to fit.
    /// </summary>
    internal const int MaximumBatchSize = 1024;
    private const int MaximumNodeIdLength = 128;
    /// <summary>
    /// Length limit for node ids, migration-pending order ids, ledger entry ids, allocation line
    /// ids and source kinds.
    /// </summary>
    private const int MaximumIdentityLength = 128;
    private const int MaximumSourceGenerationLength = 256;
    /// <summary>
    /// Limits both the lines on one order and the item allocations on one payment or refund entry.
    /// </summary>
    private const int MaximumOrderItems = 4096;
    /// <summary>
    /// Limits payment entries, refund entries, stock references and opaque stock movements for one
    /// candidate.
    /// </summary>
    private const int MaximumLedgerEntries = 8192;
    private const int MaximumStockReferences = 8192;
    /// <summary>
    /// Upper bound for IsMoney, and the symmetric bound for IsGenericDecimal.
    /// </summary>
    private const decimal MaximumMoney = 999_999_999.99m;
    /// <summary>
    /// Upper bound for line quantities and allocation quantities, and the symmetric bound for stock
    /// reference quantity deltas.
    /// </summary>
    private const decimal MaximumQuantity = 999_999m;

    /// <summary>
    /// Every defined fact bit. It is the "everything missing" mask for rows that carry no state,
    /// and IsValidFacts uses it to reject undefined bits.
    /// </summary>
    private static readonly HybridEdgeLocalCurrentStateFactSetV1 AllFacts =
        HybridEdgeLocalCurrentStateFactSetExtensionsV1.All(
            HybridEdgeLocalCurrentStateFactSetV1.None);

    /// <summary>
    /// Remembers which business, node, order and version combinations have already had a refusal
    /// logged. Only the keys matter; the byte value is ignored. The set is static, so every
    /// instance in the process shares it.
    /// </summary>
    private static readonly
        System.Collections.Concurrent.ConcurrentDictionary<
            (int BusinessId,
            string NodeId,
            string OrderStableSyncId,
            long Version),
            byte>
        StateCheckReported = new();

    /// <summary>
    /// Static and settable. It defaults to a null logger, so refusals are dropped until a real
    /// logger is assigned.
    /// </summary>
    internal static Microsoft.Extensions.Logging
            .ILogger StateCheckLogger
    { get; set; } = Microsoft.Extensions.Logging
        .Abstractions.NullLogger.Instance;

    /// <summary>
    /// A stable code and name pair that identifies which validation stage refused a candidate.
    /// Because it is a record, instances compare by value.
    /// </summary>
    internal sealed record StateCheck(
        string Code,
        string Name)
    {
        internal static readonly StateCheck OrderIdentity = new(
            "LCS01",
            "order-identity");

        internal static readonly StateCheck OrderShape = new(
            "LCS02",
            "order-shape");

        internal static readonly StateCheck OrderTotals = new(
            "LCS03",
            "order-totals");

        internal static readonly StateCheck VerifiedSource = new(
            "LCS04",
            "verified-source");

        internal static readonly StateCheck OrderLines = new(
            "LCS05",
            "order-lines");

        internal static readonly StateCheck PaymentLedger = new(
            "LCS06",
            "payment-ledger");

        internal static readonly StateCheck PaymentAllocation = new(
            "LCS07",
            "payment-allocation");

        internal static readonly StateCheck PaymentAllocationLineRepeated =
            new(
                "LCS08",
                "payment-allocation-line-repeated");

        internal static readonly StateCheck RefundLedger = new(
            "LCS09",
            "refund-ledger");

        internal static readonly StateCheck RefundAllocation = new(
            "LCS10",
            "refund-allocation");

        internal static readonly StateCheck RefundAllocationLineRepeated =
            new(
                "LCS11",
                "refund-allocation-line-repeated");

        internal static readonly StateCheck StockReferences = new(
            "LCS12",
            "stock-references");

        internal static readonly StateCheck OpaqueStockMovements = new(
            "LCS13",
            "opaque-stock-movements");

        /// <summary>
        /// Used in the log when a refusal carries no named check.
        /// </summary>
        internal static readonly StateCheck Unnamed = new(
            "LCS00",
            "unnamed");
    }

    /// <summary>
    /// The log arguments fill these placeholders by position. Stage gets the fixed text
    /// "state-check", Kind gets the check's name, Reason gets its code such as LCS03, and then come
    /// the order id and version.
    /// </summary>
    internal const string StateCheckRefusedMessage =
        "Cloud's copy of an order failed the Bridge's state check; " +
        "the Bridge keeps its own copy. " +
        "Stage={Stage}, Kind={Kind}, Reason={Reason}, Order={OrderSyncId}, " +
        "Version={Version}";

    /// <summary>
    /// When the dedup set reaches this size it is emptied, not trimmed. Memory stays bounded, but a
    /// key reported before the clear can be logged again.
    /// </summary>
    private const int MaximumStateCheckReports = 1024;

    /// <summary>
    /// Logs a warning for a candidate whose state failed validation, once per order version. Any
    /// non-fatal exception is swallowed so that logging cannot change the validation result.
    /// </summary>
    private static void ReportStateCheckRefusal(
        HybridEdgeLocalCurrentStateCandidateV1 candidate,
        StateCheck? failedCheck)
    {
        try
        {
            // The version is the logical revision, or else the order snapshot version, or else 0.
            // For example, a null LogicalRevision with order version 7 gives key version 7.
            var version = candidate.LogicalRevision
                ?? candidate.State?.Order?.Version ?? 0;

            // The count check and the clear are separate calls from TryAdd, so concurrent
            // reporters can each see the size just before it is cleared.
            if (StateCheckReported.Count >= MaximumStateCheckReports)
                StateCheckReported.Clear();

            // TryAdd returns false when this key was already reported, and the method then returns
            // without logging.
            if (!StateCheckReported.TryAdd(
                    (candidate.BusinessId,
                        candidate.NodeId,
                        candidate.OrderStableSyncId,
                        version),
                    0))
                return;

            // A null failed check is reported under the LCS00 "unnamed" entry.
            var check = failedCheck ?? StateCheck.Unnamed;
            StateCheckLogger.LogWarning(
                StateCheckRefusedMessage,
                "state-check",
                check.Name,
                check.Code,
                candidate.OrderStableSyncId,
                version);
        }
        catch (Exception exception)
            when (exception is not OutOfMemoryException
                            and not StackOverflowException
                            and not AccessViolationException)
        {
            // Reporting a refusal must never change the refusal it reports
            // or take the bootstrap path with it.
        }
    }

    /// <summary>
    /// Reads the next batch of complete-history inputs. A null or empty batch is handled as a
    /// separate case later in the run.
    /// </summary>
    private readonly Func<
        CancellationToken,
        ValueTask<IReadOnlyList<HybridEdgeLocalCurrentStateCompleteHistoryInputV1>>>
        _readCompleteHistoryBatchAsync;

    /// <summary>
    /// Receives the coalesced materializations and reports per-row outcomes that the run checks
    /// against the batch size.
    /// </summary>
    private readonly ILocalCurrentOrderStore _localCurrentOrderStore;

    /// <summary>
    /// Optional. When it is null, runs report Empty or Applied without moving any cursor.
    /// </summary>
    private readonly Func<CancellationToken, ValueTask>
        _commitHistoryCursorAsync;

    /// <summary>
    /// Optional. When it is null, any retry request, store deferral or conflict ends the run as
    /// Deferred with the apply result attached.
    /// </summary>
    private readonly Func<
        IReadOnlyList<HybridEdgeLocalCurrentStateCompleteHistoryInputV1>,
        CancellationToken,
        ValueTask>
        _persistHistoryRepairsAsync;

    /// <summary>
    /// One slot, so overlapping calls on the same instance wait for each other rather than
    /// interleaving reads, applies and cursor commits.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);

    /// <summary>
    /// The reader and the store are required. The cursor commit and repair persistence callbacks
    /// may be left out.
    /// </summary>
    internal HybridEdgeLocalCurrentStateBootstrapper(
        Func<
            CancellationToken,
            ValueTask<IReadOnlyList<HybridEdgeLocalCurrentStateCompleteHistoryInputV1>>>
            readCompleteHistoryBatchAsync,
        ILocalCurrentOrderStore localCurrentOrderStore,
        Func<CancellationToken, ValueTask>? commitHistoryCursorAsync = null,
        Func<
            IReadOnlyList<HybridEdgeLocalCurrentStateCompleteHistoryInputV1>,
            CancellationToken,
            ValueTask>? persistHistoryRepairsAsync = null)
    {
        _readCompleteHistoryBatchAsync = readCompleteHistoryBatchAsync
            ?? throw new ArgumentNullException(
                nameof(readCompleteHistoryBatchAsync));

        _localCurrentOrderStore = localCurrentOrderStore
            ?? throw new ArgumentNullException(
                nameof(localCurrentOrderStore));

        _commitHistoryCursorAsync = commitHistoryCursorAsync;
        _persistHistoryRepairsAsync = persistHistoryRepairsAsync;
    }

    internal async Task<HybridEdgeLocalCurrentStateBootstrapResultV1> RunOnceAsync(
        CancellationToken cancellationToken)
    {
        // If the token is cancelled while waiting, WaitAsync throws before the try block, so the
        // finally never releases a slot this call did not acquire.
        await _runGate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            return await RunOnceCoreAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Released on every exit, including exceptions and cancellation thrown from inside the
            // run.
            _runGate.Release();
        }
    }

    /// <summary>
    /// Runs in this order: read, empty-batch commit, size check, validation and coalescing, store
    /// apply, optional repair persistence, cursor commit. Each failure step returns before the
    /// cursor commit, so the cursor only advances after a fully handled batch.
    /// </summary>
    private async Task<HybridEdgeLocalCurrentStateBootstrapResultV1> RunOnceCoreAsync(
        CancellationToken cancellationToken)
    {
        // Checked before reading so that a cancelled run does not touch the source at all.
        cancellationToken.ThrowIfCancellationRequested();

        IReadOnlyList<HybridEdgeLocalCurrentStateCompleteHistoryInputV1>
            inputs;

        try
        {
            inputs = await _readCompleteHistoryBatchAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of this run's own token is rethrown here. An
            // OperationCanceledException from another token matches neither filter and propagates
            // unchanged.
            throw;
        }
        catch (Exception exception)
                when (IsBackgroundReadFailure(exception))
        {
            // Keep the existing cursor and retry later. Continuing with an
            // empty result could advance the durable cursor past unread
            // local current domain and delete the only retained source.
            return HybridEdgeLocalCurrentStateBootstrapResultV1.Deferred(
                "local_current_state_source_unavailable",
                0,
                0,
                0,
                0,
                null,
                0);
        }

        // Checked again after the read so that a cancellation arriving during the read does not
        // lead to an apply.
        cancellationToken.ThrowIfCancellationRequested();

        if (inputs is null)
        {
            // Fail closed at the trust boundary. A null batch is not proof
            // that there is no unread current local order.
            return HybridEdgeLocalCurrentStateBootstrapResultV1.Deferred(
                "local_current_state_source_null",
                0,
                0,
                0,
                0,
                null,
                0);
        }

        // An empty batch counts as proof that nothing is left to read. It is the only path that
        // commits the cursor without applying anything.
        if (inputs.Count == 0)
        {
            try
            {
                if (_commitHistoryCursorAsync is not null)
                {
                    await _commitHistoryCursorAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
                    when (IsBackgroundCursorCommitFailure(exception))
            {
                // If the commit fails, the empty batch is still reported as Deferred, so the next
                // run reads from the same cursor again.
                return HybridEdgeLocalCurrentStateBootstrapResultV1.Deferred(
                    "local_current_state_cursor_commit_deferred",
                    0,
                    0,
                    0,
                    0,
                    null,
                    0);
            }

            // Reached both when the commit succeeds and when no commit callback was given.
            return HybridEdgeLocalCurrentStateBootstrapResultV1.Empty(0);
        }

        // Rejected before evaluation, so both invalid counts are reported as zero. The cursor does
        // not move.
        if (inputs.Count > MaximumBatchSize)
        {
            return HybridEdgeLocalCurrentStateBootstrapResultV1.Rejected(
                "local_current_state_batch_too_large",
                inputs.Count,
                0,
                0);
        }

        // Invalid identities are dropped and counted. Inputs with invalid state are counted but
        // still take part, as identity-only rows.
        var materialization = BuildMaterializationBatch(
            inputs,
            out var invalidIdentityCount,
            out var invalidStateCount);

        // Every input failed the identity check. The batch is rejected and the cursor stays.
        if (materialization.Length == 0)
        {
            return HybridEdgeLocalCurrentStateBootstrapResultV1.Rejected(
                "local_current_state_batch_has_no_valid_identity",
                inputs.Count,
                invalidIdentityCount,
                invalidStateCount);
        }

        // Null inputs compare false here, so they never count as retry requests.
        var completeHistoryRetryRequestedCount = inputs.Count(input =>
            input?.RequiresCompleteHistoryRetry == true);

        HybridEdgeLocalCurrentStateApplyResultV1? applied;

        try
        {
            // The same merge mode is stamped on every materialization built in Coalesce and
            // CreateIdentityOnly.
            applied = await _localCurrentOrderStore
                .ApplyVerifiedFactsBatchAsync(
                    materialization,
                    HybridEdgeLocalCurrentStateStoreApplyModeV1
                        .MergeVerifiedFactsPreserveNewerLocalTail,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
                when (IsBackgroundApplyFailure(exception))
        {
            // Apply failures are logged at most once every 30,000 ms of TickCount64, across all
            // instances. For example, if the next allowed time is 0, a failure at t=50,000 logs
            // and sets it to 80,000; a failure at t=60,000 is skipped.
            var now = Environment.TickCount64;
            var lastLogAt = Interlocked.Read(ref _nextApplyFailureLogAt);

            // The compare-exchange succeeds for only one thread per window. A thread that lost the
            // race skips logging because the stored time it read has changed.
            if (now >= lastLogAt &&
                Interlocked.CompareExchange(
                    ref _nextApplyFailureLogAt,
                    now + 30_000,
                    lastLogAt) == lastLogAt)
            {
                Log.Warning(
                    exception,
                    "Local-current history materialization deferred. " +
                    "CandidateCount={CandidateCount}",
                    inputs.Count);
            }

            // Reports how many rows were prepared, so a retry can be compared against this
            // attempt.
            return HybridEdgeLocalCurrentStateBootstrapResultV1.Deferred(
                "local_current_state_store_apply_deferred",
                inputs.Count,
                materialization.Length,
                invalidIdentityCount,
                invalidStateCount,
                null,
                0);
        }

        // A result is trusted only when all five counts are non-negative and add up to the number
        // of materializations sent. Any other result defers without moving the cursor.
        if (applied is null || !IsValidApplyResult(
                applied,
                materialization.Length))
        {
            return HybridEdgeLocalCurrentStateBootstrapResultV1.Deferred(
                "local_current_state_store_apply_invalid_result",
                inputs.Count,
                materialization.Length,
                invalidIdentityCount,
                invalidStateCount,
                null,
                0);
        }

        // A batch is incomplete if any input asked for a complete-history retry, or the store
        // deferred or conflicted on any row.
        if (completeHistoryRetryRequestedCount > 0 ||
            applied.DeferredCount > 0 ||
            applied.ConflictCount > 0)
        {
            // Repairs are persisted only when a callback exists and no input failed the identity
            // check. Otherwise the run defers, attaches the apply result and leaves the cursor.
            if (_persistHistoryRepairsAsync is not null &&
                invalidIdentityCount == 0)
            {
                try
                {
                    // Chooses what to persist. With only retry requests, and no deferral, conflict
                    // or invalid state, just the inputs flagged for retry are persisted. If the
                    // store deferred or conflicted, or some state was invalid, the whole batch is
                    // persisted. The exception is when no state was invalid, the store reports
                    // only local-work deferrals, and every deferred order is found among the
                    // inputs; then only those inputs plus the retry-flagged ones are persisted.
                    var inputsToPersist =
                        applied.DeferredCount > 0 ||
                        applied.ConflictCount > 0 ||
                        invalidStateCount > 0
                            ? invalidStateCount == 0 &&
                              applied.IsOnlyLocalWorkDeferred &&
                              TrySelectLocalWorkRepairs(
                                  inputs,
                                  applied.LocalWorkDeferredOrders,
                                  out var localWorkRepairs)
                                    ? localWorkRepairs
                                    : inputs
                            : inputs
                                .Where(input =>
                                    input?.RequiresCompleteHistoryRetry ==
                                    true)
                                .ToArray();

                    // After a successful persist, control falls through to the cursor commit
                    // below, so the repaired inputs are not read again.
                    await _persistHistoryRepairsAsync(
                        inputsToPersist,
                        cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                        when (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception exception)
                        when (IsBackgroundCursorCommitFailure(exception))
                {
                    return HybridEdgeLocalCurrentStateBootstrapResultV1.Deferred(
                        "local_current_state_repair_persist_deferred",
                        inputs.Count,
                        materialization.Length,
                        invalidIdentityCount,
                        invalidStateCount,
                        null,
                        0);
                }
            }
            else
            {
                // The reason is "history_incomplete" when any input asked for a retry, and
                // "apply_incomplete" when only the store result made the batch incomplete.
                return HybridEdgeLocalCurrentStateBootstrapResultV1.Deferred(
                    completeHistoryRetryRequestedCount == 0
                        ? "local_current_state_cursor_apply_incomplete"
                        : "local_current_state_cursor_history_incomplete",
                    inputs.Count,
                    materialization.Length,
                    invalidIdentityCount,
                    invalidStateCount,
                    applied,
                    completeHistoryRetryRequestedCount);
            }
        }

        // Reached only when the batch was fully applied or its repair inputs were persisted.
        try
        {
            if (_commitHistoryCursorAsync is not null)
            {
                await _commitHistoryCursorAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
                when (IsBackgroundCursorCommitFailure(exception))
        {
            // The complete materialization has already been idempotently
            // stored. Keeping the older safe cursor is the fail-closed choice
            // if the durable follow-up fails.
            return HybridEdgeLocalCurrentStateBootstrapResultV1.Deferred(
                "local_current_state_cursor_commit_deferred",
                inputs.Count,
                materialization.Length,
                invalidIdentityCount,
                invalidStateCount,
                null,
                0);
        }

        // The reason text changes when some inputs asked for a complete-history retry that was
        // satisfied by persisting repairs.
        return HybridEdgeLocalCurrentStateBootstrapResultV1.Applied(
            completeHistoryRetryRequestedCount == 0
                ? "local_current_state_batch_applied"
                : "local_current_state_batch_applied_retry_complete_history",
            inputs.Count,
            materialization.Length,
            invalidIdentityCount,
            invalidStateCount,
            applied,
            completeHistoryRetryRequestedCount);
    }

    /// <summary>
    /// Same behaviour as RunOnceAsync, including the one-run-at-a-time gate.
    /// </summary>
    internal Task<HybridEdgeLocalCurrentStateBootstrapResultV1> BootstrapAsync(
        CancellationToken cancellationToken)
    {
        return RunOnceAsync(cancellationToken);
    }

    /// <summary>
    /// Converts each input to a candidate, evaluates it, groups the evaluated candidates by
    /// identity key and coalesces each group into one materialization. The output order does not
    /// depend on the input order.
    /// </summary>
    private static ImmutableArray<HybridEdgeLocalCurrentStateMaterializationV1>
        BuildMaterializationBatch(
            IReadOnlyList<HybridEdgeLocalCurrentStateCompleteHistoryInputV1> inputs,
            out int invalidIdentityCount,
            out int invalidStateCount)
    {
        invalidIdentityCount = 0;
        invalidStateCount = 0;
        var evaluated = new List<EvaluatedCandidate>(inputs.Count);

        foreach (var input in inputs)
        {
            // A null input stays a null candidate, and Evaluate marks it as having no valid
            // identity.
            HybridEdgeLocalCurrentStateCandidateV1? legacyCandidate = input is
                null
                ? null
                : HybridEdgeLocalCurrentStateCandidateV1
                    .FromCompleteHistory(input);

            var value = Evaluate(legacyCandidate);

            // Inputs that fail the identity check cannot be grouped, so they are counted and left
            // out entirely.
            if (!value.HasValidIdentity)
            {
                invalidIdentityCount++;
                continue;
            }

            // A refusal is counted and reported only when the candidate actually carried state.
            // Candidates without state, or with a non-Complete disposition, are not treated as
            // refusals. Either way the value is kept so that its identity still reaches the store.
            if (!value.HasValidState && legacyCandidate?.State is not null)
            {
                invalidStateCount++;
                ReportStateCheckRefusal(
                    legacyCandidate,
                    value.FailedCheck);
            }

            evaluated.Add(value);
        }

        var builder = ImmutableArray.CreateBuilder<
            HybridEdgeLocalCurrentStateMaterializationV1>();

        // Groups use ordinal comparison on both string parts of the key. Sorting by business id,
        // then node id, then order id gives a deterministic batch order.
        var groups = evaluated.GroupBy(
            value => value.IdentityKey,
            HybridEdgeLocalCurrentStateIdentityKeyComparer.Instance)
            .OrderBy(value => value.Key.BusinessId)
            .ThenBy(value => value.Key.NodeId, StringComparer.Ordinal)
            .ThenBy(value => value.Key.OrderStableSyncId, StringComparer.Ordinal);

        foreach (var group in groups)
        {
            builder.Add(Coalesce(group));
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Checks a candidate's identity first. If the identity is valid, it then checks the state.
    /// Fact masks are cleared whenever the state cannot be applied.
    /// </summary>
    private static EvaluatedCandidate Evaluate(
        HybridEdgeLocalCurrentStateCandidateV1? candidate)
    {
        if (candidate is null)
        {
            return EvaluatedCandidate.Invalid;
        }

        // An identity counts as migration-pending if either the candidate's flag or its source
        // disposition says so.
        var migrationPending = candidate.IsMigrationPendingIdentity ||
            candidate.SourceDisposition ==
            HybridEdgeLocalCurrentStateSourceDispositionV1.MigrationPending;
        var canonicalOrderSyncId = IsCanonicalGuid(
            candidate.OrderStableSyncId);

        var boundedOrderSyncId = IsBounded(
            candidate.OrderStableSyncId,
            MaximumIdentityLength);

        // Migration-pending order ids only need to be bounded, well-formed strings. All other
        // order ids must be canonical GUIDs.
        var validOrderSyncId =
            candidate.SourceDisposition ==
                HybridEdgeLocalCurrentStateSourceDispositionV1
                    .MigrationPending || migrationPending
                    ? boundedOrderSyncId
                    : canonicalOrderSyncId;

        // An identity key exists only if every check passes. One example: if the same bit is set
        // in both AvailableFacts and MissingFacts, the candidate has no identity and is dropped as
        // invalid.
        HybridEdgeLocalCurrentStateIdentityKey? identityKey =
            IsBounded(candidate.NodeId, MaximumIdentityLength) &&
            validOrderSyncId &&
            candidate.BusinessId > 0 &&
            candidate.CanonicalOrderId is null or > 0 &&
            candidate.ObservedAggregateVersion is null or (> 0 and not long.MaxValue) &&
            candidate.LogicalRevision is null or (> 0 and not long.MaxValue) &&
            IsValidFacts(candidate.AvailableFacts) &&
            IsValidFacts(candidate.MissingFacts) &&
            (candidate.AvailableFacts & candidate.MissingFacts) ==
                HybridEdgeLocalCurrentStateFactSetV1.None &&
            IsOptionalBounded(
                candidate.SourceGenerationId,
                MaximumSourceGenerationLength) &&
            IsOptionalBounded(
                candidate.SourceWatermark,
                MaximumSourceGenerationLength) &&
            IsOptionalBounded(
                candidate.SourceKind,
                MaximumIdentityLength) &&
            IsOptionalSha256(candidate.SourcePayloadSha256) &&
            Enum.IsDefined(candidate.SourceDisposition)
            ? new HybridEdgeLocalCurrentStateIdentityKey(
                candidate.BusinessId,
                candidate.NodeId,
                candidate.OrderStableSyncId)
            : null;

        // The candidate is still returned with all facts marked missing, so the caller can count
        // it.
        if (!identityKey.HasValue)
        {
            return new EvaluatedCandidate(
                candidate,
                default,
                false,
                false,
                null,
                null,
                migrationPending,
                HybridEdgeLocalCurrentStateFactSetV1.None,
                AllFacts);
        }

        // A state failure does not remove the identity. The candidate continues with HasValidState
        // false and the failed check recorded.
        var canApplyState = TryValidateState(
            candidate,
            out var stateVersion,
            out var stateHash,
            out var usableFacts,
            out var missingFacts,
            out var failedCheck);

        // Identity-applicable rows deliberately withhold state. Their state,
        // retry, availability, and verified materializer fields are filler and
        // are ignored by store merge and refresh behavior. Keep them out of the
        // exact filler deduplication group by masking every field the store
        // ignores for this source disposition.
        if (!canApplyState ||
            candidate.SourceDisposition !=
            HybridEdgeLocalCurrentStateSourceDispositionV1.Complete)
        {
            usableFacts = HybridEdgeLocalCurrentStateFactSetV1.None;
            missingFacts = AllFacts;
        }

        // FailedCheck is kept only for refused state, so ReportStateCheckRefusal never sees a
        // stale value from a state that passed.
        return new EvaluatedCandidate(
            candidate,
            identityKey.Value,
            true,
            canApplyState,
            stateVersion,
            stateHash,
            migrationPending,
            usableFacts,
            missingFacts)
        {
            FailedCheck = canApplyState ? null : failedCheck
        };
    }

    /// <summary>
    /// Merges every candidate for one order key into a single materialization. It picks the
    /// highest-version Complete state with usable facts. If peers with the same version disagree,
    /// or no usable state exists, it falls back to an identity-only row.
    /// </summary>
    private static HybridEdgeLocalCurrentStateMaterializationV1 Coalesce(
        IEnumerable<EvaluatedCandidate> values)
    {
        var group = values.ToArray();
        // One migration-pending candidate marks the whole group as migration-pending.
        var migrationPending = group.Any(value => value.HasMigrationPendingIdentity);
        // The highest state version wins. Among equal versions, the ordinally smallest snapshot
        // hash wins. A null version or hash sorts as 0 or the empty string.
        var stateCandidates = group
            .Where(value =>
                value.HasValidState &&
                value.Candidate.SourceDisposition ==
                    HybridEdgeLocalCurrentStateSourceDispositionV1.Complete &&
                value.Candidate.State is not null &&
                value.UsableFacts != HybridEdgeLocalCurrentStateFactSetV1.None)
            .OrderByDescending(value => value.StateVersion ?? 0)
            .ThenBy(value => value.StateHash ?? string.Empty, StringComparer.Ordinal)
            .ToArray();
        var selectedState = stateCandidates.FirstOrDefault();

        if (selectedState is not null)
        {
            var selectedVersion = selectedState.StateVersion ?? 0;
            // All usable candidates with the winning version. They must agree before their facts
            // are combined.
            var sameVersion = stateCandidates.Where(value =>
                (value.StateVersion ?? 0) == selectedVersion).ToArray();

            // A different snapshot hash, order, flags, item returns or history at the same version
            // makes the group Incomplete with every fact missing.
            if (sameVersion.Any(value => !EquivalentDomainState(selectedState, value)) ||
                sameVersion.Any(value => !EquivalentHistory(selectedState, value)))
            {
                return CreateIdentityOnly(
                    group,
                    HybridEdgeLocalCurrentStateSourceDispositionV1.Incomplete,
                    migrationPending,
                    AllFacts);
            }

            // EvaluatedCandidate equality includes the original DTO and every
            // availability bit. Choosing its deterministic representative lets
            // order-only, revision-only, and sidecar-only delivery attempts
            // coalesce into one exact current state without weakening fact
            // selection or history equivalence.
            selectedState = sameVersion
                .OrderByDescending(value => CountFacts(value.UsableFacts))
                .ThenBy(
                    value => value.StateHash ?? string.Empty,
                    StringComparer.Ordinal)
                .First();

            // Usable facts are the union over all peers with the same version.
            var usableFacts = sameVersion.Aggregate(
                HybridEdgeLocalCurrentStateFactSetV1.None,
                (facts, value) => facts | value.UsableFacts);

            // The missing set is every fact not usable anywhere, plus any fact that every peer
            // marked missing. For example, if the union is {A} and peers marked {B,C} and {B}
            // missing, the result is all facts except A, together with B.
            var missingFacts =
                (AllFacts & ~usableFacts) |
                sameVersion.Aggregate(AllFacts, (facts, value) =>
                    facts & value.MissingFacts);

            var state = selectedState.Candidate.State!;
            // Null unless the whole group names exactly one positive canonical order id.
            var canonicalOrderId = SelectCanonicalOrderId(group);

            return new HybridEdgeLocalCurrentStateMaterializationV1(
                selectedState.Candidate.BusinessId,
                selectedState.Candidate.NodeId,
                selectedState.Candidate.OrderStableSyncId,
                canonicalOrderId,
                selectedVersion,
                SelectSourceWatermark(sameVersion),
                state,
                usableFacts,
                missingFacts,
                selectedState.Candidate.SourceDisposition,
                migrationPending,
                HybridEdgeLocalCurrentStateStoreApplyModeV1
                    .MergeVerifiedFactsPreserveNewerLocalTail,
                SelectSourceKind(sameVersion),
                SelectSharedSourceGenerationId(sameVersion),
                SelectSharedSourcePayloadSha256(sameVersion),
                MergePaymentHistory(sameVersion),
                MergeRefundHistory(sameVersion),
                MergeStockReferences(sameVersion),
                MergeOpaqueStockMovements(sameVersion),
                selectedState.Candidate.DisplayIdentity,
                selectedState.Candidate.CloudSidecars);
        }

        // Without usable state, the order of precedence is migration-pending, then Incomplete (if
        // any candidate was Incomplete or had invalid state), then Missing.
        var downgraded = migrationPending
            ? HybridEdgeLocalCurrentStateSourceDispositionV1.MigrationPending
            : group.Any(value =>
                value.Candidate.SourceDisposition ==
                HybridEdgeLocalCurrentStateSourceDispositionV1.Incomplete ||
                    !value.HasValidState)
            ? HybridEdgeLocalCurrentStateSourceDispositionV1.Incomplete
            : HybridEdgeLocalCurrentStateSourceDispositionV1.Missing;

        return CreateIdentityOnly(
            group,
            downgraded,
            migrationPending,
            AllFacts);
    }

    /// <summary>
    /// Builds a row that carries only identity, canonical order id and the best observed version.
    /// It has no state, no usable facts and empty history arrays.
    /// </summary>
    private static HybridEdgeLocalCurrentStateMaterializationV1 CreateIdentityOnly(
        IReadOnlyCollection<EvaluatedCandidate> group,
        HybridEdgeLocalCurrentStateSourceDispositionV1 disposition,
        bool migrationPending,
        HybridEdgeLocalCurrentStateFactSetV1 missingFacts)
    {
        // All members share one identity key, so the first member supplies business, node and
        // order id.
        var first = group.First();

        // For each candidate, the logical revision is used if present, else the observed aggregate
        // version. The largest valid value wins; values of 0 or less and long.MaxValue are
        // ignored. If nothing is valid the result is null.
        var observedVersion = group.Select(value =>
                value.Candidate.LogicalRevision ??
                    value.Candidate.ObservedAggregateVersion)
            .Where(value => value is > 0 and not long.MaxValue)
            .OrderByDescending(value => value ?? 0)
            .FirstOrDefault();

        return new HybridEdgeLocalCurrentStateMaterializationV1(
            first.Candidate.BusinessId,
            first.Candidate.NodeId,
            first.Candidate.OrderStableSyncId,
            SelectCanonicalOrderId(group),
            observedVersion,
            null,
            null,
            HybridEdgeLocalCurrentStateFactSetV1.None,
            missingFacts,
            disposition,
            migrationPending,
            HybridEdgeLocalCurrentStateStoreApplyModeV1
                .MergeVerifiedFactsPreserveNewerLocalTail,
            "identity-only-current-state-v1",
            null,
            null,
            default,
            default,
            default,
            default,
            null,
            null);
    }

    /// <summary>
    /// A value is returned only when every candidate has the same one, and null counts as a value.
    /// For example, "g1" together with null gives two distinct values and therefore null.
    /// </summary>
    private static string? SelectSharedSourceGenerationId(
        IReadOnlyCollection<EvaluatedCandidate> values)
    {
        var shared = values
            .Select(value => value.Candidate.SourceGenerationId)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        return shared.Length == 1 ? shared[0] : null;
    }

    /// <summary>
    /// Same rule as the generation id: one shared value or null.
    /// </summary>
    private static string? SelectSharedSourcePayloadSha256(
        IReadOnlyCollection<EvaluatedCandidate> values)
    {
        var shared = values
            .Select(value => value.Candidate.SourcePayloadSha256)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        return shared.Length == 1 ? shared[0] : null;
    }

    /// <summary>
    /// The ordinally smallest non-empty kind, or the verified-history kind if no candidate has one.
    /// </summary>
    private static string? SelectSourceKind(
        IReadOnlyCollection<EvaluatedCandidate> values)
    {
        return values
            .Select(value => value.Candidate.SourceKind)
            .Where(value => value?.Length > 0)
            .OrderBy(value => value, StringComparer.Ordinal)
            .FirstOrDefault() ?? "verified-current-history-v1";
    }

    /// <summary>
    /// The ordinally smallest non-empty watermark, or the empty string if none.
    /// </summary>
    private static string? SelectSourceWatermark(
        IReadOnlyCollection<EvaluatedCandidate> values)
    {
        return values
            .Select(value => value.Candidate.SourceWatermark)
            .Where(value => value?.Length > 0)
            .OrderBy(value => value, StringComparer.Ordinal)
            .FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Only candidates with usable payment history contribute. Entries are deduplicated by
    /// persistent id, choosing by source kind and then sync id, and the result is sorted by id so
    /// its order is stable.
    /// </summary>
    private static ImmutableArray<HybridEdgeLocalCurrentStatePaymentHistoryFactV1>
        MergePaymentHistory(
            IReadOnlyCollection<EvaluatedCandidate> values)
    {
        return values
            .Where(value => value.UsableFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.PaymentHistory))
            .SelectMany(value => value.Candidate.PaymentHistory)
            .GroupBy(
                value => value.PersistentPaymentId,
                StringComparer.Ordinal)
            .Select(group => group
                .OrderBy(value => value.SourceKind, StringComparer.Ordinal)
                .ThenBy(value => value.PaymentStableSyncId ?? string.Empty, StringComparer.Ordinal)
                .First())
            .OrderBy(
                value => value.PersistentPaymentId,
                StringComparer.Ordinal)
            .ToImmutableArray();
    }

    /// <summary>
    /// Same merge as payments, keyed by persistent refund id, with the refund sync id as the
    /// tie-breaker.
    /// </summary>
    private static ImmutableArray<HybridEdgeLocalCurrentStateRefundHistoryFactV1>
        MergeRefundHistory(
            IReadOnlyCollection<EvaluatedCandidate> values)
    {
        return values
            .Where(value => value.UsableFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.RefundHistory))
            .SelectMany(value => value.Candidate.RefundHistory)
            .GroupBy(
                value => value.PersistentRefundId,
                StringComparer.Ordinal)
            .Select(group => group
                .OrderBy(value => value.SourceKind, StringComparer.Ordinal)
                .ThenBy(value => value.RefundStableSyncId ?? string.Empty, StringComparer.Ordinal)
                .First())
            .OrderBy(
                value => value.PersistentRefundId,
                StringComparer.Ordinal)
            .ToImmutableArray();
    }

    /// <summary>
    /// Any candidate whose stock reference array is set contributes, whatever its usable facts.
    /// Entries are deduplicated by reference id and the result is sorted by that id.
    /// </summary>
    private static ImmutableArray<HybridEdgeLocalCurrentStateStockReferenceFactV1>
        MergeStockReferences(
            IReadOnlyCollection<EvaluatedCandidate> values)
    {
        return values
            .Where(value => !value.Candidate.StockMovementReferences.IsDefault)
            .SelectMany(value => value.Candidate.StockMovementReferences)
            .GroupBy(
                value => value.PersistentReferenceId,
                StringComparer.Ordinal)
            .Select(group => group
                .OrderBy(value => value.SourceKind, StringComparer.Ordinal)
                .ThenBy(value => value.OrderItemStableSyncId, StringComparer.Ordinal)
                .First())
            .OrderBy(value => value.PersistentReferenceId,
                StringComparer.Ordinal)
            .ToImmutableArray();
    }

    /// <summary>
    /// Only candidates with usable opaque movements contribute. The result is sorted by occurrence
    /// time and then by movement id.
    /// </summary>
    private static ImmutableArray<HybridEdgeLocalCurrentStateOpaqueStockMovementFactV1>
        MergeOpaqueStockMovements(
            IReadOnlyCollection<EvaluatedCandidate> values)
    {
        return values
            .Where(value => value.UsableFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.OpaqueStockMovements))
            .Where(value => !value.Candidate.OpaqueStockMovements.IsDefault)
            .SelectMany(value => value.Candidate.OpaqueStockMovements)
            .GroupBy(
                value => value.PersistentMovementId,
                StringComparer.Ordinal)
            .Select(group => group
                .OrderBy(value => value.SourceKind, StringComparer.Ordinal)
                .ThenBy(value => value.HistoricalIdentity, StringComparer.Ordinal)
                .First())
            .OrderBy(value => value.OccurredAtUtc)
            .ThenBy(value => value.PersistentMovementId,
                StringComparer.Ordinal)
            .ToImmutableArray();
    }

    /// <summary>
    /// Distinct positive ids only. Two different ids make the result null.
    /// </summary>
    private static int? SelectCanonicalOrderId(
        IReadOnlyCollection<EvaluatedCandidate> group)
    {
        var values = group
            .Select(value => value.Candidate.CanonicalOrderId)
            .Where(value => value is > 0)
            .Select(value => value!.Value)
            .Distinct()
            .ToArray();

        return values.Length == 1 ? values[0] : null;
    }

    /// <summary>
    /// Two same-version states are equivalent when the version, snapshot hash, order, revenue
    /// center and every listed flag match. Item returns are compared only when both candidates have
    /// that fact usable.
    /// </summary>
    private static bool EquivalentDomainState(
        EvaluatedCandidate left,
        EvaluatedCandidate right)
    {
        if (left.StateVersion != right.StateVersion ||
            !string.Equals(left.StateHash, right.StateHash, StringComparison.Ordinal) ||
            left.Candidate.State is not { } leftState ||
            right.Candidate.State is not { } rightState ||
            !Equals(leftState.Order, rightState.Order) ||
            !string.Equals(
                leftState.RevenueCenterStableSyncId,
                rightState.RevenueCenterStableSyncId,
                StringComparison.Ordinal) ||
            leftState.HasCustomerOrOpenAccountLedgerHistory !=
                rightState.HasCustomerOrOpenAccountLedgerHistory ||
            leftState.IsCourierCollection !=
                rightState.IsCourierCollection ||
            leftState.HasUnsupportedPaymentHistory !=
                rightState.HasUnsupportedPaymentHistory ||
            leftState.IsLocallyCreated != rightState.IsLocallyCreated ||
            leftState.HasQualifiedItemReturnCollection !=
                rightState.HasQualifiedItemReturnCollection ||
            leftState.HasItemReturnCollectionDisqualifier !=
                rightState.HasItemReturnCollectionDisqualifier)
        {
            return false;
        }

        return !left.UsableFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.ItemReturns) ||
            !right.UsableFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.ItemReturns) ||
            Equals(leftState.ItemReturns, rightState.ItemReturns);
    }

    /// <summary>
    /// Each kind of history is compared only when both sides carry it. Payment and refund history
    /// count only when usable; stock arrays count whenever they are set. A one-sided history never
    /// breaks equivalence.
    /// </summary>
    private static bool EquivalentHistory(
        EvaluatedCandidate left,
        EvaluatedCandidate right)
    {
        if (left.UsableFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.PaymentHistory) &&
            right.UsableFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.PaymentHistory) &&
            !EquivalentPaymentHistory(
                left.Candidate.PaymentHistory,
                right.Candidate.PaymentHistory))
        {
            return false;
        }

        if (left.UsableFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.RefundHistory) &&
            right.UsableFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.RefundHistory) &&
            !EquivalentRefundHistory(
                left.Candidate.RefundHistory,
                right.Candidate.RefundHistory))
        {
            return false;
        }

        var leftHasStock = !left.Candidate.StockMovementReferences.IsDefault;
        var rightHasStock = !right.Candidate.StockMovementReferences.IsDefault;

        if (leftHasStock && rightHasStock &&
            !EquivalentStockReferences(
                left.Candidate.StockMovementReferences,
                right.Candidate.StockMovementReferences))
        {
            return false;
        }

        var leftHasOpaqueStock =
            !left.Candidate.OpaqueStockMovements.IsDefault;

        var rightHasOpaqueStock =
            !right.Candidate.OpaqueStockMovements.IsDefault;

        return !leftHasOpaqueStock ||
            !rightHasOpaqueStock ||
            EquivalentOpaqueStockMovements(
                left.Candidate.OpaqueStockMovements,
                right.Candidate.OpaqueStockMovements);
    }

    /// <summary>
    /// Equal length plus finding every left id on the right gives a one-to-one match. Validation
    /// has already rejected duplicate ids, so building the dictionary cannot meet a repeated key.
    /// </summary>
    private static bool EquivalentPaymentHistory(
        ImmutableArray<HybridEdgeLocalCurrentStatePaymentHistoryFactV1> left,
        ImmutableArray<HybridEdgeLocalCurrentStatePaymentHistoryFactV1> right)
    {
        if (left.IsDefault || right.IsDefault ||
            left.Length != right.Length)
        {
            return false;
        }

        var rightById = right.ToDictionary(
            value => value.PersistentPaymentId,
            StringComparer.Ordinal);

        foreach (var value in left)
        {
            if (!rightById.TryGetValue(
                    value.PersistentPaymentId,
                    out var other) ||
                !string.Equals(
                    value.PaymentStableSyncId,
                    other.PaymentStableSyncId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    value.SourceOperationId,
                    other.SourceOperationId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    value.PaymentTypeStableSyncId,
                    other.PaymentTypeStableSyncId,
                    StringComparison.Ordinal) ||
                value.Amount != other.Amount ||
                value.CapturedAmount != other.CapturedAmount ||
                !string.Equals(
                    value.CurrencyCode,
                    other.CurrencyCode,
                    StringComparison.Ordinal) ||
                !string.Equals(value.Status, other.Status, StringComparison.Ordinal) ||
                value.OccurredAtUtc != other.OccurredAtUtc ||
                !string.Equals(
                    value.SourceKind,
                    other.SourceKind,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    value.TenderCategory,
                    other.TenderCategory,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    value.CollectionMode,
                    other.CollectionMode,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    value.IdempotencyKey,
                    other.IdempotencyKey,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    value.ResultSha256,
                    other.ResultSha256,
                    StringComparison.Ordinal) ||
                !EquivalentAllocations(
                    value.ItemAllocations,
                    other.ItemAllocations))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Same id-keyed comparison as payments, over the refund fields and their allocations.
    /// </summary>
    private static bool EquivalentRefundHistory(
        ImmutableArray<HybridEdgeLocalCurrentStateRefundHistoryFactV1> left,
        ImmutableArray<HybridEdgeLocalCurrentStateRefundHistoryFactV1> right)
    {
        if (left.IsDefault || right.IsDefault ||
            left.Length != right.Length)
        {
            return false;
        }

        var rightById = right.ToDictionary(
            value => value.PersistentRefundId,
            StringComparer.Ordinal);

        foreach (var value in left)
        {
            if (!rightById.TryGetValue(
                    value.PersistentRefundId,
                    out var other) ||
                !string.Equals(
                    value.RefundStableSyncId,
                    other.RefundStableSyncId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    value.SourceOperationId,
                    other.SourceOperationId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    value.PersistentPaymentId,
                    other.PersistentPaymentId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    value.PaymentSourceOperationId,
                    other.PaymentSourceOperationId,
                    StringComparison.Ordinal) ||
                value.Amount != other.Amount ||
                !string.Equals(
                    value.CurrencyCode,
                    other.CurrencyCode,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    value.Status,
                    other.Status,
                    StringComparison.Ordinal) ||
                value.OccurredAtUtc != other.OccurredAtUtc ||
                !string.Equals(
                    value.SourceKind,
                    other.SourceKind,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    value.Reason,
                    other.Reason,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    value.IdempotencyKey,
                    other.IdempotencyKey,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    value.ResultSha256,
                    other.ResultSha256,
                    StringComparison.Ordinal) ||
                !EquivalentAllocations(
                    value.ItemAllocations,
                    other.ItemAllocations))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Entries are compared field by field, matched by persistent reference id.
    /// </summary>
    private static bool EquivalentStockReferences(
        ImmutableArray<HybridEdgeLocalCurrentStateStockReferenceFactV1> left,
        ImmutableArray<HybridEdgeLocalCurrentStateStockReferenceFactV1> right)
    {
        if (left.IsDefault || right.IsDefault || left.Length != right.Length)
        {
            return false;
        }

        var rightById = right.ToDictionary(
            value => value.PersistentReferenceId,
            StringComparer.Ordinal);

        foreach (var value in left)
        {
            if (!rightById.TryGetValue(value.PersistentReferenceId, out var other) ||
                !string.Equals(
                    value.SourceOperationId,
                    other.SourceOperationId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    value.OrderItemStableSyncId,
                    other.OrderItemStableSyncId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    value.MovementStableSyncId,
                    other.MovementStableSyncId,
                    StringComparison.Ordinal) ||
                value.QuantityDelta != other.QuantityDelta ||
                !string.Equals(value.Reason, other.Reason, StringComparison.Ordinal) ||
                value.OccurredAtUtc != other.OccurredAtUtc ||
                !string.Equals(value.SourceKind, other.SourceKind, StringComparison.Ordinal) ||
                !string.Equals(
                    value.ResultSha256,
                    other.ResultSha256,
                    StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Movements are matched by id and then compared with the record's own Equals, not field by
    /// field.
    /// </summary>
    private static bool EquivalentOpaqueStockMovements(
        ImmutableArray<HybridEdgeLocalCurrentStateOpaqueStockMovementFactV1> left,
        ImmutableArray<HybridEdgeLocalCurrentStateOpaqueStockMovementFactV1> right)
    {
        if (left.IsDefault || right.IsDefault || left.Length != right.Length)
        {
            return false;
        }

        var rightById = right.ToDictionary(
            value => value.PersistentMovementId,
            StringComparer.Ordinal);

        return left.All(value => rightById.TryGetValue(
                   value.PersistentMovementId,
                   out var other) &&
               Equals(value, other));
    }

    /// <summary>
    /// Two absent allocation arrays count as equal. One absent and one present do not.
    /// </summary>
    private static bool EquivalentAllocations(
        ImmutableArray<HybridEdgeLocalCurrentStateItemAllocationV1> left,
        ImmutableArray<HybridEdgeLocalCurrentStateItemAllocationV1> right)
    {
        if (left.IsDefault || right.IsDefault)
        {
            return left.IsDefault && right.IsDefault;
        }

        if (left.Length != right.Length)
        {
            return false;
        }

        // Keyed by ledger entry and order line. Validation rejects a repeated line under the same
        // entry, so keys are unique. Tuple equality compares the strings ordinally.
        var rightByKey = right.ToDictionary(
            value => (value.LedgerEntryPersistentId, value.OrderItemStableSyncId),
            value => value);

        return left.All(value => rightByKey.TryGetValue(
                   (value.LedgerEntryPersistentId,
                   value.OrderItemStableSyncId),
                   out var other) &&
               value.Quantity == other.Quantity &&
               value.UnitPrice == other.UnitPrice &&
               value.TotalAmount == other.TotalAmount);
    }

    /// <summary>
    /// Counts the set bits. For example, 0b1011 gives 1+1+0+1 = 3. Coalesce uses the count to
    /// choose the representative with the most facts.
    /// </summary>
    private static int CountFacts(
        HybridEdgeLocalCurrentStateFactSetV1 facts)
    {
        var value = (int)facts;
        var count = 0;

        while (value != 0)
        {
            count += value & 1;
            value >>= 1;
        }

        return count;
    }

    /// <summary>
    /// Runs the stages in order: identity, shape, totals, revenue center, verified source, lines,
    /// then history. It stops at the first failure and records that stage. On success it returns
    /// the order version, the snapshot hash and the narrowed fact masks.
    /// </summary>
    private static bool TryValidateState(
        HybridEdgeLocalCurrentStateCandidateV1 candidate,
        out long? stateVersion,
        out string? stateHash,
        out HybridEdgeLocalCurrentStateFactSetV1 usableFacts,
        out HybridEdgeLocalCurrentStateFactSetV1 missingFacts,
        out StateCheck? failedCheck)
    {
        stateVersion = null;
        stateHash = null;
        usableFacts = HybridEdgeLocalCurrentStateFactSetV1.None;
        missingFacts = AllFacts;
        failedCheck = null;
        var state = candidate.State;
        var order = state?.Order;

        // Missing and migration-pending dispositions can never carry applicable state. The
        // snapshot's own order id must equal the candidate's.
        if (state is null || order is null ||
            candidate.SourceDisposition is
                HybridEdgeLocalCurrentStateSourceDispositionV1.Missing or
                HybridEdgeLocalCurrentStateSourceDispositionV1.MigrationPending ||
            !IsCanonicalGuid(candidate.OrderStableSyncId) ||
            !string.Equals(
                candidate.OrderStableSyncId,
                order.OrderStableSyncId,
                StringComparison.Ordinal) ||
            order.Version <= 0 ||
            order.Version == long.MaxValue ||
            !IsSha256(order.SnapshotHash))
        {
            failedCheck = StateCheck.OrderIdentity;
            return false;
        }

        // Any monetary field that is negative, too large or has more than two decimals fails the
        // order-shape check.
        if (!IsCurrency(order.CurrencyCode) ||
            !IsBounded(order.OrderType, 64) ||
            !IsBounded(order.Status, 64) ||
            order.Items.IsDefault ||
            order.Items.Length > MaximumOrderItems ||
            !IsMoney(order.AmountDue) ||
            !IsMoney(order.AmountPaid) ||
            !IsMoney(order.ChangeAmount) ||
            !IsMoney(order.DiscountAmount) ||
            !IsMoney(order.FinalAmount) ||
            !IsMoney(order.TaxAmount) ||
            !IsMoney(order.TotalAmount))
        {
            failedCheck = StateCheck.OrderShape;
            return false;
        }

        // Exact decimal equality. For example, a final amount of 100.00 with 60.00 paid and 40.00
        // due passes; 60.00 with 40.01 fails.
        if (order.FinalAmount != order.AmountPaid + order.AmountDue)
        {
            failedCheck = StateCheck.OrderTotals;
            return false;
        }

        // A missing revenue center is allowed. One that is present must be a canonical GUID.
        if (state.RevenueCenterStableSyncId is not null &&
            !IsCanonicalGuid(state.RevenueCenterStableSyncId))
        {
            failedCheck = StateCheck.OrderShape;
            return false;
        }

        // A Complete source must match the snapshot's version exactly. Its available and missing
        // facts together must cover every bit, and it must name a generation, a watermark and a
        // known history source kind.
        if (candidate.SourceDisposition ==
                HybridEdgeLocalCurrentStateSourceDispositionV1.Complete &&
            (candidate.LogicalRevision != order.Version ||
                (candidate.AvailableFacts | candidate.MissingFacts) !=
                    AllFacts ||
                !IsBounded(
                    candidate.SourceGenerationId,
                    MaximumSourceGenerationLength) ||
                !IsBounded(
                    candidate.SourceWatermark,
                    MaximumSourceGenerationLength) ||
                !IsCompleteSourceKind(candidate.SourceKind)))
        {
            failedCheck = StateCheck.VerifiedSource;
            return false;
        }

        // Line ids must be unique within the order. The second occurrence of an id fails the lines
        // check.
        var lineIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var line in order.Items)
        {
            if (line is null ||
                !IsCanonicalGuid(line.OrderItemStableSyncId) ||
                line.Version <= 0 ||
                line.Version == long.MaxValue ||
                !IsQuantity(line.Quantity) ||
                !IsQuantity(line.QuantityPaid) ||
                line.QuantityPaid > line.Quantity ||
                !IsMoney(line.TotalPrice) ||
                line.SelectedOptions.IsDefault ||
                !lineIds.Add(line.OrderItemStableSyncId))
            {
                failedCheck = StateCheck.OrderLines;
                return false;
            }
        }

        var availableFacts = candidate.AvailableFacts;

        // Item returns that do not match the order exactly are dropped from the usable facts
        // rather than refusing the whole state.
        if (availableFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.ItemReturns))
        {
            if (state.ItemReturns is null ||
                !state.ItemReturns.IsExactFor(order))
            {
                availableFacts &=
                    ~HybridEdgeLocalCurrentStateFactSetV1.ItemReturns;
            }
        }

        // Failing history refuses the state. Passing history may still remove allocation facts
        // from the mask.
        if (!TryValidateHistory(
                candidate,
                order,
                ref availableFacts,
                out failedCheck))
        {
            return false;
        }

        stateVersion = order.Version;
        stateHash = order.SnapshotHash;
        usableFacts = availableFacts;
        // Anything not usable is missing, and so is anything the candidate itself declared
        // missing.
        missingFacts = (AllFacts & ~usableFacts) | candidate.MissingFacts;
        return true;
    }

    /// <summary>
    /// Validates only the histories that were requested, except stock references, which are checked
    /// whenever they are present. Allocation facts are removed when the matching ledger is not
    /// requested or some entry lacks allocations.
    /// </summary>
    private static bool TryValidateHistory(
        HybridEdgeLocalCurrentStateCandidateV1 candidate,
        PosOpenOrderSnapshot order,
        ref HybridEdgeLocalCurrentStateFactSetV1 requestedFacts,
        out StateCheck? failedCheck)
    {
        failedCheck = null;

        bool paymentResult = false;

        if (requestedFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.PaymentHistory) &&
            !TryValidatePaymentHistory(
                candidate.PaymentHistory,
                order,
                out paymentResult,
                out failedCheck))
        {
            return false;
        }

        // For example, if payment history is requested and valid but one entry has no allocations,
        // paymentResult is false and PaymentItemAllocations is removed from the mask.
        if (!requestedFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.PaymentHistory) ||
            (requestedFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.PaymentItemAllocations) &&
                !paymentResult))
        {
            requestedFacts &=
                ~HybridEdgeLocalCurrentStateFactSetV1
                    .PaymentItemAllocations;
        }

        bool refundResult = false;

        if (requestedFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.RefundHistory) &&
            !TryValidateRefundHistory(
                candidate.RefundHistory,
                order,
                out refundResult,
                out failedCheck))
        {
            return false;
        }

        if (!requestedFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.RefundHistory) ||
            (requestedFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.RefundItemAllocations) &&
                !refundResult))
        {
            requestedFacts &=
                ~HybridEdgeLocalCurrentStateFactSetV1
                    .RefundItemAllocations;
        }

        // References supplied without the fact being requested are still checked. Invalid
        // references refuse the state.
        if ((requestedFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.StockMovementReferences) ||
             !candidate.StockMovementReferences.IsDefault) &&
            !TryValidateStockReferences(
                candidate.StockMovementReferences,
                order))
        {
            failedCheck = StateCheck.StockReferences;
            return false;
        }

        if (requestedFacts.HasFlag(
                HybridEdgeLocalCurrentStateFactSetV1.OpaqueStockMovements) &&
            !TryValidateOpaqueStockMovements(candidate, order))
        {
            failedCheck = StateCheck.OpaqueStockMovements;
            return false;
        }

        return true;
    }

    /// <summary>
    /// The failed check starts as the ledger stage, so every early return reports LCS06 unless an
    /// allocation failure replaces it.
    /// </summary>
    private static bool TryValidatePaymentHistory(
        ImmutableArray<HybridEdgeLocalCurrentStatePaymentHistoryFactV1> facts,
        PosOpenOrderSnapshot order,
        out bool itemAllocationsAvailable,
        out StateCheck? failedCheck)
    {
        failedCheck = StateCheck.PaymentLedger;

        // Computed before the default check. Any null entry or any entry without allocations makes
        // allocations unavailable.
        itemAllocationsAvailable = !facts.IsDefault &&
            facts.All(value => value is not null && !value.ItemAllocations.IsDefault);

        if (facts.IsDefault ||
            facts.Length > MaximumLedgerEntries)
        {
            return false;
        }

        var identities = new HashSet<string>(StringComparer.Ordinal);

        foreach (var value in facts)
        {
            // Ids must be unique, the amount must be positive, and any captured amount must not
            // exceed the amount. Every entry must use the order's currency and a UTC timestamp.
            if (value is null ||
                !IsBounded(value.PersistentPaymentId, MaximumIdentityLength) ||
                !identities.Add(value.PersistentPaymentId) ||
                !IsOptionalBounded(value.PaymentStableSyncId, MaximumIdentityLength) ||
                !IsOptionalBounded(value.SourceOperationId, MaximumIdentityLength) ||
                !IsOptionalBounded(value.PaymentTypeStableSyncId, MaximumIdentityLength) ||
                !IsMoney(value.Amount) ||
                value.Amount <= 0 ||
                value.CapturedAmount is { } capturedAmount &&
                    (!IsMoney(capturedAmount) ||
                        capturedAmount > value.Amount) ||
                !IsCurrency(value.CurrencyCode) ||
                !string.Equals(
                    value.CurrencyCode,
                    order.CurrencyCode,
                    StringComparison.Ordinal) ||
                !IsBounded(value.Status, 64) ||
                !IsHistorySourceKind(value.SourceKind) ||
                !IsOptionalBounded(value.TenderCategory, 64) ||
                !IsOptionalBounded(value.CollectionMode, 64) ||
                !IsOptionalBounded(value.IdempotencyKey, MaximumSourceGenerationLength) ||
                !IsOptionalSha256(value.ResultSha256) ||
                !IsUtc(value.OccurredAtUtc))
            {
                return false;
            }

            // Payments may carry amount-only allocations, which have zero quantity.
            if (!TryValidateAllocations(
                    value.ItemAllocations,
                    value.PersistentPaymentId,
                    order,
                    out var repeated,
                    allowAmountOnly: true))
            {
                // A repeated line gets its own check code. Every other allocation fault reports
                // the general payment allocation check.
                failedCheck = repeated
                    ? StateCheck.PaymentAllocationLineRepeated
                    : StateCheck.PaymentAllocation;

                return false;
            }
        }

        failedCheck = null;
        return true;
    }

    /// <summary>
    /// Mirrors the payment check under refund codes, with a longer reason limit and no captured
    /// amount.
    /// </summary>
    private static bool TryValidateRefundHistory(
        ImmutableArray<HybridEdgeLocalCurrentStateRefundHistoryFactV1> facts,
        PosOpenOrderSnapshot order,
        out bool itemAllocationsAvailable,
        out StateCheck? failedCheck)
    {
        failedCheck = StateCheck.RefundLedger;

        itemAllocationsAvailable = !facts.IsDefault &&
            facts.All(value => value is not null && !value.ItemAllocations.IsDefault);

        if (facts.IsDefault ||
            facts.Length > MaximumLedgerEntries)
        {
            return false;
        }

        var identities = new HashSet<string>(StringComparer.Ordinal);

        foreach (var value in facts)
        {
            if (value is null ||
                !IsBounded(value.PersistentRefundId, MaximumIdentityLength) ||
                !identities.Add(value.PersistentRefundId) ||
                !IsOptionalBounded(value.RefundStableSyncId, MaximumIdentityLength) ||
                !IsOptionalBounded(value.SourceOperationId, MaximumIdentityLength) ||
                !IsOptionalBounded(value.PersistentPaymentId, MaximumIdentityLength) ||
                !IsOptionalBounded(value.PaymentSourceOperationId, MaximumIdentityLength) ||
                !IsMoney(value.Amount) ||
                value.Amount <= 0 ||
                !IsCurrency(value.CurrencyCode) ||
                !string.Equals(
                    value.CurrencyCode,
                    order.CurrencyCode,
                    StringComparison.Ordinal) ||
                !IsBounded(value.Status, 64) ||
                !IsHistorySourceKind(value.SourceKind) ||
                !IsOptionalBounded(value.Reason, 2_048) ||
                !IsOptionalBounded(value.IdempotencyKey, MaximumSourceGenerationLength) ||
                !IsOptionalSha256(value.ResultSha256) ||
                !IsUtc(value.OccurredAtUtc))
            {
                return false;
            }

            // Refund allocations must always have a positive quantity.
            if (!TryValidateAllocations(
                    value.ItemAllocations,
                    value.PersistentRefundId,
                    order,
                    out var repeated,
                    allowAmountOnly: false))
            {
                failedCheck = repeated
                    ? StateCheck.RefundAllocationLineRepeated
                    : StateCheck.RefundAllocation;

                return false;
            }
        }

        failedCheck = null;
        return true;
    }

    /// <summary>
    /// Each reference must point at a line on this order and have a unique id. The signed delta
    /// must lie within plus or minus the quantity limit with at most four decimals: -1.25 passes,
    /// 1.00005 fails.
    /// </summary>
    private static bool TryValidateStockReferences(
        ImmutableArray<HybridEdgeLocalCurrentStateStockReferenceFactV1> facts,
        PosOpenOrderSnapshot order)
    {
        if (facts.IsDefault ||
            facts.Length > MaximumLedgerEntries)
        {
            return false;
        }

        var lineIds = order.Items
            .Select(item => item.OrderItemStableSyncId)
            .ToHashSet(StringComparer.Ordinal);

        var identities = new HashSet<string>(StringComparer.Ordinal);

        foreach (var value in facts)
        {
            if (value is null ||
                !IsBounded(value.PersistentReferenceId, MaximumIdentityLength) ||
                !identities.Add(value.PersistentReferenceId) ||
                !IsOptionalBounded(value.SourceOperationId, MaximumIdentityLength) ||
                !IsBounded(value.OrderItemStableSyncId, MaximumIdentityLength) ||
                !lineIds.Contains(value.OrderItemStableSyncId) ||
                !IsOptionalBounded(value.MovementStableSyncId, MaximumIdentityLength) ||
                value.QuantityDelta is < -MaximumQuantity or > MaximumQuantity ||
                decimal.Round(value.QuantityDelta, 4, MidpointRounding.ToZero) !=
                    value.QuantityDelta ||
                !IsOptionalBounded(value.Reason, MaximumSourceGenerationLength) ||
                !IsHistorySourceKind(value.SourceKind) ||
                !IsOptionalSha256(value.ResultSha256) ||
                !IsUtc(value.OccurredAtUtc))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Besides bounds and uniqueness of both the movement id and the historical identity, each
    /// stored hash must equal the hash recomputed from the transport form of the movement.
    /// </summary>
    private static bool TryValidateOpaqueStockMovements(
        HybridEdgeLocalCurrentStateCandidateV1 candidate,
        PosOpenOrderSnapshot order)
    {
        var facts = candidate.OpaqueStockMovements;

        if (facts.IsDefault || facts.Length > MaximumLedgerEntries)
        {
            return false;
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        var historicalIdentities =
            new HashSet<string>(StringComparer.Ordinal);

        foreach (var value in facts)
        {
            // A null ReferenceId or SupplierId is allowed. CanonicalOrderId must equal the
            // candidate's, and two nulls count as equal.
            if (value is null ||
                !IsBounded(value.PersistentMovementId,
                    MaximumIdentityLength) ||
                !ids.Add(value.PersistentMovementId) ||
                !IsBounded(value.HistoricalIdentity,
                    MaximumIdentityLength) ||
                !historicalIdentities.Add(value.HistoricalIdentity) ||
                !IsOptionalBounded(value.SourceOperationId,
                    MaximumIdentityLength) ||
                value.CanonicalStockMovementId <= 0 ||
                value.IngredientId <= 0 ||
                value.UnitId <= 0 ||
                !IsBounded(value.MovementType, 50) ||
                !IsGenericDecimal(value.QuantityDelta) ||
                !IsOptionalGenericDecimal(value.RequestedQuantityChange) ||
                !IsOptionalGenericDecimal(value.CostAtTime) ||
                !IsOptionalGenericDecimal(value.TotalCost) ||
                !IsOptionalBounded(value.ReferenceType, 50) ||
                value.ReferenceId is <= 0 ||
                !IsOptionalBounded(value.ReferenceNumber, 100) ||
                !IsOptionalBounded(value.Notes, 500) ||
                !IsOptionalBounded(value.Reason, 50) ||
                !IsOptionalGenericDecimal(value.StockBefore) ||
                !IsOptionalGenericDecimal(value.StockAfter) ||
                value.SupplierId is <= 0 ||
                value.CanonicalOrderId !=
                    candidate.CanonicalOrderId ||
                !IsOptionalCanonicalGuid(value.CreatedByUserId) ||
                !IsOptionalBounded(value.CreatedByUserName, 100) ||
                !IsUtc(value.OccurredAtUtc) ||
                !IsHistorySourceKind(value.SourceKind) ||
                !IsSha256(value.SourceFactSha256) ||
                !string.Equals(
                    value.SourceFactSha256,
                    HybridEdgeLocalCurrentOrderHistoryContractV1
                        .ComputeOpaqueStockMovementSourceFactSha256(
                            ToTransportOpaqueStockMovement(value)),
                    StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Copies every field into the transport record in the order the contract's hash function reads
    /// them.
    /// </summary>
    private static HybridEdgeLocalCurrentOrderHistoryOpaqueStockMovementV1
        ToTransportOpaqueStockMovement(
            HybridEdgeLocalCurrentStateOpaqueStockMovementFactV1 fact)
    {
        return new HybridEdgeLocalCurrentOrderHistoryOpaqueStockMovementV1(
            fact.PersistentMovementId,
            fact.SourceKind,
            fact.HistoricalIdentity,
            fact.SourceOperationId,
            fact.CanonicalStockMovementId,
            fact.IngredientId,
            fact.UnitId,
            fact.MovementType,
            fact.QuantityDelta,
            fact.RequestedQuantityChange,
            fact.CostAtTime,
            fact.TotalCost,
            fact.ReferenceType,
            fact.ReferenceId,
            fact.ReferenceNumber,
            fact.Notes,
            fact.Reason,
            fact.StockBefore,
            fact.StockAfter,
            fact.SupplierId,
            fact.CanonicalOrderId,
            fact.CreatedByUserId,
            fact.CreatedByUserName,
            fact.OccurredAtUtc,
            fact.SourceFactSha256);
    }

    /// <summary>
    /// An absent allocation array is valid. lineRepeated is set only when the same line appears
    /// twice under one entry.
    /// </summary>
    private static bool TryValidateAllocations(
        ImmutableArray<HybridEdgeLocalCurrentStateItemAllocationV1> allocations,
        string ledgerEntryPersistentId,
        PosOpenOrderSnapshot order,
        out bool lineRepeated,
        bool allowAmountOnly = false)
    {
        lineRepeated = false;

        if (allocations.IsDefault)
        {
            return true;
        }

        if (allocations.Length > MaximumOrderItems)
        {
            return false;
        }

        var lineIds = order.Items
            .Select(item => item.OrderItemStableSyncId)
            .ToHashSet(StringComparer.Ordinal);

        var seenLineIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var value in allocations)
        {
            // Every allocation must belong to the entry being validated and name a line that
            // exists on the order.
            if (value is null ||
                !string.Equals(
                    value.LedgerEntryPersistentId,
                    ledgerEntryPersistentId,
                    StringComparison.Ordinal) ||
                !IsBounded(value.OrderItemStableSyncId, MaximumIdentityLength) ||
                !lineIds.Contains(value.OrderItemStableSyncId))
            {
                return false;
            }

            if (!seenLineIds.Add(value.OrderItemStableSyncId))
            {
                lineRepeated = true;
                return false;
            }

            // Zero quantity is allowed only in amount-only mode, with unit price 0 and a positive
            // total. For example, a payment allocation of 0 × 0 with total 5.00 passes; the same
            // allocation on a refund fails.
            if (!IsQuantity(value.Quantity) ||
                value.Quantity == 0 &&
                    (!allowAmountOnly ||
                        value.UnitPrice != 0 ||
                        value.TotalAmount <= 0) ||
                !IsMoney(value.UnitPrice) ||
                !IsMoney(value.TotalAmount))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The three source kinds accepted for history entries, compared case-sensitively.
    /// </summary>
    private static bool IsHistorySourceKind(string sourceKind)
    {
        return string.Equals(
                sourceKind,
                "verified-current-history-v1",
                StringComparison.Ordinal) ||
            string.Equals(
                sourceKind,
                "historical-api-domain-v1",
                StringComparison.Ordinal) ||
            string.Equals(
                sourceKind,
                "historical-api-v1",
                StringComparison.Ordinal);
    }

    private static bool IsCompleteSourceKind(string? sourceKind)
    {
        return IsHistorySourceKind(sourceKind);
    }

    /// <summary>
    /// Rejects any bit outside the defined fact set.
    /// </summary>
    private static bool IsValidFacts(
        HybridEdgeLocalCurrentStateFactSetV1 facts)
    {
        return (facts & ~AllFacts) == HybridEdgeLocalCurrentStateFactSetV1.None;
    }

    /// <summary>
    /// The string must be non-empty, within the limit, free of leading or trailing whitespace,
    /// already in NFC form and free of control characters. For example, " a" fails because trimming
    /// changes it.
    /// </summary>
    private static bool IsBounded(string? value, int maximumLength)
    {
        return value is { Length: > 0 } &&
            value.Length <= maximumLength &&
            string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
            value.IsNormalized(NormalizationForm.FormC) &&
            !value.Any(char.IsControl);
    }

    private static bool IsOptionalBounded(string? value, int maximumLength)
    {
        return value is null || IsBounded(value, maximumLength);
    }

    /// <summary>
    /// Accepts only the lowercase hyphenated form, and rejects the all-zero GUID. An uppercase GUID
    /// parses but fails because the "D" format writes lowercase.
    /// </summary>
    private static bool IsCanonicalGuid(string? value)
    {
        return Guid.TryParseExact(value, "D", out var guid) &&
            guid != Guid.Empty &&
            string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);
    }

    private static bool IsOptionalCanonicalGuid(string? value)
    {
        return value is null || IsCanonicalGuid(value);
    }

    /// <summary>
    /// Exactly 64 lowercase hex digits. Uppercase digits fail.
    /// </summary>
    private static bool IsSha256(string? value)
    {
        return value?.Length == 64 &&
            value.All(character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    private static bool IsOptionalSha256(string? value)
    {
        return value is null || IsSha256(value);
    }

    /// <summary>
    /// Exactly three ASCII uppercase letters.
    /// </summary>
    private static bool IsCurrency(string? value)
    {
        return value?.Length == 3 &&
            value.All(character => character is >= 'A' and <= 'Z');
    }

    /// <summary>
    /// Zero up to the money limit with at most two decimals. For example, 1.005 rounds to 1.01 and
    /// so fails.
    /// </summary>
    private static bool IsMoney(decimal value)
    {
        return value is >= 0 and <= MaximumMoney &&
            decimal.Round(value, 2, MidpointRounding.AwayFromZero) == value;
    }

    /// <summary>
    /// Signed, within plus or minus the money limit, with at most six decimals.
    /// </summary>
    private static bool IsGenericDecimal(decimal value)
    {
        return value is >= -MaximumMoney and <= MaximumMoney &&
            decimal.Round(value, 6, MidpointRounding.ToZero) == value;
    }

    private static bool IsOptionalGenericDecimal(decimal? value)
    {
        return value is null || IsGenericDecimal(value.Value);
    }

    /// <summary>
    /// Non-negative, within the quantity limit, with at most four decimals.
    /// </summary>
    private static bool IsQuantity(decimal value)
    {
        return value is >= 0 and <= MaximumQuantity &&
            decimal.Round(value, 4, MidpointRounding.ToZero) == value;
    }

    /// <summary>
    /// Any non-zero offset fails, even when it denotes the same instant.
    /// </summary>
    private static bool IsUtc(DateTimeOffset value)
    {
        return value.Offset == TimeSpan.Zero;
    }

    /// <summary>
    /// Selects the inputs for locally deferred orders plus any input flagged for retry. It returns
    /// true only if something was selected and every deferred order id was found among the inputs.
    /// For example, deferred {A,B} with inputs A and a retry-flagged C selects both but returns
    /// false, because B was never seen, so the caller persists the whole batch.
    /// </summary>
    private static bool TrySelectLocalWorkRepairs(
        IReadOnlyList<HybridEdgeLocalCurrentStateCompleteHistoryInputV1> inputs,
        ImmutableArray<string> deferredOrders,
        out IReadOnlyList<HybridEdgeLocalCurrentStateCompleteHistoryInputV1>
            selected)
    {
        var deferred = new HashSet<string>(deferredOrders, StringComparer.Ordinal);
        var persisted = new HashSet<string>(StringComparer.Ordinal);
        var presentedRepairs =
            new List<HybridEdgeLocalCurrentStateCompleteHistoryInputV1>();

        foreach (var input in inputs)
        {
            if (input is null)
            {
                continue;
            }

            if (deferred.Contains(input.OrderStableSyncId))
            {
                persisted.Add(input.OrderStableSyncId);
                presentedRepairs.Add(input);
            }
            else if (input.RequiresCompleteHistoryRetry)
            {
                presentedRepairs.Add(input);
            }
        }

        selected = presentedRepairs;

        return presentedRepairs.Count > 0 &&
            persisted.Count == deferred.Count;
    }

    /// <summary>
    /// Every row must be counted exactly once. For example, 3 applied and 1 replayed is valid for 4
    /// materializations. Overflow counts as invalid rather than wrapping.
    /// </summary>
    private static bool IsValidApplyResult(
        HybridEdgeLocalCurrentStateApplyResultV1 result,
        int expectedCount)
    {
        if (result.AppliedCount < 0 ||
            result.ReplayedCount < 0 ||
            result.SkippedOlderCount < 0 ||
            result.DeferredCount < 0 ||
            result.ConflictCount < 0)
        {
            return false;
        }

        try
        {
            return checked(
                result.AppliedCount +
                result.ReplayedCount +
                result.SkippedOlderCount +
                result.DeferredCount +
                result.ConflictCount) == expectedCount;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Read failures also include malformed JSON and cryptographic failures, on top of the failure
    /// types used for apply and cursor commit.
    /// </summary>
    private static bool IsBackgroundReadFailure(Exception exception)
    {
        return exception is System.IO.InvalidDataException or
            System.Text.Json.JsonException or
            System.Security.Cryptography.CryptographicException or
            System.IO.IOException or
            ArgumentException or
            InvalidOperationException;
    }

    /// <summary>
    /// Only these exception types become a Deferred result; anything else propagates out of the
    /// run.
    /// </summary>
    private static bool IsBackgroundApplyFailure(Exception exception)
    {
        return exception is System.IO.InvalidDataException or
            System.IO.IOException or
            ArgumentException or
            InvalidOperationException;
    }

    private static bool IsBackgroundCursorCommitFailure(Exception exception)
    {
        // Cursor commit follows an applied materialization. A failure here
        // keeps the older cursor and defers instead of propagating out of
        // current-state delivery.
        return exception is System.IO.InvalidDataException or
            System.IO.IOException or
            ArgumentException or
            InvalidOperationException;
    }

    /// <summary>
    /// Static, so the 30-second log window applies across instances. It holds the TickCount64 time
    /// at which the next apply-failure log is allowed, starting at 0.
    /// </summary>
    private static long _nextApplyFailureLogAt;
    /// <summary>
    /// The result of evaluating one candidate. A record, so it compares by value over the candidate
    /// reference and every field.
    /// </summary>
    private sealed record EvaluatedCandidate(
        HybridEdgeLocalCurrentStateCandidateV1 Candidate,
        HybridEdgeLocalCurrentStateIdentityKey IdentityKey,
        bool HasValidIdentity,
        bool HasValidState,
        long? StateVersion,
        string? StateHash,
        bool HasMigrationPendingIdentity,
        HybridEdgeLocalCurrentStateFactSetV1 UsableFacts,
        HybridEdgeLocalCurrentStateFactSetV1 MissingFacts)
    {
        internal StateCheck? FailedCheck { get; init; }

        /// <summary>
        /// Built with a null candidate and no identity, so BuildMaterializationBatch drops it
        /// before anything reads the candidate.
        /// </summary>
        internal static EvaluatedCandidate Invalid => new(
            null!,
            default,
            false,
            false,
            null,
            null,
            false,
            HybridEdgeLocalCurrentStateFactSetV1.None,
            AllFacts);
    }

    /// <summary>
    /// Groups candidates by business, node and order id. The comparer below defines equality for
    /// grouping.
    /// </summary>
    private readonly record struct HybridEdgeLocalCurrentStateIdentityKey(
        int BusinessId,
        string NodeId,
        string OrderStableSyncId);

    /// <summary>
    /// Compares both strings ordinally, so ids that differ only in case form separate groups.
    /// </summary>
    private sealed class HybridEdgeLocalCurrentStateIdentityKeyComparer :
        IEqualityComparer<HybridEdgeLocalCurrentStateIdentityKey>
    {
        internal static readonly HybridEdgeLocalCurrentStateIdentityKeyComparer
            Instance = new();

        public bool Equals(
            HybridEdgeLocalCurrentStateIdentityKey left,
            HybridEdgeLocalCurrentStateIdentityKey right)
        {
            return left.BusinessId == right.BusinessId &&
                string.Equals(left.NodeId, right.NodeId, StringComparison.Ordinal) &&
                string.Equals(
                    left.OrderStableSyncId,
                    right.OrderStableSyncId,
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Hashes with the same ordinal rules as Equals, so equal keys always hash alike.
        /// </summary>
        public int GetHashCode(
            HybridEdgeLocalCurrentStateIdentityKey value)
        {
            return HashCode.Combine(
                value.BusinessId,
                StringComparer.Ordinal.GetHashCode(value.NodeId),
                StringComparer.Ordinal.GetHashCode(
                    value.OrderStableSyncId));
        }
    }
}

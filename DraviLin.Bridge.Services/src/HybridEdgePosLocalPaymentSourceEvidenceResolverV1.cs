/*
 * Resolves the evidence that a locally recorded cash or manual payment needs before a later refund
 * or reversal, starting from one of four sources: the current order store, the payment's entry in
 * the active overlay chain, a retained copy of the payment create, or a signed server target
 * alone. Both ResolveAsync overloads check the request, try each source in turn and hand the
 * overlay entries to the static Resolve. Resolve validates the source, builds an immutable state
 * from the local ledger or the signed target, then folds each later entry through FoldEntry with
 * `with` copies. Every fold checks its amounts against the running state and must end exactly on
 * the requested order version.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transitions;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Rebuilds payment source evidence for one locally recorded cash or manual payment and replays
/// later order changes on top of it. Every inconsistency throws InvalidDataException instead of
/// returning partial evidence; a null result means no source exists here and no signed target names
/// it.
/// </summary>
internal sealed class HybridEdgePosLocalPaymentSourceEvidenceResolverV1
{
    /// <summary>
    /// Optional. When it is null, HasNewerCurrentOrderAsync always answers false and both
    /// ResolveAsync overloads go straight to the overlay store.
    /// </summary>
    private readonly LocalCurrentOrderStore? _currentOrders;
    /// <summary>
    /// Required store that supplies the active chain and the retained and canonicalized payment
    /// reads used when the current order store has no answer.
    /// </summary>
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;

    /// <summary>
    /// The overlay store is mandatory and a null one throws ArgumentNullException here; the current
    /// order store may be omitted and then stays null for the life of the instance.
    /// </summary>
    public HybridEdgePosLocalPaymentSourceEvidenceResolverV1(
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        LocalCurrentOrderStore? currentOrders = null)
    {
        _currentOrders = currentOrders;
        _overlayStore = overlayStore
            ?? throw new ArgumentNullException(nameof(overlayStore));
    }

    /// <summary>
    /// Reports whether the current order store holds a revision strictly above the one the caller
    /// expects. For example expectedRevision 5 with a stored revision 6 gives true, while a stored
    /// 5 or 4 gives false.
    /// </summary>
    internal async Task<bool> HasNewerCurrentOrderAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedRevision,
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // Without a current order store there is nothing newer to report.
        if (_currentOrders is null)
        {
            return false;
        }
        // With a connection the read goes through the caller's connection and transaction, so it
        // sees rows that transaction has already written; without one a standalone read is used.
        // The transaction is passed as given, even when it is null.
        var current = connection is null
            ? await _currentOrders.ReadAsync(
                businessId, nodeId, orderStableSyncId,
                cancellationToken: cancellationToken).ConfigureAwait(false)
            : await _currentOrders.ReadAsync(
                connection, transaction,
                new LocalCurrentOrderKey(businessId, nodeId, orderStableSyncId),
                cancellationToken: cancellationToken).ConfigureAwait(false);
        // A row still being migrated, or an unavailable one, never counts as newer, so callers
        // fall back to the overlay evidence instead of rejecting.
        return current.IsAvailable && !current.MigrationPending &&
            current.Current is { } value && value.Revision > expectedRevision;
    }

    /// <summary>
    /// Sources are tried in a fixed order: current order store, active chain, retained payment
    /// create, canonicalized source, and finally a signed target alone inside Resolve. The first
    /// source that yields evidence wins. Request validation runs before any store is read, so
    /// malformed input never reaches a store.
    /// </summary>
    internal async Task<HybridEdgePosLocalPaymentSourceEvidenceV1?>
        ResolveAsync(
            int businessId,
            string nodeId,
            string orderStableSyncId,
            string sourcePaymentOperationId,
            long expectedOrderVersion,
            PosPaymentPolicyPayloadV1 policy,
            string? expectedPaymentTypeStableSyncId,
            PosPaymentReversalTargetsPayloadV2? baseTargets,
            CancellationToken cancellationToken,
            bool requireLatestActiveVersion = true)
    {
        // A null policy throws ArgumentNullException; every other bad argument is reported by
        // ValidateRequest as InvalidDataException.
        ArgumentNullException.ThrowIfNull(policy);
        ValidateRequest(
            businessId,
            nodeId,
            orderStableSyncId,
            sourcePaymentOperationId,
            expectedOrderVersion,
            expectedPaymentTypeStableSyncId);
        // The current order store is consulted first; a null result falls through to the overlay
        // chain rather than failing, so both sources stay usable during migration.
        if (_currentOrders is not null)
        {
            // The current order store is given the same expected version, policy and expected
            // tender that the overlay path checks, so both paths answer the same question.
            var current = await _currentOrders.ReadLocalPaymentSourceAsync(
                new LocalCurrentOrderKey(businessId, nodeId, orderStableSyncId),
                sourcePaymentOperationId,
                expectedOrderVersion,
                policy,
                expectedPaymentTypeStableSyncId,
                cancellationToken).ConfigureAwait(false);
            if (current is not null)
            {
                return current;
            }
        }
        // The active chain for the order aggregate. Resolve later requires each folded entry to
        // advance exactly one version from the previous state, so a gap or reordering in this list
        // ends in InvalidDataException.
        var entries = await _overlayStore.ReadActiveChainAsync(
            businessId,
            nodeId,
            HybridEdgeAggregateRefV1.OrderType,
            orderStableSyncId,
            cancellationToken).ConfigureAwait(false);
        // FindSourceIndex throws when the operation id appears twice or belongs to a non-payment
        // entry, so such a chain is rejected before any fallback is tried.
        var sourceIndex = FindSourceIndex(
            entries,
            sourcePaymentOperationId);
        // The retained lookup is tried only when the payment is missing from the active chain, the
        // caller expects at least version 3 (root, payment, one later change), and the signed
        // targets exist but name no target for this order.
        if (sourceIndex < 0 && expectedOrderVersion >= 3 &&
            HasNoSignedOrderTarget(baseTargets, orderStableSyncId))
        {
            // The retained read is keyed by the expected version too, so it only supplies a
            // payment create that lines up with the version the caller asked for.
            var retained = await _overlayStore
                .ReadExactRetainedLocalPaymentSourceAsync(
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    sourcePaymentOperationId,
                    expectedOrderVersion,
                    cancellationToken)
                .ConfigureAwait(false);
            if (retained is not null)
            {
                // A retained result is returned directly; the canonicalized read and the normal
                // Resolve over the active chain are skipped.
                return ResolveRetainedLocalPaymentSource(
                    retained,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    sourcePaymentOperationId,
                    expectedOrderVersion,
                    policy,
                    expectedPaymentTypeStableSyncId,
                    baseTargets,
                    requireLatestActiveVersion);
            }
        }
        // The canonicalized source is read only when the active chain lacks the payment; when the
        // chain has it, the chain entry wins and this read is skipped.
        var canonicalizedSource = sourceIndex < 0
            ? await _overlayStore.ReadExactCanonicalizedPaymentSourceAsync(
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    sourcePaymentOperationId,
                    cancellationToken)
                .ConfigureAwait(false)
            : null;
        // Resolve locates the source again in the same entries. With a canonicalized source and no
        // chain entry, folding starts at index 0, so every active entry is treated as later than
        // the payment.
        return Resolve(
            entries,
            businessId,
            nodeId,
            orderStableSyncId,
            sourcePaymentOperationId,
            expectedOrderVersion,
            policy,
            expectedPaymentTypeStableSyncId,
            baseTargets,
            canonicalizedSource,
            requireLatestActiveVersion);
    }

    /// <summary>
    /// Same flow as the other overload, but every read joins the caller's connection and
    /// transaction so the evidence matches what that transaction will write.
    /// </summary>
    internal async Task<HybridEdgePosLocalPaymentSourceEvidenceV1?>
        ResolveAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string orderStableSyncId,
            string sourcePaymentOperationId,
            long expectedOrderVersion,
            PosPaymentPolicyPayloadV1 policy,
            string? expectedPaymentTypeStableSyncId,
            PosPaymentReversalTargetsPayloadV2? baseTargets,
            CancellationToken cancellationToken,
            bool requireLatestActiveVersion = true)
    {
        // Same argument rules as the standalone overload: a null policy throws
        // ArgumentNullException before the other checks run.
        ArgumentNullException.ThrowIfNull(policy);
        ValidateRequest(
            businessId,
            nodeId,
            orderStableSyncId,
            sourcePaymentOperationId,
            expectedOrderVersion,
            expectedPaymentTypeStableSyncId);
        // The current order read joins the caller's transaction, so a current row written earlier
        // in that same transaction can satisfy the request.
        if (_currentOrders is not null)
        {
            var current = await _currentOrders.ReadLocalPaymentSourceAsync(
                connection,
                transaction,
                new LocalCurrentOrderKey(businessId, nodeId, orderStableSyncId),
                sourcePaymentOperationId,
                expectedOrderVersion,
                policy,
                expectedPaymentTypeStableSyncId,
                cancellationToken).ConfigureAwait(false);
            if (current is not null)
            {
                return current;
            }
        }
        // The active chain is read inside the caller's transaction so entries written earlier in
        // that transaction are part of the chain being checked.
        var entries = await _overlayStore.ReadActiveChainAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            HybridEdgeAggregateRefV1.OrderType,
            orderStableSyncId,
            cancellationToken).ConfigureAwait(false);
        var sourceIndex = FindSourceIndex(
            entries,
            sourcePaymentOperationId);
        // Same three conditions as the standalone overload; with null base targets the retained
        // lookup is never attempted.
        if (sourceIndex < 0 && expectedOrderVersion >= 3 &&
            HasNoSignedOrderTarget(baseTargets, orderStableSyncId))
        {
            // The InTransaction variant of the retained read takes the caller's connection and
            // transaction instead of opening its own.
            var retained = await _overlayStore
                .ReadExactRetainedLocalPaymentSourceInTransactionAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    sourcePaymentOperationId,
                    expectedOrderVersion,
                    cancellationToken)
                .ConfigureAwait(false);
            if (retained is not null)
            {
                // Retained evidence still goes through the full retained checks, so the
                // transactional path applies the same rules as the standalone one.
                return ResolveRetainedLocalPaymentSource(
                    retained,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    sourcePaymentOperationId,
                    expectedOrderVersion,
                    policy,
                    expectedPaymentTypeStableSyncId,
                    baseTargets,
                    requireLatestActiveVersion);
            }
        }
        // The canonicalized source is read in the caller's transaction only when the chain lacks
        // the payment, as in the standalone overload.
        var canonicalizedSource = sourceIndex < 0
            ? await _overlayStore
                .ReadExactCanonicalizedPaymentSourceInTransactionAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    sourcePaymentOperationId,
                    cancellationToken)
                .ConfigureAwait(false)
            : null;
        // Shared static resolution, so both overloads differ only in where their reads happen.
        return Resolve(
            entries,
            businessId,
            nodeId,
            orderStableSyncId,
            sourcePaymentOperationId,
            expectedOrderVersion,
            policy,
            expectedPaymentTypeStableSyncId,
            baseTargets,
            canonicalizedSource,
            requireLatestActiveVersion);
    }

    /// <summary>
    /// Accepts a payment that left the active chain only when the stored shape is exact: at least
    /// two active entries, the first being the very same root object (reference equality, not value
    /// equality), root going 0→1, payment 1→2, and every later active entry starting at version 2
    /// or above and ending above 2. For example active [root 0→1, 2→3, 3→4] plus payment 1→2 is
    /// rebuilt as [root, payment, 2→3, 3→4].
    /// </summary>
    private static HybridEdgePosLocalPaymentSourceEvidenceV1
        ResolveRetainedLocalPaymentSource(
            HybridEdgeRetainedLocalPaymentSourceReadV1 retained,
            int businessId,
            string nodeId,
            string orderStableSyncId,
            string sourcePaymentOperationId,
            long expectedOrderVersion,
            PosPaymentPolicyPayloadV1 policy,
            string? expectedPaymentTypeStableSyncId,
            PosPaymentReversalTargetsPayloadV2? baseTargets,
            bool requireLatestActiveVersion)
    {
        // A null retained read throws ArgumentNullException rather than InvalidDataException.
        ArgumentNullException.ThrowIfNull(retained);
        // The signed-target condition is checked again here, so the method keeps its rule
        // whichever caller reaches it.
        if (!HasNoSignedOrderTarget(
                baseTargets,
                orderStableSyncId) ||
            retained.ActiveEntries.Count < 2 ||
            !ReferenceEquals(
                retained.ActiveEntries[0],
                retained.RootEntry) ||
            retained.RootEntry.PreviousAggregateVersion != 0 ||
            retained.RootEntry.ResultingAggregateVersion != 1 ||
            retained.PaymentSource.Entry.PreviousAggregateVersion != 1 ||
            retained.PaymentSource.Entry.ResultingAggregateVersion != 2 ||
            retained.ActiveEntries.Skip(1).Any(entry =>
                entry.PreviousAggregateVersion < 2 ||
                entry.ResultingAggregateVersion <= 2))
        {
            throw InvalidEvidence();
        }
        // The payment create is proven against its protected command and terminal ack before any
        // folding starts; a failure throws before Resolve runs.
        RequireExactRetainedPaymentCreate(
            retained,
            businessId,
            nodeId,
            orderStableSyncId,
            sourcePaymentOperationId);
        // The chain is rebuilt as root, payment, then the remaining active entries, so Resolve
        // finds the payment at index 1 and folds everything after it.
        return Resolve(
            [retained.RootEntry, retained.PaymentSource.Entry,
             ..retained.ActiveEntries.Skip(1)],
            businessId,
            nodeId,
            orderStableSyncId,
            sourcePaymentOperationId,
            expectedOrderVersion,
            policy,
            expectedPaymentTypeStableSyncId,
            baseTargets,
            canonicalizedSource: null,
            requireLatestActiveVersion);
    }

    /// <summary>
    /// Proves the retained payment create from three records that must agree field by field: the
    /// overlay entry, the protected command it claims to come from, and the payment transition
    /// stored in its payload. It also requires the terminal dispatch ack to confirm that exact
    /// result. The method returns nothing and throws InvalidDataException on the first
    /// disagreement.
    /// </summary>
    private static void RequireExactRetainedPaymentCreate(
        HybridEdgeRetainedLocalPaymentSourceReadV1 retained,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        string sourcePaymentOperationId)
    {
        var entry = retained.PaymentSource.Entry;
        var command = retained.PaymentSource.Command;
        // A command that fails to parse, or parses to a null draft, is rejected before any field
        // comparison is attempted.
        if (!HybridEdgePosPaymentCommandParserV2.TryParseProtectedCommand(
                command,
                out var draft) ||
            draft is null)
        {
            throw InvalidEvidence();
        }
        // Parsing the transition also enforces the payment transition payload kind and throws for
        // any other kind.
        var transition = ParsePaymentTransition(entry);
        // The cash flag decides whether the draft must carry a cash claim and whether the cash
        // movement must bind to that claim; for a manual payment both the claim and the movement
        // must be absent.
        var cash = string.Equals(
            entry.CommandType,
            "payment.cash-created",
            StringComparison.Ordinal);
        // Each field is checked three ways: the overlay entry, the protected command, and the
        // parsed transition must agree. For example the draft's amount must equal AmountMinor /
        // 100, so 12550 minor units must match 125.50.
        var exactTransition =
            (entry.CommandType is
                HybridEdgePosCommandTypesV2.PaymentManualCreated or
                HybridEdgePosCommandTypesV2.PaymentCashCreated) &&
            entry.BusinessId == businessId &&
            Fixed(entry.NodeId, nodeId) &&
            entry.AggregateType == HybridEdgeAggregateRefV1.OrderType &&
            Fixed(entry.AggregateId, orderStableSyncId) &&
            string.Equals(
                entry.PayloadKind,
                HybridEdgePosPaymentTransitionV1.PayloadKind,
                StringComparison.Ordinal) &&
            entry.PreviousAggregateVersion == 1 &&
            entry.ResultingAggregateVersion == 2 &&
            Fixed(entry.OperationId, sourcePaymentOperationId) &&
            Fixed(
                command.ComputeCanonicalSha256(),
                entry.CommandSha256) &&
            string.Equals(
                command.CommandType,
                entry.CommandType,
                StringComparison.Ordinal) &&
            command.BusinessId == businessId &&
            command.BranchId is null &&
            Fixed(command.NodeId, nodeId) &&
            Fixed(command.AggregateType, entry.AggregateType) &&
            Fixed(command.AggregateId, orderStableSyncId) &&
            command.ExpectedAggregateVersion ==
                entry.PreviousAggregateVersion &&
            Fixed(command.OperationId, entry.OperationId) &&
            string.Equals(
                draft.CommandType,
                entry.CommandType,
                StringComparison.Ordinal) &&
            Fixed(draft.PaymentStableSyncId, entry.OperationId) &&
            Fixed(draft.OrderStableSyncId, orderStableSyncId) &&
            draft.ExpectedOrderVersion == entry.PreviousAggregateVersion &&
            Fixed(
                draft.PaymentTypeStableSyncId,
                transition.Payment.PaymentTypeStableSyncId) &&
            draft.Amount == FromMinor(transition.Payment.AmountMinor) &&
            draft.CurrencyCode == transition.CurrencyCode &&
            !draft.PrintReceipt &&
            !draft.PaidItems.IsDefault &&
            draft.ValueLedgerClaim is null &&
            draft.PaymentSourceOperationId is null &&
            draft.Reason is null &&
            draft.CustomerFinancialMutation is null &&
            cash == (draft.CashClaim is not null) &&
            Fixed(transition.OperationId, entry.OperationId) &&
            Fixed(transition.AggregateId, orderStableSyncId) &&
            transition.PreviousAggregateVersion ==
                entry.PreviousAggregateVersion &&
            transition.ResultingAggregateVersion ==
                entry.ResultingAggregateVersion &&
            Sha256(transition.KernelCommandSha256) &&
            Fixed(transition.KernelResultSha256, entry.ResultSha256) &&
            Fixed(
                transition.Payment.SourceOperationId,
                entry.OperationId) &&
            Fixed(
                transition.Payment.PaymentSourceStableIdentity,
                entry.OperationId) &&
            transition.Payment.Status == "created" &&
            transition.Payment.CreatedAtUtc ==
                command.CreatedAtUtc &&
            transition.Payment.ReversedAtUtc is null &&
            transition.CustomerFinancialMutation is null &&
            transition.CurrencyCode == "TRY" &&
            transition.OrderFinalAmountMinor >= 0 &&
            transition.OrderPaidAmountMinor > 0 &&
            transition.OrderDueAmountMinor >= 0 &&
            transition.OrderFinalAmountMinor -
                transition.OrderPaidAmountMinor ==
                transition.OrderDueAmountMinor &&
            transition.OrderChangeAmountMinor >= 0 &&
            transition.ResultingItems.IsDefaultOrEmpty == false &&
            HasExactRetainedCashCreateBinding(
                transition,
                draft.CashClaim,
                cash);
        // The terminal ack must be Accepted or Duplicate and must name the same operation, result
        // hash and resulting version, so a rejected or different dispatch cannot vouch for this
        // payment.
        var exactAck =
            exactTransition && retained.PaymentTerminalAck.Disposition is
                HybridEdgeCommandDispatchResponseDispositionV2.Applied or
                HybridEdgeCommandDispatchResponseDispositionV2.Replayed &&
            Fixed(
                retained.PaymentTerminalAck.OperationId,
                entry.OperationId) &&
            Fixed(
                retained.PaymentTerminalAck.ResultSha256,
                entry.ResultSha256) &&
            retained.PaymentTerminalAck.ResultingAggregateVersion ==
                entry.ResultingAggregateVersion;
        // The ack is checked only when every transition rule has already passed, so one throw
        // covers both kinds of mismatch.
        if (!exactAck)
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// False when targets are null: a missing targets payload is not proof that the server holds no
    /// target for the order.
    /// </summary>
    private static bool HasNoSignedOrderTarget(
        PosPaymentReversalTargetsPayloadV2? targets,
        string orderStableSyncId)
    {
        // For example a targets payload whose list is empty, or names only other orders, gives
        // true, while a payload with a target for this order gives false.
        return targets is not null && !targets.Targets.Any(
            target => Fixed(target.OrderStableSyncId, orderStableSyncId));
    }

    /// <summary>
    /// Central resolution over an ordered chain. It picks the source (chain entry, canonicalized
    /// entry or signed target alone), validates it, decides between a local and a signed starting
    /// state, checks the chain tip and then folds later entries until the expected version is
    /// reached. A null result means neither a local source nor a signed target exists; every other
    /// failure throws InvalidDataException.
    /// </summary>
    private static HybridEdgePosLocalPaymentSourceEvidenceV1? Resolve(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        string sourcePaymentOperationId,
        long expectedOrderVersion,
        PosPaymentPolicyPayloadV1 policy,
        string? expectedPaymentTypeStableSyncId,
        PosPaymentReversalTargetsPayloadV2? baseTargets,
        HybridEdgeHistoricalPaymentOverlaySourceV2? canonicalizedSource,
        bool requireLatestActiveVersion)
    {
        // The index is recomputed here so the retained path, which passes a rebuilt list, gets the
        // position within that list rather than within the active chain.
        var sourceIndex = FindSourceIndex(entries, sourcePaymentOperationId);
        HybridEdgeAggregateOverlayEntryV2 source;
        PosPaymentReversalTargetV2? signedTarget;

        // With no local source at all, evidence can only start from a signed server target;
        // without one there is nothing to return.
        if (sourceIndex < 0 && canonicalizedSource is null)
        {
            // This overload looks the target up by order and operation id only, because no local
            // transition exists to compare it with.
            signedTarget = ResolveExactSignedSourceTarget(
                baseTargets,
                orderStableSyncId,
                sourcePaymentOperationId,
                expectedOrderVersion);
            // No source and no target yields null instead of an exception, which lets callers
            // treat the payment as unknown on this node.
            return signedTarget is null
                ? null
                : ResolveSignedSourceSuffix(
                    entries,
                    signedTarget,
                    expectedOrderVersion,
                    policy,
                    requireLatestActiveVersion);
        }

        // The null-forgiving access relies on the branch above: when the source is absent from the
        // chain, the canonicalized source must be non-null to reach this line.
        source = sourceIndex >= 0
            ? entries[sourceIndex]
            : canonicalizedSource!.Entry;
        var transition = ParsePaymentTransition(source);
        // The tender lookup runs before RequireSource because RequireSource needs the tender's
        // collection mode and active flag.
        var tender = RequireTender(
            policy,
            transition.Payment.PaymentTypeStableSyncId,
            expectedPaymentTypeStableSyncId);
        RequireSource(
            source, transition, tender, businessId, nodeId,
            orderStableSyncId, sourcePaymentOperationId);
        // The source-based overload also runs the full target consistency checks, so a target that
        // disagrees with the local source throws instead of being ignored.
        signedTarget = ResolveExactSignedSourceTarget(
            baseTargets,
            source,
            transition,
            expectedOrderVersion);
        // When a signed target exists and the source is in the chain, every entry before the
        // source must already be acknowledged history covered by that target.
        if (signedTarget is not null && sourceIndex >= 0)
        {
            // Take is deferred, so only the entries before the source are walked. For example a
            // source at index 3 checks entries 0 to 2.
            RequireAbsorbedSignedPreSourcePrefix(
                entries.Take(sourceIndex),
                source,
                signedTarget);
        }
        // A canonicalized source with no signed target has no starting balance to build from, so
        // no evidence is returned.
        if (sourceIndex < 0 && signedTarget is null)
        {
            return null;
        }
        // The chain tip must equal the expected version. With a signed target, a tip below the
        // expected version is tolerated, because the target may already cover versions the chain
        // no longer holds; a tip past it is always rejected.
        if (requireLatestActiveVersion &&
            entries.Count > 0 &&
            entries[^1].ResultingAggregateVersion !=
            expectedOrderVersion &&
            (signedTarget is null ||
             entries[^1].ResultingAggregateVersion >
             expectedOrderVersion))
        {
            throw InvalidEvidence();
        }

        // Without a signed target the ledger before the payment is rebuilt from the earlier chain
        // entries; with one, the target supplies the ledger and the current order totals.
        var state = signedTarget is null
            ? CreateInitialState(
                source,
                transition,
                entries.Take(sourceIndex).ToArray(),
                baseTargets,
                policy)
            : CreateInitialStateFromSignedTarget(
                source,
                transition,
                signedTarget);
        // Tracks the last absorbed version so absorbed entries must move strictly forward from the
        // source.
        var expectedPreviousVersion =
            source.ResultingAggregateVersion;
        // A chain source starts folding just after itself; a canonicalized source, absent from the
        // chain, starts at index 0 so the whole chain counts as later history.
        for (var index = sourceIndex >= 0 ? sourceIndex + 1 : 0;
             index < entries.Count;
             index++)
        {
            var entry = entries[index];
            // Entries at or below the signed target's version are already reflected in the
            // target's balances; they are checked, not folded, so their amounts are not counted
            // twice.
            if (signedTarget is not null &&
                entry.ResultingAggregateVersion <=
                signedTarget.OrderVersion)
            {
                // Absorbed entries after a local source must each advance exactly one version and
                // never go back below the source or the previous absorbed entry.
                if (sourceIndex >= 0 &&
                    (entry.PreviousAggregateVersion <
                     source.ResultingAggregateVersion ||
                     entry.ResultingAggregateVersion !=
                     checked(entry.PreviousAggregateVersion + 1) ||
                     entry.PreviousAggregateVersion <
                     expectedPreviousVersion))
                {
                    // For example with the source ending at 4, an absorbed entry 4→5 passes and
                    // one going 4→6 fails; after absorbing 4→5, a following entry 3→4 also fails.
                    throw InvalidEvidence();
                }
                // Refunds and reversals of this payment are checked in full against the target
                // here; other absorbed entries need only be acknowledged.
                RequireAbsorbedSignedPrefixEntry(
                    entry,
                    state,
                    signedTarget);
                expectedPreviousVersion =
                    entry.ResultingAggregateVersion;
                continue;
            }
            // Folding stops once the expected version is reached; later entries belong to states
            // the caller did not ask about.
            if (state.OrderVersion == expectedOrderVersion)
            {
                break;
            }
            // Each fold returns a new state with the order version advanced by one; the loop stops
            // as soon as the state reaches the expected version.
            state = FoldEntry(entry, state, policy);
        }
        // Evidence must land exactly on the expected version; falling short means the chain is
        // missing changes.
        if (state.OrderVersion != expectedOrderVersion)
        {
            // For example an expected version of 6 with a chain ending at 5 leaves the state at 5
            // and throws here.
            throw InvalidEvidence();
        }
        return state;
    }

    /// <summary>
    /// Builds evidence entirely from a signed target when no local copy of the payment exists on
    /// this node. The entries at or below the target's version are verified as absorbed history,
    /// and the rest are folded from the target's version up to the expected version.
    /// </summary>
    private static HybridEdgePosLocalPaymentSourceEvidenceV1?
        ResolveSignedSourceSuffix(
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
            PosPaymentReversalTargetV2 signedTarget,
            long expectedOrderVersion,
            PosPaymentPolicyPayloadV1 policy,
            bool requireLatestActiveVersion)
    {
        // Only a tip beyond the expected version fails here; the first inequality is implied by
        // the second and adds no extra case.
        if (requireLatestActiveVersion &&
            entries.Count > 0 &&
            entries[^1].ResultingAggregateVersion !=
            expectedOrderVersion &&
            entries[^1].ResultingAggregateVersion >
            expectedOrderVersion)
        {
            // For example with an expected version of 5, a tip at 5 or 4 passes here and a tip at
            // 6 throws.
            throw InvalidEvidence();
        }
        // The whole state comes from the signed target, since no local source entry exists to take
        // values from.
        var state = CreateInitialStateFromSignedTarget(signedTarget);
        foreach (var entry in entries)
        {
            // Absorbed entries here go only through RequireAbsorbedSignedPrefixEntry; continuity
            // for the remaining entries comes from FoldEntry.
            if (entry.ResultingAggregateVersion <=
                signedTarget.OrderVersion)
            {
                RequireAbsorbedSignedPrefixEntry(
                    entry,
                    state,
                    signedTarget);
                continue;
            }
            if (state.OrderVersion == expectedOrderVersion)
            {
                break;
            }
            state = FoldEntry(entry, state, policy);
        }
        // For example a target at version 4, an expected version of 6 and a chain whose last entry
        // ends at 5 leaves the state at 5 and throws.
        if (state.OrderVersion != expectedOrderVersion)
        {
            throw InvalidEvidence();
        }
        return state;
    }

    /// <summary>
    /// Returns -1 when the operation is absent. Throws when it appears twice or is not a cash or
    /// manual payment entry, since a reused operation id makes the source ambiguous.
    /// </summary>
    private static int FindSourceIndex(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        string sourceOperationId)
    {
        // Take(2) stops after the second match, which is enough to tell one occurrence from
        // several without scanning the whole chain.
        var matches = entries
            .Select((entry, index) => (entry, index))
            .Where(candidate =>
                string.Equals(
                    candidate.entry.OperationId,
                    sourceOperationId,
                    StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (matches.Length == 0)
        {
            return -1;
        }
        // For example an operation id that names an order refund entry instead of a payment create
        // throws here rather than returning its index.
        if (matches.Length != 1 ||
            (matches[0].entry.CommandType is not
                HybridEdgePosCommandTypesV2.PaymentManualCreated and
                not HybridEdgePosCommandTypesV2.PaymentCashCreated))
        {
            throw InvalidEvidence();
        }
        return matches[0].index;
    }

    /// <summary>
    /// Every payment-transition read in this class goes through here, so a wrong payload kind on
    /// any of them surfaces as InvalidDataException.
    /// </summary>
    private static HybridEdgePosPaymentAggregateTransitionV1
        ParsePaymentTransition(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        if (!string.Equals(
                entry.PayloadKind,
                HybridEdgePosPaymentTransitionV1.PayloadKind,
                StringComparison.Ordinal))
        {
            throw InvalidEvidence();
        }
        // The canonical payload buffer is wiped after parsing whether or not Parse throws.
        var canonical = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            return HybridEdgePosPaymentAggregateTransitionV1.Parse(
                canonical);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// The payment type must match the caller's expected type when one is given, and must occur
    /// exactly once in the policy; zero or duplicate tender entries are rejected.
    /// </summary>
    private static PosPaymentPolicyTenderV1 RequireTender(
        PosPaymentPolicyPayloadV1 policy,
        string paymentTypeStableSyncId,
        string? expectedPaymentTypeStableSyncId)
    {
        // A caller that names a payment type gets a mismatch error before the policy is consulted;
        // a null expectation skips this step.
        if (expectedPaymentTypeStableSyncId is not null &&
            !Fixed(expectedPaymentTypeStableSyncId,
                paymentTypeStableSyncId))
        {
            throw InvalidEvidence();
        }
        // Take(2) is enough to tell a single tender from a duplicated one.
        var tenders = policy.PaymentTypes
            .Where(candidate =>
                Fixed(candidate.SyncId, paymentTypeStableSyncId))
            .Take(2)
            .ToArray();
        if (tenders.Length != 1)
        {
            throw InvalidEvidence();
        }
        return tenders[0];
    }

    /// <summary>
    /// Validates that the chosen source entry really is this payment on this order and node, that
    /// it was created rather than reversed, that the tender is an active manual-record tender, and
    /// that the order totals balance. For example final 100.00, paid 60.00 and due 40.00 passes,
    /// while due 30.00 throws.
    /// </summary>
    private static void RequireSource(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        PosPaymentPolicyTenderV1 tender,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        string sourcePaymentOperationId)
    {
        var payment = transition.Payment;
        // A cash payment must carry a cash inflow equal to the captured amount; a manual payment
        // must carry no cash movement at all.
        var cash = string.Equals(
            entry.CommandType,
            HybridEdgePosCommandTypesV2.PaymentCashCreated,
            StringComparison.Ordinal);
        // The source must be a live manual-record payment on an active manual tender, in TRY, with
        // paid > 0 and final − paid = due. An order already refunded or partly refunded cannot
        // serve as a fresh source.
        if (entry.BusinessId != businessId ||
            !string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal) ||
            !EntryMatchesTransition(entry, transition) ||
            !Fixed(transition.AggregateId, orderStableSyncId) ||
            !Fixed(transition.OperationId, sourcePaymentOperationId) ||
            !Fixed(payment.SourceOperationId, sourcePaymentOperationId) ||
            !Fixed(payment.PaymentSourceStableIdentity,
                sourcePaymentOperationId) ||
            !Fixed(payment.PaymentTypeStableSyncId, tender.SyncId) ||
            !string.Equals(
                payment.Status,
                HybridEdgePosPaymentTransitionV1.CreatedStatus,
                StringComparison.Ordinal) ||
            !string.Equals(
                payment.CollectionMode,
                PosPaymentCollectionModesV1.ManualExternalRecord,
                StringComparison.Ordinal) ||
            !string.Equals(
                tender.CollectionMode,
                PosPaymentCollectionModesV1.ManualExternalRecord,
                StringComparison.Ordinal) ||
            !tender.IsActive ||
            payment.CreatedAtUtc is null ||
            transition.CurrencyCode != "TRY" ||
            transition.OrderPaidAmountMinor <= 0 ||
            transition.OrderFinalAmountMinor < 0 ||
            transition.OrderDueAmountMinor < 0 ||
            transition.OrderFinalAmountMinor -
                transition.OrderPaidAmountMinor !=
                transition.OrderDueAmountMinor ||
            !HasExactCashMovement(transition, cash) ||
            transition.OrderStatus is "Refunded" or "PartiallyRefunded")
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Compares overlay entry and parsed transition on operation, aggregate, both versions and
    /// result hash. Every fold and check that parses a transition calls it before trusting the
    /// transition's numbers.
    /// </summary>
    private static bool EntryMatchesTransition(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentAggregateTransitionV1 transition)
    {
        // BusinessId must be positive here as well, so an entry with zero or negative business id
        // never matches a transition.
        return entry.BusinessId > 0 &&
            entry.AggregateType == HybridEdgeAggregateRefV1.OrderType &&
            Fixed(entry.OperationId, transition.OperationId) &&
            Fixed(entry.AggregateId, transition.AggregateId) &&
            entry.PreviousAggregateVersion ==
                transition.PreviousAggregateVersion &&
            entry.ResultingAggregateVersion ==
                transition.ResultingAggregateVersion &&
            Fixed(entry.ResultSha256, transition.KernelResultSha256);
    }

    /// <summary>
    /// Finds the signed target when no local source exists. For example a target at order version 7
    /// with an expected version of 5 throws, while one at version 5 or below is returned.
    /// </summary>
    private static PosPaymentReversalTargetV2? ResolveExactSignedSourceTarget(
        PosPaymentReversalTargetsPayloadV2? baseTargets,
        string orderStableSyncId,
        string sourcePaymentOperationId,
        long expectedOrderVersion)
    {
        if (baseTargets is null)
        {
            return null;
        }
        var exact = baseTargets.Targets
            .Where(candidate =>
                Fixed(candidate.OrderStableSyncId, orderStableSyncId) &&
                Fixed(candidate.SourcePaymentOperationId,
                    sourcePaymentOperationId))
            .Take(2)
            .ToArray();
        // No target for the order and operation returns null, which Resolve turns into a null
        // result.
        if (exact.Length == 0)
        {
            return null;
        }
        // A duplicate target, or a target newer than the requested version, cannot be replayed up
        // to that version.
        if (exact.Length != 1 ||
            exact[0].OrderVersion > expectedOrderVersion)
        {
            throw InvalidEvidence();
        }
        return exact[0];
    }

    /// <summary>
    /// Matches targets by the source transition's own aggregate and source operation ids rather
    /// than the caller's arguments, then applies the full consistency checks to the single match.
    /// </summary>
    private static PosPaymentReversalTargetV2?
        ResolveExactSignedSourceTarget(
            PosPaymentReversalTargetsPayloadV2? baseTargets,
            HybridEdgeAggregateOverlayEntryV2 sourceEntry,
            HybridEdgePosPaymentAggregateTransitionV1 source,
            long expectedOrderVersion)
    {
        if (baseTargets is null)
        {
            return null;
        }
        var exact = baseTargets.Targets
            .Where(candidate =>
                Fixed(candidate.OrderStableSyncId, source.AggregateId) &&
                Fixed(candidate.SourcePaymentOperationId,
                    source.Payment.SourceOperationId))
            .Take(2)
            .ToArray();
        if (exact.Length == 0)
        {
            return null;
        }
        // Two targets for the same payment make the starting balance ambiguous and throw.
        if (exact.Length != 1)
        {
            throw InvalidEvidence();
        }
        var target = exact[0];
        RequireExactSignedSourceTarget(
            target,
            sourceEntry,
            source,
            expectedOrderVersion);
        return target;
    }

    /// <summary>
    /// Requires a signed target to agree with the local source it claims to describe. Its version
    /// must lie between the source version and the expected version, and its amounts, tender
    /// fields, revision range and ledger balances must match the source and balance among
    /// themselves.
    /// </summary>
    private static void RequireExactSignedSourceTarget(
        PosPaymentReversalTargetV2 target,
        HybridEdgeAggregateOverlayEntryV2 sourceEntry,
        HybridEdgePosPaymentAggregateTransitionV1 source,
        long expectedOrderVersion)
    {
        var payment = source.Payment;
        var amount = FromMinor(payment.AmountMinor);
        // CapturedAmount throws when the change equals or exceeds the tendered amount, so an
        // invalid source fails before any target field is compared.
        var captured = CapturedAmount(source);
        var cash = string.Equals(
            sourceEntry.CommandType,
            HybridEdgePosCommandTypesV2.PaymentCashCreated,
            StringComparison.Ordinal);
        var ledger = target.LedgerEvidence;
        // The signed target must agree with the local source on amount, captured amount, tender
        // and cash flags, and its ledger must balance: net = captured − returned, and final = paid
        // + due. For example 100.00 captured, 30.00 returned, net 70.00.
        if (target.OrderVersion < source.ResultingAggregateVersion ||
            target.OrderVersion > expectedOrderVersion ||
            !Fixed(target.OrderStableSyncId, source.AggregateId) ||
            !Fixed(target.SourcePaymentOperationId, payment.SourceOperationId) ||
            !Fixed(target.Currency, "TRY") ||
            target.Amount != amount ||
            target.CapturedAmount != captured ||
            !Fixed(target.PaymentTypeStableSyncId, payment.PaymentTypeStableSyncId) ||
            !Fixed(target.TenderCategory, payment.TenderCategory) ||
            !Fixed(target.CollectionMode, payment.CollectionMode) ||
            target.AffectsCashDrawer != cash ||
            target.RequiresCashLedger != cash ||
            target.PaymentRevision is <= 0 or > uint.MaxValue ||
            !ledger.IsLedgerTruthVerified ||
            !Fixed(ledger.OrderStableSyncId, source.AggregateId) ||
            !Fixed(ledger.PaymentSourceOperationId,
                payment.SourceOperationId) ||
            ledger.TotalCaptured < captured ||
            ledger.TotalReturned > ledger.TotalCaptured ||
            ledger.NetCollected !=
                Money(ledger.TotalCaptured - ledger.TotalReturned) ||
            target.OrderFinalAmount !=
                Money(target.OrderAmountPaid + target.OrderAmountDue) ||
            cash && !ledger.RequiresCashLedger)
        {
            // For example final 100.00 with paid 60.00 and due 40.00 passes, while the same target
            // with due 30.00 throws.
            throw InvalidEvidence();
        }
        // When the target sits exactly at the source version, its order totals must also equal the
        // source transition's totals.
        if (target.OrderVersion == source.ResultingAggregateVersion &&
            (!Fixed(target.OrderStatus, source.OrderStatus) ||
             target.OrderFinalAmount !=
                FromMinor(source.OrderFinalAmountMinor) ||
             target.OrderAmountPaid !=
                FromMinor(source.OrderPaidAmountMinor) ||
             target.OrderAmountDue !=
                FromMinor(source.OrderDueAmountMinor)))
        {
            // At a later target version the order totals may differ from the source because later
            // changes are already included, so they are compared only at the exact source version.
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Checks the chain entries that precede a source also covered by a signed target. Every such
    /// entry must be acknowledged, must belong to the same order and node, must advance one version
    /// without going backwards, and must end below the source and no later than the target. For
    /// example with a source 4→5 and a target at 6, entries 0→1 through 3→4 must all be
    /// acknowledged.
    /// </summary>
    private static void RequireAbsorbedSignedPreSourcePrefix(
        IEnumerable<HybridEdgeAggregateOverlayEntryV2> entries,
        HybridEdgeAggregateOverlayEntryV2 sourceEntry,
        PosPaymentReversalTargetV2 signedTarget)
    {
        // Null for the first entry, so the first entry may start at any non-negative version.
        long? expectedPreviousVersion = null;
        foreach (var entry in entries)
        {
            // Pre-source entries must be acknowledged, belong to the same order, advance by one
            // version, stay below both the source and the target version, and never go backwards.
            var entryIsSignedPreSourceHistory =
                entry.BusinessId == sourceEntry.BusinessId &&
                Fixed(entry.NodeId, sourceEntry.NodeId) &&
                Fixed(entry.AggregateType, HybridEdgeAggregateRefV1.OrderType) &&
                Fixed(entry.AggregateId, sourceEntry.AggregateId) &&
                entry.PreviousAggregateVersion >= 0 &&
                entry.ResultingAggregateVersion ==
                    checked(entry.PreviousAggregateVersion + 1) &&
                entry.ResultingAggregateVersion <
                    sourceEntry.ResultingAggregateVersion &&
                entry.ResultingAggregateVersion <= signedTarget.OrderVersion &&
                (expectedPreviousVersion is null ||
                 entry.PreviousAggregateVersion >=
                    expectedPreviousVersion.Value) &&
                string.Equals(
                    entry.TransportState,
                    HybridEdgeAggregateOverlayTransportStateV2.Acknowledged,
                    StringComparison.Ordinal);
            if (!entryIsSignedPreSourceHistory)
            {
                throw InvalidEvidence();
            }
            expectedPreviousVersion = entry.ResultingAggregateVersion;
        }
    }

    /// <summary>
    /// Gate for entries the signed target already covers. A refund or reversal of this payment must
    /// match the target exactly; anything else only needs to be acknowledged, and an entry in any
    /// other transport state throws.
    /// </summary>
    private static void RequireAbsorbedSignedPrefixEntry(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosLocalPaymentSourceEvidenceV1 state,
        PosPaymentReversalTargetV2 signedTarget)
    {
        // A refund or reversal of this same payment is absorbed only after a full check against
        // the target; any other absorbed entry just needs to be acknowledged.
        if (IsExactAbsorbedSourceReturn(
                entry,
                state,
                signedTarget))
        {
            return;
        }
        if (!string.Equals(
                entry.TransportState,
                HybridEdgeAggregateOverlayTransportStateV2.Acknowledged,
                StringComparison.Ordinal))
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Returns true only after a refund or reversal of this payment has passed its full check.
    /// Refunds and reversals of other payments, and every other command, return false and fall back
    /// to the acknowledgement rule.
    /// </summary>
    private static bool IsExactAbsorbedSourceReturn(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosLocalPaymentSourceEvidenceV1 state,
        PosPaymentReversalTargetV2 signedTarget)
    {
        if (entry.CommandType == HybridEdgePosCommandTypesV2.PaymentRefunded &&
            string.Equals(
                entry.PayloadKind,
                HybridEdgePosPaymentRefundOverlayV1.ProjectionKind,
                StringComparison.Ordinal))
        {
            var canonical = entry.GetCanonicalPayloadJsonUtf8();
            try
            {
                var refund = HybridEdgePosPaymentRefundOverlayV1.Parse(canonical);
                // A refund of another payment is not checked against this target.
                if (!Fixed(refund.PaymentSourceOperationId,
                        state.SourcePaymentOperationId))
                {
                    return false;
                }
                RequireExactAbsorbedSourceRefund(
                    entry,
                    refund,
                    state,
                    signedTarget);
                return true;
            }
            finally
            {
                // The refund payload buffer is cleared on every exit, including when the check
                // throws.
                CryptographicOperations.ZeroMemory(canonical);
            }
        }
        if (entry.CommandType == HybridEdgePosCommandTypesV2.PaymentReversed &&
            string.Equals(
                entry.PayloadKind,
                HybridEdgePosPaymentTransitionV1.PayloadKind,
                StringComparison.Ordinal))
        {
            var transition = ParsePaymentTransition(entry);
            // Reversals are matched by the reversed payment's stable identity, because a
            // reversal's own SourceOperationId is its own operation id.
            if (!Fixed(transition.Payment.PaymentSourceStableIdentity,
                    state.SourcePaymentOperationId))
            {
                return false;
            }
            RequireExactAbsorbedSourceReversal(
                entry,
                transition,
                state,
                signedTarget);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Checks that an absorbed refund of this payment is counted in the signed target. For example
    /// a target with 30.00 refunded accepts a refund taking the returned amount from 10.00 to 30.00
    /// only if its operation id is in the target's refund list, and rejects one taking it to 35.00.
    /// </summary>
    private static void RequireExactAbsorbedSourceRefund(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentRefundOverlayV1 refund,
        HybridEdgePosLocalPaymentSourceEvidenceV1 state,
        PosPaymentReversalTargetV2 signedTarget)
    {
        // The target's ledger caps the order-level figures the refund recorded: its captured total
        // and its returned-after total may not exceed the ledger's totals.
        var ledger = signedTarget.LedgerEvidence;
        // The returned total after this refund may not exceed the target's refunded amount, and
        // the refund id must be listed in the target, so the target accounts for every absorbed
        // refund.
        if (!Fixed(entry.OperationId, refund.OperationId) ||
            !Fixed(entry.CommandSha256, refund.CommandSha256) ||
            !Fixed(entry.ResultSha256, refund.KernelResultSha256) ||
            entry.PreviousAggregateVersion != refund.PreviousVersion ||
            entry.ResultingAggregateVersion != refund.ResultingVersion ||
            !Fixed(refund.OrderStableSyncId, state.OrderStableSyncId) ||
            !Fixed(refund.PaymentSourceOperationId,
                state.SourcePaymentOperationId) ||
            !Fixed(refund.PaymentTypeStableSyncId,
                state.PaymentTypeStableSyncId) ||
            !HasExactOriginalPaymentEvidence(refund, state) ||
            refund.CurrencyCode != "TRY" ||
            refund.AffectsCashDrawer != state.AffectsCashDrawer ||
            refund.CapturedAmount != state.CapturedAmount ||
            refund.RefundAmount <= decimal.Zero ||
            refund.PreviousReturnedAmount < decimal.Zero ||
            refund.ResultingReturnedAmount !=
                Money(refund.PreviousReturnedAmount + refund.RefundAmount) ||
            refund.ResultingReturnedAmount > signedTarget.RefundedAmount ||
            refund.OrderLedgerCaptured > ledger.TotalCaptured ||
            refund.OrderLedgerReturnedAfter > ledger.TotalReturned ||
            !ContainsOperationId(
                signedTarget.RefundOperationIds,
                refund.OperationId))
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Checks that an absorbed reversal of this payment reverses the full captured amount and that
    /// the signed target marks the payment reversed and lists this reversal operation.
    /// </summary>
    private static void RequireExactAbsorbedSourceReversal(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        HybridEdgePosLocalPaymentSourceEvidenceV1 state,
        PosPaymentReversalTargetV2 signedTarget)
    {
        // For example a captured amount of 175.00 requires a reversal AmountMinor of 17500; a
        // partial reversal throws.
        var payment = transition.Payment;
        // A reversal has its own operation id as SourceOperationId, distinct from the payment
        // identity it reverses, and carries ReversedAtUtc but no CreatedAtUtc.
        if (!EntryMatchesTransition(entry, transition) ||
            !Fixed(transition.AggregateId, state.OrderStableSyncId) ||
            payment.Status !=
                HybridEdgePosPaymentTransitionV1.ReversedStatus ||
            payment.CollectionMode !=
                PosPaymentCollectionModesV1.ManualExternalRecord ||
            !Fixed(payment.SourceOperationId, entry.OperationId) ||
            Fixed(payment.SourceOperationId,
                payment.PaymentSourceStableIdentity) ||
            payment.CreatedAtUtc is not null ||
            payment.ReversedAtUtc is null ||
            !Fixed(payment.PaymentSourceStableIdentity,
                state.SourcePaymentOperationId) ||
            !Fixed(payment.PaymentTypeStableSyncId,
                state.PaymentTypeStableSyncId) ||
            !Fixed(payment.TenderCategory, state.TenderCategory) ||
            transition.CurrencyCode != "TRY" ||
            transition.OrderChangeAmountMinor != 0 ||
            !transition.ResultingItems.IsEmpty ||
            FromMinor(payment.AmountMinor) != state.CapturedAmount ||
            !HasExactReversalCashMovement(
                transition,
                state.AffectsCashDrawer) ||
            !signedTarget.IsReversed ||
            signedTarget.CapturedAmount != state.CapturedAmount ||
            signedTarget.AffectsCashDrawer != state.AffectsCashDrawer ||
            !ContainsOperationId(
                signedTarget.ReversalOperationIds,
                entry.OperationId))
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Ordinal membership test; an empty list always gives false, so an unlisted refund or reversal
    /// is rejected.
    /// </summary>
    private static bool ContainsOperationId(
        ImmutableArray<string> operationIds,
        string operationId)
    {
        return operationIds.Any(candidate => Fixed(candidate, operationId));
    }

    /// <summary>
    /// The original payment is matched either by the primary receipt and hash or, when present, by
    /// the retained local receipt and hash; both parts of a pair must match.
    /// </summary>
    private static bool HasExactOriginalPaymentEvidence(
        HybridEdgePosPaymentRefundOverlayV1 refund,
        HybridEdgePosLocalPaymentSourceEvidenceV1 state)
    {
        // The retained pair is tried only when both retained values are non-null, so a state
        // without a retained receipt can match only on the primary pair.
        if ((Fixed(
                refund.OriginalPaymentReceiptId,
                state.OriginalPaymentReceiptId) &&
            Fixed(
                refund.OriginalPaymentResultSha256,
                state.OriginalPaymentResultSha256)) ||
            (state.RetainedLocalOriginalPaymentReceiptId is { } retainedReceiptId &&
                state.RetainedLocalOriginalPaymentResultSha256 is { } retainedSha256 &&
                Fixed(refund.OriginalPaymentReceiptId, retainedReceiptId) &&
                Fixed(refund.OriginalPaymentResultSha256, retainedSha256)))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Current order fields come from the target, while the source-version snapshot comes from the
    /// local transition. The ledger, revision and refund lists are taken from the signed target.
    /// </summary>
    private static HybridEdgePosLocalPaymentSourceEvidenceV1
        CreateInitialStateFromSignedTarget(
            HybridEdgeAggregateOverlayEntryV2 entry,
            HybridEdgePosPaymentAggregateTransitionV1 transition,
            PosPaymentReversalTargetV2 target)
    {
        // Used when a local source and a signed target both exist: the current order position
        // comes from the target, while the source-version snapshot, payment identity, tender and
        // cash shift come from the local transition.
        var payment = transition.Payment;
        var ledger = target.LedgerEvidence;
        var cash = string.Equals(
            entry.CommandType,
            HybridEdgePosCommandTypesV2.PaymentCashCreated,
            StringComparison.Ordinal);
        // The arguments are positional, so their order must match the evidence record's
        // constructor exactly. The CreatedAtUtc access relies on RequireSource having rejected a
        // payment with no creation time.
        return new HybridEdgePosLocalPaymentSourceEvidenceV1(
            transition.AggregateId,
            target.OrderVersion,
            target.OrderStatus,
            target.OrderFinalAmount,
            target.OrderAmountPaid,
            target.OrderAmountDue,
            transition.ResultingAggregateVersion,
            transition.OrderStatus,
            FromMinor(transition.OrderFinalAmountMinor),
            FromMinor(transition.OrderPaidAmountMinor),
            FromMinor(transition.OrderDueAmountMinor),
            ledger.TotalCaptured,
            ledger.TotalReturned,
            payment.SourceOperationId,
            payment.PaymentTypeStableSyncId,
            payment.TenderCategory,
            payment.CollectionMode,
            cash,
            transition.CashMovement?.CashShiftStableSyncId,
            true,
            ledger.RequiresCashLedger,
            FromMinor(payment.AmountMinor),
            target.CapturedAmount,
            target.RefundedAmount,
            target.PaymentRevision,
            target.OriginalPaymentReceiptId,
            target.OriginalPaymentResultSha256,
            payment.CreatedAtUtc!.Value,
            target.RefundOperationIds,
            target.ReversalOperationIds,
            target.IsReversed,
            transition.CustomerFinancialMutation,
            target,
            entry.ReceiptId,
            entry.ResultSha256,
            false,
            false);
    }

    /// <summary>
    /// With no local entry, both the current and the source snapshot use the target's values, and
    /// CashShift and local receipt stay null.
    /// </summary>
    private static HybridEdgePosLocalPaymentSourceEvidenceV1
        CreateInitialStateFromSignedTarget(
            PosPaymentReversalTargetV2 target)
    {
        // Used when only the signed target exists. Both the current and the source-version
        // snapshot take the target's order version and totals, so folding starts from the target's
        // version.
        var ledger = target.LedgerEvidence;
        // The payment creation time comes from the ledger's CapturedAtUtc, because there is no
        // local transition to read it from.
        return new HybridEdgePosLocalPaymentSourceEvidenceV1(
            target.OrderStableSyncId,
            target.OrderVersion,
            target.OrderStatus,
            target.OrderFinalAmount,
            target.OrderAmountPaid,
            target.OrderAmountDue,
            target.OrderVersion,
            target.OrderStatus,
            target.OrderFinalAmount,
            target.OrderAmountPaid,
            target.OrderAmountDue,
            ledger.TotalCaptured,
            ledger.TotalReturned,
            target.SourcePaymentOperationId,
            target.PaymentTypeStableSyncId,
            target.TenderCategory,
            target.CollectionMode,
            target.AffectsCashDrawer,
            null,
            false,
            ledger.RequiresCashLedger,
            target.Amount,
            target.CapturedAmount,
            target.RefundedAmount,
            target.PaymentRevision,
            target.OriginalPaymentReceiptId,
            target.OriginalPaymentResultSha256,
            ledger.CapturedAtUtc,
            target.RefundOperationIds,
            target.ReversalOperationIds,
            target.IsReversed,
            target.OriginalCustomerFinancialMutation,
            target,
            null,
            null,
            false,
            false);
    }

    /// <summary>
    /// Builds the starting state when a local source exists and no signed target covers it. The
    /// current and source-version snapshots are both the source transition's totals, while the
    /// order ledger comes from the rebuilt ledger before the payment plus this payment's captured
    /// amount.
    /// </summary>
    private static HybridEdgePosLocalPaymentSourceEvidenceV1
        CreateInitialState(
            HybridEdgeAggregateOverlayEntryV2 entry,
            HybridEdgePosPaymentAggregateTransitionV1 transition,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> earlierEntries,
            PosPaymentReversalTargetsPayloadV2? baseTargets,
            PosPaymentPolicyPayloadV1 policy)
    {
        // Two amounts are kept: the tendered amount as the payment amount and the captured amount
        // net of change. For example 20000 tendered with 2500 change gives 200.00 and 175.00.
        var sourceCaptured = FromMinor(transition.Payment.AmountMinor);
        var captured = CapturedAmount(transition);
        var cash = string.Equals(
            entry.CommandType,
            HybridEdgePosCommandTypesV2.PaymentCashCreated,
            StringComparison.Ordinal);
        // Captured and returned before this payment are rebuilt from the base signed ledger plus
        // earlier chain entries, then this payment is added.
        var initialLedger = ResolveInitialOrderLedger(
            transition,
            captured,
            earlierEntries,
            baseTargets,
            policy);
        // A local source starts at payment revision 1 with nothing returned and no refund or
        // reversal history.
        return new HybridEdgePosLocalPaymentSourceEvidenceV1(
            transition.AggregateId,
            transition.ResultingAggregateVersion,
            transition.OrderStatus,
            FromMinor(transition.OrderFinalAmountMinor),
            FromMinor(transition.OrderPaidAmountMinor),
            FromMinor(transition.OrderDueAmountMinor),
            transition.ResultingAggregateVersion,
            transition.OrderStatus,
            FromMinor(transition.OrderFinalAmountMinor),
            FromMinor(transition.OrderPaidAmountMinor),
            FromMinor(transition.OrderDueAmountMinor),
            initialLedger.Captured,
            initialLedger.Returned,
            transition.Payment.SourceOperationId,
            transition.Payment.PaymentTypeStableSyncId,
            transition.Payment.TenderCategory,
            transition.Payment.CollectionMode,
            cash,
            transition.CashMovement?.CashShiftStableSyncId,
            true,
            initialLedger.RequiresCashLedger || cash,
            sourceCaptured,
            captured,
            decimal.Zero,
            1,
            entry.ReceiptId,
            entry.ResultSha256,
            transition.Payment.CreatedAtUtc!.Value,
            ImmutableArray<string>.Empty,
            ImmutableArray<string>.Empty,
            false,
            transition.CustomerFinancialMutation,
            null,
            null,
            null,
            false,
            false);
    }

    /// <summary>
    /// Rebuilds the order's captured and returned totals as they stood just before the source
    /// payment, then adds the payment. The earlier entries must form an unbroken run ending where
    /// the source starts. For example a base of 50.00 captured with 10.00 returned and a source
    /// capturing 20.00 returns captured 70.00 and returned 10.00.
    /// </summary>
    private static (decimal Captured, decimal Returned, bool RequiresCashLedger)
        ResolveInitialOrderLedger(
            HybridEdgePosPaymentAggregateTransitionV1 source,
            decimal sourceCaptured,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> earlierEntries,
            PosPaymentReversalTargetsPayloadV2? baseTargets,
            PosPaymentPolicyPayloadV1 policy)
    {
        // The base version is where the earliest local entry starts, or just before the source
        // when there are no earlier entries.
        var baseVersion = earlierEntries.Count == 0
            ? source.PreviousAggregateVersion
            : earlierEntries[0].PreviousAggregateVersion;
        // The base ledger must come from a signed target at exactly the base version, or be empty
        // when no target names the order.
        var state = ResolveBaseLedger(
            source.AggregateId,
            baseVersion,
            baseTargets);
        var expectedPreviousVersion = baseVersion;
        foreach (var entry in earlierEntries)
        {
            // For example a base version of 0 requires entries 0→1, 1→2 and so on; an entry 1→3 or
            // a repeated 1→2 throws.
            if (entry.PreviousAggregateVersion != expectedPreviousVersion ||
                entry.ResultingAggregateVersion !=
                    checked(expectedPreviousVersion + 1))
            {
                throw InvalidEvidence();
            }
            // Each earlier entry updates the running ledger, so payments and refunds before the
            // source count toward the order's totals.
            state = FoldEarlierLedger(entry, state, policy);
            expectedPreviousVersion = entry.ResultingAggregateVersion;
        }
        // Earlier net paid plus this payment must equal the paid total on the source. For example
        // 50.00 captured − 10.00 returned + 20.00 = 60.00, which must match 6000 minor units.
        var sourcePendingPaid = Money(
            state.Captured - state.Returned + sourceCaptured);
        // Also rejects an earlier run that stops short of the source, for example one ending at 2
        // when the source starts at 3.
        if (expectedPreviousVersion != source.PreviousAggregateVersion ||
            sourcePendingPaid !=
                FromMinor(source.OrderPaidAmountMinor))
        {
            throw InvalidEvidence();
        }
        // The returned captured total includes this payment, while returned stays at its
        // pre-payment value.
        return (Money(state.Captured + sourceCaptured),
            state.Returned,
            state.RequiresCashLedger);
    }

    /// <summary>
    /// Finds the signed ledger for the order at the base version. No target for the order gives an
    /// empty ledger; targets for the order with none at the base version, or none of a supported
    /// kind, throw.
    /// </summary>
    private static (decimal Captured, decimal Returned, bool RequiresCashLedger)
        ResolveBaseLedger(
            string orderStableSyncId,
            long baseVersion,
            PosPaymentReversalTargetsPayloadV2? baseTargets)
    {
        // Null base targets behave like an empty list and so give the empty ledger.
        var targets = baseTargets?.Targets
            .Where(target =>
                Fixed(target.OrderStableSyncId, orderStableSyncId))
            .ToArray() ?? [];
        // With no signed target for the order, the ledger starts empty, which fits an order
        // created locally.
        if (targets.Length == 0)
        {
            return (decimal.Zero, decimal.Zero, false);
        }
        // Take(2) keeps at most two supported ledgers, enough to tell one candidate from
        // conflicting ones.
        var ledgers = targets
            .Where(target => target.OrderVersion == baseVersion)
            .Select(target => target.LedgerEvidence)
            .Where(ledger => IsSupportedBaseLedger(
                orderStableSyncId,
                ledger))
            .Take(2)
            .ToArray();
        // Two supported ledgers at the base version are accepted only if they are identical;
        // otherwise the base is ambiguous.
        if (ledgers.Length == 0 ||
            ledgers.Length == 2 && !SameLedger(ledgers[0], ledgers[1]))
        {
            throw InvalidEvidence();
        }
        // When two identical ledgers exist, the first one is used; they are interchangeable for
        // these totals.
        return (ledgers[0].TotalCaptured,
            ledgers[0].TotalReturned,
            ledgers[0].RequiresCashLedger);
    }

    /// <summary>
    /// Only a plain verified collecting ledger can be a base: no gift card, campaign, customer
    /// account, provider or reversal history, with 0 ≤ returned ≤ captured and net = captured −
    /// returned.
    /// </summary>
    private static bool IsSupportedBaseLedger(
        string orderStableSyncId,
        PosPaymentReversalLedgerEvidenceV2 ledger)
    {
        // Captured must be strictly positive, so a zero-capture ledger cannot serve as a base.
        return Fixed(ledger.OrderStableSyncId, orderStableSyncId) &&
            ledger.IsLedgerTruthVerified &&
            ledger.IsCollectingTender &&
            !ledger.RequiresGiftCardLedger &&
            !ledger.HasCampaignDiscount &&
            !ledger.HasCustomerAccountLedger &&
            !ledger.HasProviderLedger &&
            !ledger.HasReversalHistory &&
            ledger.TotalCaptured > decimal.Zero &&
            ledger.TotalReturned >= decimal.Zero &&
            ledger.TotalReturned <= ledger.TotalCaptured &&
            ledger.NetCollected == Money(
                ledger.TotalCaptured - ledger.TotalReturned);
    }

    /// <summary>
    /// Applies one entry from before the source to the running ledger: payment creates add their
    /// captured amount, refunds and reversals add to the returned amount, and other command types
    /// leave the ledger unchanged.
    /// </summary>
    private static (decimal Captured, decimal Returned, bool RequiresCashLedger)
        FoldEarlierLedger(
            HybridEdgeAggregateOverlayEntryV2 entry,
            (decimal Captured, decimal Returned, bool RequiresCashLedger)
                ledger,
            PosPaymentPolicyPayloadV1 policy)
    {
        if (entry.CommandType is
            HybridEdgePosCommandTypesV2.PaymentManualCreated or
            HybridEdgePosCommandTypesV2.PaymentCashCreated)
        {
            var transition = ParsePaymentTransition(entry);
            var amount = RequireSafeEarlierPayment(
                entry,
                transition,
                ledger,
                policy);
            // A cash payment anywhere before the source marks the order as requiring a cash ledger
            // from then on.
            return (Money(ledger.Captured + amount),
                ledger.Returned,
                ledger.RequiresCashLedger ||
                entry.CommandType ==
                    HybridEdgePosCommandTypesV2.PaymentCashCreated);
        }
        if (entry.CommandType == HybridEdgePosCommandTypesV2.PaymentRefunded)
        {
            // Refunds are checked against the running ledger totals, not against a policy, so no
            // policy is passed.
            return FoldEarlierRefund(entry, ledger);
        }
        if (entry.CommandType == HybridEdgePosCommandTypesV2.PaymentReversed)
        {
            return FoldEarlierReversal(entry, ledger, policy);
        }
        // Other command types before the source do not change the collected ledger.
        return ledger;
    }

    /// <summary>
    /// Folds a reversal that precedes the source into the returned total. For example captured
    /// 100.00 and returned 0 with a reversal of 40.00 gives returned 40.00, and the transition's
    /// order paid total must then be 60.00.
    /// </summary>
    private static (decimal Captured, decimal Returned, bool RequiresCashLedger)
        FoldEarlierReversal(
            HybridEdgeAggregateOverlayEntryV2 entry,
            (decimal Captured, decimal Returned, bool RequiresCashLedger) ledger,
            PosPaymentPolicyPayloadV1 policy)
    {
        var transition = ParsePaymentTransition(entry);
        // No expected type is passed, so any tender present exactly once in the policy is
        // accepted.
        var tender = RequireTender(
            policy,
            transition.Payment.PaymentTypeStableSyncId,
            null);
        var amount = FromMinor(transition.Payment.AmountMinor);
        var returned = Money(ledger.Returned + amount);
        // The order's paid total after the reversal must equal captured minus the new returned
        // total.
        if (!EntryMatchesTransition(entry, transition) ||
            transition.Payment.Status !=
                HybridEdgePosPaymentTransitionV1.ReversedStatus ||
            transition.Payment.CollectionMode !=
                PosPaymentCollectionModesV1.ManualExternalRecord ||
            tender.CollectionMode !=
                PosPaymentCollectionModesV1.ManualExternalRecord ||
            !tender.IsActive ||
            !HasExactReversalCashMovement(
                transition,
                tender.AffectsCashDrawer) ||
            transition.OrderChangeAmountMinor != 0 ||
            !transition.ResultingItems.IsEmpty ||
            amount <= decimal.Zero ||
            returned > ledger.Captured ||
            FromMinor(transition.OrderPaidAmountMinor) !=
                Money(ledger.Captured - returned))
        {
            throw InvalidEvidence();
        }
        return (ledger.Captured, returned, ledger.RequiresCashLedger);
    }

    /// <summary>
    /// Validates a payment create that precedes the source and returns its captured amount. The
    /// order paid total after it must equal the running net plus that amount: captured 50.00 and
    /// returned 10.00 with a new 20.00 payment requires a paid total of 60.00.
    /// </summary>
    private static decimal RequireSafeEarlierPayment(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        (decimal Captured, decimal Returned, bool RequiresCashLedger) ledger,
        PosPaymentPolicyPayloadV1 policy)
    {
        var payment = transition.Payment;
        var cash = string.Equals(
            entry.CommandType,
            HybridEdgePosCommandTypesV2.PaymentCashCreated,
            StringComparison.Ordinal);
        var captured = CapturedAmount(transition);
        var tender = RequireTender(
            policy,
            payment.PaymentTypeStableSyncId,
            null);
        // Money rounds the sum to cents so decimal results compare equal to values converted from
        // minor units.
        var pendingPaid = Money(
            ledger.Captured - ledger.Returned + captured);
        if (!EntryMatchesTransition(entry, transition) ||
            !Fixed(entry.OperationId, payment.SourceOperationId) ||
            !Fixed(payment.SourceOperationId,
                payment.PaymentSourceStableIdentity) ||
            payment.Status !=
                HybridEdgePosPaymentTransitionV1.CreatedStatus ||
            payment.CollectionMode !=
                PosPaymentCollectionModesV1.ManualExternalRecord ||
            tender.CollectionMode !=
                PosPaymentCollectionModesV1.ManualExternalRecord ||
            !Fixed(tender.SyncId, payment.PaymentTypeStableSyncId) ||
            !tender.IsActive ||
            transition.CurrencyCode != "TRY" ||
            !HasExactCashMovement(transition, cash) ||
            FromMinor(transition.OrderPaidAmountMinor) != pendingPaid)
        {
            throw InvalidEvidence();
        }
        return captured;
    }

    /// <summary>
    /// Folds an earlier refund into the returned total. The refund's recorded before and after
    /// totals must equal the running ledger: captured 80.00, returned 0 and a refund of 25.00
    /// requires before 0 and after 25.00.
    /// </summary>
    private static (decimal Captured, decimal Returned, bool RequiresCashLedger)
        FoldEarlierRefund(
            HybridEdgeAggregateOverlayEntryV2 entry,
            (decimal Captured, decimal Returned, bool RequiresCashLedger) ledger)
    {
        if (!string.Equals(
                entry.PayloadKind,
                HybridEdgePosPaymentRefundOverlayV1.ProjectionKind,
                StringComparison.Ordinal))
        {
            throw InvalidEvidence();
        }
        // The payload buffer is cleared in the finally block whether parsing or checking throws.
        var canonical = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            var overlay = HybridEdgePosPaymentRefundOverlayV1.Parse(canonical);
            var returned = Money(ledger.Returned + overlay.RefundAmount);
            // A cash refund is allowed only when the order already requires a cash ledger, and
            // before and after totals must follow exactly from the running ledger.
            if (!Fixed(entry.OperationId, overlay.OperationId) ||
                entry.AggregateType != HybridEdgeAggregateRefV1.OrderType ||
                !Fixed(entry.AggregateId, overlay.OrderStableSyncId) ||
                !Fixed(entry.CommandSha256, overlay.CommandSha256) ||
                !Fixed(entry.ResultSha256, overlay.KernelResultSha256) ||
                entry.PreviousAggregateVersion != overlay.PreviousVersion ||
                entry.ResultingAggregateVersion != overlay.ResultingVersion ||
                overlay.CurrencyCode != "TRY" ||
                (overlay.AffectsCashDrawer && !ledger.RequiresCashLedger) ||
                overlay.OrderLedgerCaptured != ledger.Captured ||
                overlay.OrderLedgerReturnedBefore != ledger.Returned ||
                overlay.OrderLedgerReturnedAfter != returned ||
                returned > ledger.Captured)
            {
                throw InvalidEvidence();
            }
            return (ledger.Captured, returned, ledger.RequiresCashLedger);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Two base ledgers count as the same only when every flag and every total match, including
    /// HasRefundHistory, which IsSupportedBaseLedger itself does not examine.
    /// </summary>
    private static bool SameLedger(
        PosPaymentReversalLedgerEvidenceV2 left,
        PosPaymentReversalLedgerEvidenceV2 right) =>
        left.IsLedgerTruthVerified == right.IsLedgerTruthVerified &&
        left.IsCollectingTender == right.IsCollectingTender &&
        left.RequiresGiftCardLedger == right.RequiresGiftCardLedger &&
        left.RequiresCashLedger == right.RequiresCashLedger &&
        left.HasCampaignDiscount == right.HasCampaignDiscount &&
        left.HasCustomerAccountLedger == right.HasCustomerAccountLedger &&
        left.HasProviderLedger == right.HasProviderLedger &&
        left.HasReversalHistory == right.HasReversalHistory &&
        left.HasRefundHistory == right.HasRefundHistory &&
        left.TotalCaptured == right.TotalCaptured &&
        left.TotalReturned == right.TotalReturned &&
        left.NetCollected == right.NetCollected;

    /// <summary>
    /// Dispatches one entry after the source by command type: payment refunds, order refunds,
    /// reversals and further payment creates. Any other command type throws, so an unrecognised
    /// change after the payment cannot be passed over.
    /// </summary>
    private static HybridEdgePosLocalPaymentSourceEvidenceV1 FoldEntry(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosLocalPaymentSourceEvidenceV1 state,
        PosPaymentPolicyPayloadV1 policy)
    {
        // Each folded entry must advance the order by exactly one version from the current state;
        // checked addition rejects overflow at long.MaxValue.
        if (entry.PreviousAggregateVersion != state.OrderVersion ||
            entry.ResultingAggregateVersion !=
                checked(state.OrderVersion + 1))
        {
            throw InvalidEvidence();
        }
        if (entry.CommandType == HybridEdgePosCommandTypesV2.PaymentRefunded)
        {
            // Payment refunds are handled first; they may refund this payment or another one on
            // the same order.
            return FoldRefundEntry(entry, state);
        }
        if (entry.CommandType ==
            HybridEdgePosCommandTypesV2.OrderRefunded)
        {
            // Order-level refunds may spread one refund across several payments through tender
            // allocations.
            return FoldOrderRefundEntry(entry, state);
        }
        if (entry.CommandType == HybridEdgePosCommandTypesV2.PaymentReversed)
        {
            return FoldReversalEntry(entry, state, policy);
        }
        if (entry.CommandType is
            HybridEdgePosCommandTypesV2.PaymentManualCreated or
            HybridEdgePosCommandTypesV2.PaymentCashCreated)
        {
            // A later payment create raises the order's paid and captured totals but leaves this
            // payment's own figures unchanged.
            return FoldPaymentTransition(entry, state, policy);
        }
        // Any unknown command type after the source makes the evidence invalid instead of being
        // skipped.
        throw InvalidEvidence();
    }

    /// <summary>
    /// Folds an order-level refund. The overlay must match the entry and the current state, its
    /// allocations must be canonical, and at most one allocation may name this payment. For example
    /// captured 100.00 with a resulting returned total of 99.99 passes the partial-refund rule,
    /// while 100.00 throws.
    /// </summary>
    private static HybridEdgePosLocalPaymentSourceEvidenceV1
        FoldOrderRefundEntry(
            HybridEdgeAggregateOverlayEntryV2 entry,
            HybridEdgePosLocalPaymentSourceEvidenceV1 state)
    {
        if (!string.Equals(
                entry.PayloadKind,
                HybridEdgePosOrderRefundOverlayV2.ProjectionKind,
                StringComparison.Ordinal))
        {
            throw InvalidEvidence();
        }
        var canonical = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            var overlay = HybridEdgePosOrderRefundOverlayV2.Parse(canonical);
            // An order-level refund replayed here must leave the order PartiallyRefunded with at
            // least 0.005 still unreturned on the ledger; a full refund or a cancellation excess
            // refund is rejected.
            if (!Fixed(entry.OperationId, overlay.OperationId) ||
                entry.AggregateType !=
                    HybridEdgeAggregateRefV1.OrderType ||
                !Fixed(entry.AggregateId, overlay.OrderStableSyncId) ||
                !Fixed(entry.CommandSha256, overlay.CommandSha256) ||
                !Fixed(entry.ResultSha256, overlay.KernelResultSha256) ||
                entry.PreviousAggregateVersion != overlay.PreviousVersion ||
                entry.ResultingAggregateVersion != overlay.ResultingVersion ||
                !Fixed(overlay.OrderStableSyncId, state.OrderStableSyncId) ||
                overlay.SelectionKind ==
                    "cancellation-excess" ||
                overlay.CurrencyCode != "TRY" ||
                overlay.ResultingOrderStatus != "PartiallyRefunded" ||
                overlay.ResultingAmountDue != state.OrderAmountDue ||
                overlay.ResultingLedgerReturned !=
                    Money(state.OrderLedgerReturned + overlay.RefundAmount) ||
                overlay.ResultingLedgerReturned > state.OrderLedgerCaptured ||
                overlay.ResultingLedgerReturned + 0.005m >=
                    state.OrderLedgerCaptured)
            {
                throw InvalidEvidence();
            }
            // Canonical checks run over all allocations, not just this payment's, so one malformed
            // allocation rejects the whole refund.
            RequireCanonicalOrderRefundAllocations(overlay);
            var matches = overlay.TenderAllocations
                .Where(allocation =>
                    Fixed(
                        allocation.PaymentSourceOperationId,
                        state.SourcePaymentOperationId))
                .Take(2)
                .ToArray();
            // Ordering in the canonical check already excludes duplicates; this keeps the
            // single-match rule local to this method.
            if (matches.Length > 1)
            {
                throw InvalidEvidence();
            }

            // Without a matching allocation, the payment's returned amount and refund list carry
            // over unchanged.
            var returned = state.ReturnedAmount;
            var refundOperationIds = state.RefundOperationIds;
            // This payment's returned amount changes only when the refund allocates a positive
            // amount to it; a zero allocation still advances the order state.
            if (matches.Length == 1)
            {
                var allocation = matches[0];
                // The allocation must describe this payment exactly as the state holds it,
                // including revision, captured, already-returned and remaining amounts.
                RequireExactOrderRefundSourceAllocation(
                    allocation,
                    state);
                if (allocation.AllocationAmount > decimal.Zero)
                {
                    // For example already returned 20.00 plus an allocation of 30.00 gives 50.00,
                    // which must not exceed the captured amount.
                    returned = Money(
                        allocation.AlreadyReturnedAmount +
                        allocation.AllocationAmount);
                    if (returned > state.CapturedAmount)
                    {
                        throw InvalidEvidence();
                    }
                    // The refund id is added only once, so a repeated operation id does not
                    // duplicate the list entry.
                    if (!refundOperationIds.Contains(
                            overlay.OperationId,
                            StringComparer.Ordinal))
                    {
                        refundOperationIds = refundOperationIds.Add(
                            overlay.OperationId);
                    }
                }
            }

            // PaymentRevision is left unchanged here, unlike a direct payment refund, and the
            // order totals other than status and ledger-returned also carry over unchanged.
            return state with
            {
                OrderVersion = overlay.ResultingVersion,
                OrderStatus = overlay.ResultingOrderStatus,
                OrderLedgerReturned = overlay.ResultingLedgerReturned,
                ReturnedAmount = returned,
                RefundOperationIds = refundOperationIds
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Allocations must be strictly ordered by ordinal payment id, which also rules out duplicates,
    /// and each must be self-consistent: remaining = captured − already returned, and allocation ≤
    /// remaining.
    /// </summary>
    private static void RequireCanonicalOrderRefundAllocations(
        HybridEdgePosOrderRefundOverlayV2 overlay)
    {
        // Ordinal ordering is compared with the previous id, so the first allocation is accepted
        // without comparison.
        string? previousPaymentId = null;
        var seenPaymentIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var allocation in overlay.TenderAllocations)
        {
            // For example captured 100.00 and already returned 40.00 require a remaining capacity
            // of exactly 60.00 and an allocation of 60.00 or less; a capacity of 59.99 throws.
            if (!CanonicalGuid(allocation.PaymentSourceOperationId) ||
                !seenPaymentIds.Add(allocation.PaymentSourceOperationId) ||
                previousPaymentId is not null &&
                    string.CompareOrdinal(
                        previousPaymentId,
                        allocation.PaymentSourceOperationId) >= 0 ||
                !CanonicalGuid(allocation.PaymentTypeStableSyncId) ||
                allocation.ExpectedPaymentRevision is <= 0 or > uint.MaxValue ||
                allocation.CollectionMode is < 1 or > 3 ||
                allocation.CurrencyCode != "TRY" ||
                !IsMoney(allocation.PaymentAmount, positive: true) ||
                !IsMoney(allocation.CapturedAmount, positive: true) ||
                !IsMoney(allocation.AlreadyReturnedAmount) ||
                !IsMoney(allocation.RemainingReturnCapacity) ||
                !IsMoney(allocation.AllocationAmount) ||
                allocation.CapturedAmount > allocation.PaymentAmount ||
                allocation.AlreadyReturnedAmount >
                    allocation.CapturedAmount ||
                allocation.RemainingReturnCapacity !=
                    Money(
                        allocation.CapturedAmount -
                        allocation.AlreadyReturnedAmount) ||
                allocation.AllocationAmount >
                    allocation.RemainingReturnCapacity ||
                !HybridEdgeOperationalReceiptIdV1.IsSupported(
                    allocation.OriginalPaymentReceiptId) ||
                !Sha256(allocation.OriginalPaymentResultSha256))
            {
                throw InvalidEvidence();
            }
            previousPaymentId = allocation.PaymentSourceOperationId;
        }
    }

    /// <summary>
    /// Requires the allocation naming this payment to match the payment's current state exactly. A
    /// negative or over-capacity allocation throws, and a cash payment on an order without a cash
    /// ledger also throws.
    /// </summary>
    private static void RequireExactOrderRefundSourceAllocation(
        PosOrderRefundOperationalTender allocation,
        HybridEdgePosLocalPaymentSourceEvidenceV1 state)
    {
        if (allocation.ExpectedPaymentRevision != state.PaymentRevision ||
            !Fixed(
                allocation.PaymentTypeStableSyncId,
                state.PaymentTypeStableSyncId) ||
            allocation.PaymentAmount != state.PaymentAmount ||
            allocation.CurrencyCode != "TRY" ||
            state.CollectionMode !=
                PosPaymentCollectionModesV1.ManualExternalRecord ||
            !CollectionModeMatches(
                allocation.CollectionMode,
                state.CollectionMode) ||
            allocation.AffectsCashDrawer != state.AffectsCashDrawer ||
            allocation.CapturedAmount != state.CapturedAmount ||
            allocation.AlreadyReturnedAmount != state.ReturnedAmount ||
            allocation.RemainingReturnCapacity !=
                state.RemainingReturnCapacity ||
            allocation.AllocationAmount < decimal.Zero ||
            allocation.AllocationAmount > state.RemainingReturnCapacity ||
            !HasExactOrderRefundOriginalPaymentEvidence(
                allocation,
                state) ||
            (state.AffectsCashDrawer &&
                !state.OrderRequiresCashLedger))
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Same two-pair rule as the payment refund check: the primary receipt and hash, or the
    /// retained local pair when both retained values are present.
    /// </summary>
    private static bool HasExactOrderRefundOriginalPaymentEvidence(
        PosOrderRefundOperationalTender allocation,
        HybridEdgePosLocalPaymentSourceEvidenceV1 state)
    {
        return (Fixed(
                allocation.OriginalPaymentReceiptId,
                state.OriginalPaymentReceiptId) &&
            Fixed(
                allocation.OriginalPaymentResultSha256,
                state.OriginalPaymentResultSha256)) ||
            (state.RetainedLocalOriginalPaymentReceiptId is
                    { } retainedReceiptId &&
                state.RetainedLocalOriginalPaymentResultSha256 is
                    { } retainedSha256 &&
                Fixed(
                    allocation.OriginalPaymentReceiptId,
                    retainedReceiptId) &&
                Fixed(
                    allocation.OriginalPaymentResultSha256,
                    retainedSha256));
    }

    /// <summary>
    /// For example numeric mode 2 matches only the manual-record mode, and any number outside 1–3
    /// gives false.
    /// </summary>
    private static bool CollectionModeMatches(
        int collectionMode,
        string expectedCollectionMode)
    {
        // The allocation uses numeric modes 1–3; each must map to the matching named collection
        // mode.
        return (collectionMode, expectedCollectionMode) switch
        {
            (1,
                PosPaymentCollectionModesV1.OnlineOnly) => true,
            (2,
                PosPaymentCollectionModesV1.ManualExternalRecord) => true,
            (3,
                PosPaymentCollectionModesV1.ProviderIntegrated) => true,
            _ => false
        };
    }

    /// <summary>
    /// Only lowercase 64-character hexadecimal text is accepted.
    /// </summary>
    private static bool Sha256(string? value) =>
        value?.Length == 64 &&
        value.All(character =>
            character is >= '0' and <= '9' or
            >= 'a' and <= 'f');

    /// <summary>
    /// Money values must have at most two decimals and lie between the minimum (0.01 when positive)
    /// and 999,999,999.99.
    /// </summary>
    private static bool IsMoney(
        decimal value,
        bool positive = false) => value >= (positive ? 0.01m : 0m) &&
        value <= 999_999_999.99m &&
        Money(value) == value;

    /// <summary>
    /// Folds a reversal of any payment on the order. Order paid drops by the reversed amount, due
    /// is recomputed from final, and the ledger-returned total grows by the same amount. Only a
    /// reversal of this payment, checked by its stable identity, also moves this payment's
    /// revision, reversal list and reversed flag.
    /// </summary>
    private static HybridEdgePosLocalPaymentSourceEvidenceV1
        FoldReversalEntry(
            HybridEdgeAggregateOverlayEntryV2 entry,
            HybridEdgePosLocalPaymentSourceEvidenceV1 state,
            PosPaymentPolicyPayloadV1 policy)
    {
        var transition = ParsePaymentTransition(entry);
        var payment = transition.Payment;
        var tender = RequireTender(
            policy,
            payment.PaymentTypeStableSyncId,
            null);
        var amount = FromMinor(payment.AmountMinor);
        // For example final 100.00, paid 70.00 and a reversal of 30.00 give paid 40.00 and due
        // 60.00.
        var orderPaid = Money(state.OrderAmountPaid - amount);
        var orderDue = Money(state.OrderFinalAmount - orderPaid);
        // The ledger's captured total stays unchanged; a reversal counts as money returned rather
        // than uncaptured.
        var ledgerReturned = Money(state.OrderLedgerReturned + amount);
        // For example final 100.00 and paid 40.00 reversed by 40.00 gives paid 0 and status
        // Pending; a partial amount left gives PartiallyPaid; otherwise the status stays as it
        // was.
        var nextStatus = orderPaid == decimal.Zero
            ? "Pending"
            : orderPaid < state.OrderFinalAmount
                ? "PartiallyPaid"
                : state.OrderStatus;
        // Only a reversal whose identity is this payment updates its revision and reversal list;
        // reversals of other payments only move the order totals.
        var first = Fixed(
            payment.PaymentSourceStableIdentity,
            state.SourcePaymentOperationId);
        // When the reversal is of this payment, the payment must not already be reversed or
        // refunded, must keep the same tender, and must be reversed for its whole captured amount.
        if (!EntryMatchesTransition(entry, transition) ||
            !Fixed(transition.AggregateId, state.OrderStableSyncId) ||
            payment.Status !=
                HybridEdgePosPaymentTransitionV1.ReversedStatus ||
            payment.CollectionMode !=
                PosPaymentCollectionModesV1.ManualExternalRecord ||
            payment.SourceOperationId != entry.OperationId ||
            payment.SourceOperationId ==
                payment.PaymentSourceStableIdentity ||
            payment.CreatedAtUtc is not null ||
            payment.ReversedAtUtc is null ||
            tender.CollectionMode !=
                PosPaymentCollectionModesV1.ManualExternalRecord ||
            !tender.IsActive ||
            !HasExactReversalCashMovement(
                transition,
                tender.AffectsCashDrawer) ||
            transition.CurrencyCode != "TRY" ||
            transition.OrderChangeAmountMinor != 0 ||
            !transition.ResultingItems.IsEmpty ||
            amount <= decimal.Zero ||
            orderPaid < decimal.Zero ||
            ledgerReturned > state.OrderLedgerCaptured ||
            FromMinor(transition.OrderFinalAmountMinor) !=
                state.OrderFinalAmount ||
            FromMinor(transition.OrderPaidAmountMinor) != orderPaid ||
            FromMinor(transition.OrderDueAmountMinor) != orderDue ||
            transition.OrderStatus != nextStatus ||
            first && (state.IsReversed ||
                state.ReturnedAmount != decimal.Zero ||
                state.PaymentRevision >= uint.MaxValue ||
                payment.PaymentTypeStableSyncId !=
                    state.PaymentTypeStableSyncId ||
                payment.TenderCategory != state.TenderCategory ||
                tender.AffectsCashDrawer != state.AffectsCashDrawer ||
                amount != state.CapturedAmount))
        {
            throw InvalidEvidence();
        }
        // The checked increment cannot overflow, since a revision at uint.MaxValue was rejected
        // above when this payment is the one reversed.
        return state with
        {
            OrderVersion = transition.ResultingAggregateVersion,
            OrderStatus = transition.OrderStatus,
            OrderAmountPaid = orderPaid,
            OrderAmountDue = orderDue,
            OrderLedgerReturned = ledgerReturned,
            PaymentRevision = first
                ? checked(state.PaymentRevision + 1)
                : state.PaymentRevision,
            ReversalOperationIds = first
                ? state.ReversalOperationIds.Add(entry.OperationId)
                : state.ReversalOperationIds,
            IsReversed = state.IsReversed || first
        };
    }

    /// <summary>
    /// Folds a payment refund after the source. A refund of this payment updates its own returned
    /// amount and revision; a refund of another payment moves only the order totals. The order's
    /// paid and due values change only when the refund carries an open-order transition.
    /// </summary>
    private static HybridEdgePosLocalPaymentSourceEvidenceV1
        FoldRefundEntry(
            HybridEdgeAggregateOverlayEntryV2 entry,
            HybridEdgePosLocalPaymentSourceEvidenceV1 state)
    {
        if (!string.Equals(
                entry.PayloadKind,
                HybridEdgePosPaymentRefundOverlayV1.ProjectionKind,
                StringComparison.Ordinal))
        {
            throw InvalidEvidence();
        }
        var canonical = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            var refund = HybridEdgePosPaymentRefundOverlayV1.Parse(
                canonical);
            // Refunds are told apart by PaymentSourceOperationId, compared ordinally with this
            // payment's operation id.
            if (Fixed(
                    refund.PaymentSourceOperationId,
                    state.SourcePaymentOperationId))
            {
                return FoldSourceRefund(entry, refund, state);
            }
            // A refund of another payment still has to start from the current order state when it
            // carries an open-order transition.
            var transition = refund.OpenOrderTransition;
            if (transition is not null &&
                !transition.MatchesPrevious(
                    state.OrderStatus,
                    state.OrderFinalAmount,
                    state.OrderAmountDue))
            {
                throw InvalidEvidence();
            }
            // Another payment's refund must keep the order ledger continuous and must not push the
            // order paid total below zero.
            RequireOtherRefund(entry, refund, state);
            return state with
            {
                OrderVersion = refund.ResultingVersion,
                OrderStatus = refund.ResultingOrderStatus,
                OrderAmountPaid = refund.OpenOrderTransition?.AmountPaid
                    ?? state.OrderAmountPaid,
                OrderAmountDue = refund.OpenOrderTransition?.AmountDue
                    ?? state.OrderAmountDue,
                OrderLedgerReturned = refund.OrderLedgerReturnedAfter
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Folds a refund of this payment. It raises the payment revision by one and appends the refund
    /// id; for example revision 1 with returned 0 and a refund to 25.00 becomes revision 2 with
    /// returned 25.00.
    /// </summary>
    private static HybridEdgePosLocalPaymentSourceEvidenceV1
        FoldSourceRefund(
            HybridEdgeAggregateOverlayEntryV2 entry,
            HybridEdgePosPaymentRefundOverlayV1 refund,
            HybridEdgePosLocalPaymentSourceEvidenceV1 state)
    {
        // A reversed payment cannot be refunded, and the revision may not pass uint.MaxValue.
        if (state.IsReversed ||
            state.PaymentRevision >= uint.MaxValue ||
            refund.OpenOrderTransition is { } transition &&
                !transition.MatchesPrevious(
                    state.OrderStatus,
                    state.OrderFinalAmount,
                    state.OrderAmountDue))
        {
            throw InvalidEvidence();
        }
        // Full field checks run after the reversed and revision guard, so a reversed payment is
        // rejected before its refund payload is compared.
        RequireSourceRefund(entry, refund, state);
        // The returned amount is taken from the refund's own resulting figure, which
        // RequireSourceRefund has tied to the state only through PreviousReturnedAmount.
        var returned = refund.ResultingReturnedAmount;
        return state with
        {
            OrderVersion = refund.ResultingVersion,
            OrderStatus = refund.ResultingOrderStatus,
            OrderAmountPaid = refund.OpenOrderTransition?.AmountPaid
                ?? state.OrderAmountPaid,
            OrderAmountDue = refund.OpenOrderTransition?.AmountDue
                ?? state.OrderAmountDue,
            OrderLedgerReturned = refund.OrderLedgerReturnedAfter,
            ReturnedAmount = returned,
            PaymentRevision = checked(state.PaymentRevision + 1),
            RefundOperationIds = state.RefundOperationIds
                .Add(refund.OperationId)
        };
    }

    /// <summary>
    /// Ties a refund of this payment to the current state: the previous revision and previously
    /// returned amount must equal the state, and the order ledger must move from state returned to
    /// returned plus the refund. For example ledger returned 10.00 and a refund of 15.00 require an
    /// after value of 25.00.
    /// </summary>
    private static void RequireSourceRefund(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentRefundOverlayV1 refund,
        HybridEdgePosLocalPaymentSourceEvidenceV1 state)
    {
        if (!Fixed(entry.OperationId, refund.OperationId) ||
            !Fixed(entry.CommandSha256, refund.CommandSha256) ||
            !Fixed(entry.ResultSha256, refund.KernelResultSha256) ||
            entry.PreviousAggregateVersion != refund.PreviousVersion ||
            entry.ResultingAggregateVersion != refund.ResultingVersion ||
            !Fixed(refund.OrderStableSyncId, state.OrderStableSyncId) ||
            !Fixed(
                refund.PaymentSourceOperationId,
                state.SourcePaymentOperationId) ||
            !Fixed(
                refund.PaymentTypeStableSyncId,
                state.PaymentTypeStableSyncId) ||
            !HasExactOriginalPaymentEvidence(refund, state) ||
            refund.PreviousPaymentRevision != state.PaymentRevision ||
            refund.CurrencyCode != "TRY" ||
            refund.AffectsCashDrawer != state.AffectsCashDrawer ||
            refund.CapturedAmount != state.CapturedAmount ||
            refund.PreviousReturnedAmount != state.ReturnedAmount ||
            refund.OrderLedgerCaptured !=
                state.OrderLedgerCaptured ||
            refund.OrderLedgerReturnedBefore !=
                state.OrderLedgerReturned ||
            refund.OrderLedgerReturnedAfter !=
                Money(state.OrderLedgerReturned + refund.RefundAmount))
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Checks a refund of another payment. For example order paid 50.00 with a refund of 60.00
    /// throws, as does a cash refund on an order that does not yet require a cash ledger.
    /// </summary>
    private static void RequireOtherRefund(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentRefundOverlayV1 refund,
        HybridEdgePosLocalPaymentSourceEvidenceV1 state)
    {
        if (!Fixed(entry.OperationId, refund.OperationId) ||
            !Fixed(entry.CommandSha256, refund.CommandSha256) ||
            !Fixed(entry.ResultSha256, refund.KernelResultSha256) ||
            entry.PreviousAggregateVersion != refund.PreviousVersion ||
            entry.ResultingAggregateVersion != refund.ResultingVersion ||
            !Fixed(refund.OrderStableSyncId, state.OrderStableSyncId) ||
            refund.CurrencyCode != "TRY" ||
            (refund.AffectsCashDrawer && !state.OrderRequiresCashLedger) ||
            refund.OrderLedgerCaptured != state.OrderLedgerCaptured ||
            refund.OrderLedgerReturnedBefore !=
                state.OrderLedgerReturned ||
            refund.OrderLedgerReturnedAfter !=
                Money(state.OrderLedgerReturned + refund.RefundAmount) ||
            state.OrderAmountPaid - refund.RefundAmount < decimal.Zero)
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Parses the transition and hands it to the shared check for later payment creates.
    /// </summary>
    private static HybridEdgePosLocalPaymentSourceEvidenceV1
        FoldPaymentTransition(
            HybridEdgeAggregateOverlayEntryV2 entry,
            HybridEdgePosLocalPaymentSourceEvidenceV1 state,
            PosPaymentPolicyPayloadV1 policy)
    {
        var transition = ParsePaymentTransition(entry);
        return FoldOtherPaymentTransition(
            entry,
            transition,
            state,
            policy);
    }

    /// <summary>
    /// Folds a later payment on the same order. Final must not change and paid must rise by the
    /// captured amount: paid 40.00 and a new payment capturing 35.00 require a transition paid
    /// total of 7500 minor units.
    /// </summary>
    private static HybridEdgePosLocalPaymentSourceEvidenceV1
        FoldOtherPaymentTransition(
            HybridEdgeAggregateOverlayEntryV2 entry,
            HybridEdgePosPaymentAggregateTransitionV1 transition,
            HybridEdgePosLocalPaymentSourceEvidenceV1 state,
            PosPaymentPolicyPayloadV1 policy)
    {
        var cash = string.Equals(
            entry.CommandType,
            HybridEdgePosCommandTypesV2.PaymentCashCreated,
            StringComparison.Ordinal);
        if (!EntryMatchesTransition(entry, transition) ||
            !Fixed(transition.AggregateId, state.OrderStableSyncId) ||
            transition.CurrencyCode != "TRY" ||
            transition.OrderFinalAmountMinor < 0 ||
            transition.OrderPaidAmountMinor < 0 ||
            transition.OrderDueAmountMinor < 0 ||
            transition.OrderFinalAmountMinor -
                transition.OrderPaidAmountMinor !=
                transition.OrderDueAmountMinor)
        {
            throw InvalidEvidence();
        }

        // Both flags come from the same status field, so only a created payment reaches the fold.
        var created = string.Equals(
            transition.Payment.Status,
            HybridEdgePosPaymentTransitionV1.CreatedStatus,
            StringComparison.Ordinal);
        var reversed = string.Equals(
            transition.Payment.Status,
            HybridEdgePosPaymentTransitionV1.ReversedStatus,
            StringComparison.Ordinal);
        var tender = RequireTender(
            policy,
            transition.Payment.PaymentTypeStableSyncId,
            null);
        // Captured excludes change, so a cash overpayment raises the paid total only by what stays
        // in the drawer.
        var capturedAmount = CapturedAmount(transition);
        var orderPaid = Money(state.OrderAmountPaid + capturedAmount);
        // Later payments must be created cash or manual payments; their final total must not
        // change and their paid total must grow by exactly the captured amount.
        if (!created || reversed ||
            created && entry.CommandType is not
                HybridEdgePosCommandTypesV2.PaymentManualCreated and
                not HybridEdgePosCommandTypesV2.PaymentCashCreated ||
            !string.Equals(
                transition.Payment.CollectionMode,
                PosPaymentCollectionModesV1.ManualExternalRecord,
                StringComparison.Ordinal) ||
            !string.Equals(
                tender.CollectionMode,
                PosPaymentCollectionModesV1.ManualExternalRecord,
                StringComparison.Ordinal) ||
            !tender.IsActive ||
            !HasExactCashMovement(transition, cash) ||
            transition.OrderFinalAmountMinor !=
                ToMinor(state.OrderFinalAmount) ||
            FromMinor(transition.OrderPaidAmountMinor) != orderPaid)
        {
            throw InvalidEvidence();
        }

        // The ledger captured total grows by the same captured amount, and a cash payment marks
        // the order as requiring a cash ledger from here on.
        return state with
        {
            OrderVersion = transition.ResultingAggregateVersion,
            OrderStatus = transition.OrderStatus,
            OrderFinalAmount = FromMinor(
                transition.OrderFinalAmountMinor),
            OrderAmountPaid = FromMinor(
                transition.OrderPaidAmountMinor),
            OrderAmountDue = FromMinor(
                transition.OrderDueAmountMinor),
            OrderLedgerCaptured = Money(
                state.OrderLedgerCaptured + capturedAmount),
            OrderRequiresCashLedger =
                state.OrderRequiresCashLedger || cash
        };
    }

    /// <summary>
    /// Captured is the tendered amount minus change. For example 20000 tendered and 2500 change
    /// gives 175.00; zero or less is rejected.
    /// </summary>
    private static decimal CapturedAmount(
        HybridEdgePosPaymentAggregateTransitionV1 transition)
    {
        // Checked subtraction turns an overflowing tender-minus-change into an OverflowException
        // rather than a wrapped value.
        var change = checked(transition.Payment.AmountMinor -
            transition.OrderChangeAmountMinor);
        if (change <= 0)
        {
            throw InvalidEvidence();
        }
        return FromMinor(change);
    }

    /// <summary>
    /// For example a cash payment of 20000 with 2500 change needs an inflow of exactly 17500 timed
    /// at the payment's creation; a manual payment must carry no movement.
    /// </summary>
    private static bool HasExactCashMovement(
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        bool expectedCash)
    {
        if (!expectedCash)
        {
            return transition.CashMovement is null;
        }
        var movement = transition.CashMovement;
        var expectedAmount = checked(
            transition.Payment.AmountMinor -
            transition.OrderChangeAmountMinor);
        return movement is not null &&
            movement.AmountMinor == expectedAmount &&
            movement.Direction ==
                HybridEdgePosPaymentTransitionV1.InflowDirection &&
            movement.OccurredAtUtc ==
                transition.Payment.CreatedAtUtc;
    }

    /// <summary>
    /// Binds a retained cash create to its cash register claim. The movement must name the claimed
    /// register and shift, start at the claimed shift version and advance by one, and move the
    /// expected closing amount by the captured amount. For example a claimed closing 500.00 and a
    /// capture of 17500 minor require previous 50000 and resulting 67500.
    /// </summary>
    private static bool HasExactRetainedCashCreateBinding(
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        PosCashRegisterClaim? claim,
        bool isCash)
    {
        if (!isCash)
        {
            return claim is null && transition.CashMovement is null;
        }

        var movement = transition.CashMovement;
        var capturedMinor = checked(
            transition.Payment.AmountMinor -
            transition.OrderChangeAmountMinor);
        // The cash movement must bind to the claimed register and shift and advance the shift by
        // one version. The expected closing amount grows by exactly the captured minor amount.
        return checked(claim is not null && movement is not null &&
                CanonicalGuid(claim.RegisterStableSyncId) &&
                CanonicalGuid(claim.CashShiftStableSyncId) &&
                Fixed(movement.RegisterStableSyncId,
                    claim.RegisterStableSyncId) &&
                Fixed(movement.CashShiftStableSyncId,
                    claim.CashShiftStableSyncId) &&
                movement.RegisterEpoch == claim.RegisterEpoch &&
                movement.PreviousVersion == claim.CashShiftVersion &&
                movement.ResultingVersion ==
                    movement.PreviousVersion + 1L &&
                movement.AmountMinor == capturedMinor &&
                movement.AmountMinor > 0L &&
                movement.PreviousExpectedClosingAmountMinor ==
                    ToMinor(claim.ExpectedClosingAmount) &&
                movement.ResultingExpectedClosingAmountMinor ==
                    movement.PreviousExpectedClosingAmountMinor +
                        movement.AmountMinor &&
                movement.Direction ==
                    HybridEdgePosPaymentTransitionV1.InflowDirection &&
                movement.OccurredAtUtc ==
                    transition.Payment.CreatedAtUtc);
    }

    /// <summary>
    /// A cash reversal is an outflow of the full payment amount timed at the reversal; a non-cash
    /// reversal has no movement.
    /// </summary>
    private static bool HasExactReversalCashMovement(
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        bool expectedCash)
    {
        // For example reversing a cash payment of 17500 minor needs an outflow of exactly 17500 at
        // the reversal time; a non-cash reversal must carry no movement.
        if (!expectedCash)
        {
            return transition.CashMovement is null;
        }
        var movement = transition.CashMovement;
        return movement is not null &&
            movement.AmountMinor == transition.Payment.AmountMinor &&
            movement.Direction ==
                HybridEdgePosPaymentTransitionV1.OutflowDirection &&
            movement.OccurredAtUtc ==
                transition.Payment.ReversedAtUtc;
    }

    /// <summary>
    /// Rejects malformed identifiers and versions before any store is read. For example a node id
    /// with a trailing space, an uppercase GUID or a version of 0 all throw InvalidDataException.
    /// </summary>
    private static void ValidateRequest(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        string sourcePaymentOperationId,
        long expectedOrderVersion,
        string? expectedPaymentTypeStableSyncId)
    {
        // Requires a positive business id, a trimmed non-blank node id, and canonical non-empty
        // lowercase GUIDs. The version must lie between 1 and long.MaxValue − 1 so later +1
        // arithmetic cannot overflow.
        if (businessId <= 0 ||
            string.IsNullOrWhiteSpace(nodeId) ||
            nodeId != nodeId.Trim() ||
            !CanonicalGuid(orderStableSyncId) ||
            !CanonicalGuid(sourcePaymentOperationId) ||
            expectedOrderVersion is <= 0 or long.MaxValue ||
            expectedPaymentTypeStableSyncId is not null &&
                !CanonicalGuid(expectedPaymentTypeStableSyncId))
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Converts minor units to money; for example 12550 becomes 125.50 and -5 becomes -0.05.
    /// </summary>
    private static decimal FromMinor(long value) => Money(value / 100m);

    /// <summary>
    /// decimal.ToInt64 truncates toward zero, so values with more than two decimals lose the extra
    /// digits.
    /// </summary>
    private static long ToMinor(decimal value) => decimal.ToInt64(value * 100m);

    /// <summary>
    /// Rounds to cents with midpoint away from zero, so 0.005 becomes 0.01.
    /// </summary>
    private static decimal Money(decimal value) =>
        decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Only the lowercase hyphenated "D" form is accepted, so upper-case or braced spellings of the
    /// same GUID are rejected.
    /// </summary>
    private static bool CanonicalGuid(string? value) =>
        Guid.TryParseExact(value, "D", out var parsed) &&
        parsed != Guid.Empty &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Plain ordinal equality: two nulls compare equal and a null never equals a non-null string.
    /// </summary>
    private static bool Fixed(string? left, string? right) =>
        string.Equals(left, right, StringComparison.Ordinal);

    /// <summary>
    /// Returns a new exception each call; every evidence rule uses the same message, so the message
    /// alone does not tell which check failed.
    /// </summary>
    private static InvalidDataException InvalidEvidence() =>
        new("The exact protected local payment source evidence is invalid.");
}

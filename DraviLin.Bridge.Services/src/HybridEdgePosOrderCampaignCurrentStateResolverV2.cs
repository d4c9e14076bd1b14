/*
 * Resolves the current state of one POS order, and its campaign-discount ledger, at an expected
 * version. A base snapshot is combined with locally stored aggregate overlay entries, discount
 * overlay entries and, optionally, the order's own local-current payment rows, all read inside one
 * SQLite transaction. The base is either a verified floor snapshot with its signed ledger or, when
 * neither is given, a locally created version-1 genesis. ResolveCoreAsync composes the order at
 * the target version and then replays campaign-applied, campaign-reversed and repricing entries
 * over the ledger, binding each entry to its protected command and to the states composed just
 * before and after it. The quantity path tries three resolutions in turn: signed floor, local
 * genesis, then ResolveAsReleased2611_34Async. It shares one OwnPaymentFoldProbe across the
 * attempts and records which path answered in a pairing record. Every consistency failure raised
 * here is an InvalidDataException built by Invalid.
 */
using System.Collections.Immutable;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds no per-call state of its own; every resolution works entirely inside the connection and
/// transaction it opens or is handed, so concurrent calls share nothing but the injected stores.
/// </summary>
internal sealed class HybridEdgePosOrderCampaignCurrentStateResolverV2
{
    /// <summary>
    /// Used only by the overloads that open their own connection; the overloads taking a connection
    /// never touch it.
    /// </summary>
    private readonly LocalNodeDatabaseService _database;
    /// <summary>
    /// Supplies the overlay prefix, the protected commands and the acknowledgement check; the
    /// discount store separately supplies discount overlay entries.
    /// </summary>
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
    private readonly HybridEdgePosOrderDiscountOverlayStoreV2 _discountStore;

    public HybridEdgePosOrderCampaignCurrentStateResolverV2(
        LocalNodeDatabaseService database,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        HybridEdgePosOrderDiscountOverlayStoreV2 discountStore)
    {
        // Rejecting nulls here means later resolves can dereference the stores without checks.
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _overlayStore = overlayStore ?? throw new ArgumentNullException(nameof(overlayStore));
        _discountStore = discountStore ?? throw new ArgumentNullException(nameof(discountStore));
    }

    /// <summary>
    /// Only the command's order id and expected version travel on; the campaign id and type are
    /// checked here and then dropped.
    /// </summary>
    internal async Task<HybridEdgePosOrderCampaignCurrentStateV2> ResolveAsync(
        int businessId,
        string nodeId,
        HybridEdgePosOrderCampaignCommandV1 command,
        PosOpenOrderSnapshot? verifiedFloor,
        PosOrderCampaignLedgerSnapshot? signedLedger,
        CancellationToken cancellationToken)
    {
        // Throws unless the command is a campaign apply or reversal naming a canonical campaign
        // GUID.
        RequireCampaignCommand(command);
        return await ResolveAsync(
            businessId,
            nodeId,
            command.OrderStableSyncId,
            command.ExpectedOrderVersion,
            verifiedFloor,
            signedLedger,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens its own connection and a deferred transaction, so SQLite takes no lock until the first
    /// read; the transaction is committed on success and rolled back on any exception, which is
    /// then rethrown.
    /// </summary>
    internal async Task<HybridEdgePosOrderCampaignCurrentStateV2> ResolveAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedOrderVersion,
        PosOpenOrderSnapshot? verifiedFloor,
        PosOrderCampaignLedgerSnapshot? signedLedger,
        CancellationToken cancellationToken,
        bool includeManualDiscountEvidence = false)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
        var result = await ResolveAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId,
            expectedOrderVersion,
            verifiedFloor,
            signedLedger,
            cancellationToken,
            includeManualDiscountEvidence).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
        }
        catch
        {
            // CancellationToken.None lets the rollback proceed even when the caller's token is
            // what caused the failure.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Same shape as the plain overload, but it passes a fresh probe, which makes ResolveCoreAsync
    /// also fold the order's own local-current payment rows; without a probe those rows are never
    /// read. Manual-discount evidence is off here.
    /// </summary>
    internal async Task<HybridEdgePosOrderCampaignCurrentStateV2> ResolveForReadWithOwnPaymentsAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedOrderVersion,
        PosOpenOrderSnapshot? verifiedFloor,
        PosOrderCampaignLedgerSnapshot? signedLedger,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            var result = await ResolveSignedCoreAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                expectedOrderVersion,
                verifiedFloor,
                signedLedger,
                cancellationToken,
                false,
                new OwnPaymentFoldProbe()).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Caller-owned transaction variant: the caller decides whether to commit, and the command is
    /// validated before its fields are used.
    /// </summary>
    internal async Task<HybridEdgePosOrderCampaignCurrentStateV2> ResolveAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        HybridEdgePosOrderCampaignCommandV1 command,
        PosOpenOrderSnapshot? verifiedFloor,
        PosOrderCampaignLedgerSnapshot? signedLedger,
        CancellationToken cancellationToken)
    {
        RequireCampaignCommand(command);
        return await ResolveAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            command.OrderStableSyncId,
            command.ExpectedOrderVersion,
            verifiedFloor,
            signedLedger,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Thin forwarder with no own probe, so own payment rows are not folded on this path.
    /// </summary>
    internal async Task<HybridEdgePosOrderCampaignCurrentStateV2> ResolveAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedOrderVersion,
        PosOpenOrderSnapshot? verifiedFloor,
        PosOrderCampaignLedgerSnapshot? signedLedger,
        CancellationToken cancellationToken,
        bool includeManualDiscountEvidence = false)
    {
        return await ResolveSignedCoreAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId,
            expectedOrderVersion,
            verifiedFloor,
            signedLedger,
            cancellationToken,
            includeManualDiscountEvidence).ConfigureAwait(false);
    }

    /// <summary>
    /// Validates the connection pair, requires both the floor and the signed ledger, checks them
    /// against each other through CreateSignedBase, and only then composes on top of that signed
    /// base.
    /// </summary>
    private async Task<HybridEdgePosOrderCampaignCurrentStateV2> ResolveSignedCoreAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedOrderVersion,
        PosOpenOrderSnapshot? verifiedFloor,
        PosOrderCampaignLedgerSnapshot? signedLedger,
        CancellationToken cancellationToken,
        bool includeManualDiscountEvidence,
        OwnPaymentFoldProbe? ownPayments = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(verifiedFloor);
        ArgumentNullException.ThrowIfNull(signedLedger);
        // The transaction must belong to this exact connection and the connection must be open;
        // otherwise the reads below would run outside the transaction they are meant to be
        // consistent within.
        if (!ReferenceEquals(transaction.Connection, connection)
            || connection.State != System.Data.ConnectionState.Open)
        {
            throw Invalid();
        }

        var signedBase = CreateSignedBase(
            businessId,
            nodeId,
            orderStableSyncId,
            expectedOrderVersion,
            verifiedFloor,
            signedLedger);

        return await ResolveCoreAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId,
            expectedOrderVersion,
            signedBase,
            signedLedger,
            cancellationToken,
            includeManualDiscountEvidence,
            ownPayments).ConfigureAwait(false);
    }

    /// <summary>
    /// Mutable scratch record that one caller shares across resolution attempts. OwnPayments is the
    /// number of own payment rows folded, and is set to 65 when the read overflows. CampaignApplies
    /// maps each apply's operation id to the order total before that apply and to the discount it
    /// added.
    /// </summary>
    private sealed class OwnPaymentFoldProbe
    {
        internal int OwnPayments { get; set; }

        /// <summary>
        /// Keys are operation ids compared ordinally, matching how ledger source ids are compared
        /// everywhere else here.
        /// </summary>
        internal Dictionary<string, (decimal Subtotal, decimal Discount)> CampaignApplies { get; } =
            new(StringComparer.Ordinal);
    }

    /// <summary>
    /// A null signedBase means the genesis path: everything is composed from local overlays
    /// starting at version 0, and the ledger comes from RequireLocalGenesisLedger.
    /// </summary>
    private async Task<HybridEdgePosOrderCampaignCurrentStateV2> ResolveCoreAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedOrderVersion,
        HybridEdgeCurrentOrderStateV1? signedBase,
        PosOrderCampaignLedgerSnapshot? signedLedger,
        CancellationToken cancellationToken,
        bool includeManualDiscountEvidence,
        OwnPaymentFoldProbe? ownPaymentFold = null)
    {
        var targetVersion = expectedOrderVersion;
        // Reads the overlay prefix up to the target version, passing the signed base version so
        // the store can start after it; a null result is treated as no entries.
        var entries = await _overlayStore.ReadExactCurrentItemMutationLocalOrderPrefixInTransactionAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                targetVersion,
                signedBase?.Order.Version,
                cancellationToken).ConfigureAwait(false)
            ?? Array.Empty<HybridEdgeAggregateOverlayEntryV2>();

        // Without a signed ledger, the local genesis check runs now and throws unless version 1
        // was created locally with no discounts or payments.
        var ledger = signedLedger
            ?? RequireLocalGenesisLedger(entries, businessId, nodeId, orderStableSyncId);

        // Discount overlays are read up to the target version and filtered just below; null again
        // means none.
        var allDiscounts = await _discountStore.ReadExactReceiptPrintProjectionEntriesInTransactionAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                targetVersion,
                cancellationToken).ConfigureAwait(false)
            ?? Array.Empty<HybridEdgePosOrderDiscountStoredOverlayV2>();
        // Why: manual-discount legs fold after the floor version that registered them; the
        // protected chain always starts at floor and terminates at the target. Manual
        // discounts also fold after a quantity repricing that the signed floor cannot have seen.
        var discounts = allDiscounts
            .Where(entry => entry.State != HybridEdgePosOrderDiscountOverlayStateV2.Canonicalized
                || entry.Payload.ResultingOrderVersion > (signedBase?.Order.Version ?? 0L))
            .ToArray();

        // The order's own durable local-current carry, folded over its own local-current
        // settlement selections on top of the authenticated projection (commutative fold).
        IReadOnlyList<HybridEdgeOwnLocalCurrentPaymentTransitionV1> ownPayments =
            Array.Empty<HybridEdgeOwnLocalCurrentPaymentTransitionV1>();
        // Zero when there is no signed base, so on the genesis path every own payment row up to
        // the target is in scope.
        var baseVersion = signedBase?.Order.Version ?? 0L;
        // Own payments are folded only when a probe was supplied, the target is past version 1,
        // the base is behind the target and the order has a local create root. For example, base 3
        // with target 3 skips the read entirely.
        if (ownPaymentFold is not null
            && targetVersion > 1
            && baseVersion < targetVersion
            && await HybridEdgeOwnLocalCurrentPaymentFoldReaderV1.HasLocalCreateRootInTransactionAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                cancellationToken).ConfigureAwait(false))
        {
            var ownPaymentRead = await HybridEdgeOwnLocalCurrentPaymentFoldReaderV1
                .ReadInTransactionAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    targetVersion,
                    cancellationToken,
                    baseVersion).ConfigureAwait(false);
            // The probe is written before throwing so a caller that keeps the probe after catching
            // the exception still sees a nonzero count, which feeds IsGatedOff and the pairing
            // record.
            if (ownPaymentRead.Overflow)
            {
                ownPaymentFold.OwnPayments = 65;
                throw new InvalidDataException(
                    "The own local-current payment rows of this order overflow the composition bound.");
            }

            ownPayments = ownPaymentRead.Rows;
            // The count recorded here is what IsGatedOff and IsCloudMatchedCampaignRoot later test
            // against zero.
            ownPaymentFold.OwnPayments = ownPaymentRead.Rows.Length;
        }

        // The same filtered inputs are reused for every intermediate version in the ledger replay,
        // so the current order and its per-step states come from one consistent read.
        var current = ComposeAtVersion(
            signedBase,
            entries,
            discounts,
            businessId,
            nodeId,
            orderStableSyncId,
            targetVersion,
            ownPayments);
        // If the composed order reports any other version or id, the overlays do not reach the
        // expected state and the resolution is refused rather than returning a neighbouring
        // version.
        if (current.Order.Version != expectedOrderVersion
            || current.Order.OrderStableSyncId != orderStableSyncId)
        {
            throw Invalid();
        }

        // Replays campaign history on top of the base ledger; this is where each campaign step is
        // checked against its protected command.
        var campaignLedger = await ComposeCampaignLedgerAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId,
            signedBase,
            ledger,
            entries,
            discounts,
            current.Order,
            cancellationToken,
            ownPayments,
            ownPaymentFold).ConfigureAwait(false);
        // Manual-discount evidence is rebuilt independently from discount overlays and repricings.
        // Its amount must equal the ledger's manual amount, which was derived as the order
        // discount minus active campaign discounts, so the two derivations cross-check each other.
        if (includeManualDiscountEvidence)
        {
            campaignLedger = campaignLedger with
            {
                ManualDiscount = ComposeManualDiscount(ledger, discounts, entries, current.Order.Version),
            };
            if ((campaignLedger.ManualDiscount?.Amount ?? 0m) != campaignLedger.ManualDiscountAmount)
            {
                throw Invalid();
            }
        }

        return new HybridEdgePosOrderCampaignCurrentStateV2(current.Order, campaignLedger);
    }

    /// <summary>
    /// Walks the campaign snapshot entries newer than the signed base in local order, mutating a
    /// working copy of the ledger entries. It then derives the manual discount as the order's
    /// discount minus the active campaign total and returns a snapshot at the current version.
    /// </summary>
    private async Task<PosOrderCampaignLedgerSnapshot> ComposeCampaignLedgerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        HybridEdgeCurrentOrderStateV1? signedBase,
        PosOrderCampaignLedgerSnapshot signedLedger,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discounts,
        PosOpenOrderSnapshot currentOrder,
        CancellationToken cancellationToken,
        IReadOnlyList<HybridEdgeOwnLocalCurrentPaymentTransitionV1> ownPayments,
        OwnPaymentFoldProbe? applyRecorder = null)
    {
        // The list is a mutable copy; the signed ledger's immutable array is never modified, and
        // its entries are validated before anything is replayed on them.
        var ledgerEntries = signedLedger.Campaigns.ToList();
        RequireCampaignLedgerEntries(ledgerEntries);

        // Entries at or below the base version are already inside the signed ledger and are
        // skipped. Ordering by LocalSequence, then ordinal OperationId, makes the replay
        // deterministic even when sequences tie.
        var targetEntries = aggregateEntries
            .Where(entry => IsCampaignSnapshotEntry(entry)
                && entry.ResultingAggregateVersion > (signedBase?.Order.Version ?? 0L))
            .OrderBy(entry => entry.LocalSequence)
            .ThenBy(entry => entry.OperationId, StringComparer.Ordinal)
            .ToArray();

        foreach (var entry in targetEntries)
        {
            // Checked per entry because each iteration does a store read and two full
            // compositions.
            cancellationToken.ThrowIfCancellationRequested();
            // The exact 62.37 reader authenticates the aggregate, payloadKind,
            // commandType, commandVersion and result bytes of these exact entries.
            var protectedCommand = await _overlayStore
                .ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                    connection,
                    transaction,
                    entry,
                    cancellationToken).ConfigureAwait(false);
            // Previous and resulting states are composed from scratch for each entry, so cost
            // grows with the number of campaign entries times the overlay size.
            var previous = ComposeAtVersion(
                signedBase,
                aggregateEntries,
                discounts,
                businessId,
                nodeId,
                orderStableSyncId,
                entry.PreviousAggregateVersion,
                ownPayments);
            var resulting = ComposeAtVersion(
                signedBase,
                aggregateEntries,
                discounts,
                businessId,
                nodeId,
                orderStableSyncId,
                entry.ResultingAggregateVersion,
                ownPayments);
            // Each entry must be exactly one step, such as previous 4 and resulting 5, and both
            // compositions must actually land on those versions. The checked addition throws
            // OverflowException instead of wrapping when the previous version is long.MaxValue.
            if (previous.Order.Version != entry.PreviousAggregateVersion
                || resulting.Order.Version != entry.ResultingAggregateVersion
                || entry.ResultingAggregateVersion != checked(entry.PreviousAggregateVersion + 1))
            {
                throw Invalid();
            }

            // Repricing entries rewrite campaign amounts through their recorded result instead of
            // through a discount delta, so they take a separate branch.
            if (HybridEdgePosOrderItemQuantityCampaignEvidenceV2.IsRepricingCommandType(entry.CommandType))
            {
                var repricing = HybridEdgePosOrderItemQuantityCampaignEvidenceV2.ReadResult(entry);
                // A repricing without recorded campaign evidence is accepted only if it left the
                // order discount unchanged and no campaign is active; the ledger is then carried
                // forward untouched.
                if (repricing is null)
                {
                    if (previous.Order.DiscountAmount != resulting.Order.DiscountAmount
                        || ledgerEntries.Any(candidate => !candidate.IsReversed))
                    {
                        throw Invalid();
                    }

                    continue;
                }

                // A repricing accepted register-local is protected by
                // order−dispatch.  Its append and its exact prior are therefore
                // bound not only by the entry's own content hash but by that very
                // protected command and by the state it extends, so a repricing whose
                // schema-valid exact payload no longer sits on this predecessor (foreign
                // IDs, foreign payload or result hash, stale base ledger, a signed tender
                // claim) can never be folded as if it were the authority order's record.
                if (!string.Equals(protectedCommand.CommandType, entry.CommandType, StringComparison.Ordinal)
                    || protectedCommand.ExpectedAggregateVersion != entry.PreviousAggregateVersion
                    || !string.Equals(protectedCommand.AggregateId, orderStableSyncId, StringComparison.Ordinal)
                    || protectedCommand.BusinessId != businessId
                    || !string.Equals(protectedCommand.NodeId, nodeId, StringComparison.Ordinal)
                    || protectedCommand.BundlePins.Length != (entry.CommandType == "order.item-added" ? 4 : 5)
                    || protectedCommand.ComputeCanonicalSha256() != entry.CommandSha256
                    || repricing.PreviousLedger.Version != previous.Order.Version
                    || repricing.PreviousLedger.TenderPaidTotal != previous.Order.AmountPaid
                    || repricing.PreviousLedger.Campaigns
                        .Where(candidate => !candidate.IsReversed)
                        .Sum(candidate => candidate.DiscountAmount)
                        + repricing.PreviousLedger.ManualDiscountAmount != previous.Order.DiscountAmount)
                {
                    // Also fails when the previous ledger's arithmetic does not match the composed
                    // previous order. For example, active campaigns totalling 3.00 plus a manual
                    // 1.00 must equal a previous order discount of 4.00, and its tender total must
                    // equal the previous AmountPaid. The pin count expected is 4 for item-added
                    // and 5 for other repricings.
                    throw Invalid();
                }

                // The evidence helper produces the replacement entry list; the whole list is
                // revalidated after the loop.
                ledgerEntries = HybridEdgePosOrderItemQuantityCampaignEvidenceV2
                    .ApplyResult(repricing, ledgerEntries)
                    .ToList();
                continue;
            }

            // Apply and reversal steps carry their campaign identity only in the protected
            // command's payload, so it is parsed and bound to the entry before any ledger change.
            var wire = ParseWireCommand(protectedCommand);
            RequireCampaignEntryBinding(entry, protectedCommand, wire, businessId, nodeId, orderStableSyncId);

            // The campaign amount is never read from the payload; it is the rounded change in
            // order discount across this single step. For example, 2.50 before and 4.00 after
            // records 1.50.
            var campaignDelta = Round(resulting.Order.DiscountAmount - previous.Order.DiscountAmount);
            if (string.Equals(protectedCommand.CommandType, "order.campaign-applied", StringComparison.Ordinal))
            {
                // An apply must raise the discount, must not stack on an already active entry for
                // the same campaign, and must not reuse any operation id already in the ledger,
                // reversed entries included.
                if (campaignDelta <= 0
                    || ledgerEntries.Any(candidate => !candidate.IsReversed
                        && string.Equals(
                            candidate.CampaignStableSyncId,
                            wire.CampaignStableSyncId,
                            StringComparison.Ordinal))
                    || ledgerEntries.Any(candidate => string.Equals(
                        candidate.SourceOperationId,
                        protectedCommand.OperationId,
                        StringComparison.Ordinal)))
                {
                    throw Invalid();
                }

                ledgerEntries.Add(new PosOrderCampaignLedgerEntry(
                    wire.CampaignStableSyncId,
                    protectedCommand.OperationId,
                    campaignDelta,
                    false));
                // Saves the order total before the apply together with the recorded delta, so
                // HasCloudRoundedAmount can recompute a percentage campaign's cents later.
                if (applyRecorder is not null)
                {
                    applyRecorder.CampaignApplies[protectedCommand.OperationId] = (
                        previous.Order.TotalAmount,
                        campaignDelta);
                }

                continue;
            }

            // A reversal must name the apply it undoes; without that source id nothing can be
            // matched.
            var sourceOperationId = wire.CampaignSourceOperationId
                ?? throw Invalid();
            // Take(2) is enough to tell zero, one and several active matches apart without
            // scanning further.
            var matches = ledgerEntries
                .Select((candidate, index) => (candidate, index))
                .Where(value => !value.candidate.IsReversed
                    && string.Equals(
                        value.candidate.CampaignStableSyncId,
                        wire.CampaignStableSyncId,
                        StringComparison.Ordinal)
                    && string.Equals(
                        value.candidate.SourceOperationId,
                        sourceOperationId,
                        StringComparison.Ordinal))
                .Take(2)
                .ToArray();
            // Exactly one active match is required, and the discount must drop by exactly its
            // amount. For example, an entry of 1.50 and a discount moving from 4.00 to 2.50 gives
            // a delta of -1.50, which is accepted.
            if (matches.Length != 1
                || campaignDelta >= 0
                || Round(-campaignDelta) != matches[0].candidate.DiscountAmount)
            {
                throw Invalid();
            }

            // The entry is marked reversed in place rather than removed, so its source operation
            // id still blocks reuse by a later apply.
            ledgerEntries[matches[0].index] = matches[0].candidate with { IsReversed = true };
        }

        // Re-runs the uniqueness and format rules on the replayed list, covering entries added or
        // replaced by repricing.
        RequireCampaignLedgerEntries(ledgerEntries);
        var campaignDiscount = Round(ledgerEntries.Where(entry => !entry.IsReversed).Sum(entry => entry.DiscountAmount));
        // For example, an order discount of 5.00 with active campaigns totalling 3.50 yields a
        // manual discount of 1.50.
        var manualDiscount = Round(currentOrder.DiscountAmount - campaignDiscount);
        // A negative manual share means campaigns claim more than the whole order discount. The
        // re-summed check catches any rounding drift between the two parts.
        if (manualDiscount < 0
            || currentOrder.AmountPaid < 0m
            || Round(manualDiscount + campaignDiscount) != Round(currentOrder.DiscountAmount))
        {
            throw Invalid();
        }

        // The tender total comes from the composed current order, not from the signed ledger, so
        // payments folded since the floor are reflected.
        return new PosOrderCampaignLedgerSnapshot(
            orderStableSyncId,
            currentOrder.Version,
            manualDiscount,
            currentOrder.AmountPaid,
            ImmutableArray.ToImmutableArray(ledgerEntries));
    }

    /// <summary>
    /// Tracks at most one active manual discount from the signed ledger's version up to the target.
    /// It interleaves discount overlay segments with repricing aggregates by resulting version and
    /// checks every transition against the recorded amounts.
    /// </summary>
    private static PosOrderQuantityManualDiscount? ComposeManualDiscount(
        PosOrderCampaignLedgerSnapshot signedLedger,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discounts,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregates,
        long targetVersion)
    {
        var current = signedLedger.ManualDiscount;
        // Both sources are limited to the window above the signed ledger version and at or below
        // the target, then merged into one sequence ordered by version.
        var segments = discounts.Where(entry => entry.Payload.ResultingOrderVersion > signedLedger.Version
                && entry.Payload.ResultingOrderVersion <= targetVersion)
            .Select(entry => (entry.Payload.ResultingOrderVersion, Discount: entry, Repricing: (HybridEdgeAggregateOverlayEntryV2?)null))
            .Concat(aggregates.Where(entry => HybridEdgePosOrderItemQuantityCampaignEvidenceV2.IsRepricingCommandType(entry.CommandType)
                    && entry.ResultingAggregateVersion > signedLedger.Version
                    && entry.ResultingAggregateVersion <= targetVersion)
                .Select(entry => (ResultingOrderVersion: entry.ResultingAggregateVersion, Discount: (HybridEdgePosOrderDiscountStoredOverlayV2?)null, Repricing: (HybridEdgeAggregateOverlayEntryV2?)entry)))
            .OrderBy(entry => entry.ResultingOrderVersion);

        // Each segment carries either a discount entry or a repricing entry, never both, as built
        // above.
        foreach (var (_, entry, repricing) in segments)
        {
            if (entry is not null)
            {
                foreach (var expected in entry.Payload.Ledger)
                {
                    // An apply is refused while another manual discount is still active; an
                    // override must first clear it within the same or an earlier segment.
                    if (expected.Action == "apply")
                    {
                        if (current is not null)
                        {
                            throw Invalid();
                        }

                        current = new PosOrderQuantityManualDiscount(
                            expected.DiscountSourceOperationId,
                            expected.Amount,
                            expected.DiscountType,
                            expected.PercentValue);
                        if (!current.IsValid)
                        {
                            throw Invalid();
                        }

                        continue;
                    }

                    // Override and reverse must name the active discount by source id and amount;
                    // both leave no discount active, so an override is expected to be followed by
                    // an apply to set the new one.
                    if (expected.Action is "override" or "reverse")
                    {
                        if (current is null
                            || current.SourceOperationId != expected.DiscountSourceOperationId
                            || current.Amount != expected.Amount)
                        {
                            throw Invalid();
                        }

                        current = null;
                        continue;
                    }

                    // Any action other than apply, override or reverse rejects the whole
                    // resolution.
                    throw Invalid();
                }

                // After a segment's actions, the tracked amount, or zero when none is active, must
                // equal the amount recorded in that payload.
                if ((current?.Amount ?? 0m) != entry.Payload.ManualDiscountAmount)
                {
                    throw Invalid();
                }

                continue;
            }

            // A repricing with campaign evidence may rescale the manual discount; one without
            // evidence leaves the tracked discount as it is.
            var campaignRepricing = HybridEdgePosOrderItemQuantityCampaignEvidenceV2.ReadResult(repricing!);
            if (campaignRepricing is not null)
            {
                // Record equality: the repricing must have started from exactly the tracked
                // discount, including the null case.
                if (campaignRepricing.PreviousLedger.ManualDiscount != current)
                {
                    throw Invalid();
                }

                // Only the amount is rescaled; the source id, type and percent are kept. A missing
                // amount is tolerated only when no manual discount is active.
                current = current is null
                    ? null
                    : current with { Amount = campaignRepricing.ManualDiscountAmount ?? throw Invalid() };
            }
        }

        return current;
    }

    /// <summary>
    /// Produces the order state at any version from the same overlay sets by dropping everything
    /// past the target before handing off to the shared composer with fixed options.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ComposeAtVersion(
        HybridEdgeCurrentOrderStateV1? signedBase,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discounts,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long targetVersion,
        IReadOnlyList<HybridEdgeOwnLocalCurrentPaymentTransitionV1> ownPayments)
    {
        // A target below the signed base would ask for history the base has already folded, so it
        // is refused.
        if (targetVersion < (signedBase?.Order.Version ?? 0))
        {
            throw Invalid();
        }

        var entries = aggregateEntries
            .Where(entry => entry.ResultingAggregateVersion <= targetVersion)
            .ToArray();
        var discountEntries = discounts
            .Where(entry => entry.Payload.ResultingOrderVersion <= targetVersion)
            .ToArray();
        var ownPaymentRows = ownPayments
            .Where(row => row.ResultingVersion <= targetVersion)
            .ToArray();
        return HybridEdgeCurrentOrderComposerV1.Compose(
            signedBase,
            entries,
            discountEntries,
            businessId,
            nodeId,
            orderStableSyncId,
            targetVersion,
            true,
            null,
            ownPaymentRows,
            true);
    }

    /// <summary>
    /// Checks that the floor snapshot and the signed ledger describe the same order at the same
    /// version, within the caller's expected version, and that their money agrees. It then wraps
    /// the floor as the composition base.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 CreateSignedBase(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedOrderVersion,
        PosOpenOrderSnapshot verifiedFloor,
        PosOrderCampaignLedgerSnapshot signedLedger)
    {
        // For example, a floor at version 4 with an expected version of 6 passes, while a floor at
        // 7 with an expected version of 6 fails; the ledger version must equal the floor version
        // exactly.
        if (businessId <= 0
            || !IsBounded(nodeId, 128)
            || !IsCanonicalGuid(orderStableSyncId)
            || expectedOrderVersion <= 0
            || verifiedFloor.Version <= 0
            || verifiedFloor.Version > expectedOrderVersion
            || !string.Equals(
                verifiedFloor.OrderStableSyncId,
                orderStableSyncId,
                StringComparison.Ordinal)
            || !string.Equals(
                signedLedger.OrderStableSyncId,
                orderStableSyncId,
                StringComparison.Ordinal)
            || signedLedger.Version != verifiedFloor.Version
            || signedLedger.ManualDiscountAmount < 0
            || signedLedger.TenderPaidTotal < 0
            || signedLedger.Campaigns.IsDefault)
        {
            throw Invalid();
        }

        RequireCampaignLedgerEntries(signedLedger.Campaigns);
        var campaignDiscount = Round(signedLedger.Campaigns
            .Where(entry => !entry.IsReversed)
            .Sum(entry => entry.DiscountAmount));
        // The signed parts must rebuild the floor's figures: a manual 1.00 plus active campaigns
        // of 2.00 must equal a floor discount of 3.00, and tender paid must equal the floor's
        // AmountPaid after rounding to cents.
        if (Round(signedLedger.ManualDiscountAmount + campaignDiscount)
                != Round(verifiedFloor.DiscountAmount)
            || Round(signedLedger.TenderPaidTotal) != Round(verifiedFloor.AmountPaid))
        {
            throw Invalid();
        }

        return new HybridEdgeCurrentOrderStateV1(verifiedFloor, null!, false, false, false, false);
    }

    /// <summary>
    /// Selects entries that can change campaign state: snapshot payloads for campaign apply and
    /// reversal, quantity updates, and item additions only when they carry repricing evidence.
    /// </summary>
    private static bool IsCampaignSnapshotEntry(HybridEdgeAggregateOverlayEntryV2 entry)
        => entry.PayloadKind == "pos-open-order-snapshot-v1"
           && (entry.CommandType is "order.campaign-applied" or "order.campaign-reversed"
               or "order.item-quantity-updated"
               || (entry.CommandType == "order.item-added"
                   && HybridEdgePosOrderItemQuantityCampaignEvidenceV2.ReadResult(entry) is not null));

    /// <summary>
    /// Copies the canonical payload out of the protected command and parses it as a campaign
    /// command of the same type; the copy is zeroed in the finally block even when parsing fails.
    /// </summary>
    private static HybridEdgePosOrderCampaignCommandV1 ParseWireCommand(
        HybridEdgeTypedPosCommandV2 command)
    {
        // Starting from an empty array keeps the finally block harmless if obtaining the payload
        // throws before assignment.
        var buffer = Array.Empty<byte>();
        try
        {
            buffer = command.GetCanonicalPayloadJsonUtf8();
            using var document = JsonDocument.Parse(buffer);
            if (!HybridEdgePosOrderCampaignCommandV1.TryParse(
                    command.CommandType,
                    document.RootElement,
                    out var parsed)
                || parsed is null)
            {
                throw Invalid();
            }

            return parsed;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>
    /// Binds an overlay entry, its protected command and the parsed wire command to each other.
    /// They must agree on scope, on the version the step started from, on the command type and on
    /// the snapshot hash, so that no entry can be replayed under a foreign order.
    /// </summary>
    private static void RequireCampaignEntryBinding(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeTypedPosCommandV2 protectedCommand,
        HybridEdgePosOrderCampaignCommandV1 wire,
        int businessId,
        string nodeId,
        string orderStableSyncId)
    {
        HybridEdgePosOrderCampaignKernelEvidenceEvaluatorV2
            .RequireRegisteredCommand(protectedCommand);
        // Parsing the stored snapshot lets its hash be compared with the entry's recorded result
        // hash below.
        var parsedSnapshot = HybridEdgeLocalOperationalOrderReadService
            .ParseExactOrderSnapshotEntry(entry);
        if (entry.BusinessId != businessId
            || !string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal)
            || !string.Equals(entry.AggregateType, "order", StringComparison.Ordinal)
            || !string.Equals(entry.AggregateId, orderStableSyncId, StringComparison.Ordinal)
            || !string.Equals(protectedCommand.AggregateId, orderStableSyncId, StringComparison.Ordinal)
            || protectedCommand.ExpectedAggregateVersion != entry.PreviousAggregateVersion
            || wire.ExpectedOrderVersion != entry.PreviousAggregateVersion
            || !string.Equals(wire.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal)
            || !string.Equals(parsedSnapshot.SnapshotHash, entry.ResultSha256, StringComparison.Ordinal)
            || !string.Equals(wire.CommandType, entry.CommandType, StringComparison.Ordinal))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Ledger invariants: every source operation id is unique across the whole ledger, reversed
    /// entries included; at most one unreversed entry exists per campaign; and every amount is
    /// positive. For example, a reversed and an active entry for the same campaign pass, but two
    /// active ones fail.
    /// </summary>
    private static void RequireCampaignLedgerEntries(
        IEnumerable<PosOrderCampaignLedgerEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var activeSources = new HashSet<string>(StringComparer.Ordinal);
        var sourceIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            if (entry is null
                || !IsCanonicalGuid(entry.CampaignStableSyncId)
                || !IsDurableIdentity(entry.SourceOperationId)
                || entry.DiscountAmount <= 0
                || !sourceIds.Add(entry.SourceOperationId)
                || (!entry.IsReversed && !activeSources.Add(entry.CampaignStableSyncId)))
            {
                throw Invalid();
            }
        }
    }

    /// <summary>
    /// Only the two campaign command types are accepted; quantity-style commands go through
    /// ResolveQuantityAsync instead.
    /// </summary>
    private static void RequireCampaignCommand(HybridEdgePosOrderCampaignCommandV1 command)
    {
        ArgumentNullException.ThrowIfNull(command);
        if ((command.CommandType != "order.campaign-applied"
                && command.CommandType != "order.campaign-reversed")
            || !IsCanonicalGuid(command.CampaignStableSyncId))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Accepts only the lowercase hyphenated "D" form of a non-empty GUID, because the value must
    /// match its own re-formatting exactly; an uppercase or braced GUID is refused.
    /// </summary>
    private static bool IsCanonicalGuid(string? value)
    {
        return Guid.TryParseExact(value, "D", out var parsed)
            && parsed != Guid.Empty
            && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);
    }

    /// <summary>
    /// Non-empty, within the maximum length, with no leading or trailing whitespace and no control
    /// characters.
    /// </summary>
    private static bool IsBounded(string? value, int maximum)
    {
        return value is { Length: > 0 }
            && value.Length <= maximum
            && value == value.Trim()
            && !value.Any(char.IsControl);
    }

    /// <summary>
    /// One to 256 characters drawn only from ASCII letters, digits and the listed punctuation.
    /// </summary>
    private static bool IsDurableIdentity(string? value)
    {
        return value is { Length: > 0 and <= 256 }
            && value == value.Trim()
            && value.All(character => char.IsAsciiLetterOrDigit(character)
                || character is '-' or '.' or ':' or '_' or '~');
    }

    /// <summary>
    /// Rounds to cents with midpoints away from zero: 1.005 becomes 1.01 and -1.005 becomes -1.01.
    /// </summary>
    private static decimal Round(decimal value)
    {
        return decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Every refusal shares one message, so callers distinguish causes only through the optional
    /// inner exception or through the pairing reason derived from it.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null)
    {
        return new InvalidDataException(
            "The protected current campaign-order authority is invalid.",
            inner);
    }

    /// <summary>
    /// Quantity entry point: takes the cloud discount ledger payload, which may list many orders,
    /// instead of a campaign ledger snapshot, and optionally a catalog used to accept locally
    /// rooted campaign history.
    /// </summary>
    internal async Task<HybridEdgePosOrderCampaignCurrentStateV2> ResolveQuantityAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedOrderVersion,
        PosOpenOrderSnapshot? verifiedFloor,
        PosDiscountLedgerPayloadV1 signedLedger,
        CancellationToken cancellationToken,
        PosCatalogSnapshot? campaignLocalRootCatalog = null)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
        var result = await ResolveQuantityAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId,
            expectedOrderVersion,
            verifiedFloor,
            signedLedger,
            cancellationToken,
            campaignLocalRootCatalog).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Deliberately not async, so argument failures throw directly at the call instead of inside
    /// the returned task. A default Orders array is refused before any attempt runs.
    /// </summary>
    internal Task<HybridEdgePosOrderCampaignCurrentStateV2> ResolveQuantityAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedOrderVersion,
        PosOpenOrderSnapshot? verifiedFloor,
        PosDiscountLedgerPayloadV1 signedLedger,
        CancellationToken cancellationToken,
        PosCatalogSnapshot? campaignLocalRootCatalog = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(signedLedger);
        if (!ReferenceEquals(transaction.Connection, connection)
            || connection.State != System.Data.ConnectionState.Open
            || businessId <= 0
            || !IsBounded(nodeId, 128)
            || !IsCanonicalGuid(orderStableSyncId)
            || expectedOrderVersion <= 0
            || expectedOrderVersion == long.MaxValue)
        {
            throw Invalid();
        }

        if (signedLedger.Orders.IsDefault)
        {
            throw Invalid();
        }

        return ResolveQuantityWithAttemptsAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId,
            expectedOrderVersion,
            verifiedFloor,
            signedLedger,
            cancellationToken,
            campaignLocalRootCatalog);
    }

    /// <summary>
    /// Tries the signed-floor resolution, then the local genesis resolution, then
    /// ResolveAsReleased2611_34Async, and returns the first accepted one tagged with its path. If
    /// all fail, it throws a refusal carrying the combined reasons.
    /// </summary>
    private async Task<HybridEdgePosOrderCampaignCurrentStateV2> ResolveQuantityWithAttemptsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedOrderVersion,
        PosOpenOrderSnapshot? verifiedFloor,
        PosDiscountLedgerPayloadV1 signedLedger,
        CancellationToken cancellationToken,
        PosCatalogSnapshot? campaignLocalRootCatalog)
    {
        // Finds this order in the cloud ledger; Take(2) is enough to tell absent, single and
        // duplicated apart.
        var matches = signedLedger.Orders.Where(order => string.Equals(
                order.OrderStableSyncId,
                orderStableSyncId,
                StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // The pairing gets the version text for a single match, null when absent, or the literal
        // "duplicate" when several match.
        var ledgerVersion = matches.Length == 1
            ? matches[0].Version.ToString(CultureInfo.InvariantCulture)
            : matches.Length == 0 ? null : "duplicate";
        var floorVersion = verifiedFloor?.Version.ToString(CultureInfo.InvariantCulture);
        string? localReason = null;
        // One probe serves every attempt. Pairing reads probe.OwnPayments when it is called, not
        // when it is declared, so the count reported is whatever the probe holds at return time.
        var probe = new OwnPaymentFoldProbe();
        HybridEdgeCampaignEvidencePairingV1 Pairing(string path, string? outcome) =>
            new(orderStableSyncId, expectedOrderVersion, floorVersion, ledgerVersion,
                probe.OwnPayments, path, outcome);

        // The signed attempt needs a floor; without one, resolution starts at the genesis attempt.
        if (verifiedFloor is not null)
        {
            try
            {
                var localSigned = await ResolveSignedCoreAsync(
                        connection,
                        transaction,
                        businessId,
                        nodeId,
                        orderStableSyncId,
                        expectedOrderVersion,
                        verifiedFloor,
                        HybridEdgePosOrderItemQuantityCampaignEvidenceV2
                            .MapSignedLedger(signedLedger, verifiedFloor),
                        cancellationToken,
                        true,
                        probe)
                    .ConfigureAwait(false);
                // A signed result is refused only when own payment rows were folded into an order
                // that also has campaign history.
                if (!IsGatedOff(localSigned, probe))
                {
                    return localSigned with { Pairing = Pairing("signed", "accepted") };
                }
                localReason = "gated:campaign";
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Cancellation is not caught, so a cancelled request never falls through to the
                // later attempts.
                localReason = HybridEdgeCampaignEvidencePairingV1.ReasonOf(exception);
            }
        }

        // The signed attempt's payment count is set aside and the probe cleared, so the genesis
        // attempt's CampaignApplies reflects only its own replay.
        int localPayments = probe.OwnPayments;
        probe.OwnPayments = 0;
        probe.CampaignApplies.Clear();
        Exception? localCampaignFailure = null;
        string? localCampaignReason = null;
        try
        {
            HybridEdgePosOrderCampaignCurrentStateV2 local =
                await ResolveCoreAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    expectedOrderVersion,
                    signedBase: null,
                    signedLedger: null,
                    cancellationToken,
                    includeManualDiscountEvidence: true,
                    ownPaymentFold: probe).ConfigureAwait(false);
            // Genesis history without any campaign needs no cloud cross-check.
            if (!local.Order.HasCampaignHistory)
            {
                return local with { Pairing = Pairing("genesis", "accepted") };
            }

            // Campaign history on the genesis path is accepted only when every campaign amount
            // matches cloud rounding, neither marker nor acknowledged-without-effect operation
            // exists for the order, and the cloud floor and ledger copies agree with local
            // composition. The database is queried only after the cheap catalog check passes.
            if (campaignLocalRootCatalog is not null
                && IsCloudMatchedCampaignRoot(local, probe, campaignLocalRootCatalog)
                && !await CloudAnsweredWithoutEffectAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    expectedOrderVersion,
                    cancellationToken).ConfigureAwait(false)
                && await CloudCopiesAgreeWithLocalRootAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    expectedOrderVersion,
                    local,
                    verifiedFloor,
                    matches,
                    cancellationToken).ConfigureAwait(false))
            {
                return local with { Pairing = Pairing("genesis-campaign", "accepted") };
            }
            // Same reason text as the gated signed attempt, so both read alike in the combined
            // reason.
            localCampaignReason = "gated:campaign";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            localCampaignReason = HybridEdgeCampaignEvidencePairingV1.ReasonOf(exception);
            localCampaignFailure = exception;
        }

        // The pairing reports the larger of the two attempts' payment counts.
        probe.OwnPayments = Math.Max(localPayments, probe.OwnPayments);

        // Only InvalidDataException from the last attempt becomes a refusal; any other exception
        // propagates unchanged.
        try
        {
            var released = await ResolveAsReleased2611_34Async(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    expectedOrderVersion,
                    verifiedFloor,
                    signedLedger,
                    cancellationToken)
                .ConfigureAwait(false);
            return released with { Pairing = Pairing("released", "accepted") };
        }
        catch (InvalidDataException exception)
        {
            // For example, a signed reason of "gated:campaign" with a genesis reason R gives
            // "gated:campaign/R"; with no signed attempt the genesis reason stands alone. The
            // genesis failure is preferred as the inner exception.
            var reason = localReason is null
                ? localCampaignReason
                : localReason + "/" + localCampaignReason;
            throw HybridEdgeCampaignEvidenceRefusal.Create(
                Pairing("none", reason),
                localCampaignFailure ?? exception);
        }
    }

    /// <summary>
    /// Both conditions are required; own payments on an order without campaign history are not
    /// gated.
    /// </summary>
    private static bool IsGatedOff(
        HybridEdgePosOrderCampaignCurrentStateV2 state,
        OwnPaymentFoldProbe probe)
        => probe.OwnPayments > 0 && state.Order.HasCampaignHistory;

    /// <summary>
    /// Requires an order with no payments of any kind and a ledger in which each campaign appears
    /// once, reversed entries included, so a campaign re-applied after its reversal fails here.
    /// Every entry must also match the catalog's rounding.
    /// </summary>
    private static bool IsCloudMatchedCampaignRoot(
        HybridEdgePosOrderCampaignCurrentStateV2 state,
        OwnPaymentFoldProbe probe,
        PosCatalogSnapshot catalog)
    {
        return probe.OwnPayments == 0
            && !state.Order.HasPaymentHistory
            && state.Order.AmountPaid == 0m
            && !state.Ledger.Campaigns.IsDefault
            && !catalog.Campaigns.IsDefault
            && state.Ledger.Campaigns.Select(entry => entry.CampaignStableSyncId)
                .Distinct(StringComparer.Ordinal)
                .Count() == state.Ledger.Campaigns.Length
            && state.Ledger.Campaigns.All(entry => HasCloudRoundedAmount(entry, catalog, probe));
    }

    /// <summary>
    /// Checks that one ledger entry's amount is what the catalog campaign yields. A fixed amount
    /// passes as configured; a percentage is recomputed from the subtotal recorded at apply time.
    /// </summary>
    private static bool HasCloudRoundedAmount(
        PosOrderCampaignLedgerEntry entry,
        PosCatalogSnapshot catalog,
        OwnPaymentFoldProbe probe)
    {
        var matches = catalog.Campaigns.Where(campaign => string.Equals(
                campaign.StableSyncId,
                entry.CampaignStableSyncId,
                StringComparison.Ordinal))
            .Take(2).ToArray();
        if (matches.Length != 1)
        {
            return false;
        }

        var campaign = matches[0];
        if (campaign.Kind == "FixedAmount")
        {
            return true; // both sides round the configured cent exactly
        }
        // A percentage outside (0, 100], an apply not recorded on the probe, or a non-positive
        // subtotal fails the match.
        if (campaign.Kind != "Percentage"
            || campaign.DiscountValue is <= 0m or > 100m
            || !probe.CampaignApplies.TryGetValue(entry.SourceOperationId, out var applied)
            || applied.Subtotal <= 0m)
        {
            return false;
        }

        try
        {
            // Both roundings must agree, which refuses exact half-cent midpoints. For example, a
            // subtotal of 3.05 at 50% gives 1.525, rounding to 1.53 away from zero but 1.52 to
            // even, so it fails. A subtotal of 10.00 at 15% gives 1.50 both ways.
            var product = applied.Subtotal * campaign.DiscountValue / 100m;
            var rounded = decimal.Round(product, 2, MidpointRounding.AwayFromZero);
            return rounded == applied.Discount
                && decimal.Round(product, 2, MidpointRounding.ToEven) == rounded;
        }
        catch (OverflowException)
        {
            // The decimal product can overflow for extreme inputs; that counts as no match rather
            // than an error.
            return false;
        }
    }

    /// <summary>
    /// Compares the cloud's floor snapshot and its single ledger copy with states composed locally
    /// at those same versions. It returns false rather than throwing on any mismatch or failed
    /// composition.
    /// </summary>
    private async Task<bool> CloudCopiesAgreeWithLocalRootAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedOrderVersion,
        HybridEdgePosOrderCampaignCurrentStateV2 local,
        PosOpenOrderSnapshot? verifiedFloor,
        IReadOnlyList<PosDiscountLedgerOrderV1> ledgerOrders,
        CancellationToken cancellationToken)
    {
        // A duplicated ledger copy cannot be matched to one local state.
        if (ledgerOrders.Count > 1)
        {
            return false;
        }

        // Cache of composed states by version, seeded with the already resolved target so it is
        // not composed again.
        var composed = new Dictionary<long, HybridEdgePosOrderCampaignCurrentStateV2?>
        {
            [expectedOrderVersion] = local,
        };
        // Composes on the genesis path at the requested version. Out-of-range versions give null,
        // and failed compositions are cached as null so each version is tried only once.
        async Task<HybridEdgePosOrderCampaignCurrentStateV2?> StateAsync(long version)
        {
            if (version <= 0
                || version > expectedOrderVersion)
            {
                return null;
            }

            if (composed.TryGetValue(version, out var cached))
            {
                return cached;
            }

            HybridEdgePosOrderCampaignCurrentStateV2? result;
            try
            {
                result = await ResolveCoreAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    version,
                    null,
                    null,
                    cancellationToken,
                    true).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                result = null;
            }

            composed[version] = result;
            return result;
        }

        // The floor must name this order, and its six money fields must equal the locally composed
        // order at the floor's version.
        if (verifiedFloor is not null)
        {
            if (!string.Equals(
                    verifiedFloor.OrderStableSyncId,
                    orderStableSyncId,
                    StringComparison.Ordinal))
            {
                return false;
            }

            var floorState = await StateAsync(verifiedFloor.Version).ConfigureAwait(false);
            if (floorState is null || !SameMoney(verifiedFloor, floorState.Order))
            {
                return false;
            }
        }

        // A ledger copy for the order must match the local ledger at the copy's version; with no
        // copy this check is skipped.
        if (ledgerOrders.Count == 1)
        {
            var copy = ledgerOrders[0];
            var copyState = await StateAsync(copy.Version).ConfigureAwait(false);
            if (copyState is null || !SameLedger(copy, copyState.Ledger))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns true when either the cloud-rebuild or the reconciled-aggregate metadata key exists
    /// for this order. Otherwise it collects the distinct ids of acknowledged overlay and discount
    /// operations up to the expected version and asks the overlay store whether any was
    /// acknowledged without a canonical effect.
    /// </summary>
    private async Task<bool> CloudAnsweredWithoutEffectAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedOrderVersion,
        CancellationToken cancellationToken)
    {
        await using (var marker = connection.CreateCommand())
        {
            // Bound to the caller's transaction so the marker read sees the same snapshot as the
            // compositions.
            marker.Transaction = transaction;
            marker.CommandText = @"
SELECT EXISTS (
    SELECT 1 FROM local_node_metadata WHERE key IN ($rebuild, $reconciled)
);";
            marker.Parameters.AddWithValue(
                "$rebuild",
                HybridEdgeCommandJournalV2Store.AggregateMarkerKey(
                    "hybrid_edge_cloud_rebuild_v1:",
                    businessId,
                    nodeId,
                    "order",
                    orderStableSyncId));
            marker.Parameters.AddWithValue(
                "$reconciled",
                HybridEdgeCommandJournalV2Store.AggregateMarkerKey(
                    "hybrid_edge_reconciled_aggregate_v1:",
                    businessId,
                    nodeId,
                    "order",
                    orderStableSyncId));
            // EXISTS yields 0 or 1, so any nonzero value means at least one marker key is present.
            if (Convert.ToInt64(
                    await marker.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                    CultureInfo.InvariantCulture) != 0)
            {
                return true;
            }
        }

        var entries = await _overlayStore
            .ReadExactCurrentItemMutationLocalOrderPrefixInTransactionAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                expectedOrderVersion,
                null,
                cancellationToken).ConfigureAwait(false)
            ?? Array.Empty<HybridEdgeAggregateOverlayEntryV2>();
        var discounts = await _discountStore
            .ReadExactReceiptPrintProjectionEntriesInTransactionAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                expectedOrderVersion,
                cancellationToken).ConfigureAwait(false)
            ?? Array.Empty<HybridEdgePosOrderDiscountStoredOverlayV2>();
        // Only entries whose transport state is "acked" qualify; an id appearing in both sources
        // is asked about once.
        var operationIds = entries.Where(entry => entry.TransportState == "acked")
            .Select(entry => entry.OperationId)
            .Concat(discounts.Where(entry => entry.TransportState == "acked")
                .Select(entry => entry.Payload.OperationId))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return await _overlayStore.HasAcknowledgedWithoutCanonicalEffectInTransactionAsync(
            connection,
            transaction,
            operationIds,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Exact decimal equality on six amounts without rounding; decimal equality ignores trailing
    /// zeros, so 1.5 equals 1.50.
    /// </summary>
    private static bool SameMoney(PosOpenOrderSnapshot cloud, PosOpenOrderSnapshot local)
        => cloud.TotalAmount == local.TotalAmount
           && cloud.DiscountAmount == local.DiscountAmount
           && cloud.TaxAmount == local.TaxAmount
           && cloud.FinalAmount == local.FinalAmount
           && cloud.AmountPaid == local.AmountPaid
           && cloud.AmountDue == local.AmountDue;

    /// <summary>
    /// With equal lengths, each local entry must find exactly one cloud entry for its campaign with
    /// the same source, amount and reversal flag. Manual amounts must also match exactly.
    /// </summary>
    private static bool SameLedger(PosDiscountLedgerOrderV1 cloud, PosOrderCampaignLedgerSnapshot local)
    {
        if (local.Campaigns.IsDefault || cloud.CampaignDiscounts.IsDefault
            || cloud.ManualDiscountAmount != local.ManualDiscountAmount
            || cloud.CampaignDiscounts.Length != local.Campaigns.Length)
        {
            return false;
        }

        foreach (var entry in local.Campaigns)
        {
            var matches = cloud.CampaignDiscounts.Where(candidate => string.Equals(
                    candidate.CampaignStableSyncId,
                    entry.CampaignStableSyncId,
                    StringComparison.Ordinal))
                .Take(2).ToArray();
            if (matches.Length != 1 || !string.Equals(
                    matches[0].SourceOperationId,
                    entry.SourceOperationId,
                    StringComparison.Ordinal)
                || matches[0].Amount != entry.DiscountAmount
                || matches[0].IsReversed != entry.IsReversed)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// With a floor, runs the plain signed resolution with manual-discount evidence and no probe,
    /// so own payment rows are not folded. Without a floor, the cloud ledger must not mention the
    /// order at all before the pure genesis resolution runs.
    /// </summary>
    private async Task<HybridEdgePosOrderCampaignCurrentStateV2> ResolveAsReleased2611_34Async(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedOrderVersion,
        PosOpenOrderSnapshot? verifiedFloor,
        PosDiscountLedgerPayloadV1 signedLedger,
        CancellationToken cancellationToken)
    {
        if (verifiedFloor is not null)
        {
            return await ResolveAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    expectedOrderVersion,
                    verifiedFloor,
                    HybridEdgePosOrderItemQuantityCampaignEvidenceV2
                        .MapSignedLedger(signedLedger, verifiedFloor),
                    cancellationToken,
                    includeManualDiscountEvidence: true)
                .ConfigureAwait(false);
        }

        if (signedLedger.Orders.IsDefault
            || signedLedger.Orders.Any(order => string.Equals(
                order.OrderStableSyncId,
                orderStableSyncId,
                StringComparison.Ordinal)))
        {
            throw Invalid();
        }

        return await ResolveCoreAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId,
            expectedOrderVersion,
            signedBase: null,
            signedLedger: null,
            cancellationToken,
            includeManualDiscountEvidence: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Self-transacting wrapper around the genesis-only resolution, with the same commit and
    /// rollback pattern as the other wrappers.
    /// </summary>
    internal async Task<HybridEdgePosOrderCampaignCurrentStateV2> ResolveLocalGenesisAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedOrderVersion,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
        var result = await ResolveLocalGenesisAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId,
            expectedOrderVersion,
            cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Validates arguments synchronously, then composes purely from local overlays with no probe
    /// and no manual-discount evidence.
    /// </summary>
    internal Task<HybridEdgePosOrderCampaignCurrentStateV2> ResolveLocalGenesisAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedOrderVersion,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        if (!ReferenceEquals(transaction.Connection, connection)
            || connection.State != System.Data.ConnectionState.Open
            || businessId <= 0
            || !IsBounded(nodeId, 128)
            || !IsCanonicalGuid(orderStableSyncId)
            || expectedOrderVersion <= 0
            || expectedOrderVersion == long.MaxValue)
        {
            throw Invalid();
        }

        return ResolveCoreAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId,
            expectedOrderVersion,
            signedBase: null,
            signedLedger: null,
            cancellationToken,
            false);
    }

    /// <summary>
    /// Composes version 1 from the entries at or below version 1 with no discounts and no payment
    /// rows, and accepts it only as a clean, locally created order. It returns an empty ledger at
    /// version 1 for the campaign replay to start from.
    /// </summary>
    private static PosOrderCampaignLedgerSnapshot RequireLocalGenesisLedger(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        int businessId,
        string nodeId,
        string orderStableSyncId)
    {
        var genesis = HybridEdgeCurrentOrderComposerV1.Compose(
            null,
            entries
                .Where(entry => entry.ResultingAggregateVersion <= 1)
                .ToArray(),
            Array.Empty<HybridEdgePosOrderDiscountStoredOverlayV2>(),
            businessId,
            nodeId,
            orderStableSyncId,
            1,
            true,
            null,
            null,
            false);
        // Any discount, campaign history, payment or change at creation means the order did not
        // start clean, and the genesis base is refused.
        if (!genesis.IsLocallyCreated
            || genesis.Order.Version != 1
            || genesis.Order.DiscountAmount != 0m
            || genesis.Order.HasCampaignHistory
            || genesis.Order.AmountPaid != 0m
            || genesis.Order.ChangeAmount != 0m)
        {
            throw Invalid();
        }

        return new PosOrderCampaignLedgerSnapshot(
            orderStableSyncId,
            1,
            0m,
            0m,
            ImmutableArray<PosOrderCampaignLedgerEntry>.Empty);
    }
}

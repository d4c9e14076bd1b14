/*
 * Builds the verified current refund state of one order inside a single SQLite transaction. It
 * combines three signed payloads (floor, payment reversal targets, payment policy) with local
 * overlay chain entries and local current-order facts. Each instance entry point validates the
 * payloads, then asks TryResolveLocalCurrentAsync for a state built from local facts. If that
 * yields nothing, it creates a starting state from the signed floor or a proven local
 * order.created root and folds overlay entries forward with FoldWithVerifiedLocalPaymentsAsync
 * until the expected order version is reached. The static read-only entry point folds only order
 * refunds over the signed floor. Most validation failures throw InvalidDataException through
 * Invalid, while the Try methods return null so the next path can decide.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transitions;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Keeps no per-call data in fields: every resolution runs against the connection and transaction
/// it opens or receives. The only mutable field is the lazily created payment source resolver.
/// </summary>
internal sealed class HybridEdgeCurrentOrderRefundStateResolverV2
{
    /// <summary>
    /// Opens connections for the two overloads that own their transaction, and backs the
    /// LocalCurrentOrderStore created for each local current read.
    /// </summary>
    private readonly LocalNodeDatabaseService _database;
    /// <summary>
    /// Supplies overlay chain entries, protected commands and stored refund bases. It is also
    /// handed to the payment source resolver and to the gift-card receipt read.
    /// </summary>
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
    /// <summary>
    /// Left null until LocalPaymentSourceResolver is first read, so an instance that never meets a
    /// payment entry does not build one.
    /// </summary>
    private HybridEdgePosLocalPaymentSourceEvidenceResolverV1? _localPaymentSourceResolver;
    /// <summary>
    /// Optional. When null, TryResolveLocalCurrentAsync returns null at once and a local-only order
    /// makes CreateInitialCurrentStateAsync throw, so only orders listed in the signed floor can
    /// resolve.
    /// </summary>
    private readonly HybridEdgeCurrentKitchenOrderStateResolver? _localKitchenOrderStateResolver;

    /// <summary>
    /// The kitchen resolver parameter defaults to null, which limits this instance to orders
    /// present in the signed floor.
    /// </summary>
    public HybridEdgeCurrentOrderRefundStateResolverV2(LocalNodeDatabaseService database, HybridEdgeAggregateOverlayStoreV2 overlayStore, HybridEdgeCurrentKitchenOrderStateResolver? kitchenOrderStateResolver = null)
    { _database = database; _overlayStore = overlayStore; _localKitchenOrderStateResolver = kitchenOrderStateResolver; }

    /// <summary>
    /// Builds the resolver on first access from the shared overlay store with a null second
    /// argument, then reuses it for every later payment lookup.
    /// </summary>
    private HybridEdgePosLocalPaymentSourceEvidenceResolverV1 LocalPaymentSourceResolver
        => _localPaymentSourceResolver ??= new(_overlayStore, null);

    /// <summary>
    /// Self-contained overload for a journal command. It opens its own connection and deferred
    /// transaction, delegates to the transaction-bound overload, and commits only when that
    /// overload returns a state.
    /// </summary>
    internal async Task<PosOrderRefundRuntimeCurrentState> ResolveAsync(HybridEdgeTypedPosCommandV2 command, HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations, CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // A deferred transaction takes no SQLite lock until its first statement; after that, the
        // reads made inside it see one consistent snapshot.
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            // The transaction is rolled back on any failure; CancellationToken.None lets rollback
            // run even after cancellation.
            var result = await ResolveAsync(connection, transaction, command, exactGenerations, cancellationToken).ConfigureAwait(false);
            // Reached only if resolution returned without throwing; the commit ends the
            // transaction before the state is handed back.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // The bare throw rethrows the original exception with its stack once rollback has run.
            throw;
        }
    }

    /// <summary>
    /// Overload for callers holding raw runtime artifacts instead of a journal command. Business,
    /// node, user scope, role version, order id and expected version all come in as parameters.
    /// </summary>
    internal async Task<PosOrderRefundRuntimeCurrentState> ResolveAsync(
        int businessId, string nodeId, string userScopeSha256, int roleVersion,
        string orderStableSyncId, long expectedOrderVersion, ImmutableArray<PosOrderRefundRuntimeArtifact> artifacts,
        CancellationToken cancellationToken)
    {
        // Each of the three bundle types must be found exactly once, so a missing floor, targets
        // or policy artifact throws before any parsing.
        var floorArtifact = RequireArtifact(artifacts, "pos-floor-v2");
        var targetsArtifact = RequireArtifact(artifacts, "pos-payment-reversal-targets-v2");
        var policyArtifact = RequireArtifact(artifacts, "pos-payment-policy-v1");
        // Every artifact must be pinned to the same business, node, user scope and role version
        // before its payload is parsed.
        RequirePin(floorArtifact, businessId, nodeId, userScopeSha256, roleVersion);
        RequirePin(targetsArtifact, businessId, nodeId, userScopeSha256, roleVersion);
        RequirePin(policyArtifact, businessId, nodeId, userScopeSha256, roleVersion);
        // Each validator receives the artifact's bytes without a copy, plus the business, user
        // scope and role version. The targets validator also gets the artifact's CapturedAtUtc.
        var floor = PosFloorPayloadV2Validator.ParseAndValidate(AsMemory(floorArtifact), businessId, userScopeSha256, roleVersion);
        var targets = PosPaymentReversalTargetsPayloadV2Validator.ParseAndValidate(AsMemory(targetsArtifact), businessId, userScopeSha256, roleVersion, targetsArtifact.CapturedAtUtc);
        var policy = PosPaymentPolicyPayloadV1Validator.ParseAndValidate(AsMemory(policyArtifact), businessId, userScopeSha256, roleVersion);

        // The connection is opened only after all three payloads have parsed, so a bad artifact
        // fails without touching the database.
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            // Local current facts take priority; the floor-plus-fold path runs only when they
            // produce nothing.
            var localCurrent = await TryResolveLocalCurrentAsync(connection, transaction, businessId, nodeId, orderStableSyncId, expectedOrderVersion, targets, floorArtifact.Pin.PayloadSha256, targetsArtifact.Pin.PayloadSha256, cancellationToken, closedOutOfFloor: !HasSignedFloorOrder(floor, orderStableSyncId)).ConfigureAwait(false);
            // A local result is committed and returned as is, skipping both the initial state and
            // the fold.
            if (localCurrent is not null)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return localCurrent;
            }
            // Yields either the signed floor snapshot of the order or, for an order missing from
            // the floor, the replayed order.created root at version 1.
            var initial = await CreateInitialCurrentStateAsync(
                connection, transaction, businessId, nodeId, orderStableSyncId, expectedOrderVersion, floor, targets,
                floorArtifact.Pin.PayloadSha256, targetsArtifact.Pin.PayloadSha256, cancellationToken).ConfigureAwait(false);
            // Applies local payment creations, payment refunds and order refunds from the starting
            // version up to expectedOrderVersion, and throws if the chain does not land there.
            var result = await FoldWithVerifiedLocalPaymentsAsync(
                connection, transaction, businessId, nodeId, orderStableSyncId, expectedOrderVersion, initial, targets,
                policy, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    // Same transaction snapshot as receipt-print/refund acceptance.
    internal async Task<PosOrderRefundRuntimeCurrentState> ResolveAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        CancellationToken cancellationToken)
    {
        // Null arguments raise ArgumentNullException here; structural mismatches further down
        // raise InvalidDataException instead.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        // The transaction must belong to this very connection and the connection must be open;
        // otherwise the reads could run outside the caller's snapshot.
        if (!ReferenceEquals(transaction.Connection, connection) || connection.State != System.Data.ConnectionState.Open)
            throw Invalid();
        // The three payloads come from the journal's exact generation set rather than from loose
        // artifacts. The pin hashes of these generations are what the resulting state is bound to.
        var floorGeneration = exactGenerations.Require("pos-floor-v2");
        var targetsGeneration = exactGenerations.Require("pos-payment-reversal-targets-v2");
        var policyGeneration = exactGenerations.Require("pos-payment-policy-v1");
        var floor = PosFloorPayloadV2Validator.ParseAndValidate(floorGeneration.CanonicalPayloadUtf8, command.BusinessId, command.UserScopeSha256, command.RoleVersion);
        var targets = PosPaymentReversalTargetsPayloadV2Validator.ParseAndValidate(
            targetsGeneration.CanonicalPayloadUtf8, command.BusinessId, command.UserScopeSha256, command.RoleVersion, targetsGeneration.IssuedAtUtc);
        var policy = PosPaymentPolicyPayloadV1Validator.ParseAndValidate(policyGeneration.CanonicalPayloadUtf8, command.BusinessId, command.UserScopeSha256, command.RoleVersion);
        // An exact stored refund base for this command wins, but must be bound to the same floor
        // and targets hashes.
        var exact = await _overlayStore.ReadExactRefundLocalCurrentBaseAsync(connection, transaction, command, cancellationToken).ConfigureAwait(false);
        if (exact is not null)
            return PosOrderRefundRuntimeAdapter.RequireLocalCurrentArtifactBinding(exact, floorGeneration.Pin.PayloadSha256, targetsGeneration.Pin.PayloadSha256);
        // ExpectedAggregateVersion is required; a command without one is invalid.
        var localCurrent = await TryResolveLocalCurrentAsync(connection, transaction, command.BusinessId, command.NodeId, command.AggregateId, command.ExpectedAggregateVersion ?? throw Invalid(), targets, floorGeneration.Pin.PayloadSha256, targetsGeneration.Pin.PayloadSha256, cancellationToken, closedOutOfFloor: !HasSignedFloorOrder(floor, command.AggregateId)).ConfigureAwait(false);
        if (localCurrent is not null)
            return localCurrent;
        // The repeated null check on ExpectedAggregateVersion only satisfies the nullable type. A
        // missing value has already thrown while the arguments of the local current call above
        // were evaluated.
        var initial = await CreateInitialCurrentStateAsync(
            connection, transaction, command.BusinessId, command.NodeId, command.AggregateId, command.ExpectedAggregateVersion ?? throw Invalid(),
            floor, targets, floorGeneration.Pin.PayloadSha256, targetsGeneration.Pin.PayloadSha256, cancellationToken).ConfigureAwait(false);
        // Folding takes the parsed policy so that each local payment create can be matched to
        // exactly one policy tender.
        return await FoldWithVerifiedLocalPaymentsAsync(
            connection, transaction, command.BusinessId, command.NodeId, command.AggregateId, command.ExpectedAggregateVersion ?? throw Invalid(),
            initial, targets, policy, cancellationToken).ConfigureAwait(false);
    }

    // Accepted receipt-print continuity observation over the established local aggregate chain.
    // It cannot mutate kitchen/cancel state: all current item evidence comes from the verified floor.
    internal static async Task<PosOrderRefundRuntimeCurrentState> ResolveVerifiedReadBaseAsync(
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(overlayStore);
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        // Only the floor and targets generations are required. No policy is parsed because
        // FoldAsync accepts order refunds alone and never needs tender rules.
        var floorGeneration = exactGenerations.Require("pos-floor-v2");
        var targetsGeneration = exactGenerations.Require("pos-payment-reversal-targets-v2");
        var floor = PosFloorPayloadV2Validator.ParseAndValidate(floorGeneration.CanonicalPayloadUtf8, command.BusinessId, command.UserScopeSha256, command.RoleVersion);
        var targets = PosPaymentReversalTargetsPayloadV2Validator.ParseAndValidate(
            targetsGeneration.CanonicalPayloadUtf8, command.BusinessId, command.UserScopeSha256, command.RoleVersion, targetsGeneration.IssuedAtUtc);
        // Read-only base starts from the signed floor and folds only order refunds, so item and
        // kitchen state cannot change here.
        var current = PosOrderRefundRuntimeAdapter.CreateSignedCurrentState(
            floor,
            targets,
            command.AggregateId,
            floorGeneration.Pin.PayloadSha256,
            targetsGeneration.Pin.PayloadSha256);
        // The fold starts at the floor's order version and must end exactly at the command's
        // expected version.
        return await FoldAsync(
            overlayStore, connection, transaction,
            command.BusinessId, command.NodeId, command.AggregateId, command.ExpectedAggregateVersion ?? throw Invalid(),
            current, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Chooses the starting state for the fold. That is the signed floor order when the floor lists
    /// it, otherwise a local-only order proven by its order.created root and replayed through the
    /// kitchen resolver.
    /// </summary>
    private async Task<PosOrderRefundRuntimeCurrentState> CreateInitialCurrentStateAsync(
        SqliteConnection connection, SqliteTransaction transaction, int businessId, string nodeId, string orderStableSyncId,
        long expectedOrderVersion, PosFloorPayloadV2 floor, PosPaymentReversalTargetsPayloadV2 targets,
        string floorPayloadSha256, string targetsPayloadSha256, CancellationToken cancellationToken)
    {
        // A floor order needs no local root proof: its snapshot and the two payload hashes fully
        // define the start.
        if (HasSignedFloorOrder(floor, orderStableSyncId))
        {
            return PosOrderRefundRuntimeAdapter.CreateSignedCurrentState(
                floor, targets, orderStableSyncId, floorPayloadSha256, targetsPayloadSha256);
        }

        // A local-only order must have no signed reversal target, a positive expected version, and
        // a kitchen resolver; otherwise the evidence cannot be trusted.
        if (targets.Targets.Any(target => string.Equals(target.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal))
            || expectedOrderVersion < 1 || _localKitchenOrderStateResolver is null)
        {
            // Throwing here, rather than returning null, makes an unprovable local-only order fail
            // the whole resolution.
            throw Invalid();
        }

        // A local-only order is proven only by a single order.created root moving version 0 to 1;
        // any other prefix shape is rejected.
        var rootEntries = await _overlayStore.ReadExactCurrentItemMutationLocalOrderPrefixInTransactionAsync(
            connection, transaction, businessId, nodeId, orderStableSyncId,
            targetAggregateVersion: 1, verifiedSignedOrderVersion: null, cancellationToken).ConfigureAwait(false)
            ?? Array.Empty<HybridEdgeAggregateOverlayEntryV2>();
        // A null read was turned into an empty list above, so a missing prefix fails this count
        // check. For example, a root entry recorded as moving version 1 to 2 is rejected.
        if (rootEntries.Count != 1
            || rootEntries[0].CommandType != "order.created"
            || rootEntries[0].PayloadKind != "pos-open-order-snapshot-v1"
            || rootEntries[0].PreviousAggregateVersion != 0
            || rootEntries[0].ResultingAggregateVersion != 1)
        {
            throw Invalid();
        }
        var rootEntry = rootEntries[0];
        // Reads the protected command behind the root entry so its canonical hash and payload can
        // be checked against that entry.
        var rootCommand = await _overlayStore.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
            connection, transaction, rootEntry, cancellationToken).ConfigureAwait(false);
        // Throws unless entry and command agree on business, node, aggregate, operation and
        // hashes, and the create payload names this order.
        RequireLocalOrderCreatedCommand(rootEntry, rootCommand, businessId, nodeId, orderStableSyncId);
        // The root is replayed at version 1 exactly, and closed canonical state is not allowed
        // because the order was never in the floor.
        var orderState = await _localKitchenOrderStateResolver.ResolveItemMutationCurrentStateAsync(
            connection, transaction, businessId, nodeId, orderStableSyncId, targetVersion: 1,
            verifiedFloor: null, cancellationToken, cloudOwnsUnprovenLineStock: false).ConfigureAwait(false);
        var order = orderState.Order;
        // A null order, a version other than 1, or a different order id each reject the replay.
        if (order is null || order.Version != 1 || !string.Equals(order.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal))
            throw Invalid();
        // The proof pins the root entry so the later fold can require the same first entry and
        // skip it.
        var proof = new PosOrderRefundRuntimeLocalOrderCreatedProof(
            rootEntry.OperationId,
            rootEntry.PreviousAggregateVersion,
            rootEntry.ResultingAggregateVersion,
            rootEntry.PayloadSha256,
            rootEntry.CommandSha256,
            rootEntry.ResultSha256,
            order.SnapshotHash);
        // The state is built from the replayed kitchen order and tagged with both payload hashes
        // and the root proof.
        return PosOrderRefundRuntimeAdapter.CreateLocalOrderCreatedCurrentState(orderState, floorPayloadSha256, targetsPayloadSha256, proof);
    }

    /// <summary>
    /// Cross-checks an order.created overlay entry against the protected command it came from, then
    /// parses the command's canonical payload to confirm the order id. Any mismatch or parse
    /// failure ends as InvalidDataException.
    /// </summary>
    private static void RequireLocalOrderCreatedCommand(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeTypedPosCommandV2 command,
        int businessId,
        string nodeId,
        string orderStableSyncId)
    {
        // Starts empty so the finally block always has an array to clear, even when validation
        // throws before the payload is read.
        byte[] payload = [];
        try
        {
            // Beyond the identity fields, the entry's command and result hashes must each be 64
            // lowercase hex characters. Recomputing the command's canonical hash must also
            // reproduce the entry's CommandSha256 exactly.
            if (entry.BusinessId != businessId || !string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal)
                || entry.AggregateType != "order" || !string.Equals(entry.AggregateId, orderStableSyncId, StringComparison.Ordinal)
                || entry.CommandType != "order.created" || entry.PreviousAggregateVersion != 0 || entry.ResultingAggregateVersion != 1
                || entry.PayloadKind != "pos-open-order-snapshot-v1"
                || !Sha(entry.CommandSha256) || !Sha(entry.ResultSha256)
                || command.CommandType != "order.created" || command.BusinessId != businessId
                || !string.Equals(command.NodeId, nodeId, StringComparison.Ordinal) || command.AggregateType != "order"
                || !string.Equals(command.AggregateId, orderStableSyncId, StringComparison.Ordinal)
                || command.ExpectedAggregateVersion != 0
                || !string.Equals(command.OperationId, entry.OperationId, StringComparison.Ordinal)
                || command.ComputeCanonicalSha256() != entry.CommandSha256)
            {
                throw Invalid();
            }
            // Assigned before parsing so the finally block zeroes the real buffer even when Parse
            // throws.
            payload = command.GetCanonicalPayloadJsonUtf8();
            var create = HybridEdgePosOrderCreatePayloadV2.Parse(payload);
            if (!string.Equals(create.OrderSyncId, orderStableSyncId, StringComparison.Ordinal))
                throw Invalid();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException or FormatException or OverflowException)
        {
            // Wraps parse and argument failures, keeping the original as the inner exception. An
            // InvalidDataException thrown above matches none of these types and passes through
            // unchanged.
            throw Invalid(ex);
        }
        finally
        {
            // Zeroing the initial empty array does nothing, so this is harmless when validation
            // threw before the payload was read.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Replays the local order prefix over the starting state, dispatching on command type. Cash or
    /// manual payment creates, payment refunds and order refunds are accepted; any other type
    /// throws.
    /// </summary>
    private async Task<PosOrderRefundRuntimeCurrentState> FoldWithVerifiedLocalPaymentsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedOrderVersion,
        PosOrderRefundRuntimeCurrentState state,
        PosPaymentReversalTargetsPayloadV2 baseTargets,
        PosPaymentPolicyPayloadV1 policy,
        CancellationToken cancellationToken)
    {
        // Entries run from the state's version up to the expected version; each must continue the
        // chain exactly.
        var entries = await _overlayStore.ReadExactCurrentItemMutationLocalOrderPrefixInTransactionAsync(
            connection, transaction, businessId, nodeId, orderStableSyncId, expectedOrderVersion, state.Snapshot.OrderVersion,
            cancellationToken).ConfigureAwait(false) ?? Array.Empty<HybridEdgeAggregateOverlayEntryV2>();
        // Only states built by CreateInitialCurrentStateAsync for local-only orders carry this
        // proof. Signed floor states have none and begin folding at their floor version.
        if (state.LocalOrderCreatedProof is { } createdProof)
        {
            // The order.created root was already applied by CreateInitialCurrentStateAsync, so it
            // must match the proof and is then dropped.
            if (entries.Count == 0
                || entries[0].CommandType != "order.created"
                || entries[0].PreviousAggregateVersion != createdProof.PreviousOrderVersion
                || entries[0].ResultingAggregateVersion != createdProof.ResultingOrderVersion
                || !string.Equals(entries[0].OperationId, createdProof.OperationId, StringComparison.Ordinal)
                || !string.Equals(entries[0].PayloadSha256, createdProof.PayloadSha256, StringComparison.Ordinal)
                || !string.Equals(entries[0].CommandSha256, createdProof.CommandSha256, StringComparison.Ordinal)
                || !string.Equals(entries[0].ResultSha256, createdProof.ResultSha256, StringComparison.Ordinal))
            {
                throw Invalid();
            }
            // After the skip, the next entry must start at the state's current version, which the
            // checks inside the loop enforce.
            entries = entries.Skip(1).ToArray();
        }

        // Set once any order refund has been applied. From then on a payment create is accepted
        // only while the latest order refund qualified as an item-return collection.
        var sawLocalRefund = false;
        // True only directly after an order refund that qualified. A later payment refund, or an
        // order refund that does not qualify, sets it back to false.
        var hasQualifiedItemReturnCollection = false;
        // Prior refund history or any reversed tender means no later item return can qualify the
        // collection.
        var hasItemReturnCollectionDisqualifier = HasRefundHistory(state.Snapshot)
            || state.Snapshot.Tenders.Any(tender => tender.IsReversed);
        // Sticky marker that an earlier payment in this fold relied on the retained-source
        // fallback; it is passed to each later payment's proof resolution.
        var hasRetainedLocalPaymentPrefix = false;
        foreach (var entry in entries)
        {
            // Each entry must advance the version and start from the current one, so gaps, replays
            // and branches all fail.
            if (entry.ResultingAggregateVersion <= state.Snapshot.OrderVersion)
                throw Invalid();
            if (entry.PreviousAggregateVersion != state.Snapshot.OrderVersion)
                throw Invalid();
            // Cash and manual creates share one proof path. The entry type decides whether a cash
            // claim and a drawer movement are required.
            if (entry.CommandType is "payment.manual-created" or "payment.cash-created")
            {
                // Until a verified local refund or item-return exists, an accepted local create can only
                // extend the signed floor state. After either fact, every newer local payment creation is
                // suffix-gated: it must be terminal-acked/protected and finish at one exact order version.
                if ((sawLocalRefund || HasRefundHistory(state.Snapshot)) && !hasQualifiedItemReturnCollection)
                    throw Invalid();
                // Resolution may read the payment source evidence, the terminal-acked command, or
                // both, depending on the signed targets and the sticky flag.
                var paymentProof = await ResolveLocalPaymentProofAsync(
                    connection, transaction, entry, businessId, nodeId, orderStableSyncId, state, baseTargets, policy,
                    hasRetainedLocalPaymentPrefix, cancellationToken).ConfigureAwait(false);
                // The adapter folds the proof into state. The next entry's previous version is
                // then checked against the resulting snapshot's order version.
                state = PosOrderRefundRuntimeAdapter.AppendVerifiedLocalPaymentProof(state, paymentProof.Proof);
                // Once any payment used the retained fallback, every later payment must too
                // (sticky flag).
                hasRetainedLocalPaymentPrefix |= paymentProof.UsesRetainedSourceFallback;
                continue;
            }
            // Only order.refunded continues past this branch. payment.refunded is handled inside
            // it, and every other command type throws.
            if (entry.CommandType != "order.refunded")
            {
                if (entry.CommandType == "payment.refunded")
                {
                    // The payload kind is checked before parsing, so a mismatched payload is never
                    // read as a payment refund.
                    if (entry.PayloadKind != "pos-payment-refund-v1") throw Invalid();
                    var paymentRefund = ParsePaymentRefund(entry);
                    // The refunded payment's source must resolve at the refund's resulting
                    // version, using the payment type and source operation from the refund
                    // payload. An unresolvable source throws.
                    var localPaymentSource = await LocalPaymentSourceResolver.ResolveAsync(
                        connection, transaction, businessId, nodeId, orderStableSyncId,
                        paymentRefund.PaymentSourceOperationId, entry.ResultingAggregateVersion, policy,
                        paymentRefund.PaymentTypeStableSyncId, baseTargets, cancellationToken).ConfigureAwait(false)
                        ?? throw Invalid();
                    // Checks the refund amounts and ledger totals against both the source evidence
                    // and the state as it stood before this refund.
                    RequireExactLocalPaymentRefund(entry, paymentRefund, localPaymentSource, state);
                    state = PosOrderRefundRuntimeAdapter.AppendVerifiedLocalPaymentRefundProof(
                        state, CreateLocalPaymentRefundProof(entry, paymentRefund, localPaymentSource));
                    // A payment refund resets item-return qualification for the rest of the chain.
                    hasQualifiedItemReturnCollection = false;
                    hasItemReturnCollectionDisqualifier = true;
                    continue;
                }
                throw Invalid();
            }
            // Order refunds must carry their own payload kind, so a payment payload recorded under
            // order.refunded throws here.
            if (entry.PayloadKind != "pos-order-refund-v1") throw Invalid();
            // Parsed once here for the selection kind and item returns; Apply parses the same
            // payload again and performs the state update.
            var refund = ParseOrderRefund(entry);
            // The state before the refund is kept because qualification compares item returned
            // quantities before and after against the prior paid quantities.
            var priorState = state;
            // Apply throws on any mismatch between overlay, entry and current snapshot, so only a
            // consistent refund moves the version forward.
            state = Apply(state, entry);
            // Item-return qualification is judged on the states before and after this refund, and
            // any unqualified refund permanently disqualifies later ones.
            var hasQualifiedItemReturn = !hasItemReturnCollectionDisqualifier
                && refund.SelectionKind == "items"
                && HasQualifiedItemReturnCollectionProof(priorState, state, refund);
            // For example, a first items refund on a partly paid order with no prior returns can
            // qualify and set this true. A following amount refund sets it false and, through the
            // next line, keeps all later refunds unqualified.
            hasQualifiedItemReturnCollection = hasQualifiedItemReturn;
            hasItemReturnCollectionDisqualifier |= !hasQualifiedItemReturn;
            sawLocalRefund = true;
        }

        // The fold must land exactly on the expected version; stopping short or overshooting is
        // invalid.
        if (state.Snapshot.OrderVersion != expectedOrderVersion) throw Invalid();
        return state;
    }

    /// <summary>
    /// Pairs a payment proof with whether it was accepted through the retained-source fallback; the
    /// fold turns that flag into its sticky marker.
    /// </summary>
    private sealed record LocalPaymentProofResolution(
        PosOrderRefundRuntimeLocalPaymentTenderProof Proof,
        bool UsesRetainedSourceFallback);

    /// <summary>
    /// Builds and verifies the tender proof for one local payment create, then settles its source
    /// evidence in this order. It tries a signed reversal target, then the retained-prefix rule,
    /// then a locally resolvable source, and finally a terminal-acked create as fallback.
    /// </summary>
    private async Task<LocalPaymentProofResolution> ResolveLocalPaymentProofAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeAggregateOverlayEntryV2 entry,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        PosOrderRefundRuntimeCurrentState state,
        PosPaymentReversalTargetsPayloadV2 baseTargets,
        PosPaymentPolicyPayloadV1 policy,
        bool hasRetainedLocalPaymentPrefix,
        CancellationToken cancellationToken)
    {
        // The protected command is read first because its draft, hash and creation time are all
        // compared with the entry and the transition.
        var command = await _overlayStore.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
            connection, transaction, entry, cancellationToken).ConfigureAwait(false);
        // A failed parse and a parse that yields a null draft both throw.
        var draft = HybridEdgePosPaymentCommandParserV2.TryParseProtectedCommand(command, out var parsedDraft) && parsedDraft is not null
            ? parsedDraft : throw Invalid();
        // The payload buffer is cleared in finally whatever the outcome.
        byte[] payload = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            // The transition holds the kernel's resulting payment, order totals, items and any
            // cash movement for this create.
            var transition = HybridEdgePosPaymentAggregateTransitionV1.Parse(payload);
            // Returns the single active policy tender the draft names, after proving that entry,
            // command, draft and transition all describe the same create.
            var tender = RequireExactLocalPaymentCreateBinding(
                entry, command, draft, transition, businessId, nodeId, orderStableSyncId, state, policy);
            var isCash = entry.CommandType == "payment.cash-created";
            // Captured equals the payment minus change, e.g. 100.00 paid with 20.00 change
            // captures 80.00; zero or less is rejected.
            var captured = CapturedAmount(transition);
            // Ledger totals are taken from the state before this payment, so the proof's resulting
            // captured total is the prior total plus this capture.
            var currentLedger = RequireCurrentLedger(state.Snapshot);
            // The resulting ledger captured adds this payment's capture to the prior order-wide
            // total, while returned stays unchanged.
            var proof = new PosOrderRefundRuntimeLocalPaymentTenderProof(
                entry.OperationId,
                entry.PreviousAggregateVersion,
                entry.ResultingAggregateVersion,
                entry.CommandSha256,
                entry.ResultSha256,
                entry.ReceiptId,
                entry.ResultSha256,
                tender.SyncId,
                tender.Category,
                tender.CollectionMode,
                isCash,
                transition.CashMovement?.CashShiftStableSyncId,
                HasExactCashShiftBinding: true,
                OrderRequiresCashLedger: state.Snapshot.Tenders.Any(item => item.AffectsCashDrawer) || isCash,
                FromMinor(transition.Payment.AmountMinor),
                captured,
                PaymentRevision: 1,
                command.CreatedAtUtc,
                transition.OrderStatus,
                FromMinor(transition.OrderFinalAmountMinor),
                FromMinor(transition.OrderPaidAmountMinor),
                FromMinor(transition.OrderDueAmountMinor),
                FromMinor(transition.OrderChangeAmountMinor),
                Money(currentLedger.Captured + captured),
                currentLedger.Returned,
                transition.ResultingItems.Select(item => new PosOrderRefundRuntimeLocalPaymentItemProof(
                    item.OrderItemStableSyncId, item.Version, item.Quantity, item.QuantityPaid, item.Status,
                    item.PreparationStatus, item.IsPreparationWorkflowBypassed)).OrderBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal).ToImmutableArray());
            // If the targets name this payment's operation once, the source must resolve through
            // them. Two such targets throw inside the candidate check.
            if (HasSignedSourceTargetCandidate(baseTargets, orderStableSyncId, entry.OperationId))
            {
                // A signed source target always takes precedence over the retained-source fallback.
                _ = await LocalPaymentSourceResolver.ResolveAsync(
                    connection, transaction, businessId, nodeId, orderStableSyncId, entry.OperationId,
                    entry.ResultingAggregateVersion, policy, tender.SyncId, baseTargets, cancellationToken).ConfigureAwait(false)
                    ?? throw Invalid();
                // The returned flag is false here, though the fold's sticky flag stays set if an
                // earlier payment used the fallback.
                return new LocalPaymentProofResolution(proof, UsesRetainedSourceFallback: false);
            }

            // After a retained-fallback payment, later ones skip source resolution and need the
            // terminal-acked check.
            if (hasRetainedLocalPaymentPrefix)
            {
                await RequireExactTerminalAckedSourceAsync(connection, transaction, entry, command, cancellationToken)
                    .ConfigureAwait(false);
                // The payment is reported as a fallback use too, which keeps the chain's sticky
                // flag set.
                return new LocalPaymentProofResolution(proof, UsesRetainedSourceFallback: true);
            }

            // Without a signed target or a retained prefix, the local source evidence is tried
            // next. A null result falls through to the acked fallback.
            var localPaymentSourceWithoutOverwriteCandidate = await LocalPaymentSourceResolver.ResolveAsync(
                connection, transaction, businessId, nodeId, orderStableSyncId, entry.OperationId,
                entry.ResultingAggregateVersion, policy, tender.SyncId, baseTargets, cancellationToken).ConfigureAwait(false);
            if (localPaymentSourceWithoutOverwriteCandidate is not null)
            {
                // A locally resolved source must match the proof field by field and show no
                // refunds, reversals or retained receipt.
                RequireExactLocalPaymentSource(localPaymentSourceWithoutOverwriteCandidate, proof, transition);
                return new LocalPaymentProofResolution(proof, UsesRetainedSourceFallback: false);
            }

            // Without a resolvable source, only a terminal-acked create command can serve as the fallback.
            if (!string.Equals(entry.TransportState, "acked", StringComparison.Ordinal))
                throw Invalid();
            // The acked entry's terminal command and response must match both the entry and the
            // stored protected command.
            await RequireExactTerminalAckedSourceAsync(connection, transaction, entry, command, cancellationToken)
                .ConfigureAwait(false);
            return new LocalPaymentProofResolution(proof, UsesRetainedSourceFallback: true);
        }
        finally
        {
            // Zeroes the transition payload whether the proof was returned or an exception left
            // this method.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Proves that the overlay entry, protected command, parsed draft and kernel transition
    /// describe one and the same local payment create. It also proves that the policy tender they
    /// name passes the local tender rules, and returns that tender or throws.
    /// </summary>
    private static PosPaymentPolicyTenderV1 RequireExactLocalPaymentCreateBinding(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosPaymentCommandDraftV2 draft,
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        PosOrderRefundRuntimeCurrentState state,
        PosPaymentPolicyPayloadV1 policy)
    {
        // Taking two is enough to detect a duplicate payment type without scanning the rest.
        var tenders = policy.PaymentTypes.Where(candidate => string.Equals(candidate.SyncId, draft.PaymentTypeStableSyncId, StringComparison.Ordinal)).Take(2).ToArray();
        // Zero matches mean the draft names an unknown payment type, and two mean the policy lists
        // it twice; either case throws.
        if (tenders.Length != 1) throw Invalid();
        var tender = tenders[0];
        // The entry's command type alone decides cash versus manual, and the draft must carry a
        // cash claim exactly when the payment is cash.
        var isCash = entry.CommandType == "payment.cash-created";
        // Versions must step by exactly one from a positive previous version, using checked
        // arithmetic so overflow throws. All three entry hashes must be 64 lowercase hex
        // characters, and the payload and command hashes must be recomputable from the transition
        // and the command.
        if (entry.BusinessId != businessId || !string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal)
            || entry.AggregateType != "order" || !string.Equals(entry.AggregateId, orderStableSyncId, StringComparison.Ordinal)
            || entry.PayloadKind != "pos-order-payment-state-v1"
            || entry.PreviousAggregateVersion <= 0 || entry.ResultingAggregateVersion != checked(entry.PreviousAggregateVersion + 1)
            || !Sha(entry.PayloadSha256) || !Sha(entry.CommandSha256) || !Sha(entry.ResultSha256)
            || !HybridEdgeOperationalReceiptIdV1.IsSupported(entry.ReceiptId)
            || entry.PayloadSha256 != transition.ComputeCanonicalSha256()
            || entry.CommandSha256 != command.ComputeCanonicalSha256()
            || !Sha(transition.KernelCommandSha256) || entry.ResultSha256 != transition.KernelResultSha256
            || command.CommandType != entry.CommandType || command.CommandContractVersion != 1
            || command.EngineVersion != "pos-payment-create-kernel-v2"
            || command.BusinessId != businessId || command.BranchId is not null
            || !string.Equals(command.NodeId, nodeId, StringComparison.Ordinal) || command.AggregateType != "order"
            || !string.Equals(command.AggregateId, orderStableSyncId, StringComparison.Ordinal)
            || command.ExpectedAggregateVersion != entry.PreviousAggregateVersion
            || !string.Equals(command.OperationId, entry.OperationId, StringComparison.Ordinal)
            || draft.CommandType != entry.CommandType || !string.Equals(draft.PaymentStableSyncId, entry.OperationId, StringComparison.Ordinal)
            || !string.Equals(draft.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal)
            || draft.ExpectedOrderVersion != entry.PreviousAggregateVersion
            || !string.Equals(draft.PaymentTypeStableSyncId, tender.SyncId, StringComparison.Ordinal)
            || draft.Amount != FromMinor(transition.Payment.AmountMinor)
            || !string.Equals(draft.CurrencyCode, transition.CurrencyCode, StringComparison.Ordinal)
            || draft.PrintReceipt || draft.ValueLedgerClaim is not null || draft.CustomerFinancialMutation is not null
            || draft.PaymentSourceOperationId is not null || draft.Reason is not null || isCash != (draft.CashClaim is not null)
            || !string.Equals(transition.OperationId, entry.OperationId, StringComparison.Ordinal)
            || !string.Equals(transition.AggregateType, entry.AggregateType, StringComparison.Ordinal)
            || !string.Equals(transition.AggregateId, orderStableSyncId, StringComparison.Ordinal)
            || transition.PreviousAggregateVersion != entry.PreviousAggregateVersion || transition.ResultingAggregateVersion != entry.ResultingAggregateVersion
            || !string.Equals(transition.Payment.SourceOperationId, entry.OperationId, StringComparison.Ordinal)
            || !string.Equals(transition.Payment.PaymentSourceStableIdentity, entry.OperationId, StringComparison.Ordinal)
            || !string.Equals(transition.Payment.PaymentTypeStableSyncId, tender.SyncId, StringComparison.Ordinal)
            || !string.Equals(transition.Payment.TenderCategory, tender.Category, StringComparison.Ordinal)
            || !string.Equals(transition.Payment.CollectionMode, tender.CollectionMode, StringComparison.Ordinal)
            || transition.Payment.Status != "created" || transition.Payment.CreatedAtUtc != command.CreatedAtUtc
            || transition.Payment.ReversedAtUtc is not null || transition.CustomerFinancialMutation is not null
            || transition.CurrencyCode != "TRY" || transition.OrderFinalAmountMinor < 0 || transition.OrderPaidAmountMinor <= 0
            || transition.OrderDueAmountMinor < 0 || transition.OrderFinalAmountMinor - transition.OrderPaidAmountMinor != transition.OrderDueAmountMinor
            || transition.OrderChangeAmountMinor < 0 || transition.ResultingItems.IsDefault || !tender.IsActive
            || tender.CollectionMode != "manual-external-record" || !IsRefundSafeLocalTenderCategory(tender.Category)
            || !HasExactPaidItemBinding(draft, transition, state.PaymentItemStates) || !HasExactCashCreateBinding(transition, draft.CashClaim, isCash))
        {
            // Reached for any binding gap: a draft with a reason or a receipt print request, an
            // inactive or non-manual tender, or totals where final minus paid differs from due.
            // For example, final 10000 and paid 6000 minor units require due 4000.
            throw Invalid();
        }
        return tender;
    }

    /// <summary>
    /// Checks that a payment changes only paid quantities. Both item sets must hold the same unique
    /// ids, and each allocation must raise its item's paid quantity by exactly its amount. Every
    /// other field must stay put, apart from status turning Paid once the item is fully paid.
    /// </summary>
    private static bool HasExactPaidItemBinding(
        HybridEdgePosPaymentCommandDraftV2 draft,
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentItemProof> priorItems)
    {
        // Items must be unchanged in set and count, non-empty and unique by id on both sides.
        if (priorItems.IsDefault || transition.ResultingItems.IsDefault
            || priorItems.Length != transition.ResultingItems.Length || priorItems.Length == 0
            || priorItems.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() != priorItems.Length
            || transition.ResultingItems.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() != transition.ResultingItems.Length)
        {
            return false;
        }
        var prior = priorItems.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        var resulting = transition.ResultingItems.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        if (resulting.Count != transition.ResultingItems.Length || resulting.Count != prior.Count) return false;
        // An empty allocation list passes these checks; in that case every item's paid quantity
        // must stay unchanged.
        var allocations = draft.PaidItems;
        if (allocations.IsDefault || allocations.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() != allocations.Length) return false;
        var allocationByItem = allocations.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        foreach (var (itemId, before) in prior)
        {
            // For example, an item of quantity 3 with 1 paid and an allocation of 2 must end with
            // 3 paid and status Paid. An allocation of 1 must end with 2 paid and the prior
            // status.
            if (!resulting.TryGetValue(itemId, out var after) || after.Version != before.Version || after.Quantity != before.Quantity
                || after.QuantityPaid < before.QuantityPaid || after.QuantityPaid > after.Quantity
                || after.PreparationStatus != before.PreparationStatus
                || after.IsPreparationWorkflowBypassed != before.IsPreparationWorkflowBypassed
                || after.Status != (after.QuantityPaid == after.Quantity ? "Paid" : before.Status))
            {
                return false;
            }
            if (allocationByItem.TryGetValue(itemId, out var allocation))
            {
                // Each allocated item must increase paid quantity by exactly the allocation;
                // unallocated items must not change.
                if (allocation.ExpectedItemVersion != before.Version || allocation.Quantity <= 0m
                    || after.QuantityPaid != before.QuantityPaid + allocation.Quantity)
                {
                    return false;
                }
            }
            else if (after.QuantityPaid != before.QuantityPaid)
            {
                return false;
            }
        }
        // Every allocation must name an existing prior item.
        return allocationByItem.Count == allocations.Length && allocationByItem.Keys.All(prior.ContainsKey);
    }

    /// <summary>
    /// Called only from the local source path of ResolveLocalPaymentProofAsync, where no signed
    /// target exists for the payment.
    /// </summary>
    private static void RequireExactLocalPaymentSource(
        HybridEdgePosLocalPaymentSourceEvidenceV1 source,
        PosOrderRefundRuntimeLocalPaymentTenderProof proof,
        HybridEdgePosPaymentAggregateTransitionV1 transition)
    {
        // A source resolved without a signed target must be a fresh, unreversed, unrefunded first
        // revision matching the proof field by field.
        if (source.VerifiedSignedSourceTarget is not null
            || source.RetainedLocalOriginalPaymentReceiptId is not null
            || source.RetainedLocalOriginalPaymentResultSha256 is not null
            || !string.Equals(source.OrderStableSyncId, transition.AggregateId, StringComparison.Ordinal)
            || source.OrderVersion != proof.ResultingOrderVersion || source.OrderStatus != proof.OrderStatus
            || source.OrderFinalAmount != proof.OrderFinalAmount || source.OrderAmountPaid != proof.OrderAmountPaid
            || source.OrderAmountDue != proof.OrderAmountDue || source.OrderLedgerCaptured != proof.OrderLedgerCaptured
            || source.OrderLedgerReturned != proof.OrderLedgerReturned
            || !string.Equals(source.SourcePaymentOperationId, proof.PaymentSourceOperationId, StringComparison.Ordinal)
            || !string.Equals(source.PaymentTypeStableSyncId, proof.PaymentTypeStableSyncId, StringComparison.Ordinal)
            || source.TenderCategory != proof.TenderCategory || source.CollectionMode != proof.CollectionMode
            || source.AffectsCashDrawer != proof.AffectsCashDrawer || source.CashShiftStableSyncId != proof.CashShiftStableSyncId
            || source.HasExactCashShiftBinding != proof.HasExactCashShiftBinding
            || source.OrderRequiresCashLedger != proof.OrderRequiresCashLedger || source.PaymentAmount != proof.PaymentAmount
            || source.CapturedAmount != proof.CapturedAmount || source.ReturnedAmount != 0m
            || source.PaymentRevision != 1 || source.IsReversed || !source.RefundOperationIds.IsEmpty
            || !source.ReversalOperationIds.IsEmpty || source.CustomerFinancialMutation is not null
            || source.OriginalPaymentReceiptId != proof.OriginalPaymentReceiptId
            || source.OriginalPaymentResultSha256 != proof.OriginalPaymentResultSha256)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// For an acked entry, compares the stored terminal-acked command and response with that entry
    /// and with the protected command read earlier, throwing on any difference.
    /// </summary>
    private async Task RequireExactTerminalAckedSourceAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeTypedPosCommandV2 command,
        CancellationToken cancellationToken)
    {
        // Only acked entries are checked; other transport states return without reading anything.
        if (!string.Equals(entry.TransportState, "acked", StringComparison.Ordinal))
            return;
        // Returns the command and response recorded when the entry was terminally acked.
        var exact = await _overlayStore.ReadExactCurrentTerminalAckedProtectedCommandInTransactionAsync(
            connection, transaction, entry, cancellationToken).ConfigureAwait(false);
        // Hashes are compared ordinally. The two command hashes must match each other as well as
        // the entry, so the acked copy and the protected copy cannot differ.
        if (!string.Equals(exact.Command.ComputeCanonicalSha256(), entry.CommandSha256, StringComparison.Ordinal)
            || !string.Equals(exact.Command.OperationId, entry.OperationId, StringComparison.Ordinal)
            || exact.Command.ExpectedAggregateVersion != entry.PreviousAggregateVersion
            || !string.Equals(exact.Response.OperationId, entry.OperationId, StringComparison.Ordinal)
            || !string.Equals(exact.Response.ResultSha256, entry.ResultSha256, StringComparison.Ordinal)
            || exact.Response.ResultingAggregateVersion != entry.ResultingAggregateVersion
            || !string.Equals(command.ComputeCanonicalSha256(), exact.Command.ComputeCanonicalSha256(), StringComparison.Ordinal))
            throw Invalid();
    }

    /// <summary>
    /// Looks for a signed reversal target naming this order and this source operation. At most two
    /// matches are taken, which is enough to tell none, one and many apart.
    /// </summary>
    private static bool HasSignedSourceTargetCandidate(
        PosPaymentReversalTargetsPayloadV2 baseTargets,
        string orderStableSyncId,
        string sourcePaymentOperationId)
    {
        var targets = baseTargets.Targets
            .Where(target => string.Equals(target.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal)
                && string.Equals(target.SourcePaymentOperationId, sourcePaymentOperationId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // Refuse to choose between duplicate source IDs.
        return targets.Length switch
        {
            0 => false,
            1 => true,
            _ => throw Invalid()
        };
    }

    /// <summary>
    /// For cash, ties the draft's register claim to the transition's cash movement. It requires the
    /// same register and shift, a matching epoch, a one-step shift version, and an inflow of the
    /// net payment added to the expected closing amount.
    /// </summary>
    private static bool HasExactCashCreateBinding(
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        PosCashRegisterClaim? claim,
        bool isCash)
    {
        // A non-cash payment must have neither a claim nor a cash movement.
        if (!isCash)
            return claim is null && transition.CashMovement is null;
        var movement = transition.CashMovement;
        // The drawer inflow is the payment minus change, e.g. 100.00 tendered with 20.00 change
        // adds 8000 minor units.
        var grossMinor = checked(transition.Payment.AmountMinor - transition.OrderChangeAmountMinor);
        // For example, a claimed expected closing amount of 50.00 converts to 5000 minor units,
        // and an inflow of 8000 must leave the resulting closing amount at 13000. A zero or
        // negative inflow fails.
        return claim is not null && movement is not null
            && CanonicalGuid(claim.RegisterStableSyncId) && CanonicalGuid(claim.CashShiftStableSyncId)
            && movement.RegisterStableSyncId == claim.RegisterStableSyncId
            && movement.CashShiftStableSyncId == claim.CashShiftStableSyncId
            && movement.RegisterEpoch == claim.RegisterEpoch
            && movement.PreviousVersion == claim.CashShiftVersion
            && movement.ResultingVersion == checked(movement.PreviousVersion + 1)
            && movement.AmountMinor == grossMinor
            && movement.AmountMinor > 0
            && movement.PreviousExpectedClosingAmountMinor == ToMinor(claim.ExpectedClosingAmount)
            && movement.ResultingExpectedClosingAmountMinor == checked(movement.PreviousExpectedClosingAmountMinor + movement.AmountMinor)
            && movement.Direction == "Inflow" && movement.OccurredAtUtc == transition.Payment.CreatedAtUtc;
    }

    /// <summary>
    /// Reads the order-wide captured and returned totals that every tender carries. It checks that
    /// they agree across tenders and that returned lies between zero and captured.
    /// </summary>
    private static (decimal Captured, decimal Returned) RequireCurrentLedger(
        PosOrderRefundOperationalSnapshot snapshot)
    {
        // A default (uninitialised) tender array is invalid, distinct from an empty one.
        if (snapshot.Tenders.IsDefault)
            throw Invalid();
        // With no tenders, nothing may be paid, changed or refund-due, and the whole final amount
        // is still due.
        if (snapshot.Tenders.IsEmpty)
        {
            if (snapshot.AmountPaid != 0m || snapshot.AmountDue != snapshot.FinalAmount
                || snapshot.ChangeAmount != 0m || snapshot.RefundDueAmount != 0m)
                throw Invalid();
            return (0m, 0m);
        }
        // Every tender carries the same order-wide ledger totals, so the first is the reference
        // and all others must match it.
        var captured = snapshot.Tenders[0].LedgerTotalCaptured;
        var returned = snapshot.Tenders[0].LedgerTotalReturned;
        // Each tender's remaining capacity must equal captured minus already returned; for
        // example, 50.00 captured with 20.00 returned leaves 30.00.
        if (captured <= 0m || returned < 0m || returned > captured
            || snapshot.Tenders.Any(tender => tender.LedgerTotalCaptured != captured
                || tender.LedgerTotalReturned != returned || tender.RemainingReturnCapacity != Money(tender.CapturedAmount - tender.AlreadyReturnedAmount)))
        {
            throw Invalid();
        }
        return (captured, returned);
    }

    /// <summary>
    /// Any one of these signals counts: a refunded or partly refunded status, a refund still due,
    /// or a tender with a returned amount or a non-zero ledger return total.
    /// </summary>
    private static bool HasRefundHistory(PosOrderRefundOperationalSnapshot snapshot)
        => snapshot.OrderStatus is "PartiallyRefunded" or "Refunded" || snapshot.RefundDueAmount > 0m
            || snapshot.Tenders.Any(tender => tender.AlreadyReturnedAmount > 0m || tender.LedgerTotalReturned > 0m);

    /// <summary>
    /// Static fold used by the read-only base. It walks the whole active chain for the order, skips
    /// entries the starting state already covers, and applies only order refunds beyond it.
    /// </summary>
    private static async Task<PosOrderRefundRuntimeCurrentState> FoldAsync(
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long expectedOrderVersion,
        PosOrderRefundRuntimeCurrentState state,
        CancellationToken cancellationToken)
    {
        // Reads the full active chain for the order aggregate rather than a prefix bounded by the
        // expected version.
        var entries = await overlayStore.ReadActiveChainAsync(
            connection, transaction, businessId, nodeId, "order", orderStableSyncId, cancellationToken).ConfigureAwait(false);
        foreach (var entry in entries)
        {
            // Entries at or below the signed version are already reflected in the floor and are
            // skipped.
            if (entry.ResultingAggregateVersion <= state.Snapshot.OrderVersion) continue;
            // Past the floor only order refunds may follow, each continuing the chain exactly.
            if (entry.PreviousAggregateVersion != state.Snapshot.OrderVersion || entry.PayloadKind != "pos-order-refund-v1"
                || entry.CommandType != "order.refunded") throw Invalid();
            // Each applied refund moves the snapshot to its resulting version, which the next
            // entry must start from.
            state = Apply(state, entry);
        }
        // Entries past the expected version would already have advanced the snapshot beyond it, so
        // overshooting fails here just as stopping short does.
        if (state.Snapshot.OrderVersion != expectedOrderVersion) throw Invalid();
        return state;
    }

    /// <summary>
    /// Applies one order refund overlay to a state. It validates the overlay against the entry and
    /// the snapshot, adds item returns and tender allocations, sets the shared ledger return total,
    /// rehashes the snapshot and appends a refund proof.
    /// </summary>
    private static PosOrderRefundRuntimeCurrentState Apply(
        PosOrderRefundRuntimeCurrentState state,
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        // The canonical payload is zeroed in the finally block after parsing, whatever the
        // outcome.
        byte[] payload = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            var overlay = HybridEdgePosOrderRefundOverlayV2.Parse(payload);
            var before = state.Snapshot;
            // The overlay must agree with its entry on operation, versions and hashes. It must
            // also agree with the current snapshot on order id, version and currency.
            if (entry.OperationId != overlay.OperationId || entry.AggregateId != overlay.OrderStableSyncId
                || entry.PreviousAggregateVersion != overlay.PreviousVersion || entry.ResultingAggregateVersion != overlay.ResultingVersion
                || entry.CommandSha256 != overlay.CommandSha256 || entry.ResultSha256 != overlay.KernelResultSha256
                || before.OrderStableSyncId != overlay.OrderStableSyncId || before.OrderVersion != overlay.PreviousVersion
                || before.CurrencyCode != overlay.CurrencyCode)
            {
                throw Invalid();
            }
            // Item lookups are keyed by stable id; ToDictionary throws ArgumentException if the
            // snapshot holds one id twice.
            var items = before.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
            foreach (var itemReturn in overlay.ItemReturns)
            {
                // A return must target a known item at its expected version and not exceed its
                // unreturned quantity, e.g. quantity 3 with 1 returned allows up to 2.
                if (!items.TryGetValue(itemReturn.OrderItemStableSyncId, out var item) || item.Version != itemReturn.ExpectedItemVersion
                    || itemReturn.Quantity <= 0m || itemReturn.Quantity > item.Quantity - item.ReturnedQuantity)
                    throw Invalid();
                // The dictionary entry is replaced, so a second return of the same item in one
                // overlay is checked against the updated returned quantity.
                items[itemReturn.OrderItemStableSyncId] = item with { ReturnedQuantity = item.ReturnedQuantity + itemReturn.Quantity };
            }
            // Tenders are keyed by payment source operation so that allocations can find and
            // replace them.
            var tenders = before.Tenders.ToDictionary(tender => tender.PaymentSourceOperationId, StringComparer.Ordinal);
            // All tenders must share one ledger return total, and the new total must be that plus
            // the refund amount.
            var priorLedgerReturnTotals = tenders.Values.Select(tender => tender.LedgerTotalReturned).Distinct().ToArray();
            // An order with no tenders yields no totals here and throws. For example, tenders
            // sharing a returned total of 10.00 plus a refund of 5.00 require a resulting total of
            // 15.00.
            if (priorLedgerReturnTotals.Length != 1 || overlay.ResultingLedgerReturned != priorLedgerReturnTotals[0] + overlay.RefundAmount)
                throw Invalid();
            // Every allocation must restate the tender's current figures exactly and may take no
            // more than its remaining capacity; a zero allocation is allowed.
            foreach (var allocation in overlay.TenderAllocations)
            {
                if (!tenders.TryGetValue(allocation.PaymentSourceOperationId, out var tender)
                    || tender.PaymentRevision != allocation.ExpectedPaymentRevision
                    || tender.PaymentTypeStableSyncId != allocation.PaymentTypeStableSyncId
                    || tender.PaymentAmount != allocation.PaymentAmount || tender.CurrencyCode != allocation.CurrencyCode
                    || tender.CollectionMode != allocation.CollectionMode
                    || tender.AffectsCashDrawer != allocation.AffectsCashDrawer
                    || tender.CapturedAmount != allocation.CapturedAmount
                    || tender.AlreadyReturnedAmount != allocation.AlreadyReturnedAmount
                    || tender.RemainingReturnCapacity != allocation.RemainingReturnCapacity
                    || allocation.AllocationAmount < 0m || allocation.AllocationAmount > tender.RemainingReturnCapacity)
                {
                    throw Invalid();
                }
                // For example, a capacity of 30.00 and an allocation of 10.00 add 10.00 to the
                // returned amount and leave a capacity of 20.00.
                tenders[allocation.PaymentSourceOperationId] = tender with
                {
                    AlreadyReturnedAmount = tender.AlreadyReturnedAmount + allocation.AllocationAmount,
                    RemainingReturnCapacity = tender.RemainingReturnCapacity - allocation.AllocationAmount
                };
            }
            // Every tender, allocated or not, takes the overlay's resulting ledger total. The
            // tenders are then sorted by source id, so their order is fixed whatever the
            // dictionary's enumeration order.
            var updatedTenders = tenders.Values
                .Select(tender => tender with { LedgerTotalReturned = overlay.ResultingLedgerReturned })
                .OrderBy(tender => tender.PaymentSourceOperationId, StringComparer.Ordinal).ToImmutableArray();
            // Fields not listed, such as AmountPaid and FinalAmount, carry over from the prior
            // snapshot. The stale hash is blanked before the new one is computed below.
            var snapshot = before with
            {
                SnapshotSha256 = string.Empty,
                OrderVersion = overlay.ResultingVersion,
                OrderStatus = overlay.ResultingOrderStatus,
                AmountDue = overlay.ResultingAmountDue,
                ChangeAmount = overlay.ResultingChangeAmount,
                RefundDueAmount = overlay.ResultingRefundDueAmount,
                Items = items.Values.OrderBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal).ToImmutableArray(),
                Tenders = updatedTenders
            };
            // The proof restates the overlay's command and result hashes, resulting totals, item
            // returns and allocations.
            var localRefund = new PosOrderRefundRuntimeLocalOrderRefundProof(
                overlay.OperationId,
                overlay.CommandSha256,
                overlay.KernelResultSha256,
                overlay.OrderStableSyncId,
                overlay.PreviousVersion,
                overlay.ResultingVersion,
                overlay.SelectionKind,
                overlay.Reason,
                overlay.CurrencyCode,
                overlay.RefundAmount,
                overlay.ResultingLedgerReturned,
                overlay.ResultingAmountDue,
                overlay.ResultingChangeAmount,
                overlay.ResultingRefundDueAmount,
                overlay.ResultingOrderStatus,
                overlay.ItemReturns,
                overlay.TenderAllocations);
            // A default proof array is treated as empty so Add works.
            var localRefunds = state.LocalOrderRefundProofs.IsDefault
                ? ImmutableArray<PosOrderRefundRuntimeLocalOrderRefundProof>.Empty
                : state.LocalOrderRefundProofs;
            // The hash is computed over the new snapshot with its hash field blank, then stored
            // into that snapshot.
            return state with
            {
                Snapshot = snapshot with { SnapshotSha256 = PosOrderRefundKernel.ComputeOperationalSnapshotSha256(snapshot) },
                LocalOrderRefundProofs = localRefunds.Add(localRefund)
            };
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    /// <summary>
    /// Parses an order refund payload and requires it to agree with its overlay entry on operation,
    /// aggregate, command type, versions and hashes, zeroing the buffer afterwards.
    /// </summary>
    private static HybridEdgePosOrderRefundOverlayV2 ParseOrderRefund(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        byte[] payload = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            var overlay = HybridEdgePosOrderRefundOverlayV2.Parse(payload);
            if (entry.OperationId != overlay.OperationId || entry.AggregateType != "order" || entry.AggregateId != overlay.OrderStableSyncId
                || entry.CommandType != "order.refunded"
                || entry.PreviousAggregateVersion != overlay.PreviousVersion || entry.ResultingAggregateVersion != overlay.ResultingVersion
                || entry.CommandSha256 != overlay.CommandSha256 || entry.ResultSha256 != overlay.KernelResultSha256)
                throw Invalid();
            return overlay;
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    /// <summary>
    /// Decides whether an items refund counts as an item-return collection. The refund must move
    /// returned quantities only, by exactly the listed amounts and within quantities already paid,
    /// while some item still has unpaid quantity.
    /// </summary>
    private static bool HasQualifiedItemReturnCollectionProof(
        PosOrderRefundRuntimeCurrentState? previous,
        PosOrderRefundRuntimeCurrentState? resulting,
        HybridEdgePosOrderRefundOverlayV2 overlay)
    {
        // Any of these disqualifies the refund: a missing state, a refund that is not by items or
        // lists no returns, default item arrays, a changed item count, or absent payment item
        // states.
        if (previous is null || resulting is null
            || overlay.SelectionKind != "items"
            || overlay.ItemReturns.IsDefaultOrEmpty
            || previous.Snapshot.Items.IsDefault
            || resulting.Snapshot.Items.IsDefault
            || previous.Snapshot.Items.Length != resulting.Snapshot.Items.Length
            || previous.PaymentItemStates.IsDefaultOrEmpty)
        {
            return false;
        }

        // Three views keyed by item id: the items before, the items after, and the payment item
        // states held by the prior state.
        var previousItems = previous.Snapshot.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        var resultingItems = resulting.Snapshot.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        var paidItems = previous.PaymentItemStates.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        // Each view must have unique ids and cover the same items. The refund must also advance
        // the order version by exactly one, and the maximum-value guard stops the checked addition
        // from overflowing.
        if (previousItems.Count != previous.Snapshot.Items.Length
            || resultingItems.Count != resulting.Snapshot.Items.Length
            || paidItems.Count != previous.PaymentItemStates.Length
            || previousItems.Count != resultingItems.Count
            || previousItems.Keys.Any(itemId => !resultingItems.ContainsKey(itemId) || !paidItems.ContainsKey(itemId))
            || previous.Snapshot.OrderVersion == long.MaxValue
            || resulting.Snapshot.OrderVersion != checked(previous.Snapshot.OrderVersion + 1))
        {
            return false;
        }

        // Item versions and quantities must not change, and the paid state must match the prior
        // item. Returned quantities may only grow and may never exceed what was paid.
        foreach (var (itemId, beforeItem) in previousItems)
        {
            var afterItem = resultingItems[itemId];
            var paidItem = paidItems[itemId];
            if (beforeItem.Version != afterItem.Version
                || beforeItem.Quantity != afterItem.Quantity
                || paidItem.Version != beforeItem.Version || paidItem.Quantity != beforeItem.Quantity
                || paidItem.QuantityPaid < 0m || paidItem.QuantityPaid > paidItem.Quantity
                || beforeItem.ReturnedQuantity > paidItem.QuantityPaid
                || afterItem.ReturnedQuantity < beforeItem.ReturnedQuantity
                || afterItem.ReturnedQuantity > paidItem.QuantityPaid)
            {
                return false;
            }
        }

        // Rejects a refund that lists one item twice.
        var receivedItemIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var itemReturn in overlay.ItemReturns)
        {
            // For example, with 2 paid and 1 already returned, a return of 1 is allowed and must
            // leave 2 returned, while a return of 2 fails.
            if (itemReturn is null || !receivedItemIds.Add(itemReturn.OrderItemStableSyncId)
                || !previousItems.TryGetValue(itemReturn.OrderItemStableSyncId, out var beforeItem)
                || !resultingItems.TryGetValue(itemReturn.OrderItemStableSyncId, out var afterItem)
                || !paidItems.TryGetValue(itemReturn.OrderItemStableSyncId, out var paidItem)
                || itemReturn.ExpectedItemVersion != beforeItem.Version
                || itemReturn.Quantity <= 0m
                || itemReturn.Quantity > paidItem.QuantityPaid - beforeItem.ReturnedQuantity
                || afterItem.ReturnedQuantity != beforeItem.ReturnedQuantity + itemReturn.Quantity)
            {
                return false;
            }
        }

        // Qualifies only when something is now returned and some item is still not fully paid.
        return resultingItems.Values.Any(item => item.ReturnedQuantity > 0m)
            && paidItems.Values.Any(item => item.Quantity - item.QuantityPaid > 0m);
    }

    /// <summary>
    /// Parses a payment refund payload and binds it to its overlay entry by operation, aggregate,
    /// versions and hashes.
    /// </summary>
    private static HybridEdgePosPaymentRefundOverlayV1 ParsePaymentRefund(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        byte[] payload = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            var refund = HybridEdgePosPaymentRefundOverlayV1.Parse(payload);
            if (entry.OperationId != refund.OperationId || entry.AggregateType != "order" || entry.AggregateId != refund.OrderStableSyncId
                || entry.PreviousAggregateVersion != refund.PreviousVersion || entry.ResultingAggregateVersion != refund.ResultingVersion
                || entry.CommandSha256 != refund.CommandSha256 || entry.ResultSha256 != refund.KernelResultSha256)
                throw Invalid();
            return refund;
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    /// <summary>
    /// Checks a payment refund against the resolved source and against the state before it. The
    /// source must show the order totals after the refund and the next payment revision, and the
    /// refund's returned and ledger figures must add up.
    /// </summary>
    private static void RequireExactLocalPaymentRefund(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentRefundOverlayV1 refund,
        HybridEdgePosLocalPaymentSourceEvidenceV1 source,
        PosOrderRefundRuntimeCurrentState state)
    {
        // Ledger totals come from the state before this refund and must equal the refund's before
        // figures.
        var currentLedger = RequireCurrentLedger(state.Snapshot);
        // For example, captured 50.00, previously returned 10.00 and a refund of 15.00 require
        // 25.00 returned and 25.00 capacity. With 10.00 ledger returned before, 25.00 is required
        // after.
        if (entry.CommandType != "payment.refunded" || entry.PayloadKind != "pos-payment-refund-v1"
            || !string.Equals(refund.OrderStableSyncId, state.Snapshot.OrderStableSyncId, StringComparison.Ordinal)
            || source.OrderVersion != refund.ResultingVersion || source.OrderStatus != refund.ResultingOrderStatus
            || source.OrderFinalAmount != state.Snapshot.FinalAmount
            || source.OrderAmountPaid != (refund.OpenOrderTransition?.AmountPaid ?? state.Snapshot.AmountPaid)
            || source.OrderAmountDue != (refund.OpenOrderTransition?.AmountDue ?? state.Snapshot.AmountDue)
            || refund.OpenOrderTransition?.MatchesPrevious(
                state.Snapshot.OrderStatus, state.Snapshot.FinalAmount, state.Snapshot.AmountDue) == false
            || source.ChangeAmount != state.Snapshot.ChangeAmount
            || !string.Equals(source.SourcePaymentOperationId, refund.PaymentSourceOperationId, StringComparison.Ordinal)
            || !string.Equals(source.PaymentTypeStableSyncId, refund.PaymentTypeStableSyncId, StringComparison.Ordinal)
            || source.OriginalPaymentReceiptId != refund.OriginalPaymentReceiptId
            || source.OriginalPaymentResultSha256 != refund.OriginalPaymentResultSha256
            || source.PaymentRevision != checked(refund.PreviousPaymentRevision + 1)
            || source.ReturnedAmount != refund.ResultingReturnedAmount || source.CapturedAmount != refund.CapturedAmount
            || source.OrderLedgerCaptured != refund.OrderLedgerCaptured
            || source.OrderLedgerReturned != refund.OrderLedgerReturnedAfter
            || source.PaymentAmount < source.CapturedAmount
            || refund.ChangeAmount != source.ChangeAmount
            || refund.PreviousReturnedAmount < 0m || refund.RefundAmount <= 0m
            || refund.ResultingReturnedAmount != Money(refund.PreviousReturnedAmount + refund.RefundAmount)
            || refund.RemainingReturnCapacity != Money(refund.CapturedAmount - refund.ResultingReturnedAmount)
            || refund.OrderLedgerReturnedAfter != Money(refund.OrderLedgerReturnedBefore + refund.RefundAmount)
            || refund.OrderLedgerReturnedBefore != currentLedger.Returned
            || refund.OrderLedgerCaptured != currentLedger.Captured
            || refund.ResultingReturnedAmount > refund.CapturedAmount
            || refund.OrderLedgerReturnedAfter > refund.OrderLedgerCaptured)
        {
            throw Invalid();
        }
    }
    /// <summary>
    /// The proof's resulting payment revision comes from the source evidence, which the refund
    /// check has tied to the previous revision plus one.
    /// </summary>
    private static PosOrderRefundRuntimeLocalPaymentRefundProof CreateLocalPaymentRefundProof(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentRefundOverlayV1 refund,
        HybridEdgePosLocalPaymentSourceEvidenceV1 source)
        => new(refund.OperationId, entry.CommandSha256, entry.ResultSha256, refund.OrderStableSyncId,
            refund.PreviousVersion, refund.ResultingVersion, refund.PaymentSourceOperationId, refund.PreviousPaymentRevision,
            source.PaymentRevision, refund.PaymentTypeStableSyncId, refund.OriginalPaymentReceiptId, refund.OriginalPaymentResultSha256,
            refund.CurrencyCode, refund.CapturedAmount, refund.PreviousReturnedAmount, refund.RefundAmount,
            refund.ResultingReturnedAmount, refund.RemainingReturnCapacity, refund.ChangeAmount,
            refund.OrderLedgerCaptured, refund.OrderLedgerReturnedBefore, refund.OrderLedgerReturnedAfter,
            refund.ResultingPaymentStatus, refund.ResultingOrderStatus, refund.AffectsCashDrawer, refund.OpenOrderTransition);

    /// <summary>
    /// Selects by the pin's bundle type only; the pin's other fields are checked separately by
    /// RequirePin.
    /// </summary>
    private static PosOrderRefundRuntimeArtifact RequireArtifact(ImmutableArray<PosOrderRefundRuntimeArtifact> artifacts, string bundleType)
    {
        // Exactly one artifact per bundle type; zero or duplicates are rejected.
        var matches = artifacts.Where(item => item.Pin.BundleType == bundleType).Take(2).ToArray();
        if (matches.Length != 1) throw Invalid();
        return matches[0];
    }

    /// <summary>
    /// A floor whose order-details section is not available, or has no data, lists no orders here,
    /// so the order is treated as out of floor.
    /// </summary>
    private static bool HasSignedFloorOrder(PosFloorPayloadV2 floor, string orderStableSyncId)
    {
        ArgumentNullException.ThrowIfNull(floor);
        // The order counts as signed only when the order-details section is published and lists it
        // as open.
        return floor.OrderDetails.State == PosBundleSectionStateV1.Available
            && floor.OrderDetails.Data is { } details
            && details.OpenOrders.Any(order => string.Equals(order.SyncId, orderStableSyncId, StringComparison.Ordinal));
    }

    /// <summary>
    /// String fields are compared with ==, which is ordinal and case-sensitive.
    /// </summary>
    private static void RequirePin(PosOrderRefundRuntimeArtifact artifact, int businessId, string nodeId, string userScopeSha256, int roleVersion)
    {
        if (artifact.Pin.BusinessId != businessId || artifact.Pin.NodeId != nodeId || artifact.Pin.UserScopeSha256 != userScopeSha256
            || artifact.Pin.RoleVersion != roleVersion) throw Invalid();
    }

    /// <summary>
    /// Exposes the artifact's immutable byte array as read-only memory over the same storage,
    /// without copying it.
    /// </summary>
    private static ReadOnlyMemory<byte> AsMemory(PosOrderRefundRuntimeArtifact artifact)
        => MemoryMarshal.AsMemory<byte>(ImmutableCollectionsMarshal.AsArray(artifact.CanonicalPayloadUtf8)!);

    private static decimal CapturedAmount(HybridEdgePosPaymentAggregateTransitionV1 transition)
    {
        // Checked subtraction turns an overflow into OverflowException. The sign test then rejects
        // payments whose change uses up the whole amount.
        var captured = checked(transition.Payment.AmountMinor - transition.OrderChangeAmountMinor);
        if (captured <= 0) throw Invalid();
        return FromMinor(captured);
    }
    /// <summary>
    /// Minor units are hundredths, e.g. 12345 becomes 123.45.
    /// </summary>
    private static decimal FromMinor(long value) => Money(value / 100m);
    private static long ToMinor(decimal value)
    {
        // Only non-negative values with at most two decimal places convert, e.g. 12.34 becomes
        // 1234 while 12.345 is rejected.
        if (value < 0m || decimal.Round(value, 2, MidpointRounding.AwayFromZero) != value)
            throw Invalid();
        // For example, 12.30 scales to 1230.00, which truncates to itself and converts to 1230.
        var scaled = value * 100m;
        if (scaled != decimal.Truncate(scaled)) throw Invalid();
        return (long)scaled;
    }
    /// <summary>
    /// Rounds half away from zero to two places; for example, 1.005 becomes 1.01 and 2.344 becomes
    /// 2.34.
    /// </summary>
    private static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// A hash must be exactly 64 lowercase hex characters.
    /// </summary>
    private static bool Sha(string? value) => value is { Length: 64 } && value.All(character => char.IsAsciiHexDigitLower(character));
    /// <summary>
    /// Accepts only the hyphenated form that Guid formats back to the same lowercase text and that
    /// is not Guid.Empty. Uppercase input fails the round trip.
    /// </summary>
    private static bool CanonicalGuid(string? value)
        => Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty
            && value == guid.ToString("D");
    /// <summary>
    /// Requires the category string to be an exact enum member name, then allows Cash or any
    /// category the manual transport profile permits.
    /// </summary>
    private static bool IsRefundSafeLocalTenderCategory(string? category)
    {
        // The round trip rejects numeric strings and case variants that Enum.TryParse would
        // otherwise accept.
        if (!Enum.TryParse<PosPaymentTenderCategory>(category, ignoreCase: false, out var parsed)
            || !string.Equals(parsed.ToString(), category, StringComparison.Ordinal))
        {
            return false;
        }
        return parsed == PosPaymentTenderCategory.Cash
            || PosOrderRefundTransportProfile.Manual.AllowedTenderCategories.Contains(parsed);
    }
    /// <summary>
    /// Every validation failure shares one message; the optional inner exception keeps the original
    /// parse or argument error.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null) => new("The transaction-bound current order-refund state is invalid.", inner);

    /// <summary>
    /// Tries to build the current state from local current-order facts without folding the overlay
    /// chain, and returns null whenever the facts don't fit so callers fall back to the floor path.
    /// Orders with a refund ledger go through the refund history replay or the returns rebuild.
    /// Orders with payments only go through the payment-only path.
    /// </summary>
    private async Task<PosOrderRefundRuntimeCurrentState?> TryResolveLocalCurrentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderId,
        long expectedVersion,
        PosPaymentReversalTargetsPayloadV2 targets,
        string floorSha256,
        string targetsSha256,
        CancellationToken cancellationToken,
        bool closedOutOfFloor = false)
    {
        // Without a kitchen resolver there is no local current path, and the caller falls back to
        // the signed floor.
        if (_localKitchenOrderStateResolver is null)
            return null;
        // A fresh LocalCurrentOrderStore reads the order's facts through the caller's connection
        // and transaction.
        var facts = await new LocalCurrentOrderStore(_database).ReadAsync(
            connection,
            transaction,
            new LocalCurrentOrderKey(businessId, nodeId, orderId),
            null,
            cancellationToken).ConfigureAwait(false);
        // Refund history exists, so the signed chained refund is tried first; only when it yields
        // nothing is the closed-out-of-floor returns path tried, and a deferred signed-anchor
        // fault is rethrown only if both fail.
        if (facts.IsAvailable && !facts.MigrationPending && facts.Current is { } refundedOrder
            && refundedOrder.Revision == expectedVersion && facts.RefundLedgerState == LocalCurrentOrderFactState.Known
            && !facts.RefundLedger.IsDefaultOrEmpty)
        {
            PosOrderRefundRuntimeCurrentState? signedCurrent = null;
            // Holds a malformed-chain fault so the returns fallback still gets a chance; if that
            // fallback also yields nothing, this fault is rethrown with its original stack.
            InvalidDataException? exactSignedAnchorFault = null;
            try
            {
                // Replays the newest anchored local order refund; a result here wins over the
                // returns rebuild.
                signedCurrent = await TryResolveCurrentRefundHistoryAsync(
                    connection, transaction, facts, floorSha256, targetsSha256, cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidDataException ex)
            {
                // Exact malformed evidence for an already chained refund is fail-closed.
                exactSignedAnchorFault = ex;
            }
            if (signedCurrent is not null) return signedCurrent;
            // Only orders absent from the signed floor may be rebuilt from local returns; an order
            // still open in the floor must come from the signed refund chain.
            if (closedOutOfFloor)
            {
                PosOrderRefundRuntimeCurrentState? currentReturns = null;
                try
                {
                    // Any of the four listed exception types from the returns rebuild is swallowed
                    // and treated like a null result.
                    currentReturns = await TryResolveLocalCurrentReturnsAsync(
                        connection, transaction, facts, targets, floorSha256, targetsSha256, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or ArgumentException or OverflowException) { }
                if (currentReturns is not null) return currentReturns;
            }
            // When nothing was resolved and no fault was held, control reaches the payment-only
            // check below, which returns null because the refund ledger is non-empty.
            if (exactSignedAnchorFault is not null)
                ExceptionDispatchInfo.Throw(exactSignedAnchorFault);
        }

        // The payment-only path requires a known, non-empty payment ledger with no refunds,
        // allocations or item returns, and captured amounts summing exactly to AmountPaid; any
        // mismatch yields null so the caller falls back to the signed floor path.
        if (!facts.IsAvailable || facts.MigrationPending || facts.Current is not { } current
            || current.Revision != expectedVersion || facts.PaymentLedger.IsDefaultOrEmpty
            || facts.PaymentLedgerState != LocalCurrentOrderFactState.Known
            || facts.RefundLedgerState != LocalCurrentOrderFactState.Known
            || !facts.RefundLedger.IsEmpty || !facts.RefundPaymentAllocations.IsEmpty || !facts.ItemReturnFacts.IsEmpty
            || current.Items.Any(item => item.ReturnedQuantity != 0m)
            || (!closedOutOfFloor && current.DiscountAmount != 0m)
            || current.AmountPaid > current.FinalAmount
            || facts.PaymentLedger.Any(payment => (payment.SourceKind != "local-operation" && !LocalCurrentOrderSourceKinds.IsHistorical(payment.SourceKind))
                || payment.TenderCategory is "Provider" or "CustomerAccount" or "CustomerCredit" or "Credit"
                || payment.Captured is not > 0m)
            || facts.PaymentLedger.Sum(payment => payment.Captured!.Value) != current.AmountPaid)
            return null;
        // Replays the local order at the expected version with no verified floor, passing
        // closedOutOfFloor through.
        var orderState = await _localKitchenOrderStateResolver.ResolveItemMutationCurrentStateAsync(
            connection, transaction, businessId, nodeId, orderId, expectedVersion, null, cancellationToken, closedOutOfFloor)
            .ConfigureAwait(false);
        // Commission or refund history, or discount or campaign history on an order still in the
        // floor, makes the payment-only path inapplicable. The resolved totals must also match the
        // local current facts.
        if ((!closedOutOfFloor && (orderState.HasDiscountHistory || orderState.Order.HasCampaignHistory))
            || orderState.HasCommissionHistory || orderState.Order.HasRefundHistory
            || orderState.Order.AmountPaid != current.AmountPaid || orderState.Order.FinalAmount != current.FinalAmount
            || orderState.Order.AmountDue != current.AmountDue)
            return null;
        // Finds which payment sources the value ledger records as gift cards, so gift-card
        // payments are recognised even under another tender category.
        var giftSources = await HybridEdgePosPaymentValueLedgerStoreV1.ReadGiftCardSourceIdsAsync(
            connection, transaction, businessId,
            facts.PaymentLedger.Select(payment => payment.SourceOperationId),
            cancellationToken).ConfigureAwait(false);
        // A payment counts as a gift card by its tender category or by a source the value ledger
        // lists.
        var giftCard = (LocalCurrentOrderPaymentLedgerFact payment)
            => payment.TenderCategory == "GiftCard"
            || payment.SourceOperationId is { } sourceId && giftSources.Contains(sourceId);
        // Historical or gift-card payments cannot be bound by local receipts alone, so they must
        // match signed targets one-for-one; historical payments with no signed match end the local
        // path.
        if (facts.PaymentLedger.Any(payment => LocalCurrentOrderSourceKinds.IsHistorical(payment.SourceKind) || giftCard(payment)))
        {
            // Canonical aliases let a signed target's source id match a local payment recorded
            // under another id.
            var aliases = await LocalCurrentOrderStore.ReadCanonicalPaymentAliasesAsync(
                    connection, transaction, facts, cancellationToken).ConfigureAwait(false);
            var combinedState = TryResolveSignedCurrentTenders(
                facts, orderState, targets, aliases, floorSha256, targetsSha256);
            // A full signed match wins outright.
            if (combinedState is not null) return combinedState;
            // Without a signed match, a ledger whose special payments are all gift cards continues
            // to the receipt-based path below, but any historical payment ends the path here.
            if (facts.PaymentLedger.Any(payment => LocalCurrentOrderSourceKinds.IsHistorical(payment.SourceKind)))
                return null;
        }
        // Each payment needs a source operation and a distinct timestamp, because rows are ordered
        // by time and keyed by source below.
        if (facts.PaymentLedger.Any(payment => payment.SourceOperationId is null)
            || facts.PaymentLedger.Select(payment => payment.OccurredAtUtc).Distinct().Count() != facts.PaymentLedger.Length)
            return null;
        // Rows are gathered first so that any missing receipt aborts before evidence is built.
        var historyRows = new List<LocalCurrentPaymentHistoryRow>();
        // Newest payment first, so the authority ordinal assigned below counts from the most
        // recent tender, e.g. three payments get ordinals 1, 2, 3 from newest to oldest.
        foreach (var payment in facts.PaymentLedger.OrderByDescending(item => item.OccurredAtUtc))
        {
            // Gift-card payments are bound through the gift-card receipt read; all others go
            // through the stored payment history receipt.
            var historyRow = await (giftCard(payment)
                    ? ReadLocalGiftCardReceiptAsync(
                        connection, transaction, facts, payment, cancellationToken)
                    : LocalCurrentOrderStore.ReadPaymentHistoryReceiptAsync(
                        connection, transaction, facts.Key, current, payment, cancellationToken))
                .ConfigureAwait(false);
            // A single payment without a receipt makes the whole local path return null.
            if (historyRow is null) return null;
            historyRows.Add(historyRow);
        }
        var tenderFacts = ImmutableArray.CreateBuilder<PosOrderRefundOperationalTenderEvidence>();
        var tenderAuthorities = ImmutableArray.CreateBuilder<PosOrderRefundRuntimeTenderAuthority>();
        foreach (var history in historyRows)
        {
            var payment = history.Payment;
            var isGiftCard = giftCard(payment);
            // Non-null, as guaranteed by the source operation check above.
            var source = payment.SourceOperationId!;
            // SingleOrDefault throws if the signed targets hold two entries for one source at this
            // version, rather than picking one.
            var target = targets.Targets.SingleOrDefault(value => value.OrderStableSyncId == orderId
                && value.SourcePaymentOperationId == source && value.OrderVersion == expectedVersion);
            // A target that disagrees on gift-card, provider or customer-account ledger only
            // disqualifies this path (null), while a disagreement on amount or type below is
            // contradictory evidence and fails closed.
            if (target is not null && (target.RequiresGiftCardLedger != isGiftCard
                || target.LedgerEvidence.HasProviderLedger || target.LedgerEvidence.HasCustomerAccountLedger))
                return null;
            if (target is not null && (target.PaymentTypeStableSyncId != payment.PaymentTypeStableSyncId || target.Amount != payment.Amount
                || target.Currency != payment.CurrencyCode || target.CapturedAmount != payment.Captured
                || target.RefundedAmount != 0m))
                throw Invalid();
            // Every tender here is unrefunded: returned is 0 and remaining capacity equals
            // captured, with the order-wide ledger captured set to AmountPaid.
            tenderFacts.Add(new(source, target?.PaymentRevision ?? 1, payment.PaymentTypeStableSyncId!,
                payment.Amount, payment.CurrencyCode, 2, history.AffectsCashDrawer, "Completed",
                true, false, true, false, isGiftCard, payment.Captured!.Value, 0m, payment.Captured.Value,
                current.AmountPaid, 0m));
            // Signed receipt identity wins over the local history row when a target exists.
            tenderAuthorities.Add(new(source, tenderAuthorities.Count + 1,
                target?.OriginalPaymentReceiptId ?? history.ReceiptId,
                target?.OriginalPaymentResultSha256 ?? history.ResultSha256));
        }
        // The last argument is null because this path has no item or tender returns.
        return PosOrderRefundRuntimeAdapter.CreateLocalCurrentState(
            orderState, tenderFacts.ToImmutable(), tenderAuthorities.ToImmutable(),
            floorSha256, targetsSha256, null);
    }

    /// <summary>
    /// Forwards to the store's gift-card receipt read with this instance's overlay store.
    /// </summary>
    private Task<LocalCurrentPaymentHistoryRow?> ReadLocalGiftCardReceiptAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderReadResult facts,
        LocalCurrentOrderPaymentLedgerFact payment,
        CancellationToken cancellationToken)
        => LocalCurrentOrderStore.ReadGiftCardReceiptAsync(_overlayStore, connection, transaction, facts, payment, cancellationToken);

    /// <summary>
    /// Builds the local current state entirely from signed reversal targets when they account for
    /// every local payment one-for-one. The local ledger is used only for matching.
    /// </summary>
    private static PosOrderRefundRuntimeCurrentState? TryResolveSignedCurrentTenders(
        LocalCurrentOrderReadResult facts,
        PosOrderItemCancelSnapshot current,
        PosPaymentReversalTargetsPayloadV2 targets,
        IReadOnlyDictionary<string, string> aliases,
        string floorSha256,
        string targetsSha256)
    {
        // Non-null because the caller reaches this only when facts.Current matched.
        var order = facts.Current!;
        var orderTargets = targets.Targets.Where(target => target.OrderStableSyncId == order.OrderStableSyncId).ToArray();
        // Signed targets must cover every ledger payment exactly once and agree with the local
        // order's version, status and totals; any disagreement returns null rather than mixing
        // sources.
        if (orderTargets.Length != facts.PaymentLedger.Length || orderTargets.Length == 0
            || orderTargets.Any(target => target.OrderVersion != order.Revision || target.OrderStatus != order.Status
                || target.OrderFinalAmount != order.FinalAmount || target.OrderAmountPaid != order.AmountPaid
                || target.OrderAmountDue != order.AmountDue || target.CollectionMode != "manual-external-record"
                || target.IsReversed || !target.IsCollectingTender || target.TenderStatus != "Completed"
                || target.RefundedAmount != 0m || target.LedgerEvidence.HasProviderLedger
                || target.LedgerEvidence.HasCustomerAccountLedger || !target.LedgerEvidence.IsLedgerTruthVerified
                || target.LedgerEvidence.TotalCaptured != order.AmountPaid || target.LedgerEvidence.TotalReturned != 0m)
            || orderTargets.Sum(target => target.CapturedAmount) != order.AmountPaid)
        {
            return null;
        }
        var matchedPayments = new HashSet<string>(StringComparer.Ordinal);
        foreach (var target in orderTargets)
        {
            // A signed source may appear locally under a canonical alias; either the source id or
            // the aliased payment id counts as a match, but more than one match is refused.
            aliases.TryGetValue(target.SourcePaymentOperationId, out var historicalEntry);
            // Take(2) is enough to tell a unique match from an ambiguous one.
            var matches = facts.PaymentLedger.Where(payment => payment.SourceOperationId == target.SourcePaymentOperationId
                || historicalEntry is not null && payment.PaymentStableSyncId == historicalEntry).Take(2).ToArray();
            // Adding to matchedPayments stops two targets from claiming the same local payment.
            if (matches.Length != 1 || !matchedPayments.Add(matches[0].PaymentStableSyncId)
                || matches[0].PaymentTypeStableSyncId != target.PaymentTypeStableSyncId || matches[0].Amount != target.Amount
                || matches[0].Captured != target.CapturedAmount || matches[0].CurrencyCode != target.Currency)
            {
                return null;
            }
        }
        // Tender evidence restates each target with nothing returned and remaining capacity equal
        // to captured. Authorities use each target's own allocation ordinal and receipt binding.
        return PosOrderRefundRuntimeAdapter.CreateLocalCurrentState(
            current,
            orderTargets.Select(target => new PosOrderRefundOperationalTenderEvidence(
                target.SourcePaymentOperationId, target.PaymentRevision, target.PaymentTypeStableSyncId, target.Amount,
                target.Currency, 2, target.AffectsCashDrawer, target.TenderStatus, target.IsCollectingTender, target.IsReversed,
                target.LedgerEvidence.IsLedgerTruthVerified, target.LedgerEvidence.HasProviderLedger, target.RequiresGiftCardLedger,
                target.CapturedAmount, 0m, target.CapturedAmount, target.LedgerEvidence.TotalCaptured, 0m)).ToImmutableArray(),
            orderTargets.Select(target => new PosOrderRefundRuntimeTenderAuthority(
                target.SourcePaymentOperationId, target.RefundAllocationOrdinal,
                target.OriginalPaymentReceiptId, target.OriginalPaymentResultSha256)).ToImmutableArray(),
            floorSha256, targetsSha256, null);
    }

    /// <summary>
    /// Rebuilds the current state from the newest anchored local order refund. It reloads the
    /// stored base the refund was accepted against and reapplies the refund with Apply. The result
    /// must then equal the local current order in every compared field.
    /// </summary>
    private async Task<PosOrderRefundRuntimeCurrentState?> TryResolveCurrentRefundHistoryAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderReadResult facts,
        string floorSha256,
        string targetsSha256,
        CancellationToken cancellationToken)
    {
        // Non-null because the caller reaches this only with facts.Current set.
        var current = facts.Current!;
        // Newest completed local order refund first; the first one whose overlay entry carries a
        // local current base decides the result.
        foreach (var refund in facts.RefundLedger.OrderByDescending(value => value.OccurredAtUtc))
        {
            // Reversals, non-local refunds and refunds without a source operation are skipped, so
            // an older order refund may end up being the one used.
            if (refund.SourceKind != "local-operation" || refund.RefundKind != LocalCurrentOrderRefundKind.Order
                || refund.SourceOperationId is null) continue;
            // Looks up the overlay entry recorded for this refund's operation.
            var entry = await _overlayStore.ReadExactCurrentRefundEntryAsync(
                connection, transaction, facts.Key.BusinessId, facts.Key.NodeId, facts.Key.OrderStableSyncId,
                refund.SourceOperationId, cancellationToken).ConfigureAwait(false);
            // An entry newer than the current revision cannot describe this state and is skipped
            // rather than rejected.
            if (entry is null || entry.ResultingAggregateVersion > current.Revision) continue;
            // ParseOrderRefund throws if the entry and its payload disagree, which ends the search
            // instead of skipping to an older refund.
            var refundOverlay = ParseOrderRefund(entry);
            // A refund overlay without a stored local current base is not an anchor, so the next
            // older refund is tried.
            if (refundOverlay.LocalCurrentBase is not { } priorState)
                continue;
            // From here on the refund is anchored, so any mismatch with the ledger row throws
            // instead of falling through to an older refund.
            if (entry.ResultSha256 != refund.ResultSha256
                || refundOverlay.RefundAmount != refund.Amount
                || refundOverlay.CurrencyCode != refund.CurrencyCode
                || refund.Status != "Completed")
            {
                throw Invalid();
            }
            // The protected command is needed to look up the stored refund base, which is keyed by
            // that command.
            var command = await _overlayStore.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                connection, transaction, entry, cancellationToken).ConfigureAwait(false);
            var baseline = await _overlayStore.ReadExactRefundLocalCurrentBaseAsync(connection, transaction, command, cancellationToken).ConfigureAwait(false);
            // The stored baseline must hash to the same snapshot the overlay recorded, so
            // replaying the refund reproduces the exact state it was accepted against.
            if (baseline is null || baseline.Snapshot.SnapshotSha256 != priorState.Snapshot.SnapshotSha256)
                throw Invalid();
            // Replaying the refund over the reloaded base yields the state right after that
            // refund.
            var state = Apply(baseline, entry);
            // Requires the replayed state to be bound to this order at the entry's resulting
            // version.
            PosOrderRefundRuntimeAdapter.RequireCurrentStateBinding(
                state, state, current.OrderStableSyncId, entry.ResultingAggregateVersion);
            // The replayed state must equal the local current order field by field, including each
            // item line and the total returned across tenders against the refund ledger sum.
            if (facts.PaymentLedgerState != LocalCurrentOrderFactState.Known
                || state.Snapshot.AmountPaid != current.AmountPaid
                || state.Snapshot.AmountDue != current.AmountDue
                || state.Snapshot.FinalAmount != current.FinalAmount
                || state.Snapshot.OrderStatus != current.Status
                || state.Snapshot.TotalAmount != current.TotalAmount
                || state.Snapshot.ChangeAmount != current.ChangeAmount
                || state.Snapshot.CurrencyCode != current.CurrencyCode
                || state.Snapshot.OrderType != current.OrderType
                || state.Snapshot.ActiveManualDiscountAmount + state.Snapshot.ActiveCampaignDiscountAmount != current.DiscountAmount
                || state.Snapshot.DeliveryStatus != current.DeliveryStatus
                || state.Snapshot.IsActuallyDelivered != current.IsActuallyDelivered
                || state.Snapshot.IsDeliveryWorkflowBypassed != current.IsDeliveryWorkflowBypassed
                || state.Snapshot.Tenders.Sum(item => item.AlreadyReturnedAmount)
                    != facts.RefundLedger.Sum(value => value.Amount)
                || state.Snapshot.Items.Length != current.Items.Length
                || state.Snapshot.Items.Any(item => !current.Items.Any(value =>
                    value.OrderItemStableSyncId == item.OrderItemStableSyncId
                    && value.Revision == item.Version && value.Quantity == item.Quantity
                    && value.QuantityPaid == item.QuantityPaid && value.TotalPrice == item.TotalPrice
                    && value.Status == item.Status && value.PreparationStatus == item.PreparationStatus
                    && value.ReturnedQuantity == item.ReturnedQuantity)))
            {
                throw Invalid();
            }
            // The order moved past the refund entry; only the historical imported source with a
            // matching logical revision may be rebased forward, otherwise null lets other paths
            // decide.
            if (current.Revision > entry.ResultingAggregateVersion)
            {
                // Only the historical imported-payment source may use the current logical receipt revision.
                if (facts.LogicalCanonicalRevision != current.Revision
                    || facts.SourceKind != "historical-api-domain-v1")
                {
                    // Returning null here rather than throwing leaves the caller free to try the
                    // returns rebuild.
                    return null;
                }
                state = PosOrderRefundRuntimeAdapter.RebaseVerifiedLocalCurrentOrderVersion(
                    state, current.Revision);
            }
            // The state is rebound to the hashes of the payloads passed to this call.
            return state with { BaseFloorPayloadSha256 = floorSha256, BaseReversalTargetsPayloadSha256 = targetsSha256 };
        }
        // No anchored local order refund was found.
        return null;
    }
    /// <summary>
    /// Rebuilds the current state of an order absent from the floor from local payment, refund and
    /// item-return facts. Each tender is confirmed against signed targets where they exist, and any
    /// misfit returns null.
    /// </summary>
    private async Task<PosOrderRefundRuntimeCurrentState?> TryResolveLocalCurrentReturnsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderReadResult facts,
        PosPaymentReversalTargetsPayloadV2 targets,
        string floorSha256,
        string targetsSha256,
        CancellationToken cancellationToken)
    {
        // Returns rebuild accepts only local-operation payments and refunds in the order currency,
        // item returned quantities that equal the sum of their return facts, and distinct payment
        // timestamps.
        if (_localKitchenOrderStateResolver is null || facts.Current is not { } order
            || facts.PaymentLedgerState != LocalCurrentOrderFactState.Known
            || facts.RefundLedgerState != LocalCurrentOrderFactState.Known
            || facts.PaymentLedger.IsDefaultOrEmpty || facts.RefundLedger.IsDefaultOrEmpty
            || facts.RefundPaymentAllocations.IsDefault || facts.ItemReturnFacts.IsDefault
            || order.AmountPaid > order.FinalAmount
            || order.Items.Any(item => item.ReturnedQuantity is null
                || item.ReturnedQuantity < 0m || item.ReturnedQuantity > item.Quantity
                || facts.ItemReturnFacts.Where(value => value.OrderItemStableSyncId == item.OrderItemStableSyncId)
                    .Sum(value => value.ReturnedQuantity) != item.ReturnedQuantity)
            || facts.PaymentLedger.Any(payment => payment.SourceKind != "local-operation"
                || payment.SourceOperationId is null || payment.PaymentTypeStableSyncId is null
                || payment.TenderCategory is "Provider" or "CustomerAccount" or "CustomerCredit" or "Credit" or "GiftCard"
                || payment.Captured is not > 0m || payment.CurrencyCode != order.CurrencyCode)
            || facts.RefundLedger.Any(refund => refund.SourceKind != "local-operation"
                || refund.SourceOperationId is null || refund.Amount <= 0m || refund.CurrencyCode != order.CurrencyCode
                || !(refund.RefundKind == LocalCurrentOrderRefundKind.Order && refund.Status == "Completed"
                    || refund.RefundKind == LocalCurrentOrderRefundKind.Reversal && refund.Status == "Accepted"))
            || facts.PaymentLedger.Select(payment => payment.OccurredAtUtc).Distinct().Count() != facts.PaymentLedger.Length)
            return null;
        var giftSources = await HybridEdgePosPaymentValueLedgerStoreV1.ReadGiftCardSourceIdsAsync(
            connection, transaction, facts.Key.BusinessId,
            facts.PaymentLedger.Select(payment => payment.SourceOperationId),
            cancellationToken).ConfigureAwait(false);
        // Gift-card sources detected through the value ledger are excluded even when the tender
        // category does not say GiftCard.
        if (facts.PaymentLedger.Any(payment => giftSources.Contains(payment.SourceOperationId!)))
            return null;

        // Keyed by payment source: the amount returned to that payment and whether it was
        // reversed.
        var returnedByPayment = new Dictionary<string, (decimal Returned, bool Reversed)>(StringComparer.Ordinal);
        var tenderReturns = ImmutableArray.CreateBuilder<PosOrderRefundRuntimeLocalCurrentTenderReturn>();
        foreach (var payment in facts.PaymentLedger)
        {
            var source = payment.SourceOperationId!;
            // Resolves the returns and reversal that the refund facts attribute to this payment;
            // null means they cannot be pinned to it exactly.
            var paymentReturns = LocalCurrentOrderStore.ResolveExactPaymentReturns(facts, payment);
            // A reversed payment must be returned in full, e.g. captured 50.00 needs a return of
            // exactly 50.00.
            if (paymentReturns is null || (paymentReturns.Reversed && paymentReturns.Amount != payment.Captured))
                return null;
            returnedByPayment[source] = (paymentReturns.Amount, paymentReturns.Reversed);
            // Payments with nothing returned add no tender return entry but still count in the
            // totals.
            if (paymentReturns.Amount > 0m)
                tenderReturns.Add(new(source, paymentReturns.Amount, paymentReturns.Reversed));
        }
        // Per-payment returns must sum to the refund ledger, and non-reversed captures must sum to
        // AmountPaid; e.g. payments 30 and 20 with the 20 reversed leave AmountPaid 30.
        if (returnedByPayment.Values.Sum(value => value.Returned) != facts.RefundLedger.Sum(value => value.Amount)
            || facts.PaymentLedger.Where(payment => !returnedByPayment[payment.SourceOperationId!].Reversed).Sum(payment => payment.Captured!.Value) != order.AmountPaid)
            return null;

        // The order is replayed at its current revision with the out-of-floor flag set, consistent
        // with its caller, which runs this only for orders out of the floor.
        var current = await _localKitchenOrderStateResolver.ResolveItemMutationCurrentStateAsync(
            connection, transaction, facts.Key.BusinessId, facts.Key.NodeId, order.OrderStableSyncId,
            order.Revision, null, cancellationToken, true).ConfigureAwait(false);
        // Commission history, or totals that differ from the local facts, end the rebuild.
        if (current.HasCommissionHistory || current.Order.AmountPaid != order.AmountPaid
            || current.Order.FinalAmount != order.FinalAmount || current.Order.AmountDue != order.AmountDue)
            return null;
        var lines = current.Order.Items.Select(item => item.OrderItemStableSyncId).ToHashSet(StringComparer.Ordinal);
        // Only items with a returned quantity become item returns, sorted by id.
        var itemReturns = order.Items.Where(item => item.ReturnedQuantity > 0m)
            .OrderBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal)
            .Select(item => new PosOrderRefundRuntimeLocalCurrentItemReturn(item.OrderItemStableSyncId, item.ReturnedQuantity!.Value))
            .ToImmutableArray();
        // Every returned item must still exist on the resolved order, and at least one item or
        // tender return must exist for this to count as a returns state.
        if (itemReturns.Any(item => !lines.Contains(item.OrderItemStableSyncId)) || (itemReturns.IsEmpty && tenderReturns.Count == 0))
            return null;

        // Order-wide totals are summed once and repeated on every tender, so all tenders carry the
        // same figures as RequireCurrentLedger checks.
        var ledgerCaptured = facts.PaymentLedger.Sum(payment => payment.Captured!.Value);
        var ledgerReturned = returnedByPayment.Values.Sum(value => value.Returned);
        var tenderFacts = ImmutableArray.CreateBuilder<PosOrderRefundOperationalTenderEvidence>();
        var tenderAuthorities = ImmutableArray.CreateBuilder<PosOrderRefundRuntimeTenderAuthority>();
        // Newest payment first, so the authority ordinals count from the most recent tender, as in
        // the payment-only path.
        foreach (var payment in facts.PaymentLedger.OrderByDescending(item => item.OccurredAtUtc))
        {
            var historyRow = await LocalCurrentOrderStore.ReadPaymentHistoryReceiptAsync(
                connection, transaction, facts.Key, order, payment, cancellationToken).ConfigureAwait(false);
            // A payment without a history receipt ends the rebuild.
            if (historyRow is null) return null;
            var source = payment.SourceOperationId!;
            var (returned, reversed) = returnedByPayment[source];
            var captured = payment.Captured!.Value;
            var targetReturns = targets.Targets.Where(value => value.OrderStableSyncId == order.OrderStableSyncId
                && value.SourcePaymentOperationId == source && value.OrderVersion == order.Revision).Take(2).ToArray();
            // Two signed targets for one source, or a target that disagrees on ledger kind,
            // amounts or reversal, disqualify the rebuild; the refunded amount is compared only
            // for tenders that are not reversed.
            if (targetReturns.Length > 1 || targetReturns.Length == 1 && (targetReturns[0].RequiresGiftCardLedger
                || targetReturns[0].LedgerEvidence.HasProviderLedger || targetReturns[0].LedgerEvidence.HasCustomerAccountLedger
                || targetReturns[0].PaymentTypeStableSyncId != payment.PaymentTypeStableSyncId || targetReturns[0].Amount != payment.Amount
                || targetReturns[0].Currency != payment.CurrencyCode || targetReturns[0].CapturedAmount != captured
                || targetReturns[0].IsReversed != reversed || (!reversed && targetReturns[0].RefundedAmount != returned)))
                return null;
            // Remaining capacity is captured minus returned; for example, 50.00 captured with
            // 20.00 returned gives 30.00. The revision comes from the signed target when there is
            // one.
            tenderFacts.Add(new(source, targetReturns.Length == 1 ? targetReturns[0].PaymentRevision : 1, payment.PaymentTypeStableSyncId!,
                payment.Amount, payment.CurrencyCode, 2, historyRow.AffectsCashDrawer, "Completed",
                true, reversed, true, false, false, captured, returned, captured - returned,
                ledgerCaptured, ledgerReturned));
            // The signed receipt identity is used when a target exists, otherwise the local
            // history row's.
            tenderAuthorities.Add(new(source, tenderAuthorities.Count + 1,
                targetReturns.Length == 1 ? targetReturns[0].OriginalPaymentReceiptId : historyRow.ReceiptId,
                targetReturns.Length == 1 ? targetReturns[0].OriginalPaymentResultSha256 : historyRow.ResultSha256));
        }
        // Tender returns are sorted by source id ordinally so the resulting state does not depend
        // on ledger order.
        return PosOrderRefundRuntimeAdapter.CreateLocalCurrentState(
            current, tenderFacts.ToImmutable(), tenderAuthorities.ToImmutable(), floorSha256, targetsSha256,
            new(itemReturns, tenderReturns.ToImmutable().Sort(static (left, right) =>
                string.CompareOrdinal(left.PaymentSourceOperationId, right.PaymentSourceOperationId))));
    }
}

/*
 * Checks whether financial overlay entries on an order aggregate can be backed by signed bundle
 * data or by the local active chain. The covered entries are manual or cash payments, payment
 * reversals and refunds, and order refunds. Pure predicates sort entries into payment and
 * order-refund kinds and detect chains that mix both. The async readers follow a fixed order:
 * require the command's pins, load exact verified bundle generations through the caller's SQLite
 * connection and transaction, then parse them against the command's business, user scope and role
 * version. They then compare the rebuilt order state field by field with the overlay entry,
 * answering with false or null on a failed proof and throwing InvalidCurrentLocalOverlay when the
 * command contradicts its own entry.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    /// <summary>
    /// Answers true only when the candidate and its earlier same-aggregate entries contain both a
    /// payment-type financial entry and an order-refund entry. Example: a cash payment ending at
    /// version 3, then an order refund whose previous version is 3, gives true.
    /// </summary>
    private static bool HasPotentialMixedFloorFinancialPrefix(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        HybridEdgeAggregateOverlayEntryV2 candidate)
    {
        ArgumentNullException.ThrowIfNull(aggregateEntries);
        ArgumentNullException.ThrowIfNull(candidate);
        // The candidate seeds both flags, so a refund candidate needs only one earlier payment
        // entry for the result to be true.
        var hasFinancialPrefix = IsFloorPaymentFinancialEntry(candidate);
        var hasRefundPrefix = IsFloorOrderRefundEntry(candidate);
        foreach (var prior in aggregateEntries)
        {
            // Only entries on the same aggregate count, and only those whose resulting version is
            // at or below the version the candidate builds on. Later entries cannot form part of
            // the candidate's prefix.
            if (!string.Equals(prior.AggregateId, candidate.AggregateId, StringComparison.Ordinal)
                || prior.ResultingAggregateVersion > candidate.PreviousAggregateVersion)
                continue;
            hasFinancialPrefix |= IsFloorPaymentFinancialEntry(prior);
            hasRefundPrefix |= IsFloorOrderRefundEntry(prior);
            // Returns as soon as both kinds are seen. An empty list, or a prefix holding only one
            // kind, falls through to false.
            if (hasFinancialPrefix && hasRefundPrefix)
                return true;
        }
        return false;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is two alternatives on an order aggregate: a
    /// created or reversed payment carrying the payment-state payload, or a payment refund carrying
    /// the payment-refund payload.
    /// </summary>
    private static bool IsFloorPaymentFinancialEntry(HybridEdgeAggregateOverlayEntryV2 entry)
        => entry.AggregateType == "order"
           && entry.CommandType is "payment.manual-created" or "payment.cash-created" or "payment.reversed"
           && entry.PayloadKind == "pos-order-payment-state-v1"
           || entry.AggregateType == "order"
           && entry.CommandType == "payment.refunded"
           && entry.PayloadKind == "pos-payment-refund-v1";

    /// <summary>
    /// An order-level refund, kept apart from payment refunds so that a mixed prefix can be
    /// detected.
    /// </summary>
    private static bool IsFloorOrderRefundEntry(HybridEdgeAggregateOverlayEntryV2 entry)
        => entry.AggregateType == "order"
           && entry.CommandType == "order.refunded"
           && entry.PayloadKind == "pos-order-refund-v1";

    /// <summary>
    /// Accepts exactly the command types that TryReadFloorOmissionFinancialSignedRootAsync can
    /// rebuild a signed root for. Reversed and refunded payments never qualify. The payment branch
    /// tests command type and payload kind but not aggregate type.
    /// </summary>
    private static bool CanSupplyFloorOmissionFinancialRoot(
        HybridEdgeAggregateOverlayEntryV2 entry)
        => IsFloorOrderRefundEntry(entry)
           || entry.CommandType is "payment.manual-created" or "payment.cash-created"
              && entry.PayloadKind == "pos-order-payment-state-v1";

    /// <summary>
    /// Proves a payment return by locating its source payment, either on the local active chain or
    /// in the signed reversal targets, and then requiring the resolver's evidence to match the
    /// command's source binding field by field.
    /// </summary>
    private async Task<bool> HasExactMixedPaymentReturnSourceProofAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeTypedPosCommandV2 command,
        LocalNodeEdgeBundleCacheStore cacheStore,
        HybridEdgeBundleVerifier bundleVerifier,
        CancellationToken cancellationToken)
    {
        // Without a configured resolver no source evidence can be fetched, so the proof answers
        // false instead of failing.
        if (_localPaymentSourceEvidenceResolver is null)
            return false;
        // The pins must pass their checks before any bundle generation is read from the cache.
        RequireVerifiedCurrentPaymentReturnPins(
            command,
            entry,
            businessId,
            nodeId,
            out var policyPin,
            out var targetsPin);
        var sourceBinding = ReadCurrentPaymentReturnSourceBinding(command, entry);
        using var policy = await cacheStore.ReadExactVerifiedGenerationAsync(
            connection,
            transaction,
            command,
            policyPin,
            bundleVerifier,
            cancellationToken).ConfigureAwait(false);
        using var targets = await cacheStore.ReadExactVerifiedGenerationAsync(
            connection,
            transaction,
            command,
            targetsPin,
            bundleVerifier,
            cancellationToken).ConfigureAwait(false);
        // Both payloads are parsed against the command's own business, user scope and role
        // version. The targets validator also takes the bundle's issue time.
        var policyPayload = PosPaymentPolicyPayloadV1Validator.ParseAndValidate(
            policy.CanonicalPayloadUtf8,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion);
        var targetsPayload = PosPaymentReversalTargetsPayloadV2Validator.ParseAndValidate(
            targets.CanonicalPayloadUtf8,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion,
            targets.IssuedAtUtc);
        // Take(2) is enough to tell zero, one or several chain entries carrying the source
        // operation id. The only goal is to detect ambiguity.
        var activeChain = (await _store.ReadActiveChainAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            "order",
            entry.AggregateId,
            cancellationToken).ConfigureAwait(false))
            .Where(candidate => string.Equals(
                candidate.OperationId,
                sourceBinding.PaymentSourceOperationId,
                StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        long sourceVersion;
        if (activeChain.Length == 1)
        {
            var candidate = activeChain[0];
            // The chain entry must be a created manual or cash payment with a version strictly
            // between 0 and long.MaxValue, no later than the version the return builds on.
            // Example: with PreviousAggregateVersion 7, a source at version 5 passes and one at
            // version 8 fails.
            if (candidate.CommandType is not ("payment.manual-created" or "payment.cash-created")
                || !string.Equals(
                    candidate.PayloadKind,
                    "pos-order-payment-state-v1",
                    StringComparison.Ordinal)
                || candidate.ResultingAggregateVersion <= 0
                || candidate.ResultingAggregateVersion == long.MaxValue
                || candidate.ResultingAggregateVersion > entry.PreviousAggregateVersion)
            {
                return false;
            }
            sourceVersion = candidate.ResultingAggregateVersion;
        }
        else if (activeChain.Length == 0)
        {
            // When the source payment is absent from the active chain, the signed reversal targets
            // must name it instead, capped at the same previous version.
            var target = FindExactMixedSignedPaymentSourceTarget(
                targetsPayload,
                entry.AggregateId,
                sourceBinding,
                entry.PreviousAggregateVersion);
            if (target is null)
                return false;
            sourceVersion = target.OrderVersion;
        }
        else
        {
            // Two or more chain entries with the same operation id are ambiguous, so no proof is
            // given.
            return false;
        }
        var source = await _localPaymentSourceEvidenceResolver.ResolveAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            entry.AggregateId,
            sourceBinding.PaymentSourceOperationId,
            sourceVersion,
            policyPayload,
            sourceBinding.PaymentTypeStableSyncId,
            targetsPayload,
            cancellationToken).ConfigureAwait(false);
        // The evidence must sit exactly at the chosen source version. Its own SourceOrderVersion
        // must fall in 1..sourceVersion, so for sourceVersion 5, values 1 to 5 pass and 0 or 6
        // fail. Every identity, revision, receipt and result hash must also equal the binding.
        return source is not null
               && source.OrderVersion == sourceVersion
               && source.SourceOrderVersion > 0
               && source.SourceOrderVersion <= sourceVersion
               && string.Equals(source.OrderStableSyncId, entry.AggregateId, StringComparison.Ordinal)
               && string.Equals(source.SourcePaymentOperationId,
                   sourceBinding.PaymentSourceOperationId,
                   StringComparison.Ordinal)
               && string.Equals(source.PaymentTypeStableSyncId,
                   sourceBinding.PaymentTypeStableSyncId,
                   StringComparison.Ordinal)
               && source.PaymentRevision == sourceBinding.ExpectedPaymentRevision
               && string.Equals(source.OriginalPaymentReceiptId,
                   sourceBinding.OriginalPaymentReceiptId,
                   StringComparison.Ordinal)
               && FixedSha(source.OriginalPaymentResultSha256,
                   sourceBinding.OriginalPaymentResultSha256);
    }

    /// <summary>
    /// Returns the single signed target for this order and source payment operation, and only when
    /// all of its fields agree with the binding. Otherwise it returns null.
    /// </summary>
    private static PosPaymentReversalTargetV2? FindExactMixedSignedPaymentSourceTarget(
        PosPaymentReversalTargetsPayloadV2 targets,
        string orderStableSyncId,
        CurrentPaymentReturnSourceBinding sourceBinding,
        long maximumOrderVersion)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(sourceBinding);
        var matches = targets.Targets
            .Where(candidate => string.Equals(
                       candidate.OrderStableSyncId,
                       orderStableSyncId,
                       StringComparison.Ordinal)
                   && string.Equals(
                       candidate.SourcePaymentOperationId,
                       sourceBinding.PaymentSourceOperationId,
                       StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // No match and more than one match both yield null, so a duplicated target cannot be
        // picked arbitrarily.
        if (matches.Length != 1)
            return null;
        var candidate = matches[0];
        // The order version must lie in 1..maximumOrderVersion and not equal long.MaxValue.
        // Example: a maximum of 7 accepts 7 and rejects 8.
        return candidate.OrderVersion > 0
               && candidate.OrderVersion != long.MaxValue
               && candidate.OrderVersion <= maximumOrderVersion
               && string.Equals(candidate.PaymentTypeStableSyncId,
                   sourceBinding.PaymentTypeStableSyncId,
                   StringComparison.Ordinal)
               && candidate.PaymentRevision == sourceBinding.ExpectedPaymentRevision
               && string.Equals(candidate.OriginalPaymentReceiptId,
                   sourceBinding.OriginalPaymentReceiptId,
                   StringComparison.Ordinal)
               && FixedSha(candidate.OriginalPaymentResultSha256,
                   sourceBinding.OriginalPaymentResultSha256)
            ? candidate
            : null;
    }

    /// <summary>
    /// Compares two rebuilt order states. The normalized order hash is supplied by the caller and
    /// checked only against right.Order, while the id, version and four flags are compared directly
    /// between left and right.
    /// </summary>
    private static bool HasEquivalentFloorOmissionFinancialRoot(
        HybridEdgeCurrentOrderStateV1 left,
        HybridEdgeCurrentOrderStateV1 right,
        string normalizedOrderSha256)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        return string.Equals(
                    left.Order.OrderStableSyncId,
                    right.Order.OrderStableSyncId,
                    StringComparison.Ordinal)
               && left.Order.Version == right.Order.Version
               && FixedSha(
                   normalizedOrderSha256,
                   PosPaymentCreateKernel.ComputeNormalizedOrderSha256(right.Order))
               && left.HasCustomerOrOpenAccountLedgerHistory
                  == right.HasCustomerOrOpenAccountLedgerHistory
               && left.IsCourierCollection == right.IsCourierCollection
               && left.HasUnsupportedPaymentHistory
                  == right.HasUnsupportedPaymentHistory
               && left.IsLocallyCreated == right.IsLocallyCreated;
    }

    /// <summary>
    /// True for either financial kind, the payment-type entries or the order refund.
    /// </summary>
    private static bool IsFloorFinancialEntry(HybridEdgeAggregateOverlayEntryV2 entry)
        => IsFloorPaymentFinancialEntry(entry) || IsFloorOrderRefundEntry(entry);

    /// <summary>
    /// Picks the signed-root reader by command type alone. Payment reversals, payment refunds and
    /// any other type give null, which matches CanSupplyFloorOmissionFinancialRoot.
    /// </summary>
    private async Task<HybridEdgeCurrentOrderStateV1?> TryReadFloorOmissionFinancialSignedRootAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeTypedPosCommandV2 command,
        LocalNodeEdgeBundleCacheStore cacheStore,
        HybridEdgeBundleVerifier bundleVerifier,
        CancellationToken cancellationToken)
    {
        return entry.CommandType switch
        {
            "payment.manual-created" or "payment.cash-created"
                => await ReadFloorOmissionPaymentSignedRootAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    entry,
                    command,
                    cacheStore,
                    bundleVerifier,
                    cancellationToken).ConfigureAwait(false),
            "order.refunded"
                => await ReadFloorOmissionRefundSignedRootAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    entry,
                    command,
                    cacheStore,
                    bundleVerifier,
                    cancellationToken).ConfigureAwait(false),
            _ => null
        };
    }

    /// <summary>
    /// Rebuilds the signed order state a created payment was based on, from the floor and payment
    /// open-orders bundles the command pins.
    /// </summary>
    private async Task<HybridEdgeCurrentOrderStateV1?> ReadFloorOmissionPaymentSignedRootAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeTypedPosCommandV2 command,
        LocalNodeEdgeBundleCacheStore cacheStore,
        HybridEdgeBundleVerifier bundleVerifier,
        CancellationToken cancellationToken)
    {
        RequireVerifiedCurrentPaymentFloorPins(
            command,
            entry,
            businessId,
            nodeId,
            entry.AggregateId,
            out var floorPin,
            out var paymentOpenOrdersPin);
        // The protected command must parse to a draft for this exact order whose expected version
        // equals the entry's previous version. Otherwise the command and its overlay entry
        // disagree, and that is an error, not a false result.
        if (!HybridEdgePosPaymentCommandParserV2.TryParseProtectedCommand(command, out var draft) || draft is null
            || !string.Equals(draft.OrderStableSyncId, entry.AggregateId, StringComparison.Ordinal)
            || draft.ExpectedOrderVersion != entry.PreviousAggregateVersion)
        {
            throw InvalidCurrentLocalOverlay();
        }
        // Counts pins of the customer read bundle, again stopping at two since only zero, one or
        // more matter.
        var optionalFloor = command.BundlePins.Where(pin =>
                string.Equals(pin.BundleType, "pos-customer-read-v1", StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // A draft without a customer financial mutation must carry no customer pin, and a draft
        // with one must carry exactly one. Any other combination throws.
        if (draft.CustomerFinancialMutation is null && optionalFloor.Length != 0
            || draft.CustomerFinancialMutation is not null && optionalFloor.Length != 1)
        {
            throw InvalidCurrentLocalOverlay();
        }
        using var floor = await cacheStore.ReadExactVerifiedGenerationAsync(
            connection,
            transaction,
            command,
            floorPin,
            bundleVerifier,
            cancellationToken).ConfigureAwait(false);
        using var paymentFloor = await cacheStore.ReadExactVerifiedGenerationAsync(
            connection,
            transaction,
            command,
            paymentOpenOrdersPin,
            bundleVerifier,
            cancellationToken).ConfigureAwait(false);
        // Both generations are wrapped in one set so the resolver reads the signed base from the
        // floor and payment open-orders data together.
        using var floorSet = new HybridEdgeCommandJournalV2ExactGenerationSet(
            ImmutableArray.Create(floor, paymentFloor));
        var signedBase = HybridEdgeCurrentPaymentOrderStateResolver.RequireReadSignedBase(
            command,
            floorSet);
        // A signed base for a different order is discarded as null and does not throw.
        return signedBase is not null
               && string.Equals(signedBase.Order.OrderStableSyncId,
                   entry.AggregateId,
                   StringComparison.Ordinal)
            ? signedBase
            : null;
    }

    /// <summary>
    /// Rebuilds the signed order state an order refund was based on, from the floor and
    /// reversal-targets bundles. It cross-checks the floor's open-order snapshot against the refund
    /// runtime's view of the same order.
    /// </summary>
    private async Task<HybridEdgeCurrentOrderStateV1?> ReadFloorOmissionRefundSignedRootAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeTypedPosCommandV2 command,
        LocalNodeEdgeBundleCacheStore cacheStore,
        HybridEdgeBundleVerifier bundleVerifier,
        CancellationToken cancellationToken)
    {
        RequireVerifiedCurrentRefundFloorPins(
            command,
            entry,
            businessId,
            nodeId,
            entry.AggregateId,
            out var floorPin,
            out var targetsPin);
        using var floor = await cacheStore.ReadExactVerifiedGenerationAsync(
            connection,
            transaction,
            command,
            floorPin,
            bundleVerifier,
            cancellationToken).ConfigureAwait(false);
        using var targets = await cacheStore.ReadExactVerifiedGenerationAsync(
            connection,
            transaction,
            command,
            targetsPin,
            bundleVerifier,
            cancellationToken).ConfigureAwait(false);
        // Both payloads are validated against the command's business, user scope and role version
        // before use.
        var floorPayload = PosFloorPayloadV2Validator.ParseAndValidate(
            floor.CanonicalPayloadUtf8,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion);
        var targetsPayload = PosPaymentReversalTargetsPayloadV2Validator.ParseAndValidate(
            targets.CanonicalPayloadUtf8,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion,
            targets.IssuedAtUtc);
        // The signed state is tied to the exact payload hashes of the two pinned generations.
        var signed = PosOrderRefundRuntimeAdapter.CreateSignedCurrentState(
            floorPayload,
            targetsPayload,
            entry.AggregateId,
            floor.Pin.PayloadSha256,
            targets.Pin.PayloadSha256);
        // The floor's order-details section must be present. An unavailable or empty section makes
        // the overlay invalid.
        if (floorPayload.OrderDetails.State
                != PosBundleSectionStateV1.Available
            || floorPayload.OrderDetails.Data is null)
        {
            throw InvalidCurrentLocalOverlay();
        }
        // Exactly one open order must carry this aggregate's sync id. Zero or two matches throw.
        var matches = floorPayload.OrderDetails.Data.OpenOrders
            .Where(order => string.Equals(order.SyncId,
                entry.AggregateId,
                StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (matches.Length != 1)
            throw InvalidCurrentLocalOverlay();
        var snapshot = PosFloorOpenOrderSnapshotMapper.MapTrustedOrder(
            matches[0],
            floor.Pin.PayloadSha256);
        // The floor snapshot and the signed refund state must describe the same order, or the
        // overlay is rejected.
        if (!HasExactFloorOmissionRefundRootCoherence(
                snapshot,
                signed,
                entry.AggregateId))
        {
            throw InvalidCurrentLocalOverlay();
        }
        // The fourth argument is true only for a Delivery order with a positive AmountDue. For
        // example, a Delivery order due 12.50 gives true, and one due 0 gives false. Refund
        // history comes from the snapshot, and the remaining values are fixed.
        return new HybridEdgeCurrentOrderStateV1(
            snapshot,
            null,
            false,
            string.Equals(snapshot.OrderType, "Delivery", StringComparison.Ordinal)
                && snapshot.AmountDue > 0,
            snapshot.HasRefundHistory,
            false,
            false);
    }

    /// <summary>
    /// Requires the floor snapshot and the refund runtime snapshot to agree on identity, version,
    /// status, type, currency, every amount and the delivery state. Both ids must equal the
    /// expected id.
    /// </summary>
    private static bool HasExactFloorOmissionRefundRootCoherence(
        PosOpenOrderSnapshot snapshot,
        PosOrderRefundRuntimeCurrentState signed,
        string expectedOrderStableSyncId)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(signed);
        var operational = signed.Snapshot;
        return string.Equals(snapshot.OrderStableSyncId,
                   expectedOrderStableSyncId,
                   StringComparison.Ordinal)
               && string.Equals(operational.OrderStableSyncId,
                   expectedOrderStableSyncId,
                   StringComparison.Ordinal)
               && snapshot.Version == operational.OrderVersion
               && string.Equals(snapshot.Status,
                   operational.OrderStatus,
                   StringComparison.Ordinal)
               && string.Equals(snapshot.OrderType,
                   operational.OrderType,
                   StringComparison.Ordinal)
               && string.Equals(snapshot.CurrencyCode,
                   operational.CurrencyCode,
                   StringComparison.Ordinal)
               && snapshot.TotalAmount == operational.TotalAmount
               && snapshot.DiscountAmount
                  == operational.ActiveManualDiscountAmount
                  + operational.ActiveCampaignDiscountAmount
               && snapshot.FinalAmount == operational.FinalAmount
               && snapshot.AmountPaid == operational.AmountPaid
               && snapshot.AmountDue == operational.AmountDue
               && snapshot.ChangeAmount == operational.ChangeAmount
               && string.Equals(snapshot.DeliveryStatus,
                   operational.DeliveryStatus,
                   StringComparison.Ordinal)
               && snapshot.IsDeliveryWorkflowBypassed
                  == operational.IsDeliveryWorkflowBypassed
               && snapshot.IsActuallyDelivered == operational.IsActuallyDelivered;
    }

    /// <summary>
    /// Checks that a financial command is consistent with its overlay entry before any proof is
    /// attempted. It throws InvalidCurrentLocalOverlay on a mismatch or on a command type this file
    /// does not cover.
    /// </summary>
    private static void RequireFloorOmissionFinancialProtectedCommand(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeAggregateOverlayEntryV2 entry,
        int businessId,
        string nodeId)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(entry);
        switch (entry.CommandType)
        {
            case "payment.manual-created":
            case "payment.cash-created":
                RequireVerifiedCurrentPaymentFloorPins(
                    command,
                    entry,
                    businessId,
                    nodeId,
                    entry.AggregateId,
                    out _,
                    out _);
                // Same draft check as the payment signed-root reader: the draft must name the same
                // order and build on the entry's previous version.
                if (!HybridEdgePosPaymentCommandParserV2.TryParseProtectedCommand(
                        command,
                        out var draft)
                    || draft is null
                    || !string.Equals(draft.OrderStableSyncId,
                        entry.AggregateId,
                        StringComparison.Ordinal)
                    || draft.ExpectedOrderVersion != entry.PreviousAggregateVersion)
                {
                    throw InvalidCurrentLocalOverlay();
                }
                break;
            case "payment.reversed":
            case "payment.refunded":
                RequireVerifiedCurrentPaymentReturnPins(
                    command,
                    entry,
                    businessId,
                    nodeId,
                    out _,
                    out _);
                // The binding value is discarded. The call is made only so that its own checks on
                // the command and entry run here.
                _ = ReadCurrentPaymentReturnSourceBinding(command, entry);
                break;
            case "order.refunded":
                RequireVerifiedCurrentRefundFloorPins(
                    command,
                    entry,
                    businessId,
                    nodeId,
                    entry.AggregateId,
                    out _,
                    out _);
                // Starts as an empty array so the finally block can always zero the buffer, even
                // if reading the payload throws.
                var orderPayloadJson = Array.Empty<byte>();
                try
                {
                    orderPayloadJson = command.GetCanonicalPayloadJsonUtf8();
                    var orderPayload = HybridEdgePosOrderRefundPayloadV1.Parse(orderPayloadJson);
                    // The refund payload must target this order and build on the entry's previous
                    // version.
                    if (!string.Equals(orderPayload.OrderStableSyncId,
                            entry.AggregateId,
                            StringComparison.Ordinal)
                        || orderPayload.ExpectedOrderVersion != entry.PreviousAggregateVersion)
                    {
                        throw InvalidCurrentLocalOverlay();
                    }
                }
                finally
                {
                    // The canonical payload bytes are cleared once parsing is done, whether or not
                    // it succeeded.
                    CryptographicOperations.ZeroMemory(orderPayloadJson);
                }
                break;
            default:
                throw InvalidCurrentLocalOverlay();
        }
    }

    /// <summary>
    /// Tries to prove an out-of-scope financial entry. A mixed payment and refund prefix is tried
    /// first, and then a proof specific to the command type.
    /// </summary>
    private async Task<bool> HasExactOutOfScopeFinancialProofAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        HybridEdgeAggregateOverlayEntryV2 entry,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(aggregateEntries);
        if (HasPotentialMixedFloorFinancialPrefix(aggregateEntries, entry))
        {
            // A null result means the mixed proof is inconclusive, so the per-type proofs below
            // still run. A true or false result is final.
            var mixedProof = await HasExactMixedFloorFinancialProofAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                entry,
                cancellationToken).ConfigureAwait(false);
            if (mixedProof is not null)
                return mixedProof.Value;
        }
        switch (entry.CommandType)
        {
            case "payment.manual-created" or "payment.cash-created":
            {
                var mixedFloor = await ReadVerifiedCurrentPaymentFloorPrefixForOutOfScopeProofAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    entry,
                    cancellationToken).ConfigureAwait(false);
                // The current payment floor prefix must exist for this order at exactly the
                // entry's previous version. Example: previous version 4 needs a floor order at
                // version 4.
                return mixedFloor is not null
                       && string.Equals(mixedFloor.Order.OrderStableSyncId,
                           entry.AggregateId,
                           StringComparison.Ordinal)
                       && mixedFloor.Order.Version == entry.PreviousAggregateVersion;
            }
            // Case guards are tested in order. A successful refund-prefix proof returns true at
            // once, and a failed one falls to the next case for the same command type.
            case "order.refunded" when await HasExactCurrentRefundPrefixProofAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                entry,
                cancellationToken).ConfigureAwait(false):
                return true;
            case "order.refunded":
                // Falls back to the verified refund floor base, passing a one-element collection
                // that holds only this entry. The base must be this order at exactly the entry's
                // previous version.
                var currentBase = await ReadVerifiedCurrentRefundFloorBaseAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    entry.AggregateId,
                    [entry],
                    cancellationToken).ConfigureAwait(false);
                return currentBase is not null
                       && string.Equals(currentBase.Order.OrderStableSyncId,
                           entry.AggregateId,
                           StringComparison.Ordinal)
                       && currentBase.Order.Version == entry.PreviousAggregateVersion;
            case "payment.reversed" or "payment.refunded":
                return await HasExactPaymentReturnProofAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    entry,
                    cancellationToken).ConfigureAwait(false);
            // Any other command type has no out-of-scope proof and answers false.
            default:
                return false;
        }
    }
}

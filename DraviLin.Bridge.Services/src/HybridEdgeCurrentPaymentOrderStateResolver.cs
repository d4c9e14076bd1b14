/*
 * Resolves the current payable state of one order for a protected payment command. It reads two
 * signed bundle generations, one holding payment open orders and one holding the floor, and
 * combines them with locally journaled overlay and discount entries inside one SQLite transaction.
 * CreateSignedBase cross-checks the two signed payloads for the aggregate and produces one of
 * three results: a signed base, no base, or a presence skew where only one bundle lists the order.
 * When neither bundle lists it, a retained cloud-origin base may be read, and the overlay prefix
 * is reread against that base's version. The composed order must then pass coherence and
 * payability checks, which reject failures with InvalidDataException.
 */
using System.IO;
using System.Runtime.CompilerServices;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.Customers;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds no state beyond its injected collaborators. Rejections raised by this class's own checks
/// use the generic Invalid() exception, except the settled-by-collection case, which throws its own
/// message.
/// </summary>
internal sealed class HybridEdgeCurrentPaymentOrderStateResolver
{
    private readonly LocalNodeDatabaseService _database;
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
    private readonly HybridEdgePosOrderDiscountOverlayStoreV2 _discountStore;
    private readonly LocalNodeEdgeBundleCacheStore _cacheStore;
    private readonly HybridEdgeBundleVerifier _bundleVerifier;
    private readonly HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2 _customerEvaluator;

    /// <summary>
    /// All six collaborators are required, so a null one fails at construction instead of on the
    /// first resolve.
    /// </summary>
    public HybridEdgeCurrentPaymentOrderStateResolver(
        LocalNodeDatabaseService database,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        HybridEdgePosOrderDiscountOverlayStoreV2 discountStore,
        LocalNodeEdgeBundleCacheStore cacheStore,
        HybridEdgeBundleVerifier bundleVerifier,
        HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2 customerEvaluator)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _overlayStore = overlayStore ?? throw new ArgumentNullException(nameof(overlayStore));
        _discountStore = discountStore ?? throw new ArgumentNullException(nameof(discountStore));
        _cacheStore = cacheStore ?? throw new ArgumentNullException(nameof(cacheStore));
        _bundleVerifier = bundleVerifier ?? throw new ArgumentNullException(nameof(bundleVerifier));
        _customerEvaluator = customerEvaluator ?? throw new ArgumentNullException(nameof(customerEvaluator));
    }

    /// <summary>
    /// Runs every read inside one transaction, so the overlay, discount and cache reads see the
    /// same database state. The transaction is committed on success even though this path only
    /// reads.
    /// </summary>
    internal async Task<PosPaymentManualRuntimeOrderState> ResolveAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            var result = await ResolveAsync(
                connection,
                transaction,
                command,
                exactGenerations,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }
        catch
        {
            // Rollback uses CancellationToken.None so it still runs when cancellation of the
            // caller's token was what caused the failure. The bare throw then rethrows the
            // original exception.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Accepts a caller-owned connection and transaction so this resolve can join a larger unit of
    /// work. The transaction must belong to that connection and the connection must already be
    /// open.
    /// </summary>
    internal async Task<PosPaymentManualRuntimeOrderState> ResolveAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        if (!ReferenceEquals(transaction.Connection, connection)
            || connection.State != System.Data.ConnectionState.Open)
        {
            throw Invalid();
        }

        // Target version is checked before parsing, so a command with a missing or out-of-range
        // expected version is rejected before any store is read.
        var targetVersion = RequireExpectedVersion(command);
        if (!HybridEdgePosPaymentCommandParserV2.TryParseProtectedCommand(
                command,
                out var paymentDraft)
            || paymentDraft is null)
        {
            throw Invalid();
        }

        // The flag becomes true only after the evaluator call returns for a command that carries a
        // financial customer mutation. The result later uses it to clear the customer or ledger
        // history flag.
        var hasVerifiedFinancialCustomerMutation = false;
        if (paymentDraft.CustomerFinancialMutation is { } customerFinancialMutation)
        {
            await _customerEvaluator.ValidateFinancialCustomerMutationAsync(
                    connection,
                    transaction,
                    command,
                    exactGenerations,
                    customerFinancialMutation,
                    cancellationToken)
                .ConfigureAwait(false);
            hasVerifiedFinancialCustomerMutation = true;
        }

        // The version stays null when there is no signed state, such as no base or a presence
        // skew. A null version is what the overlay prefix read is bounded by in that case.
        var signedBase = CreateSignedBase(command, exactGenerations);
        var verifiedSignedOrderVersion = signedBase.State?.Order.Version;
        var hasVerifiedRetainedCloudOriginBase = false;
        // A null result from the store is treated as having no local overlay entries.
        var entries = await _overlayStore.ReadExactCurrentItemMutationLocalOrderPrefixInTransactionAsync(
                connection,
                transaction,
                command.BusinessId,
                command.NodeId,
                command.AggregateId,
                targetVersion,
                verifiedSignedOrderVersion,
                cancellationToken)
            .ConfigureAwait(false)
            ?? Array.Empty<HybridEdgeAggregateOverlayEntryV2>();

        // The cloud-origin fallback is tried only when neither bundle lists the order. A skewed
        // pair keeps a null state and is handled after composition.
        if (signedBase.State is null && !signedBase.AllowsSignedOrderPresenceSkew)
        {
            var retainedCloudOriginBase =
                await HybridEdgeOperationalReadOverlayStoreReader
                    .ReadVerifiedCurrentOrderCustomerFloorBaseAsync(
                        _overlayStore,
                        _cacheStore,
                        _bundleVerifier,
                        connection,
                        transaction,
                        command.BusinessId,
                        command.NodeId,
                        command.AggregateId,
                        entries,
                        cancellationToken)
                    .ConfigureAwait(false);
            if (retainedCloudOriginBase is not null)
            {
                // A retained base must be cloud-origin; a locally created one is rejected here
                // instead of being used as the signed foundation.
                if (retainedCloudOriginBase.IsLocallyCreated)
                {
                    throw Invalid();
                }

                signedBase = signedBase with
                {
                    State = retainedCloudOriginBase
                };
                verifiedSignedOrderVersion = retainedCloudOriginBase.Order.Version;
                hasVerifiedRetainedCloudOriginBase = true;
                // Entries are reread because the local prefix depends on the base version, which
                // has just changed from null to the retained base's version.
                entries = await _overlayStore
                    .ReadExactCurrentItemMutationLocalOrderPrefixInTransactionAsync(
                        connection,
                        transaction,
                        command.BusinessId,
                        command.NodeId,
                        command.AggregateId,
                        targetVersion,
                        verifiedSignedOrderVersion,
                        cancellationToken)
                    .ConfigureAwait(false)
                    ?? Array.Empty<HybridEdgeAggregateOverlayEntryV2>();
            }
        }

        // Discount overlays are read for the same target version; null is treated as none.
        var discountEntries = await _discountStore
            .ReadExactReceiptPrintProjectionEntriesInTransactionAsync(
                connection,
                transaction,
                command.BusinessId,
                command.NodeId,
                command.AggregateId,
                targetVersion,
                cancellationToken)
            .ConfigureAwait(false)
            ?? Array.Empty<HybridEdgePosOrderDiscountStoredOverlayV2>();
        // When a verified base version exists, canonicalized discount entries whose resulting
        // version is at or below it are dropped as already contained in that base. For example,
        // with signed version 7, a canonicalized entry at 7 is dropped and one at 8 is kept.
        // Non-canonicalized entries are always kept.
        if (verifiedSignedOrderVersion is { } signedVersion)
        {
            discountEntries = discountEntries
                .Where(entry => entry.State != HybridEdgePosOrderDiscountOverlayStateV2.Canonicalized
                                || entry.Payload.ResultingOrderVersion > signedVersion)
                .ToArray();
        }

        var current = HybridEdgeCurrentOrderComposerV1.Compose(
            signedBase.State,
            entries,
            discountEntries,
            command.BusinessId,
            command.NodeId,
            command.AggregateId,
            targetVersion,
            allowCanonicalizedDiscountEntries: true);

        // A presence skew is accepted only when the composed order is locally created.
        if (signedBase.AllowsSignedOrderPresenceSkew && !current.IsLocallyCreated)
        {
            throw Invalid();
        }

        if (signedBase.AllowsSignedOrderPresenceSkew)
        {
            // The skewed bundle's single present order must still match the composed order field
            // by field.
            RequireSignedPresenceSkewCoherence(current.Order, signedBase);
        }

        RequirePayableCommandState(command, current);
        // The settled-by-collection stop applies only while no local entry has advanced the order
        // past the signed version. The message is meant for the cashier, unlike the generic
        // Invalid() text.
        if (signedBase.SettledByCollection
            && signedBase.State is { } signedOnlyCurrent
            && current.Order.Version == signedOnlyCurrent.Order.Version)
        {
            throw new InvalidDataException(
                "Bu siparişin cari borcu müşteri sayfasındaki tahsilatla " +
                "kapandı; ödeme alınmadı. Müşteriden yeniden para almayın; " +
                "gerekirse müşteri sayfasındaki hesap hareketlerine bakın.");
        }

        // The customer or ledger history flag is cleared when a financial customer mutation was
        // verified for this command.
        return new PosPaymentManualRuntimeOrderState(
            current.Order,
            current.RevenueCenterStableSyncId,
            current.HasCustomerOrOpenAccountLedgerHistory && !hasVerifiedFinancialCustomerMutation,
            current.IsCourierCollection,
            current.HasUnsupportedPaymentHistory,
            current.IsLocallyCreated,
            signedBase.AllowsSignedOrderPresenceSkew,
            hasVerifiedRetainedCloudOriginBase,
            current.HasQualifiedItemReturnCollection);
    }

    /// <summary>
    /// Exposes the signed base for read paths. Only the manual-created and cash-created payment
    /// command types are accepted, and a presence skew is rejected. The result is null when neither
    /// bundle lists the order.
    /// </summary>
    internal static HybridEdgeCurrentOrderStateV1? RequireReadSignedBase(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        if (command.CommandType is not ("payment.manual-created" or "payment.cash-created"))
        {
            throw Invalid();
        }

        var signedBase = CreateSignedBase(command, exactGenerations);
        if (signedBase.AllowsSignedOrderPresenceSkew)
        {
            throw Invalid();
        }

        return signedBase.State;
    }

    /// <summary>
    /// Builds the signed base from the payment open-orders and floor generations, both parsed and
    /// validated against the command's business, user scope hash and role version.
    /// </summary>
    private static SignedBaseResolution CreateSignedBase(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations)
    {
        var paymentGeneration = exactGenerations.Require("pos-payment-open-orders-v1");
        var paymentPayload = PosPaymentOpenOrdersPayloadV1Validator.ParseAndValidate(
            paymentGeneration.CanonicalPayloadUtf8,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion);
        // Take(2) is enough to detect a duplicate sync id without collecting every match.
        var paymentOrders = paymentPayload.OpenOrders
            .Where(order => string.Equals(order.SyncId, command.AggregateId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        var floorGeneration = exactGenerations.Require("pos-floor-v3");
        var floorPayload = PosFloorPayloadV3Validator.ParseAndValidate(
            floorGeneration.CanonicalPayloadUtf8,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion);
        // The floor bundle must carry an available order-details section with data; otherwise no
        // floor comparison is possible.
        if (floorPayload.OrderDetails.State != PosBundleSectionStateV1.Available
            || floorPayload.OrderDetails.Data is null)
        {
            throw Invalid();
        }

        var floorOrders = floorPayload.OrderDetails.Data.OpenOrders
            .Where(order => string.Equals(order.SyncId, command.AggregateId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // More than one order with the aggregate's sync id in either bundle is ambiguous and
        // rejected.
        if (paymentOrders.Length > 1 || floorOrders.Length > 1)
        {
            throw Invalid();
        }

        var paymentBaseAbsent = paymentOrders.Length == 0;
        var floorBaseAbsent = floorOrders.Length == 0;
        // A skew means exactly one bundle lists the order. For example, if payment lists it and
        // floor does not, presenceSkew is true; if both list it or neither does, it is false.
        var presenceSkew = paymentBaseAbsent != floorBaseAbsent;
        var paymentOrder = paymentOrders.SingleOrDefault();
        // The floor snapshot is mapped only when the floor lists the order, using the floor
        // generation's pinned payload hash.
        var floorOrder = floorOrders.Length == 0
            ? null
            : PosFloorOpenOrderSnapshotMapper.MapCanonicalFloorV3PayloadWithTrustedDigest(
                floorGeneration.CanonicalPayloadUtf8,
                floorGeneration.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion,
                command.AggregateId);
        if (presenceSkew)
        {
            // In a skew, whichever bundle holds the order supplies the version, and it must equal
            // the command's expected version. For example, an expected 5 against payment version 5
            // passes.
            var floorVersionForAbsentPair = paymentOrder?.Version ?? floorOrder!.Version;
            if (floorVersionForAbsentPair != command.ExpectedAggregateVersion)
            {
                throw Invalid();
            }

            // The skewed result has no state but keeps the present order for
            // RequireSignedPresenceSkewCoherence after composition.
            return new SignedBaseResolution(
                null,
                presenceSkew,
                floorOrder,
                paymentOrder);
        }

        // Both bundles lack the order here, since a skew was handled above.
        if (paymentOrders.Length == 0)
        {
            // There is no signed foundation.
            return new SignedBaseResolution(
                null,
                false,
                null,
                null);
        }

        var signedOrder = paymentOrder ?? throw Invalid();
        var signedFloorOrder = floorOrder ?? throw Invalid();
        // Both bundles must agree on identity, version, type, currency and every financial field
        // before either one is trusted as the base.
        RequireSignedCoherence(signedFloorOrder, signedOrder);
        var risk = signedOrder.Risk;
        var floorOpenOrder = floorOrders[0]; // Length == 1 is proven above.
        // The snapshot hash is taken from the payment bundle's pin, not the floor bundle's, so the
        // base is tied to the payment generation that was verified.
        // Payment history counts both a positive paid amount and any completed payment operation,
        // so a zero-amount completed operation still marks the order as paid before.
        var mappedBase = signedFloorOrder with
        {
            SnapshotHash = paymentGeneration.Pin.PayloadSha256,
            HasPaymentHistory = signedOrder.Financial.AmountPaid > 0m
                || risk.CompletedPaymentOperationIds.Length > 0,
            HasRefundHistory = risk.HasRefundHistory
        };
        var floorBase = mappedBase;
        // Settlement by collection is decided from four inputs: the floor order's active customer
        // account charge, customer account payment history, any payment, reversal or refund
        // history, and the amount due.
        var settledByCollection =
            PosCustomerCollectionSettlementPlanner.IsOrderSettledByCollection(
                floorOpenOrder.HasActiveCustomerAccountCharge,
                risk.HasCustomerAccountPaymentHistory,
                floorBase.HasPaymentHistory || risk.HasReversalHistory || risk.HasRefundHistory,
                floorBase.AmountDue);
        // The item-return data is built from the verified floor base and its raw open order. The
        // revenue center comes from the payment order.
        return new SignedBaseResolution(new HybridEdgeCurrentOrderStateV1(
            floorBase,
            signedOrder.RevenueCenterStableSyncId,
            HasCustomerOrLedgerRisk(risk),
            risk.RequiresOnlineCourierSettlement,
            HasUnsupportedHistory(risk),
            false,
            false,
            null,
            false,
            null,
            HybridEdgeCurrentOrderItemReturnsV1.TryCreateVerifiedFloor(floorBase, floorOpenOrder),
            false,
            risk.HasRefundHistory || risk.HasReversalHistory), false, null, null)
        {
            SettledByCollection = settledByCollection
        };
    }

    /// <summary>
    /// Carries the resolved signed state and, for a skew, the single order that was present in one
    /// bundle.
    /// </summary>
    private sealed record SignedBaseResolution(
        HybridEdgeCurrentOrderStateV1? State,
        bool AllowsSignedOrderPresenceSkew,
        PosOpenOrderSnapshot? PresentFloorOrder,
        PosPaymentOpenOrderV1? PresentPaymentOrder)
    {
        /// <summary>
        /// Init-only and false by default. It is set only when both bundles list the order.
        /// </summary>
        internal bool SettledByCollection { get; init; }
    }

    /// <summary>
    /// In a skew exactly one of the two present orders must be non-null. The composed order must
    /// equal it, so local entries cannot have moved the order away from the bundle that lists it.
    /// The floor check also compares status and the total, discount and tax amounts, which the
    /// payment check does not cover.
    /// </summary>
    private static void RequireSignedPresenceSkewCoherence(
        PosOpenOrderSnapshot current,
        SignedBaseResolution signedBase)
    {
        var floor = signedBase.PresentFloorOrder;
        var payment = signedBase.PresentPaymentOrder;
        if ((floor is null) == (payment is null))
        {
            throw Invalid();
        }

        if (floor is not null
            && (!string.Equals(current.OrderStableSyncId, floor.OrderStableSyncId, StringComparison.Ordinal)
                || current.Version != floor.Version
                || !string.Equals(current.OrderType, floor.OrderType, StringComparison.Ordinal)
                || !string.Equals(current.Status, floor.Status, StringComparison.Ordinal)
                || !string.Equals(current.CurrencyCode, floor.CurrencyCode, StringComparison.Ordinal)
                || current.TotalAmount != floor.TotalAmount
                || current.DiscountAmount != floor.DiscountAmount
                || current.TaxAmount != floor.TaxAmount
                || current.FinalAmount != floor.FinalAmount
                || current.AmountPaid != floor.AmountPaid
                || current.AmountDue != floor.AmountDue
                || current.ChangeAmount != floor.ChangeAmount
                || current.IsPrePaid != floor.IsPrePaid))
        {
            throw Invalid();
        }

        if (payment is not null)
        {
            var financial = payment.Financial;
            if (!string.Equals(current.OrderStableSyncId, payment.SyncId, StringComparison.Ordinal)
                || current.Version != payment.Version
                || !string.Equals(current.OrderType, payment.OrderType, StringComparison.Ordinal)
                || !string.Equals(current.CurrencyCode, financial.Currency, StringComparison.Ordinal)
                || current.FinalAmount != financial.FinalAmount
                || current.AmountPaid != financial.AmountPaid
                || current.AmountDue != financial.AmountDue
                || current.ChangeAmount != financial.ChangeAmount
                || current.IsPrePaid != financial.IsPrePaid)
            {
                throw Invalid();
            }
        }
    }

    /// <summary>
    /// Same agreement check as in the skew case, but between the two signed orders before
    /// composition.
    /// </summary>
    private static void RequireSignedCoherence(
        PosOpenOrderSnapshot floor,
        PosPaymentOpenOrderV1 payment)
    {
        var financial = payment.Financial;
        if (!string.Equals(floor.OrderStableSyncId, payment.SyncId, StringComparison.Ordinal)
            || floor.Version != payment.Version
            || !string.Equals(floor.OrderType, payment.OrderType, StringComparison.Ordinal)
            || !string.Equals(floor.CurrencyCode, financial.Currency, StringComparison.Ordinal)
            || floor.FinalAmount != financial.FinalAmount
            || floor.AmountPaid != financial.AmountPaid
            || floor.AmountDue != financial.AmountDue
            || floor.ChangeAmount != financial.ChangeAmount
            || floor.IsPrePaid != financial.IsPrePaid)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Requires that version and id match the command and that the amounts form an open balance:
    /// FinalAmount above 0, AmountPaid not negative, AmountDue above 0, no change, and FinalAmount
    /// equal to AmountPaid plus AmountDue. For example, 100 = 40 + 60 passes, while 40 paid with 50
    /// due fails.
    /// </summary>
    private static void RequirePayableCommandState(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCurrentOrderStateV1 current)
    {
        var order = current.Order;
        // True for both PartiallyRefunded and PartiallyPaid statuses.
        var hasCompletedRefundHistory = order.Status is "PartiallyRefunded" or "PartiallyPaid";
        var networkRefundedPartialPaymentTop =
            current.HasQualifiedItemReturnCollection
            && order.HasRefundHistory
            && hasCompletedRefundHistory
            && order.AmountDue > 0m;
        // PartiallyRefunded is payable only in the narrow case of a qualified item-return
        // collection with refund history and amount still due. Any other refund history is
        // rejected below.
        var payableStatus = order.Status is
                "New" or "Pending" or "Processing" or "InProgress" or "Ready" or "Delivered"
                or "PartiallyPaid"
            || (networkRefundedPartialPaymentTop && order.Status is "PartiallyRefunded");
        if (command.ExpectedAggregateVersion != order.Version
            || !string.Equals(
                command.AggregateId,
                order.OrderStableSyncId,
                StringComparison.Ordinal)
            || order.FinalAmount <= 0m
            || order.AmountPaid < 0m
            || order.AmountDue <= 0m
            || order.ChangeAmount != 0m
            || order.FinalAmount != order.AmountPaid + order.AmountDue
            || !payableStatus
            || (order.HasRefundHistory && !networkRefundedPartialPaymentTop))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// A null version fails the pattern too. Valid values run from 1 up to long.MaxValue minus 1.
    /// </summary>
    private static long RequireExpectedVersion(HybridEdgeTypedPosCommandV2 command)
    {
        if (command.ExpectedAggregateVersion is not (> 0 and < long.MaxValue))
        {
            throw Invalid();
        }

        return command.ExpectedAggregateVersion.Value;
    }

    /// <summary>
    /// Any customer ledger, open account, customer account payment or credit payment history counts
    /// as customer or ledger risk.
    /// </summary>
    private static bool HasCustomerOrLedgerRisk(
        PosPaymentOpenOrderRiskStateV1 risk)
        => risk.HasCustomerLedgerOrOpenAccountHistory
            || risk.HasCustomerAccountPaymentHistory
            || risk.HasCreditPaymentHistory;

    /// <summary>
    /// Customer account and credit payment history count here as well as in the customer or ledger
    /// risk check, along with gift card, provider and reversal history.
    /// </summary>
    private static bool HasUnsupportedHistory(
        PosPaymentOpenOrderRiskStateV1 risk)
        => risk.HasGiftCardPaymentHistory
            || risk.HasProviderPaymentHistory
            || risk.HasCustomerAccountPaymentHistory
            || risk.HasCreditPaymentHistory
            || risk.HasReversalHistory;

    /// <summary>
    /// One generic message covers every authority failure, so the caller cannot see which check
    /// rejected the command.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("The protected current payment-order authority is invalid.");
}

/*
 * Converts one page of historical order records into complete-history inputs for the local
 * current-state store, or refuses them. MapBatch first checks the page envelope and throws on any
 * envelope fault, then hands each order to TryMapOrder. TryMapOrder validates the order's scalars
 * and maps its items and financial totals, then its refunds, payments, stock references, opaque
 * stock movements and item returns. It records which fact groups came through in a fact set and
 * puts the rest in its complement. Refunds are mapped before payments because a negative payment
 * row is accepted only when a mapped refund or reversal carries it. An order that cannot be mapped
 * makes the page throw, is recorded as set aside, or becomes an identity-only placeholder,
 * depending on the caller's options.
 */
using System.Collections.Immutable;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Every member is static and every field is a constant, so the mapper keeps nothing between calls;
/// results depend only on the batch passed in and the helpers it calls.
/// </summary>
internal static class HybridEdgeLocalCurrentOrderHistoryMapperV1
{
    /// <summary>
    /// Caps the node id and, in ValidateBatch, the next-page cursor, both counted in UTF-16
    /// characters.
    /// </summary>
    private const int MaximumNodeIdLength = 128;
    /// <summary>
    /// Caps persistent payment, refund, allocation and reference identities, and the optional
    /// source operation ids checked against them.
    /// </summary>
    private const int MaximumIdentityLength = 128;
    /// <summary>
    /// Caps source watermark and generation strings, stock reference reasons, and the number of
    /// options on one item.
    /// </summary>
    private const int MaximumSourceLength = 256;
    /// <summary>
    /// Bounds items per order, item allocation rows per payment or refund, and the number of
    /// subtotals kept by the refund subset search.
    /// </summary>
    private const int MaximumItems = 4096;
    /// <summary>
    /// Bounds payment rows, refund rows, stock references and opaque stock movements per order.
    /// </summary>
    private const int MaximumLedgerEntries = 8192;
    private const int MaximumRefundSumCandidates = MaximumItems;
    /// <summary>
    /// Upper bound for money, signed money and generic decimals; the signed checks use its negation
    /// as the lower bound.
    /// </summary>
    private const decimal MaximumMoney = 999_999_999.99M;
    /// <summary>
    /// Upper bound for item quantities and, negated, the lower bound for stock quantity deltas.
    /// </summary>
    private const decimal MaximumQuantity = 999_999M;
    /// <summary>
    /// Stamped on the emitted inputs and on payment, refund and stock reference facts; opaque
    /// movement facts keep their inbound tag, and inbound records must carry historical-api-v1
    /// instead.
    /// </summary>
    private const string SourceKind = "historical-api-domain-v1";

    /// <summary>
    /// Identity of an order that MapBatch could not map, collected only when the caller supplies a
    /// set-aside collection. Reason is map:refused for a plain refusal, or map: followed by the
    /// exception type name when a shape fault was caught.
    /// </summary>
    internal sealed record SetAsideOrder(
        string OrderStableSyncId,
        long CanonicalOrderId,
        long? LogicalRevision,
        string Reason);

    /// <summary>
    /// Returns at most one input per order, in batch order. With neither option, the first refused
    /// order throws InvalidDataException. With a set-aside collection, refused orders are recorded
    /// and omitted, and shape-fault exceptions are caught instead of escaping. With
    /// retainRepairableIdentities, a refused order that has a canonical sync id and a positive
    /// order id yields a placeholder; with both options it is recorded and retained. A null order
    /// entry always throws.
    /// </summary>
    internal static ImmutableArray<HybridEdgeLocalCurrentStateCompleteHistoryInputV1> MapBatch(
        HybridEdgeLocalCurrentOrderHistoryBatchV1 batch,
        bool retainRepairableIdentities = false,
        ICollection<SetAsideOrder>? setAside = null)
    {
        // A null batch fails with ArgumentNullException before any envelope check, so it never
        // surfaces as InvalidDataException.
        ArgumentNullException.ThrowIfNull(batch);
        // Envelope faults are never set aside; they always throw, whatever the caller options.
        ValidateBatch(batch);

        // No capacity is reserved, because set-aside orders add nothing and the output can be
        // shorter than the page.
        ImmutableArray<HybridEdgeLocalCurrentStateCompleteHistoryInputV1>.Builder inputs =
            ImmutableArray.CreateBuilder<HybridEdgeLocalCurrentStateCompleteHistoryInputV1>();
        // Orders are handled one at a time; a throw partway through leaves the set-aside entries
        // for earlier orders already added to the caller's collection.
        foreach (HybridEdgeLocalCurrentOrderHistoryOrderV1 value in batch.Orders)
        {
            // These are declared inside the loop, so a reason or an input from an earlier order
            // never carries over to the next one.
            HybridEdgeLocalCurrentStateCompleteHistoryInputV1? input = null;
            string? setAsideReason = null;
            bool mapped;
            try
            {
                // A null entry counts as unmapped. It is never set aside, because no identity can
                // be recorded for it.
                mapped = value is not null && TryMapOrder(batch, value, out input);
            }
            catch (Exception exception) when (setAside is not null && IsOrderShapeFault(exception))
            {
                // input is never read on this path; only a true result from TryMapOrder lets it
                // into the output.
                mapped = false;
                // Only the fault class is retained: exception text can echo raw
                // customer/order/provider fields through logs and support records.
                setAsideReason = $"map:{exception.GetType().Name}";
            }
            // Both a false return and a caught fault arrive here; exceptions outside
            // IsOrderShapeFault, or any exception when no set-aside collection is given, have
            // already left the method.
            if (!mapped)
            {
                // The set-aside record is written before the placeholder decision, so one order
                // can have both a set-aside entry and a retained placeholder.
                if (setAside is not null && value is not null)
                {
                    setAside.Add(new SetAsideOrder(
                        value.OrderStableSyncId,
                        value.CanonicalOrderId,
                        value.CanonicalLogicalOrderRevision,
                        setAsideReason ?? "map:refused"));
                }

                // The placeholder keeps only identity, watermark and generation. Every fact is
                // marked unavailable with an Unavailable disposition, so a later page can repair
                // the order in place.
                if (retainRepairableIdentities && value is not null)
                {
                    // A placeholder needs a canonical sync id and a positive order id. Anything
                    // less cannot be keyed, so it fails the batch unless the caller collects
                    // set-asides.
                    if (IsCanonicalGuid(value.OrderStableSyncId) && value.CanonicalOrderId > 0)
                    {
                    // The watermark here is the batch CoverageWatermark, not the order's
                    // SourceWatermark, which may be the very field that failed. State and revision
                    // are null, and the payment, refund, stock reference and opaque movement
                    // arguments are default.
                    inputs.Add(new HybridEdgeLocalCurrentStateCompleteHistoryInputV1(
                        batch.BusinessId,
                        batch.NodeId,
                        value.OrderStableSyncId,
                        value.CanonicalOrderId,
                        null,
                        null,
                        batch.CoverageWatermark,
                        null,
                        SourceKind,
                        HybridEdgeLocalCurrentStateFactSetV1.None,
                        HybridEdgeLocalCurrentStateFactSetExtensionsV1.All(
                            HybridEdgeLocalCurrentStateFactSetV1.None),
                        HybridEdgeLocalCurrentStateSourceDispositionV1.Unavailable,
                        default,
                        default,
                        default,
                        false,
                        batch.SourceGenerationId,
                        default,
                        null,
                        null));
                    }
                    else if (setAside is null)
                    {
                        // Reached only when identities are retained without a set-aside collection
                        // and the order cannot be keyed.
                        throw InvalidBatch();
                    }
                }
                else if (setAside is null || value is null)
                {
                    // Reached for a null entry under any options, and for any refused order when
                    // set-asides are not collected and identities are not retained.
                    throw InvalidBatch();
                }
            }
            else
            {
                // TryMapOrder assigned input on its true path, so the null-forgiving operator
                // holds.
                inputs.Add(input!);
            }
        }

        return inputs.ToImmutable();
    }

    /// <summary>
    /// Checks the page envelope: exact contract type, version 1, the inbound historical-api-v1 tag,
    /// a positive business id, bounded node, generation and watermark strings, a zero-offset
    /// capture time, and a non-null order list of at most 200 entries. Every fault throws the same
    /// InvalidDataException, so the message never carries field values.
    /// </summary>
    private static void ValidateBatch(
        HybridEdgeLocalCurrentOrderHistoryBatchV1 batch)
    {
        if (!string.Equals(batch.ContractType,
                "hybrid-edge-local-current-order-history-v1", StringComparison.Ordinal) ||
            batch.ContractVersion != 1 ||
            !string.Equals(batch.SourceKind, "historical-api-v1",
                StringComparison.Ordinal) ||
            batch.BusinessId <= 0 ||
            !IsBounded(batch.NodeId, MaximumNodeIdLength) ||
            !IsBounded(batch.SourceGenerationId, MaximumSourceLength) ||
            !IsBounded(batch.CoverageWatermark, MaximumSourceLength) ||
            !IsUtc(batch.CapturedAtUtc) ||
            batch.Orders is null ||
            batch.Orders.Count > 200)
        {
            throw InvalidBatch();
        }

        // The cursor is optional, but when present it must meet the same 128-character bound and
        // string rules as the node id.
        if (batch.NextCursor is not null && !IsBounded(batch.NextCursor, MaximumNodeIdLength))
        {
            throw InvalidBatch();
        }

        // More pages need a cursor. A cursor without HasMore is allowed.
        if (batch.HasMore && batch.NextCursor is null)
        {
            throw InvalidBatch();
        }
    }

    /// <summary>
    /// Returns false for any data it refuses and leaves exceptions to MapBatch, which may classify
    /// them with IsOrderShapeFault. Items and financials must pass. Refunds may fail and then only
    /// drop refund facts. Payments, stock references and opaque movements must pass, and item
    /// returns are optional. The fact set starts at OrderSnapshot and gains one flag per optional
    /// group that came through; everything else goes to the unavailable set.
    /// </summary>
    private static bool TryMapOrder(
        HybridEdgeLocalCurrentOrderHistoryBatchV1 batch,
        HybridEdgeLocalCurrentOrderHistoryOrderV1 value,
        out HybridEdgeLocalCurrentStateCompleteHistoryInputV1 input)
    {
        // The compiler requires the out parameter to be assigned on every path; callers read it
        // only after a true result.
        input = null!;
        // The operands here are ordered so that each collection is null-checked before TryMapItems
        // and TryMapFinancials read it.
        if (!IsCanonicalGuid(value.OrderStableSyncId) ||
            value.CanonicalOrderId <= 0 ||
            value.CanonicalLogicalOrderRevision is <= 0 or long.MaxValue ||
            !IsBounded(value.SourceWatermark, MaximumSourceLength) ||
            !string.Equals(value.SourceGenerationId, batch.SourceGenerationId, StringComparison.Ordinal) ||
            !IsBounded(value.SourceGenerationId, MaximumSourceLength) ||
            !IsCurrency(value.CurrencyCode) ||
            !IsBounded(value.OrderType, 64) ||
            !IsBounded(value.Status, 64) ||
            !IsMoney(value.TotalAmount) ||
            !IsMoney(value.DiscountAmount) ||
            !IsMoney(value.TaxAmount) ||
            !IsMoney(value.FinalAmount) ||
            value.TableStableSyncId is not null &&
            !IsCanonicalGuid(value.TableStableSyncId) ||
            value.Items is null ||
            value.Payments is null ||
            value.Refunds is null ||
            value.StockReferences is null ||
            !TryMapItems(value.Items, out ImmutableArray<PosOpenOrderItemSnapshot> items) ||
            !TryMapFinancials(
                value,
                out decimal amountPaid,
                out decimal amountDue,
                out decimal changeAmount))
        {
            // The || chain short-circuits, so TryMapItems and TryMapFinancials run only after
            // every cheaper scalar and null check has passed; the revision must lie strictly
            // between zero and long.MaxValue.
            return false;
        }

        // Item ids are already proven unique by TryMapItems, so ToDictionary cannot throw on
        // duplicates here.
        Dictionary<string, PosOpenOrderItemSnapshot> itemMap = items.ToDictionary(
            item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // A refund failure does not refuse the order; it only drops refund facts. Payments see
        // refundsMapped because negative rows can be accepted only against mapped refunds.
        bool refundsMapped = TryMapRefunds(
            value.Refunds,
            value.CurrencyCode,
            itemMap,
            out ImmutableArray<HybridEdgeLocalCurrentStateRefundHistoryFactV1> refunds);
        // Refund item allocations count as available only when every refund carries an empty
        // allocation list. Any null or nonempty list clears the flag.
        bool refundItemAllocationsAvailable = refundsMapped &&
            value.Refunds.All(refund => refund?.ItemAllocations is { Count: 0 });
        // Payments receive refundsMapped, so a negative payment row can be matched only against a
        // refund list that itself passed validation; when refunds failed, any negative row refuses
        // the order.
        bool paymentsMapped = TryMapPayments(
            value.Payments,
            value.Refunds,
            refundsMapped,
            value.CurrencyCode,
            itemMap,
            out ImmutableArray<HybridEdgeLocalCurrentStatePaymentHistoryFactV1> payments,
            out bool paymentAllocationsAvailable);
        // Payments, stock references and opaque movements are mandatory: a failure in any of them
        // refuses the order.
        if (!paymentsMapped ||
            !TryMapStockReferences(
                value.StockReferences,
                itemMap,
                out ImmutableArray<HybridEdgeLocalCurrentStateStockReferenceFactV1> stockReferences,
                out bool stockComplete) ||
            !TryMapOpaqueStockMovements(
                value.OpaqueStockMovements,
                value.CanonicalOrderId,
                out ImmutableArray<HybridEdgeLocalCurrentStateOpaqueStockMovementFactV1> opaqueStockMovements,
                out bool opaqueStockMovementsAvailable))
        {
            return false;
        }
        // Item returns are optional. A null result only withholds the ItemReturns fact.
        HybridEdgeCurrentOrderItemReturnsV1? itemReturns = TryMapExactItemReturns(
            value.OrderStableSyncId,
            value.CanonicalLogicalOrderRevision,
            value.Items,
            items);
        // A null result comes from a missing or out-of-range returned quantity on any item; the
        // order still maps without the ItemReturns fact.
        bool itemReturnsAvailable = itemReturns is not null;

        // OrderSnapshot is present on every mapped order; the flags below are added only for
        // groups that mapped in full.
        HybridEdgeLocalCurrentStateFactSetV1 factSet =
            HybridEdgeLocalCurrentStateFactSetV1.OrderSnapshot;
        if (paymentsMapped)
        {
            factSet |= HybridEdgeLocalCurrentStateFactSetV1.PaymentHistory;
            // Set only when every recorded payment had a known allocation list; with no positive
            // payment rows the flag is still set, because that check starts true.
            if (paymentAllocationsAvailable)
            {
                factSet |= HybridEdgeLocalCurrentStateFactSetV1.PaymentItemAllocations;
            }
        }

        if (refundsMapped)
        {
            factSet |= HybridEdgeLocalCurrentStateFactSetV1.RefundHistory;
            // Needs mapped refunds whose item allocation lists are all empty; an order with no
            // refunds also qualifies, since All over an empty list is true.
            if (refundItemAllocationsAvailable)
            {
                factSet |= HybridEdgeLocalCurrentStateFactSetV1.RefundItemAllocations;
            }
        }

        if (itemReturnsAvailable)
        {
            factSet |= HybridEdgeLocalCurrentStateFactSetV1.ItemReturns;
        }

        // stockComplete is false when any reference lacked an item or a quantity, even though the
        // order still mapped.
        if (stockComplete)
        {
            factSet |= HybridEdgeLocalCurrentStateFactSetV1.StockMovementReferences;
        }
        // An absent opaque movement list leaves this flag clear; an empty one sets it.
        if (opaqueStockMovementsAvailable)
        {
            factSet |= HybridEdgeLocalCurrentStateFactSetV1.OpaqueStockMovements;
        }

        // The unavailable set is the complement of factSet within All(None), so each fact lands in
        // exactly one of the two sets.
        HybridEdgeLocalCurrentStateFactSetV1 unavailable =
            HybridEdgeLocalCurrentStateFactSetExtensionsV1.All(
                HybridEdgeLocalCurrentStateFactSetV1.None) & ~factSet;
        // Flags positive payment rows that are reversed or have a blank, OnlineOnly or
        // ProviderIntegrated collection mode, and any reversal refund.
        bool hasUnsupportedPaymentHistory = HasUnsupportedPaymentHistory(
            value.Payments, paymentsMapped, value.Refunds);
        // True when any positive tender uses a customer account or credit category.
        bool hasCustomerLedgerHistory = HasCustomerLedgerHistory(value.Payments);
        // Short-circuits, so the refund collection check runs only when payments, refunds and item
        // returns all mapped.
        bool hasQualifiedItemReductions =
            paymentsMapped && refundsMapped && itemReturnsAvailable &&
            HasQualifiedItemReturnCollection(
                value.Refunds, value.Items, items);
        // Counts raw refund entries, so null entries count as refunds here.
        bool hasRefunds = value.Refunds.Count != 0;

        // The snapshot hash starts empty and is filled below, after every other field is set, so
        // the hash covers the final values.
        PosOpenOrderSnapshot snapshot = new(
            string.Empty,
            value.OrderStableSyncId,
            value.CanonicalLogicalOrderRevision,
            value.TableStableSyncId,
            value.OrderType,
            value.Status,
            value.CurrencyCode,
            value.TotalAmount,
            value.DiscountAmount,
            value.TaxAmount,
            value.FinalAmount,
            amountPaid,
            amountDue,
            changeAmount,
            value.IsPrePaid,
            value.DeliveryOperational?.Status,
            value.DeliveryOperational?.IsWorkflowBypassed == true,
            paymentsMapped && payments.Length > 0,
            value.Refunds.Any(refund => refund?.CanonicalReversalId is null),
            false,
            items,
            value.DeliveryOperational?.IsActuallyDelivered ??
                string.Equals(value.Status, "Delivered", StringComparison.OrdinalIgnoreCase));
        // The hash is computed over a snapshot whose SnapshotHash is empty, and the
        // with-expression yields the final snapshot. In the constructor call, the delivered flag
        // prefers the delivery facts and otherwise compares Status with Delivered ignoring case,
        // and the Refunds.Any argument is true when any refund entry, null entries included, has
        // no reversal id.
        snapshot = snapshot with
        {
            SnapshotHash = PosPaymentCreateKernel.ComputeNormalizedOrderSha256(snapshot),
        };

        // The delivery flag needs an exact Delivery order type and a positive amount due. The last
        // argument is true when the order has refunds that did not qualify as item reductions, so
        // it and hasQualifiedItemReductions are never both true.
        HybridEdgeCurrentOrderStateV1 state = new(
            snapshot,
            null,
            hasCustomerLedgerHistory,
            string.Equals(value.OrderType, "Delivery", StringComparison.Ordinal) && amountDue > 0M,
            hasUnsupportedPaymentHistory,
            false,
            false,
            null,
            false,
            null,
            itemReturns,
            hasQualifiedItemReductions,
            hasRefunds && !hasQualifiedItemReductions);

        // TryParse assigns this inside the constructor arguments; arguments are evaluated left to
        // right, so businessDay?.BusinessDate later in the same list sees the parsed value.
        HybridEdgeDailyOrderNumberV1 businessDay = default;
        // A null completion time stays null; a present one is converted to UTC before the epoch
        // check.
        DateTimeOffset? lastModified = value.CompletedAtUtc?.ToUniversalTime();
        // A completion time at or before the Unix epoch is dropped, and is recorded as not
        // trustworthy.
        bool lastModifiedInvalid = lastModified.HasValue &&
            lastModified.GetValueOrDefault() <= DateTimeOffset.UnixEpoch;
        // A missing completion time passes null with the trust flag set, while a time at or before
        // the epoch passes null with the flag cleared. The daily number is formatted and passed
        // through NoteCloudDaily only when TryParse succeeds, and the business date is read with
        // ?. so a null businessDay yields no date.
        input = new HybridEdgeLocalCurrentStateCompleteHistoryInputV1(
            batch.BusinessId,
            batch.NodeId,
            value.OrderStableSyncId,
            value.CanonicalOrderId,
            state,
            value.CanonicalLogicalOrderRevision,
            value.SourceWatermark,
            null,
            SourceKind,
            factSet,
            unavailable,
            HybridEdgeLocalCurrentStateSourceDispositionV1.CompleteAndUnchanged,
            payments,
            refunds,
            stockReferences,
            false,
            value.SourceGenerationId,
            opaqueStockMovements,
            new LocalCurrentOrderDisplayIdentity(
                batch.BusinessId, batch.NodeId, value.OrderStableSyncId, value.CanonicalOrderId,
                value.OrderNumber, value.CreatedAtUtc,
                value.CanonicalLogicalOrderRevision,
                lastModifiedInvalid ? null : lastModified,
                !lastModifiedInvalid,
                HybridEdgeDailyOrderNumberV1.TryParse(
                    value.DailyBusinessDate, value.DailyOrderNumber, out businessDay)
                    ? NoteCloudDaily(businessDay.Format()) : null,
                businessDay?.BusinessDate,
                LocalCurrentOrderPlatformFactsV1.From(value.Platform)),
            MapCloudSidecars(batch, value));
        return true;
    }

    /// <summary>
    /// Builds the optional cloud sidecars for a mapped order and returns null when neither a
    /// discount ledger nor delivery facts apply.
    /// </summary>
    private static LocalCurrentOrderCloudHistorySidecarsV1? MapCloudSidecars(
        HybridEdgeLocalCurrentOrderHistoryBatchV1 batch,
        HybridEdgeLocalCurrentOrderHistoryOrderV1 value)
    {
        LocalCurrentOrderCloudDiscountLedgerV1? discounts = null;
        PosDiscountLedgerOrderV1? ledger = value.DiscountLedger;
        // The discount ledger is kept only when it names this order and this exact revision; a
        // stale ledger is dropped silently.
        if (ledger is not null &&
            string.Equals(ledger.OrderStableSyncId, value.OrderStableSyncId, StringComparison.Ordinal) &&
            ledger.Version == value.CanonicalLogicalOrderRevision)
        {
            // The sidecar is stamped with the batch capture time, not a time taken from the
            // ledger.
            discounts = new(value.CanonicalLogicalOrderRevision,
                batch.CapturedAtUtc.ToUniversalTime(), ledger);
        }
        // Delivery facts are sought only for an exact, case-sensitive Delivery order type; From
        // can still return null, which the final check handles.
        LocalCurrentOrderCloudDeliveryFactsV1? delivery =
            string.Equals(value.OrderType, "Delivery", StringComparison.Ordinal)
                ? LocalCurrentOrderCloudDeliveryFactsV1.From(
                    value.DeliveryFacts, value.CanonicalLogicalOrderRevision, batch.CapturedAtUtc)
                : null;
        return discounts is null && delivery is null ? null : new(discounts, delivery);
    }

    /// <summary>
    /// Calls the daily-number notifier and returns the formatted number unchanged, so the call can
    /// sit inside a conditional expression among the constructor arguments.
    /// </summary>
    private static string NoteCloudDaily(string number)
    {
        HybridEdgeLocalDailyOrderNumberV1.NoteCloudDaily();
        return number;
    }

    /// <summary>
    /// Derives paid, due and change for the snapshot. The rule is final = paid-before-refund + due.
    /// It is first tried with net capture, or with reported paid clamped to the final amount, and
    /// only when that fails does TryProveCapturedPaidBeforeRefund try to explain the gap with
    /// verified refunds. On any failure all three outputs stay zero and the order is refused.
    /// </summary>
    private static bool TryMapFinancials(
        HybridEdgeLocalCurrentOrderHistoryOrderV1 value,
        out decimal amountPaid,
        out decimal amountDue,
        out decimal changeAmount)
    {
        amountPaid = 0M;
        amountDue = 0M;
        changeAmount = 0M;
        // Both paid and due must be reported; if either is missing the order cannot prove final =
        // paid + due and is refused.
        if (value.AmountPaid is not { } reportedPaid || value.AmountDue is not { } reportedDue)
        {
            return false;
        }

        if (!IsMoney(reportedPaid) || !IsMoney(reportedDue))
        {
            return false;
        }

        // Net capture is optional, but when supplied it replaces reported paid in the identity
        // below.
        if (value.NetCapturedAmount is { } capturedAmount && !IsMoney(capturedAmount))
        {
            return false;
        }

        // A missing gross tender falls back to reported paid, which makes the gross reduction zero
        // when the refund proof runs.
        decimal grossTendered = value.GrossTenderedAmount ?? reportedPaid;
        if (!IsMoney(grossTendered))
        {
            return false;
        }

        // Without a net capture, paid is clamped to the final amount, so overpayment is not
        // counted twice. Example: final 40.00 and reported paid 50.00 give 40.00 paid before
        // refund.
        decimal paidBeforeRefund = value.NetCapturedAmount ??
            (reportedPaid <= value.FinalAmount ? reportedPaid : value.FinalAmount);
        if (!IsMoney(paidBeforeRefund))
        {
            return false;
        }

        // Normal pay-in-full rows already satisfy the identity. The single
        // provable inconsistency is refund-split gross/net reporting (or an
        // omitted net for payment refunds): gross receipts are reduced as a
        // group, and the reported settled amount is gross less refund. Search
        // only completed refund rows with positive magnitude, canonical
        // identity, and present ledger identity; bypass/unknown rows cannot
        // contribute. Do not sum columns independently: a scalar refund may
        // reduce gross tender and repeat as a net-financing reversal.
        if (value.FinalAmount != paidBeforeRefund + reportedDue &&
            !TryProveCapturedPaidBeforeRefund(
                value, reportedPaid, reportedDue, grossTendered,
                value.NetCapturedAmount, out paidBeforeRefund))
        {
            return false;
        }

        // Whichever path produced paidBeforeRefund, the identity is checked once more, so on
        // success amountPaid plus amountDue always equals FinalAmount.
        if (value.FinalAmount != paidBeforeRefund + reportedDue)
        {
            return false;
        }

        // A missing change amount is zero. Example: final 40.00, reported paid 50.00, due 0.00 and
        // no net capture clamp paid to 40.00, and a reported change such as 10.00 is stored as
        // given, without comparing it to the overpayment on this path.
        decimal reportedChange = value.ChangeAmount ?? 0M;
        if (!IsMoney(reportedChange))
        {
            return false;
        }

        amountPaid = paidBeforeRefund;
        amountDue = reportedDue;
        changeAmount = reportedChange;
        return true;
    }

    /// <summary>
    /// Tries to explain a final amount that net capture plus due does not reach, using completed
    /// refunds that are each fully carried by negative payment rows. It returns false on any doubt,
    /// and the caller then refuses the order. A true result sets paidBeforeRefund to net capture
    /// plus refunds less the gross reduction.
    /// </summary>
    private static bool TryProveCapturedPaidBeforeRefund(
        HybridEdgeLocalCurrentOrderHistoryOrderV1 value,
        decimal reportedPaid,
        decimal reportedDue,
        decimal grossTendered,
        decimal? netPaid,
        out decimal paidBeforeRefund)
    {
        paidBeforeRefund = 0M;
        // Gross reduction is how far gross tender exceeds reported paid; when gross tender was
        // missing, the caller substituted reported paid, so this is zero.
        decimal grossReduction = grossTendered - reportedPaid;
        // The proof needs a net payment below the final amount, at least one refund, and reported
        // paid not above gross tendered. Anything else is left to the plain identity check in the
        // caller.
        if (netPaid is not { } payment || !IsMoney(payment) ||
            value.Refunds is not { Count: > 0 } || grossReduction < 0M ||
            payment >= value.FinalAmount)
        {
            return false;
        }

        // refundTotal accumulates verified refunds so each new refund can be checked against the
        // room that is left.
        decimal refundTotal = 0M;
        List<decimal> distinctRefundAmounts =
            new(value.Refunds.Count);
        foreach (HybridEdgeLocalCurrentOrderHistoryRefundV1 refund in value.Refunds)
        {
            // Each refund must be a completed item-or-order or payment refund in the order
            // currency, with a positive money amount, a positive canonical refund id and a
            // non-blank source operation. Cumulative refunds may not exceed final + gross
            // reduction - net. Example: final 40.00, gross reduction 10.00 and net 30.00 leave
            // 20.00; a first refund of 15.00 leaves 5.00, so a second of 10.00 refuses. A bad
            // refund refuses the proof instead of being skipped.
            if (refund is null ||
                refund.Kind is not "item-or-order" and not "payment" ||
                !string.Equals(refund.Status, "Completed", StringComparison.Ordinal) ||
                !string.Equals(refund.CurrencyCode, value.CurrencyCode, StringComparison.Ordinal) ||
                !IsMoney(refund.Amount) || refund.Amount <= 0M ||
                refund.Amount > value.FinalAmount + grossReduction - payment - refundTotal ||
                refund.CanonicalRefundId is not > 0 ||
                string.IsNullOrWhiteSpace(refund.SourceOperationId))
            {
                return false;
            }

            // Each refund has to be carried by negative payment rows that name its refund id and
            // add up to exactly its amount. A refund without such rows, or whose rows disagree,
            // refuses the whole proof.
            HybridEdgeLocalCurrentOrderHistoryPaymentV1[] carriers = value.Payments
                .Where(payment => payment?.RefundId == refund.CanonicalRefundId &&
                    payment.TenderedAmount < 0M)
                .ToArray();
            // Value is read safely because the filter already required a negative tender. Each
            // carrier is rechecked against a one-element refund list, so it must bind to this
            // refund rather than to another one in the order.
            if (carriers.Length == 0 ||
                carriers.Sum(payment => -payment.TenderedAmount!.Value) != refund.Amount ||
                carriers.Any(payment => !IsNegativePaymentRepresentedByRefundOrReversal(
                    payment, value.Payments, [refund], value.CurrencyCode)))
            {
                return false;
            }

            refundTotal += refund.Amount;
            // Amounts are kept in feed order for the subset search below, and equal amounts stay
            // as separate entries.
            distinctRefundAmounts.Add(refund.Amount);
        }

        // Gross reduction is not a refund ledger identity, so it cannot assign
        // a refund to that reduction. Accept only an exact nonempty subset of
        // the positive, fully identity-bound refund amounts verified above.
        if (grossReduction > 0M &&
            !IsSumOfSomeRefunds(distinctRefundAmounts, grossReduction))
        {
            return false;
        }

        decimal prospectiveTotal = payment + refundTotal - grossReduction;
        // prospectiveTotal is net capture plus verified refunds less the gross reduction. Example:
        // net 30.00, one refund of 10.00, gross tendered 60.00 against reported paid 50.00 gives
        // 30.00 + 10.00 - 10.00 = 30.00, and a final amount of 40.00 then needs 10.00 due.
        if (!IsMoney(prospectiveTotal) || prospectiveTotal > reportedPaid ||
            value.FinalAmount != prospectiveTotal + reportedDue)
        {
            return false;
        }
        // When change is reported, reported paid must equal the proven total plus change; in the
        // 30.00 example with reported paid 50.00, change must be 20.00.
        if (value.ChangeAmount is { } change &&
            reportedPaid != prospectiveTotal + change)
        {
            return false;
        }

        paidBeforeRefund = prospectiveTotal;
        return true;
    }

    // The set of candidate subtotals is capped so a long refund list cannot
    // grow it without bound.
    private static bool IsSumOfSomeRefunds(
        IReadOnlyList<decimal> amounts, decimal target)
    {
        // The set starts at zero, so every recorded subtotal is a real subset sum. Sums at or
        // above the target are never kept, because every amount is positive and a larger sum
        // cannot shrink back to it.
        HashSet<decimal> sums = [0M];
        // Each amount is tried once against the subtotals that existed before it. Example: amounts
        // 10.00, 5.00 and 7.00 with target 12.00 give {0, 10}, then {0, 10, 5} with 15 dropped,
        // then 5 + 7 = 12 returns true.
        foreach (decimal amount in amounts)
        {
            // The loop walks a snapshot because new sums are added to the set while it is being
            // enumerated.
            foreach (decimal currentSum in sums.ToArray())
            {
                decimal next = currentSum + amount;
                if (next == target)
                {
                    return true;
                }
                if (next < target)
                {
                    // Giving up once the subtotal cap is passed counts as "no subset", so an order
                    // with too many distinct refund combinations is refused rather than searched
                    // exhaustively.
                    if (sums.Add(next) && sums.Count > MaximumRefundSumCandidates)
                    {
                        return false;
                    }
                }
            }
        }
        // No subset hit the target exactly, so the gross reduction stays unexplained and the proof
        // fails.
        return false;
    }

    /// <summary>
    /// Validates every item and builds the snapshot lines in source order; one bad item refuses the
    /// whole list, and with it the order. Item ids must be canonical and unique, revisions positive
    /// and below long.MaxValue, paid quantity no more than ordered quantity, and menu instance and
    /// index values in range when present.
    /// </summary>
    private static bool TryMapItems(
        IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryItemV1> values,
        out ImmutableArray<PosOpenOrderItemSnapshot> items)
    {
        items = default;
        if (values.Count > MaximumItems)
        {
            return false;
        }

        // The builder has exact capacity, so MoveToImmutable needs every item added or it throws.
        // Every path either adds one or returns false.
        ImmutableArray<PosOpenOrderItemSnapshot>.Builder builder =
            ImmutableArray.CreateBuilder<PosOpenOrderItemSnapshot>(values.Count);
        // Ordinal set of seen item ids; the second occurrence of an id refuses the list.
        HashSet<string> identities = new(StringComparer.Ordinal);
        try
        {
            foreach (HybridEdgeLocalCurrentOrderHistoryItemV1 source in values)
            {
            if (source is null ||
                !IsCanonicalGuid(source.OrderItemStableSyncId) ||
                !identities.Add(source.OrderItemStableSyncId) ||
                source.Revision is <= 0 or long.MaxValue ||
                !IsQuantity(source.Quantity) || !IsQuantity(source.QuantityPaid) ||
                source.QuantityPaid > source.Quantity ||
                !IsMoney(source.TotalPrice) || !IsMoney(source.UnitPrice) || !IsMoney(source.ExtraCharge) ||
                !IsBounded(source.Status, 128) || !IsBounded(source.PreparationStatus, 128) ||
                !IsOptionalCanonicalGuid(source.ProductStableSyncId) ||
                !IsOptionalBounded(source.ProductName, 512) ||
                !IsOptionalCanonicalGuid(source.VariantStableSyncId) ||
                !IsOptionalBounded(source.VariantName, 512) ||
                !IsOptionalCanonicalGuid(source.MenuStableSyncId) ||
                source.MenuInstance is < 1 or > 1_000_000 ||
                source.MenuItemInstanceIndex is < 1 or > 10_000 ||
                !IsOptionalCanonicalGuid(source.MenuItemStableSyncId) ||
                !IsOptionalBounded(source.MenuItemSelectionType, 64) ||
                !IsOptionalBounded(source.MenuChoiceGroupName, 512) ||
                !IsOptionalBounded(source.Notes, 2048) ||
                !IsUtc(source.CreatedAtUtc) ||
                source.UpdatedAtUtc is { } updatedAt && !IsUtc(updatedAt) ||
                source.TaxPercentage is { } taxPercentage &&
                    (taxPercentage is < 0M or > 100M || decimal.Round(taxPercentage, 2) != taxPercentage) ||
                source.Options is null ||
                !TryMapOptions(source.Options, out ImmutableArray<PosOrderCreateSelectedOptionResult> options))
            {
                return false;
            }

            // Summing option deltas can overflow decimal, which the OverflowException handler
            // turns into a refusal.
            decimal optionsExtra = options.Sum(option => option.PriceDelta);
            // Options must net to signed money, and unit price plus options plus extra charge must
            // not be negative. Example: unit 5.00, options -6.00 and extra 0.50 give -0.50, which
            // refuses the item.
            if (!IsSignedMoney(optionsExtra) ||
                !HasNonNegativeUnitTotal(source.UnitPrice, optionsExtra, source.ExtraCharge))
            {
                return false;
            }

            // A complimentary record is optional; when present it must pass TryMapComplimentary or
            // the item is refused.
            PosOpenOrderItemComplimentarySnapshot? complimentary = null;
            if (source.Complimentary is { } carried)
            {
                if (!TryMapComplimentary(
                        source, carried, options, optionsExtra, out complimentary))
                {
                    return false;
                }
            }
            // The total price is stored as sent and is not recomputed from unit price, options and
            // extra charge.
            builder.Add(new PosOpenOrderItemSnapshot(
                source.OrderItemStableSyncId,
                source.Quantity,
                source.QuantityPaid,
                source.TotalPrice,
                source.Status,
                source.PreparationStatus,
                source.IsPreparationWorkflowBypassed,
                NullIfEmpty(source.ProductStableSyncId),
                NullIfEmpty(source.ProductName),
                NullIfEmpty(source.VariantStableSyncId),
                NullIfEmpty(source.VariantName),
                options,
                source.UnitPrice,
                optionsExtra,
                NullIfEmpty(source.Notes),
                source.CreatedAtUtc,
                NullIfEmpty(source.MenuStableSyncId),
                source.ExtraCharge,
                source.Revision,
                NullIfEmpty(source.MenuItemStableSyncId),
                source.MenuItemInstanceIndex,
                source.MenuInstance,
                NullIfEmpty(source.MenuItemSelectionType),
                NullIfEmpty(source.MenuChoiceGroupName),
                complimentary,
                source.TaxPercentage));
            }
            // The builder was sized to the item count and each iteration added exactly one line,
            // so the move succeeds.
            items = builder.MoveToImmutable();
            return true;
        }
        catch (OverflowException)
        {
            // Resets the out value so that no partial array reaches the caller.
            items = default;
            return false;
        }
    }

    // A complimentary line carries zero prices; its original prices and the
    // per-option price deltas come from the carried complimentary snapshot.
    private static bool TryMapComplimentary(
        HybridEdgeLocalCurrentOrderHistoryItemV1 item,
        HybridEdgeLocalCurrentOrderHistoryItemComplimentaryV1 carried,
        ImmutableArray<PosOrderCreateSelectedOptionResult> options,
        decimal optionsExtraPerUnit,
        out PosOpenOrderItemComplimentarySnapshot complimentary)
    {
        // Checks the carried original prices and replaces each option's zero delta with the
        // carried one, matched by canonical option id. A duplicate carried id, or an item option
        // without a carried counterpart, refuses the complimentary record and with it the item.
        complimentary = null!;
        // The free line must itself be priced at zero, and the carried snapshot must cover the
        // same number of options.
        if (carried.Options is null ||
            carried.Options.Count != item.Options.Count ||
            item.UnitPrice != 0M ||
            item.TotalPrice != 0M ||
            item.ExtraCharge != 0M ||
            optionsExtraPerUnit != 0M ||
            !IsMoney(carried.UnitPrice) ||
            !IsMoney(carried.ExtraCharge) || !IsMoney(carried.TotalPrice) ||
            !IsBounded(carried.Reason, 200) || !IsUtc(carried.AtUtc) ||
            !IsOptionalCanonicalGuid(carried.ByUserId))
        {
            return false;
        }

        Dictionary<int, decimal> carriedChoices = [];
        foreach (HybridEdgeLocalCurrentOrderHistoryItemComplimentaryOptionV1 value in
                 carried.Options)
        {
            if (value is null ||
                !IsSignedMoney(value.PriceDelta) || !carriedChoices.TryAdd(
                    value.CanonicalOptionId, value.PriceDelta))
            {
                return false;
            }
        }

        ImmutableArray<PosOrderCreateSelectedOptionResult>.Builder selected =
            ImmutableArray.CreateBuilder<PosOrderCreateSelectedOptionResult>(options.Length);
        // The result keeps the item's option order, since TryMapOptions preserved source order.
        // Example: item options with ids 7 and 9, and carried entries 9 with 1.50 and 7 with 0.00,
        // give deltas 0.00 then 1.50.
        for (int index = 0; index < options.Length; index++)
        {
            // Options are matched by canonical option id, not by position. A duplicate id in the
            // carried list has already been refused.
            if (!carriedChoices.TryGetValue(
                    item.Options[index].CanonicalOptionId, out decimal priceDelta))
            {
                return false;
            }

            selected.Add(options[index] with
            {
                PriceDelta = priceDelta,
            });
        }

        // The carried unit price plus carried deltas plus carried extra charge must not be
        // negative, the same rule applied to ordinary lines.
        decimal lineOptionsExtra = selected.Sum(option => option.PriceDelta);
        if (!HasNonNegativeUnitTotal(
                carried.UnitPrice, lineOptionsExtra, carried.ExtraCharge))
        {
            return false;
        }

        // Every option index was added, so moving out of the exact-capacity builder succeeds.
        complimentary = new PosOpenOrderItemComplimentarySnapshot(
            carried.UnitPrice, carried.ExtraCharge, selected.MoveToImmutable(),
            carried.TotalPrice);
        return true;
    }

    /// <summary>
    /// Maps an item's options in source order. Option ids must be canonical and unique within the
    /// item, group ids canonical, names bounded, and deltas signed money, so negative deltas are
    /// allowed.
    /// </summary>
    private static bool TryMapOptions(
        IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryItemOptionV1> values,
        out ImmutableArray<PosOrderCreateSelectedOptionResult> options)
    {
        options = default;
        // Options share the 256-entry source-length cap.
        if (values.Count > MaximumSourceLength)
        {
            return false;
        }

        ImmutableArray<PosOrderCreateSelectedOptionResult>.Builder builder =
            ImmutableArray.CreateBuilder<PosOrderCreateSelectedOptionResult>(values.Count);
        HashSet<string> identities = new(StringComparer.Ordinal);
        foreach (HybridEdgeLocalCurrentOrderHistoryItemOptionV1 value in values)
        {
            if (value is null ||
                !IsCanonicalGuid(value.OptionStableSyncId) ||
                !identities.Add(value.OptionStableSyncId) ||
                !IsCanonicalGuid(value.OptionGroupStableSyncId) ||
                !IsBounded(value.OptionGroupName, 512) ||
                !IsBounded(value.OptionName, 512) ||
                !IsSignedMoney(value.PriceDelta))
            {
                return false;
            }

            builder.Add(new PosOrderCreateSelectedOptionResult(
                value.OptionGroupStableSyncId,
                value.OptionGroupName,
                value.OptionStableSyncId,
                value.OptionName,
                value.PriceDelta));
        }

        options = builder.MoveToImmutable();
        return true;
    }
    /// <summary>
    /// Records positive payment rows as facts and skips negative rows that a mapped refund or
    /// reversal carries; any other row refuses the whole list. Persistent ids must be unique among
    /// recorded rows and equal their historical identity, and a captured amount may not exceed the
    /// tender. allocationsAvailable reports whether every recorded row had a known item allocation
    /// list.
    /// </summary>
    private static bool TryMapPayments(
        IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryPaymentV1> values,
        IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryRefundV1> refunds,
        bool refundHistoryAvailable,
        string currencyCode,
        IReadOnlyDictionary<string, PosOpenOrderItemSnapshot> items,
        out ImmutableArray<HybridEdgeLocalCurrentStatePaymentHistoryFactV1> facts,
        out bool allocationsAvailable)
    {
        facts = default;
        allocationsAvailable = false;
        if (values.Count > MaximumLedgerEntries)
        {
            return false;
        }

        ImmutableArray<HybridEdgeLocalCurrentStatePaymentHistoryFactV1>.Builder builder =
            ImmutableArray.CreateBuilder<
                HybridEdgeLocalCurrentStatePaymentHistoryFactV1>();
        // Starts true, so a list with no recorded rows still reports allocations as available.
        bool allAllocationsKnown = true;
        HashSet<string> identities = new(StringComparer.Ordinal);
        foreach (HybridEdgeLocalCurrentOrderHistoryPaymentV1 value in values)
        {
            // The tender must always be present. Zero is refused below, and a negative amount
            // passes only as an inverse of a known refund.
            if (value is null ||
                (value.TenderedAmount is not { } signedTendered))
            {
                return false;
            }

            // A negative tender is accepted only when it lies in negative money range, refund
            // history mapped, and a refund or reversal carries exactly this row.
            if (signedTendered < 0M)
            {
                if (IsNegativeMoney(signedTendered) &&
                    refundHistoryAvailable &&
                    IsNegativePaymentRepresentedByRefundOrReversal(
                        value, values, refunds, currencyCode))
                {
                    // An accepted negative row is skipped, not recorded; its amount is already in
                    // refund history.
                    continue;
                }

                return false;
            }

            // Zero tender is refused, so every recorded row is strictly positive.
            if (signedTendered == 0M ||
                !IsMoney(signedTendered) ||
                !IsBounded(value.PersistentPaymentId, MaximumIdentityLength) ||
                !identities.Add(value.PersistentPaymentId) ||
                !string.Equals(value.HistoricalIdentity,
                    value.PersistentPaymentId, StringComparison.Ordinal) ||
                !IsOptionalCanonicalGuid(value.PaymentStableSyncId) ||
                !IsOptionalCanonicalGuid(value.PaymentTypeStableSyncId) ||
                value.CapturedAmount is { } captured &&
                    (!IsMoney(captured) || captured > signedTendered) ||
                !IsCurrency(value.CurrencyCode) ||
                !string.Equals(value.CurrencyCode, currencyCode, StringComparison.Ordinal) ||
                !IsBounded(value.Status, 64) ||
                !IsOptionalBounded(value.TenderCategory, 64) ||
                !IsOptionalBounded(value.CollectionMode, 64) ||
                !IsUtc(value.OccurredAtUtc))
            {
                return false;
            }

            // An unknown allocation list does not refuse the payment; it only clears the
            // order-level allocation flag.
            ImmutableArray<HybridEdgeLocalCurrentStateItemAllocationV1> allocations =
                TryMapPaymentAllocations(value, items, out bool allocationsKnown);
            allAllocationsKnown &= allocationsKnown;
            // The source operation is kept only when it is a canonical GUID; otherwise the fact
            // carries null.
            builder.Add(new HybridEdgeLocalCurrentStatePaymentHistoryFactV1(
                value.PersistentPaymentId,
                NullIfEmpty(value.PaymentStableSyncId),
                null,
                value.PaymentTypeStableSyncId,
                signedTendered,
                value.CurrencyCode,
                value.Status,
                value.OccurredAtUtc,
                SourceKind,
                allocations,
                NullIfEmpty(value.TenderCategory),
                NullIfEmpty(value.CollectionMode),
                null,
                null,
                value.CapturedAmount,
                IsCanonicalGuid(value.SourceOperationId) ? value.SourceOperationId : null));
        }

        facts = builder.ToImmutable();
        allocationsAvailable = allAllocationsKnown;
        return true;
    }

    // A negative payment row is accepted only when its exact amount and its
    // provenance are carried by one refund or reversal.
    private static bool IsNegativePaymentRepresentedByRefundOrReversal(
        HybridEdgeLocalCurrentOrderHistoryPaymentV1 payment,
        IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryPaymentV1> payments,
        IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryRefundV1> refunds,
        string orderCurrencyCode)
    {
        // First checks the negative row itself: a negative money tender, a bounded persistent id
        // equal to its historical identity, the inbound source tag, a matching currency, a
        // zero-offset time, and positive original, refund and reversal ids when present.
        if (payment.TenderedAmount is not { } signedTendered ||
            !IsNegativeMoney(signedTendered) ||
            !IsBounded(payment.PersistentPaymentId, MaximumIdentityLength) ||
            !string.Equals(payment.HistoricalIdentity,
                payment.PersistentPaymentId, StringComparison.Ordinal) ||
            !string.Equals(payment.SourceKind,
                "historical-api-v1", StringComparison.Ordinal) ||
            !IsCurrency(payment.CurrencyCode) ||
            !string.Equals(payment.CurrencyCode, orderCurrencyCode, StringComparison.Ordinal) ||
            !IsBounded(payment.Status, 64) ||
            !IsUtc(payment.OccurredAtUtc) ||
            !IsOptionalBounded(payment.SourceOperationId, MaximumIdentityLength) ||
            payment.OriginalPaymentId is <= 0 ||
            payment.RefundId is <= 0 ||
            payment.ReversalId is <= 0)
        {
            return false;
        }

        // The refund must cover the positive magnitude of the row. Example: a row of -15.00 gives
        // 15.00.
        decimal expectedRefundAmount = -signedTendered;
        // The first refund that binds the row wins. A refund with an allocation for this payment's
        // ledger id may be larger than the row, but that allocation must equal the row; without
        // one, the refund amount must equal the row exactly and share an id or source operation
        // with it. Example: a -15.00 row binds to a 25.00 refund only through a 15.00 allocation,
        // and directly only to a 15.00 refund.
        foreach (HybridEdgeLocalCurrentOrderHistoryRefundV1 refund in refunds)
        {
            HybridEdgeLocalCurrentOrderHistoryRefundPaymentAllocationV1? allocation;
            if (!IsUsableNegativeCarrier(
                    refund, expectedRefundAmount, payment.CurrencyCode) ||
                !TryGetExactNegativeCarrierAllocation(
                    payment, refund, expectedRefundAmount, out allocation))
            {
                continue;
            }

            if (allocation is not null)
            {
                // A refund may legitimately spend only part of one original
                // payment; it cannot be bound to a superset of that original.
                if (refund.Amount < expectedRefundAmount ||
                    !HasConsistentOriginalPayment(
                        payment, payments, refund, allocation) ||
                    !HasConsistentAllocationSourceOperation(payment, allocation))
                {
                    continue;
                }

                return true;
            }

            // Direct path: an exact amount, a shared refund id, reversal id or source operation,
            // and a consistent original payment.
            if (refund.Amount == expectedRefundAmount &&
                HasDirectNegativeCarrierIdentity(
                    payment, refund) &&
                HasConsistentOriginalPayment(
                    payment, payments, refund, null))
            {
                return true;
            }
        }

        // No refund in the list carried the row, so the caller refuses it.
        return false;
    }

    /// <summary>
    /// Checks a refund as a carrier for a given magnitude: a bounded persistent id equal to its
    /// historical identity, the inbound source tag, ids in range, a money amount at least the
    /// expected one, the row's currency, a bounded status, a zero-offset time, and bounded optional
    /// identity strings.
    /// </summary>
    private static bool IsUsableNegativeCarrier(
        HybridEdgeLocalCurrentOrderHistoryRefundV1? refund,
        decimal expectedAmount,
        string paymentCurrencyCode)
    {
        return refund is not null &&
            IsBounded(refund.PersistentRefundId, MaximumIdentityLength) &&
            string.Equals(refund.HistoricalIdentity,
                refund.PersistentRefundId, StringComparison.Ordinal) &&
            string.Equals(refund.SourceKind,
                "historical-api-v1", StringComparison.Ordinal) &&
            !IsNegativeCarrierIdentityOutOfRange(refund) &&
            IsMoney(refund.Amount) &&
            refund.Amount >= expectedAmount &&
            IsCurrency(refund.CurrencyCode) &&
            string.Equals(refund.CurrencyCode,
                paymentCurrencyCode, StringComparison.Ordinal) &&
            IsBounded(refund.Status, 64) &&
            IsUtc(refund.OccurredAtUtc) &&
            IsOptionalBounded(
                refund.SourceOperationId, MaximumIdentityLength) &&
            IsOptionalBounded(
                refund.OriginalPaymentPersistentId, MaximumIdentityLength) &&
            IsOptionalBounded(
                refund.OriginalPaymentSourceOperationId,
                MaximumIdentityLength);
    }

    /// <summary>
    /// True means unusable: both a refund id and a reversal id are set, or any id that is present
    /// is zero or negative. Absent ids count as in range.
    /// </summary>
    private static bool IsNegativeCarrierIdentityOutOfRange(
        HybridEdgeLocalCurrentOrderHistoryRefundV1 refund)
    {
        // A row carrying both a refund id and a reversal id cannot be bound to one negative
        // payment.
        if (refund.CanonicalRefundId is not null &&
            refund.CanonicalReversalId is not null)
        {
            return true;
        }

        return refund.CanonicalRefundId is <= 0 ||
               refund.CanonicalReversalId is <= 0 ||
               refund.OriginalPaymentId is <= 0;
    }

    private static bool TryGetExactNegativeCarrierAllocation(
        HybridEdgeLocalCurrentOrderHistoryPaymentV1 payment,
        HybridEdgeLocalCurrentOrderHistoryRefundV1 refund,
        decimal expectedAmount,
        out HybridEdgeLocalCurrentOrderHistoryRefundPaymentAllocationV1? matchedAllocation)
    {
        matchedAllocation = null;
        // No allocations, or no canonical payment id, means a direct carrier: true with a null
        // match.
        if (refund.PaymentAllocations is null ||
            payment.CanonicalPaymentId <= 0)
        {
            // Also reached when the payment has no positive canonical id, so such a payment can
            // bind only through the direct path.
            return true;
        }

        foreach (HybridEdgeLocalCurrentOrderHistoryRefundPaymentAllocationV1? allocation in
                 refund.PaymentAllocations)
        {
            // A null allocation compares as null and is skipped, as are allocations for other
            // ledger payments.
            if (allocation?.CanonicalLedgerPaymentId == payment.CanonicalPaymentId)
            {
                // A second allocation for the same ledger payment, or one whose amount differs
                // from the inverse payment, rejects this refund as a carrier.
                if (matchedAllocation is not null ||
                    !IsBounded(
                        allocation.PersistentAllocationId,
                        MaximumIdentityLength) ||
                    allocation.OriginalPaymentId is <= 0 ||
                    !IsOptionalBounded(
                        allocation.OriginalPaymentPersistentId,
                        MaximumIdentityLength) ||
                    !IsMoney(allocation.AllocatedAmount) ||
                    allocation.AllocatedAmount != expectedAmount ||
                    !IsOptionalBounded(
                        allocation.SourceOperationId,
                        MaximumIdentityLength) ||
                    !IsUtc(allocation.OccurredAtUtc))
                {
                    return false;
                }

                matchedAllocation = allocation;
            }
        }

        // True with a null match also covers an allocation list that never names this payment,
        // which leaves the caller to try the direct path.
        return true;
    }

    // A direct carrier shares the refund id, the reversal id, or the source
    // operation with the negative payment.
    private static bool HasDirectNegativeCarrierIdentity(
        HybridEdgeLocalCurrentOrderHistoryPaymentV1 payment,
        HybridEdgeLocalCurrentOrderHistoryRefundV1 refund)
    {
        // A refund id or reversal id must be present on both sides and equal; a null on either
        // side never matches.
        if ((payment.RefundId is { } refundId &&
                refund.CanonicalRefundId is { } candidateRefundId &&
                candidateRefundId == refundId) ||
            (payment.ReversalId is { } reversalId &&
                refund.CanonicalReversalId is { } candidateReversalId &&
                candidateReversalId == reversalId))
        {
            return true;
        }

        // The fallback needs a non-empty source operation on the payment that equals the refund's
        // source operation ordinally.
        return !string.IsNullOrEmpty(payment.SourceOperationId) &&
            string.Equals(payment.SourceOperationId,
                refund.SourceOperationId, StringComparison.Ordinal);
    }

    // Prove the original-payment identity chain before a refund row is allowed
    // to authenticate an inverse payment. All populated values must refer to
    // the same original.
    private static bool HasConsistentOriginalPayment(
        HybridEdgeLocalCurrentOrderHistoryPaymentV1 payment,
        IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryPaymentV1> payments,
        HybridEdgeLocalCurrentOrderHistoryRefundV1 refund,
        HybridEdgeLocalCurrentOrderHistoryRefundPaymentAllocationV1? allocation)
    {
        // Plural identity applies when the refund splits across several distinct ledger payments
        // with more than one original, the allocations add up to the refund amount, and one of
        // them matches the refund's own original. The refund-level original then no longer has to
        // match this payment.
        bool usesRefundPluralIdentity = allocation is not null &&
            refund.PaymentAllocations is { Count: > 1 } &&
            refund.PaymentAllocations.All(part =>
                part?.CanonicalLedgerPaymentId is > 0 &&
                part.OriginalPaymentId is > 0 &&
                part.AllocatedAmount > 0M) &&
            refund.PaymentAllocations.Select(part => part.CanonicalLedgerPaymentId).Distinct().Count() ==
                refund.PaymentAllocations.Count &&
            refund.PaymentAllocations.Select(part => part.OriginalPaymentId).Distinct().Count() > 1 &&
            refund.PaymentAllocations.Sum(part => part.AllocatedAmount) == refund.Amount &&
            refund.PaymentAllocations.Any(part =>
                part.OriginalPaymentId == refund.OriginalPaymentId &&
                part.OriginalPaymentPersistentId == refund.OriginalPaymentPersistentId);

        // The original payment id is taken from the negative row first, then from the allocation,
        // then from the refund; every populated value must then agree with it.
        int? originalPaymentId = payment.OriginalPaymentId ??
            allocation?.OriginalPaymentId ??
            refund.OriginalPaymentId;
        // A null resolved id passes this range test, because a lifted comparison with null is
        // false; it is then judged only through the persistent id checks below.
        if (originalPaymentId <= 0 ||
            payment.OriginalPaymentId is { } immediateOriginalId &&
                immediateOriginalId != originalPaymentId ||
            !usesRefundPluralIdentity && refund.OriginalPaymentId is { } refundOriginalId &&
                refundOriginalId != originalPaymentId ||
            allocation?.OriginalPaymentId is { } allocationOriginalId &&
                allocationOriginalId != originalPaymentId)
        {
            return false;
        }

        // Under plural identity, the refund-level persistent original id is ignored and only the
        // allocation's one counts. Example: a 30.00 refund split 20.00 to ledger payment 101 with
        // original 11 and 10.00 to ledger payment 102 with original 12, where the refund names
        // original 11 with the first allocation's persistent id, lets a row bound to 102 claim
        // original 12.
        string? persistentOriginalId = usesRefundPluralIdentity
            ? null
            : refund.OriginalPaymentPersistentId;
        string? allocationPersistentOriginalId =
            allocation?.OriginalPaymentPersistentId;
        // When both the refund and the allocation name a persistent original id, the two must be
        // equal.
        if (persistentOriginalId is not null &&
            allocationPersistentOriginalId is not null &&
            !string.Equals(
                persistentOriginalId, allocationPersistentOriginalId,
                StringComparison.Ordinal))
        {
            return false;
        }

        string? referencedPersistentOriginalId =
            persistentOriginalId ?? allocationPersistentOriginalId;
        // With no persistent original id to check, the numeric chain alone decides and no original
        // row is looked up.
        if (referencedPersistentOriginalId is null)
        {
            return true;
        }
        // A referenced persistent id must also meet the identity length and string rules.
        if (!IsBounded(referencedPersistentOriginalId, MaximumIdentityLength))
        {
            return false;
        }

        // Finds the payment row whose canonical id equals the resolved original id; a second such
        // row refuses the match.
        HybridEdgeLocalCurrentOrderHistoryPaymentV1? original = null;
        // The original must appear exactly once among the payments. A duplicate canonical id
        // refuses the match.
        foreach (HybridEdgeLocalCurrentOrderHistoryPaymentV1 candidate in payments)
        {
            if (candidate?.CanonicalPaymentId != originalPaymentId)
            {
                continue;
            }
            if (original is not null)
            {
                return false;
            }
            original = candidate;
        }

        // The original must be a positive money tender with a bounded persistent id equal to its
        // historical identity, in the negative row's currency, and named by the referenced
        // persistent id.
        return original?.TenderedAmount is > 0M and { } &&
            IsMoney(original.TenderedAmount.Value) &&
            IsBounded(original.PersistentPaymentId, MaximumIdentityLength) &&
            string.Equals(original.HistoricalIdentity,
                original.PersistentPaymentId, StringComparison.Ordinal) &&
            IsCurrency(original.CurrencyCode) &&
            string.Equals(original.CurrencyCode,
                payment.CurrencyCode, StringComparison.Ordinal) &&
            string.Equals(referencedPersistentOriginalId,
                original.PersistentPaymentId, StringComparison.Ordinal);
    }

    // When both carry a source operation, they must name the same one.
    private static bool HasConsistentAllocationSourceOperation(
        HybridEdgeLocalCurrentOrderHistoryPaymentV1 payment,
        HybridEdgeLocalCurrentOrderHistoryRefundPaymentAllocationV1 allocation)
    {
        // A null or empty source operation on either side counts as absent and does not conflict.
        return string.IsNullOrEmpty(payment.SourceOperationId) ||
            string.IsNullOrEmpty(allocation.SourceOperationId) ||
            string.Equals(payment.SourceOperationId, allocation.SourceOperationId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Maps one payment's item allocation rows. A bad row, an unknown item, a duplicate allocation
    /// id, or a null or oversized list makes the whole list unknown and returns a default array
    /// rather than an empty one; the payment itself is still recorded.
    /// </summary>
    private static ImmutableArray<HybridEdgeLocalCurrentStateItemAllocationV1>
        TryMapPaymentAllocations(
            HybridEdgeLocalCurrentOrderHistoryPaymentV1 value,
            IReadOnlyDictionary<string, PosOpenOrderItemSnapshot> items,
            out bool known)
    {
        known = true;
        // A missing list is reported as unknown, not as an empty allocation.
        if (value.ItemAllocations is null)
        {
            known = false;
            return default;
        }

        if (value.ItemAllocations.Count > MaximumItems)
        {
            known = false;
            return default;
        }

        List<HybridEdgeLocalCurrentStateItemAllocationV1> rows =
            new(value.ItemAllocations.Count);
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (HybridEdgeLocalCurrentOrderHistoryPaymentItemAllocationV1 row in
                 value.ItemAllocations)
        {
            // A zero-quantity row is allowed only with a zero unit price and a positive amount.
            // Example: quantity 0, unit 0.00 and amount 2.00 pass; quantity 0 with unit 3.00 is
            // refused.
            if (row is null ||
                !IsBounded(row.PersistentAllocationId, MaximumIdentityLength) ||
                !ids.Add(row.PersistentAllocationId) ||
                !IsCanonicalGuid(row.OrderItemStableSyncId) ||
                !items.ContainsKey(row.OrderItemStableSyncId) ||
                row.AllocatedQuantity is not { } rowQuantity ||
                row.AllocatedAmount is not { } amount ||
                row.UnitPrice is not { } unitPrice ||
                !IsQuantity(rowQuantity) || rowQuantity == 0M &&
                    (unitPrice != 0M || amount <= 0M) ||
                !IsMoney(amount) || !IsMoney(unitPrice))
            {
                known = false;
                return default;
            }

            rows.Add(new HybridEdgeLocalCurrentStateItemAllocationV1(
                value.PersistentPaymentId,
                row.OrderItemStableSyncId,
                rowQuantity,
                unitPrice,
                amount));
        }

        // Rows for the same item are folded before the list is returned, and a conflict during
        // folding also makes the list unknown.
        return FoldRepeatedLines(rows, out known);
    }

    // Repeated allocations of one order item are folded into a single row
    // that keeps one shared unit price.
    private static ImmutableArray<HybridEdgeLocalCurrentStateItemAllocationV1>
        FoldRepeatedLines(
            List<HybridEdgeLocalCurrentStateItemAllocationV1> rows,
            out bool known)
    {
        // Example: rows for one item of quantity 1 at 4.00 totaling 4.00 and quantity 2 at 4.00
        // totaling 8.00 fold to quantity 3 at 4.00 totaling 12.00; a second row priced 4.50 would
        // make the list unknown. Zero-quantity rows add their amount but no unit price.
        known = true;
        HashSet<string> lines = new(StringComparer.Ordinal);
        // With no repeated item the rows are returned in their original order.
        if (rows.All(row => lines.Add(row.OrderItemStableSyncId)))
        {
            // All item ids were distinct, so the rows are wrapped as they are, in their original
            // order.
            return ImmutableCollectionsMarshal.AsImmutableArray(rows.ToArray());
        }

        List<HybridEdgeLocalCurrentStateItemAllocationV1> folded =
            new(lines.Count);
        // Groups come out in the order their item first appears, and each folded row takes its
        // other fields from the group's first row.
        foreach (IGrouping<string,
                     HybridEdgeLocalCurrentStateItemAllocationV1> group in
                 rows.GroupBy(
                     row => row.OrderItemStableSyncId, StringComparer.Ordinal))
        {
            decimal quantity = group.Sum(row => row.Quantity);
            decimal total = group.Sum(row => row.TotalAmount);
            decimal[] aggregateUnits = group
                .Where(row => row.Quantity > 0M)
                .Select(row => row.UnitPrice)
                .Distinct()
                .ToArray();
            // Folding needs one unit price among the rows with positive quantity. Conflicting
            // prices make the allocation unknown; they are not averaged.
            if (aggregateUnits.Length > 1 ||
                !IsQuantity(quantity) || !IsMoney(total) ||
                quantity == 0M && total <= 0M)
            {
                known = false;
                return default;
            }

            // With only zero-quantity rows the folded unit price is 0.00, and the group then needs
            // a positive total, matching the per-row rule.
            folded.Add(group.First() with
            {
                Quantity = quantity,
                UnitPrice = aggregateUnits.Length == 0 ? 0M : aggregateUnits[0],
                TotalAmount = total,
            });
        }

        return ImmutableCollectionsMarshal.AsImmutableArray(folded.ToArray());
    }

    /// <summary>
    /// Validates refunds and builds one fact per refund in source order. Any bad refund fails the
    /// list; the caller then drops every refund fact and the RefundHistory flag but keeps the
    /// order. Refund item allocations are checked here, while the fact's allocation argument stays
    /// default.
    /// </summary>
    private static bool TryMapRefunds(
        IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryRefundV1> values,
        string currencyCode,
        IReadOnlyDictionary<string, PosOpenOrderItemSnapshot> items,
        out ImmutableArray<HybridEdgeLocalCurrentStateRefundHistoryFactV1> facts)
    {
        facts = default;
        if (values.Count > MaximumLedgerEntries)
        {
            return false;
        }

        ImmutableArray<HybridEdgeLocalCurrentStateRefundHistoryFactV1>.Builder builder =
            ImmutableArray.CreateBuilder<
                HybridEdgeLocalCurrentStateRefundHistoryFactV1>(values.Count);
        HashSet<string> identities = new(StringComparer.Ordinal);
        foreach (HybridEdgeLocalCurrentOrderHistoryRefundV1 value in values)
        {
            if (value is null ||
                !IsBounded(value.PersistentRefundId, MaximumIdentityLength) ||
                !identities.Add(value.PersistentRefundId) ||
                !string.Equals(value.HistoricalIdentity,
                    value.PersistentRefundId, StringComparison.Ordinal) ||
                !IsMoney(value.Amount) || value.Amount <= 0M ||
                !IsCurrency(value.CurrencyCode) ||
                !string.Equals(value.CurrencyCode, currencyCode, StringComparison.Ordinal) ||
                !IsBounded(value.Status, 64) ||
                !IsOptionalBounded(value.Reason, 2048) ||
                !IsUtc(value.OccurredAtUtc) ||
                !TryValidateRefundItemIdentityHints(value, items))
            {
                return false;
            }

            // A null, empty or whitespace-only original payment id is treated as absent.
            string? targetPersistentId = !string.IsNullOrWhiteSpace(
                value.OriginalPaymentPersistentId)
                ? value.OriginalPaymentPersistentId
                : null;
            if (!IsOptionalBounded(targetPersistentId, MaximumIdentityLength))
            {
                return false;
            }

            // A provider operation id is kept only for payment refunds whose source operation is
            // bounded but not a canonical GUID.
            string? providerOperationId =
                string.Equals(value.Kind, "payment", StringComparison.Ordinal) &&
                !IsCanonicalGuid(value.SourceOperationId) &&
                IsBounded(value.SourceOperationId, MaximumIdentityLength)
                    ? value.SourceOperationId : null;
            // The raw provider operation id also goes into its own argument, so the fact carries
            // both the derived GUID and the value it came from.
            builder.Add(new HybridEdgeLocalCurrentStateRefundHistoryFactV1(
                value.PersistentRefundId,
                null,
                // A non-canonical provider operation of a payment refund is
                // turned into a canonical operation GUID; rows without a valid
                // identity remain intentionally absent.
                IsCanonicalGuid(value.SourceOperationId)
                    ? value.SourceOperationId
                    : providerOperationId is not null
                        ? DraviLin.Edge.Contracts.Transport
                            .HybridEdgePaymentRefundOperationIdentityV1.Derive(
                                providerOperationId)
                            .ToString("D")
                        : null,
                targetPersistentId,
                IsCanonicalGuid(value.OriginalPaymentSourceOperationId)
                    ? value.OriginalPaymentSourceOperationId
                    : null,
                value.Amount,
                value.CurrencyCode,
                value.Status,
                value.OccurredAtUtc,
                SourceKind,
                default,
                NullIfEmpty(value.Reason),
                providerOperationId,
                null));
        }

        facts = builder.MoveToImmutable();
        return true;
    }

    /// <summary>
    /// A null allocation list refuses the refund, while an empty one passes.
    /// </summary>
    private static bool TryValidateRefundItemIdentityHints(
        HybridEdgeLocalCurrentOrderHistoryRefundV1 value,
        IReadOnlyDictionary<string, PosOpenOrderItemSnapshot> items)
    {
        // Every refund item row must name a mapped order item, and a returned
        // quantity, when present, must be a positive quantity.
        if (value.ItemAllocations is null ||
            value.ItemAllocations.Count > MaximumItems)
        {
            return false;
        }

        foreach (HybridEdgeLocalCurrentOrderHistoryRefundItemAllocationV1? row in
                 value.ItemAllocations)
        {
            // Null rows, missing or unknown item ids, and non-positive returned quantities all
            // reject the refund.
            if (row is not null &&
                row.OrderItemStableSyncId is { } itemId &&
                IsCanonicalGuid(itemId) &&
                items.ContainsKey(itemId) &&
                (row.ReturnedQuantity is not { } localReturn ||
                    IsQuantity(localReturn) && localReturn > 0M))
            {
                continue;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Maps stock references in source order. A bad identity, time, hash, unknown item or
    /// out-of-range delta refuses the order, while a row missing its item or quantity is only left
    /// out.
    /// </summary>
    private static bool TryMapStockReferences(
        IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryStockReferenceV1> values,
        IReadOnlyDictionary<string, PosOpenOrderItemSnapshot> items,
        out ImmutableArray<HybridEdgeLocalCurrentStateStockReferenceFactV1> facts,
        out bool complete)
    {
        facts = default;
        complete = false;
        if (values.Count > MaximumLedgerEntries)
        {
            return false;
        }

        ImmutableArray<HybridEdgeLocalCurrentStateStockReferenceFactV1>.Builder builder =
            ImmutableArray.CreateBuilder<
                HybridEdgeLocalCurrentStateStockReferenceFactV1>(values.Count);
        HashSet<string> identities = new(StringComparer.Ordinal);
        // An empty feed is a complete reference array; a row without an item
        // or a quantity makes it incomplete.
        complete = true;
        foreach (HybridEdgeLocalCurrentOrderHistoryStockReferenceV1 value in values)
        {
            // ResultSha256, when present, must be 64 lowercase hexadecimal characters.
            if (value is null ||
                !IsBounded(value.PersistentReferenceId, MaximumIdentityLength) ||
                !identities.Add(value.PersistentReferenceId) ||
                !string.Equals(value.HistoricalIdentity,
                    value.PersistentReferenceId, StringComparison.Ordinal) ||
                !IsOptionalCanonicalGuid(value.MovementStableSyncId) ||
                !IsOptionalBounded(value.Reason, MaximumSourceLength) ||
                !IsUtc(value.OccurredAtUtc) ||
                !IsOptionalSha256(value.ResultSha256))
            {
                return false;
            }

            // References missing an item or a quantity are skipped and mark the set incomplete.
            // They do not refuse the order.
            if (value.OrderItemStableSyncId is null || value.QuantityDelta is null)
            {
                complete = false;
                continue;
            }

            string itemId = value.OrderItemStableSyncId;
            decimal delta = value.QuantityDelta.Value;
            // Deltas may be negative, up to plus or minus 999,999 with at most four decimal
            // places.
            if (!IsCanonicalGuid(itemId) || !items.ContainsKey(itemId) ||
                !IsQuantityDelta(delta))
            {
                return false;
            }

            builder.Add(new HybridEdgeLocalCurrentStateStockReferenceFactV1(
                value.PersistentReferenceId,
                null,
                itemId,
                NullIfEmpty(value.MovementStableSyncId),
                delta,
                NullIfEmpty(value.Reason),
                value.OccurredAtUtc,
                SourceKind,
                value.ResultSha256));
        }

        // ToImmutable is used instead of MoveToImmutable because skipped rows can leave the
        // builder short of its reserved capacity.
        facts = builder.ToImmutable();
        return true;
    }

    /// <summary>
    /// Maps opaque stock movements one for one, in source order. Every row must belong to this
    /// order's canonical id, carry the inbound source tag, and have a SourceFactSha256 equal to the
    /// hash the contract helper recomputes from the row; a single failing row refuses the order.
    /// </summary>
    private static bool TryMapOpaqueStockMovements(
        IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryOpaqueStockMovementV1>? values,
        int canonicalOrderId,
        out ImmutableArray<HybridEdgeLocalCurrentStateOpaqueStockMovementFactV1> facts,
        out bool available)
    {
        facts = default;
        // A missing opaque list maps successfully but leaves the fact unavailable; an empty list
        // counts as available.
        available = values is not null;
        if (values is null)
        {
            return true;
        }

        if (values.Count > MaximumLedgerEntries)
        {
            return false;
        }

        ImmutableArray<HybridEdgeLocalCurrentStateOpaqueStockMovementFactV1>.Builder builder =
            ImmutableArray.CreateBuilder<
                HybridEdgeLocalCurrentStateOpaqueStockMovementFactV1>(values.Count);
        HashSet<string> identities = new(StringComparer.Ordinal);
        HashSet<string> historicalIdentities = new(StringComparer.Ordinal);
        foreach (HybridEdgeLocalCurrentOrderHistoryOpaqueStockMovementV1 value in values)
        {
            // Numeric values use the generic rule, within money range and at most six decimal
            // places; optional ids must be positive when present.
            if (value is null ||
                !IsBounded(value.PersistentMovementId, MaximumIdentityLength) ||
                !identities.Add(value.PersistentMovementId) ||
                !string.Equals(value.HistoricalIdentity,
                    value.PersistentMovementId, StringComparison.Ordinal) ||
                !historicalIdentities.Add(value.HistoricalIdentity) ||
                !string.Equals(value.SourceKind,
                    "historical-api-v1", StringComparison.Ordinal) ||
                !IsOptionalBounded(
                    value.SourceOperationId, MaximumIdentityLength) ||
                value.CanonicalStockMovementId <= 0 ||
                value.IngredientId <= 0 ||
                value.UnitId <= 0 ||
                !IsBounded(value.MovementType, 50) ||
                !IsGenericDecimal(value.QuantityDelta) ||
                value.RequestedQuantityChange is { } requested &&
                    !IsGenericDecimal(requested) ||
                value.CostAtTime is { } costAtTime &&
                    !IsGenericDecimal(costAtTime) ||
                value.TotalCost is { } totalCost &&
                    !IsGenericDecimal(totalCost) ||
                !IsOptionalBounded(value.ReferenceType, 50) ||
                value.ReferenceId is <= 0 ||
                !IsOptionalBounded(value.ReferenceNumber, 100) ||
                !IsOptionalBounded(value.Notes, 500) ||
                !IsOptionalBounded(value.Reason, 50) ||
                value.StockBefore is { } stockBefore &&
                    !IsGenericDecimal(stockBefore) ||
                value.StockAfter is { } stockAfter &&
                    !IsGenericDecimal(stockAfter) ||
                value.SupplierId is <= 0 ||
                value.CanonicalOrderId != canonicalOrderId ||
                !IsOptionalCanonicalGuid(value.CreatedByUserId) ||
                !IsOptionalBounded(value.CreatedByUserName, 100) ||
                !IsUtc(value.OccurredAtUtc) ||
                !IsOptionalSha256(value.SourceFactSha256) ||
                !string.Equals(
                    value.SourceFactSha256,
                    HybridEdgeLocalCurrentOrderHistoryContractV1
                        .ComputeOpaqueStockMovementSourceFactSha256(value),
                    StringComparison.Ordinal))
            {
                return false;
            }

            builder.Add(new HybridEdgeLocalCurrentStateOpaqueStockMovementFactV1(
                value.PersistentMovementId,
                value.HistoricalIdentity,
                NullIfEmpty(value.SourceOperationId),
                value.CanonicalStockMovementId,
                value.IngredientId,
                value.UnitId,
                value.MovementType,
                value.QuantityDelta,
                value.RequestedQuantityChange,
                value.CostAtTime,
                value.TotalCost,
                NullIfEmpty(value.ReferenceType),
                value.ReferenceId,
                NullIfEmpty(value.ReferenceNumber),
                NullIfEmpty(value.Notes),
                NullIfEmpty(value.Reason),
                value.StockBefore,
                value.StockAfter,
                value.SupplierId,
                value.CanonicalOrderId,
                NullIfEmpty(value.CreatedByUserId),
                NullIfEmpty(value.CreatedByUserName),
                value.OccurredAtUtc,
                value.SourceKind,
                value.SourceFactSha256));
        }

        facts = builder.ToImmutable();
        return true;
    }

    /// <summary>
    /// Builds the item return set only when every item has a returned quantity that is a valid
    /// quantity no greater than its ordered quantity, and returns null otherwise. Each entry
    /// carries the snapshot's version for that item.
    /// </summary>
    private static HybridEdgeCurrentOrderItemReturnsV1? TryMapExactItemReturns(
        string orderStableSyncId,
        long orderVersion,
        IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryItemV1> source,
        ImmutableArray<PosOpenOrderItemSnapshot> items)
    {
        // The item return set must describe every mapped item or none.
        if (source.Count != items.Length)
        {
            return null;
        }

        ImmutableArray<HybridEdgeCurrentOrderItemReturnV1>.Builder returns =
            ImmutableArray.CreateBuilder<HybridEdgeCurrentOrderItemReturnV1>(items.Length);
        Dictionary<string, PosOpenOrderItemSnapshot> byId = items.ToDictionary(
            item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // A returned quantity of zero is accepted; only a missing, malformed or excessive one
        // withholds the set. Example: ordered 2 with returned 3 gives null.
        foreach (HybridEdgeLocalCurrentOrderHistoryItemV1 item in source)
        {
            // A single item without a returned quantity withholds returns for the whole order.
            if (item.ReturnedQuantity is not { } returned ||
                !IsQuantity(returned) ||
                !byId.TryGetValue(item.OrderItemStableSyncId, out PosOpenOrderItemSnapshot? snapshot) ||
                returned > snapshot.Quantity)
            {
                return null;
            }

            returns.Add(new HybridEdgeCurrentOrderItemReturnV1(
                item.OrderItemStableSyncId, snapshot.Version, returned));
        }

        return new HybridEdgeCurrentOrderItemReturnsV1(
            orderStableSyncId, orderVersion, returns.MoveToImmutable());
    }

    // Item reductions qualify only when every refund is an item return and the
    // summed returned quantities match the items' returned quantities exactly.
    private static bool HasQualifiedItemReturnCollection(
        IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryRefundV1> refunds,
        IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryItemV1> sourceItems,
        ImmutableArray<PosOpenOrderItemSnapshot> items)
    {
        // If every item is already fully paid, reductions cannot qualify.
        if (refunds.Count == 0 ||
            items.All(item => item.Quantity - item.QuantityPaid <= 0M))
        {
            return false;
        }

        // Sums returned quantities per item across all refunds; a null row, a non-positive
        // quantity or an item outside the mapped list refuses the collection. Refund kind is
        // compared ignoring case here.
        Dictionary<string, decimal> returnedByItemId = new(StringComparer.Ordinal);
        foreach (HybridEdgeLocalCurrentOrderHistoryRefundV1 refund in refunds)
        {
            if (refund is null ||
                !string.Equals(
                    refund.Kind,
                    "item-or-order",
                    StringComparison.OrdinalIgnoreCase) ||
                refund.ItemAllocations is not { Count: > 0 })
            {
                return false;
            }

            foreach (HybridEdgeLocalCurrentOrderHistoryRefundItemAllocationV1 row in
                     refund.ItemAllocations)
            {
                if (row is null ||
                    row.OrderItemStableSyncId is not { } itemId ||
                    row.ReturnedQuantity is not { } returned ||
                    !IsCanonicalGuid(itemId) || !IsQuantity(returned) ||
                    returned <= 0M ||
                    !items.Any(item => item.OrderItemStableSyncId == itemId))
                {
                    return false;
                }

                returnedByItemId[itemId] =
                    returnedByItemId.TryGetValue(itemId, out decimal value)
                        ? value + returned
                        : returned;
            }
        }

        // Only items that report a returned quantity take part, so a refund naming any other item
        // fails. Example: an item with quantity 3, paid 2 and returned 2, with refunds returning 1
        // and 1 of it, qualifies; refunds returning 3 would exceed the paid 2 and fail.
        Dictionary<string, decimal> currentReturnedByItemId = sourceItems
            .Where(item => item.ReturnedQuantity is not null)
            .ToDictionary(
                item => item.OrderItemStableSyncId,
                item => item.ReturnedQuantity!.Value,
                StringComparer.Ordinal);
        // The two maps must match both ways. Each refund total must fit within paid and ordered
        // quantity, and every item-level return must be explained by the refunds.
        return returnedByItemId.Count != 0 &&
               returnedByItemId.All(pair =>
                   items.Any(item =>
                       item.OrderItemStableSyncId == pair.Key &&
                       pair.Value <= item.QuantityPaid &&
                       pair.Value <= item.Quantity) &&
                   currentReturnedByItemId.TryGetValue(pair.Key, out decimal itemValue) &&
                   pair.Value == itemValue) &&
               currentReturnedByItemId.All(pair =>
                   returnedByItemId.TryGetValue(pair.Key, out decimal value) &&
                   value == pair.Value);
    }

    /// <summary>
    /// True when payment history cannot be represented locally: positive payments exist but history
    /// did not map, a positive payment is reversed or has a blank, OnlineOnly or ProviderIntegrated
    /// collection mode, or a refund is of reversal kind.
    /// </summary>
    private static bool HasUnsupportedPaymentHistory(
        IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryPaymentV1> payments,
        bool paymentHistoryAvailable,
        IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryRefundV1> refunds)
    {
        if (!paymentHistoryAvailable &&
            payments.Any(value => value?.TenderedAmount is > 0M))
        {
            return true;
        }

        // Only positive tenders are examined; negative and null rows never set the flag here.
        foreach (HybridEdgeLocalCurrentOrderHistoryPaymentV1 value in payments)
        {
            if (value?.TenderedAmount is > 0M &&
                (value.IsReversed ||
                 string.Equals(value.CollectionMode, "OnlineOnly", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(value.CollectionMode, "ProviderIntegrated", StringComparison.OrdinalIgnoreCase) ||
                 string.IsNullOrWhiteSpace(value.CollectionMode)))
            {
                return true;
            }
        }

        // Any reversal refund, in any case, marks payment history as unsupported.
        return refunds.Any(value => string.Equals(value?.Kind, "reversal", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Category names are compared ignoring case, and only positive tenders count.
    /// </summary>
    private static bool HasCustomerLedgerHistory(
        IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryPaymentV1> payments)
        => payments.Any(value => value?.TenderedAmount is > 0M &&
            (string.Equals(value.TenderCategory, "CustomerAccount", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(value.TenderCategory, "Credit", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(value.TenderCategory, "CustomerCredit", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Whitespace-only strings are kept; only null and empty become null.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Creates a new exception on each call with a fixed message, so no value from the batch
    /// reaches it.
    /// </summary>
    private static InvalidDataException InvalidBatch() => new(
        "The local-current order-history transport envelope is invalid.");

    /// <summary>
    /// The string must be non-empty, have no surrounding whitespace, be NFC-normalized, and contain
    /// no control characters.
    /// </summary>
    private static bool IsBounded(string? value, int maximumLength)
        => value is { Length: > 0 } &&
           value.Length <= maximumLength &&
           string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
           value.IsNormalized(NormalizationForm.FormC) &&
           value.All(character => !char.IsControl(character));

    /// <summary>
    /// Null passes; an empty string does not, because IsBounded needs at least one character.
    /// </summary>
    private static bool IsOptionalBounded(string? value, int maximumLength)
        => value is null || IsBounded(value, maximumLength);

    /// <summary>
    /// Only the lowercase hyphenated "D" form is accepted, and the empty GUID is refused.
    /// </summary>
    private static bool IsCanonicalGuid(string? value)
        => Guid.TryParseExact(value, "D", out Guid guid) &&
           guid != Guid.Empty &&
           string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Null passes; an empty or non-canonical string fails.
    /// </summary>
    private static bool IsOptionalCanonicalGuid(string? value)
        => value is null || IsCanonicalGuid(value);

    /// <summary>
    /// Checks shape only: three uppercase ASCII letters, with no lookup against a list of
    /// currencies.
    /// </summary>
    private static bool IsCurrency(string? value)
        => value is { Length: 3 } &&
           value.All(character => character is >= 'A' and <= 'Z');

    /// <summary>
    /// Money values must be non-negative, at most MaximumMoney, and have no more than two decimal
    /// places.
    /// </summary>
    private static bool IsMoney(decimal value)
        => value is >= 0M and <= MaximumMoney &&
           decimal.Round(value, 2, MidpointRounding.AwayFromZero) == value;

    /// <summary>
    /// Same two-decimal rule as IsMoney, over the symmetric range.
    /// </summary>
    private static bool IsSignedMoney(decimal value)
        => value is >= -MaximumMoney and <= MaximumMoney &&
           decimal.Round(value, 2, MidpointRounding.AwayFromZero) == value;

    // The unit price plus option deltas and extra charge must not be negative.
    private static bool HasNonNegativeUnitTotal(
        decimal unitPrice,
        decimal optionsExtraPerUnit,
        decimal extraCharge)
        => unitPrice + optionsExtraPerUnit + extraCharge >= 0M;

    /// <summary>
    /// Allows up to six decimal places, since truncating to six must leave the value unchanged.
    /// Example: 1.234567 passes and 1.2345678 fails.
    /// </summary>
    private static bool IsGenericDecimal(decimal value)
        => value is >= -MaximumMoney and <= MaximumMoney &&
           decimal.Round(value, 6, MidpointRounding.ToZero) == value;

    private static bool IsOptionalGenericDecimal(decimal? value)
        => value is null || IsGenericDecimal(value.Value);

    /// <summary>
    /// Zero is excluded, so the range is strictly negative down to minus MaximumMoney.
    /// </summary>
    private static bool IsNegativeMoney(decimal value)
        => value is >= -MaximumMoney and < 0M &&
           decimal.Round(value, 2, MidpointRounding.AwayFromZero) == value;

    /// <summary>
    /// Quantities allow four decimal places. Example: 0.3333 passes and 0.33333 fails.
    /// </summary>
    private static bool IsQuantity(decimal value)
        => value is >= 0M and <= MaximumQuantity &&
           decimal.Round(value, 4,
               MidpointRounding.ToZero) == value;

    private static bool IsQuantityDelta(decimal value)
        => value is >= -MaximumQuantity and <= MaximumQuantity &&
           decimal.Round(value, 4,
               MidpointRounding.ToZero) == value;

    /// <summary>
    /// Only the offset is checked; any instant with a zero offset passes.
    /// </summary>
    private static bool IsUtc(DateTimeOffset value) => value.Offset == TimeSpan.Zero;

    /// <summary>
    /// Uppercase hexadecimal is refused.
    /// </summary>
    private static bool IsOptionalSha256(string? value)
        => value is null || value is { Length: 64 } &&
           value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Lists the exception types that MapBatch treats as faults of a single order when set-asides
    /// are collected. Other types, NullReferenceException among them, propagate even then, and
    /// ArgumentException also covers derived types such as ArgumentNullException.
    /// </summary>
    internal static bool IsOrderShapeFault(Exception exception)
        => exception is InvalidDataException or ArgumentException or
            InvalidOperationException or FormatException or OverflowException or
            KeyNotFoundException or System.Text.Json.JsonException or
            NotSupportedException or InvalidCastException or IndexOutOfRangeException;
}

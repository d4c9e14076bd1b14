/*
 * Holds one open POS order as an immutable record that JSON can rebuild, and refuses JSON members
 * it does not map. The constructor passes each scalar through the guard helper and then checks
 * that the monetary totals agree with each other. It then cross-checks the item, payment, refund
 * and campaign collections: their counts, unique keys, currencies, references between them, and
 * refund limits per payment. The constructor's own checks throw ArgumentException or one of its
 * subclasses, so an instance exists only once every check has passed. The collections are stored
 * sorted by timestamp, then by key, so the same contents always come out in the same order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// A single active cloud order validated on the cloud before boundary materialization.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorOpenOrderV1
{
    /// <summary>
    /// Upper bound on the items collection, enforced when it is materialized in the constructor;
    /// the payment, refund and campaign limits below work the same way.
    /// </summary>
    public const int MaximumItemCount = 1_024;

    public const int MaximumPaymentCount = 1_024;

    public const int MaximumRefundCount = 1_024;

    public const int MaximumAppliedCampaignCount = 256;

    /// <summary>
    /// Inclusive upper bound for every monetary field; the lower bound is zero.
    /// </summary>
    private const decimal MaximumMoney = 999_999_999.99m;

    /// <summary>
    /// Overload without isPrePaid; it forwards false, so orders built through it must pass the
    /// payment-ledger match below.
    /// </summary>
    public PosFloorOpenOrderV1(
        string syncId,
        string? tableSyncId,
        string orderNumber,
        string orderType,
        string status,
        string currency,
        decimal totalAmount,
        decimal discountAmount,
        decimal taxAmount,
        decimal finalAmount,
        decimal amountPaid,
        decimal amountDue,
        decimal changeAmount,
        decimal refundDueAmount,
        int version,
        string? notes,
        DateTimeOffset createdAtUtc,
        DateTimeOffset? updatedAtUtc,
        ImmutableArray<PosFloorOrderItemV1> items,
        ImmutableArray<PosFloorPaymentV1> payments,
        ImmutableArray<PosFloorRefundV1> refunds,
        ImmutableArray<PosFloorAppliedCampaignV1> appliedCampaigns,
        PosFloorDeliveryOperationalV1 deliveryOperational)
        : this(
            syncId,
            tableSyncId,
            orderNumber,
            orderType,
            status,
            currency,
            totalAmount,
            discountAmount,
            taxAmount,
            finalAmount,
            amountPaid,
            amountDue,
            changeAmount,
            refundDueAmount,
            false,
            version,
            notes,
            createdAtUtc,
            updatedAtUtc,
            items,
            payments,
            refunds,
            appliedCampaigns,
            deliveryOperational)
    {
    }

    /// <summary>
    /// Constructor used by System.Text.Json; it takes isPrePaid explicitly. Checks run in order and
    /// the first failure throws, so later checks can assume earlier ones held.
    /// </summary>
    [JsonConstructor]
    public PosFloorOpenOrderV1(
        string syncId,
        string? tableSyncId,
        string orderNumber,
        string orderType,
        string status,
        string currency,
        decimal totalAmount,
        decimal discountAmount,
        decimal taxAmount,
        decimal finalAmount,
        decimal amountPaid,
        decimal amountDue,
        decimal changeAmount,
        decimal refundDueAmount,
        bool isPrePaid,
        int version,
        string? notes,
        DateTimeOffset createdAtUtc,
        DateTimeOffset? updatedAtUtc,
        ImmutableArray<PosFloorOrderItemV1> items,
        ImmutableArray<PosFloorPaymentV1> payments,
        ImmutableArray<PosFloorRefundV1> refunds,
        ImmutableArray<PosFloorAppliedCampaignV1> appliedCampaigns,
        PosFloorDeliveryOperationalV1 deliveryOperational)
    {
        // Checked before any other field, so a bad version is reported even when other arguments
        // are also invalid.
        if (version <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(version), "Order version must be positive.");
        }

        // The stored values are the helper's results, not the raw arguments, so later comparisons
        // use the normalized forms.
        SyncId = PosBundleContractGuardV1.NormalizeSyncId(syncId, nameof(syncId));
        TableSyncId = PosBundleContractGuardV1.NormalizeOptionalSyncId(tableSyncId, nameof(tableSyncId));
        OrderNumber = PosBundleContractGuardV1.ValidateRequiredText(orderNumber, 50, nameof(orderNumber));
        // OrderType must come from the contract's allowlist and is limited to 20 characters;
        // Status below uses its own allowlist with a 32-character limit.
        OrderType = PosBundleContractGuardV1.ValidateAllowlistedValue(
            orderType,
            PosFloorContractValuesV1.OrderTypes,
            20,
            nameof(orderType));
        Status = PosBundleContractGuardV1.ValidateAllowlistedValue(
            status,
            PosFloorContractValuesV1.OrderStatuses,
            32,
            nameof(status));
        Currency = PosBundleContractGuardV1.ValidateCurrency(currency, nameof(currency));
        // Each amount is checked against the range 0 to MaximumMoney before any cross-field
        // arithmetic, which keeps the sums below within decimal range.
        TotalAmount = PosBundleContractGuardV1.ValidateNonNegative(totalAmount, MaximumMoney, nameof(totalAmount));
        DiscountAmount = PosBundleContractGuardV1.ValidateNonNegative(
            discountAmount,
            MaximumMoney,
            nameof(discountAmount));
        TaxAmount = PosBundleContractGuardV1.ValidateNonNegative(taxAmount, MaximumMoney, nameof(taxAmount));
        FinalAmount = PosBundleContractGuardV1.ValidateNonNegative(finalAmount, MaximumMoney, nameof(finalAmount));
        AmountPaid = PosBundleContractGuardV1.ValidateNonNegative(amountPaid, MaximumMoney, nameof(amountPaid));
        AmountDue = PosBundleContractGuardV1.ValidateNonNegative(amountDue, MaximumMoney, nameof(amountDue));
        ChangeAmount = PosBundleContractGuardV1.ValidateNonNegative(changeAmount, MaximumMoney, nameof(changeAmount));
        RefundDueAmount = PosBundleContractGuardV1.ValidateNonNegative(refundDueAmount, MaximumMoney, nameof(refundDueAmount));
        // Accepts a final amount either with or without tax added. Example: total 100, discount
        // 10, tax 5 accepts a final of 90 or 95 and rejects anything else.
        var orderIsSelfConsistent =
            FinalAmount == TotalAmount - DiscountAmount ||
            FinalAmount == TotalAmount - DiscountAmount + TaxAmount;
        IsPrePaid = isPrePaid;
        // Prepaid orders must be fully paid with no due, change or refund. Otherwise, paid plus
        // due must equal final plus change (final 95, paid 100, due 0, change 5 gives 100 = 100),
        // or the order is overpaid with due, change and refund all zero (final 95, paid 120).
        var paymentLegIsSelfConsistent = IsPrePaid
            ? AmountPaid == FinalAmount &&
              AmountDue == decimal.Zero &&
              ChangeAmount == decimal.Zero &&
              RefundDueAmount == decimal.Zero
            : (AmountPaid + AmountDue == FinalAmount + ChangeAmount ||
               AmountDue == decimal.Zero &&
               ChangeAmount == decimal.Zero &&
               RefundDueAmount == decimal.Zero &&
               AmountPaid > FinalAmount);
        // Overpayment, floored at zero. Example: final 95, paid 100 gives 5, so RefundDueAmount
        // may be at most 5 and also no more than ChangeAmount.
        var excessPaid = Math.Max(decimal.Zero, AmountPaid - FinalAmount);
        if (
            DiscountAmount > TotalAmount ||
            !orderIsSelfConsistent ||
            !paymentLegIsSelfConsistent ||
            RefundDueAmount > ChangeAmount ||
            RefundDueAmount > excessPaid)
        {
            // Every totals failure reports finalAmount as the parameter, whichever condition
            // actually failed.
            throw new ArgumentException("Order monetary totals are inconsistent.", nameof(finalAmount));
        }

        Version = version;
        Notes = PosBundleContractGuardV1.ValidateOptionalText(notes, 1_000, nameof(notes));
        CreatedAtUtc = PosBundleContractGuardV1.ValidateUtc(createdAtUtc, nameof(createdAtUtc));
        UpdatedAtUtc = PosBundleContractGuardV1.ValidateOptionalUtc(updatedAtUtc, nameof(updatedAtUtc));
        // A missing update time skips the check; an equal time is allowed.
        if (UpdatedAtUtc is { } updatedAt && updatedAt < CreatedAtUtc)
        {
            throw new ArgumentException("Order update time cannot precede creation.", nameof(updatedAtUtc));
        }

        // Each collection has its own count limit; the validated copies, not the arguments, are
        // used from here on.
        var boundedItems = PosBundleContractGuardV1.MaterializeBounded(items, MaximumItemCount, nameof(items));
        var boundedPayments = PosBundleContractGuardV1.MaterializeBounded(payments, MaximumPaymentCount, nameof(payments));
        var boundedRefunds = PosBundleContractGuardV1.MaterializeBounded(refunds, MaximumRefundCount, nameof(refunds));
        var boundedCampaigns = PosBundleContractGuardV1.MaterializeBounded(
            appliedCampaigns,
            MaximumAppliedCampaignCount,
            nameof(appliedCampaigns));
        // Items are keyed by SyncId and the other ledgers by StableReadKey; the ToHashSet and
        // ToDictionary calls below rely on these keys being unique.
        PosBundleContractGuardV1.EnsureUnique(boundedItems, item => item.SyncId, nameof(items));
        PosBundleContractGuardV1.EnsureUnique(boundedPayments, item => item.StableReadKey, nameof(payments));
        PosBundleContractGuardV1.EnsureUnique(boundedRefunds, item => item.StableReadKey, nameof(refunds));
        PosBundleContractGuardV1.EnsureUnique(
            boundedCampaigns,
            item => item.StableReadKey,
            nameof(appliedCampaigns));

        // Ordinal comparison matches the uniqueness and reference checks, so keys that differ only
        // by case stay distinct.
        var itemIds = boundedItems.Select(item => item.SyncId).ToHashSet(StringComparer.Ordinal);
        var paymentsByKey = boundedPayments.ToDictionary(item => item.StableReadKey, StringComparer.Ordinal);
        // Payments and refunds must both match the order currency; both failures report payments
        // as the parameter.
        if (boundedPayments.Any(payment => payment.Currency != Currency) ||
            boundedRefunds.Any(refund => refund.Currency != Currency))
        {
            throw new ArgumentException("Order ledger currencies must match the order currency.", nameof(payments));
        }

        // Only payments that count as collected cash are summed. Only refunds whose status is
        // exactly "Completed" (ordinal) are counted.
        var collectedPaid = boundedPayments.Where(IsCollectingPayment).Sum(payment => payment.Amount);
        var completedRefunds = boundedRefunds.Where(refund => refund.Status == "Completed").ToArray();
        // Second way to reconcile a paid amount that falls below the ledger: at least one
        // completed refund has a positive total, no refund names items, and the gap between
        // collected and paid equals the sum of some subset of completed refunds. Example:
        // collected 100, paid 70, completed refunds 20 and 10 gives a gap of 30, reached by 20 +
        // 10.
        var itemLessRefundPaidBalanceIsReconciled =
            completedRefunds.Sum(refund => refund.Amount) > decimal.Zero &&
            boundedRefunds.All(refund => refund.RefundedItemSyncIds.IsEmpty) &&
            IsNetOfPaymentOnlyReturns(collectedPaid - AmountPaid, completedRefunds);
        // Prepaid orders skip this ledger match entirely, because they carry no payment rows.
        if (!IsPrePaid &&
            collectedPaid != AmountPaid &&
            !itemLessRefundPaidBalanceIsReconciled)
        {
            throw new ArgumentException("Order paid amount does not match its payment ledger.", nameof(amountPaid));
        }

        // Payment allocations must point at items in this order, refund allocations at payments,
        // and refunded item ids at items; the dictionary lookups further down rely on the
        // refund-to-payment check having run first.
        PosBundleContractGuardV1.EnsureReferencesExist(
            boundedPayments.SelectMany(payment => payment.Allocations.Select(allocation => allocation.ItemSyncId)),
            itemIds,
            nameof(payments));
        PosBundleContractGuardV1.EnsureReferencesExist(
            boundedRefunds.SelectMany(refund => refund.OriginalPaymentAllocations.Select(
                allocation => allocation.PaymentStableReadKey)),
            paymentsByKey.Keys.ToHashSet(StringComparer.Ordinal),
            nameof(refunds));
        PosBundleContractGuardV1.EnsureReferencesExist(
            boundedRefunds.SelectMany(refund => refund.RefundedItemSyncIds),
            itemIds,
            nameof(refunds));
        // Only completed refunds are checked: a referenced payment must not be reversed, must
        // share the refund's currency, and must be dated no later than the refund.
        foreach (var refund in boundedRefunds.Where(candidate =>
                     candidate.Status == "Completed"))
        {
            foreach (var allocation in refund.OriginalPaymentAllocations)
            {
                // Indexer lookup; a key absent from paymentsByKey would throw KeyNotFoundException
                // instead of ArgumentException.
                var payment = paymentsByKey[allocation.PaymentStableReadKey];
                if (payment.IsReversed ||
                    refund.Currency != payment.Currency ||
                    refund.RefundDateUtc < payment.PaymentDateUtc)
                {
                    throw new ArgumentException(
                        "Refund ledger is inconsistent with its referenced payment.",
                        nameof(refunds));
                }
            }
        }

        // Groups every completed-refund allocation by the payment it draws on, so that refunds
        // spread across several refund rows are totalled against each payment.
        foreach (var paymentRefunds in boundedRefunds
                     .Where(refund => refund.Status == "Completed")
                     .SelectMany(refund => refund.OriginalPaymentAllocations.Select(
                         allocation => (Refund: refund, Allocation: allocation)))
                     .GroupBy(
                         item => item.Allocation.PaymentStableReadKey,
                         StringComparer.Ordinal))
        {
            var payment = paymentsByKey[paymentRefunds.Key];
            // Example: a payment of 50 with allocations of 30 and 25 from two refunds totals 55,
            // which exceeds 50 and throws.
            var refunded = paymentRefunds.Sum(item => item.Allocation.Amount);
            if (paymentRefunds.Any(item =>
                    payment.IsReversed ||
                    item.Refund.Currency != payment.Currency ||
                    item.Refund.RefundDateUtc < payment.PaymentDateUtc) ||
                refunded > payment.Amount)
            {
                throw new ArgumentException(
                    "Refund ledger is inconsistent with its referenced payment.",
                    nameof(refunds));
            }
        }

        // A frozen cart snapshot preserves local cashier write order, whilst the allocation
        // keys intentionally strengthen immutable ledger identity.
        Items = [.. boundedItems.OrderBy(item => item.CreatedAtUtc).ThenBy(item => item.SyncId, StringComparer.Ordinal)];
        // Payments are ordered by payment date, then by StableReadKey; refunds and campaigns
        // follow the same pattern with their own dates.
        Payments = [.. boundedPayments.OrderBy(item => item.PaymentDateUtc).ThenBy(
            item => item.StableReadKey,
            StringComparer.Ordinal)];
        Refunds = [.. boundedRefunds.OrderBy(item => item.RefundDateUtc).ThenBy(
            item => item.StableReadKey,
            StringComparer.Ordinal)];
        AppliedCampaigns = [.. boundedCampaigns.OrderBy(item => item.AppliedAtUtc).ThenBy(
            item => item.StableReadKey,
            StringComparer.Ordinal)];
        // Checked last, so a null here is reported only when every other argument is valid.
        DeliveryOperational = deliveryOperational ?? throw new ArgumentNullException(nameof(deliveryOperational));
    }

    /// <summary>Stable local-cloud row scope.</summary>
    public string SyncId { get; }

    /// <summary>Required for a cloud table row. Null represents a true cloud-generic order.</summary>
    public string? TableSyncId { get; }

    /// <summary>Restaurant-visible workflow number, unique only within the local branch.</summary>
    public string OrderNumber { get; }

    /// <summary>
    /// One of PosFloorContractValuesV1.OrderTypes, at most 20 characters.
    /// </summary>
    public string OrderType { get; }

    /// <summary>
    /// One of PosFloorContractValuesV1.OrderStatuses, at most 32 characters.
    /// </summary>
    public string Status { get; }

    /// <summary>All monetary values share this immutable tenant currency.</summary>
    public string Currency { get; }

    /// <summary>
    /// The eight amounts are each within 0 to MaximumMoney and together satisfy the consistency
    /// rules in the constructor.
    /// </summary>
    public decimal TotalAmount { get; }

    public decimal DiscountAmount { get; }

    public decimal TaxAmount { get; }

    public decimal FinalAmount { get; }

    public decimal AmountPaid { get; }

    public decimal AmountDue { get; }

    public decimal ChangeAmount { get; }

    public decimal RefundDueAmount { get; }

    /// <summary>
    /// A genuine zero-balance order where every item was marked paid at creation;
    /// no payment row is expected and none is fabricated.
    /// </summary>
    public bool IsPrePaid { get; }

    /// <summary>Monotonic branch-replicated version; positive and mutually ordered.</summary>
    public int Version { get; }

    /// <summary>
    /// Optional, limited to 1,000 characters by the guard call.
    /// </summary>
    public string? Notes { get; }

    public DateTimeOffset CreatedAtUtc { get; }

    /// <summary>
    /// When present, never earlier than CreatedAtUtc.
    /// </summary>
    public DateTimeOffset? UpdatedAtUtc { get; }

    /// <summary>
    /// JsonInclude lets the serializer handle these get-only collections, which hold the sorted
    /// copies rather than the input order.
    /// </summary>
    [JsonInclude]
    public ImmutableArray<PosFloorOrderItemV1> Items { get; }

    [JsonInclude]
    public ImmutableArray<PosFloorPaymentV1> Payments { get; }

    [JsonInclude]
    public ImmutableArray<PosFloorRefundV1> Refunds { get; }

    [JsonInclude]
    public ImmutableArray<PosFloorAppliedCampaignV1> AppliedCampaigns { get; }

    /// <remarks>
    /// Required and non-null: the nullable wire shape had no legacy producer to
    /// absorb, so accepting a null root here would only mint a second drifting
    /// representation the edge converts away anyway.
    /// </remarks>
    public PosFloorDeliveryOperationalV1 DeliveryOperational { get; }

    /// <summary>A POS return reduces an item's settlement balance without changing its historical payment evidence.</summary>
    private static bool IsNetOfPaymentOnlyReturns(
        decimal returnedFromPaid,
        IReadOnlyList<PosFloorRefundV1> completedRefunds)
    {
        // A zero or negative gap means the ledger did not exceed the paid amount, so this path
        // cannot apply.
        if (returnedFromPaid <= decimal.Zero)
        {
            return false;
        }

        // Set of subset sums reached so far, seeded with zero so that each single refund amount
        // counts as a candidate.
        var sums = new HashSet<decimal> { decimal.Zero };
        // Evidence may exceed POS' reachable subsets, but this is never an accounting guess.
        const int MaximumReturnedSumCandidates = 4_096;
        foreach (var refund in completedRefunds)
        {
            // Takes a snapshot because adding to a HashSet while enumerating it would throw
            // InvalidOperationException.
            foreach (var existing in sums.ToArray())
            {
                var alternative = existing + refund.Amount;
                // Returns as soon as any subset of the refunds processed so far sums exactly to
                // the gap.
                if (alternative == returnedFromPaid)
                {
                    return true;
                }

                // Only sums below the target are kept, since amounts are non-negative and larger
                // sums can never come back down. Growing past 4,096 candidates returns false,
                // which rejects the order rather than approximating.
                if (alternative < returnedFromPaid && sums.Add(alternative)
                    && sums.Count > MaximumReturnedSumCandidates)
                {
                    return false;
                }
            }
        }

        // No subset matched exactly, so the gap is not explained by refunds.
        return false;
    }

    /// <summary>Failed, pending, and already-reviewed payments must not count as realized cash.</summary>
    private static bool IsCollectingPayment(PosFloorPaymentV1 payment)
        => !payment.IsReversed &&
           !payment.IsCampaignDiscount &&
           payment.Status is not "Pending" and not "Failed" and not "Cancelled" and not "Reversed";
}

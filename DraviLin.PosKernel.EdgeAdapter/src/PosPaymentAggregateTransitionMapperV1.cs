/*
 * Turns an accepted payment-create or payment-reversal result into one immutable aggregate
 * transition, or returns null when the result was not accepted. Each Map overload first picks the
 * single persist intent and event intent, then runs a binding check that cross-matches ids,
 * versions, amounts, currency and timestamps across the result, the order snapshot, the
 * payment-type snapshot and any cash movement. Only after every check passes are the values passed
 * to the transition factory, with decimal money turned into whole minor units. Any mismatch raises
 * InvalidDataException, and argument, operation or overflow errors raised during mapping are
 * wrapped in one as well.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transitions;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>Non-executing adapter from an accepted payment result to its immutable aggregate transition.</summary>
public static class PosPaymentAggregateTransitionMapperV1
{
    /// <summary>
    /// Upper bound for any money value; at two decimal places it becomes 99999999999 minor units,
    /// which fits in a long.
    /// </summary>
    private const decimal MaximumMoney = 999999999.99m;
    /// <summary>
    /// Converts two-decimal amounts to whole minor units, so 12.34 becomes 1234.
    /// </summary>
    private const decimal MinorUnitFactor = 100m;

    /// <summary>
    /// Null return means the result was not accepted and no transition exists. Null arguments throw
    /// ArgumentNullException before the try block, so that exception is never wrapped.
    /// </summary>
    public static HybridEdgePosPaymentAggregateTransitionV1? Map(
        PosPaymentCreateResult result,
        PosPaymentTypePolicySnapshot paymentType,
        HybridEdgeCustomerFinancialMutationV1? customerFinancialMutation = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(paymentType);

        if (result.Disposition != PosPaymentCreateDisposition.Accepted)
        {
            return null;
        }

        // InvalidDataException raised by RequireSingle, RequireHash or InvalidEvidence is not
        // among the filtered types, so it passes through the catch below without being wrapped.
        try
        {
            var intent = RequireSingle(result.PaymentIntents, "payment intent");
            var eventIntent = RequireSingle(
                result.PaymentCreatedEventIntents,
                "payment-created event intent");
            var order = result.ResultingOrder ?? throw InvalidEvidence();
            // Must run before Create, because the factory arguments are read from the intent and
            // the order on the assumption that they already agree.
            RequireCreateBindings(result, paymentType, intent, eventIntent, order);

            // The pre-state hash comes from the result and the post-state hash from the order
            // snapshot. The intent's operation id fills both the transition id slot and the
            // payment operation slot, the occurrence time goes into the created-at slot with the
            // reversed-at slot left null, and the full order items plus the order's change amount
            // are carried along.
            return HybridEdgePosPaymentAggregateTransitionV1.Create(
                intent.SourceOperationId,
                order.OrderStableSyncId,
                result.PreviousOrderVersion,
                result.ResultingOrderVersion,
                RequireHash(result.PreStateSha256),
                RequireHash(order.SnapshotHash),
                RequireHash(result.CommandSha256),
                RequireHash(result.ResultSha256),
                intent.CurrencyCode,
                order.Status,
                ToMinorUnits(order.FinalAmount),
                ToMinorUnits(order.AmountPaid),
                ToMinorUnits(order.AmountDue),
                intent.SourceOperationId,
                intent.PaymentStableSyncId,
                intent.PaymentTypeStableSyncId,
                paymentType.PaymentTypeName,
                MapCategory(paymentType.Category),
                MapCollectionMode(paymentType.CollectionMode),
                ToMinorUnits(intent.Amount),
                "created",
                intent.OccurredAtUtc,
                null,
                MapResultingItems(order),
                MapCashMovement(result.CashMovementIntents),
                ToMinorUnits(order.ChangeAmount),
                customerFinancialMutation);
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidOperationException
            or OverflowException)
        {
            // Wraps factory or conversion failures so callers only have to handle
            // InvalidDataException for bad evidence.
            throw new InvalidDataException(
                "The accepted payment result cannot form an exact aggregate transition.",
                exception);
        }
    }

    /// <summary>
    /// Unlike the create path, the cash movement is passed in separately rather than read from the
    /// result, and it may be null when the payment type does not affect the cash drawer.
    /// </summary>
    public static HybridEdgePosPaymentAggregateTransitionV1? Map(
        PosPaymentReversalResult result,
        PosPaymentReversalPaymentTypeSnapshot paymentType,
        PosCashMovementIntent? cashMovementIntent = null,
        HybridEdgeCustomerFinancialMutationV1? customerFinancialMutation = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(paymentType);

        if (result.Disposition != PosPaymentReversalDisposition.Accepted)
        {
            return null;
        }

        try
        {
            var intent = RequireSingle(result.ReversalIntents, "reversal intent");
            var eventIntent = RequireSingle(
                result.PaymentReversedEventIntents,
                "payment-reversed event intent");
            var order = result.ResultingOrder ?? throw InvalidEvidence();
            RequireReversalBindings(
                result,
                paymentType,
                intent,
                eventIntent,
                order,
                cashMovementIntent);

            // The reversal moves the occurrence time into the reversed-at slot and leaves the
            // created-at slot null. It sends no items, passes zero change, and puts the reversed
            // payment's operation id in the payment id slot.
            return HybridEdgePosPaymentAggregateTransitionV1.Create(
                intent.SourceOperationId,
                order.OrderStableSyncId,
                result.PreviousOrderVersion,
                result.ResultingOrderVersion,
                RequireHash(result.PreStateSha256),
                RequireHash(order.SnapshotSha256),
                RequireHash(result.CommandSha256),
                RequireHash(result.ResultSha256),
                intent.CurrencyCode,
                order.Status,
                ToMinorUnits(order.FinalAmount),
                ToMinorUnits(order.AmountPaid),
                ToMinorUnits(order.AmountDue),
                intent.SourceOperationId,
                intent.PaymentSourceOperationId,
                intent.PaymentTypeStableSyncId,
                paymentType.PaymentTypeName,
                MapCategory(paymentType.Category),
                MapCollectionMode(paymentType.CollectionMode),
                ToMinorUnits(intent.Amount),
                "reversed",
                null,
                intent.OccurredAtUtc,
                [],
                cashMovementIntent is null ? null : MapCashMovement([cashMovementIntent]),
                0,
                customerFinancialMutation);
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidOperationException
            or OverflowException)
        {
            throw new InvalidDataException(
                "The accepted payment reversal result cannot form an exact aggregate transition.",
                exception);
        }
    }

    private static void RequireCreateBindings(
        PosPaymentCreateResult result,
        PosPaymentTypePolicySnapshot paymentType,
        PosPaymentPersistIntent intent,
        PosPaymentCreatedEventIntent eventIntent,
        PosOpenOrderSnapshot order)
    {
        // Creation rules: the payment's operation id must equal its payment id, and the version
        // must rise by exactly one. Captured plus change must equal the tendered intent amount, so
        // tendering 50.00 on a 42.50 capture needs change 7.50. Because only ManualExternalRecord
        // passes, MapCollectionMode always yields "manual-external-record" on this path.
        if (result.RejectionCode is not null
            || result.RejectionMessage is not null
            || result.PaymentIntents.IsDefault
            || result.PaymentCreatedEventIntents.IsDefault
            || result.CashMovementIntents.IsDefault
            || !paymentType.IsActive
            || paymentType.CollectionMode != PosPaymentCollectionMode.ManualExternalRecord
            || !Exact(result.OrderStableSyncId, order.OrderStableSyncId)
            || !Exact(result.PaymentStableSyncId, intent.PaymentStableSyncId)
            || !Exact(intent.SourceOperationId, intent.PaymentStableSyncId)
            || !Exact(intent.OrderStableSyncId, order.OrderStableSyncId)
            || !Exact(intent.PaymentTypeStableSyncId, paymentType.PaymentTypeStableSyncId)
            || intent.Category != paymentType.Category
            || intent.ResultingOrderVersion != result.ResultingOrderVersion
            || order.Version != result.ResultingOrderVersion
            || result.ResultingOrderVersion != result.PreviousOrderVersion + 1
            || result.AmountPaid != order.AmountPaid
            || result.AmountDue != order.AmountDue
            || result.ChangeAmount != order.ChangeAmount
            || result.CapturedAmount <= 0
            || result.ChangeAmount < 0
            || result.CapturedAmount + result.ChangeAmount != intent.Amount
            || !Exact(result.Status, order.Status)
            || !Exact(eventIntent.EventType, "payment.created")
            || !Exact(eventIntent.PaymentStableSyncId, intent.PaymentStableSyncId)
            || !Exact(eventIntent.OrderStableSyncId, intent.OrderStableSyncId)
            || eventIntent.Amount != intent.Amount
            || !Exact(eventIntent.CurrencyCode, intent.CurrencyCode)
            || eventIntent.OccurredAtUtc != intent.OccurredAtUtc
            || !Exact(order.CurrencyCode, intent.CurrencyCode))
        {
            throw InvalidEvidence();
        }

        // Drawer-affecting types need one inflow equal to the captured amount, not the tendered
        // one. In the 50.00 example that is 42.50, since the change leaves the drawer.
        if (paymentType.AffectsCashDrawer)
        {
            var cash = RequireSingle(result.CashMovementIntents, "cash intent");
            if (!Exact(cash.PaymentStableSyncId, intent.PaymentStableSyncId)
                || !Exact(cash.OrderStableSyncId, intent.OrderStableSyncId)
                || cash.Amount != result.CapturedAmount
                || !Exact(cash.CurrencyCode, intent.CurrencyCode)
                || !Exact(cash.Direction, "Inflow")
                || cash.OccurredAtUtc != intent.OccurredAtUtc)
            {
                throw InvalidEvidence();
            }
        }
        else if (!result.CashMovementIntents.IsDefaultOrEmpty)
        {
            // Payment types that do not touch the drawer must carry no cash intent at all.
            throw InvalidEvidence();
        }
    }

    private static void RequireReversalBindings(
        PosPaymentReversalResult result,
        PosPaymentReversalPaymentTypeSnapshot paymentType,
        PosPaymentReversalPersistIntent intent,
        PosPaymentReversedEventIntent eventIntent,
        PosPaymentReversalOrderResult order,
        PosCashMovementIntent? cashMovementIntent)
    {
        // Here Exact is not negated: a reversal whose own operation id equals the reversed
        // payment's operation id is rejected. Unlike creation, no captured or change amounts are
        // checked.
        if (result.RejectionCode is not null
            || result.RejectionMessage is not null
            || result.ReversalIntents.IsDefault
            || result.PaymentReversedEventIntents.IsDefault
            || !paymentType.IsActive
            || paymentType.CollectionMode != PosPaymentCollectionMode.ManualExternalRecord
            || !Exact(intent.OrderStableSyncId, order.OrderStableSyncId)
            || !Exact(intent.PaymentTypeStableSyncId, paymentType.PaymentTypeStableSyncId)
            || Exact(intent.SourceOperationId, intent.PaymentSourceOperationId)
            || intent.ResultingOrderVersion != result.ResultingOrderVersion
            || order.Version != result.ResultingOrderVersion
            || result.ResultingOrderVersion != result.PreviousOrderVersion + 1
            || !Exact(eventIntent.EventType, "payment.reversed")
            || !Exact(eventIntent.PaymentSourceOperationId, intent.PaymentSourceOperationId)
            || !Exact(eventIntent.OrderStableSyncId, intent.OrderStableSyncId)
            || eventIntent.Amount != intent.Amount
            || !Exact(eventIntent.CurrencyCode, intent.CurrencyCode)
            || eventIntent.OccurredAtUtc != intent.OccurredAtUtc
            || !Exact(order.CurrencyCode, intent.CurrencyCode))
        {
            throw InvalidEvidence();
        }

        if (paymentType.AffectsCashDrawer)
        {
            // The cash movement must be an outflow of the full reversed amount, must advance the
            // register version by one, and must lower the expected closing amount by that amount,
            // for example 200.00 minus 35.00 giving 165.00.
            if (cashMovementIntent is null
                || !Exact(cashMovementIntent.PaymentStableSyncId, intent.PaymentSourceOperationId)
                || !Exact(cashMovementIntent.OrderStableSyncId, intent.OrderStableSyncId)
                || cashMovementIntent.Amount != intent.Amount
                || !Exact(cashMovementIntent.CurrencyCode, intent.CurrencyCode)
                || !Exact(cashMovementIntent.Direction, "Outflow")
                || cashMovementIntent.OccurredAtUtc != intent.OccurredAtUtc
                || cashMovementIntent.ResultingVersion != cashMovementIntent.PreviousVersion + 1
                || cashMovementIntent.ResultingExpectedClosingAmount
                    != cashMovementIntent.PreviousExpectedClosingAmount - cashMovementIntent.Amount)
            {
                throw InvalidEvidence();
            }
        }
        else if (cashMovementIntent is not null)
        {
            // A cash movement supplied for a type that does not affect the drawer is treated as
            // inconsistent evidence.
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Both zero and several elements fail, each with a message naming the missing or duplicated
    /// item.
    /// </summary>
    private static T RequireSingle<T>(IReadOnlyCollection<T> values, string label)
    {
        if (values.Count != 1)
        {
            throw new InvalidDataException(
                $"The accepted payment result requires exactly one {label}.");
        }

        return values.Single();
    }

    /// <summary>
    /// A null hash is rejected. An empty string passes, so any content check is left to the
    /// transition factory.
    /// </summary>
    private static string RequireHash(string? value)
        => value ?? throw InvalidEvidence();

    /// <summary>
    /// Rejects negative values, values above MaximumMoney, and values carrying more than two stored
    /// decimal places. Trailing zeros count, so 12.340m is rejected even though it equals 12.34.
    /// </summary>
    private static long ToMinorUnits(decimal value)
    {
        if (value < 0m || value > MaximumMoney || MoneyScale(value) > 2)
        {
            throw InvalidEvidence();
        }

        // With scale at most two, 12.3 times 100 gives 1230.0, which truncates to itself and
        // passes this check.
        var scaled = value * MinorUnitFactor;
        if (scaled != decimal.Truncate(scaled))
        {
            throw InvalidEvidence();
        }

        // The cast cannot overflow, because the largest accepted value scales to 99999999999.
        return (long)scaled;
    }

    /// <summary>
    /// Reads the decimal's stored scale from bits 16 to 23 of the fourth element returned by
    /// GetBits, for example 2 for 1.23m and 3 for 1.230m.
    /// </summary>
    private static int MoneyScale(decimal value)
        => (decimal.GetBits(value)[3] >> 16) & 0x7f;

    /// <summary>
    /// The enum member name is used verbatim as the category text; undefined numeric values are
    /// rejected.
    /// </summary>
    private static string MapCategory(PosPaymentTenderCategory category)
        => Enum.IsDefined(category)
            ? category.ToString()
            : throw InvalidEvidence();

    /// <summary>
    /// Unknown enum values are rejected instead of being passed through.
    /// </summary>
    private static string MapCollectionMode(PosPaymentCollectionMode mode)
        => mode switch
        {
            PosPaymentCollectionMode.OnlineOnly => "online-only",
            PosPaymentCollectionMode.ManualExternalRecord => "manual-external-record",
            PosPaymentCollectionMode.ProviderIntegrated => "provider-integrated",
            _ => throw InvalidEvidence()
        };

    private static HybridEdgePosPaymentCashMovementDeltaV1? MapCashMovement(
        IReadOnlyCollection<PosCashMovementIntent> intents)
    {
        // An empty collection means there is no cash delta. More than one element makes
        // RequireSingle throw.
        if (intents.Count == 0)
        {
            return null;
        }

        var intent = RequireSingle(intents, "cash intent");
        return HybridEdgePosPaymentCashMovementDeltaV1.Create(
            intent.RegisterStableSyncId,
            intent.CashShiftStableSyncId,
            intent.RegisterEpoch,
            intent.PreviousVersion,
            intent.ResultingVersion,
            ToMinorUnits(intent.Amount),
            ToMinorUnits(intent.PreviousExpectedClosingAmount),
            ToMinorUnits(intent.ResultingExpectedClosingAmount),
            intent.Direction,
            intent.OccurredAtUtc);
    }

    /// <summary>
    /// Copies each item's state in snapshot order; the same order is kept in the immutable array.
    /// </summary>
    private static ImmutableArray<HybridEdgePosPaymentOrderItemStateV1> MapResultingItems(
        PosOpenOrderSnapshot order)
        => order.Items.Select(item => new HybridEdgePosPaymentOrderItemStateV1(
            item.OrderItemStableSyncId,
            item.Version,
            item.Quantity,
            item.QuantityPaid,
            item.Status,
            item.PreparationStatus,
            item.IsPreparationWorkflowBypassed)).ToImmutableArray();

    /// <summary>
    /// Ordinal, case-sensitive comparison; two null values count as equal.
    /// </summary>
    private static bool Exact(string? left, string? right)
        => StringComparer.Ordinal.Equals(left, right);

    /// <summary>
    /// Each call returns a fresh exception with the same message and no inner exception, so callers
    /// must throw it themselves.
    /// </summary>
    private static InvalidDataException InvalidEvidence()
        => new("The accepted payment result contains inconsistent transition evidence.");
}

/*
 * Checks that a payment transition on an order aggregate is internally consistent, throwing
 * ArgumentException or ArgumentOutOfRangeException at the first rule it breaks. Validate runs the
 * checks in a fixed sequence: identifiers, contiguous versions, SHA-256 hashes, order totals and
 * status, the payment delta with its created or reversed disposition, the optional
 * customer-account mutation, the resulting item snapshot, and the optional cash movement. The
 * later steps read value.Payment and OrderChangeAmountMinor, which earlier steps have already
 * vetted. Shared helpers bound minor-unit money, item quantities and UTC timestamps.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Edge.Contracts.Transitions;

/// <summary>
/// Validates a payment aggregate transition and its order, payment, customer-account and cash-movement deltas.
/// </summary>
internal static class HybridEdgePosPaymentAggregateTransitionValidatorV1
{
    private const long MaximumMoneyMinor = 99_999_999_999L;
    private const decimal MaximumQuantity = 999_999m;
    /// <summary>
    /// Cap on ResultingItems length, checked before the per-item loop.
    /// </summary>
    private const int MaximumResultingItemCount = 4096;

    /// <summary>
    /// These sets compare ordinally, so matching is case-sensitive and "paid" is not accepted for
    /// "Paid".
    /// </summary>
    private static readonly HashSet<string> OrderStatuses = new(
        ["Pending", "PartiallyPaid", "Paid", "Completed"],
        StringComparer.Ordinal);

    private static readonly HashSet<string> TenderCategories = new(
        ["Cash", "CreditCard", "DebitCard", "GiftCard", "Provider", "DigitalWallet", "Voucher",
            "CustomerAccount", "CustomerCredit", "Credit", "Card", "Digital", "BankTransfer", "Check", "Other"],
        StringComparer.Ordinal);

    private static readonly HashSet<string> CollectionModes = new(
        ["online-only", "manual-external-record", "provider-integrated"],
        StringComparer.Ordinal);

    /// <summary>
    /// Order matters here. ValidatePayment throws on a null Payment, while
    /// ValidateCustomerFinancialMutation and ValidateCashMovement dereference value.Payment without
    /// their own null check, so they must run after it.
    /// </summary>
    internal static void Validate(HybridEdgePosPaymentAggregateTransitionV1 value)
    {
        ArgumentNullException.ThrowIfNull(value);
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(value.OperationId, nameof(value.OperationId));
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(value.AggregateId, nameof(value.AggregateId));
        ValidateVersions(value);
        ValidateHashes(value);
        ValidateOrder(value);
        ValidatePayment(value);
        ValidateCustomerFinancialMutation(value);
        ValidateResultingItems(value);
        ValidateCashMovement(value);
    }

    private static void ValidateCashMovement(HybridEdgePosPaymentAggregateTransitionV1 value)
    {
        HybridEdgePosPaymentCashMovementDeltaV1? movement = value.CashMovement;
        if (movement is null) { return; }
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(
            movement.RegisterStableSyncId, nameof(movement.RegisterStableSyncId));
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(
            movement.CashShiftStableSyncId, nameof(movement.CashShiftStableSyncId));
        bool created = string.Equals(value.Payment.Status, "created", StringComparison.Ordinal);
        bool reversed = string.Equals(value.Payment.Status, "reversed", StringComparison.Ordinal);
        // The movement must advance its own version by exactly one from a positive value. A
        // created payment pairs with an Inflow stamped at CreatedAtUtc, and a reversed one with an
        // Outflow stamped at ReversedAtUtc. Any other status or direction fails here.
        bool disposition = movement.RegisterEpoch > 0L && movement.PreviousVersion > 0L &&
            movement.PreviousVersion < long.MaxValue &&
            movement.ResultingVersion == movement.PreviousVersion + 1L &&
            IsCanonicalUtc(movement.OccurredAtUtc) &&
            ((created && string.Equals(movement.Direction, "Inflow", StringComparison.Ordinal) &&
                value.Payment.CreatedAtUtc == movement.OccurredAtUtc)
            || (reversed && string.Equals(movement.Direction, "Outflow", StringComparison.Ordinal) &&
                value.Payment.ReversedAtUtc == movement.OccurredAtUtc));
        if (!disposition) { throw new ArgumentException("The payment cash-movement binding is invalid.", nameof(value)); }
        ValidateMoney(movement.AmountMinor, positive: true);
        ValidateMoney(movement.PreviousExpectedClosingAmountMinor, positive: false);
        ValidateMoney(movement.ResultingExpectedClosingAmountMinor, positive: false);
        // A created payment moves its amount minus the order change, and a reversal moves the full
        // payment amount. Example: payment 5000 with change 1200 and previous closing 10000 gives
        // amount 3800 and resulting closing 13800, while reversing 2500 from 10000 gives 7500.
        // Checked arithmetic raises OverflowException instead of wrapping.
        long expectedAmount = created
            ? checked(value.Payment.AmountMinor - value.OrderChangeAmountMinor)
            : value.Payment.AmountMinor;
        long expectedClosing = created
            ? checked(movement.PreviousExpectedClosingAmountMinor + movement.AmountMinor)
            : checked(movement.PreviousExpectedClosingAmountMinor - movement.AmountMinor);
        // A reversal is also rejected whenever the order records change, and the resulting closing
        // must equal the computed figure exactly.
        if (movement.AmountMinor > value.Payment.AmountMinor ||
            movement.AmountMinor != expectedAmount ||
            (reversed && value.OrderChangeAmountMinor != 0L) ||
            movement.ResultingExpectedClosingAmountMinor != expectedClosing)
        {
            throw new ArgumentException("The payment cash-movement totals are inconsistent.", nameof(value));
        }
    }

    private static void ValidateVersions(HybridEdgePosPaymentAggregateTransitionV1 value)
    {
        // The upper bound keeps PreviousAggregateVersion + 1 from overflowing. For example,
        // previous 7 must be followed by exactly 8.
        if (value.PreviousAggregateVersion <= 0L || value.PreviousAggregateVersion >= long.MaxValue - 1L ||
            value.ResultingAggregateVersion != value.PreviousAggregateVersion + 1L)
        {
            throw new ArgumentException("The aggregate transition versions are not contiguous.", nameof(value));
        }
    }

    private static void ValidateHashes(HybridEdgePosPaymentAggregateTransitionV1 value)
    {
        HybridEdgeCommandTransportGuardV1.ValidateSha256(value.InputStateSha256, nameof(value.InputStateSha256));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(value.ResultStateSha256, nameof(value.ResultStateSha256));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(value.KernelCommandSha256, nameof(value.KernelCommandSha256));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(value.KernelResultSha256, nameof(value.KernelResultSha256));
    }

    private static void ValidateOrder(HybridEdgePosPaymentAggregateTransitionV1 value)
    {
        // Accepts exactly three ASCII capitals such as "EUR"; null, lowercase or accented letters
        // fail.
        if (value.CurrencyCode is not { Length: 3 } || value.CurrencyCode.Any(character => character is < 'A' or > 'Z'))
        {
            throw new ArgumentException("The transition currency code is invalid.", nameof(value.CurrencyCode));
        }

        if (!OrderStatuses.Contains(value.OrderStatus))
        {
            throw new ArgumentException("The transition order status is invalid.", nameof(value.OrderStatus));
        }

        ValidateMoney(value.OrderFinalAmountMinor, positive: true);
        ValidateMoney(value.OrderPaidAmountMinor, positive: false);
        ValidateMoney(value.OrderDueAmountMinor, positive: false);
        ValidateMoney(value.OrderChangeAmountMinor, positive: false);
        // Paid plus due must equal the final amount. Change is range-checked but is not part of
        // this sum. Example: final 10000, paid 4000, due 6000.
        if (checked(value.OrderPaidAmountMinor + value.OrderDueAmountMinor) != value.OrderFinalAmountMinor)
        {
            throw new ArgumentException("The transition order totals are inconsistent.", nameof(value));
        }

        // Each status fixes the totals it allows. Pending has nothing paid and no change,
        // PartiallyPaid has paid and due both above zero with no change, and Paid or Completed
        // have nothing due but may carry change. So 4000 paid of 10000 passes only as
        // PartiallyPaid.
        bool statusMatchesTotals = value.OrderStatus switch
        {
            "Pending" => value.OrderPaidAmountMinor == 0L &&
                value.OrderDueAmountMinor == value.OrderFinalAmountMinor &&
                value.OrderChangeAmountMinor == 0L,
            "PartiallyPaid" => value.OrderPaidAmountMinor > 0L &&
                value.OrderDueAmountMinor > 0L && value.OrderChangeAmountMinor == 0L,
            "Paid" or "Completed" => value.OrderDueAmountMinor == 0L &&
                value.OrderPaidAmountMinor == value.OrderFinalAmountMinor,
            _ => false,
        };
        if (!statusMatchesTotals) { throw new ArgumentException("The transition order status does not match its totals.", nameof(value)); }
    }

    private static void ValidatePayment(HybridEdgePosPaymentAggregateTransitionV1 value)
    {
        HybridEdgePosPaymentTransitionDeltaV1 payment = value.Payment
            ?? throw new ArgumentException("The transition payment delta is required.", nameof(value));
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(payment.SourceOperationId, nameof(payment.SourceOperationId));
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(payment.PaymentSourceStableIdentity, nameof(payment.PaymentSourceStableIdentity));
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(payment.PaymentTypeStableSyncId, nameof(payment.PaymentTypeStableSyncId));
        // The display name must be 1 to 512 characters, with no leading or trailing whitespace and
        // no control characters.
        if (payment.PaymentTypeName is null or { Length: < 1 or > 512 } ||
            payment.PaymentTypeName != payment.PaymentTypeName.Trim() ||
            payment.PaymentTypeName.Any(char.IsControl))
        {
            throw new ArgumentException("The payment transition display name is invalid.", nameof(value));
        }

        // The payment delta must come from the same operation as the transition itself.
        if (!string.Equals(value.OperationId, payment.SourceOperationId, StringComparison.Ordinal))
        {
            throw new ArgumentException("The payment transition operation binding is invalid.", nameof(value));
        }

        if (!TenderCategories.Contains(payment.TenderCategory) || !CollectionModes.Contains(payment.CollectionMode))
        {
            throw new ArgumentException("The payment transition policy is invalid.", nameof(value));
        }

        ValidateMoney(payment.AmountMinor, positive: true);
        ValidatePaymentDisposition(value, payment);
    }

    private static void ValidatePaymentDisposition(
        HybridEdgePosPaymentAggregateTransitionV1 value, HybridEdgePosPaymentTransitionDeltaV1 payment)
    {
        // A created payment is its own source, so SourceOperationId must equal
        // PaymentSourceStableIdentity. Its amount net of change must be positive and already
        // counted in OrderPaidAmountMinor, and the item snapshot must not be empty. Example: 5000
        // with 1200 change tenders 3800, so paid must be at least 3800.
        if (string.Equals(payment.Status, "created", StringComparison.Ordinal))
        {
            long tenderedAmount = checked(payment.AmountMinor - value.OrderChangeAmountMinor);
            if (!IsCanonicalUtc(payment.CreatedAtUtc) || payment.ReversedAtUtc.HasValue ||
                !string.Equals(payment.SourceOperationId, payment.PaymentSourceStableIdentity, StringComparison.Ordinal) ||
                tenderedAmount <= 0L || value.OrderPaidAmountMinor < tenderedAmount || value.ResultingItems.IsDefaultOrEmpty)
            {
                throw new ArgumentException("The created payment transition is inconsistent.", nameof(value));
            }

            return;
        }

        if (string.Equals(payment.Status, "reversed", StringComparison.Ordinal))
        {
            // A reversal must carry only ReversedAtUtc and point at a source other than its own
            // operation. It must also leave at least its full amount due on the order and carry an
            // empty item snapshot.
            if (payment.CreatedAtUtc.HasValue || !IsCanonicalUtc(payment.ReversedAtUtc) ||
                string.Equals(payment.SourceOperationId, payment.PaymentSourceStableIdentity, StringComparison.Ordinal) ||
                value.OrderDueAmountMinor < payment.AmountMinor || !value.ResultingItems.IsEmpty)
            {
                throw new ArgumentException("The reversed payment transition is inconsistent.", nameof(value));
            }

            return;
        }

        // Status is compared ordinally, so anything other than lowercase "created" or "reversed"
        // ends here.
        throw new ArgumentException("The payment transition status is invalid.", nameof(value));
    }

    private static void ValidateCustomerFinancialMutation(HybridEdgePosPaymentAggregateTransitionV1 value)
    {
        HybridEdgeCustomerFinancialMutationV1? mutation = value.CustomerFinancialMutation;
        if (mutation is null) { return; }
        mutation.Validate();
        // The mutation must originate from this transition's operation. ValidatePayment has
        // already required Payment.SourceOperationId to equal OperationId, so both tests agree.
        if (!string.Equals(mutation.SourceOperationId, value.OperationId, StringComparison.Ordinal) ||
            !string.Equals(mutation.SourceOperationId, value.Payment.SourceOperationId, StringComparison.Ordinal))
        {
            throw new ArgumentException("The payment customer financial mutation is invalid.", nameof(value));
        }

        if (string.Equals(value.Payment.Status, "created", StringComparison.Ordinal))
        {
            // The account amount is in decimal major units, at a fixed 100 minor units per unit
            // whatever the CurrencyCode. Tendering 3800 minor gives 38.00, and decimal equality
            // treats 38 and 38.00 as equal.
            decimal tenderedAmount = (decimal)checked(value.Payment.AmountMinor - value.OrderChangeAmountMinor) / 100m;
            if (mutation.TransactionType is not "Payment" and not "OrderPayment" ||
                mutation.Amount != tenderedAmount)
            {
                throw new ArgumentException("The payment customer financial mutation is invalid.", nameof(value));
            }
        }
        else if (string.Equals(value.Payment.Status, "reversed", StringComparison.Ordinal))
        {
            // A reversal must post a credit of the full payment amount, e.g. 2500 minor as 25.00.
            if (mutation.TransactionType != "PaymentReversal" ||
                mutation.AdjustmentKind != "credit" ||
                mutation.Amount != (decimal)value.Payment.AmountMinor / 100m)
            {
                throw new ArgumentException("The payment customer financial mutation is invalid.", nameof(value));
            }
        }
        else { throw new ArgumentException("The payment customer financial mutation is invalid.", nameof(value)); }
    }

    private static void ValidateResultingItems(HybridEdgePosPaymentAggregateTransitionV1 value)
    {
        // IsDefault is tested first because reading Length on a default ImmutableArray throws.
        if (value.ResultingItems.IsDefault || value.ResultingItems.Length > MaximumResultingItemCount)
        {
            throw new ArgumentException("The payment transition resulting-item set is invalid.", nameof(value));
        }

        HashSet<string> identities = new(StringComparer.Ordinal);
        foreach (HybridEdgePosPaymentOrderItemStateV1 item in value.ResultingItems)
        {
            HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(item.OrderItemStableSyncId, nameof(item.OrderItemStableSyncId));
            // Add returns false on a repeated identity, so duplicates fail. Paid quantity may not
            // exceed ordered quantity, and both status strings must be 1 to 64 characters with no
            // control characters.
            if (!identities.Add(item.OrderItemStableSyncId) ||
                item.Version <= 0L || item.Version >= long.MaxValue ||
                !ValidQuantity(item.Quantity) || !ValidQuantity(item.QuantityPaid) ||
                item.QuantityPaid > item.Quantity ||
                item.Status is not { Length: > 0 and <= 64 } || item.Status.Any(char.IsControl) ||
                item.PreparationStatus is not { Length: > 0 and <= 64 } || item.PreparationStatus.Any(char.IsControl))
            {
                throw new ArgumentException("A payment transition resulting item is invalid.", nameof(value));
            }
        }
    }

    /// <summary>
    /// Quantity must lie between 0 and 999,999 with at most four decimal places, since only then
    /// does rounding toward zero at four places leave it unchanged. So 1.25 passes and 0.33333
    /// fails, and 1.50000 passes because decimal equality ignores trailing zeros.
    /// </summary>
    private static bool ValidQuantity(decimal value) =>
        value >= 0m && value <= MaximumQuantity && decimal.Round(value, 4, MidpointRounding.ToZero) == value;

    /// <summary>
    /// The nullable overload returns false for null, so it doubles as a presence check. Both
    /// overloads reject default and any non-zero offset.
    /// </summary>
    private static bool IsCanonicalUtc(DateTimeOffset? value) => value is { } timestamp && timestamp != default && timestamp.Offset == TimeSpan.Zero;

    private static bool IsCanonicalUtc(DateTimeOffset value) => value != default && value.Offset == TimeSpan.Zero;

    /// <summary>
    /// Accepts 0 to 99,999,999,999, or only 1 upward when positive is true.
    /// </summary>
    private static void ValidateMoney(long value, bool positive)
    {
        if (value < 0L || (positive && value == 0L) || value > MaximumMoneyMinor)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Minor-unit money is outside the supported range.");
        }
    }
}

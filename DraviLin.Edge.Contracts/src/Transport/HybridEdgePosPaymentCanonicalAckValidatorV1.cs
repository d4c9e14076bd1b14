/*
 * Checks a terminal payment acknowledgement in two stages: a shape check that looks only at the
 * acknowledgement's own fields, then binding against the parsed V2 command. ValidateShape runs its
 * checks in a fixed order: command contract, identifiers, order totals, payment amount,
 * timestamps, creation-specific state and the optional customer mutation. The first check that
 * fails throws ArgumentException or ArgumentOutOfRangeException, so later checks never run on that
 * value. Only the MaximumMoney bound is shared, and it is read-only.
 */
namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Validates and exactly binds a terminal payment ACK to its parsed V2 command.</summary>
public static class HybridEdgePosPaymentCanonicalAckValidatorV1
{
    /// <summary>
    /// Inclusive upper bound for every amount checked by ValidateMoney. Zero and scale are checked
    /// separately.
    /// </summary>
    private static readonly decimal MaximumMoney = 999_999_999.99m;

    /// <summary>Validates the ACK and its exact parsed command.</summary>
    public static void Validate(HybridEdgePosPaymentCanonicalAckV1 value, HybridEdgeTypedPosCommandV2 exactCommand)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(exactCommand);
        // Binding to the command runs only after every shape check has passed.
        ValidateShape(value);
        HybridEdgePosPaymentCanonicalAckCommandBindingV1.Validate(value, exactCommand);
    }

    internal static void ValidateShape(HybridEdgePosPaymentCanonicalAckV1 value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ValidateCommand(value);
        ValidateIdentities(value);
        ValidateOrder(value);
        ValidatePayment(value);
        ValidateTimestamps(value);
        ValidateCommandSpecificState(value);
        ValidateCustomerFinancialMutation(value);
    }

    private static void ValidateCommand(HybridEdgePosPaymentCanonicalAckV1 value)
    {
        if (!IsSupportedCommand(value.CommandType)) throw new ArgumentException("The payment ACK command type is unsupported.", nameof(value));
        // The registry descriptor is compared back against the acknowledgement using ordinal
        // string equality and exact version equality. A descriptor that differs in command type,
        // contract version or engine version is rejected.
        var descriptor = HybridEdgePosCommandRegistryV2.Require(value.CommandType, value.CommandContractVersion, value.EngineVersion);
        if (!string.Equals(descriptor.CommandType, value.CommandType, StringComparison.Ordinal) || descriptor.CommandContractVersion != value.CommandContractVersion || !string.Equals(descriptor.EngineVersion, value.EngineVersion, StringComparison.Ordinal)) throw new ArgumentException("The payment ACK command contract is invalid.", nameof(value));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(value.CommandSha256, nameof(value.CommandSha256));
    }

    private static void ValidateIdentities(HybridEdgePosPaymentCanonicalAckV1 value)
    {
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(value.OperationId, nameof(value.OperationId));
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(value.OrderStableSyncId, nameof(value.OrderStableSyncId));
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(value.PaymentSourceOperationId, nameof(value.PaymentSourceOperationId));
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(value.PaymentTypeStableSyncId, nameof(value.PaymentTypeStableSyncId));
        if (value.OrderId <= 0) throw new ArgumentOutOfRangeException(nameof(value.OrderId));
        if (value.PaymentId <= 0) throw new ArgumentOutOfRangeException(nameof(value.PaymentId));
        // The order version must be at least 1 and below long.MaxValue.
        if (value.OrderVersion <= 0L || value.OrderVersion == long.MaxValue) throw new ArgumentOutOfRangeException(nameof(value.OrderVersion));
    }

    private static void ValidateOrder(HybridEdgePosPaymentCanonicalAckV1 value)
    {
        // The pattern match is exact and case-sensitive, so "paid" fails even though "Paid" is
        // accepted.
        if (value.OrderStatus is not "Pending" and not "PartiallyPaid" and not "Paid" and not "Completed") throw new ArgumentException("The payment ACK order status is invalid.", nameof(value.OrderStatus));
        if (!string.Equals(value.CurrencyCode, "TRY", StringComparison.Ordinal)) throw new ArgumentException("The payment ACK currency is invalid.", nameof(value.CurrencyCode));
        ValidateMoney(value.OrderFinalAmount, allowZero: false, nameof(value.OrderFinalAmount));
        ValidateMoney(value.OrderAmountPaid, allowZero: true, nameof(value.OrderAmountPaid));
        ValidateMoney(value.OrderAmountDue, allowZero: true, nameof(value.OrderAmountDue));
        // The totals must add up exactly. Final 100.00 with paid 40.00 and due 60.00 passes, while
        // due 50.00 fails.
        if (value.OrderFinalAmount != value.OrderAmountPaid + value.OrderAmountDue) throw new ArgumentException("The payment ACK order totals are inconsistent.", nameof(value));
        // Each status ties to the totals. Pending means nothing is paid yet. PartiallyPaid needs
        // both paid and due to be above zero. Paid and Completed need due to be zero. For example,
        // final 100.00, paid 100.00 and due 0 with PartiallyPaid is rejected.
        var consistent = value.OrderStatus switch
        {
            "Pending" => value.OrderAmountPaid == 0m && value.OrderAmountDue == value.OrderFinalAmount,
            "PartiallyPaid" => value.OrderAmountPaid > 0m && value.OrderAmountDue > 0m,
            "Paid" or "Completed" => value.OrderAmountDue == 0m && value.OrderAmountPaid == value.OrderFinalAmount,
            _ => false
        };
        if (!consistent) throw new ArgumentException("The payment ACK status and totals are inconsistent.", nameof(value));
    }

    private static void ValidatePayment(HybridEdgePosPaymentCanonicalAckV1 value)
    {
        ValidateMoney(value.PaymentAmount, allowZero: false, nameof(value.PaymentAmount));
        // A single payment may not exceed the order's final amount. An amount equal to the final
        // amount is allowed.
        if (value.PaymentAmount > value.OrderFinalAmount) throw new ArgumentOutOfRangeException(nameof(value.PaymentAmount));
    }

    private static void ValidateTimestamps(HybridEdgePosPaymentCanonicalAckV1 value)
    {
        if (!IsCanonicalUtc(value.PaymentOccurredAtUtc)) throw new ArgumentException("The canonical payment timestamp is invalid.", nameof(value.PaymentOccurredAtUtc));
        // The authoritative time may equal the payment time, but it may not come before it.
        if (!IsCanonicalUtc(value.AuthoritativeAtUtc) || value.AuthoritativeAtUtc < value.PaymentOccurredAtUtc) throw new ArgumentException("The authoritative payment timestamp is invalid.", nameof(value.AuthoritativeAtUtc));
    }

    /// <summary>
    /// For example, a payment of 30.00 on an order reporting only 20.00 paid is rejected. An
    /// acknowledgement whose PaymentSourceOperationId differs from OperationId is rejected too.
    /// </summary>
    private static void ValidateCommandSpecificState(HybridEdgePosPaymentCanonicalAckV1 value)
    {
        // Both currently supported payment creation commands become immediately applied local payments.
        if (value.PaymentIsReversed || value.ReversalId is not null || value.OrderAmountPaid < value.PaymentAmount || !string.Equals(value.OperationId, value.PaymentSourceOperationId, StringComparison.Ordinal)) throw new ArgumentException("The payment creation ACK binding is invalid.", nameof(value));
    }

    private static void ValidateCustomerFinancialMutation(HybridEdgePosPaymentCanonicalAckV1 value)
    {
        var mutation = value.CustomerFinancialMutation;
        // An absent customer mutation is accepted without further checks.
        if (mutation is null) return;
        mutation.Validate();
        // The mutation must carry the same source operation as the acknowledgement and must be of
        // type Payment or OrderPayment. Its amount may be at most the payment amount.
        if (!string.Equals(mutation.SourceOperationId, value.OperationId, StringComparison.Ordinal) || !string.Equals(mutation.SourceOperationId, value.PaymentSourceOperationId, StringComparison.Ordinal) || mutation.TransactionType is not ("Payment" or "OrderPayment") || mutation.Amount > value.PaymentAmount) throw new ArgumentException("The payment ACK customer financial mutation is invalid.", nameof(value));
    }

    private static bool IsSupportedCommand(string commandType)
        => commandType is "payment.manual-created" or "payment.cash-created";

    /// <summary>
    /// The default value is rejected, and so is any nonzero offset. A time such as 10:00+03:00
    /// fails even though it names a valid instant.
    /// </summary>
    private static bool IsCanonicalUtc(DateTimeOffset value)
        => value != default && value.Offset == TimeSpan.Zero;

    private static void ValidateMoney(decimal value, bool allowZero, string parameterName)
    {
        // Negative amounts, amounts above the bound and amounts with more than two stored decimal
        // places are rejected, and zero is rejected too unless allowed. For example, 10.50m
        // passes, while 10.005m and 10.500m both fail on scale.
        if (value < 0m || (!allowZero && value == 0m) || value > MaximumMoney || MoneyScale(value) > 2) throw new ArgumentOutOfRangeException(parameterName, "Money must be bounded and have scale at most two.");
    }

    /// <summary>
    /// Element 3 of decimal.GetBits stores the scale in bits 16 to 23. Shifting right by 16 and
    /// masking with 0x7F yields it. Trailing zeros count, so 10.500m has scale 3.
    /// </summary>
    private static int MoneyScale(decimal value)
        => decimal.GetBits(value)[3] >> 16 & 0x7F;
}

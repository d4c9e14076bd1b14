/*
 * Defines an immutable record of one payment's effect on an order, covering versions, state
 * hashes, order totals, the payment, the resulting items, and optional cash and customer financial
 * changes. Callers build it through Create, which folds the loose payment fields into a nested
 * delta, runs the validator on the finished instance and only then returns it. Byte encoding,
 * hashing and parsing are handed to the serializer. A second small record carries each order
 * item's resulting state.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Edge.Contracts.Transitions;

public sealed record HybridEdgePosPaymentAggregateTransitionV1
{
    public const int CurrentContractVersion = 1;
    /// <summary>
    /// Equals 524,288 bytes (512 × 1024).
    /// </summary>
    public const int MaximumCanonicalBytes = 512 * 1024;
    public const string CurrentProjectionKind = "pos-order-payment-state-v1";
    public const string CurrentAggregateType = "order";

    /// <summary>
    /// Private, so code outside the record gets instances only through Create or Parse, not by
    /// setting fields directly.
    /// </summary>
    private HybridEdgePosPaymentAggregateTransitionV1(
        string operationId,
        string aggregateId,
        long previousAggregateVersion,
        long resultingAggregateVersion,
        string inputStateSha256,
        string resultStateSha256,
        string kernelCommandSha256,
        string kernelResultSha256,
        string currencyCode,
        string orderStatus,
        long orderFinalAmountMinor,
        long orderPaidAmountMinor,
        long orderDueAmountMinor,
        HybridEdgePosPaymentTransitionDeltaV1 payment,
        ImmutableArray<HybridEdgePosPaymentOrderItemStateV1> resultingItems,
        HybridEdgePosPaymentCashMovementDeltaV1 cashMovement,
        HybridEdgeCustomerFinancialMutationV1 customerFinancialMutation,
        long orderChangeAmountMinor)
    {
        OperationId = operationId;
        AggregateId = aggregateId;
        PreviousAggregateVersion = previousAggregateVersion;
        ResultingAggregateVersion = resultingAggregateVersion;
        InputStateSha256 = inputStateSha256;
        ResultStateSha256 = resultStateSha256;
        KernelCommandSha256 = kernelCommandSha256;
        KernelResultSha256 = kernelResultSha256;
        CurrencyCode = currencyCode;
        OrderStatus = orderStatus;
        OrderFinalAmountMinor = orderFinalAmountMinor;
        OrderPaidAmountMinor = orderPaidAmountMinor;
        OrderDueAmountMinor = orderDueAmountMinor;
        // The change amount arrives last in the parameter list but is stored next to the other
        // order totals.
        OrderChangeAmountMinor = orderChangeAmountMinor;
        Payment = payment;
        ResultingItems = resultingItems;
        CashMovement = cashMovement;
        CustomerFinancialMutation = customerFinancialMutation;
    }

    /// <summary>
    /// These four values come from the constants rather than from stored fields, so they are
    /// identical on every instance and cannot be set by any caller.
    /// </summary>
    public int ContractVersion => CurrentContractVersion;
    public string ProjectionKind => CurrentProjectionKind;
    public string OperationId { get; }
    public string AggregateType => CurrentAggregateType;
    public string AggregateId { get; }
    public long PreviousAggregateVersion { get; }
    public long ResultingAggregateVersion { get; }
    public string InputStateSha256 { get; }
    public string ResultStateSha256 { get; }
    public string KernelCommandSha256 { get; }
    public string KernelResultSha256 { get; }
    public string CurrencyCode { get; }
    public string OrderStatus { get; }
    public long OrderFinalAmountMinor { get; }
    public long OrderPaidAmountMinor { get; }
    public long OrderDueAmountMinor { get; }
    public long OrderChangeAmountMinor { get; }
    public HybridEdgePosPaymentTransitionDeltaV1 Payment { get; }
    public ImmutableArray<HybridEdgePosPaymentOrderItemStateV1> ResultingItems { get; }
    public HybridEdgePosPaymentCashMovementDeltaV1 CashMovement { get; }
    public HybridEdgeCustomerFinancialMutationV1 CustomerFinancialMutation { get; }

    /// <summary>
    /// The payment-specific arguments are not kept one by one; they become a single Payment delta.
    /// cashMovement and customerFinancialMutation default to null and orderChangeAmountMinor
    /// defaults to 0; all three are stored exactly as passed.
    /// </summary>
    public static HybridEdgePosPaymentAggregateTransitionV1 Create(
        string operationId,
        string aggregateId,
        long previousAggregateVersion,
        long resultingAggregateVersion,
        string inputStateSha256,
        string resultStateSha256,
        string kernelCommandSha256,
        string kernelResultSha256,
        string currencyCode,
        string orderStatus,
        long orderFinalAmountMinor,
        long orderPaidAmountMinor,
        long orderDueAmountMinor,
        string paymentSourceOperationId,
        string paymentSourceStableIdentity,
        string paymentTypeStableSyncId,
        string paymentTypeName,
        string tenderCategory,
        string collectionMode,
        long paymentAmountMinor,
        string paymentStatus,
        DateTimeOffset? createdAtUtc,
        DateTimeOffset? reversedAtUtc,
        ImmutableArray<HybridEdgePosPaymentOrderItemStateV1> resultingItems,
        HybridEdgePosPaymentCashMovementDeltaV1? cashMovement = null,
        long orderChangeAmountMinor = 0L,
        HybridEdgeCustomerFinancialMutationV1? customerFinancialMutation = null)
    {
        // The payment delta is built first because the constructor takes it as one value.
        var payment = new HybridEdgePosPaymentTransitionDeltaV1(
            paymentSourceOperationId,
            paymentSourceStableIdentity,
            paymentTypeStableSyncId,
            paymentTypeName,
            tenderCategory,
            collectionMode,
            paymentAmountMinor,
            paymentStatus,
            createdAtUtc,
            reversedAtUtc);
        var transition = new HybridEdgePosPaymentAggregateTransitionV1(
            operationId,
            aggregateId,
            previousAggregateVersion,
            resultingAggregateVersion,
            inputStateSha256,
            resultStateSha256,
            kernelCommandSha256,
            kernelResultSha256,
            currencyCode,
            orderStatus,
            orderFinalAmountMinor,
            orderPaidAmountMinor,
            orderDueAmountMinor,
            payment,
            resultingItems,
            cashMovement,
            customerFinancialMutation,
            orderChangeAmountMinor);
        // Validation runs on the fully built transition, so its checks can relate any fields to
        // each other, including those inside the nested payment. The instance is returned only
        // after this call completes.
        HybridEdgePosPaymentAggregateTransitionValidatorV1.Validate(transition);
        return transition;
    }

    /// <summary>
    /// Each call goes to the serializer; the record keeps no bytes or hash of its own.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8() =>
        HybridEdgePosPaymentAggregateTransitionSerializerV1.Serialize(this);

    /// <summary>
    /// The hash is computed by the serializer from this instance, on every call.
    /// </summary>
    public string ComputeCanonicalSha256() =>
        HybridEdgePosPaymentAggregateTransitionSerializerV1.ComputeSha256(this);

    /// <summary>
    /// The serializer does the parsing; this method only exposes it on the record type.
    /// </summary>
    public static HybridEdgePosPaymentAggregateTransitionV1 Parse(ReadOnlySpan<byte> canonicalJsonUtf8) =>
        HybridEdgePosPaymentAggregateTransitionSerializerV1.Parse(canonicalJsonUtf8);

    /// <summary>
    /// Replaces the compiler-generated record ToString, which would otherwise print every property,
    /// including ids and amounts; this fixed text never contains any instance values.
    /// </summary>
    public override string ToString() =>
        "HybridEdgePosPaymentAggregateTransitionV1 { Operation = [REDACTED], Aggregate = [REDACTED], FinancialState = [PROTECTED] }}";
}

/// <summary>
/// As a positional record, two item states are equal only when all seven members match; Quantity
/// and QuantityPaid are decimals, so they can hold fractional values.
/// </summary>
public sealed record HybridEdgePosPaymentOrderItemStateV1(
    string OrderItemStableSyncId,
    long Version,
    decimal Quantity,
    decimal QuantityPaid,
    string Status,
    string PreparationStatus,
    bool IsPreparationWorkflowBypassed);

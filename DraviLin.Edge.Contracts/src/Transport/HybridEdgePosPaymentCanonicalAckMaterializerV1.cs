/*
 * Builds payment ACK values in two ways. Materialize takes the identity fields and a freshly
 * computed SHA-256 from an exact typed command, then runs the full validator against that command.
 * MaterializeWireValue takes every field as given and runs only the shape validator. The
 * serializer's Parse uses the wire variant and calls Validate itself after reading the values.
 */
using System;

namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgePosPaymentCanonicalAckMaterializerV1
{
    public static HybridEdgePosPaymentCanonicalAckV1 Materialize(
        HybridEdgeTypedPosCommandV2 exactCommand,
        string orderStableSyncId,
        int orderId,
        long orderVersion,
        string orderStatus,
        string currencyCode,
        decimal orderFinalAmount,
        decimal orderAmountPaid,
        decimal orderAmountDue,
        int paymentId,
        string paymentSourceOperationId,
        string paymentTypeStableSyncId,
        decimal paymentAmount,
        DateTimeOffset paymentOccurredAtUtc,
        bool paymentIsReversed,
        int? reversalId,
        DateTimeOffset authoritativeAtUtc,
        HybridEdgeCustomerFinancialMutationV1? customerFinancialMutation = null)
    {
        // Checked first because the command's fields and digest are read before any validation
        // runs.
        ArgumentNullException.ThrowIfNull(exactCommand);

        // Operation id, command type, contract version, engine version and digest all come from
        // the command, so the caller cannot pass copies that disagree with it; the digest is
        // recomputed on every call.
        HybridEdgePosPaymentCanonicalAckV1 ack = MaterializeWireValue(
            exactCommand.OperationId,
            exactCommand.CommandType,
            exactCommand.CommandContractVersion,
            exactCommand.EngineVersion,
            exactCommand.ComputeCanonicalSha256(),
            orderStableSyncId,
            orderId,
            orderVersion,
            orderStatus,
            currencyCode,
            orderFinalAmount,
            orderAmountPaid,
            orderAmountDue,
            paymentId,
            paymentSourceOperationId,
            paymentTypeStableSyncId,
            paymentAmount,
            paymentOccurredAtUtc,
            paymentIsReversed,
            reversalId,
            authoritativeAtUtc,
            customerFinancialMutation);

        // The shape check inside MaterializeWireValue never sees the command; this call binds the
        // result to it, so an unbound ACK throws before it is returned.
        HybridEdgePosPaymentCanonicalAckValidatorV1.Validate(ack, exactCommand);
        return ack;
    }

    /// <summary>
    /// Internal, so only this assembly can build an ACK whose command fields do not come from a
    /// command object.
    /// </summary>
    internal static HybridEdgePosPaymentCanonicalAckV1 MaterializeWireValue(
        string operationId,
        string commandType,
        int commandContractVersion,
        string engineVersion,
        string commandSha256,
        string orderStableSyncId,
        int orderId,
        long orderVersion,
        string orderStatus,
        string currencyCode,
        decimal orderFinalAmount,
        decimal orderAmountPaid,
        decimal orderAmountDue,
        int paymentId,
        string paymentSourceOperationId,
        string paymentTypeStableSyncId,
        decimal paymentAmount,
        DateTimeOffset paymentOccurredAtUtc,
        bool paymentIsReversed,
        int? reversalId,
        DateTimeOffset authoritativeAtUtc,
        HybridEdgeCustomerFinancialMutationV1? customerFinancialMutation = null)
    {
        var ack = new HybridEdgePosPaymentCanonicalAckV1(
            operationId,
            commandType,
            commandContractVersion,
            engineVersion,
            commandSha256,
            orderStableSyncId,
            orderId,
            orderVersion,
            orderStatus,
            currencyCode,
            orderFinalAmount,
            orderAmountPaid,
            orderAmountDue,
            paymentId,
            paymentSourceOperationId,
            paymentTypeStableSyncId,
            paymentAmount,
            paymentOccurredAtUtc,
            paymentIsReversed,
            reversalId,
            authoritativeAtUtc,
            customerFinancialMutation);

        // Runs on every construction, so no ACK leaves this method with a shape the validator
        // rejects.
        HybridEdgePosPaymentCanonicalAckValidatorV1.ValidateShape(ack);
        return ack;
    }
}

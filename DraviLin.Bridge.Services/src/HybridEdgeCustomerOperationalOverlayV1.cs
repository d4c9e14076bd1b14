/*
 * Turns accepted customer and order commands into aggregate overlay rows. Every internal method
 * null-checks its command or mutation and derives each row's resulting version as the expected one
 * plus one under overflow checking. It then builds a typed payload, turns it into canonical UTF-8
 * JSON and hands it to Write, where every row is constructed. Customer payloads serialize
 * themselves, and order payloads go through SerializeOrderPayload. Commands that yield several
 * rows return them in a fixed order, and all the rows share the operation, business, node and both
 * hashes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Builds the aggregate overlay writes an accepted customer operational command leaves: contact
/// and balance rows on the customer, binding and account-transfer rows on the order. Each write
/// takes exactly one version step on its aggregate.
/// </summary>
internal static class HybridEdgeCustomerOperationalOverlayV1
{
    /// <summary>
    /// Contact and balance rows both sit on the "customer" aggregate and both step its revision.
    /// This kind, together with BalancePayloadKind, is what tells the two payload shapes apart.
    /// </summary>
    internal const string ContactPayloadKind = "pos-customer-contact-overlay-v1";
    internal const string BalancePayloadKind = "pos-customer-balance-overlay-v1";

    /// <summary>
    /// One shared options instance, so every order payload is written with camel-case member names
    /// before canonicalization. The customer update payload carries its own options.
    /// </summary>
    private static readonly JsonSerializerOptions OrderPayloadOptions =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    internal static HybridEdgeAggregateOverlayWriteV2 CreateCustomerWrite(
        int businessId,
        string nodeId,
        string operationId,
        HybridEdgePosCustomerUpdateCommandV1 command,
        DateTimeOffset occurredAtUtc,
        string commandSha256,
        string resultSha256)
    {
        ArgumentNullException.ThrowIfNull(command);
        // checked makes a revision at the type's maximum throw OverflowException instead of
        // wrapping. For expected revision 7 the row claims the step from 7 to 8.
        var resulting = checked(command.ExpectedCustomerRevision + 1);
        var payload = new HybridEdgeCustomerUpdateOverlayPayloadV1(
            operationId,
            command.CustomerStableSyncId,
            command.ExpectedCustomerRevision,
            resulting,
            command.Name,
            command.Phone,
            command.Email,
            command.Address,
            command.Notes,
            command.IsActive,
            occurredAtUtc,
            commandSha256,
            resultSha256);
        // ToCanonicalJsonUtf8 validates the payload first. An expected revision of 0 or less, a
        // blank name, a non-zero offset, or a malformed id or hash throws InvalidDataException
        // here instead of yielding a row.
        return Write(
            operationId, businessId, nodeId, "customer", command.CustomerStableSyncId, "customer.updated",
            command.ExpectedCustomerRevision, resulting, commandSha256, resultSha256,
            ContactPayloadKind, payload.ToCanonicalJsonUtf8());
    }

    /// <summary>
    /// A credit or plain manual adjustment raises the balance by the amount; a debit or a reversal
    /// lowers it, as the balance kernel decides.
    /// </summary>
    internal static HybridEdgeAggregateOverlayWriteV2 CreateCustomerBalanceWrite(
        int businessId,
        string nodeId,
        string operationId,
        HybridEdgePosCustomerBalanceAdjustmentCommandV1 command,
        DateTimeOffset occurredAtUtc,
        string commandSha256,
        string resultSha256)
    {
        ArgumentNullException.ThrowIfNull(command);
        // A reversal lowers the balance whatever its adjustment type. A credit reversal of 25 is
        // labelled "Credit" with amount 25 but balance delta -25. A debit of 10 gives "Debit" and
        // -10, and any other type of 10 without a reversal gives "Credit" and +10.
        var lowers = command.AdjustmentType == HybridEdgePosCustomerBalanceAdjustmentCommandV1.Debit
            || command.Reversal is not null;
        // Amount stays the unsigned command amount while the signed delta carries the direction.
        // Only this path forwards a payment method and a reversal link to BalanceWrite.
        return BalanceWrite(
            businessId,
            nodeId,
            operationId,
            "customer.balance-adjusted",
            command.CustomerStableSyncId,
            command.ExpectedCustomerRevision,
            command.AdjustmentType == HybridEdgePosCustomerBalanceAdjustmentCommandV1.Debit ? "Debit" : "Credit",
            command.Amount,
            lowers ? -command.Amount : command.Amount,
            command.Description,
            command.Reference,
            command.PaymentMethod,
            command.Reversal is null
                ? null
                : new HybridEdgeCustomerBalanceReversalV1(
                    command.Reversal.LedgerTransactionId,
                    command.Reversal.SourceOperationId),
            occurredAtUtc,
            commandSha256,
            resultSha256);
    }

    /// <summary>
    /// A transfer debits the source customer and credits the target by the same amount: the source
    /// row first, then the target row.
    /// </summary>
    internal static HybridEdgeAggregateOverlayWriteV2[] CreateCustomerBalanceTransferWrites(
        int businessId,
        string nodeId,
        string operationId,
        HybridEdgePosCustomerBalanceTransferCommandV1 command,
        DateTimeOffset occurredAtUtc,
        string commandSha256,
        string resultSha256)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Both rows share operation, command type and hashes but target different customers, each
        // at its own expected revision. For an amount of 40 the source row gets delta -40 and the
        // target +40, both labelled with the unsigned 40.
        return
        [
            BalanceWrite(
                businessId, nodeId, operationId, "customer.balance-transferred",
                command.SourceCustomerStableSyncId, command.SourceExpectedCustomerRevision,
                "Debit", command.Amount, -command.Amount, command.Description, command.Reference, null, null,
                occurredAtUtc, commandSha256, resultSha256),
            BalanceWrite(
                businessId, nodeId, operationId, "customer.balance-transferred",
                command.TargetCustomerStableSyncId, command.TargetExpectedCustomerRevision,
                "Credit", command.Amount, command.Amount, command.Description, command.Reference, null, null,
                occurredAtUtc, commandSha256, resultSha256),
        ];
    }

    internal static HybridEdgeAggregateOverlayWriteV2 CreateOrderWrite(
        int businessId,
        string nodeId,
        string operationId,
        string commandType,
        HybridEdgePosOrderCustomerBindingCommandV1 command,
        DateTimeOffset occurredAtUtc,
        string commandSha256,
        string resultSha256)
    {
        ArgumentNullException.ThrowIfNull(command);
        var resulting = checked(command.ExpectedOrderVersion + 1);
        var payload = new HybridEdgeOrderCustomerBindingOverlayPayloadV1(
            operationId,
            commandType,
            command.OrderStableSyncId,
            command.CustomerStableSyncId,
            command.ExpectedOrderVersion,
            resulting,
            commandSha256,
            resultSha256);
        // commandType comes from the caller and lands in both the payload and the row, so the two
        // always agree.
        return Write(
            operationId, businessId, nodeId, "order", command.OrderStableSyncId, commandType,
            command.ExpectedOrderVersion, resulting, commandSha256, resultSha256,
            HybridEdgeOrderCustomerBindingOverlayPayloadV1.PayloadKind, SerializeOrderPayload(payload));
    }

    /// <summary>
    /// The order row of the transfer, followed by the customer balance row when the command
    /// carries its financial mutation.
    /// </summary>
    internal static HybridEdgeAggregateOverlayWriteV2[] CreateOrderCustomerAccountTransferWrites(
        int businessId,
        string nodeId,
        string operationId,
        HybridEdgePosOrderCustomerAccountTransferCommandV1 command,
        DateTimeOffset occurredAtUtc,
        string commandSha256,
        string resultSha256)
    {
        ArgumentNullException.ThrowIfNull(command);
        const string commandType = "order.customer-account-transferred";
        // A null customer stops the command with InvalidDataException before any payload or row is
        // built.
        var customerStableSyncId = command.CustomerStableSyncId
            ?? throw new InvalidDataException("The account transfer names no customer.");
        var resulting = checked(command.ExpectedOrderVersion + 1);
        var payload = new HybridEdgeOrderCustomerAccountTransferOverlayPayloadV1(
            operationId,
            command.OrderStableSyncId,
            customerStableSyncId,
            command.PreviousCustomerStableSyncId,
            command.AmountDue,
            command.ExpectedOrderVersion,
            resulting,
            commandSha256,
            resultSha256);
        var order = Write(
            operationId, businessId, nodeId, "order", command.OrderStableSyncId, commandType,
            command.ExpectedOrderVersion, resulting, commandSha256, resultSha256,
            HybridEdgeOrderCustomerAccountTransferOverlayPayloadV1.PayloadKind, SerializeOrderPayload(payload));
        // Without a financial mutation the transfer yields only the order row. With one, the
        // balance row follows it under the same command type, so both carry
        // "order.customer-account-transferred".
        return command.CustomerFinancialMutation is { } mutation
            ?
            [
                order,
                CreateFinancialCustomerBalanceWrite(
                    businessId, nodeId, operationId, commandType, mutation, occurredAtUtc, commandSha256, resultSha256),
            ]
            : [order];
    }

    internal static HybridEdgeAggregateOverlayWriteV2[] CreateOrderCustomerAccountTransferReversalWrites(
        int businessId,
        string nodeId,
        string operationId,
        HybridEdgePosOrderCustomerAccountTransferReversalCommandV1 command,
        DateTimeOffset occurredAtUtc,
        string commandSha256,
        string resultSha256)
    {
        ArgumentNullException.ThrowIfNull(command);
        const string commandType = "order.customer-account-transfer-reversed";
        var resulting = checked(command.ExpectedOrderVersion + 1);
        var payload = new HybridEdgeOrderCustomerAccountTransferReversalOverlayPayloadV1(
            operationId,
            command.OrderStableSyncId,
            command.CustomerStableSyncId,
            command.Amount,
            command.ExpectedOrderVersion,
            resulting,
            commandSha256,
            resultSha256);
        // Unlike the forward transfer, the reversal always emits two rows. A null
        // CustomerFinancialMutation throws ArgumentNullException from
        // CreateFinancialCustomerBalanceWrite while the array is being built, so no array is
        // returned.
        return
        [
            Write(
                operationId, businessId, nodeId, "order", command.OrderStableSyncId, commandType,
                command.ExpectedOrderVersion, resulting, commandSha256, resultSha256,
                HybridEdgeOrderCustomerAccountTransferReversalOverlayPayloadV1.PayloadKind,
                SerializeOrderPayload(payload)),
            CreateFinancialCustomerBalanceWrite(
                businessId, nodeId, operationId, commandType, command.CustomerFinancialMutation,
                occurredAtUtc, commandSha256, resultSha256),
        ];
    }

    /// <summary>
    /// The customer balance row of a command's financial mutation: the exact pre-state revision
    /// and the balance step the mutation claims.
    /// </summary>
    internal static HybridEdgeAggregateOverlayWriteV2 CreateFinancialCustomerBalanceWrite(
        int businessId,
        string nodeId,
        string operationId,
        string commandType,
        HybridEdgeCustomerFinancialMutationV1 mutation,
        DateTimeOffset occurredAtUtc,
        string commandSha256,
        string resultSha256)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        mutation.Validate();
        // Only the three exact lowercase kinds map to a label. Any other spelling, including a
        // different case, throws InvalidDataException.
        var adjustmentType = mutation.AdjustmentKind switch
        {
            "credit" => "Credit",
            "debit" => "Debit",
            "none" => "NoBalanceChange",
            _ => throw new InvalidDataException("The customer financial mutation kind is invalid."),
        };
        // The delta comes from the mutation's balances rather than its amount: an expected balance
        // of 100 and a resulting 60 give -40, while Amount passes through unchanged. Description,
        // reference, payment method and reversal are left null.
        return BalanceWrite(
            businessId,
            nodeId,
            operationId,
            commandType,
            mutation.CustomerStableSyncId,
            mutation.ExpectedCustomerRevision,
            adjustmentType,
            mutation.Amount,
            mutation.ResultingBalance - mutation.ExpectedBalance,
            null,
            null,
            null,
            null,
            occurredAtUtc,
            commandSha256,
            resultSha256);
    }

    private static HybridEdgeAggregateOverlayWriteV2 BalanceWrite(
        int businessId,
        string nodeId,
        string operationId,
        string commandType,
        string customerStableSyncId,
        long expectedCustomerRevision,
        string adjustmentType,
        decimal amount,
        decimal balanceDelta,
        string? description,
        string? reference,
        string? paymentMethod,
        HybridEdgeCustomerBalanceReversalV1? reversal,
        DateTimeOffset occurredAtUtc,
        string commandSha256,
        string resultSha256)
    {
        // All three balance paths step the customer revision here, so each balance row, like a
        // contact row, consumes exactly one revision of that customer.
        var resulting = checked(expectedCustomerRevision + 1);
        var payload = new HybridEdgeCustomerBalanceOverlayPayloadV1(
            operationId,
            customerStableSyncId,
            expectedCustomerRevision,
            resulting,
            adjustmentType,
            amount,
            balanceDelta,
            description,
            reference,
            paymentMethod,
            reversal,
            occurredAtUtc,
            commandSha256,
            resultSha256);
        // commandType varies by caller ("customer.balance-adjusted",
        // "customer.balance-transferred" or an order command type), while the aggregate type and
        // payload kind stay fixed.
        return Write(
            operationId, businessId, nodeId, "customer", customerStableSyncId, commandType,
            expectedCustomerRevision, resulting, commandSha256, resultSha256,
            BalancePayloadKind, payload.ToCanonicalJsonUtf8());
    }

    /// <summary>
    /// Parameter order differs from BalanceWrite's: operationId comes before businessId here. Every
    /// call must follow this signature, because both are passed positionally.
    /// </summary>
    private static HybridEdgeAggregateOverlayWriteV2 Write(
        string operationId,
        int businessId,
        string nodeId,
        string aggregateType,
        string aggregateId,
        string commandType,
        long previousVersion,
        long resultingVersion,
        string commandSha256,
        string resultSha256,
        string payloadKind,
        byte[] canonicalPayload)
    {
        try
        {
            return new HybridEdgeAggregateOverlayWriteV2(
                operationId, businessId, nodeId, aggregateType, aggregateId, commandType,
                previousVersion, resultingVersion, commandSha256, resultSha256, payloadKind, canonicalPayload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

    /// <summary>
    /// The order payloads are read back only in canonical camel-case form, so they are written so.
    /// </summary>
    private static byte[] SerializeOrderPayload<T>(T payload)
    {
        // Serializes with camel-case names first, then canonicalizes. The intermediate bytes are
        // zeroed whether or not canonicalization throws.
        var json = JsonSerializer.SerializeToUtf8Bytes(payload, OrderPayloadOptions);
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(json);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }
    }
}

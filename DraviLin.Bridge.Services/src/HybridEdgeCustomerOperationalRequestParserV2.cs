/*
 * Turns a generic intake request into one of six typed command objects for customer updates,
 * balance adjustments and transfers, and order customer binding and account transfers. `TryParse`
 * calls each specific parser in turn and returns the first command produced. Every specific parser
 * applies the same steps: the shared envelope checks in `IsCommonRequest`, then the command type's
 * own payload parser, then a check that `EntityId` equals the command's own sync id. Last,
 * `BaseVersion` must equal the expected revision or version, formatted with the invariant culture
 * and compared ordinally.
 */
using System.Globalization;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeCustomerOperationalRequestParserV2
{
    /// <summary>
    /// Returns the command as `object`, so callers must type-test it. Each parser accepts only its
    /// own operation type or types, so at most one of them can succeed for a given request. The
    /// fixed order therefore does not change which command is produced.
    /// </summary>
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out object? command)
    {
        // Left null when no parser succeeds, so a false return never carries a partial command.
        command = null;

        HybridEdgePosCustomerUpdateCommandV1? customerCommand;
        // The null test matters because a parser can leave its out value set while returning
        // false; only a true return together with a non-null command counts as success.
        if (TryParseCustomerUpdate(
                request,
                out customerCommand)
            && customerCommand is not null)
        {
            command = customerCommand;
            return true;
        }

        HybridEdgePosCustomerBalanceAdjustmentCommandV1? balanceCommand;
        if (TryParseCustomerBalance(
                request,
                out balanceCommand)
            && balanceCommand is not null)
        {
            command = balanceCommand;
            return true;
        }

        HybridEdgePosCustomerBalanceTransferCommandV1? balanceTransferCommand;
        if (TryParseCustomerBalanceTransfer(
                request,
                out balanceTransferCommand)
            && balanceTransferCommand is not null)
        {
            command = balanceTransferCommand;
            return true;
        }

        HybridEdgePosOrderCustomerBindingCommandV1? orderBindingCommand;
        if (TryParseOrderBinding(
                request,
                out orderBindingCommand)
            && orderBindingCommand is not null)
        {
            command = orderBindingCommand;
            return true;
        }

        HybridEdgePosOrderCustomerAccountTransferCommandV1? transferCommand;
        if (TryParseOrderCustomerAccountTransfer(
                request,
                out transferCommand)
            && transferCommand is not null)
        {
            command = transferCommand;
            return true;
        }

        HybridEdgePosOrderCustomerAccountTransferReversalCommandV1? reversalCommand;
        if (TryParseOrderCustomerAccountTransferReversal(
                request,
                out reversalCommand)
            && reversalCommand is not null)
        {
            command = reversalCommand;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Version check example: a `BaseVersion` of "7" matches `ExpectedCustomerRevision` 7, but "07"
    /// or " 7" does not, because the formatted number is compared ordinally. If only this last
    /// check fails, `command` stays set even though false is returned.
    /// </summary>
    internal static bool TryParseCustomerUpdate(
        HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosCustomerUpdateCommandV1? command)
    {
        command = null;

        if (!IsCommonRequest(
                request,
                entityType: "customer",
                operationType: "customer.updated")
            || !HybridEdgePosCustomerUpdateCommandV1.TryParse(
                request.Payload,
                out command)
            || command is null
            || !string.Equals(
                request.EntityId,
                command.CustomerStableSyncId,
                StringComparison.Ordinal))
        {
            return false;
        }

        return string.Equals(
            request.BaseVersion,
            command.ExpectedCustomerRevision.ToString(CultureInfo.InvariantCulture),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Same steps as the customer update parser, applied to the "customer.balance-adjusted"
    /// operation and the balance adjustment payload.
    /// </summary>
    internal static bool TryParseCustomerBalance(
        HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosCustomerBalanceAdjustmentCommandV1? command)
    {
        command = null;

        if (!IsCommonRequest(
                request,
                entityType: "customer",
                operationType: "customer.balance-adjusted")
            || !HybridEdgePosCustomerBalanceAdjustmentCommandV1.TryParse(
                request.Payload,
                out command)
            || command is null
            || !string.Equals(
                request.EntityId,
                command.CustomerStableSyncId,
                StringComparison.Ordinal))
        {
            return false;
        }

        return string.Equals(
            request.BaseVersion,
            command.ExpectedCustomerRevision.ToString(CultureInfo.InvariantCulture),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// The request's entity id and base version are checked only against the source customer.
    /// Nothing in this method checks any other customer named in the payload.
    /// </summary>
    internal static bool TryParseCustomerBalanceTransfer(
        HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosCustomerBalanceTransferCommandV1? command)
    {
        command = null;

        if (!IsCommonRequest(
                request,
                entityType: "customer",
                operationType: "customer.balance-transferred")
            || !HybridEdgePosCustomerBalanceTransferCommandV1.TryParse(
                request.Payload,
                out command)
            || command is null
            || !string.Equals(
                request.EntityId,
                command.SourceCustomerStableSyncId,
                StringComparison.Ordinal))
        {
            return false;
        }

        return string.Equals(
            request.BaseVersion,
            command.SourceExpectedCustomerRevision.ToString(CultureInfo.InvariantCulture),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// `request.OperationType` is passed to itself here, so `IsCommonRequest` checks only the
    /// entity type and envelope. The explicit pattern then limits the operation to the two binding
    /// kinds. Unlike the other parsers, the version check sits inside the failure branch, which
    /// also resets `command` to null.
    /// </summary>
    internal static bool TryParseOrderBinding(
        HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosOrderCustomerBindingCommandV1? command)
    {
        command = null;

        if (!IsCommonRequest(
                request,
                entityType: "order",
                operationType: request.OperationType)
            || (request.OperationType is not "order.customer-bound"
                and not "order.customer-rebound")
            || !HybridEdgePosOrderCustomerBindingCommandV1.TryParse(
                request.Payload,
                out command)
            || command is null
            || !string.Equals(
                request.EntityId,
                command.OrderStableSyncId,
                StringComparison.Ordinal)
            || !string.Equals(
                request.BaseVersion,
                command.ExpectedOrderVersion.ToString(CultureInfo.InvariantCulture),
                StringComparison.Ordinal))
        {
            command = null;
            return false;
        }

        // "order.customer-bound" requires that the order had no previous customer, and
        // "order.customer-rebound" requires that it had one. If this rule fails, false is returned
        // while `command` remains set.
        return request.OperationType == "order.customer-bound"
            ? command.PreviousCustomerStableSyncId is null
            : command.PreviousCustomerStableSyncId is not null;
    }

    /// <summary>
    /// Same steps as the other order parsers, keyed on `OrderStableSyncId` and
    /// `ExpectedOrderVersion` for the "order.customer-account-transferred" operation.
    /// </summary>
    internal static bool TryParseOrderCustomerAccountTransfer(
        HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosOrderCustomerAccountTransferCommandV1? command)
    {
        command = null;

        if (!IsCommonRequest(
                request,
                entityType: "order",
                operationType: "order.customer-account-transferred")
            || !HybridEdgePosOrderCustomerAccountTransferCommandV1.TryParse(
                request.Payload,
                out command)
            || command is null
            || !string.Equals(
                request.EntityId,
                command.OrderStableSyncId,
                StringComparison.Ordinal))
        {
            return false;
        }

        return string.Equals(
            request.BaseVersion,
            command.ExpectedOrderVersion.ToString(CultureInfo.InvariantCulture),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Reversal counterpart of the account transfer parser, accepting only
    /// "order.customer-account-transfer-reversed" with the matching payload type.
    /// </summary>
    internal static bool TryParseOrderCustomerAccountTransferReversal(
        HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosOrderCustomerAccountTransferReversalCommandV1? command)
    {
        command = null;

        if (!IsCommonRequest(
                request,
                entityType: "order",
                operationType: "order.customer-account-transfer-reversed")
            || !HybridEdgePosOrderCustomerAccountTransferReversalCommandV1.TryParse(
                request.Payload,
                out command)
            || command is null
            || !string.Equals(
                request.EntityId,
                command.OrderStableSyncId,
                StringComparison.Ordinal))
        {
            return false;
        }

        return string.Equals(
            request.BaseVersion,
            command.ExpectedOrderVersion.ToString(CultureInfo.InvariantCulture),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Envelope rules shared by every parser. `BranchId` must be absent and `SchemaVersion` must be
    /// exactly 1. `CreatedAtUtc` must be present, must not be the default value, and must carry a
    /// zero offset. A timestamp with a +02:00 offset is therefore rejected even when it names a
    /// valid instant.
    /// </summary>
    private static bool IsCommonRequest(
        HybridEdgeOperationIntakeRequestV2 request,
        string entityType,
        string operationType)
    {
        return string.Equals(
                   request.EntityType,
                   entityType,
                   StringComparison.Ordinal)
               && string.Equals(
                   request.OperationType,
                   operationType,
                   StringComparison.Ordinal)
               && request.BranchId is null
               && request.CreatedAtUtc is { Offset: var offset } createdAtUtc
               && createdAtUtc != default
               && offset == TimeSpan.Zero
               && request.SchemaVersion == 1;
    }
}

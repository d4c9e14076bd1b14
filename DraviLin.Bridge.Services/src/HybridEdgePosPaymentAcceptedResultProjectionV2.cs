/*
 * Rebuilds the accepted result of a payment command from its stored overlay receipt, returning
 * null unless the receipt matches the command exactly. TryReadExactAsync rejects malformed inputs,
 * reads one overlay source by receipt id and local sequence, then requires both the journal entry
 * and the recorded transition to agree with the command before projecting them. Money values come
 * from the entry and are stored as minor units, while the order status, version and items come
 * from the transition.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transitions;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Result handed back for an accepted payment, with amounts already converted from minor units to
/// decimals.
/// </summary>
internal sealed record HybridEdgePosPaymentAcceptedResultV2(
    string Status,
    long ResultingOrderVersion,
    decimal AmountPaid,
    decimal AmountDue,
    decimal ChangeAmount,
    ImmutableArray<HybridEdgePosPaymentAcceptedResultingItemV2>? ResultingItems);

/// <summary>
/// One order item as it stands after the payment, copied field by field from the transition's
/// resulting items.
/// </summary>
internal sealed record HybridEdgePosPaymentAcceptedResultingItemV2(
    string OrderItemStableSyncId,
    long Version,
    decimal QuantityPaid,
    string Status);

/// <summary>
/// Reads a payment settlement only from its exact pending-or-delivered receipt.
/// </summary>
internal static class HybridEdgePosPaymentAcceptedResultProjectionV2
{
    /// <summary>
    /// Returns null for any mismatch or invalid input rather than throwing, so a null means no
    /// exact receipt could be confirmed for this command.
    /// </summary>
    internal static async Task<HybridEdgePosPaymentAcceptedResultV2?> TryReadExactAsync(
        HybridEdgeAggregateOverlayStoreV2? overlayStore,
        HybridEdgeTypedPosCommandV2 command,
        string receiptId,
        long localSequence,
        string resultSha256,
        CancellationToken cancellationToken)
    {
        // The expected version must be positive and below long.MaxValue, because the binding
        // checks compare against expectedVersion + 1, which would overflow at long.MaxValue.
        if (overlayStore is null ||
            command is null ||
            !command.ExpectedAggregateVersion.HasValue ||
            command.ExpectedAggregateVersion <= 0 ||
            command.ExpectedAggregateVersion == long.MaxValue ||
            !IsCanonicalIdentity(receiptId, HybridEdgeCommandJournalV2Validation.MaximumIdLength) ||
            localSequence <= 0 ||
            !IsCanonicalSha256(resultSha256))
        {
            return null;
        }

        // The read is bounded by an exclusive maximum depth taken from the overlay source type.
        var source = await overlayStore.TryReadExactLimitedAsync(
            receiptId,
            localSequence,
            exclusiveMaximumReadDepth: HybridEdgeHistoricalPaymentOverlaySourceV2.MaximumConfiguredOverlayReadDepthExclusive,
            cancellationToken).ConfigureAwait(false);
        // Both bindings must hold: the journal entry ties the receipt to this command, and the
        // transition ties the kernel result to the same versions and hash.
        if (!HasExactJournalBinding(source, command, receiptId, localSequence, resultSha256) ||
            !HasExactTransitionBinding(source.Transition, source.Entry, command, resultSha256))
        {
            return null;
        }

        var entry = source.Entry;
        var transition = source.Transition;
        // Paid, due and change amounts are taken from the entry, not from the transition's order
        // amounts, which are only checked to be non-negative.
        return new HybridEdgePosPaymentAcceptedResultV2(
            transition.OrderStatus,
            transition.ResultingAggregateVersion,
            FromMinorUnits(entry.ResultingPaidMinor),
            FromMinorUnits(entry.ResultingDueMinor),
            FromMinorUnits(entry.ResultingChangeMinor),
            transition.ResultingItems
                .Select(item => new HybridEdgePosPaymentAcceptedResultingItemV2(
                    item.OrderItemStableSyncId,
                    item.Version,
                    item.QuantityPaid,
                    item.Status))
                .ToImmutableArray());
    }

    /// <summary>
    /// Re-checks the expected version itself instead of relying on the caller's earlier guard.
    /// </summary>
    private static bool HasExactJournalBinding(
        HybridEdgeHistoricalPaymentOverlaySourceV2 source,
        HybridEdgeTypedPosCommandV2 command,
        string receiptId,
        long localSequence,
        string resultSha256)
    {
        if (!command.ExpectedAggregateVersion.HasValue ||
            command.ExpectedAggregateVersion < 0 ||
            command.ExpectedAggregateVersion == long.MaxValue)
        {
            return false;
        }

        var expectedVersion = command.ExpectedAggregateVersion.Value;
        var entry = source.Entry;
        var originalCommand = source.Command;
        // Every identity field, the one-step version advance, the result hash and the payload kind
        // must match, and the stored command's canonical hash must equal the incoming command's. A
        // resubmitted command with the same operation id but a different body therefore fails
        // here.
        return string.Equals(entry.OperationId, command.OperationId, StringComparison.Ordinal) &&
               string.Equals(entry.ReceiptId, receiptId, StringComparison.Ordinal) &&
               entry.LocalSequence == localSequence &&
               entry.BusinessId == command.BusinessId &&
               string.Equals(entry.NodeId, command.NodeId, StringComparison.Ordinal) &&
               string.Equals(entry.AggregateType, command.AggregateType, StringComparison.Ordinal) &&
               string.Equals(entry.AggregateId, command.AggregateId, StringComparison.Ordinal) &&
               string.Equals(entry.CommandType, command.CommandType, StringComparison.Ordinal) &&
               entry.PreviousAggregateVersion == expectedVersion &&
               entry.ResultingAggregateVersion == expectedVersion + 1 &&
               string.Equals(entry.ResultSha256, resultSha256, StringComparison.Ordinal) &&
               string.Equals(entry.PayloadKind, "pos-order-payment-state-v1", StringComparison.Ordinal) &&
               string.Equals(originalCommand.OperationId, command.OperationId, StringComparison.Ordinal) &&
               string.Equals(
                   originalCommand.ComputeCanonicalSha256(),
                   command.ComputeCanonicalSha256(),
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Confirms the kernel transition describes the same one-step advance as the entry, e.g.
    /// expected version 7 requires previous 7 and resulting 8 in both.
    /// </summary>
    private static bool HasExactTransitionBinding(
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeTypedPosCommandV2 command,
        string resultSha256)
    {
        if (!command.ExpectedAggregateVersion.HasValue ||
            command.ExpectedAggregateVersion < 0 ||
            command.ExpectedAggregateVersion == long.MaxValue)
        {
            return false;
        }

        var expectedVersion = command.ExpectedAggregateVersion.Value;
        return string.Equals(transition.OperationId, command.OperationId, StringComparison.Ordinal) &&
               string.Equals(transition.AggregateId, command.AggregateId, StringComparison.Ordinal) &&
               transition.PreviousAggregateVersion == expectedVersion &&
               transition.ResultingAggregateVersion == expectedVersion + 1 &&
               transition.ResultingAggregateVersion == entry.ResultingAggregateVersion &&
               string.Equals(transition.KernelResultSha256, resultSha256, StringComparison.Ordinal) &&
               HasExpectedPaymentStatus(command.CommandType, transition.Payment.Status) &&
               !string.IsNullOrWhiteSpace(transition.OrderStatus) &&
               transition.OrderPaidAmountMinor >= 0 &&
               transition.OrderDueAmountMinor >= 0 &&
               transition.OrderChangeAmountMinor >= 0;
    }

    /// <summary>
    /// Only the three listed payment command types can bind; any other type yields false, so the
    /// projection returns null for it.
    /// </summary>
    private static bool HasExpectedPaymentStatus(string commandType, string paymentStatus)
        => commandType switch
        {
            "payment.manual-created" or "payment.cash-created" =>
                string.Equals(paymentStatus, "created", StringComparison.Ordinal),
            "payment.reversed" => string.Equals(paymentStatus, "reversed", StringComparison.Ordinal),
            _ => false
        };

    /// <summary>
    /// Divides by 100, so 1250 minor units become 12.50.
    /// </summary>
    private static decimal FromMinorUnits(long value) => value / 100m;

    /// <summary>
    /// Accepts non-blank values within the length limit that have no leading or trailing whitespace
    /// and no control characters.
    /// </summary>
    private static bool IsCanonicalIdentity(string value, int maximumLength)
        => !string.IsNullOrWhiteSpace(value) &&
           value.Length <= maximumLength &&
           string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
           value.All(character => !char.IsControl(character));

    /// <summary>
    /// Requires exactly 64 lowercase hex characters, so an uppercase digest with the same value is
    /// rejected.
    /// </summary>
    private static bool IsCanonicalSha256(string value)
        => value is { Length: 64 } &&
           value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}

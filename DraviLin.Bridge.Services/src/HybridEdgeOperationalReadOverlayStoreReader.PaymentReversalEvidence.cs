/*
 * Checks local payment-reversal overlay entries against the payment entries they reverse, and
 * builds item allocation evidence for each reversal, keyed by the reversal's operation id. Each
 * reversal's protected command and transition are read inside the caller's SQLite transaction and
 * parsed. They are cross-checked with the entry's identity, version and SHA-256 fields, and then
 * with the source payment entry found among the exact entries. Any mismatch raises the error built
 * by InvalidCurrentLocalOverlay. A reversal whose source is absent, or whose source payment
 * allocated no items, is skipped. Other helpers merge order and discount entries into
 * sequence-ordered receipt inclusions, and filter entries down to an acknowledged prefix before
 * building provenance.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Edge.Contracts.Transitions;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    /// <summary>
    /// The returned dictionary uses ordinal keys and holds at most one record per reversal
    /// operation id. Every store read uses the supplied connection and transaction, so all evidence
    /// comes from one consistent snapshot of the overlay.
    /// </summary>
    private async Task<ImmutableDictionary<string, HybridEdgePaymentReversalItemAllocationEvidenceV1>>
        ReadPaymentReversalItemAllocationEvidenceAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string orderStableSyncId,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> exactEntries,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> readableEntries,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(exactEntries);
        ArgumentNullException.ThrowIfNull(readableEntries);
        // A business id of zero or less is reported as an invalid overlay rather than an argument
        // error, the same way every other failure in this method is reported.
        if (businessId <= 0)
        {
            throw InvalidCurrentLocalOverlay();
        }

        var evidence = ImmutableDictionary.CreateBuilder<
            string,
            HybridEdgePaymentReversalItemAllocationEvidenceV1>(
            StringComparer.Ordinal);
        // Only entries whose command type is exactly "payment.reversed" are examined. They are
        // taken in local sequence order with an ordinal operation id tie-break, so the order of
        // reads, and which bad entry fails first, is deterministic.
        foreach (HybridEdgeAggregateOverlayEntryV2 reversalEntry in readableEntries
            .Where(static entry => string.Equals(
                entry.CommandType,
                "payment.reversed",
                StringComparison.Ordinal))
            .OrderBy(static entry => entry.LocalSequence)
            .ThenBy(static entry => entry.OperationId, StringComparer.Ordinal))
        {
            // Cancellation is checked once per reversal, before any store read for that reversal.
            cancellationToken.ThrowIfCancellationRequested();
            HybridEdgeTypedPosCommandV2 reversalCommand = await _store
                .ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                    connection,
                    transaction,
                    reversalEntry,
                    cancellationToken)
                .ConfigureAwait(false);
            // A failed parse and a successful parse that yields a null payload are both treated as
            // an invalid overlay.
            if (!HybridEdgePosPaymentReversalCommandParser.TryParseProtectedCommand(
                    reversalCommand,
                    out HybridEdgePosPaymentReversalPayloadV1? reversalPayload) ||
                reversalPayload is null)
            {
                throw InvalidCurrentLocalOverlay();
            }

            HybridEdgePosPaymentAggregateTransitionV1 reversalTransition =
                ParseExactPaymentTransition(reversalEntry);
            // The first check ties the entry, command and transition to the same business, node,
            // order and version step. The second check confirms that the transition really records
            // this reversal's payload.
            if (!HasExactPaymentTransitionEntryBinding(
                    reversalEntry,
                    reversalCommand,
                    reversalTransition,
                    businessId,
                    nodeId,
                    orderStableSyncId) ||
                !HasExactReversalTransitionBinding(
                    reversalEntry,
                    reversalPayload,
                    reversalTransition))
            {
                throw InvalidCurrentLocalOverlay();
            }

            // Take(2) is enough to tell none, exactly one, or more than one match apart without
            // scanning further. Two or more matches make the source ambiguous and are rejected
            // below.
            HybridEdgeAggregateOverlayEntryV2[] sourceEntries = exactEntries
                .Where(sourceEntry => string.Equals(
                    sourceEntry.OperationId,
                    reversalPayload.PaymentSourceOperationId,
                    StringComparison.Ordinal))
                .Take(2)
                .ToArray();
            // A reversal whose source payment is not among the exact entries gets no evidence, but
            // it is not an error.
            if (sourceEntries.Length == 0)
            {
                continue;
            }
            if (sourceEntries.Length != 1)
            {
                throw InvalidCurrentLocalOverlay();
            }
            HybridEdgeAggregateOverlayEntryV2 sourceEntry = sourceEntries[0];
            // The source must be a manual or cash payment creation and must sit strictly earlier
            // in local sequence. Its resulting version must not pass the reversal's starting
            // version. For example, a source at resulting version 4 fits a reversal with previous
            // version 4, while a source at version 5 does not.
            if (sourceEntry.CommandType is not ("payment.manual-created" or "payment.cash-created") ||
                sourceEntry.LocalSequence >= reversalEntry.LocalSequence ||
                sourceEntry.ResultingAggregateVersion > reversalEntry.PreviousAggregateVersion)
            {
                throw InvalidCurrentLocalOverlay();
            }

            HybridEdgeTypedPosCommandV2 sourceCommand = await _store
                .ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                    connection,
                    transaction,
                    sourceEntry,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!HybridEdgePosPaymentCommandParserV2.TryParseProtectedCommand(
                    sourceCommand,
                    out HybridEdgePosPaymentCommandDraftV2? sourcePayment) ||
                sourcePayment is null)
            {
                throw InvalidCurrentLocalOverlay();
            }
            HybridEdgePosPaymentAggregateTransitionV1 sourceTransition =
                ParseExactPaymentTransition(sourceEntry);
            // The same entry binding used for the reversal is applied to the source. The source is
            // then matched to its own draft, and finally to the original receipt named in the
            // reversal payload, which may need another store read.
            if (!HasExactPaymentTransitionEntryBinding(
                    sourceEntry,
                    sourceCommand,
                    sourceTransition,
                    businessId,
                    nodeId,
                    orderStableSyncId) ||
                !HasExactSourcePaymentTransitionBinding(
                    sourceEntry,
                    sourcePayment,
                    sourceTransition) ||
                !await HasExactPaymentSourceReceiptBindingAsync(
                    connection,
                    transaction,
                    sourceEntry,
                    reversalPayload,
                    cancellationToken)
                    .ConfigureAwait(false))
            {
                throw InvalidCurrentLocalOverlay();
            }

            // A source payment without item allocations has nothing to carry forward, so the
            // reversal is skipped rather than rejected. IsDefaultOrEmpty also covers a default,
            // uninitialised array.
            if (sourcePayment.PaidItems.IsDefaultOrEmpty)
            {
                continue;
            }

            // The allocations must agree with the order item state that the source transition
            // produced.
            if (!HasExactSourcePaidItemEvidence(
                    sourcePayment.PaidItems,
                    sourceTransition.ResultingItems))
            {
                throw InvalidCurrentLocalOverlay();
            }
            var itemEvidence = new HybridEdgePaymentReversalItemAllocationEvidenceV1(
                orderStableSyncId,
                reversalEntry.OperationId,
                sourceEntry.OperationId,
                sourcePayment.PaidItems);
            // TryAdd fails only when two readable reversal entries share an operation id, and that
            // case is treated as an invalid overlay.
            if (!evidence.TryAdd(reversalEntry.OperationId, itemEvidence))
            {
                throw InvalidCurrentLocalOverlay();
            }
        }

        return evidence.ToImmutable();
    }

    /// <summary>
    /// Only the listed parse-related exception types become an invalid overlay error; any other
    /// exception passes through unchanged. The finally block zeroes the canonical payload buffer
    /// whether the parse succeeds or throws.
    /// </summary>
    private static HybridEdgePosPaymentAggregateTransitionV1
        ParseExactPaymentTransition(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        byte[] transitionBytes = Array.Empty<byte>();
        try
        {
            transitionBytes = entry.GetCanonicalPayloadJsonUtf8();
            return HybridEdgePosPaymentAggregateTransitionV1.Parse(
                transitionBytes);
        }
        catch (Exception error) when (
            error is ArgumentException or InvalidDataException or
            InvalidOperationException or FormatException or
            System.Text.Json.JsonException or OverflowException)
        {
            throw InvalidCurrentLocalOverlay();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(transitionBytes);
        }
    }

    /// <summary>
    /// Three views of one step must agree: the stored entry, the protected command and the parsed
    /// transition. The versions must form a single increment. For example, an entry going from 3 to
    /// 4 needs a command expecting version 3 and a transition recording 3 to 4. The payload,
    /// command and result hashes go through FixedSha, so any value that is not 32 bytes of hex
    /// fails. The command must carry no branch id.
    /// </summary>
    private static bool HasExactPaymentTransitionEntryBinding(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        int businessId,
        string nodeId,
        string orderStableSyncId)
    {
        return entry.BusinessId == businessId &&
            string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal) &&
            string.Equals(entry.AggregateType, "order", StringComparison.Ordinal) &&
            string.Equals(entry.AggregateId, orderStableSyncId, StringComparison.Ordinal) &&
            string.Equals(
                entry.PayloadKind,
                "pos-order-payment-state-v1",
                StringComparison.Ordinal) &&
            entry.PreviousAggregateVersion > 0L &&
            entry.ResultingAggregateVersion == entry.PreviousAggregateVersion + 1L &&
            FixedSha(
                entry.PayloadSha256,
                transition.ComputeCanonicalSha256()) &&
            FixedSha(
                entry.CommandSha256,
                command.ComputeCanonicalSha256()) &&
            FixedSha(
                entry.ResultSha256,
                transition.KernelResultSha256) &&
            string.Equals(
                command.CommandType,
                entry.CommandType,
                StringComparison.Ordinal) &&
            command.BusinessId == businessId &&
            !command.BranchId.HasValue &&
            string.Equals(command.NodeId, nodeId, StringComparison.Ordinal) &&
            string.Equals(
                command.AggregateType,
                "order",
                StringComparison.Ordinal) &&
            string.Equals(
                command.AggregateId,
                orderStableSyncId,
                StringComparison.Ordinal) &&
            command.ExpectedAggregateVersion == entry.PreviousAggregateVersion &&
            string.Equals(
                command.OperationId,
                entry.OperationId,
                StringComparison.Ordinal) &&
            string.Equals(
                transition.OperationId,
                entry.OperationId,
                StringComparison.Ordinal) &&
            string.Equals(
                transition.AggregateId,
                orderStableSyncId,
                StringComparison.Ordinal) &&
            transition.PreviousAggregateVersion == entry.PreviousAggregateVersion &&
            transition.ResultingAggregateVersion == entry.ResultingAggregateVersion;
    }

    /// <summary>
    /// A reversal transition must have status "reversed", a reversal timestamp and no creation
    /// timestamp. Its SourceOperationId is the reversal's own operation id, while
    /// PaymentSourceStableIdentity must name the original payment from the payload. Payment type,
    /// currency and minor-unit amount must match the payload, and the transition must list no
    /// resulting items.
    /// </summary>
    private static bool HasExactReversalTransitionBinding(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentReversalPayloadV1 payload,
        HybridEdgePosPaymentAggregateTransitionV1 transition)
    {
        return transition.Payment.Status == "reversed" &&
            !transition.Payment.CreatedAtUtc.HasValue &&
            transition.Payment.ReversedAtUtc.HasValue &&
            string.Equals(
                transition.Payment.SourceOperationId,
                entry.OperationId,
                StringComparison.Ordinal) &&
            string.Equals(
                transition.Payment.PaymentSourceStableIdentity,
                payload.PaymentSourceOperationId,
                StringComparison.Ordinal) &&
            string.Equals(
                transition.Payment.PaymentTypeStableSyncId,
                payload.PaymentTypeStableSyncId,
                StringComparison.Ordinal) &&
            string.Equals(
                transition.CurrencyCode,
                payload.CurrencyCode,
                StringComparison.Ordinal) &&
            HasExactMinorAmount(
                payload.Amount,
                transition.Payment.AmountMinor) &&
            transition.ResultingItems.IsEmpty;
    }

    /// <summary>
    /// This mirrors the reversal check for a creation. The status must be "created", with a
    /// creation timestamp and no reversal timestamp. The transition's source id, its stable
    /// identity and the draft's payment id must all equal the source entry's operation id. The
    /// draft's expected order version must equal the transition's previous version. The transition
    /// must list at least one resulting item.
    /// </summary>
    private static bool HasExactSourcePaymentTransitionBinding(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentCommandDraftV2 sourcePayment,
        HybridEdgePosPaymentAggregateTransitionV1 transition)
    {
        return transition.Payment.Status == "created" &&
            transition.Payment.CreatedAtUtc.HasValue &&
            !transition.Payment.ReversedAtUtc.HasValue &&
            string.Equals(
                transition.Payment.SourceOperationId,
                entry.OperationId,
                StringComparison.Ordinal) &&
            string.Equals(
                transition.Payment.PaymentSourceStableIdentity,
                entry.OperationId,
                StringComparison.Ordinal) &&
            string.Equals(
                sourcePayment.PaymentStableSyncId,
                entry.OperationId,
                StringComparison.Ordinal) &&
            string.Equals(
                sourcePayment.OrderStableSyncId,
                transition.AggregateId,
                StringComparison.Ordinal) &&
            sourcePayment.ExpectedOrderVersion ==
                transition.PreviousAggregateVersion &&
            string.Equals(
                sourcePayment.PaymentTypeStableSyncId,
                transition.Payment.PaymentTypeStableSyncId,
                StringComparison.Ordinal) &&
            string.Equals(
                sourcePayment.CurrencyCode,
                transition.CurrencyCode,
                StringComparison.Ordinal) &&
            HasExactMinorAmount(
                sourcePayment.Amount,
                transition.Payment.AmountMinor) &&
            !transition.ResultingItems.IsDefaultOrEmpty;
    }

    /// <summary>
    /// The original payment's result hash must match the payload before either receipt comparison
    /// is tried. A matching local receipt id is enough on its own. Otherwise, only an acknowledged
    /// source entry can match, through the cloud receipt id in its terminal acknowledged command.
    /// </summary>
    private async Task<bool> HasExactPaymentSourceReceiptBindingAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeAggregateOverlayEntryV2 sourceEntry,
        HybridEdgePosPaymentReversalPayloadV1 reversalPayload,
        CancellationToken cancellationToken)
    {
        if (!FixedSha(sourceEntry.ResultSha256, reversalPayload.OriginalPaymentResultSha256))
        {
            return false;
        }
        if (string.Equals(
                sourceEntry.ReceiptId,
                reversalPayload.OriginalPaymentReceiptId,
                StringComparison.Ordinal))
        {
            return true;
        }
        if (!string.Equals(sourceEntry.TransportState, "acked", StringComparison.Ordinal))
        {
            return false;
        }

        HybridEdgeExactTerminalAckedProtectedCommandV1 sourceEvidence =
            await _store.ReadExactCurrentTerminalAckedProtectedCommandInTransactionAsync(
                    connection,
                    transaction,
                    sourceEntry,
                    cancellationToken)
                .ConfigureAwait(false);
        return string.Equals(
            sourceEvidence.Response.CloudReceiptId,
            reversalPayload.OriginalPaymentReceiptId,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Both arrays must hold from 1 to 128 elements before any per-item check runs.
    /// </summary>
    private static bool HasExactSourcePaidItemEvidence(
        ImmutableArray<PosPaymentItemAllocation> allocations,
        ImmutableArray<HybridEdgePosPaymentOrderItemStateV1> resultingItems)
    {
        if (allocations.IsDefaultOrEmpty ||
            allocations.Length > 128 ||
            resultingItems.IsDefaultOrEmpty ||
            resultingItems.Length > 128)
        {
            return false;
        }

        Dictionary<string, HybridEdgePosPaymentOrderItemStateV1> resultingItemById =
            resultingItems.ToDictionary(
                static item => item.OrderItemStableSyncId,
                StringComparer.Ordinal);
        if (resultingItemById.Count != resultingItems.Length)
        {
            return false;
        }

        foreach (PosPaymentItemAllocation allocation in allocations)
        {
            // Each allocation needs a positive expected version and quantity. Its item must exist
            // at exactly that version and must satisfy allocation ≤ QuantityPaid ≤ Quantity. For
            // example, an item with quantity 3 and paid 2 accepts an allocation of 2 but rejects
            // an allocation of 3.
            if (allocation.ExpectedItemVersion <= 0L ||
                allocation.Quantity <= 0m ||
                !resultingItemById.TryGetValue(
                    allocation.OrderItemStableSyncId,
                    out HybridEdgePosPaymentOrderItemStateV1? resultingItem) ||
                resultingItem.Version != allocation.ExpectedItemVersion ||
                resultingItem.Quantity < allocation.Quantity ||
                resultingItem.QuantityPaid < allocation.Quantity ||
                resultingItem.QuantityPaid > resultingItem.Quantity)
            {
                return false;
            }
        }

        // No two allocations may name the same item id, even if each one passes the per-item
        // checks alone.
        return allocations
                   .Select(static item => item.OrderItemStableSyncId)
                   .Distinct(StringComparer.Ordinal)
                   .Count() ==
               allocations.Length;
    }

    /// <summary>
    /// The scale factor is fixed at 100 whatever the currency. The amount must be a whole number of
    /// hundredths that equals the minor amount. For example, 12.34 scales to 1234.00, whose
    /// truncation is unchanged, so it matches 1234. An amount of 12.345 scales to 1234.5 and fails.
    /// Overflow in the multiplication or in ToInt64 returns false.
    /// </summary>
    private static bool HasExactMinorAmount(decimal amount, long minorAmount)
    {
        try
        {
            decimal scaled = amount * 100m;
            return decimal.Truncate(scaled) == scaled && decimal.ToInt64(scaled) == minorAmount;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Each string is decoded from hex, and non-hex text or an odd length returns false through the
    /// FormatException handler. Both sides must decode to exactly 32 bytes and are compared in
    /// constant time. The decoded buffers are zeroed on every path.
    /// </summary>
    private static bool FixedSha(string left, string right)
    {
        byte[]? leftBytes = null;
        byte[]? rightBytes = null;
        try
        {
            leftBytes = Convert.FromHexString(left);
            rightBytes = Convert.FromHexString(right);
            return leftBytes.Length == 32 &&
                rightBytes.Length == 32 &&
                CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        catch (FormatException)
        {
            return false;
        }
        finally
        {
            if (leftBytes is not null)
            {
                CryptographicOperations.ZeroMemory(leftBytes);
            }
            if (rightBytes is not null)
            {
                CryptographicOperations.ZeroMemory(rightBytes);
            }
        }
    }

    /// <summary>
    /// Entries from both lists must all belong to aggregateId, and their combined count may not
    /// exceed 4096. Operation ids, receipt ids and local sequences are tracked in sets shared by
    /// both lists, so a value repeated within one list or across the two lists raises an invalid
    /// overlay error.
    /// </summary>
    private static ImmutableArray<HybridEdgeLocalOperationalOrderReceiptInclusion>
        CreateReceiptInclusions(
            string aggregateId,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
            IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries)
    {
        if (string.IsNullOrWhiteSpace(aggregateId) ||
            aggregateEntries.Count + discountEntries.Count > 4096)
        {
            throw InvalidCurrentLocalOverlay();
        }
        var operationIds = new HashSet<string>(StringComparer.Ordinal);
        var receiptIds = new HashSet<string>(StringComparer.Ordinal);
        var sequences = new HashSet<long>();
        // The builder is sized up front to the combined count, which is exactly the number of
        // inclusions added when nothing throws.
        var inclusions = ImmutableArray.CreateBuilder<HybridEdgeLocalOperationalOrderReceiptInclusion>(
            aggregateEntries.Count + discountEntries.Count);
        foreach (HybridEdgeAggregateOverlayEntryV2 entry in aggregateEntries)
        {
            if (!string.Equals(entry.AggregateId, aggregateId, StringComparison.Ordinal) ||
                !operationIds.Add(entry.OperationId) ||
                !receiptIds.Add(entry.ReceiptId) ||
                !sequences.Add(entry.LocalSequence))
            {
                throw InvalidCurrentLocalOverlay();
            }
            inclusions.Add(new HybridEdgeLocalOperationalOrderReceiptInclusion(
                entry.OperationId,
                entry.ReceiptId,
                entry.LocalSequence,
                entry.ResultSha256,
                entry.AggregateId,
                entry.ResultingAggregateVersion));
        }
        // For discount entries, the operation id, result hash, order id and resulting version come
        // from the payload, while the receipt id and local sequence come from the stored entry.
        foreach (HybridEdgePosOrderDiscountStoredOverlayV2 entry in discountEntries)
        {
            HybridEdgePosOrderDiscountOverlayPayloadV2 payload = entry.Payload;
            if (!string.Equals(payload.OrderStableSyncId, aggregateId, StringComparison.Ordinal) ||
                !operationIds.Add(payload.OperationId) ||
                !receiptIds.Add(entry.ReceiptId) ||
                !sequences.Add(entry.LocalSequence))
            {
                throw InvalidCurrentLocalOverlay();
            }
            inclusions.Add(new HybridEdgeLocalOperationalOrderReceiptInclusion(
                payload.OperationId,
                entry.ReceiptId,
                entry.LocalSequence,
                payload.ResultSha256,
                payload.OrderStableSyncId,
                payload.ResultingOrderVersion));
        }
        // Inclusions are ordered by local sequence, with an ordinal operation id comparison for
        // equal sequences, regardless of which list each came from.
        inclusions.Sort(static (left, right) =>
        {
            int bySequence = left.LocalSequence.CompareTo(right.LocalSequence);
            return bySequence == 0
                ? string.CompareOrdinal(left.OperationId, right.OperationId)
                : bySequence;
        });
        return inclusions.ToImmutable();
    }

    /// <summary>
    /// Only acknowledged entries at or below the signed version are kept from either list before
    /// provenance is built. For example, with signedVersion 5, acknowledged entries at versions 4
    /// and 5 stay, while an acknowledged entry at 6 or an unacknowledged entry at 3 is dropped.
    /// </summary>
    private static HybridEdgeRetainedLocalOrderProvenanceV1
        CreateRetainedAcknowledgedPrefixProvenance(
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
            IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries,
            long signedVersion)
    {
        return CreateCurrentTailProvenance(
            aggregateEntries
                .Where(entry => entry.TransportState == "acked" &&
                    entry.ResultingAggregateVersion <= signedVersion)
                .ToArray(),
            discountEntries
                .Where(entry => entry.TransportState == "acked" &&
                    entry.Payload.ResultingOrderVersion <= signedVersion)
                .ToArray());
    }
}

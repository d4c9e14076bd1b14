/*
 * Reclassifies historically imported refunds, rebuilds gift-card payment receipts from the order's
 * overlay entries, and stores a paging cursor for local-current order history. The two refund
 * binders are pure functions over immutable arrays: each input refund comes back either unchanged
 * or copied with a new kind. The receipt reader runs inside a caller's connection and transaction
 * and returns a row only when the overlay entry, its command and its decoded transition all agree
 * with the payment fact. The cursor methods share one row in local_node_metadata under
 * HistoryCursorMetadataKey; reads take no lock, while commits run under the writer queue as a
 * compare-and-set in one transaction.
 */
using System.Collections.Immutable;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Transitions;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore
    : ILocalCurrentOrderStore, ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Returns an array with the same count and order as refunds, where a refund that passes every
    /// guard becomes a Payment refund with exactly one allocation to its matched payment; any
    /// failed guard keeps the original refund.
    /// </summary>
    internal static ImmutableArray<LocalCurrentOrderRefundLedgerFact> BindHistoricalPaymentRefundKeys(
        int businessId,
        ImmutableArray<LocalCurrentOrderRefundLedgerFact> refunds,
        ImmutableArray<LocalCurrentOrderPaymentLedgerFact> payments)
    {
        // With no refunds or no payments nothing can bind, so the input comes back as is (a
        // default refunds array stays default).
        if (refunds.IsDefaultOrEmpty || payments.IsDefaultOrEmpty)
        {
            return refunds;
        }

        return [.. refunds.Select(refund =>
        {
            // Only completed, positive, historical refunds from this source qualify, with no item
            // returns or allocations yet, both historical identities present, and an idempotency
            // key that the kernel reports as money-only for this business.
            if (refund.RefundKind != LocalCurrentOrderRefundKind.Historical
                || refund.SourceKind != "historical-api-domain-v1"
                || refund.Status != "Completed"
                || refund.Amount <= 0
                || !refund.ItemReturns.IsDefaultOrEmpty
                || !refund.PaymentAllocations.IsDefaultOrEmpty
                || refund.HistoricalIdentity is not { } refundHistoricalId
                || refund.PaymentHistoricalIdentity is not { } paymentHistoricalId
                || refund.IdempotencyKey is not { } idempotencyKey
                || !PosPaymentCreateKernel.IsMoneyOnlyRefundKey(idempotencyKey, businessId))
            {
                return refund;
            }

            // Take(2) is enough to tell no match, one match and several matches apart; zero or
            // several matches leave the refund unbound.
            var matches = payments.Where(payment =>
                payment.HistoricalIdentity == paymentHistoricalId).Take(2).ToArray();
            // The matched payment must share the currency and have a captured amount at least the
            // refund amount: captured 20.00 admits a refund of 20.00 but not 20.01, and a null
            // Captured leaves the refund as is.
            if (matches.Length != 1
                || matches[0].CurrencyCode != refund.CurrencyCode
                || matches[0].Captured is not { } captured
                || refund.Amount > captured)
            {
                return refund;
            }

            var payment = matches[0];
            // The allocation identity is derived from the refund's historical identity and the
            // payment's stable sync id, so binding the same inputs again yields the same
            // allocation id; ItemReturns is set to Empty rather than left default.
            return refund with
            {
                RefundKind = LocalCurrentOrderRefundKind.Payment,
                PaymentAllocations =
                [
                    new LocalCurrentOrderRefundPaymentAllocationFact(
                        StableSubIdentity(
                            "refund-payment",
                            refundHistoricalId,
                            payment.PaymentStableSyncId),
                        refund.RefundStableSyncId,
                        payment.PaymentStableSyncId,
                        refund.Amount,
                        refund.OccurredAtUtc,
                        refund.SourceKind,
                        SourceOperationId: null,
                        HistoricalIdentity: refundHistoricalId,
                        ResultSha256: null)
                ],
                ItemReturns = ImmutableArray<LocalCurrentOrderItemReturnFact>.Empty
            };
        })];
    }

    /// <summary>
    /// Relabels a historical refund as a Reversal when its identity equals its stable sync id and
    /// reads "reversal:{businessId}:{id}" with id a positive int; every other refund passes through
    /// unchanged.
    /// </summary>
    internal static ImmutableArray<LocalCurrentOrderRefundLedgerFact> BindHistoricalReversalKinds(
        LocalCurrentOrderKey key,
        ImmutableArray<LocalCurrentOrderRefundLedgerFact> refunds)
    {
        // For business 7 the prefix is "reversal:7:"; "reversal:7:42" qualifies, while
        // "reversal:7:+5" fails because NumberStyles.None rejects signs and whitespace, and
        // "reversal:7:0" fails the positive check.
        var prefix = $"reversal:{key.BusinessId.ToString(CultureInfo.InvariantCulture)}:";
        return [.. refunds.Select(refund =>
            refund.RefundKind == LocalCurrentOrderRefundKind.Historical
            && refund.SourceKind == "historical-api-domain-v1"
            && refund.SourceOperationId is null
            && refund.Status == "Completed"
            && refund.Amount > 0
            && refund.ItemReturns.IsDefaultOrEmpty
            && refund.HistoricalIdentity == refund.RefundStableSyncId
            && refund.HistoricalIdentity is { } identity
            && identity.StartsWith(prefix, StringComparison.Ordinal)
            && int.TryParse(
                identity.AsSpan(prefix.Length),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var apiOrderId)
            && apiOrderId > 0
                ? refund with { RefundKind = LocalCurrentOrderRefundKind.Reversal }
                : refund)];
    }

    /// <summary>
    /// Reads the admitted gift-card receipt as written by canonical pos-order-payment-state-v1.
    /// Returns null when the receipt does not exactly match the captured payment.
    /// </summary>
    internal static async Task<LocalCurrentPaymentHistoryRow?> ReadGiftCardReceiptAsync(
        HybridEdgeAggregateOverlayStoreV2 overlays,
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderReadResult facts,
        LocalCurrentOrderPaymentLedgerFact payment,
        CancellationToken cancellationToken)
    {
        // Only a captured, positive payment recorded from a local operation on an order with a
        // current state can have a receipt; anything else returns null before touching the
        // database.
        var current = facts.Current;
        if (current is null
            || payment.SourceOperationId is null
            || payment.SourceKind != "local-operation"
            || payment.Lifecycle != LocalCurrentOrderPaymentLifecycle.Captured
            || payment.Captured is not > 0)
        {
            return null;
        }

        // The operation is first looked up among the order's active overlay chain; SingleOrDefault
        // throws if two entries share the operation id.
        var orderOverlays = await overlays.ReadActiveChainAsync(
            connection,
            transaction,
            facts.Key.BusinessId,
            facts.Key.NodeId,
            "order",
            facts.Key.OrderStableSyncId,
            cancellationToken).ConfigureAwait(false);
        var entry = orderOverlays.SingleOrDefault(value =>
            value.OperationId == payment.SourceOperationId);

        HybridEdgeTypedPosCommandV2? command;
        // When the operation is not in the active chain, the canonicalized payment source is read
        // instead; it may yield no entry or no command, which the next check turns into null.
        if (entry is null)
        {
            var historical = await overlays.ReadExactCanonicalizedPaymentSourceInTransactionAsync(
                connection,
                transaction,
                facts.Key.BusinessId,
                facts.Key.NodeId,
                facts.Key.OrderStableSyncId,
                payment.SourceOperationId,
                cancellationToken).ConfigureAwait(false);
            entry = historical?.Entry;
            command = historical?.Command;
        }
        else
        {
            command = await overlays.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                connection,
                transaction,
                entry,
                cancellationToken).ConfigureAwait(false);
        }

        // Every link is cross-checked: result hash, a version no newer than the current order
        // revision, command type and payload kind, operation and idempotency ids, a recomputed
        // command hash, and a parsed command that carries an exact gift-card snapshot, no cash
        // claim or customer mutation, and an amount equal to both the payment amount and the
        // captured amount.
        if (entry is null
            || command is null
            || entry.ResultSha256 != payment.ResultSha256
            || entry.ResultingAggregateVersion > current.Revision
            || entry.CommandType != "payment.manual-created"
            || entry.PayloadKind != "pos-order-payment-state-v1"
            || command.OperationId != payment.SourceOperationId
            || command.IdempotencyKey != payment.IdempotencyKey
            || command.ComputeCanonicalSha256() != entry.CommandSha256
            || !HybridEdgePosPaymentCommandParserV2.TryParseProtectedCommand(
                command,
                out var parsedCommand)
            || parsedCommand?.ValueLedgerClaim is not
            {
                HasExactGiftCardSnapshot: true
            }
            || parsedCommand.CashClaim is not null
            || parsedCommand.CustomerFinancialMutation is not null
            || parsedCommand.OrderStableSyncId != facts.Key.OrderStableSyncId
            || parsedCommand.PaymentTypeStableSyncId != payment.PaymentTypeStableSyncId
            || parsedCommand.Amount != payment.Amount
            || parsedCommand.Amount != payment.Captured
            || parsedCommand.CurrencyCode != payment.CurrencyCode)
        {
            return null;
        }

        // The payload bytes are wiped in the finally block on every exit, including a parse
        // exception, which is not caught here and propagates to the caller.
        var ciphertext = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            var transition = HybridEdgePosPaymentAggregateTransitionV1.Parse(ciphertext);
            // The transition must be one version step matching the entry, and minor units are
            // divided by 100 before comparison: AmountMinor 1250 must equal a Captured of 12.50.
            if (transition.OperationId != command.OperationId
                || transition.AggregateId != current.OrderStableSyncId
                || transition.PreviousAggregateVersion != entry.PreviousAggregateVersion
                || transition.ResultingAggregateVersion != entry.ResultingAggregateVersion
                || transition.ResultingAggregateVersion != transition.PreviousAggregateVersion + 1
                || transition.KernelResultSha256 != entry.ResultSha256
                || transition.CurrencyCode != current.CurrencyCode
                || transition.Payment.SourceOperationId != payment.SourceOperationId
                || transition.Payment.PaymentSourceStableIdentity != payment.PaymentStableSyncId
                || transition.Payment.PaymentTypeStableSyncId != payment.PaymentTypeStableSyncId
                || (decimal)transition.Payment.AmountMinor / 100m != payment.Captured
                || transition.Payment.CreatedAtUtc != payment.OccurredAtUtc
                || transition.CashMovement is not null
                || transition.CustomerFinancialMutation is not null
                || transition.OrderChangeAmountMinor != 0
                || transition.ResultingItems.IsDefaultOrEmpty)
            {
                return null;
            }

            // Order paid, due and final totals are converted from minor units the same way;
            // captured and tendered come from the payment fact rather than from the transition.
            var evidence = new HybridEdgeLocalCurrentPaymentResultEvidenceV1(
                transition.OrderStatus,
                transition.ResultingAggregateVersion,
                (decimal)transition.OrderPaidAmountMinor / 100m,
                (decimal)transition.OrderDueAmountMinor / 100m,
                0m,
                [.. transition.ResultingItems.Select(item =>
                    new HybridEdgeLocalCurrentPaymentResultingItemV1(
                        item.OrderItemStableSyncId,
                        item.Version,
                        item.QuantityPaid,
                        item.Status))],
                payment.Captured,
                payment.Tendered,
                (decimal)transition.OrderFinalAmountMinor / 100m,
                null);
            // The row carries the entry's receipt, sequence, hashes and transport state, and fixes
            // the method to GiftCard with no cash-drawer effect.
            return new LocalCurrentPaymentHistoryRow(
                payment,
                entry.ReceiptId,
                entry.LocalSequence,
                entry.CommandType,
                entry.CommandSha256,
                entry.PayloadSha256,
                entry.ResultSha256,
                entry.TransportState,
                entry.ResultingAggregateVersion,
                PaymentMethod: "GiftCard",
                AffectsCashDrawer: false,
                CanonicalPaymentId: null,
                OriginalResult: evidence,
                CashShiftStableSyncId: null,
                CurrentState: null);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ciphertext);
        }
    }

    /// <summary>
    /// Returns an at-start state when no cursor row exists or the stored row belongs to a different
    /// business, node or device; a malformed row throws InvalidDataException.
    /// </summary>
    public async Task<LocalCurrentOrderHistoryCursorState> ReadHistoryCursorAsync(
        int businessId,
        string nodeId,
        string localDeviceId,
        CancellationToken cancellationToken = default)
    {
        // Bad arguments throw ArgumentException before any connection is opened.
        var scope = ValidateHistoryCursorScope(businessId, nodeId, localDeviceId);
        await using var connection = await _database
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // This read runs without a transaction or the writer queue, so the returned state may
        // already be stale when committed; CommitHistoryCursorAsync detects that.
        command.CommandText =
            """
            SELECT value
            FROM local_node_metadata
            WHERE key = $key
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$key", HistoryCursorMetadataKey);
        // A missing row, or a value that is not a string, counts as no cursor yet.
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)
            is not string encoded)
        {
            return LocalCurrentOrderHistoryCursorState.AtStart(
                scope.BusinessId,
                scope.NodeId,
                scope.LocalDeviceId);
        }

        HistoryCursorMetadata? metadata;
        try
        {
            metadata = JsonSerializer.Deserialize<HistoryCursorMetadata>(
                encoded,
                HistoryCursorJsonOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "The durable local-current history cursor is invalid.", exception);
        }

        if (metadata is null)
        {
            throw new InvalidDataException("The durable local-current history cursor is empty.");
        }

        // Stored scope fields that fail validation surface as ArgumentException from the scope
        // check, while bad cursor or watermark lengths surface as InvalidDataException.
        ValidateHistoryCursorMetadata(metadata);
        // One key is shared by every scope, so a row written for another scope is treated as
        // absent rather than as an error.
        if (metadata.BusinessId != scope.BusinessId
            || !string.Equals(metadata.NodeId, scope.NodeId, StringComparison.Ordinal)
            || !string.Equals(metadata.LocalDeviceId, scope.LocalDeviceId, StringComparison.Ordinal))
        {
            return LocalCurrentOrderHistoryCursorState.AtStart(
                scope.BusinessId,
                scope.NodeId,
                scope.LocalDeviceId);
        }

        // IsPersisted true makes a later commit require the stored row to still hold this cursor
        // and watermark.
        return new LocalCurrentOrderHistoryCursorState(
            scope.BusinessId,
            scope.NodeId,
            scope.LocalDeviceId,
            metadata.Cursor,
            metadata.CoverageWatermark,
            IsPersisted: true);
    }

    /// <summary>
    /// Compare-and-set of the stored cursor: succeeds when the row already holds the target, or
    /// still matches what expected describes; otherwise throws IOException and rolls back.
    /// </summary>
    public async Task CommitHistoryCursorAsync(
        LocalCurrentOrderHistoryCursorState expected,
        string? nextCursor,
        string coverageWatermark,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(expected);
        var scope = ValidateHistoryCursorScope(
            expected.BusinessId,
            expected.NodeId,
            expected.LocalDeviceId);
        // Here the watermark is required, while the cursor may be null; both are length-bounded.
        if (!IsOptionalBounded(nextCursor, MaximumHistoryCursorLength)
            || !IsBounded(coverageWatermark, MaximumHistoryWatermarkLength))
        {
            throw new InvalidDataException(
                "The local-current history cursor update is invalid.");
        }

        // A null nextCursor keeps the expected cursor, so only the watermark advances: cursor "p3"
        // with next null stores "p3" with the new watermark.
        var durableCursor = nextCursor ?? expected.Cursor;
        // The writer queue is taken before the connection opens and held to the end of the method,
        // so commits do not interleave with other background writers.
        using var _ = await _database.WriterQueue.AcquireBackgroundAsync(
            cancellationToken).ConfigureAwait(false);
        await using var connection = await _database
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        try
        {
            var current = await ReadHistoryCursorMetadataAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            var currentMatches = current is not null
                && current.BusinessId == scope.BusinessId
                && string.Equals(current.NodeId, scope.NodeId, StringComparison.Ordinal)
                && string.Equals(current.LocalDeviceId, scope.LocalDeviceId, StringComparison.Ordinal);
            // Committing a target that is already stored is a no-op success, which makes retrying
            // the same page harmless.
            if (currentMatches
                && string.Equals(current.Cursor, durableCursor, StringComparison.Ordinal)
                && string.Equals(
                    current.CoverageWatermark,
                    coverageWatermark,
                    StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // A state that was read from storage demands that the stored row is unchanged in
            // scope, cursor and watermark; otherwise another writer moved it after the read.
            if (expected.IsPersisted)
            {
                if (!currentMatches
                    || current is null
                    || !string.Equals(current.Cursor, expected.Cursor, StringComparison.Ordinal)
                    || !string.Equals(
                        current.CoverageWatermark,
                        expected.CoverageWatermark,
                        StringComparison.Ordinal))
                {
                    throw new IOException(
                        "The local-current history cursor changed before its page was applied.");
                }
            }
            else if (current is not null
                     && current.BusinessId == scope.BusinessId
                     && string.Equals(current.NodeId, scope.NodeId, StringComparison.Ordinal)
                     && string.Equals(current.LocalDeviceId, scope.LocalDeviceId, StringComparison.Ordinal))
            {
                throw new IOException(
                    "The local-current history cursor was committed concurrently.");
            }

            // The replacement is validated before writing, so an oversized cursor never reaches
            // storage.
            var replacement = new HistoryCursorMetadata(
                scope.BusinessId,
                scope.NodeId,
                scope.LocalDeviceId,
                durableCursor,
                coverageWatermark);
            ValidateHistoryCursorMetadata(replacement);
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The upsert keeps one row per key; SQLite reports one affected row for either the
            // insert or the update path.
            command.CommandText =
                """
                INSERT INTO local_node_metadata (key, value, updated_at_utc)
                VALUES ($key, $value, $updatedAtUtc)
                ON CONFLICT(key) DO UPDATE SET
                    value = excluded.value,
                    updated_at_utc = excluded.updated_at_utc;
                """;
            command.Parameters.AddWithValue("$key", HistoryCursorMetadataKey);
            command.Parameters.AddWithValue(
                "$value",
                JsonSerializer.Serialize(replacement, HistoryCursorJsonOptions));
            // The timestamp uses the round-trip "O" format.
            command.Parameters.AddWithValue(
                "$updatedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            var affected = await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
            if (affected != 1)
            {
                throw new IOException(
                    "The local-current history cursor was not persisted exactly once.");
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Rollback ignores the caller's token so that cancellation cannot stop it, and the
            // original exception is rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Transaction-bound read used by the commit: returns null when no row exists and, unlike
    /// ReadHistoryCursorAsync, does not filter by scope, leaving the comparison to the caller.
    /// </summary>
    private static async Task<HistoryCursorMetadata?> ReadHistoryCursorMetadataAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT value
            FROM local_node_metadata
            WHERE key = $key
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$key", HistoryCursorMetadataKey);
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)
            is not string encoded)
        {
            return null;
        }

        try
        {
            var metadata = JsonSerializer.Deserialize<HistoryCursorMetadata>(
                encoded,
                HistoryCursorJsonOptions);
            // This InvalidDataException is not a JsonException, so it leaves the try block without
            // being wrapped by the catch below.
            if (metadata is null)
            {
                throw new InvalidDataException(
                    "The durable local-current history cursor is empty.");
            }

            ValidateHistoryCursorMetadata(metadata);
            return metadata;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "The durable local-current history cursor is invalid.", exception);
        }
    }

    /// <summary>
    /// Rejects a non-positive business, a node id that fails the bound check, and a device id that
    /// is not already in normalized form; a value that would normalize to a different string throws
    /// rather than being normalized.
    /// </summary>
    private static HistoryCursorScope ValidateHistoryCursorScope(
        int businessId,
        string nodeId,
        string localDeviceId)
    {
        if (businessId <= 0
            || !IsBounded(nodeId, MaximumHistoryCursorLength)
            || !HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(
                localDeviceId,
                out var normalizedLocalDeviceId)
            || !string.Equals(
                normalizedLocalDeviceId,
                localDeviceId,
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The local-current history cursor scope is invalid.");
        }

        return new HistoryCursorScope(businessId, nodeId, normalizedLocalDeviceId);
    }

    /// <summary>
    /// Reused for both stored and outgoing metadata: first the scope rule, then the cursor and
    /// watermark length bounds, with both treated as optional here.
    /// </summary>
    private static void ValidateHistoryCursorMetadata(HistoryCursorMetadata metadata)
    {
        ValidateHistoryCursorScope(
            metadata.BusinessId,
            metadata.NodeId,
            metadata.LocalDeviceId);
        if (!IsOptionalBounded(metadata.Cursor, MaximumHistoryCursorLength)
            || !IsOptionalBounded(metadata.CoverageWatermark, MaximumHistoryWatermarkLength))
        {
            throw new InvalidDataException(
                "The durable local-current history cursor fields are invalid.");
        }
    }
}

/*
 * Builds the payment history for one business and node from the local order store, inside a single
 * deferred SQLite transaction so every read sees the same database state. A SQL query picks
 * candidate orders from the payment ledger. Each order's stored facts are then loaded, and its
 * local-operation payments become receipt rows enriched with the payment type name, a canonical
 * payment index and the captured, returned and remaining amounts. Orders that lack usable facts or
 * rows are skipped, and the result lists orders in ordinal id order.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore,
    ILocalCurrentOrderHistoryCursorStore,
    ILocalCurrentOrderHistoryRepairStore
{
    public async Task<IReadOnlyList<LocalCurrentPaymentHistoryOrder>> ReadOperationalPaymentHistoryAsync(
        int businessId,
        string nodeId,
        IReadOnlyList<string> scopedOrderIds,
        CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, long>? signedBaseVersions = null)
    {
        ArgumentNullException.ThrowIfNull(scopedOrderIds);
        // Duplicate ids are rejected: ["a","a"] gives a distinct count of 1 against a list count
        // of 2.
        if (scopedOrderIds.Distinct(StringComparer.Ordinal).Count() != scopedOrderIds.Count)
        {
            throw new ArgumentException("The payment history order scope is invalid.");
        }

        // A key is built for every id before any database work and then discarded, so any
        // exception CreateKey raises comes before a connection is opened.
        foreach (var id in scopedOrderIds)
        {
            CreateKey(businessId, nodeId, id);
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Being deferred, the transaction takes its read lock at the first query, and every later
        // read in this method shares that snapshot.
        await using var transaction = connection.BeginTransaction(deferred: true);
        await using (var verificationCommand = connection.CreateCommand())
        {
            verificationCommand.Transaction = transaction;
            verificationCommand.CommandText = """
SELECT COUNT(*) FROM sqlite_schema
WHERE type = 'table' AND name IN ($journalTable, $identityTable);
""";
            AddParameter(verificationCommand, "$journalTable", "hybrid_edge_command_v2_journal");
            AddParameter(verificationCommand, "$identityTable", "hybrid_edge_command_v2_operational_identities");
            // Both hybrid command tables must exist. If either is missing, the method returns an
            // empty list and the transaction ends without a commit.
            if (Convert.ToInt32(
                    await verificationCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                    CultureInfo.InvariantCulture) != 2)
            {
                return [];
            }
        }

        var matchingIds = new HashSet<string>(StringComparer.Ordinal);
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // An order qualifies when it has a local-operation payment and a current row, and
            // either it is in the scope or the payment is no older than $since. When
            // signedBaseVersions has an entry for the order, its current revision must also be
            // strictly greater than that entry.
            command.CommandText = """
WITH read_base AS MATERIALIZED (
    SELECT key AS id, value AS revision FROM json_each($signedBaseVersions)
)
SELECT DISTINCT payment.order_stable_sync_id
FROM hybrid_edge_local_current_order_payment_ledger AS payment
INNER JOIN hybrid_edge_local_current_orders AS current_order
  ON current_order.business_id = payment.business_id
 AND current_order.node_id = payment.node_id
 AND current_order.order_stable_sync_id = payment.order_stable_sync_id
LEFT JOIN read_base ON read_base.id = payment.order_stable_sync_id
WHERE payment.business_id = $businessId AND payment.node_id = $nodeId
  AND (payment.order_stable_sync_id IN (SELECT value FROM json_each($scopedOrderIds))
       OR payment.occurred_at_utc >= $since)
  AND payment.source_kind = $sourceKind
  AND (read_base.revision IS NULL OR current_order.revision > read_base.revision);
""";
            AddParameter(command, "$businessId", businessId);
            AddParameter(command, "$nodeId", nodeId);
            AddParameter(command, "$scopedOrderIds", JsonSerializer.Serialize(scopedOrderIds));
            AddParameter(command, "$signedBaseVersions", JsonSerializer.Serialize(signedBaseVersions));
            AddParameter(command, "$sourceKind", "local-operation");
            // The cutoff is 30 days before the current UTC time, written as round-trip "O" text.
            AddParameter(
                command,
                "$since",
                DateTimeOffset.UtcNow.AddDays(
                        -30)
                    .ToString("O", CultureInfo.InvariantCulture));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                matchingIds.Add(reader.GetString(0));
            }
        }

        var paymentPolicies = new Dictionary<
            string,
            LocalCurrentOrderPaymentPolicyReadResult>(StringComparer.Ordinal);
        var orders = new List<LocalCurrentPaymentHistoryOrder>();
        // Orders are handled in ordinal id order, which fixes the order of the returned list.
        foreach (var orderId in matchingIds.OrderBy(value => value, StringComparer.Ordinal))
        {
            var key = CreateKey(businessId, nodeId, orderId);
            var read = await ReadPaymentHistoryFactsAsync(
                    connection,
                    transaction,
                    key,
                    cancellationToken)
                .ConfigureAwait(false);
            // Orders whose facts are unavailable, pending migration, missing a current row or
            // whose payment ledger state is not Known are skipped rather than reported.
            if (!read.IsAvailable || read.MigrationPending)
            {
                continue;
            }

            if (read.Current is null || read.PaymentLedgerState != LocalCurrentOrderFactState.Known)
            {
                continue;
            }

            // Only local-operation payments whose source id passes IsPredecessorGuid are kept,
            // keyed by that id. ToDictionary throws if two of them share an id.
            var exactPayments = read.PaymentLedger
                .Where(payment =>
                    payment.SourceKind == "local-operation" &&
                    IsPredecessorGuid(payment.SourceOperationId))
                .ToDictionary(
                    payment => payment.SourceOperationId,
                    StringComparer.Ordinal);
            if (exactPayments.Count == 0)
            {
                continue;
            }

            var aliases = read.VerifiedPaymentAliases;
            // A default array, or two aliases with the same historical id, fails the whole read
            // instead of skipping the order.
            if (aliases.IsDefault || aliases
                    .Select(alias => alias.HistoricalOperationId)
                    .Distinct(StringComparer.Ordinal)
                    .Count() != aliases.Length)
            {
                throw InvalidCurrentRow("The local payment history aliases conflict.");
            }

            // The canonical index is the integer after the last ':' of the historical id, so "x:3"
            // maps to 3. Without a ':', LastIndexOf gives -1 and the whole string is parsed.
            var aliasIndex = aliases.ToDictionary(
                alias => alias.SourceOperationId,
                alias => int.Parse(
                    alias.HistoricalOperationId.AsSpan(alias.HistoricalOperationId.LastIndexOf(':') + 1),
                    CultureInfo.InvariantCulture),
                StringComparer.Ordinal);
            var rows = ImmutableArray.CreateBuilder<LocalCurrentPaymentHistoryRow>();
            foreach (var payment in exactPayments.Values)
            {
                var row = await ReadPaymentHistoryReceiptAsync(
                        connection,
                        transaction,
                        key,
                        read.Current,
                        payment,
                        cancellationToken)
                    .ConfigureAwait(false);
                // When no receipt row exists and aggregate overlays are configured, a gift card
                // receipt is tried as a fallback.
                if (row is null && _aggregateOverlays is not null)
                {
                    row = await ReadGiftCardReceiptAsync(
                            _aggregateOverlays,
                            connection,
                            transaction,
                            read,
                            payment,
                            cancellationToken)
                        .ConfigureAwait(false);
                }

                // A payment with no receipt of either kind, or with no payment type id, adds no
                // row.
                if (row is null || payment.PaymentTypeStableSyncId is not { } paymentTypeId)
                {
                    continue;
                }

                // Policy reads are cached per payment type id for the whole call, so orders that
                // share a type do one lookup.
                if (!paymentPolicies.TryGetValue(paymentTypeId, out var policyRead))
                {
                    policyRead = await ReadPaymentPolicyCoreAsync(
                            connection,
                            transaction,
                            businessId,
                            nodeId,
                            paymentTypeId,
                            null,
                            cancellationToken)
                        .ConfigureAwait(false);
                    paymentPolicies.Add(paymentTypeId, policyRead);
                }

                // The type name is used only when the policy read is available, the name is not
                // blank and its length is at most MaximumHistorySetAsideRows. Otherwise the fixed
                // fallback label is used.
                var policy = policyRead.IsAvailable ? policyRead.Current?.PaymentTypePolicy.PaymentTypeName : null;
                var returns = ResolveExactPaymentReturns(read, payment);
                // State is set only when both a captured amount and returns data exist. For
                // example, captured 100 with 30 returned over 2 returns and not reversed gives
                // remaining 70 and count 3. When reversed, the remaining amount is 0.
                rows.Add(row with
                {
                    PaymentMethod = !string.IsNullOrWhiteSpace(policy) && policy.Length <= MaximumHistorySetAsideRows ? policy : "Ödeme",
                    CanonicalPaymentId = aliasIndex.TryGetValue(payment.SourceOperationId, out var paymentIndex) ? paymentIndex : null,
                    CurrentState = payment.Captured is { } captured && returns is not null
                        ? new LocalCurrentPaymentHistoryState(
                            captured,
                            returns.Amount,
                            returns.Reversed ? 0m : captured - returns.Amount,
                            returns.Reversed,
                            1 + returns.Count)
                        : null
                });
            }

            if (rows.Count == 0)
            {
                continue;
            }

            // The flag is true only when the refund ledger is Known and empty, with no refund
            // allocations, no item return facts and no returned item quantity. Every ledger
            // payment must also be captured above zero, with captured amounts summing exactly to
            // AmountPaid.
            var fullyRefunded = read.RefundLedgerState == LocalCurrentOrderFactState.Known &&
                                 read.RefundLedger.IsEmpty &&
                                 read.RefundPaymentAllocations.IsEmpty &&
                                 read.ItemReturnFacts.IsEmpty &&
                                 read.Current.Items.All(item => item.ReturnedQuantity == 0) &&
                                 read.PaymentLedger.All(payment =>
                                     payment.Captured is { } captured && captured > 0) &&
                                 read.PaymentLedger.Sum(payment => payment.Captured!.Value) ==
                                 read.Current.AmountPaid;
            var identity = await ReadDisplayIdentityAsync(
                    connection,
                    transaction,
                    key,
                    cancellationToken)
                .ConfigureAwait(false);
            // The display identity's order number is preferred. Otherwise the number is read from
            // the local order number service within the same transaction.
            var displayNumber = identity?.OrderNumber ??
                                await HybridEdgeLocalOrderNumberService.ReadNumberAsync(
                                        connection,
                                        transaction,
                                        key,
                                        cancellationToken)
                                    .ConfigureAwait(false);
            orders.Add(new LocalCurrentPaymentHistoryOrder(
                key,
                read.Current,
                rows.OrderBy(row => row.LocalSequence).ToImmutableArray(),
                fullyRefunded,
                identity?.CanonicalOrderId,
                displayNumber));
        }

        // The commit happens only after every order is read, which ends the read snapshot. An
        // exception earlier disposes the transaction without committing.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return orders;
    }
}

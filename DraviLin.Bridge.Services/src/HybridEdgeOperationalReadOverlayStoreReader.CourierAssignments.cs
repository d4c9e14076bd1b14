/*
 * Builds edge-local overlay views of delivery orders from a SQLite store. Each public read opens
 * its own connection and a deferred transaction, and fetches order command chains and protected
 * commands through `_store`. It then filters those entries in memory by command type and by
 * aggregate version, using the version of the snapshot it is paired with. The courier read
 * combines the latest delivery lifecycle entry with contact data from the order-creation command
 * and from the latest customer binding. The other members answer acknowledgement, account-transfer
 * and latest-delivery-state queries, or check that a receipt transition chain has no gaps.
 */
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    /// <summary>
    /// Produces at most one assignment per delivery order, and only when a delivery.lifecycle entry
    /// exists at or below that order's snapshot version. Every chain, journal and command read for
    /// all orders runs inside one deferred transaction, so they share a single consistent view, and
    /// the transaction is committed once after the loop.
    /// </summary>
    public async Task<IReadOnlyList<HybridEdgeLocalCourierAssignmentV1>> ReadLocalCourierAssignmentsAsync(
        int businessId, string nodeId, IReadOnlyList<PosOpenOrderSnapshot> orders,
        DateTimeOffset floorCapturedAtUtc, CancellationToken cancellationToken)
    {
        // With no database or no orders the method returns an empty list without opening a
        // connection.
        if (_database is null || orders.Count == 0) return [];
        // More than 1024 orders is treated as an invalid overlay and throws rather than being
        // truncated.
        if (orders.Count > 1024) throw InvalidCurrentLocalOverlay();
        // Contacts are read once, outside the transaction, and reused for every order. Without a
        // contact reader the list is empty, so each lookup falls through to
        // ReadCustomerContactAsync.
        var contacts = _customerContacts is null ? [] :
            await _customerContacts.ReadAsync(businessId, cancellationToken).ConfigureAwait(false);
        // One dictionary is passed to every ReadCustomerContactAsync call in this loop, both for
        // creation and for binding lookups.
        var signedContacts = new Dictionary<string, PosCustomerContactPayloadV1>(StringComparer.Ordinal);
        var result = new List<HybridEdgeLocalCourierAssignmentV1>();
        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        foreach (var order in orders)
        {
            // The comparison is ordinal and exact, so any other order type or casing is skipped.
            if (order.OrderType != "Delivery") continue;
            var entries = await _store.ReadExactCurrentTerminalLocalOrderChainInTransactionAsync(
                connection, transaction, businessId, nodeId, order.OrderStableSyncId, cancellationToken)
                .ConfigureAwait(false);
            // Entries newer than the snapshot are ignored so the overlay never runs ahead of the
            // order it is paired with. For example, with snapshot version 5 and lifecycle entries
            // at 3 and 7, the entry at 3 is chosen. A null chain yields null here and the order is
            // skipped.
            var latest = entries?.Where(entry => entry.CommandType == "delivery.lifecycle" &&
                    entry.ResultingAggregateVersion <= order.Version)
                .MaxBy(entry => entry.ResultingAggregateVersion);
            if (latest is null) continue;
            // An acked entry is skipped only when its journal ack time parses and is at or before
            // the floor capture time. A missing row, a non-string value, an unparsable time or a
            // later ack all fall through, and the assignment is still reported.
            if (latest.TransportState == "acked")
            {
                await using var acknowledged = connection.CreateCommand();
                acknowledged.Transaction = transaction;
                acknowledged.CommandText = """
SELECT acked_at_utc FROM hybrid_edge_command_v2_journal
WHERE operation_id = $operation AND business_id = $business
    AND node_id = $node AND aggregate_id = $order;
""";
                acknowledged.Parameters.AddWithValue("$operation", latest.OperationId);
                acknowledged.Parameters.AddWithValue("$business", businessId);
                acknowledged.Parameters.AddWithValue("$node", nodeId);
                acknowledged.Parameters.AddWithValue("$order", order.OrderStableSyncId);
                if (await acknowledged.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)
                    is string acknowledgedAt && DateTimeOffset.TryParse(acknowledgedAt, out var ackedAt) &&
                    ackedAt <= floorCapturedAtUtc) continue;
            }
            var assignment = HybridEdgeCurrentOrderComposerV1.ReadDeliveryState(latest);
            // The decoded delivery state must name the same business and order as the request; a
            // mismatch throws instead of attaching another order's state.
            if (assignment.BusinessId != businessId || assignment.OrderStableSyncId != order.OrderStableSyncId)
                throw InvalidCurrentLocalOverlay();
            HybridEdgePosOrderDeliveryContextV1? contact = null; DateTimeOffset? createdAt = null;
            string? customerName = null, customerPhone = null;
            // The root is the creation command that moved the order from version 0 to 1. Without
            // it, contact, createdAt and the customer fields stay null unless a binding fills
            // them.
            var root = entries?.FirstOrDefault(entry => entry.CommandType ==
                "order.created" && entry.PreviousAggregateVersion == 0 &&
                entry.ResultingAggregateVersion == 1);
            if (root is not null)
            {
                var command = await _store.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                    connection, transaction, root, cancellationToken).ConfigureAwait(false);
                // The customer id and the fallback display name used below both come from this
                // base's CustomerFinancialBase.
                var exactBase = HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
                    .CreateExactProtectedLocalOrderCustomerBase(
                        command, root, businessId, nodeId, order.OrderStableSyncId);
                var payload = command.GetCanonicalPayloadJsonUtf8();
                // The canonical payload buffer is zeroed in the finally block whether parsing
                // succeeds or throws. Exceptions here are not caught and abort the whole read.
                try
                {
                    var create = HybridEdgePosOrderCreatePayloadV2.Parse(payload);
                    contact = create.Order.Delivery; createdAt = command.CreatedAtUtc;
                    var customerId = exactBase.CustomerFinancialBase.CustomerStableSyncId;
                    // The pre-read contact list is tried first, then a contact read through the
                    // store; the store read is skipped when the customer id is null. The name
                    // falls back to the base display name, but the phone has no fallback.
                    var localContact = contacts.FirstOrDefault(value =>
                        value.Contact.CustomerStableSyncId == customerId)?.Contact ??
                        (customerId is null ? null : await ReadCustomerContactAsync(
                            connection, transaction, command, customerId, signedContacts, cancellationToken)
                            .ConfigureAwait(false));
                    customerName = localContact?.Name ?? exactBase.CustomerFinancialBase.CustomerDisplayName;
                    customerPhone = localContact?.Phone;
                }
                finally { CryptographicOperations.ZeroMemory(payload); }
            }
            HybridEdgePosOrderCustomerContactSnapshotV1? boundContact = null;
            // This is the latest bind or rebind at or below the snapshot version. Unlike
            // ReadBoundOrderCustomerContactAsync, account transfers are not considered here.
            var binding = entries?.Where(entry => entry.ResultingAggregateVersion <= order.Version &&
                entry.CommandType is "order.customer-bound" or "order.customer-rebound")
                .MaxBy(entry => entry.ResultingAggregateVersion);
            if (binding is not null)
            {
                try
                {
                    var command = await _store.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                        connection, transaction, binding, cancellationToken).ConfigureAwait(false);
                    var payload = command.GetCanonicalPayloadJsonUtf8();
                    try
                    {
                        using var document = JsonDocument.Parse(payload);
                        // A payload that fails TryParse, or a binding that names a different
                        // order, leaves the creation-derived values untouched.
                        if (HybridEdgePosOrderCustomerBindingCommandV1.TryParse(
                                document.RootElement, out var bound) && bound is not null &&
                            bound.OrderStableSyncId == order.OrderStableSyncId)
                        {
                            boundContact = bound.CustomerContact;
                            var localContact = contacts.FirstOrDefault(value => value.Contact.CustomerStableSyncId ==
                                bound.CustomerStableSyncId)?.Contact ??
                                await ReadCustomerContactAsync(
                                    connection, transaction, command, bound.CustomerStableSyncId,
                                    signedContacts, cancellationToken).ConfigureAwait(false);
                            // The name keeps the creation value when no contact is found. The
                            // phone prefers the binding's own contact and then the looked-up one,
                            // so a binding can replace a creation phone with null.
                            customerName = localContact?.Name ?? customerName;
                            customerPhone = bound.CustomerContact.Phone ?? localContact?.Phone;
                        }
                    }
                    finally { CryptographicOperations.ZeroMemory(payload); }
                }
                catch (Exception exception) when (exception is InvalidDataException or IOException or
                    JsonException or ArgumentException or CryptographicException)
                { boundContact = null; }
            }
            // `entries` cannot be null here, because a null chain already skipped the order at the
            // `latest` check. An order without a verified canonical id gets a null id.
            var canonicalIds = await _store.ReadVerifiedOrderCreateCanonicalIdsInTransactionAsync(
                connection, transaction, businessId, nodeId, entries!, cancellationToken).ConfigureAwait(false);
            // The binding version is reported only when a bound contact was actually taken;
            // otherwise it is 0.
            result.Add(new HybridEdgeLocalCourierAssignmentV1(
                assignment, canonicalIds.TryGetValue(order.OrderStableSyncId, out var canonicalId) ?
                    canonicalId : (int?)null, contact, createdAt, customerName, customerPhone,
                boundContact, boundContact is null ? 0 : binding!.ResultingAggregateVersion));
        }
        // An exception before this point leaves the transaction to be disposed without a commit.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Returns true only when the transition count, the receipt count and the revision are all
    /// equal and both id sets are unique. Ordered by local sequence, the versions must step by one
    /// from 0 with strictly rising sequences, and the last step must match the current operation id
    /// and result hash. For example, revision 2 with steps 0→1 at sequence 4 and 1→2 at sequence 9
    /// passes, while 0→1 followed by 2→3 fails.
    /// </summary>
    private static bool HasCompleteCurrentReceiptTimeline(
        IReadOnlyList<CurrentReceiptTransition> transitions,
        IReadOnlyList<HybridEdgeLocalOperationalOrderReceiptInclusion> receipts,
        LocalCurrentOrderReadResult current, long revision)
    {
        if (transitions.Count != receipts.Count || transitions.Count != revision ||
            receipts.Select(receipt => receipt.ReceiptId).Distinct(StringComparer.Ordinal).Count() != receipts.Count ||
            transitions.Select(step => step.OperationId).Distinct(StringComparer.Ordinal).Count() != transitions.Count)
            return false;
        // With revision 0 and no transitions, `latest` stays null, so the final check passes only
        // if both current last-accepted values are null.
        long expectedVersion = 0, lastSequence = 0; CurrentReceiptTransition? latest = null;
        foreach (var step in transitions.OrderBy(step => step.LocalSequence))
        {
            if (step.PreviousVersion != expectedVersion || step.ResultingVersion != expectedVersion + 1 ||
                step.LocalSequence <= lastSequence) return false;
            expectedVersion = step.ResultingVersion; lastSequence = step.LocalSequence; latest = step;
        }
        return expectedVersion == revision && latest?.OperationId == current.LastAcceptedOperationId &&
            latest?.ResultSha256 == current.LastAcceptedResultSha256;
    }

    /// <summary>
    /// Without a database this returns an empty set and the store is not consulted.
    /// </summary>
    public Task<IReadOnlyCollection<string>> ReadAcknowledgedWithoutCanonicalEffectAsync(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries, CancellationToken cancellationToken) =>
        _database is not null
            ? _store.ReadAcknowledgedWithoutCanonicalEffectAsync(entries, cancellationToken)
            : Task.FromResult<IReadOnlyCollection<string>>([]);

    /// <summary>
    /// Only operation ids of discount entries in the "acked" transport state are passed to the
    /// store.
    /// </summary>
    public Task<IReadOnlyCollection<string>> ReadAcknowledgedDiscountsWithoutCanonicalEffectAsync(
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> entries,
        CancellationToken cancellationToken)
        => _database is not null
            ? _store.ReadAcknowledgedWithoutCanonicalEffectAsync(
                entries.Where(entry => entry.TransportState == "acked")
                    .Select(entry => entry.Payload.OperationId).ToArray(), cancellationToken)
            : Task.FromResult<IReadOnlyCollection<string>>([]);

    /// <summary>
    /// Uses the same empty-input shortcut and 1024-id ceiling as the courier read, then reads
    /// transfer markers inside a deferred transaction.
    /// </summary>
    public async Task<IReadOnlyCollection<string>> ReadCustomerAccountTransferredOrderIdsAsync(
        int businessId, string nodeId, IReadOnlyCollection<string> orderStableSyncIds,
        CancellationToken cancellationToken)
    {
        if (_database is null || orderStableSyncIds.Count == 0) return [];
        if (orderStableSyncIds.Count > 1024) throw InvalidCurrentLocalOverlay();
        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        return await HybridEdgeCustomerAccountTransferMarkerV1.ReadTransferredOrderIdsAsync(
            connection, transaction, businessId, nodeId, orderStableSyncIds, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the delivery state from the highest lifecycle entry at or below targetVersion. It
    /// returns null for no database, for a version of zero or below, or for long.MaxValue.
    /// </summary>
    internal async Task<PosDeliveryOrderSnapshot?> ReadLatestOwnDeliveryStateAsync(
        int businessId, string nodeId, string orderStableSyncId, long targetVersion,
        CancellationToken cancellationToken)
    {
        if (_database is null || targetVersion <= 0 || targetVersion == long.MaxValue) return null;
        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        var committed = false;
        try
        {
            // A missing prefix is replaced by an empty list, so the method then returns null
            // rather than throwing.
            var chain = await _store.ReadExactCurrentItemMutationLocalOrderPrefixInTransactionAsync(
                connection, transaction, businessId, nodeId, orderStableSyncId, targetVersion,
                verifiedSignedOrderVersion: null, cancellationToken).ConfigureAwait(false)
                ?? [];
            // Commit happens before the in-memory filtering, since nothing more is read. Any
            // failure before the commit rolls back with a non-cancellable token so cleanup still
            // runs after cancellation; a failure after it is rethrown as it is.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            committed = true;
            var latest = chain.Where(entry => entry.CommandType ==
                    "delivery.lifecycle" &&
                    entry.ResultingAggregateVersion <= targetVersion)
                .MaxBy(entry => entry.ResultingAggregateVersion);
            return latest is null ? null : HybridEdgeCurrentOrderComposerV1.ReadDeliveryState(latest);
        }
        catch when (!committed) { await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false); throw; }
    }

    /// <summary>
    /// Picks the newest bind, rebind or account-transfer entry at or below the revision and returns
    /// null if there is none. It runs the floor-pin check on the command before reading the contact
    /// through a dictionary created fresh for this call.
    /// </summary>
    private async Task<PosCustomerContactV1?>
        ReadBoundOrderCustomerContactAsync(
            SqliteConnection connection, SqliteTransaction transaction, int businessId, string nodeId,
            string orderStableSyncId, string? customerId, long revision,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries, CancellationToken cancellationToken)
    {
        var binding = entries.Where(entry => entry.ResultingAggregateVersion <= revision &&
                entry.CommandType is "order.customer-bound" or
                    "order.customer-rebound" or
                    "order.customer-account-transferred")
            .OrderByDescending(entry => entry.ResultingAggregateVersion).FirstOrDefault();
        if (binding is null) return null;
        var command = await _store.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
            connection, transaction, binding, cancellationToken).ConfigureAwait(false);
        // This call is made for its check alone; all three of its outputs are discarded.
        RequireVerifiedCurrentOrderCustomerFloorPins(command, binding, businessId,
            nodeId, orderStableSyncId, out _, out _, out _);
        return await ReadCustomerContactAsync(connection, transaction, command,
            customerId, new Dictionary<string, PosCustomerContactPayloadV1>(StringComparer.Ordinal),
            cancellationToken).ConfigureAwait(false);
    }
}

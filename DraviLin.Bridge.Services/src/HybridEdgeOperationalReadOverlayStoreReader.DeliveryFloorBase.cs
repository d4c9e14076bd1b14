/*
 * Rebuilds an order's delivery floor base from the signed floor bundle that a delivery-lifecycle
 * command was dispatched with, so overlay reads can start from a verified order snapshot. A
 * current read picks one candidate overlay entry: the newest delivery entry when an earlier signed
 * cloud baseline is allowed, otherwise the single entry whose local predecessors leave a version
 * gap. It returns null when an acked candidate is already covered by the verified canonical head.
 * The shared verification path checks that the command matches both the entry and the requested
 * order, reads the exact verified generation for the command's floor pin, and maps the order
 * snapshot whose version must fit the entry. A terminal read reuses the same source check and also
 * validates the dispatch response's canonical result JSON to get the order id. A failed check
 * throws InvalidDataException, and the terminalRead flag chooses its message.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    /// <summary>
    /// Returns null, meaning no floor base, in four cases: the cache store is missing, the bundle
    /// verifier is missing, no candidate entry is found, or the verified head already covers the
    /// candidate. Otherwise it loads the candidate's protected command within the caller's
    /// transaction and verifies it as a non-terminal read.
    /// </summary>
    private async Task<HybridEdgeCurrentOrderStateV1?> ReadVerifiedCurrentDeliveryFloorBaseAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries,
        bool allowEarlierSignedCloudBaseline,
        long? verifiedCanonicalHeadVersion,
        CancellationToken cancellationToken)
    {
        // Without both dependencies the verified floor cannot be read, so the caller gets no base
        // instead of an exception.
        if (_cacheStore is null || _bundleVerifier is null)
        {
            return null;
        }

        // With an earlier signed baseline allowed, the newest delivery entry in any transport
        // state is taken; otherwise an entry qualifies only when earlier local writes left a
        // version gap before it. Both finders return null when the choice is ambiguous.
        HybridEdgeAggregateOverlayEntryV2? deliveryEntry = allowEarlierSignedCloudBaseline
            ? FindLatestCurrentDeliveryFloor(
                aggregateEntries,
                businessId,
                nodeId,
                orderStableSyncId)
            : FindSingleDeliveryFloorGap(
                aggregateEntries,
                discountEntries,
                businessId,
                nodeId,
                orderStableSyncId,
                requireAcknowledged: false);
        if (deliveryEntry is null)
        {
            return null;
        }

        // Example: an acked entry with resulting version 7 and a verified head of 7 or 8 is
        // already part of canonical state, so no floor base is returned; a head of 6, a null head
        // or an unacked entry falls through.
        if (deliveryEntry.TransportState == "acked"
            && verifiedCanonicalHeadVersion is { } verified
            && verified >= deliveryEntry.ResultingAggregateVersion)
        {
            return null;
        }

        // The command is read on the same connection and transaction as the overlay entries, so
        // both come from one consistent view.
        HybridEdgeTypedPosCommandV2 command = await _store
            .ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                connection,
                transaction,
                deliveryEntry,
                cancellationToken)
            .ConfigureAwait(false);
        return await ReadVerifiedDeliveryFloorStateAsync(
            connection,
            transaction,
            command,
            deliveryEntry,
            businessId,
            nodeId,
            orderStableSyncId,
            terminalRead: false,
            allowEarlierSignedCloudBaseline,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Verifies the command's floor generation and turns its canonical payload into an order state
    /// that carries only the order, the customer-financial base and item returns. The generation is
    /// disposed when the method exits, whether it returns or throws.
    /// </summary>
    private async Task<HybridEdgeCurrentOrderStateV1?>
        ReadVerifiedDeliveryFloorStateAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeAggregateOverlayEntryV2 delivery,
            int businessId,
            string nodeId,
            string orderStableSyncId,
            bool terminalRead,
            bool allowEarlierSignedCloudBaseline,
            CancellationToken cancellationToken)
    {
        // The pin returned here is the command's second bundle pin, the pos-floor-v2 one, and it
        // selects the exact generation to read.
        HybridEdgeCommandDispatchBundlePinV2 source = RequireExactDeliveryFloorSource(
            command,
            delivery,
            businessId,
            nodeId,
            orderStableSyncId,
            terminalRead);
        using HybridEdgeCommandJournalV2ExactGeneration generation =
            await _cacheStore.ReadExactVerifiedGenerationAsync(
                connection,
                transaction,
                command,
                source,
                _bundleVerifier,
                cancellationToken).ConfigureAwait(false);
        // A generation read whose envelope signature is not verified is rejected like any other
        // floor mismatch.
        if (!generation.IsEnvelopeSignatureVerified)
        {
            throw InvalidDeliveryFloor(terminalRead);
        }

        PosOpenOrderSnapshot order;
        PosFloorPayloadV2 floor;
        try
        {
            // The pin's payload SHA-256 is passed as the trusted digest. A mapping failure is
            // rethrown as InvalidDataException, with the original exception kept as its inner
            // cause.
            order = PosFloorOpenOrderSnapshotMapper
                .MapCanonicalPayloadWithTrustedDigestForItemCancel(
                    generation.CanonicalPayloadUtf8,
                    generation.Pin.PayloadSha256,
                    businessId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    orderStableSyncId)
                .Order;
        }
        catch (PosFloorOpenOrderSnapshotMappingException sourceFailure)
        {
            throw new InvalidDataException(
                terminalRead
                    ? "The exact terminal delivery floor snapshot is invalid."
                    : "The current delivery floor snapshot is invalid.",
                sourceFailure);
        }
        // The snapshot must be for the requested order and have a positive version. Relaxed mode
        // accepts any version up to the entry's previous version; strict mode needs an exact
        // match. Example: previous version 5; strict mode accepts only 5, relaxed mode accepts 1
        // through 5 and rejects 6.
        if (!string.Equals(
                order.OrderStableSyncId,
                orderStableSyncId,
                StringComparison.Ordinal) ||
            order.Version <= 0 ||
            (allowEarlierSignedCloudBaseline
                ? order.Version > delivery.PreviousAggregateVersion
                : order.Version != delivery.PreviousAggregateVersion))
        {
            throw InvalidDeliveryFloor(terminalRead);
        }

        // The same payload is parsed a second time as a floor payload to derive the
        // customer-financial base and item returns. Exceptions from this parse are not wrapped by
        // the catch above.
        floor = PosFloorPayloadV2Validator.ParseAndValidate(
            generation.CanonicalPayloadUtf8,
            businessId,
            command.UserScopeSha256,
            command.RoleVersion);
        HybridEdgeCurrentOrderCustomerFinancialStateV1? customerFinancial =
            TryCreateVerifiedCurrentOrderCustomerFinancialBase(order, floor);
        // Only the order, the customer-financial base and the item returns are filled in; every
        // other field is false, null or default.
        return new HybridEdgeCurrentOrderStateV1(
            order,
            null,
            false,
            false,
            false,
            false,
            false,
            null,
            false,
            customerFinancial,
            TryCreateVerifiedCurrentOrderItemReturns(order, floor),
            false,
            false,
            null,
            null,
            null,
            null,
            null,
            default,
            null,
            null);
    }

    /// <summary>
    /// Filters delivery entries for this business, node and order whose resulting version is
    /// exactly one above a previous version in 1 to long.MaxValue − 1, so adding 1 cannot overflow.
    /// Each entry must also have a local predecessor gap, and acked state is required only when
    /// requireAcknowledged is true. Take(2) stops scanning after a second match, because two or
    /// more matches are treated as ambiguous and give null.
    /// </summary>
    private static HybridEdgeAggregateOverlayEntryV2? FindSingleDeliveryFloorGap(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        bool requireAcknowledged)
    {
        HybridEdgeAggregateOverlayEntryV2[] matches = aggregateEntries
            .Where(entry => entry.BusinessId == businessId
                && string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal)
                && entry.AggregateType == "order"
                && string.Equals(entry.AggregateId, orderStableSyncId, StringComparison.Ordinal)
                && entry.CommandType == "delivery.lifecycle"
                && (!requireAcknowledged || entry.TransportState == "acked")
                && entry.PreviousAggregateVersion > 0
                && entry.PreviousAggregateVersion < long.MaxValue
                && entry.ResultingAggregateVersion ==
                    entry.PreviousAggregateVersion + 1
                && HasLocalPredecessorGap(entry, aggregateEntries, discountEntries))
            .Take(2)
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Picks the acked delivery entry with the highest resulting version, under the same identity
    /// and version-step rules as the gap finder, but without the gap test.
    /// </summary>
    private static HybridEdgeAggregateOverlayEntryV2? FindLatestTerminalDeliveryFloor(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        int businessId,
        string nodeId,
        string orderStableSyncId)
    {
        // The LocalSequence and OperationId tie-breaks only fix the array order; they do not
        // settle a tie on the top version.
        HybridEdgeAggregateOverlayEntryV2[] candidates = aggregateEntries
            .Where(entry => entry.BusinessId == businessId
                && string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal)
                && entry.AggregateType == "order"
                && string.Equals(entry.AggregateId, orderStableSyncId, StringComparison.Ordinal)
                && entry.CommandType == "delivery.lifecycle"
                && entry.TransportState == "acked"
                && entry.PreviousAggregateVersion > 0
                && entry.PreviousAggregateVersion < long.MaxValue
                && entry.ResultingAggregateVersion ==
                    entry.PreviousAggregateVersion + 1)
            .OrderByDescending(entry => entry.ResultingAggregateVersion)
            .ThenByDescending(entry => entry.LocalSequence)
            .ThenByDescending(entry => entry.OperationId, StringComparer.Ordinal)
            .ToArray();
        if (candidates.Length == 0)
        {
            return null;
        }

        long latestVersion = candidates[0].ResultingAggregateVersion;
        // Example: resulting versions 8, 8 and 7 give null; versions 8 and 7 give the entry at 8.
        return candidates.Count(entry => entry.ResultingAggregateVersion == latestVersion) == 1
            ? candidates[0]
            : null;
    }

    /// <summary>
    /// Works the same as the terminal finder but also admits entries that are not yet acked, so a
    /// pending delivery can be the current floor.
    /// </summary>
    private static HybridEdgeAggregateOverlayEntryV2? FindLatestCurrentDeliveryFloor(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        int businessId,
        string nodeId,
        string orderStableSyncId)
    {
        HybridEdgeAggregateOverlayEntryV2[] candidates = aggregateEntries
            .Where(entry => entry.BusinessId == businessId
                && string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal)
                && entry.AggregateType == "order"
                && string.Equals(entry.AggregateId, orderStableSyncId, StringComparison.Ordinal)
                && entry.CommandType == "delivery.lifecycle"
                && entry.PreviousAggregateVersion > 0
                && entry.PreviousAggregateVersion < long.MaxValue
                && entry.ResultingAggregateVersion ==
                    entry.PreviousAggregateVersion + 1)
            .OrderByDescending(entry => entry.ResultingAggregateVersion)
            .ThenByDescending(entry => entry.LocalSequence)
            .ThenByDescending(entry => entry.OperationId, StringComparer.Ordinal)
            .ToArray();
        if (candidates.Length == 0)
        {
            return null;
        }

        long latestVersion = candidates[0].ResultingAggregateVersion;
        // A tie at the highest resulting version gives null, just as in the terminal finder.
        return candidates.Count(entry => entry.ResultingAggregateVersion == latestVersion) == 1
            ? candidates[0]
            : null;
    }

    /// <summary>
    /// A candidate has a gap when every aggregate or discount entry of its own order written before
    /// it locally ends at a version below the one it expects. Example: predecessors end at 3 and 4,
    /// candidate expects 6, so 4 &lt; 6 is a gap; had one ended at 6, there is none.
    /// </summary>
    private static bool HasLocalPredecessorGap(
        HybridEdgeAggregateOverlayEntryV2 candidate,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries)
    {
        // Null here means no earlier local write was found for this order; the method then reports
        // a gap.
        long? maximumPredecessor = null;
        // The strict LocalSequence comparison keeps the candidate itself out of its own
        // predecessors.
        foreach (HybridEdgeAggregateOverlayEntryV2 entry in aggregateEntries)
        {
            // Only aggregate entries for the candidate's own business, node and order count here.
            if (entry.LocalSequence < candidate.LocalSequence
                && entry.BusinessId == candidate.BusinessId
                && string.Equals(entry.NodeId, candidate.NodeId, StringComparison.Ordinal)
                && entry.AggregateType == candidate.AggregateType
                && string.Equals(entry.AggregateId, candidate.AggregateId, StringComparison.Ordinal))
            {
                maximumPredecessor = maximumPredecessor is { } current
                    ? Math.Max(current, entry.ResultingAggregateVersion)
                    : entry.ResultingAggregateVersion;
            }
        }
        // Discount entries have no aggregate type, so the order is matched through the payload's
        // OrderStableSyncId, and their resulting order version is used.
        foreach (HybridEdgePosOrderDiscountStoredOverlayV2 entry in discountEntries)
        {
            // Discounts count only for the candidate's own business, node and order too.
            if (entry.LocalSequence < candidate.LocalSequence
                && entry.BusinessId == candidate.BusinessId
                && string.Equals(entry.NodeId, candidate.NodeId, StringComparison.Ordinal)
                && string.Equals(entry.Payload.OrderStableSyncId, candidate.AggregateId, StringComparison.Ordinal))
            {
                maximumPredecessor = maximumPredecessor is { } current
                    ? Math.Max(current, entry.Payload.ResultingOrderVersion)
                    : entry.Payload.ResultingOrderVersion;
            }
        }

        return maximumPredecessor is { } known
            ? known < candidate.PreviousAggregateVersion
            : true;
    }
    /// <summary>
    /// Throws unless the command exactly matches both the overlay entry and the requested read. The
    /// checks are business, node, no branch, the order aggregate, the delivery.lifecycle type, an
    /// expected version equal to the entry's previous version, and bundle pin types equal in order
    /// to the descriptor's required bundle types, with bootstrap first and floor second. It returns
    /// the floor pin.
    /// </summary>
    private static HybridEdgeCommandDispatchBundlePinV2 RequireExactDeliveryFloorSource(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeAggregateOverlayEntryV2 entry,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        bool terminalRead)
    {
        if (command.BusinessId != businessId ||
            !string.Equals(command.NodeId, nodeId, StringComparison.Ordinal) ||
            command.BranchId is not null ||
            command.AggregateType != "order" ||
            !string.Equals(command.AggregateId, orderStableSyncId, StringComparison.Ordinal) ||
            command.CommandType != "delivery.lifecycle" ||
            command.ExpectedAggregateVersion != entry.PreviousAggregateVersion ||
            command.BundlePins.IsDefault ||
            !command.BundlePins
                .Select(pin => pin.BundleType)
                .SequenceEqual(
                    command.Descriptor.RequiredBundleTypes,
                    StringComparer.Ordinal) ||
            command.BundlePins[0].BundleType != "pos-bootstrap-v1" ||
            command.BundlePins[1].BundleType != "pos-floor-v2")
        {
            throw InvalidDeliveryFloor(terminalRead);
        }

        // The payload bytes are zeroed in the finally block whether parsing succeeds, fails or the
        // mismatch check throws.
        byte[] payload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            HybridEdgePosDeliveryLifecyclePayloadV1 payloadModel =
                HybridEdgePosDeliveryLifecyclePayloadV1.Parse(payload);
            // The order id and expected version inside the payload must agree with the command
            // envelope's view, so the two cannot point at different orders or versions.
            if (!string.Equals(
                    payloadModel.OrderSyncId,
                    orderStableSyncId,
                    StringComparison.Ordinal) ||
                payloadModel.ExpectedOrderVersion != entry.PreviousAggregateVersion)
            {
                throw InvalidDeliveryFloor(terminalRead);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
        return command.BundlePins[1];
    }

    /// <summary>
    /// Returns the canonical order id from a terminal delivery's dispatch response, after the same
    /// source check as a floor read. The response must be Applied or Replayed, carry the entry's
    /// operation id and resulting version, and contain canonical result JSON.
    /// </summary>
    private static int RequireExactTerminalDeliveryCanonicalOrderId(
        HybridEdgeVerifiedCommandDispatchResponseV2 response,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeAggregateOverlayEntryV2 entry,
        int businessId,
        string nodeId,
        string orderStableSyncId)
    {
        ArgumentNullException.ThrowIfNull(response);
        RequireExactDeliveryFloorSource(
            command,
            entry,
            businessId,
            nodeId,
            orderStableSyncId,
            terminalRead: true);
        if (response.Disposition is not (
                HybridEdgeCommandDispatchResponseDispositionV2.Applied or
                HybridEdgeCommandDispatchResponseDispositionV2.Replayed) ||
            !string.Equals(
                response.OperationId,
                entry.OperationId,
                StringComparison.Ordinal) ||
            response.ResultingAggregateVersion !=
                entry.ResultingAggregateVersion ||
            response.CanonicalResultJson is not { } canonicalResult)
        {
            throw InvalidTerminalOverlay();
        }

        using JsonDocument document = JsonDocument.Parse(canonicalResult);
        JsonElement root = document.RootElement;
        // Property names must equal DeliveryCanonicalResultProperties exactly and in the same
        // order, so any missing, extra or reordered property is rejected.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.EnumerateObject().Select(property => property.Name).SequenceEqual(
                DeliveryCanonicalResultProperties,
                StringComparer.Ordinal))
        {
            throw InvalidTerminalOverlay();
        }

        JsonElement orderIdValue = root.GetProperty("orderId");
        // The order id must be a JSON number that fits in an int and is positive; for example, 0,
        // −3 or 12.5 are rejected.
        if (orderIdValue.ValueKind != JsonValueKind.Number ||
            !orderIdValue.TryGetInt32(out int orderId) ||
            orderId <= 0)
        {
            throw InvalidTerminalOverlay();
        }
        JsonElement orderSyncIdValue = root.GetProperty("orderSyncId");
        if (orderSyncIdValue.ValueKind != JsonValueKind.String)
        {
            throw InvalidTerminalOverlay();
        }
        string? orderSyncId = orderSyncIdValue.GetString();
        // The id must be a non-empty GUID in hyphenated "D" form that round-trips unchanged and
        // equals the requested id. An uppercase spelling parses, but it differs from the lowercase
        // round-trip and is rejected.
        if (orderSyncId is null ||
            !Guid.TryParseExact(orderSyncId, "D", out Guid parsedOrderSyncId) ||
            parsedOrderSyncId == Guid.Empty ||
            !string.Equals(orderSyncId, parsedOrderSyncId.ToString("D"), StringComparison.Ordinal) ||
            !string.Equals(orderSyncId, orderStableSyncId, StringComparison.Ordinal))
        {
            throw InvalidTerminalOverlay();
        }
        // Only the exact lowercase status "applied" is accepted.
        JsonElement statusValue = root.GetProperty("status");
        if (statusValue.ValueKind != JsonValueKind.String ||
            !string.Equals(statusValue.GetString(), "applied", StringComparison.Ordinal))
        {
            throw InvalidTerminalOverlay();
        }
        // The result's version must equal the entry's resulting version, the same value already
        // required of the response.
        JsonElement versionValue = root.GetProperty("version");
        if (versionValue.ValueKind != JsonValueKind.Number ||
            !versionValue.TryGetInt64(out long version) ||
            version != entry.ResultingAggregateVersion)
        {
            throw InvalidTerminalOverlay();
        }
        return orderId;
    }

    /// <summary>
    /// Terminal reads report a terminal-overlay error, and current reads report a local-overlay
    /// error.
    /// </summary>
    private static InvalidDataException InvalidDeliveryFloor(bool terminalRead) =>
        terminalRead ? InvalidTerminalOverlay() : InvalidCurrentLocalOverlay();

    private static InvalidDataException InvalidTerminalOverlay()
    {
        return new InvalidDataException(
            "The exact terminal delivery floor base is invalid.");
    }

    private static InvalidDataException InvalidCurrentLocalOverlay()
    {
        return new InvalidDataException(
            "The current local order overlay is invalid.");
    }
}

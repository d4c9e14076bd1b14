/*
 * Decides whether a typed command's canonical payload is an acceptable binding of the payload in
 * an operational envelope. Matches accepts byte-identical payloads outright; otherwise it runs a
 * chain of per-command-type checks, each of which first rejects the wrong command type, contract
 * version or version numbers. The survivors are then parsed and compared field by field, allowing
 * only named differences: a writer-filled permit id or snapshot, forward-moved versions, or a
 * changed snapshot hash. Checks that fetch the command's canonical bytes themselves wipe that
 * buffer in a finally block, and the listed parse exceptions become false rather than escaping.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Binds a typed command to its operational envelope, accepting an exact
/// payload match or one of the writer's allowed enrichments and
/// current-state bindings.
/// </summary>
internal static partial class HybridEdgeOperationalCommandPayloadBindingV1
{
    /// <summary>
    /// Each specialised check returns false unless the command type is one it handles, and no two
    /// checks handle the same type, so only the check for the command's own type can return true.
    /// The || chain short-circuits on the first acceptance.
    /// </summary>
    internal static bool Matches(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOperationalCommandEnvelope operationalEnvelope,
        ReadOnlySpan<byte> canonicalOperationalPayload,
        ReadOnlySpan<byte> canonicalCommandPayload)
    {
        // Only the reference arguments are guarded; empty spans are compared like any other bytes.
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(operationalEnvelope);
        // Byte equality accepts a payload for every command type without looking at versions, so
        // later checks only run when the writer changed something.
        return canonicalOperationalPayload.SequenceEqual(canonicalCommandPayload)
            || HasExactCashShiftOpenPermitWriterEnrichment(
                command,
                operationalEnvelope,
                canonicalOperationalPayload,
                canonicalCommandPayload)
            || HasExactCashMovementCurrentStateBinding(
                command,
                operationalEnvelope)
            || HasExactInventoryCurrentStateBinding(
                command,
                operationalEnvelope)
            || HasExactKitchenCurrentStateBinding(
                command,
                operationalEnvelope)
            || HasExactDeliveryCurrentStateBinding(
                command,
                operationalEnvelope)
            || HasExactTableTransferCurrentStateBinding(
                command,
                operationalEnvelope)
            || HasExactOrderItemMoveCurrentStateBinding(
                command,
                operationalEnvelope)
            || HasExactOrderGuestCountCurrentStateBinding(
                command,
                operationalEnvelope)
            || HasExactOrderItemFireCurrentStateBinding(
                command,
                operationalEnvelope)
            || HasExactReceiptPrintWriterEnrichment(
                command,
                operationalEnvelope,
                canonicalCommandPayload)
            || HasExactGiftCardWriterEnrichment(
                command,
                canonicalOperationalPayload,
                canonicalCommandPayload)
            || HasExactDiscountWriterEnrichment(
                command,
                canonicalOperationalPayload,
                canonicalCommandPayload);
    }

    /// <summary>
    /// Accepts a cash shift Open where the writer filled in a register open permit id that the
    /// operator's request left null. Both payloads must name the command's aggregate as the shift
    /// and carry the same expected version as the command and envelope; nothing may have moved
    /// forward.
    /// </summary>
    private static bool HasExactCashShiftOpenPermitWriterEnrichment(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOperationalCommandEnvelope envelope,
        ReadOnlySpan<byte> canonicalOperationalPayload,
        ReadOnlySpan<byte> canonicalCommandPayload)
    {
        // Unlike the current-state checks below, the envelope's expected version must equal the
        // command's here, so a rebound version is rejected.
        if (!string.Equals(
                command.CommandType,
                "cash-shift.lifecycle",
                StringComparison.Ordinal)
            || envelope.CommandType != command.CommandType
            || command.CommandContractVersion != 2
            || command.ExpectedAggregateVersion is not { } expectedVersion
            || envelope.ExpectedAggregateVersion != expectedVersion)
        {
            return false;
        }

        try
        {
            // Both payloads go through the same typed parser; a malformed payload throws one of
            // the caught types and yields false.
            var requested = HybridEdgePosCashShiftLifecyclePayloadV1.Parse(
                canonicalOperationalPayload);
            var bound = HybridEdgePosCashShiftLifecyclePayloadV1.Parse(
                canonicalCommandPayload);
            // The with copy puts the bound permit id into the requested payload before comparing
            // it to the bound payload. That leaves the permit id as the one value the earlier
            // conditions allow to differ, and they already require it to go from null to
            // non-empty.
            return requested.Operation == "Open" &&
                bound.Operation == "Open" &&
                requested.RegisterOpenPermitId is null &&
                !string.IsNullOrEmpty(bound.RegisterOpenPermitId) &&
                string.Equals(
                    requested.CashShiftStableSyncId,
                    command.AggregateId,
                    StringComparison.Ordinal) &&
                string.Equals(
                    bound.CashShiftStableSyncId,
                    command.AggregateId,
                    StringComparison.Ordinal) &&
                requested.ExpectedCashShiftVersion == expectedVersion &&
                bound.ExpectedCashShiftVersion == expectedVersion &&
                requested with
                {
                    RegisterOpenPermitId = bound.RegisterOpenPermitId
                } == bound;
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidDataException or
            InvalidOperationException or
            JsonException or
            FormatException or
            OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts a cash movement rebound to a newer cash shift version. The command's version must be
    /// strictly greater than the envelope's. For example, with envelope 5 and command 7, the
    /// requested payload must say 5, the bound payload must say 7, and every other value must be
    /// equal. With envelope 5 and command 5 this check rejects; only the byte-equality path can
    /// accept that case.
    /// </summary>
    internal static bool HasExactCashMovementCurrentStateBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOperationalCommandEnvelope envelope)
    {
        if (command.CommandType != "cash-movement.created" ||
            envelope.CommandType != command.CommandType ||
            command.CommandContractVersion != 1 ||
            command.ExpectedAggregateVersion is not { } boundVersion ||
            boundVersion <= envelope.ExpectedAggregateVersion)
        {
            return false;
        }

        // This buffer belongs to this method and is zeroed in finally on every exit path: match,
        // mismatch or caught exception.
        var canonicalCommandPayload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            // The requested side is rebuilt from the envelope's Payload element by serialising and
            // canonicalising it, not taken from the span passed to Matches.
            var requestedUtf8 = CanonicalJsonV1.CanonicalizeToUtf8(
                JsonSerializer.SerializeToUtf8Bytes(envelope.Payload));
            var requested = HybridEdgePosCashMovementPayloadV1.Parse(requestedUtf8);
            var bound = HybridEdgePosCashMovementPayloadV1.Parse(canonicalCommandPayload);
            // The requested payload must still carry the envelope's version, and the bound one the
            // command's version. Raising the requested copy to the bound version then leaves no
            // other field free to differ.
            return requested.ExpectedCashShiftVersion ==
                    envelope.ExpectedAggregateVersion &&
                bound.ExpectedCashShiftVersion == boundVersion &&
                requested with { ExpectedCashShiftVersion = boundVersion } == bound;
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidDataException or
            JsonException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalCommandPayload);
        }
    }

    /// <summary>
    /// Accepts a stock mutation rebound to the item's current head: the item version may only
    /// move forward and the inventory snapshot hash may change with it. Every operator-entered
    /// value must be unchanged.
    /// </summary>
    internal static bool HasExactInventoryCurrentStateBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOperationalCommandEnvelope envelope)
    {
        // Here an equal version passes (only a lower one is rejected), unlike the strict rule for
        // cash movements.
        if (command.CommandType != "inventory.stock-mutation" ||
            envelope.CommandType != command.CommandType ||
            command.CommandContractVersion != 1 ||
            command.ExpectedAggregateVersion is not { } boundVersion ||
            boundVersion < envelope.ExpectedAggregateVersion)
        {
            return false;
        }

        var canonicalCommandPayload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            var requestedUtf8 = CanonicalJsonV1.CanonicalizeToUtf8(
                JsonSerializer.SerializeToUtf8Bytes(envelope.Payload));
            var requested = HybridEdgePosInventoryStockMutationPayloadV1.Parse(requestedUtf8);
            var bound = HybridEdgePosInventoryStockMutationPayloadV1.Parse(canonicalCommandPayload);
            // Both the item version and the inventory snapshot hash are copied from the bound
            // payload before the equality test, so those two are the only fields that may change.
            return requested.ExpectedItemVersion == envelope.ExpectedAggregateVersion &&
                bound.ExpectedItemVersion == boundVersion &&
                requested with
                {
                    ExpectedItemVersion = boundVersion,
                    ExpectedInventorySnapshotSha256 = bound.ExpectedInventorySnapshotSha256
                } == bound;
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidDataException or
            JsonException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalCommandPayload);
        }
    }

    /// <summary>
    /// Accepts a delivery lifecycle command whose order version and item versions moved forward,
    /// as for kitchen workflow. Action, order, snapshot hash, courier, target status and item order
    /// must stay the same.
    /// </summary>
    internal static bool HasExactDeliveryCurrentStateBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOperationalCommandEnvelope envelope)
    {
        // Contract versions 1 and 2 are both read with the same V1 payload parser.
        if (command.CommandType != "delivery.lifecycle" ||
            envelope.CommandType != command.CommandType ||
            command.CommandContractVersion is not (1 or 2) ||
            command.ExpectedAggregateVersion is not { } boundVersion ||
            boundVersion < envelope.ExpectedAggregateVersion)
        {
            return false;
        }

        var canonicalCommandPayload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            var requestedUtf8 = CanonicalJsonV1.CanonicalizeToUtf8(
                JsonSerializer.SerializeToUtf8Bytes(envelope.Payload));
            var requested = HybridEdgePosDeliveryLifecyclePayloadV1.Parse(requestedUtf8);
            var bound = HybridEdgePosDeliveryLifecyclePayloadV1.Parse(canonicalCommandPayload);
            // Items are paired by position, so the item order must match. The length check runs
            // first because Zip stops at the shorter list and would otherwise ignore extra items.
            // For example, if the order moves from 10 to 13, an item may go from 4 to 6 (step 2 ≤
            // 3) but not from 4 to 8.
            return requested.ExpectedOrderVersion == envelope.ExpectedAggregateVersion &&
                bound.ExpectedOrderVersion == boundVersion &&
                requested.Action == bound.Action &&
                requested.OrderSyncId == bound.OrderSyncId &&
                requested.ExpectedDeliverySnapshotSha256 == bound.ExpectedDeliverySnapshotSha256 &&
                requested.CourierName == bound.CourierName &&
                requested.CourierStableSyncId == bound.CourierStableSyncId &&
                requested.CourierUserStableSyncId == bound.CourierUserStableSyncId &&
                requested.ExpectedCourierRevision == bound.ExpectedCourierRevision &&
                requested.TargetDeliveryStatus == bound.TargetDeliveryStatus &&
                requested.Items.Length == bound.Items.Length &&
                requested.Items.Zip(bound.Items).All(pair =>
                    pair.First.OrderItemSyncId == pair.Second.OrderItemSyncId &&
                    IsWorkflowItemVersionAdvance(
                        pair.First.ExpectedItemVersion,
                        pair.Second.ExpectedItemVersion,
                        requested.ExpectedOrderVersion,
                        boundVersion));
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidDataException or
            JsonException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalCommandPayload);
        }
    }

    /// <summary>
    /// Accepts a kitchen workflow command rebound to a newer order version. This is the same
    /// item-advance rule as for deliveries, without the courier and status fields.
    /// </summary>
    internal static bool HasExactKitchenCurrentStateBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOperationalCommandEnvelope envelope)
    {
        if (command.CommandType != "kitchen.item-workflow" ||
            envelope.CommandType != command.CommandType ||
            command.CommandContractVersion != 1 ||
            command.ExpectedAggregateVersion is not { } boundVersion ||
            boundVersion < envelope.ExpectedAggregateVersion)
        {
            return false;
        }

        var canonicalCommandPayload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            var requestedUtf8 = CanonicalJsonV1.CanonicalizeToUtf8(
                JsonSerializer.SerializeToUtf8Bytes(envelope.Payload));
            var requested = HybridEdgePosKitchenItemWorkflowPayloadV1.Parse(
                requestedUtf8);
            var bound = HybridEdgePosKitchenItemWorkflowPayloadV1.Parse(
                canonicalCommandPayload);
            // The action, order id and kitchen snapshot hash must be identical. Item ids must
            // match position by position, and each item version may rise by no more than the order
            // version did.
            var exact = requested.ExpectedOrderVersion ==
                    envelope.ExpectedAggregateVersion &&
                bound.ExpectedOrderVersion == boundVersion &&
                requested.Action == bound.Action &&
                requested.OrderSyncId == bound.OrderSyncId &&
                requested.ExpectedKitchenSnapshotSha256 ==
                    bound.ExpectedKitchenSnapshotSha256 &&
                requested.Items.Length == bound.Items.Length &&
                requested.Items.Zip(bound.Items).All(pair =>
                    pair.First.OrderItemSyncId == pair.Second.OrderItemSyncId &&
                    IsWorkflowItemVersionAdvance(
                        pair.First.ExpectedItemVersion,
                        pair.Second.ExpectedItemVersion,
                        requested.ExpectedOrderVersion,
                        boundVersion));
            return exact;
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidDataException or
            JsonException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalCommandPayload);
        }
    }

    /// <summary>
    /// Accepts an item move rebound to newer versions. The envelope's source order version must be
    /// positive, and the command's may equal it or be higher.
    /// </summary>
    internal static bool HasExactOrderItemMoveCurrentStateBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOperationalCommandEnvelope envelope)
    {
        if (command.CommandType != "order.items-moved" ||
            envelope.CommandType != command.CommandType ||
            command.CommandContractVersion != 1 ||
            command.ExpectedAggregateVersion is not { } boundSourceVersion ||
            envelope.ExpectedAggregateVersion <= 0 ||
            boundSourceVersion < envelope.ExpectedAggregateVersion)
        {
            return false;
        }

        var canonicalCommandPayload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            var requestedUtf8 = CanonicalJsonV1.CanonicalizeToUtf8(
                JsonSerializer.SerializeToUtf8Bytes(envelope.Payload));
            // A failed TryParse or a null result rejects without throwing; only exceptions from
            // canonicalising the envelope payload reach the catch.
            if (!HybridEdgePosOrderItemMoveCommandV1.TryParse(
                    requestedUtf8,
                    out var requested) ||
                requested is null ||
                !HybridEdgePosOrderItemMoveCommandV1.TryParse(
                    canonicalCommandPayload,
                    out var bound) ||
                bound is null)
            {
                return false;
            }

            // Identity comparison is left to HasSameIdentities. The source order version is pinned
            // to the envelope and command values. The target order and both table occupancy
            // versions may stay the same or rise, with no upper limit.
            return requested.HasSameIdentities(bound) &&
                requested.ExpectedSourceOrderVersion ==
                    envelope.ExpectedAggregateVersion &&
                bound.ExpectedSourceOrderVersion == boundSourceVersion &&
                bound.ExpectedTargetOrderVersion >=
                    requested.ExpectedTargetOrderVersion &&
                bound.ExpectedSourceTableOccupancyVersion >=
                    requested.ExpectedSourceTableOccupancyVersion &&
                bound.ExpectedTargetTableOccupancyVersion >=
                    requested.ExpectedTargetTableOccupancyVersion;
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidDataException or
            JsonException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalCommandPayload);
        }
    }

    /// <summary>
    /// Accepts a guest count command whose order version was raised. The order id and guest count
    /// must be identical, so only the expected version may differ.
    /// </summary>
    internal static bool HasExactOrderGuestCountCurrentStateBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOperationalCommandEnvelope envelope)
    {
        if (command.CommandType != "order.guest-count-set" ||
            envelope.CommandType != command.CommandType ||
            command.CommandContractVersion != 1 ||
            command.ExpectedAggregateVersion is not { } boundBaseVersion ||
            envelope.ExpectedAggregateVersion <= 0 ||
            boundBaseVersion < envelope.ExpectedAggregateVersion)
        {
            return false;
        }

        var canonicalCommandPayload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            var requestedUtf8 = CanonicalJsonV1.CanonicalizeToUtf8(
                JsonSerializer.SerializeToUtf8Bytes(envelope.Payload));
            if (!HybridEdgePosOrderGuestCountCommandV1.TryParse(
                    requestedUtf8,
                    out var requested) ||
                requested is null ||
                !HybridEdgePosOrderGuestCountCommandV1.TryParse(
                    canonicalCommandPayload,
                    out var bound) ||
                bound is null)
            {
                return false;
            }

            return requested.OrderStableSyncId ==
                    bound.OrderStableSyncId &&
                requested.GuestCount == bound.GuestCount &&
                requested.ExpectedOrderVersion ==
                    envelope.ExpectedAggregateVersion &&
                bound.ExpectedOrderVersion == boundBaseVersion;
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidDataException or
            JsonException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalCommandPayload);
        }
    }

    /// <summary>
    /// Accepts a fire command whose order version was raised. Identities are compared by
    /// HasSameIdentities, and the two expected versions must equal the envelope's and the
    /// command's.
    /// </summary>
    internal static bool HasExactOrderItemFireCurrentStateBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOperationalCommandEnvelope envelope)
    {
        if (command.CommandType != "order.items-fired" ||
            envelope.CommandType != command.CommandType ||
            command.CommandContractVersion != 1 ||
            command.ExpectedAggregateVersion is not { } boundBaseVersion ||
            envelope.ExpectedAggregateVersion <= 0 ||
            boundBaseVersion < envelope.ExpectedAggregateVersion)
        {
            return false;
        }

        var canonicalCommandPayload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            var requestedUtf8 = CanonicalJsonV1.CanonicalizeToUtf8(
                JsonSerializer.SerializeToUtf8Bytes(envelope.Payload));
            if (!HybridEdgePosOrderItemFireCommandV1.TryParse(
                    requestedUtf8,
                    out var requested) ||
                requested is null ||
                !HybridEdgePosOrderItemFireCommandV1.TryParse(
                    canonicalCommandPayload,
                    out var bound) ||
                bound is null)
            {
                return false;
            }

            return requested.HasSameIdentities(bound) &&
                requested.ExpectedOrderVersion ==
                    envelope.ExpectedAggregateVersion &&
                bound.ExpectedOrderVersion == boundBaseVersion;
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidDataException or
            JsonException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalCommandPayload);
        }
    }

    /// <summary>
    /// The guard lets the command's availability version be at or above the envelope's, but the two
    /// parsed payloads must still compare equal as a whole.
    /// </summary>
    internal static bool HasExactProductSoldOutCurrentStateBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOperationalCommandEnvelope envelope)
    {
        if (command.CommandType != "catalog.product-sold-out-set" ||
            envelope.CommandType != command.CommandType ||
            command.CommandContractVersion != 1 ||
            command.ExpectedAggregateVersion is not { } boundAvailabilityVersion ||
            envelope.ExpectedAggregateVersion <= 0 ||
            boundAvailabilityVersion < envelope.ExpectedAggregateVersion)
        {
            return false;
        }

        var canonicalCommandPayload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            var requestedUtf8 = CanonicalJsonV1.CanonicalizeToUtf8(
                JsonSerializer.SerializeToUtf8Bytes(envelope.Payload));
            var requested = HybridEdgePosProductSoldOutPayloadV1.Parse(
                requestedUtf8);
            var bound = HybridEdgePosProductSoldOutPayloadV1.Parse(
                canonicalCommandPayload);
            return requested == bound;
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidDataException or
            JsonException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalCommandPayload);
        }
    }

    /// <summary>
    /// Handles both table moves and table merges with one generic JSON comparison driven by two
    /// name lists per type; any other command type gets null lists and is rejected.
    /// </summary>
    internal static bool HasExactTableTransferCurrentStateBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOperationalCommandEnvelope envelope)
    {
        var (identities, versions) = command.CommandType switch
        {
            "order.table-move-requested" => (TableMoveIdentities, TableMoveVersions),
            "order.table-merge-requested" => (TableMergeIdentities, TableMergeVersions),
            _ => (null, null),
        };
        if (identities is null || versions is null ||
            envelope.CommandType != command.CommandType ||
            command.CommandContractVersion != 1 ||
            command.ExpectedAggregateVersion is not { } boundSourceVersion ||
            boundSourceVersion < envelope.ExpectedAggregateVersion)
        {
            return false;
        }
        var canonicalCommandPayload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            // There is no typed parser here, so both payloads are read as JsonDocument and
            // disposed by using declarations.
            using var requestedDocument = JsonDocument.Parse(
                CanonicalJsonV1.CanonicalizeToUtf8(
                    JsonSerializer.SerializeToUtf8Bytes(envelope.Payload)));
            using var boundDocument = JsonDocument.Parse(canonicalCommandPayload);
            var requested = requestedDocument.RootElement;
            var bound = boundDocument.RootElement;
            // The full property set both payloads must have: identities, versions, and the floor
            // hash.
            string[] expected =
            [.. identities, .. versions, "expectedFloorSha256"];
            // Names must match exactly on both sides. The first version name must equal the
            // envelope's version in the request and the command's in the bound payload. Both floor
            // hashes only have to be 64 lowercase hex characters; they are not compared with each
            // other, so the hash may change with the rebinding.
            if (!HasExactNames(requested, expected) ||
                !HasExactNames(bound, expected) ||
                ReadVersion(requested, versions[0]) !=
                    envelope.ExpectedAggregateVersion ||
                ReadVersion(bound, versions[0]) != boundSourceVersion ||
                requested.GetProperty("expectedFloorSha256") is
                    not { ValueKind: JsonValueKind.String } requestedFloor ||
                !LowercaseSha256(requestedFloor.GetString()) ||
                bound.GetProperty("expectedFloorSha256") is
                    not { ValueKind: JsonValueKind.String } boundFloor ||
                !LowercaseSha256(boundFloor.GetString()))
            {
                return false;
            }
            // Identity values must be strings and identical. If a bound identity is not a string,
            // GetString throws InvalidOperationException, which is caught. Every version may stay
            // the same or rise; ReadVersion throws for a missing, non-integer or non-positive
            // value.
            return identities.All(name =>
                    requested.GetProperty(name).ValueKind == JsonValueKind.String &&
                    requested.GetProperty(name).GetString() ==
                        bound.GetProperty(name).GetString()) &&
                versions.All(name => ReadVersion(bound, name) >=
                    ReadVersion(requested, name));
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidDataException or JsonException or InvalidOperationException or
            KeyNotFoundException or FormatException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalCommandPayload);
        }
    }

    private static readonly string[] TableMoveIdentities =
        ["orderSyncId", "sourceTableSyncId", "targetTableSyncId"];
    /// <summary>
    /// The first entry is the version tied to the envelope and command versions, so this order
    /// matters.
    /// </summary>
    private static readonly string[] TableMoveVersions =
    [
        "expectedOrderVersion",
        "expectedSourceTableOccupancyVersion",
        "expectedTargetTableOccupancyVersion"
    ];
    private static readonly string[] TableMergeIdentities =
    [
        "sourceOrderSyncId",
        "targetOrderSyncId",
        "sourceTableSyncId",
        "targetTableSyncId"
    ];
    /// <summary>
    /// As with moves, the first entry (the source order version) is the one tied to the envelope
    /// and command versions.
    /// </summary>
    private static readonly string[] TableMergeVersions =
    [
        "expectedSourceOrderVersion",
        "expectedTargetOrderVersion",
        "expectedSourceTableOccupancyVersion",
        "expectedTargetTableOccupancyVersion"
    ];

    /// <summary>
    /// Both name lists are sorted ordinally before comparing, so property order is ignored but
    /// duplicates count. For example, an object with orderSyncId twice fails against a list that
    /// has it once.
    /// </summary>
    internal static bool HasExactNames(JsonElement value, string[] names)
    {
        return value.ValueKind == JsonValueKind.Object &&
            value.EnumerateObject().Select(property => property.Name)
                .Order(StringComparer.Ordinal).SequenceEqual(
                    names.Order(StringComparer.Ordinal), StringComparer.Ordinal);
    }

    /// <summary>
    /// Accepts only a JSON number that fits in a long and is at least 1, such as 3. For 0, -1, 2.5
    /// or a string it throws FormatException carrying the property name; a missing property makes
    /// GetProperty throw KeyNotFoundException.
    /// </summary>
    internal static long ReadVersion(JsonElement value, string name)
    {
        var property = value.GetProperty(name);
        if (property.ValueKind != JsonValueKind.Number ||
            !property.TryGetInt64(out var version) || version <= 0)
        {
            throw new FormatException(name);
        }
        return version;
    }

    /// <summary>
    /// Checks only the shape: exactly 64 characters of 0-9 or a-f. Null, uppercase hex or any other
    /// length returns false.
    /// </summary>
    internal static bool LowercaseSha256(string? value) => value is { Length: 64 } &&
        value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// An item version may not go back, may not rise by more than the order version did, and may
    /// change at all only if the order version rose by 64 or less. For example, with order 10→80
    /// (step 70), item 3→3 passes but 3→4 fails; with order 10→12, item 3→5 passes and 3→6 fails.
    /// </summary>
    private static bool IsWorkflowItemVersionAdvance(
        long requested,
        long bound,
        long requestedOrderVersion,
        long boundOrderVersion)
    {
        return bound >= requested &&
            bound - requested <= boundOrderVersion - requestedOrderVersion &&
            (bound == requested ||
            boundOrderVersion - requestedOrderVersion <= 64);
    }

    /// <summary>
    /// Accepts a discount command where the writer added priorClaims, and sometimes
    /// currentDiscountOrder, to the operator's request, with every requested property unchanged.
    /// </summary>
    private static bool HasExactDiscountWriterEnrichment(
        HybridEdgeTypedPosCommandV2 command,
        ReadOnlySpan<byte> canonicalOperationalPayload,
        ReadOnlySpan<byte> canonicalCommandPayload)
    {
        if (command.CommandContractVersion != 2 ||
            command.ExpectedAggregateVersion is not { } expectedOrderVersion)
        {
            return false;
        }

        // Apply and reverse requests have different request property lists; other command types
        // are rejected.
        string[]? expectedPropertyNames = command.CommandType switch
        {
            "order.discount-applied" => DiscountApplyRequestProperties,
            "order.discount-reversed" => DiscountReverseRequestProperties,
            _ => null
        };
        if (expectedPropertyNames is null)
        {
            return false;
        }

        try
        {
            // JsonDocument.Parse has no span overload, so each span is copied into an array first.
            using var requestedDocument = JsonDocument.Parse(
                canonicalOperationalPayload.ToArray());
            using var boundDocument = JsonDocument.Parse(canonicalCommandPayload.ToArray());
            var operational = requestedDocument.RootElement;
            var canonical = boundDocument.RootElement;
            // The bound payload must contain the request properties plus priorClaims, and also
            // currentDiscountOrder when ReadOptional finds one in it.
            var claimFreeRequest = expectedPropertyNames
                .Concat(["priorClaims"])
                .ToArray();
            var currentStateRequest = HybridEdgeCurrentDiscountOrderV1.ReadOptional(
                canonical) is null
                ? claimFreeRequest
                : expectedPropertyNames
                    .Concat(["priorClaims", "currentDiscountOrder"])
                    .ToArray();
            // The operational payload may hold only the request properties, and each must have
            // identical raw JSON in the bound payload. The bound expectedOrderVersion must be an
            // integer equal to the command's version, and its orderSyncId must equal the aggregate
            // id.
            if (!HasExactObjectProperties(operational, expectedPropertyNames) ||
                !HasExactObjectProperties(canonical, currentStateRequest) ||
                expectedPropertyNames.Any(name =>
                    !ExactJsonProperty(operational, canonical, name)) ||
                canonical.GetProperty("expectedOrderVersion")
                    .TryGetInt64(out var boundExpectedOrderVersion) is false ||
                boundExpectedOrderVersion != expectedOrderVersion ||
                !string.Equals(
                    canonical.GetProperty("orderSyncId").GetString(),
                    command.AggregateId,
                    StringComparison.Ordinal))
            {
                return false;
            }

            // The parsed claims are discarded; this call only acts as validation, and a throw of a
            // caught type rejects the payload.
            _ = HybridEdgePosOrderDiscountPriorClaimsContractV2.ParseCanonicalJson(
                Encoding.UTF8.GetBytes(
                    canonical.GetProperty("priorClaims").GetRawText()),
                command.AggregateId,
                expectedOrderVersion);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidDataException or InvalidOperationException or JsonException or
            FormatException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts a manual payment in which the writer expanded the requested gift card reference
    /// (kind and cardCode) into a full card snapshot.
    /// </summary>
    private static bool HasExactGiftCardWriterEnrichment(
        HybridEdgeTypedPosCommandV2 command,
        ReadOnlySpan<byte> canonicalOperationalPayload,
        ReadOnlySpan<byte> canonicalCommandPayload)
    {
        if (!string.Equals(command.CommandType, "payment.manual-created", StringComparison.Ordinal))
        {
            return false;
        }
        try
        {
            using var requestedDocument = JsonDocument.Parse(canonicalOperationalPayload.ToArray());
            using var boundDocument = JsonDocument.Parse(canonicalCommandPayload.ToArray());
            JsonElement requested = requestedDocument.RootElement;
            JsonElement bound = boundDocument.RootElement;
            // The request must have exactly the manual payment names, and its ledger exactly kind
            // and cardCode. The bound ledger must have exactly the six snapshot names, with kind
            // and cardCode byte-identical to the request's.
            if (!HasExactObjectProperties(requested, ManualGiftCardRequestProperties) ||
                !requested.TryGetProperty("valueLedger", out JsonElement requestedLedger) ||
                !HasExactObjectProperties(requestedLedger, GiftCardRequestProperties) ||
                !bound.TryGetProperty("valueLedger", out JsonElement boundLedger) ||
                !HasExactObjectProperties(boundLedger, GiftCardSnapshotProperties) ||
                !ExactJsonProperty(requestedLedger, boundLedger, "kind") ||
                !ExactJsonProperty(requestedLedger, boundLedger, "cardCode"))
            {
                return false;
            }
            // Each request property other than valueLedger must appear in both payloads with
            // identical raw JSON text.
            foreach (var name in ManualGiftCardRequestProperties.Where(
                         name => !string.Equals(
                             name,
                             "valueLedger",
                             StringComparison.Ordinal)))
            {
                if (!ExactJsonProperty(requested, bound, name))
                {
                    return false;
                }
            }
            // Validation of the bound payload against the aggregate id and expected version; the
            // method returns true only if this call does not throw.
            HybridEdgePosPaymentCommandPayloadValidatorV2.ValidateManual(
                bound,
                command.AggregateId,
                command.ExpectedAggregateVersion);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidOperationException or JsonException or
            FormatException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// The names must match the expected count, contain no duplicates, and all belong to the
    /// expected set. If the expected list has no repeats, that means the sets are equal. For
    /// example, {a, b} against [a, b] passes, while {a, a} fails on the duplicate check.
    /// </summary>
    private static bool HasExactObjectProperties(
        JsonElement value,
        IReadOnlyCollection<string> expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var names = value.EnumerateObject()
            .Select(property => property.Name)
            .ToArray();
        return names.Length == expected.Count &&
            names.Distinct(StringComparer.Ordinal).Count() == names.Length &&
            names.All(name => expected.Contains(name, StringComparer.Ordinal));
    }

    /// <summary>
    /// Compares raw JSON text ordinally, so values that mean the same but are written differently,
    /// such as 1 and 1.0, count as different. Missing on either side returns false; calling it on a
    /// non-object throws InvalidOperationException, which the callers catch.
    /// </summary>
    private static bool ExactJsonProperty(
        JsonElement left,
        JsonElement right,
        string name)
    {
        return left.TryGetProperty(name, out var rawLeft) &&
            right.TryGetProperty(name, out var rawRight) &&
            string.Equals(
                rawLeft.GetRawText(),
                rawRight.GetRawText(),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts a receipt print request where the operator sent only the order id and version and
    /// the writer built the full v2 payload.
    /// </summary>
    private static bool HasExactReceiptPrintWriterEnrichment(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOperationalCommandEnvelope operationalEnvelope,
        ReadOnlySpan<byte> canonicalCommandPayload)
    {
        if (!string.Equals(
                command.CommandType,
                "receipt.print-requested",
                StringComparison.Ordinal) ||
            command.CommandContractVersion != 2)
        {
            return false;
        }

        // This reads the envelope's Payload element directly rather than a canonical span.
        var operational = operationalEnvelope.Payload;
        if (operational.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        var properties = operational.EnumerateObject().ToArray();
        // Exactly two distinct properties, and both must be from the pair named here; any extra
        // field is rejected.
        if (properties.Length != 2 ||
            properties.Select(value => value.Name).Distinct(StringComparer.Ordinal).Count() != 2 ||
            properties.Any(value => value.Name is not (
                "expectedOrderVersion" or "orderSyncId")))
        {
            return false;
        }

        try
        {
            var canonical = HybridEdgePosReceiptPrintRequestedPayloadV2.Parse(
                canonicalCommandPayload);
            // A command without an expected version compares unequal to rawVersion and is
            // rejected. The writer-added fields of the bound payload are checked only by the typed
            // parser, not against the request.
            return operational.GetProperty("expectedOrderVersion")
                        .TryGetInt64(out var rawVersion) &&
                    rawVersion == command.ExpectedAggregateVersion &&
                    rawVersion == canonical.ExpectedOrderVersion &&
                    string.Equals(
                        operational.GetProperty("orderSyncId").GetString(),
                        command.AggregateId,
                        StringComparison.Ordinal) &&
                    string.Equals(
                        canonical.OrderSyncId,
                        command.AggregateId,
                        StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is InvalidDataException or
            InvalidOperationException or JsonException or FormatException or
            OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Exact top-level names of an operator's apply request; the bound payload adds priorClaims
    /// and, when present, currentDiscountOrder.
    /// </summary>
    private static readonly string[] DiscountApplyRequestProperties =
    [
        "amount",
        "discountType",
        "expectedOrderVersion",
        "orderSyncId",
        "percentValue",
        "reason"
    ];

    /// <summary>
    /// Exact top-level names of an operator's reverse request, with the same additions on the bound
    /// side.
    /// </summary>
    private static readonly string[] DiscountReverseRequestProperties =
    [
        "discountSourceOperationId",
        "expectedOrderVersion",
        "orderSyncId",
        "reason"
    ];

    /// <summary>
    /// Exact top-level names of the manual payment request; valueLedger is checked separately
    /// through the two nested lists below.
    /// </summary>
    private static readonly string[] ManualGiftCardRequestProperties =
    [
        "amount",
        "currencyCode",
        "expectedOrderVersion",
        "orderSyncId",
        "paidItems",
        "paymentTypeSyncId",
        "printReceipt",
        "valueLedger"
    ];

    /// <summary>
    /// The requested ledger may name the card only by kind and cardCode.
    /// </summary>
    private static readonly string[] GiftCardRequestProperties =
    [
        "cardCode",
        "kind"
    ];

    /// <summary>
    /// The bound ledger keeps kind and cardCode and adds cardId, snapshotSha256, sourceBalance and
    /// sourceRevision, none of which are compared with the request.
    /// </summary>
    private static readonly string[] GiftCardSnapshotProperties =
    [
        "cardCode",
        "cardId",
        "kind",
        "snapshotSha256",
        "sourceBalance",
        "sourceRevision"
    ];
}

/*
 * Turns a signed POS floor payload, or an already authenticated order, into immutable snapshot
 * records for a plain open order, an item cancel, a table move, a table state read, a table merge
 * and an order note. Each payload entry point first checks the raw UTF-8 bytes against the
 * expected SHA-256 digest, then parses them with the versioned validator against the business,
 * user-scope and role-version expectations, then requires the needed sections and exactly one
 * match for each requested identity. Failures surface as PosFloorOpenOrderSnapshotMappingException
 * with a short machine code, and validator ArgumentException and JsonException are wrapped into
 * it. The private MapOrder, MapItem, MapTable and MapStockProof helpers do the field copying, and
 * each produced snapshot carries the digest it was derived from.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>
/// Holds no fields, so its methods share no state between calls.
/// </summary>
public static class PosFloorOpenOrderSnapshotMapper
{
    /// <summary>
    /// For an order object that is already parsed and whose digest was authenticated elsewhere. No
    /// hash is computed here; the digest string is only checked for canonical form before it is
    /// stamped onto the snapshot.
    /// </summary>
    public static PosOpenOrderSnapshot MapTrustedOrder(
        PosFloorOpenOrderV2 order,
        string trustedPayloadSha256)
    {
        // A null order raises ArgumentNullException, not the mapping exception.
        ArgumentNullException.ThrowIfNull(order);
        // Accepts exactly 64 lowercase hex characters, the text form of a 32-byte SHA-256 digest.
        // A null string fails the property pattern, and uppercase 'A'-'F' are rejected, so a
        // 64-character digest written in uppercase throws trusted-payload-hash-invalid.
        if (trustedPayloadSha256 is not { Length: 64 } ||
            trustedPayloadSha256.Any(character =>
                character is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
            throw new PosFloorOpenOrderSnapshotMappingException(
                "trusted-payload-hash-invalid",
                "The authenticated POS order payload digest is invalid.");
        // Goes through the PosFloorOpenOrderV2 overload, which keeps the richer per-item fields.
        return MapOrder(trustedPayloadSha256, order);
    }

    /// <summary>
    /// Maps one open order out of a payload checked by the V1 validator. The steps run in a fixed
    /// order: digest over the exact bytes, then parse, then section and lookup checks. The parser
    /// therefore only sees bytes whose digest matched.
    /// </summary>
    public static PosOpenOrderSnapshot MapCanonicalPayloadWithTrustedDigest(
        ReadOnlyMemory<byte> canonicalPayloadUtf8,
        string expectedPayloadSha256,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion,
        string targetOrderStableSyncId)
    {
        // A digest mismatch throws payload-hash-mismatch before any JSON is read.
        EnsurePayloadHashMatches(canonicalPayloadUtf8.Span, expectedPayloadSha256);
        PosFloorPayloadV1 payload;
        try
        {
            // The validator binds the payload to the caller's business id, user-scope hash and
            // role version, so a payload built for another principal fails here.
            payload = PosFloorPayloadV1Validator.ParseAndValidate(
                canonicalPayloadUtf8,
                expectedBusinessId,
                expectedUserScopeSha256,
                expectedRoleVersion);
        }
        catch (Exception exception) when (
            exception is ArgumentException or System.Text.Json.JsonException)
        {
            // Only ArgumentException and JsonException are wrapped, with the original kept as the
            // inner exception. Any other exception type propagates unchanged.
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-payload-invalid",
                "The canonical POS floor payload is invalid for the active principal.",
                exception);
        }

        // A section that is not Available, or is Available with null data, cannot yield an order,
        // so both cases share one code.
        if (payload.OrderDetails.State != PosBundleSectionStateV1.Available ||
            payload.OrderDetails.Data is null)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-order-details-unavailable",
                "The signed POS floor order-details section is not available.");
        }

        // Ordinal match on the stable sync id. Take(2) stops after a second hit, which is enough
        // to tell zero, one and duplicate apart without scanning the rest of the list.
        var orders = payload.OrderDetails.Data.OpenOrders
            .Where(order => string.Equals(
                order.SyncId,
                targetOrderStableSyncId,
                StringComparison.Ordinal))
            .Take(2)
            .ToImmutableArray();
        // No match at all means the order is not in the signed floor.
        if (orders.Length == 0)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-order-not-found",
                "The requested order is absent from the signed POS floor payload.");
        }
        // Two hits mean the payload itself is malformed, so this case reuses the payload-invalid
        // code instead of a lookup code.
        if (orders.Length != 1)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-payload-invalid",
                "The signed POS floor payload contains a duplicate order identity.");
        }
        // The stamped digest is the one the bytes were just verified against.
        return MapOrder(expectedPayloadSha256, orders[0]);
    }

    /// <summary>
    /// Same pipeline as the V1 entry point, but on the V2 payload and with floor-v2 error codes.
    /// The result also carries the order's discount and commission history flags and one
    /// stock-reversal proof per item, in item order.
    /// </summary>
    public static PosOrderItemCancelSnapshot
        MapCanonicalPayloadWithTrustedDigestForItemCancel(
            ReadOnlyMemory<byte> canonicalPayloadUtf8,
            string expectedPayloadSha256,
            int expectedBusinessId,
            string expectedUserScopeSha256,
            int expectedRoleVersion,
            string targetOrderStableSyncId)
    {
        EnsurePayloadHashMatches(canonicalPayloadUtf8.Span, expectedPayloadSha256);
        PosFloorPayloadV2 payload;
        try
        {
            payload = PosFloorPayloadV2Validator.ParseAndValidate(
                canonicalPayloadUtf8,
                expectedBusinessId,
                expectedUserScopeSha256,
                expectedRoleVersion);
        }
        catch (Exception exception) when (
            exception is ArgumentException or System.Text.Json.JsonException)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v2-payload-invalid",
                "The canonical POS floor-v2 payload is invalid for the active principal.",
                exception);
        }

        if (payload.OrderDetails.State != PosBundleSectionStateV1.Available ||
            payload.OrderDetails.Data is null)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v2-order-details-unavailable",
                "The signed POS floor-v2 order-details section is not available.");
        }

        var orders = payload.OrderDetails.Data.OpenOrders
            .Where(order => string.Equals(
                order.SyncId,
                targetOrderStableSyncId,
                StringComparison.Ordinal))
            .Take(2)
            .ToImmutableArray();
        if (orders.Length == 0)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v2-order-not-found",
                "The requested order is absent from the signed POS floor-v2 payload.");
        }
        if (orders.Length != 1)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v2-payload-invalid",
                "The signed POS floor-v2 payload contains a duplicate order identity.");
        }
        // The items of this order are PosFloorOrderItemV2 values, since MapStockProof accepts only
        // that type.
        var order = orders[0];
        // The digest appears twice: on the outer snapshot and inside the mapped order.
        return new PosOrderItemCancelSnapshot(
            expectedPayloadSha256,
            MapOrder(expectedPayloadSha256, order),
            order.HasDiscountHistory,
            order.HasCommissionHistory,
            order.Items.Select(MapStockProof).ToImmutableArray(),
            false);
    }

    /// <summary>
    /// V3 form of the single-order mapping. It differs from the V1 entry point only in the
    /// validator it calls and in its floor-v3 error codes.
    /// </summary>
    public static PosOpenOrderSnapshot
        MapCanonicalFloorV3PayloadWithTrustedDigest(
            ReadOnlyMemory<byte> canonicalPayloadUtf8,
            string expectedPayloadSha256,
            int expectedBusinessId,
            string expectedUserScopeSha256,
            int expectedRoleVersion,
            string targetOrderStableSyncId)
    {
        EnsurePayloadHashMatches(canonicalPayloadUtf8.Span, expectedPayloadSha256);
        PosFloorPayloadV3 payload;
        try
        {
            payload = PosFloorPayloadV3Validator.ParseAndValidate(
                canonicalPayloadUtf8,
                expectedBusinessId,
                expectedUserScopeSha256,
                expectedRoleVersion);
        }
        catch (Exception exception) when (
            exception is ArgumentException or System.Text.Json.JsonException)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v3-payload-invalid",
                "The canonical POS floor-v3 payload is invalid for the active principal.",
                exception);
        }

        if (payload.OrderDetails.State != PosBundleSectionStateV1.Available ||
            payload.OrderDetails.Data is null)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v3-order-details-unavailable",
                "The signed POS floor-v3 order-details section is not available.");
        }

        var orders = payload.OrderDetails.Data.OpenOrders
            .Where(order => string.Equals(
                order.SyncId,
                targetOrderStableSyncId,
                StringComparison.Ordinal))
            .Take(2)
            .ToImmutableArray();
        if (orders.Length == 0)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v3-order-not-found",
                "The requested order is absent from the signed POS floor-v3 payload.");
        }
        if (orders.Length != 1)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v3-payload-invalid",
                "The signed POS floor-v3 payload contains a duplicate order identity.");
        }
        return MapOrder(expectedPayloadSha256, orders[0]);
    }

    /// <summary>
    /// Builds the state a table move needs from one verified V3 payload: the source order, the
    /// table it currently sits on and the target table.
    /// </summary>
    public static PosOrderTableMoveSnapshot
        MapCanonicalPayloadWithTrustedDigestForTableMove(
            ReadOnlyMemory<byte> canonicalPayloadUtf8,
            string expectedPayloadSha256,
            int expectedBusinessId,
            string expectedUserScopeSha256,
            int expectedRoleVersion,
            string sourceOrderStableSyncId,
            string targetTableStableSyncId)
    {
        // Blank ids are rejected with ArgumentException before any hashing, and this exception is
        // not wrapped into the mapping exception.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceOrderStableSyncId);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetTableStableSyncId);
        EnsurePayloadHashMatches(canonicalPayloadUtf8.Span, expectedPayloadSha256);
        PosFloorPayloadV3 payload;
        try
        {
            payload = PosFloorPayloadV3Validator.ParseAndValidate(
                canonicalPayloadUtf8,
                expectedBusinessId,
                expectedUserScopeSha256,
                expectedRoleVersion);
        }
        catch (Exception exception) when (
            exception is ArgumentException or System.Text.Json.JsonException)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v3-payload-invalid",
                "The canonical POS floor-v3 payload is invalid for the active principal.",
                exception);
        }
        // The move needs both the board (tables) and the order-details section, so either one
        // missing fails with a single code.
        if (payload.Board.State != PosBundleSectionStateV1.Available ||
            payload.Board.Data is null ||
            payload.OrderDetails.State != PosBundleSectionStateV1.Available ||
            payload.OrderDetails.Data is null)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v3-table-move-sections-unavailable",
                "The signed POS floor-v3 board and order details are required.");
        }

        // The source order must occur exactly once in order details.
        var order = RequireSingle(
            payload.OrderDetails.Data.OpenOrders,
            item => item.SyncId,
            sourceOrderStableSyncId,
            "floor-v3-order-not-found");
        // The source table is taken from the order's own binding, not supplied by the caller. An
        // order whose TableSyncId is null has no source table and throws.
        var sourceTableSyncId = order.TableSyncId ??
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v3-source-table-binding-missing",
                "The source order is not bound to a table.");
        // RequireSingle also rejects a table id that appears twice on the board.
        var sourceTable = RequireSingle(
            payload.Board.Data.Tables,
            item => item.SyncId,
            sourceTableSyncId,
            "floor-v3-source-table-not-found");
        // The target table is only looked up here. Its occupancy is copied into the snapshot as
        // is, and this method makes no check on it.
        var targetTable = RequireSingle(
            payload.Board.Data.Tables,
            item => item.SyncId,
            targetTableStableSyncId,
            "floor-v3-target-table-not-found");
        // The two sections must agree: the source table must name this exact order as active and
        // record the same order version. For example, order version 7 against a table showing
        // version 6 throws floor-v3-source-binding-invalid.
        if (!string.Equals(
                sourceTable.ActiveOrderSyncId,
                order.SyncId,
                StringComparison.Ordinal) ||
            sourceTable.OrderVersion != order.Version)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v3-source-binding-invalid",
                "The source table binding does not match the exact order.");
        }
        return new PosOrderTableMoveSnapshot(
            expectedPayloadSha256,
            MapOrder(expectedPayloadSha256, order),
            MapTable(sourceTable),
            MapTable(targetTable));
    }

    /// <summary>
    /// Reads one table's occupancy from the V3 board. Order details are neither required nor
    /// consulted.
    /// </summary>
    public static PosTableOperationalStateSnapshot
        MapCanonicalPayloadWithTrustedDigestForTableState(
            ReadOnlyMemory<byte> canonicalPayloadUtf8,
            string expectedPayloadSha256,
            int expectedBusinessId,
            string expectedUserScopeSha256,
            int expectedRoleVersion,
            string tableStableSyncId)
    {
        // Hash first, then parse, as in the other entry points.
        EnsurePayloadHashMatches(canonicalPayloadUtf8.Span, expectedPayloadSha256);
        PosFloorPayloadV3 payload;
        try
        {
            payload = PosFloorPayloadV3Validator.ParseAndValidate(
                canonicalPayloadUtf8, expectedBusinessId,
                expectedUserScopeSha256, expectedRoleVersion);
        }
        catch (Exception exception) when (
            exception is ArgumentException or
                System.Text.Json.JsonException)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v3-payload-invalid",
                "The canonical POS floor-v3 payload is invalid.",
                exception);
        }
        // Only the board section is required on this path.
        if (payload.Board.State != PosBundleSectionStateV1.Available ||
            payload.Board.Data is null)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v3-board-unavailable",
                "The signed POS floor-v3 board is required.");
        }
        var table = RequireSingle(
            payload.Board.Data.Tables, item => item.SyncId, tableStableSyncId,
            "floor-v3-table-not-found");
        return new PosTableOperationalStateSnapshot(
            expectedPayloadSha256, MapTable(table));
    }

    /// <summary>
    /// A merge takes all four ids from the caller, whereas a move derives its source table from the
    /// order. All six cross-links between them are then verified.
    /// </summary>
    public static PosOrderMergeSnapshot
        MapCanonicalPayloadWithTrustedDigestForTableMerge(
            ReadOnlyMemory<byte> canonicalPayloadUtf8,
            string expectedPayloadSha256,
            int expectedBusinessId,
            string expectedUserScopeSha256,
            int expectedRoleVersion,
            string sourceOrderStableSyncId,
            string targetOrderStableSyncId,
            string sourceTableStableSyncId,
            string targetTableStableSyncId)
    {
        // Blank ids fail with plain ArgumentException before the payload is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceOrderStableSyncId);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetOrderStableSyncId);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceTableStableSyncId);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetTableStableSyncId);
        EnsurePayloadHashMatches(canonicalPayloadUtf8.Span, expectedPayloadSha256);
        PosFloorPayloadV3 payload;
        try
        {
            payload = PosFloorPayloadV3Validator.ParseAndValidate(
                canonicalPayloadUtf8, expectedBusinessId,
                expectedUserScopeSha256, expectedRoleVersion);
        }
        catch (Exception exception) when (
            exception is ArgumentException or
                System.Text.Json.JsonException)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v3-payload-invalid",
                "The canonical POS floor-v3 merge payload is invalid.",
                exception);
        }
        // A merge reads both sections, so either one being unavailable fails the call.
        if (payload.Board.State != PosBundleSectionStateV1.Available ||
            payload.Board.Data is null ||
            payload.OrderDetails.State != PosBundleSectionStateV1.Available ||
            payload.OrderDetails.Data is null)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v3-table-merge-sections-unavailable",
                "The signed board and order details are required.");
        }
        // The lookups run in this order, so the first identity that is missing decides the
        // not-found code.
        var source = RequireSingle(
            payload.OrderDetails.Data.OpenOrders, item => item.SyncId,
            sourceOrderStableSyncId, "floor-v3-source-order-not-found");
        var target = RequireSingle(
            payload.OrderDetails.Data.OpenOrders, item => item.SyncId,
            targetOrderStableSyncId, "floor-v3-target-order-not-found");
        var sourceTable = RequireSingle(
            payload.Board.Data.Tables, item => item.SyncId,
            sourceTableStableSyncId, "floor-v3-source-table-not-found");
        var targetTable = RequireSingle(
            payload.Board.Data.Tables, item => item.SyncId,
            targetTableStableSyncId, "floor-v3-target-table-not-found");
        // In C#, == on strings compares ordinally. Each order must point at its table, each table
        // must name its order as active, and both sides must agree on the version. A single
        // mismatch anywhere throws the one binding code.
        if (source.TableSyncId != sourceTable.SyncId ||
            target.TableSyncId != targetTable.SyncId ||
            sourceTable.ActiveOrderSyncId != source.SyncId ||
            targetTable.ActiveOrderSyncId != target.SyncId ||
            sourceTable.OrderVersion != source.Version ||
            targetTable.OrderVersion != target.Version)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v3-order-table-binding-invalid",
                "The occupied order/table bindings are not exact.");
        }
        // Each side keeps its notes next to the mapped order. The third PosOrderMergeOrderState
        // argument is null on both sides here.
        return new PosOrderMergeSnapshot(expectedPayloadSha256,
            new PosOrderMergeOrderState(
                MapOrder(expectedPayloadSha256, source), source.Notes,
                null),
            new PosOrderMergeOrderState(
                MapOrder(expectedPayloadSha256, target), target.Notes,
                null),
            MapTable(sourceTable), MapTable(targetTable));
    }

    /// <summary>
    /// Maps the note-edit view of one V2 order: sync id, version, status and notes. The stored note
    /// text must be canonical.
    /// </summary>
    public static PosOrderNoteSnapshot
        MapCanonicalPayloadWithTrustedDigestForOrderNote(
            ReadOnlyMemory<byte> canonicalPayloadUtf8,
            string expectedPayloadSha256,
            int expectedBusinessId,
            string expectedUserScopeSha256,
            int expectedRoleVersion,
            string targetOrderStableSyncId)
    {
        EnsurePayloadHashMatches(canonicalPayloadUtf8.Span, expectedPayloadSha256);
        PosFloorPayloadV2 payload;
        try
        {
            payload = PosFloorPayloadV2Validator.ParseAndValidate(
                canonicalPayloadUtf8, expectedBusinessId,
                expectedUserScopeSha256, expectedRoleVersion);
        }
        catch (Exception exception) when (
            exception is ArgumentException or System.Text.Json.JsonException)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v2-payload-invalid",
                "The canonical POS floor-v2 payload is invalid for the active principal.",
                exception);
        }
        // Here a missing order-details section turns into not-found: null Data gives an empty
        // array, and the section State is not read.
        var orders = payload.OrderDetails.Data?.OpenOrders.Where(order =>
            string.Equals(
                order.SyncId, targetOrderStableSyncId, StringComparison.Ordinal))
            .Take(2).ToArray() ?? [];
        if (orders.Length == 0)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v2-order-not-found",
                "The requested order is absent from the floor.");
        }
        if (orders.Length != 1)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v2-payload-invalid",
                "The floor contains duplicate order identity.");
        }
        var order = orders[0];
        // Canonical form is decided by PosNoteTextV1.IsCanonical. A stored note that fails it is
        // reported as a malformed payload.
        if (!PosNoteTextV1.IsCanonical(order.Notes))
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v2-payload-invalid",
                "The floor order note is not canonical.");
        }
        // PosOrderNoteAuthoritySnapshot is built with false on every call of this method.
        return new PosOrderNoteSnapshot(
            expectedPayloadSha256, order.SyncId, order.Version, order.Status,
            order.Notes, new PosOrderNoteAuthoritySnapshot(false));
    }

    /// <summary>
    /// Core order projection. The V2 overload also ends up here, through its down-converted copy.
    /// </summary>
    private static PosOpenOrderSnapshot MapOrder(
        string payloadSha256,
        PosFloorOpenOrderV1 order)
    {
        // Payments, refunds and applied campaigns become presence flags only. For example, an
        // order with two payments and no refunds gives true and false. Items go through the V1
        // MapItem overload.
        return new(
            payloadSha256,
            order.SyncId,
            order.Version,
            order.TableSyncId,
            order.OrderType,
            order.Status,
            order.Currency,
            order.TotalAmount,
            order.DiscountAmount,
            order.TaxAmount,
            order.FinalAmount,
            order.AmountPaid,
            order.AmountDue,
            order.ChangeAmount,
            order.IsPrePaid,
            order.DeliveryOperational.DeliveryStatus,
            order.DeliveryOperational.IsWorkflowBypassed,
            order.Payments.Length > 0,
            order.Refunds.Length > 0,
            order.AppliedCampaigns.Length > 0,
            order.Items.Select(MapItem).ToImmutableArray(),
            order.DeliveryOperational.IsActuallyDelivered);
    }

    /// <summary>
    /// V1 items carry no version, so Version is fixed at 1. The complimentary, tax-percentage, held
    /// and fired fields are left out of this call.
    /// </summary>
    private static PosOpenOrderItemSnapshot MapItem(PosFloorOrderItemV1 item)
    {
        // The option extra total is the sum of the options' ExtraPrice values. Options at 0.50 and
        // 1.25 give 1.75, and an item with no options gives zero.
        return new(
            item.SyncId,
            item.Quantity,
            item.QuantityPaid,
            item.TotalPrice,
            item.Status,
            item.PreparationStatus,
            item.IsPreparationWorkflowBypassed,
            item.ProductSyncId,
            item.DisplayName,
            item.VariantSyncId,
            null, /* VariantName — floor snapshot carries no variant label */
            item.Options.Select(option => new PosOrderCreateSelectedOptionResult(
                    option.OptionGroupSyncId,
                    option.OptionGroupName,
                    option.OptionSyncId,
                    option.Name,
                    option.ExtraPrice))
                .ToImmutableArray(),
            item.UnitPrice,
            item.Options.Sum(option => option.ExtraPrice),
            item.Notes,
            item.CreatedAtUtc,
            item.MenuSyncId,
            item.ExtraCharge,
            Version: 1,
            item.MenuItemSyncId,
            item.MenuItemInstanceIndex,
            item.MenuInstance,
            item.MenuItemSelectionType,
            item.MenuChoiceGroupName);
    }

    /// <summary>
    /// Same projection as the V1 overload, plus the item's own version, complimentary pricing, tax
    /// percentage, held flag and fired time.
    /// </summary>
    private static PosOpenOrderItemSnapshot MapItem(PosFloorOrderItemV2 item)
    {
        return new(
            item.SyncId,
            item.Quantity,
            item.QuantityPaid,
            item.TotalPrice,
            item.Status,
            item.PreparationStatus,
            item.IsPreparationWorkflowBypassed,
            item.ProductSyncId,
            item.DisplayName,
            item.VariantSyncId,
            null, /* VariantName — floor snapshot carries no variant label */
            item.Options.Select(option => new PosOrderCreateSelectedOptionResult(
                    option.OptionGroupSyncId,
                    option.OptionGroupName,
                    option.OptionSyncId,
                    option.Name,
                    option.ExtraPrice))
                .ToImmutableArray(),
            item.UnitPrice,
            item.Options.Sum(option => option.ExtraPrice),
            item.Notes,
            item.CreatedAtUtc,
            item.MenuSyncId,
            item.ExtraCharge,
            item.Version,
            item.MenuItemSyncId,
            item.MenuItemInstanceIndex,
            item.MenuInstance,
            item.MenuItemSelectionType,
            item.MenuChoiceGroupName,
            MapComplimentary(item),
            item.TaxPercentage,
            item.IsHeld,
            item.FiredAtUtc);
    }

    /// <summary>
    /// Returns null when the item has no complimentary pricing.
    /// </summary>
    private static PosOpenOrderItemComplimentarySnapshot? MapComplimentary(
        PosFloorOrderItemV2 item)
    {
        var complimentary = item.Complimentary;
        if (complimentary is null)
        {
            return null;
        }

        // Complimentary option prices are indexed by StableReadKey using ordinal comparison.
        // ToDictionary throws ArgumentException if two complimentary options share a key.
        var prices = complimentary.Options.ToDictionary(
            option => option.StableReadKey,
            option => option.ExtraPrice,
            StringComparer.Ordinal);
        // Option identities and names come from the item's own options, kept in their order, while
        // each price comes from the complimentary set by StableReadKey. An item option with no
        // matching key makes the indexer throw KeyNotFoundException.
        return new PosOpenOrderItemComplimentarySnapshot(
            complimentary.UnitPrice,
            complimentary.ExtraCharge,
            item.Options.Select(option => new PosOrderCreateSelectedOptionResult(
                    option.OptionGroupSyncId,
                    option.OptionGroupName,
                    option.OptionSyncId,
                    option.Name,
                    prices[option.StableReadKey]))
                .ToImmutableArray(),
            complimentary.TotalPrice);
    }

    /// <summary>
    /// Reuses the V1 order mapping for the order-level fields by first copying the V2 order into a
    /// PosFloorOpenOrderV1.
    /// </summary>
    private static PosOpenOrderSnapshot MapOrder(
        string payloadSha256,
        PosFloorOpenOrderV2 order)
    {
        // The V2 items are down-converted here only to fill the V1 record's item list.
        var minimum = new PosFloorOpenOrderV1(
            order.SyncId,
            order.TableSyncId,
            order.OrderNumber,
            order.OrderType,
            order.Status,
            order.Currency,
            order.TotalAmount,
            order.DiscountAmount,
            order.TaxAmount,
            order.FinalAmount,
            order.AmountPaid,
            order.AmountDue,
            order.ChangeAmount,
            order.RefundDueAmount,
            order.IsPrePaid,
            order.Version,
            order.Notes,
            order.CreatedAtUtc,
            order.UpdatedAtUtc,
            order.Items.Select(item => new PosFloorOrderItemV1(
                    item.SyncId,
                    item.ProductSyncId,
                    item.MenuSyncId,
                    item.VariantSyncId,
                    item.DisplayName,
                    item.UnitPrice,
                    item.Quantity,
                    item.QuantityPaid,
                    item.TotalPrice,
                    item.ExtraCharge,
                    item.Status,
                    item.PreparationStatus,
                    item.IsPreparationWorkflowBypassed,
                    item.Notes,
                    item.CreatedAtUtc,
                    item.Options,
                    item.MenuItemSyncId,
                    item.MenuItemInstanceIndex,
                    item.MenuInstance,
                    item.MenuItemSelectionType,
                    item.MenuChoiceGroupName))
                .ToImmutableArray(),
            order.Payments,
            order.Refunds,
            order.AppliedCampaigns,
            order.DeliveryOperational);

        // The with expression replaces the V1-mapped items with the V2 mapping. As a result, the
        // item versions fixed at 1 and the missing complimentary data of the V1 path never reach
        // the returned snapshot.
        return MapOrder(payloadSha256, minimum) with
        {
            Items = order.Items.Select(MapItem).ToImmutableArray(),
        };
    }

    /// <summary>
    /// Builds one proof per item, keyed by the item sync id. Each entry's target kind, target id,
    /// stock unit and quantity per sold unit are copied in their order.
    /// </summary>
    private static PosStockReversalProofSnapshot MapStockProof(
        PosFloorOrderItemV2 item)
    {
        return new(
            item.SyncId,
            item.StockReversalProof.Kind,
            item.StockReversalProof.Entries.Select(entry =>
                    new PosStockReversalComponentSnapshot(
                        entry.TargetKind,
                        entry.TargetSyncId,
                        entry.StockUnitSyncId,
                        entry.QuantityPerSoldUnit))
                .ToImmutableArray());
    }

    /// <summary>
    /// Copies the table's id, occupancy version, active and closed flags, status and active order
    /// id, with no validation.
    /// </summary>
    private static PosTableOccupancySnapshot MapTable(
        PosFloorTableV3 table)
    {
        return new(
            table.SyncId,
            table.OccupancyVersion,
            table.IsActive,
            table.IsClosed,
            table.Status,
            table.ActiveOrderSyncId);
    }

    /// <summary>
    /// Exactly-one lookup used by the V3 paths, with the same Take(2) approach as the inline
    /// searches. Only the not-found code varies by caller. A duplicate always yields
    /// floor-v3-payload-invalid.
    /// </summary>
    private static T RequireSingle<T>(
        IEnumerable<T> source,
        Func<T, string> identity,
        string expectedIdentity,
        string missingCode)
    {
        var values = source.Where(item => string.Equals(
            identity(item),
            expectedIdentity,
            StringComparison.Ordinal)).Take(2).ToArray();
        // An empty source, or one with no ordinal match, ends here with the caller's code.
        if (values.Length == 0)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                missingCode,
                "The requested identity is absent from the signed POS floor-v3 payload.");
        }
        if (values.Length != 1)
        {
            throw new PosFloorOpenOrderSnapshotMappingException(
                "floor-v3-payload-invalid",
                "The signed POS floor-v3 payload contains a duplicate identity.");
        }
        return values[0];
    }

    /// <summary>
    /// Hashing and the digest-format check are left to TrustedCanonicalPayloadDigest.Validate. This
    /// method only turns its status into a mapping exception.
    /// </summary>
    private static void EnsurePayloadHashMatches(
        ReadOnlySpan<byte> canonicalPayloadUtf8,
        string expectedPayloadSha256)
    {
        var digestStatus = TrustedCanonicalPayloadDigest.Validate(
            canonicalPayloadUtf8,
            expectedPayloadSha256);
        if (digestStatus == TrustedCanonicalPayloadDigestStatus.Valid)
        {
            return;
        }
        // PayloadMismatch gets its own code. InvalidExpectedDigest and any other status that is
        // not Valid fall back to payload-hash-invalid.
        throw digestStatus switch
        {
            TrustedCanonicalPayloadDigestStatus.InvalidExpectedDigest =>
                new PosFloorOpenOrderSnapshotMappingException(
                    "payload-hash-invalid",
                    "The expected POS floor payload hash is not canonical."),
            TrustedCanonicalPayloadDigestStatus.PayloadMismatch =>
                new PosFloorOpenOrderSnapshotMappingException(
                    "payload-hash-mismatch",
                    "The POS floor payload does not match its verified digest."),
            _ => new PosFloorOpenOrderSnapshotMappingException(
                "payload-hash-invalid",
                "The expected POS floor payload hash is not canonical."),
        };
    }
}

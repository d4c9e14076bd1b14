/*
 * Checks a canonical UTF-8 JSON command payload against its command type and against the aggregate
 * id and expected version carried by the transport. Validate sends five command types to their
 * payload types' own Parse methods on the raw bytes. For the other listed types it parses a
 * JsonDocument once and runs a per-type delegate over the root element; it returns without any
 * check for types it does not list. The per-type validators share helpers. RequireExactObjectShape
 * pins the exact property set, ValidateAggregateBinding ties orderSyncId and expectedOrderVersion
 * to the transport values, and the Required and Normalize helpers reject any value whose canonical
 * form differs from what was sent.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Holds no mutable state: the static arrays and the constant are only read, and every check is a
/// static method that either returns or throws.
/// </summary>
internal static class HybridEdgePosCommandPayloadValidatorV2
{
    /// <summary>
    /// Routes the payload to the checks of its command type and binds it to the transport
    /// aggregate id and expected version. Types without payload checks here are left to their
    /// kernels. Every failure is an ArgumentException.
    /// </summary>
    internal static void Validate(
        HybridEdgePosCommandDescriptorV2 descriptor,
        ReadOnlySpan<byte> canonicalPayloadJsonUtf8,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        // ArgumentNullException derives from ArgumentException, so a null descriptor still
        // surfaces as an argument failure.
        ArgumentNullException.ThrowIfNull(descriptor);
        // These five types are parsed from the raw span by their own payload types and never reach
        // the JsonDocument path below. The early returns keep the delegate lookup from running for
        // them.
        switch (descriptor.CommandType)
        {
            case "inventory.order-stock-lifecycle":
                ValidateInventoryOrderLifecycle(canonicalPayloadJsonUtf8, aggregateId, expectedAggregateVersion);
                return;
            case "low-stock.acknowledgement":
                ValidateLowStockAcknowledgement(canonicalPayloadJsonUtf8, aggregateId, expectedAggregateVersion);
                return;
            case "catalog.product-sold-out-set":
                ValidateProductSoldOut(canonicalPayloadJsonUtf8, aggregateId, expectedAggregateVersion);
                return;
            case "purchase-document.post":
                ValidatePurchaseDocumentPost(canonicalPayloadJsonUtf8, aggregateId, expectedAggregateVersion);
                return;
            case "purchase-order.lifecycle":
                ValidatePurchaseOrderLifecycle(canonicalPayloadJsonUtf8, aggregateId, expectedAggregateVersion);
                return;
        }

        // Each lambda captures aggregateId and expectedAggregateVersion so that every entry fits a
        // single Action<JsonElement>. The discount entries also capture the descriptor's contract
        // version, which chooses between the V1 and V2 property sets.
        Action<JsonElement>? validate = descriptor.CommandType switch
        {
            "order.item-added" => root => ValidateOrderItemAdded(root, aggregateId, expectedAggregateVersion),
            "order.item-cancelled" => root => ValidateOrderItemCancelled(root, aggregateId, expectedAggregateVersion),
            "order.item-quantity-updated" => root => ValidateOrderItemQuantityUpdated(root, aggregateId, expectedAggregateVersion),
            "order.item-note-updated" => root => ValidateOrderItemNoteUpdated(root, aggregateId, expectedAggregateVersion),
            "order.note-updated" => root => ValidateOrderNoteUpdated(root, aggregateId, expectedAggregateVersion),
            "order.items-fired" => root => ValidateOrderItemsFired(root, aggregateId, expectedAggregateVersion),
            "order.items-moved" => root => ValidateOrderItemsMoved(root, aggregateId, expectedAggregateVersion),
            "order.guest-count-set" => root => ValidateOrderGuestCountSet(root, aggregateId, expectedAggregateVersion),
            "order.table-move-requested" => root => ValidateOrderTableMove(root, aggregateId, expectedAggregateVersion),
            "order.table-merge-requested" => root => ValidateOrderTableMerge(root, aggregateId, expectedAggregateVersion),
            "table.operational-state-changed" => root => ValidateTableOperationalState(root, aggregateId, expectedAggregateVersion),
            "order.discount-applied" => root => ValidateOrderDiscountApplied(
                root, aggregateId, expectedAggregateVersion, descriptor.CommandContractVersion),
            "order.discount-reversed" => root => ValidateOrderDiscountReversed(
                root, aggregateId, expectedAggregateVersion, descriptor.CommandContractVersion),
            "payment.manual-created" => root => HybridEdgePosPaymentCommandPayloadValidatorV2.ValidateManual(
                root, aggregateId, expectedAggregateVersion),
            "payment.cash-created" => root => HybridEdgePosPaymentCommandPayloadValidatorV2.ValidateCash(
                root, aggregateId, expectedAggregateVersion),
            _ => null
        };
        if (validate is null)
        {
            // A null delegate means no payload check exists in this class, and the bytes are not
            // parsed as JSON at all.
            return;
        }

        try
        {
            // The span is copied to an array because JsonDocument.Parse takes memory rather than a
            // span. The using disposes the document, which returns its pooled buffers, after the
            // delegate has finished.
            using var document = JsonDocument.Parse(canonicalPayloadJsonUtf8.ToArray());
            // The delegate runs inside the try so that GetProperty on a missing name
            // (KeyNotFoundException) or on a non-object (InvalidOperationException), and malformed
            // JSON (JsonException), are converted below.
            validate(document.RootElement);
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or
            InvalidOperationException or KeyNotFoundException or FormatException or OverflowException)
        {
            // The filter does not list ArgumentException, so the helpers' own ArgumentExceptions
            // pass through unchanged with their specific messages. Only the listed parser and
            // reader exceptions are wrapped, keeping the original as the inner exception.
            throw new ArgumentException(
                "The command payload is invalid.",
                nameof(canonicalPayloadJsonUtf8),
                exception);
        }
    }

#pragma warning disable S1144
    /// <summary>
    /// Property-name sets for RequireExactObjectShape, which tests membership with Contains, so the
    /// order of the names does not affect the check.
    /// </summary>
    private static readonly string[] ItemAddRootProperties =
        ["expectedOrderVersion", "items", "orderSyncId"];

    private static readonly string[] ItemAddItemProperties =
        ["notes", "optionStableSyncIds", "orderItemSyncId", "productStableSyncId", "quantity", "variantStableSyncId"];

    /// <summary>
    /// Chosen by ValidateItem only when the item carries extraCharge, so the property is optional
    /// but never unknown.
    /// </summary>
    private static readonly string[] ItemAddItemPropertiesWithExtraCharge =
        ["extraCharge", "notes", "optionStableSyncIds", "orderItemSyncId", "productStableSyncId", "quantity", "variantStableSyncId"];

    private static readonly string[] ItemCancelRootProperties =
        ["expectedOrderVersion", "items", "orderSyncId"];

    /// <summary>
    /// Used by ValidateOrderItemCancelled only when fullOrderCancellation is present and true.
    /// </summary>
    private static readonly string[] FullOrderItemCancelRootProperties =
        ["expectedOrderVersion", "fullOrderCancellation", "items", "orderSyncId"];

    private static readonly string[] ItemCancelItemProperties =
        ["cancelledQuantity", "notes", "orderItemSyncId", "reason"];

    private static readonly string[] ItemQuantityRootProperties =
        ["expectedOrderVersion", "items", "orderSyncId"];

    private static readonly string[] ItemQuantityItemProperties =
        ["orderItemSyncId", "quantity"];

    private static readonly string[] ItemNoteRootProperties =
        ["expectedOrderVersion", "items", "orderSyncId"];

    private static readonly string[] ItemNoteItemProperties =
        ["notes", "orderItemSyncId"];

    private static readonly string[] OrderNoteRootProperties =
        ["expectedOrderVersion", "notes", "orderSyncId"];

    /// <summary>
    /// Root property set for the table-state command, bound through tableSyncId and
    /// expectedTableVersion rather than orderSyncId.
    /// </summary>
    private static readonly string[] TableOperationalStateRootProperties =
        ["expectedFloorSha256", "expectedTableVersion", "tableSyncId", "targetState"];

    /// <summary>
    /// Root property set for a table move: one order, two tables, three expected versions and a
    /// floor hash.
    /// </summary>
    private static readonly string[] OrderTableMoveRootProperties =
    [
        "expectedFloorSha256",
        "expectedOrderVersion",
        "expectedSourceTableOccupancyVersion",
        "expectedTargetTableOccupancyVersion",
        "orderSyncId",
        "sourceTableSyncId",
        "targetTableSyncId"
    ];

    /// <summary>
    /// Root property set for a table merge: two orders and two tables, each with its own expected
    /// version, plus a floor hash.
    /// </summary>
    private static readonly string[] OrderTableMergeRootProperties =
    [
        "expectedFloorSha256",
        "expectedSourceOrderVersion",
        "expectedSourceTableOccupancyVersion",
        "expectedTargetOrderVersion",
        "expectedTargetTableOccupancyVersion",
        "sourceOrderSyncId",
        "sourceTableSyncId",
        "targetOrderSyncId",
        "targetTableSyncId"
    ];

    /// <summary>
    /// Contract version 1 of discount apply has no priorClaims property.
    /// </summary>
    private static readonly string[] OrderDiscountApplyRootPropertiesV1 =
        [
            "amount", "discountType", "expectedOrderVersion", "orderSyncId", "percentValue", "reason"];

    /// <summary>
    /// Contract version 2 adds priorClaims, which ValidateDiscountPriorClaims parses.
    /// RequireDiscountObjectShape may also allow currentDiscountOrder on top of this set.
    /// </summary>
    private static readonly string[] OrderDiscountApplyRootPropertiesV2 =
        [
            "amount", "discountType", "expectedOrderVersion", "orderSyncId", "percentValue", "priorClaims", "reason"];

    private static readonly string[] OrderDiscountReverseRootPropertiesV1 =
        ["discountSourceOperationId", "expectedOrderVersion", "orderSyncId", "reason"];

    /// <summary>
    /// Version 2 of discount reverse, with priorClaims added to the V1 set.
    /// </summary>
    private static readonly string[] OrderDiscountReverseRootPropertiesV2 =
        ["discountSourceOperationId", "expectedOrderVersion", "orderSyncId", "priorClaims", "reason"];

    /// <summary>
    /// Checks run in order: shape, order binding, prior claims when the contract is version 2, then
    /// the discount values and the reason. An earlier failure therefore hides any later one.
    /// </summary>
    private static void ValidateOrderDiscountApplied(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion,
        int commandContractVersion)
    {
        RequireDiscountObjectShape(
            root,
            commandContractVersion,
            OrderDiscountApplyRootPropertiesV1,
            OrderDiscountApplyRootPropertiesV2);
        ValidateAggregateBinding(root, aggregateId, expectedAggregateVersion);
        ValidateDiscountPriorClaims(root, aggregateId, expectedAggregateVersion, commandContractVersion);
        var discountType = RequiredString(root, "discountType");
        var amount = RequiredDecimal(root, "amount");
        var percentValue = OptionalDecimal(root, "percentValue");
        // && binds tighter than ||, so each type has its own clause. Amount needs 0 < amount ≤
        // 9999999.99, a stored scale of at most 2 and a null percentValue. Percent needs amount 0
        // and 0 < percentValue ≤ 100 with a stored scale of at most 4. For example, Amount 12.50
        // passes, but Amount 10.000 fails because its scale is 3, even though it equals 10.
        bool invalid = string.Equals(discountType, "Amount", StringComparison.Ordinal)
            && (amount <= 0m || amount > 9999999.99m || MoneyScale(amount) > 2 || percentValue.HasValue)
            || string.Equals(discountType, "Percent", StringComparison.Ordinal)
            && (amount != 0m || percentValue is null or <= 0m or > 100m || MoneyScale(percentValue.Value) > 4);
        // A discountType other than the two names, including a different letter case, leaves
        // invalid false, so this second test is what rejects it.
        if (invalid || (!string.Equals(discountType, "Amount", StringComparison.Ordinal)
            && !string.Equals(discountType, "Percent", StringComparison.Ordinal)))
            throw new ArgumentException("The order-discount apply payload discount is invalid.", nameof(root));
        // The reason must exist; a JSON null is accepted by ValidateDiscountReason.
        ValidateDiscountReason(root.GetProperty("reason"));
    }

    /// <summary>
    /// The aggregate here is the table. Its id is a canonical guid string rather than a stable id,
    /// so it is read with NormalizeRequiredGuid instead of ValidateAggregateBinding.
    /// </summary>
    private static void ValidateTableOperationalState(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        RequireExactObjectShape(root, TableOperationalStateRootProperties);
        var tableId = NormalizeRequiredGuid(root, "tableSyncId");
        var expectedTableVersion = RequiredInt64(root, "expectedTableVersion");
        var expectedFloorSha = RequiredString(root, "expectedFloorSha256");
        var targetState = RequiredString(root, "targetState");
        // The version must lie between 1 and long.MaxValue - 1 and equal the transport version; a
        // null transport version never matches. The floor hash must be 64 lowercase hex
        // characters, and targetState is matched case-sensitively against three names.
        if (!string.Equals(tableId, aggregateId, StringComparison.Ordinal)
            || expectedTableVersion is <= 0 or long.MaxValue
            || expectedTableVersion != expectedAggregateVersion
            || expectedFloorSha.Length != 64
            || expectedFloorSha.Any(character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            || targetState is not ("Free" or "Reserved" or "Closed"))
        {
            throw new ArgumentException(
                "The table-state payload does not match its aggregate binding.",
                nameof(root));
        }
    }

    /// <summary>
    /// Only the order id and the order version are bound to the transport values. The two table
    /// occupancy versions are only range-checked.
    /// </summary>
    private static void ValidateOrderTableMove(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        RequireExactObjectShape(root, OrderTableMoveRootProperties);
        var orderId = NormalizeRequiredGuid(root, "orderSyncId");
        var sourceTableId = NormalizeRequiredGuid(root, "sourceTableSyncId");
        var targetTableId = NormalizeRequiredGuid(root, "targetTableSyncId");
        var expectedOrderVersion = RequiredInt64(root, "expectedOrderVersion");
        var sourceOccupancyVersion = RequiredInt64(root, "expectedSourceTableOccupancyVersion");
        var targetOccupancyVersion = RequiredInt64(root, "expectedTargetTableOccupancyVersion");
        // Moving a table onto itself is rejected because the two table ids are compared after both
        // have passed the canonical guid check.
        if (!string.Equals(orderId, aggregateId, StringComparison.Ordinal)
            || expectedOrderVersion != expectedAggregateVersion
            || !IsAdvanceableVersion(expectedOrderVersion)
            || !IsAdvanceableVersion(sourceOccupancyVersion)
            || !IsAdvanceableVersion(targetOccupancyVersion)
            || string.Equals(sourceTableId, targetTableId, StringComparison.Ordinal)
            || !IsLowercaseSha256(RequiredString(root, "expectedFloorSha256")))
        {
            throw new ArgumentException(
                "The table-move payload does not match its aggregate binding.",
                nameof(root));
        }
    }

    /// <summary>
    /// The source order is the aggregate. The target order and both tables are only checked for
    /// form, range and distinctness.
    /// </summary>
    private static void ValidateOrderTableMerge(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        RequireExactObjectShape(root, OrderTableMergeRootProperties);
        var sourceOrderId = NormalizeRequiredGuid(root, "sourceOrderSyncId");
        var targetOrderId = NormalizeRequiredGuid(root, "targetOrderSyncId");
        var sourceTableId = NormalizeRequiredGuid(root, "sourceTableSyncId");
        var targetTableId = NormalizeRequiredGuid(root, "targetTableSyncId");
        var sourceOrderVersion = RequiredInt64(root, "expectedSourceOrderVersion");
        // All four expected versions must be advanceable, not only the source order version that
        // is bound to the transport.
        var versions = new[]
        {
            sourceOrderVersion,
            RequiredInt64(root, "expectedTargetOrderVersion"),
            RequiredInt64(root, "expectedSourceTableOccupancyVersion"),
            RequiredInt64(root, "expectedTargetTableOccupancyVersion")
        };
        // The four ids must all differ, so the check rejects a merge into the same order or table,
        // and also any id that repeats across orders and tables.
        var identities = new[] { sourceOrderId, targetOrderId, sourceTableId, targetTableId };
        if (!string.Equals(sourceOrderId, aggregateId, StringComparison.Ordinal)
            || sourceOrderVersion != expectedAggregateVersion
            || versions.Any(value => !IsAdvanceableVersion(value))
            || identities.Distinct(StringComparer.Ordinal).Count() != identities.Length
            || !IsLowercaseSha256(RequiredString(root, "expectedFloorSha256")))
        {
            throw new ArgumentException(
                "The table-merge payload does not match its aggregate binding.",
                nameof(root));
        }
    }

    /// <summary>
    /// Accepts 1 through long.MaxValue - 1. Because long.MaxValue is excluded, adding one to an
    /// accepted value stays in range.
    /// </summary>
    private static bool IsAdvanceableVersion(long value) =>
        value is > 0 and < long.MaxValue;

    /// <summary>
    /// A null value gives false, since null?.Length == 64 is false. Uppercase hex also fails
    /// because only '0'–'9' and 'a'–'f' are accepted.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) =>
        value?.Length == 64
        && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Same order as the apply path: shape, binding, prior claims when the contract is version 2,
    /// then the reversal's own fields.
    /// </summary>
    private static void ValidateOrderDiscountReversed(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion,
        int commandContractVersion)
    {
        RequireDiscountObjectShape(
            root,
            commandContractVersion,
            OrderDiscountReverseRootPropertiesV1,
            OrderDiscountReverseRootPropertiesV2);
        ValidateAggregateBinding(root, aggregateId, expectedAggregateVersion);
        ValidateDiscountPriorClaims(root, aggregateId, expectedAggregateVersion, commandContractVersion);
        // Only validity matters; the returned string is discarded. The id must be a non-empty guid
        // written in lowercase D format.
        NormalizeRequiredGuid(root, "discountSourceOperationId");
        ValidateDiscountReason(root.GetProperty("reason"));
    }

    /// <summary>
    /// Contract version 2 selects the continuation set and any other version the legacy set.
    /// currentDiscountOrder is optional and allowed only in version 2; in version 1 its presence
    /// fails the shape check as an unknown name.
    /// </summary>
    private static void RequireDiscountObjectShape(
        JsonElement root,
        int contractVersion,
        string[] legacyProperties,
        string[] continuationProperties)
    {
        var expectedProperties = contractVersion == 2
            ? continuationProperties
            : legacyProperties;
        if (contractVersion == 2
            && root.TryGetProperty("currentDiscountOrder", out var currentClaim))
        {
            // ReadOptional runs its own checks on the root; its return value is discarded.
            HybridEdgeCurrentDiscountOrderV1.ReadOptional(root);
            // The collection expression builds a new array, so the shared static property set is
            // never modified.
            expectedProperties = [.. expectedProperties, "currentDiscountOrder"];
        }
        RequireExactObjectShape(
            root,
            expectedProperties);
    }

    /// <summary>
    /// For contract version 2 the priorClaims value must parse against this aggregate id and
    /// version. Other versions skip the check, since their property sets have no priorClaims.
    /// </summary>
    private static void ValidateDiscountPriorClaims(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion,
        int commandContractVersion)
    {
        if (commandContractVersion != 2)
            return;
        // `is not > 0L` is true for null as well, so a version-2 discount without a positive
        // transport version is rejected before priorClaims is read.
        if (expectedAggregateVersion is not > 0L)
            throw new ArgumentException(
                "The order-discount prior claims require an aggregate version.",
                nameof(expectedAggregateVersion));

        // The element's raw text is converted back to UTF-8 bytes because the contract parser
        // takes a byte span. The parsed result is discarded, so only whether it throws matters.
        var bytes = Encoding.UTF8.GetBytes(root.GetProperty("priorClaims").GetRawText());
        try
        {
            _ = HybridEdgePosOrderDiscountPriorClaimsContractV2.ParseCanonicalJson(
                bytes,
                aggregateId,
                expectedAggregateVersion.Value);
        }
        finally
        {
            // Runs in finally, so the copied bytes are cleared whether parsing succeeds or throws.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
#pragma warning restore S1144

    /// <summary>
    /// Accepts 1 to 100 items, each with a distinct canonical orderItemSyncId and a quantity in (0,
    /// 1000] whose stored scale is at most 3.
    /// </summary>
    private static void ValidateOrderItemQuantityUpdated(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        RequireExactObjectShape(root, ItemQuantityRootProperties);
        ValidateAggregateBinding(root, aggregateId, expectedAggregateVersion);
        var items = root.GetProperty("items");
        if (items.ValueKind is not JsonValueKind.Array
            || items.GetArrayLength() is < 1 or > 100)
            throw new ArgumentException(
                "The item-quantity command payload requires a bounded non-empty item set.",
                nameof(root));
        var itemIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items.EnumerateArray())
        {
            RequireExactObjectShape(item, ItemQuantityItemProperties);
            var itemId = NormalizeRequiredStableId(item, "orderItemSyncId");
            if (!itemIds.Add(itemId))
                throw new ArgumentException(
                    "The item-quantity command payload contains a duplicate item identity.",
                    nameof(root));
            var quantity = item.GetProperty("quantity");
            // Scale is the stored one: 2.000 passes with scale 3, but 2.0000 fails with scale 4
            // although it is equal in value. A number too large for decimal fails TryGetDecimal.
            if (quantity.ValueKind is not JsonValueKind.Number
                || !quantity.TryGetDecimal(out var value)
                || value is <= 0 or > 1000
                || !HasPersistableQuantityScale(value))
                throw new ArgumentException(
                    "The item-quantity command payload quantity is invalid.",
                    nameof(root));
        }
    }

    /// <summary>
    /// Accepts 1 to 100 items with distinct ids. Each note must be null or already equal to
    /// NormalizeNotes' output.
    /// </summary>
    private static void ValidateOrderItemNoteUpdated(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        RequireExactObjectShape(root, ItemNoteRootProperties);
        ValidateAggregateBinding(root, aggregateId, expectedAggregateVersion);
        var items = root.GetProperty("items");
        if (items.ValueKind is not JsonValueKind.Array
            || items.GetArrayLength() is < 1 or > 100)
            throw new ArgumentException(
                "The item-note command payload requires a bounded non-empty item set.",
                nameof(root));
        var itemIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items.EnumerateArray())
        {
            RequireExactObjectShape(item, ItemNoteItemProperties);
            var itemId = NormalizeRequiredStableId(item, "orderItemSyncId");
            if (!itemIds.Add(itemId))
                throw new ArgumentException(
                    "The item-note command payload contains a duplicate item identity.",
                    nameof(root));
            ValidateCanonicalNote(
                item.GetProperty("notes"),
                "The item-note note is invalid.",
                "The item-note note is not canonical.");
        }
    }

    /// <summary>
    /// An order-level note follows the same null-or-canonical rule as an item note.
    /// </summary>
    private static void ValidateOrderNoteUpdated(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        RequireExactObjectShape(root, OrderNoteRootProperties);
        ValidateAggregateBinding(root, aggregateId, expectedAggregateVersion);
        ValidateCanonicalNote(
            root.GetProperty("notes"),
            "The order-note note is invalid.",
            "The order-note note is not canonical.");
    }

    /// <summary>
    /// The intent is read before the shape check because it decides which property set is required.
    /// </summary>
    private static void ValidateOrderItemCancelled(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        var hasFullOrderIntent = root.TryGetProperty("fullOrderCancellation", out var intent);
        // Writing fullOrderCancellation as false, null or any other value is rejected. The intent
        // has to be omitted or true.
        if (hasFullOrderIntent && intent.ValueKind is not JsonValueKind.True)
            throw new ArgumentException(
                "The full-order cancellation intent must be explicitly true.",
                nameof(root));
        RequireExactObjectShape(
            root,
            hasFullOrderIntent ? FullOrderItemCancelRootProperties : ItemCancelRootProperties);
        ValidateAggregateBinding(root, aggregateId, expectedAggregateVersion);
        var items = root.GetProperty("items");
        // Cancellation batches are capped at 100 items, and the id set is shared so that
        // ValidateCancelItem can detect repeats across the whole array.
        if (items.ValueKind is not JsonValueKind.Array
            || items.GetArrayLength() is < 1 or > 100)
            throw new ArgumentException(
                "The item-cancel command payload requires a bounded non-empty item set.",
                nameof(root));
        var itemIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items.EnumerateArray())
        {
            ValidateCancelItem(item, itemIds);
        }
    }

    /// <summary>
    /// Item-add batches allow up to 128 items, whereas the other item commands allow 100.
    /// </summary>
    private static void ValidateOrderItemAdded(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        RequireExactObjectShape(root, ItemAddRootProperties);
        ValidateAggregateBinding(root, aggregateId, expectedAggregateVersion);
        var items = root.GetProperty("items");
        if (items.ValueKind is not JsonValueKind.Array
            || items.GetArrayLength() is < 1 or > 128)
            throw new ArgumentException(
                "The item-add command payload requires a bounded non-empty item set.",
                nameof(root));
        var itemIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items.EnumerateArray())
        {
            ValidateItem(item, itemIds);
        }
    }

    /// <summary>
    /// Shared binding for commands keyed by orderSyncId. The id must already be in canonical form
    /// and equal aggregateId. expectedOrderVersion must lie between 1 and long.MaxValue - 1 and
    /// equal the transport version; a null transport version always fails because long != null is
    /// true.
    /// </summary>
    private static void ValidateAggregateBinding(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        var orderId = RequiredString(root, "orderSyncId");
        var normalizedOrderId = HybridEdgePosOrderCommandGuardV1.NormalizeStableId(
            orderId,
            "orderSyncId");
        if (!string.Equals(orderId, normalizedOrderId, StringComparison.Ordinal))
            throw new ArgumentException(
                "The command payload aggregate identity is not canonical.",
                "orderSyncId");
        if (!string.Equals(normalizedOrderId, aggregateId, StringComparison.Ordinal))
            throw new ArgumentException(
                "The command payload aggregate identity does not match its transport metadata.",
                nameof(aggregateId));
        var expectedOrderVersion = RequiredInt64(root, "expectedOrderVersion");
        if (expectedOrderVersion is <= 0 or long.MaxValue
            || expectedOrderVersion != expectedAggregateVersion)
            throw new ArgumentException(
                "The command payload version does not match its transport metadata.",
                nameof(expectedAggregateVersion));
    }

    /// <summary>
    /// The optional extraCharge and hold properties are detected first because they change the
    /// property set that RequireExactObjectShape must enforce.
    /// </summary>
    private static void ValidateItem(JsonElement item, ISet<string> itemIds)
    {
        var extraCharge = default(JsonElement);
        // The ValueKind guard keeps TryGetProperty, which throws on non-objects, from running. A
        // non-array item therefore gets the shape check's ArgumentException instead.
        var hasExtraCharge = item.ValueKind == JsonValueKind.Object
            && item.TryGetProperty("extraCharge", out extraCharge);
        var holdMarker = default(JsonElement);
        var hasHold = item.ValueKind == JsonValueKind.Object
            && item.TryGetProperty("hold", out holdMarker);
        var expectedItemProperties = hasExtraCharge
            ? ItemAddItemPropertiesWithExtraCharge
            : ItemAddItemProperties;
        // hold is appended to whichever base set applies, so an item may carry extraCharge, hold,
        // both or neither.
        RequireExactObjectShape(
            item,
            hasHold
                ? [.. expectedItemProperties, "hold"]
                : expectedItemProperties);
        // As with full-order cancellation, the hold marker is either omitted or literally true.
        if (hasHold && holdMarker.ValueKind is not JsonValueKind.True)
            throw new ArgumentException(
                "The item-add hold marker is invalid.",
                nameof(item));
        // itemIds is shared across the array, so a second item reusing an id fails.
        var itemId = NormalizeRequiredStableId(item, "orderItemSyncId");
        if (!itemIds.Add(itemId))
            throw new ArgumentException(
                "The item-add command payload contains a duplicate item identity.",
                nameof(item));
        // The product id is only checked for canonical form; the result is discarded.
        NormalizeRequiredStableId(item, "productStableSyncId");
        // The variant property must be present, since GetProperty throws KeyNotFoundException
        // otherwise. Its value is either null or a canonical stable id string.
        var variantIdentity = item.GetProperty("variantStableSyncId");
        if (variantIdentity.ValueKind is JsonValueKind.String)
        {
            var text = variantIdentity.GetString();
            var normalized = HybridEdgePosOrderCommandGuardV1.NormalizeStableId(
                text,
                "variantStableSyncId");
            if (!string.Equals(text, normalized, StringComparison.Ordinal))
                throw new ArgumentException(
                    "The item-add variant identity is not canonical.",
                    nameof(item));
        }
        else if (variantIdentity.ValueKind is not JsonValueKind.Null)
        {
            throw new ArgumentException("The item-add variant identity is invalid.", nameof(item));
        }
        // The bound is (0, 1000]; unlike the quantity-update path, no scale limit applies here.
        var quantity = item.GetProperty("quantity");
        if (quantity.ValueKind is not JsonValueKind.Number
            || !quantity.TryGetDecimal(out var quantityValue)
            || quantityValue <= 0
            || quantityValue > 1000)
            throw new ArgumentException(
                "The item-add quantity is invalid.",
                nameof(item));
        // The two-decimal test compares values, not stored scale. 5.100 equals its rounding 5.10
        // and passes, while 5.125 rounds to 5.13 and fails.
        if (hasExtraCharge
            && (extraCharge.ValueKind is not JsonValueKind.Number
                || !extraCharge.TryGetDecimal(out var extraChargeValue)
                || extraChargeValue <= 0
                || extraChargeValue > MaxItemAddExtraCharge
                || extraChargeValue
                    != Math.Round(extraChargeValue, 2, MidpointRounding.AwayFromZero)))
            throw new ArgumentException(
                "The item-add extra charge is invalid.",
                nameof(item));
        // Options and notes are read last, so shape, id, quantity and charge errors are reported
        // first.
        ValidateOptions(item.GetProperty("optionStableSyncIds"));
        ValidateNotes(item.GetProperty("notes"));
    }

    /// <summary>
    /// Each cancel item needs a distinct canonical id, a cancelledQuantity in (0, 999999] with no
    /// scale limit, a reason and a notes value.
    /// </summary>
    private static void ValidateCancelItem(JsonElement item, ISet<string> itemIds)
    {
        RequireExactObjectShape(item, ItemCancelItemProperties);
        var itemId = NormalizeRequiredStableId(item, "orderItemSyncId");
        if (!itemIds.Add(itemId))
            throw new ArgumentException(
                "The item-cancel command payload contains a duplicate item identity.",
                nameof(item));
        var quantity = item.GetProperty("cancelledQuantity");
        if (quantity.ValueKind is not JsonValueKind.Number
            || !quantity.TryGetDecimal(out var value)
            || value is <= 0 or > 999999)
            throw new ArgumentException(
                "The item-cancel quantity is invalid.",
                nameof(item));
        ValidateReason(item.GetProperty("reason"));
        ValidateCancelNotes(item.GetProperty("notes"));
    }

    /// <summary>
    /// The reason is mandatory. Unlike the note checks, a JSON null is rejected here.
    /// </summary>
    private static void ValidateReason(JsonElement reason)
    {
        if (reason.ValueKind is not JsonValueKind.String
            || reason.GetString() is not { } text)
            throw new ArgumentException(
                "The item-cancel reason is invalid.",
                nameof(reason));
        // Normalize() with no argument uses form C. The text must already equal it, be 1 to 200
        // characters long, not be only whitespace, have no leading or trailing whitespace and
        // contain no control characters.
        var normalized = text.Normalize();
        if (text.Length is < 1 or > 200
            || string.IsNullOrWhiteSpace(text)
            || !string.Equals(text, text.Trim(), StringComparison.Ordinal)
            || !string.Equals(text, normalized, StringComparison.Ordinal)
            || text.Any(char.IsControl))
            throw new ArgumentException(
                "The item-cancel reason is not canonical.",
                nameof(reason));
    }

    /// <summary>
    /// An empty array is allowed, with at most 64 entries. Every entry must be a string, and the
    /// list must equal NormalizeStableIds' output element by element and in order.
    /// </summary>
    private static void ValidateOptions(JsonElement options)
    {
        if (options.ValueKind is not JsonValueKind.Array
            || options.GetArrayLength() > 64)
            throw new ArgumentException(
                "The item-add option set is invalid.",
                nameof(options));
        // The throw inside Select runs as ToArray enumerates, so the first non-string entry stops
        // the read.
        var rawIdentities = options
            .EnumerateArray()
            .Select(static value => value.ValueKind is JsonValueKind.String
                ? value.GetString()
                : throw new ArgumentException(
                    "The item-add option identity is invalid.",
                    nameof(options)))
            .ToArray();
        var canonical = HybridEdgePosOrderCommandGuardV1.NormalizeStableIds(
            rawIdentities,
            64,
            nameof(options));
        // The ordered comparison means a list that NormalizeStableIds would reorder or rewrite is
        // rejected even when it has the same members.
        if (!rawIdentities.SequenceEqual(canonical, StringComparer.Ordinal))
            throw new ArgumentException(
                "The item-add option identities are not canonical.",
                nameof(options));
    }

    private static void ValidateNotes(JsonElement notes)
    {
        ValidateCanonicalNote(
            notes,
            "The item-add note is invalid.",
            "The item-add note is not canonical.");
    }

    /// <summary>
    /// Cancel notes have their own rule rather than NormalizeNotes. They may be null or a string of
    /// up to 500 characters in form C, with tab, newline and carriage return as the only control
    /// characters allowed. An empty string passes.
    /// </summary>
    private static void ValidateCancelNotes(JsonElement notes)
    {
        if (notes.ValueKind is JsonValueKind.Null)
            return;
        if (notes.ValueKind is JsonValueKind.String
            && notes.GetString() is { } text
            && text.Length <= 500
            && string.Equals(text, text.Normalize(NormalizationForm.FormC), StringComparison.Ordinal)
            && !text.Any(static character =>
                char.IsControl(character)
                && character is not ('\t' or '\n' or '\r')))
            return;
        throw new ArgumentException("The item-cancel note is invalid.", nameof(notes));
    }

    /// <summary>
    /// Null is accepted as no note. A string must already equal NormalizeNotes' output, and any
    /// other kind is rejected with invalidMessage.
    /// </summary>
    private static void ValidateCanonicalNote(
        JsonElement notes,
        string invalidMessage,
        string canonicalMessage)
    {
        if (notes.ValueKind == JsonValueKind.Null)
            return;
        if (notes.ValueKind != JsonValueKind.String)
            throw new ArgumentException(invalidMessage, nameof(notes));
        var text = notes.GetString();
        var normalized = HybridEdgePosOrderCommandGuardV1.NormalizeNotes(text, nameof(notes));
        if (!string.Equals(text, normalized, StringComparison.Ordinal))
            throw new ArgumentException(canonicalMessage, nameof(notes));
    }

    /// <summary>
    /// Returns the id only when NormalizeStableId leaves it unchanged, so the returned value equals
    /// the input.
    /// </summary>
    private static string NormalizeRequiredStableId(JsonElement parent, string name)
    {
        var raw = RequiredString(parent, name);
        var normalized = HybridEdgePosOrderCommandGuardV1.NormalizeStableId(raw, name);
        if (!string.Equals(raw, normalized, StringComparison.Ordinal))
            throw new ArgumentException(
                "The item-add stable identity is not canonical.",
                name);
        return normalized;
    }

    /// <summary>
    /// A missing property throws KeyNotFoundException from GetProperty, which Validate wraps. A
    /// present property of another kind throws ArgumentException here.
    /// </summary>
    private static string RequiredString(JsonElement parent, string name)
    {
        var value = parent.GetProperty(name);
        return value.ValueKind is JsonValueKind.String && value.GetString() is { } text
            ? text
            : throw new ArgumentException("A required command payload string is invalid.", name);
    }

    /// <summary>
    /// The round trip through ToString("D") forces lowercase hyphenated form. An uppercase guid
    /// parses but differs from its lowercase rendering, so it is rejected, and the all-zero guid is
    /// rejected outright.
    /// </summary>
    private static string NormalizeRequiredGuid(JsonElement parent, string name)
    {
        var value = RequiredString(parent, name);
        if (!Guid.TryParseExact(value, "D", out var guid)
            || guid == Guid.Empty
            || !string.Equals(value, guid.ToString("D"), StringComparison.Ordinal))
            throw new ArgumentException("A required command payload guid is invalid.", name);
        return value;
    }

    /// <summary>
    /// The property must be present and be a JSON number that fits a decimal; TryGetDecimal fails
    /// when the number is out of range.
    /// </summary>
    private static decimal RequiredDecimal(JsonElement parent, string name)
    {
        var value = parent.GetProperty(name);
        return value.ValueKind is JsonValueKind.Number
            && value.TryGetDecimal(out var result)
                ? result
                : throw new ArgumentException("A required command payload decimal is invalid.", name);
    }

    /// <summary>
    /// The property must still exist; only its value may be null, which is returned as no value.
    /// </summary>
    private static decimal? OptionalDecimal(JsonElement parent, string name)
    {
        var value = parent.GetProperty(name);
        if (value.ValueKind is JsonValueKind.Null)
            return null;
        return value.ValueKind is JsonValueKind.Number
            && value.TryGetDecimal(out var result)
                ? result
                : throw new ArgumentException(
                    "An optional command payload decimal is invalid.",
                    name);
    }

    /// <summary>
    /// Discount reasons are stricter than cancel notes: they may be null, or 1 to 500 characters
    /// long, trimmed, in form C and free of every control character, including tab and newline.
    /// </summary>
    private static void ValidateDiscountReason(JsonElement reason)
    {
        if (reason.ValueKind is JsonValueKind.Null)
            return;
        if (reason.ValueKind is JsonValueKind.String
            && reason.GetString() is { } text
            && text.Length is > 0 and <= 500
            && string.Equals(text, text.Trim(), StringComparison.Ordinal)
            && string.Equals(text, text.Normalize(NormalizationForm.FormC), StringComparison.Ordinal)
            && !text.Any(char.IsControl))
            return;
        throw new ArgumentException("The order-discount reason is invalid.", nameof(reason));
    }

    /// <summary>
    /// A number with a fractional part, such as 1.5, or outside the long range fails TryGetInt64
    /// and is rejected.
    /// </summary>
    private static long RequiredInt64(JsonElement parent, string name)
    {
        var value = parent.GetProperty(name);
        return value.ValueKind is JsonValueKind.Number
            && value.TryGetInt64(out var result)
                ? result
                : throw new ArgumentException(
                    "A required command payload integer is invalid.",
                    name);
    }

    /// <summary>
    /// Requires an object whose property names are exactly the expected set, with no duplicates,
    /// extras or gaps.
    /// </summary>
    private static void RequireExactObjectShape(
        JsonElement value,
        IReadOnlyCollection<string> expectedNames)
    {
        if (value.ValueKind is not JsonValueKind.Object)
            throw new ArgumentException(
                "A command payload object is required.",
                nameof(value));
        var names = value.EnumerateObject().Select(static property => property.Name).ToArray();
        // With expected {a, b, c}, the payload {a, b, b} matches the count but fails the distinct
        // test, while {a, b, d} fails on d. Equal counts, distinct names and membership together
        // leave no name missing.
        if (names.Length != expectedNames.Count
            || names.Distinct(StringComparer.Ordinal).Count() != names.Length
            || names.Any(name => !expectedNames.Contains(name, StringComparer.Ordinal)))
            throw new ArgumentException("The command payload object shape is invalid.", nameof(value));
    }

    /// <summary>
    /// Bits 16–23 of the fourth GetBits element hold the decimal's stored scale. At most 3 means
    /// 1.5 and 1.500 pass, while 1.5000 fails.
    /// </summary>
    private static bool HasPersistableQuantityScale(decimal value) =>
        ((decimal.GetBits(value)[3] >> 16) & 0x7F) <= 3;

    /// <summary>
    /// Returns the stored scale, not the smallest scale needed, so 12.50 reports 2 and 12.5 reports
    /// 1.
    /// </summary>
    private static int MoneyScale(decimal value) =>
        (decimal.GetBits(value)[3] >> 16) & 0x7F;

    /// <summary>
    /// Only InvalidDataException from Parse is wrapped here, since this path runs outside
    /// Validate's try. The parsed item id and lifecycle version must then equal the transport
    /// values exactly.
    /// </summary>
    private static void ValidateInventoryOrderLifecycle(ReadOnlySpan<byte> canonicalPayloadJsonUtf8,
        string aggregateId, long? expectedAggregateVersion)
    {
        HybridEdgePosInventoryOrderLifecyclePayloadV2 payload;
        try
        {
            payload = HybridEdgePosInventoryOrderLifecyclePayloadV2.Parse(canonicalPayloadJsonUtf8);
        }
        catch (InvalidDataException error)
        {
            throw new ArgumentException(
                "The inventory order-lifecycle payload is invalid.",
                nameof(canonicalPayloadJsonUtf8),
                error);
        }

        if (!string.Equals(
                payload.OrderItemStableSyncId,
                aggregateId,
                StringComparison.Ordinal)
            || payload.ExpectedOrderItemLifecycleVersion != expectedAggregateVersion)
        {
            throw new ArgumentException(
                "The inventory order-lifecycle payload does not match its aggregate binding.",
                nameof(canonicalPayloadJsonUtf8));
        }
    }

    /// <summary>
    /// An acknowledgement is bound by id only, and the transport version must be exactly 0. A null
    /// version fails because null != 0 is true.
    /// </summary>
    private static void ValidateLowStockAcknowledgement(ReadOnlySpan<byte> canonicalPayloadJsonUtf8,
        string aggregateId, long? expectedAggregateVersion)
    {
        HybridEdgePosLowStockAcknowledgementPayloadV1 payload;
        try
        {
            payload = HybridEdgePosLowStockAcknowledgementPayloadV1.Parse(
                canonicalPayloadJsonUtf8);
        }
        catch (InvalidDataException error)
        {
            throw new ArgumentException(
                "The low-stock acknowledgement payload is invalid.",
                nameof(canonicalPayloadJsonUtf8),
                error);
        }

        if (!string.Equals(
                payload.AcknowledgementStableSyncId,
                aggregateId,
                StringComparison.Ordinal)
            || expectedAggregateVersion != 0)
        {
            throw new ArgumentException(
                "The low-stock acknowledgement payload does not match its aggregate binding.",
                nameof(canonicalPayloadJsonUtf8));
        }
    }

    /// <summary>
    /// TryParse carries out the command's own checks. A false result or a null command is treated
    /// like a binding mismatch, and the order id and expected version must then match the transport
    /// values.
    /// </summary>
    private static void ValidateOrderItemsFired(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        if (!HybridEdgePosOrderItemFireCommandV1.TryParse(
                root,
                out var command)
            || command is null
            || !string.Equals(
                command.OrderStableSyncId,
                aggregateId,
                StringComparison.Ordinal)
            || expectedAggregateVersion != command.ExpectedOrderVersion)
        {
            throw new ArgumentException(
                "The item-fire payload does not match its aggregate binding.",
                nameof(root));
        }
    }

    /// <summary>
    /// The move is bound to its source order; the target order is not compared here.
    /// </summary>
    private static void ValidateOrderItemsMoved(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        if (!HybridEdgePosOrderItemMoveCommandV1.TryParse(
                root,
                out var command)
            || command is null
            || !string.Equals(
                command.SourceOrderStableSyncId,
                aggregateId,
                StringComparison.Ordinal)
            || expectedAggregateVersion != command.ExpectedSourceOrderVersion)
        {
            throw new ArgumentException(
                "The item-move payload does not match its aggregate binding.",
                nameof(root));
        }
    }

    /// <summary>
    /// Same pattern as item-fire: TryParse, then order id and expected version against the
    /// transport values.
    /// </summary>
    private static void ValidateOrderGuestCountSet(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        if (!HybridEdgePosOrderGuestCountCommandV1.TryParse(root,
                out var command)
            || command is null
            || !string.Equals(
                command.OrderStableSyncId,
                aggregateId,
                StringComparison.Ordinal)
            || expectedAggregateVersion != command.ExpectedOrderVersion)
        {
            throw new ArgumentException(
                "The guest-count payload does not match its aggregate binding.",
                nameof(root));
        }
    }

    /// <summary>
    /// Unlike the other parse paths, the version is not read from the payload; the transport
    /// version only has to be positive.
    /// </summary>
    private static void ValidateProductSoldOut(
        ReadOnlySpan<byte> canonicalPayloadJsonUtf8, string aggregateId,
        long? expectedAggregateVersion)
    {
        HybridEdgePosProductSoldOutPayloadV1 payload;
        try
        {
            payload = HybridEdgePosProductSoldOutPayloadV1.Parse(
                canonicalPayloadJsonUtf8);
        }
        catch (InvalidDataException error)
        {
            throw new ArgumentException(
                "The product sold-out payload is invalid.",
                nameof(canonicalPayloadJsonUtf8),
                error);
        }

        if (!string.Equals(
                payload.ProductStableSyncId,
                aggregateId,
                StringComparison.Ordinal)
            || expectedAggregateVersion is not > 0)
        {
            throw new ArgumentException(
                "The product sold-out payload does not match its aggregate binding.",
                nameof(canonicalPayloadJsonUtf8));
        }
    }

    /// <summary>
    /// The binding mismatch is thrown as InvalidDataException inside the try, so it is wrapped with
    /// the same message as a parse failure. DocumentId is rendered in lowercase D format for the
    /// comparison.
    /// </summary>
    private static void ValidatePurchaseDocumentPost(
        ReadOnlySpan<byte> payload,
        string aggregateId,
        long? expectedVersion)
    {
        try
        {
            var command = HybridEdgePurchaseDocumentPostPayloadV1.Parse(payload);
            if (command.DocumentId.ToString("D") != aggregateId
                || command.ExpectedRevision != expectedVersion)
                throw new InvalidDataException(
                    "The document does not match its aggregate binding.");
        }
        catch (InvalidDataException error)
        {
            throw new ArgumentException(
                "The purchase document command payload is invalid.",
                nameof(payload),
                error);
        }
    }

    /// <summary>
    /// The purchase order's stable id and revision must equal the transport's aggregate id and
    /// version.
    /// </summary>
    private static void ValidatePurchaseOrderLifecycle(
        ReadOnlySpan<byte> canonicalPayloadJsonUtf8,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        HybridEdgePosPurchaseOrderLifecyclePayloadV1 payload;
        try
        {
            payload = HybridEdgePosPurchaseOrderLifecyclePayloadV1.Parse(canonicalPayloadJsonUtf8);
        }
        catch (InvalidDataException error)
        {
            throw new ArgumentException(
                "The purchase-order lifecycle payload is invalid.",
                nameof(canonicalPayloadJsonUtf8),
                error);
        }

        if (!string.Equals(
                payload.PurchaseOrderStableSyncId,
                aggregateId,
                StringComparison.Ordinal)
            || payload.ExpectedPurchaseOrderRevision != expectedAggregateVersion)
        {
            throw new ArgumentException(
                "The purchase-order lifecycle payload does not match its aggregate binding.",
                nameof(canonicalPayloadJsonUtf8));
        }
    }

    /// <summary>
    /// Inclusive upper bound for an item-add extraCharge, checked in ValidateItem together with the
    /// two-decimal rule.
    /// </summary>
    private const decimal MaxItemAddExtraCharge = 9999999999999999.99m;
}

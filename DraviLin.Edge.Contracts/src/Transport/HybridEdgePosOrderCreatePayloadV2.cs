/*
 * Builds and parses one exact UTF-8 JSON byte form for an order-create body, and decides whether
 * an order-create command fits the full-offline release profile. CreateCanonicalPayload writes
 * every member in a fixed name order and passes the bytes through CanonicalJsonV1. Parse checks
 * member names against fixed lists, rebuilds the body through the Create factories, re-serializes
 * it and rejects any input whose bytes differ. The admission class parses a command's payload with
 * Parse, then checks the aggregate id, the profile binding, the body shape and the bundle pins in
 * turn, answering false for the exception types it catches. Temporary byte buffers are zeroed once
 * used.
 */
using System.Collections.Immutable;
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Exact descriptive V2 body admitted by a versioned full-offline profile.</summary>
public sealed record HybridEdgePosOrderCreatePayloadV2(
    string OrderSyncId,
    HybridEdgePosOrderCreateBodyV1 Order)
{
    /// <summary>
    /// Members are written in ordinal name order, the same order as RootProperties, ItemProperties
    /// and DeliveryProperties, which Parse enforces positionally. A write moved here without the
    /// matching list change would make Parse reject payloads.
    /// </summary>
    public static byte[] CreateCanonicalPayload(
        string orderSyncId,
        HybridEdgePosOrderCreateBodyV1 order)
    {
        // Normalizing here means a payload whose orderSyncId is not already in normalized form
        // re-serializes to different bytes, so Parse rejects it.
        string normalizedOrderSyncId =
            HybridEdgePosOrderCommandGuardV1.NormalizeOperationId(orderSyncId, nameof(orderSyncId));
        ArgumentNullException.ThrowIfNull(order);
        using MemoryStream stream = new();
        using (var writer = new Utf8JsonWriter(stream))
        {
            // Absent values are written as explicit nulls rather than omitted, so every listed
            // member is always present, as RequireExactObject expects.
            writer.WriteStartObject();
            writer.WriteStartArray("appliedCampaignStableSyncIds");
            foreach (string value in order.AppliedCampaignStableSyncIds) writer.WriteStringValue(value);
            writer.WriteEndArray();
            WriteOptionalString(writer, "customerStableSyncId", order.CustomerStableSyncId);
            WriteDelivery(writer, order.Delivery);
            writer.WriteStartArray("items");
            foreach (HybridEdgePosOrderCreateItemV1 item in order.Items)
            {
                writer.WriteStartObject();
                writer.WriteNumber("extraCharge", item.ExtraCharge);
                // hold is written only when true, so false and absent share one form; ReadHold
                // therefore rejects an explicit false.
                if (item.Hold) writer.WriteBoolean(HoldProperty, true);
                WriteOptionalString(writer, "menuChoiceGroupName", item.MenuChoiceGroupName);
                if (item.MenuInstance is { } menuInstance) writer.WriteNumber("menuInstance", menuInstance);
                else writer.WriteNull("menuInstance");
                if (item.MenuItemInstanceIndex is { } menuItemInstanceIndex)
                    writer.WriteNumber("menuItemInstanceIndex", menuItemInstanceIndex);
                else writer.WriteNull("menuItemInstanceIndex");
                WriteOptionalString(writer, "menuItemSelectionType", item.MenuItemSelectionType);
                WriteOptionalString(writer, "menuItemSyncId", item.MenuItemSyncId);
                WriteOptionalString(writer, "menuStableSyncId", item.MenuStableSyncId);
                WriteOptionalString(writer, "notes", item.Notes);
                writer.WriteStartArray("optionStableSyncIds");
                foreach (string option in item.OptionStableSyncIds) writer.WriteStringValue(option);
                writer.WriteEndArray();
                WriteOptionalString(writer, "productStableSyncId", item.ProductStableSyncId);
                writer.WriteNumber("quantity", item.Quantity);
                WriteOptionalString(writer, "variantStableSyncId", item.VariantStableSyncId);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            WriteOptionalString(writer, "notes", order.Notes);
            writer.WriteString("orderSyncId", normalizedOrderSyncId);
            writer.WriteString("orderType", order.OrderType);
            WriteOptionalString(writer, "requestedInitialPreparationStatus",
                order.RequestedInitialPreparationStatus);
            // scheduledForUtc is omitted rather than written as null, which is why it is left out
            // of RootProperties and handled as the optional member.
            if (order.ScheduledForUtc is { } scheduledForUtc)
                writer.WriteString(ScheduledForUtcProperty,
                    HybridEdgePosOrderCommandTimestampV1.Format(scheduledForUtc));
            WriteOptionalString(writer, "tableStableSyncId", order.TableStableSyncId);
            WriteOptionalString(writer, "takeAwayDisplayName", order.TakeAwayDisplayName);
            writer.WriteEndObject();
        }

        // The raw writer output is canonicalized and then zeroed in the finally block, whether
        // CanonicalizeToUtf8 returns or throws.
        byte[] canonicalUnsafely = stream.ToArray();
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(canonicalUnsafely);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalUnsafely);
        }
    }

    private const string HoldProperty = "hold";
    private const string ScheduledForUtcProperty = "scheduledForUtc";

    /// <summary>
    /// Parses, rebuilds through the factories, then re-serializes and compares bytes. Any spelling
    /// that differs from CreateCanonicalPayload output (whitespace, escaping, number form, member
    /// order) is rejected.
    /// </summary>
    public static HybridEdgePosOrderCreatePayloadV2 Parse(
        ReadOnlySpan<byte> canonicalPayloadJsonUtf8)
    {
        // The span is copied so it can be compared with the rebuilt bytes and zeroed afterwards.
        byte[] input = canonicalPayloadJsonUtf8.ToArray();
        try
        {
            using JsonDocument document = JsonDocument.Parse(input,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 16
                });
            JsonElement root = document.RootElement;
            // Also rejects a root that is not an object. Only scheduledForUtc may appear beyond
            // the fixed list.
            RequireExactObject(root, RootProperties, ScheduledForUtcProperty);
            ImmutableArray<HybridEdgePosOrderCreateItemV1>.Builder items =
                ImmutableArray.CreateBuilder<HybridEdgePosOrderCreateItemV1>();
            // A non-array items value makes EnumerateArray throw InvalidOperationException, which
            // the catch below wraps.
            foreach (JsonElement item in root.GetProperty("items").EnumerateArray())
            {
                // Example: an item holding hold expects extraCharge, hold, menuChoiceGroupName and
                // so on, because hold sorts between them ordinally.
                RequireExactObject(item, ItemProperties, HoldProperty);
                items.Add(HybridEdgePosOrderCreateItemV1.Create(
                    OptionalString(item, "productStableSyncId"),
                    OptionalString(item, "variantStableSyncId"),
                    ReadStringArray(item, "optionStableSyncIds"),
                    item.GetProperty("quantity").GetDecimal(),
                    OptionalString(item, "notes"),
                    OptionalString(item, "menuStableSyncId"),
                    OptionalInt32(item, "menuInstance"),
                    OptionalString(item, "menuItemSyncId"),
                    OptionalInt32(item, "menuItemInstanceIndex"),
                    OptionalString(item, "menuItemSelectionType"),
                    OptionalString(item, "menuChoiceGroupName"),
                    item.GetProperty("extraCharge").GetDecimal(),
                    ReadHold(item)));
            }
            string orderSyncId = RequiredString(root, "orderSyncId");
            HybridEdgePosOrderCreateBodyV1 order = HybridEdgePosOrderCreateBodyV1.Create(
                RequiredString(root, "orderType"),
                OptionalString(root, "tableStableSyncId"),
                OptionalString(root, "customerStableSyncId"),
                ReadStringArray(root, "appliedCampaignStableSyncIds"),
                items.ToImmutable(), OptionalString(root, "notes"),
                OptionalString(root, "takeAwayDisplayName"), ReadDelivery(root),
                OptionalString(root, "requestedInitialPreparationStatus"),
                ReadScheduledForUtc(root));
            // The rebuilt body passes through the same normalization and factories, so any value
            // they alter makes the bytes differ.
            byte[] canonical = CreateCanonicalPayload(orderSyncId, order);
            try
            {
                // FixedTimeEquals also returns false when the lengths differ, so a payload with
                // trailing bytes fails here.
                if (!CryptographicOperations.FixedTimeEquals(input, canonical))
                    throw new InvalidDataException("The order-create V2 payload is not canonical.");
            }
            finally { CryptographicOperations.ZeroMemory(canonical); }
            return new HybridEdgePosOrderCreatePayloadV2(orderSyncId, order);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException
                                               or InvalidOperationException or KeyNotFoundException
                                               or OverflowException or FormatException)
        {
            // Parser and factory exceptions are wrapped into one type. InvalidDataException thrown
            // inside is not in the filter and propagates unwrapped.
            throw new InvalidDataException("The order-create V2 payload is invalid.", exception);
        }
        finally
        {
            // The input copy is cleared on success and on every exception path.
            CryptographicOperations.ZeroMemory(input);
        }
    }

    /// <summary>
    /// Each list must stay in ordinal order, because RequireExactObject compares names as a
    /// sequence.
    /// </summary>
    private static readonly string[] RootProperties =
    [
        "appliedCampaignStableSyncIds", "customerStableSyncId", "delivery", "items", "notes",
        "orderSyncId", "orderType", "requestedInitialPreparationStatus", "tableStableSyncId",
        "takeAwayDisplayName"
    ];
    private static readonly string[] DeliveryProperties =
    [
        "addressLine1", "addressLine2", "city", "deliveryNotes", "district",
        "estimatedDeliveryMinutes", "paymentMethod", "postalCode"
    ];
    private static readonly string[] ItemProperties =
    [
        "extraCharge", "menuChoiceGroupName", "menuInstance", "menuItemInstanceIndex",
        "menuItemSelectionType", "menuItemSyncId", "menuStableSyncId", "notes", "optionStableSyncIds",
        "productStableSyncId", "quantity", "variantStableSyncId"
    ];

    /// <summary>
    /// A null element is rejected here. A non-string element makes GetString throw
    /// InvalidOperationException.
    /// </summary>
    private static ImmutableArray<string> ReadStringArray(JsonElement owner, string name) =>
        owner.GetProperty(name).EnumerateArray()
            .Select(value => value.GetString() ??
                             throw new InvalidDataException("An order-create stable identity is invalid."))
            .ToImmutableArray();
    /// <summary>
    /// GetInt32 throws for a fractional or out-of-range number, and for a non-number. Parse wraps
    /// both cases.
    /// </summary>
    private static int? OptionalInt32(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        return value.ValueKind is JsonValueKind.Null ? null : value.GetInt32();
    }
    /// <summary>
    /// Only a JSON string is accepted. Null or any other kind is rejected.
    /// </summary>
    private static string RequiredString(JsonElement owner, string name) =>
        owner.GetProperty(name).ValueKind is JsonValueKind.String
            ? owner.GetProperty(name).GetString()!
            : throw new InvalidDataException($"The order-create '{name}' member is invalid.");
    /// <summary>
    /// Accepts a string or null only. Numbers and booleans are rejected rather than converted.
    /// </summary>
    private static string? OptionalString(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Null => null,
            _ => throw new InvalidDataException($"The order-create '{name}' member is invalid.")
        };
    }
    /// <summary>
    /// Mirrors OptionalString: null becomes an explicit JSON null so the member stays present.
    /// </summary>
    private static void WriteOptionalString(Utf8JsonWriter writer, string name, string? value)
    {
        if (value is null) writer.WriteNull(name);
        else writer.WriteString(name, value);
    }
    /// <summary>
    /// A missing delivery is written as null, keeping delivery in the root member list.
    /// </summary>
    private static void WriteDelivery(
        Utf8JsonWriter writer, HybridEdgePosOrderDeliveryContextV1? delivery)
    {
        if (delivery is null)
        {
            writer.WriteNull("delivery");
            return;
        }
        writer.WriteStartObject("delivery");
        writer.WriteString("addressLine1", delivery.AddressLine1);
        WriteOptionalString(writer, "addressLine2", delivery.AddressLine2);
        WriteOptionalString(writer, "city", delivery.City);
        WriteOptionalString(writer, "deliveryNotes", delivery.DeliveryNotes);
        WriteOptionalString(writer, "district", delivery.District);
        if (delivery.EstimatedDeliveryMinutes is { } minutes) writer.WriteNumber("estimatedDeliveryMinutes", minutes);
        else writer.WriteNull("estimatedDeliveryMinutes");
        WriteOptionalString(writer, "paymentMethod", delivery.PaymentMethod);
        WriteOptionalString(writer, "postalCode", delivery.PostalCode);
        writer.WriteEndObject();
    }
    /// <summary>
    /// Null maps to no delivery context. Anything else must be an object with exactly the eight
    /// delivery members.
    /// </summary>
    private static HybridEdgePosOrderDeliveryContextV1? ReadDelivery(JsonElement owner)
    {
        JsonElement delivery = owner.GetProperty("delivery");
        if (delivery.ValueKind is JsonValueKind.Null) return null;
        // The two-argument overload is used because delivery has no optional member.
        RequireExactObject(delivery, DeliveryProperties);
        return HybridEdgePosOrderDeliveryContextV1.Create(
            RequiredString(delivery, "addressLine1"), OptionalString(delivery, "addressLine2"),
            OptionalString(delivery, "district"), OptionalString(delivery, "city"),
            OptionalString(delivery, "postalCode"), OptionalString(delivery, "deliveryNotes"),
            OptionalInt32(delivery, "estimatedDeliveryMinutes"),
            OptionalString(delivery, "paymentMethod"));
    }
    /// <summary>
    /// Absent means false. Present is valid only as true, since CreateCanonicalPayload never writes
    /// false.
    /// </summary>
    private static bool ReadHold(JsonElement item) =>
        item.TryGetProperty(HoldProperty, out JsonElement value)
            ? value.ValueKind is JsonValueKind.True
                ? true
                : throw new InvalidDataException("The order-create 'hold' member is invalid.")
            : false;

    /// <summary>
    /// Absence maps to null. A present value must be a string that
    /// HybridEdgePosOrderCommandTimestampV1.TryParse accepts.
    /// </summary>
    private static DateTimeOffset? ReadScheduledForUtc(JsonElement root)
    {
        if (!root.TryGetProperty(ScheduledForUtcProperty, out JsonElement value))
        {
            return null;
        }

        return value.ValueKind is JsonValueKind.String &&
               HybridEdgePosOrderCommandTimestampV1.TryParse(value.GetString(), out DateTimeOffset parsed)
            ? parsed
            : throw new InvalidDataException("The order-create 'scheduledForUtc' member is invalid.");
    }
    /// <summary>
    /// When the optional name is present, it is inserted into the expected list in ordinal order.
    /// For example, a root with scheduledForUtc expects it between
    /// requestedInitialPreparationStatus and tableStableSyncId.
    /// </summary>
    private static void RequireExactObject(
        JsonElement value, IReadOnlyList<string> expected, string optional)
    {
        // The kind check runs first because TryGetProperty throws on a non-object. A non-object
        // falls through to the overload below, which rejects it.
        IReadOnlyList<string> names = value.ValueKind is JsonValueKind.Object &&
                                      value.TryGetProperty(optional, out _)
            ? [.. expected.Append(optional).Order(StringComparer.Ordinal)]
            : expected;
        RequireExactObject(value, names);
    }
    private static void RequireExactObject(JsonElement value, IReadOnlyList<string> expected)
    {
        // The comparison is order-sensitive and counts duplicates, so a repeated member makes the
        // sequence longer and fails.
        if (value.ValueKind is not JsonValueKind.Object ||
            !value.EnumerateObject().Select(property => property.Name).SequenceEqual(expected,
                StringComparer.Ordinal))
        {
            throw new InvalidDataException("The order-create V2 payload shape is invalid.");
        }
    }
}

/// <summary>Release-local order-create admission for versioned offline profiles.</summary>
public static class HybridEdgePosOrderCreateReleasePayloadAdmissionV1
{
    /// <summary>
    /// The order matters: HasExactBundleTypes compares pins to this list position by position.
    /// </summary>
    private static readonly ImmutableArray<string> BaseBundleTypes =
    [
        "pos-bootstrap-v1", "pos-catalog-v1", "pos-identity-settings-read-v1",
        "pos-inventory-order-lifecycle-catalog-v2"
    ];

    /// <summary>
    /// True only when the profile id, contract-set hash and command types bind exactly, resolve to
    /// a profile, and that profile is FullOffline, and the body meets the full-offline rules.
    /// </summary>
    public static bool IsOrderBodyAdmitted(
        string? profileId, string? commandContractSetSha256,
        IReadOnlyList<string>? commandTypes, HybridEdgePosOrderCreateBodyV1? order)
    {
        // The null-forgiving operator relies on HasExactBinding having already returned true for
        // commandTypes.
        if (!HybridEdgePosRuntimeReleaseProfileCatalogV1.HasExactBinding(
                profileId, commandContractSetSha256, commandTypes) ||
            !HybridEdgePosRuntimeReleaseProfileCatalogV1.TryResolve(commandTypes!, out var profile) ||
            profile is null)
        {
            return false;
        }

        return string.Equals(profile.ProfileId,
                   HybridEdgePosRuntimeReleaseProfileCatalogV1.FullOffline.ProfileId,
                   StringComparison.Ordinal) &&
               IsFullOfflineOrderBodyAdmitted(order);
    }

    /// <summary>
    /// Returns false rather than throwing for the exception types it catches, so callers can use it
    /// as a yes-or-no gate.
    /// </summary>
    public static bool IsCommandAdmitted(
        string? profileId, string? commandContractSetSha256,
        IReadOnlyList<string>? commandTypes, HybridEdgeTypedPosCommandV2? command)
    {
        // Only a creation command passes: the expected aggregate version must be 0 and the type
        // must be exactly order.created.
        if (command is null || command.ExpectedAggregateVersion != 0 ||
            !string.Equals(command.CommandType, "order.created", StringComparison.Ordinal))
        {
            return false;
        }

        byte[] payload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            var value = HybridEdgePosOrderCreatePayloadV2.Parse(payload);
            // The aggregate id must equal the payload's orderSyncId, and the pins must match the
            // bundles the parsed body requires.
            return string.Equals(value.OrderSyncId, command.AggregateId, StringComparison.Ordinal) &&
                   IsOrderBodyAdmitted(profileId, commandContractSetSha256, commandTypes, value.Order) &&
                   HasExactBundleTypes(command.BundlePins, value.Order);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException
                                               or InvalidOperationException or FormatException
                                               or OverflowException)
        {
            return false;
        }
        finally
        {
            // The payload bytes obtained from the command are cleared whatever the outcome.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Example: a DineIn order with a customer needs six types, the four base types, then
    /// pos-customer-read-v1, then pos-floor-v3.
    /// </summary>
    public static ImmutableArray<string> RequiredBundleTypes(HybridEdgePosOrderCreateBodyV1 order)
    {
        ArgumentNullException.ThrowIfNull(order);
        var builder = BaseBundleTypes.ToBuilder();
        if (order.CustomerStableSyncId is not null) builder.Add("pos-customer-read-v1");
        if (string.Equals(order.OrderType, "DineIn", StringComparison.Ordinal))
        {
            builder.Add("pos-floor-v3");
        }
        return builder.ToImmutable();
    }
    /// <summary>
    /// Pins must match RequiredBundleTypes in both count and order. Extra, missing or reordered
    /// pins fail.
    /// </summary>
    public static bool HasExactBundleTypes(
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> pins,
        HybridEdgePosOrderCreateBodyV1 order)
    {
        ArgumentNullException.ThrowIfNull(order);
        var expected = RequiredBundleTypes(order);
        // The IsDefault check comes before Length, because Length throws on a default
        // ImmutableArray.
        if (pins.IsDefault || pins.Length != expected.Length) return false;
        for (int i = 0; i < pins.Length; i++)
            if (pins[i] is null ||
                !string.Equals(pins[i].BundleType, expected[i], StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>
    /// Requires a non-empty item list, at most 31 items carrying a product id, and every item
    /// admitted. TakeAway needs no table and exactly one of a customer or a display name. DineIn
    /// needs a table with no display name or delivery. Delivery needs a delivery context with no
    /// table or display name. Any other type fails.
    /// </summary>
    private static bool IsFullOfflineOrderBodyAdmitted(HybridEdgePosOrderCreateBodyV1? order) =>
        order is not null && !order.AppliedCampaignStableSyncIds.IsDefault &&
        !order.Items.IsDefaultOrEmpty && order.Items.Count(item => item.ProductStableSyncId is not null) <= 31 &&
        order.Items.All(IsItemAdmitted) &&
        (string.Equals(order.OrderType, "TakeAway", StringComparison.Ordinal)
            ? order.TableStableSyncId is null &&
              (order.CustomerStableSyncId is null
                  ? order.TakeAwayDisplayName is not null
                  : order.TakeAwayDisplayName is null)
            : string.Equals(order.OrderType, "DineIn", StringComparison.Ordinal)
                ? order.TableStableSyncId is not null && order.TakeAwayDisplayName is null &&
                  order.Delivery is null
                : string.Equals(order.OrderType, "Delivery", StringComparison.Ordinal) &&
                  order.TableStableSyncId is null && order.TakeAwayDisplayName is null &&
                  order.Delivery is not null);

    /// <summary>
    /// Three item shapes are accepted: a plain product line, a menu header, or a menu component.
    /// </summary>
    private static bool IsItemAdmitted(HybridEdgePosOrderCreateItemV1 item)
    {
        // Negative extra charges are rejected for every shape.
        if (item is null || item.ExtraCharge < 0) return false;
        // A plain item must name a product and carry no menu fields.
        if (item.MenuStableSyncId is null)
            return item.ProductStableSyncId is not null && item.MenuInstance is null &&
                   item.MenuItemSyncId is null && item.MenuItemInstanceIndex is null &&
                   item.MenuItemSelectionType is null && item.MenuChoiceGroupName is null;
        // A header carries only its menu instance, with quantity 1, no charge, no variant and no
        // options. A component needs a menu item id, an index from 1 to 10000, and either Included
        // with no group or Choice with a group.
        return item.MenuInstance is not null && (item.IsMenuHeader
            ? item.MenuItemSyncId is null && item.MenuItemInstanceIndex is null &&
              item.MenuItemSelectionType is null && item.MenuChoiceGroupName is null &&
              item.VariantStableSyncId is null && item.OptionStableSyncIds.IsEmpty &&
              item.Quantity == 1 && item.ExtraCharge == 0
            : item.MenuItemSyncId is not null && item.MenuItemInstanceIndex is > 0 and <= 10_000 &&
              item.MenuItemSelectionType switch
              {
                  "Included" => item.MenuChoiceGroupName is null,
                  "Choice" => item.MenuChoiceGroupName is not null,
                  _ => false
              });
    }
}

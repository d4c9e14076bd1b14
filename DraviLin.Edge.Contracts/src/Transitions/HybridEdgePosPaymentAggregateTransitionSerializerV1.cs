/*
 * Turns a payment aggregate transition into one fixed JSON byte form and reads that form back.
 * Serialize validates the value, writes every member with Utf8JsonWriter in a fixed order,
 * canonicalizes the result and enforces a 512 KiB limit. Parse checks the root shape and profile,
 * reads each member with strict type checks and builds the transition. It then serializes the
 * transition again and requires the bytes to match the input exactly, so only one byte sequence is
 * accepted for each value. Temporary buffers are zeroed once each call finishes.
 */
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Edge.Contracts.Transitions;

internal static class HybridEdgePosPaymentAggregateTransitionSerializerV1
{
    /// <summary>
    /// Root member names of the older shape, which has no customerFinancialMutation. A transition
    /// whose mutation is null serializes to exactly this list, because
    /// WriteCustomerFinancialMutation then writes nothing.
    /// </summary>
    private static readonly string[] LegacyRootProperties =
    [
        "aggregateId", "aggregateType", "cashMovement", "contractVersion", "currencyCode",
        "inputStateSha256", "kernelCommandSha256", "kernelResultSha256", "operationId",
        "orderChangeAmountMinor", "orderDueAmountMinor", "orderFinalAmountMinor",
        "orderPaidAmountMinor", "orderStatus", "payment", "previousAggregateVersion",
        "projectionKind", "resultStateSha256", "resultingAggregateVersion", "resultingItems"
    ];
    /// <summary>
    /// Root member names when a customer financial mutation is present. RequireTransitionObject
    /// compares names in order, so this list must match the order Serialize writes them in.
    /// </summary>
    private static readonly string[] RootProperties =
    [
        "aggregateId", "aggregateType", "cashMovement", "contractVersion", "currencyCode",
        "customerFinancialMutation", "inputStateSha256", "kernelCommandSha256",
        "kernelResultSha256", "operationId", "orderChangeAmountMinor",
        "orderDueAmountMinor", "orderFinalAmountMinor", "orderPaidAmountMinor",
        "orderStatus", "payment", "previousAggregateVersion", "projectionKind",
        "resultStateSha256", "resultingAggregateVersion", "resultingItems"
    ];
    /// <summary>
    /// Nested member lists use the same exact, ordered comparison. Each must stay in step with the
    /// matching Write method, or values that serialize correctly will fail to parse.
    /// </summary>
    private static readonly string[] CashMovementProperties =
    [
        "amountMinor", "cashShiftStableSyncId", "direction", "occurredAtUtc",
        "previousExpectedClosingAmountMinor", "previousVersion", "registerEpoch",
        "registerStableSyncId", "resultingExpectedClosingAmountMinor", "resultingVersion"
    ];
    private static readonly string[] PaymentProperties =
    [
        "amountMinor", "collectionMode", "createdAtUtc", "paymentSourceStableIdentity",
        "paymentTypeName", "paymentTypeStableSyncId", "reversedAtUtc", "sourceOperationId", "status", "tenderCategory"
    ];
    private static readonly string[] ResultingItemProperties =
    [
        "isPreparationWorkflowBypassed", "orderItemStableSyncId", "preparationStatus",
        "quantity", "quantityPaid", "status", "version"
    ];

    /// <summary>
    /// Produces the canonical bytes that Parse accepts and that ComputeSha256 hashes. The caller
    /// owns the returned array, and it is not zeroed here.
    /// </summary>
    internal static byte[] Serialize(HybridEdgePosPaymentAggregateTransitionV1 value)
    {
        // Validation runs first, so invalid values throw before any bytes are written.
        HybridEdgePosPaymentAggregateTransitionValidatorV1.Validate(value);
        using var memory = new MemoryStream();
        // The writer is disposed, which flushes it, before memory.ToArray reads the stream; that
        // is why this block ends before ToArray is called.
        using (var writer = new Utf8JsonWriter(memory))
        {
            writer.WriteStartObject();
            writer.WriteString("aggregateId", value.AggregateId);
            writer.WriteString("aggregateType", value.AggregateType);
            WriteCashMovement(writer, value.CashMovement);
            writer.WriteNumber("contractVersion", value.ContractVersion);
            writer.WriteString("currencyCode", value.CurrencyCode);
            WriteCustomerFinancialMutation(writer, value.CustomerFinancialMutation);
            writer.WriteString("inputStateSha256", value.InputStateSha256);
            writer.WriteString("kernelCommandSha256", value.KernelCommandSha256);
            writer.WriteString("kernelResultSha256", value.KernelResultSha256);
            writer.WriteString("operationId", value.OperationId);
            writer.WriteNumber("orderChangeAmountMinor", value.OrderChangeAmountMinor);
            writer.WriteNumber("orderDueAmountMinor", value.OrderDueAmountMinor);
            writer.WriteNumber("orderFinalAmountMinor", value.OrderFinalAmountMinor);
            writer.WriteNumber("orderPaidAmountMinor", value.OrderPaidAmountMinor);
            writer.WriteString("orderStatus", value.OrderStatus);
            WritePayment(writer, value.Payment);
            writer.WriteNumber("previousAggregateVersion", value.PreviousAggregateVersion);
            writer.WriteString("projectionKind", value.ProjectionKind);
            writer.WriteString("resultStateSha256", value.ResultStateSha256);
            writer.WriteNumber("resultingAggregateVersion", value.ResultingAggregateVersion);
            WriteResultingItems(writer, value.ResultingItems);
            writer.WriteEndObject();
        }

        // The raw writer output is zeroed in the finally block once canonicalization has copied
        // from it.
        var bytes = memory.ToArray();
        var canonicalBuffer = Array.Empty<byte>();
        try
        {
            canonicalBuffer = CanonicalJsonV1.CanonicalizeToUtf8(bytes);
            // Same 524288-byte (512 KiB) bound as Parse, so every serialized value can also be
            // parsed.
            if (canonicalBuffer.Length > 524288)
                throw new InvalidDataException("The payment aggregate transition exceeds its size limit.");
            // The buffer is swapped for an empty array before returning, so the finally block
            // zeroes only the empty array and the caller's bytes stay intact. If the size check
            // throws, the real buffer is still zeroed.
            var canonical = canonicalBuffer; canonicalBuffer = Array.Empty<byte>();
            return canonical;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
            CryptographicOperations.ZeroMemory(canonicalBuffer);
        }
    }

    /// <summary>
    /// Accepts only bytes that Serialize would produce. Any other input, including reordered
    /// members, whitespace or a legacy shape with wrong values, ends in InvalidDataException.
    /// </summary>
    internal static HybridEdgePosPaymentAggregateTransitionV1 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // An empty span or one longer than 524288 bytes is rejected before any parsing.
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > 524288)
            throw new InvalidDataException("The payment aggregate transition is empty or oversized.");
        // Copies the span to an array so it can be zeroed later and compared with the
        // re-serialized result.
        var bytes = canonicalJsonUtf8.ToArray();
        var result = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // Returns true only for the shape that includes customerFinancialMutation. Any other
            // set or order of root names throws here, which also guarantees that each later
            // GetProperty on the root finds its member.
            var includesCustomerFinancialMutation = RequireTransitionObject(root);
            // Profile gate: contract version 1, projection kind "pos-order-payment-state-v1" and
            // aggregate type "order". Create never receives these three values, so they are
            // checked here.
            if (RequiredInt32(root, "contractVersion") != 1 ||
                !string.Equals(RequiredString(root, "projectionKind"), "pos-order-payment-state-v1", StringComparison.Ordinal) ||
                !string.Equals(RequiredString(root, "aggregateType"), "order", StringComparison.Ordinal)) throw new InvalidDataException("The payment aggregate transition profile is invalid.");
            var payment = root.GetProperty("payment");
            RequireExactObject(payment, PaymentProperties, "payment delta");
            var cashMovement = ReadCashMovement(root.GetProperty("cashMovement"));
            var orderItems = ReadResultingItems(root.GetProperty("resultingItems"));
            // A legacy shape passes null, and Serialize then omits the member again, so the
            // round-trip comparison still holds.
            var customerFinancialMutation = includesCustomerFinancialMutation
                ? ReadCustomerFinancialMutation(root.GetProperty("customerFinancialMutation"))
                : null;
            var transition = HybridEdgePosPaymentAggregateTransitionV1.Create(
                RequiredString(root, "operationId"), RequiredString(root, "aggregateId"),
                RequiredInt64(root, "previousAggregateVersion"), RequiredInt64(root, "resultingAggregateVersion"),
                RequiredString(root, "inputStateSha256"), RequiredString(root, "resultStateSha256"),
                RequiredString(root, "kernelCommandSha256"), RequiredString(root, "kernelResultSha256"),
                RequiredString(root, "currencyCode"), RequiredString(root, "orderStatus"),
                RequiredInt64(root, "orderFinalAmountMinor"), RequiredInt64(root, "orderPaidAmountMinor"),
                RequiredInt64(root, "orderDueAmountMinor"), RequiredString(payment, "sourceOperationId"), RequiredString(payment, "paymentSourceStableIdentity"),
                RequiredString(payment, "paymentTypeStableSyncId"), RequiredString(payment, "paymentTypeName"),
                RequiredString(payment, "tenderCategory"), RequiredString(payment, "collectionMode"),
                RequiredInt64(payment, "amountMinor"), RequiredString(payment, "status"),
                OptionalTimestamp(payment, "createdAtUtc"), OptionalTimestamp(payment, "reversedAtUtc"),
                orderItems, cashMovement, RequiredInt64(root, "orderChangeAmountMinor"), customerFinancialMutation);
            // Re-serializing runs the validator and canonicalizer a second time. The exact
            // comparison below rejects any input whose bytes differ from the canonical output,
            // such as "1.0" in place of "1" or a different timestamp spelling.
            result = Serialize(transition);
            // FixedTimeEquals also returns false when the lengths differ, so output that is longer
            // or shorter than the input fails as well.
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(bytes, result)) throw new InvalidDataException("The payment aggregate transition is not canonical.");
            return transition;
        }
        catch (InvalidDataException) { throw; }
        catch (Exception exception) when (exception is JsonException or ArgumentException or FormatException or InvalidOperationException or OverflowException)
        { throw new InvalidDataException("The payment aggregate transition is invalid.", exception); }
        finally { CryptographicOperations.ZeroMemory(bytes); CryptographicOperations.ZeroMemory(result); }
    }

    /// <summary>
    /// The hash is taken over the canonical bytes, so two values that compare equal member by
    /// member get the same digest. The temporary bytes are zeroed after hashing.
    /// </summary>
    internal static string ComputeSha256(HybridEdgePosPaymentAggregateTransitionV1 value)
    {
        var bytes = Serialize(value);
        try { return CanonicalJsonV1.ComputeSha256Hex(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// The payment object is always written, never null. Both timestamps become JSON null when they
    /// are absent.
    /// </summary>
    private static void WritePayment(Utf8JsonWriter writer, HybridEdgePosPaymentTransitionDeltaV1 payment)
    {
        writer.WritePropertyName("payment");
        writer.WriteStartObject();
        writer.WriteNumber("amountMinor", payment.AmountMinor);
        writer.WriteString("collectionMode", payment.CollectionMode);
        WriteNullableTimestamp(writer, "createdAtUtc", payment.CreatedAtUtc);
        writer.WriteString("paymentSourceStableIdentity", payment.PaymentSourceStableIdentity);
        writer.WriteString("paymentTypeName", payment.PaymentTypeName);
        writer.WriteString("paymentTypeStableSyncId", payment.PaymentTypeStableSyncId);
        WriteNullableTimestamp(writer, "reversedAtUtc", payment.ReversedAtUtc);
        writer.WriteString("sourceOperationId", payment.SourceOperationId);
        writer.WriteString("status", payment.Status);
        writer.WriteString("tenderCategory", payment.TenderCategory);
        writer.WriteEndObject();
    }
    /// <summary>
    /// Unlike the customer mutation, cashMovement is always present. It is written as JSON null
    /// when there is no movement, and ReadCashMovement maps that null back.
    /// </summary>
    private static void WriteCashMovement(Utf8JsonWriter writer, HybridEdgePosPaymentCashMovementDeltaV1? cashMovement)
    {
        writer.WritePropertyName("cashMovement");
        if (cashMovement is null) { writer.WriteNullValue(); return; }
        writer.WriteStartObject();
        writer.WriteNumber("amountMinor", cashMovement.AmountMinor);
        writer.WriteString("cashShiftStableSyncId", cashMovement.CashShiftStableSyncId);
        writer.WriteString("direction", cashMovement.Direction);
        writer.WriteString("occurredAtUtc", CanonicalUtcTimestampV1.Format(cashMovement.OccurredAtUtc));
        writer.WriteNumber("previousExpectedClosingAmountMinor", cashMovement.PreviousExpectedClosingAmountMinor);
        writer.WriteNumber("previousVersion", cashMovement.PreviousVersion);
        writer.WriteNumber("registerEpoch", cashMovement.RegisterEpoch);
        writer.WriteString("registerStableSyncId", cashMovement.RegisterStableSyncId);
        writer.WriteNumber("resultingExpectedClosingAmountMinor", cashMovement.ResultingExpectedClosingAmountMinor);
        writer.WriteNumber("resultingVersion", cashMovement.ResultingVersion);
        writer.WriteEndObject();
    }
    /// <summary>
    /// Writes no property at all for a null mutation, which is what keeps the legacy root shape.
    /// The mutation writes its own canonical value.
    /// </summary>
    private static void WriteCustomerFinancialMutation(
        Utf8JsonWriter writer, HybridEdgeCustomerFinancialMutationV1? mutation)
    {
        if (mutation is null) return;
        writer.WritePropertyName("customerFinancialMutation");
        mutation.WriteCanonicalValue(writer);
    }

    /// <summary>
    /// Items are written in list order. Parse keeps that order, so reordering the list changes the
    /// bytes and the hash.
    /// </summary>
    private static void WriteResultingItems(Utf8JsonWriter writer, IReadOnlyList<HybridEdgePosPaymentOrderItemStateV1> items)
    {
        writer.WriteStartArray("resultingItems");
        foreach (var item in items)
        {
            writer.WriteStartObject();
            writer.WriteBoolean("isPreparationWorkflowBypassed", item.IsPreparationWorkflowBypassed);
            writer.WriteString("orderItemStableSyncId", item.OrderItemStableSyncId);
            writer.WriteString("preparationStatus", item.PreparationStatus);
            writer.WriteNumber("quantity", item.Quantity);
            writer.WriteNumber("quantityPaid", item.QuantityPaid);
            writer.WriteString("status", item.Status);
            writer.WriteNumber("version", item.Version);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// An empty array is allowed and gives an empty list. Each element must match the item member
    /// list exactly.
    /// </summary>
    private static System.Collections.Immutable.ImmutableArray<HybridEdgePosPaymentOrderItemStateV1> ReadResultingItems(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array) throw InvalidMember("resultingItems");
        var builder = System.Collections.Immutable.ImmutableArray.CreateBuilder<HybridEdgePosPaymentOrderItemStateV1>();
        foreach (var item in value.EnumerateArray())
        {
            RequireExactObject(item, ResultingItemProperties, "resulting item");
            builder.Add(new HybridEdgePosPaymentOrderItemStateV1(
                RequiredString(item, "orderItemStableSyncId"), RequiredInt64(item, "version"),
                RequiredDecimal(item, "quantity"), RequiredDecimal(item, "quantityPaid"),
                RequiredString(item, "status"), RequiredString(item, "preparationStatus"),
                RequiredBoolean(item, "isPreparationWorkflowBypassed")));
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// A JSON null gives null. Any other kind must be an object with exactly the listed members,
    /// and occurredAtUtc must not be null.
    /// </summary>
    private static HybridEdgePosPaymentCashMovementDeltaV1? ReadCashMovement(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Null) return null;
        RequireExactObject(value, CashMovementProperties, "cash movement");
        return HybridEdgePosPaymentCashMovementDeltaV1.Create(
            RequiredString(value, "registerStableSyncId"), RequiredString(value, "cashShiftStableSyncId"),
            RequiredInt64(value, "registerEpoch"), RequiredInt64(value, "previousVersion"),
            RequiredInt64(value, "resultingVersion"), RequiredInt64(value, "amountMinor"),
            RequiredInt64(value, "previousExpectedClosingAmountMinor"),
            RequiredInt64(value, "resultingExpectedClosingAmountMinor"),
            RequiredString(value, "direction"), RequiredTimestamp(value, "occurredAtUtc"));
    }
    /// <summary>
    /// Both a false result from TryParse and a null mutation are reported as an invalid
    /// customerFinancialMutation member.
    /// </summary>
    private static HybridEdgeCustomerFinancialMutationV1 ReadCustomerFinancialMutation(JsonElement value)
    {
        if (!HybridEdgeCustomerFinancialMutationV1.TryParse(value, out var mutation) || mutation is null)
            throw InvalidMember("customerFinancialMutation");
        return mutation;
    }
    /// <summary>
    /// Timestamps are written as strings by CanonicalUtcTimestampV1.Format. The same type parses
    /// them back in OptionalTimestamp.
    /// </summary>
    private static void WriteNullableTimestamp(Utf8JsonWriter writer, string name, DateTimeOffset? value)
    {
        if (value is null) writer.WriteNull(name);
        else writer.WriteString(name, CanonicalUtcTimestampV1.Format(value.Value));
    }
    /// <summary>
    /// Requires a JSON object whose member names equal the expected list in order under ordinal
    /// comparison. A missing, extra, duplicated or reordered member fails the shape check.
    /// </summary>
    private static void RequireExactObject(JsonElement value, IReadOnlyList<string> expectedProperties, string label)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException($"The payment aggregate {label} object is invalid.");
        if (!value.EnumerateObject().Select(static property => property.Name).ToArray().SequenceEqual(expectedProperties, StringComparer.Ordinal))
            throw new InvalidDataException($"The payment aggregate {label} shape is invalid.");
    }
    /// <summary>
    /// Returns false for the legacy root shape and true for the current one. The two lists differ
    /// only by customerFinancialMutation.
    /// </summary>
    private static bool RequireTransitionObject(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new InvalidDataException("The payment aggregate transition object is invalid.");
        var properties = value.EnumerateObject().Select(static property => property.Name).ToArray();
        if (properties.SequenceEqual(LegacyRootProperties, StringComparer.Ordinal)) return false;
        if (properties.SequenceEqual(RootProperties, StringComparer.Ordinal)) return true;
        throw new InvalidDataException("The payment aggregate transition shape is invalid.");
    }
    /// <summary>
    /// Accepts only JSON strings, so a null or a number fails. An empty string passes this check.
    /// </summary>
    private static string RequiredString(JsonElement root, string name) =>
        root.GetProperty(name) is { ValueKind: JsonValueKind.String } value && value.GetString() is { } text ? text : throw InvalidMember(name);
    /// <summary>
    /// TryGetInt32 fails for fractions, exponents that give a fraction, and values outside the int
    /// range. Each of these is reported as an invalid member rather than as a parse error.
    /// </summary>
    private static int RequiredInt32(JsonElement root, string name)
    {
        var property = root.GetProperty(name);
        return property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var parsed) ? parsed : throw InvalidMember(name);
    }
    /// <summary>
    /// Money amounts and versions must fit in a long. For example, 9223372036854775808 fails here.
    /// </summary>
    private static long RequiredInt64(JsonElement root, string name)
    {
        var property = root.GetProperty(name);
        return property.ValueKind == JsonValueKind.Number && property.TryGetInt64(out var parsed) ? parsed : throw InvalidMember(name);
    }
    /// <summary>
    /// Quantities are read as decimal, so fractional values such as 1.5 are allowed. The canonical
    /// round trip still decides which spelling of the number is accepted.
    /// </summary>
    private static decimal RequiredDecimal(JsonElement root, string name)
    {
        var property = root.GetProperty(name);
        return property.ValueKind == JsonValueKind.Number && property.TryGetDecimal(out var parsed) ? parsed : throw InvalidMember(name);
    }
    private static bool RequiredBoolean(JsonElement root, string name)
    {
        var property = root.GetProperty(name);
        if (property.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            throw InvalidMember(name);
        return property.GetBoolean();
    }
    /// <summary>
    /// JSON null gives null. A string that CanonicalUtcTimestampV1.TryParse rejects, or any other
    /// kind of value, throws.
    /// </summary>
    private static DateTimeOffset? OptionalTimestamp(JsonElement root, string name)
    {
        var property = root.GetProperty(name);
        if (property.ValueKind == JsonValueKind.Null) return null;
        return property.ValueKind == JsonValueKind.String && property.GetString() is { } text && CanonicalUtcTimestampV1.TryParse(text, out var parsed) ? parsed : throw InvalidMember(name);
    }
    /// <summary>
    /// Same as OptionalTimestamp, but a JSON null is also rejected.
    /// </summary>
    private static DateTimeOffset RequiredTimestamp(JsonElement root, string name) =>
        OptionalTimestamp(root, name) is { } value ? value : throw InvalidMember(name);
    /// <summary>
    /// Messages name only the member, not its value.
    /// </summary>
    private static InvalidDataException InvalidMember(string name) => new($"The payment aggregate transition '{name}' member is invalid.");
}

/*
 * Converts payment ACKs to and from one canonical UTF-8 JSON form capped at 16 KiB. Serialize
 * checks the shape, writes the members in a fixed order, passes the bytes through CanonicalJsonV1
 * and hands the canonical buffer to the caller; ComputeSha256 hashes that output. Parse accepts
 * input only if it has exactly one of two member lists, contract version 1, values that build an
 * ACK passing validation against the given command, and bytes identical to what Serialize produces
 * for that ACK. Each accepted ACK therefore has a single byte encoding, and the intermediate
 * buffers are zeroed in finally blocks.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgePosPaymentCanonicalAckSerializerV1
{
    /// <summary>
    /// Member names, in ordinal order, of an ACK without a customer financial mutation;
    /// RequireExactObject compares order and count, so a missing, extra, duplicated or reordered
    /// member fails.
    /// </summary>
    private static readonly string[] LegacyRootProperties =
    [
        "authoritativeAtUtc",
        "commandContractVersion",
        "commandSha256",
        "commandType",
        "contractVersion",
        "currencyCode",
        "engineVersion",
        "operationId",
        "orderAmountDue",
        "orderAmountPaid",
        "orderFinalAmount",
        "orderId",
        "orderStableSyncId",
        "orderStatus",
        "orderVersion",
        "paymentAmount",
        "paymentId",
        "paymentIsReversed",
        "paymentOccurredAtUtc",
        "paymentSourceOperationId",
        "paymentTypeStableSyncId",
        "reversalId",
    ];

    /// <summary>
    /// The same list with customerFinancialMutation in its ordinal place between currencyCode and
    /// engineVersion; a match tells Parse to read the mutation.
    /// </summary>
    private static readonly string[] CustomerFinancialMutationRootProperties =
    [
        "authoritativeAtUtc",
        "commandContractVersion",
        "commandSha256",
        "commandType",
        "contractVersion",
        "currencyCode",
        "customerFinancialMutation",
        "engineVersion",
        "operationId",
        "orderAmountDue",
        "orderAmountPaid",
        "orderFinalAmount",
        "orderId",
        "orderStableSyncId",
        "orderStatus",
        "orderVersion",
        "paymentAmount",
        "paymentId",
        "paymentIsReversed",
        "paymentOccurredAtUtc",
        "paymentSourceOperationId",
        "paymentTypeStableSyncId",
        "reversalId",
    ];

    public static byte[] Serialize(HybridEdgePosPaymentCanonicalAckV1 value)
    {
        // Invalid values are rejected before anything is written; Serialize does not check the
        // binding to a command.
        HybridEdgePosPaymentCanonicalAckValidatorV1.ValidateShape(value);

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
        {
            // Members are written in the same ordinal order as the two lists above.
            writer.WriteStartObject();
            writer.WriteString("authoritativeAtUtc", CanonicalUtcTimestampV1.Format(value.AuthoritativeAtUtc));
            writer.WriteNumber("commandContractVersion", value.CommandContractVersion);
            writer.WriteString("commandSha256", value.CommandSha256);
            writer.WriteString("commandType", value.CommandType);
            writer.WriteNumber("contractVersion", value.ContractVersion);
            writer.WriteString("currencyCode", value.CurrencyCode);
            HybridEdgeCustomerFinancialMutationV1? customerFinancialMutation =
                value.CustomerFinancialMutation;
            // The mutation is left out rather than written as null, which gives the legacy member
            // list; reversalId, in contrast, is always written, as null when absent.
            if (customerFinancialMutation is not null)
            {
                writer.WritePropertyName("customerFinancialMutation");
                customerFinancialMutation.WriteCanonicalValue(writer);
            }
            writer.WriteString("engineVersion", value.EngineVersion);
            writer.WriteString("operationId", value.OperationId);
            writer.WriteNumber("orderAmountDue", value.OrderAmountDue);
            writer.WriteNumber("orderAmountPaid", value.OrderAmountPaid);
            writer.WriteNumber("orderFinalAmount", value.OrderFinalAmount);
            writer.WriteNumber("orderId", value.OrderId);
            writer.WriteString("orderStableSyncId", value.OrderStableSyncId);
            writer.WriteString("orderStatus", value.OrderStatus);
            writer.WriteNumber("orderVersion", value.OrderVersion);
            writer.WriteNumber("paymentAmount", value.PaymentAmount);
            writer.WriteNumber("paymentId", value.PaymentId);
            writer.WriteBoolean("paymentIsReversed", value.PaymentIsReversed);
            writer.WriteString("paymentOccurredAtUtc", CanonicalUtcTimestampV1.Format(value.PaymentOccurredAtUtc));
            writer.WriteString("paymentSourceOperationId", value.PaymentSourceOperationId);
            writer.WriteString("paymentTypeStableSyncId", value.PaymentTypeStableSyncId);
            WriteNullableInt32(writer, "reversalId", value.ReversalId);
            writer.WriteEndObject();
        }

        // ToArray copies the stream contents into a separate buffer that the finally block can
        // zero.
        byte[] raw = stream.ToArray();
        byte[] canonical = [];
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            // 16 * 1024 is 16384 bytes, the same limit Parse applies to its input.
            if (canonical.Length > 16 * 1024)
                throw new InvalidDataException("The canonical payment ACK exceeds its size limit.");

            // Ownership moves to the caller: canonical is reset to an empty array so the finally
            // block zeroes only the buffers this method still owns, not the returned bytes.
            byte[] result = canonical;
            canonical = [];
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    public static HybridEdgePosPaymentCanonicalAckV1 Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8,
        HybridEdgeTypedPosCommandV2 exactCommand)
    {
        ArgumentNullException.ThrowIfNull(exactCommand);
        // Checked before any copy or parse, so oversized input never reaches JsonDocument.
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > 16 * 1024)
        {
            throw new InvalidDataException("The canonical payment ACK is empty or oversized.");
        }

        // Copied to an array so the bytes can be compared with the re-serialised form below and
        // zeroed afterwards.
        byte[] input = canonicalJsonUtf8.ToArray();
        byte[] canonical = [];
        try
        {
            using JsonDocument document = JsonDocument.Parse(input);
            JsonElement root = document.RootElement;
            // Checks the member list first, so every later GetProperty finds its member; the
            // result says whether the list with the mutation matched.
            bool hasCustomerFinancialMutation = RequireExactObject(root);
            // Only contract version 1 is accepted.
            if (RequiredInt32(root, "contractVersion") != 1)
                throw new InvalidDataException("The canonical payment ACK version is invalid.");

            var ack = HybridEdgePosPaymentCanonicalAckMaterializerV1.MaterializeWireValue(
                RequiredString(root, "operationId"),
                RequiredString(root, "commandType"),
                RequiredInt32(root, "commandContractVersion"),
                RequiredString(root, "engineVersion"),
                RequiredString(root, "commandSha256"),
                RequiredString(root, "orderStableSyncId"),
                RequiredInt32(root, "orderId"),
                RequiredInt64(root, "orderVersion"),
                RequiredString(root, "orderStatus"),
                RequiredString(root, "currencyCode"),
                RequiredDecimal(root, "orderFinalAmount"),
                RequiredDecimal(root, "orderAmountPaid"),
                RequiredDecimal(root, "orderAmountDue"),
                RequiredInt32(root, "paymentId"),
                RequiredString(root, "paymentSourceOperationId"),
                RequiredString(root, "paymentTypeStableSyncId"),
                RequiredDecimal(root, "paymentAmount"),
                RequiredTimestamp(root, "paymentOccurredAtUtc"),
                RequiredBoolean(root, "paymentIsReversed"),
                OptionalInt32(root, "reversalId"),
                RequiredTimestamp(root, "authoritativeAtUtc"),
                hasCustomerFinancialMutation
                    ? RequiredCustomerFinancialMutation(root)
                    : null);

            // The binding check runs before re-serialising, so a well-formed ACK for a different
            // command fails here.
            HybridEdgePosPaymentCanonicalAckValidatorV1.Validate(ack, exactCommand);
            // Re-serialising and comparing bytes rejects input whose values parse correctly but
            // whose bytes differ from Serialize's output for the same ACK.
            canonical = Serialize(ack);
            // FixedTimeEquals also returns false when the lengths differ.
            bool exactForm = CryptographicOperations.FixedTimeEquals(input, canonical);
            if (!exactForm)
                throw new InvalidDataException("The payment ACK is not canonical.");

            return ack;
        }
        catch (InvalidDataException)
        {
            // Errors this method raised itself pass through unchanged, so their specific messages
            // survive the wrapping below.
            throw;
        }
        catch (Exception ex) when (
            ex is JsonException or ArgumentException or FormatException or InvalidOperationException or OverflowException)
        {
            // Parser, accessor, materializer and validator failures of the listed types become one
            // InvalidDataException with the cause as the inner exception; other types propagate.
            throw new InvalidDataException("The canonical payment ACK is invalid.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Hashes the bytes from Serialize, so the shape check and size limit apply and ACKs with the
    /// same canonical bytes get the same digest.
    /// </summary>
    public static string ComputeSha256(HybridEdgePosPaymentCanonicalAckV1 value)
    {
        byte[] canonical = Serialize(value);
        try
        {
            return CanonicalJsonV1.ComputeSha256Hex(canonical);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Returns false for the legacy member list and true for the list with
    /// customerFinancialMutation; EnumerateObject yields members in source order and keeps
    /// duplicates, so only the exact sequence passes.
    /// </summary>
    private static bool RequireExactObject(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The canonical payment ACK object is invalid.");

        string[] actual = value.EnumerateObject().Select(property => property.Name).ToArray();

        if (actual.SequenceEqual(LegacyRootProperties, StringComparer.Ordinal))
            return false;
        if (actual.SequenceEqual(CustomerFinancialMutationRootProperties, StringComparer.Ordinal))
            return true;

        throw new InvalidDataException("The canonical payment ACK shape is invalid.");
    }

    /// <summary>
    /// Called only when the member list included the mutation; a value that is not an object, or
    /// that TryParse rejects, is reported as invalid data.
    /// </summary>
    private static HybridEdgeCustomerFinancialMutationV1 RequiredCustomerFinancialMutation(
        JsonElement root)
    {
        JsonElement value = root.GetProperty("customerFinancialMutation");
        if (value.ValueKind != JsonValueKind.Object ||
            !HybridEdgeCustomerFinancialMutationV1.TryParse(value, out HybridEdgeCustomerFinancialMutationV1? parsed) ||
            parsed is null)
        {
            throw new InvalidDataException("The canonical payment ACK 'customerFinancialMutation' member is invalid.");
        }

        return parsed;
    }

    private static string RequiredString(JsonElement root, string name)
    {
        JsonElement value = root.GetProperty(name);
        // Only JSON strings are accepted; null and every other kind throw InvalidMember.
        return value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : throw InvalidMember(name);
    }

    private static int RequiredInt32(JsonElement root, string name)
    {
        JsonElement value = root.GetProperty(name);
        // TryGetInt32 fails for fractions and out-of-range values such as 1.5 or 2147483648, which
        // are reported as invalid instead of truncated.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int parsed)
            ? parsed
            : throw InvalidMember(name);
    }

    private static long RequiredInt64(JsonElement root, string name)
    {
        JsonElement value = root.GetProperty(name);
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long parsed)
            ? parsed
            : throw InvalidMember(name);
    }

    private static decimal RequiredDecimal(JsonElement root, string name)
    {
        JsonElement value = root.GetProperty(name);
        // TryGetDecimal fails for numbers outside decimal's range, which are reported as invalid.
        return value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out decimal parsed)
            ? parsed
            : throw InvalidMember(name);
    }

    private static bool RequiredBoolean(JsonElement root, string name)
    {
        JsonElement value = root.GetProperty(name);
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw InvalidMember(name),
        };
    }

    /// <summary>
    /// The member must still be present, as RequireExactObject ensures; only JSON null maps to
    /// null, and a number must fit in Int32.
    /// </summary>
    private static int? OptionalInt32(JsonElement root, string name)
    {
        JsonElement value = root.GetProperty(name);
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out int parsed) => parsed,
            JsonValueKind.Null => null,
            _ => throw InvalidMember(name),
        };
    }

    private static DateTimeOffset RequiredTimestamp(JsonElement root, string name)
    {
        // Parsed with the same CanonicalUtcTimestampV1 helper that Serialize formats with, which
        // is what lets the byte comparison in Parse succeed.
        return CanonicalUtcTimestampV1.TryParse(RequiredString(root, name), out DateTimeOffset timestamp)
            ? timestamp
            : throw InvalidMember(name);
    }

    private static InvalidDataException InvalidMember(string name) =>
        new("The canonical payment ACK '" + name + "' member is invalid.");

    /// <summary>
    /// Writes an explicit null instead of skipping the member, which keeps reversalId in both
    /// member lists.
    /// </summary>
    private static void WriteNullableInt32(
        Utf8JsonWriter writer,
        string name,
        int? value)
    {
        if (value is { } present)
            writer.WriteNumber(name, present);
        else
            writer.WriteNull(name);
    }
}

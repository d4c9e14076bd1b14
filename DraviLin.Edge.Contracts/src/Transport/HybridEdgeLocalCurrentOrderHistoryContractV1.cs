/*
 * Defines the order history contract's constants and computes a SHA-256 fingerprint of an opaque
 * stock movement. The movement's fields are written as compact UTF-8 JSON in a fixed property
 * order, with the Write overloads emitting explicit nulls. The written bytes are then hashed and
 * returned as lowercase hex. Because the hash covers the exact bytes, any change to a property
 * name, the field order or a value's formatting changes the result.
 */
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Edge-local current order history contract V1.
/// </summary>
public static class HybridEdgeLocalCurrentOrderHistoryContractV1
{
    public const int CurrentContractVersion = 1;
    public const string ContractType = "hybrid-edge-local-current-order-history-v1";

    public const int DefaultPageSize = 50;
    public const int MaximumPageSize = 200;
    public const int MaximumCursorLength = 128;
    public const int MaximumNodeIdLength = 128;

    public const string HistoricalSourceKind = "historical-api-v1";

    public static string ComputeOpaqueStockMovementSourceFactSha256(
        HybridEdgeLocalCurrentOrderHistoryOpaqueStockMovementV1 value)
    {
        // A null movement throws ArgumentNullException before anything is written.
        ArgumentNullException.ThrowIfNull(value);
        var buffer = new ArrayBufferWriter<byte>();
        // Indented is false, so no whitespace enters the bytes and equal values always produce an
        // identical byte sequence.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = false }))
        {
            writer.WriteStartObject();
            Write(writer, "persistentMovementId", value.PersistentMovementId);
            Write(writer, "sourceKind", value.SourceKind);
            Write(writer, "historicalIdentity", value.HistoricalIdentity);
            Write(writer, "sourceOperationId", value.SourceOperationId);
            writer.WriteNumber("canonicalStockMovementId", value.CanonicalStockMovementId);
            writer.WriteNumber("ingredientId", value.IngredientId);
            writer.WriteNumber("unitId", value.UnitId);
            Write(writer, "movementType", value.MovementType);
            writer.WriteNumber("quantityDelta", value.QuantityDelta);
            Write(writer, "requestedQuantityChange", value.RequestedQuantityChange);
            Write(writer, "costAtTime", value.CostAtTime);
            Write(writer, "totalCost", value.TotalCost);
            Write(writer, "referenceType", value.ReferenceType);
            Write(writer, "referenceId", value.ReferenceId);
            Write(writer, "referenceNumber", value.ReferenceNumber);
            Write(writer, "notes", value.Notes);
            Write(writer, "reason", value.Reason);
            Write(writer, "stockBefore", value.StockBefore);
            Write(writer, "stockAfter", value.StockAfter);
            Write(writer, "supplierId", value.SupplierId);
            Write(writer, "canonicalOrderId", value.CanonicalOrderId);
            Write(writer, "createdByUserId", value.CreatedByUserId);
            Write(writer, "createdByUserName", value.CreatedByUserName);
            // Converting to UTC before the round-trip "O" format makes equal instants hash alike,
            // for example 10:00+02:00 and 08:00+00:00 both become 08:00 with a +00:00 offset.
            writer.WriteString(
                "occurredAtUtc",
                value.OccurredAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            writer.WriteEndObject();
            // Flushing pushes any pending output into the buffer, so WrittenSpan holds the whole
            // object before it is hashed.
            writer.Flush();
        }

        // Convert.ToHexString yields uppercase, so lowercasing gives a stable 64-character
        // lowercase digest.
        return Convert.ToHexString(SHA256.HashData(buffer.WrittenSpan)).ToLowerInvariant();
    }

    /// <summary>
    /// Each overload writes a null value as an explicit JSON null instead of skipping the property,
    /// so every property name appears in every hashed payload.
    /// </summary>
    private static void Write(Utf8JsonWriter writer, string name, string? value)
    {
        if (value is null) { writer.WriteNull(name); return; }
        writer.WriteString(name, value);
    }

    private static void Write(Utf8JsonWriter writer, string name, decimal? value)
    {
        if (value is null) { writer.WriteNull(name); return; }
        writer.WriteNumber(name, value.Value);
    }

    private static void Write(Utf8JsonWriter writer, string name, int? value)
    {
        if (value is null) { writer.WriteNull(name); return; }
        writer.WriteNumber(name, value.Value);
    }
}

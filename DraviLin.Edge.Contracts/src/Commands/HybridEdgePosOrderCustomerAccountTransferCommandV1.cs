/*
 * Parses and validates a JSON command that moves an order's amount due onto a customer account,
 * and writes an accepted command back as canonical UTF-8 JSON. TryParse first demands one of two
 * exact property sets, the older one lacking customerFinancialMutation. It then reads each field
 * with a helper that refuses anything not already in normalized form. CreateCanonicalPayload
 * applies the same limits to the record's own values, so a record built directly rather than
 * parsed is checked too. It then writes the properties in ordinal order and passes the bytes
 * through CanonicalJsonV1.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Edge.Contracts.Commands;

public sealed record HybridEdgePosOrderCustomerAccountTransferCommandV1(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string? CustomerStableSyncId,
    string? PreviousCustomerStableSyncId,
    decimal AmountDue,
    string? Notes,
    HybridEdgeCustomerFinancialMutationV1? CustomerFinancialMutation = null)
{
    /// <summary>
    /// In the older payload shape, exactly these six names must appear, with no
    /// customerFinancialMutation.
    /// </summary>
    private static readonly string[] LegacyExactPropertyNames =
    [
        "amountDue",
        "customerStableSyncId",
        "expectedOrderVersion",
        "notes",
        "orderSyncId",
        "previousCustomerStableSyncId"
    ];

    /// <summary>
    /// The current shape has the same six names plus customerFinancialMutation, which must be
    /// present even when its value is null.
    /// </summary>
    private static readonly string[] ExactPropertyNames =
    [
        "amountDue",
        "customerFinancialMutation",
        "customerStableSyncId",
        "expectedOrderVersion",
        "notes",
        "orderSyncId",
        "previousCustomerStableSyncId"
    ];

    public const int CurrentContractVersion = 1;
    public const string CurrentEngineVersion =
        "pos-order-customer-account-transfer-kernel-v1";
    public const int MaximumNotesLength = 1000;
    /// <summary>
    /// This is the largest accepted amount, and both TryAmountDue and CreateCanonicalPayload treat
    /// it as an inclusive bound.
    /// </summary>
    private const decimal MaximumMoney = 999_999_999.99m;

    public static bool TryParse(
        JsonElement payload,
        out HybridEdgePosOrderCustomerAccountTransferCommandV1? command)
    {
        command = null;
        try
        {
            // The shape is checked first, so every later TryGetProperty runs on an object with
            // known names, and the first helper that fails ends the chain.
            if (!HasExactShape(payload) ||
                !TryStableId(payload, "orderSyncId", required: true, out var orderSyncId) ||
                !TryExpectedVersion(payload, out var expectedOrderVersion) ||
                !TryStableId(payload, "customerStableSyncId", required: true, out var customerSyncId) ||
                !TryStableId(
                    payload,
                    "previousCustomerStableSyncId",
                    required: false,
                    out var previousCustomerSyncId) ||
                !TryAmountDue(payload, out var amountDue) ||
                !TryOptionalText(payload, "notes", MaximumNotesLength, out var notes) ||
                !TryCustomerFinancialMutation(
                    payload,
                    out var customerFinancialMutation))
            {
                return false;
            }

            // Both ids are non-null here because they were read with required: true, which returns
            // false for JSON null.
            command = new HybridEdgePosOrderCustomerAccountTransferCommandV1(
                orderSyncId!,
                expectedOrderVersion,
                customerSyncId!,
                previousCustomerSyncId,
                amountDue,
                notes,
                customerFinancialMutation);
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            InvalidOperationException or
            KeyNotFoundException or
            FormatException or
            OverflowException)
        {
            // Only the listed exception types become a plain false with no command; any other
            // exception still propagates.
            command = null;
            return false;
        }
    }

    public byte[] CreateCanonicalPayload()
    {
        // The results are discarded because these calls only validate, and the ids are later
        // written as stored rather than normalized.
        _ = PosCustomerContactV1.NormalizeStableId(
            OrderStableSyncId,
            nameof(OrderStableSyncId));
        _ = PosCustomerContactV1.NormalizeStableId(
            CustomerStableSyncId,
            nameof(CustomerStableSyncId));
        if (PreviousCustomerStableSyncId is not null)
        {
            _ = PosCustomerContactV1.NormalizeStableId(
                PreviousCustomerStableSyncId,
                nameof(PreviousCustomerStableSyncId));
        }
        // These are the same bounds as parsing: the version runs from 1 to long.MaxValue - 1, and
        // the amount is above zero, at most MaximumMoney, with at most two decimals. For example,
        // 12.345 rounds toward zero to 12.34, differs from itself, and throws.
        if (ExpectedOrderVersion <= 0 || ExpectedOrderVersion == long.MaxValue ||
            AmountDue <= 0m ||
            AmountDue > MaximumMoney ||
            decimal.Round(AmountDue, 2, MidpointRounding.ToZero) != AmountDue)
        {
            throw new ArgumentException(
                "The customer account transfer is invalid.");
        }

        // Unlike the ids, notes are written in normalized form, and a null result is written as
        // JSON null.
        var normalizedNotes = PosCustomerContactV1.NormalizeOptionalText(
            Notes,
            MaximumNotesLength,
            nameof(Notes));
        // Validate runs before any output, so an invalid mutation throws without producing a
        // payload.
        CustomerFinancialMutation?.Validate();
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            // Names are written in ordinal order, and optional ids and notes are written as
            // explicit nulls so the key set matches a parse shape. The mutation key is left out
            // when it is null, which gives the legacy six-name shape.
            writer.WriteStartObject();
            writer.WriteNumber("amountDue", AmountDue);
            if (CustomerFinancialMutation is not null)
            {
                writer.WritePropertyName("customerFinancialMutation");
                CustomerFinancialMutation.WriteCanonicalValue(writer);
            }
            writer.WriteString("customerStableSyncId", CustomerStableSyncId);
            writer.WriteNumber("expectedOrderVersion", ExpectedOrderVersion);
            if (normalizedNotes is null)
            {
                writer.WriteNull("notes");
            }
            else
            {
                writer.WriteString("notes", normalizedNotes);
            }
            writer.WriteString("orderSyncId", OrderStableSyncId);
            if (PreviousCustomerStableSyncId is null)
            {
                writer.WriteNull("previousCustomerStableSyncId");
            }
            else
            {
                writer.WriteString(
                    "previousCustomerStableSyncId",
                    PreviousCustomerStableSyncId);
            }
            writer.WriteEndObject();
        }

        // The intermediate buffer is zeroed after canonicalization, whether or not
        // CanonicalizeToUtf8 throws.
        var value = stream.ToArray();
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(value);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(value);
        }
    }

    private static bool HasExactShape(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var names = payload
            .EnumerateObject()
            .Select(property => property.Name)
            .ToArray();
        // Duplicate names are refused first, and then the names must equal one of the two sets
        // exactly, in any order. For example, six legacy names plus an unknown seventh match
        // neither set.
        return names.Distinct(StringComparer.Ordinal).Count() == names.Length &&
               ((names.Length == LegacyExactPropertyNames.Length &&
                 names.All(name => LegacyExactPropertyNames.Contains(
                     name,
                     StringComparer.Ordinal))) ||
                (names.Length == ExactPropertyNames.Length &&
                 names.All(name => ExactPropertyNames.Contains(
                     name,
                     StringComparer.Ordinal))));
    }

    private static bool TryStableId(
        JsonElement payload,
        string propertyName,
        bool required,
        out string? value)
    {
        value = null;
        if (!payload.TryGetProperty(propertyName, out var element))
        {
            return false;
        }
        // JSON null is allowed only for an optional id and leaves the value null.
        if (element.ValueKind == JsonValueKind.Null)
        {
            return !required;
        }

        if (element.ValueKind != JsonValueKind.String ||
            element.GetString() is not { } raw)
        {
            return false;
        }

        try
        {
            value = PosCustomerContactV1.NormalizeStableId(raw, propertyName);
            // Normalization must leave the text unchanged, so only ids already in normalized form
            // are accepted; an id that would change is refused, not corrected.
            return string.Equals(value, raw, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            value = null;
            return false;
        }
    }

    private static bool TryExpectedVersion(
        JsonElement payload,
        out long value)
    {
        value = 0;
        // The number must fit a long with no fraction, and must lie between 1 and long.MaxValue -
        // 1. For example, 3.5 fails TryGetInt64.
        return payload.TryGetProperty("expectedOrderVersion", out var element) &&
               element.ValueKind == JsonValueKind.Number &&
               element.TryGetInt64(out value) &&
               value > 0 &&
               value < long.MaxValue;
    }

    private static bool TryAmountDue(JsonElement payload, out decimal value)
    {
        value = 0;
        // For example, 10.50 passes because it equals its two-place rounding, while 10.005 and 0
        // fail.
        return payload.TryGetProperty("amountDue", out var element) &&
               element.ValueKind == JsonValueKind.Number &&
               element.TryGetDecimal(out value) &&
               value > 0 &&
               value <= MaximumMoney &&
               decimal.Round(value, 2, MidpointRounding.ToZero) == value;
    }

    private static bool TryOptionalText(
        JsonElement payload,
        string propertyName,
        int maximumLength,
        out string? value)
    {
        value = null;
        if (!payload.TryGetProperty(propertyName, out var element))
        {
            return false;
        }
        // Only JSON null means no text, and the property itself must still be present.
        if (element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind != JsonValueKind.String ||
            element.GetString() is not { } raw)
        {
            return false;
        }

        try
        {
            value = PosCustomerContactV1.NormalizeOptionalText(
                raw,
                maximumLength,
                propertyName);
            // A string that normalization maps to null, or changes in any way, is refused, so
            // absence must be sent as JSON null.
            return value is not null && string.Equals(value, raw, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            value = null;
            return false;
        }
    }

    private static bool TryCustomerFinancialMutation(
        JsonElement payload,
        out HybridEdgeCustomerFinancialMutationV1? mutation)
    {
        mutation = null;
        if (!payload.TryGetProperty(
                "customerFinancialMutation",
                out var element))
        {
            // An absent property means the legacy shape, which HasExactShape has already approved,
            // and the mutation stays null.
            return true;
        }

        // JSON null also yields no mutation, and any other value goes to the mutation's own
        // TryParse.
        return element.ValueKind == JsonValueKind.Null ||
               HybridEdgeCustomerFinancialMutationV1.TryParse(
                   element,
                   out mutation);
    }
}

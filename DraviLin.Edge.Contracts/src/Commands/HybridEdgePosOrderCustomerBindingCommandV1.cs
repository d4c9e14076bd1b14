/*
 * Defines the version 1 command that binds a customer, with a contact snapshot, to an order at an
 * expected order version. TryParse accepts a JSON object only when it has exactly the five known
 * keys, stable ids that are already normalized, an expected version from 1 to long.MaxValue - 1,
 * and a contact that the snapshot's own parser accepts. Any rejection returns false with a null
 * command. CreateCanonicalPayload writes the same five keys back out through CanonicalJsonV1. The
 * OrderStableSyncId property travels under the JSON key orderSyncId in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Commands;

public sealed record HybridEdgePosOrderCustomerBindingCommandV1(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string CustomerStableSyncId,
    string? PreviousCustomerStableSyncId,
    HybridEdgePosOrderCustomerContactSnapshotV1 CustomerContact)
{
    public const int CurrentContractVersion = 1;
    public const string CurrentEngineVersion = "pos-order-customer-binding-kernel-v1";

    /// <summary>
    /// The complete key set of the payload root, compared ordinally, so a key that differs only in
    /// case counts as unknown; CreateCanonicalPayload emits exactly these names.
    /// </summary>
    private static readonly string[] ExactPropertyNames =
    {
        "customerContact",
        "customerStableSyncId",
        "expectedOrderVersion",
        "orderSyncId",
        "previousCustomerStableSyncId"
    };

    public static bool TryParse(
        JsonElement payload,
        out HybridEdgePosOrderCustomerBindingCommandV1? command)
    {
        command = null;

        try
        {
            // The checks run left to right and stop at the first failure, so the shape check
            // ensures every later lookup finds its key; the previous customer id is the only id
            // that may be JSON null.
            if (!HasExactShape(payload) ||
                !TryStableId(payload, "orderSyncId", true, out var orderSyncId) ||
                !TryExpectedVersion(payload, out var expectedOrderVersion) ||
                !TryStableId(payload, "customerStableSyncId", true, out var customerStableSyncId) ||
                !TryStableId(payload, "previousCustomerStableSyncId", false, out var previousCustomerStableSyncId) ||
                !payload.TryGetProperty("customerContact", out var customerContactValue) ||
                !HybridEdgePosOrderCustomerContactSnapshotV1.TryParse(
                    customerContactValue,
                    out var customerContact) ||
                customerContact is null)
            {
                return false;
            }

            command = new HybridEdgePosOrderCustomerBindingCommandV1(
                orderSyncId!,
                expectedOrderVersion,
                customerStableSyncId!,
                previousCustomerStableSyncId,
                customerContact);

            return true;
        }
        catch (Exception error) when (
            error is ArgumentException or InvalidOperationException or
                KeyNotFoundException or FormatException or OverflowException)
        {
            command = null;
            return false;
        }
    }

    public byte[] CreateCanonicalPayload()
    {
        // The positional constructor does not refuse a null contact, so a command built directly,
        // without TryParse, is checked here before its fields are read.
        ArgumentNullException.ThrowIfNull(CustomerContact);
        CustomerContact.Validate();

        var payload = new
        {
            customerContact = new
            {
                deliveryAddress = CustomerContact.DeliveryAddress,
                deliveryNotes = CustomerContact.DeliveryNotes,
                phone = CustomerContact.Phone
            },
            customerStableSyncId = CustomerStableSyncId,
            expectedOrderVersion = ExpectedOrderVersion,
            orderSyncId = OrderStableSyncId,
            previousCustomerStableSyncId = PreviousCustomerStableSyncId
        };

        var raw = JsonSerializer.SerializeToUtf8Bytes(payload);

        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(raw);
        }
        finally
        {
            // Clears the intermediate serialized buffer, which holds the contact's phone and
            // address, whether canonicalization returns or throws.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    private static bool HasExactShape(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var names = payload.EnumerateObject()
            .Select(static property => property.Name)
            .ToArray();

        // The keys are exactly the expected five only when all three conditions hold: equal count,
        // no duplicate names, and every name known. For example, a payload that repeats
        // orderSyncId and omits reason has five names but only four distinct ones, so it is
        // rejected.
        return names.Length == ExactPropertyNames.Length &&
               names.Distinct(StringComparer.Ordinal).Count() == names.Length &&
               names.All(name => ExactPropertyNames.Contains(name, StringComparer.Ordinal));
    }

    private static bool TryStableId(
        JsonElement payload,
        string propertyName,
        bool required,
        out string? value)
    {
        value = null;

        // A missing key fails even for an optional id; optional means the key may hold null, not
        // that it may be absent.
        if (!payload.TryGetProperty(propertyName, out var property))
        {
            return false;
        }

        if (property.ValueKind == JsonValueKind.Null)
        {
            return !required;
        }

        if (property.ValueKind != JsonValueKind.String ||
            property.GetString() is not { } raw)
        {
            return false;
        }

        try
        {
            value = PosCustomerContactV1.NormalizeStableId(raw, propertyName);
            // Only ids that normalization leaves unchanged are accepted, so a raw value that
            // NormalizeStableId would rewrite in any way is rejected rather than corrected.
            return string.Equals(value, raw, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            value = null;
            return false;
        }
    }

    private static bool TryExpectedVersion(JsonElement payload, out long value)
    {
        value = 0;

        if (!payload.TryGetProperty("expectedOrderVersion", out var property) ||
            property.ValueKind != JsonValueKind.Number ||
            !property.TryGetInt64(out value))
        {
            return false;
        }

        // TryGetInt64 already rejects fractions such as 1.5 and numbers beyond the long range;
        // this line limits the version to 1 through long.MaxValue - 1.
        return value > 0 && value < long.MaxValue;
    }
}

/*
 * Validates and serializes a command that reverses a customer account transfer on a POS order.
 * TryParse accepts a JSON object only if it has exactly the five listed properties and each one
 * passes its own checker. When a financial mutation is present, it must also be a debit of the
 * same amount for the same customer. CreateCanonicalPayload applies the same range and mutation
 * rules to the record's current values, because a record built directly never went through
 * TryParse. It then writes the fields in a fixed order and passes the bytes to the canonicalizer.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Commands;

public sealed record HybridEdgePosOrderCustomerAccountTransferReversalCommandV1(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string CustomerStableSyncId,
    decimal Amount,
    HybridEdgeCustomerFinancialMutationV1 CustomerFinancialMutation)
{
    /// <summary>
    /// This is the ordinal, case-sensitive set of the only accepted JSON property names. The order
    /// id is read from "orderSyncId" even though the record member is OrderStableSyncId.
    /// </summary>
    private static readonly string[] ExactPropertyNames =
    [
        "amount",
        "customerFinancialMutation",
        "customerStableSyncId",
        "expectedOrderVersion",
        "orderSyncId"
    ];

    /// <summary>
    /// Parsing and canonical writing share this upper bound, so an amount of 1_000_000_000.00 fails
    /// both.
    /// </summary>
    private const decimal MaximumMoney = 999_999_999.99m;

    public const int CurrentContractVersion = 1;
    public const string CurrentEngineVersion = "pos-order-customer-account-transfer-reversal-kernel-v1";

    /// <summary>
    /// Returns false instead of throwing for a malformed payload, and the out value is non-null
    /// only on success.
    /// </summary>
    public static bool TryParse(
        JsonElement payload,
        out HybridEdgePosOrderCustomerAccountTransferReversalCommandV1? command)
    {
        command = null;

        try
        {
            // The checks short-circuit on the first failure, so the later out variables are read
            // only when every check has passed.
            if (!HasExactShape(payload)
                || !TryStableId(payload, "orderSyncId", out var orderSyncId)
                || !TryExpectedVersion(payload, out var expectedVersion)
                || !TryStableId(payload, "customerStableSyncId", out var customerSyncId)
                || !TryAmount(payload, out var amount)
                || !TryCustomerFinancialMutation(payload, out var mutation))
            {
                return false;
            }

            var parsed = new HybridEdgePosOrderCustomerAccountTransferReversalCommandV1(
                orderSyncId!,
                expectedVersion,
                customerSyncId!,
                amount,
                mutation!);

            // A JSON null mutation gives a null member and skips this check. Otherwise the
            // mutation must match this command's amount and customer.
            if (mutation is not null && !IsReversalMutation(parsed, mutation))
            {
                return false;
            }

            command = parsed;
            return true;
        }
        catch (Exception ex) when (
            ex is ArgumentException
                or InvalidOperationException
                or KeyNotFoundException
                or FormatException
                or OverflowException)
        {
            // Exceptions of these five types become a plain false, whether they come from the
            // stable id normalizer or from the mutation's own parsing and validation. Any other
            // exception type still propagates.
            command = null;
            return false;
        }
    }

    /// <summary>
    /// Throws ArgumentException when the values break the parsing rules, so a record that TryParse
    /// would reject cannot produce a payload.
    /// </summary>
    public byte[] CreateCanonicalPayload()
    {
        // The return values are discarded, so these calls only serve to throw on an unacceptable
        // id.
        PosCustomerContactV1.NormalizeStableId(
            OrderStableSyncId,
            nameof(OrderStableSyncId));
        PosCustomerContactV1.NormalizeStableId(
            CustomerStableSyncId,
            nameof(CustomerStableSyncId));

        // Mirrors TryExpectedVersion and TryAmount. For example, Amount 12.345 rounds toward zero
        // to 12.34, which differs from the original, so it is rejected.
        if (
            ExpectedOrderVersion <= 0
            || ExpectedOrderVersion == long.MaxValue
            || Amount <= 0m
            || Amount > MaximumMoney
            || decimal.Round(Amount, 2, MidpointRounding.ToZero) != Amount
            || (CustomerFinancialMutation is { } mutation
                && !IsReversalMutation(this, mutation)))
        {
            throw new ArgumentException(
                "The customer account transfer reversal is invalid.");
        }

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            // Properties are written in ordinal name order, the same order as ExactPropertyNames.
            // A missing mutation is written as an explicit null, so the output always has all five
            // keys.
            writer.WriteStartObject();
            writer.WriteNumber("amount", Amount);
            if (CustomerFinancialMutation is not null)
            {
                writer.WritePropertyName("customerFinancialMutation");
                CustomerFinancialMutation.WriteCanonicalValue(writer);
            }
            else
            {
                writer.WriteNull("customerFinancialMutation");
            }

            writer.WriteString("customerStableSyncId", CustomerStableSyncId);
            writer.WriteNumber("expectedOrderVersion", ExpectedOrderVersion);
            writer.WriteString("orderSyncId", OrderStableSyncId);
            writer.WriteEndObject();
        }

        var raw = stream.ToArray();
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(raw);
        }
        finally
        {
            // The intermediate buffer is wiped whether canonicalization succeeds or throws, so
            // only the returned canonical bytes remain.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    private static bool IsReversalMutation(
        HybridEdgePosOrderCustomerAccountTransferReversalCommandV1 command,
        HybridEdgeCustomerFinancialMutationV1 mutation)
    {
        // Validate runs first, so a mutation that fails its own rules throws here rather than
        // returning false.
        mutation.Validate();
        return mutation.AdjustmentKind == "debit"
            && mutation.TransactionType == "OrderTransferReversal"
            && mutation.Amount == command.Amount
            && string.Equals(
                mutation.CustomerStableSyncId,
                command.CustomerStableSyncId,
                StringComparison.Ordinal);
    }

    private static bool HasExactShape(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var propertyNames = payload
            .EnumerateObject()
            .Select(static property => property.Name)
            .ToArray();
        // Rejects duplicate names as well as extra ones. For example, five names with "amount"
        // twice and "orderSyncId" missing match the expected length but have only four distinct
        // names.
        return propertyNames.Distinct(StringComparer.Ordinal).Count()
                == propertyNames.Length
            && propertyNames.Length == ExactPropertyNames.Length
            && propertyNames.All(name =>
                ExactPropertyNames.Contains(name, StringComparer.Ordinal));
    }

    private static bool TryStableId(
        JsonElement payload,
        string propertyName,
        out string? value)
    {
        value = null;
        if (!payload.TryGetProperty(propertyName, out var element)
            || element.ValueKind != JsonValueKind.String
            || element.GetString() is not { } raw)
        {
            return false;
        }

        try
        {
            value = PosCustomerContactV1.NormalizeStableId(raw, propertyName);
            // The id is accepted only if normalizing leaves it unchanged, so a value the
            // normalizer would rewrite is refused rather than silently altered.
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
        // TryGetInt64 fails for fractions such as 3.5 and for values beyond the range of long. The
        // range test then refuses 0, negatives and long.MaxValue.
        return payload.TryGetProperty("expectedOrderVersion", out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt64(out value)
            && value is > 0 and < long.MaxValue;
    }

    private static bool TryAmount(JsonElement payload, out decimal value)
    {
        value = 0m;
        // Allows at most two decimal places. 10.50 passes because decimal equality ignores
        // trailing zeros, but 10.505 does not.
        return payload.TryGetProperty("amount", out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetDecimal(out value)
            && value is > 0m and <= MaximumMoney
            && decimal.Round(value, 2, MidpointRounding.ToZero) == value;
    }

    private static bool TryCustomerFinancialMutation(
        JsonElement payload,
        out HybridEdgeCustomerFinancialMutationV1? mutation)
    {
        mutation = null;
        // The property must be present. An explicit null is a valid "no mutation" and leaves
        // mutation null.
        if (!payload.TryGetProperty("customerFinancialMutation", out var element))
        {
            return false;
        }

        return element.ValueKind == JsonValueKind.Null
            || HybridEdgeCustomerFinancialMutationV1.TryParse(element, out mutation);
    }
}

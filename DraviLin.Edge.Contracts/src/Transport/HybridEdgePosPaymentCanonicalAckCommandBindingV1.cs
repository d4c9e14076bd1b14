/*
 * Checks that a canonical payment ACK belongs to one exact typed POS command, and throws the same
 * ArgumentException at the first mismatch. Validate first matches the ACK's envelope fields
 * against the command and the registry descriptor, and requires the order version to advance by
 * exactly one. It then compares the ACK's command digest and re-reads the command's canonical
 * payload JSON to match the payment fields and the optional customer financial mutation.
 * ReadExactPayload turns that payload into a private PaymentPayloadBinding record and zeroes the
 * payload bytes afterwards.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Transport;

internal static class HybridEdgePosPaymentCanonicalAckCommandBindingV1
{
    internal static void Validate(
        HybridEdgePosPaymentCanonicalAckV1 value,
        HybridEdgeTypedPosCommandV2 exactCommand)
    {
        // Looks the descriptor up again from the command's own type, contract version and engine
        // version, so a command carrying any other descriptor fails the comparison below.
        HybridEdgePosCommandDescriptorV2 actual = HybridEdgePosCommandRegistryV2.Require(
            exactCommand.CommandType,
            exactCommand.CommandContractVersion,
            exactCommand.EngineVersion);
        long expectedOrderVersion = default;
        // Identity fields are compared ordinally, so case differences count as mismatches; the
        // ACK's order id must equal the command's aggregate id, and a command without an expected
        // aggregate version cannot be bound.
        bool bindingMismatch =
            !Equals(exactCommand.Descriptor, actual) ||
            !string.Equals(value.OperationId, exactCommand.OperationId, StringComparison.Ordinal) ||
            !string.Equals(value.CommandType, exactCommand.CommandType, StringComparison.Ordinal) ||
            value.CommandContractVersion != exactCommand.CommandContractVersion ||
            !string.Equals(value.EngineVersion, exactCommand.EngineVersion, StringComparison.Ordinal) ||
            !string.Equals(value.OrderStableSyncId, exactCommand.AggregateId, StringComparison.Ordinal) ||
            exactCommand.ExpectedAggregateVersion is null;
        if (!bindingMismatch)
        {
            expectedOrderVersion = exactCommand.ExpectedAggregateVersion.GetValueOrDefault();
            // Only versions from 1 to long.MaxValue - 1 pass, which keeps the + 1 below from
            // overflowing; for an expected version of 7 the ACK must report order version 8.
            bindingMismatch = expectedOrderVersion is <= 0 or long.MaxValue;
        }
        if (bindingMismatch ||
            value.OrderVersion != expectedOrderVersion + 1)
        {
            throw InvalidBinding();
        }

        // The digest ties the ACK to the whole command, not only to the fields compared above.
        string commandDigest = exactCommand.ComputeCanonicalSha256();
        if (!HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
            value.CommandSha256,
            commandDigest))
        {
            throw InvalidBinding();
        }

        // A second pass against the payload JSON, because the order id, expected version, payment
        // type, amount and currency are read from the payload rather than the envelope; the source
        // operation id is the command's own operation id.
        PaymentPayloadBinding expectedPayload = ReadExactPayload(exactCommand);
        if (!string.Equals(value.OrderStableSyncId, expectedPayload.OrderStableSyncId, StringComparison.Ordinal) ||
            value.OrderVersion != expectedPayload.ExpectedOrderVersion + 1 ||
            !string.Equals(value.PaymentSourceOperationId, expectedPayload.PaymentSourceOperationId, StringComparison.Ordinal) ||
            !string.Equals(value.PaymentTypeStableSyncId, expectedPayload.PaymentTypeStableSyncId, StringComparison.Ordinal) ||
            value.PaymentAmount != expectedPayload.Amount ||
            !string.Equals(value.CurrencyCode, expectedPayload.CurrencyCode, StringComparison.Ordinal))
        {
            throw InvalidBinding();
        }

        // A payload without a mutation requires an ACK without one; otherwise
        // HasExactResultBinding on the payload's mutation decides whether the ACK's mutation
        // matches.
        if (expectedPayload.CustomerFinancialMutation is null)
        {
            if (value.CustomerFinancialMutation is not null)
            {
                throw InvalidBinding();
            }
        }
        else if (!expectedPayload.CustomerFinancialMutation.HasExactResultBinding(
            value.CustomerFinancialMutation))
        {
            throw InvalidBinding();
        }
    }

    /// <summary>
    /// Runs the type-specific payload validator for the two accepted payment command types and
    /// extracts the values Validate compares; any other command type is rejected.
    /// </summary>
    private static PaymentPayloadBinding ReadExactPayload(
        HybridEdgeTypedPosCommandV2 command)
    {
        byte[] canonical = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            using JsonDocument document = JsonDocument.Parse(canonical);
            JsonElement root = document.RootElement;
            if (string.Equals(
                command.CommandType,
                "payment.cash-created",
                StringComparison.Ordinal))
            {
                HybridEdgePosPaymentCommandPayloadValidatorV2.ValidateCash(
                    root,
                    command.AggregateId,
                    command.ExpectedAggregateVersion);
            }
            else if (string.Equals(
                command.CommandType,
                "payment.manual-created",
                StringComparison.Ordinal))
            {
                HybridEdgePosPaymentCommandPayloadValidatorV2.ValidateManual(
                    root,
                    command.AggregateId,
                    command.ExpectedAggregateVersion);
            }
            else
            {
                throw InvalidBinding();
            }

            // GetProperty throws KeyNotFoundException for a missing member, and the Get accessors
            // throw on a wrong kind or range; the catch below turns these into the binding error.
            return new PaymentPayloadBinding(
                root.GetProperty("orderSyncId").GetString()!,
                root.GetProperty("expectedOrderVersion").GetInt64(),
                command.OperationId,
                root.GetProperty("paymentTypeSyncId").GetString()!,
                root.GetProperty("amount").GetDecimal(),
                root.GetProperty("currencyCode").GetString()!,
                ReadCustomerFinancialMutation(root));
        }
        catch (Exception ex) when (
            ex is JsonException or
            System.IO.InvalidDataException or
            ArgumentException or
            InvalidOperationException or
            System.Collections.Generic.KeyNotFoundException or
            OverflowException or
            FormatException)
        {
            // The listed failures become the binding error with the cause kept as the inner
            // exception; other exception types propagate unchanged.
            throw InvalidBinding(ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Every binding failure carries the same message and parameter name, so the message does not
    /// show which check failed.
    /// </summary>
    private static ArgumentException InvalidBinding(Exception? innerException = null) =>
        new(
            "The canonical payment ACK is not bound to the exact typed command.",
            nameof(HybridEdgeTypedPosCommandV2),
            innerException);

    /// <summary>
    /// An absent member means no mutation; a member that is present but not an object, or that
    /// TryParse rejects, fails the binding instead of counting as absent.
    /// </summary>
    private static HybridEdgeCustomerFinancialMutationV1? ReadCustomerFinancialMutation(
        JsonElement root)
    {
        if (!root.TryGetProperty("customerFinancialMutation", out JsonElement value))
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.Object ||
            !HybridEdgeCustomerFinancialMutationV1.TryParse(value, out HybridEdgeCustomerFinancialMutationV1? parsed) ||
            parsed is null)
        {
            throw InvalidBinding();
        }

        return parsed;
    }

    private sealed record PaymentPayloadBinding(
        string OrderStableSyncId,
        long ExpectedOrderVersion,
        string PaymentSourceOperationId,
        string PaymentTypeStableSyncId,
        decimal Amount,
        string CurrencyCode,
        HybridEdgeCustomerFinancialMutationV1? CustomerFinancialMutation);
}

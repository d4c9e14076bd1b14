/*
 * Models the cloud's acknowledgment of one payment or refund handoff: building it, checking it,
 * turning it into canonical UTF-8 JSON and reading it back. Create is the only way to build an
 * instance. Parse reads each field and passes them through Create. It then writes the result out
 * again with GetCanonicalJsonUtf8 and accepts the input only if the two byte sequences match
 * exactly. Scratch buffers that hold serialized bytes are zeroed in finally blocks. The trailing
 * record declares the JSON names for a committed payment or refund result and omits its cash
 * fields when they are null.
 */
using DraviLin.Edge.Contracts.Bundles;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Canonical cloud acknowledgment for one hybrid-edge payment/refund handoff.
/// </summary>
public sealed class HybridEdgeLocalCurrentPaymentIngestResponseV1
{
    /// <summary>
    /// Written as contractVersion, and Parse rejects any other value, so changing this constant
    /// makes bytes written under the old value fail to parse.
    /// </summary>
    public const int CurrentContractVersion = 2;
    /// <summary>
    /// Upper bound for the canonical response.
    /// </summary>
    public const int MaximumCanonicalBytes = 96 * 1024;
    /// <summary>
    /// The five codes matched by IsRebasedReasonCode let Create accept a cloud receipt whose
    /// ExpectedOrderRevision differs from the response's own value.
    /// </summary>
    public const string ReversalRebasedReasonCode = "local_current_reversal_rebased";
    public const string PaymentRebasedReasonCode = "local_current_payment_rebased";
    public const string PaymentOverpaidReasonCode = "local_current_payment_overpaid";
    public const string RefundRebasedReasonCode = "local_current_refund_rebased";
    public const string PaymentCourierCollectedReasonCode = "local_current_payment_courier_collected";
    public const string RefundAlreadyReturnedReasonCode = "local_current_refund_already_returned";
    public const string ReversalAlreadyReturnedReasonCode = "local_current_reversal_already_returned";
    public const string RefundSourceReversedReasonCode = "payment_refund_source_reversed";

    /// <summary>
    /// Uses ordinal string equality, so case matters, and a null code simply yields false.
    /// </summary>
    public static bool IsDoubleReturnReasonCode(string reasonCode)
        => reasonCode == RefundAlreadyReturnedReasonCode
           || reasonCode == ReversalAlreadyReturnedReasonCode
           || reasonCode == RefundSourceReversedReasonCode;

    /// <summary>
    /// Create uses this to relax the receipt-revision check; any code outside this set requires the
    /// two revisions to be equal.
    /// </summary>
    public static bool IsRebasedReasonCode(string reasonCode)
        => reasonCode == ReversalRebasedReasonCode
           || reasonCode == PaymentRebasedReasonCode
           || reasonCode == PaymentOverpaidReasonCode
           || reasonCode == RefundRebasedReasonCode
           || reasonCode == PaymentCourierCollectedReasonCode;
    /// <summary>
    /// Create checks dispositions against this list with an ordinal comparison, so "Applied" is
    /// rejected. Only "applied" and "replayed" carry a result and a cloud receipt.
    /// </summary>
    private static readonly string[] AllowedDispositions =
    {
        "applied",
        "replayed",
        "deferred",
        "conflict",
        "rejected"
    };
    private HybridEdgeLocalCurrentPaymentIngestResponseV1(
        string operationId,
        string idempotencyKey,
        string localReceiptId,
        long localSequence,
        long expectedOrderRevision,
        string resultSha256,
        string disposition,
        string reasonCode,
        JsonElement? result,
        HybridEdgeLocalCurrentPaymentCloudReceiptV1 cloudReceipt)
    {
        OperationId = operationId;
        IdempotencyKey = idempotencyKey;
        LocalReceiptId = localReceiptId;
        LocalSequence = localSequence;
        ExpectedOrderRevision = expectedOrderRevision;
        ResultSha256 = resultSha256;
        Disposition = disposition;
        ReasonCode = reasonCode;
        // Clone detaches the element from its JsonDocument. Parse disposes that document in its
        // finally block, so without this Result would point into released memory.
        Result = result?.Clone();
        CloudReceipt = cloudReceipt;
    }

    /// <summary>
    /// ContractVersion and Source are fixed rather than stored. Parse compares incoming values
    /// against the same constants.
    /// </summary>
    public int ContractVersion => CurrentContractVersion;
    public string Source => "local-current-v1";
    public string OperationId { get; }
    public string IdempotencyKey { get; }
    public string LocalReceiptId { get; }
    public long LocalSequence { get; }
    public long ExpectedOrderRevision { get; }
    public string ResultSha256 { get; }
    public string Disposition { get; }
    public string ReasonCode { get; }
    public JsonElement? Result { get; }

    /// <summary>
    /// Cloud receipt for the handoff. It is required for applied/replayed
    /// responses and absent for all other dispositions.
    /// </summary>
    public HybridEdgeLocalCurrentPaymentCloudReceiptV1 CloudReceipt { get; }

    /// <summary>
    /// Checks the identifiers, the idempotency key and the hash first, then the numeric,
    /// disposition and pairing rules. It throws ArgumentException on the first failure. Parse also
    /// routes through here, so the rules apply both when writing and when reading.
    /// </summary>
    public static HybridEdgeLocalCurrentPaymentIngestResponseV1 Create(
        string operationId,
        string idempotencyKey,
        string localReceiptId,
        long localSequence,
        long expectedOrderRevision,
        string resultSha256,
        string disposition,
        string reasonCode,
        JsonElement? result = null,
        HybridEdgeLocalCurrentPaymentCloudReceiptV1 cloudReceipt = null)
    {
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(operationId, nameof(operationId));
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(localReceiptId, nameof(localReceiptId));
        ValidateIdempotencyKey(idempotencyKey);
        HybridEdgeCommandTransportGuardV1.ValidateSha256(resultSha256, nameof(resultSha256));
        // hasResult ties the disposition to whether a result and a receipt must be present.
        // Applied and replayed require both; every other disposition requires the receipt to be
        // null.
        var hasResult = disposition == "applied" || disposition == "replayed";
        // Both counters must lie in 1..long.MaxValue-1. Example: receipt revision 7 and response
        // revision 8 pass with reason "local_current_payment_rebased" but throw with reason "ok".
        // A "deferred" disposition that carries any receipt throws, as does an "applied" one
        // without a result. The reason code must be non-blank, at most 128 characters, and free of
        // control characters.
        if (localSequence <= 0 || localSequence == long.MaxValue || expectedOrderRevision <= 0 || expectedOrderRevision == long.MaxValue
            || !AllowedDispositions.Contains(disposition, StringComparer.Ordinal)
            || string.IsNullOrWhiteSpace(reasonCode)
            || reasonCode.Length > 128
            || reasonCode.Any(char.IsControl)
            || (result.HasValue && result.Value.ValueKind != JsonValueKind.Object)
            || (hasResult && (!result.HasValue || cloudReceipt is null))
            || (!hasResult && cloudReceipt is not null)
            || (cloudReceipt is not null
                && (!string.Equals(cloudReceipt.OperationId, operationId, StringComparison.Ordinal)
                    || !string.Equals(cloudReceipt.IdempotencyKey, idempotencyKey, StringComparison.Ordinal)
                    || (cloudReceipt.ExpectedOrderRevision != expectedOrderRevision && !IsRebasedReasonCode(reasonCode)))))
        {
            // Every failed rule yields the same message and parameter name, so the cause is not
            // distinguished to callers.
            throw new ArgumentException(
                "The local-current payment response is invalid.",
                nameof(disposition));
        }

        return new(
            operationId,
            idempotencyKey,
            localReceiptId,
            localSequence,
            expectedOrderRevision,
            resultSha256,
            disposition,
            reasonCode,
            result,
            cloudReceipt);
    }

    /// <summary>
    /// Properties are written in alphabetical order and then passed through CanonicalJsonV1. The
    /// size limit is checked on the canonical output, not on the intermediate writer output.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8()
    {
        using var output = new MemoryStream();
        using (var writer = new Utf8JsonWriter(output))
        {
            writer.WriteStartObject();
            if (CloudReceipt is not null)
            {
                // The receipt's own canonical bytes are embedded verbatim. Because
                // skipInputValidation is false, the writer rejects them if they are not
                // well-formed JSON.
                var cloudReceipt = CloudReceipt.GetCanonicalJsonUtf8();
                try
                {
                    writer.WritePropertyName("cloudReceipt");
                    writer.WriteRawValue(cloudReceipt, skipInputValidation: false);
                }
                finally
                {
                    // The receipt's bytes are already copied into the output stream by this point,
                    // so zeroing the temporary array does not affect the result.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(cloudReceipt);
                }
            }
            else
            {
                writer.WriteNull("cloudReceipt");
            }
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WriteString("disposition", Disposition);
            writer.WriteNumber("expectedOrderRevision", ExpectedOrderRevision);
            writer.WriteString("idempotencyKey", IdempotencyKey);
            writer.WriteString("localReceiptId", LocalReceiptId);
            writer.WriteNumber("localSequence", LocalSequence);
            writer.WriteString("operationId", OperationId);
            writer.WriteString("reasonCode", ReasonCode);
            writer.WriteString("resultSha256", ResultSha256);
            // The result is copied from its raw text. Create has already ensured it is a JSON
            // object whenever it is present.
            if (Result is JsonElement result)
            {
                writer.WritePropertyName("result");
                writer.WriteRawValue(result.GetRawText(), skipInputValidation: false);
            }
            else
            {
                writer.WriteNull("result");
            }

            writer.WriteString("source", Source);
            writer.WriteEndObject();
        }

        // Both the raw and the canonical arrays are zeroed in the finally block. That is why the
        // caller receives a clone, which the zeroing does not touch.
        var raw = output.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            // The limit is 96 * 1024 = 98,304 bytes, so a 98,305-byte canonical form throws
            // instead of returning.
            if (canonical.Length > MaximumCanonicalBytes)
            {
                throw new InvalidDataException(
                    "The local-current payment response exceeds its size limit.");
            }

            return (byte[])canonical.Clone();
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Accepts only bytes that exactly equal what GetCanonicalJsonUtf8 would produce for the parsed
    /// values. Known parse and validation failures surface as InvalidDataException.
    /// </summary>
    public static HybridEdgeLocalCurrentPaymentIngestResponseV1 Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // Rejecting empty or oversized input before copying avoids allocating for input that can
        // never be valid.
        if (canonicalJsonUtf8.IsEmpty
            || canonicalJsonUtf8.Length > MaximumCanonicalBytes)
        {
            throw new InvalidDataException(
                "The local-current payment response is empty or oversized.");
        }

        // A private copy is needed so the buffer can be compared against the re-serialized bytes
        // and then zeroed.
        var copy = canonicalJsonUtf8.ToArray();
        var canonical = Array.Empty<byte>();
        JsonDocument? document = null;
        try
        {
            // Comments and trailing commas are refused, and nesting deeper than 16 levels fails
            // the parse.
            document = JsonDocument.Parse(
                copy,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 16
                });
            var root = document.RootElement;
            // The expected names are listed in the same sorted order the writer emits. Any
            // missing, extra, duplicated or reordered property fails here, before any value is
            // read.
            RequireExactObject(
                root,
                new[]
                {
                    "cloudReceipt", "contractVersion", "disposition",
                    "expectedOrderRevision", "idempotencyKey", "localReceiptId",
                    "localSequence", "operationId", "reasonCode", "result",
                    "resultSha256", "source"
                });
            // GetInt32 throws if the value is not an integer number. The catch below converts that
            // into InvalidDataException.
            if (root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion
                || !string.Equals(
                    RequiredString(root, "source"),
                    "local-current-v1",
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The local-current payment response source is invalid.");
            }

            var cloudReceiptElement = root.GetProperty("cloudReceipt");
            var resultElement = root.GetProperty("result");
            // A JSON null becomes a null argument. Create then enforces the pairing between the
            // disposition, the result and the receipt.
            var parsed = Create(
                RequiredString(root, "operationId"),
                RequiredString(root, "idempotencyKey"),
                RequiredString(root, "localReceiptId"),
                root.GetProperty("localSequence").GetInt64(),
                root.GetProperty("expectedOrderRevision").GetInt64(),
                RequiredString(root, "resultSha256"),
                RequiredString(root, "disposition"),
                RequiredString(root, "reasonCode"),
                resultElement.ValueKind == JsonValueKind.Null ? null : resultElement,
                cloudReceiptElement.ValueKind == JsonValueKind.Null
                    ? null
                    : HybridEdgeLocalCurrentPaymentCloudReceiptV1.Parse(cloudReceiptElement));
            // Re-serializing and comparing bytes rejects inputs that are valid but non-canonical,
            // such as ones with extra whitespace or escaped characters. FixedTimeEquals also
            // returns false when the lengths differ.
            canonical = parsed.GetCanonicalJsonUtf8();
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(copy, canonical))
            {
                throw new InvalidDataException(
                    "The local-current payment response is not canonical.");
            }

            return parsed;
        }
        catch (InvalidDataException)
        {
            // Errors that are already InvalidDataException are rethrown unchanged so they are not
            // wrapped a second time.
            throw;
        }
        catch (Exception exception)
            when (exception is JsonException
                or ArgumentException or FormatException
                or InvalidOperationException or OverflowException)
        {
            // Only the listed exception types are wrapped; any other exception propagates as it
            // is.
            throw new InvalidDataException(
                "The local-current payment response is invalid.",
                exception);
        }
        finally
        {
            // The document may still be null if JsonDocument.Parse threw, hence the
            // null-conditional call.
            document?.Dispose();
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(copy);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static string RequiredString(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        // A property that is JSON null or not a string is rejected. RequireExactObject has already
        // ensured that the property exists.
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { } text)
        {
            throw new InvalidDataException(
                "The local-current payment response contains an invalid string.");
        }

        return text;
    }
    private static void RequireExactObject(
        JsonElement value,
        IReadOnlyCollection<string> expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(
                "The local-current payment response is not an object.");
        }

        // Duplicate names remain in this array, so they raise the count and fail the comparison.
        var actual = value.EnumerateObject().Select(property => property.Name).ToArray();
        if (actual.Length != expected.Count
            || !actual.SequenceEqual(expected, StringComparer.Ordinal))
        {
            throw new InvalidDataException(
                "The local-current payment response shape is invalid.");
        }
    }

    private static void ValidateIdempotencyKey(string value)
    {
        // The key must be 1 to 128 characters long and start with an ASCII letter or digit. After
        // that, only ASCII letters, digits and the characters . _ : ~ - are allowed. Example:
        // "a-1:b" passes, while "-abc" and "ab c" throw.
        if (value is null || value.Length == 0 || value.Length > 128
            || !char.IsAsciiLetterOrDigit(value[0])
            || value.Any(
                character => !char.IsAsciiLetterOrDigit(character)
                    && character is not '.'
                    and not '_'
                    and not ':'
                    and not '~'
                    and not '-'))
        {
            throw new ArgumentException(
                "A canonical idempotency key is required.",
                nameof(value));
        }
    }
}

/// <summary>
/// Committed cloud payment/refund acknowledgement.
/// </summary>
public sealed record HybridEdgeLocalCurrentPaymentRefundResultEvidenceV1(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("resultingOrderVersion")] long ResultingOrderVersion,
    [property: JsonPropertyName("amountPaid")] decimal AmountPaid,
    [property: JsonPropertyName("amountDue")] decimal AmountDue,
    [property: JsonPropertyName("finalAmount")] decimal FinalAmount,
    [property: JsonPropertyName("refundedAmount")] decimal RefundedAmount,
    [property: JsonPropertyName("paymentSourceOperationId")] string PaymentSourceOperationId,
    [property: JsonPropertyName("cashMovement")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    HybridEdgeLocalCurrentCashResultEvidenceV1? CashMovement = null,
    [property: JsonPropertyName("cashShiftSyncId")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? CashShiftSyncId = null);

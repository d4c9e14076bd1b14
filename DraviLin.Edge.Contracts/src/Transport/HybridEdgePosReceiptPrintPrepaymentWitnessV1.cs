/*
 * Builds and checks a canonical JSON witness that records the order steps before a receipt print
 * and the payment transitions tied to them. Building the bytes and parsing them both go through
 * Validate. Validate requires a version chain that starts with order creation and a one-to-one
 * match between payment steps and hashed payment transitions. Parse accepts input only if it is
 * byte-identical to what CreateCanonicalJsonUtf8 produces from the parsed value, so every accepted
 * witness has exactly one byte form. Temporary UTF-8 buffers are zeroed after use.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transitions;
using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// The constructor does not validate, so an invalid instance can exist; nothing is checked until it
/// is serialized or parsed.
/// </summary>
public sealed record HybridEdgePosReceiptPrintPrepaymentWitnessV1
{
    public const int ContractVersion = 1;
    /// <summary>
    /// 786432 bytes is 768 × 1024. The limit applies to Parse input, to the canonical output and to
    /// the predecessor snapshot text.
    /// </summary>
    public const int MaximumCanonicalBytes = 786432;
    /// <summary>
    /// RequireExactObject compares names in sequence, so this list must keep the same order as the
    /// writer below (alphabetical); adding or reordering a property requires changing both.
    /// </summary>
    private static readonly string[] RootProperties =
    [
        "contractVersion",
        "createdAtUtc",
        "paymentTransitions",
        "predecessorSnapshotJson",
        "sourceSteps"
    ];

    public HybridEdgePosReceiptPrintPrepaymentWitnessV1(
        string PredecessorSnapshotJson,
        DateTimeOffset CreatedAtUtc,
        ImmutableArray<HybridEdgePosReceiptPrintPrepaymentSourceStepV1> SourceSteps,
        ImmutableArray<HybridEdgePosReceiptPrintPrepaymentPaymentTransitionV1> PaymentTransitions)
    {
        this.PredecessorSnapshotJson = PredecessorSnapshotJson;
        this.CreatedAtUtc = CreatedAtUtc;
        this.SourceSteps = SourceSteps;
        this.PaymentTransitions = PaymentTransitions;
    }

    public string PredecessorSnapshotJson { get; init; }

    public DateTimeOffset CreatedAtUtc { get; init; }

    public ImmutableArray<HybridEdgePosReceiptPrintPrepaymentSourceStepV1> SourceSteps { get; init; }

    public ImmutableArray<HybridEdgePosReceiptPrintPrepaymentPaymentTransitionV1> PaymentTransitions { get; init; }

    /// <summary>
    /// Validates first, then writes the properties in RootProperties order and re-canonicalizes the
    /// result. The returned array belongs to the caller; only the intermediate buffer is zeroed
    /// here.
    /// </summary>
    public byte[] CreateCanonicalJsonUtf8()
    {
        var validated = Validate(this);
        using var memory = new MemoryStream();
        using (var writer = new Utf8JsonWriter(memory))
        {
            writer.WriteStartObject();
            writer.WriteNumber("contractVersion", ContractVersion);
            // Validate has already required a zero offset, so the timestamp is written as UTC.
            writer.WriteString("createdAtUtc", validated.CreatedAtUtc);
            writer.WritePropertyName("paymentTransitions");
            writer.WriteStartArray();
            foreach (var transition in validated.PaymentTransitions)
            {
                writer.WriteStartObject();
                writer.WriteString("canonicalJson", transition.CanonicalJson);
                writer.WriteString("sha256", transition.Sha256);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteString("predecessorSnapshotJson", validated.PredecessorSnapshotJson);
            writer.WritePropertyName("sourceSteps");
            writer.WriteStartArray();
            foreach (var step in validated.SourceSteps)
            {
                writer.WriteStartObject();
                writer.WriteString("commandSha256", step.CommandSha256);
                writer.WriteString("commandType", step.CommandType);
                writer.WriteString("kernelResultSha256", step.KernelResultSha256);
                writer.WriteString("operationId", step.OperationId);
                writer.WriteNumber("previousOrderVersion", step.PreviousOrderVersion);
                writer.WriteNumber("resultingOrderVersion", step.ResultingOrderVersion);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // The writer is disposed before this point, which flushes it, so the stream holds the
        // complete object.
        var payload = memory.ToArray();
        try
        {
            var canonical = CanonicalJsonV1.CanonicalizeToUtf8(payload);
            if (canonical.Length > MaximumCanonicalBytes)
            {
                // The oversized output is zeroed before throwing because it never reaches the
                // caller.
                CryptographicOperations.ZeroMemory(canonical);
                throw Invalid();
            }
            return canonical;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Hashes exactly the bytes CreateCanonicalJsonUtf8 returns, so it throws the same validation
    /// errors.
    /// </summary>
    public string ComputeCanonicalSha256()
    {
        var payload = CreateCanonicalJsonUtf8();
        try
        {
            return CanonicalJsonV1.ComputeSha256Hex(payload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Parses, validates, re-serializes and requires byte equality with the input. Any difference
    /// in whitespace, key order, escaping or number form is rejected, not normalized.
    /// </summary>
    public static HybridEdgePosReceiptPrintPrepaymentWitnessV1 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > MaximumCanonicalBytes)
            throw Invalid();
        // The input is copied so the parse buffer can be zeroed in finally without touching the
        // caller's span.
        var payload = canonicalJsonUtf8.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(
                payload,
                new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 32 });
            var root = document.RootElement;
            RequireExactObject(root, RootProperties);
            // contractVersion is only checked, not stored; any value other than the integer 1 is
            // rejected.
            if (!root.TryGetProperty("contractVersion", out var version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out var contractVersion)
                || contractVersion != ContractVersion)
                throw Invalid();
            // The instance handed to Validate does not need to have been validated;
            // CreateCanonicalJsonUtf8 validates again before the comparison.
            var value = Validate(new HybridEdgePosReceiptPrintPrepaymentWitnessV1(
                RequiredString(root, "predecessorSnapshotJson"),
                RequiredTimestamp(root, "createdAtUtc"),
                ReadSourceSteps(root.GetProperty("sourceSteps")),
                ReadPaymentTransitions(root.GetProperty("paymentTransitions"))));
            canonical = value.CreateCanonicalJsonUtf8();
            // FixedTimeEquals returns false when the lengths differ, so padded or truncated input
            // fails here.
            if (!CryptographicOperations.FixedTimeEquals(payload, canonical))
                throw Invalid();
            return value;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is JsonException
            or ArgumentException
            or InvalidOperationException
            or KeyNotFoundException
            or FormatException
            or OverflowException)
        {
            throw Invalid(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Returns a copy whose arrays are rebuilt from the validated elements. Any rule failure throws
    /// InvalidDataException instead of returning a partial result.
    /// </summary>
    internal static HybridEdgePosReceiptPrintPrepaymentWitnessV1 Validate(HybridEdgePosReceiptPrintPrepaymentWitnessV1 value)
    {
        // SourceSteps must be non-empty. PaymentTransitions may be empty but must be initialized.
        // CreatedAtUtc must be non-default with a zero offset, and the snapshot must already be
        // canonical JSON text.
        if (value is null || value.SourceSteps.IsDefault || value.SourceSteps.IsDefaultOrEmpty
            || value.PaymentTransitions.IsDefault || value.CreatedAtUtc == default || value.CreatedAtUtc.Offset != TimeSpan.Zero
            || !IsCanonicalJson(value.PredecessorSnapshotJson))
            throw Invalid();
        var steps = ImmutableArray.CreateBuilder<HybridEdgePosReceiptPrintPrepaymentSourceStepV1>(value.SourceSteps.Length);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var source in value.SourceSteps)
        {
            var step = ValidateStep(source);
            // Operation IDs must be unique, and each step must start at the version where the
            // previous one ended. For example, 0→1 then 1→2 is accepted, but 0→1 then 2→3 is
            // rejected.
            if (!seen.Add(step.OperationId)
                || steps.Count > 0 && step.PreviousOrderVersion != steps[^1].ResultingOrderVersion)
                throw Invalid();
            steps.Add(step);
        }
        // steps[0] always exists because an empty SourceSteps was rejected above. The chain must
        // start with order creation at 0→1.
        if (steps[0].CommandType != "order.created" || steps[0].PreviousOrderVersion != 0
            || steps[0].ResultingOrderVersion != 1)
            throw Invalid();
        // ToDictionary cannot hit a duplicate key because the loop above already rejected repeated
        // operation IDs.
        var stepsByOperation = steps.ToDictionary(step => step.OperationId, StringComparer.Ordinal);
        var transitions = ImmutableArray.CreateBuilder<HybridEdgePosReceiptPrintPrepaymentPaymentTransitionV1>(value.PaymentTransitions.Length);
        var payments = new HashSet<string>(StringComparer.Ordinal);
        // Transitions must list strictly increasing resulting aggregate versions. For example,
        // versions 3 then 5 pass, but 5 then 5 fails.
        long previousAggregateVersion = 0;
        foreach (var source in value.PaymentTransitions)
        {
            var transition = ValidatePaymentTransition(source, stepsByOperation);
            // ValidatePaymentTransition returns the original record, so the transition is parsed
            // again here to read its operation ID and version.
            var parsed = ParsePaymentTransition(transition);
            if (!payments.Add(parsed.OperationId)
                || parsed.ResultingAggregateVersion <= previousAggregateVersion)
                throw Invalid();
            previousAggregateVersion = parsed.ResultingAggregateVersion;
            transitions.Add(transition);
        }
        // Together with the uniqueness checks, set equality makes payment steps and transitions
        // one-to-one. A payment step without a transition, or a transition for a missing
        // operation, fails.
        var paymentSteps = steps.Where(step => IsPaymentCommandType(step.CommandType))
            .Select(step => step.OperationId)
            .ToHashSet(StringComparer.Ordinal);
        if (!paymentSteps.SetEquals(payments))
            throw Invalid();
        // MoveToImmutable needs the builder count to equal its capacity; this holds because every
        // source element was added or the method threw.
        return value with { SourceSteps = steps.MoveToImmutable(), PaymentTransitions = transitions.MoveToImmutable() };
    }

    /// <summary>
    /// An empty array is rejected here too. Each element's keys must match the step type's
    /// Properties list in order.
    /// </summary>
    private static ImmutableArray<HybridEdgePosReceiptPrintPrepaymentSourceStepV1> ReadSourceSteps(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() == 0)
            throw Invalid();
        var result = ImmutableArray.CreateBuilder<HybridEdgePosReceiptPrintPrepaymentSourceStepV1>(value.GetArrayLength());
        foreach (var item in value.EnumerateArray())
        {
            RequireExactObject(item, HybridEdgePosReceiptPrintPrepaymentSourceStepV1.Properties);
            result.Add(new HybridEdgePosReceiptPrintPrepaymentSourceStepV1(
                RequiredString(item, "operationId"),
                RequiredString(item, "commandType"),
                RequiredInt64(item, "previousOrderVersion"),
                RequiredInt64(item, "resultingOrderVersion"),
                RequiredString(item, "commandSha256"),
                RequiredString(item, "kernelResultSha256")));
        }
        return result.MoveToImmutable();
    }

    /// <summary>
    /// Unlike source steps, an empty payment transition array is allowed and left to Validate's
    /// set-equality rule.
    /// </summary>
    private static ImmutableArray<HybridEdgePosReceiptPrintPrepaymentPaymentTransitionV1> ReadPaymentTransitions(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array)
            throw Invalid();
        var result = ImmutableArray.CreateBuilder<HybridEdgePosReceiptPrintPrepaymentPaymentTransitionV1>(value.GetArrayLength());
        foreach (var item in value.EnumerateArray())
        {
            RequireExactObject(item, HybridEdgePosReceiptPrintPrepaymentPaymentTransitionV1.Properties);
            result.Add(new HybridEdgePosReceiptPrintPrepaymentPaymentTransitionV1(
                RequiredString(item, "canonicalJson"),
                RequiredString(item, "sha256")));
        }
        return result.MoveToImmutable();
    }

    /// <summary>
    /// Each step must advance the order version by exactly one. The long.MaxValue guard keeps the
    /// checked addition from overflowing; for example, 4→5 passes and 4→6 fails.
    /// </summary>
    private static HybridEdgePosReceiptPrintPrepaymentSourceStepV1 ValidateStep(
        HybridEdgePosReceiptPrintPrepaymentSourceStepV1 value)
    {
        if (value is null || !IsCanonicalGuid(value.OperationId) || !IsBoundedText(value.CommandType, 128)
            || !IsSha(value.CommandSha256) || !IsSha(value.KernelResultSha256)
            || value.PreviousOrderVersion < 0 || value.PreviousOrderVersion == long.MaxValue
            || value.ResultingOrderVersion != checked(value.PreviousOrderVersion + 1))
            throw Invalid();
        return value;
    }

    /// <summary>
    /// The transition's UTF-8 bytes are limited to 524288 (512 × 1024). The embedded JSON must hash
    /// to the stated value and parse as a payment aggregate transition, whose operation, versions,
    /// kernel hash and status must all match its source step.
    /// </summary>
    private static HybridEdgePosReceiptPrintPrepaymentPaymentTransitionV1 ValidatePaymentTransition(
        HybridEdgePosReceiptPrintPrepaymentPaymentTransitionV1 value,
        IReadOnlyDictionary<string, HybridEdgePosReceiptPrintPrepaymentSourceStepV1> stepsByOperation)
    {
        if (value is null || !IsSha(value.Sha256) || string.IsNullOrWhiteSpace(value.CanonicalJson)
            || Encoding.UTF8.GetByteCount(value.CanonicalJson) > 512 * 1024)
            throw Invalid();
        var payload = Encoding.UTF8.GetBytes(value.CanonicalJson);
        try
        {
            // The comparison is ordinal, so the stated hash must match ComputeSha256Hex's output
            // character for character, including case.
            if (!string.Equals(CanonicalJsonV1.ComputeSha256Hex(payload), value.Sha256, StringComparison.Ordinal))
                throw Invalid();
            var transition = HybridEdgePosPaymentAggregateTransitionV1.Parse(payload);
            if (!stepsByOperation.TryGetValue(transition.OperationId, out var step)
                || !IsPaymentCommandType(step.CommandType)
                || transition.PreviousAggregateVersion != step.PreviousOrderVersion
                || transition.ResultingAggregateVersion != step.ResultingOrderVersion
                || !string.Equals(transition.KernelResultSha256, step.KernelResultSha256, StringComparison.Ordinal)
                || !IsTransitionStatusForCommand(step.CommandType, transition.Payment.Status))
                throw Invalid();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
        return value;
    }

    /// <summary>
    /// Encodes the stored JSON string and parses it again, zeroing the encoded bytes afterwards.
    /// </summary>
    private static HybridEdgePosPaymentAggregateTransitionV1 ParsePaymentTransition(
        HybridEdgePosReceiptPrintPrepaymentPaymentTransitionV1 value)
    {
        var payload = Encoding.UTF8.GetBytes(value.CanonicalJson);
        try
        {
            return HybridEdgePosPaymentAggregateTransitionV1.Parse(payload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Only these three command types count as payment steps, both for pairing with transitions and
    /// for the set-equality check.
    /// </summary>
    private static bool IsPaymentCommandType(string value) => value is "payment.manual-created" or "payment.cash-created" or "payment.reversed";

    /// <summary>
    /// Create commands require the status "created" and reversal requires "reversed"; any other
    /// command type yields false.
    /// </summary>
    private static bool IsTransitionStatusForCommand(string commandType, string status) => commandType switch
    {
        "payment.manual-created" or "payment.cash-created" => status == "created",
        "payment.reversed" => status == "reversed",
        _ => false
    };

    /// <summary>
    /// True only when the text's UTF-8 bytes already equal their canonical form. Parse or format
    /// errors count as not canonical.
    /// </summary>
    private static bool IsCanonicalJson(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || Encoding.UTF8.GetByteCount(value) > MaximumCanonicalBytes) return false;
        var payload = Encoding.UTF8.GetBytes(value);
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(payload);
            return CryptographicOperations.FixedTimeEquals(payload, canonical);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or FormatException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Compares names in order, including the count. An extra, missing, reordered or repeated key
    /// therefore fails.
    /// </summary>
    private static void RequireExactObject(JsonElement value, IReadOnlyCollection<string> expectedProperties)
    {
        if (value.ValueKind != JsonValueKind.Object
            || !value.EnumerateObject().Select(property => property.Name)
                .SequenceEqual(expectedProperties, StringComparer.Ordinal))
            throw Invalid();
    }

    private static string RequiredString(JsonElement owner, string name)
    {
        // A JSON null has a different value kind, so it is rejected rather than read as a null
        // string.
        if (!owner.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || value.GetString() is not { } result)
            throw Invalid();
        return result;
    }

    private static long RequiredInt64(JsonElement owner, string name)
    {
        if (!owner.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var result))
            throw Invalid();
        return result;
    }

    private static DateTimeOffset RequiredTimestamp(JsonElement owner, string name)
    {
        // Accepts any offset the parser reads; Validate later enforces the zero offset.
        if (!owner.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || !value.TryGetDateTimeOffset(out var result))
            throw Invalid();
        return result;
    }

    /// <summary>
    /// Requires the hyphenated "D" form, rejects the empty GUID, and requires the text to equal
    /// Guid.ToString("D") output, which is lowercase, so uppercase input fails.
    /// </summary>
    private static bool IsCanonicalGuid(string value)
        => value is not null && Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty
            && string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Rejects empty text, text longer than maximumLength characters, leading or trailing
    /// whitespace, and any control character.
    /// </summary>
    private static bool IsBoundedText(string value, int maximumLength)
        => value is { Length: > 0 } && value.Length <= maximumLength
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && !value.Any(char.IsControl);

    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase digits are rejected.
    /// </summary>
    private static bool IsSha(string value)
        => value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Every rejection uses this one exception type and message; inner is set only when Parse wraps
    /// a lower-level error.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null) =>
        new("The receipt print prepayment witness is not canonical.", inner);
}

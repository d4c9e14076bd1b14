/*
 * Holds the completed receipt-print operation steps as a versioned, size-bounded record and
 * converts it to and from one canonical UTF-8 JSON form. Serialization validates first, writes
 * properties in a fixed order, passes the bytes through CanonicalJsonV1 and rejects output over
 * the byte limit; hashing reuses those bytes. Parsing checks exact property sets, rebuilds and
 * validates the record, then serializes it again and demands byte equality with the input, so any
 * other encoding of the same data is rejected. Rule violations surface as InvalidDataException,
 * and temporary buffers are zeroed after use.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Ayrı bütünlük doğrulanmış gerçekleşmiş fiş basım operasyon adımları.
/// </summary>
public sealed record HybridEdgePosReceiptPrintOperationalTailV1(
    ImmutableArray<HybridEdgePosReceiptPrintOperationalTailStepV1> Steps)
{
    public const int ContractVersion = 1;
    /// <summary>
    /// Step limit, enforced both in Validate and when reading the JSON array.
    /// </summary>
    public const int MaximumSteps = 4_096;
    /// <summary>
    /// Byte limit, checked on the input in Parse before any parsing and on the output after
    /// canonicalization.
    /// </summary>
    public const int MaximumCanonicalBytes = 786_432;

    /// <summary>Kanonik payload baytlarını üretir.</summary>
    public byte[] CreateCanonicalJsonUtf8()
    {
        // Serializing the validated copy means only steps that pass ValidateStep and the
        // version-chain check reach the output.
        var normalized = Validate(this);
        using var stream = new MemoryStream();
        var raw = default(byte[])!;
        using (var writer = new Utf8JsonWriter(
                   stream,
                   new JsonWriterOptions
                   {
                       Indented = false,
                       SkipValidation = false
                   }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WritePropertyName("steps");
            writer.WriteStartArray();
            foreach (var step in normalized.Steps)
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

        // The writer's using block must end first so its buffered output is flushed into the
        // stream before ToArray copies it.
        raw = stream.ToArray();
        try
        {
            // Properties are already written in alphabetical order, but the bytes still go through
            // CanonicalJsonV1 so the returned form is the one Parse compares against.
            var canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            if (canonical.Length > MaximumCanonicalBytes)
            {
                CryptographicOperations.ZeroMemory(canonical);
                throw Invalid();
            }

            return canonical;
        }
        finally
        {
            // The intermediate copy is wiped whether canonicalization succeeds or throws; the
            // returned array belongs to the caller.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    public string ComputeCanonicalSha256()
    {
        // Uses the same validated bytes as CreateCanonicalJsonUtf8, so invalid data throws here
        // too; the buffer is wiped after hashing.
        var canonical = CreateCanonicalJsonUtf8();
        try
        {
            return CanonicalJsonV1.ComputeSha256Hex(canonical);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    public static HybridEdgePosReceiptPrintOperationalTailV1 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > MaximumCanonicalBytes)
            throw Invalid();

        // A private copy is needed because the input is parsed and then compared byte for byte,
        // and the copy is wiped afterwards.
        var owned = canonicalJsonUtf8.ToArray();
        // Starts empty so the finally block can zero it even when serialization never ran.
        var expected = Array.Empty<byte>();
        try
        {
            // The format needs only three levels (root object, steps array, step objects), so a
            // depth of 8 leaves room while still bounding nesting.
            using var document = JsonDocument.Parse(
                owned,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 8
                });
            var root = document.RootElement;
            // Property names are compared in order, so a root with "steps" before
            // "contractVersion" fails here.
            RequireExactObject(root, RootProperties);
            if (!root.TryGetProperty("contractVersion", out var version) ||
                version.ValueKind != JsonValueKind.Number ||
                !version.TryGetInt32(out var parsedVersion) ||
                parsedVersion != ContractVersion ||
                !root.TryGetProperty("steps", out var stepsElement))
            {
                throw Invalid();
            }

            var value = Validate(new HybridEdgePosReceiptPrintOperationalTailV1(
                ReadSteps(stepsElement)));
            // Round trip: the rebuilt value is serialized again and must match the input exactly.
            // Extra whitespace, escapes or other number spellings therefore fail, and inputs of
            // different length never compare equal.
            expected = value.CreateCanonicalJsonUtf8();
            if (!CryptographicOperations.FixedTimeEquals(owned, expected))
                throw Invalid();
            return value;
        }
        catch (InvalidDataException) { throw; }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or InvalidOperationException
                or KeyNotFoundException or FormatException or OverflowException)
        {
            throw Invalid(exception);
        }
        finally
        {
            // Both buffers are zeroed on every exit path, including the error paths.
            CryptographicOperations.ZeroMemory(owned);
            CryptographicOperations.ZeroMemory(expected);
        }
    }

    /// <summary>
    /// Returns a copy with a freshly built step array after checking count (1 to 4,096), unique
    /// operation ids and an unbroken version chain. Steps 5→6 then 6→7 pass; 5→6 then 7→8 fail.
    /// </summary>
    internal static HybridEdgePosReceiptPrintOperationalTailV1 Validate(
        HybridEdgePosReceiptPrintOperationalTailV1? value)
    {
        if (value is null || value.Steps.IsDefault ||
            value.Steps.Length is < 1 or > MaximumSteps)
        {
            throw Invalid();
        }

        // Ordinal comparison is enough because IsCanonicalGuid already forces the lowercase "D"
        // form.
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        var builder = ImmutableArray.CreateBuilder<HybridEdgePosReceiptPrintOperationalTailStepV1>(
            value.Steps.Length);
        foreach (var item in value.Steps)
        {
            var step = ValidateStep(item);
            if (!identifiers.Add(step.OperationId))
                throw Invalid();
            if (builder.Count > 0 &&
                step.PreviousOrderVersion != builder[^1].ResultingOrderVersion)
            {
                throw Invalid();
            }

            builder.Add(step);
        }

        // MoveToImmutable needs count equal to capacity, which holds because each input step adds
        // exactly one item.
        return value with { Steps = builder.MoveToImmutable() };
    }

    private static ImmutableArray<HybridEdgePosReceiptPrintOperationalTailStepV1>
        ReadSteps(JsonElement value)
    {
        // The array length is checked before the builder is sized from it.
        if (value.ValueKind != JsonValueKind.Array ||
            value.GetArrayLength() is < 1 or > MaximumSteps)
        {
            throw Invalid();
        }

        var builder = ImmutableArray.CreateBuilder<
            HybridEdgePosReceiptPrintOperationalTailStepV1>(value.GetArrayLength());
        foreach (var element in value.EnumerateArray())
        {
            // Each element must carry exactly the six names in Properties order.
            RequireExactObject(element, HybridEdgePosReceiptPrintOperationalTailStepV1.Properties);
            builder.Add(new HybridEdgePosReceiptPrintOperationalTailStepV1(
                RequiredString(element, "commandSha256"),
                RequiredString(element, "commandType"),
                RequiredString(element, "kernelResultSha256"),
                RequiredString(element, "operationId"),
                RequiredInt64(element, "previousOrderVersion"),
                RequiredInt64(element, "resultingOrderVersion")));
        }

        return builder.MoveToImmutable();
    }

    /// <summary>
    /// Each step must advance the order version by exactly one: previous 41 requires resulting 42.
    /// A value of zero or below is rejected, and excluding long.MaxValue keeps the checked addition
    /// from overflowing.
    /// </summary>
    private static HybridEdgePosReceiptPrintOperationalTailStepV1 ValidateStep(
        HybridEdgePosReceiptPrintOperationalTailStepV1? value)
    {
        if (value is null ||
            value.CommandType is not ("kitchen.item-workflow" or "delivery.lifecycle") ||
            !IsCanonicalGuid(value.OperationId) ||
            !IsSha(value.CommandSha256) ||
            !IsSha(value.KernelResultSha256) ||
            value.PreviousOrderVersion <= 0 ||
            value.PreviousOrderVersion == long.MaxValue ||
            value.ResultingOrderVersion != checked(value.PreviousOrderVersion + 1L))
        {
            throw Invalid();
        }

        return value;
    }

    private static void RequireExactObject(
        JsonElement value,
        IReadOnlyCollection<string> expectedProperties)
    {
        // SequenceEqual compares names in order, so missing, extra, duplicated or reordered
        // properties all fail.
        if (value.ValueKind != JsonValueKind.Object ||
            !value.EnumerateObject().Select(static property => property.Name)
                .SequenceEqual(expectedProperties, StringComparer.Ordinal))
        {
            throw Invalid();
        }
    }

    private static string RequiredString(JsonElement owner, string name)
    {
        // GetString returns a value for String kinds; the pattern only satisfies the nullable
        // return type.
        if (!owner.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            value.GetString() is not { } result)
        {
            throw Invalid();
        }

        return result;
    }

    private static long RequiredInt64(JsonElement owner, string name)
    {
        if (!owner.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt64(out var result))
        {
            throw Invalid();
        }

        return result;
    }

    private static bool IsCanonicalGuid(string? value)
    {
        // Requires the hyphenated "D" layout, a non-empty GUID and an exact match with its own
        // lowercase formatting, so uppercase input is rejected.
        return value is not null &&
               Guid.TryParseExact(value, "D", out var parsed) &&
               parsed != Guid.Empty &&
               string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);
    }

    private static bool IsSha(string? value)
    {
        // Exactly 64 lowercase hex digits, the length of a hex SHA-256 digest; uppercase is
        // rejected.
        return value is { Length: 64 } &&
               value.All(static character => character is
                   (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    }

    private static InvalidDataException Invalid(Exception? inner = null) =>
        new("The receipt print operational tail is not canonical.", inner);
    /// <summary>
    /// Order matters: RequireExactObject matches names in this sequence.
    /// </summary>
    private static readonly string[] RootProperties =
        ["contractVersion", "steps"];
}

/// <summary>
/// One completed operation: its command type, GUID operation id, two lowercase SHA-256 hex digests
/// and the order version before and after it.
/// </summary>
public sealed record HybridEdgePosReceiptPrintOperationalTailStepV1(
    string CommandSha256,
    string CommandType,
    string KernelResultSha256,
    string OperationId,
    long PreviousOrderVersion,
    long ResultingOrderVersion)
{
    /// <summary>
    /// Same order as the writer's output, which is also alphabetical; parsing rejects any other
    /// order.
    /// </summary>
    internal static readonly string[] Properties =
    [
        "commandSha256", "commandType", "kernelResultSha256", "operationId",
        "previousOrderVersion", "resultingOrderVersion"
    ];
}

/*
 * Produces one deterministic UTF-8 form of a JSON text. It parses strictly (no comments, no
 * trailing commas, nesting up to MaxDepth), then rewrites the tree compactly with object
 * properties in ordinal order, duplicate names rejected and numbers in plain notation. The string
 * overload encodes the text and hands it to the span overload, which picks a CanonicalJsonOptions
 * set, checks size, parses, and writes recursively through WriteElement, WriteObject and
 * WriteNumber. The PosKernel profile adds strict UTF-8 encoding, a byte cap on input and output,
 * and NFC checks on string values and property names, while EdgeBundle has none of these. Parse,
 * encoding and rule failures all surface as ArgumentException, and ComputeSha256Hex hashes the
 * resulting bytes.
 */
using System.Buffers;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DraviLin.Determinism;

public enum CanonicalJsonProfileV1
{
    EdgeBundle = 0,
    PosKernel = 1
}

public static class CanonicalJsonV1
{
    /// <summary>
    /// A cap of 1,048,576 bytes (1 MiB), applied by the PosKernel profile to both input and
    /// canonical output.
    /// </summary>
    public const int PosKernelMaxPayloadBytes = 1_048_576;
    public const int MaxDepth = 64;

    private static readonly JavaScriptEncoder Encoder = JavaScriptEncoder.Create(
        System.Text.Unicode.UnicodeRanges.All);

    /// <summary>
    /// No BOM, and on lone surrogates it throws EncoderFallbackException instead of substituting
    /// U+FFFD.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static byte[] CanonicalizeToUtf8(string 
json, CanonicalJsonProfileV1 profile)
    {
        ArgumentNullException.ThrowIfNull(json);
        // Whitespace-only text is rejected here as empty, while the span overload only rejects
        // zero length and leaves whitespace to the parser.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ArgumentException(
                "Canonical JSON input must not be empty.", nameof(json));
        }

        try
        {
            // EdgeBundle uses the replacing UTF8 encoder, so a lone surrogate becomes U+FFFD and
            // is canonicalized. PosKernel throws instead, and the catch below turns that into
            // ArgumentException.
            var utf8 = profile switch
            {
                CanonicalJsonProfileV1.EdgeBundle => Encoding.UTF8.GetBytes(json),
                CanonicalJsonProfileV1.PosKernel => EncodeStrictPosKernelJson(json),
                _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, null)
            };

            return CanonicalizeToUtf8(utf8, profile);
        }
        catch (EncoderFallbackException exception)
        {
            throw new ArgumentException(
                "Canonical JSON input must contain valid Unicode.",
                nameof(json),
                exception);
        }
    }

    public static byte[] CanonicalizeToUtf8(
        ReadOnlySpan<byte> jsonUtf8,
        CanonicalJsonProfileV1 profile)
    {
        if (jsonUtf8.IsEmpty)
        {
            throw new ArgumentException(
                "Canonical JSON input must not be empty.", nameof(jsonUtf8));
        }

        var options = profile switch
        {
            CanonicalJsonProfileV1.EdgeBundle => CanonicalJsonOptions.EdgeBundle,
            CanonicalJsonProfileV1.PosKernel => CanonicalJsonOptions.PosKernel,
            _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, null)
        };

        // The limit is checked before parsing, so oversized PosKernel input is refused early;
        // EdgeBundle's limit is null, so it has no cap.
        if (options.MaxPayloadBytes is { } inputLimit && jsonUtf8.Length > inputLimit)
        {
            throw new ArgumentException(
                $"Canonical JSON input must not exceed {inputLimit} bytes.",
                nameof(jsonUtf8));
        }

        try
        {
            // JsonDocument accepts duplicate property names, so WriteObject has to catch them, and
            // depth beyond MaxDepth raises JsonException.
            using var document = JsonDocument.Parse(jsonUtf8.ToArray(), new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = MaxDepth
            });

            var output = new ArrayBufferWriter<byte>(jsonUtf8.Length);
            using (var writer = new Utf8JsonWriter(output, new JsonWriterOptions
            {
                Encoder = Encoder,
                Indented = false,
                MaxDepth = MaxDepth,
                SkipValidation = false
            }))
            {
                // Disposing the writer flushes it into output, which must happen before
                // WrittenCount is read below.
                WriteElement(document.RootElement, writer, options);
            }

            if (options.MaxPayloadBytes is { } outputLimit && output.WrittenCount > outputLimit)
            {
                throw new ArgumentException(
                    $"Canonical JSON output must not exceed {outputLimit} bytes.",
                    nameof(jsonUtf8));
            }

            return output.WrittenSpan.ToArray();
        }
        catch (JsonException exception)
        {
            throw new ArgumentException(
                "Canonical JSON input is invalid.", nameof(jsonUtf8), exception);
        }
        catch (InvalidOperationException exception)
        {
            // JsonElement.GetString throws InvalidOperationException when a string holds invalid
            // UTF-8, and that is reported here as invalid Unicode.
            throw new ArgumentException(
                "Canonical JSON input contains invalid Unicode.",
                nameof(jsonUtf8),
                exception);
        }
    }

    public static string ComputeSha256Hex(ReadOnlySpan<byte> canonicalUtf8)
    {
        if (canonicalUtf8.IsEmpty)
        {
            throw new ArgumentException(
                "Canonical JSON bytes must not be empty.", nameof(canonicalUtf8));
        }

        // Produces 64 lowercase hex characters for the 32-byte digest.
        return Convert.ToHexString(SHA256.HashData(canonicalUtf8)).ToLowerInvariant();
    }

    private static byte[] EncodeStrictPosKernelJson(string json)
    {
        // Bytes are counted before encoding, so an oversized string is refused without allocating
        // its UTF-8 copy; the strict count also throws on lone surrogates.
        if (StrictUtf8.GetByteCount(json) > PosKernelMaxPayloadBytes)
        {
            throw new ArgumentException(
                $"Canonical JSON input must not exceed {PosKernelMaxPayloadBytes} bytes.",
                nameof(json));
        }

        return StrictUtf8.GetBytes(json);
    }

    private static void WriteElement(
        JsonElement element,
        Utf8JsonWriter writer,
        CanonicalJsonOptions options)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                WriteObject(element, writer, options);
                break;

            // Arrays keep their element order; only object members are reordered.
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var child in element.EnumerateArray())
                {
                    WriteElement(child, writer, options);
                }

                writer.WriteEndArray();
                break;

            case JsonValueKind.String:
                var text = element.GetString();
                // Only PosKernel checks normalization, and a string that is not NFC is rejected,
                // not normalized.
                if (options.RequireNfc)
                {
                    EnsureNfc(
                        text ?? throw new ArgumentException(
                            "Canonical JSON string values must not be invalid.",
                            nameof(element)),
                        "string value");
                }

                writer.WriteStringValue(text);
                break;

            case JsonValueKind.Number:
                WriteNumber(element, writer);
                break;

            case JsonValueKind.True:
                writer.WriteBooleanValue(true);
                break;

            case JsonValueKind.False:
                writer.WriteBooleanValue(false);
                break;

            case JsonValueKind.Null:
                writer.WriteNullValue();
                break;

            default:
                throw new ArgumentException(
                    $"Unsupported canonical JSON value kind: {element.ValueKind}.",
                    nameof(element));
        }
    }

    private static void WriteObject(
        JsonElement element,
        Utf8JsonWriter writer,
        CanonicalJsonOptions options)
    {
        // Properties are copied into an array so they can be sorted and checked before anything is
        // written.
        var properties = element.EnumerateObject()
            .Select(property => (property.Name, property.Value))
            .ToArray();

        // Ordinal order compares UTF-16 code units, so "Z" precedes "a". The sort is unstable, but
        // duplicates are rejected, so the order of equal names never reaches the output.
        Array.Sort(properties,
            (left, right) => StringComparer.Ordinal.Compare(left.Name, right.Name));

        for (var index = 0; index < properties.Length; index++)
        {
            if (options.RequireNfc)
            {
                EnsureNfc(properties[index].Name, "property name");
            }

            // Sorting puts equal names next to each other, so comparing neighbours finds every
            // duplicate: {"b":1,"a":2,"b":3} sorts to a, b, b and fails at index 2.
            if (index > 0 && StringComparer.Ordinal.Equals(
                    properties[index - 1].Name,
                    properties[index].Name))
            {
                throw new ArgumentException(
                    $"Canonical JSON objects cannot contain duplicate property '{properties[index].Name}'.",
                    nameof(element));
            }
        }

        writer.WriteStartObject();
        foreach (var (propertyName, value) in properties)
        {
            writer.WritePropertyName(propertyName);
            WriteElement(value, writer, options);
        }

        writer.WriteEndObject();
    }

    private static void WriteNumber(JsonElement element, Utf8JsonWriter writer)
    {
        // Integers are tried as long, then as ulong, so values up to 18446744073709551615 keep
        // every digit; fractional numbers fail both and go to decimal.
        if (element.TryGetInt64(out var signed))
        {
            writer.WriteNumberValue(signed);
            return;
        }

        if (element.TryGetUInt64(out var unsigned))
        {
            writer.WriteNumberValue(unsigned);
            return;
        }

        // Values outside decimal's range, such as 1e400, are rejected.
        if (!element.TryGetDecimal(out var value))
        {
            throw new ArgumentException(
                "Canonical JSON V1 numbers must fit the .NET decimal domain range.",
                nameof(element));
        }

        // Never emit scientific notation.
        const string decimalFormat = "0.#############################";

        // The format drops trailing zeros and a bare decimal point, so 2.50 prints as 2.5 and
        // 3.000 as 3.
        var encoded = value.ToString(decimalFormat, CultureInfo.InvariantCulture);
        // With validation on, the writer rejects the text if it is not a valid JSON number.
        writer.WriteRawValue(encoded, skipInputValidation: false);
    }

    private static void EnsureNfc(string value, string field)
    {
        try
        {
            // IsNormalized throws ArgumentException for invalid code points such as lone
            // surrogates.
            var isNfc = value.IsNormalized(NormalizationForm.FormC);
            if (!isNfc)
            {
                throw new ArgumentException(
                    $"Canonical JSON {field} must use Unicode NFC normalization.", field);
            }
        }
        catch (ArgumentException exception) when (!exception.Message.Contains(
            "must use Unicode NFC normalization", StringComparison.Ordinal))
        {
            // The filter lets the NFC failure above pass unchanged and rewraps any other
            // ArgumentException from IsNormalized as invalid Unicode, with the field text as
            // parameter name.
            throw new ArgumentException(
                $"Canonical JSON {field} contains invalid Unicode.", field, exception);
        }
    }

    /// <summary>
    /// A null MaxPayloadBytes means no size cap for that profile.
    /// </summary>
    private readonly record struct CanonicalJsonOptions(int? MaxPayloadBytes, bool RequireNfc)
    {
        public static CanonicalJsonOptions EdgeBundle { get; } = new(null, false);

        public static CanonicalJsonOptions PosKernel { get; } = new(PosKernelMaxPayloadBytes, true);
    }
}

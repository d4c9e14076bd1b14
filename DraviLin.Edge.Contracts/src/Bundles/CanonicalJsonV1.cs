/*
 * Produces the canonical UTF-8 bytes and SHA-256 hex digest for edge bundles by forwarding to the
 * shared determinism kernel with its edge-bundle profile, and fixes how timestamps look on the
 * wire. The converter reads and writes DateTimeOffset values only through one exact UTC text form,
 * so any other timestamp shape fails deserialization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Determinism;
using DeterminismCanonicalJsonV1 = DraviLin.Determinism.CanonicalJsonV1;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Admin-Edge bundle wire canonicalisation. Signed bytes are delegated to the shared
/// determinism kernel using its canonical JSON profile.
/// </summary>
public static class CanonicalJsonV1
{
    /// <summary>
    /// Both overloads pin the EdgeBundle profile, so bundle JSON canonicalized through this class
    /// always uses that profile.
    /// </summary>
    public static byte[] CanonicalizeToUtf8(string json)
        => DeterminismCanonicalJsonV1.CanonicalizeToUtf8(json, CanonicalJsonProfileV1.EdgeBundle);

    public static byte[] CanonicalizeToUtf8(ReadOnlySpan<byte> jsonUtf8)
        => DeterminismCanonicalJsonV1.CanonicalizeToUtf8(jsonUtf8, CanonicalJsonProfileV1.EdgeBundle);

    public static string ComputeSha256Hex(ReadOnlySpan<byte> canonicalUtf8)
        => DeterminismCanonicalJsonV1.ComputeSha256Hex(canonicalUtf8);
}

internal sealed class CanonicalUtcDateTimeOffsetJsonConverter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A non-string token, including JSON null, leaves text null and is rejected the same way
        // as a malformed string.
        var text = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
        if (text is null || !CanonicalUtcTimestampV1.TryParse(text, out var timestamp))
        {
            throw new JsonException("The edge bundle timestamp is not canonical UTC.");
        }

        return timestamp;
    }

    public override void Write(
        Utf8JsonWriter writer,
        DateTimeOffset value,
        JsonSerializerOptions options)
        => writer.WriteStringValue(CanonicalUtcTimestampV1.Format(value));
}

internal static class CanonicalUtcTimestampV1
{
    /// <summary>
    /// The seven fraction digits match DateTimeOffset's 100-nanosecond tick, so formatting then
    /// parsing keeps the exact instant; text with fewer digits or a numeric offset in place of Z
    /// does not parse.
    /// </summary>
    private const string WireFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

    /// <summary>
    /// The value is converted to its UTC instant first, so values with different offsets but the
    /// same instant produce identical text.
    /// </summary>
    internal static string Format(DateTimeOffset value)
        => value.UtcDateTime.ToString(
            WireFormat,
            System.Globalization.CultureInfo.InvariantCulture);

    internal static bool TryParse(string value, out DateTimeOffset timestamp)
        => DateTimeOffset.TryParseExact(
            value,
            WireFormat,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal |
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out timestamp);
}

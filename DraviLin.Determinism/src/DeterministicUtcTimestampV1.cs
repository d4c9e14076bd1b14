/*
 * Writes and reads UTC instants in one fixed wire form: 28 characters with seven fractional-second
 * digits and a literal Z, so each instant has exactly one text. Format refuses non-zero offsets,
 * TryParse accepts only that exact shape, and Parse turns a TryParse failure into FormatException.
 */
using System.Globalization;

namespace DraviLin.Determinism;

public static class DeterministicUtcTimestampV1
{
    private const string WireFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

    private const int WireLength = 28;

    public static string Format(DateTimeOffset value)
    {
        // A value with an offset such as +02:00 is refused, not converted.
        if (value.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "Deterministic timestamps must have a zero UTC offset.",
                nameof(value));
        }

        return value.ToString(WireFormat, CultureInfo.InvariantCulture);
    }

    public static bool TryParse(string value, out DateTimeOffset timestamp)
    {
        timestamp = default;

        // Cheap length and trailing-Z checks run before the exact parse; null returns false here,
        // while Parse throws on null first.
        if (value is null || value.Length != WireLength
            || value[^1] != 'Z')
        {
            return false;
        }

        // The strict exact format plus the trailing-Z and offset guards keep V1 UTC-only.
        if (!DateTimeOffset.TryParseExact(
                value,
                WireFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out timestamp))
        {
            return false;
        }

        return timestamp.Offset == TimeSpan.Zero;
    }

    public static DateTimeOffset Parse(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        if (!TryParse(value, out var timestamp))
        {
            throw new FormatException(
                "Timestamp must use the exact deterministic UTC V1 wire format.");
        }

        return timestamp;
    }
}

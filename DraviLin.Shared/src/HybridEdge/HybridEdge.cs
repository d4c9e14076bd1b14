/*
 * Defines two versioned JSON wire records for a bridge response: one says which managed-LAN host
 * forms are supported, and the other describes daily order numbering. Each record writes itself
 * with ToJsonObject and reads back by looking up its WireProperty on the root object. The string
 * overloads parse the text and then call the JsonElement overloads. The LAN reader turns any
 * failure into null and treats any flag that is not true as false. The numbering reader tells an
 * absent property apart from a malformed one and checks the seed and cutoff ranges before it
 * returns an On result.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace DraviLin.Shared.HybridEdge;

public sealed record BridgeManagedLanAnswerV1(bool AddressHostsSupported, bool WildcardSupported)
{
    public const string WireProperty = "managedLan";

    public JsonObject ToJsonObject()
        => new()
        {
            ["addressHostsSupported"] = AddressHostsSupported,
            ["wildcardSupported"] = WildcardSupported
        };

    /// <summary>
    /// Returns null both for blank text and for invalid JSON, so a caller cannot tell a parse
    /// failure from a missing managedLan property.
    /// </summary>
    public static BridgeManagedLanAnswerV1? Read(string responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson)) return null;
        try
        {
            using var document = JsonDocument.Parse(responseJson);
            return Read(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A flag is true only when it holds the JSON literal true; a missing flag, the string "true"
    /// or a number gives false. Null comes back only when the root or managedLan is not an object.
    /// </summary>
    public static BridgeManagedLanAnswerV1? Read(JsonElement responseRoot)
    {
        if (responseRoot.ValueKind != JsonValueKind.Object ||
            !responseRoot.TryGetProperty(WireProperty, out var value) ||
            value.ValueKind != JsonValueKind.Object) return null;
        return new BridgeManagedLanAnswerV1(
            value.TryGetProperty("addressHostsSupported", out var address) &&
            address.ValueKind == JsonValueKind.True,
            value.TryGetProperty("wildcardSupported", out var wildcard) &&
            wildcard.ValueKind == JsonValueKind.True);
    }
}

public sealed record BridgeOrderNumberingV1(
    string Status,
    string? BusinessDate,
    int Seed,
    int CutoffMinutes)
{
    public const string WireProperty = "orderNumbering";
    public const string StatusOn = "on";
    public const string StatusOff = "off";
    public const string StatusUnknown = "unknown";

    public static BridgeOrderNumberingV1 Unknown { get; } = new(StatusUnknown, null, 0, 0);

    /// <summary>
    /// The date is written through FormatBusinessDate, the counterpart of the TryParseBusinessDate
    /// check that Read applies before it accepts a date.
    /// </summary>
    public static BridgeOrderNumberingV1 On(
        DateOnly businessDate,
        int seed,
        int cutoffMinutes)
        => new(
            StatusOn,
            global::DraviLin.Edge.Contracts.Transport.HybridEdgeDailyOrderNumberV1
                .FormatBusinessDate(businessDate),
            seed,
            cutoffMinutes);

    /// <summary>
    /// Off always carries seed 0, and a null date is later left out of the JSON entirely.
    /// </summary>
    public static BridgeOrderNumberingV1 Off(DateOnly? businessDate, int cutoffMinutes)
        => new(
            StatusOff,
            businessDate is { } value
                ? global::DraviLin.Edge.Contracts.Transport.HybridEdgeDailyOrderNumberV1
                    .FormatBusinessDate(value)
                : null,
            0,
            cutoffMinutes);

    [JsonIgnore]
    public bool IsOn => string.Equals(Status, StatusOn, StringComparison.Ordinal);

    public JsonObject ToJsonObject()
    {
        var value = new JsonObject { ["status"] = Status };
        // Only businessDate is optional on output; seed and cutoffMinutes are always written, so
        // an Off record writes seed 0.
        if (BusinessDate is not null) value["businessDate"] = BusinessDate;
        value["seed"] = Seed;
        value["cutoffMinutes"] = CutoffMinutes;
        return value;
    }

    /// <summary>
    /// Blank or unparsable text maps to Malformed, not to Absent.
    /// </summary>
    public static BridgeOrderNumberingReadV1 Read(string responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson)) return BridgeOrderNumberingReadV1.Malformed;
        try
        {
            using var document = JsonDocument.Parse(responseJson);
            return Read(document.RootElement);
        }
        catch (JsonException)
        {
            return BridgeOrderNumberingReadV1.Malformed;
        }
    }

    public static BridgeOrderNumberingReadV1 Read(JsonElement responseRoot)
    {
        if (responseRoot.ValueKind != JsonValueKind.Object)
            return BridgeOrderNumberingReadV1.Malformed;
        // A root object without orderNumbering is reported as Absent, kept apart from Malformed so
        // callers can tell a missing property from a bad one.
        if (!responseRoot.TryGetProperty(WireProperty, out var value))
            return BridgeOrderNumberingReadV1.Absent;
        if (value.ValueKind != JsonValueKind.Object ||
            !value.TryGetProperty("status", out var status) ||
            status.ValueKind != JsonValueKind.String)
            return BridgeOrderNumberingReadV1.Malformed;

        var statusValue = status.GetString();
        // An unknown status returns at once with no record, so its date and cutoff are never
        // checked.
        if (string.Equals(statusValue, StatusUnknown, StringComparison.Ordinal))
            return new BridgeOrderNumberingReadV1(BridgeOrderNumberingReadKindV1.Unknown, null);

        string? businessDateText = null;
        // An unparsable date is dropped to null rather than rejected; this makes the result
        // malformed only when the status is on.
        if (value.TryGetProperty("businessDate", out var businessDate) &&
            businessDate.ValueKind == JsonValueKind.String &&
            global::DraviLin.Edge.Contracts.Transport.HybridEdgeDailyOrderNumberV1
                .TryParseBusinessDate(businessDate.GetString(), out _))
            businessDateText = businessDate.GetString();
        // The cutoff counts only if it is an Int32 that passes IsValidCutoff. For example, 45 is
        // not a multiple of 30, so an off record stores 0 and an on record is malformed.
        bool cutoffPresent = TryReadInt(value, "cutoffMinutes", out int cutoff)
            && IsValidCutoff(cutoff);
        if (string.Equals(statusValue, StatusOff, StringComparison.Ordinal))
            return new BridgeOrderNumberingReadV1(
                BridgeOrderNumberingReadKindV1.Off,
                new BridgeOrderNumberingV1(StatusOff, businessDateText, 0,
                    cutoffPresent ? cutoff : 0));

        int seed = 0;
        // The status comparison is ordinal, so "ON" or any other string is malformed.
        // Short-circuiting means the seed is read only after the earlier checks pass.
        bool malformed = !string.Equals(statusValue, StatusOn, StringComparison.Ordinal) ||
                         businessDateText is null ||
                         !cutoffPresent ||
                         !TryReadInt(value, "seed", out seed);
        // The seed range of 0 to 99999 is checked only once the seed was read as an Int32.
        if (!malformed) malformed =
            seed is < 0 or > 99999;
        if (malformed)
            return BridgeOrderNumberingReadV1.Malformed;
        return new BridgeOrderNumberingReadV1(
            BridgeOrderNumberingReadKindV1.On,
            new BridgeOrderNumberingV1(
                StatusOn,
                businessDateText,
                seed,
                cutoff));
    }

    /// <summary>
    /// Accepts 0 to 360 in steps of 30, which gives 13 values; 390 and -30 both fail.
    /// </summary>
    public static bool IsValidCutoff(int cutoffMinutes)
        => cutoffMinutes is >= 0 and <= 360 && cutoffMinutes % 30 == 0;

    /// <summary>
    /// Needs a JSON number that fits Int32 with no fraction; 12.5 or a numeric string fails and
    /// leaves result at 0.
    /// </summary>
    private static bool TryReadInt(JsonElement value, string property, out int result)
    {
        result = 0;
        return value.TryGetProperty(property, out var element) &&
               element.ValueKind == JsonValueKind.Number &&
               element.TryGetInt32(out result);
    }

    /// <summary>
    /// Formatting is culture-invariant, and a null date prints as "-", for example "off - seed=0
    /// cutoff=60".
    /// </summary>
    public override string ToString()
        => FormattableString.Invariant(
               $"{Status} {BusinessDate ?? "-"} seed={Seed} cutoff={CutoffMinutes}");
}

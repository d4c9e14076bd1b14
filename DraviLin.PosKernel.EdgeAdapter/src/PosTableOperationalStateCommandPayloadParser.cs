/*
 * Parses a UTF-8 JSON table-state command. The root must be an object whose property names are
 * exactly the four in ExactProperties, each appearing once, and each value is then validated. Any
 * shape or value failure ends in the same InvalidDataException, while malformed JSON throws from
 * JsonDocument.Parse itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>
/// Converts one canonical table-state payload into the kernel's typed command without
/// tolerating alternate request spellings or unexpected fields.
/// </summary>
public static class PosTableOperationalStateCommandPayloadParser
{
	private static readonly string[] ExactProperties =
	[
		"expectedFloorSha256",
		"expectedTableVersion",
		"tableSyncId",
		"targetState",
	];

	public static PosTableOperationalStateCommand Parse(ReadOnlySpan<byte> canonicalPayloadUtf8)
	{
		// JsonDocument.Parse takes memory rather than a span, so the payload is copied into an
		// array.
		using var document = JsonDocument.Parse(canonicalPayloadUtf8.ToArray());
		var root = document.RootElement;
		// A non-object root yields no names and fails the count check.
		var propertyNames = root.ValueKind == JsonValueKind.Object
			? root.EnumerateObject().Select(property => property.Name).ToArray()
			: [];
		// JsonDocument keeps duplicate keys, so the Distinct check rejects a payload that repeats
		// one name and omits another even though the count matches.
		if (propertyNames.Length != ExactProperties.Length ||
			propertyNames.Distinct(StringComparer.Ordinal).Count() != propertyNames.Length ||
			propertyNames.Any(name => !ExactProperties.Contains(name, StringComparer.Ordinal)) ||
			!TryGuid(root, "tableSyncId", out var tableSyncId) ||
			!TryPositive(root, "expectedTableVersion", out var expectedVersion) ||
			!TrySha(root, "expectedFloorSha256", out var expectedFloor) ||
			!TryState(root, "targetState", out var targetState))
			throw new InvalidDataException("The table-state command payload is invalid.");
		return new(tableSyncId, expectedVersion, expectedFloor, targetState);
	}

	private static bool TryGuid(JsonElement root, string name, out string value)
	{
		// Only the lowercase hyphenated form passes, because the text must equal the parsed
		// value's D formatting; uppercase or braced text and the empty GUID fail.
		value = null!;
		return root.TryGetProperty(name, out var cases) &&
			cases.ValueKind == JsonValueKind.String &&
			cases.GetString() is { } text &&
			Guid.TryParseExact(text, "D", out var parsed) &&
			parsed != Guid.Empty &&
			text == parsed.ToString("D") &&
			(value = text) is not null;
	}

	private static bool TryPositive(JsonElement root, string name, out long value)
	{
		value = 0;
		// TryGetInt64 rejects fractions and values beyond the range of long, so 1.5 fails there
		// and 0 fails the positive check.
		return root.TryGetProperty(name, out var cases) &&
			cases.ValueKind == JsonValueKind.Number &&
			cases.TryGetInt64(out value) &&
			value > 0;
	}

	private static bool TrySha(JsonElement root, string name, out string value)
	{
		value = root.TryGetProperty(name, out var cases) && cases.ValueKind == JsonValueKind.String
			? cases.GetString()!
			: null!;
		// Requires exactly 64 lowercase hex characters; uppercase digits or a missing property
		// fail.
		return value is { Length: 64 } && value.All(character =>
			character is >= '0' and <= '9' or >= 'a' and <= 'f');
	}

	private static bool TryState(
		JsonElement root,
		string name,
		out PosTableOperationalState state)
	{
		state = default;
		// Name matching is case-sensitive, and IsDefined rejects numeric strings such as "99" that
		// Enum.TryParse accepts without a matching member.
		return root.TryGetProperty(name, out var cases) &&
			cases.ValueKind == JsonValueKind.String &&
			Enum.TryParse(cases.GetString(), ignoreCase: false, out state) &&
			Enum.IsDefined(state);
	}
}

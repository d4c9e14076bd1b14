/*
 * Checks an edge intake request for a table operational-state change and turns it into a kernel
 * command, and turns such a command back into canonical JSON bytes. TryParse first checks the
 * envelope fields. It then requires the payload to be an object with exactly the four names in
 * Properties and reads each value with a strict helper. Finally it cross-checks the envelope's
 * entity id and base version against the payload. Any failed check, or one of three caught
 * exception types, gives false with a null command; only a null request throws.
 */
using DraviLin.PosKernel;
using DraviLin.Edge.Contracts.Bundles;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosTableOperationalStateCommandParserV2
{
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out PosTableOperationalStateCommand command)
    {
        ArgumentNullException.ThrowIfNull(request);
        command = null;
        try
        {
            // The checks short-circuit in order, so the payload readers run only after
            // HasExactShape has passed. CreatedAtUtc must be present, non-default and at offset
            // zero. BaseVersion is parsed with NumberStyles.None, so only plain digits are
            // accepted: "7" matches an expectedTableVersion of 7, while "+7", " 7" or "7.0" give
            // false.
            if (!string.Equals(
                    request.EntityType,
                    "table",
                    StringComparison.Ordinal)
                || !string.Equals(
                    request.OperationType,
                    "table.operational-state-changed",
                    StringComparison.Ordinal)
                || request.SchemaVersion != 1
                || request.BranchId is not null
                || request.CreatedAtUtc is not { } createdAtUtc
                || createdAtUtc == default
                || createdAtUtc.Offset != TimeSpan.Zero
                || !HasExactShape(request.Payload)
                || !TryReadId(
                    request.Payload,
                    "tableSyncId",
                    out var tableSyncId)
                || !TryReadVersion(
                    request.Payload,
                    "expectedTableVersion",
                    out var expectedTableVersion)
                || !TryReadSha(
                    request.Payload,
                    "expectedFloorSha256",
                    out var expectedFloorSha256)
                || !TryReadTarget(request.Payload, out var targetState)
                || !string.Equals(
                    request.EntityId,
                    tableSyncId,
                    StringComparison.Ordinal)
                || !long.TryParse(
                    request.BaseVersion,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var entityBaseVersion)
                || entityBaseVersion != expectedTableVersion)
            {
                // A rejection leaves command null, as set above.
                return false;
            }
            // All four values have already passed their format checks and both cross-checks.
            command = new PosTableOperationalStateCommand(
                tableSyncId,
                expectedTableVersion,
                expectedFloorSha256,
                targetState);
            return true;
        }
        catch (Exception exception)
            when (exception is InvalidOperationException
                or FormatException
                or OverflowException)
        {
            // Resets the out value so that a caught failure reports the same way as a rejected
            // check.
            command = null;
            return false;
        }
    }

    /// <summary>
    /// The anonymous object uses the same names as Properties. targetState is written as the enum
    /// member name, which is the form TryReadTarget reads back.
    /// </summary>
    internal static byte[] CreateCanonicalPayload(PosTableOperationalStateCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        var rawJson = JsonSerializer.SerializeToUtf8Bytes(new
        {
            expectedFloorSha256 = command.ExpectedFloorSha256,
            expectedTableVersion = command.ExpectedTableVersion,
            tableSyncId = command.TableStableSyncId,
            targetState = command.TargetState.ToString(),
        });
        // The output is whatever CanonicalJsonV1 produces from the intermediate bytes.
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(rawJson);
        }
        finally
        {
            // The intermediate buffer is zeroed whether canonicalization returns or throws.
            CryptographicOperations.ZeroMemory(rawJson);
        }
    }

    /// <summary>
    /// This is the complete set of allowed payload names; HasExactShape rejects both extra and
    /// missing names.
    /// </summary>
    private static readonly string[] Properties =
    [
        "expectedFloorSha256",
        "expectedTableVersion",
        "tableSyncId",
        "targetState",
    ];

    private static bool HasExactShape(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        // EnumerateObject yields every property, including repeated names, so duplicates show up
        // in this array.
        var names = value.EnumerateObject()
            .Select(static item => item.Name)
            .ToArray();
        // With four names, all distinct and all in the set, the payload has exactly the four
        // names. A payload that repeats one name and drops another still has four names, but fails
        // the Distinct check.
        return names.Length == Properties.Length
            && names.Distinct(StringComparer.Ordinal).Count() == names.Length
            && names.All(name => Properties.Contains(name, StringComparer.Ordinal));
    }

    /// <summary>
    /// Returns true only when the stored string is already the lowercase hyphenated "D" form of a
    /// non-empty GUID.
    /// </summary>
    private static bool TryReadId(
        JsonElement parent,
        string name,
        out string value)
    {
        value = null;
        // The final comparison is against the round-tripped text, so an uppercase GUID parses but
        // then fails because ToString("D") yields lowercase.
        return parent.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.String
            && property.GetString() is { } raw
            && Guid.TryParseExact(raw, "D", out var guid)
            && guid != Guid.Empty
            && string.Equals(
                raw,
                value = guid.ToString("D"),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts only an integral JSON number that fits in a long and lies from 1 to long.MaxValue -
    /// 1.
    /// </summary>
    private static bool TryReadVersion(
        JsonElement parent,
        string name,
        out long value)
    {
        value = 0;
        // TryGetInt64 fails for values such as 1.5 or 1e30, so those give false.
        return parent.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt64(out value)
            && value is > 0 and < long.MaxValue;
    }

    /// <summary>
    /// Accepts exactly 64 characters, each a digit or a lowercase a–f; uppercase hex is rejected.
    /// </summary>
    private static bool TryReadSha(
        JsonElement parent,
        string name,
        out string value)
    {
        value = null;
        // The last clause only assigns the out value; raw is non-null at that point, so the clause
        // is true.
        return parent.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.String
            && property.GetString() is { Length: 64 } raw
            && raw.All(static character =>
                character is >= 'a' and <= 'f'
                    or >= '0' and <= '9')
            && (value = raw) is not null;
    }

    /// <summary>
    /// Matching is case-sensitive because ignoreCase is false.
    /// </summary>
    private static bool TryReadTarget(
        JsonElement parent,
        out PosTableOperationalState target)
    {
        target = default;
        // Enum.TryParse also accepts numeric strings, and IsDefined rejects those that map to no
        // named member, for example "99".
        return parent.TryGetProperty("targetState", out var property)
            && property.ValueKind == JsonValueKind.String
            && Enum.TryParse(property.GetString(), false, out target)
            && Enum.IsDefined(target);
    }
}

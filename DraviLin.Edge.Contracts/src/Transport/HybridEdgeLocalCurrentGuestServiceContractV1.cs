using System.Globalization;
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Shared rules of the guest-service replies (floor reservations, customer cards, customer order
/// history): one JSON shape for reading and writing, and the field checks their parsers use.
/// </summary>
public static class HybridEdgeLocalCurrentGuestServiceContractV1
{
    private const string FloorReservationsPath = "/api/v1/hybrid-edge/local-current/floor-reservations";

    /// <summary>
    /// camelCase names; numbers must be JSON numbers, not quoted strings.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict
    };

    /// <summary>
    /// The cloud path that seats one reservation, e.g. ".../floor-reservations/42/seat".
    /// </summary>
    public static string FloorReservationSeatPath(int reservationId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(reservationId);
        return FloorReservationsPath + "/" + reservationId.ToString(CultureInfo.InvariantCulture) + "/seat";
    }

    public static bool IsUtc(DateTimeOffset value) => value.Offset == TimeSpan.Zero;

    /// <summary>
    /// A non-empty UUID in its lowercase hyphenated form only.
    /// </summary>
    public static bool IsUuid(string? value)
        => Guid.TryParseExact(value, "D", out var guid) &&
           guid != Guid.Empty &&
           string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Null passes only when not required; a required value must hold more than whitespace.
    /// Any value must fit the limit.
    /// </summary>
    public static bool IsBoundedText(string? value, int maximumLength, bool required)
        => value is null
            ? !required
            : value.Length <= maximumLength && (!required || !string.IsNullOrWhiteSpace(value));
}

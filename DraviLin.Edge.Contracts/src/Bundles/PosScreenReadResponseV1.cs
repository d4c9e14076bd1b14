/*
 * Validates one recorded screen-read response when it is constructed. The request key must be a
 * canonical GET or HEAD line for an /api/ target and the status must be 200. The headers object
 * may hold only x-total-count, given as a digit string. The body must be a JSON object or array,
 * or null for the cash-shift, loyalty-program and loyalty-balance keys. The key check runs from
 * the request line to its path and query, then to each URI component and its percent escapes, so
 * each accepted key has a single spelling.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosScreenReadResponseV1
{
    private static class StatusCodes
    {
        internal const int Ok = 200;
    }

    private const int MaximumRequestKeyLength = 2048;
    private const string CashShiftActiveRequestKey = "GET /api/v1/cashshifts/active";
    private const string LoyaltyProgramRequestKey = "GET /api/v1/loyalty/program";
    private const string LoyaltyBalanceRequestKeyPrefix = "GET /api/v1/loyalty/customers/";
    private const string LoyaltyBalanceRequestKeySuffix = "/balance";
    private const string TotalCountHeaderName = "x-total-count";

    [JsonConstructor]
    public PosScreenReadResponseV1(
        string requestKey,
        int status,
        JsonElement headers,
        JsonElement body)
    {
        if (!IsCanonicalRequestKey(requestKey)
            || status != StatusCodes.Ok
            || !IsSafeHeaderObject(headers)
            || !IsSafeBody(requestKey, body))
        {
            throw new ArgumentException("The screen-read response is invalid.");
        }
        RequestKey = requestKey;
        Status = status;
        // Clone detaches the elements from the caller's JsonDocument, so this record stays
        // readable after that document is disposed.
        Headers = headers.Clone();
        Body = body.Clone();
    }

    public string RequestKey { get; }
    public int Status { get; }
    public JsonElement Headers { get; }
    public JsonElement Body { get; }

    private static bool IsSafeBody(string requestKey, JsonElement body)
        => body.ValueKind == JsonValueKind.Object
            || body.ValueKind == JsonValueKind.Array
            || (body.ValueKind == JsonValueKind.Null && IsNullBodyAllowed(requestKey));

    private static bool IsNullBodyAllowed(string requestKey)
        => string.Equals(
               requestKey,
               CashShiftActiveRequestKey,
               StringComparison.Ordinal)
            || string.Equals(
                requestKey,
                LoyaltyProgramRequestKey,
                StringComparison.Ordinal)
            || IsLoyaltyBalanceRequestKey(requestKey);

    private static bool IsLoyaltyBalanceRequestKey(string requestKey)
    {
        if (!requestKey.StartsWith(
                LoyaltyBalanceRequestKeyPrefix,
                StringComparison.Ordinal)
            || !requestKey.EndsWith(LoyaltyBalanceRequestKeySuffix,
                StringComparison.Ordinal))
        {
            return false;
        }
        // Takes the text between the prefix and the suffix, such as 42 from GET
        // /api/v1/loyalty/customers/42/balance. The key must then equal the one built for the
        // parsed id, so only the exact text that method produces is accepted.
        var identifier = requestKey[
            LoyaltyBalanceRequestKeyPrefix.Length..^
                LoyaltyBalanceRequestKeySuffix.Length];
        return int.TryParse(identifier, out var customerId)
            && customerId > 0
            && string.Equals(
                requestKey,
                PosCustomerOperationalReadPayloadV1.LoyaltyBalanceRequestKey(customerId),
                StringComparison.Ordinal);
    }

    private static bool IsCanonicalRequestKey(string? value)
    {
        // Rejects null, blank or over-2048-character keys, and keys with leading or trailing
        // whitespace.
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumRequestKeyLength
            || !string.Equals(value, value.Trim(), StringComparison.Ordinal))
        {
            return false;
        }
        // Exactly one space is allowed, between a GET or HEAD method and the target; a key that
        // starts with a space or holds a second one fails.
        var space = value.IndexOf(' ');
        if (space <= 0 || value.IndexOf(' ', space + 1) >= 0
            || value[..space] is not ("GET" or "HEAD"))
        {
            return false;
        }
        var target = value[(space + 1)..];
        // Target characters must be printable ASCII from 33 to 126, which excludes spaces and
        // control characters; fragments, backslashes and absolute URLs are refused.
        if (target.Any(character => character < 33 || character > 126)
            || !target.StartsWith("/api/", StringComparison.Ordinal)
            || target.Contains('#')
            || target.Contains('\\')
            || target.Contains("://", StringComparison.Ordinal))
        {
            return false;
        }
        // At most one question mark is allowed. For example, /api/v1/orders?page=2 splits into the
        // path /api/v1/orders and the query page=2.
        var queryIndex = target.IndexOf('?');
        if (queryIndex >= 0 && target.IndexOf('?', queryIndex + 1) >= 0) { return false; }
        if (!IsCanonicalPath(queryIndex < 0 ? target : target[..queryIndex])) { return false; }
        return queryIndex < 0 || IsCanonicalQuery(target[(queryIndex + 1)..]);
    }

    private static bool IsCanonicalPath(string path)
    {
        // Splitting /api/v1/orders gives an empty first segment and three named ones. At least two
        // named segments are required, and any empty segment, as from a trailing slash or //,
        // fails.
        var segments = path.Split('/');
        return segments.Length >= 3
            && segments[0].Length == 0
            && segments.Skip(1).All(segment =>
                segment.Length > 0 && IsCanonicalUriComponent(segment));
    }

    private static bool IsCanonicalQuery(string query)
    {
        // Parameters must be non-empty, in ordinal order and with unique names: a=1&b=2 passes,
        // while b=2&a=1 fails on order and a=1&a=2 fails on the name set.
        if (query.Length == 0) { return false; }
        var parameters = query.Split('&');
        if (parameters.Any(parameter => parameter.Length == 0)
            || !parameters.SequenceEqual(parameters.Order(StringComparer.Ordinal), StringComparer.Ordinal))
        {
            return false;
        }
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var parameter in parameters)
        {
            // Each parameter needs exactly one = after a non-empty name; the value may be empty,
            // as in a=.
            var split = parameter.IndexOf('=');
            if (split <= 0 || parameter.IndexOf('=', split + 1) >= 0
                || !IsCanonicalUriComponent(parameter[..split])
                || !IsCanonicalUriComponent(parameter[(split + 1)..], allowEmpty: true)
                || !names.Add(parameter[..split]))
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsCanonicalUriComponent(string value, bool allowEmpty = false)
    {
        // Plus signs are rejected. The unescape-then-escape round trip requires the exact form
        // EscapeDataString emits: %41 decodes to A, which is not escaped again, so it fails, while
        // ~ and %20 pass.
        if (!allowEmpty && value.Length == 0
            || value.Contains('+', StringComparison.Ordinal)
            || !HasCanonicalPercentEncoding(value))
        {
            return false;
        }
        try
        {
            return string.Equals(
                Uri.EscapeDataString(Uri.UnescapeDataString(value)),
                value,
                StringComparison.Ordinal);
        }
        catch (UriFormatException) { return false; }
    }

    private static bool HasCanonicalPercentEncoding(string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] != '%') { continue; }
            // A % needs two uppercase hex digits after it, so %2f and a trailing %2 fail; the
            // index then skips past the pair.
            if (index + 2 >= value.Length
                || !IsUpperHex(value[index + 1])
                || !IsUpperHex(value[index + 2]))
            {
                return false;
            }
            index += 2;
        }
        return true;
    }

    private static bool IsUpperHex(char value)
        => value is >= '0' and <= '9' or >= 'A' and <= 'F';

    private static bool IsSafeHeaderObject(JsonElement headers)
    {
        if (headers.ValueKind != JsonValueKind.Object) { return false; }
        string? previousName = null;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var header in headers.EnumerateObject())
        {
            // The only name accepted is x-total-count, so the object holds at most that header. A
            // duplicate copy in the JSON text fails on the name set.
            if (!string.Equals(header.Name, header.Name.ToLowerInvariant(), StringComparison.Ordinal)
                || !string.Equals(
                    header.Name,
                    TotalCountHeaderName,
                    StringComparison.Ordinal)
                || !names.Add(header.Name)
                || previousName is not null
                    && StringComparer.OrdinalIgnoreCase.Compare(previousName, header.Name) >= 0
                || !IsCanonicalTotalCount(header.Value))
            {
                return false;
            }
            previousName = header.Name;
        }
        return true;
    }

    /// <summary>
    /// The count must be a JSON string of 1 to 20 ASCII digits without a leading zero: "0" and "15"
    /// pass, while "015", "" and the number 15 fail.
    /// </summary>
    private static bool IsCanonicalTotalCount(JsonElement value)
        => value.ValueKind == JsonValueKind.String
            && value.GetString() is { Length: > 0 and <= 20 } count
            && !count.Any(character => character is < '0' or > '9')
            && (count.Length == 1 || count[0] != '0');
}

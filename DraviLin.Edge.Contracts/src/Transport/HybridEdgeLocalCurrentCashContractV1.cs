using System.Text.Json;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Shared rules of the local-current cash replies: their JSON shape and the identity checks.
/// </summary>
public static class HybridEdgeLocalCurrentCashContractV1
{
    private const int MaximumIdentityLength = 256;

    /// <summary>
    /// camelCase names; numbers must be JSON numbers, not quoted strings.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict
    };

    /// <summary>
    /// A non-empty UUID in its lowercase hyphenated form only.
    /// </summary>
    public static bool IsUuid(string? value)
        => Guid.TryParseExact(value, "D", out var guid) &&
           guid != Guid.Empty &&
           string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// A bounded identity: not blank, no surrounding whitespace, no control characters.
    /// </summary>
    public static bool IsIdentity(string? value)
        => !string.IsNullOrWhiteSpace(value) &&
           value.Length <= MaximumIdentityLength &&
           string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
           !value.Any(char.IsControl);
}

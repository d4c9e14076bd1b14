using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Shared JSON readings of local-node request bodies.
/// </summary>
internal static class LocalNodeJsonOptions
{
    /// <summary>
    /// camelCase names matched exactly, no comments, trailing commas or numbers in strings;
    /// members the target does not name go to its extension data.
    /// </summary>
    internal static readonly JsonSerializerOptions StrictConvenienceObject = new(JsonSerializerDefaults.General)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        AllowTrailingCommas = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        NumberHandling = JsonNumberHandling.Strict,
    };
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Serializer settings for signed wire payloads read back from the bundle cache: property names
/// must match exactly, unknown members fail and nesting is bounded.
/// </summary>
internal static class HybridEdgeWireJson
{
    internal static readonly JsonSerializerOptions CaseSensitiveOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 32
    };
}

/*
 * Defines immutable, validated contract records for an operational read model: a scope tied to a
 * business and role version, and a named JSON resource. Both constructors throw ArgumentException
 * on bad input before setting any property. A resource named "responses" can be parsed into a
 * PosScreenReadResponseIndexV1. The parses and a name check are computed lazily, once per
 * instance, and cached alongside it; the caller's caseSensitive flag picks which parse is
 * returned.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosOperationalReadModelScopeV1
{
    [JsonConstructor]
    public PosOperationalReadModelScopeV1(
        int businessId,
        int? branchId,
        string userScopeSha256,
        int roleVersion)
    {
        // Any non-null branchId is rejected, so BranchId is always null on a constructed scope.
        // businessId and roleVersion must be at least 1.
        if (businessId <= 0
            || branchId.HasValue
            || roleVersion <= 0)
        {
            throw new ArgumentException("The operational read-model scope is invalid.");
        }

        BusinessId = businessId;
        BranchId = branchId;
        UserScopeSha256 = PosBundleContractGuardV1.NormalizeSha256(
            userScopeSha256,
            nameof(userScopeSha256));
        RoleVersion = roleVersion;
    }

    public int BusinessId { get; }
    public int? BranchId { get; }
    public string UserScopeSha256 { get; }
    public int RoleVersion { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosOperationalReadModelResourceV1
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching.
    /// </summary>
    private static readonly JsonSerializerOptions ResponseJson =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Same as ResponseJson, except that property names must match exactly in case.
    /// </summary>
    private static readonly JsonSerializerOptions ExactResponseJson =
        new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = false
        };

    /// <summary>
    /// Entries are keyed by reference identity rather than record value equality and are held
    /// weakly, so each instance gets its own cache, which is released with it.
    /// </summary>
    private static readonly ConditionalWeakTable<
        PosOperationalReadModelResourceV1,
        ParsedResponseIndices> ParsedIndices = new();

    private sealed class ParsedResponseIndices
    {
        public readonly Lazy<PosScreenReadResponseIndexV1?> Compatible;
        public readonly Lazy<PosScreenReadResponseIndexV1?> Exact;
        public readonly Lazy<bool> HasExactNames;

        public ParsedResponseIndices(PosOperationalReadModelResourceV1 resource)
        {
            // Lazy<T> defaults to thread-safe single execution, and a thrown JsonException is
            // cached and rethrown on every later read.
            Compatible = new Lazy<PosScreenReadResponseIndexV1?>(() =>
                JsonSerializer.Deserialize<PosScreenReadResponseIndexV1>(
                    resource.Data,
                    ResponseJson));
            Exact = new Lazy<PosScreenReadResponseIndexV1?>(() =>
                JsonSerializer.Deserialize<PosScreenReadResponseIndexV1>(
                    resource.Data,
                    ExactResponseJson));
            HasExactNames = new Lazy<bool>(() =>
                HasExactResponseNames(resource.Data));
        }
    }

    [JsonConstructor]
    public PosOperationalReadModelResourceV1(string name, JsonElement data)
    {
        // The name must be 1 to 128 characters, drawn only from ASCII letters, digits, '-' or '_'.
        // Data must be a JSON object or array.
        if (string.IsNullOrWhiteSpace(name)
            || name.Length > 128
            || !string.Equals(name, name.Trim(), StringComparison.Ordinal)
            || name.Any(static character =>
                !char.IsAsciiLetterOrDigit(character)
                && character is not '-' and not '_')
            || data.ValueKind is not JsonValueKind.Object and not JsonValueKind.Array)
        {
            throw new ArgumentException("The operational read-model resource is invalid.");
        }

        Name = name;
        // Clone detaches the element from its parent JsonDocument, so Data stays valid after the
        // caller disposes that document.
        Data = data.Clone();
    }

    public string Name { get; }
    public JsonElement Data { get; }

    public PosScreenReadResponseIndexV1? ReadResponseIndex(
        bool caseSensitive = false)
    {
        if (Name != "responses")
        {
            return null;
        }

        var parsedIndices = ParsedIndices.GetValue(
            this,
            static resource => new ParsedResponseIndices(resource));
        // With caseSensitive true, {"Responses":[]} fails the exact-name check and uses the
        // case-sensitive parse. {"responses":[]} passes and reuses the compatible parse, which
        // gives the same result for such data.
        return !caseSensitive || parsedIndices.HasExactNames.Value
            ? parsedIndices.Compatible.Value
            : parsedIndices.Exact.Value;
    }

    /// <summary>
    /// Returns true only for an object whose keys are contractVersion, kitchenSnapshotSha256 or
    /// responses, where responses is an array of objects keyed only by requestKey, status, headers
    /// or body. Array data returns false.
    /// </summary>
    private static bool HasExactResponseNames(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        foreach (var property in data.EnumerateObject())
        {
            if (property.Name
                is not "contractVersion"
                and not "kitchenSnapshotSha256")
            {
                if (property.Name != "responses"
                    || property.Value.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }

                foreach (var response in property.Value.EnumerateArray())
                {
                    if (response.ValueKind != JsonValueKind.Object)
                    {
                        return false;
                    }

                    foreach (var responseProperty in response.EnumerateObject())
                    {
                        if (responseProperty.Name
                            is not "requestKey"
                            and not "status"
                            and not "headers"
                            and not "body")
                        {
                            return false;
                        }
                    }
                }
            }
        }

        // An empty object also reaches here and counts as exact.
        return true;
    }
}

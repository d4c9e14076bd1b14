/*
 * Holds a checked, immutable index of screen-read responses with an optional lowercase SHA-256
 * snapshot hash. The JSON constructor checks the version, the entry count, the hash format, unique
 * request keys in ordinal order and the combined UTF-8 size of the bodies, and throws
 * ArgumentException on any failure. Accepted responses are copied into a private array that is
 * exposed only through a read-only wrapper.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Deserialization fails on any JSON property that has no matching member, so unknown fields are
/// rejected rather than silently dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosScreenReadResponseIndexV1
{
    public const int CurrentContractVersion = 1;
    public const int MaximumResponseCount = 2048;
    private const long MaximumAggregateBodyBytes = 11_534_336L;
    private const int Sha256HexLength = 64;
    private readonly int _contractVersion;
    private readonly IReadOnlyList<PosScreenReadResponseV1> _responses;
    private readonly string? _kitchenSnapshotSha256;

    [JsonConstructor]
    public PosScreenReadResponseIndexV1(
        int contractVersion,
        IReadOnlyList<PosScreenReadResponseV1> responses,
        string? kitchenSnapshotSha256 = null)
    {
        // Because && binds tighter than ||, the hash format is checked only when a hash is
        // supplied, and a null hash is allowed.
        if (contractVersion != CurrentContractVersion
            || responses is null || responses.Count == 0 || responses.Count > MaximumResponseCount
            || kitchenSnapshotSha256 is not null
                && !IsLowercaseSha256(kitchenSnapshotSha256))
        {
            throw new ArgumentException("The screen-read response index is invalid.");
        }

        // Despite its name, this copy is never reordered: callers must pass responses already in
        // order, and the copy keeps later changes to their list from reaching the index.
        var sorted = responses.ToArray();
        // Null entries, duplicate keys and keys out of ordinal order are all rejected, and the
        // order check compares against a freshly sorted sequence; in ordinal order "GET /B" comes
        // before "GET /a", so passing them as "GET /a", "GET /B" fails.
        if (sorted.Any(response => response is null)
            || sorted.Select(response => response.RequestKey).Distinct(StringComparer.Ordinal)
                .Count() != sorted.Length
            || !sorted.Select(response => response.RequestKey).SequenceEqual(
                sorted.Select(response => response.RequestKey)
                    .Order(StringComparer.Ordinal),
                StringComparer.Ordinal))
        {
            throw new ArgumentException(
                "Screen-read responses must be unique and sorted.",
                nameof(responses));
        }

        // Sizes are summed as long over the UTF-8 byte count of each body's raw JSON text, so a
        // large total cannot overflow int before it is compared with the limit.
        long aggregateSize = sorted.Sum(response =>
            (long)System.Text.Encoding.UTF8.GetByteCount(response.Body.GetRawText()));
        if (aggregateSize > MaximumAggregateBodyBytes)
        {
            throw new ArgumentException(
                "The screen-read response bodies exceed their size limit.",
                nameof(responses));
        }

        _contractVersion = contractVersion;
        _responses = Array.AsReadOnly(sorted);
        _kitchenSnapshotSha256 = kitchenSnapshotSha256;
    }

    public int ContractVersion => _contractVersion;

    public IReadOnlyList<PosScreenReadResponseV1> Responses => _responses;

    /// <summary>
    /// When no hash is set, the property is left out of serialized JSON instead of being written as
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? KitchenSnapshotSha256 => _kitchenSnapshotSha256;

    private static bool IsLowercaseSha256(string value)
        => value.Length == Sha256HexLength
            && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}

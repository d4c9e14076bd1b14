using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using DraviLin.Determinism;
namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Gives the stock lifecycle read scope of one node: the node id, a non-negative local sequence and
/// the order-item sync ids it covers, together with the request key it answers to. ComputeSha256
/// hashes the record's canonical JSON and refuses to do so for an invalid scope.
/// </summary>
public sealed record PosStockLifecycleReadScopeV1(
    string NodeId,
    long LocalSequence,
    string[] OrderItemStableSyncIds)
{
    public const string ResponseKey = "GET /api/v1/inventory/stock-lifecycle-read-scope";
    public const int MaximumItems = 20_000;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// IsValid is kept out of the JSON and so out of the hash. Each id must be a canonical
    /// lowercase non-empty UUID, and the array must equal its distinct, ordinally sorted form, so
    /// duplicates or ids out of order fail.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => !string.IsNullOrWhiteSpace(NodeId) && NodeId.Length <= 128
        && LocalSequence >= 0 && OrderItemStableSyncIds is not null
        && OrderItemStableSyncIds.Length <= MaximumItems
        && OrderItemStableSyncIds.All(id =>
            Guid.TryParseExact(id, "D", out var value) && value != Guid.Empty
            && value.ToString("D") == id)
        && OrderItemStableSyncIds.SequenceEqual(
            OrderItemStableSyncIds.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal),
            StringComparer.Ordinal);

    public string ComputeSha256()
    {
        if (!IsValid)
        {
            throw new ArgumentException("The stock lifecycle read scope is invalid.");
        }
        return CanonicalJsonV1.ComputeSha256Hex(
            CanonicalJsonV1.CanonicalizeToUtf8(JsonSerializer.SerializeToUtf8Bytes(this, Json)));
    }
}

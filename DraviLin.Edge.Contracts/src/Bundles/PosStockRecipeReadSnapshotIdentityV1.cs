/*
 * Derives a content-based snapshot version for stock-recipe read payloads. Only a payload whose
 * bundle type matches exactly is accepted. Its contract version, bundle type, scope and resources
 * are copied into a private record, serialized, canonicalized under the EdgeBundle profile and
 * hashed, so the payload's other members have no effect on the version.
 */
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Bundles;

internal static class PosStockRecipeReadSnapshotIdentityV1
{
    private const string StockRecipeReadBundleType = "pos-stock-recipe-read-v1";
    private const string StockRecipeReadSnapshotPrefix = "pos-stock-recipe-read-v1-";

    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    internal static string ComputeSnapshotVersion(PosOperationalReadModelPayloadV1 payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        if (!string.Equals(
            payload.BundleType,
            StockRecipeReadBundleType,
            StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The stock-recipe semantic snapshot payload is invalid.",
                nameof(payload));
        }

        var semantic = new SemanticIdentity(
            payload.ContractVersion,
            payload.BundleType,
            payload.Scope,
            payload.Resources);
        var canonical = Determinism.CanonicalJsonV1.CanonicalizeToUtf8(
            JsonSerializer.SerializeToUtf8Bytes(semantic, WebJson),
            Determinism.CanonicalJsonProfileV1.EdgeBundle);
        var digest = Determinism.CanonicalJsonV1.ComputeSha256Hex(canonical);
        // The prefix is followed by the first 32 of the digest's 64 hex characters.
        return StockRecipeReadSnapshotPrefix + digest[..32];
    }

    /// <summary>
    /// The members of this record determine the JSON that is hashed, so adding, removing or
    /// renaming one changes every computed snapshot version.
    /// </summary>
    private sealed record SemanticIdentity(
        int ContractVersion,
        string BundleType,
        PosOperationalReadModelScopeV1 Scope,
        IReadOnlyList<PosOperationalReadModelResourceV1> Resources);
}

/*
 * Nested immutable records for the partial cache store: a seven-field scope, the active revision
 * and generation id, a generation manifest, and a table label.
 */
namespace DraviLin.Bridge.Services;

internal sealed partial class LocalNodeEdgeBundleCacheStore : IDisposable
{
    /// <summary>
    /// As a positional record, equality compares all seven fields, so scopes differing in any one
    /// are distinct.
    /// </summary>
    private sealed record GenerationStoreScope(
        string BundleType,
        long BusinessId,
        long BranchId,
        string UserScopeSha256,
        int RoleVersion,
        string NodeId,
        string DeviceId)
    {
    }

    private sealed record GenerationRuntime(long ActiveRevision, string ActiveGenerationId)
    {
    }

    private sealed record GenerationManifest(
        string GenerationId,
        int ContractVersion,
        string SnapshotVersion,
        DateTimeOffset IssuedAtUtc,
        DateTimeOffset FreshUntilUtc,
        DateTimeOffset StaleUntilUtc,
        string PayloadSha256,
        string SigningKeyId,
        string ResponseETag,
        string ResponseSha256,
        DateTimeOffset VerifiedAtUtc,
        bool IsVerified)
    {
    }

    /// <summary>
    /// Unlike the other records, this one is internal, so code elsewhere in the assembly can use
    /// it.
    /// </summary>
    internal sealed record NodeTableLabel(string Name, string AreaName);
}

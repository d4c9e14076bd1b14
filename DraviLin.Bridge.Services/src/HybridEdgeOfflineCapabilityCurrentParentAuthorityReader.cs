/*
 * Reads the current parent authority for one business, optional branch and bridge device from the
 * local SQLite store. It opens a connection and a transaction, then asks the branch authority
 * store for the current bridge writer fence. The fence's authority id, epoch, digest, contract
 * version and expiry are copied into a new result record. On any failure the transaction is rolled
 * back on a best-effort basis and the original exception is rethrown. A second reader implements
 * the same interface without touching storage: it only checks cancellation and returns null.
 */
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>One-shot current parent-authority sample. It reads neither refresh
/// cache nor heartbeat output, and its projection itself carries immutable expiry.</summary>
internal sealed class HybridEdgeOfflineCapabilityCurrentParentAuthorityReader
    : IHybridEdgeOfflineCapabilityCurrentParentAuthorityReader
{
    private readonly LocalNodeDatabaseService _database;
    private readonly HybridEdgeBranchAuthorityStore _branchAuthorityStore;

    public HybridEdgeOfflineCapabilityCurrentParentAuthorityReader(
        LocalNodeDatabaseService database,
        HybridEdgeBranchAuthorityStore branchAuthorityStore)
    {
        _database = database;
        _branchAuthorityStore = branchAuthorityStore;
    }

    public async Task<HybridEdgeOfflineCapabilityCurrentParentAuthorityV2> ReadCurrentAsync(
        int businessId,
        int? branchId,
        Guid cloudBridgeDeviceId,
        CancellationToken cancellationToken)
    {
        // Both the connection and the transaction are disposed when the method exits. Passing true
        // asks Microsoft.Data.Sqlite for a deferred transaction, so no database lock is taken
        // until the fence read touches storage.
        await using SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction transaction = connection.BeginTransaction(true);
        try
        {
            HybridEdgeBranchAuthorityCommandFence fence = await _branchAuthorityStore.RequireCurrentBridgeWriterFenceAsync(
                connection,
                transaction,
                businessId,
                branchId is null ? null : branchId.Value,
                cloudBridgeDeviceId,
                cancellationToken).ConfigureAwait(false);
            // The result is built only after the commit succeeds, so a failing commit falls into
            // the catch block and is rolled back like any other error.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new HybridEdgeOfflineCapabilityCurrentParentAuthorityV2(
                businessId,
                branchId,
                cloudBridgeDeviceId,
                fence.ParentAuthorityId,
                fence.AuthorityEpoch,
                fence.AuthorityDigestSha256,
                fence.ParentAuthorityContractVersion,
                fence.ParentAuthorityExpiresAtUtc);
        }
        catch
        {
            await TryRollbackAsync(transaction).ConfigureAwait(false);
            throw;
        }
    }

    private static async Task TryRollbackAsync(SqliteTransaction transaction)
    {
        try
        {
            // CancellationToken.None lets the rollback still run when a cancelled caller token
            // caused the failure. Any rollback error is swallowed so that the exception rethrown
            // by the caller stays the original one.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The caller already preserves the original typed non-acquisition.
        }
    }
}

/// <summary>Default edge refresh source: an absent/uninitialized authority is a
/// bounded typed currentness failure; no heartbeat or seed state is consulted.</summary>
internal sealed class HybridEdgeUnavailableCurrentParentAuthorityReader
    : IHybridEdgeOfflineCapabilityCurrentParentAuthorityReader
{
    private HybridEdgeUnavailableCurrentParentAuthorityReader()
    {
    }

    /// <summary>
    /// The constructor is private, so this property holds the only instance.
    /// </summary>
    internal static HybridEdgeUnavailableCurrentParentAuthorityReader Instance { get; } = new();

    public Task<HybridEdgeOfflineCapabilityCurrentParentAuthorityV2> ReadCurrentAsync(
        int businessId,
        int? branchId,
        Guid cloudBridgeDeviceId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // This reader reports that no current authority exists by returning a null task result
        // rather than throwing, so callers of the interface must handle null.
        return Task.FromResult<HybridEdgeOfflineCapabilityCurrentParentAuthorityV2>(null);
    }
}

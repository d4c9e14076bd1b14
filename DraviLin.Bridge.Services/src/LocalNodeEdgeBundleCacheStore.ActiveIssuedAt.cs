/*
 * Returns the issued-at time of the verified manifest for the active generation of a cache key's
 * scope. It reads the runtime record and then that manifest inside one deferred SQLite
 * transaction, while holding the immutable-read gate. It returns null when the scope does not
 * resolve, when there is no active generation, or when the manifest is missing or unverified.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
namespace DraviLin.Bridge.Services;

internal sealed partial class LocalNodeEdgeBundleCacheStore : IDisposable
{
    public async Task<DateTimeOffset?> TryReadActiveIssuedAtAsync(LocalNodeEdgeBundleCacheKey key, CancellationToken cancellationToken = default)
    {
        ThrowIfClosingOrDisposed();
        ArgumentNullException.ThrowIfNull(key);
        key.Validate();
        // The gate is taken before the try, so the finally releases it only after it was acquired;
        // a cancelled wait throws without releasing.
        await _immutableReadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after the wait, since closing may begin while this call is queued on
            // the gate.
            ThrowIfClosingOrDisposed();
            // An unresolved scope returns null before any connection is opened.
            var scope = ResolveOptionalScope(key);
            if (scope is null)
            {
                return null;
            }
            await using var connection = await _databaseService.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction(deferred: true);
            var committed = false;
            try
            {
                var runtime = await ReadRuntimeAsync(connection, transaction, scope, cancellationToken).ConfigureAwait(false);
                DateTimeOffset? issuedAtUtc = null;
                if (!string.IsNullOrWhiteSpace(runtime?.ActiveGenerationId))
                {
                    var manifest = await ReadManifestAsync(connection, transaction, scope, runtime.ActiveGenerationId, cancellationToken).ConfigureAwait(false);
                    if (manifest?.IsVerified == true)
                    {
                        issuedAtUtc = manifest.IssuedAtUtc;
                    }
                }
                // The identity binding check runs after the reads and before commit; if it throws,
                // the transaction is rolled back and nothing is returned.
                Protector.EnsureCurrentIdentityBinding();
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                committed = true;
                return issuedAtUtc;
            }
            catch (Exception)
            {
                // The flag stops a rollback after a successful commit, and the rollback ignores
                // cancellation so it still runs for a cancelled caller.
                if (!committed)
                {
                    await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                }
                throw;
            }
        }
        finally
        {
            _immutableReadGate.Release();
        }
    }
}

/*
 * Keeps a SQLite identity database whose schema is created at most once per instance, then hands
 * out connections to it. InitializeAsync guards schema creation with a semaphore and a volatile
 * flag: the flag gives a lock-free fast path, and the semaphore keeps concurrent first callers
 * from running the DDL twice. OpenConnectionAsync always runs initialization before opening. Each
 * connection enforces foreign keys and waits up to 5 seconds on locks. Dispose clears the
 * connection pools and releases the semaphore.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The identity database beside the operations database: it outlives an operations store that is
/// discarded, so it holds the append-only audit of legacy operation discards, and the pairing
/// sessions of the POS terminals.
/// </summary>
public sealed class LocalNodeIdentityDatabaseService : IDisposable
{
    private readonly ConfigurationService _configuration;
    private readonly SemaphoreSlim _initialization = new(1, 1);
    /// <summary>
    /// Read outside the semaphore as the fast path. It is set only after the schema command
    /// succeeds, so a failed or cancelled run leaves it false and the next call retries.
    /// </summary>
    private volatile bool _initialized;

    public LocalNodeIdentityDatabaseService(ConfigurationService configuration)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    /// <summary>Creates the database file and its schema once; later calls return at once.</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (_initialized)
        {
            return;
        }

        await _initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again because another caller may have finished initialization while this one
            // waited on the semaphore.
            if (_initialized)
            {
                return;
            }

            // SQLite creates a missing database file but not missing directories.
            Directory.CreateDirectory(_configuration.GetLocalNodePath());
            await using var connection = await OpenCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // WAL mode is stored in the database file, so setting it here lasts for later
            // connections. IF NOT EXISTS makes a rerun harmless. The self-reference on
            // parent_receipt_id is only enforced because connections turn foreign keys on. The
            // CHECKs reject a business_id of 0 or below and a code digest that is not 64
            // characters long. The code index covers the business, node and digest columns that
            // the pairing lookup filters on.
            command.CommandText = $"""
                PRAGMA journal_mode = WAL;
                CREATE TABLE IF NOT EXISTS {HybridEdgeLegacyOperationDiscardAuditStore.TableName} (
                    receipt_id TEXT NOT NULL PRIMARY KEY,
                    receipt_kind TEXT NOT NULL,
                    parent_receipt_id TEXT NULL REFERENCES {HybridEdgeLegacyOperationDiscardAuditStore.TableName}(receipt_id),
                    cutover_operation_id TEXT NOT NULL,
                    business_id INTEGER NOT NULL,
                    node_id TEXT NOT NULL,
                    operation_store_identity_sha256 TEXT NULL,
                    legacy_database_path_sha256 TEXT NOT NULL,
                    legacy_file_identity_sha256 TEXT NOT NULL,
                    legacy_schema_fingerprint_sha256 TEXT NULL,
                    legacy_evidence_sha256 TEXT NOT NULL,
                    legacy_sync_count INTEGER NOT NULL,
                    legacy_command_count INTEGER NOT NULL,
                    current_command_count INTEGER NOT NULL,
                    print_count INTEGER NOT NULL,
                    conflict_count INTEGER NOT NULL,
                    quarantine_count INTEGER NOT NULL,
                    challenge_sha256 TEXT NOT NULL,
                    request_sha256 TEXT NULL,
                    scope_sha256 TEXT NOT NULL,
                    operator_device_id TEXT NULL,
                    operator_user_id TEXT NULL,
                    operator_role_version INTEGER NULL,
                    operator_permissions_sha256 TEXT NULL,
                    operator_lease_issued_at_utc TEXT NULL,
                    operator_lease_expires_at_utc TEXT NULL,
                    explicit_disposition TEXT NULL,
                    fresh_schema_fingerprint_sha256 TEXT NULL,
                    lifecycle_status TEXT NULL,
                    outcome TEXT NOT NULL,
                    recorded_at_utc TEXT NOT NULL,
                    expires_at_utc TEXT NULL);
                CREATE INDEX IF NOT EXISTS ix_{HybridEdgeLegacyOperationDiscardAuditStore.TableName}_parent
                    ON {HybridEdgeLegacyOperationDiscardAuditStore.TableName}(parent_receipt_id);
                CREATE TABLE IF NOT EXISTS {LocalNodePairingSessionService.TableName} (
                    pairing_id TEXT NOT NULL PRIMARY KEY,
                    business_id INTEGER NOT NULL CHECK (business_id > 0),
                    node_id TEXT NOT NULL,
                    code_sha256 TEXT NOT NULL CHECK (length(code_sha256) = 64),
                    created_at_utc TEXT NOT NULL,
                    expires_at_utc TEXT NOT NULL,
                    consumed_at_utc TEXT NULL);
                CREATE INDEX IF NOT EXISTS ix_{LocalNodePairingSessionService.TableName}_code
                    ON {LocalNodePairingSessionService.TableName}(business_id, node_id, code_sha256);
                """;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            _initialized = true;
        }
        finally
        {
            // Released in finally, so an exception or cancellation during schema creation does not
            // block later callers forever.
            _initialization.Release();
        }
    }

    /// <summary>An open connection to the initialized identity database.</summary>
    public async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken = default)
    {
        // Because initialization runs here, callers never need to call InitializeAsync first;
        // after the first success it costs only a flag read.
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        return await OpenCoreAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // ClearAllPools clears every SQLite pool in the process, not just this database's pool,
        // which closes pooled handles to the file.
        SqliteConnection.ClearAllPools();
        _initialization.Dispose();
    }

    private async Task<SqliteConnection> OpenCoreAsync(CancellationToken cancellationToken)
    {
        // Foreign-key enforcement in SQLite is a per-connection setting, so it is requested on
        // every connection rather than once in the schema.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _configuration.GetLocalNodeIdentityDatabasePath(),
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true,
        }.ToString());
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var pragma = connection.CreateCommand();
            // Also per connection: a writer waits up to 5000 ms for a lock before failing with a
            // busy error.
            pragma.CommandText = "PRAGMA busy_timeout = 5000;";
            await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            // Disposes a connection that failed to open or configure, so the caller never receives
            // or leaks a half-set-up connection; the bare throw keeps the original stack.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}

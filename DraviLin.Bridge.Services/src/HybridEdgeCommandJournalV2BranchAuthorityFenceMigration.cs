/*
 * Defines the SQLite table that binds each V2 journal operation to a single branch-authority
 * fence, and writes those rows. A fence row holds a positive business id, an optional positive
 * branch id, a 36-character device id, a positive epoch and two 64-character lowercase hex SHA-256
 * digests. Triggers reject every update, and reject deletes unless local_node_metadata holds the
 * tenant-reset flag with value '1'. ApplyAsync runs the whole schema script and must run before
 * InsertAsync. InsertAsync then adds one row per operation inside the caller's transaction.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Creates and validates the immutable branch-authority capability stored with
/// each V2 command.
/// </summary>
internal static class HybridEdgeCommandJournalV2BranchAuthorityFenceMigration
{
    /// <summary>
    /// Immutable mappings from exact V2 operations to branch-authority fences.
    /// </summary>
    internal const string TableName =
        "hybrid_edge_command_v2_branch_authority_fence";

    /// <summary>
    /// Complete authoritative fragment for a fresh V2 journal.
    /// </summary>
    internal const string CurrentSchemaSql =
        """
        CREATE TABLE IF NOT EXISTS hybrid_edge_command_v2_branch_authority_fence (
            operation_id TEXT NOT NULL PRIMARY KEY,
            fenced_business_id INTEGER NOT NULL
                CHECK (fenced_business_id > 0),
            fenced_branch_id INTEGER NULL
                CHECK (fenced_branch_id IS NULL OR fenced_branch_id > 0),
            fenced_bridge_device_id TEXT NOT NULL
                CHECK (length(fenced_bridge_device_id) = 36),
            authority_epoch INTEGER NOT NULL CHECK (authority_epoch > 0),
            authority_digest_sha256 TEXT NOT NULL
                CHECK (length(authority_digest_sha256) = 64
                    AND authority_digest_sha256 =
                        lower(authority_digest_sha256)
                    AND authority_digest_sha256
                        NOT GLOB '*[^0-9a-f]*'),
            observed_state_digest_sha256 TEXT NOT NULL
                CHECK (length(observed_state_digest_sha256) = 64
                    AND observed_state_digest_sha256 =
                        lower(observed_state_digest_sha256)
                    AND observed_state_digest_sha256
                        NOT GLOB '*[^0-9a-f]*'),
            created_at_utc TEXT NOT NULL,
            FOREIGN KEY (operation_id)
                REFERENCES hybrid_edge_command_v2_journal(operation_id)
                ON DELETE RESTRICT
        ) STRICT;

        CREATE TRIGGER IF NOT EXISTS
            trg_hybrid_edge_command_v2_branch_authority_fence_update
        BEFORE UPDATE ON hybrid_edge_command_v2_branch_authority_fence
        BEGIN
            SELECT RAISE(ROLLBACK,
                'branch authority command fence is immutable');
        END;

        DROP TRIGGER IF EXISTS
            trg_hybrid_edge_command_v2_branch_authority_fence_delete;
        CREATE TRIGGER IF NOT EXISTS
            trg_hybrid_edge_command_v2_branch_authority_fence_delete
        BEFORE DELETE ON hybrid_edge_command_v2_branch_authority_fence
        WHEN NOT EXISTS (
            SELECT 1
            FROM local_node_metadata
            WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
              AND value = '1')
        BEGIN
            SELECT RAISE(ROLLBACK,
                'branch authority command fence is immutable');
        END;
        """;

    /// <summary>
    /// Creates the table and its identity-preserving protections.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // The connection is checked before a command is created from it.
        ArgumentNullException.ThrowIfNull(connection);

        await using var command = connection.CreateCommand();
        // The script contains several statements, and Microsoft.Data.Sqlite runs them all in one
        // call. Re-running it leaves the table and update trigger as they are, but the delete
        // trigger is dropped and recreated, so its current definition always replaces an older
        // one.
        command.CommandText = CurrentSchemaSql;
        await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts the exact branch, device, and state capability for an
    /// operation's single command message.
    /// </summary>
    internal static async Task InsertAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        int businessId,
        long? branchId,
        Guid bridgeDeviceId,
        HybridEdgeBranchAuthorityCommandFence fence,
        string createdAtUtc,
        CancellationToken cancellationToken)
    {
        // The fence is dereferenced for three parameters below, so a null fence fails here rather
        // than midway through binding.
        ArgumentNullException.ThrowIfNull(fence);
        await using var command = connection.CreateCommand();
        // Binding to the caller's transaction makes the fence row commit or roll back together
        // with the caller's other writes in that transaction.
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO hybrid_edge_command_v2_branch_authority_fence (
                operation_id,
                fenced_business_id,
                fenced_branch_id,
                fenced_bridge_device_id,
                authority_epoch,
                authority_digest_sha256,
                observed_state_digest_sha256,
                created_at_utc)
            VALUES (
                $operationId,
                $businessId,
                $branchId,
                $bridgeDeviceId,
                $authorityEpoch,
                $authorityDigestSha256,
                $observedStateDigestSha256,
                $createdAtUtc);
            """;
        // operation_id is the primary key, so a second fence for the same operation fails with a
        // constraint error. It also references the journal's operation_id.
        command.Parameters.AddWithValue("$operationId", operationId);
        // The CHECK constraint rejects zero or negative business ids at insert time.
        command.Parameters.AddWithValue("$businessId", businessId);
        // A missing branch is stored as SQL NULL, which the CHECK allows, while any present value
        // must be greater than zero.
        command.Parameters.AddWithValue(
            "$branchId",
            branchId.HasValue ? branchId.Value : DBNull.Value);
        // The "D" format yields 32 hex digits plus 4 hyphens, or 36 characters, which matches the
        // column's length check.
        command.Parameters.AddWithValue(
            "$bridgeDeviceId",
            bridgeDeviceId.ToString("D"));
        // The epoch must be positive, or SQLite rejects the row.
        command.Parameters.AddWithValue(
            "$authorityEpoch",
            fence.AuthorityEpoch);
        // A SHA-256 digest in hex is 64 characters, and uppercase letters fail the lower()
        // comparison, so callers must pass lowercase hex.
        command.Parameters.AddWithValue(
            "$authorityDigestSha256",
            fence.AuthorityDigestSha256);
        command.Parameters.AddWithValue(
            "$observedStateDigestSha256",
            fence.ObservedStateDigestSha256);
        // The schema does not check the timestamp's format, so it is stored exactly as supplied.
        command.Parameters.AddWithValue("$createdAtUtc", createdAtUtc);
        // Any affected-row count other than 1 is treated as a failed store.
        if (await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false) != 1)
        {
            throw new InvalidOperationException(
                "The command branch-authority fence was not stored.");
        }
    }
}

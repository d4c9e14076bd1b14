using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Applies the standalone proof-window projection: the LAN request-proof replay window
/// plus the durable managed-LAN principal fence.
/// </summary>
internal static class HybridEdgeLanProofReplayMigration
{
    /// <summary>
    /// Proof ids are the primary key, so a second insert of the same proof fails. The expiry index
    /// serves pruning of old proofs.
    /// </summary>
    internal const string CurrentSchemaSql = """
CREATE TABLE IF NOT EXISTS hybrid_edge_lan_request_proofs (
    proof_id TEXT NOT NULL PRIMARY KEY,
    session_id TEXT NOT NULL,
    business_id INTEGER NOT NULL,
    node_id TEXT NOT NULL,
    fencing_epoch INTEGER NOT NULL,
    issued_at_utc TEXT NOT NULL,
    consumed_at_utc TEXT NOT NULL,
    expires_at_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_hybrid_edge_lan_request_proofs_expiry
    ON hybrid_edge_lan_request_proofs(expires_at_utc);
CREATE TABLE IF NOT EXISTS hybrid_edge_lan_principal_fences (
    business_id INTEGER NOT NULL,
    user_id TEXT NOT NULL,
    highest_role_version INTEGER NOT NULL
        CHECK (highest_role_version > 0),
    observed_at_utc TEXT NOT NULL,
    PRIMARY KEY (business_id, user_id)
);
""";

    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Every statement is IF NOT EXISTS, so running this again on an existing database changes
        // nothing.
        await using var command = connection.CreateCommand();
        command.CommandText = CurrentSchemaSql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Random memory-only proof that this Bridge still accepts the managed LAN gateway.
/// </summary>
/// <remarks>
/// It is held only in memory for the lifetime of this instance.
/// </remarks>
internal sealed class HybridEdgeManagedLanGatewaySecret
{
    /// <summary>
    /// A new random 32-byte value is generated for each instance, so a restart invalidates any
    /// value handed out earlier.
    /// </summary>
    private readonly byte[] _secret = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);

    internal string Value => Convert.ToBase64String(_secret);

    internal bool Verify(string? candidate)
    {
        var decoded = Array.Empty<byte>();
        try
        {
            // A null candidate becomes an empty array and fails the length check. The comparison
            // takes fixed time only once the lengths are equal.
            decoded = Convert.FromBase64String(candidate?.Trim() ?? string.Empty);
            return decoded.Length == _secret.Length &&
                System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(decoded, _secret);
        }
        catch (FormatException)
        {
            return false;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(decoded);
        }
    }
}

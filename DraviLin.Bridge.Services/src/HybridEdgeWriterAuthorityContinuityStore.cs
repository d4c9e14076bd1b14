/*
 * Persists one signed writer-authority envelope per business as a base64 value in the
 * local_node_metadata table, and only replaces it with grants that do not move backwards.
 * SaveAsync re-verifies the incoming envelope and checks that it carries the same payload as the
 * given authority. It then reads and verifies the stored envelope inside a write transaction and
 * compares the two grants by fencing epoch, issue time, expiry and key generation before
 * upserting. InvalidateAsync overwrites the row with an empty string rather than deleting it.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeWriterAuthorityContinuityStore
{
    private readonly LocalNodeDatabaseService _database;
    private readonly HybridEdgeWriterAuthorityVerifier _verifier;
    private readonly TimeProvider _timeProvider;
    public HybridEdgeWriterAuthorityContinuityStore(LocalNodeDatabaseService database,
        HybridEdgeWriterAuthorityVerifier verifier, TimeProvider timeProvider)
    { _database = database; _verifier = verifier; _timeProvider = timeProvider; }
    /// <summary>
    /// One row per business under a versioned key prefix, so ReadEnvelopeAsync and WriteAsync
    /// address the same row only through this helper.
    /// </summary>
    private static string Key(int businessId) =>
        "hybrid_edge_writer_authority_continuity_v1:" +
        businessId.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Returns null when no usable row exists and an empty array when a row exists but cannot be
    /// used. SaveAsync calls this inside its transaction so the read sees the same locked state it
    /// writes to.
    /// </summary>
    internal static async Task<byte[]?> ReadEnvelopeAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction? transaction,
        int businessId,
        CancellationToken cancellationToken)
    {
        if (businessId <= 0)
            return null;
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
        command.Parameters.AddWithValue("$key", Key(businessId));
        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        // A missing row and a SQL NULL both mean nothing was ever stored.
        if (value is null or DBNull)
            return null;
        // An empty string (what InvalidateAsync writes), a non-string value or oversized text
        // yields an empty array. The bound is in characters: 262144 × 2 = 524288.
        if (value is not string encoded ||
            encoded.Length == 0 ||
            encoded.Length > HybridEdgeWriterAuthorityVerifier.MaximumEnvelopeBytes * 2)
            return [];
        try { return Convert.FromBase64String(encoded); }
        catch (FormatException) { return []; }
    }
    internal async Task<byte[]?> ReadEnvelopeAsync(int businessId, CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        return await ReadEnvelopeAsync(connection, null, businessId, cancellationToken)
            .ConfigureAwait(false);
    }
    internal async Task<bool> SaveAsync(HybridEdgeVerifiedWriterAuthority authority,
        ReadOnlyMemory<byte> envelope, CancellationToken cancellationToken)
    {
        var identity = authority.Identity;
        // With temporallyExcluded the check runs at the grant's own issue time, so an
        // already-expired grant can still be saved. The record equality on Payload rejects an
        // envelope that verifies but carries a different grant.
        var verified = _verifier.VerifyAt(envelope.Span, identity.BusinessId, identity.NodeId,
            identity.BridgeDeviceId, identity.IssuedAtUtc, temporallyExcluded: true);
        if (verified is null || verified.Payload != authority.Payload)
            return false;
        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // A non-deferred Microsoft.Data.Sqlite transaction takes the write lock immediately, so
        // the read-compare-write below cannot interleave with another writer.
        await using var transaction = connection.BeginTransaction(deferred: false);
        var existing = await ReadEnvelopeAsync(connection, transaction, identity.BusinessId, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            if (existing is { Length: > 0 })
            {
                var current = _verifier.VerifyAt(existing, identity.BusinessId, identity.NodeId,
                    identity.BridgeDeviceId, DateTimeOffset.MaxValue, temporallyExcluded: true);
                // A stored grant that no longer verifies (current null) blocks nothing. The second
                // clause is false then, because comparing against a null epoch is false. Otherwise
                // a lower epoch is rejected. So is an equal epoch with an earlier issue time, an
                // earlier expiry or a lower key generation. Returning without commit lets the
                // transaction roll back on dispose.
                if (current is not null &&
                    identity.FencingEpoch < current.Identity.FencingEpoch ||
                    (identity.FencingEpoch == current?.Identity.FencingEpoch &&
                     (identity.IssuedAtUtc < current.Identity.IssuedAtUtc ||
                      identity.ExpiresAtUtc < current.Identity.ExpiresAtUtc ||
                      HybridEdgeWriterAuthorityEvidenceStore.RollsBackKeyGeneration(
                          authority.Payload, current.Payload))))
                    return false;
            }
            await WriteAsync(connection, transaction, identity.BusinessId,
                Convert.ToBase64String(envelope.Span), cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            // Clears the stored envelope bytes whether the save committed, was refused or threw.
            if (existing is not null) CryptographicOperations.ZeroMemory(existing);
        }
    }
    /// <summary>
    /// Writes an empty value, so later reads return an empty array and SaveAsync has no prior grant
    /// to compare against.
    /// </summary>
    internal async Task InvalidateAsync(int businessId, CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await WriteAsync(connection, null, businessId, string.Empty, cancellationToken)
            .ConfigureAwait(false);
    }
    private async Task WriteAsync(Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction? transaction, int businessId, string value,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Upsert on the key keeps a single row per business and refreshes updated_at_utc, stored
        // as round-trip "O" text.
        command.CommandText = "INSERT INTO local_node_metadata (key, value, updated_at_utc)\n" +
            "VALUES ($key, $value, $now)\n" +
            "ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at_utc = excluded.updated_at_utc;";
        command.Parameters.AddWithValue("$key", Key(businessId));
        command.Parameters.AddWithValue("$value", value);
        command.Parameters.AddWithValue("$now", _timeProvider.GetUtcNow().ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}

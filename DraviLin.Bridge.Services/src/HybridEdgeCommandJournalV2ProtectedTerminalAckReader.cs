/*
 * Loads journal rows in the 'acked' transport state, each joined with its permission evidence and
 * its highest-numbered dispatch attempt, and proves every row is a consistent, signed final ACK;
 * nothing is dispatched or written. Each row goes through VerifyRow, which may answer from a
 * per-verifier, per-protector cache, and otherwise through VerifyRowCore. VerifyRowCore checks
 * column presence and state, hashes and decrypts the protected response, compares it with journal
 * and attempt metadata, and asks the response verifier to check the signature. Every failure
 * surfaces as the same InvalidDataException, and byte buffers holding response data are wiped
 * after use.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>Reads and structurally verifies accepted protected final ACKs without dispatching commands.</summary>
internal static class HybridEdgeCommandJournalV2ProtectedTerminalAckReader
{
#pragma warning disable CA1416 // The application is Windows-only.
    /// <summary>
    /// Both table levels hold their keys weakly, so there is one cache per verifier/protector pair,
    /// and a pair's cache lives only as long as both instances do.
    /// </summary>
    private static readonly ConditionalWeakTable<
        HybridEdgeCommandDispatchResponseVerifierV2,
        ConditionalWeakTable<IHybridEdgeCommandJournalV2Protector, HybridEdgeVerifiedEvidenceReadCache<HybridEdgeVerifiedCommandDispatchResponseV2>>> EvidenceCaches = new();

    /// <summary>
    /// Creates the pair's cache on first use with the label "ack" and the second argument 32 * 1024
    /// * 1024 (33,554,432); later calls with the same two instances get the same cache.
    /// </summary>
    private static HybridEdgeVerifiedEvidenceReadCache<HybridEdgeVerifiedCommandDispatchResponseV2> GetEvidenceCache(
        HybridEdgeCommandDispatchResponseVerifierV2 verifier,
        IHybridEdgeCommandJournalV2Protector protector) =>
        EvidenceCaches.GetValue(verifier, static _ => new()).GetValue(
            protector,
            static _ => new HybridEdgeVerifiedEvidenceReadCache<HybridEdgeVerifiedCommandDispatchResponseV2>("ack", 32 * 1024 * 1024));

    /// <summary>
    /// Returns one verified ACK per requested id or throws; an empty list runs no query and yields
    /// an empty dictionary. The protector and verifier are not null-checked here; a null verifier
    /// makes any found row fail in VerifyRowCore.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, HybridEdgeVerifiedCommandDispatchResponseV2>>
        ReadExactManyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            IReadOnlyList<string> operationIds,
            HybridEdgeCommandDispatchResponseVerifierV2? verifier,
            IHybridEdgeCommandJournalV2Protector protector,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(operationIds);
        // Ids must be distinct and in canonical lowercase "D" GUID form, because the round trip
        // must reproduce the input: "3F2504E0-4F89-11D3-9A0C-0305E82C3301" parses but prints
        // lowercase, so it is rejected, as is the all-zero GUID.
        if (!ReferenceEquals(transaction.Connection, connection) ||
            operationIds.Distinct(StringComparer.Ordinal).Count() != operationIds.Count ||
            operationIds.Any(static id => !Guid.TryParseExact(id, "D", out var parsed) ||
                                          parsed == Guid.Empty ||
                                          parsed.ToString("D") != id))
            throw Invalid();
        var result = new Dictionary<string, HybridEdgeVerifiedCommandDispatchResponseV2>(StringComparer.Ordinal);
        // Ids are queried in batches of at most 128 parameters; 300 ids run as three commands of
        // 128, 128 and 44.
        foreach (var chunk in operationIds.Chunk(128))
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The Select is lazy, so the parameters are only added when string.Join enumerates it
            // below, which happens exactly once per chunk, producing $operation0, $operation1 and
            // so on.
            var parameters = chunk.Select((id, index) =>
            {
                var name = "$operation" + index;
                command.Parameters.AddWithValue(name, id);
                return name;
            });
            command.CommandText = SelectSql + " AND journal.operation_id IN (" +
                                  string.Join(",", parameters) + ") ORDER BY journal.local_sequence;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var verified = VerifyRow(reader, verifier, protector, false);
                // The same operation id on two rows, within one chunk or across chunks, fails the
                // whole read.
                if (!result.TryAdd(verified.OperationId, verified)) throw Invalid();
            }
        }
        // Any requested id with no acked row, for example one still pending, makes the whole batch
        // fail instead of returning a partial result.
        if (result.Count != operationIds.Count || operationIds.Any(id => !result.ContainsKey(id)))
            throw Invalid();
        return result;
    }

    /// <summary>
    /// Column order is load-bearing: every reader access below uses ordinals 0 to 38 (39 columns).
    /// Ordinals 0–22 come from the journal and permission tables, and 23–34 and 37–38 from the
    /// attempt, with 35–36 from the journal again. The LEFT JOIN yields nulls when no attempt
    /// exists, which the null checks reject. The text ends inside the WHERE clause so callers
    /// append AND filters and ORDER BY.
    /// </summary>
    private const string SelectSql = """
        SELECT journal.operation_id,
               journal.business_id,
               journal.node_id,
               journal.device_id,
               journal.user_id,
               journal.aggregate_type,
               journal.aggregate_id,
               journal.expected_aggregate_version,
               journal.permission_lease_id,
               journal.fencing_epoch,
               journal.capability_token_sha256,
               journal.cloud_bridge_device_id,
               journal.bridge_token_id,
               journal.parent_principal_lease_id,
               permission.required_user_permissions_sha256,
               journal.command_sha256,
               journal.response_sha256,
               journal.response_signing_key_id,
               journal.response_signature,
               journal.canonical_response_body,
               journal.cloud_receipt_id,
               journal.server_watermark,
               journal.acked_at_utc,
               attempt.attempt_id,
               attempt.request_sha256,
               attempt.response_protection_key_id,
               attempt.protected_response_sha256,
               attempt.protected_response_blob,
               attempt.response_sha256,
               attempt.response_signing_key_id,
               attempt.response_signature,
               attempt.cloud_receipt_id,
               attempt.server_watermark,
               attempt.response_verified_at_utc,
               attempt.terminalized_at_utc,
               journal.last_error_code,
               journal.next_attempt_at_utc,
               attempt.attempt_state,
               attempt.response_disposition
        FROM hybrid_edge_command_v2_journal AS journal
        INNER JOIN hybrid_edge_command_v2_permission_evidence AS permission
          ON permission.operation_id = journal.operation_id
        LEFT JOIN hybrid_edge_command_v2_dispatch_attempts AS attempt
          ON attempt.operation_id = journal.operation_id
         AND attempt.attempt_number = (
             SELECT MAX(latest.attempt_number)
             FROM hybrid_edge_command_v2_dispatch_attempts AS latest
             WHERE latest.operation_id = journal.operation_id)
        WHERE journal.transport_state = 'acked'
        """;

    /// <summary>Opens every accepted terminal ACK in one ordered scan and decrypts each protected body once.</summary>
    internal static async Task ValidateAllAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandDispatchResponseVerifierV2? responseVerifier,
        IHybridEdgeCommandJournalV2Protector protector,
        bool allowLegacyJournalBody,
        CancellationToken cancellationToken) =>
        await ReadAndVerifyAsync(
            connection,
            transaction,
            null,
            responseVerifier,
            protector,
            allowLegacyJournalBody,
            false,
            cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The id gets the same canonical-GUID check as the batch reader before the single-row query
    /// runs.
    /// </summary>
    internal static async Task<HybridEdgeVerifiedCommandDispatchResponseV2> ReadExactAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        HybridEdgeCommandDispatchResponseVerifierV2? responseVerifier,
        IHybridEdgeCommandJournalV2Protector protector,
        CancellationToken cancellationToken)
    {
        if (!Guid.TryParseExact(
                operationId,
                "D",
                out var parsed) ||
            parsed == Guid.Empty ||
            !string.Equals(parsed.ToString("D"),
                operationId,
                StringComparison.Ordinal))
            throw Invalid();

        // Legacy clear bodies are never accepted on this path, and collectExact makes the reader
        // return the single matching row.
        return await ReadAndVerifyAsync(
            connection,
            transaction,
            operationId,
            responseVerifier,
            protector,
            false,
            true,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// With a null operationId the whole acked set is scanned in local_sequence order, and the
    /// first bad row aborts the scan.
    /// </summary>
    private static async Task<HybridEdgeVerifiedCommandDispatchResponseV2> ReadAndVerifyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string? operationId,
        HybridEdgeCommandDispatchResponseVerifierV2? responseVerifier,
        IHybridEdgeCommandJournalV2Protector protector,
        bool allowLegacyJournalBody,
        bool collectExact,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(protector);

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // LIMIT 2 rather than 1 lets a second row for the same id reach the duplicate check below.
        command.CommandText = SelectSql + (
            operationId is null
                ? " ORDER BY journal.local_sequence;"
                : " AND journal.operation_id = $operationId ORDER BY journal.local_sequence LIMIT 2;");
        if (operationId is not null)
            command.Parameters.AddWithValue("$operationId", operationId);

        HybridEdgeVerifiedCommandDispatchResponseV2? exact = null;
        var count = 0;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var verified = VerifyRow(reader, responseVerifier, protector, allowLegacyJournalBody);
            count++;
            if (collectExact)
            {
                // A second row for an exact read throws.
                if (count != 1) throw Invalid();
                exact = verified;
            }
        }
        // In the full scan exact is never assigned, so this returns null and ValidateAllAsync
        // discards it.
        return exact!;
    }

    private static HybridEdgeVerifiedCommandDispatchResponseV2 VerifyRow(
        SqliteDataReader reader,
        HybridEdgeCommandDispatchResponseVerifierV2? responseVerifier,
        IHybridEdgeCommandJournalV2Protector protector,
        bool allowLegacyJournalBody)
    {
        // The cache is used only when legacy bodies are disallowed, a verifier exists and the row
        // has the full 39 columns.
        if (!allowLegacyJournalBody && responseVerifier is not null && reader.FieldCount == 39)
        {
            var cache = GetEvidenceCache(responseVerifier, protector);
            // The fingerprint covers the row with a fixed label and the protector's key id, so a
            // changed column or key gives a different cache key.
            var fingerprint = HybridEdgeSqlEvidenceFingerprint.Create(reader, "terminal-ack-v1", [protector.KeyId]);
            // The scope is built from business_id, node_id, aggregate_type and aggregate_id, and
            // the key adds the operation id and fingerprint hash.
            var key = new HybridEdgeVerifiedEvidenceReadCache<HybridEdgeVerifiedCommandDispatchResponseV2>.Key(
                HybridEdgeVerifiedEvidenceReadCache<HybridEdgeVerifiedCommandDispatchResponseV2>.CreateScope(
                    reader.GetInt32(1), reader.GetString(2), reader.GetString(5), reader.GetString(6)),
                reader.GetString(0),
                fingerprint.Sha256);
            // A cached result is returned only while the verifier still reports the row's response
            // signing key (column 17) as a trusted retained key; otherwise full verification runs
            // again.
            if (responseVerifier.IsTrustedRetainedTerminalAckKey(reader.GetString(17)) &&
                cache.TryGet(key, out var cached)) return cached;

            // Only cache misses are timed, and the finally records the time even when verification
            // throws.
            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                var verified = VerifyRowCore(reader, responseVerifier, protector, allowLegacyJournalBody);
                cache.Remember(key, verified, fingerprint.Bytes);
                return verified;
            }
            finally
            {
                // Timing is skipped when no phase collector is active for the current request.
                LocalNodeRequestPhases.Current?.Add("evidence.ack", System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            }
        }
        // Legacy-body reads and reads without a verifier always go through full verification.
        return VerifyRowCore(reader, responseVerifier, protector, allowLegacyJournalBody);
    }

    private static HybridEdgeVerifiedCommandDispatchResponseV2 VerifyRowCore(
        SqliteDataReader reader,
        HybridEdgeCommandDispatchResponseVerifierV2? responseVerifier,
        IHybridEdgeCommandJournalV2Protector protector,
        bool allowLegacyJournalBody)
    {
        // The buffers are declared outside the try so the finally can wipe whatever was loaded,
        // even after an early throw.
        byte[]? storedClear = null;
        byte[]? protectedResponse = null;
        byte[]? decrypted = null;
        try
        {
            storedClear = reader.IsDBNull(19) ? null : (byte[])reader.GetValue(19);
            // Rules enforced here: a stored clear body is allowed only in legacy mode. The attempt
            // id, request hash, protection key id, protected hash and blob must be present, and
            // the journal's last error and next-attempt time must be null. The attempt must be
            // 'terminal' with disposition 'acked'.
            if ((!allowLegacyJournalBody && storedClear is not null) ||
                reader.IsDBNull(23) ||
                reader.IsDBNull(24) ||
                reader.IsDBNull(25) ||
                reader.IsDBNull(26) ||
                reader.IsDBNull(27) ||
                !reader.IsDBNull(35) ||
                !reader.IsDBNull(36) ||
                reader.IsDBNull(37) ||
                reader.IsDBNull(38) ||
                !string.Equals(
                    reader.GetString(37),
                    "terminal",
                    StringComparison.Ordinal) ||
                !string.Equals(
                    reader.GetString(38),
                    "acked",
                    StringComparison.Ordinal))
                throw Invalid();
            protectedResponse = (byte[])reader.GetValue(27);
            // Rows protected under a key id other than the protector's current one fail, and the
            // blob's hash is checked before any decryption is attempted.
            if (!string.Equals(reader.GetString(25), protector.KeyId, StringComparison.Ordinal) ||
                !FixedSha(Sha(protectedResponse), reader.GetString(26)))
                throw Invalid();
            // The context binds decryption to the row's identity, lease, fencing and hash columns.
            // A malformed GUID in columns 11–13 throws FormatException from ParseExact rather than
            // the common invalid-evidence error.
            var context = new HybridEdgeCommandJournalV2ProtectionContext(
                reader.GetString(0), reader.GetInt32(1), reader.GetString(2), reader.GetString(3),
                reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetInt64(7),
                reader.GetString(8), reader.GetInt64(9), reader.GetString(10),
                Guid.ParseExact(reader.GetString(11), "D"),
                Guid.ParseExact(reader.GetString(12), "D"),
                Guid.ParseExact(reader.GetString(13), "D"),
                reader.GetString(14),
                reader.GetString(15));
            // Only the protection exception is mapped to the common error; any other exception
            // propagates unchanged.
            try { decrypted = protector.Unprotect(protectedResponse, context); }
            catch (HybridEdgeCommandJournalV2ProtectionException) { throw Invalid(); }
            // The plaintext must hash to the journal's response_sha256 and, in legacy mode, equal
            // the stored clear body byte for byte. A missing verifier fails here, after
            // decryption.
            if (!FixedSha(Sha(decrypted), reader.GetString(16)) ||
                (storedClear is not null && !CryptographicOperations.FixedTimeEquals(storedClear, decrypted)) ||
                !ExactAttemptMetadataMatches(reader) ||
                responseVerifier is null)
                throw Invalid();
            // The signature check receives the attempt id, operation id and request hash, plus the
            // response hash, signing key id and signature.
            var verification = responseVerifier.VerifyTerminalAck(
                decrypted,
                new(reader.GetString(23), reader.GetString(0), reader.GetString(24)),
                new(reader.GetString(16), reader.GetString(17), reader.GetString(18)));
            var verified = verification.Response;
            // Only Applied or PermanentlyRejected count as terminal, and the signed receipt id and
            // watermark must equal the journal's columns 20 and 21.
            if (!verification.IsValid || verified is null ||
                verified.Disposition is not (
                    HybridEdgeCommandDispatchResponseDispositionV2.Applied or
                    HybridEdgeCommandDispatchResponseDispositionV2.PermanentlyRejected) ||
                !string.Equals(verified.CloudReceiptId, reader.GetString(20), StringComparison.Ordinal) ||
                !string.Equals(verified.ServerWatermark, reader.GetString(21), StringComparison.Ordinal))
                throw Invalid();
            return verified;
        }
        finally
        {
            // Wiping runs on both success and failure paths.
            Zero(storedClear);
            Zero(protectedResponse);
            Zero(decrypted);
        }
    }


    /// <summary>
    /// Columns 28–32 of the attempt must equal journal columns 16–18, 20 and 21, and both the
    /// attempt's verified and terminalized times must equal the journal's acked_at_utc.
    /// </summary>
    private static bool ExactAttemptMetadataMatches(SqliteDataReader reader) =>
        string.Equals(reader.GetString(16), reader.GetString(28), StringComparison.Ordinal) &&
        string.Equals(reader.GetString(17), reader.GetString(29), StringComparison.Ordinal) &&
        string.Equals(reader.GetString(18), reader.GetString(30), StringComparison.Ordinal) &&
        string.Equals(reader.GetString(20), reader.GetString(31), StringComparison.Ordinal) &&
        string.Equals(reader.GetString(21), reader.GetString(32), StringComparison.Ordinal) &&
        string.Equals(reader.GetString(22), reader.GetString(33), StringComparison.Ordinal) &&
        string.Equals(reader.GetString(22), reader.GetString(34), StringComparison.Ordinal);

    /// <summary>
    /// Produces 64 lowercase hex characters for a SHA-256 digest.
    /// </summary>
    private static string Sha(ReadOnlySpan<byte> value) =>
        Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();

    /// <summary>
    /// Compares two hex digests in fixed time after decoding, so case differences do not matter.
    /// Non-hex or odd-length text returns false, as does a decoded length other than 32; a
    /// 62-character value decodes to 31 bytes and fails.
    /// </summary>
    private static bool FixedSha(string left, string right)
    {
        byte[]? leftBytes = null;
        byte[]? rightBytes = null;
        try
        {
            leftBytes = Convert.FromHexString(left);
            rightBytes = Convert.FromHexString(right);
            return leftBytes.Length == 32 && rightBytes.Length == 32 &&
                   CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        catch (FormatException) { return false; }
        finally { Zero(leftBytes); Zero(rightBytes); }
    }

    private static void Zero(byte[]? value)
    {
        if (value is not null) CryptographicOperations.ZeroMemory(value);
    }

    /// <summary>
    /// A new exception is built on every call, and all failure causes share this one message.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("The Hybrid Edge V2 protected terminal ACK evidence is invalid.");
#pragma warning restore CA1416
}

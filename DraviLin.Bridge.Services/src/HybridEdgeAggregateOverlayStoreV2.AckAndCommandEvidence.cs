/*
 * Checks terminal acknowledgements and protected command evidence from the SQLite command journal
 * before overlay entries may rely on them. Stored terminal ACK responses are read and verified,
 * then sorted into those with a canonical effect and those without. Acked note-update entries with
 * a canonical effect get the ACK and their decrypted command attached. Acked entries already
 * covered by a signed base version are dropped. Settled ACKs without canonical effect are recorded
 * in the database's shared settled-operations set. Each protected command is decrypted once,
 * checked against its journal row and overlay entry, then cached under an evidence fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeAggregateOverlayStoreV2
{
    /// <summary>
    /// Only acked entries of the two note-update command types take part, and their ACKs and
    /// commands are batch-read up front. Entries are replaced in place at the same index, so list
    /// order and the positions of other entries stay unchanged.
    /// </summary>
    private async Task AttachVerifiedDisjointTerminalAcksAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<HybridEdgeAggregateOverlayEntryV2> entries,
        CancellationToken cancellationToken)
    {
        var ackedNotes = entries
            .Where(entry => entry.TransportState == "acked"
                && (entry.CommandType is "order.note-updated"
                    or "order.item-note-updated"))
            .ToArray();
        // With no acked note updates there is nothing to attach, so both journal reads are
        // skipped.
        if (ackedNotes.Length == 0)
        {
            return;
        }

        var responses = await HybridEdgeCommandJournalV2ProtectedTerminalAckReader
            .ReadExactManyAsync(
                connection,
                transaction,
                ackedNotes
                    .Select(entry => entry.OperationId)
                    .ToArray(),
                _database.TerminalAckResponseVerifierV2,
                _journalProtector,
                cancellationToken)
            .ConfigureAwait(false);
        var commands = await ReadExactProtectedCommandsAsync(
                connection,
                transaction,
                ackedNotes,
                cancellationToken)
            .ConfigureAwait(false);
        // The loop repeats the filter instead of walking ackedNotes because it needs each entry's
        // index in the original list to write the replacement back.
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            if (entry.TransportState != "acked"
                || entry.CommandType is not ("order.note-updated"
                    or "order.item-note-updated"))
            {
                continue;
            }
            // Both batch results are indexed by operation id, so each acked note entry is looked
            // up directly in them.
            var response = responses[entry.OperationId];
            if (!HybridEdgeCommandResultStatusV1
                .HasCanonicalEffect(response))
            {
                // A rejected terminal ACK proves transport settlement but
                // not state replacement. Retain the latest active target.
                continue;
            }
            var command = commands[entry.OperationId];
            // The ACK object is built from the overlay entry, the verified command and the
            // response together, tying the settled result to the exact command that was journaled.
            var ack = HybridEdgeAggregateOverlayTerminalAckV2.Create(
                entry,
                command,
                response);
            entries[index] = entry.WithTerminalAck(ack);
        }
    }

    /// <summary>
    /// Passes only the operation ids of acked entries to the id-based overload, so entries in any
    /// other transport state are never reported.
    /// </summary>
    internal async Task<IReadOnlyCollection<string>>
        ReadAcknowledgedWithoutCanonicalEffectAsync(
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entries);
        return await ReadAcknowledgedWithoutCanonicalEffectAsync(
                entries
                    .Where(entry => entry.TransportState == "acked")
                    .Select(entry => entry.OperationId)
                    .ToArray(),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the acked ids whose verified terminal response has no canonical effect, and records
    /// them as settled on the way. Duplicate ids are removed first with ordinal comparison, so
    /// ["x","x"] is read once.
    /// </summary>
    internal async Task<IReadOnlyCollection<string>>
        ReadAcknowledgedWithoutCanonicalEffectAsync(
            IReadOnlyCollection<string> ackedOperationIds,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ackedOperationIds);
        var acked = ackedOperationIds.Distinct(StringComparer.Ordinal)
            .ToArray();
        if (acked.Length == 0)
        {
            return Array.Empty<string>();
        }

        // The ACK read and the settlement query share one deferred transaction on a fresh
        // connection.
        await using var connection = await _database
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection
            .BeginTransaction(deferred: true);
        try
        {
            var responses = await
                HybridEdgeCommandJournalV2ProtectedTerminalAckReader
                    .ReadExactManyAsync(
                        connection,
                        transaction,
                        acked,
                        _database.TerminalAckResponseVerifierV2,
                        _journalProtector,
                        cancellationToken)
                    .ConfigureAwait(false);
            // A HashSet is built so the result has no duplicates and membership checks stay
            // ordinal.
            var result = responses
                .Where(pair => !HybridEdgeCommandResultStatusV1
                    .HasCanonicalEffect(pair.Value))
                .Select(pair => pair.Key)
                .ToHashSet(StringComparer.Ordinal);
            await RecordSettledOperationsAsync(
                    connection,
                    transaction,
                    result,
                    cancellationToken)
                .ConfigureAwait(false);
            return result;
        }
        catch (InvalidDataException)
        {
            return acked;
        }
    }

    /// <summary>
    /// Scans the ids inside the caller's transaction and stops at the first one that proves an ACK
    /// without canonical effect. An unreadable ACK also counts and returns true. An id with no ACK
    /// at all does not count. An empty collection returns false.
    /// </summary>
    internal async Task<bool>
        HasAcknowledgedWithoutCanonicalEffectInTransactionAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            IReadOnlyCollection<string> operationIds,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(operationIds);
        foreach (var operationId in operationIds.Distinct(
            StringComparer.Ordinal))
        {
            HybridEdgeVerifiedCommandDispatchResponseV2? response;
            try
            {
                response = await
                    HybridEdgeCommandJournalV2ProtectedTerminalAckReader
                        .ReadExactAsync(
                            connection,
                            transaction,
                            operationId,
                            _database.TerminalAckResponseVerifierV2,
                            _journalProtector,
                            cancellationToken)
                        .ConfigureAwait(false);
            }
            catch (InvalidDataException)
            {
                return true;
            }
            if (response is not null
                && !HybridEdgeCommandResultStatusV1
                    .HasCanonicalEffect(response))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Adds non-canonical settled operations to the shared settled set held by the database object.
    /// Ids already in the set are skipped, so for ["a","b"] with "a" already recorded, only "b" is
    /// queried.
    /// </summary>
    private async Task RecordSettledOperationsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyCollection<string> nonCanonicalOperationIds,
        CancellationToken cancellationToken)
    {
        var settled = _database.SettledOperations;
        var missing = nonCanonicalOperationIds
            .Where(id => !settled.Contains(id))
            .ToArray();
        if (missing.Length == 0)
        {
            return;
        }
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // json_each expands the JSON array parameter into rows, so any number of ids goes through
        // one parameter. Only journal rows that are acked and carry both a response hash and an
        // ACK time are returned.
        command.CommandText = """
            SELECT journal.operation_id, journal.response_sha256, journal.acked_at_utc, journal.command_type
            FROM json_each($operationIds) AS settled
            CROSS JOIN hybrid_edge_command_v2_journal AS journal
              ON journal.operation_id = settled.value
            WHERE journal.transport_state = 'acked'
              AND journal.response_sha256 IS NOT NULL
              AND journal.acked_at_utc IS NOT NULL
            """;
        AddParameter(
            command,
            "$operationIds",
            JsonSerializer.Serialize(missing));
        await using var reader = await command.ExecuteReaderAsync(
                cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The ACK time is parsed as invariant UTC. A row whose time does not parse is skipped
            // and is not recorded.
            if (DateTimeOffset.TryParse(
                    reader.GetString(2),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal |
                    DateTimeStyles.AssumeUniversal,
                    out var settledAt))
            {
                settled.RecordNonCanonical(
                    reader.GetString(0),
                    reader.GetString(1),
                    settledAt,
                    reader.GetString(3));
            }
        }
    }

    /// <summary>
    /// Drops acked entries whose resulting version is already inside the signed base and whose
    /// terminal ACK verifies. With base 7, an acked entry resulting in 7 is removed, while one
    /// resulting in 8 stays.
    /// </summary>
    private async Task ExcludeVerifiedActiveAckedEntriesCoveredBySignedBaseAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<HybridEdgeAggregateOverlayEntryV2> entries,
        long signedBaseVersion,
        CancellationToken cancellationToken)
    {
        // The base must be between 1 and long.MaxValue - 1, otherwise the overlay is rejected
        // before any entry is touched.
        if (signedBaseVersion <= 0 || signedBaseVersion == long.MaxValue)
        {
            throw InvalidOverlay();
        }

        // Walking backwards lets RemoveAt shift only indices that have already been visited.
        for (var index = entries.Count - 1; index >= 0; index--)
        {
            var entry = entries[index];
            if (entry.TransportState != "acked" ||
                entry.ResultingAggregateVersion > signedBaseVersion ||
                !await HasVerifiedTerminalAckResultAsync(
                    connection,
                    transaction,
                    entry,
                    cancellationToken)
                .ConfigureAwait(false))
            {
                continue;
            }

            entries.RemoveAt(index);
        }
    }

    /// <summary>
    /// True only when a stored ACK exists, decodes, has a canonical effect, names the same
    /// operation id and is Applied or Replayed. With requireExactVersion, the ACK's resulting
    /// version must also equal the entry's. An unreadable ACK gives false instead of throwing.
    /// </summary>
    private async Task<bool> HasVerifiedTerminalAckResultAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeAggregateOverlayEntryV2 entry,
        CancellationToken cancellationToken,
        bool requireExactVersion = false)
    {
        try
        {
            var response = await HybridEdgeCommandJournalV2ProtectedTerminalAckReader
                .ReadExactAsync(
                    connection,
                    transaction,
                    entry.OperationId,
                    _database.TerminalAckResponseVerifierV2,
                    _journalProtector,
                    cancellationToken)
                .ConfigureAwait(false);
            return response is not null &&
                HybridEdgeCommandResultStatusV1.HasCanonicalEffect(response) &&
                (!requireExactVersion ||
                    response.ResultingAggregateVersion ==
                        entry.ResultingAggregateVersion) &&
                string.Equals(
                    response.OperationId,
                    entry.OperationId,
                    StringComparison.Ordinal) &&
                response.Disposition is
                    HybridEdgeCommandDispatchResponseDispositionV2.Applied or
                    HybridEdgeCommandDispatchResponseDispositionV2.Replayed;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the single journal row for the entry joined with its permission evidence and copies
    /// its 26 columns. The query takes up to two rows, so a duplicate shows up as a second row and
    /// is rejected.
    /// </summary>
    private async Task<HybridEdgeTypedPosCommandV2>
        ReadExactProtectedCommandAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeAggregateOverlayEntryV2 entry,
            CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT j.operation_id, j.receipt_id, j.local_sequence,
                   j.business_id, j.branch_id, j.node_id, j.device_id,
                   j.user_id, j.aggregate_type, j.aggregate_id,
                   j.command_type, j.expected_aggregate_version,
                   j.idempotency_key, j.command_sha256,
                   j.command_payload_sha256, j.permission_lease_id,
                   j.fencing_epoch, j.capability_token_sha256,
                   j.cloud_bridge_device_id, j.bridge_token_id,
                   j.parent_principal_lease_id,
                   p.required_user_permissions_sha256,
                   j.command_protection_key_id,
                   j.protected_command_sha256,
                   j.protected_command_blob, j.transport_state
            FROM hybrid_edge_command_v2_journal AS j
            INNER JOIN hybrid_edge_command_v2_permission_evidence AS p
              ON p.operation_id = j.operation_id WHERE j.operation_id = $operationId ORDER BY j.local_sequence LIMIT 2;
            """;
        AddParameter(command, "$operationId", entry.OperationId);
        object?[] row;
        await using (var reader = await command.ExecuteReaderAsync(
                cancellationToken)
            .ConfigureAwait(false))
        {
            // Column 4 (branch_id) must be NULL, and every other column must be non-null. A
            // missing row or a different column count also rejects the overlay.
            if (!await reader.ReadAsync(cancellationToken)
                    .ConfigureAwait(false) ||
                reader.FieldCount != 26 ||
                !reader.IsDBNull(4) ||
                Enumerable.Range(0, 26)
                    .Any(index => index != 4 && reader.IsDBNull(index)))
            {
                throw InvalidOverlay();
            }
            // The values are copied out while the reader is open, because the reader is disposed
            // before the row is checked.
            row = Enumerable
                .Range(0, reader.FieldCount)
                .Select(reader.GetValue)
                .ToArray();
            if (await reader.ReadAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                throw InvalidOverlay();
            }
        }
        return ReadExactProtectedCommandRow(row, entry);
    }

    /// <summary>
    /// Checks and decrypts one journal row for the entry, returning a cached command when the same
    /// evidence fingerprint was already verified.
    /// </summary>
    private HybridEdgeTypedPosCommandV2 ReadExactProtectedCommandRow(
        object?[] row,
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        // The fingerprint covers the raw row, the current protector key id and the entry's
        // identity, version, hash and state fields. Its first part goes into the cache key, so any
        // change to these produces a different key and a fresh verification.
        var evidence = HybridEdgeSqlEvidenceFingerprint.Create(
            row,
            "protected-command-v1",
            _journalProtector.KeyId,
            entry.OperationId,
            entry.ReceiptId,
            entry.LocalSequence.ToString(CultureInfo.InvariantCulture),
            entry.BusinessId.ToString(CultureInfo.InvariantCulture),
            entry.NodeId,
            entry.AggregateType,
            entry.AggregateId,
            entry.CommandType,
            entry.PreviousAggregateVersion.ToString(CultureInfo.InvariantCulture),
            entry.ResultingAggregateVersion.ToString(CultureInfo.InvariantCulture),
            entry.CommandSha256,
            entry.ResultSha256,
            entry.PayloadKind,
            entry.PayloadSha256,
            entry.TransportState);
        var scope =
            HybridEdgeVerifiedEvidenceReadCache<HybridEdgeTypedPosCommandV2>
                .CreateScope(
                    entry.BusinessId,
                    entry.NodeId,
                    entry.AggregateType,
                    entry.AggregateId);
        var verificationKey =
            new HybridEdgeVerifiedEvidenceReadCache<
                    HybridEdgeTypedPosCommandV2>.Key(
                scope,
                entry.OperationId,
                evidence.Item1);
        // A cache hit returns before any decryption, and it is also not timed in the phase
        // measurement below.
        if (_verifiedProtectedCommands.TryGet(
                verificationKey,
                out var cachedCommand))
        {
            return cachedCommand;
        }
        var timestamp = Stopwatch.GetTimestamp();
        // The blob is copied so the copy can be zeroed in finally.
        var protectedBytes = ((byte[])row[24]!).ToArray();
        var plaintextFromCipher = Array.Empty<byte>();
        var plaintextCanonical = Array.Empty<byte>();
        var canonicalPayloadBytes = Array.Empty<byte>();
        try
        {
            // Each journal column must match the entry, and the stored key id must equal the
            // current protector's key. The blob must be non-empty and its hash must match the
            // stored protected hash. A transport state other than acked must also count as
            // visible.
            if (!string.Equals(
                    (string)row[0]!,
                    entry.OperationId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    (string)row[1]!,
                    entry.ReceiptId,
                    StringComparison.Ordinal) ||
                Convert.ToInt64(row[2], CultureInfo.InvariantCulture) !=
                    entry.LocalSequence ||
                Convert.ToInt32(row[3], CultureInfo.InvariantCulture) !=
                    entry.BusinessId ||
                !string.Equals(
                    (string)row[5]!,
                    entry.NodeId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    (string)row[8]!,
                    entry.AggregateType,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    (string)row[9]!,
                    entry.AggregateId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    (string)row[10]!,
                    entry.CommandType,
                    StringComparison.Ordinal) ||
                Convert.ToInt64(row[11], CultureInfo.InvariantCulture) !=
                    entry.PreviousAggregateVersion ||
                !FixedSha((string)row[13]!, entry.CommandSha256) ||
                !string.Equals(
                    (string)row[22]!,
                    _journalProtector.KeyId,
                    StringComparison.Ordinal) ||
                protectedBytes.Length == 0 ||
                !FixedSha(Sha(protectedBytes), (string)row[23]!) ||
                !string.Equals(
                    (string)row[25]!,
                    entry.TransportState,
                    StringComparison.Ordinal) ||
                (entry.TransportState != "acked" &&
                    !IsVisibleTransportState(entry.TransportState)))
            {
                throw InvalidOverlay();
            }
            // The protection context is built from the row's own identity, lease, epoch, token and
            // permission columns and passed to Unprotect along with the blob.
            var protectionContext =
                new HybridEdgeCommandJournalV2ProtectionContext(
                    (string)row[0]!,
                    Convert.ToInt32(row[3], CultureInfo.InvariantCulture),
                    (string)row[5]!,
                    (string)row[6]!,
                    (string)row[7]!,
                    (string)row[8]!,
                    (string)row[9]!,
                    Convert.ToInt64(row[11], CultureInfo.InvariantCulture),
                    (string)row[15]!,
                    Convert.ToInt64(row[16], CultureInfo.InvariantCulture),
                    (string)row[17]!,
                    Guid.ParseExact((string)row[18]!, "D"),
                    Guid.ParseExact((string)row[19]!, "D"),
                    Guid.ParseExact((string)row[20]!, "D"),
                    (string)row[21]!,
                    (string)row[13]!);
            plaintextFromCipher = _journalProtector.Unprotect(
                protectedBytes,
                protectionContext);
            var command = HybridEdgeTypedPosCommandV2.Parse(
                plaintextFromCipher);
            plaintextCanonical = command.GetCanonicalJsonUtf8();
            canonicalPayloadBytes = command.GetCanonicalPayloadJsonUtf8();
            // The decrypted bytes must equal the command's canonical re-serialization byte for
            // byte, so a non-canonical encoding is rejected even if it parses. The hashes,
            // idempotency key and identity fields must also agree, the branch must be null, and
            // the expected version must equal the entry's previous version.
            if (!CryptographicOperations.FixedTimeEquals(
                    plaintextFromCipher,
                    plaintextCanonical) ||
                !FixedSha(command.ComputeCanonicalSha256(), entry.CommandSha256) ||
                !FixedSha(Sha(canonicalPayloadBytes), (string)row[14]!) ||
                !string.Equals(
                    command.IdempotencyKey,
                    (string)row[12]!,
                    StringComparison.Ordinal) ||
                command.OperationId != entry.OperationId ||
                command.BusinessId != entry.BusinessId ||
                command.BranchId is not null ||
                command.NodeId != entry.NodeId ||
                command.AggregateType != entry.AggregateType ||
                command.AggregateId != entry.AggregateId ||
                command.CommandType != entry.CommandType ||
                command.ExpectedAggregateVersion !=
                    entry.PreviousAggregateVersion)
            {
                throw InvalidOverlay();
            }
            // Only a fully verified command is cached, under the fingerprint key together with the
            // fingerprint's second part.
            _verifiedProtectedCommands.Remember(
                verificationKey,
                command,
                evidence.Item2);
            return command;
        }
        catch (Exception exception) when (
            exception is HybridEdgeCommandJournalV2ProtectionException or
                ArgumentException or InvalidOperationException or
                JsonException or FormatException or OverflowException)
        {
            throw InvalidOverlay(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedBytes);
            CryptographicOperations.ZeroMemory(plaintextFromCipher);
            CryptographicOperations.ZeroMemory(plaintextCanonical);
            CryptographicOperations.ZeroMemory(canonicalPayloadBytes);
            LocalNodeRequestPhases.Current?.Add(
                "evidence.command",
                Stopwatch.GetElapsedTime(timestamp).TotalMilliseconds);
        }
    }

    /// <summary>
    /// Accepts only a non-empty GUID written exactly as Guid.ToString("D") would write it, which is
    /// lowercase with hyphens. An uppercase or brace-wrapped form parses but fails the round-trip
    /// comparison.
    /// </summary>
    private static void ValidateCanonicalOperationId(string operationId)
    {
        if (!Guid.TryParseExact(operationId, "D", out var parsedOperationId) ||
            parsedOperationId == Guid.Empty ||
            !string.Equals(
                operationId,
                parsedOperationId.ToString("D"),
                StringComparison.Ordinal))
        {
            throw InvalidOverlay();
        }
    }

    private static readonly HashSet<string> CanonicalPayloadDigests =
        new(StringComparer.Ordinal);

    private static readonly Queue<string> CanonicalPayloadDigestOrder =
        new();

    private static readonly string[] CanonicalOrderCreateResultProperties =
        ["orderId", "status", "version"];

    private static readonly Lazy<string?>
        CanonicalizedInventoryReadOperationsSettledSql =
        new(BuildCanonicalizedInventoryReadOperationsSettledSql);
    /// <summary>
    /// Selects canonicalized history operations for aggregates that also have an active
    /// order-item-inventory overlay. It adds canonicalizations whose authority proof was issued
    /// after the read base. When the base parameter is NULL, the second branch yields no rows.
    /// </summary>
    private static readonly Lazy<string>
        CanonicalizedInventoryReadOperationsRetiredSql = new(() =>
            AddRetiredInventoryHistoryFilter("""
            SELECT DISTINCT history.operation_id
            FROM hybrid_edge_aggregate_overlays AS active_item
            INNER JOIN hybrid_edge_aggregate_overlays AS history
              ON history.business_id = active_item.business_id
             AND history.node_id = active_item.node_id
             AND history.aggregate_type = active_item.aggregate_type
             AND history.aggregate_id = active_item.aggregate_id
             AND history.state = 'canonicalized'
            WHERE active_item.business_id = $businessId
              AND active_item.node_id = $nodeId
              AND active_item.aggregate_type = 'order-item-inventory'
              AND active_item.state = 'active'
            UNION
            SELECT canonical.operation_id
            FROM hybrid_edge_aggregate_overlay_canonicalizations AS canonical
            INNER JOIN hybrid_edge_aggregate_overlay_authority_proofs AS proof
              ON proof.generation_id = canonical.authority_generation_id
            WHERE canonical.business_id = $businessId
              AND canonical.node_id = $nodeId
              AND $canonicalInventoryReadBaseUtc IS NOT NULL
              AND proof.authority_issued_at_utc > $canonicalInventoryReadBaseUtc
            """));
    /// <summary>
    /// Is null whenever the settled query builder produced null, and otherwise applies the same
    /// retired-history filter to the settled query.
    /// </summary>
    private static readonly Lazy<string?> CanonicalizedInventoryReadOperationsSettledRetiredSql =
        new(() =>
            CanonicalizedInventoryReadOperationsSettledSql.Value is { } settledSql
                ? AddRetiredInventoryHistoryFilter(settledSql)
                : null);

    private sealed partial record PendingOrderCreatedCanonicalHeadAttachment(
        HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 Candidate,
        PosAggregateOverlayCanonicalInclusionOperationV1 Operation,
        PosAggregateOverlayCanonicalOrderHeadV1 Head);
}

/*
 * Keeps a SQLite record of which node holds branch-writer authority and of the supervisor fence
 * that stops domain intake, running every query on the caller's connection and transaction. The
 * caller's transaction therefore decides what commits together. CapturePendingSnapshotAsync counts
 * unsent and uncertain work in the command journal and sync outbox, finds their highest local
 * sequences and digests those figures with the authority state. UpsertSupervisorFenceAsync writes
 * the resulting PendingSnapshot into the single fence row, and InsertSupervisorFenceReceiptAsync
 * appends a receipt row. The remaining static helpers are pure checks: scope matching,
 * compare-and-swap on the state digest, input normalization, constant-time digest comparison and
 * UTC timestamp handling.
 */
namespace DraviLin.Bridge.Services;

using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using DraviLin.Edge.Contracts.Transport;

using Microsoft.Data.Sqlite;

/// <summary>
/// Durable, process-independent writer/branch authority and its supervisor
/// domain-intake fence.
/// </summary>
internal sealed partial class HybridEdgeBranchAuthorityStore
{
    /// <summary>
    /// Reads node_id from the single row keyed 1. A missing row makes ExecuteScalarAsync return
    /// null, and a NULL column returns DBNull; `as string` turns both into null. Either case
    /// therefore throws InvalidDataException rather than returning an empty or default id.
    /// </summary>
    private static async Task<string> ReadCurrentNodeIdAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT node_id\n" +
                "FROM hybrid_edge_branch_authority_current_v1\n" +
                "WHERE singleton_id = 1;";
            object? value = await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false);
            return value as string
                ?? throw new InvalidDataException(
                    "The current branch-authority node binding is unavailable.");
        }
    }

    /// <summary>
    /// Runs five separate queries inside the caller's transaction, so the counts and maxima
    /// describe one consistent view. A table that does not exist contributes 0 rather than an
    /// error.
    /// </summary>
    private static async Task<PendingSnapshot> CapturePendingSnapshotAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeBranchAuthorityStateV1 state,
        CancellationToken cancellationToken)
    {
        // Work that is quarantined counts as pending alongside pending and dispatching commands.
        // The ack_uncertain state is counted apart on the next query.
        int v2Pending = await CountIfTableExistsAsync(connection, transaction,
                "hybrid_edge_command_v2_journal",
                "business_id = $businessId AND transport_state IN " +
                "('pending','dispatching','quarantined')",
                state.BusinessId, cancellationToken)
            .ConfigureAwait(false);
        int v2Uncertain = await CountIfTableExistsAsync(connection, transaction,
                "hybrid_edge_command_v2_journal",
                "business_id = $businessId AND transport_state = 'ack_uncertain'",
                state.BusinessId, cancellationToken)
            .ConfigureAwait(false);
        // Outbox rows in failed and conflict states are counted too. Only rows with other statuses
        // are treated as settled.
        int outbox = await CountIfTableExistsAsync(connection, transaction,
                "sync_outbox",
                "business_id = $businessId AND status IN " +
                "('pending','in_progress','failed','conflict')",
                state.BusinessId, cancellationToken)
            .ConfigureAwait(false);
        long v2HighWater = await MaxIfTableExistsAsync(connection, transaction,
                "hybrid_edge_command_v2_journal", "local_sequence",
                state.BusinessId, cancellationToken)
            .ConfigureAwait(false);
        long outboxHighWater = await MaxIfTableExistsAsync(connection,
                transaction, "sync_outbox", "local_sequence", state.BusinessId,
                cancellationToken)
            .ConfigureAwait(false);
        // Only the larger high-water mark goes into the snapshot. For example, a journal maximum
        // of 40 and an outbox maximum of 57 give 57. The digest, however, still covers both values
        // separately.
        long high = Math.Max(v2HighWater, outboxHighWater);
        return new PendingSnapshot(
            ComputePendingSnapshotSha256(state, v2Pending, v2Uncertain,
                outbox, v2HighWater, outboxHighWater), v2Pending,
            v2Uncertain, outbox, high);
    }

    /// <summary>
    /// Builds a small JSON object with fixed property names in a fixed order and hashes its bytes.
    /// Any change to names, order, values or added fields produces a different digest for the same
    /// state.
    /// </summary>
    private static string ComputePendingSnapshotSha256(
        HybridEdgeBranchAuthorityStateV1 state,
        int v2Pending,
        int v2Uncertain,
        int outbox,
        long v2HighWater,
        long outboxHighWater)
    {
        using MemoryStream stream = new();
        // The using block disposes the writer, which flushes its buffered output into the stream.
        // Without that, stream.ToArray() could miss the last bytes or be empty.
        using (Utf8JsonWriter writer = new(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("authorityEpoch", state.AuthorityEpoch);
            writer.WriteString("authorityStateDigestSha256",
                state.StateDigestSha256);
            // The three legacy fields are written as the constant 0 in every call. They keep the
            // object's shape; they do not read any table.
            writer.WriteNumber("legacyAckUncertainCount", 0);
            writer.WriteNumber("legacyHighWater", 0);
            writer.WriteNumber("legacyPendingCount", 0);
            writer.WriteNumber("outboxCount", outbox);
            writer.WriteNumber("outboxHighWater", outboxHighWater);
            writer.WriteNumber("v2AckUncertainCount", v2Uncertain);
            writer.WriteNumber("v2HighWater", v2HighWater);
            writer.WriteNumber("v2PendingCount", v2Pending);
            writer.WriteEndObject();
        }
        // ToArray copies the JSON into a new array. That copy is cleared in the finally block
        // whether hashing succeeds or throws.
        byte[] canonical = stream.ToArray();
        try
        {
            return HybridEdgeCommandTransportGuardV1.ComputeSha256(canonical);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Identifiers cannot be bound as SQL parameters, so the table name and predicate are pasted
    /// into the command text. Only $businessId is bound, and every call in this file passes
    /// constant table names and predicates.
    /// </summary>
    private static async Task<int> CountIfTableExistsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        string predicate,
        int businessId,
        CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(connection, transaction, tableName,
                cancellationToken).ConfigureAwait(false))
        {
            return 0;
        }
        SqliteCommand command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText = $"SELECT COUNT(*) FROM {tableName} " +
                                  $"WHERE {predicate};";
            command.Parameters.AddWithValue("$businessId", businessId);
            object? value = await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false);
            // COUNT(*) comes back as a 64-bit integer. Convert.ToInt32 throws OverflowException if
            // the count ever exceeds int.MaxValue.
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Returns the largest value of the given column for one business, or 0 when the table is
    /// missing or has no matching rows.
    /// </summary>
    private static async Task<long> MaxIfTableExistsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        string columnName,
        int businessId,
        CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(connection, transaction, tableName,
                cancellationToken).ConfigureAwait(false))
        {
            return 0L;
        }
        SqliteCommand command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            // MAX over zero rows yields NULL, which Convert.ToInt64 cannot convert. COALESCE turns
            // that NULL into 0 before it leaves SQLite.
            command.CommandText = $"SELECT COALESCE(MAX({columnName}), 0) " +
                                  $"FROM {tableName} " +
                                  "WHERE business_id = $businessId;";
            command.Parameters.AddWithValue("$businessId", businessId);
            object? value = await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false);
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Looks the name up in sqlite_master, restricted to type 'table', so a view with that name
    /// does not count. Any returned row means the table exists.
    /// </summary>
    private static async Task<bool> TableExistsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT 1 FROM sqlite_master WHERE type = 'table' AND " +
                "name = $name;";
            command.Parameters.AddWithValue("$name", tableName);
            return await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false) is not null;
        }
    }

    /// <summary>
    /// Keeps a single fence row keyed by singleton_id 1. The first call inserts it, and later calls
    /// overwrite every column with the new values.
    /// </summary>
    private static async Task UpsertSupervisorFenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeBranchAuthorityStateV1 state,
        string nodeId,
        long fenceRevision,
        DateTimeOffset fencedAtUtc,
        DateTimeOffset updatedAtUtc,
        PendingSnapshot pending,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            // domain_intake_fenced is set to 1 on both the insert and the update path, so this
            // method can raise the fence but never lowers it. fence_revision is stored as given,
            // with no comparison to the stored value.
            command.CommandText =
                "INSERT INTO hybrid_edge_branch_authority_supervisor_v1 (\n" +
                "    singleton_id, business_id, branch_id, node_id,\n" +
                "    bridge_device_id, authority_epoch,\n" +
                "    authority_state_digest_sha256, domain_intake_fenced,\n" +
                "    fence_revision, fenced_at_utc, pending_snapshot_sha256,\n" +
                "    pending_journal_count, ack_uncertain_count, outbox_count,\n" +
                "    journal_high_water, updated_at_utc)\n" +
                "VALUES (\n" +
                "    1, $businessId, $branchId, $nodeId, $bridgeDeviceId,\n" +
                "    $authorityEpoch, $stateDigest, 1, $fenceRevision,\n" +
                "    $fencedAtUtc, $pendingSnapshot, $pendingCount,\n" +
                "    $uncertainCount, $outboxCount, $journalHighWater,\n" +
                "    $updatedAtUtc)\n" +
                "ON CONFLICT(singleton_id) DO UPDATE SET\n" +
                "    business_id = excluded.business_id,\n" +
                "    branch_id = excluded.branch_id,\n" +
                "    node_id = excluded.node_id,\n" +
                "    bridge_device_id = excluded.bridge_device_id,\n" +
                "    authority_epoch = excluded.authority_epoch,\n" +
                "    authority_state_digest_sha256 = " +
                    "excluded.authority_state_digest_sha256,\n" +
                "    domain_intake_fenced = 1,\n" +
                "    fence_revision = excluded.fence_revision,\n" +
                "    fenced_at_utc = excluded.fenced_at_utc,\n" +
                "    pending_snapshot_sha256 = " +
                    "excluded.pending_snapshot_sha256,\n" +
                "    pending_journal_count = excluded.pending_journal_count,\n" +
                "    ack_uncertain_count = excluded.ack_uncertain_count,\n" +
                "    outbox_count = excluded.outbox_count,\n" +
                "    journal_high_water = excluded.journal_high_water,\n" +
                "    updated_at_utc = excluded.updated_at_utc;";
            command.Parameters.AddWithValue("$businessId", state.BusinessId);
            // A state without a branch is stored as SQL NULL rather than a number.
            command.Parameters.AddWithValue("$branchId", state.BranchId.HasValue
                ? state.BranchId.Value
                : DBNull.Value);
            command.Parameters.AddWithValue("$nodeId", nodeId);
            // The null-forgiving Value access throws InvalidOperationException when the state has
            // no bridge device id. The "D" format writes the hyphenated 36-character form used for
            // device ids elsewhere in this file.
            command.Parameters.AddWithValue("$bridgeDeviceId",
                state.BridgeDeviceId!.Value.ToString("D"));
            command.Parameters.AddWithValue("$authorityEpoch",
                state.AuthorityEpoch);
            command.Parameters.AddWithValue("$stateDigest",
                state.StateDigestSha256);
            command.Parameters.AddWithValue("$fenceRevision", fenceRevision);
            // Both timestamps pass through FormatUtc, so stored times are round-trip strings in
            // UTC whatever offset the caller used.
            command.Parameters.AddWithValue("$fencedAtUtc",
                FormatUtc(fencedAtUtc));
            command.Parameters.AddWithValue("$updatedAtUtc",
                FormatUtc(updatedAtUtc));
            command.Parameters.AddWithValue("$pendingSnapshot",
                pending.PendingSnapshotSha256);
            command.Parameters.AddWithValue("$pendingCount",
                pending.PendingJournalCount);
            command.Parameters.AddWithValue("$uncertainCount",
                pending.AckUncertainCount);
            command.Parameters.AddWithValue("$outboxCount",
                pending.OutboxCount);
            command.Parameters.AddWithValue("$journalHighWater",
                pending.JournalHighWater);
            // SQLite reports one changed row for both the insert and the conflict-update path. Any
            // other count aborts with InvalidDataException, leaving the caller's transaction to
            // decide whether to roll back.
            int changedRows = await command.ExecuteNonQueryAsync(
                cancellationToken).ConfigureAwait(false);
            if (changedRows != 1)
            {
                throw new InvalidDataException(
                    "The domain-intake supervisor fence was not stored " +
                    "exactly once.");
            }
        }
    }

    /// <summary>
    /// Appends one receipt row per call with a plain INSERT and no conflict clause. Unlike the
    /// fence row, earlier receipts are never overwritten.
    /// </summary>
    private static async Task InsertSupervisorFenceReceiptAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeBranchAuthorityFenceReceiptV1 receipt,
        byte[] canonical,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText =
                "INSERT INTO hybrid_edge_branch_authority_fence_receipts_v1 (\n" +
                "    receipt_id, business_id, branch_id, node_id,\n" +
                "    bridge_device_id, bridge_token_id, authority_epoch,\n" +
                "    authority_state_digest_sha256, fence_revision,\n" +
                "    pending_snapshot_sha256, canonical_receipt,\n" +
                "    canonical_receipt_sha256, created_at_utc)\n" +
                "VALUES (\n" +
                "    $receiptId, $businessId, $branchId, $nodeId,\n" +
                "    $bridgeDeviceId, $bridgeTokenId, $authorityEpoch,\n" +
                "    $stateDigest, $fenceRevision, $pendingSnapshot,\n" +
                "    $canonical, $canonicalSha, $createdAtUtc);";
            command.Parameters.AddWithValue("$receiptId",
                receipt.ReceiptId.ToString("D"));
            command.Parameters.AddWithValue("$businessId", receipt.BusinessId);
            command.Parameters.AddWithValue("$branchId", receipt.BranchId
                .HasValue ? receipt.BranchId.Value : DBNull.Value);
            command.Parameters.AddWithValue("$nodeId", receipt.NodeId);
            command.Parameters.AddWithValue("$bridgeDeviceId",
                receipt.BridgeDeviceId.ToString("D"));
            command.Parameters.AddWithValue("$bridgeTokenId",
                receipt.BridgeTokenId.ToString("D"));
            command.Parameters.AddWithValue("$authorityEpoch",
                receipt.AuthorityEpoch);
            command.Parameters.AddWithValue("$stateDigest",
                receipt.AuthorityStateDigestSha256);
            command.Parameters.AddWithValue("$fenceRevision",
                receipt.DomainIntakeFenceRevision);
            command.Parameters.AddWithValue("$pendingSnapshot",
                receipt.PendingSnapshotSha256);
            // The canonical bytes are bound explicitly as a BLOB so they are stored as raw bytes.
            // The digest column, by contrast, is recomputed from the receipt object, and this
            // method stores both as given.
            command.Parameters.Add("$canonical", SqliteType.Blob).Value =
                canonical;
            command.Parameters.AddWithValue("$canonicalSha",
                receipt.ComputeCanonicalSha256());
            // The receipt's issue time is used as the row's creation time, not the current clock.
            command.Parameters.AddWithValue("$createdAtUtc",
                FormatUtc(receipt.IssuedAtUtc));
            int changedRows = await command.ExecuteNonQueryAsync(
                cancellationToken).ConfigureAwait(false);
            if (changedRows != 1)
            {
                throw new InvalidDataException(
                    "The signed domain-intake fence receipt was not appended " +
                    "exactly once.");
            }
        }
    }

    /// <summary>
    /// Every condition must hold, evaluated left to right with short-circuiting. Both contract
    /// versions must be 2, and the payload must be current for the scope at trustedNowUtc. The
    /// payload digests must match in constant time, and the scope's business, bridge device and
    /// node must equal the leader's. The leader must also have a positive fencing epoch and be
    /// current. Node ids compare ordinally, so "Node-A" and "node-a" do not match.
    /// </summary>
    private static bool MatchesShiftScope(
        HybridEdgeVerifiedFullOfflineShiftAuthorityV1 authority,
        FullOfflineShiftAuthorityEnvelopeV1 envelope,
        HybridEdgeWriterIdentityV1 leader,
        DateTimeOffset trustedNowUtc) =>
        authority.PayloadContractVersion == 2 &&
        envelope.Payload.ContractVersion == 2 &&
        envelope.Payload.IsCurrentFor(authority.Scope, trustedNowUtc) &&
        FixedTimeEqualsSha256(authority.PayloadSha256,
            envelope.PayloadSha256) &&
        authority.Scope.BusinessId == leader.BusinessId &&
        authority.Scope.CloudBridgeDeviceId == leader.BridgeDeviceId &&
        string.Equals(authority.Scope.NodeId, leader.NodeId,
            StringComparison.Ordinal) &&
        authority.Scope.ParentPrincipalLeaseId ==
            envelope.Payload.ParentPrincipalLeaseId &&
        envelope.Payload.CloudBridgeDeviceId == leader.BridgeDeviceId &&
        leader.FencingEpoch > 0L &&
        leader.IsCurrent(trustedNowUtc);

    /// <summary>
    /// Compared with shift scope, there is no contract-version check, but the authority id must
    /// equal the payload's. The reserved register epoch must also equal the leader's fencing epoch
    /// exactly, instead of merely being positive. For example, reserved epoch 7 against leader
    /// epoch 8 returns false.
    /// </summary>
    private static bool MatchesRegisterOpenScope(
        HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1 authority,
        FullOfflineRegisterOpenAuthorityEnvelopeV1 envelope,
        HybridEdgeWriterIdentityV1 leader,
        DateTimeOffset trustedNowUtc) =>
        envelope.Payload.IsCurrentFor(authority.Scope, trustedNowUtc) &&
        FixedTimeEqualsSha256(authority.PayloadSha256, envelope.PayloadSha256) &&
        authority.AuthorityId == envelope.Payload.AuthorityId &&
        authority.Scope.BusinessId == leader.BusinessId &&
        authority.Scope.CloudBridgeDeviceId == leader.BridgeDeviceId &&
        string.Equals(authority.Scope.NodeId, leader.NodeId,
            StringComparison.Ordinal) &&
        authority.Scope.ReservedRegisterEpoch == leader.FencingEpoch &&
        envelope.Payload.CloudBridgeDeviceId == leader.BridgeDeviceId &&
        leader.IsCurrent(trustedNowUtc);

    private static string ComputeSourceBindingSha256(
        string authorityKind,
        HybridEdgeWriterIdentityV1 leader,
        string payloadSha256) =>
        HybridEdgeBranchAuthorityStateV1.ComputeBranchWriterBindingSha256(
            authorityKind, leader, payloadSha256);

    /// <summary>
    /// A null expected digest means the caller expects no state yet, so it matches only when
    /// current is null. Otherwise the stored digest must equal the expected one. An expected value
    /// that is not 64 characters never matches.
    /// </summary>
    private static bool CasMatches(
        HybridEdgeBranchAuthorityStateV1? current,
        string? expectedDigest)
    {
        if (expectedDigest is null)
        {
            return current is null;
        }
        return current is not null &&
               FixedTimeEqualsSha256(current.StateDigestSha256, expectedDigest);
    }

    /// <summary>
    /// Returns the trimmed value, so " n1 " becomes "n1". It rejects blank input, more than 128
    /// characters after trimming, and any control character.
    /// </summary>
    private static string NormalizeNodeId(string value)
    {
        string normalized = value.Trim();
        if (string.IsNullOrWhiteSpace(normalized) || normalized.Length > 128 ||
            normalized.Any(char.IsControl))
        {
            throw new ArgumentException(
                "The branch authority node identity is invalid.",
                nameof(value));
        }
        return normalized;
    }

    /// <summary>
    /// Accepts a same-epoch replacement only when both states are bridge-operational with the
    /// bridge as writer. Business, branch, device, authority id and epoch must be unchanged, and
    /// both authority digests must be present and equal. Issue time, expiry and change time must
    /// not move backwards, and the pending and uncertain counts must be unchanged. For example, a
    /// later state whose expiry is earlier fails. Two null branch ids compare equal.
    /// </summary>
    private static bool IsSafeSameEpochBridgeRenewal(
        HybridEdgeBranchAuthorityStateV1 current,
        HybridEdgeBranchAuthorityStateV1 next)
    {
        return current.Mode == "BridgeOperational" &&
               next.Mode == "BridgeOperational" &&
               current.Writer == "Bridge" &&
               next.Writer == "Bridge" &&
               current.BusinessId == next.BusinessId &&
               current.BranchId == next.BranchId &&
               current.BridgeDeviceId == next.BridgeDeviceId &&
               current.AuthorityId == next.AuthorityId &&
               current.AuthorityEpoch == next.AuthorityEpoch &&
               current.AuthorityDigestSha256 is { } currentDigest &&
               next.AuthorityDigestSha256 is { } nextDigest &&
               FixedTimeEqualsSha256(currentDigest, nextDigest) &&
               next.AuthorityIssuedAtUtc >= current.AuthorityIssuedAtUtc &&
               next.AuthorityExpiresAtUtc >= current.AuthorityExpiresAtUtc &&
               next.PendingJournalCount == current.PendingJournalCount &&
               next.AckUncertainCount == current.AckUncertainCount &&
               next.ChangedAtUtc >= current.ChangedAtUtc;
    }

    /// <summary>
    /// After trimming, allows only ASCII letters, digits, '-' and '_', up to 64 characters.
    /// "shift_open" passes, while "shift open" throws because of the space.
    /// </summary>
    private static string NormalizeSourceKind(string value)
    {
        string normalized = value.Trim();
        if (string.IsNullOrWhiteSpace(normalized) ||
            normalized.Length > 64 ||
            normalized.Any(character => char.IsControl(character) ||
                !(char.IsAsciiLetterOrDigit(character) ||
                  character is '-' or '_')))
        {
            throw new ArgumentException(
                "The branch authority source kind is invalid.",
                nameof(value));
        }
        return normalized;
    }

    /// <summary>
    /// Null passes through unchanged. Any other value is checked by ValidateSha256 and returned as
    /// given, without trimming or case change.
    /// </summary>
    private static string? NormalizeOptionalSha256(
        string? value,
        string parameterName)
    {
        if (value is null)
        {
            return null;
        }
        HybridEdgeCommandTransportGuardV1.ValidateSha256(value, parameterName);
        return value;
    }

    /// <summary>
    /// Inputs that are not exactly 64 characters fail at once. Equal-length inputs are compared
    /// byte by byte, taking the same time wherever the first difference lies. The comparison is
    /// case-sensitive, so upper- and lower-case hex forms of one digest do not match.
    /// </summary>
    private static bool FixedTimeEqualsSha256(string left, string right)
    {
        if (left.Length != 64 || right.Length != 64)
        {
            return false;
        }
        byte[] leftBytes = Encoding.ASCII.GetBytes(left);
        byte[] rightBytes = Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// A value already at offset zero is formatted as is. Any other offset is converted first; for
    /// example, a +02:00 time is moved back two hours and written with a +00:00 suffix.
    /// </summary>
    private static string FormatUtc(DateTimeOffset value) =>
        value.Offset == TimeSpan.Zero
            ? value.ToString("O", CultureInfo.InvariantCulture)
            : value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text without an offset is read as UTC, and text with one is converted to UTC. Malformed text
    /// throws FormatException.
    /// </summary>
    private static DateTimeOffset ParseWriterTimestamp(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    /// <summary>
    /// A keyless writer depends only on the in-memory state of _simpleTrust, not on the database. A keyed
    /// writer needs exactly one active activation row for its business, node and bridge device.
    /// That row's token id, key generation and signing key id must all match the writer.
    /// </summary>
    private async Task<bool> HasCurrentWriterActivationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeWriterAuthorityPayloadV1 writer,
        CancellationToken cancellationToken)
    {
        if (writer.IsKeyless)
        {
            // A null _simpleTrust also yields false.
            return _simpleTrust?.IsActive == true;
        }
        SqliteCommand command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            // The join requires the activation to match the active-generation row on every key
            // column, including the receipt digest. An activation row that is not the active
            // generation's is therefore never returned.
            command.CommandText =
                "SELECT activation.bridge_token_id, activation.key_generation,\n" +
                "       activation.clock_epoch_id, activation.signing_key_id,\n" +
                "       activation.signing_public_key_spki, activation.genesis_admission_record_sha256,\n" +
                "       activation.server_time_floor_utc, activation.not_before_utc,\n" +
                "       activation.expires_at_utc, activation.server_signing_key_id,\n" +
                "       activation.activation_receipt_sha256, activation.activation_receipt_blob\n" +
                "FROM hybrid_edge_operation_admission_v3_active_generation AS active\n" +
                "INNER JOIN hybrid_edge_operation_admission_v3_activations AS activation\n" +
                "  ON activation.business_id = active.business_id\n" +
                " AND activation.node_id = active.node_id\n" +
                " AND activation.cloud_bridge_device_id = active.cloud_bridge_device_id\n" +
                " AND activation.key_generation = active.key_generation\n" +
                " AND activation.clock_epoch_id = active.clock_epoch_id\n" +
                " AND activation.signing_key_id = active.signing_key_id\n" +
                " AND activation.activation_receipt_sha256 = active.activation_receipt_sha256\n" +
                "WHERE active.business_id = $businessId AND active.node_id = $nodeId\n" +
                "  AND active.cloud_bridge_device_id = $bridgeDeviceId;";
            command.Parameters.AddWithValue("$businessId", writer.BusinessId);
            command.Parameters.AddWithValue("$nodeId", writer.NodeId);
            command.Parameters.AddWithValue("$bridgeDeviceId",
                writer.BridgeDeviceId.ToString("D"));
            SqliteDataReader reader = await command.ExecuteReaderAsync(
                cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    return false;
                }
                // Column ordinals follow the SELECT list exactly, so reordering that list breaks
                // this mapping. A NULL in either blob column would fail the byte[] cast, and a
                // token id not in "D" format throws FormatException.
                HybridEdgeOperationAdmissionActivationStateV3 activation =
                    new(writer.BusinessId, writer.NodeId, writer.BridgeDeviceId,
                        Guid.ParseExact(reader.GetString(0), "D"), reader.GetInt64(1),
                        reader.GetString(2), reader.GetString(3),
                        ImmutableArray.CreateRange((byte[])reader[4]),
                        reader.GetString(5), ParseWriterTimestamp(reader.GetString(6)),
                        ParseWriterTimestamp(reader.GetString(7)),
                        ParseWriterTimestamp(reader.GetString(8)),
                        reader.GetString(9), reader.GetString(10),
                        ImmutableArray.CreateRange((byte[])reader[11]));
                // The second ReadAsync is evaluated first, so any extra row returns false before
                // the field comparisons run. The signing key id compares ordinally.
                if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ||
                    activation.BridgeTokenId != writer.BridgeTokenId ||
                    activation.KeyGeneration != writer.KeyGeneration ||
                    !string.Equals(activation.SigningKeyId, writer.SigningKeyId,
                        StringComparison.Ordinal))
                {
                    return false;
                }
                // Reaching this point means the stored activation matched the writer's fields. Its
                // stored state is then validated against _writerActivationTrust, and that validation can throw
                // instead of returning false.
                HybridEdgeOperationAdmissionActivationRecoveryReaderV3
                    .ValidateStoredState(activation, _writerActivationTrust);
                return true;
            }
        }
    }
}

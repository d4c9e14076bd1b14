/*
 * Resolves a command's operational identity from a SQLite command journal, and checks whether a
 * gap between two order revisions was filled only by allowed local commands.
 * ReadOperationalIdentityStatusAsync validates the lookup and scope and opens one connection. It
 * looks for matching live journal rows first, and reads compact receipts only when there are none.
 * Both readers build OperationalIdentityCandidate records from fixed column ordinals and share
 * ReadTerminalAckEvidence and AddOperationalIdentityParameter. The HasOnly…AdvancesAsync methods
 * share one revision-walking query; they run it either on a caller's connection and transaction or
 * on a connection the public overload opens itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
    : IHybridEdgeCommandDispatchStoreV2,
        IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Returns null when neither source has a row in this scope matching the operation id or
    /// idempotency key. Returns Found with the summary only when exactly one candidate matches and
    /// it passes IsExact. Any other match gives IdentityConflict with no summary, but still carries
    /// the permissions of every candidate.
    /// </summary>
    internal async Task<HybridEdgeCommandJournalV2OperationalIdentityStoredSnapshot?>
        ReadOperationalIdentityStatusAsync(
            HybridEdgeCommandJournalV2OperationalIdentityLookup lookup,
            int businessId,
            string nodeId,
            string deviceId,
            string userId,
            int roleVersion,
            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(lookup);
        // All validation runs before the connection is opened, so malformed input throws without
        // touching the database.
        ValidateOperationalIdentityLookup(lookup);
        if (businessId <= 0) throw new ArgumentOutOfRangeException(nameof(businessId));
        ValidateBoundedIdentity(nodeId, 128, nameof(nodeId));
        ValidateBoundedIdentity(deviceId, 128, nameof(deviceId));
        ValidateBoundedIdentity(userId, 128, nameof(userId));
        if (roleVersion <= 0) throw new ArgumentOutOfRangeException(nameof(roleVersion));

        // The finally block disposes the connection on both return paths and when a reader throws,
        // for example InvalidDataException from ack evidence checks.
        var connection = await _database.OpenConnectionAsync(
            cancellationToken).ConfigureAwait(false);
        try
        {
            var liveCandidates = await ReadLiveOperationalIdentityCandidatesAsync(
                connection,
                lookup,
                businessId,
                nodeId,
                deviceId,
                userId,
                roleVersion,
                cancellationToken).ConfigureAwait(false);
            // Live journal candidates take precedence over compact receipts.
            if (liveCandidates.Count > 0)
            {
                // Permissions are unioned across candidates, deduplicated and sorted ordinally, so
                // even a conflict reports a deterministic set; candidates with ["b","a"] and
                // ["a","c"] yield ["a","b","c"].
                var liveRequiredPermissions = liveCandidates
                    .SelectMany(static candidate => candidate.RequiredPermissions)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(static permission => permission, StringComparer.Ordinal)
                    .ToImmutableArray();
                // Two rows can match when the operation id hits one row and the idempotency key
                // hits another; that case, or a single row failing IsExact, is reported as a
                // conflict.
                return liveCandidates.Count == 1 && liveCandidates[0].IsExact(lookup)
                    ? new HybridEdgeCommandJournalV2OperationalIdentityStoredSnapshot(
                        HybridEdgeCommandJournalV2OperationalIdentityResultKind.Found,
                        liveCandidates[0].Summary,
                        liveRequiredPermissions)
                    : new HybridEdgeCommandJournalV2OperationalIdentityStoredSnapshot(
                        HybridEdgeCommandJournalV2OperationalIdentityResultKind.IdentityConflict,
                        null,
                        liveRequiredPermissions);
            }

            var compactCandidates = await ReadCompactOperationalIdentityCandidatesAsync(
                connection,
                lookup,
                businessId,
                nodeId,
                deviceId,
                userId,
                roleVersion,
                cancellationToken).ConfigureAwait(false);
            // Null means the identity is unknown in both sources, which callers can tell apart
            // from a conflict.
            if (compactCandidates.Count == 0) return null;
            var requiredPermissions = compactCandidates
                .SelectMany(static candidate => candidate.RequiredPermissions)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(static permission => permission, StringComparer.Ordinal)
                .ToImmutableArray();
            // Same decision as for live rows, applied only when the live journal had no matching
            // row.
            return compactCandidates.Count == 1 && compactCandidates[0].IsExact(lookup)
                ? new HybridEdgeCommandJournalV2OperationalIdentityStoredSnapshot(
                    HybridEdgeCommandJournalV2OperationalIdentityResultKind.Found,
                    compactCandidates[0].Summary,
                    requiredPermissions)
                : new HybridEdgeCommandJournalV2OperationalIdentityStoredSnapshot(
                    HybridEdgeCommandJournalV2OperationalIdentityResultKind.IdentityConflict,
                    null,
                    requiredPermissions);
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Reads journal rows in the caller's scope that match either key. A row qualifies only if its
    /// source kind is local-current or it has a permission-evidence row. The identity join is a
    /// LEFT JOIN, so the Bound* fields are null when no identity row exists.
    /// </summary>
    private static async Task<List<OperationalIdentityCandidate>>
        ReadLiveOperationalIdentityCandidatesAsync(
            SqliteConnection connection,
            HybridEdgeCommandJournalV2OperationalIdentityLookup lookup,
            int businessId,
            string nodeId,
            string deviceId,
            string userId,
            int roleVersion,
            CancellationToken cancellationToken)
    {
        // Column order is the contract for every ordinal read below and in the helpers given this
        // reader; adding or moving a column shifts them all.
        const string sql = """
SELECT
    journal.operation_id,
    journal.idempotency_key,
    identity.operational_envelope_sha256,
    identity.business_id,
    identity.node_id,
    identity.receipt_id,
    identity.local_sequence,
    journal.receipt_id,
    journal.local_sequence,
    journal.transport_state,
    journal.updated_at_utc,
    journal.command_type,
    journal.command_contract_version,
    journal.engine_version,
    journal.source_kind,
    evidence.required_user_permissions_json,
    evidence.required_user_permissions_sha256,
    journal.deterministic_result_hash,
    journal.cloud_receipt_id,
    journal.server_watermark,
    journal.source_ack_response_blob,
    journal.response_sha256,
    journal.source_command_blob,
    journal.command_sha256,
    journal.command_payload_sha256,
    journal.aggregate_id,
    journal.expected_aggregate_version,
    journal.created_at_utc,
    journal.branch_id,
    journal.aggregate_type
FROM hybrid_edge_command_v2_journal AS journal
LEFT JOIN hybrid_edge_command_v2_operational_identities
    AS identity
  ON identity.operation_id = journal.operation_id
LEFT JOIN hybrid_edge_command_v2_permission_evidence AS evidence
  ON evidence.operation_id = journal.operation_id
WHERE journal.business_id = $businessId
  AND journal.node_id = $nodeId
  AND journal.device_id = $deviceId
  AND journal.user_id = $userId
  AND journal.role_version = $roleVersion
  AND (journal.operation_id = $operationId
       OR journal.idempotency_key = $idempotencyKey)
  AND (journal.source_kind = $localCurrentSourceKind
       OR evidence.operation_id IS NOT NULL)
ORDER BY journal.local_sequence;
""";
        var command = connection.CreateCommand();
        // The command and reader are disposed at scope exit through ConfigureAwait wrappers, so
        // disposal also avoids capturing the synchronization context.
        await using var _ = command.ConfigureAwait(false);
        command.CommandText = sql;
        AddOperationalIdentityParameter(command, "$businessId", businessId);
        AddOperationalIdentityParameter(command, "$nodeId", nodeId);
        AddOperationalIdentityParameter(command, "$deviceId", deviceId);
        AddOperationalIdentityParameter(command, "$userId", userId);
        AddOperationalIdentityParameter(command, "$roleVersion", roleVersion);
        AddOperationalIdentityParameter(command, "$operationId", lookup.OperationId);
        AddOperationalIdentityParameter(command, "$idempotencyKey", lookup.IdempotencyKey);
        // This literal must stay equal to the "local-current" comparisons in the loop and in
        // ReadLiveOperationalIdentityPermissions, or local rows would be filtered and parsed
        // inconsistently.
        AddOperationalIdentityParameter(
            command,
            "$localCurrentSourceKind",
            "local-current");

        var candidates = new List<OperationalIdentityCandidate>();
        var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await using var __ = reader.ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Permissions are resolved before the candidate is built, so an unknown command
            // descriptor or bad evidence aborts the whole read instead of skipping the row.
            var requiredPermissions = ReadLiveOperationalIdentityPermissions(reader);
            var transportState = reader.GetString(9);
            // Local-current rows get their ack evidence from ReadLocalCurrentTerminalAckEvidence,
            // which receives the whole row and the scope values; other rows read cloud_receipt_id
            // and server_watermark at ordinals 18 and 19.
            var (cloudReceiptId, serverWatermark) =
                string.Equals(
                    reader.GetString(14),
                    "local-current",
                    StringComparison.Ordinal)
                    ? ReadLocalCurrentTerminalAckEvidence(
                        reader,
                        transportState,
                        businessId,
                        nodeId,
                        deviceId,
                        userId,
                        roleVersion)
                    : ReadTerminalAckEvidence(reader, transportState, 18, 19);
            candidates.Add(new OperationalIdentityCandidate(
                OperationId: reader.GetString(0),
                IdempotencyKey: reader.GetString(1),
                EnvelopeSha256: reader.IsDBNull(2)
                    ? null
                    : reader.GetString(2),
                BoundBusinessId: reader.IsDBNull(3)
                    ? null
                    : reader.GetInt32(3),
                BoundNodeId: reader.IsDBNull(4)
                    ? null
                    : reader.GetString(4),
                BoundReceiptId: reader.IsDBNull(5)
                    ? null
                    : reader.GetString(5),
                BoundLocalSequence: reader.IsDBNull(6)
                    ? null
                    : reader.GetInt64(6),
                Summary: new HybridEdgeCommandJournalV2OperationalIdentitySummary(
                    1,
                    reader.GetString(0),
                    reader.GetString(7),
                    reader.GetInt64(8),
                    transportState,
                    reader.GetString(10),
                    reader.GetString(17),
                    cloudReceiptId,
                    serverWatermark),
                BusinessId: businessId,
                NodeId: nodeId,
                RequiredPermissions: requiredPermissions));
        }
        return candidates;
    }

    /// <summary>
    /// Ordinal 13 is the engine_version column and is passed as the third registry argument. The
    /// local-current branch is checked first because, for those rows, the evidence join may be
    /// empty. Evidence columns 15 and 16 are therefore read only for rows that the query guaranteed
    /// have evidence.
    /// </summary>
    private static ImmutableArray<string>
        ReadLiveOperationalIdentityPermissions(SqliteDataReader reader)
    {
        var commandType = reader.GetString(11);
        var contractVersion = reader.GetInt32(12);
        var domainHash = reader.GetString(13);
        if (string.Equals(
                reader.GetString(14),
                "local-current",
                StringComparison.Ordinal))
            return RequireLocalCurrentPaymentStatusPermissions(
                commandType,
                contractVersion,
                domainHash);

        var descriptor = HybridEdgePosCommandRegistryV2.Require(
            commandType,
            contractVersion,
            domainHash);
        return HybridEdgeCommandJournalV2PermissionEvidenceMigration.ParsePermissions(
            descriptor,
            reader.GetString(15),
            reader.GetString(16));
    }

    /// <summary>
    /// Reads compact receipts in the caller's scope. The identity join requires all six key columns
    /// to agree, so Bound* fields stay null unless the compact identity matches operation id,
    /// idempotency key, business, node, receipt id and local sequence. There is no source-kind
    /// branch here: every row is resolved through the command registry.
    /// </summary>
    private static async Task<List<OperationalIdentityCandidate>>
        ReadCompactOperationalIdentityCandidatesAsync(
            SqliteConnection connection,
            HybridEdgeCommandJournalV2OperationalIdentityLookup lookup,
            int businessId,
            string nodeId,
            string deviceId,
            string userId,
            int roleVersion,
            CancellationToken cancellationToken)
    {
        // Ordinals differ from the live query: terminal state at 9, permissions at 14 and 15,
        // result hash at 16, and ack evidence at 17 and 18.
        const string sql = """
SELECT
    receipt.operation_id,
    receipt.idempotency_key,
    compact_identity.operational_envelope_sha256,
    compact_identity.business_id,
    compact_identity.node_id,
    compact_identity.receipt_id,
    compact_identity.local_sequence,
    receipt.receipt_id,
    receipt.local_sequence,
    receipt.terminal_state,
    receipt.terminal_at_utc,
    receipt.command_type,
    receipt.command_contract_version,
    receipt.engine_version,
    receipt.required_user_permissions_json,
    receipt.required_user_permissions_sha256,
    receipt.deterministic_result_hash,
    receipt.cloud_receipt_id,
    receipt.server_watermark
FROM hybrid_edge_command_v2_compact_receipts AS receipt
LEFT JOIN hybrid_edge_command_v2_compact_operational_identities_v1
    AS compact_identity
  ON compact_identity.operation_id = receipt.operation_id
 AND compact_identity.idempotency_key = receipt.idempotency_key
 AND compact_identity.business_id = receipt.business_id
 AND compact_identity.node_id = receipt.node_id
 AND compact_identity.receipt_id = receipt.receipt_id
 AND compact_identity.local_sequence = receipt.local_sequence
WHERE receipt.business_id = $businessId
  AND receipt.node_id = $nodeId
  AND receipt.device_id = $deviceId
  AND receipt.user_id = $userId
  AND receipt.role_version = $roleVersion
  AND (receipt.operation_id = $operationId
       OR receipt.idempotency_key = $idempotencyKey)
ORDER BY receipt.local_sequence;
""";
        var command = connection.CreateCommand();
        await using var _ = command.ConfigureAwait(false);
        command.CommandText = sql;
        AddOperationalIdentityParameter(command, "$businessId", businessId);
        AddOperationalIdentityParameter(command, "$nodeId", nodeId);
        AddOperationalIdentityParameter(command, "$deviceId", deviceId);
        AddOperationalIdentityParameter(command, "$userId", userId);
        AddOperationalIdentityParameter(command, "$roleVersion", roleVersion);
        AddOperationalIdentityParameter(command, "$operationId", lookup.OperationId);
        AddOperationalIdentityParameter(command, "$idempotencyKey", lookup.IdempotencyKey);

        var candidates = new List<OperationalIdentityCandidate>();
        var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await using var __ = reader.ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var descriptor = HybridEdgePosCommandRegistryV2.Require(
                reader.GetString(11),
                reader.GetInt32(12),
                reader.GetString(13));
            var requiredPermissions =
                HybridEdgeCommandJournalV2PermissionEvidenceMigration.ParsePermissions(
                    descriptor,
                    reader.GetString(14),
                    reader.GetString(15));
            var transportState = reader.GetString(9);
            var (cloudReceiptId, serverWatermark) =
                ReadTerminalAckEvidence(reader, transportState, 17, 18);
            candidates.Add(new OperationalIdentityCandidate(
                OperationId: reader.GetString(0),
                IdempotencyKey: reader.GetString(1),
                EnvelopeSha256: reader.IsDBNull(2)
                    ? null
                    : reader.GetString(2),
                BoundBusinessId: reader.IsDBNull(3)
                    ? null
                    : reader.GetInt32(3),
                BoundNodeId: reader.IsDBNull(4)
                    ? null
                    : reader.GetString(4),
                BoundReceiptId: reader.IsDBNull(5)
                    ? null
                    : reader.GetString(5),
                BoundLocalSequence: reader.IsDBNull(6)
                    ? null
                    : reader.GetInt64(6),
                Summary: new HybridEdgeCommandJournalV2OperationalIdentitySummary(
                    1,
                    reader.GetString(0),
                    reader.GetString(7),
                    reader.GetInt64(8),
                    transportState,
                    reader.GetString(10),
                    reader.GetString(16),
                    cloudReceiptId,
                    serverWatermark),
                BusinessId: businessId,
                NodeId: nodeId,
                RequiredPermissions: requiredPermissions));
        }
        return candidates;
    }

    /// <summary>
    /// Returns ack evidence only for the exact state "acked"; for that state, both values must be
    /// present and within bounds, or the stored row is treated as corrupt.
    /// </summary>
    private static (string? CloudReceiptId, string? ServerWatermark)
        ReadTerminalAckEvidence(
            SqliteDataReader reader,
            string transportState,
            int cloudReceiptIdOrdinal,
            int serverWatermarkOrdinal)
    {
        // Any other state returns nulls, even when the evidence columns hold values.
        if (!string.Equals(transportState, "acked", StringComparison.Ordinal))
            return (null, null);

        if (reader.IsDBNull(cloudReceiptIdOrdinal)
            || reader.IsDBNull(serverWatermarkOrdinal))
        {
            throw new InvalidDataException(
                "An acknowledged Hybrid Edge V2 command is missing terminal receipt evidence.");
        }

        var cloudReceiptId = reader.GetString(cloudReceiptIdOrdinal);
        var serverWatermark = reader.GetString(serverWatermarkOrdinal);
        // The receipt id must be non-blank and at most 256 chars, and the watermark non-blank and
        // at most 4096 chars; a 300-char receipt id throws.
        if (string.IsNullOrWhiteSpace(cloudReceiptId)
            || cloudReceiptId.Length > 256
            || string.IsNullOrWhiteSpace(serverWatermark)
            || serverWatermark.Length > 4096)
        {
            throw new InvalidDataException(
                "An acknowledged Hybrid Edge V2 command has invalid terminal receipt evidence.");
        }
        return (cloudReceiptId, serverWatermark);
    }

    /// <summary>
    /// Throws one ArgumentException for any malformed part of the lookup, without saying which part
    /// failed.
    /// </summary>
    private static void ValidateOperationalIdentityLookup(
        HybridEdgeCommandJournalV2OperationalIdentityLookup lookup)
    {
        // The round-trip comparison accepts only the lowercase hyphenated form, since
        // ToString("D") emits lowercase; an uppercase GUID parses but fails the equality.
        if (!Guid.TryParseExact(lookup.OperationId, "D", out var operationGuid)
            || operationGuid == Guid.Empty
            || !string.Equals(
                lookup.OperationId,
                operationGuid.ToString("D"),
                StringComparison.Ordinal)
            || lookup.IdempotencyKey.Length is < 1 or > 160
            || !char.IsAsciiLetterOrDigit(lookup.IdempotencyKey[0])
            || lookup.IdempotencyKey.Any(static character =>
                !char.IsAsciiLetterOrDigit(character)
                && character is not ('-' or '.' or ':' or '_' or '~'))
            || !IsCanonicalSha256(lookup.OperationalEnvelopeSha256))
        {
            throw new ArgumentException(
                "The operational command identity lookup is invalid.",
                nameof(lookup));
        }
    }

    /// <summary>
    /// Only 64 lowercase hex characters pass; the same digest in uppercase is rejected.
    /// </summary>
    private static bool IsCanonicalSha256(string value) =>
        value.Length == 64
        && value.All(static character => (character is >= '0' and <= '9')
            || character is >= 'a' and <= 'f');

    /// <summary>
    /// Values arrive as object, so ints and strings are boxed and the parameter type comes from the
    /// runtime value.
    /// </summary>
    private static void AddOperationalIdentityParameter(
        SqliteCommand command,
        string name,
        object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// Opens its own connection with no transaction and disposes it after the check; the other
    /// overloads use the caller's connection and transaction.
    /// </summary>
    public async Task<bool> HasOnlyLocalWorkflowAdvancesAsync(
        LocalCurrentOrderKey key,
        long requestedRevision,
        long currentRevision,
        CancellationToken cancellationToken = default,
        bool allowPayments = false)
    {
        await using var connection = await _database.OpenConnectionAsync(
            cancellationToken).ConfigureAwait(false);
        return await HasOnlyLocalWorkflowAdvancesAsync(
            connection,
            transaction: null,
            key,
            requestedRevision,
            currentRevision,
            cancellationToken,
            allowPayments).ConfigureAwait(false);
    }

    /// <summary>
    /// Workflow mode: revisions may come from kitchen or delivery workflow commands, and local
    /// payment creations count only when allowPayments is true.
    /// </summary>
    internal static async Task<bool> HasOnlyLocalWorkflowAdvancesAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        LocalCurrentOrderKey key,
        long requestedRevision,
        long currentRevision,
        CancellationToken cancellationToken = default,
        bool allowPayments = false)
    {
        return await HasOnlyLocalAdvancesAsync(
            connection,
            transaction,
            key,
            requestedRevision,
            currentRevision,
            paymentsOnly: false,
            cancellationToken,
            allowPayments: allowPayments).ConfigureAwait(false);
    }

    /// <summary>
    /// Payments-only mode: every revision in the gap must be a local payment creation.
    /// allowPayments is left at its default because the payments-only branch never reads it.
    /// </summary>
    internal static Task<bool> HasOnlyLocalPaymentAdvancesAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        LocalCurrentOrderKey key,
        long requestedRevision,
        long currentRevision,
        CancellationToken cancellationToken = default)
    {
        return HasOnlyLocalAdvancesAsync(
            connection,
            transaction,
            key,
            requestedRevision,
            currentRevision,
            paymentsOnly: true,
            cancellationToken);
    }

    /// <summary>
    /// Returns true only if each revision from requestedRevision up to currentRevision - 1 has
    /// exactly one counted journal row, and every such row is of an allowed kind.
    /// </summary>
    private static async Task<bool> HasOnlyLocalAdvancesAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        LocalCurrentOrderKey key,
        long requestedRevision,
        long currentRevision,
        bool paymentsOnly,
        CancellationToken cancellationToken,
        bool allowPayments = false)
    {
        // Guards the range before querying: requested 5 with current 5 gives false, and so does a
        // gap over 64 such as 5 to 70.
        if (requestedRevision <= 0 || currentRevision <= requestedRevision
            || currentRevision - requestedRevision > 64) return false;
        // Rejected and dependency-rejected rows and receipt.print-requested rows are excluded, so
        // they neither fill nor break the sequence. LIMIT 65 is one past the largest allowed gap,
        // enough for an extra row to show up as a mismatch.
        const string sql = """
SELECT expected_aggregate_version, command_type, source_kind, engine_version
FROM hybrid_edge_command_v2_journal
WHERE business_id = $businessId AND node_id = $nodeId
  AND branch_id IS NULL AND aggregate_type = 'order'
  AND aggregate_id = $orderId
  AND expected_aggregate_version >= $requested
  AND expected_aggregate_version < $current
  AND transport_state NOT IN ('rejected', 'dependency_rejected')
  AND command_type <> 'receipt.print-requested'
ORDER BY expected_aggregate_version, local_sequence
LIMIT 65;
""";
        await using var command = connection.CreateCommand();
        // Binding the caller's transaction, or null, lets the check see that transaction's
        // uncommitted journal rows.
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$businessId", key.BusinessId);
        command.Parameters.AddWithValue("$nodeId", key.NodeId);
        command.Parameters.AddWithValue("$orderId", key.OrderStableSyncId);
        command.Parameters.AddWithValue("$requested", requestedRevision);
        command.Parameters.AddWithValue("$current", currentRevision);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // The walk expects versions in strict sequence starting at requestedRevision.
        var revision = requestedRevision;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A skipped version or a second row for the same version returns false; rows 5,5 with
            // requested 5 fail on the second row, which expects 6.
            if (reader.GetInt64(0) != revision) return false;
            var paymentCreation = reader.GetString(1) is "payment.cash-created" or
                "payment.manual-created";
            // A payment creation counts as local only if its source is local-current and its
            // engine version equals LocalCurrentPaymentEngineVersion.
            var localPayment = paymentCreation && reader.GetString(2) == "local-current"
                && reader.GetString(3) == LocalCurrentPaymentEngineVersion;
            var workflowAllowed = reader.GetString(1) is "kitchen.item-workflow" or
                "delivery.lifecycle";
            // In payments-only mode a row must be a local payment. Otherwise it must be a workflow
            // command, or a local payment when allowPayments is true.
            if (paymentsOnly ? !localPayment : !workflowAllowed && (!allowPayments || !localPayment))
                return false;
            revision++;
        }
        // This catches a missing tail: requested 5, current 7 with rows 5 and 6 ends at 7 and
        // passes, while only row 5 ends at 6 and fails.
        return revision == currentRevision;
    }
}

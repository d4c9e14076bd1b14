/*
 * Reads one order's journaled local-current payment commands inside the caller's SQLite
 * transaction and classifies each row as ready to apply, ready to reverse, or a stop with a
 * reason. ReadInTransactionAsync validates its arguments and, when a base version is given,
 * records whether older commands are still in flight. It then reads up to MaximumRows journal rows
 * in local_sequence order and passes each to ReadRow. ReadRow checks type, engine, transport state
 * and the stored evidence blob, and hands acked rows to IsAppliedAtExactly, which matches them
 * against their stored acknowledgement. HasLocalCreateRootInTransactionAsync is a separate check
 * for an order.created overlay that moved the order from version 0 to 1.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
namespace DraviLin.Bridge.Services;

internal static partial class HybridEdgeOwnLocalCurrentPaymentFoldReaderV1
{
    /// <summary>
    /// The journal query asks for one row more than this, so an extra row shows the fold would
    /// exceed the cap: 65 returned rows mean truncation.
    /// </summary>
    internal const int MaximumRows = 64;
    /// <summary>
    /// Rows are picked by their previous version in [baseVersion, maximumResultingVersion), so with
    /// resulting = previous + 1 the highest resulting version is maximumResultingVersion itself;
    /// for example, base 2 and max 5 selects previous versions 2, 3 and 4. Column positions 0 to 14
    /// are read by index in ReadRow and IsAppliedAtExactly.
    /// </summary>
    private const string Sql = """
        SELECT local_sequence, operation_id, receipt_id, command_type,
               command_contract_version, engine_version,
               expected_aggregate_version, deterministic_result_hash,
               transport_state, idempotency_key, source_command_blob,
               source_ack_response_blob, device_id, user_id, role_version
        FROM hybrid_edge_command_v2_journal
        WHERE business_id = $businessId AND node_id = $nodeId
          AND aggregate_type = 'order' AND aggregate_id = $orderStableSyncId
          AND source_kind = 'local-current'
          AND expected_aggregate_version >= $baseVersion
          AND expected_aggregate_version < $maximumResultingVersion
        ORDER BY local_sequence, operation_id
        LIMIT $limit;
        """;
    /// <summary>
    /// Counts only rows whose previous version is strictly below the base and whose transport state
    /// is not yet acked; SQLite returns the EXISTS result as integer 1 or 0.
    /// </summary>
    private const string InFlightAtOrBelowBaseSql = """
        SELECT EXISTS (
            SELECT 1 FROM hybrid_edge_command_v2_journal
            WHERE business_id = $businessId AND node_id = $nodeId
              AND aggregate_type = 'order' AND aggregate_id = $orderStableSyncId
              AND source_kind = 'local-current'
              AND expected_aggregate_version < $baseVersion
              AND transport_state IN ('pending', 'dispatching', 'ack_uncertain'));
        """;
    /// <summary>
    /// Matches only a create overlay that took the order from version 0 to 1 and is active or
    /// canonicalized.
    /// </summary>
    private const string LocalCreateRootSql = """
        SELECT EXISTS (
            SELECT 1 FROM hybrid_edge_aggregate_overlays
            WHERE business_id = $businessId AND node_id = $nodeId
              AND aggregate_type = 'order' AND aggregate_id = $orderStableSyncId
              AND command_type = 'order.created'
              AND previous_aggregate_version = 0
              AND resulting_aggregate_version = 1
              AND state IN ('active', 'canonicalized'));
        """;
    /// <summary>
    /// Every journal row must carry exactly this engine string, or ReadRow stops it with the reason
    /// "engine".
    /// </summary>
    private const string HybridEdgeLocalCurrentPaymentEngineVersionV1 =
        "pos-payment-local-current-v1";
    /// <summary>
    /// With unmapped members disallowed, evidence JSON that has any property the target type lacks
    /// throws JsonException, which ReadRow turns into an "evidence" stop.
    /// </summary>
    private static readonly JsonSerializerOptions EvidenceOptions = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// Returns true only when the scalar comes back as long 1, which is how Microsoft.Data.Sqlite
    /// returns SQLite integers; any other value gives false.
    /// </summary>
    internal static async Task<bool> HasLocalCreateRootInTransactionAsync(
        SqliteConnection connection, SqliteTransaction transaction, int businessId,
        string nodeId, string orderStableSyncId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        await using var command = connection.CreateCommand();
        // Enlisting the command in the caller's transaction lets the query see that transaction's
        // uncommitted writes.
        command.Transaction = transaction;
        command.CommandText = LocalCreateRootSql;
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue("$nodeId", nodeId);
        command.Parameters.AddWithValue("$orderStableSyncId", orderStableSyncId);
        return await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false) is long result && result == 1;
    }
    internal static async Task<HybridEdgeOwnLocalCurrentPaymentReadV1>
        ReadInTransactionAsync(
            SqliteConnection connection, SqliteTransaction transaction,
            int businessId, string nodeId, string orderStableSyncId,
            long maximumResultingVersion, CancellationToken cancellationToken,
            long baseVersion = 0L)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // One generic InvalidDataException covers every bad input: a transaction from another
        // connection, a closed connection, a non-positive business id, a blank node id or one over
        // 128 characters, an order id not in hyphenated GUID "D" form, a maximum below 2, or a
        // base outside [0, maximum). For example, base 3 with maximum 3 is rejected.
        if (!ReferenceEquals(transaction.Connection, connection) ||
            connection.State != System.Data.ConnectionState.Open ||
            businessId <= 0 || string.IsNullOrWhiteSpace(nodeId) ||
            nodeId.Length > 128 ||
            !Guid.TryParseExact(orderStableSyncId, "D", out _) ||
            maximumResultingVersion <= 1L ||
            baseVersion < 0L || baseVersion >= maximumResultingVersion)
        {
            throw new InvalidDataException(
                "The own local-current payment read is invalid.");
        }
        var inFlightAtOrBelowBase = false;
        // With the default base of 0 the in-flight check is skipped and the flag stays false.
        if (baseVersion > 0L)
        {
            await using var exists = connection.CreateCommand();
            exists.Transaction = transaction;
            exists.CommandText = InFlightAtOrBelowBaseSql;
            exists.Parameters.AddWithValue("$businessId", businessId);
            exists.Parameters.AddWithValue("$nodeId", nodeId);
            exists.Parameters.AddWithValue("$orderStableSyncId", orderStableSyncId);
            exists.Parameters.AddWithValue("$baseVersion", baseVersion);
            inFlightAtOrBelowBase = await exists.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false) is long result && result == 1L;
        }
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Sql;
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue("$nodeId", nodeId);
        command.Parameters.AddWithValue("$orderStableSyncId", orderStableSyncId);
        command.Parameters.AddWithValue("$baseVersion", baseVersion);
        command.Parameters.AddWithValue(
            "$maximumResultingVersion", maximumResultingVersion);
        // MaximumRows + 1 is the overflow probe checked in the loop below.
        command.Parameters.AddWithValue("$limit", MaximumRows + 1);
        var rows = ImmutableArray.CreateBuilder<
            HybridEdgeOwnLocalCurrentPaymentTransitionV1>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Reaching a 65th row discards the 64 already read and returns an empty list with the
            // second flag set to true, so the caller never gets a partial fold.
            if (rows.Count == MaximumRows)
            {
                return new HybridEdgeOwnLocalCurrentPaymentReadV1(
                    ImmutableArray<HybridEdgeOwnLocalCurrentPaymentTransitionV1>
                        .Empty, true, inFlightAtOrBelowBase);
            }
            // ReadRow throws InvalidDataException for null required columns or a bad version, and
            // that aborts the whole read instead of producing a stop.
            rows.Add(ReadRow(reader, businessId, nodeId, orderStableSyncId));
        }
        return new HybridEdgeOwnLocalCurrentPaymentReadV1(
            rows.ToImmutable(), false, inFlightAtOrBelowBase);
    }
    private static HybridEdgeOwnLocalCurrentPaymentTransitionV1 ReadRow(
        SqliteDataReader reader, int businessId, string nodeId,
        string orderStableSyncId)
    {
        // Columns 0 through 9 must all be non-null; the blob and identity columns 10 to 14 are
        // checked later, where a null means a stop or a failed match instead of an exception.
        if (Enumerable.Range(0, 10).Any(reader.IsDBNull))
            throw new InvalidDataException(
                "An own local-current payment row is incomplete.");
        var localSequence = reader.GetInt64(0);
        var operationId = reader.GetString(1);
        var receiptId = reader.GetString(2);
        var commandType = reader.GetString(3);
        var contractVersion = reader.GetInt32(4);
        var engineVersion = reader.GetString(5);
        var previousVersion = reader.GetInt64(6);
        var resultSha256 = reader.GetString(7);
        var transportState = reader.GetString(8);
        var idempotencyKey = reader.GetString(9);
        // The previous version must be at least 1 and below long.MaxValue, so adding 1 cannot
        // overflow; previous 4 gives resulting 5. A row stored with expected version 0 therefore
        // throws here.
        if (previousVersion <= 0L || previousVersion == long.MaxValue)
            throw new InvalidDataException(
                "An own local-current payment row has an invalid version.");
        var resultingVersion = previousVersion + 1L;
        bool create;
        // The two create types and the reversal type are the only ones accepted; every other type
        // becomes a "command" stop returned in the list, not thrown.
        switch (commandType)
        {
            case "payment.cash-created":
            case "payment.manual-created":
                create = true;
                break;
            case "payment.reversed":
                create = false;
                break;
            default:
                return Stop("command");
        }
        if (contractVersion != 1 ||
            engineVersion != HybridEdgeLocalCurrentPaymentEngineVersionV1)
        {
            return Stop("engine");
        }
        // Rows in any other transport state stop with the reason "transport".
        if (transportState is not ("pending" or "dispatching" or
            "ack_uncertain" or "acked"))
        {
            return Stop("transport");
        }
        // Idempotency keys with the ordinal prefix "courier-payment:" are not folded here.
        if (idempotencyKey.StartsWith(
                "courier-payment:", StringComparison.Ordinal))
            return Stop("courier");
        if (reader.IsDBNull(10))
            return Stop("legacy");
        // This buffer is zeroed in the finally block whatever path the row takes.
        var storedCommand = (byte[])reader.GetValue(10);
        byte[] sourcePayload = Array.Empty<byte>();
        byte[]? stored = null;
        try
        {
            // A false result from TryReadStoredBlob, or stored evidence that is null or empty, is
            // treated as a legacy row.
            if (!HybridEdgeLocalCurrentPaymentJournalSourcePayloadV1
                    .TryReadStoredBlob(
                        storedCommand, out sourcePayload, out stored) ||
                stored is not { Length: > 0 })
            {
                return Stop("legacy");
            }
            HybridEdgeLocalCurrentPaymentResultEvidenceV1? created = null;
            HybridEdgeLocalCurrentPaymentReversalResultEvidenceV1? reversed =
                null;
            try
            {
                // The command type chosen above decides which evidence shape is parsed, so exactly
                // one of created and reversed can be set.
                if (create)
                {
                    created = JsonSerializer.Deserialize<
                        HybridEdgeLocalCurrentPaymentResultEvidenceV1>(
                            stored, EvidenceOptions);
                }
                else
                {
                    reversed = JsonSerializer.Deserialize<
                        HybridEdgeLocalCurrentPaymentReversalResultEvidenceV1>(
                            stored, EvidenceOptions);
                }
            }
            catch (JsonException)
            {
                return Stop("evidence");
            }
            // A JSON literal null leaves both evidence values null, so the version comparison
            // fails and the row stops as "evidence". The version in the evidence must equal
            // previous + 1: evidence claiming 6 for previous 4 stops. Creates also need
            // non-default items and captured, tendered and final amounts; reversals need
            // non-default items.
            if ((created?.ResultingOrderVersion ?? reversed?.ResultingOrderVersion) !=
                    resultingVersion ||
                (created is not null &&
                    (created.ResultingItems.IsDefault ||
                     !created.CapturedAmount.HasValue ||
                     !created.TenderedAmount.HasValue ||
                     !created.FinalAmount.HasValue)) ||
                    (reversed is not null &&
                        reversed.ResultingItems.IsDefault))
            {
                return Stop("evidence");
            }
            // A create whose evidence records change greater than zero stops with the reason
            // "change".
            if (created is not null && created.ChangeAmount > 0m)
            {
                return Stop("change");
            }
            // The flag stays false for rows that are not acked; acked rows must prove exact
            // application or stop as "not-applied".
            var appliedAtExactly = false;
            if (transportState == "acked")
            {
                appliedAtExactly = IsAppliedAtExactly(
                    reader, operationId, idempotencyKey, receiptId,
                    localSequence, businessId, nodeId, orderStableSyncId,
                    previousVersion, resultSha256, sourcePayload, stored);
                if (!appliedAtExactly)
                {
                    return Stop("not-applied");
                }
            }
            return New(
                create
                    ? HybridEdgeOwnLocalCurrentPaymentKindV1.ApplyReady
                    : HybridEdgeOwnLocalCurrentPaymentKindV1.ReversalApplyReady,
                null,
                createResult: created,
                reversalResult: reversed,
                appliedAtExactly: appliedAtExactly);
        }
        finally
        {
            // The finally block runs after the return value is built, on every exit, including
            // stops and exceptions.
            CryptographicOperations.ZeroMemory(storedCommand);
            CryptographicOperations.ZeroMemory(sourcePayload);
            // stored is null when the blob read failed before assigning it.
            if (stored is not null)
                CryptographicOperations.ZeroMemory(stored);
        }

        // Stops carry a reason and no evidence, and their applied flag stays false.
        HybridEdgeOwnLocalCurrentPaymentTransitionV1 Stop(string reason)
            => New(HybridEdgeOwnLocalCurrentPaymentKindV1.Stop, reason);

        // Captures the row's identity and version locals, so every transition from one row shares
        // the same sequence, ids, versions, transport state and hash.
        HybridEdgeOwnLocalCurrentPaymentTransitionV1 New(
            HybridEdgeOwnLocalCurrentPaymentKindV1 kind, string? stopReason,
            HybridEdgeLocalCurrentPaymentResultEvidenceV1? createResult = null,
            HybridEdgeLocalCurrentPaymentReversalResultEvidenceV1? reversalResult =
                null,
            bool appliedAtExactly = false)
            => new(localSequence, operationId, receiptId, businessId, nodeId,
                orderStableSyncId, commandType, previousVersion, resultingVersion,
                transportState, resultSha256, kind, stopReason, createResult,
                reversalResult, appliedAtExactly);
    }

    /// <summary>
    /// An acked row counts as applied only when its stored acknowledgement names this exact
    /// operation, receipt, sequence, version and result, and carries Cloud's verified applied or
    /// replayed evidence for the stored payment.
    /// </summary>
    private static bool IsAppliedAtExactly(
        SqliteDataReader reader,
        string operationId,
        string idempotencyKey,
        string receiptId,
        long localSequence,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long previousVersion,
        string resultSha256,
        byte[] sourcePayload,
        byte[] stored)
    {
        // Columns 11 to 14 (acknowledgement blob, device, user, role version) must all be present;
        // any null returns false, so the caller records "not-applied".
        if (Enumerable.Range(11, 4).Any(reader.IsDBNull))
            return false;
        var responseBytes = (byte[])reader.GetValue(11);
        try
        {
            // Parse failures of the listed exception types become false instead of escapping the
            // read.
            var response = HybridEdgeLocalCurrentPaymentIngestResponseV1.Parse(responseBytes);
            // Every echoed field must equal the journal row, with the response's expected revision
            // equal to the row's previous version, before the Cloud evidence check runs on a claim
            // rebuilt from the row, including device, user and role version from columns 12 to 14.
            return response.OperationId == operationId &&
                response.IdempotencyKey == idempotencyKey &&
                response.LocalReceiptId == receiptId &&
                response.LocalSequence == localSequence &&
                response.ExpectedOrderRevision == previousVersion &&
                response.ResultSha256 == resultSha256 &&
                HybridEdgeLocalCurrentPaymentCloudSenderV1.HasVerifiedCloudAppliedOrReplayedEvidence(
                    new HybridEdgeLocalCurrentPaymentDispatchClaimV1(
                        operationId, idempotencyKey, receiptId, localSequence, businessId, nodeId,
                        reader.GetString(12), reader.GetString(13), reader.GetInt32(14),
                        orderStableSyncId, previousVersion, resultSha256, sourcePayload,
                        string.Empty, string.Empty, string.Empty, stored),
                    response);
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or
            FormatException or ArgumentException or InvalidOperationException)
        {
            // Exceptions of any type not listed propagate to the caller.
            return false;
        }
        finally
        {
            // The acknowledgement bytes are zeroed whether the match succeeds, fails or throws.
            CryptographicOperations.ZeroMemory(responseBytes);
        }
    }
}

/*
 * Reads payment and refund history out of the local aggregate overlay store and retires settled
 * stock operations by writing marker rows into local_node_metadata. The payment lookup opens its
 * own deferred transaction. It finds the highest manual or cash payment version at or below a cap,
 * loads the single overlay at that version joined with its journal and claim rows, checks that
 * they agree, and reads the protected command before committing. The refund and stock helpers run
 * on a connection and transaction owned by the caller and never commit.
 * RetireSettledStockLinesAsync drives the stock helpers: it pages through candidates, passes each
 * through an ACK check, a later-claim check and a recheck, writes a marker for each survivor,
 * prunes markers with no journal row, and commits once.
 */
using System.Data;
using System.Globalization;
using System.IO;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeAggregateOverlayStoreV2
{
    /// <summary>
    /// Returns null when no active or canonicalized manual or cash payment overlay has a resulting
    /// version at or below the cap. Otherwise it returns the entry at the highest such version
    /// together with its protected command. Any inconsistency throws through InvalidOverlay and
    /// rolls the transaction back.
    /// </summary>
    internal async Task<HybridEdgeHistoricalPaymentOverlaySourceV2?> ReadLatestHistoricalPaymentAtOrBeforeAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long maximumResultingOrderVersion,
        CancellationToken cancellationToken)
    {
        ValidateScope(businessId, nodeId, "order", orderStableSyncId);
        // A cap of 1 or less throws before any connection is opened.
        if (maximumResultingOrderVersion <= 1) throw InvalidOverlay();
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // A deferred transaction gives both queries and the protected-command read one consistent
        // view. It is committed even when the result is null.
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            // Claim bundles for the order are verified only up to the cap version before anything
            // is searched. A throw here reaches the rollback below.
            await RequireCompleteClaimBundlesAsync(connection, transaction, businessId, nodeId,
                "order", orderStableSyncId, cancellationToken,
                maximumResultingOrderVersion).ConfigureAwait(false);
            long? resultingVersion = null;
            await using (var maximum = connection.CreateCommand())
            {
                maximum.Transaction = transaction;
                maximum.CommandText = """
                    SELECT MAX(o.resulting_aggregate_version)
                    FROM hybrid_edge_aggregate_overlays AS o
                    WHERE o.business_id = $businessId
                      AND o.node_id = $nodeId
                      AND o.aggregate_type = $aggregateType
                      AND o.aggregate_id = $aggregateId
                      AND o.resulting_aggregate_version <= $maximumVersion
                      AND o.payload_kind = $payloadKind
                      AND o.command_type IN ($manualCommandType, $cashCommandType)
                      AND o.state IN ('active', 'canonicalized');
                    """;
                AddParameter(maximum, "$businessId", businessId);
                AddParameter(maximum, "$nodeId", nodeId);
                AddParameter(maximum, "$aggregateType", "order");
                AddParameter(maximum, "$aggregateId", orderStableSyncId);
                AddParameter(maximum, "$maximumVersion", maximumResultingOrderVersion);
                AddParameter(maximum, "$payloadKind", "pos-order-payment-state-v1");
                AddParameter(maximum, "$manualCommandType", "payment.manual-created");
                AddParameter(maximum, "$cashCommandType", "payment.cash-created");
                var value = await maximum.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                // MAX over zero matching rows yields DBNull, which leaves resultingVersion null.
                // Example: payment overlays at versions 3, 5 and 8 with a cap of 7 select 5.
                if (value is not null && value is not DBNull) resultingVersion = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            if (resultingVersion is null)
            {
                // The read transaction is still committed before the null result is returned.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return null;
            }

            HybridEdgeAggregateOverlayEntryV2? entry = null;
            // The second command reuses the name maximum, but it fetches the full rows at the
            // chosen version. LIMIT 2 lets the trailing ReadAsync detect a second match without
            // reading further.
            await using (var maximum = connection.CreateCommand())
            {
                maximum.Transaction = transaction;
                // At most one entry can claim the selected extent; a canonicalized entry needs an ACK and an
                // active one a visible transport state.
                maximum.CommandText = """
                    SELECT o.operation_id, o.receipt_id, o.local_sequence,
                           o.business_id, o.node_id, o.aggregate_type,
                           o.aggregate_id, o.command_type,
                           o.previous_aggregate_version,
                           o.resulting_aggregate_version, o.command_sha256,
                           o.result_sha256, o.payload_kind, o.payload_sha256,
                           o.protection_key_id,
                           o.protected_payload_sha256,
                           o.protected_payload_blob, o.state,
                           j.transport_state, j.operation_id, j.receipt_id,
                           j.local_sequence, j.business_id, j.branch_id,
                           j.node_id, j.aggregate_type, j.aggregate_id,
                           j.command_type, j.expected_aggregate_version,
                           j.command_sha256, j.deterministic_result_hash,
                           j.command_protection_key_id,
                           j.protected_command_sha256,
                           j.protected_command_blob,
                           c.operation_id, c.business_id, c.node_id,
                           c.aggregate_type, c.aggregate_id,
                           c.previous_aggregate_version,
                           c.resulting_aggregate_version, c.claim_ordinal,
                           c.bundle_size, c.claim_state, c.released_at_utc
                    FROM hybrid_edge_aggregate_overlays AS o
                    LEFT JOIN hybrid_edge_command_v2_journal AS j
                      ON j.operation_id = o.operation_id
                    LEFT JOIN hybrid_edge_command_v2_aggregate_claims AS c
                      ON c.operation_id = o.operation_id
                     AND c.aggregate_type = o.aggregate_type
                     AND c.aggregate_id = o.aggregate_id
                    WHERE o.business_id = $businessId
                      AND o.node_id = $nodeId
                      AND o.aggregate_type = $aggregateType
                      AND o.aggregate_id = $aggregateId
                      AND o.resulting_aggregate_version = $resultingVersion
                      AND o.payload_kind = $payloadKind
                      AND o.command_type IN ($manualCommandType, $cashCommandType)
                      AND o.state IN ('active', 'canonicalized')
                    ORDER BY o.local_sequence, o.operation_id
                    LIMIT 2;
                    """;
                AddParameter(maximum, "$businessId", businessId);
                AddParameter(maximum, "$nodeId", nodeId);
                AddParameter(maximum, "$aggregateType", "order");
                AddParameter(maximum, "$aggregateId", orderStableSyncId);
                AddParameter(maximum, "$resultingVersion", resultingVersion.Value);
                AddParameter(maximum, "$payloadKind", "pos-order-payment-state-v1");
                AddParameter(maximum, "$manualCommandType", "payment.manual-created");
                AddParameter(maximum, "$cashCommandType", "payment.cash-created");
                await using var reader = await maximum.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                // MAX found a version, so finding no row at that version here counts as corrupt
                // and throws.
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) throw InvalidOverlay();
                // The journal columns come from a LEFT JOIN, so RequireJournalEvidence checks them
                // before any of them are read.
                RequireJournalEvidence(reader);
                // Ordinal 17 is o.state and 18 is j.transport_state. Ordinals 43 and 44 below are
                // c.claim_state and c.released_at_utc.
                var state = reader.GetString(17);
                var transportState = reader.GetString(18);
                // The claim lifecycle must fit the transport state. A canonicalized entry also
                // needs an acked journal row, and an active one needs a visible transport state.
                if (!HasValidClaimLifecycle(reader.GetString(43), reader.IsDBNull(44) ? null : reader.GetString(44), transportState) ||
                    (state == "canonicalized" && transportState != "acked") ||
                    (state == "active" && !IsVisibleTransportState(transportState)))
                    throw InvalidOverlay();
                entry = ReadEntry(reader, transportState);
                // The entry must sit exactly at the chosen version with its previous version one
                // lower; for example, resulting 5 needs previous 4. It must also be a payment
                // command, and a second row makes the whole read fail.
                if (entry.ResultingAggregateVersion != resultingVersion.Value ||
                    entry.PreviousAggregateVersion != resultingVersion.Value - 1 ||
                    entry.CommandType is not ("payment.manual-created" or "payment.cash-created") ||
                    await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) throw InvalidOverlay();
            }

            // The protected command is read inside the same transaction before the commit, so the
            // entry and its command come from one view.
            var command = await ReadExactProtectedCommandAsync(connection, transaction, entry, cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new(entry, command);
        }
        catch
        {
            // CancellationToken.None keeps a cancelled caller token from skipping the rollback.
            // The original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Uses the caller's transaction. It first takes the current projection for this exact refund
    /// operation with complete claim bundles required, and falls back to retired history only when
    /// that yields nothing. SingleOrDefault throws if the projection returns more than one row.
    /// </summary>
    internal async Task<HybridEdgeAggregateOverlayEntryV2?> ReadExactCurrentRefundEntryAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderId,
        string operationId,
        CancellationToken cancellationToken)
    {
        // Filtering by operationId inside ReadProjectionScopeAsync narrows the scope to at most
        // one expected entry.
        var current = (await ReadProjectionScopeAsync(
            connection, transaction, businessId, nodeId, "order",
            orderId, cancellationToken, requireCompleteClaimBundle: true,
            operationId: operationId).ConfigureAwait(false)).SingleOrDefault();
        return current ?? await ReadExactRetiredOrderRefundHistoryEntryInTransactionAsync(
            connection, transaction, businessId, nodeId, orderId, operationId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Finds the refund entry the same way as ReadExactCurrentRefundEntryAsync, then proves it
    /// belongs to this command before returning the local current base stored in its payload. It
    /// returns null when neither the current projection nor retired history holds the operation.
    /// </summary>
    internal async Task<PosOrderRefundRuntimeCurrentState?> ReadExactRefundLocalCurrentBaseAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        CancellationToken cancellationToken)
    {
        // The predicate on OperationId guards the current-projection result, and retired history
        // is consulted only when that gives null.
        var history = (await ReadProjectionScopeAsync(
            connection, transaction, command.BusinessId, command.NodeId, command.AggregateType, command.AggregateId,
            cancellationToken, requireCompleteClaimBundle: true,
            operationId: command.OperationId).ConfigureAwait(false)).SingleOrDefault(value => value.OperationId == command.OperationId) ??
            await ReadExactRetiredOrderRefundHistoryEntryInTransactionAsync(
                connection, transaction, command.BusinessId, command.NodeId, command.AggregateId, command.OperationId,
                cancellationToken).ConfigureAwait(false);
        if (history is null) return null;
        // The entry must be an order refund whose command hash equals the command's canonical
        // SHA-256 and whose previous version equals the command's expected version. Any mismatch
        // throws rather than returning a base.
        if (history.CommandType != "order.refunded" ||
            history.CommandSha256 != command.ComputeCanonicalSha256() ||
            history.PreviousAggregateVersion != command.ExpectedAggregateVersion ||
            history.PayloadKind != "pos-order-refund-v1") throw InvalidOverlay();
        var overlay = HybridEdgePosOrderRefundOverlayV2.Parse(history.GetCanonicalPayloadJsonUtf8());
        // The parsed payload must repeat the operation, command hash, kernel result hash and order
        // id already held by the entry and command.
        if (overlay.OperationId != command.OperationId || overlay.CommandSha256 != history.CommandSha256 ||
            overlay.KernelResultSha256 != history.ResultSha256 || overlay.OrderStableSyncId != command.AggregateId)
            throw InvalidOverlay();
        return overlay.LocalCurrentBase;
    }

    /// <summary>
    /// Returns the single retired-history entry for one refund operation, or null, using the
    /// caller's connection and transaction.
    /// </summary>
    internal async Task<HybridEdgeAggregateOverlayEntryV2?> ReadExactRetiredOrderRefundHistoryEntryInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        string operationId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ValidateScope(businessId, nodeId, "order", orderStableSyncId);
        // The transaction must belong to this open connection. The operationId must be a non-empty
        // GUID in lowercase D form, because ToString("D") emits lowercase and the round-trip
        // comparison rejects uppercase hex, braces or other layouts.
        if (transaction.Connection != connection || connection.State != ConnectionState.Open ||
            !Guid.TryParseExact(operationId, "D", out var parsed) || parsed == Guid.Empty ||
            operationId != parsed.ToString("D")) throw InvalidOverlay();
        // At most one retired-history source is returned for an exact refund operation.
        var retired = await ReadProjectionScopeAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            "order",
            orderStableSyncId,
            cancellationToken,
            false,
            null,
            null,
            null,
            null,
            false,
            operationId).ConfigureAwait(false);
        // More than one retired row for a single operation throws instead of picking one.
        if (retired.Count > 1) throw InvalidOverlay();
        return retired.Count == 1 ? retired[0] : null;
    }

    /// <summary>
    /// Fetches one page of retirement candidates on the caller's transaction. The cutoff is
    /// formatted through FormatNow, belowSequence is null on the first page and acts as the paging
    /// cursor after that, and the retired-marker key prefix is bound for the query.
    /// </summary>
    internal async Task<IReadOnlyList<HybridEdgeStockRetirementCandidateV1>> ReadStockRetirementCandidatesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        DateTimeOffset ackedBeforeUtc,
        long? belowSequence,
        int limit,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = StockRetirementCandidatesSql;
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$nodeId", nodeId);
        AddParameter(command, "$ackedBeforeUtc", FormatNow(ackedBeforeUtc));
        AddParameter(command, "$belowSequence", belowSequence);
        AddParameter(command, "$limit", limit);
        AddParameter(command, "$prefix", "hybrid_edge_retired_stock_op_v1:");
        var result = new List<HybridEdgeStockRetirementCandidateV1>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Each row is read as a string, a 64-bit integer and three strings, in the order of the
        // candidate record's constructor.
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            result.Add(new(reader.GetString(0), reader.GetInt64(1), reader.GetString(2),
                reader.GetString(3), reader.GetString(4)));
        return result;
    }

    /// <summary>
    /// Lists every active overlay of the three stock aggregate types for this business and node.
    /// </summary>
    internal async Task<IReadOnlyList<HybridEdgeActiveStockRowV1>> ReadActiveStockRowsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // COALESCE turns a missing journal row into an empty transport state rather than DBNull,
        // so GetString(5) cannot fail on it.
        command.CommandText = """
            SELECT o.operation_id, o.local_sequence, o.aggregate_type, o.aggregate_id,
                   o.resulting_aggregate_version, COALESCE(j.transport_state, '')
            FROM hybrid_edge_aggregate_overlays AS o
            LEFT JOIN hybrid_edge_command_v2_journal AS j ON j.operation_id = o.operation_id
            WHERE o.business_id = $businessId AND o.node_id = $nodeId
              AND o.aggregate_type IN ('order-item-inventory', 'inventory-item', 'purchase-document')
              AND o.state = 'active'
            """;
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$nodeId", nodeId);
        var rows = new List<HybridEdgeActiveStockRowV1>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            rows.Add(new(reader.GetString(0), reader.GetInt64(1), reader.GetString(2),
                reader.GetString(3), reader.GetInt64(4), reader.GetString(5)));
        return rows;
    }

    /// <summary>
    /// Claim bundles for the whole aggregate are checked first. After that, the projection is read
    /// without the bundle requirement and filtered to the exact operation, type and id, and
    /// SingleOrDefault throws if two rows match.
    /// </summary>
    internal async Task<HybridEdgeAggregateOverlayEntryV2?> ReadVerifiedStockRowAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string aggregateType,
        string aggregateId,
        string operationId,
        CancellationToken cancellationToken)
    {
        await RequireCompleteClaimBundlesAsync(connection, transaction, businessId, nodeId,
            aggregateType, aggregateId, cancellationToken).ConfigureAwait(false);
        return (await ReadProjectionScopeAsync(connection, transaction, businessId, nodeId,
            aggregateType, aggregateId, cancellationToken, requireCompleteClaimBundle: false, operationId: operationId)
            .ConfigureAwait(false)).SingleOrDefault(row => row.OperationId == operationId &&
                row.AggregateType == aggregateType &&
                row.AggregateId == aggregateId);
    }

    /// <summary>
    /// Returns the verified terminal ACK for an operation, or null when it cannot be verified.
    /// </summary>
    internal async Task<HybridEdgeVerifiedCommandDispatchResponseV2?> TryReadVerifiedStockAckAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        CancellationToken cancellationToken)
    {
        try
        {
            return await HybridEdgeCommandJournalV2ProtectedTerminalAckReader.ReadExactAsync(
                connection,
                transaction,
                operationId,
                _database.TerminalAckResponseVerifierV2 ??
                    throw new InvalidDataException("The terminal ACK verifier is unavailable."),
                _journalProtector,
                cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            return null;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true when UnsentClaimAfterSql yields any row for this operation, business, node and
    /// local sequence.
    /// </summary>
    internal async Task<bool> HasUnsentStockClaimAfterAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string operationId,
        long localSequence,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = UnsentClaimAfterSql;
        AddParameter(command, "$operationId", operationId);
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$nodeId", nodeId);
        AddParameter(command, "$localSequence", localSequence);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteScalarAsync gives null only when the query returns no row.
        return value is not null;
    }

    /// <summary>
    /// Returns the highest journal local_sequence for a business and node. COALESCE makes a node
    /// with no journal rows return 0 instead of DBNull.
    /// </summary>
    internal static async Task<long> ReadJournalMaximumLocalSequenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COALESCE(MAX(local_sequence), 0) FROM hybrid_edge_command_v2_journal WHERE business_id = $businessId AND node_id = $nodeId";
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$nodeId", nodeId);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rechecks a candidate inside the write transaction. Its journal row must be acked with a set
    /// ACK time and the exact response hash. The operation must also have at least one active stock
    /// overlay, no stock overlay in any other state, and no canonicalization row. Any failed
    /// condition means no row and false.
    /// </summary>
    internal static async Task<bool> RecheckStockRetirementAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string operationId,
        string responseSha256,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT 1 FROM hybrid_edge_command_v2_journal AS j
            WHERE j.operation_id = $operationId AND j.business_id = $businessId AND j.node_id = $nodeId
              AND j.transport_state = 'acked' AND j.response_sha256 = $responseSha256
              AND j.acked_at_utc IS NOT NULL
              AND EXISTS (SELECT 1 FROM hybrid_edge_aggregate_overlays AS o
                          WHERE o.operation_id = j.operation_id
                            AND o.aggregate_type IN ('order-item-inventory', 'inventory-item', 'purchase-document')
                            AND o.state = 'active')
              AND NOT EXISTS (SELECT 1 FROM hybrid_edge_aggregate_overlays AS o
                              WHERE o.operation_id = j.operation_id
                                AND o.aggregate_type IN ('order-item-inventory', 'inventory-item', 'purchase-document')
                                AND o.state <> 'active')
              AND NOT EXISTS (SELECT 1 FROM hybrid_edge_aggregate_overlay_canonicalizations AS canon
                              WHERE canon.operation_id = j.operation_id)
            """;
        AddParameter(command, "$operationId", operationId);
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$nodeId", nodeId);
        AddParameter(command, "$responseSha256", responseSha256);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return value is not null;
    }

    /// <summary>
    /// Upserts the retired marker under the operation's key, stamped with nowUtc.
    /// </summary>
    internal static async Task<bool> WriteRetiredStockMarkerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        string valueJson,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // An existing marker is overwritten only when its stored value is not valid JSON or its
        // responseSha256 differs; IS NOT also treats NULL against a value as different. When the
        // hash is unchanged no row is touched.
        command.CommandText = """
            INSERT INTO local_node_metadata(key, value, updated_at_utc) VALUES ($key, $value, $now)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at_utc = excluded.updated_at_utc
            WHERE NOT json_valid(local_node_metadata.value) OR
                  json_extract(local_node_metadata.value, '$.responseSha256') IS NOT
                  json_extract(excluded.value, '$.responseSha256')
            """;
        AddParameter(command, "$key", HybridEdgeRetiredStockLinesV1.Key(operationId));
        AddParameter(command, "$value", valueJson);
        AddParameter(command, "$now", FormatNow(nowUtc));
        var changed = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // A rewrite carrying the same response hash changes zero rows and returns false, so the
        // caller counts only new or changed markers.
        return changed > 0;
    }

    /// <summary>
    /// Deletes up to limit marker rows whose operation id, taken from the key suffix, no longer has
    /// a journal row. It returns the number of rows deleted.
    /// </summary>
    internal static async Task<int> DeleteOrphanRetiredStockMarkersAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int limit,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The key range runs from the prefix up to the same text with ';' in place of the final
        // ':'. Since ';' is the next character after ':', the range covers exactly the keys that
        // start with the prefix. The prefix is 32 characters long, so substr starting at 33 yields
        // the operation id.
        command.CommandText = """
            DELETE FROM local_node_metadata WHERE key IN (
                SELECT m.key FROM local_node_metadata AS m
                WHERE m.key >= $prefix AND m.key < $prefixUpper
                  AND NOT EXISTS (SELECT 1 FROM hybrid_edge_command_v2_journal AS j
                                  WHERE j.operation_id = substr(m.key, $prefixLength + 1))
                LIMIT $limit)
            """;
        AddParameter(command, "$prefix", "hybrid_edge_retired_stock_op_v1:");
        AddParameter(command, "$prefixUpper", "hybrid_edge_retired_stock_op_v1;");
        AddParameter(command, "$prefixLength", "hybrid_edge_retired_stock_op_v1:".Length);
        AddParameter(command, "$limit", limit);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
    /// <summary>An acked stock operation is settled this long after Cloud acknowledged it.</summary>
    internal static readonly TimeSpan StockRetirementSettleAge = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Each candidate page holds at most 32 rows. With 16 pages, one run examines at most 512
    /// candidates, and the same 32 also caps orphan deletions per run.
    /// </summary>
    private const int StockRetirementPageSize = 32;
    private const int StockRetirementMaximumPages = 16;

    /// <summary>
    /// One retirement run over this node's settled stock operations, while settled stock line
    /// retirement is on: an operation acked with a verifiable response, not canonicalized and
    /// with no later unsent claim on its aggregates gets a retired marker naming that response;
    /// its lines leave stock walks whose Cloud source was captured after the acknowledgement.
    /// Markers whose operation left the journal are dropped. Returns the number retired.
    /// </summary>
    internal async Task<int> RetireSettledStockLinesAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken)
    {
        // When retirement is off, this returns 0 without opening a connection.
        if (!_database.RetiredStockLines.IsActive)
        {
            return 0;
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // A non-deferred transaction takes the write lock at the start. The checks and marker
        // writes in this run then see no concurrent writer between them.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            // Now is captured once. It sets the cutoff, for example 12:00 gives 11:50, and it
            // stamps every marker written in this run.
            var now = _timeProvider.GetUtcNow();
            var retired = 0;
            // The active stock rows are loaded lazily on the first candidate that passes all
            // checks, then reused. This run writes only to local_node_metadata, so the overlay
            // rows do not change during it.
            IReadOnlyList<HybridEdgeActiveStockRowV1>? activeRows = null;
            long? belowSequence = null;
            for (var page = 0; page < StockRetirementMaximumPages; page++)
            {
                var candidates = await ReadStockRetirementCandidatesAsync(connection, transaction, businessId, nodeId,
                    now - StockRetirementSettleAge, belowSequence, StockRetirementPageSize, cancellationToken).ConfigureAwait(false);
                foreach (var candidate in candidates)
                {
                    // Any one of three conditions skips a candidate: its ACK cannot be verified, a
                    // later unsent claim exists, or the in-transaction recheck fails. Evaluation
                    // stops at the first condition that skips.
                    if (await TryReadVerifiedStockAckAsync(connection, transaction, candidate.OperationId, cancellationToken)
                            .ConfigureAwait(false) is null
                        || await HasUnsentStockClaimAfterAsync(connection, transaction, businessId, nodeId,
                            candidate.OperationId, candidate.LocalSequence, cancellationToken).ConfigureAwait(false)
                        || !await RecheckStockRetirementAsync(connection, transaction, businessId, nodeId,
                            candidate.OperationId, candidate.ResponseSha256, cancellationToken).ConfigureAwait(false))
                    {
                        continue;
                    }

                    activeRows ??= await ReadActiveStockRowsAsync(connection, transaction, businessId, nodeId, cancellationToken)
                        .ConfigureAwait(false);
                    // The marker records the response hash, uses that same hash as the source
                    // generation id, and takes the ACK time as the capture time. Its lines list
                    // every active stock row of this operation with its aggregate and resulting
                    // version.
                    var marker = System.Text.Json.JsonSerializer.Serialize(new
                    {
                        responseSha256 = candidate.ResponseSha256,
                        sourceGenerationId = candidate.ResponseSha256,
                        sourceCapturedAtUtc = candidate.AckedAtUtc,
                        lines = activeRows
                            .Where(row => string.Equals(row.OperationId, candidate.OperationId, StringComparison.Ordinal))
                            .Select(row => new
                            {
                                aggregateType = row.AggregateType,
                                aggregateId = row.AggregateId,
                                resultingAggregateVersion = row.ResultingAggregateVersion,
                            })
                            .ToArray(),
                    });
                    // Only a marker that was inserted or actually changed increments the count.
                    if (await WriteRetiredStockMarkerAsync(connection, transaction, candidate.OperationId, marker, now,
                            cancellationToken).ConfigureAwait(false))
                    {
                        retired++;
                    }
                }

                // A page shorter than the page size means there are no more candidates. For
                // example, 20 rows stops the loop after that page.
                if (candidates.Count < StockRetirementPageSize)
                {
                    break;
                }

                // The last candidate's local sequence becomes the cursor for the next page.
                belowSequence = candidates[^1].LocalSequence;
            }

            // Orphan cleanup runs in the same transaction, so its deletions commit or roll back
            // together with the new markers.
            await DeleteOrphanRetiredStockMarkersAsync(connection, transaction, StockRetirementPageSize, cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return retired;
        }
        catch
        {
            // The rollback undoes every marker written in this run before the exception is
            // rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}

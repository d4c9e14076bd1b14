/*
 * Stores and reads back protected read-only projections of external marketplace orders in a local
 * SQLite table, keyed by business, node and order. ApplyAsync checks the caller against the
 * database's validated runtime binding, checks that the envelope's canonical JSON graph carries
 * the same identifiers and that the envelope hash agrees, protects the graph and inserts it inside
 * an immediate transaction, accepting an identical re-delivery as a replay. ReadLatestAsync and
 * ReadLatestAllAsync share ReadLatestCoreAsync, which takes the highest order version per order,
 * rechecks the key id and stored hashes, unprotects the graph and verifies its canonical hash
 * before returning it. MapToPosOpenOrderSnapshot turns a returned overlay's JSON graph into a POS
 * open-order snapshot, and HasProjectionAsync only tests whether a row exists. Plaintext and
 * protected buffers are zeroed once each step is done with them, and the explicit checks all fail
 * through the same InvalidDataException from Invalid.
 */
using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Instances keep no per-call state beyond the database service and the protector, so each public
/// method opens its own connection and transaction, except that HasProjectionAsync can use one the
/// caller supplies.
/// </summary>
internal sealed class HybridEdgeExternalOrderProjectionOverlayStoreV1 {
    /// <summary>
    /// Must appear verbatim as the graph's projectionKind and is also placed into every protection
    /// context, so changing it rejects graphs carrying the old value and changes the context handed
    /// to the protector for rows already stored.
    /// </summary>
    internal const string ProjectionKind = "external-marketplace-order-read-v1";
    /// <summary>
    /// These two constants go only into the protection context; reads rebuild that context with the
    /// same constants, so they must stay equal to the values used when the rows were written.
    /// </summary>
    private const string AggregateType = "external-order-read";
    private const string CommandType = "external-order.projected";
    private readonly LocalNodeDatabaseService _database;
    private readonly IHybridEdgeAggregateOverlayProtectorV2 _protector;

    /// <summary>
    /// A null protector falls back to a new HybridEdgeAggregateOverlayProtectorV2, while a null
    /// database throws at once.
    /// </summary>
    internal HybridEdgeExternalOrderProjectionOverlayStoreV1(
        LocalNodeDatabaseService database,
        IHybridEdgeAggregateOverlayProtectorV2? protector = null) {
        _database = database ??
                    throw new ArgumentNullException(nameof(database));
        _protector = protector ?? new HybridEdgeAggregateOverlayProtectorV2();
    }

    /// <summary>
    /// Validates, protects and stores one projection envelope, returning whether it was applied,
    /// applied behind a newer stored version, or replayed. appliedAtUtc must be a non-default value
    /// with a zero offset, and the business and node must equal the database's validated runtime
    /// binding.
    /// </summary>
    internal async Task<HybridEdgeExternalOrderProjectionApplyResultV1>
        ApplyAsync(
            int expectedBusinessId,
            string expectedNodeId,
            ReadOnlyMemory<byte> canonicalEnvelope,
            DateTimeOffset appliedAtUtc,
            CancellationToken cancellationToken
        ) {
        cancellationToken.ThrowIfCancellationRequested();
        var runtime = _database
            .ResolveValidatedProjectionRuntimeBinding();
        // Business ids of zero or below are rejected outright; node ids compare ordinally, so a
        // difference in letter case fails.
        if (expectedBusinessId <= 0 ||
            expectedBusinessId != runtime.BusinessId ||
            !string.Equals(
                expectedNodeId,
                runtime.NodeId,
                StringComparison.Ordinal
            ) ||
            appliedAtUtc == default ||
            appliedAtUtc.Offset != TimeSpan.Zero)
            throw Invalid();

        // The parsed envelope's own business id is checked again, so a well-formed envelope for
        // another business cannot be stored under this one.
        var projection =
            HybridEdgeExternalOrderProjectionEnvelopeV1
                .Parse(canonicalEnvelope.Span);
        if (projection.BusinessId != expectedBusinessId)
            throw Invalid();

        // The graph and the two buffers below are zeroed in the finally block; the buffers start
        // as empty arrays, so zeroing is harmless when a check throws before they are filled.
        var graph = projection.GetCanonicalGraphUtf8();
        var canonicalCopy = Array.Empty<byte>();
        var protectedGraph = Array.Empty<byte>();
        try {
            // Rejects the envelope when the graph's identifiers disagree with the envelope fields,
            // before any hashing, protection or database work.
            ValidateGraphBinding(projection, graph);
            // The hash is taken over the exact bytes supplied and must equal the hash the parsed
            // projection computes for its canonical form, or the envelope is refused.
            canonicalCopy = canonicalEnvelope.ToArray();
            var envelopeSha256 =
                HybridEdgeCommandTransportGuardV1.ComputeSha256(
                    canonicalCopy
                );
            if (!FixedSha(
                    envelopeSha256,
                    projection.ComputeCanonicalSha256()
                ))
                throw Invalid();

            // The context comes from envelope fields plus the envelope hash; ExistingIsExactAsync
            // and ReadLatestCoreAsync rebuild the same values to unprotect the stored graph.
            var context = CreateProtectionContext(
                projection,
                expectedNodeId,
                envelopeSha256
            );
            protectedGraph =
                _protector.Protect(graph, context);
            // The lowercase hex SHA-256 of the protected bytes is stored beside them, so reads can
            // detect a changed blob before calling Unprotect.
            var protectedGraphSha256 = Sha(protectedGraph);

            await using var connection = await _database
                .OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
            // deferred: false starts the transaction with the write lock already taken, so the
            // version read, the insert and the duplicate check below see no interleaved writer
            // from another connection.
            await using var transaction =
                connection.BeginTransaction(
                    deferred: false
                );
            try {
                // The schema migration runs inside the same transaction, so a failed apply also
                // rolls back any schema change it made.
                await HybridEdgeExternalOrderProjectionOverlayMigrationV1
                    .ApplyCurrentSchemaAsync(
                        connection,
                        transaction,
                        cancellationToken
                    ).ConfigureAwait(false);
                // Read before the insert so the maximum covers only rows stored earlier; null
                // means this order had no row yet.
                var previousMaximumVersion =
                    await ReadMaximumVersionAsync(
                        connection,
                        transaction,
                        expectedBusinessId,
                        expectedNodeId,
                        projection.OrderStableSyncId,
                        cancellationToken
                    ).ConfigureAwait(false);
                // False when INSERT OR IGNORE skipped the row because of a constraint conflict.
                var inserted = await InsertAsync(
                        connection,
                        transaction,
                        projection,
                        expectedNodeId,
                        envelopeSha256,
                        _protector.KeyId,
                        protectedGraphSha256,
                        protectedGraph,
                        appliedAtUtc,
                        cancellationToken
                    ).ConfigureAwait(false);
                // A skipped insert is accepted only as a byte-for-byte replay of the row stored
                // under the same projection_id; any difference, or a conflict with no such row,
                // throws and rolls back.
                if (!inserted &&
                    !await ExistingIsExactAsync(
                        connection,
                        transaction,
                        projection,
                        expectedNodeId,
                        envelopeSha256,
                        graph,
                        cancellationToken
                    ).ConfigureAwait(false))
                    throw Invalid();
                // The commit comes before the result is built, so a returned result always
                // describes data that is stored.
                await transaction.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);

                // A duplicate projection_id wins over the version check. A new row counts as out
                // of order only when a strictly higher version of the same order was stored
                // earlier. For example, if versions 3 and 5 are stored and 4 arrives, the result
                // is AppliedOutOfOrder. An equal version with a different projection_id is
                // Applied.
                var disposition =
                    !inserted
                        ? HybridEdgeExternalOrderProjectionApplyDispositionV1.Replayed
                        : previousMaximumVersion is not null &&
                          previousMaximumVersion.Value > projection.OrderVersion
                            ? HybridEdgeExternalOrderProjectionApplyDispositionV1.AppliedOutOfOrder
                            : HybridEdgeExternalOrderProjectionApplyDispositionV1.Applied;
                return new HybridEdgeExternalOrderProjectionApplyResultV1(
                    disposition,
                    projection.ProjectionId,
                    projection.OperationId,
                    projection.OrderStableSyncId,
                    projection.OrderVersion,
                    projection.CanonicalGraphSha256,
                    envelopeSha256,
                    appliedAtUtc
                );
            } catch {
                // Rollback uses CancellationToken.None so a cancelled call still rolls back, and
                // the original exception is rethrown unchanged.
                await transaction.RollbackAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                throw;
            }
        } finally {
            CryptographicOperations.ZeroMemory(graph);
            CryptographicOperations.ZeroMemory(canonicalCopy);
            CryptographicOperations.ZeroMemory(protectedGraph);
        }
    }

    /// <summary>
    /// Returns the highest-version overlay for one order, or null when none is stored; the empty
    /// GUID is rejected along with a business or node that differs from the runtime binding.
    /// </summary>
    internal async Task<HybridEdgeExternalOrderProjectionReadOverlayV1?>
        ReadLatestAsync(
            int businessId,
            string nodeId,
            Guid orderStableSyncId,
            CancellationToken cancellationToken
        ) {
        var runtime = _database
            .ResolveValidatedProjectionRuntimeBinding();
        if (businessId <= 0 ||
            businessId != runtime.BusinessId ||
            !string.Equals(
                nodeId,
                runtime.NodeId,
                StringComparison.Ordinal
            ) ||
            orderStableSyncId == Guid.Empty)
            throw Invalid();

        await using var connection = await _database
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // A deferred transaction takes no write lock up front; it is committed on success and
        // rolled back on failure, like the write path.
        await using var transaction =
            connection.BeginTransaction(deferred: true);
        try {
            var value = await ReadLatestCoreAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                cancellationToken
            ).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
            return value;
        } catch {
            await transaction
                .RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Returns the latest overlay for each order stored for the business and node, in the text
    /// order of order_stable_sync_id, or an empty list when none exist.
    /// </summary>
    internal async Task<IReadOnlyList<
            HybridEdgeExternalOrderProjectionReadOverlayV1
        >>
        ReadLatestAllAsync(
            int businessId,
            string nodeId,
            CancellationToken cancellationToken
        ) {
        var runtime = _database
            .ResolveValidatedProjectionRuntimeBinding();
        if (businessId <= 0 ||
            businessId != runtime.BusinessId ||
            !string.Equals(
                nodeId,
                runtime.NodeId,
                StringComparison.Ordinal
            ))
            throw Invalid();

        await using var connection = await _database
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction =
            connection.BeginTransaction(deferred: true);
        try {
            var orderIds = new List<Guid>();
            await using (var command = connection.CreateCommand()) {
                command.Transaction = transaction;
                command.CommandText = """
                    SELECT DISTINCT order_stable_sync_id
                    FROM hybrid_edge_external_order_projection_read_overlays_v1
                    WHERE business_id = $businessId
                      AND node_id = $nodeId
                    ORDER BY order_stable_sync_id
                    LIMIT 1025;
                    """;
                command.Parameters.AddWithValue(
                    "$businessId",
                    businessId
                );
                command.Parameters.AddWithValue("$nodeId", nodeId);
                await using var reader = await command
                    .ExecuteReaderAsync(cancellationToken)
                    .ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken)
                           .ConfigureAwait(false))
                    orderIds.Add(ParseGuid(reader.GetString(0)));
            }
            // The query fetched at most 1025 ids, one past the cap, so reaching 1025 proves more
            // than 1024 distinct orders exist without reading them all, and the call fails.
            if (orderIds.Count > 1024)
                throw Invalid();

            var overlays = new List<
                HybridEdgeExternalOrderProjectionReadOverlayV1
            >(orderIds.Count);
            // Every per-order read shares the transaction, so the ids and the rows read for them
            // come from one snapshot; a listed id with no row is treated as invalid.
            foreach (var orderId in orderIds) {
                var overlay = await ReadLatestCoreAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderId,
                    cancellationToken
                ).ConfigureAwait(false) ?? throw Invalid();
                overlays.Add(overlay);
            }
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
            return overlays.AsReadOnly();
        } catch {
            await transaction
                .RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Builds a POS open-order snapshot from the overlay's canonical JSON graph; the graph hash,
    /// order id and version come from the overlay rather than the graph. Order totals are taken as
    /// stored and not recomputed from the items, and JSON, argument, format, invalid-operation and
    /// overflow errors are rewrapped as InvalidDataException.
    /// </summary>
    internal static PosOpenOrderSnapshot
        MapToPosOpenOrderSnapshot(
            HybridEdgeExternalOrderProjectionReadOverlayV1 overlay
        ) {
        ArgumentNullException.ThrowIfNull(overlay);
        var source = overlay.CanonicalGraphUtf8;
        try {
            using var document = JsonDocument.Parse(source);
            var root = document.RootElement;
            var order = root.GetProperty("order");
            var delivery = order.GetProperty("delivery");
            var items = order.GetProperty("items")
                .EnumerateArray()
                .Select(item => {
                    // quantity is both stored and used as a divisor: extraCharge is turned into a
                    // per-unit value, e.g. 3.00 over quantity 2 gives 1.50, and a zero or negative
                    // quantity gives 0 instead of dividing.
                    var quantity = item.GetProperty("quantity").GetDecimal();
                    // The option surcharge is the sum of every option's extraPrice, e.g. options
                    // at 0.50 and 1.25 give 1.75; an empty options array gives 0.
                    var selectedOptionExtra = item
                        .GetProperty("options")
                        .EnumerateArray()
                        .Sum(option => option.GetProperty("extraPrice")
                            .GetDecimal());
                    return new PosOpenOrderItemSnapshot(
                        item.GetProperty("stableSyncId")
                            .GetGuid()
                            .ToString("D"),
                        quantity,
                        item.GetProperty("quantityPaid").GetDecimal(),
                        item.GetProperty("totalPrice").GetDecimal(),
                        RequiredString(item, "status"),
                        RequiredString(item, "preparationStatus"),
                        item.GetProperty("workflowBypassed").GetBoolean(),
                        null,
                        RequiredString(item, "productName"),
                        null,
                        OptionalString(item, "variantName"),
                        [],
                        item.GetProperty("unitPrice").GetDecimal(),
                        selectedOptionExtra,
                        OptionalString(item, "notes"),
                        item.GetProperty("createdAtUtc").GetDateTimeOffset(),
                        null,
                        quantity > 0m
                            ? item.GetProperty("extraCharge")
                                .GetDecimal() / quantity
                            : 0m,
                        item.GetProperty("version").GetInt64(),
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        false,
                        null
                    );
                }).ToImmutableArray();
            return new PosOpenOrderSnapshot(
                overlay.CanonicalGraphSha256,
                overlay.OrderStableSyncId.ToString("D"),
                overlay.OrderVersion,
                    null,
                RequiredString(order, "type"),
                RequiredString(order, "status"),
                RequiredString(order, "currency"),
                order.GetProperty("totalAmount").GetDecimal(),
                order.GetProperty("discountAmount").GetDecimal(),
                order.GetProperty("taxAmount").GetDecimal(),
                order.GetProperty("finalAmount").GetDecimal(),
                order.GetProperty("amountPaid").GetDecimal(),
                order.GetProperty("amountDue").GetDecimal(),
                order.GetProperty("changeAmount").GetDecimal(),
                order.GetProperty("isPrePaid").GetBoolean(),
                OptionalString(delivery, "status"),
                delivery.GetProperty("workflowBypassed").GetBoolean(),
                order.GetProperty("isPrePaid").GetBoolean(),
                false,
                false,
                items,
                false
            );
        } catch (InvalidDataException) {
            // InvalidDataException from RequiredString or OptionalString passes through as it is
            // instead of being wrapped a second time.
            throw;
        } catch (Exception error)
            when (error is JsonException or ArgumentException
                      or FormatException or InvalidOperationException
                      or OverflowException) {
            // The original parsing error is kept as the inner exception.
            throw new InvalidDataException(
                "The external-order canonical read graph is invalid.",
                error
            );
        }
    }

    /// <summary>
    /// Reports whether any row exists for the order. Connection and transaction must be both
    /// supplied or both null; when both are null a connection is opened for this call alone, while
    /// a supplied connection is left open for the caller.
    /// </summary>
    internal async Task<bool> HasProjectionAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        int businessId,
        string nodeId,
        Guid orderStableSyncId,
        CancellationToken cancellationToken
    ) {
        var runtime =
            _database.ResolveValidatedProjectionRuntimeBinding();
        if (businessId <= 0 ||
            businessId != runtime.BusinessId ||
            !string.Equals(
                nodeId,
                runtime.NodeId,
                StringComparison.Ordinal
            ) ||
            orderStableSyncId == Guid.Empty ||
            (connection is null) != (transaction is null))
            throw Invalid();

        // owned is set only when this method opened the connection, and only that connection is
        // disposed in the finally block.
        var owned = connection is null
            ? await _database.OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false)
            : null;
        try {
            await using var command =
                (connection ?? owned!).CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                SELECT 1
                FROM hybrid_edge_external_order_projection_read_overlays_v1
                WHERE business_id = $businessId
                  AND node_id = $nodeId
                  AND order_stable_sync_id = $orderStableSyncId
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$businessId", businessId);
            command.Parameters.AddWithValue("$nodeId", nodeId);
            command.Parameters.AddWithValue(
                "$orderStableSyncId",
                orderStableSyncId.ToString("D")
            );
            var value = await command.ExecuteScalarAsync(
                cancellationToken
            ).ConfigureAwait(false);
            // ExecuteScalarAsync yields null when the query returns no row, so a non-null value
            // means at least one row matched.
            return value is not null;
        } finally {
            if (owned is not null)
                await owned.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the top row for one order inside the caller's transaction, checks it against the
    /// request and the current protector key, unprotects the graph, and returns it only when its
    /// recomputed canonical hash equals the stored one; returns null when no row exists.
    /// </summary>
    private async Task<
        HybridEdgeExternalOrderProjectionReadOverlayV1?
    >
        ReadLatestCoreAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            Guid orderStableSyncId,
            CancellationToken cancellationToken
        ) {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Rows sort by order_version descending and then by projection_id descending as text, so
        // two rows sharing the top version resolve to the larger projection_id string.
        command.CommandText = """
            SELECT projection_id, operation_id, business_id, node_id,
                   channel, external_operation_id, order_stable_sync_id,
                   order_version, canonical_graph_sha256,
                   canonical_envelope_sha256, protection_key_id,
                   protected_graph_sha256, protected_graph_blob,
                   committed_at_utc, applied_at_utc
            FROM hybrid_edge_external_order_projection_read_overlays_v1
            WHERE business_id = $businessId
              AND node_id = $nodeId
              AND order_stable_sync_id = $orderStableSyncId
            ORDER BY order_version DESC, projection_id DESC
            LIMIT 2;
            """;
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue("$nodeId", nodeId);
        command.Parameters.AddWithValue(
            "$orderStableSyncId",
            orderStableSyncId.ToString("D")
        );
        // SequentialAccess streams the columns in order, which is why every column is read in
        // ascending index order before any check runs.
        await using var reader = await command.ExecuteReaderAsync(
            CommandBehavior.SequentialAccess,
            cancellationToken
        ).ConfigureAwait(false);
        // No matching row returns null before any column is read.
        if (!await reader.ReadAsync(cancellationToken)
                .ConfigureAwait(false))
            return null;
        var projectionId = ParseGuid(reader.GetString(0));
        var operationId = ParseGuid(reader.GetString(1));
        var rowBusinessId = reader.GetInt32(2);
        var rowNodeId = reader.GetString(3);
        var channel = reader.GetString(4);
        var externalOperationId = reader.GetString(5);
        var rowOrderStableSyncId = ParseGuid(reader.GetString(6));
        var orderVersion = reader.GetInt64(7);
        var graphSha256 = reader.GetString(8);
        var envelopeSha256 = reader.GetString(9);
        var protectionKeyId = reader.GetString(10);
        var protectedGraphSha256 = reader.GetString(11);
        var protectedGraph = reader.GetFieldValue<byte[]>(12);
        var committedAtUtc = ParseTimestamp(reader.GetString(13));
        var appliedAtUtc = ParseTimestamp(reader.GetString(14));
        try {
            // A row whose protection_key_id differs from the current protector's KeyId is rejected
            // rather than unprotected, as is a blob whose hash no longer matches
            // protected_graph_sha256.
            if (rowBusinessId != businessId ||
                !string.Equals(
                    rowNodeId,
                    nodeId,
                    StringComparison.Ordinal
                ) ||
                rowOrderStableSyncId != orderStableSyncId ||
                !string.Equals(
                    protectionKeyId,
                    _protector.KeyId,
                    StringComparison.Ordinal
                ) ||
                !FixedSha(Sha(protectedGraph), protectedGraphSha256))
                throw Invalid();

            // The context is rebuilt from the row's columns with the requested business and node,
            // which the check above has already tied to the row.
            var context = CreateProtectionContext(
                projectionId,
                operationId,
                businessId,
                nodeId,
                rowOrderStableSyncId,
                orderVersion,
                graphSha256,
                envelopeSha256
            );
            var canonical = _protector.Unprotect(
                protectedGraph,
                context
            );
            try {
                // The unprotected plaintext's canonical SHA-256 hex must equal
                // canonical_graph_sha256, catching a row whose graph and recorded hash disagree.
                if (!FixedSha(
                        CanonicalJsonV1.ComputeSha256Hex(canonical),
                        graphSha256
                    ))
                    throw Invalid();
                // canonical.ToArray() gives the overlay its own array, so the unprotected buffer
                // can be zeroed on return; the overlay's copy is left for the caller.
                return new HybridEdgeExternalOrderProjectionReadOverlayV1(
                    projectionId,
                    operationId,
                    businessId,
                    nodeId,
                    channel,
                    externalOperationId,
                    rowOrderStableSyncId,
                    orderVersion,
                    graphSha256,
                    envelopeSha256,
                    committedAtUtc,
                    appliedAtUtc,
                    canonical.ToArray()
                );
            } finally {
                CryptographicOperations.ZeroMemory(canonical);
            }
        } finally {
            CryptographicOperations.ZeroMemory(protectedGraph);
        }
    }

    /// <summary>
    /// Decides whether the row stored under the envelope's projection_id is an exact replay: every
    /// metadata column, both hashes and the key id must match, the blob must match its stored hash,
    /// and the unprotected graph must equal the incoming graph byte for byte. Returns false when no
    /// such row exists.
    /// </summary>
    private async Task<bool> ExistingIsExactAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeExternalOrderProjectionEnvelopeV1 projection,
        string nodeId,
        string envelopeSha256,
        byte[] expectedGraph,
        CancellationToken cancellationToken
    ) {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT operation_id, business_id, node_id, channel,
                   external_operation_id, order_stable_sync_id,
                   order_version, canonical_graph_sha256,
                   canonical_envelope_sha256, protection_key_id,
                   protected_graph_sha256, protected_graph_blob
            FROM hybrid_edge_external_order_projection_read_overlays_v1
            WHERE projection_id = $projectionId
            LIMIT 2;
            """;
        command.Parameters.AddWithValue(
            "$projectionId",
            projection.ProjectionId.ToString("D")
        );
        await using var reader = await command.ExecuteReaderAsync(
            CommandBehavior.SequentialAccess,
            cancellationToken
        ).ConfigureAwait(false);
        if (!await reader.ReadAsync(cancellationToken)
                .ConfigureAwait(false))
            return false;
        // The comparisons stop at the first mismatch, but the blob is still read afterwards so the
        // finally block can zero it.
        var metadataMatches =
            ParseGuid(reader.GetString(0)) == projection.OperationId &&
            reader.GetInt32(1) == projection.BusinessId &&
            string.Equals(
                reader.GetString(2),
                nodeId,
                StringComparison.Ordinal
            ) &&
            string.Equals(
                reader.GetString(3),
                projection.Channel,
                StringComparison.Ordinal
            ) &&
            string.Equals(
                reader.GetString(4),
                projection.ExternalOperationId,
                StringComparison.Ordinal
            ) &&
            ParseGuid(reader.GetString(5)) ==
            projection.OrderStableSyncId &&
            reader.GetInt64(6) == projection.OrderVersion &&
            FixedSha(
                reader.GetString(7),
                projection.CanonicalGraphSha256
            ) &&
            FixedSha(
                reader.GetString(8),
                envelopeSha256
            ) &&
            string.Equals(
                reader.GetString(9),
                _protector.KeyId,
                StringComparison.Ordinal
            );
        var protectedSha256 = reader.GetString(10);
        var protectedGraph = reader.GetFieldValue<byte[]>(11);
        try {
            if (!metadataMatches ||
                !FixedSha(Sha(protectedGraph), protectedSha256))
                return false;
            // The context comes from the incoming envelope; because every field it uses has just
            // matched the row, it equals the context used when the row was written.
            var context = CreateProtectionContext(
                projection,
                nodeId,
                envelopeSha256
            );
            var stored = _protector.Unprotect(
                protectedGraph,
                context
            );
            try {
                // FixedTimeEquals returns false for arrays of different lengths, so a graph of
                // another size is never treated as a replay.
                return CryptographicOperations.FixedTimeEquals(
                    stored,
                    expectedGraph
                );
            } finally {
                CryptographicOperations.ZeroMemory(stored);
            }
        } finally {
            CryptographicOperations.ZeroMemory(protectedGraph);
        }
    }

    /// <summary>
    /// Inserts one row with INSERT OR IGNORE and returns true only when exactly one row changed, so
    /// a conflict suppressed by OR IGNORE returns false rather than throwing. GUIDs are written as
    /// lowercase D strings and timestamps as round-trip O strings, the formats ParseGuid and
    /// ParseTimestamp accept on read.
    /// </summary>
    private static async Task<bool> InsertAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeExternalOrderProjectionEnvelopeV1 projection,
        string nodeId,
        string envelopeSha256,
        string protectionKeyId,
        string protectedGraphSha256,
        byte[] protectedGraph,
        DateTimeOffset appliedAtUtc,
        CancellationToken cancellationToken
    ) {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT OR IGNORE INTO
                hybrid_edge_external_order_projection_read_overlays_v1 (
                    projection_id, operation_id, business_id, node_id,
                    channel, external_operation_id, order_stable_sync_id,
                    order_version, canonical_graph_sha256,
                    canonical_envelope_sha256, protection_key_id,
                    protected_graph_sha256, protected_graph_blob,
                    committed_at_utc, applied_at_utc)
            VALUES (
                $projectionId, $operationId, $businessId, $nodeId,
                $channel, $externalOperationId, $orderStableSyncId,
                $orderVersion, $graphSha256, $envelopeSha256,
                $protectionKeyId, $protectedGraphSha256, $protectedGraph,
                $committedAtUtc, $appliedAtUtc);
            """;
        command.Parameters.AddWithValue(
            "$projectionId",
            projection.ProjectionId.ToString("D")
        );
        command.Parameters.AddWithValue(
            "$operationId",
            projection.OperationId.ToString("D")
        );
        command.Parameters.AddWithValue(
            "$businessId",
            projection.BusinessId
        );
        command.Parameters.AddWithValue("$nodeId", nodeId);
        command.Parameters.AddWithValue(
            "$channel",
            projection.Channel
        );
        command.Parameters.AddWithValue(
            "$externalOperationId",
            projection.ExternalOperationId
        );
        command.Parameters.AddWithValue(
            "$orderStableSyncId",
            projection.OrderStableSyncId.ToString("D")
        );
        command.Parameters.AddWithValue(
            "$orderVersion",
            projection.OrderVersion
        );
        command.Parameters.AddWithValue(
            "$graphSha256",
            projection.CanonicalGraphSha256
        );
        command.Parameters.AddWithValue(
            "$envelopeSha256",
            envelopeSha256
        );
        command.Parameters.AddWithValue(
            "$protectionKeyId",
            protectionKeyId
        );
        command.Parameters.AddWithValue(
            "$protectedGraphSha256",
            protectedGraphSha256
        );
        command.Parameters.AddWithValue(
            "$protectedGraph",
            protectedGraph
        );
        command.Parameters.AddWithValue(
            "$committedAtUtc",
            projection.CommittedAtUtc.ToString("O")
        );
        command.Parameters.AddWithValue(
            "$appliedAtUtc",
            appliedAtUtc.ToString("O")
        );
        var changed = await command.ExecuteNonQueryAsync(
            cancellationToken
        ).ConfigureAwait(false);
        return changed == 1;
    }

    /// <summary>
    /// Returns the highest stored order_version for the order, or null when there is no row,
    /// because MAX over no rows yields SQL NULL, read back as DBNull.
    /// </summary>
    private static async Task<long?> ReadMaximumVersionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        Guid orderStableSyncId,
        CancellationToken cancellationToken
    ) {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT MAX(order_version)
            FROM hybrid_edge_external_order_projection_read_overlays_v1
            WHERE business_id = $businessId
              AND node_id = $nodeId
              AND order_stable_sync_id = $orderStableSyncId;
            """;
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue("$nodeId", nodeId);
        command.Parameters.AddWithValue(
            "$orderStableSyncId",
            orderStableSyncId.ToString("D")
        );
        var value = await command.ExecuteScalarAsync(
            cancellationToken
        ).ConfigureAwait(false);
        return value is null or DBNull ? null : Convert.ToInt64(value);
    }

    /// <summary>
    /// Used on the apply and replay paths; it passes the envelope's identifiers and the given node
    /// and envelope hash to the full overload.
    /// </summary>
    private static HybridEdgeAggregateOverlayProtectionContextV2
        CreateProtectionContext(
            HybridEdgeExternalOrderProjectionEnvelopeV1 projection,
            string nodeId,
            string envelopeSha256
        ) =>
        CreateProtectionContext(
            projection.ProjectionId,
            projection.OperationId,
            projection.BusinessId,
            nodeId,
            projection.OrderStableSyncId,
            projection.OrderVersion,
            projection.CanonicalGraphSha256,
            envelopeSha256
        );

    /// <summary>
    /// Packs the row identity into the protector's context, with the graph hash in two positions
    /// beside the fixed aggregate type, command type and projection kind. The previous version uses
    /// checked arithmetic, e.g. version 5 gives 4 and 5, and long.MinValue throws OverflowException
    /// instead of wrapping.
    /// </summary>
    private static HybridEdgeAggregateOverlayProtectionContextV2
        CreateProtectionContext(
            Guid projectionId,
            Guid operationId,
            int businessId,
            string nodeId,
            Guid orderStableSyncId,
            long orderVersion,
            string graphSha256,
            string envelopeSha256
        ) =>
        new(
            operationId.ToString("D"),
            projectionId.ToString("D"),
            orderVersion,
            businessId,
            nodeId,
            AggregateType,
            orderStableSyncId.ToString("D"),
            CommandType,
            checked(orderVersion - 1L),
            orderVersion,
            envelopeSha256,
            graphSha256,
            ProjectionKind,
            graphSha256
        );

    /// <summary>
    /// Requires the graph root to have exactly six named properties and checks each identifier
    /// against the envelope: businessId as an integer, channel, externalOperationId, operationId
    /// and projectionKind as exact strings, and the nested order's stableSyncId and version. GUIDs
    /// compare against lowercase D strings, so an uppercase GUID in the graph fails.
    /// </summary>
    private static void ValidateGraphBinding(
        HybridEdgeExternalOrderProjectionEnvelopeV1 projection,
        byte[] canonicalGraph
    ) {
        using var document = JsonDocument.Parse(canonicalGraph);
        var root = document.RootElement;
        RequireExactProperties(
            root,
            "businessId",
            "channel",
            "externalOperationId",
            "operationId",
            "order",
            "projectionKind"
        );
        var order = root.GetProperty("order");
        if (root.GetProperty("businessId").GetInt32() !=
                projection.BusinessId ||
            !Matches(root, "channel", projection.Channel) ||
            !Matches(
                root,
                "externalOperationId",
                projection.ExternalOperationId
            ) ||
            !Matches(
                root,
                "operationId",
                projection.OperationId.ToString("D")
            ) ||
            !Matches(root, "projectionKind", ProjectionKind) ||
            order.ValueKind != JsonValueKind.Object ||
            !Matches(
                order,
                "stableSyncId",
                projection.OrderStableSyncId.ToString("D")
            ) ||
            order.GetProperty("version").GetInt64() !=
                projection.OrderVersion)
            throw Invalid();
    }

    /// <summary>
    /// Rejects a non-object, a different property count, a repeated name or a missing expected
    /// name, comparing names ordinally. For example, six properties with channel twice and order
    /// missing pass the count check but fail the distinct check.
    /// </summary>
    private static void RequireExactProperties(
        JsonElement value,
        params string[] expected
    ) {
        if (value.ValueKind != JsonValueKind.Object)
            throw Invalid();
        var actual = value.EnumerateObject()
            .Select(property => property.Name)
            .ToArray();
        if (actual.Length != expected.Length ||
            actual.Distinct(StringComparer.Ordinal).Count() !=
                actual.Length ||
            expected.Any(name =>
                !actual.Contains(name, StringComparer.Ordinal)))
            throw Invalid();
    }

    /// <summary>
    /// False when the property is missing, is not a JSON string, or differs under ordinal
    /// comparison, so a JSON number holding the right digits does not match.
    /// </summary>
    private static bool Matches(
        JsonElement owner,
        string name,
        string expected
    ) =>
        owner.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String &&
        string.Equals(
            value.GetString(),
            expected,
            StringComparison.Ordinal
        );

    /// <summary>
    /// The property must be a JSON string; any other kind, JSON null included, raises Invalid, and
    /// a missing property throws from GetProperty.
    /// </summary>
    private static string RequiredString(
        JsonElement owner,
        string name
    ) =>
        owner.GetProperty(name).ValueKind == JsonValueKind.String
            ? owner.GetProperty(name).GetString() ??
              throw Invalid()
            : throw Invalid();

    /// <summary>
    /// Only an explicit JSON null maps to null; the property must still be present, and any other
    /// non-string kind is rejected through RequiredString.
    /// </summary>
    private static string? OptionalString(
        JsonElement owner,
        string name
    ) =>
        owner.GetProperty(name).ValueKind == JsonValueKind.Null
            ? null
            : RequiredString(owner, name);

    /// <summary>
    /// Accepts only the exact lowercase D form that Guid.ToString("D") produces and rejects the
    /// empty GUID; an uppercase string parses but fails the round-trip comparison.
    /// </summary>
    private static Guid ParseGuid(string value) {
        if (!Guid.TryParseExact(value, "D", out var result) ||
            result == Guid.Empty ||
            !string.Equals(
                result.ToString("D"),
                value,
                StringComparison.Ordinal
            ))
            throw Invalid();
        return result;
    }

    /// <summary>
    /// Parses the round-trip O format and rejects any value whose offset is not zero, so only UTC
    /// timestamps read back.
    /// </summary>
    private static DateTimeOffset ParseTimestamp(string value) {
        if (!DateTimeOffset.TryParseExact(
                value,
                "O",
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var result
            ) || result.Offset != TimeSpan.Zero)
            throw Invalid();
        return result;
    }

    /// <summary>
    /// Lowercase hex SHA-256, the form stored in protected_graph_sha256 and compared against it on
    /// read.
    /// </summary>
    private static string Sha(ReadOnlySpan<byte> value) =>
        Convert.ToHexStringLower(
            SHA256.HashData(value)
        );

    /// <summary>
    /// Every hash comparison here goes through HybridEdgeCommandTransportGuardV1, so all of them
    /// follow the same rule.
    /// </summary>
    private static bool FixedSha(string left, string right) =>
        HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
            left,
            right
        );

    /// <summary>
    /// All explicit rejections share this one message, so the exception does not reveal which check
    /// failed.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("The external-order canonical read projection is invalid.");
}

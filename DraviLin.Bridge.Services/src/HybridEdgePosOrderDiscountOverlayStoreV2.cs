/*
 * Stores encrypted overlay rows for accepted offline discount commands, each bound to its
 * command's journal row by operation, receipt and sequence. WriteAsync runs as a journal side
 * effect inside the append transaction: it builds a canonical payload, protects it and inserts it
 * as active. Overlay reads other than the startup check go through ReadEntriesAsync and ReadEntry.
 * These join the journal, check the key id and blob digest, decrypt, and require every column to
 * agree with the decrypted payload. Prior-artifact reads also decrypt the journal's own protected
 * command. Canonicalization moves the active overlays of acked commands to canonicalized once a
 * verified signed discount ledger covers their effect.
 */
using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Protected overlays of accepted offline discount commands (hybrid_edge_order_discount_overlays).
/// An overlay is written in the journal transaction of its command, read back for receipts, the
/// current order and prior evidence, and canonicalized once the cloud acknowledged the command and
/// a signed discount ledger shows its effect.
/// </summary>
internal sealed class HybridEdgePosOrderDiscountOverlayStoreV2 : IHybridEdgePosOrderDiscountCanonicalizationObserverV2
{
    /// <summary>
    /// Written into each new payload and demanded by ReadEntry, so changing it makes every stored
    /// overlay with the old version fail to read.
    /// </summary>
    internal const int PayloadVersion = 2;

    /// <summary>
    /// Web defaults are used both for serialization in WriteAsync and for deserialization in
    /// ReadEntry, so property naming round-trips the same way.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// ReadEntry reads these columns by position, from operation_id at 0 to transport_state at 16,
    /// so reordering or inserting a column here shifts every index there.
    /// </summary>
    private const string OverlayColumns = """
        o.operation_id, o.receipt_id, o.local_sequence, o.business_id, o.node_id,
        o.order_stable_sync_id, o.command_type, o.previous_order_version,
        o.resulting_order_version, o.command_sha256, o.result_sha256, o.payload_sha256,
        o.protection_key_id, o.protected_payload_sha256, o.protected_payload_blob, o.state,
        j.transport_state
        """;

    /// <summary>
    /// The inner join on all five keys drops any overlay whose exact journal row is absent or
    /// differs in receipt or sequence, so such overlays never appear in reads built on it.
    /// </summary>
    private const string OverlayJoin = """
        FROM hybrid_edge_order_discount_overlays AS o
        INNER JOIN hybrid_edge_command_v2_journal AS j
          ON j.operation_id = o.operation_id
         AND j.business_id = o.business_id
         AND j.node_id = o.node_id
         AND j.receipt_id = o.receipt_id
         AND j.local_sequence = o.local_sequence
        """;

    private readonly LocalNodeDatabaseService _database;
    /// <summary>
    /// _protector handles overlay blobs and _journalProtector decrypts journal commands; each one's
    /// KeyId must equal the key id stored on the rows it reads.
    /// </summary>
    private readonly IHybridEdgePosOrderDiscountOverlayProtectorV2 _protector;
    private readonly IHybridEdgeCommandJournalV2Protector _journalProtector;
    private readonly TimeProvider _timeProvider;
    private readonly LocalNodeEdgeBundleCacheStore? _cacheStore;
    private readonly HybridEdgeBundleVerifier? _bundleVerifier;

    public HybridEdgePosOrderDiscountOverlayStoreV2(
        LocalNodeDatabaseService database,
        IHybridEdgePosOrderDiscountOverlayProtectorV2? protector = null,
        IHybridEdgeCommandJournalV2Protector? journalProtector = null,
        TimeProvider? timeProvider = null,
        LocalNodeEdgeBundleCacheStore? cacheStore = null,
        HybridEdgeBundleVerifier? bundleVerifier = null)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        // Without injected protectors, default ones are created, and their KeyId values become
        // what later reads require stored rows to carry.
        _protector = protector ?? new HybridEdgePosOrderDiscountOverlayProtectorV2();
        _journalProtector = journalProtector ?? new HybridEdgeCommandJournalV2Protector();
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Cache store and verifier are optional; when either is missing,
        // RunCanonicalizationCycleAsync returns false without touching the database.
        _cacheStore = cacheStore;
        _bundleVerifier = bundleVerifier;
    }

    /// <summary>
    /// The overlay body for an accepted discount result of a command. Throws when the command is
    /// missing or the result is not an accepted one-version step of that command's order.
    /// </summary>
    internal static HybridEdgePosOrderDiscountOverlayPayloadV2 CreatePayload(
        HybridEdgeTypedPosCommandV2? command,
        PosOrderDiscountResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Example: a command expecting version 3 needs a result on the same order id with previous
        // version 3 and resulting version 4. It also needs a 64-character lowercase hex result
        // hash and an initialized ledger; anything else throws.
        if (command is null
            || result.Disposition != PosOrderDiscountDisposition.Accepted
            || command.CommandType is not ("order.discount-applied" or "order.discount-reversed")
            || !string.Equals(command.AggregateId, result.OrderStableSyncId, StringComparison.Ordinal)
            || command.ExpectedAggregateVersion != result.PreviousOrderVersion
            || result.ResultingOrderVersion != result.PreviousOrderVersion + 1
            || !IsSha256(result.ResultSha256)
            || result.LedgerIntents.IsDefault)
        {
            throw Invalid();
        }

        // The command hash is recomputed from the command's canonical form rather than taken from
        // the result, and each ledger intent is copied field by field into the overlay's own
        // ledger type.
        return new HybridEdgePosOrderDiscountOverlayPayloadV2(
            PayloadVersion,
            command.OperationId,
            command.CommandType,
            result.OrderStableSyncId,
            result.PreviousOrderVersion,
            result.ResultingOrderVersion,
            result.ManualDiscountAmount,
            result.CampaignDiscountAmount,
            result.TotalDiscountAmount,
            result.TaxAmount,
            result.FinalAmount,
            result.TenderPaidTotal,
            result.AmountDue,
            result.ChangeAmount,
            result.Status,
            command.ComputeCanonicalSha256(),
            result.ResultSha256,
            result.LedgerIntents
                .Select(intent => new HybridEdgePosOrderDiscountOverlayLedgerV2(
                    intent.Action,
                    intent.DiscountSourceOperationId,
                    intent.ReversalSourceOperationId,
                    intent.Amount,
                    intent.DiscountType,
                    intent.PercentValue,
                    intent.Reason,
                    intent.ReversalReason!,
                    intent.UserId!,
                    intent.OccurredAtUtc,
                    intent.CommandSha256))
                .ToImmutableArray());
    }

    /// <summary>Field-by-field equality, with the ledger compared element by element.</summary>
    internal static bool PayloadEquals(
        HybridEdgePosOrderDiscountOverlayPayloadV2? expected,
        HybridEdgePosOrderDiscountOverlayPayloadV2? actual)
    {
        // Null on either side compares unequal, including when both are null.
        if (expected is null || actual is null)
        {
            return false;
        }

        // ImmutableArray equality compares the underlying array reference, so the ledgers are
        // cleared for the record comparison and then compared by content with SequenceEqual. A
        // default ledger on either side makes the payloads unequal.
        return expected with { Ledger = default } == actual with { Ledger = default }
               && !expected.Ledger.IsDefault
               && !actual.Ledger.IsDefault
               && expected.Ledger.SequenceEqual(actual.Ledger);
    }

    /// <summary>
    /// True when the signed ledger order already shows the overlay's effect: the same order at the
    /// overlay's resulting version or later, with every applied discount present and every reversed
    /// or overridden one reversed by this overlay's operation.
    /// </summary>
    internal static bool HasExactCanonicalCoverage(
        HybridEdgePosOrderDiscountPriorArtifactV2 artifact,
        PosDiscountLedgerOrderV1? ledgerOrder)
    {
        // Example: an overlay resulting in version 5 is not covered by a ledger order at version
        // 4, but can be at version 5 or 6. A missing artifact or ledger order, an empty or default
        // overlay ledger, or a different order id also yields false.
        if (artifact?.Overlay is not { } overlay
            || ledgerOrder is null
            || overlay.Ledger.IsDefaultOrEmpty
            || !string.Equals(ledgerOrder.OrderStableSyncId, overlay.OrderStableSyncId, StringComparison.Ordinal)
            || ledgerOrder.Version < overlay.ResultingOrderVersion)
        {
            return false;
        }

        foreach (var step in overlay.Ledger)
        {
            // The ledger entry is matched by the step's discount source operation id, and only the
            // first match is checked.
            var entry = ledgerOrder.ManualDiscounts.FirstOrDefault(candidate => string.Equals(
                candidate.SourceOperationId,
                step.DiscountSourceOperationId,
                StringComparison.Ordinal));
            // An apply is covered only by an entry with exactly the same amount. A reverse or
            // override is covered only by a reversed entry whose reversal source operation id
            // equals the step's. Any other action string is never covered.
            var covered = step.Action switch
            {
                "apply" => entry is not null && entry.Amount == step.Amount,
                "reverse" or "override" => entry is { IsReversed: true }
                    && string.Equals(
                        entry.ReversalSourceOperationId,
                        step.ReversalSourceOperationId,
                        StringComparison.Ordinal),
                _ => false,
            };
            // One uncovered step makes the whole overlay uncovered, so canonicalization needs
            // every step present in the ledger.
            if (!covered)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Side effect for the journal append of an accepted discount command: inserts its protected
    /// overlay with the receipt and sequence the journal assigned, or, for an exact duplicate,
    /// requires the stored overlay to be the same one.
    /// </summary>
    internal IHybridEdgeCommandJournalV2TransactionalSideEffect CreateTransactionalSideEffect(
        PosOrderDiscountResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The returned side effect only captures the result; the payload is built and written
        // later, when the journal calls ApplyAsync with its own connection, transaction and write
        // context.
        return new OverlayWrite(this, result);
    }

    /// <summary>
    /// Active overlays of a single order, excluding canonicalized and discarded ones.
    /// </summary>
    internal Task<IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2>> ReadActiveAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        CancellationToken cancellationToken) =>
        ReadEntriesAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId,
            "o.state = 'active'",
            maximumResultingVersion: null,
            cancellationToken);

    /// <summary>
    /// Active overlays of every order on the node, ordered by order id and then by journal
    /// sequence.
    /// </summary>
    internal Task<IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2>> ReadActiveProjectionEntriesInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        CancellationToken cancellationToken) =>
        ReadEntriesAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId: null,
            "o.state = 'active'",
            maximumResultingVersion: null,
            cancellationToken);

    /// <summary>
    /// The retained chain of one order: active and canonicalized overlays in sequence order; empty
    /// when the order has none.
    /// </summary>
    internal async Task<IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2>?> ReadExactCurrentTerminalProjectionEntriesInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        CancellationToken cancellationToken)
    {
        // The nullable return type never carries null here, because ReadEntriesAsync always
        // returns a list, empty when no row matches.
        return await ReadEntriesAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                "o.state IN ('active', 'canonicalized')",
                maximumResultingVersion: null,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The retained chain of one order up to a resulting version, as a receipt printed at that
    /// version shows it; empty when there is none.
    /// </summary>
    internal async Task<IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2>?> ReadExactReceiptPrintProjectionEntriesInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long maximumResultingVersion,
        CancellationToken cancellationToken)
    {
        // A non-positive cap throws. Otherwise only overlays whose resulting version is at or
        // below the cap are returned, so a receipt printed at version 4 leaves out an overlay
        // resulting in version 5.
        if (maximumResultingVersion <= 0)
        {
            throw Invalid();
        }

        return await ReadEntriesAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                "o.state IN ('active', 'canonicalized')",
                maximumResultingVersion,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The prior artifact of one stored overlay: the verified protected command of its journal row
    /// and the journal's hashes, beside the overlay itself.
    /// </summary>
    internal async Task<HybridEdgePosOrderDiscountPriorArtifactV2> ReadExactReceiptPrintPriorArtifactInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgePosOrderDiscountStoredOverlayV2 entry,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(entry);
        // The query must run on the transaction's own connection; a transaction from another
        // connection throws.
        if (!ReferenceEquals(transaction.Connection, connection))
        {
            throw Invalid();
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // LIMIT 2 lets the reader see whether the operation id matches more than one joined
        // journal row, which is treated as invalid. The permission evidence join supplies the
        // required permissions hash.
        command.CommandText = """
            SELECT j.operation_id, j.receipt_id, j.local_sequence, j.business_id, j.branch_id,
                   j.node_id, j.device_id, j.user_id, j.aggregate_type, j.aggregate_id,
                   j.command_type, j.expected_aggregate_version, j.idempotency_key,
                   j.command_sha256, j.command_payload_sha256, j.permission_lease_id,
                   j.fencing_epoch, j.capability_token_sha256, j.cloud_bridge_device_id,
                   j.bridge_token_id, j.parent_principal_lease_id,
                   p.required_user_permissions_sha256, j.command_protection_key_id,
                   j.protected_command_sha256, j.protected_command_blob, j.transport_state,
                   j.kernel_canonical_input_hash, j.deterministic_result_hash
            FROM hybrid_edge_command_v2_journal AS j
            INNER JOIN hybrid_edge_command_v2_permission_evidence AS p
              ON p.operation_id = j.operation_id
            WHERE j.operation_id = $operationId
            LIMIT 2;
            """;
        command.Parameters.AddWithValue("$operationId", entry.Payload.OperationId);
        object?[] row;
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            // No row throws. A row also throws when any column other than branch_id is NULL, and
            // branch_id itself must be NULL.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                || !reader.IsDBNull(4)
                || Enumerable.Range(0, reader.FieldCount).Any(index => index != 4 && reader.IsDBNull(index)))
            {
                throw Invalid();
            }
            // The whole row is copied into an array so the positional checks below can use it
            // after the reader is disposed.
            row = Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue).ToArray();
            // A second row for the same operation id throws.
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                throw Invalid();
            }
        }

        // The journal row must repeat the overlay's receipt, sequence, business, node, command
        // type and command hash. Its deterministic result hash must equal the overlay's result
        // hash, and it must be protected under the current journal protector's key id.
        if (!string.Equals((string)row[1]!, entry.ReceiptId, StringComparison.Ordinal)
            || Convert.ToInt64(row[2], CultureInfo.InvariantCulture) != entry.LocalSequence
            || Convert.ToInt32(row[3], CultureInfo.InvariantCulture) != entry.BusinessId
            || !string.Equals((string)row[5]!, entry.NodeId, StringComparison.Ordinal)
            || !string.Equals((string)row[10]!, entry.Payload.CommandType, StringComparison.Ordinal)
            || !string.Equals((string)row[13]!, entry.Payload.CommandSha256, StringComparison.Ordinal)
            || !string.Equals((string)row[27]!, entry.Payload.ResultSha256, StringComparison.Ordinal)
            || !string.Equals((string)row[22]!, _journalProtector.KeyId, StringComparison.Ordinal))
        {
            throw Invalid();
        }

        // The protected blob is copied into its own array, which the finally block zeroes together
        // with the decrypted buffers.
        var protectedBytes = ((byte[])row[24]!).ToArray();
        var plaintext = Array.Empty<byte>();
        var canonical = Array.Empty<byte>();
        try
        {
            // An empty blob, or one whose SHA-256 differs from the recorded protected command
            // hash, throws before any decryption is attempted.
            if (protectedBytes.Length == 0
                || !string.Equals(Sha(protectedBytes), (string)row[23]!, StringComparison.Ordinal))
            {
                throw Invalid();
            }
            // The protection context is rebuilt from the journal columns: identity, aggregate,
            // lease, fencing epoch, token hashes, three GUIDs and the command hash.
            // Guid.ParseExact with "D" throws FormatException on any other GUID format, which the
            // catch below converts.
            var context = new HybridEdgeCommandJournalV2ProtectionContext(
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
            // Decryption uses the context rebuilt above, and a protection exception from it is
            // wrapped by the catch below.
            plaintext = _journalProtector.Unprotect(protectedBytes, context);
            var typed = HybridEdgeTypedPosCommandV2.Parse(plaintext);
            canonical = typed.GetCanonicalJsonUtf8();
            // The decrypted bytes must already be the command's canonical JSON, compared in
            // constant time. The parsed command must also agree with the overlay on hash,
            // operation, business, node, order id and expected (previous) version.
            if (!CryptographicOperations.FixedTimeEquals(plaintext, canonical)
                || !string.Equals(typed.ComputeCanonicalSha256(), entry.Payload.CommandSha256, StringComparison.Ordinal)
                || typed.OperationId != entry.Payload.OperationId
                || typed.BusinessId != entry.BusinessId
                || typed.NodeId != entry.NodeId
                || typed.AggregateId != entry.Payload.OrderStableSyncId
                || typed.ExpectedAggregateVersion != entry.Payload.PreviousOrderVersion)
            {
                throw Invalid();
            }

            // The artifact carries the journal's transport state, the parsed command, its command
            // and payload hashes, and the kernel input and deterministic result hashes beside the
            // overlay, with no lease binding.
            return new HybridEdgePosOrderDiscountPriorArtifactV2(
                entry.ReceiptId,
                entry.LocalSequence,
                (string)row[25]!,
                typed,
                (string)row[13]!,
                (string)row[14]!,
                (string)row[26]!,
                (string)row[27]!,
                entry.State,
                entry.Payload,
                LeaseBinding: null);
        }
        catch (Exception exception) when (
            exception is HybridEdgeCommandJournalV2ProtectionException or ArgumentException
                or InvalidOperationException or JsonException or FormatException or OverflowException)
        {
            // Parsing, conversion and protection failures are all rethrown as the store's single
            // InvalidDataException, with the original as the inner exception.
            throw Invalid(exception);
        }
        finally
        {
            // Zeroing runs on success and failure alike; the buffers start empty, so zeroing is
            // harmless if decryption never ran.
            CryptographicOperations.ZeroMemory(protectedBytes);
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// The retained overlays of an order that come before one operation: active or canonicalized
    /// overlays of other operations, ahead of that operation's journal sequence when it has one.
    /// </summary>
    internal async Task<IReadOnlyList<HybridEdgePosOrderDiscountPriorArtifactV2>> ReadActivePriorEvidenceAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        string operationId,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        // Null when the operation has no journal row for this business and node.
        long? ownSequence;
        await using (var sequence = connection.CreateCommand())
        {
            sequence.Transaction = transaction;
            sequence.CommandText = """
                SELECT local_sequence FROM hybrid_edge_command_v2_journal
                WHERE operation_id = $operationId AND business_id = $businessId AND node_id = $nodeId;
                """;
            sequence.Parameters.AddWithValue("$operationId", operationId);
            sequence.Parameters.AddWithValue("$businessId", businessId);
            sequence.Parameters.AddWithValue("$nodeId", nodeId);
            var value = await sequence.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // A missing row and a NULL value both map to null.
            ownSequence = value is null or DBNull ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        var entries = await ReadEntriesAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                "o.state IN ('active', 'canonicalized')",
                maximumResultingVersion: null,
                cancellationToken)
            .ConfigureAwait(false);
        var artifacts = new List<HybridEdgePosOrderDiscountPriorArtifactV2>();
        // Example: with its own sequence 12, overlays of other operations at sequences 9 and 15
        // yield only 9; with no own sequence, both are kept. The operation's own overlay is always
        // excluded by its id.
        foreach (var entry in entries.Where(entry =>
                     !string.Equals(entry.Payload.OperationId, operationId, StringComparison.Ordinal)
                     && (ownSequence is null || entry.LocalSequence < ownSequence)))
        {
            // Each artifact read re-verifies the journal row and decrypts its command; any
            // mismatch throws, and no artifacts are returned.
            artifacts.Add(await ReadExactReceiptPrintPriorArtifactInTransactionAsync(
                    connection,
                    transaction,
                    entry,
                    cancellationToken)
                .ConfigureAwait(false));
        }

        // Artifacts come out in journal sequence order for the order, because ReadEntriesAsync
        // sorts them that way.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return artifacts;
    }

    /// <summary>
    /// Startup check: every retained overlay is bound to its journal row (receipt, sequence,
    /// command type and hashes) and its protected blob still matches its recorded digest.
    /// </summary>
    internal async Task ValidateStartupIntegrityAsync(CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The left join keeps overlays without a fully matching journal row and leaves
        // j.operation_id NULL, so the loop can detect them. Discarded overlays are not checked.
        command.CommandText = """
            SELECT o.operation_id, o.protected_payload_sha256, o.protected_payload_blob,
                   o.protection_key_id, j.operation_id
            FROM hybrid_edge_order_discount_overlays AS o
            LEFT JOIN hybrid_edge_command_v2_journal AS j
              ON j.operation_id = o.operation_id
             AND j.business_id = o.business_id
             AND j.node_id = o.node_id
             AND j.receipt_id = o.receipt_id
             AND j.local_sequence = o.local_sequence
             AND j.command_type = o.command_type
             AND j.command_sha256 = o.command_sha256
             AND j.deterministic_result_hash = o.result_sha256
            WHERE o.state IN ('active', 'canonicalized');
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var blob = (byte[])reader.GetValue(2);
            // An unmatched row, a blob digest mismatch or a key id other than the current
            // protector's throws on the first offence. Blobs are checked by digest only and are
            // not decrypted.
            if (reader.IsDBNull(4)
                || !string.Equals(Sha(blob), reader.GetString(1), StringComparison.Ordinal)
                || !string.Equals(reader.GetString(3), _protector.KeyId, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "A retained Hybrid Edge discount overlay is not bound to its journal entry.");
            }
        }
    }

    /// <summary>
    /// Canonicalizes, for the ledger's principal, the active overlays of acknowledged commands
    /// whose effect the signed ledger already shows.
    /// </summary>
    public async Task<HybridEdgePosOrderDiscountCanonicalizationOutcomeV2> ObserveAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string currentUserId,
        PosDiscountLedgerPayloadV1 signedLedger,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(signedLedger);
        // The principal check compares the signed ledger's scope user with currentUserId. If that
        // fails, or the node id is empty, or the business id falls outside 1 to int.MaxValue,
        // nothing is read and NoAckedActiveOverlay is returned.
        if (request.NodeId is not { Length: > 0 } nodeId
            || request.BusinessId is <= 0 or > int.MaxValue
            || !string.Equals(signedLedger.Scope.UserId, currentUserId, StringComparison.Ordinal))
        {
            return HybridEdgePosOrderDiscountCanonicalizationOutcomeV2.NoAckedActiveOverlay;
        }

        // The range check above keeps this narrowing cast from overflowing.
        return await CanonicalizeAsync(
                (int)request.BusinessId,
                nodeId,
                currentUserId,
                signedLedger,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// One canonicalization pass for the worker: for every principal with acknowledged active
    /// overlays, the discount ledger in the local bundle cache is verified and observed. True when
    /// any overlay was canonicalized.
    /// </summary>
    internal async Task<bool> RunCanonicalizationCycleAsync(CancellationToken cancellationToken)
    {
        if (_cacheStore is null || _bundleVerifier is null)
        {
            return false;
        }

        var scopes = new List<HybridEdgePosOrderDiscountCanonicalizationScopeV2>();
        // The scope query's connection is closed before the per-scope work, which opens its own
        // connection for each CanonicalizeAsync call.
        await using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        await using (var command = connection.CreateCommand())
        {
            // Groups the active overlays of acked commands by journal principal: business, node,
            // device, user, user scope hash and role version. Each group yields one scope with its
            // lowest overlay sequence.
            command.CommandText = $"""
                SELECT j.business_id, j.node_id, j.device_id, j.user_id, j.user_scope_sha256,
                       j.role_version, MIN(o.local_sequence)
                {OverlayJoin}
                WHERE o.state = 'active' AND j.transport_state = 'acked'
                GROUP BY j.business_id, j.node_id, j.device_id, j.user_id, j.user_scope_sha256,
                         j.role_version;
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                scopes.Add(new HybridEdgePosOrderDiscountCanonicalizationScopeV2(
                    reader.GetInt32(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetInt32(5),
                    reader.GetInt64(6)));
            }
        }

        var canonicalized = false;
        foreach (var scope in scopes)
        {
            // The cache key for the principal's discount ledger bundle, with the second key slot
            // left null.
            var key = new LocalNodeEdgeBundleCacheKey(
                "pos-discount-ledger-v1",
                scope.BusinessId,
                null,
                scope.UserScopeSha256,
                scope.RoleVersion,
                scope.LocalDeviceId);
            var artifact = await _cacheStore.TryGetAsync(key, cancellationToken).ConfigureAwait(false);
            // A cache miss, or an entry stored under a different key, skips this principal.
            if (artifact is null || artifact.Key != key)
            {
                continue;
            }
            // Verification uses the same bundle type, business, user scope hash and role version
            // as the cache key, together with the ledger payload's MaximumLifetime.
            var verified = _bundleVerifier.Verify(
                artifact.ResponseBody,
                new HybridEdgeBundleVerificationContext(
                    "pos-discount-ledger-v1",
                    scope.BusinessId,
                    null,
                    scope.UserScopeSha256,
                    scope.RoleVersion,
                    TimeSpan.FromSeconds(60),
                    PosDiscountLedgerPayloadV1.MaximumLifetime,
                    null,
                    false));
            // A ledger that fails validation against the scope skips that principal without an
            // error.
            if (!HybridEdgePosDiscountArtifactValidationV2.TryValidateVerifiedLedger(verified, scope, out var ledger))
            {
                continue;
            }
            var outcome = await CanonicalizeAsync(
                    scope.BusinessId,
                    scope.NodeId,
                    scope.UserId,
                    ledger,
                    cancellationToken)
                .ConfigureAwait(false);
            // Only Canonicalized sets the flag. A scope that canonicalized some overlays but not
            // all reports EvidenceIncomplete and does not set it, while any single fully
            // canonicalized scope makes the cycle return true.
            canonicalized |= outcome == HybridEdgePosOrderDiscountCanonicalizationOutcomeV2.Canonicalized;
        }

        return canonicalized;
    }

    private async Task<HybridEdgePosOrderDiscountCanonicalizationOutcomeV2> CanonicalizeAsync(
        int businessId,
        string nodeId,
        string userId,
        PosDiscountLedgerPayloadV1 ledger,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // A non-deferred transaction takes SQLite's write lock at its start, before the reads that
        // may be followed by updates.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            // The extra $userId parameter binds the placeholder inside the state filter. This
            // limits candidates to the principal's acked active overlays across all orders of the
            // node.
            var candidates = await ReadEntriesAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    orderStableSyncId: null,
                    "o.state = 'active' AND j.transport_state = 'acked' AND j.user_id = $userId",
                    maximumResultingVersion: null,
                    cancellationToken,
                    ("$userId", userId))
                .ConfigureAwait(false);
            // With no candidates, the empty read is committed and NoAckedActiveOverlay is
            // reported.
            if (candidates.Count == 0)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return HybridEdgePosOrderDiscountCanonicalizationOutcomeV2.NoAckedActiveOverlay;
            }

            var complete = true;
            // One timestamp in round-trip "O" format is shared by every update in this pass.
            var now = _timeProvider.GetUtcNow().UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
            foreach (var entry in candidates)
            {
                // Each candidate's journal row is re-verified and its command decrypted; a failure
                // throws and rolls back every update made so far in this pass.
                var artifact = await ReadExactReceiptPrintPriorArtifactInTransactionAsync(
                        connection,
                        transaction,
                        entry,
                        cancellationToken)
                    .ConfigureAwait(false);
                var ledgerOrder = ledger.Orders.FirstOrDefault(order => string.Equals(
                    order.OrderStableSyncId,
                    entry.Payload.OrderStableSyncId,
                    StringComparison.Ordinal));
                // An uncovered candidate stays active and only marks the pass incomplete, while
                // covered candidates are still updated and committed.
                if (!HasExactCanonicalCoverage(artifact, ledgerOrder))
                {
                    complete = false;
                    continue;
                }

                await using var update = connection.CreateCommand();
                update.Transaction = transaction;
                // The state = 'active' guard together with the full key must match exactly one
                // row; zero or several matches throw and roll back the pass.
                update.CommandText = """
                    UPDATE hybrid_edge_order_discount_overlays
                    SET state = 'canonicalized', updated_at_utc = $now
                    WHERE operation_id = $operationId AND business_id = $businessId
                      AND node_id = $nodeId AND receipt_id = $receiptId AND state = 'active';
                    """;
                update.Parameters.AddWithValue("$now", now);
                update.Parameters.AddWithValue("$operationId", entry.Payload.OperationId);
                update.Parameters.AddWithValue("$businessId", businessId);
                update.Parameters.AddWithValue("$nodeId", nodeId);
                update.Parameters.AddWithValue("$receiptId", entry.ReceiptId);
                if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw Invalid();
                }
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Example: three candidates with two covered commit two updates and return
            // EvidenceIncomplete; with all three covered, the pass returns Canonicalized.
            return complete
                ? HybridEdgePosOrderDiscountCanonicalizationOutcomeV2.Canonicalized
                : HybridEdgePosOrderDiscountCanonicalizationOutcomeV2.EvidenceIncomplete;
        }
        catch
        {
            // Rollback ignores the caller's token, so cancellation cannot leave the transaction
            // open before the exception is rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    private async Task<IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2>> ReadEntriesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string? orderStableSyncId,
        string stateFilter,
        long? maximumResultingVersion,
        CancellationToken cancellationToken,
        params (string Name, object Value)[] extraParameters)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // The transaction must belong to the given connection, the business id must be positive
        // and the node id must not be blank; otherwise the store's invalid-data exception is
        // thrown.
        if (!ReferenceEquals(transaction.Connection, connection)
            || businessId <= 0
            || string.IsNullOrWhiteSpace(nodeId))
        {
            throw Invalid();
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The state filter is spliced into the SQL text, while all values are bound as parameters,
        // including any the filter names such as $userId.
        command.CommandText = $"""
            SELECT {OverlayColumns}
            {OverlayJoin}
            WHERE o.business_id = $businessId AND o.node_id = $nodeId
              AND ($orderId IS NULL OR o.order_stable_sync_id = $orderId)
              AND ($maximumVersion IS NULL OR o.resulting_order_version <= $maximumVersion)
              AND {stateFilter}
            ORDER BY o.order_stable_sync_id, o.local_sequence;
            """;
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue("$nodeId", nodeId);
        // A null order id binds NULL, which makes the order condition pass for every order; the
        // version cap below works the same way.
        command.Parameters.AddWithValue("$orderId", (object?)orderStableSyncId ?? DBNull.Value);
        command.Parameters.AddWithValue("$maximumVersion", (object?)maximumResultingVersion ?? DBNull.Value);
        // Extra parameters supply the placeholders that the state filter uses.
        foreach (var (name, value) in extraParameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        var entries = new List<HybridEdgePosOrderDiscountStoredOverlayV2>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Each row is fully verified and decrypted as it is read, so a single bad row throws
            // for the whole query.
            entries.Add(ReadEntry(reader));
        }

        return entries;
    }

    private HybridEdgePosOrderDiscountStoredOverlayV2 ReadEntry(SqliteDataReader reader)
    {
        var operationId = reader.GetString(0);
        var receiptId = reader.GetString(1);
        var localSequence = reader.GetInt64(2);
        var businessId = reader.GetInt32(3);
        var nodeId = reader.GetString(4);
        var commandSha256 = reader.GetString(9);
        var resultSha256 = reader.GetString(10);
        var payloadSha256 = reader.GetString(11);
        var protectedBytes = (byte[])reader.GetValue(14);
        // Only the three known state strings are accepted; any other value throws.
        var state = reader.GetString(15) switch
        {
            "active" => HybridEdgePosOrderDiscountOverlayStateV2.Active,
            "canonicalized" => HybridEdgePosOrderDiscountOverlayStateV2.Canonicalized,
            "discarded" => HybridEdgePosOrderDiscountOverlayStateV2.Discarded,
            _ => throw Invalid(),
        };
        // Key id and blob digest are checked before decryption, so a row protected under another
        // key, or with altered bytes, is rejected without being decrypted.
        if (!string.Equals(reader.GetString(12), _protector.KeyId, StringComparison.Ordinal)
            || !string.Equals(Sha(protectedBytes), reader.GetString(13), StringComparison.Ordinal))
        {
            throw Invalid();
        }

        // The protection context is built from the row's own columns, using the same fields
        // WriteAsync protected with: operation, business, node, order id, sequence, command hash
        // and result hash.
        var plaintext = _protector.Unprotect(
            protectedBytes,
            new HybridEdgePosOrderDiscountOverlayProtectionContextV2(
                operationId,
                businessId,
                nodeId,
                reader.GetString(5),
                localSequence,
                commandSha256,
                resultSha256));
        try
        {
            // A JSON null deserializes to null and is rejected like any other malformed payload.
            var payload = JsonSerializer.Deserialize<HybridEdgePosOrderDiscountOverlayPayloadV2>(
                              plaintext,
                              PayloadJsonOptions)
                          ?? throw Invalid();
            // The decrypted bytes must hash to payload_sha256, carry the current PayloadVersion
            // and repeat every identifying column of the row, so a blob moved to another row is
            // refused.
            if (!string.Equals(Sha(plaintext), payloadSha256, StringComparison.Ordinal)
                || payload.Version != PayloadVersion
                || payload.OperationId != operationId
                || payload.OrderStableSyncId != reader.GetString(5)
                || payload.CommandType != reader.GetString(6)
                || payload.PreviousOrderVersion != reader.GetInt64(7)
                || payload.ResultingOrderVersion != reader.GetInt64(8)
                || payload.CommandSha256 != commandSha256
                || payload.ResultSha256 != resultSha256
                || payload.Ledger.IsDefault)
            {
                throw Invalid();
            }

            // The stored overlay keeps the journal's transport state beside the overlay state and
            // the decrypted payload.
            return new HybridEdgePosOrderDiscountStoredOverlayV2(
                receiptId,
                localSequence,
                businessId,
                nodeId,
                state,
                reader.GetString(16),
                payloadSha256,
                payload);
        }
        catch (JsonException exception)
        {
            // Only JSON errors are wrapped here; other exceptions from deserialization propagate
            // unchanged.
            throw Invalid(exception);
        }
        finally
        {
            // The decrypted payload is zeroed whether verification succeeded or threw.
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private async ValueTask WriteAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        PosOrderDiscountResult result,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // CreatePayload throws for a missing command, or for a result that is not an accepted
        // one-version step, and that exception propagates out of ApplyAsync.
        var payload = CreatePayload(context.Command, result);
        // Serializing and then canonicalizing gives stable bytes, so the payload hash computed for
        // a duplicate equals the one stored by the first write.
        var plaintext = CanonicalJsonV1.CanonicalizeToUtf8(
            JsonSerializer.SerializeToUtf8Bytes(payload, PayloadJsonOptions));
        try
        {
            var payloadSha256 = Sha(plaintext);
            // An exact duplicate inserts nothing: exactly one stored overlay must match the
            // operation, receipt, sequence and payload hash, otherwise it throws.
            if (context.IsExactDuplicate)
            {
                await using var existing = connection.CreateCommand();
                existing.Transaction = transaction;
                existing.CommandText = """
                    SELECT COUNT(*) FROM hybrid_edge_order_discount_overlays
                    WHERE operation_id = $operationId AND receipt_id = $receiptId
                      AND local_sequence = $localSequence AND payload_sha256 = $payloadSha256;
                    """;
                existing.Parameters.AddWithValue("$operationId", payload.OperationId);
                existing.Parameters.AddWithValue("$receiptId", context.ReceiptId);
                existing.Parameters.AddWithValue("$localSequence", context.LocalSequence);
                existing.Parameters.AddWithValue("$payloadSha256", payloadSha256);
                if (Convert.ToInt64(
                        await existing.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                        CultureInfo.InvariantCulture) != 1)
                {
                    throw Invalid();
                }
                return;
            }

            // The protection context uses the command's business and node and the sequence the
            // journal assigned, the same fields ReadEntry later rebuilds from the row.
            var protectedBytes = _protector.Protect(
                plaintext,
                new HybridEdgePosOrderDiscountOverlayProtectionContextV2(
                    payload.OperationId,
                    context.Command.BusinessId,
                    context.Command.NodeId,
                    payload.OrderStableSyncId,
                    context.LocalSequence,
                    payload.CommandSha256,
                    payload.ResultSha256));
            // created_at_utc and updated_at_utc start equal; canonicalization later changes only
            // updated_at_utc.
            var now = _timeProvider.GetUtcNow().UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            // New overlays always start active, with the current protector's key id and the digest
            // of the protected blob.
            insert.CommandText = """
                INSERT INTO hybrid_edge_order_discount_overlays (
                    operation_id, receipt_id, local_sequence, business_id, node_id,
                    order_stable_sync_id, command_type, previous_order_version,
                    resulting_order_version, command_sha256, result_sha256, payload_sha256,
                    protection_key_id, protected_payload_sha256, protected_payload_blob, state,
                    created_at_utc, updated_at_utc)
                VALUES (
                    $operationId, $receiptId, $localSequence, $businessId, $nodeId,
                    $orderId, $commandType, $previousVersion,
                    $resultingVersion, $commandSha256, $resultSha256, $payloadSha256,
                    $keyId, $protectedSha256, $protectedBlob, 'active',
                    $now, $now);
                """;
            insert.Parameters.AddWithValue("$operationId", payload.OperationId);
            insert.Parameters.AddWithValue("$receiptId", context.ReceiptId);
            insert.Parameters.AddWithValue("$localSequence", context.LocalSequence);
            insert.Parameters.AddWithValue("$businessId", context.Command.BusinessId);
            insert.Parameters.AddWithValue("$nodeId", context.Command.NodeId);
            insert.Parameters.AddWithValue("$orderId", payload.OrderStableSyncId);
            insert.Parameters.AddWithValue("$commandType", payload.CommandType);
            insert.Parameters.AddWithValue("$previousVersion", payload.PreviousOrderVersion);
            insert.Parameters.AddWithValue("$resultingVersion", payload.ResultingOrderVersion);
            insert.Parameters.AddWithValue("$commandSha256", payload.CommandSha256);
            insert.Parameters.AddWithValue("$resultSha256", payload.ResultSha256);
            insert.Parameters.AddWithValue("$payloadSha256", payloadSha256);
            insert.Parameters.AddWithValue("$keyId", _protector.KeyId);
            insert.Parameters.AddWithValue("$protectedSha256", Sha(protectedBytes));
            insert.Parameters.AddWithValue("$protectedBlob", protectedBytes);
            insert.Parameters.AddWithValue("$now", now);
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Produces lowercase hex, the form that IsSha256 and every stored digest comparison in this
    /// store expect.
    /// </summary>
    private static string Sha(ReadOnlySpan<byte> value) => Convert.ToHexStringLower(SHA256.HashData(value));

    /// <summary>
    /// Accepts only 64 lowercase hex digits, so an uppercase digest fails.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Every validation failure in the store shares this one message, with the cause, when there is
    /// one, as the inner exception.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null) =>
        new("The Hybrid Edge discount overlay is unavailable or invalid.", inner);

    /// <summary>
    /// Captures the store and the result so the journal can run the overlay write inside its own
    /// transaction.
    /// </summary>
    private sealed class OverlayWrite(
        HybridEdgePosOrderDiscountOverlayStoreV2 store,
        PosOrderDiscountResult result) : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        /// <summary>
        /// Delegates to WriteAsync with the journal's connection, transaction and write context.
        /// </summary>
        public ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken) =>
            store.WriteAsync(connection, transaction, context, result, cancellationToken);
    }
}

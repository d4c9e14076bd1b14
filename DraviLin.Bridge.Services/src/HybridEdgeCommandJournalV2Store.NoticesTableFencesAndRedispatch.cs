/*
 * Builds the "not applied" outcome, operation type and amount for local current-payment claims,
 * and reads sanitized notice text out of canonical cloud result JSON. Decides whether a table
 * operational-state command whose expected version jumps past the table's aggregate fence may
 * advance the fence, and collects other local operations that still claim the table. Runs
 * technical-conflict redispatch in three steps: read an existing authorization, prepare from
 * verified conflict evidence, then authorize. Authorizing writes the authorization row, a pending
 * status event and the reactivated journal state in one immediate SQLite transaction, and
 * publishes the event only after commit.
 */
using System;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using Serilog;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store : IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Returns the outcome code, operation type and amount for a claim that was not applied.
    /// Reversal is tested first, then refund, and everything else counts as payment creation. The
    /// amount comes from the claim's local result JSON and is null when it can't be read.
    /// </summary>
    internal static (string Outcome, string OperationType, decimal? MoneyAmount)
        LocalCurrentMoneyNotApplied(
            HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim)
    {
        // The first matching branch returns, so a claim that passes the reversal test never
        // reaches the refund test.
        if (HybridEdgeLocalCurrentPaymentCloudSenderV1
            .IsLocalCurrentReversalClaim(claim))
        {
            return (
                ReversalNotAppliedOutcome,
                "payment.reversed",
                ReadLocalResultAmount(claim, "reversedAmount"));
        }

        if (HybridEdgeLocalCurrentPaymentCloudSenderV1
            .IsLocalCurrentRefundClaim(claim))
        {
            return (
                RefundNotAppliedOutcome,
                "payment.refunded",
                ReadLocalResultAmount(claim, "refundedAmount"));
        }

        // Only two command types can come back here. For example, operationType
        // "payment.cash-created" yields ("cash_payment_not_applied", "payment.cash-created",
        // capturedAmount), and any other payment yields PaymentNotAppliedOutcome with
        // "payment.manual-created".
        var commandType = ReadLocalCurrentPaymentCommandType(claim);
        return (
            commandType == "payment.cash-created"
                ? "cash_payment_not_applied"
                : PaymentNotAppliedOutcome,
            commandType,
            ReadLocalResultAmount(claim, "capturedAmount"));
    }

    /// <summary>
    /// Yields null for null or empty bytes, malformed JSON, a non-object root, a missing property,
    /// a non-number value, or a number that doesn't fit a decimal. For example, {"capturedAmount":
    /// 12.50} gives 12.50, while {"capturedAmount": "12.50"} gives null because the value is a
    /// string.
    /// </summary>
    private static decimal? ReadLocalResultAmount(
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim,
        string name)
    {
        var result = claim.CanonicalLocalResultJsonUtf8;
        if (result is null || result.Length == 0)
        {
            return null;
        }

        try
        {
            // JsonDocument is disposable and rents pooled buffers, so it is scoped to this block.
            using var document = JsonDocument.Parse(result);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty(name, out var amount)
                   && amount.ValueKind == JsonValueKind.Number
                   && amount.TryGetDecimal(out var value)
                ? value
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Falls back to "payment.manual-created" unless operationType is exactly
    /// "payment.cash-created", and also falls back when the payment JSON is malformed.
    /// </summary>
    private static string ReadLocalCurrentPaymentCommandType(
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim)
    {
        try
        {
            using var document = JsonDocument.Parse(
                claim.CanonicalPaymentJsonUtf8);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty(
                       "operationType",
                       out var operationType)
                   && operationType.GetString() == "payment.cash-created"
                ? "payment.cash-created"
                : "payment.manual-created";
        }
        catch (JsonException)
        {
            return "payment.manual-created";
        }
    }

    /// <summary>
    /// Reads the "notice" object from a canonical result. When the input is null or empty, the JSON
    /// is malformed, or "notice" is missing or not an object, every field is null.
    /// </summary>
    private static CloudNotice ReadCloudNotice(string? canonicalResultJson)
    {
        if (string.IsNullOrEmpty(canonicalResultJson))
        {
            return new CloudNotice(null, null, null, null, null, null, null);
        }

        try
        {
            using var document = JsonDocument.Parse(canonicalResultJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("notice", out var notice)
                || notice.ValueKind != JsonValueKind.Object)
            {
                return new CloudNotice(null, null, null, null, null, null, null);
            }

            // The arguments are positional, so this order of seven notice fields must match the
            // CloudNotice constructor's parameter order.
            return new CloudNotice(
                ReadNoticeText(notice, "orderNumber"),
                ReadNoticeText(notice, "tableName"),
                ReadNoticeText(notice, "targetTableName"),
                ReadNoticeText(notice, "otherOrderNumber"),
                ReadNoticeText(notice, "dailyOrderNumber"),
                ReadNoticeText(notice, "dailyBusinessDate"),
                ReadNoticeText(notice, "dailyOtherOrderNumber"));
        }
        catch (JsonException)
        {
            return new CloudNotice(null, null, null, null, null, null, null);
        }
    }

    /// <summary>
    /// Accepts only string values. It removes control characters before trimming, turns an empty
    /// result into null, and truncates to MaximumNoticeTextLength. For example, "\t A \r" becomes "
    /// A " and then "A".
    /// </summary>
    private static string? ReadNoticeText(JsonElement notice, string name)
    {
        if (!notice.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.String
            || value.GetString() is not { } raw)
        {
            return null;
        }

        // Control characters are filtered at any position, not just at the ends, so embedded line
        // breaks are dropped as well.
        var safe = new string(raw.Where(character => !char.IsControl(character)).ToArray()).Trim();
        if (safe.Length == 0)
        {
            return null;
        }

        // Truncation counts UTF-16 code units and keeps the leading part of the text.
        return safe.Length <= MaximumNoticeTextLength
            ? safe
            : safe[..MaximumNoticeTextLength];
    }

    /// <summary>
    /// Returns null when the gap logic doesn't apply: no fence, a command other than a table
    /// operational-state change, a branch-scoped command, no expected version, or no strict version
    /// gap. Otherwise it returns a gap that either allows advancing, with the unsent local
    /// claimants, or refuses, with the head state that explains why.
    /// </summary>
    private async Task<TableStateFenceGap?> ResolveTableStateCurrentFenceAdvanceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        AggregateFence? fence,
        CancellationToken cancellationToken)
    {
        if (fence is null
            || command.CommandType != "table.operational-state-changed"
            || command.AggregateType != "table"
            || command.BranchId is not null
            || command.ExpectedAggregateVersion is not { } expectedVersion
            || !HasStrictAggregateVersionGap(
                fence.LatestExpectedAggregateVersion,
                expectedVersion))
        {
            return null;
        }

        string headState;
        try
        {
            // Loads the binding of the fence's latest operation and checks that it belongs to the
            // same business, node, unbranched table and aggregate. Its local sequence and expected
            // version must also equal what the fence recorded. Any difference becomes the
            // synthetic state "binding-mismatch".
            var stored = await ReadRequiredDispatchBindingAsync(
                    connection,
                    transaction,
                    fence.LatestOperationId,
                    cancellationToken)
                .ConfigureAwait(false);
            headState = stored.BusinessId == command.BusinessId
                        && string.Equals(stored.NodeId, command.NodeId, StringComparison.Ordinal)
                        && stored.BranchId is null
                        && string.Equals(
                            stored.AggregateType,
                            command.AggregateType,
                            StringComparison.Ordinal)
                        && string.Equals(
                            stored.AggregateId,
                            command.AggregateId,
                            StringComparison.Ordinal)
                        && stored.LocalSequence == fence.LatestLocalSequence
                        && stored.ExpectedAggregateVersion
                        == fence.LatestExpectedAggregateVersion
                ? stored.TransportState
                : "binding-mismatch";
        }
        catch (InvalidDataException)
        {
            // A binding read that throws InvalidDataException is reported as "unavailable" instead
            // of failing the caller's transaction.
            headState = "unavailable";
        }

        // Only an acked head can advance. Every other state, including "binding-mismatch" and
        // "unavailable", produces a refusing gap that carries that state for logging.
        if (!string.Equals(headState, "acked", StringComparison.Ordinal))
        {
            return new TableStateFenceGap(
                false,
                headState,
                ImmutableArray<string>.Empty);
        }

        // An acked head still refuses the advance when this check fails for journal entries on the
        // aggregate after the fence's latest local sequence.
        if (!await HasNoUnresolvedOrNewerAggregateJournalEntriesAsync(
                    connection,
                    transaction,
                    command,
                    fence.LatestLocalSequence,
                    cancellationToken)
                .ConfigureAwait(false))
        {
            return new TableStateFenceGap(
                false,
                "acked-with-later-entries",
                ImmutableArray<string>.Empty);
        }

        // Claimants are read only on the advancing path. They are logged as a count and returned
        // so the caller can see which local table changes are still in flight.
        var localClaimants = await ReadUnsentLocalTableClaimantsAsync(
                connection,
                transaction,
                command,
                cancellationToken)
            .ConfigureAwait(false);
        Log.Information(
            "Hybrid Edge table-state fence advanced to the table's current version: table {TableId}, fence version {FenceVersion}, expected version {ExpectedVersion}, head {HeadState}, unsent local moves or merges {UnsentLocalTableChanges}.",
            ShortTableId(command),
            fence.LatestExpectedAggregateVersion,
            expectedVersion,
            headState,
            localClaimants.Length);
        return new TableStateFenceGap(true, headState, localClaimants);
    }

    /// <summary>
    /// Finds operations whose own journal row targets a different aggregate but which still hold an
    /// active, unreleased claim on this table and have not finished sending (pending, dispatching
    /// or ack_uncertain). DISTINCT collapses an operation that has several claim rows. Ordering by
    /// operation id keeps the result deterministic.
    /// </summary>
    private static async Task<ImmutableArray<string>> ReadUnsentLocalTableClaimantsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        CancellationToken cancellationToken)
    {
        await using var lookup = connection.CreateCommand();
        lookup.Transaction = transaction;
        lookup.CommandText =
            """
            SELECT DISTINCT journal.operation_id
            FROM hybrid_edge_command_v2_aggregate_claims AS claim
            INNER JOIN hybrid_edge_command_v2_journal AS journal
              ON journal.operation_id = claim.operation_id
            WHERE claim.business_id = $businessId
              AND claim.node_id = $nodeId
              AND claim.aggregate_type = $aggregateType
              AND claim.aggregate_id = $aggregateId
              AND claim.claim_state = 'active'
              AND claim.released_at_utc IS NULL
              AND journal.business_id = claim.business_id
              AND journal.node_id = claim.node_id
              AND NOT (journal.aggregate_type = claim.aggregate_type
                       AND journal.aggregate_id = claim.aggregate_id)
              AND journal.transport_state IN (
                  'pending', 'dispatching', 'ack_uncertain')
            ORDER BY journal.operation_id;
            """;
        // The SQL also names $businessId, $aggregateType and $aggregateId, which
        // AddAggregateParameters supplies. Node id is bound separately on the next line.
        AddAggregateParameters(lookup, command);
        AddParameter(lookup, "$nodeId", command.NodeId);

        var operationIds = ImmutableArray.CreateBuilder<string>();
        await using var reader = await lookup.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            operationIds.Add(reader.GetString(0));
        }

        return operationIds.ToImmutable();
    }

    /// <summary>
    /// For a stored table operational-state binding, lists operations with a lower local sequence
    /// that claim this table while targeting another aggregate. Unlike the unsent lookup, it
    /// ignores claim state, release time and transport state. Any other binding gets an empty list
    /// without a query.
    /// </summary>
    private static async Task<ImmutableArray<string>> ReadEarlierLocalTableClaimantsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        StoredBinding stored,
        CancellationToken cancellationToken)
    {
        if (stored.CommandType != "table.operational-state-changed"
            || stored.AggregateType != "table")
        {
            return ImmutableArray<string>.Empty;
        }

        await using var lookup = connection.CreateCommand();
        lookup.Transaction = transaction;
        lookup.CommandText =
            """
            SELECT DISTINCT journal.operation_id
            FROM hybrid_edge_command_v2_aggregate_claims AS claim
            INNER JOIN hybrid_edge_command_v2_journal AS journal
              ON journal.operation_id = claim.operation_id
            WHERE claim.business_id = $businessId
              AND claim.node_id = $nodeId
              AND claim.aggregate_type = $aggregateType
              AND claim.aggregate_id = $aggregateId
              AND journal.business_id = claim.business_id
              AND journal.node_id = claim.node_id
              AND NOT (journal.aggregate_type = claim.aggregate_type
                       AND journal.aggregate_id = claim.aggregate_id)
              AND journal.local_sequence < $localSequence
            ORDER BY journal.operation_id;
            """;
        // Parameters come from the stored binding, not from an incoming command, so the lookup is
        // anchored to that binding's own local sequence.
        AddParameter(lookup, "$businessId", stored.BusinessId);
        AddParameter(lookup, "$nodeId", stored.NodeId);
        AddParameter(lookup, "$aggregateType", stored.AggregateType);
        AddParameter(lookup, "$aggregateId", stored.AggregateId);
        AddParameter(lookup, "$localSequence", stored.LocalSequence);

        var operationIds = ImmutableArray.CreateBuilder<string>();
        await using var reader = await lookup.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            operationIds.Add(reader.GetString(0));
        }

        return operationIds.ToImmutable();
    }

    /// <summary>
    /// Emits a warning for a gap that was refused. The head state explains why, and the table id is
    /// shortened.
    /// </summary>
    private static void LogTableStateFenceGap(
        HybridEdgeTypedPosCommandV2 command,
        AggregateFence fence,
        TableStateFenceGap gap)
    {
        Log.Warning(
            "Hybrid Edge table-state fence gap: table {TableId}, fence version {FenceVersion}, expected version {ExpectedVersion}, head {HeadState}.",
            ShortTableId(command),
            fence.LatestExpectedAggregateVersion,
            command.ExpectedAggregateVersion,
            gap.HeadState);
    }

    /// <summary>
    /// Keeps at most the first eight characters of the aggregate id for log output. For example,
    /// "abcdefghij" becomes "abcdefgh", and "abc" stays "abc".
    /// </summary>
    private static string ShortTableId(
        HybridEdgeTypedPosCommandV2 command)
        => command.AggregateId.Length <= 8
            ? command.AggregateId
            : command.AggregateId[..8];

    /// <summary>
    /// Validates the scope, then reads any stored authorization for the receipt inside its own
    /// transaction and commits. It returns null when none exists.
    /// </summary>
    internal async Task<HybridEdgeTechnicalConflictRedispatchStoredAuthorizationV1?>
        ReadTechnicalConflictRedispatchAuthorizationAsync(
            int businessId,
            string nodeId,
            string receiptId,
            CancellationToken cancellationToken = default)
    {
        ValidateTechnicalRedispatchScope(businessId, nodeId, receiptId);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // deferred: false starts an immediate transaction, which takes SQLite's write lock up
        // front. Reads then see a state that no other writer can change before commit.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            var authorization = await ReadTechnicalRedispatchAuthorizationCoreAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    receiptId,
                    cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return authorization;
        }
        catch
        {
            // Rollback uses CancellationToken.None so that a cancelled caller token cannot stop
            // the rollback, and the original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Validates the scope, reads and verifies the technical-conflict evidence, commits, and
    /// returns the evidence's preparation, or null when no evidence is returned.
    /// </summary>
    internal async Task<HybridEdgeTechnicalConflictRedispatchPreparationV1?>
        PrepareTechnicalConflictRedispatchAsync(
            int businessId,
            string nodeId,
            string receiptId,
            CancellationToken cancellationToken = default)
    {
        ValidateTechnicalRedispatchScope(businessId, nodeId, receiptId);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            var evidence = await ReadAndVerifyTechnicalConflictEvidenceAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    receiptId,
                    cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return evidence?.Preparation;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Authorizes a redispatch idempotently. If an authorization already exists for the receipt, it
    /// is checked and its receipt returned. Otherwise the evidence is re-verified against the
    /// caller's preparation, and the authorization, a pending status event and the journal
    /// reactivation are written in one transaction.
    /// </summary>
    internal async
        Task<HybridEdgeTechnicalConflictRedispatchReceiptV1?>
        AuthorizeTechnicalConflictRedispatchAsync(
            HybridEdgeTechnicalConflictRedispatchPreparationV1 preparation,
            string redispatchReasonCode,
            string requiredAuthorizationPermission,
            string authorizerDeviceId,
            string authorizerUserId,
            int authorizerRoleVersion,
            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preparation);
        ValidateTechnicalRedispatchScope(
            preparation.BusinessId,
            preparation.NodeId,
            preparation.ReceiptId);
        ValidateBoundedIdentity(
            authorizerDeviceId,
            128,
            nameof(authorizerDeviceId));
        ValidateBoundedIdentity(
            authorizerUserId,
            128,
            nameof(authorizerUserId));
        // Role versions start at 1, so 0 and negative values are rejected before any database
        // work.
        if (authorizerRoleVersion <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(authorizerRoleVersion));
        }

        // Exactly one reason code and one required permission are accepted, compared ordinally.
        // Any other value throws before a connection is opened.
        if (!string.Equals(
                redispatchReasonCode,
                "technical_contract_remediated",
                StringComparison.Ordinal)
            || !string.Equals(
                requiredAuthorizationPermission,
                "CanApproveCashDifference",
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The technical redispatch authorization contract is invalid.");
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            // A repeat call for the same receipt ends here. The stored authorization is checked
            // against this request by RequireExistingAuthorizationMatches, and its original
            // receipt is returned without writing anything new.
            var existing = await ReadTechnicalRedispatchAuthorizationCoreAsync(
                    connection,
                    transaction,
                    preparation.BusinessId,
                    preparation.NodeId,
                    preparation.ReceiptId,
                    cancellationToken)
                .ConfigureAwait(false);
            if (existing is not null)
            {
                RequireExistingAuthorizationMatches(
                    existing,
                    preparation,
                    redispatchReasonCode,
                    requiredAuthorizationPermission);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return existing.Receipt;
            }

            var evidence =
                await ReadAndVerifyTechnicalConflictEvidenceAsync(
                        connection,
                        transaction,
                        preparation.BusinessId,
                        preparation.NodeId,
                        preparation.ReceiptId,
                        cancellationToken)
                    .ConfigureAwait(false);
            // Missing evidence, or a preparation that no longer matches fresh evidence, returns
            // null instead of throwing. The transaction still commits because this method has
            // written nothing on this path.
            if (evidence is null
                || !PreparationsMatch(preparation, evidence.Preparation))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return null;
            }

            // The comparison is ordinal on formatted strings, so it orders times correctly only
            // while both values share the same fixed-width format. An authorization time earlier
            // than terminalization throws.
            var authorizedAtUtc = HybridEdgeCommandJournalV2Fingerprint
                .FormatTimestamp(RequireStrictUtcNow(
                    "technical conflict redispatch"));
            if (string.CompareOrdinal(
                    authorizedAtUtc,
                    evidence.TerminalizedAtUtc) < 0)
            {
                throw new InvalidDataException(
                    "The technical conflict redispatch clock regressed.");
            }

            // The receipt id factory also supplies authorization ids. Guid.Empty is refused, and
            // "D" formatting gives the 36-character hyphenated form.
            var authorizationIdentity = _receiptIdFactory();
            if (authorizationIdentity == Guid.Empty)
            {
                throw new InvalidDataException(
                    "The technical redispatch authorization identity is invalid.");
            }

            var authorizationId = authorizationIdentity.ToString("D");
            // The hash covers the new id, the preparation, the required permissions, the reason,
            // the permission, the authorizer's device, user and role version, and the time. The
            // insert receives the same values, so the stored hash describes the stored row.
            var authorizationSha256 =
                ComputeTechnicalRedispatchAuthorizationSha256(
                    authorizationId,
                    preparation,
                    evidence.RequiredUserPermissionsJson,
                    redispatchReasonCode,
                    requiredAuthorizationPermission,
                    authorizerDeviceId,
                    authorizerUserId,
                    authorizerRoleVersion,
                    authorizedAtUtc);
            await InsertTechnicalRedispatchAuthorizationAsync(
                    connection,
                    transaction,
                    authorizationId,
                    authorizationSha256,
                    preparation,
                    evidence.RequiredUserPermissionsJson,
                    redispatchReasonCode,
                    requiredAuthorizationPermission,
                    authorizerDeviceId,
                    authorizerUserId,
                    authorizerRoleVersion,
                    authorizedAtUtc,
                    cancellationToken)
                .ConfigureAwait(false);
            // The injected fault lands after the insert but before any status change, and the
            // catch below rolls the insert back.
            _faultInjector?.ThrowIfRequested(
                HybridEdgeCommandJournalV2FaultPoint
                    .AfterTechnicalRedispatchAuthorizationInsert);
            // The status event goes into the same transaction as the authorization. It is stamped
            // with authorizedAtUtc and keeps the stored retry count rather than resetting it.
            var statusEvent = await LocalNodeDurableEventStore
                .AppendHybridEdgeCommandV2StatusAsync(
                    connection,
                    transaction,
                    preparation.OperationId,
                    "pending",
                    evidence.Stored.RetryCount,
                    authorizedAtUtc,
                    cancellationToken)
                .ConfigureAwait(false);

            // The journal row is reactivated first, then the overlay is required to show
            // reactivation. A failure in either undoes the authorization and the status event
            // through the rollback.
            await ReactivateTechnicalConflictJournalAsync(
                    connection,
                    transaction,
                    preparation,
                    evidence.Stored.RetryCount,
                    authorizedAtUtc,
                    cancellationToken)
                .ConfigureAwait(false);
            await RequireTechnicalConflictOverlayReactivatedAsync(
                    connection,
                    transaction,
                    evidence.Stored,
                    preparation,
                    cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Publishing comes after commit, so subscribers never receive an event whose
            // transaction was rolled back.
            PublishCommitted(statusEvent);
            // The conflict response hash is passed twice: once as the conflict hash, and once as
            // the not-applied proof value paired with TechnicalConflictNotAppliedProofKind. The
            // state reported is "pending", matching the appended status event.
            return new HybridEdgeTechnicalConflictRedispatchReceiptV1(
                authorizationId,
                authorizationSha256,
                preparation.OperationId,
                preparation.ReceiptId,
                preparation.LocalSequence,
                preparation.AttemptId,
                preparation.AttemptNumber,
                preparation.ConflictResponseSha256,
                TechnicalConflictNotAppliedProofKind,
                preparation.ConflictResponseSha256,
                preparation.OverlayMemberCount,
                preparation.OverlaySetSha256,
                redispatchReasonCode,
                requiredAuthorizationPermission,
                authorizedAtUtc,
                "pending");
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}

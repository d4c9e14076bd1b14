/*
 * Holds the journal store's checks around refund recovery, unsynced money work and request
 * validation. HasVerifiedUnchangedAckContinuationAsync lets an order command continue after an
 * acknowledged delivery or kitchen step that left the aggregate version unchanged, and records
 * that decision in node metadata. The refund path has three parts. The candidate finder picks a
 * rejected refund operation, throttled per operation id through an in-memory retry map. The
 * signed-status predicates decide whether an inquiry response permits requeueing.
 * MarkUnverifiedRefundPendingAfterSignedStatusAsync then temporarily widens the transport
 * transition trigger inside the caller's transaction to move the row back to pending.
 * ValidateRequest and its helpers reject append requests outside the registered contract or lease
 * identity.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Polly;
using Serilog;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store :
    IHybridEdgeCommandDispatchStoreV2,
    IHybridEdgeLocalCurrentPaymentJournalV1
{
    private async Task<bool> HasVerifiedUnchangedAckContinuationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        AggregateFence? fence,
        CancellationToken cancellationToken)
    {
        // Only order commands with a positive expected version qualify, and that version must
        // equal the fence's latest expected version. For example, a command expecting 7 needs a
        // fence whose latest expected version is also 7.
        if (fence is null ||
            !string.Equals(command.AggregateType, "order", StringComparison.Ordinal) ||
            command.ExpectedAggregateVersion is not long expectedBefore ||
            expectedBefore <= 0 ||
            fence.LatestExpectedAggregateVersion != expectedBefore)
        {
            return false;
        }

        // The head is the fence's latest operation. It must be an acked delivery or kitchen step
        // for the same business, node, branch and aggregate, sitting at the fence's local sequence
        // and carrying the same expected version as the incoming command.
        var head = await ReadRequiredDispatchBindingAsync(
            connection,
            transaction,
            fence.LatestOperationId,
            cancellationToken).ConfigureAwait(false);
        if (!HasValidStoredIdentity(head) ||
            !string.Equals(head.TransportState, "acked", StringComparison.Ordinal) ||
            head.CommandType is not ("delivery.lifecycle" or "kitchen.item-workflow") ||
            head.BusinessId != command.BusinessId ||
            !string.Equals(head.NodeId, command.NodeId, StringComparison.Ordinal) ||
            head.BranchId != command.BranchId ||
            !string.Equals(head.AggregateType, command.AggregateType, StringComparison.Ordinal) ||
            !string.Equals(head.AggregateId, command.AggregateId, StringComparison.Ordinal) ||
            head.LocalSequence != fence.LatestLocalSequence ||
            head.ExpectedAggregateVersion != command.ExpectedAggregateVersion)
        {
            return false;
        }

        // A head operation that holds any row in the aggregate claims table is excluded from this
        // continuation.
        await using var claims = connection.CreateCommand();
        claims.Transaction = transaction;
        claims.CommandText = """
SELECT EXISTS (
    SELECT 1 FROM hybrid_edge_command_v2_aggregate_claims
    WHERE operation_id = $operationId);
""";
        AddParameter(claims, "$operationId", head.OperationId);
        if (Convert.ToInt64(await claims.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) != 0)
        {
            return false;
        }

        HybridEdgeVerifiedCommandDispatchResponseV2? ack;
        // An ack that the protected reader cannot read back as valid data counts as no
        // continuation rather than an error.
        try
        {
            ack = await HybridEdgeCommandJournalV2ProtectedTerminalAckReader.ReadExactAsync(
                connection,
                transaction,
                head.OperationId,
                _database.TerminalAckResponseVerifierV2,
                _protector,
                cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            return false;
        }

        // Null-forgiving is sound because the guard at the top already required a positive
        // expected version.
        if (ack is null || !IsUnchangedAckContinuationVersion(
                ack.ResultingAggregateVersion,
                command.ExpectedAggregateVersion!.Value,
                HybridEdgeCommandResultStatusV1.IsReconciled(ack)))
        {
            return false;
        }

        // ON CONFLICT DO NOTHING keeps the first audit record for each head operation id, so
        // repeated checks for the same head do not overwrite it.
        await using (var audit = connection.CreateCommand())
        {
            audit.Transaction = transaction;
            audit.CommandText = """
INSERT INTO local_node_metadata (key, value, updated_at_utc)
VALUES ($key, $value, $now)
ON CONFLICT(key) DO NOTHING;
""";
            AddParameter(audit, "$key", $"hybrid_edge_unchanged_ack_v1:{head.OperationId}");
            AddParameter(
                audit,
                "$value",
                JsonSerializer.Serialize(new
                {
                    commandType = head.CommandType,
                    expectedAggregateVersion = head.ExpectedAggregateVersion,
                    resultingAggregateVersion = ack.ResultingAggregateVersion,
                    cloudReceiptId = ack.CloudReceiptId,
                }));
            AddParameter(audit, "$now", HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(_timeProvider.GetUtcNow()));
            await audit.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        Log.Information(
            "Hybrid Edge order step follows a {CommandType} step Cloud left at version {Version}.",
            head.CommandType,
            head.ExpectedAggregateVersion);
        return true;
    }

    /// <summary>
    /// An ack continues unchanged when the resulting version equals the expected one, or when it is
    /// reconciled and exactly one higher. With expected 5, a result of 5 passes, and 6 passes only
    /// when reconciled. The long.MaxValue guard keeps expected + 1 from overflowing.
    /// </summary>
    internal static bool IsUnchangedAckContinuationVersion(
        long? resultingVersion,
        long expectedVersion,
        bool reconciled)
    {
        return resultingVersion == expectedVersion
            || (reconciled && expectedVersion < long.MaxValue && resultingVersion == expectedVersion + 1);
    }

    /// <summary>
    /// Opens and disposes its own connection, then delegates to the static overload, which runs
    /// without an explicit transaction.
    /// </summary>
    public async Task<bool> HasUnsyncedMoneyOperationsAsync(
        int businessId,
        string nodeId,
        IReadOnlyCollection<string> orderStableSyncIds,
        CancellationToken cancellationToken = default)
    {
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using (connection)
        {
            return await HasUnsyncedMoneyOperationsAsync(
                connection,
                businessId,
                nodeId,
                orderStableSyncIds,
                cancellationToken).ConfigureAwait(false);
        }
    }

    internal static async Task<bool> HasUnsyncedMoneyOperationsAsync(
        SqliteConnection connection,
        int businessId,
        string nodeId,
        IReadOnlyCollection<string> orderStableSyncIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(orderStableSyncIds);
        // Blank ids are dropped and duplicates collapsed. Zero ids, or more than two, return false
        // without querying, as does a non-positive business or blank node.
        var ids = orderStableSyncIds
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (businessId <= 0 || string.IsNullOrWhiteSpace(nodeId) || ids.Length is 0 or > 2)
        {
            return false;
        }

        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_journal
    WHERE business_id = $business
      AND node_id = $node
      AND aggregate_type = 'order'
      AND aggregate_id IN ($first, $second)
      AND command_type IN ($cash, $manual, $reversed, $paymentRefunded, $orderRefunded)
      AND transport_state IN ('pending', 'dispatching', 'ack_uncertain'));
""";
        AddParameter(command, "$business", businessId);
        AddParameter(command, "$node", nodeId);
        // With a single id, ids[0] and ids[^1] are the same value, so the IN list matches just
        // that order.
        AddParameter(command, "$first", ids[0]);
        AddParameter(command, "$second", ids[^1]);
        AddParameter(command, "$cash", "payment.cash-created");
        AddParameter(command, "$manual", "payment.manual-created");
        AddParameter(command, "$reversed", "payment.reversed");
        AddParameter(command, "$paymentRefunded", "payment.refunded");
        AddParameter(command, "$orderRefunded", "order.refunded");
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Money work counts as unsynced while a cash, manual, reversal or refund command for these
        // orders is still pending, dispatching or ack-uncertain.
        return Convert.ToInt64(value) == 1;
    }

    /// <summary>
    /// Passes markAttempted false so that probing for work does not push any operation's retry time
    /// forward.
    /// </summary>
    internal async Task<bool> HasUnverifiedTerminalRefundInquiryWorkAsync(
        CancellationToken cancellationToken)
    {
        return await FindUnverifiedTerminalRefundCandidateAsync(
            markAttempted: false,
            cancellationToken).ConfigureAwait(false) is not null;
    }

    internal async Task<HybridEdgeCommandJournalV2Entry?> FindUnverifiedTerminalRefundCandidateAsync(
        bool markAttempted,
        CancellationToken cancellationToken)
    {
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using (connection)
        {
            // An immediate (non-deferred) transaction takes the write lock up front, so candidate
            // selection and the stored-binding reads see one consistent state.
            var transaction = connection.BeginTransaction(deferred: false);
            await using (transaction)
            {
                try
                {
                    await using var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = SelectUnverifiedTerminalRefundCandidateSql;
                    // Binding NULL makes the shared candidate query return rows of operation ids.
                    // The single-id check below reuses the same SQL with a concrete id.
                    AddParameter(command, "$operationId", DBNull.Value);
                    var operationIds = new List<string>();
                    await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            operationIds.Add(reader.GetString(0));
                        }
                    }

                    var now = _timeProvider.GetUtcNow();
                    foreach (var operationId in operationIds)
                    {
                        // Operations whose retry time has not yet passed are skipped. Time comes
                        // from the injected time provider.
                        if (_unverifiedRefundInquiryRetryAt.TryGetValue(operationId, out var retryAfter) &&
                            now < retryAfter)
                        {
                            continue;
                        }

                        var stored = await ReadRequiredDispatchBindingAsync(
                            connection,
                            transaction,
                            operationId,
                            cancellationToken).ConfigureAwait(false);
                        // Only bindings with a valid stored identity and still in the rejected
                        // state are returned. The first such operation in query order wins.
                        if (!HasValidStoredIdentity(stored) ||
                            !string.Equals(stored.TransportState, "rejected", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        if (markAttempted)
                        {
                            // Marking an attempt sets the next allowed inquiry one minute after
                            // now. Entries stay in the map, and a later call may replace them.
                            _unverifiedRefundInquiryRetryAt[operationId] = now.AddMinutes(1);
                        }

                        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                        return ToEntry(stored);
                    }

                    // The transaction is committed even when nothing qualifies, because nothing
                    // was written.
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return null;
                }
                catch
                {
                    // Rollback uses CancellationToken.None so a cancelled caller still releases
                    // the write lock before the exception is rethrown.
                    await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                    throw;
                }
            }
        }
    }

    private static async Task<bool> IsUnverifiedTerminalRefundCandidateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = SelectUnverifiedTerminalRefundCandidateSql;
        AddParameter(command, "$operationId", operationId);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // The scalar is the first column of the first row. It counts as a candidate only when that
        // value equals the requested id under ordinal comparison; a null or different value yields
        // false.
        return string.Equals(value as string, operationId, StringComparison.Ordinal);
    }

    /// <summary>
    /// A retry is allowed only when the signed inquiry reports NotObserved for exactly this
    /// operation, attempt and request hash. The hash is compared in fixed time.
    /// </summary>
    internal static bool IsSignedNotObservedRefundRetryAuthorized(
        HybridEdgeVerifiedCommandStatusInquiryResponseV2? verifiedResponse,
        string operationId,
        string attemptId,
        string requestSha256)
    {
        if (verifiedResponse is null)
        {
            return false;
        }

        var response = verifiedResponse.Response;
        return response.Disposition == HybridEdgeCommandStatusInquiryDispositionV2.NotObserved &&
            string.Equals(response.OperationId, operationId, StringComparison.Ordinal) &&
            string.Equals(response.OriginalAttemptId, attemptId, StringComparison.Ordinal) &&
            FixedTimeSha256Equals(response.OriginalRequestSha256, requestSha256);
    }

    internal static bool IsSignedLegacyRefundRejectionCorrectionAuthorized(
        HybridEdgeVerifiedCommandStatusInquiryResponseV2? verifiedResponse,
        string operationId,
        string attemptId,
        string requestSha256,
        string commandType = "order.refunded")
    {
        if (verifiedResponse is null)
        {
            return false;
        }

        // For order.refunded, both the current reason code and the older hyphenated code are
        // accepted. In each case the replay code inside the canonical result must match the same
        // spelling.
        var usesCurrentReasonCode = string.Equals(
            verifiedResponse.Response.ReasonCode,
            "edge_pos_order_refund_evidence_drift",
            StringComparison.Ordinal);
        // item-options-replaced expects an underscore reason code but a hyphenated replay code.
        // Any other command type maps to null and is refused.
        var expectedReasonAndReplayCode = commandType switch
        {
            "order.refunded" => usesCurrentReasonCode
                ? ("edge_pos_order_refund_evidence_drift", "edge_pos_order_refund_evidence_drift")
                : ("order-refund-evidence-drift", "order-refund-evidence-drift"),
            "order.item-options-replaced" =>
                ("order_binding_invalid",
                 "order-binding-invalid"),
            _ => ((string?)null, (string?)null),
        };
        var (expectedReasonCode, expectedReplayCode) = expectedReasonAndReplayCode;
        if (expectedReasonCode is null)
        {
            return false;
        }

        var response = verifiedResponse.Response;
        // A correction needs a permanent rejection with the expected reason, a non-blank receipt,
        // result hash, watermark and canonical result, and identity fields matching this attempt.
        if (response.Disposition != HybridEdgeCommandStatusInquiryDispositionV2.PermanentlyRejected ||
            !string.Equals(response.ReasonCode, expectedReasonCode, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(response.CloudReceiptId) ||
            string.IsNullOrWhiteSpace(response.ResultSha256) ||
            string.IsNullOrWhiteSpace(response.ServerWatermark) ||
            string.IsNullOrWhiteSpace(response.CanonicalResultJson) ||
            !string.Equals(response.OperationId, operationId, StringComparison.Ordinal) ||
            !string.Equals(response.OriginalAttemptId, attemptId, StringComparison.Ordinal) ||
            !FixedTimeSha256Equals(response.OriginalRequestSha256, requestSha256))
        {
            return false;
        }

        // The canonical result must be a JSON object whose reasonCode string equals the expected
        // replay code. Malformed JSON returns false instead of throwing.
        try
        {
            using var document = JsonDocument.Parse(response.CanonicalResultJson);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("reasonCode", out var value) &&
                value.ValueKind == JsonValueKind.String &&
                string.Equals(value.GetString(), expectedReplayCode, StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    internal static bool IsSignedConfirmedRefundReplayAuthorized(
        HybridEdgeVerifiedCommandStatusInquiryResponseV2? response,
        string operationId,
        string attemptId,
        string requestSha256)
    {
        if (response is null)
        {
            return false;
        }

        var status = response.Response;
        // The pattern "Applied or Replayed" binds inside the is-expression, so the remaining
        // conditions apply to both dispositions. String == here is ordinal.
        return status.Disposition
            is HybridEdgeCommandStatusInquiryDispositionV2.Applied
                or HybridEdgeCommandStatusInquiryDispositionV2.Replayed &&
            status.OperationId == operationId &&
            status.OriginalAttemptId == attemptId &&
            FixedTimeSha256Equals(status.OriginalRequestSha256, requestSha256) &&
            !string.IsNullOrWhiteSpace(status.CloudReceiptId) &&
            !string.IsNullOrWhiteSpace(status.ResultSha256) &&
            !string.IsNullOrWhiteSpace(status.ServerWatermark) &&
            !string.IsNullOrWhiteSpace(status.CanonicalResultJson);
    }

    private static async Task MarkUnverifiedRefundPendingAfterSignedStatusAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        StoredBinding stored,
        string timestamp,
        bool legacyTechnicalRejection,
        bool confirmedReplay,
        CancellationToken cancellationToken)
    {
        var trigger = await ReadTransportTransitionTriggerAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // The trigger text is normalized to LF so the searches below behave the same for
        // CRLF-stored SQL.
        var normalized = trigger.Replace("\r\n", "\n", StringComparison.Ordinal);
        var begin = normalized.LastIndexOf("\nBEGIN", StringComparison.Ordinal);
        // guardEnd is the last ')' before the final BEGIN line, taken as the close of the WHEN NOT
        // ( guard. A missing BEGIN, or BEGIN at index 0, gives -1 and fails.
        var guardEnd = begin > 0
            ? normalized.LastIndexOf(')', begin - 1)
            : -1;
        if (guardEnd < 0 || !normalized.Contains("WHEN NOT (", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Unsupported refund transport transition trigger.");
        }

        // The clause admits only rejected-to-pending moves of signed-v2 refund or item-options
        // commands with one of the listed prior errors and requeue reasons. It also requires
        // retry_count to rise by one and all response and receipt columns to stay or become NULL.
        const string admission = """
OR (OLD.transport_state = 'rejected' AND NEW.transport_state = 'pending'
    AND OLD.source_kind = 'signed-v2'
    AND OLD.command_type IN ('order.refunded', 'order.item-options-replaced')
    AND OLD.last_error_code IN ('hybrid_edge_v2_dispatch_validation_failed',
        'hybrid_edge_v2_dispatch_edge_v2_terminal_receipt_conflict')
    AND NEW.last_error_code IN (
        'refund_unverified_status_not_observed_requeued',
        'refund_legacy_signed_rejection_correction_requeued',
        'refund_signed_terminal_replay_requeued')
    AND NEW.retry_count = OLD.retry_count + 1
    AND NEW.cloud_receipt_id IS NULL AND NEW.server_watermark IS NULL
    AND NEW.acked_at_utc IS NULL
    AND OLD.response_sha256 IS NULL AND NEW.response_sha256 IS NULL
    AND OLD.response_signing_key_id IS NULL
    AND NEW.response_signing_key_id IS NULL
    AND OLD.response_signature IS NULL AND NEW.response_signature IS NULL
    AND OLD.canonical_response_body IS NULL
    AND NEW.canonical_response_body IS NULL)
""";
        // Inserting before the guard's closing parenthesis ORs the admission into the NOT (...)
        // condition, so the trigger lets exactly these rows through.
        var relaxed = normalized.Insert(guardEnd, "\n" + admission);
        await ReplaceTransportTransitionTriggerAsync(
            connection,
            transaction,
            relaxed,
            cancellationToken).ConfigureAwait(false);
        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = MarkUnverifiedRefundPendingAfterSignedStatusSql;
        AddParameter(
            update,
            "$reason",
            confirmedReplay
                ? ConfirmedRefundReplayRequeuedReason
                : legacyTechnicalRejection
                    ? LegacyRefundCorrectionRequeuedReason
                    : UnverifiedRefundRequeuedReason);
        AddParameter(update, "$timestamp", timestamp);
        AddParameter(update, "$operationId", stored.OperationId);
        // Exactly one row must change. Throwing here skips restoring the trigger below, leaving
        // that to the enclosing transaction's rollback, since SQLite schema changes are
        // transactional.
        if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException("The signed NotObserved refund status changed before recovery.");
        }

        // The original, un-normalized trigger text is restored so later transitions are checked by
        // the strict guard again.
        await ReplaceTransportTransitionTriggerAsync(
            connection,
            transaction,
            trigger,
            cancellationToken).ConfigureAwait(false);

        await LocalNodeDatabaseService.ReconcileDirectStaleReceiptVersionSlotFenceHeadsAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks run in order: command present, kernel evidence or supported current evaluation, lease
    /// binding present, then the exact registry descriptor, a null command branch and a valid
    /// aggregate version. After that come the envelope, the lease identity and the timestamp.
    /// </summary>
    private static void ValidateRequest(HybridEdgeCommandJournalV2AppendRequest request)
    {
        ArgumentNullException.ThrowIfNull(request.Command);
        if (request.KernelEvidence is null &&
            !HybridEdgeCurrentCommandEvaluation.Supports(request.Command.CommandType))
        {
            throw new ArgumentException(
                "This command requires caller kernel evidence.",
                nameof(request));
        }

        ArgumentNullException.ThrowIfNull(request.OfflineLeaseBinding);
        if (HybridEdgePosCommandRegistryV2.Require(
                request.Command.CommandType,
                request.Command.CommandContractVersion,
                request.Command.EngineVersion) != request.Command.Descriptor ||
            request.Command.BranchId is not null ||
            !HasValidAggregateVersion(request.Command))
        {
            throw new ArgumentException(
                "The typed command is outside the registered Hybrid Edge V2 contract.",
                nameof(request));
        }

        ValidateOperationalEnvelopeBinding(request);

        var binding = request.OfflineLeaseBinding;
        var authority = binding.ParentBranchAuthority;
        // Required permissions must be exactly those the descriptor demands, and their recomputed
        // hash must equal the binding's stored hash.
        var requiredPermissions = HybridEdgeRequiredUserPermissionsV2.RequireExact(
            request.Command.Descriptor,
            binding.RequiredUserPermissions);
        // Because the command's BranchId was already required to be null, the authority's BranchId
        // must be null too. The authority epoch must lie between 1 and long.MaxValue - 1.
        if (!string.Equals(binding.LeaseId, request.Command.PermissionLeaseId, StringComparison.Ordinal) ||
            binding.FencingEpoch != request.Command.FencingEpoch ||
            !IsSha256(binding.CapabilityTokenSha256) ||
            binding.CloudBridgeDeviceId == Guid.Empty ||
            binding.BridgeTokenId == Guid.Empty ||
            binding.ParentPrincipalLeaseId == Guid.Empty ||
            authority is null ||
            authority.BusinessId != request.Command.BusinessId ||
            authority.BranchId != request.Command.BranchId ||
            authority.AuthorityId == Guid.Empty ||
            authority.AuthorityEpoch is <= 0 or >= long.MaxValue ||
            authority.AuthorityContractVersion != 2 ||
            authority.ExpiresAtUtc.Offset != TimeSpan.Zero ||
            (!HybridEdgeDurableWriterLifetimeV1.IsDurableParent(authority) &&
                authority.ExpiresAtUtc <= request.Command.CreatedAtUtc) ||
            !IsSha256(authority.AuthorityDigestSha256) ||
            !string.Equals(
                HybridEdgeRequiredUserPermissionsV2.ComputeSha256(requiredPermissions),
                binding.RequiredUserPermissionsSha256,
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "An exact historical offline lease identity is required.",
                nameof(request));
        }

        // A default timestamp or a non-zero offset is rejected, so stored times are explicit UTC.
        if (request.Command.CreatedAtUtc == default ||
            request.Command.CreatedAtUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "The typed command timestamp must be explicit UTC.",
                nameof(request));
        }

        // Evidence hashes are validated only when the caller supplied evidence. Commands evaluated
        // by the current path skip this.
        if (request.KernelEvidence is not null)
        {
            ValidateSha256(request.KernelEvidence.KernelCanonicalInputHash, nameof(request.KernelEvidence.KernelCanonicalInputHash));
            ValidateSha256(request.KernelEvidence.DeterministicResultHash, nameof(request.KernelEvidence.DeterministicResultHash));
        }
    }

    /// <summary>
    /// Only order.created commands are constrained, and only when the runtime proof is admitted. In
    /// that case the command must fit the proof's profile, contract-set hash and command types, or
    /// an InvalidOperationException is thrown.
    /// </summary>
    private static void ValidateReleasePayloadProfile(
        HybridEdgeCommandJournalV2RuntimePolicyProof proof,
        HybridEdgeTypedPosCommandV2 command)
    {
        if (!string.Equals(
                command.CommandType,
                "order.created",
                StringComparison.Ordinal))
        {
            return;
        }

        if (proof.IsAdmitted &&
            !HybridEdgePosOrderCreateReleasePayloadAdmissionV1.IsCommandAdmitted(
                proof.OfflineWriteProfileId,
                proof.OfflineWriteCommandContractSetSha256,
                proof.OfflineWriteCommandTypes,
                command))
        {
            throw new InvalidOperationException(
                "The order-created command is outside the exact runtime release payload profile.");
        }
    }

    /// <summary>
    /// Creation-type commands must expect version 0. Lifecycle and posting commands accept 0 up to
    /// long.MaxValue - 1. Every other type needs a positive version, so null fails; for example, a
    /// kitchen step expecting 0 is rejected.
    /// </summary>
    private static bool HasValidAggregateVersion(HybridEdgeTypedPosCommandV2 command)
    {
        return command.CommandType is
                "order.created" or
                "customer.created" or
                "low-stock.acknowledgement" ?
                command.ExpectedAggregateVersion == 0 :
                command.CommandType is
                        "cash-shift.lifecycle" or
                        "purchase-order.lifecycle" or
                        "purchase-document.post" ?
                        command.ExpectedAggregateVersion is >= 0 and < long.MaxValue :
                        command.ExpectedAggregateVersion is > 0;
    }
}

/*
 * Records the cloud's verified outcome for an edge command that a dispatcher has claimed, and
 * handles related journal transitions in SQLite. PersistVerifiedResponseAsync checks that an
 * applied or replayed response belongs to its claim. Then, under one writer lease and one
 * transaction, it moves the journal row from 'dispatching' to 'acked', appends a status event,
 * marks the attempt acked, records the result status and deletes the claim. The status event is
 * published only after commit. Helpers decide whether a deferred operation should be re-sent or
 * parked, reject the transitive dependents of a rejected operation, and recover expired dispatch
 * claims. The explicit interface members forward to the class's internal methods.
 */
using System;
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;
using System.Collections.Generic;
using IO=System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store : IHybridEdgeCommandDispatchStoreV2
{
    /// <summary>
    /// All argument and binding checks run before any database work. The connection, the writer
    /// lease and the transaction are then taken in that order and disposed in reverse when the
    /// method exits. Everything from the status append to the claim deletion commits or rolls back
    /// as one unit.
    /// </summary>
    internal async Task PersistVerifiedResponseAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        HybridEdgeVerifiedCommandDispatchResponseV2 response,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(claim);
        ArgumentNullException.ThrowIfNull(response);
        // Only an Applied or Replayed disposition that carries both a cloud receipt id and a
        // server watermark is accepted. Its attempt id, operation id and request hash must also
        // match the claim; anything else throws before a connection is opened.
        if (response.Disposition is not (
                HybridEdgeCommandDispatchResponseDispositionV2.Applied
                or HybridEdgeCommandDispatchResponseDispositionV2.Replayed)
            || response.CloudReceiptId is null
            || response.ServerWatermark is null
            || !ResponseMatchesClaim(claim, response))
            throw new IO.InvalidDataException(
                "The verified Hybrid Edge V2 response is not bound to the claim.");

        // The clock must return a non-default UTC instant. Its single formatted value is reused
        // for the status event, acked_at_utc, updated_at_utc and the attempt record, so all of
        // them carry the same timestamp.
        var now = _timeProvider.GetUtcNow();
        if (now == default || now.Offset != TimeSpan.Zero)
            throw new InvalidOperationException("The Hybrid Edge V2 ack clock must be UTC.");
        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        using var writerLease = await _database.WriterQueue.AcquireBackgroundAsync(
                   cancellationToken, nameof(PersistVerifiedResponseAsync))
                   .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // These buffers are declared outside the try so that the finally block can zero whatever
        // was allocated, even when a later step throws.
        byte[]? responseBody = null;
        byte[]? protectedResponse = null;
        byte[]? claimTokenBytes = null;
        try
        {
            // The binding is re-read inside the transaction. If another writer has already moved
            // the row out of 'dispatching', for example through a duplicate response for the same
            // operation, RequireDispatchingState throws and nothing is written.
            var stored = await ReadRequiredDispatchBindingAsync(
                connection, transaction, claim.OperationId, cancellationToken)
                .ConfigureAwait(false);
            RequireDispatchingState(stored);
            // The response body is copied and hash-checked, then protected under a context built
            // from the stored binding. The protected bytes and the claim token are hashed so that
            // MarkDispatchAttemptAckedAsync receives both the protected form and its digest.
            responseBody = CopyAndValidateResponseBody(response);
            protectedResponse = _protector.Protect(responseBody, CreateProtectionContext(stored));
            var protectedResponseSha256 = ComputeSha256(protectedResponse);
            claimTokenBytes = Encoding.UTF8.GetBytes(claim.Handle.ClaimToken);
            var claimTokenSha256 = ComputeSha256(claimTokenBytes);
            var formattedNow = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now);
            // The 'acked' status event is written in the same transaction, using the stored retry
            // count. It is held in statusEvent and handed to PublishCommitted only once the commit
            // succeeds.
            var statusEvent = await LocalNodeDurableEventStore
                .AppendHybridEdgeCommandV2StatusAsync(
                    connection,
                    transaction,
                    claim.OperationId,
                    "acked",
                    stored.RetryCount,
                    formattedNow,
                    cancellationToken)
                .ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The WHERE clause repeats the 'dispatching' guard, so a row changed since the read
            // matches nothing. The update clears canonical_response_body, the last error and the
            // next attempt time, and sets updated_at_utc equal to acked_at_utc.
            command.CommandText = """
                UPDATE hybrid_edge_command_v2_journal
                SET transport_state = 'acked',
                    response_sha256 = $responseSha256,
                    response_signing_key_id = $responseSigningKeyId,
                    response_signature = $responseSignature,
                    canonical_response_body = NULL,
                    cloud_receipt_id = $cloudReceiptId,
                    server_watermark = $serverWatermark,
                    acked_at_utc = $ackedAtUtc,
                    last_error_code = NULL,
                    next_attempt_at_utc = NULL,
                    updated_at_utc = $ackedAtUtc
                WHERE operation_id = $operationId
                  AND transport_state = 'dispatching';
                """;
            AddParameter(command, "$operationId", claim.OperationId);
            AddParameter(command, "$responseSha256", response.ResponseSha256);
            AddParameter(command, "$responseSigningKeyId", response.SigningKeyId);
            AddParameter(command, "$responseSignature", response.Signature);
            AddParameter(command, "$cloudReceiptId", response.CloudReceiptId);
            AddParameter(command, "$serverWatermark", response.ServerWatermark);
            AddParameter(command, "$ackedAtUtc", formattedNow);
            // Any count other than one throws. The catch block then rolls back the already
            // appended status event along with everything else.
            if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                throw new IO.InvalidDataException(
                    "The verified Hybrid Edge V2 response was not persisted exactly once.");
            await MarkDispatchAttemptAckedAsync(
                    connection,
                    transaction,
                    claim,
                    response,
                    protectedResponseSha256,
                    protectedResponse,
                    claimTokenSha256,
                    formattedNow,
                    cancellationToken)
                .ConfigureAwait(false);
            // A reconciled PAYMENT-command ack records the applied record — the command's
            // own amount — in the SAME transaction as the ack (SQLite). Other result
            // statuses record no amount.
            var resultStatus = HybridEdgeCommandResultStatusV1.ReadStatus(response.CanonicalResultJson);
            // The result status is read from the canonical result JSON. The amount argument is
            // taken from TryReadMoneyCommandAmount only when that status is "reconciled" and the
            // stored command type is a money command; in every other case null is passed.
            await RecordCloudResultStatusAsync(
                connection,
                transaction,
                stored,
                resultStatus,
                formattedNow,
                response.CanonicalResultJson,
                cancellationToken,
                resultStatus == "reconciled" && IsMoneyCommandType(stored.CommandType)
                    ? TryReadMoneyCommandAmount(stored)
                    : null).ConfigureAwait(false);
            // The claim is deleted last and inside the transaction. If any earlier step fails, the
            // claim row survives the rollback and can later be picked up by
            // RecoverExpiredDispatchClaimsAsync.
            await DeleteDispatchClaimAsync(connection, transaction, claim, cancellationToken)
                .ConfigureAwait(false);
            // The event is published only after the commit, so no listener sees an 'acked' status
            // that was later rolled back.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            PublishCommitted(statusEvent);
            // Bounded local settled-memory index — recorded for rebased and reconciled
            // results after the SQLite acknowledgement transaction commits.
            RecordSettledNonCanonical(
                claim.OperationId, response.ResponseSha256, resultStatus, now, stored.CommandType);
        }
        catch
        {
            // Rollback uses CancellationToken.None so that a cancelled caller token cannot stop
            // the undo. The bare throw then rethrows the original exception with its stack intact.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Zeroing here wipes the plaintext response, its protected form and the UTF-8 claim
            // token bytes on both the success path and the failure path.
            Zero(responseBody);
            Zero(protectedResponse);
            Zero(claimTokenBytes);
        }
    }

    /// <summary>
    /// Only "rebased" and "reconciled" statuses are added to the in-memory settled-operations
    /// index, keyed by operation id together with the response hash, ack time and command type.
    /// Every other status is ignored.
    /// </summary>
    private void RecordSettledNonCanonical(
        string operationId,
        string responseSha256,
        string resultStatus,
        DateTimeOffset ackedAtUtc,
        string? commandType)
    {
        if (resultStatus is "rebased" or "reconciled")
            _database.SettledOperations.RecordNonCanonical(
                operationId, responseSha256, ackedAtUtc, commandType);
    }

    /// <summary>
    /// Attempt id and operation id are compared ordinally. The request hash is compared with
    /// FixedTimeSha256Equals, and all three must agree for the response to count as bound to the
    /// claim.
    /// </summary>
    private static bool ResponseMatchesClaim(
        HybridEdgeCommandDispatchClaimV2 claim,
        HybridEdgeVerifiedCommandDispatchResponseV2 response) =>
        string.Equals(response.AttemptId, claim.Handle.AttemptId, StringComparison.Ordinal) &&
        string.Equals(response.OperationId, claim.OperationId, StringComparison.Ordinal) &&
        FixedTimeSha256Equals(response.RequestSha256, claim.RequestSha256);

    /// <summary>
    /// ToArray produces a private copy, so later zeroing and protection never touch the response
    /// object's own buffer. The copy's SHA-256 is compared in fixed time against the declared
    /// ResponseSha256, and on a mismatch the copy is wiped before the throw.
    /// </summary>
    private static byte[] CopyAndValidateResponseBody(
        HybridEdgeVerifiedCommandDispatchResponseV2 response)
    {
        var copy = response.CanonicalResponseBody.ToArray();
        if (FixedTimeSha256Equals(ComputeSha256(copy), response.ResponseSha256))
            return copy;
        Zero(copy);
        throw new IO.InvalidDataException("The verified Hybrid Edge V2 response hash is invalid.");
    }

    /// <summary>
    /// This overload applies the same copy, hash-check and wipe rule to status-inquiry responses;
    /// only the exception message differs.
    /// </summary>
    private static byte[] CopyAndValidateResponseBody(
        HybridEdgeVerifiedCommandStatusInquiryResponseV2 response)
    {
        var copy = response.CanonicalResponseBody.ToArray();
        if (FixedTimeSha256Equals(ComputeSha256(copy), response.ResponseSha256))
            return copy;
        Zero(copy);
        throw new IO.InvalidDataException(
            "The verified Hybrid Edge V2 status inquiry response hash is invalid.");
    }

    /// <summary>
    /// The state must equal "dispatching" exactly under ordinal comparison. Any other value,
    /// including differing case, is rejected as invalid data.
    /// </summary>
    private static void RequireDispatchingState(StoredBinding stored)
    {
        if (!string.Equals(stored.TransportState, "dispatching", StringComparison.Ordinal))
            throw new IO.InvalidDataException(
                "The Hybrid Edge V2 dispatch response state is invalid.");
    }

    // The first deferred retry waits 1s; later retries climb to 2s/4s/8s/16s.
    private static TimeSpan ComputeDeferredRetryDelay(long retryCount)
    {
        // The exponent is clamped to the range 0..4. For example, retryCount 0 or a negative value
        // gives step 0 and a 1s delay, 3 gives step 2 and 4s, and 9 is capped at step 4 and 16s.
        var step = (int)Math.Clamp(retryCount - 1, 0, 4);
        return TimeSpan.FromSeconds(1 << step);
    }

    /// <summary>
    /// When simple trust is inactive this returns false without running any query. Otherwise the
    /// answer is true once the deferred-attempt count reaches SimpleTrustResendDeferralCount, or
    /// once the earliest deferral is no later than now minus SimpleTrustResendAfter.
    /// </summary>
    private Task<bool> ShouldResendAsSimpleTrustAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        if (!IsSimpleTrustActive)
            return Task.FromResult(false);

        return IsDeferredBeyondCapAsync(
            connection,
            transaction,
            operationId,
            SimpleTrustResendDeferralCount,
            now - SimpleTrustResendAfter,
            cancellationToken);
    }

    /// <summary>
    /// This makes the same simple-trust check but against SimpleTrustParkAfter. Because the count
    /// limit is int.MaxValue, in practice only the age of the earliest deferral decides whether the
    /// row is parked.
    /// </summary>
    private Task<bool> IsParkedForReviewAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        if (!IsSimpleTrustActive)
            return Task.FromResult(false);

        return IsDeferredBeyondCapAsync(
            connection,
            transaction,
            operationId,
            // Temporal counterpart only: the park gate ignores the count cap.
            int.MaxValue,
            now - SimpleTrustParkAfter,
            cancellationToken);
    }

    /// <summary>
    /// The already formatted "now" is parsed back with the exact seven-fraction-digit, Z-suffixed
    /// pattern as UTC, shifted back by SimpleTrustParkAfter and reformatted. A string that is not
    /// in that exact form makes ParseExact throw.
    /// </summary>
    private static string ParkedDeferredBeforeUtc(string formattedNow) =>
        HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(
            DateTimeOffset.ParseExact(
                formattedNow,
                "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal)
            .Subtract(SimpleTrustParkAfter));

    // True once the row has maxed out its redundant re-send budget, either by count
    // (deferrals >= maximumDeferrals) or by being deferred since before
    // firstDeferredBefore. The deferral clock is the earliest deferred attempt's
    // response_verified_at_utc.
    private static async Task<bool> IsDeferredBeyondCapAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        int maximumDeferrals,
        DateTimeOffset firstDeferredBefore,
        CancellationToken cancellationToken)
    {
        // With no matching rows, COUNT is 0 and MIN is NULL, so "0 >= n OR NULL" evaluates to NULL
        // for n > 0 and COALESCE turns it into 0. A maximumDeferrals of 0 or less makes the count
        // test true even with zero rows. The timestamp test is a text comparison that relies on
        // the fixed-width UTC format.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT COALESCE(
                COUNT(*) >= $maximumDeferrals OR
                    MIN(response_verified_at_utc) <= $firstDeferredBeforeUtc,
                0)
            FROM hybrid_edge_command_v2_dispatch_attempts
            WHERE operation_id = $operationId
              AND attempt_state = 'terminal'
              AND response_disposition = 'deferred';
            """;
        AddParameter(command, "$operationId", operationId);
        AddParameter(command, "$maximumDeferrals", maximumDeferrals);
        AddParameter(
            command,
            "$firstDeferredBeforeUtc",
            HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(firstDeferredBefore));
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SQLite returns the boolean expression as an integer 0 or 1, so only a value of exactly 1
        // counts as beyond the cap.
        return Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// In simple-trust mode nothing is rejected and an empty list is returned. Otherwise each
    /// dependent in the suffix gets a "dependency_rejected" status event and is marked as pending
    /// terminalization. The events are returned to the caller rather than published here.
    /// </summary>
    private async Task<IReadOnlyList<LocalNodeDurableEventWriteResult>> MarkDependentSuffixRejectedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string rejectedOperationId,
        string now,
        CancellationToken cancellationToken,
        List<string>? rejectedDependents = null)
    {
        if (IsSimpleTrustActive)
            return [];

        var dependents = await ReadDependentSuffixAsync(
                connection, transaction, rejectedOperationId, cancellationToken)
            .ConfigureAwait(false);
        // The optional caller list receives the dependent operation ids in the same order as the
        // returned status events.
        rejectedDependents?.AddRange(dependents.Select(dependent => dependent.OperationId));
        var statusEvents = new List<LocalNodeDurableEventWriteResult>(dependents.Count);
        foreach (var dependent in dependents)
        {
            statusEvents.Add(await LocalNodeDurableEventStore
                .AppendHybridEdgeCommandV2StatusAsync(
                    connection,
                    transaction,
                    dependent.OperationId,
                    "dependency_rejected",
                    dependent.RetryCount,
                    now,
                    cancellationToken)
                .ConfigureAwait(false));
            await MarkDependentDependencyTerminalizationPendingAsync(
                    connection,
                    transaction,
                    dependent.OperationId,
                    now,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return statusEvents;
    }

    /// <summary>
    /// The recursive CTE walks prerequisite links transitively from the rejected operation, and
    /// UNION drops repeated ids so that a cycle ends the recursion. A dependent is kept only if it
    /// is 'pending' and not already marked. It must also share business, node, device and
    /// cloud-bridge device with the rejected operation, and be admitted later under the same key
    /// generation, clock epoch and signing key. If the rejected operation lacks an admission or
    /// journal row, the inner joins return nothing.
    /// </summary>
    private static async Task<List<(string OperationId, long RetryCount)>> ReadDependentSuffixAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string rejectedOperationId,
        CancellationToken cancellationToken)
    {
        var dependents = new List<(string OperationId, long RetryCount)>();
        await using var select = connection.CreateCommand();
        select.Transaction = transaction;
        // IS NOT treats NULL as a distinct value, so pending rows with no error code at all still
        // pass the already-marked filter.
        select.CommandText = """
            WITH RECURSIVE dependent_suffix(operation_id) AS (
                SELECT dependency.operation_id
                FROM hybrid_edge_command_v2_dependencies AS dependency
                WHERE dependency.prerequisite_operation_id = $operationId

                UNION

                SELECT dependency.operation_id
                FROM hybrid_edge_command_v2_dependencies AS dependency
                INNER JOIN dependent_suffix AS predecessor
                    ON predecessor.operation_id =
                        dependency.prerequisite_operation_id
            )
            SELECT journal.operation_id, journal.retry_count
            FROM hybrid_edge_command_v2_journal AS journal
            INNER JOIN dependent_suffix
                ON dependent_suffix.operation_id = journal.operation_id
            INNER JOIN hybrid_edge_operation_admission_v3 AS rejected_admission
                ON rejected_admission.operation_id = $operationId
            INNER JOIN hybrid_edge_command_v2_journal AS rejected_journal
                ON rejected_journal.operation_id = rejected_admission.operation_id
            INNER JOIN hybrid_edge_operation_admission_v3 AS dependent_admission
                ON dependent_admission.operation_id = journal.operation_id
            WHERE journal.transport_state = 'pending'
              AND journal.last_error_code IS NOT
                  'hybrid_edge_v3_dependency_terminalization_pending'
              AND rejected_journal.business_id = journal.business_id
              AND rejected_journal.node_id = journal.node_id
              AND rejected_journal.device_id = journal.device_id
              AND rejected_journal.cloud_bridge_device_id =
                  journal.cloud_bridge_device_id
              AND dependent_admission.admission_sequence >
                  rejected_admission.admission_sequence
              AND dependent_admission.key_generation =
                  rejected_admission.key_generation
              AND dependent_admission.clock_epoch_id =
                  rejected_admission.clock_epoch_id
              AND dependent_admission.signing_key_id =
                  rejected_admission.signing_key_id
            ORDER BY dependent_admission.admission_sequence,
                     journal.local_sequence;
            """;
        AddParameter(select, "$operationId", rejectedOperationId);
        await using var reader = await select.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            dependents.Add((reader.GetString(0), reader.GetInt64(1)));
        return dependents;
    }

    /// <summary>
    /// The row stays 'pending', its next attempt time is cleared and it is tagged with the
    /// terminalization-pending code. The 'pending' guard together with the exactly-one check makes
    /// the step throw if the row changed after the suffix was read.
    /// </summary>
    private static async Task MarkDependentDependencyTerminalizationPendingAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        string now,
        CancellationToken cancellationToken)
    {
        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = """
            UPDATE hybrid_edge_command_v2_journal
            SET transport_state = 'pending',
                next_attempt_at_utc = NULL,
                last_error_code = 'hybrid_edge_v3_dependency_terminalization_pending',
                updated_at_utc = $updatedAtUtc
            WHERE operation_id = $operationId
              AND transport_state = 'pending';
            """;
        AddParameter(update, "$operationId", operationId);
        AddParameter(update, "$updatedAtUtc", now);
        if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            throw new IO.InvalidDataException(
                "The Hybrid Edge V2 dependent suffix was not rejected exactly once.");
    }

    /// <summary>
    /// Listed reason codes pass through unchanged. Any other value, including null, is collapsed to
    /// "validation_failed"; for example, a null reasonCode yields "validation_failed".
    /// </summary>
    private static string NormalizePermanentRejectionCode(string? reasonCode) =>
        reasonCode is "permission_revoked" or "operational_policy"
            or "module_disabled"
            or "customer_policy"
            or "order_type_disabled"
            or "dependency_rejected" or "validation_failed"
            // Branch-authority governance superseded losers: terminal, never deferred.
            or "branch_authority_superseded_not_applied"
            or TableTargetOccupiedOutcome or TableTransferNotAppliedOutcome
            ? reasonCode
            : "validation_failed";

    /// <summary>
    /// Claims that have expired by now, or every claim when releaseAll is set, are read in
    /// local_sequence order. Each one has its attempt and journal row moved back out of
    /// 'dispatching', gets a status event and is deleted. Any inconsistent row, or any statement
    /// that does not affect exactly one row, throws InvalidDataException and leaves the rollback to
    /// the owner of the transaction.
    /// </summary>
    private static async Task<IReadOnlyList<LocalNodeDurableEventWriteResult>> RecoverExpiredDispatchClaimsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string now,
        CancellationToken cancellationToken,
        bool releaseAll = false)
    {
        var expired = new List<ExpiredDispatchClaim>();
        await using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            // Expiry is a text comparison of expires_at_utc against the formatted now. $releaseAll
            // is bound as 1 or 0 so that a single statement serves both modes.
            read.CommandText = """
                SELECT claim.operation_id,
                       claim.attempt_id,
                       attempt.attempt_state,
                       attempt.send_started_at_utc,
                       journal.transport_state
                FROM hybrid_edge_command_v2_dispatch_claims AS claim
                INNER JOIN hybrid_edge_command_v2_dispatch_attempts AS attempt
                  ON attempt.operation_id = claim.operation_id
                 AND attempt.attempt_id = claim.attempt_id
                INNER JOIN hybrid_edge_command_v2_journal AS journal
                  ON journal.operation_id = claim.operation_id
                WHERE ($releaseAll = 1 OR claim.expires_at_utc <= $now)
                ORDER BY journal.local_sequence;
                """;
            AddParameter(read, "$now", now);
            AddParameter(read, "$releaseAll", releaseAll ? 1L : 0L);
            await using var reader = await read.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            // All rows are buffered into the list, and the read command and its reader are
            // disposed at the end of this block, before any update runs on the same connection.
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                expired.Add(new ExpiredDispatchClaim(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.GetString(4)));
        }

        var statusEvents = new List<LocalNodeDurableEventWriteResult>(expired.Count);
        foreach (var claim in expired)
        {
            // The journal row must still be 'dispatching'. A 'prepared' attempt must have no send
            // start time, and a 'send_started' attempt must have one; any other attempt state is
            // rejected.
            var wasPrepared = string.Equals(
                claim.AttemptState, "prepared", StringComparison.Ordinal);
            var wasSendStarted = string.Equals(
                claim.AttemptState, "send_started", StringComparison.Ordinal);
            if (!string.Equals(claim.TransportState, "dispatching", StringComparison.Ordinal) ||
                (wasPrepared && claim.SendStartedAtUtc is not null) ||
                (wasSendStarted && claim.SendStartedAtUtc is null) ||
                (!wasPrepared && !wasSendStarted))
                throw new IO.InvalidDataException(
                    "The expired Hybrid Edge V2 dispatch claim state is invalid.");
            await using (var attempt = connection.CreateCommand())
            {
                attempt.Transaction = transaction;
                attempt.CommandText = """
                    UPDATE hybrid_edge_command_v2_dispatch_attempts
                    SET attempt_state = $nextAttemptState,
                        last_transport_code = 'claim_expired',
                        updated_at_utc = $updatedAtUtc
                    WHERE operation_id = $operationId
                      AND attempt_id = $attemptId
                      AND attempt_state = $attemptState;
                    """;
                // A 'prepared' attempt never reached the network, so it becomes 'abandoned'. A
                // 'send_started' attempt may have reached the cloud, so it becomes
                // 'ack_uncertain'. The update is guarded on the state just read.
                AddParameter(
                    attempt,
                    "$nextAttemptState",
                    wasPrepared ? "abandoned" : "ack_uncertain");
                AddParameter(attempt, "$updatedAtUtc", now);
                AddParameter(attempt, "$operationId", claim.OperationId);
                AddParameter(attempt, "$attemptId", claim.AttemptId);
                AddParameter(attempt, "$attemptState", claim.AttemptState);
                if (await attempt.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                    throw new IO.InvalidDataException(
                        "The expired Hybrid Edge V2 dispatch attempt was not recovered exactly once.");
            }

            // Matching the attempt, the journal goes back to 'pending' for a prepared claim and to
            // 'ack_uncertain' for a send-started one. The status event records retry count 0.
            var nextTransportState = wasPrepared ? "pending" : "ack_uncertain";
            statusEvents.Add(await LocalNodeDurableEventStore
                .AppendHybridEdgeCommandV2StatusAsync(
                    connection,
                    transaction,
                    claim.OperationId,
                    nextTransportState,
                    0,
                    now,
                    cancellationToken)
                .ConfigureAwait(false));
            await using (var attempt = connection.CreateCommand())
            {
                attempt.Transaction = transaction;
                // The CASE keeps an existing dependency-terminalization-pending code. Otherwise a
                // prepared claim clears the error to NULL and a send-started claim records the
                // claim-expired code.
                attempt.CommandText = """
                    UPDATE hybrid_edge_command_v2_journal
                    SET transport_state = $nextTransportState,
                        last_error_code = CASE
                            WHEN last_error_code =
                                $dependencyTerminalizationPendingErrorCode
                            THEN $dependencyTerminalizationPendingErrorCode
                            ELSE $errorCode
                        END,
                        next_attempt_at_utc = NULL,
                        updated_at_utc = $updatedAtUtc
                    WHERE operation_id = $operationId
                      AND transport_state = 'dispatching';
                    """;
                AddParameter(attempt, "$nextTransportState", nextTransportState);
                AddParameter(
                    attempt,
                    "$errorCode",
                    wasPrepared ? DBNull.Value : "edge_v2_command_dispatch_claim_expired");
                AddParameter(
                    attempt,
                    "$dependencyTerminalizationPendingErrorCode",
                    DependencyTerminalizationPendingErrorCode);
                AddParameter(attempt, "$updatedAtUtc", now);
                AddParameter(attempt, "$operationId", claim.OperationId);
                if (await attempt.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                    throw new IO.InvalidDataException(
                        "The expired Hybrid Edge V2 journal was not recovered exactly once.");
            }

            // The claim is released by operation and attempt id, after the attempt and journal
            // updates, so all three changes share the caller's transaction.
            await using (var release = connection.CreateCommand())
            {
                release.Transaction = transaction;
                release.CommandText = """
                    DELETE FROM hybrid_edge_command_v2_dispatch_claims
                    WHERE operation_id = $operationId
                      AND attempt_id = $attemptId;
                    """;
                AddParameter(release, "$operationId", claim.OperationId);
                AddParameter(release, "$attemptId", claim.AttemptId);
                if (await release.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                    throw new IO.InvalidDataException(
                        "The expired Hybrid Edge V2 dispatch claim was not released exactly once.");
            }
        }

        return statusEvents;
    }

    /// <summary>
    /// Each explicit interface member forwards its arguments unchanged to the same-named internal
    /// method of this class.
    /// </summary>
    Task<HybridEdgeCommandDispatchBatchClaimV2> IHybridEdgeCommandDispatchStoreV2.ClaimBatchAsync(
        string dispatcherId,
        string expectedOperationId,
        int maximumOperationCount,
        CancellationToken cancellationToken) =>
        ClaimBatchAsync(dispatcherId, expectedOperationId, maximumOperationCount, cancellationToken);

    Task<HybridEdgeCommandDispatchClaimV2> IHybridEdgeCommandDispatchStoreV2.ClaimNextAsync(
        string dispatcherId,
        CancellationToken cancellationToken) =>
        ClaimNextAsync(dispatcherId, cancellationToken);

    Task IHybridEdgeCommandDispatchStoreV2.MarkSendStartedAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        CancellationToken cancellationToken) =>
        MarkSendStartedAsync(claim, cancellationToken);

    Task IHybridEdgeCommandDispatchStoreV2.MarkAckUncertainAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        string transportCode,
        string errorCode,
        CancellationToken cancellationToken) =>
        MarkAckUncertainAsync(claim, transportCode, errorCode, cancellationToken);

    Task IHybridEdgeCommandDispatchStoreV2.PersistVerifiedResponseAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        HybridEdgeVerifiedCommandDispatchResponseV2 response,
        CancellationToken cancellationToken) =>
        PersistVerifiedResponseAsync(claim, response, cancellationToken);

    /// <summary>
    /// This returns the stored money-command amount for the operation id as a nullable decimal.
    /// </summary>
    Task<decimal?> IHybridEdgeCommandDispatchStoreV2.ReadMoneyCommandAmountAsync(
        string operationId,
        CancellationToken cancellationToken) =>
        ReadMoneyCommandAmountAsync(operationId, cancellationToken);

    Task IHybridEdgeCommandDispatchStoreV2.PersistVerifiedTerminalRejectionAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        HybridEdgeVerifiedCommandDispatchResponseV2 response,
        CancellationToken cancellationToken) =>
        PersistVerifiedTerminalRejectionAsync(claim, response, cancellationToken);

    Task IHybridEdgeCommandDispatchStoreV2.PersistVerifiedDeferredResponseAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        HybridEdgeVerifiedCommandDispatchResponseV2 response,
        CancellationToken cancellationToken) =>
        PersistVerifiedDeferredResponseAsync(claim, response, cancellationToken);

    Task<HybridEdgeCommandStatusInquiryRequestV2> IHybridEdgeCommandDispatchStoreV2.CreateAckUncertainStatusInquiryAsync(
        string operationId,
        CancellationToken cancellationToken) =>
        CreateAckUncertainStatusInquiryAsync(operationId, cancellationToken);

    Task IHybridEdgeCommandDispatchStoreV2.ApplyAckUncertainStatusInquiryResponseAsync(
        HybridEdgeVerifiedCommandStatusInquiryResponseV2 response,
        CancellationToken cancellationToken) =>
        ApplyAckUncertainStatusInquiryResponseAsync(response, cancellationToken);
}

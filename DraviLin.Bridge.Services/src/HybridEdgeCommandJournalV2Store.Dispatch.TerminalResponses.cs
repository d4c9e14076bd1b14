/*
 * Records the outcomes of a Hybrid Edge V2 command dispatch in SQLite. Each internal method opens
 * a connection, takes a background writer turn and begins a Serializable transaction. It then runs
 * guarded UPDATEs that must each affect exactly one row, deletes the dispatch claim last as an
 * ownership check, commits, and only then publishes the durable status events it appended. The
 * private helpers move a journal row or attempt row out of ack_uncertain inside a transaction that
 * the caller supplies and commits. The lifecycle runs in order: MarkSendStartedAsync needs a
 * prepared attempt and a live claim, MarkAckUncertainAsync releases the claim, and the terminal
 * and deferred persisters commit signed responses.
 */
using System.Text;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
{
    /// <summary>
    /// Turns an attempt left ack_uncertain into a terminal 'acked' row, using a verified
    /// status-inquiry response. It stores the signature evidence, the protected blob, the cloud
    /// receipt and the watermark, and stamps one timestamp for the verified, terminalized and
    /// updated columns. The WHERE clause pins the operation, the original attempt, the request hash
    /// and the ack_uncertain state. Running it a second time therefore matches no row and throws.
    /// It runs inside the caller's transaction and does not commit.
    /// </summary>
    private async Task MarkAckUncertainAttemptAckedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeVerifiedCommandStatusInquiryResponseV2 response,
        string requestSha256,
        string protectedResponseSha256,
        byte[] protectedResponse,
        string now,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE hybrid_edge_command_v2_dispatch_attempts
SET attempt_state = 'terminal',
    response_disposition = 'acked',
    response_sha256 = $responseSha256,
    response_signing_key_id = $responseSigningKeyId,
    response_signature = $responseSignature,
    response_protection_key_id = $responseProtectionKeyId,
    protected_response_sha256 = $protectedResponseSha256,
    protected_response_blob = $protectedResponseBlob,
    cloud_receipt_id = $cloudReceiptId,
    server_watermark = $serverWatermark,
    response_verified_at_utc = $ackedAtUtc,
    terminalized_at_utc = $ackedAtUtc,
    updated_at_utc = $ackedAtUtc
WHERE operation_id = $operationId
  AND attempt_id = $attemptId
  AND request_sha256 = $requestSha256
  AND attempt_state = 'ack_uncertain';
""";
        AddParameter(command, "$responseSha256", response.ResponseSha256);
        AddParameter(command, "$responseSigningKeyId", response.SigningKeyId);
        AddParameter(command, "$responseSignature", response.Signature);
        // The protection key id comes from the local protector rather than the response, because
        // it names the key that encrypted protected_response_blob.
        AddParameter(command, "$responseProtectionKeyId", _protector.KeyId);
        AddParameter(command, "$protectedResponseSha256", protectedResponseSha256);
        AddParameter(command, "$protectedResponseBlob", protectedResponse);
        AddParameter(command, "$cloudReceiptId", response.Response.CloudReceiptId);
        AddParameter(command, "$serverWatermark", response.Response.ServerWatermark);
        AddParameter(command, "$ackedAtUtc", now);
        AddParameter(command, "$operationId", response.Response.OperationId);
        // The inquiry response reports on an earlier attempt, so its OriginalAttemptId is the row
        // being settled. It is not a new attempt id.
        AddParameter(command, "$attemptId", response.Response.OriginalAttemptId);
        AddParameter(command, "$requestSha256", requestSha256);
        int affected = await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        // Zero rows means the attempt already left ack_uncertain, or the operation, attempt or
        // request hash does not match. The exception reports this instead of treating a missed
        // update as success.
        if (affected != 1)
        {
            throw new InvalidDataException(
                "The V2 ack-uncertain attempt was not acknowledged exactly once.");
        }
    }

    /// <summary>
    /// Moves an ack_uncertain attempt to 'abandoned' and changes only its state and updated time.
    /// No response evidence is stored. It is static because, unlike the acked and rejected
    /// variants, it needs no protector key id.
    /// </summary>
    private static async Task MarkAckUncertainAttemptAbandonedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        string attemptId,
        string requestSha256,
        string now,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE hybrid_edge_command_v2_dispatch_attempts
SET attempt_state = 'abandoned',
    updated_at_utc = $updatedAtUtc
WHERE operation_id = $operationId
  AND attempt_id = $attemptId
  AND request_sha256 = $requestSha256
  AND attempt_state = 'ack_uncertain';
""";
        AddParameter(command, "$updatedAtUtc", now);
        AddParameter(command, "$operationId", operationId);
        AddParameter(command, "$attemptId", attemptId);
        AddParameter(command, "$requestSha256", requestSha256);
        int affected = await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        if (affected != 1)
        {
            throw new InvalidDataException(
                "The V2 ack-uncertain attempt was not abandoned exactly once.");
        }
    }

    /// <summary>
    /// Returns an ack_uncertain journal row to 'pending' and clears next_attempt_at_utc, so no
    /// retry time stays scheduled. It throws unless exactly one row was in ack_uncertain.
    /// </summary>
    private static async Task MarkJournalPendingAfterNotObservedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        string now,
        CancellationToken cancellationToken)
    {
        // Only the dependency-terminalization-pending code survives; any other
        // code is cleared so the command becomes a plain pending retry.
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'pending',
    last_error_code = CASE
        WHEN last_error_code =
            'hybrid_edge_v3_dependency_terminalization_pending'
        THEN 'hybrid_edge_v3_dependency_terminalization_pending'
        ELSE NULL
    END,
    next_attempt_at_utc = NULL,
    updated_at_utc = $updatedAtUtc
WHERE operation_id = $operationId
  AND transport_state = 'ack_uncertain';
""";
        AddParameter(command, "$operationId", operationId);
        AddParameter(command, "$updatedAtUtc", now);
        int affected = await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        if (affected != 1)
        {
            throw new InvalidDataException(
                "The V2 ack-uncertain journal was not returned to pending exactly once.");
        }
    }

    /// <summary>
    /// Rejects an ack_uncertain journal row. The stored reason gets a fixed prefix: for example, a
    /// rejectionCode of "expired" is written as "hybrid_edge_v2_dispatch_expired". The next-attempt
    /// time is cleared.
    /// </summary>
    private static async Task MarkJournalRejectedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        string rejectionCode,
        string now,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'rejected',
    last_error_code = $reasonCode,
    next_attempt_at_utc = NULL,
    updated_at_utc = $updatedAtUtc
WHERE operation_id = $operationId
  AND transport_state = 'ack_uncertain';
""";
        AddParameter(command, "$operationId", operationId);
        AddParameter(command, "$reasonCode", "hybrid_edge_v2_dispatch_" + rejectionCode);
        AddParameter(command, "$updatedAtUtc", now);
        int affected = await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        if (affected != 1)
        {
            throw new InvalidDataException(
                "The V2 ack-uncertain journal was not rejected exactly once.");
        }
    }

    /// <summary>
    /// The rejection counterpart of MarkAckUncertainAttemptAckedAsync. It stores the same signature
    /// and protected-response evidence and the rejection code, but no receipt or watermark, and
    /// sets the attempt to terminal with a 'rejected' disposition.
    /// </summary>
    private async Task MarkAckUncertainAttemptRejectedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeVerifiedCommandStatusInquiryResponseV2 response,
        string requestSha256,
        string rejectionCode,
        string protectedResponseSha256,
        byte[] protectedResponse,
        string now,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE hybrid_edge_command_v2_dispatch_attempts
SET attempt_state = 'terminal',
    response_disposition = 'rejected',
    response_sha256 = $responseSha256,
    response_signing_key_id = $responseSigningKeyId,
    response_signature = $responseSignature,
    response_protection_key_id = $responseProtectionKeyId,
    protected_response_sha256 = $protectedResponseSha256,
    protected_response_blob = $protectedResponseBlob,
    rejection_code = $rejectionCode,
    response_verified_at_utc = $verifiedAtUtc,
    terminalized_at_utc = $verifiedAtUtc,
    updated_at_utc = $verifiedAtUtc
WHERE operation_id = $operationId
  AND attempt_id = $attemptId
  AND request_sha256 = $requestSha256
  AND attempt_state = 'ack_uncertain';
""";
        AddParameter(command, "$responseSha256", response.ResponseSha256);
        AddParameter(command, "$responseSigningKeyId", response.SigningKeyId);
        AddParameter(command, "$responseSignature", response.Signature);
        AddParameter(command, "$responseProtectionKeyId", _protector.KeyId);
        AddParameter(command, "$protectedResponseSha256", protectedResponseSha256);
        AddParameter(command, "$protectedResponseBlob", protectedResponse);
        // The attempt row keeps the rejection code without the prefix that
        // MarkJournalRejectedAsync adds to the journal's last_error_code.
        AddParameter(command, "$rejectionCode", rejectionCode);
        AddParameter(command, "$verifiedAtUtc", now);
        AddParameter(command, "$operationId", response.Response.OperationId);
        AddParameter(command, "$attemptId", response.Response.OriginalAttemptId);
        AddParameter(command, "$requestSha256", requestSha256);
        int affected = await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        if (affected != 1)
        {
            throw new InvalidDataException(
                "The V2 ack-uncertain rejection evidence was not persisted exactly once.");
        }
    }

    /// <summary>
    /// Commits a signed, immediate HTTP rejection in one writer transaction.
    /// </summary>
    /// <remarks>
    /// If this method returns faulted, the claim still owns its fence: retry the
    /// same in-memory verified response. It distinguishes permanent rejections
    /// from business conflicts using only the locally committed command type.
    /// </remarks>
    internal async Task PersistVerifiedTerminalRejectionAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        HybridEdgeVerifiedCommandDispatchResponseV2 response,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(claim);
        ArgumentNullException.ThrowIfNull(response);
        // Only PermanentlyRejected and Conflict dispositions are accepted. A missing reason code,
        // or a response whose identity does not match the claim, is refused before any database
        // work starts.
        bool permanentDisposition = response.Disposition is
            HybridEdgeCommandDispatchResponseDispositionV2.PermanentlyRejected or
            HybridEdgeCommandDispatchResponseDispositionV2.Conflict;
        if (!permanentDisposition ||
            string.IsNullOrEmpty(response.ReasonCode) ||
            !ResponseMatchesClaim(claim, response))
        {
            throw new InvalidDataException(
                "The verified Hybrid Edge V2 rejection is not bound to the claim.");
        }

        // This flag records what the cloud said. The later isConflict flag narrows it to conflicts
        // that the resolver registry routes to quarantine. Any other conflict follows the
        // rejection path.
        bool isConflictResponse =
            response.Disposition == HybridEdgeCommandDispatchResponseDispositionV2.Conflict;
        DateTimeOffset now = RequireStrictUtcNow(
            isConflictResponse ? "conflict" : "rejection");
        string formattedNow = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now);
        // A conflict keeps the cloud's reason code as it is; a permanent
        // rejection code is normalized before it is written to SQLite.
        string terminalReasonCode = isConflictResponse
            ? response.ReasonCode!
            : NormalizePermanentRejectionCode(response.ReasonCode);
        // Order of acquisition: connection, then the writer turn, then the transaction. The writer
        // turn is disposed at method exit, so it covers the commit and the event publication.
        await using SqliteConnection connection = await _database
            .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        using LocalNodeSqliteWriterTurn _ = await _database.WriterQueue.AcquireBackgroundAsync(
            cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction transaction = connection.BeginTransaction(
            System.Data.IsolationLevel.Serializable);
        // The buffers are declared outside the try so that the finally block can zero whichever of
        // them were allocated before a failure.
        byte[]? responseBody = null;
        byte[]? protectedResponse = null;
        byte[]? claimTokenBytes = null;
        try
        {
            StoredBinding stored = await ReadRequiredDispatchBindingAsync(
                connection,
                transaction,
                claim.OperationId,
                cancellationToken).ConfigureAwait(false);
            // The row must still be 'dispatching'. A journal row that has already moved on cannot
            // receive a late terminal outcome.
            RequireDispatchingState(stored);
            // A conflict is quarantined only when the shared resolver registry
            // asks for manual review of this command type and reason code.
            bool isConflict = isConflictResponse &&
                              Edge.Contracts.Transport.HybridEdgeConflictResolverRegistryV1
                                      .Require(stored.CommandType, terminalReasonCode) ==
                              Edge.Contracts.Transport.HybridEdgeConflictResolutionKindV1
                                  .OwnerTask;
            // Only the protected form of the response body is written. Its protection context
            // comes from the stored binding, so the blob is tied to this command's row.
            responseBody = CopyAndValidateResponseBody(response);
            protectedResponse = _protector.Protect(
                responseBody,
                CreateProtectionContext(stored));
            string protectedResponseSha256 = ComputeSha256(protectedResponse);
            // The raw claim token never reaches SQL. Only its SHA-256 is compared with the stored
            // claim_token_sha256.
            claimTokenBytes = Encoding.UTF8.GetBytes(claim.Handle.ClaimToken);
            string claimTokenSha256 = ComputeSha256(claimTokenBytes);
            // The status event is appended inside the transaction but published only after commit.
            // It reads 'quarantined' for an owner-task conflict and 'rejected' otherwise, and it
            // keeps the stored retry count.
            LocalNodeDurableEventWriteResult statusEvent =
                await LocalNodeDurableEventStore.AppendHybridEdgeCommandV2StatusAsync(
                    connection,
                    transaction,
                    claim.OperationId,
                    isConflict ? "quarantined" : "rejected",
                    stored.RetryCount,
                    formattedNow,
                    cancellationToken).ConfigureAwait(false);
            // An owner-task conflict quarantines the journal and records conflict evidence on the
            // attempt. The descendant operations are left untouched.
            if (isConflict)
            {
                await MarkJournalConflictQuarantinedFromDispatchAsync(
                    connection,
                    transaction,
                    claim.OperationId,
                    formattedNow,
                    cancellationToken).ConfigureAwait(false);
                await MarkDispatchAttemptConflictAsync(
                    connection,
                    transaction,
                    claim,
                    response,
                    terminalReasonCode,
                    protectedResponseSha256,
                    protectedResponse,
                    claimTokenSha256,
                    formattedNow,
                    cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Permanent rejections, and conflicts that the registry does not route to an owner
                // task, both terminalize the journal and the attempt as rejected. They use the
                // normalized or cloud reason code chosen above.
                await MarkJournalRejectedFromDispatchAsync(
                    connection,
                    transaction,
                    claim.OperationId,
                    terminalReasonCode,
                    formattedNow,
                    cancellationToken).ConfigureAwait(false);
                await MarkDispatchAttemptRejectedAsync(
                    connection,
                    transaction,
                    claim,
                    response,
                    terminalReasonCode,
                    protectedResponseSha256,
                    protectedResponse,
                    claimTokenSha256,
                    formattedNow,
                    cancellationToken).ConfigureAwait(false);
            }

            // A rejected parent makes a causal descendant operation equally
            // inexecutable. Persist the dependent rejections in this same
            // writer transaction.
            var dependentOperationIds = new List<string>();
            // Dependent rejection is skipped for a quarantined conflict. Otherwise the helper
            // fills dependentOperationIds and returns the status events for the descendants it
            // rejected.
            IReadOnlyList<LocalNodeDurableEventWriteResult> dependentStatusEvents =
                isConflict
                    ? Array.Empty<LocalNodeDurableEventWriteResult>()
                    : await MarkDependentSuffixRejectedAsync(
                        connection,
                        transaction,
                        claim.OperationId,
                        formattedNow,
                        cancellationToken,
                        dependentOperationIds)
                    .ConfigureAwait(false);

            // The lifecycle outbox is written only for the non-quarantined path, and only when
            // SyncOutcomeKindForTerminalResponse yields a kind. It receives the cloud's original
            // ReasonCode rather than terminalReasonCode.
            if (!isConflict &&
                SyncOutcomeKindForTerminalResponse(
                    isConflictResponse,
                    stored.CommandType,
                    response.ReasonCode,
                    response.CanonicalResultJson) is { } syncOutcomeKind)
            {
            // Write the typed lifecycle outbox in the SAME transaction as
            // the parent and descendant tombstones. There is intentionally
            // no TerminalReason gate: an explicit signed cloud rejection
            // is causally more authoritative than the parent's boundary.
                 await RecordPermanentRejectionOutcomeAsync(
                     connection,
                     transaction,
                     stored,
                     syncOutcomeKind,
                     response.CanonicalResultJson,
                     isConflictResponse ? new List<string>() : dependentOperationIds,
                     formattedNow,
                     cancellationToken).ConfigureAwait(false);
            }
            // Delete the claim LAST, while proving this exact claim still
            // owns the dispatching row. The ownership predicate is part of
            // the same transaction.
            await DeleteDispatchClaimAsync(
                connection,
                transaction,
                claim,
                cancellationToken).ConfigureAwait(false);
            // Nothing is visible to other readers until this commit. If the claim delete or any
            // earlier guarded update threw, none of the journal, attempt, dependent or outbox
            // writes survive.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // The parent event is published before the dependent events, and both only after
            // commit. Subscribers therefore never see a status that a rollback could undo.
            PublishCommitted(statusEvent);
            // Publish dependent tombstones only after their journal and
            // dispatch-ledger rows are durable.
            PublishCommitted(dependentStatusEvents);
        }
        catch
        {
            // CancellationToken.None keeps a cancelled caller token from skipping the rollback.
            // The bare throw then rethrows the original exception.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        finally
        {
            // The finally block wipes the plaintext response, the protected blob and the
            // claim-token bytes, whether the commit succeeded or failed.
            Zero(responseBody);
            Zero(protectedResponse);
            Zero(claimTokenBytes);
        }
    }

    /// <summary>
    /// Commits a signed HTTP Deferral in one Serializable writer transaction.
    /// </summary>
    /// <remarks>
    /// A faulted return leaves the claim row present for an immediate retry
    /// with the same in-memory verified response.
    /// </remarks>
    internal async Task PersistVerifiedDeferredResponseAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        HybridEdgeVerifiedCommandDispatchResponseV2 response,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(claim);
        ArgumentNullException.ThrowIfNull(response);
        // A deferral must carry a reason code and must not carry a cloud receipt id or a server
        // watermark, because those belong to an accepted outcome. It must also match the claim.
        if (response.Disposition != HybridEdgeCommandDispatchResponseDispositionV2.Deferred ||
            string.IsNullOrEmpty(response.ReasonCode) ||
            response.CloudReceiptId is not null ||
            response.ServerWatermark is not null ||
            !ResponseMatchesClaim(claim, response))
        {
            throw new InvalidDataException(
                "The verified Hybrid Edge V2 deferral is not bound to the claim.");
        }

        DateTimeOffset now = RequireStrictUtcNow("deferred response");
        string formattedNow = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now);
        await using SqliteConnection connection = await _database
            .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        using LocalNodeSqliteWriterTurn _ = await _database.WriterQueue.AcquireBackgroundAsync(
            cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction transaction = connection.BeginTransaction(
            System.Data.IsolationLevel.Serializable);
        byte[]? responseBody = null;
        byte[]? protectedResponse = null;
        byte[]? claimTokenBytes = null;
        try
        {
            StoredBinding stored = await ReadRequiredDispatchBindingAsync(
                connection,
                transaction,
                claim.OperationId,
                cancellationToken).ConfigureAwait(false);
            RequireDispatchingState(stored);
            // A command parked for review waits the parked interval instead of
            // the ordinary deferred backoff.
            bool parkForReview = await IsParkedForReviewAsync(
                connection,
                transaction,
                claim.OperationId,
                now,
                cancellationToken).ConfigureAwait(false);
            // The retry time is now plus either SimpleTrustParkedRetryInterval or the backoff
            // computed from the stored retry count. For example, if the backoff for the current
            // count were 30 seconds, retryAfterUtc would be 30 seconds after now.
            string retryAfterUtc = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now.Add(parkForReview
                ? SimpleTrustParkedRetryInterval
                : ComputeDeferredRetryDelay(stored.RetryCount)));
            responseBody = CopyAndValidateResponseBody(response);
            protectedResponse = _protector.Protect(
                responseBody,
                CreateProtectionContext(stored));
            string protectedResponseSha256 = ComputeSha256(protectedResponse);
            claimTokenBytes = Encoding.UTF8.GetBytes(claim.Handle.ClaimToken);
            string claimTokenSha256 = ComputeSha256(claimTokenBytes);
            // The journal returns to 'pending' here. The retry count passed to the event is the
            // stored value and is not incremented by this method.
            LocalNodeDurableEventWriteResult statusEvent =
                await LocalNodeDurableEventStore.AppendHybridEdgeCommandV2StatusAsync(
                    connection,
                    transaction,
                    claim.OperationId,
                    "pending",
                    stored.RetryCount,
                    formattedNow,
                    cancellationToken).ConfigureAwait(false);
            // The journal and the attempt both record the same retryAfterUtc, so the scheduled
            // retry and the ledger evidence agree.
            await MarkJournalDeferredFromDispatchAsync(
                connection,
                transaction,
                claim.OperationId,
                retryAfterUtc,
                formattedNow,
                cancellationToken).ConfigureAwait(false);
            await MarkDispatchAttemptDeferredAsync(
                connection,
                transaction,
                claim,
                response,
                retryAfterUtc,
                protectedResponseSha256,
                protectedResponse,
                claimTokenSha256,
                formattedNow,
                cancellationToken).ConfigureAwait(false);
            // The claim is deleted last, as in the rejection path. A claim that no longer matches
            // makes this throw, and the deferral rolls back.
            await DeleteDispatchClaimAsync(
                connection,
                transaction,
                claim,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // A deferral has no dependent-suffix step, so only the parent's event is published.
            PublishCommitted(statusEvent);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        finally
        {
            Zero(responseBody);
            Zero(protectedResponse);
            Zero(claimTokenBytes);
        }
    }

    /// <summary>
    /// Atomically marks this prepared exact attempt as send-started.
    /// </summary>
    /// <remarks>
    /// The update affects exactly one row only if the exact request, attempt,
    /// dispatcher and claim token still match an unexpired claim row.
    /// </remarks>
    internal async Task MarkSendStartedAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(claim);

        // The timestamp is taken before the transaction opens. The same formatted value serves as
        // the send-start time and as the cut-off for claim expiry.
        DateTimeOffset now = RequireStrictUtcNow("send-start");

        await using SqliteConnection connection = await _database
            .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        using LocalNodeSqliteWriterTurn _ = await _database.WriterQueue.AcquireBackgroundAsync(
            cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction transaction = connection.BeginTransaction(
            System.Data.IsolationLevel.Serializable);
        byte[]? claimTokenBytes = null;
        try
        {
            claimTokenBytes = Encoding.UTF8.GetBytes(claim.Handle.ClaimToken);
            await using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // The EXISTS clause ties the transition to a claim row with this dispatcher and token
            // hash that expires after the send-start time. An expired claim makes the update match
            // nothing.
            command.CommandText = """
UPDATE hybrid_edge_command_v2_dispatch_attempts
SET attempt_state = 'send_started',
    send_started_at_utc = $sendStartedAtUtc,
    updated_at_utc = $sendStartedAtUtc
WHERE operation_id = $operationId
  AND attempt_id = $attemptId
  AND request_sha256 = $requestSha256
  AND attempt_state = 'prepared'
  AND EXISTS (
      SELECT 1
      FROM hybrid_edge_command_v2_dispatch_claims AS claim
      WHERE claim.operation_id = $operationId
        AND claim.attempt_id = $attemptId
        AND claim.dispatcher_id = $dispatcherId
        AND claim.claim_token_sha256 = $claimTokenSha256
        AND claim.expires_at_utc > $sendStartedAtUtc);
""";
            // The claim identity helper binds the operation, attempt, request-hash, dispatcher and
            // claim-token parameters that the SQL uses. Only the send-start time is bound
            // separately.
            AddClaimIdentityParameters(command, claim, ComputeSha256(claimTokenBytes));
            AddParameter(command, "$sendStartedAtUtc", HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now));
            int affected = await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
            // Zero rows covers a repeated call after the attempt already left 'prepared', an
            // expired or replaced claim, and a mismatched request hash.
            if (affected != 1)
            {
                throw new InvalidDataException(
                    "The Hybrid Edge V2 dispatch attempt was not marked send-started exactly once.");
            }
            // The claim is kept here and no status event is published. The attempt is only
            // recorded as in flight, and its outcome is still pending.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        finally
        {
            Zero(claimTokenBytes);
        }
    }

    /// <summary>
    /// Moves the exact claimed attempt and its journal row to ack-uncertain and
    /// releases the claim.
    /// </summary>
    /// <remarks>
    /// The caller must hold the exact authoritative in-memory claim.
    /// </remarks>
    internal async Task MarkAckUncertainAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        string transportCode,
        string errorCode,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(claim);
        // The transport code must be a known value and the error code is limited to 128
        // characters, both checked before any I/O.
        ValidateKnownTransportCode(transportCode);
        ValidateBoundedIdentity(errorCode, 128, "errorCode");
        // On unavailable or interrupted transport, the simple-trust rebase confirmation is
        // forgotten. This step is skipped when no simple-trust component is present.
        if (transportCode is "transport_unavailable" or "transport_interrupted")
        {
            _simpleTrust?.ForgetInventoryStockDeltaRebaseConfirmation();
        }
        DateTimeOffset now = RequireStrictUtcNow("ack-uncertain");
        string formattedNow = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now);

        await using SqliteConnection connection = await _database
            .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        using LocalNodeSqliteWriterTurn _ = await _database.WriterQueue.AcquireBackgroundAsync(
            cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction transaction = connection.BeginTransaction(
            System.Data.IsolationLevel.Serializable);
        byte[]? claimTokenBytes = null;
        try
        {
            // The ack_uncertain status event is appended first with a retry count of 0. It is
            // published only after the later updates and the claim delete commit.
            LocalNodeDurableEventWriteResult statusEvent =
                await LocalNodeDurableEventStore.AppendHybridEdgeCommandV2StatusAsync(
                    connection,
                    transaction,
                    claim.OperationId,
                    "ack_uncertain",
                    0,
                    formattedNow,
                    cancellationToken).ConfigureAwait(false);

            claimTokenBytes = Encoding.UTF8.GetBytes(claim.Handle.ClaimToken);
            string claimTokenSha256 = ComputeSha256(claimTokenBytes);
            await using (SqliteCommand journal = connection.CreateCommand())
            {
                journal.Transaction = transaction;
                // As in MarkJournalPendingAfterNotObservedAsync, a pending
                // dependency-terminalization code outranks the new errorCode. Any other previous
                // code is replaced.
                journal.CommandText = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'ack_uncertain',
    last_error_code = CASE
        WHEN last_error_code =
            'hybrid_edge_v3_dependency_terminalization_pending'
        THEN 'hybrid_edge_v3_dependency_terminalization_pending'
        ELSE $errorCode
    END,
    next_attempt_at_utc = NULL,
    updated_at_utc = $updatedAtUtc
WHERE operation_id = $operationId
  AND transport_state = 'dispatching';
""";
                AddParameter(journal, "$operationId", claim.OperationId);
                AddParameter(journal, "$errorCode", errorCode);
                AddParameter(journal, "$updatedAtUtc", formattedNow);
                int affected = await journal.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
                if (affected != 1)
                {
                    throw new InvalidDataException(
                        "The Hybrid Edge V2 journal was not marked ack-uncertain exactly once.");
                }
            }

            // Despite its variable name, this command updates the dispatch-attempts table. Unlike
            // MarkSendStartedAsync, its claim check has no expiry condition, so a claim row that
            // has expired but is still present still qualifies.
            await using (SqliteCommand journal = connection.CreateCommand())
            {
                journal.Transaction = transaction;
                // Only prepared/send-started attempts that still prove the exact
                // in-memory claim may become ack-uncertain. A response-verified,
                // apply-failed, applied, terminal, or abandoned evidence row must
                // therefore never be downgraded merely because a later caller lost
                // the transport boundary while handling it.
                journal.CommandText = """
UPDATE hybrid_edge_command_v2_dispatch_attempts
SET attempt_state = 'ack_uncertain',
    last_transport_code = $transportCode,
    updated_at_utc = $updatedAtUtc
WHERE operation_id = $operationId
  AND attempt_id = $attemptId
  AND request_sha256 = $requestSha256
  AND attempt_state IN ('prepared', 'send_started')
  AND EXISTS (
      SELECT 1
      FROM hybrid_edge_command_v2_dispatch_claims AS claim
      WHERE claim.operation_id = $operationId
        AND claim.attempt_id = $attemptId
        AND claim.dispatcher_id = $dispatcherId
        AND claim.claim_token_sha256 = $claimTokenSha256);
""";
                AddClaimIdentityParameters(journal, claim, claimTokenSha256);
                AddParameter(journal, "$transportCode", transportCode);
                AddParameter(journal, "$updatedAtUtc", formattedNow);
                int affected = await journal.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
                // A miss here rolls back the journal update above. The journal and its attempt
                // therefore never disagree about being ack_uncertain.
                if (affected != 1)
                {
                    throw new InvalidDataException(
                        "The Hybrid Edge V2 dispatch attempt was not marked ack-uncertain exactly once.");
                }
            }

            // The claim is deleted last after both the parent journal and exact
            // dispatch attempt have been successfully moved to ack-uncertain. Its
            // ownership predicate makes the delete a fence check rather than a
            // blind cleanup statement.
            await DeleteDispatchClaimAsync(
                connection,
                transaction,
                claim,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // The event is published only after the commit has made the journal state, the attempt
            // state and the released claim durable.
            PublishCommitted(statusEvent);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        finally
        {
            Zero(claimTokenBytes);
        }
    }
}

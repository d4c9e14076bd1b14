/*
 * Moves signed commands held in the SQLite command journal into dispatch: it releases leftover
 * claims, reports when the next future retry falls due, and claims the next row for a named
 * dispatcher. Each write path opens a connection, holds the writer queue's background slot and
 * starts an immediate transaction. Status events produced inside that transaction are published
 * only after commit, and any exception rolls the transaction back and rethrows. ClaimNextAsync is
 * the core path: it recovers expired claims, picks a pending row, verifies the stored command and
 * evidence, builds and protects a dispatch request, then records the attempt, status and claim
 * together. Rows whose stored evidence fails verification are quarantined and committed instead of
 * aborting the whole transaction.
 */
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Printing;
using Microsoft.Data.Sqlite;
using Serilog;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
    : IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Releases every dispatch claim left by the previous run, not only expired ones, by passing
    /// releaseAll: true to both the signed-command and local-current payment recovery steps.
    /// </summary>
    internal async Task RecoverInterruptedAsync(
        CancellationToken cancellationToken = default)
    {
        // The floor step runs before the clock is read, so the timestamp used for recovery is
        // sampled afterwards.
        await RaiseJournalClockFloorAsync(cancellationToken).ConfigureAwait(false);

        var now = _timeProvider.GetUtcNow();
        // Only a non-default, zero-offset clock value is accepted; recovery throws rather than
        // writing timestamps taken with another offset.
        if (now == default || now.Offset != TimeSpan.Zero)
        {
            throw new InvalidOperationException(
                "The command recovery clock must be UTC.");
        }

        using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // The background slot is held for the whole transaction. The using declarations dispose in
        // reverse order: transaction, then slot, then connection.
        using var background = await _database.WriterQueue.AcquireBackgroundAsync(
                cancellationToken)
            .ConfigureAwait(false);
        // deferred: false begins an immediate transaction, which takes SQLite's write lock at
        // BEGIN rather than at the first write, so the read-then-update steps below are not
        // interleaved with another writer.
        using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            var nowText = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now);
            var events = await RecoverExpiredDispatchClaimsAsync(
                connection,
                transaction,
                nowText,
                cancellationToken,
                releaseAll: true).ConfigureAwait(false);

            IReadOnlyList<LocalNodeDurableEventWriteResult> paymentEvents =
                Array.Empty<LocalNodeDurableEventWriteResult>();
            // Payment claims are expired only when the local-current source schema exists;
            // otherwise paymentEvents stays empty and signed commands are still recovered.
            if (await HasLocalCurrentSourceSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false))
            {
                paymentEvents = await ExpireLocalCurrentClaimsAsync(
                    connection,
                    transaction,
                    nowText,
                    cancellationToken,
                    releaseAll: true).ConfigureAwait(false);
            }

            // Publishing after commit means subscribers never see a status that a rollback would
            // undo.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            PublishCommitted(events);
            PublishCommitted(paymentEvents);
            // Logs only when something was released; for example 2 signed commands and 0 payments
            // sum to 2, giving one log line.
            if (events.Count + paymentEvents.Count > 0)
            {
                Log.Information(
                    "Hybrid Edge startup released the interrupted dispatch " +
                    "claims of the previous run. SignedCommands={SignedCommands}, Payments={Payments}",
                    events.Count,
                    paymentEvents.Count);
            }
        }
        catch
        {
            // Rollback uses CancellationToken.None so a cancelled caller token cannot stop the
            // rollback itself; the original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Measures the earliest future retry time of signed-v2 rows in pending or ack_uncertain state
    /// against now. Returns null, instead of throwing, when the clock is not strict UTC.
    /// </summary>
    public async Task<HybridEdgeCommandDispatchNextDue?> ReadNextDispatchDueAsync(
        CancellationToken cancellationToken = default)
    {
        var now = _timeProvider.GetUtcNow();
        if (now == default || now.Offset != TimeSpan.Zero)
        {
            return null;
        }

        using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        using var command = connection.CreateCommand();
        // Each inner MIN gives the earliest future time for one state, and the outer MIN picks the
        // earlier of the two. Example: pending earliest at 10:05 and ack_uncertain earliest at
        // 10:02 gives 10:02. Rows at or before now are excluded by the > $now filter, and when
        // neither state has a future row the result is NULL.
        command.CommandText =
            """
            SELECT MIN(due) FROM (
                SELECT MIN(next_attempt_at_utc) AS due
                FROM hybrid_edge_command_v2_journal
                WHERE transport_state = 'pending'
                  AND next_attempt_at_utc > $now
                  AND source_kind = 'signed-v2'
                UNION ALL
                SELECT MIN(next_attempt_at_utc) AS due
                FROM hybrid_edge_command_v2_journal
                WHERE transport_state = 'ack_uncertain'
                  AND next_attempt_at_utc > $now
                  AND source_kind = 'signed-v2'
            );
            """;
        AddParameter(
            command,
            "$now",
            HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now));
        // The scalar is either the stored text or DBNull; ParseJournalDueUtc maps anything that is
        // not a string to null.
        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return HybridEdgeCommandDispatchNextDue.Measure(
            ParseJournalDueUtc(value), now);
    }

    /// <summary>
    /// Same measurement as ReadNextDispatchDueAsync, but only for pending rows whose source kind is
    /// local-current; ack_uncertain rows are not considered.
    /// </summary>
    public async Task<HybridEdgeCommandDispatchNextDue?>
        ReadNextLocalCurrentPaymentDueAsync(
            CancellationToken cancellationToken = default)
    {
        var now = _timeProvider.GetUtcNow();
        if (now == default || now.Offset != TimeSpan.Zero)
        {
            return null;
        }

        using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT MIN(next_attempt_at_utc)
            FROM hybrid_edge_command_v2_journal
            WHERE transport_state = 'pending'
              AND next_attempt_at_utc > $now
              AND source_kind = $sourceKind;
            """;
        AddParameter(
            command,
            "$now",
            HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now));
        AddParameter(command, "$sourceKind", "local-current");
        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return HybridEdgeCommandDispatchNextDue.Measure(
            ParseJournalDueUtc(value), now);
    }

    /// <summary>
    /// Accepts only the exact stored form, with seven fractional digits and a literal Z.
    /// AssumeUniversal together with AdjustToUniversal yields a zero offset. A non-string, DBNull
    /// or differently shaped text returns null rather than throwing; for example, a value with
    /// three fractional digits fails the exact match.
    /// </summary>
    private static DateTimeOffset? ParseJournalDueUtc(object? value)
    {
        if (value is not string text
            || !DateTimeOffset.TryParseExact(
                text,
                "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal |
                    DateTimeStyles.AssumeUniversal,
                out var dueUtc))
        {
            return null;
        }

        return dueUtc;
    }

    /// <summary>
    /// Reports whether any row of any source kind is still pending, dispatching or ack_uncertain.
    /// It only reads, so it uses a deferred transaction and takes no writer-queue slot.
    /// </summary>
    internal async Task<bool> HasUnresolvedCommandsAsync(
        CancellationToken cancellationToken = default)
    {
        using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                SELECT EXISTS (
                    SELECT 1
                    FROM hybrid_edge_command_v2_journal
                    WHERE transport_state IN (
                        'pending',
                        'dispatching',
                        'ack_uncertain')
                );
                """;
            var value = await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // SQLite's EXISTS yields integer 0 or 1, read back as a boxed Int64; any value other
            // than 1 gives false.
            return Convert.ToInt64(value) == 1L;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Looks up the next candidate at a caller-supplied time without claiming it. It still writes,
    /// because expired claims are recovered and ReadNextPendingDispatchAsync may add quarantine
    /// events, so it takes the writer slot and an immediate transaction. includeAckUncertain widens
    /// the search to ack_uncertain rows.
    /// </summary>
    internal async Task<HybridEdgeCommandJournalV2Entry?> FindNextDispatchCandidateAsync(
        DateTimeOffset nowUtc,
        bool includeAckUncertain = false,
        CancellationToken cancellationToken = default)
    {
        // Unlike the clock-driven methods, a non-UTC or default caller timestamp is treated as an
        // argument error.
        if (nowUtc == default || nowUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "A strict UTC dispatch timestamp is required.",
                nameof(nowUtc));
        }

        using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        using var background = await _database.WriterQueue.AcquireBackgroundAsync(
                cancellationToken)
            .ConfigureAwait(false);
        using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            var formattedNow = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(nowUtc);
            var recoveredStatusEvents = await RecoverExpiredDispatchClaimsAsync(
                connection,
                transaction,
                formattedNow,
                cancellationToken).ConfigureAwait(false);
            var quarantineEvents = new List<LocalNodeDurableEventWriteResult>();
            var stored = await ReadNextPendingDispatchAsync(
                    connection,
                    transaction,
                    formattedNow,
                    includeAckUncertain,
                    quarantineEvents,
                    cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            PublishCommitted(recoveredStatusEvents);
            PublishCommitted(quarantineEvents);
            // The entry is built only after commit and publishing; null means no candidate was
            // found.
            return stored is null ? null : ToEntry(stored);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Claims the next pending signed row for dispatcherId and returns the request bytes together
    /// with a handle that holds a freshly generated claim token. It returns null, after committing
    /// any recovery or quarantine work, in several cases: nothing is found, neither admission V3
    /// nor simple trust is active, stored evidence fails verification, or no request body can be
    /// built.
    /// </summary>
    internal async Task<HybridEdgeCommandDispatchClaimV2?> ClaimNextAsync(
        string dispatcherId,
        CancellationToken cancellationToken = default)
    {
        // The dispatcher identity is bounded to 128 before any connection or slot is taken.
        ValidateBoundedIdentity(dispatcherId, 128, nameof(dispatcherId));
        var now = _timeProvider.GetUtcNow();
        if (now == default || now.Offset != TimeSpan.Zero)
        {
            throw new InvalidOperationException(
                "The Hybrid Edge V2 dispatch clock must be UTC.");
        }

        using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        using var background = await _database.WriterQueue.AcquireBackgroundAsync(
                cancellationToken)
            .ConfigureAwait(false);
        using var transaction = connection.BeginTransaction(deferred: false);
        // These buffers hold plaintext request and secret material. They are declared outside the
        // try block so that the finally block can zero whichever of them were allocated, on every
        // exit path.
        byte[]? requestBody = null;
        byte[]? protectedRequest = null;
        byte[]? attemptNonceBytes = null;
        byte[]? claimTokenBytes = null;
        try
        {
            var formattedNow = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now);
            var recoveredStatusEvents = await RecoverExpiredDispatchClaimsAsync(
                connection,
                transaction,
                formattedNow,
                cancellationToken).ConfigureAwait(false);
            var quarantineEvents = new List<LocalNodeDurableEventWriteResult>();
            // Passes includeAckUncertain: false, so this path never asks for ack_uncertain rows.
            var stored = await ReadNextPendingDispatchAsync(
                    connection,
                    transaction,
                    formattedNow,
                    includeAckUncertain: false,
                    quarantineEvents,
                    cancellationToken)
                .ConfigureAwait(false);
            if (stored is null)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                PublishCommitted(recoveredStatusEvents);
                PublishCommitted(quarantineEvents);
                return null;
            }

            // With neither admission path available, the row is left unclaimed, but the recovery
            // and quarantine work already done is still committed.
            if (!_operationAdmissionV3.IsEnabled && !IsSimpleTrustActive)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                PublishCommitted(recoveredStatusEvents);
                PublishCommitted(quarantineEvents);
                return null;
            }

            HybridEdgeTypedPosCommandV2 command;
            string? printEvidenceJson;
            // A failure to decrypt or verify the command, or to validate its print evidence,
            // quarantines that single row and commits. The failure is recorded durably instead of
            // being undone by a rollback. JsonException counts as a row failure here.
            try
            {
                command = UnprotectAndVerifyCommand(stored);
                printEvidenceJson =
                    await ReadOperationBoundPrintEvidenceAsync(
                        connection,
                        transaction,
                        stored.OperationId,
                        cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
                when (IsRowEvidenceFailure(exception))
            {
                quarantineEvents.Add(
                    await QuarantineAsync(
                            connection,
                            transaction,
                            stored.OperationId,
                            cancellationToken)
                        .ConfigureAwait(false));
                await transaction.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
                PublishCommitted(recoveredStatusEvents);
                PublishCommitted(quarantineEvents);
                return null;
            }

            // checked makes an overflowing retry count throw; RetryCount 2 gives attempt 3. The
            // status event below uses the same RetryCount + 1 as a long.
            var attemptNumber = checked((int)stored.RetryCount + 1);
            var attemptId = Guid.NewGuid().ToString("D");
            // The nonce travels inside the envelope, while only its SHA-256 is stored with the
            // attempt.
            var attemptNonce = CreateBase64UrlSecret();
            var kernelEvidence =
                new HybridEdgeCommandKernelEvidenceV2(
                    stored.KernelCanonicalInputHash,
                    stored.DeterministicResultHash);
            // A row whose last error code equals DependencyTerminalizationPendingErrorCode is
            // dispatched as a dependency terminalization. The flag is passed on to request
            // creation.
            var isDependencyTerminalization =
                string.Equals(
                    stored.LastErrorCode,
                    DependencyTerminalizationPendingErrorCode,
                    StringComparison.Ordinal);
            // The envelope binds the command to its receipt, local sequence, command hash, kernel
            // evidence, permission lease with fencing epoch, branch authority and optional print
            // evidence. It is built before the admission read because that read verifies against
            // it.
            var envelope = HybridEdgeCommandDispatchEnvelopeV2.Create(
                attemptId: attemptId,
                attemptNonce: attemptNonce,
                localReceiptId: stored.ReceiptId,
                localSequence: stored.LocalSequence,
                command: command,
                commandSha256: stored.CommandSha256,
                kernelEvidence: kernelEvidence,
                lease: new HybridEdgeCommandDispatchLeaseBindingV2(
                    stored.PermissionLeaseId,
                    stored.FencingEpoch,
                    stored.CapabilityTokenSha256,
                    stored.RequiredUserPermissionsSha256),
                branchAuthority: new HybridEdgeCommandBranchAuthorityBindingV1(
                    stored.BranchAuthorityEpoch,
                    stored.BranchAuthorityDigestSha256),
                operationBoundPrintEvidenceJson: printEvidenceJson);

            // Failures while reading the operational envelope or the admission evidence quarantine
            // the row with code hybrid_edge_operation_admission_v3_invalid and retry count
            // RetryCount + 1. A JsonException is not in that filter, so here it rolls back and
            // rethrows.
            try
            {
                var operationalEnvelope =
                    await ReadAndVerifyOperationalEnvelopeAsync(
                            connection,
                            transaction,
                            stored,
                            command,
                            cancellationToken)
                        .ConfigureAwait(false);
                var admission =
                    await HybridEdgeOperationAdmissionV3DispatchEvidence
                        .ReadVerifiedOrUnadmittedAsync(
                            connection,
                            transaction,
                            stored.OperationId,
                            stored.LocalSequence,
                            envelope,
                            operationalEnvelope,
                            cancellationToken)
                        .ConfigureAwait(false);
                // The && short-circuits: the simple-trust resend check runs only when admission
                // evidence exists. Without admission, request creation goes to the simple-trust
                // branch anyway.
                var resendAsSimpleTrust = admission is not null &&
                    await ShouldResendAsSimpleTrustAsync(
                            connection,
                            transaction,
                            stored.OperationId,
                            now,
                            cancellationToken)
                        .ConfigureAwait(false);
                requestBody = CreateDispatchRequestOrHold(
                        envelope,
                        operationalEnvelope,
                        admission,
                        isDependencyTerminalization,
                        resendAsSimpleTrust);
            }
            catch (Exception exception)
                when (IsAdmissionEvidenceFailure(exception))
            {
                var quarantineEvent = await QuarantineAsync(
                        connection,
                        transaction,
                        stored.OperationId,
                        "hybrid_edge_operation_admission_v3_invalid",
                        checked(stored.RetryCount + 1L),
                        cancellationToken)
                    .ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                PublishCommitted(recoveredStatusEvents);
                PublishCommitted(quarantineEvents);
                PublishCommitted(quarantineEvent);
                return null;
            }

            // A null body means the row is held: no attempt, status or claim is written, and only
            // recovery and quarantine results are committed.
            if (requestBody is null)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                PublishCommitted(recoveredStatusEvents);
                PublishCommitted(quarantineEvents);
                return null;
            }

            var requestSize = requestBody.Length;
            // The plaintext canonical request and its protected form are hashed separately, and
            // both hashes are stored with the attempt along with the request size.
            var requestSha256 = ComputeSha256(requestBody);
            // The protection context is derived from the stored row, so the ciphertext is tied to
            // that row's context.
            protectedRequest = _protector.Protect(
                requestBody,
                CreateProtectionContext(stored));
            var protectedSha256 = ComputeSha256(protectedRequest);
            attemptNonceBytes = Encoding.UTF8.GetBytes(attemptNonce);
            var attemptNonceSha256 = ComputeSha256(attemptNonceBytes);
            // The claim token is returned to the caller in the handle, but only its SHA-256 is
            // written to the database.
            var claimToken = CreateBase64UrlSecret();
            claimTokenBytes = Encoding.UTF8.GetBytes(claimToken);
            var claimTokenSha256 = ComputeSha256(claimTokenBytes);
            // expiresAtUtc is now plus ClaimLifetime; it is stored with the claim and returned in
            // the result.
            var expiresAtUtc = now.Add(ClaimLifetime);

            // The attempt row, status event, journal update and claim share one transaction, so
            // after commit either all of them exist or none do.
            await InsertDispatchAttemptAsync(
                    connection,
                    transaction,
                    stored,
                    attemptId,
                    attemptNumber,
                    attemptNonceSha256,
                    requestSha256,
                    requestSize,
                    protectedSha256,
                    protectedRequest,
                    formattedNow,
                    cancellationToken)
                .ConfigureAwait(false);
            var statusEvent = await LocalNodeDurableEventStore.AppendHybridEdgeCommandV2StatusAsync(
                    connection,
                    transaction,
                    stored.OperationId,
                    "dispatching",
                    checked(stored.RetryCount + 1L),
                    formattedNow,
                    cancellationToken)
                .ConfigureAwait(false);
            // False means the row no longer matched the pending state. The throw rolls back the
            // attempt and status event already written in this transaction.
            if (!await UpdateJournalToDispatchingAsync(
                    connection,
                    transaction,
                    stored.OperationId,
                    formattedNow,
                    cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidDataException(
                    "The Hybrid Edge V2 pending dispatch claim changed concurrently.");
            }

            await InsertDispatchClaimAsync(
                    connection,
                    transaction,
                    stored.OperationId,
                    attemptId,
                    dispatcherId,
                    claimTokenSha256,
                    formattedNow,
                    HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(expiresAtUtc),
                    cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            PublishCommitted(recoveredStatusEvents);
            PublishCommitted(quarantineEvents);
            PublishCommitted(statusEvent);

            // ImmutableArray.CreateRange copies requestBody, which lets the finally block zero the
            // original array without altering the returned claim.
            return new HybridEdgeCommandDispatchClaimV2(
                new HybridEdgeCommandDispatchHandle(
                    attemptId,
                    dispatcherId,
                    claimToken),
                stored.OperationId,
                attemptNumber,
                requestSha256,
                stored.CommandSha256,
                ImmutableArray.CreateRange(requestBody),
                expiresAtUtc);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Clears the plaintext request, the protected request, the nonce bytes and the token
            // bytes on success, on a null return and on an exception.
            Zero(requestBody);
            Zero(protectedRequest);
            Zero(attemptNonceBytes);
            Zero(claimTokenBytes);
        }
    }

    /// <summary>
    /// Returns the print evidence JSON bound to the operation, or null when none is stored. The
    /// stored hash must equal a freshly computed hash of the JSON under ordinal comparison. The
    /// JSON is then parsed canonically and the parse result is discarded, so that call acts only as
    /// validation. Either failure throws to the caller's row-failure filter.
    /// </summary>
    private static async Task<string?> ReadOperationBoundPrintEvidenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT evidence_json, evidence_sha256
            FROM hybrid_edge_operation_bound_print_evidence_v1
            WHERE operation_id = $operationId;
            """;
        AddParameter(command, "$operationId", operationId);
        using var reader = await command.ExecuteReaderAsync(
                cancellationToken)
            .ConfigureAwait(false);
        if (!await reader.ReadAsync(cancellationToken)
                .ConfigureAwait(false))
        {
            return null;
        }

        var evidenceJson = reader.GetString(0);
        var storedHash = reader.GetString(1);
        var expectedHash =
            PosOperationBoundPrintIntentPlannerV1.ComputeSha256(
                evidenceJson);
        if (!string.Equals(storedHash, expectedHash, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The operation-bound print dispatch evidence is invalid.");
        }
        // Replays the full canonical fail-closed schema.
        PosOperationBoundPrintIntentPlannerV1
            .ParseCanonicalEvidence(evidenceJson);
        return evidenceJson;
    }

    /// <summary>
    /// False when no simple-trust component is configured.
    /// </summary>
    private bool IsSimpleTrustActive =>
        _simpleTrust?.IsActive ?? false;
    /// <summary>
    /// Builds the V3 request or returns null to hold the row. With no admission, or a resend while
    /// simple trust is active, it builds the simple-trust request, which needs simple trust active.
    /// Otherwise it builds the admitted request when admission V3 or simple trust is enabled.
    /// Example: with admission present, resend requested and simple trust inactive, it falls to the
    /// admitted branch and returns a body only if admission V3 is enabled.
    /// </summary>
    private byte[]? CreateDispatchRequestOrHold(
        HybridEdgeCommandDispatchEnvelopeV2 envelope,
        HybridEdgeOperationalCommandEnvelope operationalEnvelope,
        HybridEdgeOperationAdmissionV3? admission,
        bool isDependencyTerminalization,
        bool resendAsSimpleTrust)
    {
        // Read once, so both branches decide on the same value.
        var simpleTrustActive = IsSimpleTrustActive;
        if (admission is null || (resendAsSimpleTrust && simpleTrustActive))
        {
            return simpleTrustActive
                ? HybridEdgeCommandDispatchRequestV3.CreateSimpleTrust(
                        envelope,
                        operationalEnvelope,
                        isDependencyTerminalization,
                        isDependencyTerminalization)
                    .GetCanonicalJsonUtf8()
                : null;
        }

        return _operationAdmissionV3.IsEnabled || simpleTrustActive
            ? HybridEdgeCommandDispatchRequestV3.Create(
                    envelope,
                    operationalEnvelope,
                    admission,
                    isDependencyTerminalization,
                    isDependencyTerminalization)
                .GetCanonicalJsonUtf8()
            : null;
    }

    /// <summary>
    /// Row failures extend the admission set with JsonException, so malformed stored JSON met while
    /// reading a command quarantines the row.
    /// </summary>
    private static bool IsRowEvidenceFailure(Exception exception) =>
        IsAdmissionEvidenceFailure(exception) ||
        exception is JsonException;

    /// <summary>
    /// Quarantines one operation on request in its own immediate transaction and publishes the
    /// status event only after commit.
    /// </summary>
    internal async Task QuarantinePoisonCandidateAsync(
        string operationId,
        CancellationToken cancellationToken = default)
    {
        using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        using var background = await _database.WriterQueue.AcquireBackgroundAsync(
                cancellationToken)
            .ConfigureAwait(false);
        using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            var statusEvent = await QuarantineAsync(
                    connection,
                    transaction,
                    operationId,
                    cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            PublishCommitted(statusEvent);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// These types count as bad stored evidence rather than infrastructure errors; derived types
    /// such as ArgumentNullException match too. Other exceptions, such as SQLite errors, roll back
    /// and rethrow.
    /// </summary>
    private static bool IsAdmissionEvidenceFailure(Exception exception) =>
        exception is InvalidDataException or
            ArgumentException or
            FormatException or
            CryptographicException or
            InvalidOperationException or
            OverflowException;

    /// <summary>
    /// Parses a V3 request body and returns its envelope together with the canonical JSON bytes
    /// produced from the parsed request.
    /// </summary>
    private static (HybridEdgeCommandDispatchEnvelopeV2 Envelope, byte[] CanonicalRequest)
        ParseCanonicalDispatchRequest(byte[] requestBody)
    {
        var request = HybridEdgeCommandDispatchRequestV3.Parse(requestBody);
        return (request.Envelope, request.GetCanonicalJsonUtf8());
    }
}

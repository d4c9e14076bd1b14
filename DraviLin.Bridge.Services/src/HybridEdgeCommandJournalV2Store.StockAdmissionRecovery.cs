/*
 * Requeues one quarantined stock-mutation journal row after re-checking everything it was admitted
 * with, or, in validate-only mode, reports whether such a requeue would pass. A candidate query,
 * adjusted when the count tables exist, picks one operation id, which is then re-read under a
 * transaction and checked against its stored evidence, protected command, operational envelope and
 * admission evidence. A real requeue briefly widens the transport transition trigger and the
 * quarantine guard with a clause for exactly this row, appends a pending status event, updates the
 * row, then restores both triggers before committing. A shared probe tick spaces out non-validate
 * attempts by five seconds, and the protected command blob is zeroed on every exit once read.
 */
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
{
    private async Task<bool> TryRequeueVerifiedStockAdmissionAsync(
        string? operationId,
        bool validateOnly,
        CancellationToken cancellationToken)
    {
        var now = RequireStrictUtcNow("stock admission recovery");
        // Non-validate calls made before the stored probe tick return false without opening a
        // connection; validate-only calls ignore the throttle.
        if (!validateOnly && now.UtcTicks < Interlocked.Read(
                ref _nextStockAdmissionRecoveryProbeTicks))
        {
            return false;
        }
        // Every call that gets past the throttle, validate-only included, pushes the next probe
        // five seconds ahead: a call at time T makes non-validate calls before T+5s return false.
        Interlocked.Exchange(
            ref _nextStockAdmissionRecoveryProbeTicks,
            now.AddSeconds(5).UtcTicks);
        await using var connection = await _database.OpenConnectionAsync(
            cancellationToken);
        var sql = StockAdmissionRecoveryCandidateSql;
        await using (var command = connection.CreateCommand())
        {
            // Counts how many of the two count tables exist; the reason predicate is swapped only
            // when both are present and the count is exactly 2.
            command.CommandText =
                "SELECT count(*) FROM sqlite_schema WHERE type='table' " +
                "AND name IN ('local_inventory_count_operations'," +
                "'local_inventory_count_sessions')";
            var hasCountTables = Convert.ToInt64(
                await command.ExecuteScalarAsync(cancellationToken)) == 2L;
            if (hasCountTables)
            {
                // An ordinal replace that leaves the candidate SQL unchanged if the literal is
                // absent.
                sql = sql.Replace(
                    "j.last_error_code='hybrid_edge_operation_admission_v3_invalid'",
                    SharedCountRecoveryReasonSql,
                    StringComparison.Ordinal);
            }
        }
        string? selected;
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = sql;
            // A null or non-string scalar becomes null, which means there is no candidate and the
            // call returns false.
            selected = await command.ExecuteScalarAsync(cancellationToken)
                as string;
        }
        if (selected is null)
        {
            return false;
        }
        // The id must parse in "D" form and format back to the same text, so braces, missing
        // hyphens or uppercase hex throw instead of returning false.
        if (!Guid.TryParseExact(selected, "D", out var selectedId)
            || selectedId.ToString("D") != selected)
        {
            throw new InvalidDataException(
                "The stock admission recovery identity is invalid.");
        }
        // Only mutating runs wait for a background writer turn; validate-only runs hold null,
        // which the using statement accepts.
        using var writerTurn = validateOnly
            ? null
            : await _database.WriterQueue.AcquireBackgroundAsync(
                cancellationToken).ConfigureAwait(false);
        // With Microsoft.Data.Sqlite, a true argument gives a deferred transaction for validation,
        // while writes start immediate and take the write lock up front.
        await using var transaction = connection.BeginTransaction(
            validateOnly);
        // Kept outside the inner try so the finally block can zero the blob whether the method
        // returns or throws.
        StoredBinding? bound = null;
        try
        {
            try
            {
                await using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // Re-runs the candidate query inside the transaction; if a different row or
                    // none comes first now, it rolls back and returns false rather than acting on
                    // a stale pick.
                    command.CommandText = sql;
                    var locked = await command.ExecuteScalarAsync(
                        cancellationToken) as string;
                    if (!string.Equals(
                            locked,
                            selected,
                            StringComparison.Ordinal))
                    {
                        await transaction.RollbackAsync(cancellationToken);
                        return false;
                    }
                }
                var candidate = await ReadRequiredDispatchBindingAsync(
                    connection,
                    transaction,
                    selected,
                    cancellationToken);
                bound = candidate;
                // Accepts only these two stored reasons and maps each to a literal, so the text
                // later spliced into trigger SQL is always one of these constants.
                var originalReason = candidate.LastErrorCode switch
                {
                    "hybrid_edge_operation_admission_v3_invalid" =>
                        "hybrid_edge_operation_admission_v3_invalid",
                    "hybrid_edge_command_v2_evidence_invalid" =>
                        "hybrid_edge_command_v2_evidence_invalid",
                    _ => throw new InvalidDataException(
                        "Unsupported stock recovery reason.")
                };
                if (!await IsStoredEvidenceValidAsync(
                        connection,
                        transaction,
                        candidate,
                        cancellationToken))
                {
                    throw new InvalidDataException(
                        "The original stock command evidence is invalid.");
                }
                var protectedCommand = UnprotectAndVerifyCommand(candidate);
                var envelope = await ReadAndVerifyOperationalEnvelopeAsync(
                    connection,
                    transaction,
                    candidate,
                    protectedCommand,
                    cancellationToken);
                // For the admission reason, the command's expected aggregate version must exceed
                // the envelope's, so a command at 7 against an envelope at 7 returns false; the
                // evidence reason skips this check. Both reasons require the exact inventory
                // current-state binding, and a mismatch rolls back rather than throws.
                if ((!string.Equals(
                           originalReason,
                           "hybrid_edge_command_v2_evidence_invalid",
                           StringComparison.Ordinal)
                       && protectedCommand.ExpectedAggregateVersion
                       <= envelope.ExpectedAggregateVersion)
                    || !HybridEdgeOperationalCommandPayloadBindingV1
                        .HasExactInventoryCurrentStateBinding(
                            protectedCommand,
                            envelope))
                {
                    await transaction.RollbackAsync(cancellationToken);
                    return false;
                }
                // Builds a successor envelope with a fresh id and secret but the original receipt,
                // sequence, command, hashes, lease and branch bindings; this method uses it only
                // to prove that admission evidence and a V3 request can be built, and stores none
                // of it.
                var successorId = Guid.NewGuid();
                var successor = HybridEdgeCommandDispatchEnvelopeV2.Create(
                    successorId.ToString("D"),
                    CreateBase64UrlSecret(),
                    candidate.ReceiptId,
                    candidate.LocalSequence,
                    protectedCommand,
                    candidate.CommandSha256,
                    new HybridEdgeCommandKernelEvidenceV2(
                        candidate.KernelCanonicalInputHash,
                        candidate.DeterministicResultHash),
                    new HybridEdgeCommandDispatchLeaseBindingV2(
                        candidate.PermissionLeaseId,
                        candidate.FencingEpoch,
                        candidate.CapabilityTokenSha256,
                        candidate.RequiredUserPermissionsSha256),
                    new HybridEdgeCommandBranchAuthorityBindingV1(
                        candidate.BranchAuthorityEpoch,
                        candidate.BranchAuthorityDigestSha256));
                var admission =
                    await HybridEdgeOperationAdmissionV3DispatchEvidence
                        .ReadVerifiedAsync(
                            connection,
                            transaction,
                            selected,
                            candidate.LocalSequence,
                            successor,
                            envelope,
                            cancellationToken);
                // Building the request is the final check; its canonical bytes are cleared at
                // once.
                Zero(HybridEdgeCommandDispatchRequestV3.Create(
                    successor,
                    envelope,
                    admission,
                    false,
                    false)
                    .GetCanonicalJsonUtf8());
                // Validation ends here: every check passed, nothing is written, and true means a
                // requeue would go ahead.
                if (validateOnly)
                {
                    await transaction.RollbackAsync(cancellationToken);
                    return true;
                }
                // Both trigger texts are read first so they can be put back unchanged inside the
                // same transaction.
                var triggers = await ReadTransportTransitionTriggerAsync(
                    connection,
                    transaction,
                    cancellationToken);
                var existingGuard =
                    await ReadTransitionTriggerAsync(
                        connection,
                        transaction,
                        QuarantineTransitionGuardTriggerName,
                        cancellationToken);
                // Matches only this operation's move from quarantined under its original reason to
                // pending with the requeue code, with the retry count kept, delivery fields null
                // and no dispatch attempts. The id is inlined as text, having passed the GUID
                // round-trip check above.
                var stockClause =
                    "(OLD.operation_id = '" + selected + "' " +
                    "AND NEW.operation_id = OLD.operation_id\n" +
                    " AND OLD.source_kind = 'signed-v2' " +
                    "AND OLD.command_type = 'inventory.stock-mutation'\n" +
                    " AND OLD.transport_state = 'quarantined' " +
                    "AND NEW.transport_state = 'pending'\n" +
                    " AND OLD.last_error_code = '" + originalReason + "'\n" +
                    " AND NEW.last_error_code = " +
                    "'stock_admission_binding_reconciliation_requeued'\n" +
                    " AND NEW.retry_count = OLD.retry_count " +
                    "AND NEW.next_attempt_at_utc IS NULL\n" +
                    " AND NEW.response_sha256 IS NULL " +
                    "AND NEW.cloud_receipt_id IS NULL\n" +
                    " AND NEW.acked_at_utc IS NULL AND NOT EXISTS (\n" +
                    "     SELECT 1 FROM hybrid_edge_command_v2_dispatch_attempts " +
                    "WHERE operation_id = OLD.operation_id))";
                // Normalizes CRLF so the "\nBEGIN" search works on triggers stored with either
                // line ending.
                var transitionBody = triggers.Replace(
                    "\r\n",
                    "\n",
                    StringComparison.Ordinal);
                var bodyStart = transitionBody.LastIndexOf(
                    "\nBEGIN",
                    StringComparison.Ordinal);
                // The last ')' before the final BEGIN is taken as the end of the WHEN NOT ( ... )
                // condition; inserting there puts the stock clause inside the negation, which
                // exempts that transition.
                var ignoreClauseEnd = bodyStart > 0
                    ? transitionBody.LastIndexOf(')', bodyStart - 1)
                    : -1;
                // Refuses to patch a trigger whose shape lacks the BEGIN marker, a closing
                // parenthesis or a "WHEN NOT (" condition.
                if (ignoreClauseEnd < 0
                    || !transitionBody.Contains(
                        "WHEN NOT (",
                        StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "Unsupported stock recovery transition guard.");
                }
                var guardBody = existingGuard.Replace(
                    "\r\n",
                    "\n",
                    StringComparison.Ordinal);
                // The guard must contain "AND NOT (" exactly once, so the replace below changes a
                // single place.
                if (!guardBody.Contains(
                        "AND NOT (",
                        StringComparison.Ordinal)
                    || guardBody.IndexOf(
                        "AND NOT (",
                        StringComparison.Ordinal)
                    != guardBody.LastIndexOf(
                        "AND NOT (",
                        StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "Unsupported stock recovery quarantine guard.");
                }
                await ReplaceTransportTransitionTriggerAsync(
                    connection,
                    transaction,
                    transitionBody.Insert(
                        ignoreClauseEnd,
                        "\n OR " + stockClause),
                    cancellationToken);
                // Prepends the stock clause as an extra OR alternative inside the guard's existing
                // exclusion list.
                await ReplaceTransportTransitionTriggerAsync(
                    connection,
                    transaction,
                    QuarantineTransitionGuardTriggerName,
                    guardBody.Replace(
                        "AND NOT (",
                        "AND NOT (" + stockClause + " OR ",
                        StringComparison.Ordinal),
                    cancellationToken);
                var recoveredAtUtc =
                    HybridEdgeCommandJournalV2Fingerprint
                        .FormatTimestamp(now);
                // The status event is appended in the same transaction; its result is published
                // only after the commit.
                var written = await LocalNodeDurableEventStore
                    .AppendHybridEdgeCommandV2StatusAsync(
                        connection,
                        transaction,
                        candidate.ReceiptId,
                        candidate.BusinessId,
                        candidate.NodeId,
                        "pending",
                        recoveredAtUtc,
                        cancellationToken);
                await using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // The WHERE clause repeats the state the stock clause allows, so the widened
                    // triggers accept exactly this update.
                    command.CommandText =
                        "UPDATE hybrid_edge_command_v2_journal SET " +
                        "transport_state='pending'," +
                        "last_error_code='stock_admission_binding_reconciliation_requeued'," +
                        "next_attempt_at_utc=NULL,updated_at_utc=$now " +
                        "WHERE operation_id=$operation AND receipt_id=$receipt " +
                        "AND local_sequence=$sequence AND transport_state='quarantined' " +
                        "AND last_error_code=$priorError " +
                        "AND NOT EXISTS (SELECT 1 FROM " +
                        "hybrid_edge_command_v2_dispatch_attempts WHERE operation_id=$operation);";
                    AddParameter(command, "$now", recoveredAtUtc);
                    AddParameter(command, "$operation", selected);
                    AddParameter(command, "$receipt", candidate.ReceiptId);
                    AddParameter(
                        command,
                        "$sequence",
                        candidate.LocalSequence);
                    AddParameter(
                        command,
                        "$priorError",
                        originalReason);
                    // Exactly one row must change; anything else throws, and the catch rolls back
                    // the trigger edits and the status event with it.
                    if (await command.ExecuteNonQueryAsync(
                            cancellationToken) != 1)
                    {
                        throw new InvalidDataException(
                            "The stock admission recovery candidate changed.");
                    }
                }
                // Both triggers get their original text back before the commit, so the widened
                // versions are never committed.
                await ReplaceTransportTransitionTriggerAsync(
                    connection,
                    transaction,
                    QuarantineTransitionGuardTriggerName,
                    existingGuard,
                    cancellationToken);
                await ReplaceTransportTransitionTriggerAsync(
                    connection,
                    transaction,
                    triggers,
                    cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                // Published only after the commit succeeds, so a failed requeue emits nothing.
                PublishCommitted(written);
                return true;
            }
            catch
            {
                // Rolls back with CancellationToken.None so a cancelled token cannot skip the
                // rollback before the exception is rethrown.
                await transaction.RollbackAsync(CancellationToken.None);
                throw;
            }
        }
        finally
        {
            if (bound is not null)
            {
                // Clears the protected command blob on every exit path once the binding was read.
                Zero(bound.ProtectedCommandBlob);
            }
        }
    }
}

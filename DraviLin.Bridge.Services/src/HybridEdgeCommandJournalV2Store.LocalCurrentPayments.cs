/*
 * Journals accepted local-current payment, reversal and refund commands in one immediate SQLite
 * write transaction, and reads their state back. AppendAcceptedAsync validates the request and
 * ties it to its accepted order write and canonical JSON before taking the foreground writer turn.
 * Inside the transaction it settles idempotent retries and conflicts. It then checks revision
 * contiguity against the order's aggregate fence. Only then does it write the status event,
 * journal row, optional operational identity, dependencies, fence advance, the caller's side
 * effect and a realtime event. Events are published, and the lane woken, only after the commit
 * succeeds; ReadStatusAsync and HasPendingAsync are read-only lookups over the same journal table.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Commands;
using Microsoft.Data.Sqlite;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
{
    /// <summary>
    /// Returns one of three results: Inserted with a new receipt and sequence, ExactDuplicate with
    /// the stored receipt, sequence and result hash when the same command is retried, or Conflict.
    /// Every validation step runs before the writer turn is requested, so a malformed request
    /// throws without queueing behind other writers.
    /// </summary>
    public async Task<HybridEdgeLocalCurrentPaymentJournalAppendResultV1> AppendAcceptedAsync(
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        long paymentStarted = HybridEdgeReadDiagnostics.Start();
        var paymentClock = new HybridEdgePhaseClock();
        // The binding holds two SHA-256 values: one over the whole canonical operation JSON and
        // one over its payload. The retry comparison uses the binding, and the realtime event uses
        // the payload hash.
        var binding = ValidateLocalCurrentPaymentAppendRequest(request);
        var operationalEnvelope = ValidateOperationalEnvelopeBinding(request);
        // Built outside the transaction so that serialisation does no work while the write lock is
        // held; the finally block below clears this buffer with ZeroMemory.
        var sourceCommandBlob = CreateStoredSourceCommandBlob(request);
        // One strict-UTC reading, formatted once, stamps every row this append writes, so the
        // status event, journal row, identity row and dependencies all share a single timestamp.
        var nowTimestamp = RequireStrictUtcNow("local-current payment journal");
        var nowText = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(nowTimestamp);
        paymentClock.Mark("validation");
        // The turn is held for the rest of the method and is also handed to the phase report, so
        // queue wait time shows up in the diagnostics.
        using var paymentTurn = await _database.WriterQueue.AcquireForegroundAsync(
            cancellationToken,
            "AppendAcceptedAsync").ConfigureAwait(false);
        paymentClock.Mark("writer-queue");
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        paymentClock.Mark("connection");
        // deferred: false begins an immediate transaction, which takes SQLite's write lock at the
        // start. The identity and fence reads below therefore cannot be outdated by another writer
        // before the insert.
        await using var transaction = connection.BeginTransaction(deferred: false);
        paymentClock.Mark("writer-lock");
        // Records whether a commit has already run, so the catch block never tries to roll back a
        // transaction that has been committed.
        var committed = false;
        try
        {
            await RequireLocalCurrentSourceSchemaAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // Looks up journal rows already recorded under this operation id and idempotency key,
            // read under the write lock, before anything is inserted.
            var matching = await ReadLocalCurrentPaymentIdentityAsync(
                connection,
                transaction,
                request.OperationId,
                request.IdempotencyKey,
                cancellationToken).ConfigureAwait(false);
            // Any match ends the append without writing, and the commit here only releases the
            // lock. Exactly one match that passes the exact-retry check returns ExactDuplicate
            // with the stored values. Several matches, or one whose stored facts differ from this
            // request, return Conflict.
            if (matching.Count != 0)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                committed = true;
                return matching.Count == 1 && IsExactLocalCurrentPaymentRetry(matching[0], request, binding)
                    ? new HybridEdgeLocalCurrentPaymentJournalAppendResultV1(
                        HybridEdgeLocalCurrentPaymentJournalAppendOutcomeV1.ExactDuplicate,
                        matching[0].ReceiptId,
                        matching[0].LocalSequence,
                        matching[0].DeterministicResultHash)
                    : HybridEdgeLocalCurrentPaymentJournalAppendResultV1.Conflict();
            }

            // The fence is the order's latest journaled operation and expected version, keyed by
            // business and order stable id; it is null when none has been recorded yet.
            var fence = await ReadLocalCurrentAggregateFenceAsync(
                connection,
                transaction,
                request.BusinessId,
                request.OrderStableSyncId,
                cancellationToken).ConfigureAwait(false);
            // With an original revision, the payment was computed against an older order revision.
            // The journal between that revision and the expected one must hold only local workflow
            // advances. Whether the tender is unallocated is passed on to that check.
            long? paymentOriginalRevision = request.OriginalOrderRevision;
            if (paymentOriginalRevision is { } originalRevision
                && !await HasOnlyLocalWorkflowAdvancesAsync(
                    connection,
                    transaction,
                    request.AcceptedWrite.Key,
                    originalRevision,
                    request.ExpectedOrderRevision,
                    cancellationToken,
                    HybridEdgeLocalCurrentPaymentRevisionBinding.IsUnallocatedTender(
                        request.CanonicalPaymentJsonUtf8)).ConfigureAwait(false))
            {
                // Unlike the other Conflict returns, this one does not commit. Nothing has been
                // written yet, so the transaction simply ends when it is disposed.
                return HybridEdgeLocalCurrentPaymentJournalAppendResultV1.Conflict();
            }

            // Journal rows that are still live for this order, with no fence over them, mean the
            // ordering cannot be checked, so the append is refused.
            var hasUnfencedLiveJournal = fence is null
                && await HasLiveLocalCurrentAggregateJournalAsync(
                    connection,
                    transaction,
                    request.BusinessId,
                    request.OrderStableSyncId,
                    cancellationToken).ConfigureAwait(false);
            // A fence whose latest version does not lead contiguously to the request's expected
            // revision is a gap. A gap is accepted only through one of the two resolutions
            // computed next.
            var hasNonContiguousRevision = fence is not null
                && !HasContiguousLocalCurrentRevision(fence.LatestExpectedAggregateVersion, request.ExpectedOrderRevision);
            // The second resolution is tried only when the first fails. It yields the operation id
            // of a secondary predecessor, which later becomes an extra causal dependency of this
            // command.
            var hasVerifiedCurrentOrderAdvance = hasNonContiguousRevision
                && await HasVerifiedLocalCurrentPaymentFenceAdvanceAsync(
                    connection,
                    transaction,
                    request,
                    fence!,
                    cancellationToken).ConfigureAwait(false);
            string? secondaryPredecessorOperationId = hasNonContiguousRevision && !hasVerifiedCurrentOrderAdvance
                ? await TryResolveLocalCurrentPaymentSecondaryAdvanceAsync(
                        connection,
                        transaction,
                        request,
                        fence!,
                        cancellationToken)
                    .ConfigureAwait(false)
                : null;
            // The refusal commits the still-empty transaction and reports Conflict: either live
            // rows exist without a fence, or a gap has neither a verified advance nor a secondary
            // predecessor.
            if (hasUnfencedLiveJournal
                || (hasNonContiguousRevision && !hasVerifiedCurrentOrderAdvance && secondaryPredecessorOperationId is null))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                committed = true;
                return HybridEdgeLocalCurrentPaymentJournalAppendResultV1.Conflict();
            }
            paymentClock.Mark("identity-and-fence");
            // A single receipt id ties together the status event, the journal row, the operational
            // identity row, the side-effect context and the returned result.
            var receiptId = CreateLocalCurrentReceiptId();
            // The pending status event is written in the same transaction and published only after
            // the commit, so no subscriber sees a receipt that could still roll back.
            var statusEvent = await LocalNodeDurableEventStore
                .AppendHybridEdgeCommandV2StatusAsync(
                    connection,
                    transaction,
                    receiptId,
                    request.BusinessId,
                    request.NodeId,
                    "pending",
                    nowText,
                    cancellationToken)
                .ConfigureAwait(false);
            paymentClock.Mark("status-event");
            // The fence's latest operation id, or null without a fence, is stored as the
            // predecessor. The insert returns the local sequence used by every later step.
            var localSequence = await InsertLocalCurrentPaymentJournalAsync(
                    connection,
                    transaction,
                    request,
                    binding,
                    sourceCommandBlob,
                    fence?.LatestOperationId,
                    receiptId,
                    nowText,
                    cancellationToken)
                .ConfigureAwait(false);
            paymentClock.Mark("journal-insert");
            // Payment commands may carry an envelope. The reversal and refund path refuses to
            // validate without one, so for those commands this branch always runs.
            if (operationalEnvelope is not null)
            {
                await HybridEdgeOperationalCommandIdentityMigrationV1.InsertAsync(
                        connection,
                        transaction,
                        operationalEnvelope,
                        HybridEdgeOperationalCommandIdentityMigrationV1.ComputeEnvelopeSha256(operationalEnvelope),
                        receiptId,
                        localSequence,
                        nowText,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            // Orders this command after the operation the fence last recorded. Without a fence, no
            // ordering dependency is written here.
            if (fence is not null)
            {
                await InsertDependencyAsync(
                        connection,
                        transaction,
                        request.OperationId,
                        fence.LatestOperationId,
                        nowText,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            // Only set when a gap was bridged by a secondary predecessor. The insert is skipped
            // when that dependency already exists.
            if (secondaryPredecessorOperationId is not null)
            {
                await InsertCausalDependencyIfMissingAsync(
                        connection,
                        transaction,
                        request.OperationId,
                        secondaryPredecessorOperationId,
                        nowText,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            paymentClock.Mark("identity-and-dependency");
            // Called even when fence is null, so the fence state read earlier, present or absent,
            // is what gets advanced to this operation's local sequence.
            await AdvanceLocalCurrentAggregateFenceAsync(
                    connection,
                    transaction,
                    request,
                    fence,
                    localSequence,
                    nowText,
                    cancellationToken)
                .ConfigureAwait(false);
            paymentClock.Mark("fence");
            // IsExactDuplicate is false because this path has just inserted a new row. The side
            // effect gets the same receipt id and sequence that were journaled.
            var sideEffectContext = new HybridEdgeLocalCurrentOrderWriteContextV1(
                request.BusinessId,
                request.NodeId,
                request.OrderStableSyncId,
                request.OperationId,
                request.CreatedAtUtc,
                request.ExpectedOrderRevision,
                receiptId,
                localSequence,
                IsExactDuplicate: false);
            // The caller's side effect runs on this connection and transaction, so its writes
            // commit or roll back together with the journal row.
            await request.TransactionalSideEffect
                .ApplyAsync(connection, transaction, sideEffectContext, cancellationToken)
                .ConfigureAwait(false);
            paymentClock.Mark("effects");
            // The realtime event carries the payload hash from the binding, not the
            // whole-operation hash.
            var domainEvent = await AppendLocalCurrentPaymentRealtimeEventAsync(
                    connection,
                    transaction,
                    request,
                    localSequence,
                    binding.CommandPayloadSha256,
                    cancellationToken)
                .ConfigureAwait(false);
            paymentClock.Mark("events");
            // Publishing and the lane wake follow the commit. If the commit throws, the catch
            // rolls back and no event is announced.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            paymentClock.Mark("commit");
            committed = true;
            PublishCommitted(statusEvent);
            PublishCommitted(domainEvent);
            _laneWake?.LocalCurrentPaymentCommitted();
            // A fresh insert reports the request's result hash, while an exact duplicate reports
            // the deterministic hash stored with the earlier row.
            return new HybridEdgeLocalCurrentPaymentJournalAppendResultV1(
                HybridEdgeLocalCurrentPaymentJournalAppendOutcomeV1.Inserted,
                receiptId,
                localSequence,
                request.ResultSha256);
        }
        catch
        {
            if (!committed)
            {
                // CancellationToken.None lets the rollback finish even when cancellation is what
                // caused the failure; the original exception is then rethrown.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }

            throw;
        }
        finally
        {
            // Runs for inserts, duplicates, conflicts and exceptions alike. The detailed
            // diagnostic write happens only when the start call returned a non-zero value.
            paymentClock.Report("payment", "local-current-payment", paymentTurn);
            if (paymentStarted != 0)
            {
                HybridEdgeReadDiagnostics.TryWrite(
                    () => paymentClock.Write("payment", "local-current-payment", paymentStarted));
            }
            CryptographicOperations.ZeroMemory(sourceCommandBlob);
        }
    }

    /// <summary>
    /// A missing local result is stored as an empty array, so the blob always has all three parts:
    /// payment JSON, result evidence and original revision.
    /// </summary>
    private static byte[] CreateStoredSourceCommandBlob(
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 request)
    {
        return HybridEdgeLocalCurrentPaymentJournalSourcePayloadV1.CreateStoredBlob(
            request.CanonicalPaymentJsonUtf8,
            request.CanonicalLocalResultJsonUtf8 ?? Array.Empty<byte>(),
            request.OriginalOrderRevision);
    }

    /// <summary>
    /// Checks scalar ranges first, then identity formats, hashes, the command type and the
    /// accepted-write binding. It returns the hash pair from the canonical operation check, which
    /// is the last step.
    /// </summary>
    private static LocalCurrentPaymentAppendBinding ValidateLocalCurrentPaymentAppendRequest(
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 request)
    {
        ArgumentNullException.ThrowIfNull(request.AcceptedWrite);
        ArgumentNullException.ThrowIfNull(request.TransactionalSideEffect);
        // long.MaxValue is refused because the accepted snapshot must sit at ExpectedOrderRevision
        // + 1, which would overflow. CreatedAtUtc must carry a zero offset and must not be
        // default.
        if (request.BusinessId <= 0
            || !(request.RoleVersion > 0)
            || request.ExpectedOrderRevision <= 0
            || request.ExpectedOrderRevision == long.MaxValue
            || request.CreatedAtUtc == default
            || request.CreatedAtUtc.Offset != TimeSpan.Zero
            || request.CanonicalPaymentJsonUtf8 is not { Length: > 0 }
            || request.CanonicalPaymentJsonUtf8.Length > MaximumCanonicalPaymentOperationBytes)
        {
            throw new ArgumentException(
                "The local-current payment journal request is invalid.",
                nameof(request));
        }

        ValidateBoundedIdentity(request.NodeId, 128, nameof(request));
        ValidateLocalCurrentDeviceId(request.DeviceId);
        ValidateCanonicalGuid(request.UserId, nameof(request));
        ValidateCanonicalGuid(request.OperationId, nameof(request));
        ValidateCanonicalGuid(request.OrderStableSyncId, nameof(request));
        ValidateLocalCurrentIdempotencyKey(request.IdempotencyKey);
        ValidateSha256(
            request.KernelCanonicalInputSha256,
            nameof(request.KernelCanonicalInputSha256));
        ValidateSha256(request.ResultSha256, nameof(request.ResultSha256));
        ValidateCanonicalLocalResult(request.CanonicalLocalResultJsonUtf8);
        if (request.CommandType is not (
            "payment.manual-created" or "payment.cash-created"
            or "payment.reversed" or "payment.refunded"))
        {
            throw new ArgumentException(
                "The local-current payment command type is invalid.",
                nameof(request));
        }

        ValidateAcceptedWriteBinding(request);
        // The original revision must lie strictly below the expected one, and it needs result
        // evidence. For example, expected 7 allows original revisions 1 to 6, and 7 or 0 throws.
        if (request.OriginalOrderRevision is { } originalRevision)
        {
            if (originalRevision <= 0
                || originalRevision >= request.ExpectedOrderRevision
                || request.CanonicalLocalResultJsonUtf8 is not { Length: > 0 })
            {
                throw new ArgumentException(
                    "The original payment revision is invalid.",
                    nameof(request));
            }
        }
        return ValidateCanonicalPaymentOperation(request);
    }

    /// <summary>
    /// A null value means no evidence and passes. Otherwise the value must be 1 to 16384 bytes,
    /// equal its own canonical form byte for byte, and parse as a JSON object at most 32 levels
    /// deep.
    /// </summary>
    private static void ValidateCanonicalLocalResult(byte[]? value)
    {
        if (value is null)
        {
            return;
        }
        byte[]? canonical = null;
        try
        {
            if (value.Length is 0 or > 16 * 1024)
            {
                throw new ArgumentException(
                    "The local-current result evidence is oversized.",
                    nameof(value));
            }
            // Setting an empty array before canonicalising means the finally block has a buffer to
            // clear, and it is not null, even if canonicalisation throws.
            canonical = Array.Empty<byte>();
            canonical = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(value);
            // FixedTimeEquals also returns false when the lengths differ, so any reformatting,
            // such as added whitespace or reordered keys, is refused.
            if (!CryptographicOperations.FixedTimeEquals(value, canonical))
            {
                throw new ArgumentException(
                    "The local-current result evidence is not canonical.",
                    nameof(value));
            }
            using var document = JsonDocument.Parse(
                value,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 32,
                });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException(
                    "The local-current result evidence must be an object.",
                    nameof(value));
            }
        }
        catch (JsonException exception)
        {
            // Parse failures are rethrown as ArgumentException, with the JsonException kept as the
            // inner exception.
            throw new ArgumentException(
                "The local-current result evidence is invalid.",
                nameof(value),
                exception);
        }
        finally
        {
            if (canonical is not null)
            {
                CryptographicOperations.ZeroMemory(canonical);
            }
        }
    }

    /// <summary>
    /// The write must target this business, node and order, start at the expected revision and
    /// produce the next one. For example, expected 7 needs PreviousRevision 7 and snapshot revision
    /// 8. Payment commands need exactly one payment ledger entry, and reversals and refunds use the
    /// refund check.
    /// </summary>
    private static void ValidateAcceptedWriteBinding(
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 request)
    {
        var write = request.AcceptedWrite;
        var expectedKey = new LocalCurrentOrderKey(
            request.BusinessId,
            request.NodeId,
            request.OrderStableSyncId);
        if (write.Key != expectedKey
            || write.PreviousRevision != request.ExpectedOrderRevision
            || write.Snapshot.OrderStableSyncId != request.OrderStableSyncId
            || write.Snapshot.Revision != request.ExpectedOrderRevision + 1
            || !FixedTimeSha256Equals(write.ResultSha256, request.ResultSha256)
            || (IsLocalCurrentReturn(request.CommandType)
                ? !IsAcceptedReversalWriteBound(request)
                : write.PaymentLedger.IsDefaultOrEmpty || write.PaymentLedger.Length != 1))
        {
            throw new ArgumentException(
                "The accepted local payment write is not journal-bound.",
                nameof(request));
        }
        if (IsLocalCurrentReturn(request.CommandType))
        {
            return;
        }
        // For a payment, both the ledger entry's payment stable id and its source operation id are
        // the command's operation id. The entry must also be Captured and come from a local
        // operation.
        var entry = write.PaymentLedger[0];
        if (!string.Equals(entry.PaymentStableSyncId, request.OperationId, StringComparison.Ordinal)
            || !string.Equals(entry.SourceOperationId, request.OperationId, StringComparison.Ordinal)
            || !string.Equals(entry.IdempotencyKey, request.IdempotencyKey, StringComparison.Ordinal)
            || !FixedTimeSha256Equals(entry.ResultSha256, request.ResultSha256)
            || !string.Equals(entry.SourceKind, "local-operation", StringComparison.Ordinal)
            || entry.Lifecycle != LocalCurrentOrderPaymentLifecycle.Captured)
        {
            throw new ArgumentException(
                "The accepted local payment ledger fact is not journal-bound.",
                nameof(request));
        }
    }

    private static bool IsAcceptedReversalWriteBound(
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 request)
    {
        // A reversal or refund must add no payment entries and exactly one refund entry. That
        // entry has one allocation, which points back at the original payment and covers the full
        // refund amount. A refund must be Ordinary; a reversal must be Reversal.
        var entry = request.AcceptedWrite.RefundLedger.IsDefaultOrEmpty
            ? null
            : request.AcceptedWrite.RefundLedger[0];
        return request.AcceptedWrite.PaymentLedger.IsDefaultOrEmpty
            && request.AcceptedWrite.RefundLedger.Length == 1
            && entry is not null
            && string.Equals(
                entry.RefundStableSyncId,
                request.OperationId,
                StringComparison.Ordinal)
            && string.Equals(
                entry.SourceOperationId,
                request.OperationId,
                StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(entry.PaymentSourceOperationId)
            && string.Equals(entry.IdempotencyKey, request.IdempotencyKey, StringComparison.Ordinal)
            && FixedTimeSha256Equals(entry.ResultSha256, request.ResultSha256)
            && string.Equals(entry.SourceKind, "local-operation", StringComparison.Ordinal)
            && entry.RefundKind == (request.CommandType == "payment.refunded"
                ? LocalCurrentOrderRefundKind.Ordinary
                : LocalCurrentOrderRefundKind.Reversal)
            && entry.PaymentAllocations.IsDefaultOrEmpty is false
            && entry.PaymentAllocations.Length == 1
            && string.Equals(
                entry.PaymentAllocations[0].RefundStableSyncId,
                entry.RefundStableSyncId,
                StringComparison.Ordinal)
            && string.Equals(
                entry.PaymentAllocations[0].PaymentStableSyncId,
                entry.PaymentSourceOperationId,
                StringComparison.Ordinal)
            && entry.PaymentAllocations[0].AllocatedAmount == entry.Amount;
    }

    /// <summary>
    /// An envelope is optional here. When one is present, its operation id, idempotency key and
    /// each actor field must equal the request's, and it is returned so the append can record its
    /// identity.
    /// </summary>
    private static HybridEdgeOperationalCommandEnvelope? ValidateOperationalEnvelopeBinding(
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 request)
    {
        var envelope = request.OperationalEnvelope;
        if (envelope is null)
        {
            return null;
        }
        if (!string.Equals(envelope.OperationId, request.OperationId, StringComparison.Ordinal)
            || !string.Equals(
                envelope.IdempotencyKey,
                request.IdempotencyKey,
                StringComparison.Ordinal)
            || envelope.Actor.BusinessId != request.BusinessId
            || !string.Equals(envelope.Actor.NodeId, request.NodeId, StringComparison.Ordinal)
            || !string.Equals(envelope.Actor.DeviceId, request.DeviceId, StringComparison.Ordinal)
            || !string.Equals(envelope.Actor.UserId, request.UserId, StringComparison.Ordinal)
            || envelope.Actor.RoleVersion != request.RoleVersion)
        {
            throw new ArgumentException(
                "The local-current payment operational envelope is not journal-bound.",
                nameof(request));
        }
        return envelope;
    }

    /// <summary>Returns both the whole operation hash and the payload hash.</summary>
    private static LocalCurrentPaymentAppendBinding ValidateCanonicalPaymentOperation(
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 request)
    {
        // Reversals and refunds are checked against their operational envelope rather than by
        // reading the JSON fields one by one.
        if (IsLocalCurrentReturn(request.CommandType))
        {
            return ValidateCanonicalReversalOperation(request);
        }

        // The request JSON must already be canonical and have exactly the expected root
        // properties. branchId must be present and null. baseVersion is the expected revision as
        // an invariant decimal string, for example "7", while payload.expectedOrderVersion is the
        // number 7.
        byte[] canonical = [];
        byte[] payload = [];
        try
        {
            canonical = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(
                request.CanonicalPaymentJsonUtf8);
            if (!CryptographicOperations.FixedTimeEquals(
                    canonical,
                    request.CanonicalPaymentJsonUtf8))
            {
                throw InvalidLocalCurrentPaymentOperation();
            }
            using var document = JsonDocument.Parse(
                request.CanonicalPaymentJsonUtf8,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 32,
                });
            var root = document.RootElement;
            if (!HasExactProperties(root, LocalCurrentPaymentRootProperties)
                || !TryReadCanonicalGuid(root, "operationId", out var operationId)
                || !string.Equals(operationId, request.OperationId, StringComparison.Ordinal)
                || !root.TryGetProperty("branchId", out var branch)
                || branch.ValueKind != JsonValueKind.Null
                || !TryReadString(root, "entityType", out var entityType)
                || !string.Equals(entityType, "payment", StringComparison.Ordinal)
                || !TryReadCanonicalGuid(root, "entityId", out var entityId)
                || !string.Equals(entityId, request.OperationId, StringComparison.Ordinal)
                || !TryReadString(root, "operationType", out var operationType)
                || !string.Equals(operationType, request.CommandType, StringComparison.Ordinal)
                || !TryReadString(root, "baseVersion", out var baseVersionText)
                || !string.Equals(
                    baseVersionText,
                    request.ExpectedOrderRevision.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    StringComparison.Ordinal)
                || !TryReadString(root, "idempotencyKey", out var idempotencyKey)
                || !string.Equals(idempotencyKey, request.IdempotencyKey, StringComparison.Ordinal)
                || !root.TryGetProperty("schemaVersion", out var schema)
                || !schema.TryGetInt32(out var schemaVersion)
                || schemaVersion != 1
                || !TryReadStrictUtc(root, "createdAtUtc", out var createdAtUtc)
                || createdAtUtc != request.CreatedAtUtc
                || !root.TryGetProperty("payload", out var payloadElement)
                || payloadElement.ValueKind != JsonValueKind.Object
                || !TryReadCanonicalGuid(payloadElement, "orderSyncId", out var payloadOrderSyncId)
                || !string.Equals(payloadOrderSyncId, request.OrderStableSyncId, StringComparison.Ordinal)
                || !payloadElement.TryGetProperty("expectedOrderVersion", out var payloadVersion)
                || !payloadVersion.TryGetInt64(out var expectedVersion)
                || expectedVersion != request.ExpectedOrderRevision)
            {
                throw InvalidLocalCurrentPaymentOperation();
            }

            // Because the whole document was proved canonical, the payload's raw text is its
            // canonical byte form, so hashing it gives a stable payload hash.
            payload = Encoding.UTF8.GetBytes(payloadElement.GetRawText());
            return new LocalCurrentPaymentAppendBinding(
                ComputeSha256(request.CanonicalPaymentJsonUtf8),
                ComputeSha256(payload));
        }
        catch (JsonException exception)
        {
            throw new ArgumentException(
                "The local-current payment operation is invalid.",
                nameof(request),
                exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// JsonDocument keeps duplicate names, so a repeated name fails the Add. Unknown names fail
    /// Contains, and the final count catches missing names. For example, with expected {a, b}, the
    /// object {"a":1} ends with count 1 and fails.
    /// </summary>
    private static bool HasExactProperties(
        JsonElement value,
        IReadOnlySet<string> expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        var actual = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (!expected.Contains(property.Name) || !actual.Add(property.Name))
            {
                return false;
            }
        }
        return actual.Count == expected.Count;
    }

    /// <summary>
    /// Accepts only a non-empty GUID in the "D" form that prints back identically.
    /// Guid.ToString("D") emits lowercase, so an uppercase spelling of a valid GUID fails. The out
    /// value is set only on success.
    /// </summary>
    private static bool TryReadCanonicalGuid(
        JsonElement value,
        string propertyName,
        out string canonical)
    {
        canonical = null!;
        return value.TryGetProperty(propertyName, out var element)
            && element.ValueKind == JsonValueKind.String
            && element.GetString() is { } text
            && Guid.TryParseExact(text, "D", out var guid)
            && guid != Guid.Empty
            && string.Equals(guid.ToString("D"), text, StringComparison.Ordinal)
            && (canonical = text) is not null;
    }

    /// <summary>
    /// A missing, non-string, empty or whitespace-only property returns false, leaving the out
    /// value null.
    /// </summary>
    private static bool TryReadString(
        JsonElement value,
        string propertyName,
        out string text)
    {
        text = null!;
        return value.TryGetProperty(propertyName, out var element)
            && element.ValueKind == JsonValueKind.String
            && element.GetString() is { } parsed
            && !string.IsNullOrWhiteSpace(parsed)
            && (text = parsed) is not null;
    }

    /// <summary>
    /// The text must parse with the "O" pattern, have a zero offset, not be default, and match the
    /// journal's own timestamp format exactly. A second spelling of the same instant is refused.
    /// </summary>
    private static bool TryReadStrictUtc(
        JsonElement value,
        string propertyName,
        out DateTimeOffset timestamp)
    {
        timestamp = default;
        if (!TryReadString(value, propertyName, out var text)
            || !DateTimeOffset.TryParseExact(
                text,
                "O",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var parsed)
            || parsed == default
            || parsed.Offset != TimeSpan.Zero
            || !string.Equals(
                HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(parsed),
                text,
                StringComparison.Ordinal))
        {
            return false;
        }
        timestamp = parsed;
        return true;
    }

    /// <summary>
    /// A reversal or refund needs an envelope for an order aggregate with contract and payload
    /// schema version 1 and exactly one dependency. The request JSON must equal the envelope's
    /// canonical JSON byte for byte.
    /// </summary>
    private static LocalCurrentPaymentAppendBinding ValidateCanonicalReversalOperation(
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 request)
    {
        var envelope = request.OperationalEnvelope;
        if (envelope is null
            || envelope.CommandType != request.CommandType
            || envelope.CommandContractVersion != 1
            || envelope.PayloadSchemaVersion != 1
            || envelope.AggregateType != "order"
            || !string.Equals(envelope.AggregateId, request.OrderStableSyncId, StringComparison.Ordinal)
            || envelope.ExpectedAggregateVersion != request.ExpectedOrderRevision
            || envelope.CreatedAtUtc != request.CreatedAtUtc
            || envelope.Dependencies.Length != 1)
        {
            throw InvalidLocalCurrentPaymentOperation();
        }

        byte[] canonical = [];
        byte[] payload = [];
        try
        {
            canonical = envelope.GetCanonicalJsonUtf8();
            if (!CryptographicOperations.FixedTimeEquals(
                    canonical,
                    request.CanonicalPaymentJsonUtf8))
            {
                throw InvalidLocalCurrentPaymentOperation();
            }
            // The payload hash comes from serialising the envelope payload and then canonicalising
            // it, so property order in the serialiser does not affect the hash.
            payload = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(
                JsonSerializer.SerializeToUtf8Bytes(envelope.Payload));
            return new LocalCurrentPaymentAppendBinding(
                ComputeSha256(request.CanonicalPaymentJsonUtf8),
                ComputeSha256(payload));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    private static bool IsLocalCurrentReturn(string commandType)
    {
        return commandType is "payment.reversed" or "payment.refunded";
    }

    /// <summary>
    /// Field mismatches throw InvalidDataException, which the JsonException handler does not catch.
    /// Callers therefore see two exception types, depending on whether the JSON failed to parse or
    /// failed to match the request.
    /// </summary>
    private static System.IO.InvalidDataException InvalidLocalCurrentPaymentOperation()
    {
        return new System.IO.InvalidDataException(
            "The local-current payment operation is invalid.");
    }

    /// <summary>
    /// Applies the same rule as TryReadCanonicalGuid: lowercase "D" form and not the empty GUID. It
    /// throws instead of returning false.
    /// </summary>
    private static void ValidateCanonicalGuid(string value, string parameterName)
    {
        if (!Guid.TryParseExact(value, "D", out var guid)
            || guid == Guid.Empty
            || !string.Equals(guid.ToString("D"), value, StringComparison.Ordinal))
        {
            throw new ArgumentException("A canonical UUID is required.", parameterName);
        }
    }

    /// <summary>
    /// Allows 1 to 128 ASCII letters, digits and the characters - _ . ~. A null value fails the
    /// length pattern and throws.
    /// </summary>
    private static void ValidateLocalCurrentDeviceId(string value)
    {
        if (value is { Length: > 0 and <= 128 }
            && value.All(static character => char.IsAsciiLetterOrDigit(character)
                || character is '-' or '_' or '.' or '~'))
        {
            return;
        }
        throw new ArgumentException("The local-current device identity is invalid.", nameof(value));
    }

    /// <summary>
    /// Allows 1 to 128 characters that start with an ASCII letter or digit. For example, "abc:1"
    /// passes and "-abc" throws.
    /// </summary>
    private static void ValidateLocalCurrentIdempotencyKey(string value)
    {
        if (value is { Length: > 0 and <= 128 }
            && char.IsAsciiLetterOrDigit(value[0])
            && value.All(static character => char.IsAsciiLetterOrDigit(character)
                || character is '.' or '_' or ':' or '~' or '-'))
        {
            return;
        }
        throw new ArgumentException(
            "A canonical local-current idempotency key is required.",
            nameof(value));
    }

    /// <summary>
    /// Reads the journal status of one order command by its receipt id, whichever source wrote
    /// it. Returns null when no order row carries that receipt or the row has no result hash yet.
    /// </summary>
    public async Task<HybridEdgeLocalCurrentPaymentJournalStatusV1?> ReadStatusAsync(
        string receiptId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(receiptId);
        // No transaction is opened: the single SELECT reads its own consistent view.
        await using SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        // LIMIT 2 is enough to tell a unique receipt from an ambiguous one without reading further
        // rows.
        command.CommandText =
            """
            SELECT receipt_id,
                   operation_id,
                   idempotency_key,
                   local_sequence,
                   transport_state,
                   updated_at_utc,
                   deterministic_result_hash,
                   command_type,
                   aggregate_id
            FROM hybrid_edge_command_v2_journal
            WHERE receipt_id = $receiptId
              AND aggregate_type = 'order'
            LIMIT 2;
            """;
        AddParameter(command, "$receiptId", receiptId);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // Column 6 is deterministic_result_hash, and it is checked before any other column is
        // read. A row without it yet gives null, just as no row does.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false) || reader.IsDBNull(6))
        {
            return null;
        }

        var status = new HybridEdgeLocalCurrentPaymentJournalStatusV1(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetInt64(3),
            reader.GetString(4),
            reader.GetString(5),
            reader.GetString(6),
            reader.GetString(7),
            reader.GetString(8));
        // A receipt id names one row; a second match means the journal cannot answer exactly.
        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException("The Hybrid Edge V2 journal receipt is ambiguous.");
        }

        return status;
    }

    /// <summary>
    /// True while any local-current payment row still has cloud work ahead of it: waiting,
    /// claimed by a dispatcher or sent without a verified answer. A journal without the
    /// source-aware columns has no local-current rows.
    /// </summary>
    public async Task<bool> HasPendingAsync(CancellationToken cancellationToken = default)
    {
        // The schema check and the existence query run inside one deferred read transaction, so
        // both see the same snapshot of the database.
        await using SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: true);
        try
        {
            if (!await HasLocalCurrentSourceSchemaAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false))
            {
                return false;
            }

            await using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                SELECT EXISTS (
                    SELECT 1
                    FROM hybrid_edge_command_v2_journal
                    WHERE source_kind = $sourceKind
                      AND transport_state IN ('pending', 'dispatching', 'ack_uncertain'));
                """;
            AddParameter(command, "$sourceKind", "local-current");
            // EXISTS yields 0 or 1, and only 1 means pending work remains.
            return Convert.ToInt64(
                    await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                    System.Globalization.CultureInfo.InvariantCulture) == 1L;
        }
        finally
        {
            // The read changes nothing; rolling back only ends the snapshot.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }
}

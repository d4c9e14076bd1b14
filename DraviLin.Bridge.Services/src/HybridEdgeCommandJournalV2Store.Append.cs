/*
 * Appends one typed offline command to the SQLite command journal, or resolves it as a replay or a
 * conflict, inside a single foreground writer turn and an immediate transaction. It validates the
 * request and holds a runtime-policy admission lease, then canonicalizes and hashes the command
 * and envelope and looks up prior rows by operation id and idempotency key. It binds lease and
 * kernel evidence, checks the branch-authority fence and computes a fingerprint. A new command
 * must then pass one of several aggregate-fence admission paths before the journal, identity,
 * envelope, permission, branch-fence, pin, fence and causal-dependency rows, the side effect and
 * the events are written. Events are published only after commit, and a finally block reports
 * phase timings and zeroes every plaintext and protected buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store : IHybridEdgeCommandDispatchStoreV2
    , IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// The outcome depends on the path taken. A fresh insert returns Inserted with the receipt id,
    /// the local sequence and the kernel evidence's deterministic result hash. An envelope replay
    /// or an existing binding returns the result of its resolver, and a mismatch returns
    /// Conflict(). Invalid or inadmissible input throws, and any exception inside the transaction
    /// rolls it back before it is rethrown.
    /// </summary>
    private async Task<HybridEdgeCommandJournalV2AppendResult> AppendOnceAsync(
        HybridEdgeCommandJournalV2AppendRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The value from Start gates the diagnostics write in the finally block, which runs only
        // when it is nonzero.
        long journalStarted = HybridEdgeReadDiagnostics.Start();
        HybridEdgePhaseClock journalClock = new HybridEdgePhaseClock();
        // Captured from the writer turn so the finally block can report timings against it. It
        // stays null if the method fails before the writer queue grants a turn.
        LocalNodeSqliteWriterTurn journalTurn = null;

        // Each mark records the time for a named phase. The report in the finally block reads them
        // back: policy, writer-queue, connection, writer-lock, evidence, authority-and-fences, and
        // so on.
        void MarkPhase(string phase) => journalClock.Mark(phase);

        ValidateRequest(request);
        // A request that carries no kernel evidence can continue only with this evaluator type.
        // Any other evaluator rejects it before a lease or any database work is taken.
        if (request.KernelEvidence is null && _kernelEvidenceEvaluator is not HybridEdgePosCommandKernelEvidenceEvaluatorV2)
        {
            throw new InvalidOperationException("Current-state admission requires the local transactional evaluator.");
        }

        // The admission check compares references, not values. The descriptor returned for the
        // command must be the very instance the command carries.
        if (!ReferenceEquals(_newIntakeAdmission.Require(request.Command), request.Command.Descriptor))
        {
            throw new InvalidDataException("The Hybrid Edge V2 admission result does not match the typed command.");
        }

        // The lease is acquired before the writer queue and disposed only when the method returns.
        // It therefore covers the whole transaction, including the retry and replay paths.
        await using HybridEdgeCommandJournalV2RuntimePolicyAdmissionLease runtimePolicyAdmission =
            await _runtimePolicyAdmission.AcquireAsync(request, cancellationToken).ConfigureAwait(false);

        // Proof.IsAdmitted is used twice below. A new command (no stored rows) that is not
        // admitted throws. An existing command that is not admitted continues, but its
        // transactional side effect is dropped.
        ValidateRuntimePolicyAdmissionProof(runtimePolicyAdmission.Proof, request);
        MarkPhase("policy");

        // These buffers are created before the try block, and the finally block zeroes them once
        // the try has been entered.
        byte[] canonicalCommand = request.Command.GetCanonicalJsonUtf8();
        byte[] canonicalPayload = request.Command.GetCanonicalPayloadJsonUtf8();
        byte[] canonicalOperationalEnvelope = request.OperationalEnvelope.GetCanonicalJsonUtf8();
        // The envelope hash is computed once and reused for the identity-migration match, the
        // compact resolution, the identity insert and the envelope insert.
        string operationalEnvelopeSha256 = ComputeSha256(canonicalOperationalEnvelope);
        // These stay null until the protection step, so the finally block zeroes them only when
        // that step was reached.
        byte[] protectedCommand = null;
        byte[] protectedOperationalEnvelope = null;
        try
        {
            string commandSha256 = ComputeSha256(canonicalCommand);
            string commandPayloadSha256 = ComputeSha256(canonicalPayload);

            // The foreground writer turn serializes writers through the database's queue. It is
            // disposed at the end of this block, after the connection and transaction declared
            // inside it.
            using (LocalNodeSqliteWriterTurn writerTurn = await _database.WriterQueue
                .AcquireForegroundAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                journalTurn = writerTurn;
                MarkPhase("writer-queue");

                await using SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
                MarkPhase("connection");

                // With deferred set to false, Microsoft.Data.Sqlite issues BEGIN IMMEDIATE. The
                // write lock is taken here rather than at the first write, which is why the next
                // phase is named writer-lock.
                await using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
                MarkPhase("writer-lock");
                try
                {
                    // These are the stored bindings matching the command's operation id and
                    // idempotency key. A count of 0 means a new command, and a count of 1 makes
                    // existing[0] the binding used by the retry checks below.
                    List<StoredBinding> existing = await ReadByIdentityAsync(
                        connection,
                        transaction,
                        request.Command.OperationId,
                        request.Command.IdempotencyKey,
                        cancellationToken).ConfigureAwait(false);

                    // The envelope replay is resolved first, and a non-null result is returned as
                    // is. On that path the transaction is not committed, and disposing an
                    // uncommitted SqliteTransaction rolls it back.
                    HybridEdgeCommandJournalV2AppendResult envelopeReplay = await TryResolveOperationalEnvelopeReplayAsync(
                        connection,
                        transaction,
                        existing,
                        request.OperationalEnvelope,
                        cancellationToken,
                        false).ConfigureAwait(false);
                    if (envelopeReplay is not null)
                    {
                        return envelopeReplay;
                    }

                    // A stored row that is not an exact retry of this command, judged against the
                    // command and payload hashes, is a conflict. The transaction is committed
                    // before returning.
                    if (!IsExactRetryCandidate(existing, request.Command, commandSha256, commandPayloadSha256))
                    {
                        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                        return Conflict();
                    }

                    // A single stored binding must also carry the same lease binding as the
                    // request, or the retry is a conflict.
                    if (existing.Count == 1 && !StoredLeaseBindingMatchesRequest(existing[0], request))
                    {
                        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                        return Conflict();
                    }

                    // For a retry, the stored operational identity row must match this envelope
                    // and its hash.
                    if (existing.Count == 1
                        && !await HybridEdgeOperationalCommandIdentityMigrationV1.MatchesAsync(
                            connection,
                            transaction,
                            request.OperationalEnvelope,
                            operationalEnvelopeSha256,
                            cancellationToken).ConfigureAwait(false))
                    {
                        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                        return Conflict();
                    }

                    // Only new commands need current policy admission here. A non-admitted retry
                    // of a stored command continues and reaches ResolveExistingAsync without a
                    // side effect.
                    if (existing.Count == 0 && !runtimePolicyAdmission.Proof.IsAdmitted)
                    {
                        throw new InvalidOperationException("The current runtime policy does not admit this exact offline command type.");
                    }

                    // The pre-binding command is kept so that the reference check after binding
                    // can tell whether binding substituted a different command instance.
                    HybridEdgeTypedPosCommandV2 preflightCommand = request.Command;
                    // Binding receives the stored binding (or null for a new command) and the
                    // admission flag. It returns a request that may carry a different Command
                    // instance.
                    request = await BindVerifiedLeaseAndKernelEvidenceAsync(
                        connection,
                        transaction,
                        request,
                        existing.Count == 0 ? null : existing[0],
                        runtimePolicyAdmission.Proof.IsAdmitted,
                        cancellationToken).ConfigureAwait(false);

                    // When binding replaced the command, only a new command whose type
                    // HybridEdgeCurrentCommandEvaluation supports is accepted. The old canonical
                    // bytes are zeroed before being replaced, and the finally block then zeroes
                    // the new buffers.
                    if (!ReferenceEquals(preflightCommand, request.Command))
                    {
                        if (existing.Count != 0 || !HybridEdgeCurrentCommandEvaluation.Supports(request.Command.CommandType))
                        {
                            throw new InvalidDataException("Only new current-state admission may bind a command.");
                        }

                        CryptographicOperations.ZeroMemory(canonicalCommand);
                        CryptographicOperations.ZeroMemory(canonicalPayload);
                        canonicalCommand = request.Command.GetCanonicalJsonUtf8();
                        canonicalPayload = request.Command.GetCanonicalPayloadJsonUtf8();
                        commandSha256 = ComputeSha256(canonicalCommand);
                        commandPayloadSha256 = ComputeSha256(canonicalPayload);
                    }

                    MarkPhase("evidence");

                    // The branch-authority store is optional on this instance. Without it the
                    // append throws inside the transaction, and the catch rolls back.
                    if (_branchAuthorityStore is null)
                    {
                        throw new InvalidOperationException("The branch-authority command fence is unavailable.");
                    }

                    // The current writer fence is looked up for the command's business, its branch
                    // and the lease's cloud bridge device. Its epoch and digest go into the
                    // fingerprint and into the stored branch-fence row.
                    HybridEdgeBranchAuthorityCommandFence branchFence = await _branchAuthorityStore.RequireCurrentBridgeWriterFenceAsync(
                        connection,
                        transaction,
                        request.Command.BusinessId,
                        request.Command.BranchId,
                        request.OfflineLeaseBinding.CloudBridgeDeviceId,
                        cancellationToken).ConfigureAwait(false);

                    // The lease's parent branch authority must be acceptable against the current
                    // fence for the same business, branch and device. Otherwise the transaction is
                    // rolled back and Conflict is returned.
                    if (!IsAcceptableLeaseParent(
                        request.OfflineLeaseBinding.ParentBranchAuthority,
                        branchFence,
                        request.Command.BusinessId,
                        request.Command.BranchId,
                        request.OfflineLeaseBinding.CloudBridgeDeviceId))
                    {
                        await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                        return Conflict();
                    }

                    // This epoch-and-digest pair is the branch binding. It is used in the envelope
                    // authority check, the fingerprint, and both existing-row resolvers.
                    HybridEdgeCommandBranchAuthorityBindingV1 branchBinding = new HybridEdgeCommandBranchAuthorityBindingV1(
                        branchFence.AuthorityEpoch,
                        branchFence.AuthorityDigestSha256);

                    // The envelope's authority must match the current branch authority or be
                    // accepted as compatible with it.
                    if (!HybridEdgePairedLocalOperationalAuthorityCompatibilityV1.MatchesCurrentBranchAuthorityOrCompatibility(
                        request.OperationalEnvelope.Authority,
                        branchBinding))
                    {
                        await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                        return Conflict();
                    }

                    // A retry must also reproduce the stored operational dependencies: the payment
                    // baseline and the signed-order refund dependencies.
                    if (existing.Count == 1
                        && !await MatchesStoredOperationalDependenciesAsync(
                            connection,
                            transaction,
                            request.Command,
                            request.OperationalEnvelope,
                            request.VerifiedPaymentBaselineDependency,
                            request.VerifiedSignedOrderRefundDependencies,
                            existing[0],
                            cancellationToken).ConfigureAwait(false))
                    {
                        await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                        return Conflict();
                    }

                    if (!runtimePolicyAdmission.Proof.IsAdmitted)
                    {
                        request = request with { TransactionalSideEffect = null };
                    }

                    // The fingerprint is built from the bound command, its kernel evidence, the
                    // payload hash, the lease binding and the branch binding. It is what
                    // ResolveExistingAsync and ResolveCompactExisting compare against.
                    string requestFingerprint = HybridEdgeCommandJournalV2Fingerprint.Compute(
                        request.Command,
                        request.RequireKernelEvidence(),
                        commandPayloadSha256,
                        request.OfflineLeaseBinding,
                        branchBinding);

                    // Stored commands leave here. Everything after this block runs only for a
                    // command with no full stored binding.
                    if (existing.Count != 0)
                    {
                        return await ResolveExistingAsync(
                            connection,
                            transaction,
                            existing,
                            request,
                            requestFingerprint,
                            branchBinding,
                            cancellationToken).ConfigureAwait(false);
                    }

                    // Compact bindings are a second lookup by the same identity. If any exist, the
                    // transaction is committed and the result is decided from them using every
                    // hash computed above.
                    List<CompactBinding> compactExisting = await ReadCompactByIdentityAsync(
                        connection,
                        transaction,
                        request.Command.OperationId,
                        request.Command.IdempotencyKey,
                        cancellationToken).ConfigureAwait(false);
                    if (compactExisting.Count != 0)
                    {
                        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                        return ResolveCompactExisting(
                            compactExisting,
                            request,
                            requestFingerprint,
                            commandSha256,
                            commandPayloadSha256,
                            operationalEnvelopeSha256,
                            branchBinding);
                    }

                    foreach (HybridEdgeCommandDispatchBundlePinV2 pin in request.Command.BundlePins)
                    {
                        if (!IsProtectedCashFencePin(request.Command, pin))
                        {
                            await EnsureVerifiedGenerationAsync(connection, transaction, pin, cancellationToken).ConfigureAwait(false);
                        }
                    }

                    // A missing fence while journal rows already exist for the aggregate is
                    // treated as corrupt state and throws. A missing fence with no rows means the
                    // aggregate's first command.
                    AggregateFence fence = await ReadAggregateFenceAsync(connection, transaction, request.Command, cancellationToken).ConfigureAwait(false);
                    long aggregateJournalCount = await ReadAggregateJournalCountAsync(connection, transaction, request.Command, cancellationToken).ConfigureAwait(false);
                    if (fence is null && aggregateJournalCount != 0)
                    {
                        throw new InvalidDataException("The Hybrid Edge V2 aggregate fence is unavailable.");
                    }

                    // A null fence counts as contiguous. Otherwise the expected version must
                    // continue the fence's latest expected version.
                    bool hasContiguousFence = fence is null
                        || HasContiguousAggregateVersion(fence.LatestExpectedAggregateVersion, request.Command.ExpectedAggregateVersion.Value);

                    // Each continuation check below runs only when every earlier one was false,
                    // because && short-circuits. If hasContiguousFence is true, none of the three
                    // async checks touches the database.
                    bool hasReceiptContinuation = !hasContiguousFence
                        && await HasVerifiedReceiptContinuationAsync(connection, transaction, request.Command, request.KernelEvidence, fence, cancellationToken).ConfigureAwait(false);

                    bool hasUnchangedAckContinuation = !hasContiguousFence
                        && !hasReceiptContinuation
                        && await HasVerifiedUnchangedAckContinuationAsync(connection, transaction, request.Command, fence, cancellationToken).ConfigureAwait(false);

                    bool hasCurrentLocalOrderFence = !hasContiguousFence
                        && !hasReceiptContinuation
                        && !hasUnchangedAckContinuation
                        && await HasVerifiedLocalCurrentOrderFenceAdvanceAsync(connection, transaction, request.Command, fence, cancellationToken).ConfigureAwait(false);

                    // After a local order fence advance is admitted, the fence is read again so
                    // that the dependency and fence update below use the row as it now stands.
                    if (hasCurrentLocalOrderFence)
                    {
                        fence = await ReadAggregateFenceAsync(connection, transaction, request.Command, cancellationToken).ConfigureAwait(false);
                    }

                    // Besides the four checks above, an inventory.stock-mutation on an
                    // inventory-item aggregate is admitted when the fence exists and the expected
                    // version leaves a strict gap after the fence's latest version.
                    bool hasCurrentAggregateFence = hasContiguousFence
                        || hasReceiptContinuation
                        || hasUnchangedAckContinuation
                        || hasCurrentLocalOrderFence
                        || (request.Command.CommandType == "inventory.stock-mutation"
                            && request.Command.AggregateType == "inventory-item"
                            && fence is not null
                            && request.Command.ExpectedAggregateVersion is long stockExpectedVersion
                            && HasStrictAggregateVersionGap(fence.LatestExpectedAggregateVersion, stockExpectedVersion));

                    // A cash movement or close on a cash-shift aggregate is admitted under the
                    // same strict-gap rule, but only when no current-fence path already applied.
                    bool cashMovementCurrentStateAdvance = !hasCurrentAggregateFence
                        && IsCashMovementOrCloseFenceAdvance(request.Command)
                        && request.Command.AggregateType == "cash-shift"
                        && fence is not null
                        && request.Command.ExpectedAggregateVersion is long cashExpectedVersion
                        && HasStrictAggregateVersionGap(fence.LatestExpectedAggregateVersion, cashExpectedVersion);

                    // Purchase-order create recovery and revision advance are tried only without a
                    // current fence. The revision check is skipped once create recovery has
                    // succeeded.
                    bool purchaseOrderCreateRecovery = !hasCurrentAggregateFence
                        && await HasVerifiedPurchaseOrderCreateRecoveryAsync(connection, transaction, request.Command, fence, cancellationToken);

                    bool purchaseOrderRevisionAdvance = !hasCurrentAggregateFence
                        && !purchaseOrderCreateRecovery
                        && await HasVerifiedPurchaseOrderRevisionAdvanceAsync(connection, transaction, request.Command, fence, cancellationToken);

                    // The baseline rebases form their own chain in the order payment, delivery,
                    // kitchen, canonical POS order, customer. Each later one runs only if all
                    // earlier ones failed. The purchase-order and cash flags do not gate this
                    // chain.
                    bool paymentBaselineFenceRebase = !hasCurrentAggregateFence
                        && await HasVerifiedPaymentBaselineFenceRebaseAsync(
                            connection,
                            transaction,
                            request.Command,
                            request.OperationalEnvelope,
                            fence,
                            request.VerifiedPaymentBaselineDependency,
                            cancellationToken).ConfigureAwait(false);

                    bool deliveryCanonicalBaselineFenceRebase = !hasCurrentAggregateFence
                        && !paymentBaselineFenceRebase
                        && await HasVerifiedDeliveryCanonicalBaselineFenceRebaseAsync(
                            connection,
                            transaction,
                            request.Command,
                            request.RequireKernelEvidence(),
                            fence,
                            request.VerifiedDeliveryCanonicalBaseline,
                            cancellationToken).ConfigureAwait(false);

                    bool kitchenCanonicalBaselineFenceRebase = !hasCurrentAggregateFence
                        && !paymentBaselineFenceRebase
                        && !deliveryCanonicalBaselineFenceRebase
                        && await HasVerifiedKitchenCanonicalBaselineFenceRebaseAsync(
                            connection,
                            transaction,
                            request.Command,
                            request.RequireKernelEvidence(),
                            fence,
                            request.VerifiedKitchenCanonicalBaseline,
                            cancellationToken).ConfigureAwait(false);

                    bool canonicalPosOrderFenceRebase = !hasCurrentAggregateFence
                        && !paymentBaselineFenceRebase
                        && !deliveryCanonicalBaselineFenceRebase
                        && !kitchenCanonicalBaselineFenceRebase
                        && await HasVerifiedCanonicalPosOrderFenceRebaseAsync(
                            connection,
                            transaction,
                            request.Command,
                            request.RequireKernelEvidence(),
                            fence,
                            request.VerifiedCanonicalPosOrderBaseline,
                            cancellationToken).ConfigureAwait(false);

                    bool customerCanonicalBaselineFenceRebase = !hasCurrentAggregateFence
                        && !paymentBaselineFenceRebase
                        && !deliveryCanonicalBaselineFenceRebase
                        && !kitchenCanonicalBaselineFenceRebase
                        && !canonicalPosOrderFenceRebase
                        && await HasVerifiedCustomerCanonicalBaselineFenceRebaseAsync(
                            connection,
                            transaction,
                            request.Command,
                            request.RequireKernelEvidence(),
                            fence,
                            request.VerifiedCustomerCanonicalBaseline,
                            cancellationToken).ConfigureAwait(false);

                    RejectedCanonicalPosOrderFenceRecovery rejectedCanonicalPosOrderFenceRecovery = null;
                    if (!hasCurrentAggregateFence
                        && !paymentBaselineFenceRebase
                        && !deliveryCanonicalBaselineFenceRebase
                        && !kitchenCanonicalBaselineFenceRebase
                        && !canonicalPosOrderFenceRebase
                        && !customerCanonicalBaselineFenceRebase)
                    {
                        rejectedCanonicalPosOrderFenceRecovery = await TryResolveVerifiedRejectedCanonicalPosOrderFenceRecoveryAsync(
                            connection,
                            transaction,
                            request.Command,
                            request.RequireKernelEvidence(),
                            fence,
                            request.VerifiedCanonicalPosOrderBaseline,
                            cancellationToken).ConfigureAwait(false);
                    }

                    // Secondary aggregate recovery is the next fallback after rejected-order
                    // recovery, under the same conditions.
                    bool shouldTrySecondaryAggregateFenceRecovery = !hasCurrentAggregateFence
                        && !paymentBaselineFenceRebase
                        && !deliveryCanonicalBaselineFenceRebase
                        && !kitchenCanonicalBaselineFenceRebase
                        && !canonicalPosOrderFenceRebase
                        && !customerCanonicalBaselineFenceRebase
                        && rejectedCanonicalPosOrderFenceRecovery is null;

                    VerifiedSecondaryAggregateFenceRecovery secondaryAggregateFenceRecovery = shouldTrySecondaryAggregateFenceRecovery
                        ? await TryResolveVerifiedSecondaryAggregateFenceRecoveryAsync(connection, transaction, request.Command, fence, cancellationToken).ConfigureAwait(false)
                        : null;

                    // Table-state resolution runs only when secondary recovery found nothing. It
                    // can return a non-null gap that is not admitted; that gap is logged below but
                    // does not admit the command.
                    TableStateFenceGap tableStateFenceGap = shouldTrySecondaryAggregateFenceRecovery && secondaryAggregateFenceRecovery is null
                        ? await ResolveTableStateCurrentFenceAdvanceAsync(connection, transaction, request.Command, fence, cancellationToken).ConfigureAwait(false)
                        : null;
                    bool tableStateCurrentFenceAdvance = tableStateFenceGap?.IsAdmitted ?? false;

                    // If none of the twelve admission outcomes holds, the command is a conflict.
                    // The transaction is committed before returning.
                    if (!hasCurrentAggregateFence
                        && !paymentBaselineFenceRebase
                        && !deliveryCanonicalBaselineFenceRebase
                        && !kitchenCanonicalBaselineFenceRebase
                        && !canonicalPosOrderFenceRebase
                        && !customerCanonicalBaselineFenceRebase
                        && rejectedCanonicalPosOrderFenceRecovery is null
                        && secondaryAggregateFenceRecovery is null
                        && !purchaseOrderCreateRecovery
                        && !purchaseOrderRevisionAdvance
                        && !cashMovementCurrentStateAdvance
                        && !tableStateCurrentFenceAdvance)
                    {
                        // A computed but unadmitted table-state gap is logged for the command and
                        // fence before the conflict is returned.
                        if (tableStateFenceGap is not null)
                        {
                            LogTableStateFenceGap(request.Command, fence, tableStateFenceGap);
                        }

                        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                        return Conflict();
                    }

                    // The payment predecessor dependency is checked against the fence's latest
                    // operation id, or null when there is no fence, together with the verified
                    // payment baseline.
                    if (!await MatchesOperationalPaymentPredecessorDependencyAsync(
                        connection,
                        transaction,
                        request.Command,
                        request.OperationalEnvelope,
                        fence?.LatestOperationId,
                        request.VerifiedPaymentBaselineDependency,
                        cancellationToken).ConfigureAwait(false))
                    {
                        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                        return Conflict();
                    }

                    // The receipt id is the hecv2_ prefix followed by the factory value formatted
                    // with the N specifier.
                    string receiptId = $"hecv2_{_receiptIdFactory():N}";
                    MarkPhase("authority-and-fences");
                    // One timestamp is shared by every row and event written for this append.
                    string now = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(_timeProvider.GetUtcNow());

                    // A verified create recovery deletes the rejected create's fence. Setting
                    // fence to null sends the code below down the first-insert branch: no
                    // dependency on the old operation, and a fresh fence row.
                    if (purchaseOrderCreateRecovery && fence is not null)
                    {
                        await RemoveVerifiedRejectedCreateFenceAsync(connection, transaction, request.Command, fence, cancellationToken);
                        fence = null;
                    }

                    // A verified terminal rejection rewinds the stored fence to the effective
                    // predecessor. That predecessor then replaces fence, so the dependency and
                    // fence update point at it.
                    if (rejectedCanonicalPosOrderFenceRecovery is not null && fence is not null)
                    {
                        await RewindAggregateFenceAfterVerifiedTerminalRejectionAsync(
                            connection,
                            transaction,
                            request.Command,
                            fence,
                            rejectedCanonicalPosOrderFenceRecovery.EffectivePredecessor,
                            now,
                            cancellationToken).ConfigureAwait(false);
                        fence = rejectedCanonicalPosOrderFenceRecovery.EffectivePredecessor;
                    }

                    // Both payloads are protected with a context built from the request and the
                    // command hash. The protector's key id is stored with the journal row.
                    protectedCommand = _protector.Protect(canonicalCommand, CreateProtectionContext(request, commandSha256));
                    protectedOperationalEnvelope = _protector.Protect(canonicalOperationalEnvelope, CreateProtectionContext(request, commandSha256));
                    string protectedCommandSha256 = ComputeSha256(protectedCommand);

                    LocalNodeDurableEventWriteResult statusEvent = await LocalNodeDurableEventStore.AppendHybridEdgeCommandV2StatusAsync(
                        connection,
                        transaction,
                        receiptId,
                        request.Command.BusinessId,
                        request.Command.NodeId,
                        "pending",
                        now,
                        cancellationToken).ConfigureAwait(false);

                    // The journal insert returns the local sequence. That sequence keys the
                    // identity row, the fence, the causal dependencies, the side effect and the
                    // domain event below.
                    long localSequence = await InsertJournalAsync(
                        connection,
                        transaction,
                        request,
                        fence?.LatestOperationId,
                        receiptId,
                        requestFingerprint,
                        _protector.KeyId,
                        protectedCommandSha256,
                        protectedCommand,
                        commandSha256,
                        commandPayloadSha256,
                        now,
                        cancellationToken).ConfigureAwait(false);

                    await HybridEdgeOperationalCommandIdentityMigrationV1.InsertAsync(
                        connection,
                        transaction,
                        request.OperationalEnvelope,
                        operationalEnvelopeSha256,
                        receiptId,
                        localSequence,
                        now,
                        cancellationToken).ConfigureAwait(false);
                    await InsertProtectedOperationalEnvelopeAsync(
                        connection,
                        transaction,
                        request,
                        operationalEnvelopeSha256,
                        protectedOperationalEnvelope,
                        now,
                        cancellationToken).ConfigureAwait(false);
                    await HybridEdgeCommandJournalV2PermissionEvidenceMigration.InsertAsync(
                        connection,
                        transaction,
                        request.Command.OperationId,
                        request.OfflineLeaseBinding.RequiredUserPermissions,
                        request.OfflineLeaseBinding.RequiredUserPermissionsSha256,
                        now,
                        cancellationToken).ConfigureAwait(false);
                    await HybridEdgeCommandJournalV2BranchAuthorityFenceMigration.InsertAsync(
                        connection,
                        transaction,
                        request.Command.OperationId,
                        request.Command.BusinessId,
                        request.Command.BranchId,
                        request.OfflineLeaseBinding.CloudBridgeDeviceId,
                        branchFence,
                        now,
                        cancellationToken).ConfigureAwait(false);
                    // When the injector requests a throw at this point, the catch rolls back. None
                    // of the rows written so far persist.
                    _faultInjector?.ThrowIfRequested(HybridEdgeCommandJournalV2FaultPoint.AfterJournalInsert);
                    MarkPhase("journal-identity");

                    // Each pin is stored with its array index. Protected cash-fence pins and
                    // ordinary pins go to separate inserts.
                    for (int index = 0; index < request.Command.BundlePins.Length; index++)
                    {
                        HybridEdgeCommandDispatchBundlePinV2 pin = request.Command.BundlePins[index];
                        if (IsProtectedCashFencePin(request.Command, pin))
                        {
                            await InsertProtectedPinAsync(connection, transaction, request.Command.OperationId, index, pin, now, cancellationToken).ConfigureAwait(false);
                        }
                        else
                        {
                            await InsertPinAsync(connection, transaction, request.Command.OperationId, index, pin, now, cancellationToken).ConfigureAwait(false);
                        }

                        if (index == 0)
                        {
                            _faultInjector?.ThrowIfRequested(HybridEdgeCommandJournalV2FaultPoint.AfterFirstBundlePin);
                        }
                    }

                    _faultInjector?.ThrowIfRequested(HybridEdgeCommandJournalV2FaultPoint.AfterAllBundlePins);
                    MarkPhase("bundle-pins");

                    // With a fence, this command records a dependency on the fence's latest
                    // operation and advances that fence to its own sequence. Without one, a new
                    // fence row starts at this command's sequence.
                    if (fence is not null)
                    {
                        await InsertDependencyAsync(connection, transaction, request.Command.OperationId, fence.LatestOperationId, now, cancellationToken).ConfigureAwait(false);
                        _faultInjector?.ThrowIfRequested(HybridEdgeCommandJournalV2FaultPoint.AfterDependencyInsert);
                        await UpdateAggregateFenceAsync(connection, transaction, request.Command, localSequence, fence, now, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        await InsertAggregateFenceAsync(connection, transaction, request.Command, localSequence, now, cancellationToken).ConfigureAwait(false);
                    }

                    // An admitted table-state advance makes this command causally depend on each
                    // unsent local table change. Duplicates are skipped by the IfMissing insert.
                    if (tableStateCurrentFenceAdvance)
                    {
                        foreach (string dependencyOperationId in tableStateFenceGap.UnsentLocalTableChanges)
                        {
                            await InsertCausalDependencyIfMissingAsync(connection, transaction, request.Command.OperationId, dependencyOperationId, now, cancellationToken).ConfigureAwait(false);
                        }
                    }

                    // Customer-create and signed-order refund causal dependencies are written for
                    // every new command. The helpers receive the envelope and the verified refund
                    // dependencies to decide what applies.
                    await InsertCustomerCreateCausalDependencyAsync(
                        connection,
                        transaction,
                        request.Command,
                        request.OperationalEnvelope,
                        localSequence,
                        now,
                        cancellationToken).ConfigureAwait(false);
                    await InsertRefundCausalDependenciesAsync(
                        connection,
                        transaction,
                        request.Command,
                        request.OperationalEnvelope,
                        request.VerifiedSignedOrderRefundDependencies,
                        localSequence,
                        now,
                        cancellationToken).ConfigureAwait(false);
                    _faultInjector?.ThrowIfRequested(HybridEdgeCommandJournalV2FaultPoint.AfterFenceWrite);
                    MarkPhase("causal-dependencies");

                    await ApplyTransactionalSideEffectAsync(connection, transaction, request, receiptId, localSequence, false, cancellationToken).ConfigureAwait(false);
                    MarkPhase("local-effects");

                    // Secondary dependencies are written when secondary recovery was used, or when
                    // there is no fence yet but the expected version is positive. Otherwise they
                    // depend on stored secondary claims. Example: a null fence with expected
                    // version 3 makes this true without a query, while version 0 or null falls
                    // through to the claims lookup.
                    bool needsSecondaryDependencies = secondaryAggregateFenceRecovery is not null
                        || (fence is null && request.Command.ExpectedAggregateVersion is > 0L)
                        || await HasSecondaryAggregateClaimsAsync(connection, transaction, request.Command, cancellationToken).ConfigureAwait(false);
                    if (needsSecondaryDependencies)
                    {
                        await InsertVerifiedSecondaryAggregateCausalDependenciesAsync(
                            connection,
                            transaction,
                            request.Command,
                            localSequence,
                            secondaryAggregateFenceRecovery?.OperationId,
                            now,
                            cancellationToken).ConfigureAwait(false);
                    }

                    // The domain realtime event is appended in the transaction with the local
                    // sequence and payload hash, and it is published only after commit.
                    LocalNodeDurableEventWriteResult domainEvent = await AppendDomainRealtimeEventAsync(
                        connection,
                        transaction,
                        request.Command,
                        localSequence,
                        commandPayloadSha256,
                        cancellationToken).ConfigureAwait(false);
                    _faultInjector?.ThrowIfRequested(HybridEdgeCommandJournalV2FaultPoint.AfterTransactionalSideEffect);
                    _faultInjector?.ThrowIfRequested(HybridEdgeCommandJournalV2FaultPoint.BeforeCommit);
                    MarkPhase("dependencies-and-event");

                    // Commit happens before any publish or lane wake, so subscribers hear only
                    // about rows that are durable.
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    MarkPhase("commit");

                    PublishCommitted(statusEvent);
                    PublishCommitted(domainEvent);
                    // The lane wake is optional and is signalled only after a successful commit.
                    _laneWake?.SignedCommandCommitted();

                    return new HybridEdgeCommandJournalV2AppendResult(
                        HybridEdgeCommandJournalV2AppendOutcome.Inserted,
                        receiptId,
                        localSequence,
                        request.RequireKernelEvidence().DeterministicResultHash);
                }
                catch
                {
                    // Rollback uses CancellationToken.None so a cancelled caller token cannot stop
                    // the rollback. The original exception is then rethrown. Returns inside the
                    // try never reach this catch.
                    await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                    throw;
                }
            }
        }
        finally
        {
            // Timings are reported on every exit after the try was entered, including exceptions.
            // The command type is taken from the possibly rebound request.
            journalClock.Report("command", request.Command.CommandType, journalTurn);
            if (journalStarted != 0L)
            {
                HybridEdgeReadDiagnostics.TryWrite(() => journalClock.Write(request.Command.CommandType, journalStarted));
            }

            CryptographicOperations.ZeroMemory(canonicalCommand);
            CryptographicOperations.ZeroMemory(canonicalPayload);
            CryptographicOperations.ZeroMemory(canonicalOperationalEnvelope);
            // The protected buffers exist only if the append reached the protection step, so each
            // is zeroed only when it was set.
            if (protectedCommand is not null)
            {
                CryptographicOperations.ZeroMemory(protectedCommand);
            }

            if (protectedOperationalEnvelope is not null)
            {
                CryptographicOperations.ZeroMemory(protectedOperationalEnvelope);
            }
        }
    }
}

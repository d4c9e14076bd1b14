/*
 * Runs one local payment command and maps every exit to a HybridEdgeLocalPaymentOutcomeKind. First
 * come an enable check, draft parsing, a committed-replay lookup and a policy-refresh check. After
 * these, refunds and closeout collections go to their own handlers. Captures read the order,
 * policy and cash drawer state, prepare the payment and start the kernel runtime. They then settle
 * by result evidence: a no-mutation reply, a host closure run alongside the runtime, or a guarded
 * store commit followed by receipt, collection and receipt-chain bookkeeping. A cash-moving
 * capture holds the payment guard until finally releases it.
 */
using DraviLin.Shared.Transport;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeLocalCurrentPaymentHostServiceV1
{
    /// <summary>
    /// Each exit builds its reply through one of two Result forms. Failures pass the original
    /// request back. Successes pass a completion document and an amount. The optional arguments act
    /// only on particular branches. protectedLease is read only for its A020 drawer receipt digest
    /// flag on the refund path. The two policy-refresh flags go to IsDonorPolicyRefreshAllowed.
    /// verifyAssignedCourier reaches only the closeout collection handler.
    /// </summary>
    public async Task<HybridEdgeLocalCurrentPaymentHostResult> ExecuteAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        CancellationToken cancellationToken,
        LocalNodeDeviceLeaseValidationResult? protectedLease = null,
        bool askPolicyRefreshOnTypeCopyRefusal = false,
        Func<CancellationToken, Task<bool>>? verifyAssignedCourier = null,
        bool askPolicyRefreshOnDrawerMismatch = false)
    {
        // The timing list exists only when diagnostics are enabled. Mark and LogTotal are then
        // no-ops.
        var timings = HybridEdgeReadDiagnostics.IsEnabled ? new List<string>() : null;
        // Two clocks start from the same instant. started stays fixed and gives the total that
        // LogTotal reports, while phase is restarted by every Mark.
        var phase = HybridEdgeReadDiagnostics.Start();
        var started = phase;
        // Records the elapsed time since the previous mark, then restarts the phase clock. Each
        // entry therefore covers one phase, not a running total.
        void Mark(string name)
        {
            if (timings is null)
            {
                return;
            }

            // Each entry is the phase name, an equals sign and the milliseconds to one decimal
            // place in invariant culture. For example, a policy read of 4.23 ms is stored as
            // "local-policy-read=4.2", regardless of the machine's locale.
            timings.Add(name + "=" + HybridEdgeReadDiagnostics.ElapsedMs(phase).ToString("F1", CultureInfo.InvariantCulture));
            phase = HybridEdgeReadDiagnostics.Start();
        }

        void LogTotal()
        {
            if (timings is null)
            {
                return;
            }

            // A single line carries the total since started and the phase entries joined by comma
            // and space, for example "local-committed-lookup=1.0, local-current-read=2.5".
            Serilog.Log.Information(
                "Hybrid local payment timing. TotalMs={TotalMs}, PhasesMs={PhasesMs}",
                HybridEdgeReadDiagnostics.ElapsedMs(started),
                string.Join(", ", timings));
        }

        // This early exit returns before LogTotal. With diagnostics enabled, no timing line is
        // logged for it.
        if (!IsEnabled)
        {
            // The reply is built from the raw request, because no draft exists yet.
            return Result(HybridEdgeLocalPaymentOutcomeKind.AllowlistBlocked, request);
        }

        // All the out values, including the draft, are used below only after this returns true. A
        // false result answers RequestInvalid without consulting the journal.
        if (!TryCreateDraft(
            request,
            out var draft,
            out var businessId,
            out var nodeId,
            out var actorRefId,
            out var storageRevision,
            out var posId,
            out var employeeNumber))
        {
            LogTotal();
            return Result(HybridEdgeLocalPaymentOutcomeKind.RequestInvalid, request);
        }

        // Later steps read actor.LocalDate for preparation, pending detail facts and the saved
        // receipt. Every such read throws InvalidOperationException when the date is absent, so
        // the request fails as an exception rather than with an outcome kind.
        var actor = new PosPaymentLocalCurrentActor(businessId, nodeId, actorRefId, storageRevision);
        // A replayed request is answered from its committed envelope. The envelope counts as valid
        // only if it has a parseable operation GUID and a known command name, and its stored
        // safety digest matches one recomputed from the same document.
        var committed = await _journal.FindCommittedAsync(
                businessId,
                nodeId,
                request,
                envelopeJson =>
                {
                    // The validator reads the stored envelope as JSON. Any missing body field
                    // yields null through the null-conditional chain, and that fails the check
                    // instead of throwing.
                    var document = ReservationReplayEnvelope.ReadDocumentEnvelope(envelopeJson);
                    var body = document["body"]?.AsObject();
                    var operationId = body?["operationIdV2"]?.GetValue<string>();
                    var commandType = body?["commandType"]?.GetValue<string>();
                    var safetyDigest = body?["safetyDigestBase64"]?.GetValue<string>();
                    return operationId is not null && Guid.TryParse(operationId, out _)
                        && ReservationReplayEnvelope.CommandNames.ContainsKey(commandType!)
                        && safetyDigest is not null
                        && safetyDigest == HybridEdgeOperationSafetyDigestV2.Compute(operationId!, commandType!, document);
                },
                cancellationToken)
            .ConfigureAwait(false);
        // A committed entry that conflicts with this request is refused, never re-executed.
        if (committed.RefuseReplay)
        {
            LogTotal();
            // Returning here leaves the order, drawer and journal untouched.
            return Result(HybridEdgeLocalPaymentOutcomeKind.IdempotencyConflict, request);
        }

        // Returns the stored completion without touching the order, drawer or journal again.
        if (committed.Envelope is not null)
        {
            LogTotal();
            // draft is known to be set here because TryCreateDraft succeeded. The gross amount
            // reported is the one stored with the committed entry, not a recomputed value.
            return Result(
                HybridEdgeLocalPaymentOutcomeKind.Completed,
                HybridEdgePaymentCommandV2.CreateCashCompletion(draft!.OperationId, committed.Envelope),
                committed.GrossAmount);
        }

        // Because phase started at the top of the method, this first entry also covers the enable
        // check and draft creation, not only the journal lookup.
        Mark("local-committed-lookup");
        // Stops once the guard state shows that the payment policy changed, unless the caller
        // allowed a policy refresh for that case.
        if (!IsDonorPolicyRefreshAllowed(
            request.Envelope.CommandType,
            request.Operation.GuardState,
            askPolicyRefreshOnTypeCopyRefusal,
            askPolicyRefreshOnDrawerMismatch))
        {
            LogTotal();
            // This check runs after the replay lookup, so a replay of an already committed
            // operation is answered even when the policy has since changed.
            return Result(HybridEdgeLocalPaymentOutcomeKind.PolicyChanged, request);
        }

        // Refunds and closeout collections branch off before the payment guard is taken. Only the
        // capture path below holds it.
        if (HybridEdgeLocalCurrentPaymentProvenanceConsumer.IsDonorRefundCommand(draft.CommandType)
            || HybridEdgeLocalRefundSafetyDigestV1.IsRefundDraft(draft))
        {
            // A null lease passes false for the digest enforcement flag. The handler's result is
            // returned unchanged, and no payment guard is held while it runs.
            var result = await ExecuteRefundAsync(
                    request,
                    draft,
                    businessId,
                    nodeId,
                    posId,
                    actorRefId,
                    employeeNumber,
                    storageRevision,
                    protectedLease?.A020DrawerReceiptDigestEnforced == true,
                    cancellationToken)
                .ConfigureAwait(false);
            // The whole refund handler is recorded as one phase named local-total.
            Mark("local-total");
            LogTotal();
            return result;
        }

        if (HybridEdgeLocalCurrentPaymentProvenanceConsumer.IsDonorCloseoutCollectionCommand(draft.CommandType))
        {
            // This is the only branch that receives verifyAssignedCourier. Like refunds, it runs
            // without the payment guard.
            var result = await ExecutePendingCollectionAsync(
                    request,
                    draft,
                    businessId,
                    nodeId,
                    posId,
                    actorRefId,
                    employeeNumber,
                    storageRevision,
                    cancellationToken,
                    verifyAssignedCourier)
                .ConfigureAwait(false);
            Mark("local-total");
            LogTotal();
            return result;
        }

        // The same envelope instance is handed to Prepare and later initialised into each
        // completion reply built on this path, so both see one replay state.
        var replay = new ReservationReplayEnvelope();
        // The tender category alone decides this flag. The flag controls whether the guard is
        // taken, which drawer state the runtime receives, and whether the receipt chain or only
        // the child token is activated near the end.
        var captureAffectsCashDrawer = PosPaymentLocalCurrentEngine.CaptureAffectsCashDrawer(
            draft.TenderCategory);
        // The guard is taken only for captures that move cash, with a zero wait. A held guard
        // returns Busy at once rather than queueing. The Busy return comes before the try, so
        // finally does not release a guard that was never acquired.
        if (captureAffectsCashDrawer && _paymentGuard is not null)
        {
            // The stopwatch measures only the guard acquisition. It is recorded as a cash capture
            // phase that failed on Busy and succeeded otherwise.
            var paymentPhaseStopwatch = Stopwatch.StartNew();
            if (!await _paymentGuard.AcquireAysnc(
                    "createPayment",
                    cancellationToken,
                    TimeSpan.Zero)
                .ConfigureAwait(false))
            {
                paymentPhaseStopwatch.Stop();
                HybridEdgePaymentStateStore.RecordCashCapturePhaseOutcome(
                    false,
                    paymentPhaseStopwatch.Elapsed);
                // No store or runtime work has happened yet, so the caller can resubmit the same
                // request.
                return Result(HybridEdgeLocalPaymentOutcomeKind.Busy, request);
            }

            paymentPhaseStopwatch.Stop();
            HybridEdgePaymentStateStore.RecordCashCapturePhaseOutcome(
                true,
                paymentPhaseStopwatch.Elapsed);
        }

        // Every exit from here on runs finally, which releases the guard under the same condition
        // that acquired it.
        try
        {
            // The order is looked up by business and table number, not by an order id from the
            // draft. The read's availability and elapsed time are recorded as a cash capture
            // phase.
            var currentStopwatch = Stopwatch.StartNew();
            var currentRead = await _currentOrderStore
                .ReadCurrentActiveByBusinessTableAsync(
                    businessId,
                    draft.TableNumber,
                    cancellationToken)
                .ConfigureAwait(false);
            currentStopwatch.Stop();
            HybridEdgePaymentStateStore.RecordCashCapturePhaseOutcome(
                currentRead.IsAvailable,
                currentStopwatch.Elapsed);
            Mark("local-current-read");
            // Maps the specific unavailability reason to an outcome, and uses SourceUnknown when
            // no mapping applies.
            if (!currentRead.IsAvailable)
            {
                LogTotal();
                // An unavailable read returns here before the policy read, so no policy lookup is
                // spent on an order that cannot be read.
                return Result(
                    HybridEdgeReadDiagnostics.MapLocalCurrentOrderAvailabilityKind(
                        currentRead.Availability,
                        HybridEdgeLocalPaymentOutcomeKind.SourceUnknown),
                    request);
            }

            // Only this order snapshot is used from here on. It is the basis for preparation, the
            // runtime, the commits and the saved receipt.
            var current = currentRead.Current;
            // The policy is resolved from the payment type named in the draft, scoped to business
            // and node.
            var policyRead = await _currentOrderStore
                .ReadPaymentPolicyAsync(
                    businessId,
                    nodeId,
                    draft.PaymentTypeStableSyncId,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            Mark("local-policy-read");
            // An unavailable source maps straight to SourceUnknown, unlike the order read, which
            // can map to a more specific outcome.
            if (!policyRead.IsAvailable)
            {
                LogTotal();
                return Result(HybridEdgeLocalPaymentOutcomeKind.SourceUnknown, request);
            }

            var policy = policyRead.Current;
            // An available read with no policy means the payment type no longer resolves, which is
            // reported as a policy change.
            if (policy is null)
            {
                return Result(HybridEdgeLocalPaymentOutcomeKind.PolicyChanged, request);
            }

            // Preparation checks the draft against the current order and policy and returns the
            // prepared ledger facts, the current revision and the expected amount-due digest that
            // later steps rely on. A missing actor date throws inside the try, so finally still
            // releases the guard.
            var preparation = PosPaymentLocalCurrentEngine.Prepare(
                replay,
                businessId,
                posId,
                employeeNumber,
                storageRevision,
                draft.PaymentStableSyncId,
                draft.LogicalOperation,
                current,
                policy,
                draft.TenderedAmount,
                draft.TenderCategory,
                registeredCustomerStableSyncId: draft.RegisteredCustomerStableSyncId,
                paymentCollectionMode: draft.PaymentCollectionMode,
                effectiveLogicalDate: actor.LocalDate
                    ?? throw new InvalidOperationException("Actor-local date is absent."),
                legalEntityStableSyncId: draft.LegalEntityStableSyncId);
            // This log runs only with diagnostics on. Payment item ids are joined with "+" inside
            // a payment and "," between payments, so items a and b in one payment and c in another
            // read "a+b,c". A failed preparation logs "-" for every ledger column.
            if (HybridEdgeReadDiagnostics.IsEnabled)
            {
                var paymentItemIds = string.Join(
                    ",",
                    draft.LogicalOperation.Payments.Select(
                        static payment => string.Join(
                            "+",
                            payment.Items.Select(static item => item.OrderItemId))));
                AppLog.Information(
                    "Local payment draft consumed. payment={PaymentUuid}, orderItemIds={OrderItemIds}, ledgerOrderItemIds={LedgerOrderItemIds}, grossAmounts={GrossAmounts}, discountAmounts={DiscountAmounts}, taxAmounts={TaxAmounts}",
                    draft.PaymentStableSyncId,
                    paymentItemIds,
                    preparation.Prepared is null
                        ? "-"
                        : string.Join(
                            ",",
                            preparation.Prepared.LedgerItemFacts.Select(
                                static item => item.OrderItemStableSyncId)),
                    preparation.Prepared is null
                        ? "-"
                        : string.Join(
                            ",",
                            preparation.Prepared.LedgerItemFacts.Select(
                                static item => item.GrossAmount.ToString(CultureInfo.InvariantCulture))),
                    preparation.Prepared is null
                        ? "-"
                        : string.Join(
                            ",",
                            preparation.Prepared.LedgerItemFacts.Select(
                                static item => item.TotalDiscountAmount.ToString(CultureInfo.InvariantCulture))),
                    preparation.Prepared is null
                        ? "-"
                        : string.Join(
                            ",",
                            preparation.Prepared.LedgerItemFacts.Select(
                                static item => item.TotalTaxAmount.ToString(CultureInfo.InvariantCulture))));
            }

            // The diagnostics logging falls inside this phase, so the local-prepare time includes
            // it when diagnostics are on.
            Mark("local-prepare");
            // A duplicate intent becomes an idempotency conflict. A stale basis becomes
            // SourceUnknown when the request carries a raw-row-change veto quarantine, and
            // OrderChanged otherwise.
            if (!preparation.Succeeded)
            {
                // PayloadError values not named in the switch fall back to RequestInvalid.
                LogTotal();
                return Result(
                    preparation.PayloadError switch
                    {
                        IntentPayloadIssue.Duplicate =>
                            HybridEdgeLocalPaymentOutcomeKind.IdempotencyConflict,
                        IntentPayloadIssue.StaleBasis =>
                            PaymentRequestHasRawRowChangeVetoQuarantine(draft)
                                ? HybridEdgeLocalPaymentOutcomeKind.SourceUnknown
                                : HybridEdgeLocalPaymentOutcomeKind.OrderChanged,
                        IntentPayloadIssue.UnknownIntent =>
                            HybridEdgeLocalPaymentOutcomeKind.InvalidBusinessPayload,
                        _ => HybridEdgeLocalPaymentOutcomeKind.RequestInvalid
                    },
                    request);
            }

            // Only device-controlled tenders reconcile current payment details. The null result
            // for all other tenders selects the direct commit branch further down.
            var captureDetailsForDevice =
                HybridEdgePaymentDeviceDispatcher.RequiresDeviceControl(draft.TenderCategory)
                    ? await ReconcileCurrentDetailsAsync(
                        businessId,
                        posId,
                        current!.Key.OrderStableSyncId,
                        preparation.CurrentRevision,
                        cancellationToken)
                        .ConfigureAwait(false)
                    : null;
            // For non-device tenders this stays null, and the runtime receives no pending item
            // facts. Otherwise, each pending detail becomes an item fact with its quantity written
            // as an invariant string.
            var currentPending = captureDetailsForDevice?.PendingPaymentDetails
                .Select(static pending =>
                    new PosPaymentLocalCurrentItemFact(
                        pending.OrderItemStableSyncId,
                        pending.PaymentQuantityFinite.ToInvariantString()))
                .ToArray();
            // The drawer state is read for every capture, cash or not. Its amounts, receipt hash
            // and movement sequence are always passed to the runtime, next to the session values
            // the draft claims.
            var cashStopwatch = Stopwatch.StartNew();
            var cashState = await _cashDrawerStateReader.ReadProtectedAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            cashStopwatch.Stop();
            HybridEdgePaymentStateStore.RecordCashCapturePhaseOutcome(
                cashState.IsAvailable,
                cashStopwatch.Elapsed);
            Mark("local-cash-state");
            // Without a readable drawer state the runtime is never started.
            if (!cashState.IsAvailable)
            {
                LogTotal();
                return Result(HybridEdgeLocalPaymentOutcomeKind.CashUnknown, request);
            }

            // Same-instant refund cash facts must be derivable before runtime starts. They are
            // reused later to activate the receipt store.
            if (!HybridEdgeLocalCurrentPaymentFacts.TryCreateSameInstantRefundCashFacts(
                    current!,
                    preparation,
                    out var refundCashFacts,
                    out var refundCashError))
            {
                // Returning here also happens before the runtime starts, so a failure to derive
                // refund cash facts leaves no runtime work behind.
                LogTotal();
                return Result(HybridEdgeLocalPaymentOutcomeKind.RequestInvalid, request);
            }

            // The runtime task starts here but is awaited only after the result evidence is read.
            // This lets the host closure below run alongside it.
            var runtimeTask = PosPaymentLocalCurrentEngine.ExecuteWithLedgerCashRebindingAsync(
                current,
                draft.GuardState.ExpectedCurrentBasisDigestBase64,
                currentPending,
                preparation,
                draft.PaymentStableSyncId,
                draft.AmountDueRemainingFinite.ToInvariantString(),
                businessId,
                nodeId,
                draft.CommandType is RefundCashCommand
                    or CommitInternalRefundCashCommand
                    or CommitInternalRefundCashDocumentCommand
                    ? actorRefId
                    : posId,
                employeeNumber,
                draft.CashDrawerState.SessionStableSyncId,
                decimal.Parse(
                    draft.CashDrawerState.SessionExpectedAmountFinite,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture),
                decimal.Parse(
                    draft.CashDrawerState.SessionCashSalesAmountFinite,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture),
                cashState.CashSalesAmount,
                cashState.ExpectedAmount,
                draft.CashDrawerState.SessionLastCashReceiptSha256Lower,
                draft.CashDrawerState.SessionLastNumericMovementSequence,
                cashState.LastCashReceiptSha256Lower,
                cashState.LastNumericMovementSequence,
                draft.TenderedAmount,
                draft.TenderCategory,
                draft.RegisteredCustomerStableSyncId,
                draft.ChangeMode,
                draft.CustomerCreditRequestStableSyncIdentifier,
                draft.CustomerCreditRequestState,
                draft.ResultingItems?.ToArray(),
                captureAffectsCashDrawer,
                captureAffectsCashDrawer
                    ? PosPaymentLocalCashDrawerState.LedgerAttached(
                        cashState.SessionStableSyncId,
                        cashState.ExpectedAmount,
                        cashState.CashSalesAmount,
                        cashState.LastCashReceiptSha256Lower,
                        cashState.LastNumericMovementSequence)
                    : PosPaymentLocalCashDrawerState.NotAffected,
                refundCashFacts,
                draft.FiscalStatus,
                cancellationToken);
            // The runtime task was started with the three internal refund cash command types using
            // actorRefId in place of posId, and with the draft's session amounts parsed as
            // invariant decimals. The evidence read here decides which of the three settlement
            // branches below awaits it.
            var resultEvidence = HybridEdgeLocalCurrentPaymentResultEvidenceReader.Read(
                draft.ResultEvidence);
            // Refused evidence returns without awaiting runtimeTask, so the task finishes
            // unobserved.
            if (resultEvidence.Refused)
            {
                // No commit or journal step has run yet, so this exit changes no local state.
                LogTotal();
                return Result(HybridEdgeLocalPaymentOutcomeKind.RequestInvalid, request);
            }

            // When the evidence forbids a payment database mutation, the runtime still runs, but
            // nothing is committed to the store. The reply is LocalCommitNoChange.
            if (resultEvidence.ForbidPaymentDatabaseMutation)
            {
                // The runtime was started earlier, so this stopwatch measures only the remaining
                // wait, not the runtime's full duration.
                var runtimeStopwatch = Stopwatch.StartNew();
                var outcome = await runtimeTask.ConfigureAwait(false);
                runtimeStopwatch.Stop();
                // Phase timing is recorded only for outcomes the engine treats as orderable.
                if (PosPaymentLocalCurrentEngine.IsOrderableRuntimeOutcome(
                    outcome.RuntimeOutcome))
                {
                    HybridEdgePaymentStateStore.RecordCashCapturePhaseOutcome(
                        outcome.Succeeded,
                        runtimeStopwatch.Elapsed);
                }

                Mark("local-runtime");
                // A repaired runtime reports OrderChanged so the caller reloads the order. Any
                // other failure asks for a restart.
                if (!outcome.Succeeded)
                {
                    LogTotal();
                    return Result(
                        outcome.Repaired
                            ? HybridEdgeLocalPaymentOutcomeKind.OrderChanged
                            : HybridEdgeLocalPaymentOutcomeKind.RestartRequired,
                        request);
                }

                // The reply reuses the runtime messages and amount received even though nothing
                // was committed, so the caller sees the same shape as a normal completion.
                HybridEdgePaymentStateStore.RecordResultEvidenceClosureRequest();
                LogTotal();
                return Result(
                    HybridEdgeLocalPaymentOutcomeKind.LocalCommitNoChange,
                    HybridEdgePaymentCommandV2.CreateCashCompletion(
                        draft.OperationId,
                        replay.Initialize(
                            businessId,
                            nodeId,
                            posId,
                            request.Envelope.CorrelationId,
                            outcome.Messages)),
                    outcome.AmountReceived);
            }

            if (resultEvidence.Proof is not null)
            {
                // The supplied outcome binds the draft's operation id and the evidence proof to
                // the payment-write capability that the closure processor will check.
                var suppliedOutcome = new HybridEdgeSuppliedLocalOutcome(
                    draft.OperationId,
                    resultEvidence.Proof,
                    Security.HybridEdgeHostCapabilityAuthority.PaymentWrite);
                // The linked token lets a failed runtime cancel the closure without cancelling the
                // caller's token.
                using var tokenSource =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The closure starts before the runtime is awaited and runs alongside it. Both use
                // the journal, and the closure also uses host access.
                var closureTask = new HybridEdgeHostUnknownClosureProcessor(
                        _hostAccess,
                        _journal)
                    .ApplyVerifiedOutcomeAsync(
                        suppliedOutcome,
                        new UnknownClosureCallerContext(actor, posId),
                        tokenSource.Token);
                // As on the no-mutation branch, this stopwatch measures only the wait from this
                // point.
                var runtimeStopwatch = Stopwatch.StartNew();
                var runtime = await runtimeTask.ConfigureAwait(false);
                runtimeStopwatch.Stop();
                if (PosPaymentLocalCurrentEngine.IsOrderableRuntimeOutcome(
                    runtime.RuntimeOutcome))
                {
                    HybridEdgePaymentStateStore.RecordCashCapturePhaseOutcome(
                        runtime.Succeeded,
                        runtimeStopwatch.Elapsed);
                }

                Mark("local-runtime-while-host-closure");
                if (!runtime.Succeeded)
                {
                    // The closure is cancelled and drained so it is not left running. Its own
                    // failure is swallowed because the runtime failure decides the result.
                    tokenSource.Cancel();
                    try
                    {
                        await closureTask.ConfigureAwait(false);
                    }
                    catch
                    {
                    }

                    LogTotal();
                    return Result(
                        runtime.Repaired
                            ? HybridEdgeLocalPaymentOutcomeKind.OrderChanged
                            : HybridEdgeLocalPaymentOutcomeKind.RestartRequired,
                        request);
                }

                // The closure is awaited only after the runtime succeeded. An exception from it
                // propagates, and finally still releases the guard while the using block disposes
                // the token source.
                var closure = await closureTask.ConfigureAwait(false);
                Mark("local-host-closure-while-runtime");
                // A closure verified for a different command kind cannot vouch for this one, so
                // the outcome is reported as unverifiable.
                if (closure.SafetyKind != request.Envelope.CommandType)
                {
                    LogTotal();
                    return Result(
                        HybridEdgeLocalPaymentOutcomeKind.OutcomeUnverifiable,
                        request);
                }

                // This branch commits nothing to the current order store. The host closure's
                // verified outcome stands in for the local write.
                LogTotal();
                HybridEdgePaymentStateStore.RecordResultEvidenceClosureRequest();
                return Result(
                    HybridEdgeLocalPaymentOutcomeKind.Completed,
                    HybridEdgePaymentCommandV2.CreateCashCompletion(
                        draft.OperationId,
                        replay.Initialize(
                            businessId,
                            nodeId,
                            posId,
                            request.Envelope.CorrelationId,
                            runtime.Messages)),
                    runtime.AmountReceived);
            }

            // The acknowledgement check reads the request's operation, not the draft. The answer
            // changes the reply, the receipt and the proof target below.
            var ackPendingPayment = HybridEdgePaymentAckOnlyPolicyV1.HasAcknowledgePendingOrderChanged(
                request.Operation);
            // In this branch the runtime is awaited with no separate phase stopwatch, so only the
            // Mark timing covers it.
            var runtimeResult = await runtimeTask.ConfigureAwait(false);
            Mark("local-runtime");
            // An acknowledgement of a pending order change with no runtime outcome completes
            // without any local payment event.
            if (ackPendingPayment && runtimeResult.RuntimeOutcome == null)
            {
                HybridEdgePaymentStateStore.RecordAckCompletedWithoutLocalEvent();
                AppLog.Information("Hybrid A026 ACK completed without payment runtime mutation.");
                LogTotal();
                return Result(
                    HybridEdgeLocalPaymentOutcomeKind.PendingOrderChangedResolved,
                    HybridEdgePaymentAckOnlyPolicyV1.CreateAckCompletion(request.Operation),
                    runtimeResult.AmountReceived);
            }

            // Acknowledgements with no runtime outcome have already returned. A remaining missing
            // outcome therefore means an invalid request, a repaired runtime means the order
            // changed, and any other failure needs a restart.
            if (!runtimeResult.Succeeded)
            {
                LogTotal();
                return Result(
                    runtimeResult.Repaired
                        ? HybridEdgeLocalPaymentOutcomeKind.OrderChanged
                        : runtimeResult.RuntimeOutcome == null
                            ? HybridEdgeLocalPaymentOutcomeKind.RequestInvalid
                            : HybridEdgeLocalPaymentOutcomeKind.RestartRequired,
                    request);
            }

            // Acknowledgement replies carry no tender notifications.
            var runtimeMessages = ackPendingPayment
                ? Array.Empty<DraviLin.PosKernel.PosTenderNotification>()
                : runtimeResult.Messages;
            // This copy stays null unless the request acknowledges a pending order change. Every
            // later (ackVerificationDraft ?? draft) therefore falls back to the real draft.
            HybridEdgePosPaymentCommandDraftV2? ackVerificationDraft = null;
            if (ackPendingPayment)
            {
                // The acceptance is recorded before the copy is built and before any store write.
                HybridEdgePaymentStateStore.RecordAcceptedHealsPendingDetail();
                // The acknowledgement copy keeps every draft field but uses an empty GUID, so that
                // proofs and cash capture are applied to the copy and not to the draft.
                ackVerificationDraft = new HybridEdgePosPaymentCommandDraftV2(
                    draft.OperationId,
                    draft.CommandType,
                    Guid.Empty,
                    draft.SessionEpoch,
                    draft.TableNumber,
                    draft.GuardState,
                    draft.LogicalOperation,
                    draft.Payload,
                    draft.TenderedAmount,
                    draft.TenderCategory,
                    draft.RegisteredCustomerStableSyncId,
                    draft.ChangeMode,
                    draft.CustomerCreditRequestStableSyncIdentifier,
                    draft.CustomerCreditRequestState,
                    draft.ResultingItems,
                    draft.FiscalStatus,
                    draft.PaymentCollectionMode,
                    draft.LegalEntityStableSyncId,
                    draft.SafetyEvidenceKind,
                    draft.SafetyEvidenceValue,
                    draft.SafetyEvidenceExpiresAt,
                    draft.SafetyEvidenceSubjectDigestBase64);
            }

            // The committed write is kept in this variable, which is assigned only by the commit
            // call in whichever branch runs.
            LocalCurrentOrderAcceptedWrite? guardedWrite = null;
            // Without device-controlled details, the proofs come straight from the runtime outcome
            // and a plain payment commit is used.
            if (captureDetailsForDevice == null)
            {
                (ackVerificationDraft ?? draft).ApplyCapturedPaymentProof(
                    HybridEdgeLocalCurrentPaymentFacts.IssuedProof(
                        runtimeResult.RuntimeOutcome!.Payment),
                    HybridEdgeLocalCurrentPaymentFacts.DrawerProof(
                        runtimeResult.RuntimeOutcome.CashDrawer),
                    null);
                // The helper pairs the captured cash of the draft that just received the proofs
                // with the runtime outcome. Its Mode and created side effect both feed the commit
                // below.
                var writeHelper = new HybridEdgeLocalCurrentPaymentWriteHelper(
                    (ackVerificationDraft ?? draft).CaptureCash(),
                    runtimeResult.RuntimeOutcome);
                // The side effect is a value that the outbox may replace through the ref argument.
                // Later with-expressions then copy it again to attach the transition guard.
                var sideEffect = writeHelper.Create();
                var networkOutbox = new HybridEdgeNetworkEffectOutboxV1();
                networkOutbox.IncludeInLocalCurrentWrite(ref sideEffect);
                // A failed journal lookup cannot tell a new operation from a replay, so the
                // request asks for a restart instead of guessing.
                var acceptedLookup = await _journal
                    .FindAcceptedAsync(
                        businessId,
                        nodeId,
                        ackVerificationDraft?.OperationId ?? draft.OperationId,
                        cancellationToken)
                    .ConfigureAwait(false);
                // The lookup uses the acknowledgement copy's operation id when one exists. The
                // copy was created with the draft's operation id, so both give the same id.
                Mark("local-journal-accepted-lookup");
                if (!acceptedLookup.Succeeded)
                {
                    LogTotal();
                    // Nothing has been written to the store yet when this exit is taken.
                    return Result(HybridEdgeLocalPaymentOutcomeKind.RestartRequired, request);
                }

                // The ledger guard is derived from the whole request. Its local commit ledger hash
                // is what protects a new operation.
                var operationGuard = HybridEdgeLocalCurrentOperationLedgerGuardV1.Create(
                    request);
                // The digest covers the exact raw UTF-8 request. A replay with a different body
                // fails the no-change guard.
                var expectedRawSha = SHA256.HashData(Encoding.UTF8.GetBytes(request.Raw));
                // An operation already accepted commits under a no-change guard pinned to its raw
                // digest. A new operation is guarded only by its ledger hash. guardedWrite is
                // still null here, so no command digest is passed.
                HybridEdgeJournalTransitionGuardV2 transitionGuard = acceptedLookup.Found
                    ? HybridEdgeJournalTransitionGuardV2.ForNoChange(
                        businessId,
                        nodeId,
                        draft.OperationId,
                        expectedRawSha,
                        HybridEdgeLocalCurrentStoredOperationStatusV1.Accepted,
                        [],
                        [],
                        [draft.OperationId],
                        operationGuard,
                        guardedWrite?.CommandDigestSha256)
                    : HybridEdgeJournalTransitionGuardV2.ForNewOperation(
                        operationGuard.LocalCommitLedgerHash,
                        guardedWrite?.CommandDigestSha256);
                // The guard is attached to a copy, and only that copy is handed to the commit.
                sideEffect = sideEffect with { TransitionGuard = transitionGuard };
                // The commit applies the prepared payment to the current order snapshot in the
                // helper's mode. The journal transition is carried in the side effect.
                guardedWrite = await _currentOrderStore
                    .CommitPaymentAsync(
                        businessId,
                        current,
                        preparation,
                        writeHelper.Mode,
                        sideEffect,
                        cancellationToken)
                    .ConfigureAwait(false);
                // This phase covers the outbox, the journal lookup, the guard construction and the
                // commit together.
                Mark("local-current-store-commit");
            }
            else
            {
                // Every pending detail must match exactly one prepared ledger item. Single throws
                // otherwise.
                var preparationPayments = preparation.Prepared!.LedgerPayments.ToArray();
                var preparationItems = preparation.Prepared.LedgerItemFacts.ToArray();
                var pendingRequests = captureDetailsForDevice.PendingPaymentDetails
                    .Select(pending =>
                    {
                        var preparedItem = preparationItems
                            .Single(item => item.OrderItemStableSyncId == pending.OrderItemStableSyncId);
                        return new PendingPaymentDetailRequest(
                            pending.PosPaymentDetailStableSyncIdentifier,
                            new PendingPaymentDetailVerificationFacts(
                                preparation.CurrentRevision,
                                pending.OrderItemStableSyncId,
                                pending.PaymentQuantityFinite,
                                pending.OrderItemRevision,
                                preparedItem.QuantityPaid,
                                pending.PaymentItemStatusCode,
                                EffectiveLogicalDate: actor.LocalDate
                                    ?? throw new InvalidOperationException(
                                        "Actor-local date is absent.")),
                            new PendingPaymentDetailWriteFacts(
                                pending.PosPaymentDetailCanonicalBytes,
                                pending.PosPaymentDetailCanonicalPayload,
                                new PosPayment(
                                    preparationPayments[0],
                                    [preparedItem])),
                            pending.PosPaymentDetailAppendEventResultCanonicalPayload,
                            pending.PosPaymentMetadataAppendEventResultCanonicalPayload);
                    })
                    .ToArray();
                // This is the provider result from the runtime outcome. The outcome is
                // dereferenced without a null check, so this branch assumes the runtime produced
                // one.
                var providerResult = runtimeResult.RuntimeOutcome!.Payment;
                // The document is read by reflection and is null when the property is absent. In
                // that case there is no issued proof, and the request is rejected below.
                var resultingDocument = providerResult.GetType()
                    .GetProperty("CreatePaymentResult")?
                    .GetValue(providerResult);
                // Besides the document, both stable sync ids from the issued proof must parse as
                // UuidV7 values. If either fails, issuedProof is null.
                var issuedProof = resultingDocument is null
                    ? null
                    : DraviLin.Shared.IDGeneration.UuidV7.TryCreate(
                        runtimeResult.RuntimeOutcome.IssuedProof.PosPaymentStableSyncId,
                        out var posPaymentProof)
                    && DraviLin.Shared.IDGeneration.UuidV7.TryCreate(
                        runtimeResult.RuntimeOutcome.IssuedProof.SaleDocumentStableSyncId,
                        out var saleDocumentProof)
                        ? new DraviLin.PosKernel.PosPaymentProviderIssuedProof(
                            runtimeResult.RuntimeOutcome.IssuedProof.PosPaymentPrintedIdentifierText,
                            resultingDocument,
                            posPaymentProof,
                            saleDocumentProof,
                            runtimeResult.RuntimeOutcome.IssuedProof.PaymentIssuedAuditPayload)
                        : null;
                // An attached drawer needs a valid movement id; the payload fields are then
                // dereferenced as present. A drawer that is not affected gets the shared
                // NotAffected proof. Any other status gives null.
                var drawerProof = runtimeResult.RuntimeOutcome.CashDrawer.Status
                    == PosPaymentLocalCashDrawerStatus.Attached
                    && DraviLin.Shared.IDGeneration.UuidV7.TryCreate(
                        runtimeResult.RuntimeOutcome.CashDrawer.MovementStableSyncId!,
                        out var movementUuid)
                    ? new DraviLin.PosKernel.PosPaymentDrawerProof(
                        movementUuid,
                        runtimeResult.RuntimeOutcome.CashDrawer.MovementCanonicalPayload!,
                        runtimeResult.RuntimeOutcome.CashDrawer.MovementEventCanonicalPayload!,
                        runtimeResult.RuntimeOutcome.CashDrawer.SessionEventCanonicalPayload!,
                        runtimeResult.RuntimeOutcome.CashDrawer.ResultingExpectedAmount!.Value,
                        runtimeResult.RuntimeOutcome.CashDrawer.ResultingCashSalesAmount!.Value)
                    : runtimeResult.RuntimeOutcome.CashDrawer.Status
                        == PosPaymentLocalCashDrawerStatus.NotAffected
                        ? PosPaymentDrawerProof.NotAffected
                        : null;
                // Both proofs are checked before any store or journal work, so a rejected request
                // leaves local state unchanged.
                if (issuedProof is null || drawerProof is null)
                {
                    LogTotal();
                    return Result(HybridEdgeLocalPaymentOutcomeKind.RequestInvalid, request);
                }

                // New detail rows are verified against current.Revision from the order snapshot.
                // The pending details above instead use the prepared revision. Each new row also
                // carries the numeric movement sequence seen before capture.
                var newRows = captureDetailsForDevice.NewPaymentDetailRequests
                    .Select(input => new PendingPaymentDetailRequest(
                        input.PosPaymentDetailStableSyncIdentifier,
                        new PendingPaymentDetailVerificationFacts(
                            new LocalCurrentOrderRevision(current!.Revision),
                            input.Key.OrderItemStableSyncId,
                            input.Key.CurrentUnpaidQuantity,
                            input.ClaimedOrderItemRevision,
                            input.Key.CurrentPaidQuantityBeforeCapture,
                            input.ClaimedPaymentItemStatusCode,
                            EffectiveLogicalDate: actor.LocalDate
                                ?? throw new InvalidOperationException(
                                    "Actor-local date is absent."),
                            NumericMovementSequenceBefore: input.NumericMovementSequenceBefore),
                        new PendingPaymentDetailWriteFacts(
                            input.PaymentDetailCanonicalBytes,
                            input.PaymentDetailCanonicalPayload,
                            input.PaymentDetailLedger,
                            input.PaymentDetailAppendEventResultCanonicalPayload,
                            input.AssociatedPaymentMetadataAppendEventResultCanonicalPayload)))
                    .ToArray();
                // Quantity releases carry the same verification facts as new rows, except the
                // movement sequence. Their write facts have no metadata append payload.
                var pendingReleases = captureDetailsForDevice.PendingPaymentDetailQuantityReleases
                    .Select(release => new PendingPaymentDetailQuantityReleaseRequest(
                        new PendingPaymentDetailVerificationFacts(
                            new LocalCurrentOrderRevision(current!.Revision),
                            release.Key.OrderItemStableSyncId,
                            release.Key.CurrentUnpaidQuantity,
                            release.ClaimedOrderItemRevision,
                            release.Key.CurrentPaidQuantityBeforeCapture,
                            release.ClaimedPaymentItemStatusCode,
                            EffectiveLogicalDate: actor.LocalDate
                                ?? throw new InvalidOperationException(
                                    "Actor-local date is absent.")),
                        new PendingPaymentDetailWriteFacts(
                            release.UpdatedPaymentDetailCanonicalBytes,
                            release.UpdatedPaymentDetailCanonicalPayload,
                            release.UpdatedPaymentDetailLedger,
                            release.PaymentDetailAppendEventResultCanonicalPayload)))
                    .ToArray();
                (ackVerificationDraft ?? draft).ApplyCapturedPaymentProof(
                    issuedProof,
                    drawerProof,
                    PosTaxDocumentCapture.CreateForSaleDocument(issuedProof.PosPayment));
                // The proofs were applied to the chosen draft on the previous statement, so the
                // captured cash built here already includes them.
                var writeHelper = new HybridEdgeLocalCurrentPaymentWriteHelper(
                    (ackVerificationDraft ?? draft).CaptureCash(),
                    runtimeResult.RuntimeOutcome);
                var sideEffect = writeHelper.Create();
                var networkOutbox = new HybridEdgeNetworkEffectOutboxV1();
                networkOutbox.IncludeInLocalCurrentWrite(ref sideEffect);
                var acceptedLookup = await _journal
                    .FindAcceptedAsync(
                        businessId,
                        nodeId,
                        ackVerificationDraft?.OperationId ?? draft.OperationId,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Apart from the proofs and detail rows, this branch repeats the outbox, journal
                // lookup and guard steps of the plain commit branch.
                Mark("local-journal-accepted-lookup");
                if (!acceptedLookup.Succeeded)
                {
                    LogTotal();
                    return Result(HybridEdgeLocalPaymentOutcomeKind.RestartRequired, request);
                }

                var operationGuard = HybridEdgeLocalCurrentOperationLedgerGuardV1.Create(
                    request);
                var expectedRawSha = SHA256.HashData(Encoding.UTF8.GetBytes(request.Raw));
                // The choice between the no-change and new-operation guards follows the same rule
                // as the plain branch. The command digest argument is null here too, since the
                // commit that assigns guardedWrite runs afterwards.
                HybridEdgeJournalTransitionGuardV2 transitionGuard = acceptedLookup.Found
                    ? HybridEdgeJournalTransitionGuardV2.ForNoChange(
                        businessId,
                        nodeId,
                        draft.OperationId,
                        expectedRawSha,
                        HybridEdgeLocalCurrentStoredOperationStatusV1.Accepted,
                        [],
                        [],
                        [draft.OperationId],
                        operationGuard,
                        guardedWrite?.CommandDigestSha256)
                    : HybridEdgeJournalTransitionGuardV2.ForNewOperation(
                        operationGuard.LocalCommitLedgerHash,
                        guardedWrite?.CommandDigestSha256);
                // This commit writes the captured payment together with the replacement detail
                // rows and the quantity releases, pinned by the issued and drawer proofs. Its side
                // effect carries the transition guard and replaces the customer payment builder.
                guardedWrite = await _currentOrderStore
                    .CommitCapturedPaymentWithReplacementPendingPaymentDetailsAsync(
                        businessId,
                        current!,
                        preparation,
                        issuedProof,
                        drawerProof,
                        writeHelper.Mode,
                        newRows,
                        pendingReleases,
                        (sideEffect with { TransitionGuard = transitionGuard }) with
                        {
                            BuildCustomerPaymentResult = context =>
                            {
                                // The builder creates a fresh side effect from the same captured
                                // cash and runtime outcome only when the store calls it. It
                                // forwards the store's context to that side effect's builder, or
                                // returns null when there is none.
                                var paymentSideEffect = HybridEdgeLocalCurrentPaymentWriteHelper.Create(
                                    (ackVerificationDraft ?? draft).CaptureCash(),
                                    runtimeResult.RuntimeOutcome);
                                return paymentSideEffect.BuildCustomerPaymentResult is null
                                    ? null
                                    : paymentSideEffect.BuildCustomerPaymentResult(context);
                            }
                        },
                        cancellationToken)
                    .ConfigureAwait(false);
                // This phase covers proof construction, row building, the outbox, the journal
                // lookup and the commit.
                Mark("local-current-store-commit");
            }

            // Acknowledgements record no receipt; the receipt mapping below is skipped for them.
            var saved = ackPendingPayment ? null : await _savedReceiptStore
                .RecordAsync(
                    new HybridEdgeSavedPaymentReceipt(
                        DateTimeOffset.UtcNow,
                        draft.TableNumber,
                        draft.LogicalOperation.Payments,
                        current.Items,
                        currentRead.ActiveServiceGroupingRule,
                        current,
                        businessId,
                        nodeId,
                        posId,
                        employeeNumber,
                        draft.OperationId,
                        actor.LocalDate
                            ?? throw new InvalidOperationException("Actor-local date is absent.")),
                    cancellationToken)
                .ConfigureAwait(false);
            // This identity keys the pending collection by actor, business, node and payment. Its
            // payment id also forms the resolve source path below.
            var pendingPaymentIdentity = new HybridEdgePendingPaymentIdentity(
                actorRefId,
                businessId,
                nodeId,
                draft.PaymentStableSyncId);
            // The draft's remaining amount text is parsed with NumberStyles.Number in invariant
            // culture, so "1,200.50" becomes 1200.50m and text that does not parse throws
            // FormatException. The RemainingAmountDue and LocalOrderState read below come from
            // WithNextLocalAmountDue, not from the draft.
            var pendingPayload = new HybridEdgePaymentCommandV2(
                        draft.OperationId,
                        draft.CommandType,
                        Guid.Empty,
                        draft.SessionEpoch,
                        draft.TableNumber,
                        draft.GuardState,
                        draft.LogicalOperation,
                        draft.Payload,
                        draft.TenderedAmount,
                        draft.TenderCategory,
                        draft.RegisteredCustomerStableSyncId,
                        draft.ChangeMode,
                        draft.CustomerCreditRequestStableSyncIdentifier,
                        draft.CustomerCreditRequestState,
                        draft.ResultingItems,
                        draft.FiscalStatus,
                        draft.PaymentCollectionMode,
                        draft.LegalEntityStableSyncId,
                        draft.SafetyEvidenceKind,
                        draft.SafetyEvidenceValue,
                        draft.SafetyEvidenceExpiresAt,
                        draft.SafetyEvidenceSubjectDigestBase64,
                        decimal.Parse(
                            draft.AmountDueRemainingFinite,
                            NumberStyles.Number,
                            CultureInfo.InvariantCulture))
                    .WithNextLocalAmountDue();
            // A new id is drawn on every call. It is used only by the awaiting-tender record and
            // the partial reply, both of which apply only while an amount remains due.
            var collectionId = Guid.NewGuid();
            // Any amount still due keeps an awaiting-tender collection. Zero or less resolves it
            // and clears the fiscal and side-effect lease fields.
            if (pendingPayload.RemainingAmountDue > 0m)
            {
                // The failure kind starts from whatever NextPendingPaymentCollectionFailureKind
                // returns for None. The result evidence is taken from the acknowledgement copy
                // when one exists.
                await _pendingPaymentCollectionStore.RecordAcceptedAsync(
                        new HybridEdgePendingPaymentCollectionLocalState(
                            collectionId,
                            HybridEdgePendingPaymentCollectionStatus.AwaitingTender,
                            pendingPaymentIdentity,
                            actorRefId,
                            businessId,
                            nodeId,
                            posId,
                            employeeNumber,
                            request.Envelope.CorrelationId,
                            draft.SessionEpoch,
                            draft.TableNumber,
                            draft.OperationId,
                            pendingPayload,
                            DateTimeOffset.UtcNow,
                            draft.PaymentCollectionMode,
                            NextPendingPaymentCollectionFailureKind(
                                HybridEdgePendingPaymentCollectionFailureKind.None),
                            DateTimeOffset.UtcNow,
                            draft.LegalEntityStableSyncId,
                            (ackVerificationDraft ?? draft).ResultEvidence))
                    .ConfigureAwait(false);
                // The log line appears only on the awaiting-tender branch. Resolution writes no
                // message of its own.
                AppLog.Information("Hybrid A019 pending queue collection recorded.");
            }
            else
            {
                await _pendingPaymentCollectionStore.ResolveCollectionAsync(
                        new HybridEdgePendingPaymentCollectionResolveCommand(
                            actorRefId,
                            businessId,
                            nodeId,
                            posId,
                            employeeNumber,
                            request.Envelope.CorrelationId,
                            draft.SessionEpoch,
                            $"local-current-order-store://committed/{pendingPaymentIdentity.PaymentStableSyncIdentifier}",
                            draft.TableNumber,
                            draft.OperationId,
                            draft.OperationId,
                            data => true,
                            nextData => nextData with
                            {
                                Status = HybridEdgePendingPaymentCollectionStatus.Resolved,
                                PaymentCommand = pendingPayload,
                                ActiveFiscalStatusCode = null,
                                ActiveFiscalAttemptStableSyncIdentifier = null,
                                ActiveFiscalPendingAgainAt = null,
                                ActiveFiscalNextAttemptAt = null,
                                ActiveFiscalLeaseGeneration = null,
                                SideEffectStatusCode = null,
                                SideEffectLastFailureKindCode = null,
                                SideEffectLeaseGeneration = null
                            }))
                    .ConfigureAwait(false);
            }

            // This phase covers the receipt record and the pending collection write or resolution.
            Mark("local-local-events");
            // Cash captures activate the receipt chain so that the child sequence equals the
            // expected value after the movement. Non-cash captures expect the sequence to stay
            // unchanged and activate only the child token.
            if (captureAffectsCashDrawer)
            {
                // The parent receipt hash and the amount-due digest from preparation bind the
                // activation to this capture. The expected post-movement sequence is dereferenced
                // as present.
                PosPaymentNonPersistentRebindReceiptStore.ActivateLocalCapture(
                    actor,
                    generation => generation.Parent.NumericSequenceValue
                        == refundCashFacts.NumericMovementSequenceBefore,
                    generation => generation.Child.NumericSequenceValue
                        == refundCashFacts.ExpectedNumericMovementSequence!.Value,
                    refundCashFacts.ExpectedCashReceiptParentSha256Lower!,
                    preparation.ExpectedAmountDueSha256);
            }
            else if (HybridEdgePaymentNonPersistentChildTokenStoreV1.TryActivateAcceptedParentToken(
                actor,
                draft.GuardState.ChildPaymentStableSyncId!,
                generation => generation.Parent.NumericSequenceValue
                    == refundCashFacts.NumericMovementSequenceBefore,
                generation => generation.Child.NumericSequenceValue
                    == refundCashFacts.NumericMovementSequenceBefore,
                refundCashFacts.ExpectedCashReceiptParentSha256Lower!,
                preparation.ExpectedAmountDueSha256))
            {
                // Non-cash activation only logs on success. A false return changes neither the
                // outcome nor the reply.
                AppLog.Information(
                    "Hybrid D020 non-cash child session accepted token activation. Child={ChildPayment}",
                    draft.GuardState.ChildPaymentStableSyncId);
            }

            // A partial payment replies with an accepted completion that carries the new
            // collection id. Otherwise the cash completion carries runtimeMessages, which are
            // empty for acknowledgements. A receipt is mapped only when the draft asks for
            // receipts and the request is not an acknowledgement. It needs the saved projection
            // and exactly one non-reversed ledger payment, and Single throws otherwise.
            LogTotal();
            // Amount still due gives Partial. Otherwise, an order that stays open gives
            // WaitingPayment, and any other state gives Completed.
            return Result(
                pendingPayload.RemainingAmountDue > 0m
                    ? HybridEdgeLocalPaymentOutcomeKind.Partial
                    : pendingPayload.LocalOrderState == PosPaymentLocalOrderState.Open
                        ? HybridEdgeLocalPaymentOutcomeKind.WaitingPayment
                        : HybridEdgeLocalPaymentOutcomeKind.Completed,
                pendingPayload.RemainingAmountDue > 0m
                    ? HybridEdgePaymentAcceptedCommandV1
                        .CreatePartialOrWaitingAcceptedCompletion(
                            draft.OperationId,
                            collectionId,
                            actorRefId,
                            nodeId)
                    : HybridEdgePaymentCommandV2.CreateCashCompletion(
                        draft.OperationId,
                        replay.Initialize(
                            businessId,
                            nodeId,
                            posId,
                            request.Envelope.CorrelationId,
                            runtimeMessages)),
                runtimeResult.AmountReceived,
                receipt: draft.LogicalOperation.CaptureReceipts && !ackPendingPayment
                    ? HybridEdgeCashPaymentReceiptContextMapperV2.Map(
                        saved?.Receipt
                            ?? throw new InvalidOperationException(
                                "Current local payment receipt projection is absent."),
                        saved.ActiveGroupingRule,
                        saved.CurrentOrder,
                        preparation.Prepared!.LedgerPayments
                            .Single(static payment => !payment.IsReversed),
                        businessId,
                        decimal.Parse(
                            draft.AmountDueRemainingFinite,
                            NumberStyles.Number,
                            CultureInfo.InvariantCulture),
                        preparation.Prepared.LedgerPayments,
                        preparation.Prepared.ResultingLedgerItemFacts,
                        saved.BusinessDate,
                        saved.BusinessSessionStableSyncIdentifier)
                    : null);
        }
        finally
        {
            // The finally also runs for exceptions, such as a missing actor date or a failed
            // parse. The condition reads the same flag and field that guarded the acquisition, so
            // only a guard actually taken is released.
            if (captureAffectsCashDrawer && _paymentGuard is not null)
            {
                // The release comes after the reply has been built, so the guard covers every
                // store, journal and receipt-chain step of a cash capture.
                await _paymentGuard.ReleaseAsync().ConfigureAwait(false);
            }
        }
    }
}

/*
 * Handles a local payment or payment-reversal intake request. A payment goes through body parsing,
 * actor checks, a journal replay lookup, policy and order reads, an optional cash-state read,
 * kernel preparation and evaluation, finalization, an optional receipt attachment and a journal
 * append. The journal is read first so that a repeated operation returns its stored result without
 * running again. The operation body and the canonical result evidence are sensitive byte buffers
 * that are zeroed on every exit path.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeLocalCurrentPaymentHostServiceV1
{
    /// <summary>
    /// Returns NotHandled for operations that are neither payments nor reversals, and for payments
    /// that carry a value-ledger claim or a customer financial mutation. The two ask-policy-refresh
    /// flags turn a payment-type copy refusal or a cash-drawer mismatch into a ZeroOutput result
    /// instead of going on.
    /// </summary>
    private async ValueTask<HybridEdgeLocalCurrentPaymentHostResult> TryHandleCoreAsync(HybridEdgeOperationIntakeRequestV2 request, LocalNodeDeviceLeaseValidationResult? protectedLease, CancellationToken cancellationToken, bool askPolicyRefreshOnTypeCopyRefusal, Func<CancellationToken, Task<bool>>? verifyAssignedCourier = null, bool askPolicyRefreshOnDrawerMismatch = false)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        if (IsPaymentReversalOperation(request))
            return await TryAcceptReversalAsync(request, protectedLease, askPolicyRefreshOnTypeCopyRefusal, cancellationToken).ConfigureAwait(false);
        if (!IsPaymentOperation(request)) return NotHandled();
        if (!HybridEdgePosPaymentCommandParserV2.TryParse(request, out var command) || command is null)
            return Rejected(request.OperationId, "local-current-payment-body-invalid");
        // The courier-collection body and the idempotency key must agree: a courier collection
        // needs the key to be exactly the prefix followed by the operation id. For example, with
        // operation id "op7" the key must be the prefix plus "op7". A non-courier payment is
        // rejected if its key merely starts with the prefix.
        if (command.CourierCollection is null != !string.Equals(request.IdempotencyKey, CourierCollectionIdempotencyPrefix + request.OperationId, StringComparison.Ordinal) ||
            command.CourierCollection is null && request.IdempotencyKey.StartsWith(CourierCollectionIdempotencyPrefix, StringComparison.Ordinal))
            return Rejected(request.OperationId, "local-current-payment-body-invalid");
        if (!TryCreateActor(request, protectedLease, command.CourierCollection is not null, out var actor, out var actorReason)) return Rejected(request.OperationId, actorReason);
        // Value-ledger claims and customer financial mutations are left to another handler, which
        // is why NotHandled is returned and not Rejected.
        if (command.ValueLedgerClaim is not null || command.CustomerFinancialMutation is not null)
            return NotHandled();

        byte[] operationBody = Array.Empty<byte>();
        byte[] canonicalResultEvidence = Array.Empty<byte>();
        var started = HybridEdgeReadDiagnostics.Start();
        // Timings are collected only when diagnostics started with a nonzero value. Each Phase
        // call records the milliseconds since the previous call, so "policy:3" means three
        // milliseconds after the replay phase.
        List<string>? timings = started == 0L ? null : []; var phase = 0d;
        void Phase(string name) { if (timings is null) return; var now = HybridEdgeReadDiagnostics.ElapsedMs(started); timings.Add($"{name}:{now - phase}"); phase = now; }
        try
        {
            operationBody = HybridEdgeLocalCurrentPaymentCanonicalOperationV1.Create(request, command);
            // The replay lookup uses the same identity fields that the append writes later. A hit
            // means this operation was already accepted and must not be evaluated again.
            var replay = await _journal.ReadAcceptedAsync(new(
                    actor.BusinessId, actor.NodeId, actor.DeviceId, actor.UserId, checked((int)actor.RoleVersion), request.OperationId,
                    request.IdempotencyKey, command.CommandType, command.OrderStableSyncId, command.ExpectedOrderVersion,
                    request.CreatedAtUtc!.Value, operationBody), cancellationToken).ConfigureAwait(false);
            Phase("replay");
            // The assigned-courier check runs only for new courier collections. A replayed one
            // returns its stored result even if the assignment has since changed, and a missing
            // verifier counts as unassigned.
            if (replay is null && command.CourierCollection is not null)
            {
                if (verifyAssignedCourier is null || !await verifyAssignedCourier(cancellationToken).ConfigureAwait(false)) return Rejected(request.OperationId, CourierCollectionUnassignedReason);
            }
            if (replay is not null)
            {
                // A replay still nudges pending local printing in the background without waiting
                // for it.
                if (_localPrint is not null)
                    _ = Task.Run(_localPrint.ResumeAsync);
                return new(true, HybridEdgeLocalCurrentPaymentDisposition.Accepted, AcceptedReason, replay.OperationId, replay.ReceiptId,
                    replay.LocalSequence, replay.ResultSha256, AppendResult: replay.AsExactDuplicate(), AcceptedResult: replay.ResultEvidence);
            }
            var policyRead = await _currentOrderStore.ReadPaymentPolicyAsync(actor.BusinessId, actor.NodeId, command.PaymentTypeStableSyncId, cancellationToken: cancellationToken).ConfigureAwait(false);
            Phase("policy");
            // A stale policy read yields ZeroOutput and any other unavailable read yields Refused.
            // Both fall back to the missing-policy reason when the read gives none.
            if (!policyRead.IsAvailable || policyRead.Current is not { } policySnapshot)
                return new(true, policyRead.IsStale ? HybridEdgeLocalCurrentPaymentDisposition.ZeroOutput : HybridEdgeLocalCurrentPaymentDisposition.Refused, policyRead.Reason ?? PaymentPolicyMissingReason, request.OperationId);
            // The policy snapshot must belong to the same business, node and payment type as the
            // actor and command.
            if (policySnapshot.BusinessId != actor.BusinessId || !string.Equals(policySnapshot.NodeId, actor.NodeId, StringComparison.Ordinal) ||
                !string.Equals(policySnapshot.PaymentTypeStableSyncId, command.PaymentTypeStableSyncId, StringComparison.Ordinal))
                return Rejected(request.OperationId, "local-current-payment-policy-binding-mismatch");
            var policy = policySnapshot.PaymentTypePolicy;
            // Outside courier collections, a policy that affects the cash drawer must come with a
            // cash command, and a cash command must come with such a policy. With refresh
            // requested the mismatch returns ZeroOutput. Otherwise only a refusal code is recorded
            // and processing continues.
            if (command.CourierCollection is null && policy.AffectsCashDrawer != (command.CommandType == "payment.cash-created"))
            {
                if (askPolicyRefreshOnDrawerMismatch)
                {
                    return new(true, HybridEdgeLocalCurrentPaymentDisposition.ZeroOutput, PaymentPolicyDrawerMismatchReason, request.OperationId);
                }
                HybridEdgeOperationRefusalCode.Record(DrawerPolicyMismatchRefusalCode);
            }
            var assignedRead = await _currentOrderStore.ReadAsync(actor.BusinessId, actor.NodeId, command.OrderStableSyncId, cancellationToken: cancellationToken).ConfigureAwait(false);
            Phase("order");
            var assignedCurrent = assignedRead.Current;
            long? advancedFromVersion = null;
            // The order may have moved past the expected version. For example, the command expects
            // 4 and the current revision is 6. If the journal shows only local workflow advances
            // from 4 to 6, the body is rebound to 6 and the command now expects 6.
            // advancedFromVersion keeps 4 for the append.
            if (assignedRead.IsAvailable && assignedCurrent is not null && assignedCurrent.Revision > command.ExpectedOrderVersion)
            {
                if (await _journal.HasOnlyLocalWorkflowAdvancesAsync(
                        assignedRead.Key,
                        command.ExpectedOrderVersion,
                        assignedCurrent.Revision,
                        cancellationToken,
                        command.PaidItems.IsEmpty).ConfigureAwait(false))
                {
                    advancedFromVersion = command.ExpectedOrderVersion;
                    var reboundBody = HybridEdgeLocalCurrentPaymentRevisionBinding.Bind(operationBody, assignedCurrent.Revision);
                    // The superseded body is wiped before the reference is replaced, because the
                    // finally block only zeroes the buffer held at exit.
                    CryptographicOperations.ZeroMemory(operationBody);
                    operationBody = reboundBody;
                    command = command with { ExpectedOrderVersion = assignedCurrent.Revision };
                }
            }
            // Set only for Delivery orders that still have an amount due above zero.
            var hasGatewayAuthorization = assignedCurrent is not null &&
                string.Equals(assignedCurrent.OrderType, "Delivery", StringComparison.Ordinal) &&
                assignedCurrent.AmountDue > 0m;
            // A default ImmutableArray cannot be enumerated, so an unread ledger counts as having
            // no customer-account, customer-credit or credit history.
            var existingPayments = assignedRead.PaymentLedger.IsDefault
                ? false
                : assignedRead.PaymentLedger.Any(static payment =>
                    string.Equals(payment.TenderCategory, "CustomerAccount", StringComparison.Ordinal) ||
                    string.Equals(payment.TenderCategory, "CustomerCredit", StringComparison.Ordinal) ||
                    string.Equals(payment.TenderCategory, "Credit", StringComparison.Ordinal));
            PosPaymentLocalCurrentCashState? cashState = null;
            var localCashClaim = command.CashClaim;
            // Cash payments need both a cash-state reader and a cash claim. A null state means it
            // could not be read and is returned as RetryExhausted.
            if (command.CourierCollection is null && command.CommandType == "payment.cash-created")
            {
                if (_cashStateReader is null || command.CashClaim is null)
                    return Rejected(request.OperationId, "local-current-cash-state-unavailable");
                cashState = await _cashStateReader.ReadAsync(actor.BusinessId, actor.NodeId, actor.DeviceId, actor.UserId, command.CashClaim, cancellationToken, protectedLease).ConfigureAwait(false);
                if (cashState is null)
                    return new(true, HybridEdgeLocalCurrentPaymentDisposition.RetryExhausted, "local-current-cash-state-unavailable", request.OperationId);
                // The claim is rebound to the live shift version and expected closing amount, so
                // the kernel checks against the current drawer state.
                localCashClaim = command.CashClaim with { CashShiftVersion = cashState.CashShiftVersion, ExpectedClosingAmount = cashState.ExpectedClosingAmount };
            }
            Phase("cash");
            // The command kind is CourierCollection whenever a courier collection is present,
            // otherwise Cash for cash-created commands, otherwise Manual.
            var runtimeRequest = new HybridEdgeLocalCurrentPaymentRuntimeRequest(
                actor.BusinessId, actor.NodeId, actor.DeviceId, actor.UserId, request.OperationId, request.IdempotencyKey,
                request.CreatedAtUtc!.Value, command.OrderStableSyncId, command.ExpectedOrderVersion, command.ExpectedOrderVersion,
                command.PaymentStableSyncId, command.PaymentTypeStableSyncId, command.Amount, command.CurrencyCode, command.PaidItems,
                command.CourierCollection is not null ? PosPaymentCreateLocalCurrentCommandKind.CourierCollection : command.CommandType == "payment.cash-created" ? PosPaymentCreateLocalCurrentCommandKind.Cash : PosPaymentCreateLocalCurrentCommandKind.Manual,
                policySnapshot.BusinessPolicy, policy, actor,
                // The local order snapshot carries no revenue center or customer; the kernel
                // treats null as unrestricted and anonymous.
                OrderRevenueCenterStableSyncId: null!,
                CustomerStableSyncId: null,
                HasCustomerOrOpenAccountLedgerHistory: existingPayments,
                IsCourierCollection: hasGatewayAuthorization,
                RequiresReceiptSideEffect: policy.PrintReceipt,
                CashRegisterClaim: localCashClaim,
                PrintReceipt: command.PrintReceipt,
                ValueLedgerKind: PosPaymentValueLedgerKind.None,
                CashState: cashState);

            // Preparation combines the request with the order read already done here, so the order
            // is not read again. A preparation that is not ready maps its own disposition and
            // gives no kernel result.
            var preparation = HybridEdgeLocalCurrentPaymentRuntimeAdapter.PrepareFromRead(runtimeRequest, assignedRead, cancellationToken);
            Phase("prepare");
            if (!preparation.IsReady || preparation.KernelInput is null)
                return new(true, HybridEdgeLocalCurrentPaymentRuntimeAdapter.MapPreparationDisposition(preparation.Disposition), preparation.Reason ?? "local-current-payment-not-ready", request.OperationId);
            var coreInput = preparation.KernelInput;
            var result = PosPaymentCreateKernel.EvaluateLocalCurrent(coreInput);
            Phase("kernel");
            // When a refresh is requested, a non-accepted kernel result caused by a payment-type
            // copy refusal returns ZeroOutput. The kernel result is attached so the caller can
            // inspect it.
            if (askPolicyRefreshOnTypeCopyRefusal && result.Disposition != PosPaymentCreateDisposition.Accepted && IsPaymentTypeCopyRefusal(result.RejectionCode))
                return new(true, HybridEdgeLocalCurrentPaymentDisposition.ZeroOutput, PaymentTypeCopyRefusalReason, request.OperationId, KernelResult: result);
            var outcome = await _runtimeAdapter.FinalizeAcceptedAsync(preparation, result, cancellationToken).ConfigureAwait(false);
            // Acceptance needs all four parts together: the accepted flag, a kernel result, an
            // accepted write and a transactional side effect.
            if (!outcome.IsAccepted || outcome.KernelResult is null || outcome.AcceptedWrite is null || outcome.TransactionalSideEffect is null)
                return new(true, outcome.Disposition, outcome.Reason ?? "local-current-payment-not-accepted", request.OperationId, KernelResult: outcome.KernelResult);
            Phase("finalize");
            if (_localPrint is not null && protectedLease is not null)
            {
                // The receipt is built from the post-payment view: the accepted snapshot with the
                // new ledger entries appended, and the ledger marked Known. It runs only when a
                // protected lease is present.
                var acceptedSnapshot = assignedRead with
                {
                    Current = outcome.AcceptedWrite.Snapshot,
                    PaymentLedger = assignedRead.PaymentLedger.AddRange(outcome.AcceptedWrite.PaymentLedger),
                    PaymentLedgerState = LocalCurrentOrderFactState.Known
                };
                outcome = outcome with { TransactionalSideEffect = await _localPrint.AttachPaymentReceiptAsync(protectedLease, request.OperationId, acceptedSnapshot, outcome.TransactionalSideEffect!, cancellationToken, command.CommandType).ConfigureAwait(false) };
            }
            Phase("print-intent");
            var resultEvidence = CreateLocalResultEvidence(
                outcome.KernelResult,
                outcome.AcceptedWrite.Snapshot);
            // The canonical bytes are stored in the journal. The uncanonical evidence object is
            // returned to the caller.
            canonicalResultEvidence = CreateCanonicalReversalResultEvidence(resultEvidence);
            // The append stores the kernel command hash, the result hash, the possibly rebound
            // body and advancedFromVersion. A conflict means nothing was committed, so ZeroOutput
            // is returned with the append result.
            var append = await _journal.AppendAcceptedAsync(new(
                actor.BusinessId, actor.NodeId, actor.DeviceId, actor.UserId, checked((int)actor.RoleVersion), request.OperationId,
                request.IdempotencyKey, command.CommandType, command.OrderStableSyncId, command.ExpectedOrderVersion,
                request.CreatedAtUtc!.Value, PosPaymentCreateKernel.ComputeLocalCurrentCommandSha256(coreInput),
                outcome.KernelResult.ResultSha256,
                operationBody,
                outcome.AcceptedWrite,
                outcome.TransactionalSideEffect!,
                canonicalResultEvidence,
                request.OperationalEnvelope,
                advancedFromVersion), cancellationToken).ConfigureAwait(false);
            Phase("commit");
            if (append.Outcome == HybridEdgeLocalCurrentPaymentJournalAppendOutcomeV1.Conflict)
                return new(
                    true,
                    HybridEdgeLocalCurrentPaymentDisposition.ZeroOutput,
                    "local-current-payment-journal-conflict",
                    request.OperationId, KernelResult: outcome.KernelResult, AppendResult: append);
            // Best-effort only: never await callbacks/printing before the accepted result is returned.
            if (_localPrint is not null)
                _ = Task.Run(_localPrint.ResumeAsync);

            return new(true, HybridEdgeLocalCurrentPaymentDisposition.Accepted, AcceptedReason, request.OperationId, append.ReceiptId, append.LocalSequence, append.ResultSha256, KernelResult: outcome.KernelResult, AppendResult: append, AcceptedResult: resultEvidence);
        }
        catch (HybridEdgeLocalCurrentCashRevisionChangedException)
        {
            // A cash revision change during processing is reported like an unreadable cash state.
            // The final positional argument is set to true only on this path.
            return new(true, HybridEdgeLocalCurrentPaymentDisposition.RetryExhausted, "local-current-cash-state-unavailable", request.OperationId, null, null, null, null, null, null, null, true);
        }
        finally
        {
            // Phase timings are logged only when diagnostics are enabled, and the write goes
            // through TryWrite.
            if (timings is not null)
                HybridEdgeReadDiagnostics.TryWrite(() => Serilog.Log.Information("Hybrid local payment phases: {Phases}", string.Join(", ", timings)));
            // Zeroing here covers every return and exception path. Buffers that were never
            // assigned are empty arrays.
            CryptographicOperations.ZeroMemory(operationBody);
            CryptographicOperations.ZeroMemory(canonicalResultEvidence);
        }
    }
}

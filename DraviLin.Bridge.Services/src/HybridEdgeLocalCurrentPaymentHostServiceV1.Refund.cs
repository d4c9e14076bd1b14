/*
 * Accepts a refund of an order payment on the local node and records it in the payment journal. It
 * parses the command, derives the reversal actor, and answers an exact replay straight from the
 * accepted journal. Otherwise it checks the refund against the current order, its source payment
 * and its payment history, derives the new status and balances, and, for drawer refunds, checks
 * the open cash shift. It then builds canonical result evidence, hashes the operation and result
 * payloads, and appends one journal entry that carries the order write and, when cash moves, a
 * combined order-and-drawer side effect. Most refusals come back as a disposition with a reason
 * string rather than an exception.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using DraviLin.Determinism;
using CanonicalJsonV1 = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Local-current payment acceptance for the already authenticated onsite Edge
/// cashier only. The transport supplies thumbprint-bound identity, role witness,
/// request hashes, and exact command context; cloud sessions and online-only
/// payment orders remain fail-closed.
/// </summary>
internal sealed partial class HybridEdgeLocalCurrentPaymentHostServiceV1
{
    /// <summary>
    /// The lease may be null, but a refund that affects the cash drawer then returns
    /// RequiresOnline. Identity, operation id, idempotency key and creation time all come from the
    /// request, and CreatedAtUtc must be set because `.Value` is read on it throughout.
    /// </summary>
    public async Task<HybridEdgeLocalCurrentPaymentHostResult> TryAcceptRefundAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The extra `refund is null` test means a parser that reports success without producing a
        // command is still rejected as an invalid body.
        if (!HybridEdgePosPaymentRefundCommandParser.TryParse(request, out var refund) ||
            refund is null)
        {
            return Rejected(
                request.OperationId,
                "local-current-payment-refund-body-invalid");
        }
        // The actor supplies the business, node, device, user and role version that key both the
        // replay lookup and the append, so nothing below runs without one.
        if (!TryCreateReversalActor(
                request,
                protectedLease,
                out var reversalActor,
                out var reversalReason))
        {
            return Rejected(request.OperationId, reversalReason);
        }
        if (refund.CustomerFinancialMutation is not null)
        {
            // The reversal journal is accepted together with additive customer
            // ledger entries by a later persistence contract. Never record only
            // the drawer movement while the open ledger is still unchanged.
            return new HybridEdgeLocalCurrentPaymentHostResult(
                true,
                HybridEdgeLocalCurrentPaymentDisposition.RequiresOnline,
                "local-current-payment-refund-customer-ledger-online-only",
                request.OperationId,
                KnownNotCommitted: true);
        }

        // Both buffers start as empty arrays so the finally block can zero them even when
        // serialization or an early return happens before they are assigned.
        var operationPayload = Array.Empty<byte>();
        var resultPayload = Array.Empty<byte>();
        try
        {
            // These canonical bytes serve as the replay lookup key, are hashed into operationSha
            // and are stored with the appended entry.
            operationPayload = request.OperationalEnvelope.GetCanonicalJsonUtf8();
            // The lookup matches on the full actor identity, operation id, idempotency key,
            // operation type, order, expected version, creation time and payload. The checked cast
            // throws OverflowException for a role version above int.MaxValue.
            var existing = await _journal.ReadAcceptedAsync(
                new HybridEdgeLocalCurrentPaymentJournalAcceptedLookupRequestV1(
                    reversalActor.BusinessId,
                    reversalActor.NodeId,
                    reversalActor.DeviceId,
                    reversalActor.UserId,
                    checked((int)reversalActor.RoleVersion),
                    request.OperationId,
                    request.IdempotencyKey,
                    "payment.refunded",
                    refund.OrderStableSyncId,
                    refund.ExpectedOrderVersion,
                    request.CreatedAtUtc!.Value,
                    operationPayload),
                cancellationToken).ConfigureAwait(false);
            // A hit means this exact operation was already accepted. The stored receipt, sequence
            // and result hash are returned, and the append result is marked as an exact duplicate,
            // so no order, ledger or drawer write happens again.
            if (existing is not null)
            {
                TryCreateRefundAcceptedResponseResult(existing, out var refundResponse);
                return new HybridEdgeLocalCurrentPaymentHostResult(
                    true,
                    HybridEdgeLocalCurrentPaymentDisposition.Accepted,
                    "edge_pos_payment_refund_command_accepted",
                    existing.OperationId,
                    existing.ReceiptId,
                    existing.LocalSequence,
                    existing.ResultSha256,
                    AppendResult: existing.AsExactDuplicate(),
                    AcceptedResponseResult: refundResponse);
            }

            // The order is read by business, node and order sync id, and the same `current`
            // snapshot feeds the fact-state checks, source lookup, unit release and write key
            // below.
            var current = await _currentOrderStore.ReadAsync(
                reversalActor.BusinessId,
                reversalActor.NodeId,
                refund.OrderStableSyncId,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // A stale snapshot maps to Conflict and any other unavailability maps to Unavailable.
            // The store's own reason is preferred over the default missing-order reason.
            if (!current.IsAvailable || current.Current is not { } order)
            {
                return new HybridEdgeLocalCurrentPaymentHostResult(
                    true,
                    current.IsStale
                        ? HybridEdgeLocalCurrentPaymentDisposition.Conflict
                        : HybridEdgeLocalCurrentPaymentDisposition.Unavailable,
                    current.Reason ?? "local-current-payment-refund-order-missing",
                    request.OperationId);
            }
            // This is an optimistic concurrency check. For example, a command built against
            // revision 7 while the order is at revision 8 returns Conflict and states that nothing
            // was committed.
            if (order.Revision != refund.ExpectedOrderVersion)
            {
                return new HybridEdgeLocalCurrentPaymentHostResult(
                    true,
                    HybridEdgeLocalCurrentPaymentDisposition.Conflict,
                    RefundVersionStaleReason,
                    request.OperationId,
                    KnownNotCommitted: true);
            }
            // Without a Known payment ledger, the remaining capacity and totals below cannot be
            // trusted locally. An empty store reason falls back to the generic incomplete-facts
            // reason.
            if (current.PaymentLedgerState != LocalCurrentOrderFactState.Known)
            {
                return new HybridEdgeLocalCurrentPaymentHostResult(
                    true,
                    HybridEdgeLocalCurrentPaymentDisposition.RequiresOnline,
                    current.Reason is { Length: > 0 } incompleteReason
                        ? incompleteReason
                        : "local-current-facts-incomplete",
                    request.OperationId,
                    KnownNotCommitted: true);
            }
            var source = await ReadLocalRefundSourceAsync(
                    reversalActor.BusinessId,
                    reversalActor.NodeId,
                    refund.PaymentSourceOperationId,
                    current,
                    cancellationToken)
                .ConfigureAwait(false);
            // Every descriptive field of the command must equal the locally recorded source
            // payment. A mismatch is a Rejected body, unlike a revision or capacity miss, which is
            // a retryable Conflict.
            if (source is null ||
                source.OriginalPaymentReceiptId != refund.OriginalPaymentReceiptId ||
                source.OriginalPaymentResultSha256 != refund.OriginalPaymentResultSha256 ||
                source.PaymentTypeStableSyncId != refund.PaymentTypeStableSyncId ||
                source.AffectsCashDrawer != refund.AffectsCashDrawer)
            {
                return Rejected(
                    request.OperationId,
                    "local-current-payment-refund-source-invalid");
            }
            // For example, a source with 40.00 of remaining return capacity and a request for
            // 50.00 gives Conflict with the stale-version reason, as does a payment revision
            // mismatch.
            if (source.ExpectedPaymentRevision != refund.ExpectedPaymentRevision ||
                refund.RequestedAmount > source.RemainingReturnCapacity)
            {
                return new HybridEdgeLocalCurrentPaymentHostResult(
                    true,
                    HybridEdgeLocalCurrentPaymentDisposition.Conflict,
                    RefundVersionStaleReason,
                    request.OperationId,
                    KnownNotCommitted: true);
            }
            var refundAmount = refund.RequestedAmount;
            // The exact payment history yields the totals of earlier returns and refunds that the
            // status and balance math below depends on.
            var history = await _currentOrderStore.ReadExactPaymentHistoryAsync(
                    reversalActor.BusinessId,
                    reversalActor.NodeId,
                    refund.OrderStableSyncId,
                    cancellationToken)
                .ConfigureAwait(false);
            // A missing history or unreadable totals returns RequiresOnline without the
            // KnownNotCommitted flag.
            if (history is null || !TryReadOrderReturnTotals(
                    history,
                    out var previousReturnsTotal,
                    out var previousRefundsTotal))
            {
                return new HybridEdgeLocalCurrentPaymentHostResult(
                    true,
                    HybridEdgeLocalCurrentPaymentDisposition.RequiresOnline,
                    "local-current-payment-refund-history-incomplete",
                    request.OperationId);
            }
            // This refund is added to earlier refunds, so 30.00 already refunded plus 20.00 now
            // gives a components total of 50.00, passed through Money.
            var componentsTotal = Money(previousRefundsTotal + refundAmount);
            PaymentRefundOpenOrderTransitionV1? orderTransition = null;
            try
            {
                // A transition is built only when the command asks to keep the order open. Its
                // InvalidDataException on inconsistent balances is turned into RequiresOnline with
                // a balance-invalid reason.
                orderTransition = refund.PreserveOpenOrder
                    ? PaymentRefundOpenOrderTransitionV1.Create(
                        order.Status,
                        order.FinalAmount,
                        order.AmountDue,
                        previousReturnsTotal,
                        componentsTotal)
                    : null;
            }
            catch (InvalidDataException)
            {
                return new HybridEdgeLocalCurrentPaymentHostResult(
                    true,
                    HybridEdgeLocalCurrentPaymentDisposition.RequiresOnline,
                    "local-current-payment-refund-balance-invalid",
                    request.OperationId);
            }
            // With a transition, its status is used; otherwise the settled status is derived from
            // earlier returns and the new refund total.
            var settledStatus = orderTransition?.Status ??
                                PaymentRefundOpenOrderTransitionV1.SettledStatus(
                                    previousReturnsTotal,
                                    componentsTotal);
            // The refusal check compares the order's current status and amount due with the target
            // status. Any non-null reason blocks the refund locally.
            var statusRefusal = PaymentRefundOpenOrderTransitionV1.Refusal(
                order.Status,
                order.AmountDue,
                settledStatus);
            if (statusRefusal is not null)
            {
                return new HybridEdgeLocalCurrentPaymentHostResult(
                    true,
                    HybridEdgeLocalCurrentPaymentDisposition.RequiresOnline,
                    statusRefusal,
                    request.OperationId,
                    KnownNotCommitted: true);
            }
            // The new order snapshot advances the revision by exactly one, and the checked add
            // throws on overflow. AmountPaid and AmountDue change only on the open-order path.
            // Both ledger states become Known and the migration flag is cleared.
            var changedOrder = order with
            {
                Revision = checked(order.Revision + 1L),
                Status = settledStatus,
                AmountPaid = orderTransition?.AmountPaid ?? order.AmountPaid,
                AmountDue = orderTransition?.AmountDue ?? order.AmountDue,
                PaymentLedgerState = LocalCurrentOrderFactState.Known,
                RefundLedgerState = LocalCurrentOrderFactState.Known,
                MigrationPending = false,
            };

            // The cash state stays null for refunds that leave the drawer untouched. That null
            // later suppresses the cash evidence and the drawer side effect.
            PosPaymentLocalCurrentCashState? cashState = null;
            if (refund.AffectsCashDrawer)
            {
                // Drawer refunds need both a cash state reader and the protected lease used to
                // read the shift.
                if (_cashStateReader is null || protectedLease is null)
                {
                    return new HybridEdgeLocalCurrentPaymentHostResult(
                        true,
                        HybridEdgeLocalCurrentPaymentDisposition.RequiresOnline,
                        "local-current-payment-refund-cash-state-unavailable",
                        request.OperationId,
                        KnownNotCommitted: true);
                }
                if (_cashStateReader is HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1
                    availabilityGate)
                {
                    // A lockless availability capability must never be treated
                    // as exclusive authority over the cash aggregate.
                    await availabilityGate
                        .PrepareOrderRefundCashAsync(
                            protectedLease,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                // The shift is read only after the optional preparation step, and a missing or
                // closed shift returns RequiresOnline.
                cashState = await _cashStateReader.ReadCurrentAsync(
                        protectedLease,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (cashState is null || !cashState.IsOpen)
                {
                    return new HybridEdgeLocalCurrentPaymentHostResult(
                        true,
                        HybridEdgeLocalCurrentPaymentDisposition.RequiresOnline,
                        "local-current-payment-refund-cash-state-unavailable",
                        request.OperationId,
                        KnownNotCommitted: true);
                }
                if (await _journal.HasCloudRejectedCashMovementAsync(
                        reversalActor.BusinessId,
                        reversalActor.NodeId,
                        cashState.CashShiftStableSyncId,
                        cancellationToken,
                        request.OperationId).ConfigureAwait(false))
                {
                    // Online reconciliation deliberately fences the complete
                    // drawer aggregate. A payment reversal contributes the same
                    // cash dimension as a drawer movement, so a cloud-rejected
                    // correction must block it as well, including a physically
                    // mixed sequence whose latest ordinary movement acceptance
                    // would otherwise make the latest sync succeed.
                    return new HybridEdgeLocalCurrentPaymentHostResult(
                        true,
                        HybridEdgeLocalCurrentPaymentDisposition.RequiresOnline,
                        CloudRejectedCashShiftOnlineOnlyReason,
                        request.OperationId,
                        KnownNotCommitted: true);
                }
                // For example, a drawer expected to close at 15.00 cannot pay out a 20.00 refund,
                // so the request goes online.
                if (cashState.ExpectedClosingAmount < refundAmount)
                {
                    return new HybridEdgeLocalCurrentPaymentHostResult(
                        true,
                        HybridEdgeLocalCurrentPaymentDisposition.RequiresOnline,
                        RefundCashInsufficientReason,
                        request.OperationId,
                        KnownNotCommitted: true);
                }
            }

            // The cash evidence records the shift version with the drawer amount before and after.
            // For example, 100.00 minus a 20.00 refund records 80.00.
            var cashEvidence = cashState is null
                ? null
                : new HybridEdgeLocalCurrentCashResultEvidenceV1(
                    cashState.CashShiftVersion,
                    cashState.ExpectedClosingAmount,
                    Money(cashState.ExpectedClosingAmount - refundAmount));
            // The evidence carries the changed order's status, revision and amounts. The shift
            // sync id is included only when it passes IsCanonicalGuid and is otherwise null.
            var refundEvidence = new HybridEdgeLocalCurrentPaymentRefundResultEvidenceV1(
                changedOrder.Status,
                changedOrder.Revision,
                changedOrder.AmountPaid,
                changedOrder.AmountDue,
                changedOrder.FinalAmount,
                refundAmount,
                refund.PaymentSourceOperationId,
                cashEvidence,
                CashShiftSyncId: IsCanonicalGuid(cashState?.CashShiftStableSyncId)
                    ? cashState!.CashShiftStableSyncId
                    : null);
            // The serialized evidence is hashed into resultSha. That hash is then stamped on the
            // allocation, the ledger fact, the order write, the cash binding and the journal
            // append, so all of them refer to one result.
            resultPayload = CreateCanonicalReversalResultEvidence(refundEvidence);
            var operationSha = CanonicalJsonV1.ComputeSha256Hex(operationPayload);
            var resultSha = CanonicalJsonV1.ComputeSha256Hex(resultPayload);
            // The allocation receipt id is a deterministic UUID built from the operation id and
            // the source operation id, so the same pair always yields the same id in "D"
            // (hyphenated) form.
            var allocationReceiptId = DeterministicUuidV8.Create(
                    "pos.payment-refund.local-current.allocation.v1",
                    DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
                    {
                        operationId = request.OperationId,
                        paymentSourceOperationId = refund.PaymentSourceOperationId,
                    })).CanonicalUtf8.AsSpan())
                .ToString("D");
            // The allocation assigns the whole refund amount to the single source payment
            // identified by its stable sync id.
            var paymentAllocation = new LocalCurrentOrderRefundPaymentAllocationFact(
                allocationReceiptId,
                request.OperationId,
                source.PaymentStableSyncId,
                refundAmount,
                request.CreatedAtUtc!.Value,
                "local-operation",
                request.OperationId,
                null,
                resultSha);
            // The operation id fills both leading identifiers of the ledger fact. The fact also
            // carries the idempotency key, resultSha and a one-element allocation list.
            var ledgerFact = new LocalCurrentOrderRefundLedgerFact(
                request.OperationId,
                request.OperationId,
                refund.PaymentSourceOperationId,
                refundAmount,
                "TRY",
                "Accepted",
                request.CreatedAtUtc.Value,
                refund.Reason,
                request.IdempotencyKey,
                resultSha,
                "local-operation",
                null,
                null,
                LocalCurrentOrderRefundKind.Payment,
                ImmutableArray.Create(paymentAllocation),
                default);
            // `== true` treats a missing releaser as unsupported, so units are released only on
            // the open-order path and only for businesses the releaser supports.
            if (orderTransition is not null && _refundUnitRelease?.IsSupported(reversalActor.BusinessId) == true)
            {
                // A refunded order payment returns its settlement units with it
                // in one accepted local write. An exact retry is read from the
                // replay journal above and therefore never repeats this release.
                changedOrder = changedOrder with
                {
                    Items = ReleaseRefundedPaymentUnits(
                        current,
                        ledgerFact,
                        source.PaymentStableSyncId,
                        order),
                };
            }
            // The write expects the pre-change revision, adds no payment ledger facts, adds
            // exactly one refund ledger fact and uses default stock movement references.
            var changedWrite = new LocalCurrentOrderAcceptedWrite(
                current.Key,
                order.Revision,
                changedOrder,
                resultSha,
                ImmutableArray<LocalCurrentOrderPaymentLedgerFact>.Empty,
                ImmutableArray.Create(ledgerFact),
                default(ImmutableArray<LocalCurrentOrderStockMovementReference>));
            // This order-only side effect is used as is for non-drawer refunds and is wrapped with
            // the drawer side effect otherwise.
            var paymentSideEffect = _currentOrderStore.CreateApplyAcceptedLocalCurrentTransactionalSideEffectV1(changedWrite);
            IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1? cashSideEffect;
            if (cashState is not null)
            {
                try
                {
                    // A null CashMovementFactory leaves cashSideEffect null, which the check below
                    // turns into RequiresOnline. Only the exact insufficient-cash message is
                    // caught here; any other InvalidDataException propagates.
                    cashSideEffect = CashMovementFactory?.CreateLocalRefund(new HybridEdgeLocalCurrentRefundCashBinding(
                            reversalActor.BusinessId,
                            reversalActor.NodeId,
                            request.OperationId,
                            request.IdempotencyKey!,
                            refund.PaymentSourceOperationId,
                            refund.OrderStableSyncId,
                            cashState,
                            refundAmount,
                            source.CapturedAmount,
                            resultSha,
                            request.CreatedAtUtc!.Value,
                            refund.ExpectedOrderVersion));
                }
                catch (InvalidDataException error) when (error.Message ==
                    "The open local drawer holds less cash than the refund gives back.")
                {
                    return new HybridEdgeLocalCurrentPaymentHostResult(
                        true,
                        HybridEdgeLocalCurrentPaymentDisposition.RequiresOnline,
                        RefundCashInsufficientReason,
                        request.OperationId,
                        KnownNotCommitted: true);
                }
                if (cashSideEffect is null)
                {
                    return new HybridEdgeLocalCurrentPaymentHostResult(
                        true,
                        HybridEdgeLocalCurrentPaymentDisposition.RequiresOnline,
                        "local-current-payment-refund-cash-side-effect-unavailable",
                        request.OperationId,
                        KnownNotCommitted: true);
                }
                // The append receives a single side effect that carries both the order change and
                // the drawer movement.
                paymentSideEffect = new CompositeLocalCurrentSideEffect(paymentSideEffect, cashSideEffect);
            }
            // The append repeats the replay key fields and adds both hashes, both payloads, the
            // order write, the side effect and the original envelope. IdempotencyKey must be
            // non-null here.
            var append = await _journal.AppendAcceptedAsync(
                new HybridEdgeLocalCurrentPaymentJournalAppendRequestV1(
                    reversalActor.BusinessId,
                    reversalActor.NodeId,
                    reversalActor.DeviceId,
                    reversalActor.UserId,
                    checked((int)reversalActor.RoleVersion),
                    request.OperationId,
                    request.IdempotencyKey!,
                    "payment.refunded",
                    refund.OrderStableSyncId,
                    refund.ExpectedOrderVersion,
                    request.CreatedAtUtc!.Value,
                    operationSha,
                    resultSha,
                    operationPayload,
                    changedWrite,
                    paymentSideEffect,
                    resultPayload,
                    request.OperationalEnvelope),
                cancellationToken).ConfigureAwait(false);
            // A journal conflict keeps the append result for the caller but does not claim that
            // nothing was committed.
            if (append.Outcome == HybridEdgeLocalCurrentPaymentJournalAppendOutcomeV1.Conflict)
            {
                return new HybridEdgeLocalCurrentPaymentHostResult(
                    true,
                    HybridEdgeLocalCurrentPaymentDisposition.Conflict,
                    "local-current-payment-refund-journal-conflict",
                    request.OperationId,
                    AppendResult: append);
            }
            // On success, the receipt, sequence and hash come from the append, and the response is
            // built from the same evidence that was hashed together with the order's change
            // amount.
            return new HybridEdgeLocalCurrentPaymentHostResult(
                true,
                HybridEdgeLocalCurrentPaymentDisposition.Accepted,
                "edge_pos_payment_refund_command_accepted",
                request.OperationId,
                append.ReceiptId,
                append.LocalSequence,
                append.ResultSha256,
                AppendResult: append,
                AcceptedResponseResult: CreateLocalRefundResponseResult(
                    refundEvidence,
                    changedOrder.ChangeAmount));
        }
        catch (HybridEdgeLocalCurrentCashRevisionChangedException)
        {
            // A drawer write for another operation advanced the aggregate
            // before this payment returned from a best-effort preflight read.
            // Serialize retryable shared state as online-only rather than
            // failing the request or, worse, emitting a false local refund
            // result. An exact idempotent retry can reconcile the loser.
            return new HybridEdgeLocalCurrentPaymentHostResult(
                true,
                HybridEdgeLocalCurrentPaymentDisposition.RequiresOnline,
                "local-current-cash-state-unavailable",
                request.OperationId,
                KnownNotCommitted: true);
        }
        finally
        {
            // Never leave serialized command content or a protected result in
            // managed memory after the bounded append returns or fails.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(operationPayload);
            // On the early returns before evidence is built, resultPayload is still the empty
            // array, so zeroing it does nothing there.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(resultPayload);
        }
    }
}

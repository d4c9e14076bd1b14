/*
 * Accepts a payment reversal on the local edge node by checking it against the locally held order,
 * payment policy, payment history and, when the drawer is involved, cash state. The path runs from
 * parse and actor checks, through a journal lookup for an earlier acceptance, to store reads and
 * then PosPaymentReversalKernel. Every refusal becomes a HybridEdgeLocalCurrentPaymentHostResult
 * with a disposition and reason. An accepted kernel result becomes an order write plus an optional
 * cash side effect, appended to the journal together with canonical result evidence. Temporary
 * byte buffers for the envelope and evidence are zeroed whatever the exit path.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeLocalCurrentPaymentHostServiceV1
{
    /// <summary>
    /// Returns a host result for every outcome rather than throwing for business refusals; only
    /// HybridEdgeLocalCurrentCashRevisionChangedException is caught, so other exceptions, such as
    /// an overflow from the checked role-version casts, propagate after the buffers are zeroed.
    /// </summary>
    private async Task<HybridEdgeLocalCurrentPaymentHostResult> TryAcceptReversalAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? protectedLease,
        bool askPolicyRefreshOnTypeCopyRefusal,
        CancellationToken cancellationToken)
    {
        // The payload must both parse and be non-null; either failure is a plain rejection before
        // any store or journal access.
        if (!HybridEdgePosPaymentReversalCommandParser.TryParse(request, out var payload) || payload is null)
        {
            return Rejected(request.OperationId, "local-current-payment-reversal-body-invalid");
        }
        // The actor carries the business, node, device, user, role version and lease identifiers
        // used for every later read and for the kernel context, so nothing is read before it is
        // built.
        if (!TryCreateReversalActor(request, protectedLease, out PosPaymentReversalLocalCurrentActor actor, out string actorReason))
        {
            return Rejected(request.OperationId, actorReason);
        }
        // Any customer ledger change attached to the reversal is refused outright, because this
        // path only handles reversals without a customer financial mutation.
        if (payload.CustomerFinancialMutation is not null)
        {
            return Rejected(request.OperationId, "local-current-payment-reversal-customer-ledger-unsupported");
        }

        // Both buffers start as empty arrays so the finally block can zero them safely even if an
        // exception occurs before they are assigned.
        byte[] operationalEnvelopeBytes = Array.Empty<byte>();
        byte[] reversalResultEvidenceBytes = Array.Empty<byte>();
        try
        {
        operationalEnvelopeBytes = request.OperationalEnvelope.GetCanonicalJsonUtf8();
        // The journal is checked first so a replayed operation returns its stored receipt,
        // sequence and result hash instead of being evaluated again against state it may already
        // have changed.
        HybridEdgeLocalCurrentPaymentJournalAcceptedLookupResultV1? journalLookup =
            await _journal.ReadAcceptedAsync(new HybridEdgeLocalCurrentPaymentJournalAcceptedLookupRequestV1(
                actor.BusinessId,
                actor.NodeId,
                actor.DeviceId,
                actor.UserId,
                checked((int)actor.RoleVersion),
                request.OperationId,
                request.IdempotencyKey,
                "payment.reversed",
                payload.OrderStableSyncId,
                payload.ExpectedOrderVersion,
                request.CreatedAtUtc.Value,
                operationalEnvelopeBytes),
            cancellationToken).ConfigureAwait(false);
        if (journalLookup is not null)
        {
            // The Try outcome is not checked; whatever response object it writes, possibly null,
            // is passed through with the replayed acceptance.
            TryCreateReversalAcceptedResponseResult(journalLookup, out object? acceptedResponseResult);
            // AsExactDuplicate marks the append result as a replay of an existing entry rather
            // than a new write.
            return new HybridEdgeLocalCurrentPaymentHostResult(
                true,
                HybridEdgeLocalCurrentPaymentDisposition.Accepted,
                "edge_pos_payment_refund_command_accepted",
                journalLookup.OperationId,
                journalLookup.ReceiptId,
                journalLookup.LocalSequence,
                journalLookup.ResultSha256,
                AppendResult: journalLookup.AsExactDuplicate(),
                AcceptedResponseResult: acceptedResponseResult);
        }

        LocalCurrentOrderPaymentPolicyReadResult policyRead = await _currentOrderStore.ReadPaymentPolicyAsync(
            actor.BusinessId,
            actor.NodeId,
            payload.PaymentTypeStableSyncId,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // An absent policy is Stale when the store says its copy is stale and RetryableUnavailable
        // otherwise; the store's reason is used when present, else the fixed missing-policy
        // reason.
        if (!policyRead.IsAvailable || policyRead.Current is null)
        {
            return new HybridEdgeLocalCurrentPaymentHostResult(
                true,
                policyRead.IsStale
                    ? HybridEdgeLocalCurrentPaymentDisposition.Stale
                    : HybridEdgeLocalCurrentPaymentDisposition.RetryableUnavailable,
                policyRead.Reason ?? "local-current-payment-reversal-policy-missing",
                request.OperationId);
        }
        // The stored payment type policy must correspond to the payload before its settings are
        // trusted for the kernel input.
        if (!PaymentTypeMatchesPayload(policyRead.Current.PaymentTypePolicy, payload))
        {
            return Rejected(request.OperationId, "local-current-payment-reversal-policy-binding-mismatch");
        }

        LocalCurrentOrderReadResult orderRead = await _currentOrderStore.ReadAsync(
            actor.BusinessId, actor.NodeId, payload.OrderStableSyncId, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Same split as the policy read: a stale order copy gives Stale, any other unavailability
        // gives RetryableUnavailable.
        if (!orderRead.IsAvailable || orderRead.Current is null)
        {
            return new HybridEdgeLocalCurrentPaymentHostResult(
                true,
                orderRead.IsStale
                    ? HybridEdgeLocalCurrentPaymentDisposition.Stale
                    : HybridEdgeLocalCurrentPaymentDisposition.RetryableUnavailable,
                orderRead.Reason ?? "local-current-payment-reversal-order-missing",
                request.OperationId);
        }
        // Optimistic version check; for example, a payload expecting revision 7 against a stored
        // revision 8 is reported Stale and nothing else is read.
        if (orderRead.Current.Revision != payload.ExpectedOrderVersion)
        {
            return new HybridEdgeLocalCurrentPaymentHostResult(
                true,
                HybridEdgeLocalCurrentPaymentDisposition.Stale,
                "local-current-payment-reversal-order-version-stale",
                request.OperationId);
        }
        // Any positive discount, even 0.01, makes the reversal unsupported locally;
        // KnownNotCommitted tells the caller nothing was written.
        if (orderRead.Current.DiscountAmount > 0m)
        {
            return new HybridEdgeLocalCurrentPaymentHostResult(
                true,
                HybridEdgeLocalCurrentPaymentDisposition.Unsupported,
                DiscountedOrderReversalOnlineOnlyReason,
                request.OperationId,
                KnownNotCommitted: true);
        }
        // Projects the order into kernel evidence, remaining paid and change amounts, invoice
        // facts and canonical lines for the payload currency; on failure the returned facts string
        // becomes the unsupported reason.
        if (!HybridEdgeLocalCurrentPaymentRuntimeAdapter.TryProjectLocalCurrentFacts(
                orderRead,
                payload.CurrencyCode,
                out var orderEvidence,
                out var currentRemainingPaid,
                out var currentRemainingChange,
                out var invoiceFact,
                out var currentCanonicalLines,
                out string facts) || orderEvidence is null)
        {
            return new HybridEdgeLocalCurrentPaymentHostResult(
                true,
                HybridEdgeLocalCurrentPaymentDisposition.Unsupported,
                facts,
                request.OperationId);
        }
        LocalCurrentExactPaymentHistory exactPaymentHistory = await _currentOrderStore
            .ReadExactPaymentHistoryAsync(actor.BusinessId, actor.NodeId, payload.OrderStableSyncId, cancellationToken)
            .ConfigureAwait(false);
        // The source payment being reversed must be located in the exact payment history; when it
        // cannot be, the failure text becomes the rejection reason unless the legacy case below
        // applies.
        if (!TryResolveReversalSourceEvidence(
                orderRead,
                exactPaymentHistory,
                payload,
                out PosPaymentReversalLocalCurrentSourceEvidence? sourceEvidence,
                out string facts2) || sourceEvidence is null)
        {
            // A historical transport receipt must not be interpreted as if the
            // operation id had entered the current PosKernel journal.
            if (HasLegacyHybridEdgeJournalReceipt(payload))
            {
                // NotHandled differs from a rejection: this host gives no verdict on a payload
                // that carries a legacy receipt.
                return NotHandled();
            }

            return Rejected(request.OperationId, facts2);
        }

        // Both stay null for reversals that do not touch the cash drawer, and the kernel input
        // receives them as null.
        PosPaymentLocalCurrentCashState? cashState = null;
        PosCashRegisterClaim? cashClaim = null;
        // A drawer-affecting reversal needs both a cash state reader and a cash claim in the
        // payload; lacking either is a rejection.
        if (payload.AffectsCashDrawer)
        {
            if (_cashStateReader is null || payload.CashClaim is null)
            {
                return Rejected(request.OperationId, "local-current-payment-reversal-cash-state-unavailable");
            }

            cashClaim = new PosCashRegisterClaim(
                payload.CashClaim.RegisterSyncId,
                payload.CashClaim.CashShiftSyncId,
                payload.CashClaim.RegisterEpoch,
                payload.CashClaim.CashShiftVersion,
                payload.CashClaim.ExpectedClosingAmount);

            // If the journal already holds a cash movement for this shift that the cloud rejected,
            // the reversal is left to the online path and reported as not committed.
            if (await _journal.HasCloudRejectedCashMovementAsync(
                    actor.BusinessId,
                    actor.NodeId,
                    payload.CashClaim.CashShiftSyncId,
                    cancellationToken,
                    request.OperationId)
                .ConfigureAwait(false))
            {
                return new HybridEdgeLocalCurrentPaymentHostResult(
                    true,
                    HybridEdgeLocalCurrentPaymentDisposition.Unsupported,
                    CloudRejectedCashShiftOnlineOnlyReason,
                    request.OperationId,
                    KnownNotCommitted: true);
            }

            // The cash state is read against the claimed register, shift, epoch, version and
            // expected closing amount; a null result means the claim could not be matched locally.
            cashState = await _cashStateReader.ReadAsync(
                actor.BusinessId,
                actor.NodeId,
                actor.DeviceId,
                actor.UserId,
                cashClaim,
                cancellationToken,
                protectedLease).ConfigureAwait(false);
            if (cashState is null)
            {
                return new HybridEdgeLocalCurrentPaymentHostResult(
                    true,
                    HybridEdgeLocalCurrentPaymentDisposition.Unsupported,
                    "local-current-payment-reversal-cash-state-unavailable",
                    request.OperationId);
            }
        }

        // Fixed engine, contract and snapshot version strings identify which kernel rules and
        // formats produced the result; BranchId is left null on this path.
        var context = new PosKernelExecutionContext(
            BusinessId: actor.BusinessId,
            BranchId: null,
            NodeId: actor.NodeId,
            DeviceId: actor.DeviceId,
            UserId: actor.UserId,
            EngineVersion: "pos-payment-reversal-kernel-v2",
            ContractVersion: "payment-reversed-v1",
            SnapshotVersion: "payment-reversal-snapshot-v1",
            OperationId: request.OperationId,
            IdempotencyKey: request.IdempotencyKey,
            CreatedAtUtc: request.CreatedAtUtc.Value,
            Policy: policyRead.Current.BusinessPolicy,
            UserScopeSha256: actor.UserScopeSha256,
            RoleVersion: actor.RoleVersion);

        var command = new PosPaymentReversalCommand(
            payload.OrderStableSyncId,
            payload.ExpectedOrderVersion,
            payload.PaymentSourceOperationId,
            payload.PaymentTypeStableSyncId,
            payload.Amount,
            payload.CurrencyCode,
            payload.Reason,
            actor.PermissionLeaseId,
            actor.AuthorizationFencingEpoch);

        // The policy is copied with AffectsCashDrawer taken from the payload, so the kernel sees
        // the drawer choice the request made rather than the stored default.
        var input = new PosPaymentReversalLocalCurrentInput(
            context,
            command,
            orderEvidence,
            policyRead.Current.PaymentTypePolicy with { AffectsCashDrawer = payload.AffectsCashDrawer },
            actor,
            payload.ExpectedOrderVersion,
            orderRead.Current.Revision,
            currentRemainingPaid,
            currentRemainingChange,
            invoiceFact,
            sourceEvidence,
            HasCustomerOrOpenAccountLedgerHistory(orderRead),
            IsCourierCollection(orderRead.Current),
            currentCanonicalLines,
            cashClaim,
            cashState);

        PosPaymentReversalLocalCurrentResult result = PosPaymentReversalKernel.EvaluateLocalCurrent(input);
        // Only when the caller asks for it, a kernel refusal that matches the payment-type copy
        // refusal is reported as Stale with its own reason instead of falling through to
        // Unsupported.
        if (askPolicyRefreshOnTypeCopyRefusal &&
            !result.IsAccepted &&
            IsReversalPaymentTypeCopyRefusal(result.KernelResult.RejectionCode, policyRead.Current.PaymentTypePolicy))
        {
            return new HybridEdgeLocalCurrentPaymentHostResult(
                true,
                HybridEdgeLocalCurrentPaymentDisposition.Stale,
                PaymentTypeCopyRefusalReason,
                request.OperationId);
        }
        // Acceptance also requires a result hash, a resulting order and exactly one reversal
        // intent; zero or several intents are treated as unsupported, using the kernel's rejection
        // code when it gave one.
        if (!result.IsAccepted ||
            result.KernelResult.ResultSha256 is not { } resultSha256 ||
            result.ResultingOrder is null ||
            result.KernelResult.ReversalIntents.Length != 1)
        {
            return new HybridEdgeLocalCurrentPaymentHostResult(
                true,
                HybridEdgeLocalCurrentPaymentDisposition.Unsupported,
                result.KernelResult.RejectionCode ?? "local-current-payment-reversal-not-accepted",
                request.OperationId);
        }
        // Builds the order write from the kernel output and the hash; failure reports its reason
        // as unsupported before anything is appended.
        if (!TryBuildReversalAcceptedWrite(input, orderRead, result, resultSha256, out LocalCurrentOrderAcceptedWrite? acceptedWrite, out string acceptedReason) ||
            acceptedWrite is null)
        {
            return new HybridEdgeLocalCurrentPaymentHostResult(
                true,
                HybridEdgeLocalCurrentPaymentDisposition.Unsupported,
                acceptedReason,
                request.OperationId);
        }

        // The order update is packaged as a side effect handed to the journal append, so it is
        // applied together with the journal entry rather than written here directly.
        IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1 sameTransactionSideEffect =
            _currentOrderStore.CreateApplyAcceptedLocalCurrentTransactionalSideEffectV1(acceptedWrite);
        // A cash movement intent needs a matching side effect; if the factory is absent or returns
        // null, the reversal is refused as not committed rather than appended without its cash
        // change.
        if (result.CashMovementIntent is not null)
        {
            IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1? cashSideEffect = CashMovementFactory?.CreateReversal(
                input,
                result,
                result.CashMovementIntent);
            if (cashSideEffect is null)
            {
                return new HybridEdgeLocalCurrentPaymentHostResult(
                    true,
                    HybridEdgeLocalCurrentPaymentDisposition.Unsupported,
                    "local-current-payment-reversal-cash-side-effect-unavailable",
                    request.OperationId,
                    KnownNotCommitted: true);
            }
            // The composite wraps the order and cash effects so the append receives them as a
            // single side effect.
            sameTransactionSideEffect = new CompositeLocalCurrentSideEffect(sameTransactionSideEffect, cashSideEffect);
        }
        // The same evidence object feeds both the response returned to the caller and the
        // canonical bytes stored in the journal, so the two describe one result.
        HybridEdgeLocalCurrentPaymentReversalResultEvidenceV1 reversalEvidence =
            CreateLocalReversalResultEvidence(result.KernelResult, acceptedWrite.Snapshot, result.CashMovementIntent);
        object acceptedReversalResponseResult = CreateLocalReversalResponseResult(
            reversalEvidence,
            acceptedWrite.Snapshot.ChangeAmount);
        reversalResultEvidenceBytes = CreateCanonicalReversalResultEvidence(reversalEvidence);
        // Carries the command and result hashes, the envelope bytes and evidence bytes; the append
        // is the commit point for the order write and any cash movement.
        HybridEdgeLocalCurrentPaymentJournalAppendResultV1 appendResult = await _journal.AppendAcceptedAsync(
            new HybridEdgeLocalCurrentPaymentJournalAppendRequestV1(
                actor.BusinessId,
                actor.NodeId,
                actor.DeviceId,
                actor.UserId,
                checked((int)actor.RoleVersion),
                request.OperationId,
                request.IdempotencyKey,
                "payment.reversed",
                payload.OrderStableSyncId,
                payload.ExpectedOrderVersion,
                request.CreatedAtUtc.Value,
                result.KernelResult.CommandSha256,
                resultSha256,
                operationalEnvelopeBytes,
                acceptedWrite,
                sameTransactionSideEffect,
                reversalResultEvidenceBytes,
                request.OperationalEnvelope),
            cancellationToken).ConfigureAwait(false);
        // A Conflict outcome is reported as Stale with the append result attached; any other
        // outcome is treated as an acceptance using the receipt, sequence and hash returned by the
        // journal.
        return appendResult.Outcome == HybridEdgeLocalCurrentPaymentJournalAppendOutcomeV1.Conflict
            ? new HybridEdgeLocalCurrentPaymentHostResult(
                true,
                HybridEdgeLocalCurrentPaymentDisposition.Stale,
                "local-current-payment-reversal-journal-conflict",
                request.OperationId,
                AppendResult: appendResult)
            : new HybridEdgeLocalCurrentPaymentHostResult(
                true,
                HybridEdgeLocalCurrentPaymentDisposition.Accepted,
                "edge_pos_payment_refund_command_accepted",
                request.OperationId,
                appendResult.ReceiptId,
                appendResult.LocalSequence,
                appendResult.ResultSha256,
                AppendResult: appendResult,
                AcceptedResponseResult: acceptedReversalResponseResult);
        }
        catch (HybridEdgeLocalCurrentCashRevisionChangedException)
        {
            // A cash revision change surfacing during the work is reported as unsupported and not
            // committed rather than propagated.
            return new HybridEdgeLocalCurrentPaymentHostResult(
                true,
                HybridEdgeLocalCurrentPaymentDisposition.Unsupported,
                "local-current-cash-state-unavailable",
                request.OperationId,
                KnownNotCommitted: true);
        }
        finally
        {
            // Zeroing runs on every exit, including early returns and exceptions, so the
            // serialized envelope and evidence do not remain in these arrays.
            CryptographicOperations.ZeroMemory(operationalEnvelopeBytes);
            CryptographicOperations.ZeroMemory(reversalResultEvidenceBytes);
        }
    }
}

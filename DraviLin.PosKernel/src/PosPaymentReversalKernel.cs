/*
 * Decides whether one captured payment on an order may be reversed, and if so builds the resulting
 * order totals, one persist intent and one "payment.reversed" event intent, each bound by SHA-256
 * digests. Evaluate (edge profile) and EvaluateCloudCurrent (cloud profile) both run
 * EvaluateTrusted, which works on a pre-hashed snapshot through a fixed ladder of guards.
 * EvaluateLocalCurrent checks a richer set of local facts: actor, order, items, payments, refunds
 * and cash drawer. Each path returns on the first guard that fails, as Rejected or RequiresOnline
 * with a code. Both accepting paths share AcceptFinancialReversal, and the class keeps no mutable
 * state, so calls may run in any order.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using DraviLin.Determinism;
using DraviLin.PosKernel.Orders.Tables;

namespace DraviLin.PosKernel;

/// <summary>
/// Non-yielding compensating payment reversal for one exact order, payment,
/// payment type, actor snapshot, and lease. It emits one original-payment replay
/// keyed ledger intent and one reliable audit event; it never performs I/O and
/// never mutates historical payment/refund rows.
/// </summary>
public static class PosPaymentReversalKernel
{
    /// <summary>
    /// Caps the normalized reason. The trusted path lets a raw reason reach 2000 characters before
    /// normalization, while the local path caps the raw reason at this length too.
    /// </summary>
    public const int MaximumReasonLength = 500;
    /// <summary>
    /// These three version strings must equal the context's EngineVersion, ContractVersion and
    /// SnapshotVersion exactly (ordinal) in HasValidContext, or the trusted path stops with
    /// "invalid-context".
    /// </summary>
    public const string RequiredEngineVersion = "pos-payment-reversal-kernel-v2";
    public const string RequiredContractVersion = "payment-reversed-v1";
    public const string RequiredSnapshotVersion = "payment-reversal-snapshot-v1";
    public const string ChangeTenderActiveRejectionCode = "local-reversal-change-tender-active";
    public const string TableTakenRejectionCode = "local-reversal-table-taken";
    /// <summary>
    /// Upper bound that HasValidMoney applies to every money value it checks: reversal amounts,
    /// order totals, ledger totals, refunds and allocations.
    /// </summary>
    public const decimal MaximumReversalAmount = 1_000_000m;
    /// <summary>
    /// Longest span HasValidAuthorizationLease accepts between a lease's NotBeforeUtc and
    /// ExpiresAtUtc.
    /// </summary>
    public static readonly TimeSpan MaximumAuthorizationLeaseLifetime = TimeSpan.FromHours(24);
    /// <summary>
    /// Compared ordinally, so the match is case-sensitive. It is consulted only when the transport
    /// profile sets RestrictsOrderStatus.
    /// </summary>
    private static readonly HashSet<string> NonReversibleOrderStatuses = new HashSet<string>(
        ["PartiallyRefunded", "Refunded", "Cancelled", "Merged"], StringComparer.Ordinal);

    /// <summary>
    /// Public entry point; it always evaluates under the EdgeCurrent transport profile.
    /// </summary>
    public static PosPaymentReversalResult Evaluate(
        PosKernelExecutionContext context,
        PosPaymentReversalCommand command,
        PosPaymentReversalSnapshot snapshot)
        => EvaluateTrusted(PosPaymentReversalTransportProfile.EdgeCurrent, context, command, snapshot);

    /// <summary>
    /// Same pipeline as Evaluate, but under the CloudCurrent profile, whose flags select the cloud
    /// ledger rule and relax the edge-only gates below.
    /// </summary>
    internal static PosPaymentReversalResult EvaluateCloudCurrent(
        PosKernelExecutionContext context,
        PosPaymentReversalCommand command,
        PosPaymentReversalSnapshot snapshot)
        => EvaluateTrusted(PosPaymentReversalTransportProfile.CloudCurrent, context, command, snapshot);

    /// <summary>
    /// The guard order matters. The first five checks run before any digest exists, so their
    /// results carry null command, pre-state and result hashes. Every later outcome carries
    /// commandSha256 and the snapshot's own digest. The first failing check decides the code, so
    /// moving a check changes which code a caller sees when several facts are wrong at once.
    /// </summary>
    private static PosPaymentReversalResult EvaluateTrusted(
        PosPaymentReversalTransportProfile transportProfile,
        PosKernelExecutionContext context,
        PosPaymentReversalCommand command,
        PosPaymentReversalSnapshot snapshot)
    {
        // Runs first, so an untrusted profile is refused before any other field of the input is
        // read.
        if (!PosPaymentReversalTransportProfile.IsTrusted(transportProfile))
            return NonAccepted(PosPaymentReversalDisposition.Rejected, "invalid-transport-profile",
                "A trusted registered payment-reversal profile is required.", null, null, snapshot);

        // Must come before HasPreHashBounds and every later check, because those dereference
        // context.Policy, snapshot.Order, snapshot.Payment and the lease without null checks of
        // their own.
        if (!HasStructuralInput(context, command, snapshot))
            return NonAccepted(PosPaymentReversalDisposition.Rejected, "invalid-input",
                "Payment reversal input is incomplete.", null, null, snapshot);

        // Length caps are enforced before anything is serialized for hashing, so oversized strings
        // never reach the JSON payload. A null Reason fails here too, because the lifted
        // comparison on a null length yields false.
        if (!HasPreHashBounds(context, command, snapshot))
            return NonAccepted(PosPaymentReversalDisposition.Rejected, "invalid-input",
                "Payment reversal input exceeds its bounded contract.", null, null, snapshot);

        // Checked before the reason because ComputeCommandSha256 embeds the context fields. A
        // malformed context therefore never produces a digest.
        if (!HasValidContext(context))
            return NonAccepted(PosPaymentReversalDisposition.Rejected, "invalid-context",
                "Payment reversal execution context is invalid.", null, null, snapshot);

        // The normalized reason, not the raw one, goes into the command digest. For example, "
        // Wrong   tender " and "Wrong tender" normalize to the same text and so hash the same.
        if (!TryNormalizeReason(command.Reason, out var normalizedReason))
            return NonAccepted(PosPaymentReversalDisposition.Rejected, "invalid-reason",
                "Payment reversal reason must normalize to 1-500 safe characters.", null, null, snapshot);

        // From here on every result is hashed. Reject and RequiresOnline pass this digest together
        // with snapshot.SnapshotSha256, so NonAccepted can compute a result digest.
        var commandSha256 = ComputeCommandSha256(
            transportProfile, context, command, snapshot, normalizedReason);

        // A non-null branch scope is answered with RequiresOnline, not Rejected, so the caller is
        // told to retry through cloud authority rather than that the command is malformed.
        if (context.BranchId is not null)
            return RequiresOnline("branch-scope-online-only",
                "Offline payment reversal reserves branch scope as null.", commandSha256, snapshot);
        // Besides the UUID format check, the source payment's operation id may not equal this
        // reversal's own OperationId, so a reversal can never name itself as its source.
        if (!HasValidStableIdentities(command, snapshot)
            || string.Equals(command.PaymentSourceOperationId, context.OperationId, StringComparison.Ordinal))
            return Reject("invalid-stable-id", "Payment reversal identities must be exact canonical UUID-D values.",
                commandSha256, snapshot);
        // Recomputes the snapshot digest from its parts and compares it ordinally with the pinned
        // value. Any field changed after pinning, in order, payment type, payment, ledger evidence
        // or lease, gives "invalid-snapshot-pin".
        if (!HasValidSnapshotHashes(snapshot)
            || !string.Equals(snapshot.SnapshotSha256, ComputeNormalizedSnapshotSha256(snapshot), StringComparison.Ordinal))
            return Reject("invalid-snapshot-pin", "Payment reversal snapshot evidence does not match its digest.",
                commandSha256, snapshot);
        // A lease failure is answered with RequiresOnline, since a fresh lease can only be
        // obtained online. The profile supplies the permission, scope and command strings the
        // lease must carry.
        if (!HasValidAuthorizationLease(transportProfile, context, command, snapshot.AuthorizationLease))
            return RequiresOnline("authorization-lease-invalid",
                "An exact active refund-capability lease is required.", commandSha256, snapshot);
        // Amount must be above zero, at most MaximumReversalAmount and have scale ≤ 2. For example
        // 12.50m passes, while 12.505m and 12.500m both fail because their decimal scale is 3.
        if (!HasValidMoney(command.Amount, true))
            return Reject("invalid-amount", "Reversal amount must be positive, capped, and use at most two decimals.",
                commandSha256, snapshot);
        // Enforces FinalAmount == AmountPaid + AmountDue and AmountPaid ≥ Amount, so
        // AcceptFinancialReversal cannot produce a negative paid total.
        if (!HasValidFinancialState(command, snapshot))
            return Reject("invalid-financial-state", "Payment reversal financial evidence is inconsistent.",
                commandSha256, snapshot);
        // Besides the exact identity and amount binding, the command currency must equal the
        // policy currency and be three uppercase letters. HasExactSourceBinding also requires the
        // order and payment currencies to agree.
        if (!HasExactSourceBinding(command, snapshot)
            || !string.Equals(context.Policy.CurrencyCode, command.CurrencyCode, StringComparison.Ordinal)
            || !IsCurrency(command.CurrencyCode))
            return Reject("source-binding-mismatch",
                "The command does not exactly match payment, type, order, currency, amount, version, or source operation evidence.",
                commandSha256, snapshot);

        // From here down, each gate returns RequiresOnline. The command is well formed, but this
        // transport profile may not decide it.
        if (!context.Policy.PosModuleEnabled)
            return RequiresOnline("pos-module-disabled", "The signed policy does not permit POS reversal.", commandSha256, snapshot);
        // Each of the next gates applies only when the profile sets its flag, so the cloud and
        // edge profiles differ only in which flags they set.
        if (transportProfile.RequiresActivePaymentType && !snapshot.PaymentType.IsActive)
            return RequiresOnline("payment-type-inactive",
                "Inactive payment types remain cloud-authoritative.", commandSha256, snapshot);
        if (transportProfile.RequiresManualExternalCollection
            && snapshot.PaymentType.CollectionMode != PosPaymentCollectionMode.ManualExternalRecord)
            return RequiresOnline("manual-external-required",
                "Offline reversal requires an exact manual-external collection policy.", commandSha256, snapshot);
        // Drawer-affecting payment types are not handled on the offline-safe-ledger profile at
        // all; there is no cash movement in the trusted path.
        if (transportProfile.RequiresOfflineSafeLedger && snapshot.PaymentType.AffectsCashDrawer)
            return RequiresOnline("cash-drawer-reversal-online-only",
                "Drawer-affecting reversals require the dedicated fenced cash-ledger path.", commandSha256, snapshot);
        // The profile flag selects the rule. The offline-safe rule demands no prior returns and no
        // side ledgers. The cloud rule allows earlier returns as long as net collected equals
        // captured minus returned.
        if (!(transportProfile.RequiresOfflineSafeLedger
            ? HasExactLedgerSafetyEvidence(snapshot)
            : HasExactCloudLedgerEvidence(snapshot)))
            return RequiresOnline("ledger-evidence-online-only",
                "Offline reversal requires exact cloud ledger and side-effect safety evidence.", commandSha256, snapshot);
        // Any earlier reversal flag or a non-zero refunded amount on this payment sends the
        // decision online, whatever the profile.
        if (snapshot.Payment.IsReversed || snapshot.Payment.RefundedAmount != 0)
            return RequiresOnline("payment-history-online-only",
                "Previously reversed or refunded payment history requires cloud authority.", commandSha256, snapshot);
        // Checked last, so a restricted order status is reported only after every identity, money
        // and ledger check has passed.
        if (transportProfile.RestrictsOrderStatus && NonReversibleOrderStatuses.Contains(snapshot.Order.Status))
            return RequiresOnline("order-state-online-only",
                "The order state is outside the bounded offline reversal slice.", commandSha256, snapshot);

        // Reached only when every guard passed.
        return Accept(context, command, snapshot, normalizedReason, commandSha256);
    }

    /// <summary>
    /// Uses the pinned snapshot digest as the pre-state digest, the same value the non-accepted
    /// paths pass for preStateSha256.
    /// </summary>
    private static PosPaymentReversalResult Accept(PosKernelExecutionContext context,
        PosPaymentReversalCommand command, PosPaymentReversalSnapshot snapshot,
        string normalizedReason, string commandSha256)
    {
        return AcceptFinancialReversal(
            context,
            command,
            snapshot.Order,
            snapshot.SnapshotSha256,
            normalizedReason,
            commandSha256);
    }

    /// <summary>
    /// Shared by both accepting paths. It derives the resulting order totals, one persist intent
    /// and one event intent, then seals them in a result digest over the command and pre-state
    /// digests. Callers must have checked 0 &lt; Amount ≤ AmountPaid and FinalAmount == AmountPaid
    /// + AmountDue before calling.
    /// </summary>
    private static PosPaymentReversalResult AcceptFinancialReversal(
        PosKernelExecutionContext context,
        PosPaymentReversalCommand command,
        PosPaymentReversalOrderSnapshot order,
        string preStateSha256,
        string normalizedReason,
        string commandSha256)
    {
        // Worked example: FinalAmount 100, AmountPaid 100, Amount 40 gives resultingPaid 60 and
        // resultingDue 40, so the status becomes "PartiallyPaid". With Amount 100, resultingPaid
        // is 0 and the status becomes "Pending".
        var resultingPaid = order.AmountPaid - command.Amount;
        var resultingDue = order.FinalAmount - resultingPaid;
        var resultingStatus = resultingPaid == 0m ? "Pending"
            : resultingPaid < order.FinalAmount ? "PartiallyPaid" : order.Status;
        // Built with an empty hash first, because ComputeOrderSha256 reads only the other fields.
        // The digest is filled in on the next line, and the order version advances by exactly one.
        var resultingOrder = new PosPaymentReversalOrderResult(
            string.Empty, command.OrderStableSyncId, order.Version + 1, resultingStatus,
            command.CurrencyCode, order.FinalAmount, resultingPaid, resultingDue);
        resultingOrder = resultingOrder with { SnapshotSha256 = ComputeOrderSha256(resultingOrder) };
        // One persist intent keyed by the source payment's operation id. It carries this
        // operation's id and idempotency key, and the resulting order version that persistence
        // must write.
        var intents = ImmutableArray.Create(new PosPaymentReversalPersistIntent(
            command.PaymentSourceOperationId, command.OrderStableSyncId,
            command.PaymentTypeStableSyncId, context.OperationId, context.IdempotencyKey,
            command.Amount, command.CurrencyCode, normalizedReason, context.UserId,
            context.CreatedAtUtc, resultingOrder.Version));
        // One audit event intent with a fixed "payment.reversed" type. It reuses the same actor,
        // amount and CreatedAtUtc as the persist intent.
        var events = ImmutableArray.Create(new PosPaymentReversedEventIntent("payment.reversed",
            command.PaymentSourceOperationId, command.OrderStableSyncId, context.UserId,
            command.Amount, command.CurrencyCode, context.CreatedAtUtc));
        // The result digest covers the disposition, a null rejection code, the resulting order and
        // both intent arrays. Changing any of them changes the digest.
        var resultSha256 = ComputeResultSha256(commandSha256, preStateSha256,
            PosPaymentReversalDisposition.Accepted, null, resultingOrder, intents, events);
        // The pre-state version is the order's current version and the resulting version is one
        // higher. Rejections instead report the same version twice.
        return new PosPaymentReversalResult(PosPaymentReversalDisposition.Accepted, null, null,
            commandSha256, preStateSha256, resultSha256, order.Version, resultingOrder.Version,
            intents, events, resultingOrder);
    }

    /// <summary>
    /// Rejected means the input itself is wrong; RequiresOnline means the input is valid but must
    /// be decided with cloud authority. Both pin the snapshot digest as the pre-state.
    /// </summary>
    private static PosPaymentReversalResult Reject(string code, string message, string commandSha256,
        PosPaymentReversalSnapshot snapshot)
        => NonAccepted(PosPaymentReversalDisposition.Rejected, code, message, commandSha256, snapshot.SnapshotSha256, snapshot);

    private static PosPaymentReversalResult RequiresOnline(string code, string message, string commandSha256,
        PosPaymentReversalSnapshot snapshot)
        => NonAccepted(PosPaymentReversalDisposition.RequiresOnline, code, message, commandSha256,
            snapshot.SnapshotSha256, snapshot);

    /// <summary>
    /// Builds a result with empty intent arrays and no resulting order. It is used before hashing
    /// with null digests, and afterwards with both digests set.
    /// </summary>
    private static PosPaymentReversalResult NonAccepted(PosPaymentReversalDisposition disposition, string code,
        string message, string? commandSha256, string? preStateSha256, PosPaymentReversalSnapshot? snapshot)
    {
        var intents = ImmutableArray<PosPaymentReversalPersistIntent>.Empty;
        var events = ImmutableArray<PosPaymentReversedEventIntent>.Empty;
        // The result digest is computed only when both the command and pre-state digests exist.
        // Failures before hashing therefore return a null result digest.
        var resultSha256 = commandSha256 is null || preStateSha256 is null ? null
            : ComputeResultSha256(commandSha256, preStateSha256, disposition, code, null, intents, events);
        // With no snapshot or order, both versions fall back to 0. Otherwise both equal the
        // current order version, because nothing was changed.
        var version = snapshot?.Order?.Version ?? 0L;
        return new PosPaymentReversalResult(disposition, code, message, commandSha256, preStateSha256,
            resultSha256, version, version, intents, events, null);
    }


    /// <summary>
    /// Local-current reversal: the exact order, tender, actor, source payment, history and drawer
    /// facts are checked in turn, and the first that fails names the refusal.
    /// </summary>
    public static PosPaymentReversalLocalCurrentResult EvaluateLocalCurrent(PosPaymentReversalLocalCurrentInput input)
    {
        // A null input throws; every other invalid input returns a Rejected result whose message
        // is the same for all codes.
        ArgumentNullException.ThrowIfNull(input);
        // Runs first because later checks index into the arrays and read their members without
        // null checks.
        if (!HasBoundedLocalReversalInput(input))
            return RejectLocalReversal("local-reversal-input-invalid");
        if (!HasExactLocalReversalActor(input))
            return RejectLocalReversal("local-reversal-actor-invalid");
        if (!TryNormalizeReason(input.Command.Reason, out var reason))
            return RejectLocalReversal("local-reversal-reason-invalid");
        // An amount that is not valid money shares the order-mismatch code with every order check.
        if (!HasValidMoney(input.Command.Amount, true) || !HasExactLocalReversalOrder(input))
            return RejectLocalReversal("local-reversal-order-mismatch");
        if (!HasSupportedLocalReversalTender(input))
            return RejectLocalReversal("local-reversal-tender-unsupported");
        // The source is looked up among all payment facts by operation id. Zero matches or
        // duplicate matches both yield "local-reversal-source-missing".
        var sources = input.PaymentFacts
            .Where(payment => payment.SourceOperationId == input.Command.PaymentSourceOperationId)
            .ToArray();
        if (sources.Length != 1)
            return RejectLocalReversal("local-reversal-source-missing");
        var source = sources[0];
        // Runs before HasExactLocalReversalSource, which also refuses a linked refund. A refund of
        // kind Payment against the source therefore gets its own "source-refunded" code instead of
        // the generic mismatch.
        if (IsRefundedLocalReversalSource(input, source))
            return RejectLocalReversal("local-reversal-source-refunded");
        if (!HasExactLocalReversalSource(input, source))
            return RejectLocalReversal("local-reversal-source-mismatch");
        if (!HasExactLocalReversalHistory(input, source))
            return RejectLocalReversal("local-reversal-history-mismatch");
        // Drawer facts are checked last, after every payment and refund fact has been reconciled.
        if (!HasExactLocalReversalCash(input))
            return RejectLocalReversal("local-reversal-cash-mismatch");
        return AcceptLocalReversal(input, source, reason);
    }

    /// <summary>
    /// Enforces non-null members, non-default ImmutableArrays (enumerating a default one throws)
    /// and count caps. Refund PaymentAllocations alone may be default; the later checks treat that
    /// as having no allocations. The raw reason is capped at MaximumReasonLength here, which is
    /// stricter than the trusted path's 2000.
    /// </summary>
    private static bool HasBoundedLocalReversalInput(PosPaymentReversalLocalCurrentInput input)
        => input is { Context.Policy: not null, Command: not null, Order: not null, PaymentType: not null,
                Actor: not null, Source: not null }
            && !input.Order.Items.IsDefault
            && input.Order.Items.Length <= 128
            && input.Order.Items.All(item => item is not null && !item.SelectedOptions.IsDefault
                && item.SelectedOptions.Length <= 64)
            && !input.ItemFacts.IsDefault
            && input.ItemFacts.Length <= 128
            && input.ItemFacts.All(item => item is not null)
            && !input.PaymentFacts.IsDefault
            && input.PaymentFacts.Length <= 4096
            && input.PaymentFacts.All(payment => payment is not null && !payment.ItemAllocations.IsDefault
                && payment.ItemAllocations.Length <= 128
                && payment.ItemAllocations.All(allocation => allocation is not null))
            && !input.RefundFacts.IsDefault
            && input.RefundFacts.Length <= 4096
            && input.RefundFacts.All(refund => refund is not null && (refund.PaymentAllocations.IsDefault
                || (refund.PaymentAllocations.Length <= 4096
                    && refund.PaymentAllocations.All(allocation => allocation is not null))))
            && input.Command.Reason is { Length: <= MaximumReasonLength };

    /// <summary>
    /// The actor must be authenticated, hold verified reversal permission and match the context on
    /// business, node, device, user, role version and user-scope digest. Its permission lease and
    /// fencing epoch must equal those named in the command, and branch scope must be null.
    /// </summary>
    private static bool HasExactLocalReversalActor(PosPaymentReversalLocalCurrentInput input)
    {
        var actor = input.Actor;
        var context = input.Context;
        return HasValidContext(context)
            && context.BranchId is null
            && actor.IsAuthenticated && actor.IsReversalPermissionVerified
            && actor.BusinessId == context.BusinessId
            && actor.NodeId == context.NodeId
            && actor.DeviceId == context.DeviceId
            && actor.UserId == context.UserId
            && actor.RoleVersion > 0
            && actor.RoleVersion == context.RoleVersion
            && IsLowercaseSha256(actor.UserScopeSha256)
            && actor.UserScopeSha256 == context.UserScopeSha256
            && IsCanonicalStableId(actor.PermissionLeaseId)
            && actor.PermissionLeaseId == input.Command.PermissionLeaseId
            && actor.AuthorizationFencingEpoch is > 0 and < 9_007_199_254_740_991
            && actor.AuthorizationFencingEpoch == input.Command.AuthorizationFencingEpoch;
    }

    /// <summary>
    /// Ties the command to one exact order revision: ExpectedCurrentRevision, CurrentRevision,
    /// order.Version and the command's ExpectedOrderVersion must all be equal. It also checks the
    /// money identity AmountPaid + AmountDue == FinalAmount and Amount ≤ AmountPaid. Item facts
    /// must pair one-to-one with order items by distinct id and agree on revision, quantity and
    /// quantity paid.
    /// </summary>
    private static bool HasExactLocalReversalOrder(PosPaymentReversalLocalCurrentInput input)
    {
        var order = input.Order;
        var currentRevision = input.CurrentRevision;
        // Both ends are exclusive, so the revision is positive and can still be incremented
        // without overflow.
        return currentRevision is > 0 and < long.MaxValue
            && input.ExpectedCurrentRevision == input.CurrentRevision
            && order.Version == input.CurrentRevision
            && input.Command.ExpectedOrderVersion == order.Version
            && IsCanonicalStableId(order.OrderStableSyncId)
            && input.Command.OrderStableSyncId == order.OrderStableSyncId
            && IsCanonicalStableId(input.Command.PaymentSourceOperationId)
            && input.Command.PaymentSourceOperationId != input.Context.OperationId
            && IsCanonicalStableId(input.Command.PaymentTypeStableSyncId)
            && input.Command.PaymentTypeStableSyncId == input.PaymentType.PaymentTypeStableSyncId
            && order.CurrencyCode == input.Command.CurrencyCode
            && order.CurrencyCode == input.Context.Policy.CurrencyCode
            && IsCurrency(order.CurrencyCode)
            && HasValidMoney(order.FinalAmount, true)
            && HasValidMoney(order.AmountPaid, true)
            && HasValidMoney(order.AmountDue, false)
            && order.AmountPaid + order.AmountDue == order.FinalAmount
            && input.Command.Amount <= order.AmountPaid
            && input.ItemFacts.Length == order.Items.Length
            && order.Items.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() == order.Items.Length
            && input.ItemFacts.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() == input.ItemFacts.Length
            && input.ItemFacts.All(fact => order.Items.Any(item =>
                IsCanonicalStableId(fact.OrderItemStableSyncId)
                && item.OrderItemStableSyncId == fact.OrderItemStableSyncId
                && fact.Revision > 0 && fact.Revision == item.Version
                && fact.Quantity == item.Quantity
                && fact.QuantityPaid == item.QuantityPaid
                && fact.QuantityPaid >= 0m && fact.QuantityPaid <= fact.Quantity
                && fact.ReturnedQuantity is >= 0m
                && fact.ReturnedQuantity <= fact.QuantityPaid
                && LocalQuantity(fact.Quantity)
                && LocalQuantity(fact.QuantityPaid)
                && LocalQuantity(fact.ReturnedQuantity.Value)));
    }

    /// <summary>
    /// Only active, manual-external tenders with no value ledger pass. Customer-account,
    /// courier-collection, gift-card, loyalty-points and campaign categories are excluded, and any
    /// customer-ledger, courier, unsupported-payment or campaign history on the order refuses the
    /// reversal.
    /// </summary>
    private static bool HasSupportedLocalReversalTender(PosPaymentReversalLocalCurrentInput input)
    {
        return input.Context.Policy.PosModuleEnabled
            && input.PaymentType.IsActive
            && input.PaymentType.CollectionMode == PosPaymentCollectionMode.ManualExternalRecord
            && input.PaymentType.RequiredValueLedgerKind == PosPaymentValueLedgerKind.None
            && !input.HasCustomerOrOpenAccountLedgerHistory
            && !input.IsCourierCollection
            && !input.HasUnsupportedPaymentHistory
            && !input.Order.HasCampaignHistory
            && input.PaymentType.Category is not (PosPaymentTenderCategory.CustomerAccount
                or PosPaymentTenderCategory.CourierCollection or PosPaymentTenderCategory.GiftCard
                or PosPaymentTenderCategory.LoyaltyPoints or PosPaymentTenderCategory.Campaign);
    }

    /// <summary>
    /// Requires receipt-verified source evidence whose expected and current revision, receipt id
    /// and result digest are unchanged. The payment fact must agree with the command on type,
    /// currency and category, and be captured or completed. CapturedAmount and
    /// RemainingReversibleAmount must both equal the command amount, so only a whole-payment
    /// reversal is accepted. No refund of any kind may reference the payment by operation id,
    /// stable id, historical identity or allocation.
    /// </summary>
    private static bool HasExactLocalReversalSource(PosPaymentReversalLocalCurrentInput input,
        PosPaymentLocalCurrentPaymentFact payment)
    {
        var source = input.Source;
        return source.IsReceiptVerified
            && IsCanonicalStableId(source.PaymentSourceOperationId)
            && source.PaymentSourceOperationId == input.Command.PaymentSourceOperationId
            && source.ExpectedPaymentRevision > 0
            && source.ExpectedPaymentRevision == source.CurrentPaymentRevision
            && LocalReceiptId(source.OriginalPaymentReceiptId)
            && source.OriginalPaymentReceiptId == source.CurrentPaymentReceiptId
            && IsLowercaseSha256(source.OriginalPaymentResultSha256)
            && source.OriginalPaymentResultSha256 == source.CurrentPaymentResultSha256
            && payment.PaymentTypeStableSyncId == input.Command.PaymentTypeStableSyncId
            && payment.CurrencyCode == input.Command.CurrencyCode
            && HasReversibleLocalPaymentStatus(input, payment)
            && payment.Lifecycle is LocalCurrentOrderPaymentLifecycle.Captured or LocalCurrentOrderPaymentLifecycle.Completed
            && payment.TenderCategory == input.PaymentType.Category.ToString()
            && payment.CollectionMode == input.PaymentType.CollectionMode.ToString()
            && payment.CapturedAmount == input.Command.Amount
            && source.RemainingReversibleAmount == input.Command.Amount
            && !payment.ItemAllocations.IsDefault
            && input.RefundFacts.All(refund =>
                refund.PaymentSourceOperationId != payment.SourceOperationId
                && refund.PaymentSourceStableSyncId != payment.PaymentStableSyncId
                && (payment.HistoricalIdentity == null
                    || refund.PaymentSourceHistoricalIdentity != payment.HistoricalIdentity)
                && (refund.PaymentAllocations.IsDefault
                    || refund.PaymentAllocations.All(allocation =>
                        allocation.PaymentStableSyncId != payment.PaymentStableSyncId)));
    }

    /// <summary>
    /// Matches refunds of kind Payment only, through any one of four links: operation id, stable
    /// id, historical identity, or an allocation naming the payment. The null guards stop two
    /// absent identities from counting as a match.
    /// </summary>
    private static bool IsRefundedLocalReversalSource(PosPaymentReversalLocalCurrentInput input,
        PosPaymentLocalCurrentPaymentFact payment)
        => input.RefundFacts.Any(refund => refund.RefundKind == PosPaymentLocalCurrentRefundKind.Payment
            && ((payment.SourceOperationId is not null
                && refund.PaymentSourceOperationId == payment.SourceOperationId)
                || refund.PaymentSourceStableSyncId == payment.PaymentStableSyncId
                || (payment.HistoricalIdentity is not null
                    && refund.PaymentSourceHistoricalIdentity == payment.HistoricalIdentity)
                || (!refund.PaymentAllocations.IsDefault
                    && refund.PaymentAllocations.Any(allocation =>
                        allocation.PaymentStableSyncId == payment.PaymentStableSyncId))));

    /// <summary>
    /// A "Completed" status is enough. An "Accepted" status qualifies only for a locally accepted
    /// payment whose stable id equals its operation id and the source's, and whose idempotency key
    /// and result digest match the current source evidence.
    /// </summary>
    private static bool HasReversibleLocalPaymentStatus(PosPaymentReversalLocalCurrentInput input,
        PosPaymentLocalCurrentPaymentFact payment)
    {
        if (payment.Status == "Completed")
            return true;
        return payment.Status == "Accepted"
            && payment.SourceKind == PosPaymentLocalCurrentSourceKind.LocalAccepted
            && IsCanonicalStableId(payment.PaymentStableSyncId)
            && payment.PaymentStableSyncId == payment.SourceOperationId
            && payment.SourceOperationId == input.Source.PaymentSourceOperationId
            && HasCanonicalIdempotencyKey(payment.IdempotencyKey)
            && IsLowercaseSha256(payment.ResultSha256)
            && payment.ResultSha256 == input.Source.CurrentPaymentResultSha256;
    }

    /// <summary>
    /// Validates every payment fact, then reconciles refunds against captures, then checks the
    /// source's item allocations. Any failure returns false and maps to
    /// "local-reversal-history-mismatch".
    /// </summary>
    private static bool HasExactLocalReversalHistory(PosPaymentReversalLocalCurrentInput input,
        PosPaymentLocalCurrentPaymentFact source)
    {
        // The distinct-id check must run before ReadLocalReversalReturns, because that method
        // builds a dictionary keyed by these ids and would throw on a duplicate.
        if (input.PaymentFacts.Select(payment => payment.PaymentStableSyncId)
                .Distinct(StringComparer.Ordinal).Count() != input.PaymentFacts.Length
            || input.PaymentFacts.Any(payment => !LocalIdentity(payment.PaymentStableSyncId)
                || !IsCanonicalStableId(payment.PaymentTypeStableSyncId)
                || !HasValidMoney(payment.GrossAmount, true)
                || payment.TenderedAmount != payment.GrossAmount
                || payment.CapturedAmount is not > 0
                || !HasValidMoney(payment.CapturedAmount.Value, true)
                || payment.CapturedAmount.Value > (payment.TenderedAmount ?? 0m)
                || payment.CurrencyCode != input.Order.CurrencyCode
                || payment.OccurredAtUtc.Offset != TimeSpan.Zero
                || payment.OccurredAtUtc == default
                || payment.OccurredAtUtc > input.Context.CreatedAtUtc
                || payment.SourceKind is not PosPaymentLocalCurrentSourceKind.LocalAccepted
                    and not PosPaymentLocalCurrentSourceKind.Historical
                || payment.Lifecycle is not LocalCurrentOrderPaymentLifecycle.Captured
                    and not LocalCurrentOrderPaymentLifecycle.Completed and not LocalCurrentOrderPaymentLifecycle.Reversed))
        {
            return false;
        }
        var returnedByPayment = ReadLocalReversalReturns(input);
        // The source must have nothing returned against it. Total captures across all facts,
        // Reversed ones included, minus all returns must equal the order's AmountPaid. For
        // example, captures 60 and 40 with a 10 refund on the second require AmountPaid 90.
        if (returnedByPayment is null || returnedByPayment[source.PaymentStableSyncId] != 0
            || input.PaymentFacts.Sum(payment => payment.CapturedAmount!.Value) - returnedByPayment.Values.Sum()
                != input.Order.AmountPaid)
        {
            return false;
        }
        // The source's allocated amounts must sum to its capture. For each item it touches, its
        // allocated quantities must fit in QuantityPaid − ReturnedQuantity. For example, an item
        // with 3 paid and 1 returned admits source allocations totalling at most 2.
        return source.ItemAllocations.Sum(allocation => allocation.AllocatedAmount) == source.CapturedAmount
            && source.ItemAllocations.Select(allocation => allocation.AllocationStableSyncId)
                .Distinct(StringComparer.Ordinal).Count() == source.ItemAllocations.Length
            && source.ItemAllocations.All(allocation =>
                LocalIdentity(allocation.AllocationStableSyncId)
                && HasValidMoney(allocation.AllocatedAmount, true)
                && (allocation.AllocatedQuantity is null
                    || (allocation.AllocatedQuantity > 0 && LocalQuantity(allocation.AllocatedQuantity.Value)))
                && input.ItemFacts.Any(item =>
                    item.OrderItemStableSyncId == allocation.OrderItemStableSyncId
                    && source.ItemAllocations.Where(value =>
                            value.OrderItemStableSyncId == item.OrderItemStableSyncId && value.AllocatedQuantity.HasValue)
                        .Sum(value => value.AllocatedQuantity!.Value)
                        <= item.QuantityPaid - item.ReturnedQuantity));
    }

    /// <summary>
    /// Returns the amount returned per payment stable id, or null if any refund cannot be
    /// attributed exactly. Callers must already have ensured payment ids are distinct and non-null.
    /// </summary>
    private static Dictionary<string, decimal>? ReadLocalReversalReturns(
        PosPaymentReversalLocalCurrentInput input)
    {
        // Every payment starts at zero, so payments with no refunds still appear and the source
        // lookup in the caller cannot miss.
        var returnedByPayment = input.PaymentFacts.ToDictionary(
            payment => payment.PaymentStableSyncId, _ => 0m, StringComparer.Ordinal);
        // Refund ids must be unique across the whole refund list; a repeat aborts with null.
        var refundIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var refund in input.RefundFacts)
        {
            var localAccepted = refund.SourceKind == PosPaymentLocalCurrentSourceKind.LocalAccepted;
            // Locally accepted refunds may be "Completed" or "Accepted" and need canonical ids, an
            // idempotency key and a result digest. Any other refund must be a Completed Historical
            // refund with a historical identity. Every refund needs a defined, non-Unknown kind,
            // the order currency, and a UTC time no later than the reversal's.
            if (!LocalIdentity(refund.RefundStableSyncId) || !refundIds.Add(refund.RefundStableSyncId)
                || !HasValidMoney(refund.RefundAmount, true)
                || refund.CurrencyCode != input.Order.CurrencyCode
                || refund.Status is not ("Completed" or "Accepted")
                || (!localAccepted && refund.Status != "Completed")
                || refund.OccurredAtUtc == default || refund.OccurredAtUtc.Offset != TimeSpan.Zero
                || refund.OccurredAtUtc > input.Context.CreatedAtUtc || refund.RefundKind is null
                || !Enum.IsDefined(refund.RefundKind.Value) || refund.RefundKind == PosPaymentLocalCurrentRefundKind.Unknown
                || (localAccepted && (!IsCanonicalStableId(refund.RefundStableSyncId)
                    || !IsCanonicalStableId(refund.SourceOperationId) || !LocalIdentity(refund.IdempotencyKey)
                    || !IsLowercaseSha256(refund.ResultSha256)))
                || (!localAccepted && (refund.SourceKind != PosPaymentLocalCurrentSourceKind.Historical
                    || !LocalIdentity(refund.HistoricalIdentity))))
            {
                return null;
            }
            // Each non-null identity field narrows the match. A refund naming only operation id X
            // matches every payment whose SourceOperationId is X, and more than one such payment
            // aborts.
            var hasPaymentSourceIdentity = refund.PaymentSourceStableSyncId is not null
                || refund.PaymentSourceOperationId is not null || refund.PaymentSourceHistoricalIdentity is not null;
            var refundedPayments = hasPaymentSourceIdentity ? input.PaymentFacts.Where(payment =>
                    (refund.PaymentSourceStableSyncId is null ||
                        refund.PaymentSourceStableSyncId == payment.PaymentStableSyncId) &&
                    (refund.PaymentSourceOperationId is null ||
                        refund.PaymentSourceOperationId == payment.SourceOperationId) &&
                    (refund.PaymentSourceHistoricalIdentity is null ||
                        refund.PaymentSourceHistoricalIdentity == payment.HistoricalIdentity))
                .ToArray() : [];
            if (hasPaymentSourceIdentity && refundedPayments.Length != 1)
                return null;
            // Without allocations, the whole refund amount lands on the single identified payment.
            // A refund with neither identity nor allocations matches nothing and aborts.
            if (refund.PaymentAllocations.IsDefaultOrEmpty)
            {
                if (refundedPayments.Length != 1)
                    return null;
                returnedByPayment[refundedPayments[0].PaymentStableSyncId]
                    += refund.RefundAmount;
                continue;
            }
            // Allocation ids only need to be unique within one refund, since the set is rebuilt
            // for each refund.
            var allocationIds = new HashSet<string>(StringComparer.Ordinal);
            // Allocations must sum exactly to the refund amount; for example, allocations of 6 and
            // 4 fit a refund of 10 and no other.
            if (refund.PaymentAllocations.Sum(allocation => allocation.AllocatedAmount) != refund.RefundAmount)
                return null;
            foreach (var allocation in refund.PaymentAllocations)
            {
                // Each allocation must point back to this refund and to a known payment. If the
                // refund also names a payment identity, every allocation must fall on that same
                // payment.
                if (!LocalIdentity(allocation.AllocationStableSyncId)
                    || !allocationIds.Add(allocation.AllocationStableSyncId)
                    || !HasValidMoney(allocation.AllocatedAmount, true)
                    || allocation.RefundStableSyncId != refund.RefundStableSyncId
                    || !returnedByPayment.ContainsKey(allocation.PaymentStableSyncId)
                    || (hasPaymentSourceIdentity
                        && allocation.PaymentStableSyncId != refundedPayments[0].PaymentStableSyncId))
                {
                    return null;
                }
                returnedByPayment[allocation.PaymentStableSyncId] += allocation.AllocatedAmount;
            }
        }
        // A payment whose accumulated returns exceed its capture makes the whole history
        // unreadable.
        foreach (var payment in input.PaymentFacts)
        {
            if (returnedByPayment[payment.PaymentStableSyncId] > payment.CapturedAmount)
                return null;
        }
        return returnedByPayment;
    }

    /// <summary>
    /// Drawer state and claim must be absent together for non-drawer tenders and present together
    /// for drawer tenders.
    /// </summary>
    private static bool HasExactLocalReversalCash(PosPaymentReversalLocalCurrentInput input)
    {
        if (!input.PaymentType.AffectsCashDrawer)
            return input.CashState is null && input.CashClaim is null;
        var cash = input.CashState;
        var claim = input.CashClaim;
        // The register must be open with enough expected closing cash to pay the amount out. The
        // claim must mirror the state's register, shift, epoch, version and closing amount, so a
        // drawer that moved since the claim was taken is refused. CashShiftVersion below
        // long.MaxValue keeps the later checked increment from overflowing.
        return cash is { IsOpen: true } && claim is not null
            && IsCanonicalStableId(cash.RegisterStableSyncId)
            && IsCanonicalStableId(cash.CashShiftStableSyncId)
            && cash.RegisterEpoch is > 0 and < 9_007_199_254_740_991
            && cash.CashShiftVersion is > 0 and < long.MaxValue
            && cash.CurrencyCode == input.Command.CurrencyCode
            && HasValidMoney(cash.ExpectedClosingAmount, false)
            && cash.ExpectedClosingAmount >= input.Command.Amount
            && claim.RegisterStableSyncId == cash.RegisterStableSyncId
            && claim.CashShiftStableSyncId == cash.CashShiftStableSyncId
            && claim.RegisterEpoch == cash.RegisterEpoch
            && claim.CashShiftVersion == cash.CashShiftVersion
            && claim.ExpectedClosingAmount == cash.ExpectedClosingAmount;
    }

    /// <summary>
    /// Reuses AcceptFinancialReversal for the money math, then also releases item quantities,
    /// builds a cash outflow intent for drawer tenders, and replaces the result digest with one
    /// over all outputs.
    /// </summary>
    private static PosPaymentReversalLocalCurrentResult AcceptLocalReversal(
        PosPaymentReversalLocalCurrentInput input,
        PosPaymentLocalCurrentPaymentFact source,
        string reason)
    {
        // The local command digest covers the raw command, including its unnormalized reason,
        // together with context, actor, source evidence and cash claim, under a fixed contract
        // tag.
        var commandSha256 = LocalReversalHash(new
        {
            Contract = "local-current-reversal-v1", input.Context, input.Command, input.Actor,
            input.Source, input.CashClaim,
        });
        // Default allocation arrays are replaced by empty ones before hashing. The serializer then
        // sees an empty array rather than an uninitialized one, and both forms hash alike.
        var preRefunds = input.RefundFacts.Select(refund => refund.PaymentAllocations.IsDefault
            ? refund with { PaymentAllocations = ImmutableArray<PosPaymentLocalCurrentRefundPaymentAllocation>.Empty }
            : refund).ToImmutableArray();
        var preStateSha256 = LocalReversalHash(new
        {
            input.Order, input.PaymentType, input.ItemFacts,
            input.PaymentFacts, RefundFacts = preRefunds, input.CashState,
        });
        // The order is copied into the snapshot shape AcceptFinancialReversal expects. The local
        // pre-state digest stands in for the snapshot digest.
        var financial = AcceptFinancialReversal(input.Context, input.Command,
            new PosPaymentReversalOrderSnapshot(
                input.Order.SnapshotHash, input.Order.OrderStableSyncId, input.Order.Version,
                input.Order.Status, input.Order.CurrencyCode, input.Order.FinalAmount,
                input.Order.AmountPaid, input.Order.AmountDue),
            preStateSha256, reason, commandSha256);
        // Quantities come from the source payment's item allocations, keyed by order item id. The
        // same map is applied to order items and item facts so the two stay in step.
        var quantitiesByOrderItem = PosPaymentItemQuantityRelease.Quantities(source.ItemAllocations);
        var resultingItems = PosPaymentItemQuantityRelease.Apply(input.Order.Items,
            quantitiesByOrderItem, item => item.OrderItemStableSyncId,
            (item, reversedQuantity) =>
            {
                var quantityPaid = PosPaymentItemQuantityRelease.QuantityPaidAfter(item.QuantityPaid, reversedQuantity);
                return item with
                {
                    QuantityPaid = quantityPaid,
                    Status = PosPaymentItemQuantityRelease.StatusAfter(
                        item.Quantity, quantityPaid, item.Status),
                };
            });
        // Version and totals come from the financial result. Change owed is cleared, and the order
        // is marked as having refund history.
        var resultingOrder = input.Order with
        {
            Version = financial.ResultingOrderVersion,
            Status = financial.ResultingOrder!.Status,
            AmountPaid = financial.ResultingOrder.AmountPaid,
            AmountDue = financial.ResultingOrder.AmountDue,
            Items = resultingItems,
            ChangeAmount = 0m,
            HasRefundHistory = true,
        };
        // Hashed only after every field is set, so the digest covers the final state.
        resultingOrder = resultingOrder with { SnapshotHash = PosPaymentCreateKernel.ComputeNormalizedOrderSha256(resultingOrder) };
        var resultingItemFacts = PosPaymentItemQuantityRelease.Apply(input.ItemFacts,
            quantitiesByOrderItem, item => item.OrderItemStableSyncId,
            (item, reversedQuantity) => item with
            {
                QuantityPaid = PosPaymentItemQuantityRelease.QuantityPaidAfter(
                    item.QuantityPaid, reversedQuantity),
            });
        // Only drawer tenders produce a cash intent: an "Outflow" of the reversal amount that
        // advances the shift version by one. The closing amount drops by that amount, which
        // HasExactLocalReversalCash already kept from going negative.
        var resultingCash = input.CashState is null ? null : new PosCashMovementIntent(
            input.Command.PaymentSourceOperationId, resultingOrder.OrderStableSyncId,
            input.CashState.RegisterStableSyncId, input.CashState.CashShiftStableSyncId,
            input.CashState.RegisterEpoch, input.CashState.CashShiftVersion,
            checked(input.CashState.CashShiftVersion + 1), input.CashState.ExpectedClosingAmount,
            input.CashState.ExpectedClosingAmount - input.Command.Amount,
            input.Command.Amount, input.Command.CurrencyCode, "Outflow",
            input.Context.CreatedAtUtc);
        // The replacement digest covers the financial result, including its earlier ResultSha256,
        // so it chains over the financial digest as well as the resulting order, item facts and
        // cash intent.
        financial = financial with
        {
            ResultSha256 = LocalReversalHash(new
            {
                Contract = "local-current-reversal-v1", Financial = financial, ResultingOrder = resultingOrder,
                ResultingItemFacts = resultingItemFacts, ResultingCash = resultingCash,
            }),
        };
        return new PosPaymentReversalLocalCurrentResult(financial, resultingOrder, resultingItemFacts, resultingCash);
    }

    /// <summary>
    /// At most six decimal places within 0..1,000,000. For example 1.5 passes and 0.0000001 fails,
    /// because rounding to six places changes it.
    /// </summary>
    private static bool LocalQuantity(decimal value)
        => value is >= 0m and <= 1_000_000m && decimal.Round(value, 6) == value;

    /// <summary>
    /// Non-empty, at most 160 characters, with no surrounding whitespace and no control characters.
    /// </summary>
    private static bool LocalIdentity(string? value)
        => value is { Length: > 0 and <= 160 }
            && value.Trim() == value && !value.Any(char.IsControl);

    /// <summary>
    /// Accepts a canonical UUID or a 38-character id made of the "hecv2_" prefix followed by 32
    /// lowercase hex digits.
    /// </summary>
    private static bool LocalReceiptId(string? value)
        => IsCanonicalStableId(value) || value is { Length: 38 }
            && value.StartsWith("hecv2_", StringComparison.Ordinal)
            && value[6..].All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// Every local digest goes through System.Text.Json and DeterministicPayloadV1, so the hashed
    /// bytes depend on the serializer's property order for each value's type.
    /// </summary>
    private static string LocalReversalHash<T>(T value)
        => DeterministicPayloadV1.Create(JsonSerializer.Serialize(value)).Sha256Hex;

    /// <summary>
    /// Local rejections carry no digests and versions 0. Every code shares the same message, so
    /// only the code tells them apart.
    /// </summary>
    private static PosPaymentReversalLocalCurrentResult RejectLocalReversal(string code)
        => new(new PosPaymentReversalResult(
            PosPaymentReversalDisposition.Rejected, code, "The exact local reversal facts are unavailable.", null,
            null, null, 0, 0, ImmutableArray<PosPaymentReversalPersistIntent>.Empty,
            ImmutableArray<PosPaymentReversedEventIntent>.Empty, null),
            null, ImmutableArray<PosPaymentLocalCurrentItemFact>.Empty, null);

    /// <summary>True when the source reversal must be refused: some OTHER active
    /// payment still carries an overcollection amount behind a change tender, so
    /// removing the source could never cover it and change would be owed that no
    /// network exists to refund. <paramref name="activePayments"/> carries
    /// (key, gross amount, recognized amount) per non-reversed payment.</summary>
    public static bool RefusesBehindChangeTender(
        string sourcePaymentKey,
        IEnumerable<(string PaymentKey, decimal GrossAmount, decimal RecognizedAmount)> activePayments)
        => activePayments.Any(payment =>
            !string.Equals(payment.PaymentKey, sourcePaymentKey, StringComparison.Ordinal)
            && payment.GrossAmount > payment.RecognizedAmount);

    /// <summary>
    /// True when a reopen would steal a table a newer bill already holds. The
    /// refused wave is the round's only record, so its items would re-send into
    /// the newer bill with nowhere to leave it afterwards — a silent
    /// double-occupancy. A restore that does not take a table held by any other
    /// occupying bill is never refused.
    /// </summary>
    public static bool RefusesReopenOnTakenTable(
        bool heldTableBefore,
        bool holdsTableAfter,
        IReadOnlyCollection<PosTableBillYieldCandidate> otherOccupyingBills)
    {
        // Refuses only a reopen that newly takes the table, held after but not before, and only
        // when PosTableBillYieldRule.AdmitsNewBill does not admit it against the other occupying
        // bills.
        ArgumentNullException.ThrowIfNull(otherOccupyingBills);
        return !heldTableBefore && holdsTableAfter
            && !PosTableBillYieldRule.AdmitsNewBill(otherOccupyingBills);
    }

    /// <summary>
    /// Shallow null checks only; nested members and collections are left to the later checks.
    /// </summary>
    private static bool HasStructuralInput(
        PosKernelExecutionContext context,
        PosPaymentReversalCommand command,
        PosPaymentReversalSnapshot snapshot)
        => context is not null
            && context.Policy is not null
            && command is not null
            && snapshot is not null
            && snapshot.Order is not null
            && snapshot.PaymentType is not null
            && snapshot.Payment is not null
            && snapshot.AuthorizationLease is not null;

    /// <summary>
    /// Null strings pass here because only length is bounded; formats are checked after hashing.
    /// Ledger evidence is optional and bounded only when present.
    /// </summary>
    private static bool HasPreHashBounds(
        PosKernelExecutionContext context,
        PosPaymentReversalCommand command,
        PosPaymentReversalSnapshot snapshot)
        => IsBounded(context.BranchId, 64)
            && IsBounded(context.NodeId, 128)
            && IsBounded(context.DeviceId, 128)
            && IsBounded(context.UserId, 64)
            && IsBounded(context.OperationId, 64)
            && IsBounded(context.IdempotencyKey, 160)
            && IsBounded(context.Policy.CurrencyCode, 8)
            && IsBounded(command.OrderStableSyncId, 64)
            && IsBounded(command.PaymentSourceOperationId, 64)
            && IsBounded(command.PaymentTypeStableSyncId, 64)
            && IsBounded(command.CurrencyCode, 8)
            && IsBounded(command.PermissionLeaseId, 64)
            && command.Reason?.Length <= 2000
            && IsBounded(snapshot.SnapshotSha256, 64)
            && IsBounded(snapshot.Order.SnapshotSha256, 64)
            && IsBounded(snapshot.Order.OrderStableSyncId, 64)
            && IsBounded(snapshot.Order.Status, 64)
            && IsBounded(snapshot.Order.CurrencyCode, 8)
            && IsBounded(snapshot.PaymentType.SnapshotSha256, 64)
            && IsBounded(snapshot.PaymentType.PaymentTypeStableSyncId, 64)
            && IsBounded(snapshot.Payment.SnapshotSha256, 64)
            && IsBounded(snapshot.Payment.PaymentSourceOperationId, 64)
            && IsBounded(snapshot.Payment.OrderStableSyncId, 64)
            && IsBounded(snapshot.Payment.PaymentTypeStableSyncId, 64)
            && IsBounded(snapshot.Payment.CurrencyCode, 8)
            && (snapshot.LedgerEvidence is null
                || (IsBounded(snapshot.LedgerEvidence.SnapshotSha256, 64)
                    && IsBounded(snapshot.LedgerEvidence.PaymentStatus, 64)))
            && HasBoundedLease(snapshot.AuthorizationLease);

    /// <summary>
    /// Business id must be positive, CreatedAtUtc non-default with zero offset, and the node,
    /// device, user, operation and idempotency ids canonical. The three version strings must match
    /// exactly.
    /// </summary>
    private static bool HasValidContext(PosKernelExecutionContext context)
        => context.BusinessId > 0
            && context.CreatedAtUtc != default
            && context.CreatedAtUtc.Offset == TimeSpan.Zero
            && HasCanonicalNodeIdentity(context.NodeId)
            && HasCanonicalDeviceIdentity(context.DeviceId)
            && IsCanonicalStableId(context.UserId)
            && IsCanonicalStableId(context.OperationId)
            && HasCanonicalIdempotencyKey(context.IdempotencyKey)
            && string.Equals(context.EngineVersion, RequiredEngineVersion, StringComparison.Ordinal)
            && string.Equals(context.ContractVersion, RequiredContractVersion, StringComparison.Ordinal)
            && string.Equals(context.SnapshotVersion, RequiredSnapshotVersion, StringComparison.Ordinal);

    /// <summary>
    /// All identifiers must be canonical UUIDs, and the source payment's operation id may not equal
    /// the authorization lease id.
    /// </summary>
    private static bool HasValidStableIdentities(PosPaymentReversalCommand command, PosPaymentReversalSnapshot snapshot)
        => IsCanonicalStableId(command.OrderStableSyncId)
            && IsCanonicalStableId(command.PaymentSourceOperationId)
            && IsCanonicalStableId(command.PaymentTypeStableSyncId)
            && IsCanonicalStableId(command.PermissionLeaseId)
            && IsCanonicalStableId(snapshot.Order.OrderStableSyncId)
            && IsCanonicalStableId(snapshot.PaymentType.PaymentTypeStableSyncId)
            && IsCanonicalStableId(snapshot.Payment.PaymentSourceOperationId)
            && IsCanonicalStableId(snapshot.Payment.OrderStableSyncId)
            && IsCanonicalStableId(snapshot.Payment.PaymentTypeStableSyncId)
            && !string.Equals(command.PaymentSourceOperationId, snapshot.AuthorizationLease.LeaseId, StringComparison.Ordinal);

    /// <summary>
    /// Only checks digest format; ComputeNormalizedSnapshotSha256 verifies the top-level value
    /// afterwards.
    /// </summary>
    private static bool HasValidSnapshotHashes(PosPaymentReversalSnapshot snapshot)
        => IsLowercaseSha256(snapshot.SnapshotSha256)
            && IsLowercaseSha256(snapshot.Order.SnapshotSha256)
            && IsLowercaseSha256(snapshot.PaymentType.SnapshotSha256)
            && IsLowercaseSha256(snapshot.Payment.SnapshotSha256)
            && IsLowercaseSha256(snapshot.AuthorizationLease.SnapshotSha256)
            && IsLowercaseSha256(snapshot.AuthorizationLease.UserScopeSha256)
            && IsLowercaseSha256(snapshot.AuthorizationLease.TokenSha256);

    /// <summary>
    /// Offline-safe rule: the evidence must be verified, collecting and "Completed", with no side
    /// ledgers, campaigns, reversals, refunds or returns. Captured must equal net collected, which
    /// must equal AmountPaid and cover the payment amount.
    /// </summary>
    private static bool HasExactLedgerSafetyEvidence(PosPaymentReversalSnapshot snapshot)
    {
        var evidence = snapshot.LedgerEvidence;
        return evidence is not null
            && IsLowercaseSha256(evidence.SnapshotSha256)
            && evidence.IsLedgerTruthVerified
            && evidence.IsCollectingTender
            && string.Equals(evidence.PaymentStatus, "Completed", StringComparison.Ordinal)
            && !evidence.RequiresGiftCardLedger
            && !evidence.RequiresCashLedger
            && !evidence.HasCampaignDiscount
            && !evidence.HasCustomerAccountLedger
            && !evidence.HasProviderLedger
            && !evidence.HasReversalHistory
            && !evidence.HasRefundHistory
            && HasValidMoney(evidence.TotalCaptured, true)
            && HasValidMoney(evidence.TotalReturned, false)
            && HasValidMoney(evidence.NetCollected, false)
            && evidence.TotalReturned == 0m
            && evidence.TotalCaptured == evidence.NetCollected
            && evidence.NetCollected == snapshot.Order.AmountPaid
            && evidence.TotalCaptured >= snapshot.Payment.Amount;
    }

    /// <summary>
    /// Cloud rule: returns are allowed, provided net collected equals captured minus returned. For
    /// example, captured 100 and returned 20 require net 80 and AmountPaid 80, and any payment
    /// amount up to 100 fits.
    /// </summary>
    private static bool HasExactCloudLedgerEvidence(PosPaymentReversalSnapshot snapshot)
    {
        var evidence = snapshot.LedgerEvidence;
        return evidence is not null
            && IsLowercaseSha256(evidence.SnapshotSha256)
            && evidence.IsLedgerTruthVerified
            && evidence.IsCollectingTender
            && string.Equals(evidence.PaymentStatus, "Completed", StringComparison.Ordinal)
            && HasValidMoney(evidence.TotalCaptured, true)
            && HasValidMoney(evidence.TotalReturned, false)
            && HasValidMoney(evidence.NetCollected, false)
            && evidence.TotalReturned <= evidence.TotalCaptured
            && evidence.NetCollected == evidence.TotalCaptured - evidence.TotalReturned
            && evidence.NetCollected == snapshot.Order.AmountPaid
            && evidence.TotalCaptured >= snapshot.Payment.Amount;
    }

    /// <summary>
    /// The lease must name this business, node, device and user with null branch, and match the
    /// profile's permission, scope, capability, command and engine strings. It must be unrevoked,
    /// hold the command's fencing epoch at or above the minimum valid epoch, and cover CreatedAtUtc
    /// in the half-open window [NotBeforeUtc, ExpiresAtUtc) of at most 24 hours, with IssuedAtUtc
    /// equal to NotBeforeUtc.
    /// </summary>
    private static bool HasValidAuthorizationLease(
        PosPaymentReversalTransportProfile profile,
        PosKernelExecutionContext context,
        PosPaymentReversalCommand command,
        PosPaymentAuthorizationLeaseSnapshot lease)
        => lease.BusinessId == context.BusinessId
            && lease.BranchId is null
            && string.Equals(lease.NodeId, context.NodeId, StringComparison.Ordinal)
            && string.Equals(lease.LocalDeviceId, context.DeviceId, StringComparison.Ordinal)
            && string.Equals(lease.UserId, context.UserId, StringComparison.Ordinal)
            && string.Equals(lease.LeaseId, command.PermissionLeaseId, StringComparison.Ordinal)
            && lease.IsUserScopeVerified
            && lease.IsRequiredPermissionVerified
            && string.Equals(lease.RequiredUserPermission, profile.RequiredUserPermission, StringComparison.Ordinal)
            && string.Equals(lease.ScopeKey, profile.ScopeKey, StringComparison.Ordinal)
            && string.Equals(lease.Capability, profile.Capability, StringComparison.Ordinal)
            && string.Equals(lease.Permission, profile.LeasePermission, StringComparison.Ordinal)
            && string.Equals(lease.CommandType, profile.CommandType, StringComparison.Ordinal)
            && lease.CommandContractVersion == profile.CommandContractVersion
            && string.Equals(lease.EngineVersion, profile.EngineVersion, StringComparison.Ordinal)
            && !lease.IsRevoked
            && lease.FencingEpoch == command.AuthorizationFencingEpoch
            && lease.FencingEpoch > 0 && lease.FencingEpoch < long.MaxValue
            && lease.MinimumValidFencingEpoch > 0 && lease.MinimumValidFencingEpoch < long.MaxValue
            && lease.FencingEpoch >= lease.MinimumValidFencingEpoch
            && lease.IssuedAtUtc == lease.NotBeforeUtc
            && lease.NotBeforeUtc.Offset == TimeSpan.Zero
            && lease.ExpiresAtUtc.Offset == TimeSpan.Zero
            && lease.ExpiresAtUtc > lease.NotBeforeUtc
            && lease.ExpiresAtUtc - lease.NotBeforeUtc <= MaximumAuthorizationLeaseLifetime
            && context.CreatedAtUtc >= lease.NotBeforeUtc
            && context.CreatedAtUtc < lease.ExpiresAtUtc
            && IsCanonicalStableId(lease.LeaseId)
            && IsCanonicalStableId(lease.CloudBridgeDeviceId)
            && IsCanonicalStableId(lease.BridgeTokenId)
            && IsCanonicalStableId(lease.ParentPrincipalLeaseId)
            && lease.RoleVersion > 0;

    /// <summary>
    /// Binds the command to the snapshot by order version, order id (on both order and payment),
    /// source operation id, payment type id (on both payment type and payment) and the full payment
    /// amount, so only whole-payment reversals pass.
    /// </summary>
    private static bool HasExactSourceBinding(PosPaymentReversalCommand command, PosPaymentReversalSnapshot snapshot)
        => command.ExpectedOrderVersion == snapshot.Order.Version
            && string.Equals(command.OrderStableSyncId, snapshot.Order.OrderStableSyncId, StringComparison.Ordinal)
            && string.Equals(command.OrderStableSyncId, snapshot.Payment.OrderStableSyncId, StringComparison.Ordinal)
            && string.Equals(command.PaymentSourceOperationId, snapshot.Payment.PaymentSourceOperationId, StringComparison.Ordinal)
            && string.Equals(command.PaymentTypeStableSyncId, snapshot.PaymentType.PaymentTypeStableSyncId, StringComparison.Ordinal)
            && string.Equals(command.PaymentTypeStableSyncId, snapshot.Payment.PaymentTypeStableSyncId, StringComparison.Ordinal)
            && command.Amount == snapshot.Payment.Amount
            && string.Equals(command.CurrencyCode, contextCurrency(snapshot), StringComparison.Ordinal);

    /// <summary>
    /// Yields the shared currency only when the order and the payment agree on it.
    /// </summary>
    private static string contextCurrency(PosPaymentReversalSnapshot snapshot)
        => snapshot.Order.CurrencyCode == snapshot.Payment.CurrencyCode ? snapshot.Order.CurrencyCode : string.Empty;

    /// <summary>
    /// Money format is checked for every field. The order must satisfy FinalAmount == AmountPaid +
    /// AmountDue and have paid at least the reversal amount.
    /// </summary>
    private static bool HasValidFinancialState(
        PosPaymentReversalCommand command,
        PosPaymentReversalSnapshot snapshot)
        => HasValidMoney(command.Amount, true)
            && HasValidMoney(snapshot.Payment.Amount, true)
            && HasValidMoney(snapshot.Payment.RefundedAmount, false)
            && HasValidMoney(snapshot.Order.FinalAmount, true)
            && HasValidMoney(snapshot.Order.AmountPaid, false)
            && HasValidMoney(snapshot.Order.AmountDue, false)
            && snapshot.Order.FinalAmount == snapshot.Order.AmountPaid + snapshot.Order.AmountDue
            && snapshot.Order.AmountPaid >= command.Amount;

    /// <summary>
    /// Rejects null input, input over 2000 characters, or non-whitespace control characters.
    /// Otherwise it applies NFC and collapses each whitespace run to one space, dropping leading
    /// and trailing whitespace. For example, "  too   late\n" becomes "too late". The result must
    /// be 1..MaximumReasonLength characters.
    /// </summary>
    public static bool TryNormalizeReason(string? value, out string normalized)
    {
        normalized = string.Empty;
        if (value is null || value.Length > 2000 || value.Any(character => char.IsControl(character) && !char.IsWhiteSpace(character)))
            return false;
        string canonical;
        // Normalize throws ArgumentException on ill-formed UTF-16 such as a lone surrogate; that
        // is treated as an invalid reason.
        try { canonical = value.Normalize(NormalizationForm.FormC); }
        catch (ArgumentException) { return false; }

        var builder = new StringBuilder(Math.Min(canonical.Length, MaximumReasonLength));
        var pendingSpace = false;
        foreach (var character in canonical)
        {
            if (char.IsWhiteSpace(character))
            {
                // A space is only queued when text already exists, which drops leading whitespace.
                // A queued space is only written before the next visible character, which drops
                // trailing whitespace.
                pendingSpace = builder.Length > 0;
                continue;
            }
            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }
            builder.Append(character);
            // Stops as soon as the limit is passed instead of building the whole string.
            if (builder.Length > MaximumReasonLength)
                return false;
        }
        normalized = builder.ToString();
        return normalized.Length > 0 && normalized.Length <= MaximumReasonLength;
    }

    /// <summary>
    /// Hashes the snapshot's parts, leaving out its own top-level digest. Evaluate compares this
    /// value with snapshot.SnapshotSha256.
    /// </summary>
    public static string ComputeNormalizedSnapshotSha256(PosPaymentReversalSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var payload = JsonSerializer.Serialize(new
        {
            snapshot.Order, snapshot.PaymentType, snapshot.Payment,
            snapshot.LedgerEvidence, snapshot.AuthorizationLease,
        });
        return DeterministicPayloadV1.Create(payload).Sha256Hex;
    }

    /// <summary>
    /// Covers every context field, the policy, the profile's identifying fields, the command with
    /// its reason replaced by the normalized text, and the whole snapshot, so the same command
    /// under a different profile or snapshot hashes differently.
    /// </summary>
    private static string ComputeCommandSha256(
        PosPaymentReversalTransportProfile profile,
        PosKernelExecutionContext context,
        PosPaymentReversalCommand command,
        PosPaymentReversalSnapshot snapshot,
        string normalizedReason)
    {
        var payload = JsonSerializer.Serialize(new
        {
            context.BusinessId, context.BranchId, context.NodeId, context.DeviceId,
            context.UserId, context.EngineVersion, context.ContractVersion,
            context.SnapshotVersion, context.OperationId, context.IdempotencyKey,
            CreatedAtUtc = DeterministicUtcTimestampV1.Format(context.CreatedAtUtc), context.Policy, Profile = new
            {
                profile.CommandType,
                profile.CommandContractVersion,
                profile.EngineVersion,
                profile.Capability,
                profile.RequiredUserPermission,
                profile.ScopeKey,
                profile.LeasePermission,
                profile.RequiredBundleTypes,
            },
            Command = command with { Reason = normalizedReason }, Snapshot = snapshot,
        });
        return DeterministicPayloadV1.Create(payload).Sha256Hex;
    }

    /// <summary>
    /// Omits the order's own SnapshotSha256, which is why AcceptFinancialReversal can compute it
    /// before filling that field in.
    /// </summary>
    private static string ComputeOrderSha256(PosPaymentReversalOrderResult order)
    {
        var payload = JsonSerializer.Serialize(new
        {
            order.OrderStableSyncId, order.Version, order.Status,
            order.CurrencyCode, order.FinalAmount, order.AmountPaid, order.AmountDue,
        });
        return DeterministicPayloadV1.Create(payload).Sha256Hex;
    }

    /// <summary>
    /// The disposition is hashed by enum name, so renaming a member changes every stored result
    /// digest.
    /// </summary>
    private static string ComputeResultSha256(
        string commandSha256,
        string preStateSha256,
        PosPaymentReversalDisposition disposition,
        string? rejectionCode,
        PosPaymentReversalOrderResult? resultingOrder,
        ImmutableArray<PosPaymentReversalPersistIntent> reversalIntents,
        ImmutableArray<PosPaymentReversedEventIntent> eventIntents)
    {
        var payload = JsonSerializer.Serialize(new
        {
            commandSha256, preStateSha256, disposition = disposition.ToString(), rejectionCode,
            resultingOrder, reversalIntents, eventIntents,
        });
        return DeterministicPayloadV1.Create(payload).Sha256Hex;
    }

    /// <summary>
    /// The scale is read from bits 16–23 of the decimal's flags word. Trailing zeros count, so
    /// 1.00m passes and 1.000m fails.
    /// </summary>
    private static bool HasValidMoney(decimal value, bool positive = false)
    {
        if ((positive && value <= 0) || value < 0 || value > MaximumReversalAmount) return false;
        return (decimal.GetBits(value)[3] >> 16 & 0x7f) <= 2;
    }

    private static bool IsCurrency(string? value)
        => value is { Length: 3 } && value.All(character => character is >= 'A' and <= 'Z');

    /// <summary>
    /// Requires lowercase "D" format and a non-empty GUID. Uppercase input parses but fails the
    /// ordinal round-trip, because ToString("D") emits lowercase.
    /// </summary>
    private static bool IsCanonicalStableId(string? value)
        => value is not null && Guid.TryParseExact(value, "D", out var parsed)
            && parsed != Guid.Empty && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Exactly 64 lowercase hex characters, with at least one digit other than '0'.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
        => value is { Length: 64 } && value.Any(character => character != '0')
            && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Null passes here; only the length is bounded.
    /// </summary>
    private static bool IsBounded(string? value, int maximumLength) => value is null || value.Length <= maximumLength;

    private static bool HasCanonicalNodeIdentity(string? value)
        => value is { Length: > 0 and <= 128 } && value.Trim() == value && !value.Any(char.IsControl);

    /// <summary>
    /// Only ASCII letters and digits plus '-', '.', '_' and '~' are allowed, at 1..128 characters.
    /// </summary>
    private static bool HasCanonicalDeviceIdentity(string? value)
        => value is { Length: > 0 and <= 128 } && value.All(character =>
            char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_' or '~');

    private static bool HasCanonicalIdempotencyKey(string? value)
        => value is { Length: > 0 and <= 160 } && value.Trim() == value && !value.Any(char.IsControl);

    /// <summary>
    /// Length caps only; formats and values are checked in HasValidSnapshotHashes and
    /// HasValidAuthorizationLease.
    /// </summary>
    private static bool HasBoundedLease(PosPaymentAuthorizationLeaseSnapshot lease)
        => IsBounded(lease.SnapshotSha256, 64)
            && IsBounded(lease.LeaseId, 64)
            && IsBounded(lease.NodeId, 128)
            && IsBounded(lease.LocalDeviceId, 128)
            && IsBounded(lease.CloudBridgeDeviceId, 64)
            && IsBounded(lease.BridgeTokenId, 64)
            && IsBounded(lease.UserId, 64)
            && IsBounded(lease.ParentPrincipalLeaseId, 64)
            && IsBounded(lease.UserScopeSha256, 64)
            && IsBounded(lease.RequiredUserPermission, 128)
            && IsBounded(lease.ScopeKey, 128)
            && IsBounded(lease.Capability, 128)
            && IsBounded(lease.Permission, 128)
            && IsBounded(lease.CommandType, 128)
            && IsBounded(lease.EngineVersion, 128)
            && IsBounded(lease.TokenSha256, 64);
}

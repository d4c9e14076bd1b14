/*
 * Business rules for admitting a POS payment against an open order, shared by the signed-snapshot
 * entry point and the local-current entry point. EvaluateBusiness runs an ordered chain of checks
 * over one PaymentBusinessEvaluation record. The first failing check decides the outcome:
 * BusinessReject returns Rejected and BusinessRequiresOnline returns RequiresOnline, and both
 * carry the command and pre-state hashes. If every check passes, AcceptBusiness works out the
 * captured amount, change, totals and status. It bumps and rehashes the order, builds the payment,
 * event, cash-movement and receipt intents, and hashes the whole result.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

public static partial class PosPaymentCreateKernel
{
    /// <summary>
    /// Facts an entry point gathered for one evaluation. IsLocalCurrent selects message wording
    /// and, together with LocalCashState, the cash path. A null RequiredCashFence puts no route
    /// constraint on drawer impact. IsCourierLedgerCollection is only passed by the local-current
    /// path, so it stays false for snapshot evaluations.
    /// </summary>
    private sealed record PaymentBusinessEvaluation(
        PosKernelExecutionContext Context,
        PosPaymentCreateCommand Command,
        PosOpenOrderSnapshot Order,
        PosPaymentTypePolicySnapshot PaymentType,
        string? OrderRevenueCenterStableSyncId,
        string? CustomerStableSyncId,
        bool HasCustomerOrOpenAccountLedgerHistory,
        bool IsCourierCollection,
        bool HasUnsupportedPaymentHistory,
        bool RequiresReceiptSideEffect,
        PosPaymentCreateCashStateSnapshot? CashState,
        PosOpenCashRegisterFenceSnapshot? OpenCashRegisterFence,
        PosPaymentLocalCurrentCashState? LocalCashState,
        PosPaymentAuthorizationLeaseSnapshot? AuthorizationLease,
        bool? RequiredCashFence,
        bool IsLocalCurrent,
        bool HasQualifiedItemReturnCollection,
        bool HasOnlyPaymentReversalHistory,
        bool HasOnlyPaymentRefundHistory,
        string CommandSha256,
        string PreStateSha256,
        bool IsCourierLedgerCollection = false);

    /// <summary>
    /// Check order is significant, because the first failure fixes the returned code. Shape and
    /// binding checks come before any rule that reads order or tender fields.
    /// </summary>
    private static PosPaymentCreateResult EvaluateBusiness(PaymentBusinessEvaluation evaluation)
    {
        var context = evaluation.Context;
        var command = evaluation.Command;
        var order = evaluation.Order;
        var paymentType = evaluation.PaymentType;

        // A zero amount is rejected here, not treated as a no-op.
        if (!HasValidMoney(command.Amount) || command.Amount <= 0m)
            return BusinessReject("invalid-amount",
                "Payment amount must be positive, capped, and use at most two decimal places.", evaluation);
        if (!HasValidOrderShape(order) || !HasValidPaymentPolicyShape(paymentType))
            return BusinessReject("invalid-snapshot",
                evaluation.IsLocalCurrent
                    ? "The payment order or tender policy is malformed."
                    : "The signed normalized payment snapshot is malformed.",
                evaluation);
        // Ordinal comparison, so ids that differ only in letter case count as a mismatch.
        if (!string.Equals(command.OrderStableSyncId, order.OrderStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(command.PaymentTypeStableSyncId, paymentType.PaymentTypeStableSyncId, StringComparison.Ordinal))
            return BusinessReject("snapshot-binding-mismatch",
                evaluation.IsLocalCurrent
                    ? "Command targets do not match the current order and tender policy."
                    : "Command targets do not match the signed snapshot targets.",
                evaluation);
        // A disabled module defers to online authority instead of rejecting outright.
        if (!context.Policy.PosModuleEnabled)
            return BusinessRequiresOnline("pos-module-disabled",
                evaluation.IsLocalCurrent
                    ? "The business policy does not allow POS payment."
                    : "The signed business policy does not allow POS payment.",
                evaluation);
        // The policy, the command and the order must all pass IsTry; any one failing rejects the
        // payment.
        if (!IsTry(context.Policy.CurrencyCode) || !IsTry(command.CurrencyCode) || !IsTry(order.CurrencyCode))
            return BusinessReject("currency-mismatch",
                evaluation.IsLocalCurrent
                    ? "Payment accepts exact TRY currency only."
                    : "Offline payment V1 accepts exact TRY currency only.",
                evaluation);
        // Optimistic concurrency: the command's expected version must equal the order version
        // exactly, and AcceptBusiness writes Version + 1.
        if (command.ExpectedOrderVersion != order.Version)
            return BusinessReject("order-version-mismatch", "The expected order version is stale.", evaluation);
        if (!HasValidPaidItemAllocations(command, order))
            return BusinessReject("payment-item-allocation-drift",
                "Selected payment items do not match the current order lines.", evaluation);

        // The `is ... or ...` pattern binds to order.Status only. Example: a local-current order
        // with refund history and status "PartiallyRefunded" qualifies here, even though that
        // status is in TerminalStatuses.
        var allowCurrentPartialRefund = (evaluation.IsLocalCurrent ||
                                         evaluation.HasQualifiedItemReturnCollection ||
                                         evaluation.HasOnlyPaymentRefundHistory) &&
                                        order.HasRefundHistory && order.Status is "PartiallyRefunded" or "PartiallyPaid";
        // With refund history consisting only of payment refunds, any accepted open status can
        // also carry a remainder payment.
        var routableRemainder = allowCurrentPartialRefund ||
                                (evaluation.HasOnlyPaymentRefundHistory && order.HasRefundHistory &&
                                 AcceptedOpenStatuses.Contains(order.Status));
        // A remainder route only matters while something is still due; AmountDue of 0 disables it.
        var remainderPayment = routableRemainder && order.AmountDue > 0m;
        // Local-only route for a pending order that has nothing paid yet but has refund history
        // made up solely of payment reversals.
        var localAmendment = evaluation.IsLocalCurrent &&
                             evaluation.HasOnlyPaymentReversalHistory &&
                             order.HasRefundHistory && order.Status == "Pending" &&
                             order.AmountPaid == 0m && order.AmountDue > 0m;
        // The status gate is bypassed only by the remainder or amendment routes. Otherwise the
        // status must be in AcceptedOpenStatuses and not in TerminalStatuses.
        if (!remainderPayment && !localAmendment &&
            (TerminalStatuses.Contains(order.Status) || !AcceptedOpenStatuses.Contains(order.Status)))
            return BusinessReject("order-terminal", "The order is not open for payment.", evaluation);
        if (!HasValidOrderFinancials(order))
            return BusinessReject("invalid-order-financials", "Order ledger totals are inconsistent.", evaluation);
        if (evaluation.HasCustomerOrOpenAccountLedgerHistory)
            return BusinessRequiresOnline("customer-ledger-online-only",
                "Customer and open-account ledger mutations remain cloud-authoritative.", evaluation);
        // Refund history is tolerated only on the two routes computed above; prepaid orders always
        // defer online.
        if (order.IsPrePaid || (order.HasRefundHistory && !remainderPayment && !localAmendment))
            return BusinessRequiresOnline("financial-history-online-only",
                "Prepayment and refund ledgers require online authority.", evaluation);
        if (evaluation.HasUnsupportedPaymentHistory)
            return BusinessRequiresOnline("unsupported-payment-history",
                "The existing payment ledger contains an online-only tender.", evaluation);
        if (!paymentType.IsActive)
            return BusinessRequiresOnline("payment-type-inactive",
                evaluation.IsLocalCurrent
                    ? "The payment type is inactive."
                    : "The signed payment type is inactive.",
                evaluation);
        // Only ManualExternalRecord tenders can be admitted by this kernel; every other collection
        // mode defers online.
        if (paymentType.CollectionMode != PosPaymentCollectionMode.ManualExternalRecord)
            return BusinessRequiresOnline("manual-payment-collection-online-only",
                evaluation.IsLocalCurrent
                    ? "Offline payment requires a manual-external-record collection policy."
                    : "Offline manual payment requires an explicit signed manual-external-record collection policy.",
                evaluation);
        if (command.ValueLedgerKind != paymentType.RequiredValueLedgerKind)
            return BusinessReject("value-ledger-tender-mismatch",
                evaluation.IsLocalCurrent
                    ? "The payment value-ledger claim must match the tender policy."
                    : "The payment value-ledger claim must exactly match the signed tender policy.",
                evaluation);
        // For Loyalty and StoreCredit the claimed customer must equal the order customer.
        // string.Equals treats two nulls as equal, so a null claim passes when the order has no
        // customer.
        if (command.ValueLedgerKind is PosPaymentValueLedgerKind.Loyalty or
            PosPaymentValueLedgerKind.StoreCredit &&
            !string.Equals(
                command.ValueLedgerCustomerStableSyncId,
                evaluation.CustomerStableSyncId,
                StringComparison.Ordinal))
            return BusinessReject("value-ledger-customer-mismatch",
                evaluation.IsLocalCurrent
                    ? "The customer value-ledger claim must match the order customer."
                    : "The customer value-ledger claim must match the signed order customer.",
                evaluation);
        if (paymentType.RequiresApproval)
            return BusinessRequiresOnline("payment-approval-required",
                "Approval-required payments cannot be admitted offline.", evaluation);
        // Any non-zero percentage or fixed commission defers online.
        if (paymentType.CommissionRate != 0m || paymentType.FixedCommissionAmount != 0m)
            return BusinessRequiresOnline("payment-commission-online-only",
                "Commission-bearing payments remain cloud-authoritative.", evaluation);
        // Both limits are inclusive: an amount equal to MinimumAmount or MaximumAmount passes.
        if (command.Amount < paymentType.MinimumAmount || command.Amount > paymentType.MaximumAmount)
            return BusinessReject("payment-amount-out-of-range",
                evaluation.IsLocalCurrent
                    ? "Payment amount is outside the payment-type limits."
                    : "Payment amount is outside the signed payment-type limits.",
                evaluation);
        // A restricted tender also fails when the order has no revenue center at all.
        if (paymentType.IsRevenueCenterRestricted &&
            (evaluation.OrderRevenueCenterStableSyncId == null ||
             !paymentType.AllowedRevenueCenterStableSyncIds.Contains(
                 evaluation.OrderRevenueCenterStableSyncId,
                 StringComparer.Ordinal)))
            return BusinessRequiresOnline("revenue-center-not-allowed",
                "The payment type is not explicitly allowed for this revenue center.", evaluation);

        // Drawer impact comes from the tender flag and the courier-ledger flag. AcceptBusiness
        // recomputes it from the same inputs, so cash intents appear exactly when cash validation
        // ran.
        var entersDrawer = PosPaymentDrawerImpact.EntersDrawer(
            paymentType.AffectsCashDrawer,
            evaluation.IsCourierLedgerCollection);
        // The route must agree with the tender's drawer impact. The local-current path passes true
        // for Cash commands, false for other non-courier commands, and null for courier
        // collections, which skips this check.
        if (evaluation.RequiredCashFence is { } requiredCashFence && requiredCashFence != entersDrawer)
            return BusinessRequiresOnline("transport-profile-drawer-impact-mismatch",
                evaluation.IsLocalCurrent
                    ? "The payment route does not match the tender drawer-impact policy."
                    : "The trusted transport profile must exactly match the signed drawer-impact policy.",
                evaluation);
        if (!entersDrawer)
        {
            // A payment that does not enter the drawer must carry no cash fact at all, whether
            // fence, cash state, local cash state or register claim.
            if (evaluation.OpenCashRegisterFence != null || evaluation.CashState != null ||
                evaluation.LocalCashState != null || command.CashRegisterClaim != null)
                return BusinessReject("cash-fence-on-non-drawer-payment",
                    evaluation.IsLocalCurrent
                        ? "A non-drawer payment must not carry a cash claim."
                        : "A payment that does not affect the cash drawer must not carry a cash fence.",
                    evaluation);
        }
        else
        {
            // Local cash state takes precedence. Otherwise the lease path validates the fence, and
            // with neither present the result is invalid with reason "cash-state-required". That
            // reason becomes the RequiresOnline code.
            var cashValidation = evaluation.LocalCashState is { } localCashState
                ? ValidateLocalCashState(context, command, localCashState)
                : evaluation.AuthorizationLease is { } authorizationLease
                    ? ValidateCashFence(
                        context,
                        command,
                        authorizationLease,
                        evaluation.OpenCashRegisterFence,
                        command.CashRegisterClaim,
                        evaluation.CashState)
                    : (Valid: false, Reason: "cash-state-required");
            // Falls back to 0 only when neither cash state exists, and that case has already
            // failed validation above.
            var expectedClosingAmount = evaluation.LocalCashState?.ExpectedClosingAmount ??
                                        evaluation.CashState?.ExpectedClosingAmount ?? 0m;
            if (!cashValidation.Valid)
                return BusinessRequiresOnline(cashValidation.Reason,
                    evaluation.IsLocalCurrent
                        ? "An exact fresh open cash state is required."
                        : "An exact fresh open cash fence is required.",
                    evaluation);
            // Checks the drawer balance after adding only the captured part. Example: closing
            // 500.00, amount 120.00, due 100.00 gives 600.00, the same figure CreateCashIntents
            // records as the expected balance.
            if (!IsValidCashShiftAmount(decimal.Round(
                    expectedClosingAmount + Math.Min(command.Amount, order.AmountDue),
                    2,
                    MidpointRounding.AwayFromZero)))
                return BusinessReject("cash-shift-amount-out-of-range",
                    "The resulting cash-shift amount exceeds its financial bound.", evaluation);
        }

        // Over-tender (amount above due) is allowed when the payment enters the drawer, or for a
        // courier-ledger collection on a drawer tender. Example: due 50.00 and amount 60.00 on a
        // non-drawer card tender is rejected.
        if (!entersDrawer &&
            !(evaluation.IsCourierLedgerCollection && paymentType.AffectsCashDrawer) &&
            command.Amount > order.AmountDue)
            return BusinessReject("over-tender-requires-cash-drawer",
                "Only a payment explicitly marked as affecting the cash drawer may include change.", evaluation);
        // A courier-ledger collection must be flagged as a courier collection and must cover at
        // least the full amount due.
        if (evaluation.IsCourierLedgerCollection &&
            (!evaluation.IsCourierCollection || command.Amount < order.AmountDue))
            return BusinessReject("courier-collection-partial",
                "A courier collects the delivery's whole remaining balance.", evaluation);

        return AcceptBusiness(evaluation);
    }

    /// <summary>
    /// This and BusinessRequiresOnline differ only in the disposition passed to NonAcceptedCore.
    /// </summary>
    private static PosPaymentCreateResult BusinessReject(
        string code,
        string message,
        PaymentBusinessEvaluation evaluation) => NonAcceptedCore(
        PosPaymentCreateDisposition.Rejected,
        code,
        message,
        evaluation.CommandSha256,
        evaluation.PreStateSha256,
        evaluation.Command,
        evaluation.Order);

    private static PosPaymentCreateResult BusinessRequiresOnline(
        string code,
        string message,
        PaymentBusinessEvaluation evaluation) => NonAcceptedCore(
        PosPaymentCreateDisposition.RequiresOnline,
        code,
        message,
        evaluation.CommandSha256,
        evaluation.PreStateSha256,
        evaluation.Command,
        evaluation.Order);

    /// <summary>
    /// Reached only after every rule in EvaluateBusiness passed, so the cash facts needed by the
    /// drawer branch are present.
    /// </summary>
    private static PosPaymentCreateResult AcceptBusiness(PaymentBusinessEvaluation evaluation)
    {
        var context = evaluation.Context;
        var command = evaluation.Command;
        var order = evaluation.Order;
        var paymentType = evaluation.PaymentType;
        // Example: due 80.00 and amount 100.00 give captured 80.00, change 20.00, AmountPaid
        // raised by 80.00 and AmountDue 0.
        var capturedAmount = Math.Min(command.Amount, order.AmountDue);
        var changeAmount = command.Amount - capturedAmount;
        var amountPaid = order.AmountPaid + capturedAmount;
        var amountDue = order.AmountDue - capturedAmount;
        // A zero balance becomes "Completed" when IsOperationallyComplete holds, otherwise "Paid";
        // any remaining balance gives "PartiallyPaid".
        var status = amountDue == 0m
            ? IsOperationallyComplete(order) ? "Completed" : "Paid"
            : "PartiallyPaid";
        // An empty PaidItems list leaves every line allocation unchanged.
        var itemAllocations = command.PaidItems.IsEmpty
            ? order.Items
            : ApplyPaidItemAllocations(order.Items, command.PaidItems);
        // SnapshotHash is cleared in the intermediate copy so no stale digest survives.
        // ComputeNormalizedOrderSha256 does not read that field.
        var orderWithoutHash = order with
        {
            SnapshotHash = string.Empty,
            Version = order.Version + 1L,
            Status = status,
            AmountPaid = amountPaid,
            AmountDue = amountDue,
            ChangeAmount = changeAmount,
            HasPaymentHistory = true,
            Items = itemAllocations
        };
        var resultingOrder =
            orderWithoutHash with { SnapshotHash = ComputeNormalizedOrderSha256(orderWithoutHash) };

        // The persisted payment records the full tendered amount, change included, stamped with
        // the new order version.
        var payments = ImmutableArray.Create(new PosPaymentPersistIntent(
            command.PaymentStableSyncId,
            command.OrderStableSyncId,
            command.PaymentTypeStableSyncId,
            paymentType.Category,
            command.Amount,
            command.CurrencyCode,
            resultingOrder.Version,
            context.OperationId,
            context.IdempotencyKey,
            context.CreatedAtUtc));
        var events = ImmutableArray.Create(new PosPaymentCreatedEventIntent(
            "payment.created",
            command.PaymentStableSyncId,
            command.OrderStableSyncId,
            context.UserId,
            command.Amount,
            command.CurrencyCode,
            context.CreatedAtUtc));
        // The else branch dereferences CashState and the fence with `!`. It is reached only when
        // there is no local cash state and ValidateCashFence returned valid.
        var cashMovements = PosPaymentDrawerImpact.EntersDrawer(
            paymentType.AffectsCashDrawer,
            evaluation.IsCourierLedgerCollection)
            ? evaluation.LocalCashState is { } localCashState
                ? CreateCashIntents(context, command, localCashState, capturedAmount)
                : CreateCashIntents(
                    context,
                    command,
                    evaluation.CashState!,
                    evaluation.OpenCashRegisterFence!,
                    capturedAmount)
            : ImmutableArray<PosCashMovementIntent>.Empty;
        // A receipt is requested if the command, the tender or the evaluation asks for one.
        var sideEffects = command.PrintReceipt || paymentType.PrintReceipt || evaluation.RequiresReceiptSideEffect
            ? ImmutableArray.Create(new PosSideEffectIntent("receipt.print-requested", command.PaymentStableSyncId))
            : ImmutableArray<PosSideEffectIntent>.Empty;
        // An accepted result hashes with a null rejection code, so it cannot collide with a
        // non-accepted outcome over the same inputs.
        var resultHash = ComputeResultSha256(
            evaluation.CommandSha256,
            evaluation.PreStateSha256,
            PosPaymentCreateDisposition.Accepted,
            null,
            resultingOrder,
            payments,
            events,
            cashMovements,
            sideEffects);
        // Returns both the prior and the resulting order version, so callers can apply the change
        // as a compare-and-set.
        return new PosPaymentCreateResult(
            PosPaymentCreateDisposition.Accepted,
            null,
            null,
            evaluation.CommandSha256,
            evaluation.PreStateSha256,
            resultHash,
            command.OrderStableSyncId,
            command.PaymentStableSyncId,
            order.Version,
            resultingOrder.Version,
            capturedAmount,
            changeAmount,
            amountPaid,
            amountDue,
            status,
            payments,
            events,
            cashMovements,
            sideEffects,
            resultingOrder);
    }

    /// <summary>
    /// ToDictionary throws on duplicate item ids. Allocations naming no existing line are ignored
    /// here, and lines without an allocation pass through unchanged.
    /// </summary>
    private static ImmutableArray<PosOpenOrderItemSnapshot> ApplyPaidItemAllocations(
        ImmutableArray<PosOpenOrderItemSnapshot> items,
        ImmutableArray<PosPaymentItemAllocation> allocations)
    {
        var byItem = allocations.ToDictionary(allocation => allocation.OrderItemStableSyncId, StringComparer.Ordinal);
        return items.Select(item =>
            {
                if (!byItem.TryGetValue(item.OrderItemStableSyncId, out var allocation)) return item;
                // Example: quantity 3, already paid 1, allocation 2 gives 3, which equals
                // Quantity, so the line becomes "Paid". Below that, the prior status is kept.
                var paid = item.QuantityPaid + allocation.Quantity;
                return item with
                {
                    QuantityPaid = paid,
                    Status = paid == item.Quantity ? "Paid" : item.Status
                };
            })
            .ToImmutableArray();
    }

    /// <summary>
    /// Snapshot variant: register, shift and epoch come from the fence, while shift version and
    /// balance come from the cash state. checked makes a shift version at long.MaxValue throw
    /// OverflowException instead of wrapping.
    /// </summary>
    private static ImmutableArray<PosCashMovementIntent> CreateCashIntents(
        PosKernelExecutionContext context,
        PosPaymentCreateCommand command,
        PosPaymentCreateCashStateSnapshot cashState,
        PosOpenCashRegisterFenceSnapshot fence,
        decimal capturedAmount)
    {
        // Example: closing 250.00 plus captured 80.00 gives an expected balance of 330.00, and
        // shift version 7 becomes 8.
        var expectedBalance = decimal.Round(
            cashState.ExpectedClosingAmount + capturedAmount,
            2,
            MidpointRounding.AwayFromZero);
        return ImmutableArray.Create(new PosCashMovementIntent(
            command.PaymentStableSyncId,
            command.OrderStableSyncId,
            fence.RegisterStableSyncId,
            fence.CashShiftStableSyncId,
            fence.RegisterEpoch,
            cashState.CashShiftVersion,
            checked(cashState.CashShiftVersion + 1L),
            cashState.ExpectedClosingAmount,
            expectedBalance,
            capturedAmount,
            command.CurrencyCode,
            "Inflow",
            context.CreatedAtUtc));
    }

    /// <summary>
    /// Local variant: every register and shift fact comes from the single local cash state.
    /// </summary>
    private static ImmutableArray<PosCashMovementIntent> CreateCashIntents(
        PosKernelExecutionContext context,
        PosPaymentCreateCommand command,
        PosPaymentLocalCurrentCashState cashState,
        decimal capturedAmount)
    {
        var expectedBalance = decimal.Round(
            cashState.ExpectedClosingAmount + capturedAmount,
            2,
            MidpointRounding.AwayFromZero);
        return ImmutableArray.Create(new PosCashMovementIntent(
            command.PaymentStableSyncId,
            command.OrderStableSyncId,
            cashState.RegisterStableSyncId,
            cashState.CashShiftStableSyncId,
            cashState.RegisterEpoch,
            cashState.CashShiftVersion,
            checked(cashState.CashShiftVersion + 1L),
            cashState.ExpectedClosingAmount,
            expectedBalance,
            capturedAmount,
            command.CurrencyCode,
            "Inflow",
            context.CreatedAtUtc));
    }
}

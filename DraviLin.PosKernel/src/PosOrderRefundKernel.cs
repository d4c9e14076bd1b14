/*
 * Decides whether a point-of-sale order refund may go ahead. Each method is a pure function that
 * returns a disposition, a reason code, SHA-256 digests and, on acceptance, the intents a caller
 * persists; nothing here writes state. There are two separate paths. Evaluate takes a transport
 * profile, an execution context, a command and a pinned snapshot, and admits only a narrow
 * manual-tender slice. EvaluateOperational and its existing-snapshot variant check a richer
 * operational command against operational evidence. Both paths run cheap shape and bound checks
 * first, then recompute snapshot digests, then match the command exactly against the evidence, and
 * only after that derive amounts and statuses.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public static class PosOrderRefundKernel
{
    public const string OpenAmountDueReasonCode = "order-refund-amount-due-open";
    /// <summary>
    /// Evaluate's context must carry exactly these three version strings. HasValidContext compares
    /// them ordinally, and any mismatch is Rejected before a digest exists.
    /// </summary>
    public const string RequiredEngineVersion = "pos-order-refund-kernel-v1";
    public const string RequiredContractVersion = "order-refunded-v1";
    /// <summary>
    /// MaximumItemCount (128) caps the item and selection arrays. It also serves as the length cap
    /// for node ids, device ids and several lease text fields.
    /// </summary>
    public const string RequiredSnapshotVersion = "order-refund-snapshot-v1"; public const int MaximumItemCount = 128;
    public const int MaximumReasonLength = 500;
    /// <summary>
    /// Upper bound on ExpiresAtUtc minus NotBeforeUtc for a refund lease. A lease exactly 24 hours
    /// long passes; one tick longer fails.
    /// </summary>
    public static readonly TimeSpan MaximumAuthorizationLeaseLifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// Only orders whose status is exactly Paid or Completed, compared case-sensitively, fall
    /// inside the slice that HasExactSafeEvidence admits.
    /// </summary>
    private static readonly HashSet<string> SafeOrderStatuses = new(
        new[] { "Paid", "Completed" }, StringComparer.Ordinal);

    /// <summary>
    /// Runs the gates in a fixed order and returns at the first failure. No command digest exists
    /// until the reason is normalized, so the earliest rejections carry a null command hash and a
    /// null result hash; from the branch check on, every outcome carries the command digest.
    /// RequiresOnline outcomes mark cases the offline kernel declines to decide, while Reject marks
    /// input that is wrong in itself. Acceptance happens only when every gate passes and
    /// TryBuildReturns yields a positive amount.
    /// </summary>
    public static PosOrderRefundResult Evaluate(
        PosOrderRefundTransportProfile transportProfile,
        PosKernelExecutionContext context,
        PosOrderRefundCommand command,
        PosOrderRefundSnapshot snapshot)
    {
        // Profile trust is the first gate, ahead of the null checks on the other inputs.
        if (!PosOrderRefundTransportProfile.IsTrusted(transportProfile))
        {
            return NonAccepted(
                PosOrderRefundDisposition.Rejected,
                "invalid-transport-profile",
                "A trusted registered order-refund profile is required.",
                null,
                snapshot);
        }

        // Null and default-array checks come before any member access in the following gates, so
        // those gates can read nested members without guards.
        if (!HasStructuralInput(context, command, snapshot))
        {
            return NonAccepted(
                PosOrderRefundDisposition.Rejected,
                "invalid-input",
                "Order refund input is incomplete.",
                null,
                snapshot);
        }

        // Length and format caps run before any hashing or UUID parsing, which keeps the later
        // work bounded for oversized input.
        if (!HasValidBounds(context, command, snapshot) ||
            !HasValidContext(context))
        {
            return NonAccepted(
                PosOrderRefundDisposition.Rejected,
                "invalid-input",
                "Order refund input is invalid or unbounded.",
                null,
                snapshot);
        }

        // The reason is normalized before hashing because the command digest embeds the normalized
        // text rather than the raw one.
        if (!TryNormalizeReason(command.Reason, out var normalizedReason))
        {
            return NonAccepted(
                PosOrderRefundDisposition.Rejected,
                "invalid-reason",
                "Order refund reason must normalize to 1-500 safe characters.",
                null,
                snapshot);
        }

        // Computed only after the structural checks have passed, since it serializes the context,
        // the command and the whole snapshot.
        var commandSha256 = ComputeCommandSha256(
            transportProfile, context, command, snapshot, normalizedReason);

        // An offline refund requires BranchId to be null; any branch value, even a well-formed
        // one, yields RequiresOnline. The lease check below applies the same rule to the lease's
        // own BranchId.
        if (context.BranchId is not null)
        {
            return RequiresOnline(
                "branch-scope-online-only",
                "Offline order refund reserves branch scope as null.",
                commandSha256,
                snapshot);
        }

        // Identities are parsed as GUIDs only here, after the bound checks have already capped
        // each of them at 64 characters.
        if (!HasValidStableIdentities(context, command, snapshot))
        {
            return Reject(
                "invalid-stable-id",
                "Order refund identities must be exact canonical UUID-D values.",
                commandSha256,
                snapshot);
        }

        // The snapshot pin must verify before the lease, binding and evidence checks, because all
        // of those read snapshot fields that the digest covers.
        if (!HasValidSnapshotPin(snapshot))
        {
            return Reject(
                "invalid-snapshot-pin",
                "Order refund snapshot evidence does not match its digest.",
                commandSha256,
                snapshot);
        }

        if (!HasValidAuthorizationLease(
                transportProfile,
                context,
                command,
                snapshot.AuthorizationLease))
        {
            return RequiresOnline(
                "authorization-lease-invalid",
                "An exact active refund-capability lease is required.",
                commandSha256,
                snapshot);
        }

        if (!HasExactSourceBinding(context, command, snapshot))
        {
            return Reject(
                "source-binding-mismatch",
                "The command does not exactly match order, payment, type, currency, or version evidence.",
                commandSha256,
                snapshot);
        }

        // Evidence outside the narrow slice yields RequiresOnline rather than Rejected. This gate
        // also guarantees that Ledger is non-null and that every ReturnedQuantity is zero, which
        // TryBuildReturns and Accept rely on.
        if (!HasExactSafeEvidence(transportProfile, context, snapshot))
        {
            return RequiresOnline(
                "refund-evidence-online-only",
                "Refund financial or side-effect evidence is outside the safe manual-tender slice.",
                commandSha256,
                snapshot);
        }

        // A false result covers any of these: an unknown or duplicate item id, a zero quantity, a
        // quantity above what remains, or a computed amount of zero.
        if (!TryBuildReturns(
                command,
                snapshot,
                out var returns,
                out var refundAmount))
        {
            return Reject(
                "invalid-refund-selection",
                "Refund item selection is missing, duplicated, or exceeds returnable quantity.",
                commandSha256,
                snapshot);
        }

        return Accept(
            context,
            command,
            snapshot,
            normalizedReason,
            commandSha256,
            refundAmount,
            returns);
    }

    /// <summary>
    /// Builds every output of an accepted refund from the validated snapshot. That means the
    /// post-refund order and ledger views, one persist intent, one payment allocation intent, the
    /// item return intents and one order.refunded event, followed by a result digest over all of
    /// them. The order version advances by exactly one from the snapshot version.
    /// </summary>
    private static PosOrderRefundResult Accept(
        PosKernelExecutionContext context,
        PosOrderRefundCommand command,
        PosOrderRefundSnapshot snapshot,
        string reason,
        string commandSha256,
        decimal refundAmount,
        ImmutableArray<PosOrderRefundItemReturnIntent> returns)
    {
        var ledger = snapshot.Ledger;
        // A half-cent tolerance decides full versus partial. Example: captured 100.00, already
        // returned 0 and a refund of 99.99 give 99.995, which is below 100.00, so the order
        // becomes PartiallyRefunded; a refund of 100.00 makes it Refunded.
        var fullyRefunded =
            ledger.TotalReturned + refundAmount + 0.005m >= ledger.TotalCaptured;

        // Maps each returned item to its quantity after this refund. ToDictionary would throw on a
        // duplicate id, but TryBuildReturns has already excluded duplicates.
        var returnedByItem = returns.ToDictionary(
            item => item.OrderItemStableSyncId,
            item => item.ResultingReturnedQuantity,
            StringComparer.Ordinal);

        // Every order item appears in the result, in snapshot order. Items that were not selected
        // keep their existing returned quantity.
        var itemResults = snapshot.Order.Items.Select(item =>
            new PosOrderRefundItemResult(
                item.OrderItemStableSyncId,
                item.Quantity,
                returnedByItem.GetValueOrDefault(
                    item.OrderItemStableSyncId,
                    item.ReturnedQuantity))).ToImmutableArray();

        // The order result is first built with an empty digest, then hashed, then copied with that
        // digest filled in. The stored SnapshotSha256 is therefore the hash of the record whose
        // SnapshotSha256 was empty, so anyone recomputing it must blank that field first.
        var provisionalOrder = new PosOrderRefundOrderResult(
            string.Empty,
            command.OrderStableSyncId,
            snapshot.Order.Version + 1,
            fullyRefunded ? "Refunded" : "PartiallyRefunded",
            snapshot.Order.CurrencyCode,
            itemResults);
        var orderResult = provisionalOrder with
        {
            SnapshotSha256 = ComputeResultSha256(provisionalOrder)
        };

        // Example: captured 100.00, returned 0 and a refund of 40.00 give a resulting returned
        // total of 40.00, and both remaining-amount arguments become 60.00.
        var resultingReturned = RoundMoney(ledger.TotalReturned + refundAmount);
        var ledgerResult = new PosOrderRefundLedgerResult(
            ledger.TotalCaptured,
            resultingReturned,
            RoundMoney(ledger.TotalCaptured - resultingReturned),
            RoundMoney(ledger.TotalCaptured - resultingReturned));

        var persistIntents = ImmutableArray.Create(
            new PosOrderRefundPersistIntent(
                context.OperationId,
                context.IdempotencyKey,
                command.OrderStableSyncId,
                command.PaymentSourceOperationId,
                refundAmount,
                snapshot.Order.CurrencyCode,
                reason,
                context.UserId,
                context.CreatedAtUtc,
                fullyRefunded,
                orderResult.Version));

        // On a partial refund the payment keeps its current status; it becomes Refunded only on a
        // full one.
        var allocationIntents = ImmutableArray.Create(
            new PosOrderRefundPaymentAllocationIntent(
                context.OperationId,
                command.PaymentSourceOperationId,
                command.PaymentTypeStableSyncId,
                refundAmount,
                snapshot.Order.CurrencyCode,
                fullyRefunded ? "Refunded" : snapshot.Payment.Status));

        var events = ImmutableArray.Create(
            new PosOrderRefundedEventIntent(
                "order.refunded",
                command.OrderStableSyncId,
                context.UserId,
                refundAmount,
                snapshot.Order.CurrencyCode,
                fullyRefunded,
                context.CreatedAtUtc));

        // The result digest covers the command and snapshot digests plus every output. Any change
        // to an intent, or to the member names of this anonymous object, changes the hash.
        var resultSha256 = ComputeResultSha256(new
        {
            CommandSha256 = commandSha256,
            SnapshotSha256 = snapshot.SnapshotSha256,
            Order = orderResult,
            Ledger = ledgerResult,
            PersistIntents = persistIntents,
            AllocationIntents = allocationIntents,
            ItemReturns = returns,
            Events = events
        });

        // The result repeats the snapshot version as the prior version and carries the incremented
        // version as the new one.
        return new PosOrderRefundResult(
            PosOrderRefundDisposition.Accepted,
            null,
            null,
            commandSha256,
            snapshot.SnapshotSha256,
            resultSha256,
            snapshot.Order.Version,
            orderResult.Version,
            refundAmount,
            fullyRefunded,
            persistIntents,
            allocationIntents,
            returns,
            events,
            orderResult,
            ledgerResult);
    }

    /// <summary>
    /// Rejected means the input itself breaks a rule. RequiresOnline, below, means this kernel
    /// declines to decide the case offline.
    /// </summary>
    private static PosOrderRefundResult Reject(
        string code,
        string message,
        string commandSha256,
        PosOrderRefundSnapshot snapshot)
        => NonAccepted(
            PosOrderRefundDisposition.Rejected,
            code,
            message,
            commandSha256,
            snapshot);

    private static PosOrderRefundResult RequiresOnline(
        string code,
        string message,
        string commandSha256,
        PosOrderRefundSnapshot snapshot)
        => NonAccepted(
            PosOrderRefundDisposition.RequiresOnline,
            code,
            message,
            commandSha256,
            snapshot);

    /// <summary>
    /// Shapes every non-accepted outcome: zero refund amount, not fully refunded, empty intent
    /// arrays, and null order and ledger results. The prior and new versions are both set to the
    /// snapshot order version, or to 0 when the snapshot or its order is absent. A result digest is
    /// produced only when both the command digest and the snapshot digest exist, and it covers just
    /// those two digests plus the disposition name and the reason code.
    /// </summary>
    private static PosOrderRefundResult NonAccepted(
        PosOrderRefundDisposition disposition,
        string code,
        string message,
        string? commandSha256,
        PosOrderRefundSnapshot? snapshot)
    {
        var version = snapshot?.Order?.Version ?? 0;
        var resultSha256 = commandSha256 is null || snapshot?.SnapshotSha256 is null
            ? null
            : ComputeResultSha256(new
            {
                CommandSha256 = commandSha256,
                SnapshotSha256 = snapshot.SnapshotSha256,
                Disposition = disposition.ToString(),
                ReasonCode = code
            });

        return new PosOrderRefundResult(
            disposition, code, message, commandSha256,
            snapshot?.SnapshotSha256, resultSha256, version, version, 0m, false,
            ImmutableArray<PosOrderRefundPersistIntent>.Empty,
            ImmutableArray<PosOrderRefundPaymentAllocationIntent>.Empty,
            ImmutableArray<PosOrderRefundItemReturnIntent>.Empty,
            ImmutableArray<PosOrderRefundedEventIntent>.Empty,
            null,
            null);
    }

    /// <summary>
    /// Returns true when the open amount due exceeds the half-cent tolerance, except for the
    /// cancellation-excess selection, which is never refused here. Example: an items selection with
    /// 0.004 due gives false; with 0.01 due it gives true.
    /// </summary>
    public static bool RefusesOpenAmountDue(string selectionKind, decimal amountDue)
        => selectionKind != "cancellation-excess" && amountDue > OperationalMoneyTolerance;

    /// <summary>
    /// Operational evaluation that accepts only a snapshot digest matching
    /// ComputeOperationalSnapshotSha256.
    /// </summary>
    public static PosOrderRefundOperationalResult EvaluateOperational(
        PosOrderRefundOperationalContext context,
        PosOrderRefundOperationalCommand command,
        PosOrderRefundOperationalSnapshot snapshot)
        => EvaluateOperationalCore(context, command, snapshot, false);

    /// <summary>
    /// Same evaluation, except that a snapshot whose digest matches
    /// ComputeOperationalSnapshotSha256LegacyV1 is also accepted.
    /// </summary>
    public static PosOrderRefundOperationalResult EvaluateOperationalExistingSnapshotV1(
        PosOrderRefundOperationalContext context,
        PosOrderRefundOperationalCommand command,
        PosOrderRefundOperationalSnapshot snapshot)
        => EvaluateOperationalCore(context, command, snapshot, true);

    /// <summary>
    /// Validation comes first and yields Rejected with no command digest; after that, every outcome
    /// carries the command digest. Authority is checked before evidence binding, so an unverified
    /// authority reports RequiresOnline even when the evidence has also drifted. On acceptance the
    /// result echoes the command's items and tenders unchanged, and the resulting order version is
    /// one above the expected version.
    /// </summary>
    private static PosOrderRefundOperationalResult EvaluateOperationalCore(
        PosOrderRefundOperationalContext context,
        PosOrderRefundOperationalCommand command,
        PosOrderRefundOperationalSnapshot snapshot,
        bool allowLegacyV1SnapshotHash)
    {
        // The null checks come before the validators because each validator reads members without
        // guarding them.
        if (context is null || command is null || snapshot is null ||
            !HasValidOperationalContext(context) ||
            !HasValidOperationalCommand(command) ||
            !HasValidOperationalSnapshot(snapshot, allowLegacyV1SnapshotHash))
        {
            return NotAccepted(
                PosOrderRefundOperationalDisposition.Rejected,
                "order-refund-input-invalid",
                command,
                snapshot);
        }

        // The digest includes IsRefundAuthorityVerified, so the same command with and without
        // verified authority yields different digests.
        var commandSha = Hash(new
        {
            context.BusinessId,
            context.NodeId,
            context.DeviceId,
            context.UserId,
            context.OperationId,
            context.IdempotencyKey,
            CreatedAtUtc = context.CreatedAtUtc,
            context.IsRefundAuthorityVerified,
            command
        });
        if (!context.IsRefundAuthorityVerified)
            return NotAccepted(
                PosOrderRefundOperationalDisposition.RequiresOnline,
                "order-refund-authority-unverified",
                command,
                snapshot,
                commandSha);
        // Order, item and tender binding failures all share one reason code, so the result does
        // not say which part of the evidence drifted.
        if (!HasExactOrderBinding(command, snapshot) ||
            !HasExactItemBinding(context, command, snapshot) ||
            !HasExactTenderBinding(command, snapshot))
            return NotAccepted(
                PosOrderRefundOperationalDisposition.Rejected,
                "order-refund-evidence-drift",
                command,
                snapshot,
                commandSha);
        // A canonical cloud writer may refund any tender. Other writers get RequiresOnline for any
        // tender with a provider ledger, and for a gift-card-ledger tender when the context lacks
        // local gift card support.
        if (!context.IsCanonicalCloudWriter && snapshot.Tenders.Any(tender =>
                tender.HasProviderLedger ||
                (tender.RequiresGiftCardLedger &&
                 !context.SupportsLocalGiftCardLedger)))
            return NotAccepted(
                PosOrderRefundOperationalDisposition.RequiresOnline,
                "order-refund-external-ledger-cloud-required",
                command,
                snapshot,
                commandSha);

        // Uses Money, which rounds half away from zero, unlike RoundMoney on the Evaluate path.
        var returnedTotal = Money(command.LedgerTotalReturned +
                                  command.RequestedAmount);
        var excessSelection =
            command.SelectionKind == "cancellation-excess";
        // Example for a full or items selection: captured 80.00, returned 30.00 and requested
        // 50.00 give 80.00, and since 80.005 >= 80.00 the order becomes Refunded. A request of
        // 20.00 instead gives PartiallyRefunded.
        var status = excessSelection
            ? CancellationExcessResultingStatus(snapshot)
            : returnedTotal + OperationalMoneyTolerance >=
              command.LedgerTotalCaptured
                ? "Refunded"
                : "PartiallyRefunded";
        // A cancellation-excess refund settles the outstanding excess, so the due, change and
        // refund-due amounts drop to zero. Other selections leave the snapshot amounts as they
        // were.
        var resultingAmountDue = excessSelection ? 0m : snapshot.AmountDue;
        var resultingChangeAmount = excessSelection ? 0m : snapshot.ChangeAmount;
        var resultingRefundDue = excessSelection ? 0m : snapshot.RefundDueAmount;
        // The result reuses the input snapshot digest as its snapshot digest rather than hashing a
        // resulting snapshot. The checked increment below cannot overflow, because validation
        // already required ExpectedOrderVersion to be below long.MaxValue.
        var resultSha = snapshot.SnapshotSha256;
        var resultSha256 = Hash(new
        {
            CommandSha256 = commandSha,
            SnapshotSha256 = resultSha,
            OrderStableSyncId = command.OrderStableSyncId,
            ExpectedOrderVersion = command.ExpectedOrderVersion,
            ResultingOrderVersion = checked(command.ExpectedOrderVersion + 1),
            AppliedRefundAmount = command.RequestedAmount,
            ResultingTotalReturned = returnedTotal,
            ResultingAmountDue = resultingAmountDue,
            ResultingChangeAmount = resultingChangeAmount,
            ResultingRefundDueAmount = resultingRefundDue,
            ResultingOrderStatus = status,
            Items = command.Items,
            Tenders = command.Tenders
        });
        return new PosOrderRefundOperationalResult(
            PosOrderRefundOperationalDisposition.Accepted,
            "order-refund-accepted",
            commandSha,
            resultSha,
            resultSha256,
            command.ExpectedOrderVersion,
            checked(command.ExpectedOrderVersion + 1),
            command.RequestedAmount,
            returnedTotal,
            resultingAmountDue,
            resultingChangeAmount,
            resultingRefundDue,
            status,
            true,
            command.Items,
            command.Tenders);
    }

    /// <summary>
    /// Digest over the serialized JSON of the listed snapshot members. SnapshotSha256 itself is
    /// left out, so the stored digest can be compared against a recomputation. Adding, removing or
    /// renaming a member here changes every digest, and snapshots pinned with a digest over a
    /// different member list would then fail HasMatchingOperationalSnapshotSha256.
    /// </summary>
    public static string ComputeOperationalSnapshotSha256(
        PosOrderRefundOperationalSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return Hash(new
        {
            snapshot.OrderStableSyncId,
            snapshot.OrderVersion,
            snapshot.OrderStatus,
            snapshot.OrderType,
            snapshot.CurrencyCode,
            snapshot.TotalAmount,
            snapshot.FinalAmount,
            snapshot.AmountPaid,
            snapshot.AmountDue,
            snapshot.ChangeAmount,
            snapshot.RefundDueAmount,
            snapshot.ActiveManualDiscountAmount,
            snapshot.ActiveCampaignDiscountAmount,
            snapshot.DeliveryStatus,
            snapshot.IsDeliveryWorkflowBypassed,
            snapshot.IsActuallyDelivered,
            snapshot.Items,
            snapshot.Tenders
        });
    }

    /// <summary>
    /// Uses the same member list, except that every item is hashed with QuantityPaid forced to
    /// zero. When any item has a nonzero QuantityPaid, a snapshot pinned this way matches only here
    /// and not in ComputeOperationalSnapshotSha256.
    /// </summary>
    public static string ComputeOperationalSnapshotSha256LegacyV1(
        PosOrderRefundOperationalSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return Hash(new
        {
            snapshot.OrderStableSyncId,
            snapshot.OrderVersion,
            snapshot.OrderStatus,
            snapshot.OrderType,
            snapshot.CurrencyCode,
            snapshot.TotalAmount,
            snapshot.FinalAmount,
            snapshot.AmountPaid,
            snapshot.AmountDue,
            snapshot.ChangeAmount,
            snapshot.RefundDueAmount,
            snapshot.ActiveManualDiscountAmount,
            snapshot.ActiveCampaignDiscountAmount,
            snapshot.DeliveryStatus,
            snapshot.IsDeliveryWorkflowBypassed,
            snapshot.IsActuallyDelivered,
            Items = snapshot.Items.Select(item =>
                    item with { QuantityPaid = decimal.Zero })
                .ToImmutableArray(),
            snapshot.Tenders
        });
    }

    /// <summary>
    /// NodeId may be up to MaximumItemCount (128) characters, with no surrounding whitespace and no
    /// control characters. DeviceId is limited to ASCII letters, digits and - . _ ~, and the
    /// idempotency key may be up to 160 characters. CreatedAtUtc must be non-default with a zero
    /// offset, so a time carrying +03:00 is rejected even when it denotes the same instant.
    /// </summary>
    private static bool HasValidOperationalContext(
        PosOrderRefundOperationalContext c)
        => c.BusinessId > 0 &&
           IsCanonicalStableId(c.UserId) &&
           IsCanonicalStableId(c.OperationId) &&
           HasCanonicalText(
               c.NodeId,
               MaximumItemCount,
               allowEmpty: false) &&
           HasCanonicalDeviceIdentity(
               c.DeviceId) &&
           HasCanonicalText(
               c.IdempotencyKey,
               160,
               allowEmpty: false) &&
           c.CreatedAtUtc != default &&
           c.CreatedAtUtc.Offset == TimeSpan.Zero;

    /// <summary>
    /// Cross-field rules: the returned total may not exceed the captured total; the requested
    /// amount must be positive and no more than the remainder after Money rounding; and the tender
    /// allocations must sum exactly to the request. Example: captured 100.00 and returned 30.00
    /// allow at most 70.00, and allocations of 50.00 and 20.00 satisfy a 70.00 request. The reason
    /// must already be in normalized form, so a double space or a leading blank causes rejection
    /// rather than a rewrite.
    /// </summary>
    private static bool HasValidOperationalCommand(
        PosOrderRefundOperationalCommand c)
        => IsLowercaseSha256(c.AuthorizationProofSha256) &&
           IsCanonicalStableId(c.OrderStableSyncId) &&
           c.ExpectedOrderVersion > 0 &&
           c.ExpectedOrderVersion < long.MaxValue &&
           c.CurrencyCode == "TRY" &&
           IsMoney(c.ChangeAmount) &&
           IsMoney(c.LedgerTotalCaptured, true) &&
           IsMoney(c.LedgerTotalReturned) &&
           IsMoney(c.RequestedAmount, true) &&
           c.LedgerTotalReturned <= c.LedgerTotalCaptured &&
           c.RequestedAmount <=
               Money(c.LedgerTotalCaptured - c.LedgerTotalReturned) &&
           c.SelectionKind is "full" or "items" or "cancellation-excess" &&
           !c.Items.IsDefault &&
           c.Items.Length <= MaximumItemCount &&
           !c.Tenders.IsDefault &&
           c.Tenders.Length is > 0 and <= 32 &&
           TryNormalizeReason(
               c.Reason,
               out var normalizedReason) &&
           string.Equals(
               normalizedReason,
               c.Reason,
               StringComparison.Ordinal) &&
           HasCanonicalItems(c.Items) &&
           HasCanonicalTenders(c.Tenders) &&
           Money(c.Tenders.Sum(tender => tender.AllocationAmount)) ==
           c.RequestedAmount;

    /// <summary>
    /// Refund due may exceed neither the change amount nor the overpayment floored at zero.
    /// Example: paid 120.00 against a final 100.00 caps refund due at 20.00, and also at the change
    /// amount. Active manual plus campaign discounts may not exceed TotalAmount. The digest
    /// comparison comes last, so it is computed only after every cheaper rule has passed.
    /// </summary>
    private static bool HasValidOperationalSnapshot(
        PosOrderRefundOperationalSnapshot s,
        bool allowLegacyV1SnapshotHash)
        => IsLowercaseSha256(s.SnapshotSha256) &&
           IsCanonicalStableId(s.OrderStableSyncId) &&
           s.OrderVersion > 0 &&
           s.OrderVersion < long.MaxValue &&
           HasCanonicalText(
               s.OrderStatus,
               64,
               allowEmpty: false) &&
           s.OrderType is "DineIn" or "TakeAway" or "Delivery" &&
           s.CurrencyCode == "TRY" &&
           IsMoney(s.TotalAmount) &&
           IsMoney(s.FinalAmount) &&
           IsMoney(s.AmountPaid) &&
           IsMoney(s.AmountDue) &&
           IsMoney(s.ChangeAmount) &&
           IsMoney(s.RefundDueAmount) &&
           s.RefundDueAmount <= s.ChangeAmount &&
           s.RefundDueAmount <=
               Money(Math.Max(0, s.AmountPaid - s.FinalAmount)) &&
           IsMoney(s.ActiveManualDiscountAmount) &&
           IsMoney(s.ActiveCampaignDiscountAmount) &&
           s.ActiveManualDiscountAmount + s.ActiveCampaignDiscountAmount <=
               s.TotalAmount &&
           !s.Items.IsDefault &&
           s.Items.Length <= MaximumItemCount &&
           !s.Tenders.IsDefault &&
           s.Tenders.Length is > 0 and <= 32 &&
           HasCanonicalItemEvidence(s.Items) &&
           HasCanonicalDeliveryEvidence(s) &&
           HasMatchingOperationalSnapshotSha256(
               s,
               allowLegacyV1SnapshotHash);

    /// <summary>
    /// The current digest is always tried; the QuantityPaid-zeroed digest is tried only when the
    /// caller passed true.
    /// </summary>
    private static bool HasMatchingOperationalSnapshotSha256(
        PosOrderRefundOperationalSnapshot snapshot,
        bool allowLegacyV1SnapshotHash)
        => string.Equals(
               snapshot.SnapshotSha256,
               ComputeOperationalSnapshotSha256(snapshot),
               StringComparison.Ordinal) ||
           (allowLegacyV1SnapshotHash &&
            string.Equals(
                snapshot.SnapshotSha256,
                ComputeOperationalSnapshotSha256LegacyV1(snapshot),
                StringComparison.Ordinal));

    /// <summary>
    /// Besides equal id, version, currency and change amount, cancellation-excess needs a refund
    /// due above the half-cent tolerance and a requested amount exactly equal to it. The order
    /// status must be in the listed set. Cancelled is allowed only for cancellation-excess with a
    /// final amount of exactly zero.
    /// </summary>
    private static bool HasExactOrderBinding(
        PosOrderRefundOperationalCommand command,
        PosOrderRefundOperationalSnapshot snapshot)
        => string.Equals(
               command.OrderStableSyncId,
               snapshot.OrderStableSyncId,
               StringComparison.Ordinal) &&
           command.ExpectedOrderVersion == snapshot.OrderVersion &&
           string.Equals(
               command.CurrencyCode,
               snapshot.CurrencyCode,
               StringComparison.Ordinal) &&
           command.ChangeAmount == snapshot.ChangeAmount &&
           (command.SelectionKind != "cancellation-excess" ||
            (snapshot.RefundDueAmount > OperationalMoneyTolerance &&
             command.RequestedAmount == snapshot.RefundDueAmount)) &&
           (snapshot.OrderStatus is "Paid" or "Completed" or "Delivered"
                or "Preparing" or "PartiallyPaid" or "PartiallyRefunded"
                or "Pending" or "New" or "Processing" or "InProgress"
                or "HandedOver" or "Ready" ||
            (command.SelectionKind == "cancellation-excess" &&
             snapshot.OrderStatus == "Cancelled" &&
             snapshot.FinalAmount == 0m));

    /// <summary>
    /// Cancellation-excess must carry no items, and the other selections need at least one. When
    /// the snapshot still has an amount due, a full selection is refused outright, and an items
    /// selection must stay within each item's paid but unreturned quantity. Each selected item must
    /// match its evidence by id and version, fit within the unreturned quantity, have verified
    /// stock evidence and not be cancelled, compared case-insensitively.
    /// </summary>
    private static bool HasExactItemBinding(
        PosOrderRefundOperationalContext context,
        PosOrderRefundOperationalCommand command,
        PosOrderRefundOperationalSnapshot snapshot)
    {
        if (command.SelectionKind == "cancellation-excess")
            return command.Items.IsEmpty;
        if (command.Items.Length == 0)
            return false;
        var fullOwnershipRemediation =
            RequiresPaidItemOwnership(snapshot) &&
            command.SelectionKind == "full";
        if (fullOwnershipRemediation)
            return false;
        var ownershipRequired =
            RequiresPaidItemOwnership(snapshot) &&
            command.SelectionKind == "items";
        // By the time this runs, evidence ids are unique and sorted because
        // HasCanonicalItemEvidence passed; a duplicate id would otherwise make ToDictionary throw.
        var evidenceById = snapshot.Items.ToDictionary(
            item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        foreach (var item in command.Items)
        {
            if (!evidenceById.TryGetValue(item.OrderItemStableSyncId,
                    out var evidence) ||
                item.ExpectedItemVersion != evidence.Version ||
                item.Quantity > evidence.Quantity - evidence.ReturnedQuantity ||
                !evidence.IsStockEvidenceVerified ||
                string.Equals(
                    evidence.Status,
                    "Cancelled",
                    StringComparison.OrdinalIgnoreCase))
                return false;
            if (ownershipRequired && !HasPaidItemOwnership(evidence, item.Quantity))
                return false;
        }
        // A canonical cloud writer stops after the per-item checks, skipping both the
        // full-selection match and the amount check below.
        if (context.IsCanonicalCloudWriter) return true;
        if (command.SelectionKind == "full")
        {
            // For a full selection the command must list exactly the non-cancelled items that have
            // unreturned quantity, in ordinal id order, each with a matching version and exactly
            // its unreturned quantity. HasCanonicalItems already requires command items in that
            // order, so a positional comparison is enough.
            var expected = snapshot.Items
                .Where(item =>
                    !string.Equals(
                        item.Status,
                        "Cancelled",
                        StringComparison.OrdinalIgnoreCase) &&
                    item.Quantity - item.ReturnedQuantity > 0)
                .OrderBy(item => item.OrderItemStableSyncId,
                    StringComparer.Ordinal)
                .ToArray();
            if (expected.Length != command.Items.Length ||
                expected.Where((item, index) =>
                    item.OrderItemStableSyncId !=
                    command.Items[index].OrderItemStableSyncId ||
                    item.Version !=
                    command.Items[index].ExpectedItemVersion ||
                    item.Quantity - item.ReturnedQuantity !=
                    command.Items[index].Quantity).Any())
                return false;
        }
        // A full refund must request exactly the ledger remainder; an items refund must request
        // exactly the discounted, capped share. Example: captured 100.00 and returned 25.00 mean a
        // full request must be 75.00.
        var remaining = Money(command.LedgerTotalCaptured -
                              command.LedgerTotalReturned);
        var expectedAmount = command.SelectionKind == "full"
            ? remaining
            : CalculateItemRefundAmount(
                command,
                snapshot,
                evidenceById,
                remaining);
        return expectedAmount > 0 && command.RequestedAmount == expectedAmount;
    }

    /// <summary>
    /// Sums each selected line's prorated price (TotalPrice times selected quantity over line
    /// quantity), then applies the order-level discount share. The dictionary indexer cannot miss,
    /// because HasExactItemBinding checked every id before calling this, and line quantities are
    /// positive, so the division is defined. Example: a line of 3 priced 30.00 with 1 selected
    /// contributes 10.00.
    /// </summary>
    private static decimal CalculateItemRefundAmount(
        PosOrderRefundOperationalCommand command,
        PosOrderRefundOperationalSnapshot snapshot,
        IReadOnlyDictionary<string, PosOrderRefundOperationalItemEvidence>
            evidenceById,
        decimal ledgerRemaining) =>
        CalculateItemRefundShare(
            command.Items.Sum(item =>
            {
                var evidence = evidenceById[item.OrderItemStableSyncId];
                return evidence.TotalPrice * item.Quantity / evidence.Quantity;
            }),
            snapshot.TotalAmount,
            snapshot.ActiveManualDiscountAmount +
            snapshot.ActiveCampaignDiscountAmount,
            ledgerRemaining);

    /// <summary>
    /// Removes the selected lines' proportion of the active discount and caps the result at the
    /// remaining capacity. retainedDiscountAmount holds the discount as a fraction of the order
    /// total, or 0 when the total is zero. Example: selected 40.00, total 100.00 and discount 10.00
    /// give a fraction of 0.1, a share of 4.00 and a refund of 36.00, lowered to the remaining
    /// capacity if that is smaller.
    /// </summary>
    public static decimal CalculateItemRefundShare(
        decimal selectedLinesTotal,
        decimal orderTotalAmount,
        decimal activeDiscountAmount,
        decimal remainingReturnCapacity)
    {
        var discountAmount = Money(activeDiscountAmount);
        var retainedDiscountAmount = orderTotalAmount == 0m
            ? 0m
            : discountAmount / orderTotalAmount;
        var selectedNetShare = Money(selectedLinesTotal *
                                     retainedDiscountAmount);
        return Math.Min(
            Money(selectedLinesTotal - selectedNetShare),
            remainingReturnCapacity);
    }

    /// <summary>
    /// Tenders are paired by position, so the snapshot tenders must appear in the same order as the
    /// command's, which HasCanonicalTenders requires to be ascending by payment source id. Every
    /// requested field must equal its evidence, and each evidence row must carry the same ledger
    /// totals as the command. Each row must also be ledger-verified, collecting and not reversed,
    /// and its allocation must fit its remaining capacity.
    /// </summary>
    private static bool HasExactTenderBinding(
        PosOrderRefundOperationalCommand command,
        PosOrderRefundOperationalSnapshot snapshot)
    {
        if (snapshot.Tenders.Length != command.Tenders.Length) return false;
        for (var index = 0; index < command.Tenders.Length; index++)
        {
            var requested = command.Tenders[index];
            var evidence = snapshot.Tenders[index];
            if (!string.Equals(
                    requested.PaymentSourceOperationId,
                    evidence.PaymentSourceOperationId,
                    StringComparison.Ordinal) ||
                requested.ExpectedPaymentRevision !=
                evidence.PaymentRevision ||
                !string.Equals(
                    requested.PaymentTypeStableSyncId,
                    evidence.PaymentTypeStableSyncId,
                    StringComparison.Ordinal) ||
                requested.PaymentAmount != evidence.PaymentAmount ||
                requested.CurrencyCode != evidence.CurrencyCode ||
                requested.CollectionMode != evidence.CollectionMode ||
                requested.AffectsCashDrawer !=
                    evidence.AffectsCashDrawer ||
                requested.CapturedAmount != evidence.CapturedAmount ||
                requested.AlreadyReturnedAmount !=
                    evidence.AlreadyReturnedAmount ||
                requested.RemainingReturnCapacity !=
                    evidence.RemainingReturnCapacity ||
                command.LedgerTotalCaptured != evidence.LedgerTotalCaptured ||
                command.LedgerTotalReturned != evidence.LedgerTotalReturned ||
                !evidence.IsLedgerTruthVerified ||
                !evidence.IsCollectingTender ||
                evidence.IsReversed ||
                requested.AllocationAmount > evidence.RemainingReturnCapacity)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Being ordinal-sorted and distinct together means the ids are strictly ascending. Quantities
    /// must be positive, with at most three decimals.
    /// </summary>
    private static bool HasCanonicalItems(
        ImmutableArray<PosOrderRefundOperationalItem> items)
    {
        var ids = items.Select(item => item.OrderItemStableSyncId);
        return items.All(item =>
                   IsCanonicalStableId(item.OrderItemStableSyncId) &&
                   item.ExpectedItemVersion > 0 &&
                   item.ExpectedItemVersion < long.MaxValue &&
                   IsQuantity(item.Quantity, true)) &&
               ids.SequenceEqual(ids.Order(StringComparer.Ordinal),
                   StringComparer.Ordinal) &&
               ids.Distinct(StringComparer.Ordinal).Count() == items.Length;
    }

    /// <summary>
    /// Each evidence row needs returned and paid quantities no larger than the line quantity, a
    /// price with at most two decimals and a preparation status from the fixed set. As with command
    /// items, ids must be strictly ascending.
    /// </summary>
    private static bool HasCanonicalItemEvidence(
        ImmutableArray<PosOrderRefundOperationalItemEvidence> items)
    {
        var ids = items.Select(item => item.OrderItemStableSyncId);
        return items.All(item =>
                   IsCanonicalStableId(item.OrderItemStableSyncId) &&
                   item.Version > 0 &&
                   item.Version < long.MaxValue &&
                   IsQuantity(item.Quantity, true) &&
                   IsQuantity(item.ReturnedQuantity) &&
                   item.ReturnedQuantity <= item.Quantity &&
                   IsQuantity(item.QuantityPaid) &&
                   item.QuantityPaid <= item.Quantity &&
                   IsMoney(item.TotalPrice) &&
                   HasCanonicalText(
                       item.Status,
                       64,
                       allowEmpty: false) &&
                   item.PreparationStatus is "Pending" or
                       "ReadyForDelivery" or "Delivered") &&
               ids.SequenceEqual(ids.Order(StringComparer.Ordinal),
                   StringComparer.Ordinal) &&
               ids.Distinct(StringComparer.Ordinal).Count() == items.Length;
    }

    /// <summary>
    /// Example: paid 2 and returned 1 leave 1 ownable unit, so a request for 1 passes and a request
    /// for 2 fails. When paid equals returned, every request fails.
    /// </summary>
    private static bool HasPaidItemOwnership(
        PosOrderRefundOperationalItemEvidence evidence,
        decimal requestedQuantity) =>
        evidence.QuantityPaid > evidence.ReturnedQuantity &&
        requestedQuantity <=
            evidence.QuantityPaid - evidence.ReturnedQuantity;

    /// <summary>
    /// Any positive amount due, however small, switches on the ownership rules; no half-cent
    /// tolerance applies here.
    /// </summary>
    private static bool RequiresPaidItemOwnership(
        PosOrderRefundOperationalSnapshot snapshot) =>
        snapshot.AmountDue > 0;

    /// <summary>
    /// Non-delivery orders must carry no delivery status and neither delivery flag. Delivery orders
    /// may have a null or short canonical status. If one is marked actually delivered, it must not
    /// have bypassed the workflow and its status must be Delivered.
    /// </summary>
    private static bool HasCanonicalDeliveryEvidence(
        PosOrderRefundOperationalSnapshot snapshot)
    {
        if (snapshot.OrderType != "Delivery")
            return snapshot.DeliveryStatus is null &&
                   !snapshot.IsDeliveryWorkflowBypassed &&
                   !snapshot.IsActuallyDelivered;
        if (snapshot.DeliveryStatus is not null &&
            !HasCanonicalText(snapshot.DeliveryStatus, 32))
            return false;
        return !snapshot.IsActuallyDelivered ||
               (!snapshot.IsDeliveryWorkflowBypassed &&
                snapshot.DeliveryStatus == "Delivered");
    }

    /// <summary>
    /// Surviving items are those with positive quantity, not fully returned and not cancelled; if
    /// none survive, the result is Cancelled. Otherwise fulfilment decides Completed versus Paid.
    /// For delivery orders that bypassed the workflow, and for non-delivery orders, every surviving
    /// item must have preparation status Delivered. Delivery orders that used the workflow rely on
    /// IsActuallyDelivered.
    /// </summary>
    private static string CancellationExcessResultingStatus(
        PosOrderRefundOperationalSnapshot snapshot)
    {
        var surviving = snapshot.Items.Where(item =>
            item.Quantity > 0 &&
            item.ReturnedQuantity < item.Quantity &&
            !string.Equals(item.Status, "Cancelled", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (surviving.Length == 0) return "Cancelled";
        var fulfilled = snapshot.OrderType == "Delivery"
            ? snapshot.IsDeliveryWorkflowBypassed
                ? surviving.All(item =>
                    item.PreparationStatus == "Delivered")
                : snapshot.IsActuallyDelivered
            : surviving.All(item => item.PreparationStatus == "Delivered");
        return fulfilled ? "Completed" : "Paid";
    }

    /// <summary>
    /// CollectionMode must be 1 through 3 and currency must be TRY. The remaining capacity must
    /// equal captured minus already returned, exactly, after Money rounding. Example: captured
    /// 50.00 and returned 12.50 require a remaining capacity of 37.50 and allow an allocation of up
    /// to 37.50.
    /// </summary>
    private static bool HasCanonicalTenders(
        ImmutableArray<PosOrderRefundOperationalTender> tenders)
    {
        var ids = tenders.Select(t => t.PaymentSourceOperationId);
        return tenders.All(t =>
                   IsCanonicalStableId(
                       t.PaymentSourceOperationId) &&
                   IsCanonicalStableId(
                       t.PaymentTypeStableSyncId) &&
                   t.ExpectedPaymentRevision > 0 &&
                   t.ExpectedPaymentRevision < long.MaxValue &&
                   t.CollectionMode is >= 1 and <= 3 &&
                   t.CurrencyCode == "TRY" &&
                   IsOperationalReceiptId(
                       t.OriginalPaymentReceiptId) &&
                   IsLowercaseSha256(
                       t.OriginalPaymentResultSha256) &&
                   IsMoney(
                       t.PaymentAmount, true) &&
                   IsMoney(
                       t.CapturedAmount, true) &&
                   IsMoney(
                       t.AlreadyReturnedAmount) &&
                   IsMoney(
                       t.RemainingReturnCapacity) &&
                   IsMoney(
                       t.AllocationAmount) &&
                   t.AlreadyReturnedAmount <=
                       t.CapturedAmount &&
                   t.RemainingReturnCapacity ==
                       Money(t.CapturedAmount -
                             t.AlreadyReturnedAmount) &&
                   t.AllocationAmount <=
                       t.RemainingReturnCapacity) &&
               ids.SequenceEqual(
                   ids.Order(StringComparer.Ordinal),
                   StringComparer.Ordinal) &&
               ids.Distinct(StringComparer.Ordinal)
                   .Count() == tenders.Length;
    }

    /// <summary>
    /// A non-accepted operational result uses the expected version as both prior and resulting
    /// version and applies zero. It echoes the ledger returned total and the snapshot's due, change
    /// and refund-due amounts, and leaves the status and result digest null. The commandSha
    /// argument is null for input-validation failures.
    /// </summary>
    private static PosOrderRefundOperationalResult NotAccepted(
        PosOrderRefundOperationalDisposition disposition,
        string reasonCode,
        PosOrderRefundOperationalCommand? command,
        PosOrderRefundOperationalSnapshot? snapshot,
        string? commandSha = null) =>
        new(
            disposition,
            reasonCode,
            commandSha,
            snapshot?.SnapshotSha256,
            null,
            command?.ExpectedOrderVersion ?? 0,
            command?.ExpectedOrderVersion ?? 0,
            0,
            command?.LedgerTotalReturned ?? 0,
            snapshot?.AmountDue ?? 0,
            snapshot?.ChangeAmount ?? 0,
            snapshot?.RefundDueAmount ?? 0,
            null,
            true,
            ImmutableArray<PosOrderRefundOperationalItem>.Empty,
            ImmutableArray<PosOrderRefundOperationalTender>.Empty);

    /// <summary>
    /// Uses the same serialize-then-digest scheme as ComputeResultSha256. The JSON text depends on
    /// the runtime shape of value, so the member names and their order in each anonymous object
    /// matter.
    /// </summary>
    private static string Hash(object value) =>
        DeterministicPayloadV1
            .Create(JsonSerializer.Serialize(value))
            .Sha256Hex;

    /// <summary>
    /// Accepts a canonical GUID, or a 38-character value made of the hecv2_ prefix and 32 lowercase
    /// hex characters; uppercase hex fails.
    /// </summary>
    private static bool IsOperationalReceiptId(string value)
        => IsCanonicalStableId(value) ||
           (value is not null &&
            value.Length == 38 &&
            value.StartsWith("hecv2_", StringComparison.Ordinal) &&
            value[6..].All(character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f'));

    /// <summary>
    /// Example: Money(2.345) is 2.35 while RoundMoney gives 2.34, so the two paths can differ by a
    /// cent on midpoint values.
    /// </summary>
    private static decimal Money(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Ledger may be null at this stage; HasExactSafeEvidence requires it later.
    /// </summary>
    private static bool HasStructuralInput(
        PosKernelExecutionContext context,
        PosOrderRefundCommand command,
        PosOrderRefundSnapshot snapshot)
        => context is not null &&
            context.Policy is not null &&
            command is not null &&
            !command.ItemSelections.IsDefault &&
            snapshot is not null &&
            snapshot.Order is not null &&
            !snapshot.Order.Items.IsDefault &&
            snapshot.Payment is not null &&
            snapshot.AuthorizationLease is not null;

    /// <summary>
    /// RoleVersion must be positive. The engine, contract and snapshot version strings must match
    /// the required constants exactly.
    /// </summary>
    private static bool HasValidContext(PosKernelExecutionContext context)
        => context.BusinessId > 0 &&
            context.CreatedAtUtc != default &&
            context.CreatedAtUtc.Offset == TimeSpan.Zero &&
            HasCanonicalText(context.NodeId, MaximumItemCount, false, false) &&
            HasCanonicalDeviceIdentity(context.DeviceId) &&
            IsCanonicalStableId(context.UserId) &&
            IsCanonicalStableId(context.OperationId) &&
            HasCanonicalText(context.IdempotencyKey, 160, false, false) &&
            IsLowercaseSha256(context.UserScopeSha256) &&
            context.RoleVersion is > 0 and <= int.MaxValue &&
            string.Equals(context.EngineVersion, RequiredEngineVersion,
                StringComparison.Ordinal) &&
            string.Equals(context.ContractVersion, RequiredContractVersion,
                StringComparison.Ordinal) &&
            string.Equals(context.SnapshotVersion, RequiredSnapshotVersion,
                StringComparison.Ordinal);

    /// <summary>
    /// Caps every text field before parsing or hashing. The raw reason may be up to 2,000
    /// characters here, even though it must normalize to at most 500. BranchId and Ledger may be
    /// null, and the order must have between 1 and 128 items.
    /// </summary>
    private static bool HasValidBounds(
        PosKernelExecutionContext context,
        PosOrderRefundCommand command,
        PosOrderRefundSnapshot snapshot)
        => command.ItemSelections.Length <= MaximumItemCount &&
            snapshot.Order.Items.Length is > 0 and <= MaximumItemCount &&
            HasCanonicalText(context.NodeId, MaximumItemCount, false, false) &&
            HasCanonicalText(context.DeviceId, MaximumItemCount, false, false) &&
            HasCanonicalText(context.UserId, 64, false, false) &&
            HasCanonicalText(context.OperationId, 64, false, false) &&
            HasCanonicalText(context.IdempotencyKey, 160, false, false) &&
            HasCanonicalText(context.BranchId, 64, true, false) &&
            command.Reason is not null &&
            command.Reason.Length <= 2_000 &&
            HasCanonicalText(command.OrderStableSyncId, 64, false, false) &&
            HasCanonicalText(command.PaymentSourceOperationId, 64, false, false) &&
            HasCanonicalText(command.PaymentTypeStableSyncId, 64, false, false) &&
            HasCanonicalText(command.PermissionLeaseId, 64, false, false) &&
            HasCanonicalText(snapshot.SnapshotSha256, 64, false, false) &&
            HasCanonicalText(snapshot.Order.SnapshotSha256, 64, false, false) &&
            HasCanonicalText(snapshot.Order.OrderStableSyncId, 64, false, false) &&
            HasCanonicalText(snapshot.Order.Status, 64, false, false) &&
            HasCanonicalText(snapshot.Order.CurrencyCode, 8, false, false) &&
            snapshot.Order.Items.All(item =>
                HasCanonicalText(item.SnapshotSha256, 64, false, false) &&
                HasCanonicalText(item.OrderItemStableSyncId, 64, false, false) &&
                HasCanonicalText(item.ProductStableSyncId, 64, false, false) &&
                HasCanonicalText(item.Status, 64, false, false)) &&
            command.ItemSelections.All(selection =>
                HasCanonicalText(selection.OrderItemStableSyncId, 64, false, false)) &&
            HasCanonicalText(snapshot.Payment.SnapshotSha256, 64, false, false) &&
            HasCanonicalText(snapshot.Payment.PaymentSourceOperationId, 64, false, false) &&
            HasCanonicalText(snapshot.Payment.PaymentTypeStableSyncId, 64, false, false) &&
            HasCanonicalText(snapshot.Payment.Status, 64, false, false) &&
            HasCanonicalText(snapshot.Payment.CurrencyCode, 8, false, false) &&
            (snapshot.Ledger is null ||
             HasCanonicalText(snapshot.Ledger.SnapshotSha256, 64, false, false)) &&
            HasBoundedLease(snapshot.AuthorizationLease);

    /// <summary>
    /// The payment source operation id must differ from this refund's own operation id, so a refund
    /// cannot name itself as its payment source.
    /// </summary>
    private static bool HasValidStableIdentities(
        PosKernelExecutionContext context,
        PosOrderRefundCommand command,
        PosOrderRefundSnapshot snapshot)
        => IsCanonicalStableId(command.OrderStableSyncId) &&
            IsCanonicalStableId(command.PaymentSourceOperationId) &&
            IsCanonicalStableId(command.PaymentTypeStableSyncId) &&
            IsCanonicalStableId(command.PermissionLeaseId) &&
            IsCanonicalStableId(snapshot.Order.OrderStableSyncId) &&
            IsCanonicalStableId(snapshot.Payment.PaymentSourceOperationId) &&
            IsCanonicalStableId(snapshot.Payment.PaymentTypeStableSyncId) &&
            snapshot.Order.Items.All(item =>
                IsCanonicalStableId(item.OrderItemStableSyncId) &&
                IsCanonicalStableId(item.ProductStableSyncId)) &&
            command.ItemSelections.All(selection =>
                IsCanonicalStableId(selection.OrderItemStableSyncId)) &&
            !string.Equals(
                command.PaymentSourceOperationId,
                context.OperationId,
                StringComparison.Ordinal);

    /// <summary>
    /// Component digests are checked only for lowercase 64-hex form. The top-level digest is
    /// recomputed over order, payment, ledger and lease, and must match exactly.
    /// </summary>
    private static bool HasValidSnapshotPin(PosOrderRefundSnapshot snapshot)
        => IsLowercaseSha256(snapshot.SnapshotSha256) &&
            IsLowercaseSha256(snapshot.Order.SnapshotSha256) &&
            IsLowercaseSha256(snapshot.Payment.SnapshotSha256) &&
            snapshot.Order.Items.All(item =>
                IsLowercaseSha256(item.SnapshotSha256)) &&
            (snapshot.Ledger is null ||
             IsLowercaseSha256(snapshot.Ledger.SnapshotSha256)) &&
            IsLowercaseSha256(snapshot.AuthorizationLease.SnapshotSha256) &&
            IsLowercaseSha256(snapshot.AuthorizationLease.UserScopeSha256) &&
            IsLowercaseSha256(snapshot.AuthorizationLease.TokenSha256) &&
            string.Equals(
                snapshot.SnapshotSha256,
                ComputeNormalizedSnapshotSha256(snapshot),
                StringComparison.Ordinal);

    /// <summary>
    /// Both expected versions must be positive and equal the snapshot's versions. The order,
    /// payment and policy currencies must agree and be three uppercase ASCII letters.
    /// </summary>
    private static bool HasExactSourceBinding(
        PosKernelExecutionContext context,
        PosOrderRefundCommand command,
        PosOrderRefundSnapshot snapshot)
        => command.ExpectedOrderVersion == snapshot.Order.Version &&
            command.ExpectedPaymentVersion == snapshot.Payment.Version &&
            command.ExpectedOrderVersion > 0 &&
            command.ExpectedPaymentVersion > 0 &&
            string.Equals(
                command.OrderStableSyncId,
                snapshot.Order.OrderStableSyncId,
                StringComparison.Ordinal) &&
            string.Equals(
                command.PaymentSourceOperationId,
                snapshot.Payment.PaymentSourceOperationId,
                StringComparison.Ordinal) &&
            string.Equals(
                command.PaymentTypeStableSyncId,
                snapshot.Payment.PaymentTypeStableSyncId,
                StringComparison.Ordinal) &&
            string.Equals(
                snapshot.Order.CurrencyCode,
                snapshot.Payment.CurrencyCode,
                StringComparison.Ordinal) &&
            string.Equals(
                context.Policy.CurrencyCode,
                snapshot.Order.CurrencyCode,
                StringComparison.Ordinal) &&
            IsCurrency(snapshot.Order.CurrencyCode);

    /// <summary>
    /// Admits only a single completed, active, collecting manual-external-record payment that
    /// touches no cash drawer and no other ledger. The order must be Paid or Completed, with no
    /// discounts, refund history, table or delivery obligations, and every item must be unreturned,
    /// uncancelled and stock-verified. All totals must agree exactly: item prices sum to the final
    /// amount, nothing is due, and captured equals net collected, remaining capacity, payment
    /// amount, payment remaining capacity and final amount. Example: a 50.00 order paid once by
    /// 50.00 passes; any 0.01 disagreement yields RequiresOnline.
    /// </summary>
    private static bool HasExactSafeEvidence(
        PosOrderRefundTransportProfile profile,
        PosKernelExecutionContext context,
        PosOrderRefundSnapshot snapshot)
    {
        var order = snapshot.Order;
        var payment = snapshot.Payment;
        var ledger = snapshot.Ledger;
        return ledger is not null &&
            context.Policy.PosModuleEnabled &&
            SafeOrderStatuses.Contains(order.Status) &&
            !order.HasCampaignDiscount &&
            !order.HasManualDiscount &&
            !order.HasPriorRefundHistory &&
            !order.HasCustomerAccountLedger &&
            !order.RequiresTableRelease &&
            !order.RequiresDeliveryWorkflow &&
            order.Items.All(item =>
                item.IsStockRestorationEvidenceVerified &&
                !string.Equals(
                    item.Status,
                    "Cancelled",
                    StringComparison.OrdinalIgnoreCase) &&
                IsQuantity(item.Quantity, true) &&
                IsQuantity(item.ReturnedQuantity) &&
                item.ReturnedQuantity == 0 &&
                IsMoney(item.TotalPrice, true)) &&
            SumMoney(order.Items.Select(item => item.TotalPrice)) ==
                order.FinalAmount &&
            payment.IsActive &&
            payment.IsCollectingTender &&
            string.Equals(
                payment.Status,
                "Completed",
                StringComparison.Ordinal) &&
            profile.AllowedTenderCategories.Contains(payment.Category) &&
            payment.CollectionMode == PosPaymentCollectionMode.ManualExternalRecord &&
            !payment.AffectsCashDrawer &&
            !payment.RequiresCashLedger &&
            !payment.RequiresGiftCardLedger &&
            !payment.HasProviderLedger &&
            !payment.HasCustomerAccountLedger &&
            !payment.IsReversed &&
            payment.RefundedAmount == 0 &&
            ledger.IsLedgerTruthVerified &&
            !ledger.HasAmbiguousCorrelation &&
            !ledger.HasMultipleCapturingPayments &&
            !ledger.HasCurrentCashShiftEvidence &&
            IsMoney(order.FinalAmount, true) &&
            IsMoney(order.AmountPaid, true) &&
            IsMoney(order.AmountDue) &&
            order.FinalAmount == order.AmountPaid + order.AmountDue &&
            order.AmountDue == 0 &&
            IsMoney(payment.Amount, true) &&
            IsMoney(payment.RefundedAmount) &&
            IsMoney(payment.RemainingReturnCapacity, true) &&
            IsMoney(ledger.TotalCaptured, true) &&
            IsMoney(ledger.TotalReturned) &&
            IsMoney(ledger.NetCollected, true) &&
            IsMoney(ledger.RemainingReturnCapacity, true) &&
            ledger.TotalReturned == 0 &&
            ledger.TotalCaptured == ledger.NetCollected &&
            ledger.TotalCaptured == ledger.RemainingReturnCapacity &&
            ledger.TotalCaptured == payment.Amount &&
            ledger.TotalCaptured == payment.RemainingReturnCapacity &&
            ledger.TotalCaptured == order.FinalAmount &&
            ledger.NetCollected == order.AmountPaid;
    }

    /// <summary>
    /// The lease must match the context's business, node, device, user, user scope and role
    /// version, the command's lease id and fencing epoch, and every profile field, and it must not
    /// be revoked. The epoch must be at least the minimum valid epoch, and both must be below
    /// long.MaxValue. The window starts at issuance, uses zero offsets, lasts at most 24 hours and
    /// is half-open: with NotBefore 10:00 and Expires 18:00, a command at 10:00 passes and one at
    /// 18:00 fails.
    /// </summary>
    private static bool HasValidAuthorizationLease(
        PosOrderRefundTransportProfile profile,
        PosKernelExecutionContext context,
        PosOrderRefundCommand command,
        PosPaymentAuthorizationLeaseSnapshot lease)
        => lease.BusinessId == context.BusinessId &&
            lease.BranchId is null &&
            string.Equals(
                lease.NodeId,
                context.NodeId,
                StringComparison.Ordinal) &&
            string.Equals(
                lease.LocalDeviceId,
                context.DeviceId,
                StringComparison.Ordinal) &&
            string.Equals(
                lease.UserId,
                context.UserId,
                StringComparison.Ordinal) &&
            string.Equals(
                lease.LeaseId,
                command.PermissionLeaseId,
                StringComparison.Ordinal) &&
            string.Equals(
                lease.UserScopeSha256,
                context.UserScopeSha256,
                StringComparison.Ordinal) &&
            lease.RoleVersion == context.RoleVersion &&
            lease.IsUserScopeVerified &&
            lease.IsRequiredPermissionVerified &&
            string.Equals(
                lease.RequiredUserPermission,
                profile.RequiredUserPermission,
                StringComparison.Ordinal) &&
            string.Equals(
                lease.ScopeKey,
                profile.ScopeKey,
                StringComparison.Ordinal) &&
            string.Equals(
                lease.Capability,
                profile.Capability,
                StringComparison.Ordinal) &&
            string.Equals(
                lease.Permission,
                profile.LeasePermission,
                StringComparison.Ordinal) &&
            string.Equals(
                lease.CommandType,
                profile.CommandType,
                StringComparison.Ordinal) &&
            lease.CommandContractVersion ==
                profile.CommandContractVersion &&
            string.Equals(
                lease.EngineVersion,
                profile.EngineVersion,
                StringComparison.Ordinal) &&
            !lease.IsRevoked &&
            lease.FencingEpoch > 0 &&
            lease.FencingEpoch < long.MaxValue &&
            lease.MinimumValidFencingEpoch > 0 &&
            lease.MinimumValidFencingEpoch < long.MaxValue &&
            lease.FencingEpoch == command.AuthorizationFencingEpoch &&
            lease.FencingEpoch >= lease.MinimumValidFencingEpoch &&
            lease.IssuedAtUtc == lease.NotBeforeUtc &&
            lease.NotBeforeUtc.Offset == TimeSpan.Zero &&
            lease.ExpiresAtUtc.Offset == TimeSpan.Zero &&
            lease.ExpiresAtUtc > lease.NotBeforeUtc &&
            lease.ExpiresAtUtc - lease.NotBeforeUtc <=
                MaximumAuthorizationLeaseLifetime &&
            context.CreatedAtUtc >= lease.NotBeforeUtc &&
            context.CreatedAtUtc < lease.ExpiresAtUtc &&
            IsCanonicalStableId(lease.LeaseId) &&
            IsCanonicalStableId(lease.CloudBridgeDeviceId) &&
            IsCanonicalStableId(lease.BridgeTokenId) &&
            IsCanonicalStableId(lease.UserId) &&
            IsCanonicalStableId(lease.ParentPrincipalLeaseId);

    /// <summary>
    /// Rejects duplicate ids in either the snapshot items or the selections before building a
    /// lookup. An empty selection means every item at its full unreturned quantity, with the
    /// ledger's remaining capacity as the amount. Explicit selections sum prorated prices, round
    /// with RoundMoney and cap the total at that capacity. Ledger is non-null here because
    /// HasExactSafeEvidence ran first.
    /// </summary>
    private static bool TryBuildReturns(
        PosOrderRefundCommand command,
        PosOrderRefundSnapshot snapshot,
        out ImmutableArray<PosOrderRefundItemReturnIntent> returns,
        out decimal refundAmount)
    {
        returns = ImmutableArray<PosOrderRefundItemReturnIntent>.Empty;
        refundAmount = 0m;

        var snapshotItemIds = snapshot.Order.Items
            .Select(item => item.OrderItemStableSyncId)
            .ToArray();
        if (snapshotItemIds.Distinct(StringComparer.Ordinal).Count() != snapshotItemIds.Length ||
            command.ItemSelections.Select(selection => selection.OrderItemStableSyncId)
                .Distinct(StringComparer.Ordinal).Count() != command.ItemSelections.Length)
        {
            return false;
        }

        var itemsById = snapshot.Order.Items
            .ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        // Synthesized selections use Quantity minus ReturnedQuantity. HasExactSafeEvidence forced
        // ReturnedQuantity to zero, so each one becomes the full line quantity.
        var selections = command.ItemSelections.IsEmpty
            ? snapshot.Order.Items
                .Select(item => new PosOrderRefundItemSelection(
                    item.OrderItemStableSyncId,
                    item.Quantity - item.ReturnedQuantity)).ToImmutableArray()
            : command.ItemSelections;

        var buffer = ImmutableArray.CreateBuilder<PosOrderRefundItemReturnIntent>(selections.Length);
        var amount = 0m;
        foreach (var selection in selections)
        {
            if (!itemsById.TryGetValue(
                    selection.OrderItemStableSyncId,
                    out var item) ||
                !IsQuantity(selection.Quantity, true) ||
                selection.Quantity >
                    item.Quantity - item.ReturnedQuantity)
            {
                return false;
            }

            // Example: a line of 4 priced 20.00 with 1 selected adds 5.00. HasExactSafeEvidence
            // required a positive item quantity, so the division is defined.
            amount += item.TotalPrice * selection.Quantity / item.Quantity;
            buffer.Add(new PosOrderRefundItemReturnIntent(
                item.OrderItemStableSyncId,
                item.ProductStableSyncId,
                selection.Quantity,
                item.ReturnedQuantity + selection.Quantity));
        }

        refundAmount = command.ItemSelections.IsEmpty
            ? snapshot.Ledger.RemainingReturnCapacity
            : Math.Min(
                RoundMoney(amount),
                snapshot.Ledger.RemainingReturnCapacity);
        returns = buffer.ToImmutable();
        // A zero amount counts as a failed selection, which Evaluate reports as
        // invalid-refund-selection.
        return refundAmount > 0;
    }

    /// <summary>
    /// Rejects null, anything over 2,000 characters, or any control character that is not
    /// whitespace. It then applies NFC normalization, drops leading and trailing whitespace and
    /// collapses each inner whitespace run to one space, so a reason of two spaces, Wrong, two
    /// tabs, item, one space becomes Wrong item. The output must be 1 to 500 characters, and
    /// building stops as soon as it passes 500.
    /// </summary>
    private static bool TryNormalizeReason(string? value, out string normalized)
    {
        normalized = string.Empty;
        if (value is null ||
            value.Length > 2_000 ||
            value.Any(character =>
                char.IsControl(character) && !char.IsWhiteSpace(character)))
        {
            return false;
        }

        var builder = new StringBuilder(
            Math.Min(value.Length, MaximumReasonLength));
        var pendingSpace = false;
        foreach (var character in value.Normalize(NormalizationForm.FormC))
        {
            if (char.IsWhiteSpace(character))
            {
                // A space is queued only after visible text, which drops leading whitespace. A
                // queued space is written only before the next visible character, which drops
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
            if (builder.Length > MaximumReasonLength)
                return false;
        }

        normalized = builder.ToString();
        return normalized.Length is > 0 and <= MaximumReasonLength;
    }


    /// <summary>
    /// Hashes order, payment, ledger and lease but not the snapshot's own SnapshotSha256, so the
    /// stored digest can be checked against a recomputation.
    /// </summary>
    public static string ComputeNormalizedSnapshotSha256(
        PosOrderRefundSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return DeterministicPayloadV1
            .Create(JsonSerializer.Serialize(new
            {
                snapshot.Order,
                snapshot.Payment,
                snapshot.Ledger,
                snapshot.AuthorizationLease
            }))
            .Sha256Hex;
    }

    /// <summary>
    /// Binds the digest to the whole context, the listed profile fields, the command carrying its
    /// normalized reason, and the full snapshot. Two commands whose reasons differ only in spacing
    /// therefore share a digest; any other difference in these inputs changes it.
    /// </summary>
    private static string ComputeCommandSha256(
        PosOrderRefundTransportProfile profile,
        PosKernelExecutionContext context,
        PosOrderRefundCommand command,
        PosOrderRefundSnapshot snapshot,
        string normalizedReason)
        => DeterministicPayloadV1
            .Create(JsonSerializer.Serialize(new
            {
                Context = context,
                Profile = new
                {
                    profile.CommandType,
                    profile.CommandContractVersion,
                    profile.EngineVersion,
                    profile.Capability,
                    profile.RequiredUserPermission,
                    profile.ScopeKey,
                    profile.LeasePermission,
                    profile.RequiredBundleTypes,
                    profile.AllowedTenderCategories
                },
                Command = command with { Reason = normalizedReason },
                Snapshot = snapshot
            }))
            .Sha256Hex;

    private static string ComputeResultSha256(object value)
        => DeterministicPayloadV1
            .Create(JsonSerializer.Serialize(value))
            .Sha256Hex;

    /// <summary>
    /// Banker's rounding to two decimals: 2.345 becomes 2.34 and 2.355 becomes 2.36.
    /// </summary>
    private static decimal RoundMoney(decimal value)
        => decimal.Round(value, 2, MidpointRounding.ToEven);

    private static decimal SumMoney(IEnumerable<decimal> values)
        => RoundMoney(values.Sum());

    /// <summary>
    /// Half a cent. It decides full-refund status on the operational path, the minimum refund due
    /// for cancellation-excess, and open-amount-due refusals.
    /// </summary>
    private const decimal OperationalMoneyTolerance = 0.005m;
    public const decimal MaximumMoney = 1_000_000m;
    public const decimal MaximumQuantity = 100_000m;
    /// <summary>
    /// Besides the range, the decimal's scale, read from bits 16 and up of the flags word, must be
    /// at most 2. So 1.50m passes while 1.500m fails, although the two values are equal.
    /// </summary>
    private static bool IsMoney(decimal value, bool positive = false)
        => (!positive || value > 0) &&
            value >= 0 &&
            value <= MaximumMoney &&
            (decimal.GetBits(value)[3] >> 16 & 0x7f) <= 2;

    /// <summary>
    /// Same check, allowing up to three decimals: 1.125m passes and 1.1250m fails.
    /// </summary>
    private static bool IsQuantity(
        decimal value,
        bool positive = false)
        => (!positive || value > 0) &&
            value >= 0 &&
            value <= MaximumQuantity &&
            (decimal.GetBits(value)[3] >> 16 & 0x7f) <= 3;

    private static bool IsCurrency(string? value)
        => value?.Length == 3 &&
            value.All(character => character is >= 'A' and <= 'Z');

    /// <summary>
    /// Requires the hyphenated D format that round-trips through Guid.ToString, which emits
    /// lowercase, so uppercase or braced input fails. Guid.Empty is refused.
    /// </summary>
    private static bool IsCanonicalStableId(string? value)
        => value is not null &&
            Guid.TryParseExact(value, "D", out var parsed) &&
            parsed != Guid.Empty &&
            string.Equals(
                value,
                parsed.ToString("D"),
                StringComparison.Ordinal);

    /// <summary>
    /// Exactly 64 lowercase hex characters, not all of them zero.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
        => value?.Length == 64 &&
            value.Any(character => character != '0') &&
            value.All(character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Null passes only when allowNull is set. Otherwise the text must be non-empty unless
    /// allowEmpty is set, fit the maximum length, and have no leading or trailing whitespace and no
    /// control characters.
    /// </summary>
    private static bool HasCanonicalText(
        string? value,
        int maximumLength,
        bool allowNull = false,
        bool allowEmpty = false)
        => value is not null
            ? (allowEmpty || value.Length > 0) &&
              value.Length <= maximumLength &&
              string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
              !value.Any(char.IsControl)
            : allowNull;

    /// <summary>
    /// Length 1 to MaximumItemCount, using only ASCII letters, digits and - . _ ~.
    /// </summary>
    private static bool HasCanonicalDeviceIdentity(string? value) =>
        value is not null &&
        value.Length is > 0 and <= MaximumItemCount &&
        value.All(character =>
            char.IsAsciiLetterOrDigit(character) ||
            character is '-' or '.' or '_' or '~');

    /// <summary>
    /// Caps lease text fields: identifiers and digests at 64 characters; node, device, permission,
    /// scope, capability, command type and engine version at MaximumItemCount.
    /// </summary>
    private static bool HasBoundedLease(
        PosPaymentAuthorizationLeaseSnapshot lease)
        => HasCanonicalText(lease.SnapshotSha256, 64, false, false) &&
           HasCanonicalText(lease.LeaseId, 64, false, false) &&
           HasCanonicalText(
               lease.NodeId,
               MaximumItemCount,
               false,
               false) &&
           HasCanonicalText(
               lease.LocalDeviceId,
               MaximumItemCount,
               false,
               false) &&
           HasCanonicalText(lease.CloudBridgeDeviceId, 64, false, false) &&
           HasCanonicalText(lease.BridgeTokenId, 64, false, false) &&
           HasCanonicalText(lease.UserId, 64, false, false) &&
           HasCanonicalText(
               lease.ParentPrincipalLeaseId,
               64,
               false,
               false) &&
           HasCanonicalText(lease.UserScopeSha256, 64, false, false) &&
           HasCanonicalText(
               lease.RequiredUserPermission,
               MaximumItemCount,
               false,
               false) &&
           HasCanonicalText(
               lease.ScopeKey,
               MaximumItemCount,
               false,
               false) &&
           HasCanonicalText(
               lease.Capability,
               MaximumItemCount,
               false,
               false) &&
           HasCanonicalText(
               lease.Permission,
               MaximumItemCount,
               false,
               false) &&
           HasCanonicalText(
               lease.CommandType,
               MaximumItemCount,
               false,
               false) &&
           HasCanonicalText(
               lease.EngineVersion,
               MaximumItemCount,
               false,
               false) &&
           HasCanonicalText(lease.TokenSha256, 64, false, false);
}

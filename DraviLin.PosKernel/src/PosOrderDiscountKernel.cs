/*
 * Decides, without touching storage, whether a manual order discount may be applied or reversed
 * against a signed order snapshot. It returns a result with a disposition (accepted, rejected or
 * needing online evaluation) plus the ledger, idempotency, audit and side-effect intents a caller
 * would persist. EvaluateApply and EvaluateReverse run the same staged pipeline: version and
 * snapshot checks in ValidateCommon, hashing of the command and pre-state, policy gates in
 * ValidatePolicy, command identity, replay and conflict detection, the expected-version check,
 * status gates, and finally financial recalculation. Every outcome is built through Accepted,
 * Replay, Reject, RequiresOnline or EmptyReject. Accepted and replay results always carry a result
 * hash, while rejects carry one only once both the command and pre-state hashes exist.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using DraviLin.Determinism;
using static DraviLin.Determinism.DeterministicPayloadV1;

namespace DraviLin.PosKernel;

public static class PosOrderDiscountKernel
{
    /// <summary>
    /// The context must match both the engine version and the contract version for the operation
    /// exactly (ordinal), or ValidateCommon returns a kernel-version-mismatch reject with no
    /// snapshot data.
    /// </summary>
    public const string EngineVersion = "pos-kernel-v11";
    public const string ApplyContractVersion = "pos-order-discount-apply-v1";
    public const string ReverseContractVersion = "pos-order-discount-reverse-v1";
    /// <summary>
    /// Apply and reverse both use this code, so an order charged to a customer account is refused
    /// under one rejection code.
    /// </summary>
    public const string CustomerAccountChargeLockedCode =
        "customer-account-charge-locked";

    /// <summary>
    /// Checks run in a fixed order and the first failing one decides the result, so an input that
    /// breaks several rules reports only the earliest. On success the result carries the next
    /// version, recalculated financials, one or two ledger intents, one idempotency intent, one
    /// audit intent and four side-effect intents.
    /// </summary>
    public static PosOrderDiscountResult EvaluateApply(
        PosKernelExecutionContext context,
        PosOrderDiscountApplyCommand command,
        PosOrderDiscountSnapshot snapshot)
    {
        // The null-conditional on snapshot sends a null snapshot and a snapshot without Authority
        // down the same path. None of these cases may reach code that reads snapshot fields, so
        // EmptyReject is used.
        if (context is null || command is null ||
            snapshot?.Authority is null)
        {
            return EmptyReject(
                "invalid-kernel-input", "Kernel input is invalid.");
        }

        // ValidateCommon also produces commandHash, which stays null whenever a result is returned
        // here.
        PosOrderDiscountResult preflight = ValidateCommon(
            context,
            snapshot,
            ApplyContractVersion,
            out string commandHash,
            command);
        if (preflight is not null)
        {
            return preflight;
        }

        // The pre-state is hashed over context and snapshot together, after ValidateCommon has
        // passed, so every later result carries both hashes and therefore also gets a
        // ResultSha256.
        string preStateHash = Hash(new { context, snapshot });
        // Policy gates come before the command's own identity checks, so a disabled module or a
        // branch context takes precedence over a malformed command.
        PosOrderDiscountResult policy = ValidatePolicy(
            context, snapshot, commandHash, preStateHash);
        if (policy is not null) return policy;

        // The command must target the snapshot's own order by exact ordinal match. A negative
        // expected version is rejected here as invalid input, not as stale.
        if (!PosOrderDiscountRules.IsCanonicalGuid(
                command.OrderStableSyncId) ||
            command.ExpectedOrderVersion < 0 ||
            !string.Equals(
                command.OrderStableSyncId,
                snapshot.OrderStableSyncId,
                System.StringComparison.Ordinal))
        {
            return Reject(commandHash, preStateHash, snapshot,
                "invalid-discount",
                "Discount command identity is invalid.");
        }

        // TryNormalizeApply checks the command against the order total and yields the normalized
        // type, amount, percent and reason that every later step uses. Its failure code is passed
        // through as the reject code.
        if (!PosOrderDiscountRules.TryNormalizeApply(
                command,
                snapshot.TotalAmount,
                out var discountType,
                out var manualDiscount,
                out var percentValue,
                out var reason,
                out var normalizationFailure))
        {
            return Reject(
                commandHash, preStateHash, snapshot,
                normalizationFailure,
                "Discount input is invalid.");
        }

        // Conflict and replay are checked before the expected-version comparison. This lets an
        // exact repeat of an already recorded apply be answered as a replay even if its
        // ExpectedOrderVersion no longer equals the snapshot's version.
        if (FindSourceOperationConflict(
                snapshot,
                context.OperationId,
                commandHash,
                apply: true,
                out var applySourceExactReplay))
        {
            return Reject(
                commandHash, preStateHash, snapshot,
                "source-operation-conflict",
                "The source operation is already bound to another command.");
        }

        if (applySourceExactReplay)
        {
            // Replay results keep the snapshot's figures and version and carry no ledger, audit or
            // side-effect intents. The apply kind passes no target discount.
            return Replay(
                commandHash, preStateHash, snapshot,
                "apply", null, context.OperationId);
        }

        // Besides staleness, this also rejects a snapshot at long.MaxValue, which is what keeps
        // the checked increment below from overflowing.
        PosOrderDiscountResult expected = ValidateExpectedVersion(
            command.ExpectedOrderVersion,
            snapshot,
            commandHash,
            preStateHash);
        if (expected is not null) return expected;

        // Apply checks ApplyTerminalStatuses while reverse checks ImmutableTerminalStatuses, so
        // the two operations can refuse different statuses.
        if (PosOrderDiscountRules.ApplyTerminalStatuses
            .Contains(snapshot.Status))
        {
            return Reject(commandHash, preStateHash, snapshot,
                "terminal-order",
                "A terminal order cannot receive a discount.");
        }

        if (snapshot.HasCustomerAccountCharge)
        {
            return Reject(
                commandHash,
                preStateHash,
                snapshot,
                CustomerAccountChargeLockedCode,
                "An order moved to a customer account cannot receive a discount.");
        }

        // An unrecognized status defers to online evaluation only after the explicit rejects, so a
        // terminal or account-charged order is still rejected outright.
        if (!PosOrderDiscountRules.KnownOperationalStatuses
            .Contains(snapshot.Status))
        {
            return RequiresOnline(commandHash, preStateHash, snapshot,
                "order-state-online",
                "Unknown order state requires current cloud evaluation.");
        }

        // At most one unreversed discount is expected, and SingleOrDefault throws if the snapshot
        // holds two. A new apply replaces the existing one rather than stacking on it.
        var activeDiscount = snapshot.ManualDiscounts
            .SingleOrDefault(item => !item.IsReversed);
        // An active discount without a SourceOperationId cannot be named in the override ledger
        // intent or used to derive its reversal id, so it is deferred online.
        if (activeDiscount is not null &&
            string.IsNullOrWhiteSpace(
                activeDiscount.SourceOperationId))
        {
            return RequiresOnline(commandHash, preStateHash, snapshot,
                "discount-identity-online-required",
                "The active legacy discount has no durable source identity.");
        }

        // The cap is the total less the campaign discount, floored at zero and rounded. Example: a
        // total of 100.00 with a campaign of 30.00 gives a base of 70.00, so a manual 70.00 passes
        // and 70.01 is rejected; a campaign of 120.00 gives a base of 0.00.
        decimal operationalBase = PosOrderDiscountRules.RoundMoney(
            System.Math.Max(0m,
                snapshot.TotalAmount - snapshot.CampaignDiscountAmount));
        if (manualDiscount > operationalBase)
        {
            return Reject(commandHash, preStateHash, snapshot,
                "discount-cap-exceeded",
                "Manual discount exceeds the campaign-adjusted order cap.");
        }

        // Financials are recomputed from the snapshot's total, campaign discount, collected tender
        // and tax lines with the new manual discount, which replaces any active one rather than
        // adding to it.
        PosOrderDiscountFinancialState financial =
            PosOrderDiscountRules.CalculateFinancial(
                context,
                snapshot.TotalAmount,
                manualDiscount,
                snapshot.CampaignDiscountAmount,
                snapshot.TenderPaidTotal,
                snapshot.TaxLines);
        // 0.009 is a sub-cent tolerance on both sides. Example: with 50.00 tendered, a final
        // amount of 49.99 gives 49.999 < 50.00 and is rejected, while 50.00 passes. With tender at
        // or below 0.009 the check is skipped.
        if (snapshot.TenderPaidTotal > 0.009m &&
            financial.FinalAmount + 0.009m < snapshot.TenderPaidTotal)
        {
            return Reject(commandHash, preStateHash, snapshot,
                "paid-floor-violation",
                "Discount would reduce the order below collected tender.");
        }

        // The checked context cannot trip here, because ValidateExpectedVersion has already
        // excluded long.MaxValue.
        long nextVersion = checked(snapshot.Version + 1);
        var ledger = ImmutableArray.CreateBuilder<
            PosOrderDiscountLedgerIntent>(2);
        // When a discount is active, an override intent that reverses it is added before the new
        // apply intent. The ledger order is therefore reversal then apply, and the builder never
        // exceeds its capacity of two.
        if (activeDiscount is not null)
        {
            // The replaced discount's reversal gets an id derived from this operation and the old
            // discount's source id, keeping it distinct from this operation's id, which the apply
            // intent uses.
            string overrideReversalOperationId =
                PosOrderDiscountRules.CreateOverrideReversalOperationId(
                    context.OperationId,
                    activeDiscount.SourceOperationId);
            ledger.Add(new PosOrderDiscountLedgerIntent(
                "override",
                activeDiscount.SourceOperationId,
                overrideReversalOperationId,
                activeDiscount.Amount,
                activeDiscount.DiscountType,
                activeDiscount.PercentValue,
                activeDiscount.Reason,
                "Override - Yeni indirim uygulandi",
                context.UserId,
                context.CreatedAtUtc,
                commandHash));
        }
        ledger.Add(new PosOrderDiscountLedgerIntent(
            "apply",
            context.OperationId,
            null,
            manualDiscount,
            discountType,
            percentValue,
            reason,
            null,
            context.UserId,
            context.CreatedAtUtc,
            commandHash));

        // Keyed by this operation's id and the command hash, with no target because the apply
        // creates the discount itself.
        var idempotency = new PosOrderDiscountIdempotencyIntent(
            context.OperationId,
            "apply",
            snapshot.OrderStableSyncId,
            null,
            commandHash);
        // Only a Paid order changes status, becoming PartiallyPaid when the new figures leave an
        // amount due. Every other status, including Paid with nothing due, is kept as given.
        string nextStatus = string.Equals(
            snapshot.Status, "Paid", System.StringComparison.OrdinalIgnoreCase) &&
            financial.AmountDue > 0m
            ? "PartiallyPaid"
            : snapshot.Status;
        // The audit intent pairs each before value from the snapshot with the after value just
        // computed, and records this operation's id.
        var audits = ImmutableArray.Create(new PosOrderDiscountAuditIntent(
            "apply",
            snapshot.OrderStableSyncId,
            context.OperationId,
            snapshot.ManualDiscountAmount,
            manualDiscount,
            snapshot.CampaignDiscountAmount,
            snapshot.FinalAmount,
            financial.FinalAmount,
            snapshot.AmountDue,
            financial.AmountDue,
            snapshot.Status,
            nextStatus,
            context.UserId,
            reason,
            context.CreatedAtUtc));

        // The effects list starts with order.discount-applied, followed by the three shared
        // invalidation effects from Effects.
        return Accepted(
            commandHash,
            preStateHash,
            snapshot,
            nextVersion,
            manualDiscount,
            financial,
            nextStatus,
            idempotency,
            ledger.ToImmutable(),
            audits,
            Effects(
                "order.discount-applied",
                snapshot.OrderStableSyncId));
    }

    /// <summary>
    /// Follows EvaluateApply's order of checks, but targets one existing discount by
    /// DiscountSourceOperationId, recalculates with a manual discount of zero and emits exactly one
    /// reverse ledger intent.
    /// </summary>
    public static PosOrderDiscountResult EvaluateReverse(
        PosKernelExecutionContext context,
        PosOrderDiscountReverseCommand command,
        PosOrderDiscountSnapshot snapshot)
    {
        if (context is null || command is null ||
            snapshot?.Authority is null)
        {
            return EmptyReject(
                "invalid-kernel-input", "Kernel input is invalid.");
        }

        PosOrderDiscountResult preflight = ValidateCommon(
            context,
            snapshot,
            ReverseContractVersion,
            out string commandHash,
            command);
        if (preflight is not null)
        {
            return preflight;
        }

        string preStateHash = Hash(new { context, snapshot });
        PosOrderDiscountResult policy = ValidatePolicy(
            context, snapshot, commandHash, preStateHash);
        if (policy is not null) return policy;

        // Both the order id and the targeted discount's source id must be canonical GUIDs, and the
        // order id must also match the snapshot ordinally.
        if (!PosOrderDiscountRules.IsCanonicalGuid(
                command.OrderStableSyncId) ||
            !PosOrderDiscountRules.IsCanonicalGuid(
                command.DiscountSourceOperationId) ||
            command.ExpectedOrderVersion < 0 ||
            !string.Equals(
                command.OrderStableSyncId,
                snapshot.OrderStableSyncId,
                System.StringComparison.Ordinal))
        {
            return Reject(commandHash, preStateHash, snapshot,
                "invalid-discount-identity",
                "Discount reversal identity is invalid.");
        }

        // Below this point the normalized reason replaces the raw one in both the ledger intent
        // and the audit intent.
        if (!PosOrderDiscountRules.TryNormalizeReverseReason(
                command.Reason,
                out var normalizedReason))
        {
            return Reject(commandHash, preStateHash, snapshot,
                "invalid-reason",
                "Discount reversal reason is invalid.");
        }

        // For reverse, this operation's id is matched against ReversalSourceOperationId. Reusing
        // an id that already serves as some discount's apply source counts as a conflict.
        if (FindSourceOperationConflict(
                snapshot,
                context.OperationId,
                commandHash,
                apply: false,
                out var reverseSourceExactReplay))
        {
            return Reject(
                commandHash, preStateHash, snapshot,
                "source-operation-conflict",
                "The source operation is already bound to another command.");
        }

        if (reverseSourceExactReplay)
        {
            // The replay names the requested discount as its target, taken from the command,
            // because no ledger entry has been selected on this path.
            return Replay(
                commandHash,
                preStateHash,
                snapshot,
                "reverse",
                command.DiscountSourceOperationId,
                context.OperationId);
        }

        PosOrderDiscountResult expected = ValidateExpectedVersion(
            command.ExpectedOrderVersion,
            snapshot,
            commandHash,
            preStateHash);
        if (expected is not null) return expected;

        if (PosOrderDiscountRules.ImmutableTerminalStatuses
            .Contains(snapshot.Status))
        {
            return Reject(commandHash, preStateHash, snapshot,
                "terminal-order",
                "An immutable terminal order cannot reverse a discount.");
        }

        if (snapshot.HasCustomerAccountCharge)
        {
            return Reject(
                commandHash,
                preStateHash,
                snapshot,
                CustomerAccountChargeLockedCode,
                "An order moved to a customer account cannot reverse a discount.");
        }

        if (!PosOrderDiscountRules.KnownOperationalStatuses
            .Contains(snapshot.Status))
        {
            return RequiresOnline(commandHash, preStateHash, snapshot,
                "order-state-online",
                "Unknown order state requires current cloud evaluation.");
        }

        // Matching is by source id only, so an already reversed discount is still found and then
        // rejected below. SingleOrDefault throws if two entries share the id.
        var selected = snapshot.ManualDiscounts.SingleOrDefault(item =>
            string.Equals(
                item.SourceOperationId,
                command.DiscountSourceOperationId,
                System.StringComparison.Ordinal));
        if (selected is null)
        {
            // A missing target may be an unreversed legacy discount that has no source id, which
            // only online evaluation can resolve. Without such an entry, the discount is reported
            // as not in the ledger.
            if (snapshot.ManualDiscounts.Any(item =>
                    !item.IsReversed &&
                    string.IsNullOrWhiteSpace(item.SourceOperationId)))
            {
                return RequiresOnline(commandHash, preStateHash, snapshot,
                    "discount-identity-online-required",
                    "Legacy discount identity requires cloud resolution.");
            }

            return Reject(commandHash, preStateHash, snapshot,
                "discount-not-found",
                "Discount was not found in the signed ledger.");
        }

        if (selected.IsReversed)
        {
            return Reject(commandHash, preStateHash, snapshot,
                "discount-already-reversed",
                "Discount has already been reversed.");
        }

        // Financials are recomputed with no manual discount at all, leaving only the campaign
        // discount in place.
        PosOrderDiscountFinancialState financial =
            PosOrderDiscountRules.CalculateFinancial(
                context,
                snapshot.TotalAmount,
                0m,
                snapshot.CampaignDiscountAmount,
                snapshot.TenderPaidTotal,
                snapshot.TaxLines);
        // Completed and Paid both fall back to PartiallyPaid when removing the discount leaves a
        // recomputed AmountDue above zero. Any other status is kept.
        string nextStatus = (string.Equals(
            snapshot.Status,
            "Completed",
            System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                snapshot.Status,
                "Paid",
                System.StringComparison.OrdinalIgnoreCase)) &&
            financial.AmountDue > 0m
            ? "PartiallyPaid"
            : snapshot.Status;
        long nextVersion = checked(snapshot.Version + 1);
        // The intent carries the selected discount's original amount, type, percent and reason,
        // alongside the normalized reversal reason and this operation as the reversal source.
        var ledger = ImmutableArray.Create(new PosOrderDiscountLedgerIntent(
            "reverse",
            selected.SourceOperationId,
            context.OperationId,
            selected.Amount,
            selected.DiscountType,
            selected.PercentValue,
            selected.Reason,
            normalizedReason,
            context.UserId,
            context.CreatedAtUtc,
            commandHash));
        // Unlike apply, the target here is the reversed discount's source id.
        var idempotency = new PosOrderDiscountIdempotencyIntent(
            context.OperationId,
            "reverse",
            snapshot.OrderStableSyncId,
            selected.SourceOperationId,
            commandHash);
        // The audit's operation id is the reversed discount's source id, not this operation's id
        // as in apply.
        var audits = ImmutableArray.Create(new PosOrderDiscountAuditIntent(
            "reverse",
            snapshot.OrderStableSyncId,
            selected.SourceOperationId,
            snapshot.ManualDiscountAmount,
            0m,
            snapshot.CampaignDiscountAmount,
            snapshot.FinalAmount,
            financial.FinalAmount,
            snapshot.AmountDue,
            financial.AmountDue,
            snapshot.Status,
            nextStatus,
            context.UserId,
            normalizedReason,
            context.CreatedAtUtc));

        // The new manual discount amount is zero, and the effects begin with
        // order.discount-reversed.
        return Accepted(
            commandHash,
            preStateHash,
            snapshot,
            nextVersion,
            0m,
            financial,
            nextStatus,
            idempotency,
            ledger,
            audits,
            Effects(
                "order.discount-reversed",
                snapshot.OrderStableSyncId));
    }

    /// <summary>
    /// Returns null when the context and snapshot pass, and any non-null return is the final
    /// result. The command is taken as object so both command types can share this method.
    /// System.Text.Json serializes an object-typed member by its runtime type, so the command's own
    /// properties enter the hash.
    /// </summary>
    private static PosOrderDiscountResult ValidateCommon(
        PosKernelExecutionContext context,
        PosOrderDiscountSnapshot snapshot,
        string contractVersion,
        out string commandHash,
        object command)
    {
        // Assigned first because an out parameter must be set on every return path, and every
        // early return leaves it null.
        commandHash = null;
        if (!string.Equals(
                context.EngineVersion,
                EngineVersion,
                System.StringComparison.Ordinal) ||
            !string.Equals(
                context.ContractVersion,
                contractVersion,
                System.StringComparison.Ordinal))
        {
            // A version mismatch is reported through EmptyReject, so the result carries none of
            // the snapshot's figures.
            return EmptyReject(
                "kernel-version-mismatch", "Kernel version is not exact.");
        }

        if (!PosOrderDiscountRules.HasValidContext(context) ||
            !PosOrderDiscountRules.HasValidSnapshot(context, snapshot))
        {
            // Both hashes are null here, so NonAccepted leaves ResultSha256 null for these
            // rejects.
            return Reject(null, null, snapshot,
                "invalid-snapshot",
                "Signed discount snapshot is invalid.");
        }

        if (!PosOrderDiscountRules.HasExactAuthorityBinding(
                context, snapshot))
        {
            return Reject(null, null, snapshot,
                "snapshot-authority-binding-mismatch",
                "Signed discount authority is not bound to this dispatch context.");
        }

        // Hashed only once context and snapshot are known valid, and over context and command
        // together, so the same command under a different context yields a different hash.
        commandHash = Hash(new { context, command });
        return null;
    }

    /// <summary>
    /// Returns the first policy outcome, or null if none applies. Module and permission failures
    /// are final rejects, whereas branch scope and ledger histories that cannot be proven locally
    /// ask for online evaluation.
    /// </summary>
    private static PosOrderDiscountResult ValidatePolicy(
        PosKernelExecutionContext context,
        PosOrderDiscountSnapshot snapshot,
        string commandHash,
        string preStateHash)
    {
        if (!context.Policy.PosModuleEnabled)
        {
            return Reject(commandHash, preStateHash, snapshot,
                "pos-module-disabled", "POS module is disabled.");
        }

        // Any non-null BranchId defers, whatever its value.
        if (context.BranchId is not null)
        {
            return RequiresOnline(commandHash, preStateHash, snapshot,
                "branch-offline-unsupported",
                "Branch-scoped discounts require online evaluation.");
        }

        if (!snapshot.Authority.HasPosPaymentAccess)
        {
            return Reject(commandHash, preStateHash, snapshot,
                "permission-denied",
                "RequirePosPaymentAccess authority is absent.");
        }

        // The three ledger checks look only at the snapshot and run before the command is
        // examined, so a questionable ledger defers every apply and reverse on that order.
        if (PosOrderDiscountRules.HasUnprovenReversedLedgerEntry(
            snapshot))
        {
            return RequiresOnline(
                commandHash,
                preStateHash,
                snapshot,
                "discount-reversal-proof-online-required",
                "Legacy reversed discount history requires cloud proof.");
        }

        if (PosOrderDiscountRules.HasAmbiguousLedgerOperationIdentity(
                snapshot))
        {
            return RequiresOnline(commandHash, preStateHash, snapshot,
                "discount-operation-identity-ambiguous",
                "Discount operation identities overlap across ledger roles.");
        }

        if (PosOrderDiscountRules.HasNonCanonicalLedgerOperationIdentity(
                snapshot))
        {
            return RequiresOnline(commandHash, preStateHash, snapshot,
                "discount-operation-identity-online-required",
                "Legacy discount operation identity requires cloud evaluation.");
        }

        return null;
    }

    private static PosOrderDiscountResult ValidateExpectedVersion(
        long expectedVersion,
        PosOrderDiscountSnapshot snapshot,
        string commandHash,
        string preStateHash)
    {
        // Exact equality is required, so a version ahead of or behind the snapshot is equally
        // stale.
        if (expectedVersion != snapshot.Version)
        {
            return Reject(commandHash, preStateHash, snapshot,
                "stale-order-version",
                "Expected order version is stale.");
        }

        return snapshot.Version == long.MaxValue
            ? Reject(commandHash, preStateHash, snapshot,
                "order-version-overflow",
                "Order version cannot advance.")
            : null;
    }

    /// <summary>
    /// Returns true when the operation id cannot be used for this command, and sets exactReplay
    /// when the same command was already recorded under that id. Apply looks the id up as a
    /// SourceOperationId, reverse as a ReversalSourceOperationId.
    /// </summary>
    private static bool FindSourceOperationConflict(
        PosOrderDiscountSnapshot snapshot,
        string sourceOperationId,
        string commandHash,
        bool apply,
        out bool exactReplay)
    {
        exactReplay = false;
        var roleMatches = snapshot.ManualDiscounts
            .Where(item => string.Equals(
                apply ? item.SourceOperationId : item.ReversalSourceOperationId,
                sourceOperationId,
                System.StringComparison.Ordinal))
            .ToArray();
        // A single entry in the same role with the same stored command hash is a replay, while a
        // different hash or more than one entry in that role is a conflict. Example: an apply
        // whose id matches one entry's SourceOperationId and whose hash equals that entry's
        // ApplyCommandSha256 replays; two matching entries conflict even when the hashes are
        // equal.
        if (roleMatches.Length > 0)
        {
            string existingHash = apply
                ? roleMatches[0].ApplyCommandSha256
                : roleMatches[0].ReversalCommandSha256;
            exactReplay = roleMatches.Length == 1 &&
                string.Equals(
                    existingHash,
                    commandHash,
                    System.StringComparison.Ordinal);
            return !exactReplay;
        }

        // With no match in its own role, the id is still a conflict if it already fills the
        // opposite role, so one operation id cannot serve as both an apply and a reversal.
        return snapshot.ManualDiscounts.Any(item =>
            string.Equals(
                apply
                    ? item.ReversalSourceOperationId
                    : item.SourceOperationId,
                sourceOperationId,
                System.StringComparison.Ordinal));
    }

    /// <summary>
    /// The result hash is taken over an anonymous projection rather than the result record itself,
    /// with the disposition as its string name and replay fixed to false. It covers the before and
    /// after figures, the status and all intents.
    /// </summary>
    private static PosOrderDiscountResult Accepted(
        string commandHash,
        string preStateHash,
        PosOrderDiscountSnapshot snapshot,
        long version,
        decimal manualDiscount,
        PosOrderDiscountFinancialState financial,
        string status,
        PosOrderDiscountIdempotencyIntent idempotency,
        ImmutableArray<PosOrderDiscountLedgerIntent> ledger,
        ImmutableArray<PosOrderDiscountAuditIntent> audits,
        ImmutableArray<PosSideEffectIntent> effects)
    {
        string resultHash = Hash(new
        {
            commandHash,
            preStateHash,
            disposition = PosOrderDiscountDisposition.Accepted.ToString(),
            replay = false,
            snapshot.OrderStableSyncId,
            previousVersion = snapshot.Version,
            newVersion = version,
            manualDiscountAfter = manualDiscount,
            snapshot.CampaignDiscountAmount,
            totalDiscountAfter = financial.TotalDiscountAmount,
            taxAfter = financial.TaxAmount,
            finalAfter = financial.FinalAmount,
            snapshot.TenderPaidTotal,
            amountDueAfter = financial.AmountDue,
            changeAfter = financial.ChangeAmount,
            status,
            idempotency,
            ledger,
            audits,
            effects,
        });
        // The previous version comes from the snapshot and the new one from the caller, and code
        // and message are null for accepted results.
        return new PosOrderDiscountResult(
            PosOrderDiscountDisposition.Accepted,
            null,
            null,
            commandHash,
            preStateHash,
            resultHash,
            false,
            snapshot.OrderStableSyncId,
            snapshot.Version,
            version,
            manualDiscount,
            snapshot.CampaignDiscountAmount,
            financial.TotalDiscountAmount,
            financial.TaxAmount,
            financial.FinalAmount,
            snapshot.TenderPaidTotal,
            financial.AmountDue,
            financial.ChangeAmount,
            status,
            idempotency,
            ledger,
            audits,
            effects);
    }

    /// <summary>
    /// Builds an accepted result flagged as a replay that restates the snapshot unchanged. It
    /// carries an idempotency intent for the recorded operation but no ledger, audit or side-effect
    /// intents.
    /// </summary>
    private static PosOrderDiscountResult Replay(
        string commandHash,
        string preStateHash,
        PosOrderDiscountSnapshot snapshot,
        string kind,
        string target,
        string sourceOperationId)
    {
        var idempotency = new PosOrderDiscountIdempotencyIntent(
            sourceOperationId,
            kind,
            snapshot.OrderStableSyncId,
            target,
            commandHash);
        PosOrderDiscountResult result = BaseResult(
            PosOrderDiscountDisposition.Accepted,
            null,
            null,
            commandHash,
            preStateHash,
            replay: true,
            snapshot,
            idempotency);
        // The hash is taken over the result as BaseResult built it, before ResultSha256 is
        // assigned, so the hash never covers itself.
        return result with { ResultSha256 = Hash(result) };
    }

    private static PosOrderDiscountResult Reject(
        string commandHash,
        string preStateHash,
        PosOrderDiscountSnapshot snapshot,
        string code,
        string message) =>
        NonAccepted(
            PosOrderDiscountDisposition.Rejected,
            commandHash,
            preStateHash,
            snapshot,
            code,
            message);

    private static PosOrderDiscountResult RequiresOnline(
        string commandHash,
        string preStateHash,
        PosOrderDiscountSnapshot snapshot,
        string code,
        string message) =>
        NonAccepted(
            PosOrderDiscountDisposition.RequiresOnlineEvaluation,
            commandHash,
            preStateHash,
            snapshot,
            code,
            message);

    /// <summary>
    /// Shared by Reject and RequiresOnline, this restates the snapshot with no intents. Without
    /// both hashes no result hash is produced, which is the case for the rejects issued inside
    /// ValidateCommon.
    /// </summary>
    private static PosOrderDiscountResult NonAccepted(
        PosOrderDiscountDisposition disposition,
        string commandHash,
        string preStateHash,
        PosOrderDiscountSnapshot snapshot,
        string code,
        string message)
    {
        PosOrderDiscountResult result = BaseResult(
            disposition,
            code,
            message,
            commandHash,
            preStateHash,
            replay: false,
            snapshot,
            idempotency: null);
        return result with
        {
            ResultSha256 = commandHash is null || preStateHash is null
                ? null
                : Hash(result),
        };
    }

    /// <summary>
    /// Before and after versions are both the snapshot's version, and the total discount is rebuilt
    /// as rounded manual plus campaign because nothing changes. For example, manual 10.00 and
    /// campaign 5.00 give 15.00.
    /// </summary>
    private static PosOrderDiscountResult BaseResult(
        PosOrderDiscountDisposition disposition,
        string code,
        string message,
        string commandHash,
        string preStateHash,
        bool replay,
        PosOrderDiscountSnapshot snapshot,
        PosOrderDiscountIdempotencyIntent idempotency) =>
        new(
            disposition,
            code,
            message,
            commandHash,
            preStateHash,
            null,
            replay,
            snapshot.OrderStableSyncId,
            snapshot.Version,
            snapshot.Version,
            snapshot.ManualDiscountAmount,
            snapshot.CampaignDiscountAmount,
            PosOrderDiscountRules.RoundMoney(
                snapshot.ManualDiscountAmount +
                snapshot.CampaignDiscountAmount),
            snapshot.TaxAmount,
            snapshot.FinalAmount,
            snapshot.TenderPaidTotal,
            snapshot.AmountDue,
            snapshot.ChangeAmount,
            snapshot.Status,
            idempotency,
            ImmutableArray<PosOrderDiscountLedgerIntent>.Empty,
            ImmutableArray<PosOrderDiscountAuditIntent>.Empty,
            ImmutableArray<PosSideEffectIntent>.Empty);

    /// <summary>
    /// Used where no snapshot figures are reported: every amount and version is zero and every
    /// identity and hash is null.
    /// </summary>
    private static PosOrderDiscountResult EmptyReject(
        string code,
        string message) =>
        new(
            PosOrderDiscountDisposition.Rejected,
            code,
            message,
            null,
            null,
            null,
            false,
            null,
            0,
            0,
            0m,
            0m,
            0m,
            0m,
            0m,
            0m,
            0m,
            0m,
            null,
            null,
            ImmutableArray<PosOrderDiscountLedgerIntent>.Empty,
            ImmutableArray<PosOrderDiscountAuditIntent>.Empty,
            ImmutableArray<PosSideEffectIntent>.Empty);

    /// <summary>
    /// The specific operation comes first, then order.updated, table.status-invalidated and
    /// dashboard.overview-invalidated, all keyed by the order id. AsImmutableArray wraps the
    /// freshly built array without copying it, and nothing else holds a reference to that array.
    /// </summary>
    private static ImmutableArray<PosSideEffectIntent> Effects(
        string operation,
        string orderId) =>
        ImmutableCollectionsMarshal.AsImmutableArray(
            new PosSideEffectIntent[]
            {
                new PosSideEffectIntent(operation, orderId),
                new PosSideEffectIntent("order.updated", orderId),
                new PosSideEffectIntent("table.status-invalidated", orderId),
                new PosSideEffectIntent(
                    "dashboard.overview-invalidated", orderId),
            });

    /// <summary>
    /// Serializes with System.Text.Json's default options and returns the Sha256Hex of the payload
    /// that Create builds from that JSON. Hashes therefore depend on the property names and their
    /// order as serialized.
    /// </summary>
    private static string Hash(object value) =>
        Create(JsonSerializer.Serialize(value)).Sha256Hex;
}

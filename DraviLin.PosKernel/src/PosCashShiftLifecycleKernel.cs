/*
 * Decides whether one offline cash-shift open or close request may proceed. The answer is Accepted
 * with one shift persist intent and one event intent, or Rejected or RequiresOnline with no
 * intents. Evaluate runs a fixed gate order: null structure, context identity and version pins,
 * text length caps, the command digest, then snapshot digest, identities, currency, policy,
 * register fence, authorization lease and snapshot flags, before dispatching to EvaluateOpen or
 * EvaluateClose. Every outcome is built by Accept or NonAccepted, which hash the command digest,
 * pre-state digest, disposition, code and intents into a result digest. No clock is read; every
 * time comparison uses the context's CreatedAtUtc.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>Evaluates one fail-closed POS cash-shift lifecycle intent without storage, protocol, or store authority.</summary>
public static class PosCashShiftLifecycleKernel
{
    /// <summary>
    /// HasValidContext compares these three version strings ordinally against the context, and
    /// HasValidAuthorizationLease also requires EngineVersion on the lease, so any change here
    /// breaks every existing context and lease.
    /// </summary>
    public const string EngineVersion = "pos-cash-shift-lifecycle-kernel-v1";
    public const string ContractVersion = "cash-shift-lifecycle-v1";
    public const string SnapshotVersion = "cash-shift-lifecycle-snapshot-v1";
    /// <summary>
    /// The lease's RequiredPermission, Capability and CommandType must equal these three values
    /// exactly under ordinal comparison, so a difference in case or spelling fails the lease gate.
    /// </summary>
    public const string RequiredUserPermission = "CanManageExpenses";
    public const string RequiredCapability = "cash-shift-lifecycle";
    public const string RequiredCommandType = "cash-shift.lifecycle";
    /// <summary>
    /// HasValidMoney caps opening and actual closing cash at this amount: 9999999.99 passes and
    /// 10000000.00 fails.
    /// </summary>
    public const decimal MaximumCashAmount = 9999999.99m;
    /// <summary>
    /// These are the longest allowed spans from IssuedAtUtc to ExpiresAtUtc for the register fence
    /// and the lease: exactly 24 hours passes, and 24 hours plus one tick fails.
    /// </summary>
    public static readonly TimeSpan MaximumRegisterFenceLifetime = TimeSpan.FromHours(24);
    public static readonly TimeSpan MaximumAuthorizationLeaseLifetime = TimeSpan.FromHours(24);

    /// <summary>Evaluates a cash-shift lifecycle command only from exact normalized inputs; no clock, random, device, or entry source is read.</summary>
    public static PosCashShiftLifecycleResult Evaluate(
        PosKernelExecutionContext context,
        PosCashShiftLifecycleCommand command,
        PosCashShiftLifecycleSnapshot snapshot)
    {
        // Only null checks run first, so no field is dereferenced before its owner is known to
        // exist; because no digest can be computed yet, this result carries null hashes and no
        // command or snapshot data.
        if (!HasStructuralInput(context, command, snapshot))
        {
            return NonAccepted(
                PosCashShiftLifecycleDisposition.Rejected,
                "invalid-input",
                "Cash-shift lifecycle input is incomplete.",
                commandSha256: null,
                preStateSha256: null,
                command: null,
                snapshot: null);
        }

        var normalizedContext = context;
        var normalizedCommand = command;
        var normalizedSnapshot = snapshot;

        // The context is validated before any hashing, so an invalid context produces a result
        // with null CommandSha256, PreStateSha256 and ResultSha256, though the command and
        // snapshot still feed the shift id and versions.
        if (!HasValidContext(normalizedContext))
        {
            return NonAccepted(
                PosCashShiftLifecycleDisposition.Rejected,
                "invalid-context",
                "Cash-shift execution context is invalid.",
                commandSha256: null,
                preStateSha256: null,
                normalizedCommand,
                normalizedSnapshot);
        }

        // Length caps run before the command digest, so oversized text is never serialized and
        // hashed; null fields pass here and are caught by the identity, currency or binding gates
        // that follow.
        if (!HasPreHashBounds(normalizedContext, normalizedCommand, normalizedSnapshot))
        {
            return NonAccepted(
                PosCashShiftLifecycleDisposition.Rejected,
                "invalid-input",
                "Cash-shift lifecycle input exceeds its bounded contract.",
                commandSha256: null,
                preStateSha256: null,
                normalizedCommand,
                normalizedSnapshot);
        }

        // The command digest covers context, command and the whole snapshot, so every later
        // non-accepted result carries it and NonAccepted can derive a ResultSha256 from it.
        var commandSha256 = ComputeCommandSha256(
            normalizedContext,
            normalizedCommand,
            normalizedSnapshot);
        // The caller-supplied SnapshotSha256 must be 64 lowercase hex characters and must equal a
        // fresh digest of the snapshot's own fields; a snapshot edited after its digest was taken
        // fails here.
        if (!HasValidSnapshotPins(normalizedSnapshot) ||
            !HasValidNormalizedSnapshotHash(normalizedSnapshot))
        {
            return Reject(
                "invalid-snapshot-pin",
                "The normalized cash-shift snapshot does not match its digest.",
                commandSha256,
                normalizedCommand,
                normalizedSnapshot);
        }

        // Every identity must parse as a non-empty GUID written exactly in lowercase hyphenated
        // "D" form; absent shifts are allowed, but a present shift must carry valid ids.
        if (!HasValidStableIdentities(normalizedCommand, normalizedSnapshot))
        {
            return Reject(
                "invalid-stable-id",
                "Cash-shift inputs require canonical non-empty UUID-D identities.",
                commandSha256,
                normalizedCommand,
                normalizedSnapshot);
        }
        // The policy, command and register currencies, and any present shift's currency, must all
        // equal the literal ordinally; a lowercase variant or a null fails.
        if (!HasValidCurrencyScope(normalizedContext, normalizedCommand, normalizedSnapshot))
        {
            return Reject(
                "currency-mismatch",
                "Offline cash-shift lifecycle V1 accepts exact TRY currency only.",
                commandSha256,
                normalizedCommand,
                normalizedSnapshot);
        }

        // From here on, structural problems are settled, so failures return RequiresOnline instead
        // of Rejected, signalling that cloud authority may still allow the request.
        if (!normalizedContext.Policy.PosModuleEnabled)
        {
            return RequiresOnline(
                "pos-module-disabled",
                "The signed business policy does not allow POS cash-shift lifecycle.",
                commandSha256,
                normalizedCommand,
                normalizedSnapshot);
        }

        // The fence gate only answers yes or no; RegisterFenceFailureCode then picks which of
        // three codes to report.
        if (!HasValidRegisterFence(
                normalizedContext,
                normalizedCommand,
                normalizedSnapshot))
        {
            return RequiresOnline(
                RegisterFenceFailureCode(normalizedContext, normalizedCommand, normalizedSnapshot),
                "A fresh exact register fence is required for offline cash-shift lifecycle.",
                commandSha256,
                normalizedCommand,
                normalizedSnapshot);
        }

        if (!HasValidAuthorizationLease(
                normalizedContext,
                normalizedCommand,
                normalizedSnapshot))
        {
            return RequiresOnline(
                "authorization-lease-invalid",
                "A fresh exact cash-shift lifecycle authorization lease is required.",
                commandSha256,
                normalizedCommand,
                normalizedSnapshot);
        }

        // These snapshot flags are checked only after the fence and lease pass, so a mismatched
        // device or an expired lease is reported ahead of them.
        if (normalizedSnapshot.HasMultipleActiveShifts)
        {
            return RequiresOnline(
                "multiple-active-cash-shifts",
                "Multiple active cash shifts require cloud authority.",
                commandSha256,
                normalizedCommand,
                normalizedSnapshot);
        }

        if (normalizedSnapshot.HasUntrustedCashMovementHistory)
        {
            return RequiresOnline(
                "cash-movement-history-untrusted",
                "Untrusted cash movement history requires cloud authority.",
                commandSha256,
                normalizedCommand,
                normalizedSnapshot);
        }

        // Any operation value other than Open or Close, including an undefined cast enum value,
        // becomes an invalid-operation rejection.
        return normalizedCommand.Operation switch
        {
            PosCashShiftLifecycleOperation.Open => EvaluateOpen(
                normalizedContext,
                normalizedCommand,
                normalizedSnapshot,
                commandSha256),
            PosCashShiftLifecycleOperation.Close => EvaluateClose(
                normalizedContext,
                normalizedCommand,
                normalizedSnapshot,
                commandSha256),
            _ => Reject(
                "invalid-operation",
                "Cash-shift lifecycle operation is not supported.",
                commandSha256,
                normalizedCommand,
                normalizedSnapshot)
        };
    }

    private static PosCashShiftLifecycleResult EvaluateOpen(
        PosKernelExecutionContext context,
        PosCashShiftLifecycleCommand command,
        PosCashShiftLifecycleSnapshot snapshot,
        string commandSha256)
    {
        // Opening binds the new shift's id to the context OperationId, so one operation can only
        // ever open one specific shift id.
        if (!string.Equals(command.CashShiftStableSyncId, context.OperationId, StringComparison.Ordinal))
        {
            return Reject(
                "cash-shift-operation-identity-mismatch",
                "Opening a shift binds the shift identity to the operation identity.",
                commandSha256,
                command,
                snapshot);
        }
        // A new shift starts at version zero; the intent records the move from 0 to 1.
        if (command.ExpectedCashShiftVersion != 0)
        {
            return Reject(
                "cash-shift-version-mismatch",
                "Opening a shift requires expected version zero.",
                commandSha256,
                command,
                snapshot);
        }
        if (!HasValidMoney(command.OpeningAmount))
        {
            return Reject(
                "invalid-opening-amount",
                "Opening cash must be non-negative, capped, and use at most two decimals.",
                commandSha256,
                command,
                snapshot);
        }
        // Any actual closing value, even zero, rejects an open.
        if (command.ActualClosingAmount.HasValue)
        {
            return Reject(
                "actual-closing-not-allowed",
                "Opening a shift cannot carry actual closing cash.",
                commandSha256,
                command,
                snapshot);
        }
        // Any existing active or target shift sends the open to RequiresOnline rather than
        // rejecting it, leaving the conflict to cloud authority.
        if (snapshot.ActiveShift is not null || snapshot.TargetShift is not null)
        {
            return RequiresOnline(
                "active-cash-shift-exists",
                "Opening a second active cash shift requires cloud authority.",
                commandSha256,
                command,
                snapshot);
        }

        // A fresh shift expects to close with exactly its opening cash; actual closing and
        // difference start at zero, and the timestamp comes from the context, not a clock.
        var intent = new PosCashShiftPersistIntent(
            CashShiftStableSyncId: command.CashShiftStableSyncId,
            RegisterStableSyncId: command.RegisterStableSyncId,
            UserId: context.UserId,
            CurrencyCode: command.CurrencyCode,
            IsOpen: true,
            OpeningAmount: command.OpeningAmount,
            ExpectedClosingAmount: command.OpeningAmount,
            ActualClosingAmount: decimal.Zero,
            DifferenceAmount: decimal.Zero,
            PreviousVersion: 0,
            ResultingVersion: 1,
            SourceOperationId: context.OperationId,
            IdempotencyKey: context.IdempotencyKey,
            OccurredAtUtc: context.CreatedAtUtc);
        return Accept(commandSha256, snapshot, command.CashShiftStableSyncId, 0, 1, intent, "cash-shift.opened");
    }

    private static PosCashShiftLifecycleResult EvaluateClose(
        PosKernelExecutionContext context,
        PosCashShiftLifecycleCommand command,
        PosCashShiftLifecycleSnapshot snapshot,
        string commandSha256)
    {
        // A close needs both a target and an active shift. A missing one is treated as needing
        // cloud authority, not as malformed input.
        var target = snapshot.TargetShift;
        if (target is null || snapshot.ActiveShift is null)
        {
            return RequiresOnline(
                "active-cash-shift-required",
                "Closing a cash shift requires one exact active shift.",
                commandSha256,
                command,
                snapshot);
        }
        // The target must equal the active shift under the type's == operator, and the command's
        // shift and register ids must equal the target's. Otherwise the close could act on a
        // different shift than the one the register holds.
        if (!IsSameShift(target, snapshot.ActiveShift) ||
            !string.Equals(command.CashShiftStableSyncId, target.CashShiftStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(command.RegisterStableSyncId, target.RegisterStableSyncId, StringComparison.Ordinal))
        {
            return RequiresOnline(
                "cash-shift-binding-mismatch",
                "Closing a cash shift requires exact active target binding.",
                commandSha256,
                command,
                snapshot);
        }
        // Either flag counts as closed: IsOpen false, or a ClosedAtUtc value present even while
        // IsOpen is true.
        if (!target.IsOpen || target.ClosedAtUtc.HasValue)
        {
            return Reject(
                "cash-shift-already-closed",
                "The target cash shift is already closed.",
                commandSha256,
                command,
                snapshot);
        }
        // Optimistic concurrency check: a target at version 3 accepts only a command expecting 3,
        // so a command built against version 2 is rejected as stale.
        if (command.ExpectedCashShiftVersion != target.Version)
        {
            return Reject(
                "cash-shift-version-mismatch",
                "The expected cash-shift version is stale.",
                commandSha256,
                command,
                snapshot);
        }
        // A close must carry an actual amount, and it must pass the same non-negative, capped,
        // two-decimal rule as opening cash.
        if (!command.ActualClosingAmount.HasValue || !HasValidMoney(command.ActualClosingAmount.Value))
        {
            return Reject(
                "invalid-actual-closing-amount",
                "Actual closing cash must be non-negative, capped, and use at most two decimals.",
                commandSha256,
                command,
                snapshot);
        }

        // The difference is signed actual minus expected. Example: expected 500.00 and actual
        // 480.50 give -19.50.
        var difference = command.ActualClosingAmount.Value - target.ExpectedClosingAmount;
        // RequiresSecondApproval forces cloud approval whatever the variance. Otherwise, the
        // -19.50 example with a threshold of 10 goes online because 19.50 > 10; with a threshold
        // of 19.50 it passes, since the comparison is strict.
        if (snapshot.RequiresSecondApproval || Math.Abs(difference) > snapshot.SecondApprovalThreshold)
        {
            return RequiresOnline(
                "cash-shift-approval-required",
                "Closing variance requires cloud approval authority.",
                commandSha256,
                command,
                snapshot);
        }

        // Opening and expected amounts come from the stored target, not the command. Only the
        // actual amount and the derived difference come from the request, and the version advances
        // by one.
        var intent = new PosCashShiftPersistIntent(
            CashShiftStableSyncId: target.CashShiftStableSyncId,
            RegisterStableSyncId: target.RegisterStableSyncId,
            UserId: context.UserId,
            CurrencyCode: target.CurrencyCode,
            IsOpen: false,
            OpeningAmount: target.OpeningAmount,
            ExpectedClosingAmount: target.ExpectedClosingAmount,
            ActualClosingAmount: command.ActualClosingAmount.Value,
            DifferenceAmount: difference,
            PreviousVersion: target.Version,
            ResultingVersion: target.Version + 1,
            SourceOperationId: context.OperationId,
            IdempotencyKey: context.IdempotencyKey,
            OccurredAtUtc: context.CreatedAtUtc);
        return Accept(
            commandSha256,
            snapshot,
            target.CashShiftStableSyncId,
            target.Version,
            target.Version + 1,
            intent,
            "cash-shift.closed");
    }

    /// <summary>
    /// Builds the only accepted shape: one persist intent plus one matching event intent, sharing
    /// register, user, version and timestamp.
    /// </summary>
    private static PosCashShiftLifecycleResult Accept(
        string commandSha256,
        PosCashShiftLifecycleSnapshot snapshot,
        string cashShiftStableSyncId,
        long previousVersion,
        long resultingVersion,
        PosCashShiftPersistIntent intent,
        string eventType)
    {
        var cashShiftIntents = ImmutableArray.Create(intent);
        var eventIntents = ImmutableArray.Create(new PosCashShiftEventIntent(
            EventType: eventType,
            CashShiftStableSyncId: cashShiftStableSyncId,
            RegisterStableSyncId: intent.RegisterStableSyncId,
            UserId: intent.UserId,
            ResultingVersion: resultingVersion,
            OccurredAtUtc: intent.OccurredAtUtc));
        // The result digest uses a null rejection code and the very arrays stored in the result,
        // so a consumer can recompute and compare it.
        var resultSha256 = ComputeResultSha256(
            commandSha256,
            snapshot.SnapshotSha256,
            PosCashShiftLifecycleDisposition.Accepted,
            null,
            cashShiftIntents,
            eventIntents);
        return new PosCashShiftLifecycleResult(
            Disposition: PosCashShiftLifecycleDisposition.Accepted,
            RejectionCode: null,
            RejectionMessage: null,
            CommandSha256: commandSha256,
            PreStateSha256: snapshot.SnapshotSha256,
            ResultSha256: resultSha256,
            CashShiftStableSyncId: cashShiftStableSyncId,
            PreviousVersion: previousVersion,
            ResultingVersion: resultingVersion,
            CashShiftIntents: cashShiftIntents,
            CashShiftEventIntents: eventIntents);
    }

    /// <summary>
    /// Reject and RequiresOnline differ only in disposition. Both pass the snapshot's
    /// SnapshotSha256 as the pre-state digest, so they are only called after the snapshot is known
    /// to be non-null.
    /// </summary>
    private static PosCashShiftLifecycleResult Reject(
        string code,
        string message,
        string commandSha256,
        PosCashShiftLifecycleCommand command,
        PosCashShiftLifecycleSnapshot snapshot) =>
        NonAccepted(
            PosCashShiftLifecycleDisposition.Rejected,
            code,
            message,
            commandSha256,
            snapshot.SnapshotSha256,
            command,
            snapshot);

    private static PosCashShiftLifecycleResult RequiresOnline(
        string code,
        string message,
        string commandSha256,
        PosCashShiftLifecycleCommand command,
        PosCashShiftLifecycleSnapshot snapshot) =>
        NonAccepted(
            PosCashShiftLifecycleDisposition.RequiresOnline,
            code,
            message,
            commandSha256,
            snapshot.SnapshotSha256,
            command,
            snapshot);

    /// <summary>
    /// Shared builder for every non-accepted outcome. The intents are always empty, and the result
    /// digest exists only when both input digests are known.
    /// </summary>
    private static PosCashShiftLifecycleResult NonAccepted(
        PosCashShiftLifecycleDisposition disposition,
        string? code,
        string message,
        string? commandSha256,
        string? preStateSha256,
        PosCashShiftLifecycleCommand? command,
        PosCashShiftLifecycleSnapshot? snapshot)
    {
        var cashShiftIntents = ImmutableArray<PosCashShiftPersistIntent>.Empty;
        var eventIntents = ImmutableArray<PosCashShiftEventIntent>.Empty;
        // When either digest is null, as in the first three gates of Evaluate, ResultSha256 is
        // null rather than a digest of partial data.
        var resultSha256 = commandSha256 is not null && preStateSha256 is not null
            ? ComputeResultSha256(
                commandSha256,
                preStateSha256,
                disposition,
                code,
                cashShiftIntents,
                eventIntents)
            : null;
        // Previous and resulting versions are both the target's current version, or 0 when there
        // is no target, since nothing advances.
        return new PosCashShiftLifecycleResult(
            Disposition: disposition,
            RejectionCode: code,
            RejectionMessage: message,
            CommandSha256: commandSha256,
            PreStateSha256: preStateSha256,
            ResultSha256: resultSha256,
            CashShiftStableSyncId: command?.CashShiftStableSyncId,
            PreviousVersion: snapshot?.TargetShift?.Version ?? 0,
            ResultingVersion: snapshot?.TargetShift?.Version ?? 0,
            CashShiftIntents: cashShiftIntents,
            CashShiftEventIntents: eventIntents);
    }

    /// <summary>
    /// Checks only the references that later gates dereference unconditionally. ActiveShift and
    /// TargetShift may legitimately be null, so they are not required.
    /// </summary>
    private static bool HasStructuralInput(
        PosKernelExecutionContext? context,
        PosCashShiftLifecycleCommand? command,
        PosCashShiftLifecycleSnapshot? snapshot) =>
        context is not null &&
        context.Policy is not null &&
        command is not null &&
        snapshot is not null &&
        snapshot.Register is not null &&
        snapshot.AuthorizationLease is not null;

    /// <summary>
    /// CreatedAtUtc must be set and carry a zero offset, because every fence and lease window is
    /// compared against it directly.
    /// </summary>
    private static bool HasValidContext(PosKernelExecutionContext context) =>
        context.BusinessId > 0 &&
        context.CreatedAtUtc != default &&
        context.CreatedAtUtc.Offset == TimeSpan.Zero &&
        HasCanonicalNodeIdentity(context.NodeId) &&
        HasCanonicalDeviceIdentity(context.DeviceId) &&
        IsCanonicalStableId(context.UserId) &&
        IsCanonicalStableId(context.OperationId) &&
        HasCanonicalIdempotencyKey(context.IdempotencyKey) &&
        string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal) &&
        string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal) &&
        string.Equals(context.SnapshotVersion, SnapshotVersion, StringComparison.Ordinal);

    /// <summary>
    /// Limits are counted in characters. A null value passes here, so this gate only caps length
    /// and never proves presence.
    /// </summary>
    private static bool HasPreHashBounds(
        PosKernelExecutionContext context,
        PosCashShiftLifecycleCommand command,
        PosCashShiftLifecycleSnapshot snapshot) =>
        HasBoundedOptionalText(context.BranchId, 64) &&
        HasBoundedOptionalText(context.Policy.CurrencyCode, 8) &&
        HasBoundedOptionalText(command.CashShiftStableSyncId, 64) &&
        HasBoundedOptionalText(command.RegisterStableSyncId, 64) &&
        HasBoundedOptionalText(command.CurrencyCode, 8) &&
        HasBoundedOptionalText(command.PermissionLeaseId, 64) &&
        HasBoundedRegister(snapshot.Register) &&
        HasBoundedAuthorizationLease(snapshot.AuthorizationLease) &&
        HasBoundedShift(snapshot.ActiveShift) &&
        HasBoundedShift(snapshot.TargetShift);

    private static bool HasBoundedRegister(PosCashShiftRegisterSnapshot register) =>
        HasBoundedOptionalText(register.RegisterStableSyncId, 64) &&
        HasBoundedOptionalText(register.BranchId, 64) &&
        HasBoundedOptionalText(register.NodeId, 128) &&
        HasBoundedOptionalText(register.DeviceId, 128) &&
        HasBoundedOptionalText(register.UserId, 64) &&
        HasBoundedOptionalText(register.CurrencyCode, 8);

    private static bool HasBoundedAuthorizationLease(PosCashShiftAuthorizationLeaseSnapshot lease) =>
        HasBoundedOptionalText(lease.SnapshotSha256, 64) &&
        HasBoundedOptionalText(lease.LeaseId, 64) &&
        HasBoundedOptionalText(lease.BranchId, 64) &&
        HasBoundedOptionalText(lease.NodeId, 128) &&
        HasBoundedOptionalText(lease.DeviceId, 128) &&
        HasBoundedOptionalText(lease.UserId, 64) &&
        HasBoundedOptionalText(lease.RequiredPermission, 128) &&
        HasBoundedOptionalText(lease.Capability, 128) &&
        HasBoundedOptionalText(lease.CommandType, 128) &&
        HasBoundedOptionalText(lease.EngineVersion, 128);

    /// <summary>
    /// A null shift is within bounds, matching the optional ActiveShift and TargetShift.
    /// </summary>
    private static bool HasBoundedShift(PosCashShiftStateSnapshot? shift) =>
        shift is null ||
        (HasBoundedOptionalText(shift.CashShiftStableSyncId, 64) &&
         HasBoundedOptionalText(shift.RegisterStableSyncId, 64) &&
         HasBoundedOptionalText(shift.UserId, 64) &&
         HasBoundedOptionalText(shift.CurrencyCode, 8));

    private static bool HasValidSnapshotPins(PosCashShiftLifecycleSnapshot snapshot) =>
        IsLowercaseSha256(snapshot.SnapshotSha256) &&
        IsLowercaseSha256(snapshot.AuthorizationLease.SnapshotSha256);

    /// <summary>
    /// Recomputes the digest from the snapshot fields and compares it ordinally with the claimed
    /// one; only an exact lowercase match passes.
    /// </summary>
    private static bool HasValidNormalizedSnapshotHash(PosCashShiftLifecycleSnapshot snapshot) =>
        string.Equals(snapshot.SnapshotSha256, ComputeNormalizedSnapshotSha256(snapshot), StringComparison.Ordinal);

    private static bool HasValidStableIdentities(
        PosCashShiftLifecycleCommand command,
        PosCashShiftLifecycleSnapshot snapshot) =>
        IsCanonicalStableId(command.CashShiftStableSyncId) &&
        IsCanonicalStableId(command.RegisterStableSyncId) &&
        IsCanonicalStableId(command.PermissionLeaseId) &&
        IsCanonicalStableId(snapshot.Register.RegisterStableSyncId) &&
        IsCanonicalStableId(snapshot.AuthorizationLease.LeaseId) &&
        HasValidShiftIdentities(snapshot.ActiveShift) &&
        HasValidShiftIdentities(snapshot.TargetShift);

    /// <summary>
    /// Only a present shift has to carry canonical shift, register and user ids.
    /// </summary>
    private static bool HasValidShiftIdentities(PosCashShiftStateSnapshot? shift) =>
        shift is null ||
        (IsCanonicalStableId(shift.CashShiftStableSyncId) &&
         IsCanonicalStableId(shift.RegisterStableSyncId) &&
         IsCanonicalStableId(shift.UserId));

    private static bool HasValidCurrencyScope(
        PosKernelExecutionContext context,
        PosCashShiftLifecycleCommand command,
        PosCashShiftLifecycleSnapshot snapshot) =>
        IsTry(context.Policy.CurrencyCode) &&
        IsTry(command.CurrencyCode) &&
        IsTry(snapshot.Register.CurrencyCode) &&
        (snapshot.ActiveShift is null || IsTry(snapshot.ActiveShift.CurrencyCode)) &&
        (snapshot.TargetShift is null || IsTry(snapshot.TargetShift.CurrencyCode));

    /// <summary>
    /// The register must bind to exactly this business, branch, node, device, user, register id,
    /// currency and epoch, and must be active. The fence window is half-open: issued 10:00 and
    /// expiring 18:00 accepts 10:00 through 17:59:59.9999999 and refuses 18:00.
    /// </summary>
    private static bool HasValidRegisterFence(
        PosKernelExecutionContext context,
        PosCashShiftLifecycleCommand command,
        PosCashShiftLifecycleSnapshot snapshot)
    {
        var register = snapshot.Register;
        return register.BusinessId == context.BusinessId
            && string.Equals(register.BranchId, context.BranchId, StringComparison.Ordinal)
            && string.Equals(register.NodeId, context.NodeId, StringComparison.Ordinal)
            && string.Equals(register.DeviceId, context.DeviceId, StringComparison.Ordinal)
            && string.Equals(register.UserId, context.UserId, StringComparison.Ordinal)
            && string.Equals(register.RegisterStableSyncId, command.RegisterStableSyncId, StringComparison.Ordinal)
            && string.Equals(register.CurrencyCode, command.CurrencyCode, StringComparison.Ordinal)
            && register.IsActive
            && register.RegisterEpoch == command.RegisterEpoch
            && IsValidAdvanceableEpoch(register.RegisterEpoch)
            && register.IssuedAtUtc != default
            && register.IssuedAtUtc.Offset == TimeSpan.Zero
            && register.ExpiresAtUtc.Offset == TimeSpan.Zero
            && register.ExpiresAtUtc > register.IssuedAtUtc
            && register.ExpiresAtUtc - register.IssuedAtUtc <= MaximumRegisterFenceLifetime
            && context.CreatedAtUtc >= register.IssuedAtUtc
            && context.CreatedAtUtc < register.ExpiresAtUtc;
    }

    /// <summary>
    /// Expiry takes precedence but is only trusted when the expiry offset is zero; otherwise an
    /// active register reports a binding mismatch and an inactive one reports inactive. Example:
    /// CreatedAtUtc equal to ExpiresAtUtc yields register-fence-expired.
    /// </summary>
    private static string RegisterFenceFailureCode(
        PosKernelExecutionContext context,
        PosCashShiftLifecycleCommand command,
        PosCashShiftLifecycleSnapshot snapshot)
    {
        var register = snapshot.Register;
        return register.ExpiresAtUtc.Offset == TimeSpan.Zero &&
               context.CreatedAtUtc >= register.ExpiresAtUtc
                   ? "register-fence-expired"
                   : register.IsActive
                       ? "register-fence-binding-mismatch"
                       : "register-inactive";
    }

    /// <summary>
    /// The lease must match the command's lease id and epoch, this context's business, branch,
    /// node, device and user, and the required permission strings, and must not be revoked. Its
    /// epoch must be at least the minimum valid epoch, and NotBeforeUtc must equal IssuedAtUtc,
    /// giving the same half-open window as the register fence.
    /// </summary>
    private static bool HasValidAuthorizationLease(
        PosKernelExecutionContext context,
        PosCashShiftLifecycleCommand command,
        PosCashShiftLifecycleSnapshot snapshot)
    {
        var lease = snapshot.AuthorizationLease;
        return
            IsLowercaseSha256(lease.SnapshotSha256)
            && string.Equals(lease.LeaseId, command.PermissionLeaseId, StringComparison.Ordinal)
            && lease.BusinessId == context.BusinessId
            && string.Equals(lease.BranchId, context.BranchId, StringComparison.Ordinal)
            && string.Equals(lease.NodeId, context.NodeId, StringComparison.Ordinal)
            && string.Equals(lease.DeviceId, context.DeviceId, StringComparison.Ordinal)
            && string.Equals(lease.UserId, context.UserId, StringComparison.Ordinal)
            && string.Equals(lease.RequiredPermission, RequiredUserPermission, StringComparison.Ordinal)
            && string.Equals(lease.Capability, RequiredCapability, StringComparison.Ordinal)
            && string.Equals(lease.CommandType, RequiredCommandType, StringComparison.Ordinal)
            && string.Equals(lease.EngineVersion, EngineVersion, StringComparison.Ordinal)
            && !lease.IsRevoked
            && lease.FencingEpoch >= lease.MinimumValidFencingEpoch
            && lease.FencingEpoch == command.AuthorizationFencingEpoch
            && IsValidAdvanceableEpoch(lease.FencingEpoch)
            && IsValidAdvanceableEpoch(lease.MinimumValidFencingEpoch)
            && lease.IssuedAtUtc != default
            && lease.IssuedAtUtc.Offset == TimeSpan.Zero
            && lease.NotBeforeUtc.Offset == TimeSpan.Zero
            && lease.ExpiresAtUtc.Offset == TimeSpan.Zero
            && lease.NotBeforeUtc == lease.IssuedAtUtc
            && lease.ExpiresAtUtc > lease.IssuedAtUtc
            && lease.ExpiresAtUtc - lease.IssuedAtUtc <= MaximumAuthorizationLeaseLifetime
            && context.CreatedAtUtc >= lease.NotBeforeUtc
            && context.CreatedAtUtc < lease.ExpiresAtUtc;
    }

    /// <summary>
    /// Compares with the declared == operator, which for a record type means value equality and for
    /// a class without an overload means reference equality.
    /// </summary>
    private static bool IsSameShift(
        PosCashShiftStateSnapshot left,
        PosCashShiftStateSnapshot right) =>
        left == right;

    /// <summary>
    /// Public so callers can produce the digest that HasValidNormalizedSnapshotHash expects. The
    /// snapshot's own SnapshotSha256 is not among the serialized members, so the digest never
    /// depends on itself.
    /// </summary>
    public static string ComputeNormalizedSnapshotSha256(
        PosCashShiftLifecycleSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Serialization follows the anonymous type's member order, so reordering these members
        // changes every digest.
        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            snapshot.Register,
            snapshot.AuthorizationLease,
            snapshot.ActiveShift,
            snapshot.TargetShift,
            snapshot.HasMultipleActiveShifts,
            snapshot.HasUntrustedCashMovementHistory,
            snapshot.RequiresSecondApproval,
            snapshot.SecondApprovalThreshold
        })).Sha256Hex;
    }

    /// <summary>
    /// Includes the whole snapshot, so any snapshot change also changes the command digest.
    /// CreatedAtUtc is written through DeterministicUtcTimestampV1 instead of the serializer's
    /// default date format.
    /// </summary>
    private static string ComputeCommandSha256(
        PosKernelExecutionContext context,
        PosCashShiftLifecycleCommand command,
        PosCashShiftLifecycleSnapshot snapshot) =>
        DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            context.BusinessId,
            context.BranchId,
            context.NodeId,
            context.DeviceId,
            context.UserId,
            context.EngineVersion,
            context.ContractVersion,
            context.SnapshotVersion,
            context.OperationId,
            context.IdempotencyKey,
            CreatedAtUtc = DeterministicUtcTimestampV1.Format(context.CreatedAtUtc),
            context.Policy,
            Command = command,
            Snapshot = snapshot
        })).Sha256Hex;

    /// <summary>
    /// The disposition is serialized as its enum name via ToString, so renaming an enum member
    /// changes result digests.
    /// </summary>
    private static string ComputeResultSha256(
        string commandSha256,
        string preStateSha256,
        PosCashShiftLifecycleDisposition disposition,
        string? rejectionCode,
        ImmutableArray<PosCashShiftPersistIntent> cashShiftIntents,
        ImmutableArray<PosCashShiftEventIntent> eventIntents) =>
        DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            CommandSha256 = commandSha256,
            PreStateSha256 = preStateSha256,
            Disposition = disposition.ToString(),
            RejectionCode = rejectionCode,
            CashShiftIntents = cashShiftIntents,
            EventIntents = eventIntents
        })).Sha256Hex;

    /// <summary>
    /// Round-tripping through ToString("D") demands the lowercase hyphenated form: an uppercase
    /// GUID parses but fails the comparison, and the all-zero GUID is refused outright.
    /// </summary>
    private static bool IsCanonicalStableId(string? value) =>
        value is not null &&
        Guid.TryParseExact(value, "D", out var parsed) &&
        parsed != Guid.Empty &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Exactly 64 characters from 0-9 and a-f; uppercase hex fails.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) =>
        value is { Length: 64 } && value.All(character => character is
            >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Node ids allow any non-control characters up to 128, but not leading or trailing whitespace
    /// or an all-whitespace value.
    /// </summary>
    private static bool HasCanonicalNodeIdentity(string? value) =>
        value is { Length: > 0 } &&
        value.Length <= 128 &&
        !string.IsNullOrWhiteSpace(value) &&
        string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
        !value.Any(char.IsControl);

    /// <summary>
    /// Device ids are stricter than node ids: only ASCII letters, digits and the four listed
    /// punctuation marks are allowed.
    /// </summary>
    private static bool HasCanonicalDeviceIdentity(string? value) =>
        value is { Length: > 0 } &&
        value.Length <= 128 &&
        string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
        value.All(character =>
            char.IsAsciiLetterOrDigit(character) ||
            character is '-' or '.' or '_' or '~');

    /// <summary>
    /// Keys are 1 to 160 characters, start with an ASCII letter or digit, and otherwise allow the
    /// device-id punctuation plus a colon.
    /// </summary>
    private static bool HasCanonicalIdempotencyKey(string? value)
    {
        if (value is not { Length: > 0 } || value.Length > 160 || !char.IsAsciiLetterOrDigit(value[0]))
        {
            return false;
        }

        foreach (var character in value)
        {
            if (!(char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or ':' or '_' or '~'))
            {
                return false;
            }
        }

        return true;
    }

    private static bool HasBoundedOptionalText(string? value, int maximumLength) =>
        value is null || value.Length <= maximumLength;

    /// <summary>
    /// Money must be non-negative, at most the cap, and use at most two stored decimals.
    /// </summary>
    private static bool HasValidMoney(decimal value) =>
        value >= decimal.Zero && value <= MaximumCashAmount && HasValidScale(value);

    private static bool HasValidScale(decimal value) =>
        GetScale(value) <= 2;

    /// <summary>
    /// The scale sits in bits 16-23 of the decimal's flags word. 1.50m has scale 2 and passes,
    /// while 1.500m has scale 3 and fails even though the two are numerically equal.
    /// </summary>
    private static int GetScale(decimal value) => (decimal.GetBits(value)[3] >> 16) & 0x7F;

    /// <summary>
    /// Zero, negatives and long.MaxValue are excluded, so an accepted epoch is positive and adding
    /// one to it cannot overflow.
    /// </summary>
    private static bool IsValidAdvanceableEpoch(long value) => value is > 0 and < long.MaxValue;

    /// <summary>
    /// An ordinal comparison, so only the exact uppercase code matches and null never does.
    /// </summary>
    private static bool IsTry(string? currencyCode) =>
        string.Equals(currencyCode, "TRY", StringComparison.Ordinal);
}

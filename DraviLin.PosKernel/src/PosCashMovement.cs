/*
 * Decides offline whether one cash-in or cash-out against an open cash shift can be accepted. It
 * writes nothing itself; it returns persistence and event intents along with content hashes.
 * Evaluate runs a fixed ladder of checks: input shape, snapshot pin, policy, register and lease
 * authority, shift history, the active shift and its version, then the money arithmetic. Failures
 * up to the bounded-input checks are Rejected; later failures are either Rejected or
 * RequiresOnline. Every non-accepted result carries empty intent arrays and an unchanged version.
 * Hashes of the command, the pre-state snapshot and the result let callers compare outcomes for
 * the same input.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>
/// Outcome of one evaluation. On acceptance ResultingVersion is PreviousVersion plus one and each
/// intent array holds exactly one entry. Otherwise both versions are equal and both arrays are
/// empty.
/// </summary>
public sealed record PosCashMovementResult(
    PosCashMovementDisposition Disposition,
    string? RejectionCode,
    string? RejectionMessage,
    string? CommandSha256,
    string? PreStateSha256,
    string? ResultSha256,
    long PreviousVersion,
    long ResultingVersion,
    ImmutableArray<PosCashMovementPersistIntent> CashMovementIntents,
    ImmutableArray<PosCashMovementEventIntent> EventIntents);

/// <summary>
/// Self-contained cash-out/cash-in movement domain. It deliberately does not invoke the
/// sale kernel and never mutates the shared stock kernel state.
/// </summary>
public static class PosCashMovementKernel
{
    /// <summary>
    /// The version strings, permission, capability and command type must match the context and the
    /// authorization lease exactly, by ordinal comparison, or evaluation stops before any
    /// arithmetic.
    /// </summary>
    public const string EngineVersion = "pos-cash-movement-kernel-v1";
    public const string ContractVersion = "cash-movement-v1";
    public const string SnapshotVersion = "cash-movement-snapshot-v1";
    public const string RequiredPermission = "CanManageExpenses";
    public const string RequiredCapability = "cash-movement-offline";
    public const string RequiredCommandType = "cash-movement.created";
    /// <summary>
    /// Upper bound for a single movement amount, applied by IsMoney.
    /// </summary>
    private const decimal MaximumAmount = 10_000_000m;

    public static PosCashMovementResult Evaluate(
        PosKernelExecutionContext context,
        PosCashMovementCommand command,
        PosCashMovementSnapshot snapshot)
    {
        // Null input is reported with no command hash and no result hash, because neither can be
        // computed without all three objects.
        if (context is null || command is null || snapshot is null)
        {
            return NonAccepted(PosCashMovementDisposition.Rejected, "invalid-input",
                "Cash-movement input is incomplete.", null, snapshot, command);
        }

        if (!HasBoundedContext(context) || !HasBoundedCommand(command))
        {
            return NonAccepted(PosCashMovementDisposition.Rejected, "invalid-input",
                "Cash-movement input is invalid or unbounded.", null, snapshot, command);
        }

        // Hashed before any later check, so every result from here on carries the same command
        // hash, including rejections.
        string commandSha256 = ComputeCommandSha256(context, command, snapshot);
        // The stored pin must equal a fresh hash of the snapshot's content. A snapshot edited
        // after pinning, or pinned by different rules, is Rejected rather than sent online.
        if (!string.Equals(snapshot.SnapshotSha256,
                ComputeNormalizedSnapshotSha256(snapshot), StringComparison.Ordinal))
        {
            return Reject("invalid-snapshot-pin", "The normalized cash-movement snapshot does not match.",
                commandSha256, snapshot, command);
        }

        if (!context.Policy.PosModuleEnabled)
        {
            return RequiresOnline("pos-module-disabled",
                "The signed business policy does not allow POS cash movement.",
                commandSha256, snapshot, command);
        }

        if (!HasExactRegisterAndLease(context, command, snapshot))
        {
            return RequiresOnline("cash-movement-authority-invalid",
                "A fresh exact cash-movement authority is required.",
                commandSha256, snapshot, command);
        }

        // Either flag stops offline acceptance before the active shift is even inspected.
        if (snapshot.HasMultipleActiveShifts || snapshot.HasUntrustedCashMovementHistory)
        {
            return RequiresOnline("cash-movement-history-untrusted",
                "Cash-shift history requires current Cloud authority.",
                commandSha256, snapshot, command);
        }

        PosCashShiftStateSnapshot? shift = snapshot.ActiveShift;
        // The shift must be open, unclosed, and match both the shift and register ids named in the
        // command. A missing shift lands here too.
        if (shift is null || !shift.IsOpen || shift.ClosedAtUtc is not null
            || shift.CashShiftStableSyncId != command.CashShiftStableSyncId
            || shift.RegisterStableSyncId != command.RegisterStableSyncId)
        {
            return RequiresOnline("active-cash-shift-required",
                "One exact active cash shift is required.", commandSha256, snapshot, command);
        }

        // Optimistic concurrency: a command built against an older shift version is Rejected, not
        // retried.
        if (shift.Version != command.ExpectedCashShiftVersion)
        {
            return Reject("cash-shift-version-mismatch", "The expected cash-shift version is stale.",
                commandSha256, snapshot, command);
        }

        // Despite its name, delta holds the new expected closing amount, not the change. For
        // example, an expected closing amount of 150.00 with an Expense of 20.50 yields 129.50,
        // and a CashIn of 20.50 yields 170.50.
        decimal delta;
        try
        {
            decimal signedAmount = IsIncrease(command.MovementType) ? command.Amount : -command.Amount;
            // The amount already has at most two decimals, but ExpectedClosingAmount comes from
            // the snapshot unchecked, so the sum is rounded half away from zero. For example,
            // 10.005 becomes 10.01.
            delta = decimal.Round(shift.ExpectedClosingAmount + signedAmount,
                2, MidpointRounding.AwayFromZero);
        }
        catch (OverflowException)
        {
            return Reject("cash-movement-amount-invalid",
                "Cash-movement amount exceeds the financial bound.",
                commandSha256, snapshot, command);
        }

        PosCashMovementPersistIntent persist = new(
            command.CashShiftStableSyncId,
            command.RegisterStableSyncId,
            context.UserId,
            command.CurrencyCode,
            command.Amount,
            command.MovementType,
            command.PaymentMethod,
            command.Description,
            command.AffectsCashDrawer,
            shift.ExpectedClosingAmount,
            delta,
            shift.Version,
            checked(shift.Version + 1L),
            context.OperationId,
            context.IdempotencyKey,
            context.CreatedAtUtc);
        ImmutableArray<PosCashMovementPersistIntent> persists = [persist];
        // The event repeats persist fields instead of command fields, so the two intents cannot
        // disagree.
        ImmutableArray<PosCashMovementEventIntent> events = [
            new PosCashMovementEventIntent(
                RequiredCommandType,
                persist.CashShiftStableSyncId,
                persist.UserId,
                persist.Amount,
                persist.MovementType,
                persist.AffectsCashDrawer,
                persist.ResultingVersion,
                persist.OccurredAtUtc)
        ];
        // Hashed with a null rejection code, so accepted and rejected results for the same input
        // hash differently.
        string resultSha256 = ComputeResultSha256(commandSha256, snapshot.SnapshotSha256,
            PosCashMovementDisposition.Accepted, null, persists, events);
        return new PosCashMovementResult(
            PosCashMovementDisposition.Accepted,
            null,
            null,
            commandSha256,
            snapshot.SnapshotSha256,
            resultSha256,
            persist.PreviousVersion,
            persist.ResultingVersion,
            persists,
            events);
    }

    /// <summary>
    /// Covers only register, lease, active shift and the two flags, never SnapshotSha256 itself, so
    /// the pin can be checked against its own snapshot. The property names and casing used here are
    /// part of the hashed text, so renaming any of them changes every pin.
    /// </summary>
    public static string ComputeNormalizedSnapshotSha256(PosCashMovementSnapshot snapshot)
    {
        string json = JsonSerializer.Serialize(new
        {
            register = snapshot.Register,
            authorizationLease = snapshot.AuthorizationLease,
            activeShift = snapshot.ActiveShift,
            snapshot.HasMultipleActiveShifts,
            snapshot.HasUntrustedCashMovementHistory
        });
        return DeterministicPayloadV1.Create(json).Sha256Hex;
    }

    private static bool HasBoundedContext(PosKernelExecutionContext context)
    {
        // BranchId must be null and CreatedAtUtc must be a non-default UTC offset. This matters
        // because the register and lease windows compare against it.
        return context.BusinessId > 0
               && context.BranchId is null
               && HasCanonicalNodeIdentity(context.NodeId)
               && HasCanonicalDeviceIdentity(context.DeviceId)
               && IsCanonicalId(context.UserId)
               && IsCanonicalId(context.OperationId)
               && context.IdempotencyKey is { Length: > 0 and <= 128 }
               && context.CreatedAtUtc != default
               && context.CreatedAtUtc.Offset == TimeSpan.Zero
               && context.RoleVersion > 0
               && string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal)
               && string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal)
               && string.Equals(context.SnapshotVersion, SnapshotVersion, StringComparison.Ordinal);
    }

    private static bool HasBoundedCommand(PosCashMovementCommand command)
    {
        // ExpectedCashShiftVersion and both epochs must lie strictly between zero and
        // long.MaxValue. Only TRY and drawer-affecting movements are accepted offline.
        return IsCanonicalId(command.CashShiftStableSyncId)
               && IsCanonicalId(command.RegisterStableSyncId)
               && IsCanonicalId(command.PermissionLeaseId)
               && command.ExpectedCashShiftVersion is > 0L and < long.MaxValue
               && command.RegisterEpoch is > 0L and < long.MaxValue
               && command.AuthorizationFencingEpoch is > 0L and < long.MaxValue
               && IsMoney(command.Amount, positive: true)
               && IsMovementType(command.MovementType)
               && command.PaymentMethod is { Length: > 0 and <= 50 }
               && !string.IsNullOrWhiteSpace(command.PaymentMethod)
               && command.Description is null or { Length: <= 500 }
               && command.AffectsCashDrawer
               && command.CurrencyCode == "TRY";
    }

    private static bool HasExactRegisterAndLease(
        PosKernelExecutionContext context,
        PosCashMovementCommand command,
        PosCashMovementSnapshot snapshot)
    {
        PosCashShiftRegisterSnapshot register = snapshot.Register;
        PosCashShiftAuthorizationLeaseSnapshot lease = snapshot.AuthorizationLease;
        // The register and the lease must each belong to the same business, node, device and user
        // as the context. Time windows are half-open: valid from the issue or not-before instant
        // inclusive, up to the expiry instant exclusive.
        return register.BusinessId == context.BusinessId
               && register.BranchId is null
               && register.NodeId == context.NodeId
               && register.DeviceId == context.DeviceId
               && register.UserId == context.UserId
               && register.IsActive
               && register.CurrencyCode == command.CurrencyCode
               && register.RegisterStableSyncId == command.RegisterStableSyncId
               && register.RegisterEpoch == command.RegisterEpoch
               && context.CreatedAtUtc >= register.IssuedAtUtc
               && context.CreatedAtUtc < register.ExpiresAtUtc
               && lease.BusinessId == context.BusinessId
               && lease.BranchId is null
               && lease.NodeId == context.NodeId
               && lease.DeviceId == context.DeviceId
               && lease.UserId == context.UserId
               && !lease.IsRevoked
               && lease.LeaseId == command.PermissionLeaseId
               && lease.FencingEpoch == command.AuthorizationFencingEpoch
               && lease.FencingEpoch >= lease.MinimumValidFencingEpoch
               && lease.RequiredPermission == RequiredPermission
               && lease.Capability == RequiredCapability
               && lease.CommandType == RequiredCommandType
               && lease.EngineVersion == EngineVersion
               && context.CreatedAtUtc >= lease.NotBeforeUtc
               && context.CreatedAtUtc < lease.ExpiresAtUtc;
    }

    private static string ComputeCommandSha256(
        PosKernelExecutionContext context,
        PosCashMovementCommand command,
        PosCashMovementSnapshot snapshot)
    {
        // Serializes the whole context, command and snapshot, including the snapshot's pin.
        // Changing any serialized field of any of them changes the command hash.
        string payload = JsonSerializer.Serialize(new { Context = context, Command = command, Snapshot = snapshot });
        return DeterministicPayloadV1.Create(payload).Sha256Hex;
    }

    private static string ComputeResultSha256(
        string commandSha256,
        string preStateSha256,
        PosCashMovementDisposition disposition,
        string? rejectionCode,
        ImmutableArray<PosCashMovementPersistIntent> movements,
        ImmutableArray<PosCashMovementEventIntent> events)
    {
        string payload = JsonSerializer.Serialize(new
        {
            CommandSha256 = commandSha256,
            PreStateSha256 = preStateSha256,
            Disposition = disposition,
            RejectionCode = rejectionCode,
            MovementIntents = movements,
            EventIntents = events
        });
        return DeterministicPayloadV1.Create(payload).Sha256Hex;
    }

    private static PosCashMovementResult Reject(
        string code,
        string message,
        string commandSha256,
        PosCashMovementSnapshot snapshot,
        PosCashMovementCommand command)
    {
        return NonAccepted(PosCashMovementDisposition.Rejected, code, message, commandSha256, snapshot, command);
    }

    private static PosCashMovementResult RequiresOnline(
        string code,
        string message,
        string commandSha256,
        PosCashMovementSnapshot snapshot,
        PosCashMovementCommand command)
    {
        return NonAccepted(PosCashMovementDisposition.RequiresOnline, code, message, commandSha256, snapshot, command);
    }

    private static PosCashMovementResult NonAccepted(
        PosCashMovementDisposition disposition,
        string code,
        string message,
        string? commandSha256,
        PosCashMovementSnapshot? snapshot,
        PosCashMovementCommand? command)
    {
        // Prefers the shift's current version, then the command's expected version, then zero. The
        // value is reported as both previous and resulting version, because nothing changes.
        long version = snapshot?.ActiveShift?.Version ?? command?.ExpectedCashShiftVersion ?? 0;
        return new PosCashMovementResult(
            disposition,
            code,
            message,
            commandSha256,
            snapshot?.SnapshotSha256,
            commandSha256 is null || snapshot is null
                ? null
                : ComputeResultSha256(commandSha256, snapshot.SnapshotSha256,
                    disposition, code,
                    ImmutableArray<PosCashMovementPersistIntent>.Empty,
                    ImmutableArray<PosCashMovementEventIntent>.Empty),
            version,
            version,
            ImmutableArray<PosCashMovementPersistIntent>.Empty,
            ImmutableArray<PosCashMovementEventIntent>.Empty);
    }

    private static bool IsCanonicalId(string value)
    {
        // Requires the lowercase hyphenated form with no braces, since the round-trip comparison
        // rejects uppercase text. The all-zero GUID is also refused.
        return Guid.TryParseExact(value, "D", out Guid parsed)
               && parsed != Guid.Empty
               && value == parsed.ToString("D");
    }

    private static bool HasCanonicalNodeIdentity(string value)
    {
        // Allows any non-control characters but rejects leading or trailing whitespace rather than
        // trimming it.
        return value is { Length: > 0 and <= 128 }
               && !string.IsNullOrWhiteSpace(value)
               && value == value.Trim()
               && !value.Any(char.IsControl);
    }

    private static bool HasCanonicalDeviceIdentity(string value)
    {
        // Limits device ids to ASCII letters, digits and the four listed punctuation marks, from 1
        // to 128 characters.
        return value is { Length: > 0 and <= 128 }
               && value == value.Trim()
               && value.All(character => char.IsAsciiLetterOrDigit(character)
                                         || character is '-' or '.' or '_' or '~');
    }

    private static bool IsMoney(decimal value, bool positive = false)
    {
        // Bits 16 and up of the fourth GetBits element hold the decimal scale, which must be at
        // most 2. Scale is representation, not value: 12.30m passes, but 10.000m fails even though
        // it equals 10.
        return (!positive || value > 0m)
               && value >= 0m
               && value <= MaximumAmount
               && (decimal.GetBits(value)[3] >> 16 & 0x7F) <= 2;
    }

    private static bool IsMovementType(string value)
    {
        // Only these four exact, case-sensitive names are allowed. The first two raise the
        // expected closing amount and the last two lower it.
        return value is "Income" or "CashIn" or "Expense" or "CashOut";
    }

    private static bool IsIncrease(string value) => value is "Income" or "CashIn";
}

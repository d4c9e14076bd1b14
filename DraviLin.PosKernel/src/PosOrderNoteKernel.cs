/*
 * Decides offline whether an order's note may change, returning Accepted, Rejected or
 * RequiresOnlineEvaluation. Checks run in a fixed order: input presence, exact kernel versions,
 * then context and snapshot shape. Only after these are the command and pre-state hashed, so every
 * later result carries both hashes. Policy, branch, permission, note format, order identity,
 * version, status and no-op checks follow. An accepted result bumps the version by one and emits
 * one audit intent and three side-effect intents. A non-accepted result repeats the snapshot's
 * version and notes as both previous and resulting values.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public static class PosOrderNoteKernel
{
    public const string EngineVersion = "pos-kernel-v10";
    public const string ContractVersion = "pos-order-note-v1";
    /// <summary>
    /// Lookups are case-insensitive, so "paid" and "Paid" are treated alike.
    /// </summary>
    private static readonly HashSet<string> EditableStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "New", "Pending", "Processing", "InProgress", "Parked", "PartiallyPaid", "Ready", "Delivered",
    };
    /// <summary>
    /// Locked statuses are rejected outright; a status in neither set is sent for online evaluation
    /// instead.
    /// </summary>
    private static readonly HashSet<string> LockedStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Paid", "Completed", "Cancelled", "Refunded", "PartiallyRefunded", "Merged",
    };

    public static PosOrderNoteResult Evaluate(
        PosKernelExecutionContext context,
        PosOrderNoteCommand command,
        PosOrderNoteSnapshot snapshot)
    {
        // Runs first because every later step dereferences these objects; the snapshot may be null
        // here, so no order id, version or hash is reported.
        if (!HasValidStructuralInput(context, command, snapshot))
            return NonAccepted(PosOrderNoteDisposition.Rejected, null, null, null, 0, null,
                "invalid-kernel-input", "Kernel input is invalid.");
        if (!string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal) ||
            !string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal))
            return Reject(null, null, snapshot, "kernel-version-mismatch", "Kernel version is not exact.");
        if (!HasValidContext(context) || !HasValidSnapshot(snapshot))
            return Reject(null, null, snapshot, "invalid-snapshot", "Signed order-note snapshot is invalid.");

        // Only the three command fields are hashed, so two commands with the same order, version
        // and raw notes get the same hash.
        var commandHash = Hash(new
        {
            command.OrderStableSyncId, command.ExpectedOrderVersion, command.Notes,
        });
        // The pre-state hash covers the whole context and snapshot, tying the decision to who
        // asked, from which device and on what signed state.
        var preHash = Hash(new { context, snapshot });
        if (!context.Policy.PosModuleEnabled)
            return Reject(commandHash, preHash, snapshot, "pos-module-disabled", "POS module is disabled.");
        // Any non-null branch id leads here, but only after the module check, so a disabled module
        // still rejects first.
        if (context.BranchId is not null)
            return NonAccepted(PosOrderNoteDisposition.RequiresOnlineEvaluation, commandHash, preHash,
                snapshot.OrderStableSyncId, snapshot.Version, snapshot.Notes,
                "branch-offline-unsupported", "Branch-scoped order notes require online evaluation.");
        if (!snapshot.Authority.CanCreateNewOrder)
            return Reject(commandHash, preHash, snapshot, "permission-denied", "Principal cannot update order notes.");

        // The normalized note produced here is the value compared and stored below, not the raw
        // command text.
        if (!IsCanonicalGuid(command.OrderStableSyncId) || command.ExpectedOrderVersion < 0 ||
            !PosNoteTextV1.TryNormalize(command.Notes, out var normalized))
            return Reject(commandHash, preHash, snapshot, "invalid-note", "Order note is malformed or outside persisted bounds.");
        if (!string.Equals(command.OrderStableSyncId, snapshot.OrderStableSyncId, StringComparison.Ordinal))
            return Reject(commandHash, preHash, snapshot, "order-aggregate-mismatch", "Command and snapshot identify different orders.");
        // Optimistic concurrency: a command expecting version 6 against a snapshot at 7 is stale.
        if (command.ExpectedOrderVersion != snapshot.Version)
            return Reject(commandHash, preHash, snapshot, "stale-order-version", "Expected version is stale.");
        // Guards the checked increment below, which would otherwise throw at long.MaxValue.
        if (snapshot.Version == long.MaxValue)
            return Reject(commandHash, preHash, snapshot, "order-version-overflow", "Order version cannot advance.");
        if (LockedStatuses.Contains(snapshot.Status))
            return Reject(commandHash, preHash, snapshot, "order-not-editable", "Order state is locked for note changes.");
        if (!EditableStatuses.Contains(snapshot.Status))
            return NonAccepted(PosOrderNoteDisposition.RequiresOnlineEvaluation, commandHash, preHash,
                snapshot.OrderStableSyncId, snapshot.Version, snapshot.Notes,
                "order-state-online", "Unknown order state requires online evaluation.");
        // Snapshot notes are already canonical, so ordinal equality with the normalized note means
        // the edit changes nothing.
        if (string.Equals(normalized, snapshot.Notes, StringComparison.Ordinal))
            return Reject(commandHash, preHash, snapshot, "no-op", "Order note does not change the signed floor.");

        var audit = ImmutableArray.Create(new PosOrderNoteAuditIntent(
            snapshot.OrderStableSyncId,
            snapshot.Notes,
            normalized,
            context.UserId,
            context.CreatedAtUtc));
        var effects = ImmutableArray.Create(
            new PosSideEffectIntent("order.notes-updated", snapshot.OrderStableSyncId),
            new PosSideEffectIntent("kitchen.order-note-updated", snapshot.OrderStableSyncId),
            new PosSideEffectIntent("delivery.order-note-updated", snapshot.OrderStableSyncId));
        // For example, a snapshot at version 7 yields version 8.
        var resultingVersion = checked(snapshot.Version + 1);
        // The result hash binds the command and pre-state hashes to every output, including the
        // audit and side-effect intents.
        var resultHash = Hash(new
        {
            commandHash, preHash,
            Disposition = PosOrderNoteDisposition.Accepted.ToString(),
            snapshot.OrderStableSyncId, PreviousOrderVersion = snapshot.Version, ResultingOrderVersion = resultingVersion,
            PreviousNotes = snapshot.Notes, ResultingNotes = normalized, AuditIntents = audit, SideEffectIntents = effects,
        });
        return new PosOrderNoteResult(
            PosOrderNoteDisposition.Accepted, null, null, commandHash, preHash, resultHash,
            snapshot.OrderStableSyncId, snapshot.Version, resultingVersion, snapshot.Notes, normalized,
            audit, effects);
    }

    private static bool HasValidStructuralInput(PosKernelExecutionContext context,
        PosOrderNoteCommand command, PosOrderNoteSnapshot snapshot) =>
        context is not null && command is not null && snapshot?.Authority is not null;

    /// <summary>
    /// BusinessId must be positive. BranchId may be null or 1 to 256 characters, and NodeId 1 to
    /// 128. The timestamp must be set and carry a zero UTC offset.
    /// </summary>
    private static bool HasValidContext(PosKernelExecutionContext value) =>
        value.BusinessId > 0 && value.BranchId is null or { Length: > 0 and <= 256 } &&
        value.NodeId is { Length: > 0 and <= 128 } && HasCanonicalLocalDeviceIdentity(value.DeviceId) &&
        IsCanonicalGuid(value.UserId) && IsCanonicalGuid(value.OperationId) &&
        value.IdempotencyKey is { Length: > 0 and <= 128 } && value.CreatedAtUtc != default &&
        value.CreatedAtUtc.Offset == TimeSpan.Zero;

    /// <summary>
    /// Requires 1 to 128 characters with no surrounding whitespace. Each character must be an ASCII
    /// letter, a digit, or one of - . _ ~.
    /// </summary>
    private static bool HasCanonicalLocalDeviceIdentity(string value) =>
        value is { Length: > 0 and <= 128 } && string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
        value.All(character => char.IsAsciiLetterOrDigit(character) ||
            character is '-' or '.' or '_' or '~');

    /// <summary>
    /// Version must be at least 1, so a command expecting version 0 always fails as stale.
    /// </summary>
    private static bool HasValidSnapshot(PosOrderNoteSnapshot value) =>
        IsSha(value.SnapshotHash) && IsCanonicalGuid(value.OrderStableSyncId) && value.Version > 0 &&
        value.Status is { Length: > 0 and <= 64 } && PosNoteTextV1.IsCanonical(value.Notes);

    private static PosOrderNoteResult Reject(string? commandHash, string? preStateHash,
        PosOrderNoteSnapshot snapshot, string code, string message) =>
        NonAccepted(PosOrderNoteDisposition.Rejected, commandHash, preStateHash,
            snapshot.OrderStableSyncId, snapshot.Version, snapshot.Notes, code, message);

    /// <summary>
    /// The result hash is computed only when both input hashes exist, so rejections before hashing
    /// return a null result hash.
    /// </summary>
    private static PosOrderNoteResult NonAccepted(PosOrderNoteDisposition disposition, string? commandHash,
        string? preStateHash, string? orderId, long version, string? previousNotes, string code, string message)
    {
        var audit = ImmutableArray<PosOrderNoteAuditIntent>.Empty;
        var effects = ImmutableArray<PosSideEffectIntent>.Empty;
        var hash = commandHash is null || preStateHash is null ? null : Hash(new
        {
            commandHash, preStateHash, Disposition = disposition.ToString(), code, orderId,
            PreviousOrderVersion = version, ResultingOrderVersion = version,
            PreviousNotes = previousNotes, ResultingNotes = previousNotes, AuditIntents = audit, SideEffectIntents = effects,
        });
        return new PosOrderNoteResult(disposition, code, message, commandHash, preStateHash, hash,
            orderId, version, version, previousNotes, previousNotes, audit, effects);
    }

    /// <summary>
    /// Hashes are only stable as long as JsonSerializer emits properties in the same order for the
    /// same anonymous type.
    /// </summary>
    private static string Hash(object value) =>
        DeterministicPayloadV1.Create(JsonSerializer.Serialize(value)).Sha256Hex;
    /// <summary>
    /// Round-tripping through ToString("D") accepts only lowercase hyphenated form, so an uppercase
    /// GUID fails. The empty GUID is also refused.
    /// </summary>
    private static bool IsCanonicalGuid(string? value) =>
        value is not null && Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the shape of the SHA-256 hex strings Hash
    /// produces.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is not null && value.Length == 64 && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
}

/*
 * Checks a request to set a table to Free, Reserved or Closed against a signed table snapshot and
 * an execution context, and returns a result record. Evaluate runs its checks in a fixed order,
 * and the first check that fails returns a non-accepted result through Reject or RequiresOnline.
 * Both of those build the result in NonAccepted. Every hash comes from DeterministicPayloadV1 over
 * JSON-serialized anonymous objects, so renaming or reordering their properties changes the
 * hashes. An accepted result advances the table version by one and carries one audit intent and a
 * canonical retry body.
 */
using DraviLin.Determinism;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;

namespace DraviLin.PosKernel;

/// <summary>
/// For non-accepted results, the previous and resulting version and status are equal, the retry
/// body is empty and no audit intents are present.
/// </summary>
public sealed record PosTableOperationalStateResult(
    PosTableOperationalStateDisposition Disposition,
    string? RejectionCode,
    string? RejectionMessage,
    string? CommandSha256,
    string? PreStateSha256,
    string? ResultSha256,
    ImmutableArray<byte> CanonicalRetryBodyUtf8,
    string TableStableSyncId,
    long PreviousTableVersion,
    long ResultingTableVersion,
    string PreviousStatus,
    string ResultingStatus,
    bool ResultingIsClosed,
    bool ResultingIsOccupied,
    string? ResultingOccupyingOrderStableSyncId,
    ImmutableArray<PosTableOperationalStateAuditIntent> AuditIntents);

public static class PosTableOperationalStateKernel
{
    /// <summary>
    /// Evaluate rejects any context whose engine and contract strings do not match these two
    /// constants exactly.
    /// </summary>
    public const string EngineVersion = "pos-table-operational-state-kernel-v1";
    public const string ContractVersion = "pos-table-operational-state-v1";

    public static PosTableOperationalStateResult Evaluate(
        PosKernelExecutionContext context,
        PosTableOperationalStateCommand command,
        PosTableOperationalStateSnapshot snapshot)
    {
        // This check runs before anything is dereferenced, so its rejection carries no hashes,
        // table id or status, and carries version 0.
        if (!HasStructuralInput(context, command, snapshot))
            return Reject(null, null, null, 0, null, "invalid-kernel-input", "The table-state kernel input is incomplete.");

        var table = snapshot!.Table!;
        // Binding failures are rejected before any hash is computed, so CommandSha256,
        // PreStateSha256 and ResultSha256 stay null.
        if (!string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal) ||
            !string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal) ||
            !HasCanonicalContext(context))
        {
            return Reject(null, null, table.TableStableSyncId, table.OccupancyVersion, EffectiveStatus(table),
                "kernel-binding-invalid", "The table-state kernel binding is invalid.");
        }

        var commandSha = Hash(new
        {
            tableId = command.TableStableSyncId,
            version = command.ExpectedTableVersion,
            floor = command.ExpectedFloorSha256,
            target = command.TargetState.ToString()
        });
        // The pre-state hash covers the whole context and snapshot, so any change in either
        // produces a different hash. From here on, each non-accepted result carries both hashes,
        // and NonAccepted derives a ResultSha256 from them.
        var preStateSha = Hash(new { context, snapshot });
        if (!context.Policy.PosModuleEnabled)
        {
            return Reject(commandSha, preStateSha, table.TableStableSyncId, table.OccupancyVersion, EffectiveStatus(table),
                "pos-module-disabled", "POS module is disabled.");
        }

        // Any branch id at all yields RequiresOnline instead of Rejected.
        if (context.BranchId is not null)
            return RequiresOnline(commandSha, preStateSha, table, "branch-offline-unsupported",
                "Branch-scoped table state requires current Cloud authority.");
        // The content checks run after hashing, so even a malformed command or snapshot gets
        // command and pre-state hashes.
        if (!HasCanonicalSnapshot(snapshot) || !HasCanonicalCommand(command))
            return Reject(commandSha, preStateSha, table.TableStableSyncId, table.OccupancyVersion, EffectiveStatus(table),
                "table-state-input-invalid", "The signed table state or command is invalid.");
        if (!string.Equals(command.ExpectedFloorSha256, snapshot.SnapshotHash, StringComparison.Ordinal) ||
            !string.Equals(command.TableStableSyncId, table.TableStableSyncId, StringComparison.Ordinal))
        {
            return Reject(commandSha, preStateSha, table.TableStableSyncId, table.OccupancyVersion, EffectiveStatus(table),
                "table-state-snapshot-mismatch", "The command is not bound to the exact signed table state.");
        }
        // This is an optimistic concurrency check: a snapshot at version 7 with a command
        // expecting 6 is rejected as stale.
        if (command.ExpectedTableVersion != table.OccupancyVersion)
        {
            return Reject(commandSha, preStateSha, table.TableStableSyncId, table.OccupancyVersion, EffectiveStatus(table),
                "stale-table-version", "The table version is stale.");
        }
        if (!table.IsActive)
        {
            return Reject(commandSha, preStateSha, table.TableStableSyncId, table.OccupancyVersion, EffectiveStatus(table),
                "table-inactive", "An inactive table cannot be changed operationally.");
        }
        // An occupied table is rejected whatever the target state is.
        if (table.OccupyingOrderStableSyncId is not null)
        {
            return Reject(commandSha, preStateSha, table.TableStableSyncId, table.OccupancyVersion, EffectiveStatus(table),
                "table-has-active-order", "A table with an active order cannot be closed, freed or reserved.");
        }
        // This guard keeps the checked increment below from throwing OverflowException.
        if (table.OccupancyVersion == long.MaxValue)
        {
            return Reject(commandSha, preStateSha, table.TableStableSyncId, table.OccupancyVersion, EffectiveStatus(table),
                "table-version-overflow", "The table version cannot advance.");
        }

        var targetStatus = ToStatus(command.TargetState);
        var currentStatus = EffectiveStatus(table);
        // "Available" counts as "Free" here. For example, Status "Available" with IsClosed false
        // and target Free is a no-op. A closed table with target Closed is also a no-op, because
        // EffectiveStatus reports "Closed".
        if (IsSameStatus(currentStatus, targetStatus) && table.IsClosed == (command.TargetState == PosTableOperationalState.Closed))
        {
            return Reject(commandSha, preStateSha, table.TableStableSyncId, table.OccupancyVersion, EffectiveStatus(table),
                "table-state-no-op", "The table already has the requested state.");
        }

        // The resulting version is exactly one above the snapshot version.
        var resultingVersion = checked(table.OccupancyVersion + 1L);
        var intent = new PosTableOperationalStateAuditIntent(
            table.TableStableSyncId, currentStatus, targetStatus, context.UserId,
            context.OperationId, context.CreatedAtUtc);
        var intents = ImmutableArray.Create(intent);
        // These UTF-8 bytes of the command fields are returned as CanonicalRetryBodyUtf8.
        var canonical = CanonicalJson(new
        {
            floor = command.ExpectedFloorSha256,
            version = command.ExpectedTableVersion,
            tableId = command.TableStableSyncId,
            target = command.TargetState.ToString()
        });
        // The result hash binds the command hash, the pre-state hash and the full outcome,
        // including the intents. An accepted table is always unoccupied, with no order attached.
        var resultSha = Hash(new
        {
            commandSha,
            preStateSha,
            disposition = PosTableOperationalStateDisposition.Accepted.ToString(),
            table.TableStableSyncId,
            previousVersion = table.OccupancyVersion,
            resultingVersion,
            currentStatus,
            targetStatus,
            isClosed = command.TargetState == PosTableOperationalState.Closed,
            isOccupied = false,
            occupyingOrder = (string?)null,
            intents
        });
        return new PosTableOperationalStateResult(PosTableOperationalStateDisposition.Accepted, null, null,
            commandSha, preStateSha, resultSha, ImmutableArray.CreateRange(canonical),
            table.TableStableSyncId, table.OccupancyVersion, resultingVersion, currentStatus, targetStatus,
            command.TargetState == PosTableOperationalState.Closed, false, null, intents);
    }

    private static bool HasStructuralInput(PosKernelExecutionContext? context, PosTableOperationalStateCommand? command,
        PosTableOperationalStateSnapshot? snapshot) => context is not null && command is not null && snapshot?.Table is not null;

    /// <summary>
    /// The context is valid only with positive business and role ids and a node id of up to 128
    /// trimmed, control-free characters. It also needs a device identity accepted by the delivery
    /// kernel, lowercase D-format GUIDs for user and operation, a valid idempotency key and a
    /// lowercase SHA-256 user scope. CreatedAtUtc must be set and carry a zero offset.
    /// </summary>
    private static bool HasCanonicalContext(PosKernelExecutionContext context) =>
        context.BusinessId > 0 && context.RoleVersion > 0 && Canonical(context.NodeId, 128) &&
        PosDeliveryLifecycleKernel.HasCanonicalLocalDeviceIdentity(context.DeviceId) &&
        IsCanonicalGuid(context.UserId) && IsCanonicalGuid(context.OperationId) &&
        Canonical(context.IdempotencyKey, 128) && IsSha(context.UserScopeSha256) &&
        context.CreatedAtUtc != default && context.CreatedAtUtc.Offset == TimeSpan.Zero;

    /// <summary>
    /// ExpectedTableVersion must be positive, matching the snapshot rule that OccupancyVersion is
    /// above zero.
    /// </summary>
    private static bool HasCanonicalCommand(PosTableOperationalStateCommand command) =>
        IsCanonicalGuid(command.TableStableSyncId) && command.ExpectedTableVersion > 0 &&
        IsSha(command.ExpectedFloorSha256) && Enum.IsDefined(command.TargetState);

    /// <summary>
    /// A snapshot is consistent only if an occupying order exists exactly when the effective status
    /// is "Occupied", and a "Closed" Status comes with IsClosed. For example, IsClosed true with an
    /// order gives effective status "Closed" while occupied, so it fails.
    /// </summary>
    private static bool HasCanonicalSnapshot(PosTableOperationalStateSnapshot snapshot)
    {
        var table = snapshot.Table!;
        var occupied = table.OccupyingOrderStableSyncId is not null;
        return IsSha(snapshot.SnapshotHash) && IsCanonicalGuid(table.TableStableSyncId) &&
            table.OccupancyVersion > 0 && table.Status is "Free" or "Available" or "Reserved" or "Closed" or "Occupied" &&
            (!occupied || IsCanonicalGuid(table.OccupyingOrderStableSyncId)) &&
            occupied == string.Equals(EffectiveStatus(table), "Occupied", StringComparison.Ordinal) &&
            (table.IsClosed || !string.Equals(table.Status, "Closed", StringComparison.Ordinal));
    }

    /// <summary>
    /// IsClosed overrides Status, so a closed table reports "Closed" whatever Status holds.
    /// </summary>
    private static string EffectiveStatus(PosTableOccupancySnapshot table) =>
        table.IsClosed ? PosTableOperationalState.Closed.ToString() : table.Status;

    /// <summary>
    /// Only the current side is normalized, which suits targets that come from ToStatus and never
    /// read "Available".
    /// </summary>
    private static bool IsSameStatus(string current, string target) =>
        string.Equals(current == "Available" ? "Free" : current, target, StringComparison.Ordinal);

    private static string ToStatus(PosTableOperationalState state) => state switch
    {
        PosTableOperationalState.Free => "Free",
        PosTableOperationalState.Reserved => "Reserved",
        PosTableOperationalState.Closed => "Closed",
        _ => throw new ArgumentOutOfRangeException(nameof(state))
    };

    private static PosTableOperationalStateResult RequiresOnline(string commandSha256, string preStateSha256,
        PosTableOccupancySnapshot table, string code, string message) =>
        NonAccepted(PosTableOperationalStateDisposition.RequiresOnline, commandSha256, preStateSha256, table.TableStableSyncId,
            table.OccupancyVersion, EffectiveStatus(table), code, message);

    private static PosTableOperationalStateResult Reject(string? commandSha256, string? preStateSha256,
        string? tableId, long version, string? status, string code, string message) =>
        NonAccepted(PosTableOperationalStateDisposition.Rejected, commandSha256, preStateSha256, tableId, version,
            status, code, message);

    /// <summary>
    /// ResultSha256 is computed only when both input hashes exist. IsClosed and IsOccupied come
    /// from the status string alone.
    /// </summary>
    private static PosTableOperationalStateResult NonAccepted(PosTableOperationalStateDisposition disposition,
        string? commandSha256, string? preStateSha256, string? tableId, long version, string? status,
        string code, string message) =>
        new(disposition, code, message, commandSha256, preStateSha256,
            commandSha256 is null || preStateSha256 is null ? null : Hash(new
            {
                commandSha256,
                preStateSha256,
                disposition = disposition.ToString(),
                code,
                tableId,
                previousVersion = version,
                resultingVersion = version,
                previousStatus = status,
                resultingStatus = status
            }), ImmutableArray<byte>.Empty, tableId!, version, version, status!, status!,
            string.Equals(status, "Closed", StringComparison.Ordinal),
            string.Equals(status, "Occupied", StringComparison.Ordinal), null, ImmutableArray<PosTableOperationalStateAuditIntent>.Empty);

    private static byte[] CanonicalJson(object value) =>
        DeterministicPayloadV1.Create(JsonSerializer.SerializeToUtf8Bytes(value)).CanonicalUtf8.ToArray();

    private static string Hash(object value) =>
        DeterministicPayloadV1.Create(JsonSerializer.Serialize(value)).Sha256Hex;

    /// <summary>
    /// The value must round-trip through ToString("D"), so uppercase or braced forms fail, and so
    /// does the empty GUID.
    /// </summary>
    private static bool IsCanonicalGuid(string? value) =>
        value is not null && Guid.TryParseExact(value, "D", out var guid) &&
        guid != Guid.Empty && string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// A value passes only if it is non-empty, no longer than maximum, free of leading or trailing
    /// whitespace and free of control characters.
    /// </summary>
    private static bool Canonical(string? value, int maximum) =>
        value is { Length: > 0 } && value.Length <= maximum && string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
        !value.Any(char.IsControl);

    /// <summary>
    /// A value passes only if it has exactly 64 lowercase hexadecimal characters.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}

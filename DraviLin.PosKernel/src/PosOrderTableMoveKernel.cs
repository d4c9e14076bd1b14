/*
 * Decides whether one dine-in order may move from its table to an empty table, returning Accepted,
 * Rejected or RequiresOnline without changing any input. Evaluate runs a fixed ladder of checks:
 * null structure, engine and contract versions, the shape of the context and signed snapshot, then
 * policy, branch scope, command shape, hash and version bindings, and order and table status. Once
 * context and snapshot pass, it hashes the command and the pre-state, so every later result
 * carries both hashes. BuildResult then adds an identity hash over the outcome. On acceptance,
 * Accept returns the moved order and two occupancy transitions, each raising a version by one.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>Deterministic fail-closed kernel for a conservative single-order dine-in table move.</summary>
public static class PosOrderTableMoveKernel
{
    /// <summary>
    /// Evaluate compares this and ContractVersion ordinally against the execution context, and both
    /// are serialized into every identity payload.
    /// </summary>
    public const string EngineVersion = "pos-order-table-move-kernel-v1";
    public const string ContractVersion = "pos-order-table-move-v1";

    /// <summary>
    /// Length cap for free-form identities checked by IsBoundedIdentity and for a non-null
    /// BranchId.
    /// </summary>
    private const int MaximumIdentityLength = 256;
    /// <summary>
    /// Inclusive upper bound for every money field; with IsMoney's non-negative check, each amount
    /// must lie between 0 and 999,999,999,999.99.
    /// </summary>
    private const decimal MaximumMoney = 999_999_999_999.99m;
    /// <summary>
    /// Statuses are matched case-sensitively; "Paid" passes this set but is accepted only when
    /// IsActiveSourceOrder also finds an item still to be served.
    /// </summary>
    private static readonly HashSet<string> ActiveSourceOrderStatuses = new(["New", "Pending", "Processing", "InProgress", "Preparing", "Ready", "PartiallyPaid", "Parked", "Paid", "Delivered"], StringComparer.Ordinal);
    /// <summary>
    /// Target statuses treated as empty; any other status, including "Occupied", fails the first
    /// target test in Evaluate.
    /// </summary>
    private static readonly HashSet<string> EmptyTargetStatuses = new(["Free", "Available"], StringComparer.Ordinal);

    /// <summary>
    /// Results produced before the two hashes exist carry null hashes, so BuildResult gives them no
    /// identity hash and empty identity bytes; the first rejection also carries no order id and
    /// version 0.
    /// </summary>
    public static PosOrderTableMoveResult Evaluate(PosKernelExecutionContext context, PosOrderTableMoveCommand command, PosOrderTableMoveSnapshot snapshot)
    {
        // Must run first, because every later step dereferences the policy, snapshot parts and
        // item array without null checks.
        if (!HasStructuralInput(context, command, snapshot))
            return Reject(null, null, null, 0, "invalid-kernel-input", "The table-move kernel input is incomplete.");
        var order = snapshot.SourceOrder;
        // Version checks precede shape validation, so an engine mismatch is reported even when the
        // rest of the input is malformed.
        if (!string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal))
            return Reject(null, null, order.OrderStableSyncId, order.Version, "kernel-version-mismatch", "The table-move kernel engine version does not match.");
        if (!string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal))
            return Reject(null, null, order.OrderStableSyncId, order.Version, "kernel-contract-mismatch", "The table-move kernel contract version does not match.");
        if (!HasValidContext(context))
            return Reject(null, null, order.OrderStableSyncId, order.Version, "invalid-kernel-input", "The execution context is not canonical.");
        if (!HasValidSnapshot(snapshot))
            return Reject(null, null, order.OrderStableSyncId, order.Version, "invalid-snapshot", "The signed table-move snapshot is invalid.");

        // Hashing waits until the snapshot is known to be well formed; from here on every result
        // carries both hashes and gets an identity hash.
        var commandHash = ComputeCommandPayload(command).Sha256Hex;
        var preStateHash = ComputePreStatePayload(context, snapshot).Sha256Hex;
        if (!context.Policy.PosModuleEnabled || !context.Policy.AllowDineIn)
            return Reject(commandHash, preStateHash, order, "dine-in-disabled", "The signed policy does not allow dine-in table operations.");
        // Any branch-scoped context is sent online instead of being evaluated, even if the move
        // would otherwise be accepted.
        if (context.BranchId is not null)
            return RequiresOnline(commandHash, preStateHash, order, "branch-offline-unsupported", "Branch-scoped table moves require current cloud authority.");
        // Command shape is checked after hashing, so a malformed command still yields a hashed,
        // identified rejection.
        if (!HasValidCommand(command))
            return Reject(commandHash, preStateHash, order, "invalid-table-move-command", "The table-move command is not canonical.");
        // HasValidSnapshot already tied the snapshot hash to the order's own snapshot hash, so
        // this binds the command to both.
        if (!string.Equals(command.ExpectedFloorSha256, snapshot.SnapshotHash, StringComparison.Ordinal))
            return Reject(commandHash, preStateHash, order, "floor-snapshot-mismatch", "The command is not bound to the exact signed floor.");
        if (!string.Equals(command.OrderStableSyncId, order.OrderStableSyncId, StringComparison.Ordinal))
            return Reject(commandHash, preStateHash, order, "source-order-mismatch", "The command and signed source order do not match.");
        if (command.ExpectedOrderVersion != order.Version)
            return Reject(commandHash, preStateHash, order, "stale-order-version", "The source order version is stale.");
        if (!string.Equals(order.OrderType, "DineIn", StringComparison.Ordinal))
            return Reject(commandHash, preStateHash, order, "source-order-not-dine-in", "Only a dine-in order can be moved between tables.");
        if (!IsActiveSourceOrder(order))
            return Reject(commandHash, preStateHash, order, "source-order-inactive", "The source order is not active for a table move.");

        var source = snapshot.SourceTable;
        var target = snapshot.TargetTable;
        // The command's source table, the order's table and the source table's occupying order
        // must all agree; any one mismatch gives the same code.
        if (!string.Equals(command.SourceTableStableSyncId, source.TableStableSyncId, StringComparison.Ordinal)
            || !string.Equals(order.TableStableSyncId, source.TableStableSyncId, StringComparison.Ordinal)
            || !string.Equals(source.OccupyingOrderStableSyncId, order.OrderStableSyncId, StringComparison.Ordinal))
            return Reject(commandHash, preStateHash, order, "source-table-mismatch", "The source order and source table occupancy do not match.");
        if (!string.Equals(command.TargetTableStableSyncId, target.TableStableSyncId, StringComparison.Ordinal))
            return Reject(commandHash, preStateHash, order, "target-table-mismatch", "The command and signed target table do not match.");
        if (command.ExpectedSourceTableOccupancyVersion != source.OccupancyVersion)
            return Reject(commandHash, preStateHash, order, "stale-source-table-version", "The source table occupancy version is stale.");
        if (command.ExpectedTargetTableOccupancyVersion != target.OccupancyVersion)
            return Reject(commandHash, preStateHash, order, "stale-target-table-version", "The target table occupancy version is stale.");
        if (!IsAvailableSourceTable(source))
            return Reject(commandHash, preStateHash, order, "source-table-unavailable", "The source table is not active and open.");
        // Example: an active, open target with status "Occupied" goes online below, while a closed
        // or inactive target, or one with status "Reserved" and no occupier, is rejected.
        if (!target.IsActive || target.IsClosed || !EmptyTargetStatuses.Contains(target.Status))
        {
            if (target.IsActive && !target.IsClosed && (target.OccupyingOrderStableSyncId is not null || string.Equals(target.Status, "Occupied", StringComparison.Ordinal)))
                return RequiresOnline(commandHash, preStateHash, order, "requires_online_merge", "An occupied target requires the online merge workflow.");
            return Reject(commandHash, preStateHash, order, "target-table-unavailable", "The target table is not active, open, and empty.");
        }
        // Reached only with status Free or Available but an occupier still set; that target is
        // also routed to the online merge.
        if (target.OccupyingOrderStableSyncId is not null)
            return RequiresOnline(commandHash, preStateHash, order, "requires_online_merge", "An occupied target requires the online merge workflow.");
        // Accept adds one to each of these three versions, so a value at long.MaxValue is refused
        // rather than overflowed.
        if (order.Version == long.MaxValue || source.OccupancyVersion == long.MaxValue || target.OccupancyVersion == long.MaxValue)
            return Reject(commandHash, preStateHash, order, "aggregate-version-overflow", "An aggregate version cannot be advanced.");
        return Accept(commandHash, preStateHash, order, source, target);
    }

    /// <summary>
    /// Example: order version 7 with source occupancy 3 and target occupancy 5 yields the order at
    /// version 8 on the target table, source 3 to 4 becoming Free with no occupier, and target 5 to
    /// 6 becoming Occupied by the order.
    /// </summary>
    private static PosOrderTableMoveResult Accept(string commandSha256, string preStateSha256, PosOpenOrderSnapshot order, PosTableOccupancySnapshot source, PosTableOccupancySnapshot target)
    {
        // The with expression builds a new record, so the snapshot's order is not modified.
        var moved = order with
        {
            Version = order.Version + 1,
            TableStableSyncId = target.TableStableSyncId,
        };
        // Source comes first and target second; this order is part of the serialized identity
        // payload.
        var transitions = ImmutableArray.Create(
            new PosTableOccupancyTransition(source.TableStableSyncId, source.OccupancyVersion, source.OccupancyVersion + 1, order.OrderStableSyncId, null, source.Status, "Free"),
            new PosTableOccupancyTransition(target.TableStableSyncId, target.OccupancyVersion, target.OccupancyVersion + 1, null, order.OrderStableSyncId, target.Status, "Occupied"));
        return BuildResult(PosOrderTableMoveDisposition.Accepted, null, null, commandSha256, preStateSha256, order.OrderStableSyncId, order.Version, moved.Version, transitions, moved);
    }

    /// <summary>
    /// Example: a Paid order whose items are all Cancelled, Delivered or zero-quantity is inactive,
    /// while a Paid order with one Preparing item of quantity 2 stays movable.
    /// </summary>
    private static bool IsActiveSourceOrder(PosOpenOrderSnapshot order)
    {
        if (!ActiveSourceOrderStatuses.Contains(order.Status)) return false;
        if (!string.Equals(order.Status, "Paid", StringComparison.Ordinal)) return true;
        return order.Items.Any(item => item.Quantity > 0 && !string.Equals(item.Status, "Cancelled", StringComparison.Ordinal) && !string.Equals(item.PreparationStatus, "Delivered", StringComparison.Ordinal));
    }

    /// <summary>
    /// A default ImmutableArray cannot be enumerated, and HasValidSnapshot and IsActiveSourceOrder
    /// both iterate Items.
    /// </summary>
    private static bool HasStructuralInput(PosKernelExecutionContext context, PosOrderTableMoveCommand command, PosOrderTableMoveSnapshot snapshot)
        => context is not null && context.Policy is not null && command is not null && snapshot is not null
            && snapshot.SourceOrder is not null && snapshot.SourceTable is not null && snapshot.TargetTable is not null
            && !snapshot.SourceOrder.Items.IsDefault;

    /// <summary>
    /// CreatedAtUtc must have a zero offset, and UserScopeSha256 with RoleVersion come as a pair:
    /// null with 0, or a lowercase hash with a positive version; a hash with version 0 fails.
    /// </summary>
    private static bool HasValidContext(PosKernelExecutionContext context)
        => context.BusinessId > 0 && context.CreatedAtUtc.Offset == TimeSpan.Zero
            && IsBoundedIdentity(context.NodeId) && PosDeliveryLifecycleKernel.HasCanonicalLocalDeviceIdentity(context.DeviceId)
            && IsCanonicalStableId(context.UserId) && IsCanonicalStableId(context.OperationId) && IsBoundedIdentity(context.IdempotencyKey)
            && IsBoundedIdentity(context.SnapshotVersion)
            && (context.BranchId is null || context.BranchId.Length <= MaximumIdentityLength)
            && context.Policy.CurrencyCode is { Length: 3 } && context.Policy.CurrencyCode.All(c => c is >= 'A' and <= 'Z')
            && ((context.UserScopeSha256 is null && context.RoleVersion == 0) || (IsLowercaseSha256(context.UserScopeSha256) && context.RoleVersion > 0));

    /// <summary>
    /// Expected versions must be positive and the source and target ids must differ, so a move onto
    /// the same table is rejected as non-canonical.
    /// </summary>
    private static bool HasValidCommand(PosOrderTableMoveCommand command)
        => IsCanonicalStableId(command.OrderStableSyncId) && command.ExpectedOrderVersion > 0
            && IsCanonicalStableId(command.SourceTableStableSyncId) && command.ExpectedSourceTableOccupancyVersion > 0
            && IsCanonicalStableId(command.TargetTableStableSyncId) && command.ExpectedTargetTableOccupancyVersion > 0
            && !string.Equals(command.SourceTableStableSyncId, command.TargetTableStableSyncId, StringComparison.Ordinal)
            && IsLowercaseSha256(command.ExpectedFloorSha256);

    private static bool HasValidSnapshot(PosOrderTableMoveSnapshot snapshot)
    {
        var order = snapshot.SourceOrder;
        var source = snapshot.SourceTable;
        var target = snapshot.TargetTable;
        // Order and table versions are also capped below long.MaxValue here, and the signed
        // snapshot hash must equal the order's own snapshot hash.
        return IsLowercaseSha256(snapshot.SnapshotHash) && string.Equals(snapshot.SnapshotHash, order.SnapshotHash, StringComparison.Ordinal)
            && IsCanonicalStableId(order.OrderStableSyncId) && IsCanonicalStableId(order.TableStableSyncId)
            && order.Version > 0 && order.Version < long.MaxValue
            && order.CurrencyCode is { Length: 3 } && IsBoundedIdentity(order.OrderType) && IsBoundedIdentity(order.Status)
            && order.Items.All(item => item is not null && IsCanonicalStableId(item.OrderItemStableSyncId) && !item.SelectedOptions.IsDefault && item.SelectedOptions.All(option => option is not null))
            && HasValidFinancialState(order)
            && HasValidTableSnapshot(source) && HasValidTableSnapshot(target)
            && !string.Equals(source.TableStableSyncId, target.TableStableSyncId, StringComparison.Ordinal);
    }

    /// <summary>
    /// A null occupier means the table is unclaimed; a set occupier must still be a canonical id.
    /// </summary>
    private static bool HasValidTableSnapshot(PosTableOccupancySnapshot table)
        => IsCanonicalStableId(table.TableStableSyncId) && table.OccupancyVersion > 0 && table.OccupancyVersion < long.MaxValue
            && IsBoundedIdentity(table.Status) && (table.OccupyingOrderStableSyncId is null || IsCanonicalStableId(table.OccupyingOrderStableSyncId));

    /// <summary>
    /// Example: total 100, discount 10, tax 5, final 95, paid 100, due 0, change 5 passes, since
    /// 100 + 0 equals 95 + 5; final 90 also satisfies the first test, final 92 fails it.
    /// </summary>
    private static bool HasValidFinancialState(PosOpenOrderSnapshot order)
    {
        if (!IsMoney(order.TotalAmount) || !IsMoney(order.DiscountAmount) || !IsMoney(order.TaxAmount) || !IsMoney(order.FinalAmount) || !IsMoney(order.AmountPaid) || !IsMoney(order.AmountDue) || !IsMoney(order.ChangeAmount)) return false;
        if (order.DiscountAmount > order.TotalAmount) return false;
        var beforeTax = order.TotalAmount - order.DiscountAmount;
        return (order.FinalAmount == beforeTax || order.FinalAmount == beforeTax + order.TaxAmount)
            && order.AmountPaid + order.AmountDue == order.FinalAmount + order.ChangeAmount;
    }

    /// <summary>
    /// The status must be exactly "Occupied", and Accept records it as the source transition's
    /// starting status.
    /// </summary>
    private static bool IsAvailableSourceTable(PosTableOccupancySnapshot source)
        => source.IsActive && !source.IsClosed && string.Equals(source.Status, "Occupied", StringComparison.Ordinal);

    /// <summary>
    /// Only the command's fields plus the contract version are hashed, in the anonymous type's
    /// declared order; changing any field changes the command hash.
    /// </summary>
    private static DeterministicPayload ComputeCommandPayload(PosOrderTableMoveCommand command)
        => DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            ContractVersion,
            command.OrderStableSyncId,
            command.ExpectedOrderVersion,
            command.SourceTableStableSyncId,
            command.ExpectedSourceTableOccupancyVersion,
            command.TargetTableStableSyncId,
            command.ExpectedTargetTableOccupancyVersion,
            command.ExpectedFloorSha256,
        }));

    /// <summary>
    /// Covers the whole context, including the policy and the entire snapshot; the timestamp is
    /// formatted by DeterministicUtcTimestampV1 rather than by the serializer.
    /// </summary>
    private static DeterministicPayload ComputePreStatePayload(PosKernelExecutionContext context, PosOrderTableMoveSnapshot snapshot)
        => DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            context.BusinessId,
            context.BranchId,
            context.NodeId,
            context.DeviceId,
            context.UserId,
            context.UserScopeSha256,
            context.RoleVersion,
            context.EngineVersion,
            context.ContractVersion,
            context.SnapshotVersion,
            context.OperationId,
            context.IdempotencyKey,
            CreatedAtUtc = DeterministicUtcTimestampV1.Format(context.CreatedAtUtc),
            context.Policy,
            snapshot,
        }));

    /// <summary>
    /// With a null order, the order id is null and the previous version becomes 0.
    /// </summary>
    private static PosOrderTableMoveResult Reject(string? commandSha256, string? preStateSha256, PosOpenOrderSnapshot? order, string code, string message)
        => Reject(commandSha256, preStateSha256, order?.OrderStableSyncId, order?.Version ?? 0, code, message);
    /// <summary>
    /// Rejections keep previous and resulting versions equal and carry no transitions and no
    /// resulting order.
    /// </summary>
    private static PosOrderTableMoveResult Reject(string? commandSha256, string? preStateSha256, string? orderStableSyncId, long previousOrderVersion, string code, string message)
        => BuildResult(PosOrderTableMoveDisposition.Rejected, code, message, commandSha256, preStateSha256, orderStableSyncId, previousOrderVersion, previousOrderVersion, ImmutableArray<PosTableOccupancyTransition>.Empty, null);
    /// <summary>
    /// Same shape as a rejection, only with the RequiresOnline disposition; its callers always pass
    /// both hashes.
    /// </summary>
    private static PosOrderTableMoveResult RequiresOnline(string commandSha256, string preStateSha256, PosOpenOrderSnapshot order, string code, string message)
        => BuildResult(PosOrderTableMoveDisposition.RequiresOnline, code, message, commandSha256, preStateSha256, order.OrderStableSyncId, order.Version, order.Version, ImmutableArray<PosTableOccupancyTransition>.Empty, null);

    private static PosOrderTableMoveResult BuildResult(PosOrderTableMoveDisposition disposition, string? rejectionCode, string? rejectionMessage, string? commandSha256, string? preStateSha256, string? orderStableSyncId, long previousOrderVersion, long resultingOrderVersion, ImmutableArray<PosTableOccupancyTransition> transitions, PosOpenOrderSnapshot? resultingOrder)
    {
        // Without both hashes no identity payload is built, leaving the identity hash null and its
        // bytes empty.
        if (commandSha256 is null || preStateSha256 is null)
            return new PosOrderTableMoveResult(disposition, rejectionCode, rejectionMessage, commandSha256, preStateSha256, null, ImmutableArray<byte>.Empty, orderStableSyncId, previousOrderVersion, resultingOrderVersion, transitions, resultingOrder);
        // The rejection message is left out, so only the code, hashes, versions, transitions and
        // resulting order shape the identity.
        var identity = DeterministicPayloadV1.Create(JsonSerializer.Serialize(new { EngineVersion, ContractVersion, commandSha256, preStateSha256, Disposition = disposition.ToString(), rejectionCode, orderStableSyncId, previousOrderVersion, resultingOrderVersion, transitions, resultingOrder }));
        return new PosOrderTableMoveResult(disposition, rejectionCode, rejectionMessage, commandSha256, preStateSha256, identity.Sha256Hex, identity.CanonicalUtf8, orderStableSyncId, previousOrderVersion, resultingOrderVersion, transitions, resultingOrder);
    }

    /// <summary>
    /// Example: a lowercase hyphenated GUID passes, while an uppercase or braced form, or
    /// Guid.Empty, fails because the formatted value must equal the input exactly.
    /// </summary>
    private static bool IsCanonicalStableId(string? value)
        => value is not null && Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);
    /// <summary>
    /// Exactly 64 characters of 0-9 and a-f; uppercase hex fails.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) => value is { Length: 64 } && value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Example: " abc" fails the trim test, a value containing a tab fails the control-character
    /// test, and a 257-character value fails the length test.
    /// </summary>
    private static bool IsBoundedIdentity(string? value) => value is { Length: > 0 and <= MaximumIdentityLength } && !string.IsNullOrWhiteSpace(value) && string.Equals(value, value.Trim(), StringComparison.Ordinal) && !value.Any(char.IsControl);
    /// <summary>
    /// Negative amounts fail, so refunds or credits cannot appear in these fields.
    /// </summary>
    private static bool IsMoney(decimal value) => value >= 0 && value <= MaximumMoney;
}

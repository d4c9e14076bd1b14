/*
 * Maps the edge item-move command between wire and kernel forms, and runs the move kernel once the
 * request matches its snapshots. ExecuteWithContext first checks the snapshot version strings and
 * hashes, the identity fields and the move permission. It then requires the registered command
 * descriptor and verifies its fields. A digest of the descriptor and both snapshots goes into the
 * execution context, which PosOrderItemMoveKernel evaluates against the floor snapshot. A scope or
 * descriptor failure returns a rejected result with a code instead of throwing.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>The edge item-move command payload is already the single logical
/// wire authority; parsing it here avoids a second move vocabulary.</summary>
public static class PosOrderItemMoveCommandPayloadParser
{
    public static PosOrderItemMoveCommand Parse(ReadOnlyMemory<byte> payload)
    {
        // A failed parse and a null result both throw JsonException, so callers get one exception
        // type for any bad payload.
        if (!HybridEdgePosOrderItemMoveCommandV1.TryParse(payload.Span, out HybridEdgePosOrderItemMoveCommandV1? wire) || wire is null)
            throw new JsonException("The item-move payload is not canonical.");
        return ToKernelCommand(wire);
    }

    /// <summary>Adapts the shared logical wire command verbatim.</summary>
    public static PosOrderItemMoveCommand ToKernelCommand(HybridEdgePosOrderItemMoveCommandV1 wire)
    {
        ArgumentNullException.ThrowIfNull(wire);
        // Ten fields are copied in the same positional order as ToWire, so the two conversions
        // mirror each other.
        return new PosOrderItemMoveCommand(
            wire.SourceOrderStableSyncId, wire.ExpectedSourceOrderVersion,
            wire.TargetOrderStableSyncId, wire.ExpectedTargetOrderVersion,
            wire.SourceTableStableSyncId, wire.ExpectedSourceTableOccupancyVersion,
            wire.TargetTableStableSyncId, wire.ExpectedTargetTableOccupancyVersion,
            wire.ExpectedFloorSha256, wire.OrderItemStableSyncIds);
    }

    public static HybridEdgePosOrderItemMoveCommandV1 ToWire(PosOrderItemMoveCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        return new HybridEdgePosOrderItemMoveCommandV1(
            command.SourceOrderStableSyncId, command.ExpectedSourceOrderVersion,
            command.TargetOrderStableSyncId, command.ExpectedTargetOrderVersion,
            command.SourceTableStableSyncId, command.ExpectedSourceTableOccupancyVersion,
            command.TargetTableStableSyncId, command.ExpectedTargetTableOccupancyVersion,
            command.ExpectedFloorSha256, command.OrderItemStableSyncIds);
    }
}

public sealed record PosOrderItemMoveRuntimeRequest(
    int BusinessId,
    string? BranchId,
    string NodeId,
    string? DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string BootstrapSnapshotVersion,
    string FloorSnapshotVersion,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderItemMoveCommand Command);

public sealed record PosOrderItemMoveRuntimeResult(
    PosKernelExecutionContext Context,
    PosOrderItemMoveResult Result);

public static class PosOrderItemMoveRuntimeAdapter
{
    public const string RequiredPermission = "CanMoveTable";
    private const int SnapshotGenerationHashLength = 32;
    private const string BootstrapPrefix = "pos-bootstrap-v1-";
    private const string LegacyBootstrapPrefix = "pos-bootstrap-v1:";
    private const string FloorPrefix = "pos-floor-v3-";
    private const string LegacyFloorPrefix = "pos-floor-v3:";

    /// <summary>
    /// Runs the same path as ExecuteWithContext but drops the execution context.
    /// </summary>
    public static PosOrderItemMoveResult Execute(
        PosOrderItemMoveRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosOrderItemMoveSnapshot floor)
        => ExecuteWithContext(request, bootstrap, floor).Result;

    public static PosOrderItemMoveRuntimeResult ExecuteWithContext(
        PosOrderItemMoveRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosOrderItemMoveSnapshot floor)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Command);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(floor);
        // Any failure here is reported as "runtime-snapshot-scope-mismatch". The rules are: the
        // branch must be null; both version strings must be in the current or legacy form; both
        // hashes must be 64 lowercase hex characters; business id, role version and user scope
        // must match the bootstrap; policy and permissions must be present. Business owners skip
        // the CanMoveTable check.
        if (request.BranchId is not null ||
            !HasGeneration(request.BootstrapSnapshotVersion, BootstrapPrefix, LegacyBootstrapPrefix) ||
            !HasGeneration(request.FloorSnapshotVersion, FloorPrefix, LegacyFloorPrefix) ||
            !IsSha(bootstrap.SnapshotHash) ||
            !IsSha(floor.FloorSnapshotSha256) ||
            bootstrap.BusinessId != request.BusinessId ||
            bootstrap.RoleVersion != request.RoleVersion ||
            !string.Equals(bootstrap.UserScopeSha256, request.UserScopeSha256, StringComparison.Ordinal) ||
            bootstrap.Policy is null ||
            bootstrap.GrantedPermissions.IsDefault ||
            (!bootstrap.IsBusinessOwner &&
                !bootstrap.GrantedPermissions.Contains(RequiredPermission, StringComparer.Ordinal)))
        {
            return RejectedRuntime(request, bootstrap, floor, "runtime-snapshot-scope-mismatch");
        }

        HybridEdgePosCommandDescriptorV2 descriptor;
        try
        {
            // Only InvalidDataException becomes a rejection; any other exception from the registry
            // propagates.
            descriptor = HybridEdgePosCommandRegistryV2.Require(
                PosOrderItemMovePrintIntents.CommandType,
                1,
                "pos-order-item-move-kernel-v1");
        }
        catch (InvalidDataException)
        {
            return RejectedRuntime(request, bootstrap, floor, "runtime-descriptor-invalid");
        }
        // Each descriptor field is checked against the literals this adapter relies on; the
        // aggregate claims are checked only for count, not content.
        if (descriptor.CommandType != PosOrderItemMovePrintIntents.CommandType ||
            descriptor.CommandContractVersion != 1 ||
            descriptor.EngineVersion != "pos-order-item-move-kernel-v1" ||
            descriptor.AggregateType != "order" ||
            descriptor.RequiredCapability != "order-item-move-offline" ||
            descriptor.RequiredPermission != RequiredPermission ||
            descriptor.RequiredBundleTypes.Length != 2 ||
            descriptor.RequiredBundleTypes[0] != "pos-bootstrap-v1" ||
            descriptor.RequiredBundleTypes[1] != "pos-floor-v3" ||
            descriptor.RequiredAggregateClaims.Length != 2)
        {
            return RejectedRuntime(request, bootstrap, floor, "runtime-descriptor-invalid");
        }
        // The digest covers the descriptor identity, both snapshot versions with their hashes, and
        // the claims, so any change to a snapshot or to the claims changes it.
        string descriptorDigest = DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            descriptor.CommandType,
            descriptor.CommandContractVersion,
            descriptor.EngineVersion,
            Bootstrap = new { request.BootstrapSnapshotVersion, bootstrap.SnapshotHash },
            Floor = new { request.FloorSnapshotVersion, floor.FloorSnapshotSha256 },
            descriptor.RequiredAggregateClaims,
        })).Sha256Hex;

        PosKernelExecutionContext context = new(
            request.BusinessId,
            null,
            request.NodeId,
            request.DeviceId,
            request.UserId,
            "pos-order-item-move-kernel-v1",
            "pos-order-item-move-v1",
            descriptorDigest,
            request.OperationId,
            request.IdempotencyKey,
            request.CreatedAtUtc,
            bootstrap.Policy,
            request.UserScopeSha256,
            request.RoleVersion);
        return new PosOrderItemMoveRuntimeResult(
            context,
            PosOrderItemMoveKernel.Evaluate(context, request.Command, floor));
    }

    private static bool HasGeneration(string? value, string currentPrefix, string legacyPrefix)
        => HasExactCurrentGeneration(value, currentPrefix) ||
           HasLegacyGeneration(value, legacyPrefix);

    private static bool HasExactCurrentGeneration(string? value, string prefix)
    {
        // The length must equal the prefix plus 32, e.g. "pos-floor-v3-" (13 chars) gives 45 and
        // "pos-bootstrap-v1-" (17) gives 49. The value must also have no surrounding whitespace
        // and no control characters.
        if (value is null || value.Length != prefix.Length + SnapshotGenerationHashLength ||
            !value.StartsWith(prefix, StringComparison.Ordinal) ||
            !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
            value.Any(char.IsControl))
            return false;
        ReadOnlySpan<char> suffix = value.AsSpan(prefix.Length);
        for (int i = 0; i < suffix.Length; i++)
        {
            char c = suffix[i];
            // Only lowercase hex passes, so a suffix containing "A" is rejected.
            bool lowerHex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
            if (!lowerHex) return false;
        }
        return true;
    }

    /// <summary>
    /// The colon-prefixed form allows any suffix that is non-empty, at most 256 characters overall,
    /// not padded with whitespace and free of control characters.
    /// </summary>
    private static bool HasLegacyGeneration(string? value, string prefix)
        => value is { Length: > 0 and <= 256 } &&
            value.StartsWith(prefix, StringComparison.Ordinal) &&
            value.Length > prefix.Length &&
            value == value.Trim() &&
            !value.Any(char.IsControl);

    private static bool IsSha(string? value)
        => value is { Length: 64 } && value.All(static c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// The code fills both message positions; every other field is null, zero or empty.
    /// </summary>
    private static PosOrderItemMoveResult Reject(string code)
        => new(
            PosOrderItemMoveDisposition.Rejected,
            code,
            code,
            null,
            null,
            null,
            ImmutableArray<byte>.Empty,
            null,
            0,
            0,
            null,
            0,
            0,
            ImmutableArray<PosOrderItemMoveLineResult>.Empty,
            null,
            null);

    /// <summary>
    /// Unlike the success path, this context carries the request's branch id, which may be non-null
    /// here. Its digest slot holds the floor hash rather than a computed digest.
    /// </summary>
    private static PosOrderItemMoveRuntimeResult RejectedRuntime(
        PosOrderItemMoveRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosOrderItemMoveSnapshot floor,
        string code)
        => new(
            new PosKernelExecutionContext(
                request.BusinessId,
                request.BranchId,
                request.NodeId,
                request.DeviceId,
                request.UserId,
                "pos-order-item-move-kernel-v1",
                "pos-order-item-move-v1",
                floor.FloorSnapshotSha256,
                request.OperationId,
                request.IdempotencyKey,
                request.CreatedAtUtc,
                bootstrap.Policy,
                request.UserScopeSha256,
                request.RoleVersion),
            Reject(code));
}

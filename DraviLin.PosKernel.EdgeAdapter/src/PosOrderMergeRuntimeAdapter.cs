/*
 * Runs an order-table merge once the request, bootstrap snapshot and floor snapshot agree. It
 * first checks scope and permission, then looks up the command descriptor and confirms that its
 * fields hold the expected values. It then derives a snapshot hash that binds the descriptor, both
 * snapshot versions and both snapshot hashes, and hands the command to the merge kernel. Any
 * failed check returns a rejected result instead of throwing. Only null arguments throw.
 */
using System.Collections.Immutable;
using DraviLin.Determinism;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosOrderMergeRuntimeRequest(
    int BusinessId,
    string? BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string BootstrapSnapshotVersion,
    string FloorSnapshotVersion,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderMergeCommand Command);

public sealed record PosOrderMergeRuntimeResult(
    PosKernelExecutionContext Context,
    PosOrderMergeResult Result);

public static class PosOrderMergeRuntimeAdapter
{
    public const string RequiredPermission = "CanMoveTable";
    private const int SnapshotGenerationHashLength = 32;
    private const string BootstrapPrefix = "pos-bootstrap-v1-";
    private const string LegacyBootstrapPrefix = "pos-bootstrap-v1:";
    private const string FloorPrefix = "pos-floor-v3-";
    private const string LegacyFloorPrefix = "pos-floor-v3:";

    /// <summary>
    /// Same path as ExecuteWithContext, but the execution context is dropped and only the merge
    /// outcome is returned.
    /// </summary>
    public static PosOrderMergeResult Execute(
        PosOrderMergeRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosOrderMergeSnapshot floor) => ExecuteWithContext(request, bootstrap, floor).Result;

    public static PosOrderMergeRuntimeResult ExecuteWithContext(
        PosOrderMergeRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosOrderMergeSnapshot floor)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Command);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(floor);
        // Merges run only at business level, so any branch id is rejected. The bootstrap snapshot
        // must match the request's business, role version and user scope, and its permissions
        // array must be initialised. The caller must be the business owner or be granted the
        // required permission.
        if (request.BranchId is not null ||
            !HasGeneration(request.BootstrapSnapshotVersion, BootstrapPrefix, LegacyBootstrapPrefix) ||
            !HasGeneration(request.FloorSnapshotVersion, FloorPrefix, LegacyFloorPrefix) ||
            !IsSha(bootstrap.SnapshotHash) || !IsSha(floor.FloorSnapshotSha256) ||
            bootstrap.BusinessId != request.BusinessId || bootstrap.RoleVersion != request.RoleVersion ||
            !string.Equals(bootstrap.UserScopeSha256, request.UserScopeSha256, StringComparison.Ordinal) ||
            bootstrap.Policy is null ||
            bootstrap.GrantedPermissions.IsDefault ||
            (!bootstrap.IsBusinessOwner && !bootstrap.GrantedPermissions.Contains(RequiredPermission, StringComparer.Ordinal)))
            return RejectedRuntime(request, bootstrap, floor, "runtime-snapshot-scope-mismatch");

        HybridEdgePosCommandDescriptorV2 descriptor;
        try
        {
            // A descriptor that the registry will not supply is reported as a rejection rather
            // than propagated as an exception.
            descriptor = HybridEdgePosCommandRegistryV2.Require(
                "order.table-merge-requested",
                1,
                "pos-order-merge-kernel-v1");
        }
        catch (InvalidDataException)
        {
            return RejectedRuntime(request, bootstrap, floor, "runtime-descriptor-invalid");
        }
        // Every descriptor field is checked against the values this adapter is built for. This
        // includes exactly two bundle types in a fixed order and exactly four aggregate claims.
        if (descriptor.CommandType != "order.table-merge-requested" ||
            descriptor.CommandContractVersion != 1 ||
            descriptor.EngineVersion != "pos-order-merge-kernel-v1" ||
            descriptor.AggregateType != "order" ||
            descriptor.RequiredCapability != "order-table-merge-offline" ||
            descriptor.RequiredPermission != RequiredPermission ||
            descriptor.RequiredBundleTypes.Length != 2 ||
            descriptor.RequiredBundleTypes[0] != "pos-bootstrap-v1" ||
            descriptor.RequiredBundleTypes[1] != "pos-floor-v3" ||
            descriptor.RequiredAggregateClaims.Length != 4)
            return RejectedRuntime(request, bootstrap, floor, "runtime-descriptor-invalid");

        // Anonymous-type properties serialise in declaration order, so the same inputs always give
        // the same JSON and therefore the same hash. Changing the shape or order here changes
        // every derived snapshot hash.
        var snapshotSha = DeterministicPayloadV1.Create(
            System.Text.Json.JsonSerializer.Serialize(new
            {
                type = descriptor.CommandType,
                contract = descriptor.CommandContractVersion,
                engine = descriptor.EngineVersion,
                bootstrap = new { bootstrapVersion = request.BootstrapSnapshotVersion, bootstrapSha = bootstrap.SnapshotHash },
                floor = new { floorVersion = request.FloorSnapshotVersion, floorSha = floor.FloorSnapshotSha256 },
                claims = descriptor.RequiredAggregateClaims
            })).Sha256Hex;
        // Branch id is passed as null, which matches the earlier guard that rejects any branch.
        var context = new PosKernelExecutionContext(
            request.BusinessId, null, request.NodeId, request.DeviceId, request.UserId,
            "pos-order-merge-kernel-v1", "pos-order-merge-v1", snapshotSha,
            request.OperationId, request.IdempotencyKey, request.CreatedAtUtc,
            bootstrap.Policy, request.UserScopeSha256, request.RoleVersion);
        return new PosOrderMergeRuntimeResult(context, PosOrderMergeKernel.Evaluate(context, request.Command, floor));
    }

    /// <summary>
    /// Accepts a version in the current fixed-length format or in the looser legacy format.
    /// </summary>
    private static bool HasGeneration(string? value, string currentPrefix, string legacyPrefix) =>
        HasExactCurrentGeneration(value, currentPrefix) || HasLegacyGeneration(value, legacyPrefix);

    /// <summary>
    /// The current format is the prefix followed by exactly 32 lowercase hex characters. For
    /// example, a floor version is 13 + 32 = 45 characters long.
    /// </summary>
    private static bool HasExactCurrentGeneration(string? value, string prefix)
    {
        if (value is null ||
            value.Length != prefix.Length + SnapshotGenerationHashLength ||
            !value.StartsWith(prefix, StringComparison.Ordinal) ||
            value != value.Trim() ||
            value.Any(char.IsControl))
            return false;

        var suffix = value.AsSpan(prefix.Length);
        for (var index = 0; index < suffix.Length; index += 1)
        {
            var current = suffix[index];
            // "and" binds tighter than "or", so this reads as below '0', or between '9' and 'a',
            // or above 'f'. Any character that is not a lowercase hex digit fails.
            if (current is < '0' or > '9' and < 'a' or > 'f')
                return false;
        }

        return true;
    }

    /// <summary>
    /// The legacy format only needs the colon prefix, at least one character after it, at most 256
    /// characters in total, no surrounding whitespace and no control characters. The suffix content
    /// is not checked.
    /// </summary>
    private static bool HasLegacyGeneration(string? value, string prefix) =>
        value is not null &&
        value.Length is > 0 and <= 256 &&
        value.StartsWith(prefix, StringComparison.Ordinal) &&
        value.Length > prefix.Length &&
        value == value.Trim() &&
        !value.Any(char.IsControl);

    /// <summary>
    /// A null value fails because the null-conditional length never equals 64.
    /// </summary>
    private static bool IsSha(string? value) => value?.Length == 64 && value.All(character =>
        character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// The code fills both message fields. Every other field is null, zero or empty.
    /// </summary>
    private static PosOrderMergeResult Reject(string code) => new(
        PosOrderMergeDisposition.Rejected, code, code, null, null, null, ImmutableArray<byte>.Empty,
        null, 0, 0, null, 0, 0, ImmutableArray<PosTableOccupancyTransition>.Empty, null, null);

    /// <summary>
    /// A rejection context carries the floor snapshot hash where a successful run carries the
    /// derived hash, because a rejection can happen before the descriptor is available.
    /// </summary>
    private static PosOrderMergeRuntimeResult RejectedRuntime(
        PosOrderMergeRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosOrderMergeSnapshot floor,
        string code) => new(
            new PosKernelExecutionContext(
                request.BusinessId, request.BranchId, request.NodeId, request.DeviceId, request.UserId,
                "pos-order-merge-kernel-v1", "pos-order-merge-v1", floor.FloorSnapshotSha256,
                request.OperationId, request.IdempotencyKey, request.CreatedAtUtc,
                bootstrap.Policy!, request.UserScopeSha256, request.RoleVersion),
            Reject(code));
}

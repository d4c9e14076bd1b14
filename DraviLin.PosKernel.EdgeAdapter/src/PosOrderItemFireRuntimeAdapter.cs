/*
 * Maps the item-fire command between its wire contract and its kernel form, and runs it through
 * PosOrderItemFireKernel once the request matches the bootstrap snapshot. Execute checks hashes,
 * versions, business, role, user scope, policy and permission, and any mismatch returns a rejected
 * result without calling the kernel. On success it hashes the registry descriptor together with
 * the bootstrap and floor snapshot versions and hashes. That hash becomes the snapshot version in
 * the execution context passed to Evaluate with the command and order.
 */
using System.Text.Json;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.EdgeAdapter;

public static class PosOrderItemFireRuntimeAdapter
{
    public const string RequiredPermission = "CanCreateNewOrder";

    public static PosOrderItemFireCommand ToKernelCommand(
        HybridEdgePosOrderItemFireCommandV1 wire)
    {
        ArgumentNullException.ThrowIfNull(wire);
        return new PosOrderItemFireCommand(
            wire.OrderStableSyncId,
            wire.ExpectedOrderVersion,
            wire.OrderItemStableSyncIds);
    }

    public static HybridEdgePosOrderItemFireCommandV1 ToWire(
        PosOrderItemFireCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        return new HybridEdgePosOrderItemFireCommandV1(
            command.OrderStableSyncId,
            command.ExpectedOrderVersion,
            command.OrderItemStableSyncIds);
    }

    public static PosOrderItemFireRuntimeResult Execute(
        PosOrderItemFireRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        PosOpenOrderSnapshot order)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Command);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(order);
        // Because && binds tighter than ||, the last clause fails only when the user is not the
        // business owner and lacks the permission, so owners skip the permission check. IsDefault
        // is tested first so Contains is never called on a default ImmutableArray.
        if (!IsSha(bootstrap.SnapshotHash) ||
            !IsSha(request.FloorSnapshotSha256) ||
            string.IsNullOrWhiteSpace(request.BootstrapSnapshotVersion) ||
            string.IsNullOrWhiteSpace(request.FloorSnapshotVersion) ||
            bootstrap.BusinessId != request.BusinessId ||
            bootstrap.RoleVersion != request.RoleVersion ||
            !string.Equals(bootstrap.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal) ||
            bootstrap.Policy is null ||
            bootstrap.GrantedPermissions.IsDefault ||
            !bootstrap.IsBusinessOwner &&
            !bootstrap.GrantedPermissions.Contains(
                RequiredPermission,
                StringComparer.Ordinal))
        {
            // Every failed check maps to this one code, so the result does not say which field
            // mismatched.
            return Rejected(
                request,
                bootstrap,
                "runtime-snapshot-scope-mismatch");
        }
        // The descriptor's command type, contract version and engine version are fed into the hash
        // below.
        var descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.items-fired",
            1,
            "pos-order-item-fire-kernel-v1");
        // The anonymous object is serialized in declaration order, so member names, nesting and
        // order are part of the hashed text; renaming or reordering them changes the snapshot
        // version for the same inputs.
        var snapshotVersion = DeterministicPayloadV1.Create(
            JsonSerializer.Serialize(
                new
                {
                    descriptor.CommandType,
                    descriptor.CommandContractVersion,
                    descriptor.EngineVersion,
                    BootstrapSnapshot = new
                    {
                        request.BootstrapSnapshotVersion,
                        Sha256 = bootstrap.SnapshotHash
                    },
                    FloorSnapshot = new
                    {
                        request.FloorSnapshotVersion,
                        Sha256 = request.FloorSnapshotSha256
                    }
                })).Sha256Hex;
        // The computed hash, not either raw snapshot version, is the context's snapshot version.
        var context = Context(request, bootstrap.Policy, snapshotVersion);
        return new PosOrderItemFireRuntimeResult(
            context,
            PosOrderItemFireKernel.Evaluate(
                context,
                request.Command,
                order));
    }

    /// <summary>
    /// Branch id is always null, and the engine and contract identifiers are fixed strings rather
    /// than read from the descriptor.
    /// </summary>
    private static PosKernelExecutionContext Context(
        PosOrderItemFireRuntimeRequest request,
        PosKernelBusinessPolicy policy,
        string snapshotVersion) => new(
            request.BusinessId,
            null,
            request.NodeId,
            request.DeviceId,
            request.UserId,
            "pos-order-item-fire-kernel-v1",
            "pos-order-item-fire-v1",
            snapshotVersion,
            request.OperationId,
            request.IdempotencyKey,
            request.CreatedAtUtc,
            policy,
            request.UserScopeSha256,
            request.RoleVersion);

    /// <summary>
    /// No combined hash exists yet, so the floor snapshot hash stands in as the context's snapshot
    /// version; Policy may be null here when that check is what failed. The result carries only the
    /// order id, zero counts and empty lists.
    /// </summary>
    private static PosOrderItemFireRuntimeResult Rejected(
        PosOrderItemFireRuntimeRequest request,
        PosBootstrapKernelSnapshot bootstrap,
        string code) => new(
            Context(
                request,
                bootstrap.Policy,
                request.FloorSnapshotSha256),
            new PosOrderItemFireResult(
                PosOrderItemFireDisposition.Rejected,
                code,
                PosOrderItemFireRejections.Message(code),
                null,
                null,
                null,
                request.Command.OrderStableSyncId,
                0,
                0,
                [],
                [],
                null));

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; null, uppercase letters or any other length
    /// return false, so "ABCD…" of length 64 is rejected.
    /// </summary>
    private static bool IsSha(string value) =>
        value is { Length: 64 } && value.All(c => c is
            >= '0' and <= '9' or >= 'a' and <= 'f');
}

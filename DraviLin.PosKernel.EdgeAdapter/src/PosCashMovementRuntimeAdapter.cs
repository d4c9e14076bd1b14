/*
 * Turns an edge cash-movement payload and a signed shift lifecycle snapshot into a kernel command
 * and snapshot, then hands both to PosCashMovementKernel for evaluation. Evaluate builds the
 * command from the payload plus the caller's lease id and fencing epoch. It maps register,
 * authority and shift state from the signed snapshot through the private mappers. Before
 * evaluating, it seals the assembled snapshot with a hash that the kernel itself computes.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.PosKernel.EdgeAdapter;

public static class PosCashMovementRuntimeAdapter
{
    public static PosCashMovementResult Evaluate(
        PosKernelExecutionContext context,
        HybridEdgePosCashMovementPayloadV1 payload,
        PosCashShiftLifecycleSnapshotPayloadV1 signedSnapshot,
        string permissionLeaseId,
        long authorizationFencingEpoch,
        PosCashShiftStateSnapshot? currentState = null)
    {
        // context, payload and signedSnapshot must be non-null; currentState may be null.
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(signedSnapshot);

        var command = new PosCashMovementCommand(
            payload.CashShiftStableSyncId,
            payload.ExpectedCashShiftVersion,
            payload.RegisterStableSyncId,
            payload.RegisterEpoch,
            payload.Amount,
            payload.MovementType,
            payload.PaymentMethod,
            payload.Description,
            payload.AffectsCashDrawer,
            payload.CurrencyCode,
            permissionLeaseId,
            authorizationFencingEpoch);
        // The snapshot is assembled first without a real hash, so that the kernel can hash its
        // normalized form. A caller-supplied currentState takes precedence over the signed
        // snapshot's active shift. If neither is present, the state stays null.
        var provisional = new PosCashMovementSnapshot(
            string.Empty,
            MapRegister(signedSnapshot),
            MapAuthority(signedSnapshot),
            currentState ?? MapState(signedSnapshot.ActiveShift),
            signedSnapshot.HasMultipleActiveShifts,
            signedSnapshot.HasUntrustedCashMovementHistory);
        // The with-expression copies provisional and replaces only SnapshotSha256. The hash is
        // therefore computed over the record before the hash field was filled. The command must be
        // evaluated against this bound copy, not against provisional.
        var bound = provisional with
        {
            SnapshotSha256 = PosCashMovementKernel.ComputeNormalizedSnapshotSha256(provisional)
        };

        // The outcome comes entirely from the kernel; apart from the null guards, this adapter
        // makes no checks of its own.
        return PosCashMovementKernel.Evaluate(context, command, bound);
    }

    private static PosCashShiftRegisterSnapshot MapRegister(
        PosCashShiftLifecycleSnapshotPayloadV1 snapshot)
    {
        // Both this mapper and MapAuthority take business, node, device and user from the
        // snapshot's Scope, and both always set BranchId to null.
        return new PosCashShiftRegisterSnapshot(
            snapshot.Register.RegisterStableSyncId,
            snapshot.Scope.BusinessId,
            BranchId: null,
            snapshot.Scope.NodeId,
            snapshot.Scope.LocalDeviceId,
            snapshot.Scope.UserId,
            snapshot.Register.CurrencyCode,
            snapshot.Register.IsActive,
            snapshot.Register.RegisterEpoch,
            snapshot.Register.IssuedAtUtc,
            snapshot.Register.ExpiresAtUtc);
    }

    private static PosCashShiftAuthorizationLeaseSnapshot MapAuthority(
        PosCashShiftLifecycleSnapshotPayloadV1 snapshot)
    {
        return new PosCashShiftAuthorizationLeaseSnapshot(
            snapshot.Authority.SnapshotSha256,
            snapshot.Authority.LeaseId,
            snapshot.Scope.BusinessId,
            BranchId: null,
            snapshot.Scope.NodeId,
            snapshot.Scope.LocalDeviceId,
            snapshot.Scope.UserId,
            snapshot.Authority.RequiredPermission,
            snapshot.Authority.Capability,
            snapshot.Authority.CommandType,
            snapshot.Authority.EngineVersion,
            snapshot.Authority.IsRevoked,
            snapshot.Authority.FencingEpoch,
            snapshot.Authority.MinimumValidFencingEpoch,
            snapshot.Authority.IssuedAtUtc,
            snapshot.Authority.NotBeforeUtc,
            snapshot.Authority.ExpiresAtUtc);
    }

    /// <summary>
    /// Returns null when the signed snapshot has no active shift. Otherwise it copies each field
    /// one to one into the kernel's state record.
    /// </summary>
    private static PosCashShiftStateSnapshot? MapState(
        PosCashShiftLifecycleStateV1? value)
    {
        return value is null
            ? null
            : new PosCashShiftStateSnapshot(
                value.CashShiftStableSyncId,
                value.RegisterStableSyncId,
                value.Version,
                value.UserId,
                value.CurrencyCode,
                value.IsOpen,
                value.OpeningAmount,
                value.ExpectedClosingAmount,
                value.ActualClosingAmount,
                value.OpenedAtUtc,
                value.ClosedAtUtc);
    }
}

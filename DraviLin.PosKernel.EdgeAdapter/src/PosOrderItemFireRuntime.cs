/*
 * Carries a fire request's business, device and user identity, snapshot versions and hashes,
 * idempotency data and kernel command, plus the kernel's execution context and fire result.
 */
using System;
using DraviLin.Edge.Contracts;

namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosOrderItemFireRuntimeRequest(
    int BusinessId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string BootstrapSnapshotVersion,
    string FloorSnapshotVersion,
    string FloorSnapshotSha256,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderItemFireCommand Command);
/// <summary>
/// The fire result is returned together with the context it ran under.
/// </summary>
public sealed record PosOrderItemFireRuntimeResult(
    PosKernelExecutionContext Context,
    PosOrderItemFireResult Result);

/*
 * Declares two immutable records: a runtime request bundling the acquisition request, node, user,
 * operation and idempotency data with the table command, and a binding holding business scope,
 * device, role version, and bootstrap and floor snapshot versions and digests.
 */
using System;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosTableOperationalStateRuntimeRequestV2(
    HybridEdgeBundleAcquisitionRequest BundleRequest,
    string NodeId,
    string UserId,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosTableOperationalStateCommand Command);

internal sealed record HybridEdgePosTableOperationalStateRuntimeBindingV2(
    int BusinessId,
    long? BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string BootstrapSnapshotVersion,
    string BootstrapPayloadSha256,
    string FloorSnapshotVersion,
    string FloorPayloadSha256);

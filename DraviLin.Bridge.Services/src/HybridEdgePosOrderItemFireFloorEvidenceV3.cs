/*
 * Snapshot evidence pairing an open order with its generation, version, hash and principal lease
 * rotation.
 */
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderItemFireFloorEvidenceV3(
    PosOpenOrderSnapshot Order,
    string GenerationId,
    string SnapshotVersion,
    string PayloadSha256,
    HybridEdgePrincipalLeaseRotation PrincipalLeaseRotation);

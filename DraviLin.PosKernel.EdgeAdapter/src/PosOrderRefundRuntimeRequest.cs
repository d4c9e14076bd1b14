/*
 * Carries a typed refund command, its artifacts, a flag saying refund authority was verified, and
 * optional current state.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosOrderRefundRuntimeRequest(
    HybridEdgeTypedPosCommandV2 Command,
    ImmutableArray<PosOrderRefundRuntimeArtifact> Artifacts,
    bool IsRefundAuthorityVerified,
    PosOrderRefundRuntimeCurrentState? CurrentState = null)
{
    /// <summary>
    /// Replaces the record's generated ToString, so the command and artifacts are masked and the
    /// other members are left out.
    /// </summary>
    public override string ToString()
        => "PosOrderRefundRuntimeRequest { Command = [PROTECTED], Artifacts = [PROTECTED] }";
}

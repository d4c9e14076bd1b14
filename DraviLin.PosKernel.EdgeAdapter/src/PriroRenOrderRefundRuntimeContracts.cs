/*
 * Defines the request and result records for preparing an order refund intent at the edge. A
 * request carries caller identity, the order and the version it is expected to have, the items
 * chosen, artifacts and optional current state. A result pairs a disposition with a reason code
 * and a payload; the three factories attach a payload only for acceptance.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>
/// One order line picked for refund, keyed by its stable sync id; Quantity is nullable.
/// </summary>
public sealed record PosOrderRefundIntentItemSelection(
    string OrderItemStableSyncId,
    decimal? Quantity);

public enum PosOrderRefundIntentRuntimeDisposition
{
    /// <summary>
    /// Only this disposition comes with a payload when results are built through the factories
    /// below.
    /// </summary>
    Accepted,
    Rejected,
    RequiresOnline,
}

/// <summary>
/// Non-authoritative refund PREPARATION request.
///
/// Fields such as SelectionKind, UserScopeSha256, AuthorizationProofSha256 and
/// RoleVersion are supplied by the edge caller; this type does not verify them.
/// </summary>
public sealed record PosOrderRefundIntentRuntimeRequest(
    int BusinessId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string AuthorizationProofSha256,
    decimal? CancellationExcessRefundAmount,
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string Reason,
    string SelectionKind,
    ImmutableArray<PosOrderRefundIntentItemSelection> Items,
    ImmutableArray<PosOrderRefundRuntimeArtifact> Artifacts,
    PosOrderRefundRuntimeCurrentState? CurrentState = null);

public sealed record PosOrderRefundIntentRuntimeResult(
    PosOrderRefundIntentRuntimeDisposition Disposition,
    string ReasonCode,
    Edge.Contracts.Transport.HybridEdgePosOrderRefundPayloadV1? Payload)
{
    /// <summary>
    /// Uses the fixed reason code "order-refund-intent-ready" rather than a caller-supplied one.
    /// </summary>
    public static PosOrderRefundIntentRuntimeResult Accepted(
        Edge.Contracts.Transport.HybridEdgePosOrderRefundPayloadV1 payload) =>
        new(PosOrderRefundIntentRuntimeDisposition.Accepted,
            "order-refund-intent-ready",
            payload);

    /// <summary>
    /// The caller's reason becomes ReasonCode and Payload stays null, so consumers must check
    /// Disposition before reading Payload.
    /// </summary>
    public static PosOrderRefundIntentRuntimeResult Rejected(string reason) =>
        new(PosOrderRefundIntentRuntimeDisposition.Rejected, reason, null);

    /// <summary>
    /// Built the same way as Rejected and differs only in disposition.
    /// </summary>
    public static PosOrderRefundIntentRuntimeResult RequiresOnline(string reason) =>
        new(PosOrderRefundIntentRuntimeDisposition.RequiresOnline, reason, null);
}

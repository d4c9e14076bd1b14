using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Performs only the local side-effect-free PosKernel reversal exact evaluation
/// described by an accepted PaymentReversal Hybrid Edge transport envelope.
/// This does not create cash movements, persist audit/outbox/inbox records,
/// call Legacy Edge, call Cloud, or execute a command.
/// </summary>
internal sealed record HybridEdgePosPaymentReversalExactEvaluation(
    HybridEdgeCommandKernelEvidenceV2 Evidence,
    PosPaymentReversalResult KernelResult,
    PosPaymentReversalSnapshot? Snapshot,
    HybridEdgePosPaymentReversalPayloadV1 Payload,
    PosPaymentReversalTargetV2 SourceTarget,
    PosCashMovementIntent? CashMovementIntent);

/// <summary>
/// Distinct exception type so callers can tell a reversal that needs a Cloud connection apart from
/// other failures, which would otherwise surface as a generic error.
/// </summary>
internal sealed class HybridEdgePosPaymentReversalRequiresCloudException : Exception
{
    /// <summary>
    /// The message is the only payload; no inner exception or reason code is kept.
    /// </summary>
    public HybridEdgePosPaymentReversalRequiresCloudException(string message) : base(message) { }
}

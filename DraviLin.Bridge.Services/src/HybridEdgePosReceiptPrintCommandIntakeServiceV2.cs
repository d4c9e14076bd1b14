/*
 * Admits an offline receipt-print request for an order and turns the outcome into an HTTP-style
 * response. The intake service checks the request's shape and the offline allow-list, then passes
 * the request and the strategy to the shared intake core. The core calls back into the strategy's
 * EvaluateAsync, which loads the order artifact, runs the receipt-print kernel and packs the
 * canonical receipt payload into the accepted evaluation. The host adapter maps the final intake
 * result to a status code and a status path.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Determinism;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.Printing;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Outcome of one intake attempt; Reason is one of the constants below or a rejection code passed
/// through unchanged from the core.
/// </summary>
internal sealed record HybridEdgePosReceiptPrintIntakeResultV2(bool IsAccepted, string Reason, string? OperationId, string? ReceiptId, long? LocalSequence, string? ResultSha256)
{
    internal const string AcceptedReason = "edge_pos_receipt_print_command_accepted";
    internal const string InvalidReason = "edge_pos_receipt_print_command_invalid";
    internal const string RejectedReason = "edge_pos_receipt_print_command_rejected";
    internal const string UnavailableReason = "edge_pos_receipt_print_runtime_unavailable";
    internal static HybridEdgePosReceiptPrintIntakeResultV2 Accepted(string operationId, string receiptId, long localSequence, string resultSha256) => new(true, AcceptedReason, operationId, receiptId, localSequence, resultSha256);
    internal static HybridEdgePosReceiptPrintIntakeResultV2 Rejected(string reason) => new(false, reason, null, null, null, null);
}

internal sealed class HybridEdgePosReceiptPrintCommandIntakeServiceV2
{
    private ConfigurationService _config;
    private IHybridEdgePosCommandIntakeCoreV2 _core;
    private HybridEdgePosReceiptPrintAdmissionStrategyV2 _strategy;
    public HybridEdgePosReceiptPrintCommandIntakeServiceV2(ConfigurationService configurationService, IHybridEdgePosCommandIntakeCoreV2 core, HybridEdgePosReceiptPrintAdmissionStrategyV2 strategy) { _config = configurationService; _core = core; _strategy = strategy; }
    /// <summary>
    /// Checks run in this order. A wrong entity or operation type, a schema other than 1, a
    /// BranchId, a missing, default or non-UTC CreatedAtUtc, or a payload the parser refuses all
    /// give InvalidReason. A command type not allowed offline gives UnavailableReason, and only
    /// then is the core called. A core result counts as accepted only with a non-empty receipt id,
    /// a positive sequence and a 64-character hash. An Accepted kind missing any of these becomes
    /// UnavailableReason, while a Rejected kind keeps the core's own reason.
    /// </summary>
    internal async Task<HybridEdgePosReceiptPrintIntakeResultV2> TryAcceptAsync(HybridEdgeOperationIntakeRequestV2 request, LocalNodeDeviceLeaseValidationResult authenticatedLease, CancellationToken cancellationToken) { ArgumentNullException.ThrowIfNull(request); if (!Matches(request) || request.SchemaVersion != 1 || request.BranchId.HasValue || request.CreatedAtUtc is not DateTimeOffset createdAt || createdAt == default || createdAt.Offset != TimeSpan.Zero || !HybridEdgePosReceiptPrintCommandParserV2.TryParseDraft(request, out _)) return HybridEdgePosReceiptPrintIntakeResultV2.Rejected(HybridEdgePosReceiptPrintIntakeResultV2.InvalidReason); if (!_config.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed(_strategy.Descriptor.CommandType)) return HybridEdgePosReceiptPrintIntakeResultV2.Rejected(HybridEdgePosReceiptPrintIntakeResultV2.UnavailableReason); var result = await _core.TryAcceptAsync(request, authenticatedLease, _strategy, cancellationToken).ConfigureAwait(false); return result is { Kind: HybridEdgePosCommandAdmissionKindV2.Accepted, ReceiptId: { Length: > 0 } receiptId, LocalSequence: > 0 } && result.ResultSha256 is { Length:64} resultSha256 ? HybridEdgePosReceiptPrintIntakeResultV2.Accepted(request.OperationId, receiptId, result.LocalSequence.Value, resultSha256) : HybridEdgePosReceiptPrintIntakeResultV2.Rejected(result.Kind == HybridEdgePosCommandAdmissionKindV2.Rejected ? result.Reason : HybridEdgePosReceiptPrintIntakeResultV2.UnavailableReason); }
    /// <summary>
    /// Ordinal comparison is case-sensitive, so "Order" or "receipt.Print-requested" do not match.
    /// </summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request) => request.EntityType.Equals("order", StringComparison.Ordinal) && request.OperationType.Equals("receipt.print-requested", StringComparison.Ordinal);
}

internal sealed class HybridEdgePosReceiptPrintAdmissionStrategyV2 : IHybridEdgePosCommandAdmissionStrategyV2
{ private HybridEdgePosReceiptPrintArtifactProviderV2 _artifactProvider;
  /// <summary>
  /// The descriptor is looked up once, at construction; its CommandType is what the intake service
  /// checks against the offline allow-list.
  /// </summary>
  public HybridEdgePosReceiptPrintAdmissionStrategyV2(HybridEdgePosReceiptPrintArtifactProviderV2 artifactProvider) { _artifactProvider = artifactProvider; Descriptor = HybridEdgePosCommandRegistryV2.Require("receipt.print-requested", 2, "pos-receipt-print-kernel-v1"); }
  public HybridEdgePosCommandDescriptorV2 Descriptor { get; }
  /// <summary>
  /// The payload is parsed again here because the core invokes this method on its own. A missing
  /// artifact, or one whose snapshot version differs from the expected version (say snapshot 7
  /// against expected 6), asks for online handling instead of a rejection. A kernel refusal, or any
  /// missing kernel output, is a rejection that uses the kernel's code when it supplies one.
  /// </summary>
  public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(HybridEdgeOperationIntakeRequestV2 request, HybridEdgeBundleAcquisitionAuthorityBinding binding, CancellationToken cancellationToken)
  { PosReceiptPrintCommandV1? command; if (!HybridEdgePosReceiptPrintCommandParserV2.TryParseDraft(request, out command) || command is null) return HybridEdgePosCommandAdmissionEvaluationV2.Rejected("edge_pos_receipt_print_command_invalid"); var artifact = await _artifactProvider.AcquireAsync(binding, command.OrderStableSyncId, command.ExpectedOrderVersion, cancellationToken).ConfigureAwait(false); if (artifact is null || artifact.Snapshot.Version != command.ExpectedOrderVersion) return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline("edge_pos_receipt_print_runtime_unavailable"); PosReceiptPrintResultV1 result = PosReceiptPrintKernelV1.Evaluate(CreateContext(binding, request), command, artifact.Snapshot); if (!result.IsAccepted || result.CanonicalReceiptPayloadJson is null || result.KernelInputSha256 is null || result.DeterministicResultSha256 is null) return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(result.RejectionCode ?? "edge_pos_receipt_print_command_rejected");
  // The receipt payload's UTF-8 bytes are hashed into the intent and then wiped in the finally
  // block, after the evaluation is built.
  var buffer = Encoding.UTF8.GetBytes(result.CanonicalReceiptPayloadJson); try { var intent = new HybridEdgePosReceiptPrintRequestedPayloadV2(command.ExpectedOrderVersion, artifact.Snapshot.SnapshotSha256, command.OrderStableSyncId, artifact.PaymentTransitionJson, artifact.PaymentTransitionSha256, result.CanonicalReceiptPayloadJson, CanonicalJsonV1.ComputeSha256Hex(buffer), artifact.OperationalTailJson, artifact.OperationalTailSha256, artifact.PrepaymentWitnessJson, artifact.PrepaymentWitnessSha256).CreateCanonicalJsonUtf8();
    return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(new(binding.BusinessId,binding.NodeId,binding.DeviceId,binding.UserId,binding.UserScopeSha256,binding.RoleVersion,command.OrderStableSyncId,command.ExpectedOrderVersion,intent,result.KernelInputSha256,result.DeterministicResultSha256,artifact.Pins,null, PosOperationBoundPrintIntentPlannerV1.FromKernelSideEffects(request.OperationId, Descriptor.CommandType, result.SideEffectIntents, result.CanonicalReceiptPayloadJson))); }
    finally { CryptographicOperations.ZeroMemory(buffer); } }
  /// <summary>
  /// Reads CreatedAtUtc!.Value, which throws InvalidOperationException when it is null;
  /// TryAcceptAsync rejects such requests before the core runs.
  /// </summary>
  private static PosKernelExecutionContext CreateContext(HybridEdgeBundleAcquisitionAuthorityBinding binding, HybridEdgeOperationIntakeRequestV2 request) => new(binding.BusinessId,null,binding.NodeId,binding.DeviceId,binding.UserId,"pos-receipt-print-kernel-v1","pos-receipt-print-request-v1","signed-floor-v3-payment-overlay-v1",request.OperationId,request.IdempotencyKey,request.CreatedAtUtc!.Value,new(true,true,true,true,true,true,"TRY",10m,false,true,false),binding.UserScopeSha256,binding.RoleVersion);
}

internal sealed record HybridEdgePosReceiptPrintHostResponseV2(int StatusCode, string ReasonPhrase, bool Accepted, bool Terminal, string Reason, string? OperationId, string? ReceiptId, long? LocalSequence, string? ResultSha256, string? StatusPath);
/// <summary>
/// Accepted maps to 202 and InvalidReason to 400; every other reason maps to 503, kernel rejection
/// codes included, and Terminal is always false. The status path is built only from a non-empty
/// receipt id and is escaped so that characters such as '/' cannot alter it, so rejected results
/// carry none.
/// </summary>
internal static class HybridEdgePosReceiptPrintHostAdapterV2 { internal static HybridEdgePosReceiptPrintHostResponseV2 CreateResponse(HybridEdgePosReceiptPrintIntakeResultV2 result) => new(result.IsAccepted?202:result.Reason==HybridEdgePosReceiptPrintIntakeResultV2.InvalidReason?400:503,result.IsAccepted?"Accepted":result.Reason==HybridEdgePosReceiptPrintIntakeResultV2.InvalidReason?"Bad Request":"Service Unavailable",result.IsAccepted,false,result.Reason,result.OperationId,result.ReceiptId,result.LocalSequence,result.ResultSha256,result.ReceiptId is {Length:>0} receiptId?$"/local-node/hybrid-edge/commands/{Uri.EscapeDataString(receiptId)}/status":null); }

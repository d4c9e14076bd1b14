/*
 * Immutable records carry a request to arm a fault for one operation at a named stage with a
 * lifetime in seconds, the arm result with armed and expiry times, a hashed observation of a cloud
 * dispatch response, and a status snapshot of the fault control.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record S2LiveFaultArmRequest(
  string SchemaVersion,
  string ControlRequestId,
  string OperationId,
  string IdempotencyKeySha256,
  string OperationIdempotencyFingerprintSha256,
  string Stage,
  int TtlSeconds);

internal sealed record S2LiveFaultArmResult(
  string ControlRequestId,
  string OperationId,
  string OperationIdempotencyFingerprintSha256,
  DateTimeOffset ArmedAtUtc,
  DateTimeOffset ExpiresAtUtc);

internal sealed record S2LiveCloudResponseObservation(
  string OperationId,
  string IdempotencyKeySha256,
  string AttemptId,
  string RequestSha256,
  string ResponseSha256,
  HybridEdgeCommandDispatchResponseDispositionV2 Disposition,
  string? CloudReceiptId,
  string? ServerWatermark,
  object Authority);

internal sealed record S2LiveFaultControlStatus(
  bool Enabled,
  string State,
  object Process,
  string Endpoint,
  string? OperationIdempotencyFingerprintSha256,
  string? Stage,
  DateTimeOffset? ArmedAtUtc,
  DateTimeOffset? ExpiresAtUtc,
  string LastReceiptPath)
{
  /// <summary>
  /// Builds a status with nothing armed: State is "idle" when enabled and "disabled" otherwise,
  /// while fingerprint, stage and both timestamps stay null.
  /// </summary>
  internal static S2LiveFaultControlStatus DisabledOrIdle(
    bool enabled,
    object process,
    string endpoint,
    string lastReceiptPath)
  {
    return new S2LiveFaultControlStatus(
      enabled,
      enabled ? "idle" : "disabled",
      process,
      endpoint,
      null,
      null,
      null,
      null,
      lastReceiptPath);
  }
}

using System;

namespace DraviLin.Bridge.Services;

/// <summary>Materialized immutable projection overlay row (v1).</summary>
internal sealed record HybridEdgeExternalOrderProjectionReadOverlayV1(
    Guid ProjectionId,
    Guid OperationId,
    int BusinessId,
    string NodeId,
    string Channel,
    string ExternalOperationId,
    Guid OrderStableSyncId,
    long OrderVersion,
    string CanonicalGraphSha256,
    string CanonicalEnvelopeSha256,
    DateTimeOffset CommittedAtUtc,
    DateTimeOffset AppliedAtUtc,
    byte[] CanonicalGraphUtf8)
{
    /// <summary>Redact graph bytes from logs/debug output.</summary>
    public override string ToString()
        => $"{nameof(HybridEdgeExternalOrderProjectionReadOverlayV1)} {{ " +
           $"OrderVersion = {OrderVersion}, Graph = [PROTECTED] }}";
}

/// <summary>Outcome of applying one verifier-admitted local projection commit.</summary>
internal sealed record HybridEdgeExternalOrderProjectionApplyResultV1(
    HybridEdgeExternalOrderProjectionApplyDispositionV1 Disposition,
    Guid ProjectionId,
    Guid OperationId,
    Guid OrderStableSyncId,
    long OrderVersion,
    string CanonicalGraphSha256,
    string CanonicalEnvelopeSha256,
    DateTimeOffset AppliedAtUtc);

namespace DraviLin.Bridge.Services;

/// <summary>
/// Proves ownership of one claimed dispatch attempt. The journal keeps only the SHA-256 of the
/// claim token, so the token itself lives only in this handle.
/// </summary>
internal sealed record HybridEdgeCommandDispatchHandle(
    string AttemptId,
    string DispatcherId,
    string ClaimToken)
{
    public override string ToString() =>
        $"{nameof(HybridEdgeCommandDispatchHandle)} {{ AttemptId = {AttemptId}, Claim = [REDACTED] }}";
}

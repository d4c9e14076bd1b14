using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// A register-open authority that one accepted Open already used, with the scope it was admitted
/// under.
/// </summary>
internal sealed record HybridEdgeConsumedRegisterOpenAuthorityV1(
    Guid AuthorityId,
    string PayloadSha256,
    FullOfflineRegisterOpenAuthorityScopeV1 AdmissionScope,
    string OperationId)
{
    /// <summary>
    /// Scope values are hidden from logs.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeConsumedRegisterOpenAuthorityV1)} {{ Scope = [REDACTED] }}";
}

namespace DraviLin.Bridge.Services;

/// <summary>
/// A principal lease that the cloud rotated while serving a request: the replacement token, its
/// expiry and the trusted time at which the rotation was observed. Callers carry it forward so the
/// next request sends the credential actually in force.
/// </summary>
internal sealed record HybridEdgePrincipalLeaseRotation(
    string Token,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset TrustedNowUtc)
{
    public override string ToString() =>
        $"HybridEdgePrincipalLeaseRotation {{ Token = [REDACTED], ExpiresAtUtc = {ExpiresAtUtc:O}, TrustedNowUtc = {TrustedNowUtc:O} }}";
}

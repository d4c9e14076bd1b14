namespace DraviLin.Bridge.Services;

/// <summary>
/// What the cloud answered to a full-offline shift authority request: the issued signed envelope,
/// an unreachable cloud, or a rejection with its reason code.
/// </summary>
internal sealed record HybridEdgeFullOfflineShiftAuthorityCloudRequestResultV1(
    HybridEdgeFullOfflineShiftAuthorityCloudRequestKindV1 Kind,
    byte[]? EnvelopeUtf8,
    string? ReasonCode)
{
    internal static HybridEdgeFullOfflineShiftAuthorityCloudRequestResultV1 Issued(byte[] envelopeUtf8) =>
        new(HybridEdgeFullOfflineShiftAuthorityCloudRequestKindV1.Issued,
            envelopeUtf8 ?? throw new ArgumentNullException(nameof(envelopeUtf8)),
            null);

    internal static HybridEdgeFullOfflineShiftAuthorityCloudRequestResultV1 Unreachable() =>
        new(HybridEdgeFullOfflineShiftAuthorityCloudRequestKindV1.Unreachable, null, null);

    internal static HybridEdgeFullOfflineShiftAuthorityCloudRequestResultV1 Rejected(string reasonCode) =>
        new(HybridEdgeFullOfflineShiftAuthorityCloudRequestKindV1.Rejected, null, reasonCode);

    public override string ToString() =>
        $"HybridEdgeFullOfflineShiftAuthorityCloudRequestResultV1 {{ Kind = {Kind}, Envelope = [REDACTED], ReasonCode = {ReasonCode} }}";
}

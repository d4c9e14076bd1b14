using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Response is non-null only for the Verified kind; Uncertain always carries null.
/// </summary>
internal sealed record HybridEdgeCommandStatusInquiryCloudResultV2(
    HybridEdgeCommandStatusInquiryCloudResultKindV2 Kind,
    string Reason,
    HybridEdgeVerifiedCommandStatusInquiryResponseV2? Response)
{
    internal static HybridEdgeCommandStatusInquiryCloudResultV2 Verified(
        HybridEdgeVerifiedCommandStatusInquiryResponseV2 response) => new(
            HybridEdgeCommandStatusInquiryCloudResultKindV2.Verified,
            "edge_v2_status_inquiry_response_verified",
            response);

    internal static HybridEdgeCommandStatusInquiryCloudResultV2 Uncertain(
        string reason) => new(
            HybridEdgeCommandStatusInquiryCloudResultKindV2.Uncertain,
            reason,
            null);

    /// <summary>
    /// Evidence is kept out of the string form so that logging a result never writes the response
    /// or signature.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeCommandStatusInquiryCloudResultV2)} {{ " +
        $"Kind = {Kind}, Reason = {Reason}, Evidence = [PROTECTED] }}";
}

internal sealed class HybridEdgeVerifiedCommandStatusInquiryResponseV2
{
    /// <summary>
    /// The only way to build this type is from a VerificationSeal, so each instance comes from the
    /// client's verification path.
    /// </summary>
    private HybridEdgeVerifiedCommandStatusInquiryResponseV2(
        HybridEdgeCommandStatusInquiryCloudClientV2.VerificationSeal seal)
    {
        ArgumentNullException.ThrowIfNull(seal);
        Response = seal.Response;
        CanonicalResponseBody = seal.CanonicalResponseBody;
        ResponseSha256 = seal.ResponseSha256;
        SigningKeyId = seal.SigningKeyId;
        Signature = seal.Signature;
    }

    internal HybridEdgeCommandStatusInquiryResponseV2 Response { get; }
    internal ImmutableArray<byte> CanonicalResponseBody { get; }
    internal string ResponseSha256 { get; }
    internal string SigningKeyId { get; }
    internal string Signature { get; }
    internal string InquiryRequestSha256 => Response.InquiryRequestSha256;

    internal static HybridEdgeVerifiedCommandStatusInquiryResponseV2
        CreateFromVerificationSeal(
            HybridEdgeCommandStatusInquiryCloudClientV2.VerificationSeal seal) =>
        new(seal);

    public override string ToString() =>
        $"{nameof(HybridEdgeVerifiedCommandStatusInquiryResponseV2)} {{ " +
        $"Disposition = {Response.Disposition}, Evidence = [PROTECTED] }}";
}

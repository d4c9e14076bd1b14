using System.Net;
using System.Security.Cryptography;
using System.Text;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Tests.Bridge.Admission;

/// <summary>
/// The cloud's side of the operation admission key registration, as a test's own answer to a
/// <see cref="PairedLocalNode"/>: a challenge signed with the trusted key for the paired device and
/// the cloud's bridge token, and an activation receipt signed over the exact key proof request.
/// </summary>
internal static class AdmissionCloud
{
    internal static (HttpStatusCode Status, object? Body)? Answer(PairedLocalNode node, LoopbackCloudRequest request) =>
        request.Path switch
        {
            HybridEdgeOperationAdmissionKeyRegistrationCloudClientV3.ChallengePath => (HttpStatusCode.OK, IssueChallenge(node)),
            HybridEdgeOperationAdmissionKeyRegistrationCloudClientV3.RegistrationPath => (HttpStatusCode.OK, IssueReceipt(node, request)),
            _ => null,
        };

    private static byte[] IssueChallenge(PairedLocalNode node)
    {
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        return HybridEdgeOperationAdmissionKeyRegistrationChallengeV3.Issue(
            PairedLocalNode.BusinessId, node.NodeId, PairedLocalNode.CloudDeviceId, PairedLocalNode.WriterBridgeTokenId, 1,
            Guid.NewGuid(), Guid.NewGuid(), Base64Url(RandomNumberGenerator.GetBytes(32)),
            issuedAt, issuedAt, issuedAt.AddMinutes(5), node.Host.TrustKey).GetCanonicalJsonUtf8();
    }

    private static byte[] IssueReceipt(PairedLocalNode node, LoopbackCloudRequest request)
    {
        var proof = HybridEdgeOperationAdmissionKeyProofRequestV3.ParseAndVerify(
            Encoding.UTF8.GetBytes(request.Body.GetRawText()), node.Host.TrustKey);
        var floor = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        return HybridEdgeOperationAdmissionKeyActivationReceiptV3.Issue(
            proof, Guid.NewGuid().ToString("D"), Base64Url(RandomNumberGenerator.GetBytes(32)),
            floor, floor, floor.AddDays(7), node.Host.TrustKey).GetCanonicalJsonUtf8();
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

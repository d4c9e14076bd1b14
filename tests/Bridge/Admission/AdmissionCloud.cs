using System.Net;
using System.Text;
using DraviLin.Bridge.Services;
using DraviLin.Cloud.StandIn;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Tests.Bridge.Admission;

/// <summary>
/// The cloud's side of the operation admission key registration, as a test's own answer to a
/// <see cref="PairedLocalNode"/>: a challenge signed with the trusted key for the paired device and
/// the cloud's bridge token, and an activation receipt signed over the exact key proof request,
/// with the stand-in's signing code.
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

    private static byte[] IssueChallenge(PairedLocalNode node) => AdmissionRoutes.IssueChallenge(
        node.Host.TrustKey, PairedLocalNode.BusinessId, node.NodeId, PairedLocalNode.CloudDeviceId, PairedLocalNode.WriterBridgeTokenId, 1);

    private static byte[] IssueReceipt(PairedLocalNode node, LoopbackCloudRequest request) => AdmissionRoutes.IssueReceipt(
        node.Host.TrustKey,
        HybridEdgeOperationAdmissionKeyProofRequestV3.ParseAndVerify(Encoding.UTF8.GetBytes(request.Body.GetRawText()), node.Host.TrustKey));
}

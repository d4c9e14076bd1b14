/*
 * Provisions a staff credential onto a paired terminal and signs the staff member in through the
 * local-node offline routes. Each test starts a node against a loopback cloud, pairs a terminal,
 * and serves a bootstrap bundle naming the identifier's SHA-256. It then posts a provision proof
 * signed with the node's trust key before any login. The same identifier and password feed the
 * proof, the bundle and each login, and `Reason` reads the refusal code from either body shape.
 */
using System.Net;
using System.Net.Http;
using DraviLin.Cloud.StandIn;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Tests.Bridge.Pairing;

/// <summary>
/// Staff sign-in on a paired terminal while the cloud is away: a cloud-signed credential is
/// provisioned onto the device, the staff member signs in with it, and a suspended session keeps
/// every route shut but the ones that let the staff member back in.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class OfflineSignInTests
{
    /// <summary>
    /// `ProvisionProof` signs this identifier into the proof, `Bootstrap` hashes it, and `Login`
    /// sends it, so all three must stay in step.
    /// </summary>
    private const string Identifier = "ayse";
    private const string Password = "kasa-sifresi-1";

    [Fact]
    public async Task AStaffMemberProvisionedOnTheTerminalSignsInOfflineWithTheirPassword()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        node.Serve("pos-bootstrap-v1", Bootstrap(terminal), terminal);
        // The proof is kept so the second provision can resend the exact same proof and be refused
        // as replayed.
        var proof = ProvisionProof(node, terminal);

        var provisioned = await Provision(node, terminal, proof);
        var replayed = await Provision(node, terminal, proof);
        // The wrong password is tried first, so the next login shows that one failed attempt does
        // not stop the right password from succeeding.
        var wrongPassword = await Login(node, terminal, "yanlis-sifre");
        var signedIn = await Login(node, terminal, Password);

        Assert.Equal(HttpStatusCode.OK, provisioned.Status);
        Assert.Equal((HttpStatusCode.Forbidden, "offline_provision_proof_replayed"), (replayed.Status, Reason(replayed)));
        Assert.Equal((HttpStatusCode.Forbidden, "offline_password_invalid"), (wrongPassword.Status, Reason(wrongPassword)));
        Assert.Equal(HttpStatusCode.OK, signedIn.Status);
        Assert.Equal(Identifier, signedIn.Body.GetProperty("session").GetProperty("username").GetString());
        // The session's user is the one whose principal lease paired the terminal, compared in "D"
        // format.
        Assert.Equal(terminal.UserId.ToString("D"), signedIn.Body.GetProperty("session").GetProperty("userId").GetString());
    }

    [Fact]
    public async Task ASuspendedSessionShutsTheTerminalUntilTheStaffMemberSignsInAgain()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        node.Serve("pos-bootstrap-v1", Bootstrap(terminal), terminal);
        // Provisioning and the first login must succeed first, so the suspension below acts on a
        // signed-in session.
        Assert.Equal(HttpStatusCode.OK, (await Provision(node, terminal, ProvisionProof(node, terminal))).Status);
        Assert.Equal(HttpStatusCode.OK, (await Login(node, terminal, Password)).Status);

        var suspended = await node.SendAsync(HttpMethod.Post, HybridEdgeOfflineUserAuthenticationV1.SuspendPath, terminal);
        // An ordinary bundle read serves as the probe: after the suspend it must be refused with
        // `offline_user_suspended`. The login route stays open and reopens it.
        var shut = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-bootstrap", terminal);
        var signedInAgain = await Login(node, terminal, Password);
        var open = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-bootstrap", terminal);

        Assert.Equal(HttpStatusCode.OK, suspended.Status);
        Assert.Equal((HttpStatusCode.Forbidden, "offline_user_suspended"), (shut.Status, Reason(shut)));
        Assert.Equal(HttpStatusCode.OK, signedInAgain.Status);
        Assert.Equal(HttpStatusCode.OK, open.Status);
    }

    private static System.Text.Json.JsonElement Bootstrap(LocalNodeTerminal terminal)
        => PosBundlePayloads.Bootstrap(
            terminal, HybridEdgeOfflineUserVerifierKdfV1.ComputeIdentifierSha256(Identifier), true, false, []);

    /// <summary>
    /// The short-lived proof the cloud signs to put the user's password verifier onto this device.
    /// </summary>
    private static string ProvisionProof(PairedLocalNode node, LocalNodeTerminal terminal)
        => OfflineAuthRoutes.SignProvisionProof(
            node.Host.TrustKey, PairedLocalNode.BusinessId, node.NodeId, terminal.DeviceId, terminal.UserId,
            PairedLocalNode.RoleVersion, "Kasiyer", Identifier, Password, "Ayşe Kaya");

    /// <summary>
    /// The proof string travels nested as `proof.canonicalEnvelopeBase64`.
    /// </summary>
    private static Task<(HttpStatusCode Status, System.Text.Json.JsonElement Body)> Provision(
        PairedLocalNode node, LocalNodeTerminal terminal, string proof)
        => node.SendAsync(
            HttpMethod.Post,
            HybridEdgeOfflineUserAuthenticationV1.ProvisionPath,
            terminal,
            new { proof = new { canonicalEnvelopeBase64 = proof } });

    private static Task<(HttpStatusCode Status, System.Text.Json.JsonElement Body)> Login(
        PairedLocalNode node, LocalNodeTerminal terminal, string password)
        => node.SendAsync(
            HttpMethod.Post,
            HybridEdgeOfflineUserAuthenticationV1.LoginPath,
            terminal,
            new { identifier = Identifier, password });

    /// <summary>
    /// Refusals carry `denyReason` or `reason`. When neither is present, or the body is empty and
    /// so default, `GetProperty` throws and fails the test.
    /// </summary>
    private static string? Reason((HttpStatusCode Status, System.Text.Json.JsonElement Body) answer)
        => answer.Body.TryGetProperty("denyReason", out var denyReason)
            ? denyReason.GetString()
            : answer.Body.GetProperty("reason").GetString();
}

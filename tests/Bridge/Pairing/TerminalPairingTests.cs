/*
 * Drives the pairing and device-lease endpoints of a started local node over HTTP. A terminal
 * opens a session to get a display code, then completes it with that code in the body and a
 * pairing proof in a header; the fake cloud checks the proof. The tests cover a wrong code, a
 * proof the cloud never issued, a reused code, refusal after repeated failures, and a renewal that
 * replaces the old access token.
 */
using System.Net;
using System.Net.Http;

namespace DraviLin.Tests.Bridge.Pairing;

/// <summary>
/// A POS terminal's way into the local node: a pairing session completed with its code and the
/// cloud's identity proof gives the device lease, which the terminal renews with its token.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class TerminalPairingTests
{
    /// <summary>
    /// CompleteAsync sends this header on every attempt, carrying whatever proof string it is
    /// given.
    /// </summary>
    private const string ProofHeader = "X-Local-Node-Pairing-Proof";

    [Fact]
    public async Task ATerminalPairsWithTheSessionCodeAndAProofTheCloudVouchesFor()
    {
        await using var node = await PairedLocalNode.StartAsync();
        // The proof is issued for the same device id that CompleteAsync always sends, so the
        // cloud's check can match it.
        var (proof, userId) = node.IssuePairingProof("pos-terminal-1");
        var code = await OpenSessionAsync(node);

        // Uses whichever of the two fixed codes differs from the real one, so this attempt is
        // wrong even if the session happened to draw one of them.
        var wrongCode = await CompleteAsync(node, code == "AAAAAAAA" ? "BBBBBBBB" : "AAAAAAAA", proof);
        // A fresh session's real code paired with a bogus proof tests the proof check apart from
        // the code check.
        var rejected = await CompleteAsync(node, await OpenSessionAsync(node), "not-a-proof-the-cloud-issued");
        var paired = await CompleteAsync(node, code, proof);
        // A newly issued, valid proof on the code that already paired shows that a code completes
        // only once.
        var reused = await CompleteAsync(node, code, node.IssuePairingProof("pos-terminal-1").Proof);
        // The lease is built by hand from the completion answer, so the bundle read below proves
        // that the token returned by pairing works.
        var terminal = new LocalNodeTerminal("pos-terminal-1", userId, paired.Body.GetProperty("accessToken").GetString()!);
        node.Serve("pos-catalog-v1", new { products = Array.Empty<string>() }, terminal);
        var bundle = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-catalog", terminal);

        Assert.Equal((HttpStatusCode.Forbidden, "pairing_code_invalid"), (wrongCode.Status, Reason(wrongCode)));
        Assert.Equal((HttpStatusCode.Forbidden, "identity_proof_rejected"), (rejected.Status, Reason(rejected)));
        Assert.Equal(HttpStatusCode.OK, paired.Status);
        Assert.Equal("pos-terminal-1", paired.Body.GetProperty("deviceId").GetString());
        Assert.Equal((HttpStatusCode.Forbidden, "pairing_code_invalid"), (reused.Status, Reason(reused)));
        Assert.Equal(HttpStatusCode.OK, bundle.Status);
        // The cloud was asked with the Bridge's device token, for this node's session and device.
        var validation = node.Cloud.To(PairedLocalNode.PairingProofValidatePath).Last();
        Assert.False(string.IsNullOrEmpty(validation.DeviceToken));
        Assert.Equal(node.NodeId, validation.Body.GetProperty("nodeId").GetString());
        Assert.Equal("pos-terminal-1", validation.Body.GetProperty("deviceId").GetString());
    }

    [Fact]
    public async Task RepeatedFailedCompletionsFromOneAddressAreRefusedForAWhile()
    {
        await using var node = await PairedLocalNode.StartAsync();
        // Five failed completions come from the test's one client address, all with a fixed code
        // and no real proof.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await CompleteAsync(node, "AAAAAAAA", "no-proof")).Status);
        }

        var (proof, _) = node.IssuePairingProof("pos-terminal-1");
        // Both the code and the proof are valid here, so the refusal can only be put down to the
        // earlier failures.
        var limited = await CompleteAsync(node, await OpenSessionAsync(node), proof);

        Assert.Equal((HttpStatusCode.TooManyRequests, "pairing_rate_limited"), (limited.Status, Reason(limited)));
    }

    [Fact]
    public async Task ATerminalRenewsItsLeaseAndTheReplacedTokenNoLongerWorks()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        node.Serve("pos-catalog-v1", new { products = Array.Empty<string>() }, terminal);

        // The current access token authorizes its own renewal, and the answer carries a new token.
        var renewal = await node.SendAsync(HttpMethod.Post, "/local-node/device-lease/renew", terminal);
        var renewed = terminal with { AccessToken = renewal.Body.GetProperty("accessToken").GetString()! };
        var withRenewed = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-catalog", renewed);
        // The replaced token is tried for both a bundle read and a second renewal, so the test
        // shows it can neither read nor renew again.
        var withReplaced = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-catalog", terminal);
        var renewReplaced = await node.SendAsync(HttpMethod.Post, "/local-node/device-lease/renew", terminal);

        Assert.Equal(HttpStatusCode.OK, renewal.Status);
        Assert.NotEqual(terminal.AccessToken, renewed.AccessToken);
        // The new lease must run more than eleven hours from now.
        Assert.True(renewal.Body.GetProperty("leaseExpiresAtUtc").GetDateTimeOffset() > DateTimeOffset.UtcNow.AddHours(11));
        Assert.Equal(HttpStatusCode.OK, withRenewed.Status);
        Assert.Equal((HttpStatusCode.Forbidden, "invalid_token"), (withReplaced.Status, Reason(withReplaced)));
        Assert.Equal((HttpStatusCode.Forbidden, "invalid_token"), (renewReplaced.Status, Reason(renewReplaced)));
    }

    /// <summary>
    /// Opens a pairing session without a lease and returns its display code. The test fails here
    /// unless the node answers 200.
    /// </summary>
    private static async Task<string> OpenSessionAsync(PairedLocalNode node)
    {
        var (status, session) = await node.SendAsync(HttpMethod.Post, "/local-node/pairing/sessions", null);
        Assert.Equal(HttpStatusCode.OK, status);
        return session.GetProperty("displayCode").GetString()!;
    }

    /// <summary>
    /// Sends an unleased completion for the fixed device pos-terminal-1, with the code in the JSON
    /// body and the proof in the header.
    /// </summary>
    private static Task<(HttpStatusCode Status, System.Text.Json.JsonElement Body)> CompleteAsync(
        PairedLocalNode node, string code, string proof)
        => node.SendAsync(
            HttpMethod.Post,
            "/local-node/pairing/complete",
            null,
            new { pairingCode = code, deviceId = "pos-terminal-1", displayName = "Kasa 1" },
            (ProofHeader, proof));

    /// <summary>
    /// GetProperty throws if denyReason is absent, so this is used only on answers expected to be
    /// denials.
    /// </summary>
    private static string? Reason((HttpStatusCode Status, System.Text.Json.JsonElement Body) answer)
        => answer.Body.GetProperty("denyReason").GetString();
}

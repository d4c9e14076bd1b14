/*
 * Each test starts its own paired node, leases a terminal and has the stub cloud serve a signed
 * bundle. The test then reads that bundle through /local-node/bundles/{name}, the bundle type
 * without its "-v1" suffix. The happy path reads once online and once after the cloud stub is
 * disposed, so the second answer can only come from the node's cache. The remaining tests cover
 * refusals: no lease, a bundle signed for another user, a tampered signature, a bundle older than
 * its stale limit, and one the cloud never served.
 */
using System.Net;
using System.Net.Http;
using System.Text;

namespace DraviLin.Tests.Bridge.Reads;

/// <summary>
/// The signed bundles a terminal reads through the local node: the cloud's copy, verified and
/// cached, so the terminal keeps reading it while the cloud is away.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class BundleReadTests
{
    /// <summary>
    /// Each row pairs a bundle type with its route, which drops the "-v1" suffix.
    /// </summary>
    [Theory]
    [InlineData("pos-bootstrap-v1", "/local-node/bundles/pos-bootstrap")]
    [InlineData("pos-catalog-v1", "/local-node/bundles/pos-catalog")]
    [InlineData("pos-payment-policy-v1", "/local-node/bundles/pos-payment-policy")]
    [InlineData("pos-payment-open-orders-v1", "/local-node/bundles/pos-payment-open-orders")]
    public async Task ATerminalReadsTheSignedBundleAndKeepsReadingItWhileTheCloudIsAway(string bundleType, string path)
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        // Serve signs the payload for this terminal's user, so its user scope matches the reading
        // lease.
        node.Serve(bundleType, new { products = new[] { "tea" } }, terminal);

        var online = await node.SendAsync(HttpMethod.Get, path, terminal);
        // After the cloud stub is disposed, the second read can be answered only from what the
        // node cached on the first.
        await node.Cloud.DisposeAsync();
        var offline = await node.SendAsync(HttpMethod.Get, path, terminal);

        Assert.Equal(HttpStatusCode.OK, online.Status);
        Assert.Equal(bundleType, online.Body.GetProperty("manifest").GetProperty("bundleType").GetString());
        // The payload comes back as base64 of its canonical JSON, which is compact and keeps the
        // served structure.
        Assert.Equal(
            "{\"products\":[\"tea\"]}",
            Encoding.UTF8.GetString(Convert.FromBase64String(online.Body.GetProperty("payloadCanonicalJsonBase64").GetString()!)));
        Assert.Equal(HttpStatusCode.OK, offline.Status);
        // An equal payloadSha256 shows the offline answer carries the same payload bytes as the
        // online one.
        Assert.Equal(online.Body.GetProperty("payloadSha256").GetString(), offline.Body.GetProperty("payloadSha256").GetString());
    }

    [Fact]
    public async Task ABundleIsReadOnlyWithADeviceLease()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        node.Serve("pos-catalog-v1", new { products = Array.Empty<string>() }, terminal);

        // A null lease sends no device lease, and the read is answered 401 before any bundle is
        // looked at.
        var answer = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-catalog", null);

        Assert.Equal(HttpStatusCode.Unauthorized, answer.Status);
    }

    [Fact]
    public async Task ABundleSignedForAnotherUserIsNotServed()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var colleague = await node.LeaseAsync("pos-terminal-2");
        // The bundle is signed for the colleague's user scope, so the terminal's read finds none
        // that matches. The test checks only that the answer isn't OK and carries no manifest, not
        // a specific status.
        node.Serve("pos-catalog-v1", new { products = Array.Empty<string>() }, colleague);

        var answer = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-catalog", terminal);

        Assert.NotEqual(HttpStatusCode.OK, answer.Status);
        Assert.False(answer.Body.TryGetProperty("manifest", out _));
    }

    [Fact]
    public async Task ABundleWhoseSignatureDoesNotVerifyIsNotServed()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var signed = node.Serve("pos-catalog-v1", new { products = Array.Empty<string>() }, terminal);
        // The served bytes are this array: one character of the signature changes in transit.
        var at = Encoding.UTF8.GetString(signed).IndexOf("\"signatureBase64Url\":\"", StringComparison.Ordinal) + 22;
        signed[at] = signed[at] == (byte)'A' ? (byte)'B' : (byte)'A';

        var answer = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-catalog", terminal);

        Assert.NotEqual(HttpStatusCode.OK, answer.Status);
        Assert.False(answer.Body.TryGetProperty("manifest", out _));
    }

    [Fact]
    public async Task ABundlePastItsStaleLimitIsNotServed()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        // A bundle captured two hours ago is past its stale limit and is answered 503 rather than
        // served.
        node.Serve("pos-catalog-v1", new { products = Array.Empty<string>() }, terminal, age: TimeSpan.FromHours(2));

        var answer = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-catalog", terminal);

        Assert.Equal(HttpStatusCode.ServiceUnavailable, answer.Status);
        Assert.False(answer.Body.TryGetProperty("manifest", out _));
    }

    [Fact]
    public async Task ABundleTheCloudNeverGaveIsUnavailable()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();

        // Nothing was served for pos-payment-open-orders, so the node has no copy, and it answers
        // 503 with edge_bundle_cloud_not_found.
        var answer = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-payment-open-orders", terminal);

        Assert.Equal(HttpStatusCode.ServiceUnavailable, answer.Status);
        Assert.Equal("edge_bundle_cloud_not_found", answer.Body.GetProperty("error").GetString());
    }
}

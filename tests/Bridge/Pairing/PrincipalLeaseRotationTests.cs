/*
 * Checks that a principal lease renewal sent on a cloud bundle answer ends up in the terminal's
 * paired device lease. A terminal reads the catalog bundle while the fake cloud adds renewal
 * headers to that bundle's path. The lease service, asked with the same access token, must then
 * report the renewed token and expiry.
 */
using System.Net;
using System.Net.Http;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Pairing;

/// <summary>
/// The cloud renews a terminal user's principal lease with a bundle answer; the paired lease keeps
/// the renewed one from then on.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class PrincipalLeaseRotationTests
{
    [Fact]
    public async Task ThePairedLeaseKeepsThePrincipalLeaseTheCloudRenewsWithABundle()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        node.Serve("pos-catalog-v1", new { products = Array.Empty<string>() }, terminal);
        Assert.True(EdgeBundleRouteSegments.TryGetCurrentRouteSegment("pos-catalog-v1", out var segment));
        var renewed = "renewed." + Guid.NewGuid().ToString("N") + "." + Guid.NewGuid().ToString("N");
        // Cut to whole seconds so the equality check below does not depend on sub-second digits
        // surviving the header and the lease store.
        var renewedUntil = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.AddHours(10).ToUnixTimeSeconds());
        // The headers are keyed by the cloud path for this bundle's current route segment, so only
        // the bundle answer carries them.
        node.Cloud.ResponseHeaders[HybridEdgeBundleCloudFetcher.BundlePathPrefix + segment] =
        [
            (HybridEdgeTransportHeaders.PrincipalLeaseRenewal, renewed),
            (HybridEdgeTransportHeaders.PrincipalLeaseRenewalExpiresAt, renewedUntil.ToString("O")),
        ];

        var read = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-catalog", terminal);
        var lease = await node.Services.GetRequiredService<LocalNodeDeviceLeaseService>()
            .ValidateAccessTokenAsync(terminal.AccessToken, CancellationToken.None);

        Assert.Equal(HttpStatusCode.OK, read.Status);
        Assert.Equal(renewed, lease.PrincipalLeaseToken);
        Assert.Equal(renewedUntil, lease.PrincipalLeaseExpiresAtUtc);
    }
}

using System.Net;
using System.Security.Cryptography;
using DraviLin.Bridge.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Authority;

/// <summary>
/// The writer authority cycle: under the simple trust the cloud announces, the Bridge acquires the
/// writer grant the cloud signs (challenge, acquire) and holds it as the branch authority that
/// every signed command is fenced on.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class WriterAuthorityTests
{
    [Fact]
    public async Task TheSignedWriterGrantMakesThisBridgeTheBranchWriter()
    {
        await using var node = await PairedLocalNode.StartAsync();

        await node.HoldWriterAuthorityAsync();

        var state = await node.Services.GetRequiredService<HybridEdgeBranchAuthorityStore>().ReadCurrentAsync();
        Assert.NotNull(state);
        Assert.Equal(("BridgeOperational", "Bridge"), (state.Mode, state.Writer));
        Assert.Equal(PairedLocalNode.WriterFencingEpoch, state.AuthorityEpoch);
        Assert.Equal(PairedLocalNode.CloudDeviceId, state.BridgeDeviceId);
        Assert.True(state.BridgeWriterSelected);
        var renewal = node.Services.GetRequiredService<HybridEdgeBranchAuthorityRenewalState>().GetSnapshot();
        Assert.True(renewal.Succeeded, renewal.Reason);
        Assert.Single(node.Cloud.To(PairedLocalNode.WriterAcquirePath));
    }

    [Fact]
    public async Task AGrantNotSignedByTheTrustedKeyIsRefusedAndNoAuthorityIsHeld()
    {
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        PairedLocalNode node = null!;
        node = await PairedLocalNode.StartAsync(request => request.Path == PairedLocalNode.WriterAcquirePath
            ? (HttpStatusCode.OK, node.IssueWriterGrant(otherKey))
            : null);
        await using var _ = node;

        await node.HoldWriterAuthorityAsync();

        Assert.Null(await node.Services.GetRequiredService<HybridEdgeBranchAuthorityStore>().ReadCurrentAsync());
        var renewal = node.Services.GetRequiredService<HybridEdgeBranchAuthorityRenewalState>().GetSnapshot();
        // A keyless grant that does not verify is not held; the next cycle asks again.
        Assert.False(renewal.Succeeded);
        Assert.False(renewal.OperationalAuthorityAvailable);
    }
}

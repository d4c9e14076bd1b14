/*
 * Checks that a paired Bridge start registers its operation admission key with the loopback cloud
 * and activates admission, and that a refused registration leaves admission off with a reason.
 * Each test starts a PairedLocalNode whose cloud answers come from a lambda that reads the node
 * variable. It then resolves the startup session and checks the factory gate, the startup
 * readiness and the saved configuration.
 */
using System.Net;
using DraviLin.Bridge.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Admission;

/// <summary>
/// The paired start activates V3 operation admission: the Bridge registers its dedicated key with
/// the cloud and the signed activation opens the journal's admission gate.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class OperationAdmissionActivationTests
{
    [Fact]
    public async Task APairedStartRegistersTheAdmissionKeyAndOpensTheGate()
    {
        // Declared before the start so the answer lambda can capture it; the lambda reads it only
        // once the start has assigned it.
        PairedLocalNode node = null!;
        node = await PairedLocalNode.StartAsync(request => AdmissionCloud.Answer(node, request));
        await using var _ = node;

        // Resolving the session runs the startup path; the asserts below read the state it leaves
        // behind.
        var session = await node.Services.GetRequiredService<BridgeStartupSessionService>().ResolveAsync();

        Assert.True(session.StartMainWindow);
        Assert.True(node.Services.GetRequiredService<HybridEdgeOperationAdmissionV3FactoryGate>().HasDedicatedProvisionedSigningKey);
        Assert.Null(node.Services.GetRequiredService<HybridEdgeOperationAdmissionStartupReadinessV3>().DisabledReason);
        var registration = Assert.Single(node.Cloud.To(HybridEdgeOperationAdmissionKeyRegistrationCloudClientV3.RegistrationPath));
        Assert.Equal("device-token-1", registration.DeviceToken);
        var configuration = node.Host.Configuration.GetConfiguration();
        Assert.Equal(1, configuration.HybridEdge.OperationAdmissionV3KeyGeneration);
        // The activation is bound to the device session revision that was current when it was
        // made.
        Assert.Equal(configuration.DeviceSessionRevision, configuration.HybridEdge.OperationAdmissionV3DeviceSessionRevision);
        var activation = await node.Services.GetRequiredService<IHybridEdgeOperationAdmissionActivationRecoveryReaderV3>()
            .ReadActiveAsync(configuration, CancellationToken.None);
        Assert.Equal(PairedLocalNode.WriterBridgeTokenId, activation.BridgeTokenId);
        Assert.Equal(activation.ActivationReceiptSha256, configuration.HybridEdge.OperationAdmissionV3ActivationReceiptSha256);
    }

    [Fact]
    public async Task ARegistrationTheCloudRefusesLeavesAdmissionDisabledWithItsReason()
    {
        PairedLocalNode node = null!;
        // Only the registration path gets Forbidden; every other path still goes through
        // AdmissionCloud.
        node = await PairedLocalNode.StartAsync(request =>
            request.Path == HybridEdgeOperationAdmissionKeyRegistrationCloudClientV3.RegistrationPath
                ? (HttpStatusCode.Forbidden, null)
                : AdmissionCloud.Answer(node, request));
        await using var _ = node;

        var session = await node.Services.GetRequiredService<BridgeStartupSessionService>().ResolveAsync();

        // A refused registration does not block the main window; only admission stays off.
        Assert.True(session.StartMainWindow);
        Assert.Contains("hazır değil", session.Message);
        Assert.False(node.Services.GetRequiredService<HybridEdgeOperationAdmissionV3FactoryGate>().HasDedicatedProvisionedSigningKey);
        // A Forbidden registration answer surfaces as this unauthorized reason.
        Assert.Equal(
            "edge_v3_registration_unauthorized",
            node.Services.GetRequiredService<HybridEdgeOperationAdmissionStartupReadinessV3>().DisabledReason);
        // With no activation, no receipt hash is saved to the configuration.
        Assert.Null(node.Host.Configuration.GetConfiguration().HybridEdge.OperationAdmissionV3ActivationReceiptSha256);
    }
}

using DraviLin.Bridge.Services;
using DraviLin.PosKernel.Printing;
using Microsoft.Data.Sqlite;

namespace DraviLin.Tests.Bridge.Printing;

/// <summary>
/// The writer that stores an accepted operation's local print jobs inside the journal transaction,
/// on the Bridge's own operation database.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class OperationBoundPrintJobWriterTests
{
    private const string Payload = "{\"items\":[{\"name\":\"Cay\",\"qty\":1}]}";
    /// <summary>
    /// Shared by both tests; each test starts its own Bridge.
    /// </summary>
    private static readonly string Order = Guid.NewGuid().ToString("D");

    /// <summary>
    /// Once the cloud has claimed an operation's printing for this Bridge, the local plan writes no
    /// job; a claim by another Bridge device, or a second claim by another cloud job, is a conflict.
    /// </summary>
    [Fact]
    public async Task CloudClaimFencesTheLocalPlan()
    {
        await using var bridge = PrintingBridge.Start(LoopbackCloud.UnreachableUrl());
        var store = bridge.Get<HybridEdgeLocalOperationBoundPrintJobStoreV1>();
        var context = PrintTestCommands.Context(bridge.NodeId, Order);
        var lineage = Guid.NewGuid();
        // Cloud job 900 for this Bridge device and the plan's operation, with the same payload
        // hash as the local copy.
        var claim = new HybridEdgeLocalOperationBoundPrintCloudBindingV1(
            900, Guid.NewGuid(), Guid.NewGuid(), PrintingBridge.BusinessId, bridge.NodeId, PrintingBridge.DeviceId,
            context.Command.OperationId, "KITCHEN", 3, "Mutfak", PosOperationBoundPrintIntentPlannerV1.ComputeSha256(Payload));

        Assert.Equal(HybridEdgeLocalOperationBoundPrintCloudClaimOutcomeV1.Claimed,
            await store.TryClaimCloudSourceOperationAsync(claim, DateTimeOffset.UtcNow));
        // The same operation claimed for another cloud job is a conflict, not a second claim.
        Assert.Equal(HybridEdgeLocalOperationBoundPrintCloudClaimOutcomeV1.Conflict,
            await store.TryClaimCloudSourceOperationAsync(claim with { CloudJobId = 901 }, DateTimeOffset.UtcNow));

        // The write returns without error yet stores no job for the lineage, because the claim
        // fences it.
        await WriteAsync(bridge, Plan(context, lineage));
        Assert.Null(await store.ReadByLineageAsync(lineage));

        // Same operation id under another cloud Bridge device, so the print scope conflicts.
        var otherDevice = PrintTestCommands.Context(
            bridge.NodeId, Order, cloudBridgeDeviceId: Guid.NewGuid(), operationId: context.Command.OperationId);
        var conflict = await Assert.ThrowsAsync<InvalidDataException>(() => WriteAsync(bridge, Plan(otherDevice, Guid.NewGuid())));
        Assert.Contains("conflicts with local print scope", conflict.Message);
    }

    /// <summary>
    /// A plan is refused before anything is written when its evidence was fenced under another lease
    /// epoch, when its paired authority is not the exact paired record, and when an exact-duplicate
    /// replay finds none of the jobs the first acceptance should have stored.
    /// </summary>
    [Fact]
    public async Task PlansThatAreNotExactAreRefused()
    {
        await using var bridge = PrintingBridge.Start(LoopbackCloud.UnreachableUrl());
        var context = PrintTestCommands.Context(bridge.NodeId, Order);

        // Evidence fenced under epoch 4 instead of the command's own epoch is refused.
        var fenced = await Assert.ThrowsAsync<InvalidDataException>(() => WriteAsync(bridge, Plan(context, Guid.NewGuid(), evidenceEpoch: 4)));
        Assert.Contains("does not match the accepted command", fenced.Message);

        var stretched = Plan(context, Guid.NewGuid());
        // Moving the expiry by a single minute is enough to break exactness.
        stretched = stretched with { ShiftAuthority = stretched.ShiftAuthority with { ExpiresAtUtc = stretched.ShiftAuthority.ExpiresAtUtc.AddMinutes(1) } };
        var notPaired = await Assert.ThrowsAsync<InvalidDataException>(() => WriteAsync(bridge, stretched));
        Assert.Contains("paired local print authority is not exact", notPaired.Message);

        // Marked as a duplicate with nothing written before, so the first acceptance's jobs are
        // missing.
        var replay = PrintTestCommands.Context(bridge.NodeId, Order, duplicate: true);
        var incomplete = await Assert.ThrowsAsync<InvalidDataException>(() => WriteAsync(bridge, Plan(replay, Guid.NewGuid())));
        Assert.Contains("duplicate local print job set is incomplete", incomplete.Message);
    }

    private static async Task WriteAsync(PrintingBridge bridge, HybridEdgeLocalOperationBoundPrintJobWriteV1 write)
    {
        await using var connection = await bridge.Get<LocalNodeDatabaseService>().OpenConnectionAsync();
        // The writer takes a SqliteTransaction, while BeginTransactionAsync returns the base
        // DbTransaction.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync();
        await new HybridEdgeLocalOperationBoundPrintJobWriterV1().WriteAsync(connection, transaction, write, CancellationToken.None);
        // A throwing write skips the commit and disposal then rolls back, so a refused plan leaves
        // nothing behind.
        await transaction.CommitAsync();
    }

    /// <summary>One kitchen copy under the paired authority the Bridge builds from the command.</summary>
    private static HybridEdgeLocalOperationBoundPrintJobWriteV1 Plan(
        HybridEdgeCommandJournalV2TransactionalWriteContext context, Guid lineage, long? evidenceEpoch = null)
    {
        // Evidence and authority copy the command's fields, so only the values a test overrides
        // differ.
        var command = context.Command;
        var lease = context.OfflineLeaseBinding;
        var copy = new PosOperationBoundPrintMaterializationV1(
            lineage, "KITCHEN", "KITCHEN", "kitchen-1", 3, "route-1", "Mutfak", 1, Payload,
            PosOperationBoundPrintIntentPlannerV1.ComputeSha256(Payload));
        var evidence = new PosOperationBoundPrintEvidenceV1(
            PosOperationBoundPrintIntentPlannerV1.EvidenceSchemaVersion, command.BusinessId, command.NodeId, command.DeviceId,
            lease.CloudBridgeDeviceId, command.UserId, command.UserScopeSha256, command.RoleVersion, command.CommandType,
            command.EngineVersion, command.PermissionLeaseId, evidenceEpoch ?? command.FencingEpoch,
            "printer.dispatch.operation-bound-v1", command.OperationId, new string('f', 64), [copy]);
        var proof = new string('a', 64);
        var at = command.CreatedAtUtc;
        // The paired authority as the Bridge builds it: sentinel shift and revisions, the paired
        // profile, and an expiry of the paired Lifetime after the command's creation. Any field
        // that differs makes it not exact.
        var authority = new HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1(
            command.BusinessId, PrintTestCommands.UserId, command.NodeId, command.DeviceId, lease.CloudBridgeDeviceId,
            lease.BridgeTokenId, lease.ParentPrincipalLeaseId, command.RoleVersion,
            HybridEdgeLocalOperationBoundPrintPairedAuthorityV1.SentinelCashShiftId, Guid.Empty,
            HybridEdgeLocalOperationBoundPrintPairedAuthorityV1.SentinelRevision, true,
            HybridEdgeLocalOperationBoundPrintPairedAuthorityV1.SentinelRevision,
            HybridEdgeLocalOperationBoundPrintPairedAuthorityV1.SentinelRevision,
            HybridEdgeLocalOperationBoundPrintPairedAuthorityV1.ProfileId,
            HybridEdgeLocalOperationBoundPrintPairedAuthorityV1.ProfileTupleSha256,
            command.CommandType, command.CommandContractVersion, command.EngineVersion,
            at, at, at, at + HybridEdgeLocalOperationBoundPrintPairedAuthorityV1.Lifetime, proof, proof);
        return new HybridEdgeLocalOperationBoundPrintJobWriteV1(context, evidence, authority, at);
    }
}

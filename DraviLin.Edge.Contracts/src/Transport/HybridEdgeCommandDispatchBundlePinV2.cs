namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Names the exact signed bundle generation a V2 command was decided against: its type, scope,
/// generation, snapshot version and payload hash. Pins travel with the command in order.
/// </summary>
public sealed record HybridEdgeCommandDispatchBundlePinV2
{
    public HybridEdgeCommandDispatchBundlePinV2(
        string bundleType,
        int businessId,
        long? branchId,
        string userScopeSha256,
        int roleVersion,
        string nodeId,
        string deviceId,
        string generationId,
        string snapshotVersion,
        string payloadSha256)
    {
        BundleType = bundleType;
        BusinessId = businessId;
        BranchId = branchId;
        UserScopeSha256 = userScopeSha256;
        RoleVersion = roleVersion;
        NodeId = nodeId;
        DeviceId = deviceId;
        GenerationId = generationId;
        SnapshotVersion = snapshotVersion;
        PayloadSha256 = payloadSha256;
    }

    public string BundleType { get; }
    public int BusinessId { get; }
    public long? BranchId { get; }
    public string UserScopeSha256 { get; }
    public int RoleVersion { get; }
    public string NodeId { get; }
    public string DeviceId { get; }
    public string GenerationId { get; }
    public string SnapshotVersion { get; }
    public string PayloadSha256 { get; }
}

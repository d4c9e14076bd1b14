/*
 * Declares the data shapes for offline capability lease requests about orders and tables. Two
 * records are JSON bodies whose property names are fixed by attributes. The third record wraps a
 * body with the command descriptor, business, node, device and user-scope identity, role version
 * and floor pin. Its ToString hides everything except the command type.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Transport;
namespace DraviLin.Bridge.Services
{
    /// <summary>
    /// Pairs each order and table stable sync id with an expected version, for both source and
    /// target, plus an expected floor hash. The record only carries these values and checks none of
    /// them.
    /// </summary>
    internal sealed record HybridEdgeOrderTableMergeCapabilityLeaseCloudRequestV2(
        [property: JsonPropertyName("contractVersion")] int ContractVersion,
        [property: JsonPropertyName("commandType")] string CommandType,
        [property: JsonPropertyName("commandContractVersion")] int CommandContractVersion,
        [property: JsonPropertyName("engineVersion")] string EngineVersion,
        [property: JsonPropertyName("sourceOrderStableSyncId")]
        string SourceOrderStableSyncId,
        [property: JsonPropertyName("expectedSourceOrderVersion")]
        long ExpectedSourceOrderVersion,
        [property: JsonPropertyName("targetOrderStableSyncId")]
        string TargetOrderStableSyncId,
        [property: JsonPropertyName("expectedTargetOrderVersion")]
        long ExpectedTargetOrderVersion,
        [property: JsonPropertyName("sourceTableStableSyncId")]
        string SourceTableStableSyncId,
        [property: JsonPropertyName("expectedSourceTableOccupancyVersion")]
        long ExpectedSourceTableOccupancyVersion,
        [property: JsonPropertyName("targetTableStableSyncId")]
        string TargetTableStableSyncId,
        [property: JsonPropertyName("expectedTargetTableOccupancyVersion")]
        long ExpectedTargetTableOccupancyVersion,
        [property: JsonPropertyName("expectedFloorSha256")]
        string ExpectedFloorSha256);
    /// <summary>
    /// Single-table counterpart of the merge body. TargetState is a free string, so no set of
    /// allowed states is enforced here.
    /// </summary>
    internal sealed record
    HybridEdgeTableOperationalStateCapabilityLeaseCloudRequestV2(
        [property: JsonPropertyName("contractVersion")] int ContractVersion,
        [property: JsonPropertyName("commandType")] string CommandType,
        [property: JsonPropertyName("commandContractVersion")] int CommandContractVersion,
        [property: JsonPropertyName("engineVersion")] string EngineVersion,
        [property: JsonPropertyName("tableStableSyncId")]
        string TableStableSyncId,
        [property: JsonPropertyName("expectedTableVersion")]
        long ExpectedTableVersion,
        [property: JsonPropertyName("targetState")] string TargetState,
        [property: JsonPropertyName("expectedFloorSha256")]
        string ExpectedFloorSha256);
    /// <summary>
    /// WireBody is typed as object, so any body can be attached without a compile-time link to the
    /// records above.
    /// </summary>
    internal sealed record
    HybridEdgeOfflineCapabilityLeaseOrderTableRequestV2(
        string SourceOperationId,
        HybridEdgePosCommandDescriptorV2 Descriptor,
        int BusinessId,
        string NodeId,
        string DeviceId,
        string UserScopeSha256,
        int RoleVersion,
        HybridEdgeCommandDispatchBundlePinV2 FloorPin,
        object WireBody)
    {
        /// <summary>
        /// The default record ToString would list every positional property, including ids and
        /// hashes. This override prints only the command type and a fixed placeholder. A null
        /// Descriptor throws NullReferenceException, and the doubled braces produce literal braces.
        /// </summary>
        public override string ToString()
            => $"{nameof(HybridEdgeOfflineCapabilityLeaseOrderTableRequestV2)} {{ " +
               $"CommandType = {Descriptor.CommandType}, " +
               $"Evidence = [REDACTED] }}";
    }
}

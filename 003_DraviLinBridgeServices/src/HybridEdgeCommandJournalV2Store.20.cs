using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Polly;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store : IHybridEdgeCommandDispatchStoreV2,
    IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Per-aggregate ordering fence holding the last operation accepted for one aggregate, its
    /// local journal sequence and the aggregate version it expected. Each StoredBinding carries its
    /// own ExpectedAggregateVersion and PredecessorOperationId, so a new command can be checked
    /// against this fence before it is journaled. The three fields describe the same operation and
    /// should be replaced together; updating only one would leave the fence pointing at two
    /// different commands.
    /// </summary>
    private sealed record AggregateFence(string LatestOperationId, long LatestLocalSequence, long LatestExpectedAggregateVersion);
    private sealed partial record StoredBinding(
        long LocalSequence, string ReceiptId, string OperationId, string IdempotencyKey, string CommandType,
        int BusinessId, long? BranchId, string NodeId, string DeviceId, string UserId, string UserScopeSha256,
        int RoleVersion, int CommandContractVersion, string EngineVersion, string AggregateType, string AggregateId,
        long ExpectedAggregateVersion, string PredecessorOperationId, string CreatedAtUtc, string PermissionLeaseId,
        long FencingEpoch, string CapabilityTokenSha256, Guid? CloudBridgeDeviceId, Guid? BridgeTokenId,
        Guid? ParentPrincipalLeaseId, ImmutableArray<string> RequiredUserPermissions, string RequiredUserPermissionsSha256,
        string RequestFingerprintSha256, string CommandProtectionKeyId, string ProtectedCommandSha256,
        byte[] ProtectedCommandBlob, string CommandSha256, string CommandPayloadSha256, string KernelCanonicalInputHash,
        string DeterministicResultHash, string TransportState, long RetryCount, long BranchAuthorityEpoch,
        string BranchAuthorityDigestSha256, string LastErrorCode);
    private sealed partial record OperationalIdentityCandidate(
        string OperationId, string IdempotencyKey, string EnvelopeSha256, int? BoundBusinessId,
        string? BoundNodeId, string? BoundReceiptId, long? BoundLocalSequence,
        HybridEdgeCommandJournalV2OperationalIdentitySummary Summary,
        int BusinessId, string NodeId, ImmutableArray<string> RequiredPermissions);
}

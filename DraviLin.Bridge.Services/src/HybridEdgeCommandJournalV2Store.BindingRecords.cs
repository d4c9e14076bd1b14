using System.Collections.Immutable;
using System.Data;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
    : IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Compact form of a command binding. It keeps the identity, scope, ordering and hash fields,
    /// plus TerminalState and OperationalEnvelopeSha256. It has no protected blob, lease or
    /// transport fields, so the command cannot be rebuilt from it.
    /// </summary>
    private sealed partial record CompactBinding(
        string ReceiptId, string OperationId, string IdempotencyKey, string CommandType, int BusinessId, long? BranchId,
        string NodeId, string DeviceId, string UserId, string UserScopeSha256, int RoleVersion, int CommandContractVersion,
        string EngineVersion, string AggregateType, string AggregateId, long ExpectedAggregateVersion,
        string PredecessorOperationId, long LocalSequence, string RequestFingerprintSha256,
        string CommandSha256, string CommandPayloadSha256, string KernelCanonicalInputHash,
        string DeterministicResultHash, long BranchAuthorityEpoch, string BranchAuthorityDigestSha256,
        string TerminalState, string OperationalEnvelopeSha256);

    /// <summary>
    /// Full journal row for one command: the protected command blob, permission lease and fencing
    /// fields, and transport state with its retry count. Record equality compares
    /// ProtectedCommandBlob and the ImmutableArray by reference, not by content, so two rows read
    /// separately never compare equal.
    /// </summary>
    private sealed partial record StoredBinding(
        long LocalSequence, string ReceiptId, string OperationId, string IdempotencyKey, string CommandType,
        int BusinessId, long? BranchId, string NodeId, string DeviceId, string UserId, string UserScopeSha256,
        int RoleVersion, int CommandContractVersion, string EngineVersion, string AggregateType, string AggregateId,
        long ExpectedAggregateVersion, string PredecessorOperationId, string CreatedAtUtc,
        string PermissionLeaseId, long FencingEpoch, string CapabilityTokenSha256, Guid? CloudBridgeDeviceId,
        Guid? BridgeTokenId, Guid? ParentPrincipalLeaseId, ImmutableArray<string> RequiredUserPermissions,
        string RequiredUserPermissionsSha256, string RequestFingerprintSha256, string CommandProtectionKeyId,
        string ProtectedCommandSha256, byte[] ProtectedCommandBlob, string CommandSha256, string CommandPayloadSha256,
        string KernelCanonicalInputHash, string DeterministicResultHash, string TransportState, long RetryCount,
        long BranchAuthorityEpoch, string BranchAuthorityDigestSha256, string LastErrorCode);
}

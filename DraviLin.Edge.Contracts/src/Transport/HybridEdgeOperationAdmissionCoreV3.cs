/*
 * Declares an immutable positional record that holds, as one value, the timing, digests,
 * identities, permissions, lease window and versions of one admitted edge operation.
 */
using System;

namespace DraviLin.Edge.Contracts.Transport;
/// <summary>
/// Being a positional record, it gets init-only properties and value-based equality over every
/// member; the record itself validates nothing, such as null strings or LeaseNotBeforeUtc preceding
/// LeaseExpiresAtUtc.
/// </summary>
internal sealed record HybridEdgeOperationAdmissionCoreV3(DateTimeOffset AcceptedAtUtc, string ClockEpochId, long KeyGeneration, long AdmissionSequence, string PreviousAdmissionRecordSha256, string CommandSha256, string CommandPayloadSha256, string KernelCanonicalInputSha256, string DeterministicResultSha256, string OperationBoundPrintEvidenceSha256, string OperationalEnvelopeSha256, int BusinessId, long? BranchId, string NodeId, string LocalDeviceId, Guid CloudBridgeDeviceId, Guid BridgeTokenId, Guid UserId, string UserScopeSha256, int RoleVersion, string OfflineLeaseScopeKey, string RequiredCapability, string RequiredPermission, string RequiredLeasePermission, string RequiredUserPermissionsSha256, Guid PermissionLeaseId, string CapabilityTokenSha256, Guid ParentPrincipalLeaseId, HybridEdgeOfflineCapabilityParentAuthorityBindingV2 ParentBranchAuthority, DateTimeOffset LeaseIssuedAtUtc, DateTimeOffset LeaseNotBeforeUtc, DateTimeOffset LeaseExpiresAtUtc, long FencingEpoch, string EngineVersion, string CommandType, int CommandContractVersion, string SigningKeyId);

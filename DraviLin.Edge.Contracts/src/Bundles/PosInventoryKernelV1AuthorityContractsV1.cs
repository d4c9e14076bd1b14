/*
 * Two JSON-bound records for inventory authority, each validated entirely in its constructor, so a
 * deserialized or hand-built instance that gets past construction has already passed every check.
 * PosInventoryAuthorityScopeV1 ties an operation to a business, node, device, user and role
 * version. PosInventoryAuthorityReplayEvidenceV1 records the hashes, disposition and commit time
 * of a completed operation. Both delegate format checks on identifiers and digests to
 * PosSignedPaymentContractGuardV1.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Determinism;
namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Disallow makes deserialization throw on any JSON property without a matching member instead of
/// silently ignoring it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosInventoryAuthorityScopeV1
{
    public PosInventoryAuthorityScopeV1(int businessId,int? branchId,string nodeId,string deviceId,string userStableSyncId,string userScopeSha256,int roleVersion)
    {
        if (businessId <= 0) throw new ArgumentOutOfRangeException(nameof(businessId));
        // Any non-null branch, even a valid positive id, is rejected, so every v1 scope is
        // business-wide.
        if (branchId is not null) throw new ArgumentException("Inventory authority v1 reserves branch scope as null.",nameof(branchId));
        if (roleVersion <= 0) throw new ArgumentOutOfRangeException(nameof(roleVersion));
        // The guard's return value, not the raw argument, is what gets stored.
        BusinessId=businessId; BranchId=branchId; NodeId=PosSignedPaymentContractGuardV1.ValidateNodeId(nodeId,nameof(nodeId));
        DeviceId=PosSignedPaymentContractGuardV1.ValidateDeviceId(deviceId,nameof(deviceId));
        UserStableSyncId=PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(userStableSyncId,nameof(userStableSyncId));
        UserScopeSha256=PosSignedPaymentContractGuardV1.ValidateSha256(userScopeSha256,nameof(userScopeSha256));
        RoleVersion=roleVersion;
    }
    public int BusinessId{get;} public int? BranchId{get;} public string NodeId{get;} public string DeviceId{get;}
    public string UserStableSyncId{get;} public string UserScopeSha256{get;} public int RoleVersion{get;}
}
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosInventoryAuthorityReplayEvidenceV1
{
    public PosInventoryAuthorityReplayEvidenceV1(string operationStableSyncId,string idempotencyKeySha256,string commandSha256,string commandPayloadSha256,
        string kernelInputSha256,string kernelResultSha256,string resultSha256,string canonicalAckSha256,long? canonicalAckVersion,
        string disposition,DateTimeOffset committedAtUtc)
    {
        OperationStableSyncId=PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(operationStableSyncId,nameof(operationStableSyncId));
        IdempotencyKeySha256=Sha(idempotencyKeySha256); CommandSha256=Sha(commandSha256); CommandPayloadSha256=Sha(commandPayloadSha256);
        KernelInputSha256=Sha(kernelInputSha256); KernelResultSha256=Sha(kernelResultSha256); ResultSha256=Sha(resultSha256); CanonicalAckSha256=Sha(canonicalAckSha256);
        // Because && binds tighter than ||, this rejects three cases: a disposition outside
        // ReceiptDispositions, "Applied" without a positive ack version, and "PermanentlyRejected"
        // with any ack version. For example, "Applied" with version 0 throws, while other listed
        // dispositions accept a null or a set version.
        if(!PosInventoryAuthorityValuesV1.ReceiptDispositions.Contains(disposition) || disposition=="Applied" && (canonicalAckVersion is null || canonicalAckVersion <= 0) ||
            disposition=="PermanentlyRejected" && canonicalAckVersion is not null) throw new ArgumentException("Inventory replay evidence is inconsistent.");
        Disposition=disposition; CanonicalAckVersion=canonicalAckVersion; CommittedAtUtc=RequireUtc(committedAtUtc,nameof(committedAtUtc));
    }
    public string OperationStableSyncId{get;} public string IdempotencyKeySha256{get;} public string CommandSha256{get;} public string CommandPayloadSha256{get;}
    public string KernelInputSha256{get;} public string KernelResultSha256{get;} public string ResultSha256{get;} public string CanonicalAckSha256{get;}
    public long? CanonicalAckVersion{get;} public string Disposition{get;}
    /// <summary>
    /// The timestamp is written through a dedicated converter rather than the default
    /// DateTimeOffset format.
    /// </summary>
    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))] public DateTimeOffset CommittedAtUtc{get;}
    static string Sha(string value) =>PosSignedPaymentContractGuardV1.ValidateSha256(value,nameof(value));
    /// <summary>
    /// Both the default value and any non-zero offset throw, so 10:00+02:00 is rejected even though
    /// it is the same instant as 08:00Z.
    /// </summary>
    static DateTimeOffset RequireUtc(DateTimeOffset value,string parameterName) { if(value==default||value.Offset!=TimeSpan.Zero) throw new ArgumentException("Inventory authority timestamps must be non-default UTC.",parameterName); return value; }
}

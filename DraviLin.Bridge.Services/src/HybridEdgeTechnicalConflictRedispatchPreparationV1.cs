namespace DraviLin.Bridge.Services;

using System.Collections.Immutable;

/// <summary>Carrier de entrada para preparar um redispatch de conflito tecnico.</summary>
internal sealed record HybridEdgeTechnicalConflictRedispatchPreparationV1(
    string OperationId,
    string ReceiptId,
    int BusinessId,
    string NodeId,
    string DeviceId,
    string CommandType,
    string AggregateType,
    string AggregateId,
    long LocalSequence,
    string AttemptId,
    long AttemptNumber,
    string ConflictReasonCode,
    string ConflictResponseSha256,
    string ConflictResponseSigningKeyId,
    string ConflictResponseSignature,
    string ConflictResponseProtectionKeyId,
    string ProtectedConflictResponseSha256,
    string OriginalRequestSha256,
    string ProtectedOriginalRequestSha256,
    string DeterministicResultHash,
    string OriginalRequiredUserPermissionsSha256,
    ImmutableArray<string> OriginalRequiredUserPermissions,
    int OverlayMemberCount,
    string OverlaySetSha256,
    ImmutableArray<HybridEdgeTechnicalConflictRedispatchOverlayMemberV1> OverlayMembers);

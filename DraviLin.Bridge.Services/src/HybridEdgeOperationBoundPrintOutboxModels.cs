/*
 * Declares two immutable records: one holds the identity, cash shift, revision and validity-window
 * values of a full-offline shift print authority, and the other bundles that authority with a
 * journal write context, print evidence and a creation time.
 */
using System.Text.Json;
using DraviLin.PosKernel;
using DraviLin.PosKernel.Printing;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Positional record, so equality compares every field by value; nothing here checks that
/// NotBeforeUtc precedes ExpiresAtUtc.
/// </summary>
internal sealed record HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1(
    int BusinessId,
    Guid UserId,
    string NodeId,
    string LocalDeviceId,
    Guid CloudBridgeDeviceId,
    Guid BridgeTokenId,
    Guid ParentPrincipalLeaseId,
    int RoleVersion,
    int CashShiftId,
    Guid CashShiftSyncId,
    long CashShiftVersion,
    bool CashShiftIsOpen,
    long DeviceSessionRevision,
    long RuntimePolicyRevision,
    string FullOfflineProfileId,
    string FullOfflineProfileTupleSha256,
    string CommandType,
    int CommandContractVersion,
    string EngineVersion,
    DateTimeOffset VerifiedAtUtc,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc,
    string PayloadSha256,
    string SigningKeyId);

/// <summary>
/// Members are stored as given, with no null or consistency checks.
/// </summary>
internal sealed record HybridEdgeLocalOperationBoundPrintJobWriteV1(
    HybridEdgeCommandJournalV2TransactionalWriteContext JournalContext,
    PosOperationBoundPrintEvidenceV1 Evidence,
    HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1 ShiftAuthority,
    DateTimeOffset CreatedAtUtc);

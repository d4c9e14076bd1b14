using System;

namespace DraviLin.PosKernel;

/// <summary>
/// Ödeme komutu veritabanı devri anında payment-authorize aktif lease seçimi için
/// kullanılan immutable policy ve fiziksel credential özeti.
/// Ham lease token'ı ve fiziksel bearer digest'i bilinçli olarak taşınmaz.
/// </summary>
public sealed record PosPaymentAuthorizationLeaseSnapshot(
    string SnapshotSha256,
    string LeaseId,
    int BusinessId,
    int? BranchId,
    string NodeId,
    string LocalDeviceId,
    string CloudBridgeDeviceId,
    string BridgeTokenId,
    string UserId,
    string ParentPrincipalLeaseId,
    string UserScopeSha256,
    int RoleVersion,
    bool IsUserScopeVerified,
    bool IsRequiredPermissionVerified,
    string RequiredUserPermission,
    string ScopeKey,
    string Capability,
    string Permission,
    string CommandType,
    int CommandContractVersion,
    string EngineVersion,
    bool IsRevoked,
    long FencingEpoch,
    long MinimumValidFencingEpoch,
    string TokenSha256,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc);

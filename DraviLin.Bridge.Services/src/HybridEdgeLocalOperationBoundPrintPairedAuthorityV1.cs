/*
 * Builds a print authority record in the full-offline shift authority's shape for a paired Bridge
 * that holds no shift authority. Fixed sentinel values fill the shift fields. Create takes every
 * value from the journal write context and the authority snapshot, and no value comes from a
 * clock, so rebuilding from the same command gives an equal record. IsPairedLocal recognises these
 * records by profile id alone. HasExactCompatibilitySentinels also checks that each sentinel and
 * time field holds what Create writes.
 */
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The print authority of a paired Bridge that holds no full-offline shift authority: a record in
/// the shift authority's shape, bound to the command, its lease and its print proof, with fixed
/// compatibility sentinels where a shift would stand. It is built from the command alone, so a
/// replay rebuilds the same record.
/// </summary>
internal static class HybridEdgeLocalOperationBoundPrintPairedAuthorityV1
{
    internal const string ProfileId = "HybridEdgePairedLocalPrintV1";
    internal const int SentinelCashShiftId = 1;
    internal const long SentinelRevision = 1;
    internal static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Lowercase hex SHA-256 of the profile id's UTF-8 bytes, computed once. The check compares it
    /// ordinally, so the letter case must match.
    /// </summary>
    internal static readonly string ProfileTupleSha256 =
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(ProfileId)));

    internal static HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1 Create(
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        HybridEdgeOperationBoundPrintAuthoritySnapshotV1 authority)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(authority);
        var command = context.Command;
        var lease = context.OfflineLeaseBinding;
        // The "D" format needs the hyphenated 36-character form, and an all-zero id is rejected as
        // well.
        if (!Guid.TryParseExact(authority.UserId, "D", out var userId) || userId == Guid.Empty)
            throw new InvalidDataException("The print authority user is not an exact id.");
        // The command's creation time stands for issue, verification and not-before alike, so a
        // replay reproduces it. Expiry is exactly one Lifetime later.
        var at = command.CreatedAtUtc;
        // The sentinel constants and Guid.Empty fill the shift positions, and
        // HasExactCompatibilitySentinels reads them back field by field.
        return new HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1(
            authority.BusinessId,
            userId,
            authority.NodeId,
            authority.LocalDeviceId,
            authority.CloudBridgeDeviceId,
            lease.BridgeTokenId,
            lease.ParentPrincipalLeaseId,
            command.RoleVersion,
            SentinelCashShiftId,
            Guid.Empty,
            SentinelRevision,
            true,
            SentinelRevision,
            SentinelRevision,
            ProfileId,
            ProfileTupleSha256,
            command.CommandType,
            command.CommandContractVersion,
            command.EngineVersion,
            at,
            at,
            at,
            at + Lifetime,
            authority.ProofSha256,
            authority.ProofSha256);
    }

    /// <summary>
    /// A null authority yields false here instead of throwing.
    /// </summary>
    internal static bool IsPairedLocal(HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1 authority)
        => string.Equals(authority?.FullOfflineProfileId, ProfileId, StringComparison.Ordinal);

    /// <summary>Every sentinel holds exactly the value Create writes.</summary>
    internal static bool HasExactCompatibilitySentinels(HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1 authority)
    {
        ArgumentNullException.ThrowIfNull(authority);
        // The profile id is tested first, so a foreign record fails before the other checks. Times
        // are checked against VerifiedAtUtc: a record verified at 12:00:00 must expire at
        // 12:00:01.
        return IsPairedLocal(authority) &&
               string.Equals(authority.FullOfflineProfileTupleSha256, ProfileTupleSha256, StringComparison.Ordinal) &&
               authority.CashShiftId == SentinelCashShiftId &&
               authority.CashShiftSyncId == Guid.Empty &&
               authority.CashShiftVersion == SentinelRevision &&
               authority.DeviceSessionRevision == SentinelRevision &&
               authority.RuntimePolicyRevision == SentinelRevision &&
               authority.IssuedAtUtc == authority.VerifiedAtUtc &&
               authority.NotBeforeUtc == authority.VerifiedAtUtc &&
               authority.ExpiresAtUtc == authority.VerifiedAtUtc + Lifetime;
    }
}

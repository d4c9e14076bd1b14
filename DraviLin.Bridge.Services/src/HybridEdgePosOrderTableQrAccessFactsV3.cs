/*
 * Parses a canonical floor payload for the request's business, user scope and role version. It
 * then reports, for a source and a target table sync id, whether the floor holds a table with that
 * id whose QR access is bound.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderTableQrAccessFactsV3
{
    internal static HybridEdgePosOrderTableQrAccessFactV3 Read(
        byte[] canonicalFloorPayload,
        HybridEdgeBundleAcquisitionRequest request,
        string sourceTableStableSyncId,
        string targetTableStableSyncId)
    {
        ArgumentNullException.ThrowIfNull(canonicalFloorPayload);
        ArgumentNullException.ThrowIfNull(request);
        // BusinessId is narrowed with checked, so a value outside the Int32 range throws
        // OverflowException before any parsing happens.
        var floor = PosFloorPayloadV3Validator.ParseAndValidate(
            canonicalFloorPayload,
            checked((int)request.BusinessId),
            request.UserScopeSha256,
            request.RoleVersion);
        // A floor without board data yields an empty table list, so both facts come back false
        // instead of throwing.
        var tables = floor.Board.Data?.Tables ?? ImmutableArray<PosFloorTableV3>.Empty;
        return new HybridEdgePosOrderTableQrAccessFactV3(
            IsBound(tables, sourceTableStableSyncId),
            IsBound(tables, targetTableStableSyncId));
    }

    /// <summary>
    /// QrAccessBound must be exactly true, so a null flag counts as unbound. Ids are compared
    /// ordinally, which makes the match case-sensitive and exact.
    /// </summary>
    private static bool IsBound(
        IEnumerable<PosFloorTableV3> tables,
        string tableStableSyncId) =>
        tables.Any(table =>
            table.QrAccessBound == true &&
            string.Equals(table.SyncId, tableStableSyncId, StringComparison.Ordinal));
}

/*
 * Parses and validates the signed floor payload for the business, scope and role version, then
 * finds the requested table in its board section. It reads that table's current availability
 * snapshot and pairs it with the signed hash. The read uses the caller's connection and
 * transaction when one is given, and otherwise lets the availability reader work without one.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeCurrentTableOperationalState
{
  internal static async Task<PosTableOperationalStateSnapshot> ReadAsync(
    HybridEdgeCurrentTableAvailability currentTables,
    int businessId,
    string nodeId,
    string userScope,
    int roleVersion,
    ReadOnlyMemory<byte> signedFloor,
    string signedHash,
    string tableId,
    CancellationToken token,
    SqliteConnection? connection = null,
    SqliteTransaction? transaction = null)
  {
    var floor = PosFloorPayloadV3Validator.ParseAndValidate(
      signedFloor,
      businessId,
      userScope,
      roleVersion);
    // Table lookups below use Board.Data, so an unavailable or empty board is rejected here rather
    // than treated as "no tables".
    if (floor.Board.State != PosBundleSectionStateV1.Available
      || floor.Board.Data is null)
    {
      throw new InvalidDataException(
        "The signed table definitions are unavailable.");
    }
    // SingleOrDefault throws InvalidOperationException when two tables share the sync id; a
    // missing id becomes InvalidDataException.
    var table = floor.Board.Data.Tables.SingleOrDefault(
      value => value.SyncId == tableId)
      ?? throw new InvalidDataException(
        "The table is outside the signed floor.");
    // The transaction argument only matters when a connection is supplied; with no connection it
    // is ignored.
    var snapshot = connection is null
      ? await currentTables.ReadCurrentSnapshotAsync(
          businessId,
          nodeId,
          table,
          token).ConfigureAwait(false)
      : await currentTables.ReadCurrentSnapshotAsync(
          connection,
          transaction,
          businessId,
          nodeId,
          table,
          token).ConfigureAwait(false);
    return new PosTableOperationalStateSnapshot(
      signedHash,
      snapshot);
  }
}

/*
 * For each distinct order id, finds the most recent customer-account transfer or transfer-reversal
 * command recorded for that order and returns the ids whose latest such command is a transfer. The
 * journal is always searched. Acknowledged compact receipts are included only when their table
 * exists in the database. A single prepared command is reused, with only its order parameter
 * changing between runs.
 */
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeCustomerAccountTransferMarkerV1
{
  internal static async Task<IReadOnlyCollection<string>>
    ReadTransferredOrderIdsAsync(
      SqliteConnection connection,
      SqliteTransaction transaction,
      int businessId,
      string nodeId,
      IEnumerable<string> orderStableSyncIds,
      CancellationToken cancellationToken)
  {
    var result = new HashSet<string>(StringComparer.Ordinal);
    await using var tableCheck = connection.CreateCommand();
    tableCheck.Transaction = transaction;
    // The receipts table may not exist, so its UNION branch is added only when sqlite_master lists
    // it.
    tableCheck.CommandText = """
      SELECT COUNT(*) FROM sqlite_master
      WHERE type = 'table' AND name = 'hybrid_edge_command_v2_compact_receipts';
      """;
    var hasCompactReceipts = Convert.ToInt64(
      await tableCheck.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 1L;
    await using var command = connection.CreateCommand();
    command.Transaction = transaction;
    // Journal rows count unless they were rejected, while receipt rows count only when acked. The
    // row with the highest local_sequence decides the result. Example: a transfer at sequence 3
    // and a reversal at sequence 5 exclude the order.
    command.CommandText = """
      SELECT command_type FROM (
          SELECT command_type, local_sequence
          FROM hybrid_edge_command_v2_journal
          WHERE business_id = $business AND node_id = $node
              AND aggregate_type = 'order' AND aggregate_id = $order
              AND command_type IN ($commandType, $reversalType)
              AND transport_state NOT IN ('rejected', 'dependency_rejected')
      """ + (hasCompactReceipts
      ? """
          UNION ALL
          SELECT command_type, local_sequence
          FROM hybrid_edge_command_v2_compact_receipts
          WHERE business_id = $business AND node_id = $node
              AND aggregate_type = 'order' AND aggregate_id = $order
              AND command_type IN ($commandType, $reversalType)
              AND terminal_state = 'acked'
          """
      : string.Empty) + """
      )
      ORDER BY local_sequence DESC
      LIMIT 1;
      """;
    command.Parameters.AddWithValue("$business", businessId);
    command.Parameters.AddWithValue("$node", nodeId);
    command.Parameters.AddWithValue(
      "$commandType",
      "order.customer-account-transferred");
    command.Parameters.AddWithValue(
      "$reversalType",
      "order.customer-account-transfer-reversed");
    // The parameter is added once and its value is reset on each pass, so the command text is
    // built only once.
    var orderParameter = command.Parameters.Add("$order", SqliteType.Text);
    foreach (var orderStableSyncId in orderStableSyncIds.Distinct(StringComparer.Ordinal))
    {
      cancellationToken.ThrowIfCancellationRequested();
      orderParameter.Value = orderStableSyncId;
      var commandType = await command.ExecuteScalarAsync(cancellationToken)
        .ConfigureAwait(false) as string;
      // No matching row returns null, so orders with no transfer history are left out of the
      // result.
      if (commandType is not null
        && string.Equals(
          commandType,
          "order.customer-account-transferred",
          StringComparison.Ordinal))
      {
        result.Add(orderStableSyncId);
      }
    }
    return result;
  }
}

/*
 * Reads the node's print configuration and an order's kitchen ticket history for manual printing,
 * checks day report requests, hashes requests, and blanks stored print documents. Every
 * lease-based read first passes Scope, which rejects a lease whose business or node differs from
 * the local configuration. BundleAsync then picks a settings bundle and returns its decoded
 * payload as JSON, which Routes, Resource and Text walk. KitchenOrderHistoryAsync runs several
 * queries on one connection and merges journal operations, bound kitchen jobs, receipted
 * operations, manual copies, their papers and not-printed outcomes into one KitchenOrderHistory,
 * or returns KitchenOrderHistory.Unknown on failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services
{
    internal sealed partial class LocalManualPrintService
    {
        /// <summary>
        /// Keeps the routes that are active and bound to this device; a missing isActive counts as
        /// inactive, and the configured device id is compared in its hyphenated "D" form.
        /// </summary>
        private IEnumerable<JsonObject> Routes(JsonObject root)
        {
            // When no device id is configured, both sides can be null, so routes without a string
            // deviceId then match.
            return Objects(root, "routes").Where(route =>
                (route["isActive"]?.GetValue<bool>() ?? false)
                && Text(route, "deviceId") == configuration.GetConfiguration().DeviceId?.ToString("D"));
        }

        /// <summary>
        /// Yields a string only when the key holds a JSON string value; a missing key, a null root,
        /// a number, a boolean, an object or an array all give null.
        /// </summary>
        private static string Text(JsonObject root, string key)
        {
            if (root?[key] is not JsonValue value || !value.TryGetValue(out string text))
            {
                return null;
            }

            return text;
        }

        /// <summary>
        /// Takes the first resource whose name matches exactly and returns its data node, or null
        /// when there is no match or no data.
        /// </summary>
        private static JsonNode Resource(JsonObject root, string name)
        {
            return Objects(root, "resources").FirstOrDefault(resource => Text(resource, "name") == name)?["data"];
        }

        /// <summary>
        /// Gives the printerConfiguration resource of the printer settings bundle, or null when
        /// that data is missing or is not a JSON object.
        /// </summary>
        private async Task<JsonObject> RoutingAsync(LocalNodeDeviceLeaseValidationResult lease, CancellationToken ct)
        {
            return Resource(await BundleAsync(lease, "pos-printer-settings-read-v1", ct), "printerConfiguration") as JsonObject;
        }

        /// <summary>
        /// Chooses a bundle for the lease and returns its payload as a JSON object, or null. The
        /// printer settings type first tries the node's newest settings, then a user-scoped cached
        /// copy, then the node-wide print settings copy. The identity settings type skips the first
        /// step.
        /// </summary>
        private async Task<JsonObject> BundleAsync(LocalNodeDeviceLeaseValidationResult lease, string type, CancellationToken ct)
        {
            (int business, string node) = Scope(lease);

            // Only printer settings try the node's newest copy first, so every terminal prints
            // with the same current settings when one exists.
            if (type == "pos-printer-settings-read-v1")
            {
                try
                {
                    JsonObject settings = await HybridEdgePrinterTemplateV1.ReadNewestSettingsAsync(bundles, type, business, node, ct);
                    if (settings != null)
                    {
                        return settings;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning(ex, "The node's newest print settings could not be read; a manual ticket uses the user's own copy.");
                }
            }

            // The cache key is scoped to a SHA-256 of the user id, the role version and the
            // device. Guid.Parse throws for a non-GUID user id, and RoleVersion.Value throws when
            // the lease carries no role version.
            LocalNodeEdgeBundleCacheArtifact artifact = await bundles.TryGetAsync(
                new LocalNodeEdgeBundleCacheKey(
                    type,
                    business,
                    null,
                    EdgeUserScopeV1.ComputeSha256(Guid.Parse(lease.UserId)),
                    lease.RoleVersion.Value,
                    lease.DeviceId),
                ct);
            // A cached copy that exists but is not usable now is dropped, so the node-wide
            // fallback below can still supply one.
            if (artifact != null && !bundles.IsRawCopyUsableNow(artifact))
            {
                artifact = null;
            }

            // The pattern binds as artifact == null && (type is one of the two settings types);
            // other bundle types get no node-wide fallback.
            if (artifact == null && type is "pos-identity-settings-read-v1" or "pos-printer-settings-read-v1")
            {
                artifact = await bundles.TryGetNodePrintSettingsAsync(type, business, node, ct);
                if (artifact != null)
                {
                    logger.LogInformation("Local print uses this node's newest {BundleType} for a user or terminal without its own copy.", type);
                }
            }

            if (artifact == null)
            {
                return null;
            }

            // The stored response body is the serialized envelope; a literal JSON null
            // deserializes to null and yields no bundle.
            EdgeBundleEnvelopeV1 envelope = JsonSerializer.Deserialize<EdgeBundleEnvelopeV1>(artifact.ResponseBodyUtf8.Span, Json);
            if (envelope == null)
            {
                return null;
            }

            // The decoded payload may hold settings data, so the buffer is zeroed in finally
            // whether or not parsing succeeds or throws.
            byte[] payload = envelope.DecodeCanonicalPayloadUtf8();
            try
            {
                // A payload that parses to an array or a scalar gives null rather than an error.
                return JsonNode.Parse((ReadOnlySpan<byte>)payload) as JsonObject;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payload);
            }
        }

        /// <summary>
        /// Throws UnauthorizedAccessException unless the lease is valid, has a business id above
        /// zero and a non-blank node id, and both match the local configuration. For example, a
        /// lease for business 7 on a node configured for business 8 is refused.
        /// </summary>
        private (int Business, string Node) Scope(LocalNodeDeviceLeaseValidationResult lease)
        {
            if (!lease.IsValid
                || lease.BusinessId is not > 0
                || string.IsNullOrWhiteSpace(lease.NodeId)
                || lease.BusinessId != configuration.GetConfiguration().BusinessId
                || lease.NodeId != configuration.GetConfiguration().LocalNode.NodeId)
            {
                throw new UnauthorizedAccessException();
            }

            return (lease.BusinessId.Value, lease.NodeId);
        }

        /// <summary>
        /// Day reports use the business date prefixed with "day:" as their order sync id, and
        /// IsValidDayReport requires the request to carry exactly this value.
        /// </summary>
        internal static string DayReportOrderSyncId(string businessDate)
        {
            return "day:" + businessDate;
        }

        internal static bool IsDayReportRequest(LocalManualPrintRequest request)
        {
            return string.Equals(request.Kind, DayReportKind, StringComparison.Ordinal);
        }

        /// <summary>
        /// A null report, a null section list or null sections count as having no financial
        /// section.
        /// </summary>
        internal static bool HasFinancialDayReportSection(LocalManualPrintRequest request)
        {
            return request.DayReport?.Sections?.Any(section => section != null && section.Financial) ?? false;
        }

        /// <summary>
        /// Rejects a day report unless its date parses exactly as yyyy-MM-dd, its order sync id
        /// matches that date, its title, subtitle and footer pass the text checks, and it has
        /// between one and MaximumDayReportSections sections.
        /// </summary>
        private static bool IsValidDayReport(LocalManualPrintRequest request)
        {
            LocalDayReportPrintRequest report = request.DayReport;
            if (report == null
                || !DateOnly.TryParseExact(report.BusinessDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                || !string.Equals(request.OrderSyncId, DayReportOrderSyncId(report.BusinessDate), StringComparison.Ordinal)
                || !IsSafeText(report.Title, 64, true)
                || !AreDayReportLinesValid(report.Subtitle, 4)
                || !AreDayReportLinesValid(report.Footer, 4)
                || report.Sections == null
                || report.Sections.Count < 1
                || report.Sections.Count > MaximumDayReportSections)
            {
                return false;
            }

            // Rows are counted across all sections, so the limit is on the report total. A first
            // section that fills MaximumDayReportRows makes any later non-empty section fail.
            int rowCount = 0;
            foreach (LocalDayReportPrintSection section in report.Sections)
            {
                // A section with no row list is rejected, even though an empty list is accepted.
                if (section == null || section.Rows == null || !IsSafeText(section.Title, 64, false) || !AreDayReportLinesValid(section.Notes, 6))
                {
                    return false;
                }

                rowCount += section.Rows.Count;
                if (rowCount > MaximumDayReportRows
                    || section.Rows.Any(row => row == null || !IsSafeText(row.Label, MaximumDayReportCellLength, true) || !IsSafeText(row.Value, MaximumDayReportCellLength, false)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Stored documents share the retry window of automatic receipts, so bytes are kept just as
        /// long as a retry may still need them.
        /// </summary>
        internal static TimeSpan StoredDocumentRetryWindow => AutoReceiptRetryWindow;

        /// <summary>
        /// Runs BlankStoredDocumentsSql for one business and node and returns the affected row
        /// count. The cutoff is now minus the retry window, written in round-trip "O" form with a
        /// +00:00 offset.
        /// </summary>
        internal static async Task<int> BlankStoredDocumentsAsync(SqliteConnection connection, int business, string node, DateTimeOffset nowUtc, CancellationToken ct)
        {
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = BlankStoredDocumentsSql;
            command.Parameters.AddWithValue("$b", business);
            command.Parameters.AddWithValue("$n", node);
            command.Parameters.AddWithValue("$cutoff", nowUtc.ToUniversalTime().Subtract(StoredDocumentRetryWindow).ToString("O"));
            return await command.ExecuteNonQueryAsync(ct);
        }

        /// <summary>
        /// Best-effort clearing that ignores the caller's cancellation so a cancelled request
        /// cannot abort it. Only SQLite and invalid-operation errors are swallowed, and they are
        /// logged by type name alone; other exceptions propagate.
        /// </summary>
        private async Task BlankStoredDocumentsQuietlyAsync(int business, string node)
        {
            try
            {
                await using SqliteConnection connection = await database.OpenConnectionAsync(CancellationToken.None);
                await BlankStoredDocumentsAsync(connection, business, node, DateTimeOffset.UtcNow, CancellationToken.None);
            }
            catch (Exception ex) when (ex is SqliteException || ex is InvalidOperationException)
            {
                logger.LogWarning("Stored manual print bytes could not be cleared; the next pass retries. FailureType={FailureType}", ex.GetType().Name);
            }
        }

        /// <summary>
        /// Hashes a copy of the request with Close forced to false and KitchenReprintConfirmed
        /// cleared, so two requests that differ only in those fields share the same 64-character
        /// uppercase hex SHA-256.
        /// </summary>
        internal static string RequestHash(LocalManualPrintRequest request)
        {
            return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                request with { Close = false, KitchenReprintConfirmed = null },
                Json)));
        }

        /// <summary>
        /// Blocks only kitchen tickets known not to be the first (true) that lack an explicit
        /// confirmation; an unknown history (null) does not block.
        /// </summary>
        internal static bool RefusesUnconfirmedKitchenCopy(LocalManualPrintRequest request, bool? notFirstTicket)
        {
            return request.Kind == "KITCHEN" && notFirstTicket == true && request.KitchenReprintConfirmed != true;
        }

        /// <summary>
        /// Collects what is known about an order's kitchen tickets from the journal, bound print
        /// jobs, compact receipts, manual print requests and metadata. Every query is scoped to the
        /// business and node.
        /// </summary>
        private async Task<KitchenOrderHistory> KitchenOrderHistoryAsync(int business, string node, string orderSyncId, CancellationToken ct)
        {
            // Journal aggregate ids are matched in lower case only, while the job and request
            // tables are matched on both the given and the lowercased id.
            string lower = orderSyncId.ToLowerInvariant();
            try
            {
                await using SqliteConnection connection = await database.OpenConnectionAsync(ct);

                var ops = new List<KitchenJournalOp>();
                await using (SqliteCommand command = connection.CreateCommand())
                {
                    // Lists every command recorded for this order in the journal, with its type
                    // and parsed creation time.
                    command.CommandText = "SELECT operation_id, command_type, created_at_utc\n"
                        + "FROM hybrid_edge_command_v2_journal\n"
                        + "WHERE business_id = $b AND node_id = $n AND aggregate_type = 'order' AND aggregate_id = $ol;";
                    command.Parameters.AddWithValue("$b", business);
                    command.Parameters.AddWithValue("$n", node);
                    command.Parameters.AddWithValue("$ol", lower);
                    await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct);
                    while (await reader.ReadAsync(ct))
                    {
                        ops.Add(new KitchenJournalOp(reader.GetString(0), reader.GetString(1), ParseKitchenUtc(reader.GetString(2))));
                    }
                }

                var rows = new List<KitchenTicketRow>();
                await using (SqliteCommand command = connection.CreateCommand())
                {
                    // Lists the kitchen print jobs bound to this order; the error code and target
                    // printer may be null.
                    command.CommandText = "SELECT local_job_id, state, last_error_code, source_operation_id, command_type, canonical_payload_json,\n"
                        + "       target_printer_name\n"
                        + "FROM hybrid_edge_local_operation_bound_print_jobs_v1\n"
                        + "WHERE business_id = $b AND node_id = $n AND kind = 'KITCHEN'\n"
                        + "  AND target_stable_id IN ($o, $ol);";
                    command.Parameters.AddWithValue("$b", business);
                    command.Parameters.AddWithValue("$n", node);
                    command.Parameters.AddWithValue("$o", orderSyncId);
                    command.Parameters.AddWithValue("$ol", lower);
                    await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct);
                    while (await reader.ReadAsync(ct))
                    {
                        rows.Add(new KitchenTicketRow(
                            reader.GetInt64(0),
                            reader.GetString(1),
                            reader.IsDBNull(2) ? null : reader.GetString(2),
                            reader.GetString(3),
                            reader.GetString(4),
                            reader.GetString(5),
                            reader.IsDBNull(6) ? null : reader.GetString(6)));
                    }
                }

                var retired = new HashSet<string>(StringComparer.Ordinal);
                await using (SqliteCommand command = connection.CreateCommand())
                {
                    // Collects operations of this order that already have a compact receipt,
                    // joined through the journal so only this order's operations count.
                    command.CommandText = "SELECT DISTINCT receipt.source_operation_id\n"
                        + "FROM hybrid_edge_print_compact_receipts_v1 AS receipt\n"
                        + "JOIN hybrid_edge_command_v2_journal AS journal\n"
                        + "  ON journal.operation_id = receipt.source_operation_id\n"
                        + "WHERE receipt.business_id = $b AND receipt.node_id = $n\n"
                        + "  AND journal.business_id = $b AND journal.node_id = $n\n"
                        + "  AND journal.aggregate_type = 'order' AND journal.aggregate_id = $ol;";
                    command.Parameters.AddWithValue("$b", business);
                    command.Parameters.AddWithValue("$n", node);
                    command.Parameters.AddWithValue("$ol", lower);
                    await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct);
                    while (await reader.ReadAsync(ct))
                    {
                        retired.Add(reader.GetString(0));
                    }
                }

                // Groups manual kitchen requests by operation id. The left join yields one row per
                // job, or a single row with null state when no job exists, which leaves an empty
                // state list for that copy.
                var copies = new Dictionary<string, (DateTimeOffset? CreatedAt, List<string> States, Dictionary<string, string> StateByPrinter)>(StringComparer.Ordinal);
                await using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT request.operation_id, request.created_at, job.state, job.printer_name\n"
                        + "FROM local_manual_print_requests AS request\n"
                        + "LEFT JOIN local_manual_print_jobs AS job\n"
                        + "  ON job.business_id = request.business_id AND job.node_id = request.node_id\n"
                        + " AND job.operation_id = request.operation_id\n"
                        + "WHERE request.business_id = $b AND request.node_id = $n AND request.kind = 'KITCHEN'\n"
                        + "  AND request.order_sync_id IN ($o, $ol);";
                    command.Parameters.AddWithValue("$b", business);
                    command.Parameters.AddWithValue("$n", node);
                    command.Parameters.AddWithValue("$o", orderSyncId);
                    command.Parameters.AddWithValue("$ol", lower);
                    await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct);
                    while (await reader.ReadAsync(ct))
                    {
                        string operationId = reader.GetString(0);
                        if (!copies.TryGetValue(operationId, out var copy))
                        {
                            copy = (ParseKitchenUtc(reader.GetString(1)), new List<string>(), new Dictionary<string, string>(StringComparer.Ordinal));
                            copies[operationId] = copy;
                        }

                        if (!reader.IsDBNull(2))
                        {
                            copy.States.Add(reader.GetString(2));
                            if (!reader.IsDBNull(3))
                            {
                                // When a printer appears on more than one job of the same request,
                                // the state read last wins.
                                copy.StateByPrinter[reader.GetString(3)] = reader.GetString(2);
                            }
                        }
                    }
                }

                // Loads the stored paper lines of each manual copy by operation; missing or
                // unparseable entries are left out, and the copy then gets null papers.
                var papers = new Dictionary<string, IReadOnlyDictionary<string, IReadOnlyList<ManualKitchenPaperLine>>>(StringComparer.Ordinal);
                foreach (string operationId in copies.Keys)
                {
                    await using SqliteCommand command = connection.CreateCommand();
                    command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
                    command.Parameters.AddWithValue("$key", ManualKitchenPapersKey(business, node, operationId));
                    if (await command.ExecuteScalarAsync(ct) is string value)
                    {
                        IReadOnlyDictionary<string, IReadOnlyList<ManualKitchenPaperLine>> parsed = ParseManualKitchenPapers(value);
                        if (parsed != null)
                        {
                            papers[operationId] = parsed;
                        }
                    }
                }

                var notPrinted = new HashSet<string>(StringComparer.Ordinal);
                HashSet<string> opIds = ops.Select(op => op.OperationId).ToHashSet(StringComparer.Ordinal);
                await using (SqliteCommand command = connection.CreateCommand())
                {
                    const string prefix = "hybrid_edge_sync_outcome_v1:print:";
                    // A range scan over the keys that begin with the prefix, covering operation
                    // ids whose characters sort below "~".
                    command.CommandText = "SELECT key, value FROM local_node_metadata WHERE key >= $p AND key < $pe;";
                    command.Parameters.AddWithValue("$p", prefix);
                    command.Parameters.AddWithValue("$pe", prefix + "~");
                    await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct);
                    while (await reader.ReadAsync(ct))
                    {
                        string operationId = reader.GetString(0).Substring(prefix.Length);
                        // Outcomes for operations outside this order's journal, or with a null
                        // value, are skipped.
                        if (!opIds.Contains(operationId) || reader.IsDBNull(1))
                        {
                            continue;
                        }

                        // Malformed outcome JSON is ignored, so one bad entry does not discard the
                        // whole history.
                        try
                        {
                            if (JsonNode.Parse(reader.GetString(1)) is JsonObject outcome
                                && Text(outcome, "kind") == "kitchen_ticket_not_printed")
                            {
                                notPrinted.Add(operationId);
                            }
                        }
                        catch (JsonException)
                        {
                        }
                    }
                }

                return new KitchenOrderHistory(
                    ops,
                    rows,
                    retired,
                    copies.Select(copy => new ManualKitchenCopy(
                        copy.Value.CreatedAt,
                        copy.Value.States,
                        copy.Value.StateByPrinter,
                        papers.GetValueOrDefault(copy.Key))).ToList(),
                    true,
                    notPrinted);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "The kitchen tickets of an order could not be read; a manual kitchen ticket prints as KOPYA (prepare only what was not prepared).");
                return KitchenOrderHistory.Unknown;
            }
        }
    }
}

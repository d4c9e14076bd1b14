/*
 * Rewrites one unique partial index and three triggers on the command journal. After the rewrite,
 * a kernel receipt-print command may share an aggregate version with an earlier receipt print that
 * is still pending, dispatching or ack_uncertain. Objects pairs each schema object's expected
 * prior SQL with its new SQL, derived once by splicing predicate text into other migrations'
 * definitions. ApplyAsync requires the schema to be either installed or exactly in its prior form,
 * then recreates all four objects, writes the marker and re-checks. ValidateInstalledAsync
 * compares the stored SQL against the marker count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeReceiptPrintContinuationMigrationV1
{
    internal const string MigrationId =
        "20261011_0182_receipt_print_pending_continuation_v1";

    /// <summary>
    /// Kind is matched against sqlite_schema's type column and also spliced into the DROP
    /// statement, so it must be a value such as "index" or "trigger".
    /// </summary>
    internal sealed record SchemaObject(
        string Kind,
        string Name,
        string PreviousSql,
        string CurrentSql);

    /// <summary>
    /// Built during static initialization, so a ReplaceOne mismatch surfaces as a
    /// TypeInitializationException the first time this class is used. The index keeps its prior
    /// text minus the trailing semicolon and gains AND NOT (receipt predicate). That takes
    /// qualifying receipt prints out of the uniqueness check on expected_aggregate_version.
    /// </summary>
    internal static readonly IReadOnlyList<SchemaObject> Objects =
        new[]{
            new SchemaObject("index",
 "ux_hybrid_edge_command_v2_reserved_aggregate_version",
 "CREATE UNIQUE INDEX ux_hybrid_edge_command_v2_reserved_aggregate_version\n"+
 "ON hybrid_edge_command_v2_journal (\n"+
 "    business_id,\n    aggregate_type,\n    aggregate_id,\n"+
 "    expected_aggregate_version)\nWHERE transport_state NOT IN (\n"+
 "        'rejected',\n        'dependency_rejected')\n"+
 "  AND NOT (\n      command_type = 'receipt.print-requested'\n"+
 "      AND transport_state = 'acked');",
 ("CREATE UNIQUE INDEX ux_hybrid_edge_command_v2_reserved_aggregate_version\n"+
 "ON hybrid_edge_command_v2_journal (\n"+
 "    business_id,\n    aggregate_type,\n    aggregate_id,\n"+
 "    expected_aggregate_version)\nWHERE transport_state NOT IN (\n"+
 "        'rejected',\n        'dependency_rejected')\n"+
 "  AND NOT (\n      command_type = 'receipt.print-requested'\n"+
 "      AND transport_state = 'acked');").Trim().TrimEnd(';')+
 " AND NOT ("+Receipt(string.Empty)+");"),
            new("trigger","trg_hybrid_edge_command_v2_journal_validate_insert",
HybridEdgePaymentBaselineFenceRebaseMigrationV1.JournalValidateInsertTriggerSql,
ReplaceOne(HybridEdgePaymentBaselineFenceRebaseMigrationV1.JournalValidateInsertTriggerSql,"NEW\\.expected_aggregate_version\\s+>=\\s+predecessor\\.expected_aggregate_version\\s*\\+\\s*1","(NEW.expected_aggregate_version >= predecessor.expected_aggregate_version + 1 OR ("+Pair("NEW","predecessor")+"))")),
            new("trigger","trg_hybrid_edge_command_v2_dependencies_validate",
HybridEdgePaymentBaselineFenceRebaseMigrationV1.DependenciesValidateTriggerSql,
ReplaceOne(HybridEdgePaymentBaselineFenceRebaseMigrationV1.DependenciesValidateTriggerSql,"dependent\\.expected_aggregate_version\\s+>=\\s+prerequisite\\.expected_aggregate_version\\s*\\+\\s*1","(dependent.expected_aggregate_version >= prerequisite.expected_aggregate_version + 1 OR ("+Pair("dependent","prerequisite")+"))")),
            new("trigger","trg_hybrid_edge_command_v2_fences_validate_update",
HybridEdgeCorrectedOrderFenceMigrationV1.TriggerSql,FenceSql())};

    /// <summary>
    /// An empty alias yields unqualified columns, as the index WHERE clause needs. Otherwise every
    /// column is prefixed: Receipt("NEW") yields NEW.source_kind = 'signed-v2' AND
    /// NEW.aggregate_type = 'order' and so on.
    /// </summary>
    private static string Receipt(string alias)
    { var p=alias.Length==0?string.Empty:alias+"."; return
      $"{p}source_kind = 'signed-v2' AND {p}aggregate_type = 'order' "+
      $"AND {p}branch_id IS NULL AND {p}command_type = 'receipt.print-requested' "+
      $"AND {p}command_contract_version = 2 AND {p}engine_version = 'pos-receipt-print-kernel-v1'"; }
    /// <summary>
    /// Holds when both rows are kernel receipt prints for the same business, node and aggregate at
    /// the same expected version, and the earlier row's transport_state is pending, dispatching or
    /// ack_uncertain. Once the earlier row leaves those states, the strict +1 rule applies again.
    /// </summary>
    private static string Pair(string next,string previous)=>
      $"({Receipt(next)}) AND ({Receipt(previous)}) "+
      $"AND {next}.business_id = {previous}.business_id AND {next}.node_id = {previous}.node_id "+
      $"AND {next}.aggregate_id = {previous}.aggregate_id "+
      $"AND {next}.expected_aggregate_version = {previous}.expected_aggregate_version "+
      $"AND {previous}.transport_state IN ('pending','dispatching','ack_uncertain')";
    /// <summary>
    /// Requires exactly one match, so the relaxation lands on a single comparison; zero or several
    /// matches throw. The one-second timeout bounds the match, and the evaluator inserts the
    /// replacement literally, so a $ in it is never read as a group reference.
    /// </summary>
    private static string ReplaceOne(string sql,string pattern,string replacement)
    { var re=new Regex(pattern,RegexOptions.CultureInvariant,
 System.TimeSpan.FromSeconds(1)); if(re.Matches(sql).Count!=1)
 throw new InvalidDataException("The receipt continuation predecessor schema changed.");
 return re.Replace(sql,_=>replacement); }
    /// <summary>
    /// Lets latest_expected_aggregate_version stay equal only under two conditions. First, the new
    /// and old latest operations must resolve, by operation id and local sequence, to journal rows
    /// in which the newer names the older as its predecessor. Second, Pair must hold for those two
    /// rows.
    /// </summary>
    private static string FenceSql()
    { return ReplaceOne(HybridEdgeCorrectedOrderFenceMigrationV1.TriggerSql,
 "NEW\\.latest_expected_aggregate_version\\s+>=\\s+OLD\\.latest_expected_aggregate_version\\s*\\+\\s*1",
 "(NEW.latest_expected_aggregate_version >= "+
 "OLD.latest_expected_aggregate_version + 1 OR "+
 "(NEW.latest_expected_aggregate_version = "+
 "OLD.latest_expected_aggregate_version AND EXISTS ("+
 "SELECT 1 FROM hybrid_edge_command_v2_journal receipt_next "+
 "JOIN hybrid_edge_command_v2_journal receipt_previous "+
 "ON receipt_previous.operation_id = OLD.latest_operation_id "+
 "WHERE receipt_next.operation_id = NEW.latest_operation_id "+
 "AND receipt_next.local_sequence = NEW.latest_local_sequence "+
 "AND receipt_previous.local_sequence = OLD.latest_local_sequence "+
 "AND receipt_next.predecessor_operation_id = "+
 "receipt_previous.operation_id AND "+
 Pair("receipt_next","receipt_previous")+"))) "); }

    /// <summary>
    /// Returns false when nothing from this migration is present, true when it is fully installed,
    /// and throws on any mixed state. The transaction may be null, so the check can also run
    /// outside one.
    /// </summary>
    internal static async Task<bool> ValidateInstalledAsync(
        SqliteConnection connection,SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    { var cmd=connection.CreateCommand(); await using(cmd.ConfigureAwait(false))
      { cmd.Transaction=transaction; cmd.CommandText=
"SELECT EXISTS(SELECT 1 FROM sqlite_schema WHERE type='table' AND name='schema_migrations');";
        // Without a schema_migrations table no marker can exist, so the count query is skipped.
        if(Convert.ToInt64(await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))==0)
          return false; cmd.CommandText=
          "SELECT COUNT(*) FROM schema_migrations WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id",MigrationId);
        // The command is reused, and $id is added only here because the existence query takes no
        // parameters.
        var markers=Convert.ToInt64(await cmd.ExecuteScalarAsync(
          cancellationToken).ConfigureAwait(false)); int matches=0;
        // A missing object reads as null, which Normalize turns into an empty string, so it never
        // counts as a match.
        foreach(var item in Objects)
        if(Normalize(await ReadSqlAsync(connection,transaction,item,cancellationToken).ConfigureAwait(false))==Normalize(item.CurrentSql))
          matches++; if(markers==0 && matches==0)return false;
        // A marker with none of the four objects in current form is still accepted when
        // HybridEdgeAttestedSchemaStep2610V1 validates the installed schema.
        if(markers==1 && matches==0 && await HybridEdgeAttestedSchemaStep2610V1.ValidateInstalledAsync(connection,transaction,cancellationToken).ConfigureAwait(false))return true;
        // Any other combination throws. For example, markers 0 with matches 2, or markers 1 with
        // matches 3, both fail; markers 1 with matches 4 passes.
        if(markers!=1 || matches!=Objects.Count)
 throw new InvalidDataException("The receipt continuation marker and exact schema do not match.");
        return true; } }
    /// <summary>
    /// Runs inside the caller's transaction and returns early when the migration is already
    /// installed. Every object must first equal its PreviousSql, so nothing is dropped unless the
    /// whole prior schema is present.
    /// </summary>
    internal static async Task ApplyAsync(SqliteConnection connection,
        SqliteTransaction transaction,CancellationToken cancellationToken)
    { if(await ValidateInstalledAsync(connection,transaction,cancellationToken).ConfigureAwait(false))return;
      foreach(var item in Objects)if(Normalize(await ReadSqlAsync(connection,transaction,item,cancellationToken).ConfigureAwait(false))!=Normalize(item.PreviousSql))throw new InvalidDataException(
 "The receipt continuation predecessor schema is not exact.");
      // DROP has no IF EXISTS because the prior check already proved each object exists: a missing
      // one would read as empty and fail that check.
      foreach(var item in Objects){var cmd=connection.CreateCommand();await using(cmd.ConfigureAwait(false)){cmd.Transaction=transaction;cmd.CommandText=$"DROP {item.Kind} {item.Name};\n{item.CurrentSql}";await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);}}
      var marker=connection.CreateCommand();await using(marker.ConfigureAwait(false)){
 marker.Transaction=transaction;marker.CommandText=
 "INSERT INTO schema_migrations(id,applied_at_utc) VALUES($id,$now);";
 marker.Parameters.AddWithValue("$id",MigrationId);
 marker.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));
 await marker.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
 // Re-validation runs after the marker insert. A false result or a throw leaves the caller to roll
 // back.
 if(!await ValidateInstalledAsync(connection,transaction,cancellationToken).ConfigureAwait(false))throw new InvalidDataException("The receipt continuation migration was not installed."); } }
    /// <summary>
    /// Returns null for names outside Objects. For the fence trigger, the fingerprint comes from
    /// HybridEdgePaymentBaselineFenceRebaseMigrationV1.AggregateFenceUpdateTriggerSql instead of
    /// its PreviousSql.
    /// </summary>
    internal static string? PreviousFingerprintSql(string name)
    { var item=Objects.FirstOrDefault(i=>i.Name==name);
      return item is null?null:Normalize(item.Name==
        "trg_hybrid_edge_command_v2_fences_validate_update"
        ? HybridEdgePaymentBaselineFenceRebaseMigrationV1
            .AggregateFenceUpdateTriggerSql
        : item.PreviousSql); }
    /// <summary>
    /// Only outer whitespace and trailing semicolons are removed, so inner whitespace differences
    /// still fail a match. For example, X;; followed by a newline becomes X, but "X ;" becomes "X "
    /// with the space kept.
    /// </summary>
    private static string Normalize(string? sql)=>sql is null?string.Empty:sql.Trim().TrimEnd(';');
    private static async Task<string?>ReadSqlAsync(SqliteConnection connection,
        SqliteTransaction? transaction,SchemaObject item,CancellationToken cancellationToken)
    { var cmd=connection.CreateCommand(); await using(cmd.ConfigureAwait(false))
      { cmd.Transaction=transaction;cmd.CommandText=
"SELECT sql FROM sqlite_schema WHERE type=$kind AND name=$name;";
        cmd.Parameters.AddWithValue("$kind",item.Kind);
        cmd.Parameters.AddWithValue("$name",item.Name);
        // ExecuteScalarAsync yields null when no row matches, and the as string cast also turns
        // any non-string value into null.
        return await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string; } }
}

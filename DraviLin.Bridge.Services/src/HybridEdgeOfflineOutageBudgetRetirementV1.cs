/*
 * Retires the offline outage-budget tables. It lists the three retired table names and a SQL
 * script that drops each one if present. The script then records the migration id in
 * schema_migrations, where ON CONFLICT leaves an existing row untouched, so the script can run
 * again.
 */
namespace DraviLin.Bridge.Services;

internal static class HybridEdgeOfflineOutageBudgetRetirementV1
{
    internal const string MigrationId =
        "20260825_0099_offline_outage_budget_retirement_v1";
    internal static readonly IReadOnlySet<string> RetiredTableNames =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "hybrid_edge_offline_outage_budget_consumptions_v1",
            "hybrid_edge_offline_outage_budget_heads_v1",
            "hybrid_edge_offline_outage_budget_schema_attestations_v1"
        };

    /// <summary>
    /// The id in the INSERT is the same string as MigrationId. strftime writes the applied time in
    /// UTC with fractional seconds.
    /// </summary>
    internal static readonly string CurrentSchemaSql =
        """
        DROP TABLE IF EXISTS
            hybrid_edge_offline_outage_budget_consumptions_v1;
        DROP TABLE IF EXISTS hybrid_edge_offline_outage_budget_heads_v1;
        DROP TABLE IF EXISTS
            hybrid_edge_offline_outage_budget_schema_attestations_v1;

        INSERT INTO schema_migrations (id, applied_at_utc)
        VALUES (
            '20260825_0099_offline_outage_budget_retirement_v1',
            strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
        ON CONFLICT (id) DO NOTHING;
        """;
}

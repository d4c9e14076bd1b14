namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    internal static string NormalizeSchemaSql(string sql) => HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.NormalizeSql(sql);

    /// <summary>
    /// Gives the same result as NormalizeSchemaSql for any input, since both delegate to one normalizer.
    /// </summary>
    internal static string NormalizeSql(string sql) => HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.NormalizeSql(sql);

    /// <summary>
    /// Carries a SchemaVersion so stored quarantine metadata layouts can be told apart.
    /// </summary>
    private sealed record TenantQuarantineMetadataV1(int SchemaVersion, int BusinessId, string NodeId, string Reason);
}

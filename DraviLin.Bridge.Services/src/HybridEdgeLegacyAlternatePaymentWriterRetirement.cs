namespace DraviLin.Bridge.Services;

/// <summary>
/// Repository identity for removing the old direct local split-payment writer.
/// </summary>
/// <remarks>
/// This class only pins the physical objects whose rows are historical evidence rather
/// than current tender or acknowledgement truth.
/// </remarks>
internal static class HybridEdgeLegacyAlternatePaymentWriterRetirement
{
    internal const string MigrationId =
        "20260826_0114_legacy_alternate_payment_writer_retirement_v1";

    internal const string BatchTableName = "hybrid_edge_payment_batches";
    internal const string ChildTableName = "hybrid_edge_payment_batch_children";

    internal static string[] RetiredTableNames { get; } =
    [
        BatchTableName,
        ChildTableName,
    ];

    /// <summary>
    /// Lists the index and triggers along with the tables, so their removal can be checked by name.
    /// </summary>
    internal static string[] RetiredSchemaObjectNames { get; } =
    [
        "hybrid_edge_payment_batches",
        "hybrid_edge_payment_batch_children",
        "ix_hybrid_edge_payment_batches_scope",
        "trg_hybrid_edge_payment_batch_children_identity_immutable",
        "trg_hybrid_edge_payment_batch_children_terminal_immutable",
        "trg_hybrid_edge_payment_batches_identity_immutable",
    ];

    /// <summary>
    /// The child table is dropped before its parent batch table.
    /// </summary>
    internal static string DropSchemaSql { get; } =
        """
DROP TABLE IF EXISTS hybrid_edge_payment_batch_children;
DROP TABLE IF EXISTS hybrid_edge_payment_batches;
""";
}

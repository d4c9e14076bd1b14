/*
 * Declares the schema for a STRICT SQLite table holding one protected envelope blob per operation,
 * plus a trigger that blocks updates and a trigger that validates inserts. An insert is accepted
 * only when an operational identity with the same operation id, business, node and envelope hash
 * exists, and that identity joins to a journal row with the same business and node. Any mismatch
 * raises ROLLBACK on the whole transaction. Inserts therefore depend on the operational identity
 * and journal tables, and the foreign key points at the identity table.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Additive migration that protects the original body of an HTTP V2
/// transaction, bound to its immutable operational identity and journal
/// entry.
/// </summary>
internal static class HybridEdgeOperationalEnvelopeMigrationV1
{
    internal const string TableName =
        "hybrid_edge_command_v2_operational_envelopes";
    /// <summary>
    /// Both trigger names are built from TableName by constant interpolation, giving
    /// trg_hybrid_edge_command_v2_operational_envelopes_immutable and
    /// trg_hybrid_edge_command_v2_operational_envelopes_validate.
    /// </summary>
    internal const string ImmutableTriggerName =
        $"trg_{TableName}_immutable";
    internal const string ValidationTriggerName =
        $"trg_{TableName}_validate";

    /// <summary>
    /// The blob must be stored with the BLOB type and be between 1 and 1052672 bytes long, and
    /// recorded_at_utc follows the same 28-character timestamp rule as the identity table. Only
    /// canonical_envelope_sha256 is compared with the identity's operational_envelope_sha256; the
    /// schema checks just the format of protected_envelope_sha256.
    /// </summary>
    internal static string CurrentSchemaSql => $@"CREATE TABLE IF NOT EXISTS {TableName} (
    operation_id TEXT NOT NULL PRIMARY KEY
        CHECK (
            length(operation_id) = 36 AND
            operation_id = lower(operation_id)),
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    node_id TEXT NOT NULL
        CHECK (length(node_id) BETWEEN 1 AND 128),
    protection_key_id TEXT NOT NULL
        CHECK (length(protection_key_id) BETWEEN 1 AND 128),
    canonical_envelope_sha256 TEXT NOT NULL
        CHECK (
            length(canonical_envelope_sha256) = 64 AND
            canonical_envelope_sha256 =
                lower(canonical_envelope_sha256) AND
            canonical_envelope_sha256
                NOT GLOB '*[^0-9a-f]*'),
    protected_envelope_sha256 TEXT NOT NULL
        CHECK (
            length(protected_envelope_sha256) = 64 AND
            protected_envelope_sha256 =
                lower(protected_envelope_sha256) AND
            protected_envelope_sha256
                NOT GLOB '*[^0-9a-f]*'),
    protected_envelope_blob BLOB NOT NULL
        CHECK (
            typeof(protected_envelope_blob) = 'blob' AND
            length(protected_envelope_blob)
                BETWEEN 1 AND 1052672),
    recorded_at_utc TEXT NOT NULL
        CHECK (
            length(recorded_at_utc) = 28 AND
            recorded_at_utc GLOB
                '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
            datetime(substr(recorded_at_utc, 1, 19) || 'Z')
                IS NOT NULL),
    FOREIGN KEY (operation_id)
        REFERENCES hybrid_edge_command_v2_operational_identities(
            operation_id)
        ON DELETE CASCADE
) STRICT;

CREATE TRIGGER IF NOT EXISTS {ImmutableTriggerName}
BEFORE UPDATE ON {TableName}
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'operational envelope is immutable');
END;

CREATE TRIGGER IF NOT EXISTS {ValidationTriggerName}
BEFORE INSERT ON {TableName}
BEGIN
    SELECT CASE WHEN NOT EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_operational_identities
            AS identity
        JOIN hybrid_edge_command_v2_journal AS journal
          ON journal.operation_id = identity.operation_id
        WHERE identity.operation_id = NEW.operation_id
          AND identity.business_id = NEW.business_id
          AND identity.node_id = NEW.node_id
          AND identity.operational_envelope_sha256 =
                NEW.canonical_envelope_sha256
          AND journal.business_id = NEW.business_id
          AND journal.node_id = NEW.node_id)
    THEN RAISE(
        ROLLBACK,
        'operational envelope does not match its immutable identity')
    END;
END;";
}

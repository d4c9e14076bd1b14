/*
 * Holds the class's fixed name catalogues for the local SQLite store: lists of table, index and
 * trigger names and sets of migration ids, grouped by schema upgrade step and by table role. Most
 * sets are unions built at type initialization from literal names and from sets exposed by
 * migration types. Each union is collapsed with ToHashSet under ordinal comparison, so every name
 * is stored once and matching is case-sensitive. Later fields here read earlier ones, and static
 * initializers in one file run in textual order, so a field moved above one it reads would see
 * null and fail the type initializer. Arrays keep their written order and any repeats; the sets
 * keep neither.
 */
using System.Buffers;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Shared;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    /// <summary>
    /// Four cache and runtime-state table names kept in one array so other lists can spread it, as
    /// ResettableTenantScopedTables does. CurrentOperationalRequiredSchemaObjects and
    /// DisposableEdgeCacheTenantBindingTables write the same four names out again as literals, so a
    /// rename has to be made in all three places.
    /// </summary>
    private static readonly string[] DisposableEdgeCacheTables =
    {
        "edge_runtime_state", "edge_cache_download_receipts", "edge_cache_manifests", "edge_cache_entries"
    };
    /// <summary>
    /// Object names for the protected-pin schema step. The two fence_pins triggers here also appear
    /// in OrderCreateContextPinFenceObjectNames, CurrentOperationalFenceGuardRepairObjectNames and
    /// LocalCurrentSourceMigrationBoundaryObjectNames. Each of those is its own set instance, so
    /// editing one leaves the others unchanged.
    /// </summary>
    private static readonly HashSet<string> CurrentProtectedPinSchemaUpgradeObjectNames = new(StringComparer.Ordinal)
    {
        "hybrid_edge_command_v2_protected_pins", "trg_hybrid_edge_command_v2_fence_pins_insert", "trg_hybrid_edge_command_v2_fence_pins_update",
        "trg_hybrid_edge_command_v2_protected_pins_validate", "trg_hybrid_edge_command_v2_pins_validate"
    };
    /// <summary>
    /// The single migration id that pairs with the protected-pin object names above. It is held as
    /// a set so it can be unioned with other id sets below.
    /// </summary>
    private static readonly HashSet<string> CurrentProtectedPinSchemaUpgradeMigrationIds = new(StringComparer.Ordinal)
    {
        "20260825_0111_current_protected_pin_ordinal_range"
    };
    /// <summary>
    /// Union of the protected-pin id with the upgrade-boundary ids of the unified payment reversal
    /// and order kernel engine fence migrations. An id found in more than one source is stored
    /// once. Because this reads CurrentProtectedPinSchemaUpgradeMigrationIds, that field has to
    /// stay declared above it.
    /// </summary>
    private static readonly HashSet<string> CurrentProtectedPinSchemaUpgradeAndUnifiedMigrationIds =
        CurrentProtectedPinSchemaUpgradeMigrationIds
            .Concat(HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1.UpgradeBoundaryMigrationIds)
            .Concat(HybridEdgeOrderKernelEngineFenceMigrationV1.UpgradeBoundaryMigrationIds)
            .ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Names required by the overlay-set redispatch migration, plus the transport transition
    /// trigger. If that trigger is already among the required names, ToHashSet still keeps only one
    /// copy.
    /// </summary>
    private static readonly HashSet<string> TechnicalRedispatchSchemaUpgradeObjectNames =
        HybridEdgeTechnicalConflictRedispatchOverlaySetMigrationV1.RequiredSchemaObjects
            .Append("trg_hybrid_edge_command_v2_transport_transition")
            .ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Three ids for the redispatch step: the outage budget retirement, the redispatch itself and
    /// its overlay set. This set pairs with the object set above and feeds
    /// TechnicalRedispatchAndTerminalReleaseUpgradeMigrationIds.
    /// </summary>
    private static readonly HashSet<string> TechnicalRedispatchSchemaUpgradeMigrationIds = new(StringComparer.Ordinal)
    {
        "20260825_0099_offline_outage_budget_retirement_v1",
        "20260825_0100_technical_conflict_redispatch_v1",
        "20260825_0101_technical_conflict_redispatch_overlay_set_v1"
    };

    /// <summary>
    /// Built by the same expression as TechnicalRedispatchSchemaUpgradeObjectNames, so both hold
    /// identical names but are separate instances. The two variants differ only in their id sets;
    /// this one pairs with the single overlay-set id below.
    /// </summary>
    private static readonly HashSet<string> TechnicalRedispatchOverlaySetSchemaUpgradeObjectNames =
        HybridEdgeTechnicalConflictRedispatchOverlaySetMigrationV1.RequiredSchemaObjects
            .Append("trg_hybrid_edge_command_v2_transport_transition")
            .ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Only the overlay-set id, which is a subset of TechnicalRedispatchSchemaUpgradeMigrationIds.
    /// The overlay-set variants therefore cover fewer migration ids than the wider redispatch ones.
    /// </summary>
    private static readonly HashSet<string> TechnicalRedispatchOverlaySetSchemaUpgradeMigrationIds = new(StringComparer.Ordinal)
    {
        "20260825_0101_technical_conflict_redispatch_overlay_set_v1"
    };

    /// <summary>
    /// Refers to the migration type's own set rather than a copy. Lookups through this field use
    /// whatever comparer that set was built with, which may differ from the ordinal comparer used
    /// by the sets built here.
    /// </summary>
    private static readonly IReadOnlySet<string> TerminalAggregateClaimReleaseSchemaUpgradeObjectNames =
        HybridEdgeTerminalAggregateClaimReleaseMigrationV1.UpgradeBoundaryObjectNames;
    /// <summary>
    /// One id for the claim-release step. It is joined with the version-slot ids into
    /// TerminalAggregateClaimAndVersionSlotReleaseUpgradeMigrationIds and into both
    /// redispatch-and-terminal id unions.
    /// </summary>
    private static readonly HashSet<string> TerminalAggregateClaimReleaseSchemaUpgradeMigrationIds = new(StringComparer.Ordinal)
    {
        "20260826_0112_terminal_aggregate_claim_release_v1"
    };

    /// <summary>
    /// Version-slot release boundary objects merged from four migrations: terminal aggregate
    /// version slots, receipt print version slots, receipt print authority binding, and the
    /// inventory order lifecycle terminal head rewind. Any name exported by more than one of them
    /// is kept once.
    /// </summary>
    private static readonly HashSet<string> TerminalAggregateVersionSlotReleaseSchemaUpgradeObjectNames =
        HybridEdgeTerminalAggregateVersionSlotReleaseMigrationV1.UpgradeBoundaryObjectNames
            .Concat(HybridEdgeReceiptPrintVersionSlotReleaseMigrationV1.UpgradeBoundaryObjectNames)
            .Concat(HybridEdgeReceiptPrintAuthorityBindingMigrationV1.UpgradeBoundaryObjectNames)
            .Concat(HybridEdgePosInventoryOrderLifecycleTerminalHeadRewindMigrationV1.UpgradeBoundaryObjectNames)
            .ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Four literal ids whose names follow the four object sources above, in the same sequence.
    /// Worked example: adding the claim-release id gives
    /// TerminalAggregateClaimAndVersionSlotReleaseUpgradeMigrationIds five entries, because all
    /// five ids are distinct.
    /// </summary>
    private static readonly HashSet<string> TerminalAggregateVersionSlotReleaseSchemaUpgradeMigrationIds = new(StringComparer.Ordinal)
    {
        "20260826_0113_terminal_aggregate_version_slot_release_v1",
        "20260829_0119_receipt_print_version_slot_release_v1",
        "20260829_0120_receipt_print_authority_binding_v1",
        "20260831_0123_inventory_order_lifecycle_terminal_head_rewind_v1"
    };
    /// <summary>
    /// Union of the claim-release and version-slot object names. The claim-release names come from
    /// the migration type's set and are re-hashed here under ordinal comparison. Both inputs must
    /// be declared above this field.
    /// </summary>
    private static readonly HashSet<string> TerminalAggregateClaimAndVersionSlotReleaseUpgradeObjectNames =
        TerminalAggregateClaimReleaseSchemaUpgradeObjectNames
            .Concat(TerminalAggregateVersionSlotReleaseSchemaUpgradeObjectNames)
            .ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Five ids: the claim-release id followed by the four version-slot ids, none repeated.
    /// </summary>
    private static readonly HashSet<string> TerminalAggregateClaimAndVersionSlotReleaseUpgradeMigrationIds =
        TerminalAggregateClaimReleaseSchemaUpgradeMigrationIds
            .Concat(TerminalAggregateVersionSlotReleaseSchemaUpgradeMigrationIds)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Redispatch object names joined with both terminal release object sets. It is the base of
    /// LegacyPaymentRetirementNeutralExcludedObjectNames.
    /// </summary>
    private static readonly HashSet<string> TechnicalRedispatchAndTerminalReleaseUpgradeObjectNames =
        TechnicalRedispatchSchemaUpgradeObjectNames
            .Concat(TerminalAggregateClaimReleaseSchemaUpgradeObjectNames)
            .Concat(TerminalAggregateVersionSlotReleaseSchemaUpgradeObjectNames)
            .ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Three redispatch ids plus five terminal release ids give eight distinct ids. Both legacy
    /// payment retirement id sets start from this union.
    /// </summary>
    private static readonly HashSet<string> TechnicalRedispatchAndTerminalReleaseUpgradeMigrationIds =
        TechnicalRedispatchSchemaUpgradeMigrationIds
            .Concat(TerminalAggregateClaimReleaseSchemaUpgradeMigrationIds)
            .Concat(TerminalAggregateVersionSlotReleaseSchemaUpgradeMigrationIds)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Holds the same objects as TechnicalRedispatchAndTerminalReleaseUpgradeObjectNames, because
    /// its redispatch part is built by an identical expression. The two variants differ only in
    /// their id sets.
    /// </summary>
    private static readonly HashSet<string> TechnicalRedispatchOverlaySetAndTerminalReleaseUpgradeObjectNames =
        TechnicalRedispatchOverlaySetSchemaUpgradeObjectNames
            .Concat(TerminalAggregateClaimReleaseSchemaUpgradeObjectNames)
            .Concat(TerminalAggregateVersionSlotReleaseSchemaUpgradeObjectNames)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The overlay-set id plus the five terminal release ids, six in all. The wider redispatch
    /// union has eight, because this one leaves out the outage budget retirement id and the base
    /// redispatch id.
    /// </summary>
    private static readonly HashSet<string> TechnicalRedispatchOverlaySetAndTerminalReleaseUpgradeMigrationIds =
        TechnicalRedispatchOverlaySetSchemaUpgradeMigrationIds
            .Concat(TerminalAggregateClaimReleaseSchemaUpgradeMigrationIds)
            .Concat(TerminalAggregateVersionSlotReleaseSchemaUpgradeMigrationIds)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Tables, indexes and triggers named for the current operational schema. Literals are mixed
    /// with spreads of five migration types' RequiredSchemaObjects, copied in the order written.
    /// Being an array, it keeps both copies of any name that appears both as a literal and in a
    /// spread source. It includes the two LocalInfrastructureTables names and, as literals, the
    /// four cache tables from DisposableEdgeCacheTables.
    /// </summary>
    private static readonly string[] CurrentOperationalRequiredSchemaObjects =
    [
        "schema_migrations", "local_nodes", "local_node_metadata",
        "hybrid_edge_command_v2_journal", "hybrid_edge_command_v2_bundle_pins",
        "hybrid_edge_command_v2_dependencies", "hybrid_edge_command_v2_aggregate_fences",
        "ix_hybrid_edge_command_v2_transport", "ix_hybrid_edge_command_v2_aggregate",
        "ux_hybrid_edge_command_v2_reserved_aggregate_version", "ix_hybrid_edge_command_v2_pins_generation",
        "ix_hybrid_edge_command_v2_dependencies_prerequisite",
        "trg_hybrid_edge_command_v2_journal_validate_insert", "trg_hybrid_edge_command_v2_journal_immutable",
        "trg_hybrid_edge_command_v2_transport_transition", "trg_hybrid_edge_command_v2_journal_delete_guard",
        "trg_hybrid_edge_command_v2_pins_immutable", "trg_hybrid_edge_command_v2_pins_delete_guard",
        "trg_hybrid_edge_command_v2_pins_validate",
        "trg_hybrid_edge_command_v2_dependencies_immutable", "trg_hybrid_edge_command_v2_dependencies_delete_guard",
        "trg_hybrid_edge_command_v2_dependencies_validate", "trg_hybrid_edge_command_v2_fences_validate_insert",
        "trg_hybrid_edge_command_v2_fences_validate_update", "trg_hybrid_edge_command_v2_fences_delete_guard",
        "hybrid_edge_operation_admission_v3", "hybrid_edge_operation_admission_v3_heads",
        "hybrid_edge_operation_admission_v3_activations", "hybrid_edge_operation_admission_v3_active_generation",
        "trg_hybrid_edge_operation_admission_v3_mark_new",
        "trg_hecv2_local_current_identity_immutable",
        "trg_hybrid_edge_operation_admission_v3_state",
        "trg_hybrid_edge_operation_admission_v3_insert",
        "trg_hybrid_edge_operation_admission_v3_head_insert",
        "trg_hybrid_edge_operation_admission_v3_active_rotate",
        "trg_hybrid_edge_command_v2_operational_envelopes_immutable",
        "trg_hybrid_edge_command_v2_operational_envelopes_validate",
        "hybrid_edge_command_v2_branch_authority_fence",
        "trg_hybrid_edge_command_v2_branch_authority_fence_update",
        "trg_hybrid_edge_command_v2_branch_authority_fence_delete",
        "hybrid_edge_command_v2_dispatch_attempts", "hybrid_edge_command_v2_dispatch_claims",
        "trg_hybrid_edge_command_v2_dispatch_attempts_validate_insert",
        "hybrid_edge_command_v2_conflict_repairs_v1", "trg_he_command_conflict_repair_immutable_v1",
        "trg_he_command_conflict_repair_delete_guard_v1", "trg_he_command_conflict_repair_validate_insert_v1",
        "trg_he_command_conflict_repair_journal_transition_v1",
        "hybrid_edge_command_v2_technical_redispatch_authorizations_v1",
        "trg_he_technical_redispatch_authorization_immutable_v1",
        "trg_he_technical_redispatch_authorization_delete_guard_v1",
        "trg_he_technical_redispatch_authorization_validate_insert_v1",
        "trg_he_technical_redispatch_journal_transition_v1",
        "trg_he_technical_redispatch_overlay_reactivate_v1",
        "hybrid_edge_receipt_admission_quarantine_recoveries_v1",
        "trg_he_receipt_admission_quarantine_recovery_insert_v1",
        "trg_he_receipt_admission_quarantine_recovery_immutable_v1",
        "trg_he_receipt_admission_quarantine_recovery_delete_v1",
        "trg_he_receipt_admission_quarantine_recovery_transition_v1",
        "hybrid_edge_technical_redispatch_exact_overlay_sets_v1",
        "trg_he_technical_redispatch_claim_update_guard_v1",
        "trg_he_technical_redispatch_claim_delete_guard_v1",
        "trg_he_technical_redispatch_claim_insert_guard_v1",
        "trg_he_technical_redispatch_overlay_binding_update_guard_v1",
        "trg_he_technical_redispatch_overlay_delete_guard_v1",
        "trg_he_technical_redispatch_overlay_insert_guard_v1",
        "trg_he_technical_redispatch_discount_insert_guard_v1",
        "trg_he_technical_redispatch_discount_move_guard_v1",
        .. HybridEdgeTerminalAggregateClaimReleaseMigrationV1.RequiredSchemaObjects,
        .. HybridEdgeTerminalAggregateVersionSlotReleaseMigrationV1.RequiredSchemaObjects,
        .. HybridEdgeCanonicalOrderHeadAttachmentMigrationV1.RequiredSchemaObjects,
        "edge_runtime_state",
        "edge_cache_download_receipts",
        "edge_cache_manifests",
        "edge_cache_entries",
        "ix_edge_cache_entries_scope_stored",
        "trg_edge_runtime_state_guard_insert",
        "hybrid_edge_branch_authority_current_v1",
        "hybrid_edge_branch_authority_receipts_v1",
        "hybrid_edge_branch_authority_supervisor_v1",
        "hybrid_edge_branch_authority_fence_receipts_v1",
        "hybrid_edge_branch_authority_domain_intake_lease_v1",
        "hybrid_edge_branch_reconciliation_receipts_v1",
        "hybrid_edge_branch_reconciliation_applied_snapshots_v1",
        "trg_hybrid_edge_branch_authority_receipt_update_v1",
        "trg_hybrid_edge_branch_authority_fence_receipt_update_v1",
        "trg_he_branch_reconciliation_receipt_update_v1",
        "trg_he_branch_reconciliation_applied_update_v1",
        "hybrid_edge_lan_request_proofs",
        "hybrid_edge_lan_principal_fences",
        "hybrid_edge_managed_lan_leader_continuity",
        "hybrid_edge_full_offline_provisional_shift_activations_v1",
        "hybrid_edge_full_offline_register_open_consumptions_v1",
        "hybrid_edge_operation_bound_print_evidence_v1",
        "hybrid_edge_operation_bound_print_authority_proof_v1",
        "hybrid_edge_local_operation_bound_print_jobs_v1",
        "hybrid_edge_print_manual_operator_receipts_v1",
        "trg_print_manual_operator_receipt_identity_immutable",
        "trg_print_manual_operator_receipt_outcome_transition",
        "trg_print_manual_operator_receipt_delete_guard",
        "trg_print_manual_operator_receipt_job_binding",
        "hybrid_edge_local_operation_bound_cloud_print_claims_v1",
        "hybrid_edge_inventory_lifecycle_events_v2",
        "hybrid_edge_inventory_lifecycle_heads_v2",
        "ix_he_inventory_lifecycle_event_scope",
        "ix_he_inventory_lifecycle_parent_receipt",
        .. HybridEdgePosInventoryOrderLifecycleTerminalHeadRewindMigrationV1.RequiredSchemaObjects,
        "hybrid_edge_command_v2_compact_receipts",
        .. HybridEdgeCompactOperationalIdentityMigrationV1.RequiredSchemaObjects,
        "hybrid_edge_print_compact_receipts_v1",
        "hybrid_edge_customer_contacts",
        "hybrid_edge_external_order_projection_read_overlays_v1",
        "ix_he_external_order_projection_overlay_scope_version",
        "trg_he_external_order_projection_overlay_update_guard",
        "low_stock_notification_states",
        "low_stock_notification_seen_states",
        "realtime_event_outbox",
        "realtime_event_source_receipts",
        "realtime_event_stream_state",
        "ix_realtime_event_outbox_visible_sequence",
        "ix_realtime_event_outbox_stream_sequence",
        "ix_realtime_event_outbox_operation",
        "ix_realtime_event_source_receipts_tenant",
        "ix_realtime_event_source_receipts_replay",
        "trg_hybrid_edge_command_v2_status_event_required",
        "trg_hybrid_edge_command_v2_initial_status_event_required"
    ];

    /// <summary>
    /// Predecessor-side id set for the legacy payment retirement. It holds the eight-id redispatch
    /// and terminal union, the legacy alternate payment writer retirement id, and the unified
    /// payment reversal and order kernel engine fence boundary ids. Beyond the current-side set, it
    /// adds only that retirement id.
    /// </summary>
    private static readonly HashSet<string> LegacyPaymentRetirementPredecessorExcludedMigrationIds =
        TechnicalRedispatchAndTerminalReleaseUpgradeMigrationIds
            .Append("20260826_0114_legacy_alternate_payment_writer_retirement_v1")
            .Concat(HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1.UpgradeBoundaryMigrationIds)
            .Concat(HybridEdgeOrderKernelEngineFenceMigrationV1.UpgradeBoundaryMigrationIds)
            .ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// The same union as the predecessor-side set, without the legacy alternate payment writer
    /// retirement id.
    /// </summary>
    private static readonly HashSet<string> LegacyPaymentRetirementCurrentExcludedMigrationIds =
        TechnicalRedispatchAndTerminalReleaseUpgradeMigrationIds
            .Concat(HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1.UpgradeBoundaryMigrationIds)
            .Concat(HybridEdgeOrderKernelEngineFenceMigrationV1.UpgradeBoundaryMigrationIds)
            .ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// One object-name set used for both sides: the redispatch and terminal release objects plus
    /// the boundary objects of the unified payment reversal and order kernel engine fence
    /// migrations.
    /// </summary>
    private static readonly HashSet<string> LegacyPaymentRetirementNeutralExcludedObjectNames =
        TechnicalRedispatchAndTerminalReleaseUpgradeObjectNames
            .Concat(HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1.UpgradeBoundaryObjectNames)
            .Concat(HybridEdgeOrderKernelEngineFenceMigrationV1.UpgradeBoundaryObjectNames)
            .ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Retired table names from both the outage budget retirement and the legacy alternate payment
    /// writer retirement. The current-side set below keeps only the first source, so the payment
    /// writer's retired tables appear only in this set.
    /// </summary>
    private static readonly HashSet<string> LegacyPaymentRetirementPredecessorExcludedTableNames =
        HybridEdgeOfflineOutageBudgetRetirementV1.RetiredTableNames
            .Concat(HybridEdgeLegacyAlternatePaymentWriterRetirement.RetiredTableNames)
            .ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Only the outage budget retirement's table names, re-hashed under ordinal comparison.
    /// </summary>
    private static readonly HashSet<string> LegacyPaymentRetirementCurrentExcludedTableNames =
        HybridEdgeOfflineOutageBudgetRetirementV1.RetiredTableNames
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Objects tied to the command journal local current source step: the journal table, the
    /// admission mark-new and local current identity triggers, and the two fence_pins triggers. The
    /// first three also appear among the literals of CurrentOperationalRequiredSchemaObjects; the
    /// two fence_pins triggers do not.
    /// </summary>
    private static readonly HashSet<string> LocalCurrentSourceMigrationBoundaryObjectNames = new(StringComparer.Ordinal)
    {
        "hybrid_edge_command_v2_journal",
        "trg_hybrid_edge_operation_admission_v3_mark_new",
        "trg_hecv2_local_current_identity_immutable",
        "trg_hybrid_edge_command_v2_fence_pins_insert",
        "trg_hybrid_edge_command_v2_fence_pins_update"
    };
    /// <summary>
    /// The one id of that step. LocalCurrentOrderCashSourceUpgradeMigrationIds repeats it as a
    /// literal rather than reading this set, so changing one does not change the other.
    /// </summary>
    private static readonly HashSet<string> LocalCurrentSourceMigrationBoundaryMigrationIds = new(StringComparer.Ordinal)
    {
        "20260912_0142_hybrid_edge_command_journal_local_current_source_v1"
    };

    /// <summary>
    /// Four local current order ids kept as an ordered array. Two of them share a sequence prefix
    /// and differ only in their suffix, so they remain separate entries under ordinal comparison.
    /// </summary>
    private static readonly string[] LocalCurrentOrderMigrationMarkerIds =
    [
        "20260912_0132_hybrid_edge_local_current_order_v1",
        "20260912_0132_hybrid_edge_local_current_order_history_v2",
        "20260913_0001_hybrid_edge_local_current_order_nullable_payment_type_v1",
        "20260913_0200_hybrid_edge_local_current_order_opaque_stock_movement_v1"
    ];
    /// <summary>
    /// Objects for the combined local current order, cash movement and journal source upgrade. It
    /// merges the order migration's boundary objects, the cash movement migration's required
    /// objects, and the five names of LocalCurrentSourceMigrationBoundaryObjectNames, which must be
    /// declared above this field.
    /// </summary>
    private static readonly HashSet<string> LocalCurrentOrderCashSourceUpgradeObjectNames =
        HybridEdgeLocalCurrentOrderMigrationV1.UpgradeBoundaryObjectNames
            .Concat(HybridEdgeLocalCurrentCashMovementMigrationV1.RequiredSchemaObjects)
            .Concat(LocalCurrentSourceMigrationBoundaryObjectNames)
            .ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// The four order marker ids plus the cash movement id and the journal source id, six distinct
    /// ids in all. The last id equals the single entry of
    /// LocalCurrentSourceMigrationBoundaryMigrationIds.
    /// </summary>
    private static readonly HashSet<string> LocalCurrentOrderCashSourceUpgradeMigrationIds =
        LocalCurrentOrderMigrationMarkerIds
            .Append("20260912_0133_hybrid_edge_local_current_cash_movement_v1")
            .Append("20260912_0142_hybrid_edge_command_journal_local_current_source_v1")
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Widens the order, cash and source object union with the payment baseline fence rebase
    /// boundary objects.
    /// </summary>
    private static readonly HashSet<string> LocalCurrentOrderCashSourcePaymentBaselineUpgradeObjectNames =
        HybridEdgePaymentBaselineFenceRebaseMigrationV1.UpgradeBoundaryObjectNames
            .Concat(LocalCurrentOrderCashSourceUpgradeObjectNames)
            .ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// The matching widening for ids: the rebase boundary ids joined with the six order, cash and
    /// source ids, with any overlap collapsed.
    /// </summary>
    private static readonly HashSet<string> LocalCurrentOrderCashSourcePaymentBaselineUpgradeMigrationIds =
        HybridEdgePaymentBaselineFenceRebaseMigrationV1.UpgradeBoundaryMigrationIds
            .Concat(LocalCurrentOrderCashSourceUpgradeMigrationIds)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Just the two fence_pins triggers. CurrentOperationalFenceGuardRepairObjectNames below holds
    /// the same two names in a separate instance, so adding to one set leaves the other as it is.
    /// </summary>
    private static readonly HashSet<string> OrderCreateContextPinFenceObjectNames = new(StringComparer.Ordinal)
    {
        "trg_hybrid_edge_command_v2_fence_pins_insert",
        "trg_hybrid_edge_command_v2_fence_pins_update"
    };
    private static readonly HashSet<string> CurrentOperationalFenceGuardRepairObjectNames = new(StringComparer.Ordinal)
    {
        "trg_hybrid_edge_command_v2_fence_pins_insert",
        "trg_hybrid_edge_command_v2_fence_pins_update"
    };

    /// <summary>
    /// Boundary objects of four fence-related migrations: the unified payment reversal protected
    /// pin, the order kernel engine fence, the receipt print contract v2 fence and the receipt
    /// print provenance pin.
    /// </summary>
    private static readonly HashSet<string> UnifiedPaymentReversalAndOrderKernelEngineFenceObjectNames =
        HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1.UpgradeBoundaryObjectNames
            .Concat(HybridEdgeOrderKernelEngineFenceMigrationV1.UpgradeBoundaryObjectNames)
            .Concat(HybridEdgeReceiptPrintContractV2FenceMigrationV1.UpgradeBoundaryObjectNames)
            .Concat(HybridEdgeReceiptPrintProvenancePinMigrationV1.UpgradeBoundaryObjectNames)
            .ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Boundary ids from the same four migrations, taken in the same order as the object union
    /// above.
    /// </summary>
    private static readonly HashSet<string> UnifiedPaymentReversalAndOrderKernelEngineFenceMigrationIds =
        HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1.UpgradeBoundaryMigrationIds
            .Concat(HybridEdgeOrderKernelEngineFenceMigrationV1.UpgradeBoundaryMigrationIds)
            .Concat(HybridEdgeReceiptPrintContractV2FenceMigrationV1.UpgradeBoundaryMigrationIds)
            .Concat(HybridEdgeReceiptPrintProvenancePinMigrationV1.UpgradeBoundaryMigrationIds)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Tenant-scoped tables, written as one ordered array. The four cache tables are spread in
    /// after the command journal, and local_nodes is last. Every table named in TenantBindingTables
    /// appears here, but some tables here have no binding entry, such as the quarantine recoveries,
    /// the dispatch claims and local_nodes.
    /// </summary>
    private static readonly string[] ResettableTenantScopedTables =
    [
        "hybrid_edge_receipt_admission_quarantine_recoveries_v1",
        "hybrid_edge_command_v2_technical_redispatch_authorizations_v1",
        "hybrid_edge_command_v2_conflict_repairs_v1",
        "hybrid_edge_inventory_lifecycle_event_dispositions_v1",
        "hybrid_edge_inventory_lifecycle_heads_v2",
        "hybrid_edge_inventory_lifecycle_events_v2",
        "hybrid_edge_customer_contacts",
        "hybrid_edge_external_order_projection_read_overlays_v1",
        "hybrid_edge_branch_authority_fence_receipts_v1",
        "hybrid_edge_branch_authority_domain_intake_lease_v1",
        "hybrid_edge_branch_authority_supervisor_v1",
        "hybrid_edge_branch_operation_lifecycle",
        "hybrid_edge_branch_authority_receipts_v1",
        "hybrid_edge_branch_authority_current_v1",
        "hybrid_edge_branch_reconciliation_receipts_v1",
        "hybrid_edge_branch_reconciliation_applied_snapshots_v1",
        "hybrid_edge_command_v2_branch_authority_fence",
        "hybrid_edge_command_v2_operational_envelopes",
        "hybrid_edge_command_v2_operational_identities",
        "hybrid_edge_full_offline_provisional_shift_activations_v1",
        "hybrid_edge_full_offline_register_open_consumptions_v1",
        "hybrid_edge_local_operation_bound_cloud_print_claims_v1",
        "hybrid_edge_print_manual_operator_receipts_v1",
        "hybrid_edge_local_operation_bound_print_jobs_v1",
        "hybrid_edge_operation_bound_print_authority_proof_v1",
        "hybrid_edge_operation_bound_print_evidence_v1",
        "hybrid_edge_operation_admission_v3_active_generation",
        "hybrid_edge_operation_admission_v3_heads",
        "hybrid_edge_operation_admission_v3_activations",
        "hybrid_edge_operation_admission_v3",
        "hybrid_edge_managed_lan_leader_continuity",
        "hybrid_edge_operation_admission_registration_saga_v3",
        "hybrid_edge_lan_principal_fences",
        "hybrid_edge_lan_request_proofs",
        "hybrid_edge_command_v2_dispatch_claims",
        "hybrid_edge_command_v2_dispatch_attempts",
        "hybrid_edge_command_v2_permission_evidence",
        "hybrid_edge_canonical_order_head_attachments",
        "hybrid_edge_aggregate_overlay_canonicalizations",
        "hybrid_edge_aggregate_overlay_authority_proofs",
        "hybrid_edge_command_v2_aggregate_claims",
        "hybrid_edge_aggregate_overlays",
        "hybrid_edge_command_v2_dependencies",
        "hybrid_edge_command_v2_protected_pins",
        "hybrid_edge_command_v2_bundle_pins",
        "hybrid_edge_command_v2_aggregate_fences",
        "hybrid_edge_command_v2_compact_operational_identities_v1",
        "hybrid_edge_command_v2_compact_receipts",
        "hybrid_edge_print_compact_receipts_v1",
        "hybrid_edge_order_discount_overlays",
        "hybrid_edge_command_v2_journal",
        .. DisposableEdgeCacheTables,
        "realtime_event_source_receipts",
        "realtime_event_outbox",
        "realtime_event_stream_state",
        "low_stock_notification_states",
        "low_stock_notification_seen_states",
        "local_nodes"
    ];

    /// <summary>
    /// Local current order, payment, refund, stock and cash tables. None of them appear in the
    /// tenant-scoped lists or the binding tables.
    /// </summary>
    private static readonly string[] LocalCurrentOwnedTables =
    [
        "hybrid_edge_local_current_orders",
        "hybrid_edge_local_current_order_items",
        "hybrid_edge_local_current_order_payment_ledger",
        "hybrid_edge_local_current_order_refund_ledger",
        "hybrid_edge_local_current_order_stock_movement_refs",
        "hybrid_edge_local_current_order_payment_item_allocations",
        "hybrid_edge_local_current_order_refund_payment_allocations",
        "hybrid_edge_local_current_order_item_return_facts",
        "hybrid_edge_local_current_order_source_watermarks",
        "hybrid_edge_local_current_payment_policies",
        "hybrid_edge_local_current_order_opaque_stock_movements",
        "hybrid_edge_local_current_cash_balances",
        "hybrid_edge_local_current_cash_movements"
    ];
    /// <summary>
    /// Legacy sync, audit and journal tables. One entry comes from
    /// LegacyRuntimeCutoverQuarantineTableName rather than a literal. The
    /// hybrid_edge_command_journal named here is a different table from the
    /// hybrid_edge_command_v2_journal in the tenant-scoped lists.
    /// </summary>
    private static readonly string[] LegacyRuntimeTables =
    [
        "sync_outbox_before_discarded_status",
        "sync_outbox",
        "sync_inbox",
        "sync_watermarks",
        "conflict_records",
        "audit_log",
        "projection_reconciliation_state",
        "sync_read_models",
        LegacyRuntimeCutoverQuarantineTableName,
        "hybrid_edge_command_journal"
    ];
    /// <summary>
    /// ToArray takes a separate copy of the resettable list once, at type initialization. It
    /// matches that list's contents and order, but a write to either array does not reach the
    /// other. It must stay below ResettableTenantScopedTables, or the copy would be taken from
    /// null.
    /// </summary>
    private static readonly string[] TenantScopedTables = ResettableTenantScopedTables.ToArray();
    /// <summary>
    /// The migration log and node metadata tables. Both are listed in
    /// CurrentOperationalRequiredSchemaObjects but appear in neither tenant-scoped list.
    /// </summary>
    private static readonly string[] LocalInfrastructureTables =
    [
        "schema_migrations",
        "local_node_metadata"
    ];

    /// <summary>
    /// Per-table flags for tenant and node binding. RequiresTenant is true in every entry.
    /// RequiresNodeId is false for three tables: the domain intake lease, the reconciliation
    /// receipts and the LAN principal fences. Each table named here also appears in
    /// ResettableTenantScopedTables.
    /// </summary>
    private static readonly (string TableName, bool RequiresTenant, bool RequiresNodeId)[] TenantBindingTables =
    [
        ("hybrid_edge_inventory_lifecycle_event_dispositions_v1", true, true),
        ("hybrid_edge_inventory_lifecycle_heads_v2", true, true),
        ("hybrid_edge_inventory_lifecycle_events_v2", true, true),
        ("hybrid_edge_customer_contacts", true, true),
        ("hybrid_edge_external_order_projection_read_overlays_v1", true, true),
        ("hybrid_edge_branch_authority_fence_receipts_v1", true, true),
        ("hybrid_edge_branch_authority_domain_intake_lease_v1", true, false),
        ("hybrid_edge_branch_authority_supervisor_v1", true, true),
        ("hybrid_edge_branch_operation_lifecycle", true, true),
        ("hybrid_edge_branch_authority_receipts_v1", true, true),
        ("hybrid_edge_branch_authority_current_v1", true, true),
        ("hybrid_edge_branch_reconciliation_receipts_v1", true, false),
        ("hybrid_edge_branch_reconciliation_applied_snapshots_v1", true, true),
        ("hybrid_edge_command_v2_operational_envelopes", true, true),
        ("hybrid_edge_full_offline_provisional_shift_activations_v1", true, true),
        ("hybrid_edge_full_offline_register_open_consumptions_v1", true, true),
        ("hybrid_edge_local_operation_bound_cloud_print_claims_v1", true, true),
        ("hybrid_edge_local_operation_bound_print_jobs_v1", true, true),
        ("hybrid_edge_operation_bound_print_authority_proof_v1", true, true),
        ("hybrid_edge_operation_bound_print_evidence_v1", true, true),
        ("hybrid_edge_operation_admission_v3_active_generation", true, true),
        ("hybrid_edge_operation_admission_v3_heads", true, true),
        ("hybrid_edge_operation_admission_v3_activations", true, true),
        ("hybrid_edge_managed_lan_leader_continuity", true, true),
        ("hybrid_edge_lan_request_proofs", true, true),
        ("hybrid_edge_lan_principal_fences", true, false),
        ("hybrid_edge_canonical_order_head_attachments", true, true),
        ("hybrid_edge_aggregate_overlay_canonicalizations", true, true),
        ("hybrid_edge_aggregate_overlay_authority_proofs", true, true),
        ("hybrid_edge_command_v2_aggregate_claims", true, true),
        ("hybrid_edge_aggregate_overlays", true, true),
        ("hybrid_edge_command_v2_compact_operational_identities_v1", true, true),
        ("hybrid_edge_command_v2_compact_receipts", true, true),
        ("hybrid_edge_print_compact_receipts_v1", true, true),
        ("hybrid_edge_command_v2_journal", true, true),
        ("hybrid_edge_order_discount_overlays", true, true),
        ("realtime_event_source_receipts", true, true),
        ("realtime_event_outbox", true, true)
    ];

    /// <summary>
    /// The same tuple shape for the four cache and runtime-state tables, with both flags true, kept
    /// apart from TenantBindingTables. Its names match DisposableEdgeCacheTables but are written
    /// out again rather than derived from it.
    /// </summary>
    private static readonly (string TableName, bool RequiresTenant, bool RequiresNodeId)[] DisposableEdgeCacheTenantBindingTables =
    [
        ("edge_runtime_state", true, true),
        ("edge_cache_download_receipts", true, true),
        ("edge_cache_manifests", true, true),
        ("edge_cache_entries", true, true)
    ];

    /// <summary>
    /// The inventory lifecycle terminal head rewind boundary ids plus one appended bridge operation
    /// retention id. If the rewind ids already contain that id, the set stores it once.
    /// </summary>
    private static readonly HashSet<string> InventoryLifecycleTerminalHeadRewindAttestedUpgradeMigrationIds =
        HybridEdgePosInventoryOrderLifecycleTerminalHeadRewindMigrationV1.UpgradeBoundaryMigrationIds
            .Append("20260822_0100_hybrid_edge_bridge_operation_retention_v1")
            .ToHashSet(StringComparer.Ordinal);
}

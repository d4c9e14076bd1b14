/*
 * Declares the fixed outcome, disposition and reason vocabularies used by the hybrid edge bridge
 * code, as enums and as string constants. A result with more than two cases gets its own named
 * member rather than a boolean. Several enums start their members at 1, so a zero or default value
 * matches no named case. Changing a string constant's text changes the value every consumer
 * compares against, even though the constant's name stays the same.
 */
namespace DraviLin.Bridge.Services;

internal enum HybridEdgeAggregateOverlayCanonicalInclusionCandidatePurposeV1
{
    ActiveOverlayCanonicalization,
    CanonicalOrderHeadRefresh,
}

internal enum HybridEdgeAggregateOverlayCanonicalizationOutcomeV2
{
    NoMatch,
    Canonicalized,
    AlreadyCanonicalized,
    UnsupportedClaimBundle,
}

internal enum HybridEdgeBranchAuthorityDomainIntakeLeasePreparationResult
{
    Blocked,
    Prepared,
    NoLeaseRequired,
}

internal enum HybridEdgeBranchAuthorityRenewalDrainDecisionV1
{
    /// <summary>
    /// Values start at 1, so default(HybridEdgeBranchAuthorityRenewalDrainDecisionV1) is 0 and is
    /// not a named decision; Refresh is the only member that is not a deferral.
    /// </summary>
    Refresh = 1,
    DeferLeaderEpochTransition = 2,
    DeferNonCurrentCommandAuthority = 3,
    DeferAuthorityUnavailable = 4,
}

internal static class HybridEdgeBranchAuthorityRenewalReasonsV1
{
    /// <summary>
    /// Each reason is a fixed snake_case string, and all of them share the branch_authority_renew
    /// prefix.
    /// </summary>
    internal const string NotObserved = "branch_authority_renewal_not_observed";
    internal const string Renewed = "branch_authority_renewed";
    internal const string PrincipalLeaseUnavailable = "branch_authority_renewal_principal_lease_unavailable";
    internal const string LeaderTransitionDrainPending = "branch_authority_renewal_leader_transition_drain_pending";
    internal const string NonCurrentWorkPending = "branch_authority_renewal_noncurrent_work_pending";
    internal const string AuthorityUnavailableDuringDrain = "branch_authority_renewal_authority_unavailable_during_drain";
    internal const string CloudRefreshRejected = "branch_authority_renewal_cloud_refresh_rejected";
    internal const string OperationalPublicationUnavailable = "branch_authority_renewal_operational_publication_unavailable";
    internal const string Exception = "branch_authority_renewal_exception";
}

internal enum HybridEdgeBranchAuthoritySourceBindingDisposition
{
    /// <summary>
    /// Members without explicit values are numbered in declaration order, including the several
    /// listed on one line, so Invalid is 0 and is the default; inserting a member anywhere above
    /// the end renumbers every member after it.
    /// </summary>
    Invalid,
    ExactOperational,
    CorrectedParentTransitionOnly,
    LegacyChildProjectionTransitionOnly,
    SameEpochLeaderRenewalReadThrough,
    HistoricalCorrectedParentTransitionOnly,
    StaleOlder, StaleOlderBenign, StaleCurrentRoundTruncation, StaleDivergent, Poisoned, Unverifiable, ExactNonOperational, LegacyReceiptArchiveAndSupersedeOnly,
}

internal enum HybridEdgeBranchAuthoritySupervisorPeerDisposition
{
    Unavailable,
    Exact,
    AttestationMismatch,
    LegacyOneByte,
    Unverifiable,
}

/// <summary>
/// Byte-backed with explicit values: Unavailable is 0, so a zeroed byte reads as Unavailable, and
/// the other states are 81 through 84; any other byte value matches no named member.
/// </summary>
internal enum HybridEdgeBranchAuthoritySupervisorReadiness : byte
{
    Unavailable = 0,
    Ready = 81,
    Armed = 82,
    Retiring = 83,
    Inspecting = 84,
}

internal enum HybridEdgeBranchReconciliationPublishState
{
    AuthorityEnvelopeReady,
    ReceiptAcceptedActivationPending,
    DeliveryUnknown,
    ReceiptRejected,
    ReconciliationCompleted,
}

internal enum HybridEdgeBridgeParentAuthorityLeaseRelationV2
{
    Mismatch,
    Exact,
    EarlierChild,
    CompatibleSameEpochForwardExpiry,
    RenewedSameBridge,
}

internal enum HybridEdgeBundleAcquisitionSource
{
    /// <summary>
    /// Numbered from 1, so an unset value (0) is neither Cache nor Cloud.
    /// </summary>
    Cache = 1,
    Cloud = 2,
}

internal enum HybridEdgeBundleAuthorizationBasis
{
    /// <summary>
    /// Also numbered from 1, so a default value names no authorization basis.
    /// </summary>
    ManifestLifetime = 1,
    FullOfflineShift = 2,
    PairedLocalData = 3,
}

internal enum HybridEdgeBundleBackgroundRefreshDropReason
{
    QueueCapacityExceeded = 1,
    QueueWaitExpired = 2,
    AdmissionWaitExpired = 3,
    Disposed = 4,
    Paused = 5,
}

internal enum HybridEdgeBundleBackgroundRefreshQueueResult
{
    /// <summary>
    /// Overflow, Disposed and Paused share names with the drop reasons above, but the numbers
    /// differ: Disposed is 4 and Paused is 5 in both, while Overflow is 3 here and
    /// QueueCapacityExceeded is 1 there.
    /// </summary>
    Enqueued = 1,
    Coalesced = 2,
    Overflow = 3,
    Disposed = 4,
    Paused = 5,
}

internal enum HybridEdgeBundleCacheHydrationOutcome
{
    NotApplicable,
    CleanMiss,
    FailedClosed,
}

internal enum HybridEdgeBundleCacheMaintenanceFailureCode
{
    ProtectedClockUnavailable,
    CleanupFailed,
}

internal enum HybridEdgeBundleCloudFetchKind
{
    /// <summary>
    /// Numbered from 1, so zero is not a valid fetch kind.
    /// </summary>
    Ok = 1,
    NotModified = 2,
    Unavailable = 3,
    AuthorizationDenied = 4,
}

internal enum HybridEdgeBundleFreshness
{
    Fresh = 1,
    Stale = 2,
}

internal enum HybridEdgeBundleRefreshRequestMode
{
    None,
    Foreground,
    Background,
    LocalOnly,
}

internal enum HybridEdgeCanonicalOrderHeadRefreshOutcomeV1
{
    NoMatch,
    Unchanged,
    Refreshed,
}

internal enum HybridEdgeCapabilityLeaseCallDecision
{
    /// <summary>
    /// Call is 1 and every skip reason follows it, so 0 is not a decision.
    /// </summary>
    Call = 1,
    SkipRemembered = 2,
    SkipPaused = 3,
    SkipBudget = 4,
}

internal static class HybridEdgeCashShiftSecondApprovalV1
{
    /// <summary>
    /// A single path string held as a constant, so every use refers to the same text.
    /// </summary>
    internal const string Path = "/local-node/hybrid-edge/cash-shifts/second-approval";
}

internal enum HybridEdgeCloudBehindFloorOutcomeV1
{
    Ignored,
    Marked,
    Updated,
    Dropped,
    Cleared,
}

internal enum HybridEdgeCloudBehindPullOutcomeV1
{
    Answered,
    AnsweredError,
    Unreachable,
    Slow,
    Stale,
    Shutdown,
    NotFound,
    Unusable,
}

/// <summary>
/// A bit set: each source is its own power of two, so several can be combined, e.g. Notice | Floor
/// is 9, and None (0) means no source is set.
/// </summary>
[Flags]
internal enum HybridEdgeCloudBehindSourcesV1
{
    None = 0,
    Notice = 1,
    Deferral = 2,
    AckRebased = 4,
    Floor = 8,
    CloudHint = 16,
}

internal enum HybridEdgeCloudPrintManualDisposition
{
    Printed,
    Reprint,
    Cancelled,
}

internal enum HybridEdgeCloudRefreshKeyState
{
    Unknown,
    Clear,
    Refused,
    Failing,
    LocalWriteRaced,
}

internal enum HybridEdgeCommandBatchCloudSendKindV2
{
    Verified,
    Uncertain,
    Unsupported,
}

internal enum HybridEdgeCommandCloudSendKind
{
    Verified,
    Uncertain,
}

internal enum HybridEdgeCommandConflictRepairResultKindV1
{
    Resolved,
    NotFound,
    PermissionDenied,
    StaleConflict,
}

internal enum HybridEdgeCommandDispatchCycleKind
{
    Idle,
    AuthorityUnavailable,
    ResponseApplied,
    AckUncertain,
}

internal static class HybridEdgeCommandDispatchPendingStates
{
    /// <summary>
    /// Pending states are plain strings; Unknown and None are distinct values, so the absence of
    /// pending work is represented explicitly by None.
    /// </summary>
    internal const string Unknown = "unknown";
    internal const string None = "none";
    internal const string NotDue = "not_due";
    internal const string DrainPending = "drain_pending";
    internal const string AuthorityUnavailable = "authority_unavailable";
    internal const string AckUncertain = "ack_uncertain";
    internal const string RetryPending = "retry_pending";
    internal const string AuthenticationRequired = "authentication_required";
}

internal static class HybridEdgeCommandJournalSourceKindsV1
{
    internal const string SignedV2 = "signed-v2";
    internal const string LocalCurrent = "local-current";
    internal const string LocalCurrentPaymentDispatchV1 = "local-current-payment-v1";
}

internal enum HybridEdgeCommandJournalV2AcceptedReplayCandidateKind
{
    /// <summary>
    /// Numbered from 1, so a default value (0) is none of Absent, InvalidOrCollision or Found.
    /// </summary>
    Absent = 1,
    InvalidOrCollision = 2,
    Found = 3,
}

internal enum HybridEdgeCommandJournalV2AppendOutcome
{
    Inserted,
    ExactDuplicate,
    Conflict,
}

internal enum HybridEdgeCommandJournalV2CommandStatusResultKind
{
    Found,
    NotFound,
}

internal enum HybridEdgeCommandJournalV2FaultPoint
{
    /// <summary>
    /// Members are numbered in declaration order, from AfterJournalInsert at 0 to BeforeCommit at
    /// 7.
    /// </summary>
    AfterJournalInsert,
    AfterFirstBundlePin,
    AfterAllBundlePins,
    AfterDependencyInsert,
    AfterFenceWrite,
    AfterTransactionalSideEffect,
    AfterTechnicalRedispatchAuthorizationInsert,
    BeforeCommit,
}

internal enum HybridEdgeCommandJournalV2IdentityPreflightDisposition
{
    /// <summary>
    /// Numbered from 1, so 0 is not a preflight disposition.
    /// </summary>
    NotFound = 1,
    ExactIdentityPresent = 2,
    Conflict = 3,
}

internal enum HybridEdgeCommandJournalV2OperationalIdentityResultKind
{
    /// <summary>
    /// Found is 0 and therefore the default value, unlike the preflight disposition above, which
    /// has no member at 0.
    /// </summary>
    Found,
    NotObserved,
    IdentityConflict,
}

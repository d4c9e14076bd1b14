/*
 * Declares the vocabulary and data shapes of a kernel dispatch: enums for outcomes, rejection
 * reasons, context kinds, mutation classes and durability capabilities, plus immutable records for
 * a dispatch context, the input to a dispatch, the policy constants it is checked against, and the
 * result it yields. No decision logic lives here; the records only carry values between callers
 * and the code that evaluates them. A dispatch input embeds its context, and a result can name the
 * committed operation as a pair of context kind and mutation class.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Members take implicit values counting up from zero, so default(PosKernelOutcome) is Accepted,
/// and inserting or reordering members shifts the number of every later member; the same holds for
/// each enum here.
/// </summary>
public enum PosKernelOutcome
{
    Accepted,
    Rejected,
    DurablyDeferred,
    InboxOnly,
    BackgroundOnly,
    SocialProjectionOnly,
    WalletImportOnly,
    ArchiveOnly,
    CryptoOnly,
    ExportRedactionOnly,
}

public enum PosKernelRejectionReason
{
    AmbiguousContext,
    StaleContext,
    UnknownContext,
    CapabilityDenied,
    AuthorityDenied,
    ProtocolTraceRequired,
    GovernanceConflict,
    PlatformCapacityExceeded,
    ContractCapacityExceeded,
}

public enum PosKernelContextKind
{
    MenuPreview,
    UnorderedReplay,
    OrderOpen,
    OrderMutation,
    PaymentSettlement,
    FolioSettlement,
    ReceiptArchiveBackup,
    Observation,
    Recovery,
    ReportProjection,
}

public enum PosInterfacePromotionGrade
{
    Required,
    PromotedContradiction,
    PromotedDialect,
    PromotedSubset,
}

public enum PosSubsetPromotionStatus
{
    SealedSubset,
    ProductionReady,
    ProviderExpansion,
}

/// <summary>
/// With None first, a default-initialized requirement means no protocol trace is required.
/// </summary>
public enum PosProtocolTraceRequirement
{
    None,
    Required,
}

public enum PosStateMutationClass
{
    NoMutation,
    MenuReplay,
    OrderDocumentMutation,
    FinancialLedgerAppend,
    FinancialLedgerAppendAndLinkedSideEffect,
    Recovery,
    ReportProjection,
    ExportObservation,
}

public enum PosDurabilityCapability
{
    NamedPosInstance,
    WriteLeaseCommandBoundary,
    DurableWriteAheadLog,
    FencedPersistentCommitGateway,
    OrderDocumentReplayGateway,
    ServiceCreditJournalGateway,
    FolioBalanceProjectionGateway,
    MenuProjectionLeaseGateway,
    DurableSequenceAllocator,
    DurableCursor,
    DurableOutbox,
    DurableInboxReceipt,
}

public enum PosScheduleAuthorityGateMode
{
    ServiceCreditPessimisticJournalOnly,
    OpaqueServiceCreditTokenPrototypeOnly,
    FolioCapturedStateActive,
    FolioEncryptedProjectionActive,
}

public enum PosFolioChargeStrategy
{
    TablePosting,
    MappedOrderCapture,
}

/// <summary>
/// The ImmutableArray members may be default (uninitialized) rather than empty, and enumerating a
/// default ImmutableArray throws, so consumers need an IsDefault check, as the payment input's
/// amount properties make.
/// </summary>
public sealed record PosKernelDispatchContext(
    string ContextId,
    PosKernelContextKind Kind,
    PosProtocolTraceRequirement ProtocolTrace,
    ImmutableArray<PosStateMutationClass> AllowedMutationClasses,
    string BoundMenuPublicationStableSyncId,
    long PublicationRelationshipToken,
    ImmutableArray<PosDurabilityCapability> DurabilityCapabilities,
    int PlatformMaxParallelRealmIoUnits,
    int PlatformMaxWalMaterializationUnits,
    bool AllowsExactRefAuthority,
    bool AuthorizesGovernanceOperations);

/// <summary>
/// Every member has an init-only default, so new PosKernelPolicyConstants() is already a complete
/// instance. Record equality compares the array members by reference, so two instances built with
/// separately allocated but identical arrays are not equal, and the arrays' elements stay writable
/// after construction.
/// </summary>
public sealed record PosKernelPolicyConstants
{
    public string[] ClosedSalesSourceContracts { get; init; } = [];
    public string[] ObservationOnlySalesSourceContracts { get; init; } = [];
    /// <summary>
    /// By default only OrderOpen is listed.
    /// </summary>
    public PosKernelContextKind[] OpenPathContextKinds { get; init; } = [PosKernelContextKind.OrderOpen];
    public PosInterfacePromotionGrade[] PromotionGrades { get; init; } =
    [
        PosInterfacePromotionGrade.Required,
        PosInterfacePromotionGrade.PromotedContradiction,
        PosInterfacePromotionGrade.PromotedDialect,
        PosInterfacePromotionGrade.PromotedSubset,
    ];

    public PosSubsetPromotionStatus[] SubsetPromotionStatuses { get; init; } =
    [
        PosSubsetPromotionStatus.SealedSubset,
        PosSubsetPromotionStatus.ProductionReady,
        PosSubsetPromotionStatus.ProviderExpansion,
    ];

    /// <summary>
    /// Defaults to four outcomes; Accepted, DurablyDeferred, BackgroundOnly, SocialProjectionOnly,
    /// WalletImportOnly and ArchiveOnly are absent unless an initializer supplies them.
    /// </summary>
    public PosKernelOutcome[] FailClosedOutcomes { get; init; } =
    [
        PosKernelOutcome.Rejected,
        PosKernelOutcome.InboxOnly,
        PosKernelOutcome.CryptoOnly,
        PosKernelOutcome.ExportRedactionOnly,
    ];

    public PosScheduleAuthorityGateMode ScheduleAuthorityGateMode { get; init; } =
        PosScheduleAuthorityGateMode.ServiceCreditPessimisticJournalOnly;
    public bool IsProductionReceiptPrintActive { get; init; }
    public bool IsMasterDetailActive { get; init; }
    /// <summary>
    /// The revision and token values default to 1 while their matching Configured flags default to
    /// false, so a value of 1 alone cannot tell an explicitly configured 1 from the untouched
    /// default; the flags carry that distinction.
    /// </summary>
    public long KnownPublicationRelationshipToken { get; init; } = 1;
    public long ExpectedCurrentRevision { get; init; } = 1;
    public long CurrentRevision { get; init; } = 1;
    public bool ExpectedCurrentRevisionConfigured { get; init; }
    public bool CurrentRevisionConfigured { get; init; }
    public long PublicationRelationshipToken { get; init; } = 1;
    public bool PublicationRelationshipTokenConfigured { get; init; }
    public bool AllowsExactRefAuthority { get; init; }
    public bool AuthorizesGovernanceOperations { get; init; }
    public long KnownMenuProductionConfigurationVersion { get; init; } = 1;
    public bool HappyHourIsActive { get; init; }
    public bool IsLockScreenLockEligible { get; init; }
    public bool NavigationSuppressedByFreshAuthGrace { get; init; }
    public bool HidDeviceIsConnected { get; init; }
    public bool HidDeviceIsUsed { get; init; }
    public bool HidDeviceIsAuthorized { get; init; }
    public bool HidConfiguredInputWasRead { get; init; }
    public bool OpenEventsDisabled { get; init; }
    public bool SecondaryTriggerSourceIsConsumed { get; init; }
    public bool AgentCanAccessInputSmellingAffineToken { get; init; }
    public bool IdentityCandidateHasActiveCardIdentifier { get; init; }
    public bool AuthenticationIsUserDataReuse { get; init; }
    public bool RecoveryImportCanMutateRuntimeState { get; init; }
    public bool HasRelativeImportPath { get; init; }
    public bool HasNetworkClientDependency { get; init; }
    public bool InputModalityWouldImplicitlySelect { get; init; }
    public bool HasCurrentMenuShuyuSubsetBranding { get; init; }
    public bool HasCurrentOrderOrPaymentSchemaChange { get; init; }
    public bool HasVersionSpecificMigrationImport { get; init; }
    public bool PosBindsDesktopTransferPackage { get; init; }
    public bool LocalRevenueCenterRequestDependsOnTransferEncryption { get; init; }
    public bool TransferPackageIdIsLocalSourceOfTruth { get; init; }
    public bool WalletTransferIsRevenueCenterBankMoneyAuthority { get; init; }
    public bool OrderIdIsPersonalWalletTransferIdentity { get; init; }
    public bool PosConsumesArchiveParentLabelSearchPolicyDirectly { get; init; }
}

/// <summary>
/// RejectionReasonCodes is a plain string array, not PosKernelRejectionReason values, so nothing in
/// this type checks the codes against that enum. RetainedExactAuthorityToken and
/// SubsetPromotionStatus are nullable, so either can be absent.
/// </summary>
public sealed record PosKernelDispatchInput(
    PosKernelDispatchContext Context,
    PosKernelContextKind RequestedKind,
    ImmutableArray<PosStateMutationClass> RequestedMutationClasses,
    string VerifiedMenuPublicationReceiptStableSyncId,
    string SnapshotStableSyncId,
    long ExpectedCurrentRevision,
    long CurrentRevision,
    long? RetainedExactAuthorityToken,
    bool ClearMenuBranding,
    PosSubsetPromotionStatus? SubsetPromotionStatus,
    string[] RejectionReasonCodes);

public sealed record PosKernelCommittedOperation(
    PosKernelContextKind ContextKind,
    PosStateMutationClass MutationClass);

/// <summary>
/// NewCurrentRevision and CommittedOperation are both nullable, so a result can carry an outcome
/// alone.
/// </summary>
public sealed record PosKernelDispatchResult(
    PosKernelOutcome Outcome,
    long? NewCurrentRevision,
    PosKernelCommittedOperation? CommittedOperation)
{
    /// <summary>
    /// These strings are init-only and set independently; nothing here derives them from
    /// CommittedOperation, so a caller that wants them to match it must set them itself.
    /// </summary>
    public string? CommittedOperationContextKind { get; init; }
    public string? CommittedOperationMutationClass { get; init; }
}

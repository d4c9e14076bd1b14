/*
 * Holds the result of payment command intake. An accepted result carries the operation id, receipt
 * id, local sequence and result hash, while a rejected result carries only one allowlisted reason
 * code. The constructor is private, so results come only from the Accepted and Rejected factories,
 * which check their inputs first. Warmup requests and intents can go with either outcome.
 * KnownNotCommitted can be true only for a rejection made with one of three reasons.
 */
using DraviLin.Edge.Contracts.Transport;
namespace DraviLin.Bridge.Services;
/// <summary>Closed protocol-independent result without candidate/session/digest/path diagnostics.</summary>
internal sealed class HybridEdgePosPaymentCommandIntakeResultV2
{
    /// <summary>
    /// These reason strings are fixed codes. Rejected accepts each of them except AcceptedReason.
    /// </summary>
    internal const string AcceptedReason="edge_pos_payment_command_accepted";
    internal const string DisabledReason="edge_pos_payment_offline_writes_disabled";internal const string OfflineAdmissionDisabledReason="edge_pos_payment_offline_admission_disabled";internal const string UnsupportedOperationReason="edge_pos_payment_operation_unsupported";
    internal const string BodyInvalidReason="edge_pos_payment_body_invalid";internal const string AcquisitionBindingRejectedReason="edge_pos_payment_acquisition_binding_rejected";internal const string RuntimeUnavailableReason="edge_pos_payment_runtime_unavailable";
    internal const string ArtifactPendingReason="edge_pos_payment_artifact_pending";internal const string ArtifactIntegrityInvalidReason="edge_pos_payment_artifact_integrity_invalid";internal const string KernelRejectedReason="edge_pos_payment_kernel_rejected";
    internal const string KernelRequiresOnlineReason="edge_pos_payment_kernel_requires_online";internal const string CapabilityLeaseUnavailableReason="edge_pos_payment_capability_lease_unavailable";
    internal const string CapabilityLeaseRejectedReason="edge_pos_payment_capability_lease_rejected";
    internal const string PreparedAuthorityRequiredReason="edge_pos_payment_prepared_authority_required";
    internal const string PreparedAuthorityRejectedReason="edge_pos_payment_prepared_authority_rejected";
    internal const string PreparedAuthorityUnavailableReason="edge_pos_payment_prepared_authority_unavailable";
    internal const string ValueLedgerEvidenceUnavailableReason="edge_pos_payment_value_ledger_evidence_unavailable";
    internal const string ValueLedgerInsufficientBalanceReason="edge_pos_payment_value_ledger_insufficient_balance";
    internal const string JournalConflictReason="edge_pos_payment_journal_conflict";internal const string JournalUnavailableReason="edge_pos_payment_journal_unavailable";
    private HybridEdgePosPaymentCommandIntakeResultV2(bool isAccepted,string reason,string? operationId,string? receiptId,long? localSequence,string? resultSha256,HybridEdgePosPaymentAcceptedResultV2? acceptedResult,HybridEdgePosPaymentArtifactWarmupRequestV2? detachedWarmup,HybridEdgePosPaymentCustomerValueLedgerWarmupIntentV1? customerWarmupIntent,HybridEdgePosPaymentGiftCardWarmupIntentV1? giftCardWarmupIntent,bool? knownNotCommitted)
    {IsAccepted=isAccepted;Reason=reason;OperationId=operationId;ReceiptId=receiptId;LocalSequence=localSequence;ResultSha256=resultSha256;AcceptedResult=acceptedResult;DetachedWarmup=detachedWarmup;CustomerWarmupIntent=customerWarmupIntent;GiftCardWarmupIntent=giftCardWarmupIntent;
        // KnownNotCommitted is null for accepted results and for anything but an explicit true.
        // For example, Rejected(reason, knownNotCommitted: false) stores null, not false.
        KnownNotCommitted=isAccepted||knownNotCommitted!=true?null:true;
    }
    internal bool IsAccepted{get;}internal string Reason{get;}internal string? OperationId{get;}internal string? ReceiptId{get;}internal long? LocalSequence{get;}internal string? ResultSha256{get;}
    internal HybridEdgePosPaymentAcceptedResultV2? AcceptedResult{get;}internal HybridEdgePosPaymentArtifactWarmupRequestV2? DetachedWarmup{get;}internal HybridEdgePosPaymentCustomerValueLedgerWarmupIntentV1? CustomerWarmupIntent{get;}internal HybridEdgePosPaymentGiftCardWarmupIntentV1? GiftCardWarmupIntent{get;}
    internal bool? KnownNotCommitted{get;}
    /// <summary>
    /// operationId must be a canonical UUID, receiptId a bounded identity of at most 128
    /// characters, localSequence at least 1, and resultSha256 a SHA-256 value. For example,
    /// localSequence 0 throws ArgumentOutOfRangeException.
    /// </summary>
    internal static HybridEdgePosPaymentCommandIntakeResultV2 Accepted(string operationId,string receiptId,long localSequence,string resultSha256,HybridEdgePosPaymentAcceptedResultV2? acceptedResult=null,HybridEdgePosPaymentArtifactWarmupRequestV2? detachedWarmup=null,HybridEdgePosPaymentCustomerValueLedgerWarmupIntentV1? customerWarmupIntent=null,HybridEdgePosPaymentGiftCardWarmupIntentV1? giftCardWarmupIntent=null)
    {
        HybridEdgeCommandDispatchGuard.ValidateCanonicalUuid(operationId,nameof(operationId));HybridEdgeCommandDispatchGuard.ValidateBoundedIdentity(receiptId,128,nameof(receiptId));
        if(localSequence<=0)throw new ArgumentOutOfRangeException(nameof(localSequence));HybridEdgeCommandDispatchGuard.ValidateSha256(resultSha256,nameof(resultSha256));
        return new(true,AcceptedReason,operationId,receiptId,localSequence,resultSha256,acceptedResult,detachedWarmup,customerWarmupIntent,giftCardWarmupIntent,null);
    }
    internal static HybridEdgePosPaymentCommandIntakeResultV2 Rejected(
        string reason,
        HybridEdgePosPaymentArtifactWarmupRequestV2? detachedWarmup=null,
        HybridEdgePosPaymentCustomerValueLedgerWarmupIntentV1? customerWarmupIntent=null,
        HybridEdgePosPaymentGiftCardWarmupIntentV1? giftCardWarmupIntent=null,
        bool? knownNotCommitted=null)
    {
        // The pattern compares string values, so an equal string from elsewhere also passes.
        // AcceptedReason, or any unlisted text, throws.
        if(reason is not(DisabledReason or OfflineAdmissionDisabledReason or ArtifactIntegrityInvalidReason or UnsupportedOperationReason or BodyInvalidReason or AcquisitionBindingRejectedReason or CapabilityLeaseUnavailableReason or RuntimeUnavailableReason or JournalUnavailableReason or ArtifactPendingReason or JournalConflictReason or KernelRejectedReason or KernelRequiresOnlineReason or CapabilityLeaseRejectedReason or PreparedAuthorityRequiredReason or PreparedAuthorityRejectedReason or PreparedAuthorityUnavailableReason or ValueLedgerEvidenceUnavailableReason or ValueLedgerInsufficientBalanceReason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason),"The V2 payment intake reason is not allowlisted.");
        }

        // A no-commit claim is allowed only for runtime-unavailable, artifact-pending and
        // artifact-integrity-invalid rejections. For example, JournalConflictReason together with
        // true throws.
        if(knownNotCommitted==true
            &&reason is not(RuntimeUnavailableReason or ArtifactPendingReason or ArtifactIntegrityInvalidReason))
        {
            throw new ArgumentOutOfRangeException(
                nameof(knownNotCommitted),
                "The no-commit proof is restricted to pre-append artifact failures.");
        }

        // Rejections always carry null identifiers, sequence, hash and accepted result.
        return new(false,reason,null,null,null,null,null,detachedWarmup,customerWarmupIntent,giftCardWarmupIntent,knownNotCommitted);
    }
    /// <summary>
    /// Only IsAccepted and Reason are printed. The receipt is shown as a fixed placeholder, and the
    /// ids, sequence and hash are left out.
    /// </summary>
    public override string ToString()=>$"{nameof(HybridEdgePosPaymentCommandIntakeResultV2)} {{ "+$"IsAccepted = {IsAccepted}, Reason = {Reason}, "+"Receipt = [REDACTED] }";
}

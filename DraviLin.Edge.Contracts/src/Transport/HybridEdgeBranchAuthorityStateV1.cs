/*
 * Holds the write authority for one business or branch as an immutable record, and moves it
 * through a state machine. The modes are BridgeOperational, ReadOnly, EmergencyCloud and
 * Reconciling, and each is paired with a Bridge, None or Cloud writer. Every instance goes through
 * the private constructor, which runs ValidateCommon and then stamps a SHA-256 digest over the
 * canonical field list. Transitions return new instances: FromVerifiedAuthority builds a Bridge
 * state, FenceToReadOnly fences it under a higher epoch, ActivateEmergencyCloud takes over with a
 * proof bound to that fenced digest, and the Begin/Update/Complete reconciliation methods lead
 * back to Bridge or Cloud. Rejected transitions throw InvalidOperationException with a coded
 * message, and invalid field combinations throw ArgumentException. Writer-binding digests tie the
 * stored authority to a verified leader identity and its envelope, so MatchesVerifiedAuthority can
 * recheck them later.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Has no public constructor or factory, so instances come only from the internal transitions,
/// FromVerifiedAuthority or RestoreValidated. Each path ends in the same validation and digest
/// step.
/// </summary>
public sealed record HybridEdgeBranchAuthorityStateV1
{
    /// <summary>
    /// Version 1 states may never carry a parent authority version, and their digest has no slot
    /// for one.
    /// </summary>
    public const int LegacyContractVersion = 1;
    /// <summary>
    /// Version 2 is stamped on every state built by CreateBridgeOperational, and it is the
    /// constructor's default for all other factories.
    /// </summary>
    public const int CurrentContractVersion = 2;
    /// <summary>
    /// Upper bound for AuthorityEpoch, enforced both in ValidateCommon and in RequireNextEpoch when
    /// an epoch is advanced.
    /// </summary>
    public const long MaximumSafeEpoch = 9007199254740991;
    /// <summary>
    /// Reasons longer than this many characters are rejected by NormalizeReason.
    /// </summary>
    public const int MaximumReasonLength = 128;
    /// <summary>
    /// ValidateBridgeAuthority rejects a span from issued to expiry that exceeds this. Issued 08:00
    /// and expiring 08:00 the next day passes, because the compare is strict; one second later
    /// fails.
    /// </summary>
    public static readonly TimeSpan MaximumAuthorityLifetime = TimeSpan.FromHours(24);
    /// <summary>
    /// For example, with the bridge unavailable since 10:00:00, a proof observed at 10:00:29 is
    /// rejected and one observed at 10:00:30 passes this part of the check.
    /// </summary>
    public static readonly TimeSpan MinimumEmergencyCloudTakeoverDelay = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Freshness window used three times in ActivateEmergencyCloud: health to observation,
    /// observation to activation, and health to activation must each be no more than 10 seconds.
    /// </summary>
    public static readonly TimeSpan MaximumCloudHealthObservationAge = TimeSpan.FromSeconds(10);
    /// <summary>
    /// BeginReconciliation requires at least this long since the EmergencyCloud state's
    /// ChangedAtUtc. An activation at 10:00:45 allows reconciliation from 10:01:45.
    /// </summary>
    public static readonly TimeSpan MinimumEmergencyCloudCooldown = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Validation runs before any property is set, so a rejected combination never produces a
    /// partly built object. The digest is computed last because it reads the assigned properties.
    /// </summary>
    private HybridEdgeBranchAuthorityStateV1(
        int businessId,
        int? branchId,
        string mode,
        string writer,
        long authorityEpoch,
        Guid? bridgeDeviceId,
        Guid? authorityId,
        string? authorityDigestSha256,
        DateTimeOffset? authorityIssuedAtUtc,
        DateTimeOffset? authorityExpiresAtUtc,
        int pendingJournalCount,
        int ackUncertainCount,
        DateTimeOffset changedAtUtc,
        string reason,
        int contractVersion = CurrentContractVersion,
        int? parentAuthorityContractVersion = null)
    {
        ValidateCommon(
            contractVersion,
            parentAuthorityContractVersion,
            businessId,
            branchId,
            mode,
            writer,
            authorityEpoch,
            bridgeDeviceId,
            authorityId,
            authorityDigestSha256,
            authorityIssuedAtUtc,
            authorityExpiresAtUtc,
            pendingJournalCount,
            ackUncertainCount,
            changedAtUtc,
            reason);
        ContractVersion = contractVersion;
        ParentAuthorityContractVersion = parentAuthorityContractVersion;
        BusinessId = businessId;
        BranchId = branchId;
        Mode = mode;
        Writer = writer;
        AuthorityEpoch = authorityEpoch;
        BridgeDeviceId = bridgeDeviceId;
        AuthorityId = authorityId;
        AuthorityDigestSha256 = authorityDigestSha256;
        AuthorityIssuedAtUtc = authorityIssuedAtUtc;
        AuthorityExpiresAtUtc = authorityExpiresAtUtc;
        PendingJournalCount = pendingJournalCount;
        AckUncertainCount = ackUncertainCount;
        ChangedAtUtc = changedAtUtc;
        Reason = reason;
        // Properties are get-only, so this digest stays consistent with the fields for the
        // instance's lifetime. ActivateEmergencyCloud relies on that when it compares a proof
        // against it.
        StateDigestSha256 = ComputeStateDigestSha256();
    }

    public int ContractVersion { get; }
    /// <summary>
    /// Null for legacy states and for None or Cloud writers. A version 2 Bridge writer must have a
    /// positive value here.
    /// </summary>
    public int? ParentAuthorityContractVersion { get; }
    public int BusinessId { get; }
    public int? BranchId { get; }
    public string Mode { get; }
    public string Writer { get; }
    /// <summary>
    /// Always in the range 0 to MaximumSafeEpoch. It rises only through FenceToReadOnly or the
    /// bridge reconciliation completion, and both require a strictly larger value.
    /// </summary>
    public long AuthorityEpoch { get; }
    public Guid? BridgeDeviceId { get; }
    public Guid? AuthorityId { get; }
    /// <summary>
    /// Lowercase hex writer-binding digest produced by ComputeBranchOperationalWriterBindingSha256.
    /// It is non-null only when the writer is Bridge.
    /// </summary>
    public string? AuthorityDigestSha256 { get; }
    public DateTimeOffset? AuthorityIssuedAtUtc { get; }
    public DateTimeOffset? AuthorityExpiresAtUtc { get; }
    /// <summary>
    /// Pending and ack-uncertain counts are never negative. Both must be zero before any
    /// reconciliation can complete.
    /// </summary>
    public int PendingJournalCount { get; }
    public int AckUncertainCount { get; }
    public DateTimeOffset ChangedAtUtc { get; }
    public string Reason { get; }
    /// <summary>
    /// Derived, not supplied: RestoreValidated recomputes it from the restored fields rather than
    /// accepting a stored value.
    /// </summary>
    public string StateDigestSha256 { get; }

    /// <summary>
    /// Both fields are checked because ValidateCommon allows a Reconciling state with a Bridge
    /// writer, and for that state this returns false.
    /// </summary>
    public bool BridgeWriterSelected =>
        string.Equals(
            Mode,
            "BridgeOperational",
            StringComparison.Ordinal)
        && string.Equals(Writer, "Bridge", StringComparison.Ordinal);

    /// <summary>
    /// Needs a version 2 Bridge state with a signed parent version, whose change and issue times
    /// are not after now. The signed authority must also be unexpired, unless durable ownership
    /// applies. With issued 09:00, expiry 10:00 and now 10:00, the expiry test fails, so the result
    /// depends only on HasDurableWriterOwnership.
    /// </summary>
    public bool CanBridgeAcceptDomainWrites(DateTimeOffset trustedNowUtc)
    {
        // A non-UTC clock value throws ArgumentException here instead of returning false.
        var utc = RequireUtc(trustedNowUtc, nameof(trustedNowUtc));
        return BridgeWriterSelected
            && ContractVersion == CurrentContractVersion
            && ParentAuthorityContractVersion is > 0
            && ChangedAtUtc <= utc
            && AuthorityIssuedAtUtc is { } issued
            && issued <= utc
            && ((AuthorityExpiresAtUtc is { } expires && utc < expires)
                || HasDurableWriterOwnership);
    }

    /// <summary>
    /// Kept out of JSON because it is derived. States built by FromVerifiedAuthority set
    /// AuthorityId and BridgeDeviceId to the same device id, so for them the outcome rests on the
    /// version checks and on IsDurableEpoch.
    /// </summary>
    [JsonIgnore]
    public bool HasDurableWriterOwnership =>
        ContractVersion == CurrentContractVersion
        && ParentAuthorityContractVersion == CurrentContractVersion
        && BridgeDeviceId is not null
        && AuthorityId == BridgeDeviceId
        && HybridEdgeDurableWriterLifetimeV1.IsDurableEpoch(AuthorityEpoch);

    [JsonIgnore]
    public bool CanExpireForCloudTakeover => !HasDurableWriterOwnership;

    /// <summary>
    /// A Reconciling state whose writer is Cloud returns false, so intake is open only while fully
    /// in EmergencyCloud.
    /// </summary>
    public bool CloudDomainIntakeAllowed =>
        string.Equals(Mode, "EmergencyCloud", StringComparison.Ordinal)
        && string.Equals(Writer, "Cloud", StringComparison.Ordinal);

    /// <summary>
    /// Allowed in every mode except ReadOnly once a device is recorded. This includes
    /// EmergencyCloud, which keeps the BridgeDeviceId of the state it took over from.
    /// </summary>
    public bool PrinterGatewayAllowed =>
        BridgeDeviceId is not null
        && !string.Equals(Mode, "ReadOnly", StringComparison.Ordinal);

    /// <summary>
    /// Runs the per-argument guards before the constructor, so an empty id, a malformed digest or a
    /// non-UTC time fails naming the specific parameter. The contract version is fixed at current.
    /// </summary>
    private static HybridEdgeBranchAuthorityStateV1 CreateBridgeOperational(
        int businessId,
        int? branchId,
        long authorityEpoch,
        Guid bridgeDeviceId,
        Guid authorityId,
        string authorityDigestSha256,
        DateTimeOffset authorityIssuedAtUtc,
        DateTimeOffset authorityExpiresAtUtc,
        DateTimeOffset changedAtUtc,
        int pendingJournalCount,
        int ackUncertainCount,
        string reason,
        int parentAuthorityContractVersion) =>
        new(
            businessId,
            branchId,
            "BridgeOperational",
            "Bridge",
            authorityEpoch,
            RequireBridgeDeviceId(bridgeDeviceId),
            RequireAuthorityId(authorityId),
            RequireSha256(authorityDigestSha256),
            RequireUtc(authorityIssuedAtUtc, nameof(authorityIssuedAtUtc)),
            RequireUtc(authorityExpiresAtUtc, nameof(authorityExpiresAtUtc)),
            pendingJournalCount,
            ackUncertainCount,
            RequireUtc(changedAtUtc, nameof(changedAtUtc)),
            NormalizeReason(reason),
            CurrentContractVersion,
            parentAuthorityContractVersion);

    /// <summary>
    /// Builds a writerless state with every signed authority field null. A null bridge device is
    /// kept as null, but Guid.Empty is rejected.
    /// </summary>
    internal static HybridEdgeBranchAuthorityStateV1 ReadOnly(
        int businessId,
        int? branchId,
        long authorityEpoch,
        Guid? bridgeDeviceId,
        DateTimeOffset changedAtUtc,
        int pendingJournalCount,
        int ackUncertainCount,
        string reason) =>
        new(
            businessId,
            branchId,
            "ReadOnly",
            "None",
            authorityEpoch,
            NormalizeBridgeDeviceId(bridgeDeviceId),
            null,
            null,
            null,
            null,
            pendingJournalCount,
            ackUncertainCount,
            RequireUtc(changedAtUtc, nameof(changedAtUtc)),
            NormalizeReason(reason));

    /// <summary>
    /// Rebuilds a state from stored fields, and the parent version is inferred when absent. With
    /// version 2, writer Bridge and no parent, it becomes 2; with writer Cloud and no parent, it
    /// stays null. With version 1, any supplied parent is discarded. Full validation and a fresh
    /// digest then follow as usual.
    /// </summary>
    internal static HybridEdgeBranchAuthorityStateV1 RestoreValidated(
        int businessId,
        int? branchId,
        string mode,
        string writer,
        long authorityEpoch,
        Guid? bridgeDeviceId,
        Guid? authorityId,
        string? authorityDigestSha256,
        DateTimeOffset? authorityIssuedAtUtc,
        DateTimeOffset? authorityExpiresAtUtc,
        int pendingJournalCount,
        int ackUncertainCount,
        DateTimeOffset changedAtUtc,
        string reason,
        int contractVersion = CurrentContractVersion,
        int? parentAuthorityContractVersion = null) =>
        new(
            businessId,
            branchId,
            mode,
            writer,
            authorityEpoch,
            bridgeDeviceId,
            authorityId,
            authorityDigestSha256,
            authorityIssuedAtUtc,
            authorityExpiresAtUtc,
            pendingJournalCount,
            ackUncertainCount,
            changedAtUtc,
            reason,
            contractVersion,
            contractVersion == LegacyContractVersion
                ? null
                : parentAuthorityContractVersion ?? (string.Equals(
                    writer,
                    "Bridge",
                    StringComparison.Ordinal)
                    ? CurrentContractVersion
                    : (int?)null));

    /// <summary>
    /// Accepts a state in any mode. It drops the signed authority and moves to ReadOnly under a
    /// strictly higher epoch, keeping the counts and the bridge device.
    /// </summary>
    internal HybridEdgeBranchAuthorityStateV1 FenceToReadOnly(
        long nextAuthorityEpoch,
        DateTimeOffset changedAtUtc,
        string reason)
    {
        // Checked before anything is built, so a stale or repeated epoch raises
        // authority_epoch_not_monotonic instead of producing a state.
        RequireNextEpoch(nextAuthorityEpoch);
        return ReadOnly(
            BusinessId,
            BranchId,
            nextAuthorityEpoch,
            BridgeDeviceId,
            changedAtUtc,
            PendingJournalCount,
            AckUncertainCount,
            reason);
    }

    /// <summary>
    /// Only a ReadOnly state with a positive epoch can be taken over, and the proof must match this
    /// exact state by epoch, digest, business, device and counts. For example, bridge unavailable
    /// since 10:00:00, health at 10:00:35, observation at 10:00:40 and activation at 10:00:45
    /// passes every window. Activation at 10:00:46 fails because it is 11 seconds after the health
    /// check.
    /// </summary>
    internal HybridEdgeBranchAuthorityStateV1 ActivateEmergencyCloud(
        HybridEdgeEmergencyCloudTakeoverProofV1 proof,
        DateTimeOffset changedAtUtc,
        string reason = "emergency_cloud_authority_active")
    {
        ArgumentNullException.ThrowIfNull(proof);
        // This runs before the proof checks, so a time earlier than ChangedAtUtc reports
        // authority_time_moved_backwards rather than the takeover code.
        var activationUtc = RequireForwardTime(changedAtUtc);
        // && binds tighter than ||, so each evidence-kind clause reads as the kind matching AND
        // some count being nonzero. For signed_domain_intake_fence and expired_authority evidence,
        // the pending, ack-uncertain and outbox counts must all be zero. Other kinds may carry
        // nonzero counts, provided those counts equal the state's own.
        if (!string.Equals(Mode, "ReadOnly", StringComparison.Ordinal)
            || AuthorityEpoch <= 0
            || proof.ObservationId == Guid.Empty
            || proof.BusinessId != BusinessId
            || proof.BridgeDeviceId != BridgeDeviceId
            || proof.FencedAuthorityEpoch != AuthorityEpoch
            || !string.Equals(proof.FencedStateDigestSha256, StateDigestSha256, StringComparison.Ordinal)
            || !proof.PendingDecisionSafe
            || proof.ObservedAtUtc - proof.BridgeUnavailableSinceUtc < MinimumEmergencyCloudTakeoverDelay
            || proof.ObservedAtUtc - proof.CloudHealthObservedAtUtc > MaximumCloudHealthObservationAge
            || activationUtc - proof.ObservedAtUtc > MaximumCloudHealthObservationAge
            || activationUtc - proof.CloudHealthObservedAtUtc > MaximumCloudHealthObservationAge
            || proof.ObservedAtUtc > activationUtc
            || proof.PendingJournalCount != PendingJournalCount
            || proof.AckUncertainCount != AckUncertainCount
            || string.Equals(
                   proof.EvidenceKind,
                   "signed_domain_intake_fence",
                   StringComparison.Ordinal)
               && (proof.PendingJournalCount != 0
                   || proof.AckUncertainCount != 0
                   || proof.OutboxCount != 0)
            || string.Equals(proof.EvidenceKind, "expired_authority", StringComparison.Ordinal)
               && (proof.PendingJournalCount != 0
                   || proof.AckUncertainCount != 0
                   || proof.OutboxCount != 0))
            throw InvalidTransition("emergency_cloud_takeover_not_safe");
        // The epoch is not advanced here: the fence already advanced it, so the emergency state
        // shares the fenced epoch and keeps the bridge device.
        return new(
            BusinessId,
            BranchId,
            "EmergencyCloud",
            "Cloud",
            AuthorityEpoch,
            BridgeDeviceId,
            null,
            null,
            null,
            null,
            proof.PendingJournalCount,
            proof.AckUncertainCount,
            activationUtc,
            NormalizeReason(reason));
    }

    /// <summary>
    /// Starts reconciliation from EmergencyCloud only, keeping the Cloud writer and the epoch. The
    /// counts are replaced by the caller's values. A non-UTC time is reported as a rejected
    /// transition here, not as an ArgumentException.
    /// </summary>
    internal HybridEdgeBranchAuthorityStateV1 BeginReconciliation(
        Guid bridgeDeviceId,
        int pendingJournalCount,
        int ackUncertainCount,
        DateTimeOffset changedAtUtc,
        string reason = "branch_reconciliation_started")
    {
        if (!string.Equals(
                Mode,
                "EmergencyCloud",
                StringComparison.Ordinal)
            || !string.Equals(
                Writer,
                "Cloud",
                StringComparison.Ordinal)
            || changedAtUtc.Offset != TimeSpan.Zero
            || changedAtUtc - ChangedAtUtc < MinimumEmergencyCloudCooldown)
            throw InvalidTransition("reconciliation_source_invalid");
        // Guid.Empty throws ArgumentException before the device comparison.
        var candidate = RequireBridgeDeviceId(bridgeDeviceId);
        // If the emergency state has no recorded device, the candidate is adopted. If it has one,
        // a different device is refused, because changing it needs a new epoch.
        if (BridgeDeviceId is { } current && current != candidate)
            throw InvalidTransition("bridge_device_changed_without_epoch");
        // The authority fields copied here are always null, since ValidateCommon forbids them for
        // a Cloud writer.
        return new(
            BusinessId,
            BranchId,
            "Reconciling",
            Writer,
            AuthorityEpoch,
            candidate,
            AuthorityId,
            AuthorityDigestSha256,
            AuthorityIssuedAtUtc,
            AuthorityExpiresAtUtc,
            pendingJournalCount,
            ackUncertainCount,
            RequireForwardTime(changedAtUtc),
            NormalizeReason(reason));
    }

    /// <summary>
    /// Leaves a kill-switch ReadOnly state, identified by its exact Reason, and enters Reconciling
    /// with a Cloud writer. The new reason must be the snapshot prefix followed by a GUID in
    /// lowercase "D" form. An uppercase GUID parses, but fails the round-trip comparison.
    /// </summary>
    internal HybridEdgeBranchAuthorityStateV1 BeginGlobalWriteReconciliation(
        DateTimeOffset changedAtUtc,
        string reason)
    {
        // Validated first, so a malformed reason throws ArgumentException before the transition
        // check runs.
        var normalizedReason = NormalizeReason(reason);
        // A reason without the prefix yields an empty id, and TryParseExact then fails, rejecting
        // the transition.
        var pricingChangeId = normalizedReason.StartsWith(
            "reconciliation_snapshot:",
            StringComparison.Ordinal)
            ? normalizedReason["reconciliation_snapshot:".Length..]
            : string.Empty;
        if (!string.Equals(
                Mode,
                "ReadOnly",
                StringComparison.Ordinal)
            || !string.Equals(
                Writer,
                "None",
                StringComparison.Ordinal)
            || !string.Equals(Reason, "global_write_kill_switch", StringComparison.Ordinal)
            || AuthorityEpoch <= 0
            || !Guid.TryParseExact(pricingChangeId, "D", out var parsedPricingChangeId)
            || !string.Equals(
                pricingChangeId,
                parsedPricingChangeId.ToString("D"),
                StringComparison.Ordinal))
            throw InvalidTransition("global_write_reconciliation_source_invalid");

        // Epoch and counts carry over unchanged, and the writer becomes Cloud even though the
        // source had no writer.
        return new(
            BusinessId,
            BranchId,
            "Reconciling",
            "Cloud",
            AuthorityEpoch,
            BridgeDeviceId,
            null,
            null,
            null,
            null,
            PendingJournalCount,
            AckUncertainCount,
            RequireForwardTime(changedAtUtc),
            normalizedReason);
    }

    /// <summary>
    /// Restores a Bridge writer from any drained Reconciling state, whatever its writer. It needs a
    /// strictly higher epoch, a version 2 shift envelope for the same business and branch, and a
    /// leader fenced at exactly that new epoch. The result's ChangedAtUtc is the leader's
    /// IssuedAtUtc; changedAtUtc here is only checked to be forward-moving.
    /// </summary>
    internal HybridEdgeBranchAuthorityStateV1 CompleteBridgeReconciliation(
        long nextAuthorityEpoch,
        FullOfflineShiftAuthorityEnvelopeV1 verifiedEnvelope,
        HybridEdgeWriterIdentityV1 verifiedLeader,
        int? branchId,
        DateTimeOffset changedAtUtc,
        string reason = "bridge_authority_restored")
    {
        // Drained means both counts are zero. UpdateReconciliationProgress is the way to lower
        // them first.
        if (!string.Equals(Mode, "Reconciling", StringComparison.Ordinal)
            || PendingJournalCount != 0
            || AckUncertainCount != 0)
            throw InvalidTransition("reconciliation_not_drained");
        RequireNextEpoch(nextAuthorityEpoch);
        ArgumentNullException.ThrowIfNull(verifiedEnvelope);
        ArgumentNullException.ThrowIfNull(verifiedLeader);
        // The branchId argument, the envelope payload and this state must all name the same
        // branch, null included.
        if (verifiedEnvelope.Payload.ContractVersion != 2
            || verifiedEnvelope.Payload.BusinessId != BusinessId
            || verifiedEnvelope.Payload.BranchId != BranchId
            || branchId != BranchId
            || verifiedLeader.FencingEpoch != nextAuthorityEpoch)
            throw InvalidTransition("reconciliation_authority_scope_changed");
        // The counts are forced to zero, matching the drained precondition.
        return FromVerifiedAuthority(
            verifiedEnvelope,
            verifiedLeader,
            BranchId,
            RequireForwardTime(changedAtUtc),
            0,
            0,
            reason);
    }

    /// <summary>
    /// Register-open variant, used only for business-wide states where BranchId is null. Its reason
    /// is fixed to bridge_authority_restored.
    /// </summary>
    internal HybridEdgeBranchAuthorityStateV1 CompleteBridgeReconciliation(
        long nextAuthorityEpoch,
        FullOfflineRegisterOpenAuthorityEnvelopeV1 verifiedEnvelope,
        HybridEdgeWriterIdentityV1 verifiedLeader,
        DateTimeOffset changedAtUtc)
    {
        if (Mode != "Reconciling"
            || PendingJournalCount != 0
            || AckUncertainCount != 0)
            throw InvalidTransition("reconciliation_not_drained");
        RequireNextEpoch(nextAuthorityEpoch);
        // The leader's fencing epoch must equal the new epoch. FromVerifiedAuthority then also
        // requires it to match the payload's reserved register epoch.
        if (BranchId is not null
            || verifiedEnvelope.Payload.BusinessId != BusinessId
            || verifiedLeader.FencingEpoch != nextAuthorityEpoch)
            throw InvalidTransition("reconciliation_authority_scope_changed");
        return FromVerifiedAuthority(
            verifiedEnvelope,
            verifiedLeader,
            BranchId,
            RequireForwardTime(changedAtUtc),
            0,
            0,
            "bridge_authority_restored");
    }

    /// <summary>
    /// Replaces only the two counts, which may rise or fall but may not go negative. Everything
    /// else is kept, and time may not move backwards.
    /// </summary>
    internal HybridEdgeBranchAuthorityStateV1 UpdateReconciliationProgress(
        int pendingJournalCount,
        int ackUncertainCount,
        DateTimeOffset changedAtUtc,
        string reason = "branch_reconciliation_progress")
    {
        if (!string.Equals(Mode, "Reconciling", StringComparison.Ordinal))
            throw InvalidTransition("reconciliation_not_active");
        return new(
            BusinessId,
            BranchId,
            Mode,
            Writer,
            AuthorityEpoch,
            BridgeDeviceId,
            AuthorityId,
            AuthorityDigestSha256,
            AuthorityIssuedAtUtc,
            AuthorityExpiresAtUtc,
            pendingJournalCount,
            ackUncertainCount,
            RequireForwardTime(changedAtUtc),
            NormalizeReason(reason));
    }

    /// <summary>
    /// Returns a drained Cloud reconciliation to EmergencyCloud under the same epoch. No cooldown
    /// applies in this direction.
    /// </summary>
    internal HybridEdgeBranchAuthorityStateV1 CompleteCloudReconciliation(
        DateTimeOffset changedAtUtc,
        string reason = "emergency_cloud_reconciliation_complete")
    {
        if (!string.Equals(
                Mode,
                "Reconciling",
                StringComparison.Ordinal)
            || !string.Equals(
                Writer,
                "Cloud",
                StringComparison.Ordinal)
            || PendingJournalCount != 0
            || AckUncertainCount != 0)
            throw InvalidTransition("cloud_reconciliation_not_drained");
        return new(
            BusinessId,
            BranchId,
            "EmergencyCloud",
            "Cloud",
            AuthorityEpoch,
            BridgeDeviceId,
            null,
            null,
            null,
            null,
            0,
            0,
            RequireForwardTime(changedAtUtc),
            NormalizeReason(reason));
    }

    /// <summary>
    /// Checks in three stages: scalar ranges and known names; the pairing of mode and writer; and
    /// then whether signed authority fields may be present for that writer.
    /// </summary>
    private static void ValidateCommon(
        int contractVersion,
        int? parentAuthorityContractVersion,
        int businessId,
        int? branchId,
        string mode,
        string writer,
        long authorityEpoch,
        Guid? bridgeDeviceId,
        Guid? authorityId,
        string? authorityDigestSha256,
        DateTimeOffset? authorityIssuedAtUtc,
        DateTimeOffset? authorityExpiresAtUtc,
        int pendingJournalCount,
        int ackUncertainCount,
        DateTimeOffset changedAtUtc,
        string reason)
    {
        // A null branchId passes, because the lifted comparison with null is false. Only a present
        // value of zero or less is rejected.
        if (contractVersion is not LegacyContractVersion and not CurrentContractVersion
            || (contractVersion == LegacyContractVersion && parentAuthorityContractVersion is not null)
            || businessId <= 0
            || branchId <= 0
            || authorityEpoch is < 0 or > MaximumSafeEpoch
            || !HybridEdgeBranchAuthorityModesV1.IsKnown(mode)
            || !HybridEdgeBranchAuthorityWritersV1.IsKnown(writer)
            || pendingJournalCount < 0
            || ackUncertainCount < 0
            || changedAtUtc.Offset != TimeSpan.Zero
            || string.IsNullOrEmpty(reason))
            throw new ArgumentException("The branch authority state is invalid.");
        var bridge = string.Equals(
            writer,
            "Bridge",
            StringComparison.Ordinal);
        var cloud = string.Equals(
            writer,
            "Cloud",
            StringComparison.Ordinal);
        var none = string.Equals(
            writer,
            "None",
            StringComparison.Ordinal);
        // Pairings enforced: BridgeOperational needs Bridge, EmergencyCloud needs Cloud, ReadOnly
        // needs None, and Reconciling accepts Bridge or Cloud but not None.
        if (mode == "BridgeOperational" && !bridge
            || mode == "EmergencyCloud" && !cloud
            || mode == "ReadOnly" && !none
            || mode == "Reconciling" && none)
            throw new ArgumentException("The branch authority writer is invalid.");
        if (bridge)
        {
            // `is not > 0` is true for null, so a version 2 Bridge state without a parent version
            // is rejected.
            if (contractVersion == CurrentContractVersion
                    && parentAuthorityContractVersion is not > 0
                || contractVersion == LegacyContractVersion
                    && parentAuthorityContractVersion is not null)
                throw new ArgumentException("The signed parent authority version is invalid.");
            ValidateBridgeAuthority(
                authorityEpoch,
                bridgeDeviceId,
                authorityId,
                authorityDigestSha256,
                authorityIssuedAtUtc,
                authorityExpiresAtUtc,
                changedAtUtc);
            return;
        }
        // A Cloud or None writer may still keep an epoch and a bridge device id, but no parent
        // version or signed authority field.
        if (parentAuthorityContractVersion is not null
            || authorityId is not null
            || authorityDigestSha256 is not null
            || authorityIssuedAtUtc is not null
            || authorityExpiresAtUtc is not null)
            throw new ArgumentException("Only the Bridge writer can carry an active signed authority.");
    }

    /// <summary>
    /// With issued 08:00, changed 08:30 and expiry 09:00, the state passes. Changed at 09:00 fails,
    /// because the change must precede expiry, and issued at 08:31 fails, because it is later than
    /// the change.
    /// </summary>
    private static void ValidateBridgeAuthority(
        long authorityEpoch,
        Guid? bridgeDeviceId,
        Guid? authorityId,
        string? authorityDigestSha256,
        DateTimeOffset? issuedAtUtc,
        DateTimeOffset? expiresAtUtc,
        DateTimeOffset changedAtUtc)
    {
        if (authorityEpoch <= 0
            || bridgeDeviceId is not { } bridge
            || bridge == Guid.Empty
            || authorityId is not { } authority
            || authority == Guid.Empty
            || authorityDigestSha256 is null
            || issuedAtUtc is null
            || expiresAtUtc is null
            || issuedAtUtc.Value.Offset != TimeSpan.Zero
            || expiresAtUtc.Value.Offset != TimeSpan.Zero
            || issuedAtUtc.Value > changedAtUtc
            || changedAtUtc >= expiresAtUtc.Value
            || expiresAtUtc.Value - issuedAtUtc.Value > MaximumAuthorityLifetime)
            throw new ArgumentException("The signed Bridge authority is invalid.");
        // Only the null case is handled above. The hex format check is left to RequireSha256.
        RequireSha256(authorityDigestSha256);
    }

    /// <summary>
    /// Joins the fields with newlines, using invariant-culture numbers, "D" GUIDs, round-trip "O"
    /// timestamps and empty strings for nulls, then hashes the UTF-8 text. Changing the order or
    /// formatting changes every digest, so proofs made against earlier fenced states would stop
    /// matching.
    /// </summary>
    private string ComputeStateDigestSha256()
    {
        var parts = new List<string>
        {
            ContractVersion.ToString(CultureInfo.InvariantCulture),
            BusinessId.ToString(CultureInfo.InvariantCulture),
            BranchId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            Mode,
            Writer,
            AuthorityEpoch.ToString(CultureInfo.InvariantCulture),
            BridgeDeviceId?.ToString("D") ?? string.Empty,
            AuthorityId?.ToString("D") ?? string.Empty,
            AuthorityDigestSha256 ?? string.Empty,
            AuthorityIssuedAtUtc?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
            AuthorityExpiresAtUtc?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty
        };
        // Legacy states get no line here at all, not even an empty one. A version 1 state and a
        // version 2 state with a null parent therefore differ by more than the version field.
        if (ContractVersion == CurrentContractVersion)
            parts.Add(ParentAuthorityContractVersion?.ToString(CultureInfo.InvariantCulture)
                      ?? string.Empty);
        parts.AddRange(
        [
            PendingJournalCount.ToString(CultureInfo.InvariantCulture),
            AckUncertainCount.ToString(CultureInfo.InvariantCulture),
            ChangedAtUtc.ToString("O", CultureInfo.InvariantCulture),
            Reason
        ]);
        var canonical = string.Join('\n', parts);
        // Produces 64 lowercase hex characters, compared with ordinal equality in
        // ActivateEmergencyCloud.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>
    /// With a current epoch of 7, passing 7 is rejected and passing 8 is accepted, as long as the
    /// value stays within MaximumSafeEpoch.
    /// </summary>
    private void RequireNextEpoch(long nextAuthorityEpoch)
    {
        if (nextAuthorityEpoch <= AuthorityEpoch || nextAuthorityEpoch > MaximumSafeEpoch)
            throw InvalidTransition("authority_epoch_not_monotonic");
    }

    /// <summary>
    /// An equal timestamp is allowed, so two transitions may share the same instant.
    /// </summary>
    private DateTimeOffset RequireForwardTime(DateTimeOffset value)
    {
        var utc = RequireUtc(value, nameof(value));
        if (utc < ChangedAtUtc)
            throw InvalidTransition("authority_time_moved_backwards");
        return utc;
    }

    private static Guid RequireBridgeDeviceId(Guid value)
    {
        if (value == Guid.Empty)
            throw new ArgumentException("The Bridge device is invalid.");
        return value;
    }

    /// <summary>
    /// Null passes through unchanged, and only an explicit Guid.Empty is refused.
    /// </summary>
    private static Guid? NormalizeBridgeDeviceId(Guid? value)
    {
        if (value == Guid.Empty)
            throw new ArgumentException("The Bridge device is invalid.");
        return value;
    }

    private static Guid RequireAuthorityId(Guid value)
    {
        if (value == Guid.Empty)
            throw new ArgumentException("The authority id is invalid.");
        return value;
    }

    /// <summary>
    /// Delegates the format check and returns the same string, so it can be used inline inside
    /// argument lists.
    /// </summary>
    private static string RequireSha256(string value)
    {
        HybridEdgeCommandTransportGuardV1.ValidateSha256(value, nameof(value));
        return value;
    }

    /// <summary>
    /// Only the offset is inspected: any value with a zero offset counts as UTC.
    /// </summary>
    private static DateTimeOffset RequireUtc(DateTimeOffset value, string parameterName)
    {
        if (value.Offset != TimeSpan.Zero)
            throw new ArgumentException("UTC is required.", parameterName);
        return value;
    }

    /// <summary>
    /// Validates without altering the value. Blank, over 128 characters, with leading or trailing
    /// whitespace, or containing any control character all throw; " ready" fails the trim
    /// comparison.
    /// </summary>
    private static string NormalizeReason(string value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > MaximumReasonLength
            || !string.Equals(value, value.Trim(), StringComparison.Ordinal)
            || value.Any(static character => char.IsControl(character)))
            throw new ArgumentException("The authority reason is invalid.");
        return value;
    }

    /// <summary>
    /// The message is the fixed prefix followed by ":" and the code, so callers can match on the
    /// code suffix.
    /// </summary>
    private static InvalidOperationException InvalidTransition(string code) =>
        new($"hybrid_edge_branch_authority_transition_rejected:{code}");

    /// <summary>
    /// Converts the LAN leader payload into a writer identity, then defers to the identity overload
    /// below. Its default reason differs from the register-open variant.
    /// </summary>
    internal static HybridEdgeBranchAuthorityStateV1 FromVerifiedAuthority(
        FullOfflineShiftAuthorityEnvelopeV1 envelope,
        HybridEdgeLanLeaderPayloadV1 leader,
        int? branchId,
        DateTimeOffset changedAtUtc,
        int pendingJournalCount = 0,
        int ackUncertainCount = 0,
        string reason = "bridge_authority_active") =>
        FromVerifiedAuthority(
            envelope,
            HybridEdgeWriterIdentityV1.FromVerifiedLanLeader(leader),
            branchId,
            changedAtUtc,
            pendingJournalCount,
            ackUncertainCount,
            reason);

    internal static HybridEdgeBranchAuthorityStateV1 FromVerifiedAuthority(
        FullOfflineRegisterOpenAuthorityEnvelopeV1 envelope,
        HybridEdgeLanLeaderPayloadV1 leader,
        int? branchId,
        DateTimeOffset changedAtUtc,
        int pendingJournalCount = 0,
        int ackUncertainCount = 0,
        string reason = "bridge_register_open_authority_active") =>
        FromVerifiedAuthority(
            envelope,
            HybridEdgeWriterIdentityV1.FromVerifiedLanLeader(leader),
            branchId,
            changedAtUtc,
            pendingJournalCount,
            ackUncertainCount,
            reason);

    /// <summary>
    /// Adapter: the comparison itself happens in the writer-identity overload.
    /// </summary>
    internal bool MatchesVerifiedAuthority(
        FullOfflineShiftAuthorityEnvelopeV1 envelope,
        HybridEdgeLanLeaderPayloadV1 leader,
        DateTimeOffset trustedNowUtc) =>
        MatchesVerifiedAuthority(
            envelope,
            HybridEdgeWriterIdentityV1.FromVerifiedLanLeader(leader),
            trustedNowUtc);

    internal bool MatchesVerifiedAuthority(
        FullOfflineRegisterOpenAuthorityEnvelopeV1 envelope,
        HybridEdgeLanLeaderPayloadV1 leader,
        DateTimeOffset trustedNowUtc) =>
        MatchesVerifiedAuthority(
            envelope,
            HybridEdgeWriterIdentityV1.FromVerifiedLanLeader(leader),
            trustedNowUtc);

    /// <summary>
    /// Adapter over the writer-identity overload, with the same path choice based on branchId and
    /// parent version.
    /// </summary>
    internal static string ComputeBranchOperationalWriterBindingSha256(
        HybridEdgeLanLeaderPayloadV1 leader,
        long runtimePolicyRevision,
        string profileId,
        string profileTupleSha256,
        int? branchId = null,
        int? parentAuthorityContractVersion = null) =>
        ComputeBranchOperationalWriterBindingSha256(
            HybridEdgeWriterIdentityV1.FromVerifiedLanLeader(leader),
            runtimePolicyRevision,
            profileId,
            profileTupleSha256,
            branchId,
            parentAuthorityContractVersion);

    internal static string ComputeBranchWriterBindingSha256(
        string authorityKind,
        HybridEdgeLanLeaderPayloadV1 leader,
        string parentAuthorityPayloadSha256) =>
        ComputeBranchWriterBindingSha256(
            authorityKind,
            HybridEdgeWriterIdentityV1.FromVerifiedLanLeader(leader),
            parentAuthorityPayloadSha256);

    /// <summary>
    /// Adapter: the drain, epoch and scope checks happen in the writer-identity overload.
    /// </summary>
    internal HybridEdgeBranchAuthorityStateV1 CompleteBridgeReconciliation(
        long nextAuthorityEpoch,
        FullOfflineShiftAuthorityEnvelopeV1 envelope,
        HybridEdgeLanLeaderPayloadV1 leader,
        int? branchId,
        DateTimeOffset changedAtUtc,
        string reason = "bridge_authority_restored") =>
        CompleteBridgeReconciliation(
            nextAuthorityEpoch,
            envelope,
            HybridEdgeWriterIdentityV1.FromVerifiedLanLeader(leader),
            branchId,
            changedAtUtc,
            reason);

    internal HybridEdgeBranchAuthorityStateV1 CompleteBridgeReconciliation(
        long nextAuthorityEpoch,
        FullOfflineRegisterOpenAuthorityEnvelopeV1 envelope,
        HybridEdgeLanLeaderPayloadV1 leader,
        DateTimeOffset changedAtUtc) =>
        CompleteBridgeReconciliation(
            nextAuthorityEpoch,
            envelope,
            HybridEdgeWriterIdentityV1.FromVerifiedLanLeader(leader),
            changedAtUtc);

    /// <summary>
    /// Builds a BridgeOperational state from a version 2 open-shift envelope and a leader valid at
    /// changedAtUtc. The device id fills both BridgeDeviceId and AuthorityId. The epoch, issue time
    /// and expiry come from the leader, and the leader's IssuedAtUtc also becomes ChangedAtUtc.
    /// </summary>
    internal static HybridEdgeBranchAuthorityStateV1 FromVerifiedAuthority(
        FullOfflineShiftAuthorityEnvelopeV1 verifiedEnvelope,
        HybridEdgeWriterIdentityV1 verifiedLeader,
        int? branchId,
        DateTimeOffset changedAtUtc,
        int pendingJournalCount = 0,
        int ackUncertainCount = 0,
        string reason = "bridge_authority_active")
    {
        ArgumentNullException.ThrowIfNull(verifiedEnvelope);
        ArgumentNullException.ThrowIfNull(verifiedLeader);
        var payload = verifiedEnvelope.Payload;
        // Used only for the currency checks and never stored.
        var utc = RequireUtc(changedAtUtc, nameof(changedAtUtc));
        if (payload.ContractVersion != CurrentContractVersion
            || payload.BranchId != branchId
            || !payload.CashShiftIsOpen
            || verifiedLeader.BusinessId != payload.BusinessId
            || verifiedLeader.BridgeDeviceId != payload.CloudBridgeDeviceId
            || !string.Equals(verifiedLeader.NodeId, payload.NodeId, StringComparison.Ordinal)
            || !verifiedLeader.IsCurrent(utc)
            || payload.NotBeforeUtc > utc
            || utc >= payload.ExpiresAtUtc)
            throw new ArgumentException("The verified Bridge authority is not current.", nameof(verifiedEnvelope));
        // Because the leader supplies both times, the constructor also rejects leaders whose
        // lifetime exceeds 24 hours. The parent version passed is non-null, so the binding always
        // takes the extended form.
        return CreateBridgeOperational(
            payload.BusinessId,
            payload.BranchId,
            verifiedLeader.FencingEpoch,
            payload.CloudBridgeDeviceId,
            payload.CloudBridgeDeviceId,
            ComputeBranchOperationalWriterBindingSha256(
                verifiedLeader,
                payload.RuntimePolicyRevision,
                payload.FullOfflineProfileId,
                payload.FullOfflineProfileTupleSha256,
                payload.BranchId,
                payload.ContractVersion),
            verifiedLeader.IssuedAtUtc,
            verifiedLeader.ExpiresAtUtc,
            verifiedLeader.IssuedAtUtc,
            pendingJournalCount,
            ackUncertainCount,
            reason,
            payload.ContractVersion);
    }

    /// <summary>
    /// Register-open variant, used only for business-wide authority. The leader's epoch must equal
    /// the payload's reserved register epoch, and the payload must allow only the version 2
    /// cash-shift open. The parent version is fixed at current.
    /// </summary>
    internal static HybridEdgeBranchAuthorityStateV1 FromVerifiedAuthority(
        FullOfflineRegisterOpenAuthorityEnvelopeV1 verifiedEnvelope,
        HybridEdgeWriterIdentityV1 verifiedLeader,
        int? branchId,
        DateTimeOffset changedAtUtc,
        int pendingJournalCount = 0,
        int ackUncertainCount = 0,
        string reason = "bridge_register_open_authority_active")
    {
        ArgumentNullException.ThrowIfNull(verifiedEnvelope);
        ArgumentNullException.ThrowIfNull(verifiedLeader);
        var payload = verifiedEnvelope.Payload;
        var utc = RequireUtc(changedAtUtc, nameof(changedAtUtc));
        if (branchId is not null
            || verifiedLeader.FencingEpoch != payload.ReservedRegisterEpoch
            || verifiedLeader.BusinessId != payload.BusinessId
            || verifiedLeader.BridgeDeviceId != payload.CloudBridgeDeviceId
            || !string.Equals(verifiedLeader.NodeId, payload.NodeId, StringComparison.Ordinal)
            || !verifiedLeader.IsCurrent(utc)
            || payload.NotBeforeUtc > utc
            || utc >= payload.ExpiresAtUtc
            || !payload.AllowsOnlyCashShiftOpenV2)
            throw new ArgumentException("The verified register-open authority is not current.", nameof(verifiedEnvelope));
        return CreateBridgeOperational(
            payload.BusinessId,
            branchId,
            verifiedLeader.FencingEpoch,
            payload.CloudBridgeDeviceId,
            payload.CloudBridgeDeviceId,
            ComputeBranchOperationalWriterBindingSha256(
                verifiedLeader,
                payload.RuntimePolicyRevision,
                payload.FullOfflineProfileId,
                payload.FullOfflineProfileTupleSha256,
                branchId,
                CurrentContractVersion),
            verifiedLeader.IssuedAtUtc,
            verifiedLeader.ExpiresAtUtc,
            verifiedLeader.IssuedAtUtc,
            pendingJournalCount,
            ackUncertainCount,
            reason,
            CurrentContractVersion);
    }

    /// <summary>
    /// Rechecks the state against an envelope and leader at trustedNowUtc, returning false on any
    /// mismatch rather than throwing. It throws only for null arguments or a non-UTC clock.
    /// </summary>
    internal bool MatchesVerifiedAuthority(
        FullOfflineShiftAuthorityEnvelopeV1 verifiedEnvelope,
        HybridEdgeWriterIdentityV1 verifiedLeader,
        DateTimeOffset trustedNowUtc)
    {
        ArgumentNullException.ThrowIfNull(verifiedEnvelope);
        ArgumentNullException.ThrowIfNull(verifiedLeader);
        var payload = verifiedEnvelope.Payload;
        // The binding is recomputed from the envelope and compared in fixed time. Matching ids,
        // times and epochs alone is not enough without an identical digest.
        return CanBridgeAcceptDomainWrites(trustedNowUtc)
               && AuthorityDigestSha256 is not null
               && payload.CashShiftIsOpen
               && payload.NotBeforeUtc <= trustedNowUtc
               && trustedNowUtc < payload.ExpiresAtUtc
               && payload.BusinessId == BusinessId
               && payload.BranchId == BranchId
               && payload.ContractVersion == CurrentContractVersion
               && payload.ContractVersion == ParentAuthorityContractVersion
               && payload.CloudBridgeDeviceId == BridgeDeviceId
               && payload.CloudBridgeDeviceId == AuthorityId
               && string.Equals(
                   payload.NodeId,
                   verifiedLeader.NodeId,
                   StringComparison.Ordinal)
               && verifiedLeader.BusinessId == BusinessId
               && verifiedLeader.BridgeDeviceId == BridgeDeviceId
               && verifiedLeader.FencingEpoch == AuthorityEpoch
               && verifiedLeader.IsCurrent(trustedNowUtc)
               && verifiedLeader.IssuedAtUtc == AuthorityIssuedAtUtc
               && verifiedLeader.ExpiresAtUtc == AuthorityExpiresAtUtc
               && verifiedLeader.IssuedAtUtc <= ChangedAtUtc
               && HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                   ComputeBranchOperationalWriterBindingSha256(
                       verifiedLeader,
                       payload.RuntimePolicyRevision,
                       payload.FullOfflineProfileId,
                       payload.FullOfflineProfileTupleSha256,
                       payload.BranchId,
                       payload.ContractVersion),
                   AuthorityDigestSha256);
    }

    /// <summary>
    /// Same rechecks for business-wide register-open authority. BranchId must be null, and the
    /// binding is rebuilt with the current parent version.
    /// </summary>
    internal bool MatchesVerifiedAuthority(
        FullOfflineRegisterOpenAuthorityEnvelopeV1 verifiedEnvelope,
        HybridEdgeWriterIdentityV1 verifiedLeader,
        DateTimeOffset trustedNowUtc)
    {
        ArgumentNullException.ThrowIfNull(verifiedEnvelope);
        ArgumentNullException.ThrowIfNull(verifiedLeader);
        var payload = verifiedEnvelope.Payload;
        return CanBridgeAcceptDomainWrites(trustedNowUtc)
               && AuthorityDigestSha256 is not null
               && payload.AllowsOnlyCashShiftOpenV2
               && payload.ReservedRegisterEpoch == AuthorityEpoch
               && payload.NotBeforeUtc <= trustedNowUtc
               && trustedNowUtc < payload.ExpiresAtUtc
               && BranchId is null
               && ParentAuthorityContractVersion == CurrentContractVersion
               && payload.BusinessId == BusinessId
               && payload.CloudBridgeDeviceId == BridgeDeviceId
               && payload.CloudBridgeDeviceId == AuthorityId
               && string.Equals(
                   payload.NodeId,
                   verifiedLeader.NodeId,
                   StringComparison.Ordinal)
               && verifiedLeader.BusinessId == BusinessId
               && verifiedLeader.BridgeDeviceId == BridgeDeviceId
               && verifiedLeader.FencingEpoch == AuthorityEpoch
               && verifiedLeader.IsCurrent(trustedNowUtc)
               && verifiedLeader.IssuedAtUtc == AuthorityIssuedAtUtc
               && verifiedLeader.ExpiresAtUtc == AuthorityExpiresAtUtc
               && verifiedLeader.IssuedAtUtc <= ChangedAtUtc
               && HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                   ComputeBranchOperationalWriterBindingSha256(
                       verifiedLeader,
                       payload.RuntimePolicyRevision,
                       payload.FullOfflineProfileId,
                       payload.FullOfflineProfileTupleSha256,
                       BranchId,
                       CurrentContractVersion),
                   AuthorityDigestSha256);
    }

    /// <summary>
    /// Takes the extended form when either optional value is present, with "null" text for a
    /// missing branch and an empty string for a missing parent. Otherwise only revision, profile
    /// and tuple are hashed. A state built with one form will not match a binding computed with the
    /// other.
    /// </summary>
    internal static string ComputeBranchOperationalWriterBindingSha256(
        HybridEdgeWriterIdentityV1 verifiedLeader,
        long runtimePolicyRevision,
        string profileId,
        string profileTupleSha256,
        int? branchId = null,
        int? parentAuthorityContractVersion = null)
    {
        ArgumentNullException.ThrowIfNull(verifiedLeader);
        if (parentAuthorityContractVersion is not null || branchId is not null)
        {
            return ComputeBranchWriterBindingSha256(
                "branch-operational",
                verifiedLeader,
                runtimePolicyRevision.ToString(CultureInfo.InvariantCulture),
                profileId,
                profileTupleSha256,
                branchId?.ToString(CultureInfo.InvariantCulture) ?? "null",
                parentAuthorityContractVersion?.ToString(CultureInfo.InvariantCulture)
                    ?? string.Empty);
        }

        return ComputeBranchWriterBindingSha256(
            "branch-operational",
            verifiedLeader,
            runtimePolicyRevision.ToString(CultureInfo.InvariantCulture),
            profileId,
            profileTupleSha256);
    }

    /// <summary>
    /// Hashes a single parent payload digest under the v1 tag. That tag differs from the semantic
    /// overload's first line, so the two forms never hash the same text.
    /// </summary>
    internal static string ComputeBranchWriterBindingSha256(
        string authorityKind,
        HybridEdgeWriterIdentityV1 verifiedLeader,
        string parentAuthorityPayloadSha256)
    {
        ArgumentNullException.ThrowIfNull(verifiedLeader);
        HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(
            authorityKind,
            32,
            nameof(authorityKind));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            parentAuthorityPayloadSha256,
            nameof(parentAuthorityPayloadSha256));
        // Order is part of the format: the tag, the kind, the leader identity and epoch, then the
        // parent digest.
        var parts = new[]
        {
            "DraviLin.HybridEdge.BranchWriterFence.v1",
            authorityKind,
            verifiedLeader.BusinessId.ToString(CultureInfo.InvariantCulture),
            verifiedLeader.BridgeDeviceId.ToString("D"),
            verifiedLeader.NodeId,
            verifiedLeader.FencingEpoch.ToString(CultureInfo.InvariantCulture),
            parentAuthorityPayloadSha256
        };
        var canonical = string.Join('\n', parts);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>
    /// Each semantic part is validated with a 256-character bound before it is appended, and the
    /// parts are hashed in the order they are given.
    /// </summary>
    private static string ComputeBranchWriterBindingSha256(
        string authorityKind,
        HybridEdgeWriterIdentityV1 verifiedLeader,
        params string[] semanticParts)
    {
        ArgumentNullException.ThrowIfNull(verifiedLeader);
        ArgumentNullException.ThrowIfNull(semanticParts);
        HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(
            authorityKind,
            32,
            nameof(authorityKind));
        foreach (var part in semanticParts)
            HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(
                part,
                256,
                nameof(semanticParts));
        var parts = new List<string>
        {
            "DraviLin.HybridEdge.BranchWriterFence.semantic",
            authorityKind,
            verifiedLeader.BusinessId.ToString(CultureInfo.InvariantCulture),
            verifiedLeader.BridgeDeviceId.ToString("D"),
            verifiedLeader.NodeId,
            verifiedLeader.FencingEpoch.ToString(CultureInfo.InvariantCulture)
        };
        // Appended after the leader fields, so reordering the arguments at a call site changes the
        // resulting digest.
        parts.AddRange(semanticParts);
        var canonical = string.Join('\n', parts);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>
    /// Returns the later of the two instants; on a tie it returns left.
    /// </summary>
    private static DateTimeOffset Latest(DateTimeOffset left, DateTimeOffset right) =>
        left < right ? right : left;

    /// <summary>
    /// Returns the earlier of the two instants; on a tie it returns left.
    /// </summary>
    private static DateTimeOffset Earliest(DateTimeOffset left, DateTimeOffset right) =>
        left > right ? right : left;
}

/*
 * Decides whether a stored branch authority state that names the Bridge as writer is still backed
 * by the source authority it was bound to, and grades that backing into a binding disposition.
 * ClassifyExactVerifiedBinding checks the stored state's shape, resolves the current leader, then
 * sends the source envelope to a shift, register-open or writer-grant check chosen by source kind.
 * The current leader comes from the writer evidence store when it holds core authority, and
 * otherwise from the LAN gateway evidence snapshot. Each source check first proves the envelope
 * and its binding hash. It then tries, in order, exact operational use, same-epoch leader renewal,
 * historical corrected-parent and legacy projection matches, and falls back to Invalid.
 */
using System;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// En iç arşiv kaynağının identity/epoch, lider descriptor ve tam çocuk
/// yetki zarfı ile aynı çıpaya bağlı olduğunu doğrular.
/// </summary>
internal sealed class HybridEdgeBranchAuthoritySourceVerifier
{
    /// <summary>
    /// Supplies the LAN leader snapshot, which is used only when the writer evidence store is
    /// absent or lacks core authority.
    /// </summary>
    private readonly HybridEdgeManagedLanGatewayEvidenceStore leaderEvidenceStore;
    /// <summary>
    /// Checks shift envelopes at the stored verification instant through its transition-read entry
    /// point.
    /// </summary>
    private readonly HybridEdgeFullOfflineShiftAuthorityVerifierV1 shiftAuthorityVerifier;
    private readonly HybridEdgeFullOfflineRegisterOpenAuthorityVerifierV1 registerOpenAuthorityVerifier;
    /// <summary>
    /// May be null. When it is set and reports core authority, its snapshot replaces the LAN leader
    /// snapshot everywhere in this class, and a null snapshot then fails every leader lookup.
    /// </summary>
    private readonly HybridEdgeWriterAuthorityEvidenceStore writerEvidenceStore;
    /// <summary>
    /// May be null. Only the writer-grant path reads it, and it must be active before that path
    /// treats a child's bridge token as current.
    /// </summary>
    private readonly HybridEdgeSimpleTrustPolicy simpleTrust;

    /// <summary>
    /// The four source kinds select the branch in ClassifyExactVerifiedBinding. The legacy kinds
    /// allow a legacy child projection, and the v2 parent kinds instead enable the corrected-source
    /// checks.
    /// </summary>
    internal const string LegacyShiftSourceKind = "verified_shift_authority";
    internal const string LegacyRegisterOpenSourceKind = "verified_register_open_authority";
    internal const string ShiftParentSourceKind = "verified_shift_parent_authority_v2";
    internal const string RegisterOpenParentSourceKind = "verified_register_open_parent_authority_v2";

    public HybridEdgeBranchAuthoritySourceVerifier(
        HybridEdgeManagedLanGatewayEvidenceStore leaderEvidenceStore,
        HybridEdgeFullOfflineShiftAuthorityVerifierV1 shiftAuthorityVerifier,
        HybridEdgeFullOfflineRegisterOpenAuthorityVerifierV1 registerOpenAuthorityVerifier,
        HybridEdgeWriterAuthorityEvidenceStore? writerEvidenceStore = null,
        HybridEdgeSimpleTrustPolicy? simpleTrust = null)
    {
        this.leaderEvidenceStore = leaderEvidenceStore;
        this.shiftAuthorityVerifier = shiftAuthorityVerifier;
        this.registerOpenAuthorityVerifier = registerOpenAuthorityVerifier;
        this.writerEvidenceStore = writerEvidenceStore;
        this.simpleTrust = simpleTrust;
    }

    /// <summary>
    /// Reports whether the given identity is the leader now in force.
    /// </summary>
    internal bool IsCurrentVerifiedLeader(
        HybridEdgeWriterIdentityV1 leader,
        DateTimeOffset trustedNowUtc)
    {
        // Core writer evidence takes precedence: while it is present, the LAN snapshot is never
        // consulted, even when the core snapshot is null and the answer is false.
        if (writerEvidenceStore?.HasCoreAuthority == true)
        {
            var core = writerEvidenceStore.GetSnapshot();
            return core is not null
                && core.Identity.IsCurrent(trustedNowUtc)
                && core.Identity == leader;
        }
        // The LAN snapshot counts only if the server allows LAN, the leader signature was verified
        // and the leader is current. It must then match every identity field, with the node id
        // compared ordinally.
        var snapshot = leaderEvidenceStore.GetSnapshot();
        var current = snapshot.Leader;
        return snapshot.ServerAllowsLan
            && snapshot.LeaderSignatureVerified
            && current is not null
            && current.IsCurrent(trustedNowUtc)
            && current.BusinessId == leader.BusinessId
            && current.BridgeDeviceId == leader.BridgeDeviceId
            && current.FencingEpoch == leader.FencingEpoch
            && current.IssuedAtUtc == leader.IssuedAtUtc
            && current.ExpiresAtUtc == leader.ExpiresAtUtc
            && string.Equals(current.NodeId, leader.NodeId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Collapses the classification to a yes/no. Only ExactOperational counts, so every
    /// transition-only or renewal disposition yields false.
    /// </summary>
    internal bool HasExactVerifiedBinding(
        HybridEdgeBranchAuthorityStateV1 state,
        string storedNodeId,
        string sourceKind,
        string sourceBindingSha256,
        byte[]? sourceAuthorityEnvelope,
        DateTimeOffset trustedNowUtc) =>
        ClassifyExactVerifiedBinding(
                state,
                storedNodeId,
                sourceKind,
                sourceBindingSha256,
                sourceAuthorityEnvelope,
                trustedNowUtc) ==
            HybridEdgeBranchAuthoritySourceBindingDisposition.ExactOperational;

    /// <summary>
    /// Grades how strongly the stored state is bound to its source envelope. The same inputs always
    /// take the same path, so callers can branch on the disposition.
    /// </summary>
    internal HybridEdgeBranchAuthoritySourceBindingDisposition
        ClassifyExactVerifiedBinding(
            HybridEdgeBranchAuthorityStateV1 state,
            string storedNodeId,
            string sourceKind,
            string sourceBindingSha256,
            byte[]? sourceAuthorityEnvelope,
            DateTimeOffset trustedNowUtc)
    {
        ArgumentNullException.ThrowIfNull(state);
        // States written by anything other than the Bridge carry no source binding, so they pass
        // as ExactOperational with no further checks.
        if (state.Writer != "Bridge")
        {
            return HybridEdgeBranchAuthoritySourceBindingDisposition.ExactOperational;
        }
        // Everything below depends on these fields being present and UTC. This includes the
        // non-null assertions in CreateSyntheticLeader. The change time must also fall inside the
        // half-open authority window: for a window of 10:00 to 11:00, a change at 10:59:59 passes,
        // while one at 11:00 is Invalid.
        if (sourceBindingSha256 is null || sourceAuthorityEnvelope is null ||
            sourceAuthorityEnvelope.Length == 0 ||
            state.AuthorityDigestSha256 is null || state.BridgeDeviceId is null ||
            state.AuthorityIssuedAtUtc is null || state.AuthorityExpiresAtUtc is null ||
            state.ChangedAtUtc.Offset != TimeSpan.Zero ||
            state.AuthorityIssuedAtUtc.Value.Offset != TimeSpan.Zero ||
            state.AuthorityExpiresAtUtc.Value.Offset != TimeSpan.Zero ||
            state.ChangedAtUtc < state.AuthorityIssuedAtUtc.Value ||
            state.ChangedAtUtc >= state.AuthorityExpiresAtUtc.Value ||
            trustedNowUtc.Offset != TimeSpan.Zero)
        {
            return HybridEdgeBranchAuthoritySourceBindingDisposition.Invalid;
        }

        // An unresolved leader does not reject here. The source checks then receive null, which
        // rules out ExactOperational and SameEpochLeaderRenewalReadThrough but still allows the
        // transition-only outcomes.
        if (!TryResolveExactVerifiedLeader(
                state,
                storedNodeId,
                trustedNowUtc,
                out var verifiedLeader))
        {
            verifiedLeader = null;
        }

        // The v2 parent kinds run with the corrected-source marker and no legacy projection, while
        // the legacy kinds run the other way round. An unknown or null kind matches no arm and is
        // Invalid.
        return sourceKind switch
        {
            ShiftParentSourceKind =>
                VerifyShift(
                    state,
                    storedNodeId,
                    sourceBindingSha256,
                    sourceAuthorityEnvelope,
                    trustedNowUtc,
                    verifiedLeader,
                    allowLegacyProjection: false,
                    correctedSourceMarker: true),
            RegisterOpenParentSourceKind =>
                VerifyRegisterOpen(
                    state,
                    storedNodeId,
                    sourceBindingSha256,
                    sourceAuthorityEnvelope,
                    trustedNowUtc,
                    verifiedLeader,
                    allowLegacyProjection: false,
                    correctedSourceMarker: true),
            LegacyShiftSourceKind =>
                VerifyShift(
                    state,
                    storedNodeId,
                    sourceBindingSha256,
                    sourceAuthorityEnvelope,
                    trustedNowUtc,
                    verifiedLeader,
                    allowLegacyProjection: true,
                    correctedSourceMarker: false),
            LegacyRegisterOpenSourceKind =>
                VerifyRegisterOpen(
                    state,
                    storedNodeId,
                    sourceBindingSha256,
                    sourceAuthorityEnvelope,
                    trustedNowUtc,
                    verifiedLeader,
                    allowLegacyProjection: true,
                    correctedSourceMarker: false),
            "verified_writer_grant_parent_authority_v1" =>
                VerifyWriterGrant(
                    state,
                    storedNodeId,
                    sourceBindingSha256,
                    sourceAuthorityEnvelope,
                    trustedNowUtc,
                    verifiedLeader),
            _ => HybridEdgeBranchAuthoritySourceBindingDisposition.Invalid
        };
    }

    /// <summary>
    /// Finds a leader that may succeed the given source state. It must be current and belong to the
    /// same business, bridge device and node, and its fencing epoch must be strictly above the
    /// source's. For example, with a source epoch of 7, epoch 8 qualifies and epoch 7 does not.
    /// </summary>
    internal bool TryResolveExactCurrentSuccessorLeader(
        HybridEdgeBranchAuthorityStateV1 source,
        string storedNodeId,
        DateTimeOffset trustedNowUtc,
        out HybridEdgeWriterIdentityV1? leader)
    {
        ArgumentNullException.ThrowIfNull(source);
        leader = null;
        // Rejects up front any non-Bridge writer, missing bridge device id, non-positive epoch,
        // blank node id, default clock or non-UTC clock. The out value stays null on every false
        // return.
        if (source.Writer != "Bridge" || source.BridgeDeviceId is not { } tokenId
            || source.AuthorityEpoch <= 0 || string.IsNullOrWhiteSpace(storedNodeId)
            || trustedNowUtc == default || trustedNowUtc.Offset != TimeSpan.Zero)
            return false;

        // This uses the same source preference as IsCurrentVerifiedLeader. A core store with a
        // null snapshot yields false and no LAN fallback.
        if (writerEvidenceStore?.HasCoreAuthority == true)
        {
            var core = writerEvidenceStore.GetSnapshot();
            if (core is null) return false;
            var coreLeader = core.Identity;
            if (!coreLeader.IsCurrent(trustedNowUtc)
                || coreLeader.BusinessId != source.BusinessId
                || coreLeader.BridgeDeviceId != tokenId
                || coreLeader.FencingEpoch <= source.AuthorityEpoch
                || !string.Equals(coreLeader.NodeId, storedNodeId, StringComparison.Ordinal))
                return false;
            leader = coreLeader;
            return true;
        }
        var snapshot = leaderEvidenceStore.GetSnapshot();
        var current = snapshot.Leader;
        if (!snapshot.ServerAllowsLan || !snapshot.LeaderSignatureVerified
            || current is null
            || !current.IsCurrent(trustedNowUtc)
            || current.BusinessId != source.BusinessId
            || current.BridgeDeviceId != tokenId
            || current.FencingEpoch <= source.AuthorityEpoch
            || !string.Equals(current.NodeId, storedNodeId, StringComparison.Ordinal))
            return false;

        // Builds a fresh identity from the LAN leader's fields, so the caller gets the same
        // identity type as on the core path.
        leader = new HybridEdgeWriterIdentityV1(
            current.BusinessId,
            current.BridgeDeviceId,
            current.NodeId,
            current.FencingEpoch,
            current.IssuedAtUtc,
            current.ExpiresAtUtc);
        return true;
    }

    /// <summary>
    /// Classifies a shift source envelope. Any of the listed parse or verification exceptions turns
    /// into Invalid, and other exceptions propagate.
    /// </summary>
    private HybridEdgeBranchAuthoritySourceBindingDisposition VerifyShift(
        HybridEdgeBranchAuthorityStateV1 state,
        string storedNodeId,
        string sourceBindingSha256,
        byte[] envelopeBytes,
        DateTimeOffset trustedNowUtc,
        HybridEdgeWriterIdentityV1? verifiedLeader,
        bool allowLegacyProjection,
        bool correctedSourceMarker)
    {
        try
        {
            var envelope = FullOfflineShiftAuthorityEnvelopeV1.Parse(envelopeBytes);
            var payload = envelope.Payload;
            // This is true when no core writer evidence is active, so the token check only
            // restricts anything under core authority.
            var hasCurrentWriterToken = MatchesCurrentWriterToken(payload.BridgeTokenId);
            // The envelope is checked at an instant derived from the stored state rather than at
            // trustedNowUtc. A child that was valid when the state was written can therefore still
            // be checked after it expires.
            if (!TryResolveStoredChildVerificationInstant(
                    state,
                    payload.NotBeforeUtc,
                    trustedNowUtc,
                    out var verificationInstantUtc))
            {
                return HybridEdgeBranchAuthoritySourceBindingDisposition.Invalid;
            }
            // The expectation is copied from the envelope's own payload. This step therefore
            // proves that the envelope verifies at that instant; it does not tie it to outside
            // values, and the binding and state checks below do that.
            var expectation = new HybridEdgeFullOfflineShiftAuthorityExpectationV1(
                payload.BusinessId,
                payload.UserId,
                payload.NodeId,
                payload.LocalDeviceId,
                payload.CloudBridgeDeviceId,
                payload.BridgeTokenId,
                payload.ParentPrincipalLeaseId,
                payload.RoleVersion,
                payload.CashShiftId,
                payload.CashShiftSyncId,
                payload.CashShiftVersion,
                payload.CashShiftIsOpen,
                payload.DeviceSessionRevision,
                payload.RuntimePolicyRevision,
                payload.FullOfflineProfileId,
                payload.FullOfflineProfileTupleSha256,
                payload.BranchId);
            var verification = shiftAuthorityVerifier.VerifyForTransitionRead(
                envelopeBytes,
                expectation,
                verificationInstantUtc);
            if (!verification.IsValid || verification.Authority is null)
                return HybridEdgeBranchAuthoritySourceBindingDisposition.Invalid;

            // Exact operational use needs a contract version 2 payload, a current writer token,
            // and a resolved leader. Both the binding hash and the stored state must also match
            // that live leader.
            if (payload.ContractVersion == 2
                && hasCurrentWriterToken
                && verifiedLeader is not null
                && HasExactSourceBinding(
                    "shift",
                    verifiedLeader,
                    envelope.PayloadSha256,
                    sourceBindingSha256)
                && state.MatchesVerifiedAuthority(
                    envelope,
                    verifiedLeader,
                    verificationInstantUtc))
                return HybridEdgeBranchAuthoritySourceBindingDisposition.ExactOperational;

            // Any path other than the exact one is judged against a leader rebuilt from the stored
            // state. A binding hash that does not match it is Invalid outright.
            var expectedLeader = CreateSyntheticLeader(state, storedNodeId);
            if (!HasExactSourceBinding(
                    "shift",
                    expectedLeader,
                    envelope.PayloadSha256,
                    sourceBindingSha256))
                return HybridEdgeBranchAuthoritySourceBindingDisposition.Invalid;
            // A corrected v2 source whose state matches the rebuilt leader may read through on a
            // same-epoch renewal. Otherwise it is only usable for transition.
            if (correctedSourceMarker
                && state.MatchesVerifiedAuthority(
                    envelope,
                    expectedLeader,
                    verificationInstantUtc))
                return hasCurrentWriterToken
                    && IsSafeSameEpochLeaderRenewalReadThrough(
                        state,
                        verifiedLeader,
                        trustedNowUtc)
                    ? HybridEdgeBranchAuthoritySourceBindingDisposition.SameEpochLeaderRenewalReadThrough
                    : HybridEdgeBranchAuthoritySourceBindingDisposition
                        .LegacyChildProjectionTransitionOnly;
            // Covers corrected sources whose state predates parent contract versions and branches,
            // with a v1 payload. The rebuilt leader stands in as both the synthetic and the
            // verified leader, or the wide leader window check is tried.
            if (correctedSourceMarker && state.ParentAuthorityContractVersion is null &&
                state.BranchId is null && payload.BranchId is null &&
                payload.ContractVersion == 1 &&
                (MatchesLegacyShiftProjection(
                     state, envelope, expectedLeader, expectedLeader,
                     verificationInstantUtc) ||
                 MatchesLegacyShiftWideLeaderWindowProjection(
                     state, envelope, expectedLeader, verificationInstantUtc)))
                return HybridEdgeBranchAuthoritySourceBindingDisposition
                    .HistoricalCorrectedParentTransitionOnly;
            // Only the legacy source kinds reach this projection, and here the live leader, which
            // may be null, shapes the expected window.
            if (allowLegacyProjection
                && MatchesLegacyShiftProjection(
                    state,
                    envelope,
                    expectedLeader,
                    verifiedLeader,
                    verificationInstantUtc))
                return HybridEdgeBranchAuthoritySourceBindingDisposition
                    .LegacyChildProjectionTransitionOnly;
            return HybridEdgeBranchAuthoritySourceBindingDisposition.Invalid;
        }
        catch (Exception ex) when (ex is ArgumentException
                                    or System.IO.InvalidDataException
                                    or InvalidOperationException
                                    or FormatException
                                    or OverflowException
                                    or CryptographicException)
        {
            return HybridEdgeBranchAuthoritySourceBindingDisposition.Invalid;
        }
    }

    /// <summary>
    /// This mirrors VerifyShift for register-open envelopes, with the same exception mapping. The
    /// differences are these: the exact path has no contract version gate, verification uses
    /// Verify, and the historical path checks neither payload version nor payload branch.
    /// </summary>
    private HybridEdgeBranchAuthoritySourceBindingDisposition VerifyRegisterOpen(
        HybridEdgeBranchAuthorityStateV1 state,
        string storedNodeId,
        string sourceBindingSha256,
        byte[] envelopeBytes,
        DateTimeOffset trustedNowUtc,
        HybridEdgeWriterIdentityV1? verifiedLeader,
        bool allowLegacyProjection,
        bool correctedSourceMarker)
    {
        try
        {
            var envelope = FullOfflineRegisterOpenAuthorityEnvelopeV1.Parse(envelopeBytes);
            var payload = envelope.Payload;
            var hasCurrentWriterToken = MatchesCurrentWriterToken(payload.BridgeTokenId);
            if (!TryResolveStoredChildVerificationInstant(
                    state,
                    payload.NotBeforeUtc,
                    trustedNowUtc,
                    out var verificationInstantUtc))
            {
                return HybridEdgeBranchAuthoritySourceBindingDisposition.Invalid;
            }
            var expectation = new HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1(
                payload.BusinessId,
                payload.UserId,
                payload.NodeId,
                payload.LocalDeviceId,
                payload.CloudBridgeDeviceId,
                payload.BridgeTokenId,
                payload.ParentPrincipalLeaseId,
                payload.RoleVersion,
                payload.SourceLifecycleLeaseId,
                payload.RegisterStableSyncId,
                payload.ReservedRegisterEpoch,
                payload.DeviceSessionRevision,
                payload.RuntimePolicyRevision,
                payload.FullOfflineProfileId,
                payload.FullOfflineProfileTupleSha256);
            var verification = registerOpenAuthorityVerifier.Verify(
                envelopeBytes,
                expectation,
                verificationInstantUtc);
            if (!verification.IsValid || verification.Authority is null)
                return HybridEdgeBranchAuthoritySourceBindingDisposition.Invalid;

            // Exact operational use requires the current writer token, a resolved leader, a
            // matching binding hash for that leader, and a state that matches it.
            if (hasCurrentWriterToken
                && verifiedLeader is not null
                && HasExactSourceBinding(
                    "register-open",
                    verifiedLeader,
                    envelope.PayloadSha256,
                    sourceBindingSha256)
                && state.MatchesVerifiedAuthority(
                    envelope,
                    verifiedLeader,
                    verificationInstantUtc))
                return HybridEdgeBranchAuthoritySourceBindingDisposition.ExactOperational;

            // As with shifts, non-exact paths require the binding hash computed with the leader
            // rebuilt from the stored state.
            var expectedLeader = CreateSyntheticLeader(state, storedNodeId);
            if (!HasExactSourceBinding(
                    "register-open",
                    expectedLeader,
                    envelope.PayloadSha256,
                    sourceBindingSha256))
                return HybridEdgeBranchAuthoritySourceBindingDisposition.Invalid;
            if (correctedSourceMarker
                && state.MatchesVerifiedAuthority(
                    envelope,
                    expectedLeader,
                    verificationInstantUtc))
                return hasCurrentWriterToken
                    && IsSafeSameEpochLeaderRenewalReadThrough(
                        state,
                        verifiedLeader,
                        trustedNowUtc)
                    ? HybridEdgeBranchAuthoritySourceBindingDisposition.SameEpochLeaderRenewalReadThrough
                    : HybridEdgeBranchAuthoritySourceBindingDisposition
                        .LegacyChildProjectionTransitionOnly;
            // The historical corrected-parent path passes the rebuilt leader as both leaders, so
            // the stored window must equal the child's window exactly.
            if (correctedSourceMarker && state.ParentAuthorityContractVersion is null &&
                state.BranchId is null &&
                MatchesLegacyRegisterOpenProjection(
                    state,
                    envelope,
                    expectedLeader,
                    expectedLeader,
                    verificationInstantUtc,
                    sourceBindingSha256))
                return HybridEdgeBranchAuthoritySourceBindingDisposition
                    .HistoricalCorrectedParentTransitionOnly;
            if (allowLegacyProjection
                && MatchesLegacyRegisterOpenProjection(
                    state,
                    envelope,
                    expectedLeader,
                    verifiedLeader,
                    verificationInstantUtc,
                    sourceBindingSha256))
                return HybridEdgeBranchAuthoritySourceBindingDisposition
                    .LegacyChildProjectionTransitionOnly;
            return HybridEdgeBranchAuthoritySourceBindingDisposition.Invalid;
        }
        catch (Exception ex) when (ex is ArgumentException
                                    or System.IO.InvalidDataException
                                    or InvalidOperationException
                                    or FormatException
                                    or OverflowException
                                    or CryptographicException)
        {
            return HybridEdgeBranchAuthoritySourceBindingDisposition.Invalid;
        }
    }

    /// <summary>
    /// Allows read-through when a same-epoch leader was renewed after the stored authority was
    /// issued. The state must accept domain writes now, and the new leader must be issued strictly
    /// later and expire no earlier. For a stored window of 10:00 to 11:00, a leader issued at 10:30
    /// and expiring at 11:00 passes. A leader expiring at 10:50, or one issued at 10:00, fails.
    /// </summary>
    private static bool IsSafeSameEpochLeaderRenewalReadThrough(
        HybridEdgeBranchAuthorityStateV1 state,
        HybridEdgeWriterIdentityV1? verifiedLeader,
        DateTimeOffset trustedNowUtc)
    {
        if (verifiedLeader is not null
            && state.AuthorityIssuedAtUtc is { } authorityIssued
            && state.AuthorityExpiresAtUtc is { } authorityExpires
            && state.CanBridgeAcceptDomainWrites(trustedNowUtc)
            && verifiedLeader.IssuedAtUtc > authorityIssued)
            return verifiedLeader.ExpiresAtUtc >= authorityExpires;
        return false;
    }

    /// <summary>
    /// Matches a stored state written by the legacy flow from an open shift authority with no
    /// branch, no pending or uncertain journal entries, and the active-authority reason. The child
    /// must also be inside its own window at the verification instant.
    /// </summary>
    private static bool MatchesLegacyShiftProjection(
        HybridEdgeBranchAuthorityStateV1 state,
        FullOfflineShiftAuthorityEnvelopeV1 envelope,
        HybridEdgeWriterIdentityV1 syntheticLeader,
        HybridEdgeWriterIdentityV1? verifiedLeader,
        DateTimeOffset verificationInstantUtc)
    {
        var authority = envelope.Payload;
        if (state.BranchId is not null || state.PendingJournalCount != 0
            || state.AckUncertainCount != 0
            || !string.Equals(state.Mode, "BridgeOperational", StringComparison.Ordinal)
            || !string.Equals(state.Writer, "Bridge", StringComparison.Ordinal)
            || !string.Equals(state.Reason, "bridge_authority_active", StringComparison.Ordinal)
            || !authority.CashShiftIsOpen
            || authority.BusinessId != state.BusinessId
            || state.BridgeDeviceId is not { } expectedTokenId
            || authority.CloudBridgeDeviceId != expectedTokenId
            || !string.Equals(authority.NodeId, syntheticLeader.NodeId, StringComparison.Ordinal)
            || authority.NotBeforeUtc > verificationInstantUtc
            || verificationInstantUtc >= authority.ExpiresAtUtc)
            return false;

        // A live leader, when one is given, shapes both the digest and the expected window.
        // Otherwise the rebuilt leader is used.
        var projectedLeader = verifiedLeader ?? syntheticLeader;
        // The legacy flow stored either the cash shift sync id or the bridge device id as the
        // authority id. Either way, the digest must equal the operational writer binding for the
        // projected leader and the child's policy and profile values.
        var matchesExactStableAuthority = state.AuthorityId == authority.CashShiftSyncId
            || state.AuthorityId == authority.CloudBridgeDeviceId;

        if (!matchesExactStableAuthority
            || !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                HybridEdgeBranchAuthorityStateV1.ComputeBranchOperationalWriterBindingSha256(
                    projectedLeader,
                    authority.RuntimePolicyRevision,
                    authority.FullOfflineProfileId,
                    authority.FullOfflineProfileTupleSha256),
                state.AuthorityDigestSha256))
            return false;

        // For a sync-id authority, the stored window must be exactly the child's window, and the
        // change time must equal the child's start.
        if (state.AuthorityId == authority.CashShiftSyncId)
            return state.AuthorityIssuedAtUtc == authority.NotBeforeUtc
                && state.AuthorityExpiresAtUtc == authority.ExpiresAtUtc
                && state.ChangedAtUtc == authority.NotBeforeUtc;

        if (verifiedLeader is null)
        {
            // Without a live leader, the stored window must equal the child's window, and the
            // change time may fall anywhere inside it.
            return state.AuthorityIssuedAtUtc == authority.NotBeforeUtc
                && state.AuthorityExpiresAtUtc == authority.ExpiresAtUtc
                && state.ChangedAtUtc >= authority.NotBeforeUtc
                && state.ChangedAtUtc < authority.ExpiresAtUtc;
        }

        // With a live leader, the stored window is the overlap of the leader's and child's
        // windows. For a child from 10:00 to 12:00 and a leader from 10:30 to 11:30, the state
        // must hold 10:30 to 11:30, with the change time in [10:30, 11:30).
        var issuedAt = verifiedLeader.IssuedAtUtc > authority.NotBeforeUtc
            ? verifiedLeader.IssuedAtUtc
            : authority.NotBeforeUtc;
        var expiresAt = verifiedLeader.ExpiresAtUtc < authority.ExpiresAtUtc
            ? verifiedLeader.ExpiresAtUtc
            : authority.ExpiresAtUtc;
        return state.AuthorityIssuedAtUtc == issuedAt
            && state.AuthorityExpiresAtUtc == expiresAt
            && state.ChangedAtUtc >= issuedAt
            && state.ChangedAtUtc < expiresAt;
    }

    /// <summary>
    /// Matches v1, branchless states whose stored window is the leader's wider window rather than
    /// the child's. The leader must start strictly before the child and end strictly after it.
    /// </summary>
    private static bool MatchesLegacyShiftWideLeaderWindowProjection(
        HybridEdgeBranchAuthorityStateV1 state,
        FullOfflineShiftAuthorityEnvelopeV1 envelope,
        HybridEdgeWriterIdentityV1 leader,
        DateTimeOffset verificationInstantUtc)
    {
        var authority = envelope.Payload;
        if (state.ContractVersion != 1 || state.ParentAuthorityContractVersion is not null ||
            state.BranchId is not null ||
            authority.ContractVersion != 1 || authority.BranchId is not null)
            return false;
        if (state.PendingJournalCount != 0 || state.AckUncertainCount != 0 ||
            !string.Equals(state.Mode, "BridgeOperational", StringComparison.Ordinal) ||
            !string.Equals(state.Writer, "Bridge", StringComparison.Ordinal) ||
            !string.Equals(state.Reason, "bridge_authority_active", StringComparison.Ordinal) ||
            !authority.CashShiftIsOpen || authority.BusinessId != state.BusinessId ||
            state.BridgeDeviceId != authority.CloudBridgeDeviceId ||
            state.AuthorityId != authority.CloudBridgeDeviceId ||
            !string.Equals(authority.NodeId, leader.NodeId, StringComparison.Ordinal) ||
            verificationInstantUtc != authority.NotBeforeUtc ||
            verificationInstantUtc >= authority.ExpiresAtUtc ||
            leader.IssuedAtUtc >= authority.NotBeforeUtc ||
            leader.ExpiresAtUtc <= authority.ExpiresAtUtc ||
            state.AuthorityIssuedAtUtc != leader.IssuedAtUtc ||
            state.AuthorityExpiresAtUtc != leader.ExpiresAtUtc ||
            state.ChangedAtUtc != leader.IssuedAtUtc)
            return false;
        // The digest must still equal the operational writer binding computed from this leader.
        return HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
            HybridEdgeBranchAuthorityStateV1.ComputeBranchOperationalWriterBindingSha256(
                leader, authority.RuntimePolicyRevision, authority.FullOfflineProfileId,
                authority.FullOfflineProfileTupleSha256),
            state.AuthorityDigestSha256);
    }

    /// <summary>
    /// This is the register-open counterpart of the legacy shift projection. It requires the
    /// register-open reason, a child limited to opening a cash shift, and a reserved register epoch
    /// equal to the stored authority epoch.
    /// </summary>
    private static bool MatchesLegacyRegisterOpenProjection(
        HybridEdgeBranchAuthorityStateV1 state,
        FullOfflineRegisterOpenAuthorityEnvelopeV1 envelope,
        HybridEdgeWriterIdentityV1 syntheticLeader,
        HybridEdgeWriterIdentityV1? verifiedLeader,
        DateTimeOffset verificationInstantUtc,
        string sourceBindingSha256)
    {
        var authority = envelope.Payload;
        if (state.BranchId is not null || state.PendingJournalCount != 0
            || state.AckUncertainCount != 0
            || !string.Equals(state.Mode, "BridgeOperational", StringComparison.Ordinal)
            || !string.Equals(state.Writer, "Bridge", StringComparison.Ordinal)
            || !string.Equals(state.Reason, "bridge_register_open_authority_active", StringComparison.Ordinal)
            || !authority.AllowsOnlyCashShiftOpenV2
            || authority.BusinessId != state.BusinessId
            || state.BridgeDeviceId is not { } expectedTokenId
            || authority.CloudBridgeDeviceId != expectedTokenId
            || authority.ReservedRegisterEpoch != state.AuthorityEpoch
            || !string.Equals(authority.NodeId, syntheticLeader.NodeId, StringComparison.Ordinal)
            || authority.NotBeforeUtc > verificationInstantUtc
            || verificationInstantUtc >= authority.ExpiresAtUtc)
            return false;

        var projectedLeader = verifiedLeader ?? syntheticLeader;
        // The first accepted identity form stores the child's own authority id, with the digest
        // equal to the source binding hash itself.
        var sourceId = state.AuthorityId == authority.AuthorityId
                       && HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                           sourceBindingSha256, state.AuthorityDigestSha256);
        // The second accepted identity form stores the bridge device id, with the digest equal to
        // the operational writer binding for the projected leader. At least one form must hold.
        var bridgeId = state.AuthorityId == authority.CloudBridgeDeviceId
                       && HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                           HybridEdgeBranchAuthorityStateV1
                               .ComputeBranchOperationalWriterBindingSha256(
                                   projectedLeader, authority.RuntimePolicyRevision,
                                   authority.FullOfflineProfileId,
                                   authority.FullOfflineProfileTupleSha256),
                           state.AuthorityDigestSha256);
        if (!sourceId && !bridgeId)
            return false;

        // The window rules match the legacy shift projection: use the child's window without a
        // live leader, and otherwise the overlap of the leader's and child's windows.
        if (verifiedLeader is null)
        {
            return state.AuthorityIssuedAtUtc == authority.NotBeforeUtc
                && state.AuthorityExpiresAtUtc == authority.ExpiresAtUtc
                && state.ChangedAtUtc >= authority.NotBeforeUtc
                && state.ChangedAtUtc < authority.ExpiresAtUtc;
        }

        var issuedAt = verifiedLeader.IssuedAtUtc > authority.NotBeforeUtc
            ? verifiedLeader.IssuedAtUtc
            : authority.NotBeforeUtc;
        var expiresAt = verifiedLeader.ExpiresAtUtc < authority.ExpiresAtUtc
            ? verifiedLeader.ExpiresAtUtc
            : authority.ExpiresAtUtc;
        return state.AuthorityIssuedAtUtc == issuedAt
            && state.AuthorityExpiresAtUtc == expiresAt
            && state.ChangedAtUtc >= issuedAt
            && state.ChangedAtUtc < expiresAt;
    }

    /// <summary>
    /// Recomputes the binding from the kind label, the leader and the payload hash, then compares
    /// in fixed time against the stored hash. Because the label is an input, each path checks the
    /// hash against its own label.
    /// </summary>
    private static bool HasExactSourceBinding(
        string sourceKind,
        HybridEdgeWriterIdentityV1 leader,
        string payloadSha256,
        string sourceBindingSha256) =>
        HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
            HybridEdgeBranchAuthorityStateV1.ComputeBranchWriterBindingSha256(
                sourceKind,
                leader,
                payloadSha256),
            sourceBindingSha256);

    /// <summary>
    /// Derives the instant at which a stored child is checked: the latest of the state's change
    /// time, its authority issue time and the child's start. For example, a change at 10:05, an
    /// issue at 10:00 and a start at 10:10 give 10:10, which fails if the trusted now is 10:08. The
    /// clock values must also be UTC.
    /// </summary>
    private static bool TryResolveStoredChildVerificationInstant(
        HybridEdgeBranchAuthorityStateV1 state,
        DateTimeOffset childNotBeforeUtc,
        DateTimeOffset trustedNowUtc,
        out DateTimeOffset verificationInstantUtc)
    {
        verificationInstantUtc = default;
        if (state.AuthorityIssuedAtUtc is not { } authorityIssuedAtUtc
            || childNotBeforeUtc.Offset != TimeSpan.Zero
            || trustedNowUtc.Offset != TimeSpan.Zero)
            return false;

        verificationInstantUtc = state.ChangedAtUtc;
        if (authorityIssuedAtUtc > verificationInstantUtc)
            verificationInstantUtc = authorityIssuedAtUtc;
        if (childNotBeforeUtc > verificationInstantUtc)
            verificationInstantUtc = childNotBeforeUtc;
        return verificationInstantUtc <= trustedNowUtc;
    }

    /// <summary>
    /// True exactly when core writer evidence is active but has no snapshot, which is the case
    /// where every core leader lookup above returns false.
    /// </summary>
    internal bool IsCurrentWriterEvidenceRejected =>
        writerEvidenceStore?.HasCoreAuthority == true && writerEvidenceStore.GetSnapshot() is null;

    /// <summary>
    /// Resolves the live leader for the stored state itself. The fencing epoch must equal the
    /// stored epoch, unlike the successor lookup, which needs a higher one. The business, bridge
    /// device and node must match, and the leader must be current.
    /// </summary>
    private bool TryResolveExactVerifiedLeader(
        HybridEdgeBranchAuthorityStateV1 state,
        string storedNodeId,
        DateTimeOffset trustedNowUtc,
        out HybridEdgeWriterIdentityV1? leader)
    {
        leader = null;
        if (writerEvidenceStore?.HasCoreAuthority == true)
        {
            var core = writerEvidenceStore.GetSnapshot();
            if (core is null)
                return false;
            var currentLeader = core.Identity;
            if (!currentLeader.IsCurrent(trustedNowUtc) ||
                currentLeader.BusinessId != state.BusinessId ||
                currentLeader.BridgeDeviceId != state.BridgeDeviceId ||
                currentLeader.FencingEpoch != state.AuthorityEpoch ||
                !string.Equals(currentLeader.NodeId, storedNodeId,
                    StringComparison.Ordinal))
                return false;
            leader = currentLeader;
            return true;
        }
        var snapshot = leaderEvidenceStore.GetSnapshot();
        var current = snapshot.Leader;
        if (!snapshot.ServerAllowsLan || !snapshot.LeaderSignatureVerified
            || current is null
            || !current.IsCurrent(trustedNowUtc)
            || current.BusinessId != state.BusinessId
            || current.BridgeDeviceId != state.BridgeDeviceId
            || current.FencingEpoch != state.AuthorityEpoch
            || !string.Equals(current.NodeId, storedNodeId, StringComparison.Ordinal))
            return false;

        // The LAN snapshot's leader is copied into a new identity, field by field.
        leader = new HybridEdgeWriterIdentityV1(
            current.BusinessId,
            current.BridgeDeviceId,
            current.NodeId,
            current.FencingEpoch,
            current.IssuedAtUtc,
            current.ExpiresAtUtc);
        return true;
    }

    /// <summary>
    /// Rebuilds the leader the state was bound to from its stored fields. The non-null assertions
    /// depend on the presence checks in ClassifyExactVerifiedBinding having passed.
    /// </summary>
    private static HybridEdgeWriterIdentityV1 CreateSyntheticLeader(
        HybridEdgeBranchAuthorityStateV1 state,
        string storedNodeId) =>
        new(
            state.BusinessId,
            state.BridgeDeviceId!.Value,
            storedNodeId,
            state.AuthorityEpoch,
            state.AuthorityIssuedAtUtc!.Value,
            state.AuthorityExpiresAtUtc!.Value);

    /// <summary>
    /// Without core writer evidence, there is no token to compare, so any child token counts as
    /// current. With core evidence, the snapshot must exist and carry the same bridge token.
    /// </summary>
    private bool MatchesCurrentWriterToken(Guid childBridgeTokenId)
    {
        if (writerEvidenceStore?.HasCoreAuthority != true)
            return true;
        var current = writerEvidenceStore.GetSnapshot();
        return current is not null &&
               current.Payload.BridgeTokenId == childBridgeTokenId;
    }

    /// <summary>
    /// Classifies a writer-grant descriptor. Once the descriptor matches the state and its binding
    /// hash is confirmed, the result is never Invalid. Only the listed exceptions become Invalid.
    /// </summary>
    private HybridEdgeBranchAuthoritySourceBindingDisposition VerifyWriterGrant(
        HybridEdgeBranchAuthorityStateV1 state,
        string storedNodeId,
        string sourceBindingSha256,
        byte[] descriptorBytes,
        DateTimeOffset trustedNowUtc,
        HybridEdgeWriterIdentityV1? verifiedLeader)
    {
        try
        {
            var descriptor = HybridEdgeWriterGrantParentAuthorityV1.Parse(descriptorBytes);
            // The binding uses the descriptor's own leader and a hash of the whole descriptor,
            // under the writer-grant label.
            if (!HybridEdgeWriterGrantParentAuthorityV1.MatchesState(state, storedNodeId, descriptor) ||
                !HasExactSourceBinding(
                    "writer-grant",
                    descriptor.Leader,
                    HybridEdgeWriterGrantParentAuthorityV1.ComputeDescriptorSha256(descriptorBytes),
                    sourceBindingSha256))
                return HybridEdgeBranchAuthoritySourceBindingDisposition.Invalid;

            // A writer-grant token counts as current only when simple trust is active and core
            // writer evidence is present. This is stricter than MatchesCurrentWriterToken alone,
            // which accepts any token when core evidence is absent.
            var hasCoreTransport = simpleTrust?.IsActive == true &&
                                   writerEvidenceStore?.HasCoreAuthority == true;
            var hasCurrentToken = hasCoreTransport && MatchesCurrentWriterToken(descriptor.BridgeTokenId);
            // Exact use needs the live leader to equal the descriptor's leader, and the state must
            // accept domain writes at the trusted now.
            if (hasCurrentToken && verifiedLeader is not null &&
                verifiedLeader == descriptor.Leader &&
                state.CanBridgeAcceptDomainWrites(trustedNowUtc))
                return HybridEdgeBranchAuthoritySourceBindingDisposition.ExactOperational;

            return hasCurrentToken &&
                   IsSafeSameEpochLeaderRenewalReadThrough(
                       state, verifiedLeader, trustedNowUtc)
                ? HybridEdgeBranchAuthoritySourceBindingDisposition.SameEpochLeaderRenewalReadThrough
                : HybridEdgeBranchAuthoritySourceBindingDisposition.LegacyChildProjectionTransitionOnly;
        }
        catch (Exception ex) when (ex is ArgumentException
            or System.IO.InvalidDataException or InvalidOperationException
            or FormatException or OverflowException)
        {
            return HybridEdgeBranchAuthoritySourceBindingDisposition.Invalid;
        }
    }
}

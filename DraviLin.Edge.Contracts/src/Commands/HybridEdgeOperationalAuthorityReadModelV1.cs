/*
 * Builds an immutable snapshot of which writer holds authority for a branch, and the constructor
 * rejects any source, timestamp, mode, writer, epoch or expiry outside the accepted values. It
 * also requires a proof digest for three mode/writer pairings. FromState derives the snapshot from
 * a branch authority state after matching business and branch, and can force a reconciling view
 * with no writer.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Edge.Contracts.Commands;

public sealed record HybridEdgeOperationalAuthorityReadModelV1
{
    public HybridEdgeOperationalAuthorityReadModelV1(
        string source, DateTimeOffset observedAtUtc, HybridEdgeOperationalActorBinding actor,
        string mode, string writer, long authorityEpoch, string? writerProofSha256,
        DateTimeOffset? authorityExpiresAtUtc, bool canSubmitDomainCommands)
    {
        ArgumentNullException.ThrowIfNull(actor);
        actor.Validate();
        // Because && binds tighter than ||, a mode fails only when it is neither known to
        // HybridEdgeBranchAuthorityModesV1 nor "CloudDirect". The epoch must lie in 1 to
        // 9,007,199,254,740,991 (2^53 − 1), every timestamp needs a zero offset, and observedAtUtc
        // may not be default.
        if (source is not ("bridge-authority-read-model" or "cloud-authority-read-model") ||
            observedAtUtc == default || observedAtUtc.Offset != TimeSpan.Zero ||
            !HybridEdgeBranchAuthorityModesV1.IsKnown(mode) && mode != "CloudDirect" ||
            !HybridEdgeBranchAuthorityWritersV1.IsKnown(writer) || authorityEpoch is <= 0L or > 9_007_199_254_740_991L ||
            (authorityExpiresAtUtc.HasValue && authorityExpiresAtUtc.Value.Offset != TimeSpan.Zero))
        {
            throw new ArgumentException("The operational authority projection is invalid.");
        }
        // Only these three pairings demand a digest; any other pairing that passes the checks
        // above may carry a null proof.
        if ((mode == "BridgeOperational" && writer == "Bridge") ||
            (mode == "CloudDirect" && writer == "Cloud") ||
            (mode == "EmergencyCloud" && writer == "Cloud"))
        {
            if (writerProofSha256 is null) { throw new ArgumentException("The selected writer requires an exact proof digest."); }
        }
        // A supplied digest is passed to NormalizeSha256 with its parameter name, and the property
        // keeps the argument as given.
        if (writerProofSha256 is not null) { HybridEdgePosOrderCommandGuardV1.NormalizeSha256(writerProofSha256, nameof(writerProofSha256)); }
        Source = source; ObservedAtUtc = observedAtUtc; Actor = actor; Mode = mode; Writer = writer;
        AuthorityEpoch = authorityEpoch; WriterProofSha256 = writerProofSha256;
        AuthorityExpiresAtUtc = authorityExpiresAtUtc; CanSubmitDomainCommands = canSubmitDomainCommands;
    }

    public int ContractVersion => 1;
    public string Source { get; }
    public DateTimeOffset ObservedAtUtc { get; }
    public HybridEdgeOperationalActorBinding Actor { get; }
    public string Mode { get; }
    public string Writer { get; }
    public long AuthorityEpoch { get; }
    public string? WriterProofSha256 { get; }
    public DateTimeOffset? AuthorityExpiresAtUtc { get; }
    public bool CanSubmitDomainCommands { get; }

    public static HybridEdgeOperationalAuthorityReadModelV1 FromState(
        string source, DateTimeOffset observedAtUtc, HybridEdgeOperationalActorBinding actor,
        HybridEdgeBranchAuthorityStateV1 state, bool canSubmitDomainCommands, bool forceReconciling = false)
    {
        ArgumentNullException.ThrowIfNull(state);
        // A state whose business or branch differs from the actor's is rejected before any mode or
        // digest is read.
        if (state.BusinessId != actor.BusinessId || state.BranchId != actor.BranchId)
        {
            throw new ArgumentException("The actor and branch authority scopes do not match.");
        }
        // With forceReconciling, writer becomes "None", so the switch below takes its default arm
        // and uses StateDigestSha256; only writer "Bridge" selects AuthorityDigestSha256.
        string mode = forceReconciling ? "Reconciling" : state.Mode;
        string writer = forceReconciling ? "None" : state.Writer;
        string? proof = writer switch
        {
            "Bridge" => state.AuthorityDigestSha256,
            "Cloud" => state.StateDigestSha256,
            _ => state.StateDigestSha256,
        };
        return new HybridEdgeOperationalAuthorityReadModelV1(
            source, observedAtUtc, actor, mode, writer, state.AuthorityEpoch, proof,
            state.AuthorityExpiresAtUtc, canSubmitDomainCommands);
    }
}

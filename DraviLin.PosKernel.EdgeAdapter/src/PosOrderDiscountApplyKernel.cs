/*
 * Two immutable records hold discount evidence: an anchor tying artifact hash, business, device,
 * user scope, role, engine and snapshot versions to a policy, and an accepted local entry that
 * links sequence, chained hashes, context, commands and result. Both replace the generated
 * ToString so logs show placeholders.
 */
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosOrderDiscountPriorEvidenceAnchor(
    string TrustedArtifactSha256,
    int BusinessId,
    string? BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    long RoleVersion,
    string EngineVersion,
    string SignedSnapshotVersion,
    PosKernelBusinessPolicy Policy)
{
    public override string ToString() =>
        "PosOrderDiscountPriorEvidenceAnchor { Authority = [REDACTED], Policy = [PROTECTED] }}";
}

public sealed record PosOrderDiscountAcceptedLocalEvidence(
    long LocalSequence,
    string OperationId,
    string CommandType,
    string TransportCommandSha256,
    string CommandPayloadSha256,
    string PreviousChainSha256,
    string ChainSha256,
    PosKernelExecutionContext Context,
    PosOrderDiscountApplyCommand ApplyCommand,
    PosOrderDiscountReverseCommand ReverseCommand,
    PosOrderDiscountResult Result)
{
    /// <summary>
    /// Only LocalSequence and CommandType are printed; the hashes, context, commands and result
    /// stay out of log text, and the doubled braces come out as single literal braces.
    /// </summary>
    public override string ToString() =>
        $"{nameof(PosOrderDiscountAcceptedLocalEvidence)} {{ " +
        $"LocalSequence = {LocalSequence}, CommandType = {CommandType}, " +
        "Evidence = [PROTECTED] }}";
}

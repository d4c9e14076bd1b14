/*
 * Verifies and extends a hash chain of locally accepted order-discount commands built on a
 * server-signed base snapshot. CreateAnchor pins the signed identity and policy,
 * ComputeBaseChainSha256 gives the chain root, and CreateApplyEvidence or CreateReverseEvidence
 * re-run the discount kernel and hash each accepted step against the previous chain value. Reduce
 * sorts a batch of evidence by local sequence and replays it against the running snapshot, chain
 * head and expected context version, returning the final state plus one claim per item.
 * AppendDiscount and AppendProtectedQuantity add one step to an existing reduction, and
 * CreateContinuationContext turns a reduced batch into the context for the next write. All hashes
 * come from JSON-serialized anonymous objects passed through DeterministicPayloadV1.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>Reduces pinned same-scope accepted discount evidence in strictly increasing journal order.</summary>
public static class PosOrderDiscountPriorEvidenceReducer
{
    /// <summary>
    /// Caps the chain length. RequireBoundedEvidence rejects a Reduce input longer than this.
    /// AppendReceiptBoundState rejects an append once the reduction already holds this many claims,
    /// so a reduction with 64 claims cannot grow further.
    /// </summary>
    public const int MaximumEvidenceCount = 64;
    /// <summary>
    /// One mebibyte cap on the UTF-8 JSON serialization of the whole evidence array, checked in
    /// RequireBoundedEvidence before any per-item work.
    /// </summary>
    public const int MaximumSerializedEvidenceBytes = 1024 * 1024;
    /// <summary>
    /// Part of both the base-chain hash and every per-step chain hash. Changing it changes every
    /// chain value, so previously stored ChainSha256 values would no longer verify.
    /// </summary>
    private const string ChainSchema = "pos-order-discount-local-prior-chain-v1";
    /// <summary>
    /// Keeps continuation-version hashes in their own domain, separate from chain hashes.
    /// </summary>
    private const string ContinuationSchema = "pos-order-discount-local-continuation-v1";

    /// <summary>
    /// Validates a claim's shape and recomputes its chain hash from the same twelve fields the
    /// evidence hash uses. A claim built from verified evidence therefore reproduces that
    /// evidence's ChainSha256. The claim's own ChainSha256 is only format-checked here, and callers
    /// compare it against the returned value.
    /// </summary>
    public static string ComputeCanonicalReceiptChainSha256(PosOrderDiscountCanonicalAuthorityClaim claim)
    {
        ArgumentNullException.ThrowIfNull(claim);
        // PreviousOrderVersion must be positive and below long.MaxValue so that adding one cannot
        // overflow. For example, a previous version of 7 requires a resulting version of exactly
        // 8.
        if (claim.LocalSequence <= 0 || !IsCanonicalGuid(claim.OperationId)
            || !IsBoundedIdentity(claim.IdempotencyKey, 128)
            || !HybridEdgePosOrderDiscountPriorClaimsContractV2.IsSupportedPriorCommandType(claim.CommandType)
            || !IsCanonicalGuid(claim.AggregateId) || claim.PreviousOrderVersion <= 0 || claim.PreviousOrderVersion == long.MaxValue
            || claim.ResultingOrderVersion != claim.PreviousOrderVersion + 1
            || !IsLowercaseSha256(claim.TransportCommandSha256) || !IsLowercaseSha256(claim.CommandPayloadSha256)
            || !IsLowercaseSha256(claim.KernelCanonicalInputSha256) || !IsLowercaseSha256(claim.KernelResultSha256)
            || !IsLowercaseSha256(claim.PreviousChainSha256) || !IsLowercaseSha256(claim.ChainSha256))
        {
            throw InvalidEvidence();
        }
        return ComputeEvidenceChainSha256(claim.LocalSequence, claim.OperationId, claim.IdempotencyKey, claim.CommandType,
            claim.PreviousChainSha256, claim.AggregateId, claim.PreviousOrderVersion, claim.ResultingOrderVersion,
            claim.TransportCommandSha256, claim.CommandPayloadSha256, claim.KernelCanonicalInputSha256, claim.KernelResultSha256);
    }

    /// <summary>
    /// Maps a kernel result onto the twelve-field hash. OrderStableSyncId becomes the aggregate id,
    /// PreStateSha256 the kernel input hash, and ResultSha256 the kernel result hash. Reduce and
    /// AppendDiscount place the same result values in those claim positions, which is what lets
    /// ComputeCanonicalReceiptChainSha256 reproduce the evidence hash from a claim.
    /// </summary>
    private static string ComputeEvidenceChainSha256(long localSequence, string operationId, string idempotencyKey,
        string commandType, string previousChainSha256, string transportCommandSha256, string commandPayloadSha256,
        PosOrderDiscountResult result)
    {
        return ComputeEvidenceChainSha256(localSequence, operationId, idempotencyKey, commandType, previousChainSha256,
            result.OrderStableSyncId, result.PreviousOrderVersion, result.ResultingOrderVersion,
            transportCommandSha256, commandPayloadSha256, result.PreStateSha256, result.ResultSha256);
    }

    /// <summary>
    /// Property names and values are serialized into the hashed JSON. Renaming, adding or
    /// reordering a property changes every chain hash.
    /// </summary>
    private static string ComputeEvidenceChainSha256(long localSequence, string operationId, string idempotencyKey,
        string commandType, string previousChainSha256, string aggregateId, long previousOrderVersion,
        long resultingOrderVersion, string transportCommandSha256, string commandPayloadSha256,
        string kernelCanonicalInputSha256, string kernelResultSha256)
    {
        return Hash(new
        {
            Schema = ChainSchema,
            CommittedEvidenceKind = "canonical-receipt-reconstructible-result",
            LocalSequence = localSequence,
            OperationId = operationId,
            IdempotencyKey = idempotencyKey,
            CommandType = commandType,
            PreviousChainSha256 = previousChainSha256,
            AggregateId = aggregateId,
            PreviousOrderVersion = previousOrderVersion,
            ResultingOrderVersion = resultingOrderVersion,
            TransportCommandSha256 = transportCommandSha256,
            CommandPayloadSha256 = commandPayloadSha256,
            KernelCanonicalInputSha256 = kernelCanonicalInputSha256,
            KernelResultSha256 = kernelResultSha256
        });
    }

    /// <summary>Captures the exact server-signed context and locally recomputed base snapshot for a later edge prior chain.</summary>
    public static PosOrderDiscountPriorEvidenceAnchor CreateAnchor(PosKernelExecutionContext signedContext, PosOrderDiscountSnapshot signedBaseSnapshot)
    {
        // Both arguments are checked for null before any field is read, so a missing argument
        // surfaces as ArgumentNullException rather than an invalid-anchor error.
        ArgumentNullException.ThrowIfNull(signedContext);
        ArgumentNullException.ThrowIfNull(signedBaseSnapshot);
        RequireValidSnapshot(signedBaseSnapshot);
        // The signed context's SnapshotVersion must equal the snapshot's TrustedArtifactSha256. As
        // a result, the anchor's TrustedArtifactSha256 and SignedSnapshotVersion hold the same
        // value when created. RequireAnchorAndBase checks that pairing again on every later use.
        if (!HasValidContext(signedContext) || !ContextMatchesSnapshot(signedContext, signedBaseSnapshot)
            || !FixedTimeEquals(signedContext.SnapshotVersion, signedBaseSnapshot.TrustedArtifactSha256))
        {
            throw InvalidAnchor();
        }
        return new PosOrderDiscountPriorEvidenceAnchor(
            signedBaseSnapshot.TrustedArtifactSha256,
            signedContext.BusinessId,
            signedContext.BranchId,
            signedContext.NodeId,
            signedContext.DeviceId,
            signedContext.UserId,
            signedContext.UserScopeSha256,
            signedContext.RoleVersion,
            signedContext.EngineVersion,
            signedContext.SnapshotVersion,
            signedContext.Policy);
    }

    /// <summary>
    /// Produces the chain root, which is the value the first evidence item's PreviousChainSha256
    /// must match. Binding the base order id and version means that a different base order or
    /// version yields a different root and invalidates the whole chain.
    /// </summary>
    public static string ComputeBaseChainSha256(PosOrderDiscountPriorEvidenceAnchor anchor, PosOrderDiscountSnapshot signedBaseSnapshot)
    {
        // Rejects a null anchor, an invalid base snapshot, or a base that does not match the
        // anchor's identity, engine version or currency.
        RequireAnchorAndBase(anchor, signedBaseSnapshot);
        return Hash(new
        {
            Schema = ChainSchema,
            Boundary = "api-signed-base",
            anchor.TrustedArtifactSha256,
            anchor.SignedSnapshotVersion,
            anchor.BusinessId,
            anchor.BranchId,
            anchor.NodeId,
            anchor.DeviceId,
            anchor.UserId,
            anchor.UserScopeSha256,
            anchor.RoleVersion,
            anchor.EngineVersion,
            anchor.Policy,
            signedBaseSnapshot.OrderStableSyncId,
            signedBaseSnapshot.Version
        });
    }

    /// <summary>
    /// Caller supplies the sequence and the previous chain value, which is either the base chain or
    /// the prior evidence's ChainSha256. The result is re-derived from currentSnapshot by the
    /// kernel before hashing. Context and anchor consistency are checked later, when Reduce or
    /// AppendDiscount consumes the evidence.
    /// </summary>
    public static PosOrderDiscountAcceptedLocalEvidence CreateApplyEvidence(
        long localSequence, string previousChainSha256, string transportCommandSha256, string commandPayloadSha256,
        PosKernelExecutionContext context, PosOrderDiscountApplyCommand command,
        PosOrderDiscountSnapshot currentSnapshot, PosOrderDiscountResult result) =>
        CreateEvidence(localSequence, "order.discount-applied", previousChainSha256, transportCommandSha256,
            commandPayloadSha256, context, command, null, currentSnapshot, result);

    public static PosOrderDiscountAcceptedLocalEvidence CreateReverseEvidence(
        long localSequence, string previousChainSha256, string transportCommandSha256, string commandPayloadSha256,
        PosKernelExecutionContext context, PosOrderDiscountReverseCommand command,
        PosOrderDiscountSnapshot currentSnapshot, PosOrderDiscountResult result) =>
        CreateEvidence(localSequence, "order.discount-reversed", previousChainSha256, transportCommandSha256,
            commandPayloadSha256, context, null, command, currentSnapshot, result);

    /// <summary>
    /// With empty evidence, the result is the signed base snapshot, the base chain, a continuation
    /// version for that base, and no claims. Otherwise each item is checked against the state left
    /// by its predecessor, so any tampered, missing or reordered step makes a later step fail.
    /// </summary>
    public static PosOrderDiscountPriorEvidenceReduction Reduce(
        PosOrderDiscountPriorEvidenceAnchor anchor,
        PosOrderDiscountSnapshot signedBaseSnapshot,
        ImmutableArray<PosOrderDiscountAcceptedLocalEvidence> evidence)
    {
        RequireAnchorAndBase(anchor, signedBaseSnapshot);
        RequireBoundedEvidence(evidence);
        // A default array has already been rejected by RequireBoundedEvidence, so only the empty
        // case takes the first branch.
        var ordered = evidence.IsDefaultOrEmpty
            ? ImmutableArray<PosOrderDiscountAcceptedLocalEvidence>.Empty
            : evidence.OrderBy(static item => item.LocalSequence).ToImmutableArray();
        var snapshot = signedBaseSnapshot;
        var chain = ComputeBaseChainSha256(anchor, signedBaseSnapshot);
        var claims = ImmutableArray.CreateBuilder<PosOrderDiscountCanonicalAuthorityClaim>(ordered.Length);
        var operations = new HashSet<string>(StringComparer.Ordinal);
        // Zero lets any positive first sequence pass the strictly-greater test.
        var previousSequence = 0L;
        foreach (var item in ordered)
        {
            // The current local snapshot version includes the accepted prefix. The first version
            // remains the API-signed snapshot version, while every subsequent internal write uses
            // this deterministic continuation context.
            var expectedVersion = claims.Count == 0 ? anchor.SignedSnapshotVersion : ComputeContinuationSnapshotVersion(anchor, snapshot, chain);
            // Recomputes the item's kernel result from the running snapshot. An item is therefore
            // valid only in this position after exactly this prefix.
            RequireEvidence(anchor, item, snapshot, expectedVersion, chain, previousSequence, operations);
            // Applied only after validation, so the next item is checked against the post-state of
            // this one.
            snapshot = Apply(snapshot, item.Result);
            // The chain head advances to a value RequireEvidence has just recomputed and compared.
            chain = item.ChainSha256;
            previousSequence = item.LocalSequence;
            // Added after validation so the item is not treated as a duplicate of itself, while
            // any later item reusing this operation id fails.
            operations.Add(item.OperationId);
            // The idempotency key comes from the evidence context, and the aggregate, versions and
            // kernel hashes come from the result, in the same order AppendDiscount uses.
            claims.Add(new PosOrderDiscountCanonicalAuthorityClaim(
                item.LocalSequence, item.OperationId, item.Context.IdempotencyKey, item.CommandType,
                item.Result.OrderStableSyncId, item.Result.PreviousOrderVersion, item.Result.ResultingOrderVersion,
                item.TransportCommandSha256, item.CommandPayloadSha256,
                item.Result.PreStateSha256, item.Result.ResultSha256, item.PreviousChainSha256, item.ChainSha256));
        }
        // Computed even when no evidence was reduced. For an empty reduction, though, the first
        // appended item is still expected to carry the anchor's SignedSnapshotVersion, not this
        // value.
        var resultingContextVersion = ComputeContinuationSnapshotVersion(anchor, snapshot, chain);
        return new PosOrderDiscountPriorEvidenceReduction(snapshot, chain, resultingContextVersion, claims.ToImmutable());
    }

    /// <summary>
    /// Performs one more Reduce iteration against an existing reduction. It then routes through
    /// AppendReceiptBoundState, which also enforces the count cap, idempotency-key uniqueness and a
    /// claim-level rehash.
    /// </summary>
    public static PosOrderDiscountPriorEvidenceReduction AppendDiscount(
        PosOrderDiscountPriorEvidenceAnchor anchor,
        PosOrderDiscountPriorEvidenceReduction current,
        PosOrderDiscountAcceptedLocalEvidence evidence)
    {
        RequireSnapshotMatchesAnchor(anchor, current.Snapshot);
        var currentClaims = current.CanonicalAuthorityClaims;
        // With no prior claims, the expected context version is the signed one and the previous
        // sequence is 0. Otherwise they come from the reduction's continuation version and its
        // last claim. Seen operation ids are rebuilt from the existing claims.
        RequireEvidence(anchor, evidence, current.Snapshot, currentClaims.IsEmpty ? anchor.SignedSnapshotVersion : current.ContinuationSnapshotVersion,
            current.ChainSha256, currentClaims.IsEmpty ? 0 : currentClaims[^1].LocalSequence,
            currentClaims.Select(claim => claim.OperationId).ToHashSet(StringComparer.Ordinal));
        var nextClaim = new PosOrderDiscountCanonicalAuthorityClaim(
            evidence.LocalSequence, evidence.OperationId, evidence.Context.IdempotencyKey, evidence.CommandType,
            evidence.Result.OrderStableSyncId, evidence.Result.PreviousOrderVersion, evidence.Result.ResultingOrderVersion,
            evidence.TransportCommandSha256, evidence.CommandPayloadSha256,
            evidence.Result.PreStateSha256, evidence.Result.ResultSha256,
            evidence.PreviousChainSha256, evidence.ChainSha256);
        // The snapshot passed on is derived by replaying the verified result onto the current
        // snapshot, not supplied by the caller.
        return AppendReceiptBoundState(anchor, current, Apply(current.Snapshot, evidence.Result), nextClaim);
    }

    /// <summary>Appends the canonical non-discount quantity prefix to the discount authority chain.</summary>
    public static PosOrderDiscountPriorEvidenceReduction AppendProtectedQuantity(
        PosOrderDiscountPriorEvidenceAnchor anchor,
        PosOrderDiscountPriorEvidenceReduction current,
        PosOrderDiscountSnapshot snapshot,
        PosOrderDiscountCanonicalAuthorityClaim claim)
    {
        // Only quantity updates take this path. The caller's snapshot is not recomputed here and
        // is accepted only if AppendReceiptBoundState's structural checks pass.
        // ComputeCanonicalReceiptChainSha256 throws unless the prior-claims contract supports this
        // command type.
        if (claim.CommandType != "order.item-quantity-updated")
        {
            throw InvalidEvidence();
        }
        return AppendReceiptBoundState(anchor, current, snapshot, claim);
    }

    /// <summary>
    /// Shared append step. It confirms that the claim continues the current reduction exactly, then
    /// returns a new reduction whose continuation version is derived from the new chain head. The
    /// current reduction is left unchanged.
    /// </summary>
    private static PosOrderDiscountPriorEvidenceReduction AppendReceiptBoundState(
        PosOrderDiscountPriorEvidenceAnchor anchor,
        PosOrderDiscountPriorEvidenceReduction current,
        PosOrderDiscountSnapshot snapshot,
        PosOrderDiscountCanonicalAuthorityClaim claim)
    {
        RequireSnapshotMatchesAnchor(anchor, current.Snapshot);
        RequireSnapshotMatchesAnchor(anchor, snapshot);
        RequireValidSnapshot(snapshot);
        var currentClaims = current.CanonicalAuthorityClaims;
        // Versions must step through the snapshots. For example, with a current snapshot at
        // version 5, the claim must state previous 5, and both it and the new snapshot must be at
        // 6. The claim's order id must also match both snapshots.
        if (currentClaims.Length >= MaximumEvidenceCount || claim.PreviousOrderVersion != current.Snapshot.Version
            || claim.ResultingOrderVersion != snapshot.Version || claim.AggregateId != current.Snapshot.OrderStableSyncId
            || snapshot.OrderStableSyncId != claim.AggregateId
            || !FixedTimeEquals(claim.PreviousChainSha256, current.ChainSha256)
            || (!currentClaims.IsEmpty && claim.LocalSequence <= currentClaims[^1].LocalSequence)
            || currentClaims.Any(prior => prior.OperationId == claim.OperationId || prior.IdempotencyKey == claim.IdempotencyKey)
            || !FixedTimeEquals(claim.ChainSha256, ComputeCanonicalReceiptChainSha256(claim)))
        {
            throw InvalidEvidence();
        }
        // ImmutableArray.Add returns a new array, so the caller's reduction keeps its old claims.
        return new PosOrderDiscountPriorEvidenceReduction(snapshot, claim.ChainSha256, ComputeContinuationSnapshotVersion(anchor, snapshot, claim.ChainSha256), currentClaims.Add(claim));
    }

    /// <summary>Constructs the generic write context for the checkpoint immediately after the latest prior evidence.</summary>
    public static PosKernelExecutionContext CreateContinuationContext(
        PosOrderDiscountPriorEvidenceAnchor anchor,
        PosOrderDiscountSnapshot signedBaseSnapshot,
        ImmutableArray<PosOrderDiscountAcceptedLocalEvidence> evidence,
        string contractVersion,
        string operationId,
        string idempotencyKey,
        DateTimeOffset createdAtUtc)
    {
        // Null checks run before Reduce so a missing argument surfaces as ArgumentNullException
        // rather than as an anchor error.
        ArgumentNullException.ThrowIfNull(anchor);
        ArgumentNullException.ThrowIfNull(signedBaseSnapshot);
        // The full evidence set is re-verified on every call. The resulting context depends on the
        // entire accepted prefix, not just its last item.
        var reduction = Reduce(anchor, signedBaseSnapshot, evidence);
        var continuationVersion = ComputeContinuationSnapshotVersion(anchor, reduction.Snapshot, reduction.ChainSha256);
        // Re-derives the continuation version and compares it with the reduction's own value. Only
        // the apply and reverse contract versions are accepted, and operation id, idempotency key
        // and creation time get the same format rules as HasValidContext.
        if (!FixedTimeEquals(reduction.ContinuationSnapshotVersion, continuationVersion)
            || contractVersion is not ("pos-order-discount-apply-v1" or "pos-order-discount-reverse-v1")
            || !IsCanonicalGuid(operationId) || !IsBoundedIdentity(idempotencyKey, 128)
            || !IsStrictUtc(createdAtUtc))
        {
            throw new InvalidDataException("The discount continuation context is invalid.");
        }
        RequireSnapshotMatchesAnchor(anchor, reduction.Snapshot);
        // Identity, engine and policy come from the anchor, and SnapshotVersion is the
        // continuation version. RequireEvidence expects that value on any item that follows at
        // least one accepted item.
        return new PosKernelExecutionContext(
            anchor.BusinessId, anchor.BranchId, anchor.NodeId, anchor.DeviceId, anchor.UserId,
            anchor.EngineVersion, contractVersion, continuationVersion, operationId, idempotencyKey,
            createdAtUtc, anchor.Policy, anchor.UserScopeSha256, anchor.RoleVersion);
    }

    /// <summary>Computes the uniquely bound context version for the next checkpoint without leaking the local base hash.</summary>
    public static string ComputeContinuationSnapshotVersion(
        PosOrderDiscountPriorEvidenceAnchor anchor,
        PosOrderDiscountSnapshot effectiveSnapshot,
        string chainSha256)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        ArgumentNullException.ThrowIfNull(effectiveSnapshot);
        // Accepts only a 64-character lowercase hex chain value, so the caller cannot hash an
        // arbitrary string into a version.
        if (!IsLowercaseSha256(chainSha256))
        {
            throw new InvalidDataException("The discount continuation chain is invalid.");
        }
        // The effective snapshot must still carry the anchor's artifact hash, business, branch,
        // user, scope and role.
        RequireSnapshotMatchesAnchor(anchor, effectiveSnapshot);
        return Hash(new
        {
            Schema = ContinuationSchema,
            anchor.TrustedArtifactSha256,
            anchor.SignedSnapshotVersion,
            ReducedEvidenceChainSha256 = chainSha256,
            anchor.BusinessId,
            anchor.BranchId,
            anchor.NodeId,
            anchor.DeviceId,
            anchor.UserId,
            anchor.UserScopeSha256,
            anchor.RoleVersion,
            effectiveSnapshot.OrderStableSyncId,
            effectiveSnapshot.Version
        });
    }

    /// <summary>
    /// Builds one evidence record. Argument shape is validated first, the kernel then reproduces
    /// the result from currentSnapshot, and the chain hash is computed last over the verified
    /// result.
    /// </summary>
    private static PosOrderDiscountAcceptedLocalEvidence CreateEvidence(
        long localSequence, string commandType, string previousChainSha256,
        string transportCommandSha256, string commandPayloadSha256,
        PosKernelExecutionContext context,
        PosOrderDiscountApplyCommand? applyCommand, PosOrderDiscountReverseCommand? reverseCommand,
        PosOrderDiscountSnapshot currentSnapshot, PosOrderDiscountResult result)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(currentSnapshot);
        ArgumentNullException.ThrowIfNull(result);
        // The command type must pair with exactly one non-null command that matches it.
        if (localSequence <= 0 || !IsCanonicalGuid(context.OperationId) || !IsLowercaseSha256(previousChainSha256)
            || !IsLowercaseSha256(transportCommandSha256) || !IsLowercaseSha256(commandPayloadSha256)
            || !HasExactlyOneCommand(
                commandType, applyCommand, reverseCommand))
        {
            throw InvalidEvidence();
        }
        // Throws if the kernel, run on this snapshot and command, does not produce a result
        // identical to the supplied one.
        RequireExactAcceptedResult(commandType, context, applyCommand, reverseCommand, currentSnapshot, result);
        var chain = ComputeEvidenceChainSha256(localSequence, context.OperationId, context.IdempotencyKey, commandType,
            previousChainSha256, transportCommandSha256, commandPayloadSha256, result);
        return new PosOrderDiscountAcceptedLocalEvidence(localSequence, context.OperationId, commandType, transportCommandSha256, commandPayloadSha256,
            previousChainSha256, chain, context, applyCommand, reverseCommand, result);
    }

    /// <summary>
    /// Checks one evidence item against the running state. It requires a strictly greater sequence,
    /// an unseen canonical operation id, well-formed hashes, a PreviousChainSha256 equal to the
    /// current chain head, a context matching the anchor, and the expected snapshot version. It
    /// then reproduces the kernel result and recomputes the chain hash.
    /// </summary>
    private static void RequireEvidence(
        PosOrderDiscountPriorEvidenceAnchor anchor,
        PosOrderDiscountAcceptedLocalEvidence? evidence,
        PosOrderDiscountSnapshot currentSnapshot,
        string expectedSnapshotVersion,
        string expectedPreviousChainSha256,
        long previousSequence,
        HashSet<string> seenOperations)
    {
        if (evidence is null || evidence.LocalSequence <= previousSequence
            || !IsCanonicalGuid(evidence.OperationId) || seenOperations.Contains(evidence.OperationId)
            || !IsLowercaseSha256(evidence.TransportCommandSha256) || !IsLowercaseSha256(evidence.CommandPayloadSha256)
            || !IsLowercaseSha256(evidence.ChainSha256)
            || !FixedTimeEquals(evidence.PreviousChainSha256, expectedPreviousChainSha256)
            || evidence.Context is null || !string.Equals(evidence.OperationId, evidence.Context.OperationId, StringComparison.Ordinal)
            || !ContextMatchesAnchor(evidence.Context, anchor)
            || !FixedTimeEquals(evidence.Context.SnapshotVersion, expectedSnapshotVersion)
            || !HasExactlyOneCommand(evidence.CommandType, evidence.ApplyCommand, evidence.ReverseCommand))
        {
            throw InvalidEvidence();
        }
        // Reproduces the result from the current running snapshot. Evidence accepted on a
        // different pre-state fails here.
        RequireExactAcceptedResult(evidence.CommandType, evidence.Context, evidence.ApplyCommand, evidence.ReverseCommand, currentSnapshot, evidence.Result);
        var expectedChain = ComputeEvidenceChainSha256(evidence.LocalSequence, evidence.OperationId, evidence.Context.IdempotencyKey,
            evidence.CommandType, evidence.PreviousChainSha256, evidence.TransportCommandSha256,
            evidence.CommandPayloadSha256, evidence.Result);
        // Compared only after the result is verified, so the chain value covers a reproduced
        // result.
        if (!FixedTimeEquals(evidence.ChainSha256, expectedChain))
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Accepts a result only if it is well-formed, the kernel reproduces it from the same command
    /// and snapshot, and both the result hash and the hash of the entire serialized result match.
    /// </summary>
    private static void RequireExactAcceptedResult(string commandType, PosKernelExecutionContext context,
        PosOrderDiscountApplyCommand? applyCommand, PosOrderDiscountReverseCommand? reverseCommand,
        PosOrderDiscountSnapshot currentSnapshot, PosOrderDiscountResult result)
    {
        RequireAcceptedResult(result);
        PosOrderDiscountResult recomputed;
        // Dispatch mirrors HasExactlyOneCommand. Any other combination of command type and
        // commands throws.
        if (string.Equals(commandType, "order.discount-applied", StringComparison.Ordinal)
            && applyCommand is not null && reverseCommand is null)
        {
            recomputed = PosOrderDiscountKernel.EvaluateApply(context, applyCommand, currentSnapshot);
        }
        else if (string.Equals(commandType, "order.discount-reversed", StringComparison.Ordinal)
            && reverseCommand is not null && applyCommand is null)
        {
            recomputed = PosOrderDiscountKernel.EvaluateReverse(context, reverseCommand, currentSnapshot);
        }
        else
        {
            throw InvalidEvidence();
        }
        // Checking the recomputed result as well means a kernel rejection or idempotent replay is
        // refused even if the supplied result claims acceptance.
        RequireAcceptedResult(recomputed);
        // The second comparison covers every serialized field of the result, including fields not
        // hashed by ComputeAcceptedResultSha256.
        if (!FixedTimeEquals(recomputed.ResultSha256, result.ResultSha256) || !FixedTimeEquals(Hash(recomputed), Hash(result)))
        {
            throw new InvalidDataException("The accepted local discount result cannot be reproduced.");
        }
    }

    /// <summary>
    /// Replays a result's ledger intents onto the manual-discount list in ledger order, then copies
    /// the totals from the result. "override" and "reverse" mark an existing, unreversed discount
    /// as reversed, and "apply" adds a new one whose id must be unused. For example, with discount
    /// A present and intents [reverse A, apply B], A becomes reversed and B is added unreversed.
    /// </summary>
    private static PosOrderDiscountSnapshot Apply(PosOrderDiscountSnapshot snapshot, PosOrderDiscountResult result)
    {
        // Builder edits are visible to later intents of the same result, so a later intent in the
        // same ledger can act on a discount added by an earlier one.
        var discounts = snapshot.ManualDiscounts.ToBuilder();
        foreach (var ledger in result.LedgerIntents)
        {
            if (ledger.Action is "override" or "reverse")
            {
                var index = IndexOfManualDiscount(discounts, ledger.DiscountSourceOperationId);
                // A reversal that targets an unknown or already-reversed discount breaks the
                // chain.
                if (index < 0 || discounts[index].IsReversed)
                {
                    throw InvalidEvidence();
                }
                discounts[index] = discounts[index] with
                {
                    IsReversed = true,
                    ReversalSourceOperationId = ledger.ReversalSourceOperationId,
                    ReversalCommandSha256 = ledger.CommandSha256
                };
            }
            if (string.Equals(ledger.Action, "apply", StringComparison.Ordinal))
            {
                if (IndexOfManualDiscount(discounts, ledger.DiscountSourceOperationId) >= 0)
                {
                    throw InvalidEvidence();
                }
                discounts.Add(new PosOrderManualDiscountSnapshot(ledger.DiscountSourceOperationId, ledger.Amount,
                    ledger.DiscountType, ledger.PercentValue, ledger.Reason, ledger.UserId, ledger.OccurredAtUtc,
                    false, null, null, ledger.CommandSha256));
            }
        }

        // TrustedArtifactSha256 is carried over explicitly, so the new snapshot still satisfies
        // RequireSnapshotMatchesAnchor. A null result status keeps the prior status.
        return snapshot with
        {
            TrustedArtifactSha256 = snapshot.TrustedArtifactSha256,
            Version = result.ResultingOrderVersion,
            ManualDiscountAmount = result.ManualDiscountAmount,
            CampaignDiscountAmount = result.CampaignDiscountAmount,
            TaxAmount = result.TaxAmount,
            FinalAmount = result.FinalAmount,
            TenderPaidTotal = result.TenderPaidTotal,
            AmountDue = result.AmountDue,
            ChangeAmount = result.ChangeAmount,
            Status = result.Status ?? snapshot.Status,
            ManualDiscounts = discounts.ToImmutable().OrderBy(static item => item.AppliedAtUtc).ThenBy(static item => item.SourceOperationId, StringComparer.Ordinal).ToImmutableArray()
        };
    }

    /// <summary>
    /// Requires an accepted, non-replay result with no rejection fields. The order id must be
    /// canonical and the versions must step by one. The idempotency intent, all intent arrays and
    /// well-formed hashes must be present. ResultSha256 must equal the hash recomputed from the
    /// result's own fields.
    /// </summary>
    private static void RequireAcceptedResult(PosOrderDiscountResult result)
    {
        if (result is null || result.Disposition != PosOrderDiscountDisposition.Accepted || result.RejectionCode is not null
            || result.RejectionMessage is not null || result.IsIdempotentReplay || !IsCanonicalGuid(result.OrderStableSyncId)
            || result.PreviousOrderVersion <= 0 || result.PreviousOrderVersion == long.MaxValue
            || result.ResultingOrderVersion != result.PreviousOrderVersion + 1
            || result.IdempotencyIntent is null || !IsCanonicalGuid(result.IdempotencyIntent.SourceOperationId)
            || result.LedgerIntents.IsDefault || result.AuditIntents.IsDefault || result.SideEffectIntents.IsDefault
            || !IsLowercaseSha256(result.CommandSha256) || !IsLowercaseSha256(result.PreStateSha256)
            || !IsLowercaseSha256(result.ResultSha256) || !FixedTimeEquals(result.ResultSha256, ComputeAcceptedResultSha256(result)))
        {
            throw new InvalidDataException("The accepted local discount result evidence is invalid.");
        }
    }

    /// <summary>
    /// Rejects a default array, more than 64 items, or any null item before serializing. The
    /// serialized-size check then bounds the total payload.
    /// </summary>
    private static void RequireBoundedEvidence(ImmutableArray<PosOrderDiscountAcceptedLocalEvidence> evidence)
    {
        if (evidence.IsDefault || evidence.Length > MaximumEvidenceCount
            || evidence.Any(static item => item is null))
        {
            throw new InvalidDataException("The local discount evidence exceeds its bounded contract.");
        }
        try
        {
            // Serializes the whole array once just to measure its size.
            if (JsonSerializer.SerializeToUtf8Bytes(evidence).Length > MaximumSerializedEvidenceBytes)
            {
                throw new InvalidDataException("The local discount evidence exceeds its bounded contract.");
            }
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or JsonException or NotSupportedException)
        {
            throw new InvalidDataException("The local discount evidence cannot be serialized safely.", exception);
        }
    }

    /// <summary>
    /// The anchor must match the base snapshot's identity. Its SignedSnapshotVersion must equal the
    /// base TrustedArtifactSha256, and its engine version must be exactly "pos-kernel-v11". Its
    /// policy currency must equal the snapshot currency, and its node and device ids must be in
    /// canonical form.
    /// </summary>
    private static void RequireAnchorAndBase(PosOrderDiscountPriorEvidenceAnchor? anchor, PosOrderDiscountSnapshot signedBaseSnapshot)
    {
        ArgumentNullException.ThrowIfNull(signedBaseSnapshot);
        if (anchor is null)
        {
            throw InvalidAnchor();
        }
        RequireValidSnapshot(signedBaseSnapshot);
        RequireSnapshotMatchesAnchor(anchor, signedBaseSnapshot);
        if (!FixedTimeEquals(anchor.SignedSnapshotVersion, signedBaseSnapshot.TrustedArtifactSha256)
            || !string.Equals(anchor.EngineVersion, "pos-kernel-v11", StringComparison.Ordinal)
            || anchor.Policy is null || !string.Equals(anchor.Policy.CurrencyCode, signedBaseSnapshot.CurrencyCode, StringComparison.Ordinal)
            || !IsBoundedIdentity(anchor.NodeId, 128)
            || !HasCanonicalLocalDeviceIdentity(anchor.DeviceId))
        {
            throw InvalidAnchor();
        }
    }

    /// <summary>
    /// Compares only identity fields and the artifact hash, not order id or version. These fields
    /// survive Apply, so every snapshot along the chain passes.
    /// </summary>
    private static void RequireSnapshotMatchesAnchor(PosOrderDiscountPriorEvidenceAnchor anchor, PosOrderDiscountSnapshot snapshot)
    {
        if (!FixedTimeEquals(anchor.TrustedArtifactSha256, snapshot.TrustedArtifactSha256)
            || anchor.BusinessId != snapshot.BusinessId || !string.Equals(anchor.BranchId, snapshot.BranchId, StringComparison.Ordinal)
            || !string.Equals(anchor.UserId, snapshot.UserId, StringComparison.Ordinal) || !FixedTimeEquals(anchor.UserScopeSha256, snapshot.UserScopeSha256)
            || anchor.RoleVersion != snapshot.RoleVersion)
        {
            throw InvalidAnchor();
        }
    }

    /// <summary>
    /// Evidence contexts must carry the anchor's full identity, including node, device, engine
    /// version and a policy equal under object.Equals.
    /// </summary>
    private static bool ContextMatchesAnchor(PosKernelExecutionContext context, PosOrderDiscountPriorEvidenceAnchor anchor)
    {
        return HasValidContext(context)
            && context.BusinessId == anchor.BusinessId && string.Equals(context.BranchId, anchor.BranchId, StringComparison.Ordinal)
            && string.Equals(context.NodeId, anchor.NodeId, StringComparison.Ordinal) && string.Equals(context.DeviceId, anchor.DeviceId, StringComparison.Ordinal)
            && string.Equals(context.UserId, anchor.UserId, StringComparison.Ordinal) && FixedTimeEquals(context.UserScopeSha256, anchor.UserScopeSha256)
            && context.RoleVersion == anchor.RoleVersion && string.Equals(context.EngineVersion, anchor.EngineVersion, StringComparison.Ordinal)
            && Equals(context.Policy, anchor.Policy);
    }

    /// <summary>
    /// Relies on HasValidContext having run first, because Policy is dereferenced here without a
    /// null check.
    /// </summary>
    private static bool ContextMatchesSnapshot(PosKernelExecutionContext context, PosOrderDiscountSnapshot snapshot)
    {
        return context.BusinessId == snapshot.BusinessId && string.Equals(context.BranchId, snapshot.BranchId, StringComparison.Ordinal)
            && string.Equals(context.UserId, snapshot.UserId, StringComparison.Ordinal)
            && FixedTimeEquals(context.UserScopeSha256, snapshot.UserScopeSha256) && context.RoleVersion == snapshot.RoleVersion
            && string.Equals(context.Policy.CurrencyCode, snapshot.CurrencyCode, StringComparison.Ordinal);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true for exactly one type-and-command pairing.
    /// </summary>
    private static bool HasExactlyOneCommand(string commandType, PosOrderDiscountApplyCommand? applyCommand, PosOrderDiscountReverseCommand? reverseCommand)
    {
        return string.Equals(commandType, "order.discount-applied", StringComparison.Ordinal) && applyCommand is not null && reverseCommand is null
            || string.Equals(commandType, "order.discount-reversed", StringComparison.Ordinal) && reverseCommand is not null && applyCommand is null;
    }

    /// <summary>
    /// Disposition and IsIdempotentReplay are fixed constants, so a stored ResultSha256 matches
    /// only if the result is hashed as accepted and not a replay. ResultSha256 itself and the
    /// rejection fields are left out of the hash.
    /// </summary>
    private static string ComputeAcceptedResultSha256(PosOrderDiscountResult result)
    {
        return Hash(new
        {
            result.CommandSha256,
            result.PreStateSha256,
            Disposition = nameof(PosOrderDiscountDisposition.Accepted),
            IsIdempotentReplay = false,
            result.OrderStableSyncId,
            result.PreviousOrderVersion,
            result.ResultingOrderVersion,
            result.ManualDiscountAmount,
            result.CampaignDiscountAmount,
            result.TotalDiscountAmount,
            result.TaxAmount,
            result.FinalAmount,
            result.TenderPaidTotal,
            result.AmountDue,
            result.ChangeAmount,
            result.Status,
            result.IdempotencyIntent,
            result.LedgerIntents,
            result.AuditIntents,
            result.SideEffectIntents
        });
    }

    /// <summary>
    /// Requires positive business id, role version and version, canonical user and order ids,
    /// lowercase SHA-256 scope and artifact hashes, a non-null Authority, and initialized discount
    /// arrays.
    /// </summary>
    private static void RequireValidSnapshot(PosOrderDiscountSnapshot snapshot)
    {
        if (snapshot.BusinessId <= 0 || !IsCanonicalGuid(snapshot.UserId) || !IsLowercaseSha256(snapshot.UserScopeSha256)
            || snapshot.RoleVersion <= 0 || !IsCanonicalGuid(snapshot.OrderStableSyncId) || snapshot.Version <= 0
            || !IsLowercaseSha256(snapshot.TrustedArtifactSha256) || snapshot.Authority is null
            || snapshot.ManualDiscounts.IsDefault || snapshot.CampaignDiscounts.IsDefault)
        {
            throw new InvalidDataException("The signed discount base snapshot is invalid.");
        }
    }

    /// <summary>
    /// BranchId may be null or 1 to 256 characters. SnapshotVersion is only length-bounded, which
    /// lets it hold either a signed version or a continuation hash.
    /// </summary>
    private static bool HasValidContext(PosKernelExecutionContext context)
    {
        return context.BusinessId > 0 && context.BranchId is null or { Length: > 0 and <= 256 }
            && IsBoundedIdentity(context.NodeId, 128)
            && HasCanonicalLocalDeviceIdentity(context.DeviceId)
            && IsCanonicalGuid(context.UserId) && IsCanonicalGuid(context.OperationId)
            && IsBoundedIdentity(context.IdempotencyKey, 128) && IsBoundedIdentity(context.SnapshotVersion, 256)
            && IsLowercaseSha256(context.UserScopeSha256) && context.RoleVersion > 0 && IsStrictUtc(context.CreatedAtUtc) && context.Policy is not null;
    }

    /// <summary>
    /// Linear scan using ordinal comparison. It returns the first match, or -1 when the id is
    /// absent.
    /// </summary>
    private static int IndexOfManualDiscount(IEnumerable<PosOrderManualDiscountSnapshot> discounts, string sourceOperationId)
    {
        var index = 0;
        foreach (var discount in discounts)
        {
            if (string.Equals(discount.SourceOperationId, sourceOperationId, StringComparison.Ordinal))
            {
                return index;
            }
            index++;
        }
        return -1;
    }

    private static bool IsCanonicalGuid(string? value)
    {
        // Only the hyphenated "D" form counts. Because ToString("D") emits lowercase, an uppercase
        // or braced input fails the round-trip comparison, and Guid.Empty is rejected explicitly.
        return value is not null && Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty
            && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);
    }

    private static bool HasCanonicalLocalDeviceIdentity(string? value)
    {
        // The device id must already equal its normalized form. Anything normalization would
        // change is rejected.
        return HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(value, out var normalized)
            && string.Equals(value, normalized, StringComparison.Ordinal);
    }

    private static bool IsBoundedIdentity(string? value, int maximumLength)
    {
        // Requires 1 to maximumLength characters, no leading or trailing whitespace, and no
        // control characters. For example, " key" fails the trim comparison.
        return value is { Length: > 0 } && value.Length <= maximumLength
            && string.Equals(value, value.Trim(), StringComparison.Ordinal) && !value.Any(char.IsControl);
    }

    private static bool IsStrictUtc(DateTimeOffset value)
    {
        // The offset must be exactly zero. For example, 12:00+02:00 is rejected even though it
        // names the same instant as 10:00Z, and the default value is rejected.
        return value != default && value.Offset == TimeSpan.Zero;
    }

    private static bool IsLowercaseSha256(string? value)
    {
        // Exactly 64 characters from 0-9 and a-f. Uppercase hex fails.
        return value is { Length: 64 } && value.All(static character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    }

    private static bool FixedTimeEquals(string? left, string? right)
    {
        if (left is null || right is null || left.Length != right.Length)
        {
            return false;
        }
        // Length filtering above is not secret-dependent; equal-length comparison remains constant-time.
        var leftBytes = Encoding.ASCII.GetBytes(left);
        // Each string becomes its own byte buffer, so the comparison runs over equal-length
        // arrays.
        var rightBytes = Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            // Both temporary buffers are cleared even if the comparison throws.
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    private static string Hash(object value)
    {
        // Serializes with default JsonSerializer options, so the property names and values of the
        // passed object fully determine the hash input.
        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(value)).Sha256Hex;
    }

    /// <summary>
    /// Every anchor failure shares this single message, so callers cannot tell from the message
    /// which check failed.
    /// </summary>
    private static InvalidDataException InvalidAnchor() => new("The signed discount prior-evidence anchor is invalid.");
    /// <summary>
    /// Every chain failure shares this single message, which likewise does not identify the failing
    /// check.
    /// </summary>
    private static InvalidDataException InvalidEvidence() => new("The local discount prior-evidence chain is invalid.");
}

/*
 * Rebuilds and checks the chain of local order-discount and item-quantity transitions between a
 * signed base order snapshot and a new or stored discount command. It then binds the resulting
 * claim table into that command's payload. ComposeNewAsync and VerifyExistingAsync first gather
 * evidence through ReadRetainedArtifactsAsync, which reads quantity steps and discount receipt
 * artifacts from the local database in one transaction, and then call Compose. Compose merges both
 * kinds of step in local-sequence order, re-runs each discount through the POS kernel, and
 * requires the result to match the stored hashes and overlay. Each step is folded into a
 * PosOrderDiscountPriorEvidenceReduction whose chain hash links it to the step before, and failed
 * checks surface as one InvalidDataException.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

// Every retained prior artifact is parsed only after a database-side exact-current command envelope and hash
// proof. A missing predecessor, hash drift, discontinuity, future sequence, or wrong current scope is an exact
// typed rejection; no caller may substitute a transport draft, a policy fallback, or a convenient snapshot.
internal sealed class HybridEdgePosOrderDiscountPriorEvidenceComposerV2
{
    /// <summary>
    /// Opens the connection whose single deferred transaction ReadRetainedArtifactsAsync uses for
    /// every store read and for the journal query.
    /// </summary>
    private LocalNodeDatabaseService _database;
    /// <summary>
    /// Supplies the item-mutation prefix of the aggregate's local order history and the protected
    /// command behind each quantity step.
    /// </summary>
    private HybridEdgeAggregateOverlayStoreV2 _aggregateStore;
    /// <summary>
    /// Supplies receipt-print projection entries and the retained discount artifact behind each
    /// one.
    /// </summary>
    private HybridEdgePosOrderDiscountOverlayStoreV2 _discountStore;

    /// <summary>
    /// Only stores the three dependencies; no argument is validated here.
    /// </summary>
    public HybridEdgePosOrderDiscountPriorEvidenceComposerV2(
        LocalNodeDatabaseService database,
        HybridEdgeAggregateOverlayStoreV2 aggregateStore,
        HybridEdgePosOrderDiscountOverlayStoreV2 discountStore)
    {
        _database = database;
        _aggregateStore = aggregateStore;
        _discountStore = discountStore;
    }

    /// <summary>
    /// Used for a freshly built command. Compose rejects any claims already in its payload and
    /// returns a command re-created with the claim table derived from the evidence.
    /// </summary>
    internal async Task<HybridEdgePosOrderDiscountPriorCompositionV2> ComposeNewAsync(
        HybridEdgeTypedPosCommandV2 provisionalCommand,
        PosOrderDiscountSignedBaseRuntimeAuthority signedBase,
        IReadOnlyList<HybridEdgePosOrderDiscountPriorArtifactV2> artifacts,
        CancellationToken cancellationToken)
    {
        // The caller's artifacts are used only when the command's expected version equals the
        // signed base version; otherwise ReadRetainedArtifactsAsync replaces them with
        // database-derived ones.
        var evidence = await ReadRetainedArtifactsAsync(provisionalCommand, signedBase, artifacts, cancellationToken).ConfigureAwait(false);
        return Compose(provisionalCommand, signedBase, evidence.Discounts, evidence.Quantities, requireEmptyInputClaims: true);
    }

    /// <summary>
    /// Used for a stored command. Its claims are accepted only if rebuilding the command from the
    /// evidence gives byte-identical canonical JSON.
    /// </summary>
    internal async Task<HybridEdgePosOrderDiscountPriorCompositionV2> VerifyExistingAsync(
        HybridEdgeTypedPosCommandV2 storedCommand,
        PosOrderDiscountSignedBaseRuntimeAuthority signedBase,
        IReadOnlyList<HybridEdgePosOrderDiscountPriorArtifactV2> artifacts,
        CancellationToken cancellationToken)
    {
        var evidence = await ReadRetainedArtifactsAsync(storedCommand, signedBase, artifacts, cancellationToken).ConfigureAwait(false);
        return Compose(storedCommand, signedBase, evidence.Discounts, evidence.Quantities, requireEmptyInputClaims: false);
    }

    /// <summary>
    /// Shared by both entry points. The flag selects between requiring an empty input claim table
    /// (new) and requiring byte equality with the rebuilt command (verify).
    /// </summary>
    private static HybridEdgePosOrderDiscountPriorCompositionV2 Compose(
        HybridEdgeTypedPosCommandV2 inputCommand,
        PosOrderDiscountSignedBaseRuntimeAuthority signedBase,
        IReadOnlyList<HybridEdgePosOrderDiscountPriorArtifactV2> artifacts,
        IReadOnlyList<QuantityArtifact> quantities,
        bool requireEmptyInputClaims)
    {
        ArgumentNullException.ThrowIfNull(inputCommand);
        ArgumentNullException.ThrowIfNull(signedBase);
        ArgumentNullException.ThrowIfNull(artifacts);
        // Requires command contract 2, at most 64 evidence steps across both lists together, and
        // an exact parse of the input. For example, 60 discounts plus 5 quantity steps gives 65
        // and is rejected.
        if (inputCommand.CommandContractVersion != 2 || artifacts.Count + quantities.Count > 64
            || !HybridEdgePosOrderDiscountCommandParserV2.TryParseExact(inputCommand, out var inputDraft, out var inputClaims)
            || inputDraft is null || (requireEmptyInputClaims && !inputClaims.IsDefaultOrEmpty))
        {
            throw InvalidEvidence();
        }
        // Runs before any reduction because the reducer builds on the signed base's anchor and
        // snapshot, which must first be bound to this command's scope.
        RequireSignedBaseBinding(inputCommand, signedBase);

        // Reducing the signed base with no accepted evidence gives the starting state: the base
        // snapshot, its chain hash and an empty claim list, which every later step appends to.
        PosOrderDiscountPriorEvidenceReduction current = PosOrderDiscountPriorEvidenceReducer.Reduce(
            signedBase.Anchor, signedBase.Snapshot, ImmutableArray<PosOrderDiscountAcceptedLocalEvidence>.Empty);
        // Starts at zero, so the first step needs a positive LocalSequence, and each later step
        // must raise it strictly. Duplicate and out-of-order sequences are rejected.
        long lastSequence = 0;
        // A local ItemQuantity event bypasses the discount adapter and advances the aggregate/order version by
        // exactly one. Its pinned order snapshot may change tendered and amount-due fields, so it is the only
        // admissible order-state change that is not also an accepted discount. Every discount transition remains
        // individually ID/result/hash/sequence/scope and no-conflation pinned below.
        var transitions = artifacts.Select(artifact => (
            artifact.LocalSequence, Artifact: artifact, Quantity: (QuantityArtifact?)null)).Concat(
            quantities.Select(quantity => (
                quantity.Entry.LocalSequence,
                Artifact: (HybridEdgePosOrderDiscountPriorArtifactV2?)null, Quantity: quantity))).OrderBy(transition => transition.LocalSequence);
        // OrderBy is stable, so a discount and a quantity step with the same sequence keep the
        // discount first. The quantity step then fails the strict sequence check; for example,
        // discount 7 followed by quantity 7 throws.
        foreach (var transition in transitions)
        {
            if (transition.Quantity is not null)
            {
                // Quantity steps are checked for strict sequence here; version contiguity and
                // scope are checked inside AppendQuantity.
                if (transition.LocalSequence <= lastSequence)
                {
                    throw InvalidEvidence();
                }
                current = AppendQuantity(inputCommand, signedBase, current, transition.Quantity);
                lastSequence = transition.LocalSequence;
                continue;
            }
            var artifact = transition.Artifact;
            // A discount whose resulting version is at or below the signed base version, matches
            // the scope, and is exactly covered by the pinned ledger order is already part of the
            // base. It only advances lastSequence and is not re-evaluated.
            if (artifact is not null && artifact.Overlay.ResultingOrderVersion <= signedBase.Snapshot.Version
                && artifact.LocalSequence > lastSequence
                && artifact.Command.BusinessId == inputCommand.BusinessId
                && artifact.Command.BranchId == inputCommand.BranchId
                && string.Equals(artifact.Command.NodeId, inputCommand.NodeId, StringComparison.Ordinal)
                && string.Equals(artifact.Command.AggregateId, inputCommand.AggregateId, StringComparison.Ordinal)
                && HybridEdgePosOrderDiscountOverlayStoreV2.HasExactCanonicalCoverage(artifact, signedBase.PinnedLedgerOrder))
            {
                lastSequence = artifact.LocalSequence;
                continue;
            }
            // Any other discount must be a live transition in an allowed transport state, either
            // Active or Canonicalized-and-acked, and strictly later in sequence. Its expected
            // version must equal the current reduced version, so discounts chain one version after
            // another. Its full scope and pins must match, and its payload must parse exactly.
            if (artifact is null
                || artifact.TransportState is not ("pending" or "dispatching" or "ack_uncertain" or "acked")
                || !(artifact.OverlayState == HybridEdgePosOrderDiscountOverlayStateV2.Active
                    || (artifact.OverlayState == HybridEdgePosOrderDiscountOverlayStateV2.Canonicalized
                        && artifact.TransportState == "acked"))
                || artifact.LocalSequence <= lastSequence
                || artifact.Command.ExpectedAggregateVersion != current.Snapshot.Version
                || !HasExactScopeAndPins(inputCommand, artifact.Command)
                || !HybridEdgePosOrderDiscountCommandParserV2.TryParseExact(artifact.Command, out var priorDraft, out var priorClaims)
                || priorDraft is null)
            {
                throw InvalidEvidence();
            }
            // The accepted discount response is exact transport-owned engine output. Require it to be identical
            // to the locally protected claim ledger; mismatched duplicate artifacts cannot silently coexist.
            var expectedClaims = ToTransportClaims(current.CanonicalAuthorityClaims);
            // The prior command must carry exactly the claim rows appended so far, quantity claims
            // included. For example, the second discount after the base must carry one row
            // describing the first.
            if (!priorClaims.SequenceEqual(expectedClaims))
            {
                throw InvalidEvidence();
            }
            // The context takes the prior command's operation, idempotency key, timestamp and
            // contract version. Once any claim exists, the snapshot version becomes the reducer's
            // continuation version instead of the signed base's.
            PosKernelExecutionContext recomputeContext = current.CanonicalAuthorityClaims.IsDefaultOrEmpty
                ? CreateSignedBaseContext(signedBase, priorArtifactCommand: artifact.Command)
                : CreateSignedBaseContext(signedBase, priorArtifactCommand: artifact.Command) with
                {
                    SnapshotVersion = current.ContinuationSnapshotVersion,
                };
            // The kernel is re-run against the current reduced snapshot, so the stored overlay is
            // never trusted on its own.
            PosOrderDiscountResult result = Evaluate(
                artifact.Command.CommandType, recomputeContext, priorDraft, current.Snapshot);
            RequireExactArtifactResult(artifact, result);
            // Evidence is linked to the current chain hash, so each step's hash covers its
            // predecessor.
            PosOrderDiscountAcceptedLocalEvidence evidence = CreateEvidence(
                artifact, recomputeContext, priorDraft, current.Snapshot, result, current.ChainSha256);
            current = PosOrderDiscountPriorEvidenceReducer.AppendDiscount(signedBase.Anchor, current, evidence);
            lastSequence = artifact.LocalSequence;
        }

        // The independent current command intentionally supplies only the independent-order version fence;
        // after an authority has sequential discount evidence, that fence must name the current order version.
        if (inputCommand.ExpectedAggregateVersion != current.Snapshot.Version)
        {
            throw InvalidEvidence();
        }
        // The evidence-produced transport claim table must be used in the returned command: a caller cannot
        // commit an empty local "first discount" or a stale/future replay while the engine rejected some
        // preceding transition as noncanonical.
        ImmutableArray<HybridEdgePosOrderDiscountPriorClaimV2> transportClaims = ToTransportClaims(current.CanonicalAuthorityClaims);
        // The returned command always carries the evidence-derived table, whatever claims the
        // input had.
        var boundCommand = BindClaims(inputCommand, inputDraft, transportClaims);
        // In verify mode the stored command must equal the rebuilt one byte for byte. In new mode
        // the rebuilt command is returned, because the input had no claims to compare.
        if (!requireEmptyInputClaims && !HasSameCanonicalBytes(inputCommand, boundCommand))
        {
            throw InvalidEvidence();
        }

        // The committed ledger side input is the latest exact reducer snapshot, not the request-time document.
        // Bind the decimal wire money fields and the protected claim rows with no inference/fallback.
        return new HybridEdgePosOrderDiscountPriorCompositionV2(
            boundCommand, signedBase, current,
            CreateCanonicalLedgerOrder(signedBase.PinnedLedgerOrder, current.Snapshot), transportClaims,
            false);
    }

    /// <summary>
    /// KernelContractVersion throws for any command type other than apply or reverse. Because this
    /// context is built before Evaluate runs, Evaluate only ever sees those two types.
    /// </summary>
    private static PosKernelExecutionContext CreateSignedBaseContext(
        PosOrderDiscountSignedBaseRuntimeAuthority signedBase,
        HybridEdgeTypedPosCommandV2 priorArtifactCommand)
    {
        return signedBase.Context with
        {
            ContractVersion = KernelContractVersion(priorArtifactCommand.CommandType),
            SnapshotVersion = signedBase.Context.SnapshotVersion,
            OperationId = priorArtifactCommand.OperationId,
            IdempotencyKey = priorArtifactCommand.IdempotencyKey,
            CreatedAtUtc = priorArtifactCommand.CreatedAtUtc,
        };
    }

    /// <summary>
    /// Any type other than the apply string is treated as a reverse. This is sound only because
    /// CreateSignedBaseContext has already rejected other types.
    /// </summary>
    private static PosOrderDiscountResult Evaluate(
        string commandType,
        PosKernelExecutionContext context,
        HybridEdgePosOrderDiscountCommandDraftV2 draft,
        PosOrderDiscountSnapshot snapshot)
    {
        return string.Equals(commandType, "order.discount-applied", StringComparison.Ordinal)
            ? PosOrderDiscountKernel.EvaluateApply(
                context,
                new PosOrderDiscountApplyCommand(
                    draft.OrderStableSyncId,
                    draft.ExpectedOrderVersion,
                    draft.DiscountType!,
                    draft.Amount,
                    draft.PercentValue,
                    draft.Reason),
                snapshot)
            : PosOrderDiscountKernel.EvaluateReverse(
                context,
                new PosOrderDiscountReverseCommand(
                    draft.OrderStableSyncId,
                    draft.ExpectedOrderVersion,
                    draft.DiscountSourceOperationId!,
                    draft.Reason),
                snapshot);
    }

    /// <summary>
    /// Builds the same kernel command that Evaluate used from the same draft, so the evidence
    /// records exactly what was evaluated. It also records the artifact's transport and payload
    /// hashes.
    /// </summary>
    private static PosOrderDiscountAcceptedLocalEvidence CreateEvidence(
        HybridEdgePosOrderDiscountPriorArtifactV2 artifact,
        PosKernelExecutionContext context,
        HybridEdgePosOrderDiscountCommandDraftV2 draft,
        PosOrderDiscountSnapshot snapshot,
        PosOrderDiscountResult result,
        string previousChainSha256)
    {
        return string.Equals(artifact.Command.CommandType, "order.discount-applied", StringComparison.Ordinal)
            ? PosOrderDiscountPriorEvidenceReducer.CreateApplyEvidence(
                artifact.LocalSequence,
                previousChainSha256,
                artifact.TransportCommandSha256,
                artifact.CommandPayloadSha256,
                context,
                new PosOrderDiscountApplyCommand(
                    draft.OrderStableSyncId,
                    draft.ExpectedOrderVersion,
                    draft.DiscountType!,
                    draft.Amount,
                    draft.PercentValue,
                    draft.Reason),
                snapshot,
                result)
            : PosOrderDiscountPriorEvidenceReducer.CreateReverseEvidence(
                artifact.LocalSequence,
                previousChainSha256,
                artifact.TransportCommandSha256,
                artifact.CommandPayloadSha256,
                context,
                new PosOrderDiscountReverseCommand(
                    draft.OrderStableSyncId,
                    draft.ExpectedOrderVersion,
                    draft.DiscountSourceOperationId!,
                    draft.Reason),
                snapshot,
                result);
    }

    /// <summary>
    /// Requires an Accepted result, and requires its pre-state and result hashes to equal the
    /// artifact's recorded kernel hashes. The payload rebuilt from the command and this result must
    /// also equal the stored overlay.
    /// </summary>
    private static void RequireExactArtifactResult(
        HybridEdgePosOrderDiscountPriorArtifactV2 artifact,
        PosOrderDiscountResult result)
    {
        var expectedPayload = HybridEdgePosOrderDiscountOverlayStoreV2.CreatePayload(artifact.Command, result);
        if (result.Disposition != PosOrderDiscountDisposition.Accepted
            || !FixedSha(result.PreStateSha256, artifact.KernelCanonicalInputSha256)
            || !FixedSha(result.ResultSha256, artifact.KernelResultSha256)
            || !HybridEdgePosOrderDiscountOverlayStoreV2.PayloadEquals(expectedPayload, artifact.Overlay))
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Requires all four signed-base parts to be present and the command's identity fields to equal
    /// the signed context. The aggregate id must equal the snapshot's order id, and the base chain
    /// hash must recompute exactly from the anchor and snapshot.
    /// </summary>
    private static void RequireSignedBaseBinding(
        HybridEdgeTypedPosCommandV2 command,
        PosOrderDiscountSignedBaseRuntimeAuthority signedBase)
    {
        if (signedBase.Context is null || signedBase.Snapshot is null || signedBase.Anchor is null
            || signedBase.PinnedLedgerOrder is null
            || command.BusinessId != signedBase.Context.BusinessId
            || !HasExactBranch(command.BranchId, signedBase.Context.BranchId)
            || !string.Equals(command.NodeId, signedBase.Context.NodeId, StringComparison.Ordinal)
            || !string.Equals(command.DeviceId, signedBase.Context.DeviceId, StringComparison.Ordinal)
            || !string.Equals(command.UserId, signedBase.Context.UserId, StringComparison.Ordinal)
            || !FixedSha(command.UserScopeSha256, signedBase.Context.UserScopeSha256)
            || command.RoleVersion != signedBase.Context.RoleVersion
            || !string.Equals(command.AggregateId, signedBase.Snapshot.OrderStableSyncId, StringComparison.Ordinal)
            || !FixedSha(signedBase.BaseChainSha256, PosOrderDiscountPriorEvidenceReducer.ComputeBaseChainSha256(signedBase.Anchor, signedBase.Snapshot)))
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Stricter than the covered-artifact check in Compose. It also pins device, user, user scope,
    /// role version, engine version, aggregate type, and the bundle pins in order.
    /// </summary>
    private static bool HasExactScopeAndPins(HybridEdgeTypedPosCommandV2 current, HybridEdgeTypedPosCommandV2 prior)
    {
        return prior.CommandContractVersion == 2
            && prior.BusinessId == current.BusinessId
            && prior.BranchId == current.BranchId
            && string.Equals(prior.NodeId, current.NodeId, StringComparison.Ordinal)
            && string.Equals(prior.DeviceId, current.DeviceId, StringComparison.Ordinal)
            && string.Equals(prior.UserId, current.UserId, StringComparison.Ordinal)
            && FixedSha(prior.UserScopeSha256, current.UserScopeSha256)
            && prior.RoleVersion == current.RoleVersion
            && string.Equals(prior.EngineVersion, current.EngineVersion, StringComparison.Ordinal)
            && string.Equals(prior.AggregateType, current.AggregateType, StringComparison.Ordinal)
            && string.Equals(prior.AggregateId, current.AggregateId, StringComparison.Ordinal)
            && prior.BundlePins.SequenceEqual(current.BundlePins);
    }

    /// <summary>
    /// A numeric branch must equal the context string in invariant form, so 42 matches "42" but not
    /// "042". A null branch matches only a null context branch.
    /// </summary>
    private static bool HasExactBranch(long? branchId, string? contextBranchId)
    {
        return branchId.HasValue
            ? string.Equals(branchId.Value.ToString(CultureInfo.InvariantCulture), contextBranchId, StringComparison.Ordinal)
            : contextBranchId is null;
    }

    /// <summary>
    /// Copies each reducer claim field by field, in the same order, into the transport claim shape;
    /// an empty input gives an empty table.
    /// </summary>
    private static ImmutableArray<HybridEdgePosOrderDiscountPriorClaimV2> ToTransportClaims(
        ImmutableArray<PosOrderDiscountCanonicalAuthorityClaim> claims) => claims.Select(claim =>
        new HybridEdgePosOrderDiscountPriorClaimV2(
            claim.LocalSequence,
            claim.OperationId,
            claim.IdempotencyKey,
            claim.CommandType,
            claim.AggregateId,
            claim.PreviousOrderVersion,
            claim.ResultingOrderVersion,
            claim.TransportCommandSha256,
            claim.CommandPayloadSha256,
            claim.KernelCanonicalInputSha256,
            claim.KernelResultSha256,
            claim.PreviousChainSha256,
            claim.ChainSha256)).ToImmutableArray();

    /// <summary>
    /// Re-creates the command with every envelope field unchanged and only the payload replaced by
    /// the canonical draft plus claims.
    /// </summary>
    private static HybridEdgeTypedPosCommandV2 BindClaims(
        HybridEdgeTypedPosCommandV2 source,
        HybridEdgePosOrderDiscountCommandDraftV2 draft,
        ImmutableArray<HybridEdgePosOrderDiscountPriorClaimV2> claims)
    {
        // The payload buffer is zeroed in the finally block even if Create throws.
        byte[] payload = HybridEdgePosOrderDiscountCommandParserV2.CreateCanonicalPayload(draft, claims);
        try
        {
            return HybridEdgeTypedPosCommandV2.Create(
                source.Descriptor,
                source.OperationId,
                source.IdempotencyKey,
                source.BusinessId,
                source.BranchId,
                source.NodeId,
                source.DeviceId,
                source.UserId,
                source.UserScopeSha256,
                source.RoleVersion,
                source.PermissionLeaseId,
                source.FencingEpoch,
                source.CreatedAtUtc,
                source.AggregateId,
                source.ExpectedAggregateVersion,
                payload,
                source.BundlePins);
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    /// <summary>
    /// FixedTimeEquals returns false when the lengths differ, so any difference in the canonical
    /// JSON fails verification.
    /// </summary>
    private static bool HasSameCanonicalBytes(HybridEdgeTypedPosCommandV2 left, HybridEdgeTypedPosCommandV2 right)
    {
        byte[] leftBytes = left.GetCanonicalJsonUtf8();
        byte[] rightBytes = right.GetCanonicalJsonUtf8();
        try { return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes); }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    // Reversed campaign rows keep their signed amount; every active campaign row takes the amount of the
    // matching active row in the reduced snapshot.
    private static PosDiscountLedgerOrderV1 CreateCanonicalLedgerOrder(
        PosDiscountLedgerOrderV1 signedOrder,
        PosOrderDiscountSnapshot snapshot)
    {
        // The checked cast throws OverflowException if the version exceeds int range. Manual rows
        // come from the reduced snapshot, while campaign rows follow the signed order's list.
        // Single throws unless exactly one active snapshot row exists for each active campaign id.
        return new PosDiscountLedgerOrderV1(
            snapshot.OrderStableSyncId,
            checked((int)snapshot.Version),
            snapshot.Status,
            snapshot.CurrencyCode,
            snapshot.TotalAmount,
            snapshot.ManualDiscountAmount,
            snapshot.CampaignDiscountAmount,
            snapshot.TaxAmount,
            snapshot.FinalAmount,
            snapshot.TenderPaidTotal,
            snapshot.AmountDue,
            snapshot.ChangeAmount,
            snapshot.ManualDiscounts.Select(item => new PosDiscountManualEntryV1(
                item.SourceOperationId, item.Amount, item.DiscountType, item.PercentValue, item.Reason,
                item.AppliedByUserId, item.AppliedAtUtc, item.IsReversed, item.ReversalSourceOperationId,
                item.ReversalCommandSha256, item.ApplyCommandSha256)).ToImmutableArray(),
            signedOrder.CampaignDiscounts.Select(entry => entry.IsReversed ? entry : new PosDiscountCampaignEntryV1(
                entry.CampaignStableSyncId, entry.SourceOperationId,
                snapshot.CampaignDiscounts.Single(current => !current.IsReversed && current.CampaignStableSyncId == entry.CampaignStableSyncId).Amount,
                false)).ToImmutableArray());
    }

    /// <summary>
    /// Maps only the two discount command types; any other type throws the evidence exception.
    /// </summary>
    private static string KernelContractVersion(string commandType) =>
        string.Equals(commandType, "order.discount-applied", StringComparison.Ordinal)
            ? "pos-order-discount-apply-v1"
            : string.Equals(commandType, "order.discount-reversed", StringComparison.Ordinal)
                ? "pos-order-discount-reverse-v1"
                : throw InvalidEvidence();

    /// <summary>
    /// Both values must be non-null and exactly 64 characters, otherwise the result is false even
    /// when they are equal. The byte comparison is case-sensitive, so uppercase and lowercase hex
    /// of the same hash do not match.
    /// </summary>
    private static bool FixedSha(string? left, string? right)
    {
        if (left is null || left.Length != 64 || right is null || right.Length != 64)
        {
            return false;
        }

        byte[] leftBytes = Encoding.ASCII.GetBytes(left);
        byte[] rightBytes = Encoding.ASCII.GetBytes(right);
        try { return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes); }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Every failed check uses this one message, so callers cannot tell which link of the chain
    /// failed.
    /// </summary>
    private static InvalidDataException InvalidEvidence()
    {
        return new InvalidDataException("The discount prior-evidence chain is unavailable or invalid.");
    }

    /// <summary>
    /// Gathers the steps between the command's expected version and the signed base version.
    /// Discount artifacts come from receipt-print projections, and quantity steps come from the
    /// aggregate overlay plus the command journal.
    /// </summary>
    private async Task<(IReadOnlyList<HybridEdgePosOrderDiscountPriorArtifactV2> Discounts, IReadOnlyList<QuantityArtifact> Quantities)>
        ReadRetainedArtifactsAsync(
            HybridEdgeTypedPosCommandV2 command,
            PosOrderDiscountSignedBaseRuntimeAuthority signedBase,
            IReadOnlyList<HybridEdgePosOrderDiscountPriorArtifactV2> activeDiscounts,
            CancellationToken cancellationToken)
    {
        // When there is no gap, the caller's discounts are returned without any database read, and
        // there are no quantity steps.
        if (command.ExpectedAggregateVersion == signedBase.Snapshot.Version)
        {
            return (activeDiscounts, []);
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Every read runs inside one transaction, so all of them see one database state. The
        // transaction is committed only after every check passes; a throw skips the commit.
        await using var transaction = connection.BeginTransaction(deferred: true);
        // A null result is treated as an empty prefix.
        var entries = await _aggregateStore.ReadExactCurrentItemMutationLocalOrderPrefixInTransactionAsync(
            connection,
            transaction,
            command.BusinessId,
            command.NodeId,
            command.AggregateId,
            command.ExpectedAggregateVersion!.Value,
            signedBase.Snapshot.Version,
            cancellationToken).ConfigureAwait(false) ?? [];
        var discounts = new List<HybridEdgePosOrderDiscountPriorArtifactV2>();
        var results = new List<QuantityArtifact>();
        var exactReceipts = await _discountStore.ReadExactReceiptPrintProjectionEntriesInTransactionAsync(
            connection,
            transaction,
            command.BusinessId,
            command.NodeId,
            command.AggregateId,
            command.ExpectedAggregateVersion.Value,
            cancellationToken).ConfigureAwait(false) ?? [];
        // Only receipts whose resulting order version lies above the signed base are read; the
        // caller-supplied list is not used on this path.
        foreach (var receipt in exactReceipts.Where(entry => entry.Payload.ResultingOrderVersion > signedBase.Snapshot.Version))
        {
            discounts.Add(await _discountStore.ReadExactReceiptPrintPriorArtifactInTransactionAsync(
                connection, transaction, receipt, cancellationToken).ConfigureAwait(false));
        }
        // Only item-quantity updates above the signed base become quantity steps; other mutation
        // types in the prefix are ignored.
        foreach (var entry in entries.Where(entry => entry.CommandType == "order.item-quantity-updated"
            && entry.ResultingAggregateVersion > signedBase.Snapshot.Version))
        {
            var prior = await _aggregateStore.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                connection, transaction, entry, cancellationToken).ConfigureAwait(false);
            // Hashes the protected command's canonical payload as lowercase hex, which the
            // journal's payload hash must equal.
            byte[] payload = prior.GetCanonicalPayloadJsonUtf8();
            string payloadSha;
            try { payloadSha = Convert.ToHexStringLower(SHA256.HashData(payload)); }
            finally { CryptographicOperations.ZeroMemory(payload); }
            // Looks up the journal row by operation, business, node, local sequence and command
            // hash together.
            await using var read = connection.CreateCommand();
            read.Transaction = transaction;
            read.CommandText = """
                SELECT kernel_canonical_input_hash, deterministic_result_hash, command_payload_sha256
                FROM hybrid_edge_command_v2_journal
                WHERE operation_id=$operation AND business_id=$business AND node_id=$node
                  AND local_sequence=$sequence AND command_sha256=$command;
                """;
            read.Parameters.AddWithValue("$operation", entry.OperationId);
            read.Parameters.AddWithValue("$business", command.BusinessId);
            read.Parameters.AddWithValue("$node", command.NodeId);
            read.Parameters.AddWithValue("$sequence", entry.LocalSequence);
            read.Parameters.AddWithValue("$command", entry.CommandSha256);
            await using var reader = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // Requires a row with all three hashes present. The journal result hash must equal the
            // overlay entry's, and the journal payload hash must equal the one just computed.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                || reader.IsDBNull(0) || reader.IsDBNull(1) || reader.IsDBNull(2)
                || !FixedSha(reader.GetString(1), entry.ResultSha256)
                || !FixedSha(reader.GetString(2), payloadSha))
            {
                throw InvalidEvidence();
            }
            string input = reader.GetString(0);
            // Comparing the value with itself only passes when it is non-null and 64 characters
            // long. A second matching row is also rejected.
            if (!FixedSha(input, input) || await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                throw InvalidEvidence();
            }
            results.Add(new QuantityArtifact(entry, prior, payloadSha, input));
        }
        // Reached only after every quantity step has been read and checked.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return (discounts, results);
    }

    // Verifies an item-quantity step against the current reduced snapshot and its retained repricing result,
    // then appends it as a protected quantity claim.
    private static PosOrderDiscountPriorEvidenceReduction AppendQuantity(
        HybridEdgeTypedPosCommandV2 command,
        PosOrderDiscountSignedBaseRuntimeAuthority signedBase,
        PosOrderDiscountPriorEvidenceReduction current,
        QuantityArtifact artifact)
    {
        // Works on the reduced state left by the steps before this one in Compose's sequence
        // order.
        HybridEdgeAggregateOverlayEntryV2 entry = artifact.Entry;
        HybridEdgeTypedPosCommandV2 priorCommand = artifact.Command;
        PosOrderDiscountSnapshot before = current.Snapshot;
        // The step must move the current version by exactly one; for example, a current version of
        // 5 requires an entry going from 5 to 6. It also requires command contract 1, the fixed
        // engine version, and the same scope as the discount command.
        if (entry.PreviousAggregateVersion != before.Version || entry.ResultingAggregateVersion != checked(before.Version + 1)
            || priorCommand.CommandContractVersion != 1
            || priorCommand.EngineVersion != "pos-kernel-v8"
            || priorCommand.BusinessId != command.BusinessId || priorCommand.BranchId != command.BranchId
            || priorCommand.NodeId != command.NodeId || priorCommand.AggregateId != command.AggregateId
            || priorCommand.DeviceId != command.DeviceId || priorCommand.UserId != command.UserId
            || priorCommand.RoleVersion != command.RoleVersion
            || !FixedSha(priorCommand.UserScopeSha256, command.UserScopeSha256))
        {
            throw InvalidEvidence();
        }

        // The parsed order snapshot provides the post-quantity totals; the repricing result, when
        // present, provides the new discount amounts.
        var snapshot = HybridEdgeLocalOperationalOrderReadService.ParseExactOrderSnapshotEntry(entry);
        var repricing = HybridEdgePosOrderItemQuantityCampaignEvidenceV2.ReadResult(entry);
        // SingleOrDefault throws if more than one manual discount is still active.
        var activeManual = before.ManualDiscounts.SingleOrDefault(discount => !discount.IsReversed);
        // A quantity change must keep the currency, the tendered amount and the order id
        // unchanged.
        if (snapshot.CurrencyCode != before.CurrencyCode || snapshot.AmountPaid != before.TenderPaidTotal
            || snapshot.OrderStableSyncId != before.OrderStableSyncId)
        {
            throw InvalidEvidence();
        }
        // Without a repricing result the order must have no active manual or campaign discount,
        // and a zero discount total.
        if (repricing is null)
        {
            if (activeManual is not null || before.ManualDiscountAmount != 0
                || before.CampaignDiscounts.Any(discount => !discount.IsReversed)
                || snapshot.DiscountAmount != 0)
            {
                throw InvalidEvidence();
            }
        }
        else
        {
            // The repricing must have been computed from exactly the current state: same version,
            // manual amount, tendered total and manual discount record, and the same campaign rows
            // after sorting.
            var previousLedger = repricing.PreviousLedger;
            var previousManual = activeManual is null
                ? null
                : new PosOrderQuantityManualDiscount(
                    activeManual.SourceOperationId, activeManual.Amount, activeManual.DiscountType, activeManual.PercentValue);
            var previousExact = previousLedger.Campaigns.Select(discount => new PosOrderCampaignDiscountSnapshot(
                discount.CampaignStableSyncId, discount.DiscountAmount, discount.IsReversed));
            if (previousLedger.Version != before.Version || previousLedger.ManualDiscountAmount != before.ManualDiscountAmount
                || previousLedger.TenderPaidTotal != before.TenderPaidTotal || previousLedger.ManualDiscount != previousManual
                || !before.CampaignDiscounts
                    .OrderBy(discount => discount.CampaignStableSyncId).ThenBy(discount => discount.IsReversed)
                    .ThenBy(discount => discount.Amount)
                    .SequenceEqual(previousExact
                        .OrderBy(discount => discount.CampaignStableSyncId).ThenBy(discount => discount.IsReversed)
                        .ThenBy(discount => discount.Amount)))
            {
                throw InvalidEvidence();
            }
        }

        // Campaign total is the snapshot's discount minus the repriced manual amount; for example,
        // 12.00 minus 5.00 manual gives 7.00. The null-forgiving repricing uses run only for
        // active rows, which can exist only when repricing is present.
        var after = before with
        {
            Version = snapshot.Version,
            Status = snapshot.Status,
            TotalAmount = snapshot.TotalAmount,
            ManualDiscountAmount = repricing?.ManualDiscountAmount ?? 0,
            CampaignDiscountAmount = snapshot.DiscountAmount - (repricing?.ManualDiscountAmount ?? 0),
            TaxAmount = snapshot.TaxAmount,
            FinalAmount = snapshot.FinalAmount,
            TenderPaidTotal = snapshot.AmountPaid,
            AmountDue = snapshot.AmountDue,
            ChangeAmount = snapshot.ChangeAmount,
            ManualDiscounts = before.ManualDiscounts.Select(discount => discount.IsReversed
                ? discount : discount with { Amount = repricing!.ManualDiscountAmount ?? discount.Amount }).ToImmutableArray(),
            CampaignDiscounts = before.CampaignDiscounts.Select(discount => discount.IsReversed ? discount
                : discount with
                {
                    Amount = repricing!.Entries.Single(repriced =>
                        repriced.CampaignStableSyncId == discount.CampaignStableSyncId).Materialization.DiscountAmount,
                }).ToImmutableArray(),
        };
        // The claim's previous chain hash is the current chain hash. Its own chain field
        // temporarily holds the same value until it is replaced below with the hash computed over
        // the claim.
        var claim = new PosOrderDiscountCanonicalAuthorityClaim(
            entry.LocalSequence, priorCommand.OperationId, priorCommand.IdempotencyKey, priorCommand.CommandType,
            priorCommand.AggregateId, entry.PreviousAggregateVersion, entry.ResultingAggregateVersion,
            entry.CommandSha256, artifact.PayloadSha256, artifact.InputSha256, entry.ResultSha256,
            current.ChainSha256, current.ChainSha256);
        claim = claim with { ChainSha256 = PosOrderDiscountPriorEvidenceReducer.ComputeCanonicalReceiptChainSha256(claim) };
        return PosOrderDiscountPriorEvidenceReducer.AppendProtectedQuantity(signedBase.Anchor, current, after, claim);
    }

    /// <summary>
    /// Bundles a quantity overlay entry with its protected command, the computed payload hash, and
    /// the journal's kernel input hash.
    /// </summary>
    private sealed record QuantityArtifact(
        HybridEdgeAggregateOverlayEntryV2 Entry,
        HybridEdgeTypedPosCommandV2 Command,
        string PayloadSha256,
        string InputSha256);
}

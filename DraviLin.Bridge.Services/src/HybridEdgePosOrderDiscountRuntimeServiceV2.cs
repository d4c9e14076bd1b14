/*
 * Turns a typed POS discount command, its verified bundle generations and its offline capability
 * lease into kernel requests, runs them through the discount runtime adapter and wraps the kernel
 * result. ResolveSignedBase and MapAndEvaluate first validate the lease state. They then re-derive
 * the command draft and require its payload bytes to match a canonical re-encoding. They also
 * check each pinned bundle generation and the lease against the command's identity and creation
 * time. The optional simple trust policy decides whether signed validity windows count as
 * evidence; when they do, a stale generation or an expired lease is not rejected on time alone.
 * Commands of type order.discount-applied become apply requests, and any other type becomes a
 * reverse.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderDiscountRuntimeServiceV2
{
    /// <summary>
    /// May be null. It is only passed to AppliesSignedWindowEvidence together with the lease's
    /// parent branch authority, and that answer switches the time checks in MapArtifacts and
    /// MapLease.
    /// </summary>
    HybridEdgeSimpleTrustPolicy? simpleTrust;

    public HybridEdgePosOrderDiscountRuntimeServiceV2(
        HybridEdgeSimpleTrustPolicy? simpleTrust = null) => this.simpleTrust = simpleTrust;

    bool SignedWindowsAreEvidence(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease) =>
        HybridEdgeSimpleTrustPolicy.AppliesSignedWindowEvidence(
            simpleTrust, lease.ParentBranchAuthority);

    /// <summary>
    /// Builds a signed-base request from the same binding, artifact and lease mapping as
    /// MapAndEvaluate, and hands the parsed draft's current order to the adapter. Arguments are
    /// evaluated left to right, so ParseExactCommand runs after the artifacts and lease have been
    /// mapped. Exceptions from the mappers propagate unchanged here.
    /// </summary>
    internal PosOrderDiscountSignedBaseRuntimeAuthority ResolveSignedBase(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(lease);
        cancellationToken.ThrowIfCancellationRequested();
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease);
        // Computed once so that the artifact check, the lease check and the request flag all see
        // the same answer.
        bool signedWindowsAreEvidence = SignedWindowsAreEvidence(lease);
        return PosOrderDiscountRuntimeAdapter.ResolveSignedBase(
            new PosOrderDiscountSignedBaseRuntimeRequest(
                CreateBinding(command),
                MapArtifacts(command, exactGenerations,
                    signedWindowsAreEvidence),
                MapLease(command, lease, signedWindowsAreEvidence),
                lease.LeaseId,
                lease.FencingEpoch,
                lease.ParentPrincipalLeaseId)
            { SignedWindowsAreEvidence = signedWindowsAreEvidence },
            cancellationToken,
            ParseExactCommand(command).CurrentOrder);
    }

    /// <summary>
    /// Evaluates a command against its signed base with no local evidence: the reducer gets an
    /// empty evidence list and the composition gets no prior claims. MapAndEvaluateContinuation's
    /// prior-claim comparison therefore passes only when the payload itself carries none. The
    /// signed base's pinned ledger order is used as the canonical ledger order.
    /// </summary>
    internal HybridEdgePosOrderDiscountRuntimeEvaluationV2 EvaluateCurrentOrder(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        CancellationToken cancellationToken,
        bool hasCustomerAccountCharge = false)
    {
        var signedBase = ResolveSignedBase(
            command, generations, lease, cancellationToken);
        var reduction = PosOrderDiscountPriorEvidenceReducer.Reduce(
            signedBase.Anchor, signedBase.Snapshot,
            System.Collections.Immutable.ImmutableArray<
                PosOrderDiscountAcceptedLocalEvidence>.Empty);
        return MapAndEvaluateContinuation(
            new HybridEdgePosOrderDiscountPriorCompositionV2(
                command, signedBase, reduction,
                signedBase.PinnedLedgerOrder,
                System.Collections.Immutable.ImmutableArray<
                    HybridEdgePosOrderDiscountPriorClaimV2>.Empty,
                hasCustomerAccountCharge), cancellationToken);
    }

    /// <summary>
    /// Re-parses the command and requires its embedded prior claims to equal the composition's
    /// claims element by element and in order, so a command cannot be paired with a different claim
    /// set. The reduction's chain hash, the canonical ledger order and the customer-account-charge
    /// flag are forwarded to the kernel continuation.
    /// </summary>
    internal HybridEdgePosOrderDiscountRuntimeEvaluationV2 MapAndEvaluateContinuation(
        HybridEdgePosOrderDiscountPriorCompositionV2 composition,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(composition);
        cancellationToken.ThrowIfCancellationRequested();
        if (!HybridEdgePosOrderDiscountCommandParserV2.TryParseExact(
                composition.Command, out var draft, out var priorClaims) ||
            draft is null ||
            !priorClaims.SequenceEqual(composition.PriorClaims))
            throw new InvalidDataException(
                "The exact discount continuation command is invalid.");
        // Ordinal match on the exact type string; any other value, including a different casing,
        // falls through to the reverse continuation.
        if (string.Equals(composition.Command.CommandType,
                "order.discount-applied", StringComparison.Ordinal))
            return FromKernel(PosOrderDiscountRuntimeAdapter.ExecuteApplyContinuation(
                new PosOrderDiscountApplyContinuationRuntimeRequest(
                    composition.SignedBase,
                    new PosOrderDiscountApplyCommand(
                        draft.OrderStableSyncId, draft.ExpectedOrderVersion,
                        draft.DiscountType, draft.Amount, draft.PercentValue,
                        draft.Reason),
                    composition.CanonicalLedgerOrder,
                    composition.Reduction.ChainSha256,
                    composition.HasCustomerAccountCharge),
                cancellationToken).KernelResult);
        return FromKernel(PosOrderDiscountRuntimeAdapter.ExecuteReverseContinuation(
            new PosOrderDiscountReverseContinuationRuntimeRequest(
                composition.SignedBase,
                new PosOrderDiscountReverseCommand(
                    draft.OrderStableSyncId, draft.ExpectedOrderVersion,
                    draft.DiscountSourceOperationId, draft.Reason),
                composition.CanonicalLedgerOrder,
                composition.Reduction.ChainSha256,
                composition.HasCustomerAccountCharge),
            cancellationToken).KernelResult);
    }

    /// <summary>
    /// Runs the apply or reverse path directly from the command, artifacts and lease, without a
    /// prior composition. Cancellation and InvalidDataException pass through untouched. Argument,
    /// format, invalid-operation, JSON and overflow failures are rewrapped as InvalidDataException
    /// with the original as inner exception. Any other exception type propagates as is.
    /// </summary>
    internal HybridEdgePosOrderDiscountRuntimeEvaluationV2 MapAndEvaluate(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(lease);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease);
            var draft = ParseExactCommand(command);
            var binding = CreateBinding(command);
            bool signedWindowsAreEvidence = SignedWindowsAreEvidence(lease);
            var artifacts = MapArtifacts(
                command, exactGenerations, signedWindowsAreEvidence);
            var mappedLease = MapLease(
                command, lease, signedWindowsAreEvidence);
            if (string.Equals(command.CommandType, "order.discount-applied",
                StringComparison.Ordinal))
                return FromKernel(PosOrderDiscountRuntimeAdapter.ExecuteApply(
                    new PosOrderDiscountApplyRuntimeRequest(
                        binding,
                        new PosOrderDiscountApplyCommand(
                            draft.OrderStableSyncId,
                            draft.ExpectedOrderVersion, draft.DiscountType,
                            draft.Amount, draft.PercentValue, draft.Reason),
                        artifacts, mappedLease,
                        lease.LeaseId, lease.FencingEpoch,
                        lease.ParentPrincipalLeaseId)
                    { SignedWindowsAreEvidence = signedWindowsAreEvidence },
                    cancellationToken).KernelResult);
            return FromKernel(PosOrderDiscountRuntimeAdapter.ExecuteReverse(
                new PosOrderDiscountReverseRuntimeRequest(
                    binding,
                    new PosOrderDiscountReverseCommand(
                        draft.OrderStableSyncId, draft.ExpectedOrderVersion,
                        draft.DiscountSourceOperationId, draft.Reason),
                    artifacts, mappedLease,
                    lease.LeaseId, lease.FencingEpoch,
                    lease.ParentPrincipalLeaseId)
                { SignedWindowsAreEvidence = signedWindowsAreEvidence },
                cancellationToken).KernelResult);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException or FormatException
            or InvalidOperationException or JsonException or OverflowException)
        {
            throw new InvalidDataException(
                "The discount kernel input could not be derived from exact " +
                "verified Hybrid Edge evidence.", exception);
        }
    }

    /// <summary>
    /// Copies the command identity into a kernel binding. A null ExpectedAggregateVersion fails
    /// here with InvalidDataException, before any kernel call.
    /// </summary>
    static PosOrderDiscountRuntimeBinding CreateBinding(
        HybridEdgeTypedPosCommandV2 command) =>
        new(command.CommandType, command.BusinessId, command.BranchId,
            command.NodeId, command.DeviceId, command.UserId,
            command.UserScopeSha256, command.RoleVersion,
            command.PermissionLeaseId, command.FencingEpoch,
            command.OperationId, command.IdempotencyKey, command.CreatedAtUtc,
            command.AggregateId,
            command.ExpectedAggregateVersion
                ?? throw new InvalidDataException(
                    "The discount aggregate version is missing."),
            command.BundlePins);

    /// <summary>
    /// Accepts a payload only if it round-trips byte for byte. The draft is re-serialized, together
    /// with its prior claims for contract version 2 and without them for other versions, and
    /// compared with the received bytes in fixed time. Any difference in whitespace, key order or
    /// escaping is rejected.
    /// </summary>
    static HybridEdgePosOrderDiscountCommandDraftV2 ParseExactCommand(
        HybridEdgeTypedPosCommandV2 command)
    {
        // Both buffers start empty so that the finally block has arrays to clear even if reading
        // the payload throws; they are zeroed whether parsing succeeds or fails.
        byte[] received = Array.Empty<byte>();
        byte[] normalized = Array.Empty<byte>();
        try
        {
            received = command.GetCanonicalPayloadJsonUtf8();
            if (!HybridEdgePosOrderDiscountCommandParserV2.TryParseExact(
                    command, out var draft, out var priorClaims) ||
                draft is null)
                throw new InvalidDataException(
                    "The exact discount command payload is invalid.");
            normalized = command.CommandContractVersion == 2
                ? HybridEdgePosOrderDiscountCommandParserV2.CreateCanonicalPayload(
                    draft, priorClaims)
                : HybridEdgePosOrderDiscountCommandParserV2.CreateCanonicalPayload(draft);
            if (!CryptographicOperations.FixedTimeEquals(received, normalized))
                throw new InvalidDataException(
                    "The exact discount command payload is not byte canonical.");
            return draft;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(received);
            CryptographicOperations.ZeroMemory(normalized);
        }
    }

    static System.Collections.Immutable.ImmutableArray<
        PosOrderDiscountRuntimeArtifact> MapArtifacts(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        bool signedWindowsAreEvidence)
    {
        // Counts must match first, because only pinned bundle types are looked up below; without
        // this check an extra generation in the set would go unnoticed.
        if (exactGenerations.Generations.Length != command.BundlePins.Length)
            throw new InvalidDataException(
                "The exact discount generation set is incomplete.");
        return command.BundlePins
            .Select(pin => {
                var generation = exactGenerations.Require(pin.BundleType);
                // Checks run in a fixed order and the first failure wins: pin mismatch, unverified
                // signature, issued after the command, stale at command time, then a stale limit
                // earlier than the fresh limit. The stale-at-command-time check is skipped when
                // signed windows are evidence. Example: with the command created at 10:00 and
                // StaleUntilUtc at 09:59, the result is stale; if signed windows are evidence, the
                // window rule is checked instead.
                string? violation =
                    generation.Pin != pin
                        ? "pin"
                        : !generation.IsEnvelopeSignatureVerified
                            ? "signature"
                            : generation.IssuedAtUtc > command.CreatedAtUtc
                                ? "issued_after_command"
                                : !signedWindowsAreEvidence &&
                                    generation.StaleUntilUtc <
                                        command.CreatedAtUtc
                                    ? "stale"
                                    : generation.StaleUntilUtc <
                                        generation.FreshUntilUtc
                                        ? "window" : null;
                // Time-based violations raise a dedicated exception carrying the command time, the
                // failing generation and the whole set. Structural violations become
                // InvalidDataException naming the bundle type.
                if (violation is "issued_after_command" or "stale")
                    throw HybridEdgeArtifactTemporalException.Create(
                        command.CreatedAtUtc, generation,
                        exactGenerations.Generations);
                if (violation is not null)
                    throw new InvalidDataException(
                        $"The exact discount generation metadata is not fresh " +
                        $"and pin-bound ({pin.BundleType}: {violation}).");
                // The stale limit, not the fresh limit, becomes the artifact's validity end.
                DateTimeOffset validityUntilUtc =
                    generation.StaleUntilUtc;
                return new PosOrderDiscountRuntimeArtifact(
                    generation.Pin,
                    generation.CanonicalPayloadUtf8.ToArray().ToImmutableArray(),
                    generation.Pin.PayloadSha256, generation.IssuedAtUtc,
                    validityUntilUtc, true);
            })
            .ToImmutableArray();
    }

    /// <summary>
    /// Refuses any lease that does not belong to this exact command, then copies the lease's own
    /// values into the kernel lease; the last two flags are fixed as true and false.
    /// </summary>
    static PosOrderDiscountRuntimeLease MapLease(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        bool signedWindowsAreEvidence)
    {
        // Every identity field of the command must equal the lease's, with the lease and user ids
        // formatted as "D" before the ordinal comparison. The command time must also lie in the
        // lease window. NotBeforeUtc equal to CreatedAtUtc is allowed, but ExpiresAtUtc equal to
        // CreatedAtUtc counts as expired. The expiry test is skipped when signed windows are
        // evidence.
        if (!string.Equals(command.PermissionLeaseId, lease.LeaseId.ToString("D"),
                StringComparison.Ordinal) ||
            command.FencingEpoch != lease.FencingEpoch ||
            command.BusinessId != lease.BusinessId ||
            command.BranchId != (long?)lease.BranchId ||
            !string.Equals(command.NodeId, lease.NodeId, StringComparison.Ordinal) ||
            !string.Equals(command.DeviceId, lease.LocalDeviceId, StringComparison.Ordinal) ||
            !string.Equals(command.UserId, lease.UserId.ToString("D"), StringComparison.Ordinal) ||
            !string.Equals(command.UserScopeSha256, lease.UserScopeSha256, StringComparison.Ordinal) ||
            command.RoleVersion != lease.RoleVersion ||
            !string.Equals(command.CommandType, lease.CommandType, StringComparison.Ordinal) ||
            command.Descriptor.CommandContractVersion != lease.CommandContractVersion ||
            !string.Equals(command.Descriptor.EngineVersion, lease.EngineVersion, StringComparison.Ordinal) ||
            lease.NotBeforeUtc > command.CreatedAtUtc ||
            (!signedWindowsAreEvidence && lease.ExpiresAtUtc <= command.CreatedAtUtc))
            throw new InvalidDataException(
                "The exact discount capability lease is not command-bound.");
        return new PosOrderDiscountRuntimeLease(
            lease.ScopeKey, lease.Capability, lease.Permission,
            lease.CommandType, lease.CommandContractVersion, lease.LeaseId,
            lease.FencingEpoch, lease.BusinessId,
            (long?)lease.BranchId,
            lease.NodeId, lease.LocalDeviceId, lease.CloudBridgeDeviceId,
            lease.BridgeTokenId, lease.UserId, lease.UserScopeSha256,
            lease.RoleVersion, lease.EngineVersion,
            lease.ParentPrincipalLeaseId, lease.IssuedAtUtc,
            lease.NotBeforeUtc, lease.ExpiresAtUtc, lease.TokenSha256,
            true, false);
    }

    static HybridEdgePosOrderDiscountRuntimeEvaluationV2 FromKernel(
        DraviLin.PosKernel.PosOrderDiscountResult result) =>
        new(result);
}

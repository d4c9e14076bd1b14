/*
 * Verifies a cash-movement command against its two pinned, signed bundle generations and produces
 * pre-state and result hashes as kernel evidence. The first generation is a bootstrap snapshot
 * that supplies the policy, and the second is a cash-shift lifecycle snapshot. The command,
 * payload, lease and snapshot scope must all agree before the kernel adapter runs. When a live
 * cash-shift resolver is configured, the live open shift is also compared with the payload.
 * EvaluateCurrentAsync is the intake path: it can advance the command to the live shift version,
 * then caches its exact evaluation per generation set, and TakeValidatedSideEffectEvaluationAsync
 * consumes that cached entry once. Most validation failures surface as InvalidDataException.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Evaluates cloud-signed pre-state/result evidence for a cash movement on an exact open cash shift.
/// </summary>
internal sealed class HybridEdgePosCashMovementKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    /// <summary>
    /// The resolver is optional. Without it, EvaluateCurrentAsync refuses every command, and
    /// EvaluateExactAsync skips the live comparison and applies the snapshot's own active-shift
    /// checks instead.
    /// </summary>
    public HybridEdgePosCashMovementKernelEvidenceEvaluatorV2(
        HybridEdgeCurrentCashShiftStateResolver? currentCashShiftResolver = null)
    {
        _currentCashShiftResolver = currentCashShiftResolver;
        _transactionalEvaluations = new();
    }

    /// <summary>
    /// Runs in two passes inside the caller's transaction. A tolerant pass checks the payload
    /// against the live shift and may rebind the command to a newer shift version. An exact pass
    /// then evaluates the result, and the outcome is cached for the later side-effect step.
    /// </summary>
    internal async ValueTask<HybridEdgeCurrentCommandEvaluation> EvaluateCurrentAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        CancellationToken cancellationToken)
    {
        if (_currentCashShiftResolver is null)
        {
            throw InvalidEvidence();
        }

        // Index 1 of RequiredBundleTypes is the lifecycle snapshot; EvaluateExactAsync reads index
        // 0 as the bootstrap bundle.
        HybridEdgePosCommandDescriptorV2 descriptor = RequireDescriptor(command);
        HybridEdgeCommandJournalV2ExactGeneration snapshot = RequireGeneration(
            command,
            generations,
            descriptor.RequiredBundleTypes[1]);
        // These canonical bytes are wiped in the outer finally, whether parsing and validation
        // succeed or throw.
        byte[] payloadJson = command.GetCanonicalPayloadJsonUtf8();
        HybridEdgePosCashMovementExactEvaluationV2 exact;
        try
        {
            HybridEdgePosCashMovementPayloadV1 payload =
                HybridEdgePosCashMovementPayloadV1.Parse(payloadJson);
            RequireCommandBinding(command, payload);
            PosCashShiftLifecycleSnapshotPayloadV1 signed =
                PosCashShiftLifecycleSnapshotPayloadV1Validator.ParseAndValidate(
                    snapshot.CanonicalPayloadUtf8,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion);
            // Protected local state is allowed here, so the snapshot's active-shift checks are
            // skipped and the live resolver result is checked instead.
            RequireSnapshotBinding(command, lease, snapshot, payload, signed, allowProtectedLocalState: true);
            PosCashShiftStateSnapshot? current = await _currentCashShiftResolver.ResolveLifecycleAsync(
                command,
                signed,
                cancellationToken,
                connection,
                transaction,
                isExisting: false).ConfigureAwait(false);
            // Only a live version older than expected is rejected; a newer one is accepted and
            // rebound below. Example: with an expected version of 5, a live version of 4 is
            // rejected, 5 passes unchanged and 7 is rebound. This rejection passes false, whereas
            // the kernel rejection further down passes whether the kernel asked for online
            // handling.
            if (current is null || !current.IsOpen ||
                current.CashShiftStableSyncId != payload.CashShiftStableSyncId ||
                current.RegisterStableSyncId != payload.RegisterStableSyncId ||
                current.Version < payload.ExpectedCashShiftVersion)
            {
                throw new HybridEdgeCurrentCommandRejectedException(
                    false,
                    "edge_pos_cash_movement_kernel_rejected");
            }

            // Rebinding both the payload and the command's ExpectedAggregateVersion keeps
            // RequireCommandBinding and the strict version equality in EvaluateExactAsync
            // satisfied. For example, a command expecting 5 against live 7 continues as a new
            // command instance carrying 7.
            if (current.Version > payload.ExpectedCashShiftVersion)
            {
                // The operation stays the same; only its expected cash-shift version is advanced
                // to the current one before the exact evaluation below.
                byte[] boundPayload = (payload with
                {
                    ExpectedCashShiftVersion = current.Version,
                }).CreateCanonicalPayload();
                try
                {
                    command = HybridEdgeTypedPosCommandV2.Create(
                        descriptor,
                        command.OperationId,
                        command.IdempotencyKey,
                        command.BusinessId,
                        command.BranchId,
                        command.NodeId,
                        command.DeviceId,
                        command.UserId,
                        command.UserScopeSha256,
                        command.RoleVersion,
                        command.PermissionLeaseId,
                        command.FencingEpoch,
                        command.CreatedAtUtc,
                        command.AggregateId,
                        current.Version,
                        boundPayload,
                        command.BundlePins);
                }
                finally
                {
                    // The temporary canonical payload is wiped after Create returns or throws.
                    CryptographicOperations.ZeroMemory(boundPayload);
                }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadJson);
        }

        // The exact pass re-parses the possibly rebuilt command and queries the resolver again on
        // the same connection and transaction, so both reads see the same transactional state.
        exact = await EvaluateExactAsync(
            command,
            generations,
            lease,
            cancellationToken,
            connection,
            transaction,
            isExisting: false).ConfigureAwait(false);
        // The kernel disposition is turned into a rejection code through the intake service's
        // mapping, so callers receive a rejection rather than an InvalidDataException.
        if (exact.KernelResult.Disposition != PosCashMovementDisposition.Accepted)
        {
            throw new HybridEdgeCurrentCommandRejectedException(
                exact.KernelResult.Disposition == PosCashMovementDisposition.RequiresOnline,
                HybridEdgePosCashMovementCommandIntakeServiceV2
                    .MapKernelDisposition(exact.KernelResult.Disposition));
        }

        // The table is keyed by the generation-set instance and holds it weakly, so an entry lives
        // only while that set object is referenced. ConditionalWeakTable.Add throws if the same
        // set is already present, for example after a second call without a take in between. The
        // returned command may be the rebound instance, and the take step compares against it by
        // reference.
        _transactionalEvaluations.Add(
            generations,
            new TransactionalEvaluation(transaction, command, lease, exact));
        return new HybridEdgeCurrentCommandEvaluation(command, exact.Evidence);
    }

    /// <summary>
    /// Consumes the evaluation cached by EvaluateCurrentAsync for this generation set, or evaluates
    /// it again when no matching cached entry exists.
    /// </summary>
    internal ValueTask<HybridEdgePosCashMovementExactEvaluationV2> TakeValidatedSideEffectEvaluationAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_transactionalEvaluations.TryGetValue(generations, out TransactionalEvaluation? cached))
        {
            // The entry is removed before the reference checks, so a mismatched or stale
            // evaluation can never be taken later.
            _transactionalEvaluations.Remove(generations);
            // Reuse needs the very same connection, transaction, command and lease objects that
            // produced the evaluation; equal but distinct instances fall through to a fresh
            // evaluation.
            if (ReferenceEquals(transaction.Connection, connection) &&
                ReferenceEquals(cached.Transaction, transaction) &&
                ReferenceEquals(cached.Command, command) &&
                ReferenceEquals(cached.Lease, lease))
            {
                return ValueTask.FromResult(cached.Evaluation);
            }
        }

        // The fresh evaluation applies the strict live-version equality, so a command that was
        // never rebound fails here if the shift has moved on.
        return EvaluateExactAsync(
            command,
            generations,
            lease,
            cancellationToken,
            connection,
            transaction,
            isExisting: false);
    }

    /// <summary>
    /// The interface path passes no connection or transaction, so a configured resolver receives
    /// nulls for both.
    /// </summary>
    public ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return EvaluateEvidenceAsync(command, exactGenerations, offlineLeaseBinding, cancellationToken);
    }

    internal async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateEvidenceAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken,
        Microsoft.Data.Sqlite.SqliteConnection? connection = null,
        Microsoft.Data.Sqlite.SqliteTransaction? transaction = null,
        bool isExisting = false)
    {
        HybridEdgePosCashMovementExactEvaluationV2 exact = await EvaluateExactAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken,
            connection,
            transaction,
            isExisting).ConfigureAwait(false);
        // Any non-accepted kernel disposition counts as missing evidence here, not as a command
        // rejection.
        if (exact.KernelResult.Disposition != PosCashMovementDisposition.Accepted)
        {
            throw InvalidEvidence();
        }

        return exact.Evidence;
    }

    /// <summary>
    /// Core evaluation shared by every entry point. Known validation and parsing failures are
    /// normalised into InvalidDataException, and the payload buffer is wiped on every exit.
    /// </summary>
    internal async ValueTask<HybridEdgePosCashMovementExactEvaluationV2> EvaluateExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken,
        Microsoft.Data.Sqlite.SqliteConnection? connection = null,
        Microsoft.Data.Sqlite.SqliteTransaction? transaction = null,
        bool isExisting = false)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            HybridEdgePosCommandDescriptorV2 descriptor = RequireDescriptor(command);
            // Exactly two pins and two generations are required, one each for the bootstrap bundle
            // and the lifecycle snapshot.
            if (command.BundlePins.Length != 2 || exactGenerations.Generations.Length != 2)
            {
                throw InvalidEvidence();
            }

            HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration = RequireGeneration(
                command,
                exactGenerations,
                descriptor.RequiredBundleTypes[0]);
            HybridEdgeCommandJournalV2ExactGeneration snapshotGeneration = RequireGeneration(
                command,
                exactGenerations,
                descriptor.RequiredBundleTypes[1]);
            byte[] payloadBytes = command.GetCanonicalPayloadJsonUtf8();
            try
            {
                HybridEdgePosCashMovementPayloadV1 payload =
                    HybridEdgePosCashMovementPayloadV1.Parse(payloadBytes);
                RequireCommandBinding(command, payload);
                // The bootstrap payload is mapped against the pin's digest, which
                // RequireGeneration has just recomputed; its Policy feeds the kernel execution
                // context.
                PosBootstrapKernelSnapshot bootstrap =
                    PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                        bootstrapGeneration.CanonicalPayloadUtf8,
                        bootstrapGeneration.Pin.PayloadSha256,
                        command.BusinessId,
                        command.UserScopeSha256,
                        command.RoleVersion);
                PosCashShiftLifecycleSnapshotPayloadV1 signed =
                    PosCashShiftLifecycleSnapshotPayloadV1Validator.ParseAndValidate(
                        snapshotGeneration.CanonicalPayloadUtf8,
                        command.BusinessId,
                        command.UserScopeSha256,
                        command.RoleVersion);
                // Active-shift checks on the signed snapshot are relaxed only when a live resolver
                // can replace them.
                RequireSnapshotBinding(
                    command,
                    offlineLeaseBinding,
                    snapshotGeneration,
                    payload,
                    signed,
                    allowProtectedLocalState: _currentCashShiftResolver is not null);
                // Stays null when no resolver is configured, and the kernel then evaluates from
                // the signed snapshot alone.
                PosCashShiftStateSnapshot? current = null;
                if (_currentCashShiftResolver is not null)
                {
                    PosCashShiftStateSnapshot live =
                        await _currentCashShiftResolver.ResolveLifecycleAsync(
                        command,
                        signed,
                        cancellationToken,
                        connection,
                        transaction,
                        isExisting).ConfigureAwait(false)
                        ?? throw InvalidEvidence();
                    // Unlike the tolerant check in EvaluateCurrentAsync, the version must match
                    // exactly, so a command has to be rebound before it reaches this point.
                    if (!live.IsOpen ||
                        live.Version != payload.ExpectedCashShiftVersion ||
                        live.CashShiftStableSyncId != payload.CashShiftStableSyncId ||
                        live.RegisterStableSyncId != payload.RegisterStableSyncId)
                    {
                        throw InvalidEvidence();
                    }

                    current = live;
                }

                // BranchId is passed as null, which matches RequireDescriptor and
                // RequireSnapshotBinding rejecting any branch-scoped command or snapshot.
                PosCashMovementResult result =
                    PosCashMovementRuntimeAdapter.Evaluate(
                        new PosKernelExecutionContext(
                            command.BusinessId,
                            BranchId: null,
                            command.NodeId,
                            command.DeviceId,
                            command.UserId,
                            descriptor.EngineVersion,
                            "cash-movement-v1",
                            "cash-movement-snapshot-v1",
                            command.OperationId,
                            command.IdempotencyKey,
                            command.CreatedAtUtc,
                            bootstrap.Policy,
                            command.UserScopeSha256,
                            command.RoleVersion),
                        payload,
                        signed,
                        offlineLeaseBinding.LeaseId,
                        offlineLeaseBinding.FencingEpoch,
                        current);
                // Both kernel hashes must be 64 lowercase hex characters, or no evidence is
                // produced.
                if (!IsSha(result.PreStateSha256) || !IsSha(result.ResultSha256))
                {
                    throw InvalidEvidence();
                }

                return new HybridEdgePosCashMovementExactEvaluationV2(
                    new HybridEdgeCommandKernelEvidenceV2(
                        result.PreStateSha256,
                        result.ResultSha256),
                    result);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payloadBytes);
            }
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
            exception is ArgumentException or InvalidOperationException or
            JsonException or OverflowException or PosBootstrapKernelSnapshotMappingException)
        {
            throw new InvalidDataException(
                "The cash-movement kernel evidence is invalid.",
                exception);
        }
    }

    /// <summary>
    /// Resolves the single registered cash-movement descriptor and requires the command to carry
    /// that exact instance, contract version 1, the cash-shift aggregate type and no branch id.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 RequireDescriptor(HybridEdgeTypedPosCommandV2 command)
    {
        HybridEdgePosCommandDescriptorV2 descriptor = HybridEdgePosCommandRegistryV2.Require(
            "cash-movement.created",
            1,
            "pos-cash-movement-kernel-v1");
        if (!ReferenceEquals(command.Descriptor, descriptor) ||
            command.CommandType != descriptor.CommandType ||
            command.CommandContractVersion != 1 ||
            command.EngineVersion != descriptor.EngineVersion ||
            command.AggregateType != "cash-shift" ||
            command.BranchId.HasValue)
        {
            throw InvalidEvidence();
        }

        return descriptor;
    }

    /// <summary>
    /// Selects the generation for one bundle type and ties it to the command. Single throws when
    /// the command has zero or several pins of that type. The command's pin must equal the
    /// generation's pin, the envelope signature must be verified, and the recomputed payload hash
    /// must match the pin.
    /// </summary>
    private static HybridEdgeCommandJournalV2ExactGeneration RequireGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        string bundleType)
    {
        HybridEdgeCommandJournalV2ExactGeneration generation = generations.Require(bundleType);
        HybridEdgeCommandDispatchBundlePinV2 commandPin = command.BundlePins.Single(
            candidate => candidate.BundleType == bundleType);
        // The hash comparison runs in fixed time over the decoded bytes, and only after both
        // strings pass the lowercase-hex format check.
        if (!Equals(commandPin, generation.Pin) ||
            !generation.IsEnvelopeSignatureVerified ||
            !FixedSha(Sha(generation.CanonicalPayloadUtf8.Span), commandPin.PayloadSha256))
        {
            throw InvalidEvidence();
        }

        return generation;
    }

    private static void RequireCommandBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosCashMovementPayloadV1 payload)
    {
        // Operation id, aggregate id and expected aggregate version must each equal their payload
        // counterparts.
        if (command.OperationId != payload.SourceOperationId ||
            command.AggregateId != payload.CashShiftStableSyncId ||
            command.ExpectedAggregateVersion != payload.ExpectedCashShiftVersion)
        {
            throw InvalidEvidence();
        }
    }

    private static void RequireSnapshotBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        HybridEdgeCommandJournalV2ExactGeneration generation,
        HybridEdgePosCashMovementPayloadV1 payload,
        PosCashShiftLifecycleSnapshotPayloadV1 snapshot,
        bool allowProtectedLocalState = false)
    {
        // The snapshot scope must match the command's identity. Lease ids are compared in GUID "D"
        // format, the lease and snapshot authority must share the command's lease id and fencing
        // epoch, and the register id and epoch must match the payload. The snapshot's capture time
        // must equal the generation's issue time, and the command cannot predate that capture.
        if (snapshot.Scope.BusinessId != command.BusinessId ||
            snapshot.Scope.BranchId.HasValue ||
            snapshot.Scope.NodeId != command.NodeId ||
            snapshot.Scope.LocalDeviceId != command.DeviceId ||
            snapshot.Scope.UserId != command.UserId ||
            snapshot.Scope.UserScopeSha256 != command.UserScopeSha256 ||
            snapshot.Scope.RoleVersion != command.RoleVersion ||
            snapshot.Scope.CloudBridgeDeviceId != lease.CloudBridgeDeviceId.ToString("D") ||
            snapshot.Scope.BridgeTokenId != lease.BridgeTokenId.ToString("D") ||
            lease.LeaseId != command.PermissionLeaseId ||
            lease.FencingEpoch != command.FencingEpoch ||
            !HasExactRequiredUserPermissions(command.Descriptor, lease) ||
            snapshot.Authority.LeaseId != lease.LeaseId ||
            snapshot.Authority.FencingEpoch != lease.FencingEpoch ||
            snapshot.Register.RegisterStableSyncId != payload.RegisterStableSyncId ||
            snapshot.Register.RegisterEpoch != payload.RegisterEpoch ||
            (!allowProtectedLocalState &&
             (snapshot.ActiveShift?.CashShiftStableSyncId != payload.CashShiftStableSyncId ||
              snapshot.ActiveShift?.Version > payload.ExpectedCashShiftVersion)) ||
            snapshot.CapturedAtUtc != generation.IssuedAtUtc ||
            command.CreatedAtUtc < snapshot.CapturedAtUtc)
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Requires the lease's permission list to equal, in order and ordinally, the list the
    /// descriptor demands, and requires its stored hash to equal the recomputed one. The listed
    /// exceptions count as a mismatch rather than propagating.
    /// </summary>
    private static bool HasExactRequiredUserPermissions(
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeOfflineCapabilityLeaseBinding lease)
    {
        try
        {
            ImmutableArray<string> expected = HybridEdgeRequiredUserPermissionsV2.RequireExact(
                descriptor,
                lease.RequiredUserPermissions,
                false);
            return expected.SequenceEqual(lease.RequiredUserPermissions, StringComparer.Ordinal) &&
                HybridEdgeRequiredUserPermissionsV2.ComputeSha256(expected) == lease.RequiredUserPermissionsSha256;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns lowercase hex, the only form IsSha and FixedSha accept.
    /// </summary>
    private static string Sha(ReadOnlySpan<byte> value) =>
        Convert.ToHexStringLower(SHA256.HashData(value));

    /// <summary>
    /// Uppercase or malformed input returns false instead of throwing, because IsSha is checked
    /// before the hex decode.
    /// </summary>
    private static bool FixedSha(string left, string right)
    {
        return IsSha(left) && IsSha(right) &&
            CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(left),
                Convert.FromHexString(right));
    }

    /// <summary>
    /// Accepts exactly 64 characters drawn from 0-9 and a-f.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// One shared message, so callers cannot tell which binding check failed.
    /// </summary>
    private static InvalidDataException InvalidEvidence() =>
        new("The exact cash-movement kernel evidence is unavailable.");
    /// <summary>
    /// Holds the exact objects whose references TakeValidatedSideEffectEvaluationAsync compares
    /// before reusing the cached evaluation.
    /// </summary>
    private sealed record TransactionalEvaluation(
        Microsoft.Data.Sqlite.SqliteTransaction Transaction,
        HybridEdgeTypedPosCommandV2 Command,
        HybridEdgeOfflineCapabilityLeaseBinding Lease,
        HybridEdgePosCashMovementExactEvaluationV2 Evaluation);

    private readonly HybridEdgeCurrentCashShiftStateResolver? _currentCashShiftResolver;
    /// <summary>
    /// Weak keys let a cached evaluation disappear along with its generation set if the take step
    /// never runs.
    /// </summary>
    private readonly ConditionalWeakTable<
        HybridEdgeCommandJournalV2ExactGenerationSet,
        TransactionalEvaluation> _transactionalEvaluations;
}

/*
 * Checks a cash-shift open or close command against two pinned, signature-verified bundle
 * generations, a state bundle and a lifecycle snapshot, and runs the POS cash-shift lifecycle
 * kernel to get pre-state and result hashes as journal evidence. EvaluateAsync goes through
 * EvaluateEvidenceAsync, which accepts only an Accepted kernel disposition, into
 * EvaluateExactAsync. That method ties command, payload, lease and snapshot to each other. It may
 * replace the snapshot's active shift with one from the optional resolver, builds and hashes a
 * kernel snapshot, and evaluates it. Expected failure kinds all leave as InvalidDataException.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosCashShiftLifecycleKernelEvidenceEvaluatorV2 :
    IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    /// <summary>
    /// Optional. When null, no approval proof is looked up, so HasVerifiedSecondApproval returns
    /// false and the snapshot's own threshold reaches the kernel.
    /// </summary>
    private readonly HybridEdgeCashShiftSecondApprovalService? _secondApprovalService;
    /// <summary>
    /// Optional. When null, the current shift is always the decoded snapshot's active shift, for
    /// both Open and Close.
    /// </summary>
    private readonly HybridEdgeCurrentCashShiftStateResolver? _currentCashShiftResolver;

    public HybridEdgePosCashShiftLifecycleKernelEvidenceEvaluatorV2(
        HybridEdgeCashShiftSecondApprovalService? secondApprovalService = null,
        HybridEdgeCurrentCashShiftStateResolver? currentCashShiftResolver = null)
    {
        _secondApprovalService = secondApprovalService;
        _currentCashShiftResolver = currentCashShiftResolver;
    }

    /// <summary>
    /// Interface entry point. It passes no connection, transaction or isExisting flag, so resolver
    /// calls made from here get null and false for them.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken) =>
        await EvaluateEvidenceAsync(
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Turns a full evaluation into plain evidence. Callers that need the resolver to read inside
    /// an existing SQLite transaction pass connection and transaction here, and they flow unchanged
    /// to the resolver.
    /// </summary>
    internal async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateEvidenceAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken,
        SqliteConnection? connection = null,
        SqliteTransaction? transaction = null,
        bool isExisting = false)
    {
        var evaluation = await EvaluateExactAsync(
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken,
                connection,
                transaction,
                isExisting).ConfigureAwait(false);
        // Any disposition other than Accepted is reported as missing evidence, so only accepted
        // lifecycle transitions produce journal hashes.
        if (evaluation.KernelResult.Disposition != PosCashShiftLifecycleDisposition.Accepted)
        {
            throw InvalidEvidence();
        }

        return evaluation.Evidence;
    }

    /// <summary>
    /// Returns the kernel result whatever its disposition, so callers can inspect rejections;
    /// EvaluateEvidenceAsync is the variant that insists on acceptance.
    /// </summary>
    internal async ValueTask<HybridEdgePosCashShiftLifecycleExactEvaluationV2> EvaluateExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken,
        SqliteConnection? connection = null,
        SqliteTransaction? transaction = null,
        bool isExisting = false)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        // Cancellation is checked once before any parsing; later awaits pass the token on to the
        // services.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var descriptor = RequireDescriptor(command);
            // Exactly two pins and two generations are required. The first required bundle type is
            // then used as the state bundle and the second as the lifecycle snapshot.
            if (command.BundlePins.Length != 2 || exactGenerations.Generations.Length != 2)
            {
                throw InvalidEvidence();
            }

            var state = RequireGeneration(
                command,
                exactGenerations,
                descriptor.RequiredBundleTypes[0]);
            var snapshot = RequireGeneration(
                command,
                exactGenerations,
                descriptor.RequiredBundleTypes[1]);
            // These bytes are zeroed in the finally block below once parsing and evaluation
            // finish, on success or failure.
            var payloadBytes = command.GetCanonicalPayloadJsonUtf8();
            try
            {
                var payload = HybridEdgePosCashShiftLifecyclePayloadV1.Parse(payloadBytes);
                // Payload source operation, shift id and expected version must match the command
                // envelope before anything else reads the payload.
                RequireCommandBinding(command, payload);
                // The proof is only fetched here; it counts only if HasVerifiedSecondApproval
                // later matches it against payload and snapshot.
                var secondApprovalProof = _secondApprovalService is null
                    ? null
                    : await _secondApprovalService
                        .FindForCommandAsync(command, payload, cancellationToken)
                        .ConfigureAwait(false);
                // The pin digest passed here was already compared with the hash of these same
                // bytes in RequireGeneration. Only the resulting Policy is used, in the kernel
                // execution context.
                var preState = PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                    state.CanonicalPayloadUtf8,
                    state.Pin.PayloadSha256,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion);
                var decodedSnapshot = PosCashShiftLifecycleSnapshotPayloadV1Validator.ParseAndValidate(
                    snapshot.CanonicalPayloadUtf8,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion);
                RequireSnapshotBinding(
                    command,
                    offlineLeaseBinding,
                    snapshot,
                    payload,
                    decodedSnapshot);
                // Lease id and fencing epoch come from the binding, which RequireSnapshotBinding
                // has just matched to both the command and the snapshot authority.
                var kernelCommand = new PosCashShiftLifecycleCommand(
                    MapOperation(payload.Operation),
                    payload.CashShiftStableSyncId,
                    payload.ExpectedCashShiftVersion,
                    payload.RegisterStableSyncId,
                    payload.RegisterEpoch,
                    payload.OpeningAmount,
                    payload.ActualClosingAmount,
                    payload.CurrencyCode,
                    offlineLeaseBinding.LeaseId,
                    offlineLeaseBinding.FencingEpoch);
                // Starting point for the current shift; the branches below may replace it with a
                // resolver result.
                var currentShift = MapState(decodedSnapshot.ActiveShift);
                // For Close, the resolver is consulted only when the snapshot reports a single
                // trusted view: no multiple active shifts and no untrusted cash-movement history.
                // Otherwise the snapshot's active shift is used as is.
                if (payload.Operation == "Close"
                    && _currentCashShiftResolver is not null
                    && !decodedSnapshot.HasMultipleActiveShifts
                    && !decodedSnapshot.HasUntrustedCashMovementHistory)
                {
                    currentShift = await _currentCashShiftResolver.ResolveLifecycleAsync(
                        command,
                        decodedSnapshot,
                        cancellationToken,
                        connection,
                        transaction,
                        isExisting).ConfigureAwait(false);
                }
                else if (payload.Operation == "Open"
                         && payload.RegisterOpenPermitId is not null
                         && decodedSnapshot.ActiveShift is not null
                         && _currentCashShiftResolver is not null
                         && !decodedSnapshot.HasMultipleActiveShifts
                         && !decodedSnapshot.HasUntrustedCashMovementHistory)
                {
                    // For an Open that carries a register-open permit while the snapshot still
                    // shows an active shift, the resolver looks up the predecessor shift. Unlike
                    // the Close path, isExisting is not passed.
                    currentShift = await _currentCashShiftResolver.ResolveRegisterOpenPredecessorAsync(
                        command,
                        decodedSnapshot,
                        cancellationToken,
                        connection,
                        transaction).ConfigureAwait(false);
                    // A predecessor the resolver reports as closed is dropped, so the kernel sees
                    // no current shift for this Open; a null result stays null.
                    if (currentShift is { IsOpen: false })
                    {
                        currentShift = null;
                    }
                }
                // Uses the possibly resolved current shift, so the variance test compares against
                // the resolver's expected closing amount when one was found.
                var secondApprovalVerified = HasVerifiedSecondApproval(
                    payload,
                    decodedSnapshot,
                    currentShift,
                    secondApprovalProof);
                // A verified approval raises the threshold handed to the kernel to 9999999.99 in
                // place of the snapshot's threshold. A variance that needed approval then stays
                // below the kernel's limit.
                var effectiveSecondApprovalThreshold = secondApprovalVerified
                    ? 9999999.99m
                    : decodedSnapshot.SecondApprovalThreshold;
                // The hash field starts empty and is filled below. The target-shift slot holds the
                // current shift only when its id equals the payload's id under ordinal comparison;
                // for example, a command for shift "A" while "B" is current gets null there.
                var kernelSnapshot = new PosCashShiftLifecycleSnapshot(
                    string.Empty,
                    new PosCashShiftRegisterSnapshot(
                        decodedSnapshot.Register.RegisterStableSyncId,
                        decodedSnapshot.Scope.BusinessId,
                        null,
                        decodedSnapshot.Scope.NodeId,
                        decodedSnapshot.Scope.LocalDeviceId,
                        decodedSnapshot.Scope.UserId,
                        decodedSnapshot.Register.CurrencyCode,
                        decodedSnapshot.Register.IsActive,
                        decodedSnapshot.Register.RegisterEpoch,
                        decodedSnapshot.Register.IssuedAtUtc,
                        decodedSnapshot.Register.ExpiresAtUtc),
                    new PosCashShiftAuthorizationLeaseSnapshot(
                        decodedSnapshot.Authority.SnapshotSha256,
                        decodedSnapshot.Authority.LeaseId,
                        decodedSnapshot.Scope.BusinessId,
                        null,
                        decodedSnapshot.Scope.NodeId,
                        decodedSnapshot.Scope.LocalDeviceId,
                        decodedSnapshot.Scope.UserId,
                        decodedSnapshot.Authority.RequiredPermission,
                        decodedSnapshot.Authority.Capability,
                        decodedSnapshot.Authority.CommandType,
                        decodedSnapshot.Authority.EngineVersion,
                        decodedSnapshot.Authority.IsRevoked,
                        decodedSnapshot.Authority.FencingEpoch,
                        decodedSnapshot.Authority.MinimumValidFencingEpoch,
                        decodedSnapshot.Authority.IssuedAtUtc,
                        decodedSnapshot.Authority.NotBeforeUtc,
                        decodedSnapshot.Authority.ExpiresAtUtc),
                    currentShift,
                    currentShift is not null
                    && string.Equals(
                        currentShift.CashShiftStableSyncId,
                        payload.CashShiftStableSyncId,
                        StringComparison.Ordinal)
                        ? currentShift
                        : null,
                    decodedSnapshot.HasMultipleActiveShifts,
                    decodedSnapshot.HasUntrustedCashMovementHistory,
                    false,
                    effectiveSecondApprovalThreshold);
                // The hash is computed over the record while its hash field is still empty, and a
                // copy carrying the hash is made with `with`. kernelSnapshot itself keeps the
                // empty field.
                var normalizedSnapshot = kernelSnapshot with
                {
                    SnapshotSha256 = PosCashShiftLifecycleKernel.ComputeNormalizedSnapshotSha256(kernelSnapshot)
                };
                // Contract and snapshot schema ids are fixed literals here, while engine version
                // comes from the descriptor and identity fields from the command.
                var result = PosCashShiftLifecycleKernel.Evaluate(
                    new PosKernelExecutionContext(
                        command.BusinessId,
                        null,
                        command.NodeId,
                        command.DeviceId,
                        command.UserId,
                        descriptor.EngineVersion,
                        "cash-shift-lifecycle-v1",
                        "cash-shift-lifecycle-snapshot-v1",
                        command.OperationId,
                        command.IdempotencyKey,
                        command.CreatedAtUtc,
                        preState.Policy,
                        command.UserScopeSha256,
                        command.RoleVersion),
                    kernelCommand,
                    normalizedSnapshot);
                // Both kernel hashes must be 64 lowercase hex characters; a null, short or
                // uppercase value is treated as missing evidence.
                if (!IsSha(result.PreStateSha256) || !IsSha(result.ResultSha256))
                {
                    throw InvalidEvidence();
                }

                // The snapshot's capture time is exported as a verified business-wide absence only
                // when it shows no active shift and neither flag is set; otherwise the property is
                // null.
                var exportedVerifiedAbsentAtUtc = decodedSnapshot.ActiveShift is null
                    && !decodedSnapshot.HasMultipleActiveShifts
                    && !decodedSnapshot.HasUntrustedCashMovementHistory
                        ? decodedSnapshot.CapturedAtUtc
                        : (DateTimeOffset?)null;
                return new HybridEdgePosCashShiftLifecycleExactEvaluationV2(
                    new HybridEdgeCommandKernelEvidenceV2(result.PreStateSha256, result.ResultSha256),
                    result)
                {
                    VerifiedBusinessWideAbsentAtUtc = exportedVerifiedAbsentAtUtc
                };
            }
            finally
            {
                // Runs on every exit from the inner block, including exceptions thrown after
                // parsing.
                CryptographicOperations.ZeroMemory(payloadBytes);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unwrapped, so callers can tell it apart from bad
            // evidence.
            throw;
        }
        catch (InvalidDataException)
        {
            // InvalidDataException from InvalidEvidence or from inner helpers passes through as
            // is, without a second wrapping.
            throw;
        }
        catch (Exception ex) when (
            ex is ArgumentException || ex is InvalidOperationException
            || ex is JsonException
            || ex is OverflowException
            || ex is PosBootstrapKernelSnapshotMappingException
            || ex is HybridEdgeBundleClockUnavailableException)
        {
            // Only the listed exception kinds are converted; the original becomes the inner
            // exception. Any other exception type propagates unchanged.
            throw new InvalidDataException(
                "The cash-shift lifecycle evidence is invalid.",
                ex);
        }
    }

    /// <summary>
    /// Looks up the registered descriptor for the lifecycle command at the command's contract
    /// version. It then requires the command to hold that same descriptor instance, version 2,
    /// aggregate type "cash-shift" and no branch.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 RequireDescriptor(
        HybridEdgeTypedPosCommandV2 command)
    {
        var descriptor = HybridEdgePosCommandRegistryV2.Require(
            "cash-shift.lifecycle",
            command.CommandContractVersion,
            "pos-cash-shift-lifecycle-kernel-v1");
        if (!ReferenceEquals(command.Descriptor, descriptor)
            || command.CommandType != descriptor.CommandType
            || command.CommandContractVersion != 2
            || command.EngineVersion != descriptor.EngineVersion
            || command.AggregateType != "cash-shift"
            || command.BranchId is not null)
        {
            throw InvalidEvidence();
        }

        return descriptor;
    }

    /// <summary>
    /// Returns the verified generation for one bundle type. Single throws InvalidOperationException
    /// when zero or several pins share the type, and the outer catch turns that into
    /// InvalidDataException.
    /// </summary>
    private static HybridEdgeCommandJournalV2ExactGeneration RequireGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        string bundleType)
    {
        var generation = generations.Require(bundleType);
        var pin = command.BundlePins.Single(candidate => string.Equals(
            candidate.BundleType,
            bundleType,
            StringComparison.Ordinal));
        // The pin must equal the generation's pin, the envelope signature must be verified, and
        // the SHA-256 of the payload bytes must equal the pinned digest in fixed time.
        if (!Equals(pin, generation.Pin)
            || !generation.IsEnvelopeSignatureVerified
            || !FixedSha(
                Sha(generation.CanonicalPayloadUtf8.Span),
                pin.PayloadSha256))
        {
            throw InvalidEvidence();
        }

        return generation;
    }

    /// <summary>
    /// Keeps the payload from naming a different operation, shift or expected version than the
    /// journaled command.
    /// </summary>
    private static void RequireCommandBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosCashShiftLifecyclePayloadV1 payload)
    {
        if (command.OperationId != payload.SourceOperationId
            || command.AggregateId != payload.CashShiftStableSyncId
            || command.ExpectedAggregateVersion != payload.ExpectedCashShiftVersion)
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Builds an equality chain: snapshot scope matches the command identity, and the command's
    /// lease id and epoch match the binding. The binding matches the snapshot authority, and
    /// register id and epoch match the payload.
    /// </summary>
    private static void RequireSnapshotBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        HybridEdgeCommandJournalV2ExactGeneration generation,
        HybridEdgePosCashShiftLifecyclePayloadV1 payload,
        PosCashShiftLifecycleSnapshotPayloadV1 snapshot)
    {
        if (snapshot.Scope.BusinessId != command.BusinessId
            || snapshot.Scope.BranchId is not null
            || snapshot.Scope.NodeId != command.NodeId
            || snapshot.Scope.LocalDeviceId != command.DeviceId
            || snapshot.Scope.UserId != command.UserId
            || snapshot.Scope.UserScopeSha256 != command.UserScopeSha256
            || snapshot.Scope.RoleVersion != command.RoleVersion
            || snapshot.Scope.CloudBridgeDeviceId != lease.CloudBridgeDeviceId.ToString("D")
            || snapshot.Scope.BridgeTokenId != lease.BridgeTokenId.ToString("D")
            || lease.LeaseId != command.PermissionLeaseId
            || lease.FencingEpoch != command.FencingEpoch
            || !HasExactRequiredUserPermissions(command.Descriptor, lease)
            || snapshot.Authority.LeaseId != lease.LeaseId
            || snapshot.Authority.FencingEpoch != lease.FencingEpoch
            || snapshot.Register.RegisterStableSyncId != payload.RegisterStableSyncId
            || snapshot.Register.RegisterEpoch != payload.RegisterEpoch
            || snapshot.CapturedAtUtc != generation.IssuedAtUtc
            || command.CreatedAtUtc < snapshot.CapturedAtUtc)
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Returns false rather than throwing. The lease's permission list must equal the exact set in
    /// the same order, and its stored hash must match the hash of that set.
    /// </summary>
    private static bool HasExactRequiredUserPermissions(
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeOfflineCapabilityLeaseBinding lease)
    {
        try
        {
            var exact = HybridEdgeRequiredUserPermissionsV2.RequireExact(
                descriptor,
                lease.RequiredUserPermissions,
                allowDescriptorDefault: true);
            return exact.SequenceEqual(
                       lease.RequiredUserPermissions,
                       StringComparer.Ordinal)
                && string.Equals(
                    HybridEdgeRequiredUserPermissionsV2.ComputeSha256(exact),
                    lease.RequiredUserPermissionsSha256,
                    StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is ArgumentException
            or InvalidDataException
            or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only the exact strings "Open" and "Close" are accepted; any other casing or value is
    /// rejected as invalid evidence.
    /// </summary>
    private static PosCashShiftLifecycleOperation MapOperation(string value) => value switch
    {
        "Open" => PosCashShiftLifecycleOperation.Open,
        "Close" => PosCashShiftLifecycleOperation.Close,
        _ => throw InvalidEvidence()
    };

    /// <summary>
    /// Field-for-field copy into the kernel's shift type; a null shift stays null.
    /// </summary>
    private static PosCashShiftStateSnapshot? MapState(PosCashShiftLifecycleStateV1? value) =>
        value is null
            ? null
            : new PosCashShiftStateSnapshot(
                value.CashShiftStableSyncId,
                value.RegisterStableSyncId,
                value.Version,
                value.UserId,
                value.CurrencyCode,
                value.IsOpen,
                value.OpeningAmount,
                value.ExpectedClosingAmount,
                value.ActualClosingAmount,
                value.OpenedAtUtc,
                value.ClosedAtUtc);

    /// <summary>
    /// True only for a Close naming an approver and an actual amount, with a current shift and a
    /// variance strictly above the snapshot threshold. Example: expected 100.00, actual 80.00,
    /// threshold 10.00 gives 20.00, so the proof is checked; actual 95.00 gives 5.00 and returns
    /// false.
    /// </summary>
    private static bool HasVerifiedSecondApproval(
        HybridEdgePosCashShiftLifecyclePayloadV1 payload,
        PosCashShiftLifecycleSnapshotPayloadV1 snapshot,
        PosCashShiftStateSnapshot? activeShift,
        HybridEdgeCashShiftSecondApprovalProofV1? proof)
    {
        if (payload.Operation != "Close"
            || payload.SecondApproverUserId is null
            || payload.ActualClosingAmount is not { } actualClosing
            || activeShift is null
            || Math.Abs(actualClosing - activeShift.ExpectedClosingAmount)
            <= snapshot.SecondApprovalThreshold
            || proof is null
            || !string.Equals(
                proof.ApproverUserId,
                payload.SecondApproverUserId,
                StringComparison.Ordinal))
        {
            return false;
        }

        // The proof's approver must also appear among the snapshot's candidates with the same role
        // version as the proof.
        return snapshot.SecondApprovalCandidates.Any(candidate =>
            string.Equals(candidate.UserId, payload.SecondApproverUserId, StringComparison.Ordinal)
            && candidate.RoleVersion == proof.ApproverRoleVersion);
    }

    /// <summary>
    /// Lowercase hex, matching the format IsSha accepts.
    /// </summary>
    private static string Sha(ReadOnlySpan<byte> value) =>
        Convert.ToHexStringLower(SHA256.HashData(value));

    /// <summary>
    /// Both values are checked as well-formed before Convert.FromHexString, so malformed input
    /// returns false instead of throwing. The comparison then runs over the 32 decoded bytes in
    /// fixed time.
    /// </summary>
    private static bool FixedSha(string left, string right)
    {
        if (!IsSha(left) || !IsSha(right))
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(left),
            Convert.FromHexString(right));
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hex digits; uppercase digits fail.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is not null && value.Length == 64 && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Shared exception for every rejection, so callers cannot tell which binding check failed.
    /// </summary>
    private static InvalidDataException InvalidEvidence() =>
        new("The exact cash-shift lifecycle kernel evidence is unavailable.");
}

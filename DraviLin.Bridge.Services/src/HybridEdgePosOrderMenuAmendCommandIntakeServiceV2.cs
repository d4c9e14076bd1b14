/*
 * Admits an "order.menu-amended" POS command at the edge. The intake service checks the request
 * envelope, hands the request and its admission strategy to a shared intake core, and turns the
 * core's outcome into a result record with a reason string. The strategy parses and canonicalises
 * the payload, gets cached item-options artifacts, and builds a typed command under a preview
 * lease binding. It then has the kernel evidence evaluator compute the hashes that go into the
 * runtime plan. Kernel refusals travel as an InvalidDataException whose Data holds a code and an
 * online flag; missing artifacts or an online-only refusal give the requires-online reason, and
 * other listed failures reject.
 */
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Outcome handed back to the caller. Accepted results carry a receipt, a positive local sequence
/// and a result hash, while rejected ones carry only a reason. AfterResponseWarmup is an optional
/// action passed through from the core.
/// </summary>
internal sealed record HybridEdgePosOrderMenuAmendCommandIntakeResultV2(
    bool IsAccepted,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256,
    Action? AfterResponseWarmup = null)
{
    internal const string AcceptedReason = "edge_pos_order_menu_amend_command_accepted";
    internal const string InvalidReason = "edge_pos_order_menu_amend_body_invalid";
    internal const string RequiresOnlineReason = "edge_pos_order_menu_amend_requires_online";
    internal const string RejectedReason = "edge_pos_order_menu_amend_kernel_rejected";
    /// <summary>
    /// A rejection for kernel code c has the reason RejectedCodePrefix + c, and
    /// ReadKernelRejectionCode strips the prefix back off to give c.
    /// </summary>
    internal const string RejectedCodePrefix = "edge_pos_order_menu_amend_rejected:";

    /// <summary>
    /// Validates every field before building the result. The receipt id goes through the
    /// bounded-identity guard with a limit of 128, and a sequence of 0 or below throws
    /// ArgumentOutOfRangeException. The hash goes through the SHA-256 guard, so bad values throw
    /// instead of producing an accepted result.
    /// </summary>
    internal static HybridEdgePosOrderMenuAmendCommandIntakeResultV2 Accepted(
        string receiptId,
        long localSequence,
        string resultSha256,
        Action? afterResponseWarmup = null)
    {
        HybridEdgeCommandDispatchGuard.ValidateBoundedIdentity(receiptId, 128, nameof(receiptId));
        if (localSequence <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(localSequence));
        }
        HybridEdgeCommandDispatchGuard.ValidateSha256(resultSha256, nameof(resultSha256));
        return new HybridEdgePosOrderMenuAmendCommandIntakeResultV2(
            true,
            AcceptedReason,
            receiptId,
            localSequence,
            resultSha256,
            afterResponseWarmup);
    }

    /// <summary>
    /// Leaves receipt, sequence and hash null. The reason is not checked, so it is either one of
    /// the constants, a prefixed kernel code or a reason from the core.
    /// </summary>
    internal static HybridEdgePosOrderMenuAmendCommandIntakeResultV2 Rejected(
        string reason,
        Action? afterResponseWarmup = null) =>
        new(false, reason, null, null, null, afterResponseWarmup);

    /// <summary>
    /// Ordinal prefix test. A reason without the prefix gives null, and a reason equal to the
    /// prefix alone gives an empty string.
    /// </summary>
    internal static string? ReadKernelRejectionCode(string reason)
    {
        return reason.StartsWith(RejectedCodePrefix, StringComparison.Ordinal)
            ? reason[RejectedCodePrefix.Length..]
            : null;
    }
}

internal sealed class HybridEdgePosOrderMenuAmendCommandIntakeServiceV2
{
    private readonly IHybridEdgePosCommandIntakeCoreV2 _core;
    private readonly HybridEdgePosOrderMenuAmendAdmissionStrategyV2 _strategy;

    public HybridEdgePosOrderMenuAmendCommandIntakeServiceV2(
        IHybridEdgePosCommandIntakeCoreV2 core,
        HybridEdgePosOrderMenuAmendAdmissionStrategyV2 strategy)
    {
        _core = core;
        _strategy = strategy;
    }

    /// <summary>
    /// The envelope check comes first, so a request that fails Matches never reaches the core and
    /// gets InvalidReason with no warmup action.
    /// </summary>
    internal async Task<HybridEdgePosOrderMenuAmendCommandIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!Matches(request))
        {
            return HybridEdgePosOrderMenuAmendCommandIntakeResultV2.Rejected(
                HybridEdgePosOrderMenuAmendCommandIntakeResultV2.InvalidReason);
        }
        // Passes this command's strategy to the core along with the authenticated lease, which may
        // be null.
        var coreResult = await _core.TryAcceptAsync(
            request,
            authenticatedLease,
            _strategy,
            cancellationToken).ConfigureAwait(false);
        // An Accepted kind still counts as a rejection unless the receipt id is non-empty, the
        // sequence is above zero and the hash is lowercase SHA-256.
        if (coreResult.Kind != HybridEdgePosCommandAdmissionKindV2.Accepted ||
            string.IsNullOrEmpty(coreResult.ReceiptId) ||
            coreResult.LocalSequence is not > 0 ||
            coreResult.ResultSha256 is null ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(coreResult.ResultSha256))
        {
            // RequiresOnline maps to RequiresOnlineReason, and an incomplete Accepted maps to
            // "journal_unavailable". Any other kind keeps the core's own reason, and the core's
            // after-response action is kept in every branch.
            return HybridEdgePosOrderMenuAmendCommandIntakeResultV2.Rejected(
                coreResult.Kind == HybridEdgePosCommandAdmissionKindV2.RequiresOnline
                    ? HybridEdgePosOrderMenuAmendCommandIntakeResultV2.RequiresOnlineReason
                    : coreResult.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted
                        ? "journal_unavailable"
                        : coreResult.Reason,
                coreResult.AfterResponse);
        }
        // The checks above make LocalSequence.Value and the hash non-null here. Accepted still
        // throws if the receipt id fails its 128-length guard.
        return HybridEdgePosOrderMenuAmendCommandIntakeResultV2.Accepted(
            coreResult.ReceiptId,
            coreResult.LocalSequence.Value,
            coreResult.ResultSha256,
            coreResult.AfterResponse);
    }

    /// <summary>
    /// All five conditions must hold. A null CreatedAtUtc gives a null offset, which is not equal
    /// to TimeSpan.Zero, so the request fails.
    /// </summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request) =>
        string.Equals(request.OperationType, "order.menu-amended", StringComparison.Ordinal) &&
        string.Equals(request.EntityType, "order", StringComparison.Ordinal) &&
        request.BranchId is null &&
        request.SchemaVersion == 1 &&
        request.CreatedAtUtc?.Offset == TimeSpan.Zero;
}

internal sealed class HybridEdgePosOrderMenuAmendAdmissionStrategyV2 :
    IHybridEdgePosCommandAdmissionStrategyV2
{
    /// <summary>
    /// Fixed identifiers that only CreatePreviewLeaseBinding uses. Nothing from the request
    /// replaces them.
    /// </summary>
    private static readonly Guid FakeCloudDeviceId = Guid.Parse("00000000-0000-0000-0000-000000000011");
    private static readonly Guid FakeBridgeTokenId = Guid.Parse("00000000-0000-0000-0000-000000000012");
    private static readonly Guid FakeParentLeaseId = Guid.Parse("00000000-0000-0000-0000-000000000013");
    private const string FakeLeaseId = "00000000-0000-0000-0000-000000000014";
    private const string FakeTokenSha =
        "0000000000000000000000000000000000000000000000000000000000000011";

    private readonly HybridEdgePosOrderItemOptionsArtifactAcquisitionV1 _artifactAcquisition;
    private readonly HybridEdgePosOrderMenuAmendKernelEvidenceEvaluatorV2 _evaluator;
    private readonly Microsoft.Extensions.Logging.ILogger<HybridEdgePosOrderMenuAmendAdmissionStrategyV2>?
        _logger;

    public HybridEdgePosOrderMenuAmendAdmissionStrategyV2(
        HybridEdgePosOrderItemOptionsArtifactAcquisitionV1 artifactAcquisition,
        HybridEdgePosOrderMenuAmendKernelEvidenceEvaluatorV2 evaluator,
        Microsoft.Extensions.Logging.ILogger<HybridEdgePosOrderMenuAmendAdmissionStrategyV2>? logger = null)
    {
        _artifactAcquisition = artifactAcquisition;
        _evaluator = evaluator;
        _logger = logger;
        // Resolved once from the registry by operation type, schema version 1 and kernel id. It is
        // then shared by artifact acquisition, the typed command and both warmup callbacks.
        Descriptor = DraviLin.Edge.Contracts.Transport.HybridEdgePosCommandRegistryV2.Require(
            "order.menu-amended",
            1,
            "pos-order-menu-amend-kernel-v1");
    }

    public DraviLin.Edge.Contracts.Transport.HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        // The UTC offset is checked again here because this method only gets the request and does
        // not depend on Matches having run. The body must parse and name the request's order at
        // the request's base version.
        var payloadBytes = Array.Empty<byte>();
        // Both buffers start empty so the finally block can zero them wherever an exception leaves
        // the try.
        var canonical = Array.Empty<byte>();
        try
        {
            // Re-encodes the raw JSON to UTF-8 and parses that copy. These bytes are wiped in
            // finally.
            payloadBytes = System.Text.Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            using var document = JsonDocument.Parse(payloadBytes);
            // createdAtUtc is bound only when the offset has zero ticks, and the typed command
            // below uses it. The version is compared as invariant-culture text, so
            // ExpectedOrderVersion 7 needs BaseVersion "7".
            if (request.CreatedAtUtc is not { Offset.Ticks: 0 } createdAtUtc ||
                !DraviLin.Edge.Contracts.Commands.HybridEdgePosOrderMenuAmendCommandV1.TryParse(
                    document.RootElement,
                    out var payload) ||
                payload is null ||
                payload.OrderStableSyncId != request.EntityId ||
                request.BaseVersion != payload.ExpectedOrderVersion.ToString(System.Globalization.CultureInfo.InvariantCulture))
            {
                return Rejected("edge_pos_order_menu_amend_body_invalid");
            }
            // These canonical bytes become both the typed command's payload and the plan's output.
            canonical = payload.CreateCanonicalPayload();

            // The using disposes the artifacts on every exit from the try, after the kernel
            // evaluation has used them.
            using var artifacts = await _artifactAcquisition
                .AcquireCachedAsync(binding.AcquisitionRequest, binding, Descriptor, cancellationToken)
                .ConfigureAwait(false);
            // Missing cached artifacts do not reject the command. The method asks for online
            // handling and schedules a detached warmup for the same acquisition request.
            if (artifacts is null)
            {
                _logger?.LogWarning("Menu amendment artifacts were cleanly unavailable.");
                return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                    HybridEdgePosOrderMenuAmendCommandIntakeResultV2.RequiresOnlineReason,
                    () => _artifactAcquisition.QueueDetachedWarmup(binding.AcquisitionRequest, binding, Descriptor));
            }

            // The kernel runs under the preview binding's lease id and fencing epoch 1, not under
            // the authenticated lease.
            var tokenAuthority = CreatePreviewLeaseBinding(Descriptor);
            // The branch argument is null, in line with Matches requiring that the request has no
            // branch id.
            var typedCommand = HybridEdgeTypedPosCommandV2.Create(
                Descriptor,
                request.OperationId,
                request.IdempotencyKey,
                binding.BusinessId,
                null,
                binding.NodeId,
                binding.DeviceId,
                binding.UserId,
                binding.UserScopeSha256,
                binding.RoleVersion,
                tokenAuthority.LeaseId,
                tokenAuthority.FencingEpoch,
                createdAtUtc,
                payload.OrderStableSyncId,
                payload.ExpectedOrderVersion,
                canonical,
                artifacts.Pins);
            // A refusal raised through HybridEdgePosOrderMenuAmendRefusal.Create lands in the
            // InvalidDataException catch below. Only the two evidence hashes are taken from the
            // result.
            var exact = await _evaluator
                .EvaluateExactAsync(typedCommand, artifacts.Generations, tokenAuthority, cancellationToken)
                .ConfigureAwait(false);
            var output = canonical;
            // Ownership of the canonical array moves to the plan. Clearing the local stops finally
            // from zeroing the bytes the plan now holds.
            canonical = Array.Empty<byte>();
            // The with expression attaches the same detached warmup that is queued when artifacts
            // are missing.
            return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(new HybridEdgePosCommandRuntimePlanV2(
                binding.BusinessId,
                binding.NodeId,
                binding.DeviceId,
                binding.UserId,
                binding.UserScopeSha256,
                binding.RoleVersion,
                payload.OrderStableSyncId,
                payload.ExpectedOrderVersion,
                output,
                exact.Evidence.KernelCanonicalInputHash,
                exact.Evidence.DeterministicResultHash,
                artifacts.Pins)) with
            {
                AfterResponse = () => _artifactAcquisition.QueueDetachedWarmup(binding.AcquisitionRequest, binding, Descriptor),
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller as an exception and is never turned into a
            // rejection.
            throw;
        }
        catch (InvalidDataException exception)
            when (HybridEdgePosOrderMenuAmendRefusal.TryRead(exception, out var code, out var requiresOnline))
        {
            // A kernel refusal keeps its code; one that needs the cloud asks for online handling.
            _logger?.LogWarning(
                "Menu amendment kernel rejected the exact payload. Code={MenuChangeErrorCode}",
                code);
            // For example, code c with requiresOnline false gives RejectedCodePrefix + c. With
            // requiresOnline true the code is only logged and the reason is RequiresOnlineReason.
            return requiresOnline
                ? HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                    HybridEdgePosOrderMenuAmendCommandIntakeResultV2.RequiresOnlineReason)
                : Rejected(HybridEdgePosOrderMenuAmendCommandIntakeResultV2.RejectedCodePrefix + code);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or InvalidOperationException or
                OverflowException or JsonException or KeyNotFoundException)
        {
            // Logs only a type name, taken from the inner exception when there is one, and never
            // the message.
            _logger?.LogWarning(
                "Menu amendment evidence failed closed. Type={ExceptionType}",
                (exception.InnerException ?? exception).GetType().Name);
            return Rejected(HybridEdgePosOrderMenuAmendCommandIntakeResultV2.RejectedReason);
        }
        finally
        {
            // After a successful accept, canonical is already the empty array, so only buffers
            // still owned here get zeroed.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(payloadBytes);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static HybridEdgePosCommandAdmissionEvaluationV2 Rejected(string reason)
    {
        return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(reason);
    }

    /// <summary>
    /// The stand-in lease an admission evaluates its kernel under before the core binds the real
    /// capability lease; the item-options admission evaluates the same way.
    /// </summary>
    internal static HybridEdgeOfflineCapabilityLeaseBinding CreatePreviewLeaseBinding(
        DraviLin.Edge.Contracts.Transport.HybridEdgePosCommandDescriptorV2 descriptor) =>
        HybridEdgeOfflineCapabilityLeaseBinding.FromSinglePermission(
            descriptor.RequiredPermission,
            FakeLeaseId,
            FencingEpoch: 1,
            FakeTokenSha,
            FakeCloudDeviceId,
            FakeBridgeTokenId,
            FakeParentLeaseId);
}

/// <summary>
/// EvaluateAsync reads only Evidence from this result, using its canonical input hash and
/// deterministic result hash.
/// </summary>
internal sealed record HybridEdgePosOrderMenuAmendExactEvaluationV2(
    HybridEdgeCommandKernelEvidenceV2 Evidence,
    DraviLin.PosKernel.PosOrderMenuAmendResult Result,
    DraviLin.PosKernel.PosOpenOrderSnapshot InputOrder,
    System.Collections.Immutable.ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2> InventoryOverlays);

/// <summary>
/// Wraps a kernel refusal in an InvalidDataException's Data dictionary, so it travels as an
/// ordinary exception and the filter in EvaluateAsync can tell it apart from other data errors.
/// </summary>
internal static class HybridEdgePosOrderMenuAmendRefusal
{
    private const string CodeKey = "menuChangeRefusalCode";
    private const string RequiresOnlineKey = "menuChangeRequiresOnline";

    internal static InvalidDataException Create(string code, bool requiresOnline)
    {
        return new InvalidDataException("The menu change was refused by the shared kernel.")
        {
            Data =
            {
                [CodeKey] = code,
                [RequiresOnlineKey] = requiresOnline,
            },
        };
    }

    /// <summary>
    /// A missing or non-string code reads as empty and makes TryRead return false. The online flag
    /// is true only when the stored value is the boolean true, so a missing key gives false.
    /// </summary>
    internal static bool TryRead(
        InvalidDataException exception,
        out string code,
        out bool requiresOnline)
    {
        code = exception.Data[CodeKey] as string ?? string.Empty;
        requiresOnline = exception.Data[RequiresOnlineKey] is true;
        return code.Length > 0;
    }
}

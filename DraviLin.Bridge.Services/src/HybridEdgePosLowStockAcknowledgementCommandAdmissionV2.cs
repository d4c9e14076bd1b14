/*
 * Admits offline low-stock acknowledgement commands from edge devices and turns each outcome into
 * an HTTP status. A request first passes the configuration gate and the request parser in the
 * intake service. It then goes to the shared intake core, which calls the admission strategy to
 * check the payload against signed operational artifacts and to build a runtime plan carrying two
 * evidence hashes. RecomputeJournalEvidence repeats those checks and that hashing for a journaled
 * command, so both paths must give ComputeEvidenceHash the same inputs for the hashes to agree.
 * The host adapter maps reason strings to status codes, so the reason texts here and in the
 * adapter must match exactly.
 */
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.Shared.Authorization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Result handed to the host adapter; the receipt fields are non-null only on the accepted path.
/// </summary>
internal sealed record HybridEdgePosLowStockAcknowledgementIntakeResultV2(bool IsAccepted, string Reason,
    string? ReceiptId, long? LocalSequence, string? ResultSha256)
{
    /// <summary>
    /// Resolve in the host adapter switches on these literal texts, so renaming one changes the
    /// HTTP status it maps to.
    /// </summary>
    internal const string AcceptedReason = "edge_low_stock_acknowledgement_accepted";
    internal const string InvalidReason = "edge_low_stock_acknowledgement_body_invalid";
    internal const string RequiresOnlineReason =
        "edge_low_stock_acknowledgement_signed_snapshot_unavailable";
    internal const string PermissionDeniedReason = "edge_low_stock_acknowledgement_permission_denied";
    /// <summary>
    /// Used only after the intake service has checked that the receipt id is non-empty, the
    /// sequence is positive and the hash is 64 characters.
    /// </summary>
    internal static HybridEdgePosLowStockAcknowledgementIntakeResultV2 Accepted(
        string receiptId, long localSequence, string resultSha256) => new(
            true,
            AcceptedReason,
            receiptId,
            localSequence,
            resultSha256);

    /// <summary>
    /// Rejections carry no receipt, sequence or hash, only the reason.
    /// </summary>
    internal static HybridEdgePosLowStockAcknowledgementIntakeResultV2 Rejected(string reason) => new(
        false,
        reason,
        null,
        null,
        null);
}

/// <summary>Thin POS-owned low-stock acknowledgement facade over the core-only intake.</summary>
internal sealed class HybridEdgePosLowStockAcknowledgementCommandIntakeServiceV2
{
    private readonly ConfigurationService _configuration;
    private readonly IHybridEdgePosCommandIntakeCoreV2 _core;
    private readonly HybridEdgePosLowStockAcknowledgementAdmissionStrategyV2 _strategy;

    public HybridEdgePosLowStockAcknowledgementCommandIntakeServiceV2(
        ConfigurationService configuration,
        IHybridEdgePosCommandIntakeCoreV2 core,
        HybridEdgeCustomerOperationalArtifactAcquisitionV1 artifactAcquisition)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _core = core ?? throw new ArgumentNullException(nameof(core));
        // Each service builds its own strategy, so the descriptor looked up in the strategy's
        // constructor is resolved once per service instance.
        _strategy = new(artifactAcquisition);
    }

    /// <summary>
    /// Runs cheap local checks before handing the request to the core, so a disabled or malformed
    /// request never reaches artifact acquisition or the journal. The core's outcome is then
    /// narrowed to this command's result shape.
    /// </summary>
    internal async Task<HybridEdgePosLowStockAcknowledgementIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // Both the configuration allow-list and the registry descriptor must permit offline
        // admission; "offline_writes_disabled" has no case in Resolve, so it surfaces as 503 with
        // Processed false.
        if (!_configuration.GetConfiguration().HybridEdge
            .IsOfflineWriteCommandTypeAllowed("low-stock.acknowledgement") ||
            !_strategy.Descriptor.OfflineAdmissionEnabled)
        {
            return HybridEdgePosLowStockAcknowledgementIntakeResultV2.Rejected(
                "offline_writes_disabled");
        }

        // The parsed payload is discarded here; the strategy parses the request again inside the
        // core and uses that copy.
        if (!HybridEdgePosLowStockAcknowledgementRequestParserV2.TryParse(
                request,
                out _))
        {
            return HybridEdgePosLowStockAcknowledgementIntakeResultV2.Rejected(
                HybridEdgePosLowStockAcknowledgementIntakeResultV2.InvalidReason);
        }

        var submission = await _core.TryAcceptAsync(
            request,
            authenticatedLease,
            _strategy,
            cancellationToken).ConfigureAwait(false);

        // Acceptance needs all four conditions; a core result of kind Accepted that fails one of
        // them becomes a rejection carrying the core's reason. RequiresOnline is rewritten to this
        // command's snapshot-unavailable reason, which Resolve maps to 422.
        return submission.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted &&
            submission.ReceiptId is { Length: > 0 } receiptId &&
            submission.LocalSequence is > 0 &&
            submission.ResultSha256 is { Length: 64 } resultSha256
            ? HybridEdgePosLowStockAcknowledgementIntakeResultV2.Accepted(
                receiptId,
                submission.LocalSequence.Value,
                resultSha256)
            : HybridEdgePosLowStockAcknowledgementIntakeResultV2.Rejected(
                submission.Kind == HybridEdgePosCommandAdmissionKindV2.RequiresOnline
                    ? HybridEdgePosLowStockAcknowledgementIntakeResultV2.RequiresOnlineReason
                    : submission.Reason);
    }
}

/// <summary>Pure POS-owned signed-input admission for low-stock acknowledgement.</summary>
internal sealed class HybridEdgePosLowStockAcknowledgementAdmissionStrategyV2
    : IHybridEdgePosCommandAdmissionStrategyV2
{
    private readonly HybridEdgeCustomerOperationalArtifactAcquisitionV1 _artifactAcquisition;

    public HybridEdgePosLowStockAcknowledgementAdmissionStrategyV2(
        HybridEdgeCustomerOperationalArtifactAcquisitionV1 artifactAcquisition)
    {
        _artifactAcquisition = artifactAcquisition ?? throw new ArgumentNullException(
            nameof(artifactAcquisition));
        // The descriptor is fetched by command type, schema version 1 and kernel name, and is
        // shared with the intake service's offline-admission gate.
        Descriptor = HybridEdgePosCommandRegistryV2.Require(
            "low-stock.acknowledgement",
            1,
            "low-stock-acknowledgement-kernel-v1");
    }

    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    /// <summary>
    /// Runs inside the intake core for one request. It parses, acquires signed artifacts, checks
    /// permission and actor, then returns either a rejection, a RequiresOnline result or an
    /// accepted plan. Listed parse, mapping and crypto exceptions become body-invalid rejections
    /// instead of propagating.
    /// </summary>
    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        // Starts as an empty array so the finally block can always zero it, even when parsing
        // fails before a payload exists.
        var canonicalPayload = Array.Empty<byte>();
        try
        {
            if (!HybridEdgePosLowStockAcknowledgementRequestParserV2.TryParse(
                    request,
                    out var payload) ||
                payload is null)
            {
                return Reject("edge_low_stock_acknowledgement_body_invalid");
            }

            canonicalPayload = payload.CreateCanonicalPayload();
            // The artifacts are disposed when the method leaves the try block, so nothing from
            // them other than the pins list may be kept past that point.
            using var artifacts = await _artifactAcquisition.AcquireOrNullAsync(
                binding.AcquisitionRequest,
                Descriptor,
                binding.NodeId,
                cancellationToken).ConfigureAwait(false);
            // No signed artifacts for this node means the command cannot be judged offline; the
            // intake service maps this to RequiresOnlineReason.
            if (artifacts is null)
            {
                return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                    "edge_low_stock_acknowledgement_signed_snapshot_unavailable");
            }

            // The required user permissions are chosen by the payload's action, and
            // HasRequiredPermission checks the bootstrap snapshot against them.
            var lease = HybridEdgePosLowStockAcknowledgementLeaseBindingV1.Require(
                payload.Action);
            if (!HasRequiredPermission(
                    RequireBootstrap(artifacts, binding),
                    lease))
            {
                return Reject("edge_low_stock_acknowledgement_permission_denied");
            }

            // A payload that names a user must name the authenticated one; a null user id skips
            // this check.
            if (payload.UserStableSyncId is not null &&
                !string.Equals(payload.UserStableSyncId, binding.UserId, StringComparison.Ordinal))
            {
                return Reject("edge_low_stock_acknowledgement_permission_denied");
            }

            // Both hashes come from the same inputs and differ only in the kind string, so they
            // are distinct values. RecomputeJournalEvidence must later reproduce them byte for
            // byte.
            var inputEvidence = ComputeEvidenceHash(
                "low-stock-acknowledgement-input-v1",
                request.OperationId,
                request.IdempotencyKey,
                payload,
                artifacts.Pins);
            var journaledEvidence = ComputeEvidenceHash(
                "low-stock-acknowledgement-journaled-v1",
                request.OperationId,
                request.IdempotencyKey,
                payload,
                artifacts.Pins);
            // Ownership of the canonical bytes passes to the plan; clearing the local reference
            // keeps the finally block from zeroing the array the plan now holds.
            var storedPayload = canonicalPayload;
            canonicalPayload = Array.Empty<byte>();
            // The aggregate id is the acknowledgement sync id and the expected aggregate version
            // is 0. RecomputeJournalEvidence rejects any other version.
            return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(
                new HybridEdgePosCommandRuntimePlanV2(
                    binding.BusinessId,
                    binding.NodeId,
                    binding.DeviceId,
                    binding.UserId,
                    binding.UserScopeSha256,
                    binding.RoleVersion,
                    payload.AcknowledgementStableSyncId,
                    0,
                    storedPayload,
                    inputEvidence,
                    journaledEvidence,
                    artifacts.Pins));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it is not turned into a body-invalid rejection by the
            // filter below.
            throw;
        }
        catch (Exception ex) when (
            ex is ArgumentException ||
            ex is InvalidDataException ||
            ex is InvalidOperationException ||
            ex is JsonException ||
            ex is NotSupportedException ||
            ex is OverflowException ||
            ex is System.Security.Cryptography.CryptographicException ||
            ex is PosBootstrapKernelSnapshotMappingException)
        {
            return Reject("edge_low_stock_acknowledgement_body_invalid");
        }
        finally
        {
            // On the accepted path this zeroes only the empty array; on every other path it wipes
            // the canonical payload copy.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(
                canonicalPayload);
        }
    }

    /// <summary>
    /// Maps the pos-bootstrap-v1 generation using its pinned digest, bound to the caller's
    /// business, user scope and role version, so a snapshot for another scope fails mapping. That
    /// failure reaches EvaluateAsync's filter as a body-invalid rejection.
    /// </summary>
    private static PosBootstrapKernelSnapshot RequireBootstrap(
        HybridEdgeCustomerOperationalArtifactsV1 artifacts,
        HybridEdgeBundleAcquisitionAuthorityBinding binding)
    {
        var generation = artifacts.Generations.Require("pos-bootstrap-v1");
        return PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
            generation.CanonicalPayloadUtf8,
            generation.Pin.PayloadSha256,
            binding.BusinessId,
            binding.UserScopeSha256,
            binding.RoleVersion);
    }

    /// <summary>
    /// Produces a SHA-256 hex digest over canonical JSON of the kind, operation id, idempotency
    /// key, payload hash and pins. The payload contributes only its hash, and pins keep their list
    /// order, so reordering pins changes the result.
    /// </summary>
    private static string ComputeEvidenceHash(
        string evidenceKind,
        string operationId,
        string idempotencyKey,
        HybridEdgePosLowStockAcknowledgementPayloadV1 payload,
        IReadOnlyList<HybridEdgeCommandDispatchBundlePinV2> pins)
    {
        var canonicalPayload = payload.CreateCanonicalPayload();
        try
        {
            // Property names and nesting here are part of the hashed material; changing any of
            // them changes every evidence hash and breaks agreement with already journaled
            // commands.
            var material = JsonSerializer.SerializeToUtf8Bytes(
                new
                {
                    EvidenceKind = evidenceKind,
                    OperationId = operationId,
                    IdempotencyKey = idempotencyKey,
                    CanonicalPayloadSha256 = CanonicalJsonV1.ComputeSha256Hex(canonicalPayload),
                    Pins = pins.Select(pin => new
                    {
                        pin.BundleType,
                        pin.GenerationId,
                        pin.PayloadSha256,
                        pin.SnapshotVersion,
                    }).ToArray(),
                });
            byte[] canonicalMaterial = Array.Empty<byte>();
            try
            {
                // Canonicalizing after serialization makes the digest independent of the
                // serializer's own property order and spacing.
                canonicalMaterial = CanonicalJsonV1.CanonicalizeToUtf8(material);
                return CanonicalJsonV1.ComputeSha256Hex(canonicalMaterial);
            }
            finally
            {
                // Both intermediate buffers are wiped whether hashing succeeds or throws.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(material);
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonicalMaterial);
            }
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

    private static HybridEdgePosCommandAdmissionEvaluationV2 Reject(string reason) =>
        HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
            reason);

    /// <summary>
    /// A business owner passes outright. Otherwise a grant must resolve to the same transport
    /// permission as the first required permission; later entries in the list are not compared.
    /// </summary>
    private static bool HasRequiredPermission(
        PosBootstrapKernelSnapshot bootstrap,
        HybridEdgePosLowStockAcknowledgementLeaseBindingV1 binding)
    {
        return bootstrap.IsBusinessOwner ||
            bootstrap.GrantedPermissions.Any(grant => string.Equals(
                Permissions.ResolveHybridTransportPermission(grant),
                Permissions.ResolveHybridTransportPermission(
                    binding.RequiredUserPermissions[0]),
                StringComparison.Ordinal));
    }

    /// <summary>
    /// Rebuilds the two evidence hashes for a journaled command after re-checking everything
    /// EvaluateAsync relied on. Every mismatch throws InvalidDataException instead of returning a
    /// rejection.
    /// </summary>
    internal static HybridEdgeCommandKernelEvidenceV2 RecomputeJournalEvidence(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        HybridEdgeOfflineCapabilityLeaseBinding lease)
    {
        // The journal must hold exactly one generation per pin, and the command must carry the
        // lease id and fencing epoch of the lease passed in.
        if (command.CommandType != "low-stock.acknowledgement" ||
            command.ExpectedAggregateVersion != 0 ||
            generations.Generations.Length != command.BundlePins.Length ||
            command.PermissionLeaseId != lease.LeaseId ||
            command.FencingEpoch != lease.FencingEpoch)
        {
            throw new InvalidDataException("The low-stock evidence binding is invalid.");
        }

        // Each pin must have a generation whose envelope signature was verified, whose pin equals
        // this pin, and whose payload hashes to the pinned digest.
        foreach (var pin in command.BundlePins)
        {
            var generation = generations.Require(pin.BundleType);
            if (!generation.IsEnvelopeSignatureVerified ||
                generation.Pin != pin ||
                CanonicalJsonV1.ComputeSha256Hex(generation.CanonicalPayloadUtf8.Span)
                    != pin.PayloadSha256)
            {
                throw new InvalidDataException("The low-stock evidence generation is invalid.");
            }
        }

        // The canonical payload is zeroed in the finally block after parsing and hashing.
        var canonicalPayload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            var payload = HybridEdgePosLowStockAcknowledgementPayloadV1.Parse(
                canonicalPayload);
            var lowStockLease = HybridEdgePosLowStockAcknowledgementLeaseBindingV1.Require(
                payload.Action);
            // && binds tighter than ||, so the user check fails only when the payload names a user
            // different from the command's user. The lease's permission list and its hash must
            // both equal those derived from the payload's action; the hashes are compared in fixed
            // time.
            if (payload.AcknowledgementStableSyncId != command.AggregateId ||
                payload.AcknowledgementStableSyncId != command.OperationId ||
                payload.UserStableSyncId is not null &&
                payload.UserStableSyncId != command.UserId ||
                lease.RequiredUserPermissions.IsDefault ||
                !lease.RequiredUserPermissions.SequenceEqual(
                    lowStockLease.RequiredUserPermissions,
                    StringComparer.Ordinal) ||
                !HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                    lease.RequiredUserPermissionsSha256,
                    lowStockLease.RequiredUserPermissionsSha256))
            {
                throw new InvalidDataException(
                    "The low-stock evidence actor or action authority is invalid.");
            }

            // Repeats EvaluateAsync's bootstrap permission check, using the command's own
            // business, user scope and role version instead of the live binding.
            var bootstrap = generations.Require("pos-bootstrap-v1");
            if (!HasRequiredPermission(
                    PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                        bootstrap.CanonicalPayloadUtf8,
                        bootstrap.Pin.PayloadSha256,
                        command.BusinessId,
                        command.UserScopeSha256,
                        command.RoleVersion),
                    lowStockLease))
            {
                throw new InvalidDataException(
                    "The low-stock evidence permission is invalid.");
            }

            // Same kinds, ids, payload and pins as at admission, so an unchanged command yields
            // the same pair of hashes.
            return new HybridEdgeCommandKernelEvidenceV2(
                ComputeEvidenceHash(
                    "low-stock-acknowledgement-input-v1",
                    command.OperationId,
                    command.IdempotencyKey,
                    payload,
                    command.BundlePins),
                ComputeEvidenceHash(
                    "low-stock-acknowledgement-journaled-v1",
                    command.OperationId,
                    command.IdempotencyKey,
                    payload,
                    command.BundlePins));
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }
}

/// <summary>
/// Structural validation shared by the intake service's early check and the strategy.
/// </summary>
internal static class HybridEdgePosLowStockAcknowledgementRequestParserV2
{
    /// <summary>
    /// Returns true only when the envelope fields, the parsed payload and the identifiers agree.
    /// Parse failures of the listed kinds return false with a null payload instead of throwing.
    /// </summary>
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosLowStockAcknowledgementPayloadV1 payload)
    {
        // Assigned first so every early return leaves the out value null.
        payload = null;
        // The request must be schema 1 with no branch and a non-default UTC creation time. For
        // example, an offset of +02:00 is refused even if it names the same instant.
        if (!string.Equals(
                request.EntityType,
                "low-stock-acknowledgement",
                StringComparison.Ordinal) ||
            !string.Equals(
                request.OperationType,
                "low-stock.acknowledgement",
                StringComparison.Ordinal) ||
            request.SchemaVersion != 1 ||
            request.BranchId.HasValue ||
            request.CreatedAtUtc is not { } createdAt ||
            createdAt == default ||
            createdAt.Offset != TimeSpan.Zero)
        {
            return false;
        }

        // Starts empty so the finally block can zero it even when reading the payload text throws.
        byte[] rawPayload = Array.Empty<byte>();
        try
        {
            rawPayload = System.Text.Encoding.UTF8.GetBytes(
                request.Payload.GetRawText());
            payload = HybridEdgePosLowStockAcknowledgementPayloadV1.Parse(
                rawPayload);
            // Entity id and operation id must both equal the acknowledgement sync id, and the base
            // version must be the text "0", matching the zero expected version used in the plan.
            return string.Equals(
                    request.EntityId,
                    payload.AcknowledgementStableSyncId,
                    StringComparison.Ordinal) &&
                string.Equals(
                    request.OperationId,
                    payload.AcknowledgementStableSyncId,
                    StringComparison.Ordinal) &&
                string.Equals(
                    request.BaseVersion,
                    "0",
                    StringComparison.Ordinal);
        }
        catch (Exception ex) when (
            ex is ArgumentException ||
            ex is InvalidDataException ||
            ex is InvalidOperationException ||
            ex is JsonException ||
            ex is FormatException ||
            ex is OverflowException)
        {
            // Clears a payload that may have been parsed before an identifier check threw.
            payload = null;
            return false;
        }
        finally
        {
            // Wipes the UTF-8 copy of the request body whether parsing succeeds or fails.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(rawPayload);
        }
    }
}

/// <summary>
/// Connects the intake result to the HTTP layer.
/// </summary>
internal static class HybridEdgePosLowStockAcknowledgementHostAdapterV2
{
    /// <summary>
    /// Routes on entity and operation type only; schema, branch and body checks happen later in the
    /// parser.
    /// </summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request) =>
        string.Equals(
            request.EntityType,
            "low-stock-acknowledgement",
            StringComparison.Ordinal) &&
        string.Equals(
            request.OperationType,
            "low-stock.acknowledgement",
            StringComparison.Ordinal);

    /// <summary>
    /// Processed is false for accepted results and for the 503 fallback, and true for the four
    /// mapped rejections.
    /// </summary>
    internal static (int StatusCode, string ReasonPhrase, bool Processed) Resolve(
        HybridEdgePosLowStockAcknowledgementIntakeResultV2 result)
    {
        if (result.IsAccepted)
        {
            return (
                202,
                "Accepted",
                false);
        }

        // Reasons not listed here, including offline_writes_disabled and any other reason passed
        // up from the core, fall to 503.
        return result.Reason switch
        {
            "edge_low_stock_acknowledgement_body_invalid" => (
                400,
                "Bad Request",
                true),
            "edge_low_stock_acknowledgement_permission_denied" => (
                403,
                "Forbidden",
                true),
            "edge_low_stock_acknowledgement_signed_snapshot_unavailable" => (
                422,
                "Unprocessable Entity",
                true),
            "journal_conflict" => (
                409,
                "Conflict",
                true),
            _ => (
                503,
                "Service Unavailable",
                false),
        };
    }
}

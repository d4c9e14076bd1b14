/*
 * Admits one local "order.items-fired" command while offline. The intake service checks
 * configuration and request shape, hands the request and the strategy to a shared admission core,
 * and maps the core's outcome onto a fixed set of reason strings. The strategy parses and
 * cross-checks the request and runs the item-fire runtime. It then turns an accepted kernel result
 * into a journal admission carrying a canonical payload, two bundle pins, print intents and an
 * overlay side effect. The host adapter matches requests and maps reasons to HTTP status codes,
 * while the side-effect factory binds the overlay write to its journal command inside the caller's
 * SQLite transaction.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// AfterResponse is copied from the core's outcome on acceptance, requires-online and mapped
/// rejections; rejections made before the core runs leave it null.
/// </summary>
internal sealed record HybridEdgePosOrderItemFireIntakeResultV2(
    bool IsAccepted,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256 = null,
    Action? AfterResponse = null)
{
    internal const string AcceptedReason = "edge_pos_order_item_fire_command_accepted";
    internal const string DisabledReason = "edge_pos_order_item_fire_offline_writes_disabled";
    internal const string BodyInvalidReason = "edge_pos_order_item_fire_body_invalid";
    internal const string RuntimeUnavailableReason = "edge_pos_order_item_fire_runtime_unavailable";
    internal const string RequiresOnlineReason = "edge_pos_order_item_fire_requires_online";
    internal const string JournalConflictReason = "edge_pos_order_item_fire_journal_conflict";
    internal const string JournalUnavailableReason = "edge_pos_order_item_fire_journal_unavailable";
    /// <summary>
    /// Kernel refusals are encoded as this prefix plus the kernel code, e.g.
    /// "edge_pos_order_item_fire_rejected:item-fire-nothing-waiting".
    /// </summary>
    internal const string RejectedCodePrefix = "edge_pos_order_item_fire_rejected:";

    /// <summary>
    /// Returns the text after the prefix, so the example above yields "item-fire-nothing-waiting";
    /// the bare prefix yields an empty string, which still counts as a kernel rejection, and any
    /// unprefixed reason yields null.
    /// </summary>
    internal static string? ReadKernelRejectionCode(string reason)
    {
        return reason.StartsWith(RejectedCodePrefix, StringComparison.Ordinal)
            ? reason[RejectedCodePrefix.Length..]
            : null;
    }
}

/// <summary>
/// Common intake for one local item-fire operation.
/// </summary>
internal sealed class HybridEdgePosOrderItemFireCommandIntakeServiceV2
{
    private readonly ConfigurationService configuration;
    private readonly IHybridEdgePosCommandIntakeCoreV2 core;
    private readonly HybridEdgePosOrderItemFireAdmissionStrategyV2 strategy;

    public HybridEdgePosOrderItemFireCommandIntakeServiceV2(
        ConfigurationService configuration,
        IHybridEdgePosCommandIntakeCoreV2 core,
        HybridEdgePosOrderItemFireAdmissionStrategyV2 strategy)
    {
        this.configuration = configuration;
        this.core = core;
        this.strategy = strategy;
    }

    /// <summary>
    /// Checks run cheapest first: configuration gates, then request shape, and only then the core;
    /// the parsed command is discarded here because only its validity matters at this stage.
    /// </summary>
    internal async Task<HybridEdgePosOrderItemFireIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Both the configured offline-write allow-list and the descriptor's own flag must permit
        // the command type, otherwise the request is refused as disabled.
        if (!configuration.GetConfiguration().HybridEdge
                .IsOfflineWriteCommandTypeAllowed(strategy.Descriptor.CommandType) ||
            !strategy.Descriptor.OfflineAdmissionEnabled)
        {
            return Reject(HybridEdgePosOrderItemFireIntakeResultV2.DisabledReason);
        }
        if (!HybridEdgePosOrderItemFireHostAdapterV2.Matches(request) ||
            !HybridEdgePosOrderItemFireAdmissionStrategyV2.TryParse(request, out _))
        {
            return Reject(HybridEdgePosOrderItemFireIntakeResultV2.BodyInvalidReason);
        }
        var admitted = await core.TryAcceptAsync(
                request, authenticatedLease, strategy, cancellationToken)
            .ConfigureAwait(false);
        // An Accepted outcome also needs a non-empty receipt id and a positive sequence; an
        // Accepted kind with sequence 0 or no receipt falls through to the reason mapping below.
        if (admitted.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted &&
            !string.IsNullOrEmpty(admitted.ReceiptId) &&
            admitted.LocalSequence is > 0)
        {
            return new HybridEdgePosOrderItemFireIntakeResultV2(
                true,
                HybridEdgePosOrderItemFireIntakeResultV2.AcceptedReason,
                admitted.ReceiptId,
                admitted.LocalSequence,
                admitted.ResultSha256,
                admitted.AfterResponse);
        }
        if (admitted.Kind == HybridEdgePosCommandAdmissionKindV2.RequiresOnline)
        {
            return new HybridEdgePosOrderItemFireIntakeResultV2(
                false,
                HybridEdgePosOrderItemFireIntakeResultV2.RequiresOnlineReason,
                null,
                null,
                AfterResponse: admitted.AfterResponse);
        }
        // "journal_conflict" is renamed, body-invalid, runtime-unavailable and prefixed kernel
        // rejections pass through unchanged, and any other reason becomes journal-unavailable.
        var reason = admitted.Reason switch
        {
            "journal_conflict" => HybridEdgePosOrderItemFireIntakeResultV2.JournalConflictReason,
            HybridEdgePosOrderItemFireIntakeResultV2.BodyInvalidReason or
                HybridEdgePosOrderItemFireIntakeResultV2.RuntimeUnavailableReason => admitted.Reason,
            _ when HybridEdgePosOrderItemFireIntakeResultV2.ReadKernelRejectionCode(admitted.Reason)
                is not null => admitted.Reason,
            _ => HybridEdgePosOrderItemFireIntakeResultV2.JournalUnavailableReason
        };
        // The with-expression keeps the core's AfterResponse callback, which Reject alone would
        // drop.
        return Reject(reason) with { AfterResponse = admitted.AfterResponse };
    }

    private static HybridEdgePosOrderItemFireIntakeResultV2 Reject(string reason)
        => new(false, reason, null, null);
}

/// <summary>
/// Validates an item-fire request, runs it through the runtime and kernel, and packages an accepted
/// result for the command journal.
/// </summary>
internal sealed class HybridEdgePosOrderItemFireAdmissionStrategyV2 : IHybridEdgePosCommandAdmissionStrategyV2
{
    private readonly HybridEdgePosOrderItemFireRuntimeServiceV2 runtime;
    private readonly HybridEdgeAggregateOverlayStoreV2 overlayStore;
    private readonly Microsoft.Extensions.Logging.ILogger<HybridEdgePosOrderItemFireAdmissionStrategyV2>? logger;

    public HybridEdgePosOrderItemFireAdmissionStrategyV2(
        HybridEdgePosOrderItemFireRuntimeServiceV2 runtime,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        Microsoft.Extensions.Logging.ILogger<HybridEdgePosOrderItemFireAdmissionStrategyV2>? logger = null)
    {
        this.runtime = runtime;
        this.overlayStore = overlayStore;
        this.logger = logger;
        // The descriptor is resolved once from the registry by command type, version 1 and kernel
        // identifier, and the intake service reads it for its configuration gate.
        Descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.items-fired", 1, "pos-order-item-fire-kernel-v1");
    }

    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    /// <summary>
    /// Every rule must hold: schema version 1, no branch id, a non-default UTC creation time with
    /// zero offset, a parseable wire payload whose order id equals EntityId, and a BaseVersion
    /// equal to the payload's expected order version. NumberStyles.None allows only plain digits,
    /// so "12" parses while "+12", " 12" and "-1" fail.
    /// </summary>
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request, out PosOrderItemFireCommand? command)
    {
        command = null;
        if (!HybridEdgePosOrderItemFireHostAdapterV2.Matches(request) ||
            request.SchemaVersion != 1 ||
            request.BranchId is not null ||
            request.CreatedAtUtc is not { } created ||
            created == default ||
            created.Offset != TimeSpan.Zero ||
            !DraviLin.Edge.Contracts.Commands.HybridEdgePosOrderItemFireCommandV1.TryParse(
                request.Payload, out var wire) ||
            wire is null ||
            !string.Equals(request.EntityId, wire.OrderStableSyncId, StringComparison.Ordinal) ||
            !long.TryParse(
                request.BaseVersion,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var baseVersion) ||
            baseVersion != wire.ExpectedOrderVersion)
        {
            return false;
        }
        command = PosOrderItemFireRuntimeAdapter.ToKernelCommand(wire);
        return true;
    }

    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        // Parsing is repeated here because this method receives the raw request rather than the
        // intake service's discarded parse.
        if (!TryParse(request, out var parsed) || parsed is null)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosOrderItemFireIntakeResultV2.BodyInvalidReason);
        }
        // The null-forgiving read of CreatedAtUtc holds because TryParse has just required it to
        // be present.
        var evaluated = await runtime.ExecuteAsync(
                new HybridEdgePosOrderItemFireRuntimeRequestV2(
                    binding.AcquisitionRequest,
                    binding.NodeId,
                    binding.UserId,
                    request.OperationId,
                    request.IdempotencyKey,
                    request.CreatedAtUtc!.Value,
                    parsed),
                cancellationToken)
            .ConfigureAwait(false);
        // The runtime must report an evaluation together with the kernel result, both snapshot
        // evidences and an effective command; any gap is reported as the runtime being unavailable
        // rather than as a bad body.
        if (evaluated is not { IsEvaluated: true, KernelResult: var result, BootstrapEvidence: var bootstrap,
                FloorEvidence: var floor, EffectiveCommand: { } effective } ||
            result is null || bootstrap is null || floor is null)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosOrderItemFireIntakeResultV2.RuntimeUnavailableReason);
        }
        // Missing hashes or order are treated like a refusal; a null kernel code falls back to
        // "item-fire-rejected" in the returned reason.
        if (result.Disposition != PosOrderItemFireDisposition.Accepted ||
            result.PreStateSha256 is null ||
            result.ResultSha256 is null ||
            result.ResultingOrder is null)
        {
            logger?.LogInformation(
                "Local item fire refused by the shared kernel. Code={Code}", result.RejectionCode);
            HybridEdgeOperationRefusalCode.Record(result.RejectionCode);
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosOrderItemFireIntakeResultV2.RejectedCodePrefix +
                (result.RejectionCode ?? "item-fire-rejected"));
        }
        // An accepted fire that fires no items is refused here, and the side-effect factory would
        // otherwise throw on the same empty list.
        if (result.FiredOrderItemStableSyncIds.IsDefaultOrEmpty)
        {
            HybridEdgeOperationRefusalCode.Record("item-fire-nothing-waiting");
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosOrderItemFireIntakeResultV2.RejectedCodePrefix +
                "item-fire-nothing-waiting");
        }
        // The journal payload is built from the runtime's effective command, not from the
        // request's wire payload.
        var payload = PosOrderItemFireRuntimeAdapter.ToWire(effective).CreateCanonicalPayload();
        // Pins record which bootstrap and floor snapshot generations, versions and hashes the
        // kernel evaluated against.
        var pins = ImmutableArray.Create(
            Pin("pos-bootstrap-v1",
                binding, bootstrap.GenerationId, bootstrap.SnapshotVersion, bootstrap.PayloadSha256),
            Pin("pos-floor-v3",
                binding, floor.GenerationId, floor.SnapshotVersion, floor.PayloadSha256));
        // The aggregate id and expected version come from the effective command; OverlaySideEffect
        // later requires the journal command's version to equal the kernel's PreviousOrderVersion.
        return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(new(
            BusinessId: binding.BusinessId,
            NodeId: binding.NodeId,
            DeviceId: binding.DeviceId,
            UserId: binding.UserId,
            UserScopeSha256: binding.UserScopeSha256,
            RoleVersion: binding.RoleVersion,
            AggregateId: effective.OrderStableSyncId,
            ExpectedAggregateVersion: effective.ExpectedOrderVersion,
            CanonicalPayload: payload,
            KernelInputSha256: result.PreStateSha256,
            DeterministicResultHash: result.ResultSha256,
            Pins: pins,
            TransactionalSideEffect: HybridEdgePosOrderItemFireVerifiedSideEffectFactoryV2.Create(
                overlayStore, result),
            PosOrderItemFirePrintIntents.CreateForFire(
                request.OperationId, result, request.CreatedAtUtc.Value),
            true,
            default(ImmutableArray<string>)));
    }

    /// <summary>
    /// Each pin carries the binding's business, scope, role, node and device identity, with the
    /// third field left null.
    /// </summary>
    private static HybridEdgeCommandDispatchBundlePinV2 Pin(
        string bundleType,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        string generationId,
        string snapshotVersion,
        string payloadSha256)
        => new(
            bundleType,
            binding.BusinessId,
            null,
            binding.UserScopeSha256,
            binding.RoleVersion,
            binding.NodeId,
            binding.DeviceId,
            generationId,
            snapshotVersion,
            payloadSha256);
}

internal static class HybridEdgePosOrderItemFireHostAdapterV2
{
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request)
        => string.Equals(request.EntityType, "order", StringComparison.Ordinal) &&
            string.Equals(request.OperationType, "order.items-fired", StringComparison.Ordinal);

    /// <summary>
    /// Maps an intake result to an HTTP status, reason phrase and whether the request itself was at
    /// fault.
    /// </summary>
    internal static (int StatusCode, string ReasonPhrase, bool InvalidRequest) Status(
        HybridEdgePosOrderItemFireIntakeResultV2 result)
    {
        if (result.IsAccepted)
        {
            return (202, "Accepted", false);
        }
        // Prefixed kernel rejections are checked before the switch, so any kernel code maps to 409
        // with the request marked invalid.
        if (HybridEdgePosOrderItemFireIntakeResultV2.ReadKernelRejectionCode(result.Reason) is not null)
        {
            return (409, "Conflict", true);
        }
        // Unmatched reasons, including runtime-unavailable and journal-unavailable, become 503
        // with the request not marked invalid.
        return result.Reason switch
        {
            HybridEdgePosOrderItemFireIntakeResultV2.BodyInvalidReason => (
                400,
                "Bad Request",
                true),
            HybridEdgePosOrderItemFireIntakeResultV2.JournalConflictReason => (
                409,
                "Conflict",
                true),
            HybridEdgePosOrderItemFireIntakeResultV2.RequiresOnlineReason or
            HybridEdgePosOrderItemFireIntakeResultV2.DisabledReason => (
                422,
                "Unprocessable Entity",
                true),
            _ => (
                503,
                "Service Unavailable",
                false)
        };
    }
}

/// <summary>
/// Creates item-fire aggregate overlays only from the kernel's own immutable result.
/// It verifies that the write is bound to its journal command and uses the SQLite
/// transaction connection supplied by the caller.
/// </summary>
internal static class HybridEdgePosOrderItemFireVerifiedSideEffectFactoryV2
{
    /// <summary>
    /// Repeats the strategy's acceptance checks so the overlay write can only be built from a
    /// complete accepted result with at least one fired item.
    /// </summary>
    internal static IHybridEdgeCommandJournalV2TransactionalSideEffect Create(
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        PosOrderItemFireResult result)
    {
        ArgumentNullException.ThrowIfNull(overlayStore);
        ArgumentNullException.ThrowIfNull(result);
        if (result.Disposition != PosOrderItemFireDisposition.Accepted ||
            result.ResultingOrder is null ||
            result.ResultSha256 is null ||
            result.FiredOrderItemStableSyncIds.IsDefaultOrEmpty)
        {
            throw new InvalidOperationException("A complete accepted item fire is required for its local writes.");
        }

        return new OverlaySideEffect(overlayStore, result);
    }

    private sealed class OverlaySideEffect
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly HybridEdgeAggregateOverlayStoreV2 overlayStore;
        private readonly PosOrderItemFireResult result;

        public OverlaySideEffect(
            HybridEdgeAggregateOverlayStoreV2 overlayStore,
            PosOrderItemFireResult result)
        {
            this.overlayStore = overlayStore;
            this.result = result;
        }

        public ValueTask ApplyAsync(
            Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(context);
            // Command type, aggregate id and expected version must all match the kernel result;
            // e.g. a result with PreviousOrderVersion 7 refuses a journal command expecting
            // version 8.
            if (context.Command.CommandType != "order.items-fired" ||
                !string.Equals(context.Command.AggregateId, result.OrderStableSyncId, StringComparison.Ordinal) ||
                context.Command.ExpectedAggregateVersion != result.PreviousOrderVersion)
            {
                throw new InvalidDataException("The item-fire writes are not bound to their journal command.");
            }
            // The null-forgiving reads hold because Create rejected results lacking an order or
            // result hash.
            return overlayStore
                .CreateTransactionalSideEffect(HybridEdgePosOrderSnapshotOverlayV1.CreateWrite(
                    context.Command, result.ResultingOrder!, result.ResultSha256!))
                .ApplyAsync(connection, transaction, context, cancellationToken);
        }
    }
}

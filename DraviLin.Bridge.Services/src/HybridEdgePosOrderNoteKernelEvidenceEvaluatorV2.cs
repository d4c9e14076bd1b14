/*
 * Recomputes the kernel evidence, a pre-state hash and a result hash, for a journaled
 * order.note-updated command from its pinned bootstrap and floor bundle generations. Both
 * EvaluateAsync overloads funnel into EvaluateCoreAsync, one standalone and one inside a caller's
 * SQLite transaction. EvaluateCoreAsync checks the command contract and both pins, optionally asks
 * a current-state resolver for the order's latest note state, and hands off to Evaluate, which
 * replays the command through PosOrderNoteRuntimeAdapter. Mismatches and non-accepted kernel
 * outcomes surface as InvalidDataException, while cancellation propagates unchanged.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderNoteKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator,
        IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator
{
    /// <summary>
    /// When null, the order's current state comes only from the pinned floor snapshot inside
    /// Evaluate.
    /// </summary>
    private readonly HybridEdgeCurrentKitchenOrderStateResolver? currentOrderStateResolver;

    public HybridEdgePosOrderNoteKernelEvidenceEvaluatorV2(
        HybridEdgeCurrentKitchenOrderStateResolver? currentOrderStateResolver = null)
    {
        this.currentOrderStateResolver = currentOrderStateResolver;
    }

    /// <summary>
    /// Runs without a transaction; a configured resolver is called through its connectionless
    /// overload.
    /// </summary>
    public ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return EvaluateCoreAsync(
            null,
            null,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken);
    }

    /// <summary>
    /// Passes the caller's connection and transaction through, and the resolver's transactional
    /// overload receives them.
    /// </summary>
    public ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return EvaluateCoreAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken);
    }

    private async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();
        // Connection and transaction must both be null or both be set, and the transaction must
        // belong to that connection; otherwise the call fails before any evidence work.
        if ((connection is null) != (transaction is null)
            || (connection is not null && transaction!.Connection != connection))
        {
            throw new InvalidDataException(
                "The current order-note transaction is invalid.");
        }
        try
        {
            RequireRegisteredCommand(command);
            // Bootstrap must be the first pin and floor the second; RequireExactGeneration
            // enforces exactly two pins in that order.
            var bootstrap = RequireExactGeneration(
                command,
                exactGenerations,
                "pos-bootstrap-v1",
                0);
            var floor = RequireExactGeneration(
                command,
                exactGenerations,
                "pos-floor-v2",
                1);
            PosOrderNoteSnapshot? currentOrder = null;
            if (currentOrderStateResolver is not null)
            {
                PosOrderNoteSnapshot? seed = null;
                try
                {
                    // Maps the floor's snapshot of this order as a seed for the resolver. An order
                    // absent from the floor is tolerated here and leaves seed null, but if the
                    // resolver then returns null, Evaluate maps the floor again and that second
                    // mapping does not catch the not-found code.
                    seed = PosFloorOpenOrderSnapshotMapper
                        .MapCanonicalPayloadWithTrustedDigestForOrderNote(
                            floor.CanonicalPayloadUtf8,
                            floor.Pin.PayloadSha256,
                            command.BusinessId,
                            command.UserScopeSha256,
                            command.RoleVersion,
                            command.AggregateId);
                }
                catch (PosFloorOpenOrderSnapshotMappingException exception)
                    when (exception.Code == "floor-v2-order-not-found")
                {
                }
                // If ExpectedAggregateVersion is null, .Value throws InvalidOperationException,
                // which the catch below wraps as InvalidDataException.
                currentOrder = connection is null
                    ? await currentOrderStateResolver.ResolveOrderNoteCurrentStateAsync(
                            command.BusinessId,
                            command.NodeId,
                            command.AggregateId,
                            command.ExpectedAggregateVersion!.Value,
                            seed,
                            cancellationToken)
                        .ConfigureAwait(false)
                    : await currentOrderStateResolver.ResolveOrderNoteCurrentStateAsync(
                            connection,
                            transaction!,
                            command.BusinessId,
                            command.NodeId,
                            command.AggregateId,
                            command.ExpectedAggregateVersion!.Value,
                            seed,
                            cancellationToken)
                        .ConfigureAwait(false);
            }
            return Evaluate(
                command,
                bootstrap,
                floor,
                cancellationToken,
                currentOrder);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and InvalidDataException pass through unwrapped, and so does any
            // exception type not listed in the filter below.
            throw;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or InvalidOperationException
            or JsonException
            or KeyNotFoundException
            or NotSupportedException
            or OverflowException
            or PosBootstrapKernelSnapshotMappingException
            or PosFloorOpenOrderSnapshotMappingException)
        {
            // Each listed exception becomes an InvalidDataException carrying the original as its
            // inner exception, so recomputation failures share one type.
            throw new InvalidDataException(
                "The order-note kernel evidence could not be recomputed from exact pinned generations.",
                exception);
        }
    }

    private static HybridEdgeCommandKernelEvidenceV2 Evaluate(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGeneration bootstrap,
        HybridEdgeCommandJournalV2ExactGeneration floor,
        CancellationToken cancellationToken,
        PosOrderNoteSnapshot? currentNote = null)
    {
        // Starts as an empty array so the finally block has a buffer to zero even when
        // GetCanonicalPayloadJsonUtf8 throws before assignment.
        var payload = Array.Empty<byte>();
        try
        {
            payload = command.GetCanonicalPayloadJsonUtf8();
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            var notes = root.GetProperty("notes");
            // GetProperty throws KeyNotFoundException for a missing name, and GetString or
            // GetInt64 throws InvalidOperationException for a wrong kind; EvaluateCoreAsync wraps
            // both.
            var orderCommand = new PosOrderNoteCommand(
                root.GetProperty("orderSyncId").GetString(),
                root.GetProperty("expectedOrderVersion").GetInt64(),
                notes.ValueKind == JsonValueKind.Null ? null : notes.GetString());
            // The payload's order id and version must equal the command's aggregate binding; for
            // example, aggregate version 7 with expectedOrderVersion 8 is rejected.
            if (!string.Equals(command.AggregateId, orderCommand.OrderStableSyncId, StringComparison.Ordinal)
                || command.ExpectedAggregateVersion != orderCommand.ExpectedOrderVersion)
            {
                throw new InvalidDataException(
                    "The order-note payload does not match its aggregate binding.");
            }
            cancellationToken.ThrowIfCancellationRequested();
            var bootstrapSnapshot = PosBootstrapKernelSnapshotMapper
                .MapCanonicalPayloadWithTrustedDigest(
                    bootstrap.CanonicalPayloadUtf8,
                    bootstrap.Pin.PayloadSha256,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion);
            // The resolver's result takes precedence; without it the floor generation supplies the
            // order, and a snapshot with the wrong id or version is rejected just below.
            var currentOrderSeed =
                currentNote ?? PosFloorOpenOrderSnapshotMapper
                    .MapCanonicalPayloadWithTrustedDigestForOrderNote(
                    floor.CanonicalPayloadUtf8,
                    floor.Pin.PayloadSha256,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    orderCommand.OrderStableSyncId);
            if (!string.Equals(
                    command.AggregateId,
                    currentOrderSeed.OrderStableSyncId,
                    StringComparison.Ordinal)
                || command.ExpectedAggregateVersion != currentOrderSeed.Version)
            {
                throw new InvalidDataException(
                    "The exact floor-v2 generation does not match the order-note aggregate version.");
            }
            // Replays the parsed command against the bootstrap snapshot and current order,
            // stamping the request with the command's identity fields and both pins' snapshot
            // versions.
            var result = PosOrderNoteRuntimeAdapter.Execute(
                new PosOrderNoteRuntimeRequest(
                    command.BusinessId,
                    null,
                    command.NodeId,
                    command.DeviceId,
                    command.UserId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    bootstrap.Pin.SnapshotVersion,
                    floor.Pin.SnapshotVersion,
                    command.OperationId,
                    command.IdempotencyKey,
                    command.CreatedAtUtc,
                    orderCommand),
                bootstrapSnapshot,
                currentOrderSeed);
            // Only an accepted disposition with two well-formed hashes counts as evidence; a
            // rejected or malformed kernel result is an error here rather than evidence.
            if (result.Disposition != PosOrderNoteDisposition.Accepted
                || !IsSha(result.PreStateSha256)
                || !IsSha(result.ResultSha256))
            {
                throw new InvalidDataException(
                    "The order-note kernel did not produce accepted canonical evidence.");
            }
            return new HybridEdgeCommandKernelEvidenceV2(
                result.PreStateSha256,
                result.ResultSha256);
        }
        finally
        {
            // Clears the canonical payload bytes whether evaluation succeeds or throws.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    private static void RequireRegisteredCommand(HybridEdgeTypedPosCommandV2 command)
    {
        // Every contract field must match order.note-updated version 1 on engine pos-kernel-v10.
        // The descriptor must also be the same instance the registry returns, not merely an equal
        // one.
        if (!string.Equals(
                command.CommandType,
                "order.note-updated",
                StringComparison.Ordinal)
            || command.CommandContractVersion != 1
            || !string.Equals(
                command.EngineVersion,
                "pos-kernel-v10",
                StringComparison.Ordinal)
            || !string.Equals(
                command.AggregateType,
                "order",
                StringComparison.Ordinal)
            || !string.Equals(
                command.RequiredCapability,
                "order-offline",
                StringComparison.Ordinal)
            || !string.Equals(
                command.RequiredPermission,
                "CanCreateNewOrder",
                StringComparison.Ordinal)
            || !ReferenceEquals(
                command.Descriptor,
                HybridEdgePosCommandRegistryV2.Require(
                    command.CommandType,
                    command.CommandContractVersion,
                    command.EngineVersion)))
        {
            throw new InvalidDataException(
                "The command is not the registered order.note-updated contract.");
        }
    }

    private static HybridEdgeCommandJournalV2ExactGeneration RequireExactGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        string bundleType,
        int index)
    {
        // The command and the generation set must each hold exactly two entries, and the pin at
        // the given index must carry the expected bundle type, so pins ordered floor then
        // bootstrap fail at index 0.
        if (command.BundlePins.Length != 2
            || generations.Generations.Length != 2
            || !string.Equals(
                command.BundlePins[index].BundleType,
                bundleType,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The order-note command requires exact bootstrap-v1 and floor-v2 pins.");
        }
        // The generation is looked up by bundle type, and its pin must then equal the command's
        // pin at that index.
        var generation = generations.Require(bundleType);
        if (!Equals(generation.Pin, command.BundlePins[index]))
        {
            throw new InvalidDataException(
                "An exact order-note generation does not match its command pin.");
        }
        return generation;
    }

    private static bool IsSha(string? value)
    {
        // Requires exactly 64 lowercase hex characters: an uppercase 'A' or a 63-character string
        // fails, and null fails through the null-conditional length.
        return value?.Length == 64
            && value.All(static character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }
}

/// <summary>
/// Groups a bundle acquisition request with the node, user, operation, idempotency key, creation
/// time and parsed note command; unlike the PosOrderNoteRuntimeRequest built in Evaluate, it
/// carries no device, scope, role or snapshot versions.
/// </summary>
internal sealed record HybridEdgePosOrderNoteRuntimeRequest(
    HybridEdgeBundleAcquisitionRequest BundleRequest,
    string NodeId,
    string UserId,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderNoteCommand Command);

/*
 * Recomputes the pre-state and result hashes for an order.item-note-updated command from the two
 * bundle generations its pins name. The public EvaluateAsync overloads return only the evidence
 * part of EvaluateExactAsync. Both EvaluateExactAsync overloads lead into EvaluateExactCoreAsync,
 * with or without a caller's connection and transaction. The core checks the command against the
 * registered contract and selects the bootstrap generation (pin 0) and the floor generation (pin
 * 1). EvaluateMaterialAsync then parses the payload, maps the bootstrap snapshot and an optional
 * signed floor snapshot, and resolves the current order through the injected resolver. It runs the
 * kernel adapter and returns evidence only for an accepted result with lowercase SHA-256 hashes.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Evaluates an item-note v2 command only from its exact pinned bootstrap/floor
/// generations. It verifies the local signed base against the signed command
/// version, opens two immutable in-memory snapshots, and runs the existing
/// item-note kernel without persisting either snapshot.
/// </summary>
internal sealed class HybridEdgePosOrderItemNoteKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator,
        IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator
{
    /// <summary>
    /// The next three constants are compared ordinally against the command in
    /// RequireRegisteredCommand.
    /// </summary>
    private const int CommandContractVersion = 1;
    private const string AggregateType = "order";
    private const string RequiredCapability = "order-offline";

    /// <summary>
    /// When no resolver is given, EvaluateMaterialAsync throws InvalidEvidence only after parsing
    /// and mapping have already run.
    /// </summary>
    private readonly HybridEdgeCurrentKitchenOrderStateResolver?
        _currentOrderStateResolver;

    /// <summary>Initializes the exact item-note evidence evaluator.</summary>
    public HybridEdgePosOrderItemNoteKernelEvidenceEvaluatorV2(
        HybridEdgeCurrentKitchenOrderStateResolver? currentOrderStateResolver = null)
    {
        _currentOrderStateResolver = currentOrderStateResolver;
    }

    /// <summary>
    /// Computes canonical acceptance/rejection evidence for one locally bound
    /// item-note command without applying its floor patch or changing the POS DB.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        // The kernel result is dropped, and callers of this interface receive only the two hashes.
        var evaluation = await EvaluateExactAsync(
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken)
            .ConfigureAwait(false);
        return evaluation.KernelEvidence;
    }

    /// <summary>
    /// Computes item-note acceptance/rejection evidence on a caller-owned
    /// SQLite transaction, reusing its atomic floor identity under that same
    /// transaction.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        var evaluation = await EvaluateExactAsync(
                connection,
                transaction,
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken)
            .ConfigureAwait(false);
        return evaluation.KernelEvidence;
    }

    /// <summary>
    /// Computes the exact kernel state behind a v2 item-note acceptance or
    /// rejection without any floor patch or local database write.
    /// </summary>
    internal ValueTask<HybridEdgePosOrderItemNoteExactEvaluationV2>
        EvaluateExactAsync(
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            CancellationToken cancellationToken)
    {
        // A null connection and a null transaction select the resolver overload that opens no
        // caller transaction.
        return EvaluateExactCoreAsync(
            connection: null,
            transaction: null,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken);
    }
    /// <summary>
    /// Computes exact item-note state on a caller-owned SQLite transaction. Both
    /// bootstrap compatibility scope and, when available, the floor's effective
    /// current permissions are read on that transaction before acceptance can
    /// change them.
    /// </summary>
    internal ValueTask<HybridEdgePosOrderItemNoteExactEvaluationV2>
        EvaluateExactAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            CancellationToken cancellationToken)
    {
        // These checks reject a null pair here. The core also allows null only when both are null.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);

        return EvaluateExactCoreAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken);
    }

    private async ValueTask<HybridEdgePosOrderItemNoteExactEvaluationV2>
        EvaluateExactCoreAsync(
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
        // The connection and the transaction must be both null or both set. When set, the
        // transaction must belong to that same connection instance.
        if ((connection is null) != (transaction is null) ||
            (connection is not null &&
                !ReferenceEquals(transaction!.Connection, connection)))
        {
            throw InvalidEvidence();
        }

        try
        {
            RequireRegisteredCommand(command);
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

            return await EvaluateMaterialAsync(
                    connection,
                    transaction,
                    command,
                    bootstrap,
                    floor,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception)
            when (exception is ArgumentException or
                InvalidOperationException or
                JsonException or
                KeyNotFoundException or
                NotSupportedException or
                OverflowException or
                PosBootstrapKernelSnapshotMappingException or
                PosFloorOpenOrderSnapshotMappingException)
        {
            throw new InvalidDataException(
                "The item-note kernel evidence could not be recomputed from the exact pinned generations.",
                exception);
        }
    }

    private async ValueTask<HybridEdgePosOrderItemNoteExactEvaluationV2>
        EvaluateMaterialAsync(
            SqliteConnection? connection,
            SqliteTransaction? transaction,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGeneration bootstrap,
            HybridEdgeCommandJournalV2ExactGeneration floor,
            CancellationToken cancellationToken)
    {
        // The variable starts as an empty array so that the finally block can zero it even if
        // reading the payload throws.
        var commandPayload = Array.Empty<byte>();
        try
        {
            commandPayload = command.GetCanonicalPayloadJsonUtf8();
            // ParseCommand uses GetProperty without shape checks, so a missing property surfaces
            // as KeyNotFoundException and is wrapped by the core.
            var kernelCommand = ParseCommand(commandPayload);
            // The envelope's aggregate id and expected version must match the ids inside the
            // payload before any snapshot is mapped.
            RequireAggregateBinding(command, kernelCommand);
            cancellationToken.ThrowIfCancellationRequested();

            // The bootstrap bytes are mapped against the pinned digest and the command's business,
            // user scope and role version.
            var bootstrapSnapshot =
                PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                    bootstrap.CanonicalPayloadUtf8,
                    bootstrap.Pin.PayloadSha256,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion);
            cancellationToken.ThrowIfCancellationRequested();

            // This stays null when the signed floor does not contain the order.
            PosOrderItemCancelSnapshot? signedFloorSnapshot = null;
            try
            {
                signedFloorSnapshot =
                    PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigestForItemCancel(
                        floor.CanonicalPayloadUtf8,
                        floor.Pin.PayloadSha256,
                        command.BusinessId,
                        command.UserScopeSha256,
                        command.RoleVersion,
                        kernelCommand.OrderStableSyncId);
                // A floor snapshot that maps successfully must also pass the signed-base checks,
                // or the whole evaluation fails.
                RequireSignedFloorBinding(command, signedFloorSnapshot);
            }
            catch (PosFloorOpenOrderSnapshotMappingException exception)
                when (exception.Code == "floor-v2-order-not-found")
            {
                // An order missing from the signed floor is resolved from the
                // current local state without a signed base.
            }

            var orderStateResolver = _currentOrderStateResolver
                ?? throw InvalidEvidence();
            // The resolver overload is chosen by whether a caller transaction was supplied, so
            // reads happen on that transaction when one exists.
            var currentOrderState = connection is null
                ? await orderStateResolver
                    .ResolveCurrentStateFromVerifiedFloorAsync(
                        command.BusinessId,
                        command.NodeId,
                        kernelCommand.OrderStableSyncId,
                        kernelCommand.ExpectedOrderVersion,
                        signedFloorSnapshot,
                        cancellationToken)
                    .ConfigureAwait(false)
                : await orderStateResolver
                    .ResolveCurrentStateFromVerifiedFloorAsync(
                        connection,
                        transaction!,
                        command.BusinessId,
                        command.NodeId,
                        kernelCommand.OrderStableSyncId,
                        kernelCommand.ExpectedOrderVersion,
                        signedFloorSnapshot,
                        cancellationToken)
                    .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            // BranchId is passed as null. Both snapshot versions come from the pins, and the floor
            // pin digest is passed alongside the bootstrap snapshot.
            var result = PosOrderItemNoteRuntimeAdapter.Execute(
                new PosOrderItemNoteRuntimeRequest(
                    command.BusinessId,
                    BranchId: null,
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
                    kernelCommand),
                bootstrapSnapshot,
                floor.Pin.PayloadSha256,
                currentOrderState.Order);

            // Any disposition other than Accepted throws, as does a hash that is not 64 lowercase
            // hex characters, so this path never returns rejection evidence.
            if (result.Disposition != PosOrderItemNoteDisposition.Accepted ||
                !IsLowercaseSha256(result.PreStateSha256) ||
                !IsLowercaseSha256(result.ResultSha256))
            {
                throw new InvalidDataException(
                    "The item-note kernel did not produce accepted canonical evidence.");
            }

            return new HybridEdgePosOrderItemNoteExactEvaluationV2(
                result,
                new HybridEdgeCommandKernelEvidenceV2(
                    result.PreStateSha256,
                    result.ResultSha256));
        }
        finally
        {
            // The payload bytes are cleared on every exit, whether the method returns or throws.
            CryptographicOperations.ZeroMemory(commandPayload);
        }
    }

    private static void RequireRegisteredCommand(HybridEdgeTypedPosCommandV2 command)
    {
        // Each contract field must match exactly: the command type, contract version 1, the engine
        // version, the aggregate type, the capability and the permission. The descriptor must
        // carry no increase or decrease permission.
        if (!string.Equals(
                command.CommandType,
                "order.item-note-updated",
                StringComparison.Ordinal) ||
            command.CommandContractVersion != CommandContractVersion ||
            !string.Equals(
                command.EngineVersion,
                "pos-kernel-v9",
                StringComparison.Ordinal) ||
            !string.Equals(
                command.AggregateType,
                AggregateType,
                StringComparison.Ordinal) ||
            !string.Equals(
                command.RequiredCapability,
                RequiredCapability,
                StringComparison.Ordinal) ||
            !string.Equals(
                command.RequiredPermission,
                "CanCreateNewOrder",
                StringComparison.Ordinal) ||
            command.Descriptor.IncreaseRequiredPermission is not null ||
            command.Descriptor.DecreaseRequiredPermission is not null)
        {
            throw new InvalidDataException(
                "The command is not the registered order.item-note-updated shared-kernel contract.");
        }

        // Reference equality requires the very descriptor instance the registry returns, not just
        // an equal copy.
        if (!ReferenceEquals(
                HybridEdgePosCommandRegistryV2.Require(
                    command.CommandType,
                    command.CommandContractVersion,
                    command.EngineVersion),
                command.Descriptor))
        {
            throw new InvalidDataException(
                "The command descriptor is not the registered item-note descriptor.");
        }
    }

    private static HybridEdgeCommandJournalV2ExactGeneration
        RequireExactGeneration(HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
            string bundleType,
            int pinIndex)
    {
        // The command must carry exactly two pins and the generation set exactly two generations.
        // The index check also keeps the indexer below in range.
        if (command.BundlePins.IsDefaultOrEmpty ||
            command.BundlePins.Length != 2 ||
            exactGenerations.Generations.Length != 2 ||
            pinIndex < 0 ||
            pinIndex >= command.BundlePins.Length)
        {
            throw new InvalidDataException(
                "The item-note command does not contain its exact two kernel bundle pins.");
        }

        var pin = command.BundlePins[pinIndex];
        // The bundle type is fixed by position, so swapping the two pins fails even if both are
        // valid.
        if (!string.Equals(pin.BundleType, bundleType, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The item-note bundle pin order does not match the registered kernel contract.");
        }

        var generation = exactGenerations.Require(bundleType);
        // The stored generation's pin must equal the command's pin at that index.
        if (!Equals(generation.Pin, pin))
        {
            throw new InvalidDataException(
                "An exact item-note bundle generation does not match the command pin.");
        }

        return generation;
    }

    private static PosOrderItemNoteCommand ParseCommand(
        ReadOnlyMemory<byte> canonicalPayload)
    {
        // The payload is expected to be canonical already, since values are read directly without
        // the parser's validation.
        using var document = JsonDocument.Parse(canonicalPayload);
        var root = document.RootElement;

        var lines = ImmutableArray.CreateBuilder<PosOrderItemNoteLineCommand>();
        foreach (var item in root.GetProperty("items").EnumerateArray())
        {
            var notes = item.GetProperty("notes");
            lines.Add(new PosOrderItemNoteLineCommand(
                item.GetProperty("orderItemSyncId").GetString()!,
                notes.ValueKind == JsonValueKind.Null ? null : notes.GetString()));
        }

        return new PosOrderItemNoteCommand(
            root.GetProperty("orderSyncId").GetString()!,
            root.GetProperty("expectedOrderVersion").GetInt64(),
            lines.ToImmutable());
    }

    private static void RequireAggregateBinding(
        HybridEdgeTypedPosCommandV2 command,
        PosOrderItemNoteCommand kernelCommand)
    {
        if (!string.Equals(
                command.AggregateId,
                kernelCommand.OrderStableSyncId,
                StringComparison.Ordinal) ||
            command.ExpectedAggregateVersion !=
                kernelCommand.ExpectedOrderVersion)
        {
            throw new InvalidDataException(
                "The item-note payload does not match its aggregate binding.");
        }
    }

    private static void RequireSignedFloorBinding(
        HybridEdgeTypedPosCommandV2 command,
        PosOrderItemCancelSnapshot? floor)
    {
        // The floor order must have a version from 1 up to the expected version. For example, with
        // an expected version of 7, a floor version of 5 passes and 8 fails. The floor's snapshot
        // hash must equal the order's snapshot hash.
        if (floor?.Order is null ||
            command.ExpectedAggregateVersion is not { } expectedVersion ||
            expectedVersion < 1 ||
            !string.Equals(
                command.AggregateId,
                floor.Order.OrderStableSyncId,
                StringComparison.Ordinal) ||
            floor.Order.Version < 1 ||
            floor.Order.Version > expectedVersion ||
            !string.Equals(
                floor.SnapshotHash,
                floor.Order.SnapshotHash,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The exact floor-v2 generation is not a valid item-note signed base.");
        }
    }

    private static bool IsLowercaseSha256(string? value)
    {
        // For example, a 64-character hash with any uppercase letter, or a 63-character hash,
        // fails.
        return value is { Length: 64 } &&
            value.All(static character =>
                (character is >= '0' and <= '9') ||
                (character is >= 'a' and <= 'f'));
    }

    private static InvalidDataException InvalidEvidence()
    {
        // This one error is used both for a mismatched connection and transaction pair and for a
        // missing resolver.
        return new InvalidDataException(
            "The item-note transaction-bound kernel evidence is unavailable.");
    }
}

/*
 * Recomputes kernel evidence for a table-state command, a pre-state hash and a result hash, from
 * the exact bootstrap and floor generations the command pins. Both public EvaluateAsync overloads
 * funnel into EvaluateCoreAsync. The transactional overload first checks that the transaction
 * belongs to the given connection, then passes both through for the optional current-table read.
 * The core checks the command contract and both pins, parses and cross-checks the payload, and
 * builds the bootstrap and floor snapshots. It then runs the runtime adapter and returns its two
 * hashes only for an accepted result. The listed mapping and parse failures are rethrown as
 * InvalidDataException; cancellation passes through unchanged.
 */
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal sealed class
    HybridEdgePosTableOperationalStateKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator,
      IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator
{
    /// <summary>
    /// When this is null, the floor snapshot is mapped straight from the pinned floor payload. When
    /// it is set, the snapshot comes from HybridEdgeCurrentTableOperationalState.ReadAsync, which
    /// also receives that pinned payload and digest.
    /// </summary>
    private readonly HybridEdgeCurrentTableAvailability _currentTables;

    public HybridEdgePosTableOperationalStateKernelEvidenceEvaluatorV2(
        HybridEdgeCurrentTableAvailability currentTables = null)
    {
        _currentTables = currentTables;
    }

    /// <summary>
    /// Non-transactional entry point; connection and transaction stay null throughout.
    /// </summary>
    public ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
        => EvaluateCoreAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken);

    public ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        // A transaction from a different connection is rejected before any evaluation work starts.
        if (!ReferenceEquals(transaction.Connection, connection))
        {
            throw new InvalidDataException(
                "The table-state evaluation transaction is invalid.");
        }
        return EvaluateCoreAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken,
            connection,
            transaction);
    }

    private async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateCoreAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken,
        SqliteConnection connection = null,
        SqliteTransaction transaction = null)
    {
        // These null checks and the first cancellation check run outside the try, so their
        // exceptions are never wrapped.
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // The contract is checked first. Then pin index 0 must be the bootstrap bundle and pin
            // index 1 the floor bundle, the only order RequireExactGeneration accepts.
            RequireRegisteredCommand(command);
            var bootstrap = RequireExactGeneration(
                command,
                exactGenerations,
                "pos-bootstrap-v1",
                0);
            var floor = RequireExactGeneration(
                command,
                exactGenerations,
                "pos-floor-v3",
                1);
            return await EvaluateAsync(
                    command,
                    bootstrap,
                    floor,
                    cancellationToken,
                    connection,
                    transaction)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown as is, so that cancellation is never turned into a data error by the
            // filtered catch below.
            throw;
        }
        catch (InvalidDataException)
        {
            // InvalidDataException from the inner checks passes through unchanged instead of being
            // wrapped a second time.
            throw;
        }
        catch (Exception exception)
            when (exception is ArgumentException
                or InvalidOperationException
                or JsonException
                or KeyNotFoundException
                or NotSupportedException
                or OverflowException
                or PosBootstrapKernelSnapshotMappingException
                or PosFloorOpenOrderSnapshotMappingException)
        {
            // Only the listed exception types are wrapped, with the original kept as the inner
            // exception; any other type propagates as is.
            throw new InvalidDataException(
                "The table-state kernel evidence could not be recomputed from the exact pinned generations.",
                exception);
        }
    }

    private async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGeneration bootstrap,
        HybridEdgeCommandJournalV2ExactGeneration floor,
        CancellationToken cancellationToken,
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        // Starting from an empty array lets the finally block zero the buffer even if reading the
        // payload throws; zeroing an empty array does nothing.
        var payload = Array.Empty<byte>();
        try
        {
            payload = command.GetCanonicalPayloadJsonUtf8();
            var kernelCommand =
                PosTableOperationalStateCommandPayloadParser.Parse(payload);
            // The payload must bind to the same aggregate as the command envelope: the table id
            // must equal AggregateId, and the expected table version must equal
            // ExpectedAggregateVersion.
            if (!string.Equals(
                    command.AggregateId,
                    kernelCommand.TableStableSyncId,
                    StringComparison.Ordinal)
                || command.ExpectedAggregateVersion !=
                    kernelCommand.ExpectedTableVersion)
            {
                throw new InvalidDataException(
                    "The table-state payload does not match its aggregate binding.");
            }
            // Cancellation is checked again before the snapshot mapping and before the runtime
            // run.
            cancellationToken.ThrowIfCancellationRequested();
            var bootstrapSnapshot =
                PosBootstrapKernelSnapshotMapper
                    .MapCanonicalPayloadWithTrustedDigest(
                        bootstrap.CanonicalPayloadUtf8,
                        bootstrap.Pin.PayloadSha256,
                        command.BusinessId,
                        command.UserScopeSha256,
                        command.RoleVersion);
            // Both branches scope the floor snapshot to the payload's table id.
            var floorSnapshot = _currentTables is null
                ? PosFloorOpenOrderSnapshotMapper
                    .MapCanonicalPayloadWithTrustedDigestForTableState(
                        floor.CanonicalPayloadUtf8,
                        floor.Pin.PayloadSha256,
                        command.BusinessId,
                        command.UserScopeSha256,
                        command.RoleVersion,
                        kernelCommand.TableStableSyncId)
                : await HybridEdgeCurrentTableOperationalState.ReadAsync(
                        _currentTables,
                        command.BusinessId,
                        command.NodeId,
                        command.UserScopeSha256,
                        command.RoleVersion,
                        floor.CanonicalPayloadUtf8,
                        floor.Pin.PayloadSha256,
                        kernelCommand.TableStableSyncId,
                        cancellationToken,
                        connection,
                        transaction)
                    .ConfigureAwait(false);
            // The floor snapshot must describe the same table at the expected version. For
            // example, if the command expects version 7 but the snapshot's OccupancyVersion is 8,
            // this throws instead of running the kernel on a different state.
            if (!string.Equals(
                    command.AggregateId,
                    floorSnapshot.Table.TableStableSyncId,
                    StringComparison.Ordinal)
                || command.ExpectedAggregateVersion !=
                    floorSnapshot.Table.OccupancyVersion)
            {
                throw new InvalidDataException(
                    "The exact floor-v3 generation does not match the table-state aggregate version.");
            }
            cancellationToken.ThrowIfCancellationRequested();
            // The snapshot versions in the request come from the two pins, so the run is tied to
            // the exact generations that were checked above.
            var runtimeResult =
                PosTableOperationalStateRuntimeAdapter
                    .ExecuteWithContext(
                        new PosTableOperationalStateRuntimeRequest(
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
                            kernelCommand),
                        bootstrapSnapshot,
                        floorSnapshot);
            // Evidence is returned only for an Accepted disposition with both hashes in the
            // 64-character lowercase hex form that IsSha checks. Any other disposition is an error
            // here, not an outcome.
            if (runtimeResult.Result.Disposition !=
                    PosTableOperationalStateDisposition.Accepted
                || !IsSha(runtimeResult.Result.PreStateSha256)
                || !IsSha(runtimeResult.Result.ResultSha256))
            {
                throw new InvalidDataException(
                    "The table-state kernel did not produce accepted canonical evidence.");
            }
            return new HybridEdgeCommandKernelEvidenceV2(
                runtimeResult.Result.PreStateSha256,
                runtimeResult.Result.ResultSha256);
        }
        finally
        {
            // Clears this copy of the canonical payload on every exit path, including throws.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Every fixed contract field must match exactly. Descriptor must also be the same instance the
    /// registry returns for this type, contract version and engine version, so a copy with equal
    /// values still fails.
    /// </summary>
    private static void RequireRegisteredCommand(
        HybridEdgeTypedPosCommandV2 command)
    {
        if (!string.Equals(
                command.CommandType,
                "table.operational-state-changed",
                StringComparison.Ordinal)
            || command.CommandContractVersion != 1
            || !string.Equals(
                command.EngineVersion,
                "pos-table-operational-state-kernel-v1",
                StringComparison.Ordinal)
            || !string.Equals(
                command.AggregateType,
                "table",
                StringComparison.Ordinal)
            || !string.Equals(
                command.RequiredCapability,
                "table-operational-state-offline",
                StringComparison.Ordinal)
            || !string.Equals(
                command.RequiredPermission,
                "CanMoveTable",
                StringComparison.Ordinal)
            || !ReferenceEquals(
                command.Descriptor,
                HybridEdgePosCommandRegistryV2.Require(
                    command.CommandType,
                    command.CommandContractVersion,
                    command.EngineVersion)))
        {
            throw new InvalidDataException(
                "The command is not the registered table-state contract.");
        }
    }

    private static HybridEdgeCommandJournalV2ExactGeneration RequireExactGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        string bundleType,
        int index)
    {
        // Both arrays must hold exactly two entries, and the pin at the given index must carry the
        // expected bundle type. If the bootstrap and floor pins are swapped, the type check fails
        // for both indexes.
        if (command.BundlePins.Length != 2
            || generations.Generations.Length != 2
            || index < 0
            || index >= command.BundlePins.Length
            || !string.Equals(
                command.BundlePins[index].BundleType,
                bundleType,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The table-state command requires exact bootstrap-v1 and floor-v3 pins.");
        }
        var generation = generations.Require(bundleType);
        // The generation found by bundle type must equal the command's own pin under the pin
        // type's equality, not merely have the same type.
        if (!Equals(generation.Pin, command.BundlePins[index]))
        {
            throw new InvalidDataException(
                "An exact table-state generation does not match its command pin.");
        }
        return generation;
    }

    /// <summary>
    /// Uses the same 64-character lowercase hex rule as the parser's TryReadSha; null or uppercase
    /// input gives false.
    /// </summary>
    private static bool IsSha(string value)
        => value is { Length: 64 } raw
            && raw.All(static character =>
                character is >= 'a' and <= 'f'
                    or >= '0' and <= '9');
}

using System.Buffers;
using System.Data;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeAggregateOverlayStoreV2
{
    internal enum SettledScopeExclusion
    {
        None,
        WholeOperations,
        InventoryLines
    }

    private async Task<(PosCashShiftStateSnapshot? OriginalAggregate, HybridEdgeCurrentCashShiftState?CurrentCashIdentity)?> ReadCashShiftOpenGuardLifecycleAsync(
        HybridEdgeTypedPosCommandV2 command,
        long? historicalVersion,
        PosCashShiftLifecycleSnapshotPayloadV1 signed,
        string shiftId,
        int businessId,
        string nodeId,
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // The signed snapshot's version is the history starting epoch only when it describes this
        // same shift; otherwise history is read from version 1.
        var historicalEpoch = signed.ActiveShift?.CashShiftStableSyncId == shiftId
            ? signed.ActiveShift.Version
            : 1L;
        var history = await ReadCashShiftHistoryAsync(
            businessId,
            nodeId,
            shiftId,
            cancellationToken,
            connection,
            transaction,
            historicalEpoch).ConfigureAwait(false);
        // A historical read must match exactly one recorded entry for the command, with the same
        // predecessor version and payload kind, or the overlay is rejected.
        if (historicalVersion is not null)
        {
            if (command is null)
            {
                throw InvalidOverlay();
            }
            var expectedType = command.CommandType switch
            {
                "cash-shift.lifecycle" => "pos-cash-shift-lifecycle-v1",
                "cash-movement.created" => "pos-cash-movement-v1",
                _ => throw InvalidOverlay()
            };
            // SingleOrDefault throws when two entries share the command hash, so duplicates never
            // pass as a predecessor.
            var predecessor = history.Entries.SingleOrDefault(entry =>
                entry.CommandSha256 == command.ComputeCanonicalSha256());
            if (predecessor is null ||
                predecessor.CommandSha256 != command.ComputeCanonicalSha256() ||
                predecessor.PreviousAggregateVersion != historicalVersion ||
                predecessor.PayloadKind != expectedType)
            {
                throw InvalidOverlay();
            }
            await ReadExactProtectedCommandAsync(
                connection,
                transaction,
                predecessor,
                cancellationToken).ConfigureAwait(false);
        }

        PosCashShiftStateSnapshot? original = signed.ActiveShift is { } active &&
            active.CashShiftStableSyncId == shiftId
                ? new PosCashShiftStateSnapshot(
                    active.CashShiftStableSyncId,
                    active.RegisterStableSyncId,
                    active.Version,
                    active.UserId,
                    active.CurrencyCode,
                    active.IsOpen,
                    active.OpeningAmount,
                    active.ExpectedClosingAmount,
                    active.ActualClosingAmount,
                    active.OpenedAtUtc,
                    active.ClosedAtUtc)
                : null;
        // Only one Open entry is allowed; once set, any further Open lifecycle entry is rejected.
        long? requiredOpenRegisterEpoch = null;
        foreach (var entry in history.Entries.Where(entry =>
                     entry.PayloadKind == "pos-cash-shift-lifecycle-v1"))
        {
            var predecessor = HybridEdgeAggregateOverlayStoreV2.ReadCashShiftOpenGuardLifecycle(entry);
            var typed = await ReadExactProtectedCommandAsync(
                connection,
                transaction,
                entry,
                cancellationToken).ConfigureAwait(false);
            // Every lifecycle entry must agree with its protected command on user and with the
            // signed register.
            if (predecessor.Intent.UserId != typed.UserId ||
                predecessor.Intent.RegisterStableSyncId != signed.Register.RegisterStableSyncId)
            {
                throw InvalidOverlay();
            }
            if (!predecessor.Intent.IsOpen)
            {
                continue;
            }

            var body = typed.GetCanonicalPayloadJsonUtf8();
            try
            {
                var openPayload = HybridEdgePosCashShiftLifecyclePayloadV1.Parse(body);
                // An Open must move the shift from version 0 to 1 and cannot name a register epoch
                // later than the signed register's.
                if (requiredOpenRegisterEpoch is not null ||
                    openPayload.Operation != "Open" ||
                    openPayload.ExpectedCashShiftVersion != 0 ||
                    predecessor.PreviousVersion != 0 ||
                    predecessor.ResultingVersion != 1 ||
                    openPayload.RegisterStableSyncId != signed.Register.RegisterStableSyncId ||
                    openPayload.CashShiftStableSyncId != shiftId ||
                    openPayload.RegisterEpoch > signed.Register.RegisterEpoch)
                {
                    throw InvalidOverlay();
                }
                requiredOpenRegisterEpoch = openPayload.RegisterEpoch;
                // With no signed snapshot for this shift, the Open entry becomes the original
                // state at version 1 with no closing amount.
                original ??= new PosCashShiftStateSnapshot(
                    predecessor.Intent.CashShiftStableSyncId,
                    predecessor.Intent.RegisterStableSyncId,
                    1L,
                    predecessor.Intent.UserId,
                    predecessor.Intent.CurrencyCode,
                    true,
                    predecessor.Intent.OpeningAmount,
                    predecessor.Intent.ExpectedClosingAmount,
                    0m,
                    predecessor.Intent.OccurredAtUtc,
                    null);
            }
            finally
            {
                // The canonical payload is wiped even when parsing or validation throws.
                CryptographicOperations.ZeroMemory(body);
            }
        }
        // No signed shift and no recorded Open means there is nothing to guard.
        if (original is null)
        {
            return null;
        }
        if (original.CashShiftStableSyncId != shiftId ||
            original.RegisterStableSyncId != signed.Register.RegisterStableSyncId ||
            !original.IsOpen)
        {
            throw InvalidOverlay();
        }
        // Epoch precedence: projection, then the Open entry, then the signed register. For
        // example, projection absent, Open at 4, signed 5 gives 4, which then fails below unless a
        // projection shows catch-up.
        var historyEpoch = history.LocalCurrent?.Balance.RegisterEpoch
            ?? requiredOpenRegisterEpoch
            ?? signed.Register.RegisterEpoch;
        if (historyEpoch > signed.Register.RegisterEpoch ||
            requiredOpenRegisterEpoch is { } requiredEpoch &&
            historyEpoch < requiredEpoch)
        {
            throw InvalidOverlay();
        }
        var currentCash = new HybridEdgeCurrentCashShiftState(
            original.CashShiftStableSyncId,
            original.RegisterStableSyncId,
            historyEpoch,
            original.Version,
            original.CurrencyCode,
            original.ExpectedClosingAmount,
            IsOpen: true);
        // Without a historical version, the fold target is the highest of original, projection and
        // entry versions; e.g. original 1, projection 3, entries up to 5 gives 5.
        var current = HybridEdgeCurrentCashShiftStateResolver.FoldHistory(
            businessId,
            nodeId,
            currentCash,
            history.Entries,
            history.LocalCurrent,
            historicalVersion ?? Math.Max(
                original.Version,
                Math.Max(
                    history.LocalCurrent?.Balance.CashShiftVersion
                        ?? original.Version,
                    history.Entries.Select(entry =>
                            entry.ResultingAggregateVersion)
                        .DefaultIfEmpty(original.Version)
                        .Max())));
        if (history.LocalCurrent is { } historyProjection)
        {
            // Only continuity-sourced movements with a nonzero session need their lifecycle
            // sources confirmed.
            var lifecycleSourceMovements = historyProjection.Movements
                .Where(movement =>
                    movement.SourceKind == HybridEdgeContinuityV1.SourceKind &&
                    movement.SourceSessionId != 0);
            await RequireLifecycleMovementSourcesAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                lifecycleSourceMovements,
                cancellationToken).ConfigureAwait(false);
            // A projection behind the signed register epoch is accepted only if a lifecycle fence
            // shows it has caught up.
            if (historyProjection.Balance.RegisterEpoch < signed.Register.RegisterEpoch &&
                !await HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1.HasCaughtUpLifecycleFenceContinuityAsync(
                    connection,
                    transaction,
                    historyProjection.Balance,
                    signed.Register.RegisterEpoch,
                    cancellationToken).ConfigureAwait(false))
            {
                throw InvalidOverlay();
            }
        }
        else if (historyEpoch != signed.Register.RegisterEpoch)
        {
            throw InvalidOverlay();
        }
        // A closed shift takes its closing time from its lifecycle entry; Single throws if there
        // is not exactly one.
        DateTimeOffset? closedAtUtc = current.IsOpen
            ? null
            : history.Entries
                .Where(entry => entry.PayloadKind == "pos-cash-shift-lifecycle-v1")
                .Select(HybridEdgeAggregateOverlayStoreV2.ReadCashShiftOpenGuardLifecycle)
                .Single()
                .Intent.OccurredAtUtc;
        // Identity fields come from the original; only version, open state, expected amount and
        // closing time are replaced.
        return (
            original with
            {
                Version = current.Version,
                IsOpen = current.IsOpen,
                ExpectedClosingAmount = current.ExpectedClosingAmount,
                ClosedAtUtc = closedAtUtc
            },
            current);
    }
}

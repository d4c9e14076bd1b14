/*
 * Runs interrupted-work recovery at startup, first for the command journal store and then for the
 * print dispatcher, awaiting each in turn.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

/// <summary>Durable operation recovery wiring in a deterministic order.</summary>
internal sealed class HybridEdgeBridgeOperationStartupRecovery
{
    private readonly HybridEdgeCommandJournalV2Store _commandStore;
    private readonly HybridEdgeLocalOperationBoundPrintDispatcherV1 _printDispatcher;

    /// <summary>
    /// Both collaborators are required, and a null argument throws ArgumentNullException at
    /// construction.
    /// </summary>
    internal HybridEdgeBridgeOperationStartupRecovery(
        HybridEdgeCommandJournalV2Store commandStore,
        HybridEdgeLocalOperationBoundPrintDispatcherV1 printDispatcher)
    {
        _commandStore = commandStore
            ?? throw new ArgumentNullException(nameof(commandStore));
        _printDispatcher = printDispatcher
            ?? throw new ArgumentNullException(nameof(printDispatcher));
    }

    /// <summary>
    /// The command store finishes recovery before the print dispatcher starts, so the two never
    /// overlap. Both receive the same cancellation token, and an exception from the first step
    /// skips the second.
    /// </summary>
    internal async Task RecoverAsync(CancellationToken cancellationToken = default)
    {
        await _commandStore.RecoverInterruptedAsync(cancellationToken)
            .ConfigureAwait(false);
        await _printDispatcher.RecoverInterruptedAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}

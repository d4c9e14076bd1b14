using DraviLin.PosKernel.Printing;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Best-effort, non-fiscal kitchen change ticket capability. A failure to build the
/// ticket or to obtain print authority downgrades to a committed, unprinted change
/// instead of rejecting it.
/// </summary>
internal static class HybridEdgeOptionalChangeTicketV1
{
    internal const string ChangeTicketNotBuiltMessage =
        "Kitchen change ticket was not built; the change is saved unprinted.";

    internal const string ChangeTicketAuthorityUnavailableMessage =
        "Kitchen change ticket print authority unavailable; the change is saved unprinted.";

    /// <summary>
    /// Appends one change command to the journal. An exact replay returns the already
    /// accepted result without acquiring print authority again. When print intents are
    /// built and authority is available, they are committed with the command as a
    /// transactional side effect; otherwise the command commits without printing.
    /// </summary>
    internal static async Task<HybridEdgeCommandJournalV2AppendResult> AppendAsync(
        HybridEdgeCommandJournalV2Store journalStore,
        HybridEdgeOperationBoundPrintAuthorityAcquisitionV1? printAuthorityAcquisition,
        HybridEdgeCommandJournalV2AppendRequest journalRequest,
        Func<ImmutableArray<PosOperationBoundPrintIntentV1>> createIntents,
        HybridEdgeBundleAcquisitionAuthorityBinding authorityBinding,
        Guid cloudBridgeDeviceId,
        Microsoft.Extensions.Logging.ILogger? logger,
        CancellationToken cancellationToken)
    {
        string commandType = journalRequest.Command.CommandType;

        // With no authority source, a side effect already set, or a command type outside the proof
        // set, the request is appended unchanged.
        if (printAuthorityAcquisition is null
            || journalRequest.TransactionalSideEffect is not null
            || !HybridEdgeOperationBoundPrintIntentSideEffectV1.ProofCommandTypes.Contains(commandType))
        {
            return await journalStore.AppendAsync(journalRequest, cancellationToken)
                                     .ConfigureAwait(false);
        }

        // An exact replay of an already-committed accepted change/payment returns the
        // journal's accepted result WITHOUT a second authority acquisition.
        HybridEdgeCommandJournalV2AppendResult acceptedOriginal =
            await journalStore.ResolveAcceptedAsync(journalRequest, cancellationToken)
                              .ConfigureAwait(false);
        // Only an exact duplicate short-circuits. Any other outcome goes on to a normal append.
        if (acceptedOriginal.Outcome == HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate)
        {
            return acceptedOriginal;
        }

        // A ticket that cannot be built never keeps the change from committing.
        ImmutableArray<PosOperationBoundPrintIntentV1> intents;
        // Only argument and data errors are downgraded. Other exceptions still propagate and fail
        // the append.
        try
        {
            intents = createIntents();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
        {
            Warn(logger, "Kitchen change ticket was not built; the change is saved unprinted. " +
                         "Kind={Kind}, Reason={Reason}",
                         commandType, exception.GetType().Name);
            return await journalStore.AppendAsync(journalRequest, cancellationToken)
                                     .ConfigureAwait(false);
        }

        // With no intents there is nothing to print, so no authority is acquired and no notice is
        // attached.
        if (intents.IsDefaultOrEmpty)
        {
            return await journalStore.AppendAsync(journalRequest, cancellationToken)
                                     .ConfigureAwait(false);
        }

        HybridEdgeOperationBoundPrintAuthorityAcquisitionResultV1 authority =
            await printAuthorityAcquisition!.AcquireCachedAsync(
                    authorityBinding.AcquisitionRequest,
                    authorityBinding.NodeId,
                    authorityBinding.UserId,
                    cloudBridgeDeviceId,
                    cancellationToken)
               .ConfigureAwait(false);

        // The change still commits, and the "not prepared" notice is recorded in the same journal
        // transaction.
        if (!authority.IsAvailable || authority.PrintAuthority is null)
        {
            Warn(logger, "Kitchen change ticket print authority unavailable; the change is saved " +
                         "unprinted. Kind={Kind}, Reason={Reason}",
                         commandType, authority.Reason);
            return await journalStore.AppendAsync(
                                  journalRequest with
                                  {
                                      TransactionalSideEffect =
                                          HybridEdgePrintNotPreparedNoticeSideEffectV1
                                              .KitchenTicket
                                  },
                                  cancellationToken)
                                 .ConfigureAwait(false);
        }

        // Intents and the authority are committed together with the command, so the print is bound
        // to this exact commit.
        return await journalStore.AppendAsync(
                                  journalRequest with
                                  {
                                      TransactionalSideEffect =
                                          new HybridEdgeOperationBoundPrintIntentSideEffectV1(
                                              intents,
                                              authority.PrintAuthority),
                                      PrintAuthority = authority.PrintAuthority
                                  },
                                  cancellationToken)
                             .ConfigureAwait(false);
    }

    /// <summary>
    /// Falls back to the global Serilog logger when none is injected, so downgrade warnings are
    /// still recorded.
    /// </summary>
    private static void Warn(Microsoft.Extensions.Logging.ILogger? logger,
                              string template,
                              string commandType,
                              string detail)
    {
        if (logger is not null)
        {
            logger.LogWarning(template, commandType, detail);
        }
        else
        {
            Serilog.Log.Warning(template, commandType, detail);
        }
    }
}

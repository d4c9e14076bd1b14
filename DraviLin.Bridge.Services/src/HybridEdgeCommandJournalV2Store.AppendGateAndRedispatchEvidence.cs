/*
 * Lets only one journal append run at a time, passes the work to AppendOnceAsync, and logs how
 * long each attempt took with a breakdown by phase. Two records carry the evidence for
 * redispatching a command after a technical conflict: a prepared form with its stored binding, and
 * a raw form with hashes, key identifiers, signatures and protected blobs.
 */
using Microsoft.Data.Sqlite;

using DraviLin.Edge.Contracts.Bundles;
using Serilog;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using DraviLin.PosKernel.Printing;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store :
    IHybridEdgeCommandDispatchStoreV2,
    IHybridEdgeLocalCurrentPaymentJournalV1
{
    private sealed record TechnicalConflictRedispatchEvidence(
        HybridEdgeTechnicalConflictRedispatchPreparationV1 Preparation,
        StoredBinding Stored,
        string RequiredUserPermissionsJson,
        string TerminalizedAtUtc);
    private sealed record TechnicalConflictRedispatchRawEvidence(
        string OperationId,
        string AttemptId,
        long AttemptNumber,
        string AttemptNonceSha256,
        string RequestSha256,
        long RequestLength,
        string RequestProtectionKeyId,
        string ProtectedRequestSha256,
        byte[] ProtectedRequestBlob,
        string ResponseSha256,
        string ResponseSigningKeyId,
        string ResponseSignature,
        string ResponseProtectionKeyId,
        string ProtectedResponseSha256,
        byte[] ProtectedResponseBlob,
        string ConflictReasonCode,
        string TerminalizedAtUtc,
        string RequiredUserPermissionsJson);
    public async Task<HybridEdgeCommandJournalV2AppendResult> AppendAsync(
        HybridEdgeCommandJournalV2AppendRequest request,
        CancellationToken cancellationToken)
    {
        var journalClock = HybridEdgePhaseClock.Start();
        var journalStarted = HybridEdgeReadDiagnostics.Start();
        try
        {
        // This gate never waits. A caller that sees a value above 1 undoes its own increment and
        // fails at once, so an append already in progress keeps the gate.
        if (Interlocked.Increment(ref _activeAppends) != 1)
        {
            Interlocked.Decrement(ref _activeAppends);
            throw new InvalidOperationException("Hybrid Edge journal append is already in progress.");
        }

        journalClock.Mark("single-flight-acquire");
        try
        {
            return await AppendOnceAsync(request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Releases the gate whether AppendOnceAsync returns, throws or is cancelled, so one
            // failed append cannot block later ones.
            Interlocked.Decrement(ref _activeAppends);
        }
        }
        finally
        {
            // Also runs for rejected concurrent calls, so their timing is logged even though they
            // never held the gate.
            Log.Information(
                "Hybrid Edge journal append timing. CommandType={CommandType}, TotalMs={TotalMs}, PhasesMs={PhasesMs}",
                request.Command.CommandType,
                HybridEdgeReadDiagnostics.ElapsedMs(journalStarted),
                journalClock.FormatLegacy());
        }
    }
}

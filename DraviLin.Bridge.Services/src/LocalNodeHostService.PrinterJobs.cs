/*
 * Serves an operator's printer jobs: a GET lists them and a POST settles one job. Every request
 * first needs a valid device lease and the printer-job permission. It also needs a configured
 * business, a local node and a print job store. A GET merges this node's recent local jobs with
 * the cloud jobs held for an operator, and attaches terminal proofs only for the operation ids the
 * query names. A POST sends a disposition either to the cloud manual queue or to the local store,
 * where the job's current state decides whether it may be printed, cancelled or reprinted. A
 * reprint runs through ReprintLocalJobAsync, which claims the job, stores an authorized receipt,
 * dispatches the print and then stores the completed receipt.
 */
using System.Text.Json;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService
{
    /// <summary>
    /// The operator's printer jobs: GET lists this node's newest local operation-bound jobs (and
    /// the cloud jobs held for an operator) with the terminal proofs of the operations the terminal
    /// names; POST /{id}/disposition settles one: printed or cancelled, or a reprint of paper whose
    /// first print is uncertain.
    /// </summary>
    private async Task HandlePrinterJobsAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        // A missing or invalid lease gets the lease-required answer before any permission,
        // configuration or store is consulted.
        if (lease is not { IsValid: true })
        {
            await WriteLeaseRequiredAsync(stream, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The POST flag is handed to the permission check, so settling a job can be judged apart
        // from only listing jobs.
        var disposing = IsPost(request);
        if (!await HasPrinterJobPermissionAsync(lease, disposing, cancellationToken).ConfigureAwait(false))
        {
            await WritePrinterJobsErrorAsync(stream, 403, "Forbidden", "printer_jobs_permission_denied", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var configuration = _configurationService.GetConfiguration();
        var store = _hybridEdgeLocalOperationBoundPrintJobStoreV1;
        // If the store, the business id or the node id is missing, both GET and POST get 503.
        if (store is null || configuration.BusinessId is not { } businessId || configuration.LocalNode?.NodeId is not { } nodeId)
        {
            await WritePrinterJobsErrorAsync(stream, 503, "Service Unavailable", "printer_jobs_unavailable", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (!disposing)
        {
            var limit = ResolvePrinterJobsLimit(request.Query);
            var operationIds = ResolvePrinterJobSourceOperationIds(request.Query);
            var local = await store.ReadRecentInScopeAsync(businessId, nodeId, limit, cancellationToken).ConfigureAwait(false);
            // The cloud queue may be null; both cloud lists then fall back to an empty collection,
            // so the GET still answers with local jobs only.
            var cloud = store.CloudManualOperatorQueue;
            // Only local jobs whose SourceOperationId is among the requested ids take part,
            // compared ordinally; OfType drops jobs that yield no proof. For example, with ids {A}
            // and local jobs for A and B, at most A's proof appears, followed by any cloud proofs
            // for A.
            var proofs = local
                .Where(job => operationIds.Contains(job.SourceOperationId, StringComparer.Ordinal))
                .Select(CreateLocalTerminalDispositionProof)
                .OfType<HybridEdgePrintTerminalDispositionProof>()
                .Concat(cloud?.ListTerminalDispositionProofs(businessId, nodeId, operationIds.ToArray()) ?? [])
                .ToArray();
            // Local jobs come first and cloud jobs after them; the answer is marked no-store.
            await WriteResponseAsync(stream, 200, "OK", JsonSerializer.Serialize(new
            {
                jobs = local.Select(MapPrinterJobForOperator)
                    .Concat((cloud?.ListManualJobs(businessId, nodeId, limit) ?? []).Select(MapCloudPrinterJobForOperator))
                    .ToArray(),
                terminalDispositionProofs = proofs,
            }, JsonOptions), cancellationToken, noStore: true).ConfigureAwait(false);
            return;
        }

        _ = TryParseLocalNodePrinterJobDispositionPath(request.Path, out var jobId);
        var disposition = ParsePrinterJobDispositionRequest(request.Body);
        // Any of the three failures gives 400: an unreadable body, a verb the cloud manual parser
        // rejects, or a lease that yields no operator identity. The same parsed verb then serves
        // both the cloud and the local path.
        if (disposition is null
            || !TryParseCloudManualDisposition(disposition.Disposition!, out var verb)
            || !TryCreatePrinterManualOperatorIdentity(lease, out var operatorIdentity))
        {
            await WritePrinterJobsErrorAsync(stream, 400, "Bad Request", "printer_job_disposition_invalid", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Only the exact string "cloud" routes to the cloud queue; any other QueueSource, null
        // included, is settled against the local store.
        if (disposition.QueueSource == "cloud")
        {
            if (store.CloudManualOperatorQueue is not { } queue)
            {
                await WritePrinterJobsErrorAsync(stream, 503, "Service Unavailable", "printer_jobs_unavailable", cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            // A missing reason is passed as an empty string. An ineligible result gets 409, with
            // the same body shape as the 200 answer.
            var result = await queue.ApplyDispositionAsync(
                jobId, businessId, nodeId, verb, operatorIdentity!, disposition.Reason ?? string.Empty, cancellationToken).ConfigureAwait(false);
            await WriteResponseAsync(stream, result.IsEligible ? 200 : 409, result.IsEligible ? "OK" : "Conflict",
                JsonSerializer.Serialize(new
                {
                    message = result.Result,
                    job = result.Job is null ? null : MapCloudPrinterJobForOperator(result.Job),
                    terminalDispositionProof = result.TerminalDispositionProof,
                    receipt = result.OperatorReceipt,
                }, JsonOptions), cancellationToken).ConfigureAwait(false);
            return;
        }

        // A job outside this business and node reads as null, which leaves applied false and ends
        // in the not-eligible answer.
        var job = await store.ReadByIdInScopeAsync(jobId, businessId, nodeId, cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        HybridEdgePrintManualOperatorReceiptV1? receipt = null;
        // Each verb is gated by the job's state. Printed is allowed only from PrintAckUncertain,
        // Cancelled from Pending or PrintAckUncertain, and the remaining arm (reprint) only from
        // PrintAckUncertain. The && short-circuits, so the store or dispatcher is touched only
        // when the state matches. The observed state is handed to the store with the settle
        // request, and receipt is set only by the reprint arm.
        var applied = job is not null && verb switch
        {
            HybridEdgeCloudPrintManualDisposition.Printed => job.State == HybridEdgeLocalOperationBoundPrintJobStatesV1.PrintAckUncertain
                && await store.TrySettleByOperatorAsync(jobId, businessId, job.State, printed: true, now, cancellationToken).ConfigureAwait(false),
            HybridEdgeCloudPrintManualDisposition.Cancelled => job.State is HybridEdgeLocalOperationBoundPrintJobStatesV1.Pending
                    or HybridEdgeLocalOperationBoundPrintJobStatesV1.PrintAckUncertain
                && await store.TrySettleByOperatorAsync(jobId, businessId, job.State, printed: false, now, cancellationToken).ConfigureAwait(false),
            _ => job.State == HybridEdgeLocalOperationBoundPrintJobStatesV1.PrintAckUncertain
                && (receipt = await ReprintLocalJobAsync(store, job, operatorIdentity!, disposition.Reason, cancellationToken).ConfigureAwait(false)) is not null,
        };
        if (!applied)
        {
            // The last arm maps every remaining verb, Cancelled included, to "cancelled".
            var verbText = verb switch
            {
                HybridEdgeCloudPrintManualDisposition.Printed => "printed",
                HybridEdgeCloudPrintManualDisposition.Reprint => "reprint",
                _ => "cancelled",
            };
            await WritePrinterJobNotEligibleAsync(stream, jobId, businessId, nodeId, verbText, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The job is read again so the answer shows its settled state; the proof is built from
        // this re-read, which may be null.
        var settled = await store.ReadByIdInScopeAsync(jobId, businessId, nodeId, cancellationToken).ConfigureAwait(false);
        await WriteResponseAsync(stream, 200, "OK", JsonSerializer.Serialize(new
        {
            message = "applied",
            job = settled is null ? null : MapPrinterJobForOperator(settled),
            terminalDispositionProof = CreateLocalTerminalDispositionProof(settled),
            receipt,
        }, JsonOptions), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Prints an uncertain job again under the operator's receipt: the attempt is claimed, the
    /// authorization stored against it, the paper sent, and the receipt completed with what came
    /// of it. Null when the job left its uncertain state first.
    /// </summary>
    private async Task<HybridEdgePrintManualOperatorReceiptV1?> ReprintLocalJobAsync(
        HybridEdgeLocalOperationBoundPrintJobStoreV1 store,
        HybridEdgeLocalOperationBoundPrintJobV1 job,
        HybridEdgePrintManualOperatorIdentityV1 operatorIdentity,
        string? reason,
        CancellationToken cancellationToken)
    {
        // With no dispatcher, or when the claim fails because the job has left its uncertain
        // state, the result is null and the caller answers not eligible.
        if (_hybridEdgeLocalOperationBoundPrintDispatcherV1 is not { } dispatcher
            || await dispatcher.TryClaimForReprintAsync(job, cancellationToken).ConfigureAwait(false) is not { } claimed)
        {
            return null;
        }

        // The claim must carry an execution attempt id and a claim time, since both are unwrapped
        // here; the claim time becomes the authorization time.
        var authorized = HybridEdgePrintManualOperatorReceiptFactoryV1.CreateAuthorized(
            "local", claimed.LocalJobId, claimed.LineageReceiptId, claimed.SourceOperationId,
            claimed.ExecutionAttemptId!.Value, operatorIdentity, claimed.ClaimedAtUtc!.Value, reason);
        // The authorization is stored before any paper is sent.
        await store.SaveManualOperatorReceiptAsync(authorized, cancellationToken).ConfigureAwait(false);
        var outcome = await dispatcher.ExecuteClaimedAsync(claimed, reprint: true).ConfigureAwait(false);
        // Only PrintedWaitingCloud counts as "reprinted"; every other outcome records
        // "print_ack_uncertain". The completion time is never earlier than the authorization time:
        // a clock reading behind AuthorizedAtUtc yields AuthorizedAtUtc itself.
        var completed = HybridEdgePrintManualOperatorReceiptFactoryV1.Complete(
            authorized,
            outcome == HybridEdgeLocalOperationBoundPrintDispatchOutcomeV1.PrintedWaitingCloud ? "reprinted" : "print_ack_uncertain",
            DateTimeOffset.UtcNow > authorized.AuthorizedAtUtc ? DateTimeOffset.UtcNow : authorized.AuthorizedAtUtc);
        // No cancellation token is used here, so the completed receipt is still saved once the
        // paper has been dispatched, even if the request was cancelled.
        await store.SaveManualOperatorReceiptAsync(completed, CancellationToken.None).ConfigureAwait(false);
        return completed;
    }
}

/*
 * Serves the local node's printer-job, purchase-document, POS command and branch-reconciliation
 * endpoints, and keeps the retry state for forced edge-bundle refreshes. Request handlers parse
 * and check query strings, paths and JSON bodies with the static helpers, call an optional intake
 * or reconciliation service, and map its result to an HTTP status and a JSON body written by
 * WriteResponseAsync. The TryHandle methods return false only when their service is missing or the
 * request is not theirs, so a caller can try the next handler. Screen reads feed the lazily built
 * FailedRefreshRetry and ReconnectRefresh objects, which re-queue forced refreshes when the cloud
 * answers again.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared;
using DraviLin.Shared.Models;
using DraviLin.Shared.Printing;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    /// <summary>
    /// Answers a disposition request the job can no longer take: 200 "already_applied" with the
    /// proof when the job's terminal proof already matches the request, otherwise 409. The request
    /// word is mapped to the proof's wording first, e.g. "reprint" becomes "reprinted". Any other
    /// word maps to null and never matches a proof, so aliases such as "confirmed" or "retry"
    /// always get 409 here.
    /// </summary>
    private async Task WritePrinterJobNotEligibleAsync(
        Stream stream,
        long localJobId,
        int businessId,
        string nodeId,
        string disposition,
        CancellationToken cancellationToken)
    {
        // With no local job store, or no job in this business and node scope, current is null, so
        // the response is 409 with a null job.
        var current = _hybridEdgeLocalOperationBoundPrintJobStoreV1 is null
            ? null
            : await _hybridEdgeLocalOperationBoundPrintJobStoreV1
                .ReadByIdInScopeAsync(localJobId, businessId, nodeId, cancellationToken)
                .ConfigureAwait(false);
        var proof = CreateLocalTerminalDispositionProof(current);
        var expected = disposition switch
        {
            "printed" => "printed",
            "reprint" => "reprinted",
            "cancelled" => "cancelled",
            _ => null,
        };
        var alreadyApplied = proof is not null
            && string.Equals(proof.Disposition, expected, StringComparison.Ordinal);
        await WriteResponseAsync(
            stream,
            alreadyApplied ? 200 : 409,
            alreadyApplied ? "OK" : "Conflict",
            JsonSerializer.Serialize(new
            {
                message = alreadyApplied ? "already_applied" : "printer_job_not_eligible",
                job = current is null ? null : MapPrinterJobForOperator(current),
                terminalDispositionProof = alreadyApplied ? proof : null,
                receipt = (HybridEdgePrintManualOperatorReceiptV1?)null,
            }, JsonOptions),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// TriggerReceipts is enough for both reads and actions. ViewStatus counts only when
    /// requireAction is false. A missing permission snapshot denies both.
    /// </summary>
    private async Task<bool> HasPrinterJobPermissionAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        bool requireAction,
        CancellationToken cancellationToken)
    {
        var permission = await ResolveAuthoritativePermissionSnapshotAsync(lease, cancellationToken).ConfigureAwait(false);
        if (permission is null)
        {
            return false;
        }
        // Example: a snapshot with only ViewStatus passes a list request (requireAction false) but
        // fails a disposition request (requireAction true).
        return HasExplicitPermission(permission, "Permissions.Printers.TriggerReceipts")
            || (!requireAction && HasExplicitPermission(permission, "Permissions.Printers.ViewStatus"));
    }

    /// <summary>
    /// Builds the operator identity only from a lease that fully passes these checks. UserId must
    /// be a non-empty GUID in hyphenated "D" form. DeviceId must be 1 to 128 chars with no leading
    /// or trailing whitespace and no control chars. RoleVersion must be present and positive. On
    /// any failure identity stays null.
    /// </summary>
    private static bool TryCreatePrinterManualOperatorIdentity(
        LocalNodeDeviceLeaseValidationResult lease,
        out HybridEdgePrintManualOperatorIdentityV1? identity)
    {
        identity = null;
        if (!Guid.TryParseExact(lease.UserId, "D", out var userId)
            || userId == Guid.Empty
            || lease.DeviceId is not { Length: > 0 and <= 128 } deviceId
            || !string.Equals(deviceId, deviceId.Trim(), StringComparison.Ordinal)
            || deviceId.Any(char.IsControl)
            || lease.RoleVersion is not > 0)
        {
            return false;
        }
        identity = new HybridEdgePrintManualOperatorIdentityV1(userId, deviceId, lease.RoleVersion.Value);
        return true;
    }

    /// <summary>
    /// Returns null on malformed JSON, a JSON null body, or any field out of range. Disposition is
    /// required and is measured before trimming, so surrounding spaces count toward the 32 chars.
    /// QueueSource must be exactly "local" or "cloud", case-sensitive. Reason is optional, at most
    /// 240 chars, with no control chars. The returned copy has Disposition trimmed, and a blank
    /// Reason becomes null.
    /// </summary>
    private static LocalNodePrinterJobDispositionRequest? ParsePrinterJobDispositionRequest(byte[] body)
    {
        try
        {
            var request = JsonSerializer.Deserialize<LocalNodePrinterJobDispositionRequest>(
                Encoding.UTF8.GetString(body),
                JsonOptions);
            // A null request makes IsNullOrWhiteSpace true. Because || short-circuits, the later
            // request dereferences run only for a non-null request.
            var invalid = string.IsNullOrWhiteSpace(request?.Disposition)
                || request.Disposition.Length > 32
                || request.Disposition.Any(char.IsControl)
                || (request.QueueSource is not "local" and not "cloud")
                || (request.Reason?.Length > 240
                    || request.Reason?.Any(char.IsControl) == true);
            return invalid
                ? null
                : request with
                {
                    Disposition = request.Disposition.Trim(),
                    Reason = string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim(),
                };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Takes the first "limit" pair whose value parses as an int and clamps it to
    /// 1..MaximumCustomerOrderHistoryTake. The default is 25. Key matching is case-sensitive.
    /// Example: "?limit=abc&amp;limit=0" skips the first pair, since it fails TryParse, and returns
    /// 1 from the second.
    /// </summary>
    private static int ResolvePrinterJobsLimit(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return 25;
        }
        foreach (var pair in query.TrimStart('?').Split(
            '&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2
                && string.Equals(parts[0], "limit", StringComparison.Ordinal)
                && int.TryParse(WebUtility.UrlDecode(parts[1]), out var limit))
            {
                return Math.Clamp(limit, 1, MaximumCustomerOrderHistoryTake);
            }
        }
        return 25;
    }

    /// <summary>
    /// Only the first "sourceOperationIds" pair is used, as a comma-separated list. An empty list,
    /// more than MinimumReservedNormalRequestClients entries, or any entry that is not a non-empty
    /// "D" GUID yields an empty result, not a partial one. Entries are rewritten in lowercase "D"
    /// form and deduplicated after that. Mixed-case copies of one GUID therefore collapse to one
    /// entry, but still count toward the size limit before deduplication.
    /// </summary>
    private static IReadOnlyList<string> ResolvePrinterJobSourceOperationIds(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<string>();
        }
        foreach (var pair in query.TrimStart('?').Split(
            '&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length != 2
                || !string.Equals(parts[0], "sourceOperationIds", StringComparison.Ordinal))
            {
                continue;
            }
            var rawValues = WebUtility.UrlDecode(parts[1])
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (rawValues.Length is <= 0 or > MinimumReservedNormalRequestClients)
            {
                return Array.Empty<string>();
            }
            var parsed = new List<string>(rawValues.Length);
            foreach (var rawValue in rawValues)
            {
                if (!Guid.TryParseExact(rawValue, "D", out var operationId)
                    || operationId == Guid.Empty)
                {
                    return Array.Empty<string>();
                }
                parsed.Add(operationId.ToString("D"));
            }
            return parsed.Distinct(StringComparer.Ordinal).ToArray();
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// Accepts paths of the form jobs-path + "/" + id + suffix, with prefix and suffix matched
    /// case-insensitively, and yields the id only when it parses as a positive long. Example:
    /// jobs-path + "/42" + suffix gives 42, while a zero or negative id fails.
    /// </summary>
    private static bool TryParseLocalNodePrinterJobDispositionPath(string path, out long localJobId)
    {
        localJobId = 0;
        if (!path.StartsWith(LocalNodePrinterJobsPath + "/", StringComparison.OrdinalIgnoreCase)
            || !path.EndsWith(LocalNodePrinterJobDispositionSuffix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var start = LocalNodePrinterJobsPath.Length + 1;
        var length = path.Length - start - LocalNodePrinterJobDispositionSuffix.Length;
        // A path too short for both prefix and suffix makes length zero or negative. The length
        // check runs first, so AsSpan is never called with a bad range.
        return length > 0
            && long.TryParse(path.AsSpan(start, length), out localJobId)
            && localJobId > 0;
    }

    /// <summary>
    /// Projects a local store job into the operator list item. The source is "local", the copy
    /// count is fixed at 1 and the printer-target hash is null. The last argument, the slot the
    /// cloud mapping fills from CanReprint, is true when the print ack is uncertain, the job was
    /// never submitted, or it waits on its printer.
    /// </summary>
    private static LocalNodePrinterJobOperatorResponseItem MapPrinterJobForOperator(
        HybridEdgeLocalOperationBoundPrintJobV1 job)
    {
        return new LocalNodePrinterJobOperatorResponseItem(
            "local",
            job.LocalJobId,
            job.ReconciledCloudJobId,
            job.LineageReceiptId,
            job.SourceOperationId,
            job.BusinessId,
            job.NodeId,
            job.JobType,
            job.Kind,
            job.PrinterId,
            job.TargetPrinterName,
            job.CopyOrdinal,
            1,
            HybridEdgeLocalOperationBoundPrintJobStoreV1.OperatorState(job),
            HybridEdgeLocalOperationBoundPrintJobStatesV1.ToCurrentErrorCode(job.LastErrorCode),
            job.ClaimedAtUtc,
            job.PrintedAtUtc,
            job.CreatedAtUtc,
            job.UpdatedAtUtc,
            job.CanonicalPayloadSha256,
            null,
            HybridEdgeLocalOperationBoundPrintJobStatesV1.IsPrintAckUncertain(job.State)
                || HybridEdgeLocalOperationBoundPrintJobStatesV1.IsNeverSubmitted(job.State, job.LastErrorCode)
                || HybridEdgeLocalOperationBoundPrintJobStoreV1.IsPrinterWait(job));
    }

    /// <summary>
    /// The cloud job id fills both the local-id slot and the reconciled-cloud-id slot. The copy
    /// ordinal is 1 and the copy count comes from the cloud item, the reverse of the local mapping.
    /// </summary>
    private static LocalNodePrinterJobOperatorResponseItem MapCloudPrinterJobForOperator(
        HybridEdgeCloudPrintManualOperatorItem job)
    {
        return new LocalNodePrinterJobOperatorResponseItem(
            "cloud",
            job.CloudJobId,
            job.CloudJobId,
            job.LineageReceiptId,
            job.SourceOperationId,
            job.BusinessId,
            job.NodeId,
            job.JobType,
            job.Kind,
            job.PrinterId,
            job.TargetPrinterName,
            1,
            job.CopyCount,
            job.State,
            job.LastErrorCode,
            job.ClaimedAtUtc,
            job.PrintedAtUtc,
            job.CreatedAtUtc,
            job.UpdatedAtUtc,
            job.PayloadSha256,
            job.PrinterTargetSha256,
            job.CanReprint);
    }

    /// <summary>
    /// Derives the terminal disposition a local job already reached, or null. Operator codes in
    /// LastErrorCode win over state. For example, State "reconciled" with LastErrorCode
    /// "operator_cancelled" gives "cancelled". Without such a code, the three post-print states
    /// give "printed".
    /// </summary>
    private static HybridEdgePrintTerminalDispositionProof? CreateLocalTerminalDispositionProof(
        HybridEdgeLocalOperationBoundPrintJobV1? job)
    {
        if (job is null)
        {
            return null;
        }
        var disposition = job.LastErrorCode switch
        {
            "operator_cancelled" => "cancelled",
            "operator_reprinted" => "reprinted",
            _ when job.State is "printed_waiting_cloud" or "cloud_reconciliation_pending" or "reconciled" => "printed",
            _ => null,
        };
        return disposition is null
            ? null
            : new HybridEdgePrintTerminalDispositionProof(
                job.LocalJobId,
                job.LineageReceiptId,
                job.SourceOperationId,
                disposition,
                true);
    }

    /// <summary>
    /// Matches the trimmed, lowercased word against two accepted spellings per disposition. The out
    /// value must be assigned even on failure, so it is set to Printed there; callers have to check
    /// the return value, not the disposition.
    /// </summary>
    private static bool TryParseCloudManualDisposition(
        string value,
        out HybridEdgeCloudPrintManualDisposition disposition)
    {
        switch (value.Trim().ToLowerInvariant())
        {
            case "printed":
            case "confirmed":
                disposition = HybridEdgeCloudPrintManualDisposition.Printed;
                return true;
            case "retry":
            case "reprint":
                disposition = HybridEdgeCloudPrintManualDisposition.Reprint;
                return true;
            case "cancelled":
            case "canceled":
                disposition = HybridEdgeCloudPrintManualDisposition.Cancelled;
                return true;
            default:
                disposition = HybridEdgeCloudPrintManualDisposition.Printed;
                return false;
        }
    }

    /// <summary>
    /// Writes the given status with a body of the form {"error": error}.
    /// </summary>
    private static Task WritePrinterJobsErrorAsync(
        Stream stream,
        int statusCode,
        string reason,
        string error,
        CancellationToken cancellationToken)
    {
        return WriteResponseAsync(
            stream,
            statusCode,
            reason,
            JsonSerializer.Serialize(new { error }, JsonOptions),
            cancellationToken);
    }

    /// <summary>
    /// Returns false without writing when the sold-out service is absent or the request does not
    /// match, so another handler can try. Otherwise the adapter maps the intake result to status
    /// and reason. The operation id is echoed only when accepted, and a status path is built only
    /// for a non-empty receipt id, URL-escaped.
    /// </summary>
    private async Task<bool> TryHandleHybridEdgePosProductSoldOutAsync(
        Stream stream, HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease, CancellationToken cancellationToken)
    {
        if (_hybridEdgePosProductSoldOutCommandIntakeServiceV2 is null
            || !HybridEdgePosProductSoldOutHostAdapterV2.Matches(request)) return false;
        var result = await _hybridEdgePosProductSoldOutCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken).ConfigureAwait(false);
        var mapped = HybridEdgePosProductSoldOutHostAdapterV2.Resolve(result);
        var receiptId = result.ReceiptId;
        await WriteResponseAsync(stream, mapped.StatusCode, mapped.ReasonPhrase,
            JsonSerializer.Serialize(new
            {
                accepted = result.IsAccepted, terminal = mapped.Terminal, result = result.Reason,
                operationId = result.IsAccepted ? request.OperationId : null, receiptId,
                localSequence = result.LocalSequence, resultSha256 = result.ResultSha256,
                statusPath = receiptId is { Length: > 0 }
                    ? HybridEdgeCommandStatusPathPrefix + Uri.EscapeDataString(receiptId) + HybridEdgeCommandStatusPathSuffix
                    : null,
            }, JsonOptions), cancellationToken).ConfigureAwait(false);
        // Runs the result's after-response work only once the response has been written to the
        // stream.
        RunAfterOperationResponse(stream, result.AfterResponse);
        return true;
    }

    /// <summary>
    /// A caller that authorizes no lease (authorizeLease false) only needs the reconciling state, so
    /// it reads availability without waiting for the publication fence.
    /// </summary>
    private async Task<HybridEdgeRuntimeAvailability> GetRuntimeAvailabilityAsync(
        CancellationToken cancellationToken,
        bool publicationFenceAlreadyHeld = false,
        bool authorizeLease = true)
    {
        // Without a registered availability source the runtime reports unavailable, with reason
        // "branch_authority_not_registered" and no epoch.
        if (_runtimeAvailability is null)
        {
            return new HybridEdgeRuntimeAvailability(
                false,
                "branch_authority_not_registered",
                EpochId: null);
        }
        // The second argument is true when the caller already holds the fence or authorizes no
        // lease.
        return await _runtimeAvailability.GetAsync(
                cancellationToken,
                publicationFenceAlreadyHeld || !authorizeLease)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Method and path must match exactly, case included, unlike the reconciliation check below,
    /// which ignores case.
    /// </summary>
    private static bool IsPurchaseDocumentPreviewRequest(LocalNodeHttpRequest request)
    {
        return string.Equals(
                request.Method,
                "POST",
                StringComparison.Ordinal)
            && string.Equals(
                request.Path,
                PurchaseDocumentPreviewPath,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Needs a trusted edge-bundle time and a purchase-document intake. It builds an access binding
    /// from the lease, managed LAN or plain, deserializes the body, runs the preview and queues
    /// capability preparation. It then answers 200 with the preview, the posting id for business,
    /// document and revision, and the preparation status.
    /// </summary>
    private async Task HandlePurchaseDocumentPreviewAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken)
    {
        try
        {
            var trustedNow = await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken);
            if (!trustedNow.HasValue || _purchaseDocumentIntake is null)
            {
                // Each InvalidDataException thrown in this block becomes the error text of the 409
                // response below.
                throw new InvalidDataException(
                    "Belge önizlemesi hazır değil.");
            }
            var authorityFactory = new HybridEdgeBundleAcquisitionRequestFactory(
                _configurationService);
            // A lease without a managed LAN session binding takes the plain Create path; only
            // leases with that binding use CreateManagedLan.
            var authority = lease?.ManagedLanSessionBinding is null
                ? authorityFactory.Create(lease!, null, trustedNow.Value)
                : authorityFactory.CreateManagedLan(
                    lease,
                    null,
                    trustedNow.Value);
            if (!authority.IsCreated || authority.Binding is null)
            {
                throw new InvalidDataException(
                    "Belge erişim yetkisi doğrulanamadı.");
            }
            var input = JsonSerializer.Deserialize<
                    DraviLin.Shared.Purchasing.PurchaseDocumentPreviewRequest>(
                    request.Body,
                    JsonOptions)
                ?? throw new InvalidDataException(
                    "Belge bilgileri eksik.");
            var preview = await _purchaseDocumentIntake.PreviewAsync(
                authority.Binding,
                input,
                cancellationToken);
            // Preparation is queued only after the preview, because whether anything is queued
            // depends on preview.IsValid.
            var preparation = QueuePurchaseDocumentPreviewPreparation(
                preview.IsValid,
                authority.Binding.AcquisitionRequest,
                lease);
            await WriteResponseAsync(
                stream,
                200,
                "OK",
                JsonSerializer.Serialize(new
                {
                    preview,
                    postingId = DraviLin.Shared.Purchasing.PurchaseDocumentIdentity.GetPostingId(
                        authority.Binding.BusinessId,
                        input.DocumentId,
                        input.ExpectedRevision),
                    preparation,
                }, JsonOptions),
                cancellationToken);
        }
        catch (Exception exception)
            when (exception is InvalidDataException or JsonException or ArgumentException)
        {
            // Only invalid data, JSON and argument errors become 409 with the exception message.
            // Any other exception leaves this method.
            await WriteResponseAsync(
                stream,
                409,
                "Conflict",
                JsonSerializer.Serialize(new { error = exception.Message }, JsonOptions),
                cancellationToken);
        }
    }

    /// <summary>
    /// Queues a forced background refresh that prefetches the purchase-document capability, but
    /// only when the preview is valid and a prefetch service exists. The returned status is built
    /// from validity, service availability and the queue result, which stays null when nothing was
    /// queued.
    /// </summary>
    private HybridEdgePurchaseDocumentPreviewPreparationStatusV1
        QueuePurchaseDocumentPreviewPreparation(
            bool previewIsValid,
            HybridEdgeBundleAcquisitionRequest acquisitionRequest,
            LocalNodeDeviceLeaseValidationResult? lease)
    {
        var prefetch = _hybridEdgePosOrderCreatePrefetchServiceV2;
        var prefetchAvailable = prefetch is not null;
        HybridEdgeBundleBackgroundRefreshQueueResult? queueResult = null;
        if (previewIsValid && prefetch is not null)
        {
            queueResult = _edgeBundleRequestAdmission.QueueForcedBackgroundRefresh(
                acquisitionRequest,
                "pos-stock-recipe-read-v1",
                async (_, token) =>
                {
                    // The work runs in the background after the response, so its outcome is only
                    // logged. A failure is logged by exception type alone.
                    try
                    {
                        var result = await prefetch
                            .PrefetchPurchaseDocumentCapabilityAsync(lease, token)
                            .ConfigureAwait(false);
                        _logger.LogInformation(
                            "Purchase-document preview capability preparation completed. Reason={Reason}",
                            result.Reason);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                    }
                    catch (Exception exception)
                        when (exception is not OutOfMemoryException
                            and not StackOverflowException
                            and not AccessViolationException)
                    {
                        _logger.LogWarning(
                            "Purchase-document preview capability preparation failed. ExceptionType={ExceptionType}",
                            exception.GetType().Name);
                    }
                },
                dropReason =>
                {
                    _logger.LogDebug(
                        "Purchase-document preview capability preparation was not run. Reason={Reason}",
                        dropReason);
                },
                "purchase_document_preview_capability");
        }
        var status = HybridEdgePurchaseDocumentPreviewPreparationStatusV1.FromQueueResult(
            previewIsValid,
            prefetchAvailable,
            queueResult);
        // A valid preview can be returned while preparation is still queued or was not accepted;
        // that case is logged with the status reason.
        if (previewIsValid && !status.Ready)
        {
            _logger.LogInformation(
                "Purchase-document preview returned before capability preparation was ready. Reason={Reason}",
                status.Reason);
        }
        return status;
    }

    /// <summary>
    /// Handles only the exact, case-sensitive "purchase-document.post" operation type. Once matched
    /// it always writes a response and returns true. A missing intake is reported as Rejected with
    /// "purchase_document_intake_unavailable". Unlike the POS handlers, it echoes the operation id
    /// whether or not the request was accepted, and it adds knownNotCommitted from the adapter.
    /// </summary>
    private async Task<bool> TryHandlePurchaseDocumentAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        if (request.OperationType != "purchase-document.post")
        {
            return false;
        }
        var result = _purchaseDocumentIntake is null
            ? null
            : await _purchaseDocumentIntake.AcceptAsync(
                request,
                protectedLease,
                cancellationToken);
        var kind = result?.Kind
            ?? HybridEdgePosCommandAdmissionKindV2.Rejected;
        var reason = result?.Reason ?? "purchase_document_intake_unavailable";
        var accepted = kind == HybridEdgePosCommandAdmissionKindV2.Accepted;
        var receiptId = result?.ReceiptId;
        // Status code, reason phrase, terminal flag and knownNotCommitted all come from the
        // admission kind and reason.
        var status = HybridEdgePurchaseDocumentHostAdapterV1.Resolve(kind, reason);
        await WriteResponseAsync(
            stream,
            status.StatusCode,
            status.ReasonPhrase,
            JsonSerializer.Serialize(new
            {
                accepted,
                terminal = status.Terminal,
                result = reason,
                knownNotCommitted = status.KnownNotCommitted,
                operationId = request.OperationId,
                receiptId,
                localSequence = result?.LocalSequence,
                resultSha256 = result?.ResultSha256,
                statusPath = receiptId is null
                    ? null
                    : HybridEdgeCommandStatusPathPrefix
                        + Uri.EscapeDataString(receiptId)
                        + HybridEdgeCommandStatusPathSuffix,
            }, JsonOptions),
            cancellationToken);
        // After-response work runs only after the reply is written; with no intake result there is
        // none to run.
        RunAfterOperationResponse(stream, result?.AfterResponse);
        return true;
    }

    /// <summary>
    /// Same shape as the sold-out handler: false when the service is absent or the request does not
    /// match, the operation id only when accepted, and a status path only for a non-empty receipt.
    /// It runs no after-response work.
    /// </summary>
    private async Task<bool> TryHandleHybridEdgePosPurchaseOrderLifecycleAsync(
        Stream stream, HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease, CancellationToken cancellationToken)
    {
        if (_hybridEdgePosPurchaseOrderLifecycleCommandIntakeServiceV2 is null
            || !HybridEdgePosPurchaseOrderLifecycleHostAdapterV2.Matches(request)) return false;
        var result = await _hybridEdgePosPurchaseOrderLifecycleCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken).ConfigureAwait(false);
        (int StatusCode, string ReasonPhrase, bool Terminal) mapped = HybridEdgePosPurchaseOrderLifecycleHostAdapterV2.Resolve(result);
        var receiptId = result.ReceiptId;
        await WriteResponseAsync(stream, mapped.StatusCode, mapped.ReasonPhrase,
            JsonSerializer.Serialize(new
            {
                accepted = result.IsAccepted, terminal = mapped.Terminal, result = result.Reason,
                operationId = result.IsAccepted ? request.OperationId : null, receiptId,
                localSequence = result.LocalSequence, resultSha256 = result.ResultSha256,
                statusPath = receiptId is { Length: > 0 }
                    ? HybridEdgeCommandStatusPathPrefix + Uri.EscapeDataString(receiptId) + HybridEdgeCommandStatusPathSuffix
                    : null,
            }, JsonOptions), cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The adapter builds the whole response from the intake result, including the operation id and
    /// status path, so this method only serializes it.
    /// </summary>
    private async Task<bool> TryHandleHybridEdgePosReceiptPrintAsync(
        Stream stream, HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease, CancellationToken cancellationToken)
    {
        if (_hybridEdgePosReceiptPrintCommandIntakeServiceV2 is null
            || !HybridEdgePosReceiptPrintCommandIntakeServiceV2.Matches(request)) return false;
        var response = HybridEdgePosReceiptPrintHostAdapterV2.CreateResponse(
            await _hybridEdgePosReceiptPrintCommandIntakeServiceV2
                .TryAcceptAsync(request, protectedLease, cancellationToken).ConfigureAwait(false));
        await WriteResponseAsync(stream, response.StatusCode, response.ReasonPhrase,
            JsonSerializer.Serialize(new
            {
                accepted = response.Accepted, terminal = response.Terminal, result = response.Reason,
                operationId = response.OperationId, receiptId = response.ReceiptId,
                localSequence = response.LocalSequence, resultSha256 = response.ResultSha256,
                statusPath = response.StatusPath,
            }, JsonOptions), cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Method and path are compared case-insensitively.
    /// </summary>
    private static bool IsHybridEdgeBranchReconciliationRequest(
        LocalNodeHttpRequest request)
    {
        return request.Method.Equals(
                "POST", StringComparison.OrdinalIgnoreCase)
            && request.Path.Equals(
                HybridEdgeBranchReconciliationPath,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The authority request is built from the HTTP request, the lease and configuration. When it
    /// cannot be built, the reply is 495 with the factory's reason. Otherwise the reconciliation
    /// service decides the status, reason phrase and disposition.
    /// </summary>
    private async Task HandleHybridEdgeBranchReconciliationAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        // The settings invalidation barrier is handed over as a delegate, so the request carries a
        // way to drop cached runtime settings.
        var future = HybridEdgeAuthorityFutureRequestFactoryV1.Create(
            request,
            protectedLease,
            _configurationService,
            RegisterRuntimeSettingsInvalidationBarrierAsync);
        if (!future.IsCreated)
        {
            await WriteReconciliationResponseAsync(
                    stream,
                    495,
                    "Client Certificate Required",
                    future.Reason,
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        // Past a created future request, the reconciliation service and the request are
        // dereferenced with the null-forgiving operator.
        var reconciliation =
            await _hybridEdgeBranchReconciliationService!
                .ReconcileAsync(
                    future.Request!,
                    protectedLease,
                    cancellationToken)
                .ConfigureAwait(false);
        await WriteReconciliationResponseAsync(
                stream,
                reconciliation.StatusCode,
                reconciliation.ReasonPhrase,
                reconciliation.Reason,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Completed gives 200. Pending or temporarily unavailable steps give 202. State, authority,
    /// generation and snapshot conflicts give 409. Everything else gives 503; for example
    /// "reconciliation_unavailable" maps to 503.
    /// </summary>
    internal static (int StatusCode, string ReasonPhrase) MapReconciliationStatus(
        string disposition)
    {
        return disposition switch
        {
            "reconciliation_completed" => (200, "OK"),
            "reconciliation_receipt_publish_pending"
                or "reconciliation_authority_activation_pending" or
                "reconciliation_authority_replay_unavailable" or
                "reconciliation_authority_activation_unavailable" or
                "reconciliation_local_authority_activation_pending" or
                "reconciliation_bridge_epoch_unavailable" or
                "reconciliation_snapshot_resume_unavailable" =>
                (202, "Accepted"),
            "reconciliation_local_state_not_drained"
                or "reconciliation_local_authority_mismatch"
                or "reconciliation_bundle_generation_mismatch"
                or "reconciliation_applied_snapshot_conflict" =>
                (409, "Conflict"),
            _ => (503, "Service Unavailable"),
        };
    }

    /// <summary>
    /// Passes through only the twelve known dispositions, the same set MapReconciliationStatus
    /// names, and turns any other value into "reconciliation_unavailable". Reported dispositions
    /// therefore stay within a fixed vocabulary, and only the fallback lands on 503.
    /// </summary>
    internal static string NormalizeReconciliationDisposition(string value)
    {
        return value switch
        {
            "reconciliation_completed"
                or "reconciliation_receipt_publish_pending"
                or "reconciliation_local_state_not_drained"
                or "reconciliation_authority_activation_pending"
                or "reconciliation_authority_replay_unavailable"
                or "reconciliation_authority_activation_unavailable"
                or "reconciliation_local_authority_activation_pending"
                or "reconciliation_bridge_epoch_unavailable"
                or "reconciliation_local_authority_mismatch"
                or "reconciliation_snapshot_resume_unavailable"
                or "reconciliation_bundle_generation_mismatch"
                or "reconciliation_applied_snapshot_conflict" => value,
            _ => "reconciliation_unavailable",
        };
    }

    private static Task WriteReconciliationUnavailableAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        return WriteReconciliationResponseAsync(
            stream,
            503,
            "Service Unavailable",
            "reconciliation_unavailable",
            cancellationToken);
    }

    /// <summary>
    /// The body holds the disposition and a completed flag that is true only for exactly
    /// "reconciliation_completed".
    /// </summary>
    private static Task WriteReconciliationResponseAsync(
        Stream stream,
        int statusCode,
        string reasonPhrase,
        string disposition,
        CancellationToken cancellationToken)
    {
        return WriteResponseAsync(
            stream,
            statusCode,
            reasonPhrase,
            JsonSerializer.Serialize(new
            {
                completed = disposition == "reconciliation_completed",
                disposition,
            }, JsonOptions),
            cancellationToken);
    }

    /// <summary>
    /// Created on first use through LazyInitializer, so all callers share one instance. Its
    /// callback re-queues a forced edge-bundle refresh from a ForcedRefreshRetryPayload and ignores
    /// any other payload type.
    /// </summary>
    internal HybridEdgeFailedRefreshRetry FailedRefreshRetry =>
        LazyInitializer.EnsureInitialized(ref _failedRefreshRetry, () => new HybridEdgeFailedRefreshRetry(
            (_, payload) =>
            {
                if (payload is ForcedRefreshRetryPayload retry)
                {
                    QueueForcedEdgeBundleRefresh(retry.Request, retry.BundleType, retry.Lease, retry.ServedAcquisition,
                        retry.CashMovementSnapshot);
                }
            },
            _logger));

    /// <summary>
    /// Built the same way as FailedRefreshRetry, with the same re-queue callback, but it holds the
    /// reconnect rule.
    /// </summary>
    internal HybridEdgeReconnectRefresh ReconnectRefresh =>
        LazyInitializer.EnsureInitialized(ref _reconnectRefresh, () => new HybridEdgeReconnectRefresh(
            (_, payload) =>
            {
                if (payload is ForcedRefreshRetryPayload retry)
                {
                    QueueForcedEdgeBundleRefresh(retry.Request, retry.BundleType, retry.Lease, retry.ServedAcquisition,
                        retry.CashMovementSnapshot);
                }
            },
            _logger));

    /// <summary>
    /// Notifies the failed-refresh rule first. The reconnect rule then gets
    /// FailedRefreshRetry.Contains, so it can check which keys the failed-refresh rule holds.
    /// </summary>
    internal void OnCloudAnswersAgain()
    {
        FailedRefreshRetry.CloudAnswersAgain();
        ReconnectRefresh.CloudAnswersAgain(FailedRefreshRetry.Contains);
    }

    /// <summary>
    /// Records a served screen read as a possible refresh to re-run. It skips null or invalid
    /// leases, bundles that were not available, and the cash-shift lifecycle snapshot bundle type.
    /// </summary>
    private void NoteScreenRead(
        HybridEdgeBundleAcquisitionRequest request,
        string bundleType,
        LocalNodeDeviceLeaseValidationResult? lease,
        HybridEdgeBundleAcquisitionResult served,
        bool cashMovementSnapshot = false)
    {
        if (lease is null
            || !lease.IsValid
            || !served.IsAvailable
            || string.Equals(
                bundleType,
                "pos-cash-shift-lifecycle-snapshot-v1",
                StringComparison.Ordinal))
        {
            return;
        }

        var key = ForcedRefreshRetryKey(request, bundleType);
        // One key anchors both the retained-failed-refresh and the
        // cloud-outage reconnect rules.
        var retryPayload = new ForcedRefreshRetryPayload(
            request, bundleType, lease, served, cashMovementSnapshot);
        // Both rules get the same payload, so either one re-queues an identical forced refresh for
        // this request, bundle type and lease.
        FailedRefreshRetry.RunOnRead(key, retryPayload);
        ReconnectRefresh.NoteRead(key, retryPayload);
    }

    /// <summary>
    /// Settings read before a branch reconciliation are not trusted after it: the cached bootstrap
    /// modules and the payment policy fill are dropped, so the next read takes them afresh.
    /// </summary>
    private Task RegisterRuntimeSettingsInvalidationBarrierAsync(CancellationToken cancellationToken)
    {
        // Checks cancellation before clearing anything, so a cancelled call leaves every cache as
        // it was.
        cancellationToken.ThrowIfCancellationRequested();
        _ownerBootstrapModules.Clear();
        _nextStalePaymentTypesRefreshTick.Clear();
        // Volatile.Write makes the cleared payment policy fill visible to other threads that read
        // the field.
        Volatile.Write(ref _paymentPolicyFill, null);
        return Task.CompletedTask;
    }
}

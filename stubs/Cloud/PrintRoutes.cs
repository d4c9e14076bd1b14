// Stand-in for the DraviLin cloud backend's printing side: the order hub (/hubs/order) a Bridge
// joins for its business's print notices, and the print job feed. A terminal user, known by the
// identity-proof token of the users file, records a print job (POST /api/bridge/jobs) for the
// paired Bridge's business, node and device; the Bridge pulls the jobs it has not acknowledged
// yet, and the cloud keeps its acknowledgements and results and answers from them which of the
// Bridge's local prints it holds no print record of. Started with `--printer-dispatch on`, its
// heartbeat policy turns printer dispatch on, so the Bridge pulls and prints.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.AspNetCore.SignalR;

namespace DraviLin.Cloud.StandIn;

internal static class PrintRoutes
{
    internal const string JobsPath = "/api/bridge/jobs";

    /// <summary>Whether the heartbeat's runtime policy has printer dispatch on (<c>--printer-dispatch on</c>).</summary>
    internal static bool PrinterDispatchEnabled { get; set; }

    internal static void MapPrintRoutes(this WebApplication app, CloudState cloud)
    {
        // Every recorded print job by its id, with the Bridge's acknowledgement and result.
        var jobs = new ConcurrentDictionary<long, CloudPrintJob>();
        long lastJobId = 0;
        var log = app.Logger;
        app.MapHub<OrderHub>("/hubs/order");
        app.MapPost(JobsPath, (PrintJobRecordRequest request) =>
        {
            if (!PaymentHistoryRoutes.IsKnownUser(cloud, request.ProofToken))
            {
                return PaymentHistoryRoutes.Refused();
            }

            if (string.IsNullOrWhiteSpace(request.JobType) || request.Payload is null)
            {
                return Results.BadRequest(new { message = "A job type and its payload are needed." });
            }

            if (cloud.Devices.Values.FirstOrDefault(device => device.DeviceId != Guid.Empty && device.NodeId is not null) is not { } bridge)
            {
                return Results.Conflict(new { message = "No Bridge is paired and registered yet." });
            }

            var id = Interlocked.Increment(ref lastJobId);
            var job = new PrintJobFeedItem(
                id, request.JobType, request.TargetPrinterId, request.TargetPrinterName, Guid.NewGuid(),
                bridge.DeviceId, bridge.NodeId!, $"print-job:{cloud.BusinessId}:{id}", cloud.BusinessId, request.Payload);
            jobs[id] = new CloudPrintJob(job);
            return Results.Json(job);
        });

        // The jobs of the asking Bridge that it has not acknowledged, oldest first.
        app.MapPost(JobsPath + "/pull", (HttpRequest http, PullRequest request) =>
            cloud.FindDevice(http.Headers[HybridEdgeTransportHeaders.BridgeDeviceToken]) is not { } device
                ? Results.Unauthorized()
                : Results.Json(jobs.Values
                    .Where(job => job.Job.BridgeDeviceId == device.DeviceId && job.AcknowledgedAtUtc is null)
                    .Select(job => job.Job).OrderBy(job => job.Id).Take(request.MaxJobs).ToArray()));

        app.MapPost(JobsPath + "/{jobId:long}/ack", async (HttpRequest http, long jobId) =>
        {
            if (await UploadRoutes.ReadAsync(cloud, http) is null)
            {
                return Results.Unauthorized();
            }

            if (!jobs.TryGetValue(jobId, out var job))
            {
                return Missing(cloud, jobId);
            }

            job.AcknowledgedAtUtc ??= DateTimeOffset.UtcNow;
            return Results.Ok(new { jobId, acknowledged = true });
        });

        app.MapPost(JobsPath + "/{jobId:long}/result", async (HttpRequest http, long jobId) =>
        {
            if (await UploadRoutes.ReadAsync(cloud, http) is not { } body)
            {
                return Results.Unauthorized();
            }

            if (!jobs.TryGetValue(jobId, out var job))
            {
                return Missing(cloud, jobId);
            }

            job.Success = JsonNode.Parse(body)?["success"]?.GetValue<bool>() ?? false;
            log.LogInformation("Print job {JobId} reported {Outcome} by the Bridge.", jobId, job.Success == true ? "printed" : "failed");
            return Results.Ok(new { jobId, recorded = true });
        });

        // The lineages of the Bridge's local prints that no recorded job has a result for.
        app.MapPost(JobsPath + "/check-local-history", (HttpRequest http, LocalHistoryRequest request) =>
        {
            if (cloud.FindDevice(http.Headers[HybridEdgeTransportHeaders.BridgeDeviceToken]) is not { } device)
            {
                return Results.Unauthorized();
            }

            var reported = jobs.Values.Where(job => job.Success is not null).Select(job => job.Job.LineageReceiptId).ToHashSet();
            return Results.Json(new
            {
                businessId = cloud.BusinessId,
                nodeId = device.NodeId,
                missingLineageReceiptIds = (request.Jobs ?? []).Select(job => job.LineageReceiptId)
                    .Where(lineage => !reported.Contains(lineage)).Distinct().ToArray(),
            });
        });
    }

    private static IResult Missing(CloudState cloud, long jobId) =>
        Results.Json(new { code = "bridge_print_job_missing", jobId, businessId = cloud.BusinessId }, statusCode: StatusCodes.Status410Gone);

    /// <summary>A job as the Bridge's print worker reads it from the feed.</summary>
    private sealed record PrintJobFeedItem(
        long Id,
        string JobType,
        long? TargetPrinterId,
        string? TargetPrinterName,
        Guid LineageReceiptId,
        Guid BridgeDeviceId,
        string NodeId,
        string SourceOperationId,
        int BusinessId,
        JsonObject Payload);

    private sealed class CloudPrintJob(PrintJobFeedItem job)
    {
        internal PrintJobFeedItem Job { get; } = job;

        internal DateTimeOffset? AcknowledgedAtUtc { get; set; }

        /// <summary>The result the Bridge reported: printed or failed; null before any.</summary>
        internal bool? Success { get; set; }
    }

    private sealed record PrintJobRecordRequest(
        string? ProofToken, string? JobType, long? TargetPrinterId, string? TargetPrinterName, JsonObject? Payload);

    private sealed record PullRequest(int MaxJobs);

    private sealed record LocalHistoryRequest(List<LocalHistoryJob>? Jobs);

    private sealed record LocalHistoryJob(Guid LineageReceiptId, string? SourceOperationId);
}

/// <summary>The order hub: a connection joins its business's group, where order notices ("OrderCreated") go.</summary>
internal sealed class OrderHub : Hub
{
    internal static string BusinessGroup(int businessId) => "business-" + businessId;

    public Task JoinBusinessGroup(int businessId) =>
        Groups.AddToGroupAsync(Context.ConnectionId, BusinessGroup(businessId));
}

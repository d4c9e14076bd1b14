// Stand-in for the DraviLin cloud backend's printing side: the order hub (/hubs/order) a Bridge
// joins for its business's print notices, and the print job acknowledgements and results a
// Bridge reports, which it keeps. Started with `--printer-dispatch on`, its heartbeat policy turns
// printer dispatch on, so the Bridge's print worker prints the tickets of accepted commands.
using Microsoft.AspNetCore.SignalR;

namespace DraviLin.Cloud.StandIn;

internal static class PrintRoutes
{
    /// <summary>Whether the heartbeat's runtime policy has printer dispatch on (<c>--printer-dispatch on</c>).</summary>
    internal static bool PrinterDispatchEnabled { get; set; }

    internal static void MapPrintRoutes(this WebApplication app, CloudState cloud)
    {
        app.MapHub<OrderHub>("/hubs/order");
        app.MapPost("/api/bridge/jobs/{jobId:long}/ack", async (HttpRequest http, long jobId) =>
            await UploadRoutes.ReadAsync(cloud, http) is null ? Results.Unauthorized() : Results.Ok(new { jobId, acknowledged = true }));
        app.MapPost("/api/bridge/jobs/{jobId:long}/result", async (HttpRequest http, long jobId) =>
            await UploadRoutes.ReadAsync(cloud, http) is null ? Results.Unauthorized() : Results.Ok(new { jobId, recorded = true }));
    }
}

/// <summary>The order hub: a connection joins its business's group, where order notices ("OrderCreated") go.</summary>
internal sealed class OrderHub : Hub
{
    internal static string BusinessGroup(int businessId) => "business-" + businessId;

    public Task JoinBusinessGroup(int businessId) =>
        Groups.AddToGroupAsync(Context.ConnectionId, BusinessGroup(businessId));
}

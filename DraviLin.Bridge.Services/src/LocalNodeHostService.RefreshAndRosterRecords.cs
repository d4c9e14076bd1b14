/*
 * Declares data-only nested records that keep acquisition requests, acquisition results and lease
 * validation outcomes together as single values.
 */
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    private sealed partial record LocalNodePrinterJobOperatorResponseItem;

    /// <summary>
    /// Record equality compares all five values, so two payloads are equal only when every one of
    /// their values is equal.
    /// </summary>
    private sealed record ForcedRefreshRetryPayload(
        HybridEdgeBundleAcquisitionRequest Request,
        string BundleType,
        LocalNodeDeviceLeaseValidationResult Lease,
        HybridEdgeBundleAcquisitionResult ServedAcquisition,
        bool CashMovementSnapshot);

    /// <summary>
    /// As a readonly record struct it is copied by value; its default has a null Lease and a false
    /// flag.
    /// </summary>
    internal readonly record struct RosterWarmLease(
        LocalNodeDeviceLeaseValidationResult Lease,
        bool PrepareOrderCreate);

    /// <summary>
    /// Due pairs each bundle type with its acquisition; it may be empty, and nothing here rejects
    /// duplicate bundle types.
    /// </summary>
    internal sealed record RosterOrderInputRenewals(
        HybridEdgeBundleAcquisitionRequest Request,
        IReadOnlyList<(string BundleType, HybridEdgeBundleAcquisitionResult Acquisition)> Due);
}

/*
 * Declares the records and interfaces for one print job tied to a cloud job: the cloud-side
 * binding, a dispatch decision, the executor and renderer contracts, the execution receipt and a
 * manual operator identity. A decision is Allowed, Deferred or Quarantined. The renderer's async
 * and reprint overloads fall back, in default form, to the synchronous Render.
 */
using System;
using System.Buffers.Binary;
using Drawing = System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalOperationBoundPrintCloudBindingV1(
    long CloudJobId,
    Guid CloudExecutionAttemptId,
    Guid LineageReceiptId,
    int BusinessId,
    string NodeId,
    Guid CloudBridgeDeviceId,
    string SourceOperationId,
    string JobType,
    long PrinterId,
    string TargetPrinterName,
    string CanonicalPayloadSha256);

internal sealed record HybridEdgeLocalOperationBoundPrintDispatchDecisionV1(
    HybridEdgeLocalOperationBoundPrintDispatchDecisionKindV1 Kind,
    string Reason)
{
    /// <summary>
    /// Allowed always carries the same fixed reason, while Deferred and Quarantined pass through
    /// whatever reason the caller supplies.
    /// </summary>
    internal static HybridEdgeLocalOperationBoundPrintDispatchDecisionV1 Allowed() =>
        new(
            HybridEdgeLocalOperationBoundPrintDispatchDecisionKindV1.Allowed,
            "local_operation_bound_print_dispatch_allowed");

    internal static HybridEdgeLocalOperationBoundPrintDispatchDecisionV1 Deferred(string reason) =>
        new(HybridEdgeLocalOperationBoundPrintDispatchDecisionKindV1.Deferred, reason);

    internal static HybridEdgeLocalOperationBoundPrintDispatchDecisionV1 Quarantined(string reason) =>
        new(HybridEdgeLocalOperationBoundPrintDispatchDecisionKindV1.Quarantined, reason);
}

internal interface IHybridEdgeLocalOperationBoundPrintExecutorV1
{
    ValueTask<HybridEdgeLocalOperationBoundPrintExecutionReceiptV1> ExecuteAsync(
        HybridEdgeLocalOperationBoundPrintJobV1 job,
        CancellationToken cancellationToken);
    /// <summary>
    /// By default the reprint flag is dropped and the call forwards to the two-argument overload,
    /// so an executor that does not override this treats a reprint like a first print.
    /// </summary>
    ValueTask<HybridEdgeLocalOperationBoundPrintExecutionReceiptV1> ExecuteAsync(
        HybridEdgeLocalOperationBoundPrintJobV1 job,
        bool reprint,
        CancellationToken cancellationToken)
        => ExecuteAsync(job, cancellationToken);
}

internal sealed record HybridEdgeLocalOperationBoundPrintExecutionReceiptV1(
    int? SpoolJobId,
    int AcceptedByteCount,
    string AcknowledgementCode);

internal interface IHybridEdgeLocalOperationBoundPrintDocumentRendererV1
{
    byte[] Render(HybridEdgeLocalOperationBoundPrintJobV1 job);

    /// <summary>
    /// The default calls Render synchronously and wraps its bytes, so the cancellation token is
    /// never checked here.
    /// </summary>
    ValueTask<byte[]> RenderAsync(
        HybridEdgeLocalOperationBoundPrintJobV1 job,
        CancellationToken cancellationToken)
        => ValueTask.FromResult(Render(job));

    /// <summary>
    /// By default the reprint flag is ignored, so reprints render exactly like first prints unless
    /// overridden.
    /// </summary>
    ValueTask<byte[]> RenderAsync(
        HybridEdgeLocalOperationBoundPrintJobV1 job,
        bool reprint,
        CancellationToken cancellationToken)
        => RenderAsync(job, cancellationToken);

    /// <summary>
    /// Implementations that do not override this report a single copy.
    /// </summary>
    int GetCopyCount(HybridEdgeLocalOperationBoundPrintJobV1 job) => 1;
}

internal sealed record HybridEdgePrintManualOperatorIdentityV1(
    Guid UserId,
    string DeviceId,
    int RoleVersion);

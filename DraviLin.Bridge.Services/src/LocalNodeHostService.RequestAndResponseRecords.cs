/*
 * Declares private helper types nested in LocalNodeHostService. OperationCompletion pairs an
 * envelope SHA-256 and creation time with a task source that later yields an
 * OperationalResponseStream. That stream is a MemoryStream which also records a status code,
 * reason, body, commit-proof flags and deferred callbacks. The remaining records carry payment
 * policy, order campaign readiness and printer job request and listing data between the service's
 * methods.
 */
using DraviLin.Bridge;
using DraviLin.Edge.Contracts;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    private sealed class OperationCompletion(string envelopeSha256)
    {
        internal string EnvelopeSha256 { get; } = envelopeSha256;
        internal DateTimeOffset CreatedAtUtc { get; } = DateTimeOffset.UtcNow;
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting this task from running inline on the
        /// thread that sets its result.
        /// </summary>
        internal TaskCompletionSource<OperationalResponseStream> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class OperationalResponseStream : MemoryStream
    {
        private Action? _afterResponse;

        internal int StatusCode { get; private set; }
        internal string Reason { get; private set; } = "";
        internal bool KnownNotCommitted { get; set; }
        internal bool NoCommitProofWithheld { get; set; }
        internal (int StatusCode, string Reason)? StatusAfterNoCommitProof { get; set; }
        internal string Body { get; private set; } = "";

        internal void AfterResponse(Action callback)
        {
            _afterResponse += callback;
        }

        internal void RunAfterResponse(Action<Action> invoke)
        {
            // Swapping the delegate for null atomically hands over the current callbacks, so a
            // second call gets nothing. Callbacks added after the swap form a new list for a later
            // call.
            var callbacks = Interlocked.Exchange(ref _afterResponse, null);
            if (callbacks is null) return;
            // The caller's invoke receives each callback separately, in the order they were added,
            // rather than the combined delegate.
            foreach (var callback in callbacks.GetInvocationList().Cast<Action>()) invoke(callback);
        }

        /// <summary>
        /// Each call replaces all three values, so only the last capture is kept.
        /// </summary>
        internal void Capture(int statusCode, string reason, string body)
        {
            StatusCode = statusCode;
            Reason = reason;
            Body = body;
        }
    }

    private sealed record PaymentPolicyFill(string Scope, long StoredAt);
    private sealed record OrderCampaignReadinessResult(
        bool Ready,
        string Reason,
        DateTimeOffset? FreshUntilUtc,
        string? OrderStableSyncId = null,
        HybridEdgeLocalOperationalAppliedCampaignsV1? AppliedCampaigns = null)
    {
        /// <summary>
        /// Shared negative result: not ready, a fixed reason code, no freshness deadline and no
        /// order or campaign data.
        /// </summary>
        internal static readonly OrderCampaignReadinessResult Unavailable =
            new(false, "order_campaign_readiness_unavailable", null);
    }

    private sealed record OrderCampaignSelector(
        string OrderStableSyncId,
        long Version);

    private sealed record OrderCampaignAppliedRead(
        HybridEdgeLocalOperationalAppliedCampaignsV1? Campaigns,
        bool SignedBaseMissing)
    {
        /// <summary>
        /// Shared empty read: no campaigns, with SignedBaseMissing false.
        /// </summary>
        internal static readonly OrderCampaignAppliedRead Unavailable = new(null, false);
    }

    /// <summary>
    /// QueueSource falls back to "local" when it is not given.
    /// </summary>
    private sealed record LocalNodePrinterJobDispositionRequest(
        string? Disposition,
        string? Reason = null,
        string QueueSource = "local");

    /// <summary>Route-only projection. Raw payloads, target JSON, payment data and receipt bytes never leave the local node boundary here.</summary>
    private sealed partial record LocalNodePrinterJobOperatorResponseItem(
        string QueueSource,
        long LocalJobId,
        long? CloudJobId,
        Guid LineageReceiptId,
        string? SourceOperationId,
        int BusinessId,
        string NodeId,
        string? JobType,
        string? Kind,
        long? PrinterId,
        string? TargetPrinterName,
        int CopyOrdinal,
        int CopyCount,
        string? State,
        string? LastErrorCode,
        DateTimeOffset? ClaimedAtUtc,
        DateTimeOffset? PrintedAtUtc,
        DateTimeOffset CreatedAtUtc,
        DateTimeOffset UpdatedAtUtc,
        string PayloadSha256,
        string? PrinterTargetSha256,
        bool CanReprint);
}

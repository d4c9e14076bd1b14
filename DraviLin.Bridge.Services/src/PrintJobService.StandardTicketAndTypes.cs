/*
 * Renders standard-layout kitchen and receipt tickets into ESC/POS raster bytes for the print job
 * service. Whenever the job type, payload, layout or template doesn't qualify, or composition
 * throws, it returns null so the legacy renderer is used instead. It also declares the job,
 * journal, template and event types the service passes around. Two adapters expose the service's
 * manual-operator queue and local cloud reporting through hybrid edge interfaces by forwarding
 * each call to the owning service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using DraviLin.Bridge.EscPos;
using DraviLin.Shared.Printing.Tickets;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Win32;

namespace DraviLin.Bridge.Services
{
    public partial class PrintJobService : IDisposable
    {
        private static readonly TimeSpan ReportedPrintEntryRetention = TimeSpan.FromDays(7);
        private static readonly TimeSpan CloudMissingPrintEntryRetention = TimeSpan.FromDays(30);
        private static readonly TimeSpan JournalPersistRetryInterval = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan PrinterCacheDuration = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan LocalTerminalHoldLimit = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Keys are compared by array reference, not content, and an entry stays only as long as
        /// its byte array is still reachable elsewhere, so facts attached to a rendered buffer
        /// vanish with it.
        /// </summary>
        private static readonly ConditionalWeakTable<byte[], PrintRenderFactsV1> RenderedFacts = new();
        /// <summary>
        /// Static lambda that captures nothing: it converts each ticket line to a PosOrderTaxLine
        /// (gross and quantity), asks PosOrderTaxCalculator for the receipt VAT split, and maps
        /// each rate and amount back to a TicketVatLineV1; if the calculator returns null, the
        /// delegate returns null too.
        /// </summary>
        internal static readonly TicketVatSplitV1 TicketVatSplit = static (total, discount, vat, final, lines) =>
        {
            var computed = PosOrderTaxCalculator.ReceiptVatLines(
                total,
                discount,
                vat,
                final,
                lines.Select(line => new PosOrderTaxLine(line.Gross, line.Qty)).ToArray());
            return computed?.Select(line => new TicketVatLineV1(line.Rate, line.Amount)).ToArray();
        };

        /// <summary>
        /// The template is read from the payload's "template" property; if that property is missing
        /// or not an object, ReadTemplate receives null. A null logo cache or a cache miss yields
        /// no logo, and the same logo presence is passed both to the composer and to the raster
        /// builder so layout and image data agree. The using declaration disposes the logo only
        /// after the raster bytes are built.
        /// </summary>
        internal static byte[] RenderStandardTicket(TicketJobKindV1 kind, JsonObject payload, DateTimeOffset nowUtc, BridgeTicketLogoCache logos)
        {
            var template = TicketPayloadReaderV1.ReadTemplate(payload["template"] as JsonObject);
            using var logo = logos?.TryGet(template.LogoUrl);
            var commands = TicketComposerV1.Compose(
                kind,
                payload,
                new TicketComposeOptionsV1(logo is not null, nowUtc, TicketVatSplit));
            return EscPosBuilder.BuildTicketRaster(commands, logo);
        }

        /// <summary>
        /// A null return means the job takes the legacy path. An explicit layoutMode overrides the
        /// layout resolved from the payload. Kitchen tickets render whenever the layout is
        /// Standard, but receipts also need the template's ForceRaster flag.
        /// </summary>
        private byte[] TryGenerateStandardPrintData(
            PrintJob job,
            string payloadJson,
            TicketLayoutModeV1? layoutMode,
            bool reprint)
        {
            // Exact, case-sensitive match: a job type of "kitchen" or "Receipt" returns null here.
            if (job.JobType != "KITCHEN" && job.JobType != "RECEIPT")
            {
                return null;
            }

            JsonObject payload;
            try
            {
                // Malformed JSON throws and is caught below without logging, while valid JSON
                // whose root is an array or literal becomes null through the as cast.
                payload = JsonNode.Parse(payloadJson) as JsonObject;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                return null;
            }

            // Only the Standard layout is handled here; with no layoutMode supplied, the layout is
            // resolved from the payload itself.
            if (payload is null || (layoutMode ?? ResolveTicketLayout(payload)) != TicketLayoutModeV1.Standard)
            {
                return null;
            }

            try
            {
                var kind = job.JobType == "KITCHEN" ? TicketJobKindV1.Kitchen : TicketJobKindV1.Receipt;
                if (kind == TicketJobKindV1.Receipt &&
                    !TicketPayloadReaderV1.ReadTemplate(payload["template"] as JsonObject).ForceRaster)
                {
                    return null;
                }

                if (reprint)
                {
                    // This sets the flag on the parsed copy only; the job's PayloadJson string is
                    // left unchanged.
                    payload["reprint"] = true;
                }

                return RenderStandardTicket(kind, payload, TicketUtcNow(), TicketLogos);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Composition failures are logged before falling back, while cancellation is
                // excluded by the filter and still propagates to the caller.
                LogTicketFallback(job, exception);
                return null;
            }
        }

        /// <summary>
        /// The reason is the exception's own Reason for TicketCompositionException, otherwise
        /// "exception:" plus the type name. A warning is written every time, but the exception
        /// object is attached only the first time a JobType:reason key is added. For example, two
        /// RECEIPT failures both with reason "exception:FormatException": the first logs the stack
        /// trace and the second logs without it. If the dedupe set is null, every warning carries
        /// the exception.
        /// </summary>
        private void LogTicketFallback(PrintJob job, Exception exception)
        {
            var reason = exception is TicketCompositionException composed
                ? composed.Reason
                : "exception:" + exception.GetType().Name;
            var logOnce = _ticketFallbackLogged is null || _ticketFallbackLogged.TryAdd(job.JobType + ":" + reason, 0);
            _logger?.LogWarning(
                logOnce ? exception : null,
                "Ticket layout fell back to the legacy renderer. Kind={Kind}, Reason={Reason}, JobId={JobId}",
                job.JobType,
                reason,
                job.Id);
        }

        /// <summary>
        /// Adapter that forwards each manual-operator queue call unchanged to the owning service; a
        /// null owner is rejected at construction.
        /// </summary>
        private sealed class PrintJobServiceCloudManualOperatorQueue :
            IHybridEdgeCloudPrintManualOperatorQueue
        {
            private readonly PrintJobService _owner;

            public PrintJobServiceCloudManualOperatorQueue(PrintJobService owner)
            {
                _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            }

            public IReadOnlyList<HybridEdgeCloudPrintManualOperatorItem> ListManualJobs(
                int businessId,
                string nodeId,
                int limit)
            {
                return _owner.ListCloudManualJobs(businessId, nodeId, limit);
            }

            public IReadOnlyList<HybridEdgePrintTerminalDispositionProof> ListTerminalDispositionProofs(
                int businessId,
                string nodeId,
                IReadOnlyCollection<string> sourceOperationIds)
            {
                return _owner.ListCloudTerminalDispositionProofs(
                    businessId,
                    nodeId,
                    sourceOperationIds);
            }

            public Task<HybridEdgeCloudPrintManualDispositionResult> ApplyDispositionAsync(
                long cloudJobId,
                int businessId,
                string nodeId,
                HybridEdgeCloudPrintManualDisposition disposition,
                HybridEdgePrintManualOperatorIdentityV1 operatorIdentity,
                string reason,
                CancellationToken cancellationToken = default)
            {
                return _owner.ApplyCloudManualDispositionAsync(
                    cloudJobId,
                    businessId,
                    nodeId,
                    disposition,
                    operatorIdentity,
                    reason,
                    cancellationToken);
            }
        }

        private enum PrintPhysicalExecutionOutcome
        {
            Acknowledged,
            DefinitelyNotSubmitted,
            PrintAckUncertain
        }

        /// <summary>
        /// Each factory pairs one outcome with the evidence code supplied by the caller, so callers
        /// never build the outcome and code separately.
        /// </summary>
        private readonly record struct PrintPhysicalExecutionResult(
            PrintPhysicalExecutionOutcome Outcome,
            string EvidenceCode)
        {
            internal static PrintPhysicalExecutionResult Acknowledged(string evidenceCode)
            {
                return new PrintPhysicalExecutionResult(
                    PrintPhysicalExecutionOutcome.Acknowledged,
                    evidenceCode);
            }

            internal static PrintPhysicalExecutionResult DefinitelyNotSubmitted(string evidenceCode)
            {
                return new PrintPhysicalExecutionResult(
                    PrintPhysicalExecutionOutcome.DefinitelyNotSubmitted,
                    evidenceCode);
            }

            internal static PrintPhysicalExecutionResult PrintAckUncertain(string evidenceCode)
            {
                return new PrintPhysicalExecutionResult(
                    PrintPhysicalExecutionOutcome.PrintAckUncertain,
                    evidenceCode);
            }
        }

        /// <summary>
        /// Pairs a job with when it was held and when it was delivered, both as UTC offsets.
        /// </summary>
        private sealed record LocalTerminalHold(
            PrintJob Job,
            DateTimeOffset HeldSinceUtc,
            DateTimeOffset DeliveredAtUtc);

        /// <summary>
        /// Forwards printed-result reports for operation-bound cloud jobs to the owning service,
        /// which produces the boolean result.
        /// </summary>
        private sealed class PrintJobServiceLocalCloudReporter :
            IHybridEdgeLocalOperationBoundPrintCloudResultReporterV1
        {
            private readonly PrintJobService _owner;

            public PrintJobServiceLocalCloudReporter(PrintJobService owner)
            {
                _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            }

            public ValueTask<bool> ReportPrintedAsync(
                HybridEdgeLocalOperationBoundPrintCloudBindingV1 binding,
                CancellationToken cancellationToken)
            {
                return _owner.ReportLocalOperationBoundCloudPrintedAsync(binding, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Mutable job data: NodeId, SourceOperationId, JobType and Kind default to empty strings,
    /// while TargetPrinterName, OrderType, Template and PayloadJson may be null.
    /// </summary>
    public class PrintJob
    {
        public long Id { get; set; }
        public string NodeId { get; set; } = string.Empty;
        public string SourceOperationId { get; set; } = string.Empty;
        public Guid LineageReceiptId { get; set; }
        public int BusinessId { get; set; }
        public Guid BridgeDeviceId { get; set; }
        public Guid ExecutionAttemptId { get; set; }
        public string JobType { get; set; } = "";
        public long? TargetPrinterId { get; set; }
        public string TargetPrinterName { get; set; }
        public string OrderType { get; set; }
        public string Kind { get; set; } = "";
        public PrintTemplate Template { get; set; }
        public string PayloadJson { get; set; }
        /// <summary>
        /// A null CopyCount leaves the copy count unset, unlike zero.
        /// </summary>
        public int? CopyCount { get; set; }
        public int RetryCount { get; set; }
        public bool AllowDefaultPrinterFallback { get; set; }
    }

    public class PrintJobJournalEntry
    {
        /// <summary>
        /// Execution state values are compared ordinally, so their exact spelling and case matter.
        /// </summary>
        public const string ExecutingState = "executing";
        public const string DefinitelyNotSubmittedRetryPendingState =
            "not-submitted-retry-pending";
        public const string PrintedPendingResultState = "printed-pending-result";
        public const string PrintAckUncertainState = "print_ack_uncertain";
        /// <summary>
        /// This state is internal and is not among the states that IsKnownExecutionState accepts.
        /// </summary>
        internal const string LegacyManualDispositionRequiredState =
            "manual-disposition-required";
        public const string ManualCancelledState = "manual-cancelled";

        public long JobId { get; set; }
        public string NodeId { get; set; } = string.Empty;
        public string SourceOperationId { get; set; } = string.Empty;
        public Guid LineageReceiptId { get; set; }
        public int BusinessId { get; set; }
        public Guid BridgeDeviceId { get; set; }
        public Guid ExecutionAttemptId { get; set; }
        /// <summary>
        /// A new entry starts in the executing state until something assigns another value.
        /// </summary>
        public string ExecutionState { get; set; } = ExecutingState;
        public DateTime ExecutionStartedAtUtc { get; set; }
        public DateTime? PrintedAtUtc { get; set; }
        public string PayloadHash { get; set; }
        public string JobType { get; set; } = string.Empty;
        public bool ResultReported { get; set; }
        public DateTime? CloudRecordMissingAtUtc { get; set; }
        public int ArtifactVersion { get; set; }
        public string Kind { get; set; } = string.Empty;
        public long? TargetPrinterId { get; set; }
        public string TargetPrinterName { get; set; }
        public string PrinterTargetSha256 { get; set; }
        public string OrderType { get; set; }
        public PrintTemplate Template { get; set; }
        public string PayloadJson { get; set; }
        public int? CopyCount { get; set; }
        public bool AllowDefaultPrinterFallback { get; set; }
        public string LastErrorCode { get; set; }
        public string ManualDispositionReason { get; set; }
        public string TerminalDisposition { get; set; }
        public Guid? ManualOperatorReceiptId { get; set; }
        public Guid? ManualOperatorUserId { get; set; }
        public string ManualOperatorDeviceId { get; set; }
        public int? ManualOperatorRoleVersion { get; set; }
        public string ManualOperatorReceiptOutcome { get; set; }
        public DateTime? ManualOperatorAuthorizedAtUtc { get; set; }
        public DateTime? ManualOperatorCompletedAtUtc { get; set; }
        public bool ManualOperatorReceiptReasonCaptured { get; set; }
        public string ManualOperatorReceiptReason { get; set; }
        public string ManualOperatorReceiptSha256 { get; set; }
        public DateTime UpdatedAtUtc { get; set; }

        /// <summary>
        /// Accepts exactly five states by case-sensitive ordinal comparison; null, differently
        /// cased text or the legacy manual-disposition state all return false.
        /// </summary>
        public static bool IsKnownExecutionState(string value)
        {
            return string.Equals(value, ExecutingState, StringComparison.Ordinal) ||
                string.Equals(
                    value,
                    DefinitelyNotSubmittedRetryPendingState,
                    StringComparison.Ordinal) ||
                string.Equals(
                    value,
                    PrintedPendingResultState,
                    StringComparison.Ordinal) ||
                string.Equals(
                    value,
                    PrintAckUncertainState,
                    StringComparison.Ordinal) ||
                string.Equals(
                    value,
                    ManualCancelledState,
                    StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// DefinitelyNotSubmittedRetryCount is zero unless the caller supplies it.
    /// </summary>
    internal sealed record PrintLineageClaimResult(
        PrintLineageClaimDisposition Disposition,
        PrintJobJournalEntry Entry,
        int DefinitelyNotSubmittedRetryCount = 0);
    
    /// <summary>
    /// Each order type prints one copy unless configured otherwise.
    /// </summary>
    public class PrintTemplate
    {
        public int CopiesDineIn { get; set; } = 1;
        public int CopiesPickup { get; set; } = 1;
        public int CopiesDelivery { get; set; } = 1;
    }

    public class PrintJobEventArgs : EventArgs
    {
        public PrintJob Job { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// CurrentCount and MaxCount default to zero and Message to an empty string.
    /// </summary>
    public class QueueCapacityEventArgs : EventArgs
    {
        public string Message { get; set; } = "";
        public int CurrentCount { get; set; }
        public int MaxCount { get; set; }
    }
}

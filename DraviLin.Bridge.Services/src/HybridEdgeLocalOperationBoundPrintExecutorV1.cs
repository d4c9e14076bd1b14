/*
 * Renders the job once, then hands the same bytes to the transport once per copy and returns the
 * last copy's spool receipt. Render failures, empty paper and a copy count below one all surface
 * as RawPrintNotSubmittedException with the not-submitted code, which the dispatcher quarantines.
 * A first-copy refusal passes through with the transport's own reason.
 */
using DraviLin.Bridge.EscPos;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Prints a claimed operation-bound job: the renderer's paper, once per copy, through the raw
/// print transport to the job's own printer (never a default printer). Paper that cannot be
/// rendered is not submitted; a copy the transport refuses after an earlier copy was taken makes
/// the whole job uncertain, so it is not blindly printed again.
/// </summary>
internal sealed class HybridEdgeLocalOperationBoundPrintExecutorV1 : IHybridEdgeLocalOperationBoundPrintExecutorV1
{
    private readonly IHybridEdgeLocalOperationBoundPrintDocumentRendererV1 _renderer;
    private readonly IRawPrintTransport _transport;

    internal HybridEdgeLocalOperationBoundPrintExecutorV1(
        IHybridEdgeLocalOperationBoundPrintDocumentRendererV1 renderer, IRawPrintTransport transport)
    {
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    public ValueTask<HybridEdgeLocalOperationBoundPrintExecutionReceiptV1> ExecuteAsync(
        HybridEdgeLocalOperationBoundPrintJobV1 job, CancellationToken cancellationToken)
        => ExecuteAsync(job, reprint: false, cancellationToken);

    public async ValueTask<HybridEdgeLocalOperationBoundPrintExecutionReceiptV1> ExecuteAsync(
        HybridEdgeLocalOperationBoundPrintJobV1 job, bool reprint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        byte[] paper;
        int copies;
        try
        {
            paper = await _renderer.RenderAsync(job, reprint, cancellationToken).ConfigureAwait(false);
            copies = _renderer.GetCopyCount(job);
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException
            or System.Text.Json.JsonException or FormatException or ArgumentException)
        {
            // Only these exception kinds mean unprintable content; any other exception escapes,
            // and the dispatcher records it as uncertain.
            throw new RawPrintNotSubmittedException(HybridEdgeLocalOperationBoundPrintJobStatesV1.NotSubmittedErrorCode);
        }

        if (paper.Length == 0 || copies < 1)
        {
            throw new RawPrintNotSubmittedException(HybridEdgeLocalOperationBoundPrintJobStatesV1.NotSubmittedErrorCode);
        }

        // Overwritten on each copy, so with two copies the returned receipt is the second copy's.
        RawPrintSpoolReceipt receipt = default;
        for (var copy = 1; copy <= copies; copy++)
        {
            try
            {
                // A reprint runs each transport call inside a manual attempt context; for a first
                // print the using gets null and does nothing.
                using (reprint ? RawPrintAttemptContext.BeginManual() : null)
                {
                    receipt = _transport.PrintRaw(job.TargetPrinterName, paper, $"LOCAL JOB {job.LocalJobId} COPY {copy}");
                }
            }
            catch (RawPrintNotSubmittedException) when (copy > 1)
            {
                // From the second copy on, an earlier copy was already taken, so the job cannot go
                // back to pending.
                throw new RawPrintAckUncertainException("multi_copy_submission_incomplete");
            }

            // Every copy must be accepted whole and acknowledged: 100 of 120 bytes accepted stops
            // the loop as uncertain.
            if (receipt.AcceptedByteCount != paper.Length || string.IsNullOrWhiteSpace(receipt.AcknowledgementCode))
            {
                throw new RawPrintAckUncertainException(HybridEdgeLocalOperationBoundPrintDispatcherV1.SpoolReceiptInvalidErrorCode);
            }
        }

        return new HybridEdgeLocalOperationBoundPrintExecutionReceiptV1(
            receipt.SpoolJobId, receipt.AcceptedByteCount, receipt.AcknowledgementCode);
    }
}

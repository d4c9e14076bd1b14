/*
 * Declares the digest-check status and cancellation-batch outcome enums.
 */
namespace DraviLin.PosKernel.EdgeAdapter;

internal enum TrustedCanonicalPayloadDigestStatus { Valid, InvalidExpectedDigest, PayloadMismatch }

public enum PosFullOrderCancellationBatchDisposition
{
    Accepted,
    Rejected
}

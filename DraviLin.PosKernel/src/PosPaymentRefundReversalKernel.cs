/*
 * Declares payment reversal and refund outcomes; the refund set names its deferred case
 * RequiresCloud rather than RequiresOnline.
 */
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public enum PosPaymentReversalDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnline = 2,
}

public enum PosPaymentRefundDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresCloud = 2,
}

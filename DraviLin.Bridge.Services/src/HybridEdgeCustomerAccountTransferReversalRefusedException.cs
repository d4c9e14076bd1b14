/*
 * Exception that carries the rejection code for a refused customer-account transfer reversal; its
 * message text never changes.
 */
using System;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeCustomerAccountTransferReversalRefusedException : Exception
{
    public HybridEdgeCustomerAccountTransferReversalRefusedException(string rejectionCode)
        : base("The customer-account transfer reversal was refused.")
    {
        RejectionCode = rejectionCode;
    }

    internal string RejectionCode { get; }
}

/*
 * Exception that carries only a caller-supplied message.
 */
using System;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeCustomerOperationalNoOpException : Exception
{
    public HybridEdgeCustomerOperationalNoOpException(string message)
        : base(message)
    {
    }
}

/*
 * Exception that carries a machine-readable Code next to its message and an optional inner
 * exception.
 */
using System;

namespace DraviLin.PosKernel.EdgeAdapter.Printing;

public sealed class PosReceiptPrintSnapshotMappingException : Exception
{
    public PosReceiptPrintSnapshotMappingException(string code, string message, Exception? innerException = null)
        : base(message, innerException) => Code = code;

    public string Code { get; }
}

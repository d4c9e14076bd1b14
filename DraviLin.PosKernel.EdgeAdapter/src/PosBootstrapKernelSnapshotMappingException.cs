/*
 * Exception that carries a machine-readable Code next to its message, so callers can branch on the
 * failure kind without parsing the text.
 */
namespace DraviLin.PosKernel.EdgeAdapter;

public sealed class PosBootstrapKernelSnapshotMappingException : Exception
{
    public PosBootstrapKernelSnapshotMappingException(string code, string message) : base(message)
    {
        Code = code;
    }

    public PosBootstrapKernelSnapshotMappingException(string code, string message, Exception innerException)
        : base(message, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}

/*
 * Exception for floor open-order snapshot mapping failures, pairing a short failure Code with the
 * message and an optional inner exception.
 */
namespace DraviLin.PosKernel.EdgeAdapter;

public sealed class PosFloorOpenOrderSnapshotMappingException : Exception
{
    public PosFloorOpenOrderSnapshotMappingException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    public PosFloorOpenOrderSnapshotMappingException(string code, string message, Exception innerException)
        : base(message, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}

namespace DraviLin.Bridge.Services;

/// <summary>
/// An operational identity names another tenant or branch than the authority it is read under.
/// </summary>
internal sealed class HybridEdgeOperationalIdentityBindingMismatchException : Exception
{
    internal HybridEdgeOperationalIdentityBindingMismatchException(string message)
        : base(message)
    {
    }
}

/*
 * An IOException whose message is always the same, with the specific cause held separately in
 * Reason.
 */
namespace DraviLin.Bridge.Services;

internal sealed class LocalNodeProtectedStorageException : IOException
{
    internal LocalNodeProtectedStorageException(
        string reason,
        Exception? innerException = null)
        : base("The Local Node protected database storage is unavailable.", innerException)
    {
        Reason = reason;
    }

    /// <summary>
    /// Set only by the constructor; the base message never includes it.
    /// </summary>
    internal string Reason { get; }
}

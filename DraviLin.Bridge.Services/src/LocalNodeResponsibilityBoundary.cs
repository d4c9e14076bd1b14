namespace DraviLin.Bridge.Services;

/// <summary>
/// The component that answers for an operational write path.
/// </summary>
internal enum LocalNodeResponsibilityBoundary
{
    LocalNodeHost,
}

namespace DraviLin.Bridge.Services;

/// <summary>
/// Marks a method with the component that answers for it and why it does or does not write
/// operational state.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
internal sealed class LocalNodeOperationalWriteBoundaryAttribute : Attribute
{
    internal LocalNodeOperationalWriteBoundaryAttribute(
        LocalNodeResponsibilityBoundary boundary,
        string justification)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(justification);
        Boundary = boundary;
        Justification = justification;
    }

    internal LocalNodeResponsibilityBoundary Boundary { get; }

    internal string Justification { get; }
}

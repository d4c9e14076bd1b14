namespace DraviLin.Shared.Purchasing;

/// <summary>
/// Marks a calculated value that carries no calculation evidence, such as an identifier copied
/// from the input.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter, AllowMultiple = false)]
public sealed class NonDiagnosticAttribute(string kind, string reason) : Attribute
{
    public string Kind { get; } = kind;

    public string Reason { get; } = reason;
}

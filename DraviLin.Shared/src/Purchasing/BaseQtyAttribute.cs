namespace DraviLin.Shared.Purchasing;

/// <summary>
/// Marks a calculated value as a quantity in the document base unit scale.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter, AllowMultiple = false)]
public sealed class BaseQtyAttribute(string evidencePath, string description) : Attribute
{
    public string EvidencePath { get; } = evidencePath;

    public string Description { get; } = description;
}

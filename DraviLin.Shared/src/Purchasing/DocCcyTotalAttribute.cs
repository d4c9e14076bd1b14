namespace DraviLin.Shared.Purchasing;

/// <summary>
/// Marks a calculated document total in the document currency.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter, AllowMultiple = false)]
public sealed class DocCcyTotalAttribute(string evidencePath, string description) : Attribute
{
    public string EvidencePath { get; } = evidencePath;

    public string Description { get; } = description;
}

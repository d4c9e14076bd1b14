namespace DraviLin.Shared.Purchasing;

/// <summary>
/// Marks a calculated line amount in the document currency.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter, AllowMultiple = false)]
public sealed class DocCcyAttribute(string evidencePath, string description) : Attribute
{
    public string EvidencePath { get; } = evidencePath;

    public string Description { get; } = description;
}

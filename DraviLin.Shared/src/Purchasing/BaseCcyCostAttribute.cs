namespace DraviLin.Shared.Purchasing;

/// <summary>
/// Marks a calculated unit cost in the base currency.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter, AllowMultiple = false)]
public sealed class BaseCcyCostAttribute(string evidencePath, string description) : Attribute
{
    public string EvidencePath { get; } = evidencePath;

    public string Description { get; } = description;
}

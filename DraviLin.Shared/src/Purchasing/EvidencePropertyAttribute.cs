namespace DraviLin.Shared.Purchasing;

/// <summary>
/// Marks a derived result property with its value type and calculation evidence path.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class EvidencePropertyAttribute(string valueType, string evidencePath, string description) : Attribute
{
    public string ValueType { get; } = valueType;

    public string EvidencePath { get; } = evidencePath;

    public string Description { get; } = description;
}

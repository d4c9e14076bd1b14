using System;

namespace DraviLin.Shared.Attributes;

/// <summary>
/// Marks a property as holding sensitive data.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class EncryptedAttribute : Attribute
{
    /// <summary>
    /// Defaults to true, so a usage must set it false explicitly.
    /// </summary>
    public bool SkipIfEmpty { get; set; } = true;
}

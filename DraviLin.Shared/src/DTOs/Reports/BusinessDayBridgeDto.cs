using System;
using System.Text.Json.Serialization;

namespace DraviLin.Shared.DTOs.Reports;

/// <summary>
/// Identifies a business-day bridge by an optional version and a name.
/// </summary>
public sealed class BusinessDayBridgeDto
{
    /// <summary>
    /// Optional version name.
    /// </summary>
    public string? Version { get; set; }

    /// <summary>Bridge name.</summary>
    public string Name { get; set; } = string.Empty;
}

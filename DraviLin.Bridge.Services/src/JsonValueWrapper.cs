using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

/// <summary>A stored JSON value kept under one "value" property, so any value is an object.</summary>
internal sealed record JsonValueWrapper<T>([property: JsonPropertyName("value")] T Value);

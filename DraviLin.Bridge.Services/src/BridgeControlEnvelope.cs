using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>A failure answer's stable code and its display text.</summary>
internal sealed record BridgeControlError(string Code, string Message);

/// <summary>
/// One message on the control channel: a request, its response (same id) or an event.
/// </summary>
internal sealed record BridgeControlEnvelope(
    string Kind,
    string Id,
    string Type,
    JsonElement? Payload = null,
    BridgeControlError? Error = null)
{
    internal static BridgeControlEnvelope Request(string type, object? payload) =>
        new(BridgeControlKinds.Request, Guid.NewGuid().ToString("N"), type, ToElement(payload));

    internal static BridgeControlEnvelope Event(string type, object? payload) =>
        new(BridgeControlKinds.Event, Guid.NewGuid().ToString("N"), type, ToElement(payload));

    /// <summary>The answer to this request carrying <paramref name="payload"/>.</summary>
    internal BridgeControlEnvelope Success(object? payload) =>
        new(BridgeControlKinds.Response, Id, Type, ToElement(payload));

    /// <summary>The answer to this request refusing it with a stable code.</summary>
    internal BridgeControlEnvelope Failure(string code, string message) =>
        new(BridgeControlKinds.Response, Id, Type, null, new BridgeControlError(code, message));

    /// <summary>Reads the payload as <typeparamref name="T"/>; a missing or malformed payload is a bad request.</summary>
    internal T ReadPayload<T>()
    {
        try
        {
            if (Payload is { ValueKind: not JsonValueKind.Null and not JsonValueKind.Undefined } payload
                && payload.Deserialize<T>(BridgeControlEnvelopeCodec.JsonOptions) is { } value)
            {
                return value;
            }
        }
        catch (JsonException)
        {
        }

        throw new BridgeControlProtocolException(
            BridgeControlErrorCodes.BadRequest,
            $"The {Type} message has no readable payload.");
    }

    private static JsonElement? ToElement(object? payload) =>
        payload is null ? null : JsonSerializer.SerializeToElement(payload, payload.GetType(), BridgeControlEnvelopeCodec.JsonOptions);
}

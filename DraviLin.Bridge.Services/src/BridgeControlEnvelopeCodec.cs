using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>UTF-8 JSON form of a control envelope, one per frame.</summary>
internal static class BridgeControlEnvelopeCodec
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal static byte[] Encode(BridgeControlEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        return JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions);
    }

    /// <summary>A frame that is not an envelope with a kind, an id and a type is a protocol error.</summary>
    internal static BridgeControlEnvelope Decode(byte[] frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        BridgeControlEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<BridgeControlEnvelope>(frame, JsonOptions);
        }
        catch (JsonException exception)
        {
            throw new BridgeControlProtocolException(BridgeControlErrorCodes.BadRequest, "A control frame is not valid JSON: " + exception.Message);
        }

        if (envelope is null
            || string.IsNullOrEmpty(envelope.Kind)
            || string.IsNullOrEmpty(envelope.Id)
            || string.IsNullOrEmpty(envelope.Type))
        {
            throw new BridgeControlProtocolException(BridgeControlErrorCodes.BadRequest, "A control frame has no kind, id or type.");
        }

        return envelope;
    }
}

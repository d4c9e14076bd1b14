/*
 * Pairs a handover request, keyed by id, with its readiness result, blocking reason and
 * identifiers.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

internal sealed record BridgeControlHandoverRequest(string HandoverId);

internal sealed record BridgeControlHandoverResult(
    bool Ready,
    string BlockingReason,
    int? BusinessId,
    string DeviceId,
    string NodeId);

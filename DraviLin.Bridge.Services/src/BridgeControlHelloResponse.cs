/*
 * Immutable record of protocol version, service version, state and read-only capability names.
 */
using System.Collections.Generic;

namespace DraviLin.Bridge.Services;

internal sealed record BridgeControlHelloResponse(
    int ProtocolVersion,
    string ServiceVersion,
    string ServiceState,
    IReadOnlyList<string> Capabilities);

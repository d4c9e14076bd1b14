/*
 * Immutable record of client protocol versions plus client version and role strings.
 */
namespace DraviLin.Bridge.Services;

internal sealed record BridgeControlHelloRequest(
    int ProtocolVersion,
    int MinimumProtocolVersion,
    string ClientVersion,
    string ClientRole);

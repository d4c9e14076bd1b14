/*
 * Immutable record pairing a command type and contract version with an engine version.
 */
namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgePosReleaseCommandContractV1(
    string CommandType,
    int CommandContractVersion,
    string EngineVersion);

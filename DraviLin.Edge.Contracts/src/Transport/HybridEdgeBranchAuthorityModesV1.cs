/*
 * Names four branch authority modes as string constants and checks whether a string is one of
 * them.
 */
namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgeBranchAuthorityModesV1
{
    public const string BridgeOperational = "BridgeOperational";
    public const string EmergencyCloud = "EmergencyCloud";
    public const string Reconciling = "Reconciling";
    public const string ReadOnly = "ReadOnly";

    /// <summary>
    /// Exact, case-sensitive match; null or any other spelling gives false.
    /// </summary>
    public static bool IsKnown(string value) => value is BridgeOperational or EmergencyCloud or Reconciling or ReadOnly;
}

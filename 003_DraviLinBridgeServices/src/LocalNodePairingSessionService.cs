namespace DraviLin.Bridge.Services;

/// <summary>
/// Pairing sessions through which a POS terminal obtains its device lease. The host is handed one
/// when pairing is served on this node.
/// </summary>
public sealed class LocalNodePairingSessionService
{
}

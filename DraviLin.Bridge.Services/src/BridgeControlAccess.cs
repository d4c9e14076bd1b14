namespace DraviLin.Bridge.Services;

/// <summary>
/// The access level a control-channel client is granted.
/// </summary>
internal enum BridgeControlAccess
{
    /// <summary>
    /// Ordered from least to most privileged; code that compares these values by order depends on
    /// this sequence.
    /// </summary>
    Read,
    Operate,
    Manage,
    Handover,
}

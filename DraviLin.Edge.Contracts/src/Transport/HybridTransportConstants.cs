namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Version markers written into transport replies when the sender leaves them out.
/// </summary>
public static class HybridTransportConstants
{
    public const string CurrentOrderHistoryProjectionSchemaVersion =
        "hybrid-edge-local-current-order-history-projection-v1";

    public const int CurrentOrderHistoryProjectionContractVersion =
        HybridEdgeLocalCurrentOrderHistoryContractV1.CurrentContractVersion;
}

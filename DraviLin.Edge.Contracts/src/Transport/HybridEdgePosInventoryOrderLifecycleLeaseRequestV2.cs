/*
 * Lease request body that rejects any contract version other than 2 with
 * ArgumentOutOfRangeException and takes its action from the lease binding.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Unknown JSON properties make deserialization fail instead of being dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HybridEdgePosInventoryOrderLifecycleLeaseRequestV2
{
    public const int CurrentContractVersion = 2;
    public HybridEdgePosInventoryOrderLifecycleLeaseRequestV2(
        int contractVersion,
        string action)
    {
        if (contractVersion != CurrentContractVersion)
            throw new ArgumentOutOfRangeException(nameof(contractVersion));
        // The binding's action is stored rather than the raw argument.
        var binding = HybridEdgePosInventoryOrderLifecycleLeaseBindingV2
            .Require(action);
        ContractVersion = contractVersion;
        Action = binding.Action;
    }

    public int ContractVersion { get; }
    public string Action { get; }
}

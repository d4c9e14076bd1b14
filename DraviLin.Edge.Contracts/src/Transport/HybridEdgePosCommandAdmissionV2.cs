/*
 * Looks up a command descriptor by type, contract version and engine version through
 * HybridEdgePosCommandRegistryV2.Require. It returns the descriptor only when
 * OfflineAdmissionEnabled is set and otherwise throws InvalidOperationException.
 */
namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgePosCommandAdmissionV2
{
    public static HybridEdgePosCommandDescriptorV2 RequireEnabledForNewIntake(
        string commandType,
        int commandContractVersion,
        string engineVersion)
    {
        HybridEdgePosCommandDescriptorV2 descriptor = HybridEdgePosCommandRegistryV2.Require(
            commandType,
            commandContractVersion,
            engineVersion);
        if (!descriptor.OfflineAdmissionEnabled)
        {
            throw new InvalidOperationException(
                "The Hybrid Edge command is not enabled for new offline intake.");
        }

        return descriptor;
    }
}

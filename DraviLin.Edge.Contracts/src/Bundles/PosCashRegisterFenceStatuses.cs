/*
 * Cash register fence status strings; versions 1 and 2 both define the same "Open" value.
 */
namespace DraviLin.Edge.Contracts.Bundles;

public static class PosCashRegisterFenceStatusesV1
{
    public const string Open = "Open";
}

public static class PosCashRegisterFenceStatusesV2
{
    public const string Open = "Open";
}

/*
 * Revenue center eligibility modes as lowercase strings: unrestricted or restricted.
 */
namespace DraviLin.Edge.Contracts.Bundles;

public static class PosRevenueCenterEligibilityModesV1
{
    public const string Unrestricted = "unrestricted";
    public const string Restricted = "restricted";
}

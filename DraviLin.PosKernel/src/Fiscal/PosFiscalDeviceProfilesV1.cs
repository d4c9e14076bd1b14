/*
 * Exposes one shared standard fiscal device profile, identified as standard-v1.
 */
namespace DraviLin.PosKernel.Fiscal;

/// <summary>Known fiscal device profiles.</summary>
public static class PosFiscalDeviceProfilesV1
{
    public static PosFiscalDeviceProfileV1 Standard { get; } = new PosFiscalDeviceProfileV1("standard-v1", 100, 20, 99);
}

using System.Buffers.Binary;
using System.Runtime.Versioning;

namespace DraviLin.Bridge.Services;

[SupportedOSPlatform("windows")]
internal static class BridgeDpapiBlob
{
    private const int VersionOffset = 0;
    private const int ProviderOffset = 4;
    private const int FlagsOffset = 40;
    private const int HeaderLength = 44;
    private const uint SupportedVersion = 1;
    private const uint LocalMachineFlag = 0x4;

    private static readonly Guid DpapiProvider = new(
        "df9d8cd0-1501-11d1-8c7a-00c04fc297eb");

    /// <summary>
    /// Reads the scope a DPAPI blob was protected under from its own header,
    /// without any Windows API call. Returns <c>false</c> when the bytes are
    /// not a well-formed blob this table understands.
    /// </summary>
    internal static bool TryReadScope(
        ReadOnlySpan<byte> protectedValue,
        out BridgeSecretProtectionScope scope)
    {
        // Scope is set before any check so the out value is defined on failure, but callers must
        // use it only when true is returned.
        scope = BridgeSecretProtectionScope.CurrentUser;
        // Header runs to offset 44: version at 0, provider GUID at 4 (16 bytes), flags at 40.
        if (protectedValue.Length < HeaderLength)
        {
            return false;
        }

        if (BinaryPrimitives.ReadUInt32LittleEndian(
                protectedValue[VersionOffset..]) != SupportedVersion)
        {
            return false;
        }

        // GUID bytes are read in the same mixed-endian layout the Guid constructor expects.
        var provider = new Guid(protectedValue.Slice(ProviderOffset, 16));
        if (provider != DpapiProvider)
        {
            return false;
        }

        var flags = BinaryPrimitives.ReadUInt32LittleEndian(
            protectedValue[FlagsOffset..]);
        // Only the local-machine bit is tested; any other flag bits leave the scope per-user.
        scope = (flags & LocalMachineFlag) != 0
            ? BridgeSecretProtectionScope.LocalMachine
            : BridgeSecretProtectionScope.CurrentUser;
        return true;
    }
}

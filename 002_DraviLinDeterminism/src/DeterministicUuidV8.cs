using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DraviLin.Determinism;

public static class DeterministicUuidV8
{
    public const int MaxDomainUtf8Bytes = 256;

    public const int MaxPayloadBytes = 1_048_576;

    /// <summary>
    /// The trailing NUL ends the protocol tag so that a domain string cannot run into it.
    /// </summary>
    private static readonly byte[] ProtocolPrefix =
        "DraviLin.DeterministicUuidV8/V1\0"u8.ToArray();

    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
}

/*
 * Both Create overloads canonicalize their input under CanonicalJsonV1's PosKernel profile and
 * pair the bytes with their lowercase SHA-256 hex. Callers therefore get the 1 MiB cap, NFC checks
 * and sorted keys in one step.
 */
using System.Collections.Immutable;

namespace DraviLin.Determinism;

public sealed class DeterministicPayload
{
    internal DeterministicPayload(ImmutableArray<byte> canonicalUtf8, string sha256Hex)
    {
        CanonicalUtf8 = canonicalUtf8;
        Sha256Hex = sha256Hex;
    }

    public ImmutableArray<byte> CanonicalUtf8 { get; }

    public string Sha256Hex { get; }
}

public static class DeterministicPayloadV1
{
    public const int MaxPayloadBytes = CanonicalJsonV1.PosKernelMaxPayloadBytes;

    public const int MaxDepth = CanonicalJsonV1.MaxDepth;

    public static DeterministicPayload Create(string json)
    {
        return CreateResult(CanonicalJsonV1.CanonicalizeToUtf8(
            json,
            CanonicalJsonProfileV1.PosKernel));
    }

    public static DeterministicPayload Create(ReadOnlySpan<byte> jsonUtf8)
    {
        return CreateResult(CanonicalJsonV1.CanonicalizeToUtf8(
            jsonUtf8,
            CanonicalJsonProfileV1.PosKernel));
    }

    private static DeterministicPayload CreateResult(byte[] canonical)
    {
        return new DeterministicPayload(
            ImmutableArray.CreateRange(canonical),
            CanonicalJsonV1.ComputeSha256Hex(canonical));
    }
}

/*
 * Holds the data involved in encrypting cached edge bundles: a record binding a cache key to
 * bundle metadata, a scope record of business, node and device identifiers, a payload holder for
 * nonce, tag and ciphertext, and an IOException subtype for protection failures. Every ToString
 * override prints fixed placeholder text instead of field values.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeBundleCacheEncryptionBinding(
    LocalNodeEdgeBundleCacheKey Key,
    int ContractVersion,
    string SnapshotVersion,
    string IssuedAtUtc,
    string FreshUntilUtc,
    string StaleUntilUtc,
    string PayloadSha256,
    string SigningKeyId,
    string ResponseETag,
    string ResponseSha256,
    string VerifiedAtUtc)
{
    /// <summary>
    /// Not a positional parameter, so it stays empty unless set in an object initializer.
    /// </summary>
    internal string NodeId { get; init; } = string.Empty;

    internal string DeviceId { get; init; } = string.Empty;

    public override string ToString() => "HybridEdgeBundleCacheEncryptionBinding { Identity = [PROTECTED], Metadata = [REDACTED] }";
}

internal sealed record HybridEdgeBundleCacheStorageScope(
    long BusinessId,
    string NodeId,
    string DeviceId);

internal sealed class HybridEdgeBundleEncryptedPayload : IDisposable
{
    internal const int EncryptionVersion = 2;
    /// <summary>
    /// A null field marks the payload as disposed.
    /// </summary>
    private byte[]? _nonce;
    private byte[]? _tag;
    private byte[]? _ciphertext;

    /// <summary>
    /// Stores the caller's arrays without copying, so Dispose also zeroes the arrays the caller
    /// passed in.
    /// </summary>
    internal HybridEdgeBundleEncryptedPayload(
        byte[] nonce,
        byte[] tag,
        byte[] ciphertext)
    {
        _nonce = nonce;
        _tag = tag;
        _ciphertext = ciphertext;
    }

    /// <summary>
    /// Returns the live array, not a copy, and throws once Dispose has run.
    /// </summary>
    internal byte[] Nonce => _nonce ?? throw new ObjectDisposedException(nameof(HybridEdgeBundleEncryptedPayload));

    internal byte[] Tag => _tag ?? throw new ObjectDisposedException(nameof(HybridEdgeBundleEncryptedPayload));

    internal byte[] Ciphertext => _ciphertext ?? throw new ObjectDisposedException(nameof(HybridEdgeBundleEncryptedPayload));

    public override string ToString() => "HybridEdgeBundleEncryptedPayload { Nonce = [REDACTED], Tag = [REDACTED], Ciphertext = [REDACTED] }";

    public void Dispose()
    {
        // A second call finds every field null and does nothing.
        ZeroAndClear(ref _nonce);
        ZeroAndClear(ref _tag);
        ZeroAndClear(ref _ciphertext);
    }

    private static void ZeroAndClear(ref byte[]? bytes)
    {
        if (bytes is null)
        {
            return;
        }

        CryptographicOperations.ZeroMemory(bytes);
        bytes = null;
    }
}

/// <summary>
/// Handlers that catch IOException also catch this type.
/// </summary>
internal sealed class HybridEdgeBundleCacheProtectionException : IOException
{
    internal HybridEdgeBundleCacheProtectionException(string message)
        : base(message)
    {
    }
}

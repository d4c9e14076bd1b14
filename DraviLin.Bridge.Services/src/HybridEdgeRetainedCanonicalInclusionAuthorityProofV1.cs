/*
 * Holds one retained authority proof: its context and the unprotected canonical response bytes. It
 * hands out copies of those bytes only and zeroes the buffer on dispose.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using System.Buffers.Binary;
using System.Buffers;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeRetainedCanonicalInclusionAuthorityProofV1 : IDisposable
{
    /// <summary>
    /// Disposal replaces this buffer with an empty array.
    /// </summary>
    private byte[] _canonicalResponseUtf8;

    internal HybridEdgeRetainedCanonicalInclusionAuthorityProofV1(
        HybridEdgeAggregateOverlayAuthorityProofContextV2 context,
        byte[] canonicalResponseUtf8)
    {
        Context = context ?? throw new ArgumentNullException(nameof(context));
        _canonicalResponseUtf8 = canonicalResponseUtf8
            ?? throw new ArgumentNullException(nameof(canonicalResponseUtf8));
    }

    internal HybridEdgeAggregateOverlayAuthorityProofContextV2 Context { get; }

    /// <summary>
    /// Returns a fresh copy so callers cannot alter or retain the owned buffer; after disposal the
    /// copy is empty.
    /// </summary>
    internal byte[] CopyCanonicalResponseUtf8()
        => _canonicalResponseUtf8.ToArray();

    /// <summary>
    /// The swap makes repeated disposal harmless: a later call zeroes only the empty array.
    /// </summary>
    public void Dispose()
        => CryptographicOperations.ZeroMemory(Interlocked.Exchange(
            ref _canonicalResponseUtf8,
            Array.Empty<byte>()));
}

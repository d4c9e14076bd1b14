/*
 * Holds the trusted P-256 bundle signing keys indexed by key id and hands out fresh verification
 * keys on request. The constructor imports every supplied SPKI, rejects empty, trailing-data,
 * non-P-256 and duplicate keys, enforces the key limit and stores re-exported copies. After
 * Dispose those copies are zeroed and every member except Dispose throws.
 */
using System.IO;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services
{
    internal sealed class HybridEdgeBundleTrustKeyRing : IDisposable
    {
        /// <summary>
        /// Holds copies exported from the imported keys, not the caller's arrays, so callers may
        /// zero their input once construction returns.
        /// </summary>
        private readonly IReadOnlyDictionary<string, byte[]> _keysById;
        private bool _disposed;

        internal HybridEdgeBundleTrustKeyRing(IEnumerable<byte[]> subjectPublicKeyInfo)
        {
            ArgumentNullException.ThrowIfNull(subjectPublicKeyInfo);
            var keysById = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            try
            {
                // Any failure in this loop reaches the outer catch, which zeroes every copy stored
                // so far before rethrowing.
                foreach (var key in subjectPublicKeyInfo)
                {
                    if (key is null || key.Length == 0)
                    {
                        throw new InvalidDataException(
                            "A trusted hybrid edge bundle signing key is empty.");
                    }
                    using var verifier = ECDsa.Create();
                    try
                    {
                        // The byte count read must equal the whole array, so trailing data after a
                        // valid key is rejected.
                        verifier.ImportSubjectPublicKeyInfo(key, out var bytesRead);
                        if (bytesRead != key.Length ||
                            !EdgeBundleSignatureProtocolV1.IsP256(verifier))
                        {
                            throw new InvalidDataException(
                                "A trusted hybrid edge bundle signing key is not a canonical P-256 SPKI key.");
                        }
                        var canonicalSpki = verifier.ExportSubjectPublicKeyInfo();
                        var keyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(verifier);
                        // Two inputs that yield the same key id are treated as one key supplied
                        // twice and rejected.
                        if (!keysById.TryAdd(keyId, canonicalSpki))
                        {
                            CryptographicOperations.ZeroMemory(canonicalSpki);
                            throw new InvalidDataException(
                                "A trusted hybrid edge bundle signing key is duplicated.");
                        }
                    }
                    catch (CryptographicException exception)
                    {
                        // Only parse failures are wrapped here; the InvalidDataException thrown
                        // above is not a CryptographicException and passes straight out.
                        throw new InvalidDataException(
                            "A trusted hybrid edge bundle signing key could not be parsed.",
                            exception);
                    }
                    // Checked after each key, so the fourth key with a limit of three fails before
                    // later input is read.
                    if (keysById.Count > HybridEdgeBundleTrustOptions.MaximumTrustedKeys)
                    {
                        throw new InvalidDataException(
                            $"At most {HybridEdgeBundleTrustOptions.MaximumTrustedKeys} " +
                            "hybrid edge bundle signing keys may be trusted.");
                    }
                }
                if (keysById.Count == 0)
                {
                    throw new InvalidDataException(
                        "The hybrid edge bundle trust ring contains no public keys.");
                }
                _keysById = keysById;
            }
            catch
            {
                ZeroKeys(keysById.Values);
                throw;
            }
        }

        internal int TrustedKeyCount
        {
            get
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return _keysById.Count;
            }
        }

        internal bool IsTrustedKey(string keyId)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _keysById.ContainsKey(keyId);
        }

        /// <summary>
        /// Each success returns a new ECDsa instance that the caller owns and must dispose; an
        /// unknown or null id returns false without throwing.
        /// </summary>
        internal bool TryCreateVerificationKey(string keyId, out ECDsa? key)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            key = null;
            if (keyId is null || !_keysById.TryGetValue(keyId, out var keyBytes))
            {
                return false;
            }
            try
            {
                key = ECDsa.Create();
                key.ImportSubjectPublicKeyInfo(keyBytes, out var bytesRead);
                // The same full-read and P-256 checks repeat on import, and any failure disposes
                // the partly built key.
                if (bytesRead == keyBytes.Length &&
                    EdgeBundleSignatureProtocolV1.IsP256(key))
                {
                    return true;
                }
                key.Dispose();
                key = null;
                return false;
            }
            catch (CryptographicException)
            {
                key?.Dispose();
                key = null;
                return false;
            }
        }

        /// <summary>
        /// Repeated calls do nothing; the first call zeroes the stored key bytes.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            ZeroKeys(_keysById.Values);
        }

        private static void ZeroKeys(IEnumerable<byte[]> keys)
        {
            foreach (var key in keys)
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
    }
}

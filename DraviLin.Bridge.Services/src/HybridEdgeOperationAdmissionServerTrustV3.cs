/*
 * Pins a set of P-256 ECDSA public keys by key id when constructed, then hands out new
 * verification keys rebuilt from the stored SubjectPublicKeyInfo bytes. The constructor rejects
 * null, non-P-256 or duplicate keys and an empty set, and lookups reject blank or unknown ids.
 * Each returned ECDsa is a new instance that the caller must dispose.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeOperationAdmissionServerTrustV3
    : IHybridEdgeOperationAdmissionServerTrustV3
{
    /// <summary>
    /// Keyed by the computed key id with ordinal comparison, and the values are SPKI bytes exported
    /// at construction, not the caller's ECDsa objects.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> _publicKeys;

    internal HybridEdgeOperationAdmissionServerTrustV3(
        IEnumerable<ECDsa> verificationKeys)
    {
        ArgumentNullException.ThrowIfNull(verificationKeys);
        var publicKeys = new Dictionary<string, byte[]>(
            StringComparer.Ordinal);
        foreach (var source in verificationKeys)
        {
            ArgumentNullException.ThrowIfNull(source);
            if (!EdgeBundleSignatureProtocolV1.IsP256(source))
            {
                throw new ArgumentException(
                    "Only P-256 operation-admission server keys are supported.",
                    nameof(verificationKeys));
            }

            var spki = source.ExportSubjectPublicKeyInfo();
            var keyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(source);
            // Two keys that compute the same id count as duplicates, and the exported copy is
            // zeroed before throwing.
            if (!publicKeys.TryAdd(keyId, spki))
            {
                CryptographicOperations.ZeroMemory(spki);
                throw new ArgumentException(
                    "Duplicate operation-admission server keys are invalid.",
                    nameof(verificationKeys));
            }
        }

        if (publicKeys.Count == 0)
        {
            throw new ArgumentException(
                "At least one operation-admission server key is required.",
                nameof(verificationKeys));
        }

        _publicKeys = new ReadOnlyDictionary<string, byte[]>(publicKeys);
    }

    public ECDsa RequireVerificationKey(string signingKeyId)
    {
        if (string.IsNullOrWhiteSpace(signingKeyId)
            || !_publicKeys.TryGetValue(
                signingKeyId, out var publicKey))
        {
            throw new CryptographicException(
                "The operation-admission server key is not pinned.");
        }

        var key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(publicKey, out var consumed);
            // Rejects trailing bytes after the encoded key and any curve other than P-256.
            if (consumed != publicKey.Length
                || !EdgeBundleSignatureProtocolV1.IsP256(key))
            {
                throw new CryptographicException(
                    "The operation-admission server key is invalid.");
            }

            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }
}

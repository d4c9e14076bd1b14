/*
 * Turns configured PEM text into a trust key ring or reports it invalid. CreateRequiredKeyRing
 * bounds the raw text, ParsePublicKeys splits it into decoded PUBLIC KEY blocks, and the key ring
 * constructor imports them; the decoded arrays are zeroed afterwards on both success and failure.
 * IsValid runs the same path and disposes the ring at once.
 */
using System.IO;
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services
{
    internal static class HybridEdgeBundleTrustOptionsValidator
    {
        /// <summary>
        /// Only InvalidDataException becomes false; a ring that builds always has at least one key,
        /// so the count check holds for every ring returned.
        /// </summary>
        internal static bool IsValid(HybridEdgeBundleTrustOptions? options)
        {
            try
            {
                using var keyRing = CreateRequiredKeyRing(options);
                return keyRing.TrustedKeyCount > 0;
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        internal static HybridEdgeBundleTrustKeyRing CreateRequiredKeyRing(
            HybridEdgeBundleTrustOptions? options)
        {
            var pem = options?.PublicKeysPem;
            // Rejects null, blank, text over 16384 characters and any NUL character before parsing
            // starts.
            if (string.IsNullOrWhiteSpace(pem) ||
                pem.Length > HybridEdgeBundleTrustOptions.MaximumPemCharacters ||
                pem.IndexOf('\0') >= 0)
            {
                throw new InvalidDataException(
                    "The hybrid edge bundle trust ring is missing or exceeds its bounded format.");
            }
            var publicKeys = ParsePublicKeys(pem);
            if (publicKeys.Count == 0)
            {
                throw new InvalidDataException(
                    "The hybrid edge bundle trust ring contains no public keys.");
            }
            try
            {
                return new HybridEdgeBundleTrustKeyRing(publicKeys);
            }
            finally
            {
                foreach (var key in publicKeys)
                {
                    CryptographicOperations.ZeroMemory(key);
                }
            }
        }

        private static IReadOnlyList<byte[]> ParsePublicKeys(string pem)
        {
            var publicKeys = new List<byte[]>();
            try
            {
                var remaining = pem.AsSpan();
                // Consumes one PEM block per pass; e.g. "  BLOCK\n" yields one key, then the
                // remaining "\n" holds no block and is all whitespace, so the loop ends.
                while (!remaining.IsEmpty)
                {
                    if (!PemEncoding.TryFind(remaining, out var fields))
                    {
                        if (ContainsOnlyWhitespace(remaining))
                        {
                            break;
                        }
                        throw new InvalidDataException(
                            "The hybrid edge bundle trust ring contains malformed PEM data.");
                    }
                    // Only whitespace may come before each block, so text between or ahead of
                    // blocks fails.
                    if (!ContainsOnlyWhitespace(remaining[..fields.Location.Start]))
                    {
                        throw new InvalidDataException(
                            "The hybrid edge bundle trust ring contains data outside PUBLIC KEY blocks.");
                    }
                    var label = fields.Label;
                    // The label must be exactly PUBLIC KEY (ordinal), so other labels such as RSA
                    // PUBLIC KEY are rejected.
                    if (!remaining[label].SequenceEqual("PUBLIC KEY".AsSpan()))
                    {
                        throw new InvalidDataException(
                            "The hybrid edge bundle trust ring may contain only PUBLIC KEY blocks.");
                    }
                    try
                    {
                        publicKeys.Add(Convert.FromBase64String(
                            remaining[fields.Base64Data].ToString()));
                    }
                    catch (FormatException exception)
                    {
                        throw new InvalidDataException(
                            "The hybrid edge bundle trust ring contains malformed base64 data.",
                            exception);
                    }
                    // Counted while parsing, so a fourth block fails before its successors are
                    // examined.
                    if (publicKeys.Count > HybridEdgeBundleTrustOptions.MaximumTrustedKeys)
                    {
                        throw new InvalidDataException(
                            $"At most {HybridEdgeBundleTrustOptions.MaximumTrustedKeys} " +
                            "hybrid edge bundle signing keys may be trusted.");
                    }
                    // Advances past the end of the block just read so the next search starts after
                    // it.
                    remaining = remaining[fields.Location.End..];
                }
                return publicKeys;
            }
            catch
            {
                foreach (var key in publicKeys)
                {
                    CryptographicOperations.ZeroMemory(key);
                }
                throw;
            }
        }

        private static bool ContainsOnlyWhitespace(ReadOnlySpan<char> value)
        {
            foreach (var character in value)
            {
                if (!char.IsWhiteSpace(character))
                {
                    return false;
                }
            }
            return true;
        }
    }
}

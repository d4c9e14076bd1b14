/*
 * Encrypts print-journal bytes and wraps them in a versioned envelope, and also reads such
 * envelopes back. Protect checks the size, normalizes the identity and the journal path, and
 * hashes them into entropy. It then encrypts through BridgeSecretProtection.Current and prefixes
 * the result with a magic marker, a version byte and a big-endian length. TryUnprotect parses that
 * header, rebuilds the same entropy and decrypts through HybridEdgeProtectedReadCache.Unprotect,
 * reporting failure as false instead of throwing. The entropy changes whenever the business id,
 * device id, node id or normalized path changes. Temporary buffers are zeroed in finally blocks.
 */
namespace DraviLin.Bridge.Services;

using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal sealed record PrintExecutionJournalIdentity(int BusinessId, Guid DeviceId, string NodeId);

internal sealed class PrintExecutionJournalProtector
{
    /// <summary>
    /// Upper bound for the journal bytes, 8 MiB, checked before encrypting and again after
    /// decrypting.
    /// </summary>
    internal const int MaximumPlaintextLength = 8 * 1024 * 1024;
    internal const int MaximumProtectedLength = 16 * 1024 * 1024;
    private const byte FormatVersion = 1;
    private const string ProtectionDomain = "DraviLin.HybridEdge.PrintExecutionJournal.v1";
    /// <summary>
    /// Eight-byte marker at offset 0, followed by the version byte at offset 8 and the length at
    /// offsets 9 to 12.
    /// </summary>
    private static readonly byte[] Magic = "GCPJDP01"u8.ToArray();
    /// <summary>
    /// Throws on unpaired surrogates in a node id or path, so such values fail entropy creation
    /// instead of being silently replaced.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    internal byte[] Protect(ReadOnlySpan<byte> plaintext, PrintExecutionJournalIdentity identity, string journalPath)
    {
        // Rejects an empty payload as well as an oversized one.
        if (plaintext.Length <= 0 || plaintext.Length > MaximumPlaintextLength)
        {
            throw new ArgumentOutOfRangeException(nameof(plaintext), "The print execution ledger payload size is invalid.");
        }

        var normalized = ValidateAndNormalize(identity, journalPath);
        byte[]? entropy = null;
        byte[]? copy = null;
        byte[]? ciphertext = null;
        try
        {
            entropy = CreateEntropy(normalized);
            copy = plaintext.ToArray();
            ciphertext = BridgeSecretProtection.Current.Protect(copy, entropy);
            if (ciphertext.Length <= 0 || ciphertext.Length > MaximumProtectedLength)
            {
                throw new CryptographicException("The protected print execution ledger payload size is invalid.");
            }

            // Layout is marker, version, length, ciphertext; for example, a 100-byte ciphertext
            // yields a 113-byte envelope.
            var envelope = new byte[Magic.Length + 1 + sizeof(int) + ciphertext.Length];
            Magic.CopyTo(envelope, 0);
            envelope[Magic.Length] = FormatVersion;
            BinaryPrimitives.WriteInt32BigEndian(envelope.AsSpan(Magic.Length + 1, sizeof(int)), ciphertext.Length);
            ciphertext.CopyTo(envelope, Magic.Length + 1 + sizeof(int));
            return envelope;
        }
        finally
        {
            // The copy and the ciphertext are cleared only after the envelope holds its own copy;
            // the returned envelope is never cleared.
            if (copy is not null)
            {
                CryptographicOperations.ZeroMemory(copy);
            }

            if (entropy is not null)
            {
                CryptographicOperations.ZeroMemory(entropy);
            }

            if (ciphertext is not null)
            {
                CryptographicOperations.ZeroMemory(ciphertext);
            }
        }
    }

    internal bool TryUnprotect(byte[] envelope, PrintExecutionJournalIdentity identity, string journalPath, out byte[]? plaintext)
    {
        plaintext = null;
        // A malformed header fails here, before the identity is looked at.
        if (!TryReadCiphertext(envelope, out var ciphertext))
        {
            return false;
        }

        byte[]? entropy = null;
        try
        {
            // Unlike in Protect, an invalid identity or path throws an ArgumentException subtype
            // here, which the catch below turns into false.
            entropy = CreateEntropy(ValidateAndNormalize(identity, journalPath));
            plaintext = HybridEdgeProtectedReadCache.Unprotect(ciphertext, entropy);
            // The decrypted result is held to the same 8 MiB limit that Protect enforces.
            if (plaintext.Length <= 0 || plaintext.Length > MaximumPlaintextLength)
            {
                CryptographicOperations.ZeroMemory(plaintext);
                plaintext = null;
                return false;
            }

            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            if (plaintext is not null)
            {
                CryptographicOperations.ZeroMemory(plaintext);
                plaintext = null;
            }

            return false;
        }
        finally
        {
            if (entropy is not null)
            {
                CryptographicOperations.ZeroMemory(entropy);
            }

            // The ciphertext is a separate copy, so clearing it leaves the caller's envelope
            // untouched.
            CryptographicOperations.ZeroMemory(ciphertext);
        }
    }

    private static bool TryReadCiphertext(byte[] envelope, out byte[] ciphertext)
    {
        ciphertext = [];
        var headerLength = Magic.Length + 1 + sizeof(int);
        // An envelope must be longer than the 13-byte header and must carry the expected marker
        // and version.
        if (envelope is null
            || envelope.Length <= 0
            || envelope.Length <= headerLength
            || envelope.Length > MaximumProtectedLength + headerLength
            || !envelope.AsSpan(0, Magic.Length).SequenceEqual(Magic)
            || envelope[Magic.Length] != FormatVersion)
        {
            return false;
        }

        var length = BinaryPrimitives.ReadInt32BigEndian(envelope.AsSpan(Magic.Length + 1, sizeof(int)));
        // The stored length must match exactly the bytes after the header, so truncated envelopes
        // and envelopes with trailing data are both rejected.
        if (length <= 0 || length > MaximumProtectedLength || length != envelope.Length - headerLength)
        {
            return false;
        }

        ciphertext = envelope.AsSpan(headerLength, length).ToArray();
        return true;
    }

    private static NormalizedIdentity ValidateAndNormalize(PrintExecutionJournalIdentity identity, string journalPath)
    {
        ArgumentNullException.ThrowIfNull(identity);
        if (identity.BusinessId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(identity));
        }

        if (identity.DeviceId == Guid.Empty)
        {
            throw new ArgumentException("The print execution ledger requires a paired device id.", nameof(identity));
        }

        // Surrounding whitespace is ignored, and the 256-character limit applies after trimming.
        var nodeId = identity.NodeId?.Trim();
        if (string.IsNullOrWhiteSpace(nodeId) || nodeId.Length > 256)
        {
            throw new ArgumentException("The print execution ledger requires a bounded node id.", nameof(identity));
        }

        if (string.IsNullOrWhiteSpace(journalPath))
        {
            throw new ArgumentException("The print execution ledger path is required.", nameof(journalPath));
        }

        // A relative path resolves against the current directory. Paths that differ only by letter
        // case or a trailing separator produce the same value and therefore the same entropy.
        var normalizedPath = Path.GetFullPath(journalPath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
        return new NormalizedIdentity(identity.BusinessId, identity.DeviceId, nodeId, normalizedPath);
    }

    private static byte[] CreateEntropy(NormalizedIdentity identity)
    {
        // The parts are joined with newlines in a fixed order, and a change to any part or to the
        // order changes the hash.
        const string separator = "\n";
        ReadOnlySpan<string> parts =
        [
            ProtectionDomain,
            identity.BusinessId.ToString(CultureInfo.InvariantCulture),
            identity.DeviceId.ToString("D"),
            identity.NodeId,
            identity.JournalPath
        ];
        var value = string.Join(separator, parts);
        var bytes = StrictUtf8.GetBytes(value);
        try
        {
            // The result is always 32 bytes, whatever the lengths of the identity strings.
            return SHA256.HashData(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Holds the checked, trimmed and case-folded values that CreateEntropy hashes.
    /// </summary>
    private sealed record NormalizedIdentity(
        int BusinessId,
        Guid DeviceId,
        string NodeId,
        string JournalPath);
}

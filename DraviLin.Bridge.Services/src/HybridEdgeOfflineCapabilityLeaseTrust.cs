/*
 * Builds and holds the small set of P-256 public keys used to verify offline capability lease
 * signatures. LoadRuntime picks one source of PEM text: an E2E variable, a development variable or
 * file, or the embedded resource. The validator bounds that text, splits it into PUBLIC KEY blocks
 * and decodes each base64 body. The key ring re-imports each decoded array as
 * SubjectPublicKeyInfo, rejects trailing bytes, other curves and duplicates, and stores a
 * re-exported copy under its computed key id. The provider owns the ring, hands out fresh ECDsa
 * instances by key id, and zeroes the stored arrays when disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Offline-capability-lease-only P-256 signing public-key ring. At most three
/// PEM PUBLIC KEY blocks are trusted, and every parsed key is kept as canonical
/// SPKI DER.
/// </summary>
internal sealed record HybridEdgeOfflineCapabilityLeaseTrustOptions
{
    /// <summary>
    /// Caps the PEM text at 16384 characters; the resource and file loaders also compare their byte
    /// length against it before reading.
    /// </summary>
    internal const int MaximumPemCharacters = 16 * 1024;
    internal const int MaximumTrustedKeys = 3;

    internal string? PublicKeysPem { get; init; }

    /// <summary>
    /// Replaces the record's generated ToString, which would otherwise print the PEM text.
    /// </summary>
    public override string ToString()
    {
        return "HybridEdgeOfflineCapabilityLeaseTrustOptions { PublicKeysPem = [REDACTED] }";
    }
}

internal static class HybridEdgeOfflineCapabilityLeaseTrustOptionsValidator
{
    /// <summary>
    /// Builds a full ring and disposes it at once, so every key is parsed; only
    /// InvalidDataException becomes false, and any other exception still propagates.
    /// </summary>
    internal static bool IsValid(HybridEdgeOfflineCapabilityLeaseTrustOptions? options)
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

    /// <summary>
    /// The caller owns and must dispose the returned ring. The decoded arrays are zeroed in the
    /// finally block whether construction succeeds or fails; the ring keeps its own re-exported
    /// copies, so this does not empty it.
    /// </summary>
    internal static HybridEdgeOfflineCapabilityLeaseTrustKeyRing CreateRequiredKeyRing(
        HybridEdgeOfflineCapabilityLeaseTrustOptions? options)
    {
        var pem = options?.PublicKeysPem;
        // Rejects missing, all-whitespace, oversized or NUL-containing text before parsing. This
        // also means the parser never sees an empty string.
        if (string.IsNullOrWhiteSpace(pem)
            || pem.Length > HybridEdgeOfflineCapabilityLeaseTrustOptions.MaximumPemCharacters
            || pem.IndexOf('\0') >= 0)
        {
            throw new InvalidDataException(
                "The dedicated offline capability lease trust ring is missing or exceeds its bounded format.");
        }

        var keys = ParsePublicKeys(pem);
        if (keys.Count == 0)
        {
            throw new InvalidDataException(
                "The dedicated offline capability lease trust ring contains no public keys.");
        }
        try
        {
            return new HybridEdgeOfflineCapabilityLeaseTrustKeyRing(keys);
        }
        finally
        {
            foreach (var key in keys)
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
    }

    /// <summary>
    /// Walks the text one PEM block at a time. It returns decoded DER arrays in the order they
    /// appear, and on any failure it zeroes them before rethrowing.
    /// </summary>
    private static IReadOnlyList<byte[]> ParsePublicKeys(string pem)
    {
        var keys = new List<byte[]>();
        try
        {
            var remaining = pem.AsSpan();
            while (!remaining.IsEmpty)
            {
                if (!PemEncoding.TryFind(remaining, out var field))
                {
                    // When no further block is found, a whitespace-only tail ends the loop
                    // normally; any other leftover text is treated as malformed.
                    if (ContainsOnlyWhitespace(remaining))
                    {
                        break;
                    }
                    throw new InvalidDataException(
                        "The dedicated offline capability lease trust ring contains malformed PEM data.");
                }
                // Text between the current position and the block start must be whitespace, so
                // "note\n-----BEGIN PUBLIC KEY-----..." is rejected rather than skipped.
                if (!ContainsOnlyWhitespace(remaining[..field.Location.Start.GetOffset(remaining.Length)]))
                {
                    throw new InvalidDataException(
                        "The dedicated offline capability lease trust ring contains data outside PUBLIC KEY blocks.");
                }
                var label = remaining[field.Label];
                // The label comparison is exact and ordinal, so blocks such as "EC PUBLIC KEY" or
                // "CERTIFICATE" are refused.
                if (!label.SequenceEqual("PUBLIC KEY".AsSpan()))
                {
                    throw new InvalidDataException(
                        "The dedicated offline capability lease trust ring may contain only PUBLIC KEY blocks.");
                }
                try
                {
                    keys.Add(Convert.FromBase64String(remaining[field.Base64Data].ToString()));
                }
                catch (FormatException exception)
                {
                    throw new InvalidDataException(
                        "The dedicated offline capability lease trust ring contains malformed base64 data.",
                        exception);
                }
                // The count is checked after the add, so a fourth block throws; the ring
                // constructor repeats the cap on distinct parsed keys.
                if (keys.Count > HybridEdgeOfflineCapabilityLeaseTrustOptions.MaximumTrustedKeys)
                {
                    throw new InvalidDataException(
                        $"At most {HybridEdgeOfflineCapabilityLeaseTrustOptions.MaximumTrustedKeys} dedicated offline " +
                        "capability lease signing keys may be trusted.");
                }
                // Advances past the end of the block just consumed, so the next TryFind starts
                // after it.
                remaining = remaining[field.Location.End.GetOffset(remaining.Length)..];
            }
            return keys;
        }
        catch
        {
            // Zeroes whatever was decoded before the failure, including the array that pushed the
            // count over the cap.
            foreach (var key in keys)
            {
                CryptographicOperations.ZeroMemory(key);
            }
            throw;
        }
    }

    /// <summary>
    /// An empty span counts as whitespace-only and returns true.
    /// </summary>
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

/// <summary>
/// Maps each key id to canonical SPKI DER bytes; the ring owns these arrays and zeroes them on
/// Dispose.
/// </summary>
internal sealed class HybridEdgeOfflineCapabilityLeaseTrustKeyRing : IDisposable
{
    private readonly IReadOnlyDictionary<string, byte[]> _keysById;
    private bool _disposed;

    internal HybridEdgeOfflineCapabilityLeaseTrustKeyRing(
        IEnumerable<byte[]> subjectPublicKeyInfo)
    {
        ArgumentNullException.ThrowIfNull(subjectPublicKeyInfo);
        // Ordinal comparison means a key id lookup matches only the exact string.
        var keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        try
        {
            foreach (var source in subjectPublicKeyInfo)
            {
                AddCanonicalP256Key(keys, source);
                // Duplicates throw inside AddCanonicalP256Key, so this count is the number of
                // distinct accepted keys.
                if (keys.Count > HybridEdgeOfflineCapabilityLeaseTrustOptions.MaximumTrustedKeys)
                {
                    throw new InvalidDataException(
                        $"At most {HybridEdgeOfflineCapabilityLeaseTrustOptions.MaximumTrustedKeys} dedicated offline " +
                        "capability lease signing keys may be trusted.");
                }
            }
            if (keys.Count == 0)
            {
                throw new InvalidDataException(
                    "The dedicated offline capability lease trust ring contains no public keys.");
            }
            _keysById = keys;
        }
        catch
        {
            // Zeroes the canonical copies already added before the failure, so a rejected ring
            // leaves no key bytes behind.
            ZeroKeys(keys.Values);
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

    /// <summary>
    /// Each call imports the stored bytes into a new ECDsa, which the caller must dispose. A null
    /// or unknown id returns false with key null, and a CryptographicException during import also
    /// yields false rather than propagating.
    /// </summary>
    internal bool TryCreateVerificationKey(string? keyId, out ECDsa? key)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        key = null;
        if (keyId is null || !_keysById.TryGetValue(keyId, out var source))
        {
            return false;
        }
        try
        {
            key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(source, out var bytesRead);
            // Repeats the full-consumption and curve checks made at construction before handing
            // the key out; a mismatch disposes the instance and returns false.
            if (bytesRead == source.Length && EdgeBundleSignatureProtocolV1.IsP256(key))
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

    public void Dispose()
    {
        // Repeat calls do nothing; after the first call, the other members throw
        // ObjectDisposedException.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        ZeroKeys(_keysById.Values);
    }

    /// <summary>
    /// Accepts only a non-empty array that parses completely as a P-256 SPKI key and whose key id
    /// is not already present.
    /// </summary>
    private static void AddCanonicalP256Key(IDictionary<string, byte[]> keys, byte[] source)
    {
        if (source is null || source.Length == 0)
        {
            throw new InvalidDataException(
                "A dedicated offline capability lease signing key is empty.");
        }
        using var key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(source, out var bytesRead);
            // Comparing bytesRead with the array length rejects a valid structure followed by
            // extra bytes, for example a well-formed key with one trailing byte appended.
            if (bytesRead != source.Length || !EdgeBundleSignatureProtocolV1.IsP256(key))
            {
                throw new InvalidDataException(
                    "A dedicated offline capability lease signing key is not a canonical P-256 SPKI key.");
            }
            // The stored form is the re-export, not the input array, so the caller can zero its
            // input safely.
            var canonical = key.ExportSubjectPublicKeyInfo();
            var keyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(key);
            if (!keys.TryAdd(keyId, canonical))
            {
                // The rejected duplicate copy is zeroed before throwing, because it was never
                // added to the dictionary.
                CryptographicOperations.ZeroMemory(canonical);
                throw new InvalidDataException(
                    "A dedicated offline capability lease signing key is duplicated.");
            }
        }
        catch (CryptographicException exception)
        {
            // Parse errors are rewrapped as InvalidDataException, so IsValid reports them as false
            // instead of letting them escape.
            throw new InvalidDataException(
                "A dedicated offline capability lease signing key could not be parsed.",
                exception);
        }
    }

    private static void ZeroKeys(IEnumerable<byte[]> keys)
    {
        foreach (var key in keys)
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
}

/// <summary>
/// Fail-closed offline-capability-lease trust authority. An embedded manifest
/// resource that still carries the unprovisioned marker is rejected.
/// </summary>
internal sealed class HybridEdgeOfflineCapabilityLeaseTrustProvider : IDisposable
{
    /// <summary>
    /// Matched with EndsWith against manifest resource names, so any namespace prefix is accepted
    /// as long as exactly one name matches.
    /// </summary>
    internal const string ProductionResourceSuffix =
        "Security.hybrid-edge-offline-capability-lease-signing-public-keys.pem";
    internal const string E2EPublicKeysPemVariableName =
        "RENBEVEX_BRIDGE_E2E_OFFLINE_CAPABILITY_LEASE_PUBLIC_KEYS_PEM";
    internal const string DevelopmentPublicKeysPemVariableName =
        "RENBEVEX_BRIDGE_DEVELOPMENT_OFFLINE_CAPABILITY_LEASE_PUBLIC_KEYS_PEM";
    internal const string DevelopmentTrustFileVariableName =
        "RENBEVEX_BRIDGE_DEVELOPMENT_OFFLINE_CAPABILITY_LEASE_TRUST_FILE";
    /// <summary>
    /// Checked against the trimmed resource text, so leading whitespace before the marker does not
    /// hide it.
    /// </summary>
    private const string UnprovisionedResourceMarker =
        "# RENBEVEX HYBRID EDGE OFFLINE CAPABILITY LEASE TRUST: UNPROVISIONED";
    private readonly HybridEdgeOfflineCapabilityLeaseTrustKeyRing _keyRing;
    private bool _disposed;

    private HybridEdgeOfflineCapabilityLeaseTrustProvider(
        HybridEdgeOfflineCapabilityLeaseTrustKeyRing keyRing)
    {
        _keyRing = keyRing;
    }

    internal int TrustedKeyCount
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _keyRing.TrustedKeyCount;
        }
    }

    /// <summary>
    /// Only one override variable may be set. E2E requires its own PEM plus attestation, each
    /// development override requires Development, and with no override any non-E2E environment
    /// falls back to the embedded resource.
    /// </summary>
    internal static HybridEdgeOfflineCapabilityLeaseTrustProvider LoadRuntime()
    {
        var environment = BridgeRuntimeEnvironment.GetEnvironmentName();
        var e2ePem = Environment.GetEnvironmentVariable(E2EPublicKeysPemVariableName);
        var developmentPem =
            Environment.GetEnvironmentVariable(DevelopmentPublicKeysPemVariableName);
        var developmentFile =
            Environment.GetEnvironmentVariable(DevelopmentTrustFileVariableName);
        // Presence is counted, not content, so a variable set to an empty string still counts. For
        // example, setting both development variables throws here before the environment is
        // consulted.
        if ((e2ePem is null ? 0 : 1)
            + (developmentPem is null ? 0 : 1)
            + (developmentFile is null ? 0 : 1) > 1)
        {
            throw new InvalidOperationException(
                "The dedicated offline capability lease trust configuration is ambiguous.");
        }
        // Environment names are compared case-insensitively, so "e2e" and "E2E" behave the same.
        var e2e = string.Equals(
            environment, "E2E", StringComparison.OrdinalIgnoreCase);
        var development = string.Equals(
            environment, "Development",
            StringComparison.OrdinalIgnoreCase);

        if (e2e)
        {
            if (developmentPem is not null || developmentFile is not null)
            {
                throw new InvalidOperationException(
                    "Development offline capability lease trust overrides are not allowed in E2E.");
            }
            if (e2ePem is null)
            {
                throw new InvalidDataException(
                    "An explicit isolated E2E offline capability lease trust ring is required.");
            }
            // Attestation runs before the PEM is parsed, so an unattested runtime fails without
            // building a ring.
            AssertFullyAttestedE2ERuntime();
            return CreateFromPem(e2ePem);
        }

        // Outside E2E the E2E variable is always an error, never silently ignored.
        if (e2ePem is not null)
        {
            throw new InvalidOperationException(
                "An E2E offline capability lease trust override requires DOTNET_ENVIRONMENT=E2E.");
        }
        if (developmentPem is not null)
        {
            if (!development)
            {
                throw new InvalidOperationException(
                    "A development offline capability lease trust override requires " +
                    "DOTNET_ENVIRONMENT=Development.");
            }
            return CreateFromPem(developmentPem);
        }
        if (developmentFile is not null)
        {
            if (!development)
            {
                throw new InvalidOperationException(
                    "A development offline capability lease trust file requires " +
                    "DOTNET_ENVIRONMENT=Development.");
            }
            return CreateFromPem(ReadDevelopmentTrustFile(developmentFile));
        }

        return LoadProduction();
    }

    /// <summary>
    /// Requires exactly one matching resource and bounds it twice: by stream length in bytes when
    /// the stream can seek, then by character count after reading.
    /// </summary>
    internal static HybridEdgeOfflineCapabilityLeaseTrustProvider LoadProduction()
    {
        var assembly = typeof(HybridEdgeOfflineCapabilityLeaseTrustProvider).Assembly;
        var matches = assembly.GetManifestResourceNames()
            .Where(name => name.EndsWith(ProductionResourceSuffix, StringComparison.Ordinal))
            .ToArray();
        if (matches.Length != 1)
        {
            throw new InvalidDataException(
                "The dedicated offline capability lease trust resource is missing or ambiguous.");
        }
        using var stream = assembly.GetManifestResourceStream(matches[0])
            ?? throw new InvalidDataException(
                "The dedicated offline capability lease trust resource is missing.");
        if (stream.CanSeek)
        {
            if (stream.Length <= 0
                || stream.Length > HybridEdgeOfflineCapabilityLeaseTrustOptions.MaximumPemCharacters)
            {
                throw new InvalidDataException(
                    "The embedded dedicated offline capability lease trust resource exceeds its bounded format.");
            }
        }
        using var reader = new StreamReader(stream);
        var pem = reader.ReadToEnd();
        if (pem.Length > HybridEdgeOfflineCapabilityLeaseTrustOptions.MaximumPemCharacters)
        {
            throw new InvalidDataException(
                "The embedded dedicated offline capability lease trust resource exceeds its bounded format.");
        }
        if (pem.Trim().StartsWith(UnprovisionedResourceMarker, StringComparison.Ordinal))
        {
            // A dedicated exception type lets callers tell an unprovisioned build apart from
            // malformed key data, which surfaces as InvalidDataException.
            throw new HybridEdgeOfflineCapabilityLeaseTrustNotProvisionedException(
                "The dedicated offline capability lease trust key has not been provisioned.");
        }
        return CreateFromPem(pem);
    }

    internal bool TryCreateVerificationKey(string? keyId, out ECDsa? key)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _keyRing.TryCreateVerificationKey(keyId, out key);
    }

    /// <summary>
    /// The verifier receives this provider's ring itself, so disposing the provider also disposes
    /// the ring the verifier uses.
    /// </summary>
    internal HybridEdgeOfflineCapabilityLeaseTokenVerifierV2 CreateTokenVerifierV2(
        IHybridEdgeBundleClockHighWater protectedClock)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return new HybridEdgeOfflineCapabilityLeaseTokenVerifierV2(
            _keyRing,
            protectedClock ?? throw new ArgumentNullException(nameof(protectedClock)));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _keyRing.Dispose();
    }

    public override string ToString()
    {
        return "HybridEdgeOfflineCapabilityLeaseTrustProvider { Trust = [REDACTED] }";
    }

    private static HybridEdgeOfflineCapabilityLeaseTrustProvider CreateFromPem(string pem)
    {
        var options = new HybridEdgeOfflineCapabilityLeaseTrustOptions { PublicKeysPem = pem };
        return new HybridEdgeOfflineCapabilityLeaseTrustProvider(
            HybridEdgeOfflineCapabilityLeaseTrustOptionsValidator.CreateRequiredKeyRing(options));
    }

    private static void AssertFullyAttestedE2ERuntime()
    {
        // All four conditions must hold: the exact runtime mode string, non-blank instance and
        // storage fingerprints, and an enabled file print sink.
        var descriptor = BridgeRuntimeEnvironment.ResolveRuntimeDescriptorFromEnvironment();
        if (!string.Equals(
                descriptor.RuntimeMode,
                "e2e-isolated",
                StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(descriptor.RuntimeInstanceFingerprint)
            || string.IsNullOrWhiteSpace(descriptor.RuntimeStorageFingerprint)
            || !descriptor.FilePrintSinkEnabled)
        {
            throw new InvalidOperationException(
                "An E2E offline capability lease trust override requires a fully attested isolated Bridge.");
        }
    }

    private static string ReadDevelopmentTrustFile(string path)
    {
        // Relative paths are rejected. An empty file or one larger than the cap in bytes fails
        // before reading, and the character count is checked again after decoding.
        if (string.IsNullOrWhiteSpace(path)
            || path.IndexOf('\0') >= 0
            || !Path.IsPathFullyQualified(path))
        {
            throw new InvalidDataException(
                "The development offline capability lease trust file path is invalid.");
        }
        var fullPath = Path.GetFullPath(path);
        var info = new FileInfo(fullPath);
        if (!info.Exists
            || info.Length <= 0
            || info.Length > HybridEdgeOfflineCapabilityLeaseTrustOptions.MaximumPemCharacters)
        {
            throw new InvalidDataException(
                "The development offline capability lease trust file is missing or exceeds its bounded format.");
        }
        var pem = File.ReadAllText(fullPath);
        if (pem.Length > HybridEdgeOfflineCapabilityLeaseTrustOptions.MaximumPemCharacters)
        {
            throw new InvalidDataException(
                "The development offline capability lease trust file exceeds its bounded format.");
        }
        return pem;
    }
}

internal sealed class HybridEdgeOfflineCapabilityLeaseTrustNotProvisionedException
    : Exception
{
    internal HybridEdgeOfflineCapabilityLeaseTrustNotProvisionedException(string message) : base(message)
    {
    }
}

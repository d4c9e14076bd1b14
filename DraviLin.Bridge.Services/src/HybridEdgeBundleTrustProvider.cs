/*
 * Loads the trusted edge bundle signing key ring from one of three sources and hands it to
 * verifiers. LoadRuntime chooses an E2E or Development override from environment variables, and
 * each override is accepted only when the runtime environment name matches it; when neither
 * variable is present it falls back to the single embedded production resource. Every source goes
 * through CreateFromPem and the same options validator. Verifiers share the provider's ring, and
 * Dispose releases the ring once.
 */
using System.IO;
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Owns the trusted edge bundle signing key ring. The runtime ring comes from an override
/// variable allowed only in its own environment, else from the embedded production resource.
/// Disposing the provider zeroes the keys that its verifiers share.
/// </summary>
internal sealed class HybridEdgeBundleTrustProvider : IDisposable
{
    internal const string ProductionResourceSuffix =
        "Security.hybrid-edge-bundle-signing-public-keys.pem";
    internal const string E2EPublicKeysPemVariableName =
        "RENBEVEX_BRIDGE_E2E_EDGE_BUNDLE_PUBLIC_KEYS_PEM";
    internal const string DevelopmentPublicKeysPemVariableName =
        "RENBEVEX_BRIDGE_DEVELOPMENT_EDGE_BUNDLE_PUBLIC_KEYS_PEM";
    /// <summary>
    /// A resource whose trimmed text begins with this marker is reported as not provisioned instead
    /// of being parsed as PEM.
    /// </summary>
    private const string UnprovisionedResourceMarker =
        "# RENBEVEX HYBRID EDGE BUNDLE TRUST: UNPROVISIONED";
    private readonly HybridEdgeBundleTrustKeyRing _keyRing;
    /// <summary>
    /// Set once by Dispose; TrustedKeyCount, CreateVerifier and TryCreateVerificationKey throw
    /// ObjectDisposedException after that.
    /// </summary>
    private bool _disposed;

    internal HybridEdgeBundleTrustProvider(HybridEdgeBundleTrustKeyRing keyRing)
    {
        _keyRing = keyRing ?? throw new ArgumentNullException(nameof(keyRing));
    }

    internal static HybridEdgeBundleTrustProvider LoadRuntime()
    {
        var environment = BridgeRuntimeEnvironment.GetEnvironmentName();
        var e2ePem = Environment.GetEnvironmentVariable(E2EPublicKeysPemVariableName);
        var developmentPem = Environment.GetEnvironmentVariable(DevelopmentPublicKeysPemVariableName);
        // Only null counts as absent, so a variable set to an empty string still counts as present
        // and makes the pair ambiguous.
        if (e2ePem is not null && developmentPem is not null)
        {
            throw new InvalidOperationException("The hybrid edge bundle trust configuration is ambiguous.");
        }
        if (e2ePem is not null)
        {
            // The environment name is compared case-insensitively, so "e2e" passes, while
            // "Development" or no name fails.
            if (!string.Equals(environment, "E2E", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "An E2E hybrid edge bundle trust override requires DOTNET_ENVIRONMENT=E2E.");
            }
            return CreateFromPem(e2ePem);
        }
        if (developmentPem is not null)
        {
            if (!string.Equals(environment, "Development", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "A development hybrid edge bundle trust override requires DOTNET_ENVIRONMENT=Development.");
            }
            return CreateFromPem(developmentPem);
        }
        // With neither override set, the production resource is used whatever the environment name
        // is.
        return LoadProduction();
    }

    internal static HybridEdgeBundleTrustProvider LoadProduction()
    {
        var assembly = typeof(HybridEdgeBundleTrustProvider).Assembly;
        // Matching on the suffix keeps the lookup independent of whatever namespace prefix the
        // resource name carries.
        var matches = assembly.GetManifestResourceNames()
            .Where(name => name.EndsWith(ProductionResourceSuffix, StringComparison.Ordinal))
            .ToArray();
        // An absent resource and an unprovisioned marker both raise the dedicated not-provisioned
        // exception, which callers can tell apart from the InvalidDataException used for an
        // ambiguous or unreadable resource.
        if (matches.Length == 0)
        {
            throw new HybridEdgeBundleTrustNotProvisionedException(
                "The hybrid edge bundle trust resource has not been provisioned.");
        }
        if (matches.Length > 1)
        {
            throw new InvalidDataException("The hybrid edge bundle trust resource is ambiguous.");
        }
        using var stream = assembly.GetManifestResourceStream(matches[0])
            ?? throw new InvalidDataException("The hybrid edge bundle trust resource is missing.");
        using var reader = new StreamReader(stream);
        var pem = reader.ReadToEnd();
        // Trim lets leading whitespace before the marker still be recognised.
        if (pem.Trim().StartsWith(UnprovisionedResourceMarker, StringComparison.Ordinal))
        {
            throw new HybridEdgeBundleTrustNotProvisionedException(
                "The hybrid edge bundle trust key has not been provisioned.");
        }
        return CreateFromPem(pem);
    }

    /// <summary>The ring itself, for the verifiers that take it; it stays owned by this provider.</summary>
    internal HybridEdgeBundleTrustKeyRing KeyRing => _keyRing;

    internal int TrustedKeyCount
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _keyRing.TrustedKeyCount;
        }
    }

    /// <summary>
    /// The verifier shares this ring without owning it.
    /// </summary>
    internal HybridEdgeBundleVerifier CreateVerifier(TimeProvider timeProvider)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return new HybridEdgeBundleVerifier(
            _keyRing,
            timeProvider ?? throw new ArgumentNullException(nameof(timeProvider)));
    }

    internal bool TryCreateVerificationKey(string? keyId, out ECDsa? key)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _keyRing.TryCreateVerificationKey(keyId!, out key);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set before the ring is disposed, so a second Dispose returns early even if
        // the first ring disposal threw.
        _disposed = true;
        _keyRing.Dispose();
    }

    /// <summary>
    /// The key material is kept out of logs and debugger output.
    /// </summary>
    public override string ToString() => "HybridEdgeBundleTrustProvider { Trust = [REDACTED] }";

    private static HybridEdgeBundleTrustProvider CreateFromPem(string pem) =>
        new(HybridEdgeBundleTrustOptionsValidator.CreateRequiredKeyRing(
            new HybridEdgeBundleTrustOptions { PublicKeysPem = pem }));
}

internal sealed class HybridEdgeBundleTrustNotProvisionedException : Exception
{
    internal HybridEdgeBundleTrustNotProvisionedException(string message) : base(message)
    {
    }
}

using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The host services of the managed LAN gateway: the configuration, the gateway's TLS certificate
/// (one P-256 key a process, so its SPKI is what the leader lease names), the firewall rule behind
/// its Windows-only seam, the LAN bind address and the loopback node it forwards to.
/// </summary>
internal sealed class HybridEdgeManagedLanGatewayEnvironment(
    ConfigurationService configurationService,
    HybridEdgeManagedLanFirewallPolicy firewall,
    Func<Uri?> innerHostBaseUri) : IHybridEdgeManagedLanGatewayEnvironment
{
    /// <summary>A LAN bind address override, honoured only in Development and E2E runs.</summary>
    internal const string LanAddressOverrideVariableName = "RENBEVEX_BRIDGE_LAN_ADDRESS";
    /// <summary>A LAN port override, honoured only in Development and E2E runs.</summary>
    internal const string LanPortOverrideVariableName = "RENBEVEX_BRIDGE_LAN_PORT";
    private readonly Lazy<X509Certificate2> _certificate = new(CreateCertificate);

    public Configuration GetConfiguration() => configurationService.GetConfiguration();

    /// <summary>
    /// The LAN address the gateway binds: the setting, or in a Development or E2E run the
    /// <see cref="LanAddressOverrideVariableName"/> override; null when none is set.
    /// </summary>
    internal string? LanAddress =>
        BridgeRuntimeEnvironment.GetEnvironmentName() is "Development" or "E2E" &&
        Environment.GetEnvironmentVariable(LanAddressOverrideVariableName) is { Length: > 0 } value
            ? value.Trim()
            : GetConfiguration().LocalNode?.LanAddress;

    /// <summary>The gateway's HTTPS port: the setting, or the Development or E2E override.</summary>
    internal int LanPort =>
        BridgeRuntimeEnvironment.GetEnvironmentName() is "Development" or "E2E" &&
        int.TryParse(Environment.GetEnvironmentVariable(LanPortOverrideVariableName), out var port) && port is > 0 and <= 65535
            ? port
            : GetConfiguration().LocalNode?.LanPort ?? 17443;

    /// <summary>
    /// The HTTPS endpoint terminals reach for <paramref name="address"/>: the address itself, or
    /// this machine's name where the address is loopback (a leader never names a loopback host).
    /// </summary>
    internal string EndpointBaseUrlFor(IPAddress address, int port) =>
        new UriBuilder(Uri.UriSchemeHttps,
            IPAddress.IsLoopback(address) ? Dns.GetHostName().ToLowerInvariant() : address.ToString(),
            port).Uri.AbsoluteUri.TrimEnd('/');

    internal byte[] CertificateSpki => _certificate.Value.PublicKey.ExportSubjectPublicKeyInfo();

    /// <summary>Signs the cloud's certificate challenge with the gateway certificate's key.</summary>
    internal string SignCertificateProof(byte[] proofInput)
    {
        using var key = _certificate.Value.GetECDsaPrivateKey()!;
        return DraviLin.Edge.Contracts.Bundles.P256LowSSignature.EncodeBase64Url(
            DraviLin.Edge.Contracts.Bundles.P256LowSSignature.Normalize(
                key.SignData(proofInput, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
    }

    public Task<HybridEdgeManagedLanCertificateMaterial> ResolveInstalledMaterialAsync(
        string nodeId,
        string endpointBaseUrl,
        string spkiSha256,
        CancellationToken cancellationToken)
    {
        var certificate = _certificate.Value;
        var spki = certificate.PublicKey.ExportSubjectPublicKeyInfo();
        if (!string.Equals(HybridEdgeLanProofProtocolV1.ComputeSpkiSha256(spki), spkiSha256, StringComparison.Ordinal))
        {
            throw new CryptographicException("No installed gateway certificate has that key.");
        }

        var endpoint = new Uri(endpointBaseUrl);
        var address = TryParseBindAddress(LanAddress ?? string.Empty);
        IReadOnlyList<IPAddress> addresses = address is null ? [] : [address];
        return Task.FromResult(new HybridEdgeManagedLanCertificateMaterial(
            nodeId, endpoint.Host, endpoint.Port, endpointBaseUrl, Convert.ToBase64String(certificate.RawData),
            spkiSha256, X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null),
            addresses, HybridEdgeNetworkProfileCategory.Private));
    }

    public HybridEdgeManagedLanFirewallVerdict EnsureFirewallRule(int port) =>
        OperatingSystem.IsWindows() ? firewall.EnsureInboundRule(port) : HybridEdgeManagedLanFirewallVerdict.Open;

    public IPAddress? TryParseBindAddress(string value) =>
        IPAddress.TryParse(value?.Trim(), out var address) ? address : null;

    public Uri InnerHostBaseUri =>
        innerHostBaseUri() ?? throw new InvalidOperationException("The local node is not listening.");

    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=DraviLin Bridge managed LAN gateway", key, HashAlgorithmName.SHA256);
        var now = DateTimeOffset.UtcNow;
        using var certificate = request.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
    }
}

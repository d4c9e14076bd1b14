/*
 * Holds the data for a managed LAN certificate: the material record owns an X509 certificate and
 * releases it when disposed, while the plan and clocks value types carry provisioning decisions
 * and retry timing.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeManagedLanCertificateMaterial(
    string NodeId,
    string HostName,
    int Port,
    string EndpointBaseUrl,
    string LeafDerBase64,
    string SpkiSha256,
    X509Certificate2 Certificate,
    IReadOnlyList<IPAddress> PrivateBindAddresses,
    HybridEdgeNetworkProfileCategory NetworkProfile,
    IReadOnlyList<IPAddress>? AssignedPrivateAddresses = null) : IDisposable {
    /// <summary>
    /// Falls back to PrivateBindAddresses when AssignedPrivateAddresses is null, so a record built
    /// without the optional argument reports its bind addresses.
    /// </summary>
    public IReadOnlyList<IPAddress> StillAssignedPrivateAddresses => AssignedPrivateAddresses ?? PrivateBindAddresses;

    /// <summary>
    /// Copies made with a with-expression share this certificate, so disposing any copy disposes it
    /// for all.
    /// </summary>
    public void Dispose() => Certificate.Dispose();
}

internal sealed record HybridEdgeManagedLanLocalAddresses(
    IReadOnlyList<IPAddress> Eligible,
    IReadOnlyList<IPAddress> Assigned);

internal readonly record struct HybridEdgeManagedLanProvisionPlan(
    bool Provision,
    bool Renewal,
    bool IncludeAddressWildcard,
    bool NoUsableCertificate = false) {
    /// <summary>
    /// All four flags are false, because NoUsableCertificate keeps its default.
    /// </summary>
    internal static HybridEdgeManagedLanProvisionPlan None { get; } = new(false, false, false);
}

internal readonly record struct HybridEdgeManagedLanProvisionClocks(
    DateTimeOffset NextProvisionAttemptUtc,
    DateTimeOffset NextUpgradeAttemptUtc,
    DateTimeOffset BaseOnlyUntilUtc,
    int WildcardRetryLaterStreak = 0,
    int BusyStreak = 0);

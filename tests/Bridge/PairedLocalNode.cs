using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Cloud.StandIn;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge;

/// <summary>
/// A paired Bridge whose local-node host serves POS terminals on a free loopback port: the device
/// session is stored as pairing and the cloud registration store it (against a
/// <see cref="LoopbackCloud"/>), the databases are created as the identity-bound start creates
/// them, and the host is started. The loopback cloud serves the signed bundles a test hands to
/// <see cref="Serve"/> on the path the bundle fetcher calls, and answers the rest with the test's
/// own answer, or 404.
/// </summary>
internal sealed class PairedLocalNode : IAsyncDisposable
{
    internal const int BusinessId = 42;
    internal const int RoleVersion = 3;
    internal static readonly Guid CloudDeviceId = Guid.Parse("6f1c7d3e-2a4b-4c5d-8e9f-0a1b2c3d4e5f");

    /// <summary>The kinds a terminal's principal lease allows in these tests.</summary>
    private static readonly string[] AllowedBundleTypes =
    [
        "pos-bootstrap-v1", "pos-catalog-v1", "pos-floor-v1", "pos-floor-v2", "pos-floor-v3", "pos-inventory-authority-v1", "pos-payment-policy-v1",
        "pos-identity-settings-read-v1", "pos-inventory-order-lifecycle-catalog-v2", "pos-customer-read-v1",
        "pos-cash-shift-lifecycle-snapshot-v1", "pos-discount-ledger-v1", "pos-payment-open-orders-v1",
    ];

    internal const long PolicyRevision = 1;
    internal const long WriterFencingEpoch = 1;
    internal const string PairingProofValidatePath = "/api/bridge/local-node/pairing-proof/validate";
    internal const string WriterChallengePath = "/api/hybrid-edge/writer/challenge";
    internal const string WriterAcquirePath = "/api/hybrid-edge/writer/acquire";
    internal static readonly Guid WriterBridgeTokenId = Guid.Parse("0c9d8e7f-6a5b-4c3d-9e2f-1a0b9c8d7e6f");

    private readonly ConcurrentDictionary<string, byte[]> _bundles = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, PrincipalLease> _principalLeases = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (string DeviceId, PrincipalLease Principal, string Token, string[] Permissions)> _pairingProofs =
        new(StringComparer.Ordinal);
    private readonly Func<LoopbackCloudRequest, (HttpStatusCode Status, object? Body)?>? _answer;
    private HybridEdgeWriterAuthorityPayloadV1? _writerGrant;
    private readonly ConcurrentDictionary<Guid, HybridEdgeWriterChallengeV1> _keyedWriterChallenges = new();
    private bool _answersAdmissionKeyRegistration;
    private HybridEdgeOperationAdmissionActivationStateV3? _admission;

    private PairedLocalNode(Func<LoopbackCloudRequest, (HttpStatusCode Status, object? Body)?>? answer)
    {
        _answer = answer;
        Cloud = LoopbackCloud.Start(Answer);
    }

    internal LoopbackCloud Cloud { get; }

    internal BridgeTestHost Host { get; private set; } = null!;

    internal IServiceProvider Services => Host.Services;

    internal HttpClient Http { get; private set; } = null!;

    internal string NodeId => Host.Configuration.GetConfiguration().LocalNode.NodeId!;

    internal static async Task<PairedLocalNode> StartAsync(
        Func<LoopbackCloudRequest, (HttpStatusCode Status, object? Body)?>? answer = null)
    {
        var node = new PairedLocalNode(answer);
        try
        {
            node.Host = BridgeTestHost.Start();
            var configuration = node.Host.Configuration;
            node.Host.Pair(node.Cloud.BaseUrl, businessId: BusinessId);
            Assert.True(configuration.TryBindCloudDeviceIdIfSessionMatches(
                BridgeDeviceSessionEvidence.Capture(configuration.GetConfiguration()), CloudDeviceId));
            configuration.UpdateConfiguration(current => current.LocalNode.Port = 0);
            node.ApplyCloudPolicy();
            await node.Services.GetRequiredService<LocalNodeIdentityDatabaseService>().InitializeAsync();
            await node.Services.GetRequiredService<LocalNodeDatabaseService>().InitializeAsync();
            var localHost = node.Services.GetRequiredService<LocalNodeHostService>();
            await localHost.StartAsync();
            node.Http = new HttpClient { BaseAddress = localHost.BaseUri, Timeout = TimeSpan.FromSeconds(30) };
            return node;
        }
        catch
        {
            await node.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Applies the runtime policy the cloud's heartbeat gives a paired Bridge, as the heartbeat
    /// applies it: edge cache reads on and offline writes of the full-offline release.
    /// </summary>
    private void ApplyCloudPolicy()
    {
        var configuration = Host.Configuration;
        var current = configuration.GetConfiguration();
        var policy = DraviLin.Shared.HybridEdge.HybridEdgeRuntimePolicyV1.Create(
            PolicyRevision,
            DateTimeOffset.UtcNow,
            BusinessId,
            CloudDeviceId,
            current.LocalNode.NodeId,
            current.DeviceSessionRevision,
            edgeCacheReadsEnabled: true,
            offlineWritesEnabled: true,
            DraviLin.Edge.Contracts.Transport.HybridEdgePosFullOfflineReleaseAdmissionV1.OfflineWriteCommandTypes,
            syncPushEnabled: false,
            printerDispatchEnabled: false,
            managedLanEnabled: false);
        Assert.True(configuration.TryApplyHybridEdgeRuntimePolicy(
            BridgeDeviceSessionEvidence.Capture(current),
            new DraviLin.Shared.HybridEdge.BridgeHeartbeatResponseV1("ok", policy),
            out _));
    }

    /// <summary>
    /// Pairs a terminal with this node as a terminal does: it opens a pairing session and completes
    /// it with the session's code and an identity proof this cloud vouches for, naming the user's
    /// permissions and the principal lease the cloud gave the user (a cloud-signed token the Bridge
    /// reads but cannot verify). The pairing routes issue the node's default lease duration; no
    /// caller asks for another.
    /// </summary>
    internal async Task<LocalNodeTerminal> LeaseAsync(
        string deviceId = "pos-terminal-1",
        TimeSpan? duration = null,
        params string[] permissions)
    {
        Assert.Null(duration);
        var (proof, userId) = IssuePairingProof(deviceId, permissions);
        var (_, session) = await SendAsync(HttpMethod.Post, "/local-node/pairing/sessions", null);
        var (status, paired) = await SendAsync(
            HttpMethod.Post,
            "/local-node/pairing/complete",
            null,
            new { pairingCode = session.GetProperty("displayCode").GetString(), deviceId, displayName = "Kasa 1" },
            ("X-Local-Node-Pairing-Proof", proof));
        Assert.Equal(HttpStatusCode.OK, status);
        return new LocalNodeTerminal(
            paired.GetProperty("deviceId").GetString()!,
            userId,
            paired.GetProperty("accessToken").GetString()!);
    }

    /// <summary>
    /// The identity proof the cloud gives a new user of <paramref name="deviceId"/> with these
    /// permissions (none: the business owner), with the principal lease it issues that user; the
    /// cloud validates it once, for this node and device.
    /// </summary>
    internal (string Proof, Guid UserId) IssuePairingProof(string deviceId, params string[] permissions)
    {
        var userId = Guid.NewGuid();
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var expiresAt = issuedAt.AddHours(8);
        // Once the cloud registered this Bridge's admission key, its leases carry the bridge token
        // that activation names.
        var principal = new PrincipalLease(
            userId, Guid.NewGuid(), _admission is null ? Guid.NewGuid() : WriterBridgeTokenId, issuedAt, expiresAt);
        var principalLease = CloudSigning.CreatePrincipalLeaseToken(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(32), BusinessId, userId, RoleVersion, principal.LeaseId,
            principal.BridgeTokenId, CloudDeviceId, NodeId, deviceId, AllowedBundleTypes, issuedAt, expiresAt);
        var proof = Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        _pairingProofs[proof] = (deviceId, principal, principalLease, permissions.Order(StringComparer.Ordinal).ToArray());
        return (proof, userId);
    }

    /// <summary>
    /// The cloud's answer to a proof the Bridge asks it to validate: the user's identity, role and
    /// principal lease for a proof it issued to this node and device, used once; 403 otherwise.
    /// </summary>
    private (HttpStatusCode Status, object? Body) ValidatePairingProof(JsonElement body)
    {
        if (body.GetProperty("proofToken").GetString() is not { } proof ||
            !_pairingProofs.TryGetValue(proof, out var issued) ||
            body.GetProperty("nodeId").GetString() != NodeId ||
            body.GetProperty("deviceId").GetString() != issued.DeviceId ||
            string.IsNullOrEmpty(body.GetProperty("pairingId").GetString()) ||
            !_pairingProofs.TryRemove(proof, out _))
        {
            return (HttpStatusCode.Forbidden, null);
        }

        _principalLeases[issued.DeviceId] = issued.Principal;
        return (HttpStatusCode.OK, new
        {
            userId = issued.Principal.UserId,
            businessId = BusinessId,
            roleVersion = RoleVersion,
            isBusinessOwner = issued.Permissions.Length == 0,
            grantedPermissions = issued.Permissions,
            principalLeaseToken = issued.Token,
            principalLeaseExpiresAtUtc = issued.Principal.ExpiresAtUtc,
        });
    }

    /// <summary>
    /// Signs <paramref name="payload"/> as the cloud signs a bundle of <paramref name="bundleType"/>
    /// for the terminal's user, issued <paramref name="age"/> ago (5 s by default), and serves it
    /// from then on. A null <paramref name="snapshotVersion"/> is the cloud's form of the payload's.
    /// </summary>
    internal byte[] Serve(
        string bundleType, object payload, LocalNodeTerminal terminal, string? snapshotVersion = "1", TimeSpan? age = null)
    {
        Assert.True(EdgeBundleRouteSegments.TryGetCurrentRouteSegment(bundleType, out var segment));
        var issuedAt = DateTimeOffset.UtcNow - (age ?? TimeSpan.FromSeconds(5));
        var json = JsonSerializer.SerializeToUtf8Bytes(payload);
        return _bundles[HybridEdgeBundleCloudFetcher.BundlePathPrefix + segment] = CloudSigning.SignBundle(
            Host.TrustKey, bundleType, BusinessId, EdgeUserScopeV1.ComputeSha256(terminal.UserId), RoleVersion,
            snapshotVersion ?? OrderCommands.OrderReadAndRepairTests.Generation(bundleType, json), issuedAt, json);
    }

    /// <summary>
    /// Makes this Bridge the branch writer as a cloud that announces simple trust does: the policy
    /// turns simple trust on for the device session, and the writer authority cycle acquires the
    /// writer grant the loopback cloud issues.
    /// </summary>
    internal async Task HoldWriterAuthorityAsync()
    {
        var configuration = Host.Configuration;
        Assert.True(configuration.TryApplySimpleTrust(
            BridgeDeviceSessionEvidence.Capture(configuration.GetConfiguration()), simpleTrust: true));
        await Services.GetRequiredService<HybridEdgeBranchAuthorityRenewalService>()
            .RenewWhenDueAsync(configuration.GetConfiguration(), CancellationToken.None);
    }

    /// <summary>
    /// Makes this Bridge hold the writer grant without simple trust, as the paired start does: the
    /// start activates operation admission (the cloud registers the Bridge's dedicated key), and the
    /// writer authority cycle acquires the grant bound to that key by proving it holds the key.
    /// With <paramref name="simpleTrust"/> the policy turns simple trust on first, so the grant also
    /// becomes the branch authority. Terminals leased afterwards carry the activation's bridge token.
    /// </summary>
    internal async Task HoldWriterAuthorityWithAdmissionKeyAsync(bool simpleTrust = false)
    {
        var configuration = Host.Configuration;
        Assert.True(!simpleTrust || configuration.TryApplySimpleTrust(
            BridgeDeviceSessionEvidence.Capture(configuration.GetConfiguration()), simpleTrust: true));
        _answersAdmissionKeyRegistration = true;
        await Services.GetRequiredService<BridgeStartupSessionService>().ResolveAsync();
        _admission = await Services.GetRequiredService<IHybridEdgeOperationAdmissionActivationRecoveryReaderV3>()
            .ReadActiveAsync(configuration.GetConfiguration(), CancellationToken.None);
        Assert.NotNull(_admission);
        await Services.GetRequiredService<HybridEdgeBranchAuthorityRenewalService>()
            .RenewWhenDueAsync(configuration.GetConfiguration(), CancellationToken.None);
    }

    /// <summary>Sends a request as a terminal does; the answer's status and JSON body (default when empty).</summary>
    internal async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(
        HttpMethod method,
        string path,
        LocalNodeTerminal? terminal,
        object? body = null,
        params (string Name, string Value)[] headers)
    {
        using var request = new HttpRequestMessage(method, path);
        if (terminal is not null)
        {
            request.Headers.Add("X-Local-Node-Access-Token", terminal.AccessToken);
        }

        foreach (var (name, value) in headers)
        {
            request.Headers.Add(name, value);
        }

        if (body is not null)
        {
            request.Content = new StringContent(
                body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }

        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    public async ValueTask DisposeAsync()
    {
        Http?.Dispose();
        if (Host is not null)
        {
            await Host.Services.GetRequiredService<LocalNodeHostService>().StopAsync();
            await Host.DisposeAsync();
        }

        await Cloud.DisposeAsync();
    }

    private (HttpStatusCode Status, object? Body) Answer(LoopbackCloudRequest request)
    {
        if (_bundles.TryGetValue(request.Path, out var signed))
        {
            return (HttpStatusCode.OK, signed);
        }

        if (request.Path == PairingProofValidatePath)
        {
            return ValidatePairingProof(request.Body);
        }

        if (_answer?.Invoke(request) is { } own)
        {
            return own;
        }

        if (_answersAdmissionKeyRegistration && Admission.AdmissionCloud.Answer(this, request) is { } registration)
        {
            return registration;
        }

        if (request.Path == WriterChallengePath && _admission is { } keyed)
        {
            var issuedAt = DateTimeOffset.UtcNow;
            var challenge = new HybridEdgeWriterChallengeV1(
                Guid.NewGuid(), BusinessId, CloudDeviceId, WriterBridgeTokenId, NodeId, keyed.SigningKeyId, keyed.KeyGeneration,
                Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)), issuedAt,
                issuedAt.AddSeconds(HybridEdgeWriterAuthorityProtocolV1.ChallengeLifetimeSeconds));
            _keyedWriterChallenges[challenge.ChallengeId] = challenge;
            return (HttpStatusCode.OK, challenge);
        }

        if (request.Path == WriterAcquirePath && _admission is { } holder)
        {
            // The grant goes only to the holder of the registered key: the proof must verify
            // against the key the activation names.
            using var registered = System.Security.Cryptography.ECDsa.Create();
            registered.ImportSubjectPublicKeyInfo(holder.SigningPublicKeySpki.AsSpan(), out _);
            return _keyedWriterChallenges.TryRemove(request.Body.GetProperty("challengeId").GetGuid(), out var answered)
                && HybridEdgeWriterAuthorityProtocolV1.VerifyPossession(
                    registered, answered, request.Body.GetProperty("proofBase64Url").GetString()!)
                ? (HttpStatusCode.OK, IssueWriterGrant())
                : (HttpStatusCode.Forbidden, null);
        }

        if (request.Path == WriterChallengePath)
        {
            var issuedAt = DateTimeOffset.UtcNow;
            return (HttpStatusCode.OK, new HybridEdgeWriterChallengeV1(
                Guid.NewGuid(), BusinessId, CloudDeviceId, WriterBridgeTokenId, NodeId, null, 0,
                Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)), issuedAt,
                issuedAt.AddSeconds(HybridEdgeWriterAuthorityProtocolV1.ChallengeLifetimeSeconds)));
        }

        if (request.Path == WriterAcquirePath)
        {
            return (HttpStatusCode.OK, IssueWriterGrant());
        }

        // The quantity lease names its direction, and so the permissions it needs, by its body.
        if (request.Path == HybridEdgeOfflineCapabilityLeaseCloudClientV2.LeasePath + "/order-item-quantity" &&
            request.LocalDeviceId is { } quantityDevice && _principalLeases.TryGetValue(quantityDevice, out var quantityPrincipal))
        {
            var direction = Enum.Parse<HybridEdgeOrderItemQuantityLeaseDirectionV2>(request.Body.GetProperty("direction").ToString(), true);
            return (HttpStatusCode.OK, IssueCapabilityLease(
                HybridEdgePosCommandRegistryV2.Require("order.item-quantity-updated", 1, "pos-kernel-v8"), quantityDevice,
                quantityPrincipal, HybridEdgeOrderItemQuantityLeaseBindingV2.Require(direction).RequiredUserPermissions));
        }

        // The inventory lifecycle lease names its action, and so the permission it needs, by its body.
        if (request.Path == HybridEdgeOfflineCapabilityLeaseCloudClientV2.LeasePath + "/inventory-order-lifecycle" &&
            request.LocalDeviceId is { } stockDevice && _principalLeases.TryGetValue(stockDevice, out var stockPrincipal))
        {
            return (HttpStatusCode.OK, IssueCapabilityLease(
                HybridEdgePosCommandRegistryV2.Require("inventory.order-stock-lifecycle", 2, "pos-inventory-order-lifecycle-kernel-v2"),
                stockDevice, stockPrincipal,
                HybridEdgePosInventoryOrderLifecycleLeaseBindingV2.Require(request.Body.GetProperty("action").GetString()!).RequiredUserPermissions));
        }

        return request.Path == HybridEdgeOfflineCapabilityLeaseCloudClientV2.LeasePath &&
               request.LocalDeviceId is { } deviceId &&
               _principalLeases.TryGetValue(deviceId, out var principal)
            ? (HttpStatusCode.OK, IssueCapabilityLease(request.Body, deviceId, principal))
            : (HttpStatusCode.NotFound, null);
    }

    /// <summary>
    /// Issues the writer grant the cloud gives this Bridge: keyless under simple trust, bound to the
    /// registered admission key once there is one; epoch <see cref="WriterFencingEpoch"/>, for eight
    /// hours, signed with the trusted key unless the test names another.
    /// </summary>
    internal byte[] IssueWriterGrant(System.Security.Cryptography.ECDsa? signingKey = null)
    {
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var grant = new HybridEdgeWriterAuthorityPayloadV1(
            BusinessId, CloudDeviceId, NodeId, WriterFencingEpoch, issuedAt, issuedAt.AddHours(8), WriterBridgeTokenId,
            _admission?.SigningKeyId, _admission?.KeyGeneration ?? 0);
        _writerGrant = grant;
        return CloudSigning.SignWriterGrant(signingKey ?? Host.TrustKey, grant);
    }

    /// <summary>
    /// Issues the offline capability lease the cloud grants a terminal's user for one command
    /// (unless the test's own answer refuses it): a token signed with the trusted key over the
    /// lease's scope, inside the principal lease's window.
    /// </summary>
    internal object IssueCapabilityLease(LoopbackCloudRequest request) =>
        IssueCapabilityLease(request.Body, request.LocalDeviceId!, _principalLeases[request.LocalDeviceId!]);

    private object IssueCapabilityLease(JsonElement body, string deviceId, PrincipalLease principal) =>
        IssueCapabilityLease(
            HybridEdgePosCommandRegistryV2.Require(
                body.GetProperty("commandType").GetString()!,
                body.GetProperty("commandContractVersion").GetInt32(),
                body.GetProperty("engineVersion").GetString()!),
            deviceId,
            principal);

    /// <summary>The capability lease of <paramref name="descriptor"/> the cloud signs for the principal lease, needing these user permissions.</summary>
    private JsonElement IssueCapabilityLease(
        HybridEdgePosCommandDescriptorV2 descriptor, string deviceId, PrincipalLease principal,
        System.Collections.Immutable.ImmutableArray<string> requiredUserPermissions = default)
    {
        var scope = CloudSigning.CreateCapabilityLeaseScope(
            descriptor, BusinessId, NodeId, deviceId, CloudDeviceId,
            principal.BridgeTokenId, principal.UserId, RoleVersion, principal.LeaseId, principal.ExpiresAtUtc,
            ParentAuthority(principal), DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            requiredUserPermissions);
        return JsonSerializer.SerializeToElement(CloudSigning.SignCapabilityLease(Host.TrustKey, scope), JsonSerializerOptions.Web);
    }

    /// <summary>
    /// The parent authority a lease names: the writer grant this cloud issued, as the Bridge's
    /// branch authority derives it, or (before any grant) one the Bridge does not hold.
    /// </summary>
    private HybridEdgeOfflineCapabilityParentAuthorityBindingV2 ParentAuthority(PrincipalLease principal)
    {
        if (_writerGrant is not { } grant)
        {
            return new(BusinessId, null, Guid.NewGuid(), 1, new string('d', 64), 2, principal.ExpiresAtUtc);
        }

        return CloudSigning.ParentAuthority(grant, PolicyRevision);
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>What the cloud knows of the principal lease it gave a terminal's user.</summary>
internal sealed record PrincipalLease(Guid UserId, Guid LeaseId, Guid BridgeTokenId, DateTimeOffset IssuedAtUtc, DateTimeOffset ExpiresAtUtc);

/// <summary>A terminal with its device lease: its user and the access token it presents.</summary>
internal sealed record LocalNodeTerminal(string DeviceId, Guid UserId, string AccessToken);

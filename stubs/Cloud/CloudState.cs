// Stand-in for the DraviLin cloud backend's state: its business and terminal users, the Bridge
// devices it paired, the principal leases it issued and the uploads it received, and the P-256
// key it signs bundles, writer grants and offline capability leases with. It lives in memory for
// the life of the stand-in; each area's routes (stubs/Cloud/<Area>Routes.cs) read and add to it.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Cloud.StandIn;

internal sealed class CloudState
{
    private static readonly JsonSerializerOptions FileJson = new(JsonSerializerDefaults.Web);
    private string? _pairingCode;

    internal CloudState(
        int businessId,
        string businessName,
        IReadOnlyList<CloudUser> users,
        string? pairingCode,
        string? bundleFolder,
        ECDsa signingKey)
    {
        BusinessId = businessId;
        BusinessName = businessName;
        Users = users;
        _pairingCode = pairingCode;
        BundleFolder = bundleFolder;
        SigningKey = signingKey;
    }

    internal int BusinessId { get; }

    internal string BusinessName { get; }

    /// <summary>The terminal users of the business, from the users file.</summary>
    internal IReadOnlyList<CloudUser> Users { get; }

    /// <summary>The folder of bundle payloads, one <c>&lt;bundle type&gt;.json</c> a bundle type.</summary>
    internal string? BundleFolder { get; }

    /// <summary>The cloud's private P-256 key; its public half is what the Bridge trusts.</summary>
    internal ECDsa SigningKey { get; }

    /// <summary>The key that signs principal leases, which only the cloud reads back.</summary>
    internal byte[] PrincipalLeaseKey { get; } = RandomNumberGenerator.GetBytes(32);

    /// <summary>Paired Bridge devices by their device token.</summary>
    internal ConcurrentDictionary<string, CloudDevice> Devices { get; } = new(StringComparer.Ordinal);

    /// <summary>Principal leases issued to terminal users, by token.</summary>
    internal ConcurrentDictionary<string, CloudPrincipalLease> PrincipalLeases { get; } = new(StringComparer.Ordinal);

    /// <summary>Everything the Bridge's senders uploaded, in the order it came.</summary>
    internal ConcurrentQueue<CloudUpload> Uploads { get; } = new();

    /// <summary>Every order state recorded in the cloud's history, in the order it was recorded.</summary>
    internal ConcurrentQueue<HybridEdgeLocalCurrentOrderHistoryOrderV1> OrderHistory { get; } = new();

    /// <summary>The payment snapshot the payment bundles of this run share.</summary>
    internal Guid PaymentSnapshotId { get; } = Guid.NewGuid();

    /// <summary>
    /// Reads a users file: <c>{ "businessId", "businessName", "users": [ { "proofToken", "userId",
    /// "roleVersion", "isBusinessOwner", "permissions" } ] }</c>.
    /// </summary>
    internal static CloudState Load(string usersFile, string? pairingCode, string? bundleFolder, ECDsa signingKey)
    {
        var file = JsonSerializer.Deserialize<CloudUsersFile>(File.ReadAllText(usersFile), FileJson)
            ?? throw new InvalidDataException("The users file is empty.");
        if (file.BusinessId <= 0 || file.Users is not { Count: > 0 })
        {
            throw new InvalidDataException("The users file needs a business id and at least one user.");
        }

        return new CloudState(file.BusinessId, file.BusinessName ?? "Business " + file.BusinessId, file.Users, pairingCode, bundleFolder, signingKey);
    }

    /// <summary>The one-time Bridge pairing code: true once, for the code given at start.</summary>
    internal bool TryTakePairingCode(string? code)
    {
        var expected = Volatile.Read(ref _pairingCode);
        return expected is not null
            && string.Equals(code?.Trim(), expected, StringComparison.Ordinal)
            && Interlocked.CompareExchange(ref _pairingCode, null, expected) == expected;
    }

    /// <summary>The paired device whose token a request carries, or null.</summary>
    internal CloudDevice? FindDevice(string? deviceToken) =>
        deviceToken is not null && Devices.TryGetValue(deviceToken, out var device) ? device : null;

    /// <summary>
    /// The principal lease a request carries, when this cloud issued it to the same device and node
    /// and it has not expired.
    /// </summary>
    internal CloudPrincipalLease? FindPrincipalLease(CloudDevice device, string? token, string? localDeviceId) =>
        token is not null
        && PrincipalLeases.TryGetValue(token, out var lease)
        && lease.CloudDeviceId == device.DeviceId
        && string.Equals(lease.LocalDeviceId, localDeviceId, StringComparison.Ordinal)
        && lease.ExpiresAtUtc > DateTimeOffset.UtcNow
            ? lease
            : null;

    internal void Keep(string path, string? deviceToken, JsonNode? body) =>
        Uploads.Enqueue(new CloudUpload(path, deviceToken, body, DateTimeOffset.UtcNow));

    private sealed record CloudUsersFile(int BusinessId, string? BusinessName, List<CloudUser>? Users);
}

/// <summary>A terminal user: the identity-proof token a terminal shows for them, and their role.</summary>
internal sealed record CloudUser(
    string ProofToken,
    Guid UserId,
    int RoleVersion,
    bool IsBusinessOwner,
    IReadOnlyList<string> Permissions)
{
    internal string UserScopeSha256 => EdgeUserScopeV1.ComputeSha256(UserId);

    /// <summary>The user's position on the staff roster.</summary>
    internal string Position => IsBusinessOwner ? "Owner" : "Staff";
}

/// <summary>
/// A paired Bridge. The cloud counts the Bridge's device session revision as the Bridge does: one
/// for the pairing, one more when registration binds a device id.
/// </summary>
internal sealed class CloudDevice(string deviceToken, Guid bridgeTokenId)
{
    internal string DeviceToken { get; } = deviceToken;

    internal Guid BridgeTokenId { get; } = bridgeTokenId;

    internal Guid DeviceId { get; set; }

    internal string? NodeId { get; set; }

    internal long SessionRevision { get; set; } = 1;

    internal long PolicyRevision { get; set; } = 1;

    /// <summary>When the device last sent a heartbeat: the cloud shows it online.</summary>
    internal DateTimeOffset? LastHeartbeatUtc { get; set; }

    /// <summary>The last writer grant this device acquired.</summary>
    internal HybridEdgeWriterAuthorityPayloadV1? WriterGrant { get; set; }

    internal ConcurrentDictionary<Guid, HybridEdgeWriterChallengeV1> WriterChallenges { get; } = new();
}

/// <summary>What the cloud remembers of a principal lease it gave a terminal's user.</summary>
internal sealed record CloudPrincipalLease(
    CloudUser User,
    Guid LeaseId,
    Guid CloudDeviceId,
    Guid BridgeTokenId,
    string NodeId,
    string LocalDeviceId,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc);

/// <summary>One upload a Bridge sender made: its path, device token and JSON body.</summary>
internal sealed record CloudUpload(string Path, string? DeviceToken, JsonNode? Body, DateTimeOffset ReceivedAtUtc);

/*
 * Two immutable records that describe where a canonical aggregate overlay is included: a scope
 * naming the business, branch, node, devices, user and role version, and a claim for one aggregate
 * version step. Each record is built only through its JSON constructor, which runs range checks
 * and sends every string through Guard helpers before storing it in readonly fields. A failed
 * range check throws ArgumentException. Properties are getter-only views of those fields.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Deserialization fails if the JSON holds a property that does not map to a constructor parameter.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosAggregateOverlayCanonicalInclusionScopeV1
{
    private readonly int _businessId;
    private readonly long? _branchId;
    private readonly string _nodeId;
    private readonly string _localDeviceId;
    private readonly string _cloudBridgeDeviceId;
    private readonly string _userId;
    private readonly string _userScopeSha256;
    private readonly int _roleVersion;

    /// <summary>
    /// System.Text.Json deserializes through this constructor, so every check below applies to JSON
    /// input as well as to direct construction.
    /// </summary>
    [JsonConstructor]
    public PosAggregateOverlayCanonicalInclusionScopeV1(
        int businessId,
        long? branchId,
        string nodeId,
        string localDeviceId,
        string cloudBridgeDeviceId,
        string userId,
        string userScopeSha256,
        int roleVersion)
    {
        // A null branch passes because the "is <= 0" pattern does not match null. A branch of 0 or
        // less, a business id of 0 or less, or a role version of 0 or less throws.
        if (businessId <= 0 || branchId is <= 0 || roleVersion <= 0)
            throw new ArgumentException("The inclusion scope is invalid.");
        _businessId = businessId;
        _branchId = branchId;
        _nodeId = Guard.Identity(nodeId, 128, nameof(nodeId));
        _localDeviceId = Guard.Identity(localDeviceId, 128, nameof(localDeviceId));
        // Device and user ids go through Guard.Guid, while node and local device ids go through
        // Guard.Identity with a 128 argument.
        _cloudBridgeDeviceId = Guard.Guid(cloudBridgeDeviceId, nameof(cloudBridgeDeviceId));
        _userId = Guard.Guid(userId, nameof(userId));
        _userScopeSha256 = Guard.Sha(userScopeSha256, nameof(userScopeSha256));
        _roleVersion = roleVersion;
    }

    public int BusinessId => _businessId;
    public long? BranchId => _branchId;
    public string NodeId => _nodeId;
    public string LocalDeviceId => _localDeviceId;
    public string CloudBridgeDeviceId => _cloudBridgeDeviceId;
    public string UserId => _userId;
    public string UserScopeSha256 => _userScopeSha256;
    public int RoleVersion => _roleVersion;
}

/// <summary>One canonical aggregate claim inside a bundle.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosAggregateOverlayCanonicalClaimV1
{
    private readonly string _aggregateType;
    private readonly string _aggregateId;
    private readonly long _previousAggregateVersion;
    private readonly long _resultingAggregateVersion;
    private readonly int _claimOrdinal;
    private readonly int _bundleSize;
    private readonly string _kernelResultSha256;
    private readonly string _canonicalAckSha256;
    private readonly string _requiredReadBaseBundleType;
    private readonly long _minimumReadBaseAggregateVersion;

    [JsonConstructor]
    public PosAggregateOverlayCanonicalClaimV1(
        string aggregateType,
        string aggregateId,
        long previousAggregateVersion,
        long resultingAggregateVersion,
        int claimOrdinal,
        int bundleSize,
        string kernelResultSha256,
        string canonicalAckSha256,
        string requiredReadBaseBundleType,
        long minimumReadBaseAggregateVersion)
    {
        // Each claim is a single step: previous 4 requires resulting 5 and a minimum read-base
        // version of 5. The ordinal must satisfy 0 <= ordinal < bundleSize, and bundleSize must be
        // between 1 and 32. Previous 0 is allowed and gives resulting 1.
        if (previousAggregateVersion < 0 || resultingAggregateVersion != previousAggregateVersion + 1 ||
            claimOrdinal < 0 || bundleSize is <= 0 or > 32 || claimOrdinal >= bundleSize ||
            minimumReadBaseAggregateVersion != resultingAggregateVersion)
            throw new ArgumentException("The canonical inclusion claim is invalid.");
        _aggregateType = Guard.AggregateType(aggregateType);
        _aggregateId = Guard.Guid(aggregateId, nameof(aggregateId));
        _previousAggregateVersion = previousAggregateVersion;
        _resultingAggregateVersion = resultingAggregateVersion;
        _claimOrdinal = claimOrdinal;
        _bundleSize = bundleSize;
        _kernelResultSha256 = Guard.Sha(kernelResultSha256, nameof(kernelResultSha256));
        _canonicalAckSha256 = Guard.Sha(canonicalAckSha256, nameof(canonicalAckSha256));
        // This reads the AggregateType property, which returns _aggregateType. That field is
        // assigned a few lines above, so this line must stay after that assignment.
        _requiredReadBaseBundleType = Guard.ReadBaseBundleType(AggregateType, requiredReadBaseBundleType);
        _minimumReadBaseAggregateVersion = minimumReadBaseAggregateVersion;
    }

    public string AggregateType => _aggregateType;
    public string AggregateId => _aggregateId;
    public long PreviousAggregateVersion => _previousAggregateVersion;
    public long ResultingAggregateVersion => _resultingAggregateVersion;
    public int ClaimOrdinal => _claimOrdinal;
    public int BundleSize => _bundleSize;
    public string KernelResultSha256 => _kernelResultSha256;
    public string CanonicalAckSha256 => _canonicalAckSha256;
    public string RequiredReadBaseBundleType => _requiredReadBaseBundleType;
    public long MinimumReadBaseAggregateVersion => _minimumReadBaseAggregateVersion;
}

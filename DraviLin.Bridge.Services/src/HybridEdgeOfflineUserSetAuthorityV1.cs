using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

/// <summary>
/// One user's entry in the verified offline user set of a POS bootstrap bundle. It is in force from
/// CapturedAtUtc until ValidUntilUtc, the earlier of the set's own expiry and the bundle's stale limit.
/// </summary>
internal sealed record HybridEdgeOfflineUserSetAuthorityV1(
    PosOfflineUserPrincipalV1 Principal,
    DateTimeOffset CapturedAtUtc,
    DateTimeOffset ValidUntilUtc,
    string RosterVersionSha256,
    string BundleSnapshotVersion);

/*
 * Holds one scope as an immutable positional record of business, user, node, device, token, lease,
 * revision and profile values, compared by value across every member.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Security;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// BranchId alone is optional and defaults to null when omitted.
/// </summary>
internal sealed record HybridEdgeFullOfflineShiftAuthorityPrincipalScopeV1(
    int BusinessId,
    Guid UserId,
    string NodeId,
    string LocalDeviceId,
    Guid CloudBridgeDeviceId,
    Guid BridgeTokenId,
    Guid ParentPrincipalLeaseId,
    int RoleVersion,
    long DeviceSessionRevision,
    long RuntimePolicyRevision,
    string FullOfflineProfileId,
    string FullOfflineProfileTupleSha256,
    int? BranchId = null);

using System.Net.Http.Headers;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Wire binding of the reconciliation snapshot requests: the bridge and principal credentials as
/// headers, and canonical JSON bodies naming the bridge device and the local authority (prepare) or
/// the exact pinned generation (bundle acquire). The cloud answers with a descriptor bound to these
/// same facts, which the client checks.
/// </summary>
internal static class HybridEdgeBranchReconciliationCloudSnapshotBindingV1
{
    internal const int ContractVersion = 1;

    /// <summary>
    /// The managed-LAN session header is not added here; the pinned bundle request adds it itself.
    /// </summary>
    internal static void AddHeaders(HttpRequestMessage request, HybridEdgeBundleAcquisitionRequest acquisition)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(acquisition);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.TryAddWithoutValidation(HybridEdgeTransportHeaders.BridgeDeviceToken, acquisition.DeviceToken);
        request.Headers.TryAddWithoutValidation(HybridEdgeTransportHeaders.LocalDeviceId, acquisition.LocalDeviceId);
        request.Headers.TryAddWithoutValidation(HybridEdgeTransportHeaders.PrincipalLease, acquisition.PrincipalLease);
    }

    /// <summary>
    /// Prepare body: the bridge device and the local authority epoch and state digest the snapshot
    /// must be built from.
    /// </summary>
    internal static HttpContent CreateJsonContent(HybridEdgeBranchAuthorityStateV1 localAuthority, Guid bridgeDeviceId)
    {
        ArgumentNullException.ThrowIfNull(localAuthority);
        return CreateContent(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("bridgeDeviceId", bridgeDeviceId.ToString("D"));
            if (localAuthority.BranchId is { } branchId)
            {
                writer.WriteNumber("branchId", branchId);
            }
            else
            {
                writer.WriteNull("branchId");
            }
            writer.WriteNumber("businessId", localAuthority.BusinessId);
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WriteNumber("sourceBridgeAuthorityEpoch", localAuthority.AuthorityEpoch);
            writer.WriteString("sourceBridgeStateDigestSha256", localAuthority.StateDigestSha256);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Acquire body: the bridge device and the exact generation the descriptor pinned.
    /// </summary>
    internal static HttpContent CreateBundleRequestContent(
        HybridEdgeBranchReconciliationBundleGenerationV1 expected,
        Guid bridgeDeviceId)
    {
        ArgumentNullException.ThrowIfNull(expected);
        return CreateContent(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("bridgeDeviceId", bridgeDeviceId.ToString("D"));
            writer.WritePropertyName("bundle");
            expected.WriteCanonical(writer);
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WriteEndObject();
        });
    }

    private static HttpContent CreateContent(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            write(writer);
        }

        var content = new ByteArrayContent(CanonicalJsonV1.CanonicalizeToUtf8(stream.ToArray()));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        return content;
    }
}

using System.Buffers;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    private static bool IsEdgeBundleLoopbackRemoteAddress(IPAddress remoteAddress)
    {
        if (remoteAddress is null)
        {
            return false;
        }

        // IPv4 loopback reached through a dual-stack socket arrives as an IPv4-mapped IPv6
        // address, which IsLoopback alone does not match.
        return IPAddress.IsLoopback(remoteAddress) ||
               (remoteAddress.IsIPv4MappedToIPv6 &&
                IPAddress.IsLoopback(remoteAddress.MapToIPv4()));
    }

    private static async Task<bool> TryRejectAmbiguousSecurityHeadersAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        CancellationToken cancellationToken)
    {
        // Any security-sensitive header sent more than once is rejected, so no single value is
        // picked from the copies.
        if (!request.DuplicateHeaderNames.Overlaps(SecuritySensitiveHeaderNames))
        {
            return false;
        }

        await WriteResponseAsync(
                stream,
                400,
                "Bad Request",
                JsonSerializer.Serialize(new { error = "ambiguous_security_header" }, JsonOptions),
                cancellationToken)
            .ConfigureAwait(false);
        return true;
    }

    private static bool TryReadCanonicalOrderHeadRefreshTargets(
        IReadOnlyDictionary<string, string> headers,
        LocalNodeDeviceLeaseValidationResult? lease,
        out IReadOnlyList<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1> targets)
    {
        // Set before any return so callers always get a non-null list; an absent header succeeds
        // with no targets.
        targets = Array.Empty<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>();
        if (!headers.TryGetValue(CanonicalOrderHeadTargetsHeader, out var rawTargets))
        {
            return true;
        }
        // A present but empty header, an oversized one, or a lease without a positive business id
        // and a node id rejects the request instead of being treated as absent.
        if (rawTargets.Length is < 1 or > MaximumCanonicalOrderHeadTargetsHeaderCharacters ||
            lease?.BusinessId is not > 0 ||
            string.IsNullOrWhiteSpace(lease.NodeId))
        {
            return false;
        }

        var encodedIds = rawTargets.Split(',');
        if (encodedIds.Length is < 1 or > MaximumCanonicalOrderHeadTargetsPerRequest)
        {
            return false;
        }

        var identities = new HashSet<string>(StringComparer.Ordinal);
        var parsed = new List<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>(encodedIds.Length);
        foreach (var encodedId in encodedIds)
        {
            // Each id must round-trip exactly through the "D" format, so only the lowercase
            // hyphenated form is accepted; braces, uppercase or stray spaces around commas fail
            // the whole header.
            if (!Guid.TryParseExact(encodedId, "D", out var orderId) ||
                orderId == Guid.Empty ||
                !string.Equals(encodedId, orderId.ToString("D"), StringComparison.Ordinal))
            {
                return false;
            }

            // Repeated ids are dropped silently rather than rejected, so "a,a" yields one target.
            if (identities.Add(encodedId))
            {
                parsed.Add(new HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1(
                    lease.BusinessId!.Value,
                    lease.NodeId,
                    encodedId));
            }
        }

        targets = parsed;
        return true;
    }

    private static bool TryReadCanonicalOrderHeadRefreshRecovery(
        IReadOnlyDictionary<string, string> headers,
        LocalNodeDeviceLeaseValidationResult? lease,
        out HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1? recoveryScope)
    {
        recoveryScope = null;
        if (!headers.TryGetValue(CanonicalOrderHeadRecoveryHeader, out var value))
        {
            return true;
        }
        // Only the exact value "1" enables recovery; any other value is a failure, not an opt-out.
        if (!string.Equals(value, "1", StringComparison.Ordinal) ||
            lease?.BusinessId is not > 0 ||
            string.IsNullOrWhiteSpace(lease.NodeId))
        {
            return false;
        }

        recoveryScope = new HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1(
            lease.BusinessId.Value,
            lease.NodeId);
        return true;
    }

    private async Task HandleEdgeBundleAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken)
    {
        // The linked source cancels on either the caller's token or the bundle timeout, so the
        // catch below can tell which one fired.
        using var requestDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        requestDeadline.CancelAfter(HybridEdgeBundleRequestExecutionPolicy.TotalRequestTimeout);
        try
        {
            await HandleEdgeBundleWithinDeadlineAsync(stream, request, lease, requestDeadline.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (
            !cancellationToken.IsCancellationRequested &&
            requestDeadline.IsCancellationRequested)
        {
            _logger.LogWarning(
                "Hybrid edge bundle request exceeded its bounded execution window.");
            await WriteEdgeBundleErrorAsync(
                    stream,
                    503,
                    "Service Unavailable",
                    "edge_bundle_request_deadline_exceeded",
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }
}

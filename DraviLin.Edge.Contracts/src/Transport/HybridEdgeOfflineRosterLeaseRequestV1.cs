/*
 * Checks that an offline roster request lists one to four distinct local device ids that are
 * already normalized.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// A valid roster holds one to four distinct, already-normalized local device ids.
/// </summary>
public sealed record HybridEdgeOfflineRosterLeaseRequestV1(string[] LocalDeviceIds)
{
    public string[] LocalDeviceIds { get; init; } = LocalDeviceIds;

    public static bool IsValid(HybridEdgeOfflineRosterLeaseRequestV1? request)
    {
        var devices = request?.LocalDeviceIds;
        // A null request, a null array, an empty array or more than four ids returns false.
        if (devices is not { Length: > 0 and <= 4 })
        {
            return false;
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // All stops at the first failing id. An id that normalization would change is rejected,
        // and seen.Add returns false on an ordinal repeat.
        return devices.All(
            device => device is not null &&
            HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(device, out var normalized) &&
            string.Equals(device, normalized, StringComparison.Ordinal) &&
            seen.Add(device));
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Process-local rejected-principal memory for roster-hint confirmation. It is not persisted:
/// a restarted bridge has no proven rejection until the cloud returns one again (fail open).
/// </summary>
public sealed class HybridEdgeBundlePrincipalLeaseRejections
{
    private readonly Action<Guid>? _rosterPrincipalRefused;
    private readonly object _gate = new();
    /// <summary>
    /// Ordinal comparison means device ids differing only in case are separate entries.
    /// </summary>
    private readonly HashSet<string> _deviceIds = new(StringComparer.Ordinal);

    public HybridEdgeBundlePrincipalLeaseRejections()
    {
    }

    internal HybridEdgeBundlePrincipalLeaseRejections(Action<Guid>? rosterPrincipalRefused)
    {
        _rosterPrincipalRefused = rosterPrincipalRefused;
    }

    internal void NoteRosterPrincipalRejected(string principalLeaseToken)
    {
        Action<Guid>? rejected = _rosterPrincipalRefused;
        // The observer runs only when one was supplied and the token parses to a non-empty
        // principal. Any other token is dropped without notice.
        if (rejected is null ||
            !HybridEdgePrincipalLeaseLocatorParser.TryReadCloudLifetime(
                principalLeaseToken,
                out Guid principalId,
                out _,
                out _) ||
            principalId == Guid.Empty)
        {
            return;
        }

        try
        {
            rejected(principalId);
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
        {
            // The roster hint is advisory; a fault in the observer must never
            // roll back the cloud's authoritative rejection.
        }
    }

    internal void MarkRejected(string localDeviceId)
    {
        // Blank ids are ignored, so they never take a slot toward the cap.
        if (string.IsNullOrWhiteSpace(localDeviceId))
        {
            return;
        }

        lock (_gate)
        {
            // At 64 entries the whole set is cleared rather than evicting one entry, so all
            // earlier refusals are forgotten at once. This happens even when the incoming id is
            // already present, leaving only that id.
            if (_deviceIds.Count >= 64)
            {
                _deviceIds.Clear();
            }

            _deviceIds.Add(localDeviceId);
        }
    }

    internal void MarkAccepted(string localDeviceId)
    {
        if (string.IsNullOrWhiteSpace(localDeviceId))
        {
            return;
        }

        lock (_gate)
        {
            _deviceIds.Remove(localDeviceId);
        }
    }

    internal IReadOnlyList<string> ReadRejectedDeviceIds()
    {
        lock (_gate)
        {
            // Copying under the lock gives callers a snapshot they can enumerate while other
            // threads mark or clear ids.
            return _deviceIds.ToArray();
        }
    }
}

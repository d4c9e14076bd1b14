using System.Collections.Generic;
using System.Data.Common;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Retains full verified protected workflow evidence without per-request parsing or database work. Callers must bind a hash
/// to immutable source evidence; the current signed, time-checked authority supplies freshness and native scope.
/// </summary>
internal sealed class HybridEdgeVerifiedEvidenceReadCache<T>
    where T : class
{
    private const int MaximumGroups = 8192; // Scopes, not items: preserves locality while keeping the scan cost bounded.

    private const int MaximumGroupEntries = 4096;

    private const long MinimumIdleBeforeEvictionMs = 120_000; // Keep a fresh boundary, coordinator, and hot workflow behind one burst.

    private readonly int _maximumBytes;

    private readonly string _hitPhase;

    private readonly string _fullPhase;

    private readonly object _gate = new();

    private readonly Dictionary<Scope, Group> _groups = new();

    private readonly LinkedList<Scope> _recency = new();

    private int _bytes;

    internal HybridEdgeVerifiedEvidenceReadCache(string name, int maximumBytes = 16 * 1024 * 1024)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumBytes);
        _hitPhase = "evidence." + name + "-hit";
        _fullPhase = "evidence." + name + "-full";
        _maximumBytes = maximumBytes;
    }

    internal static Scope CreateScope(int businessId, string nodeId, string aggregateType, string aggregateId)
    {
        // The cache key carries the current Windows user SID, so evidence cached for one user
        // never serves another user on the same business and node. Off Windows the process's own
        // user account plays the SID's part.
        string? sid;
        if (OperatingSystem.IsWindows())
        {
            using var identity = WindowsIdentity.GetCurrent();
            sid = identity.User?.Value;
        }
        else
        {
            sid = Environment.UserName is { Length: > 0 } user ? "user:" + user : null;
        }

        // Interactive Windows is the production evidence owner. Hosts without a user SID must not substitute an empty
        // user key.
        return sid is not null
            ? new Scope(sid, businessId, nodeId, aggregateType, aggregateId)
            : throw new CryptographicException("Windows identity is unavailable.");
    }

    internal bool TryGet(Key key, out T value)
    {
        T? found = null;
        lock (_gate)
        {
            if (_groups.TryGetValue(key.Scope, out var group)
                && group.Entries.TryGetValue(key.OperationId, out var entry)
                && entry.EvidenceSha256 == key.EvidenceSha256)
            {
                // Recency and idle time move on every hit, so reads protect a scope from eviction
                // just as writes do.
                Touch(group, Environment.TickCount64);
                found = entry.Value;
            }
        }

        // The phase is recorded outside the lock so the hook never runs while the gate is held.
        if (found is not null)
        {
            value = found;
            LocalNodeRequestPhases.Current?.Add(_hitPhase, 0d);
            return true;
        }

        value = default!;
        return false;
    }

    internal void Remember(Key key, T value, int evidenceBytes)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Charges a fixed 1024 bytes per entry plus four per evidence byte, so 500 evidence bytes
        // costs 3024; long arithmetic keeps a large count from wrapping before the check.
        long itemBytes = 1024L + (4L * evidenceBytes);
        // An entry larger than the whole budget, or with a non-positive cost from a negative
        // count, is never cached.
        if (itemBytes <= 0 || itemBytes > _maximumBytes) return;

        bool full = false;
        lock (_gate)
        {
            // TickCount64 is monotonic, so idle age is unaffected by changes to the wall clock.
            var now = Environment.TickCount64;
            if (!_groups.TryGetValue(key.Scope, out var group))
            {
                group = new Group(_recency.AddLast(key.Scope));
                _groups.Add(key.Scope, group);
            }
            Touch(group, now);

            // Replacing an operation first releases its old charge, so the budget check below sees
            // only the new size.
            if (group.Entries.TryGetValue(key.OperationId, out var old))
            {
                group.Entries.Remove(key.OperationId);
                group.Bytes -= old.Bytes;
                _bytes -= old.Bytes;
            }

            // Evicts least-recent scopes only while over budget, never the scope being written,
            // and only once idle for at least two minutes, so a burst of new scopes cannot push
            // out one still in use.
            while (_recency.First is { } candidate
                && !ReferenceEquals(candidate, group.Position)
                && (_bytes + itemBytes > _maximumBytes || _groups.Count > MaximumGroups)
                && now - _groups[candidate.Value].LastUsedTick >= MinimumIdleBeforeEvictionMs)
            {
                RemoveGroup(candidate.Value);
            }

            // Eviction may stop early on a recently used head, so the limits are checked again; an
            // over-limit write is dropped and reported rather than overshooting the byte or group
            // budget.
            if (group.Entries.Count >= MaximumGroupEntries
                || _bytes + itemBytes > _maximumBytes
                || _groups.Count > MaximumGroups)
            {
                // A group made just for this write would stay behind with no entries; removing it
                // keeps the group count equal to the scopes that hold data.
                if (group.Entries.Count == 0) RemoveGroup(key.Scope);
                full = true;
            }
            else
            {
                group.Entries.Add(key.OperationId, new Entry(key.EvidenceSha256, value, (int)itemBytes));
                group.Bytes += (int)itemBytes;
                _bytes += (int)itemBytes;
            }
        }

        if (full) LocalNodeRequestPhases.Current?.Add(_fullPhase, 0d);
    }

    private void Touch(Group group, long now)
    {
        group.LastUsedTick = now;
        // Re-linking the same node keeps the Group's stored Position valid, so later removal needs
        // no search.
        _recency.Remove(group.Position);
        _recency.AddLast(group.Position);
    }

    private void RemoveGroup(Scope scope)
    {
        var group = _groups[scope];
        _bytes -= group.Bytes;
        _recency.Remove(group.Position);
        _groups.Remove(scope);
    }

    /// <summary>A verified authority is evidence holder + immutable native scope; identifier strings remain untrusted input.</summary>
    internal sealed record Scope(
        string UserSid,
        int BusinessId,
        string NodeId,
        string AggregateType,
        string AggregateId);

    /// <summary>Routing validates external IDs; the digest supplies 256 bits of entropy instead of a striping collision bound.</summary>
    internal sealed record Key(Scope Scope, string OperationId, string EvidenceSha256);

    private sealed record Entry(string EvidenceSha256, T Value, int Bytes);

    private sealed class Group(LinkedListNode<Scope> position)
    {
        internal readonly LinkedListNode<Scope> Position = position;

        internal readonly Dictionary<string, Entry> Entries = new(StringComparer.Ordinal);

        internal int Bytes;

        internal long LastUsedTick;
    }
}

/// <summary>Frames exact SQLite cell inventories without synthesising affinity between a stored integer and its text rendering.</summary>
internal static class HybridEdgeSqlEvidenceFingerprint
{
    internal static (string Sha256, int Bytes) Create(
        SqliteDataReader reader, string domain, params string[] bindings)
        => Create(Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue), domain, bindings);

    internal static (string Sha256, int Bytes) Create(
        IEnumerable<object> values, string domain, params string[] bindings)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        int bytes = 0;
        Append(hash, domain, ref bytes);
        foreach (var binding in bindings) Append(hash, binding, ref bytes);
        // Hashing the binding count after the bindings separates the bindings from the row values,
        // so a binding cannot pass as the first cell or the reverse.
        Append(hash, (long)bindings.Length, ref bytes);
        foreach (var value in values) Append(hash, value, ref bytes);
        return (Convert.ToHexString(hash.GetHashAndReset()), bytes);
    }

    private static void Append(IncrementalHash hash, object value, ref int bytes)
    {
        Span<byte> header = stackalloc byte[9];
        switch (value)
        {
            // Each value starts with a type tag: integer 5 and text "5" hash differently, and a
            // null is never confused with empty text or an empty blob.
            case DBNull:
                header[0] = 0;
                hash.AppendData(header[..1]);
                bytes++;
                break;
            case long integer:
                header[0] = 1;
                System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(header[1..], integer);
                hash.AppendData(header);
                bytes += header.Length;
                break;
            // An int is widened and hashed as a long, so the same number hashes alike whichever of
            // the two types the caller passes.
            case int smallInteger:
                Append(hash, (long)smallInteger, ref bytes);
                break;
            case string text:
                var textBytes = Encoding.UTF8.GetBytes(text);
                // Text is written with its UTF-8 byte count ahead of it, so "ab","c" and "a","bc"
                // give different digests; the encoded copy is zeroed after use.
                try { AppendBytes(hash, 2, textBytes, ref bytes); }
                finally { CryptographicOperations.ZeroMemory(textBytes); }
                break;
            case byte[] blob:
                AppendBytes(hash, 3, blob, ref bytes);
                break;
            // Any other type, including double, is rejected rather than rendered as text, so a
            // value cannot be reached through a second encoding.
            default:
                throw new InvalidDataException("The protected evidence SQLite value type is invalid.");
        }
    }

    private static void AppendBytes(IncrementalHash hash, byte kind, ReadOnlySpan<byte> value, ref int bytes)
    {
        Span<byte> header = stackalloc byte[5];
        header[0] = kind;
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header[1..], value.Length);
        hash.AppendData(header);
        hash.AppendData(value);
        // The byte total feeds the cache's cost; checked arithmetic throws on overflow instead of
        // wrapping to a small or negative size.
        bytes = checked(bytes + header.Length + value.Length);
    }
}

/// <summary>
/// Selects the exact signed LAN coordinator authority already trusted by Edge's existing client-check model. The configured
/// value is only a selector; declaration, signature, business, native device, node, and client expiry must all bind together.
/// </summary>
internal sealed class HybridEdgeVerifiedLeaderResolver
{
    private readonly HybridEdgeManagedLanGatewayEvidenceStore _evidence;

    private readonly HybridEdgeWriterAuthorityEvidenceStore? _writerEvidence;

    public HybridEdgeVerifiedLeaderResolver(
        HybridEdgeManagedLanGatewayEvidenceStore evidenceStore,
        HybridEdgeWriterAuthorityEvidenceStore? writerEvidenceStore = null)
    {
        _evidence = evidenceStore;
        _writerEvidence = writerEvidenceStore;
    }

    internal bool TryResolve(
        Configuration configuration,
        DateTimeOffset trustedNowUtc,
        out DraviLin.Edge.Contracts.Transport.HybridEdgeWriterIdentityV1? leader)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        leader = null;
        // Needs a non-default UTC instant and a full local identity; a default time, a non-zero
        // offset, an empty device id or a blank node id never resolves a leader.
        if (trustedNowUtc == default
            || trustedNowUtc.Offset != TimeSpan.Zero
            || configuration.BusinessId is not > 0
            || configuration.DeviceId is not { } deviceId || deviceId == Guid.Empty
            || string.IsNullOrWhiteSpace(configuration.LocalNode?.NodeId)) return false;

        // Core-owned journal evidence is the durable authority when present; it never re-authorises from Edge's
        // optional LAN-manager snapshot.
        if (_writerEvidence?.HasCoreAuthority == true)
        {
            // When core authority is present, a missing or stale snapshot fails here and never
            // falls back to the LAN snapshot below.
            var coreAuthority = _writerEvidence.GetSnapshot();
            if (coreAuthority is null || !coreAuthority.Identity.IsCurrent(trustedNowUtc)
                || coreAuthority.Identity.BusinessId != configuration.BusinessId
                || coreAuthority.Identity.BridgeDeviceId != deviceId
                || !string.Equals(coreAuthority.Identity.NodeId, configuration.LocalNode.NodeId, StringComparison.Ordinal))
                return false;
            leader = coreAuthority.Identity;
            return true;
        }

        var verified = _evidence.GetSnapshot();
        var verifiedLeader = verified.Leader;
        // The LAN path needs the server to allow LAN, a verified signature, a current clock window
        // and an ordinal match on business, device and node together; any one mismatch gives no
        // leader.
        if (!verified.ServerAllowsLan
            || !verified.LeaderSignatureVerified
            || verifiedLeader is null
            || !HybridEdgeManagedLanClientClockPolicyV1.IsCurrent(verifiedLeader, trustedNowUtc)
            || verifiedLeader.BusinessId != configuration.BusinessId
            || verifiedLeader.BridgeDeviceId != deviceId
            || !string.Equals(verifiedLeader.NodeId, configuration.LocalNode.NodeId, StringComparison.Ordinal))
            return false;

        // Core admission binds its own typed writer-identity value, copied only after the verified snapshot has matched.
        leader = new DraviLin.Edge.Contracts.Transport.HybridEdgeWriterIdentityV1(
            verifiedLeader.BusinessId,
            verifiedLeader.BridgeDeviceId,
            verifiedLeader.NodeId,
            verifiedLeader.FencingEpoch,
            verifiedLeader.IssuedAtUtc,
            verifiedLeader.ExpiresAtUtc);
        return true;
    }
}

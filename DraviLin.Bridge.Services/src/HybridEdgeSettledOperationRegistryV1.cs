/*
 * Keeps an in-memory, size-capped map from operation id to a settled-operation proof (response
 * hash, UTC ack time, command type), keyed with ordinal string comparison. RecordNonCanonical
 * stores only well-formed input, and SelectJson turns the entries acked before a cutoff into a
 * JSON array of id and hash pairs. The two activation flags call the configuration delegate on
 * every read, so a change in configuration shows up without rebuilding the registry.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeSettledOperationRegistryV1
{
    /// <summary>
    /// Once this many ids are stored, new ids are dropped, but ids already present can still be
    /// overwritten.
    /// </summary>
    internal const int MaximumOperations = 50_000;
    private readonly Func<Configuration>? _configuration;
    private readonly ConcurrentDictionary<string, HybridEdgeSettledOperationV1> _operations = new(StringComparer.Ordinal);

    internal HybridEdgeSettledOperationRegistryV1(Func<Configuration>? configuration = null)
    {
        _configuration = configuration;
    }
    internal int Count => _operations.Count;

    internal bool IsActive
    {
        get
        {
            if (_configuration is null)
            {
                return false;
            }

            // Without a delegate both flags stay false, so the registry reports itself inactive.
            var configuration = _configuration();
            return configuration.HybridEdge is
            {
                SettledOperationReadExclusion: true
            } && HybridEdgeSimpleTrustPolicy.IsActiveFor(configuration);
        }
    }

    internal bool IsInventoryWalkActive
    {
        get
        {
            if (_configuration is null)
            {
                return false;
            }

            var configuration = _configuration();
            // Needs both exclusion flags plus the trust policy, so it can only be true when
            // IsActive is also true.
            return configuration.HybridEdge is
                {
                    SettledInventoryWalkExclusion: true,
                    SettledOperationReadExclusion: true,
                } &&
                HybridEdgeSimpleTrustPolicy.IsActiveFor(configuration);
        }
    }

    internal void RecordNonCanonical(
        string operationId,
        string responseSha256,
        DateTimeOffset ackedAtUtc,
        string commandType)
    {
        // Bad input is ignored without an exception, and a default (zero) timestamp counts as
        // missing.
        if (!IsOperationId(operationId)
            || !IsSha256(responseSha256)
            || string.IsNullOrWhiteSpace(commandType)
            || ackedAtUtc == default)
        {
            return;
        }

        if (_operations.Count >= MaximumOperations && !_operations.ContainsKey(operationId))
        {
            return;
        }

        // Recording the same id again replaces the earlier proof, and the time is stored with a
        // zero offset.
        _operations[operationId] = new HybridEdgeSettledOperationV1(
            operationId,
            responseSha256,
            ackedAtUtc.ToUniversalTime(),
            commandType);
    }

    internal bool Contains(string operationId) => _operations.ContainsKey(operationId);

    internal string? SelectJson(
        DateTimeOffset ackedBeforeUtc,
        Func<HybridEdgeSettledOperationV1, bool>? include = null)
    {
        if (_operations.IsEmpty)
        {
            return null;
        }

        // The cutoff is strict: with entries acked at 10:00 and 10:05 and a cutoff of 10:05, only
        // the first is kept. Sorting by id makes the output the same for the same contents.
        var proofs = _operations.Values
            .Where(value => value.AckedAtUtc < ackedBeforeUtc && (include is null || include(value)))
            .OrderBy(value => value.OperationId, StringComparer.Ordinal)
            .Select(value => new
            {
                value.OperationId,
                value.ResponseSha256,
            })
            .ToArray();
        // Returns null rather than an empty array when the map is empty or nothing matches.
        return proofs.Length == 0
            ? null
            : JsonSerializer.Serialize(proofs);
    }

    private static bool IsOperationId(string? value)
    {
        // The round-trip comparison accepts only lowercase hyphenated text, so an uppercase GUID
        // fails because ToString("D") gives lowercase.
        return value is { Length: 36 }
            && Guid.TryParseExact(value, "D", out var parsed)
            && parsed != Guid.Empty
            && string.Equals(parsed.ToString("D"), value, StringComparison.Ordinal);
    }

    private static bool IsSha256(string? value)
    {
        // Only lowercase hex is accepted, so uppercase digests are rejected.
        return value is { Length: 64 }
            && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    }
}

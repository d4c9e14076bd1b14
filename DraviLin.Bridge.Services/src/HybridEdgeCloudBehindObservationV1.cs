/*
 * Watches floor bundle payloads of three bundle types, pulls each order's stable sync id and
 * highest version out of the JSON, and compares these with the locally held copy facts from the
 * store, signalling orders whose bundle version is ahead. Observe is the fire-and-forget entry: it
 * filters by type and payload digest, allows one background run per bundle type, and records the
 * digest once a run is not skipped. ObserveAsync checks wiring and business and node scope, caps
 * the store lookup at MaximumOrders keys, and counts held, candidate and marked orders.
 * ReadOrderVersions and its helpers walk the JSON tolerantly, ignoring entries without a nonempty
 * GUID id and a positive integer version.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Observes floor/order payloads for orders whose bundle version is ahead of
/// the locally held copy and signals them as Cloud-behind candidates.
/// </summary>
internal sealed class HybridEdgeCloudBehindFloorObserverV1 {
    /// <summary>
    /// Cap on keys sent to the store per observation, taken in dictionary enumeration order; ids
    /// past it are still counted in the result's Orders.
    /// </summary>
    internal const int MaximumOrders = 200;
    /// <summary>
    /// Matched ordinally against a response's requestKey after any query string is cut off.
    /// </summary>
    private const string TableBoardRequestKey = "GET /api/v1/tables/board";

    /// <summary>
    /// Strict parsing, so a payload with trailing commas or comments fails and yields no versions.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new() {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 128,
    };

    /// <summary>
    /// Read on every call, so a null result means the marks are not wired yet and the work is
    /// skipped.
    /// </summary>
    private readonly Func<HybridEdgeCloudBehindOrderMarksV1?> _marks;
    private readonly Func<LocalCurrentOrderStore?> _store;
    private readonly ConfigurationService _configuration;
    private readonly ILogger _logger;
    /// <summary>
    /// Digest of the last payload per bundle type and business whose run was not skipped; a
    /// repeated digest is not observed again.
    /// </summary>
    private readonly ConcurrentDictionary<(string Type, long BusinessId), string>
        _lastPayloads = new();
    /// <summary>
    /// Bundle types with a run in flight, keyed by type only, so a payload of the same type for
    /// another business is dropped while one runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _running =
        new(StringComparer.Ordinal);
    private int _observationsStarted;

    internal HybridEdgeCloudBehindFloorObserverV1(
        Func<HybridEdgeCloudBehindOrderMarksV1?> marks,
        Func<LocalCurrentOrderStore?> store,
        ConfigurationService configuration,
        ILogger? logger = null)
    {
        _marks = marks ?? throw new ArgumentNullException(nameof(marks));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _configuration = configuration
            ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? NullLogger.Instance;
    }

    internal int ObservationsStarted => Volatile.Read(ref _observationsStarted);
    internal int ObservationsRunning => _running.Count;

    internal static bool IsObservedType(string bundleType) => bundleType is
        "pos-floor-v2" or "pos-floor-v3" or "pos-floor-screen-read-v1";

    /// <summary>
    /// Returns at once and logs rather than throws ordinary exceptions; a payload dropped because
    /// its type is already running is not remembered, so the same digest is tried again on a later
    /// call.
    /// </summary>
    internal void Observe(
        string bundleType,
        long businessId,
        EdgeBundleEnvelopeV1 envelope)
    {
        try {
            if (!IsObservedType(bundleType) ||
                envelope is null ||
                _marks() is null) {
                return;
            }
            var digest = envelope.Manifest.PayloadSha256;
            if (_lastPayloads.TryGetValue(
                    (bundleType, businessId),
                    out var previous) &&
                string.Equals(previous, digest, StringComparison.Ordinal)) {
                return;
            }
            // TryAdd fails while a run for this type is in progress, and the payload is dropped,
            // not queued.
            if (!_running.TryAdd(bundleType, 0)) {
                return;
            }
            Interlocked.Increment(ref _observationsStarted);
            _ = Task.Run(async () => {
                try {
                    var payload = envelope.DecodeCanonicalPayloadUtf8();
                    var result = await ObserveAsync(
                        bundleType,
                        businessId,
                        payload,
                        CancellationToken.None).ConfigureAwait(false);
                    // Scope or wiring skips leave the digest unrecorded so the same payload is
                    // retried later; a payload with no versions is still recorded.
                    if (result.Skipped is null) {
                        _lastPayloads[(bundleType, businessId)] = digest;
                    }
                } catch (Exception exception) when (exception is not
                    OutOfMemoryException and
                    not StackOverflowException and
                    not AccessViolationException) {
                    _logger.LogDebug(
                        exception,
                        "Cloud-behind floor observation failed. BundleType={BundleType}",
                        bundleType);
                } finally {
                    // Frees the type's slot even when decoding or the store call throws.
                    _running.TryRemove(bundleType, out _);
                }
            });
        }
        catch (Exception exception) when (exception is not
            OutOfMemoryException and
            not StackOverflowException and
            not AccessViolationException) {
            _logger.LogDebug(
                exception,
                "Cloud-behind floor observation could not start. BundleType={BundleType}",
                bundleType);
        }
    }

    /// <summary>
    /// Reports counts, with Skipped set to "unwired" when marks or store are missing and to "scope"
    /// when the configured business or node does not fit.
    /// </summary>
    internal async Task<HybridEdgeCloudBehindFloorObservationV1> ObserveAsync(
        string bundleType,
        long businessId,
        ReadOnlyMemory<byte> payloadUtf8,
        CancellationToken cancellationToken)
    {
        var marks = _marks();
        var store = _store();
        if (marks is null || store is null) {
            return new(0, 0, 0, 0, "unwired");
        }
        var configuration = _configuration.GetConfiguration();
        // Needs a positive configured business equal to the payload's and a nonempty local node
        // id; for example configured 7 with payload business 8 gives "scope".
        if (configuration.BusinessId is not { } currentBusiness ||
            currentBusiness <= 0 ||
            currentBusiness != businessId ||
            configuration.LocalNode?.NodeId is not { Length: > 0 } nodeId) {
            return new(0, 0, 0, 0, "scope");
        }

        var versions = ReadOrderVersions(bundleType, payloadUtf8);
        if (versions.Count == 0) {
            return new(0, 0, 0, 0);
        }
        // Keys are index-aligned with the facts returned by the store, and the loop below relies
        // on that order.
        var keys = versions.Keys
            .Take(MaximumOrders)
            .Select(id => new LocalCurrentOrderKey(currentBusiness, nodeId, id))
            .ToArray();
        if (versions.Count > MaximumOrders) {
            _logger.LogDebug(
                "Cloud-behind floor observation read the first {Maximum} of {Count} orders. BundleType={BundleType}",
                MaximumOrders,
                versions.Count,
                bundleType);
        }
        var facts = await store.ReadCloudCopyFactsAsync(keys, cancellationToken)
            .ConfigureAwait(false);
        var held = 0;
        var candidates = 0;
        var marked = 0;
        for (var index = 0; index < keys.Length; index++) {
            var fact = facts[index];
            if (!fact.Exists) {
                continue;
            }
            held++;
            // The key's id is the canonical "D" form written by ReadOrder, so it always finds its
            // version.
            var bundleVersion = versions[keys[index].OrderStableSyncId];
            // A candidate needs a valid copy with a bundle version strictly above its logical
            // revision: revision 5 with bundle 6 counts, bundle 5 does not.
            if (fact.Invalidated || bundleVersion <= fact.LogicalRevision) {
                continue;
            }
            candidates++;
            // Signals are awaited one by one, so candidates are marked in key order.
            if (await marks.SignalFloorCandidateAsync(
                    keys[index],
                    bundleVersion,
                    cancellationToken).ConfigureAwait(false) ==
                HybridEdgeCloudBehindFloorOutcomeV1.Marked) {
                marked++;
            }
        }
        if (candidates > 0) {
            _logger.LogDebug(
                "Cloud-behind floor observation. BundleType={BundleType}, Orders={Orders}, Held={Held}, Candidates={Candidates}, Marked={Marked}",
                bundleType,
                versions.Count,
                held,
                candidates,
                marked);
        }
        // Orders is the count of distinct ids read, including any beyond the cap.
        return new(versions.Count, held, candidates, marked);
    }

    /// <summary>
    /// Yields an empty map for an unobserved type, a non-object root or a parse failure; partial
    /// results are cleared when either exception is caught.
    /// </summary>
    internal static IReadOnlyDictionary<string, long> ReadOrderVersions(
        string bundleType,
        ReadOnlyMemory<byte> payloadUtf8)
    {
        var result = new Dictionary<string, long>(StringComparer.Ordinal);
        if (!IsObservedType(bundleType)) {
            return result;
        }
        try {
            using var document = JsonDocument.Parse(payloadUtf8, DocumentOptions);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) {
                return result;
            }
            // The screen-read bundle has its own layout, while both floor versions share
            // ReadFloor.
            if (bundleType == "pos-floor-screen-read-v1") {
                ReadScreenRead(root, result);
            } else {
                ReadFloor(root, result);
            }
        } catch (JsonException) {
            result.Clear();
        } catch (ArgumentException) {
            result.Clear();
        }
        return result;
    }

    /// <summary>
    /// Merges four sources into one map: board open order summaries, board tables, detail open
    /// orders and the targeted order, so an order seen in several places keeps its highest version.
    /// </summary>
    private static void ReadFloor(
        JsonElement root,
        Dictionary<string, long> versions)
    {
        if (TryGet(root, "board", out var board) &&
            TryGet(board, "data", out var boardData)) {
            ReadArray(boardData, "openOrderSummaries", "syncId", "version", versions);
            ReadArray(boardData, "tables", "activeOrderSyncId", "orderVersion", versions);
        }
        if (TryGet(root, "orderDetails", out var details) &&
            TryGet(details, "data", out var detailsData)) {
            ReadArray(detailsData, "openOrders", "syncId", "version", versions);
            if (TryGet(detailsData, "targetedOrder", out var target)) {
                ReadOrder(target, "syncId", "version", versions);
            }
        }
    }

    /// <summary>
    /// Uses only resources whose name is exactly "responses", and within them only table board
    /// responses, reading order versions from body.orders.
    /// </summary>
    private static void ReadScreenRead(
        JsonElement root,
        Dictionary<string, long> versions)
    {
        if (!TryGet(root, "resources", out var resources) ||
            resources.ValueKind != JsonValueKind.Array) {
            return;
        }
        foreach (var resource in resources.EnumerateArray()) {
            if (!TryGetString(resource, "name", out var name) ||
                !string.Equals(name, "responses", StringComparison.Ordinal) ||
                !TryGet(resource, "data", out var data) ||
                !TryGet(data, "responses", out var responses) ||
                responses.ValueKind != JsonValueKind.Array) {
                continue;
            }
            foreach (var response in responses.EnumerateArray()) {
                if (!TryGetString(response, "requestKey", out var requestKey) ||
                    !IsTableBoardRequest(requestKey) ||
                    !TryGet(response, "body", out var body)) {
                    continue;
                }
                ReadArray(body, "orders", "syncId", "version", versions);
            }
        }
    }

    /// <summary>
    /// For example "GET /api/v1/tables/board?page=2" has the path "GET /api/v1/tables/board" and
    /// matches.
    /// </summary>
    private static bool IsTableBoardRequest(string requestKey)
    {
        var query = requestKey.IndexOf('?');
        var path = query < 0 ? requestKey : requestKey[..query];
        return string.Equals(path, TableBoardRequestKey, StringComparison.Ordinal);
    }

    private static void ReadArray(
        JsonElement owner,
        string arrayName,
        string idName,
        string versionName,
        Dictionary<string, long> versions)
    {
        if (!TryGet(owner, arrayName, out var array) ||
            array.ValueKind != JsonValueKind.Array) {
            return;
        }
        foreach (var item in array.EnumerateArray()) {
            ReadOrder(item, idName, versionName, versions);
        }
    }

    private static void ReadOrder(
        JsonElement item,
        string idName,
        string versionName,
        Dictionary<string, long> versions)
    {
        // Skips non-objects, missing or empty ids, ids that are not GUIDs or are the empty GUID,
        // and versions that are not whole numbers fitting a long or are zero or below.
        if (item.ValueKind != JsonValueKind.Object ||
            !TryGetString(item, idName, out var rawId) ||
            !Guid.TryParse(rawId, out var parsed) ||
            parsed == Guid.Empty ||
            !TryGet(item, versionName, out var rawVersion) ||
            rawVersion.ValueKind != JsonValueKind.Number ||
            !rawVersion.TryGetInt64(out var version) ||
            version <= 0) {
            return;
        }
        // Formatting as "D" folds braced or differently cased spellings of one GUID into a single
        // key.
        var id = parsed.ToString("D");
        // Duplicates keep the larger version: 3 then 5 gives 5.
        versions[id] = versions.TryGetValue(id, out var current)
            ? Math.Max(current, version)
            : version;
    }

    /// <summary>
    /// Property names match case-insensitively and the first match wins; a JSON null counts as
    /// absent, and a non-object owner never matches.
    /// </summary>
    private static bool TryGet(
        JsonElement owner,
        string name,
        out JsonElement value)
    {
        if (owner.ValueKind == JsonValueKind.Object) {
            foreach (var property in owner.EnumerateObject()) {
                if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                value = property.Value;
                return value.ValueKind != JsonValueKind.Null;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// An empty string is treated the same as a missing property.
    /// </summary>
    private static bool TryGetString(
        JsonElement owner,
        string name,
        out string value)
    {
        value = string.Empty;
        return TryGet(owner, name, out var raw) &&
            raw.ValueKind == JsonValueKind.String &&
            (value = raw.GetString() ?? string.Empty).Length > 0;
    }
}

/// <summary>
/// Skipped stays null when the observation ran, and only then does Observe record the payload
/// digest.
/// </summary>
internal sealed record HybridEdgeCloudBehindFloorObservationV1(
    int Orders,
    int Held,
    int Candidates,
    int Marked,
    string? Skipped = null);

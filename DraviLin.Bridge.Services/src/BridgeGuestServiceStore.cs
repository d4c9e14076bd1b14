/*
 * Persists guest-service snapshots (floor reservations, customer order history, customer cards)
 * and locally accepted changes that still wait for Cloud (seats, address changes, card changes) as
 * rows of the local_node_metadata key-value table. Snapshot keys are built from a prefix, the
 * business id and the escaped node id. Snapshot reads go through ReadCopyAsync, which turns the
 * row into a parsed value, an unavailable marker, or None, and keeps the last result per snapshot
 * kind, reused while the row's updated_at_utc is unchanged. Seat reads and read-modify-writes are
 * serialized by one semaphore. Address and card changes are written by journal side effects inside
 * the journal's own transaction, then read back per customer and dropped by operation id once
 * handled.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Carries the guest-service snapshots across restarts. They live in the
/// bridge's node-scoped database, keyed by business and node.
///
/// Every read falls back to what was last saved when the outside cannot be
/// reached. What cannot be recovered is recorded as unavailable rather than
/// pretended to be an empty room: an empty floor would claim the restaurant
/// has nothing to seat a party at.
/// </summary>
internal sealed class BridgeGuestServiceStore(
    LocalNodeDatabaseService database,
    TimeProvider timeProvider)
{
    /// <summary>
    /// Each snapshot prefix is followed by business id, a colon and the escaped node id (see Key),
    /// so there is one row per snapshot kind, business and node.
    /// </summary>
    private const string ReservationsKeyPrefix = "guest-service.floor-reservations:";
    private const string SeatsKeyPrefix = "guest-service.reservation-seats:";
    private const string HistoryKeyPrefix = "guest-service.customer-order-history:";
    /// <summary>
    /// Written in place of JSON; ReadCopyAsync compares it ordinally before parsing, so the marker
    /// is never handed to a parser.
    /// </summary>
    private const string UnavailableValue = "unavailable";

    /// <summary>
    /// Web defaults write camelCase property names without indentation; the LIKE pattern in
    /// DropPendingCardAsync depends on that exact "operationId":"..." shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A seat that Cloud refuses must stop hiding the table. The refusal has no
    /// return path, so the memory is bounded in time as well as in number.
    /// </summary>
    internal static readonly TimeSpan SeatedMemory = TimeSpan.FromHours(6);

    /// <summary>
    /// How long a seat that never reaches Cloud may stay pending.
    /// </summary>
    internal static readonly TimeSpan PendingSeatLifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// Serializes every seat read and every seat read-modify-write in this instance, so an update
    /// never starts from state another update is about to overwrite.
    /// </summary>
    private readonly SemaphoreSlim _seatGate = new(1, 1);
    /// <summary>
    /// Guards the single-slot caches; it is held only around the slot read or write, never across a
    /// database await.
    /// </summary>
    private readonly object _cacheGate = new();
    /// <summary>
    /// One slot per snapshot kind, shared by every business and node, which is why a cached entry
    /// must match the key as well as the stored timestamp.
    /// </summary>
    private CachedCopy<HybridEdgeLocalCurrentFloorReservationsResponseV1>? _reservations;
    private CachedCopy<HybridEdgeLocalCurrentCustomerOrderHistoryResponseV1>? _history;

    /// <summary>
    /// Returns the last saved reservations; a row holding another business's response comes back as
    /// None, the same as no row.
    /// </summary>
    internal Task<StoredCopy<HybridEdgeLocalCurrentFloorReservationsResponseV1>> ReadReservationsAsync(
        int businessId, string nodeId, CancellationToken ct) =>
        ReadCopyAsync(
            Key(ReservationsKeyPrefix, businessId, nodeId),
            businessId,
            HybridEdgeLocalCurrentFloorReservationsResponseV1.Parse,
            static response => response.BusinessId,
            () => _reservations,
            value => _reservations = value,
            ct);

    /// <summary>
    /// Stores the response's own UTF-8 JSON as text; ReadReservationsAsync later gives those bytes
    /// back to the same type's Parse.
    /// </summary>
    internal Task RememberReservationsAsync(
        int businessId, string nodeId,
        HybridEdgeLocalCurrentFloorReservationsResponseV1 response, CancellationToken ct) =>
        WriteAsync(
            Key(ReservationsKeyPrefix, businessId, nodeId),
            Encoding.UTF8.GetString(response.ToJsonUtf8()), ct);

    /// <summary>
    /// Replaces any saved reservations with the marker, so the next read reports Unavailable with
    /// this write's timestamp instead of the older snapshot.
    /// </summary>
    internal Task MarkReservationsUnavailableAsync(int businessId, string nodeId, CancellationToken ct) =>
        WriteAsync(Key(ReservationsKeyPrefix, businessId, nodeId), UnavailableValue, ct);

    /// <summary>
    /// Same path as reservations, under the history prefix and its own cache slot.
    /// </summary>
    internal Task<StoredCopy<HybridEdgeLocalCurrentCustomerOrderHistoryResponseV1>> ReadHistoryAsync(
        int businessId, string nodeId, CancellationToken ct) =>
        ReadCopyAsync(
            Key(HistoryKeyPrefix, businessId, nodeId),
            businessId,
            HybridEdgeLocalCurrentCustomerOrderHistoryResponseV1.Parse,
            static response => response.BusinessId,
            () => _history,
            value => _history = value,
            ct);

    internal Task RememberHistoryAsync(
        int businessId, string nodeId,
        HybridEdgeLocalCurrentCustomerOrderHistoryResponseV1 response, CancellationToken ct) =>
        WriteAsync(
            Key(HistoryKeyPrefix, businessId, nodeId),
            Encoding.UTF8.GetString(response.ToJsonUtf8()), ct);

    internal Task MarkHistoryUnavailableAsync(int businessId, string nodeId, CancellationToken ct) =>
        WriteAsync(Key(HistoryKeyPrefix, businessId, nodeId), UnavailableValue, ct);

    /// <summary>
    /// The state is pruned only in the returned value; the stored row keeps expired entries until
    /// the next UpdateSeatsAsync writes its pruned result.
    /// </summary>
    internal async Task<SeatState> ReadSeatsAsync(int businessId, string nodeId, CancellationToken ct)
    {
        await _seatGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var state = await ReadSeatsCoreAsync(businessId, nodeId, ct).ConfigureAwait(false);
            return Prune(state);
        }
        finally
        {
            _seatGate.Release();
        }
    }

    /// <summary>
    /// Returns false and writes nothing when the reservation is already pending, or was seated
    /// within SeatedMemory, so a repeated request cannot queue a second entry.
    /// </summary>
    internal Task<bool> AddPendingSeatAsync(
        int businessId, string nodeId, int reservationId, string userId, CancellationToken ct) =>
        UpdateSeatsAsync(businessId, nodeId, state =>
        {
            if (state.Hides(reservationId)) return null;
            // The new entry starts with zero attempts and is due at once: RequestedAtUtc and
            // NextAttemptAtUtc are the same instant.
            var now = Now();
            return state with
            {
                Pending = [.. state.Pending, new PendingSeat(reservationId, now, userId, 0, now)],
            };
        }, ct);

    /// <summary>
    /// Moves the reservation from pending to seated and replaces any older seated entry for the id,
    /// so each id appears once and its six-hour memory restarts. It returns true even when no
    /// pending entry existed.
    /// </summary>
    internal Task<bool> MarkSeatedAsync(
        int businessId, string nodeId, int reservationId, CancellationToken ct) =>
        UpdateSeatsAsync(businessId, nodeId, state => state with
        {
            Pending = [.. state.Pending.Where(seat => seat.Id != reservationId)],
            Seated = [.. state.Seated.Where(seat => seat.Id != reservationId), new(reservationId, Now())],
        }, ct);

    /// <summary>
    /// Removes only the pending entry; a seated entry for the same id stays. Returns true even when
    /// nothing matched, since the row is still rewritten.
    /// </summary>
    internal Task<bool> DropPendingSeatAsync(
        int businessId, string nodeId, int reservationId, CancellationToken ct) =>
        UpdateSeatsAsync(businessId, nodeId, state => state with
        {
            Pending = [.. state.Pending.Where(seat => seat.Id != reservationId)],
        }, ct);

    /// <summary>
    /// Only the matching pending entry changes: Attempts 2 with next time T becomes Attempts 3 with
    /// nextAttemptAtUtc. An id that is not pending leaves the lists as they are, though the row is
    /// rewritten.
    /// </summary>
    internal Task<bool> PostponePendingSeatAsync(
        int businessId, string nodeId, int reservationId, DateTimeOffset nextAttemptAtUtc, CancellationToken ct) =>
        UpdateSeatsAsync(businessId, nodeId, state => state with
        {
            Pending = [.. state.Pending.Select(seat => seat.Id == reservationId
                ? seat with { Attempts = seat.Attempts + 1, NextAttemptAtUtc = nextAttemptAtUtc }
                : seat)],
        }, ct);

    /// <summary>
    /// Read, prune, change and write all run under the seat gate, so two callers cannot both start
    /// from the same state and lose one change. The delegate returns null to leave the row
    /// untouched, and the method then returns false. Cancellation or a database error propagates
    /// after the gate is released.
    /// </summary>
    private async Task<bool> UpdateSeatsAsync(
        int businessId, string nodeId, Func<SeatState, SeatState?> change, CancellationToken ct)
    {
        await _seatGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Pruning first keeps expired seated ids from blocking AddPendingSeatAsync and keeps
            // them out of the row that is written back.
            var current = Prune(await ReadSeatsCoreAsync(businessId, nodeId, ct).ConfigureAwait(false));
            var next = change(current);
            if (next is null) return false;
            await WriteAsync(
                Key(SeatsKeyPrefix, businessId, nodeId),
                JsonSerializer.Serialize(next, JsonOptions), ct).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _seatGate.Release();
        }
    }

    /// <summary>
    /// A missing row, NULL value or blank text gives the empty state, as does JSON whose lists come
    /// back null, such as "{}"; Hides and Prune would otherwise dereference null lists.
    /// </summary>
    private async Task<SeatState> ReadSeatsCoreAsync(int businessId, string nodeId, CancellationToken ct)
    {
        var (raw, _) = await ReadRawAsync(Key(SeatsKeyPrefix, businessId, nodeId), ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(raw)) return SeatState.Empty;

        try
        {
            var state = JsonSerializer.Deserialize<SeatState>(raw, JsonOptions);
            return state is { Pending: not null, Seated: not null } ? state : SeatState.Empty;
        }
        catch (JsonException)
        {
            // A memory that cannot be read is no memory at all. Treating it as one
            // changes nothing in the restaurant; the floor falls back to plain truth.
            return SeatState.Empty;
        }
    }

    /// <summary>
    /// Drops non-positive ids from both lists and seated entries outside the time window. With now
    /// at 12:00, a seat at 06:30 stays, one at 06:00 goes because its age must be strictly below
    /// SeatedMemory, 12:04 stays, and 12:06 goes as more than five minutes ahead. Pending entries
    /// are not filtered by age here.
    /// </summary>
    private SeatState Prune(SeatState state)
    {
        var now = Now();
        return new SeatState(
            Pending: [.. state.Pending.Where(seat => seat.Id > 0)],
            Seated: [.. state.Seated.Where(seat =>
                seat.Id > 0 &&
                now - seat.AtUtc < SeatedMemory &&
                seat.AtUtc <= now + TimeSpan.FromMinutes(5))]);
    }

    /// <summary>
    /// Returns None when there is no row or no timestamp; that case returns before the cache is
    /// touched. The database is read first because the row's updated_at_utc decides whether the
    /// cached result is still current, so a cache hit saves only the parse.
    /// </summary>
    private async Task<StoredCopy<T>> ReadCopyAsync<T>(
        string key, int businessId, ParseCopy<T> parse,
        Func<T, int> businessOf, Func<CachedCopy<T>?> readCache,
        Action<CachedCopy<T>> writeCache, CancellationToken ct)
        where T : class
    {
        var (raw, storedAt) = await ReadRawAsync(key, ct).ConfigureAwait(false);
        if (raw is null || storedAt is null) return StoredCopy<T>.None;

        // Two readers may miss together and both parse; the last to finish owns the slot, and
        // later reads still compare key and timestamp.
        lock (_cacheGate)
        {
            var cached = readCache();
            // The key check is needed because the slot is shared across businesses and nodes for
            // this snapshot kind.
            if (cached is not null && cached.Key == key && cached.StoredAt == storedAt)
                return cached.Copy;
        }

        // Parsed as UTC; text that does not parse leaves StoredAtUtc null instead of failing the
        // read, while the raw text still serves as the cache stamp.
        DateTimeOffset? storedAtUtc =
            DateTimeOffset.TryParse(
                storedAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
                ? parsed
                : null;

        StoredCopy<T> copy;
        // The unavailable result keeps the write's timestamp, so callers can tell when the
        // snapshot was given up.
        if (string.Equals(raw, UnavailableValue, StringComparison.Ordinal))
        {
            copy = new StoredCopy<T>(Value: null, Unavailable: true, StoredAtUtc: storedAtUtc);
        }
        else
        {
            try
            {
                // Only InvalidDataException from the parser is caught; any other exception
                // propagates. A parsed value for another business yields None.
                var value = parse(Encoding.UTF8.GetBytes(raw));
                copy = businessOf(value) == businessId
                    ? new StoredCopy<T>(value, false, storedAtUtc)
                    : StoredCopy<T>.None;
            }
            catch (InvalidDataException)
            {
                copy = StoredCopy<T>.None;
            }
        }

        lock (_cacheGate)
        {
            // Every parsed outcome is cached, None and Unavailable included, so a bad row is not
            // parsed again until it is rewritten.
            writeCache(new CachedCopy<T>(key, storedAt, copy));
        }

        return copy;
    }

    /// <summary>
    /// Opens a fresh connection per call. No row gives (null, null); each column maps NULL to null
    /// on its own, so a value with a NULL timestamp still reaches ReadCopyAsync as None.
    /// </summary>
    private async Task<(string? Raw, string? StoredAt)> ReadRawAsync(
        string key, CancellationToken ct)
    {
        await using var connection = await database.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT value, updated_at_utc FROM local_node_metadata WHERE key = $key;";
        command.Parameters.AddWithValue("$key", key);
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false)) return (null, null);
        return (
            reader.IsDBNull(0) ? null : reader.GetString(0),
            reader.IsDBNull(1) ? null : reader.GetString(1));
    }

    /// <summary>
    /// Upserts by key; each write stamps updated_at_utc from the store's clock, and that new stamp
    /// is what makes the read caches miss.
    /// </summary>
    private async Task WriteAsync(string key, string value, CancellationToken ct)
    {
        await using var connection = await database.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO local_node_metadata (key, value, updated_at_utc) VALUES ($key, $value, $now)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at_utc = excluded.updated_at_utc;
            """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        // ReadCopyAsync parses this stamp back with invariant culture as UTC.
        command.Parameters.AddWithValue("$now", HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(Now()));
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// ToUniversalTime sets the offset to zero, so stored seats and comparisons all carry UTC.
    /// </summary>
    private DateTimeOffset Now() => timeProvider.GetUtcNow().ToUniversalTime();

    /// <summary>
    /// The node id is percent-escaped so a colon inside it cannot shift the separators: business 42
    /// and node "a:b" give the prefix followed by "42:a%3Ab".
    /// </summary>
    private static string Key(string prefix, int businessId, string nodeId) =>
        prefix + businessId.ToString(CultureInfo.InvariantCulture) + ":" +
        Uri.EscapeDataString(nodeId);

    /// <summary>
    /// Three shapes: a value with Unavailable false; no value with Unavailable true and a
    /// timestamp; or None, meaning nothing usable was stored.
    /// </summary>
    internal sealed record StoredCopy<T>(T? Value, bool Unavailable, DateTimeOffset? StoredAtUtc)
        where T : class
    {
        /// <summary>
        /// Records compare by value, so a result built as (null, false, null) also equals None.
        /// </summary>
        internal static readonly StoredCopy<T> None = new(null, false, null);
    }

    /// <summary>
    /// Attempts starts at zero and only PostponePendingSeatAsync raises it.
    /// </summary>
    internal sealed record PendingSeat(
        int Id,
        DateTimeOffset RequestedAtUtc,
        string UserId,
        int Attempts,
        DateTimeOffset NextAttemptAtUtc);

    /// <summary>
    /// AtUtc is when MarkSeatedAsync ran; Prune measures SeatedMemory from it.
    /// </summary>
    internal sealed record SeatedReservation(int Id, DateTimeOffset AtUtc);

    /// <summary>
    /// Serialized as a whole into one row per business and node.
    /// </summary>
    internal sealed record SeatState(
        IReadOnlyList<PendingSeat> Pending,
        IReadOnlyList<SeatedReservation> Seated)
    {
        /// <summary>
        /// Zero-length arrays let Hides and Prune run without null checks.
        /// </summary>
        internal static readonly SeatState Empty =
            new(Array.Empty<PendingSeat>(), Array.Empty<SeatedReservation>());

        /// <summary>
        /// AddPendingSeatAsync calls this on the pruned state, so an expired seated entry no longer
        /// blocks a new request.
        /// </summary>
        internal bool Hides(int reservationId) =>
            Pending.Any(seat => seat.Id == reservationId) ||
            Seated.Any(seat => seat.Id == reservationId);
    }

    /// <summary>The parser a read calls on the stored UTF-8 text.</summary>
    internal delegate T ParseCopy<out T>(ReadOnlySpan<byte> utf8);

    // ---- Customer address changes ------------------------
    //
    // An address save or delete lands in the local journal, so the kiosk sees it at
    // once. The address book itself lives in Cloud. These changes stay in the node
    // database until Cloud has applied them, and are laid over the copy that was
    // last read.

    private const string PendingAddressesKeyPrefix = "guest-service.customer-address-pending:";

    /// <summary>
    /// One entry per operation; ResultingRevision is the command's expected customer revision plus
    /// one and is the first sort key on read.
    /// </summary>
    internal sealed record PendingAddressChanges(
        string OperationId,
        long ResultingRevision,
        DateTimeOffset OccurredAtUtc,
        IReadOnlyList<PendingAddressChange> Changes);

    /// <summary>
    /// Action is compared ordinally to "save"; any other value is treated as a removal by
    /// OverlayPendingAddresses.
    /// </summary>
    internal sealed record PendingAddressChange(
        string Id,
        string Action,
        string? Label,
        string? AddressLine1,
        string? Directions,
        string? District,
        string? City);

    /// <summary>
    /// Returns the customer's valid entries in the order the overlay must apply them; an empty list
    /// when nothing is stored.
    /// </summary>
    internal async Task<IReadOnlyList<PendingAddressChanges>> ReadPendingAddressesAsync(
        int businessId, string nodeId, string customerSyncId, CancellationToken ct)
    {
        var prefix = PendingAddressesCustomerPrefix(businessId, nodeId, customerSyncId);
        await using var connection = await database.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT value FROM local_node_metadata
            WHERE key >= $from AND key < $to
            LIMIT 200;
            """;
        command.Parameters.AddWithValue("$from", prefix);
        // Together with $from this selects every key that starts with the prefix and continues
        // with a character below U+007F, which covers ASCII operation ids. At most 200 rows are
        // read, and ordering happens afterwards in memory.
        command.Parameters.AddWithValue("$to", prefix + "\u007F");
        var pending = new List<PendingAddressChanges>();
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            if (reader.IsDBNull(0)) continue;
            try
            {
                var entry = JsonSerializer.Deserialize<PendingAddressChanges>(reader.GetString(0), JsonOptions);
                // Entries with an empty operation id or no changes are skipped, matching what
                // CreatePendingAddressesSideEffect refuses to store.
                if (entry is { OperationId.Length: > 0, Changes.Count: > 0 })
                    pending.Add(entry);
            }
            catch (JsonException)
            {
                // An entry that cannot be read is skipped.
            }
        }
        // Ordered by revision, then time, then operation id ordinally, so a tie still sorts the
        // same way each time. With revisions 5 and 4, revision 4 is applied first and a save at 5
        // wins.
        return pending
            .OrderBy(entry => entry.ResultingRevision)
            .ThenBy(entry => entry.OccurredAtUtc)
            .ThenBy(entry => entry.OperationId, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Deletes the exact per-operation key; when the row is already gone nothing happens.
    /// </summary>
    internal async Task DropPendingAddressesAsync(
        int businessId, string nodeId, string customerSyncId,
        string operationId, CancellationToken ct)
    {
        await using var connection = await database.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM local_node_metadata WHERE key = $key;";
        command.Parameters.AddWithValue(
            "$key", PendingAddressesCustomerPrefix(businessId, nodeId, customerSyncId) + operationId);
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores the changes inside the same transaction that appends the command, so a
    /// crash cannot leave one without the other. The key is kept per operation, which
    /// makes a stored copy idempotent: the same command appends once and stores once.
    /// </summary>
    internal static IHybridEdgeCommandJournalV2TransactionalSideEffect CreatePendingAddressesSideEffect(
        IHybridEdgeCommandJournalV2TransactionalSideEffect inner,
        int businessId, string nodeId, string operationId,
        DraviLin.Edge.Contracts.Commands.HybridEdgePosCustomerUpdateCommandV1 command,
        DateTimeOffset occurredAtUtc)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(command);
        // Both a null and an empty address list are refused, so every stored entry holds at least
        // one change.
        var addresses = command.Addresses
            ?? throw new ArgumentException("The command has no address changes.", nameof(command));
        if (addresses.Count == 0)
            throw new ArgumentException("The command has no address changes.", nameof(command));

        var changes = new PendingAddressChanges(
            OperationId: operationId,
            ResultingRevision: checked(command.ExpectedCustomerRevision + 1),
            OccurredAtUtc: occurredAtUtc.ToUniversalTime(),
            Changes: addresses.Select(change => new PendingAddressChange(
                change.Id, change.Action, change.Label, change.AddressLine1,
                change.Directions, change.District, change.City)).ToList());

        // The key ends with the operation id, so each operation of the same customer gets its own
        // row, and the same operation replayed hits the same row.
        return new PendingAddressesSideEffect(
            inner,
            PendingAddressesCustomerPrefix(
                businessId, nodeId, command.CustomerStableSyncId) + operationId,
            JsonSerializer.Serialize(changes, JsonOptions));
    }

    /// <summary>
    /// Lays the accepted changes over the copy read this time. A delete removes the
    /// line; a save takes the place of the line it replaces, or lands at the top
    /// when it is new.
    /// </summary>
    internal static IReadOnlyList<
        DraviLin.Edge.Contracts.Transport.HybridEdgeLocalCurrentCustomerAddressV1> OverlayPendingAddresses(
        IReadOnlyList<
            DraviLin.Edge.Contracts.Transport.HybridEdgeLocalCurrentCustomerAddressV1> cloud,
        IEnumerable<PendingAddressChanges> pending)
    {
        // Works on a copy, so the caller's Cloud list is left as it was.
        var addresses = cloud.ToList();
        foreach (var change in pending.SelectMany(entry => entry.Changes))
        {
            // Any existing line with the same Id is removed first, whatever the action, and its
            // position is remembered for the replacement.
            var position = addresses.FindIndex(address =>
                string.Equals(address.Id, change.Id, StringComparison.Ordinal));
            var previous = position >= 0 ? addresses[position] : null;
            if (position >= 0) addresses.RemoveAt(position);
            // A change that is not "save", or a save missing Label or AddressLine1, ends here with
            // the line removed, the same as a delete.
            if (!string.Equals(change.Action, "save", StringComparison.Ordinal) ||
                change.Label is null || change.AddressLine1 is null) continue;

            // Lines are matched for merging by this key of AddressLine1 rather than by Id.
            var key = DraviLin.Edge.Contracts.Commands.HybridEdgeCustomerAddressRulesV1
                .KeyOf(change.AddressLine1);
            // Keeps the last-used day Cloud already knows instead of erasing it here.
            var lastUsedAtUtc = previous?.LastUsedAtUtc;
            // Another line with the same key is merged into the save, keeping the
            // later of the two last-used days.
            var rival = addresses.FindIndex(address =>
                string.Equals(
                    DraviLin.Edge.Contracts.Commands.HybridEdgeCustomerAddressRulesV1
                        .KeyOf(address.AddressLine1), key, StringComparison.Ordinal));
            if (rival >= 0)
            {
                var residentDay = addresses[rival].LastUsedAtUtc;
                if (residentDay is not null && (lastUsedAtUtc is null || residentDay > lastUsedAtUtc))
                    lastUsedAtUtc = residentDay;
                addresses.RemoveAt(rival);
            }
            // Clamped because a rival removed before the old position shrinks the list. With five
            // lines, the old line at 3 is removed and a rival at 1 too, leaving three, so the save
            // goes to index 3, the end. A new line goes to index 0.
            var insertAt = position >= 0 ? Math.Min(position, addresses.Count) : 0;
            addresses.Insert(insertAt, new(
                change.Id, change.Label, change.AddressLine1,
                change.Directions, change.District, change.City, lastUsedAtUtc));
        }
        return addresses;
    }

    /// <summary>
    /// Ends with a colon, so appending the operation id gives the per-operation key and the bare
    /// prefix serves the range scan.
    /// </summary>
    private static string PendingAddressesCustomerPrefix(
        int businessId, string nodeId, string customerSyncId) =>
        PendingAddressesKeyPrefix + businessId.ToString(CultureInfo.InvariantCulture)
        + ":" + Uri.EscapeDataString(nodeId) + ":" + customerSyncId + ":";

    // ---- Customer cards and the invoice block ------------
    //
    // The customer cards are cached like the other snapshots. A card change that
    // waits for Cloud is kept per customer until the journal reports that Cloud
    // has taken its command.

    private const string CardsKeyPrefix = "guest-service.customer-cards:";
    /// <summary>
    /// Keyed per customer without an operation id, so a newer accepted card change replaces the one
    /// still waiting.
    /// </summary>
    private const string PendingCardKeyPrefix = "guest-service.customer-card-pending:";

    /// <summary>
    /// Cache slot for customer cards, shared across businesses and nodes like the other two.
    /// </summary>
    private BridgeGuestServiceStore.CachedCopy<HybridEdgeLocalCurrentCustomerCardsResponseV1>? _cards;

    /// <summary>
    /// Same path as reservations, under the cards prefix and its own cache slot.
    /// </summary>
    internal Task<BridgeGuestServiceStore.StoredCopy<HybridEdgeLocalCurrentCustomerCardsResponseV1>>
        ReadCardsAsync(int businessId, string nodeId, CancellationToken ct) =>
        ReadCopyAsync(
            Key(CardsKeyPrefix, businessId, nodeId),
            businessId,
            HybridEdgeLocalCurrentCustomerCardsResponseV1.Parse,
            static response => response.BusinessId,
            () => _cards,
            value => _cards = value,
            ct);

    internal Task RememberCardsAsync(
        int businessId, string nodeId,
        HybridEdgeLocalCurrentCustomerCardsResponseV1 response, CancellationToken ct) =>
        WriteAsync(
            Key(CardsKeyPrefix, businessId, nodeId),
            Encoding.UTF8.GetString(response.ToJsonUtf8()), ct);

    internal Task MarkCardsUnavailableAsync(int businessId, string nodeId, CancellationToken ct) =>
        WriteAsync(Key(CardsKeyPrefix, businessId, nodeId), UnavailableValue, ct);

    /// <summary>
    /// A customer card change waiting for Cloud. The tax number is kept only in its
    /// masked form.
    /// </summary>
    internal sealed record PendingCard(
        string OperationId,
        long ResultingRevision,
        DateTimeOffset OccurredAtUtc,
        int? BirthDay,
        int? BirthMonth,
        int? BirthYear,
        bool MarketingConsent,
        string InvoiceType,
        string TaxNumberAction,
        string? TaxNumberMasked,
        string? TaxOffice,
        string? InvoiceTitle,
        string? InvoiceAddress);

    /// <summary>
    /// Returns null for no row, blank text, unreadable JSON or an empty operation id.
    /// </summary>
    internal async Task<PendingCard?> ReadPendingCardAsync(
        int businessId, string nodeId, string customerSyncId, CancellationToken ct)
    {
        var (raw, _) = await ReadRawAsync(
            PendingCardKey(businessId, nodeId, customerSyncId), ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            var pending = JsonSerializer.Deserialize<PendingCard>(raw, JsonOptions);
            return pending?.OperationId?.Length > 0 ? pending : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal async Task DropPendingCardAsync(
        int businessId, string nodeId, string customerSyncId,
        string operationId, CancellationToken ct)
    {
        await using var connection = await database.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The LIKE pattern matches the camelCase name with no space after the colon, as
        // JsonOptions writes it; when the row now holds another operation, no row is deleted.
        command.CommandText =
            "DELETE FROM local_node_metadata WHERE key = $key AND value LIKE $operation;";
        command.Parameters.AddWithValue(
            "$key", PendingCardKey(businessId, nodeId, customerSyncId));
        // Only ever drops the card of the operation it named. A card saved after this
        // one was read is still to be sent, and must survive.
        command.Parameters.AddWithValue(
            "$operation", "%\"operationId\":\"" + operationId + "\"%");
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The transport state the journal holds for a command, or null when the
    /// journal has no row for it.
    /// </summary>
    internal async Task<string?> ReadJournalTransportStateAsync(
        int businessId, string nodeId, string operationId, CancellationToken ct)
    {
        await using var connection = await database.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT transport_state FROM hybrid_edge_command_v2_journal
            WHERE operation_id = $operation AND business_id = $business AND node_id = $node
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$operation", operationId);
        command.Parameters.AddWithValue("$business", businessId);
        command.Parameters.AddWithValue("$node", nodeId);
        // ExecuteScalarAsync yields null when no row matches; a NULL or non-string column also
        // becomes null through the as cast.
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
    }

    /// <summary>
    /// Needs only a card; the stored value keeps the masked tax number and never a plain one, since
    /// only TaxNumberMasked is copied.
    /// </summary>
    internal static IHybridEdgeCommandJournalV2TransactionalSideEffect CreatePendingCardSideEffect(
        IHybridEdgeCommandJournalV2TransactionalSideEffect inner,
        int businessId, string nodeId, string operationId,
        DraviLin.Edge.Contracts.Commands.HybridEdgePosCustomerUpdateCommandV1 command,
        DateTimeOffset occurredAtUtc)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(command);
        var card = command.Card
            ?? throw new ArgumentException("The command has no card.", nameof(command));

        var pending = new PendingCard(
            OperationId: operationId,
            ResultingRevision: checked(command.ExpectedCustomerRevision + 1),
            OccurredAtUtc: occurredAtUtc.ToUniversalTime(),
            BirthDay: card.BirthDay,
            BirthMonth: card.BirthMonth,
            BirthYear: card.BirthYear,
            MarketingConsent: card.MarketingConsent,
            InvoiceType: card.InvoiceType,
            TaxNumberAction: card.TaxNumberAction,
            TaxNumberMasked: card.TaxNumberMasked,
            TaxOffice: card.TaxOffice,
            InvoiceTitle: card.InvoiceTitle,
            InvoiceAddress: card.InvoiceAddress);

        return new PendingCardSideEffect(
            inner,
            PendingCardKey(businessId, nodeId, command.CustomerStableSyncId),
            JsonSerializer.Serialize(pending, JsonOptions));
    }

    private static string PendingCardKey(
        int businessId, string nodeId, string customerSyncId) =>
        PendingCardKeyPrefix + businessId.ToString(CultureInfo.InvariantCulture)
        + ":" + Uri.EscapeDataString(nodeId) + ":" + customerSyncId;

    /// <summary>
    /// Runs the inner side effect first, then upserts the pending row on the same connection and
    /// transaction, so the row commits or rolls back with the journal append.
    /// </summary>
    private sealed class PendingAddressesSideEffect(
        IHybridEdgeCommandJournalV2TransactionalSideEffect inner, string key, string value)
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public async ValueTask ApplyAsync(
            Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            await inner.ApplyAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false);
            // An exact duplicate of an appended command stores nothing again, so replaying a
            // command leaves the row as it was.
            if (context.IsExactDuplicate) return;

            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO local_node_metadata (key, value, updated_at_utc) VALUES ($key, $value, $now)
                ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at_utc = excluded.updated_at_utc;
                """;
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", value);
            // The stamp comes from DateTimeOffset.UtcNow, as this nested class holds no
            // TimeProvider.
            command.Parameters.AddWithValue("$now",
                HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(DateTimeOffset.UtcNow));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same order as the address side effect; because the key is per customer, a newer
    /// non-duplicate command overwrites the card still waiting.
    /// </summary>
    private sealed class PendingCardSideEffect(
        IHybridEdgeCommandJournalV2TransactionalSideEffect inner, string key, string value)
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public async ValueTask ApplyAsync(
            Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            await inner.ApplyAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false);
            // A duplicate append must not overwrite a newer pending card with the older one it
            // repeats.
            if (context.IsExactDuplicate) return;

            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO local_node_metadata (key, value, updated_at_utc) VALUES ($key, $value, $now)
                ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at_utc = excluded.updated_at_utc;
                """;
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", value);
            command.Parameters.AddWithValue("$now",
                HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(DateTimeOffset.UtcNow));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// StoredAt is the raw timestamp text, compared ordinally in ReadCopyAsync rather than as a
    /// parsed instant.
    /// </summary>
    private sealed record CachedCopy<T>(string Key, string StoredAt, StoredCopy<T> Copy)
        where T : class;
}

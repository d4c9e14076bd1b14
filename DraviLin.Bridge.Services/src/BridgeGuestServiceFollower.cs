/*
 * Pulls three Cloud read models (reservations, customer order history and customer cards) into a
 * local store, and pushes reservation arrivals queued offline back to Cloud. A caller drives
 * DispatchOnceAsync repeatedly. Each pass resolves the Cloud address and credentials from
 * configuration, checks four due times under a shared lock, and runs whichever jobs are due, in a
 * fixed order. NoteReservationsRead and NoteSeatQueued pull those due times forward, so a screen
 * that starts watching again, or a newly queued arrival, is served on the next pass. Each read
 * ends as read, unavailable or failed, and that outcome picks its next due time. The queued flush
 * and the immediate TrySeatNowAsync share one seat request, and every response body is read under
 * a byte cap.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Keeps the guest-service picture the tables screen reads locally current.
/// </summary>
/// <remarks>
/// <para>
/// Reservations, customer order history and customer cards are asked of Cloud while it
/// is reachable and kept locally (reservations about once a minute while the tables
/// screen is open, about every five minutes while it is not).
/// </para>
/// <para>
/// Reservation arrivals are forwarded to Cloud at once when possible; arrivals taken
/// offline are retried every few seconds, backing off, until Cloud takes or refuses them.
/// </para>
/// </remarks>
internal sealed class BridgeGuestServiceFollower
{
   /// <summary>What one seat attempt learned.</summary>
   internal enum SeatAttemptKind
   {
      /// <summary>Cloud took the arrival (the reservation is Completed).</summary>
      Seated,

      /// <summary>Cloud answered and will not take this reservation.</summary>
      Refused,

      /// <summary>
      /// Cloud was not reached, or the result is unknown -- the caller keeps what it
      /// asked for and tries again.
      /// </summary>
      NotReached
   }

   /// <summary>The result of forwarding one reservation arrival.</summary>
   internal sealed record SeatAttempt(
      SeatAttemptKind Kind,
      int StatusCode,
      string? Message,
      string? ErrorCode);

   /// <summary>How long one Cloud request may take.</summary>
   private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

   /// <summary>A bounded wait for seating an arrival the moment it happens.</summary>
   private static readonly TimeSpan SeatNowTimeout = TimeSpan.FromSeconds(6);

   /// <summary>Reservations: while a tables screen is reading them.</summary>
   private static readonly TimeSpan ActiveReservationInterval = TimeSpan.FromMinutes(1);

   /// <summary>Reservations: nobody is looking.</summary>
   private static readonly TimeSpan IdleReservationInterval = TimeSpan.FromMinutes(5);

   /// <summary>A screen read this recently is still watching.</summary>
   private static readonly TimeSpan ScreenActiveWindow = TimeSpan.FromMinutes(5);

   /// <summary>Customer order history: the screen's warm-up picture.</summary>
   private static readonly TimeSpan HistoryInterval = TimeSpan.FromMinutes(10);

   /// <summary>Customer cards: the check-in warm-up picture.</summary>
   private static readonly TimeSpan CardsInterval = TimeSpan.FromMinutes(5);

   /// <summary>A read that failed is retried sooner than the next scheduled one.</summary>
   private static readonly TimeSpan FailedReadRetry = TimeSpan.FromMinutes(2);

   /// <summary>
   /// A read the deployed Cloud could not answer is not retried every few minutes; it
   /// is retried after this, when an upgraded Cloud may have arrived.
   /// </summary>
   private static readonly TimeSpan UnavailableRetry = TimeSpan.FromMinutes(30);

   /// <summary>The longest wait before a queued arrival is attempted again.</summary>
   private static readonly TimeSpan MaximumSeatRetryDelay = TimeSpan.FromMinutes(5);

   /// <summary>How often queued arrivals are looked at in steady state.</summary>
   private static readonly TimeSpan SeatFlushInterval = TimeSpan.FromSeconds(15);

   /// <summary>The largest reservations or seat answer that is read.</summary>
   private const int MaximumSmallResponseBytes = 1024 * 1024;

   /// <summary>
   /// Classifies one read for scheduling: Read waits that read's normal interval, Unavailable
   /// (Cloud answered 404) waits the 30-minute UnavailableRetry, and Failed waits the 2-minute
   /// FailedReadRetry.
   /// </summary>
   private enum ReadOutcome
   {
      Read,
      Unavailable,
      Failed
   }

   private readonly BridgeGuestServiceStore _store;
   private readonly IHttpClientFactory _httpClientFactory;
   private readonly ConfigurationService _configurationService;
   private readonly TimeProvider _timeProvider;
   private readonly ILogger<BridgeGuestServiceFollower> _logger;
   /// <summary>
   /// Guards the due-time and last-screen-read fields below, which NoteReservationsRead and
   /// NoteSeatQueued change while DispatchOnceAsync may be reading and setting them.
   /// </summary>
   private readonly object _clockGate = new();
   /// <summary>
   /// Left at default, which is DateTimeOffset.MinValue, so the first DispatchOnceAsync finds every
   /// read and the seat flush due.
   /// </summary>
   private DateTimeOffset _nextReservationReadAt;
   private DateTimeOffset _nextHistoryReadAt;
   private DateTimeOffset _nextCardsReadAt;
   private DateTimeOffset _nextSeatFlushAt;
   /// <summary>
   /// MinValue means no screen has read yet, so the first passes count as idle and the first
   /// NoteReservationsRead counts as a screen starting to watch.
   /// </summary>
   private DateTimeOffset _lastScreenReadAt = DateTimeOffset.MinValue;
   /// <summary>
   /// Starts true so the first successful reservation read logs its count once; a caught read error
   /// sets it again, so the next success logs again.
   /// </summary>
   private bool _reservationsMayBeStale = true;

   public BridgeGuestServiceFollower(
      BridgeGuestServiceStore store,
      IHttpClientFactory httpClientFactory,
      ConfigurationService configurationService,
      TimeProvider timeProvider,
      ILogger<BridgeGuestServiceFollower> logger)
   {
      _store = store;
      _httpClientFactory = httpClientFactory;
      _configurationService = configurationService;
      _timeProvider = timeProvider;
      _logger = logger;
   }

   /// <summary>Called by the screen's request handler on every reservation read.</summary>
   internal void NoteReservationsRead()
   {
      DateTimeOffset now = _timeProvider.GetUtcNow();
      lock (_clockGate)
      {
         // Example: last screen read at 10:00, now 10:07; seven minutes is past the five-minute
         // window, so wasIdle is true. If the next read is due at 10:09, more than a minute away,
         // it moves to 10:07. A read at 10:03 instead leaves the schedule alone.
         bool wasIdle = now - _lastScreenReadAt > ScreenActiveWindow;
         _lastScreenReadAt = now;
         // A screen that was not watching waits out an idle interval; watching again is
         // the chance to be current, not to keep waiting.
         if (wasIdle && _nextReservationReadAt > now + ActiveReservationInterval)
            _nextReservationReadAt = now;
      }
   }

   /// <summary>Called when an arrival was taken offline, so Cloud hears of it promptly.</summary>
   internal void NoteSeatQueued()
   {
      // MinValue makes the next DispatchOnceAsync flush whatever the 15-second flush schedule
      // says.
      lock (_clockGate)
         _nextSeatFlushAt = DateTimeOffset.MinValue;
   }

   /// <summary>
   /// Runs one pass and returns Idle once the due jobs have run; the reads fold their expected
   /// failures into an outcome, so a failed read still ends the pass as Idle. Cancellation by the
   /// caller's token leaves the pass.
   /// </summary>
   internal async Task<HybridEdgeCommandDispatchCycleResult> DispatchOnceAsync(
      CancellationToken cancellationToken)
   {
      // With no usable scope nothing is read or sent and no due time moves, so every job that was
      // due is still due once configuration becomes usable.
      if (!TryResolveScope(out CloudScope? scope))
         return Result(HybridEdgeCommandDispatchCycleKind.AuthorityUnavailable, "guest_service_authority_unavailable");

      // One snapshot of now, taken before any await, decides which jobs run and is the base of
      // every new due time in this pass.
      DateTimeOffset now = _timeProvider.GetUtcNow();
      bool readReservations, flushSeats, readHistory, readCards, screenActive;
      lock (_clockGate)
      {
         readReservations = now >= _nextReservationReadAt;
         flushSeats = now >= _nextSeatFlushAt;
         readHistory = now >= _nextHistoryReadAt;
         readCards = now >= _nextCardsReadAt;
         screenActive = now - _lastScreenReadAt <= ScreenActiveWindow;
         // The flush time is moved on before flushing, so a NoteSeatQueued that arrives during the
         // flush sets MinValue afterwards and is not overwritten by this pass.
         if (flushSeats)
            _nextSeatFlushAt = now + SeatFlushInterval;
      }

      if (readReservations)
      {
         DateTimeOffset requestedAt = now;
         var outcome = await FollowReservationsAsync(scope, cancellationToken).ConfigureAwait(false);
         // Example with the pass starting at 12:00: a successful read with a screen watching is
         // next due at 12:01, with no screen at 12:05; a 404 is due at 12:30 and a failure at
         // 12:02. Times count from the pass start, not from when the read finished.
         TimeSpan retry = outcome == ReadOutcome.Read
            ? screenActive ? ActiveReservationInterval : IdleReservationInterval
            : outcome == ReadOutcome.Unavailable
               ? UnavailableRetry
               : FailedReadRetry;
         var next = requestedAt + retry;
         lock (_clockGate)
         {
            // The new time is written only while the stored due time is still at or before this
            // pass's snapshot, so a later due time set by another caller meanwhile is kept.
            if (_nextReservationReadAt <= now)
               _nextReservationReadAt = next;
         }
      }

      // Jobs run one after another and each is awaited: reservations, then queued arrivals, then
      // history, then cards.
      if (flushSeats)
         await FlushPendingSeatsAsync(scope, cancellationToken).ConfigureAwait(false);

      if (readHistory)
      {
         DateTimeOffset requestedAt = now;
         var outcome = await FollowHistoryAsync(scope, cancellationToken).ConfigureAwait(false);
         TimeSpan retry = outcome == ReadOutcome.Read
            ? HistoryInterval
            : outcome == ReadOutcome.Unavailable
               ? UnavailableRetry
               : FailedReadRetry;
         var next = requestedAt + retry;
         // History and cards have no screen hook that moves them, so their due times are set
         // without a check.
         lock (_clockGate)
            _nextHistoryReadAt = next;
      }

      if (readCards)
      {
         DateTimeOffset requestedAt = now;
         var outcome = await FollowCardsAsync(scope, cancellationToken).ConfigureAwait(false);
         TimeSpan retry = outcome == ReadOutcome.Read
            ? CardsInterval
            : outcome == ReadOutcome.Unavailable
               ? UnavailableRetry
               : FailedReadRetry;
         var next = requestedAt + retry;
         lock (_clockGate)
            _nextCardsReadAt = next;
      }

      return Result(HybridEdgeCommandDispatchCycleKind.Idle, "guest_service_idle");
   }

   /// <summary>
   /// Seats a reservation the moment its table appears, while Cloud is reachable.
   /// Returns <see cref="SeatAttemptKind.NotReached"/> when there is no scope, Cloud is
   /// unreachable, or the result is unknown.
   /// </summary>
   internal async Task<SeatAttempt> TrySeatNowAsync(int reservationId, CancellationToken cancellationToken)
   {
      // Status 0 marks that no HTTP answer was received.
      if (!TryResolveScope(out CloudScope? scope))
         return new SeatAttempt(SeatAttemptKind.NotReached, 0, null, null);
      // Uses the 6-second SeatNowTimeout instead of the 20-second RequestTimeout, which bounds how
      // long the caller waits before it must fall back to queuing.
      return await SendSeatAsync(scope, reservationId, SeatNowTimeout, cancellationToken).ConfigureAwait(false);
   }

   private async Task<ReadOutcome> FollowReservationsAsync(
      CloudScope scope,
      CancellationToken cancellationToken)
   {
      try
      {
         (HttpStatusCode statusCode, byte[]? content) = await GetAsync(
            scope,
            "/api/v1/hybrid-edge/local-current/floor-reservations",
            MaximumSmallResponseBytes,
            cancellationToken).ConfigureAwait(false);
         // A 404 is taken as the deployed Cloud not offering this read; the store records that,
         // and DispatchOnceAsync waits 30 minutes before asking again.
         if (statusCode == HttpStatusCode.NotFound)
         {
            await _store.MarkReservationsUnavailableAsync(
                  scope.BusinessId, scope.NodeId, cancellationToken)
               .ConfigureAwait(false);
            return ReadOutcome.Unavailable;
         }
         // GetAsync returns null content for every non-200 status, so any other status is a
         // failure retried in 2 minutes.
         if (statusCode != HttpStatusCode.OK || content is null)
            return ReadOutcome.Failed;

         HybridEdgeLocalCurrentFloorReservationsResponseV1 response =
            HybridEdgeLocalCurrentFloorReservationsResponseV1.Parse(content);
         // A response for another business is not stored under this scope's keys; it counts as a
         // failure.
         if (response.BusinessId != scope.BusinessId)
            return ReadOutcome.Failed;

         await _store.RememberReservationsAsync(
               scope.BusinessId, scope.NodeId, response, cancellationToken)
            .ConfigureAwait(false);
         // Logs the open count only when coming back from a stale state, not on every minute's
         // read.
         if (_reservationsMayBeStale)
         {
            _reservationsMayBeStale = false;
            _logger.LogInformation(
               "The Bridge keeps the tables screen's reservations: {Count} open",
               response.Reservations.Count);
         }
         return ReadOutcome.Read;
      }
      catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
      {
         // Reached when the 20-second request timeout fired, not the caller's token; a caller
         // cancellation propagates out of DispatchOnceAsync instead.
         return ReadOutcome.Failed;
      }
      catch (Exception exception) when (exception is
         HttpRequestException or
         IOException or
         System.Text.Json.JsonException or
         InvalidDataException or
         InvalidOperationException or
         SqliteException)
      {
         // The InvalidDataException caught here includes an oversize body thrown by
         // ReadBoundedAsync; any of these errors makes the next success log the count again.
         _reservationsMayBeStale = true;
         _logger.LogDebug(exception, "Cloud reservations could not be read this cycle.");
         return ReadOutcome.Failed;
      }
   }

   private async Task<ReadOutcome> FollowHistoryAsync(
      CloudScope scope,
      CancellationToken cancellationToken)
   {
      // History and cards allow bodies up to 8 MiB, eight times the reservations limit; the flow
      // otherwise matches FollowReservationsAsync, without the stale flag.
      try
      {
         (HttpStatusCode statusCode, byte[]? content) = await GetAsync(
            scope,
            "/api/v1/hybrid-edge/local-current/customer-order-history",
            8 * 1024 * 1024,
            cancellationToken).ConfigureAwait(false);
         if (statusCode == HttpStatusCode.NotFound)
         {
            await _store.MarkHistoryUnavailableAsync(
                  scope.BusinessId, scope.NodeId, cancellationToken)
               .ConfigureAwait(false);
            return ReadOutcome.Unavailable;
         }
         if (statusCode != HttpStatusCode.OK || content is null)
            return ReadOutcome.Failed;
         HybridEdgeLocalCurrentCustomerOrderHistoryResponseV1 response =
            HybridEdgeLocalCurrentCustomerOrderHistoryResponseV1.Parse(content);
         if (response.BusinessId != scope.BusinessId)
            return ReadOutcome.Failed;
         await _store.RememberHistoryAsync(
               scope.BusinessId, scope.NodeId, response, cancellationToken)
            .ConfigureAwait(false);
         return ReadOutcome.Read;
      }
      catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
      {
         return ReadOutcome.Failed;
      }
      catch (Exception exception) when (exception is
         HttpRequestException or IOException or System.Text.Json.JsonException or
         InvalidDataException or InvalidOperationException or SqliteException)
      {
         _logger.LogDebug(exception, "Cloud customer order history could not be read this cycle.");
         return ReadOutcome.Failed;
      }
   }

   /// <summary>
   /// Same flow as FollowHistoryAsync, against the customer-cards read and its store entries.
   /// </summary>
   private async Task<ReadOutcome> FollowCardsAsync(
      CloudScope scope,
      CancellationToken cancellationToken)
   {
      try
      {
         (HttpStatusCode statusCode, byte[]? content) = await GetAsync(
            scope,
            "/api/v1/hybrid-edge/local-current/customer-cards",
            8 * 1024 * 1024,
            cancellationToken).ConfigureAwait(false);
         if (statusCode == HttpStatusCode.NotFound)
         {
            await _store.MarkCardsUnavailableAsync(
                  scope.BusinessId, scope.NodeId, cancellationToken)
               .ConfigureAwait(false);
            return ReadOutcome.Unavailable;
         }
         if (statusCode != HttpStatusCode.OK || content is null)
            return ReadOutcome.Failed;
         HybridEdgeLocalCurrentCustomerCardsResponseV1 response =
            HybridEdgeLocalCurrentCustomerCardsResponseV1.Parse(content);
         if (response.BusinessId != scope.BusinessId)
            return ReadOutcome.Failed;
         await _store.RememberCardsAsync(
               scope.BusinessId, scope.NodeId, response, cancellationToken)
            .ConfigureAwait(false);
         return ReadOutcome.Read;
      }
      catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
      {
         return ReadOutcome.Failed;
      }
      catch (Exception exception) when (exception is
         HttpRequestException or IOException or System.Text.Json.JsonException or
         InvalidDataException or InvalidOperationException or SqliteException)
      {
         _logger.LogDebug(exception, "Cloud customer cards could not be read this cycle.");
         return ReadOutcome.Failed;
      }
   }

   /// <summary>
   /// Works through queued arrivals in the order the store returns them, handles at most eight due
   /// ones per pass, and stops at the first one Cloud does not reach.
   /// </summary>
   private async Task FlushPendingSeatsAsync(CloudScope scope, CancellationToken cancellationToken)
   {
      BridgeGuestServiceStore.SeatState seats;
      try
      {
         seats = await _store.ReadSeatsAsync(scope.BusinessId, scope.NodeId, cancellationToken)
            .ConfigureAwait(false);
      }
      catch (Exception exception) when (exception is SqliteException or IOException or InvalidOperationException)
      {
         // A failed store read skips this pass; the flush time has already moved 15 seconds ahead,
         // so the flush is tried again then.
         _logger.LogDebug(exception, "Pending reservation arrivals could not be read this cycle.");
         return;
      }

      DateTimeOffset now = _timeProvider.GetUtcNow();
      // Only arrivals whose own retry time has passed are taken, at most eight, so one pass sends
      // at most eight requests of up to 20 seconds each.
      foreach (var seat in seats.Pending.Where(seat => seat.NextAttemptAtUtc <= now).Take(8))
      {
         cancellationToken.ThrowIfCancellationRequested();
         // An arrival older than PendingSeatLifetime is dropped without another request.
         if (now - seat.RequestedAtUtc > BridgeGuestServiceStore.PendingSeatLifetime)
         {
            _logger.LogWarning(
               "A reservation arrival taken offline was given up after Cloud did not take it for a "
                  + "day. Reservation={ReservationId}",
               seat.Id);
            await _store.DropPendingSeatAsync(
                  scope.BusinessId, scope.NodeId, seat.Id, cancellationToken)
               .ConfigureAwait(false);
            continue;
         }

         // Queued arrivals get the full 20-second RequestTimeout rather than the 6 seconds of
         // TrySeatNowAsync.
         SeatAttempt attempt = await SendSeatAsync(scope, seat.Id, RequestTimeout, cancellationToken)
            .ConfigureAwait(false);
         switch (attempt.Kind)
         {
            case SeatAttemptKind.Seated:
               _logger.LogInformation(
                  "A reservation arrival taken offline reached Cloud. Reservation={ReservationId}",
                  seat.Id);
               await _store.MarkSeatedAsync(
                     scope.BusinessId, scope.NodeId, seat.Id, cancellationToken)
                  .ConfigureAwait(false);
               break;

            case SeatAttemptKind.Refused:
               _logger.LogWarning(
                  "Cloud did not take a reservation arrival taken offline as final. "
                     + "Reservation={ReservationId}, Code={Code}",
                  seat.Id, attempt.ErrorCode);
               // A refusal is final: dropping the arrival stops it from being retried.
               await _store.DropPendingSeatAsync(
                     scope.BusinessId, scope.NodeId, seat.Id, cancellationToken)
                  .ConfigureAwait(false);
               break;

            // Backoff example: Attempts 0 gives 15 seconds, 1 gives 30, 3 gives 120 and 4 gives
            // 240; 5 would give 480 and is capped at 300. The exponent stops at 6, so larger
            // counts also end at the 300-second cap.
            default:
               // Still not reachable; stop the pass (the later seats would fail the
               // same way) and let the next cycle try again.
               TimeSpan delay = TimeSpan.FromSeconds(Math.Min(
                  MaximumSeatRetryDelay.TotalSeconds,
                  15 * Math.Pow(2, Math.Min(seat.Attempts, 6))));
               // The retry time counts from the pass's snapshot, not from when this request ended.
               await _store.PostponePendingSeatAsync(
                     scope.BusinessId,
                     scope.NodeId,
                     seat.Id,
                     now + delay,
                     cancellationToken)
                  .ConfigureAwait(false);
               return;
         }
      }
   }

   /// <summary>
   /// Posts an empty JSON object to the seat path for this reservation. A 200 whose status is
   /// Completed gives Seated, and a 404 or 409 carrying an error code gives Refused. Anything else
   /// gives NotReached: another status, an unparseable body, or a body for a different reservation.
   /// </summary>
   private async Task<SeatAttempt> SendSeatAsync(
      CloudScope scope,
      int reservationId,
      TimeSpan timeout,
      CancellationToken cancellationToken)
   {
      try
      {
         using var message = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(scope.BaseUri, HybridEdgeLocalCurrentGuestServiceContractV1.FloorReservationSeatPath(reservationId)));
         // The same two identity headers GetAsync sends: the device token and the local device id
         // in hyphenated form.
         message.Headers.TryAddWithoutValidation("X-Bridge-Device-Token", scope.DeviceToken);
         message.Headers.TryAddWithoutValidation("X-RenbeVex-Edge-Local-Device-Id", scope.LocalDeviceId);
         message.Content = new ByteArrayContent("{}"u8.ToArray());
         message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };

         // The request ends at whichever comes first, the caller's token or the timeout; the catch
         // below tells the two apart by checking the caller's token.
         using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
         timeoutSource.CancelAfter(timeout);
         using HttpClient client = _httpClientFactory.CreateClient("RenbeVexHybridEdgeCommands");
         using HttpResponseMessage response = await client.SendAsync(
               message,
               HttpCompletionOption.ResponseHeadersRead,
               timeoutSource.Token)
            .ConfigureAwait(false);
         // The body is read whatever the status, because a refusal carries its error code and
         // message in it.
         byte[] body = await ReadBoundedAsync(
               response.Content,
               MaximumSmallResponseBytes,
               timeoutSource.Token)
            .ConfigureAwait(false);
         var parsed = HybridEdgeLocalCurrentFloorReservationSeatResponseV1.TryParse(body);
         // A missing parse, or an answer about a different reservation, is treated as an unknown
         // result so the arrival stays queued.
         if (parsed is null || parsed.Id != reservationId)
            return new SeatAttempt(SeatAttemptKind.NotReached, 0, null, null);

         // Example: a 200 with status completed counts as Seated, since case is ignored. A 200
         // with any other status, or a 409 without an error code, falls through to NotReached.
         return response.StatusCode switch
         {
            HttpStatusCode.OK when string.Equals(parsed.Status, "Completed", StringComparison.OrdinalIgnoreCase) =>
               new SeatAttempt(SeatAttemptKind.Seated, (int)response.StatusCode, null, null),
            HttpStatusCode.NotFound or HttpStatusCode.Conflict when parsed.ErrorCode is not null =>
               new SeatAttempt(SeatAttemptKind.Refused, (int)response.StatusCode, parsed.Message, parsed.ErrorCode),
            _ => new SeatAttempt(SeatAttemptKind.NotReached, 0, null, null)
         };
      }
      catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
      {
         // The per-request timeout elapsed before Cloud answered; the result is unknown.
         return new SeatAttempt(SeatAttemptKind.NotReached, 0, null, null);
      }
      catch (Exception exception) when (exception is HttpRequestException or IOException
         or System.Text.Json.JsonException or InvalidDataException)
      {
         // Network, stream, JSON and oversize failures all count as not reached; exceptions of
         // other types leave the method.
         _logger.LogDebug(exception, "A reservation arrival could not reach Cloud.");
         return new SeatAttempt(SeatAttemptKind.NotReached, 0, null, null);
      }
   }

   /// <summary>
   /// Returns the status and, only for a 200, the body capped at maximumBytes; for any other status
   /// the body is not read. One linked token bounds both the headers and the body read to 20
   /// seconds in total.
   /// </summary>
   private async Task<(HttpStatusCode StatusCode, byte[]? Content)> GetAsync(
      CloudScope scope,
      string path,
      int maximumBytes,
      CancellationToken cancellationToken)
   {
      using var message = new HttpRequestMessage(HttpMethod.Get, new Uri(scope.BaseUri, path));
      message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
      message.Headers.TryAddWithoutValidation("X-Bridge-Device-Token", scope.DeviceToken);
      message.Headers.TryAddWithoutValidation("X-RenbeVex-Edge-Local-Device-Id", scope.LocalDeviceId);
      using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      // The timeout starts before the client is created and keeps running through
      // ReadBoundedAsync.
      timeout.CancelAfter(RequestTimeout);
      using HttpClient client = _httpClientFactory.CreateClient("RenbeVexHybridEdgeCommands");
      using HttpResponseMessage response = await client.SendAsync(
            message,
            HttpCompletionOption.ResponseHeadersRead,
            timeout.Token)
         .ConfigureAwait(false);
      if (response.StatusCode != HttpStatusCode.OK)
         return (response.StatusCode, null);
      return (response.StatusCode,
         await ReadBoundedAsync(response.Content, maximumBytes, timeout.Token).ConfigureAwait(false));
   }

   /// <summary>
   /// Copies the body in 16 KiB chunks and throws InvalidDataException as soon as the total would
   /// pass maximumBytes, so an oversized body is never fully buffered. Example: with the 1 MiB
   /// limit, 64 full chunks fit exactly (1,048,576 bytes), and one more byte throws.
   /// </summary>
   private static async Task<byte[]> ReadBoundedAsync(
      HttpContent content,
      int maximumBytes,
      CancellationToken cancellationToken)
   {
      await using Stream stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
      using var buffer = new MemoryStream();
      var chunk = new byte[16 * 1024];
      int read;
      while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
      {
         // Checked before writing, so a body exactly at the limit is accepted.
         if (buffer.Length + read > maximumBytes)
            throw new InvalidDataException("The guest service response is too large.");
         buffer.Write(chunk, 0, read);
      }
      return buffer.ToArray();
   }

   /// <summary>
   /// Builds the Cloud scope from configuration. Any missing or invalid piece returns false with
   /// scope null. A configuration exception other than OutOfMemoryException is also reported as
   /// false.
   /// </summary>
   private bool TryResolveScope(out CloudScope? scope)
   {
      scope = null;
      Configuration configuration;
      try { configuration = _configurationService.GetConfiguration(); }
      catch (Exception exception) when (exception is not OutOfMemoryException) { return false; }
      // Missing values become 0, an empty string and Guid.Empty, so the single check below rejects
      // them all.
      int businessId = configuration.BusinessId ?? 0;
      string nodeId = configuration.LocalNode?.NodeId ?? "";
      Guid localDeviceId = configuration.DeviceId ?? Guid.Empty;
      // Rejects a business id below 1, an empty node id or device id, a blank token, an API URL
      // that is not absolute, a scheme other than http or https, and any user info in the URL.
      if (businessId < 1
         || nodeId.Length == 0
         || localDeviceId == Guid.Empty
         || string.IsNullOrWhiteSpace(configuration.DeviceToken)
         || !Uri.TryCreate(configuration.ApiUrl?.Trim(), UriKind.Absolute, out Uri? cloudUri)
         || cloudUri.Scheme is not ("http" or "https")
         || !string.IsNullOrEmpty(cloudUri.UserInfo))
      {
         return false;
      }
      bool isLoopback = cloudUri.IsLoopback
         || cloudUri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
      // Plain http is accepted only when the host is loopback or named localhost; any other host
      // needs https.
      if (!cloudUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
         && !isLoopback)
      {
         return false;
      }
      // GetLeftPart(Authority) keeps scheme, host and port, and drops any path, query or fragment
      // from the configured URL, so request paths join to the root.
      scope = new CloudScope(
         new Uri(cloudUri.GetLeftPart(UriPartial.Authority)),
         configuration.DeviceToken,
         localDeviceId.ToString("D"),
         businessId,
         nodeId);
      return true;
   }

   /// <summary>
   /// Builds a cycle result with the given kind and reason and no third value.
   /// </summary>
   private static HybridEdgeCommandDispatchCycleResult Result(
      HybridEdgeCommandDispatchCycleKind kind, string reason)
      => new(kind, reason, null);

   /// <summary>
   /// What a request needs. It is resolved again on every pass and every TrySeatNowAsync, so
   /// configuration changes apply on the next call.
   /// </summary>
   private sealed record CloudScope(
      Uri BaseUri,
      string DeviceToken,
      string LocalDeviceId,
      int BusinessId,
      string NodeId);
}

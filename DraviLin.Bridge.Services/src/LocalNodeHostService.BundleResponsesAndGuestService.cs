/*
 * Builds the local node's raw HTTP/1.1 replies for hybrid edge bundles and serves the
 * guest-service endpoints for floor reservations, seating and customer order history. Bundle
 * responses are hand-written header blocks with optional validity, staleness and CORS lines, sent
 * under a write deadline. Shift-read authorization is attached to a bundle request when a resolver
 * supplies one. A bundle whose basis is a full offline shift is served only after the realtime
 * lease and that authorization are checked again. Guest requests are matched by method and exact
 * path. Reservation and seat answers come from `_guestServiceStore`, with `_guestServiceFollower`
 * used to try seating live or to queue a pending seat when seating cannot be done now.
 */
using DraviLin.Shared;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.PosKernel;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Polly;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
	/// <summary>
	/// Writes the status line, the headers and optionally the body straight to the stream, and
	/// closes the connection. A single deadline (`EdgeBundleResponseWriteTimeout`) linked to the
	/// caller's token covers both writes together. If only that deadline fires, the cancellation is
	/// swallowed and the method returns normally. If the caller's own token is cancelled, the
	/// exception propagates.
	/// </summary>
	internal static async Task WriteEdgeBundleResponseAsync(Stream stream, bool isHead, bool notModified, ReadOnlyMemory<byte> body, string eTag, string freshness, string authorizationBasis, DateTimeOffset? validUntilUtc, CancellationToken cancellationToken)
	{
		int statusCode = (notModified ? 304 : 200);
		string reason = (notModified ? "Not Modified" : "OK");
		// A 304 advertises zero length. A HEAD request still advertises the full body length even
		// though no body is written.
		int contentLength = (notModified ? 0 : body.Length);
		// Ordinal, case-sensitive match, so only the exact value "stale" adds the Warning header.
		string warning = ((freshness == "stale") ? "Warning: 110 - \"Response is stale\"\r\n" : string.Empty);
		// Each optional fragment is either empty or ends in CRLF, so the block always ends with
		// `Connection: close` followed by the blank line that ends the headers.
		string headers = $"HTTP/1.1 {statusCode} {reason}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {contentLength}\r\nETag: {eTag}\r\nCache-Control: no-store, private, no-transform\r\nPragma: no-cache\r\nX-Edge-Bundle-Freshness: {freshness}\r\nX-Edge-Bundle-Authorization-Basis: {authorizationBasis}\r\n{CreateOptionalEdgeBundleValidUntilHeader(validUntilUtc)}{warning}{CreateEdgeBundleCorsHeaders()}Connection: close\r\n\r\n";
		using CancellationTokenSource writeDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		writeDeadline.CancelAfter(EdgeBundleResponseWriteTimeout);
		try
		{
			// Encoding.ASCII replaces any non-ASCII character in the header values, such as the
			// ETag or basis, with '?'.
			await stream.WriteAsync(Encoding.ASCII.GetBytes(headers), writeDeadline.Token).ConfigureAwait(continueOnCapturedContext: false);
			if (!notModified && !isHead)
			{
				await stream.WriteAsync(body, writeDeadline.Token).ConfigureAwait(continueOnCapturedContext: false);
			}
		}
		catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && writeDeadline.IsCancellationRequested)
		{
		}
	}

	/// <summary>
	/// With no configured origin, only a Vary line on the token headers is emitted. With an origin,
	/// that origin is echoed and Origin is added to Vary, along with the allowed methods, request
	/// headers and the exposed bundle headers. The private-network line is appended only when
	/// `CurrentCorsAllowPrivateNetwork` is true.
	/// </summary>
	private static string CreateEdgeBundleCorsHeaders()
	{
		string allowOrigin = CurrentCorsAllowOrigin.Value;
		if (string.IsNullOrWhiteSpace(allowOrigin))
		{
			return "Vary: X-Local-Node-Access-Token, Authorization\r\n";
		}
		bool allowPrivateNetwork = CurrentCorsAllowPrivateNetwork.Value;
		return $"Access-Control-Allow-Origin: {allowOrigin}\r\nVary: Origin, {"X-Local-Node-Access-Token, Authorization"}\r\nAccess-Control-Allow-Methods: GET, HEAD, POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type, Authorization, X-Requested-With, X-Correlation-ID, X-Client-Platform, X-Local-Node-Access-Token, X-Local-Node-Pairing-Proof, X-Local-Node-Route, X-Local-Node-Route-Reason, X-Local-Node-Candidate, X-Local-Node-Support-Export-Consent, X-Local-Node-Realtime-Client-Session, X-Hybrid-Edge-Payment-Prepared-Authority, X-Hybrid-Edge-Order-Prepared-Generation, If-None-Match, X-Hybrid-Edge-Bundle-Refresh, X-Hybrid-Edge-Canonical-Order-Head-Targets, X-Hybrid-Edge-Canonical-Order-Head-Recovery, Last-Event-ID, baggage, sentry-trace\r\nAccess-Control-Expose-Headers: ETag, X-Edge-Bundle-Freshness, X-Edge-Bundle-Authorization-Basis, X-Edge-Bundle-Valid-Until-Utc\r\n{(allowPrivateNetwork ? "Access-Control-Allow-Private-Network: true\r\n" : string.Empty)}";
	}

	/// <summary>
	/// Returns the request paired with the authorization it now carries. The request is returned
	/// unchanged, with a null authorization, when there is no resolver, when the resolver returns
	/// null, or when it throws anything other than caller cancellation. Bundle acquisition
	/// therefore continues without shift-read authorization rather than failing.
	/// </summary>
	private async ValueTask<ShiftReadAcquisitionBinding> TryAttachShiftReadAuthorizationAsync(Configuration configuration, LocalNodeDeviceLeaseValidationResult lease, string bundleType, DateTimeOffset trustedNowUtc, HybridEdgeBundleAcquisitionRequest request, CancellationToken cancellationToken)
	{
		if (_hybridEdgeShiftReadAuthorizationResolver == null)
		{
			return new ShiftReadAcquisitionBinding(request, null);
		}
		try
		{
			HybridEdgeBundleShiftReadAuthorizationV1 authorization = await _hybridEdgeShiftReadAuthorizationResolver.ResolveAsync(configuration, lease, bundleType, trustedNowUtc, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			if (authorization == null)
			{
				return new ShiftReadAcquisitionBinding(request, null);
			}
			return new ShiftReadAcquisitionBinding(request.WithShiftReadAuthorization(authorization), authorization);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception exception)
		{
			// Only the exception type name is logged, not its message.
			_logger.LogWarning("Hybrid edge shift read continuation was unavailable; normal signed bundle lifetime remains authoritative. FailureType={FailureType}", exception.GetType().Name);
			return new ShiftReadAcquisitionBinding(request, null);
		}
	}

	/// <summary>
	/// Bundles whose basis is not `FullOfflineShift` need no extra check and are allowed. For a
	/// full offline shift, several conditions must all hold: an authorization exists, trusted time
	/// is available, `BusinessId` is positive and `NodeId` is not blank. The realtime lease must
	/// then revalidate, and finally the resolver must confirm the authorization is still current.
	/// </summary>
	private async ValueTask<bool> CanServeShiftAuthorizedBundleAsync(HybridEdgeBundleAcquisitionResult acquisition, Configuration configuration, LocalNodeRealtimeConfigurationBinding authorizedConfiguration, string accessToken, LocalNodeDeviceLeaseValidationResult lease, HybridEdgeBundleShiftReadAuthorizationV1? authorization, CancellationToken cancellationToken)
	{
		if (acquisition.AuthorizationBasis != HybridEdgeBundleAuthorizationBasis.FullOfflineShift)
		{
			return true;
		}
		DateTimeOffset? trustedNow = await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		// Short-circuit evaluation means the lease revalidation call is made only after the cheap
		// local checks pass.
		if (!(authorization == null || !trustedNow.HasValue || !(authorizedConfiguration.BusinessId > 0) || string.IsNullOrWhiteSpace(authorizedConfiguration.NodeId)) && await RevalidateRealtimeLeaseBindingAsync(accessToken, lease, authorizedConfiguration.BusinessId, authorizedConfiguration.NodeId, authorizedConfiguration.Revision, cancellationToken, false).ConfigureAwait(continueOnCapturedContext: false))
		{
			return await TryRevalidateShiftReadAuthorizationAsync(configuration, lease, authorization, trustedNow.Value, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		return false;
	}

	/// <summary>
	/// Fails closed. A missing resolver or any exception other than caller cancellation yields
	/// false, so the shift-authorized bundle is refused.
	/// </summary>
	private async ValueTask<bool> TryRevalidateShiftReadAuthorizationAsync(Configuration configuration, LocalNodeDeviceLeaseValidationResult lease, HybridEdgeBundleShiftReadAuthorizationV1 authorization, DateTimeOffset trustedNowUtc, CancellationToken cancellationToken)
	{
		if (_hybridEdgeShiftReadAuthorizationResolver == null)
		{
			return false;
		}
		try
		{
			return await _hybridEdgeShiftReadAuthorizationResolver.IsCurrentAsync(configuration, lease, authorization, trustedNowUtc, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception exception)
		{
			_logger.LogWarning("Hybrid edge shift read authorization revalidation failed closed. FailureType={FailureType}", exception.GetType().Name);
			return false;
		}
	}

	/// <summary>
	/// The method comparison is case-insensitive, but paths must match exactly and
	/// case-sensitively. GET is accepted on three fixed paths. POST is accepted only on a seat path
	/// carrying a valid reservation id.
	/// </summary>
	internal static bool IsGuestServiceRequest(LocalNodeHttpRequest request)
	{
		int reservationId;
		if (request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase))
		{
			if (!request.Path.Equals("/local-node/hybrid-edge/floor-reservations", StringComparison.Ordinal) && !request.Path.Equals("/local-node/hybrid-edge/customers/order-history", StringComparison.Ordinal))
			{
				return request.Path.Equals("/local-node/hybrid-edge/customers/card", StringComparison.Ordinal);
			}
			return true;
		}
		if (request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase))
		{
			return TryReadFloorReservationSeatId(request.Path, out reservationId);
		}
		return false;
	}

	internal static bool IsFloorReservationSeatPath(string path)
	{
		int reservationId;
		return TryReadFloorReservationSeatId(path, out reservationId);
	}

	/// <summary>
	/// Accepts only the shape prefix/&lt;positive canonical int&gt;/seat. For example,
	/// "/local-node/hybrid-edge/floor-reservations/42/seat" is 50 characters long. The substring
	/// starts at 43 with length 50-5-42-1 = 2, giving "42", which returns true with `reservationId`
	/// set to 42.
	/// </summary>
	private static bool TryReadFloorReservationSeatId(string path, out int reservationId)
	{
		reservationId = 0;
		if (!path.StartsWith("/local-node/hybrid-edge/floor-reservations/", StringComparison.Ordinal) || !path.EndsWith("/seat", StringComparison.Ordinal))
		{
			return false;
		}
		// The prefix and the "/seat" suffix can share their slash, as in
		// ".../floor-reservations/seat" at 47 characters. Without this check, the substring length
		// below would be -1 and Substring would throw. At exactly 48 characters the id text is
		// empty and parsing fails.
		if (path.Length < "/local-node/hybrid-edge/floor-reservations/".Length + "/seat".Length)
		{
			return false;
		}
		string reservationIdText = path.Substring("/local-node/hybrid-edge/floor-reservations".Length + 1, path.Length - "/seat".Length - "/local-node/hybrid-edge/floor-reservations".Length - 1);
		// `NumberStyles.None` rejects signs, spaces and separators, and values beyond `int` range
		// fail to parse. Zero is rejected by the positive check.
		if (int.TryParse(reservationIdText, NumberStyles.None, CultureInfo.InvariantCulture, out reservationId) && reservationId > 0)
		{
			// The round-trip comparison rejects leading zeros, so "042" fails even though it
			// parses to 42.
			return string.Equals(reservationId.ToString(CultureInfo.InvariantCulture), reservationIdText, StringComparison.Ordinal);
		}
		return false;
	}

	/// <summary>
	/// Records the read with the follower, then serves the stored reservation copy filtered against
	/// the local seat state. With no stored copy, the answer is 503. Its code is "not_enabled" when
	/// the store marks the copy unavailable, and "not_ready" otherwise.
	/// </summary>
	private async Task HandleFloorReservationsAsync(Stream stream, int businessId, string nodeId, CancellationToken cancellationToken)
	{
		_guestServiceFollower.NoteReservationsRead();
		BridgeGuestServiceStore.StoredCopy<HybridEdgeLocalCurrentFloorReservationsResponseV1> snapshot = await _guestServiceStore.ReadReservationsAsync(businessId, nodeId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		HybridEdgeLocalCurrentFloorReservationsResponseV1 reservations = snapshot.Value;
		if (reservations == null)
		{
			await WriteGuestServiceErrorAsync(stream, 503, "Service Unavailable", (snapshot.Unavailable ? "floor_reservations_not_enabled" : "floor_reservations_not_ready"), null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			return;
		}
		BridgeGuestServiceStore.SeatState seats = await _guestServiceStore.ReadSeatsAsync(businessId, nodeId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		DateTimeOffset now = DateTimeOffset.UtcNow;
		JsonArray array = new JsonArray();
		foreach (HybridEdgeLocalCurrentFloorReservationV1 item in reservations.Reservations)
		{
			// Hides reservations that the seat state reports as hidden, and reservations that
			// started more than `LateMinutes` ago. With `LateMinutes` 15 and now 12:00, a 11:44
			// start is dropped and a 11:45 start is kept, because the comparison is strict. Future
			// starts are never filtered here. `AheadMinutes` is only echoed in the payload.
			if (!seats.Hides(item.Id) && !(item.StartTimeUtc < now.AddMinutes(-reservations.LateMinutes)))
			{
				array.Add(new JsonObject
				{
					["id"] = item.Id,
					["tableId"] = item.TableId,
					["startTime"] = FormatUtc(item.StartTimeUtc),
					["endTime"] = FormatUtc(item.EndTimeUtc),
					["guestName"] = item.GuestName,
					["guestCount"] = item.GuestCount,
					["status"] = item.Status,
					["note"] = item.Note
				});
			}
		}
		JsonObject payload = new JsonObject
		{
			["generatedAtUtc"] = FormatUtc(now),
			["aheadMinutes"] = reservations.AheadMinutes,
			["lateMinutes"] = reservations.LateMinutes,
			["reservations"] = array,
			["source"] = "bridge",
			["capturedAtUtc"] = FormatUtc(reservations.CapturedAtUtc),
			["pendingSeatCount"] = seats.Pending.Count
		};
		await WriteResponseAsync(stream, 200, "OK", payload.ToJsonString(JsonOptions), cancellationToken, keepAlive: true).ConfigureAwait(continueOnCapturedContext: false);
	}

	/// <summary>
	/// The checks run in order: first the stored snapshot, then the pending queue, then the seated
	/// list, and only then a live seating attempt. Repeating a request for an already pending or
	/// already seated reservation returns the same answer again without queuing it twice.
	/// </summary>
	private async Task HandleFloorReservationSeatAsync(Stream stream, int businessId, string nodeId, int reservationId, string? userId, CancellationToken cancellationToken)
	{
		BridgeGuestServiceStore.StoredCopy<HybridEdgeLocalCurrentFloorReservationsResponseV1> snapshot = await _guestServiceStore.ReadReservationsAsync(businessId, nodeId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		// Without a stored reservation copy, no seat can be recorded or queued, so the answer is
		// 404 rather than 503.
		if (snapshot.Value == null)
		{
			await WriteGuestServiceErrorAsync(stream, 404, "Not Found", "floor_reservations_not_ready", null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			return;
		}
		BridgeGuestServiceStore.SeatState seats = await _guestServiceStore.ReadSeatsAsync(businessId, nodeId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		if (seats.Pending.Any((BridgeGuestServiceStore.PendingSeat seat) => seat.Id == reservationId))
		{
			await WriteSeatAnswerAsync(stream, 202, "Accepted", reservationId, "Pending", "İnternet yok; rezervasyon Bridge'de \"Geldi\" olarak işaretlendi. İnternet gelince Rezervasyonlar ekranına da yazılır.", null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			return;
		}
		if (seats.Seated.Any((BridgeGuestServiceStore.SeatedReservation seat) => seat.Id == reservationId))
		{
			await WriteSeatAnswerAsync(stream, 200, "OK", reservationId, "Completed", null, null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			return;
		}
		BridgeGuestServiceFollower.SeatAttempt attempt = await _guestServiceFollower.TrySeatNowAsync(reservationId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		switch (attempt.Kind)
		{
		// The seat is marked locally only after the follower reports success. Later requests then
		// take the seated shortcut above.
		case BridgeGuestServiceFollower.SeatAttemptKind.Seated:
			await _guestServiceStore.MarkSeatedAsync(businessId, nodeId, reservationId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			await WriteSeatAnswerAsync(stream, 200, "OK", reservationId, "Completed", null, null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			break;
		case BridgeGuestServiceFollower.SeatAttemptKind.Refused:
			// The status code comes from the follower. The reason phrase is "Not Found" only for
			// 404, and "Conflict" for every other code.
			await WriteSeatAnswerAsync(stream, attempt.StatusCode, (attempt.StatusCode == 404) ? "Not Found" : "Conflict", reservationId, null, attempt.Message, attempt.ErrorCode, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			break;
		// Any other attempt kind queues the seat as pending. The user id is stored only if it
		// parses in GUID "D" format; it is normalized to that format, and a null or malformed id
		// is stored as null. The wake signal, when one is set, prompts background processing of
		// the queue.
		default:
		{
			Guid parsed;
			await _guestServiceStore.AddPendingSeatAsync(businessId, nodeId, reservationId, Guid.TryParseExact(userId, "D", out parsed) ? parsed.ToString("D") : null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			_guestServiceFollower.NoteSeatQueued();
			_guestServiceWake?.Signal();
			await WriteSeatAnswerAsync(stream, 202, "Accepted", reservationId, "Pending", "İnternet yok; rezervasyon Bridge'de \"Geldi\" olarak işaretlendi. İnternet gelince Rezervasyonlar ekranına da yazılır.", null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			break;
		}
		}
	}

	/// <summary>
	/// Maps a stored history order to the response shape. A null product name or option name
	/// becomes an empty string, while the other nullable fields pass through as they are.
	/// </summary>
	private static JsonObject ToHistoryJson(HybridEdgeLocalCurrentCustomerOrderHistoryOrderV1 order)
	{
		return new JsonObject
		{
			["orderId"] = order.OrderId,
			["orderStableSyncId"] = order.OrderStableSyncId,
			["orderNumber"] = order.OrderNumber,
			["orderType"] = order.OrderType,
			["status"] = order.Status,
			["totalAmount"] = order.TotalAmount,
			["createdAt"] = FormatUtc(order.CreatedAtUtc),
			["items"] = new JsonArray(order.Items.Select((HybridEdgeLocalCurrentCustomerOrderHistoryItemV1 item) => new JsonObject
			{
				["productId"] = item.ProductId,
				["productSyncId"] = item.ProductStableSyncId,
				["productVariantId"] = item.ProductVariantId,
				["productVariantSyncId"] = item.ProductVariantStableSyncId,
				["productName"] = (item.ProductName ?? string.Empty),
				["variantName"] = item.VariantName,
				["quantity"] = item.Quantity,
				["notes"] = item.Notes,
				["menuId"] = item.MenuId,
				["menuSyncId"] = item.MenuStableSyncId,
				["menuInstance"] = item.MenuInstance,
				["menuName"] = item.MenuName,
				["options"] = new JsonArray(item.Options.Select((HybridEdgeLocalCurrentCustomerOrderHistoryOptionV1 option) => new JsonObject
				{
					["productOptionId"] = option.ProductOptionId,
					["productOptionSyncId"] = option.ProductOptionStableSyncId,
					["optionName"] = (option.OptionName ?? string.Empty)
				}).ToArray())
			}).ToArray())
		};
	}

	/// <summary>
	/// Maps a locally held operational order to the same shape as the stored history. Items with
	/// quantity zero or less, and items whose status is "Cancelled" (case-insensitive), are left
	/// out. Numeric product, variant and menu ids are null, and option ids are 0, because this view
	/// carries only the stable sync ids.
	/// </summary>
	private static JsonObject ToHistoryJson(HybridEdgeLocalOperationalOrderView view, DateTimeOffset createdAt)
	{
		return new JsonObject
		{
			["orderId"] = view.CanonicalOrderId,
			["orderStableSyncId"] = view.OrderStableSyncId,
			["orderNumber"] = (view.OrderNumber ?? string.Empty),
			["orderType"] = view.Snapshot.OrderType,
			["status"] = view.Snapshot.Status,
			["totalAmount"] = view.Snapshot.FinalAmount,
			["createdAt"] = FormatUtc(createdAt),
			["items"] = new JsonArray(view.Snapshot.Items.Where((PosOpenOrderItemSnapshot item) => item.Quantity > 0m && !string.Equals(item.Status, "Cancelled", StringComparison.OrdinalIgnoreCase)).Select((PosOpenOrderItemSnapshot item) => new JsonObject
			{
				["productId"] = null,
				["productSyncId"] = item.ProductStableSyncId,
				["productVariantId"] = null,
				["productVariantSyncId"] = item.VariantStableSyncId,
				["productName"] = (item.ProductName ?? string.Empty),
				["variantName"] = item.VariantName,
				["quantity"] = item.Quantity,
				["notes"] = item.Notes,
				["menuId"] = null,
				["menuSyncId"] = item.MenuStableSyncId,
				["menuInstance"] = item.MenuInstance,
				["menuName"] = null,
				["options"] = new JsonArray((item.SelectedOptions.IsDefault ? ImmutableArray<PosOrderCreateSelectedOptionResult>.Empty : item.SelectedOptions).Select((PosOrderCreateSelectedOptionResult option) => new JsonObject
				{
					["productOptionId"] = 0,
					["productOptionSyncId"] = option.OptionStableSyncId,
					["optionName"] = option.OptionName
				}).ToArray())
			}).ToArray())
		};
	}

	/// <summary>
	/// Serializes the seat outcome: the id, the status ("Pending", "Completed" or none on refusal),
	/// an optional message and an optional error code.
	/// </summary>
	private static async Task WriteSeatAnswerAsync(Stream stream, int statusCode, string reason, int reservationId, string? status, string? message, string? errorCode, CancellationToken cancellationToken)
	{
		JsonObject answer = new JsonObject
		{
			["id"] = reservationId,
			["status"] = status,
			["message"] = message,
			["errorCode"] = errorCode
		};
		await WriteResponseAsync(stream, statusCode, reason, answer.ToJsonString(JsonOptions), cancellationToken, keepAlive: true).ConfigureAwait(continueOnCapturedContext: false);
	}

	/// <summary>
	/// The message property is added only when one is given.
	/// </summary>
	private static async Task WriteGuestServiceErrorAsync(Stream stream, int statusCode, string reason, string error, string? message, CancellationToken cancellationToken)
	{
		JsonObject payload = new JsonObject { ["error"] = error };
		if (message != null)
		{
			payload["message"] = message;
		}
		await WriteResponseAsync(stream, statusCode, reason, payload.ToJsonString(JsonOptions), cancellationToken, keepAlive: true).ConfigureAwait(continueOnCapturedContext: false);
	}

	/// <summary>
	/// Converts to UTC with millisecond precision, so a value of 15:00 at offset +03:00 is written
	/// as 12:00:00.000Z.
	/// </summary>
	private static string FormatUtc(DateTimeOffset value)
	{
		return value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Uses seven fractional digits, which is full tick precision, unlike the millisecond format of
	/// FormatUtc.
	/// </summary>
	private static string CreateOptionalEdgeBundleValidUntilHeader(DateTimeOffset? validUntilUtc)
	{
		// No header at all when the copy carries no validity end.
		return validUntilUtc is { } validUntil
			? "X-Edge-Bundle-Valid-Until-Utc: " + validUntil.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture) + "\r\n"
			: string.Empty;
	}
}

/*
 * Defines JSON contracts for a list of confirmed current-floor reservations and for the reply to a
 * seat request. Both serialize to UTF-8 with the options shared from
 * HybridEdgeLocalCurrentGuestServiceContractV1. The list is parsed strictly: invalid JSON or any
 * out-of-bounds field throws InvalidDataException. The seat reply is parsed leniently and yields
 * null instead. The seat reply reuses the list's status length limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// A bounded list of the confirmed reservations on the current floor,
/// captured for a time window.
/// </summary>
public sealed record HybridEdgeLocalCurrentFloorReservationsResponseV1(
    int ContractVersion,
    int BusinessId,
    DateTimeOffset CapturedAtUtc,
    DateTimeOffset WindowEndUtc,
    int AheadMinutes,
    int LateMinutes,
    IReadOnlyList<HybridEdgeLocalCurrentFloorReservationV1> Reservations)
{
    /// <summary>
    /// Upper bounds enforced by Parse and IsValid; a list with 501 entries is rejected outright
    /// rather than truncated.
    /// </summary>
    public const int MaximumReservations = 500;
    public const int MaximumGuestNameLength = 200;
    public const int MaximumNoteLength = 200;
    public const int MaximumStatusLength = 32;

    public byte[] ToJsonUtf8() =>
        JsonSerializer.SerializeToUtf8Bytes(this, HybridEdgeLocalCurrentGuestServiceContractV1.JsonOptions);

    /// <summary>
    /// Turns a JsonException into InvalidDataException, then validates the whole response at once,
    /// so a single bad reservation rejects the entire list.
    /// </summary>
    public static HybridEdgeLocalCurrentFloorReservationsResponseV1 Parse(
        ReadOnlySpan<byte> jsonUtf8)
    {
        HybridEdgeLocalCurrentFloorReservationsResponseV1? response;
        try
        {
            response = JsonSerializer.Deserialize<
                HybridEdgeLocalCurrentFloorReservationsResponseV1>(
                    jsonUtf8,
                    HybridEdgeLocalCurrentGuestServiceContractV1.JsonOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The floor reservation list is not valid JSON.", exception);
        }

        // Requires contract version 1, a positive business id, and UTC timestamps as IsUtc defines
        // them. The window end must be strictly after capture, and both minute spans must fall
        // between 1 and 1440 (1440 passes, 1441 fails). There may be at most 500 entries, each
        // passing IsValid, with unique Ids. For example, two entries with Id 7 give a distinct
        // count of 1 against a count of 2, so Parse throws.
        if (response is null
            || response.ContractVersion != 1
            || response.BusinessId <= 0
            || !HybridEdgeLocalCurrentGuestServiceContractV1.IsUtc(
                response.CapturedAtUtc)
            || !HybridEdgeLocalCurrentGuestServiceContractV1.IsUtc(
                response.WindowEndUtc)
            || response.WindowEndUtc <= response.CapturedAtUtc
            || response.AheadMinutes is <= 0 or > 1440
            || response.LateMinutes is <= 0 or > 1440
            || response.Reservations is null
            || response.Reservations.Count > MaximumReservations
            || response.Reservations.Any(reservation =>
                !IsValid(reservation))
            || response.Reservations.Select(
                reservation => reservation.Id).Distinct().Count()
                != response.Reservations.Count)
        {
            throw new InvalidDataException("The floor reservation list is not exact.");
        }
        return response;
    }

    /// <summary>
    /// Rejects null entries. Requires positive ids, UTC start and end times, a guest name and
    /// status within their lengths, and a note that may be absent but is bounded when present.
    /// GuestCount may be null or between 1 and 10000, because the pattern groups as null or (&gt; 0
    /// and &lt;= 10000).
    /// </summary>
    private static bool IsValid(
        HybridEdgeLocalCurrentFloorReservationV1? reservation) =>
        reservation is not null
            && reservation.Id > 0
            && reservation.TableId > 0
            && HybridEdgeLocalCurrentGuestServiceContractV1.IsUtc(reservation.StartTimeUtc)
            && HybridEdgeLocalCurrentGuestServiceContractV1.IsUtc(reservation.EndTimeUtc)
            && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(
                reservation.GuestName,
                MaximumGuestNameLength,
                required: true)
            && reservation.GuestCount is null
                or > 0 and <= 10000
            && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(
                reservation.Status,
                MaximumStatusLength,
                required: true)
            && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(
                reservation.Note,
                MaximumNoteLength,
                required: false);
}

public sealed record HybridEdgeLocalCurrentFloorReservationV1(
    int Id,
    int TableId,
    DateTimeOffset StartTimeUtc,
    DateTimeOffset EndTimeUtc,
    string GuestName,
    int? GuestCount,
    string Status,
    string? Note);

/// <summary>
/// Acknowledges a request to seat a reservation.
/// </summary>
public sealed record HybridEdgeLocalCurrentFloorReservationSeatResponseV1(
    int Id,
    string? Status,
    string? Message,
    string? ErrorCode)
{
    /// <summary>
    /// The Status text that marks a reservation as seated; TryParse does not compare against it, so
    /// callers must check Status themselves.
    /// </summary>
    public const string SeatedStatus = "Completed";

    public byte[] ToJsonUtf8() =>
        JsonSerializer.SerializeToUtf8Bytes(this, HybridEdgeLocalCurrentGuestServiceContractV1.JsonOptions);

    /// <summary>
    /// Returns null instead of throwing for invalid JSON or failed checks. It requires a positive
    /// Id, a Status of at most 32 characters, a Message of at most 1000, an ErrorCode of at most
    /// 64, and at least one of Status or ErrorCode. For example, a reply with Id 5 and only a
    /// Message yields null.
    /// </summary>
    public static HybridEdgeLocalCurrentFloorReservationSeatResponseV1? TryParse(
        ReadOnlySpan<byte> jsonUtf8)
    {
        try
        {
            HybridEdgeLocalCurrentFloorReservationSeatResponseV1? response = JsonSerializer.Deserialize<
                HybridEdgeLocalCurrentFloorReservationSeatResponseV1>(
                    jsonUtf8,
                    HybridEdgeLocalCurrentGuestServiceContractV1.JsonOptions);
            return response is not null
                && response.Id > 0
                && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(
                    response.Status,
                    HybridEdgeLocalCurrentFloorReservationsResponseV1.MaximumStatusLength,
                    required: false)
                && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(
                    response.Message,
                    1000,
                    required: false)
                && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(
                    response.ErrorCode,
                    64,
                    required: false)
                && (response.Status is not null || response.ErrorCode is not null)
                ? response
                : null;
        }
        catch (JsonException)
        {
            // Only JSON errors are mapped to null; any other exception from deserialization
            // propagates to the caller.
            return null;
        }
    }
}

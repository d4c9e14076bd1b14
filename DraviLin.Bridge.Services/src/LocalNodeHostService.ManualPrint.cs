/*
 * Serves a terminal's manual-print calls over the node's local HTTP stream once its device lease
 * is valid. The request method and query pick one of three calls on _manualPrint: a POST body
 * starts a print, a GET with operationId reads an earlier one, and a bare GET lists the targets.
 * Expected failures become a status code plus a JSON error code, and anything else propagates.
 * Every reply is written with noStore set.
 */
using System.Text.Json;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService
{
    /// <summary>
    /// A terminal's paper on this node's printers: POST asks for an order's receipt or kitchen
    /// ticket (or a day report); GET with operationId reads what became of it, GET alone lists the
    /// printers it may choose.
    /// </summary>
    private async Task HandleManualPrintAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        // A missing or invalid lease ends the request before the body is read, so the print
        // service is never called.
        if (lease is not { IsValid: true })
        {
            await WriteLeaseRequiredAsync(stream, cancellationToken).ConfigureAwait(false);
            return;
        }

        object answer;
        try
        {
            if (IsPost(request))
            {
                // A body that is JSON null deserializes to null and is turned into an
                // ArgumentException, which still answers 400 with error "manual_print_invalid".
                var print = JsonSerializer.Deserialize<LocalManualPrintRequest>(request.Body, JsonOptions)
                    ?? throw new ArgumentException("manual_print_invalid");
                answer = await _manualPrint.PrintAsync(lease, print, cancellationToken, ManualPrintPath).ConfigureAwait(false);
            }
            else if (TryGetQueryValue(request.Query, "operationId") is { } operationId)
            {
                answer = await _manualPrint.ReadAsync(lease, operationId).ConfigureAwait(false);
            }
            else
            {
                answer = await _manualPrint.TargetsAsync(lease, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or UnauthorizedAccessException
            or InvalidOperationException or PlatformNotSupportedException)
        {
            // The identity-conflict arm must stay above the general ArgumentException arm, or it
            // would answer 400 instead of 409. InvalidOperationException reaches the default arm
            // and answers 409.
            var (status, reason) = exception switch
            {
                ArgumentException { Message: "manual_print_identity_conflict" } => (409, "Conflict"),
                ArgumentException or JsonException => (400, "Bad Request"),
                UnauthorizedAccessException => (403, "Forbidden"),
                PlatformNotSupportedException => (503, "Service Unavailable"),
                _ => (409, "Conflict"),
            };
            // Only ArgumentException and InvalidOperationException pass their own Message through
            // as the error code; the other types get fixed codes.
            var error = exception switch
            {
                JsonException => "manual_print_invalid",
                PlatformNotSupportedException => "manual_print_unavailable",
                UnauthorizedAccessException => "manual_print_scope_mismatch",
                _ => exception.Message,
            };
            // The message field carries a Reason only for a kitchen-copy-not-confirmed exception
            // and is null for every other one.
            await WriteResponseAsync(
                    stream,
                    status,
                    reason,
                    JsonSerializer.Serialize(
                        new { error, message = (exception as LocalManualPrintKitchenCopyNotConfirmedException)?.Reason },
                        JsonOptions),
                    cancellationToken,
                    noStore: true)
                .ConfigureAwait(false);
            return;
        }

        await WriteResponseAsync(stream, 200, "OK", JsonSerializer.Serialize(answer, JsonOptions), cancellationToken, noStore: true)
            .ConfigureAwait(false);
    }
}

/*
 * Turns a JSON order-create payload into a `PosOrderCreateCommand`, or into an Invalid result when
 * the payload is rejected. It re-encodes the element's raw text as UTF-8 and hands it to the V2
 * payload parser. The parsed sync id must match the expected one exactly. Parser errors of four
 * exception types become Invalid, and the byte copy is zeroed however the method exits.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderCreateCommandParser
{
    internal static HybridEdgePosOrderCreateCommandParseResult Parse(
        JsonElement payload,
        string expectedOrderSyncId)
    {
        // Starts as an empty array so the finally block has something to zero even when validation
        // returns before any bytes are encoded.
        var rawPayloadUtf8 = Array.Empty<byte>();
        try
        {
            // A non-object payload or a blank expected id is rejected before any encoding or
            // parsing is done.
            if (payload.ValueKind != JsonValueKind.Object
                || string.IsNullOrWhiteSpace(expectedOrderSyncId))
            {
                return Invalid();
            }

            rawPayloadUtf8 = System.Text.Encoding.UTF8.GetBytes(payload.GetRawText());
            var v2 = HybridEdgePosOrderCreatePayloadV2.Parse(rawPayloadUtf8);
            // The comparison is ordinal, so "abc" against "ABC" is a mismatch and yields Invalid.
            if (!string.Equals(v2.OrderSyncId, expectedOrderSyncId, StringComparison.Ordinal))
            {
                return Invalid();
            }

            var body = v2.Order;
            // Copies each field of the parsed body, items and optional delivery one-to-one into
            // kernel commands. A null delivery stays null and is not turned into an empty address.
            var order = new PosOrderCreateCommand(
                body.OrderType,
                body.TableStableSyncId,
                body.Items.Select(static item => new PosOrderItemCreateCommand(
                    item.ProductStableSyncId,
                    item.Quantity,
                    item.VariantStableSyncId,
                    item.OptionStableSyncIds,
                    item.ExtraCharge,
                    item.Notes,
                    item.MenuStableSyncId,
                    item.MenuInstance,
                    item.MenuItemSyncId,
                    item.MenuItemInstanceIndex,
                    item.MenuItemSelectionType,
                    item.MenuChoiceGroupName,
                    item.Hold)).ToImmutableArray(),
                body.AppliedCampaignStableSyncIds,
                body.CustomerStableSyncId,
                body.Notes,
                body.TakeAwayDisplayName,
                body.Delivery is null
                    ? null
                    : new PosOrderDeliveryCreateCommand(
                        body.Delivery.AddressLine1,
                        body.Delivery.AddressLine2,
                        body.Delivery.District,
                        body.Delivery.City,
                        body.Delivery.PostalCode,
                        body.Delivery.DeliveryNotes,
                        body.Delivery.EstimatedDeliveryMinutes,
                        body.Delivery.PaymentMethod),
                body.RequestedInitialPreparationStatus,
                body.ScheduledForUtc);
            // The return value is computed before the finally block runs, so zeroing the buffer
            // cannot affect the command.
            return HybridEdgePosOrderCreateCommandParseResult.Success(order);
        }
        catch (Exception exception) when (
            exception is InvalidDataException
            or ArgumentException
            or InvalidOperationException
            or OverflowException)
        {
            // Only the four listed exception types are turned into Invalid; any other exception
            // from parsing propagates to the caller.
            return Invalid();
        }
        finally
        {
            // Clears the UTF-8 copy of the payload on success, rejection or exception; when the
            // method returned early this clears the empty array, which does nothing.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(rawPayloadUtf8);
        }
    }

    private static HybridEdgePosOrderCreateCommandParseResult Invalid()
        => HybridEdgePosOrderCreateCommandParseResult.Invalid();
}

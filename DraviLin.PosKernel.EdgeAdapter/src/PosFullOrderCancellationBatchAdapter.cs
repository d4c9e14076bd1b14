using System.Collections.Immutable;
using System.Linq;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>One full-order cancellation batch attempt.</summary>
public sealed record PosFullOrderCancellationBatchRequest(
    string OperationId,
    string IdempotencyKey,
    PosOrderItemCancelCommand Command);

/// <summary>Normalized, closed result for the checked full-order cancellation batch boundary.</summary>
public sealed record PosFullOrderCancellationBatchResult(
    PosFullOrderCancellationBatchDisposition Disposition,
    string? ReasonCode,
    PosOrderItemCancelCommand? Command,
    string? BindingSha256);

/// <summary>
/// Adapts a checked full-order cancellation batch into one existing durable cancellation command.
/// The adapter is intentionally narrower than partial cancellation: the request must prove that it
/// cancels every currently open order line from the authoritative floor without adding, removing,
/// substituting, or changing any stable line identity.
/// </summary>
public static class PosFullOrderCancellationBatchAdapter
{
    /// <summary>
    /// Upper bound on the idempotency key length, in characters; an operation id is checked as a
    /// GUID instead.
    /// </summary>
    private const int MaximumIdentityLength = 256;

    /// <summary>Validates a transport-supplied batch request against the authoritative open-order floor.</summary>
    public static PosFullOrderCancellationBatchResult Adapt(
        PosFullOrderCancellationBatchRequest request,
        PosOrderItemCancelSnapshot floor)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(floor);

        // Null arrays and nested null members are malformed transport input. Reject them before
        // comparing stable-sync identities; otherwise a null nested item becomes an unhandled
        // enumerator exception and the mixed-batch boundary no longer has one closed public result.
        if (!HasValidAttemptIdentity(request)
            || request.Command is null
            || !request.Command.IsFullOrderCancellation
            || floor.Order is null
            || request.Command.Items.IsDefault
            || floor.Order.Items.IsDefault
            || request.Command.Items.Any(static item => item is null)
            || floor.Order.Items.Any(static item => item is null))
            return Reject("full-order-boundary-invalid");

        // Any version drift means the floor changed after the client read it, so a batch built
        // against an older snapshot is refused rather than cancelling lines it never saw.
        if (request.Command.ExpectedOrderVersion != floor.Order.Version)
            return Reject("full-order-version-mismatch");

        if (!string.Equals(
                request.Command.OrderStableSyncId,
                floor.Order.OrderStableSyncId,
                StringComparison.Ordinal))
            return Reject("full-order-aggregate-mismatch");

        // Zero-quantity lines count as already closed and are left out. Both sides are sorted by
        // ordinal stable id, so the same set of lines in any order pairs up position by position
        // below.
        var openItems = floor.Order.Items
            .Where(static item => item.Quantity > 0)
            .OrderBy(static item => item.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToArray();
        var requestedItems = request.Command.Items
            .OrderBy(static item => item.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToArray();

        // An order with no open lines can never be fully cancelled. The distinct-count check
        // rejects duplicated ids, which the sequence compare alone could let through. For example,
        // open {A,B} matched with requested {A,A} has equal length but fails here.
        if (openItems.Length == 0
            || requestedItems.Length != openItems.Length
            || requestedItems.Select(static item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() != requestedItems.Length
            || !openItems.Select(static item => item.OrderItemStableSyncId).SequenceEqual(
                requestedItems.Select(static item => item.OrderItemStableSyncId),
                StringComparer.Ordinal))
            return Reject("full-order-batch-incomplete");

        // Index pairing is valid only because the id sequences matched above. Each open line must
        // be cancelled at its whole current quantity, so a partial count is rejected.
        for (var index = 0; index < openItems.Length; index++)
            if (openItems[index].Quantity != requestedItems[index].CancelledQuantity)
                return Reject("full-order-quantity-mismatch");

        // The returned command carries the sorted items, so two requests that differ only in item
        // order yield the same command and the same fingerprint.
        var canonical = request.Command with { Items = ImmutableArray.Create(requestedItems) };
        // The fingerprint binds the attempt identity to the canonical payload. Changing any field,
        // or the boundary label, changes the hash for otherwise identical requests.
        var bindingSha256 = DraviLin.Determinism.DeterministicPayloadV1.Create(
            System.Text.Json.JsonSerializer.Serialize(new
            {
                boundary = "pos-full-order-cancellation-batch-v1",
                operationId = request.OperationId,
                idempotencyKey = request.IdempotencyKey,
                orderStableSyncId = canonical.OrderStableSyncId,
                expectedOrderVersion = canonical.ExpectedOrderVersion,
                items = canonical.Items.Select(static item => new
                {
                    item.OrderItemStableSyncId,
                    item.CancelledQuantity,
                    item.Reason,
                    item.Notes
                })
            })).Sha256Hex;

        return new PosFullOrderCancellationBatchResult(
            PosFullOrderCancellationBatchDisposition.Accepted,
            null,
            canonical,
            bindingSha256);
    }

    /// <summary>
    /// The operation id must be a non-empty GUID already in lowercase "D" form, since the
    /// round-trip compare rejects braces, uppercase or "N" spellings. The key must be 1 to 256
    /// characters, contain no controls and have no surrounding whitespace.
    /// </summary>
    private static bool HasValidAttemptIdentity(PosFullOrderCancellationBatchRequest request)
        => Guid.TryParseExact(request.OperationId, "D", out var operationId)
           && operationId != Guid.Empty
           && string.Equals(request.OperationId, operationId.ToString("D"), StringComparison.Ordinal)
           && request.IdempotencyKey is { Length: > 0 and <= MaximumIdentityLength }
           && !string.IsNullOrWhiteSpace(request.IdempotencyKey)
           && string.Equals(request.IdempotencyKey, request.IdempotencyKey.Trim(), StringComparison.Ordinal)
           && !request.IdempotencyKey.Any(char.IsControl);

    private static PosFullOrderCancellationBatchResult Reject(string reasonCode)
        => new(
            PosFullOrderCancellationBatchDisposition.Rejected,
            reasonCode,
            null,
            null);
}

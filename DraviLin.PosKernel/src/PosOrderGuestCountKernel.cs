/*
 * Decides whether an order's guest count may be set, and builds a hashed result whether the change
 * is accepted or rejected. Evaluate first checks the context, command and snapshot, then the
 * module flag and the expected order version. It then hands the guest-count range and order-status
 * rules to Decide. An accepted result carries a copy of the order with its version raised by one;
 * every rejection is built by Reject.
 */
using DraviLin.Determinism;
using System.Collections.Immutable;
using System.Text.Json;

namespace DraviLin.PosKernel;

public static class PosOrderGuestCountKernel
{
    public const string EngineVersion = "pos-order-guest-count-kernel-v1";
    public const string ContractVersion = "pos-order-guest-count-v1";

    /// <summary>
    /// Matching ignores case, so "paid" or "CLOSED" counts as closed.
    /// </summary>
    private static readonly ImmutableHashSet<string> ClosedStatuses = ImmutableHashSet.Create(
        StringComparer.OrdinalIgnoreCase,
        "Cancelled", "Completed", "Paid", "Refunded", "PartiallyRefunded", "Merged", "Closed");

    /// <summary>
    /// The range is checked before the status, so an out-of-range count on a closed order reports
    /// the range code. A null status falls through to the closed code; a null return means no
    /// rejection.
    /// </summary>
    public static string? Decide(string orderStatus, int? guestCount)
    {
        if (!IsValidGuestCount(guestCount))
        {
            return "guest-count-out-of-range";
        }

        if (orderStatus is not null && !ClosedStatuses.Contains(orderStatus))
        {
            return null;
        }

        return "guest-count-order-closed";
    }

    /// <summary>
    /// Null is allowed; otherwise the count must be 1 through 99 inclusive, so 0 and 100 fail.
    /// </summary>
    public static bool IsValidGuestCount(int? guestCount)
        => !guestCount.HasValue || guestCount is >= 1 and <= 99;

    public static PosOrderGuestCountResult Evaluate(
        PosKernelExecutionContext context,
        PosOrderGuestCountCommand command,
        PosOrderGuestCountSnapshot snapshot)
    {
        // A default Items array counts as missing input; no hashes exist yet, so this rejection
        // carries nulls.
        if (context is null || command is null || snapshot?.Order is null || snapshot.Order.Items.IsDefault)
        {
            return Reject(null, null, null, null, "invalid-kernel-input");
        }

        var order = snapshot.Order;
        var commandSha = Hash(new { command.OrderStableSyncId, command.ExpectedOrderVersion, command.GuestCount });
        // The pre-state hash covers the whole context, command, order and current count, so a
        // change to any of their fields changes it.
        var preStateSha = Hash(new { context, command, order, snapshot.CurrentGuestCount });

        // Checks run in this order, so a wrong engine version is reported as invalid input even
        // when the module is disabled. long.MaxValue is excluded so the later increment cannot
        // overflow.
        if (context.EngineVersion != EngineVersion || context.ContractVersion != ContractVersion ||
            !CanonicalGuid(command.OrderStableSyncId) ||
            command.ExpectedOrderVersion is <= 0 or long.MaxValue ||
            !IsValidGuestCount(snapshot.CurrentGuestCount))
        {
            return Reject(commandSha, preStateSha, order, snapshot.CurrentGuestCount, "invalid-kernel-input");
        }

        if (!context.Policy.PosModuleEnabled)
        {
            return Reject(commandSha, preStateSha, order, snapshot.CurrentGuestCount, "pos-module-disabled");
        }

        if (command.OrderStableSyncId != order.OrderStableSyncId ||
            command.ExpectedOrderVersion != order.Version || order.Version == long.MaxValue)
        {
            return Reject(commandSha, preStateSha, order, snapshot.CurrentGuestCount, "guest-count-order-changed");
        }

        var rejection = Decide(order.Status, command.GuestCount);
        if (rejection is not null)
        {
            return Reject(commandSha, preStateSha, order, snapshot.CurrentGuestCount, rejection);
        }

        // Only Version changes on the order copy; the new guest count travels in the result.
        // checked would throw on overflow, but the earlier MaxValue checks keep that from being
        // reached.
        var changed = order with { Version = checked(order.Version + 1) };
        var resultSha = Hash(new
        {
            CommandSha = commandSha, PreStateSha = preStateSha, Decision = PosOrderGuestCountDisposition.Accepted.ToString(),
            OrderStableSyncId = order.OrderStableSyncId, PreviousVersion = order.Version,
            ResultingVersion = changed.Version, PreviousGuestCount = snapshot.CurrentGuestCount,
            GuestCount = command.GuestCount
        });
        return new PosOrderGuestCountResult(PosOrderGuestCountDisposition.Accepted, null, null, commandSha, preStateSha, resultSha,
            order.OrderStableSyncId, order.Version, changed.Version, snapshot.CurrentGuestCount, command.GuestCount, changed);
    }

    /// <summary>
    /// A rejected result repeats the prior version and guest count as both its previous and
    /// resulting values and returns no order; versions are 0 when there is no order. The result
    /// hash is null when either input hash is null.
    /// </summary>
    private static PosOrderGuestCountResult Reject(string? commandSha, string? preStateSha, PosOpenOrderSnapshot? order,
        int? currentGuestCount, string code) => new(
            PosOrderGuestCountDisposition.Rejected, code, PosOrderGuestCountRejections.Message(code),
            commandSha, preStateSha,
            commandSha is null || preStateSha is null ? null : Hash(new
            {
                CommandSha = commandSha, PreStateSha = preStateSha,
                Decision = PosOrderGuestCountDisposition.Rejected.ToString(), ReasonCode = code
            }),
            order?.OrderStableSyncId, order?.Version ?? 0, order?.Version ?? 0, currentGuestCount, currentGuestCount, null);

    private static string Hash(object value)
        => DeterministicPayloadV1.Create(JsonSerializer.Serialize(value)).Sha256Hex;

    /// <summary>
    /// Requires the hyphenated lowercase form: an uppercase GUID parses but fails the ordinal
    /// comparison with ToString("D"), and the all-zero GUID is rejected.
    /// </summary>
    private static bool CanonicalGuid(string value)
        => Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty &&
            string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);
}

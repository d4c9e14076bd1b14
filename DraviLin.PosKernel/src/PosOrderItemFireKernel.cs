/*
 * Decides a kitchen fire command against one open-order snapshot and returns either a rejection or
 * the resulting order, with no I/O. Evaluate checks the input shape, versions, policy, concurrency
 * and order status in a fixed sequence, then maps the command's line ids to item positions. It
 * stamps the waiting lines and advances the versions of those lines and of the order. Accept and
 * Reject both build the result and chain SHA-256 hashes of the command, the pre-state and the
 * outcome so identical inputs give identical hashes.
 */
using DraviLin.Determinism;
using System.Collections.Immutable;
using System.Text.Json;

namespace DraviLin.PosKernel;

/// <summary>
/// Outcome of one evaluation; on rejection ResultingOrder stays null, no lines or intents are
/// listed, and both version fields carry the snapshot's version, or 0 when no order was given.
/// </summary>
public sealed record PosOrderItemFireResult(
    PosOrderItemFireDisposition Disposition,
    string? RejectionCode,
    string? RejectionMessage,
    string? CommandSha256,
    string? PreStateSha256,
    string? ResultSha256,
    string? OrderStableSyncId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    ImmutableArray<string> FiredOrderItemStableSyncIds,
    ImmutableArray<PosSideEffectIntent> SideEffectIntents,
    PosOpenOrderSnapshot? ResultingOrder = null);

public static class PosOrderItemFireRejections
{
    public const string OrderClosed = "item-fire-order-closed";
    public const string LineNotFound = "item-fire-line-not-found";
    public const string OrderChanged = "item-fire-order-changed";
    public const string HeldLineNotFired = "held-line-not-fired";
    public const string NothingWaiting = "item-fire-nothing-waiting";

    /// <summary>
    /// Codes without a case here, such as "invalid-kernel-input" and "pos-module-disabled", get the
    /// generic fallback message.
    /// </summary>
    public static string Message(string code) => code switch
    {
        OrderClosed => "Kapanmış hesaptaki ürün mutfağa gönderilemez.",
        LineNotFound => "Seçilen ürün bu hesapta bulunamadı; ekranı yenileyip yeniden deneyin.",
        OrderChanged => "Hesap bu arada değişti; ekranı yenileyip yeniden deneyin.",
        HeldLineNotFired => "Bu ürün bekletiliyor; önce \"Marş ver\" ile mutfağa gönderin.",
        NothingWaiting => "Seçilen ürünler zaten mutfağa gönderilmiş ya da iptal edilmiş; ekranı yenileyin.",
        _ => "Ürünler mutfağa gönderilemedi; ekranı yenileyip yeniden deneyin."
    };
}

/// <summary>
/// Per-line kitchen fire. Each selected waiting line is stamped with one fire time per command and its
/// version advances by exactly one; other lines are untouched. The order moves to its resulting status and
/// its version advances by exactly one. When none of the selected lines is waiting, the order is accepted
/// unchanged.
/// </summary>
public static class PosOrderItemFireKernel
{
    /// <summary>
    /// The context must carry exactly these two strings or the command is rejected as invalid
    /// input.
    /// </summary>
    public const string EngineVersion = "pos-order-item-fire-kernel-v1";
    public const string ContractVersion = "pos-order-item-fire-v1";
    /// <summary>
    /// Upper bound on ids per command, enforced in HasCanonicalLines together with the lower bound
    /// of one.
    /// </summary>
    public const int MaximumLines = 128;

    public static PosOrderItemFireResult Evaluate(PosKernelExecutionContext context, PosOrderItemFireCommand command,
        PosOpenOrderSnapshot order)
    {
        // With any input null, no hashes are computed, so the rejection carries null
        // CommandSha256, PreStateSha256 and ResultSha256.
        if (context is null || command is null || order is null || command.OrderItemStableSyncIds.IsDefault
            || order.Items.IsDefault || order.Items.Any(static item => item is null))
            return Reject(null, null, order, "invalid-kernel-input");
        // The command hash covers only the command fields, while the pre-state hash also covers
        // the context and the full order snapshot.
        var commandSha = Hash(new { command.OrderStableSyncId, command.ExpectedOrderVersion, command.OrderItemStableSyncIds });
        var preStateSha = Hash(new { context, command, order });
        if (context.EngineVersion != EngineVersion || context.ContractVersion != ContractVersion
            || !CanonicalGuid(command.OrderStableSyncId) || command.ExpectedOrderVersion <= 0
            || command.ExpectedOrderVersion == long.MaxValue || !HasCanonicalLines(command.OrderItemStableSyncIds)
            || command.OrderItemStableSyncIds.Contains(command.OrderStableSyncId, StringComparer.Ordinal)
            || context.CreatedAtUtc == default || context.CreatedAtUtc.Offset != TimeSpan.Zero)
            return Reject(commandSha, preStateSha, order, "invalid-kernel-input");

        // With the POS module off, the command is rejected before any order check.
        if (!context.Policy.PosModuleEnabled)
            return Reject(commandSha, preStateSha, order, "pos-module-disabled");

        // Only the order version is the concurrency proof; checks run in a fixed order.
        if (command.OrderStableSyncId != order.OrderStableSyncId || command.ExpectedOrderVersion != order.Version
            || order.Version == long.MaxValue)
            return Reject(commandSha, preStateSha, order, PosOrderItemFireRejections.OrderChanged);
        if (PosOrderItemFireRule.IsClosed(order.Status))
            return Reject(commandSha, preStateSha, order, PosOrderItemFireRejections.OrderClosed);
        // Maps each item id to its position; a snapshot with two items sharing an id is rejected
        // rather than letting one shadow the other.
        var rows = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < order.Items.Length; i++)
            if (!rows.TryAdd(order.Items[i].OrderItemStableSyncId, i))
                return Reject(commandSha, preStateSha, order, "invalid-kernel-input");
        var firedIndexes = new HashSet<int>();
        foreach (var id in command.OrderItemStableSyncIds)
        {
            // One unknown id rejects the whole command, even when the other ids are valid.
            if (!rows.TryGetValue(id, out var index))
                return Reject(commandSha, preStateSha, order, PosOrderItemFireRejections.LineNotFound);
            // Selected lines that are not waiting are skipped silently, so a retried command does
            // not fail on lines it already fired.
            if (IsFireable(order.Items[index]))
            {
                // Guards the checked increment below, which would otherwise throw an overflow
                // exception instead of returning a rejection.
                if (order.Items[index].Version == long.MaxValue)
                    return Reject(commandSha, preStateSha, order, "invalid-kernel-input");
                firedIndexes.Add(index);
            }
        }

        // Nothing to fire: the order is accepted as is, with equal previous and resulting versions
        // and no side effects.
        if (firedIndexes.Count == 0)
            return Accept(commandSha, preStateSha, order, order, ImmutableArray<string>.Empty, ImmutableArray<PosSideEffectIntent>.Empty);

        // One time value is computed per command and shared by every fired line.
        var at = PosOrderItemFireRule.FireTime(context.CreatedAtUtc);
        // Capacity equals the item count and the loop adds exactly one entry per item, which
        // MoveToImmutable requires.
        var items = ImmutableArray.CreateBuilder<PosOpenOrderItemSnapshot>(order.Items.Length);
        var fired = ImmutableArray.CreateBuilder<string>(firedIndexes.Count);
        for (var i = 0; i < order.Items.Length; i++)
        {
            var item = order.Items[i];
            if (!firedIndexes.Contains(i))
            {
                items.Add(item);
                continue;
            }

            items.Add(item with { FiredAtUtc = at, Version = checked(item.Version + 1) });
        }
        // Ids are added in command order, which HasCanonicalLines has already made strictly
        // ascending. Since ids are unique and map to distinct rows, the count equals
        // firedIndexes.Count, as the builder's MoveToImmutable needs.
        foreach (var id in command.OrderItemStableSyncIds)
            if (firedIndexes.Contains(rows[id]))
                fired.Add(id);

        var resulting = order with
        {
            Version = checked(order.Version + 1),
            Status = PosOrderItemFireRule.ResultingOrderStatus(order.Status,
                context.Policy.KitchenModuleEnabled, context.Policy.DeliveryModuleEnabled),
            Items = items.MoveToImmutable()
        };
        // "order.items-fired" is always emitted; the kitchen intent is added only when the kitchen
        // module is enabled.
        var intents = ImmutableArray.CreateBuilder<PosSideEffectIntent>();
        intents.Add(new PosSideEffectIntent("order.items-fired", order.OrderStableSyncId));
        if (context.Policy.KitchenModuleEnabled)
            intents.Add(new PosSideEffectIntent("kitchen.items-fired",
                order.OrderStableSyncId));
        return Accept(commandSha, preStateSha, order, resulting, fired.MoveToImmutable(), intents.ToImmutable());
    }

    /// <summary>
    /// A line is fireable when the fire rule reports it as waiting.
    /// </summary>
    public static bool IsFireable(PosOpenOrderItemSnapshot item)
        => item is not null
            && PosOrderItemFireRule.IsWaiting(new PosOrderItemFireRule.Line(
                item.OrderItemStableSyncId, item.IsHeld, item.FiredAtUtc, item.Status, item.Quantity));

    /// <summary>
    /// The result hash folds in both input hashes, both versions, the fired ids, the intents and
    /// the full resulting snapshot, so any change in the output changes it.
    /// </summary>
    private static PosOrderItemFireResult Accept(string? commandSha, string? preStateSha, PosOpenOrderSnapshot order,
        PosOpenOrderSnapshot resulting, ImmutableArray<string> fired, ImmutableArray<PosSideEffectIntent> sideEffects)
    {
        var sha = Hash(new { commandSha, preStateSha, Disposition = PosOrderItemFireDisposition.Accepted.ToString(),
            Order = order.OrderStableSyncId, order.Version, ResultVersion = resulting.Version, fired, sideEffects, resulting });
        return new PosOrderItemFireResult(PosOrderItemFireDisposition.Accepted, null, null, commandSha, preStateSha, sha,
            order.OrderStableSyncId, order.Version, resulting.Version, fired, sideEffects, resulting);
    }

    /// <summary>
    /// ResultSha256 is produced only when both input hashes exist; it covers them plus the
    /// rejection code.
    /// </summary>
    private static PosOrderItemFireResult Reject(string? commandSha, string? preStateSha, PosOpenOrderSnapshot? order,
        string code)
        => new(PosOrderItemFireDisposition.Rejected, code, PosOrderItemFireRejections.Message(code), commandSha,
            preStateSha, commandSha is null || preStateSha is null ? null : Hash(new { commandSha, preStateSha,
                Disposition = PosOrderItemFireDisposition.Rejected.ToString(), code }),
            order?.OrderStableSyncId, order?.Version ?? 0, order?.Version ?? 0, ImmutableArray<string>.Empty,
            ImmutableArray<PosSideEffectIntent>.Empty);

    /// <summary>
    /// Requires between 1 and MaximumLines ids in strictly ascending ordinal order. For example,
    /// ["b…", "a…"] fails because the comparison is positive, and a repeated id fails because the
    /// comparison is zero, so duplicates are also excluded.
    /// </summary>
    private static bool HasCanonicalLines(ImmutableArray<string> lines)
    {
        if (lines.Length is < 1 or > MaximumLines)
            return false;
        for (var i = 0; i < lines.Length; i++)
            if (!CanonicalGuid(lines[i]) || i > 0 && string.CompareOrdinal(lines[i - 1], lines[i]) >= 0)
                return false;
        return true;
    }

    /// <summary>
    /// The value is serialized with System.Text.Json defaults, so anonymous-type property order
    /// shapes the bytes that are hashed.
    /// </summary>
    private static string Hash(object value) => DeterministicPayloadV1.Create(JsonSerializer.Serialize(value)).Sha256Hex;

    /// <summary>
    /// Accepts only the non-empty hyphenated form that round-trips exactly; since ToString("D") is
    /// lowercase, an uppercase or braced id fails.
    /// </summary>
    private static bool CanonicalGuid(string value)
        => Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty && value == guid.ToString("D");
}

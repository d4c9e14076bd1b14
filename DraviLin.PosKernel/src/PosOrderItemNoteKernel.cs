/*
 * Decides whether a command that rewrites notes on items of one open order can be applied to a
 * signed floor snapshot, and returns an accepted, rejected or requires-online result without
 * touching any store. Evaluate runs its gates in a fixed order and the first failure decides the
 * outcome. Once the context and snapshot shapes pass, it hashes the command and the pre-state,
 * checks policy, permission and command rules, and then plans one change for each item whose
 * normalized note differs. Accept rebuilds the order with the version raised by one and money
 * fields unchanged, and folds everything into a result hash. Every other outcome goes through
 * NonAccepted.
 */
using System.Collections.Immutable;
using DraviLin.Determinism;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace DraviLin.PosKernel;

/// <summary>Pure item-note transition over one locally signed up-to-500-line floor. Notes carry no totals.</summary>
public static class PosOrderItemNoteKernel
{
    /// <summary>
    /// Evaluate compares the context's engine and contract strings ordinally against these two
    /// constants, and any difference rejects the input before hashing.
    /// </summary>
    public const string EngineVersion = "pos-kernel-v9";
    public const string ContractVersion = "pos-order-item-note-v1";
    /// <summary>
    /// The command must carry 1 to 100 lines, as enforced in HasValidCommandShape.
    /// </summary>
    private const int MaximumCommandItems = 100;
    private const int MaximumIdentityLength = 256;
    /// <summary>
    /// This is the inclusive upper bound for every snapshot money field and for the per-unit price
    /// parts.
    /// </summary>
    private const decimal MaximumPersistedMoney = 999999999999999.99m;

    public static PosOrderItemNoteResult Evaluate(PosKernelExecutionContext context, PosOrderItemNoteCommand command,
        PosOrderItemNoteSnapshot snapshot)
    {
        // This check runs before snapshot.Order is read, so a failure here carries a null order
        // id, version 0 and no hashes.
        if (!HasValidStructuralInput(context, command, snapshot)) return Reject(null, null, null, 0L, "invalid-kernel-input", "Kernel input collections and required objects must be present.");
        var order = snapshot.Order;
        // Failures from here through the snapshot-shape check report the order id and version but
        // no hashes, so NonAccepted leaves the result hash null.
        if (!string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal)) return Reject(null, null, order.OrderStableSyncId, order.Version, "kernel-version-mismatch", "The item-note kernel engine version does not match.");
        if (!string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal)) return Reject(null, null, order.OrderStableSyncId, order.Version, "kernel-contract-mismatch", "The item-note kernel contract version does not match.");
        if (!HasValidExecutionContext(context)) return Reject(null, null, order.OrderStableSyncId, order.Version, "invalid-kernel-input", "Execution context failed canonical boundary validation.");
        if (!HasValidSnapshotShape(snapshot)) return Reject(null, null, order.OrderStableSyncId, order.Version, "invalid-snapshot", "The signed note snapshot is structurally invalid.");
        // Hashing waits until the shapes are valid. Every outcome after this point carries both
        // hashes and therefore a result hash.
        var commandSha256 = ComputeCommandHash(command);
        var preStateSha256 = ComputePreStateHash(context, snapshot);
        if (!context.Policy.PosModuleEnabled) return Reject(commandSha256, preStateSha256, order, "pos-module-disabled", "The POS module is disabled by the signed business policy.");
        // Any non-null BranchId yields RequiresOnlineEvaluation rather than a rejection.
        // HasValidExecutionContext has already confirmed that such an id is canonical.
        if (context.BranchId is not null) return RequiresOnline(commandSha256, preStateSha256, order, "branch-offline-unsupported", "Branch-scoped item-note changes require online evaluation.");
        // The permission gate reads the authority's CanCreateNewOrder flag, and false rejects with
        // permission-denied.
        if (!snapshot.Authority.CanCreateNewOrder) return Reject(commandSha256, preStateSha256, order, "permission-denied", "The signed principal cannot update order item notes.");
        if (!HasValidCommandShape(command)) return Reject(commandSha256, preStateSha256, order, "invalid-note", "The item-note command is malformed or outside persisted bounds.");
        // Ids are already canonical lowercase GUIDs at this point, so ordinal Distinct catches
        // every repeat. For example, lines [A, A] give a distinct count of 1 against a length of
        // 2, which rejects.
        if (command.Items.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() != command.Items.Length) return Reject(commandSha256, preStateSha256, order, "duplicate-item", "The command repeats an order item identity.");
        if (!string.Equals(command.OrderStableSyncId, order.OrderStableSyncId, StringComparison.Ordinal)) return Reject(commandSha256, preStateSha256, order, "order-aggregate-mismatch", "Command and floor snapshot identify different orders.");
        // This is an exact optimistic-concurrency match. Because the snapshot version is always
        // above 0, a command expecting version 0 always lands here.
        if (command.ExpectedOrderVersion != order.Version) return Reject(commandSha256, preStateSha256, order, "stale-order-version", "The expected order version does not match the signed floor.");
        // Accept writes Version + 1. Stopping at long.MaxValue keeps that increment from leaving
        // the long range.
        if (order.Version == long.MaxValue) return Reject(commandSha256, preStateSha256, order, "order-version-overflow", "The aggregate version cannot be advanced.");
        if (!string.Equals(order.CurrencyCode, context.Policy.CurrencyCode, StringComparison.Ordinal)) return Reject(commandSha256, preStateSha256, order, "order-currency-mismatch", "Order currency does not match the signed tenant currency.");

        // ToDictionary cannot hit a duplicate key here because HasValidSnapshotShape required
        // distinct item ids.
        var itemsById = order.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        var planned = ImmutableArray.CreateBuilder<PlannedNoteChange>();
        foreach (var line in command.Items)
        {
            // Lines are checked in command order and the first failure ends the whole command, so
            // a partial update is never produced.
            if (!itemsById.TryGetValue(line.OrderItemStableSyncId, out var item)) return Reject(commandSha256, preStateSha256, order, "item-not-found", "A requested order item is absent from the signed floor.");
            // One terminal item turns the entire command into RequiresOnline, even when the other
            // lines are valid.
            if (IsTerminalItem(item)) return RequiresOnline(commandSha256, preStateSha256, order, "terminal-item-note-online", "Terminal item-note changes require online evaluation.");
            // Command notes already passed PosNoteTextV1.TryNormalize in the shape check, so this
            // returns their canonical form.
            var canonicalNote = NormalizeNote(line.Notes);
            // Both sides are normalized before comparing, so a note that is equal after
            // normalization plans nothing. A planned line stores the canonical note, not the raw
            // text.
            if (!string.Equals(canonicalNote, NormalizeNote(item.Notes), StringComparison.Ordinal)) planned.Add(new(line with { Notes = canonicalNote }, item));
        }
        // If every line matched its stored note, the result is a rejection and the version does
        // not advance.
        if (planned.Count == 0) return Reject(commandSha256, preStateSha256, order, "no-op", "The item-note command does not change the signed floor.");
        return Accept(context, commandSha256, preStateSha256, snapshot, planned.ToImmutable());
    }

    private static PosOrderItemNoteResult Accept(
        PosKernelExecutionContext context,
        string commandSha256,
        string preStateSha256,
        PosOrderItemNoteSnapshot snapshot,
        ImmutableArray<PlannedNoteChange> planned)
    {
        // The keys are unique because duplicate command ids were rejected earlier.
        var byId = planned.ToDictionary(plan => plan.Item.OrderItemStableSyncId, StringComparer.Ordinal);
        var lines = ImmutableArray.CreateBuilder<PosOrderItemNoteLineResult>();
        var audits = ImmutableArray.CreateBuilder<PosOrderItemNoteAuditIntent>();
        // The loop walks the snapshot's items, so items, lines and audits follow floor order, not
        // command order. For example, command [B, A] on floor [A, B, C] yields lines A then B.
        var items = ImmutableArray.CreateBuilder<PosOpenOrderItemSnapshot>(snapshot.Order.Items.Length);
        foreach (var current in snapshot.Order.Items)
        {
            if (!byId.TryGetValue(current.OrderItemStableSyncId, out var plan)) { items.Add(current); continue; }
            var replacement = current with { Notes = plan.Line.Notes };
            items.Add(replacement);
            // The previous note is recorded in normalized form so it matches the comparison made
            // in Evaluate.
            lines.Add(new(current.OrderItemStableSyncId, NormalizeNote(current.Notes), plan.Line.Notes, current.Status));
            // The user and timestamp come from the context rather than a clock, so the same input
            // always produces the same audit and hash.
            audits.Add(new(snapshot.Order.OrderStableSyncId, current.OrderItemStableSyncId, NormalizeNote(current.Notes), plan.Line.Notes, context.UserId, context.CreatedAtUtc));
        }
        // Only Version and Items change, and every money field and the status are carried over
        // from the snapshot.
        var resultingOrder = snapshot.Order with { Version = snapshot.Order.Version + 1L, Items = items.ToImmutable() };
        // Exactly two intents are emitted, both keyed by the order id.
        var sideEffects = ImmutableArray.Create(new PosSideEffectIntent("order.item-note-updated", snapshot.Order.OrderStableSyncId), new PosSideEffectIntent("kitchen.item-note-updated", snapshot.Order.OrderStableSyncId));
        // Accepted results hash a null rejection code together with the full resulting order,
        // lines, audits and effects.
        var resultHash = ComputeResultHash(commandSha256, preStateSha256, PosOrderItemNoteDisposition.Accepted, null, resultingOrder, lines.ToImmutable(), audits.ToImmutable(), sideEffects);
        return new(PosOrderItemNoteDisposition.Accepted, null, null, commandSha256, preStateSha256, resultHash,
            resultingOrder.OrderStableSyncId, snapshot.Order.Version, resultingOrder.Version, resultingOrder.TotalAmount,
            resultingOrder.DiscountAmount, resultingOrder.TaxAmount, resultingOrder.FinalAmount, resultingOrder.AmountPaid,
            resultingOrder.AmountDue, resultingOrder.ChangeAmount, resultingOrder.Status, lines.ToImmutable(), audits.ToImmutable(), sideEffects, resultingOrder);
    }

    /// <summary>
    /// Default ImmutableArrays would throw on Length or enumeration, so they are rejected before
    /// any later check uses them.
    /// </summary>
    private static bool HasValidStructuralInput(PosKernelExecutionContext context, PosOrderItemNoteCommand command, PosOrderItemNoteSnapshot snapshot)
        => context is not null && command is not null && snapshot is not null && snapshot.Order is not null && snapshot.Authority is not null && !command.Items.IsDefault && !snapshot.Order.Items.IsDefault;

    /// <summary>
    /// CreatedAtUtc must carry a zero offset, and the currency code must be 1 to 3 untrimmed
    /// characters.
    /// </summary>
    private static bool HasValidExecutionContext(PosKernelExecutionContext context)
        => context.BusinessId > 0 && IsOptionalCanonicalStableId(context.BranchId) && IsBoundedText(context.NodeId, 128) && IsDurableIdentity(context.DeviceId) && IsCanonicalStableId(context.UserId) && IsBoundedText(context.SnapshotVersion, 128) && IsCanonicalStableId(context.OperationId) && IsDurableIdentity(context.IdempotencyKey) && context.CreatedAtUtc.Offset == TimeSpan.Zero && IsBoundedText(context.Policy.CurrencyCode, 3);

    /// <summary>
    /// Note bounds are delegated entirely to PosNoteTextV1.TryNormalize, and a null note counts as
    /// valid only if that call accepts it.
    /// </summary>
    private static bool HasValidCommandShape(PosOrderItemNoteCommand command)
        => IsCanonicalStableId(command.OrderStableSyncId) && command.ExpectedOrderVersion >= 0 && command.Items.Length is > 0 and <= MaximumCommandItems && command.Items.All(item => IsCanonicalStableId(item.OrderItemStableSyncId) && IsBoundedNullableCommandNote(item.Notes));

    /// <summary>
    /// The order needs version 1 or higher and 1 to 500 items with distinct ids. Stored notes must
    /// be at most 500 characters, carry no surrounding whitespace and contain no control
    /// characters.
    /// </summary>
    private static bool HasValidSnapshotShape(PosOrderItemNoteSnapshot snapshot)
        => IsLowercaseSha256(snapshot.SnapshotHash) && IsLowercaseSha256(snapshot.Order.SnapshotHash) && IsCanonicalStableId(snapshot.Order.OrderStableSyncId) && IsOptionalCanonicalStableId(snapshot.Order.TableStableSyncId) && snapshot.Order.Version > 0 && IsBoundedText(snapshot.Order.OrderType, 32) && IsBoundedText(snapshot.Order.Status, 64) && IsBoundedText(snapshot.Order.CurrencyCode, 3) && IsMoneyInRange(snapshot.Order.TotalAmount) && IsMoneyInRange(snapshot.Order.DiscountAmount) && IsMoneyInRange(snapshot.Order.TaxAmount) && IsMoneyInRange(snapshot.Order.FinalAmount) && IsMoneyInRange(snapshot.Order.AmountPaid) && IsMoneyInRange(snapshot.Order.AmountDue) && IsMoneyInRange(snapshot.Order.ChangeAmount) && snapshot.Order.Items.Length is > 0 and <= 500 && snapshot.Order.Items.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() == snapshot.Order.Items.Length && snapshot.Order.Items.All(item => IsCanonicalStableId(item.OrderItemStableSyncId) && IsOptionalCanonicalStableId(item.ProductStableSyncId) && IsOptionalCanonicalStableId(item.VariantStableSyncId) && IsOptionalCanonicalStableId(item.MenuStableSyncId) && IsBoundedText(item.Status, 64) && IsBoundedText(item.PreparationStatus, 64) && item.Quantity > 0 && item.QuantityPaid >= 0 && item.QuantityPaid <= item.Quantity && IsMoneyInRange(item.TotalPrice) && PosOrderLineMoney.HasValidPerUnitParts(item.UnitPrice, item.OptionsExtraPerUnit, item.ExtraChargePerUnit, MaximumPersistedMoney) && !item.SelectedOptions.IsDefault && item.SelectedOptions.All(option => option is not null) && IsCanonicalNullableNote(item.Notes));

    /// <summary>
    /// The three terminal statuses are matched case-insensitively, so "cancelled" counts the same
    /// as "Cancelled".
    /// </summary>
    private static bool IsTerminalItem(PosOpenOrderItemSnapshot item)
        => item.Status.Equals("Cancelled", StringComparison.OrdinalIgnoreCase) || item.Status.Equals("Returned", StringComparison.OrdinalIgnoreCase) || item.Status.Equals("Refunded", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// If normalization fails, the raw value, which may be null, is returned unchanged.
    /// </summary>
    private static string NormalizeNote(string value) => PosNoteTextV1.TryNormalize(value, out var normalized) ? normalized : value;

    /// <summary>
    /// Items are serialized as received, before normalization, so two commands whose notes differ
    /// only in ways normalization removes still hash differently.
    /// </summary>
    private static string ComputeCommandHash(PosOrderItemNoteCommand command) => DeterministicPayloadV1.Create(JsonSerializer.Serialize(new { command.OrderStableSyncId, command.ExpectedOrderVersion, command.Items })).Sha256Hex;

    /// <summary>
    /// The timestamp is serialized through DeterministicUtcTimestampV1.Format, and the full policy
    /// and snapshot are included, so any change to the floor changes this hash.
    /// </summary>
    private static string ComputePreStateHash(PosKernelExecutionContext context, PosOrderItemNoteSnapshot snapshot)
        => DeterministicPayloadV1.Create(JsonSerializer.Serialize(new { context.BusinessId, context.BranchId, context.NodeId, context.DeviceId, context.UserId, context.EngineVersion, context.ContractVersion, context.SnapshotVersion, context.OperationId, context.IdempotencyKey, CreatedAtUtc = DeterministicUtcTimestampV1.Format(context.CreatedAtUtc), context.Policy, Snapshot = snapshot })).Sha256Hex;

    /// <summary>
    /// Accepted and non-accepted results share this payload shape. A non-accepted result hashes its
    /// code with a null order and empty collections.
    /// </summary>
    private static string ComputeResultHash(
        string commandSha256,
        string preStateSha256,
        PosOrderItemNoteDisposition disposition,
        string? rejectionCode,
        PosOpenOrderSnapshot? resultingOrder,
        ImmutableArray<PosOrderItemNoteLineResult> updatedLines,
        ImmutableArray<PosOrderItemNoteAuditIntent> auditIntents,
        ImmutableArray<PosSideEffectIntent> sideEffectIntents)
        => DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            CommandSha256 = commandSha256,
            PreStateSha256 = preStateSha256,
            Disposition = disposition.ToString(),
            RejectionCode = rejectionCode,
            ResultingOrder = resultingOrder,
            UpdatedLines = updatedLines,
            AuditIntents = auditIntents,
            SideEffectIntents = sideEffectIntents,
        })).Sha256Hex;

    /// <summary>
    /// Only the lowercase hyphenated "D" form of a non-empty GUID passes. An uppercase GUID parses
    /// but fails the round-trip comparison with ToString("D").
    /// </summary>
    private static bool IsCanonicalStableId(string? value) => value is not null && Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty && StringComparer.Ordinal.Equals(value, parsed.ToString("D"));
    private static bool IsOptionalCanonicalStableId(string? value) => value is null || IsCanonicalStableId(value);
    /// <summary>
    /// The value must be exactly 64 characters of lowercase hex, and uppercase digits fail.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) => value is { Length: 64 } && value.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    /// <summary>
    /// Empty, whitespace-only and padded strings fail, since a trimmed value must equal the
    /// original.
    /// </summary>
    private static bool IsBoundedText(string? value, int maximumLength) => value is { Length: > 0 } && value.Length <= maximumLength && string.Equals(value, value.Trim(), StringComparison.Ordinal);
    /// <summary>
    /// Unlike IsBoundedText, this accepts null and also the empty string.
    /// </summary>
    private static bool IsBoundedNullableText(string? value, int maximumLength) => value is null || value.Length <= maximumLength && string.Equals(value, value.Trim(), StringComparison.Ordinal);
    private static bool IsBoundedNullableCommandNote(string? value) => PosNoteTextV1.TryNormalize(value, out _);
    /// <summary>
    /// With a null value, value?.Any(...) is null, null != true holds, and so null notes pass.
    /// </summary>
    private static bool IsCanonicalNullableNote(string? value) => IsBoundedNullableText(value, 500) && value?.Any(char.IsControl) != true;
    /// <summary>
    /// The value must be 1 to 128 characters drawn only from ASCII letters, digits and the
    /// characters ':', '.', '_', '-' and '~'.
    /// </summary>
    private static bool IsDurableIdentity(string? value) => value is { Length: > 0 and <= 128 } && string.Equals(value, value.Trim(), StringComparison.Ordinal) && value.All(character => character is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or ':' or '.' or '_' or '-' or '~');
    /// <summary>
    /// Negative amounts fail, and the bound is inclusive.
    /// </summary>
    private static bool IsMoneyInRange(decimal value) => value >= 0 && value <= MaximumPersistedMoney;

    /// <summary>
    /// A requires-online result keeps the order's current version, the same as a rejection.
    /// </summary>
    private static PosOrderItemNoteResult RequiresOnline(string? commandSha256, string? preStateSha256, PosOpenOrderSnapshot order, string code, string message)
        => NonAccepted(PosOrderItemNoteDisposition.RequiresOnlineEvaluation, commandSha256, preStateSha256, order.OrderStableSyncId, order.Version, code, message);
    private static PosOrderItemNoteResult Reject(string? commandSha256, string? preStateSha256, PosOpenOrderSnapshot order, string code, string message)
        => Reject(commandSha256, preStateSha256, order.OrderStableSyncId, order.Version, code, message);
    private static PosOrderItemNoteResult Reject(string? commandSha256, string? preStateSha256, string? orderStableSyncId, long previousOrderVersion, string code, string message)
        => NonAccepted(PosOrderItemNoteDisposition.Rejected, commandSha256, preStateSha256, orderStableSyncId, previousOrderVersion, code, message);

    /// <summary>
    /// In every non-accepted result the new version equals the previous one, all money fields are
    /// 0, the status and resulting order are null, and the collections are empty.
    /// </summary>
    private static PosOrderItemNoteResult NonAccepted(PosOrderItemNoteDisposition disposition, string? commandSha256, string? preStateSha256, string? orderStableSyncId, long previousOrderVersion, string code, string message)
    {
        var lines = ImmutableArray<PosOrderItemNoteLineResult>.Empty;
        var audits = ImmutableArray<PosOrderItemNoteAuditIntent>.Empty;
        var effects = ImmutableArray<PosSideEffectIntent>.Empty;
        // The result hash is null whenever either input hash is missing, which covers the early
        // rejections in Evaluate.
        var resultHash = commandSha256 is null || preStateSha256 is null ? null : ComputeResultHash(commandSha256, preStateSha256, disposition, code, null, lines, audits, effects);
        return new(disposition, code, message, commandSha256, preStateSha256, resultHash, orderStableSyncId, previousOrderVersion,
            previousOrderVersion, 0m, 0m, 0m, 0m, 0m, 0m, 0m, null, lines, audits, effects, null);
    }

    /// <summary>
    /// This pairs the command line, already rewritten with its canonical note, with the floor item
    /// it replaces.
    /// </summary>
    private sealed record PlannedNoteChange(PosOrderItemNoteLineCommand Line, PosOpenOrderItemSnapshot Item);
}

/*
 * Decides whether a single stock change to one inventory item is accepted, rejected or must be
 * sent online, as a pure function of an execution context, a command and a signed snapshot.
 * Evaluate runs an ordered chain of gates and returns on the first failure: null inputs, engine
 * and contract versions, context and snapshot shape, policy, branch, authority, command form,
 * snapshot binding, business and item identity, replay of an earlier operation, version staleness
 * and item support. ApplyDelta then computes the new quantity and the ledger intents. Once the
 * command and pre-state hashes exist, BuildResult adds a result hash over the outcome. Results
 * from earlier gates carry none. The class holds no mutable state, so callers must persist the
 * returned item and intents themselves.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public static class PosInventoryStockMutationKernel
{
    /// <summary>
    /// The context must carry this exact string, compared ordinally. It is also part of the result
    /// hash payload.
    /// </summary>
    public const string EngineVersion = "pos-inventory-stock-mutation-kernel-v1";
    /// <summary>
    /// It is checked against the context like EngineVersion. It is also serialized first into the
    /// command hash, so a different contract string changes every command hash.
    /// </summary>
    public const string ContractVersion = "pos-inventory-stock-mutation-v1";
    /// <summary>
    /// Upper bound on the absolute QuantityDelta a command may carry, checked in HasValidCommand.
    /// </summary>
    static readonly decimal MaximumAbsoluteDelta = 999999999m;
    /// <summary>
    /// Upper bound for the stock ApplyDelta may produce. It matches the upper limit
    /// HasValidSnapshot accepts for snapshot and proof quantities.
    /// </summary>
    static readonly decimal MaximumStockQuantity = 999999999.999999m;
    const int MaximumIdentityLength = 256;
    const int MaximumReasonLength = 100;
    const int MaximumNoteLength = 500;
    /// <summary>
    /// Membership is ordinal, so a waste reason must match one of these exactly. For example,
    /// "spoilage" in lower case fails HasValidCommand.
    /// </summary>
    static readonly HashSet<string> WasteReasons = new(
        ["Spoilage", "Expired", "Damage", "PreparationError", "QualityIssue", "Other"],
        StringComparer.Ordinal);

    /// <summary>
    /// Each gate returns immediately. The two hashes are computed only after the context and
    /// snapshot pass validation, so results from the first four gates have null hashes and no
    /// result hash.
    /// </summary>
    public static PosInventoryStockMutationResult Evaluate(
        PosKernelExecutionContext context,
        PosInventoryStockMutationCommand command,
        PosInventoryStockMutationSnapshot snapshot)
    {
        // This runs before any member is read, because every later step dereferences these
        // objects.
        if (!HasStructuralInput(context, command, snapshot))
        {
            // The item may itself be null here, so no item id is reported and the version is 0.
            return Reject(null, null, null, 0, "invalid-kernel-input",
                "The inventory stock mutation input is incomplete.");
        }

        var item = snapshot.Item;
        // Version and contract are compared before HasValidContext, so a context from another
        // engine gets this code rather than invalid-snapshot.
        if (!string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal))
        {
            return Reject(null, null, item.ItemStableSyncId, item.Version,
                "kernel-version-mismatch", "The inventory stock mutation engine version does not match.");
        }

        if (!string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal))
        {
            return Reject(null, null, item.ItemStableSyncId, item.Version,
                "kernel-contract-mismatch", "The inventory stock mutation contract version does not match.");
        }

        // One code covers both a malformed context and a malformed snapshot.
        if (!HasValidContext(context) || !HasValidSnapshot(snapshot))
        {
            return Reject(null, null, item.ItemStableSyncId, item.Version,
                "invalid-snapshot", "The signed inventory snapshot is invalid.");
        }

        // The pre-state hash covers the whole context and snapshot, including any
        // ExistingOperation proof. Two evaluations match only if every signed input is identical.
        var commandSha256 = ComputeCommandPayload(command).Sha256Hex;
        var preStateSha256 = ComputePreStatePayload(context, snapshot).Sha256Hex;

        // Both modules must be enabled in the signed policy.
        if (!context.Policy.PosModuleEnabled || !context.Policy.StockModuleEnabled)
        {
            return Reject(commandSha256, preStateSha256, item,
                "stock-module-disabled", "The signed policy does not allow stock mutations.");
        }

        if (context.BranchId != item.BranchId)
        {
            return Reject(commandSha256, preStateSha256, item, "inventory-branch-mismatch",
                "The signed inventory snapshot is not bound to this branch.");
        }

        // ValidateAuthority returns results without hashes. Only their disposition, code and
        // message are reused here, rebuilt with both hashes so the final result gets a result
        // hash. Authority is checked before the command's form, so an unauthorised malformed
        // command reports the authority problem.
        var authorityRejection = ValidateAuthority(context, snapshot.Authority, command.Action);
        if (authorityRejection is not null)
        {
            return authorityRejection.Disposition == PosInventoryStockDisposition.RequiresOnline
                ? RequiresOnline(commandSha256, preStateSha256, item,
                    authorityRejection.RejectionCode!, authorityRejection.RejectionMessage!)
                : Reject(commandSha256, preStateSha256, item,
                    authorityRejection.RejectionCode!, authorityRejection.RejectionMessage!);
        }

        // Canonical form is checked only after authority. Its failures still carry both hashes.
        if (!HasValidCommand(command))
        {
            return Reject(commandSha256, preStateSha256, item,
                "invalid-inventory-command", "The inventory stock mutation command is not canonical.");
        }

        // Binds the command to the exact signed snapshot; HasValidSnapshot already requires
        // snapshot.SnapshotHash to equal the item's hash. A retried operation carries the snapshot
        // hash it was first bound to, which the replay binds through the recorded command hash.
        if (snapshot.ExistingOperation is null &&
            !string.Equals(command.ExpectedInventorySnapshotSha256,
                snapshot.SnapshotHash, StringComparison.Ordinal))
        {
            return Reject(commandSha256, preStateSha256, item, "inventory-snapshot-mismatch",
                "The command is not bound to the exact signed inventory snapshot.");
        }

        if (item.BusinessId != context.BusinessId)
        {
            return Reject(commandSha256, preStateSha256, item,
                "inventory-business-mismatch", "The signed inventory item is not bound to this business.");
        }

        // string.Equals treats two nulls as equal, so an item with no parent matches a command
        // that also has none.
        if (!string.Equals(command.ItemStableSyncId, item.ItemStableSyncId, StringComparison.Ordinal) ||
            command.ItemKind != item.ItemKind ||
            !string.Equals(command.ParentProductStableSyncId, item.ParentProductStableSyncId,
                StringComparison.Ordinal))
        {
            return Reject(commandSha256, preStateSha256, item,
                "inventory-item-mismatch", "The command and signed inventory item do not match.");
        }

        // A retry is answered from the signed proof before the version and support checks. Its
        // outcome does not depend on the item's current version or state.
        if (snapshot.ExistingOperation is not null)
        {
            return ReplayExistingOperation(commandSha256, preStateSha256, context, command, snapshot);
        }

        // Only fresh operations must name the current version. The replay branch above never
        // compares it.
        if (command.ExpectedItemVersion != item.Version)
        {
            return Reject(commandSha256, preStateSha256, item,
                "stale-inventory-version", "The inventory item version is stale.");
        }

        // Recipe and variant-derived cases come back as RequiresOnline, and every other
        // unsupported case as Rejected.
        var unsupported = ValidateSupportedItem(item, command.Action);
        if (unsupported is not null)
        {
            return unsupported.Value.RequiresOnline
                ? RequiresOnline(commandSha256, preStateSha256, item,
                    unsupported.Value.Code, unsupported.Value.Message)
                : Reject(commandSha256, preStateSha256, item,
                    unsupported.Value.Code, unsupported.Value.Message);
        }

        return ApplyDelta(commandSha256, preStateSha256, context, command, item);
    }

    static PosInventoryStockMutationResult ApplyDelta(
        string commandSha256,
        string preStateSha256,
        PosKernelExecutionContext context,
        PosInventoryStockMutationCommand command,
        PosInventoryItemSnapshot item)
    {
        // HasValidCommand requires a positive delta for waste, so this just makes waste a
        // decrease. For example, waste 3 becomes -3.
        var requestedDelta = command.Action == PosInventoryStockAction.RecordWaste
            ? -Math.Abs(command.QuantityDelta)
            : command.QuantityDelta;
        var rawNext = item.StockQuantity + requestedDelta;
        // Under the Reject policy, any drop below zero fails. For example, stock 4 with an
        // adjustment of -5 gives rawNext -1 and is rejected.
        if (rawNext < 0m &&
            command.NegativeStockPolicy == PosInventoryNegativeStockPolicy.Reject)
        {
            return Reject(commandSha256, preStateSha256, item,
                "quantity-exceeds-current-stock", "Quantity exceeds current stock.");
        }

        // The resulting stock must stay within the bound HasValidSnapshot reads it back with.
        if (rawNext > MaximumStockQuantity)
        {
            return Reject(commandSha256, preStateSha256, item,
                "stock-quantity-out-of-range", "The resulting stock exceeds the persisted stock range.");
        }

        // With a policy other than Reject, the stock is clamped at zero, so the
        // applied delta can be smaller than the requested one: stock 4, waste 10 gives rawNext -6,
        // nextQuantity 0 and appliedDelta -4.
        var nextQuantity = Math.Max(0m, rawNext);
        var appliedDelta = nextQuantity - item.StockQuantity;
        // PhysicalCount is applied as a delta, the same way as ManualAdjustment. A zero result for
        // these two actions is accepted with the item unchanged, no version bump and no ledger
        // intents. Waste is excluded: stock 0 with waste 3 still bumps the version and writes both
        // ledgers, with an applied delta of 0.
        if (appliedDelta == 0m && command.Action is
            PosInventoryStockAction.ManualAdjustment or PosInventoryStockAction.PhysicalCount)
        {
            return Accept(commandSha256, preStateSha256, item, item, appliedDelta, false,
                [], []);
        }
        // Guards the version increment below against overflow.
        if (item.Version == long.MaxValue)
        {
            return Reject(commandSha256, preStateSha256, item,
                "aggregate-version-overflow", "An inventory item version cannot be advanced.");
        }

        // The record copy changes only the version and the quantity. Every other item field
        // carries over.
        var resultingItem = item with
        {
            Version = item.Version + 1,
            StockQuantity = nextQuantity,
        };
        // Records the before, requested, applied and after quantities, so a clamped move shows
        // both deltas. Waste reasons are prefixed, so Spoilage is stored as "Waste:Spoilage".
        // LedgerKind picks stock-movement for ingredients.
        var stockLedgerIntent = new PosInventoryStockLedgerIntent(
            LedgerKind(item.ItemKind),
            context.OperationId,
            context.BusinessId,
            context.BranchId,
            item.ItemKind,
            item.ItemStableSyncId,
            item.ParentProductStableSyncId,
            item.StockQuantity,
            requestedDelta,
            appliedDelta,
            nextQuantity,
            command.Action == PosInventoryStockAction.RecordWaste
                ? $"Waste:{command.Reason!}"
                : command.Reason,
            command.Note,
            context.UserId,
            context.CreatedAtUtc,
            item.UnitStableSyncId,
            item.UnitCost);
        // The waste id is derived from the operation id, so the same operation always yields the
        // same id. The wasted quantity is the requested amount, not the clamped one: stock 4 with
        // waste 10 records 10 wasted while stock falls by 4.
        var wasteLedgerIntents = command.Action == PosInventoryStockAction.RecordWaste
            ? ImmutableArray.Create(new PosInventoryWasteLedgerIntent(
                $"waste:{context.OperationId}",
                context.BusinessId,
                context.BranchId,
                item.ItemKind,
                item.ItemStableSyncId,
                Math.Abs(command.QuantityDelta),
                command.Reason!,
                command.Note,
                context.UserId,
                context.CreatedAtUtc))
            : [];
        return Accept(commandSha256, preStateSha256, item, resultingItem, appliedDelta, false,
            [stockLedgerIntent], wasteLedgerIntents);
    }

    /// <summary>
    /// Answers a retried operation from the signed proof already in the snapshot. A proof for
    /// another operation id goes online. The same id with a different command hash is rejected as a
    /// collision. An exact match is accepted as a duplicate with no new intents.
    /// </summary>
    static PosInventoryStockMutationResult ReplayExistingOperation(
        string commandSha256,
        string preStateSha256,
        PosKernelExecutionContext context,
        PosInventoryStockMutationCommand command,
        PosInventoryStockMutationSnapshot snapshot)
    {
        var existing = snapshot.ExistingOperation!;
        var item = snapshot.Item;

        if (!string.Equals(existing.OperationStableSyncId,
                context.OperationId, StringComparison.Ordinal))
        {
            return RequiresOnline(commandSha256, preStateSha256, item,
                "foreign-operation-proof-online-required",
                "The signed duplicate proof belongs to a different operation.");
        }

        // The command hash includes the expected version and the snapshot hash, so a retry must
        // repeat the first attempt's command field for field.
        if (!string.Equals(existing.CommandSha256, commandSha256, StringComparison.Ordinal))
        {
            return Reject(commandSha256, preStateSha256, item,
                "operation-id-collision",
                "The operation id was already used with a different inventory payload.");
        }

        // The item is passed as both before and after, so the result reports the current stock
        // twice. The applied delta comes from the proof, not from a new computation.
        return Accept(commandSha256, preStateSha256, item, item, existing.AppliedDelta, true,
            [], []);
    }

    /// <summary>
    /// Checks only the reference inputs that Evaluate reads before its other validations. Field
    /// contents are checked later.
    /// </summary>
    static bool HasStructuralInput(
        PosKernelExecutionContext context,
        PosInventoryStockMutationCommand command,
        PosInventoryStockMutationSnapshot snapshot) =>
        context is not null && context.Policy is not null && command is not null &&
        snapshot is not null && snapshot.Item is not null;

    /// <summary>
    /// CreatedAtUtc must have a zero offset. The scope hash and role version must both be absent
    /// (null and 0) or both present. The absent pair passes here but later fails ValidateAuthority,
    /// which requires a positive role version equal to the context's. The currency code is checked
    /// only for length 3.
    /// </summary>
    static bool HasValidContext(PosKernelExecutionContext context) =>
        context.BusinessId > 0 &&
        context.CreatedAtUtc.Offset == TimeSpan.Zero &&
        IsBoundedIdentity(context.NodeId) &&
        PosDeliveryLifecycleKernel.HasCanonicalLocalDeviceIdentity(context.DeviceId) &&
        IsCanonicalStableId(context.UserId) &&
        IsCanonicalStableId(context.OperationId) &&
        IsBoundedIdentity(context.IdempotencyKey) &&
        IsBoundedIdentity(context.SnapshotVersion) &&
        context.Policy.CurrencyCode?.Length == 3 &&
        ((context.UserScopeSha256 is null && context.RoleVersion == 0) ||
         (IsLowercaseSha256(context.UserScopeSha256) && context.RoleVersion > 0));

    /// <summary>
    /// Returns null when the action is allowed. A missing authority, or one whose hash is not
    /// lowercase hex, needs online. A binding mismatch or a missing permission is rejected. Waste
    /// needs CanRecordWaste, and every other action needs CanAdjustInventory.
    /// </summary>
    static PosInventoryStockMutationResult? ValidateAuthority(
        PosKernelExecutionContext context,
        PosInventoryAuthoritySnapshot? authority,
        PosInventoryStockAction action)
    {
        if (authority is null || !IsLowercaseSha256(authority.AuthoritySha256))
        {
            return AuthorityRequiresOnline("inventory-authority-required",
                "A signed inventory authority artifact is required.");
        }

        if (authority.BusinessId != context.BusinessId ||
            authority.BranchId != context.BranchId ||
            !string.Equals(authority.UserStableSyncId, context.UserId, StringComparison.Ordinal) ||
            !string.Equals(authority.UserScopeSha256, context.UserScopeSha256, StringComparison.Ordinal) ||
            authority.RoleVersion != context.RoleVersion ||
            authority.RoleVersion <= 0)
        {
            return AuthorityReject("inventory-authority-mismatch",
                "The signed inventory authority is not bound to this user context.");
        }

        return action switch
        {
            PosInventoryStockAction.RecordWaste when !authority.CanRecordWaste =>
                AuthorityReject("inventory-permission-denied",
                    "The signed user authority does not allow this inventory mutation."),
            not PosInventoryStockAction.RecordWaste when !authority.CanAdjustInventory =>
                AuthorityReject("inventory-permission-denied",
                    "The signed user authority does not allow this inventory mutation."),
            _ => null,
        };
    }

    /// <summary>
    /// Builds a placeholder result without hashes or item data. Evaluate reads only its
    /// disposition, code and message.
    /// </summary>
    static PosInventoryStockMutationResult AuthorityRequiresOnline(string code, string message) =>
        new(PosInventoryStockDisposition.RequiresOnline, code, message,
            null, null, null, ImmutableArray<byte>.Empty, false, null,
            0, 0, 0m, 0m, 0m, null, [], []);

    static PosInventoryStockMutationResult AuthorityReject(string code, string message) =>
        AuthorityRequiresOnline(code, message) with
        {
            Disposition = PosInventoryStockDisposition.Rejected,
        };

    /// <summary>
    /// Every action must pass the shared checks. PhysicalCount is then exempt from the non-zero and
    /// reason rules, so a zero count passes. Other actions need a non-zero delta and acceptable
    /// reason text, which may be null. Waste also needs a positive delta and one of the listed
    /// reasons.
    /// </summary>
    static bool HasValidCommand(PosInventoryStockMutationCommand command)
    {
        if (!IsCanonicalStableId(command.ItemStableSyncId) ||
            !IsOptionalCanonicalStableId(command.ParentProductStableSyncId) ||
            command.ExpectedItemVersion <= 0 ||
            !IsLowercaseSha256(command.ExpectedInventorySnapshotSha256) ||
            Math.Abs(command.QuantityDelta) > MaximumAbsoluteDelta ||
            !HasMaximumScale(command.QuantityDelta, 3) ||
            !IsOptionalText(command.Note, MaximumNoteLength))
        {
            return false;
        }

        if (command.Action == PosInventoryStockAction.PhysicalCount)
        {
            return true;
        }

        if (command.QuantityDelta == 0 || !IsOptionalText(command.Reason, MaximumReasonLength))
        {
            return false;
        }

        return command.Action != PosInventoryStockAction.RecordWaste ||
            (command.QuantityDelta > 0 && WasteReasons.Contains(command.Reason!));
    }

    /// <summary>
    /// Bits 16 to 23 of the fourth element from decimal.GetBits hold the scale. Trailing zeros
    /// count: 1.500m has scale 3 and passes, but 1.5000m has scale 4 and fails.
    /// </summary>
    static bool HasMaximumScale(decimal value, int maximumScale) =>
        ((decimal.GetBits(value)[3] >> 16) & 0x7F) <= maximumScale;

    /// <summary>
    /// The outer snapshot hash must be lowercase hex and equal the item's own hash. Stock must lie
    /// within plus or minus 999999999.999999. A ProductVariant must name its parent. A null
    /// BranchId passes the length test.
    /// </summary>
    static bool HasValidSnapshot(PosInventoryStockMutationSnapshot snapshot)
    {
        var item = snapshot.Item;
        if (!IsLowercaseSha256(snapshot.SnapshotHash) ||
            !string.Equals(snapshot.SnapshotHash, item.SnapshotHash, StringComparison.Ordinal) ||
            item.BusinessId <= 0 ||
            item.BranchId is { Length: > MaximumIdentityLength } ||
            !IsCanonicalStableId(item.ItemStableSyncId) ||
            item.Version <= 0 || item.Version >= long.MaxValue ||
            !IsOptionalCanonicalStableId(item.ParentProductStableSyncId) ||
            item.StockQuantity is < -999999999.999999m or > 999999999.999999m ||
            !IsOptionalCanonicalStableId(item.UnitStableSyncId) ||
            item.UnitCost < 0 ||
            (item.ItemKind == PosInventoryItemKind.ProductVariant &&
                item.ParentProductStableSyncId is null))
        {
            return false;
        }

        // An existing-operation proof, when present, must hold a canonical id, a lowercase command
        // hash, stock values in range and bounded ledger-kind text.
        if (snapshot.ExistingOperation is { } existing &&
            (!IsCanonicalStableId(existing.OperationStableSyncId) ||
             !IsLowercaseSha256(existing.CommandSha256) ||
             existing.StockBefore is < -999999999.999999m or > 999999999.999999m ||
             existing.StockAfter is < -999999999.999999m or > 999999999.999999m ||
             !IsOptionalText(existing.LedgerKind, MaximumIdentityLength)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The checks run in order and the first match wins. Inactive items, disabled tracking, variant
    /// waste and mismatched variant parents are rejected. Recipe-driven and variant-derived
    /// products return RequiresOnline true. Null means the item is supported.
    /// </summary>
    static (bool RequiresOnline, string Code, string Message)? ValidateSupportedItem(
        PosInventoryItemSnapshot item,
        PosInventoryStockAction action)
    {
        if (!item.IsActive)
        {
            return (false, "inventory-item-inactive",
                "The inventory item is inactive.");
        }

        if (!item.StockTrackingEnabled)
        {
            return (false, "stock-tracking-disabled",
                "Stock tracking is disabled for this item.");
        }

        if (action == PosInventoryStockAction.RecordWaste &&
            item.ItemKind == PosInventoryItemKind.ProductVariant)
        {
            return (false, "variant-waste-unsupported",
                "Variant waste requires a canonical variant waste ledger.");
        }

        // && binds tighter than ||, so this matches a product with a recipe or a variant whose
        // parent has one.
        if (item.ItemKind == PosInventoryItemKind.Product && item.HasRecipe ||
            item.ItemKind == PosInventoryItemKind.ProductVariant && item.ParentHasRecipe)
        {
            return (true, "recipe-component-target-required",
                "Recipe-driven finished products must be adjusted through explicit ingredient or variant stock targets.");
        }

        if (item.ItemKind == PosInventoryItemKind.Product && item.HasVariants)
        {
            return (true, "variant-derived-stock-online-required",
                "Variant-derived product stock must be adjusted through variants.");
        }

        if (item.ItemKind == PosInventoryItemKind.ProductVariant)
        {
            if (!item.ParentStockTrackingEnabled || !item.ParentHasVariants)
            {
                return (false, "variant-parent-mismatch",
                    "The signed variant parent is not a tracked variant product.");
            }
        }

        return null;
    }

    /// <summary>
    /// Ingredients get "stock-movement" and every other kind gets "stock-adjustment".
    /// </summary>
    static string LedgerKind(PosInventoryItemKind itemKind) => itemKind switch
    {
        PosInventoryItemKind.Ingredient => "stock-movement",
        _ => "stock-adjustment",
    };

    /// <summary>
    /// Enums are serialized by name through ToString, so the hash does not depend on their numeric
    /// values. The hash covers only the fields listed here.
    /// </summary>
    static DeterministicPayload ComputeCommandPayload(
        PosInventoryStockMutationCommand command) =>
        DeterministicPayloadV1.Create(System.Text.Json.JsonSerializer.Serialize(new
        {
            ContractVersion,
            command.ItemStableSyncId,
            ItemKind = command.ItemKind.ToString(),
            command.ExpectedItemVersion,
            command.ExpectedInventorySnapshotSha256,
            Action = command.Action.ToString(),
            command.QuantityDelta,
            command.Reason,
            command.Note,
            NegativeStockPolicy = command.NegativeStockPolicy.ToString(),
            command.ParentProductStableSyncId,
        }));

    /// <summary>
    /// Hashes the whole context, including its Policy, and the whole snapshot. The timestamp goes
    /// through the shared UTC formatter rather than raw serialization.
    /// </summary>
    static DeterministicPayload ComputePreStatePayload(
        PosKernelExecutionContext context,
        PosInventoryStockMutationSnapshot snapshot) =>
        DeterministicPayloadV1.Create(System.Text.Json.JsonSerializer.Serialize(new
        {
            context.BusinessId,
            context.BranchId,
            context.NodeId,
            context.DeviceId,
            context.UserId,
            context.UserScopeSha256,
            context.RoleVersion,
            context.EngineVersion,
            context.ContractVersion,
            context.SnapshotVersion,
            context.OperationId,
            context.IdempotencyKey,
            CreatedAtUtc = DeterministicUtcTimestampV1.Format(context.CreatedAtUtc),
            context.Policy,
            snapshot,
        }));

    /// <summary>
    /// Before values come from previousItem and after values from resultingItem. For an unchanged
    /// item the two are the same.
    /// </summary>
    static PosInventoryStockMutationResult Accept(
        string commandSha256,
        string preStateSha256,
        PosInventoryItemSnapshot previousItem,
        PosInventoryItemSnapshot resultingItem,
        decimal appliedDelta,
        bool isDuplicate,
        ImmutableArray<PosInventoryStockLedgerIntent> stockLedgerIntents,
        ImmutableArray<PosInventoryWasteLedgerIntent> wasteLedgerIntents) =>
        BuildResult(PosInventoryStockDisposition.Accepted, null, null, commandSha256,
            preStateSha256, isDuplicate, previousItem.ItemStableSyncId, previousItem.Version,
            resultingItem.Version, previousItem.StockQuantity, resultingItem.StockQuantity,
            appliedDelta, resultingItem, stockLedgerIntents, wasteLedgerIntents);

    static PosInventoryStockMutationResult Reject(
        string? commandSha256,
        string? preStateSha256,
        PosInventoryItemSnapshot item,
        string code,
        string message) =>
        Reject(commandSha256, preStateSha256, item.ItemStableSyncId,
            item.Version, code, message);

    /// <summary>
    /// Rejections report zero stock and an unchanged version with no resulting item. The item id
    /// and version may still be set.
    /// </summary>
    static PosInventoryStockMutationResult Reject(
        string? commandSha256,
        string? preStateSha256,
        string? itemStableSyncId,
        long previousItemVersion,
        string code,
        string message) =>
        BuildResult(PosInventoryStockDisposition.Rejected, code, message,
            commandSha256, preStateSha256, false, itemStableSyncId, previousItemVersion,
            previousItemVersion, 0m, 0m, 0m, null, [], []);

    /// <summary>
    /// Unlike Reject, this reports the current stock as both before and after.
    /// </summary>
    static PosInventoryStockMutationResult RequiresOnline(
        string commandSha256,
        string preStateSha256,
        PosInventoryItemSnapshot item,
        string code,
        string message) =>
        BuildResult(PosInventoryStockDisposition.RequiresOnline, code, message,
            commandSha256, preStateSha256, false, item.ItemStableSyncId, item.Version,
            item.Version, item.StockQuantity, item.StockQuantity, 0m, null, [], []);

    /// <summary>
    /// When either input hash is missing, the result has no result hash and empty canonical bytes.
    /// Otherwise the hash covers the rejection code but not the message, so rewording a message
    /// does not change it.
    /// </summary>
    static PosInventoryStockMutationResult BuildResult(
        PosInventoryStockDisposition disposition,
        string? rejectionCode,
        string? rejectionMessage,
        string? commandSha256,
        string? preStateSha256,
        bool IsDuplicate,
        string? itemStableSyncId,
        long previousItemVersion,
        long resultingItemVersion,
        decimal StockBefore,
        decimal StockAfter,
        decimal AppliedDelta,
        PosInventoryItemSnapshot? ResultingItem,
        ImmutableArray<PosInventoryStockLedgerIntent> stockLedgerIntents,
        ImmutableArray<PosInventoryWasteLedgerIntent> wasteLedgerIntents)
    {
        if (commandSha256 is null || preStateSha256 is null)
        {
            return new PosInventoryStockMutationResult(
                disposition, rejectionCode, rejectionMessage, commandSha256,
                preStateSha256, null, ImmutableArray<byte>.Empty, IsDuplicate,
                itemStableSyncId, previousItemVersion, resultingItemVersion,
                StockBefore, StockAfter, AppliedDelta, ResultingItem,
                stockLedgerIntents, wasteLedgerIntents);
        }

        var hashPayload = DeterministicPayloadV1.Create(System.Text.Json.JsonSerializer.Serialize(new
        {
            EngineVersion,
            ContractVersion,
            CommandSha256 = commandSha256,
            PreStateSha256 = preStateSha256,
            Disposition = disposition.ToString(),
            RejectionCode = rejectionCode,
            IsDuplicate,
            ItemStableSyncId = itemStableSyncId,
            PreviousItemVersion = previousItemVersion,
            ResultingItemVersion = resultingItemVersion,
            StockBefore,
            StockAfter,
            AppliedDelta,
            ResultingItem,
            StockLedgerIntents = stockLedgerIntents,
            WasteLedgerIntents = wasteLedgerIntents,
        }));

        return new PosInventoryStockMutationResult(
            disposition,
            rejectionCode,
            rejectionMessage,
            commandSha256,
            preStateSha256,
            hashPayload.Sha256Hex,
            hashPayload.CanonicalUtf8,
            IsDuplicate,
            itemStableSyncId,
            previousItemVersion,
            resultingItemVersion,
            StockBefore,
            StockAfter,
            AppliedDelta,
            ResultingItem,
            stockLedgerIntents,
            wasteLedgerIntents);
    }

    static bool IsOptionalCanonicalStableId(string? value) =>
        value is null || IsCanonicalStableId(value);

    /// <summary>
    /// Parses the "D" form and round-trips it, so only the lowercase hyphenated form passes. An
    /// upper-case GUID fails the ordinal comparison, and the all-zero GUID is refused.
    /// </summary>
    static bool IsCanonicalStableId(string? value) =>
        value is not null && Guid.TryParseExact(value, "D", out var guid) &&
        guid != Guid.Empty && string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Requires exactly 64 characters, each 0 to 9 or a to f, so upper-case hex fails.
    /// </summary>
    static bool IsLowercaseSha256(string? value) =>
        value is { Length: 64 } && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Null is allowed. Text must be within the length limit, in Unicode form C, have no leading or
    /// trailing whitespace and contain no control characters.
    /// </summary>
    static bool IsOptionalText(string? value, int maxLength) =>
        value is null || (value.Length <= maxLength &&
            value.IsNormalized(NormalizationForm.FormC) &&
            string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
            !value.Any(char.IsControl));

    /// <summary>
    /// Required text of 1 to 256 characters that is not all whitespace, has no surrounding
    /// whitespace and contains no control characters.
    /// </summary>
    static bool IsBoundedIdentity(string? value) =>
        value is not null && value.Length is > 0 and <= MaximumIdentityLength &&
        !string.IsNullOrWhiteSpace(value) &&
        string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
        !value.Any(char.IsControl);
}

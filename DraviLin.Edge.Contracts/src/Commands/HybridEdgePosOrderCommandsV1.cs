/*
 * Defines two immutable, validated payloads for creating a POS order: a line item and the order
 * body that holds those items. Both records have private constructors, so outside code builds them
 * through their static Create factories. Each factory normalizes and range-checks every argument
 * and throws ArgumentException or ArgumentOutOfRangeException on the first violation. Item
 * validation ends with a shape check that allows three layouts: a standalone product, a menu
 * header, and a menu component. The body factory takes already-built items and cross-checks the
 * order type against the table, take-away name, delivery context and scheduled time, and both
 * ToString overrides mask identities and notes.
 */
using System.Collections.Immutable;
namespace DraviLin.Edge.Contracts.Commands
{
    public sealed record HybridEdgePosOrderCreateItemV1
    {
        /// <summary>
        /// Private, so callers outside the record must go through Create, which validates every
        /// value before it is stored here.
        /// </summary>
        private HybridEdgePosOrderCreateItemV1(
            string? productStableSyncId,
            string? variantStableSyncId,
            ImmutableArray<string> optionStableSyncIds,
            decimal quantity,
            decimal extraCharge,
            string? notes,
            string? menuStableSyncId,
            int? menuInstance,
            string? menuItemSyncId,
            int? menuItemInstanceIndex,
            string? menuItemSelectionType,
            string? menuChoiceGroupName,
            bool hold)
        {
            ProductStableSyncId = productStableSyncId;
            VariantStableSyncId = variantStableSyncId;
            OptionStableSyncIds = optionStableSyncIds;
            Quantity = quantity;
            ExtraCharge = extraCharge;
            Notes = notes;
            MenuStableSyncId = menuStableSyncId;
            MenuInstance = menuInstance;
            MenuItemSyncId = menuItemSyncId;
            MenuItemInstanceIndex = menuItemInstanceIndex;
            MenuItemSelectionType = menuItemSelectionType;
            MenuChoiceGroupName = menuChoiceGroupName;
            Hold = hold;
        }
        public string? ProductStableSyncId { get; }
        public string? VariantStableSyncId { get; }
        public ImmutableArray<string> OptionStableSyncIds { get; }
        public decimal Quantity { get; }
        public decimal ExtraCharge { get; }
        public string? Notes { get; }
        public string? MenuStableSyncId { get; }
        public int? MenuInstance { get; }
        public string? MenuItemSyncId { get; }
        public int? MenuItemInstanceIndex { get; }
        public string? MenuItemSelectionType { get; }
        public string? MenuChoiceGroupName { get; }
        public bool Hold { get; }
        /// <summary>
        /// A null product is only accepted by HasExactCompositionShape when a menu is set, so for
        /// items built by Create this flag marks the menu header row.
        /// </summary>
        public bool IsMenuHeader => ProductStableSyncId is null;
        public static HybridEdgePosOrderCreateItemV1 Create(
            string? productStableSyncId,
            string? variantStableSyncId,
            IEnumerable<string> optionStableSyncIds,
            decimal quantity,
            string? notes,
            string? menuStableSyncId = null,
            int? menuInstance = null,
            string? menuItemSyncId = null,
            int? menuItemInstanceIndex = null,
            string? menuItemSelectionType = null,
            string? menuChoiceGroupName = null,
            decimal extraCharge = 0m,
            bool hold = false)
        {
            // Quantity must lie in (0, 1000]; decimals are allowed, so 0.5 passes while 0 or
            // 1000.01 throws.
            if (quantity <= 0m || quantity > 1000m) throw new ArgumentOutOfRangeException(nameof(quantity), "Order quantity must be positive and at most 1000.");
            // The extra charge may be zero but not negative, and its top bound is 99999999.99.
            if (extraCharge < 0m || extraCharge > 99999999.99m) throw new ArgumentOutOfRangeException(nameof(extraCharge));

            string? product = HybridEdgePosOrderCommandGuardV1.NormalizeOptionalStableId(productStableSyncId, nameof(productStableSyncId));
            string? variant = HybridEdgePosOrderCommandGuardV1.NormalizeOptionalStableId(variantStableSyncId, nameof(variantStableSyncId));
            // The option list is normalized by the shared guard, with 64 passed as its bound.
            ImmutableArray<string> options = HybridEdgePosOrderCommandGuardV1.NormalizeStableIds(optionStableSyncIds, 64, nameof(optionStableSyncIds));
            string? menu = HybridEdgePosOrderCommandGuardV1.NormalizeOptionalStableId(menuStableSyncId, nameof(menuStableSyncId));
            // The menu instance is either absent or in 1..1000000, so 0 or a negative value throws
            // here before any shape check runs.
            int? instance = menuInstance is null or (> 0 and <= 1000000) ? menuInstance : throw new ArgumentOutOfRangeException(nameof(menuInstance));
            string? componentSyncId = HybridEdgePosOrderCommandGuardV1.NormalizeOptionalStableId(menuItemSyncId, nameof(menuItemSyncId));
            // The component index follows the same pattern with a 1..10000 range.
            int? componentInstance = menuItemInstanceIndex is null or (> 0 and <= 10000) ? menuItemInstanceIndex : throw new ArgumentOutOfRangeException(nameof(menuItemInstanceIndex));
            // Selection type text is capped at 20 characters and the choice group name at 100, and
            // both are checked for canonical form.
            string? selectionType = NormalizeOptionalCompositionText(menuItemSelectionType, 20, nameof(menuItemSelectionType));
            string? choiceGroup = NormalizeOptionalCompositionText(menuChoiceGroupName, 100, nameof(menuChoiceGroupName));
            // The shape check runs on the normalized values, so it judges the same values that are
            // stored.
            if (!HasExactCompositionShape(product, menu, instance, componentSyncId, componentInstance, selectionType, choiceGroup, variant, options, quantity, extraCharge))
                throw new ArgumentException("The menu composition shape is not canonical.");

            // Notes are normalized only at construction time because they take no part in the
            // shape rules.
            return new HybridEdgePosOrderCreateItemV1(
                product,
                variant,
                options,
                quantity,
                extraCharge,
                HybridEdgePosOrderCommandGuardV1.NormalizeNotes(notes, nameof(notes)),
                menu,
                instance,
                componentSyncId,
                componentInstance,
                selectionType,
                choiceGroup,
                hold);
        }
        /// <summary>
        /// Returns fixed text so that logging an item never reveals identities, quantity or notes.
        /// </summary>
        public override string ToString() => "HybridEdgePosOrderCreateItemV1 { StableIdentities = [PROTECTED], Quantity = [PROTECTED], Notes = [PROTECTED] }";
        /// <summary>
        /// Returns the input unchanged or throws, so nothing is silently trimmed. Null is passed
        /// through, but an empty string, text over the limit, leading or trailing whitespace ("
        /// Choice"), or any control character is rejected.
        /// </summary>
        private static string? NormalizeOptionalCompositionText(string? value, int maximumLength, string parameterName)
        {
            if (value is null) return null;
            if (value.Length == 0 || value.Length > maximumLength || !string.Equals(value, value.Trim(), StringComparison.Ordinal) || value.Any(char.IsControl))
                throw new ArgumentException("Menu composition text is not canonical.", parameterName);
            return value;
        }
        /// <summary>
        /// Returns true only for one of three layouts, chosen by whether a menu and a product are
        /// present; any mix of fields from different layouts returns false.
        /// </summary>
        private static bool HasExactCompositionShape(
            string? productStableSyncId,
            string? menuStableSyncId,
            int? menuInstance,
            string? menuItemSyncId,
            int? menuItemInstanceIndex,
            string? selectionType,
            string? choiceGroupName,
            string? variantStableSyncId,
            ImmutableArray<string> optionStableSyncIds,
            decimal quantity,
            decimal extraCharge)
        {
            // No menu means a standalone product: the product is required and every menu field
            // must be null, while the variant and options stay free.
            if (menuStableSyncId is null)
                return productStableSyncId is not null && menuInstance is null && menuItemSyncId is null && menuItemInstanceIndex is null
                    && selectionType is null && choiceGroupName is null;

            // Every menu row, whether header or component, must carry its menu instance.
            if (menuInstance is null) return false;
            // A menu header has no product and no component fields, and no variant or options. Its
            // quantity must be exactly 1 and its extra charge 0.
            if (productStableSyncId is null)
                return menuItemSyncId is null && menuItemInstanceIndex is null && selectionType is null && choiceGroupName is null
                    && variantStableSyncId is null && optionStableSyncIds.IsEmpty && quantity == 1m && extraCharge == 0m;

            // A menu component needs its component id and an index in 1..10000, and its quantity
            // must be exactly 1; quantity 2 returns false.
            if (menuItemSyncId is null || menuItemInstanceIndex is null or <= 0 or > 10000 || quantity != 1m)
                return false;
            // The match is on exact, case-sensitive constants. "Included" must have no choice
            // group and "Choice" must have one; null or any other text, such as "included", fails.
            return selectionType switch
            {
                "Included" => choiceGroupName is null,
                "Choice" => choiceGroupName is not null,
                _ => false
            };
        }
    }
    public sealed record HybridEdgePosOrderCreateBodyV1
    {
        /// <summary>
        /// Private for the same reason as the item constructor: Create is the entry point that
        /// validates.
        /// </summary>
        private HybridEdgePosOrderCreateBodyV1(
            string orderType,
            string? tableStableSyncId,
            string? customerStableSyncId,
            ImmutableArray<string> appliedCampaignStableSyncIds,
            ImmutableArray<HybridEdgePosOrderCreateItemV1> items,
            string? notes,
            string? takeAwayDisplayName,
            HybridEdgePosOrderDeliveryContextV1? delivery,
            string? requestedInitialPreparationStatus,
            DateTimeOffset? scheduledForUtc)
        {
            OrderType = orderType;
            TableStableSyncId = tableStableSyncId;
            CustomerStableSyncId = customerStableSyncId;
            AppliedCampaignStableSyncIds = appliedCampaignStableSyncIds;
            Items = items;
            Notes = notes;
            TakeAwayDisplayName = takeAwayDisplayName;
            Delivery = delivery;
            RequestedInitialPreparationStatus = requestedInitialPreparationStatus;
            ScheduledForUtc = scheduledForUtc;
        }
        public string OrderType { get; }
        public string? TableStableSyncId { get; }
        public string? CustomerStableSyncId { get; }
        public ImmutableArray<string> AppliedCampaignStableSyncIds { get; }
        public ImmutableArray<HybridEdgePosOrderCreateItemV1> Items { get; }
        public string? Notes { get; }
        public string? TakeAwayDisplayName { get; }
        public HybridEdgePosOrderDeliveryContextV1? Delivery { get; }
        public string? RequestedInitialPreparationStatus { get; }
        public DateTimeOffset? ScheduledForUtc { get; }
        public static HybridEdgePosOrderCreateBodyV1 Create(
            string orderType,
            string? tableStableSyncId,
            string? customerStableSyncId,
            IEnumerable<string> appliedCampaignStableSyncIds,
            IEnumerable<HybridEdgePosOrderCreateItemV1> items,
            string? notes,
            string? takeAwayDisplayName = null,
            HybridEdgePosOrderDeliveryContextV1? delivery = null,
            string? requestedInitialPreparationStatus = null,
            DateTimeOffset? scheduledForUtc = null)
        {
            // Whitespace is rejected first, then the type must match one of three exact,
            // case-sensitive names, so "dinein" throws.
            ArgumentException.ThrowIfNullOrWhiteSpace(orderType);
            if (orderType is not ("DineIn" or "TakeAway" or "Delivery")) throw new ArgumentException("The order type is not supported by the V1 contract.", nameof(orderType));
            string? table = HybridEdgePosOrderCommandGuardV1.NormalizeOptionalStableId(tableStableSyncId, nameof(tableStableSyncId));
            // This inequality of two booleans enforces that DineIn has a table if and only if it
            // is a DineIn order. A TakeAway order with a table throws, and so does a DineIn order
            // without one.
            if ((orderType == "DineIn") != (table is not null))
                throw new ArgumentException("DineIn requires a stable table identity; other order types reserve it as null.", nameof(tableStableSyncId));
            ArgumentNullException.ThrowIfNull(items);
            // Materializing once means that the count check, the null check and the stored array
            // all see the same sequence, even if the caller's enumerable would yield differently
            // on a second pass.
            ImmutableArray<HybridEdgePosOrderCreateItemV1> canonicalItems = items.ToImmutableArray();
            // Between 1 and 128 items, with no null entries; an empty order is rejected.
            if (canonicalItems.Length is > 128 or 0 || canonicalItems.Any(item => item is null))
                throw new ArgumentException("The order item collection violates its V1 bound.", nameof(items));
            string? customer = HybridEdgePosOrderCommandGuardV1.NormalizeOptionalStableId(customerStableSyncId, nameof(customerStableSyncId));
            string? displayName = HybridEdgePosOrderCommandGuardV1.NormalizeOptionalTakeAwayDisplayName(takeAwayDisplayName, nameof(takeAwayDisplayName));
            // A display name is allowed only on a TakeAway order that has no customer identity.
            if (displayName is not null && (orderType != "TakeAway" || customer is not null))
                throw new ArgumentException("The TakeAway display name requires a TakeAway order without a customer entity binding.", nameof(takeAwayDisplayName));
            // Same if-and-only-if pattern: Delivery orders must carry a delivery context and other
            // types must pass null.
            if ((orderType == "Delivery") != (delivery is not null))
                throw new ArgumentException("Delivery orders require one canonical delivery context; other order types cannot carry it.", nameof(delivery));
            string? preparation = NormalizeRequestedPreparationStatus(requestedInitialPreparationStatus);
            // A schedule is refused on DineIn orders. Elsewhere it needs a zero offset and a year
            // in 2000..9998, so a +02:00 offset throws even when it names the same instant.
            if (scheduledForUtc is { } scheduled
                && (orderType == "DineIn" || scheduled.Offset != TimeSpan.Zero || scheduled.Year is < 2000 or > 9998))
                throw new ArgumentException("A scheduled time is an explicit UTC timestamp on a package or take-away order.", nameof(scheduledForUtc));

            // Campaign identities are normalized with 64 passed as the bound, and notes are
            // normalized here as the record is built.
            return new HybridEdgePosOrderCreateBodyV1(
                orderType,
                table,
                customer,
                HybridEdgePosOrderCommandGuardV1.NormalizeStableIds(appliedCampaignStableSyncIds, 64, nameof(appliedCampaignStableSyncIds)),
                canonicalItems,
                HybridEdgePosOrderCommandGuardV1.NormalizeNotes(notes, nameof(notes)),
                displayName,
                delivery,
                preparation,
                scheduledForUtc);
        }
        /// <summary>
        /// Only the order type is shown, because it is limited to three fixed names; everything
        /// else is masked.
        /// </summary>
        public override string ToString() => $"{nameof(HybridEdgePosOrderCreateBodyV1)} {{ OrderType = {OrderType}, StableIdentities = [PROTECTED], Items = [PROTECTED], Notes = [PROTECTED] }}";
        /// <summary>
        /// Null means no request was made. Otherwise only the three exact names are accepted, and
        /// anything else throws.
        /// </summary>
        private static string? NormalizeRequestedPreparationStatus(string? value)
        {
            if (value is null) return null;
            return value is "Pending" or "ReadyForDelivery" or "Delivered"
                ? value
                : throw new ArgumentException("The requested initial preparation state is invalid.", nameof(value));
        }
    }
}

/*
 * Turns the menu-bound items of an order command into per-line materializations checked against a
 * pinned signed catalog snapshot. Materialize validates the menu catalog, groups items by menu and
 * instance, requires one exact header per instance, and passes the remaining items to
 * MaterializeChildren; MaterializeInstanceChildren runs the same child check for a single menu.
 * MaterializeChildren matches each child to a menu item, prices Choice selections against the
 * group's reference item, tallies selections, then checks the totals against the Included and
 * Choice rules. The first failing check returns a Reject outcome with a code and message;
 * otherwise every input position gets a line, Normal for items outside a menu.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

internal static class PosOrderMenuMaterializer
{
    /// <summary>
    /// Upper bound for menu prices, override prices and product unit prices; a value above it fails
    /// shape validation or price resolution.
    /// </summary>
    private const decimal MaximumAmount = 9_999_999_999_999_999.99m;

    /// <summary>
    /// Results are written by original item position, so the returned array lines up one-to-one
    /// with command.Items; headers get the menu and a zero charge, children their menu item and
    /// extra charge.
    /// </summary>
    internal static PosOrderMenuMaterializationOutcome Materialize(
        PosOrderCreateCommand command,
        PosCatalogSnapshot catalog,
        IReadOnlyDictionary<string, PosCatalogProductSnapshot> productsByStableId)
    {
        var lines = Enumerable.Repeat(PosOrderMenuLineMaterialization.Normal, command.Items.Length).ToArray();
        // IndexedItem keeps each item's position so results land at the same index in lines after
        // grouping.
        var menuItems = command.Items
            .Select((item, index) => new IndexedItem(index, item))
            .Where(indexed => indexed.Item.MenuStableSyncId is not null)
            .ToArray();
        // An order with no menu items needs no catalog menus, so it is accepted even when Menus is
        // default.
        if (menuItems.Length == 0)
        {
            return new PosOrderMenuMaterializationOutcome(lines.ToImmutableArray(), null, null);
        }

        // A default ImmutableArray means the snapshot carries no menu data; an empty but
        // initialized array passes here.
        if (catalog.Menus.IsDefault)
        {
            return Reject("menu-snapshot-unavailable", "Menu bindings require the pinned signed catalog snapshot.");
        }

        // Duplicate menu stable ids are rejected before ToDictionary below, which would otherwise
        // throw on them.
        if (catalog.Menus.Any(menu => menu is null || !HasValidMenuShape(menu)) ||
            catalog.Menus.GroupBy(menu => menu.StableSyncId, StringComparer.Ordinal).Any(group => group.Count() > 1))
        {
            return Reject("invalid-menu-catalog", "The signed menu catalog shape is invalid.");
        }

        var menus = catalog.Menus.ToDictionary(menu => menu.StableSyncId, StringComparer.Ordinal);
        // Instance numbers are grouped without the menu id, so a number is shared across the whole
        // order: instance 1 used for two different menus is rejected rather than read as two
        // instances.
        if (menuItems.Any(indexed => indexed.Item.MenuInstance is null) ||
            menuItems.GroupBy(indexed => indexed.Item.MenuInstance!.Value)
                .Any(group => group.Select(indexed => indexed.Item.MenuStableSyncId!).Distinct(StringComparer.Ordinal).Count() != 1))
        {
            return Reject("menu-instance-invalid", "A menu instance must bind exactly one signed menu.");
        }

        // GroupBy keeps first-seen order, so the rejection reported is for the earliest failing
        // instance in command order.
        foreach (var instance in menuItems.GroupBy(indexed => new MenuInstanceKey(
            indexed.Item.MenuStableSyncId!,
            indexed.Item.MenuInstance!.Value)))
        {
            // An inactive menu is rejected with the same code as a missing one.
            if (!menus.TryGetValue(instance.Key.MenuStableSyncId, out var menu) || !menu.IsActive)
            {
                return Reject("menu-missing", "The menu is missing from the pinned signed catalog.");
            }

            var orderedItems = instance.ToArray();
            var headers = orderedItems.Where(indexed => indexed.Item.IsMenuHeader).ToArray();
            // Zero headers and two headers in one instance are both rejected.
            if (headers.Length != 1 || !IsExactHeader(headers[0].Item))
            {
                return Reject("menu-header-invalid", "Each menu instance requires one exact package header.");
            }

            lines[headers[0].Index] = new PosOrderMenuLineMaterialization(
                PosOrderMenuLineKind.Header,
                menu,
                null,
                0m);
            var children = orderedItems.Where(indexed => !indexed.Item.IsMenuHeader).ToArray();
            // MaterializeChildren writes child lines into the shared lines array; a rejection
            // discards everything written so far.
            var outcome = MaterializeChildren(menu, children, productsByStableId, lines);
            if (!outcome.Accepted)
            {
                return outcome;
            }
        }

        return new PosOrderMenuMaterializationOutcome(lines.ToImmutableArray(), null, null);
    }

    /// <summary>
    /// Checks one menu's children without headers or instance grouping; result indexes follow the
    /// children list.
    /// </summary>
    internal static PosOrderMenuMaterializationOutcome MaterializeInstanceChildren(
        PosCatalogMenuSnapshot menu,
        IReadOnlyList<PosOrderItemCreateCommand> children,
        IReadOnlyDictionary<string, PosCatalogProductSnapshot> productsByStableId)
    {
        // The menu arrives directly rather than from the validated catalog, so its shape and
        // active flag are checked here.
        if (menu is null || !HasValidMenuShape(menu) || !menu.IsActive)
        {
            return Reject("menu-missing", "The menu is missing from the pinned signed catalog.");
        }

        var lines = Enumerable.Repeat(PosOrderMenuLineMaterialization.Normal, children.Count).ToArray();
        var indexedChildren = children.Select((item, index) => new IndexedItem(index, item)).ToArray();
        return MaterializeChildren(menu, indexedChildren, productsByStableId, lines);
    }

    internal static bool IsValidMenuShape(PosCatalogMenuSnapshot menu) =>
        menu is not null && HasValidMenuShape(menu);

    /// <summary>
    /// Each child must name a menu item by stable id and agree with it on product, selection type
    /// and group name. selectedByStableId counts children per menu item and seenInstances blocks a
    /// reused instance index, so a menu item of Quantity 2 accepts indexes 1 and 2 once each.
    /// </summary>
    private static PosOrderMenuMaterializationOutcome MaterializeChildren(
        PosCatalogMenuSnapshot menu,
        IReadOnlyList<IndexedItem> children,
        IReadOnlyDictionary<string, PosCatalogProductSnapshot> productsByStableId,
        PosOrderMenuLineMaterialization[] lines)
    {
        // Item stable ids are unique after shape validation, so ToDictionary meets no duplicate
        // key.
        var itemsByStableId = menu.Items.ToDictionary(item => item.StableSyncId, StringComparer.Ordinal);
        var selectedByStableId = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var seenInstances = new HashSet<MenuItemInstanceKey>();
        foreach (var indexedChild in children)
        {
            var child = indexedChild.Item;
            // IsExactChild runs first, so MenuItemSyncId and MenuItemInstanceIndex are non-null
            // when dereferenced below; the index must fall in 1..Quantity of the matched menu
            // item.
            if (!IsExactChild(child) ||
                !itemsByStableId.TryGetValue(child.MenuItemSyncId!, out var selected) ||
                !string.Equals(
                    selected.ProductStableSyncId,
                    child.ProductStableSyncId,
                    StringComparison.Ordinal) ||
                !string.Equals(selected.SelectionType, child.MenuItemSelectionType, StringComparison.Ordinal) ||
                !string.Equals(selected.ChoiceGroupName, child.MenuChoiceGroupName, StringComparison.Ordinal) ||
                child.MenuItemInstanceIndex!.Value > selected.Quantity ||
                !seenInstances.Add(new MenuItemInstanceKey(child.MenuItemSyncId!, child.MenuItemInstanceIndex.Value)))
            {
                return Reject("menu-item-invalid", "A menu child does not match the pinned signed composition.");
            }

            // Only a product found in the dictionary with a non-empty variants list is refused; a
            // product absent from the dictionary passes this check.
            if (productsByStableId.TryGetValue(selected.ProductStableSyncId, out var product) &&
                !product.Variants.IsDefaultOrEmpty)
            {
                return Reject(
                    "menu-variant-product-unsupported",
                    "A menu component's product is sold only by its variants.");
            }

            // Included items add no charge; a Choice charges what it costs above the group's
            // reference item.
            var extraCharge = selected.SelectionType == "Choice"
                ? ResolveChoicePriceDifference(menu, selected, productsByStableId)
                : 0m;
            // A negative value is the -1 returned when the group's prices cannot all be resolved.
            if (extraCharge < 0m)
            {
                return Reject("menu-price-invalid", "The signed menu choice price cannot be materialized.");
            }

            // Decimal addition throws OverflowException instead of wrapping; child.Quantity is 1
            // here, so the tally counts children.
            try
            {
                selectedByStableId[selected.StableSyncId] =
                    selectedByStableId.GetValueOrDefault(selected.StableSyncId) + child.Quantity;
            }
            catch (OverflowException)
            {
                return Reject("menu-quantity-invalid", "The menu selection quantity is out of range.");
            }

            lines[indexedChild.Index] = new PosOrderMenuLineMaterialization(
                PosOrderMenuLineKind.Child,
                menu,
                selected,
                extraCharge);
        }

        // Composition can only be judged once every child has been tallied.
        if (!HasExactIncludedSelections(menu, selectedByStableId) ||
            !HasValidChoiceSelections(menu, selectedByStableId))
        {
            return Reject("menu-composition-invalid", "The order does not match the signed menu composition.");
        }

        return new PosOrderMenuMaterializationOutcome(lines.ToImmutableArray(), null, null);
    }

    /// <summary>
    /// Every Included menu item must be selected exactly Quantity times: an item of Quantity 2
    /// needs two children, and one or three fail. The count comparison also fails when an Included
    /// item has no selection at all.
    /// </summary>
    private static bool HasExactIncludedSelections(
        PosCatalogMenuSnapshot menu,
        IReadOnlyDictionary<string, decimal> selectedByStableId)
    {
        var includedByStableId = menu.Items
            .Where(item => item.SelectionType == "Included")
            .ToDictionary(item => item.StableSyncId, item => (decimal)item.Quantity, StringComparer.Ordinal);
        var includedStableIds = includedByStableId.Keys.ToHashSet(StringComparer.Ordinal);
        var selectedIncluded = selectedByStableId
            .Where(pair => includedStableIds.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        return includedByStableId.Count == selectedIncluded.Count &&
            includedByStableId.All(pair =>
                selectedIncluded.TryGetValue(pair.Key, out var used) && used == pair.Value);
    }

    private static bool HasValidChoiceSelections(
        PosCatalogMenuSnapshot menu,
        IReadOnlyDictionary<string, decimal> selectedByStableId)
    {
        // Shape validation guarantees ChoiceGroupId is set on every Choice item, so Value does not
        // throw.
        var choiceGroups = menu.Items
            .Where(item => item.SelectionType == "Choice")
            .GroupBy(item => item.ChoiceGroupId!.Value)
            .ToArray();
        // Group names come from each group's first item and must differ across groups, since
        // children identify their group by name.
        var choiceGroupNames = choiceGroups.Select(group => group.First().ChoiceGroupName!).ToArray();
        if (choiceGroupNames.Distinct(StringComparer.Ordinal).Count() != choiceGroupNames.Length)
        {
            return false;
        }

        foreach (var group in choiceGroups)
        {
            var groupItems = group.ToArray();
            // The maximum is read from the group's first item only.
            var maximum = groupItems[0].ChoiceGroupMaxSelections;
            var groupStableIds = groupItems.Select(item => item.StableSyncId).ToHashSet(StringComparer.Ordinal);
            var selected = selectedByStableId.Where(pair => groupStableIds.Contains(pair.Key)).ToArray();
            var selectedCount = selected.Sum(pair => pair.Value);
            // Every group is mandatory: at least one selection, at most the maximum. With a
            // maximum of 2, totals of 0 or 3 fail.
            if (selectedCount < 1m || selectedCount > maximum)
            {
                return false;
            }

            var availableByKey = groupItems.ToDictionary(
                item => item.StableSyncId,
                item => (decimal)item.Quantity,
                StringComparer.Ordinal);
            // A single item cannot be picked more times than its own Quantity.
            if (selected.Any(pair =>
                !availableByKey.TryGetValue(pair.Key, out var available) || pair.Value > available))
            {
                return false;
            }
        }

        // Every tallied key must belong to an Included or Choice menu item.
        var allChoiceStableIds = choiceGroups
            .SelectMany(group => group)
            .Select(item => item.StableSyncId)
            .ToHashSet(StringComparer.Ordinal);
        var allIncludedStableIds = menu.Items
            .Where(item => item.SelectionType == "Included")
            .Select(item => item.StableSyncId)
            .ToHashSet(StringComparer.Ordinal);
        return selectedByStableId.Keys.All(key =>
            allChoiceStableIds.Contains(key) || allIncludedStableIds.Contains(key));
    }

    /// <summary>
    /// Returns -1 when any price in the group cannot be resolved; a real result is never below 0,
    /// so callers reject on a negative value.
    /// </summary>
    private static decimal ResolveChoicePriceDifference(
        PosCatalogMenuSnapshot menu,
        PosCatalogMenuItemSnapshot selected,
        IReadOnlyDictionary<string, PosCatalogProductSnapshot> productsByStableId)
    {
        var group = menu.Items
            .Where(item => item.SelectionType == "Choice" && item.ChoiceGroupId == selected.ChoiceGroupId)
            .ToArray();
        // Resolving every item up front means the EffectivePrice calls below do not throw for this
        // group.
        if (group.Length == 0 || group.Any(item => !TryResolveEffectivePrice(item, productsByStableId, out _)))
        {
            return -1m;
        }

        // The reference item is the lowest-SortOrder default choice, ties broken by stable id;
        // with no default, the cheapest item, then SortOrder, then stable id.
        var defaultChoice = group
            .Where(item => item.IsDefaultChoice)
            .OrderBy(item => item.SortOrder)
            .ThenBy(item => item.StableSyncId, StringComparer.Ordinal)
            .FirstOrDefault()
            ?? group.OrderBy(item => EffectivePrice(item, productsByStableId))
                .ThenBy(item => item.SortOrder)
                .ThenBy(item => item.StableSyncId, StringComparer.Ordinal)
                .First();
        // A cheaper pick gives no credit: reference 4.50 and pick 5.25 give 0.75, pick 3.00 gives
        // 0. Rounding is to cents with midpoints away from zero, so 0.125 becomes 0.13.
        var difference = EffectivePrice(selected, productsByStableId) - EffectivePrice(defaultChoice, productsByStableId);
        return decimal.Round(Math.Max(0m, difference), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Requires canonical ids and names, prices in 0..MaximumAmount, item quantities 1..10,000 and
    /// unique item stable ids. Included items carry no group data, no default flag and a maximum of
    /// 1; Choice items need a positive group id, a canonical group name and a maximum of 1..100.
    /// </summary>
    private static bool HasValidMenuShape(PosCatalogMenuSnapshot menu) =>
        IsCanonicalStableId(menu.StableSyncId) &&
        IsCanonicalName(menu.Name) &&
        menu.Price is >= 0m and <= MaximumAmount &&
        !menu.Items.IsDefault &&
        menu.Items.All(item =>
            item is not null &&
            IsCanonicalStableId(item.StableSyncId) &&
            IsCanonicalStableId(item.ProductStableSyncId) &&
            item.Quantity is > 0 and <= 10_000 &&
            item.OverridePrice is null or >= 0m and <= MaximumAmount &&
            item.SelectionType is "Included" or "Choice" &&
            (item.SelectionType == "Included"
                ? item.ChoiceGroupId is null &&
                    item.ChoiceGroupName is null &&
                    !item.IsDefaultChoice &&
                    item.ChoiceGroupMaxSelections == 1
                : item.ChoiceGroupId is > 0 &&
                    IsCanonicalName(item.ChoiceGroupName) &&
                    item.ChoiceGroupMaxSelections is >= 1 and <= 100)) &&
        menu.Items.GroupBy(item => item.StableSyncId, StringComparer.Ordinal)
            .All(group => group.Count() == 1);

    /// <summary>
    /// A header is a bare marker: quantity 1, no charge, no variant, options or menu-item fields,
    /// and an instance in 1..1,000,000.
    /// </summary>
    private static bool IsExactHeader(PosOrderItemCreateCommand item) =>
        item.IsMenuHeader &&
        item.MenuStableSyncId is not null &&
        item.MenuInstance is > 0 and <= 1_000_000 &&
        item.VariantStableSyncId is null &&
        item.OptionStableSyncIds.IsEmpty &&
        item.Quantity == 1m &&
        item.ExtraCharge == 0m &&
        item.MenuItemSyncId is null &&
        item.MenuItemInstanceIndex is null &&
        item.MenuItemSelectionType is null &&
        item.MenuChoiceGroupName is null;

    /// <summary>
    /// Each child is one unit, so a menu item of Quantity 3 needs three children with instance
    /// indexes 1 to 3. The group name must be absent for Included and canonical for Choice; any
    /// other selection type fails.
    /// </summary>
    private static bool IsExactChild(PosOrderItemCreateCommand item) =>
        item.ProductStableSyncId is not null &&
        item.MenuStableSyncId is not null &&
        item.MenuInstance is > 0 and <= 1_000_000 &&
        IsCanonicalStableId(item.MenuItemSyncId) &&
        item.MenuItemInstanceIndex is > 0 and <= 10_000 &&
        item.Quantity == 1m &&
        item.MenuItemSelectionType switch
        {
            "Included" => item.MenuChoiceGroupName is null,
            "Choice" => IsCanonicalName(item.MenuChoiceGroupName),
            _ => false,
        };

    /// <summary>
    /// An override price wins over the product's unit price; out-of-range values fail, and so does
    /// a product absent from the dictionary when no override exists.
    /// </summary>
    private static bool TryResolveEffectivePrice(
        PosCatalogMenuItemSnapshot item,
        IReadOnlyDictionary<string, PosCatalogProductSnapshot> productsByStableId,
        out decimal price)
    {
        if (item.OverridePrice is { } overridePrice)
        {
            price = overridePrice;
            return price is >= 0m and <= MaximumAmount;
        }

        if (productsByStableId.TryGetValue(item.ProductStableSyncId, out var product))
        {
            price = product.UnitPrice;
            return price is >= 0m and <= MaximumAmount;
        }

        price = default;
        return false;
    }

    /// <summary>
    /// Throwing form for callers that have already checked resolution.
    /// </summary>
    private static decimal EffectivePrice(
        PosCatalogMenuItemSnapshot item,
        IReadOnlyDictionary<string, PosCatalogProductSnapshot> productsByStableId)
    {
        if (!TryResolveEffectivePrice(item, productsByStableId, out var price))
        {
            throw new InvalidOperationException("The signed menu product price is unavailable.");
        }

        return price;
    }

    /// <summary>
    /// Accepts only the lowercase hyphenated "D" form of a non-empty GUID, because the value must
    /// equal its own round-trip through ToString("D"); an uppercase GUID fails.
    /// </summary>
    private static bool IsCanonicalStableId(string? value) =>
        value is not null &&
        Guid.TryParseExact(value, "D", out var parsed) &&
        parsed != Guid.Empty &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Names are 1 to 256 characters with no leading or trailing whitespace and no control
    /// characters.
    /// </summary>
    private static bool IsCanonicalName(string? value) =>
        value is { Length: > 0 and <= 256 } &&
        !string.IsNullOrWhiteSpace(value) &&
        string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
        !value.Any(char.IsControl);

    private static PosOrderMenuMaterializationOutcome Reject(string code, string message) =>
        PosOrderMenuMaterializationOutcome.Reject(code, message);

    private sealed record IndexedItem(int Index, PosOrderItemCreateCommand Item);

    /// <summary>
    /// Record struct equality lets GroupBy treat an equal menu id and instance pair as one
    /// instance.
    /// </summary>
    private readonly record struct MenuInstanceKey(string MenuStableSyncId, int MenuInstance);

    /// <summary>
    /// Identifies one unit of a menu item so a repeated index is caught by HashSet.Add.
    /// </summary>
    private readonly record struct MenuItemInstanceKey(string MenuItemSyncId, int MenuItemInstanceIndex);
}

using System;
using System.Buffers;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Commands;

public sealed partial record HybridEdgePosOrderMenuAmendCommandV1
{
    /// <summary>
    /// Contract and payload schema versions, both fixed at 1 here; nothing in this record reads
    /// them.
    /// </summary>
    public const int CurrentContractVersion = 1, CurrentPayloadSchemaVersion = 1;
    public const string CurrentEngineVersion = "pos-order-menu-amend-kernel-v1";
    /// <summary>
    /// MaximumLines caps the removed ids and the added lines separately, so one command can carry
    /// up to 20 of each. MaximumReasonLength also limits menu choice group names.
    /// </summary>
    public const int MaximumLines = 20; public const decimal MaximumExtraCharge = 999999999999999.99m; private const int MaximumNotesLength = 2000, MaximumReasonLength = 256;
    /// <summary>
    /// These key lists are the JSON names, which differ from the property names (orderSyncId maps
    /// to OrderStableSyncId). HasExactKeys checks them, and CreateCanonicalPayload must write
    /// exactly these names or TryParse will reject its own output.
    /// </summary>
    private static readonly string[] RootKeys = ["addedItems","expectedOrderVersion","menuInstance","menuStableSyncId","orderSyncId","removedOrderItemSyncIds"], OptionalRootKeys = ["cancellationNotes","cancellationReason","headerOrderItemSyncId"], RequiredItemKeys = ["extraCharge","menuItemInstanceIndex","menuItemSelectionType","menuItemSyncId","optionStableSyncIds","orderItemSyncId","productStableSyncId"], OptionalItemKeys = ["menuChoiceGroupName","notes"];
    /// <summary>
    /// The constructor and the init setters assign values without any checks. Only TryParse
    /// enforces the id, range and count rules, so a command built directly or changed with a
    /// with-expression can hold values TryParse would refuse.
    /// </summary>
    public HybridEdgePosOrderMenuAmendCommandV1(string OrderStableSyncId, long ExpectedOrderVersion, string MenuStableSyncId, int MenuInstance, ImmutableArray<string> RemovedOrderItemStableSyncIds, ImmutableArray<HybridEdgePosOrderMenuAmendAddedLineV1> AddedItems, string? HeaderOrderItemStableSyncId = null, string? CancellationReason = null, string? CancellationNotes = null) { this.OrderStableSyncId = OrderStableSyncId; this.ExpectedOrderVersion = ExpectedOrderVersion; this.MenuStableSyncId = MenuStableSyncId; this.MenuInstance = MenuInstance; this.RemovedOrderItemStableSyncIds = RemovedOrderItemStableSyncIds; this.AddedItems = AddedItems; this.HeaderOrderItemStableSyncId = HeaderOrderItemStableSyncId; this.CancellationReason = CancellationReason; this.CancellationNotes = CancellationNotes; }
    public string OrderStableSyncId { get; init; } public long ExpectedOrderVersion { get; init; }
    public string MenuStableSyncId { get; init; } public int MenuInstance { get; init; }
    public ImmutableArray<string> RemovedOrderItemStableSyncIds { get; init; } public ImmutableArray<HybridEdgePosOrderMenuAmendAddedLineV1> AddedItems { get; init; }
    /// <summary>
    /// Null optional values are left out when the record itself is serialized, matching the
    /// absent-key form TryParse expects.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? HeaderOrderItemStableSyncId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? CancellationReason { get; init; } [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? CancellationNotes { get; init; }
    public byte[] CreateCanonicalPayload()
    {
        // An anonymous object supplies the wire names in alphabetical order. WhenWritingNull drops
        // null optional fields at both the root and item level, so they are absent rather than
        // written as null. TryParse would reject an explicit null, because each optional value
        // must be a JSON string.
        byte[] raw = JsonSerializer.SerializeToUtf8Bytes(new { addedItems = AddedItems.Select(item => new { extraCharge = item.ExtraCharge, menuChoiceGroupName = item.MenuChoiceGroupName, menuItemInstanceIndex = item.MenuItemInstanceIndex, menuItemSelectionType = item.MenuItemSelectionType, menuItemSyncId = item.MenuItemSyncId, notes = item.Notes, optionStableSyncIds = item.OptionStableSyncIds, orderItemSyncId = item.OrderItemStableSyncId, productStableSyncId = item.ProductStableSyncId }), cancellationNotes = CancellationNotes, cancellationReason = CancellationReason, expectedOrderVersion = ExpectedOrderVersion, headerOrderItemSyncId = HeaderOrderItemStableSyncId, menuInstance = MenuInstance, menuStableSyncId = MenuStableSyncId, orderSyncId = OrderStableSyncId, removedOrderItemSyncIds = RemovedOrderItemStableSyncIds }, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
        // The intermediate UTF-8 buffer is zeroed in finally, so it is wiped whether
        // canonicalization returns or throws.
        try { return CanonicalJsonV1.CanonicalizeToUtf8(raw); } finally { CryptographicOperations.ZeroMemory(raw); }
    }
    /// <summary>
    /// Reads the canonical amendment: required and optional root keys only, canonical ids, a
    /// positive version and menu instance, up to MaximumLines removed ids (sorted, unique) and
    /// added lines, at least one change in all and no item id used twice. False otherwise.
    /// </summary>
    public static bool TryParse(JsonElement payload, out HybridEdgePosOrderMenuAmendCommandV1? command)
    {
        // Set first so that every false return leaves command null.
        command = null;
        // GetProperty throws on a missing key. HasExactKeys runs first in this short-circuit chain
        // and guarantees each required key exists. The version must lie in 1 to long.MaxValue - 1,
        // and the menu instance in 1 to 10000. Fractional or out-of-range numbers fail TryGetInt64
        // or TryGetInt32.
        if (!HasExactKeys(payload, RootKeys, OptionalRootKeys) || !TryGuid(payload, "orderSyncId", out string order) || !TryGuid(payload, "menuStableSyncId", out string menu) || payload.GetProperty("expectedOrderVersion") is not { ValueKind: JsonValueKind.Number } versionElement || !versionElement.TryGetInt64(out long version) || version <= 0 || version == long.MaxValue || payload.GetProperty("menuInstance") is not { ValueKind: JsonValueKind.Number } instanceElement || !instanceElement.TryGetInt32(out int instance) || instance <= 0 || instance > 10000 || !TrySortedGuids(payload, "removedOrderItemSyncIds", 0, MaximumLines, out ImmutableArray<string> removed) || payload.GetProperty("addedItems") is not { ValueKind: JsonValueKind.Array } addedElement || addedElement.GetArrayLength() > MaximumLines) return false;
        // Capacity equals the array length, which MoveToImmutable requires. Every element is
        // either added or causes an early return.
        var added = ImmutableArray.CreateBuilder<HybridEdgePosOrderMenuAmendAddedLineV1>(addedElement.GetArrayLength());
        // A single invalid line rejects the whole command.
        foreach (JsonElement item in addedElement.EnumerateArray()) { if (!TryParseItem(item, out HybridEdgePosOrderMenuAmendAddedLineV1? line)) return false; added.Add(line!); }
        string? header = null, reason = null, notes = null;
        // The header is optional, but when present it must be a canonical non-empty lowercase GUID
        // string.
        if (payload.TryGetProperty("headerOrderItemSyncId", out _) && !TryGuid(payload, "headerOrderItemSyncId", out header!)) return false;
        // An explicit null or a non-string reason fails here instead of being treated as absent.
        if (payload.TryGetProperty("cancellationReason", out JsonElement reasonElement)) { if (reasonElement.ValueKind != JsonValueKind.String || !CanonicalReason(reasonElement.GetString())) return false; reason = reasonElement.GetString(); }
        if (payload.TryGetProperty("cancellationNotes", out JsonElement notesElement)) { if (notesElement.ValueKind != JsonValueKind.String || !CanonicalNotes(notesElement.GetString())) return false; notes = notesElement.GetString(); }
        // Removed ids and added line ids share one namespace. For example, removing id A and
        // adding a line whose orderItemSyncId is also A is rejected, as are two added lines with
        // the same id.
        var itemIds = removed.Concat(added.Select(line => line.OrderItemStableSyncId)).ToArray();
        // An empty result means no removals and no additions, so a no-op amendment is refused.
        // Removed ids are already unique, so a duplicate here comes from the added lines or from
        // overlap.
        if (itemIds.Length == 0 || itemIds.Distinct(StringComparer.Ordinal).Count() != itemIds.Length) return false;
        command = new(order, version, menu, instance, removed, added.MoveToImmutable(), header, reason, notes); return true;
    }
    /// <summary>
    /// An object whose keys are all the required ones plus any of the optional ones, each once.
    /// </summary>
    private static bool HasExactKeys(JsonElement value, string[] required, string[] optional)
    {
        // Arrays, strings and other non-objects fail at once. This also covers added items that
        // are not objects.
        if (value.ValueKind != JsonValueKind.Object) return false;
        // JsonDocument keeps repeated property names, so duplicates appear in this list and need
        // the distinct check below.
        string[] names = value.EnumerateObject().Select(property => property.Name).ToArray();
        // All three tests must hold. {"a":1,"a":2} fails the distinct count, a missing required
        // key fails the second test, and any unknown key fails the third.
        return names.Distinct(StringComparer.Ordinal).Count() == names.Length && required.All(key => names.Contains(key, StringComparer.Ordinal)) && names.All(name => required.Contains(name, StringComparer.Ordinal) || optional.Contains(name, StringComparer.Ordinal));
    }
    private static bool TryParseItem(JsonElement item, out HybridEdgePosOrderMenuAmendAddedLineV1? line)
    {
        // Each line needs three canonical GUIDs and an instance index from 1 to 10000. Its
        // selection type must be exactly "Included" or "Choice", matched case-sensitively. It may
        // carry up to 64 sorted unique option ids. extraCharge must be between 0 and
        // MaximumExtraCharge with at most two decimal places: 1.005 rounds to 1.01, differs from
        // itself and is rejected, while 1.50 equals 1.5 and passes.
        line = null; if (!HasExactKeys(item, RequiredItemKeys, OptionalItemKeys) || !TryGuid(item, "orderItemSyncId", out string orderItem) || !TryGuid(item, "productStableSyncId", out string product) || !TryGuid(item, "menuItemSyncId", out string menu) || !item.TryGetProperty("menuItemInstanceIndex", out JsonElement index) || index.ValueKind != JsonValueKind.Number || !index.TryGetInt32(out int instance) || instance <= 0 || instance > 10000 || !item.TryGetProperty("menuItemSelectionType", out JsonElement selectionElement) || selectionElement.ValueKind != JsonValueKind.String || selectionElement.GetString() is not ("Included" or "Choice") || !TrySortedGuids(item, "optionStableSyncIds", 0, 64, out ImmutableArray<string> options) || !item.TryGetProperty("extraCharge", out JsonElement chargeElement) || chargeElement.ValueKind != JsonValueKind.Number || !chargeElement.TryGetDecimal(out decimal charge) || charge < 0m || charge > MaximumExtraCharge || decimal.Round(charge, 2, MidpointRounding.AwayFromZero) != charge) return false;
        // The value is non-null here because the selection check above already matched a string.
        string selection = selectionElement.GetString()!; string? group = null;
        // A group name must have 1 to 256 characters, no leading or trailing whitespace and no
        // control characters. Unlike a reason, it is not checked for FormC normalization.
        if (item.TryGetProperty("menuChoiceGroupName", out JsonElement groupElement)) { if (groupElement.ValueKind != JsonValueKind.String || !CanonicalName(groupElement.GetString())) return false; group = groupElement.GetString(); }
        // A "Choice" line must name its group, and an "Included" line must not. For example,
        // "Included" with a group fails, and so does "Choice" without one.
        if ((selection == "Choice") != (group is not null)) return false;
        // Line notes follow the same rule as root cancellation notes: empty is allowed, and tab,
        // CR and LF are the only control characters accepted.
        string? notes = null; if (item.TryGetProperty("notes", out JsonElement notesElement)) { if (notesElement.ValueKind != JsonValueKind.String || !CanonicalNotes(notesElement.GetString())) return false; notes = notesElement.GetString(); }
        line = new(orderItem, product, menu, instance, selection, group, options, charge, notes); return true;
    }
    /// <summary>
    /// The array must already be in order; this method validates order rather than sorting. minimum
    /// and maximum bound the element count inclusively.
    /// </summary>
    private static bool TrySortedGuids(JsonElement value, string name, int minimum, int maximum, out ImmutableArray<string> result)
    {
        result = default; if (!value.TryGetProperty(name, out JsonElement list) || list.ValueKind != JsonValueKind.Array || list.GetArrayLength() < minimum || list.GetArrayLength() > maximum) return false;
        var builder = ImmutableArray.CreateBuilder<string>(list.GetArrayLength()); foreach (JsonElement element in list.EnumerateArray()) { if (element.ValueKind != JsonValueKind.String || !CanonicalGuid(element.GetString(), out string id)) return false; builder.Add(id); }
        // Distinct plus equality with the ordinal-sorted copy together mean strictly ascending
        // order. For example, ["b…","a…"] or a repeated id is rejected.
        ImmutableArray<string> ids = builder.MoveToImmutable(); if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Length || !ids.SequenceEqual(ids.Order(StringComparer.Ordinal), StringComparer.Ordinal)) return false; result = ids; return true;
    }
    /// <summary>
    /// Fails when the property is missing, is not a string, or is not a canonical GUID.
    /// </summary>
    private static bool TryGuid(JsonElement value, string name, out string result) { result = null!; return value.TryGetProperty(name, out JsonElement item) && item.ValueKind == JsonValueKind.String && CanonicalGuid(item.GetString(), out result); }
    /// <summary>
    /// Parsing with "D" demands the hyphenated 36-character form. Comparing with ToString("D"),
    /// which emits lowercase, rejects uppercase hex even though it parses. The all-zero GUID is
    /// also refused. result is assigned only after every check passes.
    /// </summary>
    private static bool CanonicalGuid(string? value, out string result) { result = null!; return Guid.TryParseExact(value, "D", out Guid guid) && guid != Guid.Empty && value == guid.ToString("D") && (result = value) is not null; }
    /// <summary>
    /// A name may not be blank, padded or contain control characters, and its length is capped by
    /// MaximumReasonLength.
    /// </summary>
    private static bool CanonicalName(string? value) => value is { Length: > 0 and <= MaximumReasonLength } && !string.IsNullOrWhiteSpace(value) && value == value.Trim() && !value.Any(char.IsControl);
    /// <summary>
    /// Same as CanonicalName, plus the reason must already be in Unicode normalization form C.
    /// </summary>
    private static bool CanonicalReason(string? value) => value is { Length: > 0 and <= MaximumReasonLength } && !string.IsNullOrWhiteSpace(value) && value == value.Trim() && value.IsNormalized(NormalizationForm.FormC) && !value.Any(char.IsControl);
    /// <summary>
    /// Notes may be empty and up to 2000 characters long, must be in form C, and allow tab, LF and
    /// CR as their only control characters.
    /// </summary>
    private static bool CanonicalNotes(string? value) => value is { Length: <= MaximumNotesLength } && value.IsNormalized(NormalizationForm.FormC) && value.All(character => !char.IsControl(character) || character is '\t' or '\n' or '\r');

    /// <summary>
    /// Outputs the nine values in the same order as the constructor parameters, so positional
    /// patterns and tuple deconstruction line up with construction.
    /// </summary>
    public void Deconstruct(out string OrderStableSyncId, out long ExpectedOrderVersion, out string MenuStableSyncId, out int MenuInstance, out ImmutableArray<string> RemovedOrderItemStableSyncIds, out ImmutableArray<HybridEdgePosOrderMenuAmendAddedLineV1> AddedItems, out string? HeaderOrderItemStableSyncId, out string? CancellationReason, out string? CancellationNotes)
    {
        OrderStableSyncId = this.OrderStableSyncId;
        ExpectedOrderVersion = this.ExpectedOrderVersion;
        MenuStableSyncId = this.MenuStableSyncId;
        MenuInstance = this.MenuInstance;
        RemovedOrderItemStableSyncIds = this.RemovedOrderItemStableSyncIds;
        AddedItems = this.AddedItems;
        HeaderOrderItemStableSyncId = this.HeaderOrderItemStableSyncId;
        CancellationReason = this.CancellationReason;
        CancellationNotes = this.CancellationNotes;
    }
}

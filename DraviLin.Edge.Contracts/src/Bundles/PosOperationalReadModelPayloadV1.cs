using System.Text;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>Significant top-level payload fields.</summary>
/// <param name="ContractVersion">Payload contract revision. Must be one.</param>
/// <param name="BundleType">Versioned payload type.</param>
/// <param name="Scope">Business and branch isolation context.</param>
/// <param name="CapturedAtUtc">Canonical UTC capture time.</param>
/// <param name="Resources">Non-empty, unique, ordinally sorted resources.</param>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosOperationalReadModelPayloadV1
{
    /// <summary>Currently supported payload contract revision.</summary>
    public const int CurrentContractVersion = 1;

    /// <summary>Maximum resources in one bundle.</summary>
    public const int MaximumResourceCount = 32;

    /// <summary>Maximum total UTF-8 size of the resources' JSON data.</summary>
    public const int MaximumResourceDataBytes = 11_534_336;

    private static readonly JsonSerializerOptions ScreenReadJson =
        new(JsonSerializerDefaults.Web);

    private static readonly string[] IdentitySettingsRequestKeys =
    [
        "GET /api/v1/business/settings",
        "GET /api/v1/business/settings/dto",
        "GET /api/v1/business/settings/wrapped",
    ];

    private static readonly string[] PaymentTypesRequestKeys =
    [
        "GET /api/v1/payment-type/for-pos",
    ];

    private const string CashShiftListRequestKey =
        "GET /api/v1/cashshifts?page=1&pageSize=25";

    private const string CashShiftActiveRequestKey =
        "GET /api/v1/cashshifts/active";

    private const string CashShiftPaymentStatusRequestKey =
        "GET /api/v1/payments/cash-shift-status";

    /// <summary>Constructs and validates a payload record.</summary>
    [JsonConstructor]
    public PosOperationalReadModelPayloadV1(
        int contractVersion,
        string bundleType,
        PosOperationalReadModelScopeV1 scope,
        DateTimeOffset capturedAtUtc,
        IReadOnlyList<PosOperationalReadModelResourceV1> resources)
    {
        // Capture time must be non-default and carry a zero offset, so +02:00 is refused even if
        // it names the same instant. Resource count runs from 1 to MaximumResourceCount inclusive.
        if (contractVersion != CurrentContractVersion
            || !EdgeBundleTypes.IsOperationalReadModel(bundleType)
            || capturedAtUtc == default
            || capturedAtUtc.Offset != TimeSpan.Zero || scope is null || resources is null
            || resources.Count == 0 || resources.Count > MaximumResourceCount)
        {
            throw new ArgumentException("The operational read-model payload is invalid.");
        }

        // Validation and storage both use this snapshot, so later changes to the caller's list
        // cannot alter an accepted payload.
        var copiedResources = resources.ToArray();
        // Null entries are rejected first because the later checks dereference Name. Names must be
        // distinct and already in ordinal order, so a bundle has one canonical resource layout.
        if (copiedResources.Any(static resource => resource is null)
            || copiedResources.Select(static resource => resource.Name)
                .Distinct(StringComparer.Ordinal)
                .Count() != copiedResources.Length
            || !copiedResources.Select(static resource => resource.Name)
                .SequenceEqual(copiedResources.Select(static resource => resource.Name)
                    .Order(StringComparer.Ordinal), StringComparer.Ordinal))
        {
            throw new ArgumentException(
                "Operational read-model resources must be unique and sorted.",
                nameof(resources));
        }

        if (string.Equals(
                bundleType,
                EdgeBundleTypes.PosCashReadV1,
                StringComparison.Ordinal)
            && !IsValidCashShiftReadResource(copiedResources, scope.BusinessId))
        {
            throw new ArgumentException(
                "The cash-shift read-model resource is invalid.",
                nameof(resources));
        }

        if (string.Equals(
                bundleType,
                EdgeBundleTypes.PosFloorScreenReadV1,
                StringComparison.Ordinal)
            && !IsValidFloorScreenReadResource(copiedResources))
        {
            throw new ArgumentException(
                "The floor screen read-model resource is invalid.",
                nameof(resources));
        }

        if (string.Equals(
            bundleType,
            EdgeBundleTypes.PosIdentitySettingsReadV1,
            StringComparison.Ordinal)
            && !IsValidIdentitySettingsReadResource(copiedResources))
        {
            throw new ArgumentException(
                "The identity/settings read-model resource is invalid.",
                nameof(resources));
        }


        if (string.Equals(
            bundleType,
            EdgeBundleTypes.PosPaymentsReadV1,
            StringComparison.Ordinal)
            && !IsValidPaymentTypesReadResource(copiedResources))
        {
            throw new ArgumentException(
                "The payment-types read-model resource is invalid.",
                nameof(resources));
        }

        // The route validator runs for every bundle type, after the type-specific checks above.
        if (!PosOperationalReadModelRouteValidatorV1.IsValid(
                bundleType,
                copiedResources,
                scope.BusinessId))
        {
            throw new ArgumentException(
                "The operational screen response resource is invalid.",
                nameof(resources));
        }

        // Sizes are summed as long so that 32 large resources cannot overflow int before the
        // comparison. The limit counts UTF-8 bytes of each resource's raw JSON text, not
        // characters.
        if (copiedResources.Sum(static resource => (long)Encoding.UTF8.GetByteCount(
                resource.Data.GetRawText())) > MaximumResourceDataBytes)
        {
            throw new ArgumentException(
                "The operational read-model payload exceeds its size limit.",
                nameof(resources));
        }

        // Properties are assigned only after every check passes, so a constructed instance always
        // satisfies the rules above.
        ContractVersion = contractVersion;
        BundleType = bundleType;
        Scope = scope;
        CapturedAtUtc = capturedAtUtc;
        // Exposed as a read-only wrapper over the private copy, so callers cannot replace entries.
        Resources = Array.AsReadOnly(copiedResources);
    }

    public int ContractVersion { get; }

    public string BundleType { get; }

    public PosOperationalReadModelScopeV1 Scope { get; }

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset CapturedAtUtc { get; }

    public IReadOnlyList<PosOperationalReadModelResourceV1> Resources { get; }

    private static bool IsValidFloorScreenReadResource(
        IReadOnlyList<PosOperationalReadModelResourceV1> resources)
    {
        if (resources.Count != 1
            || !string.Equals(resources[0].Name, "responses", StringComparison.Ordinal))
        {
            return false;
        }

        // JsonException and ArgumentException from reading the index become a false result, so the
        // constructor reports one uniform ArgumentException.
        try
        {
            return resources[0].ReadResponseIndex(
                caseSensitive: false) is not null;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool IsValidIdentitySettingsReadResource(
        IReadOnlyList<PosOperationalReadModelResourceV1> resources)
    {
        if (resources.Count != 1
            || !string.Equals(resources[0].Name, "responses", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            var index = resources[0].ReadResponseIndex(caseSensitive: false);
            // Request keys must match exactly and in this order. The constant array is already
            // ordinally sorted, so one missing, extra or reordered response fails.
            return index is not null
                && index.Responses.Select(static response => response.RequestKey)
                    .SequenceEqual(IdentitySettingsRequestKeys, StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }


    private static bool IsValidPaymentTypesReadResource(
        IReadOnlyList<PosOperationalReadModelResourceV1> resources)
    {
        if (resources.Count != 1
            || !string.Equals(resources[0].Name, "responses", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            var index = resources[0].ReadResponseIndex(caseSensitive: false);
            // Only payment types have their first response inspected. It must have an empty header
            // object and an array body.
            return index is not null
                && index.Responses.Select(static response => response.RequestKey)
                    .SequenceEqual(PaymentTypesRequestKeys, StringComparer.Ordinal)
                && !index.Responses[0].Headers.EnumerateObject().Any()
                && index.Responses[0].Body.ValueKind == JsonValueKind.Array;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool IsValidCashShiftReadResource(
        IReadOnlyList<PosOperationalReadModelResourceV1> resources,
        int businessId)
    {
        if (resources.Count == 1
            && string.Equals(resources[0].Name, "responses", StringComparison.Ordinal))
        {
            return IsValidLegacyCashShiftReadResource(resources[0], businessId);
        }

        if (resources.Count != 2
            || !string.Equals(
                resources[0].Name,
                "cashShiftDetailCoverage",
                StringComparison.Ordinal)
            || !string.Equals(
                resources[1].Name,
                "responses",
                StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            var coverage = JsonSerializer.Deserialize<PosCashShiftDetailCoverageV1>(
                resources[0].Data,
                ScreenReadJson);
            var responses = resources[1].ReadResponseIndex(caseSensitive: false);
            if (coverage is null || responses is null)
            {
                return false;
            }

            // ToDictionary throws InvalidOperationException on a duplicate shift id or request
            // key. The catch below turns that into rejection.
            var shiftsById = coverage.Shifts.ToDictionary(static shift => shift.ShiftId);
            var byKey = responses.Responses.ToDictionary(
                static response => response.RequestKey,
                StringComparer.Ordinal);
            // Checks the list, active and payment-status responses together. The list's
            // x-total-count may exceed the array length because only the first page of 25 is
            // cached.
            if (!byKey.TryGetValue(CashShiftListRequestKey, out var list)
                || list.Body.ValueKind != JsonValueKind.Array
                || !HasExactTotalCountHeader(list, list.Body.GetArrayLength())
                || !byKey.TryGetValue(CashShiftActiveRequestKey, out var active)
                || !HasNoHeaders(active.Headers)
                || !byKey.TryGetValue(
                    CashShiftPaymentStatusRequestKey,
                    out var paymentStatus)
                || !IsCashShiftPaymentStatus(paymentStatus, active.Body))
            {
                return false;
            }

            // Every listed shift, and the active shift when present, must appear in the coverage.
            // Coverage may hold more shifts than these.
            foreach (var element in list.Body.EnumerateArray())
            {
                if (!TryReadPositiveId(element, "id", out var listedShiftId)
                    || !shiftsById.TryGetValue(listedShiftId, out _))
                {
                    return false;
                }
            }
            if (active.Body.ValueKind != JsonValueKind.Null)
            {
                if (!TryReadScopedShiftId(active.Body, businessId, out var activeShiftId))
                {
                    return false;
                }
                if (!shiftsById.TryGetValue(activeShiftId, out _))
                {
                    return false;
                }
            }

            // Expected keys are built alongside the checks and then compared with the actual keys
            // in full, so any cached response not accounted for here rejects the bundle.
            var expectedKeys = new List<string>
            {
                CashShiftActiveRequestKey,
                CashShiftListRequestKey,
                CashShiftPaymentStatusRequestKey,
            };
            foreach (var coveredShift in coverage.Shifts)
            {
                var shiftId = coveredShift.ShiftId;
                var detailKey = CashShiftDetailRequestKey(shiftId);
                var movementsKey = $"{detailKey}/movements";
                expectedKeys.Add(detailKey);
                expectedKeys.Add(movementsKey);
                if (!byKey.TryGetValue(detailKey, out var detail)
                    || !HasNoHeaders(detail.Headers)
                    || !TryReadScopedShiftId(
                        detail.Body,
                        businessId,
                        out var detailShiftId)
                    || detailShiftId != shiftId
                    || !HasExpectedOptionalSyncId(detail.Body, coveredShift.SyncId)
                    || !byKey.TryGetValue(movementsKey, out var movements)
                    || movements.Body.ValueKind != JsonValueKind.Array
                    || !HasExactTotalCountHeader(
                        movements,
                        movements.Body.GetArrayLength())
                    || movements.Body.EnumerateArray().Any(
                        movement => !IsScopedMovement(
                            movement,
                            businessId,
                            shiftId)))
                {
                    return false;
                }

                // A shift with a syncId must also carry a valid stable-movements response. A
                // missing or invalid one falls through to return false.
                var syncId = coveredShift.SyncId;
                if (syncId is not null)
                {
                    var stableMovementsKey = CashShiftStableMovementsRequestKey(syncId);
                    expectedKeys.Add(stableMovementsKey);
                    if (byKey.TryGetValue(stableMovementsKey, out var stableMovements))
                    {
                        if (stableMovements.Body.ValueKind == JsonValueKind.Array
                            && HasExactTotalCountHeader(
                                stableMovements,
                                stableMovements.Body.GetArrayLength())
                            && !stableMovements.Body.EnumerateArray().Any(
                                movement => !IsScopedMovement(
                                    movement,
                                    businessId,
                                    shiftId)))
                        {
                            continue;
                        }
                    }

                    return false;
                }
            }

            // Sorted ordinally to match the order responses are stored in. SequenceEqual then
            // requires exactly this key set, with no extras.
            expectedKeys.Sort(StringComparer.Ordinal);
            return responses.Responses.Select(static response => response.RequestKey)
                .SequenceEqual(expectedKeys, StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static bool IsValidLegacyCashShiftReadResource(
        PosOperationalReadModelResourceV1 responseResource,
        int businessId)
    {
        try
        {
            var responses = responseResource.ReadResponseIndex(
                caseSensitive: false);
            if (responses is null)
            {
                return false;
            }
            var byKey = responses.Responses.ToDictionary(
                static response => response.RequestKey,
                StringComparer.Ordinal);
            if (!byKey.TryGetValue(CashShiftListRequestKey, out var list)
                || list.Body.ValueKind != JsonValueKind.Array
                || !HasExactTotalCountHeader(list, list.Body.GetArrayLength())
                || !byKey.TryGetValue(CashShiftActiveRequestKey, out var active)
                || !HasNoHeaders(active.Headers)
                || !byKey.TryGetValue(
                    CashShiftPaymentStatusRequestKey,
                    out var paymentStatus)
                || !IsCashShiftPaymentStatus(paymentStatus, active.Body))
            {
                return false;
            }

            // The HashSet rejects a shift listed twice. The active shift is added without that
            // check, because it is normally also on the list.
            var detailShiftIds = new HashSet<int>();
            foreach (var element in list.Body.EnumerateArray())
            {
                if (!TryReadPositiveId(element, "id", out var listedShiftId)
                    || !detailShiftIds.Add(listedShiftId))
                {
                    return false;
                }
            }
            if (active.Body.ValueKind != JsonValueKind.Null)
            {
                if (!TryReadScopedShiftId(active.Body, businessId, out var activeShiftId))
                {
                    return false;
                }
                detailShiftIds.Add(activeShiftId);
            }

            var expectedKeys = new List<string>
            {
                CashShiftActiveRequestKey,
                CashShiftListRequestKey,
                CashShiftPaymentStatusRequestKey,
            };
            var stableMovementKeys = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var shiftId in detailShiftIds)
            {
                var detailKey = CashShiftDetailRequestKey(shiftId);
                var movementsKey = $"{detailKey}/movements";
                expectedKeys.Add(detailKey);
                expectedKeys.Add(movementsKey);
                if (!byKey.TryGetValue(detailKey, out var detail)
                    || !HasNoHeaders(detail.Headers)
                    || !TryReadScopedShiftId(
                        detail.Body,
                        businessId,
                        out var detailShiftId)
                    || detailShiftId != shiftId
                    || !byKey.TryGetValue(movementsKey, out var movements)
                    || movements.Body.ValueKind != JsonValueKind.Array
                    || !HasExactTotalCountHeader(
                        movements,
                        movements.Body.GetArrayLength())
                    || movements.Body.EnumerateArray().Any(
                        movement => !IsScopedMovement(
                            movement,
                            businessId,
                            shiftId))
                    || !TryReadStableSyncId(detail.Body, out var syncId))
                {
                    return false;
                }
                // Two shifts may share a syncId only if they map to the same shift id. A
                // conflicting mapping rejects the bundle, since one stable-movements response
                // cannot belong to both.
                if (syncId is not null
                    && !stableMovementKeys.TryAdd(syncId, shiftId)
                    && stableMovementKeys[syncId] != shiftId)
                {
                    return false;
                }
            }
            // The stable-movement keys are visited in ordinal order, so results do not depend on
            // dictionary enumeration order.
            foreach (var pair in stableMovementKeys.OrderBy(
                static pair => pair.Key,
                StringComparer.Ordinal))
            {
                var key = CashShiftStableMovementsRequestKey(pair.Key);
                expectedKeys.Add(key);
                if (byKey.TryGetValue(key, out var movements)
                    && movements.Body.ValueKind == JsonValueKind.Array
                    && HasExactTotalCountHeader(
                        movements,
                        movements.Body.GetArrayLength())
                    && !movements.Body.EnumerateArray().Any(
                        movement => !IsScopedMovement(
                            movement,
                            businessId,
                            pair.Value)))
                {
                    continue;
                }

                return false;
            }
            expectedKeys.Sort(StringComparer.Ordinal);
            return responses.Responses.Select(static response => response.RequestKey)
                .SequenceEqual(expectedKeys, StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// An absent header object counts as a failure, not as empty, because ValueKind must be Object.
    /// </summary>
    private static bool HasNoHeaders(JsonElement headers)
        => headers.ValueKind == JsonValueKind.Object
            && !headers.EnumerateObject().Any();

    /// <summary>
    /// hasActiveCashShift must be a JSON boolean equal to whether the active body is non-null. For
    /// example, true with a null active body is rejected.
    /// </summary>
    private static bool IsCashShiftPaymentStatus(
        PosScreenReadResponseV1 response,
        JsonElement activeBody)
        => string.Equals(
                response.RequestKey,
                CashShiftPaymentStatusRequestKey,
                StringComparison.Ordinal)
            && response.Status == 200
            && HasNoHeaders(response.Headers)
            && response.Body.ValueKind == JsonValueKind.Object
            && response.Body.TryGetProperty(
                "hasActiveCashShift",
                out var hasActiveCashShift)
            && hasActiveCashShift.ValueKind is JsonValueKind.True or JsonValueKind.False
            && hasActiveCashShift.GetBoolean()
                == (activeBody.ValueKind != JsonValueKind.Null);

    /// <summary>
    /// The only header allowed is lower-case "x-total-count". NumberStyles.None refuses a sign,
    /// whitespace or separators, so "+3" or " 3" fail. The minimum is the cached array length, for
    /// example 25 items with a total of "40" passes and a total of "10" fails.
    /// </summary>
    private static bool HasExactTotalCountHeader(
        PosScreenReadResponseV1 response,
        int minimumCount)
    {
        var headers = response.Headers.EnumerateObject().ToArray();
        return headers.Length == 1
            && string.Equals(headers[0].Name, "x-total-count", StringComparison.Ordinal)
            && headers[0].Value.ValueKind == JsonValueKind.String
            && int.TryParse(
                headers[0].Value.GetString(),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var totalCount)
            && totalCount >= minimumCount;
    }

    /// <summary>
    /// The shift must be an object with a positive id and a businessId equal to the scope's, so
    /// another business's data cannot enter this branch's bundle.
    /// </summary>
    private static bool TryReadScopedShiftId(
        JsonElement body,
        int businessId,
        out int shiftId)
    {
        shiftId = 0;
        return body.ValueKind == JsonValueKind.Object
            && TryReadPositiveId(body, "id", out shiftId)
            && body.TryGetProperty("businessId", out var businessElement)
            && businessElement.TryGetInt32(out var shiftBusinessId)
            && shiftBusinessId == businessId;
    }

    /// <summary>
    /// The movement must belong to both the expected shift and the scoped business.
    /// </summary>
    private static bool IsScopedMovement(JsonElement movement, int businessId, int shiftId)
        => movement.ValueKind == JsonValueKind.Object
            && TryReadPositiveId(movement, "id", out _)
            && TryReadPositiveId(movement, "cashShiftId", out var movementShiftId)
            && movementShiftId == shiftId
            && movement.TryGetProperty("businessId", out var businessElement)
            && businessElement.TryGetInt32(out var movementBusinessId)
            && movementBusinessId == businessId;

    private static bool IsScopedStableMovement(JsonElement movement, int businessId)
        => movement.ValueKind == JsonValueKind.Object
            && TryReadPositiveId(movement, "id", out _)
            && TryReadPositiveId(movement, "cashShiftId", out _)
            && movement.TryGetProperty("businessId", out var businessElement)
            && businessElement.TryGetInt32(out var movementBusinessId)
            && movementBusinessId == businessId;

    /// <summary>
    /// An absent or null syncId both count as no syncId. A present value must be a string equal to
    /// the expected one, compared ordinally.
    /// </summary>
    private static bool HasExpectedOptionalSyncId(
        JsonElement shift,
        string? expectedSyncId)
    {
        if (!shift.TryGetProperty("syncId", out var syncElement)
            || syncElement.ValueKind == JsonValueKind.Null)
        {
            return expectedSyncId is null;
        }
        return expectedSyncId is not null
            && syncElement.ValueKind == JsonValueKind.String
            && string.Equals(
                syncElement.GetString(),
                expectedSyncId,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns true with a null syncId when it is absent or null. A present value must be a
    /// non-empty GUID in lower-case "D" form, so upper-case or braced spellings are rejected,
    /// keeping request keys byte-identical.
    /// </summary>
    private static bool TryReadStableSyncId(JsonElement shift, out string? syncId)
    {
        syncId = null;
        if (!shift.TryGetProperty("syncId", out var syncElement)
            || syncElement.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        if (syncElement.ValueKind != JsonValueKind.String
            || !Guid.TryParseExact(syncElement.GetString(), "D", out var parsed)
            || parsed == Guid.Empty
            || !string.Equals(
                syncElement.GetString(),
                parsed.ToString("D"),
                StringComparison.Ordinal))
        {
            return false;
        }
        syncId = parsed.ToString("D");
        return true;
    }

    private static bool TryAddStableMovementKey(
        JsonElement shift,
        ISet<string> stableMovementKeys)
    {
        if (shift.ValueKind != JsonValueKind.Object
            || !shift.TryGetProperty("syncId", out var syncElement))
        {
            return true;
        }
        if (syncElement.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        if (syncElement.ValueKind != JsonValueKind.String
            || !Guid.TryParseExact(syncElement.GetString(), "D", out var parsed)
            || parsed == Guid.Empty)
        {
            return false;
        }
        stableMovementKeys.Add(
            $"GET /api/v1/cashshifts/by-sync/{parsed:D}/movements?page=1&pageSize=50");
        return true;
    }

    /// <summary>
    /// The id must be an integer that fits in Int32 and is greater than zero. A fractional value or
    /// a string fails.
    /// </summary>
    private static bool TryReadPositiveId(
        JsonElement value,
        string propertyName,
        out int id)
    {
        id = 0;
        return value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(propertyName, out var element)
            && element.TryGetInt32(out id)
            && id > 0;
    }

    /// <summary>
    /// Uses invariant culture so the key text does not vary with the device locale.
    /// </summary>
    private static string CashShiftDetailRequestKey(int shiftId)
        => $"GET /api/v1/cashshifts/{shiftId.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Builds the key for the cached first page of 50 stable movements for a syncId.
    /// </summary>
    private static string CashShiftStableMovementsRequestKey(string syncId)
        => $"GET /api/v1/cashshifts/by-sync/{syncId}/movements?page=1&pageSize=50";
}

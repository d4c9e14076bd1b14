using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadComposer
{
    /// <summary>
    /// Overlays the Bridge's own recorded cash shifts and movements on the Cloud's cash
    /// answers while Simple trust is active. If the local store cannot be read, the Cloud's
    /// answers are returned as they are.
    /// </summary>
    private async Task<ImmutableArray<HybridEdgeOperationalReadResponse>> ApplyLocalCashAsync(
        ImmutableArray<HybridEdgeOperationalReadResponse> responses,
        int businessId,
        string nodeId,
        CancellationToken cancellationToken)
    {
        if (_localCash is null || !CloudReconcilesCash())
        {
            return responses;
        }

        try
        {
            var recent = await _localCash
                .ReadRecentShiftsAsync(businessId, nodeId, LocalCashListPageSize, cancellationToken)
                .ConfigureAwait(false);
            // With no stored shifts there is nothing to overlay and the Cloud's answers pass
            // through unchanged.
            if (recent.Count == 0)
            {
                return responses;
            }

            // Only the Bridge's own open shift is checked against the Cloud's copy of it.
            (decimal OpeningAmount, decimal ExpectedClosingAmount, DateTimeOffset OpenedAt)? cloudOpen =
                null;
            // The newest open shift in the page is the one checked against the Cloud, since shifts
            // are read newest first.
            var localOpen = recent.FirstOrDefault(view => view.Shift.IsOpen);
            if (localOpen is not null)
            {
                try
                {
                    cloudOpen = await _localCash
                        .ReadCloudOpenShiftAsync(
                            businessId,
                            nodeId,
                            localOpen.Shift,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is InvalidDataException or FormatException or SqliteException)
                {
                    // A copy the Bridge cannot read counts as no copy, not as a failure
                    // of the whole cash screen.
                    _logger.LogWarning(
                        ex,
                        "Cloud's open cash shift is not shown; the Bridge's own is.");
                }
            }

            return ProjectLocalCash(
                responses,
                recent,
                businessId,
                _localCash.CloudShift,
                cloudOpen);
        }
        catch (Exception ex) when (
            ex is InvalidDataException or InvalidOperationException or JsonException or FormatException
                or SqliteException)
        {
            _logger.LogWarning(
                ex,
                "Local cash read overlay skipped; Cloud's cash read is shown.");
            return responses;
        }
    }

    /// <summary>
    /// The local cash overlay applies only while Simple trust is active for this node's
    /// configuration.
    /// </summary>
    private bool CloudReconcilesCash()
    {
        return IsSimpleTrustActive();
    }

    private bool IsSimpleTrustActive()
    {
        if (_configurationService is null)
        {
            return false;
        }

        try
        {
            // Any failure while reading the configuration counts as Simple trust being inactive,
            // which turns the overlay off.
            return HybridEdgeSimpleTrustPolicy.IsActiveFor(_configurationService.GetConfiguration());
        }
        catch
        {
            return false;
        }
    }

    // Turns the stored shifts into the Cloud's row shape and writes them into the shift list,
    // the active-shift answer, the cash status and each shift's movement list. cloudShift gives
    // the Cloud's settlement of a shift the Bridge holds as closed; cloudOpen is the Cloud's copy
    // of the Bridge's open shift.
    private static ImmutableArray<HybridEdgeOperationalReadResponse> ProjectLocalCash(
        ImmutableArray<HybridEdgeOperationalReadResponse> responses,
        IReadOnlyList<LocalCashShiftView> recent,
        int businessId,
        Func<string, HybridEdgeLocalCurrentCashShiftStateV1?> cloudShift,
        (decimal OpeningAmount, decimal ExpectedClosingAmount, DateTimeOffset OpenedAt)?
            cloudOpen)
    {
        // Request keys must be unique; duplicate keys would make ToDictionary throw an
        // ArgumentException, which the catch below does not cover.
        var byRequestKey = responses.ToDictionary(
            response => response.RequestKey,
            response => response.Body.ValueKind == JsonValueKind.Undefined
                ? null
                : JsonNode.Parse(response.Body.GetRawText()),
            StringComparer.Ordinal);

        var list = byRequestKey.GetValueOrDefault(LocalCashListKey) as JsonArray;
        var cloudActive = byRequestKey.GetValueOrDefault(LocalCashActiveKey) as JsonObject;

        // Local and Cloud sync ids of the shifts the Bridge has recorded as closed.
        var knownShiftSyncIds = recent
            .Where(view => !view.Shift.IsOpen)
            .SelectMany(view => new[] { view.Shift.ShiftSyncId, view.Shift.CloudShiftSyncId })
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);

        // The Bridge's own open shift, once projected, answers the active-shift read.
        JsonObject? activeOverlay = null;

        var movementsByKey = new Dictionary<string, JsonArray>(StringComparer.Ordinal);

        // A full page of the Cloud's list, and the oldest opening time it returns.
        var cloudListFull =
            list is not null && list.Count >= LocalCashListPageSize;
        var cloudListFirstOpenedAt = list?
            .OfType<JsonObject>()
            .Select(OpenedAt)
            .Where(value => value is not null)
            .Min();

        // Stored shifts are walked oldest first so that rows added to the list land in age order;
        // the final sort puts the list newest first regardless.
        foreach (var view in recent.Reverse())
        {
            var shift = view.Shift;
            var displayId = shift.CloudShiftSyncId ?? shift.ShiftSyncId;
            var cloudRow = list?.OfType<JsonObject>().FirstOrDefault(item =>
            {
                var syncId = Text(item, "syncId");
                return syncId is not null && (syncId == displayId || syncId == shift.ShiftSyncId);
            });

            // A local close the Cloud already holds is recorded once, as the Cloud row.
            if (!shift.IsOpen && cloudRow?["closedAt"] is not null)
            {
                continue;
            }

            // A closed local shift missing from a full Cloud page, older than that page's
            // oldest row and closed by the Cloud itself, is left out.
            if (!shift.IsOpen && cloudRow is null && cloudListFull &&
                cloudListFirstOpenedAt.HasValue &&
                shift.OpenedAtUtc < cloudListFirstOpenedAt.Value &&
                shift.CloudReason is { } reason &&
                CloudClosedShiftReasons.Contains(reason))
            {
                continue;
            }

            var row = (cloudRow?.DeepClone() as JsonObject) ??
                new JsonObject
                {
                    // A synthetic row has no Cloud identity yet.
                    ["id"] = 0,
                    ["syncId"] = displayId,
                    ["businessId"] = businessId,
                    ["version"] = 1,
                    ["transactions"] = new JsonArray()
                };

            // Where the Cloud holds the shift under its own id, its opening amount is adopted
            // and the expected closing amount moves with it.
            var opening = shift.OpeningAmount;
            var expected = view.ExpectedClosingAmount;
            decimal? cloudOpeningAmount = null;
            // Only a shift the Cloud holds under a different sync id adopts the Cloud's opening
            // amount; a shift under its own id keeps the local figure.
            if (cloudRow?["openingAmount"] is JsonValue cloudOpening &&
                cloudOpening.TryGetValue<decimal>(out var adopted) &&
                shift.CloudShiftSyncId is { } cloudShiftSyncId &&
                cloudShiftSyncId != shift.ShiftSyncId)
            {
                cloudOpeningAmount = adopted;
                // The expected amount shifts by the same difference as the opening amount, so
                // movements keep their effect. Example: local opening 100, expected 130, Cloud
                // opening 120 gives expected 150.
                expected = expected - opening + adopted;
                opening = adopted;
            }

            // The Cloud row's opening time is kept only when its opening amount was adopted;
            // otherwise the local opening time is written.
            if (cloudOpeningAmount is null)
            {
                row["openedAt"] = LocalCashStore.Format(shift.OpenedAtUtc);
            }

            // The Cloud's copy of the open shift overrides even an adopted opening amount, because
            // it also carries the Cloud's expected closing amount.
            if (shift.IsOpen && cloudOpen is { } open)
            {
                row["openedAt"] = LocalCashStore.Format(open.OpenedAt);
                opening = open.OpeningAmount;
                expected = open.ExpectedClosingAmount;
            }

            var actual = shift.ActualClosingAmount;
            var closedAt = shift.ClosedAtUtc;
            // Only a Cloud state that reports the shift closed replaces the local figures; a
            // settled close without a time keeps the local close time.
            if (!shift.IsOpen && cloudShift(displayId) is { IsOpen: false } settled)
            {
                // A closure the Cloud has settled takes precedence over the Bridge's stored copy.
                row["openedAt"] = LocalCashStore.Format(settled.OpenedAtUtc);
                opening = settled.OpeningAmount;
                expected = settled.ExpectedClosingAmount;
                actual = settled.ActualClosingAmount;
                closedAt = settled.ClosedAtUtc ?? closedAt;
            }

            // A Cloud row's own opener is kept; the local user fills the field only when it is
            // missing.
            if (row["openedByUserId"] is null)
            {
                row["openedByUserId"] = shift.OpenedByUserId;
            }

            row["openingAmount"] = opening;
            row["expectedClosingAmount"] = expected;
            row["closedAt"] = closedAt is null
                ? null
                : LocalCashStore.Format(closedAt.Value);
            row["closedByUserId"] = shift.ClosedByUserId;
            row["actualClosingAmount"] = actual;
            row["difference"] = actual is null
                ? null
                : decimal.Round(actual.Value - expected, 2, MidpointRounding.AwayFromZero);
            row["updatedAt"] = LocalCashStore.Format(shift.UpdatedAtUtc);
            row["localCash"] = new JsonObject
            {
                ["localSyncId"] = shift.ShiftSyncId,
                ["source"] = shift.Source,
                ["cloudReason"] = shift.CloudReason
            };
            if (list is not null)
            {
                if (cloudRow is not null)
                {
                    // The clone replaces the Cloud row at its own position, so later lookups in
                    // the list find the overlaid row rather than the original.
                    list[list.IndexOf(cloudRow)] = row;
                }
                else
                {
                    list.Add(row);
                }
            }

            if (shift.IsOpen)
            {
                activeOverlay = row;
            }

            var movementsKey = LocalCashMovementsPrefix + displayId +
                LocalCashMovementsSuffix;
            var containers = byRequestKey.GetValueOrDefault(movementsKey) as JsonArray
                ?? new JsonArray();
            // Movements the Cloud already lists under the same source operation id are skipped so
            // each appears once.
            var known = containers
                .OfType<JsonObject>()
                .Select(item => Text(item, "sourceOperationId"))
                .OfType<string>()
                .ToHashSet(StringComparer.Ordinal);
            foreach (var movement in view.Movements
                .Where(movement => !known.Contains(movement.OperationId)))
            {
                // Each new movement is put at the front, so local movements come before the
                // Cloud's in the returned list, and the last one stored ends up first.
                containers.Insert(0, new JsonObject
                {
                    // cashShiftId follows the shift row above.
                    ["id"] = 0,
                    ["businessId"] = businessId,
                    ["cashShiftId"] = row["id"]?.DeepClone() ?? 0,
                    ["cashShiftSyncId"] = displayId,
                    ["sourceOperationId"] = movement.OperationId,
                    ["sourceType"] = "Manual",
                    ["sourceId"] = null,
                    ["type"] = movement.MovementType,
                    ["paymentMethod"] = movement.PaymentMethod,
                    ["amount"] = movement.Amount,
                    ["description"] = movement.Description,
                    ["createdByUserId"] = movement.UserId,
                    ["createdByUserName"] = null,
                    ["createdAt"] = LocalCashStore.Format(movement.OccurredAtUtc),
                });
            }

            // Each shift's list is stored even with nothing added, so a Cloud movement list is
            // always written back through the overlay.
            movementsByKey[movementsKey] = containers;
        }

        if (list is not null)
        {
            list = OrderShiftsNewestFirst(list);
        }

        // Without a local open shift, the Cloud's active shift stands unless the Bridge has
        // recorded it as closed.
        var activeAnswer = activeOverlay;
        // A Cloud active shift whose sync id is missing or blank is not kept, since it cannot be
        // checked against local closes.
        if (activeAnswer is null && cloudActive is not null &&
            Text(cloudActive, "syncId") is { } cloudActiveSyncId &&
            !knownShiftSyncIds.Contains(cloudActiveSyncId))
        {
            activeAnswer = cloudActive;
        }

        // The status is always rebuilt from the active answer, so it agrees with the active-shift
        // response.
        var status = new JsonObject { ["hasActiveCashShift"] = activeAnswer is not null };

        var overlaid = ImmutableArray.CreateBuilder<HybridEdgeOperationalReadResponse>(
            responses.Length + movementsByKey.Count);
        foreach (var response in responses)
        {
            JsonNode? answer = response.RequestKey switch
            {
                LocalCashListKey when list is not null => list,
                LocalCashActiveKey when activeAnswer is not null => activeAnswer.DeepClone(),
                LocalCashStatusKey => status,
                _ when movementsByKey.Remove(response.RequestKey, out var replacement) => replacement,
                _ => null
            };

            // The active-shift key is always rewritten, even with no answer: a null body then
            // replaces the Cloud's active shift, which the Bridge has either superseded or
            // recorded as closed.
            var replaced = answer is not null || response.RequestKey == LocalCashActiveKey;
            overlaid.Add(!replaced
                ? response
                : new HybridEdgeOperationalReadResponse(
                    response.RequestKey,
                    response.Status == 204 ? StatusCodes.Status200OK : response.Status,
                    WithTotalCount(response.Headers, answer as JsonArray),
                    ToElement(answer)));
        }

        // Movement lists no response asked for are added as answers of their own.
        foreach (var (key, body) in movementsByKey)
        {
            overlaid.Add(new HybridEdgeOperationalReadResponse(
                key,
                StatusCodes.Status200OK,
                WithTotalCount(default, body),
                ToElement(body)));
        }

        // Responses are sorted by request key with ordinal comparison, so added movement lists do
        // not depend on dictionary order.
        return overlaid.ToImmutable()
            .OrderBy(response => response.RequestKey, StringComparer.Ordinal)
            .ToImmutableArray();
    }

    // Newest first by opening time; at equal opening times an open shift comes before closed
    // ones, then the later close, then the original position. Rows without a readable opening
    // time go last.
    internal static JsonArray OrderShiftsNewestFirst(JsonArray list)
    {
        // Every node is deep-cloned because a JsonNode can have only one parent; the old array
        // still owns the originals.
        return new JsonArray(list
            .Select((node, index) =>
            {
                var item = node as JsonObject;
                return (Node: node, Index: index, OpenedAt: item is null
                    ? (DateTimeOffset?)null
                    : OpenedAt(item), ClosedAt: item is null ? null : ClosedAt(item),
                    IsOpen: item is not null && item["closedAt"] is null);
            })
            .OrderBy(row => row.OpenedAt is null ? 1 : 0)
            .ThenByDescending(row => row.OpenedAt ?? DateTimeOffset.MinValue)
            .ThenBy(row => row.IsOpen ? 0 : 1)
            .ThenByDescending(row => row.ClosedAt ?? DateTimeOffset.MinValue)
            .ThenBy(row => row.Index)
            .Select(row => row.Node?.DeepClone())
            .ToArray());
    }

    private static DateTimeOffset? OpenedAt(JsonObject item)
    {
        return TimeOf(item, "openedAt");
    }

    private static DateTimeOffset? ClosedAt(JsonObject item)
    {
        return TimeOf(item, "closedAt");
    }

    private static DateTimeOffset? TimeOf(JsonObject item, string name)
    {
        // Times without an offset are read as UTC, and blank or unparsable values count as no
        // time.
        return Text(item, name) is { } value
            && DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var timestamp)
            ? timestamp
            : null;
    }

    private static JsonElement WithTotalCount(JsonElement headers, JsonArray? body)
    {
        // Headers that are not a JSON object are replaced by a fresh object rather than merged.
        var target = headers.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(headers.GetRawText()) as JsonObject ?? new JsonObject()
            : new JsonObject();
        if (body is not null)
        {
            // The total count is the length of the overlaid body, not the Cloud's count, so it
            // includes local rows and dropped duplicates.
            target["x-total-count"] = body.Count.ToString(CultureInfo.InvariantCulture);
        }

        return JsonSerializer.SerializeToElement(target);
    }

    private static JsonElement ToElement(JsonNode? node)
    {
        return JsonSerializer.SerializeToElement(node);
    }

    private static string? Text(JsonObject owner, string name)
    {
        return owner[name] is JsonValue value &&
               value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text)
            ? text
            : null;
    }
}

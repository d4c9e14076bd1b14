/*
 * Checks that a verified cloud dispatch response is a valid terminal acknowledgment for a retained
 * local order-note or item-note overlay entry, and captures the acknowledged values. Create first
 * checks the entry state, the response disposition, operation id and version, and whether the
 * typed command matches the entry. It then verifies the applied result JSON and parses the command
 * payload. The parsed notes must equal what the overlay entry still holds. Every failure raises
 * the same InvalidDataException. HasExactItemNotes later compares the captured item notes against
 * an open order snapshot.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeAggregateOverlayTerminalAckV2
{
    /// <summary>
    /// RequireExactObject sorts these names ordinally before comparing, so their order in this
    /// array does not matter.
    /// </summary>
    private static readonly string[] AppliedResultProperties = ["orderId", "status", "version"];

    /// <summary>
    /// The constructor is private, so every instance comes from Create after all of its checks have
    /// passed.
    /// </summary>
    private HybridEdgeAggregateOverlayTerminalAckV2(
        string operationId,
        string commandType,
        long resultingAggregateVersion,
        string cloudReceiptId,
        string serverWatermark,
        string canonicalResultJson,
        string canonicalResultSha256,
        string responseSha256,
        string? orderNotes,
        ImmutableArray<HybridEdgeOrderItemNoteTerminalAckLineV2> itemNotes)
    {
        OperationId = operationId;
        CommandType = commandType;
        ResultingAggregateVersion = resultingAggregateVersion;
        CloudReceiptId = cloudReceiptId;
        ServerWatermark = serverWatermark;
        CanonicalResultJson = canonicalResultJson;
        CanonicalResultSha256 = canonicalResultSha256;
        ResponseSha256 = responseSha256;
        OrderNotes = orderNotes;
        ItemNotes = itemNotes;
    }

    internal string OperationId { get; }
    internal string CommandType { get; }
    internal long ResultingAggregateVersion { get; }
    internal string CloudReceiptId { get; }
    internal string ServerWatermark { get; }
    internal string CanonicalResultJson { get; }
    internal string CanonicalResultSha256 { get; }
    internal string ResponseSha256 { get; }
    internal string? OrderNotes { get; }
    internal ImmutableArray<HybridEdgeOrderItemNoteTerminalAckLineV2> ItemNotes { get; }

    internal static HybridEdgeAggregateOverlayTerminalAckV2 Create(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeVerifiedCommandDispatchResponseV2 response)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(response);
        // The pattern matches bind the nullable response fields to non-null locals used below. The
        // response version may be ahead of the entry's resulting version but not behind it: with
        // an entry at 7, a response at 8 passes and one at 6 throws. HasExactCommandBinding comes
        // last, so the command is hashed only after the cheaper checks succeed.
        if (entry.TransportState != "acked"
            || entry.AggregateType != "order"
            || entry.CommandType is not ("order.note-updated" or "order.item-note-updated")
            || response.Disposition is not
                (HybridEdgeCommandDispatchResponseDispositionV2.Applied or HybridEdgeCommandDispatchResponseDispositionV2.Replayed)
            || !string.Equals(response.OperationId, entry.OperationId, StringComparison.Ordinal)
            || response.ResultingAggregateVersion is not { } responseVersion
            || responseVersion < entry.ResultingAggregateVersion
            || response.CloudReceiptId is not { } cloudReceiptId
            || response.ServerWatermark is not { } serverWatermark
            || response.CanonicalResultJson is not { } resultJson
            || response.ResultSha256 is not { } resultSha256
            || !HasExactCommandBinding(entry, command))
        {
            throw Invalid();
        }

        // The result is verified before the payload bytes exist, so a bad result never allocates a
        // buffer that would need zeroing.
        RequireAppliedResult(resultJson, resultSha256, responseVersion);
        var commandPayload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            return entry.CommandType == "order.note-updated"
                ? CreateOrderNote(entry, commandPayload, response, responseVersion, cloudReceiptId, serverWatermark, resultJson, resultSha256)
                : CreateOrderItemNote(entry, commandPayload, response, responseVersion, cloudReceiptId, serverWatermark, resultJson, resultSha256);
        }
        finally
        {
            // The payload bytes are cleared whichever branch ran and whether or not it threw.
            CryptographicOperations.ZeroMemory(commandPayload);
        }
    }

    /// <summary>
    /// This returns false for an order-note ack or an ack with no lines. Otherwise every captured
    /// line must name a snapshot item whose notes are ordinally equal. Snapshot items that no line
    /// names are ignored.
    /// </summary>
    internal bool HasExactItemNotes(PosOpenOrderSnapshot order)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (CommandType != "order.item-note-updated" || ItemNotes.IsDefaultOrEmpty)
        {
            return false;
        }

        var items = order.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        return items.Count == order.Items.Length && ItemNotes.All(expected =>
            items.TryGetValue(expected.OrderItemStableSyncId, out var actual)
            && string.Equals(actual.Notes, expected.Notes, StringComparison.Ordinal));
    }

    /// <summary>
    /// Only the command type and version are printed; identity and result values are replaced by
    /// fixed markers.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeAggregateOverlayTerminalAckV2)} {{ " +
        $"CommandType = {CommandType}, " +
        $"ResultingAggregateVersion = {ResultingAggregateVersion}, " +
        "Identity = [REDACTED], Result = [PROTECTED] }}";

    /// <summary>
    /// The payload must hold exactly expectedOrderVersion, notes and orderSyncId. The version must
    /// equal the entry's previous version, and the id must equal the aggregate id.
    /// </summary>
    private static HybridEdgeAggregateOverlayTerminalAckV2 CreateOrderNote(
        HybridEdgeAggregateOverlayEntryV2 entry,
        ReadOnlySpan<byte> commandPayload,
        HybridEdgeVerifiedCommandDispatchResponseV2 response,
        long canonicalVersion,
        string cloudReceiptId,
        string serverWatermark,
        string canonicalResultJson,
        string canonicalResultSha256)
    {
        using var document = JsonDocument.Parse(commandPayload.ToArray());
        var root = document.RootElement;
        RequireExactObject(root, ["expectedOrderVersion", "notes", "orderSyncId"]);
        // The note is validated before the version and id checks; any of these failures throws the
        // same exception.
        var notes = ReadCanonicalNote(root.GetProperty("notes"));
        if (root.GetProperty("expectedOrderVersion").GetInt64() != entry.PreviousAggregateVersion
            || !ExactCanonicalGuid(root, "orderSyncId", entry.AggregateId))
        {
            throw Invalid();
        }

        // The retained overlay must still carry the command's note.
        var retained = HybridEdgeLocalOperationalOrderReadService.ParseExactOrderNoteEntry(entry);
        if (!string.Equals(retained.Notes, notes, StringComparison.Ordinal))
        {
            throw Invalid();
        }

        // OrderNotes is null when the payload's notes value is JSON null. ItemNotes stays empty,
        // so HasExactItemNotes returns false for this ack.
        return new HybridEdgeAggregateOverlayTerminalAckV2(
            entry.OperationId,
            entry.CommandType,
            canonicalVersion,
            cloudReceiptId,
            serverWatermark,
            canonicalResultJson,
            canonicalResultSha256,
            response.ResponseSha256,
            notes,
            ImmutableArray<HybridEdgeOrderItemNoteTerminalAckLineV2>.Empty);
    }

    private static HybridEdgeAggregateOverlayTerminalAckV2 CreateOrderItemNote(
        HybridEdgeAggregateOverlayEntryV2 entry,
        ReadOnlySpan<byte> commandPayload,
        HybridEdgeVerifiedCommandDispatchResponseV2 response,
        long canonicalVersion,
        string cloudReceiptId,
        string serverWatermark,
        string canonicalResultJson,
        string canonicalResultSha256)
    {
        using var document = JsonDocument.Parse(commandPayload.ToArray());
        var root = document.RootElement;
        RequireExactObject(root, ["expectedOrderVersion", "items", "orderSyncId"]);
        if (root.GetProperty("expectedOrderVersion").GetInt64() != entry.PreviousAggregateVersion
            || !ExactCanonicalGuid(root, "orderSyncId", entry.AggregateId)
            || root.GetProperty("items") is not { ValueKind: JsonValueKind.Array } items
            || items.GetArrayLength() is < 1 or > 100)
        {
            throw Invalid();
        }

        // The capacity equals the array length, and the loop adds exactly one line per element or
        // throws. That keeps MoveToImmutable valid, because it requires count to equal capacity.
        var builder = ImmutableArray.CreateBuilder<HybridEdgeOrderItemNoteTerminalAckLineV2>(items.GetArrayLength());
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items.EnumerateArray())
        {
            RequireExactObject(item, ["notes", "orderItemSyncId"]);
            var itemId = RequiredCanonicalGuid(item, "orderItemSyncId");
            // Duplicate identities fail closed.
            if (!seen.Add(itemId))
            {
                throw Invalid();
            }

            builder.Add(new HybridEdgeOrderItemNoteTerminalAckLineV2(
                itemId,
                ReadCanonicalNote(item.GetProperty("notes"))));
        }

        var lines = builder.MoveToImmutable();
        // Each payload line must match an overlay item with the same stable id and ordinally equal
        // notes. Overlay items absent from the payload are not checked.
        var overlayOrder = HybridEdgeLocalOperationalOrderReadService.ParseExactOrderSnapshotEntry(entry);
        var overlayItems = overlayOrder.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        if (overlayItems.Count != overlayOrder.Items.Length
            || lines.Any(line => !overlayItems.TryGetValue(line.OrderItemStableSyncId, out var actual)
                || !string.Equals(actual.Notes, line.Notes, StringComparison.Ordinal)))
        {
            throw Invalid();
        }

        return new HybridEdgeAggregateOverlayTerminalAckV2(
            entry.OperationId,
            entry.CommandType,
            canonicalVersion,
            cloudReceiptId,
            serverWatermark,
            canonicalResultJson,
            canonicalResultSha256,
            response.ResponseSha256,
            null,
            lines);
    }

    /// <summary>
    /// The command must carry a null BranchId, and its expected version must equal the entry's
    /// previous version. Its canonical SHA-256 must equal the stored hash under a fixed-time
    /// comparison, which is evaluated last.
    /// </summary>
    private static bool HasExactCommandBinding(HybridEdgeAggregateOverlayEntryV2 entry, HybridEdgeTypedPosCommandV2 command) =>
        command.OperationId == entry.OperationId
        && command.BusinessId == entry.BusinessId
        && command.BranchId is null
        && command.NodeId == entry.NodeId
        && command.AggregateType == entry.AggregateType
        && command.AggregateId == entry.AggregateId
        && command.CommandType == entry.CommandType
        && command.ExpectedAggregateVersion == entry.PreviousAggregateVersion
        && FixedSha(command.ComputeCanonicalSha256(), entry.CommandSha256);

    /// <summary>
    /// The property names are compared in document order against the sorted expected list. So the
    /// object must list exactly those names, in ordinal order, with no extras or duplicates. For
    /// example, notes placed before expectedOrderVersion fails even though the set of names is
    /// right.
    /// </summary>
    private static void RequireExactObject(JsonElement value, IReadOnlyCollection<string> expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw Invalid();
        }

        var names = value.EnumerateObject().Select(property => property.Name).ToArray();
        var expectedArray = expected.OrderBy(name => name, StringComparer.Ordinal).ToArray();
        if (!names.SequenceEqual(expectedArray, StringComparer.Ordinal))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// The applied result must be canonical JSON whose SHA-256 is the stated fingerprint, holding
    /// exactly orderId, status and version, with version equal to the response version.
    /// </summary>
    private static void RequireAppliedResult(string resultJson, string resultSha256, long responseVersion)
    {
        byte[] canonical;
        try
        {
            canonical = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(resultJson);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or FormatException
            or InvalidDataException)
        {
            throw Invalid(exception);
        }

        try
        {
            // Round-trip equality requires the stated JSON to already be in canonical form. The
            // lowercase hex SHA-256 of those canonical bytes must then equal the stated
            // fingerprint.
            if (!string.Equals(System.Text.Encoding.UTF8.GetString(canonical), resultJson, StringComparison.Ordinal)
                || !FixedSha(Convert.ToHexStringLower(SHA256.HashData(canonical)), resultSha256))
            {
                throw Invalid();
            }
            using var document = JsonDocument.Parse(canonical);
            var root = document.RootElement;
            RequireExactObject(root, AppliedResultProperties);
            // Version must be a JSON number that fits in Int64 and equals the response version.
            // orderId and status are only required to be present.
            if (root.GetProperty("version").ValueKind != JsonValueKind.Number
                || !root.GetProperty("version").TryGetInt64(out var version)
                || version != responseVersion)
            {
                throw Invalid();
            }
        }
        finally
        {
            // The canonical bytes are cleared even when a check above throws.
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    // This parser accepts only null or already-normalized strings.
    private static string? ReadCanonicalNote(JsonElement value)
    {
        // A JSON null yields a null note.
        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // A string must pass PosNoteTextV1.IsCanonical. Numbers, booleans, objects and arrays all
        // throw.
        if (value.ValueKind != JsonValueKind.String
            || value.GetString() is not { } notes
            || !PosNoteTextV1.IsCanonical(notes))
        {
            throw Invalid();
        }

        return notes;
    }

    private static bool ExactCanonicalGuid(JsonElement owner, string name, string expected) =>
        string.Equals(RequiredCanonicalGuid(owner, name), expected, StringComparison.Ordinal);

    /// <summary>
    /// Callers run RequireExactObject first, so the property is known to exist here.
    /// </summary>
    private static string RequiredCanonicalGuid(JsonElement owner, string name)
    {
        // The text must parse in the hyphenated "D" form, must not be the all-zero GUID, and must
        // equal its own re-formatting. Re-formatting yields lowercase, so an uppercase GUID string
        // parses but then fails the equality check.
        if (owner.GetProperty(name).ValueKind != JsonValueKind.String
            || owner.GetProperty(name).GetString() is not { } text
            || !Guid.TryParseExact(text, "D", out var parsed)
            || parsed == Guid.Empty
            || !string.Equals(parsed.ToString("D"), text, StringComparison.Ordinal))
        {
            throw Invalid();
        }

        return text;
    }

    /// <summary>
    /// Both strings must be 64 lowercase hex characters; otherwise the result is false without any
    /// comparison. The decoded 32-byte buffers are compared in fixed time and then cleared.
    /// </summary>
    private static bool FixedSha(string left, string right)
    {
        if (!IsSha(left) || !IsSha(right))
        {
            return false;
        }

        var leftBytes = Convert.FromHexString(left);
        var rightBytes = Convert.FromHexString(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Uppercase hex is rejected, so an uppercase spelling of an identical digest does not match.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// All failures share one message, and an optional inner exception is kept for canonicalization
    /// errors.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null) =>
        new("The verified disjoint-field terminal ACK is invalid.", inner);
}

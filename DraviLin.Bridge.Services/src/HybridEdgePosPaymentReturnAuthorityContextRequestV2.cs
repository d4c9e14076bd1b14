/*
 * Reads a small UTF-8 JSON object that names a payment return command and says whether it affects
 * the cash drawer. TryParse reports any rejected input by returning false with a null request
 * rather than throwing.
 */
using System;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>Non-secret command metadata consumed only by local Bridge cash authority.</summary>
internal sealed record HybridEdgePosPaymentReturnAuthorityContextRequestV2(
    string CommandType,
    bool AffectsCashDrawer)
{
    /// <summary>
    /// Comments or trailing commas make parsing throw JsonException, and so does nesting past depth
    /// 4; the catch below turns these into false.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 4
    };

    internal static bool TryParse(
        ReadOnlyMemory<byte> utf8Json,
        out HybridEdgePosPaymentReturnAuthorityContextRequestV2? request)
    {
        request = null;
        if (utf8Json.IsEmpty)
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(utf8Json, DocumentOptions);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            string? commandType = null;
            bool affectsCashDrawer = false;
            bool hasCommandType = false;
            bool hasAffects = false;
            // Only the two known names are allowed, each at most once and with the right kind; for
            // example an extra "x" property, a repeated "commandType", or a string "true" for the
            // flag all return false.
            foreach (JsonProperty property in root.EnumerateObject())
            {
                if (property.NameEquals("commandType"))
                {
                    if (hasCommandType
                        || property.Value.ValueKind != JsonValueKind.String)
                    {
                        return false;
                    }
                    commandType = property.Value.GetString();
                    hasCommandType = true;
                }
                else if (property.NameEquals("affectsCashDrawer"))
                {
                    if (hasAffects
                        || property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    {
                        return false;
                    }
                    affectsCashDrawer = property.Value.GetBoolean();
                    hasAffects = true;
                }
                else
                {
                    return false;
                }
            }
            // Both properties must be present, and commandType must be exactly "payment.reversed"
            // or "payment.refunded".
            if (!hasCommandType
                || !hasAffects
                || (commandType != "payment.reversed" && commandType != "payment.refunded"))
            {
                return false;
            }
            request = new HybridEdgePosPaymentReturnAuthorityContextRequestV2(
                commandType,
                affectsCashDrawer);
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON or a parse option violation ends here as false, leaving request null.
            return false;
        }
    }
}

/*
 * Reads the status string from a verified dispatch response's canonical result JSON and classifies
 * it as reconciled, rebased, or having a canonical effect; only Applied or Replayed responses are
 * inspected.
 */
using DraviLin.Edge.Contracts.Transport;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeCommandResultStatusV1
{
    internal const string Reconciled = "reconciled";
    internal const string Rebased = "rebased";

    internal static bool IsReconciled(HybridEdgeVerifiedCommandDispatchResponseV2 response) =>
        string.Equals(
            ReadStatus(response), Reconciled, StringComparison.Ordinal);

    internal static bool IsRebased(HybridEdgeVerifiedCommandDispatchResponseV2 response) =>
        string.Equals(
            ReadStatus(response), Rebased, StringComparison.Ordinal);

    /// <summary>
    /// Anything other than reconciled or rebased counts as an effect, including a null status from
    /// another disposition or from missing, malformed or non-object JSON.
    /// </summary>
    internal static bool HasCanonicalEffect(
        HybridEdgeVerifiedCommandDispatchResponseV2 response)
    {
        var status = ReadStatus(response);
        return status is not (Reconciled or Rebased);
    }

    private static string? ReadStatus(
        HybridEdgeVerifiedCommandDispatchResponseV2 response)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (response.Disposition is not
            (HybridEdgeCommandDispatchResponseDispositionV2.Applied or
             HybridEdgeCommandDispatchResponseDispositionV2.Replayed))
        {
            return null;
        }
        return ReadStatus(response.CanonicalResultJson);
    }

    internal static string? ReadStatus(string? canonicalResultJson)
    {
        // Example: {"status":"rebased"} gives rebased; [1], {"status":3} or unparsable text give
        // null. The property name match is case-sensitive.
        if (string.IsNullOrEmpty(canonicalResultJson))
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(canonicalResultJson);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("status", out var status) &&
                status.ValueKind == JsonValueKind.String
                ? status.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

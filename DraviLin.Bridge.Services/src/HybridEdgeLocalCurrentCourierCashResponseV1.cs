using System.IO;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The courier cash list as the cloud read it at ReadAtUtc. The local cash store keeps it as a
/// snapshot and corrects it with later local payouts and collections.
/// </summary>
internal sealed record HybridEdgeLocalCurrentCourierCashResponseV1(
    DateTimeOffset ReadAtUtc,
    IReadOnlyList<HybridEdgeLocalCurrentCourierCashV1> Couriers)
{
    internal byte[] ToJsonUtf8() => JsonSerializer.SerializeToUtf8Bytes(
        this,
        HybridEdgeLocalCurrentCashContractV1.JsonOptions);

    /// <summary>
    /// Refuses invalid JSON, a non-UTC read time, a missing list, a courier without an exact id,
    /// a negative collection count, an amount with more than two decimals, or a courier listed
    /// twice.
    /// </summary>
    internal static HybridEdgeLocalCurrentCourierCashResponseV1 Parse(ReadOnlySpan<byte> jsonUtf8)
    {
        HybridEdgeLocalCurrentCourierCashResponseV1? value;
        try
        {
            value = JsonSerializer.Deserialize<HybridEdgeLocalCurrentCourierCashResponseV1>(
                jsonUtf8,
                HybridEdgeLocalCurrentCashContractV1.JsonOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The courier cash list is not valid JSON.", exception);
        }

        if (value is null ||
            value.ReadAtUtc == default ||
            value.ReadAtUtc.Offset != TimeSpan.Zero ||
            value.Couriers is null)
        {
            throw Invalid();
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var courier in value.Couriers)
        {
            if (courier is null ||
                !HybridEdgeLocalCurrentCashContractV1.IsUuid(courier.CourierStableSyncId) ||
                !seen.Add(courier.CourierStableSyncId) ||
                courier.Name is null ||
                courier.CollectionCount < 0 ||
                Math.Round(courier.Amount, 2) != courier.Amount ||
                courier.UserStableSyncId is not null &&
                !HybridEdgeLocalCurrentCashContractV1.IsIdentity(courier.UserStableSyncId))
            {
                throw Invalid();
            }
        }

        return value;
    }

    private static InvalidDataException Invalid() => new("The courier cash list is not exact.");
}

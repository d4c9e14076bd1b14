/*
 * Converts a tender amount into whole loyalty points, succeeding only when the amount divides
 * exactly into points and the count lies within the minimum and the optional maximum.
 */
namespace DraviLin.PosKernel;

/// <summary>
/// Exact and fail-closed: only a whole number of points whose value
/// equals the entered tender amount is permitted.
/// </summary>
public static class PosLoyaltyRedemptionPolicy
{
    public static bool TryResolvePoints(
        decimal amount,
        decimal currencyPerPoint,
        int minimumPointsToRedeem,
        int? maximumPointsPerOrder,
        out int points)
    {
        // Points are set first, so the early failures return 0.
        points = 0;
        if (amount <= 0m || amount > 1_000_000m ||
            currencyPerPoint <= 0m ||
            minimumPointsToRedeem <= 0 ||
            maximumPointsPerOrder is < 0)
        {
            return false;
        }

        decimal raw;
        try
        {
            raw = amount / currencyPerPoint;
        }
        catch (OverflowException)
        {
            return false;
        }

        // For example, 5.00 at 0.10 per point gives 50 points, while 5.05 gives 50.5 and is
        // rejected.
        if (raw <= 0m || raw > int.MaxValue || raw != decimal.Truncate(raw))
        {
            return false;
        }

        points = decimal.ToInt32(raw);
        if (points < minimumPointsToRedeem ||
            maximumPointsPerOrder is { } maximum && points > maximum)
        {
            return false;
        }

        // Multiplying back confirms that the points are worth exactly the entered amount.
        return (decimal)points * currencyPerPoint == amount;
    }
}

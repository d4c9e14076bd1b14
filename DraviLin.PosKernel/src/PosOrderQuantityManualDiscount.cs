namespace DraviLin.PosKernel;

/// <summary>
/// Satır tutarına uygulanabilen manuel sipariş indirimi:
/// - Amount: sabit mutlak tutar; PercentValue verilmez.
/// - Percent: satır tutarının yüzdesi (total × Percent%, round2);
///   PercentValue 0'dan büyük ve en fazla 100 olmalıdır.
/// </summary>
public sealed record PosOrderQuantityManualDiscount(
    string SourceOperationId, decimal Amount, string DiscountType,
    decimal? PercentValue)
{
    /// <summary>
    /// Amount must be positive with at most two decimals even for the Percent type. For example,
    /// 10.005 fails because rounding it gives 10.01.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(SourceOperationId)
        && SourceOperationId.Length <= 256
        && Amount > 0m
        && decimal.Round(Amount, 2, MidpointRounding.AwayFromZero) == Amount
        && (DiscountType == "Amount"
            ? !PercentValue.HasValue
            : DiscountType == "Percent"
                && PercentValue is > 0m and <= 100m);

    /// <summary>
    /// Satır tutarı için indirim tutarı: yüzde türünde satır tutarının yüzdesi
    /// (iki haneye yuvarlanır), diğer durumda sabit tutar.
    /// </summary>
    public decimal Reprice(decimal totalAmount) => DiscountType == "Percent"
        ? decimal.Round(totalAmount * PercentValue!.Value / 100m, 2,
            MidpointRounding.AwayFromZero)
        : Amount;
}

/*
 * Turns a POS order into a fiscal-printer basket. TryReadInput validates the whole input and
 * converts money to integer minor units, quantities to thousandths and tax rates to basis points.
 * Build runs blocking checks, drops cancelled and zero-total lines, and merges identical lines
 * whose totals match their computed gross. It then spreads each tax rate's share of the discount
 * over that rate's lines with Allocate, maps rates to device departments and groups payments. The
 * result carries a status, issues ordered by severity and, past the early exits, a basket whose
 * SHA-256 is taken over its own JSON with the digest field blank.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.Fiscal;

/// <summary>
/// Stateless apart from the shared JSON options, so Build can be called concurrently with
/// independent inputs.
/// </summary>
public static class PosFiscalBasketKernelV1
{
    /// <summary>
    /// Written into every basket and therefore part of the hashed JSON, so changing it changes
    /// every BasketSha256.
    /// </summary>
    public const string ContractVersion = "pos-fiscal-basket-v1";
    public const string UniqueIdDomain = "renbevex:fiscal-basket-unique-id:v1";

    /// <summary>
    /// Web defaults serialize camelCase property names; Sha depends on these options, so altering
    /// them changes every basket digest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private const string Complimentary = "complimentary";
    private const string ZeroPrice = "zero-price";
    /// <summary>
    /// Size caps checked in TryReadInput; exceeding any one of them rejects the whole input rather
    /// than truncating it.
    /// </summary>
    private const int MaxLinesInput = 2_048;
    private const int MaxPaymentsInput = 512;
    private const int MaxDepartmentsInput = 64;
    /// <summary>
    /// Largest absolute value TryMinor accepts, in minor units (999,999,999.99 in major units),
    /// which keeps sums over at most 2,048 lines well inside long.
    /// </summary>
    private const long MaxMinor = 99_999_999_999L;

    /// <summary>
    /// Early exits return no basket: invalid input (Rejected), wrong currency, tax-exclusive prices
    /// with tax, mismatched totals, or quantity precision (Blocked), and nothing payable
    /// (NotRequired). Past those checks every finding goes into issues, a basket is always built
    /// and the status is derived at the end.
    /// </summary>
    public static PosFiscalBasketResultV1 Build(PosFiscalBasketInputV1 input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Collects findings after the early checks; any Blocking entry here makes the final status
        // Blocked.
        var issues = new List<PosFiscalBasketIssueV1>();

        // Any failed validation yields a single Rejected result; read is only meaningful when this
        // returns true.
        if (!TryReadInput(input, out var read))
        {
            return Result(PosFiscalBasketStatusV1.Rejected, new[]
            {
                Issue("fiscal-input-invalid", PosFiscalBasketIssueSeverityV1.Blocking,
                    "Siparişin verisi mali sepet için okunamadı; fiş hazırlanmadı. Sipariş numarasıyla destek ekibine bildirin.")
            });
        }

        // Ordinal comparison, so only the exact upper-case code passes; TryReadInput has already
        // forced three upper-case ASCII letters.
        if (!string.Equals(input.CurrencyCode, "TRY", StringComparison.Ordinal))
        {
            return Result(PosFiscalBasketStatusV1.Blocked, new[]
            {
                Issue("fiscal-currency-unsupported", PosFiscalBasketIssueSeverityV1.Blocking,
                    $"Sipariş {input.CurrencyCode} para biriminde; yazarkasa fişi yalnız Türk lirasıyla kesilir. Siparişi TL ile açın.")
            });
        }

        // Tax-exclusive prices are tolerated only when the order carries no tax at all, i.e.
        // OrderTaxMinor is 0.
        if (!input.TaxIncludedInPrices && read.OrderTaxMinor > 0)
        {
            return Result(PosFiscalBasketStatusV1.Blocked, new[]
            {
                Issue("fiscal-prices-exclude-tax", PosFiscalBasketIssueSeverityV1.Blocking,
                    "Fiyatlar KDV hariç girildiği için mali fiş hazırlanamıyor; yazarkasa KDV dahil fiyat ister. Ayarlar > İşletme'den \"Fiyatlara KDV dahil\" ayarını açın.")
            });
        }

        // Cancelled lines are dropped before every later step; the rest must sum exactly to the
        // order total in minor units.
        var all = read.Lines.Where(static line => !line.Source.IsCancelled).ToList();
        var salesTotal = all.Sum(static line => line.TotalMinor);
        if (salesTotal != read.TotalMinor)
        {
            return Result(PosFiscalBasketStatusV1.Blocked, new[]
            {
                Issue("fiscal-total-mismatch", PosFiscalBasketIssueSeverityV1.Blocking,
                    $"Siparişin satırlarının toplamı ({Money(salesTotal)}) sipariş toplamıyla " +
                    $"({Money(read.TotalMinor)}) tutmuyor; mali fiş hazırlanmadı. Sipariş " +
                    "numarasıyla destek ekibine bildirin.")
            });
        }

        // The payable amount must be total minus discount: total 25000 with discount 2500 requires
        // final 22500.
        if (read.FinalMinor != read.TotalMinor - read.DiscountMinor)
        {
            return Result(PosFiscalBasketStatusV1.Blocked, new[]
            {
                Issue("fiscal-total-mismatch", PosFiscalBasketIssueSeverityV1.Blocking,
                    $"Siparişin ödenecek tutarı ({Money(read.FinalMinor)}) toplamdan indirim " +
                    $"düşülünce çıkan tutarla ({Money(read.TotalMinor - read.DiscountMinor)}) " +
                    "tutmuyor; mali fiş hazırlanmadı. Sipariş numarasıyla destek ekibine bildirin.")
            });
        }

        // Zero-total lines stay off the receipt but are reported back, tagged complimentary when
        // the source line says so and zero-price otherwise.
        var excluded = all.Where(static line => line.TotalMinor == 0)
            .Select(line => new PosFiscalBasketExcludedLineV1(
                line.Source.LineId,
                line.Name,
                line.QuantityMilli,
                line.Source.IsComplimentary ? Complimentary : ZeroPrice))
            .ToImmutableArray();

        var sellable = all.Where(static line => line.TotalMinor > 0).ToList();
        // A zero final amount, e.g. a discount equal to the total, also means no fiscal receipt;
        // this result has no basket.
        if (sellable.Count == 0 || read.FinalMinor == 0)
        {
            return Result(PosFiscalBasketStatusV1.NotRequired, new[]
            {
                Issue("fiscal-nothing-to-issue", PosFiscalBasketIssueSeverityV1.Info,
                    "Siparişte ücretli kalem yok (hepsi ikram ya da 0 ₺); mali fiş gerekmez, bilgi fişi yeterli.")
            });
        }

        // QuantityFits is false when the quantity had more than three decimals; TryReadInput
        // already rounded it to thousandths, so such lines block instead of printing the rounded
        // value.
        foreach (var line in sellable.Where(line => !line.QuantityFits))
        {
            issues.Add(Issue("fiscal-quantity-precision", PosFiscalBasketIssueSeverityV1.Blocking,
                $"\"{line.Name}\" satırının miktarı ({line.Source.Quantity.ToString(CultureInfo.InvariantCulture)}) " +
                "virgülden sonra üç basamaktan uzun; yazarkasa en çok 0,001 hassasiyet alır. Miktarı düzeltin.",
                lineIds: [line.Source.LineId]));
        }

        // Returns before grouping, department lookup or basket building, so quantity errors are
        // the only issues in this result.
        if (issues.Count > 0)
        {
            return Result(PosFiscalBasketStatusV1.Blocked, issues);
        }

        // orderGroups maps each rate in basis points to the amount its lines must reach after
        // discount. Merging runs first, so the discount is spread over printed lines rather than
        // source lines.
        var orderGroups = GroupTargets(sellable, read, input);
        var merged = Merge(sellable);
        var built = new List<BuiltLine>(merged.Count);
        // Rates are handled in ascending order; a rate's discount is its lines' total minus its
        // target, spread in proportion to line totals.
        foreach (var group in merged.GroupBy(line => line.RateBasisPoints).OrderBy(static group => group.Key))
        {
            var groupLines = group.ToList();
            var groupTotal = groupLines.Sum(static line => line.TotalMinor);
            var target = orderGroups[group.Key];
            // A negative difference (target above the lines' total) makes Allocate return all
            // zeros, so no discount is applied to that rate.
            var allocation = Allocate(groupTotal - target, groupLines.Select(static line => line.TotalMinor).ToArray());

            for (var index = 0; index < groupLines.Count; index++)
            {
                var line = groupLines[index];
                // Gross is the rounded unit price times quantity; Correction records how far the
                // line total differs from it, and Net is the line total less its discount share.
                var gross = DeviceGross(line.UnitPriceMinor, line.QuantityMilli);
                var net = line.TotalMinor - allocation[index];
                built.Add(new BuiltLine(line, gross, allocation[index], line.TotalMinor - gross, net));
            }
        }

        // Built lines come out grouped by rate; sorting by the first source line's position
        // restores input order before numbering.
        built.Sort(static (left, right) => left.Line.Position.CompareTo(right.Line.Position));

        // Only rates with a target are resolved; a failing rate gets a Blocking issue and no
        // entry, so its lines carry null department fields.
        var departments = ResolveDepartments(read, input.Device, orderGroups.Keys, issues);
        var writtenLines = ImmutableArray.CreateBuilder<PosFiscalBasketLineV1>(built.Count);
        var nameCut = 0;

        for (var index = 0; index < built.Count; index++)
        {
            var entry = built[index];
            var department = departments.GetValueOrDefault(entry.Line.RateBasisPoints);
            // Length is counted in text elements, so names with combining marks are cut between
            // graphemes; any shortened name counts towards one info issue.
            var written = Truncate(entry.Line.Name, input.Device.MaxItemNameLength);
            if (!string.Equals(written, entry.Line.Name, StringComparison.Ordinal))
            {
                nameCut++;
            }

            // Allocate lets a share consume a whole line total only in its last pass, when leaving
            // every line one minor unit cannot cover the discount.
            if (entry.Net <= 0)
            {
                issues.Add(Issue("fiscal-line-zero", PosFiscalBasketIssueSeverityV1.Blocking,
                    $"İndirim yüzünden \"{entry.Line.Name}\" kalemi 0 ₺'ye düştü; yazarkasa 0 ₺ kalem almaz. İndirimi azaltın ya da kalemi ikram yapın.",
                    entry.Line.RateBasisPoints, entry.Line.SourceIds));
            }

            // Lines are numbered from 1 in printed order; the field after Correction is Net -
            // Gross, which equals Correction minus Discount.
            writtenLines.Add(new PosFiscalBasketLineV1(
                index + 1,
                entry.Line.SourceIds,
                entry.Line.Name,
                written,
                entry.Line.UnitCode,
                entry.Line.RateBasisPoints,
                department?.DepartmentNo,
                department?.DepartmentName,
                entry.Line.UnitPriceMinor,
                entry.Line.QuantityMilli,
                entry.Gross,
                entry.Discount,
                entry.Correction,
                entry.Net - entry.Gross,
                entry.Net));
        }

        // The device limit is checked against merged lines, so merging identical items can bring
        // an order under it.
        if (writtenLines.Count > input.Device.MaxLines)
        {
            issues.Add(Issue("fiscal-line-limit", PosFiscalBasketIssueSeverityV1.Blocking,
                $"Fişte {writtenLines.Count} kalem var; bu yazarkasa bir fişte en çok {input.Device.MaxLines} kalem alır. Siparişi ikiye bölüp ayrı ödeme alın."));
        }

        // Per rate: gross sums built line grosses, the next field brings it to the target, tax
        // treats the target as tax-included, and the last field is the target without tax.
        var departmentTotals = orderGroups
            .OrderBy(static pair => pair.Key)
            .Select(pair =>
            {
                var department = departments.GetValueOrDefault(pair.Key);
                var gross = built.Where(line => line.Line.RateBasisPoints == pair.Key).ToList().Sum(static line => line.Gross);
                var tax = DeviceTax(pair.Value, pair.Key);
                return new PosFiscalBasketDepartmentTotalV1(
                    department?.DepartmentNo, department?.DepartmentName, pair.Key, gross, pair.Value - gross,
                    pair.Value, tax, pair.Value - tax);
            })
            .ToImmutableArray();

        // A mismatch with the tax recorded on the order is only a warning, because the figure on
        // the receipt is the per-rate DeviceTax result.
        var deviceTax = departmentTotals.Sum(static department => department.TaxMinor);
        if (deviceTax != read.OrderTaxMinor)
        {
            issues.Add(Issue("fiscal-tax-difference", PosFiscalBasketIssueSeverityV1.Warning,
                $"Yazarkasanın hesaplayacağı KDV ({Money(deviceTax)}) siparişte kayıtlı KDV'den " +
                $"({Money(read.OrderTaxMinor)}) {Money(Math.Abs(deviceTax - read.OrderTaxMinor))} farklı. " +
                "Fişteki KDV yazarkasanınkidir; gün sonu KDV dökümüyle bu kadar fark görünebilir."));
        }

        // Payments are grouped by kind and brand before totals are compared with the payable
        // amount.
        var payments = BuildPayments(read.Payments);
        var paymentTotal = payments.Sum(static payment => payment.AmountMinor);
        var hasCash = payments.Any(static payment => string.Equals(payment.Kind, "cash", StringComparison.Ordinal));
        // Overpayment blocks; underpayment only warns and later yields AwaitingPayment unless
        // something else blocks.
        if (paymentTotal > read.FinalMinor)
        {
            issues.Add(Issue("fiscal-payment-over", PosFiscalBasketIssueSeverityV1.Blocking,
                $"Alınan ödemeler ({Money(paymentTotal)}) siparişin tutarını ({Money(read.FinalMinor)}) " +
                "aşıyor; fişte ödemelerin toplamı tutara eşit olmalı. Fazla ödemeyi iade edin."));
        }
        else if (paymentTotal < read.FinalMinor)
        {
            issues.Add(Issue("fiscal-payment-short", PosFiscalBasketIssueSeverityV1.Warning,
                $"Siparişin {Money(read.FinalMinor - paymentTotal)} ödemesi bekleniyor; mali fiş ödeme tamamlanınca kesilir."));
        }

        // Refunds never reduce the basket; it is built from the full sale and the refund is only
        // reported.
        if (read.RefundedMinor > 0)
        {
            issues.Add(Issue("fiscal-refund-after-sale", PosFiscalBasketIssueSeverityV1.Info,
                $"Bu siparişte {Money(read.RefundedMinor)} iade var. Mali fiş satışın tamamıyla hazırlanır; iade yazarkasada ayrı bir iade belgesiyle yapılır."));
        }

        if (!excluded.IsEmpty)
        {
            issues.Add(Issue("fiscal-excluded-lines", PosFiscalBasketIssueSeverityV1.Info,
                $"{excluded.Length} kalem (ikram ya da 0 ₺) mali fişe yazılmaz; bilgi fişinde görünür.",
                lineIds: excluded.Select(static line => line.LineId).ToImmutableArray()));
        }

        if (nameCut > 0)
        {
            issues.Add(Issue("fiscal-name-shortened", PosFiscalBasketIssueSeverityV1.Info,
                $"{nameCut} ürün adı yazarkasanın {input.Device.MaxItemNameLength} karakterlik " +
                "sınırına göre kısaltıldı."));
        }

        // Same business, order and attempt always give the same id; a new attempt number gives a
        // new one.
        var uniqueId = UniqueId(input.BusinessId, input.OrderStableSyncId, input.Attempt);
        // The digest starts empty and is filled below; change is reported only when at least one
        // grouped payment is cash, otherwise 0.
        var draft = new PosFiscalBasketV1(
            ContractVersion,
            uniqueId,
            input.OrderStableSyncId,
            Clean(input.OrderNumber),
            input.Attempt,
            input.Device.ProfileId,
            input.CurrencyCode,
            writtenLines.ToImmutable(),
            excluded,
            departmentTotals,
            payments,
            read.FinalMinor,
            built.Sum(static line => line.Gross),
            built.Sum(static line => line.Discount),
            deviceTax,
            read.OrderTaxMinor,
            paymentTotal,
            hasCash ? read.ChangeMinor : 0,
            string.Empty);

        // The digest is computed from the draft and stored in a copy, so running Sha on the
        // returned basket reproduces it.
        var basket = draft with { BasketSha256 = Sha(draft) };
        // Blocking issues take precedence over a short payment; only an unblocked, fully paid
        // basket is Ready.
        var status = issues.Any(static issue => issue.Severity == PosFiscalBasketIssueSeverityV1.Blocking)
            ? PosFiscalBasketStatusV1.Blocked
            : paymentTotal < read.FinalMinor
                ? PosFiscalBasketStatusV1.AwaitingPayment
                : PosFiscalBasketStatusV1.Ready;

        // Unlike the early exits, a Blocked result here still carries a basket; only the status
        // tells whether it may be issued.
        return Result(status, issues, basket);
    }

    /// <summary>
    /// Public, so it validates its own arguments. The three values are joined with newlines in
    /// invariant culture, e.g. business 42 and attempt 1 give "42", the order id and "1" on
    /// separate lines, encoded as UTF-8.
    /// </summary>
    public static string UniqueId(int businessId, string orderStableSyncId, int attempt)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(businessId);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(attempt);
        if (!IsCanonicalGuid(orderStableSyncId))
        {
            throw new ArgumentException("The order id must be a canonical UUID.", nameof(orderStableSyncId));
        }

        var name = Encoding.UTF8.GetBytes(string.Create(
            CultureInfo.InvariantCulture,
            $"{businessId}\n{orderStableSyncId}\n{attempt}"));
        return DeterministicUuidV8.Create(UniqueIdDomain, name).ToString("D");
    }

    /// <summary>
    /// Converts a percentage to basis points: 18 becomes 1800, 8.5 becomes 850; values outside
    /// 0–100 give null.
    /// </summary>
    public static int? RateBasisPoints(decimal taxPercentage)
    {
        if (taxPercentage is < 0m or > 100m)
        {
            return null;
        }

        var basisPoints = taxPercentage * 100m;
        // More than two decimals cannot be represented, e.g. 8.125 gives 812.5 and returns null.
        return basisPoints == decimal.Truncate(basisPoints) ? (int)basisPoints : null;
    }

    /// <summary>
    /// A validated source line: quantity in thousandths, money in minor units, rate in basis
    /// points, Position its index in the input list.
    /// </summary>
    private sealed record ReadLine(
        PosFiscalBasketLineInputV1 Source,
        int Position,
        string Name,
        long QuantityMilli,
        bool QuantityFits,
        long UnitPriceMinor,
        long TotalMinor,
        int RateBasisPoints,
        string UnitCode);

    private sealed record ReadPayment(string PaymentId, string Kind, string? Brand, long AmountMinor);

    /// <summary>
    /// The whole order in integer units; Departments are kept as given because only their rates and
    /// names were checked.
    /// </summary>
    private sealed record ReadInput(
        ImmutableArray<ReadLine> Lines,
        ImmutableArray<ReadPayment> Payments,
        ImmutableArray<PosFiscalDepartmentV1> Departments,
        long TotalMinor,
        long DiscountMinor,
        long OrderTaxMinor,
        long FinalMinor,
        long ChangeMinor,
        long RefundedMinor,
        int DefaultRateBasisPoints);

    /// <summary>
    /// All-or-nothing: one bad field anywhere in the order, its lines, payments or departments
    /// rejects everything.
    /// </summary>
    private static bool TryReadInput(
        PosFiscalBasketInputV1 input,
        out ReadInput read)
    {
        // Assigned so the out parameter is set on every false return; callers must not use it
        // then.
        read = null!;
        // Header bounds: attempt 1–999, order number 1–50 characters, device limits within fixed
        // ranges, and every amount exact to two decimals.
        if (input.BusinessId <= 0
            || !IsCanonicalGuid(input.OrderStableSyncId)
            || input.OrderNumber is not { Length: > 0 and <= 50 }
            || input.Attempt is < 1 or > 999
            || input.CurrencyCode is not { Length: 3 } currency
            || !currency.All(char.IsAsciiLetterUpper)
            || input.Lines.IsDefault
            || input.Lines.Length > MaxLinesInput
            || input.Payments.IsDefault
            || input.Payments.Length > MaxPaymentsInput
            || input.Departments.IsDefault
            || input.Departments.Length > MaxDepartmentsInput
            || input.Device is null
            || !IsAsciiToken(input.Device.ProfileId, 64)
            || input.Device.MaxLines is < 1 or > 10_000
            || input.Device.MaxItemNameLength is < 1 or > 200
            || input.Device.MaxDepartmentNo is < 1 or > 999
            || RateBasisPoints(input.DefaultTaxPercentage) is not { } defaultRate
            || !TryMinor(input.TotalAmount, out var total)
            || !TryMinor(input.DiscountAmount, out var discount)
            || !TryMinor(input.TaxAmount, out var orderTax)
            || !TryMinor(input.FinalAmount, out var final)
            || !TryMinor(input.ChangeAmount, out var change)
            || !TryMinor(input.RefundedAmount, out var refunded))
        {
            return false;
        }

        // Line ids must be canonical UUIDs and unique by ordinal comparison; a duplicate rejects
        // the input.
        var lineIds = new HashSet<string>(StringComparer.Ordinal);
        var lines = ImmutableArray.CreateBuilder<ReadLine>(input.Lines.Length);
        for (var position = 0; position < input.Lines.Length; position++)
        {
            var line = input.Lines[position];
            if (line is null
                || !IsCanonicalGuid(line.LineId)
                || !lineIds.Add(line.LineId)
                || line.Name is null
                || line.Name.Length > 500
                || line.Quantity is <= 0m or > 1_000_000m
                || line.UnitPrice < 0m
                || !TryMinor(line.UnitPrice, out var unitPrice)
                || !TryMinor(line.TotalPrice, out var lineTotal)
                || line.TaxPercentage is { } taxPercentage && RateBasisPoints(taxPercentage) is null
                || line.UnitOfMeasure is { Length: > 50 })
            {
                return false;
            }

            // Quantity is kept in thousandths: 1.5 becomes 1500; 1.2345 becomes 1234.5, rounded
            // away from zero to 1235 with fits false, which Build later blocks.
            var scaled = line.Quantity * 1000m;
            var fits = scaled == decimal.Truncate(scaled);
            lines.Add(new ReadLine(
                line,
                position,
                Clean(line.Name) is { Length: > 0 } cleanName ? cleanName : "Ürün",
                (long)decimal.Round(scaled, 0, MidpointRounding.AwayFromZero),
                fits,
                unitPrice,
                lineTotal,
                line.TaxPercentage is { } percentage ? RateBasisPoints(percentage)!.Value : defaultRate,
                PosFiscalUnitsV1.Resolve(line.UnitOfMeasure)));
        }

        // Payment ids are unique ASCII tokens, amounts strictly positive, and a brand is allowed
        // only on a meal-card payment with a known brand.
        var paymentIds = new HashSet<string>(StringComparer.Ordinal);
        var payments = ImmutableArray.CreateBuilder<ReadPayment>(input.Payments.Length);
        foreach (var payment in input.Payments)
        {
            if (payment is null
                || !IsAsciiToken(payment.PaymentId, 128)
                || !paymentIds.Add(payment.PaymentId)
                || !PosFiscalPaymentKindsV1.IsKnown(payment.Kind)
                || payment.Brand is not null
                    && (!string.Equals(payment.Kind, "meal-card", StringComparison.Ordinal)
                        || !PosFiscalPaymentKindsV1.IsKnownBrand(payment.Brand))
                || payment.Amount <= 0m
                || !TryMinor(payment.Amount, out var amount))
            {
                return false;
            }

            payments.Add(new ReadPayment(payment.PaymentId, payment.Kind, payment.Brand, amount));
        }

        // Each department's rate may appear only once; DepartmentNo is not checked here but in
        // ResolveDepartments.
        var departments = new HashSet<int>();
        foreach (var department in input.Departments)
        {
            if (department is null
                || RateBasisPoints(department.TaxPercentage) is not { } rate
                || !departments.Add(rate)
                || department.DepartmentName is not { Length: <= 64 })
            {
                return false;
            }
        }

        // Negative order amounts are rejected only after all lines and payments have passed.
        if (total < 0 || discount < 0 || orderTax < 0 || final < 0 || change < 0 || refunded < 0)
        {
            return false;
        }

        read = new ReadInput(
            lines.MoveToImmutable(),
            payments.ToImmutable(),
            input.Departments,
            total,
            discount,
            orderTax,
            final,
            change,
            refunded,
            defaultRate);
        return true;
    }

    /// <summary>
    /// With one rate the whole payable amount is that rate's target. Otherwise
    /// PosOrderTaxCalculator splits the final amount over rates from the line totals; the cast
    /// after scaling to minor units truncates toward zero.
    /// </summary>
    private static SortedDictionary<int, long> GroupTargets(
        List<ReadLine> sellable,
        ReadInput read,
        PosFiscalBasketInputV1 input)
    {
        var targets = new SortedDictionary<int, long>();
        var participating = sellable.Select(static line => line.RateBasisPoints).Distinct().ToList();
        if (participating.Count == 1)
        {
            targets[participating[0]] = read.FinalMinor;
            return targets;
        }

        var breakdown = PosOrderTaxCalculator.CalculateBreakdown(
            FromMinor(read.FinalMinor),
            sellable.Select(static line => new PosOrderTaxLine(
                FromMinor(line.TotalMinor),
                (decimal)line.RateBasisPoints / 100m)),
            input.DefaultTaxPercentage,
            true);

        foreach (var group in breakdown.Groups)
        {
            // Breakdown percentages are assumed to convert to exact basis points; the
            // null-forgiving Value throws otherwise.
            targets[RateBasisPoints(group.TaxPercentage)!.Value] = (long)(group.NetAmount * 100m);
        }

        return targets;
    }

    /// <summary>
    /// Splits amount over weights in proportion, largest remainders first, ties by index. Example:
    /// amount 5, weights [100, 100, 100]: floors are 1 each with remainder 200, then indices 0 and
    /// 1 get one more, giving [2, 2, 1].
    /// </summary>
    internal static long[] Allocate(long amount, long[] weights)
    {
        var allocation = new long[weights.Length];
        var totalWeight = weights.Sum();
        // Nothing to spread, or nothing to spread it over, gives all zeros.
        if (amount <= 0 || totalWeight <= 0)
        {
            return allocation;
        }

        var remainders = new long[weights.Length];
        long assigned = 0;
        for (var index = 0; index < weights.Length; index++)
        {
            var product = (Int128)amount * weights[index];
            allocation[index] = (long)(product / totalWeight);
            remainders[index] = (long)(product % totalWeight);
            assigned += allocation[index];
        }

        foreach (var index in Enumerable.Range(0, weights.Length).OrderByDescending(i => remainders[i]).ThenBy(i => i))
        {
            if (assigned == amount)
            {
                break;
            }

            // The first top-up pass never lets a share come within one unit of its weight, keeping
            // at least one minor unit on each line.
            if (allocation[index] < weights[index] - 1)
            {
                allocation[index]++;
                assigned++;
            }
        }

        // If that is not enough, the cap-1 pass fills shares up to weight minus one, and only the
        // cap-0 pass may take a whole weight.
        foreach (var cap in new[] { 1L, 0L })
        {
            foreach (var index in Enumerable.Range(0, weights.Length).OrderByDescending(i => remainders[i]).ThenBy(i => i))
            {
                if (assigned == amount)
                {
                    break;
                }

                var headroom = Math.Min(amount - assigned, Math.Max(0L, weights[index] - cap - allocation[index]));
                allocation[index] += headroom;
                assigned += headroom;
            }
        }

        return allocation;
    }

    /// <summary>
    /// Unit price times quantity in thousandths, rounded half up: 333 × 2500 gives 832.5, so 833;
    /// 1250 × 1500 gives exactly 1875.
    /// </summary>
    internal static long DeviceGross(long unitPriceMinor, long quantityMilli)
    {
        var product = (decimal)unitPriceMinor * quantityMilli / 1000m;
        var truncated = decimal.Truncate(product);
        return product - truncated >= 0.5m ? (long)truncated + 1 : (long)truncated;
    }

    /// <summary>
    /// Tax contained in a tax-included amount, total × rate / (10000 + rate), rounded half up.
    /// Example: 1000 at 1000 bp gives 10,000,000 / 11000 = 909.09, so 909; zero rates or totals
    /// give 0.
    /// </summary>
    internal static long DeviceTax(long totalMinor, int rateBasisPoints)
    {
        if (rateBasisPoints <= 0 || totalMinor <= 0)
        {
            return 0;
        }

        var product = (decimal)totalMinor * rateBasisPoints;
        var scaled = 10000m + rateBasisPoints;
        var truncated = decimal.Truncate(product / scaled);
        return (product % scaled) * 2m >= scaled ? (long)truncated + 1 : (long)truncated;
    }

    /// <summary>
    /// Position and Name come from the first source line merged into it; SourceIds lists every
    /// merged line in input order.
    /// </summary>
    private sealed record MergedLine(
        int Position,
        ImmutableArray<string> SourceIds,
        string Name,
        string UnitCode,
        int RateBasisPoints,
        long UnitPriceMinor,
        long QuantityMilli,
        long TotalMinor);

    /// <summary>
    /// Gross is DeviceGross of the merged line, Discount its Allocate share, Correction total minus
    /// gross, Net total minus discount.
    /// </summary>
    private sealed record BuiltLine(
        MergedLine Line,
        long Gross,
        long Discount,
        long Correction,
        long Net);

    /// <summary>
    /// Merges lines with equal name, unit, rate and unit price, but only while the combined
    /// DeviceGross still equals the combined total.
    /// </summary>
    private static List<MergedLine> Merge(List<ReadLine> sellable)
    {
        var merged = new List<MergedLine>(sellable.Count);
        var byKey = new Dictionary<(string Name, string UnitCode, int RateBasisPoints, long UnitPriceMinor), int>();

        foreach (var line in sellable)
        {
            // Lines whose total differs from their computed gross are never merged into others and
            // never become merge targets.
            var exact = DeviceGross(line.UnitPriceMinor, line.QuantityMilli) == line.TotalMinor;
            var key = (line.Name, line.UnitCode, line.RateBasisPoints, line.UnitPriceMinor);
            if (exact && byKey.TryGetValue(key, out var index))
            {
                var existing = merged[index];
                var quantity = existing.QuantityMilli + line.QuantityMilli;
                var total = existing.TotalMinor + line.TotalMinor;
                // Example: two lines of 333 × 500 each round to 167, but together 333 × 1000 is
                // 333, not 334, so the second line stays separate and becomes the new target for
                // its key.
                if (DeviceGross(line.UnitPriceMinor, quantity) == total)
                {
                    merged[index] = existing with
                    {
                        SourceIds = existing.SourceIds.Add(line.Source.LineId),
                        QuantityMilli = quantity,
                        TotalMinor = total
                    };
                    continue;
                }
            }

            merged.Add(new MergedLine(
                line.Position,
                [line.Source.LineId],
                line.Name,
                line.UnitCode,
                line.RateBasisPoints,
                line.UnitPriceMinor,
                line.QuantityMilli,
                line.TotalMinor));

            if (exact)
            {
                byKey[key] = merged.Count - 1;
            }
        }

        return merged;
    }

    private sealed record ResolvedDepartment(int DepartmentNo, string DepartmentName);

    /// <summary>
    /// Maps each used rate to a department number and name, adding a Blocking issue for a missing,
    /// out-of-range or shared number.
    /// </summary>
    private static Dictionary<int, ResolvedDepartment> ResolveDepartments(
        ReadInput read,
        PosFiscalDeviceProfileV1 device,
        IEnumerable<int> usedRates,
        List<PosFiscalBasketIssueV1> issues)
    {
        var resolved = new Dictionary<int, ResolvedDepartment>();
        var configured = new Dictionary<int, PosFiscalDepartmentV1>();
        foreach (var department in read.Departments)
        {
            // Cannot be null: TryReadInput rejected any department whose percentage lacks exact
            // basis points.
            configured[RateBasisPoints(department.TaxPercentage)!.Value] = department;
        }

        foreach (var rate in usedRates)
        {
            // Lists the non-cancelled, positive-total source lines at this rate, attached to any
            // issue so callers can point at them.
            var affected = read.Lines
                .Where(line => line.RateBasisPoints == rate && !line.Source.IsCancelled && line.TotalMinor > 0)
                .Select(line => line.Source.LineId)
                .ToImmutableArray();

            if (!configured.TryGetValue(rate, out var department))
            {
                issues.Add(Issue("fiscal-department-missing", PosFiscalBasketIssueSeverityV1.Blocking,
                    $"{Rate(rate)} KDV için yazarkasa kısmı tanımlı değil; bu orandaki ürünler fişe yazılamaz. Ayarlar > Yazarkasa'dan bu orana cihazdaki kısmı seçin.",
                    rate, affected));
                continue;
            }

            if (department.DepartmentNo < 1 || department.DepartmentNo > device.MaxDepartmentNo)
            {
                issues.Add(Issue("fiscal-department-out-of-range", PosFiscalBasketIssueSeverityV1.Blocking,
                    $"{Rate(rate)} KDV'nin kısmı ({department.DepartmentNo}) bu yazarkasada yok " +
                    $"(1–{device.MaxDepartmentNo}). Ayarlar > Yazarkasa'dan cihazdaki kısım " +
                    "numarasını girin.",
                    rate, affected));
                continue;
            }

            // Conflicts are checked against every configured department, including rates this
            // order does not use.
            var conflict = configured
                .Where(pair => pair.Key != rate && pair.Value.DepartmentNo == department.DepartmentNo)
                .Select(static pair => pair.Key)
                .OrderBy(static value => value)
                .ToList();
            if (conflict.Count > 0)
            {
                issues.Add(Issue("fiscal-department-conflict", PosFiscalBasketIssueSeverityV1.Blocking,
                    $"{department.DepartmentNo}. kısım hem {Rate(rate)} hem {string.Join(", ", conflict.Select(Rate))} KDV'ye bağlı; yazarkasada bir kısmın " +
                $"tek KDV oranı olur. Ayarlar > Yazarkasa'dan oranlardan birine başka kısım seçin.",
                    rate, affected));
                continue;
            }

            // An empty or whitespace name falls back to a label built from the department number.
            var cleaned = Clean(department.DepartmentName);
            resolved[rate] = new ResolvedDepartment(
                department.DepartmentNo,
                cleaned.Length > 0 ? cleaned : "Kısım " + department.DepartmentNo.ToString(CultureInfo.InvariantCulture));
        }

        return resolved;
    }

    /// <summary>
    /// One entry per kind and brand with summed amounts and ordinally sorted ids, ordered by the
    /// kind's place in Ordered and then by brand, null sorting as empty.
    /// </summary>
    private static ImmutableArray<PosFiscalBasketPaymentV1> BuildPayments(
        ImmutableArray<ReadPayment> payments)
    {
        return payments
            .GroupBy(payment => (payment.Kind, payment.Brand))
            .Select(group => new PosFiscalBasketPaymentV1(
                group.Key.Kind,
                group.Key.Brand,
                PosFiscalPaymentKindsV1.Label(group.Key.Kind, group.Key.Brand),
                group.Sum(static payment => payment.AmountMinor),
                group.Select(static payment => payment.PaymentId).Order(StringComparer.Ordinal).ToImmutableArray()))
            .OrderBy(payment => PosFiscalPaymentKindsV1.Ordered.IndexOf(payment.Kind))
            .ThenBy(static payment => payment.Brand ?? string.Empty, StringComparer.Ordinal)
            .ToImmutableArray();
    }

    /// <summary>
    /// NFC-normalizes and collapses each run of whitespace or control characters into one space,
    /// dropping leading and trailing runs: "  Çay \t\n bardak " becomes "Çay bardak".
    /// </summary>
    internal static string Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Normalize(NormalizationForm.FormC);
        var builder = new StringBuilder(normalized.Length);
        var pendingSeparator = false;
        foreach (var character in normalized)
        {
            if (char.IsControl(character) || char.IsWhiteSpace(character))
            {
                pendingSeparator = builder.Length > 0;
                continue;
            }

            if (pendingSeparator)
            {
                builder.Append(' ');
                pendingSeparator = false;
            }

            builder.Append(character);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Cuts to length text elements, then trims trailing whitespace, so the result can be shorter
    /// than length.
    /// </summary>
    internal static string Truncate(string value, int length)
    {
        var info = new StringInfo(value);
        if (info.LengthInTextElements <= length)
        {
            return value;
        }

        return info.SubstringByTextElements(0, length).TrimEnd();
    }

    /// <summary>
    /// Turkish-style formatting: 123456789 minor units becomes "1.234.567,89 ₺"; negative values
    /// get a leading minus.
    /// </summary>
    private static string Money(long minor)
    {
        var negative = minor < 0;
        var absolute = Math.Abs(minor);
        var whole = (absolute / 100).ToString(CultureInfo.InvariantCulture);
        var grouped = new StringBuilder();
        for (var index = 0; index < whole.Length; index++)
        {
            if (index > 0 && (whole.Length - index) % 3 == 0)
            {
                grouped.Append('.');
            }

            grouped.Append(whole[index]);
        }

        return $"{(negative ? "-" : string.Empty)}{grouped},{absolute % 100:00} ₺";
    }

    /// <summary>
    /// Basis points as a percentage label: 1800 gives "%18", 850 gives "%8,5", 825 gives "%8,25".
    /// </summary>
    private static string Rate(int basisPoints)
    {
        var whole = basisPoints / 100;
        var fraction = basisPoints % 100;
        return fraction == 0
            ? "%" + whole.ToString(CultureInfo.InvariantCulture)
            : "%" + whole.ToString(CultureInfo.InvariantCulture) + "," + fraction.ToString("00", CultureInfo.InvariantCulture).TrimEnd('0');
    }

    /// <summary>
    /// A default lineIds array becomes empty, so issue line lists are never default arrays.
    /// </summary>
    private static PosFiscalBasketIssueV1 Issue(
        string code,
        PosFiscalBasketIssueSeverityV1 severity,
        string message,
        int? rate = null,
        ImmutableArray<string> lineIds = default) =>
        new(code, severity, message, rate, lineIds.IsDefault ? [] : lineIds);

    /// <summary>
    /// Orders issues by ascending severity value and, within a severity, by insertion order.
    /// </summary>
    private static PosFiscalBasketResultV1 Result(
        PosFiscalBasketStatusV1 status,
        IEnumerable<PosFiscalBasketIssueV1> issues,
        PosFiscalBasketV1? basket = null) =>
        new(
            status,
            issues.Select(static (issue, index) => new { issue, index })
                .OrderBy(static pair => pair.issue.Severity)
                .ThenBy(static pair => pair.index)
                .Select(static pair => pair.issue)
                .ToImmutableArray(),
            basket);

    /// <summary>
    /// Clears the digest first, so the hash never covers itself and gives the same value for a
    /// draft or a finished basket.
    /// </summary>
    private static string Sha(PosFiscalBasketV1 basket)
    {
        var withoutDigest = basket with { BasketSha256 = string.Empty };
        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(withoutDigest, JsonOptions)).Sha256Hex;
    }

    /// <summary>
    /// Accepts only values exact to two decimals within ±MaxMinor: 12.34 gives 1234, 12.345 is
    /// rejected.
    /// </summary>
    private static bool TryMinor(decimal value, out long minor)
    {
        minor = 0;
        var scaled = value * 100m;
        if (scaled != decimal.Truncate(scaled) || scaled > MaxMinor || scaled < -MaxMinor)
        {
            return false;
        }

        minor = (long)scaled;
        return true;
    }

    private static decimal FromMinor(long minor) => minor / 100m;

    /// <summary>
    /// Non-empty, at most maxLength characters, and limited to ASCII letters, digits and - . : _ ~.
    /// </summary>
    private static bool IsAsciiToken(string? value, int maxLength) =>
        value is { Length: > 0 } && value.Length <= maxLength && value.All(static character =>
            char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or ':' or '_' or '~');

    /// <summary>
    /// Only the lowercase hyphenated form round-trips through ToString("D"), so upper-case or
    /// braced GUIDs and the empty GUID are rejected.
    /// </summary>
    private static bool IsCanonicalGuid(string? value) =>
        value is not null
        && Guid.TryParseExact(value, "D", out var parsed)
        && parsed != Guid.Empty
        && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);
}

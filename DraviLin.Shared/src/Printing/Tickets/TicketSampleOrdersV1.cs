/*
 * Builds sample ticket job bodies as JSON from fixed order data for a chosen paper type. Create
 * picks the job kind and body shape from the paper value: Addition and Cancel get short item
 * lists, and every other value gets the full order from FullOrder. Adisyon and Payment also get
 * totals and payment fields, using tax figures supplied by the caller. Item builds each line
 * object and adds prices, tax and menu grouping only when they are passed.
 */
#pragma warning disable CS1591
using System.Globalization;
using System.Text.Json.Nodes;

namespace DraviLin.Shared.Printing.Tickets;

/// <summary>Örnek fiş için vergi oranı, KDV tutarı ve son tutar. Tutarlar <c>decimal</c>'dir.</summary>
public sealed record TicketSampleTaxV1(decimal Rate, decimal VatAmount, decimal FinalAmount);

/// <summary>
/// Sabit örnek sipariş verisiyle fiş gövdeleri üretir. Verilen <c>template</c> gövdeye kopyalanır;
/// adisyon ve ödeme fişlerine toplamlar ile ödeme bilgileri eklenir.
/// </summary>
public static class TicketSampleOrdersV1
{
    /// <summary>
    /// Matches the priced full order: 150×1 + 350×1 + three parts at 0 + 30×2 = 560, the same
    /// figure written as totals.total in Create.
    /// </summary>
    public const decimal SampleSubtotal = 560m;
    private const string MenuKey = "sample-menu:1";
    private const string MenuName = "CHEESEBURGER MENÜ";

    /// <summary>
    /// Throws on a null template or tax even for kitchen papers. Returns Receipt when totals are
    /// added, otherwise Kitchen.
    /// </summary>
    public static (TicketJobKindV1 Kind, JsonObject Body) Create(
        TicketSamplePaperV1 paper, JsonObject template, TicketSampleTaxV1 tax, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(tax);

        // Drives the job kind, whether FullOrder gets a rate and prices, and whether totals and
        // payment fields are written.
        var hasTotals = paper is TicketSamplePaperV1.Adisyon or TicketSamplePaperV1.Payment;
        // Kind is KITCHEN_CANCELLATION for Cancel, RECEIPT for Adisyon or Payment, otherwise
        // KITCHEN. The template is deep-cloned because a JsonNode can belong to only one parent,
        // so the caller's object stays untouched.
        var body = new JsonObject
        {
            ["kind"] = paper is TicketSamplePaperV1.Cancel ? "KITCHEN_CANCELLATION"
                : paper is TicketSamplePaperV1.Adisyon or TicketSamplePaperV1.Payment ? "RECEIPT" : "KITCHEN",
            ["orderId"] = 0,
            ["orderNumber"] = "1234",
            ["tableNo"] = "SALON 7",
            ["salonNo"] = "SALON",
            ["orderType"] = "DineIn",
            ["waiterName"] = "Kemal",
            ["printDateTime"] = nowUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            ["template"] = template.DeepClone()
        };
        switch (paper)
        {
            case TicketSamplePaperV1.Addition:
                body["changeTitle"] = "EK";
                body["items"] = new JsonArray(
                    Item("KUTU COLA 330 ML", 1m),
                    Item("Et Döner Dürüm", 1m, options: ["ACILI"]));
                break;
            case TicketSamplePaperV1.Cancel:
                body["isCancellation"] = true;
                body["cancellationTitle"] = "İPTAL";
                body["cancellationNote"] = "Müşteri vazgeçti";
                body["items"] = new JsonArray(
                    Item("Tavuk Döner Ekmek", 1m, options: ["KETÇAP", "MAYONEZ"]),
                    Item("AYRAN", 2m));
                break;
            default:
                // A null rate gives unpriced lines, so kitchen papers show only names, quantities
                // and options.
                body["items"] = FullOrder(hasTotals ? tax.Rate : null);
                break;
        }
        if (hasTotals)
        {
            body["totals"] = new JsonObject
            {
                ["total"] = 560m,
                ["discount"] = 0m,
                ["vat"] = tax.VatAmount,
                ["final"] = tax.FinalAmount
            };
            if (paper is TicketSamplePaperV1.Payment)
            {
                // Rounds the final amount up to the next hundred with a floor of 600. For example,
                // a final of 604.80 gives Ceiling(6.048)×100 = 700 tendered and 95.20 change,
                // while 560 gives 600.
                var tendered = Math.Max(600m, Math.Ceiling(tax.FinalAmount / 100m) * 100m);
                body["payments"] = new JsonArray(new JsonObject { ["method"] = "Cash", ["amount"] = tax.FinalAmount });
                body["amountPaid"] = tax.FinalAmount;
                body["amountDue"] = 0m;
                body["cashTendered"] = tendered;
                body["changeAmount"] = tendered - tax.FinalAmount;
                body["cashierName"] = "Burçin";
            }
            else
            {
                // An adisyon is an unpaid bill, so nothing is paid and the whole final amount is
                // due.
                body["payments"] = new JsonArray();
                body["amountPaid"] = 0m;
                body["amountDue"] = tax.FinalAmount;
            }
        }
        return (hasTotals ? TicketJobKindV1.Receipt : TicketJobKindV1.Kitchen, body);
    }

    /// <summary>
    /// Tam örnek sipariş. Fiyatlar yalnız vergi oranı verildiğinde yazılır; satır toplamları
    /// örnek ara toplam olan 560 TL'yi verir.
    /// </summary>
    private static JsonArray FullOrder(decimal? rate) => new(
        Item("Tavuk Döner Ekmek", 1m, rate is null ? null : 150m, rate, "az soğanlı, acısız", ["KETÇAP", "MAYONEZ"]),
        Item(MenuName, 1m, rate is null ? null : 350m, rate, menuRole: "header"),
        Item("CHEESEBURGER", 1m, rate is null ? null : 0m, rate, options: ["TURŞU YOK"], menuRole: "part"),
        Item("PARMAK PATATES (CİPS)", 1m, rate is null ? null : 0m, rate, menuRole: "part"),
        Item("KUTU COLA 330 ML", 1m, rate is null ? null : 0m, rate, menuRole: "part"),
        Item("AYRAN", 2m, rate is null ? null : 30m, rate));

    private static JsonObject Item(
        string name, decimal quantity, decimal? unitPrice = null, decimal? rate = null, string? notes = null,
        string[]? options = null, string? menuRole = null)
    {
        var item = new JsonObject { ["name"] = name, ["qty"] = quantity };
        // Writes the key with an explicit JSON null, so the property is present but empty.
        if (menuRole == "header") { item["productStableSyncId"] = null; }
        if (notes is not null) { item["notes"] = notes; }
        var optionsJson = new JsonArray();
        // A null options list still yields an empty options array, so every item has one.
        foreach (var option in options ?? [])
        {
            // Priced items carry extraPrice 0 on each option; unpriced ones carry only the name.
            optionsJson.Add(unitPrice is null
                ? new JsonObject { ["name"] = option }
                : new JsonObject { ["name"] = option, ["extraPrice"] = 0m });
        }
        item["options"] = optionsJson;
        if (unitPrice is decimal price)
        {
            item["unitPrice"] = price;
            item["extraCharge"] = 0m;
            // The line total is unit price times quantity, for example AYRAN 30 × 2 = 60.
            // taxPercentage is written only when both a price and a rate are present.
            item["total"] = price * quantity;
            if (rate is decimal taxRate) { item["taxPercentage"] = taxRate; }
        }
        // Header and part rows share the same menu key and name and differ only in role, which
        // groups them as one menu.
        if (menuRole is not null)
        {
            item["menu"] = new JsonObject
            {
                ["key"] = MenuKey,
                ["role"] = menuRole,
                ["name"] = MenuName
            };
        }
        return item;
    }
}

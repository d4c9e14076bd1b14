using System.Globalization;
using System.Text.Json.Nodes;

namespace DraviLin.Shared.Printing.Tickets;

/// <summary>Teslimat siparişinin bilete basılan teslimat bloğunu JSON olarak kurar.</summary>
public static class TicketDeliveryBlockV1
{
    public const string PrepaidText = "Ön ödemeli (platformda ödendi)";

    public const string CollectLabel = "TAHSİL EDİLECEK";

    /// <summary>Ön ödemeli siparişte tahsilat satırı.</summary>
    public const string PaidPrepaidText = "ÖDENDİ (ön ödemeli)";

    /// <summary>Sıfır borç, ödenmiş siparişte tahsilat satırı.</summary>
    public const string PaidText = "ÖDENDİ";

    public const string DoNotCollectText = "TAHSİL ETMEYİN";
    public const string PlatformCollectsText = "Ödemeyi platform alıyor";

    /// <summary>Ödeme satırı: tahsilatı platform yapıyor.</summary>
    public const string PlatformCollectsPaymentText = "Platform tahsil ediyor";

    public const string AddressUnknownText = "ekrandan bakın";

    private const string PayAtPickupMethod = "pickup";

    private static readonly string[] PrintMarkers =
    {
        "[TABLE]", "[/TABLE]", "[CANCEL]", "[/CANCEL]", "[STRIKE]", "[/STRIKE]",
    };

    /// <summary>Teslimat bloğunu olgulardan kurar; platform dışı ve paket olmayan siparişte <c>null</c> döner.</summary>
    public static JsonObject? Build(TicketDeliveryFactsV1 facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // A platform order is never treated as home delivery, even when its order type is
        // "Delivery". Only own delivery orders get their note split into scheduled and estimate
        // fields.
        var isHomeDelivery = !facts.FoodPlatform
            && string.Equals(facts.OrderType?.Trim(), "Delivery", StringComparison.OrdinalIgnoreCase);
        // Only platform orders and own "Delivery" orders produce a block. Dine-in and other own
        // orders print no delivery section.
        if (!facts.FoodPlatform && !isHomeDelivery)
            return null;

        var block = new JsonObject();
        var channel = Clean(facts.ChannelName) ?? string.Empty;

        // The display code is kept only for platform orders. A null code also stops the code echo
        // from being removed from the order note later.
        var displayCode = facts.FoodPlatform ? Clean(facts.DisplayCode) : null;
        Add(block, "code", displayCode);
        // Timestamps are normalised to UTC and written in the round-trip "O" format, for example
        // 2024-01-02T10:15:00.0000000Z. This keeps the printed JSON the same on every server
        // culture.
        if (facts.FoodPlatform && facts.PlacedAtUtc is { } placed)
            block["placedAt"] = placed.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        if (facts.FoodPlatform && facts.AcceptedAtUtc is { } accepted)
            block["acceptedAt"] = accepted.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

        // A platform courier line needs a channel name. Without one, nothing is printed rather
        // than a bare " kuryesi".
        string? delivery = facts.FoodPlatform
            ? facts.Fulfilment switch
            {
                "platform-courier" => channel.Length > 0 ? channel + " kuryesi" : null,
                "own-courier" => "Kendi kuryeniz",
                _ => null,
            }
            : null;
        Add(block, "delivery", delivery);

        Add(block, "payment", PaymentText(facts));
        Add(block, "customerName", facts.CustomerName);
        Add(block, "customerPhone", facts.CustomerPhone);
        // An address that is present always wins. The "ekrandan bakın" placeholder appears only
        // when the flag is set and the trimmed order type is "Delivery", compared
        // case-insensitively.
        Add(block, "address", facts.Address ?? (facts.AddressUnknown && string.Equals(facts.OrderType?.Trim(), "Delivery", StringComparison.OrdinalIgnoreCase)
            ? AddressUnknownText
            : null));
        if (isHomeDelivery)
        {
            // Paket siparişte notun sonundaki ileri tarih ve tahmini süre ayrı alanlara ayrılır.
            var noteParts = TicketDeliveryNoteV1.Split(facts.DeliveryNote);
            Add(block, "scheduled", noteParts.Scheduled);
            Add(block, "estimate", noteParts.Estimate);
            Add(block, "deliveryNote", noteParts.FreeNote);
        }
        else
        {
            Add(block, "deliveryNote", facts.DeliveryNote);
        }

        // Print markers are stripped before the echo phrases are compared, so a marker inside a
        // note cannot stop a match. Stripping them also stops the customer's text from switching
        // printer formatting.
        var orderNote = WithoutPrintMarkers(facts.OrderNote);
        if (facts.FoodPlatform && channel.Length > 0)
        {
            // Drop only exact echoes of the courier and code phrases already shown on the ticket;
            // every other note stays exactly as keyed.
            var ownsCourier = delivery is not null && facts.Fulfilment == "platform-courier"
                ? channel + " kuryesi teslim alacak; kendi kuryenizi atamayın."
                : null;
            var ownsCode = displayCode is null ? null : channel + " kodu: " + displayCode;
            orderNote = WithoutParts(orderNote, ownsCourier, ownsCode);
        }

        // The order note is capped at 1000 characters after control characters are removed. This
        // is separate from the trimming done by Add.
        Add(block, "orderNote", Clip(orderNote, maximumLength: 1000));

        var settle = Settle(facts, channel);
        if (settle is not null)
        {
            block["settle"] = settle;
        }

        // This is a fallback for the case where nothing was added. It is reachable only when every
        // field is blank and there is no settle object.
        return block.Count > 0 ? block : null;
    }

    /// <summary>
    /// Yemek platformu siparişinin ödeme anlatımı; bilinmeyen yöntemde "Kapıda ödeme".
    /// </summary>
    public static string? PlatformPaymentText(bool isPrePaid, string? method) =>
        isPrePaid
            ? PrepaidText
            : (method switch
            {
                "cash" => "Kapıda nakit",
                "card" => "Kapıda kart",
                "meal-card" => "Kapıda yemek kartı",
                PayAtPickupMethod => "Gel-al: gelince kasada öder",
                _ => "Kapıda ödeme",
            });

    /// <summary>
    /// Kendi paketinin kayıtlı ödeme yöntemini anlatıma çevirir; tanınmayan veya boş yöntemde <c>null</c>.
    /// </summary>
    public static string? OwnPaymentText(string? method) =>
        method?.Trim().ToLower(new CultureInfo("tr-TR")) switch
        {
            "kapıda nakit" or "nakit" or "kapıda nakıt" or "nakıt" or "cash" => "Kapıda nakit",
            "kart" or "card" or "kapıda kart" => "Kapıda kart",
            "online ödeme" or "online" or "onlıne ödeme" or "onlıne" => "Online ödeme",
            _ => null,
        };

    /// <summary>
    /// Yazdırma işaretlerini ([TABLE], [CANCEL], [STRIKE] ve kapanışları) metinden soyar; başka hiçbir karaktere dokunulmaz.
    /// </summary>
    public static string WithoutPrintMarkers(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return text!;

        // The markers are replaced again until nothing changes, because removing one marker can
        // join its neighbours into a new one. For example, "[TA[CANCEL]BLE]" becomes "[TABLE]"
        // after one pass and is empty after the next.
        string previous;
        do
        {
            previous = text;
            foreach (var marker in PrintMarkers)
                text = text.Replace(marker, string.Empty, StringComparison.Ordinal);
        }
        while (!string.Equals(previous, text, StringComparison.Ordinal));

        return text;
    }

    /// <summary>Ödeme satırı: platform siparişinde ön ödeme, platform tahsilatı veya bilinen yöntem; kendi paketinde kayıtlı yöntem.</summary>
    private static string? PaymentText(TicketDeliveryFactsV1 facts) =>
        facts.FoodPlatform
            ? facts.IsPrePaid
                ? PrepaidText
                : facts.Collection == "platform"
                    ? PlatformCollectsPaymentText
                    : facts.PlatformPaymentKnown
                        ? PlatformPaymentText(false, facts.PlatformPaymentMethod)
                        : null
            : OwnPaymentText(facts.OwnPaymentMethod);

    private static JsonObject? Settle(TicketDeliveryFactsV1 facts, string channelName)
    {
        // The amount is rounded to 2 decimals, with halves rounded away from zero, so 12.345
        // becomes 12.35. The zero test below uses this rounded value.
        var due = decimal.Round(facts.AmountDue, 2, MidpointRounding.AwayFromZero);
        // Prepaid is checked first and overrides platform collection and any amount still due.
        if (facts.IsPrePaid)
        {
            return new JsonObject { ["kind"] = "paid", ["text"] = PaidPrepaidText };
        }

        if (facts.FoodPlatform && facts.Collection == "platform")
        {
            // Tahsilatı platform yapıyor: restoranda para alınmaz.
            return new JsonObject { ["kind"] = "nocollect", ["text"] = DoNotCollectText, ["hint"] = PlatformCollectsText };
        }

        // When nothing is due, "ÖDENDİ" is printed only if something was actually paid. A zero
        // bill with zero paid prints no settle line.
        if (due <= 0m)
        {
            return facts.AmountPaid > 0m ? new JsonObject { ["kind"] = "paid", ["text"] = PaidText } : null;
        }

        if (facts.FoodPlatform)
        {
            var restaurantCollects = facts.Collection == "restaurant";
            // This applies when collection is unstated but the payment method is known. The order
            // is then treated as restaurant-collected for own-courier fulfilment, or for
            // fulfilment equal to the pickup method value.
            var collectionUnknown = facts.Collection is null
                && facts.PlatformPaymentKnown
                && facts.Fulfilment is "own-courier" or PayAtPickupMethod;
            // On platform orders, any other unstated or non-restaurant collection prints no
            // collect line.
            if (!restaurantCollects && !collectionUnknown)
            {
                return null;
            }

            var collect = new JsonObject { ["kind"] = "collect" };
            // Tutar kesin değilse tutar yerine platform uygulamasına yönlendirilir.
            if (facts.CollectAmountUncertain == false)
                collect["amount"] = due;
            else
                collect["hint"] = channelName.Length > 0 ? $"Tutarı {channelName} uygulamasından bakın" : "Tutarı platformun uygulamasından bakın";
            if (facts.PlatformPaymentKnown)
                collect["method"] = PlatformPaymentText(false, facts.PlatformPaymentMethod);
            return collect;
        }

        var method = OwnPaymentText(facts.OwnPaymentMethod);
        // The comparison uses the normalised display text, so every raw spelling of online payment
        // ("online", "online ödeme") is matched here.
        if (method == "Online ödeme")
        {
            // Online ödenmiş: kapıda tahsilat yok.
            return null;
        }

        // An unknown own method still asks for the amount to be collected, just without a method
        // line.
        return method is null
            ? new JsonObject { ["kind"] = "collect", ["amount"] = due }
            : new JsonObject { ["kind"] = "collect", ["amount"] = due, ["method"] = method };
    }

    /// <summary>
    /// Removes from a " · "-separated note the parts that exactly match either phrase; every other part
    /// stays untouched. A note made only of those parts becomes <c>null</c>.
    /// </summary>
    private static string? WithoutParts(string? note, string? first, string? second)
    {
        if (string.IsNullOrEmpty(note) || (first is null && second is null))
            return note;

        // The split uses the exact " · " sequence. Each part is trimmed only for the comparison,
        // and the kept parts are rejoined unchanged.
        var parts = note.Split(" · ").Where(part =>
        {
            var phrase = part.Trim();
            return phrase != first && phrase != second;
        }).ToList();

        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    /// <summary>
    /// Serbest metni kırpar, satır sonu dışındaki kontrol karakterlerini atar ve keser; boşsa <c>null</c>.
    /// </summary>
    private static string? Clip(string? value, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Newlines survive so that multi-line notes keep their breaks. Tabs and carriage returns
        // are dropped, so a "\r\n" break becomes "\n".
        var clean = string.Concat(value.Trim().Where(character => !char.IsControl(character) || character == '\n'));
        if (clean.Length == 0)
            return null;

        return clean.Length <= maximumLength ? clean : clean[..maximumLength];
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static void Add(JsonObject block, string key, string? value)
    {
        // Blank values add no key at all, so the printer can treat a missing key as empty.
        if (!string.IsNullOrWhiteSpace(value))
            block[key] = value.Trim();
    }
}

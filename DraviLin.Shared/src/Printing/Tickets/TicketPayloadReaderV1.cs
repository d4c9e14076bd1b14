/*
 * Turns a server print payload, already parsed into a JSON object tree, into one TicketDocumentV1
 * for a kitchen or receipt job. Read is the entry point. It reads the template first, then takes
 * the title and subtitle from the payload's flags and the last header line, then resolves the
 * order number. After that it reads the items, totals, payments and, for plain receipts only, the
 * platform block. Small typed getters (String, Decimal, Bool, Int and the Template* helpers) read
 * every field: most of them return null, false or a default when a value has the wrong JSON kind.
 * Only a malformed items list throws.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraviLin.Shared.Printing.Tickets;

/// <summary>
/// Reads a fully-materialized server payload snapshot into TicketDocumentV1.
/// Compositional business rules derived from payload data happen here so every
/// renderer sees exactly one valid structure.
/// </summary>
public static partial class TicketPayloadReaderV1
{
    public const string PlatformKey = "platform";
    /// <summary>
    /// Length caps passed to PlatformText for platform fields. The code, phone and estimate fields
    /// use their own inline caps of 64 and 32.
    /// </summary>
    private const int PlatformShortText = 100;
    private const int PlatformLongText = 500;
    private const int PlatformNoteText = 1000;

    // Copy / reprint titles, subtitles and header lines.
    public const string CopyTitle = "KOPYA";
    /// <summary>
    /// Chosen when the payload's LinesCertainKey flag is true; CopyMaybeSubtitle is used otherwise.
    /// </summary>
    public const string CopySubtitle = "Daha önce basıldı. Hazırlandıysa yeniden hazırlamayın.";
    public const string CopyMaybeSubtitle = "Daha önce basılmış olabilir. Hazırlandıysa yeniden hazırlamayın.";
    public const string CopyHeaderLine = "KOPYA · DAHA ÖNCE BASILDI, HAZIRLANDIYSA YENİDEN HAZIRLAMAYIN";
    public const string CopyMaybeHeaderLine = "KOPYA · DAHA ÖNCE BASILMIŞ OLABİLİR, HAZIRLANDIYSA YENİDEN HAZIRLAMAYIN";
    // Older full-copy header, still recognised in header lines.
    public const string PreviousCopyHeaderLine = "KOPYA · YENİDEN HAZIRLAMAYIN";
    /// <summary>
    /// Serves both as a whole title and as the prefix of combined titles such as "TEKRAR · EK",
    /// which the later checks match with StartsWith.
    /// </summary>
    public const string ReprintTitle = "TEKRAR";
    public const string ReprintNewOnlySubtitle = "Yalnız YENİ yazanları hazırlayın";
    public const string ReprintNewOnlyHeaderLine = "TEKRAR · YALNIZ YENİ YAZANLARI HAZIRLAYIN";
    public const string ReprintNewMaybeSubtitle = "YENİ yazanları hazırlayın; diğerleri hazırlandıysa yeniden hazırlamayın.";
    public const string ReprintNewMaybeHeaderLine = "TEKRAR · YENİ YAZANLARI HAZIRLAYIN, DİĞERLERİ HAZIRLANDIYSA YENİDEN HAZIRLAMAYIN";
    public const string ReprintMaybeHeaderLine = "TEKRAR · DAHA ÖNCE BASILMIŞ OLABİLİR, HAZIRLANDIYSA YENİDEN HAZIRLAMAYIN";
    /// <summary>
    /// Returned by ItemMark for a wholly new line; an added quantity gets this word plus "+" and
    /// the amount instead.
    /// </summary>
    public const string NewLineMark = "YENİ";
    public const string NewLineKey = "isNewForKitchen";
    public const string NewQuantityKey = "newQuantityForKitchen";
    /// <summary>Server flag that the kitchen line diff is certain.</summary>
    public const string LinesCertainKey = "kitchenLinesCertain";

    /// <summary>
    /// Each setting is looked up first under its camelCase name, then its PascalCase name; a
    /// missing or unparseable value falls back to the default given here.
    /// </summary>
    public static TicketTemplateV1 ReadTemplate(JsonObject? template)
    {
        // When the font size is left at its default of 3, a numeric FontScale of 2 selects size 4.
        int fontSize = TemplateInt(template, "FontSize", 3);
        // The FontScale check runs whenever the resolved size is 3, whether FontSize was
        // explicitly 3 or absent.
        if (fontSize == 3 && template is not null && template.TryGetPropertyValue("FontScale", out JsonNode? font))
        {
            // Only an integral JSON number 2 counts: the string "2" or 2.5 fails this test and
            // leaves size 3.
            if (font is JsonValue v && v.GetValueKind() == JsonValueKind.Number
                && int.TryParse(v.ToJsonString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int scale)
                && scale == 2)
            {
                fontSize = 4;
            }
            else
            {
                fontSize = 3;
            }
        }

        return new TicketTemplateV1(
            PaperWidth: TemplateInt(template, "PaperWidth", 58),
            FontSize: fontSize,
            ShowVat: TemplateBool(template, "ShowVat", false),
            ShowAreaInfo: TemplateBool(template, "ShowAreaInfo", true),
            ForceRaster: TemplateBool(template, "ForceRaster", true),
            HeaderText: TemplateString(template, "HeaderText"),
            FooterText: TemplateString(template, "FooterText"),
            FooterText2: TemplateString(template, "FooterText2"),
            LogoUrl: TemplateString(template, "LogoUrl"),
            ShowBusinessName: TemplateBool(template, "ShowBusinessName", true),
            KitchenShowBusinessInfo: TemplateBool(template, "KitchenShowBusinessInfo", false),
            ShowFooterText: TemplateBool(template, "ShowFooterText", true),
            ShowFooterText2: TemplateBool(template, "ShowFooterText2", true),
            TicketLayout: TemplateString(template, "TicketLayout"));
    }

    /// <summary>
    /// Takes nowUtc as the print time whenever printDateTime is missing or unparseable. Throws
    /// TicketCompositionException when items is present but is not an array of objects.
    /// </summary>
    public static TicketDocumentV1 Read(TicketJobKindV1 kind, JsonObject payload, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(payload);

        TicketTemplateV1 template = ReadTemplate(payload["template"] as JsonObject);

        // Cancellation is only possible on kitchen jobs, and refund only on receipts, so the paper
        // choice below has exactly four outcomes.
        bool isCancellation = kind == TicketJobKindV1.Kitchen
            && (Bool(payload, "isCancellation")
                || string.Equals(String(payload, "kind"), "KITCHEN_CANCELLATION", StringComparison.OrdinalIgnoreCase));
        bool isRefund = kind == TicketJobKindV1.Receipt && Bool(payload, "isRefund");
        TicketPaperV1 paper = kind == TicketJobKindV1.Kitchen
            ? (isCancellation ? TicketPaperV1.KitchenCancel : TicketPaperV1.Kitchen)
            : (isRefund ? TicketPaperV1.Refund : TicketPaperV1.Adisyon);

        // Splits the template header into trimmed, non-blank business lines; a null header yields
        // an empty list.
        var lines = (template.HeaderText ?? string.Empty).Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();

        string? periodicTitle = null;
        if (lines.Count > 0)
        {
            // A recognised last header line is a periodic marker rather than business text. It
            // becomes a fallback title and is removed, so it is not printed twice.
            string last = lines[^1];
            periodicTitle = last switch
            {
                "TEKRAR BASKI" => ReprintTitle,
                CopyHeaderLine or CopyMaybeHeaderLine or PreviousCopyHeaderLine => CopyTitle,
                ReprintNewOnlyHeaderLine or ReprintNewMaybeHeaderLine => ReprintTitle,
                "İADE FİŞİ" => "İADE",
                "İADE SONRASI ADİSYON" => "İADE SONRASI ADİSYON",
                _ => null
            };

            if (periodicTitle is not null)
            {
                lines.RemoveAt(lines.Count - 1);
            }
        }

        string? subtitle = null;
        string? refundTitle = null;
        // A blank title, or either spelling of the cancel word, normalises to "İPTAL". Either
        // spelling of the refund word becomes "İADE" (which later sets RefundSlip). Any other text
        // is kept as trimmed.
        if (isCancellation)
        {
            string? raw = String(payload, "cancellationTitle")?.Trim();
            refundTitle = string.IsNullOrEmpty(raw) || TicketTextV1.SameWord(raw, "IPTAL") || TicketTextV1.SameWord(raw, "İPTAL")
                ? "İPTAL"
                : TicketTextV1.SameWord(raw, "İADE") || TicketTextV1.SameWord(raw, "IADE")
                    ? "İADE"
                    : raw;
        }

        string? changeTitle = Clean(String(payload, "changeTitle"));
        // For example, "TAŞINDI: Masa 5" becomes title "TAŞINDI" and subtitle "Masa 5". A colon at
        // index 0 or a missing colon leaves the title whole, and an empty text after the colon
        // gives no subtitle.
        if (changeTitle is not null && changeTitle.StartsWith("TAŞINDI", StringComparison.Ordinal))
        {
            int separator = changeTitle.IndexOf(':');
            if (separator > 0)
            {
                subtitle = Clean(changeTitle[(separator + 1)..]);
                changeTitle = changeTitle[..separator].Trim();
            }
        }

        // Priority: cancellation title, change title, explicit ticketTitle, then header marker,
        // and finally "EK" for additions or "İADE" for refunds.
        string? title = refundTitle
            ?? changeTitle
            ?? Clean(String(payload, "ticketTitle"))
            ?? periodicTitle
            ?? (Bool(payload, "isAddition") ? "EK" : isRefund ? "İADE" : null);

        if (Bool(payload, "reprint"))
        {
            // The prefix is applied before the copy check below, so a reprinted copy becomes
            // "TEKRAR · KOPYA" and no longer gets a copy subtitle there.
            title = title is null or ReprintTitle ? ReprintTitle : "TEKRAR · " + title;
        }

        // A kitchen copy gets the firm subtitle when the line data is certain, the cautious one otherwise.
        bool linesCertain = Bool(payload, LinesCertainKey);
        if (kind == TicketJobKindV1.Kitchen && title == CopyTitle)
        {
            // Uses ??= so a subtitle taken from a moved-order change title is not overwritten.
            subtitle ??= linesCertain ? CopySubtitle : CopyMaybeSubtitle;
        }

        // The area/table band wins; the order-type word is used only when AreaAndTable returns
        // null.
        string? area = TicketTextV1.AreaAndTable(
            String(payload, "salonNo"),
            String(payload, "tableNo"),
            template.ShowAreaInfo) ?? TicketTextV1.OrderTypeWord(String(payload, "orderType"));

        // The first 8 hex characters of the sync GUID serve as the last-resort order number; an
        // empty GUID gives no fallback.
        string? idFallback = Guid.TryParse(String(payload, "orderSyncId"), out Guid syncId) && syncId != Guid.Empty
            ? syncId.ToString("N")[..8]
            : null;

        string? orderNumber = OrderNumber(payload, "orderNumber")
            ?? OrderNumber(payload, "displayOrderNumber");
        // Order of preference: orderNumber, displayOrderNumber, a positive legacy orderId, then
        // the GUID prefix.
        if (orderNumber is null)
        {
            orderNumber = Int(payload, "orderId", 0) is var legacyId && legacyId > 0
                ? legacyId.ToString(CultureInfo.InvariantCulture)
                : null;
            orderNumber ??= idFallback;
        }

        string? dailyOrderNumber = OrderNumber(payload, "dailyOrderNumber");
        string? displayOrderNumber = dailyOrderNumber ?? orderNumber;
        // Flags a shown number that is only a fallback: either the GUID prefix (compared
        // case-insensitively) or a 40-digit string starting with 9 that the generated regex
        // matches.
        bool displayOrderNumberIsFallback = dailyOrderNumber is null
            && displayOrderNumber is not null
            && ((idFallback is not null
                    && string.Equals(displayOrderNumber, idFallback, StringComparison.OrdinalIgnoreCase))
                || OfflineFallbackNumber().IsMatch(displayOrderNumber));
        // With a daily number shown, receipts also carry the full order number as a reference.
        string? orderRef = dailyOrderNumber is not null && kind == TicketJobKindV1.Receipt
            ? orderNumber
            : null;

        // The order-source channel takes precedence over the waiter name for the right-hand text.
        string? channelOrWaiter = TicketTextV1.Channel(String(payload, "orderSource"))
            ?? TicketTextV1.Waiter(String(payload, "waiterName"));

        DateTimeOffset printedAt = TicketTextV1.ParseTime(String(payload, "printDateTime")) ?? nowUtc;
        string? cancellationNote = String(payload, "cancellationNote");

        ImmutableArray<TicketItemV1>.Builder itemBuilder = ImmutableArray.CreateBuilder<TicketItemV1>();
        // A non-object entry fails the whole payload, whereas a missing items key simply yields no
        // items.
        if (payload["items"] is JsonArray itemArray)
        {
            for (int index = 0; index < itemArray.Count; index++)
            {
                if (itemArray[index] is not JsonObject itemObject)
                {
                    throw new TicketCompositionException("payload_unreadable");
                }

                // The payload-level cancellation note is passed down as each item's last-resort
                // reason.
                itemBuilder.Add(ReadItem(index, itemObject, cancellationNote));
            }
        }
        else if (payload["items"] is not null)
        {
            throw new TicketCompositionException("payload_unreadable");
        }

        // This runs after items are read because the subtitle depends on whether any item carries
        // a new mark.
        if (kind == TicketJobKindV1.Kitchen && title == ReprintTitle)
        {
            bool hasNew = itemBuilder.Any(static item => item.Mark is not null);
            if (hasNew && subtitle is null)
            {
                subtitle = linesCertain ? ReprintNewOnlySubtitle : ReprintNewMaybeSubtitle;
            }
        }

        // This is the last fallback for kitchen reprints, including prefixed titles like "TEKRAR ·
        // EK", when no earlier step set a subtitle. It leaves an uncertain copy warning.
        if (kind == TicketJobKindV1.Kitchen
            && !isCancellation
            && Bool(payload, "reprint")
            && title is not null
            && title.StartsWith(ReprintTitle, StringComparison.Ordinal)
            && subtitle is null)
        {
            subtitle = CopyMaybeSubtitle;
        }

        decimal totalAmount = 0m;
        decimal discountAmount = 0m;
        decimal vatAmount = 0m;
        bool hasFinal = false;
        decimal finalAmount = 0m;
        if (payload["totals"] is JsonObject totals)
        {
            totalAmount = Decimal(totals, "total") ?? 0m;
            discountAmount = Decimal(totals, "discount") ?? 0m;
            vatAmount = Decimal(totals, "vat") ?? 0m;
            // Only a parseable "final" counts as present; otherwise the final amount is derived
            // below.
            if (Decimal(totals, "final") is decimal final)
            {
                finalAmount = final;
                hasFinal = true;
            }
        }

        if (!hasFinal)
        {
            // For example, with non-skipped item amounts of 120 and a discount of 20, final is
            // 100; total becomes 120 only if the payload gave none or zero.
            decimal rowSubtotal = itemBuilder.Where(static item => !item.SkippedOnAdisyon).Sum(static item => item.Amount);
            finalAmount = rowSubtotal - discountAmount;
            if (totalAmount == 0m)
            {
                totalAmount = rowSubtotal;
            }
        }

        ImmutableArray<TicketPaymentV1>.Builder paymentBuilder = ImmutableArray.CreateBuilder<TicketPaymentV1>();
        if (payload["payments"] is JsonArray payments)
        {
            foreach (JsonNode? node in payments)
            {
                // Unlike items, malformed payment entries are skipped silently rather than failing
                // the payload.
                if (node is not JsonObject paymentObject)
                {
                    continue;
                }

                // The method may arrive as a name or as a wire number; a number is kept as its JSON text
                // and labelled later during rendering.
                string? method = paymentObject["method"] is JsonValue methodValue
                    ? methodValue.GetValueKind() == JsonValueKind.String
                        ? AsString(methodValue)
                        : methodValue.ToJsonString()
                    : null;

                // A blank method becomes null, and a missing or unparseable amount is recorded as
                // zero.
                paymentBuilder.Add(new TicketPaymentV1(Clean(method), Decimal(paymentObject, "amount") ?? 0m));
            }
        }

        return new TicketDocumentV1(
            Kind: kind,
            Paper: paper,
            Template: template,
            BusinessLines: lines.ToImmutableArray(),
            Title: title,
            Subtitle: subtitle,
            Band: area,
            Number: displayOrderNumber,
            NumberSynthetic: displayOrderNumberIsFallback,
            RecordNumber: orderRef,
            RightText: channelOrWaiter,
            PrintTime: printedAt,
            OrderNote: Clean(String(payload, "orderNote")),
            Items: itemBuilder.ToImmutable(),
            Total: totalAmount,
            Discount: discountAmount,
            Vat: vatAmount,
            Final: finalAmount,
            Payments: paymentBuilder.ToImmutable(),
            AmountPaid: Decimal(payload, "amountPaid"),
            AmountDue: Decimal(payload, "amountDue"),
            CashTendered: Decimal(payload, "cashTendered"),
            ChangeAmount: Decimal(payload, "changeAmount"),
            CashierName: Clean(String(payload, "cashierName")),
            RefundSlip: isCancellation && refundTitle == "İADE",
            Platform: paper == TicketPaperV1.Adisyon
                ? ReadPlatform(payload[PlatformKey] as JsonObject)
                : null);
    }

    /// <summary>
    /// Every text field goes through PlatformText and every time through PlatformTime, so each can
    /// be null independently. A block with nothing left is reported as absent.
    /// </summary>
    private static TicketPlatformBlockV1? ReadPlatform(JsonObject? platform)
    {
        if (platform is null)
        {
            return null;
        }

        TicketSettleV1? settle = ReadSettle(platform["settle"] as JsonObject);
        var block = new TicketPlatformBlockV1(
            PlatformText(String(platform, "code"), 64),
            PlatformTime(String(platform, "placedAt")),
            PlatformTime(String(platform, "acceptedAt")),
            PlatformText(String(platform, "delivery"), PlatformShortText),
            PlatformText(String(platform, "payment"), PlatformShortText),
            PlatformText(String(platform, "customerName"), PlatformShortText),
            PlatformText(String(platform, "customerPhone"), 32),
            PlatformText(String(platform, "address"), PlatformLongText),
            PlatformText(String(platform, "deliveryNote"), PlatformLongText),
            PlatformText(String(platform, "orderNote"), PlatformNoteText),
            settle,
            PlatformText(String(platform, "scheduled"), PlatformShortText),
            PlatformText(String(platform, "estimate"), 32));
        // Compares against a block built entirely from nulls, so a platform object with only blank
        // or invalid fields yields null.
        return block == new TicketPlatformBlockV1(null, null, null, null, null, null, null, null, null, null,
            null, null, null)
            ? null
            : block;
    }

    private static TicketSettleV1? ReadSettle(JsonObject? settle)
    {
        // Kind matching is exact and case-sensitive; a null settle object or any other kind gives
        // no settlement.
        return String(settle, "kind") switch
        {
            "collect" => ReadCollection(settle),
            // Externally prepaid: only server text may be printed; never a customer amount.
            "paid" => PlatformText(String(settle, "text"), PlatformShortText) is { } paidText
                ? new TicketSettleV1(false, null, null, null, paidText)
                : null,
            // Nothing to collect: must never read as an open balance.
            "nocollect" => PlatformText(String(settle, "text"), PlatformShortText) is { } noText
                ? new TicketSettleV1(false, null, null, PlatformText(String(settle, "hint"), PlatformShortText), noText)
                : null,
            _ => null
        };

        // The first constructor argument is true only on this path, which alone may carry an
        // amount and method.
        static TicketSettleV1? ReadCollection(JsonObject? settle)
        {
            // A missing or non-positive amount is treated as absent.
            decimal? amount = Decimal(settle, "amount") is > 0m and var value ? value : null;
            string? hint = PlatformText(String(settle, "hint"), PlatformShortText);
            return amount is null && hint is null
                ? null
                : new TicketSettleV1(true, amount, PlatformText(String(settle, "method"), PlatformShortText), hint, null);
        }
    }

    private static DateTimeOffset? PlatformTime(string? value)
    {
        // An unparseable or implausible stamp silently drops the line.
        try
        {
            DateTimeOffset? parsed = TicketTextV1.ParseTime(value);
            // Checks the UTC year, so a stamp must fall between the years 2000 and 2100 inclusive
            // to be kept.
            if (parsed is not { UtcDateTime: { Year: >= 2000 and <= 2100 } })
            {
                return null;
            }

            return parsed;
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or OverflowException)
        {
            // Malformed/whitespace values drop the line; they must never fail the whole print.
            return null;
        }
    }

    /// <summary>
    /// Produces at most maximumLength characters, counting the ellipsis, or null for blank input.
    /// </summary>
    private static string? PlatformText(string? value, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Customer text is attacker-influenceable: control characters (BEL/ESC/NUL) must not
        // reach the ESC/POS text sink. They collapse into a single space, then bound once.
        var builder = new System.Text.StringBuilder(Math.Min(value.Length, maximumLength + 1));
        foreach (char character in value)
        {
            if (char.IsWhiteSpace(character) || char.IsControl(character))
            {
                if (builder.Length > 0 && builder[^1] != ' ')
                {
                    builder.Append(' ');
                }

                continue;
            }

            builder.Append(character);
            // Copying stops one character past the limit; that extra character is how truncation
            // is detected below.
            if (builder.Length > maximumLength)
            {
                break;
            }
        }

        string collapsed = builder.ToString().Trim();
        if (collapsed.Length == 0)
        {
            return null;
        }

        // Trim can shorten the text, so the length is checked again after collapsing.
        if (collapsed.Length <= maximumLength)
        {
            return collapsed;
        }

        // Never keep a lone high surrogate at the cut.
        int cut = maximumLength - 1;
        if (char.IsHighSurrogate(collapsed[cut - 1]))
        {
            cut--;
        }

        return collapsed[..cut].TrimEnd() + "…";
    }

    private static TicketItemV1 ReadItem(int index, JsonObject item, string? commonReason)
    {
        // A missing name becomes empty before the variant is applied.
        string? name = TicketTextV1.WithVariant(String(item, "name") ?? string.Empty, String(item, "variantName"));

        // Server selected-option shape: options[] = [{ name, extraPrice }].
        ImmutableArray<TicketOptionV1>.Builder optionBuilder = ImmutableArray.CreateBuilder<TicketOptionV1>();
        if (item["options"] is JsonArray optionsArray)
        {
            foreach (JsonNode? addNode in optionsArray)
            {
                if (addNode is not JsonObject addObject)
                {
                    continue;
                }

                string? addName = String(addObject, "name");
                // Options with blank names are dropped; a missing or unparseable extra price
                // counts as zero.
                if (addName is not null && !string.IsNullOrWhiteSpace(addName))
                {
                    optionBuilder.Add(new TicketOptionV1(addName.Trim(), Decimal(addObject, "extraPrice") ?? 0m));
                }
            }
        }

        // The first non-blank value wins, in the order: item cancellation note, item reason,
        // payload note.
        string? reason = new[]
            {
                String(item, "cancellationNote"),
                String(item, "reason"),
                commonReason
            }
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

        TicketMenuFactV1? menu = null;
        // A menu fact needs a non-blank key and a role of exactly "header" or "part"; anything
        // else leaves the item without one.
        if (item["menu"] is JsonObject menuFact && Clean(String(menuFact, "key")) is { } menuKey
            && String(menuFact, "role") is "header" or "part")
        {
            menu = new TicketMenuFactV1(menuKey, String(menuFact, "role"), Clean(String(menuFact, "name")));
        }

        // Quantity defaults to 1 but prices and totals default to 0. Tax is taken only from a JSON
        // number, so a percentage sent as a string is ignored here.
        return new TicketItemV1(
            Index: index,
            Name: name!,
            Quantity: Decimal(item, "qty") ?? 1m,
            Notes: Clean(String(item, "notes")),
            Options: optionBuilder.ToImmutable(),
            UnitPrice: Decimal(item, "unitPrice") ?? 0m,
            ExtraCharge: Decimal(item, "extraCharge") ?? 0m,
            Total: Decimal(item, "total") ?? 0m,
            TaxPercentage: item["taxPercentage"] is JsonValue tax && tax.GetValueKind() == JsonValueKind.Number
                ? Decimal(item, "taxPercentage")
                : null,
            Reason: TicketTextV1.CancelReason(reason),
            Status: Clean(String(item, "status")),
            Menu: menu,
            Mark: ItemMark(item));
    }

    /// <summary>
    /// Marks a line that is new for the kitchen, or the added quantity of an existing line;
    /// otherwise returns null.
    /// </summary>
    public static string? ItemMark(JsonObject item)
    {
        // The new-line flag wins over any added quantity on the same item.
        if (Bool(item, NewLineKey))
        {
            return NewLineMark;
        }

        decimal? added = Decimal(item, NewQuantityKey);
        // A missing, zero, negative or unparseable quantity gives no mark.
        if (added is not > 0m)
        {
            return null;
        }

        return "YENİ +" + TicketTextV1.Quantity(added.Value);
    }

    [System.Text.RegularExpressions.GeneratedRegex("^9[0-9]{39}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex OfflineFallbackNumber();

    /// <summary>
    /// Used for orderNumber, displayOrderNumber and dailyOrderNumber alike, so all three share the
    /// "0" and non-positive rejections.
    /// </summary>
    private static string? OrderNumber(JsonObject payload, string key)
    {
        // Order numbers may be sent as a JSON string or a JSON number; any other shape yields null.
        if (payload[key] is not JsonValue value)
        {
            return null;
        }

        switch (value.GetValueKind())
        {
            case JsonValueKind.String:
                // A string "0" counts as no number, just like an empty one.
                if (AsString(value)?.Trim() is { Length: > 0 } text && text != "0")
                {
                    return text;
                }

                return null;
            case JsonValueKind.Number:
                // The original JSON text is returned rather than the parsed long; 12.0 or 1e3 fail
                // the integer parse and give null.
                string number = value.ToJsonString();

                if (!long.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)
                    || parsed <= 0)
                {
                    return null;
                }

                return number;
            default:
                return null;
        }
    }

    internal static string? Clean(string? value)
    {
        // Trims surrounding whitespace and maps null, empty or whitespace-only text to null.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    internal static string? String(JsonObject? obj, string key)
    {
        // Only JSON strings are accepted: a number under the same key gives null rather than its
        // text.
        if (obj is null || obj[key] is not JsonValue value || value.GetValueKind() != JsonValueKind.String)
        {
            return null;
        }

        return AsString(value);
    }

    private static string? AsString(JsonValue value)
    {
        // If the typed read fails, the raw JSON text of the value is deserialised as a string
        // instead.
        return value.TryGetValue<string>(out string? text)
            ? text
            : JsonSerializer.Deserialize<string>(value.ToJsonString());
    }

    internal static decimal? Decimal(JsonObject? obj, string key)
    {
        if (obj is null || obj[key] is not JsonValue value)
        {
            return null;
        }

        // Strings use NumberStyles.Number, which allows thousands separators but not exponents;
        // JSON numbers use NumberStyles.Float, which allows exponents. Values beyond decimal range
        // give null.
        return value.GetValueKind() switch
        {
            JsonValueKind.String => decimal.TryParse(AsString(value), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsed)
                ? parsed
                : null,
            JsonValueKind.Number => decimal.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number)
                ? number
                : null,
            _ => null
        };
    }

    internal static int Int(JsonObject obj, string key, int defaultValue)
    {
        decimal? value = Decimal(obj, key);
        // Values outside int range give the default. Inside it, midpoint values round away from
        // zero, so 2.5 becomes 3 and -2.5 becomes -3.
        return value is >= int.MinValue and <= int.MaxValue
            ? (int)Math.Round(value.Value, MidpointRounding.AwayFromZero)
            : defaultValue;
    }

    internal static bool Bool(JsonObject? obj, string key)
    {
        if (obj is null || obj[key] is not JsonValue value)
        {
            return false;
        }

        // A string counts as true only if bool.TryParse accepts it as true. A number counts only
        // if it is a non-zero integer, so 1.0 reads as false.
        return value.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.String => bool.TryParse(AsString(value), out bool text) && text,
            JsonValueKind.Number => int.TryParse(value.ToJsonString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) && number != 0,
            _ => false
        };
    }

    private static string Camel(string name)
    {
        // Lowercases only the first character, so "PaperWidth" becomes "paperWidth".
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    private static string? TemplateString(JsonObject? template, string name)
    {
        // A non-string value under the camelCase key falls through to the PascalCase key.
        return String(template, Camel(name)) ?? String(template, name);
    }

    private static int TemplateInt(JsonObject? template, string name, int defaultValue)
    {
        foreach (string candidate in new[] { Camel(name), name })
        {
            if (template?[candidate] is not JsonValue value)
            {
                continue;
            }

            JsonValueKind kind = value.GetValueKind();
            // A value under the camelCase key that does not parse as an integer does not stop the
            // search; the PascalCase key is tried next.
            if (kind == JsonValueKind.Number && int.TryParse(value.ToJsonString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            {
                return number;
            }

            if (kind == JsonValueKind.String && int.TryParse(AsString(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out int textNumber))
            {
                return textNumber;
            }
        }

        return defaultValue;
    }

    private static bool TemplateBool(JsonObject? template, string name, bool defaultValue)
    {
        foreach (string candidate in new[] { Camel(name), name })
        {
            if (template?[candidate] is not JsonValue value)
            {
                continue;
            }

            // Numbers and non-boolean strings match no case, so the loop moves to the next
            // spelling and then to the default.
            switch (value.GetValueKind())
            {
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.String when bool.TryParse(AsString(value), out bool textBool):
                    return textBool;
            }
        }

        return defaultValue;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace DraviLin.Shared.Printing.Tickets;

/// <summary>
/// The flow body: what to print, and where each piece sits down the page.
///
/// This is a "translation" of the YAZICİ paper's `PageView.buildContent` —
/// a straight build-up code read top to bottom: the header, the items and
/// their parts, the notes, the settle block, the payments, the footer and
/// the notice. Every rule, every label and every order that decides what
/// reaches the paper is copied from it; there is no layout algorithm here
/// at all.
///
/// All wrapping is delegated to one routine: <see cref="TicketLayoutEngineV1"/>.
/// That keeps the answer to "what fits on a line" in exactly one place.
/// </summary>
internal static class TicketLinesV1
{
    // The Turkish fiscal notice — printed on every adisyon-style ticket.
    // Kitchen slips take the kitchen body path, which prints no notice.
    public const string NoticeText = "Bilgi fişidir, mali değeri yoktur.";

    public static List<TicketLineV1> Build(TicketDocumentV1 doc, TicketComposeOptionsV1 options, TicketMetricsV1 metrics)
    {
        var lines = new List<TicketLineV1>();
        Header(doc, options, metrics, lines);
        if (doc.IsKitchenType)
        {
            // Kitchen slips skip the platform block and the totals entirely.
            KitchenBody(doc, lines);
        }
        else
        {
            var platform = doc.Platform;
            if (platform is not null)
            {
                PlatformBlock(platform, metrics, lines);
            }

            AdisyonBody(doc, options, metrics, lines);
        }
        // The Tail line always closes the list, on both paths.
        lines.Add(new TicketLineV1(TicketLineKindV1.Tail));

        return lines;
    }

    // ---- header & footer ---------------------------------------------------

    // The YAZICİ paper's `_printHeader` + the title detail + the final rule,
    // evaluated in its exact order: logo → business name → title → subtitle →
    // table band → number row → date row → rule. The order is serving-critical
    // and the adapters paint it top to bottom
    // without re-sorting.
    private static void Header(TicketDocumentV1 doc, TicketComposeOptionsV1 options, TicketMetricsV1 metrics, List<TicketLineV1> lines)
    {
        var template = doc.Template;
        // Kitchen slips carry the table, time,
        // order number, order note, items, variations, notes and timestamps,
        // and nothing else: no business name, logo or receipt footer. The
        // table and number lines below flow through regardless; only the
        // branding block is gated.
        var branding = !doc.IsKitchenType || template.KitchenShowBusinessInfo;
        // The logo needs three things: branding allowed, the option saying a logo can be drawn,
        // and a non-blank URL.
        if (branding && options.LogoAvailable && !string.IsNullOrWhiteSpace(template.LogoUrl))
        {
            lines.Add(new TicketLineV1(TicketLineKindV1.Logo) { Url = template.LogoUrl!.Trim() });
        }

        if (branding && template.ShowBusinessName && doc.BusinessLines.Length > 0)
        {
            for (var i = 0; i < doc.BusinessLines.Length; i++)
            {
                // Only the last business line takes the 6-unit gap. A single line is both first
                // and last, so it gets the gap too.
                var last = i == doc.BusinessLines.Length - 1;
                if (i == 0)
                {
                    lines.Add(new TicketLineV1(TicketLineKindV1.BusinessName)
                    {
                        // YAZICİ paints the first line at Biz (bold) and the
                        // address line(s) at P size beneath it.
                        Font = TicketFontV1.Biz,
                        BodyBold = true,
                        Align = TicketAlignV1.Center,
                        Body = doc.BusinessLines[i],
                        SpaceAfter = last ? 6 : 0,
                    });
                }
                else
                {
                    lines.Add(new TicketLineV1(TicketLineKindV1.BusinessLine)
                    {
                        Align = TicketAlignV1.Center,
                        Body = doc.BusinessLines[i],
                        SpaceAfter = last ? 6 : 0,
                    });
                }
            }
        }

        if (doc.Title is not null)
        {
            lines.Add(new TicketLineV1(TicketLineKindV1.Title)
            {
                Font = TicketFontV1.Title,
                BodyBold = true,
                Align = TicketAlignV1.Center,
                Body = doc.Title,
                SpaceAfter = doc.Subtitle is null ? TicketMetricsV1.Round(0.2m * metrics.T) : 0,
            });
            if (doc.Subtitle is not null)
            {
                // The YAZICİ title detail: bold for the emphasis lines,
                // regular for the rest, then the table band.
                var emphasis = doc.Subtitle is "Daha önce basıldı. Hazırlandıysa yeniden hazırlamayın."
                    or "Daha önce basılmış olabilir. Hazırlandıysa yeniden hazırlamayın."
                    or "Yalnız YENİ yazanları hazırlayın"
                    or "YENİ yazanları hazırlayın; diğerleri hazırlandıysa yeniden hazırlamayın.";
                lines.Add(new TicketLineV1(TicketLineKindV1.Subtitle)
                {
                    Font = emphasis ? TicketFontV1.N : TicketFontV1.P,
                    BodyBold = emphasis,
                    Align = TicketAlignV1.Center,
                    Body = doc.Subtitle,
                    SpaceAfter = TicketMetricsV1.Round(0.2m * metrics.T),
                });
            }
        }

        // Always painted: the band is what lets a serving eye tell room,
        // channel and delivery apart at the till.
        lines.Add(new TicketLineV1(TicketLineKindV1.TableBand) { Font = TicketFontV1.M, BodyBold = true, Body = doc.Band });
        lines.Add(new TicketLineV1(TicketLineKindV1.NumberRow)
        {
            Font = TicketFontV1.N,
            BodyBold = true,
            Body = doc.Number is null ? string.Empty : "No " + doc.Number,
            Right = doc.RightText,
            Synthetic = doc.NumberSynthetic,
            SpaceBefore = TicketMetricsV1.Round(0.35m * metrics.T),
        });
        lines.Add(new TicketLineV1(TicketLineKindV1.DateRow) { Body = TicketTextV1.Date(doc.PrintTime) });
        lines.Add(new TicketLineV1(TicketLineKindV1.RuleThick));
    }

    // ---- kitchen type chit body ------------------------------------------
    // The kitchen type chit (KITCHEN _printOrderTicket / BAR _printBarTicket):
    // the product is named, the part-type (defaultProduct) variants sit
    // beneath it — atıştırmalık's beverage choice, never the menu product —
    // the part-of-menu children follow grouped under the parent, then the
    // product notes and one reason statement at the foot.
    private static void KitchenBody(TicketDocumentV1 doc, List<TicketLineV1> lines)
    {
        var cancel = doc.IsCancelType;
        if (!cancel && doc.OrderNote is not null)
        {
            OrderNoteLines(doc.OrderNote, lines);
            lines.Add(new TicketLineV1(TicketLineKindV1.RuleThin));
        }

        var reasonLabel = doc.IsRefund ? "İade nedeni: " : "İptal nedeni: ";
        // Null reasons count as a distinct value too. If every item has no reason, the one value
        // is null and nothing is shared. If items mix one reason with null, there are two values,
        // so the reasons go per item instead of as one footer.
        var distinct = doc.Items.Select(item => item.Reason).Distinct(StringComparer.Ordinal).ToList();
        // Reasons are used only on cancel slips. With exactly one distinct reason it prints once
        // at the foot; with more, each item carries its own.
        var sharedReason = cancel && distinct.Count == 1 ? distinct[0] : null;
        var perItemReasons = cancel && distinct.Count > 1;
        var rule = false;
        var first = true;
        foreach (var (head, parts, orphan, block) in Group(doc.Items))
        {
            var menuGroup = parts.Count > 0 || block is not null;
            // A thin rule goes before a menu group and after one, but never between two plain
            // items or above the first group.
            if (!first && (menuGroup || rule))
            {
                lines.Add(new TicketLineV1(TicketLineKindV1.RuleThin));
            }

            first = false;
            // Remembers whether this group was a menu, so the next group gets a rule that closes
            // it off.
            rule = menuGroup;
            if (parts.Count > 0)
            {
                lines.Add(ProductLine(head, cancel ? TicketLineKindV1.StruckMenuHeader : TicketLineKindV1.MenuHeader, cancel, null, head.Mark));
                KitchenDetails(head, 1, part: false, perItemReasons, reasonLabel, lines);
                foreach (var part in parts)
                {
                    lines.Add(PartLine(part, head.Quantity, null, part.Mark));
                    KitchenDetails(part, 2, part: true, perItemReasons, reasonLabel, lines);
                }
            }
            else if (block is not null)
            {
                // A block of menu parts whose head is not on the ticket: its
                // menu NAME first, then each part indented BELOW it. The name
                // line carries no amount: the adisyon is
                // the financial truth and keeps the amount; the chit only
                // names what the guest asked for.
                var menuName = head.Menu?.Name;
                if (menuName is not null)
                {
                    // The block's shared mark leads the menu name.
                    var leadMark = block.All(part => part.Mark is not null) ? block[0].Mark : null;
                    lines.Add(new TicketLineV1(TicketLineKindV1.MenuOf)
                    {
                        Font = TicketFontV1.P,
                        Prefix = MarkPrefix(leadMark) + "Menü: ",
                        PrefixBold = true,
                        Body = menuName,
                        BodyBold = true,
                        ProductGap = true,
                    });
                    foreach (var part in block)
                    {
                        // PartLine sets no strike, so the cancel strike is applied here with a
                        // copy.
                        lines.Add(PartLine(part, null, null, part.Mark) with { Struck = cancel });
                        KitchenDetails(part, 2, part: true, perItemReasons, reasonLabel, lines);
                    }
                }
                else
                {
                    // A block without a menu name paints flat.
                    foreach (var item in block ?? new List<TicketItemV1> { head })
                    {
                        lines.Add(ProductLine(item, cancel ? TicketLineKindV1.StruckProduct : TicketLineKindV1.Product, cancel, null, item.Mark));
                        KitchenDetails(item, 1, part: false, perItemReasons, reasonLabel, lines);
                    }
                }
            }
            else
            {
                lines.Add(ProductLine(head, cancel ? TicketLineKindV1.StruckProduct : TicketLineKindV1.Product, cancel, null, head.Mark));
                KitchenDetails(head, 1, part: false, perItemReasons, reasonLabel, lines);
            }
        }

        if (sharedReason is not null)
        {
            lines.Add(new TicketLineV1(TicketLineKindV1.RuleThin));
            lines.Add(new TicketLineV1(TicketLineKindV1.Reason) { Prefix = reasonLabel, Body = sharedReason });
        }

        lines.Add(new TicketLineV1(TicketLineKindV1.RuleThick));
        // Kitchen slips reuse the branding switch for their footers. They never print the notice.
        if (doc.Template.KitchenShowBusinessInfo)
        {
            Footers(doc, lines);
        }
    }

    // Variants lead ("ACI SEFTALI" is variant; the product is "TERMAL CAY"),
    // "Önceki:" markers follow, then the notes and the item's own reason.
    // [part] selects the part line kinds.
    private static void KitchenDetails(TicketItemV1 item, int level, bool part, bool perItemReasons, string reasonLabel, List<TicketLineV1> lines)
    {
        // Plain variants print first. Options carrying the "Önceki:" prefix are held back for the
        // loop below.
        foreach (var option in item.Options.Where(option => !option.Name.StartsWith(PreviousPrefix, StringComparison.Ordinal)))
        {
            lines.Add(new TicketLineV1(part ? TicketLineKindV1.PartOption : TicketLineKindV1.Option)
            {
                IndentLevel = level,
                Prefix = "• ",
                Body = option.Name,
            });
        }

        foreach (var option in item.Options.Where(option => option.Name.StartsWith(PreviousPrefix, StringComparison.Ordinal)))
        {
            lines.Add(new TicketLineV1(TicketLineKindV1.Previous)
            {
                IndentLevel = level,
                Prefix = "Önceki: ",
                Body = option.Name[PreviousPrefix.Length..].Trim(),
            });
        }

        if (item.Notes is not null)
        {
            var notes = part ? TicketLineKindV1.PartNote : TicketLineKindV1.Note;
            // The removed-note marker prints bare, without the "NOT: " prefix, so it does not read
            // as a note itself.
            lines.Add(item.Notes == NoteRemoved
                ? new TicketLineV1(notes) { IndentLevel = level, Body = item.Notes, BreakAtCommas = false }
                : new TicketLineV1(notes) { IndentLevel = level, Prefix = "NOT: ", PrefixBold = true, Body = item.Notes, BreakAtCommas = false });
        }

        // Item reasons print only when the slip holds more than one distinct reason. A single
        // shared reason goes once at the foot instead.
        if (perItemReasons && item.Reason is not null)
        {
            lines.Add(new TicketLineV1(TicketLineKindV1.ItemReason) { IndentLevel = level, Prefix = reasonLabel, Body = item.Reason });
        }
    }

    // ---- shared pieces -----------------------------------------------------

    private const string PreviousPrefix = "Önceki:";
    private const string NoteRemoved = "Not kaldırıldı";

    // The YAZICİ paper's `NoteParts`: "part · part · part" splits into its
    // parts under a heading (by default "SİPARİŞ NOTU:"), each part at indent
    // level 1 so long parts wrap under the text rather than the heading.
    private static void OrderNoteLines(string note, List<TicketLineV1> lines, string heading = "SİPARİŞ NOTU:", bool headingBold = true, TicketLineKindV1 kind = TicketLineKindV1.OrderNote, bool keepPhoneRuns = false)
    {
        lines.Add(new TicketLineV1(kind) { Body = heading, BodyBold = headingBold });
        foreach (var part in NoteParts(note))
        {
            lines.Add(new TicketLineV1(kind) { IndentLevel = 1, Body = part, KeepPhoneRuns = keepPhoneRuns });
        }
    }

    /// <summary>
    /// Splitting drops empty and whitespace parts. Example: "a ·  · b" yields two parts.
    /// </summary>
    private static string[] NoteParts(string note)
        => note.Split(" · ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    // The YAZICİ `_platformOrderCodeBlock`: the pink HUGE line under the
    // header, the confirmation/placed timestamps beneath it, then the
    // delivery block — heading, then `Teslimat: … / İleri tarihli: … /
    // Tahmini süre: … / Ödeme: … / Müşteri: … / Telefon: … / Adres: … /
    // Teslimat notu: …` — and the platform note last. Rows with no value are
    // dropped (the YAZICİ `_fieldRow` returns nothing when its value is empty).
    private static void PlatformBlock(TicketPlatformBlockV1 platform, TicketMetricsV1 metrics, List<TicketLineV1> lines)
    {
        var painted = false;
        if (platform.Code is not null)
        {
            // "The code line never wraps": one run stepped N → P until the whole line fits, then
            // painted there. When neither fits, the "SİPARİŞ KODU:" label
            // lands on its own line and the code follows alone.
            var full = "SİPARİŞ KODU: " + platform.Code;
            var codeGap = TicketMetricsV1.Round(0.2m * metrics.T);
            // Tries N first, then P. If the whole line fits neither size, step stays null and the
            // label/value split below is used.
            var step = new[] { (TicketFontV1.N, metrics.N), (TicketFontV1.P, metrics.P) }
                .Where(size => TicketLayoutEngineV1.Fits(full, size.Item2, bold: true, metrics.TextWidth))
                .Select(size => (TicketFontV1?)size.Item1)
                .FirstOrDefault();
            if (step is { } fontClass)
            {
                lines.Add(new TicketLineV1(TicketLineKindV1.PlatformCode)
                {
                    Font = fontClass,
                    BodyBold = true,
                    Align = TicketAlignV1.Center,
                    Body = full,
                    KeepWhole = true,
                    SpaceAfter = codeGap,
                });
            }
            else
            {
                lines.Add(new TicketLineV1(TicketLineKindV1.PlatformCode)
                {
                    Font = TicketFontV1.P,
                    BodyBold = true,
                    Align = TicketAlignV1.Center,
                    Body = "SİPARİŞ KODU:",
                });
                // The bare code is stepped N → P again on its own. If even that fails, valueStep
                // is null and GetValueOrDefault supplies the enum's default.
                var valueStep = new[] { (TicketFontV1.N, metrics.N), (TicketFontV1.P, metrics.P) }
                    .Where(size => TicketLayoutEngineV1.Fits(platform.Code, size.Item2, bold: true, metrics.TextWidth))
                    .Select(size => (TicketFontV1?)size.Item1)
                    .FirstOrDefault();
                lines.Add(new TicketLineV1(TicketLineKindV1.PlatformCode)
                {
                    Font = valueStep.GetValueOrDefault(),
                    BodyBold = true,
                    Align = TicketAlignV1.Center,
                    Body = platform.Code,
                    KeepWhole = true,
                    SpaceAfter = codeGap,
                });
            }

            painted = true;
        }

        var stamps = new List<(string Prefix, string Amount)>();
        if (platform.PlacedAt is { } placed)
        {
            stamps.Add(("Sipariş: ", TicketTextV1.ShortDate(placed)));
        }

        if (platform.AcceptedAt is { } accepted)
        {
            stamps.Add(("Onay: ", TicketTextV1.ShortDate(accepted)));
        }

        var rows = new (string Prefix, string? Value)[]
        {
            ("Teslimat: ", platform.Delivery),
            ("İleri tarihli: ", platform.Scheduled),
            ("Tahmini süre: ", platform.Estimate),
            ("Ödeme: ", platform.Payment),
            ("Müşteri: ", platform.CustomerName),
            ("Telefon: ", platform.CustomerPhone),
            ("Adres: ", platform.Address),
            ("Teslimat notu: ", platform.DeliveryNote is not null && NoteParts(platform.DeliveryNote).Length < 2 ? platform.DeliveryNote : null),
        };
        foreach (var (prefix, value) in rows)
        {
            if (value is not null)
            {
                stamps.Add((prefix, value));
            }
        }

        // YAZICİ's `noteParts.length >= 2` condition: structured note prefixed
        // with k:/s: or a channel that fuses delivery note with package
        // handling goes to its own block; a single-sentence delivery note
        // rides in the delivery block above instead.
        var deliveryStructured = platform.DeliveryNote is not null && NoteParts(platform.DeliveryNote).Length >= 2
            ? platform.DeliveryNote
            : null;
        // The heading prints only when there is at least one stamp, row or structured note. An
        // empty block leaves no heading.
        if (stamps.Count > 0 || deliveryStructured is not null)
        {
            lines.Add(new TicketLineV1(TicketLineKindV1.PlatformHeading) { BodyBold = true, Align = TicketAlignV1.Center, Body = "TESLİMAT BİLGİLERİ" });
            foreach (var (prefix, value) in stamps)
            {
                // Phone-number runs are kept whole only on the delivery-note row.
                lines.Add(new TicketLineV1(TicketLineKindV1.PlatformRow) { Prefix = prefix, Body = value, KeepPhoneRuns = prefix == "Teslimat notu: " });
            }

            if (deliveryStructured is not null)
            {
                OrderNoteLines(deliveryStructured, lines, "Teslimat notu:", false, TicketLineKindV1.PlatformRow, true);
            }

            painted = true;
        }

        if (platform.OrderNote is not null)
        {
            // The rule separates the order note only from something already painted above it.
            if (painted)
            {
                lines.Add(new TicketLineV1(TicketLineKindV1.RuleThin));
            }

            OrderNoteLines(platform.OrderNote, lines, "SİPARİŞ NOTU:", true, TicketLineKindV1.OrderNote, true);
            painted = true;
        }

        // The closing thick rule appears only when the block printed anything. With nothing to
        // show, no rule is added.
        if (painted)
        {
            lines.Add(new TicketLineV1(TicketLineKindV1.RuleThick));
        }
    }

    // ---- adisyon body ------------------------------------------------------
    // Walk the items exactly as the YAZICİ `_buildContent` does: per item the
    // quantity·name·price line, its variants, its parts (paid parts carry
    // their own price), its notes; then a thin rule and the totals ladder.
    // A skipped cold menu part is the KITCHEN's
    // alone — it never prints here, at the till, or on the mobile adisyon.
    private static void AdisyonBody(TicketDocumentV1 doc, TicketComposeOptionsV1 options, TicketMetricsV1 metrics, List<TicketLineV1> lines)
    {
        // Skipped items are filtered out before grouping. A part whose header was skipped
        // therefore becomes an orphan here.
        foreach (var (head, parts, orphan, block) in Group(doc.Items.Where(item => !item.SkippedOnAdisyon).ToList()))
        {
            var type = parts.Count > 0 ? TicketLineKindV1.MenuHeader : TicketLineKindV1.Product;
            // An orphan group prints every part in its Block as a priced product line. Every other
            // group prints just its head.
            foreach (var item in block ?? new() { head })
            {
                lines.Add(ProductLine(item, type, false, TicketTextV1.Money(item.Amount)));
                AdisyonDetails(item, 1, part: false, lines);
            }

            // On the adisyon the menu name follows the orphan parts, and only when the menu has a
            // name.
            if (orphan && head.Menu?.Name is { } orphanMenu)
            {
                lines.Add(new TicketLineV1(TicketLineKindV1.MenuOf) { IndentLevel = 1, Prefix = "Menü: ", Body = orphanMenu });
            }

            foreach (var part in parts)
            {
                // Parts with a zero amount print no price. Only paid parts show one.
                lines.Add(PartLine(part, head.Quantity, part.Amount != 0 ? TicketTextV1.Money(part.Amount) : null));
                AdisyonDetails(part, 2, part: true, lines);
            }
        }

        // The totals ladder (the YAZICİ `_totalsCard`): sub-total, indirim,
        // KDV, TOPLAM, then the settle block and the payments.
        lines.Add(new TicketLineV1(TicketLineKindV1.RuleThin));
        // The sub-total and discount rows appear only when there is a positive discount.
        if (doc.Discount > 0)
        {
            lines.Add(AmountRow("Ara toplam", doc.Total));
            lines.Add(AmountRow("İndirim", -doc.Discount));
        }

        if (doc.Template.ShowVat && doc.Vat > 0)
        {
            // The VAT is marked as included when the final amount equals total minus discount,
            // because then the tax added nothing on top. Example: total 100, discount 10, final 90
            // gives "KDV (dahil)".
            var included = doc.Final == doc.Total - doc.Discount ? " (dahil)" : string.Empty;
            var breakdown = options.VatSplit(doc.Total, doc.Discount, doc.Vat, doc.Final, doc.Items.Select(item => (item.Total, item.TaxPercentage)).ToList());
            // A split with one rate, or no split at all, falls back to the single total VAT row.
            if (breakdown is not null && breakdown.Count > 1)
            {
                foreach (var line in breakdown)
                {
                    lines.Add(AmountRow("KDV %" + TicketTextV1.Rate(line.Rate) + included, line.Amount));
                }
            }
            else
            {
                lines.Add(AmountRow("KDV" + included, doc.Vat));
            }
        }

        lines.Add(new TicketLineV1(TicketLineKindV1.TotalRow)
        {
            Font = TicketFontV1.N,
            BodyBold = true,
            Body = doc.IsRefund ? "İADE TUTARI" : "TOPLAM",
            Amount = TicketTextV1.Money(doc.Final),
            AmountBold = true,
            SpaceBefore = TicketMetricsV1.Round(0.2m * metrics.T),
        });

        // Refunds print no settle block.
        if (!doc.IsRefund)
        {
            var settle = doc.Platform?.Settle;
            if (settle is not null)
            {
                SettleLines(settle, metrics, lines);
            }
        }

        // A null AmountPaid fails the > 0 test, so payments print only when something was paid or
        // the ticket is a refund.
        if (doc.AmountPaid > 0m || doc.IsRefund)
        {
            foreach (var payment in doc.Payments)
            {
                var method = TicketTextV1.Tender(payment.Method);
                // A negative payment is labelled as a refund even on a sale.
                var label = doc.IsRefund || payment.Amount < 0
                    ? method is null ? "İade" : "İade (" + method + ")"
                    : method is null
                        ? "Ödeme"
                        : "Ödeme (" + method + ")";
                lines.Add(AmountRow(label, payment.Amount));
            }

            if (doc.AmountPaid is { } paid)
            {
                lines.Add(AmountRow("Ödenen", paid));
            }

            if (doc.AmountDue is { } due)
            {
                lines.Add(AmountRow("Kalan", due));
            }

            // Tendered cash and change print only when positive. Zero or null leaves the row out.
            if (doc.CashTendered is { } tendered && tendered > 0)
            {
                lines.Add(AmountRow("Alınan nakit", tendered));
            }

            // para üstü — the cash change the cashier actually handed back.
            if (doc.ChangeAmount is { } change && change > 0)
            {
                lines.Add(AmountRow("Para üstü", change));
            }

            if (doc.CashierName is not null)
            {
                lines.Add(new TicketLineV1(TicketLineKindV1.InfoRow) { Body = "Kasa: " + doc.CashierName });
            }
        }

        lines.Add(new TicketLineV1(TicketLineKindV1.RuleThin));
        Footers(doc, lines);
        lines.Add(new TicketLineV1(TicketLineKindV1.Notice) { Align = TicketAlignV1.Center, Body = NoticeText });
        if (doc.RecordNumber is not null)
        {
            lines.Add(new TicketLineV1(TicketLineKindV1.RecordNo) { Align = TicketAlignV1.Center, Body = "Kayıt No: " + doc.RecordNumber });
        }
    }

    // The settle block (the YAZICİ `_settleBlock`, RETAIL mode — the form
    // restaurant uniform printing runs): "TAHSİL EDİLECEK" +
    // amount on one line when both fit, else the amount on a line of its
    // own, then the method label, then the hint; the already-paid shape is
    // the same label block without the amount. The label sits 0.20·T below
    // the total.
    private static void SettleLines(TicketSettleV1 settle, TicketMetricsV1 metrics, List<TicketLineV1> lines)
    {
        // An amount appears only when collecting and Amount is set. The paid shape prints the
        // label alone.
        var amount = settle.Collect && settle.Amount is { } due ? TicketTextV1.Money(due) : null;
        var label = settle.Collect
            ? "TAHSİL EDİLECEK"
            : settle.PaidText ?? "ÖDENDİ";
        // The amount goes beside the label only when label width + one T gap + amount width ≤
        // floor(0.97 × TextWidth). Example: with TextWidth 576 the limit is 558. When there is no
        // amount, only the label is measured.
        var amountBeside = TicketLayoutEngineV1.Measure(label, metrics.N, true) + (amount is null ? 0 : metrics.T + TicketLayoutEngineV1.Measure(amount, metrics.N, true))
            <= Math.Floor(metrics.TextWidth * 0.97m);
        lines.Add(new TicketLineV1(TicketLineKindV1.CollectRow)
        {
            Font = TicketFontV1.N,
            BodyBold = true,
            Body = label,
            Amount = amountBeside ? amount : null,
            AmountBold = true,
            BreakAtCommas = false,
            SpaceBefore = TicketMetricsV1.Round(0.2m * metrics.T),
        });
        // When the amount does not fit beside the label, it gets its own row with an empty body.
        if (!amountBeside && amount is not null)
        {
            lines.Add(new TicketLineV1(TicketLineKindV1.CollectRow) { Font = TicketFontV1.N, Body = string.Empty, Amount = amount, AmountBold = true });
        }

        if (settle.Collect && settle.Method is { } method)
        {
            lines.Add(new TicketLineV1(TicketLineKindV1.CollectInfo) { Font = TicketFontV1.P, BodyBold = true, Body = method });
        }

        if (settle.Hint is { } hint)
        {
            lines.Add(settle.Collect
                ? new TicketLineV1(TicketLineKindV1.CollectInfo) { Body = hint }
                : new TicketLineV1(TicketLineKindV1.CollectInfo) { Font = TicketFontV1.P, BodyBold = true, Body = hint });
        }
    }

    private static void AdisyonDetails(TicketItemV1 item, int level, bool part, List<TicketLineV1> lines)
    {
        var plain = part ? TicketLineKindV1.PartOption : TicketLineKindV1.OptionsJoined;
        var priced = part ? TicketLineKindV1.PartOption : TicketLineKindV1.PricedOption;
        var options = item.Options.Where(option => option.ExtraPrice <= 0).Select(option => option.Name).ToList();
        if (options.Count > 0)
        {
            lines.Add(new TicketLineV1(plain) { IndentLevel = level, Prefix = "• ", Body = string.Join(", ", options) });
        }

        foreach (var option in item.Options.Where(option => option.ExtraPrice > 0))
        {
            lines.Add(new TicketLineV1(priced) { IndentLevel = level, Prefix = "• ", Body = option.Name + " (+" + TicketTextV1.Money(option.ExtraPrice) + ")" });
        }

        if (item.ExtraCharge > 0)
        {
            lines.Add(new TicketLineV1(priced) { IndentLevel = level, Prefix = "• ", Body = "Ek ücret (+" + TicketTextV1.Money(item.ExtraCharge) + ")" });
        }

        if (item.Notes is not null)
        {
            lines.Add(new TicketLineV1(part ? TicketLineKindV1.PartNote : TicketLineKindV1.Note) { IndentLevel = level, Prefix = "Not: ", Body = item.Notes, BreakAtCommas = false });
        }
    }

    // The YAZICİ `_footerTexts` + `_printFooters`: each shown footer text,
    // split into its lines and centered. Blank lines are dropped.
    private static void Footers(TicketDocumentV1 doc, List<TicketLineV1> lines)
    {
        var template = doc.Template;
        var rows = new (bool Show, string? Text)[]
        {
            (template.ShowFooterText, template.FooterText),
            (template.ShowFooterText2, template.FooterText2),
        };
        foreach (var (show, text) in rows)
        {
            if (!show || string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            // Each line is trimmed, so a "\r" left from "\r\n" endings is removed, and empty lines
            // are dropped.
            foreach (var line in text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0))
            {
                lines.Add(new TicketLineV1(TicketLineKindV1.Footer) { Align = TicketAlignV1.Center, Body = line });
            }
        }
    }

    // ---- line helpers ------------------------------------------------------

    // A mark leads its line as "mark · ".
    private static string MarkPrefix(string? mark) => mark is null ? string.Empty : mark + " · ";

    private static TicketLineV1 ProductLine(TicketItemV1 item, TicketLineKindV1 kind, bool struck, string? amount, string? mark = null) => new(kind)
    {
        Font = TicketFontV1.P,
        Prefix = MarkPrefix(mark) + TicketTextV1.Quantity(item.Quantity) + "x ",
        PrefixBold = true,
        Body = item.Name,
        BodyBold = true,
        Amount = amount,
        AmountBold = true,
        Struck = struck,
        ProductGap = true,
        ItemIndex = item.Index,
        ItemQuantity = item.Quantity,
    };

    // A part's prefix: its mark (when it has one), then its own quantity —
    // or no quantity when it matches the menu's. With neither, no prefix.
    private static TicketLineV1 PartLine(TicketItemV1 part, decimal? menuQuantity, string? amount, string? mark = null) => new(TicketLineKindV1.MenuPart)
    {
        IndentLevel = 1,
        Prefix = mark is null && part.Quantity == menuQuantity
            ? null
            : MarkPrefix(mark) + (part.Quantity == menuQuantity
                ? string.Empty
                : TicketTextV1.Quantity(part.Quantity) + "x "),
        PrefixBold = mark is not null,
        Body = part.Name,
        Amount = amount,
        ItemIndex = part.Index,
        ItemQuantity = part.Quantity,
    };

    private static TicketLineV1 AmountRow(string label, decimal amount) => new(TicketLineKindV1.AmountRow)
    {
        Body = label,
        Amount = TicketTextV1.Money(amount),
    };

    // One printed group: a head with its menu parts, or — for parts whose
    // menu header is not on the ticket — an orphan group whose Block holds
    // every part sharing that menu key.
    private sealed record ItemGroup(
        TicketItemV1 Head,
        List<TicketItemV1> Parts,
        bool OrphanPart,
        List<TicketItemV1>? Block = null);

    // Groups the items in order: a menu header collects the parts with its
    // key; parts without a header on the ticket form one orphan group per
    // key; every other item stands alone.
    private static List<ItemGroup> Group(IReadOnlyList<TicketItemV1> items)
    {
        // The menu keys that have a header item on this ticket.
        var headerKeys = items.Where(item => item.Menu?.IsHeader == true).Select(item => item.Menu!.Key).ToHashSet(StringComparer.Ordinal);
        var parts = new HashSet<string>(StringComparer.Ordinal);
        var orphans = new HashSet<string>(StringComparer.Ordinal);
        var groups = new List<ItemGroup>();
        foreach (var item in items)
        {
            var header = item.Menu;
            // A header key is taken only by its first header item. A later header with the same
            // key fails this Add and, unless its menu is also a part, falls through to stand
            // alone. So one menu's parts never print twice.
            if (header?.IsHeader == true && parts.Add(header.Key))
            {
                // The parts are collected from the whole list, including parts that come before
                // the header. A part whose key has a header never forms a group of its own (the
                // branch below skips it), so it prints only under that header.
                var related = items.Where(other => other.Menu is { IsPart: true } candidate && candidate.Key == header.Key).ToList();
                groups.Add(new ItemGroup(item, related, false));
            }
            else if (item.Menu is { IsPart: true } part)
            {
                // The first part of a headerless key opens one orphan group whose Block holds
                // every part with that key. Later parts with the same key fail orphans.Add and add
                // no group.
                if (!headerKeys.Contains(part.Key) && orphans.Add(part.Key))
                {
                    var related = items.Where(other => other.Menu is { IsPart: true } candidate && candidate.Key == part.Key).ToList();
                    groups.Add(new ItemGroup(item, new(), true, related));
                }
            }
            else
            {
                groups.Add(new ItemGroup(item, new(), false));
            }
        }

        return groups;
    }
}

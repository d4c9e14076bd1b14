/*
 * Builds printer byte streams for receipts, kitchen tickets, delivery slips, a test print, day
 * reports and pre-laid-out tickets. The text builders write ESC/POS commands and Windows-1254 text
 * directly and pad to fixed character counts. The raster builders instead compose marked-up lines
 * in a StringBuilder and hand them to RenderTextAsRaster, whose line sorting depends on exact
 * strings such as "Adisyon No:", "Toplam" and the ₺ sign, so the wording chosen here drives the
 * layout there. BuildDayReportRaster and BuildTicketRaster draw with GDI+ directly and share
 * PackRaster. Overloads that take an int id format it with the invariant culture and forward.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;

namespace DraviLin.Bridge.EscPos;

public static partial class EscPosBuilder
{
    /// <summary>
    /// Shared by the text notice, the raster notice and the day report footer.
    /// </summary>
    public const string NonFiscalNotice = "Bilgi fişidir, mali değeri yoktur.";

    /// <summary>
    /// The notice is 34 characters, so it stays whole at 42 columns but is split into two fixed
    /// lines at 32 or 38 columns.
    /// </summary>
    private static IEnumerable<string> NonFiscalNoticeLines(int width) =>
        NonFiscalNotice.Length <= width
            ? new[] { NonFiscalNotice }
            : new[] { "Bilgi fişidir,", "mali değeri yoktur." };

    /// <summary>
    /// Prints the given divider left-aligned, then the centred notice lines. It leaves centre
    /// alignment set, so callers must send AlignLeft (or AlignCenter for the record number)
    /// afterwards.
    /// </summary>
    private static void AddNonFiscalNotice(
        List<byte> buf,
        Encoding enc,
        string line,
        int width)
    {
        buf.AddRange(AlignLeft);
        buf.AddRange(enc.GetBytes(line));
        buf.AddRange(AlignCenter);
        foreach (string textLine in NonFiscalNoticeLines(width))
            buf.AddRange(enc.GetBytes(textLine + "\n"));
    }

    /// <summary>
    /// The raster form wraps the notice in CENTER markers, so RenderTextAsRaster centres it and
    /// wraps it by pixel width rather than by character count.
    /// </summary>
    private static void AppendRasterNonFiscalNotice(StringBuilder sbt, string line)
    {
        sbt.AppendLine(line);
        sbt.AppendLine($"{RasterCenterStart}{NonFiscalNotice}{RasterCenterEnd}");
    }

    /// <summary>
    /// Nothing is printed for a blank number. Otherwise the trimmed number is printed centred.
    /// </summary>
    private static void AddRecordNumber(List<byte> buf, Encoding enc, string? recordNumber)
    {
        if (string.IsNullOrWhiteSpace(recordNumber))
            return;
        buf.AddRange(AlignCenter);
        buf.AddRange(enc.GetBytes("Kayıt No: " + recordNumber.Trim() + "\n"));
    }
    /// <summary>
    /// Raster counterpart of AddRecordNumber, centred through the CENTER markers.
    /// </summary>
    private static void AppendRasterRecordNumber(StringBuilder sbt, string? recordNumber)
    {
        if (string.IsNullOrWhiteSpace(recordNumber))
            return;
        sbt.AppendLine(RasterCenterStart + "Kayıt No: " + recordNumber.Trim() + RasterCenterEnd);
    }

    /// <summary>
    /// Negative amounts are labelled "İade" and all others "Ödeme", with the method in parentheses
    /// when given. Callers print the absolute value, so the sign shows only in the label: (-20,
    /// "Nakit") prints as "İade (Nakit)" with 20.00.
    /// </summary>
    private static string PaymentLabel(decimal amount, string? method)
    {
        string prefix = amount < 0 ? "İade" : "Ödeme";
        return string.IsNullOrWhiteSpace(method) ? prefix : $"{prefix} ({method})";
    }

    /// <summary>
    /// The rate is formatted with tr-TR and up to two decimals: 18 gives "KDV %18" and 8.5 gives
    /// "KDV %8,5". On raster receipts the "KDV" text puts these lines in the totals branch.
    /// </summary>
    private static string VatLabel(decimal rate) =>
        $"KDV %{rate.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))}";

    /// <summary>
    /// Yields nothing for a null settlement. Otherwise "Ödenen" and "Kalan borç" are always
    /// yielded, even when zero.
    /// </summary>
    private static IEnumerable<(string Label, decimal Value)> SettlementLines(
        ReceiptSettlement? settlement)
    {
        if (settlement is null)
            yield break;
        yield return ("Ödenen", settlement.Paid);
        yield return ("Kalan borç", settlement.Due);
        // Cash tendered and change appear only when Change is greater than zero and CashTendered
        // has a value.
        if (settlement.Change is > 0 && settlement.CashTendered is { } cash)
        {
            yield return ("Alınan nakit", cash);
            yield return ("Para üstü", settlement.Change.Value);
        }
    }

    /// <summary>
    /// Settlement figures printed after the payments. Change and CashTendered are both needed for
    /// the cash lines.
    /// </summary>
    public sealed record ReceiptSettlement(
        decimal Paid,
        decimal Due,
        decimal? CashTendered,
        decimal? Change);

    /// <summary>
    /// One kitchen note. StrikeThrough wraps the note line in STRIKE markers on the raster ticket.
    /// </summary>
    public readonly record struct KitchenTicketNote(string Text, bool StrikeThrough);

    /// <summary>
    /// A kitchen item with a decimal quantity, formatted by FormatQuantity, and its note lines.
    /// </summary>
    public readonly record struct KitchenTicketItem(
        string Name,
        decimal Qty,
        IReadOnlyList<KitchenTicketNote> Notes);

    // Shared logo downloader: a single HttpClient with a bounded 10s timeout.
    private static readonly HttpClient _logoHttpClient = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        PooledConnectionIdleTimeout = TimeSpan.FromMinutes(1),
        MaxConnectionsPerServer = 10
    })
    { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes. It is checked against decoded data-URL bytes, the
    /// declared Content-Length and the streamed byte count.
    /// </summary>
    private const long MaxLogoDownloadBytes = 5 * 1024 * 1024; // 5 MB

    // Remote https logo URLs could otherwise reach a private host/cloud-metadata address; data:
    // logos carry no remote host.
    internal static bool IsAllowedLogoUrl(string url)
    {
        // Any data: URL passes here. RenderTextAsRaster decodes only those starting with
        // "data:image/"; other data URLs throw inside its try block and the print goes ahead
        // without a logo.
        if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return true;
        // Only absolute https URLs are accepted, and only when their host is not classed as
        // private or loopback.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            return false;
        if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
            return false;
        return !IsPrivateOrLoopbackHost(uri.Host);
    }

    /// <summary>
    /// "localhost" is rejected by name, and literal IP addresses are classified directly. Host
    /// names are resolved synchronously, and the host is rejected if any returned address is
    /// private or loopback.
    /// </summary>
    private static bool IsPrivateOrLoopbackHost(string host)
    {
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            return true;
        if (System.Net.IPAddress.TryParse(host, out var ip))
            return IsPrivateOrLoopback(ip);
        try
        {
            // A single private address among several results is enough for rejection, because Any
            // stops at the first match.
            return System.Net.Dns.GetHostAddresses(host).Any(IsPrivateOrLoopback);
        }
        catch
        {
            return true; // unresolvable/suspect host: fail closed
        }
    }

    /// <summary>
    /// Classifies loopback, private, link-local and unspecified-style addresses. Any address family
    /// other than IPv4 and IPv6 is also treated as blocked.
    /// </summary>
    private static bool IsPrivateOrLoopback(System.Net.IPAddress ip)
    {
        if (System.Net.IPAddress.IsLoopback(ip))
            return true;
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();
        var b = ip.GetAddressBytes();
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254) // link-local / cloud metadata
                || b[0] == 0;
        // For IPv6: link-local, site-local, and unique-local addresses whose first byte is 0xfc or
        // 0xfd. IPv6 loopback was already caught by IsLoopback.
        return ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6
            || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || b[0] == 0xfc || b[0] == 0xfd;
    }

    /// <summary>
    /// Sent first by every text builder, and written by PackRaster at the start of every raster
    /// stream.
    /// </summary>
    private static readonly byte[] Init = { 0x1B, 0x40 };
    /// <summary>
    /// Text builders append this after their trailing feeds. PackRaster writes the same bytes
    /// inline.
    /// </summary>
    private static readonly byte[] Cut = { 0x1D, 0x56, 0x00 };
    /// <summary>
    /// Both selections follow Init in each text builder, code page first. The text is encoded with
    /// Windows-1254, so these commands and that encoding change together.
    /// </summary>
    private static readonly byte[] CharsetTurkish = { 0x1B, 0x74, 0x2D };
    private static readonly byte[] CodePageTurkish = { 0x1B, 0x52, 0x06 };

    /// <summary>
    /// Alignment stays in effect until it is changed, which is why builders reset to left before
    /// body text and before the final feeds.
    /// </summary>
    private static readonly byte[] AlignLeft = { 0x1B, 0x61, 0x00 };
    private static readonly byte[] AlignCenter = { 0x1B, 0x61, 0x01 };
    private static readonly byte[] AlignRight = { 0x1B, 0x61, 0x02 };

    /// <summary>
    /// Every DoubleOn is followed by DoubleOff after its line. AddAmountLine halves the column
    /// count while double size is on.
    /// </summary>
    private static readonly byte[] DoubleOn = { 0x1D, 0x21, 0x11 };
    private static readonly byte[] DoubleOff = { 0x1D, 0x21, 0x00 };

    /// <summary>
    /// Markers recognised by RenderTextAsRaster. Changing them here changes them for both the
    /// builders and the renderer.
    /// </summary>
    private const string RasterCenterStart = "[CENTER]";
    private const string RasterCenterEnd = "[/CENTER]";

    /// <summary>
    /// Ascent-to-em ratio used in BuildTicketRaster to turn a baseline y into the top y that GDI+
    /// draws from.
    /// </summary>
    private const float TicketArialAscent = 0.90527344f;
    /// <summary>
    /// Pixels a ticket text may overflow its width before it is squeezed, and the extra columns
    /// that RequireTicketTextInk searches for ink.
    /// </summary>
    private const int TicketCompressionTolerance = 2;

    /// <summary>
    /// Fixed sample content with the current local time. The divider is 42 dashes on 80 mm paper
    /// and 32 on any other width, including 72 mm.
    /// </summary>
    public static byte[] BuildTestReceipt(string businessName = "DraviLin", int paperWidth = 58)
    {
        Encoding enc = Encoding.GetEncoding(1254);
        List<byte> buf = new();
        buf.AddRange(Init);
        buf.AddRange(CodePageTurkish);
        buf.AddRange(CharsetTurkish);
        buf.AddRange(AlignCenter);
        buf.AddRange(enc.GetBytes(businessName + "\n"));
        buf.AddRange(enc.GetBytes("TEST BASKI\n"));
        buf.AddRange(AlignLeft);
        buf.AddRange(enc.GetBytes(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n"));
        // Same divider width rule as the other text builders.
        buf.AddRange(enc.GetBytes(new string('-', paperWidth == 80 ? 42 : 32) + "\n"));
        buf.AddRange(enc.GetBytes("1x Çay           20,00\n"));
        buf.AddRange(enc.GetBytes("1x Türk Kahvesi  45,00\n"));
        buf.AddRange(enc.GetBytes(new string('-', paperWidth == 80 ? 42 : 32) + "\n"));
        buf.AddRange(AlignRight);
        buf.AddRange(enc.GetBytes("TOPLAM: 65,00\n"));
        buf.AddRange(AlignCenter);
        buf.AddRange(enc.GetBytes("Teşekkürler\n\n\n"));
        buf.AddRange(Cut);
        return buf.ToArray();
    }

    /// <param name="headerText">Mutfak fişinin başlığı (ortalanmış basılır).</param>
    /// <param name="footerText">Mutfak fişinin alt notu.</param>
    /// <param name="fontScale">1'den büyükse başlık çift boyutta basılır.</param>
    public static byte[] BuildKitchenTicket(int orderId, IEnumerable<(string Name, int Qty, string Notes)> items,
        string? headerText, string? footerText, int fontScale = 1, int paperWidth = 58,
        string? salonNo = null, string? tableNo = null, DateTime? printDateTime = null, string? waiterName = null)
        => BuildKitchenTicket(orderId.ToString(System.Globalization.CultureInfo.InvariantCulture), items, headerText, footerText, fontScale, paperWidth, salonNo, tableNo, printDateTime, waiterName);

    /// <param name="headerText">Mutfak fişinin başlığı (ortalanmış basılır).</param>
    /// <param name="footerText">Mutfak fişinin alt notu.</param>
    /// <param name="fontScale">1'den büyükse başlık çift boyutta basılır.</param>
    public static byte[] BuildKitchenTicket(string displayOrderNumber, IEnumerable<(string Name, int Qty, string Notes)> items,
        string? headerText, string? footerText, int fontScale = 1, int paperWidth = 58,
        string? salonNo = null, string? tableNo = null, DateTime? printDateTime = null, string? waiterName = null)
    {
        // The kitchen ticket uses Windows-1254, like BuildReceipt, matching the printer code page
        // commands both send.
        Encoding enc = Encoding.GetEncoding(1254);
        // Same 42-or-32 column rule as BuildReceipt, so 72 mm paper gets 32.
        string div = new string('-', paperWidth == 80 ? 42 : 32) + "\n";
        List<byte> buf = new();
        buf.AddRange(Init);
        buf.AddRange(CodePageTurkish);
        buf.AddRange(CharsetTurkish);

        // fontScale is used only here: any value above 1 prints the header at double size.
        if (!string.IsNullOrWhiteSpace(headerText))
        {
            buf.AddRange(AlignCenter);
            if (fontScale > 1) buf.AddRange(DoubleOn);
            buf.AddRange(enc.GetBytes(headerText + "\n"));
            if (fontScale > 1) buf.AddRange(DoubleOff);
        }

        // Salon and table are joined with a space, or either is used alone, and printed at double
        // size between dividers. Alignment is reset to left afterwards.
        if (!string.IsNullOrWhiteSpace(tableNo) || !string.IsNullOrWhiteSpace(salonNo))
        {
            string tableDisplay = "";
            if (!string.IsNullOrWhiteSpace(salonNo) && !string.IsNullOrWhiteSpace(tableNo)) tableDisplay = $"{salonNo} {tableNo}";
            else if (!string.IsNullOrWhiteSpace(tableNo)) tableDisplay = tableNo!;
            else if (!string.IsNullOrWhiteSpace(salonNo)) tableDisplay = salonNo!;
            
            buf.AddRange(enc.GetBytes(div));
            buf.AddRange(AlignCenter);
            buf.AddRange(DoubleOn);
            buf.AddRange(enc.GetBytes(tableDisplay + "\n"));
            buf.AddRange(DoubleOff);
            buf.AddRange(AlignLeft);
            buf.AddRange(enc.GetBytes(div));
        }

        buf.AddRange(AlignLeft);
        buf.AddRange(enc.GetBytes("Sipariş: #" + displayOrderNumber + "\n"));
        // An explicit print time is used when given, otherwise local now.
        buf.AddRange(enc.GetBytes((printDateTime ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss") + "\n"));
        if (!string.IsNullOrWhiteSpace(waiterName))
            buf.AddRange(enc.GetBytes("Garson: " + waiterName + "\n"));
        buf.AddRange(enc.GetBytes(div));

        foreach (var (name, qty, notes) in items)
        {
            // Quantity and name go on one line with no wrapping or padding.
            buf.AddRange(enc.GetBytes($"{qty}x {name}\n"));
            if (!string.IsNullOrWhiteSpace(notes))
                // Notlar "," veya ";" ile ayrılmıştır; her biri kendi satırına eklenir.
                foreach (var note in notes.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    buf.AddRange(enc.GetBytes("  -> " + note.Trim() + "\n"));
        }

        buf.AddRange(enc.GetBytes(div));
        if (!string.IsNullOrWhiteSpace(footerText))
        {
            buf.AddRange(AlignCenter);
            buf.AddRange(enc.GetBytes(footerText + "\n"));
        }
        // Left alignment is restored before the two feeds and the cut.
        buf.AddRange(AlignLeft);
        buf.AddRange(enc.GetBytes("\n\n"));
        buf.AddRange(Cut);
        return buf.ToArray();
    }

    /// <summary>
    /// Kağıt genişliğine göre karakter genişliğini hesaplar (yaklaşık olarak).
    /// 58mm → 32 karakter, 72mm → 38 karakter, 80mm → 42 karakter
    /// </summary>
    private static int GetCharacterWidthForPaper(int paperWidth) => paperWidth switch
    {
        72 => 38,
        58 => 32,
        80 => 42,
        _ => paperWidth >= 75 ? 42 : paperWidth >= 70 ? 38 : 32
    };

    /// <summary>
    /// Whole quantities print with no decimals in the invariant culture, so 2 and 2.0 both print as
    /// "2". Fractional ones use tr-TR with up to two decimals, so 1.5 prints as "1,5" and 0.333 as
    /// "0,33".
    /// </summary>
    private static string FormatQuantity(decimal quantity)
    {
        return decimal.Truncate(quantity) == quantity
            ? quantity.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            : quantity.ToString("0.##", new System.Globalization.CultureInfo("tr-TR"));
    }

    /// <summary>
    /// Mutfak fişini rich metin olarak hazırlayıp raster basar. Desteklenen biçimler:
    /// [CANCEL]Metin[/CANCEL] -> büyük fontla ortalanmış başlık
    /// [STRIKE]Metin[/STRIKE] -> üstü çizili satır
    /// [CENTER]Metin[/CENTER] -> ortalanmış satır
    /// </summary>
    /// <param name="headerText">Mutfak fişinin başlığı (büyük fontla basılır).</param>
    /// <param name="footerText">Mutfak fişinin alt notu.</param>
    /// <param name="fontScale">Font scale (1-5); büyük değerler → büyük font</param>
    /// <param name="leftMarginChars">Raster çizimde kullanılmaz.</param>
    /// <param name="fontFamily">Özel font ailesi (body fontu); null ise resim için standart font kullanılır</param>
    /// <param name="allTextBold">Tüm metinleri kalın yap</param>
    /// <param name="logoUrl">Logo resim URL'i (https:// veya data:image/...); null ise gösterilmiyor</param>
    public static byte[] BuildKitchenTicketRaster(
        int orderId,
        IEnumerable<(string Name, decimal Qty, string? Notes)> items,
        string? headerText,
        string? footerText,
        int fontScale = 1,
        int paperWidth = 58,
        string? salonNo = null,
        string? tableNo = null,
        DateTime? printDateTime = null,
        string? waiterName = null,
        int leftMarginChars = 0,
        string? fontFamily = null,
        bool allTextBold = false,
        string? logoUrl = null,
        bool isCancellation = false,
        string? cancellationTitle = null)
        => BuildKitchenTicketRaster(
            orderId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            items,
            headerText,
            footerText,
            fontScale,
            paperWidth,
            salonNo,
            tableNo,
            printDateTime,
            waiterName,
            leftMarginChars,
            fontFamily,
            allTextBold,
            logoUrl,
            isCancellation,
            cancellationTitle);

    /// <summary>
    /// Converts tuple items to KitchenTicketItem by splitting each Notes string on ',' or ';', with
    /// no note struck through. It passes no cancellation note.
    /// </summary>
    public static byte[] BuildKitchenTicketRaster(
        string displayOrderNumber,
        IEnumerable<(string Name, decimal Qty, string? Notes)> items,
        string? headerText,
        string? footerText,
        int fontScale = 1,
        int paperWidth = 58,
        string? salonNo = null,
        string? tableNo = null,
        DateTime? printDateTime = null,
        string? waiterName = null,
        int leftMarginChars = 0,
        string? fontFamily = null,
        bool allTextBold = false,
        string? logoUrl = null,
        bool isCancellation = false,
        string? cancellationTitle = null)
        => BuildKitchenTicketRaster(
            displayOrderNumber,
            items.Select(item => new KitchenTicketItem(
                item.Name,
                item.Qty,
                SplitKitchenNotes(item.Notes, strikeThrough: false).ToList())),
            headerText,
            footerText,
            fontScale,
            paperWidth,
            salonNo,
            tableNo,
            printDateTime,
            waiterName,
            leftMarginChars,
            fontFamily,
            allTextBold,
            logoUrl,
            isCancellation,
            cancellationTitle,
            cancellationNote: null);

    /// <summary>
    /// Int-id overload for items already built as KitchenTicketItem. It passes no order note.
    /// </summary>
    public static byte[] BuildKitchenTicketRaster(
        int orderId,
        IEnumerable<KitchenTicketItem> items,
        string? headerText,
        string? footerText,
        int fontScale = 1,
        int paperWidth = 58,
        string? salonNo = null,
        string? tableNo = null,
        DateTime? printDateTime = null,
        string? waiterName = null,
        int leftMarginChars = 0,
        string? fontFamily = null,
        bool allTextBold = false,
        string? logoUrl = null,
        bool isCancellation = false,
        string? cancellationTitle = null,
        string? cancellationNote = null,
        string? changeTitle = null)
        => BuildKitchenTicketRaster(
            orderId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            items,
            headerText,
            footerText,
            fontScale,
            paperWidth,
            salonNo,
            tableNo,
            printDateTime,
            waiterName,
            leftMarginChars,
            fontFamily,
            allTextBold,
            logoUrl,
            isCancellation,
            cancellationTitle,
            cancellationNote,
            changeTitle,
            orderNote: null);

    /// <summary>
    /// Builds the ticket as marked-up lines and renders them as a raster. Order: header, then an
    /// optional CANCEL title, table block, date, order number, waiter, '=' rule, order note,
    /// "ÜRÜN", items with their notes, cancellation note, closing rule, footer and two blank lines.
    /// isCancellation takes precedence over changeTitle for the title.
    /// </summary>
    public static byte[] BuildKitchenTicketRaster(
        string displayOrderNumber,
        IEnumerable<KitchenTicketItem> items,
        string? headerText,
        string? footerText,
        int fontScale = 1,
        int paperWidth = 58,
        string? salonNo = null,
        string? tableNo = null,
        DateTime? printDateTime = null,
        string? waiterName = null,
        int leftMarginChars = 0,
        string? fontFamily = null,
        bool allTextBold = false,
        string? logoUrl = null,
        bool isCancellation = false,
        string? cancellationTitle = null,
        string? cancellationNote = null,
        string? changeTitle = null,
        string? orderNote = null)
    {
        // Character width sets the divider length: 32, 38 or 42 for 58, 72 and 80 mm paper.
        int width = GetCharacterWidthForPaper(paperWidth);
        string div = new string('-', width);
        string strong = new string('=', width);

        var sbt = new StringBuilder();
        // The header is a plain first line, so RenderTextAsRaster draws it as the large centred
        // header unless it contains a colon, "Adisyon", "Fiş" or "Sipariş". Without a header, the
        // date line is the first candidate; its colon clears the flag without making it a header.
        if (!string.IsNullOrWhiteSpace(headerText))
        {
            sbt.AppendLine(headerText);
            sbt.AppendLine();
        }
        // A blank cancellation title falls back to "IPTAL". Both title forms use the CANCEL
        // marker, which draws them large and centred.
        if (isCancellation)
        {
            sbt.AppendLine("[CANCEL]" + (string.IsNullOrWhiteSpace(cancellationTitle) ? "IPTAL" : cancellationTitle.Trim()) + "[/CANCEL]");
            sbt.AppendLine();
        }
        else if (!string.IsNullOrWhiteSpace(changeTitle))
        {
            sbt.AppendLine("[CANCEL]" + changeTitle.Trim() + "[/CANCEL]");
            sbt.AppendLine();
        }

        // The TABLE marker centres the salon and table text in the header font between two
        // dividers.
        if (!string.IsNullOrWhiteSpace(tableNo) || !string.IsNullOrWhiteSpace(salonNo))
        {
            string tableDisplay = "";
            if (!string.IsNullOrWhiteSpace(salonNo) && !string.IsNullOrWhiteSpace(tableNo)) tableDisplay = $"{salonNo} {tableNo}";
            else if (!string.IsNullOrWhiteSpace(tableNo)) tableDisplay = tableNo!;
            else if (!string.IsNullOrWhiteSpace(salonNo)) tableDisplay = salonNo!;
            
            sbt.AppendLine(div);
            sbt.AppendLine($"[TABLE]{tableDisplay}[/TABLE]");
            sbt.AppendLine(div);
        }

        DateTime printTime = printDateTime ?? DateTime.Now;
        var tr = new System.Globalization.CultureInfo("tr-TR");
        // Day, full month name, year, full weekday name and time, with tr-TR names.
        string dateStr = printTime.ToString("dd MMMM yyyy dddd HH:mm", tr);

        sbt.AppendLine(dateStr);
        sbt.AppendLine(div);
        sbt.AppendLine($"Sipariş No: {displayOrderNumber}");
        if (!string.IsNullOrWhiteSpace(waiterName))
            sbt.AppendLine($"Garson: {waiterName}");
        // The '=' rule becomes a 4 px separator in the raster.
        sbt.AppendLine(strong);

        // Sipariş notu (sipariş başlığında girilen açıklama) — yalnızca mutfak/hazırlık fişinde.
        // İptal fişinde (isCancellation true) bu blok basılmaz.
        if (!isCancellation && !string.IsNullOrWhiteSpace(orderNote))
        {
            sbt.AppendLine("SİPARİŞ NOTU:");
            // The order note is split on " · ", with empty pieces dropped and each piece trimmed.
            // Each piece goes on its own two-space-indented line, and the indentation is kept when
            // wrapping.
            foreach (var segment in orderNote.Split(" · ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                sbt.AppendLine($"  {segment}");
            }
            sbt.AppendLine(div);
        }

        sbt.AppendLine("ÜRÜN");
        sbt.AppendLine(div);

        // Items are materialised once before the loop.
        var itemList = items.ToList();
        for (int i = 0; i < itemList.Count; i++)
        {
            var (name, qty, notes) = itemList[i];
            string itemLine = FormatQuantity(qty) + "x " + name;
            // On a cancellation ticket every item line is struck through.
            sbt.AppendLine(isCancellation ? "[STRIKE]" + itemLine + "[/STRIKE]" : itemLine);

            foreach (var note in notes)
            {
                // The "  -> " indentation keeps note lines out of the currency layout, and
                // WrapRasterText repeats it on wrapped lines.
                string noteLine = "  -> " + note.Text.Trim();
                sbt.AppendLine(note.StrikeThrough ? "[STRIKE]" + noteLine + "[/STRIKE]" : noteLine);
            }
        }

        // The cancellation note is printed only on cancellation tickets.
        if (isCancellation && !string.IsNullOrWhiteSpace(cancellationNote))
        {
            sbt.AppendLine(div);
            sbt.AppendLine($"İptal Notu: {cancellationNote.Trim()}");
        }
        // Closing rule before the footer.
        sbt.AppendLine(strong);

        if (!string.IsNullOrWhiteSpace(footerText))
        {
            sbt.AppendLine(footerText);
        }

        // Two empty lines add two rows of blank paper before the bitmap ends.
        sbt.AppendLine();
        sbt.AppendLine();

        // Rendering is synchronous, including any logo download.
        return RenderTextAsRaster(sbt.ToString(), paperWidth, fontScale, leftMarginChars, fontFamily, allTextBold, logoUrl);
    }

    /// <summary>
    /// Splits on ',' or ';', trims each piece and drops pieces left empty. Each note gets the same
    /// strike flag. Null or blank input yields nothing.
    /// </summary>
    private static IEnumerable<KitchenTicketNote> SplitKitchenNotes(string? notes, bool strikeThrough)
    {
        if (string.IsNullOrWhiteSpace(notes))
            yield break;

        var parts = notes.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var text = part.Trim();
            if (text.Length > 0)
                yield return new KitchenTicketNote(text, strikeThrough);
        }
    }

    /// <param name="headerText">Fişin üstünde ortalanmış, çift boyutta yazılacak metin.</param>
    /// <param name="footerText">Fişin altında ortalanmış yazılacak teşekkür metni.</param>
    /// <param name="fontScale">ESC/POS bu parametreyi tüketmez.</param>
    public static byte[] BuildReceipt(
        int orderId,
        IEnumerable<(string Name, int Qty, decimal UnitPrice)> items,
        (decimal Total, decimal Discount, decimal Final) totals,
        IEnumerable<(decimal Amount, string? Method)> payments,
        string? headerText,
        string? footerText,
        int fontScale = 1,
        int paperWidth = 58,
        string footerText2 = null,
        bool showVat = false,
        int? sequentialNo = null,
        decimal vatAmount = 0m,
        DateTime? printDateTime = null,
        string? waiterName = null,
        string? orderChannel = null,
        string? tableNo = null,
        string? salonNo = null,
        ReceiptSettlement? settlement = null,
        string finalLabel = "Toplam")
        => BuildReceipt(
            orderId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            items,
            totals,
            payments,
            headerText,
            footerText,
            fontScale,
            paperWidth,
            footerText2,
            showVat,
            sequentialNo,
            vatAmount,
            printDateTime,
            waiterName,
            orderChannel,
            tableNo,
            salonNo,
            settlement,
            finalLabel);

    /// <summary>
    /// Text receipt. Order: double-size header, centred date, "Adisyon No", optional "Fiş No", area
    /// and table, waiter and channel, '=' rule, item rows, totals block, payments, settlement,
    /// footer, non-fiscal notice, record number, five feeds, cut.
    /// </summary>
    public static byte[] BuildReceipt(
        string displayOrderNumber,
        IEnumerable<(string Name, int Qty, decimal UnitPrice)> items,
        (decimal Total, decimal Discount, decimal Final) totals,
        IEnumerable<(decimal Amount, string? Method)> payments,
        string? headerText,
        string? footerText,
        int fontScale = 1,
        int paperWidth = 58,
        string footerText2 = null,
        bool showVat = false,
        int? sequentialNo = null,
        decimal vatAmount = 0m,
        DateTime? printDateTime = null,
        string? waiterName = null,
        string? orderChannel = null,
        string? tableNo = null,
        string? salonNo = null,
        ReceiptSettlement? settlement = null,
        string finalLabel = "Toplam",
        IReadOnlyList<(decimal Rate, decimal Amount)>? vatLines = null,
        string? recordNumber = null)
    {
        // Code page 1254 is selected here, like the other ESC/POS builders; changing it changes
        // how Turkish letters are encoded.
        Encoding enc = Encoding.GetEncoding(1254);
        // Only 80 mm paper gets 42 columns here; every other width, including 72 mm, gets 32,
        // unlike the raster builders.
        int width = paperWidth == 80 ? 42 : 32;
        string div = new string('-', width) + "\n";
        string strong = new string('=', width) + "\n";
        List<byte> buf = new();
        buf.AddRange(Init);
        buf.AddRange(CodePageTurkish);
        buf.AddRange(CharsetTurkish);

        // The header is always double size here, whatever fontScale is.
        if (!string.IsNullOrWhiteSpace(headerText))
        {
            buf.AddRange(AlignCenter);
            buf.AddRange(DoubleOn);
            buf.AddRange(enc.GetBytes(headerText + "\n"));
            buf.AddRange(DoubleOff);
            buf.AddRange(enc.GetBytes("\n"));
        }

        buf.AddRange(AlignCenter);
        buf.AddRange(enc.GetBytes((printDateTime ?? DateTime.Now).ToString("dd.MM.yyyy HH:mm:ss") + "\n"));
        buf.AddRange(AlignCenter);
        buf.AddRange(enc.GetBytes("Adisyon No: " + displayOrderNumber + "\n"));
        if (sequentialNo.HasValue)
            buf.AddRange(enc.GetBytes($"Fiş No: {sequentialNo.Value}\n"));

        // Prints "Alan: x  Masa: y", with two spaces between the parts when both are given.
        if (!string.IsNullOrWhiteSpace(tableNo) || !string.IsNullOrWhiteSpace(salonNo))
        {
            buf.AddRange(AlignLeft);
            string tableSalon = "";
            if (!string.IsNullOrWhiteSpace(salonNo))
                tableSalon += "Alan: " + salonNo;
            if (!string.IsNullOrWhiteSpace(tableNo))
            {
                if (tableSalon.Length > 0) tableSalon += "  ";
                tableSalon += "Masa: " + tableNo;
            }
            if (tableSalon.Length > 0)
                buf.AddRange(enc.GetBytes(tableSalon + "\n"));
        }

        if (!string.IsNullOrWhiteSpace(waiterName) || !string.IsNullOrWhiteSpace(orderChannel))
        {
            buf.AddRange(AlignLeft);
            if (!string.IsNullOrWhiteSpace(waiterName))
                buf.AddRange(enc.GetBytes("Garson: " + waiterName + "\n"));
            if (!string.IsNullOrWhiteSpace(orderChannel))
            {
                // Exactly "Gel Al", "Paket Servis" or "Masa Servisi" (case-sensitive) is labelled
                // "Sipariş Türü"; any other value is labelled "Sipariş Kanalı".
                string lbl = orderChannel == "Gel Al" || orderChannel == "Paket Servis" || orderChannel == "Masa Servisi" ? "Sipariş Türü" : "Sipariş Kanalı";
                buf.AddRange(enc.GetBytes(lbl + ": " + orderChannel + "\n"));
            }
        }

        buf.AddRange(AlignLeft);
        buf.AddRange(enc.GetBytes(strong));

        // Only the first line of a multi-line name shares the row with the line total. Later lines
        // print on their own. Padding is width − name − amount, at least one space, and nothing is
        // cut: at 32 columns, "2x Çay" (6) with "40.00" (5) gets 21 spaces.
        foreach (var (name, qty, unit) in items)
        {
            string[] lines = name.Split('\n');
            string firstLineItemName = $"{qty}x {lines[0]}";
            // ToString("0.00") uses the current culture's decimal separator.
            string lineTotalStr = (unit * qty).ToString("0.00");
            int maxFirstNameLen = width - firstLineItemName.Length - lineTotalStr.Length;
            int spaces = Math.Max(1, maxFirstNameLen);

            buf.AddRange(enc.GetBytes(firstLineItemName + new string(' ', spaces) + lineTotalStr + "\n"));

            for (int i = 1; i < lines.Length; i++)
            {
                buf.AddRange(enc.GetBytes(lines[i] + "\n"));
            }
        }

        buf.AddRange(enc.GetBytes(div));
        AddAmountLine("Tutar", totals.Total, false, enc, buf, width);
        // Per-rate VAT lines need showVat, a positive vatAmount and a non-empty vatLines. Without
        // vatLines a single "KDV" line prints, and a zero vatAmount suppresses both.
        if (showVat && vatAmount > 0m && vatLines is { Count: > 0 })
        {
            foreach (var line in vatLines)
                AddAmountLine(VatLabel(line.Rate), line.Amount, false, enc, buf, width);
        }
        else if (showVat && vatAmount > 0m)
            AddAmountLine("KDV", vatAmount, false, enc, buf, width);
        // The discount is printed only when non-zero, with its sign as given.
        if (totals.Discount != 0) AddAmountLine("İndirim", totals.Discount, false, enc, buf, width);
        // The final line is the only bold (double-size) amount line.
        AddAmountLine(finalLabel, totals.Final, true, enc, buf, width);
        buf.AddRange(enc.GetBytes(div));

        // Payments print their absolute amount, with İade or Ödeme in the label.
        foreach (var (amount, method) in payments)
            AddAmountLine(PaymentLabel(amount, method), Math.Abs(amount), false, enc, buf, width);
        // Settlement lines come after all payments.
        foreach (var line in SettlementLines(settlement))
            AddAmountLine(line.Label, line.Value, false, enc, buf, width);

        // The footer block and its '=' rule print only when either footer text is present. The
        // first footer is double size.
        if (!string.IsNullOrWhiteSpace(footerText) || !string.IsNullOrWhiteSpace(footerText2))
        {
            buf.AddRange(enc.GetBytes(strong));
            buf.AddRange(AlignCenter);
            if (!string.IsNullOrWhiteSpace(footerText))
            {
                buf.AddRange(DoubleOn);
                buf.AddRange(enc.GetBytes(footerText + "\n"));
                buf.AddRange(DoubleOff);
            }
            if (!string.IsNullOrWhiteSpace(footerText2))
            {
                buf.AddRange(enc.GetBytes(footerText2 + "\n"));
            }
        }

        // The divider goes just above the centred notice.
        AddNonFiscalNotice(buf, enc, div, width);
        AddRecordNumber(buf, enc, recordNumber);

        buf.AddRange(AlignLeft);
        // Five feeds before the cut.
        buf.AddRange(enc.GetBytes("\n\n\n\n\n"));
        buf.AddRange(Cut);
        return buf.ToArray();
    }

    /// <summary>
    /// Right-aligns the amount within the character width, e.g. "Tutar" with "65.00" at 32 columns
    /// gets 22 spaces. With bold set it uses double size, so the padding is computed for half the
    /// width.
    /// </summary>
    private static void AddAmountLine(string label, decimal value, bool bold, Encoding enc, List<byte> buf, int width)
    {
        string amount = value.ToString("0.00");
        // Example: the bold "Toplam" with "65.00" at 32 columns gets 16 − 6 − 5 = 5 spaces.
        int spaces = Math.Max(1, (bold ? width / 2 : width) - label.Length - amount.Length);
        if (bold) buf.AddRange(DoubleOn);
        buf.AddRange(enc.GetBytes(label + new string(' ', spaces) + amount + "\n"));
        if (bold) buf.AddRange(DoubleOff);
    }

    /// <summary>
    /// Formats the id with the invariant culture and forwards with no record number.
    /// </summary>
    public static byte[] BuildDeliverySlip(int orderId, (string Name, string Phone, string Address) customer,
        IEnumerable<(string Name, int Qty)> items,
        string? headerText, string? footerText, int fontScale = 1, int paperWidth = 58)
        => BuildDeliverySlip(orderId.ToString(System.Globalization.CultureInfo.InvariantCulture), customer, items, headerText, footerText, fontScale, paperWidth);

    /// <summary>
    /// Text delivery slip: customer details and item quantities, with no prices.
    /// </summary>
    public static byte[] BuildDeliverySlip(
        string displayOrderNumber,
        (string Name, string Phone, string Address) customer,
        IEnumerable<(string Name, int Qty)> items,
        string? headerText,
        string? footerText,
        int fontScale = 1,
        int paperWidth = 58,
        string? recordNumber = null)
    {
        // Uses Windows-1254 like the kitchen ticket and the receipt.
        Encoding enc = Encoding.GetEncoding(1254);
        // Same 42-or-32 column rule as BuildReceipt.
        int width = paperWidth == 80 ? 42 : 32;
        string div = new string('-', width) + "\n";
        List<byte> buf = new();
        buf.AddRange(Init);
        buf.AddRange(CodePageTurkish);
        buf.AddRange(CharsetTurkish);

        if (!string.IsNullOrWhiteSpace(headerText))
        {
            buf.AddRange(AlignCenter);
            if (fontScale > 1) buf.AddRange(DoubleOn);
            buf.AddRange(enc.GetBytes(headerText + "\n"));
            if (fontScale > 1) buf.AddRange(DoubleOff);
        }

        buf.AddRange(AlignLeft);
        // Each customer field is skipped when blank.
        buf.AddRange(enc.GetBytes("Teslimat #" + displayOrderNumber + "\n"));
        if (!string.IsNullOrWhiteSpace(customer.Name))
            buf.AddRange(enc.GetBytes("Müşteri: " + customer.Name + "\n"));
        if (!string.IsNullOrWhiteSpace(customer.Phone))
            buf.AddRange(enc.GetBytes("Tel: " + customer.Phone + "\n"));
        if (!string.IsNullOrWhiteSpace(customer.Address))
            buf.AddRange(enc.GetBytes("Adres: " + customer.Address + "\n"));
        buf.AddRange(enc.GetBytes(div));

        foreach (var (name, qty) in items)
            buf.AddRange(enc.GetBytes($"{qty}x {name}\n"));

        buf.AddRange(enc.GetBytes(div));
        if (!string.IsNullOrWhiteSpace(footerText))
        {
            buf.AddRange(AlignCenter);
            buf.AddRange(enc.GetBytes(footerText + "\n"));
        }
        // The notice is followed by the optional record number, then alignment is reset for the
        // feeds.
        AddNonFiscalNotice(buf, enc, div, width);
        AddRecordNumber(buf, enc, recordNumber);
        buf.AddRange(AlignLeft);
        buf.AddRange(enc.GetBytes("\n\n"));
        buf.AddRange(Cut);
        return buf.ToArray();
    }

    /// <summary>
    /// Teslimat fişini rich metin (raster) olarak hazırlar.
    /// [CENTER]Metin[/CENTER] → ortalanmış satır
    /// </summary>
    public static byte[] BuildDeliverySlipRaster(
        int orderId,
        (string Name, string Phone, string Address) customer,
        IEnumerable<(string Name, int Qty, decimal UnitPrice)> items,
        string? headerText,
        string? footerText,
        int fontScale = 1,
        int paperWidth = 58,
        DateTime? printDateTime = null,
        decimal deliveryFee = 0m,
        decimal total = 0m,
        int leftMarginChars = 0,
        string? fontFamily = null,
        bool allTextBold = false,
        string? logoUrl = null)
        => BuildDeliverySlipRaster(
            orderId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            customer,
            items,
            headerText,
            footerText,
            fontScale,
            paperWidth,
            printDateTime,
            deliveryFee,
            total,
            leftMarginChars,
            fontFamily,
            allTextBold,
            logoUrl,
            omitTitleRule: false,
            recordNumber: null);

    /// <summary>
    /// Raster delivery slip. Item, fee and total lines carry a ₺ amount so that RenderTextAsRaster
    /// sets the amount flush right.
    /// </summary>
    public static byte[] BuildDeliverySlipRaster(
        string displayOrderNumber,
        (string Name, string Phone, string Address) customer,
        IEnumerable<(string Name, int Qty, decimal UnitPrice)> items,
        string? headerText,
        string? footerText,
        int fontScale = 1,
        int paperWidth = 58,
        DateTime? printDateTime = null,
        decimal deliveryFee = 0m,
        decimal total = 0m,
        int leftMarginChars = 0,
        string? fontFamily = null,
        bool allTextBold = false,
        string? logoUrl = null,
        bool omitTitleRule = false,
        string? recordNumber = null)
    {
        // The character width here only pads lines and wraps the address. The renderer re-wraps by
        // pixels.
        int width = GetCharacterWidthForPaper(paperWidth);
        string div = new string('-', width);
        string strong = new string('=', width);
        var sbt = new StringBuilder();
        // With header text present, the header becomes the large centred line and "TESLİMAT FİŞİ"
        // prints plain.
        if (!string.IsNullOrWhiteSpace(headerText))
        {
            sbt.AppendLine(headerText);
            sbt.AppendLine();
        }
        var tr = new System.Globalization.CultureInfo("tr-TR");
        string dateStr = (printDateTime ?? DateTime.Now).ToString("dd MMMM yyyy dddd HH:mm", tr);
        // Without header text this is the first header candidate. It contains no colon and, being
        // upper case, no "Fiş" or "Sipariş", so it is drawn as the large centred header.
        sbt.AppendLine("TESLİMAT FİŞİ");
        // omitTitleRule drops only the divider under the title.
        if (!omitTitleRule) sbt.AppendLine(div);
        sbt.AppendLine(dateStr);
        sbt.AppendLine($"Sipariş No: #{displayOrderNumber}");
        sbt.AppendLine(strong);
        if (!string.IsNullOrWhiteSpace(customer.Name))
            sbt.AppendLine($"Müşteri: {customer.Name}");
        if (!string.IsNullOrWhiteSpace(customer.Phone))
            sbt.AppendLine($"Telefon: {customer.Phone}");
        if (!string.IsNullOrWhiteSpace(customer.Address))
        {
            sbt.AppendLine("Adres:");
            // Splitting on single spaces keeps empty entries, so doubled spaces add empty words.
            var words = customer.Address.Split(' ');
            var line = new StringBuilder(width);
            foreach (var word in words)
            {
                // Wraps by character count, counting one separating space per word. The pixel wrap
                // in the renderer may split a line further.
                if (line.Length + word.Length + 1 > width)
                {
                    sbt.AppendLine(line.ToString());
                    line.Clear().Append(word);
                }
                else
                {
                    if (line.Length > 0) line.Append(' ');
                    line.Append(word);
                }
            }
            if (line.Length > 0) sbt.AppendLine(line.ToString());
        }
        sbt.AppendLine(strong);
        decimal subtotal = 0;
        foreach (var (name, qty, unit) in items)
        {
            // Item lines start with the quantity, not a space, so they get the currency layout:
            // the name wraps on the left and the price sits on its first row.
            decimal lineTotal = qty * unit;
            subtotal += lineTotal;
            string itemName = $"{qty}x {name}";
            string price = "₺" + lineTotal.ToString("0.00");
            int gap = Math.Max(1, width - itemName.Length - price.Length);
            sbt.AppendLine(itemName + new string(' ', gap) + price);
        }
        sbt.AppendLine(div);
        // The fee line is added only when the fee is positive.
        if (deliveryFee > 0)
        {
            string label = "Teslimat Ücreti";
            string feeVal = "₺" + deliveryFee.ToString("0.00");
            int gap = Math.Max(1, width - label.Length - feeVal.Length);
            sbt.AppendLine(label + new string(' ', gap) + feeVal);
        }
        // A positive total is used as given. Otherwise it is the items plus the fee: 120 + 15 =
        // 135.
        decimal finalTotal = total > 0 ? total : subtotal + deliveryFee;
        // The label is upper case, and Contains is case-sensitive, so this line does not match
        // "Toplam". It goes through the general currency branch in the body font, not bold.
        string totalLabel = "TOPLAM";
        string totalVal = "₺" + finalTotal.ToString("0.00");
        int gc = Math.Max(1, width - totalLabel.Length - totalVal.Length);
        sbt.AppendLine(totalLabel + new string(' ', gc) + totalVal);
        sbt.AppendLine(strong);
        if (!string.IsNullOrWhiteSpace(footerText))
        {
            sbt.AppendLine(footerText);
        }
        // Divider and centred notice, then the optional record number.
        AppendRasterNonFiscalNotice(sbt, div);
        AppendRasterRecordNumber(sbt, recordNumber);
        sbt.AppendLine();
        sbt.AppendLine();

        return RenderTextAsRaster(sbt.ToString(), paperWidth, fontScale, leftMarginChars, fontFamily, allTextBold, logoUrl);
    }

    /// <summary>
    /// ESC/POS GS v 0 komutu ile bitmap basar. Kağıt genişliğine göre otomatik ölçek.
    /// </summary>
    /// <param name="headerText">Fişin üstünde ortalanmış başlık.</param>
    /// <param name="footerText">Fişin altındaki ana teşekkür/slogan metni.</param>
    public static byte[] BuildReceiptRaster(
        int orderId,
        IEnumerable<(string Name, int Qty, decimal UnitPrice)> items,
        (decimal Total, decimal Discount, decimal Final) totals,
        IEnumerable<(decimal Amount, string? Method)> payments,
        string? headerText,
        string? footerText,
        int fontScale = 1,
        int paperWidth = 58,
        string? footerText2 = null,
        bool showVat = false,
        int? sequentialNo = null,
        decimal vatAmount = 0m,
        DateTime? printDateTime = null,
        string? waiterName = null,
        string? orderChannel = null,
        string? tableNo = null,
        int leftMarginChars = 0,
        bool showSequentialNo = true,
        string? fontFamily = null,
        bool allTextBold = false,
        string? salonNo = null,
        string? logoUrl = null,
        ReceiptSettlement? settlement = null,
        bool preserveExplicitTotals = false,
        string finalLabel = "Toplam")
        => BuildReceiptRaster(
            orderId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            items,
            totals,
            payments,
            headerText,
            footerText,
            fontScale,
            paperWidth,
            footerText2,
            showVat,
            sequentialNo,
            vatAmount,
            printDateTime,
            waiterName,
            orderChannel,
            tableNo,
            leftMarginChars,
            showSequentialNo,
            fontFamily,
            allTextBold,
            salonNo,
            logoUrl,
            settlement,
            preserveExplicitTotals,
            finalLabel,
            vatLines: null,
            recordNumber: null);

    /// <summary>
    /// Raster receipt: builds marked-up lines in the same order as the text receipt, then renders
    /// them. Totals can be filled in from the items unless preserveExplicitTotals is set.
    /// </summary>
    public static byte[] BuildReceiptRaster(
        string displayOrderNumber,
        IEnumerable<(string Name, int Qty, decimal UnitPrice)> items,
        (decimal Total, decimal Discount, decimal Final) totals,
        IEnumerable<(decimal Amount, string? Method)> payments,
        string? headerText,
        string? footerText,
        int fontScale = 1,
        int paperWidth = 58,
        string? footerText2 = null,
        bool showVat = false,
        int? sequentialNo = null,
        decimal vatAmount = 0m,
        DateTime? printDateTime = null,
        string? waiterName = null,
        string? orderChannel = null,
        string? tableNo = null,
        int leftMarginChars = 0,
        bool showSequentialNo = true,
        string? fontFamily = null,
        bool allTextBold = false,
        string? salonNo = null,
        string? logoUrl = null,
        ReceiptSettlement? settlement = null,
        bool preserveExplicitTotals = false,
        string finalLabel = "Toplam",
        IReadOnlyList<(decimal Rate, decimal Amount)>? vatLines = null,
        string? recordNumber = null)
    {
        int width = GetCharacterWidthForPaper(paperWidth);
        string div = new string('-', width);
        string strong = new string('=', width);
        var sbt = new StringBuilder();

        // Pads to the character width, but the renderer splits again at the ₺ sign and sets the
        // amount flush right by pixels. The character padding only decides what comes before the
        // sign.
        void AddTotal(string label, decimal value)
        {
            string amountText = "₺" + value.ToString("0.00");
            int amountGap = Math.Max(1, width - label.Length - amountText.Length);
            sbt.AppendLine(label + new string(' ', amountGap) + amountText);
        }

        // The header, if present, is the first line and so becomes the large centred header unless
        // it contains a colon or one of the words the header test rejects.
        if (!string.IsNullOrWhiteSpace(headerText))
        {
            sbt.AppendLine(headerText);
            sbt.AppendLine();
        }

        if (!string.IsNullOrWhiteSpace(tableNo) || !string.IsNullOrWhiteSpace(salonNo))
        {
            string tableDisplay = "";
            if (!string.IsNullOrWhiteSpace(salonNo) && !string.IsNullOrWhiteSpace(tableNo)) tableDisplay = $"{salonNo} {tableNo}";
            else if (!string.IsNullOrWhiteSpace(tableNo)) tableDisplay = tableNo!;
            else if (!string.IsNullOrWhiteSpace(salonNo)) tableDisplay = salonNo!;

            sbt.AppendLine(div);
            sbt.AppendLine($"[TABLE]{tableDisplay}[/TABLE]");
            sbt.AppendLine(div);
        }

        var tr = new System.Globalization.CultureInfo("tr-TR");
        string dateStr = (printDateTime ?? DateTime.Now).ToString("dd MMMM yyyy dddd HH:mm", tr);
        sbt.AppendLine(dateStr);
        // Lines with "Adisyon No:" are drawn centred by the renderer.
        sbt.AppendLine($"Adisyon No: {displayOrderNumber}");
        // The sequence number appears only when showSequentialNo is set and a number is given. Its
        // "Fiş No:" line is centred as well.
        if (showSequentialNo && sequentialNo.HasValue)
            sbt.AppendLine($"Fiş No: {sequentialNo.Value:0}");

        if (!string.IsNullOrWhiteSpace(waiterName) || !string.IsNullOrWhiteSpace(orderChannel))
        {
            if (!string.IsNullOrWhiteSpace(waiterName))
                sbt.AppendLine($"Garson: {waiterName}");
            if (!string.IsNullOrWhiteSpace(orderChannel))
            {
                string lbl = orderChannel == "Gel Al" || orderChannel == "Paket Servis" || orderChannel == "Masa Servisi" ? "Sipariş Türü" : "Sipariş Kanalı";
                sbt.AppendLine($"{lbl}: {orderChannel}");
            }
        }
        sbt.AppendLine(strong);

        // The first name line carries the price. Later lines are appended as given, and if they
        // contain no ₺ or start with a space they wrap as plain text.
        foreach (var (name, qty, unit) in items)
        {
            string[] nameLines = name.Split('\n');
            string itemName = $"{qty}x {nameLines[0]}";
            string price = "₺" + (unit * qty).ToString("0.00");
            int gap = Math.Max(1, width - itemName.Length - price.Length);
            sbt.AppendLine(itemName + new string(' ', gap) + price);
            for (int i = 1; i < nameLines.Length; i++)
                sbt.AppendLine(nameLines[i]);
        }
        sbt.AppendLine(div);

        // Unless preserveExplicitTotals is set, a zero Total is replaced by the sum of qty ×
        // price, and a zero Final by subtotal − discount. Items of 50 and 30 with Total 0,
        // Discount 10 and Final 0 print 80 and 70. With the flag set, zeros print as zeros.
        decimal subtotal = totals.Total;
        if (!preserveExplicitTotals && subtotal == 0)
            subtotal = items.Sum(it => it.Qty * it.UnitPrice);
        decimal finalTotal = totals.Final;
        if (!preserveExplicitTotals && finalTotal == 0)
            finalTotal = subtotal - totals.Discount;

        // "Tutar" takes the general currency branch in the body font. The KDV and İndirim lines
        // take the totals branch, still in the body font.
        AddTotal("Tutar", subtotal);
        if (showVat && vatAmount > 0m && vatLines is { Count: > 0 })
        {
            foreach (var line in vatLines)
                AddTotal(VatLabel(line.Rate), line.Amount);
        }
        else if (showVat && vatAmount > 0m)
            AddTotal("KDV", vatAmount);
        if (totals.Discount != 0) AddTotal("İndirim", totals.Discount);
        // The default label "Toplam" is drawn bold at 1.3×. A custom label is bold only if it
        // starts with "Toplam".
        AddTotal(finalLabel, finalTotal);
        sbt.AppendLine(div);

        // Payments print their absolute amount, with İade or Ödeme in the label.
        foreach (var (amount, method) in payments)
            AddTotal(PaymentLabel(amount, method), Math.Abs(amount));
        foreach (var line in SettlementLines(settlement))
            AddTotal(line.Label, line.Value);

        // A footer containing "Afiyet Olsun" is drawn centred and bold, and one containing
        // "teşekkürler" centred in the body font.
        if (!string.IsNullOrWhiteSpace(footerText) || !string.IsNullOrWhiteSpace(footerText2))
        {
            sbt.AppendLine(strong);
            if (!string.IsNullOrWhiteSpace(footerText))
                sbt.AppendLine(footerText);
            if (!string.IsNullOrWhiteSpace(footerText2))
                sbt.AppendLine(footerText2);
        }

        // Notice and record number close the receipt, followed by two blank rows.
        AppendRasterNonFiscalNotice(sbt, div);
        AppendRasterRecordNumber(sbt, recordNumber);
        sbt.AppendLine();
        sbt.AppendLine();

        return RenderTextAsRaster(sbt.ToString(), paperWidth, fontScale, leftMarginChars, fontFamily, allTextBold, logoUrl);
    }

    /// <summary>
    /// Sipariş sayım raporunu doğrudan ESC/POS raster olarak üretir. Render edilen metin
    /// ile yazdırılan metin aynı <see cref="DayReportDocument"/> kaynağından gelir; rehber
    /// baskı katmanı kullanılmaz.
    /// </summary>
    public static byte[] BuildDayReportRaster(
        DayReportDocument report,
        int paperWidth,
        int fontScale = 3,
        string? fontFamily = null,
        bool allTextBold = false)
    {
        // Only a null report is rejected. Its lists are used directly and assumed non-null.
        ArgumentNullException.ThrowIfNull(report);

        // 58 mm and any unknown width get 384 px.
        int pxWidth = paperWidth switch { 72 => 512, 80 => 576, _ => 384 };
        float baseFontSize = paperWidth switch { 72 => 18f, 80 => 20f, _ => 16f };
        // Scale 3 and any unknown scale give 1.0.
        float scaleFactor = fontScale switch { 1 => 0.70f, 2 => 0.85f, 4 => 1.20f, 5 => 1.40f, _ => 1.0f };
        float finalFontSize = baseFontSize * scaleFactor;
        string enc = DraviLin.Bridge.Services.BridgeReceiptFonts.Resolve(fontFamily);
        FontStyle regularStyle = allTextBold ? FontStyle.Bold : FontStyle.Regular;

        using var regular = new Font(enc, finalFontSize, regularStyle, GraphicsUnit.Pixel);
        using var bold = new Font(enc, finalFontSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var sectionFont = new Font(enc, finalFontSize * 1.15f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var titleFont = new Font(enc, finalFontSize * 1.5f, FontStyle.Bold, GraphicsUnit.Pixel);
        int lineHeight = (int)Math.Ceiling(regular.GetHeight() * 1.1f);
        // Content width is the paper width minus two 10 px margins.
        int contentWidth = pxWidth - 20;

        // Runs twice over the same report: first with draw false on a scratch bitmap to find the
        // height, then with draw true on the real bitmap. Because both runs execute the same code,
        // their heights match. It returns the final y plus two rows.
        int Layout(Graphics graphics, bool draw)
        {
            int y = RasterTextMargin;
            // Wraps to the content width and centres each wrapped line in a box of the given
            // height.
            void Centered(string text, Font font, int height)
            {
                foreach (var line in WrapRasterText(graphics, text, font, contentWidth))
                {
                    if (draw)
                    {
                        using var format = new StringFormat { Alignment = StringAlignment.Center };
                        graphics.DrawString(line, font, Brushes.Black, new RectangleF(10, y, contentWidth, height), format);
                    }
                    y += height;
                }
            }

            void Left(string text, Font font, int height)
            {
                foreach (var line in WrapRasterText(graphics, text, font, contentWidth))
                {
                    if (draw) graphics.DrawString(line, font, Brushes.Black, new PointF(10, y));
                    y += height;
                }
            }

            // A separator takes one row, with the line drawn through its middle from the left
            // margin to the right margin.
            void Separator(float thickness)
            {
                if (draw)
                {
                    using var pen = new Pen(Color.Black, thickness);
                    float lineY = y + lineHeight / 2f;
                    graphics.DrawLine(pen, 10, lineY, pxWidth - RasterTextMargin, lineY);
                }
                y += lineHeight;
            }

            // A value wider than 60% of the content width (218.4 px on 384 px paper) moves below
            // the label, wrapped and right-aligned. Otherwise the label wraps in the space left
            // beside the value, and the value is drawn flush right on the first label row only.
            void Row(DayReportRow row)
            {
                var valueFont = row.Strong ? bold : regular;
                string value = row.Value.Trim();
                float valueWidth = value.Length == 0 ? 0 : graphics.MeasureString(value, valueFont).Width;
                // Label lines in this wide-value case use the value font and full width.
                if (valueWidth > contentWidth * 0.60f)
                {
                    Left(row.Label, valueFont, lineHeight);
                    foreach (var line in WrapRasterText(graphics, value, valueFont, contentWidth))
                    {
                        if (draw)
                        {
                            using var format = new StringFormat { Alignment = StringAlignment.Far };
                            graphics.DrawString(line, valueFont, Brushes.Black, new RectangleF(10, y, contentWidth, lineHeight), format);
                        }
                        y += lineHeight;
                    }
                    return;
                }

                // Leaves 10 px between label and value. An empty value has width 0, so the label
                // gets the content width minus 10.
                float labelWidth = Math.Max(1, contentWidth - valueWidth - 10);
                var labelLines = WrapRasterText(graphics, row.Label, valueFont, labelWidth);
                for (int i = 0; i < labelLines.Count; i++)
                {
                    if (draw)
                    {
                        graphics.DrawString(labelLines[i], valueFont, Brushes.Black, new PointF(10, y));
                        if (i == 0 && value.Length > 0)
                            graphics.DrawString(value, valueFont, Brushes.Black, new PointF(pxWidth - RasterTextMargin - valueWidth, y));
                    }
                    y += lineHeight;
                }
            }

            // Header lines are split on newlines, trimmed, and empty ones dropped. Each is centred
            // in bold at body size.
            if (!string.IsNullOrWhiteSpace(report.Header))
            {
                foreach (var line in report.Header.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    Centered(line, bold, lineHeight);
            }
            // The title uses the 1.5× font on 1.5× rows.
            Centered(report.Title, titleFont, (int)(lineHeight * 1.5f));
            foreach (var line in report.Subtitle) Centered(line, regular, lineHeight);
            // A 4 px rule closes the title block, and a 2 px rule follows each section.
            Separator(4f);

            foreach (var section in report.Sections)
            {
                if (!string.IsNullOrWhiteSpace(section.Title)) Left(section.Title, sectionFont, (int)(lineHeight * 1.2f));
                foreach (var row in section.Rows) Row(row);
                foreach (var note in section.Notes) Left(note, regular, lineHeight);
                Separator(2f);
            }

            foreach (var footer in report.Footer) Centered(footer, regular, lineHeight);
            // The non-fiscal notice is always the last text.
            Centered(NonFiscalNotice, regular, lineHeight);
            return y + lineHeight * 2;
        }

        using var measure = new Bitmap(1, 1);
        using (var g = Graphics.FromImage(measure))
        {
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // The measured height plus 20 px of margin, never less than one row plus 40.
            int pxHeight = Math.Max(lineHeight + 40, Layout(g, draw: false) + 20);
            using var bitmap = new Bitmap(pxWidth, pxHeight, PixelFormat.Format32bppArgb);
            using (var gr = Graphics.FromImage(bitmap))
            {
                gr.Clear(Color.White);
                gr.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                Layout(gr, draw: true);
            }
            return PackRaster(bitmap, pxWidth);
        }
    }

    /// <summary>
    /// POS tarafından çizilmiş bilet taslağını GDI raster bitmap'ine dönüştürür.
    /// </summary>
    internal static byte[] BuildTicketRaster(
        DraviLin.Shared.Printing.Tickets.TicketLayoutV1 layout,
        Image? logo)
    {
        // Layouts outside 8–1024 dots wide or 1–120000 dots high are rejected with
        // "layout_budget_exceeded" before any bitmap is allocated.
        ArgumentNullException.ThrowIfNull(layout);
        if (layout.WidthDots is < 8 or > 1024 || layout.HeightDots is < 1 or > 120000)
        {
            throw new DraviLin.Shared.Printing.Tickets.TicketCompositionException("layout_budget_exceeded");
        }

        // Ticket text always uses the family resolved for "Arial", which matches the ascent ratio
        // used below.
        string fontFamily = DraviLin.Bridge.Services.BridgeReceiptFonts.Resolve("Arial");
        // One font per pixel size and weight pair, created on first use and disposed in the
        // finally block even when drawing or the ink check throws.
        Dictionary<(int Px, bool Bold), Font> fonts = new();
        using var bitmap = new Bitmap(layout.WidthDots, layout.HeightDots, PixelFormat.Format32bppArgb);
        try
        {
            using (var graphics = Graphics.FromImage(bitmap))
            using (var format = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                graphics.Clear(Color.White);
                // Text is anti-aliased while rectangles are filled without smoothing, so rules
                // keep sharp edges.
                graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                // Trailing spaces are measured and wrapping is turned off, so MeasureString
                // reports the width of the whole text as one line, which is what the compression
                // check compares.
                format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
                // The logo is drawn before the operations, so text and rules land on top of it.
                if (layout.Logo is { } logoBox && logo is not null)
                    DrawTicketLogo(graphics, logo, logoBox);

                foreach (var operation in layout.Ops)
                {
                    if (operation.Kind == DraviLin.Shared.Printing.Tickets.TicketDrawOpKindV1.Text)
                    {
                        // Text operations with empty text or a font size below 1 draw nothing.
                        if (string.IsNullOrEmpty(operation.Text) || operation.FontPx < 1)
                            continue;
                        if (!fonts.TryGetValue((operation.FontPx, operation.Bold), out Font? font))
                        {
                            font = new Font(fontFamily, operation.FontPx, operation.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
                            fonts[(operation.FontPx, operation.Bold)] = font;
                        }
                        // operation.Y taban çizgisidir; GDI+ metni üst kenardan çizdiği için
                        // Arial/Arimo ascent oranı (1854/2048 ≈ 0.90527344) kadar yukarı kaydırılır.
                        float top = operation.Y - operation.FontPx * TicketArialAscent;
                        // Ürün adları Arial advance genişliğine göre kırpıldığı için bazı
                        // platform fontlarında son harf birkaç px taşabiliyor. Yalnız >2 px
                        // taşmada satır yatayda sıkıştırılır; normal satırların tipografisi değişmez.
                        float measuredWidth = graphics.MeasureString(operation.Text, font, PointF.Empty, format).Width;
                        // Squeezed only when the overflow exceeds the 2 px tolerance. Width 200
                        // with a measured 205 is scaled by 200/205 ≈ 0.976 horizontally from X. A
                        // measured 201 is drawn unscaled. Save and Restore undo the transform
                        // afterwards.
                        if (operation.Width > 0 && measuredWidth > operation.Width + TicketCompressionTolerance)
                        {
                            var state = graphics.Save();
                            graphics.TranslateTransform(operation.X, top);
                            graphics.ScaleTransform(operation.Width / measuredWidth, 1f);
                            graphics.DrawString(operation.Text, font, Brushes.Black, 0f, 0f, format);
                            graphics.Restore(state);
                        }
                        else
                        {
                            graphics.DrawString(operation.Text, font, Brushes.Black, operation.X, top, format);
                        }
                    }
                    else if (operation.Width > 0 && operation.Height > 0)
                    {
                        // Non-text operations with positive size are filled black rectangles at X,
                        // Y. Others are ignored.
                        graphics.FillRectangle(Brushes.Black, operation.X, operation.Y, operation.Width, operation.Height);
                    }
                }
            }
            // Runs after all drawing and throws "text_without_ink" if any non-blank text operation
            // left no dark pixel in its box.
            RequireTicketTextInk(bitmap, layout);
            return PackRaster(bitmap, layout.WidthDots);
        }
        finally
        {
            // Releases every cached font.
            foreach (var font in fonts.Values) font.Dispose();
        }
    }

    /// <summary>
    /// Fits the logo inside the box keeping its aspect ratio, centres it horizontally, aligns it to
    /// the box top, and converts it to grey. A logo or box with zero size is skipped.
    /// </summary>
    private static void DrawTicketLogo(
        Graphics graphics,
        Image logo,
        DraviLin.Shared.Printing.Tickets.TicketLogoBoxV1 box)
    {
        if (logo.Width < 1 || logo.Height < 1 || box.MaxWidth < 1 || box.MaxHeight < 1)
            return;
        // Example: a 400×100 logo in a 200×80 box gives a scale of min(0.5, 0.8) = 0.5, so it is
        // drawn at 200×50 at box.X.
        float scale = Math.Min((float)box.MaxWidth / logo.Width, (float)box.MaxHeight / logo.Height);
        int width = Math.Max(1, (int)(logo.Width * scale));
        int height = Math.Max(1, (int)(logo.Height * scale));
        int x = box.X + (box.MaxWidth - width) / 2;
        using var attributes = new ImageAttributes();
        // Each output colour becomes 0.299 R + 0.587 G + 0.114 B, the same weights PackRaster
        // thresholds, while alpha passes through.
        attributes.SetColorMatrix(new ColorMatrix(new[]
        {
            new[] { 0.299f, 0.299f, 0.299f, 0f, 0f },
            new[] { 0.587f, 0.587f, 0.587f, 0f, 0f },
            new[] { 0.114f, 0.114f, 0.114f, 0f, 0f },
            new[] { 0f, 0f, 0f, 1f, 0f },
            new[] { 0f, 0f, 0f, 0f, 1f }
        }));
        // The caller's interpolation mode is restored after drawing.
        var previousMode = graphics.InterpolationMode;
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(
            logo,
            new Rectangle(x, box.Y, width, height),
            0,
            0,
            logo.Width,
            logo.Height,
            GraphicsUnit.Pixel,
            attributes);
        graphics.InterpolationMode = previousMode;
    }

    /// <summary>
    /// Copies the pixels once. For each text operation that is not blank, it searches the
    /// operation's box for a dark pixel and throws "text_without_ink" when the box is blank.
    /// Whitespace-only text is skipped here, although the draw loop does draw it.
    /// </summary>
    private static void RequireTicketTextInk(Bitmap bitmap, DraviLin.Shared.Printing.Tickets.TicketLayoutV1 layout)
    {
        // Destekleyemediğimiz font çiziminin sessizce boş baskıya dönüşmesi başarı sayılmaz.
        // Bu kontrol yalnız text operasyonları için mürekkep pikseli arar.
        var bitmapData = bitmap.LockBits(
            new Rectangle(0, 0, bitmap.Width, bitmap.Height),
            ImageLockMode.ReadOnly,
            PixelFormat.Format32bppArgb);
        byte[] pixels;
        int stride;
        try
        {
            stride = bitmapData.Stride;
            pixels = new byte[stride * bitmap.Height];
            Marshal.Copy(bitmapData.Scan0, pixels, 0, pixels.Length);
        }
        finally
        {
            bitmap.UnlockBits(bitmapData);
        }

        foreach (var operation in layout.Ops)
        {
            // Rectangles and blank text are not checked.
            if (operation.Kind != DraviLin.Shared.Printing.Tickets.TicketDrawOpKindV1.Text
                || string.IsNullOrWhiteSpace(operation.Text))
            {
                continue;
            }
            // The box top comes from the baseline minus TicketMetricsV1.BaselineOffset, clamped at
            // 0. The bottom is top plus the operation height (at least 1), clamped to the bitmap.
            int top = Math.Max(
                0,
                operation.Y - DraviLin.Shared.Printing.Tickets.TicketMetricsV1.BaselineOffset(operation.FontPx));
            int bottom = Math.Min(bitmap.Height, top + Math.Max(1, operation.Height));
            int left = Math.Max(0, operation.X);
            // The right edge extends by the 2 px tolerance, so slightly overflowing text still
            // counts, and is clamped to the bitmap width.
            int right = Math.Min(bitmap.Width, operation.X + Math.Max(1, operation.Width) + TicketCompressionTolerance);
            if (!HasTicketInk(pixels, stride, left, top, right, bottom))
            {
                throw new DraviLin.Shared.Printing.Tickets.TicketCompositionException("text_without_ink");
            }
        }
    }

    /// <summary>
    /// Uses the same luminance formula and threshold of 160 as PackRaster, so a pixel that counts
    /// as ink here also prints. Ranges with no rows or columns return false.
    /// </summary>
    private static bool HasTicketInk(byte[] pixels, int stride, int left, int top, int right, int bottom)
    {
        for (int row = top; row < bottom; row++)
        {
            int rowStart = row * stride;
            for (int x = left; x < right; x++)
            {
                int index = rowStart + x * 4;
                int lum = (pixels[index + 2] * 299 + pixels[index + 1] * 587 + pixels[index + 0] * 114) / 1000;
                if (lum < 160)
                    return true;
            }
        }
        return false;
    }
}

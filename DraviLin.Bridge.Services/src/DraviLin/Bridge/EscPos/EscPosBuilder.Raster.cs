/*
 * Turns marked-up receipt text into a one-bit ESC/POS raster image. RenderTextAsRaster splits the
 * text into lines and loads an optional logo. It then goes over the same lines twice:
 * MeasureRasterLineHeight adds up row heights on a scratch 1×1 bitmap so the real bitmap can be
 * sized, and the draw loop sorts each line the same way and draws it with DrawWrappedRasterText or
 * DrawCurrencyRasterLine. The two passes share the branch order and a first-content-line flag, so
 * if they drift apart the text is clipped or blank space is left. PackRaster thresholds the
 * finished pixels into GS v 0 row bands, with Init at the start and feeds and a cut at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using SysImgFormat = System.Drawing.Imaging.PixelFormat;

namespace DraviLin.Bridge.EscPos;

public static partial class EscPosBuilder
{
    /// <summary>
    /// Removes every occurrence of both markers, not only those at the ends, so a marker string
    /// inside the text also disappears.
    /// </summary>
    private static string StripRasterMarker(string line, string startMarker, string endMarker)
    {
        return line.Replace(startMarker, string.Empty).Replace(endMarker, string.Empty);
    }

    /// <summary>
    /// Decides whether a line gets the large centred header style. Blank lines and lines starting
    /// with '-' or '=' are passed over and leave the flag set. The first other line clears the
    /// flag, so if that line contains "Adisyon", "Fiş", "Sipariş" or a colon, no later line can
    /// become the header. Each pass keeps its own flag, and each flag starts true.
    /// </summary>
    private static bool IsRasterHeaderLine(string line, ref bool isFirstContentLine)
    {
        if (!isFirstContentLine || string.IsNullOrWhiteSpace(line) || line.StartsWith("-") || line.StartsWith("="))
            return false;

        isFirstContentLine = false;
        return !line.Contains("Adisyon") && !line.Contains("Fiş") && !line.Contains(":") && !line.Contains("Sipariş");
    }

    /// <summary>
    /// Returns the later position of the two currency search strings, or -1 when neither occurs.
    /// Math.Max picks the match nearer the end of the line, so in "1x Çay ₺20,00" the index points
    /// at the ₺ in front of the amount.
    /// </summary>
    private static int LastCurrencyIndex(string line)
    {
        int unicode = line.LastIndexOf('₺');
        int mojibake = line.LastIndexOf("â‚º", StringComparison.Ordinal);
        return Math.Max(unicode, mojibake);
    }

    /// <summary>
    /// True even when the currency is at index 0. The currency layout methods treat index 0 like no
    /// currency at all and wrap the whole line.
    /// </summary>
    private static bool ContainsCurrency(string line) => LastCurrencyIndex(line) >= 0;

    /// <summary>
    /// Margin in pixels on each side. Text areas use pxWidth minus twice this, e.g. 384 − 20 = 364
    /// px on 58 mm paper.
    /// </summary>
    private const int RasterTextMargin = 10;

    // Tek GS v 0 komutunda gönderilen azami raster satırı; daha uzun bitmap'ler birden çok komuta bölünür.
    private const int MaximumRasterRowsPerCommand = 1500;

    /// <summary>
    /// Greedy word wrap by measured pixel width. Leading spaces count as indentation and are
    /// repeated on every output line, so indented note lines such as "  -&gt; az pişmiş" stay
    /// indented when wrapped. Tabs become four spaces first. A word too wide for a line of its own
    /// goes to SplitLongRasterToken. The result always has at least one entry: empty input gives
    /// one empty string, and input of only spaces gives the spaces.
    /// </summary>
    private static List<string> WrapRasterText(Graphics graphics, string text, Font font, float maxWidth)
    {
        // Floors the width at 1 px. At that width nothing fits, and SplitLongRasterToken then puts
        // each character on its own line instead of looping without progress.
        maxWidth = Math.Max(1, maxWidth);
        string normalized = (text ?? string.Empty).Replace("\t", "    ");
        if (normalized.Length == 0)
            return new List<string> { string.Empty };

        int leadingWidthChars = 0;
        while (leadingWidthChars < normalized.Length && normalized[leadingWidthChars] == ' ')
            leadingWidthChars++;

        string leadingWhitespace = normalized.Substring(0, leadingWidthChars);
        // A line counts as having content only when it is longer than the indentation.
        bool HasText(string value) => value.Length > leadingWhitespace.Length;
        // An empty string is measured as one space so it never reports zero width.
        bool Fits(string value) =>
            graphics.MeasureString(value.Length == 0 ? " " : value, font).Width <= maxWidth;

        // Only leading spaces are indentation. Trailing whitespace is dropped, and splitting with
        // RemoveEmptyEntries collapses runs of inner spaces to a single space.
        string trimmedEnd = normalized[leadingWidthChars..].TrimEnd();
        if (trimmedEnd.Length == 0)
            return new List<string> { leadingWhitespace };

        var words = trimmedEnd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var output = new List<string>();
        var current = leadingWhitespace;

        foreach (var originalWord in words)
        {
            // When the open line holds only indentation, the word follows the indentation directly
            // instead of after an extra space.
            var combined = HasText(current) ? current + " " + originalWord : leadingWhitespace + originalWord;
            if (Fits(combined))
            {
                current = combined;
                continue;
            }

            // The word did not fit on the open line, so the line is emitted before the word is
            // tried on its own.
            if (HasText(current))
            {
                output.Add(current);
                current = leadingWhitespace;
            }

            var singleWordLine = leadingWhitespace + originalWord;
            if (Fits(singleWordLine))
            {
                current = singleWordLine;
                continue;
            }

            // A piece becomes the open line only when it fits and ends in whitespace that TrimEnd
            // removes. Otherwise each non-empty piece, including the last, is emitted as a
            // finished line and the open line goes back to the indentation, so the word after a
            // split token starts a new line.
            foreach (var widthConstrainedLine in SplitLongRasterToken(graphics, originalWord, font, maxWidth, leadingWhitespace))
            {
                if (Fits(widthConstrainedLine) && widthConstrainedLine != widthConstrainedLine.TrimEnd())
                {
                    current = widthConstrainedLine.TrimEnd();
                }
                else if (widthConstrainedLine.Length > leadingWhitespace.Length)
                {
                    output.Add(widthConstrainedLine);
                    current = leadingWhitespace;
                }
            }
        }

        // Emits the last open line. Checking Count == 0 guarantees that at least the indentation
        // comes back.
        if (HasText(current) || output.Count == 0)
            output.Add(current);

        return output;
    }

    /// <summary>
    /// Breaks one over-wide word into pieces by character, each piece starting with the
    /// indentation. The first character after the indentation is always taken even if it alone
    /// overflows, so every piece holds at least one character.
    /// </summary>
    private static IEnumerable<string> SplitLongRasterToken(
        Graphics graphics,
        string token,
        Font font,
        float maxWidth,
        string leadingWhitespace)
    {
        string current = leadingWhitespace;
        foreach (char character in token)
        {
            string candidate = current + character;
            // Example at 1 px width for "ab": 'a' is taken because the piece is still empty; 'b'
            // does not fit, so "a" is yielded and "b" starts the next piece, which is yielded at
            // the end.
            if (graphics.MeasureString(candidate, font).Width <= maxWidth || current.Length == leadingWhitespace.Length)
            {
                current = candidate;
            }
            else
            {
                yield return current;
                current = leadingWhitespace + character;
            }
        }

        // Drops a final piece that would hold only indentation.
        if (current.Length > leadingWhitespace.Length)
            yield return current;
    }

    /// <summary>
    /// WrapRasterText already returns at least one line. The floor keeps the rule that even an
    /// empty text line takes one row of height.
    /// </summary>
    private static int CountWrappedRasterLines(Graphics graphics, string text, Font font, float maxWidth)
    {
        var lines = WrapRasterText(graphics, text, font, maxWidth);
        return Math.Max(1, lines.Count);
    }

    /// <summary>
    /// Must match DrawCurrencyRasterLine: same split at the last currency sign and same label
    /// width. Only label lines are counted, because the amount sits on the first label row. With no
    /// currency, or currency at index 0, the whole line wraps across the content width.
    /// </summary>
    private static int CountCurrencyRasterLines(Graphics graphics, string line, Font font, int pxWidth)
    {
        int cIdx = LastCurrencyIndex(line);
        if (cIdx <= 0)
        {
            return CountWrappedRasterLines(graphics, line, font, pxWidth - (RasterTextMargin * 2));
        }
        string labelPart = line.Substring(0, cIdx).TrimEnd();
        string currencyPart = line.Substring(cIdx).Trim();
        float currencyWidth = graphics.MeasureString(currencyPart, font).Width;
        // Leaves 30 px beside the amount. On 384 px paper with a 60 px amount, the label may use
        // 294 px. Max(1, …) keeps the width positive when the amount is very wide.
        float labelMaxWidth = Math.Max(1, pxWidth - 30 - currencyWidth);

        return CountWrappedRasterLines(graphics, labelPart, font, labelMaxWidth);
    }

    /// <summary>
    /// Draws text wrapped to maxWidth, one lineHeight row per wrapped line starting at y, and
    /// returns the y below the last row. Callers chain calls by assigning the result back to y. A
    /// strike-through uses both a Strikeout font and a separately drawn thicker line.
    /// </summary>
    private static int DrawWrappedRasterText(
        Graphics graphics,
        string text,
        Font font,
        int y,
        int lineHeight,
        float x,
        float maxWidth,
        StringAlignment alignment = StringAlignment.Near,
        bool strikeThrough = false)
    {
        using var format = new StringFormat { Alignment = alignment, LineAlignment = StringAlignment.Near };
        // The null branch creates nothing. A using declaration on null is allowed and then
        // disposes nothing.
        using var strikeFont = strikeThrough
            ? new Font(font.FontFamily, font.Size, font.Style | FontStyle.Strikeout, GraphicsUnit.Pixel)
            : null;
        var drawFont = strikeFont ?? font;

        foreach (var line in WrapRasterText(graphics, text, drawFont, maxWidth))
        {
            var rect = new RectangleF(x, y, maxWidth, lineHeight);
            graphics.DrawString(line, drawFont, Brushes.Black, rect, format);
            if (strikeThrough)
            {
                string normalizedLine = line.TrimEnd();
                float prefixWidth = 0;
                // The strike skips leading indentation and spans only the visible text. Centred
                // lines start at the offset worked out from the whole trimmed line, matching how
                // the centred string is placed.
                int indentChars = normalizedLine.Length - normalizedLine.TrimStart().Length;
                if (indentChars > 0)
                    prefixWidth = graphics.MeasureString(normalizedLine.Substring(0, indentChars), drawFont).Width;
                float strikeWidth = graphics.MeasureString(normalizedLine.TrimStart(), drawFont).Width;
                float strikeX = alignment == StringAlignment.Center
                    ? x + Math.Max(0, (maxWidth - graphics.MeasureString(normalizedLine, drawFont).Width) / 2)
                    : x + prefixWidth;
                // The strike sits 58% of the way down the row. The pen is at least 2 px wide (a 20
                // px row gives 1.6, raised to 2), and the line end is clipped at the right edge of
                // the text area.
                float strikeY = y + lineHeight * 0.58f;
                using var strikePen = new Pen(Color.Black, Math.Max(2, lineHeight * 0.08f));
                graphics.DrawLine(strikePen, strikeX, strikeY, Math.Min(x + maxWidth, strikeX + strikeWidth), strikeY);
            }
            y += lineHeight;
        }
        return y;
    }

    /// <summary>
    /// Draws a label on the left and its amount flush right. The amount is placed only on the first
    /// label row, at pxWidth − amount width − margin, and the label wraps inside labelMaxWidth. For
    /// "Tutar      ₺65.00" the label is "Tutar" and the amount "₺65.00". With no currency, or
    /// currency at index 0, it falls back to a plain left-aligned wrap.
    /// </summary>
    private static int DrawCurrencyRasterLine(Graphics graphics, string line, Font font, int y, int lineHeight, int pxWidth)
    {
        int cIdx = LastCurrencyIndex(line);
        if (cIdx <= 0)
        {
            return DrawWrappedRasterText(graphics, line, font, y, lineHeight, RasterTextMargin, pxWidth - (RasterTextMargin * 2));
        }

        // The label is cut at the last currency sign, so a line holding two amounts keeps the
        // earlier one in its label.
        string labelPart = line.Substring(0, cIdx).TrimEnd();
        string currencyPart = line.Substring(cIdx).Trim();

        float currencyWidth = graphics.MeasureString(currencyPart, font).Width;
        float labelMaxWidth = Math.Max(1, pxWidth - 30 - currencyWidth);

        var lines = WrapRasterText(graphics, labelPart, font, labelMaxWidth);
        for (int j = 0; j < lines.Count; j++)
        {
            graphics.DrawString(lines[j], font, Brushes.Black, new PointF(RasterTextMargin, y));
            if (j == 0)
            {
                // The right edge of the amount lines up with the right margin whatever its width.
                float cx = pxWidth - currencyWidth - RasterTextMargin;
                graphics.DrawString(currencyPart, font, Brushes.Black, new PointF(cx, y));
            }
            y += lineHeight;
        }
        return y;
    }

    /// <summary>
    /// Returns the pixel height that the draw loop in RenderTextAsRaster will use for the line. The
    /// branches and their order copy that loop's else-if chain, including the header test that
    /// consumes the flag. If one of them changes, the other must change with it or the bitmap is
    /// sized wrongly.
    /// </summary>
    private static int MeasureRasterLineHeight(
        Graphics graphics,
        string line,
        Font regularFont,
        Font boldFont,
        Font headerFont,
        int lineHeight,
        int pxWidth,
        ref bool isFirstContentLine)
    {
        int contentWidth = pxWidth - (RasterTextMargin * 2);
        // Header rows are 1.5× the normal row, truncated: a 22 px row gives 33 px.
        int headerHeight = (int)(lineHeight * 1.5f);

        // Separator rules take exactly one row whatever their length, and are tested before any
        // markup.
        if (TryGetSeparatorThickness(line, out _))
            return lineHeight;

        if (line.Contains("[TABLE]") && line.Contains("[/TABLE]"))
        {
            string trimmed = StripRasterMarker(line, "[TABLE]", "[/TABLE]").Trim();
            return CountWrappedRasterLines(graphics, trimmed, headerFont, contentWidth) * headerHeight;
        }
        if (line.Contains("[CANCEL]") && line.Contains("[/CANCEL]"))
        {
            string trimmed = StripRasterMarker(line, "[CANCEL]", "[/CANCEL]").Trim();
            return CountWrappedRasterLines(graphics, trimmed, headerFont, contentWidth) * headerHeight;
        }
        if (line.Contains("[STRIKE]") && line.Contains("[/STRIKE]"))
        {
            // STRIKE text is not trimmed, unlike the other markers, so indentation such as "  -> "
            // survives and is measured.
            string trimmed = StripRasterMarker(line, "[STRIKE]", "[/STRIKE]");
            return CountWrappedRasterLines(graphics, trimmed, regularFont, contentWidth) * lineHeight;
        }
        if (line.Contains(RasterCenterStart) && line.Contains(RasterCenterEnd))
        {
            string trimmed = StripRasterMarker(line, RasterCenterStart, RasterCenterEnd).Trim();
            return CountWrappedRasterLines(graphics, trimmed, regularFont, contentWidth) * lineHeight;
        }
        if (IsRasterHeaderLine(line, ref isFirstContentLine))
        {
            return CountWrappedRasterLines(graphics, line, headerFont, contentWidth) * headerHeight;
        }
        // Order lines ("Adisyon No:", "Fiş No:", or a colon together with ".202") wrap at normal
        // size. This test comes after the header test, so a first line like that only clears the
        // flag.
        if (line.Contains("Adisyon No:") || line.Contains("Fiş No:") || (line.Contains(":") && line.Contains(".202")))
        {
            return CountWrappedRasterLines(graphics, line, regularFont, contentWidth) * lineHeight;
        }
        // Amount lines for totals, discounts and VAT use the currency layout. Only lines that
        // start with "Toplam" use the bold font at 1.3× size, and the match is case-sensitive.
        if ((line.Contains("Toplam") || line.Contains("İndirim") || line.Contains("KDV")) && ContainsCurrency(line))
        {
            var font = line.StartsWith("Toplam") ? boldFont : regularFont;
            return CountCurrencyRasterLines(graphics, line, font, pxWidth) * lineHeight;
        }
        if (line.Contains("Afiyet Olsun") || line.Contains("teşekkürler"))
        {
            var font = line.Contains("Afiyet") ? boldFont : regularFont;
            return CountWrappedRasterLines(graphics, line, font, contentWidth) * lineHeight;
        }
        // Other amount lines use the currency layout unless they start with a space or tab.
        // Indented lines wrap as ordinary text even if they contain an amount.
        if (ContainsCurrency(line) && !line.StartsWith(" ") && !line.StartsWith("\t"))
        {
            return CountCurrencyRasterLines(graphics, line, regularFont, pxWidth) * lineHeight;
        }

        // Fallback: plain left wrap in the body font.
        return CountWrappedRasterLines(graphics, line, regularFont, contentWidth) * lineHeight;
    }

    /// <summary>
    /// Builds a receipt bitmap using rich text markups.
    /// [TABLE]text[/TABLE] -> header font, centered
    /// [CANCEL]text[/CANCEL] -> header font, centered
    /// [STRIKE]text[/STRIKE] -> single struck-through line
    /// [CENTER]text[/CENTER] -> line centered
    /// </summary>
    private static byte[] RenderTextAsRaster(string text, int paperWidth, int fontScale = 1, int leftMarginChars = 0, string? fontFamily = null, bool allTextBold = false, string? logoUrl = null)
    {
        // Kağıt genişliğine göre bitmap boyutu
        // 80mm → ~576px, 58mm → ~384px
        int pxWidth = paperWidth switch
        {
            72 => 512,   // 72mm → ~512px
            58 => 384,
            80 => 576,
            _ => 384
        };

        // Font boyutu ve ölçek kararı
        float baseFontSize = paperWidth switch
        {
            72 => 18f,
            58 => 16f,
            80 => 20f,
            _ => 16f
        };

        // Font scale'ı 1-5 arasından scaleFactor olarak uygula
        // 1 = küçük (0.7x), 2 = normal (0.85x), 3 = büyük (1.0x), 4 = çok büyük (1.2x), 5 = maksimum (1.4x)
        float scaleFactor = fontScale switch
        {
            1 => 0.70f,
            2 => 0.85f,
            3 => 1.00f,
            4 => 1.20f,
            5 => 1.40f,
            _ => 1.0f
        };

        // Example: 80 mm paper at scale 4 gives 20 × 1.2 = 24 px. Unknown widths use 384 px and 16
        // px, and unknown scales use 1.0.
        float finalFontSize = baseFontSize * scaleFactor;

        // Font ailesi BridgeReceiptFonts üzerinden çözülür.
        string enc = DraviLin.Bridge.Services.BridgeReceiptFonts.Resolve(fontFamily);

        // allTextBold = true ise tüm metin kalın, else regular normal
        FontStyle regularStyle = allTextBold ? FontStyle.Bold : FontStyle.Regular;

        // All three fonts use the resolved family: the body font (bold when allTextBold is set), a
        // 1.3× bold font for totals and greetings, and a 1.5× bold font for the header, TABLE and
        // CANCEL lines.
        using var regularFont = new Font(enc, finalFontSize, regularStyle, GraphicsUnit.Pixel);
        using var boldFont = new Font(enc, finalFontSize * 1.3f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var headerFont = new Font(enc, finalFontSize * 1.5f, FontStyle.Bold, GraphicsUnit.Pixel);

        // CR characters are removed so CRLF input splits into the same lines. The trailing newline
        // left by AppendLine yields a final empty line that still takes one row.
        var lines = text.Replace("\r", string.Empty).Split('\n');

        // Row height is the font height plus 10%, rounded up. Separators, blank lines and plain
        // text rows all use it.
        int lineHeight = (int)Math.Ceiling(regularFont.GetHeight() * 1.1f);

        // --- Logo Ön-Çizimi (Bitmap üzerine basılacak) ---
        Image? logoImage = null;
        // Vertical space reserved for the logo, zero when there is none. It is added both to the
        // bitmap height and to the draw start, which keeps the two passes consistent.
        int logoPx = 0;
        const int TargetLogoHeightPx = 80;
        // For example, 576 px paper allows a logo at most 345 px wide.
        int maxLogoWidthPx = (int)(pxWidth * 0.6);

        // Only URLs accepted by IsAllowedLogoUrl are fetched. Anything else prints without a logo
        // and raises no error.
        if (!string.IsNullOrWhiteSpace(logoUrl) && IsAllowedLogoUrl(logoUrl))
        {
            try
            {
                // Logo data:image/* veya https URL'inden okunur.
                byte[] data;
                // For data URLs, everything after the first comma is decoded as base64. The size
                // limit is checked on the decoded bytes.
                if (logoUrl.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                {
                    int commaIndex = logoUrl.IndexOf(',');
                    if (commaIndex > 0)
                    {
                        var base64Part = logoUrl.Substring(commaIndex + 1);
                        data = Convert.FromBase64String(base64Part);
                        if (data.Length > MaxLogoDownloadBytes)
                            throw new InvalidOperationException($"Logo data URL too large: {data.Length} bytes (max {MaxLogoDownloadBytes})");
                    }
                    else
                    {
                        throw new InvalidOperationException("Invalid data URL format - missing comma separator");
                    }
                }
                else
                {
                    // The download runs through Task.Run and is waited on, so this synchronous
                    // method can use the shared async HttpClient. ResponseHeadersRead lets the
                    // declared length be checked before the body is read.
                    data = Task.Run(async () =>
                    {
                        using var response = await _logoHttpClient
                            .GetAsync(logoUrl, HttpCompletionOption.ResponseHeadersRead)
                            .ConfigureAwait(false);
                        response.EnsureSuccessStatusCode();
                        // Content-Length may be absent, so this check only covers responses that
                        // declare it. The streamed byte count below covers the rest.
                        if (response.Content.Headers.ContentLength > MaxLogoDownloadBytes)
                            throw new InvalidOperationException($"Logo file too large: {response.Content.Headers.ContentLength} bytes (max {MaxLogoDownloadBytes})");
                        await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                        using var memStream = new MemoryStream();
                        byte[] buffer = new byte[8192];
                        int read;
                        long totalRead = 0;
                        // Counting while reading stops the download once it passes
                        // MaxLogoDownloadBytes, whatever length the headers declared.
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                        {
                            totalRead += read;
                            if (totalRead > MaxLogoDownloadBytes)
                                throw new InvalidOperationException($"Logo download exceeded {MaxLogoDownloadBytes} bytes limit");
                            memStream.Write(buffer, 0, read);
                        }
                        return memStream.ToArray();
                    }).GetAwaiter().GetResult();
                }

                using var ms = new MemoryStream(data);
                using var original = Image.FromStream(ms);
                
                // Ölçekleme oranını hesapla (aspect ratio koruyarak)
                // Hedef yükseklik 80px, azami genişlik kağıt genişliğinin %60'ı
                float ratio = Math.Min((float)maxLogoWidthPx / original.Width, (float)TargetLogoHeightPx / original.Height);
                // Aspect ratio is kept by using the smaller of the two scale factors. A 400×200
                // logo on 384 px paper allows 230 px of width, so the ratio is min(0.575, 0.4) =
                // 0.4 and the result is 160×80.
                int newW = (int)(original.Width * ratio);
                int newH = (int)(original.Height * ratio);
                
                logoImage = new Bitmap(newW, newH);
                using (Graphics g = Graphics.FromImage(logoImage))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(original, 0, 0, newW, newH);
                }
                // Reserves the logo height plus one margin of space below it.
                logoPx = newH + RasterTextMargin;
            }
            catch (Exception) 
            { 
                // Any failure here leaves the receipt without a logo instead of failing the print:
                // a bad data URL, an HTTP error, a timeout, the size limit, or an image that
                // cannot be decoded or scaled.
                logoImage = null; 
                logoPx = 0; 
            }
        }
        // -----------------------------------------------

        using var dummyBitmap = new Bitmap(1, 1);
        // The measuring pass uses a scratch 1×1 bitmap with the same text rendering hint as the
        // real bitmap, so MeasureString agrees between the passes.
        using var gDummy = Graphics.FromImage(dummyBitmap);
        gDummy.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        int totalHeight = 0;
        // The measuring pass has its own header flag. The draw loop starts a fresh one (isFirst),
        // so both passes pick the same header line.
        bool isFirstContentLine = true;
        foreach (var l in lines)
        {
            totalHeight += MeasureRasterLineHeight(gDummy, l, regularFont, boldFont, headerFont, lineHeight, pxWidth, ref isFirstContentLine);
        }

        // Content height plus four margins plus the logo, never less than one row. Example: 600 px
        // of content and a 90 px logo give 600 + 40 + 90 = 730 px.
        int pxHeight = Math.Max(lineHeight + (RasterTextMargin * 4) + logoPx, totalHeight + (RasterTextMargin * 4) + logoPx);

        // Bitmap oluştur — beyaz zemin, siyah metin
        using var bitmap = new Bitmap(pxWidth, pxHeight, SysImgFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

            // Drawing starts one margin down, matching the reserved margins.
            int y = RasterTextMargin;
            bool isFirst = true;

            // Logoyu önce çiz
            if (logoImage != null)
            {
                // The logo is centred horizontally, e.g. (384 − 160) / 2 = 112.
                int lx = (pxWidth - logoImage.Width) / 2;
                g.DrawImage(logoImage, lx, y);
                y += logoPx;
                // The scaled logo bitmap is disposed once it has been drawn onto the receipt.
                logoImage.Dispose();
            }

            foreach (var line in lines)
            {
                var currentFont = regularFont;
                using var format = new StringFormat();
                // '=' rules are drawn 4 px thick and '-' rules 2 px, from margin to margin across
                // the middle of one row, with square caps.
                if (TryGetSeparatorThickness(line, out float separatorThickness))
                {
                    float lineY = y + lineHeight / 2f;
                    using var pen = new Pen(Color.Black, separatorThickness)
                    {
                        StartCap = System.Drawing.Drawing2D.LineCap.Square,
                        EndCap = System.Drawing.Drawing2D.LineCap.Square
                    };

                    g.DrawLine(pen, RasterTextMargin, lineY, pxWidth - RasterTextMargin, lineY);
                    y += lineHeight;
                    continue;
                }

                // Markup algılama ve çizim
                if (line.Contains("[TABLE]") && line.Contains("[/TABLE]"))
                {
                    // TABLE and CANCEL lines are stripped of their markers, trimmed, and centred
                    // in the header font on 1.5× rows, the same height the measuring pass counted.
                    string trimmedLine = StripRasterMarker(line, "[TABLE]", "[/TABLE]").Trim();
                    currentFont = headerFont;
                    y = DrawWrappedRasterText(g, trimmedLine, currentFont, y, (int)(lineHeight * 1.5f), RasterTextMargin, pxWidth - (RasterTextMargin * 2), StringAlignment.Center);
                    continue;
                }
                else if (line.Contains("[CANCEL]") && line.Contains("[/CANCEL]"))
                {
                    string trimmedLine = StripRasterMarker(line, "[CANCEL]", "[/CANCEL]").Trim();
                    currentFont = headerFont;
                    y = DrawWrappedRasterText(g, trimmedLine, currentFont, y, (int)(lineHeight * 1.5f), RasterTextMargin, pxWidth - (RasterTextMargin * 2), StringAlignment.Center);
                    continue;
                }
                else if (line.Contains("[STRIKE]") && line.Contains("[/STRIKE]"))
                {
                    string trimmedLine = StripRasterMarker(line, "[STRIKE]", "[/STRIKE]");
                    // STRIKE lines stay left-aligned and untrimmed so indentation is kept under
                    // the strike.
                    y = DrawWrappedRasterText(g, trimmedLine, regularFont, y, lineHeight, RasterTextMargin, pxWidth - (RasterTextMargin * 2), StringAlignment.Near, strikeThrough: true);
                    continue;
                }
                else if (line.Contains(RasterCenterStart) && line.Contains(RasterCenterEnd))
                {
                    string trimmedLine = StripRasterMarker(line, RasterCenterStart, RasterCenterEnd).Trim();
                    // CENTER lines use the body font on normal rows.
                    y = DrawWrappedRasterText(g, trimmedLine, regularFont, y, lineHeight, RasterTextMargin, pxWidth - (RasterTextMargin * 2), StringAlignment.Center);
                    continue;
                }
                else if (IsRasterHeaderLine(line, ref isFirst))
                {
                    // The header line is drawn centred in the header font. This branch also clears
                    // isFirst for every later line.
                    currentFont = headerFont;
                    y = DrawWrappedRasterText(g, line, currentFont, y, (int)(lineHeight * 1.5f), RasterTextMargin, pxWidth - (RasterTextMargin * 2), StringAlignment.Center);
                    continue;
                }
                else if (line.Contains("Adisyon No:") || line.Contains("Fiş No:") || (line.Contains(":") && line.Contains(".202")))
                {
                    // Order lines are centred in the body font.
                    y = DrawWrappedRasterText(g, line, regularFont, y, lineHeight, RasterTextMargin, pxWidth - (RasterTextMargin * 2), StringAlignment.Center);
                    continue;
                }
                else if ((line.Contains("Toplam") || line.Contains("İndirim") || line.Contains("KDV")) && ContainsCurrency(line))
                {
                    // Only lines starting with "Toplam" get the bold font, as in the measuring
                    // pass.
                    currentFont = line.StartsWith("Toplam") ? boldFont : regularFont;
                    y = DrawCurrencyRasterLine(g, line, currentFont, y, lineHeight, pxWidth);
                    continue;
                }
                else if (line.Contains("Afiyet Olsun") || line.Contains("teşekkürler"))
                {
                    currentFont = line.Contains("Afiyet") ? boldFont : regularFont;
                    y = DrawWrappedRasterText(g, line, currentFont, y, lineHeight, RasterTextMargin, pxWidth - (RasterTextMargin * 2), StringAlignment.Center);
                    continue;
                }
                else if (ContainsCurrency(line) && !line.StartsWith(" ") && !line.StartsWith("\t"))
                {
                    // currentFont is still the body font at this point.
                    y = DrawCurrencyRasterLine(g, line, currentFont, y, lineHeight, pxWidth);
                    continue;
                }

                // Everything else is a left-aligned wrap across the content width.
                y = DrawWrappedRasterText(g, line, currentFont, y, lineHeight, RasterTextMargin, pxWidth - (RasterTextMargin * 2));
            }
        }

        regularFont.Dispose();
        boldFont.Dispose();
        headerFont.Dispose();

        // The whole bitmap is packed, including the bottom margins.
        return PackRaster(bitmap, pxWidth);
    }

    /// <summary>
    /// Converts a 32bpp ARGB bitmap into ESC/POS raster bytes. The output is Init, then a GS v 0
    /// header before every band of up to 1500 rows, then the row bytes, and finally two line feeds
    /// and the cut bytes. Each byte covers eight pixels, first pixel in the high bit, and a 1 bit
    /// is a printed dot. A 3200-row bitmap gives bands of 1500, 1500 and 200 rows.
    /// </summary>
    private static byte[] PackRaster(Bitmap bitmap, int pxWidth)
    {
        // Rounds up to whole bytes: 384 px gives 48 bytes and 500 px gives 63, with the last byte
        // padded.
        int bytesPerRow = (pxWidth + 7) / 8;

        var buf = new List<byte>(Init);

        // Bitmap lock
        var bmpData = bitmap.LockBits(
            new Rectangle(0, 0, bitmap.Width, bitmap.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            SysImgFormat.Format32bppArgb);

        try
        {
            int stride = bmpData.Stride;
            var pixels = new byte[stride * bitmap.Height];
            // The locked pixels are copied once. Rows are Stride bytes apart, which can be more
            // than width × 4, so offsets below use the stride.
            System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, pixels, 0, pixels.Length);

            for (int y = 0; y < bitmap.Height; y++)
            {
                if (y % MaximumRasterRowsPerCommand == 0)
                {
                    int rowsThisCmd = Math.Min(MaximumRasterRowsPerCommand, bitmap.Height - y);
                    // The header carries bytes per row and rows in this band, each as two bytes
                    // with the low byte first. 48 bytes per row and 200 rows give 48, 0, 200, 0.
                    buf.AddRange(new byte[] {
                        0x1D, 0x76, 0x30, 0x00,
                        (byte)(bytesPerRow & 0xFF), (byte)((bytesPerRow >> 8) & 0xFF),
                        (byte)(rowsThisCmd & 0xFF), (byte)((rowsThisCmd >> 8) & 0xFF)
                    });
                }

                int rowStart = y * stride;
                int bitBuf = 0;
                byte currentByte = 0;

                for (int x = 0; x < pxWidth; x++)
                {
                    // In memory, Format32bppArgb stores each pixel as B, G, R, A. Alpha is not
                    // read, so only the colour bytes decide whether a pixel prints.
                    int pxOffset = rowStart + (x * 4);
                    int b = pixels[pxOffset + 0];
                    int g = pixels[pxOffset + 1];
                    int r = pixels[pxOffset + 2];
                    // Luminance with the 0.299/0.587/0.114 weights in integer thousandths. Below
                    // 160 out of 255 prints. Mid grey 128 prints, white 255 does not, and
                    // anti-aliased edges print only where they are dark enough.
                    int lum = (r * 299 + g * 587 + b * 114) / 1000;

                    // Shift first, then set the low bit, so after eight pixels the first one sits
                    // in the most significant bit.
                    currentByte = (byte)(currentByte << 1);
                    if (lum < 160)
                        currentByte |= 1;

                    bitBuf++;

                    if (bitBuf == 8)
                    {
                        buf.Add(currentByte);
                        currentByte = 0;
                        bitBuf = 0;
                    }
                }

                // A partial last byte is shifted up so its pixels line up from the high bit. The
                // unused low bits stay 0, which means blank.
                if (bitBuf != 0)
                {
                    currentByte = (byte)(currentByte << (8 - bitBuf));
                    buf.Add(currentByte);
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(bmpData);
        }

        // Two line feeds followed by the same bytes as the Cut constant.
        buf.AddRange(new byte[] { 0x0A, 0x0A, 0x1D, 0x56, 0x00 });
        return buf.ToArray();
    }

    /// <summary>
    /// A separator is a trimmed line of at least three characters that are all '-' or all '='. "--"
    /// and "-=-" are not separators and fall through to text handling.
    /// </summary>
    private static bool TryGetSeparatorThickness(string line, out float thickness)
    {
        var trimmed = line.Trim();
        if (trimmed.Length < 3)
        {
            thickness = 0;
            return false;
        }

        char marker = trimmed[0];
        if (marker is not ('-' or '='))
        {
            thickness = 0;
            return false;
        }

        foreach (char c in trimmed)
        {
            if (c != marker)
            {
                thickness = 0;
                return false;
            }
        }

        thickness = marker == '=' ? 4 : 2;
        return true;
    }

    /// <summary>
    /// One report row: a label, a value shown flush right, and Strong, which picks the bold font
    /// for both.
    /// </summary>
    public sealed record DayReportRow(string Label, string Value, bool Strong);

    /// <summary>
    /// Section title, its rows, and notes that are drawn left-aligned after the rows.
    /// </summary>
    public sealed record DayReportSection(
        string Title,
        IReadOnlyList<DayReportRow> Rows,
        IReadOnlyList<string> Notes);

    /// <summary>
    /// Layout source for BuildDayReportRaster. Header is split on newlines and centred in bold,
    /// Title uses the large font, then come the subtitle lines, the sections and the centred footer
    /// lines.
    /// </summary>
    public sealed record DayReportDocument(
        string? Header,
        string Title,
        IReadOnlyList<string> Subtitle,
        IReadOnlyList<DayReportSection> Sections,
        IReadOnlyList<string> Footer);
}

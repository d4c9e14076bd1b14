/*
 * Turns ticket lines into draw operations on fixed-width paper. Text width is the sum of per-glyph
 * advance units, multiplied by the pixel size and divided by 2048. Layout picks one band font size
 * from the first table band, then walks the lines in order. It sends each kind to a helper that
 * wraps text and emits text, rule and strike operations through one shared LayoutState. That state
 * holds the vertical cursor Y and whether a rule was the last thing drawn. Operation count and
 * total height are both capped, and exceeding either throws TicketCompositionException.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.RegularExpressions;

namespace DraviLin.Shared.Printing.Tickets;

public static partial class TicketLayoutEngineV1
{
    public const int MaxOps = 20_000;
    public const int MaxHeightDots = 120_000;
    internal const int MaxPhoneResplits = 256;
    /// <summary>
    /// Rounds up, so any partial dot counts as a whole one: 3000 units at 24 px gives 72000 / 2048
    /// = 35.16, returned as 36.
    /// </summary>
    public static int Measure(string text, int px, bool bold) => (int)((TicketArialWidthsV1.Units(text, bold) * px + 2048 - 1) / 2048);
    /// <summary>
    /// Compares in unscaled units against the 2048-scaled limit, so the fit test itself involves no
    /// rounding of the text width.
    /// </summary>
    public static bool Fits(string text, int px, bool bold, int available) => TicketArialWidthsV1.Units(text, bold) * px <= ((long)Limit(available) * 2048);

    /// <summary>
    /// Only 97% of the available width is usable, floored: 576 gives 558.72, so 558. Zero or
    /// negative widths give 0.
    /// </summary>
    private static int Limit(int available) =>
        available <= 0 ? 0 : (int)Math.Floor((decimal)available * 0.97m);

    /// <summary>
    /// Always returns at least one line, possibly empty. Pieces keep their trailing separators and
    /// each emitted line is trimmed at the end.
    /// </summary>
    public static List<string> Wrap(string text, int px, bool bold, int available,
        bool breakAtCommas = true, bool keepWhole = false, bool keepPhoneRuns = false)
    {
        var result = new List<string>();
        // With keepWhole the whole text is a single piece, so it is broken only by the character
        // fallback when it is too wide.
        var pieces = keepWhole
            ? new List<(string Text, bool PhoneAtomic)> { (text.Trim(), false) }
            : keepPhoneRuns
                ? PhonePieces(text.Trim(), breakAtCommas)
                : Pieces(text.Trim(), breakAtCommas).Select(piece => (piece, false)).ToList();
        var current = string.Empty;
        var resplits = 0;
        for (var pieceIndex = 0; pieceIndex < pieces.Count; pieceIndex++)
        {
            var (piece, phoneAtomic) = pieces[pieceIndex];
            var candidate = current + piece;
            // The fit test ignores trailing spaces, so a space ending the candidate never pushes
            // it over the limit.
            if (Fits(candidate.TrimEnd(), px, bold, available)) { current = candidate; continue; }
            if (phoneAtomic && !Fits(piece.TrimEnd(), px, bold, available))
            {
                // The phone atom itself overflows (pathological narrow band):
                // re-split it at its inner spaces rather than overflowing the
                // line or emitting an unbounded character-level loop.  Bounded
                // (each pass splits into strictly finer atoms; never digit by
                // digit) and deterministic.  When it does not converge, fall
                // through to the approved character wrapping.
                if (++resplits > MaxPhoneResplits)
                {
                    // Restarts from scratch with ordinary pieces and discards all lines built so
                    // far. keepPhoneRuns is false there, so this recursion happens at most once.
                    return Wrap(text, px, bold, available, breakAtCommas, false, false);
                }
                // Replaces the atom with finer pieces and steps the index back, so the first of
                // them is retried against the current line.
                pieces.RemoveAt(pieceIndex);
                pieces.InsertRange(pieceIndex, SplitPhoneRun(piece));
                pieceIndex--;
                continue;
            }
            // The piece does not fit on the current line, so that line is flushed and the piece
            // starts a fresh one.
            if (current.TrimEnd().Length > 0)
            {
                result.Add(current.TrimEnd());
                Budget(result.Count);
            }
            string? processedPieceTail = null;
            {
                var start = 0;
                var trimmedEnd = piece.TrimEnd().Length;
                // While the rest of the piece, trailing spaces excluded, is too wide, its longest
                // fitting prefix becomes a line of its own. Math.Max keeps the range length from
                // going negative once start passes the trimmed end.
                while (!FitsRange(piece, start, Math.Max(start, trimmedEnd), px, bold, available))
                {
                    var takeChars = LongestFittingPrefix(piece, start, px, bold, available);
                    result.Add(piece.Substring(start, takeChars));
                    Budget(result.Count);
                    start += takeChars;
                }
                processedPieceTail = start == 0 ? piece : piece[start..];
            }
            // The leftover of the piece opens the next line, so following pieces can still be
            // appended to it.
            current = processedPieceTail;
        }
        // Empty input still yields one empty line, so callers always advance at least one line
        // box.
        if (current.TrimEnd().Length > 0 || result.Count == 0) { result.Add(current.TrimEnd()); }
        return result;
    }

    private static void Budget(int count)
    {
        // Allows at most MaxOps wrapped lines per call.
        if (count > MaxOps) { throw new TicketCompositionException("layout_budget_exceeded"); }
    }

    /// <summary>
    /// Sums rune advances over the range and stops as soon as the scaled width passes the limit.
    /// </summary>
    private static bool FitsRange(string text, int start, int end, int px, bool bold, int available)
    {
        var limit = (long)Limit(available) * 2048;
        long width = 0;
        foreach (var rune in text.AsSpan(start, end - start).EnumerateRunes())
        {
            width += TicketArialWidthsV1.Advance(rune.Value, bold);
            if (width * px > limit) { return false; }
        }
        return true;
    }

    /// <summary>
    /// Returns the number of chars from start in the longest prefix that fits, counting a surrogate
    /// pair as one step. If not even one step fits, it still returns that first code point, so the
    /// loop in Wrap always moves forward.
    /// </summary>
    private static int LongestFittingPrefix(string text, int start, int px, bool bold, int available)
    {
        var limit = (long)Limit(available) * 2048;
        var length = text.Length;
        long width = 0;
        var scanned = start;
        var highSurrogatePending = false;
        var bestEnd = 0;
        int end;
        for (var next = start; next < length; next = end)
        {
            end = next + (char.IsHighSurrogate(text[next]) && next + 1 < length ? 2 : 1);
            while (scanned < end)
            {
                var c = text[scanned];
                // A lone high surrogate that ended the previous step was charged as U+FFFD; that
                // charge is swapped here for the advance of the joined code point.
                if (highSurrogatePending && char.IsLowSurrogate(c))
                {
                    var replacementSurrogate = TicketArialWidthsV1.Advance(0xFFFD, bold);
                    width += TicketArialWidthsV1.Advance(
                        char.ConvertToUtf32(text[scanned - 1], c),
                        bold) - replacementSurrogate;
                    highSurrogatePending = false;
                    scanned++;
                }
                else if (char.IsHighSurrogate(c))
                {
                    highSurrogatePending = false;
                    if (scanned + 1 < end && char.IsLowSurrogate(text[scanned + 1]))
                    {
                        width += TicketArialWidthsV1.Advance(
                            char.ConvertToUtf32(c, text[scanned + 1]),
                            bold);
                        scanned += 2;
                    }
                    else
                    {
                        width += TicketArialWidthsV1.Advance(0xFFFD, bold);
                        // Stays pending only when the unpaired high surrogate is the last char of
                        // this step.
                        highSurrogatePending = scanned + 1 == end;
                        scanned++;
                    }
                }
                else
                {
                    highSurrogatePending = false;
                    // Stray low surrogates are measured as U+FFFD.
                    width += TicketArialWidthsV1.Advance(char.IsLowSurrogate(c) ? 0xFFFD : c, bold);
                    scanned++;
                }
            }
            // Stops at the first step that overflows; bestEnd keeps the last prefix that fit.
            if (width * px > limit) { break; }
            bestEnd = end - start;
        }
        if (bestEnd == 0)
        {
            bestEnd = char.IsHighSurrogate(text[start]) && length - start > 1 ? 2 : 1;
        }
        return bestEnd;
    }

    /// <summary>
    /// Matches digit groups separated by single spaces, with an optional leading + and an optional
    /// second number after " / ", not touching a letter or digit on either side.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}])\+?\d+(?: \d+)*(?: / \d+(?: \d+)*)?(?![\p{L}\p{N}])", RegexOptions.CultureInvariant)]
    private static partial Regex PhoneRunPattern();

    // A run is a phone when it holds at least seven digits and either starts
    // with + or 0 or contains a group of three or more digits.
    internal static bool IsPhoneRun(string run) =>
        run.Count(char.IsAsciiDigit) >= 7
            && (run[0] is '+' or '0'
                || run.Split(new[] { ' ', '/' }, StringSplitOptions.RemoveEmptyEntries)
                      .Any(group => group.Length >= 3));

    // Each phone run becomes a single atom together with one trailing space,
    // so a wrap lands before the whole phone rather than inside it.  The text
    // around it is split into ordinary pieces.
    private static List<(string Text, bool PhoneAtomic)> PhonePieces(string text, bool breakAtCommas)
    {
        var result = new List<(string Text, bool PhoneAtomic)>();
        var start = 0;
        foreach (Match match in PhoneRunPattern().Matches(text))
        {
            // Matches that are not phones are skipped without moving start, so they stay inside
            // the surrounding ordinary text.
            if (match.Index < start || !IsPhoneRun(match.Value)) { continue; }
            if (match.Index > start)
            {
                result.AddRange(Pieces(text[start..match.Index], breakAtCommas).Select(piece => (piece, false)));
            }
            var end = match.Index + match.Length;
            // Takes in one following space so the atom carries its own separator.
            if (end < text.Length && text[end] == ' ') { end++; }
            result.Add((text[match.Index..end], true));
            start = end;
        }
        if (start < text.Length)
        {
            result.AddRange(Pieces(text[start..], breakAtCommas).Select(piece => (piece, false)));
        }
        return result;
    }

    // An oversized phone atom is re-split at its inner spaces only ('/' kept on
    // its group); never broken below whole groups.
    private static List<(string Text, bool PhoneAtomic)> SplitPhoneRun(string run)
    {
        var trimmed = run.TrimEnd();
        // The first split is at " / ", keeping the slash with the first part, and both halves stay
        // atomic: "123 456 / 789 012 " becomes "123 456 / " and "789 012 ". Later splits are at
        // each space and produce non-atomic groups.
        var slash = trimmed.IndexOf(" / ", StringComparison.Ordinal);
        if (slash > 0 && slash + 3 < trimmed.Length)
        {
            return [(run[..(slash + 3)], true), (run[(slash + 3)..], true)];
        }
        var result = new List<(string Text, bool PhoneAtomic)>();
        var start = 0;
        for (var index = 0; index < run.Length; index++)
        {
            if (run[index] != ' ') { continue; }
            result.Add((run[start..(index + 1)], false));
            start = index + 1;
        }
        if (start < run.Length) { result.Add((run[start..], false)); }
        result.RemoveAll(group => group.Text.Length == 0);
        // Never returns an empty list, so Wrap's replacement always inserts at least one piece.
        return result.Count > 0 ? result : [(run, false)];
    }

    /// <summary>
    /// Breaks after a space, hyphen, slash or optional comma unless a space follows, so a run of
    /// spaces stays on the earlier piece. "a-b, c" gives "a-", "b, ", "c".
    /// </summary>
    private static List<string> Pieces(string text, bool breakAtCommas)
    {
        var pieces = new List<string>();
        var current = new StringBuilder();
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            current.Append(character);
            var nextWhitespace = index + 1 < text.Length && text[index + 1] == ' ';
            if (character == ' ' && !nextWhitespace ||
                (character is '-' or '/' || (breakAtCommas && character == ',')) && !nextWhitespace)
            {
                pieces.Add(current.ToString()); current.Clear();
            }
        }
        if (current.Length > 0) { pieces.Add(current.ToString()); }
        return pieces;
    }

    internal static TicketLayoutV1 Layout(IReadOnlyList<TicketLineV1> lines, TicketMetricsV1 metrics)
    {
        var state = new LayoutState(metrics);
        // The band size is fixed once from the first table band. It serves every band and also
        // caps Title lines.
        var bandText = lines.FirstOrDefault(line => line.Kind == TicketLineKindV1.TableBand)?.Body ?? string.Empty;
        var bandPx = BandSize(bandText, metrics);
        foreach (var line in lines)
        {
            switch (line.Kind)
            {
                case TicketLineKindV1.Logo:
                    // The logo box is 60% of the paper width, centred and 80 dots tall. The cursor
                    // then moves 88 dots, the box plus an 8-dot gap.
                    var logoWidth = (int)(metrics.WidthDots * 0.6m);
                    state.Logo = new TicketLogoBoxV1(line.Url!, (metrics.WidthDots - logoWidth) / 2, state.Y, logoWidth, 80);
                    state.Advance(88);
                    state.AfterRule = false;
                    break;
                case TicketLineKindV1.RuleThick:
                case TicketLineKindV1.RuleThin:
                    state.Advance(metrics.RuleMargin);
                    var thickness = line.Kind == TicketLineKindV1.RuleThick ? 4 : 2;
                    state.Rule(line.Kind, thickness);
                    state.Advance(metrics.RuleMargin);
                    state.AfterRule = true;
                    break;
                case TicketLineKindV1.TableBand:
                    Band(state, line, bandPx);
                    break;
                case TicketLineKindV1.NumberRow:
                    NumberRow(state, line);
                    break;
                case TicketLineKindV1.WaiterRow:
                case TicketLineKindV1.DateRow:
                // Waiter, date and every kind not listed elsewhere are laid out as plain text
                // lines. Tail, although listed later, draws nothing.
                default:
                    var px = metrics.Px(line.Font);
                    if (line.Kind == TicketLineKindV1.Title) { px = Math.Min(px, bandPx); }
                    TextLine(state, line, px);
                    break;
                case TicketLineKindV1.Tail:
                    break;
            }
        }
        // Leaves 136 dots below the last content, with a minimum ticket height of 440 dots.
        var height = Math.Max(state.Y + 136, 440);
        if (height > MaxHeightDots) { throw new TicketCompositionException("layout_budget_exceeded"); }
        return new TicketLayoutV1("ticket-standard-1", metrics.PaperWidthMm, metrics.WidthDots, height,
            state.Logo, state.Ops.ToImmutable());
    }

    /// <summary>
    /// Tries M, then 85% and 70% of M (floored at N) on a single bold line. Failing those, it takes
    /// the largest size from M down to N that wraps into two lines or fewer, or else N. For M=40
    /// the ratio sizes are 34 and 28.
    /// </summary>
    internal static int BandSize(string text, TicketMetricsV1 metrics)
    {
        var width = metrics.TextWidth;
        if (Fits(text, metrics.M, true, width)) { return metrics.M; }
        // 85% and then 70% of M, never below N.
        foreach (var ratio in new[] { TicketMetricsV1.Round(0.85m * metrics.M), TicketMetricsV1.Round(0.7m * metrics.M) })
        {
            var almost = Math.Max(ratio, metrics.N);
            if (Fits(text, almost, true, width)) { return almost; }
        }
        for (var px = metrics.M; px >= metrics.N; px--)
        {
            if (Wrap(text, px, true, width).Count <= 2) { return px; }
        }
        return metrics.N;
    }

    /// <summary>
    /// Draws a 5-dot rule, padding, centred bold lines, padding and another 5-dot rule. AfterRule
    /// is then set so a following product gap is skipped.
    /// </summary>
    private static void Band(LayoutState state, TicketLineV1 line, int px)
    {
        var metrics = state.Metrics;
        state.Rule(TicketLineKindV1.TableBand, 5);
        state.Advance(metrics.BandPadding);
        foreach (var part in Wrap(line.Body, px, true, metrics.TextWidth))
        {
            state.Centered(line.Kind, part, px, true);
        }
        state.Advance(metrics.BandPadding);
        state.Rule(TicketLineKindV1.TableBand, 5);
        state.AfterRule = true;
    }

    private static void NumberRow(LayoutState state, TicketLineV1 line)
    {
        var metrics = state.Metrics;
        state.Advance(line.SpaceBefore);
        var id = line.Body;
        var right = line.Right;
        var width = metrics.TextWidth;
        if (id.Length > 0)
        {
            // Synthetic numbers are wrapped at body size T, not bold.
            if (line.Synthetic)
            {
                state.Wrapped(line.Kind, id, metrics.T, false);
            }
            else if (right is not null && Measure(id, metrics.N, true) + metrics.T + Measure(right, metrics.T, false) <= Limit(width))
            {
                // Number and right-hand text share one line.
                var baseline = state.Y + TicketMetricsV1.BaselineOffset(metrics.N);
                state.Text(line.Kind, 10, baseline, id, metrics.N, true);
                var rightWidth = Measure(right, metrics.T, false);
                // The right text is right-aligned to the far text edge at 10 plus the text width.
                state.Text(line.Kind, 10 + width - rightWidth, baseline, right, metrics.T, false);
                state.Advance(TicketMetricsV1.LineBox(metrics.N));
                // Cleared so the right text is not drawn a second time below.
                right = null;
            }
            else
            {
                // The first of N and P that fits; otherwise body size T.
                var px = new[] { metrics.N, metrics.P }.FirstOrDefault(candidate => Fits(id, candidate, true, width));
                state.Wrapped(line.Kind, id, px == 0 ? metrics.T : px, true);
            }
        }
        if (right is not null)
        {
            // Right text that could not share the number's line goes on its own lines, tagged as a
            // waiter row.
            state.Wrapped(TicketLineKindV1.WaiterRow, right, metrics.T, false);
        }
        state.AfterRule = false;
    }

    private static void TextLine(LayoutState state, TicketLineV1 line, int px)
    {
        var metrics = state.Metrics;
        state.Advance(line.SpaceBefore);
        // The gap before a product is added only when a rule was not drawn just before.
        if (line.ProductGap && !state.AfterRule) { state.Advance(metrics.GapBeforeProduct); }
        if (line.Align == TicketAlignV1.Center)
        {
            foreach (var part in Wrap(line.Body, px, line.BodyBold, metrics.TextWidth, keepWhole: line.KeepWhole))
            {
                state.Centered(line.Kind, part, px, line.BodyBold);
            }
            state.Advance(line.SpaceAfter);
            state.AfterRule = false;
            return;
        }
        var indent = line.IndentLevel switch { 1 => metrics.Indent1, 2 => metrics.Indent2, _ => 0 };
        // 10 is the left margin every operation uses.
        var left = 10 + indent;
        var right = 10 + metrics.TextWidth;
        var amountWidth = line.Amount is null ? 0 : Measure(line.Amount, px, line.AmountBold);
        // The body loses the amount's width plus a T-sized gap when an amount is present.
        var availableWidth = right - left - (line.Amount is null ? 0 : amountWidth + metrics.T);
        var prefixWidth = line.Prefix is null ? 0 : Measure(line.Prefix, px, line.PrefixBold);
        // The prefix width is taken off here and added to later lines' x, so continuation lines
        // hang under the body.
        var wrapped = Wrap(line.Body, px, line.BodyBold, availableWidth - prefixWidth,
            line.BreakAtCommas, keepPhoneRuns: line.KeepPhoneRuns);
        for (var index = 0; index < wrapped.Count; index++)
        {
            var baseline = state.Y + TicketMetricsV1.BaselineOffset(px);
            if (index == 0 && line.Prefix is not null)
            {
                if (line.PrefixBold == line.BodyBold)
                {
                    // Same font, style and baseline: prefix and body are drawn
                    // as one run.
                    var joined = line.Prefix + wrapped[0];
                    var op = state.Text(line.Kind, left, baseline, joined, px, line.BodyBold);
                    if (line.Struck)
                    {
                        state.Strike(line.Kind, op, px);
                    }
                }
                else
                {
                    // When styles differ, the prefix is drawn separately with trailing spaces
                    // trimmed, and the body starts at prefixWidth.
                    var prefixOp = state.Text(line.Kind, left, baseline, line.Prefix.TrimEnd(), px, line.PrefixBold);
                    if (line.Struck)
                    {
                        state.Strike(line.Kind, prefixOp, px);
                    }
                    // An empty first body line draws nothing but still advances a line box.
                    if (wrapped[0].Length > 0)
                    {
                        var op = state.Text(line.Kind, left + prefixWidth, baseline, wrapped[0], px, line.BodyBold);
                        if (line.Struck)
                        {
                            state.Strike(line.Kind, op, px);
                        }
                    }
                }
            }
            else if (wrapped[index].Length > 0)
            {
                var op = state.Text(line.Kind, left + prefixWidth, baseline, wrapped[index], px, line.BodyBold);
                if (line.Struck)
                {
                    state.Strike(line.Kind, op, px);
                }
            }
            if (index == 0 && line.Amount is not null)
            {
                // The amount appears only on the first line, right-aligned.
                state.Text(line.Kind, right - amountWidth, baseline, line.Amount, px, line.AmountBold);
            }
            state.Advance(TicketMetricsV1.LineBox(px));
        }
        state.Advance(line.SpaceAfter);
        state.AfterRule = false;
    }

    /// <summary>
    /// Y starts at the 10-dot margin. AfterRule starts true so a product gap is skipped at the top
    /// of the ticket.
    /// </summary>
    private sealed class LayoutState(TicketMetricsV1 metrics)
    {
        public TicketMetricsV1 Metrics { get; } = metrics;
        public ImmutableArray<TicketDrawOpV1>.Builder Ops { get; } = ImmutableArray.CreateBuilder<TicketDrawOpV1>();
        public int Y { get; private set; } = 10;
        public bool AfterRule { get; set; } = true;
        public TicketLogoBoxV1? Logo { get; set; }

        public void Advance(int dots)
        {
            Y += dots;
            if (Y > MaxHeightDots) { throw new TicketCompositionException("layout_budget_exceeded"); }
        }

        /// <summary>
        /// y is the baseline and height is the full line box for the size.
        /// </summary>
        public TicketDrawOpV1 Text(TicketLineKindV1 kind, int x, int baseline, string text, int px, bool bold) => Add(new(
            TicketDrawOpKindV1.Text, kind, x, baseline, Measure(text, px, bold),
            TicketMetricsV1.LineBox(px), px, bold, text));

        public void Rule(TicketLineKindV1 kind, int height)
        {
            Add(new(TicketDrawOpKindV1.Rule, kind, 10, Y, Metrics.TextWidth, height, 0, false, null));
            Advance(height);
        }

        public void Strike(TicketLineKindV1 kind, TicketDrawOpV1 run, int px)
        {
            // The strike sits 30% of px above the baseline, 8% of px thick with a minimum of 2. At
            // 50 px that is 15 dots up and 4 thick.
            Add(new(TicketDrawOpKindV1.Strike, kind, run.X,
                run.Y - TicketMetricsV1.Round(0.30m * px), run.Width,
                Math.Max(2, TicketMetricsV1.Round(0.08m * px)), 0, false, null));
        }

        public void Centered(TicketLineKindV1 kind, string text, int px, bool bold)
        {
            var width = Measure(text, px, bold);
            // Clamped to the left margin when the text is wider than the text area.
            var x = 10 + Math.Max(0, (Metrics.TextWidth - width) / 2);
            if (text.Length > 0) { Text(kind, x, Y + TicketMetricsV1.BaselineOffset(px), text, px, bold); }
            Advance(TicketMetricsV1.LineBox(px));
        }

        public void Wrapped(TicketLineKindV1 kind, string text, int px, bool bold, int indent = 0)
        {
            foreach (var part in Wrap(text, px, bold, Metrics.TextWidth - indent))
            {
                if (part.Length > 0) { Text(kind, 10 + indent, Y + TicketMetricsV1.BaselineOffset(px), part, px, bold); }
                Advance(TicketMetricsV1.LineBox(px));
            }
        }

        private TicketDrawOpV1 Add(TicketDrawOpV1 op)
        {
            // Throws before the list would exceed MaxOps operations.
            if (Ops.Count >= MaxOps) { throw new TicketCompositionException("layout_budget_exceeded"); }
            Ops.Add(op);
            return op;
        }
    }
}

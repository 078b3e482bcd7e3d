/*
 * Turns a ReceiptDocument into an ESC/POS byte stream for a thermal printer, or into a list of
 * text lines for tests. Encode walks the blocks in order. QR and barcode blocks become printer
 * commands directly. Every other block goes through Lines, which lays it out in fixed character
 * columns using Wrap, Pair, Table and Signature. Write then turns each line into alignment, size,
 * bold and ASCII bytes. Layout reuses the same Lines path and replaces QR and barcode blocks with
 * placeholder lines. Most text passes through ToPrintable first, so non-ASCII characters are
 * mapped before output.
 */
using System.Text;
using QuavaRix.Printing.Receipts;

namespace QuavaRix.Printing.EscPos;

/// <summary>
/// الجزء المشفّر من <see cref="ReceiptDocument"/> لطابعات الحرارية (ESC/POS).
/// </summary>
public static class EscPosEncoder
{
    private const byte Esc = 0x1B, Gs = 0x1D, Lf = 0x0A;

    public static byte[] Encode(ReceiptDocument receipt, EscPosOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        var opts = options ?? EscPosOptions.Default;
        // ESC @ resets the printer to its defaults, and ESC t 0 selects character code table 0,
        // before any block is written.
        var bytes = new List<byte> { Esc, (byte)'@', Esc, (byte)'t', 0x00 };

        foreach (var block in receipt.Blocks)
        {
            // A QR code is always centred and followed by a line feed. Barcode adds its own feed,
            // so that branch does not add one.
            if (block is QrBlock qr)
            {
                Align(bytes, ReceiptAlign.Center);
                Qr(bytes, qr.Payload);
                bytes.Add(Lf);
                continue;
            }
            if (block is BarcodeBlock barcode)
            {
                Align(bytes, ReceiptAlign.Center);
                Barcode(bytes, barcode);
                continue;
            }

            foreach (var line in Lines(block, opts.Columns))
                Write(bytes, line);
        }

        Align(bytes, ReceiptAlign.Left);
        // ESC d feeds n lines, and n must fit in one byte. FeedLines of 300 is sent as 255, and a
        // negative value is sent as 0.
        bytes.AddRange(new byte[] { Esc, (byte)'d', (byte)Math.Clamp(opts.FeedLines, 0, 255) });
        if (opts.Cut)
            bytes.AddRange(new[] { Gs, (byte)'V', (byte)0x42, (byte)0x00 }); // feed to cut position, partial cut

        return [.. bytes];
    }

    /// <summary>
    /// المخطط النصي للاختبار: ما ستطبعه الطابعة لكن قبل خلطه ببايتات الأوامر.
    /// يعتمد <see cref="Layout(ReceiptDocument, int)"/> البساط الذي تعتمد <see cref="Encode(ReceiptDocument, EscPosOptions?)"/>،
    /// فاختبار الأول اختبارٌ للثاني.
    /// </summary>
    public static IReadOnlyList<EscPosLine> Layout(ReceiptDocument receipt, int columns = 48)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // Placeholders are cut to the column width by Plain. The columns default of 48 need not
        // match the EscPosOptions.Columns used by Encode.
        return receipt.Blocks.SelectMany(block => block switch
        {
            QrBlock qr => (IEnumerable<EscPosLine>)[Plain("[QR] " + qr.Payload, ReceiptAlign.Center, columns)],
            BarcodeBlock bc => [Plain("[CODE128] " + bc.Payload, ReceiptAlign.Center, columns)],
            _ => Lines(block, columns)
        }).ToList();
    }

    /// <summary>
    /// Maps text to one ASCII character per input character, except that "…" becomes three dots and
    /// a CR before LF is dropped. For example, "A—b…" becomes "A-b...", and any character not
    /// listed becomes '?'. Null is treated as an empty string.
    /// </summary>
    public static string ToPrintable(string? text)
    {
        var sb = new StringBuilder((text ?? string.Empty).Length);
        var source = text ?? string.Empty;
        for (var i = 0; i < source.Length; i++)
        {
            var c = source[i];
            // Every printable U+0020–U+007E passes through UNCHANGED.
            if (c >= ' ' && c <= '~') { sb.Append(c); continue; }
            switch (c)
            {
                case '·': sb.Append('.'); break;
                case '•': sb.Append('*'); break;
                case '×': sb.Append('x'); break;
                case '−' or '–' or '—' or '‒': sb.Append('-'); break;
                case '…': sb.Append("..."); break;
                case '‘' or '’': sb.Append('\''); break;
                case '“' or '”': sb.Append('"'); break;
                case '\t': sb.Append(' '); break;
                case '\n': sb.Append('\n'); break;
                // A lone CR becomes a newline. In a CRLF pair the CR is skipped, so the LF that
                // follows produces one newline.
                case '\r': if (i + 1 >= source.Length || source[i + 1] != '\n') sb.Append('\n'); break;
                default: sb.Append('?'); break;
            }
        }
        return sb.ToString();
    }

    // ------------------------------------------------------------------

    private static IEnumerable<EscPosLine> Lines(ReceiptBlock block, int cols)
        => block switch
        {
            TextBlock t => Wrap(ToPrintable(t.Text), cols, t.MaxLines).Select(l => new EscPosLine(t.Align, t.Size >= 11, [new EscPosSegment(l, t.Bold)])),
            PairBlock p => Pair(p, cols),
            RuleBlock r => [new EscPosLine(ReceiptAlign.Left, false, [new EscPosSegment(new string(r.Thickness >= 0.8 ? '=' : '-', cols))])],
            BannerBlock b => Wrap(ToPrintable(b.Text), cols, 0).Select(l => new EscPosLine(ReceiptAlign.Center, true, [new EscPosSegment(l, true)])),
            SpaceBlock s => Enumerable.Repeat(new EscPosLine(ReceiptAlign.Left, false, []), s.Height >= 5 ? Math.Max(1, (int)Math.Round(s.Height / 10.0)) : 0),
            TableBlock t => Table(t, cols),
            SignatureBlock s => Signature(s, cols),
            _ => []
        };

    private static EscPosLine Plain(string text, ReceiptAlign align, int cols)
        => new(align, false, [new EscPosSegment(text.Length > cols ? text[..cols] : text)]);

    private static IEnumerable<EscPosLine> Pair(PairBlock p, int cols)
    {
        var label = ToPrintable(p.Label);
        var value = ToPrintable(p.Value);
        var tall = Math.Max(p.LabelSize, p.ValueSize) >= 12;

        if (p.Layout == PairLayout.LabelColumn)
        {
            // PDF draws the label in the WIDTH column to the LEFT of the value.
            var labelCols = Math.Clamp((int)Math.Round(p.LabelWidth / SaleReceipt.ContentWidth * cols), 4, cols / 2);
            var valueLines = Wrap(value, cols - labelCols, p.ValueMaxLines);
            for (var i = 0; i < valueLines.Count; i++)
            {
                // The label appears only on the first value line and is cut to one less than its
                // column, so a space always separates it from the value.
                var cell = i == 0 ? Fit(label, labelCols - 1).PadRight(labelCols) : new string(' ', labelCols);
                yield return new EscPosLine(ReceiptAlign.Left, false,
                [new EscPosSegment(cell, p.LabelBold), new EscPosSegment(valueLines[i], p.ValueBold)]);
            }
            yield break;
        }

        // The label and value share one line only when they fit with at least one space between
        // them and neither holds a line break. Otherwise the label wraps on the left and the value
        // wraps on the right.
        if (label.Length + 1 + value.Length <= cols && !label.Contains('\n') && !value.Contains('\n'))
        {
            yield return new EscPosLine(ReceiptAlign.Left, tall,
            [
                new EscPosSegment(label, p.LabelBold),
                new EscPosSegment(new string(' ', cols - label.Length - value.Length)),
                new EscPosSegment(value, p.ValueBold)
            ]);
            yield break;
        }
        foreach (var l in Wrap(label, cols, p.LabelMaxLines)) yield return new EscPosLine(ReceiptAlign.Left, tall, [new EscPosSegment(l, p.LabelBold)]);
        // On this fallback path the label lines are left-aligned and the value lines follow them
        // right-aligned.
        foreach (var l in Wrap(value, cols, p.ValueMaxLines)) yield return new EscPosLine(ReceiptAlign.Right, tall, [new EscPosSegment(l, p.ValueBold)]);
    }

    private static IEnumerable<EscPosLine> Table(TableBlock t, int cols)
    {
        // Column widths are DERIVED from the table itself — never hard-coded. A column with a width
        // fits its header and longest cell; every auto column then shares what remains.
        var widths = new int[t.Columns.Count];
        var fixedSpace = 0;
        for (var c = 0; c < t.Columns.Count; c++)
        {
            if (t.Columns[c].Width is not null)
            {
                var longest = t.Rows.Select(r => c < r.Cells.Count ? ToPrintable(r.Cells[c].Text).Length : 0).DefaultIfEmpty(0).Max();
                widths[c] = Math.Max(t.Columns[c].Header.Length, longest);
                // The extra 1 reserves the single space that Row puts before each fixed column.
                // For example, Qty (header 3) and Price (longest cell 6) give 4 + 7 = 11.
                fixedSpace += widths[c] + 1;
            }
        }
        var autoCols = t.Columns.Count(c => c.Width is null);
        // With 48 columns, 11 fixed and one auto column, the share is 37. Each auto column gets at
        // least 4 characters, even if the line then overflows.
        var share = autoCols == 0 ? 0 : Math.Max(4, (cols - fixedSpace) / autoCols);
        for (var c = 0; c < t.Columns.Count; c++)
            if (t.Columns[c].Width is null) widths[c] = share;

        // Header cells are always bold and are placed with the same widths and alignments as the
        // rows.
        yield return new EscPosLine(ReceiptAlign.Left, false, Row([.. t.Columns.Select(c => c.Header)], [.. t.Columns.Select(_ => true)], t, widths));
        if (t.HeaderRule is not null)
            yield return new EscPosLine(ReceiptAlign.Left, false, [new EscPosSegment(new string('-', cols))]);

        foreach (var row in t.Rows)
        {
            // Rows with fewer cells than columns are padded with empty cells.
            var cells = t.Columns.Select((_, c) => c < row.Cells.Count ? row.Cells[c] : new ReceiptCell(string.Empty, 0)).ToList();
            // Only the first auto-width column wraps. Its extra lines leave every other column
            // blank. With no auto column, each row prints as a single line.
            var flex = Array.FindIndex(t.Columns.ToArray(), c => c.Width is null);
            var nameLines = flex >= 0 ? Wrap(ToPrintable(cells[flex].Text), widths[flex], cells[flex].MaxLines) : [""];
            for (var i = 0; i < nameLines.Count; i++)
            {
                var texts = cells.Select((cell, c) => c == flex ? nameLines[i] : i == 0 ? ToPrintable(cell.Text) : string.Empty).ToList();
                var bolds = cells.Select(c => c.Bold).ToList();
                yield return new EscPosLine(ReceiptAlign.Left, false, Row(texts, bolds, t, widths));
            }
            // Sub-lines span the full width with no line limit.
            foreach (var sub in row.SubLines)
                foreach (var l in Wrap(ToPrintable(sub.Text), cols, 0))
                    yield return new EscPosLine(ReceiptAlign.Left, false, [new EscPosSegment(l, sub.Bold)]);
        }
    }

    private static IReadOnlyList<EscPosSegment> Row(IReadOnlyList<string> texts, IReadOnlyList<bool> bold, TableBlock t, int[] widths)
    {
        var segs = new List<EscPosSegment>();
        for (var c = 0; c < widths.Length; c++)
        {
            var fitted = Fit(texts[c], widths[c]);
            var cell = t.Columns[c].Align switch
            {
                ReceiptAlign.Center => fitted.PadLeft((widths[c] + fitted.Length) / 2).PadRight(widths[c]),
                ReceiptAlign.Right => fitted.PadLeft(widths[c]),
                _ => fitted.PadRight(widths[c])
            };
            // Only fixed-width columns after the first get a separating space. Auto columns rely
            // on their share's padding instead.
            if (c > 0 && t.Columns[c].Width is not null) segs.Add(new EscPosSegment(" "));
            segs.Add(new EscPosSegment(cell, bold[c]));
        }
        return segs;
    }

    private static IEnumerable<EscPosLine> Signature(SignatureBlock s, int cols)
    {
        // At 48 columns each underscore run is 20 characters with an 8-space gap. Below 16 columns
        // each run stays at 8.
        var line = Math.Max(8, cols / 2 - 4);
        var gap = cols - 2 * line;
        yield return new EscPosLine(ReceiptAlign.Left, false, []);
        yield return new EscPosLine(ReceiptAlign.Left, false, [new EscPosSegment(new string('_', line) + new string(' ', gap) + new string('_', line))]);
        var left = Fit(ToPrintable(s.Left), line);
        var right = Fit(ToPrintable(s.Right), line);
        // The Wide style centres each caption under its own line. Otherwise the left caption
        // starts at the margin and the right caption ends at the last column.
        var caption = s.Style == SignatureStyle.Wide
            ? left.PadLeft((line + left.Length) / 2).PadRight(line) + new string(' ', gap)
              + right.PadLeft((line + right.Length) / 2).PadRight(line)
            : left.PadRight(cols - right.Length) + right;
        yield return new EscPosLine(ReceiptAlign.Left, false, [new EscPosSegment(caption.TrimEnd())]);
    }

    /// <summary>
    /// Truncates without marking the cut. A negative width yields an empty string.
    /// </summary>
    private static string Fit(string text, int width) => text.Length <= width ? text : text[..Math.Max(0, width)];

    /// <summary>Word-wraps to <paramref name="width"/> chars, hard-splitting a run longer than the
    /// width, bounded to <paramref name="maxLines"/> like measure's <c>max_lines</c> (0 = unbounded).</summary>
    internal static IReadOnlyList<string> Wrap(string text, int width, int maxLines)
    {
        var lines = new List<string>();
        width = Math.Max(1, width);
        foreach (var raw in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            string? cur = null;
            foreach (var word in raw.Split(' '))
            {
                var candidate = cur is null ? word : cur + " " + word;
                if (candidate.Length <= width) { cur = candidate; continue; }
                if (cur is not null) lines.Add(cur);
                var token = word;
                // A word longer than the width is hard-split. At width 5, "ab cdefghij" gives
                // "ab", "cdefg", "hij".
                while (token.Length > width) { lines.Add(token[..width]); token = token[width..]; }
                cur = token;
            }
            // An empty source line still yields one empty line, so blank lines in the text are
            // kept.
            lines.Add(cur ?? string.Empty);
        }
        // Lines past maxLines are dropped silently, with no ellipsis.
        if (maxLines > 0 && lines.Count > maxLines) return lines.Take(maxLines).ToList();
        return lines;
    }

    private static void Write(List<byte> bytes, EscPosLine line)
    {
        Align(bytes, line.Align);
        // GS ! with 0x01 doubles the height only. It is set on every line, so a tall line does not
        // leak into the next.
        bytes.AddRange(new byte[] { Gs, (byte)'!', (byte)(line.DoubleHeight ? 0x01 : 0x00) });
        foreach (var seg in line.Segments)
        {
            bytes.AddRange(new byte[] { Esc, (byte)'E', (byte)(seg.Bold ? 1 : 0) });
            // Characters that cannot be encoded as ASCII are replaced by the encoder, which is why
            // callers pass text through ToPrintable.
            bytes.AddRange(Encoding.ASCII.GetBytes(seg.Text));
        }
        // Bold is switched off before the line feed, so the next line starts out regular.
        bytes.AddRange(new byte[] { Esc, (byte)'E', 0x00 });
        bytes.Add(Lf);
    }

    private static void Align(List<byte> bytes, ReceiptAlign align)
        => bytes.AddRange(new byte[] { Esc, (byte)'a', align switch { ReceiptAlign.Center => 1, ReceiptAlign.Right => 2, _ => 0 } });

    // GS ( k: model → module size → error correction → store → print. Module size pinned to 6.
    private static void Qr(List<byte> bytes, string payload)
    {
        var data = Encoding.UTF8.GetBytes(payload);
        // pL and pH count the three bytes cn, fn and m along with the data. A 20-byte payload
        // gives 23, sent as 0x17 and 0x00.
        var lo = (byte)((data.Length + 3) & 0xFF);
        var hi = (byte)((data.Length + 3) >> 8);
        bytes.AddRange(new byte[] { Gs, (byte)'(', (byte)'k', 0x04, 0x00, 0x31, 0x41, 0x32, 0x00 }); // model 2
        // Function 0x43 sets the module size, here 6 dots.
        bytes.AddRange(new byte[] { Gs, (byte)'(', (byte)'k', 0x03, 0x00, 0x31, 0x43, 0x06 });
        bytes.AddRange(new byte[] { Gs, (byte)'(', (byte)'k', 0x03, 0x00, 0x31, 0x45, 0x31 }); // E=1
        // Function 0x50 stores the data in the symbol buffer. Function 0x51 then prints what was
        // stored, which is why the store must come first.
        bytes.AddRange(new byte[] { Gs, (byte)'(', (byte)'k', lo, hi, 0x31, 0x50, 0x30 });
        bytes.AddRange(data);
        bytes.AddRange(new byte[] { Gs, (byte)'(', (byte)'k', 0x03, 0x00, 0x31, 0x51, 0x30 });
    }

    private static void Barcode(List<byte> bytes, BarcodeBlock b)
    {
        // "{B" selects CODE128 code set B for the ASCII payload that follows.
        var data = Encoding.ASCII.GetBytes("{B" + ToPrintable(b.Payload));
        // The height is scaled by 203/72. A height of 36 gives 101.5, which rounds half to even to
        // 102, and the result is clamped to the one-byte range 1 to 255.
        var height = (byte)Math.Clamp((int)Math.Round(b.Height * 203.0 / 72.0), 1, 255);
        // GS w 2 sets the module width. GS H 2 prints the human-readable text below the bars, and
        // 0 hides it.
        bytes.AddRange(new byte[] { Gs, (byte)'h', height, Gs, (byte)'w', 2, Gs, (byte)'H', (byte)(b.ShowText ? 2 : 0) });
        // GS k 0x49 takes a one-byte length, so the data is cut to 255 bytes to match the length
        // it declares.
        bytes.AddRange(new byte[] { Gs, (byte)'k', 0x49, (byte)Math.Min(255, data.Length) });
        bytes.AddRange(data.Take(255));
        bytes.Add(Lf);
    }
}

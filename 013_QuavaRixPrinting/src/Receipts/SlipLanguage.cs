using System;
using System.Collections.Generic;
using System.Linq;
using QuavaRix.Printing.Layout;

namespace QuavaRix.Printing.Receipts;

/// <summary>
/// The slip language seam: one app-wide language. English is the exact
/// pass-through — the same object comes back. In Urdu mode the wired
/// localizer returns the right-to-left Urdu translation.
/// </summary>
public static class SlipLanguage
{
    /// <summary>Wired at app start for Urdu mode; null keeps English.</summary>
    public static Func<ReceiptDocument, ReceiptDocument>? Localize { get; set; }

    public static ReceiptDocument Apply(ReceiptDocument receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // Already-RTL documents must not be localized a second time.
        return receipt.RightToLeft || Localize is null ? receipt : Localize(receipt);
    }
}

/// <summary>
/// Urdu translation for the English document builders: a slip document is
/// translated after it is built, phrase by phrase against the supplied
/// mapping, and the result is marked right-to-left.
/// </summary>
public static class UrduSlip
{
    /// <summary>
    /// The document with every mapped phrase replaced by its Urdu text and
    /// RightToLeft set. Unmapped words pass through unchanged.
    /// </summary>
    public static ReceiptDocument Translate(
        ReceiptDocument receipt, IReadOnlyDictionary<string, string> urdu)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        ArgumentNullException.ThrowIfNull(urdu);
        var words = new Words(urdu);
        return receipt with
        {
            RightToLeft = true,
            Blocks = receipt.Blocks.Select(b => Block(b, words)).ToList(),
        };
    }

    /// <summary>Translate one free string.</summary>
    public static string Text(string text, IReadOnlyDictionary<string, string> urdu)
    {
        return new Words(urdu).Text(text);
    }

    private static ReceiptBlock Block(ReceiptBlock block, Words w)
    {
        return block switch
        {
            TextBlock t => t with { Text = w.Text(t.Text) },
            PairBlock p =>
                p with { Label = w.Text(p.Label), Value = w.Text(p.Value) },
            BannerBlock banner =>
                banner with { Text = w.Text(banner.Text), LetterSpacing = 0 },
            TableBlock table => table with
            {
                Columns = table.Columns.Select(col => col with { Header = w.Text(col.Header) }).ToList(),
                Rows = table.Rows.Select(r => new ReceiptRow(
                    r.Cells.Select(cell => cell with { Text = w.Text(cell.Text) }).ToList(),
                    r.SubLines.Select(sub => sub with { Text = w.Text(sub.Text) }).ToList())).ToList(),
            },
            SignatureBlock sig =>
                sig with { Left = w.Text(sig.Left), Right = w.Text(sig.Right) },
            _ => block,
        };
    }

    /// <summary>
    /// Whole-phrase replacement with a trailing colon folded in; otherwise
    /// word-bounded phrases, longest key first, one case-insensitive hit at a
    /// time — never re-substituting inside a replacement.
    /// </summary>
    private sealed class Words
    {
        private readonly Dictionary<string, string> _whole =
            new(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<char, List<(string Key, string Value)>> _byFirst = new();

        public Words(IReadOnlyDictionary<string, string> urdu)
        {
            // Longest keys go first, so within each first-letter slot FirstOrDefault picks the
            // longest phrase that matches. TryAdd then keeps the first value for keys that match
            // without regard to case.
            foreach (var (key, value) in urdu
                         .Where(kv => kv.Key.Trim().Length > 0 && kv.Value.Trim().Length > 0)
                         .OrderByDescending(kv => kv.Key.Trim().Length))
            {
                var phrase = key.Trim();
                _whole.TryAdd(phrase, value.Trim());
                // Slots are keyed by the upper-case first letter to match the upper-cased lookup
                // in Text.
                if (!_byFirst.TryGetValue(char.ToUpperInvariant(phrase[0]), out var slot))
                {
                    _byFirst[char.ToUpperInvariant(phrase[0])] = slot = [];
                }

                slot.Add((phrase, value.Trim()));
            }
        }

        public string Text(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                // Null, empty and whitespace input comes back exactly as it was given.
                return text;
            }

            var trimmed = text.Trim();
            var suffix = trimmed.EndsWith(':') ? ":" : string.Empty;
            // "Status :" is looked up as "Status", and the colon goes back on after the Urdu text.
            if (_whole.TryGetValue(suffix.Length > 0 ? trimmed[..^1].TrimEnd() : trimmed, out var whole))
            {
                return whole + suffix;
            }

            // Text is copied through one character at a time and a match jumps past its key, so
            // replaced text is never scanned again.
            var sb = new System.Text.StringBuilder(text.Length);
            var i = 0;
            while (i < text.Length)
            {
                if (WordStart(text, i) && _byFirst.TryGetValue(char.ToUpperInvariant(text[i]), out var slot))
                {
                    var key = slot.FirstOrDefault(c =>
                        string.Compare(text, i, c.Key, 0, c.Key.Length, StringComparison.OrdinalIgnoreCase) == 0
                        && WordEnd(text, i + c.Key.Length));
                    if (key.Key is not null)
                    {
                        sb.Append(key.Value);
                        i += key.Key.Length;
                        continue;
                    }
                }

                sb.Append(text[i]);
                i++;
            }

            return sb.ToString();
        }

        private static bool WordStart(string text, int i)
            => i == 0 || !char.IsLetterOrDigit(text[i - 1]);

        private static bool WordEnd(string text, int end)
            => end >= text.Length || !char.IsLetterOrDigit(text[end]);
    }
}

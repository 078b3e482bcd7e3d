using System;
using System.Globalization;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.Sales;

/// <summary>
/// Invoice number generation.
/// <para>
/// • Default prefix 'INV'; default format PREFIX-00001.
/// • Sequence stored in settings (invoice_next_seq / invoice_prefix).
/// • Retail sale: only sales rows and <c>sales.invoice_number</c> are scanned.
/// • A wholesale bill shares the counter: both tables are scanned.
/// </para>
/// </summary>
public static class InvoiceNumbering
{
    public const string DefaultPrefix = "INV";

    private const string TillSequencePrefix = "invoice_next_seq_";

    /// <summary>Allocate the next RETAIL invoice number and persist the counter.</summary>
    public static InvoiceNumber NextRetail(DbSession session) => Next(session, includeWholesale: false, tag: SeriesTag(session));

    /// <summary>Allocate the next SHARED retail/wholesale invoice number and persist the counter.</summary>
    public static InvoiceNumber NextShared(DbSession session) => Next(session, includeWholesale: true, tag: string.Empty);

    /// <summary>Retail number without persisting (preview).</summary>
    public static InvoiceNumber PeekRetail(DbSession session) => Compute(session, includeWholesale: false, tag: SeriesTag(session));

    /// <summary>
    /// The connection's <see cref="Counter"/> tag, <em>unfiltered</em>. <see cref="SeriesTag"/> is the
    /// series invoice numbers use.
    /// </summary>
    public static string CounterTag(DbSession session) => session.Database.Counter?.Tag ?? string.Empty;

    /// <summary>The tag invoice numbers are minted under on this connection.</summary>
    public static string SeriesTag(DbSession session)
    {
        var tag = CounterTag(session);
        // A till tag only names a series when a writer series exists; otherwise numbers are minted
        // under the blank tag.
        return tag.Length > 0 && QuavaRix.Data.Replication.WriterSeries.Of(session) is not null ? tag : string.Empty;
    }

    /// <summary>
    /// Highest value stored under any tagged till counter key; writer counters (`…_w&lt;writer&gt;`)
    /// are not counted.
    /// </summary>
    private static long TillSeriesFloor(DbSession session)
    {
        var floor = 0L;
        foreach (var row in session.Query(
            "SELECT key, value FROM settings WHERE SUBSTR(key, 1, " + TillSequencePrefix.Length.ToString(CultureInfo.InvariantCulture) + ") = @prefix",
            new { prefix = TillSequencePrefix }))
        {
            var suffix = row.TextOrEmpty("key")[TillSequencePrefix.Length..];
            // A writer counter (`_w<writer>`) is a master's own counter, not a till tag's.
            if (suffix.Length > 0 && suffix[0] == 'w' && suffix.Length > 1
                && suffix[1..].All(char.IsAsciiDigit))
            {
                continue;
            }
            // An empty suffix or a value that is not an integer adds nothing, so the floor stays 0
            // when no till key parses.
            if (suffix.Length > 0 && TillNumbers.TryParseInt(row.Text("value") ?? string.Empty) is { } v && v > floor)
            {
                floor = v;
            }
        }
        return floor;
    }

    /// <summary>Counter family of a tag: tagged tills draw their own, blank till flows draw the shared one.</summary>
    public static string SequenceKey(string tag) => tag.Length > 0 ? TillSequencePrefix + tag : "invoice_next_seq";

    /// <summary>
    /// Trailing numeric suffix of an invoice number, or 0 when there is none.
    /// </summary>
    public static long HighestUsedFrom(string? used)
    {
        var number = used ?? string.Empty;
        // With no '-', LastIndexOf gives -1 and the whole string is parsed; "INV-00042" yields 42,
        // "INV-A-7" yields 7, and a null or non-numeric tail yields 0.
        return TillNumbers.TryParseInt(number[(number.LastIndexOf('-') + 1)..]) ?? 0L;
    }

    /// <summary>
    /// Pads to at least five digits and never truncates: 42 gives "INV-00042", 123456 gives
    /// "INV-123456".
    /// </summary>
    public static string Format(string prefix, long sequence) =>
        prefix + "-" + sequence.ToString(CultureInfo.InvariantCulture).PadLeft(5, '0');

    /// <summary>
    /// The prefix guard every invoice lookup shares. The prefix can be user-edited, and a bare
    /// <c>LIKE ? || '%'</c> would treat its <c>%</c>/<c>_</c> as wildcards.
    /// </summary>
    private static string UnderPrefix(string head) =>
        "SUBSTR(invoice_number, 1, " + head.Length.ToString(CultureInfo.InvariantCulture) + ") = @head";

    private static InvoiceNumber Next(DbSession session, bool includeWholesale, string tag)
    {
        // The key comes out of the same computation so the counter that is stored is the one the
        // number was drawn from.
        var number = Compute(session, includeWholesale, tag, out var key);
        // Stores the value after the issued number; a Peek call never writes, so two previews can
        // show the same number.
        SettingsRepository.Set(session, key, number.NextSequence.ToString(CultureInfo.InvariantCulture));
        return number;
    }

    private static InvoiceNumber Compute(DbSession session, bool includeWholesale, string tag) =>
        Compute(session, includeWholesale, tag, out _);

    /// <summary>The master's own counter key.</summary>
    public static string MasterSequenceKey(long writer) => "invoice_next_seq_w" + writer.ToString(CultureInfo.InvariantCulture);

    private static InvoiceNumber Compute(DbSession session, bool includeWholesale, string tag, out string key)
    {
        if (tag.Length > 0)
        {
            key = SequenceKey(tag);
            return ComputeForTill(session, tag);
        }

        var series = QuavaRix.Data.Replication.WriterSeries.Of(session);
        var master = series is { OnMaster: true } ? series : null;
        // On a master the counter is the master's own, otherwise the shared one.
        key = master is null ? SequenceKey(tag) : MasterSequenceKey(master.Writer);
        var rows = session.Query("SELECT key, value FROM settings WHERE key IN ('invoice_prefix', @seqKey)",
            new { seqKey = key }).ToDictionary(r => r.TextOrEmpty("key"), r => r.Text("value") ?? string.Empty, StringComparer.Ordinal);
        // A master's own head replaces the configured prefix; a missing prefix setting falls back
        // to "INV", and a missing or unparsable counter to 1.
        var prefix = master?.Head ?? DartText.Trim(rows.TryGetValue("invoice_prefix", out var ip) ? ip : DefaultPrefix);
        var seq = TillNumbers.TryParseInt(rows.TryGetValue(key, out var sv) ? sv : "1") ?? 1L;
        // Without a writer series, the highest till counter ever drawn is a floor.
        if (series is null)
        {
            // Keeps a blank-tag flow from falling back below numbers tills have drawn; with till
            // counters at 40 and 57 and a shared counter at 12, seq becomes 57.
            seq = Math.Max(seq, TillSeriesFloor(session));
        }
        // Numbers of a nested till series ("INV-T2-00001") carry a further '-' and are left out.
        var underPrefix = UnderPrefix(prefix + "-") + " AND INSTR(SUBSTR(invoice_number, LENGTH(@head) + 1), '-') = 0";

        // Ordering by length first makes "INV-100000" outrank "INV-99999", which a plain text sort
        // would put below it; NULLS LAST keeps a blank number from being picked.
        var retail = session.QuerySingleOrDefault(
            "SELECT invoice_number FROM sales WHERE " + underPrefix + " " +
            "ORDER BY LENGTH(invoice_number) DESC NULLS LAST, invoice_number DESC LIMIT 1",
            new { head = prefix + "-" });
        if (includeWholesale)
        {
            var wholesale = session.QuerySingleOrDefault(
                "SELECT invoice_number FROM wholesale_sales WHERE " + underPrefix + " " +
                "ORDER BY LENGTH(invoice_number) DESC NULLS LAST, invoice_number DESC LIMIT 1",
                new { head = prefix + "-" });
            var maxSeq = Math.Max(retail is null ? 0L : HighestUsedFrom(retail.Text("invoice_number")),
                                  wholesale is null ? 0L : HighestUsedFrom(wholesale.Text("invoice_number")));
            // The counter only moves forward: a stored value above every existing bill is kept,
            // leaving a gap rather than reusing a lower number.
            if (maxSeq >= seq)
            {
                seq = maxSeq + 1;
            }
        }
        else if (retail is not null)
        {
            var maxSeq = HighestUsedFrom(retail.Text("invoice_number"));
            if (maxSeq >= seq)
            {
                seq = maxSeq + 1;
            }
        }

        // A stale counter must not mint a number a bill in either table already carries.
        if (!includeWholesale)
        {
            // The shared path skips this probe because both tables were already scanned for their
            // highest number; a retail number still has to avoid any wholesale bill that already
            // carries it.
            seq = PastUsedNumbers(session, prefix, seq);
        }

        return new InvoiceNumber(Format(prefix, seq), prefix, seq, seq + 1);
    }

    /// <summary>Advance `seq` past numbers any bill in either table already carries.</summary>
    private static long PastUsedNumbers(DbSession session, string prefix, long seq)
    {
        // Probes one number at a time until a free one is found, so a gap below the counter is
        // never reused, and a long run of taken numbers costs one query each.
        while (session.QuerySingleOrDefault(
            "SELECT 1 AS used WHERE EXISTS (SELECT 1 FROM sales WHERE invoice_number = @number) " +
            "OR EXISTS (SELECT 1 FROM wholesale_sales WHERE invoice_number = @number)",
            new { number = Format(prefix, seq) }) is not null)
        {
            seq++;
        }
        return seq;
    }

    /// <summary>
    /// Till numbering: the prefix is retail's head plus <c>-</c> plus the tag, and the highest
    /// number is looked up in <c>sales</c> only.
    /// </summary>
    private static InvoiceNumber ComputeForTill(DbSession session, string tag)
    {
        var tillKey = SequenceKey(tag);
        var rows = session.Query(
            "SELECT key, value FROM settings WHERE key IN ('invoice_prefix', @seqKey)",
            new { seqKey = tillKey })
            .ToDictionary(r => r.TextOrEmpty("key"), r => r.Text("value") ?? string.Empty, StringComparer.Ordinal);

        // A till prefix nests the tag, e.g. "INV-T2", so till numbers read "INV-T2-00001" and
        // never match the retail scan under "INV-".
        var prefix = DartText.Trim(rows.TryGetValue("invoice_prefix", out var pv) ? pv : DefaultPrefix) + "-" + tag;
        var seq = TillNumbers.TryParseInt(rows.TryGetValue(tillKey, out var sv) ? sv : "1") ?? 1L;

        // The trailing "-" stops tag "T2" from matching bills of tag "T20".
        var underPrefix = UnderPrefix(prefix + "-");
        var maxRow = session.QuerySingleOrDefault(
            "SELECT invoice_number FROM sales WHERE " + underPrefix + " " +
            "ORDER BY LENGTH(invoice_number) DESC NULLS LAST, invoice_number DESC LIMIT 1",
            new { head = prefix + "-" });
        if (maxRow is not null)
        {
            var maxSeq = HighestUsedFrom(maxRow.Text("invoice_number"));
            if (maxSeq >= seq)
            {
                seq = maxSeq + 1;
            }
        }

        seq = PastUsedNumbers(session, prefix, seq);

        return new InvoiceNumber(Format(prefix, seq), prefix, seq, seq + 1);
    }
}

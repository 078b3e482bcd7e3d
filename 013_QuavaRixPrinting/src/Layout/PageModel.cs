using System.Linq;
using System.Text;

namespace QuavaRix.Printing.Layout;

/// <summary>An immutable, rendered page: a <see cref="Width"/>×<see cref="Height"/> poin yang berisi daftar
/// <see cref="Ops"/>. Sebuah <see cref="PrintDocument"/> terdiri dari satu atau lebih halaman.</summary>
public sealed class PageModel
{
    /// <summary>Membangun halaman dari ukuran dan daftar operasi gambar yang sudah diurutkan.</summary>
    /// <param name="width">Lebar halaman dalam poin.</param>
    /// <param name="height">Tinggi halaman dalam poin.</param>
    /// <param name="ops">Daftar operasi gambar pada halaman.</param>
    public PageModel(double width, double height, IReadOnlyList<DrawOp> ops)
    {
        // Stores the ops list as given; later changes to the same list show up in this page.
        Width = width;
        Height = height;
        Ops = ops;
    }

    /// <summary>Lebar halaman dalam poin.</summary>
    public double Width { get; }

    /// <summary>Tinggi halaman dalam poin.</summary>
    public double Height { get; }

    /// <summary>Daftar operasi gambar pada halaman, dalam urutan dieksekusi (dari belakang ke depan).</summary>
    public IReadOnlyList<DrawOp> Ops { get; }

    /// <summary>The page's visible text as a list of lines. Text operations are ordered by baseline,
    /// then by x; a baseline step larger than <c>0.45 x</c> the smaller glyph size starts a new line.
    /// The pieces of one line are joined with <c>" | "</c> in x order.</summary>
    public IReadOnlyList<string> TextLines()
    {
        var lines = new List<string>();
        var buffer = new List<TextOp>();
        // Sorting by baseline first makes the greedy grouping below see text top to bottom, so a
        // line only ever grows downward.
        foreach (var op in Ops.OfType<TextOp>().OrderBy(t => t.Baseline).ThenBy(t => t.X))
        {
            if (buffer.Count > 0)
            {
                // Compares against the lowest baseline in the current line, not the first one, so
                // slightly staggered pieces chain into one line.
                var last = buffer.MaxBy(t => t.Baseline)!;
                var minSize = buffer.Min(t => t.Style.Size);
                // Uses the smallest size seen in the line or the new piece; e.g. 10pt and 8pt text
                // gives 0.45 × 8 = 3.6pt of allowed baseline drift.
                var tolerance = 0.45 * Math.Min(minSize, op.Style.Size);
                if (op.Baseline - last.Baseline > tolerance)
                {
                    // Pieces are re-sorted by x here because the outer sort only orders by x
                    // within an exact baseline tie.
                    lines.Add(string.Join(" | ", buffer.OrderBy(t => t.X).Select(t => t.Text)));
                    buffer.Clear();
                }
            }
            buffer.Add(op);
        }

        // Flushes the last open line; a page with no text yields an empty list.
        if (buffer.Count > 0)
            lines.Add(string.Join(" | ", buffer.OrderBy(t => t.X).Select(t => t.Text)));
        return lines;
    }
}

/// <summary>A finished layout made of one or more <see cref="PageModel"/>s, with a text dump of its
/// pages.</summary>
public sealed class PrintDocument
{
    /// <summary>Membangun dokumen dari judul (untuk nama file ekspor), ukuran kertas target, dan halaman-halamannya.</summary>
    /// <param name="title">Judul dokumen (dipakai sebagai nama file PDF/PNG bila diekspor).</param>
    /// <param name="paper">Ukuran kertas target yang diminta desain (roll atau surat).</param>
    /// <param name="pages">Daftar halaman yang berisi operasi gambar.</param>
    public PrintDocument(string title, PaperKind paper, IReadOnlyList<PageModel> pages)
    {
        Title = title;
        Paper = paper;
        Pages = pages;
    }

    /// <summary>Judul dokumen; dipakai sebagai nama file saat ekspor PDF/PNG.</summary>
    public string Title { get; }

    /// <summary>Ukuran kertas *target* yang diminta oleh desain (roll atau surat), bukan ukuran
    /// halaman aktual.</summary>
    public PaperKind Paper { get; }

    /// <summary>Daftar halaman yang berisi operasi gambar.</summary>
    public IReadOnlyList<PageModel> Pages { get; }

    /// <summary>The visible text of every page, line by line; with more than one page each page is
    /// preceded by a <c>--- page N ---</c> line.</summary>
    public string Dump()
    {
        var sb = new StringBuilder();
        for (var pageIndex = 0; pageIndex < Pages.Count; pageIndex++)
        {
            // A single-page document gets no page marker, so roll output reads as plain lines.
            if (Pages.Count > 1)
                sb.Append("--- page ").Append((pageIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" ---\n");
            foreach (var line in Pages[pageIndex].TextLines())
                sb.Append(line).Append('\n');
        }

        return sb.ToString();
    }
}

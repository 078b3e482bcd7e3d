namespace QuavaRix.Printing.Layout;

/// <summary>Position of a page within a document. The page count is only known after the body has
/// been paginated, so header/footer are first measured with <c>Count=0</c> and painted later with the
/// real count.</summary>
/// <param name="Number">Halaman aktual yang sedang dirender.</param>
/// <param name="Count">Jumlah total halaman (0 pada pass pertama untuk keperluan layout).</param>
public readonly record struct PageInfo(int Number, int Count);

/// <summary>A document's physical page size, margin and per-page header/footer. Body, header and
/// footer are laid out at <see cref="ContentWidth"/>.</summary>
public sealed class PageTemplate
{
    /// <summary>Physical width of a page in points.</summary>
    public required double Width { get; init; }

    /// <summary>Physical height of one page in points.</summary>
    public required double Height { get; init; }

    /// <summary>Margin on all sides of the page (default: all zero).</summary>
    public EdgeInsets Margin { get; init; }

    /// <summary>Header widget factory per page, given its <see cref="PageInfo"/>. Null = no header.</summary>
    public Func<PageInfo, Widget>? Header { get; init; }

    /// <summary>Footer widget factory per page, given its <see cref="PageInfo"/>. Null = no footer.</summary>
    public Func<PageInfo, Widget>? Footer { get; init; }

    /// <summary><see cref="Width"/> minus the horizontal margin on both sides.</summary>
    public double ContentWidth => Width - Margin.Horizontal;
}

/// <summary>Lays a <see cref="Widget"/> tree out into a <see cref="PrintDocument"/>. Two modes:
/// <see cref="Roll"/> (one continuous page exactly as tall as the content, header/footer ignored) and
/// <see cref="Pages"/> (the body split over fixed-size pages, each with header and footer).</summary>
public static class Paginator
{
    /// <summary>Slack allowed when checking whether a row still fits on the current page, so that
    /// floating-point rounding does not push an exactly fitting row onto the next page.</summary>
    private const double Epsilon = 0.01;

    /// <summary>Lays the whole <paramref name="body"/> out at the template's content width and paints it
    /// onto a single page whose height is the body's height plus the vertical margin.</summary>
    /// <param name="title">Judul dokumen (dipakai sebagai nama file PDF/PNG bila diekspor).</param>
    /// <param name="template">Token layout halaman (lebar, margin, header, footer).</param>
    /// <param name="body">Pohon widget isi dokumen yang akan di-layout.</param>
    /// <returns>Dokumen dengan satu halaman panjang sesuai isi body.</returns>
    /// <exception cref="ArgumentNullException">Dipicu bila <paramref name="template"/> atau
    /// <paramref name="body"/> bernilai null.</exception>
    public static PrintDocument Roll(string title, PageTemplate template, Widget body)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(body);

        // Loose constraints let the body take its natural height, which then decides the page
        // height.
        var laid = body.Layout(Constraints.Loose(template.ContentWidth));
        var pageHeight = laid.Height + template.Margin.Vertical;
        var recording = new RecordingCanvas();
        laid.Paint(recording, template.Margin.Left, template.Margin.Top);
        // The paper kind is always Roll80 here, whatever the template size.
        return new PrintDocument(title, PaperKind.Roll80, [new PageModel(template.Width, pageHeight, recording.Ops)]);
    }

    /// <summary>Lays out the body blocks (an <see cref="ISplittable"/> block yields several rows), then
    /// assigns the rows to pages greedily: a row goes on the current page unless it would exceed the
    /// usable height (page height minus vertical margin minus that page's header and footer heights,
    /// plus <see cref="Epsilon"/>). A page always takes at least one row. Header and footer are measured
    /// per page with <c>Count=0</c> and painted with the final page count.</summary>
    /// <param name="title">Judul dokumen (dipakai sebagai nama file PDF/PNG bila diekspor).</param>
    /// <param name="paper">Ukuran kertas target yang diminta desain.</param>
    /// <param name="template">Token layout halaman (lebar, margin, header, footer).</param>
    /// <param name="body">Daftar widget isi dokumen yang akan di-layout; tiap widget boleh <see cref="ISplittable"/>
    /// agar bisa dipotong di tengah pergantian halaman.</param>
    /// <returns>Dokumen multi-halaman; tiap <see cref="PageModel"/> berisi header, sebagian isi
    /// dokumen, dan footer pada posisi yang sesuai.</returns>
    public static PrintDocument Pages(string title, PaperKind paper, PageTemplate template, IReadOnlyList<Widget> body)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(body);

        // Header, footer and body rows all share this width constraint, so they line up at the
        // left margin.
        var slices = Constraints.Loose(template.ContentWidth);
        var rows = new List<Laid>(body.Count);
        foreach (var block in body)
        {
            if (block is ISplittable splittable)
                rows.AddRange(splittable.Slices(slices));
            else
                rows.Add(block.Layout(slices));
        }

        var pages = new List<List<(Laid Row, double Y)>>();
        var headerHeights = new List<double>();
        var footerHeights = new List<double>();

        List<(Laid Row, double Y)>? current = null;
        double available = 0;
        double used = 0;

        void NewPage()
        {
            // Count is 0 because the total is unknown while pages are still being filled; heights
            // measured here must not depend on it.
            var info = new PageInfo(pages.Count + 1, 0);
            var h = template.Header?.Invoke(info)?.Layout(slices).Height ?? 0;
            var f = template.Footer?.Invoke(info)?.Layout(slices).Height ?? 0;
            current = [];
            pages.Add(current);
            headerHeights.Add(h);
            footerHeights.Add(f);
            // Usable body height for this page; each page can differ when the header or footer
            // changes with the page number.
            available = template.Height - template.Margin.Vertical - h - f;
            used = 0;
        }

        NewPage();
        foreach (var row in rows)
        {
            // The used > 0 check keeps a row taller than a whole page on the current empty page
            // instead of opening endless new pages.
            if (used > 0 && used + row.Height > available + Epsilon)
                NewPage();
            // Y is relative to the top of the body area; the header height is added only at paint
            // time.
            current!.Add((row, used));
            used += row.Height;
        }

        var models = new List<PageModel>(pages.Count);
        for (var i = 0; i < pages.Count; i++)
        {
            // Second pass: the real page count is now known, so header and footer are built again
            // with it.
            var info = new PageInfo(i + 1, pages.Count);
            var canvas = new RecordingCanvas();
            var contentTop = template.Margin.Top;
            template.Header?.Invoke(info)?.Layout(slices).Paint(canvas, template.Margin.Left, contentTop);
            foreach (var (row, y) in pages[i])
                row.Paint(canvas, template.Margin.Left, contentTop + headerHeights[i] + y);
            // The footer is anchored to the page bottom using the height measured in the first
            // pass, so a footer that grows once the real count is known can overlap the margin.
            template.Footer?.Invoke(info)?.Layout(slices).Paint(canvas, template.Margin.Left,
                template.Height - template.Margin.Bottom - footerHeights[i]);
            models.Add(new PageModel(template.Width, template.Height, canvas.Ops));
        }

        return new PrintDocument(title, paper, models);
    }
}

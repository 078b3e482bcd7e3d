namespace QuavaRix.Domain.Reports;

/// <summary>
/// Which columns a register draws: the same data and the same totals at a different width.
/// </summary>
public static class RegisterColumns
{
    /// <summary>Every column the document holds, first-seen order, de-duplicated.</summary>
    public static IReadOnlyList<string> Of(RegisterDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Order is taken from the first section that names a column, so a column picker lists
        // columns as they first appear.
        return document.Sections.SelectMany(s => s.Columns).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The same register with the hidden columns struck out of every section, header,
    /// row and total cell alike, so the columns stay in step however narrow they get. A
    /// section left with no visible column passes through untouched.
    /// </summary>
    public static RegisterDocument Without(RegisterDocument document, IReadOnlySet<string> hidden)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(hidden);
        // With nothing hidden, the same instance comes back and no copies are made.
        if (hidden.Count == 0) return document;

        return document with
        {
            Sections = document.Sections.Select(section =>
            {
                // The kept indexes come from the section's own header and are reused for rows and
                // totals, so cells stay under the right heading even when sections order their
                // columns differently.
                var keep = Enumerable.Range(0, section.Columns.Count)
                    .Where(i => !hidden.Contains(section.Columns[i])).ToList();
                // A section is never reduced to zero columns. If every column is hidden, the
                // section is shown whole.
                if (keep.Count == 0) return section;
                return section with
                {
                    Columns = Pick(section.Columns, keep),
                    Rows = section.Rows.Select(r => r with { Cells = Pick(r.Cells, keep) }).ToList(),
                    Total = section.Total is null ? null : Pick(section.Total, keep),
                };
            }).ToList(),
        };
    }

    /// <summary>Index-aligned elements; an index past the end is no element at all.</summary>
    internal static IReadOnlyList<T> Pick<T>(IReadOnlyList<T> values, List<int> keep) =>
        keep.Where(i => i < values.Count).Select(i => values[i]).ToList();
}

using System.Linq;
using QuavaRix.Printing.Receipts;

namespace QuavaRix.Printing.EscPos;

/// <summary>A run of text with one style.</summary>
/// <param name="Text">Text to print.</param>
/// <param name="Bold">Whether to print it bold.</param>
public sealed record EscPosSegment(string Text, bool Bold = false);

/// <summary>One line of an ESC/POS document: an alignment, a size and styled
/// text runs.</summary>
public sealed record EscPosLine(ReceiptAlign Align, bool DoubleHeight,
    IReadOnlyList<EscPosSegment> Segments)
{
    /// <summary>The line's plain text, without any styling.</summary>
    public string Text => string.Concat(Segments.Select(s => s.Text));
}

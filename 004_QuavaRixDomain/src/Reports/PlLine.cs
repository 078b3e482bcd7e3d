
namespace QuavaRix.Domain.Reports;

/// <summary>
/// One line of the income statement, ready for any renderer.
///
/// Figures are doubles because that is what the renderers take, and the
/// amount is what the column carries. The pre-formatted text shows a
/// negative amount in brackets, so every renderer prints it the same way.
/// </summary>
public sealed record PlLine(
    string? Label,
    double Amount,
    string Text,
    bool Negative,
    bool Bold,
    bool Detail,
    string? Note,
    PlLineKind Kind = PlLineKind.Row
)
{
    // A regular row: negative amounts are written as their absolute value in
    // brackets, in rupees.
    internal static PlLine Row(string label, double amount, bool bold = false, bool detail = false, string? note = null)
    {
        // A zero amount counts as not negative, so it prints without brackets.
        var negative = amount < 0;
        var text = negative
            ? "(" + ReportText.Currency(Math.Abs(amount), "Rs.") + ")"
            : ReportText.Currency(amount, "Rs.");
        // The amount keeps its sign even though the text drops it, so totals and colouring read
        // from Amount and Negative rather than from the text.
        return new PlLine(label, amount, text, negative, bold, detail, note);
    }

    /// <summary>
    /// Rule and Gap carry no label or amount; renderers tell them apart from rows only by Kind.
    /// </summary>
    internal static readonly PlLine Rule = new(null, 0, string.Empty, false, false, false, null, PlLineKind.Rule);
    internal static readonly PlLine Gap = new(null, 0, string.Empty, false, false, false, null, PlLineKind.Gap);
}

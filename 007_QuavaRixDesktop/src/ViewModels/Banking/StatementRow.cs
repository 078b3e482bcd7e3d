using QuavaRix.Domain.Banking;

namespace QuavaRix.Desktop.ViewModels.Banking;

/// <summary>
/// One statement line, pre-formatted for the bank-statement grid. The raw
/// entry is kept alongside the display strings.
/// </summary>
public sealed record StatementRow(
    BankTransaction Entry,
    string Date,
    string Details,
    string Amount,
    string Balance,
    bool IsIn,
    bool BalanceNegative,
    bool HasSource,
    bool CanRemove);

/// <summary>
/// A labelled summary figure for the statement screen; Value arrives already formatted, and Tone
/// and Glyph are display hints.
/// </summary>
public sealed record StatementStat(string Label, string Value, string Tone, string Glyph);

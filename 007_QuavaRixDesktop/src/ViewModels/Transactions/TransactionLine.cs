using QuavaRix.Domain.DailyRegister;

namespace QuavaRix.Desktop.ViewModels.Transactions;

/// <summary>One money transaction, pre-formatted for the list.</summary>
public sealed record TransactionLine(
    MoneyTransaction Transaction,
    string Glyph,
    string Party,
    string Meta,
    string Note,
    string Amount,
    string AmountTone,
    string Chip,
    string ChipTone,
    string PrText);

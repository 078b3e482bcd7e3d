using QuavaRix.Domain.Banking;

namespace QuavaRix.Desktop.ViewModels.Banking;

/// <summary>
/// One bank account shown as a card, with its display strings already
/// composed so the view binds straight to them.
/// </summary>
public sealed record AccountCard(
    BankAccount Account,
    string Glyph,
    string BankName,
    string Title,
    string Number,
    string Balance,
    bool Overdrawn,
    bool CanClose);

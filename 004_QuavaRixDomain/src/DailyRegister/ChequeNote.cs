namespace QuavaRix.Domain.DailyRegister;

/// <summary>
/// The identity and standing of one cheque: its number, due date, bank and status.
/// </summary>
public sealed record ChequeNote(string Number, string DueDate, string BankName, string Status);

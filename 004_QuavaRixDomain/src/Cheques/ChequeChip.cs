namespace QuavaRix.Domain.Cheques;

/// <summary>
/// A cheque's status and the caption shown for it.
/// </summary>
public sealed record ChequeChip(string Status, string Caption);

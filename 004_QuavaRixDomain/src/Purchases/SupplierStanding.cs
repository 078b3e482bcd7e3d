namespace QuavaRix.Domain.Purchases;

/// <summary>
/// One row of a supplier's running standing: a bill raised, a payment made, an automatic settlement
/// credit, or a net balance. <paramref name="Value"/> carries the sign — positive is money out / owed,
/// negative is a payment or credit that reduced what is owed.
/// </summary>
public sealed record SupplierStanding(string Label, decimal Value, bool IsAdvance);

/// <summary>What the "Record as advance" confirmation should read for a given post amount.</summary>
/// <param name="Title">The confirmation title.</param>
/// <param name="Message">The confirmation body.</param>
/// <param name="ConfirmLabel">The affirmative button.</param>
/// <param name="CancelLabel">The negative button.</param>
public sealed record AdvanceConfirmation(string Title, string Message, string ConfirmLabel, string CancelLabel);

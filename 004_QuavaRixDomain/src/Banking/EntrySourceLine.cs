namespace QuavaRix.Domain.Banking;

/// <summary>One line of the sale behind a bank transaction.</summary>
public sealed record EntrySourceLine(string Name, decimal Quantity, decimal Price, decimal Total);

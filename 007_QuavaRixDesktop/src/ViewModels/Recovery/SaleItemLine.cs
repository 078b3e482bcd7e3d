namespace QuavaRix.Desktop.ViewModels.Recovery;

/// <summary>One sale line shown when a ledger row is expanded.</summary>
public sealed record SaleItemLine(string Product, string Qty, string Price, string Total);

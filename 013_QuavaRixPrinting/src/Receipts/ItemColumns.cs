namespace QuavaRix.Printing.Receipts;

/// <summary>
/// Column weights for the sales-item table.
/// </summary>
public sealed record ItemColumns(double Qty, double Rate, double Amount, double Name);

namespace QuavaRix.Domain.Reports;

/// <summary>One row in the recovered / pending column lists.</summary>
public sealed record RecoveryListRow(string Initial, string Name, string Village, int? Payments, string AmountText);

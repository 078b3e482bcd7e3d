namespace QuavaRix.Domain.DailyRegister;

/// <summary>One headline counter on a register tab's caption. Amount and Count are
/// optional because a tab need not show both.</summary>
/// <param name="Label">The row's caption, e.g. "Sale Amount".</param>
/// <param name="Amount">The sum, where the tab shows one.</param>
/// <param name="Count">The document total, where the tab shows one.</param>
public sealed record RegisterStat(string Label, decimal? Amount = null, int? Count = null);

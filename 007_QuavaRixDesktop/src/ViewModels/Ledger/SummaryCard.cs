namespace QuavaRix.Desktop.ViewModels.Ledger;

/// <summary>One summary card: its label, figure, tone and icon.</summary>
public sealed record SummaryCard(string Label, string Value, string Tone, string Icon);

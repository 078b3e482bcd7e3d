namespace QuavaRix.Desktop.ViewModels.Recovery;

/// <summary>One coloured stat box above a credit list ("X active, Y recovery").</summary>
public sealed record StatBox(string Label, string Value, string Tone);

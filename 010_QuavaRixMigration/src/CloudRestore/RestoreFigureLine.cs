namespace QuavaRix.Migration.CloudRestore;

/// <summary>One line of what a cloud restore answers with — what the cloud held against what the checked download holds, key by key.</summary>
public sealed record RestoreFigureLine(string Key, string Cloud, string Restored, bool Matches);

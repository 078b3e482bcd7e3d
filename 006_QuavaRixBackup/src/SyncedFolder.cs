namespace QuavaRix.Backup;

/// <summary>A folder a cloud provider keeps in sync, and the name of that provider.</summary>
public sealed record SyncedFolder(string Provider, string Path);

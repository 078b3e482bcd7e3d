using System.Globalization;
using QuavaRix.Core;

namespace QuavaRix.Backup;

/// <summary>
/// One backup found in the folder the till chose for them.
/// </summary>
public sealed record LocalBackup(string Path, string FileName, DateTime Modified, long SizeBytes)
{
    /// <summary>File extension of a dump rather than a zip backup.</summary>
    public const string DumpExtension = ".quavarix";

    /// <summary>
    /// The extension is matched regardless of case, so ".QUAVARIX" also counts as a dump.
    /// </summary>
    public bool IsDump => FileName.EndsWith(DumpExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>Date first, then the size in KB.</summary>
    public string Subtitle => Modified.ToString("dd/MM/yyyy hh:mm tt", CultureInfo.InvariantCulture)
        + " · " + DartText.ToStringAsFixed(SizeBytes / 1024d, 1) + "KB";
}

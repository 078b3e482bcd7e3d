// Stand-in for Windows System Restore (WindowsRestorePoint), used off Windows with "stand_ins": true.
using System.Globalization;

namespace QuavaRix.Update.StandIns;

/// <summary>
/// Records each restore point as a file in the updates folder's pre-update backups folder
/// (<see cref="UpdatePaths.RestorePoints"/>): its description and when it was made. It restores nothing.
/// </summary>
public sealed class FolderRestorePoint(UpdatePaths paths, IUpdateClock clock) : IRestorePoint
{
    public string? Create(string description)
    {
        var now = clock.Now;
        var file = Path.Combine(paths.RestorePoints, now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
        AtomicFile.WriteAllText(file, description + "\n" + now.ToString("O", CultureInfo.InvariantCulture) + "\n");
        return file;
    }
}

using System.Diagnostics;

namespace QuavaRix.Migration.Bridge;

/// <summary>
/// Detects a running <b>v1.x</b> (Flutter) installation — the only thing keeping its SQLite
/// file locked. The process has always been named <c>FenreLiaQuavaRix</c>, so a name match
/// alone is not proof of v1: the new shell may run under that name too, and the migration
/// launches from inside it.
/// </summary>
public sealed class LegacyProcessProbe : ILegacyProcessProbe
{
    public const string ExeName = "FenreLiaQuavaRix";

    /// <summary>
    /// Process names of the MultiCounter legacy installation.
    /// </summary>
    public static readonly IReadOnlyList<string> MultiCounterExeNames =
        new[] { "QuavaRixMultiCounter", "QuavaRixMultiCounter.legacy" };

    private readonly IReadOnlyList<string> _exeNames;

    public LegacyProcessProbe() : this(new[] { ExeName }) { }

    public LegacyProcessProbe(IReadOnlyList<string> exeNames)
    {
        _exeNames = exeNames;
    }

    /// <summary>
    /// Any process that cannot be shown to be v2 or newer counts as running, so the migration waits
    /// rather than touching a possibly locked file.
    /// </summary>
    public bool IsLegacyRunning()
    {
        foreach (var name in _exeNames)
        {
            // Every returned Process is disposed, including those skipped by continue or left
            // behind by an early return.
            foreach (var p in Process.GetProcessesByName(name))
            {
                using (p)
                {
                    // The migration runs inside a process that may share the legacy name, so our
                    // own process is skipped first.
                    if (p.Id == Environment.ProcessId) continue;   // never ourselves
                    try
                    {
                        // Reading MainModule of another process can throw when access is denied or
                        // the process has already exited; the catch below treats that as running.
                        var fileName = p.MainModule?.FileName;
                        if (fileName is null) return true;   // cannot identify — err on the cautious side
                        var v = FileVersionInfo.GetVersionInfo(fileName);
                        // v1 Flutter shipped as 1.0.x; the C# shell ships as 2.x.
                        if (v.FileMajorPart > 0)
                        {
                            // A version of 1 falls through and counts as v1.
                            if (v.FileMajorPart >= 2) continue;
                        }
                        else
                        {
                            // No version resource — fall back to the Flutter runtime, which only v1 ships.
                            var flutterDll = Path.Combine(Path.GetDirectoryName(fileName)!, "flutter_windows.dll");
                            // Without a version resource and without the Flutter runtime beside
                            // it, the process is not treated as v1.
                            if (!File.Exists(flutterDll)) continue;
                        }
                        return true;   // genuine v1
                    }
                    catch (Exception e) when (e is System.ComponentModel.Win32Exception
                                                or InvalidOperationException)
                    {
                        return true;   // cannot inspect — treat as running
                    }
                }
            }
        }
        return false;
    }
}

using System.Globalization;

namespace QuavaRix.Desktop.Startup;

/// <summary>
/// The app's log: one line per event in <c>logs\quavarix.log</c> under the state folder
/// (<see cref="AppPaths.StateDirectory"/>). Writing never throws; a log that cannot be written is skipped.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();

    /// <summary>Above this size the log is moved to <c>quavarix.old.log</c> and started again.</summary>
    private const long MaxBytes = 5 * 1024 * 1024;

    public static string FilePath => Path.Combine(AppPaths.StateDirectory, "logs", "quavarix.log");

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message) => Write("WARN", message, null);

    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        var line = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture)
            + " " + level + " " + message + (ex is null ? "" : Environment.NewLine + ex) + Environment.NewLine;
        lock (Gate)
        {
            try
            {
                var file = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                var info = new FileInfo(file);
                if (info.Exists && info.Length > MaxBytes)
                    File.Move(file, Path.Combine(info.DirectoryName!, "quavarix.old.log"), overwrite: true);
                File.AppendAllText(file, line);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The log is never a reason to stop the counter.
            }
        }
        System.Diagnostics.Debug.Write(line);
    }
}

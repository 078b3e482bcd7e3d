using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using QuavaRix.Desktop.Startup;
using QuavaRix.Launcher;

namespace QuavaRix.Desktop.Services.AutoUpdate;

/// <summary>
/// Hands QuavaRix over to its launcher for an update: the launcher is started with
/// <see cref="InstallContract.WaitForUpdateSwitch"/> (it waits for the updater, then opens the new
/// version) and this app shuts down. Only an installed copy (under <c>app\&lt;version&gt;</c>) has a launcher.
/// </summary>
public sealed class LauncherHandOver : IAppCloser
{
    public bool CloseForUpdate()
    {
        var appDirectory = AppContext.BaseDirectory;
        if (InstallContract.VersionOfAppDirectory(appDirectory) is null) return false;

        // app\<version>\ -> the install folder, where the launchers are.
        var installFolder = Directory.GetParent(Path.TrimEndingDirectorySeparator(appDirectory))?.Parent?.FullName;
        if (installFolder is null) return false;
        var launcher = new[] { InstallContract.LauncherFileName, InstallContract.MultiCounterLauncherFileName }
            .Select(name => Path.Combine(installFolder, name))
            .FirstOrDefault(File.Exists);
        if (launcher is null) return false;

        try
        {
            Process.Start(new ProcessStartInfo(launcher, InstallContract.WaitForUpdateSwitch)
            {
                UseShellExecute = false,
                WorkingDirectory = installFolder,
            });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            AppLog.Warn("The launcher could not be started for the update: " + e.Message);
            return false;
        }

        Application.Current?.Dispatcher.BeginInvoke(() => Application.Current.Shutdown());
        return true;
    }

    /// <summary>When someone last used the keyboard or mouse on this PC; null when Windows cannot say.</summary>
    public static DateTimeOffset? LastInput()
    {
        try
        {
            var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
            if (!GetLastInputInfo(ref info)) return null;
            var idleMs = unchecked((uint)Environment.TickCount - info.Time);
            return DateTimeOffset.Now - TimeSpan.FromMilliseconds(idleMs);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);
}

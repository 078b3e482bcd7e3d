using System.ComponentModel;
using System.Diagnostics;
using QuavaRix.Desktop.Startup;

namespace QuavaRix.Desktop.Support;

/// <summary>Opens a link in the user's default browser.</summary>
internal static class Browser
{
    /// <summary>Open <paramref name="url"/>. Returns false if the shell could not.</summary>
    public static bool TryOpen(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the shell so the default handler opens it; without
            // it the URL would be run as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            AppLog.Warn($"Could not open {url}: {ex.Message}");
            return false;
        }
    }
}

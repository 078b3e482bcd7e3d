using QuavaRix.Core;
using QuavaRix.Data.Server;
using QuavaRix.Desktop.Startup;
using QuavaRix.Licensing;

namespace QuavaRix.Desktop.Services.Database;

/// <summary>
/// A database that would not open, reported to support from the repair screen: the screen's details, this
/// PC's product and machine, and the end of the database setup log, sent through the app's error reports
/// (<see cref="ErrorReporting"/>) when they are on. The report is always written to the app's log.
/// </summary>
public sealed class DatabaseReport(
    LicenceApiClient licence,
    IMachineIdentity machine,
    LocalServerPaths paths,
    string productSlug,
    IClock clock,
    Func<ErrorReporting?> reporting)
{
    /// <summary>How much of the setup log goes with the report.</summary>
    private const int LogTailChars = 4000;

    /// <summary>True when the report was sent.</summary>
    public async Task<bool> SendAsync(string details, CancellationToken ct = default)
    {
        var text = $"{details}{Environment.NewLine}Product {productSlug}, machine {machine.GetMachineId()}, at {clock.Now:O}."
            + SetupLogTail();
        AppLog.Warn("Database report: " + text);
        if (reporting() is not { } errors) return false;
        return await errors.ReportAsync(new DatabaseProblemReport(text), "Repair the database", ct).ConfigureAwait(false);
    }

    private string SetupLogTail()
    {
        try
        {
            if (!File.Exists(paths.SetupLog)) return string.Empty;
            var log = File.ReadAllText(paths.SetupLog);
            return Environment.NewLine + "Database setup log (end):" + Environment.NewLine
                + (log.Length > LogTailChars ? log[^LogTailChars..] : log);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    /// <summary>The report's text as the error the report carries.</summary>
    private sealed class DatabaseProblemReport(string message) : Exception(message);
}

/*
 * Writes the update service's status and the print helper's pairing as label and value lines, with
 * the labels padded so the values line up in one column and every time formatted by When.
 */
using System.Globalization;
using QuavaRix.Update.Pipe;
using QuavaRix.Update.PrintHelper;

namespace QuavaRix.Update.Cli;

/// <summary>The update service's answers, as the command line prints them.</summary>
public static class StatusPrinter
{
    public static void Print(UpdateStatus status, TextWriter output)
    {
        output.WriteLine($"Update service:    {status.ServiceVersion} ({status.Role})");
        output.WriteLine($"Installed:         {status.InstalledVersion ?? "(unknown)"}");
        output.WriteLine($"Last check:        {When(status.LastCheck)}");
        output.WriteLine($"Last good check:   {When(status.LastCheckOk)}");
        // The available line joins version, state, source, an optional mandatory mark, the bytes
        // received out of the size, and when it installs.
        if (status.Available is { } available)
        {
            output.WriteLine($"Available:         {available.Version} ({available.State}, from {available.Source}"
                             + $"{(available.Mandatory ? ", mandatory" : "")}), {available.Received} of {available.Size} bytes,"
                             + $" installs {available.InstallWhen}");
        }
        else
        {
            output.WriteLine("Available:         nothing");
        }
        // The last install is printed only when present, and ", confirmed" is added only when it
        // was confirmed.
        if (status.LastInstall is { } last)
            output.WriteLine($"Last install:      {last.Version} over {last.PreviousVersion} at {When(last.Installed)}{(last.Confirmed ? ", confirmed" : "")}");
        if (status.NoReleaseKey) output.WriteLine("This build trusts no release key.");
        if (status.Problem is { } problem) output.WriteLine($"Problem:           {problem}");
    }

    public static void Print(PrintHelperPairing pairing, TextWriter output)
    {
        // The address always shows loopback with the pairing port, whether the helper is on or
        // off.
        output.WriteLine($"Print helper:      {(pairing.Enabled ? "on" : "off")}, 127.0.0.1:{pairing.Port}");
        // The code line appears only while a code is set; each paired browser then gets a line of
        // its own.
        if (pairing.Code is { } code)
            output.WriteLine($"Pairing code:      {code} (until {When(pairing.ExpiresAt)})");
        foreach (var browser in pairing.Paired)
            output.WriteLine($"Paired:            {browser.Label} from {browser.Origin}, last used {When(browser.LastUsed)}");
    }

    /// <summary>
    /// Converts to the machine's local time and formats with the invariant culture; a missing time
    /// prints as "never".
    /// </summary>
    private static string When(DateTimeOffset? at) =>
        at is { } value ? value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "never";
}

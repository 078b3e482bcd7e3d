using System.Globalization;
using System.Text;
using QuavaRix.Data.Server;
using Npgsql;

namespace QuavaRix.Migration.ServerBackup;

/// <summary>
/// The folder the installation puts its own copy of Postgres in, and what is run out
/// of it.
/// </summary>
public sealed record PgTools(string BinDirectory)
{
    public string PgDump => Path.Combine(BinDirectory, "pg_dump" + Exe);
    public string PgRestore => Path.Combine(BinDirectory, "pg_restore" + Exe);

    /// <summary>The programs' file ending: ".exe" on Windows, none on Linux (Debian's own server tools).</summary>
    private static string Exe => OperatingSystem.IsWindows() ? ".exe" : string.Empty;

    /// <summary>
    /// Finds the bin folder the installation is most likely to have come with,
    /// preferring the one the local server's configuration names, then the one the
    /// environment names, then the default install folder.
    /// </summary>
    /// <param name="config">The local server's configuration, when the installation has one.</param>
    public static PgTools? Find(LocalServerConfig? config = null)
    {
        // A folder counts only when both tools are in it.
        return new[] { config?.BinDirectory, Environment.GetEnvironmentVariable("QUAVARIX_PG_BIN"),
                       @"C:\Program Files\PostgreSQL\18\bin" }
            .Where(c => !string.IsNullOrWhiteSpace(c) && File.Exists(Path.Combine(c!, "pg_dump" + Exe)) && File.Exists(Path.Combine(c!, "pg_restore" + Exe)))
            .Select(c => new PgTools(c!))
            .FirstOrDefault();
    }

    /// <summary>The arguments that point a tool at a database, without the password.</summary>
    public static IEnumerable<string> ConnectionArguments(string connectionString)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        // Without a host in the connection string, the tools are pointed at the local machine over
        // IPv4.
        yield return "--host=" + (builder.Host ?? "127.0.0.1");
        yield return "--port=" + builder.Port.ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrEmpty(builder.Username))
            yield return "--username=" + builder.Username;
        // --no-password keeps a tool from stopping to ask for a password when PGPASSWORD is not
        // accepted.
        yield return "--no-password";
    }

    /// <summary>
    /// Runs a tool to the end, and allows nothing to hang there forever on a question
    /// no one is left to answer. The error output is read as well as the rest:
    /// sitting unread, it would fill its buffer and keep <c>WaitForExit</c> waiting on
    /// a tool that cannot finish.
    /// </summary>
    public static (int Exit, string Output) Run(string program, IEnumerable<string> arguments, string? password, TimeSpan timeout)
    {
        var start = new System.Diagnostics.ProcessStartInfo(program)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // An empty PGPASSWORD replaces any value inherited from this process's environment.
        start.Environment["PGPASSWORD"] = password ?? string.Empty;
        // What is written is UTF-8 whatever the platform's own encoding, and the
        // messages are asked for untranslated.
        start.Environment["PGCLIENTENCODING"] = "UTF8";
        start.Environment["LC_MESSAGES"] = "C";

        using var process = System.Diagnostics.Process.Start(start)
            ?? throw new InvalidOperationException(program + " could not be started.");
        // Both streams are read at once, before waiting, so neither can fill up and block the
        // tool.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(timeout))
        {
            // A tool that has already exited by the time it is killed is not an error; the timeout
            // is still reported.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw new TimeoutException($"{Path.GetFileName(program)} did not finish within {timeout.TotalMinutes:0} minutes.");
        }
        // The second wait with no timeout lets the redirected output finish being read after the
        // process has exited.
        process.WaitForExit();
        return (process.ExitCode, output.Result + errors.Result);
    }
}

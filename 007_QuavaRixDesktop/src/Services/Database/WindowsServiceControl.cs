using System.Diagnostics;
using System.ServiceProcess;
using QuavaRix.Data.Server;
using QuavaRix.Desktop.Startup;

namespace QuavaRix.Desktop.Services.Database;

/// <summary>
/// Reads the state of installed Windows services.
/// </summary>
public sealed partial class WindowsServiceControl : IServiceControl
{
    public ServiceState Query(string service)
    {
        try
        {
            using var controller = new ServiceController(service);
            // A service that is disabled is reported as Disabled, whatever its running status is.
            if (controller.StartType == ServiceStartMode.Disabled) return ServiceState.Disabled;
            return controller.Status switch
            {
                ServiceControllerStatus.Running => ServiceState.Running,
                ServiceControllerStatus.Stopped or ServiceControllerStatus.Paused => ServiceState.Stopped,
                ServiceControllerStatus.StartPending or ServiceControllerStatus.ContinuePending => ServiceState.StartPending,
                ServiceControllerStatus.StopPending or ServiceControllerStatus.PausePending => ServiceState.StopPending,
                _ => ServiceState.Unknown,
            };
        }
        catch (InvalidOperationException ex) when (ex.InnerException is System.ComponentModel.Win32Exception { NativeErrorCode: 1060 })
        {
            // 1060: the service is not installed.
            return ServiceState.Missing;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Other errors when querying, such as access being denied, are logged and reported as
            // Unknown instead of being thrown to the caller.
            AppLog.Warn($"The database service {service} could not be queried: {ex.Message}");
            return ServiceState.Unknown;
        }
    }
}

/// <summary>
/// Runs the bundled database setup script elevated, through the PC's own
/// Windows UAC prompt, to repair this PC's database server.
/// </summary>
public sealed class ElevatedSetupRunner : IElevatedSetup
{
    private readonly LocalServerPaths _paths;
    private readonly string? _appBaseDirectory;

    /// <param name="appBaseDirectory">The app's own folder; defaults to
    /// <see cref="AppContext.BaseDirectory"/>. Used to probe for the script when
    /// the recorded one is gone.</param>
    public ElevatedSetupRunner(LocalServerPaths paths, string? appBaseDirectory = null)
    {
        _paths = paths;
        _appBaseDirectory = appBaseDirectory;
    }

    public const string ScriptName = "quavarix-db-setup.ps1";

    /// <summary>Where the setup script and the install directory are: from the
    /// server record when its script still exists, otherwise probed from the
    /// app's location.</summary>
    public (string? Script, string? InstallDirectory) Locate()
    {
        var record = LocalServerConfig.Read(_paths);
        // A recorded script is used only while the file still exists. If the record has no install
        // directory, it is taken to be the script's grandparent folder.
        if (record?.SetupScript is { Length: > 0 } recorded && File.Exists(recorded))
            return (recorded, record.InstallDirectory ?? Path.GetDirectoryName(Path.GetDirectoryName(recorded)));

        // Without a record, the install directory is two levels above the app's
        // own folder, and the script sits in its pgsql folder.
        var baseDirectory = (_appBaseDirectory ?? AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var installDirectory = Path.GetDirectoryName(Path.GetDirectoryName(baseDirectory));
        var probed = installDirectory is null ? null : Path.Combine(installDirectory, "pgsql", ScriptName);
        // The install directory is returned even when the script is missing, but RunRepairAsync
        // still refuses without the script.
        return probed is not null && File.Exists(probed) ? (probed, installDirectory) : (null, installDirectory);
    }

    public async Task<(ElevatedRunResult, int)> RunRepairAsync(CancellationToken ct)
    {
        var (script, installDirectory) = Locate();
        if (script is null || installDirectory is null)
        {
            AppLog.Warn("Repair: the database setup step is not on this PC.");
            return (ElevatedRunResult.CouldNotStart, -1);
        }

        // powershell.exe, not the script itself: a .ps1 is not an executable
        // for ShellExecute. -NoProfile keeps a local profile from changing what
        // the step does; -WindowStyle Hidden keeps a console window from showing.
        var arguments = $"""-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File "{script}" -InstallDir "{installDirectory}" -Version "{Company.Version}" -Repair""";

        try
        {
            // A runas verb only takes effect through ShellExecute, so UseShellExecute has to stay
            // true for the UAC prompt to appear.
            var psi = new ProcessStartInfo("powershell.exe", arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var process = Process.Start(psi);
            // Start can return null without throwing; that case counts as a failure with no exit
            // code.
            if (process is null) return (ElevatedRunResult.Failed, -1);

            // Cancelling stops only the wait. The elevated process goes on running, and the
            // cancellation exception reaches the caller.
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            AppLog.Info($"Repair: the database setup step exited with {process.ExitCode}.");
            // Only an exit code of 0 from the script counts as success.
            return (process.ExitCode == 0 ? ElevatedRunResult.Succeeded : ElevatedRunResult.Failed, process.ExitCode);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 = ERROR_CANCELLED: the user said No at the UAC prompt, and
            // nothing was changed.
            AppLog.Info("Repair: the shop declined the administrator prompt; nothing was changed.");
            return (ElevatedRunResult.RejectedByUser, 1223);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Anything else at the point of starting it is an installation problem.
            AppLog.Warn($"Repair: the database setup step could not start: {ex.Message}");
            // The native error code is passed back in place of an exit code, since the process
            // never ran.
            return (ElevatedRunResult.Failed, ex.NativeErrorCode);
        }
    }
}

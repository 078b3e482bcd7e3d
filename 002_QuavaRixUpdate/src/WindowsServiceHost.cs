using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace QuavaRix.Update;

/// <summary>
/// The update service under the Windows Service Control Manager: install-service registers this program to
/// start with Windows as LocalSystem (run-service), restarting it when it fails; uninstall-service removes it.
/// Elsewhere each of them says plainly that it needs Windows.
/// </summary>
public static class WindowsServiceHost
{
    public const string ServiceName = "QuavaRixUpdate";
    private const string DisplayName = "QuavaRix Update";

    public static int Install()
    {
        if (!OperatingSystem.IsWindows()) return NeedsWindows("install-service");
        if (!PrivilegeCheck.IsElevated())
        {
            Console.Error.WriteLine("install-service needs an administrator: run it from an elevated prompt.");
            return (int)NativeUpdateExit.Forbidden;
        }
        var program = Environment.ProcessPath!;
        var binPath = $"\"{program}\" run-service";
        var exists = Exists();
        var code = exists
            ? Sc("config", ServiceName, "binPath=", binPath, "start=", "auto")
            : Sc("create", ServiceName, "binPath=", binPath, "start=", "auto", "obj=", "LocalSystem", "DisplayName=", DisplayName);
        if (code != 0)
        {
            Console.Error.WriteLine($"The service could not be {(exists ? "changed" : "created")} (sc.exe ended with {code}).");
            return (int)NativeUpdateExit.InstallError;
        }
        Sc("description", ServiceName, "Keeps QuavaRix up to date, and runs its print helper and WhatsApp sending.");
        // Started again by Windows a minute after any failure.
        Sc("failure", ServiceName, "reset=", "86400", "actions=", "restart/60000/restart/60000/restart/60000");
        code = Sc("start", ServiceName);
        // 1056: it is already running.
        if (code is not (0 or 1056))
        {
            Console.Error.WriteLine($"The service was installed but did not start (sc.exe ended with {code}).");
            return (int)NativeUpdateExit.Error;
        }
        Console.WriteLine($"The {DisplayName} service is installed and running ({program}).");
        return 0;
    }

    public static int Uninstall()
    {
        if (!OperatingSystem.IsWindows()) return NeedsWindows("uninstall-service");
        if (!PrivilegeCheck.IsElevated())
        {
            Console.Error.WriteLine("uninstall-service needs an administrator: run it from an elevated prompt.");
            return (int)NativeUpdateExit.Forbidden;
        }
        if (!Exists())
        {
            Console.WriteLine($"The {DisplayName} service is not installed.");
            return 0;
        }
        using (var service = new ServiceController(ServiceName))
        {
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }
        var code = Sc("delete", ServiceName);
        if (code != 0)
        {
            Console.Error.WriteLine($"The service could not be removed (sc.exe ended with {code}).");
            return (int)NativeUpdateExit.Error;
        }
        Console.WriteLine($"The {DisplayName} service is removed.");
        return 0;
    }

    /// <summary>What the Service Control Manager starts; returns when the service is stopped.</summary>
    public static Task RunAsync()
    {
        if (!OperatingSystem.IsWindows())
        {
            Environment.ExitCode = NeedsWindows("run-service");
            return Task.CompletedTask;
        }
        ServiceBase.Run(new UpdateService());
        return Task.CompletedTask;
    }

    private static int NeedsWindows(string verb)
    {
        Console.Error.WriteLine($"{verb} needs Windows: it talks to the Windows Service Control Manager, which this system does not have. "
                                + "Here, run the update service with --console.");
        return (int)NativeUpdateExit.Error;
    }

    [SupportedOSPlatform("windows")]
    private static bool Exists() => ServiceController.GetServices().Any(s =>
    {
        using (s) return string.Equals(s.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase);
    });

    /// <summary>Runs sc.exe with the arguments; returns its exit code.</summary>
    internal static int Sc(params string[] arguments)
    {
        var info = new ProcessStartInfo("sc.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    [SupportedOSPlatform("windows")]
    private sealed class UpdateService : ServiceBase
    {
        private readonly CancellationTokenSource _stop = new();
        private Task? _running;

        public UpdateService()
        {
            ServiceName = WindowsServiceHost.ServiceName;
            CanStop = true;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            _running = Task.Run(() => ServiceHost.RunAsync(ServiceHost.Paths(), ServiceHost.PipeName, echo: false, _stop.Token));
        }

        protected override void OnStop() => Stop(TimeSpan.FromSeconds(20));

        protected override void OnShutdown() => Stop(TimeSpan.FromSeconds(10));

        private void Stop(TimeSpan wait)
        {
            _stop.Cancel();
            try { _running?.Wait(wait); }
            catch (AggregateException) { }
        }
    }
}

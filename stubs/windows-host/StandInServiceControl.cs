// Stand-in for the Windows Service Control Manager restart (WindowsServiceControl), used off Windows with "stand_ins": true.
namespace QuavaRix.Update.StandIns;

/// <summary>
/// Off Windows there is no service manager to restart the service from the new version's program, so the
/// request is written down (restart-requested.json in the updates folder) and logged; the running build goes on.
/// </summary>
public sealed class StandInServiceControl(UpdatePaths paths, IInstalledLayout layout, IUpdateClock clock, IUpdateLog log) : IServiceControl
{
    public void RestartToNewVersion()
    {
        var version = layout.CurrentVersion();
        AtomicFile.WriteAllText(Path.Combine(paths.Root, "restart-requested.json"),
            $"{{\"version\":\"{version}\",\"at\":\"{clock.Now:O}\"}}");
        log.Info($"Stand-in service control: a restart from QuavaRix {version} was asked for; without Windows' service manager this build keeps running.");
    }
}

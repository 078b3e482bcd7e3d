using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Licensing;

namespace QuavaRix.Desktop.Services.Counters;

/// <summary>
/// Which role this PC is, and the switch between them.
/// </summary>
public sealed class CounterSettings(CounterDeviceStore device, AppDatabase data, MainCounterService main, TillService till, LicenceGate licence, IClock clock)
{
    public CounterDeviceStore Device { get; } = device;
    public AppDatabase Data { get; } = data;
    public MainCounterService Main { get; } = main;
    public TillService Till { get; } = till;
    public LicenceGate Licence { get; } = licence;
    public IClock Clock { get; } = clock;

    /// <summary>
    /// Opens Setup in a second copy of this very process and shuts this one down.
    /// </summary>
    public static void RestartForSetup()
    {
        // ProcessPath can be null; then nothing starts and this process keeps running.
        var me = Environment.ProcessPath;
        if (me is null)
        {
            return;
        }
        // The new copy starts before shutdown so there is no moment with no app; the old process's
        // state has to be saved already, as Shutdown follows immediately.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(me, "--setup") { UseShellExecute = false });
        System.Windows.Application.Current.Shutdown();
    }
}

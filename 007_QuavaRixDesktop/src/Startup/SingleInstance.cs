using QuavaRix.Launcher;

namespace QuavaRix.Desktop.Startup;

/// <summary>
/// One QuavaRix per PC and shop: a named mutex per edition (<see cref="InstallContract.AppMutexName"/>,
/// <see cref="InstallContract.MultiCounterAppMutexName"/>). A second launch finds the mutex held,
/// signals <see cref="InstallContract.ShowWindowEventName"/> so the running copy comes to the front,
/// and leaves.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Dictionary<InstallEdition, Mutex> _held;
    private EventWaitHandle? _show;
    private RegisteredWaitHandle? _listening;

    private SingleInstance(Dictionary<InstallEdition, Mutex> held) => _held = held;

    private static string MutexName(InstallEdition edition) =>
        edition.IsMultiCounter ? InstallContract.MultiCounterAppMutexName : InstallContract.AppMutexName;

    /// <summary>
    /// Claims the edition's mutex, or both editions' when <paramref name="edition"/> is null (two shops on
    /// the PC and none chosen). Null when another copy holds any of them; that copy is asked to show itself.
    /// </summary>
    public static SingleInstance? TryClaim(InstallEdition? edition)
    {
        var held = new Dictionary<InstallEdition, Mutex>();
        foreach (var wanted in edition is null ? InstallEdition.All : [edition])
        {
            var mutex = new Mutex(initiallyOwned: true, MutexName(wanted), out var createdNew);
            if (createdNew)
            {
                held[wanted] = mutex;
                continue;
            }
            mutex.Dispose();
            Release(held);
            AskRunningCopyToShow();
            return null;
        }
        return new SingleInstance(held);
    }

    /// <summary>The shop is chosen: the claim narrows to its edition, so the other shop's copy may start.</summary>
    public void HoldShop(InstallEdition edition)
    {
        foreach (var other in _held.Keys.Where(e => e != edition).ToList())
        {
            Release(_held[other]);
            _held.Remove(other);
        }
    }

    /// <summary>Calls <paramref name="show"/> (on a pool thread) each time a second launch asks this copy to come to the front.</summary>
    public void Listen(Action show)
    {
        if (_show is not null) return;
        try
        {
            _show = new EventWaitHandle(false, EventResetMode.AutoReset, InstallContract.ShowWindowEventName);
            _listening = ThreadPool.RegisterWaitForSingleObject(_show, (_, _) => show(), null, Timeout.Infinite, executeOnlyOnce: false);
        }
        catch (Exception e) when (e is PlatformNotSupportedException or IOException or UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
            AppLog.Warn("A second launch cannot bring this window to the front: " + e.Message);
        }
    }

    /// <summary>Whether the 1.x program of this edition is running (it holds its own mutex).</summary>
    public static bool LegacyAppRunning(InstallEdition edition)
    {
        try
        {
            if (!Mutex.TryOpenExisting(edition.LegacyAppMutexName, out var mutex)) return false;
            mutex.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // It exists, held by another user's session.
            return true;
        }
    }

    private static void AskRunningCopyToShow()
    {
        try
        {
            if (EventWaitHandle.TryOpenExisting(InstallContract.ShowWindowEventName, out var show))
                using (show) show.Set();
        }
        catch (Exception e) when (e is PlatformNotSupportedException or IOException or UnauthorizedAccessException)
        {
            // The running copy stays where it is.
        }
    }

    private static void Release(Mutex mutex)
    {
        try { mutex.ReleaseMutex(); }
        catch (ApplicationException) { /* not owned by this thread: disposing frees it at exit */ }
        mutex.Dispose();
    }

    private static void Release(Dictionary<InstallEdition, Mutex> held)
    {
        foreach (var mutex in held.Values) Release(mutex);
        held.Clear();
    }

    public void Dispose()
    {
        _listening?.Unregister(null);
        _show?.Dispose();
        Release(_held);
    }
}

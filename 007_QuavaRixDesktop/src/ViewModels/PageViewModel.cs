using System.Collections.ObjectModel;
using System.Windows.Input;
using QuavaRix.Core;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels;

/// A navigable screen. One instance per open PANE, not per app: the same page type can be open
/// twice at once, so everything here is instance state.
public abstract partial class PageViewModel : ObservableObject
{
    /// The slot typed loads use unless they name one of their own.
    public const string MainSlot = "page";

    private readonly Dictionary<string, LoadTicket> _loads = new(StringComparer.Ordinal);
    private int _loadGeneration;

    /// Set while ANY load here is still running, and completed the moment the whole set settles.
    private TaskCompletionSource? _idle;

    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [ObservableProperty] private bool _isBusy;

    [ObservableProperty] private bool _isLoaded;

    /// A user-safe reason the page could not load, shown in place of the content it could not build.
    [ObservableProperty] private string? _loadError;

    /// True while ANY load on this page is still running.
    [ObservableProperty] private bool _isLoading;

    protected PageViewModel(AppServices app)
    {
        App = app;
        Route = string.Empty;
        Params = new Dictionary<string, string>();
    }

    protected AppServices App { get; }

    public abstract string Title { get; }
    public virtual string? Subtitle => null;
    public virtual string? Icon => null;

    /// The address the page was opened with, and the arguments it was opened with.
    public string Route { get; internal set; }
    public IReadOnlyDictionary<string, string> Params { get; internal set; }

    public ErrorBag Errors { get; } = new();
    public ObservableCollection<PageAction> Actions { get; } = new();

    public virtual bool FullBleed => false;
    public virtual bool PrefersCompactSidebar => false;

    public virtual bool KeepAlive => false;

    /// Set for any page whose model is still bound to the shop or cash register that was active
    /// when it was opened.
    public virtual bool ReloadsOnShopChange => false;

    /// Keys this page wants to keep for itself while it has keyboard focus, so a host's global
    /// shortcuts must stay out of the way instead of stealing them.
    public virtual bool ReservesKey(Key key, ModifierKeys modifiers) => false;

    /// True when the page is not busy.
    public bool IsIdle => !IsBusy;

    /// An explicit argument the page was opened with, or null.
    public string? Param(string key) => Params.GetValueOrDefault(key);

    /// Page entry point.
    public async Task LoadAsync()
    {
        // Each call takes a new generation, so an older load that finishes later cannot clear
        // busy, set loaded or report its error.
        var generation = ++_loadGeneration;
        LoadError = null;
        IsBusy = true;
        try
        {
            await OnLoadAsync();
            // A superseded load may still finish without error; only the newest one marks the page
            // as loaded.
            if (generation == _loadGeneration) IsLoaded = true;
        }
        catch (Exception ex) when (ex is DomainException or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Only the current generation may report: a load superseded by a later one must not
            // show its stale error in the page the user is already reading.
            if (generation == _loadGeneration)
            {
                AppLog.Error("Loading " + Route, ex);
                LoadError = ex.Message;
            }
        }
        finally
        {
            // A superseded load must not clear the busy flag while the newer load is still
            // running.
            if (generation == _loadGeneration) IsBusy = false;
        }
    }

    protected virtual Task OnLoadAsync() => Task.CompletedTask;

    /// Runs a query off the UI thread and applies the result on it; restarts the given slot.
    /// Returns true only when the result was applied.
    protected Task<bool> LoadDataAsync<T>(Func<T> read, Action<T> apply, string slot = MainSlot)
    {
        ArgumentNullException.ThrowIfNull(read);
        return LoadDataAsync(_ => read(), apply, slot);
    }

    protected async Task<bool> LoadDataAsync<T>(Func<CancellationToken, T> read, Action<T> apply, string slot = MainSlot)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(apply);
        // Starting a slot makes any earlier load in the same slot stale and cancels it, so each
        // slot applies only its newest result.
        var ticket = StartLoad(slot);
        T value;
        // The ticket ends whether the read succeeds, throws or is cancelled, so IsLoading is
        // always recalculated.
        try { value = await PageLoads.RunAsync(read, ticket.Cancel.Token); }
        catch when (!IsCurrent(slot, ticket)) { return false; } // this screen was left or restarted
        finally { EndLoad(ticket); }
        // A read can finish normally after its slot was restarted or the page was left; its result
        // is then dropped.
        if (!IsCurrent(slot, ticket)) return false; // left or restarted while the read was running
        // The await resumes on the captured context, so apply runs on the UI thread when called
        // from it.
        apply(value);
        return true;
    }

    /// Runs a lookup off the UI thread in a slot of its own, which is removed when it ends.
    protected async Task<T> ReadAsync<T>(Func<T> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        // A unique slot per call, so parallel lookups never replace one another.
        var slot = "read:" + Guid.NewGuid().ToString("N");
        var ticket = StartLoad(slot);
        // No cancellation token here: CancelLoads can remove the slot, but the read still runs to
        // the end.
        try { return await PageLoads.RunAsync(_ => read(), CancellationToken.None); }
        finally
        {
            // The slot is removed so one-off lookups do not build up in the table of loads.
            _loads.Remove(slot);
            EndLoad(ticket);
        }
    }

    /// Resolves once every load in flight on this page has stopped — including work that
    /// started AFTER the caller began waiting, as long as the set had not yet settled.
    /// Completes at once when nothing is in flight.
    public Task WhenIdleAsync() => _idle?.Task ?? Task.CompletedTask;

    /// Make any still-running load stale: it stops and its result is discarded.
    protected void CancelLoads()
    {
        foreach (var ticket in _loads.Values) ticket.MakeStale();
        // The slots are emptied, so any load still running sees it is no longer current and
        // neither applies nor reports.
        _loads.Clear(); // closed: no deferred load may start work, or report.
        IsLoading = false;
    }

    /// Restarts one slot only: every OTHER panel's load keeps its result.
    protected void CancelLoads(string slot)
    {
        if (_loads.Remove(slot, out var ticket))
        {
            ticket.MakeStale();
            // Other slots may still be running, so the flag is recalculated instead of cleared.
            IsLoading = _loads.Values.Any(t => !t.Done);
        }
    }

    private LoadTicket StartLoad(string slot)
    {
        // The old ticket stays alive until its read finishes; it is only marked stale and
        // cancelled.
        if (_loads.TryGetValue(slot, out var old)) old.MakeStale();
        var ticket = new LoadTicket();
        _loads[slot] = ticket;
        IsLoading = true;
        return ticket;
    }

    /// <summary>
    /// Both checks are needed: a stale ticket can still be in the table, and a new ticket can
    /// replace it in the same slot.
    /// </summary>
    private bool IsCurrent(string slot, LoadTicket ticket) =>
        !ticket.Stale && _loads.TryGetValue(slot, out var current) && ReferenceEquals(current, ticket);

    private void EndLoad(LoadTicket ticket)
    {
        ticket.Finish();
        IsLoading = _loads.Values.Any(t => !t.Done);
    }

    /// Runs a write: busy flags, error mapping, and the toast. Pages call this instead of awaiting raw.
    protected async Task<bool> RunAsync(Func<Task> work)
    {
        // Clears the errors from the last attempt, so a write that succeeds leaves no old field
        // message behind.
        Errors.Clear();
        IsBusy = true;
        try
        {
            await work();
            return true;
        }
        catch (DomainException ex)
        {
            // A domain error tied to a field goes next to that field; all other domain errors
            // become a toast.
            if (ex.Field is { } field) Errors.Set(field, ex.Message);
            else App.Toasts.Error(ex.Message);
            return false;
        }
        // File problems are rarely a missing file: mostly a locked destination or a sharing
        // violation (open in Excel) — each needs a different sentence.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.Toasts.Error(FileProblem(ex));
            return false;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The order matters: the missing file and access checks must come before the HResult check and
    /// the catch-all.
    /// </summary>
    private static string FileProblem(Exception e) => e switch
    {
        FileNotFoundException or DirectoryNotFoundException => "That file is not there any more. Choose it again.",
        UnauthorizedAccessException => "QuavaRix may not use that file: it is read-only or in a protected folder. Choose another place and try again.",
        _ when (e.HResult & 0xFFFF) is 32 or 33 => "That file is open in another program (Excel?). Close it and try again.",
        _ => "The file could not be read or saved: " + e.Message,
    };

    /// False = stay on this page. Authoring pages override this to ask about unsaved input.
    public virtual Task<bool> CanLeaveAsync() => Task.FromResult(true);

    /// True while the screen holds input or an unfinished operation. Must NOT prompt
    /// (see <see cref="CanLeaveAsync"/>).
    public virtual bool HasUnsavedWork => false;

    /// Called once, when this pane is closed (not when the page is merely deactivated: KeepAlive
    /// pages survive being covered). Still-running loads are told to stop.
    public virtual void OnLeave() => CancelLoads();

    partial void OnIsLoadingChanged(bool value)
    {
        if (value)
        {
            // ??= keeps one task open through any overlapping loads, so waiters started earlier
            // also wait for later loads.
            _idle ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return;
        }
        // Cleared before completion, so a load started from a continuation opens a new task
        // instead of reusing the finished one.
        var finished = _idle;
        _idle = null;
        finished?.TrySetResult();
    }

    /// One <see cref="LoadDataAsync{T}(Func{T},Action{T},string)"/> operation, and its
    /// cancellation, on a keyed owner. Cancelling or restarting one key cannot complete another.
    private sealed class LoadTicket
    {
        public CancellationTokenSource Cancel { get; } = new();
        public bool Stale { get; private set; }
        public bool Done { get; private set; }

        public void MakeStale()
        {
            Stale = true;
            // A finished ticket's source is already disposed; calling Cancel on it would throw.
            if (!Done) Cancel.Cancel();
        }

        public void Finish()
        {
            if (!Done)
            {
                Done = true;
                // The source is disposed once only, when the read ends; Done stops a second
                // dispose.
                Cancel.Dispose();
            }
        }
    }
}

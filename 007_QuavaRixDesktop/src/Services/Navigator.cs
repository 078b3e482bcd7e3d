namespace QuavaRix.Desktop.Services;

using QuavaRix.Data;
using QuavaRix.Desktop.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// The single place that knows how to turn “open Sales” into a page.
/// </summary>
/// <remarks>
/// <para>
/// Here the swap and the load are separate. <see cref="Current"/> changes now; the
/// page fills in when its data arrives. And <see cref="PageViewModel.CanLeaveAsync"/>
/// gets to say no first, which is why this is async too.
/// </para>
/// </remarks>
public sealed partial class Navigator : ObservableObject
{
    public Navigator(IServiceProvider services) => Services = services;

    /// <summary>
    /// How long a swap may wait on a page's data before showing the frame with the
    /// page's own loading state inside it — see <see cref="GoAsync"/>.
    /// </summary>
    public static readonly TimeSpan SwapAfter = TimeSpan.FromMilliseconds(250.0);

    private readonly IServiceProvider Services;
    // Ordinal: a route name is an identifier and is compared exactly.
    private readonly Dictionary<string, Type> _routes = new (StringComparer.Ordinal);

    /// <summary>
    /// Entries are route and parameters, not page objects, so stepping back re-resolves the page
    /// through GoAsync.
    /// </summary>
    private readonly Stack<(string Route, IReadOnlyDictionary<string, string> Params)> _history = new ();
    private readonly Dictionary<Type, PageViewModel> _kept = new ();

    /// <summary>
    /// Stamps each navigation, so a page whose data finishes late after you have
    /// walked away cannot paint over the page you actually went to.
    /// </summary>
    private int _seq;

    /// <summary>The page on screen. The shell binds its content to this.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    private PageViewModel? _current;

    public bool CanGoBack => _history.Count > 0;

    /// <summary>The routes you can step back to, most recent first.</summary>
    public IEnumerable<string> History => _history.Select(h => h.Route);

    /// <summary>Raised after the frame has actually changed, for whatever sits around
    /// it (window title, breadcrumb). Not raised for a refused navigation.</summary>
    public event EventHandler? Navigated;

    /// <summary>
    /// Tell the navigator which page a route is made of. Called once at start-up, in
    /// one place, so the set of screens there are is readable in a hundred lines
    /// instead of being scattered across the dashboard.
    /// </summary>
    public void Register<TPage>(params string[] routes) where TPage : PageViewModel
        => Register(typeof(TPage), routes);

    /// <summary>
    /// A later registration of the same route replaces the earlier page type.
    /// </summary>
    public void Register(Type pageType, params string[] routes)
    {
        if (!typeof(PageViewModel).IsAssignableFrom(pageType))
        {
            throw new ArgumentException($"{pageType.Name} is not a PageViewModel.", nameof(pageType));
        }

        foreach (var route in routes)
        {
            _routes[route] = pageType;
        }
    }

    public bool Has(string route) => _routes.ContainsKey(route);

    public Type? PageType(string route) => _routes.GetValueOrDefault(route);

    /// <summary>Go to a page. Everything else calls this.</summary>
    public Task GoAsync(string route, IReadOnlyDictionary<string, string>? parameters = null)
        => GoAsync(route, parameters ?? new Dictionary<string, string>(), remember: true);

    /// <summary>
    /// Step back to where you came from, asking the page you are leaving first.
    /// </summary>
    public Task BackAsync()
    {
        if (_history.Count == 0)
        {
            return Task.CompletedTask;
        }

        // The entry is popped before the leaving page is asked; if it refuses, that history entry
        // is lost.
        var (route, parameters) = _history.Pop();
        OnPropertyChanged(nameof(CanGoBack));

        return GoAsync(route, parameters, remember: false);
    }

    /// <summary>Re-load the current page's data (a root Refresh).</summary>
    public Task ReloadAsync() => Current?.LoadAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Lets go of every page this navigator has kept hold of, asking each one first.
    /// </summary>
    /// <remarks>
    /// Returns true when none of them had anything to lose or was allowed to go
    /// regardless.
    /// </remarks>
    public async Task<bool> CanCloseAllAsync()
    {
        var kept = _kept.Values.ToList();
        var current = Current;

        // A page on screen that is not kept is asked too, and checked only once if it is also
        // kept.
        if (current is not null && !kept.Contains(current))
        {
            kept.Add(current);
        }

        foreach (var page in kept)
        {
            if (!(await page.CanLeaveAsync()))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>True when <i>any</i> page holding work would lose it — not just the one on screen.</summary>
    public bool HasUnsavedWork => _kept.Values.Any (p => p.HasUnsavedWork) || (Current?.HasUnsavedWork ?? false);

    /// <summary>
    /// Forgets the whole stack and what is on screen. Called when the signed-in user
    /// changes.
    /// </summary>
    public void Reset()
    {
        // Bumping the stamp makes any navigation still waiting on its load give up instead of
        // setting Current after the reset.
        _seq++;
        Current?.OnLeave();
        Current = null;
        _history.Clear();
        OnPropertyChanged(nameof(CanGoBack));

        foreach (var page in _kept.Values)
        {
            page.OnLeave();
        }

        _kept.Clear();
    }

    /// <summary>
    /// The calm line shown when a switched-off page is asked for by something that
    /// is still allowed to ask — a permission, a receipt link, a report — so the
    /// refusal reads as the shop's choice rather than a broken link.
    /// </summary>
    public static string SwitchedOff(string label) => $"{label} is switched off in Settings.";

    private async Task GoAsync(string route, IReadOnlyDictionary<string, string> parameters, bool remember)
    {
        // An unknown route is ignored without any notice.
        if (!_routes.TryGetValue(route, out var type))
        {
            return;
        }

        // A page switched off in Settings is refused with a toast once someone is signed in.
        var item = ShellMenu.Find(route);
        var flag = item?.FeatureFlag;
        var context = Services.GetService(typeof(IShellContext)) as IShellContext;
        // Before anyone signs in no page is refused, since the user check short-circuits the
        // switch.
        var off = flag is not null && context?.User is not null && !context.IsFeatureEnabled (flag);

        if (off && item is not null)
        {
            (Services.GetService (typeof (Toasts)) as Toasts)?.Warning (SwitchedOff (item.Label), "Switched off");
            return;
        }

        var leaving = Current;
        // Kept pages are not asked here, because leaving them loses nothing; they stay in _kept.
        if (leaving is { KeepAlive: false } && !await leaving.CanLeaveAsync())
        {
            return;
        }

        // Re-entering the same route, as on a parameter change, adds no history entry.
        if (remember && Current is { } back && back.Route != route)
        {
            _history.Push((back.Route, back.Params));
            OnPropertyChanged(nameof(CanGoBack));
        }

        Current?.OnLeave();

        // A kept page is the same object every time, so you land where you left.
        var page = _kept.GetValueOrDefault(type)
            ?? (PageViewModel)ActivatorUtilities.CreateInstance(Services, type);

        page.Route = route;
        page.Params = parameters;

        if (page.KeepAlive)
        {
            _kept[type] = page;
        }

        // Only the newest navigation may swap the frame: e.g. go to A then B within 250 ms, and
        // A's wait sees seq 1 against _seq 2 and returns.
        var seq = ++_seq;
        var load = page.LoadAsync();

        // Wait for the query, but not for ever. After SwapAfter the frame appears on
        // its own and the page shows its own loading state INSIDE it — a spinner
        // first, then the real content.
        // A page whose data is already in memory still swaps with no blank frame,
        // because its load completes inside this window.
        await Task.WhenAny(load, Task.Delay(SwapAfter));

        if (seq != _seq)
        {
            return;
        }

        Current = page;
        Navigated?.Invoke(this, EventArgs.Empty);

        // Load errors surface here, after the frame has already swapped.
        await load;
    }
}

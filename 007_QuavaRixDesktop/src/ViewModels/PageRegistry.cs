using QuavaRix.Desktop.Services;

namespace QuavaRix.Desktop.ViewModels;

/// Every screen that has a <c>[Page]</c> attribute, discovered by scanning the assembly.
///
/// A screen is registered the moment it exists — there is no list to keep up to date by hand.
/// In developer preview builds, unported menu entries resolve to a placeholder page rather than
/// failing. Porting a screen is then one attribute on one class.
public sealed class PageRegistry
{
    private readonly Dictionary<string, Type> _ported = new(StringComparer.Ordinal);

    /// Pass true only for developer preview builds. Product/release builds omit unfinished pages.
    public PageRegistry(bool showUnported)
    {
        ShowUnported = showUnported;

        foreach (var t in typeof(PageRegistry).Assembly.GetTypes())
        {
            if (t == null || t.IsAbstract || !typeof(PageViewModel).IsAssignableFrom(t)) continue;
            if (t.GetCustomAttributes(typeof(PageAttribute), false) is [PageAttribute a])
                foreach (var route in a.Routes)
                    _ported[route] = t;
        }
    }

    public static bool BuildShowsUnported
    {
#if DEVMODE
        get => true;
#else
        get => false;
#endif
    }

    /// Developer preview only. Product/release builds omit unfinished pages entirely.
    public bool ShowUnported { get; }

    public bool IsPorted(string route) => _ported.ContainsKey(route);

    /// Registers a page type for routes by hand, alongside those the scan found.
    public void Port<TPage>(params string[] routes) where TPage : PageViewModel
    {
        foreach (var route in routes) _ported[route] = typeof(TPage);
    }

    /// Teaches the navigator about every screen that can be opened.
    public void RegisterWith(Navigator navigator)
    {
        foreach (var (route, type) in _ported) navigator.Register(type, route);

        if (!ShowUnported) return;
        foreach (var entry in ShellMenu.Entries.Where(e => !IsPorted(e.Route)))
            navigator.Register<PlaceholderPageViewModel>(entry.Route);
    }
}

/// Shown for a menu entry whose screen has not been ported yet. It names the gap on the
/// screen itself, so a tester never mistakes "not built" for "broken".
public sealed class PlaceholderPageViewModel : PageViewModel
{
    public PlaceholderPageViewModel(AppServices app) : base(app)
    {
    }

    public NavEntry? Entry => ShellMenu.Find(Route);
    public override string Title => Entry?.Label ?? Route;
    public override string Subtitle => "Not migrated yet";
    public override string? Icon => Entry?.Icon;

    public string Heading => Title + " — not migrated yet";
    public string Message =>
        "This screen has not been ported to QuavaRix V2. See docs/FEATURE_PARITY_MATRIX.md for its status. Developer builds only: release builds hide this menu item.";
    public string RouteText => "Route: " + Route;
    public string PermissionText => "Permission: " + (Entry?.Permission ?? "everyone");
    public string FeatureText => "Feature switch: " + (Entry?.FeatureFlag ?? "none");

    protected override Task OnLoadAsync()
    {
        OnPropertyChanged(string.Empty);
        return Task.CompletedTask;
    }
}

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using QuavaRix.Core;
using QuavaRix.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>One tab in the navigator's page tab bar — a page the navigator is currently holding open.</summary>
public sealed record PageTabViewModel(NavEntry Entry, bool IsActive, ICommand Go)
{
    public string Label => Entry.Label;
    public string Icon => Entry.Icon;
}

/// <summary>The app shell: top-bar actions, the menu sidebar and the page tabs.
/// Knows nothing about the sync/license services as concrete types.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private readonly IShellContext _context;
    private readonly ISyncStatus _sync;
    private readonly ITrialStatus _trial;
    private readonly ICloudPlanStatus _plan;
    private readonly PageRegistry _pages;
    private readonly IAuthService _auth;
    private IReadOnlyList<NavSection> _visible = Array.Empty<NavSection>();

    public ObservableCollection<NavSectionViewModel> Sections { get; } = new();

    /// <summary>The navigator's open pages, as tabs.</summary>
    public ObservableCollection<PageTabViewModel> PageTabs { get; } = new();

    /// <summary>The user's own choice to show the sidebar as icons only.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCompact))]
    private bool _sidebarCollapsed;

    /// <summary>Set by the view when the window is narrow.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCompact))]
    private bool _narrow;

    public ShellViewModel(AppServices app, ISyncStatus sync, ITrialStatus trial, PageRegistry pages, IAuthService auth,
        DisplaySettings display, ICloudPlanStatus? cloudPlan = null)
    {
        App = app;
        _context = app.Shell;
        _sync = sync;
        _trial = trial;
        // With no plan service supplied, a placeholder stands in, so Cloud and ShowSyncChip never
        // need a null check.
        _plan = cloudPlan ?? new PlaceholderCloudPlanStatus();
        _pages = pages;
        _auth = auth;
        Display = display;

        _context.PropertyChanged += OnContextChanged;
        _sync.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Sync));
        _trial.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Trial));
        // A plan change can flip CloudAllowed, so the chip's visibility is raised along with the
        // banner.
        _plan.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Cloud));
            OnPropertyChanged(nameof(ShowSyncChip));
        };
        Nav.Navigated += (_, _) => OnNavigated();
        // A page can prefer a compact sidebar, so IsCompact is re-raised whenever the current page
        // changes, not only after navigation completes.
        Nav.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Navigator.Current)) OnPropertyChanged(nameof(IsCompact)); };
        // Building in the constructor means Sections is filled before StartAsync picks the first
        // item.
        Rebuild();
    }

    public AppServices App { get; }
    public Navigator Nav => App.Navigator;
    public Toasts Toasts => App.Toasts;
    public Dialogs Dialogs => App.Dialogs;

    /// <summary>The display settings; the size commands further down act on it.</summary>
    public DisplaySettings Display { get; }

    public bool HasPageTabs => PageTabs.Count > 0;
    public bool HasAnyItems => Sections.Count > 0;
    public bool IsDeveloperBuild => _pages.ShowUnported;
    public string WindowTitle => (BranchText is { } branch ? $"QuavaRix — {_context.ShopName} · {branch}" : "QuavaRix — " + _context.ShopName)
        + (CloudAddress.IsTestBuild ? "   [TEST BUILD: " + CloudAddress.Host + "]" : "");
    public string? BranchText => _context.Branches?.HomeText;
    public string ShopName => _context.ShopName;
    /// <summary>
    /// With no user set, the shell shows Admin with the initial A.
    /// </summary>
    public string UserName => _context.User?.Name ?? "Admin";
    public string UserRole => _context.User?.Role ?? "Admin";
    public string UserInitial => _context.User?.Initial ?? "A";

    /// <summary>Turns the raw sync status into a view, as of now.</summary>
    public SyncChip Sync => SyncChip.For(_sync, DateTimeOffset.Now);

    /// <summary>The trial banner for the days left.</summary>
    public TrialBanner Trial => TrialBanner.For(_trial.TrialDaysLeft);

    /// <summary>The banner for the current cloud plan.</summary>
    public CloudBanner Cloud => CloudBanner.For(_plan.Plan);

    /// <summary>The sync chip shows only when the plan allows cloud access.</summary>
    public bool ShowSyncChip => _plan.Plan.CloudAllowed;

    /// <summary>Whether the sidebar shows icons only — the user's own choice, a narrow window,
    /// or a current page that prefers it.</summary>
    public bool IsCompact => SidebarCollapsed || Narrow || (Nav.Current?.PrefersCompactSidebar ?? false);

    public event EventHandler? SignedOut;

    public Task StartAsync()
    {
        // A session that still needs a branch picked goes to the branch choice first.
        var session = _context.Branches;
        // A pending branch choice takes priority over any menu page.
        if (session is not null && session.NeedsChoice)
            return Nav.GoAsync("branchChoice");

        var first = Sections.SelectMany(s => s.Items).FirstOrDefault();
        // With no visible items at all, startup stays where it is instead of navigating.
        return first is null ? Task.CompletedTask : Nav.GoAsync(first.Entry.Route);
    }

    [RelayCommand]
    private Task Go(NavItemViewModel? item)
    {
        return item is null ? Task.CompletedTask : Nav.GoAsync(item.Entry.Route);
    }

    /// <summary>Switch to one of the navigator's open pages — the tabs' command.</summary>
    [RelayCommand]
    private Task GoTab(PageTabViewModel? tab)
    {
        // Clicking the tab that is already active does nothing, so the current page is not
        // reloaded.
        return tab is null || tab.IsActive ? Task.CompletedTask : Nav.GoAsync(tab.Entry.Route);
    }

    [RelayCommand]
    private Task Back() => Nav.BackAsync();

    [RelayCommand]
    private Task OpenSync()
    {
        var route = Sync.Route;
        // Some sync states have no page to go to; the chip then does nothing when clicked.
        return route is null ? Task.CompletedTask : Nav.GoAsync(route);
    }

    [RelayCommand]
    private Task Reload() => Nav.ReloadAsync();

    [RelayCommand]
    private void ToggleSidebar() => SidebarCollapsed = !SidebarCollapsed;

    [RelayCommand]
    private void Bigger() => Display.Bigger();

    [RelayCommand]
    private void Smaller() => Display.Smaller();

    [RelayCommand]
    private void ResetSize() => Display.Reset();

    private void OnContextChanged(object? _, PropertyChangedEventArgs __)
    {
        // A context change can alter the user's access, so the menu is rebuilt, not just
        // relabelled.
        Rebuild();
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(ShopName));
        OnPropertyChanged(nameof(UserName));
        OnPropertyChanged(nameof(UserRole));
        OnPropertyChanged(nameof(UserInitial));
    }

    /// <summary>Logout asks first, then lets every open page veto (Navigator.CanCloseAllAsync)
    /// before the navigator is reset and the user is signed out; a declined confirm does nothing at all.</summary>
    [RelayCommand]
    private async Task SignOut()
    {
        if (!await Dialogs.ConfirmAsync("Logout", "Are you sure you want to logout?", "Logout", danger: true)) return;
        // The confirm comes before the pages' veto, so a declined logout never asks pages to
        // close. A veto leaves the navigator and the session untouched.
        if (!await Nav.CanCloseAllAsync()) return;
        // The navigator is reset before sign-out, so no page stays open under a signed-out
        // session.
        Nav.Reset();
        _auth.SignOut();
        SignedOut?.Invoke(this, EventArgs.Empty);
    }

    private void OnNavigated()
    {
        MarkActive();
        OnPropertyChanged(nameof(IsCompact));
    }

    /// <summary>Marks the current page's menu item, reveals its section and rebuilds the page tabs.</summary>
    private void MarkActive()
    {
        var active = Nav.Current?.Route;
        // Items are matched against the menu route that contains the current page, not the page's
        // own route, so a page reached from inside a menu entry still highlights that entry. With
        // no current page, nothing is marked.
        var containerRoute = active is null ? null : ShellMenu.MenuRoute(active, ShellMenu.Menu(_visible));
        foreach (var section in Sections)
        {
            foreach (var item in section.Items)
                item.IsActive = item.Entry.Route == containerRoute;
            if (section.HasActive) section.Reveal();
            section.Refresh();
        }
        // The tabs are rebuilt from scratch on every navigation, because each tab captures
        // IsActive when it is created and never updates it afterwards.
        PageTabs.Clear();
        foreach (var entry in ShellMenu.Tabs(active, _visible))
            PageTabs.Add(new PageTabViewModel(entry, entry.Route == active, GoTabCommand));
        // HasPageTabs is computed from the collection, so it has to be raised here. Nothing else
        // notifies the view when the count changes.
        OnPropertyChanged(nameof(HasPageTabs));
    }

    /// <summary>Remembers the open menu sections by label, so they survive a rebuild.</summary>
    private void OnSectionToggled(NavSectionViewModel _)
    {
        var display = Display;
        // The whole set is rewritten on every toggle rather than patched, so it always reflects
        // every labelled section that is open right now.
        display.OpenMenuSections = [.. Sections
            .Where(s => s.Label is not null && s.IsExpanded)
            .Select(s => s.Label!)];
    }

    private void Rebuild()
    {
        // Clearing drops the old section view models along with their expanded state. The saved
        // labels in Display.OpenMenuSections are what restore that state below.
        Sections.Clear();
        // _visible is captured here and reused by MarkActive and the tabs, so both follow the
        // user's access as it stands at the last context change.
        _visible = ShellMenu.Visible(_context, _pages.IsPorted, _pages.ShowUnported);
        var menu = ShellMenu.Menu(_visible);
        var previouslyOpen = Display.OpenMenuSections;
        for (var index = 0; index < menu.Count; index++)
        {
            var items = menu[index].Items.Select(e => new NavItemViewModel(e, _pages.IsPorted(e.Route), GoCommand)).ToList();
            Sections.Add(new NavSectionViewModel(
                menu[index].Label, items, isFirst: index == 0,
                expanded: menu[index].Label is { } label && previouslyOpen.Contains(label),
                toggled: OnSectionToggled));
        }
        // Marking has to run after the sections exist, otherwise a rebuild would show no active
        // item until the next navigation.
        MarkActive();
        OnPropertyChanged(nameof(HasAnyItems));
    }
}

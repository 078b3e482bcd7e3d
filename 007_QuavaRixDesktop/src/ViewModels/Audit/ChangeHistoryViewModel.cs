using QuavaRix.Data;
using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Domain.Audit;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Audit;

/// <summary>The change history: every audited write, newest first, so the admin can see what changed,
/// from what, to what, and by whom.
///
/// It is read-only and covers the most recent <see cref="Limit"/> changes. The filter choices, the row
/// wording and the count text live in <see cref="ChangeHistoryRules"/>; this page loads, filters, and
/// says why a list is empty.</summary>
[Page("auditLog")]
public sealed partial class ChangeHistoryViewModel : SystemPageViewModel
{
    public ChangeHistoryViewModel(Services.AppServices app, SystemBackend backend) : base(app, backend) { }

    /// <summary>The most changes the page reads at once.</summary>
    public const int Limit = 300;

    /// <summary>The filter set, One source one place: XAML binds this same list, so the picker and the
    /// page that applies it can never diverge.</summary>
    public static IReadOnlyList<AuditFilter> Filters => ChangeHistoryRules.Filters;

    /// <summary>
    /// The first filter is the default. ClearFilters resets to it, and it is the chip pre-selected
    /// in Chips.
    /// </summary>
    [ObservableProperty] private AuditFilter _filter = Filters[0];
    [ObservableProperty] private string _search = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty), nameof(IsFilteredEmpty), nameof(IsFirstUseEmpty), nameof(CountText))]
    private IReadOnlyList<AuditRow> _rows = Array.Empty<AuditRow>();

    /// <summary>The picker model the chip row binds, built once from the one source of choices.</summary>
    public IReadOnlyList<Choice> Chips { get; } = Filters
        .Select((f, i) => new Choice(f, f.Label) { IsSelected = i == 0 })
        .ToList();

    public override string Title => "Change History";
    public override string Subtitle => "Every edit to a rate, a limit, a role or a setting";
    public override string Icon => "history";

    // Only operators allowed to view the audit log can open this page.
    protected override string? RequiredAction => "viewAuditLog";

    public bool IsEmpty => IsLoaded && Rows.Count == 0;

    /// <summary>Whether the operator has narrowed the list at all — the one condition that tells "nothing
    /// has been changed yet" apart from "nothing matches this".</summary>
    public bool HasFilters => Filter.EntityType is not null || Search.Trim().Length > 0;

    /// <summary>Which empty wording applies when the loaded list is empty.</summary>
    public bool IsFirstUseEmpty => IsEmpty && !HasFilters;
    public bool IsFilteredEmpty => IsEmpty && HasFilters;

    public string CountText => ChangeHistoryRules.CountText(Rows.Count);

    protected override async Task LoadPageAsync()
    {
        string? type = Filter.EntityType;
        // The filter and search are captured before the load starts, so the read uses the values
        // as they were when it began.
        string? search = Search;
        AgroDatabase db = Backend.Db;

        if (await LoadDataAsync(
                () => db.Read(s => AuditLog.List(s, entityType: type, search: search, limit: Limit))
                    .Select(e => new AuditRow(e)).ToList(),
                rows => Rows = rows,
                MainSlot))
        {
            IsLoaded = true;
            // IsLoaded turns after Rows, so the flags that read it are notified again.
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(IsFirstUseEmpty));
            OnPropertyChanged(nameof(IsFilteredEmpty));
        }
    }

    /// <summary>
    /// A cancelled delay returns without loading, so only the last keystroke within 250 ms triggers
    /// a read.
    /// </summary>
    private async Task DebouncedAsync(CancellationToken ct)
    {
        try { await Task.Delay(250, ct); } catch (TaskCanceledException) { return; }
        await LoadAsync();
    }

    [RelayCommand] private void ChooseFilter(Choice chip) => Filter = (AuditFilter)chip.Value;

    [RelayCommand]
    private void ClearFilters()
    {
        // Search is cleared with _quiet set, so OnSearchChanged does not start a debounced load of
        // its own. Only one load then runs, either through OnFilterChanged or directly.
        _quiet = true;
        Search = string.Empty;
        _quiet = false;
        _debounce?.Cancel();
        // When the filter is already the default, setting it would raise no change, so the load is
        // started explicitly.
        if (Filter != Filters[0]) Filter = Filters[0];
        else LoadAsync();
    }

    partial void OnFilterChanged(AuditFilter value)
    {
        // Chips hold the same AuditFilter instances, so reference comparison is enough to mark the
        // selected chip.
        foreach (Choice chip in Chips)
            chip.IsSelected = chip.Value == (object)value;
        LoadAsync();
    }

    partial void OnSearchChanged(string value)
    {
        // Cancelling first means a superseded pending search never loads, even when this change is
        // a quiet one.
        _debounce?.Cancel();
        if (_quiet)
            return;
        var cts = _debounce = new CancellationTokenSource();
        // Typing is debounced so superseded keystrokes skip the read; the filter picks apply at once.
        DebouncedAsync(cts.Token);
    }

    private CancellationTokenSource? _debounce;
    private bool _quiet;

    public override void OnLeave()
    {
        // A pending debounced search is cancelled so it does not reload after the page is left.
        _debounce?.Cancel();
        base.OnLeave();
    }
}

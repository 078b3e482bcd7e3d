using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.BackOffice;

/// <summary>One shown candidate inside a <see cref="SearchPick"/>: the value to store, the label shown,
/// and whether it is the highlighted row.</summary>
public sealed record PickOption(object Value, string Label, bool IsHighlighted = false);

/// <summary>A small in-place searchable picker for a page's dialogue: the chosen value and, while it is
/// open, the options matching what the operator typed.</summary>
public sealed partial class SearchPick : ObservableObject
{
    private readonly IReadOnlyList<(object Value, string Label, string Match)> _all;
    private int _highlight;

    /// <summary>The options are whatever can be chosen; each carries the value, the label shown and the
    /// text the typing is matched against.</summary>
    public SearchPick(string label, string icon, IEnumerable<(object Value, string Label, string Match)> options,
        int maxShown = 8)
    {
        Label = label;
        Icon = icon;
        MaxShown = maxShown;
        // Materialised once: the options are fixed for the dialogue's lifetime and both
        // SelectedLabel and Options need a search of it.
        _all = options.ToList();
    }

    public string Label { get; }
    public string Icon { get; }
    public int MaxShown { get; }

    public bool HasSelection => Selected is not null;

    /// <summary>
    /// Value matching uses reference equality on object, so a boxed value only matches its own
    /// stored instance. With no match, the default tuple gives a null Label, which falls back to an
    /// empty string.
    /// </summary>
    public string SelectedLabel => _all.FirstOrDefault(o => o.Value == Selected).Label ?? string.Empty;

    /// <summary>The options while the query is empty are the first page of the whole list; once the
    /// operator has typed they are the matches, still capped at <see cref="MaxShown"/>.</summary>
    public IReadOnlyList<PickOption> Options
    {
        get
        {
            // Lower-casing both sides and comparing ordinally makes the match case-insensitive. An
            // empty or all-blank query matches every option.
            string q = Query.Trim().ToLowerInvariant();
            return _all
                .Where(o => q.Length == 0 || o.Match.ToLowerInvariant().Contains(q, StringComparison.Ordinal))
                .Take(MaxShown)
                .Select((o, i) => new PickOption(o.Value, o.Label, i == _highlight))
                .ToList();
        }
    }

    public bool HasNoMatch => Query.Trim().Length > 0 && Options.Count == 0;

    /// <summary>The picker is open while nothing is selected and there is a query to show.</summary>
    public bool IsOpen => !HasSelection && Query.Trim().Length > 0;

    /// <summary>Raised when the operator picks an option or clears the choice.</summary>
    public event EventHandler? Picked;

    /// <summary>Moves the highlight by the given step within the shown options and re-publishes them,
    /// so the highlighted row re-stamps without the query changing.</summary>
    public void Move(int step)
    {
        int count = Options.Count;
        if (count == 0)
            return;
        // The highlight is clamped to the shown rows. For example, with 5 shown options, a
        // highlight of 3 and a step of +4, it stops at 4.
        _highlight = Math.Clamp(_highlight + step, 0, count - 1);
        // The only change is the highlight index, so Options has to be re-raised by hand for the
        // rows to show the new highlight.
        OnPropertyChanged(nameof(Options));
    }

    public void PickHighlighted()
    {
        var options = Options;
        if (options.Count > 0)
            Pick(options[Math.Clamp(_highlight, 0, options.Count - 1)]);
    }

    [RelayCommand]
    public void Pick(PickOption? option)
    {
        if (option is null)
            return;
        Selected = option.Value;
        Query = string.Empty;
        Picked?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    public void Clear()
    {
        Selected = null;
        Query = string.Empty;
        Picked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// SelectedLabel, Options and IsOpen all read Selected, so they are re-raised when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(SelectedLabel), nameof(Options), nameof(IsOpen))]
    private object? _selected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Options), nameof(HasNoMatch), nameof(IsOpen))]
    private string _query = string.Empty;

    /// <summary>
    /// Every change to the query resets the highlight to the first row, so it never points past a
    /// shorter match list.
    /// </summary>
    partial void OnQueryChanged(string value) => _highlight = 0;
}
